// Stand-in for NI-VISA (NationalInstruments.Visa), which no registry serves. Its resources are
// the lines of the device list `devices.txt` in the working folder whose id is a VISA resource
// name (link, id, caption, tab-separated, as the rig simulator writes it); a session talks to
// the instrument over that line's serial link, one line out and one line back. Compiled into
// the program.
using System.IO.Ports;
using System.Text;
using System.Text.RegularExpressions;

namespace NationalInstruments.Visa
{
    internal class ResourceManager
    {
        static Dictionary<string, string> Resources() =>
            TestRig2.DeviceList.Read().Where(x => x.Id.Contains("::")).ToDictionary(x => x.Id, x => x.Link);

        /// <summary>
        /// VISA patterns: '?' is one character, '*' any run of characters.
        /// </summary>
        public IEnumerable<string> Find(string pattern)
        {
            var regex = new Regex("^" + Regex.Escape(pattern).Replace(@"\?", ".").Replace(@"\*", ".*") + "$", RegexOptions.IgnoreCase);
            return Resources().Keys.Where(x => regex.IsMatch(x)).ToList();
        }

        public MessageBasedSession Open(string resourceName) => new MessageBasedSession(Resources()[resourceName]);
    }

    internal class MessageBasedSession
    {
        public MessageBasedSession(string port) => RawIO = new SerialRawIO(port);

        public SerialRawIO RawIO { get; }
    }

    internal class SerialRawIO
    {
        /// <summary>
        /// One open link for each port, so sessions opened again share it.
        /// </summary>
        static readonly Dictionary<string, SerialPort> ports = new();
        readonly SerialPort port;

        public SerialRawIO(string portName)
        {
            if (!ports.TryGetValue(portName, out port) || !port.IsOpen)
            {
                port = new SerialPort(portName, 115200) { NewLine = "\n", ReadTimeout = 2000 };
                port.Open();
                ports[portName] = port;
            }
        }

        public void Write(string command)
        {
            port.DiscardInBuffer();
            port.Write(command + "\n");
        }

        public byte[] Read() => Encoding.ASCII.GetBytes(port.ReadLine() + "\n");
    }
}
