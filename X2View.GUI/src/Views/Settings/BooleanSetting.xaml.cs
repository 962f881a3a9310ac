/*
 * Shows one boolean instrument setting as a titled pair of On/Off radio buttons. On load the
 * control uses its Name as a key into the SettingsViewModel data context, binds the frame header
 * to that entry's Name, and sets the radios from the entry's Value. Checking either radio writes
 * the value back and raises a ProbeSettings change on the view model.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using X2View.Domain.InstrumentCommunication;
using X2View.GUI.ViewModels;

namespace X2View.GUI.Views.Settings
{
    public partial class BooleanSetting
    {
        public BooleanSetting()
        {
            InitializeComponent();

            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs routedEventArgs)
        {
            // The header shows the Name of the setting found by indexing the data context with
            // this control's Name, through the path assigned below.
            var titleBinding = new Binding("title" + Name + "Binding");
            titleBinding.Source = DataContext;
            titleBinding.Mode = BindingMode.OneWay;
            titleBinding.Path = new PropertyPath("[" + Name + "].Name");
            contentFrame.SetBinding(HeaderedContentControl.HeaderProperty, titleBinding);
            
            // The radios are set before Checked is subscribed, so the initial value does not write
            // back to the setting; a later load first drops the handlers of the one before.
            radioOn.Checked -= RadioChecked;
            radioOff.Checked -= RadioChecked;
            radioOn.IsChecked = ((DataContext as SettingsViewModel)[Name] as X2View.Domain.InstrumentCommunication.BooleanSetting).Value;
            radioOff.IsChecked = !radioOn.IsChecked;
            // The group name is built from the setting's name, so the radios of different settings
            // on one page do not uncheck each other.
            radioOn.GroupName = radioOff.GroupName = Name +  "Group";
            radioOn.Content = "On";
            radioOff.Content = "Off";
            radioOn.Checked += RadioChecked;
            radioOff.Checked += RadioChecked;
        }

        /// <summary>
        /// Runs for whichever radio became checked. The value is always read from radioOn, so
        /// checking Off stores false, and a null IsChecked also counts as false.
        /// </summary>
        private void RadioChecked(object sender, RoutedEventArgs routedEventArgs)
        {
            ((DataContext as SettingsViewModel)[Name] as X2View.Domain.InstrumentCommunication.BooleanSetting).Value = radioOn.IsChecked.HasValue && radioOn.IsChecked.Value;
            (DataContext as SettingsViewModel).OnPropertyChanged(new PropertyChangedEventArgs("ProbeSettings"));
        }
    }
}
