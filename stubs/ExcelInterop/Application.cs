// Stand-in for Excel's interop assembly (Microsoft.Office.Interop.Excel), which comes with the host
// program and is not served. It keeps an in-memory spreadsheet program: an Application with its
// workbooks, their worksheets and chart sheets, cells, rows, columns and charts, so that a caller can
// read back what was written. Only the members that X2View calls are here. Nothing is started
// through COM: a test or example creates an Application with `new Application()`.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

namespace Microsoft.Office.Interop.Excel
{
    public delegate void AppEvents_NewWorkbookEventHandler(Workbook Wb);
    public delegate void AppEvents_WorkbookOpenEventHandler(Workbook Wb);
    public delegate void AppEvents_WorkbookActivateEventHandler(Workbook Wb);
    public delegate void AppEvents_WorkbookBeforeCloseEventHandler(Workbook Wb, ref bool Cancel);
    public delegate void WorkbookEvents_SheetActivateEventHandler(object Sh);
    public delegate void WorkbookEvents_SheetDeactivateEventHandler(object Sh);

    public class Application
    {
        private static int lastHwnd;

        public Application()
        {
            Hwnd = Interlocked.Increment(ref lastHwnd);
            Workbooks = new Workbooks(this);
            WorksheetFunction = new WorksheetFunction();
            Ready = true;
        }

        /// <summary>False stands for an Excel that is busy, e.g. while a cell is being edited.</summary>
        public bool Ready { get; set; }

        /// <summary>Stands for the main window handle: unique per instance.</summary>
        public int Hwnd { get; private set; }

        public string Version
        {
            // A fixed value in this stub, whereas Excel reports the version of the program
            // actually running.
            get { return "16.0"; }
        }

        public Workbooks Workbooks { get; private set; }

        public WorksheetFunction WorksheetFunction { get; private set; }

        public Workbook ActiveWorkbook { get; internal set; }

        public dynamic ActiveSheet
        {
            get { return ActiveWorkbook == null ? null : ActiveWorkbook.ActiveSheet; }
        }

        public Range ActiveCell
        {
            get
            {
                var sheet = ActiveWorkbook == null ? null : ActiveWorkbook.ActiveSheetObject as Worksheet;
                return sheet == null ? null : sheet.ActiveCell;
            }
        }

        public event AppEvents_NewWorkbookEventHandler NewWorkbook;
        // Raised by opening a workbook file; the stand-in has no files, so only NewWorkbook occurs.
#pragma warning disable 67
        public event AppEvents_WorkbookOpenEventHandler WorkbookOpen;
#pragma warning restore 67
        public event AppEvents_WorkbookActivateEventHandler WorkbookActivate;
        public event AppEvents_WorkbookBeforeCloseEventHandler WorkbookBeforeClose;

        internal void OnNewWorkbook(Workbook workbook)
        {
            if (NewWorkbook != null) NewWorkbook(workbook);
        }

        internal void OnWorkbookActivate(Workbook workbook)
        {
            ActiveWorkbook = workbook;
            if (WorkbookActivate != null) WorkbookActivate(workbook);
        }

        internal bool OnWorkbookBeforeClose(Workbook workbook)
        {
            var cancel = false;
            if (WorkbookBeforeClose != null) WorkbookBeforeClose(workbook, ref cancel);
            return !cancel;
        }

        internal static bool IsMissing(object value)
        {
            return value == null || value is Missing;
        }
    }

    public class Workbooks : IEnumerable
    {
        private readonly Application application;
        private readonly List<Workbook> workbooks = new List<Workbook>();
        private int lastNumber;

        internal Workbooks(Application application)
        {
            this.application = application;
        }

        public int Count
        {
            get { return workbooks.Count; }
        }

        /// <summary>A new workbook named "BookN" with one worksheet; it becomes the active one.</summary>
        public Workbook Add(object Template = null)
        {
            // Template is ignored in this stub, whereas Excel builds the new workbook from the
            // template file or sheet type that Template names.
            var workbook = new Workbook(application, "Book" + ++lastNumber);
            workbooks.Add(workbook);
            application.OnNewWorkbook(workbook);
            workbook.Activate();
            return workbook;
        }

        internal void Remove(Workbook workbook)
        {
            workbooks.Remove(workbook);
            if (application.ActiveWorkbook != workbook) return;
            application.ActiveWorkbook = null;
            if (workbooks.Count > 0) workbooks[workbooks.Count - 1].Activate();
        }

        public IEnumerator GetEnumerator()
        {
            return workbooks.ToList().GetEnumerator();
        }
    }

    public interface _Workbook
    {
        Sheets Worksheets { get; }
        Sheets Charts { get; }
    }

    public class Workbook : _Workbook
    {
        private readonly Application application;
        // Worksheets and chart sheets in tab order.
        internal readonly List<object> AllSheets = new List<object>();

        internal Workbook(Application application, string name)
        {
            this.application = application;
            Name = name;
            Sheets = new Sheets(this, null);
            Worksheets = new Sheets(this, typeof(Worksheet));
            Charts = new Sheets(this, typeof(Chart));
            Worksheets.Add();
        }

        public string Name { get; private set; }
        public Sheets Sheets { get; private set; }
        public Sheets Worksheets { get; private set; }
        public Sheets Charts { get; private set; }

        internal object ActiveSheetObject { get; private set; }

        public dynamic ActiveSheet
        {
            get { return ActiveSheetObject; }
        }

        public event WorkbookEvents_SheetActivateEventHandler SheetActivate;
        public event WorkbookEvents_SheetDeactivateEventHandler SheetDeactivate;

        public void Activate()
        {
            application.OnWorkbookActivate(this);
        }

        /// <summary>Closes the workbook unless a WorkbookBeforeClose handler cancels.</summary>
        public void Close()
        {
            if (application.OnWorkbookBeforeClose(this)) application.Workbooks.Remove(this);
        }

        internal void ActivateSheet(object sheet)
        {
            var previous = ActiveSheetObject;
            if (previous == sheet) return;
            ActiveSheetObject = sheet;
            if (previous != null && AllSheets.Contains(previous) && SheetDeactivate != null) SheetDeactivate(previous);
            if (SheetActivate != null) SheetActivate(sheet);
        }

        /// <summary>As the host program: at most 31 characters, none of : \ / ? * [ ], unique ignoring case.</summary>
        internal void CheckSheetName(object sheet, string name)
        {
            // Excel also rejects a name that begins or ends with an apostrophe; this stub lets
            // such a name through.
            if (string.IsNullOrEmpty(name) || name.Length > 31 || name.IndexOfAny(":\\/?*[]".ToCharArray()) >= 0 ||
                AllSheets.Any(s => s != sheet && string.Equals(SheetName(s), name, StringComparison.OrdinalIgnoreCase)))
            {
                throw new COMException("That name is already taken or not valid.", unchecked((int) 0x800A03EC));
            }
        }

        internal static string SheetName(object sheet)
        {
            var worksheet = sheet as Worksheet;
            return worksheet != null ? worksheet.Name : ((Chart) sheet).Name;
        }
    }

    /// <summary>A view of a workbook's sheets: all of them, or only worksheets or only chart sheets.</summary>
    public class Sheets : IEnumerable
    {
        private readonly Workbook workbook;
        private readonly Type kind;

        internal Sheets(Workbook workbook, Type kind)
        {
            this.workbook = workbook;
            this.kind = kind;
        }

        private List<object> Items
        {
            get { return workbook.AllSheets.Where(s => kind == null || kind.IsInstanceOfType(s)).ToList(); }
        }

        public int Count
        {
            get { return Items.Count; }
        }

        /// <summary>By 1-based index or by name.</summary>
        public object this[object Index]
        {
            get
            {
                var name = Index as string;
                // A name or position that is not there throws InvalidOperationException or
                // ArgumentOutOfRangeException in this stub, whereas Excel raises a COMException.
                return name != null
                           ? Items.First(s => string.Equals(Workbook.SheetName(s), name, StringComparison.OrdinalIgnoreCase))
                           : Items[Convert.ToInt32(Index) - 1];
            }
        }

        /// <summary>
        /// Adds one sheet before Before, after After, or else before the active sheet, and activates
        /// it. Chart sheets come from Charts.
        /// </summary>
        public object Add(object Before = null, object After = null, object Count = null, object Type = null)
        {
            var sheets = workbook.AllSheets;
            // Count and Type are ignored here: one sheet is always added, and its kind comes from
            // the collection it is added through, whereas Excel adds Count sheets of the kind Type
            // names.
            object sheet = kind == typeof(Chart) ? (object) new Chart(workbook, NewName("Chart")) : new Worksheet(workbook, NewName("Sheet"));
            int index;
            if (!Application.IsMissing(Before)) index = sheets.IndexOf(Before);
            else if (!Application.IsMissing(After)) index = sheets.IndexOf(After) + 1;
            else index = Math.Max(0, sheets.IndexOf(workbook.ActiveSheetObject));
            sheets.Insert(index, sheet);
            workbook.ActivateSheet(sheet);
            return sheet;
        }

        private string NewName(string prefix)
        {
            var number = 1;
            while (workbook.AllSheets.Any(s => string.Equals(Workbook.SheetName(s), prefix + number, StringComparison.OrdinalIgnoreCase)))
            {
                number++;
            }
            return prefix + number;
        }

        public IEnumerator GetEnumerator()
        {
            return Items.GetEnumerator();
        }
    }

    public interface _Worksheet
    {
        string Name { get; set; }
        Range Columns { get; }
        Range Rows { get; }
        void Activate();
    }

    public class Worksheet : _Worksheet
    {
        internal const int MaxRows = 1048576;
        internal const int MaxColumns = 16384;
        internal const double StandardWidth = 8.43;
        internal const double StandardHeight = 15;

        private readonly Workbook workbook;
        private string name;
        internal readonly Dictionary<Tuple<int, int>, Cell> CellStore = new Dictionary<Tuple<int, int>, Cell>();
        internal readonly Dictionary<int, double> ColumnWidths = new Dictionary<int, double>();
        internal readonly HashSet<int> HiddenColumns = new HashSet<int>();
        internal readonly HashSet<int> HiddenRows = new HashSet<int>();
        internal readonly List<Chart> EmbeddedCharts = new List<Chart>();

        internal Worksheet(Workbook workbook, string name)
        {
            this.workbook = workbook;
            this.name = name;
            Range = new RangeAccessor(this);
            ActiveCell = (Microsoft.Office.Interop.Excel.Range) Cells[1, 1];
        }

        public string Name
        {
            get { return name; }
            set
            {
                workbook.CheckSheetName(this, value);
                name = value;
            }
        }

        /// <summary>The workbook.</summary>
        public object Parent
        {
            get { return workbook; }
        }

        /// <summary>Read as Range[Cell1] or Range[Cell1, Cell2] with A1 addresses.</summary>
        public RangeAccessor Range { get; private set; }

        public Microsoft.Office.Interop.Excel.Range Cells
        {
            get { return new Microsoft.Office.Interop.Excel.Range(this, 1, 1, MaxRows, MaxColumns, RangeKind.Cells); }
        }

        public Microsoft.Office.Interop.Excel.Range Columns
        {
            get { return new Microsoft.Office.Interop.Excel.Range(this, 1, 1, MaxRows, MaxColumns, RangeKind.Columns); }
        }

        public Microsoft.Office.Interop.Excel.Range Rows
        {
            get { return new Microsoft.Office.Interop.Excel.Range(this, 1, 1, MaxRows, MaxColumns, RangeKind.Rows); }
        }

        internal Microsoft.Office.Interop.Excel.Range ActiveCell { get; set; }

        internal bool IsActive
        {
            get { return workbook.ActiveSheetObject == this; }
        }

        public void Activate()
        {
            workbook.ActivateSheet(this);
        }

        /// <summary>The charts embedded in this sheet.</summary>
        public ChartObjects ChartObjects()
        {
            // Takes no Index in this stub and always returns the whole collection, whereas Excel's
            // ChartObjects(Index) can also return a single ChartObject.
            return new ChartObjects(EmbeddedCharts);
        }

        internal Cell GetCell(int row, int column, bool create)
        {
            Cell cell;
            var key = Tuple.Create(row, column);
            if (!CellStore.TryGetValue(key, out cell) && create)
            {
                cell = new Cell();
                CellStore[key] = cell;
            }
            return cell;
        }

        internal double ColumnWidth(int column)
        {
            double width;
            return ColumnWidths.TryGetValue(column, out width) ? width : StandardWidth;
        }
    }

    public class RangeAccessor
    {
        private readonly Worksheet worksheet;

        internal RangeAccessor(Worksheet worksheet)
        {
            this.worksheet = worksheet;
        }

        public Range this[object Cell1, object Cell2 = null]
        {
            get
            {
                // Both arguments must be address strings in this stub; Excel also accepts Range
                // objects for Cell1 and Cell2.
                var first = Range.Parse(worksheet, (string) Cell1);
                return Application.IsMissing(Cell2) ? first : Range.Span(first, Range.Parse(worksheet, (string) Cell2));
            }
        }
    }

    internal class Cell
    {
        public object Value2;
        public object NumberFormat = "General";
        public bool WrapText;
        public bool Bold;
    }

    public class WorksheetFunction
    {
        /// <summary>Counts the cells of the range that are not empty.</summary>
        public double CountA(object Arg1)
        {
            // Only one argument, which must be a Range, is taken here; Excel's COUNTA accepts up
            // to 30 arguments, as ranges or values.
            var range = (Range) Arg1;
            return range.StoredCells().Count(c => c.Value2 != null);
        }
    }

    /// <summary>A workbook window; the stand-in has none, as no program window exists.</summary>
    public interface Window
    {
        Application Application { get; }
    }
}
