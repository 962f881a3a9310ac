/*
 * A rectangular cell range given by its start and stop cells. Its name joins the two cell names
 * with a colon, and the whole area can be shifted by a number of columns and rows.
 */
using System;

namespace OfficeApplication.MSExcel
{
    public class ExcelArea
    {
        public ExcelArea(ExcelCell startExcelCell, ExcelCell stopExcelCell)
        {
            Validate(startExcelCell, stopExcelCell);
            StartCell = startExcelCell;
            StopCell = stopExcelCell;
        }

        public ExcelCell StartCell { get; private set; }
        public ExcelCell StopCell { get; private set; }

        public string Name
        {
            get { return string.Format("{0}:{1}", StartCell.Name, StopCell.Name); }
        }

        /// <summary>
        /// Shifts both corner cells by the same column and row counts through ExcelCell.Move; a
        /// null corner makes it return without moving either.
        /// </summary>
        public void Move(int cols, int rows)
        {
            if (StartCell == null || StopCell == null)
            {
                return;
            }
            StartCell.Move(cols, rows);
            StopCell.Move(cols, rows);
        }

        private static void Validate(ExcelCell startExcelCell, ExcelCell stopExcelCell)
        {
            if(startExcelCell == null)
            {
                throw new ArgumentNullException("startExcelCell");
            }
            if(stopExcelCell == null)
            {
                throw new ArgumentNullException("stopExcelCell");
            }
        }

        public override string ToString()
        {
            return string.Format("[{0}]", Name);
        }

        /// <summary>
        /// Only objects of exactly the same runtime type can be equal; the corner cells are then
        /// compared with ExcelCell's == operator.
        /// </summary>
        public override bool Equals(object another)
        {
            if (another == null ||
                GetType() != another.GetType())
            {
                return false;
            }

            var anotherArea = another as ExcelArea;
            return (StartCell == anotherArea.StartCell) && (StopCell == anotherArea.StopCell);
        }

        /// <summary>
        /// Sums the corner hashes, so two areas with their corners swapped get the same hash.
        /// </summary>
        public override int GetHashCode()
        {
            return StartCell.GetHashCode() + StopCell.GetHashCode();
        }
    }
}
