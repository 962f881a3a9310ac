using System;
using System.ComponentModel;
using System.Globalization;
using System.Threading;

namespace X2View.Domain.Utilities
{
    /// <summary>
    /// This class handles background threads. Just call DoWork with an anon-method or a method.
    /// </summary>
    public class ThreadHandler : IThreadHandler
    {
        /// <summary>
        /// Only one pending follow-up action is kept; a second two-argument DoWork call replaces
        /// the first before it runs.
        /// </summary>
        private Action workAfterFinish;

        #region static members

        //During RunWorkerAsync the creation of the thread is async too. Use this selectedtUICulture management to ensure the correct
        //culture settings to all threads we spawn.
        private static CultureInfo selectedUICulture;

        #endregion static members

        #region Events

        public event Action<int> ProgressChanged;

        public event Action TaskCompleted;

        public event Action<Exception, string> ErrorOccurred;

        #endregion Events

        /// <summary>
        /// A BackgroundWorker throws if RunWorkerAsync is called while it is busy, so callers must
        /// check Busy first.
        /// </summary>
        protected BackgroundWorker BackgroundWorker;

        public bool Busy
        {
            get { return BackgroundWorker.IsBusy; }
        }

        protected ThreadHandler()
        {
            BackgroundWorker = new BackgroundWorker {WorkerReportsProgress = true, WorkerSupportsCancellation = true};
            BackgroundWorker.RunWorkerCompleted += BackgroundWorkerOnRunWorkerCompleted;
            BackgroundWorker.ProgressChanged += BackgroundWorkerOnProgressChanged;
        }

        public void Cancel()
        {
            BackgroundWorker.CancelAsync();
        }

        /// <summary>
        /// Execute an asynchronous work package
        /// </summary>
        /// <param name="asynchronousWork">The work package to execute</param>
        protected void DoWork(Action asynchronousWork)
        {
            StartAsyncWorker(asynchronousWork);
        }

        /// <summary>
        /// Execute an asynchronous work package followed by a synchronous
        /// </summary>
        /// <param name="asynchronousWork">The async work package to execute first</param>
        /// <param name="synchronousWorkAfterWorkerComplete">The work package to execute when the async has finished.</param>
        protected void DoWork(Action asynchronousWork, Action synchronousWorkAfterWorkerComplete)
        {
            workAfterFinish = synchronousWorkAfterWorkerComplete;
            StartAsyncWorker(asynchronousWork);
        }

        /// <summary>
        /// The handler is attached for each run and removed after it, so it never runs twice for a
        /// single run.
        /// </summary>
        private void StartAsyncWorker(Action asynchronousWork)
        {
            // The culture is captured on the calling thread because the worker thread starts with
            // its own default culture.
            UpdateSelectedUICulture();
            BackgroundWorker.DoWork += BackgroundWorkerOnDoWork;
            BackgroundWorker.RunWorkerAsync(asynchronousWork);
        }

        private static void UpdateSelectedUICulture()
        {
            selectedUICulture = System.Threading.Thread.CurrentThread.CurrentUICulture;
        }

        private void BackgroundWorkerOnDoWork(object sender, DoWorkEventArgs doWorkEventArgs)
        {
            //Make sure we have the right culture settings set for this thread
            System.Threading.Thread.CurrentThread.CurrentUICulture = selectedUICulture;
            ((Action) doWorkEventArgs.Argument).Invoke();
            // Skipped when the work throws; in that case the completed handler removes it instead.
            BackgroundWorker.DoWork -= BackgroundWorkerOnDoWork;
        }

        private void BackgroundWorkerOnProgressChanged(object sender, ProgressChangedEventArgs progressChangedEventArgs)
        {
            if (ProgressChanged != null)
                ProgressChanged(progressChangedEventArgs.ProgressPercentage);
        }

        /// <summary>
        /// Runs on the thread that started the worker; TaskCompleted is raised before the follow-up
        /// action.
        /// </summary>
        private void BackgroundWorkerOnRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs runWorkerCompletedEventArgs)
        {
            if (runWorkerCompletedEventArgs.Error == null)
            {
                if (TaskCompleted != null)
                    TaskCompleted();
                if (workAfterFinish != null)
                    workAfterFinish();
                workAfterFinish = null;
            }
            else
            {
                // Remove the DoWork listener since an error has occurred.
                BackgroundWorker.DoWork -= BackgroundWorkerOnDoWork;
                // Clearing it keeps a failed run's follow-up action from running after a later run
                // succeeds.
                workAfterFinish = null;
                if (ErrorOccurred != null)
                    ErrorOccurred(runWorkerCompletedEventArgs.Error.GetBaseException(), runWorkerCompletedEventArgs.Error.Message);
            }
        }
    }
}
