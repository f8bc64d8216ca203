using System.Collections.Concurrent;
using App_EngineSteer.Infra.CanBus;

namespace App_EngineSteer.Tests
{
    public class SimCanDriverTests
    {
        [Fact]
        public async Task Started_driver_raises_all_six_ids_with_8_bytes()
        {
            var frames = new ConcurrentQueue<CanFrame>();
            await using var driver = new SimCanDriver(TimeSpan.FromMilliseconds(100));
            driver.FrameReceived += frames.Enqueue;
            await driver.StartAsync(CancellationToken.None);

            var ids = new[] { 0x4B5, 0x4B3, 0x4B7, 0x4B4, 0x4B2, 0x4B6 };
            var until = DateTime.UtcNow.AddSeconds(15);
            while (DateTime.UtcNow < until && !ids.All(id => frames.Any(f => f.Id == id)))
                await Task.Delay(20);

            Assert.All(ids, id => Assert.Contains(frames, f => f.Id == id));
            Assert.All(frames, f => Assert.Equal(8, f.Dlc));
        }
    }
}
