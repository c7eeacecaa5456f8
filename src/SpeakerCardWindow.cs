/*
 * Builds a borderless, resizable card for one user entirely in code. The window's DataContext is
 * the user, and its name, status and like-count text are bound to it. The title bar borrows
 * StageReactionWindow.CaptionButton for minimize, maximize and close. Sending a like runs the
 * sendLike delegate supplied by the caller and shows its returned text. "Full profile" closes the
 * card and then runs openProfile.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Cyvitec.Windows.Controls;
using Cyvitec.Windows.Models;

namespace Cyvitec.Windows;

public sealed class SpeakerCardWindow : Window
{
    /// <summary>
    /// own marks the viewer's own card, which hides the like button. sendLike returns the text to
    /// display. openProfile is called after the card closes.
    /// </summary>
    public SpeakerCardWindow(UserModel user, bool own, Func<Task<string>> sendLike, Action openProfile)
    {
        Title = "Active Speaker";
        Width = 385;
        Height = 510;
        MinWidth = 310;
        // The height is capped at the work area, and the panel scrolls inside it.
        MaxHeight = SystemParameters.WorkArea.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.CanResize;
        // CaptionHeight 32 matches the first grid row, so the custom title bar drags the window.
        // The 6-pixel resize border keeps the window resizable without a standard frame.
        System.Windows.Shell.WindowChrome.SetWindowChrome(this, new System.Windows.Shell.WindowChrome { CaptionHeight = 32, ResizeBorderThickness = new Thickness(6), GlassFrameThickness = new Thickness(0), UseAeroCaptionButtons = false });
        Background = new SolidColorBrush(Color.FromRgb(18, 27, 31));
        Foreground = Brushes.White;
        // These bindings refresh only if UserModel raises property change notifications.
        DataContext = user;
        var panel = new StackPanel { Margin = new Thickness(22) };
        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(32) });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        var title = new DockPanel { Background = new SolidColorBrush(Color.FromRgb(7, 12, 15)) };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        buttons.Children.Add(StageReactionWindow.CaptionButton("−", "Minimalkan", () => WindowState = WindowState.Minimized));
        buttons.Children.Add(StageReactionWindow.CaptionButton("□", "Maksimalkan / pulihkan", () => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized));
        buttons.Children.Add(StageReactionWindow.CaptionButton("×", "Tutup", Close));
        DockPanel.SetDock(buttons, Dock.Right); title.Children.Add(buttons);
        title.Children.Add(new TextBlock { Text = "Active Speaker", VerticalAlignment = VerticalAlignment.Center, Foreground = Brushes.LightCyan, FontSize = 12, Margin = new Thickness(10, 0, 0, 0) });
        root.Children.Add(title);
        var scroller = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetRow(scroller, 1); root.Children.Add(scroller);
        Content = root;
        panel.Children.Add(Label("ACTIVE SPEAKER", 13, Brushes.Cyan));
        // The avatar gets fixed copies of the photo URL, initials and talking state, with no
        // binding, so later changes to the user do not show here.
        panel.Children.Add(new AvatarView { PhotoUrl = user.AvatarUrl, Initials = user.Initials, IsTalking = user.IsTalking, Width = 116, Height = 116, Margin = new Thickness(0, 16, 0, 12), HorizontalAlignment = HorizontalAlignment.Center });
        var name = Label("", 23, Brushes.White);
        name.SetBinding(TextBlock.TextProperty, "DisplayName");
        panel.Children.Add(name);
        var status = Label("", 13, Brushes.Gold);
        status.SetBinding(TextBlock.TextProperty, "Status");
        panel.Children.Add(status);
        var likes = Label("", 16, Brushes.Cyan);
        // For example, a LikeCount of 7 shows as "♥  LIKE DITERIMA     7".
        likes.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("LikeCount") { StringFormat = "♥  LIKE DITERIMA     {0}" });
        likes.Margin = new Thickness(0, 20, 0, 12);
        panel.Children.Add(likes);
        var feedback = Label(own ? "Ini profil Anda." : "", 11, Brushes.Gold);
        var send = new Button { Content = "♥  KIRIM LIKE", Height = 48, IsEnabled = !own, Margin = new Thickness(0, 6, 0, 6) };
        send.Click += async (_, _) =>
        {
            // The button is disabled during the request, so a double click cannot send two likes.
            send.IsEnabled = false;
            // The card stays open on success, so the returned message is shown like an error.
            try { feedback.Text = await sendLike(); }
            catch (OperationCanceledException) { feedback.Text = "Konteks CH berubah."; }
            catch (Exception ex) { feedback.Text = ex.Message; }
            finally { send.IsEnabled = !own; }
        };
        // On the user's own card the like button is not added at all, and feedback shows the
        // preset own-profile note.
        if (!own) panel.Children.Add(send);
        panel.Children.Add(feedback);
        var detail = new Button { Content = "PROFIL LENGKAP", Margin = new Thickness(0, 8, 0, 0) };
        // The card closes first, so it is gone before the profile view opens.
        detail.Click += (_, _) => { Close(); openProfile(); }; panel.Children.Add(detail);
        var close = new Button { Content = "TUTUP", Margin = new Thickness(0, 8, 0, 0) };
        close.Click += (_, _) => Close(); panel.Children.Add(close);
    }
    /// <summary>
    /// Builds centered, wrapping text with small vertical margins, used for every line of the card.
    /// </summary>
    private static TextBlock Label(string text, double size, Brush color) => new() { Text = text, FontSize = size, Foreground = color, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 3) };
}
