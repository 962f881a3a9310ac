/*
 * Redirects mouse-wheel input from the two lists: each preview handler swallows the wheel event
 * and raises a copy as a bubbling MouseWheel event on the list itself, so the list's ancestors
 * receive the scroll.
 */
using System.Windows.Controls;
using System.Windows.Input;

namespace X2View.GUI.Views.MeasurementInformation
{
    public partial class MeasurementInformationControl
    {
        public MeasurementInformationControl()
        {
            InitializeComponent();
        }

        private void ListViewPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Marking the preview event handled stops the original wheel event from reaching the
            // elements inside the list.
            e.Handled = true;
            var bubbledEventArg = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
            {
                RoutedEvent = MouseWheelEvent
            };
            // Raising on the list starts the bubble at the list, so only it and its ancestors see
            // the copied event.
            aboutList.RaiseEvent(bubbledEventArg);
        }

        private void SettingsListPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            e.Handled = true;
            var bubbledEventArg = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
            {
                RoutedEvent = MouseWheelEvent
            };
            settingsList.RaiseEvent(bubbledEventArg);
        }
    }
}
