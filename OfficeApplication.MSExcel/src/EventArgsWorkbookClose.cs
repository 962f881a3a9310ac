/*
 * Event data naming a workbook being closed; a null name throws ArgumentNullException, while an
 * empty name is accepted.
 */
using System;

namespace OfficeApplication.MSExcel
{
    public class EventArgsWorkbookClose : EventArgs
    {
        public EventArgsWorkbookClose(string closingWorkbookName)
        {
            if (closingWorkbookName == null)
            {
                throw new ArgumentNullException("closingWorkbookName");
            }
            WorkbookName = closingWorkbookName;
        }

        public string WorkbookName { get; private set; }
    }
}
