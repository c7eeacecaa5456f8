using System.Runtime.Serialization;

namespace Cyvitec.Windows.Models;

/// <summary>
/// One channel of a server's channel list. Code is the channel number set in the channel
/// editor; FallbackCode is used when it is blank.
/// </summary>
[DataContract]
public sealed class BackendChannelSummary
{
    [DataMember(Name = "id")] public int Id { get; set; }
    [DataMember(Name = "ch_no")] public string? Code { get; set; }
    [DataMember(Name = "code")] public string? FallbackCode { get; set; }
    [DataMember(Name = "name")] public string? Name { get; set; }
    [DataMember(Name = "channel_key")] public string? ChannelKey { get; set; }
    [DataMember(Name = "logo_url")] public string? LogoUrl { get; set; }
    [DataMember(Name = "topic")] public string? Topic { get; set; }
    [DataMember(Name = "can_moderate")] public bool CanModerate { get; set; }
    [DataMember(Name = "can_edit_channel")] public bool CanEditChannel { get; set; }
    [DataMember(Name = "is_channel_moderator")] public bool IsChannelModerator { get; set; }
    [DataMember(Name = "is_permanent_operator")] public bool IsPermanentOperator { get; set; }
    [DataMember(Name = "user_count")] public int UserCount { get; set; }
}
