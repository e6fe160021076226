/*
 * Runs an external command-line programmer tool on a file from the Binaries folder beside the
 * executable, and returns whether it succeeded. The tool's path is stored in a text file under the
 * user's application data folder. When that path does not point to an existing file, the user is
 * asked to pick the tool through a file dialog.
 */
using System.Runtime.Versioning;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TestRig2.Code
{
  internal class MplabICD
  {
    [SupportedOSPlatform("windows")]
    public static async Task<bool> Program(string filename)
    {
      await Task.Delay(1);
      var settingsFilepath = Path.Combine(Application.UserAppDataPath, "MplabIcdcmdPath.txt");
      if (!File.Exists(settingsFilepath))
      {
        // Creates the settings file so the read below cannot fail. On a first run the stored path
        // is empty, so the dialog is shown.
        File.WriteAllText(settingsFilepath, "");
      }
      var icdpath = File.ReadAllText(settingsFilepath);
      if (!File.Exists(icdpath))
      {
        MessageBox.Show("MPLab ipecmd.exe not found");
        var ofd = new OpenFileDialog();
        ofd.Filter = "ipecmd|ipecmd.exe";
        ofd.ShowDialog();
        icdpath = ofd.FileName;
        // The path is saved only if the chosen file exists; a cancelled dialog is not
        // remembered, and nothing is programmed.
        if (File.Exists(icdpath))
        {
          File.WriteAllText(settingsFilepath, icdpath);
        }
        else
          return false;
      }
      // Quotes are stripped because the name is placed inside quotes in the -F argument.
      var safeFilename = filename?.Replace("\"", "");
      // Start the child process.
      var sb = new System.Text.StringBuilder();
      using Process p = new()
      {
#pragma warning disable CA1416
        StartInfo = {
          FileName = icdpath,
#pragma warning restore CA1416
          Arguments = $@"-P18F27Q43 -TPICD4 -M -F""{Path.GetDirectoryName(Application.ExecutablePath)}/Binaries/{safeFilename}""",
          RedirectStandardOutput = true,
          RedirectStandardError = true,
#pragma warning disable CA1416
          UseShellExecute = false
#pragma warning restore CA1416
        }
      };
      // Standard output and standard error go into one buffer, which is shown only when the run
      // fails.
      p.OutputDataReceived += (sender, args) => sb.AppendLine(args.Data);
      p.ErrorDataReceived += (sender, args) => sb.AppendLine(args.Data);

      p.Start();
      // Reading starts before WaitForExit so both pipes keep draining while the tool runs.
      p.BeginOutputReadLine();
      p.BeginErrorReadLine();
      p.WaitForExit();
      var msg = sb.ToString();

      // An exit code of zero counts as success. Any other code shows the collected output.
      if (p.ExitCode == 0) return true;
      MessageBox.Show(msg);
      return false;

    }
  }
}
