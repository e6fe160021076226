using System.Management;
using System.Text.RegularExpressions;

namespace TestRig2
{
    /// <summary>
    /// Serial port searcher
    /// </summary>
    class SerialPortSearcher
    {
        /// <summary>
        /// Serial port info
        /// </summary>
        public struct SerialPortInfo
        {
            /// <summary>
            /// Device ID
            /// </summary>
            public string name;

            /// <summary>
            /// Vendor ID
            /// </summary>
            public string vid;

            /// <summary>
            /// PID
            /// </summary>
            public string pid;

            /// <summary>
            /// Description
            /// </summary>
            public string description;

            /// <summary>
            /// port name
            /// </summary>
            public string port;
        }

        /// <summary>
        /// These capture four hex digits case-insensitively. Example: "VID_1234&amp;PID_ABCD" gives
        /// vid "1234" and pid "ABCD", case kept as found.
        /// </summary>
        const string vidPattern = @"VID_([0-9A-F]{4})";

        const string pidPattern = @"PID_([0-9A-F]{4})";

        private static ConnectionOptions PrepareOptions()
        {
            ConnectionOptions options = new ConnectionOptions();
            // WMI calls run under the caller's identity.
            options.Impersonation = ImpersonationLevel.Impersonate;
            options.Authentication = AuthenticationLevel.Default;
            options.EnablePrivileges = true;
            return options;
        }

        /// <summary>
        /// Connects a ManagementScope using the well known 'CIMV2'
        /// </summary>
        private static ManagementScope PrepareScope(string machineName, ConnectionOptions options, string path)
        {
            var s = new ManagementScope();
            // This builds a path such as \\MACHINE\root\CIMV2.
            s.Path = new ManagementPath(@"\\" + machineName + path);
            s.Options = options;
            // Connect throws ManagementException if WMI cannot be reached.
            s.Connect();
            return s;
        }

        /// <summary>
        /// Gets all USB, COM ports
        /// </summary>
        /// <returns>SerialPortInfo list </returns>
        public static List<SerialPortInfo> GetPnPSerialPorts()
        {
            // Prepare management scope and query
            ConnectionOptions options = PrepareOptions();
            ManagementScope scope = PrepareScope(Environment.MachineName, options, "\\root\\CIMV2");
            // Only devices with no configuration error are listed.
            ObjectQuery query = new ObjectQuery("SELECT * FROM Win32_PnPEntity WHERE ConfigManagerErrorCode = 0");
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);

            // Perform the search and convert the results to a list.
            using (searcher)
            {
                // Get and format device info
                // Note: Tuple<> would be more efficient as this type, but would
                // make using this function far more syntax heavy.
                var devices = searcher.Get().Cast<ManagementObject>().ToList();
                // Only captions containing "(COM" are kept, which covers USB serial adapters
                // listed as PnP devices.
                return devices.Where(p => (p["Caption"]?.ToString().Contains("(COM") ?? false))
                .Select(p =>
                {
                    SerialPortInfo info = new SerialPortInfo();
                    var caption = p.GetPropertyValue("Caption").ToString();
                    // Takes everything from "(COM" and strips the brackets. Example: "USB Serial
                    // Port (COM5)" gives "COM5".
                    info.port = caption.Substring(caption.IndexOf("(COM")).Replace("(", "").Replace(")", "");
                    info.name = p.GetPropertyValue("DeviceID").ToString();
                    // vid briefly holds the whole PNPDeviceID. Without a match it stays that full
                    // string, and pid stays null.
                    info.vid = p.GetPropertyValue("PNPDeviceID").ToString();
                    info.description = p.GetPropertyValue("Caption").ToString();

                    var vidMatch = Regex.Match(info.vid, vidPattern, RegexOptions.IgnoreCase);
                    var pidMatch = Regex.Match(info.vid, pidPattern, RegexOptions.IgnoreCase);

                    if (vidMatch.Success) info.vid = vidMatch.Groups[1].Value;
                    if (pidMatch.Success) info.pid = pidMatch.Groups[1].Value;
                    return info;
                }).ToList();
            }
        }

        /// <summary>
        /// Gets all hardware, COM ports
        /// </summary>
        /// <returns>SerialPortInfo list </returns>
        public static List<SerialPortInfo> GetHardwareSerialPorts()
        {
            // This uses the local default WMI scope. The port field is never set here, so it stays
            // null.
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM WIN32_SerialPort"))
            {
                // Get and format device info
                // Note: Tuple<> would be more efficient as this type, but would
                // make using this function far more syntax heavy.
                var devices = searcher.Get().Cast<ManagementBaseObject>().ToList();
                return devices.Select(p =>
                {
                    SerialPortInfo info = new SerialPortInfo();
                    info.name = p.GetPropertyValue("DeviceID").ToString();
                    info.vid = p.GetPropertyValue("PNPDeviceID").ToString();
                    info.description = p.GetPropertyValue("Caption").ToString();

                    var vidMatch = Regex.Match(info.vid, vidPattern, RegexOptions.IgnoreCase);
                    var pidMatch = Regex.Match(info.vid, pidPattern, RegexOptions.IgnoreCase);

                    if (vidMatch.Success) info.vid = vidMatch.Groups[1].Value;
                    if (pidMatch.Success) info.pid = pidMatch.Groups[1].Value;
                    return info;
                }).ToList();
            }
        }
    }
}
