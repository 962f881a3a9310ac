using System.Windows;

namespace X2View.GUI.Dialogs
{
    /// <summary>
    /// Asks whether to zero adjust or zero reset the survey meter. DialogSelection stays None when
    /// the window is closed with its title-bar button.
    /// </summary>
    public partial class ZeroAdjustDialog
    {
        public ZeroAdjustDialog(Window owner)
        {
            InitializeComponent();
            Owner = owner;
        }

        internal ZeroAdjustSelection DialogSelection { get; private set; }

        private void ButtonZeroAdjustClick(object sender, RoutedEventArgs e)
        {
            Select(ZeroAdjustSelection.ZeroAdjust);
        }

        private void ButtonZeroResetClick(object sender, RoutedEventArgs e)
        {
            Select(ZeroAdjustSelection.ZeroReset);
        }

        private void ButtonCancelClick(object sender, RoutedEventArgs e)
        {
            Select(ZeroAdjustSelection.Cancel);
        }

        private void Select(ZeroAdjustSelection selection)
        {
            DialogSelection = selection;
            Close();
        }
    }
}
