using System;
using System.Globalization;
using System.Threading;

namespace OfficeApplication.MSExcel
{
    /// <summary>
    /// Sets the current thread's culture until disposed, then restores the one before.
    /// </summary>
    public sealed class ThreadCultureWrapper : IDisposable
    {
        public static readonly CultureInfo UsCulture = new CultureInfo("en-US");

        private readonly CultureInfo previousCulture;

        public ThreadCultureWrapper(CultureInfo culture)
        {
            previousCulture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = culture;
        }

        public void Dispose()
        {
            Thread.CurrentThread.CurrentCulture = previousCulture;
        }
    }
}
