/*
 * Draws a two-channel peak meter from AudioMeterState snapshots passed to Update, and paints it in
 * OnRender. Update keeps a slowly decaying held peak per channel and clears it when the source or
 * its user id changes. It also rebuilds the tooltip from the raw state and requests a redraw.
 * OnRender splits the width into two bars, and Draw maps each held peak onto a 26-segment column
 * covering the top 60 dB.
 */
using System;
using System.Windows;
using System.Windows.Media;
using Cyvitec.Windows.Models;

namespace Cyvitec.Windows.Controls
{
    public sealed class AudioLevelMeters : FrameworkElement
    {
        private static readonly Typeface Font = new Typeface("Segoe UI");
        /// <summary>
        /// Held peaks, in the same units as state.LeftPeak and RightPeak. Each Update multiplies
        /// the old value by .80, so a silent channel falls off gradually: 0.5, then 0.4, then 0.32.
        /// </summary>
        private double _left, _right;
        private bool _leftClip, _rightClip;
        private AudioMeterSource _source;
        private int _sourceUserId;
        public void Update(AudioMeterState state)
        {
            // A different source or user drops the held peaks, so the previous speaker's level
            // does not decay into the new one.
            if (_source != state.Source || _sourceUserId != state.SourceUserId)
            {
                _left = _right = 0;
            }
            _source = state.Source;
            _sourceUserId = state.SourceUserId;
            _left = Math.Max(state.LeftPeak, _left * .80);
            _right = Math.Max(state.RightPeak, _right * .80);
            _leftClip = state.LeftClipped;
            _rightClip = state.RightClipped;
            string source = state.Source == AudioMeterSource.Input ? "IN · TX saya · mikrofon setelah volume/gain dan mute"
                : state.Source == AudioMeterSource.Output ? "OUT · suara pembicara aktif" : "Menunggu transmisi";
            // The dBFS figures use the current raw peaks, not the held values that drive the bars.
            ToolTip = source + "\nL: " + Level(state.LeftPeak) + " dBFS" + (_leftClip ? " · CLIP" : "")
                + "\nR: " + Level(state.RightPeak) + " dBFS" + (_rightClip ? " · CLIP" : "")
                + "\nAudio mono tampil sama pada L/R.\nLampu merah bertahan 1,2 detik saat sampel mendekati batas digital."
                + (state.Source == AudioMeterSource.Output && !state.IndependentOutput ? "\nSesi volume Windows belum tersedia; volume memakai gain SDK sementara." : "");
            InvalidateVisual();
        }
        /// <summary>
        /// Peaks at or below 1e-6 show as minus infinity instead of a huge negative number. Other
        /// values print with one decimal in invariant culture.
        /// </summary>
        private static string Level(double value) => value <= .000001 ? "−∞" : AudioMeterState.Decibels(value).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            // The transparent fill makes the whole area hit-testable, so the tooltip also appears
            // over the gaps between bars.
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
            // The 18 px are the 5 px left margin, an 8 px gap and a 5 px right margin. For
            // example, ActualWidth 40 gives bars 11 px wide at x=5 and x=24. The floors keep the
            // bars drawable when the control is tiny.
            double width = Math.Max(8, (ActualWidth - 18) / 2);
            double height = Math.Max(20, ActualHeight - 34);
            Draw(dc, 5, width, height, _left, _leftClip, "L");
            Draw(dc, width + 13, width, height, _right, _rightClip, "R");
        }
        private void Draw(DrawingContext dc, double x, double width, double height, double peak, bool clip, string label)
        {
            dc.DrawRectangle(clip ? Brushes.Red : Brushes.DimGray, null, new Rect(x, 2, width, 4));
            // Maps -60..0 dB onto 0..1. For example, -15 dB gives .75, which lights the segments
            // where (i+1)/26 <= .75, the bottom 19.
            double linear = Math.Max(0, Math.Min(1, (AudioMeterState.Decibels(peak) + 60) / 60));
            const int segments = 26;
            double segmentHeight = height / segments;
            for (int i = 0; i < segments; i++)
            {
                bool lit = (i + 1) / (double)segments <= linear;
                // The top two lit segments are red, the next four gold, and the rest lime.
                Brush brush = !lit ? Brushes.DarkSlateGray
                    : i >= segments - 2 ? Brushes.Red
                    : i >= segments - 6 ? Brushes.Gold : Brushes.Lime;
                // Segment i counts up from the bottom, below the 13 px band that holds the clip
                // strip. Each segment loses 1 px to leave a gap.
                dc.DrawRectangle(brush, null, new Rect(x, 13 + height - (i + 1) * segmentHeight, width, Math.Max(1, segmentHeight - 1)));
            }
            FormattedText text = new FormattedText(label, System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, Font, 8, Brushes.Cyan, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            // Centres the channel label under its bar.
            dc.DrawText(text, new Point(x + (width - text.Width) / 2, height + 17));
        }
    }
}
