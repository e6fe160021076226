/*
 * Loads firmware into an ICSP module's SRAM and starts PIC programming from it. Data goes out in
 * 32-value chunks, each read back and compared before the SRAM address advances by 0x20, and the
 * public adress field carries that address between chunks. WriteIndex records where a section lies
 * in SRAM and in PIC address space, and ProgramPIC or ProgramSection then starts programming.
 */
using System.Threading.Tasks;
using TestRig2;
using TestRig2.BaseModules;

namespace TestRig2
{
	internal class PicProgrammer
	{
		TestRigModule _trm;
		public int adress;
		public PicProgrammer(int index)
		{
			_trm = TRMManager.Modules.Where(x => x.ModuleName == "ICSP").Skip(index).FirstOrDefault();
			if (_trm == null)
				throw new Exception("PicProgrammer: NO DEVICE FOUND");
		}

		public PicProgrammer(TestRigModule TRM)
		{
			if (!TRM.ModuleName.StartsWith("ICSP"))
				throw new Exception("PicProgrammer: WRONG DEVICE FOUND");
			_trm = TRM;
		}
		
		public async Task<bool> WriteCodeBlock(IList<int> data, int offset, int index)
		{
			bool ok = true;
			// Each section index owns a 0x10000-sized SRAM window, so index 2 starts at 0x20000.
			adress = index * 0x10000;
			if (!await WriteIndex(index, adress, offset, offset + data.Count))
				return false;
			foreach (var chunk in data.ToList().AsChunks(32))
			{
				ok = await WriteSRAM(adress, chunk);
				var read = await ReadSRAM(adress, chunk.Count);
				if (!read.SequenceEqual(chunk))
					ok = false;
				// A read-back shorter than 32 values marks the final partial chunk, so the loop
				// stops after it.
				if (ok == false || read.Count != 32)
				{
					break;
				}
				adress = adress + 0x20;
			}
			if (ok == false)
				return false;
			return true ;
		}

		public async Task<bool> ProgramSRAM(IList<int> data, int offset, int index)
		{
			bool ok = true;
			adress = offset;
			foreach (var chunk in data.ToList().AsChunks(32))
			{
				ok = await WriteSRAM(adress, chunk);
				var read = await ReadSRAM(adress, chunk.Count);
				if (!read.SequenceEqual(chunk))
					ok = false;
				if (ok == false || read.Count != 32)
				{
					break;
				}
				adress = adress + 0x20;
			}
			if (ok == false)
				return false;
			return true;
		}
		public async Task<bool> ClearSRAM()
		{
			return await _trm.SendMessageWithAckAsync(0x01, 0x09);
		}

		public async Task<bool> WriteSRAM(int adress, ICollection<int> data)
		{
			var header = new List<int>();
			header.Add(0x02);
			header.Add((adress >> 16) & 0xFF);
			header.Add((adress >> 8) & 0xFF);
			header.Add(adress & 0xFF);
			// A chunk made only of 0xFFFF values is not sent and reports success.
			if(data.Any(x => x != ushort.MaxValue))
				return await _trm.SendMessageWithAckAsync(0x01, header.Concat(data).ToList());
			return true;
		}

		public async Task<List<int>> ReadSRAM(int adress, int amount)
		{
			var header = new List<int>();
			header.Add(0x03);
			header.Add((adress >> 16) & 0xFF);
			header.Add((adress >> 8) & 0xFF);
			header.Add(adress & 0xFF);
			// amount counts values while the module takes a word count, so 32 becomes 16.
			header.Add(amount / 2);  //32 bytes = 16 words;
			var response = await _trm.SendMessageWithResponseAsync(0x01, header);
			// The first two reply bytes are skipped as opcode and length, and the next amount
			// bytes are returned as ints.
			return response.Skip(2).Take(amount).Select(x => (int)x).ToList();
		}

		/// <summary>
		/// The payload is 0x05, index, a 24-bit SRAM address and 16-bit first and last PIC
		/// addresses, all big-endian; WriteCodeBlock passes offset and offset plus data count, e.g.
		/// 0x100 and 0x140 for 64 values.
		/// </summary>
		public async Task<bool> WriteIndex(int index, int SRAMAdress, int startPIC, int lastPIC)
		{
			var header = new List<int>();
			header.Add(0x05);
			header.Add(index);
			header.Add((SRAMAdress >> 16) & 0xFF);
			header.Add((SRAMAdress >> 8) & 0xFF);
			header.Add(SRAMAdress & 0xFF);
			header.Add((startPIC >> 8) & 0xFF);
			header.Add(startPIC & 0xFF);
			header.Add((lastPIC >> 8) & 0xFF);
			header.Add(lastPIC & 0xFF);
			return await _trm.SendMessageWithAckAsync(0x01, header);
		}

		public async Task<bool> ProgramPIC(int deviceID)
		{
			var header = new List<int>();
			header.Add(0x00);
			header.Add(0x00);
			header.Add((deviceID >> 8) & 0xFF);
			header.Add(deviceID & 0xFF);
			return await _trm.SendMessageWithAckAsync(0x03, header);
		}

		public async Task<bool> ProgramSection(int deviceID, int index)
		{
			var header = new List<int>();
			header.Add(0x01);
			header.Add(0x00);
			header.Add((deviceID >> 8) & 0xFF);
			header.Add(deviceID & 0xFF);
			header.Add(index);
			var msg = new List<int> { 0x02, header.Count };
			msg.AddRange(header);
			// Waits 10 seconds, and any non-empty reply, which has already passed the CRC check,
			// counts as success.
			byte[] result = await _trm.SendMessageWithResponseAsync(msg, 10000);
			if (result.Any())
				return true;
			return false;

		}
	}
}
