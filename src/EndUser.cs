/*
 * Holds the main window for one PCV20 bench. On startup, parameterless UserSettings fill the form,
 * so those defaults must lie inside each box's items and range. Each button starts an async bench
 * job with a UserSettings snapshot read at the moment of the click; the job reports back through
 * Log and the progress-bar methods. When the window is first shown, UpdateConnection opens the rig
 * and sets pcv20Module, which the Program job and the tests depend on. Closing the window disposes
 * TRMManager. The calibration token source is shared between Calibrate and Stop: Stop cancels
 * whichever run was started last.
 */
using TestRig2.Calibration;
using TestRig2.ErrorHandling;
using TestRig2.SweepTests;
using TestRig2.TRM_Modules;

namespace TestRig2
{
    /// <summary>
    /// The main window: the settings for one PCV20, a button for each bench job, a progress bar
    /// and a log. It connects to the rig when it opens and releases the modules when it closes.
    /// </summary>
    internal class EndUser : Form
    {
        /// <summary>
        /// Overwritten on every UpdateConnection, so it stays null until the window has been shown,
        /// and again whenever PCV20.Open finds nothing; ProgramModule checks for null before using
        /// it.
        /// </summary>
        public PCV20? pcv20Module;

        /// <summary>
        /// Each box lists every value of its enum and accepts nothing typed in, so SelectedItem can
        /// always be cast back to that enum type.
        /// </summary>
        readonly ComboBox input = Choice<InputSignalType>(), output = Choice<BasicSignalType>(),
            conversionSpeed = Choice<ConversionSpeed>(), conversionType = Choice<ConversionType>(),
            pulseType = Choice<PulseType>();
        readonly NumericUpDown inputHigh = Number(), inputLow = Number(), outputHigh = Number(),
            outputLow = Number(), pulseWidth = Number();
        readonly CheckBox clampOutput = new() { Text = "Clamp output", AutoSize = true },
            flashFirmware = new() { Text = "Flash firmware", AutoSize = true, Checked = true };
        readonly Label wiring = new() { AutoSize = true };
        /// <summary>
        /// With a Step of 1, nine PerformStep calls take the bar from zero to full; the programming
        /// test expects a value of 9 once a write has finished.
        /// </summary>
        readonly ProgressBar progressBar = new() { Width = 520, Maximum = 9, Step = 1 };
        readonly TextBox log = new() { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
        /// <summary>
        /// A new source replaces this one on every Calibrate click, so Stop cancels only the latest
        /// run; before the first run it is null and Stop only runs the cleanup.
        /// </summary>
        CancellationTokenSource? calibration;

        public EndUser()
        {
            Text = "TestRig2" + new BuildDate().ToString;
            ClientSize = new Size(560, 640);

            // A NumericUpDown throws if Value is set outside its Minimum and Maximum, so every
            // numeric default must lie within ±1000.
            var defaults = new UserSettings();
            (input.SelectedItem, output.SelectedItem) = (defaults.Input, defaults.Output);
            (conversionSpeed.SelectedItem, conversionType.SelectedItem) = (defaults.ConversionSpeed, defaults.ConversionType);
            (inputHigh.Value, inputLow.Value, outputHigh.Value, outputLow.Value) = (defaults.InputHigh, defaults.InputLow, defaults.OutputHigh, defaults.OutputLow);
            (clampOutput.Checked, pulseType.SelectedItem, pulseWidth.Value) = (defaults.ClampOutput, defaults.PulseType, defaults.PulseWidth);
            input.SelectedIndexChanged += (s, e) => ShowWiring();
            output.SelectedIndexChanged += (s, e) => ShowWiring();
            // The defaults above were selected before these handlers were attached, so no change
            // event fired for them; this call writes the first wiring text.
            ShowWiring();

            var fields = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Dock = DockStyle.Top };
            // The table fills two columns left to right, giving one label and its control per row;
            // the empty label keeps the clamp check box in the control column.
            foreach (var (name, control) in new (string, Control)[]
            {
                ("Input", input), ("Input high", inputHigh), ("Input low", inputLow),
                ("Output", output), ("Output high", outputHigh), ("Output low", outputLow),
                ("Conversion type", conversionType), ("Conversion speed", conversionSpeed),
                ("Pulse type", pulseType), ("Pulse width", pulseWidth), ("", clampOutput), ("Wiring", wiring),
            })
            {
                fields.Controls.Add(new Label { Text = name, AutoSize = true, Anchor = AnchorStyles.Left });
                fields.Controls.Add(control);
            }

            var buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top };
            // The firmware check box sits beside Calibrate because AutoCalibration reads it when
            // that button is clicked; the sweep buttons take a fresh Settings() each time they are
            // pressed.
            buttons.Controls.AddRange(new Control[]
            {
                Button("Program", ProgramModule),
                Button("Calibrate", AutoCalibration), flashFirmware,
                Button("Stop", StopCalibration),
                Button("Calibrator sweep", CalibratorCompensation.SweepCalAndSave),
                Button("Sweep Auto", () => SweepManager.Test(this, SweepTypes.Auto, Settings())),
                Button("Sweep Manual", () => SweepManager.Test(this, SweepTypes.Manual, Settings())),
                Button("Sweep Current", () => SweepManager.Test(this, SweepTypes.Current, Settings())),
                progressBar,
            });

            // WinForms docks controls in reverse order of addition, so fields, added last, take
            // the top edge, the buttons sit below them and the log fills whatever is left.
            Controls.Add(log);
            Controls.Add(buttons);
            Controls.Add(fields);

            // The connection is made only once the window is visible, so its log lines appear in
            // the shown window; the tests pump messages until this first log text arrives.
            Shown += async (s, e) => await UpdateConnection(false);
            FormClosed += (s, e) => TRMManager.Dispose();
        }

        /// <summary>
        /// Finds the rig's modules that are new since the last call and picks up the PCV20. Unless
        /// silent, it logs what it found.
        /// </summary>
        public async Task UpdateConnection(bool silent)
        {
            // Any PCV20 object found earlier is replaced, even when silent is true; silent skips
            // only the log lines.
            await TRMManager.Initialize();
            pcv20Module = PCV20.Open();
            if (silent)
                return;
            if (TRMManager.Modules.Count == 0)
                Log("No rig modules found");
            foreach (var module in TRMManager.Modules)
                Log($"Found {module} on {module.PortName}");
        }

        /// <summary>
        /// Every message ends with a newline, so the latest line of the log is always followed by
        /// Environment.NewLine.
        /// </summary>
        public void Log(string message) => log.AppendText(message + Environment.NewLine);

        public void ProgressBarZero()
        {
            progressBar.Value = 0;
            // Resetting the colour undoes any colour set earlier through ProgressBarColor, so
            // every job starts with the default highlight.
            progressBar.ForeColor = SystemColors.Highlight;
        }

        public void ProgresBarIncrease() => progressBar.PerformStep();

        public void ProgresBarMaximum() => progressBar.Value = progressBar.Maximum;

        public void ProgressBarColor(Color color) => progressBar.ForeColor = color;

        /// <summary>
        /// The settings as entered; BasicInput follows Input through the constructor.
        /// </summary>
        UserSettings Settings() => new((InputSignalType)input.SelectedItem, (BasicSignalType)output.SelectedItem,
            (ConversionSpeed)conversionSpeed.SelectedItem, (ConversionType)conversionType.SelectedItem,
            inputHigh.Value, inputLow.Value, outputHigh.Value, outputLow.Value, clampOutput.Checked)
        {
            PulseType = (PulseType)pulseType.SelectedItem,
            PulseWidth = pulseWidth.Value,
        };

        async Task ProgramModule()
        {
            // Without a module nothing is calculated or sent; the message is logged and the job
            // ends normally.
            if (pcv20Module == null)
            {
                Log("Cannot find PCV20");
                return;
            }
            // The ProgramErrors result, ProgramErrors.None on success, is passed to
            // Error.ErrorMessage rather than thrown.
            Error.ErrorMessage(await new CalcAndProgram(this).CalcAndSendSettings(Settings(), pcv20Module));
        }

        async Task AutoCalibration()
        {
            calibration = new CancellationTokenSource();
            try
            {
                await new Calibrate(this).AutoCalibration(calibration.Token, flashFirmware.Checked);
            }
            catch (OperationCanceledException)
            {
                Log("Calibration stopped");
            }
        }

        async Task StopCalibration()
        {
            // Cancelling alone leaves the calibrator output on, as the stop test shows;
            // CalibCleanup switches it off, and it runs even when no calibration was started.
            calibration?.Cancel();
            await Calibrate.CalibCleanup();
        }

        void ShowWiring() => wiring.Text = $"input pin {PCV20Constants.InputPinText((InputSignalType)input.SelectedItem)}, "
            + $"output pin {PCV20Constants.OutputPinText((BasicSignalType)output.SelectedItem)}";

        /// <summary>
        /// A job that fails is logged rather than ending the program.
        /// </summary>
        Button Button(string text, Func<Task> job)
        {
            // The click handler is async void, so an exception that escaped it would reach the
            // message loop; catching it here records only its message in the log.
            var button = new Button { Text = text, AutoSize = true };
            button.Click += async (s, e) =>
            {
                try
                {
                    await job();
                }
                catch (Exception ex)
                {
                    Log("ERROR: " + ex.Message);
                }
            };
            return button;
        }

        static ComboBox Choice<T>() where T : Enum
        {
            // Enum.GetValues returns the values sorted by their numeric value, and that is the
            // order of the drop-down list.
            var box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
            foreach (var value in Enum.GetValues(typeof(T)))
                box.Items.Add(value);
            return box;
        }

        /// <summary>
        /// Allows four decimal places in 0.001 steps between −1000 and 1000, which bounds every
        /// range the operator can enter.
        /// </summary>
        static NumericUpDown Number() => new() { DecimalPlaces = 4, Minimum = -1000, Maximum = 1000, Increment = 0.001m, Width = 200 };
    }
}
