/*
 * Shows a splash window on its own STA thread with its own dispatcher, so it keeps painting while
 * the main thread is busy. Show blocks only until that dispatcher is captured in a SplashModel.
 * Disposing the model shuts the dispatcher down, which ends its message loop and lets the thread
 * finish.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace X2View.GUI.Dialogs
{
    /// <summary>
    /// Interaction logic for SplashScreen.xaml
    /// </summary>
    public partial class Splash
    {
        public Splash()
        {
            InitializeComponent();
        }
    }

    public static class SplashManager
    {
        #region Methods

        #region Methods : Public

        /// <summary>
        /// The lock lets only one splash thread start at a time. WaitOne makes sure the returned
        /// model's Dispatcher is already set.
        /// </summary>
        public static SplashModel Show()
        {
            lock (mutex)
            {
                var model = new SplashModel();
                var ev = new AutoResetEvent(false);
                var thread = new Thread(() =>
                {
                    model.Dispatcher = Dispatcher.CurrentDispatcher;
                    ev.Set();
                    // The window creation is queued, so it runs as soon as Dispatcher.Run starts
                    // the loop on this thread.
                    Dispatcher.CurrentDispatcher.BeginInvoke(
                        new Action(() =>
                        {
                            var splash = new Splash { DataContext = model };
                            splash.Show();
                        }));
                    Dispatcher.Run();
                });
                // WPF windows need a single-threaded apartment. Because the thread is a background
                // thread, it will not keep the process alive.
                thread.SetApartmentState(ApartmentState.STA);
                thread.IsBackground = true;
                thread.Start();
                ev.WaitOne();
                return model;
            }
        }
        #endregion

        #region Methods : Private

        private static readonly object mutex = new object();
       #endregion
        #endregion
    }

    public sealed class SplashModel : IDisposable
    {
        #region Properties
        public Dispatcher Dispatcher { get; set; }
        #endregion

        #region Methods

        #region Methods : Public

        /// <summary>
        /// Calling Dispose again does nothing, because Dispatcher is cleared after shutdown.
        /// </summary>
        public void Dispose()
        {
            if (Dispatcher == null) return;
            Dispatcher.InvokeShutdown();
            Dispatcher = null;
        }
        #endregion
        #endregion
    }
}
