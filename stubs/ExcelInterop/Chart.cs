// Stand-in for Excel's interop assembly (Microsoft.Office.Interop.Excel): charts kept in memory,
// as chart sheets of a workbook or embedded in a worksheet, with their series, axes and titles.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Office.Interop.Excel
{
    public enum XlSheetVisibility
    {
        xlSheetVeryHidden = 2
    }

    public enum XlChartType
    {
        xlXYScatterSmoothNoMarkers = 73
    }

    public enum XlRowCol
    {
        xlColumns = 2
    }

    public enum XlAxisType
    {
        xlCategory = 1,
        xlValue = 2
    }

    public enum XlAxisGroup
    {
        xlPrimary = 1,
        xlSecondary = 2
    }

    public enum XlChartLocation
    {
        xlLocationAutomatic = 3
    }

    public enum XlSheetType
    {
        xlWorksheet = -4167
    }

    public interface _Chart
    {
        string Name { get; set; }
        XlSheetVisibility Visible { get; set; }
        XlChartType ChartType { get; set; }
        XlRowCol PlotBy { get; set; }
        bool HasTitle { get; set; }
        ChartTitle ChartTitle { get; }
        bool HasLegend { get; set; }
        ChartArea ChartArea { get; }
        object SeriesCollection(object Index);
        object Axes(object Type, XlAxisGroup AxisGroup = XlAxisGroup.xlPrimary);
        Chart Location(XlChartLocation Where, object Name);
        void ChartWizard(object Source, object Gallery, object Format, object PlotBy, object CategoryLabels, object SeriesLabels,
                         object HasLegend, object Title, object CategoryTitle, object ValueTitle, object ExtraTitle);
    }

    public class Chart : _Chart
    {
        private readonly Workbook workbook;
        private readonly SeriesCollection seriesCollection = new SeriesCollection();
        private readonly Dictionary<Tuple<object, XlAxisGroup>, Axis> axes = new Dictionary<Tuple<object, XlAxisGroup>, Axis>();

        internal Chart(Workbook workbook, string name)
        {
            this.workbook = workbook;
            Name = name;
            ChartTitle = new ChartTitle();
            ChartArea = new ChartArea();
        }

        public string Name { get; set; }
        public XlSheetVisibility Visible { get; set; }
        public XlChartType ChartType { get; set; }
        public XlRowCol PlotBy { get; set; }
        public bool HasTitle { get; set; }
        public ChartTitle ChartTitle { get; private set; }
        public bool HasLegend { get; set; }
        public ChartArea ChartArea { get; private set; }

        /// <summary>The collection, or with an Index the series at that 1-based position.</summary>
        public object SeriesCollection(object Index = null)
        {
            return Application.IsMissing(Index) ? (object) seriesCollection : seriesCollection.Item(Convert.ToInt32(Index));
        }

        public object Axes(object Type, XlAxisGroup AxisGroup = XlAxisGroup.xlPrimary)
        {
            var key = Tuple.Create((object) Convert.ToInt32(Type), AxisGroup);
            Axis axis;
            if (!axes.TryGetValue(key, out axis))
            {
                axis = new Axis();
                axes[key] = axis;
            }
            return axis;
        }

        /// <summary>Moves the chart sheet into the worksheet named Name, as an embedded chart.</summary>
        public Chart Location(XlChartLocation Where, object Name)
        {
            // Where is ignored: the chart is always embedded in the worksheet named Name, whereas
            // Excel uses Where to choose between a new chart sheet and an embedded object.
            var target = (Worksheet) workbook.Worksheets[Name];
            var wasActive = workbook.ActiveSheetObject == this;
            workbook.AllSheets.Remove(this);
            target.EmbeddedCharts.Add(this);
            if (wasActive) target.Activate();
            return this;
        }

        /// <summary>Only the title (the eighth argument) is taken.</summary>
        public void ChartWizard(object Source, object Gallery, object Format, object PlotBy, object CategoryLabels, object SeriesLabels,
                                object HasLegend, object Title, object CategoryTitle, object ValueTitle, object ExtraTitle)
        {
            if (Application.IsMissing(Title)) return;
            HasTitle = true;
            ChartTitle.Text = (string) Title;
        }
    }

    public class ChartTitle
    {
        public string Text { get; set; }
    }

    public class ChartArea
    {
        public ChartArea()
        {
            Height = 216;
            Border = new Border();
        }

        public double Left { get; set; }
        public double Top { get; set; }
        public double Height { get; set; }
        public Border Border { get; private set; }
    }

    public class Border
    {
        public Border()
        {
            Weight = 2;
        }

        public object Weight { get; set; }
    }

    public class SeriesCollection : IEnumerable
    {
        private readonly List<Series> series = new List<Series>();

        public int Count
        {
            get { return series.Count; }
        }

        public Series Item(object Index)
        {
            // Only a 1-based number is accepted here; Excel also takes a series name as Index. A
            // bad index throws ArgumentOutOfRangeException in this stub, whereas Excel raises a
            // COMException.
            return series[Convert.ToInt32(Index) - 1];
        }

        public Series NewSeries()
        {
            var newSeries = new Series(this) {Name = "Series" + (series.Count + 1), AxisGroup = XlAxisGroup.xlPrimary};
            series.Add(newSeries);
            return newSeries;
        }

        internal void Remove(Series oldSeries)
        {
            series.Remove(oldSeries);
        }

        public IEnumerator GetEnumerator()
        {
            return series.ToList().GetEnumerator();
        }
    }

    public class Series
    {
        private readonly SeriesCollection collection;

        internal Series(SeriesCollection collection)
        {
            this.collection = collection;
        }

        public string Name { get; set; }
        public object Values { get; set; }
        public object XValues { get; set; }
        public XlAxisGroup AxisGroup { get; set; }

        public object Delete()
        {
            collection.Remove(this);
            return true;
        }
    }

    public class Axis
    {
        public Axis()
        {
            AxisTitle = new AxisTitle();
        }

        public bool HasTitle { get; set; }
        public AxisTitle AxisTitle { get; private set; }
    }

    public class AxisTitle
    {
        public string Text { get; set; }
    }

    /// <summary>The charts embedded in a worksheet.</summary>
    public class ChartObjects : IEnumerable
    {
        private readonly List<ChartObject> items;

        internal ChartObjects(IEnumerable<Chart> charts)
        {
            items = charts.Select(c => new ChartObject(c)).ToList();
        }

        public int Count
        {
            get { return items.Count; }
        }

        public ChartObject Item(object Index)
        {
            // Excel also accepts a chart object's name as Index; this stub takes only a 1-based
            // number.
            return items[Convert.ToInt32(Index) - 1];
        }

        public IEnumerator GetEnumerator()
        {
            return items.GetEnumerator();
        }
    }

    public class ChartObject
    {
        internal ChartObject(Chart chart)
        {
            Chart = chart;
        }

        public Chart Chart { get; private set; }
    }
}
