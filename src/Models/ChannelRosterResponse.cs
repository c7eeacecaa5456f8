/*
 * Reply contracts for a channel list and a channel roster, each with an ok flag and error text.
 * Roster members carry profile fields and two presence flags, which are turned into a display
 * label.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Cyvitec.Windows.Models;

[DataContract]
public sealed class ChannelListResponse
{
    [DataMember(Name = "ok")]
    public bool Ok { get; set; }

    [DataMember(Name = "error")]
    public string? Error { get; set; }

    /// <summary>
    /// A separate member from Error, so a reply can carry an agent failure text independently of
    /// the general error.
    /// </summary>
    [DataMember(Name = "agent_error")]
    public string? AgentError { get; set; }

    [DataMember(Name = "channels")]
    public List<BackendChannelSummary> Channels { get; set; }
}

[DataContract]
public sealed class ChannelRosterResponse
{
    [DataMember(Name = "ok")]
    public bool Ok { get; set; }

    [DataMember(Name = "error")]
    public string? Error { get; set; }

    [DataMember(Name = "members")]
    public List<ChannelRosterMember> Members { get; set; }
}

[DataContract]
public sealed class ChannelRosterMember
{
    [DataMember(Name = "public_id")]
    public string PublicId { get; set; }

    [DataMember(Name = "username")]
    public string? Username { get; set; }

    [DataMember(Name = "display_name")]
    public string DisplayName { get; set; }

    [DataMember(Name = "status_message")]
    public string? Status { get; set; }

    [DataMember(Name = "address_display")]
    public string? Address { get; set; }

    [DataMember(Name = "avatar_url")]
    public string? AvatarUrl { get; set; }

    [DataMember(Name = "group")]
    public string? Group { get; set; }

    [DataMember(Name = "online")]
    public bool Online { get; set; }

    [DataMember(Name = "online_here")]
    public bool OnlineHere { get; set; }

    /// <summary>
    /// OnlineHere takes precedence over Online: OnlineHere true gives "ONLINE DI CH" even if Online
    /// is false. Otherwise Online picks "ONLINE" or "OFFLINE".
    /// </summary>
    public string PresenceText => OnlineHere ? "ONLINE DI CH" : (Online ? "ONLINE" : "OFFLINE");
}
