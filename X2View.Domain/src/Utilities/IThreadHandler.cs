/*
 * Events for errors, progress and completion of a task, plus Cancel and a Busy flag.
 */
using System;

namespace X2View.Domain.Utilities
{
    public interface IThreadHandler
    {
        event Action<Exception, string> ErrorOccurred;
        event Action<int> ProgressChanged;
        event Action TaskCompleted;
        void Cancel();
        bool Busy { get; }
    }
}
