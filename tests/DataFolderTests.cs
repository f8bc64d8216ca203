/*
 * Exercises the code that reads and writes the program's data folder under Paths.RootDir: the
 * daily log file, kill markers, restart flags, the keepalive switch and the old-pid wait. Each
 * path a test creates or expects is recorded in _created, and Dispose deletes these after every
 * test, together with the "sub" folder. Log text is read through a shared-read stream while the
 * logger may still have the file open. WaitForOldPidTests writes no files and sits outside the
 * collection.
 */
using System.Diagnostics;
using App_EngineSteer.Infra;

namespace App_EngineSteer.Tests
{
    /// <summary>
    /// Tests that write into the program's data folder; one class, so they never run in parallel.
    /// </summary>
    [Collection(nameof(DataFolderTests))]
    public sealed class DataFolderTests : IDisposable
    {
        /// <summary>
        /// Every file a test wrote or expects the code under test to write; Dispose deletes each
        /// one.
        /// </summary>
        private readonly List<string> _created = new();

        /// <summary>
        /// Creates any missing folders for the relative path, writes a short text and records the
        /// file for cleanup.
        /// </summary>
        private string Create(string relativePath)
        {
            var path = Path.Combine(Paths.RootDir, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, "test");
            _created.Add(path);
            return path;
        }

        public void Dispose()
        {
            foreach (var path in _created) File.Delete(path);
            var sub = Path.Combine(Paths.RootDir, "sub");
            // This runs after the file loop because Directory.Delete without recursion needs the
            // folder to be empty.
            if (Directory.Exists(sub)) Directory.Delete(sub);
        }

        [Fact]
        public async Task Logger_writes_levelled_lines_under_the_banner_of_todays_file()
        {
            var file = Path.Combine(Paths.LogDir, $"Log_App_EngineSteer_{DateTime.Now:yyyyMMdd}.txt");
            // The file is recorded before anything is logged, so Dispose removes it even if an
            // assertion below fails.
            _created.Add(file);
            var log = new Logger();
            log.Info("info line");
            log.Warn("warn line");
            log.Error("error line", new InvalidOperationException("boom"));

            string text = "";
            // The logger writes in the background, so the file is polled until the exception text
            // from the last call appears; the assignment inside the lambda keeps the last read for
            // the asserts.
            await Wait.Until(() => (text = ReadShared(file)).Contains("boom"));
            await log.ShutdownAsync();

            Assert.Contains("=        App_EngineSteer_log ", text);
            // The first info line must come after the banner text, so the banner is written at the
            // top of the file.
            var banner = text.IndexOf("App_EngineSteer_log", StringComparison.Ordinal);
            Assert.True(text.IndexOf("[INFO] info line", StringComparison.Ordinal) > banner);
            Assert.Contains("[WARN] warn line", text);
            // An error line puts the exception's type and message after " :: ".
            Assert.Contains("[ERROR] error line :: System.InvalidOperationException: boom", text);
        }

        [Fact]
        public async Task Logger_shutdown_writes_every_queued_line_first()
        {
            var file = Path.Combine(Paths.LogDir, $"Log_App_EngineSteer_{DateTime.Now:yyyyMMdd}.txt");
            _created.Add(file);
            var log = new Logger();
            // Two hundred lines are queued with no waiting, so finding the last one after
            // ShutdownAsync shows that shutdown drains the queue first.
            for (int i = 1; i <= 200; i++) log.Info("queued line " + i);

            await log.ShutdownAsync();

            Assert.Contains("[INFO] queued line 200", ReadShared(file));
        }

        private static string ReadShared(string path)
        {
            // A missing file reads as empty, so polling can begin before the logger has created
            // it.
            if (!File.Exists(path)) return "";
            // FileShare.ReadWrite lets the test open the file while the logger still holds it open
            // for writing.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return new StreamReader(fs).ReadToEnd();
        }

        [Fact]
        public void Kill_markers_are_found_anywhere_below_the_root_and_deleted()
        {
            var other = Create("kill_App_AIS.txt");
            // A marker named for another app does not count.
            Assert.False(Markers.HasAnyKillMarker());

            var top = Create("kill_App_EngineSteer.txt");
            // A marker one folder down, with a different extension, must still be found.
            var nested = Create(Path.Combine("sub", "kill_App_EngineSteer.flag"));
            Assert.True(Markers.HasAnyKillMarker());

            Markers.DeleteKillMarkersSafe();
            Assert.False(File.Exists(top));
            Assert.False(File.Exists(nested));
            // Only this app's markers are deleted, and the other app's marker stays.
            Assert.True(File.Exists(other));
            Assert.False(Markers.HasAnyKillMarker());
        }

        [Fact]
        public void Restart_flags_at_the_top_of_the_root_are_seen_and_cleared()
        {
            Create(Path.Combine("sub", "restart_now.txt"));
            // A restart flag inside a subfolder is ignored; only the top of the root is checked.
            Assert.False(Restart.IsRequested());

            // Both the generic and the app-specific flag name count, and ClearFlag removes both.
            var flags = new[] { Create("restart_now.txt"), Create("restart_App_EngineSteer.txt") };
            Assert.True(Restart.IsRequested());

            Restart.ClearFlag();
            Assert.All(flags, f => Assert.False(File.Exists(f)));
            Assert.False(Restart.IsRequested());
        }

        [Fact]
        public void Keepalive_stops_at_once_on_the_quit_flag_or_a_kill_marker()
        {
            var keepAlive = new[] { "--keepalive", "--data", Paths.RootDir };
            // HandleIfRequested blocks while keepalive runs, so it is run on a pool thread, and
            // the check passes only if that thread returns within five seconds.
            bool RunsAndStops() => Task.Run(() => KeepAliveHelper.HandleIfRequested(keepAlive)).Wait(TimeSpan.FromSeconds(5));

            // Without --keepalive it returns false at once instead of blocking.
            Assert.False(KeepAliveHelper.HandleIfRequested(new[] { "--data", Paths.RootDir }));

            var quit = Create("exit_App_EngineSteer.txt");
            Assert.True(RunsAndStops());
            // The quit flag is deleted, so the second run can only stop because of the kill
            // marker.
            File.Delete(quit);

            Create("kill_App_EngineSteer.txt");
            Assert.True(RunsAndStops());
        }
    }

    public class WaitForOldPidTests
    {
        [Fact]
        public void Waits_only_for_a_process_that_lives_on()
        {
            var maxWait = TimeSpan.FromMilliseconds(800);
            var sw = Stopwatch.StartNew();
            // No flag, a non-numeric pid and a pid of int.MaxValue must all return well before
            // maxWait.
            Restart.WaitForOldPidIfProvided(new[] { "--other" }, maxWait);
            Restart.WaitForOldPidIfProvided(new[] { "--old-pid=abc" }, maxWait);
            Restart.WaitForOldPidIfProvided(new[] { "--old-pid=" + int.MaxValue }, maxWait);
            Assert.True(sw.Elapsed < maxWait, $"returned after {sw.Elapsed}");

            sw.Restart();
            // The test's own pid stays alive, so the call must wait the full maxWait; the
            // upper-case flag shows it is matched regardless of case.
            Restart.WaitForOldPidIfProvided(new[] { "--OLD-PID=" + Environment.ProcessId }, maxWait);
            Assert.True(sw.Elapsed >= maxWait, $"returned after {sw.Elapsed}");
        }
    }
}
