/*
 * Wraps one HttpClient bound to a single backend base address and offers async calls for sign-in
 * (password, guest, registration, Google code exchange and profile completion), profile, region,
 * server, channel, roster and presentation lookups, plus two generic request paths for management
 * and community endpoints. Each call builds a path relative to the base address, adds a bearer
 * token where one is required, sends JSON, reads the whole body as a string and deserializes it
 * before judging success. A call succeeds only when the HTTP status is 2xx and the body carries a
 * true ok flag. Any other result throws a BackendApiException that carries the HTTP status, with
 * the server's error code turned into an Indonesian user message by ToFriendlyMessage or
 * CommunityError. The constructor creates the client, every call shares it, and Dispose releases
 * it, so the instance cannot be used after disposal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Cyvitec.Windows.Models;

namespace Cyvitec.Windows.Services {
    /// <summary>
    /// Holds no per-user state: the session token is passed into each authenticated call, so one
    /// instance can serve any number of sessions.
    /// </summary>
    public sealed class BackendApiClient : IDisposable {
        /// <summary>
        /// Uses JavaScriptSerializer and loose dictionaries instead of DataContract types, so
        /// management endpoints can return any JSON object shape, which is wrapped in
        /// ManagementData. A blank token throws InvalidOperationException before any request is
        /// sent. The path is appended after "api/v1/" and may carry its own query string.
        /// </summary>
        public async Task<ManagementData> ManagementRequestAsync(string token, string path, HttpMethod method, Dictionary<string, object> payload, CancellationToken cancellation) {
            if (string.IsNullOrWhiteSpace(token)) {
                throw new InvalidOperationException("Silakan masuk terlebih dahulu.");
            }
            // Raises the serializer's length limit to 16 × 1024 × 1024 characters so that large
            // management responses can still be parsed.
            JavaScriptSerializer serializer = new JavaScriptSerializer() { MaxJsonLength = 16777216 };
            using (HttpRequestMessage request = new HttpRequestMessage(method, "api/v1/" + path)) {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                // GET requests carry no body. Every other method sends a JSON object, and a null
                // payload is sent as an empty object rather than as no content.
                if (method != HttpMethod.Get) {
                    request.Content = new StringContent(serializer.Serialize(payload ?? new Dictionary<string, object>()), Encoding.UTF8, "application/json");
                }
                using (HttpResponseMessage response = await _httpClient.SendAsync(request, cancellation).ConfigureAwait(false)) {
                    // A 404 on a path starting with "channels/editor" (ordinal, case-sensitive)
                    // gets its own message saying the backend needs updating. The check runs
                    // before the body is read, so it applies whatever the 404 body holds.
                    if (response.StatusCode == HttpStatusCode.NotFound && path.StartsWith("channels/editor", StringComparison.Ordinal)) {
                        throw new BackendApiException("Editor CH memerlukan pembaruan backend. Tarik revisi server yang menyertai aplikasi ini.", response.StatusCode);
                    }
                    string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    ManagementData result;
                    try {
                        // Malformed JSON makes DeserializeObject throw ArgumentException, which
                        // becomes a generic invalid-response error. A valid top-level value that
                        // is not an object, such as an array, yields null through the "as" cast.
                        result = new ManagementData(serializer.DeserializeObject(json) as Dictionary<string, object>);
                    } catch (ArgumentException) {
                        throw new BackendApiException("Respons backend tidak valid.", response.StatusCode);
                    }
                    // Both conditions must hold. For example, HTTP 200 with
                    // {"ok":false,"error":"rate_limited"} still throws with the rate-limit
                    // message, and a missing "error" falls back to the default text.
                    if (!(response.IsSuccessStatusCode && result.Flag("ok"))) {
                        throw new BackendApiException(ToFriendlyMessage(result.Text("error", "Permintaan gagal."), response.StatusCode), response.StatusCode);
                    }
                    return result;
                }
            }
        }
        /// <summary>
        /// The typed counterpart of ManagementRequestAsync: the response is read into T through
        /// DataContractJsonSerializer, and the payload may be any object that serializer can write.
        /// A blank token throws InvalidOperationException before anything is sent.
        /// </summary>
        public async Task<T> CommunityRequestAsync<T>(string token, string path, HttpMethod method, object payload, CancellationToken cancellationToken) where T : ApiResult {
            if (string.IsNullOrWhiteSpace(token)) {
                throw new InvalidOperationException("Silakan masuk terlebih dahulu.");
            }
            using (HttpRequestMessage request = new HttpRequestMessage(method, "api/v1/" + path)) {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                if (method != HttpMethod.Get) {
                    // A null payload is sent as "{}". Any other payload is serialized by its
                    // runtime type through SerializePayload.
                    request.Content = new StringContent(payload == null ? "{}" : SerializePayload(payload), Encoding.UTF8, "application/json");
                }
                using (HttpResponseMessage response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false)) {
                    string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    T result;
                    try {
                        // Deserialize returns null for a blank or unparsable body, so those cases
                        // reach the null check below rather than throwing here.
                        result = Deserialize<T>(json);
                    } catch (SerializationException) {
                        throw new BackendApiException("Respons backend tidak valid.", response.StatusCode);
                    }
                    // When there is no usable error code, the message names the HTTP status. For
                    // example, HTTP 500 with an empty body gives "Permintaan gagal (HTTP 500)."
                    // Any non-blank error code is routed through CommunityError.
                    if (!(response.IsSuccessStatusCode && result != null && result.Ok)) {
                        throw new BackendApiException(result == null || string.IsNullOrWhiteSpace(result.Error) ? "Permintaan gagal (HTTP " + ((int)response.StatusCode).ToString() + ")." : CommunityError(result, response.StatusCode), response.StatusCode);
                    }
                    return result;
                }
            }
        }
        /// <summary>
        /// Maps the codes specific to community endpoints, with several codes sharing one message,
        /// and hands every other code to ToFriendlyMessage. "member_only" is matched here first, so
        /// on these endpoints it reads differently than it would through ToFriendlyMessage.
        /// </summary>
        private static string CommunityError(ApiResult result, HttpStatusCode status) {
            string value;
            switch (result.Error) {
                case "cooldown": case "reaction_cooldown": case "like_cooldown": value = "Tunggu sebelum mengirim apresiasi lagi."; break;
                case "vip_only": case "vip_required": value = "Reaksi ini memerlukan VIP aktif."; break;
                case "self_like_not_allowed": value = "Like tidak dapat dikirim kepada diri sendiri."; break;
                case "target_not_transmitting": value = "Pengguna ini sudah berhenti TX."; break;
                case "member_only": value = "Apresiasi memerlukan akun anggota."; break;
                default: value = ToFriendlyMessage(result.Error, status); break;
            }
            // A positive RetryAfterSeconds appends a wait hint to any message, including fallback
            // ones. For example, "like_cooldown" with 30 ends in " Coba lagi dalam 30 detik." A
            // value of zero or below adds nothing.
            if (result.RetryAfterSeconds > 0) value += " Coba lagi dalam " + result.RetryAfterSeconds.ToString() + " detik.";
            return value;
        }
        /// <summary>
        /// Builds the serializer from payload.GetType() because the parameter is typed object.
        /// Serialize&lt;T&gt; instead uses the compile-time type. The payload must be non-null,
        /// which CommunityRequestAsync ensures before calling.
        /// </summary>
        private static string SerializePayload(object payload) {
            var serializer = new DataContractJsonSerializer(payload.GetType());
            using (MemoryStream ms = new MemoryStream()) {
                serializer.WriteObject(ms, payload); return Encoding.UTF8.GetString(ms.ToArray());
            }
        }
        /// <summary>
        /// Returns a query string that starts with "?", for callers to append to a path. The key
        /// falls back to Name only when ChannelKey is null, so a blank but non-null key is kept,
        /// unlike the whitespace check in GetChannelRosterAsync. For example, server 3 and channel
        /// 12 with key "a b" give "?server_id=3&amp;channel_id=12&amp;channel_key=a%20b". The
        /// channel must be non-null.
        /// </summary>
        public static string ChannelQuery(int serverId, ChannelModel channel) {
            return "?server_id=" + serverId.ToString() + "&channel_id=" + channel.Id.ToString() + "&channel_key=" + Uri.EscapeDataString(channel.ChannelKey ?? channel.Name ?? string.Empty);
        }
        /// <summary>
        /// Configures the one client used by every call: base address, timeout and three
        /// identifying headers that are added to every request.
        /// </summary>
        public BackendApiClient() {
            _httpClient = new HttpClient();
            // DefaultBaseUrl ends with "/". Without that slash, relative paths would replace the
            // last segment of the base address instead of being appended to it. The appSettings
            // key BackendBaseUrl, when set, points the client at another backend.
            string baseUrl = System.Configuration.ConfigurationManager.AppSettings["BackendBaseUrl"];
            // The configured value must be an absolute URI, otherwise the Uri constructor throws
            // and the client cannot be constructed.
            _httpClient.BaseAddress = new Uri(string.IsNullOrWhiteSpace(baseUrl) ? DefaultBaseUrl : baseUrl);
            // Applies to each request. An expired timeout surfaces from HttpClient as a
            // cancellation exception, not as a BackendApiException.
            _httpClient.Timeout = TimeSpan.FromSeconds(20.0);
            _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("Cyvitec-Windows/0.1");
            _httpClient.DefaultRequestHeaders.Add("X-Cyvitec-Client", "windows");
            _httpClient.DefaultRequestHeaders.Add("X-Cyvitec-Windows-Protocol", "1");
        }
        /// <summary>
        /// Signs in with a login name and password. No bearer token is sent. The body is
        /// deserialized even on an error status, so the server's error code can be shown to the
        /// user.
        /// </summary>
        public async Task<AuthSession> LoginAsync(string login, string password, CancellationToken cancellationToken) {
            LoginRequest request = new LoginRequest();
            request.Login = login;
            request.Password = password;
            string payload = Serialize<LoginRequest>(request);
            using (StringContent content = new StringContent(payload, Encoding.UTF8, "application/json"))
            using (HttpResponseMessage response = await _httpClient.PostAsync("api/v1/auth/login", content, cancellationToken).ConfigureAwait(false)) {
                string responseJson = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                LoginResponse loginResponse = Deserialize<LoginResponse>(responseJson);
                // A null response, from an empty or unparsable body, maps to
                // "invalid_server_response". That code is not listed in ToFriendlyMessage, so it
                // shows through the default branch.
                if (!response.IsSuccessStatusCode || loginResponse == null || !loginResponse.Ok) {
                    throw new BackendApiException(ToFriendlyMessage(loginResponse == null ? "invalid_server_response" : loginResponse.Error, response.StatusCode), response.StatusCode);
                }
                // A success flag alone is not enough: a session is built only when both the token
                // and the user profile are present.
                if (string.IsNullOrWhiteSpace(loginResponse.Token) || loginResponse.User == null) {
                    throw new BackendApiException("Respons login belum lengkap.", response.StatusCode);
                }
                return new AuthSession {
                    Token = loginResponse.Token,
                    ExpiresAt = loginResponse.ExpiresAt,
                    User = loginResponse.User
                };
            }
        }
        /// <summary>
        /// Starts a guest session. The profile is built locally with role "guest" and the nickname
        /// the server returned, which may differ from the one sent.
        /// </summary>
        public async Task<AuthSession> GuestLoginAsync(string nickname, CancellationToken cancellationToken) {
            GuestLoginRequest request = new GuestLoginRequest { Nickname = nickname };
            string payload = Serialize<GuestLoginRequest>(request);
            using (StringContent content = new StringContent(payload, Encoding.UTF8, "application/json"))
            using (HttpResponseMessage response = await _httpClient.PostAsync("api/v1/auth/guest", content, cancellationToken).ConfigureAwait(false)) {
                GuestLoginResponse guest = Deserialize<GuestLoginResponse>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                if (!response.IsSuccessStatusCode || guest == null || !guest.Ok) {
                    throw new BackendApiException(ToFriendlyMessage(guest == null ? "invalid_server_response" : guest.Error, response.StatusCode), response.StatusCode);
                }
                // Both the token and the returned nickname must be non-blank before the guest
                // session is returned.
                if (string.IsNullOrWhiteSpace(guest.Token) || string.IsNullOrWhiteSpace(guest.Nickname)) {
                    throw new BackendApiException("Respons sesi tamu belum lengkap.", response.StatusCode);
                }
                return new AuthSession {
                    Token = guest.Token,
                    ExpiresAt = guest.ExpiresAt,
                    IsGuest = true,
                    User = new AccountProfile { DisplayName = guest.Nickname, Role = "guest" }
                };
            }
        }
        /// <summary>
        /// Creates an account and signs in at once. The flat fields of the response are assembled
        /// into an AccountProfile here, because unlike the login response it holds no nested user
        /// object.
        /// </summary>
        public async Task<AuthSession> RegisterAsync(RegisterRequest registration, CancellationToken cancellationToken) {
            if (registration == null) {
                throw new ArgumentNullException("registration");
            }
            string payload = Serialize<RegisterRequest>(registration);
            using (StringContent content = new StringContent(payload, Encoding.UTF8, "application/json"))
            using (HttpResponseMessage response = await _httpClient.PostAsync("api/v1/auth/register", content, cancellationToken).ConfigureAwait(false)) {
                string responseJson = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                RegisterResponse registerResponse = Deserialize<RegisterResponse>(responseJson);
                if (!response.IsSuccessStatusCode || registerResponse == null || !registerResponse.Ok) {
                    throw new BackendApiException(ToFriendlyMessage(registerResponse == null ? "invalid_server_response" : registerResponse.Error, response.StatusCode), response.StatusCode);
                }
                // Only token, username and display name are required. PublicId, Role, AvatarUrl
                // and AddressDisplay are copied as they are and may be null.
                if (string.IsNullOrWhiteSpace(registerResponse.Token) || string.IsNullOrWhiteSpace(registerResponse.Username) || string.IsNullOrWhiteSpace(registerResponse.DisplayName)) {
                    throw new BackendApiException("Respons pendaftaran belum lengkap.", response.StatusCode);
                }
                return new AuthSession {
                    Token = registerResponse.Token,
                    ExpiresAt = registerResponse.ExpiresAt,
                    User = new AccountProfile {
                        PublicId = registerResponse.PublicId,
                        Username = registerResponse.Username,
                        DisplayName = registerResponse.DisplayName,
                        Role = registerResponse.Role,
                        AvatarUrl = registerResponse.AvatarUrl,
                        AddressDisplay = registerResponse.AddressDisplay
                    }
                };
            }
        }
        /// <summary>
        /// Sends the extra profile data needed after GoogleLoginAsync throws
        /// GoogleProfileRequiredException. The response has the same shape as a normal login and is
        /// checked the same way.
        /// </summary>
        public async Task<AuthSession> CompleteGoogleProfileAsync(GoogleProfileCompletionRequest completion, CancellationToken cancellationToken) {
            if (completion == null) throw new ArgumentNullException("completion");
            string payload = Serialize<GoogleProfileCompletionRequest>(completion);
            using (StringContent content = new StringContent(payload, Encoding.UTF8, "application/json"))
            using (HttpResponseMessage response = await _httpClient.PostAsync("api/v1/auth/google/windows/complete-profile", content, cancellationToken).ConfigureAwait(false)) {
                string responseJson = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                LoginResponse result = Deserialize<LoginResponse>(responseJson);
                if (!response.IsSuccessStatusCode || result == null || !result.Ok) {
                    throw new BackendApiException(ToFriendlyMessage(result == null ? "invalid_server_response" : result.Error, response.StatusCode), response.StatusCode);
                }
                if (string.IsNullOrWhiteSpace(result.Token) || result.User == null) throw new BackendApiException("Respons pendaftaran Google belum lengkap.", response.StatusCode);
                return new AuthSession { Token = result.Token, ExpiresAt = result.ExpiresAt, User = result.User };
            }
        }
        /// <summary>
        /// Exchanges a Google authorization code through the backend, forwarding the code, its code
        /// verifier and the redirect URI. The client never talks to Google directly here.
        /// </summary>
        public async Task<AuthSession> GoogleLoginAsync(GoogleAuthorizationResult authorization, CancellationToken cancellationToken) {
            if (authorization == null) {
                throw new ArgumentNullException("authorization");
            }
            GoogleWindowsCodeRequest request = new GoogleWindowsCodeRequest {
                Code = authorization.Code,
                CodeVerifier = authorization.CodeVerifier,
                RedirectUri = authorization.RedirectUri
            };
            string payload = Serialize<GoogleWindowsCodeRequest>(request);
            using (StringContent content = new StringContent(payload, Encoding.UTF8, "application/json"))
            using (HttpResponseMessage response = await _httpClient.PostAsync("api/v1/auth/google/windows", content, cancellationToken).ConfigureAwait(false)) {
                string responseJson = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                LoginResponse loginResponse = Deserialize<LoginResponse>(responseJson);
                if (!response.IsSuccessStatusCode || loginResponse == null || !loginResponse.Ok) {
                    throw new BackendApiException(ToFriendlyMessage(loginResponse == null ? "invalid_server_response" : loginResponse.Error, response.StatusCode), response.StatusCode);
                }
                // Checked before the token and user check, so a profile-required response raises
                // GoogleProfileRequiredException carrying the whole response, even if it lacks a
                // token or user. The profile can then be completed through
                // CompleteGoogleProfileAsync.
                if (loginResponse.ProfileRequired) {
                    throw new GoogleProfileRequiredException(loginResponse);
                }
                if (string.IsNullOrWhiteSpace(loginResponse.Token) || loginResponse.User == null) {
                    throw new BackendApiException("Respons login Google belum lengkap.", response.StatusCode);
                }
                return new AuthSession {
                    Token = loginResponse.Token,
                    ExpiresAt = loginResponse.ExpiresAt,
                    User = loginResponse.User
                };
            }
        }
        /// <summary>
        /// Looks up another user's profile by username. The name is trimmed and escaped into a
        /// single path segment, so " ana b " becomes ".../ana%20b". A successful response without a
        /// profile is also treated as a failure.
        /// </summary>
        public async Task<AccountProfile> GetProfileAsync(string token, string username, CancellationToken cancellationToken) {
            if (string.IsNullOrWhiteSpace(token)) {
                throw new ArgumentException("Token sesi wajib tersedia.", "token");
            }
            if (string.IsNullOrWhiteSpace(username)) {
                throw new ArgumentException("Username wajib tersedia.", "username");
            }
            string path = "api/v1/profiles/by-teamtalk-username/" + Uri.EscapeDataString(username.Trim());
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, path)) {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                using (HttpResponseMessage response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false)) {
                    string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    ProfileUpdateResponse result = Deserialize<ProfileUpdateResponse>(json);
                    if (!response.IsSuccessStatusCode || result == null || !result.Ok || result.Profile == null) {
                        // The fallback code "invalid_profile_response" has no entry in
                        // ToFriendlyMessage, so it appears raw after the default prefix.
                        throw new BackendApiException(ToFriendlyMessage(result == null ? "invalid_profile_response" : result.Error, response.StatusCode), response.StatusCode);
                    }
                    return result.Profile;
                }
            }
        }
        /// <summary>
        /// Changes the signed-in user's display name and status message. Both are sent as given,
        /// and the server validates them: length errors come back as invalid_display_name or
        /// invalid_status_message.
        /// </summary>
        public async Task<AccountProfile> UpdateProfileAsync(string token, string displayName, string statusMessage, CancellationToken cancellationToken) {
            if (string.IsNullOrWhiteSpace(token)) {
                throw new ArgumentException("Token sesi wajib tersedia.", "token");
            }
            ProfileUpdateRequest request = new ProfileUpdateRequest {
                DisplayName = displayName,
                StatusMessage = statusMessage
            };
            string payload = Serialize<ProfileUpdateRequest>(request);
            // PATCH is built from its verb string, since the request is sent through SendAsync
            // rather than through a helper method.
            using (HttpRequestMessage httpRequest = new HttpRequestMessage(new HttpMethod("PATCH"), "api/v1/me/profile")) {
                httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                httpRequest.Content = new StringContent(payload, Encoding.UTF8, "application/json");
                using (HttpResponseMessage response = await _httpClient.SendAsync(httpRequest, cancellationToken).ConfigureAwait(false)) {
                    string responseJson = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    ProfileUpdateResponse profileResponse = Deserialize<ProfileUpdateResponse>(responseJson);
                    if (!response.IsSuccessStatusCode || profileResponse == null || !profileResponse.Ok || profileResponse.Profile == null) {
                        throw new BackendApiException(ToFriendlyMessage(profileResponse == null ? "invalid_server_response" : profileResponse.Error, response.StatusCode), response.StatusCode);
                    }
                    return profileResponse.Profile;
                }
            }
        }
        /// <summary>
        /// Loads a static region catalogue relative to the base address, without a token. An empty
        /// or missing province list counts as failure, and a fixed message is used whatever the
        /// server reports.
        /// </summary>
        public async Task<RegionCatalog> GetRegionsAsync(CancellationToken cancellationToken) {
            using (HttpResponseMessage response = await _httpClient.GetAsync("static/cyvitec_indonesia_regions.json", cancellationToken).ConfigureAwait(false)) {
                RegionCatalog data = Deserialize<RegionCatalog>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                if (!response.IsSuccessStatusCode || data == null || data.Provinces == null || data.Provinces.Count == 0) {
                    throw new BackendApiException("Daftar wilayah Indonesia belum dapat dimuat.", response.StatusCode);
                }
                return data;
            }
        }
        /// <summary>
        /// Guests get a minimal profile with only the nickname and the role "guest". For members
        /// the display name falls back from DisplayName to Nickname to Username, so
        /// {"display_name":"", "nickname":"", "username":"ana"} yields "ana".
        /// </summary>
        public async Task<AccountProfile> GetMeAsync(string token, CancellationToken cancellationToken) {
            if (string.IsNullOrWhiteSpace(token)) {
                throw new ArgumentException("Token sesi wajib tersedia.", "token");
            }
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, "api/v1/me")) {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                using (HttpResponseMessage response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false)) {
                    MeResponse meResponse = Deserialize<MeResponse>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                    if (!response.IsSuccessStatusCode || meResponse == null || !meResponse.Ok) {
                        throw new BackendApiException(ToFriendlyMessage(meResponse == null ? "invalid_server_response" : meResponse.Error, response.StatusCode), response.StatusCode);
                    }
                    if (meResponse.Guest) {
                        return new AccountProfile { DisplayName = meResponse.Nickname, Role = "guest" };
                    }
                    string displayName = !string.IsNullOrWhiteSpace(meResponse.DisplayName) ? meResponse.DisplayName : (!string.IsNullOrWhiteSpace(meResponse.Nickname) ? meResponse.Nickname : meResponse.Username);
                    return new AccountProfile { PublicId = meResponse.PublicId, Username = meResponse.Username, DisplayName = displayName, Role = meResponse.Role, AvatarUrl = meResponse.AvatarUrl, AddressDisplay = meResponse.AddressDisplay, StatusMessage = meResponse.StatusMessage };
                }
            }
        }
        /// <summary>
        /// A successful response without a server list returns an empty array, so callers never
        /// receive null.
        /// </summary>
        public async Task<ServerSummary[]> GetServersAsync(string token, CancellationToken cancellationToken) {
            if (string.IsNullOrWhiteSpace(token)) {
                throw new ArgumentException("Token sesi wajib tersedia.", "token");
            }
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, "api/v1/servers")) {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                using (HttpResponseMessage response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false)) {
                    ServerListResponse servers = Deserialize<ServerListResponse>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                    if (!response.IsSuccessStatusCode || servers == null || !servers.Ok) {
                        throw new BackendApiException(ToFriendlyMessage(servers == null ? "invalid_server_response" : servers.Error, response.StatusCode), response.StatusCode);
                    }
                    return servers.Servers == null ? new ServerSummary[0] : servers.Servers.ToArray();
                }
            }
        }
        /// <summary>
        /// Sent as a POST with an empty JSON object body. Besides the ok flag, the returned host
        /// must be non-blank and both ports must be positive before the config is handed back.
        /// </summary>
        public async Task<ServerConnectConfig> GetServerConnectConfigAsync(string token, int serverId, CancellationToken cancellationToken) {
            if (string.IsNullOrWhiteSpace(token)) {
                throw new ArgumentException("Token sesi wajib tersedia.", "token");
            }
            if (serverId <= 0) {
                throw new ArgumentOutOfRangeException("serverId");
            }
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, "api/v1/servers/" + serverId.ToString() + "/connect-config")) {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                request.Content = new StringContent("{}", Encoding.UTF8, "application/json");
                using (HttpResponseMessage response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false)) {
                    ServerConnectConfigResponse result = Deserialize<ServerConnectConfigResponse>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                    if (!response.IsSuccessStatusCode || result == null || !result.Ok || result.Server == null) {
                        throw new BackendApiException(ToFriendlyMessage(result == null ? "invalid_server_response" : result.Error, response.StatusCode), response.StatusCode);
                    }
                    if (string.IsNullOrWhiteSpace(result.Server.Host) || result.Server.TcpPort <= 0 || result.Server.UdpPort <= 0) {
                        throw new BackendApiException("Konfigurasi koneksi server belum lengkap.", response.StatusCode);
                    }
                    return result.Server;
                }
            }
        }
        /// <summary>
        /// Server ids of zero or below are rejected locally before any request. Failures without a
        /// body fall back to "invalid_channel_response", which shows through the default branch of
        /// ToFriendlyMessage.
        /// </summary>
        public async Task<ChannelListResponse> GetChannelsAsync(string token, int serverId, CancellationToken cancellationToken) {
            if (string.IsNullOrWhiteSpace(token)) {
                throw new ArgumentException("Token sesi wajib tersedia.", "token");
            }
            if (serverId <= 0) {
                throw new ArgumentOutOfRangeException("serverId");
            }
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, "api/v1/channels?server_id=" + serverId.ToString())) {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                using (HttpResponseMessage response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false)) {
                    ChannelListResponse channels = Deserialize<ChannelListResponse>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                    if (!response.IsSuccessStatusCode || channels == null || !channels.Ok) {
                        throw new BackendApiException(ToFriendlyMessage(channels == null ? "invalid_channel_response" : channels.Error, response.StatusCode), response.StatusCode);
                    }
                    return channels;
                }
            }
        }
        /// <summary>
        /// Requires a non-null channel with a positive Id in addition to the token and server
        /// checks.
        /// </summary>
        public async Task<ChannelRosterResponse> GetChannelRosterAsync(string token, int serverId, ChannelModel channel, CancellationToken cancellationToken) {
            if (string.IsNullOrWhiteSpace(token)) {
                throw new ArgumentException("Token sesi wajib tersedia.", "token");
            }
            if (serverId <= 0) {
                throw new ArgumentOutOfRangeException("serverId");
            }
            if (channel == null || channel.Id <= 0) {
                throw new ArgumentException("Channel tidak valid.", "channel");
            }
            // A blank or whitespace ChannelKey falls back to Name and then to an empty string.
            // This is broader than the null-only fallback in ChannelQuery.
            string key = string.IsNullOrWhiteSpace(channel.ChannelKey) ? (channel.Name ?? string.Empty) : channel.ChannelKey;
            string path = "api/v1/channels/roster?server_id=" + serverId.ToString() + "&channel_id=" + channel.Id.ToString() + "&channel_key=" + Uri.EscapeDataString(key ?? string.Empty);
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, path)) {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                using (HttpResponseMessage response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false)) {
                    ChannelRosterResponse roster = Deserialize<ChannelRosterResponse>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                    if (!response.IsSuccessStatusCode || roster == null || !roster.Ok) {
                        throw new BackendApiException(ToFriendlyMessage(roster == null ? "invalid_channel_roster" : roster.Error, response.StatusCode), response.StatusCode);
                    }
                    return roster;
                }
            }
        }
        /// <summary>
        /// Both ids must be positive. The channel is identified by id alone, with no channel key in
        /// the query.
        /// </summary>
        public async Task<ChannelPresentation> GetPresentationAsync(string token, int serverId, int channelId, CancellationToken cancellationToken) {
            if (string.IsNullOrWhiteSpace(token)) {
                throw new ArgumentException("Token sesi wajib tersedia.", "token");
            }
            if (serverId <= 0) {
                throw new ArgumentOutOfRangeException("serverId");
            }
            if (channelId <= 0) {
                throw new ArgumentOutOfRangeException("channelId");
            }
            string path = "api/v1/presentation?server_id=" + serverId.ToString() + "&channel_id=" + channelId.ToString();
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, path)) {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                using (HttpResponseMessage response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false)) {
                    ChannelPresentation presentation = Deserialize<ChannelPresentation>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                    if (!response.IsSuccessStatusCode || presentation == null || !presentation.Ok) {
                        throw new BackendApiException(ToFriendlyMessage(presentation == null ? "invalid_presentation_response" : presentation.Error, response.StatusCode), response.StatusCode);
                    }
                    return presentation;
                }
            }
        }
        /// <summary>
        /// Maps backend error codes to user messages. Several codes share a message, for example
        /// token_expired and invalid_token.
        /// </summary>
        private static string ToFriendlyMessage(string error, HttpStatusCode statusCode) {
            switch (error) {
                case "invalid_credentials":
                    return "Username/email atau password tidak benar.";
                case "invalid_google_code":
                case "invalid_google_redirect":
                    return "Data callback Google Windows tidak valid.";
                case "invalid_registration":
                    return "Data pendaftaran belum valid. Periksa username, nama, dan password.";
                case "invalid_display_name":
                    return "Nama harus terdiri dari 2–80 karakter.";
                case "invalid_google_token":
                case "invalid_google_audience":
                    return "Identitas Google tidak valid untuk Cyvitec.";
                case "invalid_email":
                    return "Alamat email tidak valid.";
                case "invalid_token":
                case "token_expired":
                    return "Sesi login sudah berakhir.";
                case "invalid_username":
                    return "Username hanya boleh berisi huruf, angka, titik, garis bawah, atau tanda minus.";
                case "address_required":
                    return "Provinsi, kabupaten/kota, dan desa/kelurahan wajib diisi.";
                case "account_inactive":
                    return "Akun Cyvitec sedang tidak aktif.";
                case "server_not_found":
                    return "Server tidak ditemukan atau sedang tidak aktif.";
                case "invalid_status_message":
                    return "Status maksimal 160 karakter.";
                case "nickname_required":
                    return "Nama tamu harus terdiri dari 2–40 karakter.";
                case "cooldown_active":
                    return "Profil masih dalam masa jeda perubahan. Silakan coba lagi nanti.";
                case "feature_not_available":
                    return "Perubahan bagian profil ini sedang tidak diizinkan.";
                case "username_or_email_exists":
                    return "Username atau email sudah digunakan.";
                case "rate_limited":
                    return "Terlalu banyak percobaan. Silakan tunggu lalu coba lagi.";
                case "member_required":
                    return "Fitur ini hanya tersedia untuk anggota Cyvitec.";
                case "google_email_not_verified":
                    return "Email akun Google belum terverifikasi.";
                case "google_windows_not_configured":
                    return "Login Google Windows belum dikonfigurasi di backend.";
                case "google_code_exchange_failed":
                    return "Google gagal memverifikasi kode login Windows.";
                case "google_profile_token_expired":
                    return "Waktu pelengkapan profil Google habis. Silakan masuk dengan Google lagi.";
                case "invalid_google_profile_token":
                    return "Sesi pelengkapan profil Google tidak valid.";
                case "member_only":
                    return "Server ini hanya dapat digunakan oleh anggota.";
                case "app_package_rejected":
                case "app_signature_rejected":
                case "app_integrity_required":
                    return "Backend belum mengizinkan klien Windows.";
                // Any unmatched non-blank code is shown raw after the same fixed prefix, whichever
                // call failed. A null or blank code shows the status instead, so null with 503
                // gives "Backend mengembalikan status 503."
                default:
                    if (!string.IsNullOrWhiteSpace(error)) {
                        return "Login gagal: " + error;
                    }
                    return "Backend mengembalikan status " + ((int)statusCode).ToString() + ".";
            }
        }
        /// <summary>
        /// Uses the compile-time type T, so the value is written with T's data contract. Callers
        /// pass exact request types.
        /// </summary>
        private static string Serialize<T>(T value) {
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(T));
            using (MemoryStream stream = new MemoryStream()) {
                serializer.WriteObject(stream, value);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }
        /// <summary>
        /// Returns null for a blank body, for JSON that fails to parse, or for a result that is not
        /// a T. Callers treat null as an invalid response. Only SerializationException is caught,
        /// so other exceptions propagate.
        /// </summary>
        private static T Deserialize<T>(string json) where T : class {
            if (string.IsNullOrWhiteSpace(json)) {
                return null;
            }
            try {
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(T));
                using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(json))) {
                    return serializer.ReadObject(stream) as T;
                }
            } catch (SerializationException) {
                return null;
            }
        }
        /// <summary>
        /// Disposes the shared client. Any call made afterwards fails.
        /// </summary>
        public void Dispose() {
            _httpClient.Dispose();
        }
        /// <summary>
        /// Used when the BackendBaseUrl setting is absent or blank. As a public const, its value is
        /// compiled into any assembly that references it.
        /// </summary>
        public const string DefaultBaseUrl = "https://cyvitec.example/";
        /// <summary>
        /// Created once in the constructor and shared by every request, with per-call
        /// authentication carried in request headers rather than default headers.
        /// </summary>
        private readonly HttpClient _httpClient;
    }
}
