using System;
using System.Net;
using System.Net.Sockets;
using JalvaNor.Stubs;
using Xunit;

namespace JalvaNor.Tests
{
    // LicenseManager is static: its tests stay in one class, which xunit runs one test after another.
    public class LicenseManagerTests : IDisposable
    {
        private const string ExpiredText = "Trial expired — license required";
        private readonly HttpListener _server;

        public LicenseManagerTests()
        {
            string prefix = $"http://127.0.0.1:{FreePort()}/";
            _server = LicenseServer.Start(prefix);
            Environment.SetEnvironmentVariable("JALVANOR_LICENSE_API", prefix + "api.php");
        }

        public void Dispose() => _server.Stop();

        /// <summary>
        /// Binding port 0 lets the system pick an unused port. Stopping the probe at once frees
        /// that port for the server, or leaves it with nothing listening in the last test.
        /// </summary>
        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        [Fact]
        public void StatusCheckReportsExpiredTrial()
        {
            LicenseManager.RefreshStatus();
            Assert.False(LicenseManager.EstaActivado());
            Assert.Equal(0, LicenseManager.DaysLeftInTrial());
            Assert.Equal(ExpiredText, LicenseManager.StatusText());
        }

        [Fact]
        public void ActivationIsRefusedWithServerMessage()
        {
            // The server echoes the key it receives, so the expected ABC-123 shows that Activar
            // trims and upper-cases the key before sending it.
            var (ok, message) = LicenseManager.Activar(" abc-123 ");
            Assert.False(ok);
            Assert.Equal("License key ABC-123 is not valid.", message);
        }

        [Fact]
        public void DeactivationIsRefusedWithServerMessage()
        {
            var (ok, message) = LicenseManager.Desactivar();
            Assert.False(ok);
            Assert.Equal($"No active license for machine {MachineIdentity.MachineId}.", message);
        }

        [Fact]
        public void WithoutServerActivationFailsAndStatusComesFromCache()
        {
            // This refresh reaches the live server and gets expired. The address then moves to a
            // port with no listener, so the later refresh must give the same text without the
            // server.
            LicenseManager.RefreshStatus();
            Environment.SetEnvironmentVariable("JALVANOR_LICENSE_API", $"http://127.0.0.1:{FreePort()}/api.php");

            var (ok, message) = LicenseManager.Activar("ABC-123");
            Assert.False(ok);
            Assert.StartsWith("Network error: ", message);

            LicenseManager.RefreshStatus();
            Assert.Equal(ExpiredText, LicenseManager.StatusText());
        }
    }
}
