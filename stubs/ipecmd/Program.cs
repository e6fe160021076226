// Stand-in for MPLAB IPE's command line, ipecmd.exe (not part of the product): MplabICD starts it
// to flash the PCV20's firmware.
using System.Globalization;

namespace TestRig2.Ipecmd
{
    /// <summary>
    /// Takes ipecmd's arguments as MplabICD sends them (-P part, -T tool, -M, -F"hex file"),
    /// checks that a part and a tool are named and that the file is valid Intel HEX, and then
    /// reports success with exit code 0. Anything wrong gives a message and exit code 1.
    /// </summary>
    internal static class Program
    {
        static int Main(string[] args)
        {
            string? part = Option(args, "-P");
            string? tool = Option(args, "-T");
            string? file = Option(args, "-F");
            int dataBytes = 0;
            string? error =
                string.IsNullOrEmpty(part) ? "No part given (-P<part>)" :
                string.IsNullOrEmpty(tool) ? "No tool given (-T<tool>)" :
                string.IsNullOrEmpty(file) ? "No hex file given (-F<file>)" :
                !File.Exists(file) ? $"Hex file not found: {file}" :
                null;
            if (error == null && CheckIntelHex(File.ReadAllLines(file!), out dataBytes) is string hexError)
                error = $"{file}: {hexError}";
            if (error != null)
            {
                Console.WriteLine($"ipecmd stand-in: {error}");
                Console.WriteLine("Operation Failed");
                return 1;
            }
            Console.WriteLine($"ipecmd stand-in: {dataBytes} data bytes of {Path.GetFileName(file)} "
                + $"for {part} through {tool}");
            Console.WriteLine("Program Succeeded.");
            return 0;
        }

        /// <summary>
        /// The value of the first argument that starts with name (any case), with quotes removed.
        /// </summary>
        static string? Option(string[] args, string name) =>
            args.FirstOrDefault(x => x.StartsWith(name, StringComparison.OrdinalIgnoreCase))
                ?.Substring(name.Length).Trim('"');

        /// <summary>
        /// Null when the lines are valid Intel HEX: every record ':' and hex digits, its byte
        /// count, type and length agreeing, its checksum right, and an end-of-file record last
        /// (blank lines aside). Else what is wrong, with the line number.
        /// </summary>
        static string? CheckIntelHex(string[] lines, out int dataBytes)
        {
            dataBytes = 0;
            bool ended = false;
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if (line.Length == 0)
                    continue;
                string where = $"line {i + 1}";
                if (ended)
                    return $"{where}: record after the end-of-file record";
                if (line[0] != ':' || line.Length % 2 == 0 || line.Length < 11)
                    return $"{where}: not an Intel HEX record";
                var bytes = new byte[(line.Length - 1) / 2];
                for (int b = 0; b < bytes.Length; b++)
                {
                    string digits = line.Substring(1 + 2 * b, 2);
                    if (!byte.TryParse(digits, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out bytes[b]))
                        return $"{where}: not hexadecimal";
                }
                int count = bytes[0], type = bytes[3];
                if (bytes.Length != count + 5)
                    return $"{where}: byte count {count} does not fit the record's length";
                if (bytes.Sum(x => x) % 256 != 0)
                    return $"{where}: checksum error";
                int? expected = type switch { 0 => null, 1 => 0, 2 or 4 => 2, 3 or 5 => 4, _ => -1 };
                if (expected == -1)
                    return $"{where}: unknown record type {type:X2}";
                if (expected != null && count != expected)
                    return $"{where}: record type {type:X2} with {count} data bytes";
                if (type == 0)
                    dataBytes += count;
                ended = type == 1;
            }
            return ended ? null : "no end-of-file record";
        }
    }
}
