/*
 * Wraps a native TeamTalk5 client and turns its connection, channel, roster, transmit and audio
 * data into observable models and events for a WPF user interface. A 30 ms dispatcher timer pumps
 * native messages in batches through ProcessMsg, which fires the handlers hooked up in WireEvents.
 * Those handlers rebuild the channel and user collections, and any StateChanged raised during a
 * batch is held back until the batch ends. Channels whose names carry a private prefix are folded
 * into their parent, and their users are merged into the parent's roster. Voice audio blocks from
 * the local microphone or the active speaker drive an audio meter and a smoothed speaker level,
 * which are reported through AudioLevelChanged once per tick. Configure must be called before
 * Connect, and the state becomes Connected only once the server confirms the login, not when the
 * socket connects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using Cyvitec.Windows.Models;
using Cyvitec.Windows.Services;
using BearWare;

namespace Cyvitec.Windows.Voice
{
    /// <summary>
    /// Every member is meant to run on the dispatcher thread that constructed it: both timers are
    /// bound to that dispatcher, and native events fire from ProcessMsg inside the message timer
    /// callback.
    /// </summary>
    public sealed class TeamTalkVoiceClient : IVoiceClient, IDisposable
    {
        /// <summary>
        /// Audio blocks reported under this id count as the local transmit stream, and audio block
        /// events for it are turned on when the sound devices open.
        /// </summary>
        private const int LocalTxUserId = 4098;
        private readonly TeamTalk5 _teamTalk;
        private readonly DispatcherTimer _messageTimer;
        private ServerConnectConfig _config;
        /// <summary>
        /// True from a successful EnsureSoundDevices until CloseSoundDevices; the volume setters,
        /// cue playback and meter updates skip native work while it is false.
        /// </summary>
        private bool _soundReady;
        private bool _disposed;
        /// <summary>
        /// Set only when enabling audio block events for LocalTxUserId succeeded, so
        /// CloseSoundDevices disables only what was actually enabled.
        /// </summary>
        private bool _localTxAudioWatching;
        /// <summary>
        /// Time of the last remote release cue; further cues are suppressed until 120 ms have
        /// passed since it.
        /// </summary>
        private DateTime _lastRemoteCue = DateTime.MinValue;
        /// <summary>
        /// Id of the cue currently playing, stopped before a new cue starts so cues never overlap;
        /// 0 means none.
        /// </summary>
        private int _cuePlaybackId;
        private int _inputLevel;
        private int _activeSpeakerLevel;
        /// <summary>
        /// User whose voice currently drives the speaker level; when it changes, the smoothing and
        /// the level start again from zero.
        /// </summary>
        private int _visualizerUserId;
        private double _smoothedAmplitude;
        /// <summary>
        /// Set whenever a meter or level value changes; ProcessMessages raises AudioLevelChanged at
        /// most once per tick and then clears it.
        /// </summary>
        private bool _audioDirty;
        private DateTime _lastAudioAt = DateTime.MinValue;
        /// <summary>
        /// Reused PCM scratch buffer that only ever grows, so steady streams do not allocate a new
        /// array for each block.
        /// </summary>
        private short[] _pcmBuffer = new short[0];
        private readonly ApplicationAudioSession _sessionAudio = new ApplicationAudioSession();
        private readonly RemoteTxTransitions _remoteTx = new RemoteTxTransitions();
        public AudioMeterState AudioMeters { get; } = new AudioMeterState();
        private int _outputPercent = 100;
        /// <summary>
        /// User ids that joined after the roster was first filled, mapped to the UTC time two
        /// seconds after arrival when their new marking ends; passed to roster ordering.
        /// </summary>
        private readonly Dictionary<int, DateTime> _newUserUntil = new Dictionary<int, DateTime>();
        /// <summary>
        /// Case-insensitive username to its index in the last presence order given to
        /// ApplyChannelPolicy.
        /// </summary>
        private readonly Dictionary<string, int> _presenceRanks = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Last ping read by ReadStatistics, shown as the user's own latency; -1 until statistics
        /// are read.
        /// </summary>
        private int _serverPing = -1;
        /// <summary>
        /// The three policy flags come from ApplyChannelPolicy and are reset to false on disconnect
        /// or on moving to another visible channel.
        /// </summary>
        private bool _txBlocked;
        private bool _rxBlocked;
        private bool _moveTalkingToTop;
        /// <summary>
        /// While true, RaiseStateChanged only sets _pendingState, and ProcessMessages raises one
        /// StateChanged once the batch is done.
        /// </summary>
        private bool _processingMessages;
        private bool _pendingState;
        /// <summary>
        /// Command id returned by DoLogin; an OnCmdError carrying this id ends the connection.
        /// </summary>
        private int _loginCommandId;
        /// <summary>
        /// Native channel the roster was last built for; a mismatch in RefreshUsers resets
        /// transmit, speaker and roster state.
        /// </summary>
        private int _usersChannelId;
        /// <summary>
        /// Private room channel id mapped to its parent channel id, rebuilt by each
        /// RefreshChannels.
        /// </summary>
        private readonly Dictionary<int, int> _privateParents = new Dictionary<int, int>();
        /// <summary>
        /// Users whose voice audio block events are enabled; WatchActiveSpeakerAudio clears the set
        /// before adding one id, so it holds at most one.
        /// </summary>
        private readonly HashSet<int> _audioBlockUsers = new HashSet<int>();
        /// <summary>
        /// Runs once, 200 ms after the current speaker stops, to choose the next active speaker;
        /// its handler stops it first.
        /// </summary>
        private readonly DispatcherTimer _speakerReleaseTimer;
        private WindowsSettings _audioSettings = WindowsSettings.CreateDefault();
        /// <summary>
        /// Maps a private room to the parent shown in the UI, e.g. private room 12 with parent 3
        /// gives 3; any other id comes back unchanged.
        /// </summary>
        private int VisibleChannelId(int nativeId)
        {
            int visible;
            return _privateParents.TryGetValue(nativeId, out visible) ? visible : nativeId;
        }

        /// <summary>
        /// Must be constructed on a thread with a running dispatcher, because both timers bind to
        /// Dispatcher.CurrentDispatcher.
        /// </summary>
        public TeamTalkVoiceClient()
        {
            Channels = new System.Collections.ObjectModel.ObservableCollection<ChannelModel>();
            Users = new System.Collections.ObjectModel.ObservableCollection<UserModel>();
            ConnectionState = VoiceConnectionState.Disconnected;
            _teamTalk = new TeamTalk5(true);
            // Handlers are hooked up before the message timer exists, so no native message can be
            // processed without them.
            WireEvents();
            _messageTimer = new DispatcherTimer(
                TimeSpan.FromMilliseconds(30),
                DispatcherPriority.Normal,
                ProcessMessages,
                Dispatcher.CurrentDispatcher);
            _messageTimer.Start();
            // This DispatcherTimer constructor overload starts the timer, which is why it is
            // stopped again once set up.
            _speakerReleaseTimer = new DispatcherTimer(
                TimeSpan.FromMilliseconds(200),
                DispatcherPriority.Normal,
                (sender, args) =>
                {
                    _speakerReleaseTimer.Stop();
                    // The next speaker is the first roster user who is talking and inside the
                    // current audio room, or null if there is none.
                    ActiveSpeaker = Users.FirstOrDefault(item => item.IsTalking && !item.IsOutsideAudioRoom);
                    WatchActiveSpeakerAudio();
                    _activeSpeakerLevel = 0;
                    RaiseStateChanged();
                },
                Dispatcher.CurrentDispatcher);
            _speakerReleaseTimer.Stop();
        }

        public event EventHandler StateChanged;
        public event EventHandler AudioLevelChanged;
        public event EventHandler MessageReceived;
        public event EventHandler<StageControlMessage> StageControlReceived;
        /// <summary>
        /// Returns 0 when disposed or not fully logged in; callers use 0 to mean there is no valid
        /// own id.
        /// </summary>
        public int MyUserId
        {
            get { return _disposed || ConnectionState != VoiceConnectionState.Connected ? 0 : _teamTalk.GetMyUserID(); }
        }
        public int NativeChannelId
        {
            get { return _disposed || ConnectionState != VoiceConnectionState.Connected ? 0 : _teamTalk.GetMyChannelID(); }
        }
        /// <summary>
        /// Sends a custom message only when the user is in a channel, the target is someone else,
        /// and the message decodes as a stage protocol message.
        /// </summary>
        public bool SendStageControl(int targetId, string username, string message)
        {
            bool isLike;
            if (NativeChannelId <= 0 || targetId == MyUserId || StageProtocol.Decode(message, out isLike) == null) return false;
            User target = new User();
            // The target must still be in the same native channel under the expected username, so
            // an id that was reused by another user is not messaged.
            if (!_teamTalk.GetUser(targetId, ref target) || target.nChannelID != NativeChannelId ||
                !string.Equals(target.szUsername, username, StringComparison.OrdinalIgnoreCase)) return false;
            // DoTextMessage returns a command id; only a positive id counts as sent, and delivery
            // is not confirmed here.
            return _teamTalk.DoTextMessage(new TextMessage { nMsgType = TextMsgType.MSGTYPE_CUSTOM,
                nToUserID = targetId, szMessage = message, szFromUsername = string.Empty, bMore = false }) > 0;
        }
        public string LastError { get; private set; }
        /// <summary>
        /// Requires a logged-in session, a resolved visible channel and no transmit block from the
        /// channel policy.
        /// </summary>
        public bool CanTransmit
        {
            get { return ConnectionState == VoiceConnectionState.Connected && ActiveChannel != null && !_txBlocked; }
        }
        /// <summary>
        /// Replaces the whole policy in one call: a null presenceOrder leaves the ranks empty, and
        /// the output volume is reapplied so an rx block mutes or unmutes at once.
        /// </summary>
        public void ApplyChannelPolicy(bool txBlocked, bool rxBlocked, bool moveTalkingToTop, string[] presenceOrder = null)
        {
            _txBlocked = txBlocked;
            _rxBlocked = rxBlocked;
            _moveTalkingToTop = moveTalkingToTop;
            _presenceRanks.Clear();
            // Blank names are skipped and the first occurrence of a name wins, keeping its
            // original index; e.g. ["a", " A ", "b"] gives a=0 and b=2.
            for (int i = 0; presenceOrder != null && i < presenceOrder.Length; i++)
            {
                string name = (presenceOrder[i] ?? string.Empty).Trim();
                if (name.Length > 0 && !_presenceRanks.ContainsKey(name))
                {
                    _presenceRanks[name] = i;
                }
            }
            // A new transmit block stops an ongoing transmission right away instead of waiting for
            // the user to release.
            if (txBlocked && IsTransmitting)
            {
                StopTransmit();
            }
            SetOutputVolume(_outputPercent);
            RefreshUsers();
            RaiseStateChanged();
        }
        public bool SendPrivateMessage(string username, string text)
        {
            // Fails on texts longer than 400 characters, on blank texts, and when not connected.
            if (ConnectionState != VoiceConnectionState.Connected || string.IsNullOrWhiteSpace(text) || text.Length > 400)
            {
                return false;
            }
            User[] users;
            if (!_teamTalk.GetServerUsers(out users) || users == null) return false;
            // When no name matches, FirstOrDefault yields the default User, whose id 0 fails the
            // check that follows.
            User target = users.FirstOrDefault(user => string.Equals(user.szUsername, username, StringComparison.OrdinalIgnoreCase));
            if (target.nUserID <= 0) return false;
            return _teamTalk.DoTextMessage(new TextMessage
            {
                nMsgType = TextMsgType.MSGTYPE_USER,
                nToUserID = target.nUserID,
                szMessage = text,
                szFromUsername = string.Empty,
                bMore = false
            }) > 0;
        }
        /// <summary>
        /// Keeps every bit of the status mode except the low byte, which becomes 1 for busy or 0;
        /// e.g. 0x102 with busy set to false becomes 0x100.
        /// </summary>
        public void SetPresence(bool busy)
        {
            User me = new User();
            if (_teamTalk.GetUser(_teamTalk.GetMyUserID(), ref me))
            {
                int status = (me.nStatusMode & ~0xFF) | (busy ? 1 : 0);
                _teamTalk.DoChangeStatus(status, me.szStatusMsg ?? "");
            }
        }
        /// <summary>
        /// The volume is clamped to 0..100 and scaled to the native 0..1000 range, e.g. 75 gives
        /// 750; the target's username must still match its id.
        /// </summary>
        public void SetUserAudio(UserModel user, bool muted, int volume)
        {
            if (user == null || ConnectionState != VoiceConnectionState.Connected) return;
            User current = new User();
            if (!_teamTalk.GetUser(user.Id, ref current) ||
                !string.Equals(current.szUsername, user.Username, StringComparison.OrdinalIgnoreCase)) return;
            _teamTalk.SetUserMute(user.Id, StreamType.STREAMTYPE_VOICE, muted);
            _teamTalk.SetUserVolume(user.Id, StreamType.STREAMTYPE_VOICE, 1000 * Math.Max(0, Math.Min(100, volume)) / 100);
            RefreshUsers();
            RaiseStateChanged();
        }
        /// <summary>
        /// Prefers the UDP ping and falls back to TCP when UDP reports a negative value; the result
        /// is cached for the user's own Latency in ToUserModel.
        /// </summary>
        public VoiceStatistics ReadStatistics()
        {
            ClientStatistics raw = new ClientStatistics();
            if (ConnectionState != VoiceConnectionState.Connected || !_teamTalk.GetClientStatistics(ref raw))
            {
                return new VoiceStatistics();
            }
            _serverPing = raw.nUdpPingTimeMs >= 0 ? raw.nUdpPingTimeMs : raw.nTcpPingTimeMs;
            return new VoiceStatistics
            {
                PingMs = _serverPing,
                ReceivedBytes = raw.nUdpBytesRecv,
                SentBytes = raw.nUdpBytesSent
            };
        }
        /// <summary>
        /// The status text is changed while the current status mode, including the busy bit, is
        /// kept.
        /// </summary>
        public void UpdateSelfProfile(string displayName, string status)
        {
            if (ConnectionState != VoiceConnectionState.Connected) return;
            _teamTalk.DoChangeNickname(displayName ?? "");
            User me = new User();
            if (_teamTalk.GetUser(_teamTalk.GetMyUserID(), ref me))
            {
                _teamTalk.DoChangeStatus(me.nStatusMode, status ?? "");
            }
        }

        public VoiceConnectionState ConnectionState { get; private set; }

        public bool IsTransmitting { get; private set; }

        public int InputLevel { get { return _inputLevel; } }

        public int ActiveSpeakerLevel { get { return _activeSpeakerLevel; } }

        public ChannelModel ActiveChannel { get; private set; }

        public UserModel ActiveSpeaker { get; private set; }

        public System.Collections.ObjectModel.ObservableCollection<ChannelModel> Channels { get; private set; }

        public System.Collections.ObjectModel.ObservableCollection<UserModel> Users { get; private set; }

        /// <summary>
        /// Only stores the config; Connect and the login handler read it later, so a change takes
        /// effect on the next connection.
        /// </summary>
        public void Configure(ServerConnectConfig config)
        {
            _config = config;
        }

        /// <summary>
        /// Transmission stops first, and devices that are already open are reopened so new device
        /// ids and volumes apply; while closed, the settings wait for the next EnsureSoundDevices.
        /// </summary>
        public void ApplyAudioSettings(WindowsSettings settings)
        {
            StopTransmit();
            _audioSettings = settings ?? WindowsSettings.CreateDefault();
            if (_soundReady)
            {
                CloseSoundDevices();
                EnsureSoundDevices();
            }
        }

        /// <summary>
        /// The clamped percent is stored even while devices are closed; when session volume control
        /// succeeds, it carries the level and the native gain stays at full.
        /// </summary>
        public void SetOutputVolume(int percent)
        {
            int volume = Math.Max(0, Math.Min(100, percent));
            _outputPercent = volume;
            if (_soundReady)
            {
                AudioMeters.IndependentOutput = _sessionAudio.SetVolume(_rxBlocked ? 0 : volume);
                ApplyNativeOutputGain();
            }
        }
        /// <summary>
        /// Example at 60 percent: with independent session output the native gain is 1000,
        /// otherwise 600; an rx block forces 0 either way.
        /// </summary>
        private void ApplyNativeOutputGain()
        {
            _teamTalk.SetSoundOutputVolume(_rxBlocked ? 0 : (AudioMeters.IndependentOutput ? 1000 : 1000 * _outputPercent / 100));
        }
        /// <summary>
        /// Not stored, and ignored while devices are closed; 40 percent becomes a native gain of
        /// 400.
        /// </summary>
        public void SetInputVolume(int percent)
        {
            int volume = Math.Max(0, Math.Min(100, percent));
            if (_soundReady)
            {
                _teamTalk.SetSoundInputGainLevel(1000 * volume / 100);
            }
        }

        /// <summary>
        /// Server-side overrides: channels keyed by id, users keyed by trimmed username without
        /// regard to case; the refresh methods prefer these over native values.
        /// </summary>
        private readonly Dictionary<int, ChannelModel> _channelMetadata = new Dictionary<int, ChannelModel>();
        private readonly Dictionary<string, UserModel> _userMetadata = new Dictionary<string, UserModel>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Replaces all channel metadata; entries with an id of 0 or less are dropped, and for
        /// duplicate ids the last one wins.
        /// </summary>
        public void ApplyChannelMetadata(IEnumerable<ChannelModel> channels)
        {
            _channelMetadata.Clear();
            if (channels != null) foreach (var channel in channels) if (channel != null && channel.Id > 0) _channelMetadata[channel.Id] = channel;
            if (ConnectionState == VoiceConnectionState.Connected) { RefreshChannels(); RaiseStateChanged(); }
        }

        /// <summary>
        /// Replaces all user metadata by trimmed username, rebuilds the roster, and points
        /// ActiveSpeaker at the roster entry with the same id, or null if that user is gone.
        /// </summary>
        public void ApplyUserMetadata(IEnumerable<UserModel> users)
        {
            _userMetadata.Clear();
            if (users != null) foreach (var user in users) if (user != null && !string.IsNullOrWhiteSpace(user.Username)) _userMetadata[user.Username.Trim()] = user;
            if (ConnectionState == VoiceConnectionState.Connected)
            {
                RefreshUsers();
                if (ActiveSpeaker != null) ActiveSpeaker = Users.FirstOrDefault(item => item.Id == ActiveSpeaker.Id);
                RaiseStateChanged();
            }
        }

        /// <summary>
        /// Opens the sound devices before connecting; it only starts the attempt, and success or
        /// failure arrives later through the wired events.
        /// </summary>
        public void Connect()
        {
            if (_config == null)
            {
                throw new InvalidOperationException("Konfigurasi TeamTalk belum tersedia.");
            }
            // Calls made while Connecting or Connected are ignored, so a repeated click does not
            // open a second connection.
            if (ConnectionState != VoiceConnectionState.Disconnected)
            {
                return;
            }
            EnsureSoundDevices();
            LastError = string.Empty;
            ConnectionState = VoiceConnectionState.Connecting;
            RaiseStateChanged();
            if (!_teamTalk.Connect(_config.Host, _config.TcpPort, _config.UdpPort, 0, 0, false))
            {
                // Rolls back to Disconnected and releases the devices before throwing, so a later
                // Connect can start clean.
                ConnectionState = VoiceConnectionState.Disconnected;
                CloseSoundDevices();
                RaiseStateChanged();
                throw new InvalidOperationException("TeamTalk gagal memulai koneksi.");
            }
        }

        /// <summary>
        /// Transmission stops before the devices close and the native link drops, then all
        /// per-session caches and policy flags are cleared.
        /// </summary>
        public void Disconnect()
        {
            StopTransmit();
            DisableAudioBlockUsers();
            CloseSoundDevices();
            _teamTalk.Disconnect();
            ConnectionState = VoiceConnectionState.Disconnected;
            ActiveChannel = null;
            ActiveSpeaker = null;
            _activeSpeakerLevel = 0;
            _speakerReleaseTimer.Stop();
            Channels.Clear();
            Users.Clear();
            _userMetadata.Clear();
            _newUserUntil.Clear();
            _usersChannelId = 0;
            _presenceRanks.Clear();
            _txBlocked = _rxBlocked = _moveTalkingToTop = false;
            RaiseStateChanged();
        }

        /// <summary>
        /// Only sends the join request; the channel change reaches the models later through the
        /// user joined event. A negative command id means the request was refused at once.
        /// </summary>
        public void JoinChannel(ChannelModel channel)
        {
            if (channel == null)
            {
                throw new ArgumentNullException("channel");
            }
            if (ConnectionState != VoiceConnectionState.Connected)
            {
                return;
            }
            StopTransmit();
            LastError = string.Empty;
            // A negative command id means the native client refused the request before sending it.
            if (_teamTalk.DoJoinChannelByID(channel.Id, string.Empty) < 0)
            {
                throw new InvalidOperationException("Perintah gabung channel ditolak.");
            }
        }

        /// <summary>
        /// Does nothing while transmission is not allowed or already on; the user's own model
        /// becomes the active speaker at once, without waiting for a state event.
        /// </summary>
        public void StartTransmit()
        {
            if (!CanTransmit || IsTransmitting)
            {
                return;
            }
            if (_teamTalk.EnableVoiceTransmission(true))
            {
                IsTransmitting = true;
                User me = new User();
                if (_teamTalk.GetUser(_teamTalk.GetMyUserID(), ref me))
                {
                    _speakerReleaseTimer.Stop();
                    ActiveSpeaker = ToUserModel(me);
                    ActiveSpeaker.IsTalking = true;
                }
                RefreshUsers();
                RaiseStateChanged();
                if (_audioSettings.SelfTxSounds) PlayTxCue(true);
            }
        }

        /// <summary>
        /// Native transmission is turned off on every call, even when the flag is already false,
        /// and the rest of the teardown runs only if transmission was on.
        /// </summary>
        public void StopTransmit()
        {
            if (_teamTalk != null)
            {
                _teamTalk.EnableVoiceTransmission(false);
            }
            if (!IsTransmitting)
            {
                return;
            }
            IsTransmitting = false;
            _inputLevel = 0;
            _activeSpeakerLevel = 0;
            // When the user was the active speaker, the release timer picks the next talker after
            // 200 ms, so the speaker display does not flicker.
            if (ActiveSpeaker != null && ActiveSpeaker.Id == _teamTalk.GetMyUserID())
            {
                _speakerReleaseTimer.Stop();
                _speakerReleaseTimer.Start();
            }
            RefreshUsers();
            RaiseStateChanged();
            if (_audioSettings.SelfTxSounds) PlayTxCue(false);
        }
        /// <summary>
        /// Stays silent while output is muted, blocked or closed; the cue files are read from
        /// Assets/Sounds under the application base directory, and a missing file is skipped.
        /// </summary>
        private void PlayTxCue(bool starting)
        {
            if (!_soundReady || _disposed || _rxBlocked || _outputPercent <= 0) return;
            if (_cuePlaybackId > 0) _teamTalk.StopLocalPlayback(_cuePlaybackId);
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "Sounds", starting ? "tx-on.wav" : "tx-off.wav");
            if (!File.Exists(path)) return;
            _cuePlaybackId = _teamTalk.InitLocalPlayback(path, new MediaFilePlayback { bPaused = false, uOffsetMSec = 0,
                audioPreprocessor = new AudioPreprocessor { nPreprocessor = AudioPreprocessorType.NO_AUDIOPREPROCESSOR } });
        }
        /// <summary>
        /// Returns at once when devices are open. A chosen device that fails is retried once with
        /// the system default, e.g. input 5 fails and then default 0 is tried; failing the default
        /// throws.
        /// </summary>
        private void EnsureSoundDevices()
        {
            if (_soundReady) return;
            int inputId = 0;
            int outputId = 0;
            if (!TeamTalkBase.GetDefaultSoundDevices(ref inputId, ref outputId))
            {
                throw new InvalidOperationException("Perangkat audio default tidak ditemukan.");
            }
            // A negative device id in the settings means the system default is used.
            int selectedInput = _audioSettings != null && _audioSettings.InputDeviceId >= 0 ? _audioSettings.InputDeviceId : inputId;
            int selectedOutput = _audioSettings != null && _audioSettings.OutputDeviceId >= 0 ? _audioSettings.OutputDeviceId : outputId;
            if (!_teamTalk.InitSoundInputDevice(selectedInput))
            {
                if (selectedInput == inputId || !_teamTalk.InitSoundInputDevice(inputId))
                    throw new InvalidOperationException("Mikrofon yang dipilih gagal diaktifkan.");
            }
            if (!_teamTalk.InitSoundOutputDevice(selectedOutput))
            {
                if (selectedOutput == outputId || !_teamTalk.InitSoundOutputDevice(outputId))
                {
                    // The input is closed again when no output opens, so a failed setup leaves no
                    // device open and _soundReady stays false.
                    _teamTalk.CloseSoundInputDevice();
                    throw new InvalidOperationException("Speaker yang dipilih gagal diaktifkan.");
                }
            }
            int inputVolume = Math.Max(0, Math.Min(100, _audioSettings.InputVolume));
            int outputVolume = Math.Max(0, Math.Min(100, _audioSettings.OutputVolume));
            _teamTalk.SetSoundInputGainLevel(_audioSettings.InputMuted ? 0 : 1000 * inputVolume / 100);
            // Must be set before SetOutputVolume, which only touches devices once sound is marked
            // ready.
            _soundReady = true;
            _sessionAudio.Poll(true);
            // A muted output is applied as volume 0 but keeps the stored settings unchanged.
            SetOutputVolume(_audioSettings.OutputMuted ? 0 : outputVolume);
            _localTxAudioWatching = _teamTalk.EnableAudioBlockEvent(LocalTxUserId,
                StreamType.STREAMTYPE_VOICE, true);
        }

        /// <summary>
        /// Stops any cue, turns off the local block events, resets the meter and transmit tracking,
        /// then closes both devices.
        /// </summary>
        private void CloseSoundDevices()
        {
            if (!_soundReady)
            {
                return;
            }
            if (_cuePlaybackId > 0) _teamTalk.StopLocalPlayback(_cuePlaybackId);
            _cuePlaybackId = 0;
            if (_localTxAudioWatching)
                _teamTalk.EnableAudioBlockEvent(LocalTxUserId, StreamType.STREAMTYPE_VOICE, false);
            _localTxAudioWatching = false;
            AudioMeters.SetSource(AudioMeterSource.None, 0);
            _inputLevel = 0;
            _remoteTx.Clear();
            _teamTalk.CloseSoundInputDevice();
            _teamTalk.CloseSoundOutputDevice();
            _soundReady = false;
        }

        /// <summary>
        /// Must run only once: every call adds a new handler, so a second call would double all
        /// processing.
        /// </summary>
        private void WireEvents()
        {
            _teamTalk.OnConnectionSuccess += delegate
            {
                // Login is sent as soon as the socket connects; null config fields are sent as
                // empty strings.
                _loginCommandId = _teamTalk.DoLogin(_config == null ? string.Empty : _config.Nickname ?? string.Empty,
                    _config == null ? string.Empty : _config.Username ?? string.Empty,
                    _config == null ? string.Empty : _config.Password ?? string.Empty);
            };
            _teamTalk.OnConnectionFailed += HandleDisconnected;
            _teamTalk.OnConnectionLost += HandleDisconnected;
            // The session counts as Connected only here, once the server confirms the login.
            _teamTalk.OnCmdMyselfLoggedIn += delegate(int userId, UserAccount account)
            {
                ConnectionState = VoiceConnectionState.Connected;
                RefreshChannels();
                RefreshUsers();
                RaiseStateChanged();
            };
            _teamTalk.OnCmdChannelNew += delegate(Channel channel) { RefreshChannels(); };
            _teamTalk.OnCmdChannelUpdate += delegate(Channel channel) { RefreshChannels(); };
            _teamTalk.OnCmdChannelRemove += delegate(Channel channel) { RefreshChannels(); };
            _teamTalk.OnCmdUserLoggedIn += HandleUserChanged;
            // A user who logs out or leaves is dropped from transmit tracking, so a later return
            // does not look like a state change.
            _teamTalk.OnCmdUserLoggedOut += delegate(User user) { _remoteTx.Forget(user.nUserID); HandleUserChanged(user); };
            _teamTalk.OnCmdUserUpdate += HandleUserChanged;
            _teamTalk.OnCmdUserJoinedChannel += HandleUserChanged;
            _teamTalk.OnCmdUserLeftChannel += delegate(User user) { _remoteTx.Forget(user.nUserID); HandleUserChanged(user); };
            _teamTalk.OnUserStateChange += HandleUserStateChanged;
            _teamTalk.OnUserAudioBlock += HandleUserAudioBlock;
            // Any successful command clears a shown error, and StateChanged is raised only if
            // there was one.
            _teamTalk.OnCmdSuccess += delegate(int commandId)
            {
                if (!string.IsNullOrEmpty(LastError))
                {
                    LastError = string.Empty;
                    RaiseStateChanged();
                }
            };
            _teamTalk.OnCmdError += delegate(int commandId, ClientErrorMsg error)
            {
                LastError = error.szErrorMsg;
                // A failed login disconnects entirely, so the session does not stay connected but
                // logged out.
                if (commandId == _loginCommandId) Disconnect();
                RaiseStateChanged();
            };
            _teamTalk.OnInternalError += delegate(ClientErrorMsg error)
            {
                LastError = error.szErrorMsg;
                StopTransmit();
                RaiseStateChanged();
            };
            // Custom messages carry stage control; plain user messages only raise MessageReceived
            // without their content, and all other types are ignored.
            _teamTalk.OnCmdUserTextMessage += delegate(TextMessage message)
            {
                if (message.nMsgType == TextMsgType.MSGTYPE_CUSTOM)
                {
                    bool isLike;
                    string receipt = StageProtocol.Decode(message.szMessage, out isLike);
                    User sender = new User();
                    // Multi-part messages, undecodable payloads, messages addressed elsewhere, and
                    // senders outside this native channel are all dropped.
                    if (message.bMore || receipt == null || NativeChannelId <= 0 ||
                        !StageProtocol.DeliveredToLocalUser(message.nToUserID, MyUserId) ||
                        !_teamTalk.GetUser(message.nFromUserID, ref sender) || sender.nChannelID != NativeChannelId) return;
                    var handler = StageControlReceived;
                    if (handler != null) handler(this, new StageControlMessage { SenderId = sender.nUserID,
                        ChannelId = sender.nChannelID, Username = sender.szUsername, DisplayName = sender.szNickname,
                        Receipt = receipt, IsLike = isLike });
                    return;
                }
                if (message.nMsgType != TextMsgType.MSGTYPE_USER) return;
                var received = MessageReceived;
                if (received != null)
                {
                    received(this, EventArgs.Empty);
                }
            };
        }
        /// <summary>
        /// Runs on connection failure or loss; it mirrors Disconnect but sets IsTransmitting
        /// directly rather than through StopTransmit, so no transmit cue plays.
        /// </summary>
        private void HandleDisconnected()
        {
            LastError = "Koneksi TeamTalk terputus. Klik HUBUNGKAN untuk mencoba kembali.";
            DisableAudioBlockUsers();
            _teamTalk.EnableVoiceTransmission(false);
            CloseSoundDevices();
            _teamTalk.Disconnect();
            _speakerReleaseTimer.Stop();
            _activeSpeakerLevel = 0;
            _newUserUntil.Clear();
            _userMetadata.Clear();
            _usersChannelId = 0;
            _presenceRanks.Clear();
            _txBlocked = _rxBlocked = _moveTalkingToTop = false;
            ConnectionState = VoiceConnectionState.Disconnected;
            IsTransmitting = false;
            _inputLevel = 0;
            ActiveChannel = null;
            ActiveSpeaker = null;
            Channels.Clear();
            Users.Clear();
            RaiseStateChanged();
        }

        /// <summary>
        /// A change to the user's own record resolves ActiveChannel from the current list;
        /// RefreshChannels then sets it again from the refreshed list.
        /// </summary>
        private void HandleUserChanged(User user)
        {
            if (user.nUserID == _teamTalk.GetMyUserID())
            {
                int channelId = _teamTalk.GetMyChannelID();
                ActiveChannel = Channels.FirstOrDefault(item => item.Id == channelId);
            }
            RefreshChannels();
            RefreshUsers();
            RaiseStateChanged();
        }

        /// <summary>
        /// Only users in the same native channel matter. A release cue plays when Observe reports
        /// true for a user other than self who is audible locally, if cues are enabled and the last
        /// one was over 120 ms ago.
        /// </summary>
        private void HandleUserStateChanged(User user)
        {
            if (user.nChannelID != _teamTalk.GetMyChannelID()) return;
            bool talking = (user.uUserState & UserState.USERSTATE_VOICE) != 0;
            if (_remoteTx.Observe(user.nUserID, user.szUsername, talking) && user.nUserID != MyUserId &&
                _audioSettings.RemoteTxReleaseSound && !_rxBlocked &&
                (user.uUserState & UserState.USERSTATE_MUTE_VOICE) == 0 && user.nVolumeVoice > 0 && _outputPercent > 0 &&
                DateTime.UtcNow - _lastRemoteCue > TimeSpan.FromMilliseconds(120))
            {
                _lastRemoteCue = DateTime.UtcNow;
                PlayTxCue(false);
            }
            // A talker takes over the display at once; when the current speaker stops, the release
            // timer starts, unless it is already running.
            if (talking)
            {
                _speakerReleaseTimer.Stop();
                ActiveSpeaker = ToUserModel(user);
            }
            else if (ActiveSpeaker != null && ActiveSpeaker.Id == user.nUserID && !_speakerReleaseTimer.IsEnabled)
            {
                _speakerReleaseTimer.Start();
            }
            RefreshUsers();
            RaiseStateChanged();
        }
        /// <summary>
        /// A block with a null pointer returns before the try, and every block that holds data is
        /// released in finally, even on early returns.
        /// </summary>
        private void HandleUserAudioBlock(int userId, StreamType streamType)
        {
            if (streamType != StreamType.STREAMTYPE_VOICE) return;
            AudioBlock audio = _teamTalk.AcquireUserAudioBlock(StreamType.STREAMTYPE_VOICE, userId);
            if (audio.lpRawAudio == IntPtr.Zero) return;
            try
            {
                if (audio.nSamples <= 0 || audio.nChannels <= 0) return;
                // Local blocks count only while transmitting in a channel with the local watch
                // active; remote blocks count only for the watched active speaker inside the audio
                // room.
                bool local = userId == LocalTxUserId;
                bool watchingLocal = local && _localTxAudioWatching && IsTransmitting && _soundReady &&
                                     ConnectionState == VoiceConnectionState.Connected && NativeChannelId > 0;
                bool watchingSpeaker = ActiveSpeaker != null && !ActiveSpeaker.IsOutsideAudioRoom && (local ?
                    watchingLocal && ActiveSpeaker.Id == MyUserId :
                    !_rxBlocked && _audioBlockUsers.Contains(userId) && ActiveSpeaker.Id == userId);
                if (!watchingLocal && !watchingSpeaker) return;
                // The product is taken as long so large values cannot overflow, e.g. 960 samples
                // on 2 channels gives 1920 shorts; blocks above 384000 are skipped.
                long sampleCount = (long)audio.nSamples * audio.nChannels;
                if (sampleCount <= 0 || sampleCount > 384000L) return;
                int length = (int)sampleCount;
                if (_pcmBuffer.Length < length) _pcmBuffer = new short[length];
                Marshal.Copy(audio.lpRawAudio, _pcmBuffer, 0, length);
                RefreshAudioMeterSource();
                // The meter is fed only from the stream that matches its current source, so the
                // input and a remote speaker never mix.
                if ((watchingLocal && AudioMeters.Source == AudioMeterSource.Input) ||
                    (!local && AudioMeters.Source == AudioMeterSource.Output && AudioMeters.SourceUserId == userId))
                {
                    AudioMeters.ObservePcm(_pcmBuffer, length, audio.nChannels, DateTime.UtcNow);
                    _audioDirty = true;
                }
                if (!watchingSpeaker)
                    return;
                // The smoothed amplitude is scaled by 100 and rounded, e.g. 0.42 gives level 42;
                // the timestamp lets ProcessMessages clear the level once audio stops.
                _smoothedAmplitude = VoiceAmplitude.Smooth(_smoothedAmplitude, VoiceAmplitude.Measure(_pcmBuffer, length));
                _activeSpeakerLevel = (int)Math.Round(_smoothedAmplitude * 100);
                _lastAudioAt = DateTime.UtcNow;
                _audioDirty = true;
            }
            finally
            {
                _teamTalk.ReleaseUserAudioBlock(audio);
            }
        }
        /// <summary>
        /// Source priority: the input while transmitting, otherwise the audible active speaker
        /// other than self, otherwise none; not being in a channel or having no sound forces none.
        /// </summary>
        private void RefreshAudioMeterSource()
        {
            if (!_soundReady || ConnectionState != VoiceConnectionState.Connected || NativeChannelId <= 0)
            {
                AudioMeters.SetSource(AudioMeterSource.None, 0);
                return;
            }
            if (IsTransmitting) AudioMeters.SetSource(AudioMeterSource.Input, MyUserId);
            else if (!_rxBlocked && ActiveSpeaker != null && !ActiveSpeaker.IsOutsideAudioRoom && ActiveSpeaker.Id != MyUserId)
                AudioMeters.SetSource(AudioMeterSource.Output, ActiveSpeaker.Id);
            else AudioMeters.SetSource(AudioMeterSource.None, 0);
        }

        /// <summary>
        /// Private rooms are found first, then hidden; their users are added to their parent's
        /// count, and the result is merged into Channels in Code order.
        /// </summary>
        private void RefreshChannels()
        {
            Channel[] nativeChannels;
            if (!_teamTalk.GetServerChannels(out nativeChannels) || nativeChannels == null) return;
            int selectedId = _teamTalk.GetMyChannelID();
            _privateParents.Clear();
            foreach (var item in nativeChannels)
                if ((item.szName ?? string.Empty).StartsWith("__SBR_PRIVATE_CP", StringComparison.Ordinal)) _privateParents[item.nChannelID] = item.nParentID;
            selectedId = VisibleChannelId(selectedId);
            var models = new List<ChannelModel>();
            foreach (var channel in nativeChannels.Where(item => !_privateParents.ContainsKey(item.nChannelID)).OrderBy(item => item.nChannelID))
            {
                User[] users;
                // A failed user query counts as 0 users instead of stopping the refresh.
                int count = _teamTalk.GetChannelUsers(channel.nChannelID, out users) && users != null ? users.Length : 0;
                foreach (int privateId in _privateParents.Where(item => item.Value == channel.nChannelID).Select(item => item.Key))
                    if (_teamTalk.GetChannelUsers(privateId, out users) && users != null) count += users.Length;
                ChannelModel meta; _channelMetadata.TryGetValue(channel.nChannelID, out meta);
                // Metadata wins where it is set. Without it, channel 7 gets code CH007, a blank
                // native name becomes ROOT CH, and the key falls back to the native name.
                models.Add(new ChannelModel { Id = channel.nChannelID, IsRoot = channel.nParentID == 0,
                    ServerName = _config == null ? null : _config.Name,
                    Code = meta != null && !string.IsNullOrWhiteSpace(meta.Code) ? meta.Code : "CH" + channel.nChannelID.ToString("000"),
                    Name = meta != null && !string.IsNullOrWhiteSpace(meta.Name) ? meta.Name : string.IsNullOrWhiteSpace(channel.szName) ? "ROOT CH" : channel.szName,
                    LogoUrl = meta == null ? null : meta.LogoUrl,
                    Topic = meta != null && !string.IsNullOrWhiteSpace(meta.Topic) ? meta.Topic : channel.szTopic,
                    ChannelKey = meta != null && !string.IsNullOrWhiteSpace(meta.ChannelKey) ? meta.ChannelKey : channel.szName,
                    CanModerate = meta != null && meta.CanModerate,
                    UserCount = count });
            }
            var ordered = models.OrderBy(item => item.Code, StringComparer.OrdinalIgnoreCase).ToList();
            // Stale entries are removed, then each entry is inserted or updated and moved in
            // place, so existing model instances and UI bindings are kept.
            foreach (var stale in Channels.Where(item => !ordered.Any(next => next.Id == item.Id)).ToArray()) Channels.Remove(stale);
            for (int i = 0; i < ordered.Count; i++)
            {
                var next = ordered[i];
                var existing = Channels.FirstOrDefault(item => item.Id == next.Id);
                if (existing == null) Channels.Insert(i, next);
                else
                {
                    existing.UpdateFrom(next);
                    int from = Channels.IndexOf(existing);
                    if (from != i) Channels.Move(from, i);
                }
            }
            // Resolved through the visible id, so a user in a private room sees its parent as the
            // active channel.
            ActiveChannel = Channels.FirstOrDefault(item => item.Id == selectedId);
            RaiseStateChanged();
        }

        /// <summary>
        /// Returns names from the channel and its private rooms, each user listed once by id, the
        /// agent account left out, sorted by display name in the current culture.
        /// </summary>
        public string[] GetChannelUserNames(int channelId)
        {
            if (_disposed || ConnectionState != VoiceConnectionState.Connected || channelId <= 0) return new string[0];
            var rooms = new[] { channelId }.Concat(_privateParents.Where(pair => pair.Value == channelId).Select(pair => pair.Key));
            var names = new List<string>();
            var seen = new HashSet<int>();
            foreach (int roomId in rooms)
            {
                User[] users;
                if (_teamTalk.GetChannelUsers(roomId, out users) && users != null)
                    foreach (var item in users)
                    {
                        if (!seen.Add(item.nUserID) || string.Equals(item.szUsername, "Cyvitec-Agent", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(item.szNickname, "Cyvitec-Agent", StringComparison.OrdinalIgnoreCase)) continue;
                        names.Add(ToUserModel(item).DisplayName);
                    }
            }
            return names.OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase).ToArray();
        }

        /// <summary>
        /// Builds the roster for the visible channel from the native channel plus its sibling
        /// private rooms, then merges it into Users in place.
        /// </summary>
        private void RefreshUsers()
        {
            int visibleId = VisibleChannelId(_teamTalk.GetMyChannelID());
            int channelId = _teamTalk.GetMyChannelID();
            // Any native channel change drops transmission, the speaker and the roster. Policy and
            // metadata are cleared only when the visible channel changes too, e.g. moving from
            // parent 3 into its private room 12 keeps them.
            if (_usersChannelId != channelId)
            {
                _remoteTx.Clear();
                bool changedArea = VisibleChannelId(_usersChannelId) != VisibleChannelId(channelId);
                _usersChannelId = channelId;
                _teamTalk.EnableVoiceTransmission(false); IsTransmitting = false; ActiveSpeaker = null;
                _inputLevel = _activeSpeakerLevel = 0; _speakerReleaseTimer.Stop(); _newUserUntil.Clear();
                if (changedArea)
                {
                    _userMetadata.Clear();
                    _presenceRanks.Clear();
                    _txBlocked = _rxBlocked = _moveTalkingToTop = false;
                }
                DisableAudioBlockUsers(); Users.Clear();
            }
            // Outside any channel the roster is emptied and all audio block events are turned off.
            if (channelId <= 0) { Users.Clear(); DisableAudioBlockUsers(); return; }
            User[] users;
            if (!_teamTalk.GetChannelUsers(channelId, out users) || users == null) return;
            var list = new List<User>(users);
            // Adds the visible channel and its private rooms, leaving out the user's own channel,
            // which was already fetched.
            foreach (int roomId in _privateParents.Where(item => item.Value == visibleId).Select(item => item.Key).Concat(new[] { visibleId }).Where(id => id != channelId))
                if (_teamTalk.GetChannelUsers(roomId, out users) && users != null) list.AddRange(users);
            // Deduplication keeps the first entry per id, so users from the user's own channel
            // take precedence.
            users = list.GroupBy(user => user.nUserID).Select(group => group.First()).ToArray();
            users = users.Where(item => !string.Equals(item.szNickname, "Cyvitec-Agent", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(item.szUsername, "Cyvitec-Agent", StringComparison.OrdinalIgnoreCase)).ToArray();
            var now = DateTime.UtcNow;
            // On the first fill of an empty roster nobody is marked as new; later arrivals are
            // marked for two seconds.
            bool initialState = Users.Count == 0;
            foreach (var user in users) if (!initialState && !Users.Any(item => item.Id == user.nUserID) && !_newUserUntil.ContainsKey(user.nUserID)) _newUserUntil[user.nUserID] = now.AddSeconds(2);
            // Markings end when they expire or when the user has left the merged list.
            foreach (int id in _newUserUntil.Where(item => item.Value <= now || !users.Any(user => user.nUserID == item.Key)).Select(item => item.Key).ToArray()) _newUserUntil.Remove(id);
            var models = users.Select(ToUserModel).ToList();
            var ordered = UserRosterOrder.Order(models, Users.Select(item => item.Id), _newUserUntil, now, _moveTalkingToTop, _presenceRanks);
            foreach (var stale in Users.Where(item => !ordered.Any(next => next.Id == item.Id)).ToArray()) Users.Remove(stale);
            for (int i = 0; i < ordered.Count; i++)
            {
                var next = ordered[i];
                var existing = Users.FirstOrDefault(item => item.Id == next.Id);
                if (existing == null) Users.Insert(i, next);
                else
                {
                    existing.UpdateFrom(next);
                    int from = Users.IndexOf(existing);
                    if (from != i) Users.Move(from, i);
                }
            }
            // The speaker is rebound to the fresh roster entry and dropped if it is gone or
            // outside the audio room; after that, the first talker in the room is chosen.
            if (ActiveSpeaker != null)
            {
                var existing = Users.FirstOrDefault(item => item.Id == ActiveSpeaker.Id);
                ActiveSpeaker = existing == null || existing.IsOutsideAudioRoom ? null : existing;
                if (ActiveSpeaker == null) _activeSpeakerLevel = 0;
            }
            if (ActiveSpeaker == null) ActiveSpeaker = Users.FirstOrDefault(item => item.IsTalking && !item.IsOutsideAudioRoom);
            WatchActiveSpeakerAudio();
        }

        /// <summary>
        /// Enables audio block events only for the active remote speaker. The user's own voice
        /// arrives through LocalTxUserId, so its own id maps to 0, and nothing changes when the
        /// target is already watched.
        /// </summary>
        private void WatchActiveSpeakerAudio()
        {
            int targetId = ActiveSpeaker == null || ActiveSpeaker.IsOutsideAudioRoom ? 0 : ActiveSpeaker.Id;
            if (_visualizerUserId != targetId)
            {
                _visualizerUserId = targetId;
                _smoothedAmplitude = 0;
                _activeSpeakerLevel = 0;
                _audioDirty = true;
            }
            if (targetId == _teamTalk.GetMyUserID()) targetId = 0;
            if (targetId > 0 && _audioBlockUsers.Contains(targetId)) return;
            if (targetId == 0 && _audioBlockUsers.Count == 0) return;
            DisableAudioBlockUsers();
            if (targetId > 0 &&
                _teamTalk.EnableAudioBlockEvent(targetId, StreamType.STREAMTYPE_VOICE, true))
            {
                _audioBlockUsers.Add(targetId);
            }
        }

        private void DisableAudioBlockUsers()
        {
            foreach (int userId in _audioBlockUsers.ToArray())
            {
                _teamTalk.EnableAudioBlockEvent(userId, StreamType.STREAMTYPE_VOICE, false);
            }
            _audioBlockUsers.Clear();
        }

        /// <summary>
        /// The display name comes from metadata, then the nickname, then the username, then "User "
        /// plus the id.
        /// </summary>
        private UserModel ToUserModel(User user)
        {
            string username = user.szUsername == null ? string.Empty : user.szUsername.Trim();
            UserModel metadata = null;
            if (!string.IsNullOrWhiteSpace(username)) _userMetadata.TryGetValue(username, out metadata);
            string name = metadata != null && !string.IsNullOrWhiteSpace(metadata.DisplayName)
                ? metadata.DisplayName : string.IsNullOrWhiteSpace(user.szNickname) ? username : user.szNickname;
            name = string.IsNullOrWhiteSpace(name) ? "User " + user.nUserID : name;
            var parts = name.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // One word gives up to two letters, e.g. "alpha" gives AL; several words use the first
            // and last initials, e.g. "Alpha Beta Gamma" gives AG.
            string initials = parts.Length == 0 ? "?" : parts.Length == 1 ? parts[0].Substring(0, Math.Min(2, parts[0].Length)) : parts[0].Substring(0, 1) + parts[parts.Length - 1].Substring(0, 1);
            // Native volume 500 maps to LocalVolume 50. A low status byte of 1 means busy. A
            // status text with the busy marker shows as empty, and IsTalking for the user's own id
            // follows IsTransmitting.
            return new UserModel
            {
                Id = user.nUserID,
                IsSelf = user.nUserID == MyUserId,
                IsCitizen = metadata != null && metadata.IsCitizen,
                PublicId = metadata == null ? null : metadata.PublicId,
                Username = username,
                DisplayName = name,
                Initials = initials.ToUpperInvariant(),
                AvatarUrl = metadata == null ? null : metadata.AvatarUrl,
                VipActive = metadata != null && metadata.VipActive,
                VipExpiresAt = metadata == null ? null : metadata.VipExpiresAt,
                IsHost = metadata != null && metadata.IsHost,
                IsGlobalAdmin = (user.uUserType & UserType.USERTYPE_ADMIN) != 0 || (metadata != null && metadata.IsGlobalAdmin),
                TxBlocked = metadata != null && metadata.TxBlocked,
                RxBlocked = metadata != null && metadata.RxBlocked,
                AutoTxBlocked = metadata != null && metadata.AutoTxBlocked,
                AutoRxBlocked = metadata != null && metadata.AutoRxBlocked,
                LikeCount = metadata == null ? 0 : metadata.LikeCount,
                Status = metadata != null && !string.IsNullOrWhiteSpace(metadata.Status) ? metadata.Status : (user.szStatusMsg ?? string.Empty).StartsWith("[CYVITEC_BUSY]", StringComparison.Ordinal) ? string.Empty : user.szStatusMsg ?? string.Empty,
                BusyReason = UserModel.DecodeBusyReason(user.szStatusMsg),
                Address = metadata == null ? string.Empty : metadata.Address ?? string.Empty,
                Role = metadata == null ? string.Empty : metadata.Role ?? string.Empty,
                PresenceText = (user.nStatusMode & 0xFF) == 1 ? "SIBUK" : "ONLINE",
                IsOnlineHere = true,
                Latency = user.nUserID == _teamTalk.GetMyUserID() ? _serverPing : metadata == null ? -1 : metadata.Latency,
                LocalMuted = (user.uUserState & UserState.USERSTATE_MUTE_VOICE) != 0,
                LocalVolume = Math.Max(0, Math.Min(100, user.nVolumeVoice * 100 / 1000)),
                IsBusy = (user.nStatusMode & 0xFF) == 1,
                IsInPrivate = _privateParents.ContainsKey(user.nChannelID),
                IsOutsideAudioRoom = user.nChannelID != _teamTalk.GetMyChannelID(),
                IsTalking = user.nUserID == _teamTalk.GetMyUserID() ? IsTransmitting : user.nChannelID == _teamTalk.GetMyChannelID() && (user.uUserState & UserState.USERSTATE_VOICE) != 0
            };
        }

        /// <summary>
        /// Each 30 ms tick handles at most 100 native messages, then any held StateChanged, then
        /// meter polling, and raises AudioLevelChanged once if anything changed.
        /// </summary>
        private void ProcessMessages(object sender, EventArgs e)
        {
            if (_disposed) return;
            var message = new TTMessage();
            _processingMessages = true;
            int processed = 0;
            const int batchLimit = 100;

            // The counter is checked before GetMessage, so no message is fetched and then left
            // unprocessed; a wait of 0 returns at once when the queue is empty.
            while (processed++ < batchLimit && _teamTalk.GetMessage(ref message, 0))
            {
                _teamTalk.ProcessMsg(message);
                // A fresh message struct is used each time, so no field from the previous message
                // carries over.
                message = new TTMessage();
            }
            // When a new-user marking expires, the roster is refreshed so its ordering no longer
            // favors that user.
            if (_newUserUntil.Any(item => item.Value <= DateTime.UtcNow)) RefreshUsers();

            _processingMessages = false;
            if (_pendingState)
            {
                _pendingState = false;
                RaiseStateChanged();
            }

            if (_soundReady)
            {
                // When the session output switches between independent and native control, the
                // native gain is reapplied to match.
                bool independent = _sessionAudio.Poll(false);
                if (AudioMeters.IndependentOutput != independent)
                {
                    AudioMeters.IndependentOutput = independent;
                    ApplyNativeOutputGain();
                }
                RefreshAudioMeterSource();
                AudioMeters.Advance(DateTime.UtcNow);
                // The input level is the louder peak times 100, e.g. peaks of 0.3 and 0.55 give
                // 55; it is 0 unless the meter is on the input.
                _inputLevel = AudioMeters.Source == AudioMeterSource.Input
                    ? (int)Math.Round(Math.Max(AudioMeters.LeftPeak, AudioMeters.RightPeak) * 100) : 0;
                _audioDirty = true;
            }
            // A speaker level with no audio for 180 ms drops to zero, so the display does not
            // freeze on the last value.
            if (_activeSpeakerLevel > 0 &&
                DateTime.UtcNow - _lastAudioAt > TimeSpan.FromMilliseconds(180))
            {
                _activeSpeakerLevel = 0;
                _smoothedAmplitude = 0;
                _audioDirty = true;
            }
            if (_audioDirty)
            {
                _audioDirty = false;
                var audioChanged = AudioLevelChanged;
                if (audioChanged != null) audioChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// The meter source is refreshed on every call; during a message batch only the flag is
        /// set, and the event is raised once after the batch.
        /// </summary>
        private void RaiseStateChanged()
        {
            RefreshAudioMeterSource();
            if (_processingMessages)
            {
                _pendingState = true;
                return;
            }
            var handler = StateChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// A second call does nothing. Transmission stops while the devices are still open, then
        /// the timers, block events, devices, native client and session audio are released in that
        /// order.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            StopTransmit();
            _disposed = true;
            _messageTimer.Stop();
            _speakerReleaseTimer.Stop();
            DisableAudioBlockUsers();
            CloseSoundDevices();
            _teamTalk.Dispose();
            _sessionAudio.Dispose();
        }
    }
}
