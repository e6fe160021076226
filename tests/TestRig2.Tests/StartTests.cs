/*
 * Checks what the window does at startup and when it closes, with and without a rig attached.
 * WindowLog reads the window's log box and shows the window, pumping messages until the
 * asynchronous Shown handler has logged something. The rig test checks that the modules are found
 * and logged and that closing the window empties and disconnects TRMManager's list.
 */
using TestRig2.BaseModules;
using WelbeZa.TestEquipment;

namespace TestRig2.Tests;

static class WindowLog
{
    public static string Text(this EndUser window) => window.Controls.OfType<TextBox>().Single().Text;

    /// <summary>
    /// Shows the window and lets it run until its log has something in it.
    /// </summary>
    public static void ShowUntilLogged(this EndUser window)
    {
        window.Show();
        // Waits at most 200 × 50 ms, 10 s; DoEvents lets the Shown handler and its awaits run on
        // this thread.
        for (int i = 0; i < 200 && window.Text() == ""; i++)
        {
            Application.DoEvents();
            Thread.Sleep(50);
        }
    }
}

public class StartWithoutRigTests
{
    /// <summary>
    /// Stops WinForms from installing its synchronization context when a control is created, so
    /// continuations do not wait for a message loop the test does not run.
    /// </summary>
    public StartWithoutRigTests() => WindowsFormsSynchronizationContext.AutoInstall = false;

    [Fact]
    public void WithNoDevicesTheWindowSaysSoInItsLog()
    {
        // Deleting devices.txt leaves the search with no modules.
        File.Delete("devices.txt");
        using var window = new EndUser();
        window.ShowUntilLogged();
        Assert.Contains("No rig modules found", window.Text());
        Assert.Null(window.pcv20Module);
        window.Close();
    }
}

[Collection("Rig")]
public class StartTests(Rig rig)
{
    [Fact]
    public void StartFindsAndLogsTheModulesAndClosingReleasesThem()
    {
        var window = new EndUser();
        // The title already holds the build text as soon as the window is constructed, before it
        // is shown.
        Assert.Contains(new BuildDate().ToString, window.Text);
        window.ShowUntilLogged();
        foreach (var name in new[] { "PCV20", "PCV20-BOX", "Multi PSU", "AUX&UART", "ICSP" })
        {
            Assert.Contains(TRMManager.Modules, x => x.ModuleName == name);
            Assert.Contains($"Found {name} on COM", window.Text());
        }
        Assert.NotNull(window.pcv20Module);

        var calibrator = T1000.Open();
        Assert.True(calibrator!.FindDevice().GetAwaiter().GetResult());
        Assert.Equal(0, RIGOL_DM3058E.Open("DM3R202701488").Measure(RIGOL_DM3058E.SignalTypes.Resistance));

        var module = TRMManager.Modules[0];
        window.Close();
        // Closing the window empties the shared module list and disconnects every module.
        Assert.Empty(TRMManager.Modules);
        Assert.False(module.IsConnected());
    }
}
