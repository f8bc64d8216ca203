/*
 * Polls the root directory tree on a fixed period for any file that matches one of the configured
 * kill patterns. On the first match it asks the WPF application to shut down, waits eight seconds,
 * and then ends the process with exit code 0. StartAsync launches RunAsync without awaiting it, on
 * a token linked to the caller's. StopAsync cancels that token and waits up to five seconds.
 */
using System.Windows;
using App_EngineSteer.Infra;

namespace App_EngineSteer.Services
{
    internal sealed class KillWatcherService : IAsyncService
    {
        public string Name => nameof(KillWatcherService);
        private readonly TimeSpan _period;
        private Task? _loop;
        private CancellationTokenSource? _cts;

        // Watch any leftover markers; if any exists -> request app shutdown and exit.
        private static readonly string[] KillPatterns = Config.kill_patterns;

        public KillWatcherService(TimeSpan period)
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

                    bool hit = false;
                    foreach (var pattern in KillPatterns)
                    {
                        try
                        {
                            // The search covers all subdirectories. An exception for one pattern,
                            // such as an unreadable folder, is swallowed and the next pattern is
                            // tried. The first match stops the search.
                            if (Directory.EnumerateFiles(Paths.RootDir, pattern, SearchOption.AllDirectories).Any())
                            {
                                hit = true;
                                break;
                            }
                        }
                        catch
                        {
                        }
                    }

                    if (hit)
                    {
                        App.Log.Info("KillWatcher: marker detected → request shutdown.");

                        // Request WPF shutdown (clean close)
                        await Application.Current.Dispatcher.BeginInvoke(() =>
                        {
                            try
                            {
                                // This runs on the dispatcher thread, because Application.Shutdown
                                // must be called from the thread that owns the application.
                                Application.Current.Shutdown();
                            }
                            catch
                            {
                            }
                        });

                        // Grace window (8s), waited in 200 ms steps
                        var t0 = DateTime.UtcNow;
                        var grace = TimeSpan.FromSeconds(8);

                        // The loop waits the full eight seconds without checking whether shutdown
                        // finished. If ct is cancelled during the wait, Task.Delay throws, the
                        // catch below ends the loop, and Environment.Exit is not reached.
                        while (DateTime.UtcNow - t0 < grace)
                            await Task.Delay(200, ct).ConfigureAwait(false);

                        App.Log.Warn("KillWatcher: grace exceeded → Environment.Exit(0).");
                        // Reached only if the process is still alive after the grace window.
                        Environment.Exit(0);
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Any other exception outside the per-pattern try is logged and ends watching for
                // good.
                App.Log.Error("KillWatcher crashed", ex);
            }
        }
    }

}
