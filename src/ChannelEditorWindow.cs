/*
 * Loads a channel's editable fields from channels/editor, builds a form for number, name, topic
 * and logo, and sends the edits back with a PUT. The manage_channel permission is checked before
 * any field is built, and the save button validates its input before anything is sent. The picked
 * logo is held as a Base64 string in a local that the pick button, the remove checkbox and the
 * save handler all share.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Cyvitec.Windows.Models;
using Image = System.Windows.Controls.Image;

namespace Cyvitec.Windows
{
    public sealed class ChannelEditorWindow : ManagementDialog
    {
        public ChannelEditorWindow(ManagementSession session) : base("EDIT CH · " + session.Channel.Code, session)
        {
            // The form is built only once the window has loaded, and the load runs through Run.
            Loaded += async (_, _) => await Run(LoadEditor);
        }

        private async System.Threading.Tasks.Task LoadEditor()
        {
            var data = await Send("channels/editor" + Session.Query);
            if (!data.Map("permissions").Flag("manage_channel"))
                throw new InvalidOperationException("Izin edit CH tidak tersedia.");
            // The request is awaited first, so the window may have been closed meanwhile; in that
            // case no controls are added.
            if (ClosedWindow) return;
            var channel = data.Map("channel");
            // A limit of 8 characters fits the longest valid number: "CH" plus six digits.
            var number = TextField("Nomor CH (CH + 3–6 angka)", channel.Text("ch_no"), 8);
            var name = TextField("Nama CH", channel.Text("name"), 511);
            var topic = TextField("Topik CH", channel.Text("topic"), 511, true);
            Label("LOGO CH");
            var preview = new Image { Width = 100, Height = 100, Margin = new Thickness(0, 6, 0, 6) };
            Action<string> show = path =>
            {
                if (Uri.TryCreate(path, UriKind.Absolute, out var uri))
                {
                    try { preview.Source = new BitmapImage(uri); }
                    catch (Exception) { }
                }
            };
            show(channel.Text("logo_url"));
            Form.Children.Add(preview);
            // Stays null until a file is picked, so a save without a new pick leaves the stored
            // logo untouched.
            string? logo = null;
            var remove = Check("Hapus logo CH", false);
            ActionButton("PILIH LOGO PNG/JPEG…", () =>
            {
                var dialog = new OpenFileDialog { Filter = "Logo PNG/JPEG|*.png;*.jpg;*.jpeg", CheckFileExists = true };
                if (dialog.ShowDialog(this) == true)
                {
                    var file = new FileInfo(dialog.FileName);
                    // The limit is 700 × 1024 = 716800 bytes, checked before the file is read.
                    if (file.Length > 700L * 1024L) throw new InvalidOperationException("Logo maksimal 700 KB.");
                    logo = Convert.ToBase64String(File.ReadAllBytes(dialog.FileName));
                    // Unchecking removal keeps the new logo from being dropped by the remove flag
                    // in the same save.
                    remove.IsChecked = false; show(dialog.FileName);
                    Feedback.Text = "Logo dipilih: " + Path.GetFileName(dialog.FileName);
                }
                return System.Threading.Tasks.Task.CompletedTask;
            });
            // Only checking the box clears the logo and preview; unchecking it does not bring the
            // old preview back.
            remove.Checked += (_, _) => { logo = null; preview.Source = null; };
            ActionButton("SIMPAN CH", async () =>
            {
                // Trimmed and upper-cased before the pattern test, so " ch123 " is sent as
                // "CH123".
                var validatedNumber = number.Text.Trim().ToUpperInvariant();
                if (!Regex.IsMatch(validatedNumber, "^CH[0-9]{3,6}$"))
                    throw new InvalidOperationException("Nomor CH harus CH diikuti 3–6 angka.");
                if (string.IsNullOrWhiteSpace(name.Text))
                    throw new InvalidOperationException("Nama CH wajib diisi.");
                var body = Session.Body();
                body["ch_no"] = validatedNumber;
                body["name"] = name.Text.Trim(); body["topic"] = topic.Text.Trim();
                if (logo is not null) { body["logo_base64"] = logo; body["logo_active"] = true; }
                if (remove.IsChecked == true) body["remove_logo"] = true;
                await Send("channels/editor", HttpMethod.Put, body);
                Changed = true; Close();
            });
        }
    }
}
