/*
 * Holds one sweep's settings as public mutable fields; Input and Output start as new objects, so
 * callers can set their members directly.
 */
using static TestRig2.SweepTests.Sweeper;

namespace TestRig2.SweepTests
{
    // class to store all the sweep input parameters
    public class SweepParams
    {
        public int Counts;

        public int Delay;

        /// <summary>
        /// The Excel report colours each Difference cell against this value: red above it, yellow
        /// from half of it, green below half and light green below a tenth.
        /// </summary>
        public decimal ErrorMargin;

        public InputClass Input = new();

        public OutputClass Output = new();

        public bool FixedRange = false;
        public int DecimalPlaces = 3;

        public class InputClass
        {
            public SignalTypes SignalType;

            public decimal StartValue;
            public decimal EndValue;

            public decimal Frequency;
        }

        public class InternalClass
        {
            public int StartValue;
            public int EndValue;
        }

        public class OutputClass
        {
            public SignalTypes SignalType;
            
            public decimal StartValue;
            public decimal EndValue;
        }
    }
}
