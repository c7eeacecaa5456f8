/*
 * Edits one presentation item of a channel, chosen by the kind passed to the constructor. The
 * kinds background and stage_background get an image editor with a live preview, and any other
 * kind gets a message editor with an optional time window. Loading fetches channels/presentation,
 * checks the permission for that kind, then builds the matching fields and one save delegate that
 * both buttons share. The save delegate validates input, copies the values into the session body
 * and sends them with a PUT; the window closes only after a save has finished.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using Cyvitec.Windows.Models;

namespace Cyvitec.Windows
{
    public sealed class ChannelPresentationWindow : ManagementDialog
    {
        private readonly string _kind;
        public ChannelPresentationWindow(ManagementSession session, string kind, string title) : base(title + " · " + session.Channel.Code, session)
        {
            _kind = kind;
            Loaded += async (_, _) => await Run(LoadEditor);
        }

        private async System.Threading.Tasks.Task LoadEditor()
        {
            var data = await Send("channels/presentation" + Session.Query);
            // Only the two background kinds have their own permissions; every other kind, overlay
            // included, needs manage_channel.
            var requiredPermission = _kind == "background" ? "background_channel"
                : (_kind == "stage_background" ? "background_stage" : "manage_channel");
            if (!data.Map("permissions").Flag(requiredPermission))
                throw new InvalidOperationException("Anda tidak memiliki izin untuk editor ini.");
            var item = data.Map(_kind);
            if (ClosedWindow) return;
            var active = Check("Aktifkan di CH ini", item.Flag("active"));
            // Assigned in exactly one of the two branches below, so both buttons at the end call
            // the editor that matches the kind.
            Func<System.Threading.Tasks.Task> save;
            if (_kind == "background" || _kind == "stage_background")
            {
                var url = TextField("URL gambar", item.Text("image_url"), 2048);
                string? imageBase64 = null;
                var preview = new Image { Height = 150, Stretch = Stretch.UniformToFill };
                // A black layer over the image whose opacity stands in for the dim setting in the
                // preview.
                var shade = new Border { Background = Brushes.Black, IsHitTestVisible = false };
                var stage = new Grid { Height = 150, ClipToBounds = true, Background = Brushes.Black, Margin = new Thickness(0, 8, 0, 8) };
                stage.Children.Add(preview);
                stage.Children.Add(shade);
                Form.Children.Add(stage);
                Action<string> show = source =>
                {
                    // Local file paths are allowed here so a picked file can be previewed, but the
                    // save check further down accepts only http and https URLs.
                    if (!Uri.TryCreate(source, UriKind.Absolute, out var uri) ||
                        (uri.Scheme != "https" && uri.Scheme != "http" && !uri.IsFile)) return;
                    try { preview.Source = new System.Windows.Media.Imaging.BitmapImage(uri); }
                    catch (Exception) { Feedback.Text = "Pratinjau gambar belum tersedia; file tetap akan divalidasi server."; }
                };
                show(url.Text);
                ActionButton("PILIH GAMBAR / GIF…", () =>
                {
                    var dialog = new OpenFileDialog { Filter = "Gambar|*.png;*.jpg;*.jpeg;*.gif;*.webp", CheckFileExists = true };
                    if (dialog.ShowDialog(this) == true)
                    {
                        var file = new FileInfo(dialog.FileName);
                        // 3145728 bytes is 3 × 1024 × 1024, the 3 MB in the message.
                        if (file.Length > 3145728) throw new InvalidOperationException("Pilih gambar maksimal 3 MB.");
                        imageBase64 = Convert.ToBase64String(File.ReadAllBytes(dialog.FileName));
                        show(dialog.FileName);
                        Feedback.Text = "Dipilih: " + file.Name + ". Klik Terapkan atau Simpan untuk mengirim.";
                    }
                    return System.Threading.Tasks.Task.CompletedTask;
                });
                // Editing the URL drops any picked file, so the save sends either the file or the
                // new URL, not a stale pick.
                url.TextChanged += (_, _) => imageBase64 = null;
                // Only the plain background has a fit mode and only the stage background has
                // opacity; the other one stays null and is skipped both in the preview and in the
                // body.
                var fit = _kind == "background" ? Choice("Mode gambar", new[] { "cover", "contain" }, item.Text("fit_mode", "cover")) : null;
                var dim = SliderField("Redup", item.Number("dim_percent", 20), 0, 90);
                var opacity = _kind == "stage_background" ? SliderField("Opasitas panggung", item.Number("opacity_percent", 100), 0, 100) : null;
                var zoom = SliderField("Zoom", item.Number("zoom_percent", 100), 100, 200);
                var x = SliderField("Posisi horizontal", item.Number("focus_x", 50), 0, 100);
                var y = SliderField("Posisi vertikal", item.Number("focus_y", 50), 0, 100);
                // Mirrors the settings in the preview: dim 20 gives a shade opacity of 0.2, and
                // zoom 150 with both focus values at 50 scales the image 1.5 times around its
                // center (0.5, 0.5).
                Action refreshPreview = () =>
                {
                    shade.Opacity = dim.Value / 100.0;
                    if (opacity is not null) preview.Opacity = opacity.Value / 100.0;
                    if (fit is not null) preview.Stretch = Pick(fit) == "contain" ? Stretch.Uniform : Stretch.UniformToFill;
                    preview.RenderTransformOrigin = new Point(x.Value / 100.0, y.Value / 100.0);
                    preview.RenderTransform = new ScaleTransform(zoom.Value / 100.0, zoom.Value / 100.0);
                };
                // The null slider for the kind that lacks opacity is skipped here.
                foreach (var slider in new[] { dim, opacity, zoom, x, y })
                    if (slider is not null) slider.ValueChanged += (_, _) => refreshPreview();
                if (fit is not null) fit.SelectionChanged += (_, _) => refreshPreview();
                refreshPreview();
                save = async () =>
                {
                    if (!string.IsNullOrWhiteSpace(url.Text) &&
                        (!Uri.TryCreate(url.Text, UriKind.Absolute, out var validated) ||
                         (validated.Scheme != "https" && validated.Scheme != "http")))
                        throw new InvalidOperationException("URL gambar harus HTTP atau HTTPS.");
                    // Turning the item on needs either a picked file or a URL; when it is off,
                    // both may be empty.
                    if (active.IsChecked == true && string.IsNullOrEmpty(imageBase64)
                        && string.IsNullOrWhiteSpace(url.Text))
                        throw new InvalidOperationException("Pilih gambar atau isi URL sebelum mengaktifkan background.");
                    var body = Session.Body();
                    body["kind"] = _kind; body["active"] = active.IsChecked == true; body["image_url"] = url.Text.Trim();
                    if (imageBase64 is not null) body["image_base64"] = imageBase64;
                    // The slider values are doubles and are rounded to whole percent values for
                    // the server.
                    body["dim_percent"] = Convert.ToInt32(Math.Round(dim.Value));
                    body["zoom_percent"] = Convert.ToInt32(Math.Round(zoom.Value));
                    body["focus_x"] = Convert.ToInt32(Math.Round(x.Value));
                    body["focus_y"] = Convert.ToInt32(Math.Round(y.Value));
                    if (fit is not null) body["fit_mode"] = Pick(fit);
                    if (opacity is not null) body["opacity_percent"] = Convert.ToInt32(Math.Round(opacity.Value));
                    var response = await Send("channels/presentation", HttpMethod.Put, body);
                    // The pick has been uploaded, so it is cleared, and the URL field then shows
                    // the image URL the server returned.
                    imageBase64 = null;
                    url.Text = response.Map(_kind).Text("image_url");
                    Changed = true; Feedback.Text = "Tampilan CH diterapkan.";
                };
            }
            else
            {
                var title = _kind == "overlay" ? TextField("Judul", item.Text("title"), 160) : null;
                var message = TextField("Pesan", item.Text("message"), 4000, true);
                var duration = _kind == "overlay"
                    ? TextField("Lama tampil (3–3600 detik)", item.Number("display_seconds", 10).ToString(), 4) : null;
                var start = TextField("Mulai (ISO 8601, kosong = langsung)", item.Text("starts_at"), 40);
                var end = TextField("Selesai (ISO 8601, kosong = tanpa batas)", item.Text("ends_at"), 40);
                Label("Contoh waktu: 2026-09-23T21:00:00+08:00. Pengaturan berlaku untuk CH ini.");
                save = async () =>
                {
                    if (active.IsChecked == true && string.IsNullOrWhiteSpace(message.Text))
                        throw new InvalidOperationException("Pesan wajib diisi saat diaktifkan.");
                    // An empty start or end is allowed and means no limit; anything else has to
                    // parse as a date with the invariant culture.
                    if (!string.IsNullOrWhiteSpace(start.Text) &&
                        !DateTimeOffset.TryParse(start.Text, CultureInfo.InvariantCulture,
                            DateTimeStyles.None, out var startAt))
                        throw new InvalidOperationException("Waktu mulai tidak valid.");
                    if (!string.IsNullOrWhiteSpace(end.Text) &&
                        !DateTimeOffset.TryParse(end.Text, CultureInfo.InvariantCulture,
                            DateTimeStyles.None, out var endAt))
                        throw new InvalidOperationException("Waktu selesai tidak valid.");
                    // Parsing an empty field fails, so the order check runs only when both times
                    // are given; an end equal to the start is rejected too.
                    if (DateTimeOffset.TryParse(start.Text, out var validatedStart)
                        && DateTimeOffset.TryParse(end.Text, out var validatedEnd)
                        && validatedEnd <= validatedStart)
                        throw new InvalidOperationException("Waktu selesai harus setelah waktu mulai.");
                    var body = Session.Body();
                    body["kind"] = _kind; body["active"] = active.IsChecked == true; body["message"] = message.Text.Trim();
                    body["starts_at"] = start.Text.Trim(); body["ends_at"] = end.Text.Trim();
                    if (title is not null) body["title"] = title.Text.Trim();
                    // The 3–3600 bounds and the field label are passed to Integer.
                    if (duration is not null) body["display_seconds"] = Integer(duration, 3, 3600, "Lama tampil");
                    await Send("channels/presentation", HttpMethod.Put, body);
                    Changed = true; Feedback.Text = "Pesan diterapkan.";
                };
            }
            ActionButton("TERAPKAN", save);
            // If save throws, the await rethrows the exception and Close is skipped, so the window
            // stays open with the user's input.
            ActionButton("SIMPAN DAN TUTUP", async () => { await save(); Close(); });
        }
    }
}
