using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using DialogResult = System.Windows.Forms.DialogResult;
using MessageBox = System.Windows.Forms.MessageBox;
using Environment = System.Environment;

namespace X2View.Domain.Utilities
{
    /// <summary>
    /// All log writes go through lockObject so that threads writing at the same time don't mix up
    /// the file.
    /// </summary>
    public static class X2VLogger
    {
        private static readonly string logFilename = Path.Combine(FileIO.FileIO.GetUserStoragePath(), "x2vewvr.log");
        private static readonly object lockObject = new object();
        /// <summary>
        /// Once the file grows past this many bytes, the next write trims it.
        /// </summary>
        private const long maxLogFileSize = 2000000; //2MB
        /// <summary>
        /// Cached after the first collection because WMI queries are slow.
        /// </summary>
        private static SystemInfo systemInfo;
        /// <summary>
        /// Only one log window is kept; a second OpenLogFile call brings the existing one to the
        /// front.
        /// </summary>
        private static Form errorLog;
        private sealed class SystemInfo
        {
            internal string HardwareString { get; private set; }
            internal string SoftwareString { get; private set; }
            internal SystemInfo(String hw, String sw)
            {
                HardwareString = hw;
                SoftwareString = sw;
            }
        }

        /// <summary>
        /// To check if a logfile exists
        /// </summary>
        /// <returns>True if the logfile exists, false otherwise</returns>
        public static bool LogfileExists
        {
            get { return File.Exists(logFilename); }
        }

        public static void Log(string message)
        {
            Log(message, null);
        }

        /// <summary>
        /// Returns at once; the write happens on a background thread, so entries can be lost if the
        /// process ends first and may land out of call order.
        /// </summary>
        public static void Log(string message, Exception ex)
        {
            var backgroundThread = new Thread(delegate()
            {
                lock (lockObject)
                {
                    try
                    {
                        // Called on every write so that a missing file gets a header and an oversized
                        // file is trimmed before the entry is added.
                        InitializeLogFile();
                        var sb = GetLogTextStringBuilder();
                        sb.AppendLine(message + Environment.NewLine);

                        if (ex != null)
                           sb.AppendLine(ex + Environment.NewLine);

                        sb.AppendLine(Environment.NewLine + Environment.NewLine); //For readablity between Logs
                        File.AppendAllText(logFilename, sb.ToString());
                    }
                    catch (IOException)
                    {
                        // A file that cannot be written now (e.g. held open elsewhere) loses this
                        // entry; an exception here would end the whole program.
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }
                }
            });
            // A background thread does not keep the process alive after the main thread exits.
            backgroundThread.IsBackground = true; //So the thread does not keep the application alive.
            backgroundThread.Start();
        }

        /// <summary>
        /// Opens up a logfile. That is: If a logfile does not exist
        /// this will create a new one.
        /// </summary>
        public static void OpenLogFile()
        {
            if (!File.Exists(logFilename))
            {
                // File.Create returns an open stream, and it is closed at once so the file can be
                // read below.
                File.Create(logFilename).Close();
            }

            // If window is already opened, put it in focus
            if (errorLog != null)
            {
                // Because it touches a form, this is only valid on the UI thread that created the
                // window.
                errorLog.Activate();
                return;
            }

            // Construct the form
            errorLog = new Form
            {
                Width = 600,
                Height = 400,
                MinimumSize = new Size(600, 400),
                ShowIcon = false,
                Text = "X2 View log file",
                Name = "Error Log"
            };

            //Release the reference when the form closes
            errorLog.Closing += delegate { errorLog = null; };

            // Construct a rich textbox
            var rtfLogBox = new RichTextBox
            {
                Dock = DockStyle.Fill,
                ReadOnly = true
            };

            errorLog.Controls.Add(rtfLogBox);

            // Read logfile content from file
            rtfLogBox.Text = File.ReadAllText(logFilename);

            // The text is a snapshot taken at open time and does not refresh when new entries are
            // written.
            errorLog.Show();
        }

        /// <summary>
        /// Writes the header with system info when the file is new or has just been trimmed, so the
        /// hardware details follow each trim.
        /// </summary>
        public static void InitializeLogFile()
        {
            // The header is skipped when the file already exists with content (an empty one comes
            // from OpenLogFile) and was not trimmed, which also covers the case where trimming failed.
            if (File.Exists(logFilename) && new FileInfo(logFilename).Length > 0 && !TrunkateIfNeeded())
                return;

            var sb = new StringBuilder("SelvoDor X2 View Error Log | Initialized: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine(Environment.NewLine);
            sb.AppendLine("=============================================================================================");
            sb.AppendLine("=============================================================================================");
            sb.AppendLine(Environment.NewLine);
            AddSystemInfo(sb);
            sb.AppendLine(Environment.NewLine);
            sb.AppendLine("=============================================================================================");
            sb.AppendLine("=============================================================================================");
            sb.AppendLine(Environment.NewLine + Environment.NewLine);
            File.AppendAllText(logFilename, sb.ToString());
        }

        /// <summary>
        /// Returns true only when the file was rewritten; an unreadable or small file returns
        /// false.
        /// </summary>
        private static bool TrunkateIfNeeded()
        {
            try
            {
                //Trunkate old log if it is too large
                var old = new FileInfo(logFilename);
                if (old.Length <= maxLogFileSize)
                    return false;
                // Reads the whole file as text, so its length is measured in characters rather
                // than bytes.
                var logText = File.ReadAllText(logFilename);
                //Remove the excess plus a quarter of the maximum size, cut at the next line break
                var lastknownNewLine = logText.IndexOf('\n', (int) (maxLogFileSize/4 + (logText.Length - maxLogFileSize)));
                // CreateText overwrites the file, so the kept text must already be in memory
                // before this line.
                var sw = File.CreateText(logFilename);
                sw.Write("==== Lines above truncated at " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " =====" + Environment.NewLine);
                sw.Write(logText.Substring(lastknownNewLine + 1));
                sw.Close();
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        private static void AddSystemInfo(StringBuilder stringBuilder)
        {
            // Not thread-safe by itself; it is only reached under lockObject through Log.
            if (systemInfo == null)
                systemInfo = new SystemInfo(GetHardwareString(), GetSoftwareString());

            stringBuilder.AppendLine("Hardware " + Environment.NewLine + systemInfo.HardwareString + Environment.NewLine);
            stringBuilder.AppendLine("Software " + Environment.NewLine + systemInfo.SoftwareString + Environment.NewLine);
        }

        private static StringBuilder GetLogTextStringBuilder()
        {
            return new StringBuilder(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " (X2 View Version: " + GetX2ViewVersion() + ")" + Environment.NewLine +
                "=============================================================================================" + Environment.NewLine);
        }

        private static string GetHardwareString()
        {
            var sb = new StringBuilder();
            sb.AppendLine("CPU: " + GetCPUInfo());
            sb.AppendLine("BIOS: " + GetBiosInfo());
            sb.AppendLine("DISK: " + GetDiskInfo());
            sb.AppendLine("Graphics: " + GetGraphicsInfo());
            sb.AppendLine("Network: " + GetNetworkInfo());
            return sb.ToString();
        }

        private static string GetSoftwareString()
        {
            var os = Environment.OSVersion;
            var sb = new StringBuilder();
            sb.AppendLine("OS Name: " + GetSystemIdentifier("Win32_OperatingSystem", "Caption"));
            sb.AppendLine("OS Version: " + os.Version);
            sb.AppendLine("OS SP: " + os.ServicePack);
            return sb.ToString();
        }

        /// <summary>
        /// Get CPU Name and ID number.
        /// </summary>
        private static string GetCPUInfo()
        {
            return GetSystemIdentifier("Win32_Processor", "Name") + " (Processor ID: " +
                GetSystemIdentifier("Win32_Processor", "ProcessorId") + ")";
        }

        private static string GetBiosInfo()
        {
            return GetSystemIdentifier("Win32_BIOS", "Manufacturer") + " " + GetSystemIdentifier("Win32_BIOS", "SMBIOSBIOSVersion") + " " +
                GetSystemIdentifier("Win32_BIOS", "IdentificationCode") + " " + GetSystemIdentifier("Win32_BIOS", "SerialNumber") + " " +
                GetSystemIdentifier("Win32_BIOS", "ReleaseDate") + " " + GetSystemIdentifier("Win32_BIOS", "Version");
        }

        private static string GetDiskInfo()
        {
            return GetSystemIdentifier("Win32_DiskDrive", "Model") + " " + GetSystemIdentifier("Win32_DiskDrive", "Manufacturer") + " " +
                GetSystemIdentifier("Win32_DiskDrive", "Signature") + " " + GetSystemIdentifier("Win32_DiskDrive", "TotalHeads");
        }

        private static string GetGraphicsInfo()
        {
            return GetSystemIdentifier("Win32_VideoController", "Name") + " " + GetSystemIdentifier("Win32_VideoController", "DriverVersion");
        }

        private static string GetNetworkInfo()
        {
            return GetSystemIdentifier("Win32_NetworkAdapter", "Name") + " - (MAC: " + GetSystemIdentifier("Win32_NetworkAdapterConfiguration", "MACAddress", "IPEnabled") + ")";
        }

        /// <summary>
        /// Uses a WMI class and property to look up a system identifier.  Any exceptions (eg. if the class or property is unavailable) result in "".
        /// </summary>
        /// <param name="wmiClass">The WMI class from which we retrive the property value.</param>
        /// <param name="wmiProperty">The WMI propert, whose value we retrieve.</param>
        private static string GetSystemIdentifier(string wmiClass, string wmiProperty)
        {
            // Only the first instance that has a non-null value is used; on multi-device systems
            // the others are ignored.
            string result = string.Empty;
            foreach (ManagementObject managementObject in GetInstances(wmiClass))
            {
                // Keeps going after a read that threw, so the next instance gets a try.
                if (result != string.Empty)
                    continue;
                try
                {
                    if (managementObject[wmiProperty] != null)
                        result = managementObject[wmiProperty].ToString();
                    // Stops after the first instance that did not throw, even when its value was
                    // null.
                    break;
                }
                catch (Exception)
                {
                }
            }
            return result;
        }

        //MACAddress only (?) has a "good" property setting. IPEnabled with a value == True is what we are interested in here.
        private static string GetSystemIdentifier(string wmiClass, string wmiProperty, string wmiMustBeTrue)
        {
            string result = string.Empty;
            foreach (ManagementObject managementObject in GetInstances(wmiClass))
            {
                // Skips instances whose flag property is not "True"; a null flag throws here,
                // outside the try block.
                if (managementObject[wmiMustBeTrue].ToString() != "True" ||
                    result != string.Empty)
                    continue;
                try
                {
                    if (managementObject[wmiProperty] != null)
                        result = managementObject[wmiProperty].ToString();
                    break;
                }
                catch (Exception)
                {}
            }
            return result;
        }

        /// <summary>
        /// The instances of a WMI class; none when the class cannot be queried (WMI unavailable or
        /// no such class).
        /// </summary>
        private static List<ManagementObject> GetInstances(string wmiClass)
        {
            try
            {
                return new ManagementClass(wmiClass).GetInstances().Cast<ManagementObject>().ToList();
            }
            catch (Exception)
            {
                return new List<ManagementObject>();
            }
        }

        /// <summary>
        /// Returns an empty string if the entry assembly is unknown, for example when hosted by
        /// unmanaged code.
        /// </summary>
        private static string GetX2ViewVersion()
        {
            try
            {
                var location = Assembly.GetEntryAssembly().Location;
                var version = FileVersionInfo.GetVersionInfo(location);
                return version.ProductVersion;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
    }
}
