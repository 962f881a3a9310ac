/*
 * Chart that raises PlotAreaChanged after the base class has handled each plot-area size change.
 */
using System;
using System.Windows;
using Visiblox.Charts;

namespace X2View.GUI.Views.Chart
{
    public class SignalSizeChangedChart : Visiblox.Charts.Chart
    {
        public event Action PlotAreaChanged;

        protected override void PlotAreaSizeChanged(SizeChangedEventArgs e)
        {
            base.PlotAreaSizeChanged(e);
            if (PlotAreaChanged != null)
                PlotAreaChanged();
        }
    }
}
