/*
 * Checks that SingleInstance.Ensure takes a named mutex that InstanceProbe.IsRunning can see and
 * that Release frees it. It also checks that Ensure refuses while another thread already owns the
 * Global mutex of that name.
 */
using App_EngineSteer.Infra;

namespace App_EngineSteer.Tests
{
    public class SingleInstanceTests
    {
        [Fact]
        public void Ensure_takes_the_named_mutex_and_release_frees_it()
        {
            // A fresh GUID suffix keeps the name from clashing with other runs or with a running
            // app.
            var name = "App_EngineSteer_Test_" + Guid.NewGuid().ToString("N");
            Assert.False(InstanceProbe.IsRunning(name));

            Assert.True(SingleInstance.Ensure(name, false, 0));
            Assert.True(InstanceProbe.IsRunning(name));

            SingleInstance.Release();
            Assert.False(InstanceProbe.IsRunning(name));
        }

        [Fact]
        public void Ensure_refuses_while_another_holds_the_global_mutex()
        {
            var name = "App_EngineSteer_Test_" + Guid.NewGuid().ToString("N");
            using var held = new ManualResetEventSlim();
            using var done = new ManualResetEventSlim();
            // A mutex belongs to the thread that acquires it, so a separate thread holds it until
            // done is set and releases it on that same thread.
            var holder = new Thread(() =>
            {
                using var other = new Mutex(true, @"Global\" + name);
                held.Set();
                done.Wait();
                other.ReleaseMutex();
            });
            holder.Start();
            // Ensure is called only after the other thread really owns the mutex.
            held.Wait();
            try
            {
                Assert.False(SingleInstance.Ensure(name, false, 0));
            }
            finally
            {
                SingleInstance.Release();
                done.Set();
                holder.Join();
            }
        }
    }
}
