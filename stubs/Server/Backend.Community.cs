// The stand-in's community paths: profiles and device presence, the admin's user edit and ban,
// private messages, and the receipts of stage reactions and likes.
using System;
using System.Collections.Generic;
using System.Linq;

namespace StandInServer
{
    public sealed partial class Backend
    {
        private sealed class PrivateMessage
        {
            public string Id, Body, CreatedAt, DeliveredAt, ReadAt;
            public Account From, To;
            public DateTime Sent;
        }

        /// <summary>A reaction or like that was authorized, kept for verify until its receipt expires.</summary>
        private sealed class StageRecord
        {
            public bool Like;
            public string Receipt;
            public Account Sender, Target;
            public int ServerId, ChannelId, SenderId, Action, TargetSessionId;
            public DateTime Expires;
        }

        private const int PmRetentionDays = 30;
        private const int StageCooldownSeconds = 10;
        // As long as the client remembers a receipt it has seen.
        private const int ReceiptSeconds = 90;
        private static readonly string[] AccountRoles = { "member", "operator", "admin" };
        private static readonly string[] AccountStatuses = { "active", "suspended", "disabled" };
        private readonly Dictionary<int, Dictionary<string, object>> _devices = new Dictionary<int, Dictionary<string, object>>();
        private readonly List<PrivateMessage> _messages = new List<PrivateMessage>();
        private readonly Dictionary<string, StageRecord> _stageEvents = new Dictionary<string, StageRecord>();
        private readonly Dictionary<string, DateTime> _stageCooldowns = new Dictionary<string, DateTime>();

        partial void MapCommunity()
        {
            Map("GET", "api/v1/profiles/by-teamtalk-username/{username}", request =>
            {
                RequireSession(request);
                return Ok("profile", Profile(ProfileAccount(request.Params["username"])));
            });
            Map("GET", "api/v1/profiles/by-teamtalk-username/{username}/device", DeviceOf);
            Map("POST", "api/v1/presence", Presence);
            Map("GET", "api/v1/admin/profiles/{username}", request =>
            {
                AdminOnly(request);
                return Ok("profile", AdminProfile(ProfileAccount(request.Params["username"])));
            });
            Map("PATCH", "api/v1/admin/profiles/{username}", AdminUpdateProfile);
            Map("POST", "api/v1/admin/users/ban", Ban);
            Map("GET", "api/v1/pm/conversations", PmConversations);
            Map("GET", "api/v1/pm/conversations/{username}", PmHistory);
            Map("POST", "api/v1/pm/send", PmSend);
            Map("POST", "api/v1/reactions/authorize", request => AuthorizeStage(request, false));
            Map("POST", "api/v1/likes/authorize", request => AuthorizeStage(request, true));
            Map("POST", "api/v1/reactions/verify", request => VerifyStage(request, false));
            Map("POST", "api/v1/likes/verify", request => VerifyStage(request, true));
        }

        private Account ProfileAccount(string username)
        {
            Account account = FindAccount(username);
            if (account == null) throw new ApiError(404, "profile_not_found");
            return account;
        }

        /// <summary>The device that presence last stored; shown only to the user and to admins.</summary>
        private object DeviceOf(Request request)
        {
            Account caller = RequireAccount(request);
            Account account = ProfileAccount(request.Params["username"]);
            if (caller != account && caller.Role != "admin") throw new ApiError(403, "forbidden");
            Dictionary<string, object> device;
            return Ok("device", _devices.TryGetValue(account.Id, out device) ? device : null);
        }

        private object Presence(Request request)
        {
            Account account = RequireAccount(request);
            _devices[account.Id] = new Dictionary<string, object>
            {
                { "last_ip", request.Context.Request.RemoteEndPoint.Address.ToString() },
                { "device_name", request.Text("device_name") },
                { "android_version", request.Text("android_version") },
                { "app_version", request.Text("app_version") },
                { "apk_version_name", request.Text("apk_version_name") },
                { "apk_version_code", request.Number("apk_version_code") },
                { "updated_at", Now() }
            };
            return Ok();
        }

        /// <summary>forbidden (403) unless the session is the admin's.</summary>
        private Account AdminOnly(Request request)
        {
            Session session = RequireSession(request);
            if (session.IsGuest || session.Account.Role != "admin") throw new ApiError(403, "forbidden");
            return session.Account;
        }

        /// <summary>The profile with what the admin's user editor reads besides.</summary>
        private Dictionary<string, object> AdminProfile(Account account)
        {
            AccountState state = AccountStateOf(account);
            // Lifts an ended ban before the status is read.
            IsInactive(account);
            Dictionary<string, object> profile = Profile(account);
            profile["name"] = state.Name ?? account.DisplayName;
            profile["email"] = account.Email;
            profile["account_status"] = account.Banned ? "banned" : state.Status;
            return profile;
        }

        private object AdminUpdateProfile(Request request)
        {
            AdminOnly(request);
            Account account = ProfileAccount(request.Params["username"]);
            AccountState state = AccountStateOf(account);
            string name = (request.Text("name") ?? state.Name ?? account.DisplayName).Trim();
            string email = (request.Text("email") ?? account.Email ?? string.Empty).Trim();
            string displayName = (request.Text("display_name") ?? account.DisplayName).Trim();
            string status = (request.Text("status_message") ?? account.StatusMessage).Trim();
            string address = (request.Text("address_display") ?? account.AddressDisplay ?? string.Empty).Trim();
            string role = request.Text("role") ?? account.Role;
            string accountStatus = request.Text("account_status") ?? state.Status;
            if (displayName.Length < 2 || displayName.Length > 80) throw new ApiError(400, "invalid_display_name");
            if (status.Length > 160) throw new ApiError(400, "invalid_status_message");
            if (!EmailPattern.IsMatch(email)) throw new ApiError(400, "invalid_email");
            Account other = FindAccountByEmail(email);
            if (other != null && other != account) throw new ApiError(409, "username_or_email_exists");
            if (name.Length > 120 || address.Length > 240) throw new ApiError(400, "invalid_request");
            if (!AccountRoles.Contains(role)) throw new ApiError(400, "invalid_role");
            // A ban is set and ended only through the ban path; the editor sends "banned" back unchanged.
            bool keepBan = accountStatus == "banned" && account.Banned;
            if (!keepBan && !AccountStatuses.Contains(accountStatus)) throw new ApiError(400, "invalid_account_status");
            state.Name = name;
            account.Email = email;
            account.DisplayName = displayName;
            account.StatusMessage = status;
            account.AddressDisplay = address;
            account.Role = role;
            if (!keepBan) state.Status = accountStatus;
            if (IsInactive(account)) EndSessions(account);
            return Ok("profile", AdminProfile(account));
        }

        /// <summary>
        /// Bans an account for duration_seconds (permanent when 0 or "permanent"): it can no
        /// longer sign in or connect, its sessions end and its voice connection is dropped.
        /// </summary>
        private object Ban(Request request)
        {
            AdminOnly(request);
            Account account = FindAccount(request.Text("username"));
            if (account == null) throw new ApiError(404, "user_not_found");
            string reason = (request.Text("reason") ?? string.Empty).Trim();
            if (reason.Length < 3 || reason.Length > 240) throw new ApiError(400, "reason_required");
            int seconds = request.Number("duration_seconds");
            bool permanent = request.Flag("permanent") || seconds <= 0;
            AccountState state = AccountStateOf(account);
            account.Banned = true;
            state.BannedUntil = permanent ? (DateTime?)null : DateTime.UtcNow.AddSeconds(seconds);
            state.BanReason = reason;
            bool kicked = EndSessions(account);
            return Ok("kicked", kicked, "banned_until", permanent ? null : state.BannedUntil.Value.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"));
        }

        private object PmConversations(Request request)
        {
            Account me = RequireAccount(request);
            List<PrivateMessage> mine = PmOf(me, null);
            // Fetching the inbox delivers what was sent to the caller.
            foreach (PrivateMessage message in mine.Where(m => m.To == me && m.DeliveredAt == null)) message.DeliveredAt = Now();
            object[] conversations = mine.GroupBy(m => m.From == me ? m.To : m.From)
                .OrderByDescending(g => mine.IndexOf(g.Last()))
                .Select(g => (object)PmPeer(g.Key, g.Last().Body, g.Count(m => m.To == me && m.ReadAt == null)))
                .ToArray();
            return Ok("unread_count", mine.Count(m => m.To == me && m.ReadAt == null), "retention_days", PmRetentionDays, "conversations", conversations);
        }

        /// <summary>The conversation with one user, oldest first; what they sent the caller is marked read.</summary>
        private object PmHistory(Request request)
        {
            Account me = RequireAccount(request);
            Account peer = FindAccount(request.Params["username"]);
            if (peer == null) throw new ApiError(404, "user_not_found");
            List<PrivateMessage> messages = PmOf(me, peer);
            string now = Now();
            foreach (PrivateMessage message in messages.Where(m => m.To == me && m.ReadAt == null))
            {
                message.ReadAt = now;
                if (message.DeliveredAt == null) message.DeliveredAt = now;
            }
            object[] rows = messages.Select(m => (object)new Dictionary<string, object> { { "message_id", m.Id }, { "body", m.Body },
                { "created_at", m.CreatedAt }, { "outgoing", m.From == me }, { "delivered_at", m.DeliveredAt }, { "read_at", m.ReadAt } }).ToArray();
            return Ok("peer", PmPeer(peer, messages.Count > 0 ? messages.Last().Body : null, 0), "messages", rows, "retention_days", PmRetentionDays);
        }

        private object PmSend(Request request)
        {
            Account me = RequireAccount(request);
            Account to = FindAccount(request.Text("recipient_username"));
            if (to == null) throw new ApiError(404, "user_not_found");
            if (to == me) throw new ApiError(400, "invalid_recipient");
            string body = (request.Text("body") ?? string.Empty).Trim();
            if (body.Length == 0 || body.Length > 1000) throw new ApiError(400, "invalid_message");
            string id = request.Text("message_id");
            if (string.IsNullOrWhiteSpace(id)) id = NewToken();
            // A resent message keeps its id and is stored once.
            if (!_messages.Any(m => m.From == me && m.Id == id))
                _messages.Add(new PrivateMessage { Id = id, Body = body, From = me, To = to, Sent = DateTime.UtcNow, CreatedAt = Now() });
            return Ok("message_id", id);
        }

        /// <summary>The caller's messages (with one peer, or all), oldest first, after dropping those past retention.</summary>
        private List<PrivateMessage> PmOf(Account me, Account peer)
        {
            _messages.RemoveAll(m => m.Sent < DateTime.UtcNow.AddDays(-PmRetentionDays));
            return _messages.Where(m => (m.From == me && (peer == null || m.To == peer)) || (m.To == me && (peer == null || m.From == peer))).ToList();
        }

        private static Dictionary<string, object> PmPeer(Account peer, string lastMessage, int unread)
        {
            return new Dictionary<string, object> { { "public_id", peer.PublicId }, { "username", peer.Username }, { "display_name", peer.DisplayName },
                { "avatar_url", peer.AvatarUrl }, { "last_message", lastMessage }, { "unread_count", unread } };
        }

        /// <summary>
        /// Records a reaction (action 1–40, VIP ones need VIP) or a like to another account and
        /// answers its receipt; one of each kind per sender every StageCooldownSeconds.
        /// </summary>
        private object AuthorizeStage(Request request, bool like)
        {
            Session session = RequireSession(request);
            if (session.IsGuest) throw new ApiError(403, "member_only");
            Account sender = session.Account;
            var record = new StageRecord { Like = like, Sender = sender, ServerId = request.Number("server_id"), ChannelId = request.Number("channel_id"),
                SenderId = request.Number("sender_id"), Expires = DateTime.UtcNow.AddSeconds(ReceiptSeconds) };
            if (record.ServerId != VoiceServerId) throw new ApiError(404, "server_not_found");
            if (record.ChannelId <= 0 || record.SenderId <= 0) throw new ApiError(400, "invalid_request");
            if (like)
            {
                record.Target = FindAccount(request.Text("target_username"));
                record.TargetSessionId = request.Number("target_session_id");
                if (record.Target == null) throw new ApiError(404, "profile_not_found");
                if (record.Target == sender || record.TargetSessionId == record.SenderId) throw new ApiError(400, "self_like_not_allowed");
            }
            else
            {
                record.Action = request.Number("action");
                if (record.Action < 1 || record.Action > 40) throw new ApiError(400, "invalid_action");
                // Actions 11–20 and 31–40 are VIP ones, and no stand-in account has VIP.
                if ((record.Action >= 11 && record.Action <= 20) || record.Action >= 31) throw new ApiError(403, "vip_required");
            }
            string key = (like ? "like:" : "reaction:") + sender.Id;
            DateTime until;
            if (_stageCooldowns.TryGetValue(key, out until) && until > DateTime.UtcNow)
                throw new ApiError(429, "cooldown", new Dictionary<string, object> { { "retry_after_seconds", (int)Math.Ceiling((until - DateTime.UtcNow).TotalSeconds) } });
            _stageCooldowns[key] = DateTime.UtcNow.AddSeconds(StageCooldownSeconds);
            if (like) record.Target.LikeCount++;
            // 64 lowercase hex characters, the form StageProtocol.ValidReceipt accepts.
            record.Receipt = (NewToken() + NewToken()).Substring(0, 64);
            foreach (string expired in _stageEvents.Where(pair => pair.Value.Expires <= DateTime.UtcNow).Select(pair => pair.Key).ToList()) _stageEvents.Remove(expired);
            _stageEvents[record.Receipt] = record;
            return Ok("event", StageEvent(record));
        }

        /// <summary>The recorded event of a receipt, for the same kind, server, channel and sender.</summary>
        private object VerifyStage(Request request, bool like)
        {
            Session session = RequireSession(request);
            if (session.IsGuest) throw new ApiError(403, "member_only");
            StageRecord record;
            string receipt = request.Text("receipt");
            if (receipt == null || !_stageEvents.TryGetValue(receipt, out record) || record.Expires <= DateTime.UtcNow || record.Like != like
                || record.ServerId != request.Number("server_id") || record.ChannelId != request.Number("channel_id") || record.SenderId != request.Number("sender_id"))
                throw new ApiError(404, "receipt_not_found");
            return Ok("event", StageEvent(record));
        }

        private static Dictionary<string, object> StageEvent(StageRecord record)
        {
            return new Dictionary<string, object> { { "receipt", record.Receipt }, { "server_id", record.ServerId }, { "channel_id", record.ChannelId },
                { "sender_id", record.SenderId }, { "action", record.Action }, { "username", record.Sender.Username },
                { "target_session_id", record.TargetSessionId }, { "sender_name", record.Sender.DisplayName },
                { "like_count", record.Target == null ? 0 : record.Target.LikeCount }, { "cooldown_seconds", StageCooldownSeconds },
                { "expires_at", (record.Expires - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds } };
        }
    }
}
