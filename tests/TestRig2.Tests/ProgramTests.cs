/*
 * Programs a PCV20 through CalcAndProgram and reads every setting back from the module. The
 * expected scale and offset are worked out from the module's own calibration lines, so the check
 * does not depend on which calibration the module holds.
 */
namespace TestRig2.Tests;

[Collection("Rig")]
public class ProgramTests(Rig rig)
{
    [Fact]
    public async Task ProgrammingWritesTheEnteredSettingsIntoTheModule()
    {
        var window = await rig.Connect();
        var pcv20 = window.pcv20Module!;
        var settings = new UserSettings(InputSignalType.MediumVoltage, BasicSignalType.Current, ConversionSpeed.Standard,
            ConversionType.DC, 10, 0, 0.02m, 0.004m, clampOutput: true);

        Assert.Equal(ProgramErrors.None, await new CalcAndProgram(window).CalcAndSendSettings(settings, pcv20));

        // Passes firmware version 1.20 together with the medium-voltage input line and the current
        // output line, the same inputs the programming run uses.
        var (expected, _, _) = PCV20Constants.GetScaleOffset(10, 0, 0.02m, 0.004m,
            await pcv20.GetCalibrationData(CalibrationData.InputMediumVoltage),
            await pcv20.GetCalibrationData(CalibrationData.OutputCurrent), BasicSignalType.Current, 1.20m);
        var (scaleOffset, _, _, settingsByte) = await pcv20.GetBasicSettings();
        // The settings byte must match this bit pattern for a clamped current output.
        Assert.Equal(0b0000_0100, settingsByte);
        // The slope must match to one part in a million; the intercept needs only 0.01.
        Assert.Equal(expected.Slope, scaleOffset.Slope, expected.Slope * 1e-6);
        Assert.Equal(expected.Intercept, scaleOffset.Intercept, 0.01);
        Assert.Equal(PCV20Constants.CreateSettingsString(settings), await pcv20.GetSettingsString());
        Assert.Equal((1024, 1000, 10), await pcv20.GetADCsettings());
        Assert.Equal(PCV20Constants.GetGateSettings(settings), await pcv20.GetGateSettings());
        Assert.EndsWith("WRITE SETTINGS SUCCESS" + Environment.NewLine, window.Text());
        // A finished write leaves the progress bar at its maximum of 9.
        Assert.Equal(9, window.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<ProgressBar>().Single().Value);
    }
}
