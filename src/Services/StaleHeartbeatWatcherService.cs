/*
 * Polls Paths.HeartbeatFile, which HeartbeatService writes, once per check period. It counts
 * consecutive checks where the timestamp is missing, unparsable or older than the staleness limit.
 * When the count reaches the threshold, it logs a warning and starts counting again. A file at the
 * path in Config.heartbeat_freeze overrides this and triggers Restart.RequestRestartAndExit at
 * once.
 */
using App_EngineSteer.Infra;

namespace App_EngineSteer.Services
{
    internal sealed class StaleHeartbeatWatcherService : IAsyncService
    {
        public string Name => nameof(StaleHeartbeatWatcherService);
        private readonly TimeSpan _checkPeriod;
        private readonly TimeSpan _staleAfter;
        private readonly int _consecutiveNeeded;
        private Task? _loop;
        private CancellationTokenSource? _cts;

        public StaleHeartbeatWatcherService(TimeSpan checkPeriod, TimeSpan staleAfter, int consecutiveNeeded)
        {
            _checkPeriod = checkPeriod;
            _staleAfter = staleAfter;
            // Clamped so that a threshold of zero or less behaves as 1, which warns on the first
            // stale check.
            _consecutiveNeeded = Math.Max(1, consecutiveNeeded);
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
            using var timer = new PeriodicTimer(_checkPeriod);
            try
            {
                int staleHits = 0;
                while (await timer.WaitForNextTickAsync(ct))
                {
                    ct.ThrowIfCancellationRequested();

                    DateTime? hb = null;
                    try
                    {
                        var txt = await File.ReadAllTextAsync(Paths.HeartbeatFile, ct).ConfigureAwait(false);
                        // The file holds UtcNow in "O" format, ending in Z. TryParse returns this
                        // as local time, so ToUniversalTime restores UTC before the comparison
                        // with UtcNow.
                        if (DateTime.TryParse(txt, out var dt)) hb = dt.ToUniversalTime();
                    }
                    catch
                    {
                    }

                    try
                    {
                        // Checked on each tick regardless of the heartbeat's age. Errors during
                        // the check are ignored.
                        if (File.Exists(Config.heartbeat_freeze))
                        {
                            App.Log.Warn("StaleHeartbeat: freeze flag present → forcing stale restart.");
                            Restart.RequestRestartAndExit();
                            return;
                        }
                    }
                    catch
                    {
                    }

                    if (hb is null || DateTime.UtcNow - hb.Value > _staleAfter)
                    {
                        staleHits++;
                        // Example with a threshold of 3: stale, stale, fresh resets the count to 0
                        // with no warning. Three stale checks in a row warn once and reset, so the
                        // next warning needs three more.
                        if (staleHits >= _consecutiveNeeded)
                        {
                            App.Log.Warn(Utils.Texts.word_heartbeat_appears_stale + ".");
                            staleHits = 0;
                        }
                    }
                    else
                    {
                        staleHits = 0;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // ignore
            }
        }
    }

}
