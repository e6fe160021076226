/*
 * Drives an auxiliary supply and UART/ICSP routing module through one TestRigModule, either the
 * index-th "AUX&UART" entry in TRMManager.Modules or one passed in. Voltage switching returns the
 * module's acknowledgement as a bool. The embedded commands return the raw reply bytes.
 */
using System.Threading.Tasks;
using TestRig2;

namespace TestRig2
{
	internal class AuxUart
	{
		/// <summary>
		/// Values start at 1 and go out as the selector byte, so DC_12V is sent as 2.
		/// </summary>
		public enum AuxVoltages
		{
			DC_24V = 1,
			DC_12V,
			DC_5V,
			AC_230V,
		}

		TestRigModule _trm;
		public AuxUart(int index)
		{
			// FirstOrDefault after Skip(index) returns the index-th matching module; an index past
			// the end gives null.
			_trm = TRMManager.Modules.Where(x => x.ModuleName == "AUX&UART").Skip(index).FirstOrDefault();
			if (_trm == null)
				throw new Exception("Multi PSU: NO DEVICE FOUND");
		}

		public AuxUart(TestRigModule TRM)
		{
			if (!TRM.ModuleName.StartsWith("AUX&UART"))
				throw new Exception("Multi PSU: WRONG DEVICE FOUND");
			_trm = TRM;
		}

		public async Task<bool> SetAllOff()
		{	
			return await _trm.SendMessageWithAckAsync(0x01, 0x00);
		}

		/// <summary>
		/// Sends opcode 0x01 with length 2, the selector and 1; SetVoltageOFF sends 0 instead, e.g.
		/// DC_5V on becomes 0x01 0x02 0x03 0x01 before the CRC.
		/// </summary>
		public async Task<bool> SetVoltageON(AuxVoltages selected)
		{
			int value = (int)selected;
			return await _trm.SendMessageWithAckAsync(0x01, (value & 0xFF), 1);
		}	
		
		public async Task<bool> SetVoltageOFF(AuxVoltages selected)
		{
			int value = (int)selected;
			return await _trm.SendMessageWithAckAsync(0x01, (value & 0xFF), 0);
		}

		public async Task<byte[]> SendEmbeddedCommand(int OpCode, int Message)
		{
			return await SendEmbeddedCommand(new int[] { OpCode,0x01,Message });
		}

		/// <summary>
		/// An empty result means no reply arrived within the timeout or its checksum failed.
		/// </summary>
		public async Task<byte[]> SendEmbeddedCommand(ICollection<int> message)
		{
			int[] completeMessage = _trm.AddCRCInt(message);
			var msg = new List<int> { 0x02, completeMessage.Length + 2, 0, 50 };
			msg.AddRange(message);
			return await _trm.SendMessageWithResponseAsync(completeMessage);
		}

		public async Task<byte[]> SendDisableDataCommand()
		{
			return await SendEmbeddedCommand(0x01, 0x00);
		}

		public async Task<byte[]> SendEnableICSPCommand()
		{
			return await SendEmbeddedCommand(0x01, 0x01);
		}

		public async Task<byte[]> SendEnableUARTCommand()
		{
			return await SendEmbeddedCommand(0x01, 0x02);
		}
	}
}
