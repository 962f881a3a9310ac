/*
 * These are plain data holders for one selection. SelectionMetadata carries the span's start, stop
 * and duration in data units. SelectionResult holds one series' average, min, max and area, and
 * SelectionResults pairs the list of those results with the metadata.
 */
using System.Collections.Generic;

namespace X2View.GUI.Views.Chart
{
  public sealed class SelectionMetadata
  {
    public decimal Duration { get; set; }
    public decimal StartTime { get; set; }
    public decimal StopTime { get; set; }
  }

  public sealed class SelectionResult
  {
    public string Name { get; set; }
    public double Average { get; set; }
    public double Min { get; set; }
    public double Max { get; set; }
    public double Area { get; set; }
  }

  public sealed class SelectionResults
  {
    public IList<SelectionResult> Results { get; set; }
    public SelectionMetadata MetaData { get; set; }
  }
}
