using System.Collections.Generic;
using System.Linq;

namespace X2View.Domain.Session
{
    /// <summary>
    /// A layout defines what channels should be placed in the grid of waveform viewer.
    /// 
    /// Channels defined in the panel layout, should be conected to the file (in corresponding .X2 file).
    /// 
    /// </summary>
    public class PanelLayout
    {
        public string DetectorKey { get; set; }
        
        /// <summary>
        /// The name of layout
        /// 
        /// The name is used to save the kind of layouts the user prefers the most. e.g. Air or ICUMedical
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// All channel keys contained in this layout
        /// 
        /// The keys are defined in the device definitions.xml. They cannot be changed.
        /// If the key cannot be found in a session, nothing is displayed for this particular layout.
        /// </summary>
        public List<string> Keys { get; set; }

        private readonly Dictionary<int, int> cellIndexMapping = new Dictionary<int, int>();

        public PanelLayout()
        {
            Keys = new List<string>();
        }

        /// <summary>
        /// Built lazily on first use and never rebuilt, so Keys changed after the first grid lookup
        /// are not reflected.
        /// </summary>
        private Dictionary<int, int> CellIndexMapping
        {
            get
            {
                if (cellIndexMapping.Count > 0)
                {
                    return cellIndexMapping;
                }
                // Maps each key index to the grid cell where it starts; a key spanning several
                // cells pushes later keys along.
                int keyIndex = -1;
                int cellIndex = -1;
                foreach (var key in Keys)
                {
                    keyIndex++;
                    cellIndex++;
                    cellIndexMapping.Add(keyIndex, cellIndex);
                    // Example: keys "A", "B:Waveform:2", "C" map to cells 0, 1 and 3, because B
                    // occupies cells 1 and 2.
                    cellIndex += NumberOfCellsForKey(key) - 1;
                }
                return cellIndexMapping;
            }
        }

        /// <summary>
        /// Number of columns in two dimensional grid
        /// </summary>
        public int ColumnsPerRow { get; set; }

        /// <summary>
        /// Number of rows in two dimensional grid
        /// </summary>
        public int NumberOfRows
        {
            get
            {
                int totalNumberOfCells = 0;
                foreach (var key in Keys)
                {
                    totalNumberOfCells += NumberOfCellsForKey(key);
                }
                // Ceiling division. Example: 5 cells with 2 columns gives (5-1)/2+1 = 3 rows. Zero
                // ColumnsPerRow throws.
                return (totalNumberOfCells - 1)/ColumnsPerRow + 1;
            }
        }

        /// <summary>
        /// Font scalefactor
        /// </summary>
        public float FontScale { get; set; }

        /// <summary>
        /// The span is the integer after the last ':', as in "SPO2:Waveform:2" giving 2; no colon,
        /// a leading colon or a non-numeric suffix gives 1.
        /// </summary>
        private static int NumberOfCellsForKey(string key)
        {
            var indexOfColon = key.LastIndexOf(':');
            if (indexOfColon <= 0)
            {
                return 1;
            }
            int numberOfCells;
            return int.TryParse(key.Substring(indexOfColon + 1), out numberOfCells) ? numberOfCells : 1;
        }

        /// <summary>
        /// number of cells the key uses (normally 1, but in some cases it's defined in the panel layout, that we need to use more than 1 column)
        /// e.g. Key SPO2:Waveform:2. Here we need to use 2 columns. E.g. to display a 304 msg 1 (used in port-o-lung)
        /// </summary>
        /// <param name="keyIndex">Index in the list of keys</param>
        /// <returns></returns>
        public int ColumnSpan(int keyIndex)
        {
            return NumberOfCellsForKey(Keys[keyIndex]);
        }

        /// <summary>
        /// Get a list of all keys used in the panel layout. 
        /// 
        /// Combined keys are split at '|'; only parts without ':' are returned.
        /// </summary>
        public List<string> ExpandedKeys
        {
            get
            {
                var allKeys = new List<string>();


                foreach (var combinedKeys in Keys)
                {
                    // A combined key such as "A|B:X:2" yields only "A"; parts holding a colon are
                    // dropped.
                    foreach (var key in combinedKeys.Split('|').Where(x => !x.Contains(":")).ToArray())
                    {
                        allKeys.Add(key);
                    }
                }
                return allKeys;
            }
        }

        /// <summary>
        /// Column index for the key (normally keys[index].
        /// 
        /// This is not correct if the keys are combined (see ExpandedKeys for explanation of combined keys)
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public int ColumnIndex(string key)
        {
            // Index in the expanded list, not in Keys; -1 when the key is absent.
            return ExpandedKeys.IndexOf(key);
        }

        /// <summary>
        /// Convert from index of the a key to the row to display the waveform in
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public int GetGridRow(int index)
        {
            // Row of the key's first cell; throws KeyNotFoundException for an index outside Keys.
            return CellIndexMapping[index] / ColumnsPerRow;
        }

        /// <summary>
        /// Convert from index of the a key to the col to display the waveform in
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public int GetGridCol(int index)
        {
            // Column of the key's first cell, in the range 0 to ColumnsPerRow-1.
            return CellIndexMapping[index] % ColumnsPerRow;
        }

        
    }
}
