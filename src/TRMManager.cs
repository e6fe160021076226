/*
 * Keeps the shared list of connected modules. Initialize first drops disconnected modules, then
 * scans serial ports for the listed USB vendor and product IDs. It adds each new port whose module
 * answers with a name.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TestRig2
{
	internal static class TRMManager
	{
		public static List<TestRigModule> Modules = new();
		public static List<SerialPortSearcher.SerialPortInfo> USBComport;

		public static async Task Initialize()
		{
			RemoveDisconnected();
			USBComport = SerialPortSearcher.GetPnPSerialPorts();
			var customDevices = USBComport.Where
				(x => (x.vid is "0403" or "10C4"
				|| x.vid is "2341")
				&& x.pid is  "6015" or "EA60" or "8053"
				).ToList();
			foreach (var pinfo in customDevices.Where(x => Modules.Any(y => y.PortName == x.port) == false))
			{
				var trm = new TestRigModule(pinfo.port);
				await trm.Init();
				if (trm.ModuleName != null)
					Modules.Add(trm);
			}
		}

		public static void RemoveDisconnected()
		{
			// ToList takes a snapshot so Modules can be changed while the lost entries are
			// disposed and removed.
			var lostModules = Modules.Where(x => x.IsConnected() == false).ToList();
			lostModules.ForEach(x => x.Dispose());
			lostModules.ForEach(x => Modules.Remove(x));
		}

		public static void Dispose()
		{
			Modules.ForEach(x => x.Dispose());
			Modules.Clear();
		}
	}
}
