/*
 * Controls a device on a serial port by sending short ASCII commands and reading replies that end
 * in a '*' marker followed by a one-digit error code. Open looks up the USB serial port whose vid
 * and pid match in TRMManager.USBComport and keeps one shared instance. FindDevice reads the
 * identity lines, and Set, SetWithFrequency and Off build a '/'-joined command from the range,
 * output, frequency, standby and mode pieces made by the static helpers. GetRangeMultiplier picks
 * a range code and a scale factor from the signal type, AC or DC, and magnitude. SendMessage does
 * all the port I/O.
 */
using System.Globalization;
using System.IO.Ports;
using System.Runtime.CompilerServices;
using System.Text;
using TestRig2;

namespace WelbeZa.TestEquipment
{
    /// <summary>
    /// Outside range
    /// </summary>
    public class OutsideRange : Exception
    {
        /// <summary>
        /// Outside range
        /// </summary>
        public OutsideRange()
        {
        }
    }

    /// <summary>
    /// T1000 calibrator on a serial port
    /// </summary>
    internal class T1000 : IDisposable
    {
        /// <summary>
        /// Signal type
        /// </summary>
        public enum SignalType
        {
            /// <summary>
            /// Voltage
            /// </summary>
            Voltage,
            /// <summary>
            /// Current
            /// </summary>
            Current,
            /// <summary>
            /// Ohms passive
            /// </summary>
            OhmsPassive,
            /// <summary>
            /// Ohms simulated
            /// </summary>
            OhmsSimulated,
            /// <summary>
            /// Capacitance
            /// </summary>
            Capacitance
        }

        /// <summary>
        /// Set to null by Close; FindDevice and SendMessage check for null and then report failure
        /// instead of touching the port.
        /// </summary>
        private SerialPort? serialPort;
        /// <summary>
        /// Shared instance that only Open writes; the constructors never set it, so objects built
        /// directly are not returned by Open.
        /// </summary>
        private static T1000? Instance;

        /// <summary>
        /// Open
        /// </summary>
        /// <returns>Opened T1000 or null</returns>
        public static T1000? Open()
        {
            // The first device opened is kept and returned by later calls while its port is open;
            // once it is closed or disposed, the device is opened again.
            if (Instance?.serialPort?.IsOpen == true)
                return Instance;

            // The query is deferred, so Any and First each enumerate TRMManager.USBComport; the
            // vid and pid are compared as exact strings.
            var ports = from x in TRMManager.USBComport
                        where x.vid == "0403" && x.pid == "6001"
                        select x;
            if (!ports.Any())
                return null;

            // Replaces any earlier shared instance whose port is no longer open; this call does
            // not close or dispose the earlier one.
            Instance = new T1000(ports.First().port);
            return Instance;
        }

        /// <summary>
        /// The model
        /// </summary>
        public string Name { get; private set; } = string.Empty;

        /// <summary>
        /// The firmware
        /// </summary>
        public string Firmware { get; private set; } = string.Empty;

        /// <summary>
        /// The hardware version
        /// </summary>
        public string Version { get; private set; } = string.Empty;


        /// <summary>
        /// The last non-empty pieces of a successful SetWithFrequency. Only oldRangeStr is
        /// compared, so an unchanged range is not sent again; it starts empty, so the first command
        /// always carries its range.
        /// </summary>
        string? oldRangeStr = string.Empty;
        string? oldOutputStr = string.Empty;
        string? oldStandbyStr = string.Empty;
        string? oldFrequencyStr = string.Empty;
        string? oldModeStr = string.Empty;

        /// <summary>
        /// Initializes a new instance of the <see cref="T1000"/> class.
        /// </summary>
        public T1000()
        {
            // Opens at 9600 baud, 8 data bits, no parity, one stop bit. Because Open is called
            // here, construction fails with the port's exception if the port cannot be opened.
            serialPort = new SerialPort(TRMManager.USBComport.FirstOrDefault(x => x.vid == "0403" && x.pid == "6001").port, 9600, Parity.None, 8, StopBits.One);
            serialPort.Open();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="T1000"/> class.
        /// </summary>
        /// <param name="port"></param>
        public T1000(string port)
        {
            // Same line settings as the parameterless constructor, on the named port.
            serialPort = new SerialPort(port, 9600, Parity.None, 8, StopBits.One);
            serialPort.Open();
        }

        /// <summary>
        /// Close
        /// </summary>
        public void Close()
        {
            // After this the port field is null, so later sends fail at once and Open builds a new
            // instance.
            serialPort?.Close();
            serialPort = null;
        }

        /// <summary>
        /// Date and time of the device
        /// </summary>
        public DateTime DateTime { get; private set; }

        /// <summary>
        /// Current signal type
        /// </summary>
        public SignalType CurrentSignalType { get; private set; }

        /// <summary>
        /// The current frequency
        /// </summary>
        public int CurrentFrequency { get; private set; }

        /// <summary>
        /// The current value
        /// </summary>
        public decimal CurrentValue { get; private set; }

        /// <summary>
        /// Output on
        /// </summary>
        public bool OutputOn { get; private set; }

        /// <summary>
        /// Finds the device
        /// </summary>
        /// <returns>True if found</returns>
        public async Task<bool> FindDevice()
        {
            if (serialPort == null)
                return false;
            // A port that was closed without Close, so the field is still set, is reopened here.
            if (!serialPort.IsOpen)
                serialPort.Open();
            // "T" asks for identity. The reply is read until the '*' marker, with 3 s allowed for
            // each byte.
            var (answer, errorCode) = await SendMessage("T", 3000);
            if (answer != null && errorCode == 0)
            {
                // The reply is split on CRLF, trimmed, and empty lines are dropped. At least five
                // lines are expected: firmware, version, model, date, time. Fewer lines throw
                // ArgumentOutOfRangeException, and this method does not catch it.
                var elements = answer.Split("\r\n", StringSplitOptions.RemoveEmptyEntries).Select(line => line.Trim()).ToList();
                Firmware = elements[0];
                Version = elements[1];
                Name = elements[2];
                var date = elements[3];
                var time = elements[4];
                // Date and time are parsed with the invariant culture, whatever the host's culture.
                DateTime = DateTime.Parse(date + " " + time, CultureInfo.InvariantCulture);
                // The identity data is stored even when the model line is not exactly "1000", but
                // only that model gives true.
                return Name == "1000";
            }
            return false;
        }

        /// <summary>
        /// Set signal
        /// </summary>
        /// <param name="signalType">The signal type</param>
        /// <param name="value">The value</param>
        /// <param name="outputOn">Output on</param>
        /// <param name="maxValue">Adjust for this number</param>
        /// <returns>True if set</returns>
        public async Task<bool> Set(SignalType signalType, decimal value, bool outputOn = true, decimal maxValue = 0m)
        {
            // DC form: frequency 0 makes SetWithFrequency choose the DC ranges and leave out the
            // frequency piece.
            return await SetWithFrequency(signalType, value, 0, outputOn, maxValue);
        }

        /// <summary>
        /// Any nonzero frequency, including a negative one, selects the AC ranges and adds an F
        /// piece. Returns false on a device error code, a timeout or a value outside the range
        /// table. Other exceptions propagate.
        /// </summary>
        public async Task<bool> SetWithFrequency(SignalType signalType, decimal value, int frequency = 0, bool outputOn = true, decimal maxValue = 0m)
        {
            try
            {
                var ac = frequency != 0;
                string? rangeStr;
                decimal multiplier;
                // A nonzero maxValue picks the range for that magnitude while value is still
                // scaled by that range's multiplier. For example, for DC voltage with value 0.05
                // and maxValue 5, R3 with multiplier 1 gives "O0.050000". Without maxValue the
                // choice is R1 with multiplier 1000, which gives "O50.000000".
                if (maxValue != 0m)
                    (rangeStr, multiplier) = GetRangeMultiplier(signalType, frequency, maxValue);
                else
                    (rangeStr, multiplier) = GetRangeMultiplier(signalType, frequency, value);
                var outputStr = GetValue(value, multiplier);
                var standbyStr = GetStandby(outputOn);
                // Always built, for example 50 gives "F50", but only the AC voltage and current
                // commands include it.
                var frequencyStr = GetFrequency(frequency);
                var modeStr = GetMode(signalType);

                // Blanking the range here leads to its removal at 432. It also keeps oldRangeStr
                // unchanged at 441.
                if (string.Equals(rangeStr, this.oldRangeStr))
                    rangeStr = "";

                List<string> command;
                switch (signalType)
                {
                    // Voltage order is range, output, then the frequency if AC, then standby. For
                    // example, 5 V DC with output on, after a different range, sends
                    // "R3/O5.000000/S0".
                    case SignalType.Voltage:
                        if (frequency == 0)
                            command = [rangeStr, outputStr, standbyStr];
                        else
                            command = [rangeStr, outputStr, frequencyStr, standbyStr];
                        break;
                    case SignalType.Current:
                        if (ac)
                            command = [rangeStr, outputStr, frequencyStr, standbyStr];
                        else
                            command = [rangeStr, outputStr, standbyStr];
                        break;
                    // Passive ohms sends no output value, only range, mode I0 and standby.
                    case SignalType.OhmsPassive:
                        command = [rangeStr, modeStr, standbyStr];
                        break;
                    // Simulated ohms puts the mode first, before range and output.
                    case SignalType.OhmsSimulated:
                        command = [modeStr, rangeStr, outputStr, standbyStr];
                        break;
                    case SignalType.Capacitance:
                        // Not reached in practice, because GetRangeMultiplier already throws
                        // NotImplementedException for capacitance. That exception is not caught
                        // below, so it reaches the caller.
                        throw new NotImplementedException("Capacitance not implemented");
                    default:
                        throw new SwitchExpressionException((signalType, ac));
                }
                // Drops the blanked range and the empty mode that non-ohms types produce, so no
                // empty segments end up between the '/' separators.
                command.RemoveAll(string.IsNullOrEmpty);
                var message = string.Join('/', command);
                var answer = await SendMessage(message, 3000);
                // State changes only on error code 0. A timeout gives -1, and the device's own
                // codes are single digits.
                if (answer.errorCode == 0)
                {
                    CurrentSignalType = signalType;
                    CurrentFrequency = frequency;
                    CurrentValue = value;
                    OutputOn = outputOn;
                    // rangeStr is empty when the range was unchanged, so the range from the
                    // earlier command is kept.
                    if (rangeStr != "")
                        oldRangeStr = rangeStr;
                    if (outputStr != "")
                        oldOutputStr = outputStr;
                    if (standbyStr != "")
                        oldStandbyStr = standbyStr;
                    if (frequencyStr != "")
                        oldFrequencyStr = frequencyStr;
                    if (modeStr != "")
                        oldModeStr = modeStr;
                    return true;
                }
            }
            catch(OutsideRange)
            {

            }
            // Reached on a nonzero device code or on OutsideRange. In the OutsideRange case
            // nothing was sent and the state is unchanged.
            return false;
        }

        /// <summary>
        /// Off
        /// </summary>
        /// <returns></returns>
        public async Task<bool> Off()
        {
            // Sends value 0 with standby for the last signal type, which is Voltage before any
            // Set. Frequency 0 means the DC range is chosen. For voltage that is R1, so
            // "R1/O0.000000/S1" is sent, or "O0.000000/S1" if R1 was already the last range.
            return await SetWithFrequency(CurrentSignalType, 0M, 0, false);
        }



        /// <summary>
        /// Gets the mode
        /// </summary>
        /// <param name="signalType">The signal type</param>
        /// <returns>Command or empty string</returns>
        private static string GetMode(SignalType signalType)
        {
            // Only the ohms types have a mode piece. Every other type gets an empty string, which
            // the caller removes.
            switch (signalType)
            {
                case SignalType.OhmsPassive:
                    return "I0";
                case SignalType.OhmsSimulated:
                    return "I2";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Gets the frequency
        /// </summary>
        /// <param name="value">The frequency</param>
        /// <returns>Command</returns>
        private static string GetFrequency(int value)
        {
            // F0 on an integer gives just its digits, for example 1000 gives "F1000".
            return $"F{value:F0}";
        }


        /// <summary>
        /// Gets the standby
        /// </summary>
        /// <param name="outputOn">The output on</param>
        /// <returns>Command</returns>
        private static string GetStandby(bool outputOn)
        {
            // S0 turns the output on and S1 puts it in standby.
            return outputOn ? "S0" : "S1";
        }


        /// <summary>
        /// Gets the output value
        /// </summary>
        /// <param name="value">The value</param>
        /// <returns>command</returns>
        private static string GetValue(decimal value, decimal multiplier)
        {
            // The value is scaled into the range's units and written with six decimals in the
            // invariant culture. For example, 0.005 A in R8 gives 5 and so "O5.000000". A negative
            // value keeps its sign, as in "O-5.000000".
            value *= multiplier;
            return $"O{value.ToString("F6", CultureInfo.InvariantCulture)}";
        }


        /// <summary>
        /// Gets the range and multiplier for the command
        /// </summary>
        /// <param name="signalType">The signal type</param>
        /// <param name="frequency">The frequency</param>
        /// <param name="value">The value</param>
        /// <returns>Tuple(command, multiplier</returns>
        /// <exception cref="OutsideRange"></exception>
        /// <exception cref="NotImplementedException"></exception>
        /// <exception cref="SwitchExpressionException"></exception>
        private static (string, decimal) GetRangeMultiplier(SignalType signalType, int frequency, decimal value)
        {
            (string, decimal) ret;
            // The range is chosen by magnitude, and the sign is kept in the output value.
            var absValue = decimal.Abs(value);
            switch (signalType)
            {
                // DC volts bands, with inclusive upper limits: ≤0.1 gives R1 ×1000, ≤1 R2, ≤10 R3,
                // ≤100 R4, ≤1000 R5, and above that OutsideRange. Exactly 1 V therefore gives R2.
                case SignalType.Voltage:
                    if (frequency == 0)
                    {
                        //Volts DC
                        if (absValue <= 100M)
                        {
                            if (absValue <= 1M)
                            {
                                if (absValue <= 0.10M)
                                    ret = new("R1", 1000);
                                else
                                    ret = new("R2", 1);
                            }
                            else
                            {
                                if (absValue <= 10M)
                                    ret = new("R3", 1);
                                else
                                    ret = new("R4", 1);
                            }
                        }
                        else
                        {
                            if (absValue <= 1000M)
                                ret = new("R5", 1);
                            else
                                throw new OutsideRange();
                        }
                        break;
                    }
                    else
                    {
                        //Volts AC
                        if (absValue <= 100M)
                        {
                            if (absValue <= 1M)
                            {
                                if (absValue <= 0.10M)
                                    ret = new("R12", 1000);
                                else
                                    ret = new("R13", 1);
                            }
                            else
                            {
                                if (absValue <= 10M)
                                    ret = new("R14", 1);
                                else
                                    ret = new("R15", 1);
                            }
                        }
                        else
                        {
                            if (absValue <= 1000M)
                                ret = new("R16", 1);
                            else
                                throw new OutsideRange();
                        }
                    }
                    break;
                // DC current bands: ≤0.0001 gives R6 ×1000000, ≤0.001 R7 ×1000, ≤0.01 R8 ×1000,
                // ≤0.1 R9 ×1000, ≤1 R10 ×1, ≤10 R11 ×1, and above that OutsideRange.
                case SignalType.Current:
                    if (frequency == 0)
                    {
                        //DC
                        if (absValue <= 0.01M)
                        {
                            if (absValue <= 0.1E-3M)
                                ret = new("R6", 1000000);
                            else if (absValue <= 0.001M)
                                ret = new("R7", 1000);
                            else
                                ret = new("R8", 1000);
                        }
                        else
                        {
                            if (absValue <= 1M)
                            {
                                if (absValue <= 0.1M)
                                    ret = new("R9", 1000);
                                else
                                    ret = new("R10", 1);
                            }
                            else
                            {
                                if (absValue <= 10M)
                                    ret = new("R11", 1);
                                else
                                    throw new OutsideRange();
                            }
                        }
                    }
                    else
                    {
                        //AC
                        if (absValue <= 0.01M)
                        {
                            if (absValue <= 0.1E-3M)
                                ret = new("R17", 1000000);
                            else if (absValue <= 0.001M)
                                ret = new("R18", 1000);
                            else
                                ret = new("R19", 1000);
                        }
                        else
                        {
                            if (absValue <= 1M)
                            {
                                if (absValue <= 0.1M)
                                    ret = new("R20", 1000);
                                else
                                    ret = new("R21", 1);
                            }
                            else
                            {
                                if (absValue <= 10M)
                                    ret = new("R22", 1);
                                else
                                    throw new OutsideRange();
                            }
                        }
                    }
                    break;
                // Both ohms types ignore the frequency. Bands: ≤10 R26, ≤100 R27, ≤1000 R28
                // ×0.001, ≤10000 R29 ×0.001, ≤100000 R30 ×0.001, ≤1000000 R31 ×0.000001. For
                // example, 4700 gives R29 and "O4.700000".
                case SignalType.OhmsPassive:
                case SignalType.OhmsSimulated:
                    if (absValue <= 1000M)
                    {
                        if (absValue <= 10M)
                            ret = new("R26", 1);
                        else if (absValue <= 100M)
                            ret = new("R27", 1);
                        else
                            ret = new("R28", 0.001M);
                    }
                    else
                    {
                        if (absValue <= 10000M)
                            ret = new("R29", 0.001M);
                        else if (absValue <= 100000M)
                            ret = new("R30", 0.001M);
                        else if (absValue <= 1000000M)
                            ret = new("R31", 0.000001M);
                        else
                            throw new OutsideRange();
                    }
                    break;
                case SignalType.Capacitance:
                    throw new NotImplementedException("Capacitance not implemented yet");
                default:
                    // Reached only for values outside the declared enum members.
                    throw new SwitchExpressionException((signalType, frequency, absValue));

            }

            return ret;
        }

        /// <summary>
        /// Send a message to the device
        /// </summary>
        /// <param name="message">The message string</param>
        /// <param name="timeout">Timeout in milliseconds</param>
        /// <returns>Tuple(answer, errorCode)</returns>
        private async Task<(string? answer, int errorCode)> SendMessage(string message, int timeout = 3000)
        {
            List<byte> answer = [];
            // -1 means no error code was received, which is also what a null port or a timeout
            // returns.
            var errorCode = -1;
            // ASCII encoding with a newline terminator; characters outside ASCII are sent as '?'.
            var messageBytes = Encoding.ASCII.GetBytes(message + "\n");
            if (serialPort == null)
                return (null, errorCode);
            if (!serialPort.IsOpen)
                serialPort.Open();
            // The timeout applies to each ReadByte, not to the whole reply, so a long reply can
            // take longer than the timeout in total.
            serialPort.ReadTimeout = timeout;
            try
            {
                // Bytes of a reply that came after its timeout are dropped, so they are not read
                // as this command's answer.
                serialPort.DiscardInBuffer();
                await serialPort.BaseStream.WriteAsync(messageBytes);
                await serialPort.BaseStream.FlushAsync();
                while (true)
                {
                    // ReadByte throws TimeoutException when no byte arrives in time, and that is
                    // caught below.
                    byte charAt = (byte)serialPort.ReadByte();
                    if (charAt == '*') // Error code marker
                    {
                        // The error code is the single character after '*'. A non-digit makes
                        // int.Parse throw FormatException, which is not caught here.
                        var errorByte = (char)serialPort.ReadByte();
                        errorCode = int.Parse(new string(errorByte, 1));
                        break;
                    }
                    answer.Add(charAt);
                    // Waits 10 ms after each byte, so a long reply adds about 10 ms per character.
                    await Task.Delay(10);
                }
            }
            catch (TimeoutException)
            {
                // Any partial reply is dropped, and the error code stays -1.
                return (null, errorCode);
            }
            // The '*' marker and the code digit are not part of the returned text.
            return (Encoding.UTF8.GetString(answer.ToArray().AsSpan()), errorCode);
        }

        /// <summary>
        /// Dispose
        /// </summary>
        public void Dispose()
        {
            // Unlike Close, this leaves the field set and does not clear the shared instance.
            serialPort?.Dispose();
        }
    }
}
