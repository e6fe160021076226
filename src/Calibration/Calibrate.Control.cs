/*
 * Drives the hardware steps of a calibration run. Each sweep sets a level on the calibrator or
 * overrides the module's DAC, waits for settling, and reads the result back from the module or the
 * multimeter. It then fits a Linear over the sample pairs and stores it with
 * WriteAndVerifyCalibration. Every written Linear is also kept in CalibrationCache; CheckCalib
 * compares that cache with the module's read-back, and VerifyCalibration later rechecks it and
 * rewrites from it. The methods share the device fields filled by GetDevices and UpdateConnection
 * and the token stored by AutoCalibration, so those must be set before any sweep runs. Most
 * failures are reported through Error.ErrorMessage and returned as false.
 */
using WelbeZa.TestEquipment;
using TestRig2.BaseModules;
using TestRig2.ErrorHandling;
using TestRig2.LinearAlgebra;
using TestRig2.TRM_Modules;
using System.Windows.Forms;

namespace TestRig2.Calibration;

internal partial class Calibrate
{

    #region Control

    private async Task<bool> SweepInput(InputSignalType signalType, decimal? version)
    {
        // Only the six voltage and current input types are accepted; any other InputSignalType
        // throws, which would also end the enum loop in AutoCalibration.
        var sweepStyle = signalType switch
        {
            InputSignalType.MediumVoltage or
              InputSignalType.HighVoltage or
              InputSignalType.LowVoltage => SweepStyle.Voltage,
            InputSignalType.LowCurrent or
              InputSignalType.MediumCurrent or
              InputSignalType.HighCurrent => SweepStyle.Current,
            _ => throw new ArgumentOutOfRangeException(nameof(signalType), signalType, null)
        };

        // The calibration slot is chosen from the input type, and its ToString text doubles as the
        // log message in WriteAndVerifyCalibration.
        var calibrationData = PCV20Constants.Caldata(signalType);

        if (!await SetPCV20AndControllerInput(signalType, version))
            return false;

        // A fixed 2 s settle after both inputs are switched, before the first calibrator level;
        // this wait does not observe the cancellation token.
        await Task.Delay(2000);

        // sweepInfo supplies the set-point and actual-value pairs for this input type; the
        // returned Linear is fitted from actual values to module readings.
        var (soToModule, success) = await SweepInputSignal(sweepStyle, sweepInfo.GetSweep(signalType));

        if (!success)
            return false;

        if (!await WriteAndVerifyCalibration(calibrationData, calibrationData.ToString(), soToModule))
            return false;

        // The calibrator is switched off only after the calibration has been stored, so the last
        // sweep level stays applied during the write and verify.
        if (!await calib.Off())
        {
            Error.ErrorMessage(ErrorMessage);
            return false;
        }

        await Task.Delay(1000, token);

        return true;
    }

    /// <summary>
    /// Refreshes pcv20Module through the end user first, then opens the calibrator, the controller
    /// box and the multimeter by its serial. Any Open may leave its field null, which callers check
    /// before use.
    /// </summary>
    private async Task GetDevices(bool silent = false)
    {
        await UpdateConnection(silent);
        calib = T1000.Open();
        pcv20Controller = PCV20_BOX.Open();
        rigol = RIGOL_DM3058E.Open(dmmID);
    }

    /// <summary>
    /// Final check after calibration: powers the module, programs medium-voltage input to voltage
    /// output, then applies 0, 2, 6 and 10 V from the calibrator. The multimeter must read within
    /// ±0.04 V of 2, 2, 6 and 10 V respectively. With SkipTest it returns true right after the
    /// settings are sent, without measuring.
    /// </summary>
    private async Task<bool> CalibrationConfirmationTest(bool SkipTest = false)
    {
        #region Open all channels

        // Unlike in AutoCalibration this call is not silent, and pcv20Module is checked here
        // because GetDevices has just refreshed it.
        await GetDevices();

        if (calib == null)
        {
            MessageBox.Show("Cannot find CALIBRATOR 1000B");
            return false;
        }

        if (rigol == null)
        {
            Error.ErrorMessage("could not find  Rigol Multimeter 'DM3R202701488' device");
            return false;
        }
        if (pcv20Module == null)
        {
            MessageBox.Show("Cannot find PCV20");
            return false;
        }
        if (pcv20Controller == null)
        {
            MessageBox.Show("Cannot find PCV20-BOX");
            return false;
        }
        #endregion

        await pcv20Controller.SetInputOff();
        // Power On
        if (!await pcv20Controller.PowerState(true))
        {
            Error.ErrorMessage(ErrorMessage);
            return false;
        }
        if (!await pcv20Controller.SetICSPstate(false))
        {
            Error.ErrorMessage(ErrorMessage);
            return false;
        }
        UserSettings settings = new(
            InputSignalType.MediumVoltage,
            BasicSignalType.Voltage,
            ConversionSpeed.Standard,
            ConversionType.DC,
            10, 2, 10, 2, clampOutput: true);

        var result = await CalcAndSendSettings(settings, pcv20Module);

        // A settings error is reported but does not stop the test; the measurements below then
        // decide the result.
        if (result != ProgramErrors.None)
            Error.ErrorMessage(result);

        if (SkipTest)
            return true;

        if (!await pcv20Controller.SetOutput(settings.Output))
        {
            Error.ErrorMessage(ErrorMessage);
            return false;
        }

        // The reading is discarded; the later checks read the same DC voltage type.
        rigol.Measure(RIGOL_DM3058E.SignalTypes.VoltageDC);
        // Set input to MV
        if (!await pcv20Controller.SetInput(settings.Input))
        {
            Error.ErrorMessage(ErrorMessage);
            return false;
        }

        if (!await calib.Set(T1000.SignalType.Voltage, 0, true, 0))
        {
            Error.ErrorMessage(ErrorMessage);
            return false;
        }

        // Each level gets a fixed wait (3 s here, 5 s for the others) before reading. The meter is
        // read twice per check and both reads must fall in the window, so 2.03 followed by 2.05
        // fails.
        await Task.Delay(3000);
        if (rigol.Measure(RIGOL_DM3058E.SignalTypes.VoltageDC) < 1.96 || rigol.Measure(RIGOL_DM3058E.SignalTypes.VoltageDC) > 2.04)
        {
            Error.ErrorMessage("Calibration error min: Current too high");
            return false;
        }

        if (!await calib.Set(T1000.SignalType.Voltage, 2, true, 0))
        {
            Error.ErrorMessage(ErrorMessage);
            return false;
        }

        await Task.Delay(5000);
        if (rigol.Measure(RIGOL_DM3058E.SignalTypes.VoltageDC) < 1.96 || rigol.Measure(RIGOL_DM3058E.SignalTypes.VoltageDC) > 2.04)
        {
            Error.ErrorMessage("Calibration error mid: Current too high");
            return false;
        }

        if (!await calib.Set(T1000.SignalType.Voltage, 6, true))
        {
            Error.ErrorMessage(ErrorMessage);
            return false;
        }

        await Task.Delay(5000);
        if (rigol.Measure(RIGOL_DM3058E.SignalTypes.VoltageDC) < 5.96 || rigol.Measure(RIGOL_DM3058E.SignalTypes.VoltageDC) > 6.04)
        {
            Error.ErrorMessage("Calibration error max: Current too high");
            return false;
        }

        if (!await calib.Set(T1000.SignalType.Voltage, 10, true))
        {
            Error.ErrorMessage(ErrorMessage);
            return false;
        }

        await Task.Delay(5000);
        if (rigol.Measure(RIGOL_DM3058E.SignalTypes.VoltageDC) < 9.96 || rigol.Measure(RIGOL_DM3058E.SignalTypes.VoltageDC) > 10.04)
        {
            Error.ErrorMessage("Calibration error max: Current too high");
            return false;
        }

        if (!await calib.Off())
        {
            Error.ErrorMessage(ErrorMessage);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Switches the module's input first, passing version, and then the controller box to the same
    /// input; the box is left unchanged if the module call fails.
    /// </summary>
    private async Task<bool> SetPCV20AndControllerInput(InputSignalType input, decimal? version)
    {
        if (!await pcv20Module.SetInput(input, version))
        {
            Error.ErrorMessage(ErrorMessage);
            return false;
        }

        if (!await pcv20Controller.SetInput(input))
        {
            Error.ErrorMessage(ErrorMessage);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Calibrates one output. For each DAC code in points it overrides the module DAC, waits 1.5 s
    /// and reads the multimeter. It then fits a Linear from codes to readings and writes it to the
    /// Voltage or Current output slot. The AutoCalibration voltage list gives eight pairs, from
    /// code 400 to 64800.
    /// </summary>
    private async Task<(Linear, bool)> SweepOutput(SweepStyle sweepStyle, List<int> points)
    {
        var readingType = sweepStyle switch
        {
            SweepStyle.Voltage => RIGOL_DM3058E.SignalTypes.VoltageDC,
            SweepStyle.Current => RIGOL_DM3058E.SignalTypes.CurrentDC,
            _ => throw new ArgumentOutOfRangeException(nameof(sweepStyle), sweepStyle, null)
        };
        var output = sweepStyle switch
        {
            SweepStyle.Voltage => BasicSignalType.Voltage,
            SweepStyle.Current => BasicSignalType.Current,
            _ => throw new ArgumentOutOfRangeException(nameof(sweepStyle), sweepStyle, null)
        };

        // The slot comes from the basic signal type here, whereas SweepInput picks it from the
        // input type.
        var calibrationData = PCV20Constants.Caldata(sweepStyle switch
        {
            SweepStyle.Voltage => BasicSignalType.Voltage,
            SweepStyle.Current => BasicSignalType.Current,
            _ => throw new ArgumentOutOfRangeException(nameof(sweepStyle), sweepStyle, null)
        });

        var readings = new List<double> { };

        // Returned on every failure path; AutoCalibration returns on a false flag before it uses
        // the Linear.
        var defaultFailure = (new Linear(), false);

        // Its value is dropped; the readings in the loop use the same type.
        rigol.Measure(readingType);

        if (!await pcv20Controller.SetOutput(output))
        {
            Error.ErrorMessage(ErrorMessage);
            return defaultFailure;
        }

        // The waits in this method observe token, so a cancelled AutoCalibration throws
        // TaskCanceledException here.
        await Task.Delay(1500, token);

        foreach (var p in points)
        {
            // OverrideDAC already retries up to ten times, so this error means every attempt
            // failed.
            if (!await OverrideDAC(p))
            {
                Error.ErrorMessage(ErrorMessage);
                return defaultFailure;
            }

            await Task.Delay(1500, token);
            var reading = rigol.Measure(readingType);
            readings.Add(reading);
        }

        // The x values are the DAC codes and the y values the meter readings; both lists have
        // equal length because each code adds exactly one reading.
        var soToModule = new Linear(points.Select(x => (double)x).ToList(), readings);

        if (!await WriteAndVerifyCalibration(calibrationData, calibrationData.ToString(), soToModule))
        {
            Error.ErrorMessage(ErrorMessage);
            return defaultFailure;
        }

        return (soToModule, true);
    }

    /// <summary>
    /// Steps the calibrator through the compensated set-points, pairing each known actual value
    /// with the module's analog reading, and fits a Linear over the pairs. A fit with R below 0.999
    /// is returned together with false. A calibrator error switches it off and returns (null,
    /// false).
    /// </summary>
    private async Task<(Linear? Calibration, bool success)> SweepInputSignal(SweepStyle sweep, CompensatedValues points)
    {
        var samples = new List<(double Actual, double MCUValue)>();
        // This is the largest absolute set-point; Max throws InvalidOperationException if Expected
        // is empty.
        var maxValue = points.Expected.Select(Math.Abs).Max();

        // Starts at 0, so the first settling delay is sized by the first set-point itself.
        decimal oldValue = default;

        var type = sweep switch
        {
            SweepStyle.Current => T1000.SignalType.Current,
            SweepStyle.Voltage => T1000.SignalType.Voltage,
            _ => throw new ArgumentOutOfRangeException(nameof(sweep), sweep, null)
        };
        foreach (var (expected, actual) in points.GetSweep())
        {
            // Voltage sweeps whose largest point exceeds 100 omit the last argument. All other
            // sweeps pass maxValue on every step; for example, a current sweep peaking at 0.02
            // passes 0.02 each time.
            if (sweep == SweepStyle.Voltage && maxValue > 100)
            {
                if (!await calib.SetWithFrequency(type, expected, 0, true))
                {
                    await calib.Off();
                    Error.ErrorMessage(ErrorMessage);
                    return default;
                }
            }
            else
            {
                if (!await calib.SetWithFrequency(type, expected, 0, true, maxValue))
                {
                    await calib.Off();
                    Error.ErrorMessage(ErrorMessage);
                    return default;
                }
            }

            // The wait depends on the step size: a voltage step from 10 to 150 (delta 140) waits 8
            // s, while one from 10 to 50 waits 3 s.
            await Delay(sweep, expected - oldValue, token);
            // Both voltage and current inputs go through GetInput's analog path. A read that never
            // answers adds a 0 sample, which then enters the fit.
            samples.Add(((double)actual, await GetInput(BasicSignalType.Voltage)));

            oldValue = expected;
        }

        var result = new Linear(samples);

        if (result.R < 0.999)
        {
            Error.ErrorMessage("Not linear enough: " + sweep);
            return (result, false);
        }

        return (result, true);
    }

    /// <summary>
    /// Calibrates the pulse path. It sets pulse input, applies 10 V at 1000 Hz, reads the measured
    /// frequency after 5 s and stores Linear(measured/1000, 0); for example, 1009.6 Hz gives
    /// 1.0096. The same Linear is written to both the input and output pulse slots.
    /// </summary>
    private async Task<bool> SweepFrequency(decimal? version)
    {
        if (!await SetPCV20AndControllerInput(InputSignalType.MediumVoltage, version)) return false;
        // version.Value throws InvalidOperationException when version is null.
        if (!await pcv20Module.SetBasicSettings(InputType.Pulse, ConversionType.Calibration, OutputType.Analog, new Linear(), version.Value)) return false;

        if (!await calib.SetWithFrequency(T1000.SignalType.Voltage, 10, 1000, true))
        {
            Error.ErrorMessage("Cant set calibrator");
            return false;
        }

        await Task.Delay(5000);
        var frequency = await GetInput(BasicSignalType.Pulse);

        var soToModule = new Linear(frequency / 1000d, 0);

        // The calibrator is switched off before the writes here, whereas SweepInput switches it
        // off after them.
        if (!await calib.Off())
        {
            Error.ErrorMessage(ErrorMessage);
            return false;
        }

        if (!await WriteAndVerifyCalibration(CalibrationData.InputPulse, CalibrationData.InputPulse.ToString(), soToModule))
            return false;
        await Task.Delay(1000, token);

        if (!await WriteAndVerifyCalibration(CalibrationData.OutputPulse, CalibrationData.OutputPulse.ToString(), soToModule))
            return false;
        await Task.Delay(1000, token);

        return true;
    }

    /// <summary>
    /// Settling time by step size: current steps under 1 wait 3 s and larger ones 8 s; voltage
    /// steps under 100 wait 3 s and larger ones 8 s. The sign of delta is ignored, and any other
    /// style throws.
    /// </summary>
    public static async Task Delay(SweepStyle style, decimal delta, CancellationToken token)
    {
        var delay = (style, Math.Abs(delta)) switch
        {
            (SweepStyle.Current, < 1) => 3000,
            (SweepStyle.Current, >= 1) => 8000,
            (SweepStyle.Voltage, < 100) => 3000,
            (SweepStyle.Voltage, >= 100) => 8000,
            _ => throw new ArgumentOutOfRangeException(),
        };
        await Task.Delay(delay, token);
    }

    /// <summary>
    /// Reads the module input with up to five attempts, retrying only on NoAnswerException with 300
    /// ms between attempts. After five misses it reports an error and returns 0, which callers then
    /// treat as a normal reading.
    /// </summary>
    private async Task<float> GetInput(BasicSignalType signal)
    {
        var value = 0f;

        var tries = 0;
        while (tries < 5)
        {
            try
            {
                value = signal switch
                {
                    BasicSignalType.Pulse => await pcv20Module.GetFrequencyInput(),
                    BasicSignalType.Voltage or
                      BasicSignalType.Current => await pcv20Module.GetAnalogInput(),
                    _ => throw new ArgumentOutOfRangeException(),
                };

                Log($"Read {value}");

                return value;
            }
            catch (NoAnswerException)
            {
                tries++;
                await Task.Delay(300);
            }
        }

        Error.ErrorMessage("No Answer when reading input");
        return 0;
    }

    #endregion

    #region Calibration Verification

    /// <summary>
    /// Must run before a new pass: WriteAndVerifyCalibration uses Dictionary.Add, which throws on a
    /// slot already present.
    /// </summary>
    private void ClearCalibrationCache()
    {
        CalibrationCache.Clear();
    }

    /// <summary>
    /// Rechecks every cached slot against the module; a mismatch triggers a rewrite from the cache
    /// and another check, up to five checks per slot. The first slot that never matches returns
    /// false, and later slots are not checked.
    /// </summary>
    private async Task<bool> VerifyCalibration()
    {
        // Verify the entire cache of calibrations
        foreach (var cacheKey in CalibrationCache.Keys)
        {
            // try a few times to deal with occasional errors in comm
            var tries = 0;
            var success = false;
            while (tries < 5)
            {
                if (await CheckCalib(cacheKey, "VerifyCalibration"))
                {
                    success = true;
                    break;
                }
                tries++;
                await Task.Delay(200);
                // The rewrite result is ignored and the next CheckCalib decides. After the fifth
                // failed check one more rewrite is still sent before giving up.
                await WriteCalibration(cacheKey, CalibrationCache);
                await Task.Delay(300);
            }

            if (!success)
                return false;
        }

        return true;
    }

    /// <summary>
    /// data[type] throws KeyNotFoundException if the slot was never cached.
    /// </summary>
    private async Task<bool> WriteCalibration(CalibrationData type, Dictionary<CalibrationData, Linear> data)
    {
        return await pcv20Module.SetCalibrationData(type, data[type]);
    }

    /// <summary>
    /// After ordering, the bounds are exclusive, so 500 fails the range 500 to 1750 while 501
    /// passes. The message rounds all three numbers to whole values.
    /// </summary>
    private static bool ValidateWithError(double value, double min, double max, string name)
    {
        if (max < min)
        {
            // swap values
            (min, max) = (max, min);
        }

        var status = value > min && value < max;
        if (!status)
        {
            Error.ErrorMessage($"Error: {name} value {value:F0} outside expected range of {min:F0} to {max:F0}");
        }
        return status;
    }

    /// <summary>
    /// Check if the calibration is correct
    /// </summary>
    /// <param name="type">                   Type</param>
    /// <param name="MessageText">            The message text</param>
    /// <returns>                             True if the stored calibration matches.</returns>
    private async Task<bool> CheckCalib(CalibrationData type, string MessageText)
    {
        // Only NoAnswerException is retried, five times with 100 ms between; a read-back that
        // differs from the cache fails at once.
        var tries = 0;
        while (tries < 5)
        {
            try
            {

                // This lookup sits inside the try but is not caught, so a slot missing from the
                // cache throws KeyNotFoundException to the caller.
                var inputTF = CalibrationCache[type];
                var checkTF = await pcv20Module.GetCalibrationData(type);

                if (Linear.AlmostEqual(checkTF, inputTF, .0001))
                {
                    Log(MessageText + " SUCCESS");
                    return true;
                }

                Log(MessageText + " Failed");
                return false;
            }
            catch (NoAnswerException)
            {
                tries++;
                await Task.Delay(100);
            }
        }
        Log($"NO RESPONSE");

        return false;
    }

    /// <summary>
    /// Static, so it needs no Calibrate instance; it opens its own calibrator handle and switches
    /// it off only if one was found.
    /// </summary>
    public static async Task CalibCleanup()
    {
        var calib = T1000.Open();
        if (calib != null) await calib.Off();
    }

    private async Task<bool> WriteAndVerifyCalibration(CalibrationData type, string MessageText, Linear soInput)
    {
        // A failed write is only logged: the entry is still cached, CheckCalib's read-back decides
        // the result, and VerifyCalibration can rewrite it later.
        if (!await pcv20Module.SetCalibrationData(type, soInput))
        {
            Log("TestCalib FAILED write");
        }

        // Add throws ArgumentException if this slot was already cached in the current run.
        CalibrationCache.Add(type, soInput);
        return await CheckCalib(type, MessageText);
    }

    #endregion

    #region Helper

    private void Log(string message)
    {
        _endUser?.Log(message);
    }

    /// <summary>
    /// Afterwards pcv20Module mirrors the end user's module and may be null; AutoCalibration polls
    /// this until it is set.
    /// </summary>
    private async Task UpdateConnection(bool silent = false)
    {
        await _endUser?.UpdateConnection(silent);

        pcv20Module = _endUser.pcv20Module;
    }

    private async Task<ProgramErrors> CalcAndSendSettings(UserSettings settings, PCV20 pcv20)
    {
        return await calcAndProgram.CalcAndSendSettings(settings, pcv20);
    }
    /// <summary>
    /// Up to ten attempts 500 ms apart, so a failing DAC gives up after about 5 s of waiting.
    /// </summary>
    public async Task<bool> OverrideDAC(int value)
    {
        var tries = 0;
        while (tries < 10)
        {
            if (await pcv20Module.OverrideDAC(value))
                return true;

            tries++;
            await Task.Delay(500);
        }
        return false;
    }

    /// <summary>
    /// Compares only the slope of caldata with a fixed reference for the slot; offsets are ignored.
    /// The band is ±1% of the reference, or ±2.5% for InputHighCurrent; for example,
    /// InputMediumVoltage accepts slopes from about 762.50 to 777.91.
    /// </summary>
    public static bool CheckIfWithinSpec(CalibrationData type, Linear caldata)
    {
        Linear defTF = type switch

        {
            CalibrationData.InputLowVoltage => new Linear(18201.072265625, 38.49363708496094),
            CalibrationData.InputMediumVoltage => new Linear(770.2042846679688, 76.50102996826172),
            CalibrationData.InputHighVoltage => new Linear(18.968717575073242, 76.10261535644531),
            CalibrationData.InputLowCurrent => new Linear(3772721.5, 265.4856872558594),
            CalibrationData.InputMediumCurrent => new Linear(56334.5625, 134.489013671875),
            CalibrationData.InputHighCurrent => new Linear(2265.611328125, 446.11724853515625),
            CalibrationData.InputPulse => new Linear(1.0096009969711304, 0),
            CalibrationData.OutputVoltage => new Linear(-0.00031482827034778893, 10.331945419311523),
            CalibrationData.OutputCurrent => new Linear(0.00000031803406841390824, 0.000036661935155279934),
            CalibrationData.OutputPulse => new Linear(1.0096009969711304, 0),
            _ => throw new ArgumentOutOfRangeException(nameof(type), type, null)
        };

        const double tolerance = 0.02;
        const double highCurrentTolerance = tolerance * 2.5;


        var exceptionTolerance = type switch
        {
            CalibrationData.InputHighCurrent => highCurrentTolerance,
            _ => tolerance
        };

        if (InRange(caldata.Slope, defTF.Slope, exceptionTolerance))
            return true;

        return false;
    }

    /// <summary>
    /// is a number = between a range!
    /// </summary>
    /// <param name="value">                  The value</param>
    /// <param name="standard">               The standard</param>
    /// <param name="percentage">             The percentage</param>
    /// <returns>A bool.</returns>
    private static bool InRange(double value, double standard, double percentage)
    {
        // percentage is the full band width, so 0.02 gives ±1%. For a negative standard, such as
        // the OutputVoltage slope, low comes out above high, hence the swap. The bounds here are
        // inclusive, unlike ValidateWithError.
        percentage /= 2;
        var high = standard + (standard * percentage);
        var low = standard - (standard * percentage);

        if (low > high)
        {
            // swap values
            (low, high) = (high, low);
        }

        if (value >= low && value <= high)
            return true;

        return false;
    }

    #endregion
}
