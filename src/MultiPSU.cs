/*
 * Drives a multi-output power supply module through one TestRigModule, switching all outputs off
 * or selecting one AC or DC voltage with an acknowledged command.
 */
using System.Threading.Tasks;
using TestRig2;

namespace TestRig2
{
	internal class MultiPSU
	{

		public enum PSUVoltages
		{
			AC_12V = 1, AC_24V, AC_48V, AC_115V, AC_230V, AC_400V, 
			DC_3_3V= 257, DC_5V, DC_9V, DC_12V, DC_15V, DC_24V, DC_48V, 
		}
		
		readonly TestRigModule _trm;

		public MultiPSU(int index)
		{
			_trm = TRMManager.Modules.Where(x => x.ModuleName == "Multi PSU").Skip(index).FirstOrDefault();
			if (_trm == null)
				throw new Exception("Multi PSU: NO DEVICE FOUND");
		}

		public MultiPSU(TestRigModule TRM)
		{
			if (!TRM.ModuleName.StartsWith("Multi PSU"))
				throw new Exception("Multi PSU: WRONG DEVICE FOUND");
			_trm = TRM;
		}

		public async Task<bool> SetAllOff()
		{
			return await _trm.SendMessageWithAckAsync(0x01, 0x00);
		}

		/// <summary>
		/// The high byte is added to the opcode and the low byte is the selector, so DC_5V (258)
		/// goes out as opcode 0x02 with value 0x02, while AC_230V (5) stays opcode 0x01 with value
		/// 5.
		/// </summary>
		public async Task<bool> SetVoltage(PSUVoltages selected)
		{
			int value = (int)selected;
			return await _trm.SendMessageWithAckAsync(0x01 + (value >> 8), (value & 0xFF));
		}
	}
}
