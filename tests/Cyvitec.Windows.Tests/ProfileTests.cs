/*
 * Tests BackendApiClient's profile, device and avatar calls against a LoopbackBackend, which
 * answers each request from a responder and records it. Each test checks both the parsed models
 * and the recorded requests. Requests are checked by index, so the order of the calls matters. The
 * last test needs no backend; it checks DeviceMetadata's derived labels and ProfileAccess's rules
 * on in-memory sessions and users.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Cyvitec.Windows.Models;
using Cyvitec.Windows.Services;
using Xunit;

namespace Cyvitec.Windows.Tests {
    public class ProfileTests {
        [Fact]
        public async Task ProfileIsLoadedAndUpdated() {
            // PATCH gets the updated profile and every other method gets the stored one, so one
            // backend serves both the read and the update.
            using (var backend = new LoopbackBackend(request => Tuple.Create(200, request.Method == "PATCH"
                ? "{\"ok\":true,\"profile\":{\"username\":\"budi\",\"display_name\":\"Budi Baru\",\"status_message\":\"sibuk\"}}"
                : "{\"ok\":true,\"profile\":{\"username\":\"budi\",\"display_name\":\"Budi\",\"like_count\":12}}")))
            using (var api = new BackendApiClient()) {
                // The username has surrounding spaces and a slash; the asserted path shows it
                // trimmed and the slash escaped as %2F, so it stays one path segment.
                AccountProfile profile = await api.GetProfileAsync("tok", " budi/x ", CancellationToken.None);
                Assert.Equal(12, profile.LikeCount);
                Assert.Equal("api/v1/profiles/by-teamtalk-username/budi%2Fx", backend.Requests[0].Path);

                // A null status message is still sent, as an explicit JSON null.
                AccountProfile updated = await api.UpdateProfileAsync("tok", "Budi Baru", null, CancellationToken.None);
                Assert.Equal("Budi Baru", updated.DisplayName);
                Assert.Equal("api/v1/me/profile", backend.Requests[1].Path);
                Assert.Equal("{\"display_name\":\"Budi Baru\",\"status_message\":null}", backend.Requests[1].Body);
            }
            // A reply with ok true but no profile object must raise BackendApiException instead of
            // returning an empty profile.
            using (LoopbackBackend.Json("{\"ok\":true}"))
            using (var api = new BackendApiClient()) {
                await Assert.ThrowsAsync<BackendApiException>(() => api.GetProfileAsync("tok", "budi", CancellationToken.None));
            }
        }

        [Fact]
        public async Task DeviceAndAvatarResultsAreRead() {
            using (var backend = new LoopbackBackend(request => Tuple.Create(200, request.Path.EndsWith("/device")
                ? "{\"ok\":true,\"device\":{\"last_ip\":\"10.0.0.9\",\"device_name\":\"PC-BUDI\",\"android_version\":\"Windows 10.0\",\"app_version\":\"1.0.0.0\"}}"
                : "{\"ok\":true,\"avatar_url\":\"/avatars/budi.png\"}")))
            using (var api = new BackendApiClient()) {
                DeviceResult device = await api.CommunityRequestAsync<DeviceResult>("tok", "profiles/by-teamtalk-username/budi/device", HttpMethod.Get, null, CancellationToken.None);
                // The reply has no platform field, so Platform is expected to come from the
                // android_version text.
                Assert.Equal("Windows", device.Device.Platform);
                Assert.Equal("PC-BUDI", device.Device.DeviceName);

                AvatarResult avatar = await api.CommunityRequestAsync<AvatarResult>("tok", "me/avatar", HttpMethod.Post, new AvatarRequest { ImageBase64 = "iVBO" }, CancellationToken.None);
                Assert.Equal("/avatars/budi.png", avatar.AvatarUrl);
                Assert.Equal("{\"image_base64\":\"iVBO\"}", backend.Requests[1].Body);
            }
        }

        [Fact]
        public void DeviceTextsAndProfileAccessFollowTheirBranches() {
            Assert.Equal("Android", new DeviceMetadata { OperatingSystem = "android 14" }.Platform);
            Assert.Equal("—", new DeviceMetadata { OperatingSystem = "Linux" }.Platform);
            // The code is appended in parentheses only when nonzero; AppVersion wins over
            // VersionName; with neither set the dash is shown.
            Assert.Equal("1.4 (12)", new DeviceMetadata { VersionName = "1.4", VersionCode = 12 }.VersionLabel);
            Assert.Equal("1.4", new DeviceMetadata { VersionName = "1.4", VersionCode = 0 }.VersionLabel);
            Assert.Equal("2.0", new DeviceMetadata { AppVersion = "2.0", VersionName = "1.4" }.VersionLabel);
            Assert.Equal("—", new DeviceMetadata().VersionLabel);

            var member = new AuthSession { Token = "t", User = new AccountProfile { Username = "Budi", Role = "member" } };
            var admin = new AuthSession { Token = "t", User = new AccountProfile { Username = "root", Role = "ADMIN" } };
            var guest = new AuthSession { Token = "t", IsGuest = true, User = new AccountProfile { Username = "budi", Role = "admin" } };
            var budi = new UserModel { Id = 5, Username = "budi" };
            var sari = new UserModel { Id = 6, Username = "sari" };

            // The third argument is the viewer's own id. With 0, a member matches by username
            // regardless of case. A guest matches only by that id (5 equals the user's Id), even
            // when the usernames are equal.
            Assert.True(ProfileAccess.IsOwn(member, budi, 0));
            Assert.True(ProfileAccess.IsOwn(guest, budi, 5));
            Assert.False(ProfileAccess.IsOwn(guest, budi, 0));
            Assert.False(ProfileAccess.IsOwn(member, new UserModel { Id = 0, Username = "" }, 0));
            // The role check ignores case, but a guest session is never admin, even with role
            // admin.
            Assert.True(ProfileAccess.IsAdmin(admin));
            Assert.False(ProfileAccess.IsAdmin(guest));
            Assert.True(ProfileAccess.CanSeeIdentity(admin, sari, 0));
            Assert.False(ProfileAccess.CanSeeIdentity(member, sari, 5));
        }
    }
}
