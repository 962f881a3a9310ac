/*
 * Finds the present device interfaces of a class and tracks their arrival and removal for a
 * window. FindDeviceFromGuid walks a SetupAPI device information set and reads each interface's
 * path and device instance id into arrays the caller sizes. RegisterForDeviceNotifications gives
 * Windows a filter for the class so the window receives WM_DEVICECHANGE messages.
 * GetDevicePathName takes the path out of such a message, and StopReceivingDeviceNotifications
 * releases the handle that the registration returned.
 */
namespace HidLib {
    using System;
    using System.Runtime.InteropServices;
    using System.Windows.Forms;

    /// <summary>
    /// SetupAPI enumeration of device interfaces and the device-change notifications of a window.
    /// </summary>
    internal sealed class DeviceManagement {
        /// <summary>
        /// WM_DEVICECHANGE wParam values for an interface that arrived or that finished being
        /// removed.
        /// </summary>
        internal enum DBT : long {
            DeviceArrival = 0x8000,
            DeviceRemoveComplete = 0x8004
        }

        private const int DBT_DEVTYP_DEVICEINTERFACE = 5;
        private const int DEVICE_NOTIFY_WINDOW_HANDLE = 0;
        private const int DIGCF_PRESENT = 2;
        private const int DIGCF_DEVICEINTERFACE = 0x10;
        /// <summary>
        /// Caps the member indices tried in one call, whatever the array sizes.
        /// </summary>
        private const int MaxDevices = 128;

        [StructLayout(LayoutKind.Sequential)]
        private struct SP_DEVICE_INTERFACE_DATA {
            internal int cbSize;
            internal Guid InterfaceClassGuid;
            internal int Flags;
            internal IntPtr Reserved;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct SP_DEVINFO_DATA {
            internal int cbSize;
            internal Guid ClassGuid;
            internal int DevInst;
            internal IntPtr Reserved;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct DEV_BROADCAST_HDR {
            internal int dbch_size;
            internal int dbch_devicetype;
            internal int dbch_reserved;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DEV_BROADCAST_DEVICEINTERFACE {
            internal int dbcc_size;
            internal int dbcc_devicetype;
            internal int dbcc_reserved;
            internal Guid dbcc_classguid;
            internal short dbcc_name;
        }

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern IntPtr SetupDiGetClassDevs(ref Guid classGuid, IntPtr enumerator, IntPtr hwndParent, int flags);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiEnumDeviceInterfaces(IntPtr deviceInfoSet, IntPtr deviceInfoData, ref Guid interfaceClassGuid, int memberIndex, ref SP_DEVICE_INTERFACE_DATA deviceInterfaceData);

        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool SetupDiGetDeviceInterfaceDetail(IntPtr deviceInfoSet, ref SP_DEVICE_INTERFACE_DATA deviceInterfaceData, IntPtr deviceInterfaceDetailData, int deviceInterfaceDetailDataSize, ref int requiredSize, ref SP_DEVINFO_DATA deviceInfoData);

        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool SetupDiGetDeviceInstanceId(IntPtr deviceInfoSet, ref SP_DEVINFO_DATA deviceInfoData, System.Text.StringBuilder deviceInstanceId, int deviceInstanceIdSize, ref int requiredSize);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiDestroyDeviceInfoList(IntPtr deviceInfoSet);

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr RegisterDeviceNotification(IntPtr hRecipient, IntPtr notificationFilter, int flags);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool UnregisterDeviceNotification(IntPtr handle);

        /// <summary>
        /// Fills the device paths and instance ids of the present interfaces of the class from
        /// slot 0 on. Returns false when none is found.
        /// </summary>
        internal static bool FindDeviceFromGuid(Guid classGuid, ref string[] devicePathNames, ref string[] hierarchyIds) {
            // Only devices present now that expose an interface of the class are listed; the
            // finally below destroys the set.
            var deviceInfoSet = SetupDiGetClassDevs(ref classGuid, IntPtr.Zero, IntPtr.Zero, DIGCF_PRESENT | DIGCF_DEVICEINTERFACE);
            // Both zero and -1 count as failure; -1 is the invalid handle value.
            if (deviceInfoSet == IntPtr.Zero || deviceInfoSet == new IntPtr(-1)) return false;
            var found = 0;
            try {
                // The walk stops at MaxDevices, when the arrays are full, or when enumeration runs
                // out; slots past the returned count keep whatever they held before.
                for (var memberIndex = 0; memberIndex < MaxDevices && found < devicePathNames.Length; memberIndex++) {
                    var interfaceData = new SP_DEVICE_INTERFACE_DATA();
                    interfaceData.cbSize = Marshal.SizeOf(interfaceData);
                    // A false result ends the walk, since indices past the last interface return
                    // false.
                    if (!SetupDiEnumDeviceInterfaces(deviceInfoSet, IntPtr.Zero, ref classGuid, memberIndex, ref interfaceData)) break;

                    var infoData = new SP_DEVINFO_DATA();
                    infoData.cbSize = Marshal.SizeOf(infoData);
                    var bufferSize = 0;
                    // This call passes no buffer and is expected to fail; it only reports the size
                    // needed in bufferSize.
                    SetupDiGetDeviceInterfaceDetail(deviceInfoSet, ref interfaceData, IntPtr.Zero, 0, ref bufferSize, ref infoData);
                    var detailBuffer = Marshal.AllocHGlobal(bufferSize);
                    try {
                        // cbSize of SP_DEVICE_INTERFACE_DETAIL_DATA: 8 in 64-bit, 4 + char size in 32-bit.
                        Marshal.WriteInt32(detailBuffer, IntPtr.Size == 8 ? 8 : 4 + Marshal.SystemDefaultCharSize);
                        // If the detail cannot be read, the interface is skipped and the next one
                        // reuses the same slot; the finally still frees the buffer.
                        if (!SetupDiGetDeviceInterfaceDetail(deviceInfoSet, ref interfaceData, detailBuffer, bufferSize, ref bufferSize, ref infoData)) continue;
                        // The path follows the 4-byte cbSize field, so it is read from offset 4 in
                        // both pointer widths.
                        devicePathNames[found] = Marshal.PtrToStringAuto(new IntPtr(detailBuffer.ToInt64() + 4));
                    }
                    finally {
                        Marshal.FreeHGlobal(detailBuffer);
                    }
                    // When the call fails, for example on an id longer than the buffer, the slot
                    // gets an empty string rather than null.
                    var instanceId = new System.Text.StringBuilder(512);
                    var requiredSize = 0;
                    hierarchyIds[found] = SetupDiGetDeviceInstanceId(deviceInfoSet, ref infoData, instanceId, instanceId.Capacity, ref requiredSize)
                        ? instanceId.ToString() : string.Empty;
                    // found counts only interfaces whose path was stored, so both arrays stay
                    // aligned by index.
                    found++;
                }
            }
            finally {
                SetupDiDestroyDeviceInfoList(deviceInfoSet);
            }
            // True when at least one path was stored.
            return found > 0;
        }

        /// <summary>
        /// Asks Windows to send the window WM_DEVICECHANGE messages for the interfaces of the class.
        /// </summary>
        internal bool RegisterForDeviceNotifications(IntPtr formHandle, Guid classGuid, ref IntPtr deviceNotificationHandle) {
            // The filter carries its own marshaled size and the interface device type, so only
            // interface broadcasts of this class are requested.
            var filter = new DEV_BROADCAST_DEVICEINTERFACE();
            var size = Marshal.SizeOf(filter);
            filter.dbcc_size = size;
            filter.dbcc_devicetype = DBT_DEVTYP_DEVICEINTERFACE;
            filter.dbcc_classguid = classGuid;
            // The filter is copied to unmanaged memory for the call and freed as soon as the call
            // returns.
            var buffer = Marshal.AllocHGlobal(size);
            try {
                Marshal.StructureToPtr(filter, buffer, false);
                deviceNotificationHandle = RegisterDeviceNotification(formHandle, buffer, DEVICE_NOTIFY_WINDOW_HANDLE);
            }
            finally {
                Marshal.FreeHGlobal(buffer);
            }
            // A zero handle means registration failed; otherwise the handle goes back through the
            // ref parameter for StopReceivingDeviceNotifications.
            return deviceNotificationHandle != IntPtr.Zero;
        }

        internal bool StopReceivingDeviceNotifications(IntPtr deviceNotificationHandle) {
            // A zero handle, as a failed registration leaves it, is never passed to Windows.
            if (deviceNotificationHandle == IntPtr.Zero) return false;
            return UnregisterDeviceNotification(deviceNotificationHandle);
        }

        /// <summary>
        /// The device path of a device-interface WM_DEVICECHANGE broadcast, or an empty string.
        /// </summary>
        internal string GetDevicePathName(Message m) {
            if (m.LParam == IntPtr.Zero) return string.Empty;
            // LParam is read first as the common header, and its device type decides whether the
            // interface layout applies.
            var header = (DEV_BROADCAST_HDR)Marshal.PtrToStructure(m.LParam, typeof(DEV_BROADCAST_HDR));
            if (header.dbch_devicetype != DBT_DEVTYP_DEVICEINTERFACE) return string.Empty;
            // The name starts after the three ints and the class guid (28 bytes) and runs to dbch_size.
            const int nameOffset = 28;
            // The size in bytes minus the fixed part, halved for UTF-16: a dbch_size of 108 gives
            // (108 - 28) / 2 = 40 characters, and NULs at the end of that span are trimmed.
            var nameLength = (header.dbch_size - nameOffset) / 2;
            if (nameLength <= 0) return string.Empty;
            return Marshal.PtrToStringUni(new IntPtr(m.LParam.ToInt64() + nameOffset), nameLength).TrimEnd('\0');
        }
    }
}
