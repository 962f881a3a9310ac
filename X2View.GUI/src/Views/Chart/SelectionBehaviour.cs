/*
 * Lets the user drag a horizontal span across the chart and reports statistics for each series
 * inside it. A left press records the start X in render coordinates and shows a full-height
 * rectangle, and moving stretches the rectangle. Releasing, or changing IsEnabled mid-drag, calls
 * FinishSelection. FinishSelection collects each series' points whose X renders inside the span,
 * converts the span ends to data values and raises OnComputationDone. The owning ChartControl's
 * reset and resize events hide the rectangle or match its height.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Visiblox.Charts;

namespace X2View.GUI.Views.Chart
{
  public sealed class SelectionBehaviour : BehaviourBase
  {
    bool mouseDown;
    /// <summary>
    /// These are the span ends in render coordinates. Index 0 is the press position and index 1
    /// follows the pointer, so either one may be the larger.
    /// </summary>
    readonly float[] interval;
    Rectangle selectionRectangle;
    readonly ChartControl chartControl;

    public SelectionBehaviour(string name, ChartControl chartControl) : base(name)
    {
      this.interval = new float[2];

      this.chartControl = chartControl;

      chartControl.ResetOccurred += new Action(this.ChartControlOnResetOccurred);
      chartControl.ResizeOccurred += new Action<SizeChangedInfo>(this.ChartControlOnResizeOccurred);
    }
    
    public override void PointerPressed(IBehaviourEventSource sender, PointerEventContext context)
    {
      base.PointerPressed(sender, context);
      if (context.PointerButton == PointerButton.Right)
        return;
      
      this.interval[0] = (float) context.Point.X;
      this.interval[1] = (float) context.Point.X;

      // This event fires on each left press, before the rectangle is shown.
      if (this.AnnotationDrawingStarted != null)
        this.AnnotationDrawingStarted();

      this.mouseDown = true;

      this.selectionRectangle.Visibility = Visibility.Visible;
      Canvas.SetLeft(this.selectionRectangle, context.Point.X);
      Canvas.SetTop(this.selectionRectangle, 0);
      this.selectionRectangle.Height = BehaviourCanvas.ActualHeight;
    }
    
    public override void PointerReleased(IBehaviourEventSource sender, PointerEventContext context)
    {
      base.PointerReleased(sender, context);
      // A release with no matching left press, or a right release, leaves the span and results
      // untouched.
      if (!this.mouseDown || context.PointerButton == PointerButton.Right)
        return;
      
      this.interval[1] = (float) context.Point.X;
      
      this.mouseDown = false;
      this.FinishSelection();
    }
    
    public override void PointerMoved(IBehaviourEventSource sender, PointerEventContext context)
    {
      base.PointerMoved(sender, context);
      if (!this.mouseDown)
        return;

      this.interval[1] = (float) context.Point.X;

      // The left edge is the smaller of the start and the pointer, so the width can stay positive.
      Canvas.SetLeft(this.selectionRectangle, Math.Min(context.Point.X, this.interval[0]));
      this.selectionRectangle.Width = Math.Abs(context.Point.X - this.interval[0]);
    }
    
    public override void DeInit()
    {
      this.BehaviourCanvas.Children.Remove(this.selectionRectangle);
    }
    
    protected override void OnIsEnabledPropertyChanged()
    {
      if (this.mouseDown)
      {
        // mouseDown is cleared before finishing, so later moves or a release cannot extend a span
        // that has already been reported.
        this.mouseDown = false;
        this.FinishSelection();
      }
      
      base.OnIsEnabledPropertyChanged();
    }
    
    protected override void Init()
    {
      this.selectionRectangle = new Rectangle
      {
        Fill = new SolidColorBrush(Color.FromArgb(128, 78, 200, 157)),
        Stroke = new SolidColorBrush(Color.FromArgb(200, 85, 107, 47)),
        StrokeThickness = 1
      };
      this.BehaviourCanvas.Children.Add(this.selectionRectangle);
    }
    
    void FinishSelection()
    {
      // Nothing is computed or raised when the first chart series has no data series.
      var series = chartControl.mainChart.Series[0].DataSeries;
      
      if (series == null)
        return;
      
      Dictionary<string, IEnumerable<IDataPoint>> intervalPoints = this.FindPointsInRegion();
      try
      {
        double xStart =
          (double) this.Chart.XAxis.GetRenderPositionAsDataValueWithZoom(this.interval[0]);
        
        double xStop =
          (double) this.Chart.XAxis.GetRenderPositionAsDataValueWithZoom(this.interval[1]);
        
        SelectionResults results = new SelectionResults
        {
          MetaData = new SelectionMetadata
          {
            Duration = (decimal) Math.Abs(xStart - xStop),
            StartTime = (decimal) Math.Min(xStart, xStop),
            StopTime = (decimal) Math.Max(xStart, xStop)
          },
          Results = new List<SelectionResult>()
        };
        
        foreach (KeyValuePair<string, IEnumerable<IDataPoint>> kv in intervalPoints)
        {
          double sum = 0;
          double min = Single.MaxValue;
          double max = Single.MinValue;
          // FindPointsInRegion drops empty lists, so count is at least 1 here and the average
          // never divides by zero.
          float count = 0;
          foreach (IDataPoint point in kv.Value)
          {
            sum += (double) point.Y;
            min = Math.Min(min, (double) point.Y);
            max = Math.Max(max, (double) point.Y);
            count += 1;
          }
          
          double average = sum / count;
          
          results.Results.Add(new SelectionResult
          {
            Average = average,
            Min = min,
            Max = max,
            Area = average * (double) results.MetaData.Duration / 1000,
            Name = kv.Key
          });
        }
        
        if (this.OnComputationDone != null)
          this.OnComputationDone(results);
      }
      catch (NullReferenceException)
      {
      }
    }

    void ChartControlOnResizeOccurred(SizeChangedInfo sizeChangedInfo)
    {
      // The rectangle exists only after Init, but this handler is subscribed in the constructor,
      // hence the null check.
      if (this.selectionRectangle != null)
        this.selectionRectangle.Height = sizeChangedInfo.NewSize.Height;
    }
    
    void ChartControlOnResetOccurred()
    {
      if (this.selectionRectangle != null)
        this.selectionRectangle.Visibility = Visibility.Collapsed;
    }
    
    bool IsInRegion(IDataPoint point)
    {
      float min = Math.Min(this.interval[0], this.interval[1]);
      float max = Math.Max(this.interval[0], this.interval[1]);
      // The test compares render positions under the current zoom, and both span ends count as
      // inside.
      return this.Chart.XAxis.GetDataValueAsRenderPositionWithZoom(point.X) >= min &&
             this.Chart.XAxis.GetDataValueAsRenderPositionWithZoom(point.X) <= max;
    }
    
    Dictionary<string, IEnumerable<IDataPoint>> FindPointsInRegion()
    {
      Dictionary<string, IEnumerable<IDataPoint>> pointsInRange =
        new Dictionary<string, IEnumerable<IDataPoint>>();

      IList<IDataSeries> series = new List<IDataSeries>();

      // Each chart series is cast to FilteredDataSeries and its OriginalDataSeries is searched, so
      // statistics come from the unfiltered data.
      foreach (var s in this.chartControl.mainChart.Series)
        if (((FilteredDataSeries)s.DataSeries).OriginalDataSeries != null)
          series.Add(((FilteredDataSeries)s.DataSeries).OriginalDataSeries);
      
      foreach (var target in series)
      {
        var list = new List<IDataPoint>();
        foreach (IDataPoint point in target)
          if (this.IsInRegion(point))
            list.Add(point);
        
        // Series with no points in the span are left out. When two series share a Title, only the
        // first one with points is kept.
        if (list.Count == 0 || pointsInRange.ContainsKey(target.Title))
          continue;
        
        pointsInRange.Add(target.Title, list);
      }

      return pointsInRange;
    }

    public event Action<SelectionResults> OnComputationDone;
    public event Action AnnotationDrawingStarted;

  }
}
