/*
 * Turns a metadata tree into device descriptions for display. The root's direct children are
 * devices, and the one keyed BaseUnit (ignoring case) is the base unit. CreateDeviceInfo reads a
 * device node's direct children by exact, case-sensitive key for serial number, firmware, app and
 * calibration text, and keeps the pressure and temperature child nodes whole. BaseUnit, Sensors
 * and GetSensorDeviceInfo each pick device nodes from the root, pass them through
 * CreateDeviceInfo, and return null for a null root.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace X2View.Domain.Session
{

    /// <summary>
    /// Display fields for one device; a field stays null when its child node is absent.
    /// </summary>
    public class DeviceInfo
    {
        public string Name { get; set; }
        public string SerialNumber { get; set; }
        public string Firmware { get; set; }
        public string Software { get; set; }
        public Metadata Pressure { get; set; }
        public Metadata Temperature { get; set; }

        public string CalibrationDate { get; set; }

    }

    public class X2MetaDataParser
    {
        private const string x2SerialNumber = "SerialNumber";
        private const string x2FwVersion = "FWVersion";
        private const string x2App = "App";
        public const string X2PressureKey = "Pressure";
        public const string X2TemperatureKey = "Temperature";
        public const string X2NotesKey = "Notes";
        public const string X2CalibrationDate = "Calibration";

        public static DeviceInfo BaseUnit(Metadata metadata)
        {
            if (metadata == null)
            {
                return null;
            }
            // Null keys are skipped, and only the first child whose key equals BaseUnit ignoring
            // case is used.
            var baseunitMetadata = metadata.Data.FirstOrDefault(m => m.Key != null && (m.Key.ToLower() == "BaseUnit".ToLower()));

            if (baseunitMetadata != null)
            {
                return CreateDeviceInfo(baseunitMetadata);
            }
            return null;
        }

        public static List<DeviceInfo> Sensors(Metadata metadata)
        {
            if (metadata == null)
            {
                return null;
            }
            // Every child not keyed BaseUnit becomes a sensor, including children with a null key.
            // An empty child list yields an empty list, not null.
            return metadata.Data.Where(item => !IsBaseUnitKey(item.Key)).Select(CreateDeviceInfo).ToList();
        }

        private static bool IsBaseUnitKey(string key)
        {
            if (key == null)
            {
                return false;
            }
            return key.Equals("BaseUnit", StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Parse the meta data to show device information in the user interface
        /// </summary>
        /// <param name="deviceNode"></param>
        /// <returns></returns>
        private static DeviceInfo CreateDeviceInfo(Metadata deviceNode)
        {
            // Each lookup takes the first child with that exact key, so later duplicates are
            // ignored.
            var deviceInfo = new DeviceInfo{ Name = deviceNode.Name };

            var metadataNode = deviceNode.Data.FirstOrDefault(m => m.Key == x2SerialNumber);
            if (metadataNode != null)
            {
                deviceInfo.SerialNumber = metadataNode.Text;
            }
            
            metadataNode = deviceNode.Data.FirstOrDefault(m => m.Key==x2FwVersion);
            if (metadataNode != null)
            {
                deviceInfo.Firmware = metadataNode.Text;
            }

            metadataNode = deviceNode.Data.FirstOrDefault(m => m.Key == x2App);
            if (metadataNode != null)
            {
                deviceInfo.Software = metadataNode.Text;
            }

            metadataNode = deviceNode.Data.FirstOrDefault(m => m.Key == X2CalibrationDate);
            if (metadataNode != null)
            {
                // The calibration text is prefixed with the device name: name "Sensor" and text
                // "calibrated" give "Sensor calibrated".
                deviceInfo.CalibrationDate = String.Format("{0} {1}",deviceInfo.Name, metadataNode.Text);
            }

            deviceInfo.Pressure = deviceNode.Data.FirstOrDefault(m => m.Key == X2PressureKey);
            deviceInfo.Temperature = deviceNode.Data.FirstOrDefault(m => m.Key == X2TemperatureKey);
            return deviceInfo;
        }

        public static DeviceInfo GetSensorDeviceInfo(string deviceKey, Metadata metadata)
        {
            if (deviceKey == null)
            {
                return null;
            }
            if (metadata != null)
            {
                // Exact, case-sensitive key match. Only the first matching device is parsed, and
                // null is returned when none matches.
                return metadata.Data.Where(item => item.Key == deviceKey).Select(CreateDeviceInfo).FirstOrDefault();
            }
            return null;
        }
    }
}
