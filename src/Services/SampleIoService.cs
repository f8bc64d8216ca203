/*
 * Every two seconds while the service runs, appends a line to a CSV file under Paths.DataDir. The
 * line holds the current UTC time in round-trip format followed by ",ok". The period is fixed
 * rather than passed in. StartAsync starts RunAsync without awaiting it, on a token linked to the
 * caller's. StopAsync cancels that token and waits up to five seconds for the loop.
 */
using App_EngineSteer.Infra;

namespace App_EngineSteer.Services
{
    /// <summary>Example periodic file-backed service using async I/O.</summary>
    internal sealed class SampleIoService : IAsyncService
    {
        public string Name => nameof(SampleIoService);
        private readonly TimeSpan _period = TimeSpan.FromSeconds(2);
        private Task? _loop;
        private CancellationTokenSource? _cts;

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
            using var timer = new PeriodicTimer(_period);
            try
            {
                while (await timer.WaitForNextTickAsync(ct))
                {
                    ct.ThrowIfCancellationRequested();

                    using var once = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    // Each append is limited to three seconds. Hitting that limit is caught as
                    // OperationCanceledException below and is skipped silently, the same as a
                    // shutdown.
                    once.CancelAfter(TimeSpan.FromSeconds(3));

                    var path = Path.Combine(Paths.DataDir, Config.file_sample_csv ?? "");
                    try
                    {
                        // The folder is created on every tick, so a deleted data folder is
                        // recreated instead of failing each write.
                        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                        await File.AppendAllTextAsync(path, $"{DateTime.UtcNow:O},ok{Environment.NewLine}", once.Token)
                            .ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        // Shutdown: don't log errors
                    }
                    catch (Exception ex)
                    {
                        App.Log.Warn("SampleIo write failed: " + ex.Message);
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
