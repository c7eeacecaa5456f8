/*
 * Builds the frameless WPF dialogs used for administration requests against one server and
 * channel, and the session object they share. ManagementSession holds the token, server, channel
 * and an IsCurrent check, and wraps each backend call with that check before and after the
 * request. ManagementDialog lays out a title bar, a scrolling form, a feedback line and a close
 * button, and offers helpers that append fields to the form. Subclasses wrap their work in Run,
 * which blocks overlapping actions and turns exceptions into feedback text. Closing the window
 * cancels the shared token, so a pending Send ends with a cancellation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Cyvitec.Windows.Models;
using Cyvitec.Windows.Services;

namespace Cyvitec.Windows
{
    /// <summary>
    /// Context for a dialog's requests; the IsCurrent delegate is supplied by the creator and
    /// decides whether the token, server and channel still apply.
    /// </summary>
    public sealed class ManagementSession
    {
        public string Token;
        public int ServerId;
        public ChannelModel Channel;
        public bool CanViewIdentity;
        /// <summary>
        /// Invoked before and after every Send, so it must be set before any request is made.
        /// </summary>
        public Func<bool> IsCurrent;
        public string Query => BackendApiClient.ChannelQuery(ServerId, Channel);

        /// <summary>
        /// Returns a new dictionary on each call so callers can add action-specific keys without
        /// affecting others; channel_key falls back to the channel name when ChannelKey is null.
        /// </summary>
        public Dictionary<string, object> Body()
        {
            return new Dictionary<string, object>
            {
                { "server_id", ServerId },
                { "channel_id", Channel.Id },
                { "channel_key", Channel.ChannelKey ?? Channel.Name }
            };
        }

        public async Task<ManagementData> Send(
            string path,
            HttpMethod method,
            Dictionary<string, object> body,
            CancellationToken cancellation)
        {
            // Checked before sending so no request goes out for a session, server or channel that
            // has already changed.
            if (!IsCurrent())
            {
                throw new InvalidOperationException("Sesi/server/CH berubah. Buka kembali jendela ini.");
            }
            // A new client per call, disposed when the using block exits, including when the
            // request throws.
            using (var api = new BackendApiClient())
            {
                var data = await api.ManagementRequestAsync(Token, path, method, body, cancellation);
                // A cancellation that arrives while the response is being read is raised here
                // rather than returning data to a closed dialog.
                cancellation.ThrowIfCancellationRequested();
                // The context can change during the await; throwing discards the response so the
                // caller never applies it to the wrong session.
                if (!IsCurrent())
                {
                    throw new InvalidOperationException("Sesi berubah. Muat ulang sebelum melakukan tindakan lain.");
                }
                return data;
            }
        }
    }

    public class ManagementDialog : Window
    {
        protected readonly ManagementSession Session;
        /// <summary>
        /// All helper methods append to this panel in call order, so fields appear top to bottom as
        /// they are created.
        /// </summary>
        protected readonly StackPanel Form = new StackPanel { Margin = new Thickness(18) };
        protected readonly TextBlock Feedback = new TextBlock
        {
            Foreground = Brushes.Gold,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(18, 6, 18, 8)
        };
        /// <summary>
        /// Cancelled by the Closed handler; every Send from this dialog passes its token.
        /// </summary>
        protected readonly CancellationTokenSource Cancellation = new CancellationTokenSource();
        /// <summary>
        /// Set on close; async continuations check it before touching the UI.
        /// </summary>
        protected bool ClosedWindow;
        /// <summary>
        /// Set only while Run executes an action, so a second click during a request does nothing.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Set by subclasses after a successful save, for the code that opened the dialog to read.
        /// </summary>
        public bool Changed { get; protected set; }

        public ManagementDialog(string title, ManagementSession session)
        {
            Session = session;
            Title = title;
            Width = 540;
            // Capped by the work area, e.g. a 600-pixel work area gives a height of 600 instead of
            // 660.
            Height = Math.Min(660, SystemParameters.WorkArea.Height);
            MinWidth = 340;
            MinHeight = 330;
            MaxHeight = SystemParameters.WorkArea.Height;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // No system frame; WindowChrome below provides dragging and resizing, with a 32-pixel
            // caption matching the first grid row.
            WindowStyle = WindowStyle.None;
            Background = new SolidColorBrush(Color.FromRgb(11, 20, 24));
            Foreground = Brushes.White;
            FontFamily = new FontFamily("Segoe UI");
            System.Windows.Shell.WindowChrome.SetWindowChrome(this,
                new System.Windows.Shell.WindowChrome
                {
                    CaptionHeight = 32,
                    ResizeBorderThickness = new Thickness(6),
                    GlassFrameThickness = new Thickness(0),
                    UseAeroCaptionButtons = false
                });
            var root = new Grid();
            // Rows: title bar, scrolling form taking the remaining space, feedback line, and the
            // bottom close button.
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(32) });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var topBar = new DockPanel { Background = new SolidColorBrush(Color.FromRgb(7, 12, 15)) };
            var close = new Button
            {
                Content = "×",
                Width = 36,
                Padding = new Thickness(0),
                Background = Brushes.Transparent,
                Foreground = Brushes.White,
                BorderThickness = new Thickness(0),
                ToolTip = "Tutup"
            };
            // Without this, the chrome's caption area would take the button's clicks for window
            // dragging.
            System.Windows.Shell.WindowChrome.SetIsHitTestVisibleInChrome(close, true);
            close.Click += (_, __) => Close();
            DockPanel.SetDock(close, Dock.Right);
            topBar.Children.Add(close);
            topBar.Children.Add(new TextBlock
            {
                Text = title,
                Margin = new Thickness(12, 0, 0, 0),
                Foreground = Brushes.Cyan,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            root.Children.Add(topBar);
            var scroll = new ScrollViewer
            {
                Content = Form,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            Grid.SetRow(scroll, 1);
            root.Children.Add(scroll);
            Grid.SetRow(Feedback, 2);
            root.Children.Add(Feedback);
            var closeButton = new Button { Content = "TUTUP", Margin = new Thickness(18, 0, 18, 14) };
            closeButton.Click += (_, __) => Close();
            Grid.SetRow(closeButton, 3);
            root.Children.Add(closeButton);
            Content = new Border { Child = root, BorderThickness = new Thickness(1), BorderBrush = Brushes.DarkCyan };
            // Marks the dialog closed and cancels the token, so an in-flight Send ends with
            // OperationCanceledException, which Run then handles quietly.
            Closed += (_, __) => { ClosedWindow = true; Cancellation.Cancel(); };
        }

        /// <summary>
        /// Runs one action at a time with the form disabled, showing a processing message and
        /// replacing it with the error text if the action throws.
        /// </summary>
        protected async Task Run(Func<Task> action)
        {
            if (_busy || ClosedWindow)
            {
                return;
            }
            _busy = true;
            Form.IsEnabled = false;
            Feedback.Text = "Memproses…";
            try
            {
                await action();
                // Clears the processing message only if the action did not write its own feedback
                // text.
                if (!ClosedWindow && Feedback.Text == "Memproses…")
                {
                    Feedback.Text = "";
                }
            }
            catch (OperationCanceledException)
            {
                // Covers both cancellation on close and request timeouts; nothing is written once
                // the window has closed.
                if (!ClosedWindow) Feedback.Text = "Permintaan dibatalkan atau melewati batas waktu.";
            }
            catch (Exception exception)
            {
                if (!ClosedWindow) Feedback.Text = exception.Message;
            }
            finally
            {
                _busy = false;
                // Leaves a closed window's form untouched; _busy is still reset.
                if (!ClosedWindow)
                {
                    Form.IsEnabled = true;
                }
            }
        }

        protected void Label(string text)
        {
            Form.Children.Add(new TextBlock
            {
                Text = text,
                Foreground = Brushes.Cyan,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 9, 0, 4)
            });
        }

        /// <summary>
        /// Adds a label and a text box; a null value shows as empty and max limits how much can be
        /// typed.
        /// </summary>
        protected TextBox TextField(string label, string value, int max = 240, bool multiline = false)
        {
            Label(label);
            var box = new TextBox
            {
                Text = value ?? "",
                MaxLength = max,
                Padding = new Thickness(7),
                Background = new SolidColorBrush(Color.FromRgb(18, 31, 36)),
                Foreground = Brushes.White,
                BorderBrush = Brushes.DarkCyan,
                AcceptsReturn = multiline,
                TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap,
                MinHeight = multiline ? 64 : 30
            };
            Form.Children.Add(box);
            return box;
        }

        protected CheckBox Check(string label, bool value)
        {
            var box = new CheckBox { Content = label, IsChecked = value, Foreground = Brushes.White, Margin = new Thickness(0, 7, 0, 5) };
            Form.Children.Add(box);
            return box;
        }

        /// <summary>
        /// Adds a header showing the value as a percentage above a whole-number slider. The start
        /// value is clamped, e.g. 150 with range 0–100 starts at 100 and shows "100%".
        /// </summary>
        protected Slider SliderField(string title, int value, int minimum, int maximum)
        {
            var header = new DockPanel { Margin = new Thickness(0, 11, 0, 2) };
            var number = new TextBlock { Foreground = Brushes.White, FontWeight = FontWeights.SemiBold };
            DockPanel.SetDock(number, Dock.Right);
            header.Children.Add(number);
            header.Children.Add(new TextBlock { Text = title, Foreground = Brushes.Cyan });
            Form.Children.Add(header);
            var slider = new Slider
            {
                Minimum = minimum,
                Maximum = maximum,
                TickFrequency = 1,
                IsSnapToTickEnabled = true,
                Value = Math.Max(minimum, Math.Min(maximum, value)),
                Margin = new Thickness(0, 0, 0, 6),
                ToolTip = title + " (" + minimum + "–" + maximum + ")"
            };
            number.Text = Math.Round(slider.Value) + "%";
            // Keeps the header number in step as the slider moves.
            slider.ValueChanged += (_, __) => number.Text = Math.Round(slider.Value) + "%";
            Form.Children.Add(slider);
            return slider;
        }

        protected ComboBox Choice(string label, string[] choices, string selected)
        {
            Label(label);
            var combo = new ComboBox { ItemsSource = choices, SelectedItem = selected, MinHeight = 30 };
            var style = new Style(typeof(ComboBoxItem));
            style.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.Black));
            style.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.White));
            combo.ItemContainerStyle = style;
            combo.Foreground = Brushes.Black;
            // A selected value not in the list leaves no selection, so the first choice is used;
            // e.g. an unknown role becomes "member".
            if (combo.SelectedIndex < 0) combo.SelectedIndex = 0;
            Form.Children.Add(combo);
            return combo;
        }

        protected void ActionButton(string label, Func<Task> action)
        {
            var button = new Button { Content = label, Margin = new Thickness(0, 12, 0, 0) };
            // Routed through Run, so clicks while another action is running are ignored.
            button.Click += async (_, __) => await Run(action);
            Form.Children.Add(button);
        }

        protected Task<ManagementData> Send(string path, HttpMethod method = null,
            Dictionary<string, object> body = null)
        {
            // Defaults to GET and always passes this dialog's cancellation token.
            return Session.Send(path, method ?? HttpMethod.Get, body, Cancellation.Token);
        }

        /// <summary>
        /// Parses invariant-culture integers within an inclusive range, e.g. "0" with min 1 or
        /// "abc" throws a message naming the field and the range.
        /// </summary>
        protected static int Integer(TextBox box, int min, int max, string label)
        {
            int value;
            if (!int.TryParse(box.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) || value < min || value > max)
                throw new InvalidOperationException(label + ": masukkan " + min + "–" + max + ".");
            return value;
        }

        protected static string Pick(ComboBox box)
        {
            // Returns an empty string when nothing is selected.
            return box.SelectedItem as string ?? "";
        }
    }
}
