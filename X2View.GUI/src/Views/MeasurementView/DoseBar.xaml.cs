/*
 * Draws a bar whose filled width follows Level and a peak marker whose left margin follows Peak,
 * both as fractions of _totalBar's width clamped at 1. Level, Peak and Saturated are dependency
 * properties whose change callbacks call Repaint, and the IsEnabled and size change handlers
 * repaint too. Repaint colours the bar red when Level is infinite or Saturated is set, yellow when
 * enabled and grey otherwise, then positions the peak and sizes the bar.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace X2View.GUI.Views.MeasurementView
{
	public partial class DoseBar
	{
		private readonly LinearGradientBrush inactiveBrush = new LinearGradientBrush(Color.FromRgb(209, 211, 212),
			Color.FromRgb(147, 149, 152), new Point(0.5, 0), new Point(0.5, 1));

		private readonly SolidColorBrush activeBrush = new SolidColorBrush(Color.FromRgb(255, 200, 46));
		private readonly SolidColorBrush outOfLimitBrush = new SolidColorBrush(Colors.Red);

		/// <summary>
		/// Values seen at the last change callback; a change of no more than 0.00001 from them
		/// skips the repaint.
		/// </summary>
		private float lastLevel = 0;
		private float lastPeak = 0;

		public DoseBar()
		{
			InitializeComponent();
			// Runs after InitializeComponent because _bar, _peak and _totalBar exist only then;
			// ActualWidth is still 0 before layout, so widths stay 0 until the first SizeChanged
			// repaint.
			Repaint(this);
		}

		public static readonly DependencyProperty PeakProperty = DependencyProperty.Register("Peak", typeof(float), typeof(DoseBar),
			new PropertyMetadata(0.0f, PeakChangedCallback));

		private static void PeakChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var doseBar = d as DoseBar;
			if (Math.Abs(doseBar.lastPeak - doseBar.Peak) > 0.00001)
				Repaint(doseBar);
			doseBar.lastPeak = doseBar.Peak;
		}

		public float Peak
		{
			get { return (float)GetValue(PeakProperty); }
			set { SetValue(PeakProperty, value); }
		}

		public static readonly DependencyProperty LevelProperty = DependencyProperty.Register("Level", typeof(float), typeof(DoseBar),
			new PropertyMetadata(0f, LevelChangedCallback));

		private static void LevelChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var doseBar = d as DoseBar;
			if (Math.Abs(doseBar.lastLevel - doseBar.Level) > 0.00001)
				Repaint(doseBar);
			doseBar.lastLevel = doseBar.Level;
		}

		public float Level
		{
			get { return (float)GetValue(LevelProperty); }
			set { SetValue(LevelProperty, value); }
		}

		public static readonly DependencyProperty SaturatedProperty = DependencyProperty.Register("Saturated", typeof(bool), typeof(DoseBar),
			new PropertyMetadata(false, SaturatedChangedCallback));

		private static void SaturatedChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			// No threshold here, so every change of Saturated repaints.
			Repaint(d as DoseBar);
		}

		public bool Saturated
		{
			get { return (bool)GetValue(SaturatedProperty); }
			set { SetValue(SaturatedProperty, value); }
		}

		private void SetBarColor(bool isActive, bool isOutOfLimit)
		{
			if (isOutOfLimit)
				_bar.Fill = outOfLimitBrush;
			else
				_bar.Fill = isActive ? (Brush)activeBrush : inactiveBrush;
		}

		private void DoseBar_OnIsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			Repaint(this);
		}

		private static void Repaint(DoseBar doseBar)
		{
			// An infinite Level counts as out of limit; PaintLevel clamps it to 1, so the bar is
			// drawn full width in red.
			doseBar.SetBarColor(doseBar.IsEnabled, float.IsInfinity(doseBar.Level) || doseBar.Saturated);
			doseBar.PaintPeak();
			doseBar.PaintLevel();
		}

		private void PaintPeak()
		{
			if (Peak <= 0)
			{
				_peak.Visibility = Visibility.Hidden;
			}
			else
			{
				_peak.Visibility = Visibility.Visible;
				_peak.Fill = Saturated ? (Brush)outOfLimitBrush : activeBrush;

				// Peak 1.3 clamps to 1, so a 200-wide bar gives a left margin of 198; Peak 0.005
				// gives -1, which is raised to 0.
				float peak = Peak <= 1 ? Peak : 1;
				Thickness margin = _peak.Margin;
				double newMargin = _totalBar.ActualWidth * peak - 2;
				if (newMargin < 0)
					newMargin = 0;
				margin.Left = newMargin;
				_peak.Margin = margin;
			}
		}

		private void PaintLevel()
		{
			// Only the upper end is clamped: 1.4 becomes 1 and fills the whole track, 0.25 fills a
			// quarter.
			float level = Level > 1 ? 1 : Level;
			_bar.Width = _totalBar.ActualWidth * level;
		}

		private void DoseBar_OnSizeChanged(object sender, SizeChangedEventArgs e)
		{
			Repaint(this);
		}
	}
}
