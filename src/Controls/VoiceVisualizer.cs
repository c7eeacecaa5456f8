/*
 * Animates 64 rays around the centre over a mirrored horizontal waveform, driven by level samples
 * pushed through SetAudioState. Each sample records the level and its time. Every 32 ms, Animate
 * eases a global envelope toward that level while the sample is under 180 ms old. It refreshes
 * random per-ray and per-column targets every 64 ms and eases the displayed values toward them.
 * OnRender reads only those arrays and the envelope. UpdateTimer runs after every visibility
 * change, window-state change, sample and tick, so the timer stops once the envelope falls below
 * .008 or the control is hidden or minimized.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace Cyvitec.Windows.Controls
{
    /// <summary>
    /// Radial voice wave. The timer is fully gated: it runs only while a transmission is observed
    /// and while the visualizer is visible and its window is not minimized.
    /// </summary>
    public sealed class VoiceVisualizer : FrameworkElement
    {
        private const int RayCount = 64;
        private const int WaveColumns = 56;
        private readonly DispatcherTimer _timer;
        private readonly LinearGradientBrush _waveBrush;
        /// <summary>
        /// Current ray lengths in 0..1, eased toward _targets. _bias gives each ray a fixed scale
        /// in .68..1.10, so the rays stay uneven.
        /// </summary>
        private readonly double[] _levels = new double[RayCount];
        private readonly double[] _targets = new double[RayCount];
        private readonly double[] _bias = new double[RayCount];
        /// <summary>
        /// Column values eased toward _waveTargets; multiplying by the fixed _waveProfile gives
        /// pixel half-heights.
        /// </summary>
        private readonly double[] _waves = new double[WaveColumns];
        private readonly double[] _waveTargets = new double[WaveColumns];
        private readonly Pen[] _rays = new Pen[RayCount];
        /// <summary>
        /// Precomputed unit direction of each ray.
        /// </summary>
        private readonly double[] _cos = new double[RayCount];
        private readonly double[] _sin = new double[RayCount];
        private readonly double[] _waveProfile = new double[WaveColumns];
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private double _level, _envelope;
        /// <summary>
        /// Times in _clock milliseconds of the last target refresh and of the last SetAudioState
        /// call.
        /// </summary>
        private long _targetAt, _sampleAt;
        private bool _active;
        private int _speakerId;
        /// <summary>
        /// Window whose StateChanged is subscribed while loaded, so minimizing it stops the timer.
        /// </summary>
        private Window _window;
        /// <summary>
        /// Generator state with a fixed seed, so each instance gets the same ray biases and noise
        /// sequence.
        /// </summary>
        private uint _noise = 0x51BA7A31;
        public VoiceVisualizer()
        {
            IsHitTestVisible = false;
            for (int i = 0; i < RayCount; i++)
            {
                _bias[i] = .68 + NextNoise() * .42;
                // Pens are frozen with RayColor at time zero and never recoloured. OnRender moves
                // the colours around the ring by rotating which pen each ray uses.
                _rays[i] = new Pen(new SolidColorBrush(RayColor(i, 0)), 2.2)
                { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
                _rays[i].Freeze();
                // Ray 0 points straight up, and the index runs clockwise on screen because y grows
                // downward.
                double angle = -Math.PI / 2 + i * Math.PI * 2 / RayCount;
                _cos[i] = Math.Cos(angle); _sin[i] = Math.Sin(angle);
            }
            for (int i = 0; i < WaveColumns; i++) _waveProfile[i] = WaveProfile(i);
            _waveBrush = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0) };
            _waveBrush.GradientStops.Add(new GradientStop(Color.FromRgb(85, 255, 241), 0));
            _waveBrush.GradientStops.Add(new GradientStop(Color.FromRgb(255, 216, 74), .34));
            _waveBrush.GradientStops.Add(new GradientStop(Color.FromRgb(76, 255, 114), .68));
            _waveBrush.GradientStops.Add(new GradientStop(Color.FromRgb(85, 255, 241), 1));
            _waveBrush.Freeze();
            _timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(32) };
            _timer.Tick += Animate;
            Loaded += delegate
            {
                _window = Window.GetWindow(this);
                if (_window != null) _window.StateChanged += WindowStateChanged;
                UpdateTimer();
            };
            Unloaded += delegate
            {
                _timer.Stop();
                if (_window != null) _window.StateChanged -= WindowStateChanged;
                _window = null;
            };
            IsVisibleChanged += delegate { UpdateTimer(); };
        }
        public void SetAudioState(int speakerId, bool active, double level)
        {
            // A new speaker resets every animated value so its animation starts from rest. A
            // _targetAt of 0 makes the next tick refresh the targets once the clock has passed 64
            // ms.
            if (_speakerId != speakerId)
            {
                _speakerId = speakerId;
                _envelope = 0;
                Array.Clear(_levels, 0, RayCount);
                Array.Clear(_targets, 0, RayCount);
                Array.Clear(_waves, 0, WaveColumns);
                Array.Clear(_waveTargets, 0, WaveColumns);
                _targetAt = 0;
                InvalidateVisual();
            }
            _active = active;
            // Inactive input counts as silence, and the level is clamped to 0..1.
            _level = active ? Clamp(level) : 0;
            _sampleAt = _clock.ElapsedMilliseconds;
            UpdateTimer();
        }
        private void WindowStateChanged(object sender, EventArgs args) { UpdateTimer(); }
        private void UpdateTimer()
        {
            bool visible = IsLoaded && IsVisible && (_window == null ||
                _window.WindowState != WindowState.Minimized);
            // A sample is fresh only if it is active, above .008 and under 180 ms old. Without
            // one, the timer keeps running only until the envelope has decayed.
            bool sampleFresh = _active && _level > .008 && _clock.ElapsedMilliseconds - _sampleAt < 180;
            if (visible && (sampleFresh || _envelope > .008)) _timer.Start(); else _timer.Stop();
        }
        private void Animate(object sender, EventArgs args)
        {
            long now = _clock.ElapsedMilliseconds;
            double target = _active && now - _sampleAt < 180 ? _level : 0;
            // Easing is asymmetric: a rise closes 86% of the gap per tick and a fall 44%. From 0
            // toward 1 the envelope goes .86, then .98. When falling from 1 it is multiplied by
            // .56 each tick and drops below .008 after 9 ticks, about 0.3 s.
            _envelope += (target - _envelope) * (target > _envelope ? .86 : .44);
            // Targets change at most every 64 ms while easing runs every tick, so the bars glide
            // between random targets instead of jumping.
            if (now - _targetAt >= 64)
            {
                UpdateTargets(now, target);
                _targetAt = now;
            }
            for (int i = 0; i < RayCount; i++)
                _levels[i] += (_targets[i] - _levels[i]) * (_targets[i] > _levels[i] ? .82 : .36);
            for (int i = 0; i < WaveColumns; i++)
                _waves[i] += (_waveTargets[i] - _waves[i]) * (_waveTargets[i] > _waves[i] ? .58 : .28);
            InvalidateVisual();
            // Re-evaluated after every tick, so the timer stops itself once the sample goes stale
            // and the envelope dies out.
            UpdateTimer();
        }
        private void UpdateTargets(long now, double measured)
        {
            double average = 0;
            for (int i = 0; i < WaveColumns; i++)
            {
                // Each column's base is random in .24..1.20, with about a 6% chance of an extra
                // .38 spike.
                _waveTargets[i] = .24 + NextNoise() * .96;
                if (NextNoise() > .94) _waveTargets[i] += .38;
                average += _waveTargets[i];
            }
            average /= WaveColumns;
            // Divides by the average so the columns' mean before clamping equals the boost, which
            // rises on a 1.65 power curve. A measured value of .06 or less gives 0 (flat), and 1
            // gives .82.
            double waveBoost = Math.Pow(Clamp((measured - .06) / .94), 1.65) * .82 / average;
            for (int i = 0; i < WaveColumns; i++) _waveTargets[i] = Clamp(_waveTargets[i] * waveBoost);
            // A hotspot sweeps around at 74 degrees per second; rays within 78 degrees of it get
            // up to .48 extra.
            double spinnerAngle = now / 1000.0 * 74.0 % 360.0;
            for (int i = 0; i < RayCount; i++)
            {
                double distance = Math.Abs(i * 360.0 / RayCount - spinnerAngle);
                distance = Math.Min(distance, 360.0 - distance);
                double random = NextNoise();
                // For example, random .5 right at the hotspot gives .02+.25+.48 = .75, and at 78
                // degrees or more away gives .27. A random value above .78 adds .32.
                double shape = .02 + .50 * random + .48 * Math.Max(0, 1 - distance / 78.0)
                    + (random > .78 ? .32 : 0);
                _targets[i] = Clamp(shape * _bias[i] * measured);
            }
        }
        protected override void OnRender(DrawingContext drawing)
        {
            base.OnRender(drawing);
            // The threshold matches the one that stops the timer, so the frame drawn after the
            // last tick is blank.
            if (_envelope <= .008 || ActualWidth <= 0 || ActualHeight <= 0) return;
            double cx = ActualWidth / 2, cy = ActualHeight / 2;
            StreamGeometry mirroredWave = new StreamGeometry();
            using (StreamGeometryContext wave = mirroredWave.Open())
            {
                for (int c = 0; c < WaveColumns; c++)
                {
                    // Traces the top edge left to right at cy minus the height, then the bottom
                    // edge right to left mirrored below, forming one closed filled figure.
                    Point point = new Point(c * ActualWidth / (WaveColumns - 1), cy - WaveHeight(c));
                    if (c == 0) wave.BeginFigure(point, true, true); else wave.LineTo(point, true, false);
                }
                for (int c = WaveColumns - 1; c >= 0; c--)
                    wave.LineTo(new Point(c * ActualWidth / (WaveColumns - 1), cy + WaveHeight(c)), true, false);
            }
            mirroredWave.Freeze();
            // Opacity scales with the envelope from .13 to .35.
            drawing.PushOpacity(.13 + _envelope * .22);
            drawing.DrawGeometry(_waveBrush, null, mirroredWave);
            drawing.Pop();
            double circleRadius = Math.Min(ActualHeight, ActualWidth) * .5;
            // Rays start on a circle of radius 47, reduced to 74% of half the smaller side on
            // small controls.
            double start = Math.Min(47, circleRadius * .74);
            for (int i = 0; i < RayCount; i++)
            {
                double shaped = _levels[i] * _envelope;
                // Length is a 3.5 px stub plus up to 29 px. The min(1, envelope*12) factor fades
                // everything out as the envelope drops below 1/12.
                double length = (3.5 + 29 * shaped) * Math.Min(1, _envelope * 12);
                Point inner = new Point(cx + _cos[i] * start, cy + _sin[i] * start);
                Point outer = new Point(cx + _cos[i] * (start + length), cy + _sin[i] * (start + length));
                // Advancing the pen index every 112 ms walks the colours around the ring; all 64
                // steps take about 7.2 s.
                int rotatedIndex = (i + (int)(_clock.ElapsedMilliseconds / 112)) % RayCount;
                drawing.DrawLine(_rays[rotatedIndex], inner, outer);
            }
        }
        private double WaveHeight(int column)
        {
            return _waves[column] * _waveProfile[column];
        }
        private static double WaveProfile(int column)
        {
            double x = column / (double)(WaveColumns - 1);
            // A sine hump that is zero at both ends, times Gaussian lobes centred at .27 and .73,
            // with the middle pulled down to 38% of its value. 34 is the maximum pixel scale.
            double vertical = Math.Pow(Math.Max(0, Math.Sin(Math.PI * x)), .72);
            double left = Math.Exp(-Math.Pow((x - .27) / .135, 2));
            double right = Math.Exp(-Math.Pow((x - .73) / .135, 2));
            double centerHole = 1 - .62 * Math.Exp(-Math.Pow((x - .5) / .115, 2));
            return (34 * vertical) * (.16 + .84 * Math.Max(left, right)) * centerHole;
        }
        private static Color RayColor(int index, long now)
        {
            Color[] palette = { Color.FromRgb(85, 255, 241), Color.FromRgb(255, 216, 74), Color.FromRgb(76, 255, 114) };
            // phase runs over 0..3, selects an adjacent palette pair, and its fraction blends
            // them. For example, index 16 at time 0 gives .25*3 = .75, which is 75% of the way
            // from cyan to yellow.
            double phase = (index / (double)RayCount + (now % 7200) / 7200.0) % 1 * palette.Length;
            Color from = palette[(int)phase], to = palette[((int)phase + 1) % palette.Length];
            double local = phase - Math.Floor(phase);
            return Color.FromRgb((byte)(from.R + (to.R - from.R) * local),
                (byte)(from.G + (to.G - from.G) * local), (byte)(from.B + (to.B - from.B) * local));
        }
        private double NextNoise()
        {
            // A linear congruential step; the unchecked uint arithmetic wraps modulo 2^32. Bits 8
            // to 31 are scaled to 0..1 inclusive.
            _noise = unchecked(_noise * 1664525 + 1013904223);
            return ((_noise >> 8) & 0xffffff) / 16777215.0;
        }
        private static double Clamp(double value) { return Math.Max(0, Math.Min(1, value)); }
    }
}
