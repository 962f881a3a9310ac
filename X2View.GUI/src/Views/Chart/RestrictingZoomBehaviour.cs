/*
 * Stops the horizontal axis from being zoomed in past MinimumZoomScale. Init caches whether the
 * current X-axis zoom scale is above that minimum, and axis zoom-change events keep that flag up
 * to date. The drag, release and wheel handlers check the flag, and CanZoom predicts the scale the
 * dragged rectangle would produce. Together they tint the rectangle as not zoomable or drop the
 * zoom. Right-button presses and releases are ignored.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Visiblox.Charts;

namespace X2View.GUI.Views.Chart
{
  public sealed class RestrictingZoomBehaviour : ZoomBehaviour
  {
    ChartAxesEventRelay axisEventRelay;
    /// <summary>
    /// This is set in Init and refreshed by AxisEventRelayAxisEvent, so handlers read it instead of
    /// querying the axis each time.
    /// </summary>
    bool xZoomScaleAboveMinimum;
    
    public double MinimumZoomScale { get; set; }
    
    protected override void Init()
    {
      base.Init();
      // base.Init runs first, so Chart is attached before its X-axis zoom is read.
      this.xZoomScaleAboveMinimum = this.Chart.XAxis.Zoom.Scale > this.MinimumZoomScale;
      
      this.axisEventRelay = new ChartAxesEventRelay(this.Chart, AxisEventTypes.ZoomChangeEvents);
      this.axisEventRelay.AxisEvent += this.AxisEventRelayAxisEvent;
    }

    public override void DeInit()
    {
      base.DeInit();
      // The null check lets DeInit run more than once, or before Init, without failing.
      if (this.axisEventRelay == null)
        return;
      this.axisEventRelay.UnSubscribe();
      this.axisEventRelay.AxisEvent -= this.AxisEventRelayAxisEvent;
      this.axisEventRelay = null;
    }

    public void DoResetZoom()
    {
      this.ResetZoom(null);
    }

    void AxisEventRelayAxisEvent(object sender, AxisEventRelayEventArgs e)
    {
      var axis = sender as IAxis;
      // Only horizontal axes update the flag; zoom changes on a vertical axis leave it as it was.
      if (axis != null && axis.Orientation == Orientation.Horizontal)
        this.xZoomScaleAboveMinimum = axis.Zoom.Scale > this.MinimumZoomScale;
    }

    public override void PointerPressed(IBehaviourEventSource sender, PointerEventContext context)
    {
      if (context.PointerButton == PointerButton.Right)
        return;
      
      base.PointerPressed(sender, context);
    }
    
    public override void PointerMoved(IBehaviourEventSource sender, PointerEventContext context)
    {
      try
      {
        base.PointerMoved(sender, context);
      }
      catch (InvalidOperationException)
      {
        // Funky
        return;
      }

      if (this.ZoomRectangle.Border == null)
        return;

      if (this.CanZoom())
      {
        this.ZoomRectangle.Border.Background = this.ZoomRectangle.Background;
        this.ZoomRectangle.Border.BorderBrush = this.ZoomRectangle.Foreground;
      }
      else
      {
        this.ZoomRectangle.Border.Background = this.ZoomRectangle.NotZoomableBackground;
        this.ZoomRectangle.Border.BorderBrush = this.ZoomRectangle.NotZoomableForeground;
      }
    }
    
    public override void PointerReleased(IBehaviourEventSource sender, PointerEventContext context)
    {
      try
      {
        if (context.PointerButton == PointerButton.Right)
          return;

        if (this.CanZoom())
          base.PointerReleased(sender, context);
        else
        {
          // When no zoom happens, the mouse capture taken for the drag is released and the
          // rectangle is hidden here instead.
          this.BehaviourCanvas.ReleaseMouseCapture();
          this.ZoomRectangle.Visibility = Visibility.Collapsed;
        }
      }
      catch (InvalidOperationException)
      {
        // Funky
      }
    }

    public override void PointerWheelChanged(IBehaviourEventSource sender, PointerEventContext context)
    {
      // Once the scale is at or below the minimum, only negative wheel deltas reach the base
      // handler.
      if (this.xZoomScaleAboveMinimum || context.PointerWheelDelta < 0)
        base.PointerWheelChanged(sender, context);
    }

    bool CanZoom()
    {
      if (!this.xZoomScaleAboveMinimum)
        return false;

      // check zoomscale after potential zoom
      double l = ((double) this.ZoomRectangle.GetValue(Canvas.LeftProperty));
      // Both edges start from the rectangle's left, so r - l is its width. For example, left 100
      // and width 50 test GetZoom(100, 150), and a drag of 2 pixels or less never zooms.
      double r = ((double)this.ZoomRectangle.GetValue(Canvas.LeftProperty)) + this.ZoomRectangle.ActualWidth;
      
      try
      {
        return r-l > 2 && this.Chart.XAxis.GetZoom(l, r).Scale > this.MinimumZoomScale;
      }
      catch (NullReferenceException)
      {
        // probably funky -> return false
        return false;
      }
    }
  }
}
