/*
 * Reports the installed Excel version and build as text. The build number comes from the file
 * version of the excel.exe path registered under App Paths, checking the current user first and
 * then the machine. The version name is derived from the Version property of a COM interop Excel
 * Application instance.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using Microsoft.Office.Interop.Excel;
using Microsoft.Win32;

namespace X2View.Domain.Utilities
{
    /// <summary>
    /// Quick utility to get the version information on the system running x2 view.
    /// Using https://stackoverflow.com/questions/577564/excel-equivalent-of-idte-13a-19-for-version-check
    /// </summary>
    public static class ExcelUtils
    {
        private const string excelTitlePrefix = "Microsoft Excel";
        private const string excelAppNotFound = "Microsoft Excel application is not found on the system!";
        private const string registeryAppPath = @"Software\Microsoft\Windows\CurrentVersion\App Paths\\";

        /// <summary>
        /// Get a full string with Excel version and build number
        /// </summary>
        /// <returns>The version and build</returns>
        public static string GetFullVersion()
        {
            var version = GetExcelVersion();
            var buildNo = GetExcelBuildNo();
            return string.Format("Using {0}, Build Number: {1}", version, buildNo);
        }

        public static string GetExcelBuildNo()
        {
            // The HKLM lookup runs only when the current-user hive has no excel.exe App Paths key.
            var excelReg = ExcelRegKey(Registry.CurrentUser) ?? ExcelRegKey(Registry.LocalMachine);
            if (excelReg == null)
                return excelAppNotFound;

            using (excelReg)
            {
                // The key's default (unnamed) value holds the executable path, and FileVersionInfo
                // reads the version resource from that file.
                var fileVersionInfo = FileVersionInfo.GetVersionInfo(excelReg.GetValue(string.Empty).ToString());
                return fileVersionInfo.FileVersion;
            }
        }

        private static RegistryKey ExcelRegKey(RegistryKey hive)
        {
            return hive.OpenSubKey(registeryAppPath + "excel.exe", false);
        }

        public static string GetExcelVersion()
        {
            // Creating the interop Application starts Excel through COM. This throws if Excel is
            // not registered, rather than returning the not-found text.
            var excel = new Microsoft.Office.Interop.Excel.Application();
            // Version is a string such as "15.0". It is parsed with the invariant culture so the
            // decimal point works under any locale, then truncated to the major number.
            var version = Convert.ToDouble(excel.Version, CultureInfo.InvariantCulture.NumberFormat);
            return GetExcelVersion((int)version);
        }

        /// <summary>
        /// Return a string corresponding to the version number of the installed Excel.
        /// https://stackoverflow.com/a/12324454
        /// </summary>
        /// <param name="version">Excel version</param>
        /// <returns>String</returns>
        private static string GetExcelVersion(int version)
        {
            // With the range checks first, "16.0" maps to "2013 or newer" and "8.0" to "2000 or
            // older". Only 9 through 15 reach the switch, where 13, which has no case, yields
            // "Unknown Excel Version".
            if (version > 15)
                return "Microsoft Excel 2013 or newer";

            if (version < 9)
                return "Microsoft Excel 2000 or older";

            switch (version)
            {
                case 9:
                    return "Microsoft Excel 2000";
                case 10:
                    return "Microsoft Excel 2002";
                case 11:
                    return "Microsoft Excel 2003";
                case 12:
                    return "Microsoft Excel 2007";
                case 14:
                    return "Microsoft Excel 2010";
                case 15:
                    return "Microsoft Excel 2013";
                case -1:
                    return excelAppNotFound;
                default:
                    return "Unknown Excel Version";
            }
        }
    }
}
