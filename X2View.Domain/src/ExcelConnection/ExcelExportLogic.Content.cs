using System.Collections.Generic;
using OfficeApplication.MSExcel;
using X2View.Domain.Session;

namespace X2View.Domain.ExcelConnection
{
	/// <summary>
	/// The row content of an export: what each layout puts in a measurement's row, and the cells
	/// that need their own formatting once the rows are written.
	/// </summary>
	abstract partial class ExcelExportLogic
	{
		/// <summary>
		/// The cells of one measurement's row, built from the given start cell of that row.
		/// </summary>
		protected abstract List<ICellDataFormat> GetRowValues(IMeasurement measurement, ExcelCell atCell);

		/// <summary>
		/// The row's start cell while a subclass builds the row.
		/// </summary>
		protected ExcelCell cell;

		public List<ExcelCell> CommentCells { get; set; }

		public Dictionary<IMeasurement, List<ICellDataFormat>> ExportContent { get; set; }

		private static List<ICellDataFormat> dateCells = new List<ICellDataFormat>();

		private static List<ICellDataFormat> timeCells = new List<ICellDataFormat>();
	}
}
