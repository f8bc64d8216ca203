/*
 * Enumerates GNSS fix quality codes from 0 to 8, with 0 meaning an invalid fix.
 */
namespace App_EngineSteer.Core
{
    internal enum GnssFixQuality
    {
        Invalid = 0,
        GpsFix = 1,
        DgpsFix = 2,
        PpsFix = 3,
        RealTimeKinematic = 4,
        FloatRtk = 5,
        Estimated = 6,
        ManualInput = 7,
        Simulation = 8
    }
}
