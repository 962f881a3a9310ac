/*
 * An exception type that carries only a message string.
 */
using System;

namespace OfficeApplication.MSExcel
{
    public class ExcelServiceException : Exception
    {
        public ExcelServiceException(string message) : base(message)
        {
        }
    }
}
