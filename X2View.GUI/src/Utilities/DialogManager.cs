using System;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Threading;
using X2View.GUI.Dialogs;
using X2View.Language;

namespace X2View.GUI.Utilities
{
    /// <summary>
    /// Shows a CustomMessageBox with the buttons asked for and returns the button pressed.
    /// </summary>
    public static class DialogManager
    {
        public static CustomDialogResult ShowCustomMessageBox(string message, MessageBoxButtons buttons, Window owner = null)
        {
            return ShowCustomMessageBox(message, string.Empty, buttons, owner);
        }

        /// <summary>
        /// greyYes shows the grey variant of the Yes button. A box closed with its title-bar
        /// button answers Cancel.
        /// </summary>
        public static CustomDialogResult ShowCustomMessageBox(string message, string caption = "", MessageBoxButtons buttons = MessageBoxButtons.OK, Window owner = null, bool greyYes = false)
        {
            var box = new CustomMessageBox { Message = message, Title = caption, Result = CustomDialogResult.Cancel };
            if (owner != null)
                box.Owner = owner;

            var yes = buttons == MessageBoxButtons.YesNo || buttons == MessageBoxButtons.YesNoCancel;
            SetVisible(box.buttonOk, buttons == MessageBoxButtons.OK || buttons == MessageBoxButtons.OKCancel);
            SetVisible(box.buttonYes, yes && !greyYes);
            SetVisible(box.buttonGreyYes, yes && greyYes);
            SetVisible(box.buttonNo, yes);
            SetVisible(box.buttonAbort, buttons == MessageBoxButtons.AbortRetryIgnore);
            SetVisible(box.buttonTryAgain, buttons == MessageBoxButtons.AbortRetryIgnore || buttons == MessageBoxButtons.RetryCancel);
            SetVisible(box.buttonCancel, buttons == MessageBoxButtons.OKCancel || buttons == MessageBoxButtons.YesNoCancel || buttons == MessageBoxButtons.RetryCancel);

            box.ShowDialog();
            return box.Result;
        }

        /// <summary>
        /// An error from a worker thread: the box is shown on the UI thread.
        /// </summary>
        public static void ShowErrorOnUiThread(string message)
        {
            System.Windows.Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => ShowCustomMessageBox(message, Strings.Error_Title)));
        }

        private static void SetVisible(UIElement button, bool visible)
        {
            button.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
