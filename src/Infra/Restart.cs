/*
 * Handles app restarts through marker files in the root directory. One method writes a restart
 * flag and a kill flag and then ends the process. Another lets a new instance wait for the earlier
 * process whose id is passed as --old-pid. Two more check for and delete the marker files that
 * match a configured search pattern. Every method catches its own exceptions, so a failure shows
 * at most as a log entry or a false result.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;

namespace App_EngineSteer.Infra
{
    internal static class Restart
    {
        /// <summary>Sentinel: request a full app restart and exit now.</summary>
        public static void RequestRestartAndExit()
        {
            // The exit steps sit in finally, so the process still ends when writing the flags
            // throws.
            try
            {
                string flag = Path.Combine(Paths.RootDir, Config.file_restart_now_txt ?? string.Empty);
                Directory.CreateDirectory(Paths.RootDir);
                // The restart flag holds the current UTC time in round-trip "O" format.
                File.WriteAllText(flag, DateTime.UtcNow.ToString("O"));

                // Also mirror kill-app flag for your lifecycle
                string kill = Path.Combine(Paths.RootDir, Config.file_kill_app_txt ?? string.Empty);
                // The kill flag is written only when it is absent, so an existing kill file keeps
                // its content.
                if (!File.Exists(kill)) File.WriteAllText(kill, Utils.Texts.word_kill ?? string.Empty);
            }
            catch (Exception ex)
            {
                App.Log?.Error("Restart: failed to stage restart flags", ex);
            }
            finally
            {
                // Exit: Shutdown() is orderly; Environment.Exit(0) guarantees exit if shutdown is blocked
                try { Application.Current?.Shutdown(); } catch { }
                try { Environment.Exit(0); } catch { }
            }
        }

        /// <summary>Optional: block until a process PID (from args) exits or timeout.</summary>
        public static void WaitForOldPidIfProvided(string[] args, TimeSpan maxWait)
        {
            try
            {
                string parg = args?.FirstOrDefault(a =>
                    a.StartsWith("--old-pid=", StringComparison.OrdinalIgnoreCase));
                if (parg == null) return;

                int oldPid;
                // Missing or non-numeric text, or a pid of zero or less, means there is nothing to
                // wait for; "--old-pid=4321" waits on process 4321.
                if (!int.TryParse(parg.Substring("--old-pid=".Length), out oldPid) || oldPid <= 0)
                    return;

                var deadline = DateTime.UtcNow + maxWait;
                while (DateTime.UtcNow < deadline)
                {
                    Process p = null;
                    // GetProcessById throws once the process is gone, and that ends the wait.
                    try { p = Process.GetProcessById(oldPid); } catch { break; }
                    using var owned = p;
                    if (p == null || p.HasExited) break;

                    // The wait runs in 200 ms slices so the deadline is checked again, and each
                    // pass takes and disposes a fresh Process handle.
                    if (p.WaitForExit(200)) break;
                }
            }
            catch { /* best-effort */ }
        }

        /// <summary>True if any restart marker is present.</summary>
        public static bool IsRequested()
        {
            try
            {
                if (!Directory.Exists(Paths.RootDir)) return false;

                var pattern = Config.name_restart_markers_shortened_group ?? string.Empty;
                // Any single matching file makes this true until ClearFlag removes it.
                return Directory.EnumerateFiles(Paths.RootDir, pattern, SearchOption.TopDirectoryOnly).Any();
            }
            catch { return false; }
        }

        /// <summary>Delete all restart marker files.</summary>
        public static void ClearFlag()
        {
            try
            {
                if (!Directory.Exists(Paths.RootDir)) return;

                var pattern = Config.name_restart_markers_shortened_group ?? string.Empty;
                // ToArray takes a snapshot of the listing before any file is deleted; a file that
                // cannot be deleted is skipped and stays.
                foreach (var path in Directory.EnumerateFiles(Paths.RootDir, pattern, SearchOption.TopDirectoryOnly).ToArray())
                {
                    try { File.Delete(path); } catch { /* ignore */ }
                }
            }
            catch { /* ignore */ }
        }

    }
}
