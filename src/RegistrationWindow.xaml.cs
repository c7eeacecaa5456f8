/*
 * Registration dialog with two modes: plain sign-up with email and password, or, when a Google
 * LoginResponse is passed, completion of a Google profile with its ProfileToken. On load it
 * fetches the region catalog into the province list, and each province selection refills the
 * regency list from that province's Regencies. Submit checks the fields in a fixed order and stops
 * at the first failure with a message in ErrorText. It then calls RegisterAsync or
 * CompleteGoogleProfileAsync, keeps the AuthSession in Session and closes with a true result.
 */
using Microsoft.Win32;
using Cyvitec.Windows.Models;
using Cyvitec.Windows.Services;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Cyvitec.Windows
{
    public partial class RegistrationWindow : Window
    {
        private readonly BackendApiClient _apiClient;
        private readonly CancellationToken _cancellationToken;
        private readonly LoginResponse _googleProfile;
        /// <summary>
        /// Set only after the catalog loads; LoadRegencies and SetBusy read it so the combo boxes
        /// stay disabled while only the loading placeholder is listed.
        /// </summary>
        private bool _regionsLoaded;

        public RegistrationWindow(BackendApiClient apiClient, CancellationToken cancellationToken, LoginResponse googleProfile = null)
        {
            _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
            _cancellationToken = cancellationToken;
            _googleProfile = googleProfile;
            InitializeComponent();
            ConfigureMode();

            Loaded += RegistrationWindow_Loaded;
        }

        public AuthSession Session { get; private set; }

        private bool IsGoogleCompletion => _googleProfile != null;

        /// <summary>
        /// Runs from the constructor after InitializeComponent because it writes to named controls.
        /// In Google mode it prefills fields from the profile, locks the email and hides the
        /// password inputs.
        /// </summary>
        private void ConfigureMode()
        {
            if (!IsGoogleCompletion)
                return;

            WindowTitleText.Text = "LENGKAPI PROFIL GOOGLE";
            SubtitleText.Text = "SATU LANGKAH SEBELUM MASUK";
            SubmitButton.Content = "SIMPAN DAN MASUK";
            UsernameTextBox.Text = _googleProfile.SuggestedUsername ?? string.Empty;
            DisplayNameTextBox.Text = _googleProfile.SuggestedDisplayName ?? string.Empty;
            EmailTextBox.Text = _googleProfile.Email ?? string.Empty;
            EmailTextBox.IsReadOnly = true;
            PasswordPanel.Visibility = Visibility.Collapsed;
        }

        private async void RegistrationWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // A single placeholder is shown while the catalog request is pending.
            ProvinceComboBox.ItemsSource = new[] { new RegionProvince { Label = "Memuat daftar provinsi..." } };
            ProvinceComboBox.SelectedIndex = 0;

            try
            {
                var catalog = await _apiClient.GetRegionsAsync(_cancellationToken);
                // Index 0 is always a placeholder with a label and no Id, and SubmitButton_Click
                // treats a blank Id as nothing chosen.
                var provinces = new List<RegionProvince> { new RegionProvince { Label = "Pilih Provinsi" } };
                provinces.AddRange(catalog.Provinces);
                ProvinceComboBox.ItemsSource = provinces;
                ProvinceComboBox.SelectedIndex = 0;
                _regionsLoaded = true;
                ProvinceComboBox.IsEnabled = true;
                // Resets the regency list to its prompt and keeps it disabled until a real
                // province is picked.
                LoadRegencies(null);
            }
            catch (OperationCanceledException)
            {
            }
            catch (BackendApiException error)
            {
                ErrorText.Text = error.Message;
            }
            catch (Exception)
            {
                ErrorText.Text = "Daftar Provinsi dan Kabupaten/Kota tidak dapat dimuat.";
            }
        }

        private void ProvinceComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            LoadRegencies(ProvinceComboBox.SelectedItem as RegionProvince);
        }

        private void LoadRegencies(RegionProvince province)
        {
            // The first entry is a prompt with no Id; its text asks for a province first when none
            // is chosen, and for a regency otherwise.
            var regencies = new List<RegionRegency> {
                new RegionRegency { Label = province == null || string.IsNullOrWhiteSpace(province.Id) ? "Pilih Provinsi terlebih dahulu" : "Pilih Kabupaten / Kota" }
            };
            if (province != null && province.Regencies != null && !string.IsNullOrWhiteSpace(province.Id))
                regencies.AddRange(province.Regencies);

            RegencyComboBox.ItemsSource = regencies;
            RegencyComboBox.SelectedIndex = 0;
            // Enabled only with a loaded catalog and a real province, so picking the placeholder
            // province disables it again and drops the old regency choice.
            RegencyComboBox.IsEnabled = _regionsLoaded && province != null && !string.IsNullOrWhiteSpace(province.Id);
        }

        private async void SubmitButton_Click(object sender, RoutedEventArgs e)
        {
            ErrorText.Text = string.Empty;
            var username = UsernameTextBox.Text.Trim();
            var displayName = DisplayNameTextBox.Text.Trim();
            var email = EmailTextBox.Text.Trim();
            var province = ProvinceComboBox.SelectedItem as RegionProvince;
            var regency = RegencyComboBox.SelectedItem as RegionRegency;
            var locality = LocalityTextBox.Text.Trim();

            // The first character must be a letter or digit, followed by 1–31 letters, digits,
            // dots, underscores or minus signs, for 2–32 in all; "ab" and "a.b-c" pass, while "a"
            // and ".ab" fail.
            if (!Regex.IsMatch(username, "^[A-Za-z0-9][A-Za-z0-9._-]{1,31}$"))
            {
                ErrorText.Text = "Username harus 2–32 karakter dan hanya memakai huruf, angka, titik, garis bawah, atau tanda minus.";
                return;
            }
            // Both values need at least two characters after trimming.
            if (displayName.Length < 2 || locality.Length < 2)
            {
                ErrorText.Text = "Nama dan Desa/Kelurahan wajib diisi.";
                return;
            }
            if (province == null || string.IsNullOrWhiteSpace(province.Id))
            {
                ErrorText.Text = "Pilih Provinsi.";
                return;
            }
            if (regency == null || string.IsNullOrWhiteSpace(regency.Id))
            {
                ErrorText.Text = "Pilih Kabupaten/Kota.";
                return;
            }
            if (ConsentCheckBox.IsChecked != true)
            {
                ErrorText.Text = "Persetujuan dokumen layanan wajib diberikan.";
                return;
            }

            // Email and password checks apply only to plain sign-up; in Google mode those inputs
            // are prefilled or hidden, and the profile token is required instead.
            if (!IsGoogleCompletion)
            {
                // The email only has to be non-blank here, while the password needs at least 8
                // characters.
                if (string.IsNullOrWhiteSpace(email) || PasswordInput.Password.Length < 8)
                {
                    ErrorText.Text = "Email valid dan password minimal 8 karakter wajib diisi.";
                    return;
                }
                if (PasswordInput.Password != ConfirmPasswordInput.Password)
                {
                    ErrorText.Text = "Konfirmasi password tidak sama.";
                    return;
                }
            }
            else if (string.IsNullOrWhiteSpace(_googleProfile.ProfileToken))
            {
                ErrorText.Text = "Sesi Google tidak memiliki token pelengkapan profil. Silakan masuk dengan Google lagi.";
                return;
            }

            SetBusy(true);
            try
            {
                if (IsGoogleCompletion)
                {
                    // Province and regency are each sent as both Id and AddressCode, taken from
                    // the selected catalog entries.
                    Session = await _apiClient.CompleteGoogleProfileAsync(new GoogleProfileCompletionRequest
                    {
                        ProfileToken = _googleProfile.ProfileToken,
                        Username = username,
                        DisplayName = displayName,
                        AddressLocality = locality,
                        AddressProvinceId = province.Id,
                        AddressProvinceCode = province.AddressCode,
                        AddressRegencyId = regency.Id,
                        AddressRegencyCode = regency.AddressCode
                    }, _cancellationToken);
                }
                else
                {
                    Session = await _apiClient.RegisterAsync(new RegisterRequest
                    {
                        Username = username,
                        DisplayName = displayName,
                        Email = email,
                        Password = PasswordInput.Password,
                        AddressLocality = locality,
                        AddressProvinceId = province.Id,
                        AddressProvinceCode = province.AddressCode,
                        AddressRegencyId = regency.Id,
                        AddressRegencyCode = regency.AddressCode
                    }, _cancellationToken);
                }
                // Reached only when the call returned; this closes a window opened with ShowDialog
                // so the caller can read Session.
                DialogResult = true;
            }
            catch (BackendApiException error)
            {
                ErrorText.Text = error.Message;
            }
            catch (OperationCanceledException)
            {
                ErrorText.Text = "Pendaftaran dibatalkan.";
            }
            catch (Exception)
            {
                ErrorText.Text = "Tidak dapat menghubungi backend Cyvitec.";
            }
            finally { SetBusy(false); }
        }

        private void SetBusy(bool busy)
        {
            SubmitButton.IsEnabled = !busy;
            // Uses the same rule as LoadRegencies, so leaving the busy state does not enable a
            // regency list that holds only its prompt.
            ProvinceComboBox.IsEnabled = !busy && _regionsLoaded;
            var province = ProvinceComboBox.SelectedItem as RegionProvince;
            RegencyComboBox.IsEnabled = !busy && _regionsLoaded && province != null && !string.IsNullOrWhiteSpace(province.Id);
            // Restores the button text that matches the mode set in ConfigureMode.
            SubmitButton.Content = busy ? "MENYIMPAN..." : (IsGoogleCompletion ? "SIMPAN DAN MASUK" : "DAFTAR");
        }

        private void TermsButton_Click(object sender, RoutedEventArgs e) => OpenLegalPage("terms");
        private void CommunityButton_Click(object sender, RoutedEventArgs e) => OpenLegalPage("community-guidelines");
        private void PrivacyButton_Click(object sender, RoutedEventArgs e) => OpenLegalPage("privacy");

        private static void OpenLegalPage(string page)
        {
            // Trims slashes from the page name and appends one trailing slash, so "terms" becomes
            // a path ending in "/terms/"; UseShellExecute opens the address in the default
            // browser.
            Process.Start(new ProcessStartInfo("https://legal.example/" + page.Trim('/') + "/") { UseShellExecute = true });
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e) { DialogResult = false; }
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Lets the user move the window by dragging its title bar.
            if (e.ChangedButton == MouseButton.Left) DragMove();
        }
    }
}
