/*
 * Update notification window that closes itself once its ConnectionsViewModel has no available
 * updates left. It subscribes to AvailableUpdates whenever its DataContext becomes such a view
 * model. Collection changes may come from another thread, so they are passed to the window's
 * dispatcher before the list is checked. The button also closes the window.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Linq;

namespace X2View.GUI.Dialogs
{
    /// <summary>
    /// Interaction logic for UpdateNotificationWindow.xaml
    /// </summary>
    public partial class UpgradeWindow
    {
        public UpgradeWindow(Window owner)
        {
            // Owner is set before InitializeComponent, so it is already in place while the XAML
            // loads.
            Owner = owner;
            InitializeComponent();
            DataContextChanged += OnDataContextChanged;
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs)
        {
            var viewModel = dependencyPropertyChangedEventArgs.NewValue as ViewModels.ConnectionsViewModel;
            // A DataContext of any other type leaves the window unsubscribed, and it then closes
            // only through its button.
            if (viewModel != null)
                viewModel.AvailableUpdates.CollectionChanged += AvailableUpdatesOnCollectionChanged;
        }

        private void AvailableUpdatesOnCollectionChanged(object sender, NotifyCollectionChangedEventArgs notifyCollectionChangedEventArgs)
        {
            // The collection may change on a worker thread. The check and Close are re-posted to
            // the UI thread with the same arguments.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new System.Action(() => AvailableUpdatesOnCollectionChanged(sender, notifyCollectionChangedEventArgs)));
                return;
            }

            // The sender must be an ObservableCollection<UpdateMetaData>. Otherwise the cast
            // throws.
            if (!((ObservableCollection<ViewModels.UpdateMetaData>) sender).Any())
                Close();
        }

        /// <summary>
        /// A closed window no longer hears the update list, which would otherwise keep it alive and
        /// close it again.
        /// </summary>
        protected override void OnClosed(System.EventArgs e)
        {
            var viewModel = DataContext as ViewModels.ConnectionsViewModel;
            if (viewModel != null)
                viewModel.AvailableUpdates.CollectionChanged -= AvailableUpdatesOnCollectionChanged;
            base.OnClosed(e);
        }

        private void ButtonClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
