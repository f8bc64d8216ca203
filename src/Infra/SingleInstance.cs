using System;
using System.Diagnostics;
using System.Threading; // Mutex, AbandonedMutexException

namespace App_EngineSteer.Infra
{
    /// <summary>
    /// Uses a named Mutex to ensure only one instance runs.
    /// Prefers a Global mutex. If that cannot be created/opened (permissions), falls back to a Local mutex.
    /// </summary>
    internal static class SingleInstance
    {
        /// <summary>
        /// Holds the mutex for the life of the process; releasing or disposing it lets another
        /// instance start.
        /// </summary>
        private static Mutex _mutex;
        /// <summary>
        /// ReleaseMutex throws when called by a thread that does not own the mutex, so it is only
        /// called when this is set.
        /// </summary>
        private static bool _weOwn;

        /// <param name="uniqueName">Unique mutex name (without "Global\" prefix).</param>
        /// <param name="showDialogIfRunning">If true, launches a hidden notice instance before returning false.</param>
        /// <param name="waitMsIfBusy">Milliseconds to wait for the mutex if it exists (0 = don't wait).</param>
        /// <returns>True if acquired; False if another instance already owns it.</returns>
        public static bool Ensure(string uniqueName, bool showDialogIfRunning = true, int waitMsIfBusy = 0)
        {
            // A Global name is shared by all sessions on the machine, while a Local name covers
            // only the current session.
            var globalName = @"Global\" + uniqueName;
            var localName = @"Local\" + uniqueName;

            // 1) Try to grab Global
            if (TryAcquire(globalName, waitMsIfBusy, out var globalBusy)) return true;

            // 2) Fallback to Local if Global failed (no perms / 000000005 / etc.), not when another instance holds it
            if (!globalBusy && TryAcquire(localName, waitMsIfBusy, out _)) return true;

            // Reached when Global is held by another instance, or when neither name could be taken.
            if (showDialogIfRunning)
                TryShowNotice();

            return false;
        }

        public static void Release()
        {
            try
            {
                // Release should run on the thread that acquired the mutex, since mutex ownership
                // belongs to a thread.
                if (_weOwn)
                {
                    try { _mutex?.ReleaseMutex(); } catch { /* ignore */ }
                }
            }
            finally
            {
                try { _mutex?.Dispose(); } catch { /* ignore */ }
                _mutex = null;
                _weOwn = false;
            }
        }

        // --- internals ---

        private static bool TryAcquire(string name, int waitMsIfBusy, out bool busy)
        {
            bool createdNew = false;
            busy = false;
            try
            {
                // With initiallyOwned set, ownership is granted only when createdNew comes back
                // true.
                _mutex = new Mutex(initiallyOwned: true, name, out createdNew);
                if (createdNew)
                {
                    _weOwn = true; // brand-new mutex, ours
                    return true;
                }
                else
                {
                    // A negative timeout would mean waiting forever, so it is clamped to 0, which
                    // only polls the mutex.
                    if (waitMsIfBusy < 0) waitMsIfBusy = 0;
                    if (_mutex.WaitOne(waitMsIfBusy))
                    {
                        _weOwn = true;
                        return true;
                    }
                    // Disposing here clears _mutex; busy tells Ensure not to fall back to Local.
                    busy = true;
                    SafeDispose();
                    return false;
                }
            }
            catch (AbandonedMutexException)
            {
                // An abandoned mutex is still acquired by the waiting thread, so it counts as
                // ours.
                _weOwn = true;
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                SafeDispose();
                return false;

            }
            catch
            {
                SafeDispose();
                return false;
            }
        }

        private static void SafeDispose()
        {
            try { _mutex?.Dispose(); } catch { }
            _mutex = null;
            _weOwn = false;
        }

        /// <summary>
        /// Starts a second copy of this program with the notice arguments and does not wait for it.
        /// </summary>
        private static void TryShowNotice()
        {
            // Lightweight notification: relaunch this EXE hidden in notice mode.
            try
            {
                var exe = Process.GetCurrentProcess().MainModule.FileName;
                var psi = new ProcessStartInfo
                {
                    FileName = exe,
                    Arguments = $"--notice-running --ms {Config.sleep_messagebox_dialog}",
                    UseShellExecute = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };

                // Fire-and-forget
                Process.Start(psi);
            }
            catch { /* ignore */ }
        }

    }
}
