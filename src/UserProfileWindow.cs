using System;
using System.IO;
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
/// User profile dialog built in code. The own profile can be edited, identity details appear only
/// to the user or an admin, and local audio controls apply to another live user.
/// </summary>
public sealed class UserProfileWindow : Window
{
    private readonly CancellationTokenSource _cancellation = new();
    private readonly TextBlock _feedback = Label("", 12, Brushes.Gold);

    public UserProfileWindow(UserModel user, AuthSession session, IVoiceClient voice, Action<string, int> likeChanged, Func<Window, Task<bool>> editUser)
    {
        Title = "Profil Pengguna";
        Width = 420;
        Height = 640;
        MinWidth = 320;
        MaxHeight = SystemParameters.WorkArea.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.CanResize;
        System.Windows.Shell.WindowChrome.SetWindowChrome(this, new System.Windows.Shell.WindowChrome { CaptionHeight = 32, ResizeBorderThickness = new Thickness(6), GlassFrameThickness = new Thickness(0), UseAeroCaptionButtons = false });
        Background = new SolidColorBrush(Color.FromRgb(18, 27, 31));
        Foreground = Brushes.White;
        var panel = new StackPanel { Margin = new Thickness(22) };
        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(32) });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        var title = new DockPanel { Background = new SolidColorBrush(Color.FromRgb(7, 12, 15)) };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        buttons.Children.Add(StageReactionWindow.CaptionButton("−", "Minimalkan", () => WindowState = WindowState.Minimized));
        buttons.Children.Add(StageReactionWindow.CaptionButton("×", "Tutup", Close));
        DockPanel.SetDock(buttons, Dock.Right); title.Children.Add(buttons);
        title.Children.Add(new TextBlock { Text = "Profil Pengguna", VerticalAlignment = VerticalAlignment.Center, Foreground = Brushes.LightCyan, FontSize = 12, Margin = new Thickness(10, 0, 0, 0) });
        root.Children.Add(title);
        var scroller = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetRow(scroller, 1); root.Children.Add(scroller);
        Content = root;
        Closed += (_, _) => _cancellation.Cancel();
        var own = !session.IsGuest && ProfileAccess.IsOwn(session, user, voice.MyUserId);
        var identity = ProfileAccess.CanSeeIdentity(session, user, voice.MyUserId);
        var avatar = new AvatarView { PhotoUrl = user.AvatarUrl, Initials = user.Initials, IsTalking = user.IsTalking, Width = 116, Height = 116, Margin = new Thickness(0, 4, 0, 12), HorizontalAlignment = HorizontalAlignment.Center };
        panel.Children.Add(avatar);
        var name = Add(panel, user.DisplayName, 23, Brushes.White);
        Add(panel, "@" + user.Username, 12, Brushes.LightGray);
        Add(panel, user.Badges, 12, Brushes.Cyan);
        Add(panel, user.VipInfo, 12, Brushes.Gold);
        var address = Add(panel, user.Address, 12, Brushes.LightGray);
        var status = Add(panel, user.IsBusy ? user.BusyDescription : user.Status, 13, Brushes.Gold);
        Add(panel, (user.PresenceText ?? "—") + " · " + user.LatencyText, 12, Brushes.LightGray);
        Add(panel, user.RestrictionText, 12, Brushes.OrangeRed);
        var likes = Add(panel, "♥  LIKE DITERIMA     " + user.LikeCount, 16, Brushes.Cyan);
        var device = Add(panel, "", 11, Brushes.LightGray);
        Func<Task> load = () => Run(async api =>
        {
            var profile = await api.GetProfileAsync(session.Token, user.Username, _cancellation.Token);
            name.Text = profile.DisplayName;
            address.Text = profile.AddressDisplay;
            if (!user.IsBusy) status.Text = profile.StatusMessage;
            likes.Text = "♥  LIKE DITERIMA     " + profile.LikeCount;
            likeChanged(user.Username, profile.LikeCount);
            if (!identity) return;
            var path = "profiles/by-teamtalk-username/" + Uri.EscapeDataString(user.Username) + "/device";
            var info = (await api.CommunityRequestAsync<DeviceResult>(session.Token, path, HttpMethod.Get, null, _cancellation.Token)).Device;
            device.Text = info == null ? "Perangkat belum tercatat."
                : "Perangkat: " + info.Platform + " · " + info.DeviceName + "\nVersi: " + info.VersionLabel + "\nIP terakhir: " + info.LastIp + "\nDiperbarui: " + info.UpdatedAt;
        });
        Loaded += async (_, _) => await load();
        if (own)
        {
            panel.Children.Add(Label("Display name", 12, Brushes.Cyan));
            var display = Box(user.DisplayName, 80);
            panel.Children.Add(display);
            panel.Children.Add(Label("Status", 12, Brushes.Cyan));
            var statusBox = Box(user.Status, 160);
            panel.Children.Add(statusBox);
            // Both actions update session.User, which MainWindow reads after the dialog closes.
            AddButton(panel, "SIMPAN PROFIL", () => Run(async api =>
            {
                var saved = await api.UpdateProfileAsync(session.Token, display.Text.Trim(), statusBox.Text.Trim(), _cancellation.Token);
                session.User.DisplayName = saved.DisplayName;
                session.User.StatusMessage = saved.StatusMessage;
                name.Text = saved.DisplayName;
                status.Text = saved.StatusMessage;
                _feedback.Text = "Profil tersimpan.";
            }));
            AddButton(panel, "GANTI AVATAR…", async () =>
            {
                var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Avatar PNG/JPEG|*.png;*.jpg;*.jpeg", CheckFileExists = true };
                if (dialog.ShowDialog(this) != true) return;
                await Run(async api =>
                {
                    var request = new AvatarRequest { ImageBase64 = Convert.ToBase64String(File.ReadAllBytes(dialog.FileName)) };
                    var result = await api.CommunityRequestAsync<AvatarResult>(session.Token, "me/avatar", HttpMethod.Post, request, _cancellation.Token);
                    session.User.AvatarUrl = result.AvatarUrl;
                    avatar.PhotoUrl = result.AvatarUrl;
                    _feedback.Text = "Avatar diperbarui.";
                });
            });
        }
        if (user.Id > 0 && !own)
        {
            var mute = new CheckBox { Content = "Bisukan untuk saya", IsChecked = user.LocalMuted, Foreground = Brushes.White, Margin = new Thickness(0, 12, 0, 4) };
            var volume = new Slider { Minimum = 0, Maximum = 100, Value = user.LocalVolume, ToolTip = "Volume lokal (0–100)" };
            // Both controls send the pair together, so a change to one keeps the other's value.
            mute.Click += (_, _) => voice.SetUserAudio(user, mute.IsChecked == true, (int)volume.Value);
            volume.ValueChanged += (_, _) => voice.SetUserAudio(user, mute.IsChecked == true, (int)volume.Value);
            panel.Children.Add(mute);
            panel.Children.Add(Label("Volume lokal", 12, Brushes.Cyan));
            panel.Children.Add(volume);
        }
        if (ProfileAccess.IsAdmin(session)) AddButton(panel, "EDIT USER", async () => { if (await editUser(this)) await load(); });
        panel.Children.Add(_feedback);
        AddButton(panel, "TUTUP", () => { Close(); return Task.CompletedTask; });
    }

    private async Task Run(Func<BackendApiClient, Task> action)
    {
        _feedback.Text = "";
        try { using (var api = new BackendApiClient()) await action(api); }
        catch (OperationCanceledException) { }
        catch (Exception ex) { _feedback.Text = ex.Message; }
    }

    private static TextBlock Add(Panel panel, string text, double size, Brush color)
    {
        var label = Label(text, size, color);
        panel.Children.Add(label);
        return label;
    }

    private static void AddButton(Panel panel, string text, Func<Task> action)
    {
        var button = new Button { Content = text, Margin = new Thickness(0, 8, 0, 0) };
        button.Click += async (_, _) => await action();
        panel.Children.Add(button);
    }

    private static TextBox Box(string text, int max) => new() { Text = text ?? "", MaxLength = max, Padding = new Thickness(6), Background = new SolidColorBrush(Color.FromRgb(18, 31, 36)), Foreground = Brushes.White, BorderBrush = Brushes.DarkCyan };

    private static TextBlock Label(string text, double size, Brush color) => new() { Text = text, FontSize = size, Foreground = color, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 3) };
}
