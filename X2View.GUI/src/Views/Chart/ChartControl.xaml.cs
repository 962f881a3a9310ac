/*
 * Draws the data context's waveforms as chart lines and lets the held modifier keys pick which one
 * of zoom, pan or range selection reacts to the mouse. The constructor builds the behaviours once
 * and hands them to mainChart; the hosting window then calls OnKeyDown and OnKeyUp to switch
 * between them. A change of data context moves the PropertyChanged subscription to the new
 * ChartViewModel and redraws. Every redraw clears the series, rebuilds one line per waveform and
 * resets the zoom, which raises ResetOccurred.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Visiblox.Charts;
using X2View.GUI.ViewModels;

namespace X2View.GUI.Views.Chart
{
    /// <summary>
    /// Draws the selected measurement's waveforms (ChartViewModel). Dragging zooms; with Ctrl held
    /// it selects a range and shows its statistics, with Shift held it pans; Escape or the context
    /// menu resets the zoom.
    /// </summary>
    public partial class ChartControl
    {
        /// <summary>
        /// Each line shows at most about this many points, each the mean of its run of samples.
        /// </summary>
        private const int maximumPointsPerLine = 1000;

        private readonly RestrictingZoomBehaviour zoomBehaviour;
        private readonly FixedPanBehaviour panBehaviour;
        private readonly SelectionBehaviour selectionBehaviour;
        private ChartViewModel viewModel;

        public event Action ResetOccurred;
        public event Action<SizeChangedInfo> ResizeOccurred;

        public ChartControl()
        {
            InitializeComponent();

            var presenter = new SelectionDataPresenter(this);
            zoomBehaviour = new RestrictingZoomBehaviour { MinimumZoomScale = 0.001 };
            panBehaviour = new FixedPanBehaviour { IsEnabled = false };
            // Pan and selection start disabled, so plain dragging zooms until SetMode sees a
            // modifier.
            selectionBehaviour = new SelectionBehaviour("Selection", this) { IsEnabled = false };
            // The presenter shows the statistics when a selection's computation finishes and hides
            // them when a new selection starts to be drawn.
            selectionBehaviour.OnComputationDone += presenter.ShowSelectionData;
            selectionBehaviour.AnnotationDrawingStarted += presenter.CloseSelectionData;

            var behaviours = new BehaviourManager();
            behaviours.Behaviours.Add(zoomBehaviour);
            behaviours.Behaviours.Add(panBehaviour);
            behaviours.Behaviours.Add(selectionBehaviour);
            behaviours.Behaviours.Add(new ContextMenuBehaviour { Menu = (ContextMenu)FindResource("chartMenu") });
            mainChart.Behaviour = behaviours;

            DataContextChanged += OnDataContextChanged;
        }

        /// <summary>
        /// These are declared with new, so they hide UIElement's handlers rather than override
        /// them, and WPF does not call them by itself; the host has to forward its key events.
        /// </summary>
        public new void OnKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
                ResetZoom();
            else
                SetMode(Keyboard.Modifiers);
        }

        public new void OnKeyUp(KeyEventArgs e)
        {
            SetMode(Keyboard.Modifiers);
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            if (ResizeOccurred != null)
                ResizeOccurred(sizeInfo);
        }

        /// <summary>
        /// Exactly one behaviour ends up enabled, and Ctrl takes precedence: with Ctrl and Shift
        /// both held only selection is on, with Shift alone pan, and with neither zoom.
        /// </summary>
        private void SetMode(ModifierKeys modifiers)
        {
            selectionBehaviour.IsEnabled = (modifiers & ModifierKeys.Control) != 0;
            panBehaviour.IsEnabled = !selectionBehaviour.IsEnabled && (modifiers & ModifierKeys.Shift) != 0;
            zoomBehaviour.IsEnabled = !selectionBehaviour.IsEnabled && !panBehaviour.IsEnabled;
        }

        private void ResetZoom()
        {
            zoomBehaviour.DoResetZoom();
            if (ResetOccurred != null)
                ResetOccurred();
        }

        private void ResetZoomClick(object sender, RoutedEventArgs e)
        {
            ResetZoom();
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Unsubscribing first keeps a replaced view model from still redrawing this chart.
            if (viewModel != null)
                viewModel.PropertyChanged -= ViewModelOnPropertyChanged;
            viewModel = e.NewValue as ChartViewModel;
            if (viewModel != null)
                viewModel.PropertyChanged += ViewModelOnPropertyChanged;
            ShowWaveforms();
        }

        private void ViewModelOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Waveforms")
                ShowWaveforms();
        }

        /// <summary>
        /// One line per waveform; the selection statistics read the full samples behind it.
        /// </summary>
        private void ShowWaveforms()
        {
            mainChart.Series.Clear();
            if (viewModel != null)
            {
                foreach (var waveform in viewModel.Waveforms)
                {
                    var samples = new SimpleDataSeries { Title = ChartViewModel.GetTitle(waveform) };
                    for (var i = 0; i < waveform.SampleCount; i++)
                        samples.Add(new SimpleDataPoint { X = waveform.XSamples[i], Y = waveform.YSamples[i] });
                    // The mean filter gets the integer share of samples per point, at least one:
                    // 5000 samples give 5 and so 1000 points, while 999 give 0, raised to 1, so
                    // every sample is kept.
                    var pointsPerSample = Math.Max(1, waveform.SampleCount / maximumPointsPerLine);
                    mainChart.Series.Add(new LineSeries { DataSeries = new FilteredDataSeries(samples, new StatisticalMeanMaxMinAlgorithm(), pointsPerSample) });
                }
            }
            // The new lines start unzoomed, and ResetOccurred tells listeners that the view was
            // reset.
            ResetZoom();
        }
    }
}
