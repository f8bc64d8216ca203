/*
 * An asynchronous file logger. Callers on any thread put formatted lines into a blocking queue.
 * One background loop writes them to a file per local calendar day, opening a new file at the
 * first line after midnight. ShutdownAsync closes the queue, lets the loop write out what remains,
 * and then closes the file. Lines logged after shutdown begins are dropped.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace App_EngineSteer.Infra
{
    public interface ILogger
    {
        void Msg(string msg);
        void Info(string msg);
        void Warn(string msg);
        void Error(string msg, Exception? ex = null);
        void Critical(string src, Exception ex);
        /// <summary>
        /// A default interface method: implementers that don't override it write trace output as a
        /// plain message without a level stamp.
        /// </summary>
        void Trace(string msg) => Msg(msg);
        Task ShutdownAsync();
    }

    internal sealed class Logger : ILogger
    {
        private readonly BlockingCollection<string> _queue = new();
        private readonly CancellationTokenSource _cts = new();
        private readonly Task _loop;
        private volatile bool _stopping;
        /// <summary>
        /// Static, so the latest file path is shared across all instances. It is updated whenever a
        /// day's file is opened.
        /// </summary>
        private static string? _currentLogFilePath;

        public Logger()
        {
            // The folder is created before the loop starts, and OpenWriterAsync creates it again
            // in case it was removed.
            Directory.CreateDirectory(Paths.LogDir);
            _loop = Task.Run(LogLoop);
        }

        private static string TodayStamp() => DateTime.Now.ToString("yyyyMMdd");

        private static string FileFor(string yyyymmdd)
        {
            return Path.Combine(Paths.LogDir, $"{Config.name_log_app_enginesteer_prefix}{yyyymmdd}{Config.name_log_postfix}");
        }

        /// <summary>
        /// The only consumer of the queue. It ends when CompleteAdding has been called and the
        /// queue is empty, or when the token is cancelled. Other errors go to standard error, and
        /// the current file is flushed and disposed in every case.
        /// </summary>
        private async Task LogLoop()
        {
            string currentDay = TodayStamp();
            WriterHolder holder = await OpenWriterAsync(currentDay);
            try
            {
                foreach (var line in _queue.GetConsumingEnumerable(_cts.Token))
                {
                    var nowDay = TodayStamp();
                    // The date is checked per line, so rollover happens at the first line after
                    // the date changes, not exactly at midnight.
                    if (nowDay != currentDay)
                    {
                        await holder.Writer.FlushAsync();
                        await holder.Writer.DisposeAsync();
                        currentDay = nowDay;
                        // ResetAsync takes the new holder's writer. Disposing the holder itself
                        // does nothing, so that writer stays open.
                        await holder.ResetAsync(await OpenWriterAsync(currentDay));
                    }
                    await holder.Writer.WriteLineAsync(line);
                }
            }
            catch (OperationCanceledException) { /* shutdown */ }
            catch (Exception ex)
            {
                try { Console.Error.WriteLine(ex); }
                catch { }
            }
            finally
            {
                try { await holder.Writer.FlushAsync(); } catch { }
                await holder.Writer.DisposeAsync();
            }
        }

        private static async Task<WriterHolder> OpenWriterAsync(string day)
        {
            var file = FileFor(day);
            _currentLogFilePath = file;
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            // Append mode continues today's file across restarts. FileShare.Read lets other
            // processes read the log while it is being written.
            var fs = new FileStream(file, FileMode.Append, FileAccess.Write, FileShare.Read);
            var sw = new StreamWriter(fs, new UTF8Encoding(false)) { AutoFlush = true };
            // Only an empty file gets the banner, so restarts on the same day don't repeat it.
            if (fs.Length == 0)
            {
                await sw.WriteLineAsync("");
                await sw.WriteLineAsync("======================================");
                await sw.WriteLineAsync($"=        {Config.name_full_log_prefix} {day}       =");
                await sw.WriteLineAsync("======================================");
                await sw.WriteLineAsync($"# Started at {DateTime.Now:O}");
                await sw.WriteLineAsync("");
            }
            return new WriterHolder(sw);
        }

        /// <summary>
        /// Timestamps use local time, matching the local date used for file names.
        /// </summary>
        private static string Stamp(string lvl, string msg) =>
            $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{lvl}] {msg}";

        /// <summary>
        /// Returns without adding once stopping has been set. Adds that race with CompleteAdding
        /// throw, and those exceptions are swallowed, so a late line is lost rather than reported.
        /// </summary>
        private void TryAdd(string line)
        {
            if (_stopping) return;
            try { _queue.Add(line); }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
            catch { }
        }

        /// <summary>
        /// Written as given, with no timestamp or level.
        /// </summary>
        public void Msg(string msg) => TryAdd(msg);
        public void Info(string msg) => TryAdd(Stamp("INFO", msg));
        public void Warn(string msg) => TryAdd(Stamp("WARN", msg));
        public void Error(string msg, Exception? ex = null)
            => TryAdd(Stamp("ERROR", msg + (ex == null ? "" : $" :: {ex}")));
        public void Critical(string src, Exception ex)
            => TryAdd(Stamp("CRIT", $"{src} :: {ex}"));

        /// <summary>
        /// Marks stopping first, so no new lines race with CompleteAdding, and then waits for the
        /// loop to write the queued lines and close the file.
        /// </summary>
        public async Task ShutdownAsync()
        {
            _stopping = true;
            _queue.CompleteAdding();
            try { await _loop; } catch { }
            // Runs only after the loop has finished, so it can't cut off lines still waiting in
            // the queue.
            _cts.Cancel();
        }

        public static string? CurrentLogFilePath => _currentLogFilePath;

        /// <summary>
        /// A mutable wrapper so the loop can swap writers at rollover through the same reference.
        /// Its own disposal releases nothing; the writer is disposed separately.
        /// </summary>
        private sealed class WriterHolder : IAsyncDisposable
        {
            public StreamWriter Writer { get; private set; }

            public WriterHolder(StreamWriter w) => Writer = w;

            public async Task ResetAsync(WriterHolder other)
            {
                Writer = other.Writer;
                await other.DisposeAsync();
            }

            public ValueTask DisposeAsync() => ValueTask.CompletedTask;
        }
    }
}
