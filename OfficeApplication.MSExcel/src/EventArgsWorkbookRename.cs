/*
 * Rename event data that adds the workbook's previous name to the base wrapper; both the wrapper
 * and the old name must be non-null.
 */
using System;

namespace OfficeApplication.MSExcel
{
    public class EventArgsWorkbookRename : EventArgsWorkbook
    {
        public EventArgsWorkbookRename(WorkbookWrapper workbookWrapper, string nameBefore) : base(workbookWrapper)
        {
            if (nameBefore == null)
            {
                throw new ArgumentNullException("nameBefore");
            }
            NameBefore = nameBefore;
        }

        public string NameBefore { get; private set; }
    }
}
