/*
 * Controls a PCV20-BOX module: power and ICSP switching, selection of one input range, and
 * selection of one output mode. Each action is a single opcode carrying one value that the module
 * acks. The public methods translate the shared signal-type enums into the box's private Inputs
 * and Outputs codes before sending. Unlike PCV20, these calls go straight to the module and make
 * one attempt, with no retry loop.
 */
using System.Runtime.CompilerServices;
using TestRig2.LinearAlgebra;
using static System.BitConverter;
namespace TestRig2.TRM_Modules
{
    internal class PCV20_BOX
    {
        private readonly TestRigModule _trm;

        /// <summary>
        /// Unlike PCV20.Open, this throws when no PCV20-BOX exists at that index instead of
        /// returning null.
        /// </summary>
        public static PCV20_BOX Open(int index = 0)
        {
            TestRigModule? trm = TRMManager.Modules.Where(x => x.ModuleName == "PCV20-BOX")
                                 .Skip(index).FirstOrDefault() ?? throw new Exception("PCV20-BOX: NO DEVICE FOUND");
            return new PCV20_BOX(trm);
        }
        public PCV20_BOX(int index)
        {
            TestRigModule? trm = TRMManager.Modules.Where(x => x.ModuleName == "PCV20-BOX")
                                 .Skip(index).FirstOrDefault();
            _trm = trm == null ? throw new Exception("PCV20-BOX: NO DEVICE FOUND") : trm;
        }

        public PCV20_BOX(TestRigModule TRM)
        {
            if (!TRM.ModuleName.StartsWith("PCV20-BOX"))
                throw new Exception("PCV20-BOX: WRONG DEVICE FOUND");
            _trm = TRM;
        }

        public async Task<bool> PowerState(bool state) => await _trm.SendMessageWithAckAsync(OpCode: 1, message: state ? 1 : 0);
        public async Task<bool> SetICSPstate(bool state) => await _trm.SendMessageWithAckAsync(OpCode: 2, message: state ? 1 : 0);
        /// <summary>
        /// Input changes wait up to 500 ms for the ack.
        /// </summary>
        private async Task<bool> SetInput(Inputs input) => await _trm.SendMessageWithAckAsync(OpCode: 3, (int)input, timeOut: 500);
        /// <summary>
        /// Only the six range values are mapped. Any other InputSignalType throws
        /// SwitchExpressionException before anything is sent.
        /// </summary>
        public async Task<bool> SetInput(InputSignalType input) => input switch
        {
            InputSignalType.LowVoltage => await SetInput(Inputs.LowVoltage),
            InputSignalType.MediumVoltage => await SetInput(Inputs.MidVoltage),
            InputSignalType.HighVoltage => await SetInput(Inputs.HighVoltage),
            InputSignalType.LowCurrent => await SetInput(Inputs.LowCurrent),
            InputSignalType.MediumCurrent => await SetInput(Inputs.MidCurrent),
            InputSignalType.HighCurrent => await SetInput(Inputs.HighCurrent),
            _ => throw new SwitchExpressionException(input),
        };

        public async Task<bool> SetInputOff() => await SetInput(Inputs.Off);
        
        private async Task<bool> SetOutput(Outputs output) => await _trm.SendMessageWithAckAsync(OpCode: 4, (int)output);
        public async Task<bool> SetOutput(BasicSignalType output) => output switch
        {
            BasicSignalType.Voltage => await SetOutput(Outputs.Voltage),
            BasicSignalType.Current => await SetOutput(Outputs.Amp4_20mA),
            BasicSignalType.Pulse => await SetOutput(Outputs.PulseOut),
            _ => throw new SwitchExpressionException(output),
        };
        /// <summary>
        /// This sends Outputs.PulseOut, the same code that SetOutput(BasicSignalType.Pulse) sends.
        /// </summary>
        public async Task<bool> SetOutputOff() => await SetOutput(Outputs.PulseOut);


        /// <summary>
        /// Off is 0, the voltage ranges use codes 1..3, and the current ranges use 0x10..0x12.
        /// </summary>
        private enum Inputs
        {
            Off = 0,
            LowVoltage = 1,
            MidVoltage = 2,
            HighVoltage = 3,
            LowCurrent = 0x10,
            MidCurrent = LowCurrent + 1,
            HighCurrent = MidCurrent + 1,
        }
        private enum Outputs
        {
            Voltage = 0,
            PulseOut = 1,
            PulseOutReverse = 2,
            Amp4_20mA = 3,
        }
    }

}
