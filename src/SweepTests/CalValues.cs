namespace TestRig2.SweepTests
{
    /// <summary>
    /// Values being used in the sweep test
    /// </summary>
    internal class CalValues
    {
        /// <summary>
        /// The input value set in the sweep test.
        /// </summary>
        public decimal InputVal;

        /// <summary>
        /// The frequency of the output signal (if applicable),
        /// </summary>
        public decimal Frequency;

        /// <summary>
        /// The output value recorded by the DMM.
        /// </summary>
        public decimal OutputVal;

        /// <summary>
        /// The expected output value for the test.
        /// </summary>
        public decimal OutputExpected;

        /// <summary>
        /// The difference between the measured (recorded) deviation and the ideal/expected one.
        /// </summary>
        public decimal OutputDifference;
    }
}
