// Stand-in for WMI (System.Management), which Mono only has as a stub that throws
// NotImplementedException. It answers the two queries SerialPortSearcher makes,
// Win32_PnPEntity and Win32_SerialPort, from the device list `devices.txt` in the working
// folder (one line a device: link, device id, caption, tab-separated, as the rig simulator
// writes it). With no list there are no devices. Compiled into the program.
using System.Collections;
using System.Text.RegularExpressions;

namespace System.Management
{
    internal enum ImpersonationLevel { Default, Anonymous, Identify, Impersonate, Delegate }

    internal enum AuthenticationLevel { Default, None, Connect, Call, Packet, PacketIntegrity, PacketPrivacy, Unchanged }

    internal class ConnectionOptions
    {
        public ImpersonationLevel Impersonation { get; set; }
        public AuthenticationLevel Authentication { get; set; }
        public bool EnablePrivileges { get; set; }
    }

    internal class ManagementPath
    {
        public ManagementPath(string path) => Path = path;
        public string Path { get; }
    }

    internal class ManagementScope
    {
        public ManagementPath? Path { get; set; }
        public ConnectionOptions? Options { get; set; }
        public void Connect() { }
    }

    internal class ObjectQuery
    {
        public ObjectQuery(string queryString) => QueryString = queryString;
        public string QueryString { get; }
    }

    internal class ManagementBaseObject
    {
        readonly Dictionary<string, object> properties;

        public ManagementBaseObject(Dictionary<string, object> properties) => this.properties = properties;

        public object? this[string propertyName] => GetPropertyValue(propertyName);

        public object? GetPropertyValue(string propertyName) =>
            properties.TryGetValue(propertyName, out var value) ? value : null;
    }

    internal class ManagementObject : ManagementBaseObject
    {
        public ManagementObject(Dictionary<string, object> properties) : base(properties) { }
    }

    internal class ManagementObjectCollection : IEnumerable
    {
        readonly List<ManagementObject> objects;
        public ManagementObjectCollection(List<ManagementObject> objects) => this.objects = objects;
        public IEnumerator GetEnumerator() => objects.GetEnumerator();
    }

    internal class ManagementObjectSearcher : IDisposable
    {
        readonly ObjectQuery query;

        public ManagementObjectSearcher(string queryString) : this(new ManagementScope(), new ObjectQuery(queryString)) { }

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query) => this.query = query;

        /// <summary>
        /// "SELECT * FROM class [WHERE property = value]": Win32_PnPEntity gives every listed
        /// device, Win32_SerialPort those that have a COM port, with the port as DeviceID.
        /// </summary>
        public ManagementObjectCollection Get()
        {
            var match = Regex.Match(query.QueryString, @"FROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s*=\s*'?([^']*?)'?\s*)?$", RegexOptions.IgnoreCase);
            string wmiClass = match.Groups[1].Value;
            var objects = new List<ManagementObject>();
            foreach (var (link, deviceId, caption) in TestRig2.DeviceList.Read())
            {
                var properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
                {
                    ["Caption"] = caption,
                    ["DeviceID"] = deviceId,
                    ["PNPDeviceID"] = deviceId,
                    ["ConfigManagerErrorCode"] = 0u,
                };
                if (wmiClass.Equals("Win32_SerialPort", StringComparison.OrdinalIgnoreCase))
                {
                    if (!caption.Contains("(" + link + ")"))
                        continue;
                    properties["DeviceID"] = link;
                }
                else if (!wmiClass.Equals("Win32_PnPEntity", StringComparison.OrdinalIgnoreCase))
                    continue;
                if (match.Groups[2].Success && properties.TryGetValue(match.Groups[2].Value, out var value)
                    && value.ToString() != match.Groups[3].Value)
                    continue;
                objects.Add(new ManagementObject(properties));
            }
            return new ManagementObjectCollection(objects);
        }

        public void Dispose() { }
    }
}
