// Stand-in for the rig's devices (not part of the product): the PCV20 module under test.
using static System.BitConverter;

namespace TestRig2.RigSimulator
{
    /// <summary>
    /// A PCV20 with firmware 1.20: its input reads the calibrator through the selected range, its
    /// output DAC follows the basic settings (or the override, from the override command to the
    /// next basic settings, and in calibration mode), and its
    /// calibration registers start uncalibrated and keep what is written for the simulator's life.
    /// </summary>
    internal sealed class Pcv20Module : FrameModule
    {
        const byte PulseInput = 0x02;
        const byte CalibrationMode = 0x10;
        const int InputPulsePair = 8;

        /// <summary>
        /// Nominal gain and offset of the raw reading per input range, in InputSignalType order
        /// (LowVoltage, MediumVoltage, HighVoltage, LowCurrent, MediumCurrent, HighCurrent): the
        /// pairs of Calibrate.CheckIfWithinSpec.
        /// </summary>
        static readonly double[] gain = { 18201.072, 770.2043, 18.96872, 3772721.5, 56334.56, 2265.611 };
        static readonly double[] offset = { 38.494, 76.501, 76.1026, 265.486, 134.489, 446.117 };

        /// <summary>
        /// Calibration register pair of each input range (PCV20Constants.CaldataRegister / 2).
        /// </summary>
        static readonly int[] inputPair = { 2, 1, 0, 5, 4, 3 };

        readonly T1000Calibrator calibrator;

        /// <summary>
        /// Ten slope and intercept pairs, numbered as PCV20Constants.CaldataRegister / 2.
        /// </summary>
        readonly float[][] calibration = Enumerable.Range(0, 10).Select(_ => new float[] { 1, 0 }).ToArray();

        byte settings;
        float scale = 1, scaleOffset;
        float clampMin = ushort.MinValue, clampMax = ushort.MaxValue;
        ushort dacOverride;
        bool overriding;
        int range;
        ushort[] adc = { 0, 0, 0 };
        ushort[] gate = { 0, 0 };
        byte[] settingsText = Array.Empty<byte>();

        /// <summary>
        /// The pulse width last sent (0.5 steps or thousandths, by the command that sent it).
        /// </summary>
        public uint PulseWidth { get; private set; }

        public Pcv20Module(T1000Calibrator calibrator)
        {
            this.calibrator = calibrator;
        }

        /// <summary>
        /// The input on the selected range: the calibrator's output when its kind (volts or amps)
        /// fits the range, else 0. The box's routing is taken as right.
        /// </summary>
        double Input => (range < 3 ? calibrator.IsVolts : calibrator.IsAmps) ? calibrator.Output : 0;

        double RawReading => gain[range] * Input + offset[range];

        double MeasuredFrequency => 1.0096010 * calibrator.Frequency;

        /// <summary>
        /// What the transfer function takes: the raw reading less its range's stored intercept
        /// (firmware 1.20 removes the offset itself), or for pulse input the measured frequency
        /// less the InputPulse intercept.
        /// </summary>
        double Value => (settings & PulseInput) != 0
            ? MeasuredFrequency - calibration[InputPulsePair][1]
            : RawReading - calibration[inputPair[range]][1];

        /// <summary>
        /// The DAC code: the override while overriding or in calibration mode, else scale × value
        /// + offset clamped.
        /// </summary>
        public double Code => overriding || (settings & CalibrationMode) != 0
            ? dacOverride
            : Math.Max(clampMin, Math.Min(clampMax, scale * Value + scaleOffset));

        public double OutputVolts => 10.331945 - 0.00031482827 * Code;

        public double OutputAmps => 0.0000366619 + 0.00000031803407 * Code;

        public double PulseOutputHz => scale * Value + scaleOffset;

        protected override byte[]? Answer(byte opcode, byte[] p)
        {
            switch (opcode, p.Length > 0 ? p[0] : -1, p.Length)
            {
                case (0, 0, 1):
                    return Ack;
                case (0, 1, 1):
                    return Text("PCV20");
                case (0, 2, 1):
                    return Text("1.20");
                case (1, 0, 1):
                    return Bytes((float)RawReading);
                case (1, 1, 1):
                    return Bytes((float)MeasuredFrequency);
                case (1, 3, 3):
                    (dacOverride, overriding) = (ToUInt16(p, 1), true);
                    return Ack;
                case (1, 4, 1):
                case (1, 5, 1):
                    // Reset and save: every setting is kept anyway.
                    return Ack;
                case (2, int r, 1) when r < 20 && r % 2 == 0:
                    return Bytes(calibration[r / 2]);
                case (2, int r, 9) when r < 20 && r % 2 == 1:
                    calibration[r / 2] = new[] { ToSingle(p, 1), ToSingle(p, 5) };
                    return Ack;
                case (3, 0, 10):
                    (settings, scale, scaleOffset, overriding) = (p[1], ToSingle(p, 2), ToSingle(p, 6), false);
                    return Ack;
                case (3, 1, 1):
                    return new[] { settings }.Concat(Bytes(scale, scaleOffset)).ToArray();
                case (3, 2, 7):
                    adc = new[] { ToUInt16(p, 1), ToUInt16(p, 3), ToUInt16(p, 5) };
                    return Ack;
                case (3, 3, 1):
                    return Bytes(adc);
                case (3, 4, 5):
                    SetClamp(ToUInt16(p, 1), ToUInt16(p, 3));
                    return Ack;
                case (3, 11, 9):
                    SetClamp(ToSingle(p, 1), ToSingle(p, 5));
                    return Ack;
                case (3, 6, 3):
                    PulseWidth = ToUInt16(p, 1);
                    return Ack;
                case (3, 8, 5):
                    PulseWidth = ToUInt32(p, 1);
                    return Ack;
                case (3, 12, 2) when p[1] < 6:
                    range = p[1];
                    return Ack;
                case (3, 14, 5):
                    gate = new[] { ToUInt16(p, 1), ToUInt16(p, 3) };
                    return Ack;
                case (3, 15, 1):
                    return Bytes(gate);
                case (4, 0, _):
                    settingsText = p.Skip(1).ToArray();
                    return Ack;
                case (4, 1, 1):
                    return settingsText;
                default:
                    return null;
            }
        }

        /// <summary>
        /// The larger bound comes first on the wire; either order is taken.
        /// </summary>
        void SetClamp(float first, float second) =>
            (clampMax, clampMin) = (Math.Max(first, second), Math.Min(first, second));
    }
}
