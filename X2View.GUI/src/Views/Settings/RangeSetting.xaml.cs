using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using X2View.Domain.InstrumentCommunication;
using X2View.GUI.ViewModels;

namespace X2View.GUI.Views.Settings
{
	/// <summary>
	/// Interaction logic for RangeSetting.xaml
	/// </summary>
	public partial class RangeSetting
	{
		private Domain.InstrumentCommunication.RangeSetting rangeSetting;

		// Created once, before any instance's InitializeComponent binds its buttons to them; each
		// instance handles them for its own buttons through its CommandBindings.
		public static RoutedCommand IncreaseCommand { get; private set; } = new RoutedCommand();
		public static RoutedCommand DecreaseCommand { get; private set; } = new RoutedCommand();

		public RangeSetting()
		{
			InitializeComponent();
			Loaded += OnLoaded;
		}

		private void OnLoaded(object sender, RoutedEventArgs routedEventArgs)
		{
			// Name doubles as the key into SettingsViewModel, so the control's x:Name must match a
			// setting key.
			rangeSetting = (DataContext as SettingsViewModel)[Name] as Domain.InstrumentCommunication.RangeSetting;
			textBlock.Text = FormatSettingsValue(rangeSetting);
			// Loaded comes again after each unload, so the bindings of an earlier load are dropped first.
			CommandBindings.Clear();
			CommandBindings.Add(new CommandBinding(IncreaseCommand, IncreaseExecuted, IncreaseCanExecute));
			CommandBindings.Add(new CommandBinding(DecreaseCommand, DecreaseExecuted, DecreaseCanExecute));
			contentFrame.SetBinding(HeaderedContentControl.HeaderProperty, new Binding("title" + Name + "Binding")
			{
				Source = DataContext,
				Mode = BindingMode.OneWay,
				Path = new PropertyPath("[" + Name + "].Name")
			});
		}
		private void IncreaseExecuted(object sender, ExecutedRoutedEventArgs executedRoutedEventArgs)
		{
			rangeSetting.Value += rangeSetting.Step;
			textBlock.Text = FormatSettingsValue(rangeSetting);
			NotifyProbeSettingsChanged();
		}

		private void DecreaseExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			rangeSetting.Value -= rangeSetting.Step;
			textBlock.Text = FormatSettingsValue(rangeSetting);
			NotifyProbeSettingsChanged();
		}

		private void IncreaseCanExecute(object sender, CanExecuteRoutedEventArgs canExecuteRoutedEventArgs)
		{
			// The limit check parses the displayed text, the number before the first space, so it
			// tests the rounded value rather than rangeSetting.Value.
			canExecuteRoutedEventArgs.CanExecute = decimal.Parse(textBlock.Text.Split(' ')[0]) + rangeSetting.Step <= rangeSetting.Max;
		}

		private void DecreaseCanExecute(object sender, CanExecuteRoutedEventArgs canExecuteRoutedEventArgs)
		{
			canExecuteRoutedEventArgs.CanExecute = decimal.Parse(textBlock.Text.Split(' ')[0]) - rangeSetting.Step >= rangeSetting.Min;
		}

		private void NotifyProbeSettingsChanged()
		{
			(DataContext as SettingsViewModel).OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("ProbeSettings"));
		}

		/// <summary>
		/// Decimals kept are the larger of Step's own decimals and |min(1, (int)log10(Step))|: Step
		/// 0.1 or 0.5 gives 1, Step 0.01 or 0.25 gives 2, Step 5 gives 0 and Step 10 or 100 gives 1.
		/// </summary>
		public static string FormatSettingsValue(Domain.InstrumentCommunication.RangeSetting rangeSetting)
		{
			int stepDecimals = (decimal.GetBits(rangeSetting.Step)[3] >> 16) & 0xFF;
			return Math.Round(rangeSetting.Value, Math.Max(stepDecimals, Math.Abs(Math.Min(1, (int)Math.Log10((double)rangeSetting.Step))))) + " " + rangeSetting.Unit;
		}
	}
}
