/*
 * Data contracts for server listing and connection replies. Each reply wraps an ok flag, optional
 * error text and its payload: ServerListResponse carries a list of ServerSummary entries, and
 * ServerConnectConfigResponse carries one ServerConnectConfig with the host, TCP and UDP ports and
 * credentials used to join that server.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Cyvitec.Windows.Models;

[DataContract]
public sealed class ServerListResponse
{
    [DataMember(Name = "ok")]
    public bool Ok { get; set; }

    [DataMember(Name = "error")]
    public string? Error { get; set; }

    [DataMember(Name = "servers")]
    public List<ServerSummary>? Servers { get; set; }
}

[DataContract]
public sealed class ServerSummary
{
    [DataMember(Name = "id")]
    public int Id { get; set; }

    [DataMember(Name = "srv_uid")]
    public string ServerUid { get; set; }

    [DataMember(Name = "name")]
    public string? Name { get; set; }

    [DataMember(Name = "description")]
    public string? Description { get; set; }

    /// <summary>
    /// Kept as the integer received, so callers compare it numerically instead of reading a
    /// boolean.
    /// </summary>
    [DataMember(Name = "allow_guest")]
    public int AllowGuest { get; set; }
}

[DataContract]
public sealed class ServerConnectConfigResponse
{
    [DataMember(Name = "ok")]
    public bool Ok { get; set; }

    [DataMember(Name = "error")]
    public string? Error { get; set; }

    [DataMember(Name = "server")]
    public ServerConnectConfig? Server { get; set; }
}

[DataContract]
public sealed class ServerConnectConfig
{
    [DataMember(Name = "id")]
    public int Id { get; set; }

    [DataMember(Name = "srv_uid")]
    public string ServerUid { get; set; }

    [DataMember(Name = "name")]
    public string? Name { get; set; }

    [DataMember(Name = "host")]
    public string Host { get; set; }

    /// <summary>
    /// TCP and UDP ports are separate members, and the contract does not derive one from the other.
    /// </summary>
    [DataMember(Name = "tcp_port")]
    public int TcpPort { get; set; }

    [DataMember(Name = "udp_port")]
    public int UdpPort { get; set; }

    [DataMember(Name = "username")]
    public string Username { get; set; }

    [DataMember(Name = "password")]
    public string Password { get; set; }

    [DataMember(Name = "nickname")]
    public string Nickname { get; set; }
}
