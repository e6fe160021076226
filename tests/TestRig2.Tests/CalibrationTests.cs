/*
 * Runs the full calibration against the connected rig through Calibrate, taking the same path the
 * Calibrate and Stop buttons use. The Operator object collects every message box shown during a
 * run, and the window's log shows how far the run got. The path file written here decides whether
 * programming can start, so every test that changes it writes it back afterwards.
 */
using TestRig2.Calibration;
using TestRig2.LinearAlgebra;
using WelbeZa.TestEquipment;

namespace TestRig2.Tests;

[Collection("Rig")]
public class CalibrationTests(Rig rig)
{
    /// <summary>
    /// The operator has picked the ipecmd stand-in once in the program's file dialog.
    /// </summary>
    static void IpecmdChosen() =>
        File.WriteAllText(Path.Combine(Application.UserAppDataPath, "MplabIcdcmdPath.txt"), Environment.GetEnvironmentVariable("IPECMD"));

    [Fact]
    public async Task AutoCalibrationFlashesFitsEveryRangeAndPassesTheFinalCheck()
    {
        IpecmdChosen();
        var window = await rig.Connect();
        var pcv20 = window.pcv20Module!;
        // Every range is reset to a default Linear, so the checks below pass only if calibration
        // fits each range again.
        foreach (CalibrationData type in Enum.GetValues(typeof(CalibrationData)))
            await pcv20.SetCalibrationData(type, new Linear());

        using (var person = new Operator())
        {
            await new Calibrate(window).AutoCalibration(CancellationToken.None, prog: true);
            // A successful run shows exactly one message box.
            Assert.Equal(new[] { "SUCCESS!!" }, person.Messages);
        }

        Assert.Contains("Programming successful", window.Text());
        foreach (CalibrationData type in Enum.GetValues(typeof(CalibrationData)))
            Assert.True(Calibrate.CheckIfWithinSpec(type, await pcv20.GetCalibrationData(type)), type.ToString());
        var outputVoltage = await pcv20.GetCalibrationData(CalibrationData.OutputVoltage);
        // 10.331945 is also the nominal intercept that SweepTests writes for the voltage output,
        // so the new fit must land within 0.001 of that nominal value.
        Assert.Equal(10.331945, outputVoltage.Intercept, 0.001);

        await Calibrate.CalibCleanup();
        Assert.False(T1000.Open()!.OutputOn);
    }

    /// <summary>
    /// The tool fails, or none is chosen in the file dialog.
    /// </summary>
    [Theory]
    [InlineData("/bin/false", "")]
    [InlineData("", "MPLab ipecmd.exe not found")]
    public async Task FailedProgrammingStopsTheCalibration(string tool, string message)
    {
        // /bin/false runs and fails, producing an empty first message; an empty path leads to the
        // not-found message instead. In both cases programming fails and the calibration stops.
        File.WriteAllText(Path.Combine(Application.UserAppDataPath, "MplabIcdcmdPath.txt"), tool);
        var window = await rig.Connect();
        try
        {
            using var person = new Operator();
            await new Calibrate(window).AutoCalibration(CancellationToken.None, prog: true);
            Assert.Equal(new[] { message, "Error programming PCV20" }, person.Messages.Select(x => x.Trim()));
        }
        finally
        {
            // Restores a working tool path even when an assertion fails, so the tests that follow
            // can still program.
            IpecmdChosen();
        }
        // The run has to end before it starts waiting for the device to boot.
        Assert.DoesNotContain("waiting for device boot", window.Text());
    }

    [Fact]
    public async Task StopCancelsCalibrationAndSwitchesTheCalibratorOff()
    {
        var window = await rig.Connect();
        using var person = new Operator();
        using var stop = new CancellationTokenSource();
        var calibration = new Calibrate(window).AutoCalibration(stop.Token, prog: false);
        // Stopped during the first input sweep, with the calibrator's output on.
        for (int i = 0; i < 1200 && !window.Text().Contains("Read "); i++)
            await Task.Delay(100);
        stop.Cancel();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => calibration);
        Assert.Empty(person.Messages);
        // Cancelling leaves the calibrator output on; only CalibCleanup switches it off.
        Assert.True(T1000.Open()!.OutputOn);
        await Calibrate.CalibCleanup();
        Assert.False(T1000.Open()!.OutputOn);
    }
}
