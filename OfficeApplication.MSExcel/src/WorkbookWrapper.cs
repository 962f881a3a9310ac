/*
 * Wraps one workbook and remembers its last seen name and sheet names. It turns the workbook's
 * sheet activate and deactivate events into activate, deactivate, insert, delete and rename
 * events. Each sheet event reads the sheet names again and compares them with the stored list to
 * infer inserts, deletes and renames, then raises the activate or deactivate event. For
 * ApplicationWrapper, IsRenamed compares the current workbook name with the stored one, and Detach
 * removes the two handlers that the constructor added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.Excel;

namespace OfficeApplication.MSExcel
{
    /// <summary>
    /// A workbook of an application, raising its worksheet events; wrappers of the same workbook
    /// are equal.
    /// </summary>
    public class WorkbookWrapper : IListItemWrapper
    {
        /// <summary>
        /// Replaced at each sheet event with the names read then, so each change is reported once.
        /// </summary>
        private List<string> worksheetNames;
        private string lastName;

        public WorkbookWrapper(ApplicationWrapper parent, Workbook workbook)
        {
            Parent = parent;
            Workbook = workbook;
            lastName = workbook.Name;
            worksheetNames = ReadWorksheetNames();
            workbook.SheetActivate += OnSheetActivate;
            workbook.SheetDeactivate += OnSheetDeactivate;
        }

        public event EventHandler<EventArgsWorksheet> WorksheetActivate;
        public event EventHandler<EventArgsWorksheet> WorksheetDeactivate;
        public event EventHandler<EventArgsWorksheet> WorksheetInsert;
        public event EventHandler<EventArgsWorksheet> WorksheetDelete;
        public event EventHandler<EventArgsWorksheet> WorksheetRename;

        public ApplicationWrapper Parent { get; private set; }

        public Workbook Workbook { get; private set; }

        public string Name
        {
            get { return Workbook.Name; }
        }

        /// <summary>
        /// Builds new wrappers from the live sheets on every read, each holding the sheet name of
        /// that moment.
        /// </summary>
        public IEnumerable<WorksheetWrapper> WorksheetWrappers
        {
            get
            {
                var wrappers = new List<WorksheetWrapper>();
                foreach (Worksheet worksheet in Workbook.Worksheets)
                {
                    wrappers.Add(new WorksheetWrapper(worksheet));
                }
                return wrappers;
            }
        }

        public WorksheetWrapper GetWorksheetWrapper(string name)
        {
            // Null when no sheet has that exact, case-sensitive name.
            return WorksheetWrappers.FirstOrDefault(wrapper => wrapper.Name == name);
        }

        /// <summary>
        /// Workbooks have no rename event; a new name is noticed by comparing with the last one seen.
        /// </summary>
        internal bool IsRenamed(out string nameBefore)
        {
            // Reading also stores the current name, so each change is reported once: Book1 saved
            // as Data gives true with Book1, and the next call gives false.
            nameBefore = lastName;
            lastName = Name;
            return nameBefore != lastName;
        }

        internal void Detach()
        {
            Workbook.SheetActivate -= OnSheetActivate;
            Workbook.SheetDeactivate -= OnSheetDeactivate;
        }

        private void OnSheetActivate(object sheet)
        {
            OnSheetEvent(WorksheetActivate, sheet);
        }

        private void OnSheetDeactivate(object sheet)
        {
            OnSheetEvent(WorksheetDeactivate, sheet);
        }

        /// <summary>
        /// Worksheets have no insert, delete or rename events; each activation compares the sheet
        /// names with the last ones seen: only new names is an insert, only missing names a delete,
        /// both a rename.
        /// </summary>
        private void OnSheetEvent(EventHandler<EventArgsWorksheet> handler, object sheet)
        {
            var names = ReadWorksheetNames();
            // Set differences of the name lists: before S1, S2 and now S1, S3 give added S3 and
            // removed S2, which is a rename; the rename event carries only the new names.
            var added = names.Except(worksheetNames).ToList();
            var removed = worksheetNames.Except(names).ToList();
            worksheetNames = names;
            if (added.Count > 0)
            {
                // Any added name together with any removed name counts as a rename, and added
                // names alone count as an insert.
                Raise(removed.Count > 0 ? WorksheetRename : WorksheetInsert, added);
            }
            else if (removed.Count > 0)
            {
                Raise(WorksheetDelete, removed);
            }
            // A sheet that is not a Worksheet raises no activate or deactivate event, though the
            // name comparison above has already run.
            var worksheet = sheet as Worksheet;
            if (worksheet != null)
            {
                Raise(handler, new List<string> {worksheet.Name});
            }
        }

        private void Raise(EventHandler<EventArgsWorksheet> handler, List<string> worksheetsNames)
        {
            if (handler != null)
            {
                // The arguments carry the workbook's current name and the affected sheet names.
                handler(this, new EventArgsWorksheet(Name, worksheetsNames));
            }
        }

        private List<string> ReadWorksheetNames()
        {
            return WorksheetWrappers.Select(wrapper => wrapper.Name).ToList();
        }

        public override bool Equals(object other)
        {
            var wrapper = other as WorkbookWrapper;
            // The workbook objects decide equality, so two wrappers of one workbook are equal and
            // hash alike.
            return wrapper != null && Workbook.Equals(wrapper.Workbook);
        }

        public override int GetHashCode()
        {
            return Workbook.GetHashCode();
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
