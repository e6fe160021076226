// Stand-in for the rig's devices (not part of the product): the T1000 calibrator and the Rigol
// DM3058E multimeter.
using System.Globalization;

namespace TestRig2.RigSimulator
{
    /// <summary>
    /// The T1000 calibrator: commands end with '\n', fields joined by '/' (Rn range, O value,
    /// Fn frequency, S0 on or S1 standby, I0/I2 ohms mode; T alone asks for its identity). Every
    /// answer ends with '*' and a status digit: 0 done, 1 refused (nothing changed). A command
    /// may leave the range out, so the last one is kept.
    /// </summary>
    internal sealed class T1000Calibrator : LineDevice
    {
        int range = 3;
        double value;
        double frequency;
        bool on;

        /// <summary>
        /// The ohms mode last sent (0 passive, 2 simulated).
        /// </summary>
        public int OhmsMode { get; private set; }

        /// <summary>
        /// What the value sent is multiplied by on each range (T1000.GetRangeMultiplier); 0 for a
        /// range the calibrator doesn't have.
        /// </summary>
        static double Multiplier(int range) => range switch
        {
            1 or 12 => 1000,
            >= 2 and <= 5 or >= 13 and <= 16 => 1,
            6 or 17 => 1000000,
            >= 7 and <= 9 or >= 18 and <= 20 => 1000,
            10 or 11 or 21 or 22 => 1,
            26 or 27 => 1,
            >= 28 and <= 30 => 0.001,
            31 => 0.000001,
            _ => 0,
        };

        public bool IsVolts => range is >= 1 and <= 5 or >= 12 and <= 16;

        public bool IsAmps => range is >= 6 and <= 11 or >= 17 and <= 22;

        public bool IsAc => range is >= 12 and <= 22;

        /// <summary>
        /// The output in volts, amps or ohms: value sent / range multiplier while on, else 0.
        /// </summary>
        public double Output => on ? value / Multiplier(range) : 0;

        /// <summary>
        /// The output frequency: the last one sent while on with an AC range, else 0.
        /// </summary>
        public double Frequency => on && IsAc ? frequency : 0;

        protected override string? Answer(string line)
        {
            if (line == "T")
            {
                // Firmware, hardware version, model, date and time, each on a line of its own.
                string now = DateTime.Now.ToString("yyyy-MM-dd\r\nHH:mm:ss", CultureInfo.InvariantCulture);
                return $"2.05\r\nB\r\n1000\r\n{now}\r\n*0";
            }
            var (newRange, newValue, newFrequency, newOn, newMode) = (range, value, frequency, on, OhmsMode);
            foreach (string field in line.Split('/'))
            {
                string argument = field.Length > 1 ? field.Substring(1) : "";
                bool ok;
                switch (field.FirstOrDefault())
                {
                    case 'R':
                        ok = int.TryParse(argument, NumberStyles.None, CultureInfo.InvariantCulture, out newRange)
                            && Multiplier(newRange) != 0;
                        break;
                    case 'O':
                        ok = double.TryParse(argument, NumberStyles.Float, CultureInfo.InvariantCulture, out newValue);
                        break;
                    case 'F':
                        ok = double.TryParse(argument, NumberStyles.Float, CultureInfo.InvariantCulture, out newFrequency)
                            && newFrequency >= 0;
                        break;
                    case 'S':
                        ok = argument is "0" or "1";
                        newOn = argument == "0";
                        break;
                    case 'I':
                        ok = argument is "0" or "2";
                        newMode = ok ? argument[0] - '0' : newMode;
                        break;
                    default:
                        ok = false;
                        break;
                }
                // A field it doesn't know refuses the whole command.
                if (!ok)
                    return "*1";
            }
            (range, value, frequency, on, OhmsMode) = (newRange, newValue, newFrequency, newOn, newMode);
            return "*0";
        }
    }

    /// <summary>
    /// The Rigol DM3058E: one SCPI line in, one line back for a query (the reading in the
    /// invariant culture, '\n' terminated). Keywords match in long or short form, any case.
    /// </summary>
    internal sealed class RigolDm3058e : LineDevice
    {
        readonly Pcv20Module module;
        readonly T1000Calibrator calibrator;
        readonly bool onCalibrator;

        /// <param name="onCalibrator">
        /// Wired to the calibrator itself (--dmm-on-calibrator) instead of the box output.
        /// </param>
        public RigolDm3058e(Pcv20Module module, T1000Calibrator calibrator, bool onCalibrator)
        {
            this.module = module;
            this.calibrator = calibrator;
            this.onCalibrator = onCalibrator;
        }

        protected override string? Answer(string line)
        {
            if (!line.EndsWith("?"))
                return null;
            if (line.Equals("*IDN?", StringComparison.OrdinalIgnoreCase))
                return "Rigol Technologies,DM3058E,DM3R202701488,01.01.00.01.11.00\n";
            string[] nodes = line.TrimStart(':').TrimEnd('?').Split(':');
            double reading = 0;
            if (nodes.Length >= 2 && Is(nodes[0], "MEASure"))
            {
                bool ac = nodes.Length >= 3 && Is(nodes[2], "AC");
                if (Is(nodes[1], "VOLTage"))
                    reading = onCalibrator ? FromCalibrator(calibrator.IsVolts, ac) : ac ? 0 : module.OutputVolts;
                else if (Is(nodes[1], "CURRent"))
                    reading = onCalibrator ? FromCalibrator(calibrator.IsAmps, ac) : ac ? 0 : module.OutputAmps;
                else if (Is(nodes[1], "FREQuency"))
                    reading = module.PulseOutputHz;
            }
            return reading.ToString("R", CultureInfo.InvariantCulture) + "\n";
        }

        /// <summary>
        /// The calibrator's output when the meter's function (kind, AC or DC) fits it, else 0.
        /// </summary>
        double FromCalibrator(bool kindFits, bool ac) => kindFits && calibrator.IsAc == ac ? calibrator.Output : 0;

        /// <summary>
        /// A SCPI keyword matches in its long form or its short form (the capitals).
        /// </summary>
        static bool Is(string node, string keyword) =>
            node.Equals(keyword, StringComparison.OrdinalIgnoreCase)
            || node.Equals(new string(keyword.TakeWhile(char.IsUpper).ToArray()), StringComparison.OrdinalIgnoreCase);
    }
}
