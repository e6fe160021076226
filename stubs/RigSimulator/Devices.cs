// Stand-in for the rig's devices (not part of the product): the protocols and the simple modules.
using System.Text;

namespace TestRig2.RigSimulator
{
    /// <summary>
    /// One device on its own pseudo-terminal: takes the bytes that came in, gives back the bytes
    /// to send (often none). Calls are made under <see cref="Sync"/>, so devices that read each
    /// other's state (calibrator, module, multimeter) see it whole.
    /// </summary>
    internal abstract class Device
    {
        public static readonly object Sync = new object();

        public abstract byte[] Receive(byte[] data, int count);
    }

    /// <summary>
    /// A rig module speaking TestRigModule frames: opcode, length, payload, then the
    /// Crc16Ccitt(NonZero2) of those bytes high byte first, so a whole frame checks to 0.
    /// Answers go back the same way with the request's opcode, written at once.
    /// </summary>
    internal abstract class FrameModule : Device
    {
        protected static readonly byte[] Ack = { 0x06 };
        static readonly Crc16Ccitt crc = new Crc16Ccitt(Crc16Ccitt.InitialCrcValue.NonZero2);
        readonly List<byte> buffer = new List<byte>();

        /// <summary>
        /// Gives the answer's payload, or null for a frame the module doesn't know (no answer).
        /// </summary>
        protected abstract byte[]? Answer(byte opcode, byte[] payload);

        /// <summary>
        /// Bytes gather until a whole frame with a good CRC is there, at whatever offset it starts
        /// (so stray bytes ahead of it do no harm). Bytes after a valid frame are dropped:
        /// AuxUart.SendEmbeddedCommand sends a second CRC behind its frame.
        /// </summary>
        public override byte[] Receive(byte[] data, int count)
        {
            buffer.AddRange(data.Take(count));
            for (int start = 0; start + 4 <= buffer.Count; start++)
            {
                int length = buffer[start + 1] + 4;
                if (start + length > buffer.Count)
                    continue;
                byte[] frame = buffer.GetRange(start, length).ToArray();
                if (crc.ComputeChecksum(frame) != 0)
                    continue;
                buffer.Clear();
                byte[]? answer = Answer(frame[0], frame.Skip(2).Take(frame[1]).ToArray());
                return answer == null ? Array.Empty<byte>() : Frame(frame[0], answer);
            }
            // Nothing valid: keep no more than the longest frame's worth of bytes.
            if (buffer.Count > 1024)
                buffer.RemoveRange(0, buffer.Count - 259);
            return Array.Empty<byte>();
        }

        static byte[] Frame(byte opcode, byte[] payload)
        {
            byte[] body = new[] { opcode, (byte)payload.Length }.Concat(payload).ToArray();
            return body.Concat(crc.ComputeChecksumBytes(body)).ToArray();
        }

        protected static byte[] Text(string text) => Encoding.ASCII.GetBytes(text);

        protected static byte[] Bytes(params float[] values) => values.SelectMany(BitConverter.GetBytes).ToArray();

        protected static byte[] Bytes(params ushort[] values) => values.SelectMany(BitConverter.GetBytes).ToArray();
    }

    /// <summary>
    /// A module that only stores its settings and acknowledges them (PCV20-BOX, Multi PSU,
    /// AUX&amp;UART): <c>accepts</c> tells which opcode and payload it knows.
    /// </summary>
    internal sealed class AckModule : FrameModule
    {
        readonly string name;
        readonly Func<byte, byte[], bool> accepts;

        /// <summary>
        /// The last payload taken for each opcode.
        /// </summary>
        public Dictionary<byte, byte[]> Settings { get; } = new Dictionary<byte, byte[]>();

        public AckModule(string name, Func<byte, byte[], bool> accepts)
        {
            this.name = name;
            this.accepts = accepts;
        }

        protected override byte[]? Answer(byte opcode, byte[] payload)
        {
            if (opcode == 0 && payload.SequenceEqual(new byte[] { 1 }))
                return Text(name);
            if (payload.Length == 0 || !accepts(opcode, payload))
                return null;
            Settings[opcode] = payload;
            return Ack;
        }
    }

    /// <summary>
    /// The ICSP programmer: 4 × 64 KiB of SRAM that PicProgrammer fills, reads back, indexes and
    /// then has programmed.
    /// </summary>
    internal sealed class IcspModule : FrameModule
    {
        readonly byte[] sram = Enumerable.Repeat((byte)0xFF, 4 * 0x10000).ToArray();

        protected override byte[]? Answer(byte opcode, byte[] p)
        {
            int address = p.Length >= 4 ? (p[1] << 16) | (p[2] << 8) | p[3] : 0;
            switch (opcode, p.Length > 0 ? p[0] : -1, p.Length)
            {
                case (0, 1, 1):
                    return Text("ICSP");
                case (1, 9, 1):
                    // Clear: back to erased.
                    for (int i = 0; i < sram.Length; i++)
                        sram[i] = 0xFF;
                    return Ack;
                case (1, 2, >= 4) when address + p.Length - 4 <= sram.Length:
                    Array.Copy(p, 4, sram, address, p.Length - 4);
                    return Ack;
                case (1, 3, 5) when address + p[4] * 2 <= sram.Length && p[4] * 2 <= 255:
                    return sram.Skip(address).Take(p[4] * 2).ToArray();
                case (1, 5, 9) when p[1] < 4:
                    // Index: section, SRAM address, first and last PIC address. Only acknowledged.
                    return Ack;
                case (3, 0, 4) when p[1] == 0:
                    // Program the device (id in p[2..3]).
                    return Ack;
                case (2, 1, 5) when p[1] == 0 && p[4] < 4:
                    // Program one section (device id, index).
                    return Ack;
                default:
                    return null;
            }
        }
    }

    /// <summary>
    /// An instrument speaking text lines: each line ending with '\n' (a '\r' before it is
    /// ignored) gets the answer <see cref="Answer"/> gives, if any.
    /// </summary>
    internal abstract class LineDevice : Device
    {
        readonly StringBuilder line = new StringBuilder();

        protected abstract string? Answer(string line);

        public override byte[] Receive(byte[] data, int count)
        {
            var output = new StringBuilder();
            for (int i = 0; i < count; i++)
            {
                if (data[i] != '\n')
                {
                    line.Append((char)data[i]);
                    continue;
                }
                string text = line.ToString().Trim();
                line.Clear();
                if (text.Length > 0)
                    output.Append(Answer(text));
            }
            return Encoding.ASCII.GetBytes(output.ToString());
        }
    }
}
