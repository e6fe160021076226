// Stand-in for the few .NET 8 members that the program uses and that net48 and its packages
// lack: SwitchExpressionException and decimal.Abs/Clamp/IsPositive. Compiled into the program.
namespace System.Runtime.CompilerServices
{
    internal sealed class SwitchExpressionException : InvalidOperationException
    {
        public SwitchExpressionException() { }

        public SwitchExpressionException(object? unmatchedValue)
            : base($"Non-exhaustive switch expression failed to match its input. Unmatched value was {unmatchedValue}.")
        {
            UnmatchedValue = unmatchedValue;
        }

        public object? UnmatchedValue { get; }
    }
}

namespace TestRig2
{
    internal static class DecimalNet48
    {
        extension(decimal)
        {
            public static decimal Abs(decimal value) => Math.Abs(value);

            public static decimal Clamp(decimal value, decimal min, decimal max) => Math.Min(Math.Max(value, min), max);

            public static bool IsPositive(decimal value) => value >= 0;
        }
    }
}
