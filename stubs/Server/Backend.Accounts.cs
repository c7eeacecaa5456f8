// The stand-in's accounts and server list: registration, password and guest sign-in, the own
// profile and avatar, the region catalog, and the connect-config of the in-process voice server.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace StandInServer
{
    public sealed partial class Backend
    {
        /// <summary>What an account has beyond Account's fields: the admin's edits and the ban.</summary>
        private sealed class AccountState
        {
            public string Name, Status = "active", BanReason;
            /// <summary>When the ban ends; null for a permanent one.</summary>
            public DateTime? BannedUntil;
        }

        // The one server the stand-in lists: its own voice server.
        private const int VoiceServerId = 1;
        private const int MaxAvatarBytes = 5 * 1024 * 1024;
        private static readonly Regex UsernamePattern = new Regex(@"^[A-Za-z0-9][A-Za-z0-9._-]{1,31}$");
        private static readonly Regex EmailPattern = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$");
        private readonly Dictionary<int, AccountState> _accountStates = new Dictionary<int, AccountState>();
        private byte[] _regionsFile;
        private Dictionary<string, object> _regions;

        partial void MapAccounts()
        {
            _regionsFile = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cyvitec_indonesia_regions.json"));
            _regions = (Dictionary<string, object>)Json.DeserializeObject(System.Text.Encoding.UTF8.GetString(_regionsFile));
            Map("GET", "static/cyvitec_indonesia_regions.json", request => Page("application/json; charset=utf-8", _regionsFile));
            Map("POST", "api/v1/auth/register", Register);
            Map("POST", "api/v1/auth/login", Login);
            Map("POST", "api/v1/auth/guest", GuestLogin);
            Map("GET", "api/v1/me", Me);
            Map("PATCH", "api/v1/me/profile", UpdateOwnProfile);
            Map("POST", "api/v1/me/avatar", UploadAvatar);
            Map("GET", "api/v1/servers", request =>
            {
                RequireSession(request);
                return Ok("servers", new object[] { ServerSummary() });
            });
            Map("POST", "api/v1/servers/{id}/connect-config", ConnectConfig);
        }

        private object Register(Request request)
        {
            string username = (request.Text("username") ?? string.Empty).Trim();
            string displayName = (request.Text("display_name") ?? string.Empty).Trim();
            string email = (request.Text("email") ?? string.Empty).Trim();
            string password = request.Text("password") ?? string.Empty;
            if (!UsernamePattern.IsMatch(username)) throw new ApiError(400, "invalid_username");
            if (displayName.Length < 2 || displayName.Length > 80) throw new ApiError(400, "invalid_display_name");
            if (!EmailPattern.IsMatch(email)) throw new ApiError(400, "invalid_email");
            if (password.Length < 8) throw new ApiError(400, "invalid_registration");
            string address = RegionAddress(request.Text("address_province_id"), request.Text("address_regency_id"), request.Text("address_locality"));
            if (address == null) throw new ApiError(400, "address_required");
            if (FindAccount(username) != null || FindAccountByEmail(email) != null) throw new ApiError(409, "username_or_email_exists");
            Account account = AddAccount(username, displayName, email, password);
            account.AddressDisplay = address;
            // RegisterResponse reads the profile's fields flat, beside the token.
            Dictionary<string, object> answer = SignIn(account);
            foreach (var pair in Profile(account)) answer[pair.Key] = pair.Value;
            return answer;
        }

        private object Login(Request request)
        {
            string login = (request.Text("login") ?? string.Empty).Trim();
            string password = request.Text("password") ?? string.Empty;
            Account account = FindAccount(login) ?? FindAccountByEmail(login);
            // An account made through Google has no password and signs in only through Google.
            if (account == null || string.IsNullOrEmpty(account.Password) || account.Password != password)
                throw new ApiError(401, "invalid_credentials");
            RequireActive(account);
            return SignIn(account);
        }

        private object GuestLogin(Request request)
        {
            string nickname = (request.Text("nickname") ?? string.Empty).Trim();
            if (nickname.Length < 2 || nickname.Length > 40 || nickname.Any(char.IsControl)) throw new ApiError(400, "nickname_required");
            // The nickname is the guest's voice username, so it may not be an account's username.
            if (FindAccount(nickname) != null) throw new ApiError(409, "username_or_email_exists");
            Session session = NewSession(null, nickname);
            return Ok("token", session.Token, "expires_at", DateTime.UtcNow.AddDays(30).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"), "nickname", nickname);
        }

        private object Me(Request request)
        {
            Session session = RequireSession(request);
            if (session.IsGuest) return Ok("guest", true, "nickname", session.Nickname, "role", "guest");
            Account account = session.Account;
            return Ok("guest", false, "public_id", account.PublicId, "username", account.Username, "display_name", account.DisplayName,
                "role", account.Role, "avatar_url", account.AvatarUrl, "address_display", account.AddressDisplay, "status_message", account.StatusMessage);
        }

        private object UpdateOwnProfile(Request request)
        {
            Account account = RequireAccount(request);
            // A null field keeps the display name and clears the status.
            string displayName = (request.Text("display_name") ?? account.DisplayName).Trim();
            string status = (request.Text("status_message") ?? string.Empty).Trim();
            if (displayName.Length < 2 || displayName.Length > 80) throw new ApiError(400, "invalid_display_name");
            if (status.Length > 160) throw new ApiError(400, "invalid_status_message");
            account.DisplayName = displayName;
            account.StatusMessage = status;
            return Ok("profile", Profile(account));
        }

        /// <summary>Stores a PNG or JPEG sent as image_base64 and makes it the account's avatar.</summary>
        private object UploadAvatar(Request request)
        {
            Account account = RequireAccount(request);
            byte[] image;
            try { image = Convert.FromBase64String(request.Text("image_base64") ?? string.Empty); }
            catch (FormatException) { throw new ApiError(400, "invalid_image"); }
            string contentType, extension;
            if (image.Length > 8 && image[0] == 0x89 && image[1] == 'P' && image[2] == 'N' && image[3] == 'G')
            {
                contentType = "image/png";
                extension = ".png";
            }
            else if (image.Length > 3 && image[0] == 0xFF && image[1] == 0xD8 && image[2] == 0xFF)
            {
                contentType = "image/jpeg";
                extension = ".jpg";
            }
            else throw new ApiError(400, "invalid_image");
            if (image.Length > MaxAvatarBytes) throw new ApiError(413, "image_too_large");
            account.AvatarUrl = StoreMedia(image, contentType, extension);
            account.AvatarUpdatedAt = Now();
            return Ok("avatar_url", account.AvatarUrl, "avatar_updated_at", account.AvatarUpdatedAt);
        }

        /// <summary>
        /// The voice login for this session: a fresh password that the voice server takes once
        /// from the session's voice username.
        /// </summary>
        private object ConnectConfig(Request request)
        {
            Session session = RequireSession(request);
            int id;
            if (!int.TryParse(request.Params["id"], out id) || id != VoiceServerId) throw new ApiError(404, "server_not_found");
            if (!session.IsGuest) RequireActive(session.Account);
            if (ServerKickActive(session.VoiceUsername)) throw new ApiError(403, "account_inactive");
            string password = NewToken();
            _voice.IssueLogin(session.VoiceUsername, password);
            Dictionary<string, object> server = ServerSummary();
            server["host"] = "127.0.0.1";
            server["tcp_port"] = _voice.Port;
            server["udp_port"] = _voice.Port;
            server["username"] = session.VoiceUsername;
            server["password"] = password;
            server["nickname"] = session.IsGuest ? session.Nickname : session.Account.DisplayName;
            return Ok("server", server);
        }

        /// <summary>The stand-in's voice server in the shape of ServerSummary.</summary>
        private static Dictionary<string, object> ServerSummary()
        {
            return new Dictionary<string, object> { { "id", VoiceServerId }, { "srv_uid", "stand-in-1" }, { "name", "Cyvitec Lokal" },
                { "description", "Server suara stand-in di komputer ini." }, { "allow_guest", 1 } };
        }

        private Account FindAccountByEmail(string email)
        {
            return _accounts.FirstOrDefault(a => a.Email != null && string.Equals(a.Email, email, StringComparison.OrdinalIgnoreCase));
        }

        private AccountState AccountStateOf(Account account)
        {
            AccountState state;
            if (!_accountStates.TryGetValue(account.Id, out state)) _accountStates[account.Id] = state = new AccountState();
            return state;
        }

        /// <summary>True while the account is banned or not active; an ended ban is lifted here.</summary>
        private bool IsInactive(Account account)
        {
            AccountState state = AccountStateOf(account);
            if (account.Banned && state.BannedUntil.HasValue && state.BannedUntil.Value <= DateTime.UtcNow) account.Banned = false;
            return account.Banned || state.Status != "active";
        }

        /// <summary>account_inactive (403) for a banned, suspended or disabled account.</summary>
        private void RequireActive(Account account)
        {
            if (IsInactive(account)) throw new ApiError(403, "account_inactive");
        }

        /// <summary>Ends every session of the account and drops its voice connection; true when one was dropped.</summary>
        private bool EndSessions(Account account)
        {
            foreach (string token in _sessions.Where(pair => pair.Value.Account == account).Select(pair => pair.Key).ToList()) _sessions.Remove(token);
            return _voice.DropUser(account.Username);
        }

        /// <summary>
        /// "locality, regency, province" from the catalog's labels; null when the ids are not a
        /// province and one of its regencies, or the locality is not 2–80 characters.
        /// </summary>
        private string RegionAddress(string provinceId, string regencyId, string locality)
        {
            locality = (locality ?? string.Empty).Trim();
            Dictionary<string, object> province = RegionEntries(_regions, "provinces").FirstOrDefault(p => RegionField(p, "id") == provinceId);
            Dictionary<string, object> regency = province == null ? null : RegionEntries(province, "regencies").FirstOrDefault(r => RegionField(r, "id") == regencyId);
            if (regency == null || locality.Length < 2 || locality.Length > 80) return null;
            return locality + ", " + RegionField(regency, "label") + ", " + RegionField(province, "label");
        }

        private static IEnumerable<Dictionary<string, object>> RegionEntries(Dictionary<string, object> parent, string key)
        {
            object list;
            return parent.TryGetValue(key, out list) && list is object[] ? ((object[])list).OfType<Dictionary<string, object>>() : Enumerable.Empty<Dictionary<string, object>>();
        }

        private static string RegionField(Dictionary<string, object> entry, string key)
        {
            object value;
            return entry.TryGetValue(key, out value) ? Convert.ToString(value) : null;
        }
    }
}
