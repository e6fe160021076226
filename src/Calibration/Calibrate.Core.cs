/*
 * Runs the full automatic calibration of one module. It opens the multimeter, controller box and
 * calibrator, powers the module and optionally programs it, and waits for it to boot. It then
 * sweeps both analog outputs, every analog input and the pulse frequency; each step writes a
 * Linear that is also kept in CalibrationCache. After a module reset the cache is verified against
 * the module, and CalibrationConfirmationTest decides the final pass or fail shown to the user.
 * Device fields are filled later by GetDevices and UpdateConnection, not by the constructor.
 */
using NationalInstruments.Visa;
using WelbeZa.TestEquipment;
using TestRig2.ErrorHandling;
using TestRig2.TRM_Modules;
using TestRig2.LinearAlgebra;
using TestRig2.Code;
using TestRig2.BaseModules;
using System.Runtime.Versioning;
using System.Windows.Forms;

namespace TestRig2.Calibration;

[SupportedOSPlatform("windows")]
internal partial class Calibrate
{
    #region Constants and Fields

    private readonly EndUser _endUser;
    private readonly CalcAndProgram calcAndProgram;
    /// <summary>
    /// The module, box, calibrator and meter handles are null until opened and stay null if the
    /// device is not found.
    /// </summary>
    private PCV20? pcv20Module;
    // PCV20-Box
    private PCV20_BOX? pcv20Controller;
    // T1000-Calib
    private T1000? calib;
    // Rigol
    private RIGOL_DM3058E? rigol;
    // other fields
    private CancellationToken token;
    private const string ErrorMessage = "Error sending data";
    // Serial#
    private readonly string dmmID;

    /// <summary>
    /// Holds every Linear written in the current run, keyed by slot; VerifyCalibration rechecks
    /// these after the module reset.
    /// </summary>
    private readonly Dictionary<CalibrationData, Linear> CalibrationCache;
    private readonly CalibratorCompensation sweepInfo;
    #endregion

    public Calibrate(EndUser endUser)
    {
        _endUser = endUser;
        calcAndProgram = new CalcAndProgram(endUser);
        // The multimeter is always opened by this fixed serial.
        dmmID = "DM3R202701488";
        CalibrationCache = new Dictionary<CalibrationData, Linear>();
        sweepInfo = new CalibratorCompensation();
    }

    #region Main Calibration

    public async Task AutoCalibration(CancellationToken token, bool prog = true)
    {
        // Compensation data is loaded and the cache cleared first, so the sweeps and
        // WriteAndVerifyCalibration start from a fresh state.
        await sweepInfo.Load();
        Log("Initializing");
        ClearCalibrationCache();

        #region Open all channels
        await GetDevices(true);

        // Stored before any sweep, because SweepOutput, SweepInput and SweepFrequency wait on this
        // field.
        this.token = token;

        if (rigol == null)
        {
            Error.ErrorMessage("could not find  Rigol Multimeter 'DM3R202701488' device");
            return;
        }

        if (pcv20Controller == null)
        {
            MessageBox.Show("Cannot find PCV20-BOX");
            return;
        }

        if (calib == null)
        {
            MessageBox.Show("Cannot find CALIBRATOR 1000B");
            return;
        }
        #endregion

        await calib.Off();
        await pcv20Controller.SetInputOff();

        // Power On PCV20
        if (!await pcv20Controller.PowerState(true))
        {
            Error.ErrorMessage(ErrorMessage);
            return;
        }

        // Program PIC
        if (prog && !await ProgramPic(token))
            return;

        // OpenInput
        if (!await pcv20Controller.SetInputOff())
        {
            Error.ErrorMessage(ErrorMessage);
            return;
        }

        //OpenOutput
        Log("waiting for device boot");
        // Polls for up to 10 s. Once a module appears it gets one Ready check, and a module that
        // is not ready ends the run at once; if none appears, the null check below stops the run.
        var TimeOut = DateTime.Now.AddSeconds(10);

        while (TimeOut > DateTime.Now)
        {
            await UpdateConnection(true);
            if (pcv20Module != null)
            {
                if (await pcv20Module.Ready())
                {
                    break;
                }

                Error.ErrorMessage("PCV20 did not respond in a timely manner");
                return;
            }

            await Task.Delay(1000, token);
        }
        Log("PCV20 connected");

        if (pcv20Module == null)
        {
            MessageBox.Show("Cannot connect to PCV20");
            return;
        }

        var version = await pcv20Module.GetVersion();

        Log($"PCV20 version:{version:F2}");

        // Sweep Output Voltage
        var (outputCalibration, success) = await SweepOutput(SweepStyle.Voltage, [400, 10000, 20000, 30000, 40000, 50000, 60000, 64800]);

        await Task.Delay(1000);

        if (!success) return;
        // Verify Voltage Out
        var Pos10V = (int)outputCalibration.Reverse().Func(10d);
        var Neg10V = (int)outputCalibration.Reverse().Func(-10d);
        if (!ValidateWithError(Pos10V, 500, 1750, nameof(Pos10V))) { return; }
        if (!ValidateWithError(Neg10V, 60000, 65250, nameof(Neg10V))) { return; }

        // Sweep Output Current
        (outputCalibration, success) = await SweepOutput(SweepStyle.Current, [800, 10000, 20000, 30000, 40000, 50000, 60000, 64000]);
        if (!success) return;
        // Verify Current Out
        var cur20mA = (int)outputCalibration.Reverse().Func(0.02);
        if (!ValidateWithError(cur20mA, 61000, 65500, nameof(cur20mA))) { return; }

        // Basic Settings & Output
        if (!await pcv20Controller.SetOutput(BasicSignalType.Voltage))
        {
            Error.ErrorMessage(ErrorMessage);
            return;
        }

        // Analog input with Calibration conversion and an empty Linear is set once before all
        // input sweeps; SweepFrequency later switches to pulse input.
        if (!await pcv20Module.SetBasicSettings(InputType.Analog,
            ConversionType.Calibration,
            OutputType.Analog, new Linear(), version)) return;


        // Sweep Inputs
        foreach (InputSignalType signal in Enum.GetValues(typeof(InputSignalType)))
        {
            // Sweeps every InputSignalType value in the order Enum.GetValues returns them;
            // SweepInput throws for any value outside the six voltage and current types.
            if (!await SweepInput(signal, version)) return;
        }


        if (!await SweepFrequency(version))
        {
            Error.ErrorMessage(ErrorMessage);
            return;
        }

        // Cleanup and confirm
        await Task.Delay(2000, token);
        // Reset the PIC so the new settings take effect.
        await pcv20Module.ResetPIC();
        await Task.Delay(2000, token);

        // Runs after the reset, so the cache is compared with what the module holds after
        // restarting.
        if (!await VerifyCalibration())
        {
            Error.ErrorMessage("EEPROM error");
            return;
        }

        // Passing false runs the full measurement check, not just the settings.
        var confirmed = await CalibrationConfirmationTest(false);

        if (confirmed)
        {
            Sounds.Success();
            MessageBox.Show("SUCCESS!!");
        }
        else
        {
            Sounds.Fail();
            MessageBox.Show("FINAL TEST FAILED");
        }
    }

    private async Task<bool> ProgramPic(CancellationToken token)
    {
        // ICSP is switched on for programming and switched off again afterwards, also when
        // programming fails. Any failed step stops the calibration.
        if (!await pcv20Controller.SetICSPstate(true))

        {
            Error.ErrorMessage(ErrorMessage);
            return false;
        }

        // Waits 200 ms after ICSP is switched on before programming; a cancelled token stops the
        // run here.
        await Task.Delay(200, token);

        Log("Programming device");

        if (!await MplabICD.Program("PCV20.production.hex"))
        {
            await pcv20Controller.SetICSPstate(false);
            Error.ErrorMessage("Error programming PCV20");
            return false;
        }

        Log("Programming successful");

        if (!await pcv20Controller.SetICSPstate(false))

        {
            Error.ErrorMessage(ErrorMessage);
            return false;
        }
        return true;
    }
    #endregion
}
