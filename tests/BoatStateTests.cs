/*
 * Checks that BoatState.Clone copies its arrays, the satellite list and each satellite deeply, so
 * edits to the copy leave the source as it was.
 */
using App_EngineSteer.Core;

namespace App_EngineSteer.Tests
{
    public class BoatStateTests
    {
        [Fact]
        public void Clone_is_deep_and_keeps_null_raw_sentences()
        {
            var source = new BoatState { SatsPrnUsed = new[] { 5, 7 }, LastRawSentences = new[] { "$GPGGA" } };
            source.SatsInView.Add(new GnssSatelliteInfo { Prn = 5 });

            var copy = source.Clone();
            copy.SatsPrnUsed[0] = 99;
            copy.SatsInView[0].Prn = 99;
            copy.SatsInView.Add(new GnssSatelliteInfo());
            copy.LastRawSentences![0] = "$GPRMC";

            Assert.Equal(new[] { 5, 7 }, source.SatsPrnUsed);
            Assert.Equal(5, Assert.Single(source.SatsInView).Prn);
            Assert.Equal(new[] { "$GPGGA" }, source.LastRawSentences);
            // A default BoatState has null raw sentences, and its clone must keep them null.
            Assert.Null(new BoatState().Clone().LastRawSentences);
        }
    }
}
