/*
 * Event data for worksheet events: a workbook name plus one or more worksheet names. ToString
 * prints them as "Book1: [Sheet1], [Sheet2]".
 */
using System;
using System.Collections.Generic;

namespace OfficeApplication.MSExcel
{
    public class EventArgsWorksheet : EventArgs
    {
        public EventArgsWorksheet(string workbookName, string worksheetName)
        {
            // Empty strings, not only null ones, throw ArgumentNullException here.
            if (string.IsNullOrEmpty(workbookName))
            {
                throw new ArgumentNullException("workbookName");
            }
            if(string.IsNullOrEmpty(worksheetName))
            {
                throw new ArgumentNullException("worksheetName");
            }
            WorkbookName = workbookName;
            WorksheetsNames = new List<string> {worksheetName};
        }

        public EventArgsWorksheet(string workbookName, List<string> worksheetsNames)
        {
            if (string.IsNullOrEmpty(workbookName))
            {
                throw new ArgumentNullException("workbookName");
            }
            // Only null is rejected: an empty list is allowed, and the given list instance is
            // stored rather than copied, so later changes to it show through.
            if (worksheetsNames == null)
            {
                throw new ArgumentNullException("worksheetsNames");
            }
            WorkbookName = workbookName;
            WorksheetsNames = worksheetsNames;
        }

        public string WorkbookName { get; private set; }
        public List<string> WorksheetsNames { get; private set; }

        public override string ToString()
        {
            return WorkbookName + ": " + ListWorksheets();
        }

        /// <summary>
        /// Brackets each name and separates them with ", ", with no trailing separator; an empty
        /// list returns an empty string, so ToString then ends in ": ".
        /// </summary>
        private string ListWorksheets()
        {
            var value = string.Empty;
            var total = WorksheetsNames.Count;
            for (var i = 0; i < total; i++)
            {
                value += "[" + WorksheetsNames[i] + "]";
                if (i < total - 1)
                {
                    value += ", ";
                }
            }
            return value;
        }
    }
}
