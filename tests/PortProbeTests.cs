/*
 * Checks PortProbe.TryBindPortOnce first against a port the test holds open and then against the
 * same port once it is freed.
 */
using System.Net;
using System.Net.Sockets;
using Utils;

namespace App_EngineSteer.Tests
{
    public class PortProbeTests
    {
        [Fact]
        public void Busy_port_is_refused_with_a_warning_and_a_free_one_is_left_free()
        {
            var warnings = new List<string>();
            // Port 0 lets the operating system pick a free port, which is then read back from
            // LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            try
            {
                // While the listener holds the port, the probe returns false and the warning
                // callback names the port.
                Assert.False(PortProbe.TryBindPortOnce(port, _ => { }, warnings.Add));
                Assert.Contains(warnings, w => w.Contains($"Port {port}"));
            }
            finally
            {
                listener.Stop();
            }

            var infos = new List<string>();
            Assert.True(PortProbe.TryBindPortOnce(port, infos.Add, warnings.Add));
            Assert.Equal($"[Ports] Port {port} OK (bind test succeeded).", Assert.Single(infos));

            // Binding the port again after the probe shows that the probe let its socket go.
            var again = new TcpListener(IPAddress.Loopback, port);
            again.Start();
            again.Stop();
        }
    }
}
