/*
 * Switches the measurement view between the list grid and the number grid, and rewrites rows
 * copied from the list grid. In Grid state the list grid shrinks to its first column plus
 * scroll-bar room, and the number grid takes the rest. All later columns are hidden, even ones the
 * list grid adds afterwards. On copy, the date cell is dropped, and each other cell's key becomes
 * two cells, the value and the unit, looked up in the row's scaled values.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using X2View.Domain.Session;
using X2View.GUI.Utilities;

namespace X2View.GUI.Views.MeasurementView
{
    public partial class MeasurementViewControl
    {
        /// <summary>
        /// A command wrapping SelectAllMeasurements for the select-all menu item; its parameter is
        /// ignored.
        /// </summary>
        private ICommand SelectedAllMeasurements
        {
            get; set;
        }
        /// <summary>
        /// Pixels added to the date column's width in Grid state, so a vertical scroll bar does not
        /// cover it.
        /// </summary>
        const int widthOfScrollBar = 12;

        public MeasurementViewControl()
        {
            InitializeComponent();
            SelectedAllMeasurements = new RelayCommand(param => SelectAllMeasurements());
            _selectAllMenuItem.Command = SelectedAllMeasurements;
            toggleButton.SelectExecuted += SelectExecuted;
            // Needed because ListViewDataGrid adds columns while measurements arrive; without it,
            // new columns would appear in Grid state.
            listGrid.Columns.CollectionChanged += ColumnsOnCollectionChanged;
        }

        public void SelectAllMeasurements()
        {
            listGrid.SelectAllCells();
        }

        private void ColumnsOnCollectionChanged(object sender, NotifyCollectionChangedEventArgs
                                                                       notifyCollectionChangedEventArgs)
        {
            if(toggleButton.SelectedState == ToggleState.Grid)
                ChangeListGridColumnsVisibility(Visibility.Hidden);
        }

        private void SelectExecuted(ToggleState toggleState)
        {
            if(toggleState == ToggleState.Grid)
            {
                    // Example: a date column 120 wide gives a first layout column of 132 pixels;
                    // the second, star-sized column takes the remaining space.
                    gridMeasurementView.ColumnDefinitions[0].Width = new GridLength(listGrid.Columns[0].ActualWidth + widthOfScrollBar, GridUnitType.Pixel);
                    gridMeasurementView.ColumnDefinitions[1].Width = new GridLength(1, GridUnitType.Star);
                    numberGrid.Active = true;
                    numberGrid.SetSize(RenderSize);
                    ChangeListGridColumnsVisibility(Visibility.Hidden);
            }
            else
            {
                gridMeasurementView.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
                // In List state the number grid gets no width and is deactivated, and the list
                // fills the view.
                gridMeasurementView.ColumnDefinitions[1].Width = new GridLength(0);
                numberGrid.Active = false;
                ChangeListGridColumnsVisibility(Visibility.Visible);
            }
        }

        private void ChangeListGridColumnsVisibility(Visibility visibility)
        {
            // Starts at 1 so the date column stays visible in both states.
            for(var i = 1; i < listGrid.Columns.Count; i++)
            {
                listGrid.Columns[i].Visibility = visibility;
            }
        }

        private void OnCopyingContentToClipboard(object sender, DataGridRowClipboardEventArgs e)
        {
            OnCopyingRowContentToClipboard(sender, e);
        }

        private static void OnCopyingRowContentToClipboard(object sender, DataGridRowClipboardEventArgs e)
        {
            IEnumerable<DataGridClipboardCellContent> updatedClipboard = ReconstructClipboard(sender, e);
            e.ClipboardRowContent.Clear();
            e.ClipboardRowContent.AddRange(updatedClipboard);
        }

        private static IEnumerable<DataGridClipboardCellContent> ReconstructClipboard(object sender, DataGridRowClipboardEventArgs e)
        {
            // For a row that is not a measurement, or a sender that is not a DataGrid, the empty
            // list replaces the row content, so that row copies nothing.
            if (!ValidArguments(sender, e))
                return new List<DataGridClipboardCellContent>();

            var clipboard = e.ClipboardRowContent;
            var dataGrid  = sender as DataGrid;
            var measurement = e.Item as IMeasurement;

            return ReconstructClipboardRowContents(clipboard, dataGrid, measurement);
        }

        private static bool ValidArguments(object sender, DataGridRowClipboardEventArgs e)
        {
            if (sender == null || e == null)               return false;
            if (!(sender is DataGrid))                      return false;
            if (!(e.Item is IMeasurement))    return false;

            return true;
        }

        private static IEnumerable<DataGridClipboardCellContent> ReconstructClipboardRowContents(IEnumerable<DataGridClipboardCellContent> clipboard, DataGrid dataGrid, IMeasurement measurement)
        {
            var updatedValues = new List<DataGridClipboardCellContent>();

            foreach (var cell in clipboard)
            {
                // The date cell is dropped from the copy. Every other cell's content is the key
                // taken from ClipboardContentBinding; each cell carries its own column, whatever
                // the selection or the display order.
                if (cell.Column == dataGrid.Columns[0])       // Skip the Date column
                    continue;

                DataGridColumn dataGridColumn = cell.Column;
                // Example: a row copied with the date column and key "k" becomes two cells, the
                // value of "k" and then its unit.
                IEnumerable<DataGridClipboardCellContent> clipboardCells = ReconstructClipboardCells(dataGridColumn, measurement, cell.Content);

                updatedValues.AddRange(clipboardCells);
            }

            return updatedValues;
        }

        private static IEnumerable<DataGridClipboardCellContent> ReconstructClipboardCells(DataGridColumn dataGridColumn, IMeasurement measurement, object key)
        {
            // An empty key or missing measurement gives one empty cell instead of two, so such
            // columns take a single place in the copied row.
            if (measurement == null || key == null || String.IsNullOrEmpty(key.ToString()))
                return new List<DataGridClipboardCellContent> { new DataGridClipboardCellContent(measurement, dataGridColumn, string.Empty) };

            return CreateClipboardCellsFor(dataGridColumn, measurement, key.ToString());
        }
        
        private static IEnumerable<DataGridClipboardCellContent> CreateClipboardCellsFor(DataGridColumn dataGridColumn, IMeasurement measurement, string key)
        {
            string measurementRate = GetMeasurementRate(measurement, key);
            string measurementUnit = GetMeasurementUnit(measurement, key);

            var rateClipboardCell = new DataGridClipboardCellContent(measurement, dataGridColumn, measurementRate);
            var unitClipboardCell = new DataGridClipboardCellContent(measurement, dataGridColumn, measurementUnit);
            return new List<DataGridClipboardCellContent>{rateClipboardCell, unitClipboardCell};
        }

        /// <summary>
        /// Value and unit each repeat the lookup; a key not found among the scaled values gives
        /// empty strings for both.
        /// </summary>
        private static string GetMeasurementRate(IMeasurement measurement, string key)
        {
            MeasurementValue measurementValue = GetMeasurementValue(measurement, key);
            return measurementValue == null ? "" : measurementValue.Value.ToString();
        }

        private static string GetMeasurementUnit(IMeasurement measurement, string key)
        {
            MeasurementValue measurementValue = GetMeasurementValue(measurement, key);
            return measurementValue == null ? "" : measurementValue.Unit;
        }

        /// <summary>
        /// A linear scan that returns the first scaled value whose key matches exactly, or null
        /// when none does.
        /// </summary>
        private static MeasurementValue GetMeasurementValue(IMeasurement measurement, string key)
        {
            foreach (MeasurementValue scaledValue in measurement.ScaledValues)
            {
                if(!scaledValue.Key.Equals(key))  continue;
                return scaledValue;
            }
            return null;
        }

        private void OnMeasurementContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // Focus is moved to the list grid only when it is not already focused, before its
            // context menu opens.
            if (listGrid.IsFocused) return;
            listGrid.Focus();
        }
    }
}
