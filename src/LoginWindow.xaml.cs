/*
 * Shows a modal sign-in dialog with four routes: username and password, Google sign-in through the
 * browser, full registration, and guest entry. Each successful route sets Session and then calls
 * FinishLogin, which saves the session and closes the dialog with a true result. The caller reads
 * Session after ShowDialog returns. One cancellation token is passed to the API client, the Google
 * service and every child dialog. OnClosed cancels that token and then disposes those services.
 */
using System;
using System.Net;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using Cyvitec.Windows.Models;
using Cyvitec.Windows.Services;

namespace Cyvitec.Windows;

public partial class LoginWindow : Window
{
    private readonly BackendApiClient _apiClient;
    private readonly GoogleOAuthService _googleOAuth;
    private readonly SessionStore _sessionStore;
    /// <summary>
    /// Every async call and child dialog uses this one source. It is cancelled only in OnClosed, so
    /// pending requests end when the window closes.
    /// </summary>
    private readonly CancellationTokenSource _cancellation = new();

    public LoginWindow()
    {
        InitializeComponent();
        _apiClient = new BackendApiClient();
        _googleOAuth = new GoogleOAuthService();
        _sessionStore = new SessionStore();
    }

    /// <summary>
    /// Stays null until a login route succeeds.
    /// </summary>
    public AuthSession? Session { get; private set; }

    private async void LoginButton_Click(object sender, RoutedEventArgs e)
    {
        var login = LoginTextBox.Text.Trim();
        var password = PasswordInput.Password;
        // The login is trimmed and checked for blank text. The password is only checked for empty,
        // so a password made only of spaces is sent as typed.
        if (string.IsNullOrWhiteSpace(login) || string.IsNullOrEmpty(password))
        {
            ErrorText.Text = "Username/email dan password wajib diisi.";
            return;
        }

        SetBusy(true, "MENGHUBUNGKAN...");
        ErrorText.Text = string.Empty;
        try
        {
            Session = await _apiClient.LoginAsync(login, password, _cancellation.Token);
            FinishLogin();
        }
        catch (BackendApiException ex)
        {
            ShowBackendError(ex);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
            ErrorText.Text = "Tidak dapat menghubungi backend Cyvitec.";
        }
        finally
        {
            // Runs even after FinishLogin has set DialogResult, so the controls are always left
            // enabled.
            SetBusy(false, null);
        }
    }

    private async void GoogleButton_Click(object sender, RoutedEventArgs e)
    {
        SetBusy(true, "MENUNGGU GOOGLE...");
        ErrorText.Text = "Selesaikan pemilihan akun pada browser.";
        try
        {
            var authorization = await _googleOAuth.SignInAsync(_cancellation.Token);
            ErrorText.Text = "Memverifikasi akun Google...";
            Session = await _apiClient.GoogleLoginAsync(authorization, _cancellation.Token);
            FinishLogin();
        }
        catch (GoogleProfileRequiredException required)
        {
            // Controls are re-enabled before the nested registration dialog opens with the backend
            // response. The finally block then calls SetBusy a second time, which changes nothing.
            SetBusy(false, null);
            var completeRegistration = new RegistrationWindow(_apiClient, _cancellation.Token, required.Response) { Owner = this };
            if (completeRegistration.ShowDialog() == true)
            {
                Session = completeRegistration.Session;
                FinishLogin();
            }
            else
            {
                ErrorText.Text = "Pelengkapan profil Google dibatalkan.";
            }
        }
        catch (BackendApiException ex)
        {
            ShowBackendError(ex);
        }
        catch (OperationCanceledException)
        {
            ErrorText.Text = "Login Google dibatalkan.";
        }
        catch (HttpListenerException)
        {
            ErrorText.Text = "Callback lokal Google tidak dapat dibuka. Tutup aplikasi lain lalu coba lagi.";
        }
        catch (Exception ex)
        {
            // A blank exception message falls back to a generic Google failure text.
            ErrorText.Text = string.IsNullOrWhiteSpace(ex.Message) ? "Login Google gagal." : ex.Message;
        }
        finally
        {
            SetBusy(false, null);
        }
    }

    private void RegisterButton_Click(object sender, RoutedEventArgs e)
    {
        ErrorText.Text = string.Empty;
        var registration = new RegistrationWindow(_apiClient, _cancellation.Token) { Owner = this };
        if (registration.ShowDialog() == true)
        {
            Session = registration.Session;
            FinishLogin();
        }
    }

    private void GuestButton_Click(object sender, RoutedEventArgs e)
    {
        ErrorText.Text = string.Empty;
        var guestRegistration = new GuestLoginWindow(_apiClient, _cancellation.Token) { Owner = this };
        if (guestRegistration.ShowDialog() == true)
        {
            Session = guestRegistration.Session;
            FinishLogin();
        }
    }

    /// <summary>
    /// The session is saved before DialogResult is set. Setting DialogResult closes the window, and
    /// OnClosed then disposes the services.
    /// </summary>
    private void FinishLogin()
    {
        _sessionStore.Save(Session);
        DialogResult = true;
    }

    private void ShowBackendError(BackendApiException ex)
    {
        ErrorText.Text = ex.Message;
        // A 403 response adds a hint that the Windows integrity path must be enabled on the
        // backend.
        if (ex.StatusCode == HttpStatusCode.Forbidden)
            ErrorText.Text += " Jalur integritas Windows perlu diaktifkan di backend.";
    }

    private void PasswordInput_KeyDown(object sender, KeyEventArgs e)
    {
        // The IsEnabled check stops Enter from starting a second login while one is still running.
        if (e.Key == Key.Return && LoginButton.IsEnabled)
            LoginButton_Click(LoginButton, new RoutedEventArgs());
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    /// <summary>
    /// Both inputs and all four action buttons are locked, but the cancel button is not, so the
    /// user can still close the dialog and cancel the request. The login button shows the busy
    /// message, or returns to its normal label when not busy.
    /// </summary>
    private void SetBusy(bool busy, string? message)
    {
        LoginButton.IsEnabled = !busy;
        GoogleButton.IsEnabled = !busy;
        RegisterButton.IsEnabled = !busy;
        GuestButton.IsEnabled = !busy;
        LoginTextBox.IsEnabled = !busy;
        PasswordInput.IsEnabled = !busy;
        LoginButton.Content = busy && !string.IsNullOrWhiteSpace(message) ? message : "MASUK";
    }

    protected override void OnClosed(EventArgs e)
    {
        // The token is cancelled before anything is disposed, so pending awaits see the
        // cancellation first.
        _cancellation.Cancel();
        _cancellation.Dispose();
        _googleOAuth.Dispose();
        _apiClient.Dispose();
        base.OnClosed(e);
    }
}
