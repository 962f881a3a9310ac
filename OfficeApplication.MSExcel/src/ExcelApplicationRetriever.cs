/*
 * Collects the Application objects of running spreadsheet processes. For each process named EXCEL,
 * it searches the main window's children for the first window of class EXCEL7. It then asks oleacc
 * for that window's native object model as an IDispatch and, when the result is a Window, takes
 * its Application. A process is skipped when any step fails, so the list can be shorter than the
 * process count or empty.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Office.Interop.Excel;

namespace OfficeApplication.MSExcel
{
    /// <summary>
    /// Lists the running spreadsheet program instances, reached through the workbook window of each
    /// running process; with no such process no native code is called.
    /// </summary>
    public class ExcelApplicationRetriever
    {
        private const string processName = "EXCEL";
        private const string workbookWindowClass = "EXCEL7";
        private const uint objectIdNativeObjectModel = 0xFFFFFFF0;
        private static readonly Guid dispatchInterfaceId = new Guid("00020400-0000-0000-C000-000000000046");

        private delegate bool EnumChildCallback(IntPtr hwnd, IntPtr lParam);

        public List<Application> GetExcelApplications()
        {
            var applications = new List<Application>();
            foreach (var process in Process.GetProcessesByName(processName))
            {
                var workbookWindow = FindWorkbookWindow(process.MainWindowHandle);
                if (workbookWindow == IntPtr.Zero)
                {
                    continue;
                }
                object window;
                // A non-zero HRESULT means no object came back, and the process is skipped.
                if (AccessibleObjectFromWindow(workbookWindow, objectIdNativeObjectModel, dispatchInterfaceId.ToByteArray(), out window) != 0)
                {
                    continue;
                }
                // The returned object must be a Window; its Application is the running instance.
                var excelWindow = window as Window;
                if (excelWindow != null)
                {
                    applications.Add(excelWindow.Application);
                }
            }
            return applications;
        }

        private static IntPtr FindWorkbookWindow(IntPtr mainWindow)
        {
            var found = IntPtr.Zero;
            // The callback writes the first match into the captured found and returns false to
            // stop enumeration; returning true moves on to the next child.
            EnumChildWindows(mainWindow, (hwnd, lParam) =>
                {
                    // Class names longer than the buffer are cut short, so they cannot match.
                    var className = new StringBuilder(32);
                    GetClassName(hwnd, className, className.Capacity);
                    if (className.ToString() != workbookWindowClass)
                    {
                        return true;
                    }
                    found = hwnd;
                    return false;
                }, IntPtr.Zero);
            // Stays zero when no child has the class.
            return found;
        }

        [DllImport("oleacc.dll")]
        private static extern int AccessibleObjectFromWindow(IntPtr hwnd, uint objectId, byte[] interfaceId,
                                                             [MarshalAs(UnmanagedType.IDispatch)] out object accessible);

        [DllImport("user32.dll")]
        private static extern bool EnumChildWindows(IntPtr parentWindow, EnumChildCallback callback, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr hwnd, StringBuilder className, int maxCount);
    }
}
