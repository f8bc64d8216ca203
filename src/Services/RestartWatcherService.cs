/*
 * Checks the root directory, without its subfolders, on each period for a file that matches the
 * configured restart-marker pattern. When one is found, it calls Restart.ClearFlag, then
 * Restart.RequestRestartAndExit, and ends its loop. StartAsync starts RunAsync without awaiting
 * it, under a linked token. StopAsync cancels that token and waits up to five seconds.
 */
using App_EngineSteer.Infra;

namespace App_EngineSteer.Services
{
    internal sealed class RestartWatcherService : IAsyncService
    {
        public string Name => nameof(RestartWatcherService);
        private readonly TimeSpan _period;
        private Task? _loop;
        private CancellationTokenSource? _cts;

        public RestartWatcherService(TimeSpan period)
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
            using var timer = new PeriodicTimer(_period);
            try
            {
                while (await timer.WaitForNextTickAsync(ct))
                {
                    ct.ThrowIfCancellationRequested();

                    // If someone dropped marker, request restart
                    bool exists = false;
                    try
                    {
                        // Any enumeration error leaves exists false. A missing or unreadable
                        // directory therefore means no restart this tick and a retry on the next.
                        exists = Directory
                            .EnumerateFiles(Paths.RootDir, Config.name_restart_markers_shortened_group ?? "",
                                SearchOption.TopDirectoryOnly).Any();
                    }
                    catch
                    {
                    }

                    if (exists)
                    {
                        App.Log.Info("RestartWatcher: restart marker found → requesting restart.");
                        // Clear the flag to avoid immediate re-trigger after new instance spins up
                        try
                        {
                            // A failure to clear is ignored, and the restart is still requested.
                            Restart.ClearFlag();
                        }
                        catch
                        {
                        }

                        Restart.RequestRestartAndExit();
                        // Returning ends the loop, so this instance calls RequestRestartAndExit at
                        // most once.
                        return;
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
        }
    }

}
