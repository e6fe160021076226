using System;
using System.Collections.Generic;
using System.Linq;

namespace TestRig2.LinearAlgebra
{
  internal class LinearRegression
  {
    /// <summary>
    /// Fit a line to a collection of (x,y) points.
    /// </summary>
    /// <param name="samples">The points to fit the line to.</param>
    /// <returns>The slope, the y-intercept and the R^2 value of the line fit.</returns>
    public static (double slope, double yIntercept, double rSquare) Fit(List<(double x, double y)> samples)
    {
      var xVals = samples.Select(x => x.x).ToArray();
      var yVals = samples.Select(x => x.y).ToArray();
      return Fit(xVals, yVals);
    }

    public static (double slope, double offset) Reverse(double Slope, double Offset)
    {
      // Inverts y = Slope*x + Offset into x = y/Slope - Offset/Slope. Example: slope 2, offset 4
      // gives (0.5, -2). A zero slope gives infinities, not an exception.
      return (1 / Slope, -Offset/Slope);
    }

    /// <summary>
    /// Fit a line to a collection of (x,y) points.
    /// </summary>
    /// <param name="xVals">The x-axis values.</param>
    /// <param name="yVals">The y-axis values.</param>
    /// <returns>The slope, the y-intercept and the R^2 value of the line fit.</returns>
    public static (double slope, double yIntercept, double rSquare) Fit(double[] xVals, double[] yVals)
    {
      if (!(xVals.Length == yVals.Length))
      {
        throw new Exception("Input values should be with the same length.");
      }

      double sumOfX = 0;
      double sumOfY = 0;
      double sumOfXSq = 0;
      double sumOfYSq = 0;
      double ssX = 0;
      double sumCodeviates = 0;
      double sCo = 0;
      double count = 0;

      for (var ctr = 0; ctr < xVals.Length; ctr++)
      {
        var x = xVals[ctr];
        var y = yVals[ctr];
        sCo += x * y;
        sumOfX += x;
        sumOfY += y;
        sumOfXSq += x * x;
        sumOfYSq += y * y;
      }

      count = xVals.Length;
      // With an empty input, count is 0 and these divisions give NaN. RDenom is then 0, so the
      // defaults are returned.
      ssX = sumOfXSq - ((sumOfX * sumOfX) / count);
      var RNumerator = (count * sCo) - (sumOfX * sumOfY);
      // Product of n*Sxx and n*Syy. It is zero when all x are equal or all y are equal; then the
      // defaults slope 1, intercept 0, R^2 1 are returned.
      var RDenom = (count * sumOfXSq - (sumOfX * sumOfX)) * (count * sumOfYSq - (sumOfY * sumOfY));
      sumCodeviates = sCo - ((sumOfX * sumOfY) / count);

      var meanX = (sumOfX / count);
      var meanY = sumOfY / count;
      double rSquare = 1;
      double yIntercept = 0;
      double slope = 1;
      if (RDenom != 0)
      {
        var dblR = RNumerator / Math.Sqrt(RDenom);
        rSquare = dblR * dblR;
        // Least-squares line through the means: slope = Sxy/Sxx, where Sxx is ssX and Sxy is
        // sumCodeviates.
        yIntercept = meanY - ((sumCodeviates / ssX) * meanX);
        slope = sumCodeviates / ssX;
      }

      return (slope, yIntercept, rSquare);
    }

    public static Linear Calc(decimal inputTop, decimal inputBottom, decimal outputTop, decimal outputBottom, Linear inputTF, Linear outputTF)
    {
      var inBot = (double)inputBottom;
      var inTop = (double)inputTop;
      var outBot = (double)outputBottom;
      var outTop = (double)outputTop;

      inBot = inputTF.Func(inBot);
      inTop = inputTF.Func(inTop);
      // The output points are mapped back through the inverse of outputTF. The fitted line then
      // works in the same domain as inputTF's results.
      outBot = outputTF.Reverse().Func(outBot);
      outTop = outputTF.Reverse().Func(outTop);
      // With two points the fit is exact. Example: (0,0) and (10,5) give slope 0.5 and intercept
      // 0.
      var LR = Fit([inBot, inTop], [outBot, outTop]);
      return new Linear(LR.slope, LR.yIntercept);
    }

  }
}
