/*
 * Holds a straight line y = slope·x + intercept, built either by fitting samples through
 * LinearRegression.Fit or from a given slope and intercept. It evaluates the line for double or
 * decimal x, builds its inverse through LinearRegression.Reverse, packs itself into 8 bytes, and
 * compares two lines within a relative tolerance. Slope and intercept can be read back through
 * properties or deconstruction, and ClearIntercept is the only member that changes a line after
 * construction.
 */
namespace TestRig2.LinearAlgebra
{
    internal class Linear
    {
        private double slope;
        private double intercept;
        /// <summary>
        /// Third value returned by LinearRegression.Fit; constructors that take slope and intercept
        /// directly leave it at its default of 0.
        /// </summary>
        private double r;

        #region Constructors
        public Linear(List<double> xVals, List<double> yVals) : this(xVals.ToArray(), yVals.ToArray()) { }
        public Linear()
        {
            slope = 1; intercept = 0; r = 0;
        }

        public Linear(double[] xVals, double[] yVals)
        {
            (slope, intercept, r) = LinearRegression.Fit(xVals, yVals);
        }
        /// <summary>
        /// Each decimal is cast to double before fitting, so digits beyond double precision are
        /// rounded away.
        /// </summary>
        public Linear(List<decimal> xVals, List<decimal> yVals)
        {
            (slope, intercept, r) = LinearRegression.Fit(xVals.Select(x => (double)x).ToArray(), yVals.Select(x => (double)x).ToArray());
        }
        public Linear(List<(double x, double y)> samples)
        {
            (slope, intercept, r) = LinearRegression.Fit(samples);
        }
        /// <summary>
        /// Item1 is taken as the slope and Item2 as the intercept, the order Reverse depends on; r
        /// stays 0.
        /// </summary>
        public Linear(ValueTuple<double, double> value)
        {
            this.slope = value.Item1;
            this.intercept = value.Item2;
        }

        public Linear(float slope, float intercept)
        {
            this.slope = slope;
            this.intercept = intercept;
        }
        public Linear(double slope, double intercept)
        {
            this.slope = slope;
            this.intercept = intercept;
        }
        #endregion

        #region Publics

        public double Func(double x)
        {
            return x * slope + intercept;
        }



        public double Func(decimal x)
        {
            return (double)x * slope + intercept;
        }
        /// <summary>
        /// The double result is cast back to decimal, which throws OverflowException for NaN,
        /// infinity or magnitudes beyond the decimal range.
        /// </summary>
        public decimal FuncDecimal(decimal x)
        {
            return (decimal)this.Func(x);
        }

        /// <summary>
        /// Builds a new line from the pair that LinearRegression.Reverse returns; this instance is
        /// left unchanged.
        /// </summary>
        public Linear Reverse()
        {
            return new Linear(LinearRegression.Reverse(this.slope, this.intercept));
        }
        // Converte Linear into a byte array with length 8
        public byte[] ToBytes
        {
            get
            {
                //Slope is first, intercept is second.
                var slopeBytes = BitConverter.GetBytes((float)slope);
                // Both values are narrowed to float, each 4 bytes in the machine's byte order, so
                // the array is always 8 bytes: slope in bytes 0-3 and intercept in bytes 4-7, with
                // precision beyond float lost.
                var interceptBytes = BitConverter.GetBytes((float)intercept);
                var offset = 0;
                var bytes = new byte[slopeBytes.Length + interceptBytes.Length];
                var slopeSpan = new ReadOnlySpan<byte>(slopeBytes);
                slopeSpan.CopyTo(new Span<byte>(bytes).Slice(offset, slopeSpan.Length));
                offset += slopeSpan.Length;
                var interceptSpan = new ReadOnlySpan<byte>(interceptBytes);
                interceptSpan.CopyTo(new Span<byte>(bytes).Slice(offset, interceptSpan.Length));
                offset += interceptSpan.Length;
                return bytes;
            }
        }

        public void Deconstruct(out double Scale, out double Offset)
        {
            Scale = slope;
            Offset = intercept;
        }

        /// <summary>
        /// Each pair is divided by its larger magnitude, so maxError is relative: slopes 2.0 and
        /// 2.0001 become 0.99995 and 1, a difference of 0.00005, which passes the default. When
        /// both values are 0 the division gives NaN, and NaN &gt; maxError is false, so that pair
        /// counts as equal.
        /// </summary>
        public static bool AlmostEqual(Linear scale1, Linear scale2, double maxError = 0.0001)
        {
            bool result = true;
            var pairs = new List<(double, double)>()
            {
                (scale1.slope, scale2.slope),
                (scale1.intercept, scale2.intercept)
            };
            foreach (var pair in pairs)
            {
                var max = Math.Max(Math.Abs(pair.Item1), Math.Abs(pair.Item2));
                var fraction1 = pair.Item1 / max;
                var fraction2 = pair.Item2 / max;

                if (Math.Abs(fraction1 - fraction2) > maxError)
                {
                    result = false;
                }
            }
            return result;
        }

        /// <summary>
        /// An amount of 0 zeroes the intercept; any other amount is subtracted from it, so
        /// intercept 5 with amount 2 becomes 3.
        /// </summary>
        public void ClearIntercept(int amount = 0)
        {
            if (amount == 0)
            {
                this.intercept = 0;
                return;
            }
            this.intercept -= amount;
        }

        // Linear properties are used to carry my intercept and slope
        public double Slope { get => slope; }
        public double Intercept { get => intercept; }
        public double R { get => r; }


        #endregion
    }


}
