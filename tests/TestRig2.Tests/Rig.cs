using System.Diagnostics;
using System.Reflection;

namespace TestRig2.Tests;

/// <summary>
/// The rig simulator (stubs/RigSimulator, path in RIG_SIMULATOR, options in RIG_OPTIONS), started
/// once in the working folder for the tests that need the rig, and stopped with SIGINT so that it
/// removes its links and device list (or when the test run ends and its standard input closes).
/// </summary>
public sealed class Rig : IDisposable
{
    readonly Process simulator;

    public Rig()
    {
        // Awaits in the tests go on in the thread pool, as no message loop runs on a test thread.
        WindowsFormsSynchronizationContext.AutoInstall = false;
        File.Delete("devices.txt");
        simulator = Process.Start(new ProcessStartInfo("mono",
            $"\"{Environment.GetEnvironmentVariable("RIG_SIMULATOR")}\" {Environment.GetEnvironmentVariable("RIG_OPTIONS")}")
        { UseShellExecute = false, RedirectStandardInput = true });
        for (int i = 0; i < 200 && !File.Exists("devices.txt"); i++)
            Thread.Sleep(50);
        Assert.True(File.Exists("devices.txt"), "the rig simulator wrote no device list");
    }

    /// <summary>
    /// A main window connected to the rig as it is when the program starts.
    /// </summary>
    internal async Task<EndUser> Connect()
    {
        var window = new EndUser();
        await window.UpdateConnection(false);
        return window;
    }

    public void Dispose()
    {
        TRMManager.Dispose();
        Process.Start("kill", $"-INT {simulator.Id}").WaitForExit();
        simulator.WaitForExit(10000);
    }
}

[CollectionDefinition("Rig")]
public class RigCollection : ICollectionFixture<Rig> { }

/// <summary>
/// Answers the message boxes that a job shows, as the operator would, and keeps their texts; a
/// file dialog is cancelled once it has been shown for a second, so that Mono's folder listing,
/// posted to it from a worker thread, has arrived and finds it still open.
/// </summary>
public sealed class Operator : IDisposable
{
    public readonly List<string> Messages = new();
    readonly Func<string, DialogResult> answer;
    readonly Thread watcher;
    volatile bool done;

    public Operator(Func<string, DialogResult>? answer = null)
    {
        this.answer = answer ?? (_ => DialogResult.OK);
        watcher = new Thread(Watch) { IsBackground = true };
        watcher.Start();
    }

    void Watch()
    {
        var answered = new HashSet<Form>();
        var shown = new Dictionary<Form, DateTime>();
        while (!done)
        {
            Thread.Sleep(200);
            Form[] forms;
            try
            {
                forms = Application.OpenForms.Cast<Form>().ToArray();
            }
            catch (InvalidOperationException)
            {
                continue;
            }
            foreach (var form in forms.Where(x => x.GetType().Name == "MessageBoxForm" && x.Visible && answered.Add(x)))
            {
                var text = (string)form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form);
                lock (Messages)
                    Messages.Add(text);
                var result = answer(text);
                form.BeginInvoke(new Action(() => form.DialogResult = result));
            }
            foreach (var form in forms.Where(x => x.GetType().Name == "DialogForm" && x.Visible))
            {
                if (!shown.ContainsKey(form))
                    shown[form] = DateTime.Now;
                else if (DateTime.Now - shown[form] >= TimeSpan.FromSeconds(1) && answered.Add(form))
                    form.BeginInvoke(new Action(() => form.DialogResult = DialogResult.Cancel));
            }
        }
    }

    public void Dispose()
    {
        done = true;
        watcher.Join();
    }
}
