/*
 * Event data for a write that met merged cells or existing data. Handlers can cancel the write,
 * ask to overwrite the row, or supply a new start cell.
 */
using System;

namespace OfficeApplication.MSExcel
{
    public class EventArgsErrorOnWrite : EventArgs
    {
        private ExcelCell startCell;

        public EventArgsErrorOnWrite(ExcelCell cell, bool mergedCells, bool dataExists)
        {
            MergedCells = mergedCells;
            DataExists = dataExists;
            startCell = cell;
        }

        public bool Cancel { get; set; }
        public bool MergedCells { get; private set; }
        public bool DataExists { get; private set; }
        public bool OverwriteRow { get; set; }
        public bool CellPositionChanged { get; private set; }

        public ExcelCell StartCell
        {
            get { return startCell; }
            // A new start cell is accepted only when the write met existing data or merged cells;
            // otherwise the assignment is ignored and CellPositionChanged stays false.
            set
            {
                if (!DataExists && !MergedCells)
                {
                    return;
                }
                CellPositionChanged = true;
                startCell = value;
            }
        }
    }
}
