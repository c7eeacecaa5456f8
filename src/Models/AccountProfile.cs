/*
 * Describes a user account as exchanged through a data contract serializer, mapping each
 * snake_case key onto a property. AuthSession and ProfileUpdateResponse embed it as their user and
 * profile payloads.
 */
using System.Runtime.Serialization;

namespace Cyvitec.Windows.Models;

[DataContract]
public sealed class AccountProfile
{
    [DataMember(Name = "id")] public int Id { get; set; }
    [DataMember(Name = "public_id")] public string PublicId { get; set; }
    [DataMember(Name = "username")] public string? Username { get; set; }
    [DataMember(Name = "display_name")] public string DisplayName { get; set; }
    [DataMember(Name = "role")] public string? Role { get; set; }
    [DataMember(Name = "avatar_url")] public string? AvatarUrl { get; set; }
    [DataMember(Name = "address_display")] public string? AddressDisplay { get; set; }
    [DataMember(Name = "status_message")] public string? StatusMessage { get; set; }
    [DataMember(Name = "like_count")] public int LikeCount { get; set; }
    [DataMember(Name = "vip_active")] public bool VipActive { get; set; }
    [DataMember(Name = "avatar_updated_at")] public string? AvatarUpdatedAt { get; set; }
    [DataMember(Name = "vip_expires_at")] public string? VipExpiresAt { get; set; }
    /// <summary>
    /// Nullable, so an absent or null ping key stays null instead of becoming 0, unlike LikeCount
    /// and VipActive, which fall back to 0 and false.
    /// </summary>
    [DataMember(Name = "ping_ms")] public int? PingMs { get; set; }
}
