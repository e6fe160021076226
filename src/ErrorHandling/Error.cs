/*
 * Shows error messages in a message box, calling Fail from the statically imported Sounds first.
 * The enum overload maps each listed program error to a fixed text.
 */
using static TestRig2.Sounds;
using System.Windows.Forms;
using System.Runtime.Versioning;

namespace TestRig2.ErrorHandling
{
  [SupportedOSPlatform("windows")]
  internal class Error
  {

    public static void ErrorMessage(string message)
    {
      Fail();
      MessageBox.Show(message);
    }

    public static void ErrorMessage(ProgramErrors errors)
    {
      // None, and any value not listed here, shows nothing and does not call Fail.
      switch (errors)
      {
        case ProgramErrors.None:
          break;
        case ProgramErrors.InputValuesNotDifferent:
          ErrorMessage("Input values needs to be different");
          break;
        case ProgramErrors.OutputValuesNotDifferent:
          ErrorMessage("Output values needs to be different");
          break;
        case ProgramErrors.ErrorSendingData:
          ErrorMessage("Error sending data");
          break;
      }
    }

  }
}
