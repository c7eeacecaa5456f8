/*
 * Reply contract for a channel's presentation data: an ok flag and error text, two optional
 * backgrounds, and an optional running text whose schedule and active flag arrive as raw strings
 * and an integer.
 */
using System.Runtime.Serialization;

namespace Cyvitec.Windows.Models;

[DataContract]
public sealed class ChannelPresentation
{
    [DataMember(Name = "ok")]
    public bool Ok { get; set; }

    [DataMember(Name = "error")]
    public string? Error { get; set; }

    [DataMember(Name = "background")]
    public PresentationBackground? Background { get; set; }

    [DataMember(Name = "stage_background")]
    public PresentationBackground? StageBackground { get; set; }

    [DataMember(Name = "running_text")]
    public PresentationRunningText? RunningText { get; set; }
}

[DataContract]
public sealed class PresentationRunningText
{
    [DataMember(Name = "id")] public int Id { get; set; }
    [DataMember(Name = "scope")] public string? Scope { get; set; }
    [DataMember(Name = "message")] public string? Message { get; set; }
    /// <summary>
    /// Integer as received, not a boolean. StartsAt and EndsAt stay unparsed strings.
    /// </summary>
    [DataMember(Name = "active")] public int Active { get; set; }
    [DataMember(Name = "starts_at")] public string? StartsAt { get; set; }
    [DataMember(Name = "ends_at")] public string? EndsAt { get; set; }
}
