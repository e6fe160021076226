/*
 * Holds one set of input, output and conversion settings that can be stored as JSON, with each
 * enum property written as its name. The main constructor derives BasicInput from the input type
 * and copies the other values. The parameterless constructor gives a current input of 0.004 to
 * 0.02, the same output range and clamping on.
 */
using System.Text.Json.Serialization;

namespace TestRig2
{
	public class UserSettings
	{
		[JsonConverter(typeof(JsonStringEnumConverter))]
		public InputSignalType Input { get; set; }
		[JsonConverter(typeof(JsonStringEnumConverter))]
		public BasicSignalType BasicInput { get; set; }
		[JsonConverter(typeof(JsonStringEnumConverter))]
		public BasicSignalType Output { get; set; }
		[JsonConverter(typeof(JsonStringEnumConverter))]
		public ConversionSpeed ConversionSpeed { get; set; }
		[JsonConverter(typeof(JsonStringEnumConverter))]
		public ConversionType ConversionType { get; set; }
		[JsonConverter(typeof(JsonStringEnumConverter))]
		public PulseType PulseType { get; set; }

		public decimal InputHigh { get; set; }
		public decimal InputLow { get; set; }
		/// <summary>
		/// The span is absolute, so swapped limits give the same value; the defaults give 0.02 -
		/// 0.004 = 0.016.
		/// </summary>
		public decimal InputDelta { get => Math.Abs(InputHigh - InputLow); }
		public decimal OutputHigh { get; set; }
		public decimal OutputLow { get; set; }
		public decimal OutputDelta { get => Math.Abs(OutputHigh - OutputLow); }
		public bool ClampOutput { get; set; }
		public decimal PulseWidth { get; set; }


		/// <summary>
		/// PulseType and PulseWidth are not set here and keep their default values.
		/// </summary>
		public UserSettings(InputSignalType input, BasicSignalType output, ConversionSpeed conversionSpeed,
			ConversionType conversionType, decimal inputHigh, decimal inputLow,
			decimal outputHigh, decimal outputLow, bool clampOutput)
		{
			BasicSignalType type;
			Input = input;
			// The three voltage inputs map to Voltage and the three current inputs to Current; any
			// other value throws before any later field is assigned.
			switch (input)
			{
				case InputSignalType.HighVoltage:
				case InputSignalType.MediumVoltage:
				case InputSignalType.LowVoltage:
					type = BasicSignalType.Voltage;
					break;

				case InputSignalType.LowCurrent:
				case InputSignalType.MediumCurrent:
				case InputSignalType.HighCurrent:
					type = BasicSignalType.Current;
					break;
				default:
					throw new System.Runtime.CompilerServices.SwitchExpressionException(input);
			}

			BasicInput = type;

			Output = output;
			ConversionSpeed = conversionSpeed;
			ConversionType = conversionType;
			InputHigh = inputHigh;
			InputLow = inputLow;
			OutputHigh = outputHigh;
			OutputLow = outputLow;
			ClampOutput = clampOutput;
		}

		public UserSettings() :
		this(InputSignalType.MediumCurrent, BasicSignalType.Current, ConversionSpeed.Standard,
			ConversionType.DC, 0.02M, 0.004M, 0.02M, 0.004M, true)
		{ }
	}
}
