/*
 * Runs a set of registered services in the background. StartAsync starts them one after another on
 * a pool task and returns at once. StopAsync cancels the shared token, then asks each service to
 * stop and waits only for a limited time. Services must be registered before StartAsync, because
 * the start loop reads the same list.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace App_EngineSteer.Infra
{
    internal sealed class BackgroundHost
    {
        private readonly List<IAsyncService> _services = new();
        /// <summary>
        /// Cancelled by StopAsync. It is linked with the caller's token, so either one cancels the
        /// services' start token.
        /// </summary>
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private readonly ILogger _log;
        private Task? _startAllTask;
        public BackgroundHost(ILogger log) => _log = log;
        public void Register(IAsyncService svc) => _services.Add(svc);
        /// <summary>
        /// Returns a completed task right away, so callers can't tell when, or whether, the
        /// services started. A start that throws is logged, and the loop moves on to the next
        /// service. Cancellation is rethrown and ends the loop, so the remaining services are not
        /// started.
        /// </summary>
        public Task StartAsync(CancellationToken appCt)
        {
            var linked = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token, appCt);
            _startAllTask = Task.Run(async () =>
            {
                foreach (var s in _services)
                {
                    try
                    {
                        await s.StartAsync(linked.Token).ConfigureAwait(false);
                        _log.Info($"Service started: {s.Name}");
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        _log.Error($"Service failed to start: {s.Name}", ex);
                    }
                }
            }, linked.Token);
            return Task.CompletedTask;
        }
        public async Task StopAsync(CancellationToken appShutdownDeadline)
        {
            // Cancel first, so services still starting or running see their linked token fire
            // before StopAsync is called on them.
            try { _cts.Cancel(); } catch { }
            var tasks = new List<Task>(_services.Count);
            foreach (var s in _services)
            {
                try
                {
                    var t = s.StopAsync(appShutdownDeadline);
                    // Each service gets up to 5 seconds to stop. Bounded returns when either the
                    // stop or the delay finishes, and it doesn't cancel a stop that is still
                    // running.
                    tasks.Add(Bounded(t, TimeSpan.FromSeconds(5)));
                }
                catch (Exception ex)
                {
                    _log.Warn($"StopAsync threw immediately for {s.Name}: {ex.Message}");
                }
            }
            try
            {
                // The whole group gets up to 10 seconds. Bounded completes normally either way, so
                // a slow or failed stop is not reported here.
                await Bounded(Task.WhenAll(tasks), TimeSpan.FromSeconds(10)).ConfigureAwait(false);
            }
            catch { }
        }
        /// <summary>
        /// Waits for whichever finishes first, t or the timeout. It never rethrows an exception
        /// from t.
        /// </summary>
        private static async Task Bounded(Task t, TimeSpan timeout)
        {
            var delay = Task.Delay(timeout);
            await Task.WhenAny(t, delay).ConfigureAwait(false);
        }
    }
}
