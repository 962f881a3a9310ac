/*
 * Keeps a static registry of wrappers around running Excel instances and re-raises their workbook
 * and worksheet events as static events with a null sender. Refresh kills empty Excel processes,
 * wraps every instance found, and then adds the active instance, creating one if needed. Adding a
 * wrapper sets Connected. A workbook close removes wrappers left without workbooks and can clear
 * Connected. ExportDataAndGraph writes chart columns into a worksheet and hands them to a chart
 * builder.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Permissions;
using Microsoft.Office.Interop.Excel;
using Range=Microsoft.Office.Interop.Excel.Range;

namespace OfficeApplication.MSExcel
{
    public static class SpreadsheetWrapper
    {
        private static readonly ExcelApplicationRetriever applicationRetriever = new ExcelApplicationRetriever();
        /// <summary>
        /// Registry of wrapped Excel instances; each entry has had its workbook event handlers
        /// attached by AppendApplicationWrapper.
        /// </summary>
        private static readonly List<ApplicationWrapper> applicationWrappers = new List<ApplicationWrapper>();
        private static bool connected;

        /// <summary>
        /// A read-only view over the live list, not a snapshot: callers cannot change it, but it
        /// shows later additions and removals.
        /// </summary>
        public static IEnumerable<ApplicationWrapper> ApplicationWrappers
        {
            get { return new ReadOnlyCollection<ApplicationWrapper>(applicationWrappers); }
        }

        /// <summary>
        /// Raised with a null sender and null args when a new Excel instance cannot be created.
        /// </summary>
        public static event EventHandler CommunicationError;

        public static event EventHandler ConnectionChange;

        public static event EventHandler<EventArgsWorkbook> WorkbookOpen;

        public static event EventHandler<EventArgsWorkbookClose> WorkbookClose;

        public static event EventHandler<EventArgsWorkbook> WorkbookActivate;

        public static event EventHandler<EventArgsWorkbookRename> WorkbookRename;

        public static event EventHandler<EventArgsWorksheet> WorksheetActivated;

        public static event EventHandler<EventArgsWorksheet> WorksheetDeactivated;

        public static event EventHandler<EventArgsWorksheet> WorksheetInsert;

        public static event EventHandler<EventArgsWorksheet> WorksheetDelete;

        public static event EventHandler<EventArgsWorksheet> WorksheetRename;

        public static bool Connected
        {
            get { return connected; }
            private set
            {
                // XOR is true only when the new value differs from the current one, so
                // ConnectionChange fires on real transitions only; setting false empties the
                // registry before the flag is stored.
                var connectivityChanged = value ^ connected;
                if (!value)
                    Reset();
                connected = value;
                if (connectivityChanged)
                    NotifyConnectionChanged();
            }
        }

        public static bool AutoExport { get; set; }
        public static string ExportStartCell { get; set; }

        /// <summary>
        /// The order matters. Empty Excel processes are killed first so they are not wrapped. Then
        /// every instance the retriever finds is added, and finally the active instance, which may
        /// be a newly created one, is added unless it is already present.
        /// </summary>
        public static void Refresh()
        {
            DestroyEmptyExcelApplications();
            AppendNonExistingApplicationWrappers();
            AppendApplicationWrapper(GetActiveApplication());
        }

        /// <summary>
        /// Kills the process of the running instance, and of each retrieved instance, that has no
        /// open workbooks.
        /// </summary>
        private static void DestroyEmptyExcelApplications()
        {
            DestroyApplicationIfEmpty(GetRunningApplicationInstance());
            foreach (var application in applicationRetriever.GetExcelApplications())
            {
                DestroyApplicationIfEmpty(application);
            }
        }

        /// <summary>
        /// Skips a null or empty result; applications are matched to wrappers by window handle, so
        /// each instance is wrapped at most once.
        /// </summary>
        private static void AppendNonExistingApplicationWrappers()
        {
            var applications = applicationRetriever.GetExcelApplications();
            if (!IsValidCollection(applications))
            {
                return;
            }
            foreach (var application in applications)
            {
                if (FindInApplicationWrappers(application) == null)
                {
                    AppendApplicationWrapper(new ApplicationWrapper(application));
                }
            }
        }

        /// <summary>
        /// Prefers a chosen wrapper that has workbooks. Otherwise it starts a new instance by COM
        /// activation of a fixed class ID. If that fails, CommunicationError is raised and the
        /// chosen wrapper is returned as it is, which can be null or have no workbooks.
        /// </summary>
        private static ApplicationWrapper GetActiveApplication()
        {
            var applicationWrapper = ChooseApplicationWrapper();
            if (!IsNullOrEmpty(applicationWrapper))
            {
                return applicationWrapper;
            }
            Application application;
            try
            {
                application = (Application) Activator.CreateInstance(Type.GetTypeFromCLSID(
                                                                          new Guid("00024500-0000-0000-C000-000000000046")));
            }
            catch (Exception)
            {
                NotifyCommunicationError();
                return applicationWrapper;
            }
            return new ApplicationWrapper(application);
        }

        /// <summary>
        /// True for null and for a wrapper with zero workbooks.
        /// </summary>
        private static bool IsNullOrEmpty(ApplicationWrapper applicationWrapper)
        {
            if (applicationWrapper == null)
            {
                return true;
            }
            return applicationWrapper.WorkbookWrappers.Count == 0;
        }

        private static void NotifyCommunicationError()
        {
            if (CommunicationError == null)
            {
                return;
            }
            CommunicationError(null, null);
        }

        /// <summary>
        /// Uses the instance registered as the active Excel object if it reports Ready, reusing its
        /// wrapper when the window handle matches. Otherwise it falls back to the first registered
        /// wrapper whose application is ready, or null.
        /// </summary>
        private static ApplicationWrapper ChooseApplicationWrapper()
        {
            var foundApplication = GetRunningApplicationInstance();
            if (!IsReady(foundApplication))
            {
                return GetFirstReadyApplicationWrapper();
            }
            return FindInApplicationWrappers(foundApplication) ?? new ApplicationWrapper(foundApplication);
        }

        private static Application GetRunningApplicationInstance()
        {
            // Demand throws a SecurityException when a caller lacks unmanaged-code permission; it
            // sits outside the try, so that failure is not turned into null.
            var permission = new SecurityPermission(SecurityPermissionFlag.UnmanagedCode);
            permission.Demand();
            try
            {
                // Any failure, such as no Excel instance being registered, returns null.
                return (Application) Marshal.GetActiveObject("Excel.Application");
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static ApplicationWrapper GetFirstReadyApplicationWrapper()
        {
            foreach (var applicationWrapper in applicationWrappers)
            {
                if (IsReady(applicationWrapper.Application))
                {
                    return applicationWrapper;
                }
            }
            return null;
        }

        /// <summary>
        /// Also attaches worksheet handlers for workbooks already open; OnWorkbookOpened covers the
        /// ones opened later.
        /// </summary>
        private static void AttachWorkbooksEventHandlers(ApplicationWrapper applicationWrapper)
        {
            applicationWrapper.WorkbookActivation += OnWorkbookActivated;
            applicationWrapper.WorkbookOpen += OnWorkbookOpened;
            applicationWrapper.WorkbookClose += OnWorkbookClosed;
            applicationWrapper.WorkbookRename += OnWorkbookRenamed;
            foreach (var workbookWrapper in applicationWrapper.WorkbookWrappers)
            {
                AttachWorksheetsEventHandlers(workbookWrapper);
            }
        }

        private static void AttachWorksheetsEventHandlers(WorkbookWrapper workbookWrapper)
        {
            workbookWrapper.WorksheetActivate += OnWorksheetActivate;
            workbookWrapper.WorksheetDeactivate += OnWorksheetDeactivate;
            workbookWrapper.WorksheetInsert += OnWorksheetInserted;
            workbookWrapper.WorksheetDelete += OnWorksheetDeleted;
            workbookWrapper.WorksheetRename += OnWorksheetRenamed;
        }

        /// <summary>
        /// Removes the four workbook-level handlers added by AttachWorkbooksEventHandlers.
        /// </summary>
        private static void DetachWorkbooksEventHandlers(ApplicationWrapper applicationWrapper)
        {
            applicationWrapper.WorkbookActivation -= OnWorkbookActivated;
            applicationWrapper.WorkbookOpen -= OnWorkbookOpened;
            applicationWrapper.WorkbookClose -= OnWorkbookClosed;
            applicationWrapper.WorkbookRename -= OnWorkbookRenamed;
        }

        /// <summary>
        /// This and the relay methods below re-raise a wrapper event as the matching static event
        /// with a null sender, and do nothing when there are no subscribers.
        /// </summary>
        private static void OnWorkbookActivated(object sender, EventArgsWorkbook e)
        {
            if (WorkbookActivate == null)
            {
                return;
            }
            WorkbookActivate(null, e);
        }

        private static void OnWorkbookOpened(object sender, EventArgsWorkbook e)
        {
            // Worksheet handlers are attached before the event is raised, so sheet events of the
            // new workbook are relayed from then on.
            AttachWorksheetsEventHandlers(e.WorkbookWrapper);
            if (WorkbookOpen == null)
            {
                return;
            }
            WorkbookOpen(null, e);
        }

        private static void OnWorkbookClosed(object sender, EventArgsWorkbookClose e)
        {
            var closingWorkbook = e.WorkbookName;
            // The connectivity check runs first, so wrappers left without workbooks are removed
            // and disposed, and ConnectionChange may fire, before WorkbookClose subscribers are
            // told; they receive a new args object with the same name.
            CheckSpreadsheetConnectivity();
            if (WorkbookClose == null)
            {
                return;
            }
            WorkbookClose(null, new EventArgsWorkbookClose(closingWorkbook));
        }

        private static void NotifyConnectionChanged()
        {
            if (ConnectionChange == null)
            {
                return;
            }
            ConnectionChange(null, null);
        }

        private static void OnWorkbookRenamed(object sender, EventArgsWorkbookRename e)
        {
            if (WorkbookRename == null)
            {
                return;
            }
            WorkbookRename(null, e);
        }

        private static void OnWorksheetActivate(object sender, EventArgsWorksheet e)
        {
            if (WorksheetActivated == null)
            {
                return;
            }
            WorksheetActivated(null, e);
        }

        private static void OnWorksheetDeactivate(object sender, EventArgsWorksheet e)
        {
            if (WorksheetDeactivated == null)
            {
                return;
            }
            WorksheetDeactivated(null, e);
        }

        private static void OnWorksheetInserted(object sender, EventArgsWorksheet e)
        {
            if (WorksheetInsert == null)
            {
                return;
            }
            WorksheetInsert(null, e);
        }

        private static void OnWorksheetDeleted(object sender, EventArgsWorksheet e)
        {
            if (WorksheetDelete == null)
            {
                return;
            }
            WorksheetDelete(null, e);
        }

        private static void OnWorksheetRenamed(object sender, EventArgsWorksheet e)
        {
            if (WorksheetRename == null)
            {
                return;
            }
            WorksheetRename(null, e);
        }

        /// <summary>
        /// Null or empty parts become empty strings, the title is uppercased, and the line is
        /// framed with asterisks; e.g. 40 characters of content give 10 stars, the content between
        /// spaces, then 100 stars.
        /// </summary>
        public static void LogConsole(string className, string title, string name, string value)
        {
            className = GetContent(className);
            name = GetContent(name);
            value = GetContent(value);
            title = GetContent(title);

            var content = string.Format("{0} - {1} - {2} : {3}", className, title.ToUpper(), name, value);
            Console.WriteLine(FillString(150, 10, content, '*'));
        }

        /// <summary>
        /// The trailing filler is maxChars minus the lengths of the message and leading filler,
        /// with the two spaces not counted; a message longer than 140 of the 150 characters makes
        /// the count negative, and GetFiller then returns an empty string.
        /// </summary>
        private static string FillString(int maxChars, int beginsAt, string message, char filler)
        {
            message = GetContent(message);

            var firstFillInString = GetFiller(beginsAt, filler);
            var secondFillString = GetFiller(maxChars - (message.Length + firstFillInString.Length), filler);

            return string.Format("{0} {1} {2}", firstFillInString, message, secondFillString);
        }

        /// <summary>
        /// Returns max copies of filler; a zero or negative max gives an empty string.
        /// </summary>
        private static string GetFiller(int max, char filler)
        {
            var value = string.Empty;
            for (var i = 0; i < max; i++)
            {
                value += filler.ToString();
            }
            return value;
        }

        private static string GetContent(string message)
        {
            if(string.IsNullOrEmpty(message)) 
            {
                return string.Empty;
            }
            return message;
        }

        /// <summary>
        /// Wrappers are collected first and removed afterwards, because ApplicationWrappers is a
        /// view over the same list and removing during that enumeration would throw. When nothing
        /// remains, Connected becomes false and ConnectionChange fires.
        /// </summary>
        private static void CheckSpreadsheetConnectivity()
        {
            var toRemove = new List<ApplicationWrapper>();
            foreach (var applicationWrapper in ApplicationWrappers)
            {
                if (applicationWrapper.WorkbookWrappers.Count <= 0)
                {
                    toRemove.Add(applicationWrapper);
                }
            }
            foreach (var applicationWrapper in toRemove)
            {
                RemoveApplicationWrapper(applicationWrapper);
            }
            if (applicationWrappers.Count == 0)
            {
                Connected = false;
            }
        }

        /// <summary>
        /// Ignores null and any wrapper the list already Contains. Handlers are attached before the
        /// wrapper is stored, and setting Connected to true raises ConnectionChange only on a
        /// change.
        /// </summary>
        private static void AppendApplicationWrapper(ApplicationWrapper applicationWrapper)
        {
            if (applicationWrapper == null)
            {
                return;
            }
            if (applicationWrappers.Contains(applicationWrapper))
            {
                return;
            }
            AttachWorkbooksEventHandlers(applicationWrapper);
            applicationWrappers.Add(applicationWrapper);
            Connected = true;
        }

        /// <summary>
        /// Detaches the workbook handlers, drops the wrapper from the registry and disposes it, so
        /// the wrapper must not be used afterwards.
        /// </summary>
        private static void RemoveApplicationWrapper(ApplicationWrapper applicationWrapper)
        {
            if (applicationWrapper == null)
            {
                return;
            }
            DetachWorkbooksEventHandlers(applicationWrapper);
            applicationWrappers.Remove(applicationWrapper);
            applicationWrapper.Dispose();
        }

        private static bool IsValidCollection(ICollection collection)
        {
            return collection != null && collection.Count > 0;
        }

        /// <summary>
        /// Reads Application.Ready; any exception from the COM call counts as not ready.
        /// </summary>
        private static bool IsReady(Application application)
        {
            if (application == null)
            {
                return false;
            }
            try
            {
                if (application.Ready)
                {
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
            return false;
        }

        /// <summary>
        /// Matches on Excel's window handle Hwnd rather than on object reference; returns null for
        /// a null application or when no wrapper matches.
        /// </summary>
        private static ApplicationWrapper FindInApplicationWrappers(Application application)
        {
            if (application == null)
            {
                return null;
            }
            foreach (var applicationWrapper in applicationWrappers)
            {
                if (applicationWrapper.Application.Hwnd == application.Hwnd)
                {
                    return applicationWrapper;
                }
            }
            return null;
        }

        /// <summary>
        /// Win32 call that returns the ID of the thread that created a window and writes the owning
        /// process ID to processId.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int GetWindowThreadProcessId(HandleRef handle, out int processId);

        private static void Reset()
        {
            applicationWrappers.Clear();
        }

        /// <summary>
        /// Only an instance with a non-null Workbooks collection holding zero workbooks is killed:
        /// its window handle is mapped to a process ID, and the EXCEL process with that ID is
        /// terminated.
        /// </summary>
        private static void DestroyApplicationIfEmpty(Application application)
        {
            if (application == null)
            {
                return;
            }
            if (application.Workbooks == null)
            {
                return;
            }
            if (application.Workbooks.Count > 0)
            {
                return;
            }
            int processId;
            GetWindowThreadProcessId(new HandleRef(application, (IntPtr) application.Hwnd), out processId);
            KillProcess(processId, "EXCEL");
        }

        /// <summary>
        /// Kills only the process whose ID matches, and disposes each Process object that the
        /// lookup by name returns.
        /// </summary>
        private static void KillProcess(int processId, string processName)
        {
            var foundProcesses = Process.GetProcessesByName(processName);
            foreach (var process in foundProcesses)
            {
                if (process.Id == processId)
                {
                    process.Kill();
                }
                process.Dispose();
            }
        }

        /// <summary>
        /// Category columns get a bold header row and are written first, then the value columns are
        /// written. With groupUpGraphs the builder makes a scatter chart from the worksheet's
        /// parent workbook; otherwise it makes a chart on the data worksheet itself.
        /// </summary>
        public static void ExportDataAndGraph<T>(WorksheetWrapper dataChart, IList<ChartBuilderData<T>> categoryColumns,
                                                 IList<ChartBuilderData<T>> valueColumns, IChartBuilder graphType, string title, bool groupUpGraphs)
        {
            foreach (var column in categoryColumns)
            {
                dataChart.SetRowBoldness(column.HeaderCell, true);
                FillDataChart(dataChart, column);
            }

            foreach (var cbd in valueColumns)
            {
                FillDataChart(dataChart, cbd);
            }
            if (groupUpGraphs)
            {
                // In Excel's object model a worksheet's Parent is its owning Workbook.
                var wb = (Workbook)dataChart.Worksheet.Parent;
                graphType.CreateScatterChart(wb, categoryColumns, valueColumns, title);
            }
            else
            {
                graphType.CreateChart(dataChart, categoryColumns, valueColumns, title);
            }
        }

        /// <summary>
        /// Writes the header and then the data under US culture. Each COM Range is released as soon
        /// as it has been used, and range is set to null after release so the finally block never
        /// releases the same object twice.
        /// </summary>
        private static void FillDataChart<T>(WorksheetWrapper dataChart, ChartBuilderData<T> cbd)
        {
            using (new ThreadCultureWrapper(ThreadCultureWrapper.UsCulture))
            {
                Range range = null;
                try
                {
                    range = dataChart.Worksheet.Range[cbd.HeaderCell.Name];

                    range.Value2 = cbd.ColumnHeader;
                    // Fits the width of the header's whole column to its contents before the data
                    // is written.
                    var entireColumn = range.EntireColumn;
                    entireColumn.AutoFit();
                    Marshal.ReleaseComObject(entireColumn);
                    Marshal.ReleaseComObject(range);
                    range = null;

                    range = dataChart.Worksheet.Range[cbd.DataColumnStart.Name, cbd.DataColumnEnd.Name];
                    // Excel fills a single column in one assignment from a rows-by-1
                    // two-dimensional array; e.g. three values become a 3x1 array written to the
                    // range from DataColumnStart to DataColumnEnd.
                    var values = new T[cbd.DataColumn.Count, 1];
                    IList<T> columnValues = cbd.DataColumn;
                    for (var i = 0; i < columnValues.Count; i++)
                    {
                        values[i, 0] = columnValues[i];
                    }
                    range.Value2 = values;
                }
                catch (COMException ex)
                {
                    // COM errors are written to the console and then rethrown unchanged.
                    Console.WriteLine(@"Error:" + ex.Message);
                    throw;
                }
                finally
                {
                    if (range != null)
                    {
                        Marshal.ReleaseComObject(range);
                    }
                }
            }
        }
    }
}
