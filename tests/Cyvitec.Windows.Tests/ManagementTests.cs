/*
 * Tests how management requests fail. A session whose IsCurrent check returns false throws before
 * any HTTP request is made. A backend answer with ok false and an error code becomes a readable
 * message. A 404 from the channel editor endpoint gives an exception that carries the status and a
 * message about updating the backend.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Cyvitec.Windows.Models;
using Cyvitec.Windows.Services;
using Xunit;

namespace Cyvitec.Windows.Tests {
    public class ManagementTests {
        [Fact]
        public async Task StaleSessionIsRefusedBeforeAnyRequest() {
            // The backend is started only so that its empty request list can show that nothing was
            // sent.
            using (var backend = LoopbackBackend.Json("{\"ok\":true}")) {
                var session = new ManagementSession { Token = "tok", ServerId = 1, Channel = new ChannelModel { Id = 2, Name = "Lobi" }, IsCurrent = () => false };
                var error = await Assert.ThrowsAsync<InvalidOperationException>(() => session.Send("moderation/kick-server", HttpMethod.Post, session.Body(), CancellationToken.None));
                Assert.Equal("Sesi/server/CH berubah. Buka kembali jendela ini.", error.Message);
                Assert.Empty(backend.Requests);
            }
        }

        [Fact]
        public async Task ManagementFailuresGiveTheirMessages() {
            // Paths under channels/editor get a 404 with an HTML body, and every other path gets a
            // 200 whose JSON has ok false and the code server_not_found.
            using (var backend = new LoopbackBackend(request => request.Path.StartsWith("api/v1/channels/editor")
                ? Tuple.Create(404, "<html>tidak ada</html>")
                : Tuple.Create(200, "{\"ok\":false,\"error\":\"server_not_found\"}")))
            using (var api = new BackendApiClient()) {
                var refused = await Assert.ThrowsAsync<BackendApiException>(() => api.ManagementRequestAsync("tok", "moderation/ban", HttpMethod.Post, new Dictionary<string, object> { { "username", "budi" } }, CancellationToken.None));
                Assert.Equal("Server tidak ditemukan atau sedang tidak aktif.", refused.Message);
                // The dictionary body is sent as JSON with the keys as given.
                Assert.Equal("{\"username\":\"budi\"}", backend.Requests[0].Body);

                var missing = await Assert.ThrowsAsync<BackendApiException>(() => api.ManagementRequestAsync("tok", "channels/editor?server_id=1", HttpMethod.Get, null, CancellationToken.None));
                Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
                // Only the start of the message is fixed, so more text may follow it.
                Assert.StartsWith("Editor CH memerlukan pembaruan backend.", missing.Message);
            }
        }
    }
}
