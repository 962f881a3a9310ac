/*
 * Keeps the workbook and worksheet lists shown in two list boxes in step with the open Excel
 * instances exposed by SpreadsheetWrapper.ApplicationWrappers, and tracks the selected workbook,
 * worksheet and export cell. Update merges workbooks in place, adding new wrappers and dropping
 * vanished ones. It then either picks a new workbook or merges the worksheets of the kept one by
 * name. Setting SelectedWorkbookListItem to a different item rebuilds the worksheet list from
 * scratch and prefers the workbook's active sheet. All state is static and shared, and the list
 * boxes bind to read-only views over the private collections, so adds, removes and clears raise
 * change notifications.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Microsoft.Office.Interop.Excel;
using WorksheetListItem = OfficeApplication.MSExcel.WorksheetListItem;
using WorkbookListItem = OfficeApplication.MSExcel.WorkbookListItem;
using ApplicationWrapper = OfficeApplication.MSExcel.ApplicationWrapper;
using WorkbookWrapper = OfficeApplication.MSExcel.WorkbookWrapper;
using WorksheetWrapper = OfficeApplication.MSExcel.WorksheetWrapper;
using SpreadsheetWrapper = OfficeApplication.MSExcel.SpreadsheetWrapper;

namespace X2View.Domain.ExcelConnection
{
    internal static class SpreadsheetModel
    {
        /// <summary>
        /// Taken only by UpdateWorksheetListItems, so two concurrent runs of that merge cannot
        /// interleave their inserts and removals.
        /// </summary>
        readonly static object updateLock = new object();
        /// <summary>
        /// Starts as an empty list, so the first merge treats every worksheet as new. After
        /// UpdateListOfWorksheetsNames it holds a deferred Select over worksheetListItemsBase, so
        /// it always yields the names currently in the collection.
        /// </summary>
        static IEnumerable<string> worksheetNames = new List<string>();
        static readonly ObservableCollection<WorkbookListItem> workbookListItemsBase = new ObservableCollection<WorkbookListItem>();
        /// <summary>
        /// Read-only view over workbookListItemsBase that forwards its change notifications, so
        /// binders see updates but cannot add or remove items.
        /// </summary>
        static readonly ReadOnlyObservableCollection<WorkbookListItem> workbookListItemsBaseRo = new ReadOnlyObservableCollection<WorkbookListItem>(workbookListItemsBase);
        static readonly ObservableCollection<WorksheetListItem> worksheetListItemsBase = new ObservableCollection<WorksheetListItem>();
        static readonly ReadOnlyObservableCollection<WorksheetListItem> worksheetListItemsBaseRo = new ReadOnlyObservableCollection<WorksheetListItem>(worksheetListItemsBase);

        // Observable collection bound to the Excel workbook ListBox
        public static ReadOnlyObservableCollection<WorkbookListItem> WorkbookListItems
        {
            get { return workbookListItemsBaseRo; }
        }

        // Observable collection bound to the Excel worksheet ListBox
        public static ReadOnlyObservableCollection<WorksheetListItem> WorksheetListItems
        {
            get { return worksheetListItemsBaseRo; }
        }

        // Selected workbook on Excel workbook ListBox
        static WorkbookListItem selectedWorkbookListItem;

        public static WorkbookListItem SelectedWorkbookListItem
        {
            get { return selectedWorkbookListItem; }
            set
            {
                // Skips both the assignment and the worksheet rebuild when the new item has the
                // same name and an equal wrapper. A null value never matches, so assigning null
                // always goes through and leaves an empty worksheet list.
                if (EqualsWithSelectedWorkbook(value)) return;
                selectedWorkbookListItem = value;
                // Rebuilds the worksheet list for the new workbook and selects its active sheet,
                // or else the first sheet.
                RefreshWorksheetListItems();
            }
        }

        // Selected worksheet on Excel worksheet ListBox
        static WorksheetListItem selectedWorksheetListItem;

        public static WorksheetListItem SelectedWorksheetListItem
        {
            get { return selectedWorksheetListItem; }
            set
            {
                // Unlike the workbook setter, changing the worksheet triggers no further work.
                if (EqualsWithSelectedWorksheet(value)) return;
                selectedWorksheetListItem = value;
            }
        }

        /// <summary>
        /// The cell where the next export starts, shared by all exports
        /// </summary>
        public static OfficeApplication.MSExcel.ExcelCell SelectedCell { get; set; }

        /// <summary>
        /// Gets the currently selected <see cref="ApplicationWrapper"/>
        /// </summary>
        public static ApplicationWrapper SelectedApplicationWrapper
        {
            // The item's wrapper is cast to WorkbookWrapper, and the application is that
            // workbook's Parent; this is null when no workbook is selected.
            get { return SelectedWorkbookListItem == null ? null : ((WorkbookWrapper)SelectedWorkbookListItem.Wrapper).Parent; }
        }

        /// <summary>
        /// Gets the currently selected <see cref="WorkbookWrapper"/>
        /// </summary>
        public static WorkbookWrapper SelectedWorkbookWrapper
        {
            get { return SelectedWorkbookListItem == null ? null : (WorkbookWrapper)SelectedWorkbookListItem.Wrapper; }
        }

        /// <summary>
        /// Gets the currently selected <see cref="WorksheetWrapper"/>
        /// </summary>
        public static WorksheetWrapper SelectedWorksheetWrapper
        {
            get { return SelectedWorksheetListItem == null ? null : (WorksheetWrapper)SelectedWorksheetListItem.Wrapper; }
        }

        #region Comparison with current selection

        /// <summary>
        /// Matches on name first, then on wrapper equality; a null item, a null name or no current
        /// selection all count as different.
        /// </summary>
        static bool EqualsWithSelectedWorkbook(WorkbookListItem workbook)
        {
            if (workbook == null) return false;
            if (workbook.Name == null) return false;
            if (SelectedWorkbookListItem == null) return false;
            if (!workbook.Name.Equals(SelectedWorkbookListItem.Name)) return false;
            return workbook.Wrapper.Equals(SelectedWorkbookListItem.Wrapper);
        }

        /// <summary>
        /// Same comparison as for workbooks: name first, then wrapper equality; a null item or no
        /// current selection counts as different.
        /// </summary>
        static bool EqualsWithSelectedWorksheet(WorksheetListItem worksheet)
        {
            if (worksheet == null) return false;
            if (SelectedWorksheetListItem == null) return false;
            if (!worksheet.Name.Equals(SelectedWorksheetListItem.Name)) return false;
            return worksheet.Wrapper.Equals(SelectedWorksheetListItem.Wrapper);
        }

        #endregion

        #region Update

        /// <summary>
        /// Workbooks are merged first so AssignSelectedWorkbook can check whether the selection
        /// survived. If it had to pick a new workbook, the setter has already rebuilt the
        /// worksheets, so the incremental merge is skipped; otherwise the kept workbook's
        /// worksheets are merged in place.
        /// </summary>
        public static void Update()
        {
            UpdateWorkbookListItems();
            if (AssignSelectedWorkbook()) return;
            UpdateWorksheetListItems();
        }

        #region Update Workbooks

        /// <summary>
        /// Both lists are computed before the collection changes, so the loops never modify a
        /// collection they are enumerating. Example: the list holds A, B and the open workbooks are
        /// B, C; C is appended and A removed, leaving B, C.
        /// </summary>
        static void UpdateWorkbookListItems()
        {
            var wrappers = GetWorkbookWrappers();
            var itemsToInsert = GetWorkbooksToInsert(wrappers);
            var itemsToRemove = GetWorkbooksToRemove(wrappers);

            foreach (var workbookWrapper in itemsToInsert)
            {
                workbookListItemsBase.Add(new WorkbookListItem(workbookWrapper));
            }

            foreach (var itemToRemove in itemsToRemove)
            {
                workbookListItemsBase.Remove(itemToRemove);
            }
        }

        static List<WorkbookWrapper> GetWorkbookWrappers()
        {
            var wrappers = new List<WorkbookWrapper>();

            // Flattens the workbooks of every Excel application into one list, dropping wrappers
            // with a null or empty name.
            foreach (var item in SpreadsheetWrapper.ApplicationWrappers)
            {
                foreach (var wrapper in item.WorkbookWrappers)
                {
                    if (!String.IsNullOrEmpty(wrapper.Name))
                    {
                        wrappers.Add(wrapper);
                    }
                }
            }
            return wrappers;
        }

        static IEnumerable<WorkbookWrapper> GetWorkbooksToInsert(IEnumerable<WorkbookWrapper> wrappers)
        {
            var enumerable = new List<WorkbookWrapper>();
            foreach (var workbookWrapper in wrappers)
            {
                // Identity here is Equals on the wrapper, not the workbook name.
                if (ContainsWorkbook(workbookWrapper)) continue;
                enumerable.Add(workbookWrapper);
            }
            return enumerable;
        }

        static bool ContainsWorkbook(WorkbookWrapper workbookWrapper)
        {
            foreach (var item in workbookListItemsBase)
            {
                if (item.Wrapper.Equals(workbookWrapper))
                {
                    return true;
                }
            }
            return false;
        }
        
        static IEnumerable<WorkbookListItem> GetWorkbooksToRemove(ICollection<WorkbookWrapper> wrappers)
        {
            var enumerable = new List<WorkbookListItem>();
            foreach (var item in workbookListItemsBase)
            {
                var wrapper = (WorkbookWrapper)item.Wrapper;
                // List.Contains uses Equals, the same test ContainsWorkbook applies.
                if (!wrappers.Contains(wrapper))
                {
                    enumerable.Add(item);
                }
            }

            return enumerable;
        }

        #endregion

        #region Update Worksheets

        static void UpdateWorksheetListItems()
        {
            lock (updateLock)
            {
                // Update only reaches this when the current workbook item is still listed, so the
                // selection is non-null here. New list items wrap these clones, not the workbook's
                // own wrappers.
                var worksheetWrappers = DeepCopy(((WorkbookWrapper)selectedWorkbookListItem.Wrapper).WorksheetWrappers);
                SynchronizeWorksheetsListItemsWith(worksheetWrappers);
                UpdateListOfWorksheetsNames();
                // Keeps the current worksheet if its item survived the merge; otherwise falls back
                // to the first item, or null.
                SelectFirstWorksheet();
            }
        }

        static List<T> DeepCopy<T>(IEnumerable<T> list) where T : ICloneable
        {
            // Select is deferred, so wrapping it in a List runs Clone on every element at once;
            // Cast restores the element type because Clone returns object.
            return new List<T>(list.Select(x => x.Clone()).Cast<T>());
        }

        static void SynchronizeWorksheetsListItemsWith(List<WorksheetWrapper> worksheetWrappers)
        {
            // Matching is by sheet name. Example: items A, B and sheets B, C; C is inserted and A
            // removed, while B keeps its existing item and wrapper, giving B, C.
            var itemsToInsert = GetWorksheetListItemsToInsert(worksheetWrappers);
            var itemsToRemove = GetWorksheetListItemsToRemove(worksheetWrappers);

            InsertWorksheetListItems(itemsToInsert);
            RemoveWorksheetListItems(itemsToRemove);
        }

        static IEnumerable<WorksheetListItem> GetWorksheetListItemsToInsert(IEnumerable<WorksheetWrapper> worksheetWrappers)
        {
            // worksheetNames is evaluated live against worksheetListItemsBase, and
            // CreateWorksheetListItems materialises the result before anything is inserted.
            var newWorksheetWrappers = worksheetWrappers.Where(worksheetWrapper => !worksheetNames.Contains(worksheetWrapper.Name));
            return CreateWorksheetListItems(newWorksheetWrappers);
        }

        static IEnumerable<WorksheetListItem> CreateWorksheetListItems(IEnumerable<WorksheetWrapper> worksheetWrappers)
        {
            var listItems = new List<WorksheetListItem>();
            foreach (var worksheetWrapper in worksheetWrappers)
            {
                listItems.Add(new WorksheetListItem(worksheetWrapper));
            }
            return listItems;
        }

        static IEnumerable<WorksheetListItem> GetWorksheetListItemsToRemove(IEnumerable<WorksheetWrapper> worksheetWrappers)
        {
            var worksheetWrappersNames = worksheetWrappers.Select(worksheetWrapper => worksheetWrapper.Name);
            // ToList snapshots the matches, so the later removals do not change the collection
            // while it is being enumerated, which ObservableCollection rejects.
            return worksheetListItemsBase.Where(worksheetListItem => !worksheetWrappersNames.Contains(worksheetListItem.Name)).ToList();
        }

        static void InsertWorksheetListItems(IEnumerable<WorksheetListItem> itemsToInsert)
        {
            foreach (var worksheetListItem in itemsToInsert)
            {
                worksheetListItemsBase.Add(worksheetListItem);
            }
        }

        static void RemoveWorksheetListItems(IEnumerable<WorksheetListItem> itemsToRemove)
        {
            foreach (var worksheetListItem in itemsToRemove)
            {
                worksheetListItemsBase.Remove(worksheetListItem);
            }
        }

        static void UpdateListOfWorksheetsNames()
        {
            // Assigns a deferred query rather than a snapshot, so later changes to the collection
            // show up without another call.
            worksheetNames = worksheetListItemsBase.Select(x => x.Name);
        }

        #endregion

        #region Assignment

        static bool AssignSelectedWorkbook()
        {
            // Returns false while the current workbook item is still listed, letting Update go on
            // to merge its worksheets.
            if (selectedWorkbookListItem != null && workbookListItemsBase.Contains(selectedWorkbookListItem)) return false;
            // Goes through the property setter so that a changed selection rebuilds the worksheet
            // list; with no workbooks the selection becomes null.
            SelectedWorkbookListItem = workbookListItemsBase.Count <= 0 ? null : workbookListItemsBase[0];
            return true;
        }

        #endregion

        #endregion

        #region RefreshListItems()
        
        public static void RefreshWorkbookListItems()
        {
            // Clearing first makes every open workbook a new item, so the old selected item is no
            // longer listed and Update picks the first workbook.
            workbookListItemsBase.Clear();
            Update();
        }

        public static void RefreshWorksheetListItems()
        {
            // Clears before validating, so an invalid or missing selection leaves an empty
            // worksheet list.
            worksheetListItemsBase.Clear();
            if (!IsValidSelectedWorkbook()) return;
            var listItems = GetWorksheetsOfSelectedWorkbook();
            // Read before insertion. ActiveSheet is cast with as, so a chart sheet yields null,
            // and the first sheet is then selected instead.
            var activeWorksheet = GetActiveWorksheet();
            InsertNewWorksheetListItems(listItems);
            UpdateListOfWorksheetsNames();
            // The active sheet wins; the first-sheet fallback applies only if it is unusable or
            // has no item of the same name.
            if (!SetSelectedWorksheet(activeWorksheet)) SelectFirstWorksheet();
        }

        static bool IsValidSelectedWorkbook()
        {
            if (SelectedWorkbookListItem == null) return false;
            if (workbookListItemsBase == null) return false;
            if (workbookListItemsBase.Count <= 0) return false;
            return workbookListItemsBase.Contains(SelectedWorkbookListItem);
        }

        static IEnumerable<WorksheetListItem> GetWorksheetsOfSelectedWorkbook()
        {
            IList<WorksheetListItem> items = new List<WorksheetListItem>();
            // Unlike the merge path, these items wrap the workbook's own worksheet wrappers, not
            // clones.
            if (SelectedWorkbookListItem == null || SelectedWorkbookListItem.Wrapper == null) return items;
            var workbookWrapper = (WorkbookWrapper) SelectedWorkbookListItem.Wrapper;
            foreach (var worksheetWrapper in workbookWrapper.WorksheetWrappers)
            {
                items.Add(new WorksheetListItem(worksheetWrapper));
            }
            return items;
        }

        static Worksheet GetActiveWorksheet()
        {
            var workbookWrapper = SelectedWorkbookWrapper;
            return workbookWrapper == null ? null : (workbookWrapper.Workbook.ActiveSheet as Worksheet);
        }

        static void InsertNewWorksheetListItems(IEnumerable<WorksheetListItem> worksheetItems)
        {
            foreach (var worksheetListItem in worksheetItems) worksheetListItemsBase.Add(worksheetListItem);
        }

        static bool SetSelectedWorksheet(Worksheet worksheet)
        {
            if (!IsValidWorksheet(worksheet)) return false;
            var worksheetListItems = GetWorksheetListItem(worksheet);
            if (worksheetListItems.Count <= 0) return false;
            // Writes the field directly, bypassing the setter, and takes the first item with that
            // name; Activate then makes that sheet the active one in Excel.
            selectedWorksheetListItem = worksheetListItems[0];
            worksheet.Activate();
            return true;
        }

        static bool IsValidWorksheet(Worksheet worksheet)
        {
            if (worksheet == null) return false;
            try
            {
                // Reading Name on a COM worksheet that no longer exists throws, and any exception
                // marks the sheet invalid.
                var worksheetName = worksheet.Name;
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        static List<WorksheetListItem> GetWorksheetListItem(Worksheet worksheet)
        {
            // Matching is by name only, through the read-only view of the same items.
            return WorksheetListItems.Where(item => item.Name.Equals(worksheet.Name)).ToList();
        }

        static void SelectFirstWorksheet()
        {
            // After a rebuild, the old selected item is no longer in the collection, so this falls
            // through to the first new item.
            if(IsValidSelectedWorksheet()) return;
            selectedWorksheetListItem = worksheetListItemsBase.Count <= 0 ? null : worksheetListItemsBase[0];
        }

        static bool IsValidSelectedWorksheet()
        {
            if (SelectedWorksheetListItem == null) return false;
            return worksheetListItemsBase.Contains(SelectedWorksheetListItem);
        }
        
        #endregion

        public static void Reset()
        {
            workbookListItemsBase.Clear();
            worksheetListItemsBase.Clear();
            // Cleared through the setter, which for a previous non-null selection runs
            // RefreshWorksheetListItems and leaves an empty worksheet list; the worksheet field is
            // then cleared directly. worksheetNames needs no reset, because as a live query it now
            // yields nothing.
            SelectedWorkbookListItem = null;
            selectedWorksheetListItem = null;
        }
    }
}
