/*
 * Raises PropertyChanged on the UI dispatcher's thread through a process-wide singleton.
 * UIDispatcher must be assigned before the first notification, or OnPropertyChanged throws.
 */
using System;
using System.ComponentModel;
using System.Windows.Threading;

namespace X2View.Domain.Utilities
{
    public class PropertyChangedHelper
    {
        private static readonly PropertyChangedHelper instance = new PropertyChangedHelper();
        
        /// <summary>
        /// Static and settable from outside; X2Domain's constructor assigns it.
        /// </summary>
        public static Dispatcher UIDispatcher;

        public static PropertyChangedHelper Instance
        {
            get
            {
                return instance;
            }
        }

        public void OnPropertyChanged(object sender, string propertyName, PropertyChangedEventHandler propertyChanged)
        {
            if (propertyChanged == null)
                return;
            if (UIDispatcher == null)
                throw new ApplicationException("UIDisdpatcher not set");
            // Off the UI thread, the same call is queued with BeginInvoke. The caller does not
            // wait for the handler to run.
            if (!UIDispatcher.CheckAccess())
            {
                // Not on UI thread (Dispatcher thread)
                UIDispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => OnPropertyChanged(sender, propertyName, propertyChanged)));
                return;
            }
            propertyChanged(sender, new PropertyChangedEventArgs(propertyName));
        }
    }
}
