using System;
using System.Windows;

namespace X2View.GUI.Views.MeasurementView
{
    /// <summary>
    /// Switches the measurements between the list and the grid of large values.
    /// </summary>
    public partial class ToggleButton
    {
        public ToggleButton()
        {
            InitializeComponent();
        }

        public event Action<ToggleState> SelectExecuted;

        public ToggleState SelectedState
        {
            get { return gridButton.IsChecked == true ? ToggleState.Grid : ToggleState.List; }
        }

        private void ButtonChecked(object sender, RoutedEventArgs e)
        {
            if (SelectExecuted != null)
                SelectExecuted(SelectedState);
        }
    }
}
