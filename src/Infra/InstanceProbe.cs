/*
 * Checks whether a named mutex exists, as a sign that an instance is running. It looks in both the
 * Global\ and Local\ namespaces. A helper polls this check until the instance goes away or a time
 * limit passes.
 */
using System;
using System.Threading;

namespace App_EngineSteer.Infra
{
    internal static class InstanceProbe
    {
        public static bool IsRunning(string logicalName)
        {
            bool TryOpen(string name)
            {
                try
                {
                    // Only whether the mutex exists matters, so the opened handle is released at
                    // once. An exception is treated as "not running".
                    if (Mutex.TryOpenExisting(name, out var m))
                    {
                        m.Dispose();
                        return true;
                    }
                }
                catch { }
                return false;
            }
            return TryOpen(@"Global\" + logicalName) || TryOpen(@"Local\" + logicalName);
        }
        /// <summary>
        /// Polls every 100 ms. On timeout it returns silently, so the caller can't tell whether the
        /// instance actually exited.
        /// </summary>
        public static void WaitUntilNotRunning(string logicalName, TimeSpan maxWait)
        {
            var until = DateTime.UtcNow + maxWait;
            while (DateTime.UtcNow < until)
            {
                if (!IsRunning(logicalName))
                    return;
                Thread.Sleep(100);
            }
        }
    }
}
