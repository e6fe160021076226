namespace TestRig2
{
	/// <summary>
	/// CRC-16/CCITT (polynomial 0x1021, most significant bit first, no final XOR). The checksum
	/// bytes go high byte first, so a frame followed by its own checksum checks to 0.
	/// </summary>
	internal class Crc16Ccitt
	{
		public enum InitialCrcValue { Zeros, NonZero1 = 0xFFFF, NonZero2 = 0x1D0F }

		const ushort poly = 0x1021;
		readonly ushort[] table = new ushort[256];
		readonly ushort initialValue;

		public Crc16Ccitt(InitialCrcValue initialValue)
		{
			this.initialValue = (ushort)initialValue;
			for (int i = 0; i < table.Length; i++)
			{
				ushort value = (ushort)(i << 8);
				for (int bit = 0; bit < 8; bit++)
					value = (ushort)((value & 0x8000) != 0 ? (value << 1) ^ poly : value << 1);
				table[i] = value;
			}
		}

		public ushort ComputeChecksum(byte[] bytes)
		{
			ushort crc = initialValue;
			foreach (byte b in bytes)
				crc = (ushort)((crc << 8) ^ table[(crc >> 8) ^ b]);
			return crc;
		}

		public byte[] ComputeChecksumBytes(byte[] bytes)
		{
			ushort crc = ComputeChecksum(bytes);
			return new byte[] { (byte)(crc >> 8), (byte)(crc & 0xFF) };
		}
	}
}
