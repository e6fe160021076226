/*
 * Programs a PCV20 device from user settings. It checks that the input and output spans are
 * non-zero, then reads the firmware version, which sets the pause between writes. It reads the
 * input and output calibrations and derives a transfer function and clamp limits from them. It
 * then writes the basic, ADC, clamp, input, pulse, gate and settings-string blocks in that fixed
 * order, and finally saves and resets the device. The first step that gets no answer stops the run
 * with an error code, and the optional EndUser receives progress and log messages throughout.
 */
using System.Runtime.Versioning;
using TestRig2.LinearAlgebra;
using TestRig2.TRM_Modules;


namespace TestRig2
{
    [SupportedOSPlatform("windows")]
    internal class CalcAndProgram
    {
        /// <summary>
        /// Pause in milliseconds after each successful write. CalcAndSendSettings overwrites it
        /// from the firmware version before any write, and SetBasicSettings reads that same value.
        /// </summary>
        int delay = 2000;
        /// <summary>
        /// Optional sink for progress and log output. Every call on it is null-conditional, so
        /// without one the programming runs silently.
        /// </summary>
        EndUser? _endUser = null;

        public CalcAndProgram() { }

        public CalcAndProgram(EndUser? endUser) : this()
        {
            _endUser = endUser;
        }

        /// <summary>
        /// Returns ProgramErrors.None only after every block was written and the reset was issued.
        /// The two span checks run before any device traffic.
        /// </summary>
        internal async Task<ProgramErrors> CalcAndSendSettings(UserSettings settings, PCV20 pcv20)
        {
            if (settings.InputDelta == 0)
            {
                Log("Error. No input span");
                return ProgramErrors.InputValuesNotDifferent;
            }
            if (settings.OutputDelta == 0)
            {
                Log("Error. No output span");
                return ProgramErrors.OutputValuesNotDifferent;
            }

            _endUser?.ProgressBarZero();

            // get version
            decimal version = await pcv20.GetVersion();
            // GetVersion reports a missing reply as -1. This failure logs but does not turn the
            // progress bar red.
            if (version == -1)
            {
                Log("ERROR: NO RESPONSE");
                return ProgramErrors.ErrorSendingData;
            }
            Log($"DEVICE VERSION: {version}");
            // Arms are tried top down: 1.14 gives 2000 ms and 1.25 gives 100 ms. A version between
            // them, such as 1.17, falls to the default of 2000 ms.
            delay = version switch
            {
                <= 1.14m => 2000,
                >= 1.20m => 100,
                _ => 2000           // Default to old behavior
            };

            (bool success, Linear inputCalibration) = await GetInputCalibration(settings.BasicInput, settings.Input, pcv20, version);
            // Calibration must be read before the transfer function can be computed. The success
            // flag is reused by the output calibration deconstruction below.
            if(!success) return ProgramErrors.ErrorSendingData;

            (success, Linear outputCalibration) = await GetOutputCalibration(settings.Output, pcv20);
            // Both calibrations and the user's high and low values feed GetScaleOffset. Its min
            // and max are needed later by the clamp step.
            if (!success) return ProgramErrors.ErrorSendingData;

            (Linear transferFunction, float min, float max) = PCV20Constants.GetScaleOffset(settings.InputHigh, settings.InputLow, settings.OutputHigh, settings.OutputLow, inputCalibration, outputCalibration, settings.Output, version);

            // Set Basic Settings
            if(!await SetBasicSettings(settings, pcv20, transferFunction, version)) return ProgramErrors.ErrorSendingData;

            // ADC
            if (await pcv20.SetADCsettings(settings, version))
            {
                // Each successful block advances the progress bar one step and waits the
                // version-dependent delay before the next command.
                _endUser?.ProgresBarIncrease();
                await Task.Delay(delay);
            }
            else
            {
                // On failure the bar is filled and coloured red, so the user sees the run ended
                // early. The same pattern repeats for every block below.
                _endUser?.ProgresBarMaximum();
                _endUser?.ProgressBarColor(Color.Red);
                Log("ERROR: NO RESPONSE");
                return ProgramErrors.ErrorSendingData;
            }

            // CLAMP
            if (await pcv20.SetClampSettings(settings, version, min, max))
            {
                _endUser?.ProgresBarIncrease();
                await Task.Delay(delay);
            }
            else
            {
                _endUser?.ProgresBarMaximum();
                _endUser?.ProgressBarColor(Color.Red);
                Log("ERROR: NO RESPONSE");
                return ProgramErrors.ErrorSendingData;
            }

            // INPUT
            if (await pcv20.SetInput(settings.Input, version))
            {
                _endUser?.ProgresBarIncrease();
                await Task.Delay(delay);
            }
            else
            {
                _endUser?.ProgresBarMaximum();
                _endUser?.ProgressBarColor(Color.Red);
                Log("ERROR: NO RESPONSE");
                return ProgramErrors.ErrorSendingData;
            }


            // PULSE
            if (await pcv20.SetPulseSettings(settings, version))
            {
                _endUser?.ProgresBarIncrease();
                await Task.Delay(delay);
            }
            else
            {
                _endUser?.ProgresBarMaximum();
                _endUser?.ProgressBarColor(Color.Red);
                Log("ERROR: NO RESPONSE");
                return ProgramErrors.ErrorSendingData;
            }

            // GATE
            (int minimum, int gatetimeout) = PCV20Constants.GetGateSettings(settings);
            // The gate minimum and timeout are derived from the user settings rather than taken
            // from them directly.
            if (await pcv20.SetGateSettings(minimum, gatetimeout, version))
            {
                _endUser?.ProgresBarIncrease();
                await Task.Delay(delay);
            }
            else
            {
                _endUser?.ProgresBarMaximum();
                _endUser?.ProgressBarColor(Color.Red);
                Log("ERROR: NO RESPONSE");
                return ProgramErrors.ErrorSendingData;
            }

            // Create Settings String
            string settingsString = PCV20Constants.CreateSettingsString(settings);
            // The settings string is the last block written before the device restarts.
            if (await pcv20.SetSettingsString(settingsString))
            {
                _endUser?.ProgresBarIncrease();
                await Task.Delay(delay);
            }
            else
            {
                _endUser?.ProgresBarMaximum();
                _endUser?.ProgressBarColor(Color.Red);
                Log("ERROR: NO RESPONSE");
                return ProgramErrors.ErrorSendingData;
            }


            Log("RESTARTING");
            // Only firmware 1.20 and later receive an explicit save request. Older versions go
            // straight to the reset.
            if (version >= 1.20m)
                await pcv20.RequestSave();
            await pcv20.ResetPIC();
            // These two waits pause for four seconds in total after the reset before success is
            // reported.
            await Task.Delay(3000);
            await Task.Delay(1000);
            _endUser?.ProgresBarMaximum();
            Log("WRITE SETTINGS SUCCESS");
            return ProgramErrors.None;
        }

        /// <summary>
        /// Writes the basic settings and reads them back, making up to three attempts, and returns
        /// true on the first read-back that matches. Every successful write advances the progress
        /// bar, so retries advance it further.
        /// </summary>
        private async Task<bool> SetBasicSettings(UserSettings settings, PCV20 pcv20, Linear transferFunction, decimal version)
        {
            // Voltage and current inputs are programmed as Analog input. Any BasicInput value
            // without an arm throws SwitchExpressionException.
            InputType inputType = settings.BasicInput switch
            {
                BasicSignalType.Pulse => InputType.Pulse,
                BasicSignalType.Voltage or BasicSignalType.Current => InputType.Analog,
            };
            // A pulse output in Hz maps to Frequency, and every other pulse type maps to
            // Pulses. Unmatched output types throw.
            OutputType outputType = (settings.Output, settings.PulseType) switch
            {
                (BasicSignalType.Voltage or BasicSignalType.Current, _) => OutputType.Analog,
                (BasicSignalType.Pulse, PulseType.Hz) => OutputType.Frequency,
                (BasicSignalType.Pulse, _) => OutputType.Pulses,
            };

            // Copied out of the transfer function so the read-back values can be compared with
            // what was sent.
            double Scale = transferFunction.Slope;
            double Offset = transferFunction.Intercept;
            Log($"Desired scale: {Scale:F2} offset: {Offset:F2} ");

            // Write settings up to 3 times and check if they were written correctly
            for (int i = 0; i < 3; i++)
            {
                // A write with no reply aborts at once, with no retry; only a read-back mismatch
                // or read timeout leads to another attempt.
                if (await pcv20.SetBasicSettings(inputType, settings.ConversionType, outputType, transferFunction, version))
                {
                    _endUser?.ProgresBarIncrease();
                    await Task.Delay(delay);
                }
                else
                {
                    _endUser?.ProgresBarMaximum();
                    _endUser?.ProgressBarColor(Color.Red);
                    Log("ERROR: NO RESPONSE");
                    return false;
                }

                // If the read-back gets no answer, that attempt counts as failed and the loop
                // tries again.
                try
                {
                    (Linear soCheck, _, _, _) = await pcv20.GetBasicSettings();
                    // Tolerance is an absolute 1. For an expected scale of 12.4, a read of 13.2
                    // (difference 0.8) passes, while 13.5 (difference 1.1) triggers another
                    // attempt.
                    if (Math.Abs(soCheck.Slope - Scale) > 1)
                    {
                        Log($"Read Scale: {soCheck.Slope} expected {Scale}");
                        continue;
                    }
                    if (Math.Abs(soCheck.Intercept - Offset) > 1)
                    {
                        Log($"Read Offset: {soCheck.Intercept} expected {Offset}");
                        continue;
                    }
                    return true;
                }
                catch (NoAnswerException) { continue; }

            }

            // Reached after three failed verifications. Unlike the no-response path, the progress
            // bar is not coloured red here.
            return false;
        }

        /// <summary>
        /// No reply is signalled by a null result here. Version is nullable, and a null version
        /// makes the 1.1 comparison false, so no sign flip is applied.
        /// </summary>
        private async Task<(bool success, Linear inputCalibration)> GetInputCalibration(BasicSignalType basicInput, InputSignalType input, PCV20 pcv20, decimal? Version)
        {

            Linear? response = await pcv20.GetCalibrationData(PCV20Constants.ToCalibrationType(basicInput, input));
            if (response == null)
            {
                _endUser?.ProgresBarMaximum();
                _endUser?.ProgressBarColor(Color.Red);
                Log("ERROR: NO RESPONSE");
                return (false, new Linear());
            }
            _endUser?.ProgresBarIncrease();
            Linear calibrationData = response;
            // For firmware before 1.1, a MediumCurrent calibration has its intercept negated. For
            // example, slope 2.0 with intercept 0.5 becomes slope 2.0 with intercept -0.5.
            if (input == InputSignalType.MediumCurrent && Version < 1.1m)
            {
                calibrationData = new Linear(calibrationData.Slope, -calibrationData.Intercept);
            }
            Log($"Input Calibration scale:{calibrationData.Slope} offset: {calibrationData.Intercept} Signal:{((basicInput != BasicSignalType.Pulse) ? input : basicInput)}");

            // The zero-slope check runs after logging, so the log shows the raw device value. The
            // replacement is a default Linear.
            if (calibrationData.Slope == 0)
            {
                Log($"Invalid scale detected - using 1 instead");
                calibrationData = new Linear();
            }
            return (true, calibrationData);
        }

        /// <summary>
        /// This overload takes the output type directly and signals no reply by throwing
        /// NoAnswerException rather than by returning null.
        /// </summary>
        private async Task<(bool success, Linear outputCalibration)> GetOutputCalibration(BasicSignalType outputType, PCV20 pcv20)
        {
            try
            {
                Linear response = await pcv20.GetCalibrationData(outputType);
                _endUser?.ProgresBarIncrease();
                Log($"Output Calibration scale:{response.Slope} offset: {response.Intercept} register:{outputType}");
                if (response.Slope == 0)
                {
                    Log($"Invalid scale detected - using 1 instead");
                    response = new Linear();
                }
                return (true, response);
            }
            catch (NoAnswerException)
            {
                _endUser?.ProgresBarMaximum();
                _endUser?.ProgressBarColor(Color.Red);
                Log("ERROR: NO RESPONSE");
                return (false, new Linear());
            }
        }

        /// <summary>
        /// All messages go through EndUser; when none was supplied they are dropped.
        /// </summary>
        private void Log(string message)
        {
            _endUser?.Log(message);
        }
    }
}
