/*
 * Shows a round avatar made of a filled frame ellipse, initials text, and an optional photo
 * ellipse stacked on top in a Grid. A photo loads only from an absolute http or https URL, when
 * the control loads or when PhotoUrl changes while it is loaded, and it is dropped again on
 * unload. Each load begins with ReleasePhoto. The bitmap handlers ignore any sender that is no
 * longer _bitmap, so a late download for an older URL cannot replace a newer photo.
 * UpdateAppearance derives the initials' size and visibility and the ring style from _hasPhoto,
 * Initials, IsTalking and the width.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace Cyvitec.Windows.Controls
{
    public sealed class AvatarView : Grid
    {
        /// <summary>
        /// Only a PhotoUrl change triggers loading; changes to Initials and IsTalking only restyle.
        /// </summary>
        public static readonly DependencyProperty PhotoUrlProperty =
            DependencyProperty.Register(nameof(PhotoUrl), typeof(string), typeof(AvatarView),
                new PropertyMetadata(null, PhotoChanged));
        public static readonly DependencyProperty InitialsProperty =
            DependencyProperty.Register(nameof(Initials), typeof(string), typeof(AvatarView),
                new PropertyMetadata(string.Empty, AppearanceChanged));
        public static readonly DependencyProperty IsTalkingProperty =
            DependencyProperty.Register(nameof(IsTalking), typeof(bool), typeof(AvatarView),
                new PropertyMetadata(false, AppearanceChanged));
        private readonly Ellipse _frame = new Ellipse
        {
            Fill = new SolidColorBrush(Color.FromRgb(32, 66, 74))
        };
        private readonly TextBlock _fallback = new TextBlock
        {
            Foreground = Brushes.White,
            FontWeight = FontWeights.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        /// <summary>
        /// The 3 px margin keeps the photo inside the frame stroke. It is added last, so it covers
        /// the initials.
        /// </summary>
        private readonly Ellipse _photo = new Ellipse
        {
            Margin = new Thickness(3),
            IsHitTestVisible = false
        };
        /// <summary>
        /// The bitmap currently being loaded; event handlers compare their sender against it to
        /// drop stale events.
        /// </summary>
        private BitmapImage _bitmap;
        /// <summary>
        /// True only after a bitmap with a nonzero pixel width has been applied; it decides whether
        /// the initials are hidden.
        /// </summary>
        private bool _hasPhoto;
        public string PhotoUrl { get => (string)GetValue(PhotoUrlProperty); set => SetValue(PhotoUrlProperty, value); }
        public string Initials { get => (string)GetValue(InitialsProperty); set => SetValue(InitialsProperty, value); }
        public bool IsTalking { get => (bool)GetValue(IsTalkingProperty); set => SetValue(IsTalkingProperty, value); }
        public AvatarView()
        {
            Children.Add(_frame);
            Children.Add(_fallback);
            Children.Add(_photo);
            // Loading waits for Loaded, because PhotoChanged skips unloaded controls.
            Loaded += delegate { LoadPhoto(); };
            Unloaded += delegate { ReleasePhoto(); };
            SizeChanged += delegate { UpdateAppearance(); };
            UpdateAppearance();
        }
        private static void PhotoChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            AvatarView avatar = (AvatarView)sender;
            // A URL set before loading is stored and picked up by the Loaded handler.
            if (avatar.IsLoaded) avatar.LoadPhoto();
        }
        private static void AppearanceChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            ((AvatarView)sender).UpdateAppearance();
        }
        private void ReleasePhoto()
        {
            if (_bitmap != null)
            {
                // Unhooking the handlers and clearing _bitmap makes any later event from this
                // bitmap a no-op.
                _bitmap.DownloadCompleted -= PhotoReady;
                _bitmap.DownloadFailed -= PhotoFailed;
                _bitmap.DecodeFailed -= PhotoFailed;
                _bitmap = null;
            }
            _hasPhoto = false;
            _photo.Fill = null;
            UpdateAppearance();
        }
        private void LoadPhoto()
        {
            ReleasePhoto();
            Uri address;
            // A null, relative or non-web address leaves the initials fallback showing.
            if (!Uri.TryCreate(PhotoUrl, UriKind.Absolute, out address) ||
                (address.Scheme != Uri.UriSchemeHttps && address.Scheme != Uri.UriSchemeHttp)) return;
            try
            {
                BitmapImage bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.CacheOption = BitmapCacheOption.Default;
                // Decoding at 192 px wide bounds memory use; with only the width set, WPF scales
                // the height to keep the aspect ratio.
                bitmap.DecodePixelWidth = 192;
                bitmap.UriSource = address;
                bitmap.EndInit();
                _bitmap = bitmap;
                // The handlers attach after EndInit. If the image is not downloading, no
                // DownloadCompleted will arrive, so PhotoReady is called directly.
                bitmap.DownloadCompleted += PhotoReady;
                bitmap.DownloadFailed += PhotoFailed;
                bitmap.DecodeFailed += PhotoFailed;
                if (!bitmap.IsDownloading) PhotoReady(bitmap, EventArgs.Empty);
            }
            catch { ReleasePhoto(); }
        }
        private void PhotoReady(object sender, EventArgs args)
        {
            // Events from a released or replaced bitmap are ignored.
            if (!ReferenceEquals(sender, _bitmap)) return;
            try
            {
                // A zero pixel width counts as no photo. An exception while reading the bitmap
                // falls back to the initials.
                _hasPhoto = _bitmap.PixelWidth > 0;
                _photo.Fill = _hasPhoto ? new ImageBrush(_bitmap) { Stretch = Stretch.UniformToFill } : null;
            }
            catch { ReleasePhoto(); }
            UpdateAppearance();
        }
        private void PhotoFailed(object sender, ExceptionEventArgs args)
        {
            // A download or decode failure on the current bitmap reverts to the initials.
            if (ReferenceEquals(sender, _bitmap)) ReleasePhoto();
        }
        private void UpdateAppearance()
        {
            _fallback.Text = Initials ?? string.Empty;
            // The font size is 34% of the width, clamped to 14..34. For example, width 64 gives
            // 21.76 and width 30 gives 14.
            _fallback.FontSize = Math.Max(14, Math.Min(34, ActualWidth * .34));
            _fallback.Visibility = _hasPhoto ? Visibility.Collapsed : Visibility.Visible;
            // Shows a gold 3 px ring while talking and a thin cyan ring otherwise. A new brush is
            // created on each call.
            _frame.Stroke = IsTalking ? Brushes.Gold : new SolidColorBrush(Color.FromRgb(85, 243, 255));
            _frame.StrokeThickness = IsTalking ? 3 : 1.3;
        }
    }
}
