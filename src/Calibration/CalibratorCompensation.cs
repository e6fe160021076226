/*
 * Keeps, for each input range, calibrator set points paired with what a RIGOL multimeter read at
 * them, stored as indented JSON in sweeps.txt under the user's Documents folder. Load reads the
 * file or seeds missing ranges with uncorrected defaults. GenerateSweep walks the operator through
 * wiring and drives the T1000 calibrator through each range, and Save writes the result back.
 * SweepCalAndSave runs these three in that order. CompensatedValues holds the paired lists and a
 * flag telling whether the readings came from a finished sweep.
 */
using System.Runtime.Versioning;
using System.Text.Json;
using WelbeZa.TestEquipment;
using TestRig2.BaseModules;
using TestRig2.ErrorHandling;

namespace TestRig2.Calibration;

[SupportedOSPlatform("windows")]
internal class CalibratorCompensation
{
    private readonly JsonSerializerOptions options;
    private readonly string filepath;
    private static readonly string  filename = "sweeps.txt";
    private readonly string dmmID = "DM3R202701488";
    private Dictionary<InputSignalType, CompensatedValues> sweepInfo = new ();
    /// <summary>
    /// Gives nine set points per range, symmetric about zero: positive maximum first, zero in the
    /// middle, negative maximum last.
    /// </summary>
    public static List<decimal> GetSweepStandard(InputSignalType signalType)
    {
        return signalType switch
        {
            InputSignalType.LowVoltage => [1.1m, 0.825m, 0.55m, 0.275m, 0m, -0.275m, -0.55m, -0.825m, -1.1m],
            InputSignalType.MediumVoltage => [38m, 28.5m, 19m, 9.5m, 0.0m, -9.5m, -19m, -28.5m, -38m],
            InputSignalType.HighVoltage => [1000m, 750m, 500m, 250m, 0m, -250m, -500m, -750m, -1000m],
            InputSignalType.LowCurrent => [0.008m, 0.006m, 0.004m, 0.002m, 0m, -0.002m, -0.004m, -0.006m, -0.008m],
            InputSignalType.MediumCurrent => [0.29m, 0.22m, 0.15m, 0.07m, 0m, -0.07m, -0.15m, -0.22m, -0.29m],
            InputSignalType.HighCurrent => [10.00m, 7.5m, 5.00m, 2.50m, 0m, -2.50m, -5.00m, -7.50m, -10.00m]
        };
    }

    public CalibratorCompensation()
    {
        string folder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        filepath = Path.Combine(folder, filename);
        options = new JsonSerializerOptions { WriteIndented = true };
    }
    
    /// <summary>
    /// Without a file, sweepInfo is still empty, so CreateNewFile seeds all six ranges and writes
    /// the file.
    /// </summary>
    public async Task Load()
    {
        if (!File.Exists(filepath))
        {
            await CreateNewFile();
            return;
        }
        try
        {
            string json;
            using (StreamReader stream = new(filepath)) json = await stream.ReadToEndAsync();
            sweepInfo = JsonSerializer.Deserialize<Dictionary<InputSignalType, CompensatedValues>>(json);
            // A range that the file lacks gets the defaults.
            if (sweepInfo.Count < Enum.GetValues(typeof(InputSignalType)).Length) await CreateNewFile();
        }
        catch (Exception ex)
        {
            // A file that can't be read is kept as sweeps.txt.bak and the operator is told, before
            // fresh defaults are written over it.
            File.Copy(filepath, filepath + ".bak", true);
            Error.ErrorMessage($"{filepath} could not be read and is kept as {filepath}.bak: {ex.Message}");
            await CreateNewFile();
        }
    }
    
    /// <summary>
    /// Seeds every range not yet held with actual equal to expected, so uncalibrated data applies
    /// no correction.
    /// </summary>
    private async Task CreateNewFile()
    {
        foreach (InputSignalType cal in Enum.GetValues(typeof(InputSignalType)))
        {
            if (sweepInfo.ContainsKey(cal)) continue;
            CompensatedValues cv = new CompensatedValues();
            List<decimal> points = GetSweepStandard(cal);
            foreach (var point in points)
            {
                cv.Add(point);
            }
            sweepInfo[cal] = cv;
        }
        await Save();
    }

    public async Task Save()
    {
        // The file is overwritten from the start; disposing in finally releases it even if
        // serialization throws.
        StreamWriter stream = new StreamWriter(filepath);
        try
        {
            string json = JsonSerializer.Serialize(sweepInfo, options);
            await stream.WriteAsync(json);
        }
        finally
        {
            stream.Dispose();
        }
    }
    
    /// <summary>
    /// Each prompt gates the ranges that use that wiring. Cancel returns at once, leaving ranges
    /// already swept updated in memory only, and SweepCalAndSave still saves them afterwards.
    /// Ranges already marked calibrated come back unchanged from Sweep.
    /// </summary>
    public async Task GenerateSweep()
    {
        T1000 calib = T1000.Open();
        RIGOL_DM3058E dmm = RIGOL_DM3058E.Open(dmmID);
        var result = MessageBox.Show("Connect Voltage Wire",  "Connection", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);
        if (result == DialogResult.Cancel) return;
        sweepInfo[InputSignalType.LowVoltage] = await Sweep(SweepStyle.Voltage, calib, dmm, sweepInfo[InputSignalType.LowVoltage]);
        sweepInfo[InputSignalType.MediumVoltage] = await Sweep(SweepStyle.Voltage, calib, dmm, sweepInfo[InputSignalType.MediumVoltage]);
        sweepInfo[InputSignalType.HighVoltage] = await Sweep(SweepStyle.Voltage, calib, dmm, sweepInfo[InputSignalType.HighVoltage]);
        result = MessageBox.Show("Connect Low Current Wire",  "Connection", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);
        if (result == DialogResult.Cancel) return;
        sweepInfo[InputSignalType.LowCurrent] = await Sweep(SweepStyle.Current, calib, dmm, sweepInfo[InputSignalType.LowCurrent]);
        sweepInfo[InputSignalType.MediumCurrent] = await Sweep(SweepStyle.Current, calib, dmm, sweepInfo[InputSignalType.MediumCurrent]);
        result = MessageBox.Show("Connect High Current Wire",  "Connection", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);
        if (result == DialogResult.Cancel) return;
        sweepInfo[InputSignalType.HighCurrent] = await Sweep(SweepStyle.Current, calib, dmm, sweepInfo[InputSignalType.HighCurrent]);
    }
    
    private static async Task<CompensatedValues> Sweep(SweepStyle sweep, T1000 calib, RIGOL_DM3058E rigol, CompensatedValues compensatedValues)
    {
        // A range that already holds a finished sweep is not measured again.
        if (compensatedValues.CalibratedValues) return compensatedValues;
        compensatedValues.ResetActual();
        List<decimal> points = compensatedValues.Expected;
        // The largest magnitude among the set points: 1.1 for LowVoltage, 1000 for HighVoltage.
        decimal maxValue = points.Select(Math.Abs).Max();
        CompensatedValues newCompensationValue = new CompensatedValues();
        decimal oldValue = 0m;
        CancellationToken token = new CancellationToken();
        // A first reading is taken and thrown away; only readings inside the loop are stored.
        _ = sweep switch
        {
            SweepStyle.Current => rigol.Measure(RIGOL_DM3058E.SignalTypes.CurrentDC),
            SweepStyle.Voltage => rigol.Measure(RIGOL_DM3058E.SignalTypes.VoltageDC)
        };
        T1000.SignalType type = sweep switch
        {
            SweepStyle.Current => T1000.SignalType.Current,
            SweepStyle.Voltage => T1000.SignalType.Voltage,
            _ => throw new NotImplementedException()
        };
        await Task.Delay(1000);
        foreach (decimal point in points)
        {
            // Only the HighVoltage points exceed 100, so only that sweep passes 0 as the last
            // argument instead of maxValue.
            if (sweep == SweepStyle.Voltage && maxValue > 100m)
            {
                // If the calibrator refuses a point, its output is switched off and the method
                // returns the previous values, so a partly run sweep is never stored.
                if (!await calib.SetWithFrequency(type, point, 0, true, 0m)) { await calib.Off(); return compensatedValues; }
            }
            else
            {
                if (!await calib.SetWithFrequency(type, point, 0, true, maxValue)) { await calib.Off(); return compensatedValues; }
            }
            
            // The wait is given the step from the previous point: starting from 0, LowVoltage
            // steps +1.1 first, then -0.275 per point.
            await Calibrate.Delay(sweep, point - oldValue, token);

            double reading = sweep switch
            {
                SweepStyle.Current => rigol.Measure(RIGOL_DM3058E.SignalTypes.CurrentDC),
                SweepStyle.Voltage => rigol.Measure(RIGOL_DM3058E.SignalTypes.VoltageDC)
            };
            
            // Each stored pair is set point and reading, in the order of Expected.
            newCompensationValue.Add(point, (decimal)reading);
            oldValue = point;
        }
        // Only a sweep that reached every point is flagged, which makes GetSweep use the readings
        // and later GenerateSweep calls skip it.
        newCompensationValue.CalibratedValues = true;
        await calib.Off();
        return newCompensationValue;
    }
    
    public static async Task SweepCalAndSave()
    {
        CalibratorCompensation compensation = new CalibratorCompensation();
        await compensation.Load();
        await compensation.GenerateSweep();
        await compensation.Save();
    }

    /// <summary>
    /// Throws KeyNotFoundException for a range not in sweepInfo, so Load should come first.
    /// </summary>
    public CompensatedValues GetSweep(InputSignalType signalType) => sweepInfo[signalType];

}

/// <summary>
/// Holds parallel lists where index i of Expected and of Actual belong to the same set point.
/// </summary>
public class CompensatedValues
{
    public void Add(decimal expectec, decimal actual)
    {
        expectedList.Add(expectec);
        actualList.Add(actual);
    }

    public void Add(decimal value)
    {
        actualList.Add(value);
        expectedList.Add(value);
    }
    
    private List<decimal> expectedList = new List<decimal>();

    /// <summary>
    /// The public setters let System.Text.Json fill the lists when sweeps.txt is read.
    /// </summary>
    public List<decimal> Expected
    {
        get => expectedList;
        set => expectedList = value;
    }

    private List<decimal> actualList = new List<decimal>();

    public List<decimal> Actual
    {
        get => actualList;
        set => actualList = value;
    }

    /// <summary>
    /// Uncalibrated data pairs each expected value with itself: for points [1.1, 0] it returns
    /// (1.1, 1.1) and (0, 0). Calibrated data needs Actual at least as long as Expected.
    /// </summary>
    public List<(decimal expected, decimal actual)> GetSweep()
    {
        List<(decimal, decimal)> sweeps = new ();
        for (int i = 0; i < expectedList.Count; i++)
        {
            sweeps.Add(CalibratedValues ? (expectedList[i], actualList[i]) : (expectedList[i], expectedList[i]));
        }
        return sweeps;
    }
    
    public void ResetActual()
    {
        // After this, both properties refer to one list object.
        actualList = expectedList;
    }
    
    /// <summary>
    /// Set by a completed Sweep and kept in the JSON with the lists.
    /// </summary>
    public bool CalibratedValues { get; set; } = false;
}
