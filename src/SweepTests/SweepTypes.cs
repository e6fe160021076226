/*
 * Enumerations naming sweep input kinds, output kinds and sweep modes; none carries explicit
 * values.
 */
namespace TestRig2.SweepTests
{
    public enum SweepInputType
    {
        Voltage,
        Current,
        Pulses
    }

    public enum SweepOutputType
    {
        Voltage,
        Current
    }
    
    public enum SweepTypes
    {
        Auto,
        Manual,
        Current
    }
}
