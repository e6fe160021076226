/*
 * Tests, without hardware, the pure calculations that the programming, calibration and sweep jobs
 * build on. Each case fixes a worked set of numbers, so a change to a formula, a byte layout or a
 * firmware-version branch shows up here before it reaches a module. The culture tests change the
 * thread culture and restore it in a finally block.
 */
using System.Globalization;
using TestRig2.BaseModules;
using TestRig2.Calibration;
using TestRig2.LinearAlgebra;
using TestRig2.SweepTests;

namespace TestRig2.Tests;

/// <summary>
/// The rules the bench jobs rest on: line fits, the PCV20's command builders, the CRC, the
/// calibration limits and settle times.
/// </summary>
public class RulesTests
{
    [Fact]
    public void LinearFitsReversesAndMapsEndpoints()
    {
        // The points (0,4), (1,6), (2,8), (3,10) all lie on y = 2x + 4, so the fit is exact with R
        // equal to 1, and the reversed line takes 10 back to (10 − 4) / 2 = 3.
        var line = new Linear(new List<double> { 0, 1, 2, 3 }, new List<double> { 4, 6, 8, 10 });
        Assert.Equal(2, line.Slope, 9);
        Assert.Equal(4, line.Intercept, 9);
        Assert.Equal(1, line.R, 9);
        Assert.Equal(3, line.Reverse().Func(10d), 9);

        // All x equal: the default line with R² 1.
        var flat = new Linear(new List<double> { 1, 1 }, new List<double> { 2, 3 });
        Assert.Equal((1d, 0d, 1d), (flat.Slope, flat.Intercept, flat.R));
        // Lists of different lengths throw a plain Exception; Assert.Throws requires that exact
        // type.
        Assert.Throws<Exception>(() => LinearRegression.Fit(new double[] { 1 }, new double[] { 1, 2 }));

        // 0..10 in through an input gain of 2, out to 4..20 through an output line of slope 0.5.
        var tf = LinearRegression.Calc(10, 0, 20, 4, new Linear(2d, 0d), new Linear(0.5, 0d));
        // Traced: the input gain of 2 turns 0..10 into raw readings 0..20, and the output line
        // needs codes 8 and 40 for 4 and 20. The line from raw to code therefore has slope (40 −
        // 8) / 20 = 1.6 and intercept 8.
        Assert.Equal(1.6, tf.Slope, 9);
        Assert.Equal(8, tf.Intercept, 9);
        // A difference of 0.00005 in slope counts as equal; a difference of 0.001 does not.
        Assert.True(Linear.AlmostEqual(new Linear(1d, 0d), new Linear(1.00005, 0d)));
        Assert.False(Linear.AlmostEqual(new Linear(1d, 0d), new Linear(1.001, 0d)));
    }

    [Fact]
    public void PCV20InputRangeFollowsTypeConversionAndPeak()
    {
        // The range is chosen from the signal type, the conversion and the peak value: 12 V DC
        // uses the medium-voltage input, 0.8 V RMS the low one, 8 mA DC the low current input, 20
        // mA DC the medium one and 0.3 A RMS the high one.
        Assert.Equal(InputSignalType.MediumVoltage, PCV20Constants.GetPCV20Input(BasicSignalType.Voltage, ConversionType.DC, 12));
        Assert.Equal(InputSignalType.LowVoltage, PCV20Constants.GetPCV20Input(BasicSignalType.Voltage, ConversionType.RMS, 0.8m));
        Assert.Equal(InputSignalType.LowCurrent, PCV20Constants.GetPCV20Input(BasicSignalType.Current, ConversionType.DC, 0.008m));
        Assert.Equal(InputSignalType.MediumCurrent, PCV20Constants.GetPCV20Input(BasicSignalType.Current, ConversionType.DC, 0.02m));
        Assert.Equal(InputSignalType.HighCurrent, PCV20Constants.GetPCV20Input(BasicSignalType.Current, ConversionType.RMS, 0.3m));
        // 1501 V lies above every voltage range, so no input can be picked.
        Assert.Throws<OutOfRangeException>(() => PCV20Constants.GetPCV20Input(BasicSignalType.Voltage, ConversionType.DC, 1501));
    }

    [Fact]
    public void PCV20CommandBuildersFollowFirmwareVersion()
    {
        var settings = new UserSettings(InputSignalType.MediumVoltage, BasicSignalType.Voltage, ConversionSpeed.Fast,
            ConversionType.DC, 10, 0, 10, 2, clampOutput: true) { PulseWidth = 2.5m };

        // Version 1.20 and version 1.14 put different values in the second and third entries;
        // everything else is the same.
        Assert.Equal(new[] { 2, 0, 1, 232, 3, 0, 0 }, PCV20Constants.GetConvSettings(settings, 1.20m));
        Assert.Equal(new[] { 2, 10, 0, 232, 3, 0, 0 }, PCV20Constants.GetConvSettings(settings, 1.14m));

        Assert.Equal(new[] { 6, 5, 0 }, PCV20Constants.GetPulseWidthSettings(settings, 1.0m));
        // Before 1.20 the pulse-width command has three entries; from 1.20 it has five.
        Assert.Equal(new[] { 8, 196, 9, 0, 0 }, PCV20Constants.GetPulseWidthSettings(settings, 1.20m));

        // Old firmware: two ushorts, larger first; new: two floats, larger first.
        Assert.Equal(new[] { 4, 0xE8, 0x03, 0x64, 0x00 }, PCV20Constants.GetClampSettings(settings, 1.0m, 1000, 100));
        // The two bounds come out larger first whichever order they are passed in: (1000, 100) and
        // (100, 1000) give the same layout.
        var clamp = PCV20Constants.GetClampSettings(settings, 1.20m, 100, 1000).Select(x => (byte)x).ToArray();
        Assert.Equal((11, 1000f, 100f), (clamp[0], BitConverter.ToSingle(clamp, 1), BitConverter.ToSingle(clamp, 5)));
        settings.ClampOutput = false;
        clamp = PCV20Constants.GetClampSettings(settings, 1.20m, 100, 1000).Select(x => (byte)x).ToArray();
        // With clamping off, the bounds are always 65535 and 0, whatever bounds are passed in.
        Assert.Equal((65535f, 0f), (BitConverter.ToSingle(clamp, 1), BitConverter.ToSingle(clamp, 5)));

        // Before 1.20 no input-signal command is built at all.
        Assert.Empty(PCV20Constants.GetInputSignalSettings(InputSignalType.HighVoltage, 1.14m));
        Assert.Equal(new[] { 12, 2 }, PCV20Constants.GetInputSignalSettings(InputSignalType.HighVoltage, 1.20m));
    }

    [Fact]
    public void ScaleOffsetMapsInputRangeOntoOutputCodesInBothSchemes()
    {
        var input = new Linear(770.2, 76.5);
        var output = new Linear(-0.000315, 10.332);

        // From 1.20 the input offset is cleared and the line runs raw reading to DAC code.
        var (tf, low, high) = PCV20Constants.GetScaleOffset(10, 0, 10, 2, input, output, BasicSignalType.Voltage, 1.20m);
        // GetScaleOffset changes the Linear it is given: afterwards the caller's input line has an
        // intercept of 0.
        Assert.Equal(0, input.Intercept);
        // Going input reading → transfer line → output line, 10 in gives 10 out and 0 in gives 2
        // out, to three decimal places.
        Assert.Equal(10, output.Func(tf.Func(input.Func(10d))), 3);
        Assert.Equal(2, output.Func(tf.Func(input.Func(0d))), 3);
        // The low and high bounds are the output line reversed at 2 and at 10, stored as floats.
        Assert.Equal((float)output.Reverse().Func(2d), low);
        Assert.Equal((float)output.Reverse().Func(10d), high);

        // Before 1.20 a voltage output counts down from 10: 0..10 in, 2..10 out.
        var (old, oldLow, oldHigh) = PCV20Constants.GetScaleOffset(10, 0, 10, 2, new Linear(), new Linear(), BasicSignalType.Voltage, 1.14m);
        Assert.Equal((8f, 0f), (oldLow, oldHigh));
        // Traced: slope −0.8 and intercept 8 send 0 to 8 and 10 to 8 − 8 = 0, which matches a low
        // bound of 8 and a high bound of 0.
        Assert.Equal((-0.8, 8d), (old.Slope, old.Intercept));
    }

    [Fact]
    public void SettingsStringCodesTypesAndScalesSmallRanges()
    {
        var settings = new UserSettings(InputSignalType.MediumVoltage, BasicSignalType.Current, ConversionSpeed.Standard,
            ConversionType.DC, 10, 0, 0.02m, 0.004m, clampOutput: true);
        // Fields are separated by semicolons and the string ends with one; a current range of 0.02
        // and 0.004 is written as 20.00 and 4.000.
        Assert.Equal("1;1;2;10;0;20.00;4.000;2;2;0;1;0;0;", PCV20Constants.CreateSettingsString(settings));

        settings = new UserSettings(InputSignalType.MediumCurrent, BasicSignalType.Voltage, ConversionSpeed.Ultra,
            ConversionType.RMS, 0.02m, 0.004m, 10, 2, clampOutput: false) { PulseType = PulseType.PulsesPerSecond };
        Assert.Equal("1;4;1;20.00;4.000;10;2;3;1;2;0;3;0;", PCV20Constants.CreateSettingsString(settings));

        // A comma culture on the host still sends the pulse width with a point.
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            settings.PulseWidth = 0.5m;
            // The pulse width is the last field before the trailing semicolon.
            Assert.EndsWith(";3;0.5;", PCV20Constants.CreateSettingsString(settings));
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void CrcOfAFrameWithItsChecksumIsZero()
    {
        var crc = new Crc16Ccitt(Crc16Ccitt.InitialCrcValue.NonZero2);
        var frame = new byte[] { 0x00, 0x01, 0x01 };
        var checksum = crc.ComputeChecksumBytes(frame);
        // The checksum bytes are stored high byte first.
        Assert.Equal(crc.ComputeChecksum(frame), (ushort)(checksum[0] << 8 | checksum[1]));
        // Appending the checksum, high byte first, to the frame makes the CRC of the whole
        // sequence come out as 0, which is how a received frame can be checked.
        Assert.Equal(0, crc.ComputeChecksum(frame.Concat(checksum).ToArray()));
        // CRC-16/CCITT of "123456789" from 0xFFFF and from 0x1D0F.
        var check = System.Text.Encoding.ASCII.GetBytes("123456789");
        Assert.Equal(0x29B1, new Crc16Ccitt(Crc16Ccitt.InitialCrcValue.NonZero1).ComputeChecksum(check));
        Assert.Equal(0xE5CC, crc.ComputeChecksum(check));
    }

    [Fact]
    public void ExtensionsIndexFromOneAndChunkWithAShortLast()
    {
        // Positions count from 1, and a position past the end returns '\0' instead of throwing.
        Assert.Equal('a', "abc".GetPascalIndex(1));
        Assert.Equal('\0', "abc".GetPascalIndex(4));
        // Chunking works on strings and on lists alike; only the last chunk can be short.
        Assert.Equal(new[] { "ab", "cd", "e" }, "abcde".AsChunks(2));
        Assert.Equal(new[] { 3, 2 }, Enumerable.Range(0, 5).ToList().AsChunks(3).Select(x => x.Count));
    }

    [Fact]
    public void CalibrationSlopeMustLieWithinTolerance()
    {
        Assert.True(Calibrate.CheckIfWithinSpec(CalibrationData.InputMediumVoltage, new Linear(777.8, 0d)));
        // For the medium-voltage input, a slope of 777.8 passes and 778.1 fails, so the limit lies
        // between them.
        Assert.False(Calibrate.CheckIfWithinSpec(CalibrationData.InputMediumVoltage, new Linear(778.1, 0d)));
        // The high-current input allows 2.5 % either way, and a negative slope works as well.
        Assert.True(Calibrate.CheckIfWithinSpec(CalibrationData.InputHighCurrent, new Linear(2265.611 * 1.02, 0d)));
        Assert.True(Calibrate.CheckIfWithinSpec(CalibrationData.OutputVoltage, new Linear(-0.000316, 10d)));
        // The sign of the slope counts: the output-voltage line has to fall, so a positive slope
        // of the same size fails.
        Assert.False(Calibrate.CheckIfWithinSpec(CalibrationData.OutputVoltage, new Linear(0.000315, 10d)));
    }

    [Fact]
    public async Task SettleTimeGrowsWithTheStepAndStopsOnCancel()
    {
        var watch = System.Diagnostics.Stopwatch.StartNew();
        await Calibrate.Delay(SweepStyle.Voltage, -99, CancellationToken.None);
        // A voltage step of −99 must settle in 2.9 to 7 s and a current step of −1 in 7.9 to 20 s,
        // so negative steps still wait.
        Assert.InRange(watch.ElapsedMilliseconds, 2900, 7000);
        watch.Restart();
        await Calibrate.Delay(SweepStyle.Current, -1, CancellationToken.None);
        Assert.InRange(watch.ElapsedMilliseconds, 7900, 20000);
        // A token that is already cancelled makes Delay throw instead of waiting.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Calibrate.Delay(SweepStyle.Voltage, 100, new CancellationToken(true)));
    }

    [Fact]
    public void FullscaleErrorAndBuildDate()
    {
        Assert.Equal(0.04m, Sweeper.CalcFullscaleError(0.2m, 20m));
        // CalcFullscaleError has both a decimal and a double overload.
        Assert.Equal(0.5, Sweeper.CalcFullscaleError(5d, 10d));
        var build = new BuildDate();
        var version = typeof(BuildDate).Assembly.GetName().Version;
        Assert.Equal("1.0", build.Version);
        // The build number counts days, and the revision two-second steps, from a fixed starting
        // date; BuildDate's text must contain the moment they make up.
        Assert.Contains(new DateTime(2000, 1, 1).AddDays(version.Build).AddSeconds(version.Revision * 2).ToString(), build.ToString);
        Assert.True(version.Build > 9000, "the build date comes from the automatic version");
    }

    [Fact]
    public async Task EqualInputOrOutputValuesAreRefusedBeforeAnythingIsSent()
    {
        // No module is passed; the test shows that equal highs and lows are caught before the
        // module is touched.
        var program = new CalcAndProgram();
        var settings = new UserSettings(InputSignalType.MediumVoltage, BasicSignalType.Voltage, ConversionSpeed.Standard,
            ConversionType.DC, 5, 5, 10, 2, clampOutput: true);
        Assert.Equal(ProgramErrors.InputValuesNotDifferent, await program.CalcAndSendSettings(settings, null));
        settings.InputLow = 0;
        settings.OutputLow = 10;
        // The input is now 0 to 5, but the output runs from 10 to 10, so this time the output
        // check fails.
        Assert.Equal(ProgramErrors.OutputValuesNotDifferent, await program.CalcAndSendSettings(settings, null));
    }
}
