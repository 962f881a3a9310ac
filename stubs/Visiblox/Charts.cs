// Stand-in for the third-party WPF chart library "Visiblox.Charts", which no package registry
// serves. It holds only the members X2View's chart code (X2View.GUI/src/Views/Chart) calls, so
// the GUI compiles: a chart with series, linear axes with zoom, and behaviours that receive the
// chart and its behaviour canvas. It draws nothing; WPF does not run on the build machine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Visiblox.Charts.Primitives
{
    public interface ISearchableSeries
    {
    }
}

namespace Visiblox.Charts
{
    public interface IDataPoint
    {
        IComparable X { get; }
        IComparable Y { get; }
    }

    public interface IDataSeries : IEnumerable
    {
        string Title { get; }
    }

    /// <summary>
    /// Reduces a run of points to a few points, e.g. a mean with its minimum and maximum.
    /// </summary>
    public interface IStatisticalAlgorithm
    {
        void AddToSample(IDataPoint sample);
        void ClearSample();
        int CurrentSampleSize { get; }
        bool IsValid { get; }
        IEnumerable<IDataPoint> SampledPoints { get; }
    }

    /// <summary>
    /// Keys of the upper and lower values of a band point.
    /// </summary>
    public class BandSeries
    {
        public static readonly object Upper = "Upper";
        public static readonly object Lower = "Lower";
    }

    /// <summary>
    /// A point with further values by key (e.g. BandSeries.Upper); nothing here draws them, so only X
    /// and Y are kept.
    /// </summary>
    public class MultiValuedDataPoint<TX, TY> : IDataPoint where TX : IComparable where TY : IComparable
    {
        public MultiValuedDataPoint(TX x, TY y, IDictionary<object, TY> values)
        {
            X = x;
            Y = y;
        }

        public IComparable X { get; private set; }
        public IComparable Y { get; private set; }
    }

    /// <summary>
    /// The points of OriginalDataSeries reduced by the algorithm, one sample per pointsPerSample
    /// original points.
    /// </summary>
    public class FilteredDataSeries : IDataSeries
    {
        private readonly IStatisticalAlgorithm algorithm;
        private readonly int pointsPerSample;

        public FilteredDataSeries(IDataSeries originalDataSeries, IStatisticalAlgorithm algorithm, int pointsPerSample)
        {
            OriginalDataSeries = originalDataSeries;
            this.algorithm = algorithm;
            this.pointsPerSample = pointsPerSample;
        }

        public IDataSeries OriginalDataSeries { get; private set; }
        public string Title { get { return OriginalDataSeries.Title; } }

        public IEnumerator GetEnumerator()
        {
            algorithm.ClearSample();
            foreach (IDataPoint point in OriginalDataSeries)
            {
                algorithm.AddToSample(point);
                if (algorithm.CurrentSampleSize < pointsPerSample) continue;
                foreach (var sampled in algorithm.SampledPoints) yield return sampled;
                algorithm.ClearSample();
            }
            if (algorithm.IsValid)
                foreach (var sampled in algorithm.SampledPoints) yield return sampled;
        }
    }

    public interface IChartSeries
    {
        IDataSeries DataSeries { get; }
    }

    public class LineSeries : IChartSeries
    {
        public IDataSeries DataSeries { get; set; }
    }

    /// <summary>
    /// Offset and Scale are fractions of the axis range: the visible part starts at Offset and
    /// spans Scale (1 = all).
    /// </summary>
    public class Zoom
    {
        public Zoom(double offset, double scale)
        {
            Offset = offset;
            Scale = scale;
        }

        public double Offset { get; private set; }
        public double Scale { get; private set; }
    }

    public interface IAxis
    {
        event EventHandler ZoomChanged;
        Orientation Orientation { get; }
        Zoom Zoom { get; set; }
        Zoom GetZoom(double startPosition, double endPosition);
        IComparable GetRenderPositionAsDataValueWithZoom(double position);
        double GetDataValueAsRenderPositionWithZoom(IComparable value);
    }

    /// <summary>
    /// A numeric axis from Minimum to Maximum drawn over RenderLength pixels.
    /// </summary>
    public class LinearAxis : IAxis
    {
        private Zoom zoom = new Zoom(0, 1);

        public LinearAxis(Orientation orientation)
        {
            Orientation = orientation;
            Maximum = RenderLength = 1;
        }

        public event EventHandler ZoomChanged;
        public Orientation Orientation { get; private set; }
        public double Minimum { get; set; }
        public double Maximum { get; set; }
        public double RenderLength { get; set; }

        public Zoom Zoom
        {
            get { return zoom; }
            set
            {
                zoom = value;
                if (ZoomChanged != null) ZoomChanged(this, EventArgs.Empty);
            }
        }

        public Zoom GetZoom(double startPosition, double endPosition)
        {
            return new Zoom(zoom.Offset + zoom.Scale * startPosition / RenderLength,
                zoom.Scale * (endPosition - startPosition) / RenderLength);
        }

        public IComparable GetRenderPositionAsDataValueWithZoom(double position)
        {
            return Minimum + (zoom.Offset + zoom.Scale * position / RenderLength) * (Maximum - Minimum);
        }

        public double GetDataValueAsRenderPositionWithZoom(IComparable value)
        {
            return ((Convert.ToDouble(value) - Minimum) / (Maximum - Minimum) - zoom.Offset) / zoom.Scale * RenderLength;
        }
    }

    public interface IChart
    {
        IAxis XAxis { get; }
    }

    public interface IBehaviourEventSource
    {
        Canvas BehaviourCanvas { get; }
    }

    public enum PointerButton
    {
        Left,
        Right,
        Middle
    }

    public class PointerEventContext
    {
        public PointerEventContext(Point point, PointerButton pointerButton, double pointerWheelDelta)
        {
            Point = point;
            PointerButton = pointerButton;
            PointerWheelDelta = pointerWheelDelta;
        }

        public Point Point { get; private set; }
        public PointerButton PointerButton { get; private set; }
        public double PointerWheelDelta { get; private set; }
    }

    public class Chart : Control, IChart, IBehaviourEventSource
    {
        private readonly LinearAxis xAxis = new LinearAxis(Orientation.Horizontal);
        private BehaviourBase behaviour;

        public Chart()
        {
            Series = new ObservableCollection<IChartSeries>();
            Series.CollectionChanged += (sender, e) => FitXAxis();
            BehaviourCanvas = new Canvas();
            SizeChanged += (sender, e) => PlotAreaSizeChanged(e);
        }

        public ObservableCollection<IChartSeries> Series { get; private set; }
        public IAxis XAxis { get { return xAxis; } }
        public Canvas BehaviourCanvas { get; private set; }

        /// <summary>
        /// The behaviour is initialised with this chart when it is set; the one it replaces is
        /// de-initialised.
        /// </summary>
        public BehaviourBase Behaviour
        {
            get { return behaviour; }
            set
            {
                if (behaviour != null) behaviour.DeInit();
                behaviour = value;
                if (behaviour != null) behaviour.Attach(this, BehaviourCanvas);
            }
        }

        /// <summary>
        /// The X axis spans the X values of all series.
        /// </summary>
        private void FitXAxis()
        {
            double min = double.MaxValue, max = double.MinValue;
            foreach (var series in Series)
                foreach (IDataPoint point in series.DataSeries)
                {
                    min = Math.Min(min, Convert.ToDouble(point.X));
                    max = Math.Max(max, Convert.ToDouble(point.X));
                }
            xAxis.Minimum = min < max ? min : 0;
            xAxis.Maximum = min < max ? max : 1;
        }

        protected virtual void PlotAreaSizeChanged(SizeChangedEventArgs e)
        {
            xAxis.RenderLength = e.NewSize.Width;
        }
    }

    public abstract class BehaviourBase
    {
        private bool isEnabled = true;

        protected BehaviourBase(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
        protected Canvas BehaviourCanvas { get; private set; }
        protected IChart Chart { get; private set; }

        public bool IsEnabled
        {
            get { return isEnabled; }
            set
            {
                isEnabled = value;
                OnIsEnabledPropertyChanged();
            }
        }

        internal void Attach(IChart chart, Canvas canvas)
        {
            Chart = chart;
            BehaviourCanvas = canvas;
            Init();
        }

        public virtual void PointerPressed(IBehaviourEventSource sender, PointerEventContext context) { }
        public virtual void PointerMoved(IBehaviourEventSource sender, PointerEventContext context) { }
        public virtual void PointerReleased(IBehaviourEventSource sender, PointerEventContext context) { }
        public virtual void PointerWheelChanged(IBehaviourEventSource sender, PointerEventContext context) { }
        public virtual void PointerCaptureLost(IBehaviourEventSource sender) { }
        public virtual void CancelOperation() { }
        public virtual void DeInit() { }
        protected virtual void Init() { }
        protected virtual void OnIsEnabledPropertyChanged() { }
    }

    /// <summary>
    /// Several behaviours on one chart.
    /// </summary>
    public class BehaviourManager : BehaviourBase
    {
        public BehaviourManager() : base("BehaviourManager")
        {
            Behaviours = new List<BehaviourBase>();
        }

        public IList<BehaviourBase> Behaviours { get; private set; }

        protected override void Init()
        {
            foreach (var b in Behaviours) b.Attach(Chart, BehaviourCanvas);
        }

        public override void DeInit()
        {
            foreach (var b in Behaviours) b.DeInit();
        }
    }

    public class PanBehaviour : BehaviourBase
    {
        public PanBehaviour() : base("Pan")
        {
        }
    }

    /// <summary>
    /// Drag-to-zoom on the X axis; the dragged area is shown by ZoomRectangle.
    /// </summary>
    public class ZoomBehaviour : BehaviourBase
    {
        public ZoomBehaviour() : base("Zoom")
        {
            ZoomRectangle = new ZoomRectangle();
        }

        protected ZoomRectangle ZoomRectangle { get; private set; }

        protected override void Init()
        {
            BehaviourCanvas.Children.Add(ZoomRectangle);
        }

        public override void DeInit()
        {
            BehaviourCanvas.Children.Remove(ZoomRectangle);
        }

        /// <summary>
        /// Resets the given axis, or the chart's X axis when axis is null.
        /// </summary>
        public void ResetZoom(IAxis axis)
        {
            (axis ?? Chart.XAxis).Zoom = new Zoom(0, 1);
        }
    }

    public class ZoomRectangle : Control
    {
        public ZoomRectangle()
        {
            Border = new Border();
            Visibility = Visibility.Collapsed;
        }

        public Border Border { get; private set; }
        public Brush NotZoomableBackground { get; set; }
        public Brush NotZoomableForeground { get; set; }
    }

    public enum AxisEventTypes
    {
        ZoomChangeEvents
    }

    public class AxisEventRelayEventArgs : EventArgs
    {
    }

    /// <summary>
    /// Re-raises the zoom changes of the chart's axes as AxisEvent, with the axis as sender.
    /// </summary>
    public class ChartAxesEventRelay
    {
        private readonly IChart chart;

        public ChartAxesEventRelay(IChart chart, AxisEventTypes eventTypes)
        {
            this.chart = chart;
            chart.XAxis.ZoomChanged += OnZoomChanged;
        }

        public event EventHandler<AxisEventRelayEventArgs> AxisEvent;

        public void UnSubscribe()
        {
            chart.XAxis.ZoomChanged -= OnZoomChanged;
        }

        private void OnZoomChanged(object sender, EventArgs e)
        {
            if (AxisEvent != null) AxisEvent(sender, new AxisEventRelayEventArgs());
        }
    }
}
