/*
 * Chooses whether a compensation sweep drives and reads current or voltage.
 */
using System.Runtime.Versioning;

namespace TestRig2.Calibration;

[SupportedOSPlatform("windows")]
internal enum SweepStyle
{
    Current,
    Voltage
}
