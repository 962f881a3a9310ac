/*
 * Shows the selected measurement's number and time and whether it carries an error, copies a
 * tab-indented summary of it to the clipboard, and opens a read-only debug window. It watches the
 * session controller for SelectedMeasurement changes and re-raises notifications for its two
 * derived properties, which are computed on every read. Both commands are enabled only while a
 * measurement is selected.
 */
using System;
using System.Globalization;
using System.Text;
using System.Windows.Input;
using System.Windows.Forms;
using System.Drawing;
using X2View.Domain.Session;
using X2View.GUI.Utilities;
using X2View.Language;

namespace X2View.GUI.ViewModels {
    public sealed class VmMeasurementInformation : ViewModelBase {
        public ICommand ViewDebugDataCommand { get; set; }
        private readonly ICommand copyCommand;
        public ICommand Copy {
            get { return copyCommand; }
        }

        public ISessionController SessionController { get; set; }

        public VmMeasurementInformation(ISessionController sessionController) {
            copyCommand = new RelayCommand(CopyExecuted, CopyCanExecute);
            // Shares CopyCanExecute, so the debug window also needs a selected measurement.
            ViewDebugDataCommand = new RelayCommand(ViewDebugDataExecute, CopyCanExecute);

            SessionController = sessionController;
            SessionController.PropertyChanged += SessionControllerPropertyChanged;
        }

        /// <summary>
        /// The two properties have no backing fields, so these notifications are what make bindings
        /// read them again.
        /// </summary>
        void SessionControllerPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e) {
            if (e.PropertyName != "SelectedMeasurement")
                return;

            OnPropertyChanged("MeasurementDateInfoLabel");
            OnPropertyChanged("SelectedMeasurementHasErrror");
        }
        
        public string MeasurementDateInfoLabel {
            get {
                return GetMeasurementDateInfoLabel(false);
            }
        }

        public bool SelectedMeasurementHasErrror {
            get {
                if (SessionController == null) return false;
                if (SessionController.SelectedMeasurement == null) return false;
                return !string.IsNullOrEmpty(SessionController.SelectedMeasurement.DisplayError);
            }
        }

        private bool CopyCanExecute(object obj) {
            return SessionController.SelectedMeasurement != null;
        }

        /// <summary>
        /// The tab form is used for the clipboard and the spaced form with a dash for the on-screen
        /// label. The "g" format gives short date and short time in the current culture, so number
        /// 12 becomes the label, a tab, 12, a tab, then that time.
        /// </summary>
        private string GetMeasurementDateInfoLabel(bool useTabs) {
            if (SessionController.SelectedMeasurement == null)
                return String.Empty;

            var format = useTabs ? "{0}\t{1}\t{2}" : "{0} {1} – {2}";
            var label = Strings.MeasurementInformation_MeasurementNrLabel;
            var number = SessionController.SelectedMeasurement.Number;
            var dateTime = SessionController.SelectedMeasurement.DateTime.ToString("g", CultureInfo.CurrentCulture);
            return string.Format(format, label, number, dateTime);
        }

        /// <summary>
        /// Builds the text in this order: header line, metadata groups, settings title and entries,
        /// then the comment and, after a blank line, the error when present. It relies on the
        /// command's CanExecute, which guarantees SelectedMeasurement is not null.
        /// </summary>
        private void CopyExecuted(object obj) {
            Clipboard.Clear();
	        var clipboardText = new StringBuilder();		
            clipboardText.AppendLine(GetMeasurementDateInfoLabel(true));
            clipboardText.Append(GetMetaDataInfo());
            clipboardText.AppendLine(Strings.Settings_WindowTitle);
            clipboardText.AppendLine(GetSettingsInfo());
            if (SessionController.SelectedMeasurement.Comment != null) {
                clipboardText.AppendLine(Strings.ExposuresGrid_Comment);
                AddLineWithIndent(clipboardText, SessionController.SelectedMeasurement.Comment, 1);
            }

            if (!string.IsNullOrEmpty(SessionController.SelectedMeasurement.DisplayError)) {
                clipboardText.AppendLine();
                AddLineWithIndent(clipboardText, SessionController.SelectedMeasurement.DisplayError, 1);
            }

            Clipboard.SetText(clipboardText.ToString());
        }

        /// <summary>
        /// Indents the first line and every line following a "\n" by the same number of tabs.
        /// "a\nb" with one indent becomes a tab, a, newline, tab, b, followed by a line break.
        /// </summary>
        private static void AddLineWithIndent(StringBuilder builder, string text, int indents) {
            builder.Append('\t', indents);
            builder.AppendLine(text.Replace("\n", "\n" + new string('\t', indents)));
        }

        private string GetSettingsInfo() {
            var builder = new StringBuilder();

            var informationSettings = SessionController.SelectedMeasurement.Settings;
            foreach (var information in informationSettings) {
                AddLineWithIndent(builder, String.Format("{0}:\t{1}", information.Key, information.Value), 1);
            }

            return builder.ToString();
        }

        /// <summary>
        /// Each top-level entry gives a one-tab line with its name and text, followed by its child
        /// entries at two tabs. Because the child block already ends in a newline, the AppendLine
        /// after it leaves a blank line between groups.
        /// </summary>
        private string GetMetaDataInfo() {
            var builder = new StringBuilder();
            var valueGroup = SessionController.SelectedMeasurement.Metadata.Data;
            foreach (var value in valueGroup) {
                AddLineWithIndent(builder, String.Format("{0}\t{1}", value.Name, value.Text), 1);
                builder.AppendLine(GetMetaDataContent(value));
            }

            return builder.ToString();
        }

        private static string GetMetaDataContent(Metadata metadata) {
            var builder = new StringBuilder();
            foreach (var value in metadata.Data) {
                AddLineWithIndent(builder, String.Format("{0}:\t{1}", value.Name, value.Text), 2);
            }

            return builder.ToString();
        }

        /// <summary>
        /// Builds a WinForms dialog holding a docked read-only text box. ShowDialog blocks until
        /// the window is closed, and the explicit Dispose follows because a form shown modally is
        /// not disposed when it closes.
        /// </summary>
        private void ViewDebugDataExecute(object o) {
            var form = new System.Windows.Forms.Form {
                Width = 700,
                Height = 400,
                MinimumSize = new System.Drawing.Size(600, 400),
                ShowIcon = false,
                Text = "Debug information",
                Name = "Debug Information Log",
                ShowInTaskbar = false
            };
            var txtCommunication = new System.Windows.Forms.RichTextBox {
                Dock = System.Windows.Forms.DockStyle.Fill,
                ReadOnly = true
            };

            form.Controls.Add(txtCommunication);

            // Writes one "name: text" line per debug entry of the selected measurement.
            foreach (var value in SessionController.SelectedMeasurement.DebugMetadata.Data)
                txtCommunication.Text += String.Format("{0}: {1}", value.Name, value.Text) + Environment.NewLine;

            form.ShowDialog();
            form.Dispose();
        }
    }
}
