/*
 * Shows an account profile in a modal dialog and reports the user's choice to the caller through
 * DialogResult and two flags. The constructor binds the profile as the DataContext, fills in the
 * initials badge and defers avatar loading until the window is Loaded. Edit and confirmed logout
 * each set their flag and close the dialog with true, and the close button returns false. The
 * caller should check the flags only after ShowDialog returns true.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Cyvitec.Windows.Models;

namespace Cyvitec.Windows
{
    public partial class AccountProfileWindow : Window
    {
        /// <summary>
        /// Used later by avatar loading and the logout prompt. The constructor guarantees it is not
        /// null.
        /// </summary>
        private readonly AccountProfile _profile;

        public AccountProfileWindow(AccountProfile profile)
        {
            if (profile == null)
            {
                throw new ArgumentNullException(nameof(profile));
            }

            // Must run before any named element such as ProfileInitials is touched, because those
            // elements are created here.
            InitializeComponent();
            _profile = profile;
            DataContext = profile;
            ProfileInitials.Text = BuildInitials(profile.DisplayName);
            // The avatar fetch waits until the window is shown, so construction does not start a
            // download.
            Loaded += AccountProfileWindow_Loaded;
        }

        /// <summary>
        /// Setting DialogResult closes a window shown with ShowDialog, so at most one of these
        /// flags is set per showing.
        /// </summary>
        public bool LogoutRequested { get; private set; }
        public bool EditRequested { get; private set; }

        private void EditButton_Click(object sender, RoutedEventArgs e)
        {
            EditRequested = true;
            DialogResult = true;
        }

        private void AccountProfileWindow_Loaded(object sender, RoutedEventArgs e)
        {
            LoadAvatar();
        }

        private void LoadAvatar()
        {
            // Only absolute https URLs are fetched. A blank, relative or http URL shows the
            // no-avatar text and leaves the ellipse as the XAML set it.
            if (string.IsNullOrWhiteSpace(_profile.AvatarUrl) ||
                !Uri.TryCreate(_profile.AvatarUrl, UriKind.Absolute, out Uri avatarUri) ||
                avatarUri.Scheme != Uri.UriSchemeHttps)
            {
                AvatarStatusText.Text = "Belum menggunakan avatar";
                return;
            }

            try
            {
                var source = new BitmapImage();
                source.BeginInit();
                source.UriSource = avatarUri;
                // IgnoreImageCache fetches the image again rather than reusing a cached copy of
                // the same URI.
                source.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                source.CacheOption = BitmapCacheOption.Default;
                source.EndInit();
                // The handlers are attached after EndInit, so a download that is already finished
                // raises no event. The IsDownloading check below covers that case.
                source.DownloadCompleted += delegate
                {
                    AvatarEllipse.Opacity = 1;
                    AvatarStatusText.Text = "Avatar akun aktif";
                };
                source.DownloadFailed += delegate
                {
                    AvatarEllipse.Opacity = 0;
                    AvatarStatusText.Text = "Avatar gagal dimuat";
                };

                AvatarBrush.ImageSource = source;
                // If nothing is downloading, no DownloadCompleted will follow, so the active state
                // is shown directly.
                if (!source.IsDownloading)
                {
                    AvatarEllipse.Opacity = 1;
                    AvatarStatusText.Text = "Avatar akun aktif";
                }
            }
            catch (Exception)
            {
                AvatarEllipse.Opacity = 0;
                AvatarStatusText.Text = "Avatar gagal dimuat";
            }
        }

        /// <summary>
        /// Takes the first letters of the first and last words, uppercased. "budi adi santoso"
        /// gives "BS", "ani" gives "A", and a blank name gives "?".
        /// </summary>
        private static string BuildInitials(string displayName)
        {
            if (string.IsNullOrWhiteSpace(displayName))
            {
                return "?";
            }

            var parts = displayName.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 1)
            {
                return parts[0].Substring(0, 1).ToUpperInvariant();
            }

            return (parts[0].Substring(0, 1) + parts[parts.Length - 1].Substring(0, 1)).ToUpperInvariant();
        }

        private void LogoutButton_Click(object sender, RoutedEventArgs e)
        {
            // Any answer other than Yes leaves the dialog open and both flags unchanged.
            var result = MessageBox.Show(
                "Keluar dari akun " + _profile.DisplayName + "?",
                "Cyvitec",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result != MessageBoxResult.Yes)
            {
                return;
            }

            LogoutRequested = true;
            DialogResult = true;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        /// <summary>
        /// Lets the borderless window be dragged by its title bar.
        /// </summary>
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                DragMove();
            }
        }
    }
}
