/*
 * Builds a borderless dialog with two tabs of reaction buttons. The tabs split indices 1 to 40
 * into a general group and a VIP group using StageProtocol.IsVip. Icons and tooltips come from
 * StageActions, indexed by the same number. Clicking a button passes its index to the send
 * delegate. On success the dialog closes; on failure it stays open and shows the message.
 * CaptionButton is also used by SpeakerCardWindow for its title bar, and CreateTabStyle supplies
 * the tab look.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Cyvitec.Windows.Models;

namespace Cyvitec.Windows;

public sealed class StageReactionWindow : Window
{
    /// <summary>
    /// vip enables the VIP tab's buttons. send receives the chosen index and returns the text to
    /// show.
    /// </summary>
    public StageReactionWindow(bool vip, Func<int, Task<string>> send)
    {
        Title = "Aksi Panggung"; Width = 460; Height = 470; MinWidth = 350;
        MaxHeight = SystemParameters.WorkArea.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.CanResize;
        // Same chrome setup as the speaker card: a 32-pixel drag area over the first grid row and
        // a 6-pixel resize border.
        System.Windows.Shell.WindowChrome.SetWindowChrome(this, new System.Windows.Shell.WindowChrome { CaptionHeight = 32, ResizeBorderThickness = new Thickness(6), GlassFrameThickness = new Thickness(0), UseAeroCaptionButtons = false });
        Background = new SolidColorBrush(Color.FromRgb(18, 27, 31)); Foreground = Brushes.White;
        var panel = new StackPanel { Margin = new Thickness(18) };
        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(32) });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        var title = new DockPanel { Background = new SolidColorBrush(Color.FromRgb(7, 12, 15)) };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        buttons.Children.Add(CaptionButton("−", "Minimalkan", () => WindowState = WindowState.Minimized));
        buttons.Children.Add(CaptionButton("□", "Maksimalkan / pulihkan", () => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized));
        buttons.Children.Add(CaptionButton("×", "Tutup", Close));
        DockPanel.SetDock(buttons, Dock.Right); title.Children.Add(buttons);
        title.Children.Add(new TextBlock { Text = "Aksi Panggung", VerticalAlignment = VerticalAlignment.Center, Foreground = Brushes.LightCyan, FontSize = 12, Margin = new Thickness(10, 0, 0, 0) });
        root.Children.Add(title);
        var scroller = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetRow(scroller, 1); root.Children.Add(scroller);
        Content = root;
        panel.Children.Add(new TextBlock { Text = "AKSI PANGGUNG", FontSize = 16, Foreground = Brushes.Cyan, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 18) });
        var tabs = new TabControl { Background = Brushes.Transparent, BorderThickness = new Thickness(0) };
        // The style is keyed by the TabItem type in the control's resources, so it applies to both
        // tabs without being set on each one.
        tabs.Resources.Add(typeof(TabItem), CreateTabStyle());
        var feedback = new TextBlock { Foreground = Brushes.Gold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 8) };
        // On each pass, only the indices whose VIP flag matches the page's VipGroup are kept.
        foreach (var page in new[] { new { Name = "UMUM", VipGroup = false }, new { Name = "VIP ★", VipGroup = true } })
        {
            // The fixed 5-by-4 grid holds 20 buttons, so each group is laid out for at most half
            // of the 40 indices.
            var grid = new UniformGrid { Columns = 5, Rows = 4, Margin = new Thickness(0, 8, 0, 0) };
            var tab = new TabItem { Header = page.Name, Content = grid, Background = new SolidColorBrush(Color.FromRgb(30, 53, 60)), Foreground = Brushes.DarkCyan, Padding = new Thickness(22, 8, 22, 8) };
            tabs.Items.Add(tab);
            // The loop starts at 1 and includes 40, so the Icons and Names arrays must have at
            // least 41 entries.
            for (var index = 1; index <= 40; index++)
            {
                if (StageProtocol.IsVip(index) != page.VipGroup) continue;
                // A for-loop variable is shared across iterations. Without this copy, every
                // handler would read the final value 41 instead of its own index.
                var chosen = index;
                // A VIP button stays disabled unless vip is true, and its tooltip adds a note
                // saying active VIP is required.
                var button = new Button { Content = StageActions.Icons[index], FontFamily = new FontFamily("Segoe UI Emoji"), FontSize = 26, Height = 55, Margin = new Thickness(3), Padding = new Thickness(0), ToolTip = StageActions.Names[index] + (page.VipGroup && !vip ? " · Memerlukan VIP aktif" : ""), IsEnabled = !page.VipGroup || vip };
                // The whole tab control is disabled while one action is sending. On success the
                // returned text is set just before Close, and the finally block runs even after
                // the window has closed.
                button.Click += async (_, _) => { tabs.IsEnabled = false; try { feedback.Text = await send(chosen); Close(); } catch (OperationCanceledException) { feedback.Text = "Konteks CH berubah."; } catch (Exception ex) { feedback.Text = ex.Message; } finally { tabs.IsEnabled = true; } };
                // Without this, a disabled VIP button would never show the tooltip that explains
                // why it is disabled.
                ToolTipService.SetShowOnDisabled(button, true);
                grid.Children.Add(button);
            }
        }
        panel.Children.Add(tabs);
        panel.Children.Add(feedback);
        var close = new Button { Content = "TUTUP", HorizontalAlignment = HorizontalAlignment.Right, Width = 90 };
        close.Click += (_, _) => Close(); panel.Children.Add(close);
    }

    /// <summary>
    /// Creates a flat 32-by-26 caption button that runs the given action. It is internal because
    /// SpeakerCardWindow uses it too.
    /// </summary>
    internal static Button CaptionButton(string label, string hint, Action action)
    {
        var button = new Button
        {
            Content = label, Width = 32, Height = 26, Margin = new Thickness(0, 3, 2, 3), Padding = new Thickness(0),
            Foreground = Brushes.White, Background = Brushes.Transparent, BorderThickness = new Thickness(0), FontSize = 15,
            ToolTip = hint
        };
        // Inside the WindowChrome caption area, clicks would otherwise be taken as window drags
        // and never reach the button.
        System.Windows.Shell.WindowChrome.SetIsHitTestVisibleInChrome(button, true);
        button.Click += (_, _) => action();
        return button;
    }
    /// <summary>
    /// Replaces the TabItem template with a Border named TabSurface that contains the header. A
    /// trigger on IsSelected switches that border to a lighter background and a gold underline.
    /// </summary>
    private static Style CreateTabStyle()
    {
        var style = new Style(typeof(TabItem));
        var surface = new FrameworkElementFactory(typeof(Border)); surface.Name = "TabSurface";
        surface.SetValue(Border.BackgroundProperty, new SolidColorBrush(Color.FromRgb(18, 27, 31)));
        surface.SetValue(Border.BorderBrushProperty, Brushes.DarkCyan);
        surface.SetValue(Border.BorderThicknessProperty, new Thickness(0, 0, 0, 2));
        surface.SetValue(Border.PaddingProperty, new Thickness(22, 8, 22, 8));
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        // ContentSource "Header" makes the presenter show the TabItem's Header value.
        content.SetValue(ContentPresenter.ContentSourceProperty, "Header");
        content.SetValue(System.Windows.Documents.TextElement.ForegroundProperty, Brushes.Cyan);
        surface.AppendChild(content);
        var template = new ControlTemplate(typeof(TabItem)) { VisualTree = surface };
        var trigger = new Trigger { Property = TabItem.IsSelectedProperty, Value = true };
        // The TargetName "TabSurface" must match the border's Name above, or the template cannot
        // resolve the setter's target.
        trigger.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(Color.FromRgb(31, 66, 74)), "TabSurface"));
        trigger.Setters.Add(new Setter(Border.BorderBrushProperty, Brushes.Gold, "TabSurface"));
        template.Triggers.Add(trigger);
        style.Setters.Add(new Setter(TabItem.TemplateProperty, template));
        return style;
    }
}
