/*
 * Settings dialog that edits a SettingsViewModel, which it expects as its DataContext before
 * Loaded. The probe tab's content is rebuilt from ProbeSettings.Items at three points: on load,
 * each time the tab becomes visible, and when the view model signals that the probe is ready.
 * Edits to the sound checkbox or the Excel start cell mark the view model dirty. SettingsSaved
 * closes the window with a true DialogResult. The exit command reloads the stored application
 * settings and then closes, which drops unsaved in-memory changes. OnClosed removes every handler
 * that OnLoaded added.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using X2View.Domain.InstrumentCommunication;
using X2View.GUI.ViewModels;

namespace X2View.GUI.Dialogs
{
    /// <summary>
    /// Interaction logic for SettingsWindow.xaml
    /// </summary>
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Routed command bound in the constructor to CloseCommandExecuted, so XAML elements can
        /// trigger the exit path.
        /// </summary>
        public static readonly RoutedCommand ExitCommand = new RoutedCommand();
        #region Constructors

        public SettingsWindow(Window owner)
        {
            InitializeComponent();
            Owner = owner;
            CommandBindings.Add(new CommandBinding(ExitCommand, CloseCommandExecuted));
            Loaded += OnLoaded;
            tabProbeSettings.IsVisibleChanged += TabProbeSettingsOnIsVisibleChanged;
        }

        private void TabProbeSettingsOnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs)
        {
            // A visible tab is rebuilt only when a probe's settings exist. When the tab is hidden,
            // the tab control goes back to its first tab so that a hidden tab is not left
            // selected.
            if ((bool)dependencyPropertyChangedEventArgs.NewValue)
            {
                if ((DataContext as SettingsViewModel).ProbeSettings != null)
                {
                    AddDetectorSettings();
                }
            }
            else
                settingsTabControl.SelectedIndex = 0;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // ProbeSettings is null when no probe settings are present, and the probe tab then
            // keeps its existing content.
            if ((DataContext as SettingsViewModel).ProbeSettings != null)
            {
                AddDetectorSettings();
            }
            (DataContext as SettingsViewModel).ProbeConnectedAndReady += OnProbeConnectedAndReady;
            (DataContext as SettingsViewModel).SettingsSaved += OnSettingsSaved;
            checkBoxSound.Checked += CheckBoxChanged;
            checkBoxSound.Unchecked += CheckBoxChanged;
            textExcelStartCell.TextChanged += TextBoxChanged;
        }

        private void OnSettingsSaved()
        {
            DialogResult = true;
            Close();
        }

        private void OnProbeConnectedAndReady()
        {
            // The probe-ready event may be raised off the UI thread, and controls must be built on
            // the dispatcher's thread. So the call re-posts itself there and returns.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(OnProbeConnectedAndReady));
                return;
            }
            AddDetectorSettings();
        }

        /// <summary>
        /// A fresh StackPanel replaces the tab's whole content, so repeated calls never stack
        /// duplicate controls. Each setting gets a matching view control, named by the setting's
        /// Key, whose DataContext is the whole settings view model.
        /// </summary>
        private void AddDetectorSettings()
        {
            var stackPanel = new StackPanel();
            foreach (var setting in (DataContext as SettingsViewModel).ProbeSettings.Items)
            {
                UserControl userControl;

                if (setting is BooleanSetting)
                {
                    userControl = new Views.Settings.BooleanSetting { Name = setting.Key, DataContext = DataContext };
                }
                else if (setting is RangeSetting)
                {
                    userControl = new Views.Settings.RangeSetting { Name = setting.Key, DataContext = DataContext };
                }
                else if(setting is EnumSetting)
                {
                    userControl = new Views.Settings.EnumSetting { Name = setting.Key, DataContext = DataContext };
                }
                else
                {
                    // One setting of an unknown type aborts the whole rebuild, and the tab keeps
                    // its previous content.
                    throw new InvalidOperationException("The settings type is not supported.");
                }
                stackPanel.Children.Add(userControl);
            }
            tabProbeSettings.Content = stackPanel;
        }

        #endregion

        private void CloseCommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // Reload re-reads the persisted values, discarding unsaved changes made through the
            // bindings. The event args are never read, so null is accepted.
            Properties.Settings.Default.Reload();
            Close();
        }

        private void TextBoxChanged(object sender, TextChangedEventArgs e)
        {
            (DataContext as SettingsViewModel).Dirty = true;
        }

        private void CheckBoxChanged(object sender, RoutedEventArgs e)
        {
            (DataContext as SettingsViewModel).Dirty = true;
        }

        private void SettingsWindow_OnClosed(object sender, EventArgs e)
        {
            // Passes null args, which CloseCommandExecuted never reads, so that stored settings
            // are reloaded when this handler runs.
            CloseCommandExecuted(sender, null);
        }

        protected override void OnClosed(EventArgs e)
        {
            (DataContext as SettingsViewModel).ProbeConnectedAndReady -= OnProbeConnectedAndReady;
            (DataContext as SettingsViewModel).SettingsSaved -= OnSettingsSaved;
            checkBoxSound.Checked -= CheckBoxChanged;
            checkBoxSound.Unchecked -= CheckBoxChanged;
            textExcelStartCell.TextChanged -= TextBoxChanged;

            // Unsubscribing first stops the view model from calling back into a closed window.
            base.OnClosed(e);
        }
    }
}
