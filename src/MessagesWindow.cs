using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Cyvitec.Windows.Controls;
using Cyvitec.Windows.Models;
using Cyvitec.Windows.Services;
using Cyvitec.Windows.Voice;

namespace Cyvitec.Windows;

/// <summary>
/// Private messages built in code: the conversation list on the left, the open conversation on the
/// right. Incoming voice-client messages reload both.
/// </summary>
public sealed class MessagesWindow : Window
{
    private readonly AuthSession _session;
    private readonly IVoiceClient _voice;
    private readonly CancellationTokenSource _cancellation = new();
    private readonly ListBox _peers = new() { Background = Brushes.Transparent, Foreground = Brushes.White, BorderThickness = new Thickness(0) };
    private readonly StackPanel _messages = new() { Margin = new Thickness(8) };
    private readonly ScrollViewer _scroller = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    private readonly TextBlock _retention = Text("", 11, Brushes.Gray);
    private readonly TextBlock _title = Text("Pilih percakapan.", 15, Brushes.Cyan);
    private readonly TextBlock _feedback = Text("", 12, Brushes.Gold);
    private readonly TextBox _input = new() { MaxLength = 1000, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 48, Padding = new Thickness(6), Background = new SolidColorBrush(Color.FromRgb(18, 31, 36)), Foreground = Brushes.White, BorderBrush = Brushes.DarkCyan };
    private readonly Button _send = new() { Content = "KIRIM", Width = 90, Margin = new Thickness(8, 0, 0, 0), IsEnabled = false };
    private string _peerUsername;
    private string _peerName;
    private string _peerAvatar;

    public MessagesWindow(AuthSession session, IVoiceClient voice)
    {
        _session = session;
        _voice = voice;
        Title = "Pesan Pribadi";
        Width = 820;
        Height = 560;
        MinWidth = 520;
        MinHeight = 360;
        MaxHeight = System.Windows.SystemParameters.WorkArea.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.CanResize;
        System.Windows.Shell.WindowChrome.SetWindowChrome(this, new System.Windows.Shell.WindowChrome { CaptionHeight = 32, ResizeBorderThickness = new Thickness(6), GlassFrameThickness = new Thickness(0), UseAeroCaptionButtons = false });
        Background = new SolidColorBrush(Color.FromRgb(18, 27, 31));
        Foreground = Brushes.White;
        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(32) });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        var title = new DockPanel { Background = new SolidColorBrush(Color.FromRgb(7, 12, 15)) };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        buttons.Children.Add(StageReactionWindow.CaptionButton("−", "Minimalkan", () => WindowState = WindowState.Minimized));
        buttons.Children.Add(StageReactionWindow.CaptionButton("□", "Maksimalkan / pulihkan", () => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized));
        buttons.Children.Add(StageReactionWindow.CaptionButton("×", "Tutup", Close));
        DockPanel.SetDock(buttons, Dock.Right); title.Children.Add(buttons);
        title.Children.Add(new TextBlock { Text = "Pesan Pribadi", VerticalAlignment = VerticalAlignment.Center, Foreground = Brushes.LightCyan, FontSize = 12, Margin = new Thickness(10, 0, 0, 0) });
        root.Children.Add(title);
        var body = new Grid { Margin = new Thickness(12) };
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(240) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var list = new DockPanel { Margin = new Thickness(0, 0, 12, 0) };
        DockPanel.SetDock(_retention, Dock.Bottom); list.Children.Add(_retention);
        list.Children.Add(_peers);
        body.Children.Add(list);
        var chat = new DockPanel();
        DockPanel.SetDock(_title, Dock.Top); chat.Children.Add(_title);
        var compose = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
        DockPanel.SetDock(_send, Dock.Right); compose.Children.Add(_send);
        compose.Children.Add(_input);
        DockPanel.SetDock(compose, Dock.Bottom); chat.Children.Add(compose);
        DockPanel.SetDock(_feedback, Dock.Bottom); chat.Children.Add(_feedback);
        _scroller.Content = _messages;
        chat.Children.Add(_scroller);
        Grid.SetColumn(chat, 1); body.Children.Add(chat);
        Grid.SetRow(body, 1); root.Children.Add(body);
        Content = root;
        _peers.SelectionChanged += (_, _) => { if (_peers.SelectedItem is ListBoxItem { Tag: PmPeer peer }) Open(peer.Username, peer.DisplayName, peer.AvatarUrl); };
        _send.Click += async (_, _) => await SendAsync();
        _voice.MessageReceived += VoiceMessageReceived;
        Loaded += async (_, _) => await Run(Reload);
        // The handler goes with the window, and requests still out are cancelled.
        Closed += (_, _) => { _voice.MessageReceived -= VoiceMessageReceived; _cancellation.Cancel(); };
    }

    public void OpenPeer(UserModel user) => Open(user.Username, user.DisplayName, user.AvatarUrl);

    private async void Open(string username, string displayName, string avatarUrl)
    {
        _peerUsername = username;
        _peerName = string.IsNullOrEmpty(displayName) ? username : displayName;
        _peerAvatar = avatarUrl;
        _title.Text = _peerName + "  @" + username;
        _send.IsEnabled = true;
        await Run(LoadHistoryAsync);
    }

    // The voice client raises this from its dispatcher timer, so it already runs on the UI thread.
    private async void VoiceMessageReceived(object sender, EventArgs e) => await Run(Reload);

    private async Task Reload(BackendApiClient api)
    {
        var inbox = await api.CommunityRequestAsync<PmInbox>(_session.Token, "pm/conversations", HttpMethod.Get, null, _cancellation.Token);
        _retention.Text = inbox.RetentionDays > 0 ? "Pesan disimpan " + inbox.RetentionDays + " hari." : "";
        _peers.Items.Clear();
        foreach (var peer in inbox.Conversations ?? new PmPeer[0])
        {
            var row = new DockPanel { Margin = new Thickness(2, 4, 2, 4) };
            var avatar = new AvatarView { PhotoUrl = peer.AvatarUrl, Initials = peer.Initials, Width = 36, Height = 36, Margin = new Thickness(0, 0, 8, 0) };
            DockPanel.SetDock(avatar, Dock.Left); row.Children.Add(avatar);
            var texts = new StackPanel();
            texts.Children.Add(new TextBlock { Text = peer.Label, Foreground = Brushes.White, FontWeight = FontWeights.SemiBold });
            texts.Children.Add(new TextBlock { Text = peer.LastMessage, Foreground = Brushes.Gray, FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis });
            row.Children.Add(texts);
            _peers.Items.Add(new ListBoxItem { Content = row, Tag = peer });
        }
        if (_peerUsername != null) await LoadHistoryAsync(api);
    }

    private async Task LoadHistoryAsync(BackendApiClient api)
    {
        var username = _peerUsername;
        var history = await api.CommunityRequestAsync<PmHistory>(_session.Token, "pm/conversations/" + Uri.EscapeDataString(username), HttpMethod.Get, null, _cancellation.Token);
        // Another conversation may have been opened while this one loaded.
        if (username != _peerUsername) return;
        _messages.Children.Clear();
        foreach (var message in history.Messages ?? new PmMessage[0])
        {
            message.SenderName = message.Outgoing ? _session.User?.DisplayName : _peerName;
            message.SenderAvatarUrl = message.Outgoing ? _session.User?.AvatarUrl : _peerAvatar;
            var row = new DockPanel { Margin = new Thickness(0, 4, 0, 8) };
            var avatar = new AvatarView { PhotoUrl = message.SenderAvatarUrl, Initials = message.SenderInitials, Width = 34, Height = 34, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Top };
            DockPanel.SetDock(avatar, Dock.Left); row.Children.Add(avatar);
            var texts = new StackPanel();
            texts.Children.Add(Text(message.Header, 11, message.Outgoing ? Brushes.Cyan : Brushes.LightGreen));
            texts.Children.Add(Text(message.Body, 13, Brushes.White));
            texts.Children.Add(Text(message.TimeLabel + "  " + message.DeliveryChecks, 10, Brushes.Gray));
            row.Children.Add(texts);
            _messages.Children.Add(row);
        }
        _scroller.ScrollToEnd();
    }

    private async Task SendAsync()
    {
        var text = _input.Text.Trim();
        if (text.Length == 0) { _feedback.Text = "Pesan kosong tidak dikirim."; return; }
        var username = _peerUsername;
        await Run(async api =>
        {
            await api.CommunityRequestAsync<ApiResult>(_session.Token, "pm/send", HttpMethod.Post, new PmSendRequest { MessageId = Guid.NewGuid().ToString(), Username = username, Body = text }, _cancellation.Token);
            _input.Clear();
            // The direct message only nudges the recipient's client to refresh; the backend holds
            // the message itself.
            _voice.SendPrivateMessage(username, text);
            await Reload(api);
        });
    }

    private async Task Run(Func<BackendApiClient, Task> action)
    {
        _feedback.Text = "";
        try { using (var api = new BackendApiClient()) await action(api); }
        catch (OperationCanceledException) { }
        catch (Exception ex) { _feedback.Text = ex.Message; }
    }

    private static TextBlock Text(string text, double size, Brush color) => new() { Text = text, FontSize = size, Foreground = color, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 2) };
}
