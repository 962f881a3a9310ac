/*
 * Declares the kernel32 calls and flags used for overlapped HID I/O. CreateFile opens a device
 * path into a SafeFileHandle, and ReadFile and WriteFile start transfers. CreateEvent makes the
 * event that an overlapped operation signals, WaitForSingleObject and GetOverlappedResult wait for
 * and collect the outcome, and CancelIo abandons pending transfers on the handle.
 */
namespace HidLib {
    using System;
    using System.Runtime.InteropServices;
    using Microsoft.Win32.SafeHandles;

    /// <summary>
    /// kernel32 file and event functions used to open HID devices and read and write reports.
    /// </summary>
    internal static class FileIO {
        /// <summary>
        /// With this flag a read or write may return false with last error ERROR_IO_PENDING and
        /// complete later.
        /// </summary>
        internal const int FILE_FLAG_OVERLAPPED = 0x40000000;
        internal const int FILE_SHARE_READ = 1;
        internal const int FILE_SHARE_WRITE = 2;
        /// <summary>
        /// Typed uint because the value does not fit in an int.
        /// </summary>
        internal const uint GENERIC_READ = 0x80000000u;
        internal const uint GENERIC_WRITE = 0x40000000;
        internal const int OPEN_EXISTING = 3;
        /// <summary>
        /// WaitForSingleObject results: the object was signaled, or the timeout elapsed first.
        /// </summary>
        internal const int WAIT_OBJECT_0 = 0;
        internal const int WAIT_TIMEOUT = 0x102;
        internal const int ERROR_IO_PENDING = 997;

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern int CancelIo(SafeFileHandle hFile);

        /// <summary>
        /// Closes raw handles such as events from CreateEvent; file handles close through their
        /// SafeFileHandle.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool CloseHandle(IntPtr hObject);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern IntPtr CreateEvent(IntPtr securityAttributes, bool bManualReset, bool bInitialState, string lpName);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern SafeFileHandle CreateFile(string lpFileName, uint dwDesiredAccess, int dwShareMode, IntPtr lpSecurityAttributes, int dwCreationDisposition, int dwFlagsAndAttributes, int hTemplateFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool GetOverlappedResult(SafeFileHandle hFile, IntPtr lpOverlapped, ref int lpNumberOfBytesTransferred, bool bWait);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool ReadFile(SafeFileHandle hFile, IntPtr lpBuffer, int nNumberOfBytesToRead, ref int lpNumberOfBytesRead, IntPtr lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern int WaitForSingleObject(IntPtr hHandle, int dwMilliseconds);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool WriteFile(SafeFileHandle hFile, byte[] lpBuffer, int nNumberOfBytesToWrite, ref int lpNumberOfBytesWritten, IntPtr lpOverlapped);
    }
}
