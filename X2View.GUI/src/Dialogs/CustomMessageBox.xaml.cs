/*
 * Modal message dialog, owned by the main window, that shows a bound Message and records which
 * button was pressed. Each button handler sets both DialogResult and Result, then closes. Cancel
 * is the only button that gives a false DialogResult, so callers that need to tell Ok, Yes, No,
 * Abort and Retry apart must read Result.
 */
using System.Windows;

namespace X2View.GUI.Dialogs
{
    /// <summary>
    ///     Interaction logic for CustomMessageBox.xaml
    /// </summary>
    public partial class CustomMessageBox
    {
        /// <summary>
        /// Backs the Message property so XAML can bind to it. It defaults to null.
        /// </summary>
        public static readonly DependencyProperty MessageProperty =
            DependencyProperty.Register("Message", typeof (string), typeof (CustomMessageBox), new PropertyMetadata(null));

        public CustomMessageBox()
        {
            InitializeComponent();
            // If the application's main window is not a MainWindow, OwnerWindow is null and the
            // dialog has no owner.
            Owner = OwnerWindow;
        }

        public static MainWindow OwnerWindow
        {
            get { return Application.Current.MainWindow as MainWindow; }
        }

        public string Message
        {
            get { return (string) GetValue(MessageProperty); }
            set { SetValue(MessageProperty, value); }
        }

        public CustomDialogResult Result { get; set; }

        private void ButtonOkClick(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult only works when the dialog was opened with ShowDialog, and it
            // already ends that modal call.
            DialogResult = true;
            Result = CustomDialogResult.Ok;
            Close();
        }

        private void ButtonYesClick(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Result = CustomDialogResult.Yes;
            Close();
        }

        private void ButtonNoClick(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Result = CustomDialogResult.No;
            Close();
        }

        private void ButtonAbortClick(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Result = CustomDialogResult.Abort;
            Close();
        }

        private void ButtonCancelClick(object sender, RoutedEventArgs e)
        {
            // This is the only handler that reports a false DialogResult.
            DialogResult = false;
            Result = CustomDialogResult.Cancel;
            Close();
        }

        private void ButtonTryAgainClick(object sender, RoutedEventArgs e)
        {
            // The "try again" button is reported as Retry.
            DialogResult = true;
            Result = CustomDialogResult.Retry;
            Close();
        }
    }
}
