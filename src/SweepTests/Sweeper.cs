using WelbeZa.TestEquipment;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TestRig2.BaseModules;
using TestRig2.LinearAlgebra;

namespace TestRig2.SweepTests
{
    /// <summary>
    /// Class for conducting sweep tests on RIGOl DM3058E using the T1000.
    /// </summary>
    public class Sweeper
    {
        #region Properties
        private readonly string dmmID = "DM3R202701488";
        private RIGOL_DM3058E dmm;
        private T1000 calibrator;
        private DateTime sweepTime;
        #endregion

        #region Methods

        #region Public Methods

        /// <summary>
        /// Refreshes the connections to the calibrator and dmm.
        /// </summary>
        private void Refresh()
        {
            // Both connections are opened again at the start of each sweep.
            calibrator = T1000.Open();
            dmm = RIGOL_DM3058E.Open(dmmID);
        }

        /// <summary>
        /// Conducts the sweep test.
        /// </summary>
        /// <param name="sweep">The test parameters.</param>
        public async Task Sweep(SweepParams sweep)
        {
            // refresh connections to calibrator and dmm
            Refresh();

            // establish input and output signals
            SignalTypes inputSignal = sweep.Input.SignalType;
            SignalTypes outputSignal = sweep.Output.SignalType;

            // mxvalue is used if the fixedrange parameter is true.
            // calculated as the max of the input startvalue and endvalue
            decimal maxValue = 0;
            // For any other input type maxValue stays 0, and it is also 0 when FixedRange is
            // false.
            if (sweep.Input.SignalType is SignalTypes.Voltage or SignalTypes.Current or SignalTypes.Resistance)
                if (sweep.FixedRange)
                    maxValue = Math.Max(Math.Abs(sweep.Input.StartValue), Math.Abs(sweep.Input.EndValue));
                else
                    maxValue = 0;

            // re allocate cal points to start at sweep.startval and end at sweep.endval
            var calValues = GetCalValues(sweep);

            // take an initial reading before the sweep starts
            sweepTime = DateTime.Now;
            // The result of this first reading is discarded; only the readings taken inside the
            // loop are stored.
            await GetOutput(outputSignal);

            // Each point is updated in place, so the OutputVal set here is the same object CalcTF
            // and CalcMaxBanana read later.
            try
            {
                foreach (var val in calValues)
                {
                    // set the input signal
                    await SetInput(inputSignal, val.InputVal, val.Frequency, maxValue);

                    // wait before taking the measurement to allow time to stabilize
                    await Task.Delay(sweep.Delay);

                    // measure the output and store the data
                    val.OutputVal = (decimal)await GetOutput(outputSignal);

                    // wait until calibrator has stabilized before moving to the next point
                    await Task.Delay(100);
                }
            }
            finally
            {
                // instruct calibrator to stop outputting the signal, also when a point throws
                await Off();
            }

            // calculate the TF to relate the DMMs reading to the applied voltage and then decide how close it is at each cal point
            (var mainTF, var secondaryTF, var tertiaryTF) = CalcTF(ref calValues);

            // figure out the max banana
            var maxBanana = CalcMaxBanana(calValues);

            // Plot the data
            PlotToExcel.Plot(sweep, calValues, mainTF, secondaryTF, tertiaryTF, maxBanana, sweepTime);
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Calculation of the Max Banana value, used for determining the overall trending of the deviation at each calibration point.
        /// </summary>
        /// <param name="calValues">The calibration values</param>
        /// <returns>The Max Banana value.</returns>
        private decimal CalcMaxBanana(List<CalValues> calValues)
        {
            // we need lists of the output and the deviation from ideal to calculate this
            var outputVals = calValues.Select(x => x.OutputVal).ToList();
            var outputDifferences = calValues.Select(x => x.OutputDifference).ToList();

            // perform the calcs on the absolute values of both output and deviation
            var output = Math.Abs(outputVals.Max() - outputVals.Min());
            // The result is the spread of the deviations divided by the spread of the readings.
            // Example: readings 0 to 10 and deviations -0.02 to 0.03 give 0.05 / 10 = 0.005. Max()
            // throws on an empty list, but GetCalValues always produces at least one point.
            var error = Math.Abs(outputDifferences.Max() - outputDifferences.Min());

            // return the calculated value
            return output != 0 ? error / output : 0;
        }
        /// <summary>
        /// Allocates the calibration points to be incremented across the swepparams.startvalue and sweepparams.endvalue.;
        /// </summary>
        /// <param name="sweep">The test parameters.</param>
        /// <returns>The modified list of calibration points;</returns>
        private List<CalValues> GetCalValues(SweepParams sweep)
        {
            // calculate the step size to hit every point between startvalue and endvalue
            var stepSize = (sweep.Input.EndValue - sweep.Input.StartValue) / sweep.Counts;

            // create linear function for what the output should be at each input value
            var linTrans = new Linear([sweep.Input.StartValue, sweep.Input.EndValue], [sweep.Output.StartValue, sweep.Output.EndValue]);

            // Create the list of calibration points to be returned
            var retVal = new List<CalValues>();

            // for number of calibration points determine values using the step siez
            for (var i = 0; i <= sweep.Counts; i++)
            {
                // There are Counts + 1 points, so both StartValue and EndValue are included. The
                // step is negative when EndValue is below StartValue, so the points descend.
                retVal.Add(new CalValues()
                {
                    InputVal = sweep.Input.StartValue + stepSize * i,
                    Frequency = sweep.Input.Frequency,
                });
            }

            // find the max value of the calibration range and determine how large it is
            var maxLength = (int)Math.Log10((double)retVal.Select(x => Math.Abs(x.InputVal)).Max()) + 1;

            // determine how many decimal places it has
            var decimalPlaces = Math.Pow(10, sweep.DecimalPlaces - maxLength);

            // for each calibration point calculate expected value and round the cal val to the required number of decimal places 
            foreach (var point in retVal)
            {
                // Rounds to a fixed count of significant digits across the range. Example:
                // DecimalPlaces 5 and max 10 (2 digits) gives factor 10^3, so 1.23456 becomes
                // 1.235. The rounded InputVal is what gets sent, so OutputExpected is computed
                // from it afterwards.
                point.InputVal = (decimal)(Math.Round((double)point.InputVal * decimalPlaces) / decimalPlaces);
                point.OutputExpected = linTrans.FuncDecimal(point.InputVal);
            }

            return retVal;
        }

        /// <summary>
        /// Only mainTF is fitted; the secondary and tertiary functions are returned as default
        /// Linear instances. The ref is not needed for the updates, since CalValues is a class and
        /// its elements are changed in place.
        /// </summary>
        private static (Linear mainTF, Linear secondaryTF, Linear tertiaryTF) CalcTF(ref List<CalValues> calValues)
        {
            var mainTF = new Linear();
            var secondaryTF = new Linear();
            var tertiaryTF = new Linear();

            // determine the transfer function
            var x = calValues.Select(x => x.InputVal).ToList();
            var y = calValues.Select(x => x.OutputVal).ToList();
            mainTF = new Linear(x, y);

            // calculate the difference from the ideal
            for (int i = 0; i < calValues.Count; i++)
            {
                var currentVal = calValues[i];
                // The deviation is measured against the ideal line through the start and end
                // values, not against the fitted mainTF.
                currentVal.OutputDifference = currentVal.OutputVal - currentVal.OutputExpected;
            }

            return (mainTF, secondaryTF, tertiaryTF);
        }

        /// <summary>
        /// Gets the output value.
        /// </summary>
        /// <param name="type">The type of output signal measured.</param>
        /// <returns></returns>
        public async Task<double> GetOutput(SignalTypes type) => dmm?.Measure(GetDmmSignalTypes(type)) ?? 0;
        /// <summary>
        /// Sets inputsignal type and value.
        /// </summary>
        /// <param name="type">The type of input signal to output.</param>
        /// <param name="value">The value of the input signal.</param>
        /// <param name="frequency">The frequency of the output signal</param>
        /// <param name="maxValue">The max value of the input signal.</param>
        public async Task SetInput(SignalTypes type, decimal value, decimal frequency, decimal maxValue = 0) 
        {  
            // get the calibrator input signal type
            var inputSignal = GetCalSignalTypes(type);

            // set the input signal
            if (calibrator != null)
                await calibrator.SetWithFrequency(inputSignal, value, (int)frequency, true, maxValue);
        }

        /// <summary>
        /// Instructs the calibrator to stop outputting the signal.
        /// </summary>
        public async Task Off()
        {
            // Without a calibrator connection, both setting the input and turning the output off
            // are skipped without any error.
            if (calibrator != null)
                await calibrator.Off();
        }
        /// <summary>
        /// Calculates the FS error.
        /// </summary>
        /// <param name="percent">The error percentage.</param>
        /// <param name="fullscale">The fullscale value.</param>
        /// <returns>The FS error.</returns>
        public static double CalcFullscaleError(double percent, double fullscale) => (percent * fullscale) / 100;

        /// <summary>
        /// Calculates the FS error.
        /// </summary>
        /// <param name="percent">The error percentage.</param>
        /// <param name="fullscale">The fullscale value.</param>
        /// <returns>The FS error.</returns>
        public static decimal CalcFullscaleError(decimal percent, decimal fullscale) => (percent * fullscale) / 100;
        #endregion

        #region Helpers 
        /// <summary>
        /// Resistance, and any other unmapped type, throws here. The sweep would then fail at its
        /// first reading, before any point is set.
        /// </summary>
        private static RIGOL_DM3058E.SignalTypes GetDmmSignalTypes(SignalTypes signalTypes) => signalTypes switch
        {
            SignalTypes.Voltage => RIGOL_DM3058E.SignalTypes.VoltageDC,
            SignalTypes.Current => RIGOL_DM3058E.SignalTypes.CurrentDC,
            SignalTypes.Frequency => RIGOL_DM3058E.SignalTypes.Frequency,
            _ => throw new NotImplementedException(),
        };
        /// <summary>
        /// Only voltage and current can be driven by the calibrator; other types throw before any
        /// value is applied.
        /// </summary>
        private static T1000.SignalType GetCalSignalTypes(SignalTypes signalTypes) => signalTypes switch
        {
            SignalTypes.Voltage => T1000.SignalType.Voltage,
            SignalTypes.Current => T1000.SignalType.Current,
            _ => throw new NotImplementedException(),
        };
        #endregion Helpers

        #endregion
        /// <summary>
        /// The type of signal being used in the calibration test.
        /// </summary>
        public enum SignalTypes
        {
            /// <summary>
            /// It is a voltage signal.
            /// </summary>
            Voltage,
            /// <summary>
            /// It is a current signal.
            /// </summary>
            Current,
            /// <summary>
            /// It is a resistance signal.
            /// </summary>
            Resistance,
            /// <summary>
            /// It is an object frequency signal.
            /// </summary>
            Frequency,
        }
    }
}
