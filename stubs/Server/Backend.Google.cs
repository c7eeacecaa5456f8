// Google sign-in on the stand-in: a plain page that plays Google's authorization endpoint, and the
// backend's exchange of its code for a session, with profile completion for a new Google account.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace StandInServer
{
    public sealed partial class Backend
    {
        /// <summary>A Google account as the page identified it: its subject, email and name.</summary>
        private sealed class GoogleIdentity
        {
            public string Subject, Email, Name;
        }

        /// <summary>An issued authorization code: whom it is for and what the exchange must match.</summary>
        private sealed class GoogleCode
        {
            public GoogleIdentity Identity;
            public string RedirectUri, Challenge;
        }

        private static readonly string[] GoogleFields = { "client_id", "redirect_uri", "response_type", "scope", "state", "code_challenge", "code_challenge_method" };
        private readonly Dictionary<string, string> _googleSubjects = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, GoogleCode> _googleCodes = new Dictionary<string, GoogleCode>();
        private readonly Dictionary<string, GoogleIdentity> _googleProfiles = new Dictionary<string, GoogleIdentity>();

        partial void MapGoogle()
        {
            // Google's own path, so the setting differs from Google's address only in the host.
            Map("GET", "o/oauth2/v2/auth", request => GooglePage(request, null));
            Map("POST", "o/oauth2/v2/auth", GoogleChoose);
            Map("POST", "api/v1/auth/google/windows", GoogleExchange);
            Map("POST", "api/v1/auth/google/windows/complete-profile", GoogleCompleteProfile);
        }

        /// <summary>A parameter of the authorization request: from the query, or from the page's form.</summary>
        private static string GoogleField(Request request, string name)
        {
            return request.Text(name) ?? request.Query[name];
        }

        /// <summary>What is wrong with the authorization request, or null when it can be shown.</summary>
        private static string GoogleRequestProblem(Request request)
        {
            Uri redirect;
            if (string.IsNullOrWhiteSpace(GoogleField(request, "client_id"))) return "client_id tidak ada.";
            if (!Uri.TryCreate(GoogleField(request, "redirect_uri") ?? string.Empty, UriKind.Absolute, out redirect) || redirect.Scheme != "http" || !redirect.IsLoopback)
                return "redirect_uri harus alamat http loopback aplikasi desktop.";
            if (GoogleField(request, "response_type") != "code") return "response_type harus code.";
            if (string.IsNullOrWhiteSpace(GoogleField(request, "code_challenge")) || GoogleField(request, "code_challenge_method") != "S256")
                return "code_challenge dengan code_challenge_method S256 wajib ada.";
            return null;
        }

        /// <summary>The account choice page, or an error page for a request it cannot serve.</summary>
        private object GooglePage(Request request, string error)
        {
            var html = new StringBuilder("<!DOCTYPE html><html lang=\"id\"><head><meta charset=\"utf-8\"><title>Masuk dengan Google</title></head>"
                + "<body style=\"font-family:sans-serif;max-width:28em;margin:3em auto\"><h2>Masuk dengan Google</h2>");
            string problem = GoogleRequestProblem(request);
            if (problem != null)
            {
                html.Append("<p>Permintaan login tidak valid: ").Append(HttpUtility.HtmlEncode(problem)).Append("</p></body></html>");
                return Page("text/html; charset=utf-8", Encoding.UTF8.GetBytes(html.ToString()));
            }
            html.Append("<p>Aplikasi <b>").Append(HttpUtility.HtmlEncode(GoogleField(request, "client_id")))
                .Append("</b> meminta akses ke akun Google Anda (").Append(HttpUtility.HtmlEncode(GoogleField(request, "scope") ?? string.Empty))
                .Append("). Akun mana yang dipakai untuk masuk?</p>");
            if (error != null) html.Append("<p style=\"color:#b00\">").Append(HttpUtility.HtmlEncode(error)).Append("</p>");
            html.Append("<form method=\"post\" action=\"/o/oauth2/v2/auth\">");
            foreach (string name in GoogleFields)
                html.Append("<input type=\"hidden\" name=\"").Append(name).Append("\" value=\"").Append(HttpUtility.HtmlAttributeEncode(GoogleField(request, name) ?? string.Empty)).Append("\">");
            html.Append("<p><label>Email<br><input type=\"email\" name=\"email\" size=\"40\" value=\"").Append(HttpUtility.HtmlAttributeEncode(request.Text("email") ?? string.Empty)).Append("\"></label></p>")
                .Append("<p><label>Nama<br><input type=\"text\" name=\"name\" size=\"40\" value=\"").Append(HttpUtility.HtmlAttributeEncode(request.Text("name") ?? string.Empty)).Append("\"></label></p>")
                .Append("<p><button type=\"submit\" name=\"action\" value=\"allow\">Lanjutkan</button> ")
                .Append("<button type=\"submit\" name=\"action\" value=\"cancel\">Batal</button></p></form></body></html>");
            return Page("text/html; charset=utf-8", Encoding.UTF8.GetBytes(html.ToString()));
        }

        /// <summary>
        /// The page's answer: back to the redirect_uri with a one-time code and the state, or with
        /// error=access_denied when the user cancels, as Google does.
        /// </summary>
        private object GoogleChoose(Request request)
        {
            if (GoogleRequestProblem(request) != null) return GooglePage(request, null);
            string redirectUri = GoogleField(request, "redirect_uri"), state = GoogleField(request, "state");
            string query;
            if (request.Text("action") == "cancel")
            {
                query = "error=access_denied";
            }
            else
            {
                string email = (request.Text("email") ?? string.Empty).Trim(), name = (request.Text("name") ?? string.Empty).Trim();
                if (!EmailPattern.IsMatch(email)) return GooglePage(request, "Masukkan alamat email yang valid.");
                if (name.Length == 0) return GooglePage(request, "Nama wajib diisi.");
                // One Google subject per email, kept for the next sign-in of the same account.
                string subject;
                if (!_googleSubjects.TryGetValue(email, out subject)) _googleSubjects[email] = subject = NewToken().Substring(0, 21);
                string code = NewToken();
                _googleCodes[code] = new GoogleCode { Identity = new GoogleIdentity { Subject = subject, Email = email.ToLowerInvariant(), Name = name },
                    RedirectUri = redirectUri, Challenge = GoogleField(request, "code_challenge") };
                query = "code=" + Uri.EscapeDataString(code);
            }
            if (!string.IsNullOrEmpty(state)) query += "&state=" + Uri.EscapeDataString(state);
            return new Uri(redirectUri + (redirectUri.Contains("?") ? "&" : "?") + query);
        }

        /// <summary>
        /// Exchanges a code (once) with its PKCE verifier and redirect_uri: the bound account's session,
        /// or profile_required with a profile_token when no account is bound to the Google account yet.
        /// </summary>
        private object GoogleExchange(Request request)
        {
            GoogleCode code;
            string key = request.Text("code") ?? string.Empty;
            if (!_googleCodes.TryGetValue(key, out code)) throw new ApiError(400, "invalid_google_code");
            _googleCodes.Remove(key);
            if (request.Text("redirect_uri") != code.RedirectUri) throw new ApiError(400, "invalid_google_redirect");
            string challenge;
            using (SHA256 sha = SHA256.Create())
                challenge = Convert.ToBase64String(sha.ComputeHash(Encoding.ASCII.GetBytes(request.Text("code_verifier") ?? string.Empty))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            if (challenge != code.Challenge) throw new ApiError(400, "invalid_google_code");
            Account account = _accounts.FirstOrDefault(a => a.GoogleSubject == code.Identity.Subject);
            if (account != null)
            {
                RequireActive(account);
                return SignIn(account);
            }
            string token = NewToken();
            _googleProfiles[token] = code.Identity;
            return Ok("profile_required", true, "profile_token", token, "suggested_username", SuggestUsername(code.Identity.Email),
                "display_name", code.Identity.Name, "email", code.Identity.Email);
        }

        /// <summary>A free username from the email's local part, in the form RegistrationWindow accepts.</summary>
        private string SuggestUsername(string email)
        {
            string name = Regex.Replace(email.Split('@')[0], "[^A-Za-z0-9._-]", string.Empty).TrimStart('.', '_', '-');
            if (name.Length < 2) name = "pengguna";
            if (name.Length > 28) name = name.Substring(0, 28);
            string suggestion = name;
            for (int i = 2; FindAccount(suggestion) != null; i++) suggestion = name + i;
            return suggestion;
        }

        /// <summary>Creates the account bound to the profile token's Google account and signs it in.</summary>
        private object GoogleCompleteProfile(Request request)
        {
            GoogleIdentity identity;
            string token = request.Text("profile_token") ?? string.Empty;
            if (!_googleProfiles.TryGetValue(token, out identity) || _accounts.Any(a => a.GoogleSubject == identity.Subject))
                throw new ApiError(400, "invalid_google_profile_token");
            string username = (request.Text("username") ?? string.Empty).Trim(), displayName = (request.Text("display_name") ?? string.Empty).Trim();
            if (!UsernamePattern.IsMatch(username)) throw new ApiError(400, "invalid_username");
            if (displayName.Length < 2 || displayName.Length > 80) throw new ApiError(400, "invalid_display_name");
            string address = RegionAddress(request.Text("address_province_id"), request.Text("address_regency_id"), request.Text("address_locality"));
            if (address == null) throw new ApiError(400, "address_required");
            if (FindAccount(username) != null || FindAccountByEmail(identity.Email) != null) throw new ApiError(409, "username_or_email_exists");
            _googleProfiles.Remove(token);
            // No password: the account signs in through Google only.
            Account account = AddAccount(username, displayName, identity.Email, null);
            account.GoogleSubject = identity.Subject;
            account.AddressDisplay = address;
            return SignIn(account);
        }
    }
}
