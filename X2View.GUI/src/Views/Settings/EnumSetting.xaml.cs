/*
 * Shows one enumerated instrument setting as a titled combo box. On load it uses its Name to look
 * up the setting in the SettingsViewModel data context and binds the header to the setting's Name.
 * It then fills the box with the setting's Entries and selects its current Value. A selection
 * change stores the selected value as a string and raises a ProbeSettings change; the handler is
 * attached on load and removed on unload.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using X2View.Domain.InstrumentCommunication;
using X2View.GUI.ViewModels;

namespace X2View.GUI.Views.Settings
{
    /// <summary>
    /// Interaction logic for EnumSetting.xaml
    /// </summary>
    public partial class EnumSetting
    {
        public EnumSetting()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            Unloaded+=OnUnloaded;
        }

        /// <summary>
        /// Removing the handler here keeps a later Loaded, such as when the control is shown again,
        /// from attaching it a second time.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs routedEventArgs)
        {
            contentComboBox.SelectionChanged -= ContentComboBoxOnSelectionChanged;
        }

        private void OnLoaded(object sender, RoutedEventArgs routedEventArgs)
        {
            var titleBinding = new Binding("title" + Name + "Binding");
            titleBinding.Source = DataContext;
            titleBinding.Mode = BindingMode.OneWay;
            titleBinding.Path = new PropertyPath("[" + Name + "].Name");
            contentFrame.SetBinding(HeaderedContentControl.HeaderProperty, titleBinding);

            // The items and selection are set before the handler is attached, so filling the box
            // does not write the current value back to the setting.
            contentComboBox.ItemsSource = ((DataContext as SettingsViewModel)[Name] as X2View.Domain.InstrumentCommunication.EnumSetting).Entries;
            contentComboBox.SelectedValue = ((DataContext as SettingsViewModel)[Name] as X2View.Domain.InstrumentCommunication.EnumSetting).Value;
            contentComboBox.SelectionChanged += ContentComboBoxOnSelectionChanged;
        }

        /// <summary>
        /// The setting holds text, so the selected value is converted with ToString before it is
        /// stored.
        /// </summary>
        private void ContentComboBoxOnSelectionChanged(object sender, SelectionChangedEventArgs selectionChangedEventArgs)
        {
            ((DataContext as SettingsViewModel)[Name] as X2View.Domain.InstrumentCommunication.EnumSetting).Value = contentComboBox.SelectedValue.ToString();
            (DataContext as SettingsViewModel).OnPropertyChanged(new PropertyChangedEventArgs("ProbeSettings"));
        }
    }
}
