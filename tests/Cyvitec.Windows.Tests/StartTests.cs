/*
 * Tests what a saved session needs at start-up: the /me and /servers calls with the bearer token,
 * the guest form of /me, and SessionStore and ServerPreferenceStore persistence. The stores run
 * inside TempAppData, and fresh store instances show the values were read back from disk.
 */
using System.Threading;
using System.Threading.Tasks;
using Cyvitec.Windows.Models;
using Cyvitec.Windows.Services;
using Xunit;

namespace Cyvitec.Windows.Tests {
    public class StartTests {
        [Fact]
        public async Task SavedSessionIsCheckedWithMeThenServers() {
            // The blank display_name makes the client fall back to nickname for DisplayName.
            using (var backend = new LoopbackBackend(request => System.Tuple.Create(200,
                request.Path == "api/v1/me"
                    ? "{\"ok\":true,\"public_id\":\"p1\",\"username\":\"budi\",\"display_name\":\" \",\"nickname\":\"Budi\",\"role\":\"member\"}"
                    : "{\"ok\":true,\"servers\":[{\"id\":7,\"name\":\"Utama\",\"allow_guest\":1}]}")))
            using (var api = new BackendApiClient()) {
                AccountProfile profile = await api.GetMeAsync("tok", CancellationToken.None);
                ServerSummary[] servers = await api.GetServersAsync("tok", CancellationToken.None);

                Assert.Equal("Budi", profile.DisplayName);
                Assert.Equal("budi", profile.Username);
                Assert.Equal(7, Assert.Single(servers).Id);
                Assert.Equal(new[] { "api/v1/me", "api/v1/servers" }, backend.Requests.ConvertAll(r => r.Path));
                // The token is sent as a Bearer Authorization header.
                Assert.Equal("Bearer tok", backend.Requests[0].Authorization);
            }
        }

        [Fact]
        public async Task GuestMeGivesGuestRole() {
            // A guest /me reply has no role; the client sets role guest and uses the nickname as
            // display name.
            using (LoopbackBackend.Json("{\"ok\":true,\"guest\":true,\"nickname\":\"Tamu1\"}"))
            using (var api = new BackendApiClient()) {
                AccountProfile profile = await api.GetMeAsync("tok", CancellationToken.None);
                Assert.Equal("guest", profile.Role);
                Assert.Equal("Tamu1", profile.DisplayName);
            }
        }

        [Fact]
        public void SessionStoreKeepsOnlyWholeSessions() {
            using (new TempAppData()) {
                var store = new SessionStore();
                store.Save(new AuthSession { Token = "tok", User = new AccountProfile { Username = "budi" } });
                // A new instance loads the session, so it must have been written out, not just
                // kept in memory.
                AuthSession loaded = new SessionStore().Load();
                Assert.Equal("tok", loaded.Token);
                Assert.Equal("budi", loaded.User.Username);

                // A session without a token is refused with ArgumentException instead of being
                // stored.
                Assert.Throws<System.ArgumentException>(() => store.Save(new AuthSession { User = new AccountProfile() }));
                store.Clear();
                Assert.Null(store.Load());
            }
        }

        [Fact]
        public void ServerPreferenceRoundTrip() {
            using (var data = new TempAppData()) {
                new ServerPreferenceStore().SaveSelectedServerId(42);
                Assert.Equal(42, new ServerPreferenceStore().LoadSelectedServerId());

                // A negative id in the preference file loads as null.
                System.IO.File.WriteAllText(data.CyvitecFile("selected-server.txt"), "-3");
                Assert.Null(new ServerPreferenceStore().LoadSelectedServerId());
            }
        }
    }
}
