/*
 * Runs once rather than repeatedly: after a single delay of the configured period it logs and
 * calls Restart.RequestRestartAndExit. StartAsync launches the wait without awaiting it, under a
 * token linked to the caller's. If StopAsync cancels that token before the period elapses, no
 * restart is requested.
 */
using App_EngineSteer.Infra;

namespace App_EngineSteer.Services
{
    internal sealed class PeriodicRestartService : IAsyncService
    {
        public string Name => nameof(PeriodicRestartService);
        private readonly TimeSpan _period;
        private Task? _loop;
        private CancellationTokenSource? _cts;

        public PeriodicRestartService(TimeSpan period)
        {
            _period = period;
        }

        public Task StartAsync(CancellationToken ct)
        {
            _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            _loop = RunAsync(_cts.Token);
            return Task.CompletedTask;
        }

        public async Task StopAsync(CancellationToken ct)
        {
            try
            {
                _cts?.Cancel();
            }
            catch
            {
            }

            try
            {
                if (_loop is not null)
                    await Task.WhenAny(_loop, Task.Delay(TimeSpan.FromSeconds(5), ct)).ConfigureAwait(false);
            }
            catch
            {
            }
        }

        private async Task RunAsync(CancellationToken ct)
        {
            try
            {
                await Task.Delay(_period, ct).ConfigureAwait(false);
                // Covers cancellation that arrives just as the delay completes, so a stop at that
                // moment still skips the restart.
                ct.ThrowIfCancellationRequested();

                App.Log.Info("PeriodicRestartService: period elapsed → requesting restart.");
                Restart.RequestRestartAndExit();
            }
            catch (OperationCanceledException)
            {
                // cancelled
            }
        }
    }

}
