/*
 * Runs SimCanDriver's tick loop and checks the frames it raises: the six ids with 8 data bytes,
 * the byte patterns of the default scenario, the scenario 1 takeover latch, frozen ECS messaging,
 * and a sent frame coming back. FrameReceived fires on the driver's own thread, so frames are
 * gathered in concurrent queues or under a lock. A 1 ms tick is used where hundreds of frames are
 * needed. Each driver is disposed before its frames are examined, so no frame arrives during the
 * checks.
 */
using System.Collections.Concurrent;
using App_EngineSteer.Infra.CanBus;

namespace App_EngineSteer.Tests
{
    public class SimCanDriverTests
    {
        /// <summary>
        /// The Tx ids are the ones that FreezeEcsMessaging suppresses, while the Rx ids keep
        /// coming.
        /// </summary>
        private const int IdTxSys = 0x4B5, IdTxProp = 0x4B3, IdTxSteer = 0x4B7, IdRxSys = 0x4B4, IdRxProp = 0x4B2, IdRxSteer = 0x4B6;

        [Fact]
        public async Task Started_driver_raises_all_six_ids_with_8_bytes()
        {
            var frames = new ConcurrentQueue<CanFrame>();
            await using var driver = new SimCanDriver(TimeSpan.FromMilliseconds(100));
            driver.FrameReceived += frames.Enqueue;
            await driver.StartAsync(CancellationToken.None);

            var ids = new[] { IdTxSys, IdTxProp, IdTxSteer, IdRxSys, IdRxProp, IdRxSteer };
            // Waits up to 15 seconds at the 100 ms tick; the result is not asserted because
            // Assert.All below checks the same thing.
            await Wait.Until(() => ids.All(id => frames.Any(f => f.Id == id)), 15);

            Assert.All(ids, id => Assert.Contains(frames, f => f.Id == id));
            Assert.All(frames, f => Assert.Equal(8, f.Dlc));
        }

        [Fact]
        public async Task Default_scenario_shapes_system_propulsion_and_ecs_frames()
        {
            var frames = new ConcurrentQueue<CanFrame>();
            await using (var driver = new SimCanDriver(TimeSpan.FromMilliseconds(1)))
            {
                driver.FrameReceived += frames.Enqueue;
                await driver.StartAsync(CancellationToken.None);
                Assert.True(await Wait.Until(() => frames.Count(f => f.Id == IdRxSys) >= 300));
            }

            var sys = frames.Where(f => f.Id == IdRxSys).Select(f => f.Data).ToList();
            foreach (var d in sys)
            {
                // Byte 0 of the system frame selects bytes 4 and 5: 0x00 gives 0x00,0x00, 0x01
                // gives 0x01,0x04, and any higher value gives 0x0D,0x0D.
                var expected = d[0] switch { 0x00 => (0x00, 0x00), 0x01 => (0x01, 0x04), _ => (0x0D, 0x0D) };
                Assert.Equal(expected, (d[4], d[5]));
            }
            // Within 300 system frames the default scenario must reach all three branches.
            Assert.Contains(sys, d => d[0] == 0x00);
            Assert.Contains(sys, d => d[0] == 0x01);
            Assert.Contains(sys, d => d[0] > 0x01);

            var prop = frames.Where(f => f.Id == IdRxProp).Select(f => f.Data).ToList();
            // At least one propulsion frame must move byte 0 or byte 1 away from 0x7D.
            Assert.Contains(prop, d => d[0] != 0x7D || d[1] != 0x7D);
            foreach (var d in prop)
            {
                // Bytes 2 and 3 repeat bytes 0 and 1, and a 0x7D in byte 0 or 1 goes with a zero
                // in byte 4 or 5 respectively.
                Assert.Equal((d[0], d[1]), (d[2], d[3]));
                if (d[0] == 0x7D) Assert.Equal(0, d[4]);
                if (d[1] == 0x7D) Assert.Equal(0, d[5]);
            }

            foreach (var d in frames.Where(f => f.Id == IdTxSys).Select(f => f.Data))
            {
                // Only byte 5 of this frame varies, from 0 to 2; the other seven bytes are all
                // 0xFF.
                Assert.InRange(d[5], 0, 2);
                Assert.All(d.Where((_, i) => i != 5), b => Assert.Equal(0xFF, b));
            }
        }

        [Fact]
        public async Task Scenario_1_takeover_latches_only_from_the_transfer_window_until_reset()
        {
            var sys = new List<byte[]>();
            await using (var driver = new SimCanDriver(TimeSpan.FromMilliseconds(1)) { Scenario = 1 })
            {
                // The handler runs on the driver's loop, so requests land between two known ticks.
                driver.FrameReceived += f =>
                {
                    if (f.Id != IdRxSys) return;
                    lock (sys) sys.Add(f.Data);
                    if (sys.Count == 50) driver.RequestScene1EcsTakeover();   // before the first window
                    if (sys.Count == 310) driver.RequestScene1EcsTakeover();  // inside the second window
                    if (sys.Count == 400) driver.ResetScenarioState();
                };
                await driver.StartAsync(CancellationToken.None);
                // Only system frames are counted, so 520 of them take the run through two transfer
                // windows, the latch, the reset and part of the next cycle.
                Assert.True(await Wait.Until(() => { lock (sys) return sys.Count >= 520; }));
            }

            // n is the 1-based count of system frames, the same number sys.Count had in the
            // handler, so n = 310 is the frame after which the second request was made.
            void Expect(int first, int last, byte status, byte controlling, byte throttling)
            {
                for (int n = first; n <= last; n++)
                    Assert.Equal((status, controlling, throttling), (sys[n - 1][0], sys[n - 1][4], sys[n - 1][5]));
            }
            Expect(1, 100, 0x00, 0x01, 0x00);     // board at the wheel
            Expect(101, 200, 0x00, 0x00, 0x00);   // transfer window
            Expect(201, 300, 0x00, 0x01, 0x00);   // the window closed: no takeover from the early request
            Expect(301, 341, 0x00, 0x00, 0x00);   // window, request at 310, then 30 ticks of thinking
            Expect(342, 400, 0x01, 0x01, 0x04);   // latched
            Expect(401, 500, 0x00, 0x01, 0x00);   // reset starts the cycle again
            Expect(501, 520, 0x00, 0x00, 0x00);
        }

        [Fact]
        public async Task Frozen_ecs_messaging_drops_only_the_ecs_frames()
        {
            var frames = new ConcurrentQueue<CanFrame>();
            await using (var driver = new SimCanDriver(TimeSpan.FromMilliseconds(1)) { FreezeEcsMessaging = true })
            {
                driver.FrameReceived += frames.Enqueue;
                await driver.StartAsync(CancellationToken.None);
                Assert.True(await Wait.Until(() => frames.Count(f => f.Id == IdRxSys) >= 20));
            }

            var ids = frames.Select(f => f.Id).Distinct().OrderBy(id => id);
            // Only the three Rx ids remain, sorted ascending: 0x4B2, 0x4B4, 0x4B6.
            Assert.Equal(new[] { IdRxProp, IdRxSys, IdRxSteer }, ids);
        }

        [Fact]
        public async Task Sent_frame_comes_back_as_received()
        {
            var received = new List<CanFrame>();
            await using var driver = new SimCanDriver(TimeSpan.FromMilliseconds(100));
            driver.FrameReceived += received.Add;

            // The driver is never started, yet the sent frame is raised through FrameReceived by
            // the time SendAsync has been awaited.
            await driver.SendAsync(new CanFrame(0x123, new byte[] { 1, 2, 3 }), CancellationToken.None);

            // ToString gives the id as three hex digits, the byte count in brackets and each byte
            // as two hex digits.
            Assert.Equal("0x123 [3] 01 02 03", Assert.Single(received).ToString());
        }
    }

    public class CanFrameTests
    {
        [Fact]
        public void Data_is_cut_to_8_bytes_and_printed_in_hex()
        {
            // Twelve bytes 0x00, 0x11, 0x22 and so on are passed in; only the first eight are
            // kept.
            var frame = new CanFrame(0x4B4, Enumerable.Range(0, 12).Select(i => (byte)(i * 17)).ToArray());

            Assert.Equal(8, frame.Dlc);
            Assert.Equal(8, frame.Data.Length);
            Assert.Equal("0x4B4 [8] 00 11 22 33 44 55 66 77", frame.ToString());
            // An empty payload gives a count of 0, an id padded to 0x00A and a trailing space
            // after the bracket.
            Assert.Equal("0x00A [0] ", new CanFrame(0xA, ReadOnlySpan<byte>.Empty).ToString());
        }
    }
}
