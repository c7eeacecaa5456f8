// The stand-in's channel moderation paths: the roles and blocks set in a channel and the rights
// they give, kicks from the channel and the server, the channel policy, home markers and the
// private rooms that the voice server holds under a channel.
using System;
using System.Collections.Generic;
using System.Linq;
using BearWare;

namespace StandInServer
{
    public sealed partial class Backend
    {
        /// <summary>The roles, blocks and policy set in one channel.</summary>
        private sealed class ChannelRoles
        {
            public readonly HashSet<string> Hosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            public readonly HashSet<string> PermanentOperators = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            public readonly HashSet<string> Moderators = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            public readonly HashSet<string> TxBlocked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            public readonly HashSet<string> RxBlocked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The one temporary operator granted in the channel, or null.
            public string TemporaryOperator;
            public bool AutoTx, AutoRx, Closed, MoveTalkingToTop;
        }

        /// <summary>
        /// What the caller may do in a channel. The admin may do all; a channel moderator edits the
        /// channel and its policy and names operators; a global operator, a permanent or temporary
        /// operator block and kick; hosts and operators run the private room; others nothing.
        /// </summary>
        private sealed class ChannelRights
        {
            public bool BlockTx, BlockRx, KickChannel, KickServer, BanServer, EditChannel, ChannelBackground, StageBackground,
                ManageHosts, ManageTemporaryOperator, ManagePermanentOperator, ManageModerator, ManagePolicy, SessionOverride, ManagePrivateRoom;

            public bool CanAct
            {
                get
                {
                    return BlockTx || BlockRx || KickChannel || KickServer || BanServer || ManageHosts || ManageTemporaryOperator
                        || ManagePermanentOperator || ManageModerator;
                }
            }
        }

        private static readonly Dictionary<string, Func<ChannelRights, bool>> ModerationActions = new Dictionary<string, Func<ChannelRights, bool>>
        {
            { "tx-block", rights => rights.BlockTx }, { "rx-block", rights => rights.BlockRx }, { "host", rights => rights.ManageHosts },
            { "permanent-operator", rights => rights.ManagePermanentOperator }, { "channel-moderator", rights => rights.ManageModerator },
            { "grant-operator", rights => rights.ManageTemporaryOperator }, { "revoke-operator", rights => rights.ManageTemporaryOperator },
            { "kick", rights => rights.KickChannel }
        };
        private static readonly string[] PrivateRoomActions = { "start", "pull", "remove", "leave", "end" };
        private readonly Dictionary<int, ChannelRoles> _channelRoles = new Dictionary<int, ChannelRoles>();
        // Until when a user kicked from the server stays out, by voice username.
        private readonly Dictionary<string, DateTime> _serverKicks = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        // The private room's voice channel id by its parent channel's id.
        private readonly Dictionary<int, int> _privateRooms = new Dictionary<int, int>();

        partial void MapModeration()
        {
            Map("GET", "api/v1/channels/moderation/state", request =>
            {
                Session session = RequireMember(request);
                return Ok("moderation", ModerationStateOf(session, ChannelOf(request).Id));
            });
            Map("POST", "api/v1/channels/moderation/kick-server", KickFromServer);
            Map("POST", "api/v1/channels/moderation/{action}", Moderate);
            Map("GET", "api/v1/channels/policy/state", request =>
            {
                Session session = RequireSession(request);
                return Ok("channel_policy", PolicyStateOf(session, ChannelOf(request).Id));
            });
            Map("POST", "api/v1/channels/policy/config", SavePolicy);
            Map("GET", "api/v1/channels/policy/home-markers", request =>
            {
                Session session = RequireSession(request);
                RequireServer(request);
                return Ok("server_id", ChannelServerId, "self_home_channel_ids", HomeChannelsOf(session));
            });
            Map("GET", "api/v1/channels/private-room/state", request =>
            {
                Session session = RequireMember(request);
                return Ok("private_room", PrivateRoomStateOf(session, ChannelOf(request).Id));
            });
            Map("POST", "api/v1/channels/private-room/{action}", PrivateRoom);
        }

        private ChannelRoles RolesOf(int channelId)
        {
            ChannelRoles roles;
            if (!_channelRoles.TryGetValue(channelId, out roles)) _channelRoles[channelId] = roles = new ChannelRoles();
            return roles;
        }

        private static bool HasRole(Account account, string role)
        {
            return account != null && string.Equals(account.Role, role, StringComparison.OrdinalIgnoreCase);
        }

        private static bool SameName(string a, string b)
        {
            return a != null && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        private ChannelRights RightsIn(Session session, int channelId)
        {
            var rights = new ChannelRights();
            if (session.IsGuest) return rights;
            ChannelRoles roles = RolesOf(channelId);
            string name = session.Account.Username;
            bool admin = HasRole(session.Account, "admin"), global = HasRole(session.Account, "operator");
            bool moderator = roles.Moderators.Contains(name), permanent = roles.PermanentOperators.Contains(name);
            bool temporary = SameName(roles.TemporaryOperator, name), host = roles.Hosts.Contains(name);
            rights.BlockTx = rights.BlockRx = rights.KickChannel = admin || global || moderator || permanent || temporary;
            rights.KickServer = admin || global;
            rights.BanServer = rights.ManageModerator = rights.SessionOverride = admin;
            rights.EditChannel = rights.ChannelBackground = rights.ManagePolicy = rights.ManagePermanentOperator = admin || moderator;
            rights.StageBackground = admin || moderator || permanent;
            rights.ManageHosts = rights.ManageTemporaryOperator = admin || global || moderator || permanent;
            rights.ManagePrivateRoom = rights.KickChannel || host;
            return rights;
        }

        /// <summary>The citizens of a channel: its channel moderators and permanent operators.</summary>
        private string[] CitizensOf(int channelId)
        {
            ChannelRoles roles = RolesOf(channelId);
            return Sorted(roles.Moderators.Concat(roles.PermanentOperators).Distinct(StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>Where the user stands in the channel: 0 channel moderator … 6 no role (also the presence order).</summary>
        private int RankIn(int channelId, string username)
        {
            ChannelRoles roles = RolesOf(channelId);
            Account account = FindAccount(username);
            if (roles.Moderators.Contains(username)) return 0;
            if (roles.PermanentOperators.Contains(username)) return 1;
            if (HasRole(account, "admin")) return 2;
            if (HasRole(account, "operator")) return 3;
            if (SameName(roles.TemporaryOperator, username)) return 4;
            if (roles.Hosts.Contains(username)) return 5;
            return 6;
        }

        /// <summary>The roster group of the user in the channel (see the client's ToRoleLabel).</summary>
        private string GroupIn(int channelId, string username)
        {
            switch (RankIn(channelId, username))
            {
                case 0: return "channel_moderator";
                case 1: return "permanent_operator";
                case 2: return "admin";
                case 3: return "operator";
                case 5: return "host";
                default: return FindAccount(username) == null ? "guest" : "member";
            }
        }

        /// <summary>The target of an action: the username of its account or voice user; user_not_found (404) for neither.</summary>
        private string TargetOf(Request request, Session session)
        {
            string name = (request.Text("username") ?? string.Empty).Trim();
            Account account = FindAccount(name);
            if (account != null)
            {
                // Only the admin acts on an admin.
                if (HasRole(account, "admin") && !HasRole(session.Account, "admin")) throw new ApiError(403, "forbidden");
                return account.Username;
            }
            User[] voice = _voice.Users.Where(u => SameName(u.szUsername, name)).ToArray();
            if (name.Length == 0 || voice.Length == 0) throw new ApiError(404, "user_not_found");
            return voice[0].szUsername;
        }

        private static string[] Sorted(IEnumerable<string> names)
        {
            return names.OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToArray();
        }

        private string[] AccountsWithRole(string role)
        {
            return Sorted(_accounts.Where(a => HasRole(a, role) && !a.Banned).Select(a => a.Username));
        }

        /// <summary>The channel's moderation in the shape of ModerationState, with the caller's rights.</summary>
        private Dictionary<string, object> ModerationStateOf(Session session, int channelId)
        {
            ChannelRights rights = RightsIn(session, channelId);
            ChannelRoles roles = RolesOf(channelId);
            return new Dictionary<string, object> { { "channel_id", channelId }, { "can_block_tx", rights.BlockTx }, { "can_block_rx", rights.BlockRx },
                { "can_kick_channel", rights.KickChannel }, { "can_kick_server", rights.KickServer }, { "can_ban_server", rights.BanServer },
                { "can_edit_channel", rights.EditChannel }, { "can_manage_channel_background", rights.ChannelBackground },
                { "can_manage_stage_background", rights.StageBackground }, { "can_manage_hosts", rights.ManageHosts },
                { "can_manage_temporary_operator", rights.ManageTemporaryOperator }, { "can_manage_permanent_operator", rights.ManagePermanentOperator },
                { "can_manage_channel_moderator", rights.ManageModerator }, { "host_usernames", Sorted(roles.Hosts) },
                { "permanent_operator_usernames", Sorted(roles.PermanentOperators) }, { "global_operator_usernames", AccountsWithRole("operator") },
                { "global_admin_usernames", AccountsWithRole("admin") }, { "tx_blocked_usernames", Sorted(roles.TxBlocked) },
                { "rx_blocked_usernames", Sorted(roles.RxBlocked) },
                { "moderator_guard", new Dictionary<string, object> { { "permanent_moderators", Sorted(roles.Moderators) },
                    { "permanent_operators", Sorted(roles.PermanentOperators) } } },
                { "grant_operator", roles.TemporaryOperator == null ? null : new Dictionary<string, object> { { "username", roles.TemporaryOperator } } } };
        }

        /// <summary>Sets or clears a role or block of the user in the channel, or kicks the user to the root channel.</summary>
        private object Moderate(Request request)
        {
            Session session = RequireMember(request);
            ChannelRecord channel = ChannelOf(request);
            string action = request.Params["action"];
            Func<ChannelRights, bool> right;
            if (!ModerationActions.TryGetValue(action, out right)) throw new ApiError(404, "not_found");
            if (!right(RightsIn(session, channel.Id))) throw new ApiError(403, "forbidden");
            string username = TargetOf(request, session);
            ChannelRoles roles = RolesOf(channel.Id);
            Action<HashSet<string>, bool> set = (names, on) =>
            {
                if (on) names.Add(username);
                else names.Remove(username);
            };
            switch (action)
            {
                case "tx-block": set(roles.TxBlocked, request.Flag("blocked")); break;
                case "rx-block": set(roles.RxBlocked, request.Flag("blocked")); break;
                case "host": set(roles.Hosts, request.Flag("enabled")); break;
                case "permanent-operator": set(roles.PermanentOperators, request.Flag("enabled")); break;
                case "channel-moderator": set(roles.Moderators, request.Flag("enabled")); break;
                case "grant-operator": roles.TemporaryOperator = username; break;
                case "revoke-operator":
                    if (SameName(roles.TemporaryOperator, username)) roles.TemporaryOperator = null;
                    break;
                case "kick":
                    if (!UsersIn(channel.Id).Any(u => SameName(u.szUsername, username))) throw new ApiError(404, "user_not_found");
                    _voice.MoveUser(username, RootChannelId());
                    break;
            }
            return Ok("moderation", ModerationStateOf(session, channel.Id));
        }

        /// <summary>Drops the user's voice connection and keeps the user out for duration_seconds (see ServerKickActive).</summary>
        private object KickFromServer(Request request)
        {
            Session session = RequireMember(request);
            ChannelRecord channel = ChannelOf(request);
            if (!RightsIn(session, channel.Id).KickServer) throw new ApiError(403, "forbidden");
            string username = TargetOf(request, session);
            if (!_voice.DropUser(username)) throw new ApiError(404, "user_not_found");
            DateTime until = DateTime.UtcNow.AddSeconds(Clamp(request.Number("duration_seconds"), 60, 86400));
            _serverKicks[username] = until;
            return Ok("kicked", true, "kicked_until", until.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"));
        }

        /// <summary>True while a kick from the server keeps this voice username out.</summary>
        private bool ServerKickActive(string username)
        {
            DateTime until;
            return username != null && _serverKicks.TryGetValue(username, out until) && until > DateTime.UtcNow;
        }

        /// <summary>Whether the channel's automatic blocks reach the user: not a citizen and holding no role there.</summary>
        private bool AutoBlockable(int channelId, string username)
        {
            return RankIn(channelId, username) == 6 && !CitizensOf(channelId).Contains(username, StringComparer.OrdinalIgnoreCase);
        }

        private int[] HomeChannelsOf(Session session)
        {
            if (session.IsGuest) return new int[0];
            return _voice.Channels.Where(c => !IsPrivateRoom(c) && CitizensOf(c.Id).Contains(session.Account.Username, StringComparer.OrdinalIgnoreCase))
                .Select(c => c.Id).ToArray();
        }

        /// <summary>The channel's policy in the shape of PolicyState, seen by the caller.</summary>
        private Dictionary<string, object> PolicyStateOf(Session session, int channelId)
        {
            ChannelRights rights = RightsIn(session, channelId);
            ChannelRoles roles = RolesOf(channelId);
            string self = session.VoiceUsername;
            User[] here = UsersIn(channelId);
            string[] autoTx = here.Where(u => roles.AutoTx && AutoBlockable(channelId, u.szUsername)).Select(u => u.szUsername).ToArray();
            string[] autoRx = here.Where(u => roles.AutoRx && AutoBlockable(channelId, u.szUsername)).Select(u => u.szUsername).ToArray();
            bool selfAuto = AutoBlockable(channelId, self);
            return new Dictionary<string, object> { { "can_manage_citizens", rights.ManagePolicy }, { "can_manage_policy", rights.ManagePolicy },
                { "can_session_override", rights.SessionOverride }, { "citizen_usernames", CitizensOf(channelId) },
                { "policy", new Dictionary<string, object> { { "move_talking_users_to_top", roles.MoveTalkingToTop },
                    { "auto_tx_block_non_citizen", roles.AutoTx }, { "auto_rx_block_non_citizen", roles.AutoRx },
                    { "closed_non_citizen", roles.Closed } } },
                { "self", new Dictionary<string, object> { { "citizen", CitizensOf(channelId).Contains(self, StringComparer.OrdinalIgnoreCase) },
                    { "tx_blocked", roles.TxBlocked.Contains(self) || roles.AutoTx && selfAuto },
                    { "rx_blocked", roles.RxBlocked.Contains(self) || roles.AutoRx && selfAuto } } },
                { "presence_order", here.OrderBy(u => RankIn(channelId, u.szUsername)).ThenBy(u => u.nUserID).Select(u => u.szUsername).ToArray() },
                { "auto_tx_blocked_usernames", autoTx }, { "rx_blocked_usernames", autoRx },
                { "self_home_channel_ids", HomeChannelsOf(session) } };
        }

        private object SavePolicy(Request request)
        {
            Session session = RequireMember(request);
            ChannelRecord channel = ChannelOf(request);
            if (!RightsIn(session, channel.Id).ManagePolicy) throw new ApiError(403, "forbidden");
            ChannelRoles roles = RolesOf(channel.Id);
            roles.AutoTx = request.Flag("auto_tx_block_non_citizen");
            roles.AutoRx = request.Flag("auto_rx_block_non_citizen");
            roles.Closed = request.Flag("closed_non_citizen");
            roles.MoveTalkingToTop = request.Flag("move_talking_users_to_top");
            return Ok("channel_policy", PolicyStateOf(session, channel.Id));
        }

        /// <summary>The private room's voice channel under the parent, or 0 when none is open.</summary>
        private int PrivateRoomOf(int parentId)
        {
            int room;
            return _privateRooms.TryGetValue(parentId, out room) && _voice.Channels.Any(c => c.Id == room) ? room : 0;
        }

        /// <summary>The private room of the channel in the shape of PrivateRoomState, seen by the caller.</summary>
        private Dictionary<string, object> PrivateRoomStateOf(Session session, int parentId)
        {
            int room = PrivateRoomOf(parentId);
            string[] inside = room == 0 ? new string[0] : _voice.Users.Where(u => u.nChannelID == room).OrderBy(u => u.nUserID).Select(u => u.szUsername).ToArray();
            return new Dictionary<string, object> { { "parent_channel_id", parentId }, { "native_channel_id", room }, { "active", room != 0 },
                { "can_manage", RightsIn(session, parentId).ManagePrivateRoom },
                { "self_in_private", inside.Contains(session.VoiceUsername, StringComparer.OrdinalIgnoreCase) }, { "member_usernames", inside } };
        }

        /// <summary>
        /// start opens the room (a voice channel under the channel) and moves the caller in; pull
        /// and remove move a user of the channel in and back out; leave moves the caller back; end
        /// closes the room, its users going back to the channel.
        /// </summary>
        private object PrivateRoom(Request request)
        {
            Session session = RequireMember(request);
            ChannelRecord channel = ChannelOf(request);
            string action = request.Params["action"];
            if (!PrivateRoomActions.Contains(action)) throw new ApiError(404, "not_found");
            if (action != "leave" && !RightsIn(session, channel.Id).ManagePrivateRoom) throw new ApiError(403, "forbidden");
            int room = PrivateRoomOf(channel.Id);
            if (action != "start" && room == 0) throw new ApiError(409, "private_room_not_active");
            string self = session.VoiceUsername;
            Func<int, User[]> usersOf = channelId => _voice.Users.Where(u => u.nChannelID == channelId).ToArray();
            switch (action)
            {
                case "start":
                    if (!UsersIn(channel.Id).Any(u => SameName(u.szUsername, self))) throw new ApiError(404, "user_not_found");
                    if (room == 0) _privateRooms[channel.Id] = room = _voice.AddChannel(channel.Id, PrivateRoomPrefix + channel.Id);
                    _voice.MoveUser(self, room);
                    break;
                case "pull":
                    string pulled = TargetOf(request, session);
                    if (!usersOf(channel.Id).Any(u => SameName(u.szUsername, pulled))) throw new ApiError(404, "user_not_found");
                    _voice.MoveUser(pulled, room);
                    break;
                case "remove":
                    string removed = TargetOf(request, session);
                    if (!usersOf(room).Any(u => SameName(u.szUsername, removed))) throw new ApiError(404, "user_not_found");
                    _voice.MoveUser(removed, channel.Id);
                    break;
                case "leave":
                    if (!usersOf(room).Any(u => SameName(u.szUsername, self))) throw new ApiError(409, "not_in_private_room");
                    _voice.MoveUser(self, channel.Id);
                    break;
                case "end":
                    _voice.RemoveChannel(room);
                    _privateRooms.Remove(channel.Id);
                    break;
            }
            return Ok("private_room", PrivateRoomStateOf(session, channel.Id));
        }
    }
}
