/*
 * Maps an ExcelExportFormat to a new export logic instance; only Custom uses the column keys and
 * units, and any other value throws ArgumentException.
 */
using System;
using System.Collections.Generic;

namespace X2View.Domain.ExcelConnection
{
	static class SpreadsheetFactory
	{
        public static IExcelExportLogic Create(ExcelExportFormat excelExportFormat, IEnumerable<string> columnsToExportKeys, UnitsExcelExport unitsExcelExport) {
			switch (excelExportFormat)
			{
				case ExcelExportFormat.XiView:
					return new XiViewExportLogic();
				case ExcelExportFormat.X2:
					return new X2ViewExportLogic();
				case ExcelExportFormat.Custom:
					return new CustomExportLogic(columnsToExportKeys, unitsExcelExport);
				default:
					throw new ArgumentException(string.Format("Excel export format {0} is not suported", excelExportFormat));
			}
		}
	}
}
