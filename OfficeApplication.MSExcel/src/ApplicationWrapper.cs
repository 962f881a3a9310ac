/*
 * Tracks the open workbooks of one running spreadsheet application and raises its workbook events
 * again in terms of WorkbookWrapper objects. The constructor wraps each workbook already open and
 * then subscribes to the application's new, open, activate and before-close events. The handlers
 * add, look up or remove wrappers in one private list, which WorkbookWrappers exposes read-only.
 * Dispose removes the same handlers and detaches each wrapper from its workbook.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Microsoft.Office.Interop.Excel;

namespace OfficeApplication.MSExcel
{
    /// <summary>
    /// A running spreadsheet program with the wrappers of its open workbooks, kept up to date by its
    /// workbook events, which it raises again with wrappers.
    /// </summary>
    public class ApplicationWrapper : IDisposable
    {
        /// <summary>
        /// The only store of wrappers; WorkbookWrappers is a read-only view over this same list, so
        /// it reflects later adds and removes.
        /// </summary>
        private readonly List<WorkbookWrapper> workbookWrappers = new List<WorkbookWrapper>();

        public ApplicationWrapper(Application application)
        {
            Application = application;
            WorkbookWrappers = new ReadOnlyCollection<WorkbookWrapper>(workbookWrappers);
            foreach (Workbook workbook in application.Workbooks)
            {
                workbookWrappers.Add(new WorkbookWrapper(this, workbook));
            }
            // New and opened workbooks both go through OnWorkbookOpen.
            application.NewWorkbook += OnWorkbookOpen;
            application.WorkbookOpen += OnWorkbookOpen;
            application.WorkbookActivate += OnWorkbookActivate;
            application.WorkbookBeforeClose += OnWorkbookBeforeClose;
        }

        public event EventHandler<EventArgsWorkbook> WorkbookActivation;
        public event EventHandler<EventArgsWorkbook> WorkbookOpen;
        public event EventHandler<EventArgsWorkbookClose> WorkbookClose;
        public event EventHandler<EventArgsWorkbookRename> WorkbookRename;

        public Application Application { get; private set; }

        public ReadOnlyCollection<WorkbookWrapper> WorkbookWrappers { get; private set; }

        public bool Ready
        {
            get { return Application.Ready; }
        }

        public WorkbookWrapper ActiveWorkbook
        {
            // Null when no workbook is active or when the active one has no wrapper here.
            get { return FindWorkbookWrapper(Application.ActiveWorkbook); }
        }

        public bool ContainsDataCells(Range range)
        {
            // CountA counts non-empty cells, so any non-empty cell in the range gives true.
            return Application.WorksheetFunction.CountA(range) > 0;
        }

        public void Dispose()
        {
            Application.NewWorkbook -= OnWorkbookOpen;
            Application.WorkbookOpen -= OnWorkbookOpen;
            Application.WorkbookActivate -= OnWorkbookActivate;
            Application.WorkbookBeforeClose -= OnWorkbookBeforeClose;
            // The wrappers stay in the list after Dispose; only their sheet event handlers are
            // removed.
            foreach (var workbookWrapper in workbookWrappers)
            {
                workbookWrapper.Detach();
            }
        }

        private WorkbookWrapper FindWorkbookWrapper(Workbook workbook)
        {
            // Matching uses Equals on the workbook objects, the same test that
            // WorkbookWrapper.Equals uses.
            return workbook == null ? null : workbookWrappers.FirstOrDefault(wrapper => wrapper.Workbook.Equals(workbook));
        }

        private void OnWorkbookOpen(Workbook workbook)
        {
            // The wrapper is added before listeners run, so they already find it in
            // WorkbookWrappers.
            var workbookWrapper = new WorkbookWrapper(this, workbook);
            workbookWrappers.Add(workbookWrapper);
            if (WorkbookOpen != null)
            {
                WorkbookOpen(this, new EventArgsWorkbook(workbookWrapper));
            }
        }

        /// <summary>
        /// A workbook saved under a new name is reported as renamed when it is next activated.
        /// </summary>
        private void OnWorkbookActivate(Workbook workbook)
        {
            var workbookWrapper = FindWorkbookWrapper(workbook);
            if (workbookWrapper == null)
            {
                return;
            }
            string nameBefore;
            // IsRenamed is evaluated before the listener check, so the last seen name is updated
            // even when nobody listens for renames; a rename is raised before the activation.
            if (workbookWrapper.IsRenamed(out nameBefore) && WorkbookRename != null)
            {
                WorkbookRename(this, new EventArgsWorkbookRename(workbookWrapper, nameBefore));
            }
            if (WorkbookActivation != null)
            {
                WorkbookActivation(this, new EventArgsWorkbook(workbookWrapper));
            }
        }

        /// <summary>
        /// The wrapper is dropped before listeners are told, so they see the remaining workbooks.
        /// </summary>
        private void OnWorkbookBeforeClose(Workbook workbook, ref bool cancel)
        {
            var workbookWrapper = FindWorkbookWrapper(workbook);
            if (workbookWrapper == null)
            {
                return;
            }
            // Detach unhooks the sheet events before the wrapper leaves the list; the cancel flag
            // is never set here.
            workbookWrapper.Detach();
            workbookWrappers.Remove(workbookWrapper);
            if (WorkbookClose != null)
            {
                // Listeners get only the workbook name, read while the workbook is still open.
                WorkbookClose(this, new EventArgsWorkbookClose(workbookWrapper.Name));
            }
        }
    }
}
