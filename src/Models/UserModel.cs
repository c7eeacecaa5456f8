/*
 * Bindable user row that combines profile, role, block, busy and presence fields with derived
 * badge and status strings, plus a sorter for roster display. Plain properties raise no notice, so
 * UpdateFrom refreshes all bindings, while LikeCount and IsTalking notify on their own.
 * UserRosterOrder sorts users, then during join holds keeps the shown order and puts held users
 * last.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Cyvitec.Windows.Models;

public sealed class UserModel : INotifyPropertyChanged
{
    private int _likeCount;
    private bool _isTalking;
    public int Id { get; set; }
    public string PublicId { get; set; }
    public string Username { get; set; }
    public string DisplayName { get; set; }
    public string Initials { get; set; }
    public string? AvatarUrl { get; set; }
    public string Address { get; set; }
    public string Status { get; set; }
    public string Role { get; set; }
    public bool IsBusy { get; set; }
    public bool IsSelf { get; set; }
    public bool IsCitizen { get; set; }
    public bool IsHost { get; set; }
    public bool IsGlobalAdmin { get; set; }
    public bool VipActive { get; set; }
    public string? VipExpiresAt { get; set; }
    public bool TxBlocked { get; set; }
    public bool RxBlocked { get; set; }
    public int LocalVolume { get; set; } = 100;
    public bool AutoTxBlocked { get; set; }
    public bool AutoRxBlocked { get; set; }
    public string? BusyReason { get; set; }
    public string BusyDescription => "Sibuk" + (string.IsNullOrWhiteSpace(BusyReason) ? "" : " · " + BusyReason);
    /// <summary>
    /// Negative input clamps to 0, so setting -3 stores 0. Every set raises a notice, even when the
    /// value is unchanged.
    /// </summary>
    public int LikeCount { get => _likeCount; set { _likeCount = Math.Max(0, value); OnPropertyChanged(); } }
    public bool HasHomeBadge => IsCitizen || Role == "MODERATOR CH";

    /// <summary>
    /// Joins only the flags that are set, one per line. TxBlocked plus IsBusy with BusyReason
    /// "Rapat" gives "TX DIBLOKIR" then "SIBUK · Rapat", and no flags gives an empty string.
    /// </summary>
    public string StateIndicators => string.Join("\n", new[]
    {
        TxBlocked ? "TX DIBLOKIR" : null,
        RxBlocked ? "RX DIBLOKIR" : null,
        AutoTxBlocked ? "AUTO TX BLOKIR" : null,
        AutoRxBlocked ? "AUTO RX BLOKIR" : null,
        IsBusy ? "SIBUK" + (string.IsNullOrWhiteSpace(BusyReason) ? "" : " · " + BusyReason) : null
    }.Where(value => value != null));

    /// <summary>
    /// Reads the busy reason from a status that starts with the marker, e.g. "[CYVITEC_BUSY]
    /// Rapat" gives "Rapat". Returns an empty string when the marker is absent or the status is
    /// null. The match is case-sensitive.
    /// </summary>
    public static string DecodeBusyReason(string? status)
    {
        const string prefix = "[CYVITEC_BUSY]";
        var value = (status ?? string.Empty).Trim();
        return value.StartsWith(prefix, StringComparison.Ordinal) ? value.Substring(prefix.Length).Trim() : string.Empty;
    }

    public bool LocalMuted { get; set; }
    public bool IsInPrivate { get; set; }
    public bool IsOutsideAudioRoom { get; set; }
    public double RowOpacity => IsBusy || IsOutsideAudioRoom ? .65 : 1;
    /// <summary>
    /// Hides the role only when it equals ADMIN, ignoring case. Any other role, including null,
    /// passes through unchanged.
    /// </summary>
    public string DisplayRole => string.Equals(Role, "ADMIN", StringComparison.OrdinalIgnoreCase) ? string.Empty : Role;
    public string InlineRoleBadge => (Role ?? string.Empty).Trim().ToUpperInvariant() switch { "MODERATOR CH" => "MOD", "OPERATOR TETAP" => "CH-OP", "OPERATOR" or "OPERATOR SEMENTARA" => "OP", "OPERATOR GLOBAL" => "G-OP", _ => string.Empty };
    /// <summary>
    /// When the role has an inline badge, the list omits the role and keeps only HOST, VIP and
    /// PRIVATE. For example, Role "operator tetap" with IsHost and VipActive gives "HOST · VIP".
    /// Otherwise the list uses the full Badges text.
    /// </summary>
    public string ListBadges => !string.IsNullOrEmpty(InlineRoleBadge) ? string.Join(" · ", new[] { IsHost ? "HOST" : null, VipActive ? "VIP" : null, IsInPrivate ? "PRIVATE" : null }.Where(value => !string.IsNullOrEmpty(value))) : Badges;
    public string Badges => string.Join(" · ", new[]
    {
        DisplayRole,
        IsHost ? "HOST" : null,
        VipActive ? "VIP" : null,
        IsInPrivate ? "PRIVATE" : null
    }.Where(value => !string.IsNullOrEmpty(value)));

    public string RestrictionText => (TxBlocked ? "TX DIBLOKIR " : "") + (RxBlocked ? "RX DIBLOKIR" : "");
    public string VipInfo => VipActive ? "VIP" + (string.IsNullOrEmpty(VipExpiresAt) ? "" : " hingga " + VipExpiresAt) : "";

    /// <summary>
    /// Copies every field except Id. _isTalking is written directly, so no separate IsTalking
    /// notice fires, while LikeCount's setter still raises one. The final empty-name notice
    /// refreshes all bindings, including derived texts.
    /// </summary>
    public void UpdateFrom(UserModel value)
    {
        PublicId = value.PublicId;
        Username = value.Username;
        DisplayName = value.DisplayName;
        Initials = value.Initials;
        AvatarUrl = value.AvatarUrl;
        Address = value.Address;
        Status = value.Status;
        Role = value.Role;
        PresenceText = value.PresenceText;
        IsOnlineHere = value.IsOnlineHere;
        Latency = value.Latency;
        IsBusy = value.IsBusy;
        IsSelf = value.IsSelf;
        IsCitizen = value.IsCitizen;
        IsHost = value.IsHost;
        IsGlobalAdmin = value.IsGlobalAdmin;
        VipActive = value.VipActive;
        VipExpiresAt = value.VipExpiresAt;
        TxBlocked = value.TxBlocked;
        RxBlocked = value.RxBlocked;
        _isTalking = value.IsTalking;
        AutoTxBlocked = value.AutoTxBlocked;
        AutoRxBlocked = value.AutoRxBlocked;
        BusyReason = value.BusyReason;
        LikeCount = value.LikeCount;
        IsInPrivate = value.IsInPrivate;
        IsOutsideAudioRoom = value.IsOutsideAudioRoom;
        LocalMuted = value.LocalMuted;
        LocalVolume = value.LocalVolume;
        OnPropertyChanged(string.Empty);
    }

    public string? PresenceText { get; set; }
    public bool IsOnlineHere { get; set; }
    public bool IsTalking { get => _isTalking; set { if (_isTalking == value) return; _isTalking = value; OnPropertyChanged(); } }
    public int Latency { get; set; } = -1;
    /// <summary>
    /// Any negative Latency, such as the default -1, shows "— ms", while 0 shows "0 ms".
    /// </summary>
    public string LatencyText => Latency >= 0 ? Latency + " ms" : "— ms";

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}

public static class UserRosterOrder
{
    public static List<UserModel> Order(IEnumerable<UserModel> users, IEnumerable<int> displayedIds, IDictionary<int, DateTime> joinHolds, DateTime now, bool moveTalkingToTop, IDictionary<string, int> presenceRanks)
    {
        // Sort keys in order: talking users inside the audio room first when moveTalkingToTop is
        // set, then hosts, then RoleRank, then presence rank, then Id, then username ignoring
        // case.
        var ordered = users.OrderBy(user => moveTalkingToTop && user.IsTalking && !user.IsOutsideAudioRoom ? 0 : 1).ThenBy(user => user.IsHost ? 0 : 1).ThenBy(RoleRank).ThenBy(user => PresenceRank(user, presenceRanks)).ThenBy(user => user.Id).ThenBy(user => user.Username, StringComparer.OrdinalIgnoreCase).ToList();
        // Selects users whose hold time is still after now, with the earliest hold first.
        var held = ordered.Where(user => joinHolds.ContainsKey(user.Id) && joinHolds[user.Id] > now).OrderBy(user => joinHolds[user.Id]).ThenBy(user => user.Id).ToList();
        var displayed = displayedIds.ToList();
        // Without held users or a current display order, the plain sort is the result.
        if (held.Count == 0 || displayed.Count == 0) return ordered;
        var heldIds = new HashSet<int>(held.Select(user => user.Id));
        // Users must have distinct Ids on this path, because ToDictionary throws on a duplicate
        // key.
        var remaining = ordered.Where(user => !heldIds.Contains(user.Id)).ToDictionary(user => user.Id);
        var result = new List<UserModel>();
        // Keeps existing rows in their shown order, skipping ids that are held or no longer
        // present. Example: sorted A(1), B(2), C(3) with C held and displayed [2, 1] gives B, A,
        // then C.
        foreach (var id in displayed) if (remaining.TryGetValue(id, out var user)) { result.Add(user); remaining.Remove(id); }
        result.AddRange(ordered.Where(user => remaining.ContainsKey(user.Id)));
        result.AddRange(held);
        return result;
    }

    private static int RoleRank(UserModel user)
    {
        var role = (user.Role ?? string.Empty).Trim().ToUpperInvariant();
        // Global admins and ADMIN share rank 3 with unlisted roles, so they sort after moderators
        // and operators. OPERATOR and OPERATOR GLOBAL also fall to 3.
        if (user.IsGlobalAdmin || role == "ADMIN") return 3;
        return role switch
        {
            "MODERATOR CH" => 0,
            "OPERATOR TETAP" => 1,
            "OPERATOR SEMENTARA" => 2,
            _ => 3
        };
    }

    /// <summary>
    /// Looks up the trimmed username using the dictionary's own comparer. Blank names, and names
    /// not found, get int.MaxValue and sort after all ranked users.
    /// </summary>
    private static int PresenceRank(UserModel user, IDictionary<string, int> ranks)
        => !string.IsNullOrWhiteSpace(user.Username) && ranks.TryGetValue(user.Username.Trim(), out var rank) ? rank : int.MaxValue;
}
