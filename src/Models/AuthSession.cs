/*
 * Data contracts for login sessions, the province and regency catalog, and profile update requests
 * and replies. The region types derive an address code from their optional fields.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Cyvitec.Windows.Models;

[DataContract]
public sealed class AuthSession
{
    [DataMember(Name = "token")]
    public string Token { get; set; }

    [DataMember(Name = "expires_at")]
    public string ExpiresAt { get; set; }

    /// <summary>
    /// Null when the reply has no user. IsGuest is a separate member and is read independently of
    /// it.
    /// </summary>
    [DataMember(Name = "user")]
    public AccountProfile? User { get; set; }

    [DataMember(Name = "is_guest")]
    public bool IsGuest { get; set; }
}

[DataContract]
public sealed class RegionCatalog
{
    [DataMember(Name = "provinces")]
    public List<RegionProvince> Provinces { get; set; }
}

[DataContract]
public sealed class RegionProvince
{
    [DataMember(Name = "id")] public string Id { get; set; }
    [DataMember(Name = "code")] public string? Code { get; set; }
    [DataMember(Name = "label")] public string? Label { get; set; }
    [DataMember(Name = "short")] public string? Short { get; set; }
    [DataMember(Name = "regencies")] public List<RegionRegency> Regencies { get; set; }

    /// <summary>
    /// Picks the first usable text: Short if it has non-whitespace text, else Label, else Code,
    /// even when Code is null or blank. For example, Short "  " and Label "Bali" give "Bali".
    /// </summary>
    public string? AddressCode => string.IsNullOrWhiteSpace(Short) ? (string.IsNullOrWhiteSpace(Label) ? Code : Label) : Short;
}

[DataContract]
public sealed class RegionRegency
{
    [DataMember(Name = "id")] public string Id { get; set; }
    [DataMember(Name = "code")] public string? Code { get; set; }
    [DataMember(Name = "label")] public string? Label { get; set; }
    [DataMember(Name = "short")] public string? Short { get; set; }

    /// <summary>
    /// Uses the same fallback chain as RegionProvince.AddressCode: Short, then Label, then Code.
    /// </summary>
    public string? AddressCode => string.IsNullOrWhiteSpace(Short) ? (string.IsNullOrWhiteSpace(Label) ? Code : Label) : Short;
}

[DataContract]
public sealed class ProfileUpdateRequest
{
    /// <summary>
    /// Both fields are sent as set, and the class applies no trimming or checks.
    /// </summary>
    [DataMember(Name = "display_name")]
    public string DisplayName { get; set; }

    [DataMember(Name = "status_message")]
    public string StatusMessage { get; set; }
}

[DataContract]
public sealed class ProfileUpdateResponse
{
    [DataMember(Name = "ok")]
    public bool Ok { get; set; }

    [DataMember(Name = "error")]
    public string? Error { get; set; }

    [DataMember(Name = "profile")]
    public AccountProfile? Profile { get; set; }
}
