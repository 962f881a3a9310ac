/*
 * Event data carrying the wrapper of the workbook involved; the constructor rejects a null
 * wrapper, so WorkbookWrapper is never null.
 */
using System;

namespace OfficeApplication.MSExcel
{
    public class EventArgsWorkbook : EventArgs
    {
        public EventArgsWorkbook(WorkbookWrapper workbookWrapper)
        {
            if (workbookWrapper == null)
            {
                throw new ArgumentNullException("workbookWrapper");
            }
            this.WorkbookWrapper = workbookWrapper;
        }

        public WorkbookWrapper WorkbookWrapper { get; private set; }
    }
}
