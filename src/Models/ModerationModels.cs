/*
 * Declares the data contracts exchanged with a server for stage actions, moderation, channel
 * policy, private rooms, private messages, login, registration and the current account, each
 * mapping a snake_case wire name onto a C# property through DataMember. Most result types derive
 * from ApiResult, so callers can check Ok, Error and RetryAfterSeconds the same way before reading
 * the payload, while the login, guest, register and me responses declare their own ok and error.
 * Several types add computed properties that are not serialized and turn raw fields into display
 * text such as initials, time labels, delivery ticks and policy badges. StageEvent.Matches is the
 * only member that relies on code outside this file, through StageProtocol.ValidReceipt.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
namespace Cyvitec.Windows.Models{
/// <summary>
/// Request body for a stage action. The three ids are always written, even when zero, while members
/// marked EmitDefaultValue=false are left out when they hold 0 or null. So a request with only
/// Action=5 set besides the ids carries no username, target, request id or receipt keys.
/// </summary>
[DataContract]public sealed class StageRequest{[DataMember(Name="server_id")]public int ServerId{get;set;}
[DataMember(Name="channel_id")]public int ChannelId{get;set;}
[DataMember(Name="sender_id")]public int SenderId{get;set;}
[DataMember(Name="action",EmitDefaultValue=false)]public int Action{get;set;}
[DataMember(Name="username",EmitDefaultValue=false)]public string Username{get;set;}
[DataMember(Name="target_session_id",EmitDefaultValue=false)]public int TargetSessionId{get;set;}
[DataMember(Name="target_username",EmitDefaultValue=false)]public string TargetUsername{get;set;}
[DataMember(Name="request_id",EmitDefaultValue=false)]public string RequestId{get;set;}
[DataMember(Name="receipt",EmitDefaultValue=false)]public string Receipt{get;set;}}

/// <summary>
/// Wraps the StageEvent returned for a stage request; Event stays null when the payload has no
/// event key, so check Ok and Event before use.
/// </summary>
[DataContract]public sealed class StageResult:ApiResult{[DataMember(Name="event")]public StageEvent Event{get;set;}}
/// <summary>
/// Unlike StageRequest, every member here is written even at its default. It adds sender_name,
/// like_count, cooldown_seconds and expires_at, the last as a double rather than the string used by
/// the login responses.
/// </summary>
[DataContract]public sealed class StageEvent{[DataMember(Name="receipt")]public string Receipt{get;set;}
[DataMember(Name="server_id")]public int ServerId{get;set;}
[DataMember(Name="channel_id")]public int ChannelId{get;set;}
[DataMember(Name="sender_id")]public int SenderId{get;set;}
[DataMember(Name="action")]public int Action{get;set;}
[DataMember(Name="username")]public string Username{get;set;}
[DataMember(Name="target_session_id")]public int TargetSessionId{get;set;}
[DataMember(Name="sender_name")]public string SenderName{get;set;}
[DataMember(Name="like_count")]public int LikeCount{get;set;}
[DataMember(Name="cooldown_seconds")]public int CooldownSeconds{get;set;}
[DataMember(Name="expires_at")]public double ExpiresAt{get;set;}
/// <summary>
/// True only when the server, channel and sender ids all equal the given values,
/// StageProtocol.ValidReceipt accepts this event's own Receipt, and the given receipt is either
/// null or exactly equal to Receipt (ordinal, case-sensitive). Passing null therefore matches any
/// receipt that validates. An event with ids 1, 2, 3 matches (1, 2, 3, null), but it does not match
/// (1, 2, 3, "other") when its Receipt is different.
/// </summary>
public bool Matches(int server,int channel,int sender,string receipt)=>ServerId==server&&ChannelId==channel&&SenderId==sender&&StageProtocol.ValidReceipt(Receipt)&&(receipt==null||Receipt==receipt);}

public static class StageActions
{
    /// <summary>
    /// Parallel with Icons: both arrays hold 41 entries, and index 0 is an empty string in each, so
    /// an index from 1 to 40 yields a label and the icon at the same position. Any index outside
    /// 0..40 throws IndexOutOfRangeException, and adding an entry to one array without the other
    /// breaks the pairing.
    /// </summary>
    public static readonly string[] Names=
    {
        "","Tertawa","Malu","Cium","Menari","Tepuk tangan","Perayaan","Terkejut","Mengantuk","Tepuk jidat","Semangat","Hujan mawar","Naga cahaya",
        "Kembang api besar","Mahkota avatar","Panggung disko","Meteor bercahaya","Portal energi","Aura sayap","Hujan uang","Konser laser",
        "Suka","Sedih","Marah","Setuju","Tidak setuju","Terima kasih","Berpikir","Keren","Sepakat","Melambai","Phoenix bangkit","Galaksi berputar",
        "Badai petir","Hujan berlian","Aurora menari","Istana sihir","Roket bintang","Badai neon","Singgasana emas","Supernova"
    };
    /// <summary>
    /// Some entries are plain symbols rather than emoji, and each position must stay aligned with
    /// the label at the same index in Names.
    /// </summary>
    public static readonly string[] Icons=
    {
        "","😆","😊","😘","💃","👏","🎉","😮","😴","🤦","💪","🌹","🐉","🎆","👑","🪩","☄","🌀","🪽","💸",
        "✦","♥","😢","😡","👍","👎","🙏","🤔","😎","✔","👋","🔥","🌌","⚡","💎","🌈","🏰","🚀","✨","♛","🌟"
    };
}

/// <summary>
/// Common envelope for the result types. Absent keys deserialize to defaults, so a body without ok
/// reads as Ok false, and RetryAfterSeconds is 0 when no retry hint is sent.
/// </summary>
[DataContract]public class ApiResult{[DataMember(Name="ok")]public bool Ok{get;set;}
[DataMember(Name="error")]public string Error{get;set;}
[DataMember(Name="retry_after_seconds")]public int RetryAfterSeconds{get;set;}}

[DataContract]public sealed class AvatarResult:ApiResult{
    [DataMember(Name="avatar_url")]public string AvatarUrl{get;set;}
}

[DataContract]public sealed class AvatarRequest{
    /// <summary>
    /// Holds the image bytes as Base64 text, which makes the body about a third larger than the raw
    /// image.
    /// </summary>
    [DataMember(Name="image_base64")]public string ImageBase64{get;set;}
}

[DataContract]public sealed class ModerationResult:ApiResult{[DataMember(Name="moderation")]public ModerationState Moderation{get;set;}}
[DataContract]public sealed class ModerationState
{
    [DataMember(Name="channel_id")]public int ChannelId{get;set;}
    [DataMember(Name="can_block_tx")]public bool CanBlockTx{get;set;}
    [DataMember(Name="can_block_rx")]public bool CanBlockRx{get;set;}
    [DataMember(Name="can_kick_channel")]public bool CanKickChannel{get;set;}
    [DataMember(Name="can_kick_server")]public bool CanKickServer{get;set;}
    [DataMember(Name="can_ban_server")]public bool CanBanServer{get;set;}
    [DataMember(Name="can_edit_channel")]public bool CanEditChannel{get;set;}
    [DataMember(Name="can_manage_channel_background")]public bool CanManageChannelBackground{get;set;}
    [DataMember(Name="can_manage_stage_background")]public bool CanManageStageBackground{get;set;}
    [DataMember(Name="can_manage_hosts")]public bool CanManageHosts{get;set;}
    [DataMember(Name="can_manage_temporary_operator")]public bool CanManageTemporaryOperator{get;set;}
    [DataMember(Name="can_manage_permanent_operator")]public bool CanManagePermanentOperator{get;set;}
    /// <summary>
    /// The wire key is can_manage_channel_moderator although the property is named
    /// CanManageModerator. Renaming the property does not affect binding, but changing Name does.
    /// </summary>
    [DataMember(Name="can_manage_channel_moderator")]public bool CanManageModerator{get;set;}
    /// <summary>
    /// Each username list is null, not empty, when its key is missing, which is why Contains checks
    /// for null first.
    /// </summary>
    [DataMember(Name="host_usernames")]public string[] Hosts{get;set;}
    [DataMember(Name="permanent_operator_usernames")]public string[] PermanentOperators{get;set;}
    [DataMember(Name="global_operator_usernames")]public string[] GlobalOperators{get;set;}
    /// <summary>
    /// Bound to global_admin_usernames, so the short property name does not match its key.
    /// </summary>
    [DataMember(Name="global_admin_usernames")]public string[] Admins{get;set;}
    [DataMember(Name="tx_blocked_usernames")]public string[] TxBlocked{get;set;}
    [DataMember(Name="rx_blocked_usernames")]public string[] RxBlocked{get;set;}
    [DataMember(Name="moderator_guard")]public ModeratorGuard Guard{get;set;}
    [DataMember(Name="grant_operator")]public OperatorGrant Grant{get;set;}
    /// <summary>
    /// Returns false for a null list; otherwise it compares each entry using OrdinalIgnoreCase, so
    /// Contains(new[]{"Alpha"}, "alpha") is true, and a null username matches only a null entry.
    /// </summary>
    public static bool Contains(string[] values,string username)=>values!=null&&values.Any(value=>string.Equals(value,username,StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// True when any of nine action flags is set. The edit-channel flag and the two background
    /// flags are not counted, so a state whose only true flag is CanEditChannel gives false.
    /// </summary>
    public bool CanAct=>CanBlockTx||CanBlockRx||CanKickChannel||CanKickServer||CanBanServer||CanManageHosts||CanManageTemporaryOperator||CanManagePermanentOperator||CanManageModerator;
}
[DataContract]public sealed class ModeratorGuard
{
    [DataMember(Name="permanent_moderators")]public string[] Moderators{get;set;}
    [DataMember(Name="permanent_operators")]public string[] Operators{get;set;}
}
[DataContract]public sealed class OperatorGrant{[DataMember(Name="username")]public string Username{get;set;}}
/// <summary>
/// Request body shared by channel operations. With no EmitDefaultValue=false, every member is
/// written, so false flags, zero ids and null strings all appear in the output.
/// </summary>
[DataContract]public sealed class ChannelAction
{
    [DataMember(Name="server_id")]public int ServerId{get;set;}
    [DataMember(Name="channel_id")]public int ChannelId{get;set;}
    [DataMember(Name="channel_key")]public string ChannelKey{get;set;}
    [DataMember(Name="username")]public string Username{get;set;}
    [DataMember(Name="enabled")]public bool Enabled{get;set;}
    [DataMember(Name="blocked")]public bool Blocked{get;set;}
}
[DataContract]public sealed class HomeMarkersResult:ApiResult
{
    [DataMember(Name="server_id")]public int ServerId{get;set;}
    /// <summary>
    /// Uses the same self_home_channel_ids key as PolicyState.HomeChannelIds.
    /// </summary>
    [DataMember(Name="self_home_channel_ids")]public int[] ChannelIds{get;set;}
}
[DataContract]public sealed class PolicyResult:ApiResult{[DataMember(Name="channel_policy")]public PolicyState State{get;set;}}
[DataContract]public sealed class PolicyState
{
    [DataMember(Name="can_manage_citizens")]public bool CanManageCitizens{get;set;}
    [DataMember(Name="can_manage_policy")]public bool CanManagePolicy{get;set;}
    [DataMember(Name="can_session_override")]public bool CanSessionOverride{get;set;}
    [DataMember(Name="citizen_usernames")]public string[] Citizens{get;set;}
    [DataMember(Name="policy")]public ChannelPolicy Policy{get;set;}
    [DataMember(Name="self")]public PolicySelf Self{get;set;}
    [DataMember(Name="presence_order")]public string[] PresenceOrder{get;set;}
    [DataMember(Name="auto_tx_blocked_usernames")]public string[] AutoTxBlocked{get;set;}
    /// <summary>
    /// Bound to rx_blocked_usernames, without the auto_ prefix that the key of AutoTxBlocked has,
    /// so the two keys are not symmetric.
    /// </summary>
    [DataMember(Name="rx_blocked_usernames")]public string[] AutoRxBlocked{get;set;}
    [DataMember(Name="self_home_channel_ids")]public int[] HomeChannelIds{get;set;}
}
[DataContract]public sealed class ChannelPolicy
{
    [DataMember(Name="move_talking_users_to_top")]public bool MoveTalkingUsersToTop{get;set;}
    [DataMember(Name="auto_tx_block_non_citizen")]public bool AutoTx{get;set;}
    [DataMember(Name="auto_rx_block_non_citizen")]public bool AutoRx{get;set;}
    [DataMember(Name="closed_non_citizen")]public bool Closed{get;set;}
    /// <summary>
    /// Builds badge text from the four flags in a fixed order, drops the unset ones and joins the
    /// rest with " · ". With AutoTx and Closed set it yields "AUTO TX · KHUSUS WARGA", and with no
    /// flag set it yields an empty string.
    /// </summary>
    public string Indicators=>string.Join(" · ",new[]{AutoTx?"AUTO TX":null,AutoRx?"AUTO RX":null,Closed?"KHUSUS WARGA":null,MoveTalkingUsersToTop?"TX DI ATAS":null}.Where(value=>value!=null));
}
[DataContract]public sealed class PolicySelf
{
    [DataMember(Name="citizen")]public bool Citizen{get;set;}
    [DataMember(Name="tx_blocked")]public bool TxBlocked{get;set;}
    [DataMember(Name="rx_blocked")]public bool RxBlocked{get;set;}
}
[DataContract]public sealed class PrivateRoomResult:ApiResult{[DataMember(Name="private_room")]public PrivateRoomState Room{get;set;}}
[DataContract]public sealed class PrivateRoomState
{
    [DataMember(Name="parent_channel_id")]public int ParentChannelId{get;set;}
    [DataMember(Name="native_channel_id")]public int NativeChannelId{get;set;}
    [DataMember(Name="active")]public bool Active{get;set;}
    [DataMember(Name="can_manage")]public bool CanManage{get;set;}
    [DataMember(Name="self_in_private")]public bool SelfInPrivate{get;set;}
    [DataMember(Name="member_usernames")]public string[] Members{get;set;}
}
[DataContract]public sealed class PmInbox:ApiResult
{
    [DataMember(Name="unread_count")]public int UnreadCount{get;set;}
    [DataMember(Name="retention_days")]public int RetentionDays{get;set;}
    [DataMember(Name="conversations")]public PmPeer[] Conversations{get;set;}
}
[DataContract]public sealed class PmPeer
{
    [DataMember(Name="public_id")]public string PublicId{get;set;}
    [DataMember(Name="username")]public string Username{get;set;}
    [DataMember(Name="display_name")]public string DisplayName{get;set;}
    [DataMember(Name="avatar_url")]public string AvatarUrl{get;set;}
    [DataMember(Name="last_message")]public string LastMessage{get;set;}
    [DataMember(Name="unread_count")]public int UnreadCount{get;set;}
    /// <summary>
    /// Falls back to Username only when DisplayName is null or empty, and appends the unread count
    /// when it is above zero. With DisplayName null, Username "alpha" and UnreadCount 3, it gives
    /// "alpha (3)".
    /// </summary>
    public string Label=>(string.IsNullOrEmpty(DisplayName)?Username:DisplayName)+(UnreadCount>0?" ("+UnreadCount+")":"");
    /// <summary>
    /// Uses IsNullOrWhiteSpace, so a blank DisplayName falls back to Username here while Label
    /// still shows the blank name. Returns the first character uppercased, or "?" when both names
    /// are null or empty.
    /// </summary>
    public string Initials=>(string.IsNullOrWhiteSpace(DisplayName)?Username:DisplayName)is var name&&!string.IsNullOrEmpty(name)?name.Substring(0,1).ToUpperInvariant():"?";
}
[DataContract]public sealed class PmHistory:ApiResult
{
    [DataMember(Name="peer")]public PmPeer Peer{get;set;}
    [DataMember(Name="messages")]public PmMessage[] Messages{get;set;}
    [DataMember(Name="retention_days")]public int RetentionDays{get;set;}
}
[DataContract]public sealed class PmMessage
{
    [DataMember(Name="message_id")]public string MessageId{get;set;}
    [DataMember(Name="body")]public string Body{get;set;}
    [DataMember(Name="created_at")]public string CreatedAt{get;set;}
    [DataMember(Name="outgoing")]public bool Outgoing{get;set;}
    [DataMember(Name="delivered_at")]public string DeliveredAt{get;set;}
    [DataMember(Name="read_at")]public string ReadAt{get;set;}
    /// <summary>
    /// SenderName and SenderAvatarUrl have no DataMember, so the serializer neither reads nor
    /// writes them; they stay null after deserialization until code assigns them.
    /// </summary>
    public string SenderName{get;set;}
    public string SenderAvatarUrl{get;set;}
    /// <summary>
    /// Gives "?" for a null or blank SenderName, which is the state straight after deserialization.
    /// </summary>
    public string SenderInitials=>string.IsNullOrWhiteSpace(SenderName)?"?":SenderName.Substring(0,1).ToUpperInvariant();
    /// <summary>
    /// Parses CreatedAt and shows it as local hours and minutes. Text that fails to parse, null
    /// included, is returned as it stands, so this label can be null.
    /// </summary>
    public string TimeLabel=>DateTimeOffset.TryParse(CreatedAt,out DateTimeOffset value)?value.ToLocalTime().ToString("HH:mm"):CreatedAt;
    /// <summary>
    /// Incoming messages get no ticks. Outgoing messages get one tick while ReadAt and DeliveredAt
    /// are both empty, and two once either of them is set.
    /// </summary>
    public string DeliveryChecks=>Outgoing?(string.IsNullOrEmpty(ReadAt)&&string.IsNullOrEmpty(DeliveredAt)?"✓":"✓✓"):"";
    public bool IsRead=>Outgoing&&!string.IsNullOrEmpty(ReadAt);
    /// <summary>
    /// Uses the raw CreatedAt string rather than TimeLabel, and adds the read marker under the same
    /// condition as IsRead.
    /// </summary>
    public string Header=>(Outgoing?"Anda":"Masuk")+" · "+CreatedAt+(Outgoing&&!string.IsNullOrEmpty(ReadAt)?" · Dibaca":"");
}
[DataContract]public sealed class PmSendRequest
{
    [DataMember(Name="message_id")]public string MessageId{get;set;}
    [DataMember(Name="recipient_username")]public string Username{get;set;}
    [DataMember(Name="body")]public string Body{get;set;}
}
[DataContract]public sealed class LoginRequest{[DataMember(Name="login")]public string Login{get;set;} [DataMember(Name="password")]public string Password{get;set;}}
[DataContract]public sealed class GoogleLoginRequest{[DataMember(Name="id_token")]public string IdToken{get;set;}}
/// <summary>
/// Fields of an OAuth authorization-code exchange with a PKCE code verifier; RedirectUri has to be
/// the same value that was used when the code was obtained.
/// </summary>
[DataContract]public sealed class GoogleWindowsCodeRequest{
    [DataMember(Name="code")]public string Code{get;set;}
    [DataMember(Name="code_verifier")]public string CodeVerifier{get;set;}
    [DataMember(Name="redirect_uri")]public string RedirectUri{get;set;}
}
/// <summary>
/// Does not derive from ApiResult, so it declares its own ok and error and has no
/// retry_after_seconds. Its ProfileToken shares its wire name with
/// GoogleProfileCompletionRequest.ProfileToken.
/// </summary>
[DataContract]public sealed class LoginResponse{
    [DataMember(Name="ok")]public bool Ok{get;set;}
    [DataMember(Name="error")]public string Error{get;set;}
    [DataMember(Name="token")]public string Token{get;set;}
    [DataMember(Name="expires_at")]public string ExpiresAt{get;set;}
    [DataMember(Name="user")]public AccountProfile User{get;set;}
    [DataMember(Name="profile_required")]public bool ProfileRequired{get;set;}
    [DataMember(Name="suggested_username")]public string SuggestedUsername{get;set;}
    /// <summary>
    /// The wire key is plain display_name although the property is SuggestedDisplayName.
    /// </summary>
    [DataMember(Name="display_name")]public string SuggestedDisplayName{get;set;}
    [DataMember(Name="email")]public string Email{get;set;}
    [DataMember(Name="picture_url")]public string PictureUrl{get;set;}
    [DataMember(Name="profile_token")]public string ProfileToken{get;set;}
}
[DataContract]public sealed class GuestLoginRequest{[DataMember(Name="nickname")]public string Nickname{get;set;}}
/// <summary>
/// Has the same standalone ok and error shape as LoginResponse, with a nickname where LoginResponse
/// has a user profile.
/// </summary>
[DataContract]public sealed class GuestLoginResponse{
    [DataMember(Name="ok")]public bool Ok{get;set;}
    [DataMember(Name="error")]public string Error{get;set;}
    [DataMember(Name="token")]public string Token{get;set;}
    [DataMember(Name="expires_at")]public string ExpiresAt{get;set;}
    [DataMember(Name="nickname")]public string Nickname{get;set;}
}
/// <summary>
/// Address parts, ids included, travel as strings. With no optional members, every address key is
/// written even when it is null.
/// </summary>
[DataContract]public sealed class RegisterRequest{
    [DataMember(Name="username")]public string Username{get;set;}
    [DataMember(Name="display_name")]public string DisplayName{get;set;}
    [DataMember(Name="email")]public string Email{get;set;}
    [DataMember(Name="password")]public string Password{get;set;}
    [DataMember(Name="address_locality")]public string AddressLocality{get;set;}
    [DataMember(Name="address_regency_id")]public string AddressRegencyId{get;set;}
    [DataMember(Name="address_regency_code")]public string AddressRegencyCode{get;set;}
    [DataMember(Name="address_province_id")]public string AddressProvinceId{get;set;}
    [DataMember(Name="address_province_code")]public string AddressProvinceCode{get;set;}
}
/// <summary>
/// Has the same address fields as RegisterRequest, with ProfileToken where RegisterRequest has
/// email and password.
/// </summary>
[DataContract]public sealed class GoogleProfileCompletionRequest{
    [DataMember(Name="profile_token")]public string ProfileToken{get;set;}
    [DataMember(Name="username")]public string Username{get;set;}
    [DataMember(Name="display_name")]public string DisplayName{get;set;}
    [DataMember(Name="address_locality")]public string AddressLocality{get;set;}
    [DataMember(Name="address_regency_id")]public string AddressRegencyId{get;set;}
    [DataMember(Name="address_regency_code")]public string AddressRegencyCode{get;set;}
    [DataMember(Name="address_province_id")]public string AddressProvinceId{get;set;}
    [DataMember(Name="address_province_code")]public string AddressProvinceCode{get;set;}
}
[DataContract]public sealed class RegisterResponse{
    [DataMember(Name="ok")]public bool Ok{get;set;}
    [DataMember(Name="error")]public string Error{get;set;}
    [DataMember(Name="token")]public string Token{get;set;}
    [DataMember(Name="expires_at")]public string ExpiresAt{get;set;}
    [DataMember(Name="public_id")]public string PublicId{get;set;}
    [DataMember(Name="username")]public string Username{get;set;}
    [DataMember(Name="display_name")]public string DisplayName{get;set;}
    [DataMember(Name="role")]public string Role{get;set;}
    [DataMember(Name="avatar_url")]public string AvatarUrl{get;set;}
    [DataMember(Name="address_display")]public string AddressDisplay{get;set;}
}
/// <summary>
/// Like the other standalone responses, it declares its own ok and error instead of deriving from
/// ApiResult; Guest reads as false when its key is absent.
/// </summary>
[DataContract]public sealed class MeResponse{
    [DataMember(Name="ok")]public bool Ok{get;set;}
    [DataMember(Name="error")]public string Error{get;set;}
    [DataMember(Name="guest")]public bool Guest{get;set;}
    [DataMember(Name="public_id")]public string PublicId{get;set;}
    [DataMember(Name="username")]public string Username{get;set;}
    [DataMember(Name="display_name")]public string DisplayName{get;set;}
    [DataMember(Name="nickname")]public string Nickname{get;set;}
    [DataMember(Name="role")]public string Role{get;set;}
    [DataMember(Name="avatar_url")]public string AvatarUrl{get;set;}
    [DataMember(Name="address_display")]public string AddressDisplay{get;set;}
    [DataMember(Name="status_message")]public string StatusMessage{get;set;}
}
}
