using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace App_EngineSteer.Infra
{
    /// <summary>
    /// Relative-only restart helper. Handles:
    ///   --waitrestart --pid <PID> [--delay <ms>] [--mutex <name>]
    /// Waits for the target PID to exit (if given), optionally pauses,
    /// optionally waits on a named mutex (without the Global\ prefix),
    /// then relaunches this same EXE.
    /// </summary>
    internal static class WaitRestartHelper
    {
        // Returns TRUE if this process ran in waitrestart mode and should then exit.
        public static bool HandleIfRequested(string[] args)
        {
            // Returns false without touching any state, so normal startup continues.
            if (args == null || args.Length == 0) return false;
            if (!args.Contains("--waitrestart", StringComparer.OrdinalIgnoreCase)) return false;

            // A missing or unparsable --pid gives -1, which skips the wait for the old process.
            int pid = GetIntArg(args, "--pid", -1);
            // Applies to the pause after the old process exits; a value of 0 or less skips the
            // pause.
            int delayMs = GetIntArg(args, "--delay", 1500);
            string mutexName = GetStringArg(args, "--mutex"); // optional, no Global\ prefix

            try
            {
                // 1) Wait for the old process to go away
                if (pid > 0)
                {
                    try
                    {
                        using var p = Process.GetProcessById(pid);
                        // WaitForExit has no timeout here, so a process that never exits blocks
                        // this helper forever.
                        p.WaitForExit();
                    }
                    catch { /* already exited or invalid pid */ }
                }

                // 2) Breath gap
                if (delayMs > 0) Thread.Sleep(delayMs);

                // 3) Optional: wait on a named mutex (without Global\)
                if (!string.IsNullOrWhiteSpace(mutexName))
                {
                    // Always uses the Global name, even when the running instance fell back to a
                    // Local mutex.
                    using var mtx = new Mutex(false, @"Global\" + mutexName);
                    // The relaunch happens even when the mutex is still held after about 4 s in
                    // total.
                    if (!mtx.WaitOne(2000))
                    {
                        // fallback breath gap, then proceed anyway
                        Thread.Sleep(2000);
                    }
                    // This throws when the wait timed out and the mutex is not owned; the
                    // exception is ignored.
                    try { mtx.ReleaseMutex(); } catch { }
                }

                // 4) Relaunch same EXE
                string exe = Process.GetCurrentProcess().MainModule.FileName;
                var psi = new ProcessStartInfo
                {
                    FileName = exe,
                    UseShellExecute = true,
                    WorkingDirectory = Path.GetDirectoryName(exe) ?? AppContext.BaseDirectory,
                    WindowStyle = ProcessWindowStyle.Normal
                };
                // No arguments are passed on, so the relaunched copy goes through normal startup
                // and not this mode again.
                Process.Start(psi);
            }
            catch { /* swallow; best-effort */ }

            // true => caller should Environment.Exit(0)
            return true;
        }


        /// <summary>
        /// A missing value, or one that does not parse as int, gives the fallback.
        /// </summary>
        private static int GetIntArg(string[] args, string name, int fallback)
            => int.TryParse(GetStringArg(args, name), out var v) ? v : fallback;

        /// <summary>
        /// Takes the argument after the matching name; when the name is the last argument, it
        /// counts as not found.
        /// </summary>
        private static string GetStringArg(string[] args, string name)
        {
            for (int i = 0; i < args.Length; i++)
            {
                if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                    return args[i + 1];
            }
            return null;
        }
    }
}
