namespace X2View.GUI.Views.ConnectedSystems
{
    /// <summary>
    /// The panel of the connected base unit (ConnectionsViewModel) and the spreadsheet export
    /// (excelExpander, ExcelViewModel).
    /// </summary>
    public partial class ConnectedSystemsControl
    {
        public ConnectedSystemsControl()
        {
            InitializeComponent();
        }
    }
}
