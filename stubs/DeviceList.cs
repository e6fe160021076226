// Part of the stand-ins for WMI and NI-VISA (Wmi.cs, Visa.cs): the rig's device list
// `devices.txt` in the working folder, one line a device: link, device id, caption,
// tab-separated, as the rig simulator writes it. With no list there are no devices. Compiled
// into the program.
using System.IO;

namespace TestRig2
{
    internal static class DeviceList
    {
        const string fileName = "devices.txt";

        public static IEnumerable<(string Link, string Id, string Caption)> Read() =>
            (File.Exists(fileName) ? File.ReadAllLines(fileName) : new string[0])
            .Select(x => x.Split('\t')).Where(x => x.Length == 3).Select(x => (x[0], x[1], x[2]));
    }
}
