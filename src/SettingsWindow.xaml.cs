/*
 * Runs a modal settings dialog for audio devices, volume, push-to-talk mode and the push-to-talk
 * hotkey, and returns the result through SavedSettings and DialogResult. The constructor fills the
 * controls from the passed settings and binds both volume sliders two-way to the shared audio
 * state. Hotkey recording is a small state machine: BeginCapture sets _capturingHotkey, then three
 * listeners (the routed preview key handler, the InputManager pre-process hook and the Win32
 * message hook) feed keys into the same capture logic. The first listener that finishes a capture
 * calls EndCapture, so the others see the flag cleared and ignore the rest of that key event.
 * Saving builds a fresh settings object from the controls and persists it before closing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Cyvitec.Windows.Models;
using Cyvitec.Windows.Services;

namespace Cyvitec.Windows
{
    public partial class SettingsWindow : Window
    {
        private readonly WindowsSettingsStore _settingsStore;
        private readonly WindowsSettings _settings;
        /// <summary>
        /// Shared with the caller; the sliders write straight into it, so volume changes reach it
        /// before Save or Cancel is pressed.
        /// </summary>
        private readonly AudioControlState _audio;
        /// <summary>
        /// True only between BeginCapture and EndCapture; every capture handler returns at once
        /// while it is false.
        /// </summary>
        private bool _capturingHotkey;
        /// <summary>
        /// Modifiers pressed since capture began, kept so that releasing one with no other key
        /// pressed can record a modifier-only hotkey such as "Ctrl+Shift".
        /// </summary>
        private ModifierKeys _recordedModifiers;

        public SettingsWindow(WindowsSettings settings, AudioControlState audio)
        {
            InitializeComponent();
            _settingsStore = new WindowsSettingsStore();
            _settings = settings;
            _audio = audio;
            DataContext = audio;
            // Two-way binding lets slider moves update audio.Input and audio.Output directly, not
            // only on save.
            InputVolumeSlider.SetBinding(System.Windows.Controls.Primitives.RangeBase.ValueProperty, new System.Windows.Data.Binding("Input") { Source = audio, Mode = System.Windows.Data.BindingMode.TwoWay });
            OutputVolumeSlider.SetBinding(System.Windows.Controls.Primitives.RangeBase.ValueProperty, new System.Windows.Data.Binding("Output") { Source = audio, Mode = System.Windows.Data.BindingMode.TwoWay });
            InputVolumeSlider.ValueChanged += VolumeSlider_ValueChanged;
            OutputVolumeSlider.ValueChanged += VolumeSlider_ValueChanged;
            // Devices are loaded before LoadSettings, which does not touch the device boxes;
            // LoadAudioDevices picks the saved device itself.
            LoadAudioDevices();
            LoadSettings();
            // handledEventsToo is true so key presses are still seen after a child control has
            // marked them handled.
            AddHandler(Keyboard.PreviewKeyDownEvent, new KeyEventHandler(CaptureHotkey_PreviewKeyDown), true);
            // The HwndSource only exists once the native window is created, so the message hook
            // can only be attached from SourceInitialized.
            SourceInitialized += (sender, args) => { if (PresentationSource.FromVisual(this) is System.Windows.Interop.HwndSource source) source.AddHook(CaptureHotkey_WindowMessage); };
            // Detaches the handler from the application-wide InputManager if the window closes
            // mid-capture.
            Closed += (sender, args) => EndCapture();
        }

        public WindowsSettings SavedSettings { get; private set; }

        private void LoadAudioDevices()
        {
            IList<AudioDeviceOption> inputDevices;
            IList<AudioDeviceOption> outputDevices;
            // Any failure while listing devices replaces both lists with the single fallback
            // entry, so the combo boxes are never empty.
            try
            {
                inputDevices = AudioDeviceService.GetInputDevices();
                outputDevices = AudioDeviceService.GetOutputDevices();
            }
            catch
            {
                inputDevices = CreateDefaultDevices();
                outputDevices = CreateDefaultDevices();
            }

            InputDeviceComboBox.ItemsSource = inputDevices;
            OutputDeviceComboBox.ItemsSource = outputDevices;
            InputDeviceComboBox.SelectedItem = FindDevice(inputDevices, _settings.InputDeviceId, _settings.InputDeviceName);
            OutputDeviceComboBox.SelectedItem = FindDevice(outputDevices, _settings.OutputDeviceId, _settings.OutputDeviceName);
        }

        private void LoadSettings()
        {
            // Any mode other than exactly "Toggle", including null, selects Hold.
            HoldModeRadio.IsChecked = _settings.PttMode != "Toggle";
            ToggleModeRadio.IsChecked = _settings.PttMode == "Toggle";
            SetHotkey(_settings.PttHotkey);
            SelfTxSoundsCheckBox.IsChecked = _settings.SelfTxSounds;
            RemoteTxSoundCheckBox.IsChecked = _settings.RemoteTxReleaseSound;
            RefreshVolumeLabels();
        }

        private static IList<AudioDeviceOption> CreateDefaultDevices()
        {
            return new List<AudioDeviceOption> { new AudioDeviceOption { Id = -1, Name = "Perangkat bawaan Windows" } };
        }

        /// <summary>
        /// Matches on id and name first, then on name alone, so a device that kept its name but got
        /// a new id is still found; otherwise the first entry is used, which needs the list to hold
        /// at least one item.
        /// </summary>
        private static AudioDeviceOption FindDevice(IList<AudioDeviceOption> devices, int savedId, string savedName)
        {
            AudioDeviceOption exact = devices.FirstOrDefault(item => item.Id == savedId && string.Equals(item.Name, savedName, StringComparison.OrdinalIgnoreCase));
            if (exact == null)
            {
                exact = devices.FirstOrDefault(item => string.Equals(item.Name, savedName, StringComparison.OrdinalIgnoreCase));
            }
            return exact ?? devices.First();
        }

        private void VolumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            RefreshVolumeLabels();
        }

        private void RefreshVolumeLabels()
        {
            // Returns early while either text element is null, so it can run before both labels
            // are available.
            if (InputVolumeText == null || OutputVolumeText == null)
            {
                return;
            }

            // Math.Round uses banker's rounding by default, so 42.5 shows as "42%" and 43.5 as
            // "44%".
            InputVolumeText.Text = Math.Round(InputVolumeSlider.Value) + "%";
            OutputVolumeText.Text = Math.Round(OutputVolumeSlider.Value) + "%";
        }

        private void CaptureHotkey_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (!_capturingHotkey)
            {
                return;
            }

            // While Alt is held WPF reports Key.System and puts the real key in SystemKey; e.g.
            // Alt+F4 arrives as Key.System with SystemKey F4.
            Key key = e.Key == Key.System ? e.SystemKey : e.Key;
            if (key == Key.Escape)
            {
                EndCapture();
                e.Handled = true;
                return;
            }

            // A modifier press alone never ends capture; it only adds to _recordedModifiers and
            // waits for a main key or a modifier release.
            if (IsModifierKey(key))
            {
                _recordedModifiers |= ModifierForKey(key);
                e.Handled = true;
                return;
            }

            switch (key)
            {
                case Key.None:
                case Key.System:
                case Key.ImeProcessed:
                case Key.DeadCharProcessed:
                    break;
                default:
                    // Auto-repeat events are swallowed without recording, so holding a key does
                    // not re-run capture.
                    if (e.IsRepeat)
                    {
                        break;
                    }
                    // Uses the live Keyboard.Modifiers rather than _recordedModifiers, so the
                    // result reflects what is held at the moment the main key goes down.
                    string candidate = BuildHotkey(Keyboard.Modifiers, key);
                    if (!string.IsNullOrWhiteSpace(candidate))
                    {
                        SetHotkey(candidate);
                    }
                    EndCapture();
                    break;
            }
            e.Handled = true;
        }

        /// <summary>
        /// Sees raw key events before routing, so keys that a focused control or the system would
        /// otherwise consume still reach the capture logic.
        /// </summary>
        private void CaptureHotkey_PreProcessInput(object sender, PreProcessInputEventArgs args)
        {
            if (!_capturingHotkey)
            {
                return;
            }

            if (!(args.StagingItem.Input is KeyEventArgs keyEvent))
            {
                return;
            }

            if (keyEvent.RoutedEvent == Keyboard.PreviewKeyDownEvent)
            {
                CaptureHotkey_PreviewKeyDown(this, keyEvent);
            }
            else if (keyEvent.RoutedEvent == Keyboard.PreviewKeyUpEvent)
            {
                // Key-up events are used only to finish a modifier-only capture.
                CompleteModifierCapture(keyEvent.Key == Key.System ? keyEvent.SystemKey : keyEvent.Key, keyEvent);
            }
        }

        private void CompleteModifierCapture(Key key, KeyEventArgs keyEvent)
        {
            // Only completes when capture is active, the released key is a modifier and at least
            // one modifier was recorded; e.g. press Ctrl, press Alt, release Alt gives "Ctrl+Alt".
            if (!_capturingHotkey || !IsModifierKey(key) || _recordedModifiers == ModifierKeys.None)
            {
                return;
            }

            HotkeyTextBox.Text = ModifierHotkey(_recordedModifiers);
            EndCapture();
            // keyEvent is null when called from the Win32 hook, which sets its own handled flag
            // instead.
            if (keyEvent != null)
            {
                keyEvent.Handled = true;
            }
        }

        /// <summary>
        /// Native fallback for key messages that may never reach WPF key events; it mirrors the
        /// routed handler's rules using virtual-key codes from wParam.
        /// </summary>
        private IntPtr CaptureHotkey_WindowMessage(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (!_capturingHotkey)
            {
                return IntPtr.Zero;
            }

            const int WM_KEYDOWN = 0x0100;
            const int WM_SYSKEYDOWN = 0x0104;
            const int WM_KEYUP = 0x0101;
            const int WM_SYSKEYUP = 0x0105;
            if (message != WM_KEYDOWN && message != WM_SYSKEYDOWN && message != WM_KEYUP && message != WM_SYSKEYUP)
            {
                return IntPtr.Zero;
            }

            Key key = KeyInterop.KeyFromVirtualKey(wParam.ToInt32());
            if (message == WM_KEYUP || message == WM_SYSKEYUP)
            {
                if (IsModifierKey(key) && _recordedModifiers != ModifierKeys.None)
                {
                    CompleteModifierCapture(key, null);
                    handled = true;
                }
                return IntPtr.Zero;
            }

            if (key == Key.Escape)
            {
                EndCapture();
                handled = true;
                return IntPtr.Zero;
            }

            // Modifier key-downs are recorded but left unhandled so WPF still tracks modifier
            // state for Keyboard.Modifiers.
            if (IsModifierKey(key))
            {
                _recordedModifiers |= ModifierForKey(key);
                return IntPtr.Zero;
            }

            if (key == Key.None)
            {
                return IntPtr.Zero;
            }

            // Bit 30 of lParam is the previous key state; it is set when the key was already down,
            // i.e. on auto-repeat.
            const long repeatFlag = 1L << 30;
            if ((lParam.ToInt64() & repeatFlag) != 0)
            {
                handled = true;
                return IntPtr.Zero;
            }

            string hotkey = BuildHotkey(Keyboard.Modifiers, key);
            SetHotkey(hotkey);
            EndCapture();
            handled = true;
            return IntPtr.Zero;
        }

        /// <summary>
        /// Normalises a stored hotkey string and shows it; blank or null becomes "Space", and an
        /// unparseable or modifier-only final part falls back to Space, so "Ctrl+Foo" or "Ctrl+"
        /// both show "Ctrl+Space".
        /// </summary>
        private void SetHotkey(string value)
        {
            string[] parts = (string.IsNullOrWhiteSpace(value) ? "Space" : value).Split('+');
            // A string made only of modifier names is kept as a modifier-only hotkey, rewritten in
            // the canonical Ctrl, Alt, Shift, Win order.
            if (parts.All(part => part.Equals("Ctrl", StringComparison.OrdinalIgnoreCase)
                || part.Equals("Alt", StringComparison.OrdinalIgnoreCase)
                || part.Equals("Shift", StringComparison.OrdinalIgnoreCase)
                || part.Equals("Win", StringComparison.OrdinalIgnoreCase)))
            {
                ModifierKeys modifierHotkey = ModifierKeys.None;
                foreach (string part in parts)
                {
                    modifierHotkey |= part.Equals("Ctrl", StringComparison.OrdinalIgnoreCase) ? ModifierKeys.Control
                        : part.Equals("Alt", StringComparison.OrdinalIgnoreCase) ? ModifierKeys.Alt
                        : part.Equals("Shift", StringComparison.OrdinalIgnoreCase) ? ModifierKeys.Shift
                        : ModifierKeys.Windows;
                }
                HotkeyTextBox.Text = ModifierHotkey(modifierHotkey);
                return;
            }

            Key key;
            // Only the last part is parsed as the key, case-insensitively; "ctrl+shift+f5" shows
            // as "Ctrl+Shift+F5".
            if (!Enum.TryParse(parts.Last(), true, out key) || IsModifierKey(key) || key == Key.None || key == Key.System)
            {
                key = Key.Space;
            }
            // Modifier names are collected from every part, so their order or repeats in the input
            // do not matter.
            ModifierKeys modifiers = ModifierKeys.None;
            if (parts.Any(part => part.Equals("Ctrl", StringComparison.OrdinalIgnoreCase))) modifiers |= ModifierKeys.Control;
            if (parts.Any(part => part.Equals("Alt", StringComparison.OrdinalIgnoreCase))) modifiers |= ModifierKeys.Alt;
            if (parts.Any(part => part.Equals("Shift", StringComparison.OrdinalIgnoreCase))) modifiers |= ModifierKeys.Shift;
            if (parts.Any(part => part.Equals("Win", StringComparison.OrdinalIgnoreCase))) modifiers |= ModifierKeys.Windows;
            HotkeyTextBox.Text = BuildHotkey(modifiers, key);
        }

        private void HotkeyTextBox_PreviewMouseDown(object sender, MouseButtonEventArgs args)
        {
            BeginCapture();
        }

        private void CaptureHotkey_Click(object sender, RoutedEventArgs args)
        {
            BeginCapture();
        }

        /// <summary>
        /// Clears any modifiers from an earlier attempt so each recording starts fresh.
        /// </summary>
        private void BeginCapture()
        {
            _recordedModifiers = ModifierKeys.None;
            // Subscribes only on the first call, so repeated clicks while capturing never add the
            // handler twice.
            if (!_capturingHotkey)
            {
                InputManager.Current.PreProcessInput += CaptureHotkey_PreProcessInput;
            }
            _capturingHotkey = true;
            CaptureHotkeyButton.Content = "TEKAN TOMBOL…";
            HotkeyTextBox.Focus();
            // Re-applies keyboard focus after the current click has been processed, in case mouse
            // handling moves focus away from the text box.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() =>
            {
                if (_capturingHotkey)
                {
                    Keyboard.Focus(HotkeyTextBox);
                }
            }));
        }

        /// <summary>
        /// Can be called when not capturing; removing a handler that is not attached has no effect,
        /// and the button label is reset either way.
        /// </summary>
        private void EndCapture()
        {
            _capturingHotkey = false;
            InputManager.Current.PreProcessInput -= CaptureHotkey_PreProcessInput;
            CaptureHotkeyButton.Content = "REKAM HOTKEY";
        }

        private void ResetHotkey_Click(object sender, RoutedEventArgs args)
        {
            EndCapture();
            SetHotkey("Space");
        }

        private static bool IsModifierKey(Key key)
        {
            return key == Key.LeftCtrl || key == Key.RightCtrl
                || key == Key.LeftAlt || key == Key.RightAlt
                || key == Key.LeftShift || key == Key.RightShift
                || key == Key.LWin || key == Key.RWin;
        }

        private static ModifierKeys ModifierForKey(Key key)
        {
            if (key == Key.LeftCtrl || key == Key.RightCtrl)
            {
                return ModifierKeys.Control;
            }
            if (key == Key.LeftAlt || key == Key.RightAlt)
            {
                return ModifierKeys.Alt;
            }
            if (key == Key.LeftShift || key == Key.RightShift)
            {
                return ModifierKeys.Shift;
            }
            if (key == Key.LWin || key == Key.RWin)
            {
                return ModifierKeys.Windows;
            }
            return ModifierKeys.None;
        }

        private static string ModifierHotkey(ModifierKeys modifiers)
        {
            var parts = new List<string>();
            if ((modifiers & ModifierKeys.Control) != 0) parts.Add("Ctrl");
            if ((modifiers & ModifierKeys.Alt) != 0) parts.Add("Alt");
            if ((modifiers & ModifierKeys.Shift) != 0) parts.Add("Shift");
            if ((modifiers & ModifierKeys.Windows) != 0) parts.Add("Win");
            return string.Join("+", parts);
        }

        /// <summary>
        /// Modifiers always come out in Ctrl, Alt, Shift, Win order followed by the key, e.g. Shift
        /// and Control with F5 give "Ctrl+Shift+F5", the format SetHotkey parses back.
        /// </summary>
        private static string BuildHotkey(ModifierKeys modifiers, Key key)
        {
            var parts = new List<string>();
            if ((modifiers & ModifierKeys.Control) != 0) parts.Add("Ctrl");
            if ((modifiers & ModifierKeys.Alt) != 0) parts.Add("Alt");
            if ((modifiers & ModifierKeys.Shift) != 0) parts.Add("Shift");
            if ((modifiers & ModifierKeys.Windows) != 0) parts.Add("Win");
            parts.Add(key == Key.Space ? "Space" : key.ToString());
            return string.Join("+", parts);
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Stops any capture in progress so a half-recorded hotkey does not change the text
            // after the values are read.
            EndCapture();
            AudioDeviceOption input = InputDeviceComboBox.SelectedItem as AudioDeviceOption;
            AudioDeviceOption output = OutputDeviceComboBox.SelectedItem as AudioDeviceOption;
            // A missing device selection is saved as id -1 with the fallback label, the same entry
            // CreateDefaultDevices supplies.
            var settings = new WindowsSettings
            {
                InputDeviceId = input == null ? -1 : input.Id,
                InputDeviceName = input == null ? "Perangkat bawaan Windows" : input.Name,
                OutputDeviceId = output == null ? -1 : output.Id,
                OutputDeviceName = output == null ? "Perangkat bawaan Windows" : output.Name,
                InputVolume = (int)Math.Round(InputVolumeSlider.Value),
                OutputVolume = (int)Math.Round(OutputVolumeSlider.Value),
                PttMode = ToggleModeRadio.IsChecked == true ? "Toggle" : "Hold",
                PttHotkey = HotkeyTextBox.Text.Trim(),
                SelfTxSounds = SelfTxSoundsCheckBox.IsChecked == true,
                RemoteTxReleaseSound = RemoteTxSoundCheckBox.IsChecked == true
            };
            try
            {
                // Runs after the object initializer, so whatever it writes into settings is
                // included in what gets saved.
                _audio.CopyTo(settings);
                _settingsStore.Save(settings);
                SavedSettings = settings;
                // SavedSettings and DialogResult are set only after Save succeeds; on failure a
                // warning is shown and the dialog stays open.
                DialogResult = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Pengaturan tidak dapat disimpan. " + ex.Message, "Cyvitec", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove is only valid while the left button is down, hence the check.
            if (e.ChangedButton == MouseButton.Left)
            {
                DragMove();
            }
        }
    }
}
