/*
 * Dialog that lists measurements in a data grid and passes the selection to its view model. It
 * hooks into the view model only on Loaded, because the DataContext is expected to be in place by
 * then. From that point, both ImportCompleted and an "InstrumentDisconnected" property change
 * close the window. The grid starts out sorted ascending by its second column.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using X2View.GUI.ViewModels;

namespace X2View.GUI.Dialogs
{
    /// <summary>
    ///     Interaction logic for MeasurementBrowser.xaml
    /// </summary>
    public partial class MeasurementBrowser
    {
        #region Constructors

        public MeasurementBrowser(Window owner)
        {
            InitializeComponent();
            Owner = owner;
            // Clears any items left from XAML, so the grid starts empty until the view model fills
            // it.
            dataGrid.Items.Clear();
            Loaded += OnLoaded;
            dataGrid.SelectedCellsChanged += DataGridOnSelectedCellsChanged;
        }

        #endregion
        
        /// <summary>
        /// Once a date picker's calendar holds mouse capture, later clicks keep going to it.
        /// Releasing the capture on mouse-up lets them reach other controls.
        /// </summary>
        protected override void OnPreviewMouseUp(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseUp(e);

            if (!(Mouse.Captured is System.Windows.Controls.Primitives.CalendarItem))
                return;

            Mouse.Capture(null);
        }

        private void OnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            // Only that exact property name closes the window. Every other property change is
            // ignored.
            if (propertyChangedEventArgs.PropertyName.Equals("InstrumentDisconnected"))
                Close();
        }

        private void OnLoaded(object sender, RoutedEventArgs routedEventArgs)
        {
            (DataContext as MeasurementBrowserViewModel).ImportCompleted += OnImportCompleted;
            (DataContext as MeasurementBrowserViewModel).PropertyChanged += OnPropertyChanged;

            // Sorts by the second column, so the grid must have at least two columns when it
            // loads.
            var sortMemberPath = dataGrid.Columns[1].SortMemberPath;
            var sortDescription = new SortDescription(sortMemberPath, ListSortDirection.Ascending);
            dataGrid.Items.SortDescriptions.Add(sortDescription);
        }

        private void DataGridOnSelectedCellsChanged(object sender, SelectedCellsChangedEventArgs selectedCellsChangedEventArgs)
        {
            var viewModel = DataContext as MeasurementBrowserViewModel;
            // Selection changes that arrive before a MeasurementBrowserViewModel is set are
            // ignored.
            if (viewModel == null)
                return;
            // Passes the whole current selection, not only the changed cells, on every selection
            // change.
            viewModel.SelectedMeasurementsChanged.Execute(dataGrid.SelectedItems);
        }

        private void OnImportCompleted(object sender, EventArgs eventArgs)
        {
            Close();
        }
    }
}
