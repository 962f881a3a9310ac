using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using HidLib.Properties;
using Microsoft.Win32.SafeHandles;

namespace HidLib
{
    /// <summary>
    /// Manages device notifications and the resulting events of connected and disconnected devices.
    /// </summary>
    public sealed class HidDeviceManager : IDisposable, INotifyPropertyChanged
    {
        private readonly DeviceManagement deviceManagement = new DeviceManagement();
        private readonly Dictionary<string, ILinkDevice> connectedDevices = new Dictionary<string, ILinkDevice>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The Vendor-Id of the device you are looking for.
        /// </summary>
        private readonly ushort vid;

        /// <summary>
        /// The Product-Id's of the diffent devices using the same Vid.
        /// </summary>
        private readonly List<ushort> pids;

        /// <summary>
        /// The <see cref="System.Guid"/> used to search for devices.<br/>
        /// In this case it is the <see cref="Guid"/> for 'HID'-Devices.
        /// </summary>
        private readonly Guid hidGuid;

        /// <summary>
        /// Handle of the <see cref="Form"/> that handles DeviceNotifications.
        /// </summary>
        private readonly IntPtr formHandle;

        /// <summary>
        /// Used to receive device notifications.<br/>
        /// Can also be used as a hidden Debug-Monitor 
        /// </summary>
        private readonly HidWindow window;

        /// <summary>
        /// Checks the used protocol of the devices. 
        /// </summary>
        private readonly CommunicationProtocolMode communicationProtocolMode;

        /// <summary>
        /// The Handle returned when registering for device notifications.
        /// </summary>
        private IntPtr deviceNotificationHandle;

        /// <summary>
        /// Creates a manager with its own hidden window to receive device notifications.
        /// </summary>
        /// <param name="vid">The Vendor-ID of the Hid device.</param>
        /// <param name="pids">All the needed Product-Ids</param>
        /// <param name="protocolMode">The Protocol the devices are using</param>
        public HidDeviceManager(ushort vid, IEnumerable<ushort> pids, CommunicationProtocolMode protocolMode = CommunicationProtocolMode.Standard)
        {
            communicationProtocolMode = protocolMode;
            // Reading Handle creates the native window, whose handle is later the target of the
            // notification registration.
            window = new HidWindow();
            formHandle = window.Handle;
            window.OnWinProc += OnWndProcMessage;

            this.vid = vid;
            this.pids = new List<ushort>(pids);
            Hid.HidD_GetHidGuid(ref hidGuid);
        }

        /// <summary>
        /// This method allows to reuse a <see cref="IntPtr"/> Handle from a <see cref="Form"/>.<br/>
        /// Also <see cref="ILinkDevice"/> can be created with a known <see cref="String"/> <param name="hierarchyId"/>.
        /// </summary>
        /// <param name="formHandle">The <see cref="IntPtr"/> of the Windows <see cref="Form"/>.</param>
        /// <param name="vid">The Vendor-ID of the Hid device.</param>
        /// <param name="pids">All the needed Product-Ids</param>
        /// <param name="protocolMode">The Protocol the devices are using</param>
        public HidDeviceManager(IntPtr formHandle, ushort vid, IEnumerable<ushort> pids, CommunicationProtocolMode protocolMode = CommunicationProtocolMode.Standard)
        {
            communicationProtocolMode = protocolMode;
            // No window is created here, so window stays null. The owner of formHandle must
            // forward its WM_DEVICECHANGE messages to OnWndProcMessage, because nothing here
            // subscribes.
            this.formHandle = formHandle;
            this.vid = vid;
            this.pids = new List<ushort>(pids);
            Hid.HidD_GetHidGuid(ref hidGuid);
        }

        /// <summary>
        /// Returns a dictionary with the unique HierarchyId as the Key and a <see cref="ILinkDevice"/> as the Value.
        /// </summary>
        public Dictionary<string, ILinkDevice> ConnectedDevices
        {
            // This returns the live dictionary, not a copy. Changes made through it raise no
            // events.
            get { return connectedDevices; }
        }

        /// <summary>
        /// Start the device discovery. <br/>
        /// Do this once, when you are ready.
        /// </summary>
        public void Start()
        {
            // Registration comes before the enumeration, so a device plugged in between the two
            // steps is still reported. If it is seen twice, ConnectDevice skips the second one.
            deviceManagement.RegisterForDeviceNotifications(formHandle, hidGuid, ref deviceNotificationHandle);
            SearchUsbDevices();
        }

        /// <summary>
        /// Searches the device directly after start.
        /// </summary>
        private void SearchUsbDevices()
        {
            string[] devicePathName = new string[128];
            string[] deviceHierarchyId = new string[128];

            if (!DeviceManagement.FindDeviceFromGuid(hidGuid, ref devicePathName, ref deviceHierarchyId))
            {
                return;
            }
            int iDevice = 0;
            do
            {
                // The do-while assumes slot 0 is filled because FindDeviceFromGuid returned true.
                // The loop stops at the first null entry or after 128 entries, so a device beyond
                // slot 128 is never connected.
                ConnectDevice(devicePathName[iDevice], deviceHierarchyId[iDevice]);
                iDevice += 1;
            } while ((iDevice != devicePathName.Length) && (devicePathName[iDevice] != null));
        }

        /// <summary>
        /// Occurs if a windows decive notification, registerd with the given handle is received.
        /// </summary>
        /// <param name="m"></param>
        public void OnWndProcMessage(ref Message m)
        {
            // Every message other than WM_DEVICECHANGE is ignored.
            if (m.Msg != HidWindow.wmDevicechange) return;

            // ToInt64 compares WParam the same way in 32-bit and 64-bit processes.
            if (m.WParam.ToInt64() == ((long)DeviceManagement.DBT.DeviceArrival))
            {
                //get the device path name that windows assigns to the device.
                String devicePathName = deviceManagement.GetDevicePathName(m);
                if (devicePathName != string.Empty)
                {
                    Guid guid = new Guid();
                    Hid.HidD_GetHidGuid(ref guid);
                    string[] devicePathNames = new string[128];
                    string[] deviceHierarchyIds = new string[128];
                    // The return value is ignored. If the new path is not found,
                    // deviceHierarchyOut stays empty and the device is still connected with an
                    // empty hierarchy id.
                    DeviceManagement.FindDeviceFromGuid(guid, ref devicePathNames, ref deviceHierarchyIds);
                    string deviceHierarchyOut = string.Empty;

                    // as we dont now the hierarchy id on device connect, we need to search it manually
                    for (int i = 0; i < devicePathNames.Length; i++)
                    {
                        // Windows device paths are case-insensitive, and the notice path may differ
                        // in case from the enumerated path. Null slots never match a non-empty path.
                        if (string.Equals(devicePathNames[i], devicePathName, StringComparison.OrdinalIgnoreCase))
                        {
                            deviceHierarchyOut = deviceHierarchyIds[i];
                            break;
                        }
                        
                    }
                    ConnectDevice(devicePathName, deviceHierarchyOut);
                }
            }

            else if (m.WParam.ToInt64() == ((long)DeviceManagement.DBT.DeviceRemoveComplete))
            {
                String devicePathName = deviceManagement.GetDevicePathName(m);
                if (devicePathName != string.Empty)
                {
                    RemoveDevice(devicePathName);
                }
            }
        }

        /// <summary>
        /// Connects a device if not already connected.<br/>
        /// <remarks>
        /// <para>If a <see cref="HidDevice"/> with a matching VID and PID and a not taken HierarchyId is found.</para>
        /// <para>The <see cref="UsbDevice"/> is not implemented at the moment.</para>
        /// </remarks>
        /// </summary>
        /// <param name="devicePathName">The unique PathName of the Hid device.</param>
        /// <param name="hierarchyId"> The unique Hierarchy Id of the device.</param>
        private void ConnectDevice(string devicePathName, string hierarchyId)
        {
            // The dictionary is keyed by device path, not by hierarchy id. A second notice for the
            // same path is ignored.
            if (connectedDevices.ContainsKey(devicePathName)) return; // device already connected 
            var device = new HidDevice(devicePathName, vid, pids, communicationProtocolMode, hierarchyId);
            // HidDevice decides whether the VID and PID match. A device that does not match is not
            // stored, so it is checked again on every later arrival.
            if (!device.Connected) return; //device not connected

            connectedDevices.Add(devicePathName, device);
            // Both notifications are raised only after the dictionary holds the device, so
            // handlers see the new state.
            OnPropertyChanged("ConnectedDevices"); // inform afterr
            OnDeviceConnected(device);
        }

        /// <summary>
        /// Removes a disconnected <see cref="ILinkDevice"/>.
        /// </summary>
        /// <param name="devicePathName">The unique Path of the Hid/Usb Device.</param>
        private void RemoveDevice(string devicePathName)
        {

            // An unplug of a path that was never stored, such as a non-matching HID device, is
            // ignored.
            if (!connectedDevices.TryGetValue(devicePathName, out ILinkDevice linkDevice)) return;

            // The device is disconnected before it is removed and before the events, so
            // DeviceDisconnected subscribers always receive an already disconnected device.
            linkDevice.Disconnect();
            connectedDevices.Remove(devicePathName); // remove Link
            OnPropertyChanged("ConnectedDevices");
            OnDeviceDisconnected(linkDevice);

        }

        /// <summary>
        /// PropertyChanged-Invocator
        /// </summary>
        /// <param name="propertyName">The name of the changed property.</param>
        [NotifyPropertyChangedInvocator]
        private void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            // The local copy keeps the null check and the call on the same delegate if a handler
            // unsubscribes in between.
            handler?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }       

        /// <summary>
        /// Event that informs the subscribers, that a <see cref="ILinkDevice"/> is connected.
        /// </summary>
        public event EventHandler<EventArgsLinkConnectivity> DeviceConnected;

        /// <summary>
        /// Raises the event <see cref="DeviceConnected"/>
        /// </summary>
        /// <param name="linkDevice">The Device that is connected</param>
        private void OnDeviceConnected(HidDevice linkDevice)
        {
            DeviceConnected?.Invoke(this, new EventArgsLinkConnectivity(linkDevice));
        }

        /// <summary>
        /// Event that informs the subscribers, that a <see cref="ILinkDevice"/> is disconnected.
        /// </summary>
        public event EventHandler<EventArgsLinkConnectivity> DeviceDisconnected;

        /// <summary>
        /// Raises the event <see cref="DeviceDisconnected"/>
        /// </summary>
        /// <param name="linkDevice">The disconnected device</param>
        private void OnDeviceDisconnected(ILinkDevice linkDevice)
        {
            DeviceDisconnected?.Invoke(this, new EventArgsLinkConnectivity(linkDevice));
        }

        /// <summary>
        /// Event that can be subscribed to to get notified when a Property is changed.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// <inheritdoc/>
        /// </summary>
        public void Dispose()
        {
            // Notifications are stopped first so no arrival is handled during teardown. Dispose
            // before Start passes the initial zero handle.
            deviceManagement.StopReceivingDeviceNotifications(deviceNotificationHandle);
            if (window != null)
            {
                window.OnWinProc -= OnWndProcMessage;
                window.Close();
            }
            DisconnectDevices();
        }

        /// <summary>
        /// Iterate through Value of Dictionary and disconnects a device form HID
        /// </summary>
        private void DisconnectDevices()
        {
            // Devices stay in the dictionary and no DeviceDisconnected events are raised here.
            foreach (var pair in connectedDevices)
            {
                var linkDevice = pair.Value;
                linkDevice?.Disconnect();
            }
        }
    }
}
