/*
 * Covers three things: fetching the voice server's connect settings from the backend, probing a
 * TCP port for reachability, and remembering the last channel per server and user in the per-user
 * data folder.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Cyvitec.Windows.Models;
using Cyvitec.Windows.Services;
using Xunit;

namespace Cyvitec.Windows.Tests {
    public class ConnectTests {
        [Fact]
        public async Task ConnectConfigWithoutPortIsRefused() {
            // A udp_port of 0 makes the config count as incomplete, so the call throws with that
            // message even though the answer says ok. The request still goes out as a POST to the
            // server's connect-config path.
            using (var backend = LoopbackBackend.Json("{\"ok\":true,\"server\":{\"host\":\"voice.local\",\"tcp_port\":10333,\"udp_port\":0}}"))
            using (var api = new BackendApiClient()) {
                var error = await Assert.ThrowsAsync<BackendApiException>(() => api.GetServerConnectConfigAsync("tok", 3, CancellationToken.None));
                Assert.Equal("Konfigurasi koneksi server belum lengkap.", error.Message);
                Assert.Equal("POST", backend.Requests[0].Method);
                Assert.Equal("api/v1/servers/3/connect-config", backend.Requests[0].Path);
            }
        }

        [Fact]
        public async Task ProbeTellsOpenFromClosedPort() {
            // Port 0 lets the system pick a free port. Once the listener stops, that same port is
            // closed, so the second probe must report it unreachable.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            NetworkProbeResult open = await NetworkProbeService.ProbeTcpAsync("127.0.0.1", port, TimeSpan.FromSeconds(5), CancellationToken.None);
            listener.Stop();
            NetworkProbeResult closed = await NetworkProbeService.ProbeTcpAsync("127.0.0.1", port, TimeSpan.FromSeconds(5), CancellationToken.None);

            Assert.True(open.Reachable);
            // Only a non-negative latency is checked, since a loopback connect can take zero
            // milliseconds.
            Assert.True(open.LatencyMilliseconds >= 0);
            Assert.False(closed.Reachable);
        }

        [Fact]
        public void LastChannelIsRememberedPerServerAndUser() {
            using (new TempAppData()) {
                // Saving for budi a second time replaces his first entry, while sari's entry under
                // the same server stays separate. A different server id or an unknown user gives
                // null.
                LastChannelStore.Save(5, "budi", new ChannelModel { Id = 12, Name = "Lobi" });
                LastChannelStore.Save(5, "sari", new ChannelModel { Id = 14, Name = "Ruang", ChannelKey = "/ruang/" });
                LastChannelStore.Save(5, "budi", new ChannelModel { Id = 13, Name = "Musik", ChannelKey = "/musik/" });

                LastChannel budi = LastChannelStore.Load(5, "budi");
                Assert.Equal(13, budi.Id);
                Assert.Equal("/musik/", budi.Key);
                Assert.Equal(14, LastChannelStore.Load(5, "sari").Id);
                Assert.Null(LastChannelStore.Load(6, "budi"));
                Assert.Null(LastChannelStore.Load(5, "andi"));
            }
        }
    }
}
