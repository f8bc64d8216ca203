using System;
using System.Net;
using System.Net.Sockets;
using System.Linq;
using System.Net.NetworkInformation;

namespace Utils
{
    /// <summary>
    /// Loopback port probe used to check that a local port can be taken before a listener is
    /// opened; each call leaves the port unbound again.
    /// </summary>
    public static class PortProbe
    {
        /// <summary>
        /// Tries to bind the loopback port once. Logs an info line on success, or a warning if the port is busy.
        /// Returns true if the bind test succeeded. Always leaves the port free after the check.
        /// </summary>
        public static bool TryBindPortOnce(int port, Action<string> logInfo, Action<string> logWarn)
        {
            // A failing passive scan is only logged, so the real bind test below still decides the
            // result.
            try
            {
                // Passive check first: another process may already be listening.
                var listening = IPGlobalProperties.GetIPGlobalProperties()
                    .GetActiveTcpListeners().Any(ep => ep.Port == port);
                if (listening)
                {
                    logWarn($"[Ports] Port {port} is already in use by another process.");
                    return false;
                }
            }
            catch (Exception ex)
            {
                logWarn($"[Ports] Passive port check failed for {port}: {ex.Message}");
            }

            TcpListener t = null;
            try
            {
                t = new TcpListener(IPAddress.Loopback, port);
                // Exclusive use makes the bind fail when another socket shares the port, rather
                // than silently coexisting with it.
                t.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ExclusiveAddressUse, true);
                t.Start(1); // minimal backlog; fails with a bind error if the port is taken
                logInfo($"[Ports] Port {port} OK (bind test succeeded).");
                return true;
            }
            catch (SocketException sx)
            {
                logWarn($"[Ports] Cannot bind to port {port}: {sx.Message}");
                return false;
            }
            catch (Exception ex)
            {
                logWarn($"[Ports] Unexpected error probing port {port}: {ex.Message}");
                return false;
            }
            finally
            {
                // Stop runs on every path, including the failure paths, so the probe never keeps
                // the port; errors from Stop are swallowed so they cannot replace the return
                // value.
                try { t?.Stop(); } catch { }
            }
        }
    }
}
