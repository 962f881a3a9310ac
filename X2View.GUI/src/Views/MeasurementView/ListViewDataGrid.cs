/*
 * Shows measurements as grid rows grouped by session start date, with one column per distinct
 * scaled-value key. Added items create the new columns, and the columns are ordered by the
 * PanelLayout. Then the grid may scroll to the newest row, depending on whether it is completed
 * and on the time since the last completed one. A reset of the items removes every column but the
 * first. Deleting rows needs a Yes in a confirmation dialog, and each selection change is passed
 * to the MeasurementsViewModel in DataContext.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using X2View.Domain.Session;
using X2View.GUI.Converters;
using X2View.GUI.Dialogs;
using X2View.GUI.Utilities;
using X2View.GUI.ViewModels;
using X2View.Language;

namespace X2View.GUI.Views.MeasurementView
{
    public sealed class ListViewDataGrid : DataGrid
    {
        /// <summary>
        /// Changing the layout re-runs OrderColumns, so existing columns move at once without
        /// waiting for new measurements.
        /// </summary>
        public static readonly DependencyProperty PanelLayoutProperty =
            DependencyProperty.Register("PanelLayout",
                                        typeof (PanelLayout),
                                        typeof (ListViewDataGrid),
                                        new PropertyMetadata(null, PanelLayoutChangedCallback));

        /// <summary>
        /// Together with lastAddedType, this times the 800 ms window in ShouldScrollTo; both are
        /// updated only by Remember.
        /// </summary>
        private DateTime lastCompleteAddedTime = DateTime.Now;
        private MeasurementType lastAddedType = MeasurementType.Completed;
        /// <summary>
        /// The keys that already have a column, so that a key repeated across measurements creates
        /// only one column; cleared on reset.
        /// </summary>
        private readonly List<string> scaleValueKeys = new List<string>();
        /// <summary>
        /// Carries a Yes from one CanExecute query to the next one, so the user is asked once per
        /// delete.
        /// </summary>
        private CustomDialogResult previousResult = CustomDialogResult.No;

        private static void PanelLayoutChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((ListViewDataGrid) d).OrderColumns();
        }

        public PanelLayout PanelLayout
        {
            get {
                return (PanelLayout) GetValue(PanelLayoutProperty);
            }
            set {
                SetValue(PanelLayoutProperty, value);
            }
        }

        public ListViewDataGrid()
        {
            SelectionChanged += OnSelectionChanged;
        }

        protected override void OnItemsSourceChanged(IEnumerable oldValue, IEnumerable newValue)
        {
            base.OnItemsSourceChanged(oldValue, newValue);
            ICollectionView collectionView = CollectionViewSource.GetDefaultView(ItemsSource);
            // A cleared source has no view to group.
            if (collectionView == null) return;
            // Clearing first keeps a reused view from gaining a second identical grouping.
            collectionView.GroupDescriptions.Clear();
            collectionView.GroupDescriptions.Add(
                new PropertyGroupDescription("MeasurementContext.SessionStartDate"));
        }

        protected override void OnCanExecuteDelete(CanExecuteRoutedEventArgs e)
        {
            base.OnCanExecuteDelete(e);
            // A Yes from the previous query lets this query pass without a second dialog, then
            // resets to No so the next delete asks again.
            if(previousResult == CustomDialogResult.Yes)
            {
                e.CanExecute = true;
                previousResult = CustomDialogResult.No;
                return;
            }

            // The answer is stored either way; a No leaves previousResult at No, so the next query
            // shows the dialog again.
            CustomDialogResult result = previousResult = DialogManager.ShowCustomMessageBox(
                    Strings.ListViewDataGrid_Delete_the_currently_selected_rows,
                    Strings.ListViewDataGrid_Delete_row_confirmation,
                    System.Windows.Forms.MessageBoxButtons.YesNo);
            e.CanExecute = result == CustomDialogResult.Yes;
        }

        protected override void OnItemsChanged(NotifyCollectionChangedEventArgs args)
        {
            base.OnItemsChanged(args);

            // Actions other than Add and Reset, such as Remove, Replace or Move, leave the columns
            // and the scroll position as they are.
            switch(args.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    AddNewMeasurements(args);
                    break;
                case NotifyCollectionChangedAction.Reset:
                    RemoveLabelsAndColumns();
                    break;
            }
        }

        private void AddNewMeasurements(NotifyCollectionChangedEventArgs args)
        {
            // The columns are built and ordered before scrolling, so the row scrolled into view
            // already has its value columns.
            IList newMeasurements = args.NewItems;
            SetupColumns(newMeasurements);
            OrderColumns();
            UpdateLayout();

            // Only the last added item decides scrolling; if it is not an IMeasurement, nothing is
            // scrolled and the timing state is unchanged.
            var lastMeasurement = newMeasurements.GetLast() as IMeasurement;
            if(lastMeasurement == null) return;
            ScrollTo(lastMeasurement);
            Remember(lastMeasurement);

        }

        private void SetupColumns(IEnumerable measurements)
        {
            foreach (object item in measurements)
            {
                var measurement = item as IMeasurement;

                if(measurement == null)  continue;
                
                CreateColumns(measurement.ScaledValues);
            }
        }

        /// <summary>
        /// Columns are appended in the order in which keys are first seen; PanelLayout ordering
        /// happens afterwards, through DisplayIndex only.
        /// </summary>
        private void CreateColumns(IEnumerable<MeasurementValue> scaledValues)
        {
            foreach (var value in scaledValues)
            {
                if(scaleValueKeys.Contains(value.Key))  continue;

                scaleValueKeys.Add(value.Key);

                var column = CreateDigitUnitColumn(value);

                string path = "[" + value.Key + "].Key"; // Hack to get the Key in the ScaledValues collection

                // On copy, the cell therefore yields the key, not the value;
                // MeasurementViewControl turns that key back into value and unit cells.
                column.ClipboardContentBinding = new Binding(path);

                Columns.Add(column);
            }
        }

        private static DataGridColumn CreateDigitUnitColumn(MeasurementValue scaledValue)
        {
            FrameworkElementFactory gridFactory = CreateDigitUnitGrid(scaledValue);

            // HeaderStringFormat holds the key, so GetDisplayIndex can look the column up in the
            // PanelLayout.
            return new DataGridTemplateColumn
            {
                CellTemplate = new DataTemplate { VisualTree = gridFactory },
                Header = scaledValue.Label,
                HeaderStringFormat = scaledValue.Key
            };
        }

        /// <summary>
        /// The TextBlocks bind by key to the row's indexer, so a row without that key shows nothing
        /// in this column.
        /// </summary>
        private static FrameworkElementFactory CreateDigitUnitGrid(MeasurementValue scaledValue)
        {
            FrameworkElementFactory gridFactory = CreateDigitUnitGridFrame();

            FrameworkElementFactory digitCell = CreateDigitCell(scaledValue);
            gridFactory.AppendChild(digitCell);

            FrameworkElementFactory unitCell = CreateUnitCell(scaledValue);
            gridFactory.AppendChild(unitCell);

            return gridFactory;
        }

        /// <summary>
        /// Three frame columns: digits (at least 30 wide), a 2-pixel spacer, then the unit; the
        /// digit and unit cells target columns 0 and 2.
        /// </summary>
        private static FrameworkElementFactory CreateDigitUnitGridFrame()
        {
            FrameworkElementFactory gridFactory = CreateGridFrame();

            AddDigitFrame(gridFactory);

            AddSpaceFrame(gridFactory);

            AddUnitsFrame(gridFactory);

            return gridFactory;
        }

        private static FrameworkElementFactory CreateGridFrame()
        {
            var factory = new FrameworkElementFactory(typeof(Grid));
            factory.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
            factory.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            return factory;
        }

        private static void AddDigitFrame(FrameworkElementFactory grid)
        {
            var columnDef = new FrameworkElementFactory(typeof(ColumnDefinition));
            columnDef.SetValue(ColumnDefinition.MinWidthProperty, 30.0);
            grid.AppendChild(columnDef);
        }

        private static void AddSpaceFrame(FrameworkElementFactory grid)
        {
            var columnDef = new FrameworkElementFactory(typeof(ColumnDefinition));
            columnDef.SetValue(ColumnDefinition.WidthProperty, new GridLength(2, GridUnitType.Pixel));
            grid.AppendChild(columnDef);
        }

        private static void AddUnitsFrame(FrameworkElementFactory grid)
        {
            var columnDef = new FrameworkElementFactory(typeof(ColumnDefinition));
            grid.AppendChild(columnDef);
        }

        private static FrameworkElementFactory CreateDigitCell(MeasurementValue measurementValue)
        {
            var factory = new FrameworkElementFactory(typeof (TextBlock));
            factory.SetValue(Grid.ColumnProperty, 0);
            var value = new Binding("[" + measurementValue.Key + "].Value") { Converter = new NullToValueConverter()};
            factory.SetValue(TextBlock.TextProperty, value);
            // Right-aligned digits meet the left-aligned unit across the spacer, so the numbers
            // line up against their units.
            factory.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Right);
            factory.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            return factory;
        }

        private static FrameworkElementFactory CreateUnitCell(MeasurementValue measurementValue)
        {
            var factory = new FrameworkElementFactory(typeof(TextBlock));
            factory.SetValue(Grid.ColumnProperty, 2);
            var value = new Binding("[" + measurementValue.Key + "].Unit");
            factory.SetValue(TextBlock.TextProperty, value);
            factory.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Left);
            factory.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            return factory;
        }

        /// <summary>
        /// Column 0 is skipped, so the date column keeps its place; a missing PanelLayout stops the
        /// loop at once.
        /// </summary>
        private void OrderColumns()
        {
            // Order the columns according to the PanelLayout
            for(var i = 1;i < Columns.Count; i++)
            {
                var displayIndex = GetDisplayIndex(i);
                if(displayIndex == -1) return;
                Columns[i].DisplayIndex = displayIndex;
            }
        }

        private int GetDisplayIndex(int columnIndex)
        {
            if(PanelLayout == null) return -1;

            string columnKey = Columns[columnIndex].HeaderStringFormat;
            // Example with 5 columns: ColumnIndex 2 gives 3, which is used. ColumnIndex -1 gives
            // 0, and 10 gives 11; both fall back to 4, the last position.
            var displayIndex = PanelLayout.ColumnIndex(columnKey) + 1; // Since the Date and time have its own column we add 1

            // Make sure that the column could be found in the panel layout
            return displayIndex > 0 && displayIndex < Columns.Count ? displayIndex : Columns.Count - 1;
        }

        private void ScrollTo(IMeasurement measurement)
        {
            if(measurement == null)  return;
            
            if(ShouldScrollTo(measurement))
                ScrollIntoView(measurement);
        }

        private bool ShouldScrollTo(IMeasurement measurement)
        {
            // The view model's flag overrides the completed and timing checks.
            var viewModel = DataContext as MeasurementsViewModel;
            if(viewModel.ShouldAlwaysScrollToAddedMeasurement)
                return true;

            bool measurementIsCompleted = IsCompleted(measurement);
            bool lastMeasurementWasCompleted = lastAddedType == MeasurementType.Completed;
            // True when less than 800 ms has passed since the last completed measurement.
            bool timePassedHasBeenShort = (DateTime.Now - lastCompleteAddedTime).TotalMilliseconds < 800;
            // Example: a completed measurement arrives at t=0, and another kind arrives at t=500
            // ms, so it scrolls; at t=900 ms it would not. At start the state counts as completed
            // at construction time.
            bool measurementWasFollowedBySecondOfTwoAutomaticMeasurements =
                    lastMeasurementWasCompleted && timePassedHasBeenShort;


            return measurementIsCompleted || measurementWasFollowedBySecondOfTwoAutomaticMeasurements;
        }

        private static bool IsCompleted(IMeasurement measurement)
        {
            return measurement.Type == MeasurementType.Completed;
        }

        private void Remember(IMeasurement measurement)
        {
            if(measurement == null)  return;

            // Only completed measurements reset the timer, while the type is always recorded, so a
            // non-completed item ends the window for the next one.
            if(IsCompleted(measurement))
                lastCompleteAddedTime = DateTime.Now;

            lastAddedType = measurement.Type;
        }

        private void RemoveLabelsAndColumns()
        {
            scaleValueKeys.Clear();
            // Counting down from the end to index 1 removes every value column and keeps column 0,
            // the date column.
            for (int i = Columns.Count - 1; i > 0; i--)
                Columns.Remove(Columns[i]);
        }

        private void OnSelectionChanged(object sender, SelectionChangedEventArgs selectionChangedEventArgs)
        {
            // A DataContext that is not a MeasurementsViewModel means the selection is not
            // reported.
            var viewModel = DataContext as MeasurementsViewModel;
            // Passes the current selection itself rather than a copy of the list.
            if (viewModel != null) viewModel.SelectedMeasurementsChanged.Execute(SelectedItems);
        }
    }
}
