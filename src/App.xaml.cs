using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using App_EngineSteer.Infra;
using App_EngineSteer.Services;
using App_EngineSteer.UI;
using Utils;

namespace App_EngineSteer
{
    public partial class App : Application
    {
        private BackgroundHost _host;                 // your service runner
        private CancellationTokenSource _appCts;      // one CTS for the whole app

        public static ILogger Log { get; private set; }

        /// <summary>
        /// Startup order matters: stale flags are cleared first, helper modes exit before the
        /// singleton gate, and only the mutex owner creates logs, services and UI.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            // Fast-path: only short-circuit when NOT explicitly keepalive/waitrestart
            var isKeepAlive = e.Args.Contains("--from-keepalive", StringComparer.OrdinalIgnoreCase);
            var isWaitRestart = e.Args.Contains("--waitrestart", StringComparer.OrdinalIgnoreCase);

            // With neither helper flag set, the launch is treated as a user or IDE start, which
            // may override kill markers.
            var isManualStart = !isKeepAlive && !isWaitRestart;      // IDE/double-click

            // tidy any stale quit flag
            try { if (File.Exists(Paths.QuitFlag)) File.Delete(Paths.QuitFlag); } catch { }
            try
            {
                var p = Paths.HeartbeatRestartStale;
                if (File.Exists(p)) File.Delete(p);
            }
            catch { }
            try
            {
                var p = Paths.HeartbeatFreeze;
                if (File.Exists(p)) File.Delete(p);
                var q = Path.Combine(Paths.HeartbeatDir, Config.name_freeze_prefix + Config.name_app_enginesteer_short + "_" +
                    Config.name_heartbeat_postfix_txt);
                if (File.Exists(q)) File.Delete(q);
            }
            catch { }

            // Handle one-shot notice requests first (these don't start anything)
            if (NoticeHelper.HandleIfRequested(e.Args)) { Shutdown(); return; }

            // SAME-DRIVE KILL GATE: if any kill_* exists for this app on this drive, never start
            try
            {
                // A helper-driven start is refused while any kill marker exists, so an armed kill
                // stops respawn loops.
                if (!isManualStart && Markers.HasAnyKillMarker())
                {
                    Shutdown(); return;
                }
            }
            catch { }

            // Handle keepalive/waitrestart without UI
            // If keepalive: --keepalive
            if (KeepAliveHelper.HandleIfRequested(e.Args))
            {
                Shutdown();
                return;
            }

            // If waitrestart: --waitrestart
            if (WaitRestartHelper.HandleIfRequested(e.Args))
            {
                Shutdown();
                return;
            }

            // only now consider quit flags (so keepalive/waitrestart helpers aren't blocked)
            try { if (File.Exists(Paths.QuitFlag)) File.Delete(Paths.QuitFlag); } catch { }

            // SAME-DRIVE GATE: a non-manual start with kill armed is always blocked
            bool hasAnyKillMarker = false;
            try
            {
                // A second scan that also keeps the result, used below for the manual-start
                // cleanup and its log line.
                hasAnyKillMarker = Markers.HasAnyKillMarker();
            }
            catch { }

            if (!isManualStart && hasAnyKillMarker)
            {
                Shutdown(); return;
            }

            // Manual start only: clear kill markers now, and clear restart flag to install
            if (isManualStart)
            {
                // A user start wins over kill markers: wait up to 6 s for any previous instance to
                // release, then delete the markers.
                if (hasAnyKillMarker)
                {
                    // Give any previous Singleton a moment to die, then wipe kills
                    // (helps if you had just closed it moments before)
                    InstanceProbe.WaitUntilNotRunning(Config.name_singleton_logical, TimeSpan.FromSeconds(6));
                    Markers.DeleteKillMarkersSafe();
                }

                try { Restart.ClearFlag(); } catch { }
            }

            // If waitrestart: wait for the current mutex holder to exit;
            var mutexWaitMs = (isKeepAlive || isWaitRestart) ? 7000 : 0;
            // for normal launches, don’t wait (0)

            // ===== SINGLETON GATE =====
            // take mutex
            var owns = SingleInstance.Ensure(Config.name_singleton_logical, false, mutexWaitMs);
            if (!owns)
            {
                // 2nd GUI just exits.
                Shutdown();
                return;
            }

            // Create the UI log file name only after we own it
            Directory.CreateDirectory(Paths.LogDir);
            // The logger is created only after the mutex is owned, so a losing instance never
            // opens a log file.
            Log = new Logger();
            Log.Msg("");
            Log.Msg("===========================");
            Log.Msg("=        Raw Start        =");
            Log.Msg("===========================");
            Log.Msg("");
            Log.Info("Singleton acquired by GUI.");
            // Logged here because the manual-start cleanup above runs before the logger exists.
            if (isManualStart && hasAnyKillMarker) Log.Info("Manual/IDE start: cleared kill_* markers.");
            Log.Msg("");

            // ===== START BACKGROUND HOST (always-on loop) =====
            _appCts = new CancellationTokenSource();
            _host = new BackgroundHost(Log);

            InfraHost.AttachLogger(Log); // so FlushAndClose can log + abort helpers
            _host.Register(new HeartbeatService(TimeSpan.FromSeconds(Config.sleep_heartbeat)));
            // Checks every 3 s and treats a heartbeat older than 12 s as stale (values from
            // Config); heartbeats are written every 5 s.
            _host.Register(new StaleHeartbeatWatcherService(
                    TimeSpan.FromSeconds(Config.sleep_heartbeat_check),
                    TimeSpan.FromSeconds(Config.sleep_heartbeat_stale),
                    2
                ));
            _host.Register(new SampleIoService());
            _host.Register(new PeriodicRestartService(TimeSpan.FromSeconds(Config.sleep_self_restart))); // e.g. 12 hours
            _host.Register(new RestartWatcherService(TimeSpan.FromSeconds(Config.sleep_watcher_restart)));
            _host.Register(new KillWatcherService(TimeSpan.FromSeconds(Config.sleep_watcher_kill)));
            // The returned task is not awaited; the host is stopped through _appCts and StopAsync
            // in OnExit.
            _host.StartAsync(_appCts.Token); // fire-and-forget

            AppDomain.CurrentDomain.UnhandledException += (_, ev) =>
            {
                App.Log.Critical("AppDomain.UnhandledException", ev.ExceptionObject as Exception);
            };
            this.DispatcherUnhandledException += (_, ev) =>
            {
                App.Log.Critical("DispatcherUnhandledException", ev.Exception);
                // Marking the exception handled keeps the UI process running after a dispatcher
                // exception.
                ev.Handled = true; // keep alive
            };
            TaskScheduler.UnobservedTaskException += (_, ev) =>
            {
                App.Log.Critical("TaskScheduler.UnobservedTaskException", ev.Exception);
                ev.SetObserved();
            };

            base.OnStartup(e);

            if (!isKeepAlive)
            {
                // spawn ONLY if no kill markers; otherwise this run is a one-shot doomed instance
                if (!Markers.HasAnyKillMarker())
                {
                    KeepAliveHelper.Spawn(Config.name_singleton_logical, Paths.RootDir, 1500, 1000);
                    Log.Info("Keepalive helper spawned");
                }
                else
                {
                    App.Log.Info("kill_* present → NOT spawning keepalive this run.");
                }
            }

            // Manual start + kill still armed after the cleanup above → clean up later, then spawn keepalive.
            if (isManualStart && Markers.HasAnyKillMarker())
            {
                Log.Info("Manual/IDE start + kill_* found → cleanup in 20s, then spawn keepalive.");
                // Delayed by Config.sleep_delay_kill_files_delete (20 s) so the watchers can see
                // the markers before they are deleted.
                _ = Task.Run(async () =>
                {
                    await Task.Delay(TimeSpan.FromSeconds(Config.sleep_delay_kill_files_delete)); // window for watchers to act + honor one-shot guard
                    Markers.DeleteKillMarkersSafe();
                    App.Log.Info("kill_* removed. Spawning keepalive.");
                    KeepAliveHelper.Spawn(Config.name_singleton_logical, Paths.RootDir, 1500, 1000);
                });
                // DO NOT spawn keepalive now; the cleanup task will do it
            }

            Log.Msg("");
            Log.Msg("==============================================");
            Log.Msg("=        App_EngineSteer Server version 1.02        =");
            Log.Msg("==============================================");
            Log.Msg("");
            Log.Info("App started");
            Log.Msg("");

            // ===== UI AFTER BOOTSTRAP =====
            SplashWindow splash = null;
            try
            {
                splash = new SplashWindow();
                splash.Show(); splash.Activate();

                // Let first layout come up, then give ~1.5s of splash
                await Task.Yield();
                // Keeps the splash up for about 1.5 s; a splash failure is only logged and the
                // main window still opens.
                await Task.Delay(1500);
            }
            catch (Exception ex)
            {
                App.Log?.Warn("Splash failed: " + ex.Message);
            }

            var win = new MainWindow();
            this.MainWindow = win;
            win.Show(); win.Activate();

            // Now close the splash safely
            try { splash?.Close(); } catch { }
        }

        /// <summary>
        /// Deletes each kill marker with up to 3 attempts, waiting 150 ms after each failure; a
        /// file that still fails is left in place.
        /// </summary>
        private static void DeleteKillMarkersSafe(int attempts = 3, int delayMs = 150)
        {
            try
            {
                if (!Directory.Exists(Paths.RootDir)) return;

                foreach (var f in Directory.EnumerateFiles(Paths.RootDir, Config.name_kill_markers_group, SearchOption.AllDirectories).ToArray())
                {
                    for (int i = 0; i < attempts; i++)
                    {
                        try
                        {
                            if (File.Exists(f)) File.Delete(f);
                            break;
                        }
                        catch { Thread.Sleep(delayMs); }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Teardown order: mutex release first so a respawn can start, then the services stop, then
        /// the logs flush, and finally a forced exit.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            // 1) Always release the instance mutex first so a respawned GUI can start
            try { SingleInstance.Release(); } catch { }

            // 2) Stop the background host (so watchers/heartbeat don’t fight shutdown)
            try
            {
                _appCts?.Cancel();
                if (_host is not null)
                {
                    // Background services get at most 10 s to stop before shutdown continues.
                    using var graceCts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                    _host.StopAsync(graceCts.Token).GetAwaiter().GetResult();
                }
            }
            catch (Exception)
            {
            }

            // 3) If this was an intentional restart, delete the restart flag now that we're closing
            try
            {
                if (Restart.IsRequested())
                {
                    Restart.ClearFlag();
                }
            }
            catch { }

            // 4) Always flush logs quickly (waited on a pool thread, so the UI thread cannot deadlock)
            try { if (Log != null) Task.Run(Log.ShutdownAsync).Wait(); } catch { }

            // 5) Let the framework finish its own teardown
            try { base.OnExit(e); } catch { }

            // 6) FORCE FULL EXIT so a new instance won't see this mutex again
            Environment.Exit(0);
        }
    }
}
