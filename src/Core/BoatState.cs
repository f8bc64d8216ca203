/*
 * A snapshot of a vessel's navigation and satellite-fix readings. Most optional readings are
 * nullable, and null means no value. Clone makes a copy that shares no arrays or satellite objects
 * with the source, so the copy can be changed or handed to another thread without affecting the
 * original. The satellite list is filled through the extension method below, because the list
 * property can't be set in an object initializer.
 */
using System;
using System.Collections.Generic;

namespace App_EngineSteer.Core
{
    internal sealed class BoatState
    {
        /// <summary>
        /// Defaults to the moment the object is built, in UTC.
        /// </summary>
        public DateTime Utc { get; set; } = DateTime.UtcNow;
        public double LatitudeDeg { get; set; }
        public double LongitudeDeg { get; set; }
        public bool PositionValid { get; set; }
        public double CogDegTrue { get; set; }
        public double SogKnots { get; set; }
        public double? CogDegMagnetic { get; set; }
        public double? SpeedKmh { get; set; }
        public double? HeadingDegTrue { get; set; }
        public double? HeadingDegMagnetic { get; set; }
        public double? MagneticVariationDeg { get; set; }
        public GnssFixQuality FixQuality { get; set; }
        public GnssFixMode FixMode { get; set; }
        public int SatellitesUsed { get; set; }
        public double? Hdop { get; set; }
        public double? Pdop { get; set; }
        public double? Vdop { get; set; }
        public double? AltitudeMeters { get; set; }
        public string? AltitudeUnits { get; set; }
        public double? GeoidSeparationMeters { get; set; }
        public string? GeoidSeparationUnits { get; set; }
        public double? DgpsAgeSeconds { get; set; }
        public int? DgpsStationId { get; set; }
        /// <summary>
        /// Starts as an empty array, not null, so Clone can copy it without a null check.
        /// </summary>
        public int[] SatsPrnUsed { get; set; } = Array.Empty<int>();
        /// <summary>
        /// This property is get-only and always starts with a new list, so callers add to it in
        /// place rather than replace it.
        /// </summary>
        public List<GnssSatelliteInfo> SatsInView { get; } = new();
        public int? LocalZoneHours { get; set; }
        public int? LocalZoneMinutes { get; set; }
        /// <summary>
        /// May be null; Clone keeps null as null and otherwise copies the array.
        /// </summary>
        public string[]? LastRawSentences { get; set; }
        public string SourceMode { get; set; } = "SIM";
        public string TalkerId { get; set; } = "GP";
        /// <summary>
        /// Copies every scalar property directly. Both arrays are cloned, so replacing an element
        /// in the copy leaves the source unchanged. The satellites are copied one by one
        /// afterwards.
        /// </summary>
        public BoatState Clone()
        {
            var s = new BoatState
            {
                Utc = Utc,
                LatitudeDeg = LatitudeDeg,
                LongitudeDeg = LongitudeDeg,
                PositionValid = PositionValid,
                CogDegTrue = CogDegTrue,
                SogKnots = SogKnots,
                CogDegMagnetic = CogDegMagnetic,
                SpeedKmh = SpeedKmh,
                HeadingDegTrue = HeadingDegTrue,
                HeadingDegMagnetic = HeadingDegMagnetic,
                MagneticVariationDeg = MagneticVariationDeg,
                FixQuality = FixQuality,
                FixMode = FixMode,
                SatellitesUsed = SatellitesUsed,
                Hdop = Hdop,
                Pdop = Pdop,
                Vdop = Vdop,
                AltitudeMeters = AltitudeMeters,
                AltitudeUnits = AltitudeUnits,
                GeoidSeparationMeters = GeoidSeparationMeters,
                GeoidSeparationUnits = GeoidSeparationUnits,
                DgpsAgeSeconds = DgpsAgeSeconds,
                DgpsStationId = DgpsStationId,
                SatsPrnUsed = (int[])SatsPrnUsed.Clone(),
                LocalZoneHours = LocalZoneHours,
                LocalZoneMinutes = LocalZoneMinutes,
                SourceMode = SourceMode,
                TalkerId = TalkerId,
                LastRawSentences = LastRawSentences == null ? null : (string[])LastRawSentences.Clone()
            };

            // The copy's satellite list starts empty, so this adds a clone of each source
            // satellite. The result has the same count and order as the source.
            return s.AlsoCloneSatellites(SatsInView);
        }

        /// <summary>
        /// One-line summary for logs. UTC uses the round-trip "O" format, coordinates have 6
        /// decimals, course has 1 and speed has 2. Altitude, DOP values and satellites are left
        /// out.
        /// </summary>
        public override string ToString() =>
            $"UTC={Utc:O}, LAT={LatitudeDeg:F6}, LON={LongitudeDeg:F6}, " +
            $"COG_T={CogDegTrue:F1}, SOG={SogKnots:F2}kn, " +
            $"Fix={FixQuality}, Mode={FixMode}, SatsUsed={SatellitesUsed}";
    }
    internal static class BoatStateCloneExtensions
    {
        /// <summary>
        /// Appends a clone of each item in sats to the target's existing list and returns the
        /// target, so it can end an expression. If the target already has satellites, the clones
        /// are added after them.
        /// </summary>
        public static BoatState AlsoCloneSatellites(this BoatState target, List<GnssSatelliteInfo> sats)
        {
            foreach (var s in sats)
                target.SatsInView.Add(s.Clone());
            return target;
        }
    }
    internal sealed class GnssSatelliteInfo
    {
        public int Prn { get; set; }
        public int ElevationDeg { get; set; }
        public int AzimuthDeg { get; set; }
        public int SnrDb { get; set; }
        public string System { get; set; } = "GPS";
        /// <summary>
        /// Copies each field. All fields are ints or a string, so the copy is independent of the
        /// source.
        /// </summary>
        public GnssSatelliteInfo Clone() => new GnssSatelliteInfo
        {
            Prn = Prn,
            ElevationDeg = ElevationDeg,
            AzimuthDeg = AzimuthDeg,
            SnrDb = SnrDb,
            System = System
        };
    }
}
