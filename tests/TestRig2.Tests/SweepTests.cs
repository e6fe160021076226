/*
 * Checks sweep progress and the sweep runs against the rig. SweepManager keeps its list of sweeps,
 * 51 by default, as JSON in tests.txt in Documents, and each run adds a numbered sheet to
 * caldata.xlsx. Progress rewrites that file with a chosen number of sweeps already finished, and
 * Calibrated loads the nominal calibration lines, so the expected readings are known in advance.
 * CalibratorCompensationTests needs the DMM wired to the calibrator; it checks sweeps.txt, in
 * which CalibratorCompensation keeps the measured values for each input range.
 */
using System.Text.Json;
using ClosedXML.Excel;
using TestRig2.Calibration;
using TestRig2.LinearAlgebra;
using TestRig2.SweepTests;
using WelbeZa.TestEquipment;

namespace TestRig2.Tests;

[Collection("Rig")]
public class SweepTests(Rig rig)
{
    /// <summary>
    /// Shared with CalibratorCompensationTests, which reads the same files.
    /// </summary>
    internal static readonly string documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
    static readonly string progress = Path.Combine(documents, "tests.txt");

    /// <summary>
    /// tests.txt as SweepManager writes it, with the first <paramref name="finished"/> sweeps marked
    /// finished.
    /// </summary>
    static async Task<List<CollectedSweep>> Progress(int finished)
    {
        // Deleting the file makes Load write the default list, which is then read back, marked and
        // saved again.
        File.Delete(progress);
        await new SweepManager().Load();
        var sweeps = JsonSerializer.Deserialize<List<CollectedSweep>>(File.ReadAllText(progress))!;
        sweeps.Take(finished).ToList().ForEach(x => x.Finished = true);
        File.WriteAllText(progress, JsonSerializer.Serialize(sweeps));
        return sweeps;
    }

    static List<CollectedSweep> SavedProgress() => JsonSerializer.Deserialize<List<CollectedSweep>>(File.ReadAllText(progress))!;

    /// <summary>
    /// The module calibrated with the rig's nominal lines.
    /// </summary>
    static async Task Calibrated(EndUser window)
    {
        // One nominal line per calibration kind. The low-current input line of 3772721.5 and the
        // voltage output line are the ones the current-sweep expectations below are built on.
        var nominal = new Dictionary<CalibrationData, Linear>
        {
            [CalibrationData.InputLowVoltage] = new(18201.072, 38.494),
            [CalibrationData.InputMediumVoltage] = new(770.2043, 76.501),
            [CalibrationData.InputHighVoltage] = new(18.96872, 76.1026),
            [CalibrationData.InputLowCurrent] = new(3772721.5, 265.486),
            [CalibrationData.InputMediumCurrent] = new(56334.56, 134.489),
            [CalibrationData.InputHighCurrent] = new(2265.611, 446.117),
            [CalibrationData.InputPulse] = new(1.009601, 0d),
            [CalibrationData.OutputVoltage] = new(-0.00031482827, 10.331945),
            [CalibrationData.OutputCurrent] = new(0.00000031803407, 0.0000366619),
            [CalibrationData.OutputPulse] = new(1.009601, 0d),
        };
        foreach (var calibration in nominal)
            Assert.True(await window.pcv20Module!.SetCalibrationData(calibration.Key, calibration.Value));
    }

    /// <summary>
    /// Sheets are named "0", "1" and so on in the order they are added, so the newest is the one
    /// named after the sheet count minus one.
    /// </summary>
    internal static IXLWorksheet NewestSheet(XLWorkbook workbook) => workbook.Worksheets.Single(x => x.Name == (workbook.Worksheets.Count - 1).ToString());

    [Fact]
    public async Task SavedProgressIsReadBackWhole()
    {
        var saved = await Progress(finished: 50);
        var manager = new SweepManager();
        await manager.Load();
        await manager.Save();
        Assert.Equal(saved.Select(x => x.Finished), SavedProgress().Select(x => x.Finished));
        // The default list holds 51 sweeps; the first 50 are marked finished.
        Assert.Equal(51, saved.Count);
    }

    [Fact]
    public async Task UnreadableProgressIsKeptAsABackupAndTheOperatorIsTold()
    {
        File.WriteAllText(progress, "not json");
        using (var person = new Operator())
        {
            await new SweepManager().Load();
            Assert.Single(person.Messages);
            // The message names the backup copy made of the unreadable file.
            Assert.Contains("tests.txt.bak", person.Messages[0]);
        }
        Assert.Equal("not json", File.ReadAllText(progress + ".bak"));
        // After the backup, a fresh default list of 51 sweeps is saved in its place.
        Assert.Equal(51, SavedProgress().Count);
    }

    [Fact]
    public async Task CurrentSweepOfTheEnteredSettingsWritesASheetOfElevenPoints()
    {
        var window = await rig.Connect();
        await Calibrated(window);
        var settings = new UserSettings(InputSignalType.LowCurrent, BasicSignalType.Voltage, ConversionSpeed.Standard,
            ConversionType.DC, 0.008m, 0, 10, 0, clampOutput: true);
        Assert.Equal(ProgramErrors.None, await new CalcAndProgram(window).CalcAndSendSettings(settings, window.pcv20Module!));

        await SweepManager.Test(window, SweepTypes.Current, settings);

        using var workbook = new XLWorkbook(Path.Combine(documents, "caldata.xlsx"));
        var sheet = NewestSheet(workbook);
        // The raw values go below the formatted ones: header at row 27, eleven points under it.
        Assert.Equal(new[] { "Input Value", "Output", "Expected", "Difference" }, Enumerable.Range(1, 4).Select(x => sheet.Cell(27, x).GetString()));
        // The eleven points run from 0 to 0.008 A in ten steps.
        var inputs = Enumerable.Range(28, 11).Select(x => sheet.Cell(x, 1).GetDouble()).ToList();
        Assert.Equal(0.008, inputs.Last(), 9);
        // Row 39 is empty, so the sweep wrote exactly eleven points.
        Assert.True(sheet.Cell(39, 1).IsEmpty());
        foreach (var row in Enumerable.Range(28, 11))
        {
            // 0 to 0.008 A mapped onto 0 to 10 V gives a gain of 10 / 0.008 = 1250 V per A.
            Assert.Equal(sheet.Cell(row, 1).GetDouble() * 1250, sheet.Cell(row, 2).GetDouble(), 0.001);
            Assert.InRange(sheet.Cell(row, 4).GetDouble(), -0.001, 0.001);
        }
    }

    [Fact]
    public async Task AutoProgramsRoutesAndSweepsWhatIsLeftThenSaysAllIsDone()
    {
        var window = await rig.Connect();
        await Calibrated(window);
        // Only the last of the 51 sweeps is left to run.
        await Progress(finished: 50);
        using var person = new Operator();

        var run = SweepManager.Test(window, SweepTypes.Auto);
        // Task.WhenAny returns the run only if it ends within six minutes; otherwise the delay
        // wins and the test fails.
        Assert.Same(run, await Task.WhenAny(run, Task.Delay(TimeSpan.FromMinutes(6))));
        await run;

        Assert.Equal(new[] { "All tests are done" }, person.Messages);
        Assert.All(SavedProgress(), x => Assert.True(x.Finished));
        // The module keeps the settings of the last sweep: 4 to 20 mA medium-current DC in, 0 to
        // 10 V out.
        Assert.Equal(PCV20Constants.CreateSettingsString(new UserSettings(InputSignalType.MediumCurrent, BasicSignalType.Voltage,
            ConversionSpeed.Standard, ConversionType.DC, 20e-3m, 4e-3m, 10, 0, true)), await window.pcv20Module!.GetSettingsString());
        using var workbook = new XLWorkbook(Path.Combine(documents, "caldata.xlsx"));
        var sheet = NewestSheet(workbook);
        // The first row is 4 mA giving 0 V, and the last row, row 38, is 20 mA giving 10 V.
        Assert.Equal(0.004, sheet.Cell(28, 1).GetDouble(), 9);
        Assert.Equal(0, sheet.Cell(28, 2).GetDouble(), 0.01);
        Assert.Equal(0.02, sheet.Cell(38, 1).GetDouble(), 9);
        Assert.Equal(10, sheet.Cell(38, 2).GetDouble(), 0.01);
    }

    [Fact]
    public async Task ManualSweepsWhileTheOperatorConfirmsTheWiring()
    {
        var window = await rig.Connect();
        await Progress(finished: 0);
        int prompts = 0;
        // The first wiring prompt is confirmed and every later one is cancelled.
        using var person = new Operator(_ => prompts++ == 0 ? DialogResult.OK : DialogResult.Cancel);

        await SweepManager.Test(window, SweepTypes.Manual);

        Assert.Equal(2, person.Messages.Count);
        Assert.StartsWith("Connect Voltage Output From Calibrator to HighVoltage", person.Messages[0]);
        // Only the sweep whose wiring was confirmed is marked finished; a cancelled prompt stops
        // the run.
        Assert.Equal(new[] { true, false, false }, SavedProgress().Take(3).Select(x => x.Finished));
    }
}

[Collection("Rig")]
[Trait("Wiring", "DmmOnCalibrator")]
public class CalibratorCompensationTests(Rig rig)
{
    [Fact]
    public async Task SweepMeasuresTheRangesNotYetCalibratedAndSavesThem()
    {
        var compensation = new CalibratorCompensation();
        File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "sweeps.txt"));
        await compensation.Load();
        foreach (InputSignalType range in Enum.GetValues(typeof(InputSignalType)))
            compensation.GetSweep(range).CalibratedValues = range is not (InputSignalType.LowVoltage or InputSignalType.HighVoltage);
        // The calibrator refuses 1001 V, so the high voltage sweep stops at its second point.
        compensation.GetSweep(InputSignalType.HighVoltage).Expected = [1m, 1001m];
        compensation.GetSweep(InputSignalType.HighVoltage).Actual = [1m, 1001m];
        await compensation.Save();
        await rig.Connect();
        using var person = new Operator();

        await CalibratorCompensation.SweepCalAndSave();

        // One wiring prompt appears for each kind of wire, in this order.
        Assert.Equal(new[] { "Connect Voltage Wire", "Connect Low Current Wire", "Connect High Current Wire" }, person.Messages);
        var saved = new CalibratorCompensation();
        await saved.Load();
        var swept = saved.GetSweep(InputSignalType.LowVoltage);
        Assert.True(swept.CalibratedValues);
        Assert.Equal(CalibratorCompensation.GetSweepStandard(InputSignalType.LowVoltage), swept.Expected);
        // With the DMM reading the calibrator, each measured value matches its standard value
        // within 1e-6.
        Assert.Equal(swept.Expected.Select(x => (double)x), swept.Actual.Select(x => (double)x), new ToleranceComparer(1e-6));
        // High current was marked as calibrated, so its stored values are the defaults, not new
        // readings.
        Assert.Equal(CalibratorCompensation.GetSweepStandard(InputSignalType.HighCurrent), saved.GetSweep(InputSignalType.HighCurrent).Actual);
        // Because the high-voltage sweep stopped partway, that range stays marked uncalibrated.
        Assert.False(saved.GetSweep(InputSignalType.HighVoltage).CalibratedValues);
        Assert.False(T1000.Open()!.OutputOn);
    }

    [Fact]
    public async Task AFileLackingARangeLoadsWithItsDefaultsAndKeepsTheStoredRanges()
    {
        var path = Path.Combine(SweepTests.documents, "sweeps.txt");
        File.Delete(path);
        File.Delete(path + ".bak");
        var compensation = new CalibratorCompensation();
        await compensation.Load();
        compensation.GetSweep(InputSignalType.LowVoltage).Actual = [1.2m, 0.9m];
        await compensation.Save();
        // The high-current range is removed from the saved file by hand, to mimic a file that
        // lacks it.
        var stored = JsonSerializer.Deserialize<Dictionary<InputSignalType, CompensatedValues>>(File.ReadAllText(path))!;
        stored.Remove(InputSignalType.HighCurrent);
        File.WriteAllText(path, JsonSerializer.Serialize(stored, new JsonSerializerOptions { WriteIndented = true }));

        using (var person = new Operator())
        {
            await new CalibratorCompensation().Load();
            Assert.Empty(person.Messages);
        }

        var saved = JsonSerializer.Deserialize<Dictionary<InputSignalType, CompensatedValues>>(File.ReadAllText(path))!;
        // Load wrote the file back with every range, so the count equals the number of
        // InputSignalType values.
        Assert.Equal(Enum.GetValues(typeof(InputSignalType)).Length, saved.Count);
        Assert.Equal(new[] { 1.2m, 0.9m }, saved[InputSignalType.LowVoltage].Actual);
        Assert.Equal(CalibratorCompensation.GetSweepStandard(InputSignalType.HighCurrent), saved[InputSignalType.HighCurrent].Actual);
        // A file that is merely missing a range is not treated as unreadable, so no backup is made
        // and no message is shown.
        Assert.False(File.Exists(path + ".bak"));
    }

    [Fact]
    public async Task SweepFromHighToLowDescendsToTheEndValue()
    {
        await rig.Connect();
        // Counts 10 divides the range into ten steps, giving eleven points.
        var sweep = new SweepParams { Counts = 10, Delay = 0 };
        sweep.Input = new() { SignalType = Sweeper.SignalTypes.Voltage, StartValue = 1, EndValue = 0 };
        sweep.Output = new() { SignalType = Sweeper.SignalTypes.Voltage, StartValue = 1, EndValue = 0 };

        await new Sweeper().Sweep(sweep);

        using var workbook = new XLWorkbook(Path.Combine(SweepTests.documents, "caldata.xlsx"));
        var sheet = SweepTests.NewestSheet(workbook);
        // The inputs fall from 1 to 0 in steps of 0.1.
        Assert.Equal(Enumerable.Range(0, 11).Select(x => 1 - x / 10.0), Enumerable.Range(28, 11).Select(x => sheet.Cell(x, 1).GetDouble()), new ToleranceComparer(1e-9));
        Assert.Equal(0, sheet.Cell(38, 2).GetDouble(), 0.001);
    }

    class ToleranceComparer(double tolerance) : IEqualityComparer<double>
    {
        public bool Equals(double x, double y) => Math.Abs(x - y) <= tolerance;
        /// <summary>
        /// Every value gets the same hash, so comparisons always fall through to Equals; a
        /// tolerance comparison gives no hash that could tell close values apart.
        /// </summary>
        public int GetHashCode(double obj) => 0;
    }
}
