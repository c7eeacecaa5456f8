/*
 * Posts device presence twice through the community request path and checks the JSON bodies. A
 * ping of -1 leaves out ping_ms, while 42 sends it. The version field starts with Windows, and the
 * installation id is the same in both bodies.
 */
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Cyvitec.Windows.Models;
using Cyvitec.Windows.Services;
using Xunit;

namespace Cyvitec.Windows.Tests {
    public class PresenceTests {
        [Fact]
        public async Task DevicePresenceIsPostedWithStableInstallation() {
            using (new TempAppData())
            using (var backend = LoopbackBackend.Json("{\"ok\":true}"))
            using (var api = new BackendApiClient()) {
                // The first argument shows up as server_id 3 in the body, and the last is the
                // ping, with -1 meaning none.
                await api.CommunityRequestAsync<ApiResult>("tok", "presence", HttpMethod.Post, WindowsDeviceInfo.Create(3, 9, -1), CancellationToken.None);
                await api.CommunityRequestAsync<ApiResult>("tok", "presence", HttpMethod.Post, WindowsDeviceInfo.Create(3, 9, 42), CancellationToken.None);

                string first = backend.Requests[0].Body, second = backend.Requests[1].Body;
                Assert.Equal("api/v1/presence", backend.Requests[0].Path);
                Assert.DoesNotContain("ping_ms", first);
                Assert.Contains("\"ping_ms\":42", second);
                Assert.Contains("\"android_version\":\"Windows", first);
                Assert.Contains("\"server_id\":3", first);
                // A third Create call gives the same InstallationId that both posted bodies carry,
                // so the id holds across calls within one data folder.
                string installation = "\"installation_id\":\"" + WindowsDeviceInfo.Create(3, 9, -1).InstallationId + "\"";
                Assert.Contains(installation, first);
                Assert.Contains(installation, second);
            }
        }
    }
}
