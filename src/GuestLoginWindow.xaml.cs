/*
 * Modal guest sign-in: the user types a nickname and the backend guest login runs with the token
 * given at construction. On success the returned AuthSession is kept in Session and the dialog
 * closes with a true result. Any failure leaves the window open and shows a message in ErrorText,
 * so the caller should read Session only after a true result.
 */
using Cyvitec.Windows.Models;
using Cyvitec.Windows.Services;
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Cyvitec.Windows
{
    public partial class GuestLoginWindow : Window
    {
        private readonly BackendApiClient _apiClient;
        private readonly CancellationToken _cancellationToken;

        public GuestLoginWindow(BackendApiClient apiClient, CancellationToken cancellationToken)
        {
            _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
            _cancellationToken = cancellationToken;
            InitializeComponent();
            // Focus is set on Loaded because the text box cannot take focus before the window is
            // shown.
            Loaded += (sender, args) => NicknameTextBox.Focus();
        }

        /// <summary>
        /// Assigned only when the login call returns, and before DialogResult is set, so it is
        /// ready once ShowDialog returns true.
        /// </summary>
        public AuthSession Session { get; private set; }

        private async void GuestButton_Click(object sender, RoutedEventArgs e)
        {
            var nickname = NicknameTextBox.Text.Trim();
            // Only a lower bound is checked after trimming: "a" is rejected and "ab" goes through.
            if (nickname.Length < 2)
            {
                ErrorText.Text = "Nama tamu harus terdiri dari 2–40 karakter.";
                return;
            }

            // Disabling the inputs first blocks a second request while this one is awaited.
            SetBusy(true);
            ErrorText.Text = string.Empty;
            try
            {
                Session = await _apiClient.GuestLoginAsync(nickname, _cancellationToken);
                DialogResult = true;
            }
            catch (BackendApiException error)
            {
                ErrorText.Text = error.Message;
            }
            catch (OperationCanceledException)
            {
                ErrorText.Text = "Masuk sebagai tamu dibatalkan.";
            }
            catch (Exception)
            {
                ErrorText.Text = "Tidak dapat menghubungi backend Cyvitec.";
            }
            finally
            {
                SetBusy(false);
            }
        }

        private void SetBusy(bool busy)
        {
            GuestButton.IsEnabled = !busy;
            NicknameTextBox.IsEnabled = !busy;
            GuestButton.Content = busy ? "MENGHUBUNGKAN..." : "MASUK";
        }

        private void NicknameTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            // The IsEnabled test keeps Enter from starting a second login while SetBusy has the
            // button disabled.
            if (e.Key == Key.Enter && GuestButton.IsEnabled)
            {
                GuestButton_Click(GuestButton, new RoutedEventArgs());
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }
    }
}
