/*
 * Checks that BackgroundHost starts registered services one after another in the order they were
 * registered. It carries on past a service whose StartAsync throws and logs each outcome as an
 * info or error line. On stop it calls StopAsync on every service, including the one that failed
 * to start. The fakes write into concurrent queues, so the order of calls and log lines can be
 * compared exactly.
 */
using System.Collections.Concurrent;
using App_EngineSteer.Infra;

namespace App_EngineSteer.Tests
{
    public class BackgroundHostTests
    {
        /// <summary>
        /// Each call becomes one prefixed line, so the test can compare the exact sequence;
        /// exceptions are dropped, and only the message or source is kept.
        /// </summary>
        private sealed class ListLogger : ILogger
        {
            public readonly ConcurrentQueue<string> Lines = new();
            public void Msg(string msg) => Lines.Enqueue(msg);
            public void Info(string msg) => Lines.Enqueue("INFO " + msg);
            public void Warn(string msg) => Lines.Enqueue("WARN " + msg);
            public void Error(string msg, Exception? ex = null) => Lines.Enqueue("ERROR " + msg);
            public void Critical(string src, Exception ex) => Lines.Enqueue("CRIT " + src);
            public Task ShutdownAsync() => Task.CompletedTask;
        }

        /// <summary>
        /// All fakes share one calls queue, so the start and stop order across services shows up in
        /// a single list.
        /// </summary>
        private sealed class FakeService : IAsyncService
        {
            private readonly ConcurrentQueue<string> _calls;
            private readonly bool _failStart;

            public FakeService(string name, ConcurrentQueue<string> calls, bool failStart = false)
            {
                Name = name;
                _calls = calls;
                _failStart = failStart;
            }

            public string Name { get; }

            public Task StartAsync(CancellationToken ct)
            {
                _calls.Enqueue("start " + Name);
                // The call is recorded before the throw, and the method is not async, so the host
                // sees a synchronous exception rather than a faulted task.
                if (_failStart) throw new InvalidOperationException("boom");
                return Task.CompletedTask;
            }

            public Task StopAsync(CancellationToken ct)
            {
                _calls.Enqueue("stop " + Name);
                return Task.CompletedTask;
            }
        }

        [Fact]
        public async Task Services_start_in_order_past_a_failing_one_and_all_stop()
        {
            var calls = new ConcurrentQueue<string>();
            var log = new ListLogger();
            var host = new BackgroundHost(log);
            host.Register(new FakeService("A", calls));
            host.Register(new FakeService("B", calls, failStart: true));
            host.Register(new FakeService("C", calls));

            await host.StartAsync(CancellationToken.None);
            // The log is polled, so the test does not rely on all three outcomes being logged by
            // the time StartAsync returns.
            Assert.True(await Wait.Until(() => log.Lines.Count == 3));
            Assert.Equal(new[] { "start A", "start B", "start C" }, calls);
            Assert.Equal(new[] { "INFO Service started: A", "ERROR Service failed to start: B", "INFO Service started: C" }, log.Lines);

            await host.StopAsync(CancellationToken.None);
            // Skip(3) drops the three start entries, leaving only the stop calls, which must come
            // in registration order.
            Assert.Equal(new[] { "stop A", "stop B", "stop C" }, calls.Skip(3));
        }
    }
}
