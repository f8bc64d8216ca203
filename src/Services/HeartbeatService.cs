/*
 * Writes the current UTC time, in round-trip "O" format, to Paths.HeartbeatFile once per period on
 * a background loop, and StaleHeartbeatWatcherService reads the same file. StartAsync links a
 * cancellation source to the caller's token and starts RunAsync without awaiting it. StopAsync
 * cancels that source and waits up to five seconds for the loop to end.
 */
using App_EngineSteer.Infra;

namespace App_EngineSteer.Services
{
    internal sealed class HeartbeatService : IAsyncService
    {
        public string Name => nameof(HeartbeatService);
        private readonly TimeSpan _period;
        private Task? _loop;
        private CancellationTokenSource? _cts;

        public HeartbeatService(TimeSpan period)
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
                // WhenAny only bounds the wait. StopAsync returns after at most five seconds
                // whether or not the loop has finished.
                if (_loop is not null)
                    await Task.WhenAny(_loop, Task.Delay(TimeSpan.FromSeconds(5), ct)).ConfigureAwait(false);
            }
            catch
            {
            }
        }

        private async Task RunAsync(CancellationToken ct)
        {
            // The first tick comes one period after start, not immediately.
            using var timer = new PeriodicTimer(_period);
            try
            {
                while (await timer.WaitForNextTickAsync(ct))
                {
                    ct.ThrowIfCancellationRequested();
                    using var once = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    // Each write gets its own two-second limit. A write that times out lands in
                    // the OperationCanceledException catch below and is skipped without a warning.
                    once.CancelAfter(TimeSpan.FromSeconds(2));

                    var path = Paths.HeartbeatFile;
                    try
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                        await File.WriteAllTextAsync(path, DateTime.UtcNow.ToString("O"), once.Token)
                            .ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        // Shutdown: don't log errors
                    }
                    catch (Exception ex)
                    {
                        // Other failures only warn, and the loop retries on the next tick.
                        App.Log.Warn("Heartbeat write failed: " + ex.Message);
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
