/*
 * Drives a PCV20 test-rig module through its TestRigModule link. Each public method packs a
 * sub-command byte and a payload into an opcode message, sends it through one of the retrying
 * wrappers, and for reads decodes floats or 16-bit values from fixed offsets of the reply. Opcode
 * 1 serves the live reads and the override, reset and save requests, opcode 2 the calibration
 * lines, opcode 3 the configuration and opcode 4 the settings string. Several setters take a
 * firmware version, normally from GetVersion, to choose an ack timeout or to skip the send. Reads
 * throw NoAnswerException when the reply is empty.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using TestRig2.LinearAlgebra;
using static System.BitConverter;

namespace TestRig2.TRM_Modules
{
    internal class PCV20
    {
        /// <summary>
        /// The single module handle that every call goes through; a constructor sets it once and
        /// nothing replaces it.
        /// </summary>
        readonly TestRigModule _trm;
        /// <summary>
        /// Picks the index-th module whose name is exactly PCV20 (index 0 is the first) and returns
        /// null instead of throwing when there are fewer matches.
        /// </summary>
        public static PCV20 Open(int index = 0)
        {
            TestRigModule? trm = TRMManager.Modules.Where(x => x.ModuleName == "PCV20")
                                 .Skip(index).FirstOrDefault();
            return trm == null ? null : new PCV20(trm);
        }
        /// <summary>
        /// Same lookup as Open, but it throws when nothing matches, so _trm is never null after
        /// construction.
        /// </summary>
        public PCV20(int index)
        {
            TestRigModule? trm = TRMManager.Modules.Where(x => x.ModuleName == "PCV20")
                                 .Skip(index).FirstOrDefault();
            _trm = trm == null ? throw new Exception("PicProgrammer: NO DEVICE FOUND") : trm;
        }

        public PCV20(TestRigModule TRM)
        {
            if (!TRM.ModuleName.StartsWith("PCV20"))
                throw new Exception("PicProgrammer: WRONG DEVICE FOUND");
            _trm = TRM;
        }

        private async Task<byte[]> SendMessageWithResponseAsync(int OpCode, int Message) =>
            await _trm.SendMessageWithResponseAsync(OpCode, Message);

        private async Task<string> GetStringAsync(int OpCode, int Message) =>
            await _trm.GetStringAsync(OpCode, Message);

        /// <summary>
        /// Makes up to retries+1 attempts (three with the default of 2) and stops at the first ack.
        /// A null or empty payload counts as success and nothing is sent.
        /// </summary>
        private async Task<bool> SendMessageWithAckAsync(int OpCode, ICollection<int> message, int timeOut = 100, int retries = 2)
        {
            if (message == null || message.Count == 0) return true;

            bool result = false;
            while (retries >= 0)
            {
                result = await _trm.SendMessageWithAckAsync(OpCode, message, timeOut);
                if (result)
                    break;
                retries--;
            }
            return result;
        }
        /// <summary>
        /// Single-value form of the same retry loop. It passes extraData through and sets no
        /// timeout of its own, so the module's default applies.
        /// </summary>
        private async Task<bool> SendMessageWithAckAsync(int OpCode, int Message, int? extraData = null, int retries = 2)
        {
            bool result = false;
            while (retries >= 0)
            {
                result = await _trm.SendMessageWithAckAsync(OpCode, Message, extraData);
                if (result)
                    break;
                retries--;
            }
            return result;
        }

        /// <summary>
        /// Probes the module with opcode 0 and value 0, and succeeds on an ack.
        /// </summary>
        internal async Task<bool> Ready() => await SendMessageWithAckAsync(0, 0);
        internal async Task<decimal> GetVersion()
        {
            string data = await GetStringAsync(0, 2);
            // Invariant culture makes "1.20" parse the same on any locale. An unparsable reply
            // yields -1, which the version switches below handle as firmware of 1.14 or older.
            if (Decimal.TryParse(data, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal version))
                return version;
            return -1;
        }
        public async Task<bool> OverrideDAC(int value)
        {
            // The payload is sub-command 3 followed by the value as two bytes in host byte order.
            // The ushort cast keeps only 0..65535 unchanged, so 70000 is sent as 4464.
            List<int> msg = new(1) { 3 };
            msg.AddRange(BitConverter.GetBytes((ushort)value).Select(x => (int)x));
            bool response = await SendMessageWithAckAsync(OpCode: 1, message: msg);
            // The ack result is held until a fixed 100 ms pause has passed, so the call never
            // returns sooner than that.
            await Task.Delay(100);
            return response;
        }
        public async Task ResetPIC()
        {
            // This call and RequestSave discard the ack outcome, so the caller gets no failure
            // signal, only the 100 ms pause.
            await SendMessageWithAckAsync(OpCode: 1, 4);
            await Task.Delay(100);
        }
        public async Task RequestSave()
        {
            await SendMessageWithAckAsync(OpCode: 1, 5);
            await Task.Delay(100);
        }
        public async Task<float> GetAnalogInput()
        {
            byte[] response = await SendMessageWithResponseAsync(OpCode: 1, 0);
            if (response.Length != 0)
            {
                // The float comes from bytes 2..5 of the reply. A non-empty reply shorter than six
                // bytes makes ToSingle throw instead of NoAnswerException.
                return ToSingle(response, startIndex: 2);
            }
            throw new NoAnswerException("Get Analog Input");

        }
        public async Task<float> GetFrequencyInput()
        {
            byte[] response = await SendMessageWithResponseAsync(OpCode: 1, 1);
            if (response.Length != 0)
            {
                return ToSingle(response, startIndex: 2);
            }
            throw new NoAnswerException("Get Frequency Input");
        }
        /// <summary>
        /// This overload and the next map their range enum to a CalibrationData value and share the
        /// read below.
        /// </summary>
        public async Task<Linear> GetCalibrationData(BasicSignalType range)
        {
            return await GetCalibrationData(PCV20Constants.Caldata(range));
        }
        public async Task<Linear> GetCalibrationData(InputSignalType range)
        {
            return await GetCalibrationData(PCV20Constants.Caldata(range));
        }
        public async Task<Linear> GetCalibrationData(CalibrationData type)
        {
            // CaldataRegister returns a pair: Item1 is the register read here, and Item2 is the
            // one SetCalibrationData writes.
            int register = PCV20Constants.CaldataRegister(type).Item1;
            byte[] response = await SendMessageWithResponseAsync(OpCode: 2, register);
            if (response.Length != 0)
            {
                // The slope is in bytes 2..5 of the reply and the intercept in bytes 6..9.
                return new Linear(slope: ToSingle(response, startIndex: 2),
                                  intercept: ToSingle(response, startIndex: 6));
            }
            throw new NoAnswerException("Get Caldata: " + type.ToString());
        }

        public async Task<bool> SetCalibrationData(CalibrationData type, Linear data)
        {
            int register = PCV20Constants.CaldataRegister(type).Item2;
            List<int> msg = [register];
            // The payload is the write register followed by the Linear's own byte form, sent with
            // the default 100 ms timeout and retries.
            msg.AddRange(data.ToBytes.Select(x => (int)x));
            return await SendMessageWithAckAsync(OpCode: 2, message: msg);
        }

        public async Task<bool> SetBasicSettings(int input, int output, Linear data, decimal version)
        {
            // Sub-command 0 is followed by input and output ORed into one byte, so the two need
            // distinct bits. Slope and intercept follow, narrowed to 4-byte floats.
            List<int> msg = [0, (input | output)];
            msg.AddRange(BitConverter.GetBytes((float)data.Slope).Select(x => (int)x));
            msg.AddRange(BitConverter.GetBytes((float)data.Intercept).Select(x => (int)x));
            // Firmware up to 1.14 gets a 300 ms ack timeout and 1.20 or later the default. Any
            // version in between, such as 1.17, throws NotSupportedException before anything is
            // sent.
            return version switch
            {
                <= 1.14M => await SendMessageWithAckAsync(OpCode: 3, message: msg, timeOut: 300),
                >= 1.20M => await SendMessageWithAckAsync(OpCode: 3, message: msg),
                _ => throw new NotSupportedException()
            };
        }
        public async Task<bool> SetBasicSettings(InputType inputType, ConversionType conversionType,
                                                 OutputType outputType, Linear data, decimal version)
        {
            List<int> msg = [0];
            // For example, Pulse input, DC conversion and Frequency output give 0b10 | 0b100 | 0b1
            // = 0b0000_0111, while Analog, RMS and Analog give 0.
            byte settingsByte = 0;
            settingsByte |= inputType switch
            {
                InputType.Analog => 0,
                InputType.Pulse => 0b0000_0010,
                _ => throw new SwitchExpressionException(inputType),
            };

            settingsByte |= conversionType switch
            {
                ConversionType.RMS => 0,
                ConversionType.DC => 0b0000_0100,
                ConversionType.Calibration => 0b0001_0000,
                _ => throw new SwitchExpressionException(conversionType),
            };
            settingsByte |= outputType switch
            {
                OutputType.Analog => 0,
                OutputType.Frequency => 0b0000_0001,
                OutputType.Pulses => 0b0000_1000,
                _ => throw new SwitchExpressionException(outputType),
            };
            msg.Add(settingsByte);
            msg.AddRange(BitConverter.GetBytes((float)data.Slope).Select(x => (int)x));
            msg.AddRange(BitConverter.GetBytes((float)data.Intercept).Select(x => (int)x));
            return version switch
            {
                <= 1.14M => await SendMessageWithAckAsync(OpCode: 3, message: msg, timeOut: 300),
                >= 1.20M => await SendMessageWithAckAsync(OpCode: 3, message: msg),
                _ => throw new NotSupportedException()
            };
        }
        public async Task<(Linear, int, int, int)> GetBasicSettings()
        {
            byte[] response = await SendMessageWithResponseAsync(OpCode: 3, 1);
            if (response.Length != 0)
            {
                // Bit 1 is tested before bit 2, so a byte with both bits set (0x06) gives input
                // index 1, and a byte with neither gives 0. The output index is bit 0 alone.
                int inputIndex = ((response[2] & 0b0000_0010) > 0) ? 1 : ((response[2] & 0b0000_0100) > 0) ? 2 : 0;
                int outputIndex = ((response[2] & 0b0000_0001) > 0) ? 1 : 0;
                // The floats start at offset 3 here because byte 2 holds the settings byte.
                Linear scaleOffset = new(slope: ToSingle(response, startIndex: 3), intercept: ToSingle(response, startIndex: 7));
                // The raw settings byte is returned as well, so callers can read bits such as 0x08
                // or 0x10 that the two indices don't cover.
                return (scaleOffset, inputIndex, outputIndex, response[2]);
            }
            throw new NoAnswerException("Get Basic Setttings");
        }

        public async Task<bool> SetADCsettings(UserSettings settings, decimal? version)
        {
            List<int> msgConvSettings = PCV20Constants.GetConvSettings(settings, version);
            return await SendMessageWithAckAsync( OpCode: 3, message: msgConvSettings);
        }
        public async Task<bool> SetADCsettings(int SampleRateDivisor, int RMSDepth, int OutputSync)
        {
            // Sub-command 2 is followed by three ushorts in host byte order, each limited to
            // 0..65535. GetADCsettings reads them back in the same order at offsets 2, 4 and 6.
            List<int> msg = new(1) { 2 };
            msg.AddRange(BitConverter.GetBytes((ushort)SampleRateDivisor).Select(x => (int)x));
            msg.AddRange(BitConverter.GetBytes((ushort)RMSDepth).Select(x => (int)x));
            msg.AddRange(BitConverter.GetBytes((ushort)OutputSync).Select(x => (int)x));
            return await SendMessageWithAckAsync(OpCode: 3, message: msg);
        }
        public async Task<(int, int, int)> GetADCsettings()
        {
            byte[] response = await SendMessageWithResponseAsync(OpCode: 3, 3);
            if (response.Length != 0)
            {
                int SampleRateDivisor = ToUInt16(response, startIndex: 2);
                int RMSDepth = ToUInt16(response, startIndex: 4);
                int OutputSync = ToUInt16(response, startIndex: 6);
                return (SampleRateDivisor, RMSDepth, OutputSync);
            }
            throw new NoAnswerException("Get ADC Settings");
        }
        public async Task<bool> SetClampSettings(UserSettings settings, decimal version,
                                                 float minOutput, float maxOutput)
        {
            List<int> msgClampSettings = PCV20Constants.GetClampSettings(settings, version, minOutput, maxOutput);    
            
            // This uses the same version gate as SetBasicSettings, so a version between 1.14 and
            // 1.20 throws.
            return version switch
            {
                <= 1.14M => await SendMessageWithAckAsync(OpCode: 3, message: msgClampSettings, timeOut: 300),
                >= 1.20M => await SendMessageWithAckAsync(OpCode: 3, message: msgClampSettings),
                _ => throw new NotSupportedException()
            };
        }

        public async Task<bool> SetPulseSettings(UserSettings settings, decimal? version)
        {
            List<int> msgPulseSettings = PCV20Constants.GetPulseWidthSettings(settings, version);
            return await SendMessageWithAckAsync(OpCode: 3, message: msgPulseSettings);
        }

        public async Task<bool> SetInput(InputSignalType input, decimal? version)
        {
            // Firmware below 1.20 gets success without a send. A null version makes the lifted
            // comparison false, so it falls through and sends.
            if (version < 1.20M)
                return true;

            List<int> inputSignal = PCV20Constants.GetInputSignalSettings(input, version);
            // Input switching waits up to 500 ms for the ack.
            return await SendMessageWithAckAsync(OpCode: 3, message: inputSignal, timeOut: 500);
        }
        public async Task<bool> SetInput(BasicSignalType iType, ConversionType typeFreq, decimal maxValue, decimal? version)
        {
            // The three arguments are reduced to one InputSignalType before the version-gated
            // send.
            InputSignalType input = PCV20Constants.GetPCV20Input(iType, typeFreq, maxValue);
            return await SetInput(input, version);
        }
        public async Task<bool> SetSettingsString(string settingsString)
        {
            List<int> msgSettings = new() { 0 };
            msgSettings.AddRange(System.Text.Encoding.UTF8.GetBytes(settingsString).Select(x => (int)x));
            // The timeout grows with the payload: 200 ms plus 20 ms per item, counting the leading
            // 0. For example, "abc" gives 4 items and 280 ms, and multi-byte UTF-8 characters add
            // more.
            return await SendMessageWithAckAsync(OpCode: 4, msgSettings, timeOut: (200 + (20 * msgSettings.Count)));
        }
        public async Task<string> GetSettingsString()
        {
            byte[] response = await SendMessageWithResponseAsync(OpCode: 4, 1);
            if (response.Length != 0)
            {
                // Byte 1 holds the text length and the text starts at byte 2, so only response[1]
                // bytes are decoded, whatever the length of the reply.
                return System.Text.Encoding.UTF8.GetString(response, 2, response[1]);
            }
            throw new NoAnswerException("Get Settings string");
        }
        public async Task<bool> SetGateSettings(int minimum, int timeout, decimal? version)
        {
            // Firmware below 1.20 is skipped, as in SetInput, and a null version still sends.
            if (version < 1.20M)
                return true;
            
            // Sub-command 0x0E is followed by the minimum and then the timeout, each as a ushort
            // limited to 0..65535.
            List<int> msg = new(1) { 0x0E };
            msg.AddRange(BitConverter.GetBytes((ushort)minimum).Select(x => (int)x));
            msg.AddRange(BitConverter.GetBytes((ushort)timeout).Select(x => (int)x));
            return await SendMessageWithAckAsync(OpCode: 3, message: msg);
        }

        public async Task<(int, int)> GetGateSettings()
        {
            // Sub-command 0x0F reads back the minimum and the timeout from bytes 2 and 4.
            byte[] response = await SendMessageWithResponseAsync(OpCode: 3, 0x0F);
            if (response.Length != 0)
            {
                int minimum = ToUInt16(response, startIndex: 2);
                int timeout = ToUInt16(response, startIndex: 4);
                return (minimum, timeout);
            }
            throw new NoAnswerException("Get Gate Settings");
        }
    }
}
