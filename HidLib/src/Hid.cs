/*
 * Opens a Windows HID device by path, checks its vendor and product IDs, and exchanges reports
 * with it through hid.dll and overlapped file I/O. The Hid constructor opens a query-only handle
 * and reads the attributes. On a match it reads the capabilities and opens separate overlapped
 * read and write handles, and Connected is true only when all of this succeeds. Read and Write
 * size their buffers from the capability report lengths and hand them to the nested
 * interrupt-transfer classes, each of which owns the event, overlapped struct and native memory
 * for one transfer. A failed read wait closes the shared handles and clears deviceDetected, which
 * ends later reads and writes.
 */
namespace HidLib {
    using System;
    using System.Runtime.InteropServices;
    using System.Windows.Forms;
    using Microsoft.Win32.SafeHandles;
    using System.Threading;
    using System.Collections.Generic;

    internal sealed class Hid {
        private const string moduleName = "Hid";

        /// <summary>
        /// Opened with desired access 0 for attribute and capability queries; input and output
        /// reports go through readHandle and writeHandle instead.
        /// </summary>
        private readonly SafeFileHandle hidHandle;
        /// <summary>
        /// Both are opened with FILE_FLAG_OVERLAPPED, so each ReadFile or WriteFile on them needs
        /// an overlapped struct and an event, which the interrupt-transfer classes supply. Both
        /// stay null when the constructor returns before opening them.
        /// </summary>
        private SafeFileHandle readHandle;
        private SafeFileHandle writeHandle;
        private readonly string devicePathName;
        /// <summary>
        /// Fixed at construction; it decides which prefix bytes Write puts before the caller's
        /// data.
        /// </summary>
        private readonly CommunicationProtocolMode communicationProtocolMode;
        /// <summary>
        /// Passed by ref into the interrupt read, so the nested class can report a lost device back
        /// to this instance.
        /// </summary>
        private bool deviceDetected = true;

        /// <summary>
        /// Filled by GetDeviceCapabilities; until then every field is zero, so both report lengths
        /// read as 0 when the constructor stops before CreateReadAndWriteHandles.
        /// </summary>
        private HidpCaps capabilities;
        private HiddAttributes deviceAttributes;
        /// <summary>
        /// Read passes this field itself by ref, so the report is copied straight into the array
        /// the getter returns.
        /// </summary>
        private byte[] inputReportBuffer;

        /// <summary>
        /// These match the HIDP_REPORT_TYPE values that the HidP_ functions take as their report
        /// type argument.
        /// </summary>
        internal const short HidPInput = 0;
        internal const short HidPOutput = 1;
        internal const short HidPFeature = 2;

        public bool Connected { get; private set; }
        /// <summary>
        /// The IDs come from HidD_GetAttributes and stay 0 if the query handle failed to open.
        /// </summary>
        public ushort VendorId { get { return deviceAttributes.VendorID; } }
        public ushort ProductId { get { return deviceAttributes.ProductID; } }
        /// <summary>
        /// HIDP_CAPS report lengths count the report ID byte as well as the data, so a device with
        /// a 64-byte payload reports 65.
        /// </summary>
        public short InputReportByteLength { get { return capabilities.InputReportByteLength; } }
        public short OutputReportByteLength { get { return capabilities.OutputReportByteLength; } }

        public byte[] InputReportBuffer
        {
            get { return inputReportBuffer; }
            private set { inputReportBuffer = value; }
        }

        /// <summary>
        /// Validate runs before any handle is opened, so bad arguments throw without touching the
        /// device. The pids sequence is scanned only when the vendor ID already matched, because
        /// &amp;&amp; stops at the first false.
        /// </summary>
        public Hid(string devicePathName, ushort vid, IEnumerable<ushort> pids, CommunicationProtocolMode protocolMode) {
            communicationProtocolMode = protocolMode;
            Validate(devicePathName, vid, pids);
            this.devicePathName = devicePathName;
            // Desired access 0 opens the device for queries only; the share flags let the read and
            // write handles below be opened on the same path.
            hidHandle = FileIO.CreateFile(devicePathName, 0, FileIO.FILE_SHARE_READ | FileIO.FILE_SHARE_WRITE, IntPtr.Zero, FileIO.OPEN_EXISTING, 0, 0);
            // An invalid handle leaves Connected false, deviceAttributes and capabilities zeroed,
            // and both read and write handles null.
            if (hidHandle.IsInvalid)
                return;

            // HidD_GetAttributes expects Size to hold the struct's byte size before the call;
            // Marshal.SizeOf gives the marshalled size.
            deviceAttributes.Size = Marshal.SizeOf(deviceAttributes);
            // Example: vid 0x1234 with pids {1, 2} accepts a device reporting vendor 0x1234 and
            // product 2, and rejects product 3, after which hidHandle is closed.
            if (HidD_GetAttributes(hidHandle, ref deviceAttributes) && VendorId == vid && PidsContainsProductId(pids, ProductId)) {
                Connected = CreateReadAndWriteHandles();
                if (Connected)
                    return;
            }
            // This is reached when the attribute query fails, the IDs differ or the read or write
            // handle cannot be opened. Connected stays false.
            hidHandle.Close();
        }

        /// <summary>
        /// Linear scan; an empty pids sequence matches nothing, so the device is rejected.
        /// </summary>
        private bool PidsContainsProductId(IEnumerable<ushort> pids, ushort productId) {
            foreach (var pid in pids) if (pid == productId) return true;
            return false;
        }

        /// <summary>
        /// Only an empty path, a vid of 0 (the only ushort value at or below zero) and a null pids
        /// throw; an empty pids passes here and is rejected later by the ID match.
        /// </summary>
        private static void Validate(string devicePathName, ushort vid, IEnumerable<ushort> pids) {
            if (string.IsNullOrEmpty(devicePathName))
                throw new ArgumentNullException("devicePathName");
            if (vid <= 0)
                throw new ArgumentNullException("vid");
            if (pids == null)
                throw new ArgumentNullException("pids");
        }

        /// <summary>
        /// Capabilities are read first so the report lengths are known before any I/O. Each handle
        /// gets one direction of access plus overlapped I/O; if either open fails, the other handle
        /// is closed too and the result is false.
        /// </summary>
        private bool CreateReadAndWriteHandles() {
            GetDeviceCapabilities(hidHandle);
            readHandle = FileIO.CreateFile(devicePathName, FileIO.GENERIC_READ, FileIO.FILE_SHARE_READ | FileIO.FILE_SHARE_WRITE, IntPtr.Zero, FileIO.OPEN_EXISTING, FileIO.FILE_FLAG_OVERLAPPED, 0);
            writeHandle = FileIO.CreateFile(devicePathName, FileIO.GENERIC_WRITE, FileIO.FILE_SHARE_READ | FileIO.FILE_SHARE_WRITE, IntPtr.Zero, FileIO.OPEN_EXISTING, FileIO.FILE_FLAG_OVERLAPPED, 0);

            if (readHandle.IsInvalid || writeHandle.IsInvalid) {
                CloseSafeHandle(readHandle);
                CloseSafeHandle(writeHandle);
                return false;
            }
            // Discards input reports the driver buffered before the handles opened, so the first
            // Read returns a report that arrives after connection.
            FlushQueue(readHandle);
            return true;
        }

        /// <summary>
        /// Connected is cleared first so Read and Write stop issuing I/O. CloseSafeHandle skips
        /// null handles, so this also works after a failed constructor, where the read and write
        /// handles were never opened.
        /// </summary>
        public void Disconnect() {
            Connected = false;
            CloseSafeHandle(hidHandle);
            CloseSafeHandle(readHandle);
            CloseSafeHandle(writeHandle);
        }

        /// <summary>
        /// When InputReportByteLength is 0 or the device is not connected (after Disconnect or a
        /// failed read wait, which closes the handles), no I/O happens and the result is false.
        /// Each call replaces InputReportBuffer with a new array that holds only the latest report.
        /// </summary>
        public bool Read(int timeout) {
            var success = false;
            if (Connected && InputReportByteLength > 0) {
                // Example: with InputReportByteLength 65 and timeout 1000, a 65-byte array is
                // allocated and the read waits up to 1000 ms; on success bytesRead bytes are
                // copied into it, and on timeout the array stays all zero.
                InputReportBuffer = new byte[InputReportByteLength];
                var inputReport = new InputReportViaInterruptTransfer { TimeoutMs = timeout };
                inputReport.Read(hidHandle, readHandle, writeHandle, ref deviceDetected, ref inputReportBuffer, ref success);
                if (!deviceDetected)
                    Connected = false;
            }
            return success;
        }

        public bool Write(byte[] data) {
            // deviceDetected is cleared only by a failed read wait and is never set back.
            // Connected is false after Disconnect, which closes the handles.
            // writeHandle is null when the IDs did not match or the open failed.
            if (!Connected || !deviceDetected || writeHandle == null)
                return false;
            var success = false;
            // An invalid handle or a zero output length skips all I/O and leaves the result false.
            if (!readHandle.IsInvalid && !writeHandle.IsInvalid && OutputReportByteLength > 0) {
                var outputReportBuffer = new byte[OutputReportByteLength];
                // In Standard mode byte 0 is the report ID, set to 0; Pdm2 puts 63 there instead.
                // Any other mode throws NotImplementedException before I/O.
                switch (communicationProtocolMode) {
                    case CommunicationProtocolMode.Standard:
                        outputReportBuffer[0] = 0;
                        break;
                    case CommunicationProtocolMode.Pdm2:
                        outputReportBuffer[0] = 63;
                        break;
                    default:
                        throw new NotImplementedException("CommunicationProtocolMode handling missing for "
                            + Enum.GetName(typeof(CommunicationProtocolMode), communicationProtocolMode)
                            + " in Hid.cs");
                }
                // Null data sends the prefix followed by zeros. Data must fit after the prefix:
                // with OutputReportByteLength 65, Standard takes up to 64 bytes and Pdm2 up to 63,
                // and a longer array makes CopyTo throw ArgumentException.
                if (data != null) {
                    switch (communicationProtocolMode) {
                        case CommunicationProtocolMode.Standard:
                            data.CopyTo(outputReportBuffer, 1);
                            break;
                        case CommunicationProtocolMode.Pdm2:
                            // Example in Pdm2: data {0x0A, 0x0B, 0x0C} gives a buffer starting 63,
                            // 3, 0x0A, 0x0B, 0x0C, with the rest zero.
                            outputReportBuffer[1] = (byte)data.Length;
                            data.CopyTo(outputReportBuffer, 2);
                            break;
                        default:
                            throw new NotImplementedException("CommunicationProtocolMode handling missing for "
                                + Enum.GetName(typeof(CommunicationProtocolMode), communicationProtocolMode)
                                + " in Hid.cs");
                    }
                }
                // A new transfer object per call holds its event and overlapped struct only for
                // this one write.
                var outputReport = new OutputReportViaInterruptTransfer();
                success = outputReport.Write(outputReportBuffer, writeHandle);
            }
            return success;
        }

        /// <summary>
        /// The parameter shadows the field; CreateReadAndWriteHandles passes readHandle here.
        /// </summary>
        internal bool FlushQueue(SafeFileHandle hidHandle) {
            try {
                return HidD_FlushQueue(hidHandle);
            } catch (Exception ex) {
                DisplayException(moduleName, ex);
                throw;
            }
        }

        /// <summary>
        /// HidP_GetCaps fills the capabilities field through ref. The preparsed data is freed in
        /// finally on every path once it has been obtained, including when a later step throws.
        /// </summary>
        internal void GetDeviceCapabilities(SafeFileHandle hidHandle) {
            var preparsedData = IntPtr.Zero;
            try {
                HidD_GetPreparsedData(hidHandle, ref preparsedData);
                var result = HidP_GetCaps(preparsedData, ref capabilities);
                if (result != 0) {
                    // The count goes in by ref and HidP_GetValueCaps sets it to the number of
                    // entries it filled.
                    int numberInputValueCaps = capabilities.NumberInputValueCaps;
                    // Each entry is a 72-byte HIDP_VALUE_CAPS struct.
                    var valueCaps = new byte[numberInputValueCaps * 72];
                    HidP_GetValueCaps(HidPInput, valueCaps, ref numberInputValueCaps, preparsedData);
                }
            } catch (Exception ex) {
                DisplayException(moduleName, ex);
                throw;
            } finally {
                if (preparsedData != IntPtr.Zero)
                    HidD_FreePreparsedData(preparsedData);
            }
        }

        /// <summary>
        /// When the OS version is below 4.10.2183 the count is fixed at 2 without calling hid.dll;
        /// otherwise the driver's buffer count is returned through the ref parameter.
        /// </summary>
        internal bool GetNumberOfInputBuffers(SafeFileHandle hidDeviceObject, ref int numberOfInputBuffers) {
            try {
                bool success;
                if (!IsWindows98Gold()) {
                    success = HidD_GetNumInputBuffers(hidDeviceObject, ref numberOfInputBuffers);
                } else {
                    numberOfInputBuffers = 2;
                    success = true;
                }
                return success;
            } catch (Exception ex) {
                DisplayException(moduleName, ex);
                throw;
            }
        }

        /// <summary>
        /// Returns false on those same low OS versions without a call; otherwise it returns true
        /// once HidD_SetNumInputBuffers returns, whatever that call reports.
        /// </summary>
        internal bool SetNumberOfInputBuffers(SafeFileHandle hidDeviceObject, int numberBuffers) {
            try {
                if (IsWindows98Gold())
                    return false;
                HidD_SetNumInputBuffers(hidDeviceObject, numberBuffers);
                return true;
            } catch (Exception ex) {
                DisplayException(moduleName, ex);
                throw;
            }
        }

        /// <summary>
        /// Version compares major, then minor, then build, so 4.10.1998 counts as below 4.10.2183
        /// and 5.0 counts as above.
        /// </summary>
        private bool IsWindows98Gold() {
            try {
                var osInfo = Environment.OSVersion;
                var win98 = new Version(4, 10, 2183);
                return osInfo.Version < win98;
            } catch (Exception ex) {
                DisplayException(moduleName, ex);
                throw;
            }
        }

        /// <summary>
        /// Each catch block in this class passes its exception here and then rethrows it with a
        /// bare throw, which keeps the original stack trace.
        /// </summary>
        private static void DisplayException(string moduleName, Exception exception) {
        }

        /// <summary>
        /// Null and invalid handles are skipped, so this can be called on handles that were never
        /// opened.
        /// </summary>
        private static void CloseSafeHandle(SafeHandle handle) {
            if (handle != null && !handle.IsInvalid)
                handle.Close();
        }

        /// <summary>
        /// Results come back through the ref parameters instead of a return value, so a subclass
        /// can fill the buffer, report success and flag a lost device in one call.
        /// </summary>
        internal abstract class ReportIn {
            internal abstract void Read(SafeFileHandle hidHandle, SafeFileHandle readHandle, SafeFileHandle writeHandle, ref bool myDeviceDetected, ref byte[] readBuffer, ref bool success);
        }

        internal class InFeatureReport : ReportIn {
            // uses HidD_GetFeature
            internal override void Read(SafeFileHandle hidHandle, SafeFileHandle readHandle, SafeFileHandle writeHandle, ref bool myDeviceDetected, ref byte[] inFeatureReportBuffer, ref bool success) {
                // Retrieves a feature report from a HID device.
                // Returns a Boolean True on success, False on failure
                // Parameters
                // HidDeviceObject: a HANDLE to a HID device.
                // IntPtr ReportBuffer: The address of the first byte of a buffer that the caller allocates to receive the report
                // Int32 ReportBufferLength: the size of the buffer, in bytes.  
                // Function returns TRUE if successful; otherwise it returns FALSE
                // Requirements: the class of HID device must support Feature reports
                try {
                    success = HidD_GetFeature(hidHandle, inFeatureReportBuffer, inFeatureReportBuffer.Length);
                } catch (Exception ex) {
                    DisplayException(moduleName, ex);
                    throw;
                }
            }
        }

        internal class InputReportViaControlTransfer : ReportIn {
            // uses HidD_GetInputReport
            internal override void Read(SafeFileHandle hidHandle, SafeFileHandle readHandle, SafeFileHandle writeHandle, ref bool myDeviceDetected, ref byte[] inputReportBuffer, ref bool success) {
                try {
                    // Goes through hidHandle as a control transfer and needs no overlapped handle;
                    // HidD_GetInputReport reads the wanted report ID from the buffer's first byte.
                    success = HidD_GetInputReport(hidHandle, inputReportBuffer, inputReportBuffer.Length);
                } catch (Exception ex) {
                    DisplayException(moduleName, ex);
                    throw;
                }
            }
        }

        internal class InputReportViaInterruptTransfer : ReportIn {
            /// <summary>
            /// Milliseconds to wait for the read event; Hid.Read replaces the 500 default with its
            /// own timeout argument.
            /// </summary>
            public int TimeoutMs = 500;

            /// <summary>
            /// Called when the read wait fails. CancelIo stops pending reads on readHandle, then
            /// each handle that is not invalid is closed; the event is left to the caller's finally
            /// block.
            /// </summary>
            internal void CancelTransfer(SafeFileHandle hidHandle, SafeFileHandle readHandle, SafeFileHandle writeHandle, IntPtr eventObject) {
                try {
                    FileIO.CancelIo(readHandle);
                    if (!hidHandle.IsInvalid)
                        hidHandle.Close();
                    if (!readHandle.IsInvalid)
                        readHandle.Close();
                    if (!writeHandle.IsInvalid)
                        writeHandle.Close();
                } catch (Exception ex) {
                    DisplayException(moduleName, ex);
                    throw;
                }
            }

            /// <summary>
            /// The read lands in unmanaged memory from AllocHGlobal, which never moves, so Pack
            /// needs no pinned managed buffer. The data is copied into inputReportBuffer only after
            /// success.
            /// </summary>
            internal override unsafe void Read(SafeFileHandle hidHandle, SafeFileHandle readHandle, SafeFileHandle writeHandle, ref bool myDeviceDetected, ref byte[] inputReportBuffer, ref bool success) {
                var eventObject = IntPtr.Zero;
                NativeOverlapped* hidOverlapped = null;
                var unmanagedInputBuffer = IntPtr.Zero;
                try {
                    var bytesRead = 0;
                    // Auto-reset and initially unsignalled; the overlapped struct points at it so
                    // the driver signals it when the read completes.
                    eventObject = FileIO.CreateEvent(IntPtr.Zero, false, false, "");
                    var overlapped = new Overlapped(0, 0, eventObject, null);
                    hidOverlapped = overlapped.Pack(null, null);
                    unmanagedInputBuffer = Marshal.AllocHGlobal(inputReportBuffer.Length);
                    // On an overlapped handle ReadFile usually returns false with
                    // ERROR_IO_PENDING; a true result means the report was already read and
                    // bytesRead is set.
                    success = FileIO.ReadFile(readHandle, unmanagedInputBuffer, inputReportBuffer.Length, ref bytesRead, (IntPtr)hidOverlapped);
                    if (!success) {
                        // Only a pending read can complete after the wait; a failed one never does.
                        var pending = Marshal.GetLastWin32Error() == FileIO.ERROR_IO_PENDING;
                        var wait = FileIO.WaitForSingleObject(eventObject, TimeoutMs);
                        switch (wait) {
                            case FileIO.WAIT_OBJECT_0:
                                // bWait is false because the event has already fired, so this call
                                // only collects the byte count.
                                FileIO.GetOverlappedResult(readHandle, (IntPtr)hidOverlapped, ref bytesRead, false);
                                success = true;
                                break;
                            case FileIO.WAIT_TIMEOUT:
                                // A pending read is cancelled and awaited, so the kernel no longer
                                // writes to the overlapped struct or the buffer freed below.
                                FileIO.CancelIo(readHandle);
                                if (pending)
                                    FileIO.GetOverlappedResult(readHandle, (IntPtr)hidOverlapped, ref bytesRead, true);
                                success = false;
                                break;
                            // A wait that is neither signalled nor timed out closes all three
                            // handles and clears myDeviceDetected. After this, Hid.Read clears
                            // Connected, and Read and Write return false until a new Hid is built.
                            default:
                                CancelTransfer(hidHandle, readHandle, writeHandle, eventObject);
                                success = false;
                                myDeviceDetected = false;
                                break;
                        }
                    }
                    // Example: a 65-byte buffer with bytesRead 65 receives the whole report; a
                    // smaller bytesRead leaves the tail of the array zero.
                    if (success)
                        Marshal.Copy(unmanagedInputBuffer, inputReportBuffer, 0, bytesRead);
                } catch (Exception ex) {
                    DisplayException(moduleName, ex);
                    throw;
                } finally {
                    // Releases the event, the overlapped struct and the native buffer on every
                    // path, including thrown exceptions.
                    if (eventObject != IntPtr.Zero)
                        FileIO.CloseHandle(eventObject);
                    if (hidOverlapped != null)
                        Overlapped.Free(hidOverlapped);
                    if (unmanagedInputBuffer != IntPtr.Zero)
                        Marshal.FreeHGlobal(unmanagedInputBuffer);
                }
            }
        }

        internal abstract class ReportOut {
            /// <summary>
            /// Unlike ReportIn, the result is returned directly.
            /// </summary>
            internal abstract bool Write(byte[] reportBuffer, SafeFileHandle deviceHandle);
        }

        internal class OutFeatureReport : ReportOut {
            internal override bool Write(byte[] outFeatureReportBuffer, SafeFileHandle hidHandle) {
                // Sends a feature report to a HID device
                // Returns a Boolean True on success, False on failure
                // Parameters
                // HidDeviceObject: a HANDLE to a HID device.
                // IntPtr ReportBuffer: The address of the first byte of a buffer that contains the report
                // Int32 ReportBufferLength: the size of the buffer, in bytes.  
                // Function returns TRUE if successful; otherwise it returns FALSE
                // Requirements: the class of HID device must support Feature reports
                try {
                    return HidD_SetFeature(hidHandle, outFeatureReportBuffer, outFeatureReportBuffer.Length);
                } catch (Exception ex) {
                    DisplayException(moduleName, ex);
                    throw;
                }
            }
        }

        internal class OutputReportViaControlTransfer : ReportOut {
            // uses HidD_SetOutputReport
            internal override bool Write(byte[] outputReportBuffer, SafeFileHandle hidHandle) {
                try {
                    // Sends through hidHandle as a control transfer, so no overlapped struct or
                    // event is needed.
                    return HidD_SetOutputReport(hidHandle, outputReportBuffer, outputReportBuffer.Length);
                } catch (Exception ex) {
                    DisplayException(moduleName, ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// WriteFile waits a fixed 2000 ms. A timeout or any other wait failure cancels the write,
        /// awaits a pending one and returns false. bytesWritten is not compared with the buffer
        /// length.
        /// </summary>
        internal class OutputReportViaInterruptTransfer : ReportOut {
            // uses WriteFile()
            private const int timeoutMs = 2000;

            internal override unsafe bool Write(byte[] outputReportBuffer, SafeFileHandle writeHandle) {
                var eventObject = IntPtr.Zero;
                NativeOverlapped* hidOverlapped = null;
                try {
                    var bytesWritten = 0;
                    eventObject = FileIO.CreateEvent(IntPtr.Zero, false, false, string.Empty);
                    var overlapped = new Overlapped(0, 0, eventObject, null);
                    // Pack pins the report buffer until Overlapped.Free, so it cannot move while the
                    // write is pending.
                    hidOverlapped = overlapped.Pack(null, outputReportBuffer);
                    // A true result means the write finished at once, and the wait below is
                    // skipped.
                    var result = FileIO.WriteFile(writeHandle, outputReportBuffer, outputReportBuffer.Length, ref bytesWritten, (IntPtr)hidOverlapped);
                    if (!result) {
                        // Only a pending write can complete after the wait; a failed one never does.
                        var pending = Marshal.GetLastWin32Error() == FileIO.ERROR_IO_PENDING;
                        var wait = FileIO.WaitForSingleObject(eventObject, timeoutMs);
                        switch (wait) {
                            case FileIO.WAIT_OBJECT_0:
                                result = true;
                                break;
                            case FileIO.WAIT_TIMEOUT:
                                FileIO.CancelIo(writeHandle);
                                if (pending)
                                    FileIO.GetOverlappedResult(writeHandle, (IntPtr)hidOverlapped, ref bytesWritten, true);
                                break;
                            default:
                                FileIO.CancelIo(writeHandle);
                                if (pending)
                                    FileIO.GetOverlappedResult(writeHandle, (IntPtr)hidOverlapped, ref bytesWritten, true);
                                break;
                        }
                    }
                    return result;
                } catch (Exception ex) {
                    DisplayException(moduleName, ex);
                    throw;
                } finally {
                    if (eventObject != IntPtr.Zero)
                        FileIO.CloseHandle(eventObject);
                    if (hidOverlapped != null)
                        Overlapped.Free(hidOverlapped);
                }
            }
        }

        #region external

        /// <summary>
        /// SetLastError = true keeps each call's Win32 error available to Marshal.GetLastWin32Error
        /// afterwards.
        /// </summary>
        [DllImport("hid.dll", SetLastError = true)]
        internal static extern bool HidD_FlushQueue(SafeFileHandle hidDeviceObject);

        [DllImport("hid.dll", SetLastError = true)]
        internal static extern bool HidD_FreePreparsedData(IntPtr preparsedData);

        [DllImport("hid.dll", SetLastError = true)]
        internal static extern bool HidD_GetAttributes(SafeFileHandle hidDeviceObject, ref HiddAttributes attributes);

        [DllImport("hid.dll", SetLastError = true)]
        internal static extern bool HidD_GetFeature(SafeFileHandle hidDeviceObject, byte[] lpReportBuffer, int reportBufferLength);

        [DllImport("hid.dll", SetLastError = true)]
        internal static extern bool HidD_GetInputReport(SafeFileHandle hidDeviceObject, byte[] lpReportBuffer, int reportBufferLength);

        [DllImport("hid.dll", SetLastError = true)]
        internal static extern void HidD_GetHidGuid(ref Guid hidGuid);

        [DllImport("hid.dll", SetLastError = true)]
        internal static extern bool HidD_GetNumInputBuffers(SafeFileHandle hidDeviceObject, ref int numberBuffers);

        [DllImport("hid.dll", SetLastError = true)]
        internal static extern bool HidD_GetPreparsedData(SafeFileHandle hidDeviceObject, ref IntPtr preparsedData);

        [DllImport("hid.dll", SetLastError = true)]
        internal static extern bool HidD_SetFeature(SafeFileHandle hidDeviceObject, byte[] lpReportBuffer, int reportBufferLength);

        [DllImport("hid.dll", SetLastError = true)]
        internal static extern bool HidD_SetNumInputBuffers(SafeFileHandle hidDeviceObject, int numberBuffers);

        [DllImport("hid.dll", SetLastError = true)]
        internal static extern bool HidD_SetOutputReport(SafeFileHandle hidDeviceObject, byte[] lpReportBuffer, int reportBufferLength);

        /// <summary>
        /// Returns an NTSTATUS code, not a bool; GetDeviceCapabilities treats any nonzero value as
        /// success.
        /// </summary>
        [DllImport("hid.dll", SetLastError = true)]
        internal static extern int HidP_GetCaps(IntPtr preparsedData, ref HidpCaps capabilities);

        [DllImport("hid.dll", SetLastError = true)]
        internal static extern int HidP_GetValueCaps(int reportType, byte[] valueCaps, ref int valueCapsLength, IntPtr preparsedData);

        /// <summary>
        /// Layout must match native HIDD_ATTRIBUTES: a 32-bit size followed by three 16-bit fields,
        /// padded to 12 bytes by the marshaller.
        /// </summary>
        internal struct HiddAttributes {
            internal int Size;
            internal ushort VendorID;
            internal ushort ProductID;
            internal ushort VersionNumber;
        }

        /// <summary>
        /// HidP_GetCaps writes into this by position, so the field order and the 17 reserved shorts
        /// must match the native HIDP_CAPS layout.
        /// </summary>
        internal struct HidpCaps {
            internal short Usage;
            internal short UsagePage;
            internal short InputReportByteLength;
            internal short OutputReportByteLength;
            internal short FeatureReportByteLength;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
            internal short[] Reserved;

            internal short NumberLinkCollectionNodes;
            internal short NumberInputButtonCaps;
            internal short NumberInputValueCaps;
            internal short NumberInputDataIndices;
            internal short NumberOutputButtonCaps;
            internal short NumberOutputValueCaps;
            internal short NumberOutputDataIndices;
            internal short NumberFeatureButtonCaps;
            internal short NumberFeatureValueCaps;
            internal short NumberFeatureDataIndices;

        }
        #endregion
    }
}
