/*
 * Concrete management dialogs built on ManagementDialog: a user profile editor, a server kick or
 * ban action, and a channel policy editor. The editor and the policy dialog load state when the
 * window is shown, build their form from it, and send changes through the shared session. Each
 * successful save sets Changed and closes the window, while failures stay in the window as
 * feedback text.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Cyvitec.Windows.Models;

namespace Cyvitec.Windows
{
    public sealed class UserEditorWindow : ManagementDialog
    {
        public UserEditorWindow(ManagementSession session, UserModel user)
            : base("EDIT USER · " + user.DisplayName, session)
        {
            // Loading runs through Run, so a failed load shows its message in the feedback line
            // with the form left empty.
            Loaded += async (_, __) => await Run(() => LoadProfile(user));
        }

        private async Task LoadProfile(UserModel user)
        {
            // The username is escaped because it becomes a URL path segment; the same path is
            // reused for the save.
            var path = "admin/profiles/" + Uri.EscapeDataString(user.Username);
            var profile = (await Send(path, HttpMethod.Get)).Map("profile");
            // The window may have closed while the profile was loading; no fields are built then.
            if (ClosedWindow)
            {
                return;
            }
            var existingAccount = profile.Text("account_status", "active");
            // Accounts being deleted are refused before any field is created.
            if (existingAccount == "pending_deletion" || existingAccount == "deleted")
            {
                throw new InvalidOperationException("Akun dalam proses penghapusan tidak dapat diedit.");
            }
            Label("@" + profile.Text("username") + " · UID " + profile.Text("public_id"));
            var name = TextField("Nama", profile.Text("name"), 120);
            var email = TextField("Email", profile.Text("email"), 254);
            var display = TextField("Display name", profile.Text("display_name"), 80);
            var status = TextField("Status / pesan profil", profile.Text("status_message"), 160, true);
            var address = TextField("Alamat tampilan", profile.Text("address_display"));
            var role = Choice("Role global", new[] { "member", "operator", "admin" }, profile.Text("role"));
            // A banned account shows only its current status, with the choice disabled.
            var lockedStatus = existingAccount == "banned";
            var state = Choice("Status akun",
                lockedStatus ? new[] { existingAccount } : new[] { "active", "suspended", "disabled" },
                existingAccount);
            state.IsEnabled = !lockedStatus;
            Label("Username tetap. Ban dan proses penghapusan akun tidak diubah melalui formulir ini.");
            ActionButton("SIMPAN PERUBAHAN", async () =>
            {
                // Display name is checked after trimming, e.g. " a " counts as one character and
                // is rejected.
                if (display.Text.Trim().Length < 2) throw new InvalidOperationException("Display name minimal 2 karakter.");
                var body = new Dictionary<string, object>
                {
                    { "name", name.Text.Trim() },
                    { "email", email.Text.Trim() },
                    { "display_name", display.Text.Trim() },
                    { "status_message", status.Text.Trim() },
                    { "address_display", address.Text.Trim() },
                    { "role", Pick(role) }
                };
                if (!lockedStatus || existingAccount == "banned") body["account_status"] = Pick(state);
                // Changed is set and the window closed only after the PATCH succeeds; a failure
                // leaves the form open with the error shown.
                await Send(path, new HttpMethod("PATCH"), body);
                Changed = true;
                Close();
            });
        }
    }

    public sealed partial class ServerDisciplineWindow : ManagementDialog
    {
        public string ResultMessage { get; private set; }

        /// <summary>
        /// Re-reads the moderation permissions right before acting, then sends a kick or a ban for
        /// the chosen duration.
        /// </summary>
        private async Task Perform(bool ban, UserModel user, ComboBox duration, int[] seconds, TextBox reason)
        {
            var state = await Send("channels/moderation/state" + Session.Query, HttpMethod.Get);
            var moderation = state.Map("moderation");
            // The permission flag depends on the action, so losing ban rights does not block a
            // kick.
            if (!moderation.Flag(ban ? "can_ban_server" : "can_kick_server"))
            {
                throw new InvalidOperationException("Izin tindakan ini sudah tidak tersedia.");
            }
            var body = Session.Body();
            body["username"] = user.Username;
            // The selected index is clamped into the array, e.g. no selection (-1) uses the first
            // duration, and an index past the end uses the last.
            var index = Math.Max(0, Math.Min(duration.SelectedIndex, seconds.Length - 1));
            body["duration_seconds"] = seconds[index];
            if (ban)
            {
                var normalizedReason = reason.Text.Trim();
                if (normalizedReason.Length < 3) throw new InvalidOperationException("Alasan BAN minimal 3 karakter.");
                body["reason"] = normalizedReason;
                // A duration of zero seconds is sent as a permanent ban.
                body["permanent"] = seconds[index] == 0;
            }
            var data = await Send(ban ? "admin/users/ban" : "channels/moderation/kick-server", HttpMethod.Post, body);
            // A ban whose response lacks a true "kicked" flag gets a warning message instead of
            // the plain success text.
            ResultMessage = ban && !data.Flag("kicked")
                ? "BAN aktif. Kick langsung belum terkonfirmasi; periksa koneksi agent."
                : "Tindakan berhasil untuk " + user.DisplayName + ".";
            Changed = true;
            Close();
        }
    }

    public sealed class ChannelModerationWindow : ManagementDialog
    {
        public ChannelModerationWindow(ManagementSession session)
            : base("KEBIJAKAN CH · " + session.Channel.Code + " " + session.Channel.Name, session)
        {
            Loaded += async (_, __) => await Run(LoadPolicy);
        }

        private async Task LoadPolicy()
        {
            // The policy state is fetched each time the window opens; missing rights end the load
            // with an error message.
            var state = (await Send("channels/policy/state" + Session.Query, HttpMethod.Get)).Map("channel_policy");
            if (!state.Flag("can_manage_policy"))
            {
                throw new InvalidOperationException("Izin mengubah kebijakan CH tidak tersedia.");
            }
            if (ClosedWindow)
            {
                return;
            }
            // Cleared first so the form holds only the freshly built controls.
            Form.Children.Clear();
            Label("KEBIJAKAN CH");
            var policy = state.Map("policy");
            var txBlock = Check("Auto blokir TX non-warga", policy.Flag("auto_tx_block_non_citizen"));
            var rxBlock = Check("Auto blokir RX non-warga", policy.Flag("auto_rx_block_non_citizen"));
            var closed = Check("Tutup CH untuk non-warga", policy.Flag("closed_non_citizen"));
            var top = Check("Pindahkan user TX ke atas", policy.Flag("move_talking_users_to_top"));
            ActionButton("SIMPAN KEBIJAKAN", async () =>
            {
                var body = Session.Body();
                // Comparing with true turns an unset (null) checkbox into false.
                body["auto_tx_block_non_citizen"] = txBlock.IsChecked == true;
                body["auto_rx_block_non_citizen"] = rxBlock.IsChecked == true;
                body["closed_non_citizen"] = closed.IsChecked == true;
                body["move_talking_users_to_top"] = top.IsChecked == true;
                await Send("channels/policy/config", HttpMethod.Post, body);
                Changed = true;
                Close();
            });
        }
    }
}
