/*
 * Supervises the application as a separate process. Spawn starts a hidden copy of the executable
 * with --keepalive. In that copy, HandleIfRequested loops and relaunches the app with
 * --from-keepalive whenever no instance holds the single-instance mutex. The loop is driven by
 * marker files: a quit file in the data folder ends supervision, and a kill marker stops the child
 * and ends supervision. A restart flag clears the kill markers and the flags, then launches a
 * fresh instance. The keepalive mutex makes sure only one supervisor runs at a time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace App_EngineSteer.Infra
{
    internal static class KeepAliveHelper
    {
        private static string AppMutexLogical = Config.name_singleton_logical;
        /// <summary>
        /// Lives in the Global\ namespace, so a second keepalive process anywhere on the machine
        /// sees it already taken and gives up.
        /// </summary>
        private const string KeepaliveMutexName = @"Global\" + "AIS_App_KeepAlive";

        /// <summary>
        /// Returns false only when --keepalive is absent, so normal startup goes on. Whenever the
        /// switch is present it returns true, whether this process supervised or found another
        /// supervisor.
        /// </summary>
        public static bool HandleIfRequested(string[] args)
        {
            if (args == null || args.Length == 0) return false;
            if (!args.Contains("--keepalive", StringComparer.OrdinalIgnoreCase)) return false;

            using var keepAlive = new Mutex(initiallyOwned: false, KeepaliveMutexName, out bool created);

            // A zero timeout means the call doesn't block. If another supervisor owns the mutex,
            // this process returns at once.
            if (!keepAlive.WaitOne(0))
                return true;

            // Without --data the value is null, and HasQuitFlag then never finds a quit file.
            var dataRoot = GetStringArg(args, "--data");
            var delayMs = GetIntArg(args, "--delay", 1500);
            var backoffMs = GetIntArg(args, "--backoff", 1000);

            // Any exception escaping the loop ends supervision silently. The finally block still
            // releases the mutex, so another keepalive can take over.
            try
            {
                var self = Process.GetCurrentProcess().MainModule!.FileName!;
                var workDir = Path.GetDirectoryName(self) ?? AppContext.BaseDirectory;

                while (true)
                {
                    if (HasQuitFlag(dataRoot)) break;

                    var killPresent = Markers.HasAnyKillMarker();
                    var restart = RestartRequested(Paths.RootDir);
                    // A restart request overrides kill markers, because the restart branch deletes
                    // them before it relaunches.
                    if (killPresent && !restart) break;

                    // The supervisor never launches while some instance holds the app mutex. It
                    // re-checks every 500 ms.
                    if (IsInstanceRunning(AppMutexLogical))
                    {
                        Thread.Sleep(500);
                        continue;
                    }

                    if (restart)
                    {
                        // Gives a departing instance up to 8 seconds to release its mutex. The
                        // restart goes on after the timeout anyway.
                        WaitUntilNotRunning(AppMutexLogical, TimeSpan.FromSeconds(8));

                        // Markers and flags are cleared before the launch, so the new instance
                        // isn't killed at once and the next pass doesn't restart it again.
                        Markers.DeleteKillMarkersSafe();
                        DeleteRestartFlags(Paths.RootDir);

                        var psi2 = new ProcessStartInfo
                        {
                            FileName = self,
                            Arguments = "--from-keepalive",
                            UseShellExecute = true,
                            WorkingDirectory = workDir,
                            WindowStyle = ProcessWindowStyle.Normal
                        };

                        using var p2 = Process.Start(psi2);
                        if (p2 != null)
                        {
                            // Waits up to 12 seconds for the child to create its mutex before
                            // watching it. It goes on even if the mutex never appears.
                            WaitForInstanceToBeRunning(AppMutexLogical, TimeSpan.FromSeconds(12));

                            // Polls every 500 ms. A kill marker first asks the window to close,
                            // then allows 2 seconds, then kills the whole process tree.
                            while (!p2.HasExited)
                            {
                                if (Markers.HasAnyKillMarker())
                                {
                                    try { p2.CloseMainWindow(); } catch { }
                                    if (!p2.WaitForExit(2000))
                                    {
                                        try { p2.Kill(entireProcessTree: true); } catch { }
                                    }
                                    break;
                                }
                                Thread.Sleep(500);
                            }
                        }

                        // No pause after a restart. The next pass either finds an instance still
                        // running or launches another one.
                        continue;
                    }

                    // Only reached without a restart request, so kill markers end supervision
                    // here.
                    if (killPresent) break;

                    var started = DateTime.UtcNow;
                    var psi = new ProcessStartInfo
                    {
                        FileName = self,
                        Arguments = "--from-keepalive",
                        UseShellExecute = true,
                        WorkingDirectory = workDir,
                        WindowStyle = ProcessWindowStyle.Normal
                    };

                    var p = Process.Start(psi);
                    try
                    {
                        if (p == null)
                        {
                            // If the launch produced no process object, waits at least 2 seconds
                            // before trying again.
                            Thread.Sleep(Math.Max(delayMs, 2000));
                            continue;
                        }

                        WaitForInstanceToBeRunning(AppMutexLogical, TimeSpan.FromSeconds(12));

                        while (!p.HasExited)
                        {
                            if (Markers.HasAnyKillMarker())
                            {
                                try { p.CloseMainWindow(); } catch { }
                                if (!p.WaitForExit(2000))
                                {
                                    try { p.Kill(entireProcessTree: true); } catch { }
                                }
                                break;
                            }
                            Thread.Sleep(500);
                        }

                        var alive = DateTime.UtcNow - started;
                        // A child that lived less than 3 seconds adds a back-off of at least 2
                        // seconds. With delay 1500 and backoff 1000, a 1-second run sleeps 1500 +
                        // 2000 = 3500 ms, and a 10-second run sleeps 1500 ms.
                        var extra = alive.TotalSeconds < 3 ? Math.Max(backoffMs, 2000) : 0;
                        if (delayMs > 0 || extra > 0)
                            Thread.Sleep(delayMs + extra);
                    }
                    finally { p?.Dispose(); }
                }
            }
            catch { }
            finally
            {
                try { keepAlive.ReleaseMutex(); } catch { }
            }

            return true;
        }

        /// <summary>
        /// Starts a hidden supervisor copy of this executable and ignores all failures. The first
        /// parameter is not used.
        /// </summary>
        public static void Spawn(string mutexNameIgnored, string dataRoot, int delayMs = 1500, int backoffMs = 1000)
        {
            try
            {
                var self = Process.GetCurrentProcess().MainModule!.FileName!;
                // Quotes are removed so the path can be wrapped in one pair of quotes.
                var data = (dataRoot ?? "").Replace("\"", "");
                // Trailing backslashes are doubled so that under Windows argument parsing they
                // don't escape the closing quote. For example, C:\data\ becomes "C:\data\\", which
                // is parsed back as C:\data\.
                var trailing = data.Length - data.TrimEnd('\\').Length;
                data += new string('\\', trailing);
                var args = $"--keepalive --data \"{data}\" --delay {delayMs} --backoff {backoffMs}";
                var psi = new ProcessStartInfo
                {
                    FileName = self,
                    Arguments = args,
                    UseShellExecute = true,
                    WorkingDirectory = Path.GetDirectoryName(self) ?? AppContext.BaseDirectory,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                Process.Start(psi);
            }
            catch { }
        }

        /// <summary>
        /// The same two-namespace check as InstanceProbe.IsRunning.
        /// </summary>
        private static bool IsInstanceRunning(string logicalName)
        {
            if (TryOpenMutexRunning(@"Global\" + logicalName)) return true;
            if (TryOpenMutexRunning(@"Local\" + logicalName)) return true;
            return false;
        }

        /// <summary>
        /// Opens and releases the handle at once. Both a failed open and an exception count as "not
        /// running".
        /// </summary>
        internal static bool TryOpenMutexRunning(string name)
        {
            try
            {
                if (Mutex.TryOpenExisting(name, out var m))
                {
                    m.Dispose();
                    return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Polls every 100 ms and returns silently when the timeout passes.
        /// </summary>
        private static void WaitForInstanceToBeRunning(string logicalName, TimeSpan timeout)
        {
            var until = DateTime.UtcNow + timeout;
            while (DateTime.UtcNow < until)
            {
                if (IsInstanceRunning(logicalName)) return;
                Thread.Sleep(100);
            }
        }

        private static bool HasKillMarkers(string dataRoot)
        {
            if (string.IsNullOrWhiteSpace(dataRoot)) return false;
            try
            {
                return Directory.EnumerateFiles(dataRoot, Config.name_kill_markers_group, SearchOption.AllDirectories).Any();
            }
            catch { return false; }
        }

        /// <summary>
        /// A missing value or one that isn't an integer gives the fallback.
        /// </summary>
        private static int GetIntArg(string[] args, string name, int fallback)
        {
            var s = GetStringArg(args, name);
            return int.TryParse(s, out var v) ? v : fallback;
        }

        /// <summary>
        /// The first case-insensitive match wins. A switch given as the last argument yields null.
        /// </summary>
        private static string? GetStringArg(string[] args, string name)
        {
            for (int i = 0; i < args.Length; i++)
            {
                if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase))
                {
                    if (i + 1 >= args.Length) return null;
                    return args[i + 1];
                }
            }
            return null;
        }

        /// <summary>
        /// Config values serve as search patterns in the top folder only. Either a matching file or
        /// the fixed restart-now file counts as a request. Errors, or a missing folder, count as no
        /// request.
        /// </summary>
        private static bool RestartRequested(string root)
        {
            try
            {
                if (!Directory.Exists(root)) return false;
                return Directory
                         .EnumerateFiles(root, Config.file_restart_prefix, SearchOption.TopDirectoryOnly)
                         .Any()
                     || File.Exists(Path.Combine(root, Config.file_restart_now_txt));
            }
            catch { return false; }
        }

        private static void DeleteRestartFlags(string root)
        {
            try
            {
                if (!Directory.Exists(root)) return;

                // The list is collected with ToArray before any deletion, so no file is deleted
                // while the folder is still being enumerated. The delete pattern is a different
                // config value from the one RestartRequested searches with.
                foreach (var f in Directory.EnumerateFiles(root, Config.file_restart_group_prefix, SearchOption.TopDirectoryOnly).ToArray())
                {
                    try { File.Delete(f); } catch { }
                }

                var nr = Path.Combine(root, Config.file_restart_now_txt);
                if (File.Exists(nr)) { try { File.Delete(nr); } catch { } }
            }
            catch { }
        }

        private static void WaitUntilNotRunning(string logicalName, TimeSpan maxWait)
        {
            var until = DateTime.UtcNow + maxWait;
            while (DateTime.UtcNow < until)
            {
                if (!IsInstanceRunning(logicalName)) return;
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// True only when the quit file exists directly in the given root. A blank root or an error
        /// counts as false.
        /// </summary>
        private static bool HasQuitFlag(string? root)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(root)) return false;
                return File.Exists(Path.Combine(root, Config.file_exit_txt));
            }
            catch { return false; }
        }
    }
}
