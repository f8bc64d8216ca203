/*
 * Finds and deletes kill-marker files anywhere under the data root, using patterns from config. A
 * missing root, or a search that fails, counts as no marker.
 */
using System.IO;
using System.Linq;
using System.Threading;

namespace App_EngineSteer.Infra
{
    internal static class Markers
    {
        private static readonly string[] KillPatterns = Config.kill_patterns;
        /// <summary>
        /// Each pattern is searched recursively, and the first match returns true. A pattern whose
        /// search throws is skipped rather than ending the check.
        /// </summary>
        public static bool HasAnyKillMarker()
        {
            if (!Directory.Exists(Paths.RootDir)) return false;

            foreach (var pat in KillPatterns)
            {
                try
                {
                    if (Directory
                        .EnumerateFiles(Paths.RootDir, pat, SearchOption.AllDirectories)
                        .Any())
                        return true;
                }
                catch { }
            }
            return false;
        }
        /// <summary>
        /// Uses the single group pattern instead of the pattern list.
        /// </summary>
        public static bool AnyKillPresent()
        {
            try
            {
                if (!Directory.Exists(Paths.RootDir)) return false;
                return Directory.EnumerateFiles(Paths.RootDir, Config.name_kill_markers_group, SearchOption.AllDirectories).Any();
            }
            catch { return false; }
        }

        /// <summary>
        /// Retries each file that can't be deleted. Every failed attempt is followed by a sleep, so
        /// with the defaults a file that stays locked costs 3 × 150 = 450 ms and is then left in
        /// place. A file already gone counts as done.
        /// </summary>
        public static void DeleteKillMarkersSafe(int attempts = 3, int delayMs = 150)
        {
            if (!Directory.Exists(Paths.RootDir)) return;

            foreach (var pat in KillPatterns)
            {
                string[] files;
                try { files = Directory.EnumerateFiles(Paths.RootDir, pat, SearchOption.AllDirectories).ToArray(); }
                catch { continue; }

                foreach (var f in files)
                {
                    for (int i = 0; i < attempts; i++)
                    {
                        try
                        {
                            if (File.Exists(f)) File.Delete(f);
                            break;
                        }
                        catch
                        {
                            try { Thread.Sleep(delayMs); } catch { }
                        }
                    }
                }
            }
        }
    }
}
