/*
 * Bindable channel entry for the UI. It holds server-supplied fields plus local flags for the
 * active, home and expanded states, and derives display strings from them.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace Cyvitec.Windows.Models;

public sealed class ChannelModel : INotifyPropertyChanged
{
    public int Id { get; set; }
    public string Code { get; set; }
    public string Name { get; set; }
    public bool IsRoot { get; set; }
    public string? ServerName { get; set; }
    public string? LogoUrl { get; set; }
    public string? Topic { get; set; }
    public string? ChannelKey { get; set; }
    public bool CanModerate { get; set; }
    public int UserCount { get; set; }
    /// <summary>
    /// IsActive and IsHome change only through SetIndicators, which raises the change notice.
    /// </summary>
    public bool IsActive { get; private set; }
    public bool IsHome { get; private set; }
    public ObservableCollection<string> ExpandedUsers { get; } = new();

    public bool ShowExpandedUsers { get; private set; }

    /// <summary>
    /// Both flags set gives "● AKTIF  ⌂ RUMAH", and neither flag gives an empty string.
    /// </summary>
    public string ChannelIndicators => (IsActive ? "● AKTIF  " : "") + (IsHome ? "⌂ RUMAH" : "");

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Raises a notice for ShowExpandedUsers only when the value changes. ExpandedUsers reports its
    /// own changes as an ObservableCollection.
    /// </summary>
    public void SetExpanded(bool expanded)
    {
        if (ShowExpandedUsers == expanded) return;
        ShowExpandedUsers = expanded;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShowExpandedUsers)));
    }

    /// <summary>
    /// Copies every server field except Id and the local flags, then raises one notice with an
    /// empty name. That tells bindings that all properties may have changed, which covers derived
    /// texts such as DisplayName.
    /// </summary>
    public void UpdateFrom(ChannelModel value)
    {
        Code = value.Code;
        Name = value.Name;
        LogoUrl = value.LogoUrl;
        IsRoot = value.IsRoot;
        ServerName = value.ServerName;
        Topic = value.Topic;
        ChannelKey = value.ChannelKey;
        CanModerate = value.CanModerate;
        UserCount = value.UserCount;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
    }

    public void SetIndicators(bool active, bool home)
    {
        if (IsActive == active && IsHome == home) return;
        IsActive = active;
        IsHome = home;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
    }

    public string TopicText => string.IsNullOrWhiteSpace(Topic) ? "Topik belum diisi" : Topic;

    public string DisplayTitle => IsRoot && !string.IsNullOrWhiteSpace(ServerName) ? ServerName : Name;

    public string DisplayName => Code + "  " + DisplayTitle;

    public string UserCountText => UserCount + " user";
}
