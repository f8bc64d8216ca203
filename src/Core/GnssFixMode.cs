/*
 * Enumerates GNSS fix modes as integer codes from Unknown (0) to Manual (5).
 */
namespace App_EngineSteer.Core
{
    internal enum GnssFixMode
    {
        Unknown = 0,
        NoFix = 1,
        TwoD = 2,
        ThreeD = 3,
        Auto = 4,
        Manual = 5
    }
}
