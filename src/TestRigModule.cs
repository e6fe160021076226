/*
 * Wraps one serial port to a test rig module and frames each request as opcode, length byte and
 * payload, with a CRC-16 appended by SendMessage. Init must run first: it asks for the module name
 * at 19200 baud, then retries at 460800, and disposes the port if neither answers. Replies are
 * gathered after a fixed delay and kept only if their checksum verifies. The Ack helpers then test
 * the reply's length and its third byte.
 */
using System.IO.Ports;
using System.Threading.Tasks;

namespace TestRig2
{
	internal class TestRigModule : IDisposable
	{
		SerialPort serialPort;
		Crc16Ccitt crc = new Crc16Ccitt(Crc16Ccitt.InitialCrcValue.NonZero2);
		public string PortName;
		public string ModuleName;

		public TestRigModule(string port)
		{
			PortName = port;
		}

		public async Task Init()
		{
			serialPort = new SerialPort(PortName, 19200, Parity.None, 8, StopBits.One);
			serialPort.Open();
			ModuleName = await GetStringAsync(0x00, 0x01);
			if (ModuleName == null)
			{
				serialPort.Close();
				await InitHS();
			}
			if (ModuleName == null)
				Dispose();
		}

		public async Task InitHS()
		{
			serialPort.BaudRate = 460800;
			serialPort.Open();
			ModuleName = await GetStringAsync(0x00, 0x01);
		}

		public async Task<byte[]> SendMessageWithResponseAsync(int OpCode, int Message)
		{
			return await SendMessageWithResponseAsync(new int[] { OpCode, 0x01, Message });
		}

		public async Task<byte[]> SendMessageWithResponseAsync(int OpCode, ICollection<int> message)
		{
			var msg = new List<int> { OpCode, message.Count };
			msg.AddRange(message);
			return await SendMessageWithResponseAsync(msg);
		}

		public async Task<byte[]> SendMessageWithResponseAsync(IEnumerable<int> message, int timeOut = 100)
		{
			SendMessage(message);
			// Nothing is parsed as framing: whatever arrived within timeOut milliseconds is taken
			// as the whole reply, so a module that answers later yields an empty array.
			await Task.Delay(timeOut);
			if (serialPort.BytesToRead > 0)
			{
				int size = serialPort.BytesToRead;
				byte[] responseArray = new byte[size];
				serialPort.Read(responseArray, 0, size);
				// The checksum over the reply including its own CRC bytes must come out as 0, or
				// the reply is dropped and an empty array returned.
				if (crc.ComputeChecksum(responseArray) == 0)
				{
					return responseArray;
				}
			}
			return Array.Empty<byte>();
		}

		public byte[] AddCRC(IEnumerable<int> message)
		{
			byte[] firstPart = message.Select(x => (byte)x).ToArray();
			return firstPart.Concat(crc.ComputeChecksumBytes(firstPart)).ToArray();
		}

		public int[] AddCRCInt(IEnumerable<int> message)
		{
			byte[] firstPart = message.Select(x => (byte)x).ToArray();
			return firstPart.Concat(crc.ComputeChecksumBytes(firstPart)).Select(x => (int)x).ToArray();
		}

		public void SendMessage(IEnumerable<int> message)
		{
			byte[] completeMessage = AddCRC(message);
			serialPort.BaseStream.Flush();
			// Stale input is discarded so the read that follows sees only the reply to this
			// message.
			serialPort.DiscardInBuffer();
			try
			{
				serialPort.Write(completeMessage, 0, completeMessage.Length);
			}
			catch (Exception ex)
			{
				throw ex;
			}
		}

		public async Task<bool> SendMessageWithAckAsync(int OpCode, ICollection<int> message, int timeOut = 100)
		{
			var msg = new List<int> { OpCode, message.Count };
			msg.AddRange(message);
			var result = await SendMessageWithResponseAsync(msg, timeOut);
			// An acknowledgement is exactly five bytes with 0x06 at index 2; anything else,
			// including an empty reply, gives false.
			if (result.Length == 5 &&  result[2] == 0x06)
				return true;
			return false;
		}
		public async Task<bool> SendMessageWithAckAsync(int OpCode, int message, int? extraData = null, int timeOut = 100)
		{
			int[] msg = new int[] { OpCode, 0x01, message };
			// With extraData the length byte becomes 2, e.g. (0x01, 2, 1) sends 0x01 0x02 0x02
			// 0x01 before the CRC.
			if (extraData != null)
				msg = new int[] { OpCode, 0x02, message, extraData.Value };
			var result = await SendMessageWithResponseAsync(msg, timeOut);
			if (result.Length == 5 && result[2] == 0x06)
				return true;
			return false;
		}

		public async Task<string?> GetStringAsync(int OpCode, int Message)
		{
			var result = await SendMessageWithResponseAsync(new int[] { OpCode, 0x01, Message}, 100);

			if (result.Length != 0)
			{
					// Byte 1 of the reply gives the character count, and the characters are read
					// from byte 2 on.
					return new string(result.Skip(2).Take(result[1]).Select(x => (char)x).ToArray());
			}
			return null;
		}

		public override string ToString()
		{
			return ModuleName; 
		}

		public bool IsConnected()
		{
			if (serialPort == null)
				return false;
			if (!serialPort.IsOpen)
				return false;
			if (!serialPort.BaseStream.CanRead)
				return false;
			return true;
		}
		public void Dispose()
		{
			if (serialPort == null)
				return;
			if (serialPort.IsOpen)
				serialPort.Close();
			// Clearing the field makes IsConnected return false, so RemoveDisconnected drops the
			// module.
			serialPort = null;
		}
	}

	public class NoAnswerException : Exception
	{
		public NoAnswerException(string usage) : base(usage)
		{
		}
	}
}
