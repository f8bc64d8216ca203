using App_EngineSteer.Infra;

namespace App_EngineSteer.Tests
{
    public class SingleInstanceTests
    {
        [Fact]
        public void Ensure_takes_the_named_mutex_and_release_frees_it()
        {
            var name = "App_EngineSteer_Test_" + Guid.NewGuid().ToString("N");
            Assert.False(InstanceProbe.IsRunning(name));

            Assert.True(SingleInstance.Ensure(name, false, 0));
            Assert.True(InstanceProbe.IsRunning(name));

            SingleInstance.Release();
            Assert.False(InstanceProbe.IsRunning(name));
        }
    }
}
