/*
 * Turns user signal settings into device-specific values: input range choices, calibration slot
 * lookups, integer lists that start with a leading code followed by BitConverter bytes, a
 * semicolon-separated settings string, and the slope/offset that maps input to output. Most
 * builders take a nullable firmware version and switch layouts at 1.10 or 1.20, and a null version
 * falls to different sides depending on how each method compares it. The range chosen by
 * GetPCV20Input feeds Caldata and CaldataRegister to find its calibration entry. A small
 * Windows-only class at the end plays success and failure sounds.
 */
using TestRig2.LinearAlgebra;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;

namespace TestRig2;

/// <summary>
/// Thrown by GetPCV20Input when a voltage or current maximum exceeds every range for its
/// conversion, or when the conversion is neither RMS nor DC.
/// </summary>
internal class OutOfRangeException() : Exception
{

}

internal class PCV20Constants
{
    /// <summary>
    /// The result is the code 12 followed by the numeric input range, or an empty list below 1.20.
    /// A null version compares false, so it also gets [12, input].
    /// </summary>
    public static List<int> GetInputSignalSettings(InputSignalType input, decimal? version)
    {
        if (version < 1.20m)
        {
            return [];
        }
        var retValue = new List<int>(1)
        {
            12,
            (int)input
        };
        return retValue;
    }

    /// <summary>
    /// Pulse is tested first, so a pulse signal maps to InputPulse whatever its input range. Any
    /// other combination maps by input range alone, and an unlisted value throws
    /// SwitchExpressionException.
    /// </summary>
    public static CalibrationData ToCalibrationType(BasicSignalType basicSignal, InputSignalType inputSignal)
    {
        return (basicSignal, inputSignal) switch
        {
            (BasicSignalType.Pulse, _) => CalibrationData.InputPulse,
            (_, InputSignalType.HighVoltage) => CalibrationData.InputHighVoltage,
            (_, InputSignalType.MediumVoltage) => CalibrationData.InputMediumVoltage,
            (_, InputSignalType.LowVoltage) => CalibrationData.InputLowVoltage,
            (_, InputSignalType.HighCurrent) => CalibrationData.InputHighCurrent,
            (_, InputSignalType.MediumCurrent) => CalibrationData.InputMediumCurrent,
            (_, InputSignalType.LowCurrent) => CalibrationData.InputLowCurrent,
        };
    }

    /// <summary>
    /// Arms are tested in order, so the first threshold the maximum does not exceed wins. For
    /// example, 20 V RMS fails &lt;= 0.8 and matches &lt;= 27, giving MediumVoltage. Current limits
    /// are in amps (5.8m / 1000 is 0.0058 A), and a negative maximum lands in the lowest range.
    /// Voltage or current with the Calibration conversion matches no threshold arm and throws
    /// OutOfRangeException.
    /// </summary>
    public static InputSignalType GetPCV20Input(BasicSignalType type, ConversionType typeFreq, decimal maxValue)
    {
        return (type, typeFreq, maxValue) switch
        {
            (BasicSignalType.Voltage, ConversionType.RMS, <= 0.8m) => InputSignalType.LowVoltage,
            (BasicSignalType.Voltage, ConversionType.RMS, <= 27) => InputSignalType.MediumVoltage,
            (BasicSignalType.Voltage, ConversionType.RMS, <= 1000) => InputSignalType.HighVoltage,

            (BasicSignalType.Voltage, ConversionType.DC, <= 1.1m) => InputSignalType.LowVoltage,
            (BasicSignalType.Voltage, ConversionType.DC, <= 38) => InputSignalType.MediumVoltage,
            (BasicSignalType.Voltage, ConversionType.DC, <= 1500) => InputSignalType.HighVoltage,

            (BasicSignalType.Current, ConversionType.RMS, <= 5.8m / 1000) => InputSignalType.LowCurrent,
            (BasicSignalType.Current, ConversionType.RMS, <= 207m / 1000) => InputSignalType.MediumCurrent,
            (BasicSignalType.Current, ConversionType.RMS, <= 10) => InputSignalType.HighCurrent,

            (BasicSignalType.Current, ConversionType.DC, <= 8m / 1000) => InputSignalType.LowCurrent,
            (BasicSignalType.Current, ConversionType.DC, <= 292m / 1000) => InputSignalType.MediumCurrent,
            (BasicSignalType.Current, ConversionType.DC, <= 10) => InputSignalType.HighCurrent,

            (BasicSignalType.Pulse, _, _) => throw new NotImplementedException("Not implemented pulse input this function"),
            (BasicSignalType.Voltage or BasicSignalType.Current, _, _) => throw new OutOfRangeException()
        };
    }
    /// <summary>
    /// The upper limit depends on the signal: Current uses 10 for any conversion, and Voltage with
    /// Calibration shares the DC limit of 1500. The sign of the input is dropped before clamping,
    /// so a Voltage/RMS value of -1200 becomes 1200 and then 1000. Voltage with any other
    /// conversion throws SwitchExpressionException.
    /// </summary>
    public static decimal GetMaxInputValues(BasicSignalType type, ConversionType typeFreq, decimal value)
    {
        var maxValue = (type, typeFreq) switch
        {
            (BasicSignalType.Voltage, ConversionType.RMS) => 1000,
            (BasicSignalType.Voltage, ConversionType.DC) or (BasicSignalType.Voltage, ConversionType.Calibration) => 1500,
            (BasicSignalType.Current, _) => 10,
            (BasicSignalType.Pulse, _) => 10000
        };
        value = decimal.Clamp(decimal.Abs(value), decimal.Zero, maxValue);
        return decimal.IsPositive(value) ? value : -value;
    }

    /// <summary>
    /// Returns a fixed pair for each conversion speed, and an unlisted speed throws.
    /// </summary>
    public static (int, int) GetGateSettings(UserSettings settings)
        => settings.ConversionSpeed switch
        {
            ConversionSpeed.Standard => (300, 3000),
            ConversionSpeed.Fast => (100, 1000),
            ConversionSpeed.Ultra => (10, 100),
        };
    /// <summary>
    /// The result is the code 2 followed by three ushort values as two bytes each, seven entries in
    /// all. For example, DC, Standard and version 1.20 give (1024, 1000, 10), which become [2, 0,
    /// 4, 232, 3, 10, 0] on little-endian hardware.
    /// </summary>
    public static List<int> GetConvSettings(UserSettings settings, decimal? version)
    {
        var retValue= new List<int>(1) { 2 };
        // A null version satisfies neither < 1.20m nor >= 1.20m, so it throws
        // SwitchExpressionException. At 1.20 or above, the Calibration conversion type has no arm
        // and throws as well.
        var (first, second, third)
        = (settings.ConversionType, settings.ConversionSpeed, version) switch
        {
            (_, ConversionSpeed.Standard, < 1.20m) => (50, 1000, 10),
            (_, ConversionSpeed.Fast, < 1.20m) => (10, 1000, 0),
            (_, ConversionSpeed.Ultra, < 1.20m) => (1, 100, 0),

            (ConversionType.DC, ConversionSpeed.Standard, >= 1.20m) => (1024, 1000, 10),
            (ConversionType.DC, ConversionSpeed.Fast, >= 1.20m) => (256, 1000, 0),
            (ConversionType.DC, ConversionSpeed.Ultra, >= 1.20m) => (32, 100, 0),

            (ConversionType.RMS, ConversionSpeed.Standard, >= 1.20m) => (128, 1000, 10),
            (ConversionType.RMS, ConversionSpeed.Fast, >= 1.20m) => (128, 1000, 0),
            (ConversionType.RMS, ConversionSpeed.Ultra, >= 1.20m) => (32, 100, 0),
        };

        retValue.AddRange(BitConverter.GetBytes((ushort)first).Select(x => (int)x));
        retValue.AddRange(BitConverter.GetBytes((ushort)second).Select(x => (int)x));
        retValue.AddRange(BitConverter.GetBytes((ushort)third).Select(x => (int)x));
        return retValue;
    }

    internal static string InputPinText(InputSignalType type)
        => type switch
        {
            InputSignalType.LowVoltage => "5",
            InputSignalType.MediumVoltage => "6",
            InputSignalType.HighVoltage => "8",
            InputSignalType.LowCurrent => "4",
            InputSignalType.MediumCurrent => "3",
            InputSignalType.HighCurrent => "2",
        };

    internal static string OutputPinText(BasicSignalType type)
        => type switch
        {
            BasicSignalType.Pulse => "9, 10",
            BasicSignalType.Voltage => "15",
            BasicSignalType.Current => "14",
        };

    /// <summary>
    /// Returns the transfer line together with the low and high output values actually used. A null
    /// version takes the legacy branch because of the HasValue check.
    /// </summary>
    public static (LinearAlgebra.Linear, float, float) GetScaleOffset(
        decimal inputHigh,
        decimal InputLow,
        decimal OutputHigh,
        decimal OutputLow,
        LinearAlgebra.Linear inputCalibrationData,
        LinearAlgebra.Linear outputCalibrationData, 
        BasicSignalType oType,
        decimal? version)
    {
        if (version.HasValue && version.Value >= 1.20m)
        {
            // The requested output endpoints are mapped back through the inverse of the output
            // calibration, giving the values that are returned alongside the regression.
            var outputLow = (float)outputCalibrationData.Reverse().Func(OutputLow);
            var outputHigh = (float)outputCalibrationData.Reverse().Func(OutputHigh);

            // This adjusts the input calibration before the regression, so both
            // LinearRegression.Calc and the verification below use the same adjusted line.
            inputCalibrationData.ClearIntercept(0);
            var transferFunction = LinearRegression.Calc(
                inputHigh,
                InputLow,
                OutputHigh,
                OutputLow,
                inputCalibrationData,
                outputCalibrationData);

            // The check pushes both input endpoints through input calibration, then the transfer
            // line, then output calibration, and compares the results with the requested outputs.
            double high = (double)inputHigh;
            double low = (double)InputLow;

            high = high * inputCalibrationData.Slope + inputCalibrationData.Intercept;
            low = low * inputCalibrationData.Slope + inputCalibrationData.Intercept;

            high = high * transferFunction.Slope + transferFunction.Intercept;
            low = low * transferFunction.Slope + transferFunction.Intercept;

            high = high * outputCalibrationData.Slope + outputCalibrationData.Intercept;
            low = low * outputCalibrationData.Slope + outputCalibrationData.Intercept;

            double highError = Math.Abs(high - (float)OutputHigh);
            double lowError = Math.Abs(low - (float)OutputLow);

            // If either end misses by more than 0.001, an exception is thrown instead of returning
            // a transfer that does not reproduce the requested range.
            if (highError > 0.001 || lowError > 0.001)
                throw new System.Exception($"Can't Calculate: {highError}, {lowError}");

            return (transferFunction, outputLow, outputHigh);
        }
        else
        {
            // The legacy input scaling divides by the calibration slope and then adds the
            // intercept, which differs from the multiply-and-add used in the 1.20 branch.
            double inputHighScale = (float)inputHigh / inputCalibrationData.Slope + inputCalibrationData.Intercept;
            double inputLowScale = (float)InputLow / inputCalibrationData.Slope + inputCalibrationData.Intercept;
            float outputLow;
            float outputHigh;

            if (oType == BasicSignalType.Voltage)
            {
                // Voltage outputs are measured down from 10 before calibration, so an OutputHigh
                // of 10 becomes 0 and an OutputHigh of 0 becomes 10.
                outputHigh = (float)(((double)(10 - OutputHigh)) / outputCalibrationData.Slope - outputCalibrationData.Intercept);
                outputLow = (float)((double)(10 - OutputLow) / outputCalibrationData.Slope - outputCalibrationData.Intercept);
            }
            else
            {
                outputHigh = (float)((double)OutputHigh / outputCalibrationData.Slope - outputCalibrationData.Intercept);
                outputLow = (float)((double)OutputLow / outputCalibrationData.Slope - outputCalibrationData.Intercept);
            }

            // This is the line through (inputLowScale, outputLow) and (inputHighScale,
            // outputHigh). For example, scaled inputs 4 and 20 with outputs 0 and 10 give a slope
            // of 0.625 and an intercept of -2.5. Equal scaled inputs make the denominator zero,
            // and the double division then yields infinity or NaN rather than throwing.
            double pvInnnerSlope = ((outputHigh - outputLow) / (inputHighScale - inputLowScale));
            double pvInnnerIntercept = outputLow - (inputLowScale * pvInnnerSlope);
            return (new LinearAlgebra.Linear(pvInnnerSlope, pvInnnerIntercept), outputLow, outputHigh);
        }
    }

    /// <summary>
    /// Below 1.10 the result is the code 6 with the width in half-units as a ushort, so 2.5 becomes
    /// [6, 5, 0]. Otherwise it is the code 8 with width × 1000 as a uint, so 2.5 becomes 2500,
    /// which is [8, 196, 9, 0, 0]. A null version takes the second form, and a decimal too large
    /// for the target type throws OverflowException.
    /// </summary>
    internal static List<int> GetPulseWidthSettings(UserSettings settings, decimal? version)
    {
        if (version < 1.10m)
        {
            var retValue = new List<int>(1) { 6 };
            retValue.AddRange(BitConverter.GetBytes((ushort)(settings.PulseWidth / 0.5m)).Select(x => (int)x));
            return retValue;
        }
        else
        {
            var retValue = new List<int>(1) { 8 };
            retValue.AddRange(BitConverter.GetBytes((uint)(settings.PulseWidth * 1000)).Select(x => (int)x));
            return retValue;
        }
    }

    /// <summary>
    /// Below 1.10 the result is the code 4 with two ushort limits, and when clamping is off it
    /// sends the full ushort span 65535 and 0. At 1.10 or above, or with a null version, it is the
    /// code 11 with two four-byte floats.
    /// </summary>
    internal static List<int> GetClampSettings(UserSettings settings, decimal? version, float minOutput, float maxOutput)
    {
        if(version < 1.10m)
        {
            var retValue = new List<int>(1) { 4 };
            if (settings.ClampOutput)
            {

                retValue.AddRange(BitConverter.GetBytes((ushort)(Math.Max(maxOutput, minOutput))).Select(x => (int)x));
                retValue.AddRange(BitConverter.GetBytes((ushort)(Math.Min(maxOutput, minOutput))).Select(x => (int)x));
            }
            else
            {
                retValue.AddRange(BitConverter.GetBytes(ushort.MaxValue).Select(x => (int)x));
                retValue.AddRange(BitConverter.GetBytes(ushort.MinValue).Select(x => (int)x));
            }
            return retValue;
        }
        else
        {
            var retValue = new List<int>(1) { 11 };
            // The defaults are the int range for pulse output and the ushort range for voltage or
            // current. These apply only when ClampOutput is false.
            float clampMax = int.MaxValue;
            float clampMin = int.MinValue;

            if(settings.Output is BasicSignalType.Voltage or BasicSignalType.Current)
            {
                clampMax = ushort.MaxValue;
                clampMin = ushort.MinValue;
            }

            if (settings.ClampOutput)
            {
                // Max and Min allow minOutput and maxOutput to arrive in either order.
                clampMax = Math.Max(maxOutput, minOutput);
                clampMin = Math.Min(maxOutput, minOutput);
            }

            // The larger limit is written first. After the ordering above, the else branch is
            // reached only when the two limits are equal or NaN.
            if (clampMax > clampMin)
            {
                retValue.AddRange(BitConverter.GetBytes(clampMax).Select(x => (int)x));
                retValue.AddRange(BitConverter.GetBytes(clampMin).Select(x => (int)x));
            }
            else
            {
                retValue.AddRange(BitConverter.GetBytes(clampMin).Select(x => (int)x));
                retValue.AddRange(BitConverter.GetBytes(clampMax).Select(x => (int)x));
            }

            return retValue;
        }
    }

    /// <summary>
    /// The input range code is 2 for raw values and 3 when both are scaled by 1000, while the
    /// output code is 1 or 2 in the same way. For example, inputs 0.018 and 0.004 are both nonzero
    /// and below 1, so they become 18 and 4 with code 3. The fields, each followed by a semicolon,
    /// are: 1, input type, output type, the four scaled limits, both range codes, speed, clamp
    /// flag, pulse type and pulse width.
    /// </summary>
    internal static string CreateSettingsString(UserSettings settings)
    {
        // switch ranges of input and output measurements.
        // e.g 18 mV to 0.018 V etc.
        // just to ensure that number lengths are kept to a minimum
        // length of 5.

        var (typeRangeInput, high, low) = (Math.Abs(settings.InputHigh), Math.Abs(settings.InputLow)) switch
        {
            ( >= 1, _) or (_, >= 1) or
            ( 0, _) or (_, 0) => (2, settings.InputHigh, settings.InputLow),
            ( > 0, _ ) or (_, > 0) => (3, settings.InputHigh * 1000, settings.InputLow * 1000),
            _ => throw new NotImplementedException()
        };

        var (typeRangeOutput, oHigh, oLow) = (Math.Abs(settings.OutputHigh), Math.Abs(settings.OutputLow)) switch
        {
            ( >= 1, _) or (_, >= 1) or
            ( 0, _) or (_, 0) => (1, settings.OutputHigh, settings.OutputLow),
            ( > 0, _ ) or (_, > 0) => (2, settings.OutputHigh * 1000, settings.OutputLow * 1000),
            _ => throw new NotImplementedException()
        };

        var stringBuilder = new System.Text.StringBuilder();
        stringBuilder.Append("1;"); // Output Setting

        // Only a pulse input uses the Input range to pick its code. Voltage and current inputs are
        // coded by conversion alone, and Calibration counts as DC.
        var inputType = (settings.BasicInput, settings.ConversionType, settings.Input) switch
        {
            (BasicSignalType.Voltage, ConversionType.DC, _) or (BasicSignalType.Voltage, ConversionType.Calibration, _) => 1,
            (BasicSignalType.Voltage, ConversionType.RMS, _) => 2,
            (BasicSignalType.Current, ConversionType.DC, _ ) or (BasicSignalType.Current, ConversionType.Calibration, _) => 3,
            (BasicSignalType.Current, ConversionType.RMS, _) => 4,
            (BasicSignalType.Pulse, _, InputSignalType.HighVoltage) => 5,
            (BasicSignalType.Pulse, _, InputSignalType.MediumVoltage) => 6,
            (BasicSignalType.Pulse, _, InputSignalType.LowVoltage) => 7,
            (BasicSignalType.Pulse, _, InputSignalType.HighCurrent) => 8,
            (BasicSignalType.Pulse, _, InputSignalType.MediumCurrent) => 9,
            (BasicSignalType.Pulse, _, InputSignalType.LowCurrent) => 10,
        };

        stringBuilder.Append($"{inputType};");

        var outputType = settings.Output switch
        {
            BasicSignalType.Voltage => 1,
            BasicSignalType.Current => 2,
            BasicSignalType.Pulse => 3,
        };

        stringBuilder.Append($"{outputType};");

        // Conversion Scaling
        stringBuilder.Append(FormattableString.Invariant($"{high};{low};{oHigh};{oLow};"));
        // Special positive scaling values if needed
        stringBuilder.Append($"{typeRangeInput};");
        stringBuilder.Append($"{typeRangeOutput};");


        // Conversion Speed
        stringBuilder.Append($"{(int)settings.ConversionSpeed};");
        var clamping = settings.ClampOutput ? 1 : 0;

        // Clamping
        stringBuilder.Append($"{clamping};");

        // Pulse Type
        var pulseType = settings.PulseType switch
        {
            PulseType.Hz => 0,
            PulseType.PulsesPerMinute => 1,
            PulseType.PulsesPerHour => 2,
            PulseType.PulsesPerSecond => 3,
        };

        stringBuilder.Append($"{pulseType};");

        // Pulse Width
        stringBuilder.Append(FormattableString.Invariant($"{settings.PulseWidth};"));
        return stringBuilder.ToString();
    }

    /// <summary>
    /// Each calibration entry owns two consecutive register indexes, from (0, 1) up to (18, 19).
    /// </summary>
    public static (int,int) CaldataRegister(CalibrationData type) => type switch
    {
        CalibrationData.InputHighVoltage => (0, 1),
        CalibrationData.InputMediumVoltage => (2, 3),
        CalibrationData.InputLowVoltage => (4, 5),
        CalibrationData.InputHighCurrent => (6, 7),
        CalibrationData.InputMediumCurrent => (8, 9),
        CalibrationData.InputLowCurrent => (10, 11),
        CalibrationData.OutputVoltage => (12, 13),
        CalibrationData.OutputCurrent => (14, 15),
        CalibrationData.InputPulse => (16, 17),
        CalibrationData.OutputPulse => (18, 19),
    };

    /// <summary>
    /// This gives the same mapping as ToCalibrationType for non-pulse inputs, but a pulse signal
    /// cannot be expressed here.
    /// </summary>
    public static CalibrationData Caldata(InputSignalType range) => range switch
    {
        InputSignalType.LowVoltage => CalibrationData.InputLowVoltage,
        InputSignalType.MediumVoltage => CalibrationData.InputMediumVoltage,
        InputSignalType.HighVoltage => CalibrationData.InputHighVoltage,
        InputSignalType.LowCurrent => CalibrationData.InputLowCurrent,
        InputSignalType.MediumCurrent => CalibrationData.InputMediumCurrent,
        InputSignalType.HighCurrent => CalibrationData.InputHighCurrent,
    };

    /// <summary>
    /// This overload maps the output signal type to its output calibration entry, while the other
    /// overload handles input ranges.
    /// </summary>
    public static CalibrationData Caldata(BasicSignalType range) => range switch
    {
        BasicSignalType.Voltage => CalibrationData.OutputVoltage,
        BasicSignalType.Current => CalibrationData.OutputCurrent,
        BasicSignalType.Pulse => CalibrationData.OutputPulse,
    };
}
/// <summary>
/// Marked Windows-only because System.Media.SoundPlayer is available only on Windows.
/// </summary>
[SupportedOSPlatform("windows")]
class Sounds
{
    /// <summary>
    /// A relative file path resolves against the process's current directory, not the executable's
    /// folder.
    /// </summary>
    static void PlaySound(string file)
    {
        using (var player = new System.Media.SoundPlayer(file))
        {
            player.Play();
        }
    }
    public static void Success()
    {
        PlaySound("Sounds/Success.wav");
    }

    public static void Fail()
    {
        PlaySound("Sounds/Fail.wav");
    }
}
