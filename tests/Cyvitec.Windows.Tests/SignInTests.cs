/*
 * Tests the sign-in calls of BackendApiClient: password login, guest login, the two-step Google
 * login and registration with its region list. Each test serves canned JSON from a LoopbackBackend
 * and checks the returned AuthSession. It also checks the recorded request paths and bodies, and
 * the messages that failures raise as BackendApiException. Several responders pick a reply from
 * the request path, so one backend can serve a sequence of calls.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Cyvitec.Windows.Models;
using Cyvitec.Windows.Services;
using Xunit;

namespace Cyvitec.Windows.Tests {
    public class SignInTests {
        [Fact]
        public async Task LoginReturnsTheSession() {
            // The profile here sits under a nested user object; the registration test below gets
            // the same fields at the top level instead.
            using (var backend = LoopbackBackend.Json("{\"ok\":true,\"token\":\"tok\",\"expires_at\":\"2027-01-01\",\"user\":{\"username\":\"budi\",\"display_name\":\"Budi\"}}"))
            using (var api = new BackendApiClient()) {
                AuthSession session = await api.LoginAsync("budi", "rahasia", CancellationToken.None);
                Assert.Equal("tok", session.Token);
                Assert.Equal("Budi", session.User.DisplayName);
                Assert.Equal("api/v1/auth/login", backend.Requests[0].Path);
                // The username is sent under the key login.
                Assert.Contains("\"login\":\"budi\"", backend.Requests[0].Body);
            }
        }

        [Fact]
        public async Task LoginFailuresGiveReadableMessages() {
            // A 401 with error invalid_credentials must become a localized message, and the
            // exception keeps the HTTP status.
            using (new LoopbackBackend(_ => Tuple.Create(401, "{\"ok\":false,\"error\":\"invalid_credentials\"}")))
            using (var api = new BackendApiClient()) {
                var rejected = await Assert.ThrowsAsync<BackendApiException>(() => api.LoginAsync("budi", "salah", CancellationToken.None));
                Assert.Equal("Username/email atau password tidak benar.", rejected.Message);
                Assert.Equal(System.Net.HttpStatusCode.Unauthorized, rejected.StatusCode);
            }
            // ok true without a token counts as an incomplete login, not a session with an empty
            // token.
            using (LoopbackBackend.Json("{\"ok\":true}"))
            using (var api = new BackendApiClient()) {
                var incomplete = await Assert.ThrowsAsync<BackendApiException>(() => api.LoginAsync("budi", "rahasia", CancellationToken.None));
                Assert.Equal("Respons login belum lengkap.", incomplete.Message);
            }
        }

        [Fact]
        public async Task GuestLoginBuildsGuestProfile() {
            // The guest reply has only a token and a nickname; the client builds the guest profile
            // itself, with role guest and the nickname as display name.
            using (LoopbackBackend.Json("{\"ok\":true,\"token\":\"gtok\",\"nickname\":\"Tamu Satu\"}"))
            using (var api = new BackendApiClient()) {
                AuthSession session = await api.GuestLoginAsync("Tamu Satu", CancellationToken.None);
                Assert.True(session.IsGuest);
                Assert.Equal("guest", session.User.Role);
                Assert.Equal("Tamu Satu", session.User.DisplayName);
            }
        }

        [Fact]
        public async Task GoogleProfileRequiredThenCompleted() {
            // The first call goes to the Google login path and gets profile_required; only the
            // complete-profile path returns a token.
            using (var backend = new LoopbackBackend(request => Tuple.Create(200, request.Path.EndsWith("complete-profile")
                ? "{\"ok\":true,\"token\":\"tok\",\"user\":{\"username\":\"sari\"}}"
                : "{\"ok\":true,\"profile_required\":true,\"profile_token\":\"pt-1\",\"suggested_username\":\"sari\"}")))
            using (var api = new BackendApiClient()) {
                var authorization = new GoogleAuthorizationResult { Code = "c0de", CodeVerifier = "verifier", RedirectUri = "http://127.0.0.1:5000/" };
                // A profile_required reply is thrown as GoogleProfileRequiredException carrying
                // the parsed response, so the caller can read the profile token.
                var required = await Assert.ThrowsAsync<GoogleProfileRequiredException>(() => api.GoogleLoginAsync(authorization, CancellationToken.None));
                Assert.Equal("pt-1", required.Response.ProfileToken);
                Assert.Contains("\"code_verifier\":\"verifier\"", backend.Requests[0].Body);

                // The profile token from the exception is sent back to finish the sign-in;
                // Requests[1] is this second call.
                AuthSession session = await api.CompleteGoogleProfileAsync(new GoogleProfileCompletionRequest { ProfileToken = required.Response.ProfileToken, Username = "sari" }, CancellationToken.None);
                Assert.Equal("tok", session.Token);
                Assert.Contains("\"profile_token\":\"pt-1\"", backend.Requests[1].Body);
            }
        }

        [Fact]
        public async Task RegistrationReadsRegionsAndBuildsProfile() {
            // An empty provinces list counts as a failure to load the regions.
            using (LoopbackBackend.Json("{\"provinces\":[]}"))
            using (var api = new BackendApiClient()) {
                var empty = await Assert.ThrowsAsync<BackendApiException>(() => api.GetRegionsAsync(CancellationToken.None));
                Assert.Equal("Daftar wilayah Indonesia belum dapat dimuat.", empty.Message);
            }
            // Paths starting with static/ get the region catalog; the others, here registration,
            // get a flat account reply.
            using (var backend = new LoopbackBackend(request => Tuple.Create(200, request.Path.StartsWith("static/")
                ? "{\"provinces\":[{\"id\":\"32\",\"label\":\"Jawa Barat\",\"regencies\":[{\"id\":\"3273\",\"label\":\"Kota Bandung\"}]}]}"
                : "{\"ok\":true,\"token\":\"tok\",\"public_id\":\"p9\",\"username\":\"sari\",\"display_name\":\"Sari\",\"role\":\"member\",\"address_display\":\"Kota Bandung\"}")))
            using (var api = new BackendApiClient()) {
                RegionCatalog regions = await api.GetRegionsAsync(CancellationToken.None);
                // AddressCode is expected to hold the province label, not its id.
                Assert.Equal("Jawa Barat", regions.Provinces[0].AddressCode);

                // Registration runs after the region load, which is why its request is
                // Requests[1].
                AuthSession session = await api.RegisterAsync(new RegisterRequest { Username = "sari", DisplayName = "Sari", Password = "rahasia" }, CancellationToken.None);
                Assert.Equal("p9", session.User.PublicId);
                Assert.Equal("Kota Bandung", session.User.AddressDisplay);
                Assert.Equal("api/v1/auth/register", backend.Requests[1].Path);
            }
        }
    }
}
