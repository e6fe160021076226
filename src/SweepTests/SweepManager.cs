/*
 * Runs a fixed matrix of calibrator input sweeps against output ranges on the test rig and records
 * which of them have finished. Test creates a manager, Load restores Finished flags from tests.txt
 * in My Documents, and RunTests opens the instruments for the chosen mode. It then runs either the
 * whole list or one user-defined sweep, and Save writes the list back, so progress survives
 * between runs. Each sweep becomes SweepParams for Sweeper, with an error margin scaled from input
 * and output full-scale values.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using WelbeZa;
using WelbeZa.TestEquipment;
using TestRig2;
using TestRig2.ErrorHandling;

namespace TestRig2.SweepTests
{ 
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    internal class SweepManager
    {
        private static readonly string filename = "tests.txt";

        /// <summary>
        /// InputSweep and OutputSweep are records, so two entries with the same type, start, end
        /// and frequency compare equal; Load depends on this.
        /// </summary>
        private List<InputSweep> inputs;
        private List<OutputSweep> outputs;
        private List<CollectedSweep> listOfSweeps;

        private string filepath;
        private JsonSerializerOptions options;

        /// <summary>
        /// Identifier handed to RIGOL_DM3058E.Open when the multimeter is opened.
        /// </summary>
        private readonly string dmmID;

        public SweepManager()
        {
            inputs = new List<InputSweep>(17)
            {   new InputSweep(SweepInputType.Voltage, 0, 1000),
                new InputSweep(SweepInputType.Voltage, 0, 38),
                new InputSweep(SweepInputType.Voltage, 0, 10),
                new InputSweep(SweepInputType.Voltage, 0, 1),
                new InputSweep(SweepInputType.Voltage, 400, 500),
                new InputSweep(SweepInputType.Current, 0, 10),
                new InputSweep(SweepInputType.Current, 0, 200e-3m),
                new InputSweep(SweepInputType.Current, 0, 8e-3m),

                new InputSweep(SweepInputType.Voltage, -1000, 1000),
                new InputSweep(SweepInputType.Voltage, -38, 38),
                new InputSweep(SweepInputType.Voltage, -10, 10),
                new InputSweep(SweepInputType.Voltage, -20, 15),
                new InputSweep(SweepInputType.Voltage, -1, 1),
                new InputSweep(SweepInputType.Current, -10, 10),
                new InputSweep(SweepInputType.Current, -2e-1m, 2e-1m),
                new InputSweep(SweepInputType.Current, -8e-3m, 8e-3m),
                new InputSweep(SweepInputType.Current, 4e-3m, 20e-3m),
            };
            outputs = new List<OutputSweep>(3)
            {
                new OutputSweep(SweepOutputType.Current, 4e-3m, 20e-3m),
                new OutputSweep(SweepOutputType.Voltage, -10, 10),
                new OutputSweep(SweepOutputType.Voltage, 0, 10)
            };

            dmmID = "DM3R202701488";

            // Every input is paired with every output, giving 17 × 3 = 51 entries, all unfinished.
            // They are in input-major order: all three outputs for one input come before the next
            // input, and RunSweepList runs them in that order.
            listOfSweeps = new List<CollectedSweep>();
            foreach (var i in inputs)
            {
                foreach (var o in outputs)
                {
                    listOfSweeps.Add(new CollectedSweep(i, o));
                }
            }

            var mydocs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);


            filepath = Path.Combine(mydocs, filename);
            // WriteIndented only changes layout; Load reads the file back the same way either way.
            options = new JsonSerializerOptions { WriteIndented = true, };
        }

        public async Task Load()
        {
            // With no file yet, the fresh list is written at once, so tests.txt exists before any
            // sweep runs.
            if (!File.Exists(filepath))
            {
                await Save();
            }
            else
            {
                try
                {
                    using var reader = new StreamReader(filepath);
                    var json = await reader.ReadToEndAsync();
                    var listOfSavedSweeps = JsonSerializer.Deserialize<List<CollectedSweep>>(json);

                    // Saved entries only restore the Finished flag. They are matched by the values of
                    // their InputSweep and OutputSweep.
                    foreach (var savedElement in listOfSavedSweeps)
                    {
                        // Every list entry equal to a saved entry takes its flag. Saved entries
                        // that match nothing are ignored, and list entries absent from the file
                        // stay unfinished.
                        foreach (var classElement in listOfSweeps)
                        {
                            if (savedElement.InputSweep != classElement.InputSweep) continue;
                            if (savedElement.OutputSweep != classElement.OutputSweep) continue;
                            classElement.Finished = savedElement.Finished;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A file that can't be read is kept as tests.txt.bak and the operator is told,
                    // before the current in-memory state is written in its place.
                    File.Copy(filepath, filepath + ".bak", true);
                    // The using-declared reader is disposed as the exception leaves the try block,
                    // so the file is closed before it is copied.
                    Error.ErrorMessage($"{filepath} could not be read and is kept as {filepath}.bak: {ex.Message}");
                    await Save();
                }

            }
        }

        /// <summary>
        /// StreamWriter overwrites the file. The whole list is serialized, including each sweep's
        /// Finished flag and its UserSettings property.
        /// </summary>
        public async Task Save()
        {
            using var writer = new StreamWriter(filepath);
            var json = JsonSerializer.Serialize(listOfSweeps, options);

            await writer.WriteAsync(json);
        }

        /// <summary>
        /// Auto and Current need the PCV20_BOX and a Routing bound to it; Auto also opens the PCV20
        /// and a CalcAndProgram. Manual keeps the unbound Routing, because its Route step only asks
        /// the operator. The calibrator and multimeter are opened in every mode, and a required
        /// device that fails to open ends the run without sweeping.
        /// </summary>
        private async Task RunTests(SweepTypes mode, UserSettings user)
        {
            TRM_Modules.PCV20_BOX? pcv20Interface = null;
            var route = new Routing();
            var sweeper = new Sweeper();
            CalcAndProgram? program = null;
            TRM_Modules.PCV20? pcv20 = null;


            if (mode == SweepTypes.Auto || mode == SweepTypes.Current)
            {
                pcv20Interface = TRM_Modules.PCV20_BOX.Open();
                route = new Routing(pcv20Interface);
            }

            if (mode == SweepTypes.Auto)
            {
                pcv20 = TRM_Modules.PCV20.Open();
                program = new CalcAndProgram();
            }

            var calib = T1000.Open();
            var dmm = BaseModules.RIGOL_DM3058E.Open(dmmID);


            if ((mode == SweepTypes.Auto || mode == SweepTypes.Current) && pcv20Interface is null) return;
            if (calib is null || dmm is null) return;

            switch (mode)
            {
            case SweepTypes.Auto or SweepTypes.Manual:
                await RunSweepList(mode, route, sweeper, program, pcv20);
                break;
            case SweepTypes.Current:
                // Current mode has no preset list, so without user settings there is nothing to
                // sweep.
                if (user is null) return;
                await RunCurrentSweep(user, route, sweeper, pcv20Interface);
                break;
            }

        }

        private static async Task RunCurrentSweep(UserSettings settings, Routing route, Sweeper sweeper, TRM_Modules.PCV20_BOX pcv20Interface)
        {
            // The sweep only starts once routing succeeds and the interface box reports power on;
            // the box is powered off again after the sweep.
            if (!await Route(SweepTypes.Current, settings, route)) return;
            if (!await pcv20Interface.PowerState(true)) return;

            var sweepParams = new SweepParams();
            {
                sweepParams.Input = (new SweepParams.InputClass()
                {
                    StartValue = settings.InputLow,
                    EndValue = settings.InputHigh,
                    Frequency = settings.ConversionType switch
                    {
                        ConversionType.DC or ConversionType.Calibration => 0,
                        ConversionType.RMS => 50,
                    },
                    SignalType = settings.BasicInput switch
                    {
                        BasicSignalType.Voltage => Sweeper.SignalTypes.Voltage,
                        BasicSignalType.Current => Sweeper.SignalTypes.Current,
                        BasicSignalType.Pulse => Sweeper.SignalTypes.Frequency,
                    }
                });
                sweepParams.Output = (new SweepParams.OutputClass()
                {
                    StartValue = settings.OutputLow,
                    EndValue = settings.OutputHigh,
                    SignalType = settings.Output switch
                    {
                        BasicSignalType.Voltage => Sweeper.SignalTypes.Voltage,
                        BasicSignalType.Current => Sweeper.SignalTypes.Current,
                        BasicSignalType.Pulse => Sweeper.SignalTypes.Frequency,
                    }
                });

                sweepParams.Counts = 10;
                sweepParams.DecimalPlaces = 3;
                sweepParams.Delay = 10_000;
                // Fixed range is chosen only for current inputs whose larger end exceeds 1 in
                // magnitude, e.g. -10..10 but not -0.2..0.2.
                sweepParams.FixedRange = settings.BasicInput == BasicSignalType.Current
                    && Math.Max(Math.Abs(settings.InputLow), Math.Abs(settings.InputHigh)) > 1;
                sweepParams.ErrorMargin = GetMaxError(
                    inputRange: settings.InputDelta,
                    outputRange: settings.OutputDelta,
                    inputType: settings.BasicInput switch
                    {
                        BasicSignalType.Voltage or BasicSignalType.Current => InputType.Analog,
                        BasicSignalType.Pulse => InputType.Pulse,
                    },
                    signalType: settings.Input,
                    conversion: settings.ConversionType,
                    outputType: settings.Output,
                    errorInPercent: settings.BasicInput == BasicSignalType.Current
                    && Math.Max(Math.Abs(settings.InputLow), Math.Abs(settings.InputHigh)) > 270e-3m ? 1 : 0.2m);
            }

            await sweeper.Sweep(sweepParams);
            await pcv20Interface.PowerState(false);
        }

        /// <summary>
        /// In Auto mode each sweep's settings are first sent to the PCV20 through CalcAndProgram;
        /// Manual passes a null program and skips this. A failed route or a cancelled dialog ends
        /// the loop at once, without the closing message.
        /// </summary>
        private async Task RunSweepList(SweepTypes mode, Routing route, Sweeper sweeper, CalcAndProgram program, TRM_Modules.PCV20 pcv20)
        {
            foreach (var sweep in listOfSweeps)
            {
                // Sweeps already marked finished are skipped, so a rerun resumes where it left
                // off.
                if (sweep.Finished) continue;

                var settings = UserSettingsFromSweep(sweep);
                if (program != null) await program.CalcAndSendSettings(settings, pcv20);
                if (!await Route(mode, settings, route)) return;

                var sweepParams = new SweepParams();
                {
                    sweepParams.Input = (new SweepParams.InputClass()
                    {
                        StartValue = sweep.InputSweep.Start,
                        EndValue = sweep.InputSweep.End,
                        Frequency = sweep.InputSweep.Frequency,
                        SignalType = sweep.InputSweep.Type switch
                        {
                            SweepInputType.Voltage => Sweeper.SignalTypes.Voltage,
                            SweepInputType.Current => Sweeper.SignalTypes.Current,
                            SweepInputType.Pulses => Sweeper.SignalTypes.Frequency,
                        }
                    });
                    sweepParams.Output = (new SweepParams.OutputClass()
                    {
                        StartValue = sweep.OutputSweep.Start,
                        EndValue = sweep.OutputSweep.End,
                        SignalType = sweep.OutputSweep.Type switch
                        {
                            SweepOutputType.Voltage => Sweeper.SignalTypes.Voltage,
                            SweepOutputType.Current => Sweeper.SignalTypes.Current,
                        }
                    });

                    sweepParams.Counts = 10;
                    sweepParams.DecimalPlaces = 3;
                    sweepParams.Delay = 10_000;
                    sweepParams.FixedRange = sweep.InputSweep.Type == SweepInputType.Current
                        && Math.Max(Math.Abs(sweep.InputSweep.Start), Math.Abs(sweep.InputSweep.End)) > 1;
                    sweepParams.ErrorMargin = GetMaxError(
                        inputRange: sweep.InputSweep.Delta,
                        outputRange: sweep.OutputSweep.Delta,
                        inputType: sweep.InputSweep.Type switch
                        {
                            SweepInputType.Voltage or SweepInputType.Current => InputType.Analog,
                            SweepInputType.Pulses => InputType.Analog,
                        },
                        signalType: settings.Input,
                        conversion: settings.ConversionType,
                        outputType: settings.Output,
                        errorInPercent: sweep.InputSweep.Type == SweepInputType.Current
                        && Math.Max(Math.Abs(sweep.InputSweep.Start), Math.Abs(sweep.InputSweep.End)) > 270e-3m ? 1 : 0.2m);
                }

                await sweeper.Sweep(sweepParams);
                // Marked only after Sweep completes, so an interrupted sweep is retried next time.
                // Test saves the flags once RunTests returns.
                sweep.Finished = true;
            }
            // This also shows after a run of all-finished sweeps.
            MessageBox.Show(
                        text: "All tests are done",
                        caption: "Test Sweeps",
                        buttons: MessageBoxButtons.OK);
        }

        /// <summary>
        /// The percentage is scaled by how much of each full scale the sweep uses, then turned into
        /// output units. Example: MediumVoltage DC (76) over a 10-wide input gives 7.6; a 10-wide
        /// voltage output over 20 gives 0.5; 0.2 × 3.8 = 0.76 percent, and 0.76 / 100 × 20 = 0.152.
        /// An input range of 0 (Start equal to End) throws DivideByZeroException.
        /// </summary>
        private static decimal GetMaxError(
            decimal inputRange,
            decimal outputRange,
            InputType inputType,
            InputSignalType signalType,
            ConversionType conversion,
            BasicSignalType outputType,
            decimal errorInPercent)
        {
            var inputScale = GetInputFullScale(inputType, signalType, conversion);
            var scaledInput = inputScale / inputRange;

            var outputScale = GetOutputFullscale(outputType);
            var scaledOutput = outputRange / outputScale;

            var factorError = scaledInput * scaledOutput;

            errorInPercent *= factorError;
            return (errorInPercent / 100) * outputScale;
        }

        /// <summary>
        /// Combinations not listed, such as an analog input with ConversionType.Calibration, throw
        /// SwitchExpressionException. Any pulse input uses 10000 regardless of signal or
        /// conversion.
        /// </summary>
        private static decimal GetInputFullScale(InputType inputType, InputSignalType signalType, ConversionType conversion) => (inputType, signalType, conversion) switch
        {
            (InputType.Analog, InputSignalType.LowVoltage, ConversionType.DC) => 2.2m,
            (InputType.Analog, InputSignalType.LowVoltage, ConversionType.RMS) => 1.6m,
            (InputType.Analog, InputSignalType.MediumVoltage, ConversionType.DC) => 76m,
            (InputType.Analog, InputSignalType.MediumVoltage, ConversionType.RMS) => 54m,
            (InputType.Analog, InputSignalType.HighVoltage, ConversionType.DC) => 3000m,
            (InputType.Analog, InputSignalType.HighVoltage, ConversionType.RMS) => 2000m,
            (InputType.Analog, InputSignalType.LowCurrent, ConversionType.DC) => 16e-3m,
            (InputType.Analog, InputSignalType.LowCurrent, ConversionType.RMS) => 11.6e-3m,
            (InputType.Analog, InputSignalType.MediumCurrent, ConversionType.DC) => 584e-3m,
            (InputType.Analog, InputSignalType.MediumCurrent, ConversionType.RMS) => 414e-3m,
            (InputType.Analog, InputSignalType.HighCurrent, ConversionType.DC) => 20m,
            (InputType.Analog, InputSignalType.HighCurrent, ConversionType.RMS) => 20m,
            (InputType.Pulse, _, _) => 10000m,
        };

        private static decimal GetOutputFullscale(BasicSignalType outputType) => outputType switch
        {
            BasicSignalType.Current => 20e-3m,
            BasicSignalType.Voltage => 20m,
            BasicSignalType.Pulse => 10_000,
        };

        /// <summary>
        /// Auto and Current switch the relays through Routing. Manual shows the wiring instructions
        /// and treats Cancel as failure. Any other mode passes straight through as success.
        /// </summary>
        private static async Task<bool> Route(SweepTypes mode, UserSettings settings, Routing route)
        {
            switch (mode)
            {
            case SweepTypes.Auto or SweepTypes.Current:
                if ((!await route?.Route(settings))) return false;
                break;
            case SweepTypes.Manual:
                DialogResult result = MessageBox.Show(
                    text: GetManualRouteString(settings),
                    caption: "Connection",
                    buttons: MessageBoxButtons.OKCancel,
                    icon: MessageBoxIcon.Warning
                    );
                if (result == DialogResult.Cancel) return false;
                break;
            }

            return true;
        }

        /// <summary>
        /// Translates a list entry into the UserSettings that routing, programming and the error
        /// margin need.
        /// </summary>
        private static UserSettings UserSettingsFromSweep(CollectedSweep sweep)
        {
            BasicSignalType signalType;

            var input = sweep.InputSweep;
            var output = sweep.OutputSweep;

            signalType = input.Type switch
            {
                SweepInputType.Voltage => BasicSignalType.Voltage,
                SweepInputType.Current => BasicSignalType.Current,
                SweepInputType.Pulses => BasicSignalType.Pulse,
            };

            // A positive frequency means RMS and zero means DC; a negative frequency matches no
            // arm and throws. Every entry built in the constructor uses the default frequency 0,
            // so they all come out DC.
            var conversion = input.Frequency switch
            {
                > 0 => ConversionType.RMS,
                0 => ConversionType.DC,
            };

            // The larger magnitude picks the PCV20 input range: -38..38 gives 38, and 4e-3..20e-3
            // gives 0.02.
            var highestInput = Math.Max(Math.Abs(input.Start), Math.Abs(input.End));

            var outputSignalType = output.Type switch
            {
                SweepOutputType.Voltage => BasicSignalType.Voltage,
                SweepOutputType.Current => BasicSignalType.Current,
            };

            var settings = new UserSettings
            {
                Input = PCV20Constants.GetPCV20Input(signalType, conversion, highestInput),
                BasicInput = signalType,
                Output = outputSignalType,
                ConversionSpeed = ConversionSpeed.Standard,
                InputHigh = input.End,
                InputLow = input.Start,
                OutputHigh = output.End,
                OutputLow = output.Start,
                ClampOutput = true
            };
            return settings;
        }

        /// <summary>
        /// Example: input MediumVoltage with output Voltage gives "Connect Voltage Output From
        /// Calibrator to MediumVoltage on the PCV20. And Connect Voltage Output to the DMM". The
        /// second and fourth parts are enum names.
        /// </summary>
        private static string GetManualRouteString(UserSettings settings)
        {
            var s = "Connect ";
            s += settings.Input switch
            {
                InputSignalType.LowVoltage or InputSignalType.MediumVoltage or InputSignalType.HighVoltage => "Voltage",
                InputSignalType.LowCurrent or InputSignalType.MediumCurrent => "Low Current",
                InputSignalType.HighCurrent => "High Current",
            };

            s += " Output From Calibrator to ";
            s += settings.Input.ToString();
            s += " on the PCV20. And Connect ";
            s += settings.Output.ToString();

            s += " Output to the DMM";
            return s;
        }

        /// <summary>
        /// Load must come before RunTests so finished sweeps are skipped, and Save runs after it so
        /// the newly set flags reach the file.
        /// </summary>
        public static async Task Test(EndUser endUser, SweepTypes mode, UserSettings user = null)
        {

            var sweeps = new SweepManager();
            await sweeps.Load();

            await sweeps.RunTests(mode, user);

            await sweeps.Save();
        }


    }

    /// <summary>
    /// Delta has no backing field, so it takes no part in record equality. It is written to JSON
    /// but, having no setter, is not read back.
    /// </summary>
    public record InputSweep
    {
        public InputSweep (SweepInputType type, decimal start, decimal end, decimal frequency = 0)
        {
            Type = type;
            Start = start;
            End = end;
            Frequency = frequency;
        }

        /// <summary>
        /// Writes the enum by name rather than by number in tests.txt.
        /// </summary>
        [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
        public SweepInputType Type { get; set; }
        public decimal Delta => Math.Abs(Start - End);
        public decimal Start { get; set; }
        public decimal End { get; set; }
        public decimal Frequency { get; set; }
    }
    public record OutputSweep
    {
        public OutputSweep(SweepOutputType type, decimal start, decimal end)
        {
            Type = type;
            Start = start;
            End = end;
        }
        [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
        public SweepOutputType Type { get; set; }
        public decimal Start { get; set; }
        public decimal End { get; set; }
        public decimal Delta => Math.Abs(Start - End);
    }
    /// <summary>
    /// A plain class, compared by reference; Load matches entries through their InputSweep and
    /// OutputSweep instead. UserSettings is not set by the constructor.
    /// </summary>
    public class CollectedSweep
    {
        public CollectedSweep(InputSweep inputSweep, OutputSweep outputSweep)
        {
            InputSweep = inputSweep;
            OutputSweep = outputSweep;
            Finished = false;
        }
        public InputSweep   InputSweep  { get; set; }
        public OutputSweep  OutputSweep { get; set; }
        public bool Finished        { get; set; }
        public UserSettings UserSettings    { get; set; }
    }
}
