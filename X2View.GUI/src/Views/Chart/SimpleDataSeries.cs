/*
 * An observable collection of SimpleDataPoint that also acts as a chart data series with a
 * settable Title. The parameterless GetSearchableSeries returns null, and the overload taking a
 * comparison throws NotSupportedException.
 */
using System.Collections.ObjectModel;
using Visiblox.Charts;
using Visiblox.Charts.Primitives;

namespace X2View.GUI.Views.Chart
{
  public sealed class SimpleDataSeries : ObservableCollection<SimpleDataPoint>, IDataSeries
  {
    public string Title { get; set; }
    
    public ISearchableSeries GetSearchableSeries()
    {
      return null;
    }
    
    public ISearchableSeries GetSearchableSeries(System.Comparison<IDataPoint> comparisonMethod)
    {
      throw new System.NotSupportedException();
    }
  }
}
