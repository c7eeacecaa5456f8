/*
 * Connects a voice client to a backend API and keeps the window in step with both. The voice
 * client is either TeamTalkVoiceClient or, when its native library cannot load, MockVoiceClient.
 * Two sources drive the UI refresh: the voice client's StateChanged event and a five-second
 * DispatcherTimer tick. Before each backend await, the code captures a context (server id, channel
 * id and token), and it drops the result if that context has changed by the time the await
 * returns; generation counters and CancellationTokenSources do the same job for menu,
 * channel-list, roster and presentation loads. Moderation and channel-policy state feed
 * ApplyRoleMetadata, which labels users before they are pushed back to the voice client. Stage
 * reactions and likes are authorized by the backend, sent to peers as receipts, verified by each
 * receiver and played as queued canvas animations, while push-to-talk runs from the mouse or a
 * configurable hotkey in hold or toggle mode.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Input;
using System.Windows.Threading;
using Cyvitec.Windows.Services;
using Cyvitec.Windows.Models;
using Cyvitec.Windows.Voice;

namespace Cyvitec.Windows
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Session captured by the last successful channel-menu load. OpenChannelManagementAsync
        /// opens dialogs only from it, and each new menu load sets it to null before fetching
        /// permissions.
        /// </summary>
        private ManagementSession _channelMenuSession;
        /// <summary>
        /// Incremented on every menu load. A load whose captured number no longer matches has been
        /// superseded by a newer opening and discards its result.
        /// </summary>
        private int _channelMenuGeneration;
        /// <summary>
        /// Presence is posted again only when _presenceStamp changes or this time passes, so an
        /// unchanged token, server and native channel is reported at most once every 60 seconds.
        /// </summary>
        private DateTime _presenceRefreshAt = DateTime.MinValue;
        private string _presenceStamp;
        /// <summary>
        /// Fires DesktopTick every five seconds. It is started in InitializeDesktopFeatures and
        /// stopped in DisposeDesktopFeatures.
        /// </summary>
        private DispatcherTimer _desktopTimer;
        /// <summary>
        /// Set once when the window closes. Every async continuation checks it before touching
        /// controls, because awaits can complete after the window is gone.
        /// </summary>
        private bool _desktopClosed;
        /// <summary>
        /// DesktopTick is an async handler, so a tick can still be awaiting when the next one
        /// fires; this flag makes the later tick return immediately.
        /// </summary>
        private bool _desktopBusy;
        /// <summary>
        /// Set when the saved-session check failed for a reason other than 401, so DesktopTick runs
        /// RefreshSavedSessionAsync again.
        /// </summary>
        private bool _sessionRefreshPending;
        /// <summary>
        /// Prevents a second roster refresh from starting while one is still awaiting profile
        /// requests.
        /// </summary>
        private bool _rosterBusy;
        /// <summary>
        /// Earliest time the roster may be refetched for an unchanged signature. Setting it to
        /// DateTime.MinValue forces a refresh on the next call.
        /// </summary>
        private DateTime _rosterRefreshAt;
        /// <summary>
        /// Sorted, pipe-joined usernames of the live channel users at the last fetch, for example
        /// "ana|budi".
        /// </summary>
        private string _rosterSignature;
        /// <summary>
        /// Server and channel context the cached roster, moderation and private-room data belong
        /// to. When it differs from CurrentChannelContext, all of those caches are reset.
        /// </summary>
        private string _rosterContext;
        private PrivateRoomState _privateRoom;
        private string _privateContext;
        /// <summary>
        /// A runtime notice stays in UserProfileHint until this time. After that, DesktopTick
        /// restores the default hint text.
        /// </summary>
        private DateTime _noticeUntil;
        private DateTime _artworkRefreshAt;
        /// <summary>
        /// Linked to _desktopCancellation and replaced whenever the interaction stamp changes,
        /// which cancels reaction and like requests made under the old stamp.
        /// </summary>
        private CancellationTokenSource _interactionCancellation;
        /// <summary>
        /// Token, server id, native channel id and own user id joined with ':'. It is null when no
        /// session, server or channel is available.
        /// </summary>
        private string _interactionStamp;
        /// <summary>
        /// Count of incoming receipts being verified. VoiceStageControlReceived ignores new
        /// messages while three are pending.
        /// </summary>
        private int _pendingVerifications;
        /// <summary>
        /// Verification failures raise at most one notice per 15 seconds.
        /// </summary>
        private DateTime _lastReceiptFailureNotice;
        private SpeakerCardWindow _speakerCard;
        private StageReactionWindow _reactionPicker;
        /// <summary>
        /// Delays opening the reaction picker by the system double-click time so that a double
        /// click can cancel it.
        /// </summary>
        private DispatcherTimer _stageClickTimer;
        /// <summary>
        /// True while a stage effect animates. QueueStageEffect only starts playback when it is
        /// false.
        /// </summary>
        private bool _effectPlaying;
        /// <summary>
        /// Bumped to invalidate pending animation Completed handlers, so an effect from a stale
        /// context does not chain into the next one.
        /// </summary>
        private int _effectGeneration;
        private readonly IVoiceClient _voiceClient;
        /// <summary>
        /// True when the mock client is in use. It disables PTT and switches the channel list to
        /// backend-built preview channels.
        /// </summary>
        private readonly bool _isVoicePreviewMode;
        private AuthSession _authSession;
        private ServerConnectConfig _connectConfig;
        private bool _isPreparingConnection;
        private WindowsSettings _windowsSettings;
        /// <summary>
        /// Marks the PTT hotkey as held, so repeated key-down events neither restart nor toggle
        /// transmission.
        /// </summary>
        private bool _pttHotkeyPressed;
        private bool _channelPanelCollapsed;
        private bool _updatingCompactLayout;
        /// <summary>
        /// Wide channel list showing per-channel user names. It is only available to admins.
        /// </summary>
        private bool _channelListExpanded;
        /// <summary>
        /// Throttles RefreshExpandedChannels to one unforced pass every 500 ms.
        /// </summary>
        private DateTime _lastExpandedChannelRefresh;
        /// <summary>
        /// Cancellation and generation pair for presentation loads. A result is applied only while
        /// its generation is still current.
        /// </summary>
        private CancellationTokenSource _presentationCancellation;
        private int _presentationGeneration;
        /// <summary>
        /// Cancellation and generation pair for channel-list loads in RefreshPreviewChannelsAsync.
        /// </summary>
        private CancellationTokenSource _channelListCancellation;
        private int _channelListGeneration;
        /// <summary>
        /// Debounces saving audio settings so that dragging a slider does not write the settings
        /// store on every value.
        /// </summary>
        private DispatcherTimer _audioSaveTimer;
        /// <summary>
        /// Cancellation and generation pair for roster loads. ClearCurrentSession and a context
        /// change both cancel the token and bump the generation.
        /// </summary>
        private CancellationTokenSource _rosterCancellation;
        private int _rosterGeneration;
        /// <summary>
        /// Pending stage effects as (action, sender label, is-like). QueueStageEffect drops new
        /// items once six are queued.
        /// </summary>
        private readonly Queue<Tuple<int, string, bool>> _effectQueue = new Queue<Tuple<int, string, bool>>();
        private readonly ObservableCollection<ServerSummary> _servers = new ObservableCollection<ServerSummary>();
        private readonly ServerPreferenceStore _serverPreferenceStore = new ServerPreferenceStore();
        /// <summary>
        /// Current sidebar width in device-independent pixels. UpdateCompactLayout caps it to the
        /// space available.
        /// </summary>
        private double _expandedChannelWidth = 250;
        /// <summary>
        /// Width saved when the admin-only expanded view is turned on, and restored when it is
        /// turned off.
        /// </summary>
        private double _channelWidthBeforeExpand = 250;
        private readonly Brush _pttIdleBrush = new SolidColorBrush(Color.FromRgb(25, 35, 40));
        private readonly Brush _pttActiveBrush = new SolidColorBrush(Color.FromRgb(0, 117, 126));
        private readonly PresentationCacheService _presentationCache = new PresentationCacheService();
        private readonly AudioControlState _audio = new AudioControlState();
        /// <summary>
        /// Snapshot of the identity and channel that a reaction or like was started under.
        /// StillCurrent compares its Stamp against the live stamp after each await.
        /// </summary>
        private sealed class InteractionContext
        {
            public int Server;
            public int Channel;
            public int Myself;
            public string Token;
            public string Stamp;
            public CancellationToken Cancellation;
        }
        public MainWindow()
        {
            InitializeComponent();
            // Registered with handledEventsToo so that clicks which other controls already handled
            // still reach AudioControlOutside_MouseDown and can close the popup.
            AddHandler(Mouse.PreviewMouseDownEvent, new MouseButtonEventHandler(AudioControlOutside_MouseDown), true);
            Deactivated += (s, e) => AudioControlPopup.IsOpen = false;
            // Clamps the initial size to the screen's work area without going below the window's
            // minimum size.
            Width = Math.Max(MinWidth, Math.Min(Width, SystemParameters.WorkArea.Width));
            Height = Math.Max(MinHeight, Math.Min(Height, SystemParameters.WorkArea.Height));
            // If the native voice library is missing or built for the wrong architecture,
            // constructing the real client throws, and the window falls back to the mock client.
            try { _voiceClient = new TeamTalkVoiceClient(); }
            catch (DllNotFoundException) { _voiceClient = new MockVoiceClient(); }
            catch (BadImageFormatException) { _voiceClient = new MockVoiceClient(); }
            _isVoicePreviewMode = _voiceClient is MockVoiceClient;
            // The badge tells the user that no real voice engine is running.
            PreviewModeBadge.Visibility = _isVoicePreviewMode ? Visibility.Visible : Visibility.Collapsed;
            _voiceClient.StateChanged += VoiceClient_StateChanged;
            // Subscribes to audio, message and stage events and starts the five-second timer
            // before any session exists; the tick handlers check for a session themselves.
            InitializeDesktopFeatures();
            DataContext = _voiceClient;
            // The saved session and settings are loaded before InitializeLiveAudio, which reads
            // _windowsSettings for the initial volumes.
            _authSession = new SessionStore().Load();
            _windowsSettings = new WindowsSettingsStore().Load();
            _voiceClient.ApplyAudioSettings(_windowsSettings);
            InitializeLiveAudio();
            ServerComboBox.ItemsSource = _servers;
            Loaded += MainWindow_Loaded;
            PreviewKeyDown += MainWindow_PreviewKeyDown;
            PreviewKeyUp += MainWindow_PreviewKeyUp;
            Closed += MainWindow_Closed;
            // In hold mode, losing mouse capture on the PTT button ends transmission, so the
            // microphone does not stay open without a held button.
            PttButton.LostMouseCapture += (s, e) => { if (_windowsSettings.PttMode != "Toggle") _voiceClient.StopTransmit(); };
            // Key-up events stop reaching this window once it loses focus, so the held-hotkey flag
            // is cleared here and hold-mode transmission is stopped.
            Deactivated += (s, e) =>
            {
                _pttHotkeyPressed = false;
                if (_windowsSettings.PttMode != "Toggle") StopTransmit();
            };
            // Runs the same refresh sequence as VoiceClient_StateChanged so the first frame
            // matches the client's initial state.
            ChannelList.SelectedItem = _voiceClient.ActiveChannel;
            RefreshConnectionUi();
            RefreshInteractionContext();
            RefreshChannelUi();
            RefreshExpandedChannels(false);
            RefreshActiveSpeakerUi();
            RefreshAccountUi();
            RefreshTransmitUi();
        }
        /// <summary>
        /// Returns null for guests, a missing session, no selected server or no channel. IsCurrent
        /// compares the captured token, server id and active-channel stamp with the live values, so
        /// it turns false after logout, a server switch, a channel change or closing. The stamp is
        /// taken from the active channel, not from the channel argument.
        /// </summary>
        private ManagementSession ManagementContext(ChannelModel channel)
        {
            var server = ServerComboBox.SelectedItem as ServerSummary;
            if (_authSession == null || _authSession.IsGuest || server == null || channel == null) return null;
            var token = _authSession.Token;
            var stamp = CurrentChannelContext();
            return new ManagementSession
            {
                Token = token,
                ServerId = server.Id,
                Channel = channel,
                CanViewIdentity = ProfileAccess.IsAdmin(_authSession),
                IsCurrent = () => !_desktopClosed && _authSession != null && !_authSession.IsGuest && _authSession.Token == token && ServerComboBox.SelectedItem is ServerSummary current && current.Id == server.Id && CurrentChannelContext() == stamp
            };
        }
        /// <summary>
        /// Hides all six management items first so that permissions from the previously selected
        /// channel never show while the new ones load.
        /// </summary>
        private async Task LoadChannelManagementMenuAsync(ContextMenu menu, ChannelModel channel)
        {
            var generation = ++_channelMenuGeneration;
            _channelMenuSession = null;
            foreach (var item in new[] { ModerateChannelMenuItem, EditChannelMenuItem, ChannelBackgroundMenuItem, StageBackgroundMenuItem, OverlayEditorMenuItem, RunningTextEditorMenuItem }) item.Visibility = Visibility.Collapsed;
            var session = ManagementContext(channel);
            if (session == null) return;
            try
            {
                // The moderation and policy requests run concurrently, and WhenAll waits for both.
                var moderationTask = session.Send("channels/moderation/state" + session.Query, HttpMethod.Get, null, _desktopCancellation.Token);
                var policyTask = session.Send("channels/policy/state" + session.Query, HttpMethod.Get, null, _desktopCancellation.Token);
                await Task.WhenAll(moderationTask, policyTask);
                // The result is discarded if the session went stale, the menu closed, a newer load
                // started or the right-clicked channel is no longer the selected object.
                if (!session.IsCurrent() || !menu.IsOpen || generation != _channelMenuGeneration || !ReferenceEquals(ChannelList.SelectedItem, channel)) return;
                var moderation = moderationTask.Result.Map("moderation");
                var policy = policyTask.Result.Map("channel_policy");
                _channelMenuSession = session;
                ModerateChannelMenuItem.Visibility = policy.Flag("can_manage_policy") ? Visibility.Visible : Visibility.Collapsed;
                // Editing is never offered for the root channel, even with can_edit_channel. The
                // overlay and running-text editors follow the edit item's visibility.
                EditChannelMenuItem.Visibility = moderation.Flag("can_edit_channel") && !channel.IsRoot ? Visibility.Visible : Visibility.Collapsed;
                OverlayEditorMenuItem.Visibility = RunningTextEditorMenuItem.Visibility = EditChannelMenuItem.Visibility;
                ChannelBackgroundMenuItem.Visibility = moderation.Flag("can_manage_channel_background") ? Visibility.Visible : Visibility.Collapsed;
                StageBackgroundMenuItem.Visibility = moderation.Flag("can_manage_stage_background") ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (OperationCanceledException) { }
            catch (Exception exception)
            {
                // A failure is only reported while its own menu load is still the one on screen.
                if (menu.IsOpen && generation == _channelMenuGeneration) ShowRuntimeNotice("Izin CH belum tersedia: " + exception.Message);
            }
        }
        private async void ChannelManagementMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // The MenuItem Tag carries the dialog kind: "edit", "moderation" or a presentation
            // kind.
            var kind = (sender as MenuItem)?.Tag as string;
            await OpenChannelManagementAsync(kind);
        }
        private async Task OpenChannelManagementAsync(string kind)
        {
            var session = _channelMenuSession;
            // Permissions come only from the last completed menu load. A stale or missing session
            // asks the user to reopen the menu instead of opening a dialog.
            if (session == null || !session.IsCurrent()) { ShowRuntimeNotice("Buka kembali menu CH untuk memuat izin terbaru."); return; }
            ManagementDialog dialog;
            if (kind == "edit") dialog = new ChannelEditorWindow(session);
            else if (kind == "moderation") dialog = new ChannelModerationWindow(session);
            else
            {
                // Every kind other than "edit" and "moderation" opens the presentation editor; any
                // kind not named here gets the running-text title.
                var title = kind == "background" ? "BACKGROUND CH" : kind == "stage_background" ? "BACKGROUND PANGGUNG" : kind == "overlay" ? "PESAN OVERLAY" : "TEXT BERJALAN";
                dialog = new ChannelPresentationWindow(session, kind, title);
            }
            dialog.Owner = this;
            // Merging the window's resources gives the dialog the same styles as the main window.
            dialog.Resources.MergedDictionaries.Add(Resources);
            dialog.ShowDialog();
            // Refreshes only when the dialog reports a change and the same server and channel are
            // still active.
            if (dialog.Changed && session.IsCurrent()) await RefreshManagedChannelAsync(session);
        }
        /// <summary>
        /// Refreshes in this order: the channel list, then moderation, then the presentation, and
        /// last it forces a roster pass on the next call. RefreshActualChannelPresentationAsync can
        /// return without fetching if this context was fetched within the last 30 seconds.
        /// </summary>
        private async Task RefreshManagedChannelAsync(ManagementSession session)
        {
            try
            {
                if (!session.IsCurrent()) return;
                // The session is checked again after this await because the channel list load can
                // outlast a channel or server switch.
                await RefreshPreviewChannelsAsync((ServerSummary)ServerComboBox.SelectedItem);
                if (!session.IsCurrent()) return;
                await RefreshModerationAsync();
                await RefreshActualChannelPresentationAsync();
                _rosterRefreshAt = DateTime.MinValue;
            }
            catch (Exception exception) { ShowRuntimeNotice("Perubahan tersimpan; penyegaran belum selesai: " + exception.Message); }
        }


        /// <summary>
        /// Returns false without a dialog for non-admins or when no management session can be
        /// built. Otherwise it returns the dialog's Changed flag to the caller.
        /// </summary>
        private async Task<bool> OpenUserEditorAsync(UserModel user, Window owner)
        {
            if (!ProfileAccess.IsAdmin(_authSession)) { return false; }
            // Uses the active channel, or the selected list item when not in a channel, as the
            // management scope.
            var session = ManagementContext(_voiceClient.ActiveChannel ?? ChannelList.SelectedItem as ChannelModel);
            if (session == null) return false;
            var dialog = new UserEditorWindow(session, user) { Owner = owner };
            dialog.Resources.MergedDictionaries.Add(Resources);
            dialog.ShowDialog();
            if (dialog.Changed && session.IsCurrent())
            {
                // Removing the expiry makes the next roster pass refetch this user's profile, and
                // the MinValue time bypasses the 30-second roster throttle.
                _profileExpiry.Remove(user.Username ?? "");
                _rosterRefreshAt = DateTime.MinValue;
                await RefreshActiveRosterIfNeededAsync();
            }
            return dialog.Changed;
        }

        private async Task ShowServerDisciplineAsync(ManagementSession session, UserModel user, bool ban, Window owner)
        {
            // Kicking or banning one's own account is refused silently, as is acting from a stale
            // session.
            if (session == null || !session.IsCurrent() || ProfileAccess.IsOwn(_authSession, user, _voiceClient.MyUserId)) return;
            var dialog = new ServerDisciplineWindow(session, user, ban) { Owner = owner ?? this };
            dialog.Resources.MergedDictionaries.Add(Resources);
            dialog.ShowDialog();
            if (dialog.Changed)
            {
                ShowRuntimeNotice(dialog.ResultMessage);
                try { if (session.IsCurrent()) await RefreshModerationAsync(); }
                catch (Exception exception) { ShowRuntimeNotice("Tindakan tersimpan; penyegaran belum selesai: " + exception.Message); }
            }
        }
        /// <summary>
        /// Five seconds is the polling period for every periodic backend refresh in DesktopTick.
        /// </summary>
        private void InitializeDesktopFeatures()
        {
            _voiceClient.AudioLevelChanged += RefreshAudioLevel;
            _voiceClient.MessageReceived += VoiceMessageReceived;
            _voiceClient.StageControlReceived += VoiceStageControlReceived;
            _desktopTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            _desktopTimer.Tick += DesktopTick;
            _desktopTimer.Start();
        }

        /// <summary>
        /// Cancelled when the window closes. Every linked token and every periodic request derives
        /// from it.
        /// </summary>
        private readonly CancellationTokenSource _desktopCancellation = new CancellationTokenSource();
        /// <summary>
        /// Returns "serverId:channelId", for example "3:17", or null when no server is selected or
        /// no channel is active. Caches compare this string to tell whether data still belongs to
        /// the current channel.
        /// </summary>
        private string CurrentChannelContext()
        {
            var server = ServerComboBox.SelectedItem as ServerSummary;
            var channel = _voiceClient.ActiveChannel;
            return server == null || channel == null ? null : server.Id + ":" + channel.Id;
        }
        /// <summary>
        /// The notice replaces the hint text for 10 seconds. Notices are ignored after close
        /// because the controls may already be torn down.
        /// </summary>
        private void ShowRuntimeNotice(string message)
        {
            if (_desktopClosed) return;
            UserProfileHint.Text = message;
            UserProfileHint.ToolTip = message;
            _noticeUntil = DateTime.UtcNow.AddSeconds(10);
        }

        /// <summary>
        /// Runs on the voice client's AudioLevelChanged event and whenever the speaker UI
        /// refreshes.
        /// </summary>
        private void RefreshAudioLevel(object sender, EventArgs e)
        {
            if (_desktopClosed) return;
            var speaker = _voiceClient.ActiveSpeaker;
            // Clamps the level to 0–100, then scales it to 0–1. For example 135 becomes 1.0 and -5
            // becomes 0.
            var level = Math.Max(0, Math.Min(100, _voiceClient.ActiveSpeakerLevel)) / 100D;
            // Reports speaker id 0 when nobody speaks, and shows talking only for a speaker inside
            // the audio room.
            StageVoiceVisualizer.SetAudioState(speaker == null ? 0 : speaker.Id, speaker != null && speaker.IsTalking && !speaker.IsOutsideAudioRoom, level);
            StageAudioMeters.Update(_voiceClient.AudioMeters);
        }

        /// <summary>
        /// Fetches the presentation at most every 30 seconds for an unchanged channel context.
        /// </summary>
        private async Task RefreshActualChannelPresentationAsync()
        {
            var context = CurrentChannelContext();
            if (_artworkContext == context && DateTime.UtcNow < _artworkRefreshAt) return;
            // On a context change, the old channel's artwork is cleared and its in-flight load
            // cancelled at once, so it never shows over the new channel while loading.
            if (_artworkContext != context) ClearChannelBackground(true);
            _artworkContext = context;
            _artworkRefreshAt = DateTime.UtcNow.AddSeconds(30);
            await RefreshChannelBackgroundAsync();
        }
        /// <summary>
        /// Token the roster caches were built with. A token change clears them and closes the
        /// messages window.
        /// </summary>
        private string _metadataToken;
        private string _artworkContext;
        private ModerationState _moderationState;
        /// <summary>
        /// Context _moderationState was fetched for. ApplyRoleMetadata ignores the state when this
        /// no longer matches.
        /// </summary>
        private string _moderationContext;
        private PolicyState _channelPolicy;
        /// <summary>
        /// Profiles keyed by username, case-insensitively. Entries live alongside _profileExpiry
        /// and are pruned once more than 256 exist.
        /// </summary>
        private readonly Dictionary<string, AccountProfile> _profileCache = new Dictionary<string, AccountProfile>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Per-username time before which a profile is not refetched: 60 seconds after success, 30
        /// after a backend error.
        /// </summary>
        private readonly Dictionary<string, DateTime> _profileExpiry = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Channel ids flagged as home channels for the current token and server. It is reset
        /// whenever _homeContext changes.
        /// </summary>
        private int[] _homeChannelIds = new int[0];
        /// <summary>
        /// Unread count seen on the previous inbox poll. A notice is raised only when the count
        /// rises above it.
        /// </summary>
        private int _previousUnread;
        private string _inboxToken;
        /// <summary>
        /// Last channel saved for this server and username. After connecting, it is rejoined once
        /// it appears in the channel list.
        /// </summary>
        private LastChannel _restoreChannel;
        /// <summary>
        /// Deadline for waiting until the restore channel appears. It is set 12 seconds after a
        /// reachable probe.
        /// </summary>
        private DateTime _restoreUntil = DateTime.MinValue;
        /// <summary>
        /// Stamp "server:username:channel" of the last saved channel, so the store is written only
        /// when the channel really changes.
        /// </summary>
        private string _lastSavedChannel;
        /// <summary>
        /// "token:serverId" that _homeChannelIds belong to.
        /// </summary>
        private string _homeContext;
        private DateTime _homeRefreshAt = DateTime.MinValue;
        private MessagesWindow _messagesWindow;
        /// <summary>
        /// Each tick restores the default hint once a notice expires, retries a pending session
        /// check, updates channel flags, shows traffic and ping, then runs all periodic backend
        /// refreshes concurrently.
        /// </summary>
        private async void DesktopTick(object sender, EventArgs e)
        {
            if (_desktopBusy || _desktopClosed) return;
            _desktopBusy = true;
            try
            {
                if (DateTime.UtcNow >= _noticeUntil) { UserProfileHint.Text = "Klik ganda: profil · Klik kanan: aksi"; UserProfileHint.ToolTip = null; }
                // A saved session whose check failed is checked again, which fills the server list.
                if (_sessionRefreshPending) await RefreshSavedSessionAsync();
                RefreshChannelIndicatorsAndHistory();
                var statistics = _voiceClient.ReadStatistics();
                // Shows byte counts in KiB with one decimal. For example 2048 received bytes
                // appear as "RX: 2.0 KiB".
                TrafficText.Text = string.Format("RX: {0:0.0} KiB / TX: {1:0.0} KiB", statistics.ReceivedBytes / 1024D, statistics.SentBytes / 1024D);
                // A negative ping means no measurement yet and shows as a dash. Ping is shown only
                // while connected.
                if (_voiceClient.ConnectionState == VoiceConnectionState.Connected) { PingText.Text = statistics.PingMs < 0 ? "—" : statistics.PingMs.ToString() + " ms"; PingText.ToolTip = "Latensi dari statistik koneksi TeamTalk"; }
                // Each refresh is wrapped by SafeRefreshAsync, so one failing request shows a
                // notice without stopping the others.
                await Task.WhenAll(SafeRefreshAsync(RefreshActiveRosterIfNeededAsync), SafeRefreshAsync(RefreshModerationAsync), SafeRefreshAsync(RefreshPrivateRoomAsync), SafeRefreshAsync(RefreshActualChannelPresentationAsync), SafeRefreshAsync(RefreshHomeChannelsAsync), SafeRefreshAsync(RefreshDevicePresenceAsync), SafeRefreshAsync(RefreshInboxCountAsync));
            }
            catch (OperationCanceledException) { }
            catch (Exception exception)
            {
                ShowRuntimeNotice("Sinkronisasi tertunda: " + exception.Message);
            }
            finally { _desktopBusy = false; }
        }
        /// <summary>
        /// Reports the exception as a notice instead of throwing, and ignores cancellations, so a
        /// WhenAll over several of these never faults.
        /// </summary>
        private async Task SafeRefreshAsync(Func<Task> refresh)
        {
            try { await refresh(); }
            catch (OperationCanceledException) { }
            catch (Exception exception) { ShowRuntimeNotice("Sinkronisasi tertunda: " + exception.Message); }
        }

        /// <summary>
        /// Posts device presence for members only, while connected.
        /// </summary>
        private async Task RefreshDevicePresenceAsync()
        {
            if (_authSession == null || _authSession.IsGuest || _voiceClient.ConnectionState != VoiceConnectionState.Connected) return;
            var server = ServerComboBox.SelectedItem as ServerSummary;
            if (server == null) return;
            var token = _authSession.Token;
            // For example token "t", server 3 and native channel 9 give "t:3:9". A channel move
            // changes the stamp and posts presence at once, without waiting out the 60 seconds.
            var stamp = token + ":" + server.Id + ":" + _voiceClient.NativeChannelId;
            if (_presenceStamp == stamp && DateTime.UtcNow < _presenceRefreshAt) return;
            _presenceStamp = stamp;
            _presenceRefreshAt = DateTime.UtcNow.AddSeconds(60);
            using (var api = new BackendApiClient())
                await api.CommunityRequestAsync<ApiResult>(token, "presence", HttpMethod.Post, WindowsDeviceInfo.Create(server.Id, _voiceClient.NativeChannelId, _voiceClient.ReadStatistics().PingMs), _desktopCancellation.Token);
        }

        /// <summary>
        /// Builds user metadata for the active channel by merging the backend roster with per-user
        /// profiles, then pushes it to the voice client. A context or token change resets every
        /// per-channel cache first, even when the refresh itself then returns early.
        /// </summary>
        private async Task RefreshActiveRosterIfNeededAsync()
        {
            var context = CurrentChannelContext();
            var token = _authSession?.Token;
            if (_rosterContext != context || _metadataToken != token)
            {
                // The messages window is bound to the old session, so it is closed when the token
                // changes.
                if (_metadataToken != token && _messagesWindow != null) _messagesWindow.Close();
                _channelPolicy = null; ChannelPolicyIcons.DataContext = null;
                _rosterContext = context; _metadataToken = token; _rosterSignature = null; _rosterRefreshAt = DateTime.MinValue; _moderationState = null; _moderationContext = null; _privateRoom = null; _privateContext = null;
                // Bumping the generation and cancelling make any in-flight roster pass for the old
                // context discard its results.
                _rosterGeneration++;
                _rosterCancellation?.Cancel();
                _profileCache.Clear(); _profileExpiry.Clear();
            }
            if (_desktopClosed || _rosterBusy || context == null || string.IsNullOrWhiteSpace(token)) return;
            var server = ServerComboBox.SelectedItem as ServerSummary;
            var channel = _voiceClient.ActiveChannel;
            var liveUsers = _voiceClient.Users.ToArray();
            // The signature is order-independent, so a join or leave changes it while a reorder of
            // the user list does not.
            var signature = string.Join("|", liveUsers.Select(user => user.Username).OrderBy(name => name));
            // An unchanged user set is refetched at most every 30 seconds.
            if (_rosterSignature == signature && DateTime.UtcNow < _rosterRefreshAt) return;
            _rosterSignature = signature;
            _rosterRefreshAt = DateTime.UtcNow.AddSeconds(30);
            _rosterBusy = true;
            _rosterCancellation?.Dispose();
            // The new token is linked to the desktop token so that closing the window also cancels
            // the profile requests.
            _rosterCancellation = CancellationTokenSource.CreateLinkedTokenSource(_desktopCancellation.Token);
            var cancellation = _rosterCancellation.Token;
            var generation = _rosterGeneration;
            try
            {
                var metadata = new Dictionary<string, UserModel>(StringComparer.OrdinalIgnoreCase);
                using (var api = new BackendApiClient())
                {
                    try
                    {
                        // A BackendApiException from the roster call is swallowed. Metadata then
                        // starts empty, and the profile lookups below still run.
                        var roster = await api.GetChannelRosterAsync(token, server.Id, channel, cancellation);
                        foreach (var member in roster.Members ?? new List<ChannelRosterMember>())
                        {
                            if (string.IsNullOrWhiteSpace(member.Username)) continue;
                            // Roster entries keyed by username give display name, avatar, address,
                            // status and role. Role comes from the member's group label.
                            metadata[member.Username] = new UserModel
                            {
                                Username = member.Username,
                                PublicId = member.PublicId,
                                DisplayName = member.DisplayName,
                                AvatarUrl = NormalizeBackendMediaUrl(member.AvatarUrl),
                                Address = member.Address,
                                Status = member.Status,
                                Role = ToRoleLabel(member.Group),
                                IsCitizen = string.Equals(member.Group, "citizen", StringComparison.OrdinalIgnoreCase)
                            };
                        }
                    }
                    catch (BackendApiException) { }
                    // Allows at most four profile requests in flight, however many users are in
                    // the channel.
                    var gate = new SemaphoreSlim(4);
                    try
                    {
                        // Each distinct username, compared case-insensitively, is looked up once
                        // per pass.
                        await Task.WhenAll(liveUsers.Where(user => !string.IsNullOrWhiteSpace(user.Username)).Select(user => user.Username).Distinct(StringComparer.OrdinalIgnoreCase).Select(async username =>
                        {
                            // Skips users whose profile is cached and not yet expired.
                            if (_profileExpiry.TryGetValue(username, out var expires) && expires > DateTime.UtcNow) return;
                            await gate.WaitAsync(cancellation);
                            try
                            {
                                var profile = await api.GetProfileAsync(token, username, cancellation);
                                // A result that arrives after a context change or cancellation is
                                // not cached.
                                if (generation != _rosterGeneration || cancellation.IsCancellationRequested) return;
                                _profileCache[username] = profile;
                                _profileExpiry[username] = DateTime.UtcNow.AddSeconds(60);
                            }
                            catch (BackendApiException) { if (generation == _rosterGeneration) _profileExpiry[username] = DateTime.UtcNow.AddSeconds(30); }
                            finally { gate.Release(); }
                        }));
                    }
                    finally { gate.Dispose(); }
                }
                // Results are dropped if the window closed or the channel context changed during
                // the requests.
                if (_desktopClosed || generation != _rosterGeneration || context != CurrentChannelContext()) return;
                if (_profileCache.Count > 256)
                {
                    // Once more than 256 profiles are cached, entries for users no longer in the
                    // channel are removed from both dictionaries.
                    foreach (var id in _profileCache.Keys.Where(key => !liveUsers.Any(user => string.Equals(user.Username, key, StringComparison.OrdinalIgnoreCase))).ToArray()) { _profileCache.Remove(id); _profileExpiry.Remove(id); }
                }
                foreach (var user in liveUsers)
                {
                    if (string.IsNullOrWhiteSpace(user.Username)) continue;
                    // A user missing from the roster still gets an entry carrying only the
                    // username.
                    if (!metadata.TryGetValue(user.Username, out var roster)) roster = new UserModel { Username = user.Username };
                    // Profile data overrides the roster fields. Role only falls back to the
                    // profile when the roster gave none.
                    if (_profileCache.TryGetValue(user.Username, out var profile))
                    {
                        roster.PublicId = profile.PublicId;
                        roster.DisplayName = profile.DisplayName;
                        roster.AvatarUrl = NormalizeBackendMediaUrl(profile.AvatarUrl);
                        if (roster.AvatarUrl != null && !string.IsNullOrEmpty(profile.AvatarUpdatedAt))
                        {
                            var avatarUri = new UriBuilder(roster.AvatarUrl);
                            avatarUri.Query = avatarUri.Query.TrimStart('?') + (avatarUri.Query.Length > 1 ? "&" : "") + "v=" + Uri.EscapeDataString(profile.AvatarUpdatedAt);
                            roster.AvatarUrl = avatarUri.Uri.AbsoluteUri;
                        }
                        roster.Address = profile.AddressDisplay;
                        roster.Status = profile.StatusMessage;
                        roster.VipActive = profile.VipActive;
                        roster.LikeCount = profile.LikeCount;
                        roster.VipExpiresAt = profile.VipExpiresAt;
                        // -1 marks an unknown latency.
                        roster.Latency = profile.PingMs ?? -1;
                        if (string.IsNullOrEmpty(roster.Role)) roster.Role = ToRoleLabel(profile.Role);
                    }
                    ApplyRoleMetadata(roster);
                    metadata[user.Username] = roster;
                }
                _voiceClient.ApplyUserMetadata(metadata.Values);
                RefreshActiveSpeakerUi();
            }
            catch (OperationCanceledException) { }
            catch (Exception exception) { _rosterRefreshAt = DateTime.UtcNow.AddSeconds(10); ShowRuntimeNotice("Profil belum tersinkron: " + exception.Message); }
            finally { _rosterBusy = false; }
        }
        /// <summary>
        /// Sets admin, citizen, block and role flags on one user. The input is the channel policy,
        /// then, only when it belongs to the current context, the moderation state; the cached
        /// profile serves as a fallback.
        /// </summary>
        private void ApplyRoleMetadata(UserModel user)
        {
            AccountProfile cached;
            var profileAdmin = _profileCache.TryGetValue(user.Username, out cached) && ToRoleLabel(cached.Role) == "ADMIN";
            user.IsGlobalAdmin = profileAdmin || user.Role == "ADMIN";
            // Citizen status is replaced only when the policy has a citizens list. The own account
            // also counts as a citizen when the policy's Self entry says so.
            if (_channelPolicy != null && _channelPolicy.Citizens != null) user.IsCitizen = ModerationState.Contains(_channelPolicy.Citizens, user.Username) || ProfileAccess.IsOwn(_authSession, user, _voiceClient.MyUserId) && _channelPolicy.Self != null && _channelPolicy.Self.Citizen;
            user.AutoTxBlocked = _channelPolicy != null && ModerationState.Contains(_channelPolicy.AutoTxBlocked, user.Username);
            user.AutoRxBlocked = _channelPolicy != null && ModerationState.Contains(_channelPolicy.AutoRxBlocked, user.Username);
            var moderation = _moderationState;
            // Without moderation state for this exact context, the roster role and the
            // policy-based flags set above are kept.
            if (moderation == null || _moderationContext != CurrentChannelContext()) return;
            user.IsGlobalAdmin = profileAdmin || ModerationState.Contains(moderation.Admins, user.Username); user.IsHost = ModerationState.Contains(moderation.Hosts, user.Username);
            user.TxBlocked = ModerationState.Contains(moderation.TxBlocked, user.Username); user.RxBlocked = ModerationState.Contains(moderation.RxBlocked, user.Username);
            // Role precedence: channel moderator, then permanent operator (falling back to the
            // guard's operator list when PermanentOperators is null), admin, global operator, the
            // single temporary grant, and finally the cached profile role or empty.
            if (moderation.Guard != null && ModerationState.Contains(moderation.Guard.Moderators, user.Username)) user.Role = "MODERATOR CH";
            else if (ModerationState.Contains(moderation.PermanentOperators ?? (moderation.Guard == null ? null : moderation.Guard.Operators), user.Username)) user.Role = "OPERATOR TETAP";
            else if (ModerationState.Contains(moderation.Admins, user.Username)) user.Role = "ADMIN";
            else if (ModerationState.Contains(moderation.GlobalOperators, user.Username)) user.Role = "OPERATOR GLOBAL";
            else if (moderation.Grant != null && string.Equals(moderation.Grant.Username, user.Username, StringComparison.OrdinalIgnoreCase)) user.Role = "OPERATOR SEMENTARA";
            else user.Role = _profileCache.TryGetValue(user.Username, out cached) ? ToRoleLabel(cached.Role) : string.Empty;
        }
        /// <summary>
        /// Guests skip the moderation request but still fetch the channel policy. Both results are
        /// applied only if the context and token survived the awaits.
        /// </summary>
        private async Task RefreshModerationAsync()
        {
            var context = CurrentChannelContext();
            if (context == null || _authSession == null) return;
            var server = (ServerSummary)ServerComboBox.SelectedItem; var channel = _voiceClient.ActiveChannel; var token = _authSession.Token;
            using (var api = new BackendApiClient())
            {
                // State is cleared before awaiting, so ApplyRoleMetadata calls during the request
                // do not use the previous channel's lists.
                ModerationResult result = null; _moderationState = null;
                if (!_authSession.IsGuest) result = await api.CommunityRequestAsync<ModerationResult>(token, "channels/moderation/state" + BackendApiClient.ChannelQuery(server.Id, channel), HttpMethod.Get, null, _desktopCancellation.Token);
                var policy = await api.CommunityRequestAsync<PolicyResult>(token, "channels/policy/state" + BackendApiClient.ChannelQuery(server.Id, channel), HttpMethod.Get, null, _desktopCancellation.Token);
                if (_desktopClosed || context != CurrentChannelContext() || _authSession == null || token != _authSession.Token) return;
                // Stores moderation and policy, takes home-channel ids from the policy, updates
                // the policy icons and channel flags, and re-applies role metadata to every live
                // user before pushing them back.
                _moderationContext = context; _moderationState = result == null ? null : result.Moderation; _channelPolicy = policy.State; _homeChannelIds = _channelPolicy?.HomeChannelIds ?? new int[0]; ChannelPolicyIcons.DataContext = _channelPolicy?.Policy; RefreshChannelIndicatorsAndHistory(); var users = _voiceClient.Users.ToArray(); foreach (var user in users) ApplyRoleMetadata(user); _voiceClient.ApplyUserMetadata(users);
                var self = policy.State?.Self;
                // Own TX or RX counts as blocked if either the policy's Self entry or the
                // moderation list names the connected username.
                var serverTx = self != null && self.TxBlocked || _moderationState != null && ModerationState.Contains(_moderationState.TxBlocked, _connectConfig?.Username);
                var serverRx = self != null && self.RxBlocked || _moderationState != null && ModerationState.Contains(_moderationState.RxBlocked, _connectConfig?.Username);
                _voiceClient.ApplyChannelPolicy(serverTx, serverRx, policy.State != null && policy.State.Policy != null && policy.State.Policy.MoveTalkingUsersToTop, policy.State == null ? null : policy.State.PresenceOrder);
            }
        }
        private async void UserList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // ContainerFromElement finds the ListBoxItem under the click. A click on empty list
            // space yields null and does nothing.
            var item = ItemsControl.ContainerFromElement(UserList, e.OriginalSource as DependencyObject) as ListBoxItem;
            if (item != null) await ShowUserProfileAsync(item.DataContext as UserModel);
        }
        private void ActiveSpeakerAvatar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left) return;
            e.Handled = true; OpenSpeakerCard();
        }
        /// <summary>
        /// Updates active and home flags on every channel. While connected, it also rejoins the
        /// remembered last channel and saves the current channel when it changes.
        /// </summary>
        private void RefreshChannelIndicatorsAndHistory()
        {
            var server = ServerComboBox.SelectedItem as ServerSummary;
            var homeContext = server == null || _authSession == null ? null : _authSession.Token + ":" + server.Id;
            // A token or server change invalidates the home ids and makes the next
            // RefreshHomeChannelsAsync fetch immediately.
            if (_homeContext != homeContext) { _homeContext = homeContext; _homeChannelIds = new int[0]; _homeRefreshAt = DateTime.MinValue; }
            var active = _voiceClient.ActiveChannel;
            foreach (var channel in _voiceClient.Channels) channel.SetIndicators(active != null && channel.Id == active.Id, _homeChannelIds.Contains(channel.Id));

            if (_voiceClient.ConnectionState != VoiceConnectionState.Connected) return;
            server = ServerComboBox.SelectedItem as ServerSummary;
            if (server == null || _connectConfig == null) return;
            if (_restoreChannel != null)
            {
                // The remembered channel must match by both id and key, with the key taken from
                // ChannelKey or else Name, so that a reused id with another name is not joined.
                var restored = _voiceClient.Channels.FirstOrDefault(channel => channel.Id == _restoreChannel.Id && string.Equals(channel.ChannelKey ?? channel.Name, _restoreChannel.Key, StringComparison.OrdinalIgnoreCase));
                // While the channel list has not yet delivered the channel and the 12-second
                // window is open, this returns and retries on a later call.
                if (restored == null && DateTime.UtcNow < _restoreUntil) return;
                _restoreChannel = null;
                // Joins once only: _restoreChannel is cleared first, so a failed join is not
                // retried.
                if (restored != null && (active == null || active.Id != restored.Id))
                {
                    try { _voiceClient.JoinChannel(restored); }
                    catch (Exception exception) { ShowRuntimeNotice("CH terakhir belum dapat dimasuki: " + exception.Message); }
                    return;
                }
                if (restored == null) ShowRuntimeNotice("CH terakhir tidak tersedia; pilih CH untuk bergabung.");
            }
            if (active == null) return;
            var stamp = server.Id + ":" + _connectConfig.Username + ":" + active.Id;
            // Writes to the store only when server, username or channel actually changed, not on
            // every tick.
            if (_lastSavedChannel == stamp) return;
            _lastSavedChannel = stamp;
            LastChannelStore.Save(server.Id, _connectConfig.Username, active);
        }

        /// <summary>
        /// Refreshes home-channel markers at most every 30 seconds per token and server. The
        /// response is applied only if token, selected server and response server id still match.
        /// </summary>
        private async Task RefreshHomeChannelsAsync()
        {
            RefreshChannelIndicatorsAndHistory();
            // _homeContext is null whenever the session or server is missing, which guards the
            // _authSession use below.
            if (_homeContext == null || _authSession.IsGuest || DateTime.UtcNow < _homeRefreshAt) return;
            var token = _authSession.Token;
            var serverId = ((ServerSummary)ServerComboBox.SelectedItem).Id;
            _homeRefreshAt = DateTime.UtcNow.AddSeconds(30);
            using (var api = new BackendApiClient())
            {
                var result = await api.CommunityRequestAsync<HomeMarkersResult>(token, "channels/policy/home-markers?server_id=" + serverId, HttpMethod.Get, null, _desktopCancellation.Token);
                var server = ServerComboBox.SelectedItem as ServerSummary;
                if (_desktopClosed || _authSession == null || _authSession.Token != token || server == null || server.Id != serverId || result.ServerId != serverId) return;
                _homeChannelIds = result.ChannelIds ?? new int[0];
                RefreshChannelIndicatorsAndHistory();
            }
        }

        private async Task ShowUserProfileAsync(UserModel user)
        {
            if (user == null || _authSession == null || _authSession.IsGuest) return;
            // Passes UpdateLikeCount and an editor callback, so the profile dialog can change
            // likes and open the admin editor with itself as owner.
            var profile = new UserProfileWindow(user, _authSession, _voiceClient, UpdateLikeCount, owner => OpenUserEditorAsync(user, owner)) { Owner = this, Resources = { MergedDictionaries = { Resources } } };
            profile.ShowDialog();
            // After the dialog closes, changes to one's own display name or status are copied into
            // the voice client's self entry.
            if (_authSession != null && _authSession.User != null && string.Equals(_authSession.User.Username, user.Username, StringComparison.OrdinalIgnoreCase)) _voiceClient.UpdateSelfProfile(_authSession.User.DisplayName, _authSession.User.StatusMessage);
            RefreshAccountUi();
            // Forces this user's profile and the roster to be refetched so that edits made in the
            // dialog appear.
            _profileExpiry.Remove(user.Username ?? string.Empty);
            _rosterRefreshAt = DateTime.MinValue;
            await RefreshActiveRosterIfNeededAsync();
        }

        private async void UserList_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            var item = ItemsControl.ContainerFromElement(UserList, e.OriginalSource as DependencyObject) as ListBoxItem; if (item == null) return;
            // Selects the right-clicked user before building the menu, and marks the event handled
            // so the default context menu does not open.
            e.Handled = true; UserList.SelectedItem = item.DataContext; await OpenUserActionsAsync(item.DataContext as UserModel);
        }

        /// <summary>
        /// Builds the user context menu from fresh permissions. Moderation and private-room state
        /// are refetched first, and the menu is dropped if the channel changed during those awaits.
        /// </summary>
        private async Task OpenUserActionsAsync(UserModel user)
        {
            if (user == null) { ShowRuntimeNotice("Pilih warga, lalu klik kanan untuk membuka aksi."); return; }
            var context = CurrentChannelContext(); var channel = _voiceClient.ActiveChannel; var server = ServerComboBox.SelectedItem as ServerSummary;
            // Moderation failures are reported but do not block the menu, which then lacks
            // moderation items. Private-room failures are ignored silently.
            try { await RefreshModerationAsync(); } catch (Exception exception) { ShowRuntimeNotice("Izin moderasi belum tersedia: " + exception.Message); }
            try { await RefreshPrivateRoomAsync(); } catch (Exception) { }
            if (_desktopClosed || context != CurrentChannelContext()) return;
            // The add helper creates a styled MenuItem and attaches its click action.
            var menu = new ContextMenu { Background = new SolidColorBrush(Color.FromRgb(11, 20, 24)), Foreground = Brushes.White }; Action<string, RoutedEventHandler> add = (label, action) => { var item = new MenuItem { Header = label, Style = (Style)FindResource("ChannelContextMenuItemStyle") }; item.Click += action; menu.Items.Add(item); };
            if (_authSession != null && !_authSession.IsGuest) add("LIHAT PROFIL", async (s, e) => await ShowUserProfileAsync(user));
            var isOwn = _connectConfig != null && string.Equals(_connectConfig.Username, user.Username, StringComparison.OrdinalIgnoreCase);
            // Toggles busy presence for one's own entry.
            if (isOwn) add(user.IsBusy ? "HADIR" : "SIBUK", (s, e) => _voiceClient.SetPresence(!user.IsBusy));
            if (!isOwn && _authSession != null && !_authSession.IsGuest) add("KIRIM PESAN", (s, e) => OpenMessages(user));
            // Moderation state is used only when it was fetched for this menu's context.
            var moderation = _moderationContext == context ? _moderationState : null;
            if (!isOwn && moderation != null && channel != null && server != null && !string.IsNullOrWhiteSpace(user.Username))
            {
                // Each action captures the context, server id and channel from menu build time.
                // ExecuteModerationAsync rechecks them before sending.
                Action<string, string, bool> moderationAction = (label, path, enabled) => add(label, async (s, e) => await ExecuteModerationAsync(context, server.Id, channel, user, path, enabled, label));
                // Labels and the enabled value follow the user's current flags. For example a
                // TX-blocked user gets "IZINKAN TX" with enabled false.
                if (moderation.CanBlockTx) moderationAction(user.TxBlocked ? "IZINKAN TX" : "BLOKIR TX", "tx-block", !user.TxBlocked);
                if (moderation.CanBlockRx) moderationAction(user.RxBlocked ? "IZINKAN RX" : "BLOKIR RX", "rx-block", !user.RxBlocked);
                if (moderation.CanManageHosts) moderationAction(user.IsHost ? "CABUT HOST" : "ANGKAT HOST", "host", !user.IsHost);
                if (moderation.CanManagePermanentOperator) moderationAction(user.Role == "OPERATOR TETAP" ? "CABUT OPERATOR TETAP" : "ANGKAT OPERATOR TETAP", "permanent-operator", user.Role != "OPERATOR TETAP");
                if (moderation.CanManageModerator) moderationAction(user.Role == "MODERATOR CH" ? "CABUT MODERATOR CH" : "ANGKAT MODERATOR CH", "channel-moderator", user.Role != "MODERATOR CH");
                // Temporary operator uses two separate paths, grant and revoke, instead of an
                // enabled flag, so enabled is always true here.
                if (moderation.CanManageTemporaryOperator) moderationAction(user.Role == "OPERATOR SEMENTARA" ? "CABUT OPERATOR SEMENTARA" : "ANGKAT OPERATOR SEMENTARA", user.Role == "OPERATOR SEMENTARA" ? "revoke-operator" : "grant-operator", true);
                if (moderation.CanKickChannel) moderationAction("KELUARKAN DARI CH", "kick", true);
                // The management session is captured once per menu, so the kick and ban dialogs
                // check it against the state at menu time.
                var management = ManagementContext(channel);
                if (moderation.CanKickServer) add("KELUARKAN DARI SERVER…", async (s, e) => await ShowServerDisciplineAsync(management, user, false, this));
                if (moderation.CanBanServer) add("BAN USER…", async (s, e) => await ShowServerDisciplineAsync(management, user, true, this));
            }
            var privateState = _privateContext == context ? _privateRoom : null;
            if (privateState != null && channel != null && server != null)
            {
                Action<string, string, string> privateAction = (label,action,username) => add(label, async (s,e) => await ExecutePrivateActionAsync(context, server.Id, channel, username, action, label));
                // Leaving private is offered only on one's own entry, while one is in the private
                // room.
                if (isOwn && privateState.SelfInPrivate) privateAction("KELUAR DARI PRIVATE", "leave", "");
                if (privateState.CanManage)
                {
                    if (!privateState.SelfInPrivate) privateAction(privateState.Active ? "MASUK PRIVATE" : "MULAI PRIVATE", "start", "");
                    // Pull and remove target the right-clicked user, and only while a private
                    // session is active.
                    if (privateState.Active && !isOwn) privateAction(user.IsInPrivate ? "KELUARKAN DARI PRIVATE" : "TARIK KE PRIVATE", user.IsInPrivate ? "remove" : "pull", user.Username);
                    if (privateState.Active) privateAction("AKHIRI PRIVATE", "end", "");
                }
            }
            menu.PlacementTarget = UserList; menu.IsOpen = true;
        }
        
        /// <summary>
        /// Clears the cached room before the request, so the user menu offers no private actions
        /// while the state is unknown or the request fails.
        /// </summary>
        private async Task RefreshPrivateRoomAsync()
        {
            var context = CurrentChannelContext();
            if (context == null || _authSession == null || _authSession.IsGuest) return;
            var server = (ServerSummary)ServerComboBox.SelectedItem;
            var channel = _voiceClient.ActiveChannel;
            var token = _authSession.Token;
            _privateRoom = null;
            using (var api = new BackendApiClient())
            {
                var result = await api.CommunityRequestAsync<PrivateRoomResult>(token,"channels/private-room/state"+BackendApiClient.ChannelQuery(server.Id,channel),HttpMethod.Get,null,_desktopCancellation.Token);
                if (_desktopClosed || context != CurrentChannelContext() || _authSession == null || token != _authSession.Token) return;
                _privateRoom = result.Room;
                _privateContext = context;
            }
        }
        
        private async Task ExecutePrivateActionAsync(string context,int serverId,ChannelModel channel,string username,string action,string label)
        {
            // The context and token are checked both before and after the modal confirmation,
            // because the dialog pumps messages and the channel or session can change while it is
            // open.
            if (_authSession == null || context != CurrentChannelContext()) return;
            var token = _authSession.Token;
            if (MessageBox.Show(this,label+(string.IsNullOrEmpty(username)?"?":" untuk @"+username+"?"),"Private Room",MessageBoxButton.YesNo,MessageBoxImage.Question)!=MessageBoxResult.Yes) return;
            if (_authSession == null || token != _authSession.Token || context != CurrentChannelContext()) return;
            try
            {
                // Transmission is stopped before the private-room action is sent.
                _voiceClient.StopTransmit();
                using (var api = new BackendApiClient())
                    await api.CommunityRequestAsync<PrivateRoomResult>(token,"channels/private-room/"+action,HttpMethod.Post,new ChannelAction{ServerId=serverId,ChannelId=channel.Id,ChannelKey=channel.ChannelKey??channel.Name,Username=username},_desktopCancellation.Token);
                await RefreshPrivateRoomAsync();
                ShowRuntimeNotice(label+" berhasil.");
            }
            catch (OperationCanceledException) { }
            catch (Exception exception) { ShowRuntimeNotice("Private Room ditolak/gagal: " + exception.Message); }
        }
        
        /// <summary>
        /// Sends the chosen moderation action for one user, then refreshes moderation so the roster
        /// labels update. The same enabled value is sent as both Enabled and Blocked.
        /// </summary>
        private async Task ExecuteModerationAsync(string context, int serverId, ChannelModel channel, UserModel user, string action, bool enabled, string label)
        {
            if (_authSession == null || context != CurrentChannelContext()) return;
            var token = _authSession.Token;
            if (MessageBox.Show(this, label + " untuk " + user.DisplayName + "?", "Moderasi Cyvitec", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            if (_authSession == null || token != _authSession.Token || context != CurrentChannelContext()) return;
            try
            {
                using (var api = new BackendApiClient())
                    await api.CommunityRequestAsync<ApiResult>(token, "channels/moderation/" + action, HttpMethod.Post, new ChannelAction { ServerId = serverId, ChannelId = channel.Id, ChannelKey = channel.ChannelKey ?? channel.Name, Username = user.Username, Enabled = enabled, Blocked = enabled }, _desktopCancellation.Token);
                await RefreshModerationAsync();
                ShowRuntimeNotice(label + " berhasil.");
            }
            catch (OperationCanceledException) { }
            catch (Exception exception) { ShowRuntimeNotice("Aksi ditolak/gagal: " + exception.Message); }
        }
        /// <summary>
        /// Guests reset the inbox button and baseline without a request. Members get the unread
        /// count shown on both the message button and the notice icon.
        /// </summary>
        private async Task RefreshInboxCountAsync()
        {
            if (_authSession == null || _authSession.IsGuest) { MessageButton.Content = "PESAN"; PmNoticeButton.Visibility = Visibility.Collapsed; _previousUnread = 0; _inboxToken = null; return; }
            var token = _authSession.Token;
            using (var api = new BackendApiClient())
            {
                var inbox = await api.CommunityRequestAsync<PmInbox>(token, "pm/conversations", HttpMethod.Get, null, _desktopCancellation.Token);
                if (_desktopClosed || _authSession == null || token != _authSession.Token) return;
                MessageButton.Content = inbox.UnreadCount > 0 ? "PESAN (" + inbox.UnreadCount + ")" : "PESAN";
                MessageButton.ToolTip = inbox.UnreadCount + " pesan belum dibaca";
                // A new token starts the baseline at zero, so the first poll for an account raises
                // a notice if any messages are unread.
                if (_inboxToken != token) { _previousUnread = 0; _inboxToken = token; }
                var unread = Math.Max(0, inbox.UnreadCount);
                PmNoticeButton.Content = "✉ " + unread; PmNoticeButton.ToolTip = unread + " pesan pribadi belum dibaca · klik untuk membuka"; PmNoticeButton.Visibility = unread > 0 ? Visibility.Visible : Visibility.Collapsed;
                // Notifies only on increases. For example a previous count of 2 and now 3 raises a
                // notice, while 3 followed by 1 does not.
                if (unread > _previousUnread) ShowRuntimeNotice("Pesan pribadi masuk · " + unread + " belum dibaca. Klik ikon pesan.");
                _previousUnread = unread;
            }
        }
        /// <summary>
        /// An incoming message triggers an immediate inbox poll. Every failure is swallowed because
        /// this is an event handler with no caller to report to.
        /// </summary>
        private async void VoiceMessageReceived(object sender, EventArgs e) { try { await RefreshInboxCountAsync(); } catch (OperationCanceledException) { } catch (Exception) { } }
        private void MessageButton_Click(object sender, RoutedEventArgs e)
        {
            OpenMessages(null);
        }
        /// <summary>
        /// Keeps a single messages window. Its Closed handler clears the field, so the next call
        /// creates a new one.
        /// </summary>
        private void OpenMessages(UserModel user)
        {
            if (_authSession == null || _authSession.IsGuest) { ShowRuntimeNotice("Riwayat pesan memerlukan akun anggota."); return; }
            if (_messagesWindow == null)
            {
                _messagesWindow = new MessagesWindow(_authSession, _voiceClient) { Owner = this };
                _messagesWindow.Resources.MergedDictionaries.Add(Resources);
                _messagesWindow.Closed += (s, e) => _messagesWindow = null;
                _messagesWindow.Show();
            }
            // With a user, the conversation with that peer is opened as well.
            if (user != null) _messagesWindow.OpenPeer(user);
            _messagesWindow.Activate();
        }
        /// <summary>
        /// Sets the closed flag first so pending continuations bail out, then stops timers, cancels
        /// all requests, unsubscribes voice events and tears down the effects and popups.
        /// </summary>
        private void DisposeDesktopFeatures()
        {
            _desktopClosed = true;
            if (_stageClickTimer != null) _stageClickTimer.Stop();
            _desktopTimer.Stop();
            _desktopCancellation.Cancel();
            _messagesWindow?.Close();
            _voiceClient.AudioLevelChanged -= RefreshAudioLevel;
            _voiceClient.MessageReceived -= VoiceMessageReceived;
            _voiceClient.StageControlReceived -= VoiceStageControlReceived;
            if (_interactionCancellation != null) { _interactionCancellation.Cancel(); _interactionCancellation.Dispose(); }
            // Bumping the generation stops queued animation completions from starting another
            // effect.
            _effectGeneration++;
            _effectQueue.Clear();
            StopStageEffects();
            _speakerCard?.Close();
            _reactionPicker?.Close();
        }
        /// <summary>
        /// Recomputes the interaction stamp. When it changes, reactions are reset: the old token is
        /// cancelled, seen receipts and queued effects are cleared, and the speaker card and picker
        /// are closed.
        /// </summary>
        private void RefreshInteractionContext()
        {
            if (_desktopClosed) return;
            var server = ServerComboBox.SelectedItem as ServerSummary;
            // A native channel id of zero or below means no joined channel, which gives a null
            // stamp.
            var stamp = _authSession == null || server == null || _voiceClient.NativeChannelId <= 0 ? null : _authSession.Token + ":" + server.Id + ":" + _voiceClient.NativeChannelId + ":" + _voiceClient.MyUserId;
            if (stamp == _interactionStamp) return;
            _interactionStamp = stamp;
            if (_interactionCancellation != null) { _interactionCancellation.Cancel(); _interactionCancellation.Dispose(); }
            _interactionCancellation = CancellationTokenSource.CreateLinkedTokenSource(_desktopCancellation.Token);
            // Seen receipts belong to the old channel, so they are forgotten along with any
            // effects still queued.
            _seenReceipts.Clear(); _effectQueue.Clear(); _effectGeneration++; _effectPlaying = false;
            if (_stageClickTimer != null) _stageClickTimer.Stop();
            StopStageEffects(); _speakerCard?.Close(); _reactionPicker?.Close();
        }

        /// <summary>
        /// Throws InvalidOperationException with a user-facing message when no member session or
        /// joined channel exists. Callers show exception.Message as the notice.
        /// </summary>
        private InteractionContext CaptureInteraction()
        {
            RefreshInteractionContext();
            if (_desktopClosed || _authSession == null || _authSession.IsGuest || _interactionStamp == null) throw new InvalidOperationException("Masuk sebagai anggota dan gabung CH untuk memberi apresiasi.");
            return new InteractionContext { Server = ((ServerSummary)ServerComboBox.SelectedItem).Id, Channel = _voiceClient.NativeChannelId, Myself = _voiceClient.MyUserId, Token = _authSession.Token, Stamp = _interactionStamp, Cancellation = _interactionCancellation.Token };
        }
        /// <summary>
        /// Checks cancellation before and after refreshing the stamp, because
        /// RefreshInteractionContext itself can cancel this context's token.
        /// </summary>
        private bool StillCurrent(InteractionContext context)
        {
            if (_desktopClosed || context.Cancellation.IsCancellationRequested) return false;
            RefreshInteractionContext();
            return !_desktopClosed && !context.Cancellation.IsCancellationRequested && context.Stamp == _interactionStamp;
        }
        /// <summary>
        /// Sends a stage request with a six-second timeout linked to the interaction token. It
        /// throws OperationCanceledException if the context changed and InvalidOperationException
        /// if the event does not match server, channel, sender and receipt.
        /// </summary>
        private async Task<StageEvent> RequestStageAsync(InteractionContext context, string path, StageRequest request)
        {
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(context.Cancellation))
            using (var api = new BackendApiClient())
            {
                timeout.CancelAfter(TimeSpan.FromSeconds(6));
                var result = await api.CommunityRequestAsync<StageResult>(context.Token, path, HttpMethod.Post, request, timeout.Token);
                if (!StillCurrent(context)) throw new OperationCanceledException();
                var ev = result.Event;
                if (ev == null || !ev.Matches(context.Server, context.Channel, request.SenderId, request.Receipt)) throw new InvalidOperationException("Respons apresiasi tidak sesuai sesi CH.");
                return ev;
            }
        }
        /// <summary>
        /// Each click restarts the timer, so the picker opens one double-click interval after the
        /// last click. StageChannelButton_PreviewMouseLeftButtonDown stops the timer on a double
        /// click.
        /// </summary>
        private void StageReactionButton_Click(object sender,RoutedEventArgs e)
        {
            if (_stageClickTimer == null)
            {
                _stageClickTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(System.Windows.Forms.SystemInformation.DoubleClickTime) };
                _stageClickTimer.Tick += (s, _) => { _stageClickTimer.Stop(); if (!_desktopClosed) OpenStageReactionPicker(); };
            }
            _stageClickTimer.Stop(); _stageClickTimer.Start();
        }
        private async void StageChannelButton_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only a double click opens the channel profile. Stopping the click timer keeps the
            // reaction picker from opening as well.
            if (e.ClickCount != 2) return;
            e.Handled = true;
            if (_stageClickTimer != null) _stageClickTimer.Stop();
            await OpenChannelProfileAsync(_voiceClient.ActiveChannel);
        }
        private void OpenStageReactionPicker()
        {
            try
            {
                // Called only to throw when interaction is not possible. The message is shown as a
                // notice.
                CaptureInteraction();
                if (_reactionPicker != null) { _reactionPicker.Activate(); return; }
                var me = _voiceClient.Users.FirstOrDefault(user => user.Id == _voiceClient.MyUserId);
                // VIP reactions are offered only when one's own live user entry has VIP active.
                _reactionPicker = new StageReactionWindow(me != null && me.VipActive, SendStageReactionAsync) { Owner = this };
                _reactionPicker.Resources.MergedDictionaries.Add(Resources);
                _reactionPicker.Closed += (s, _) => _reactionPicker = null; _reactionPicker.Show();
            }
            catch (Exception exception) { ShowRuntimeNotice(exception.Message); }
        }
        /// <summary>
        /// Gets a receipt from the backend, plays the effect locally, then sends the encoded
        /// receipt to every other user inside the audio room.
        /// </summary>
        private async Task<string> SendStageReactionAsync(int action)
        {
            if (!StageProtocol.ValidAction(action)) throw new InvalidOperationException("Reaksi tidak dikenal.");
            var context = CaptureInteraction();
            var result = await RequestStageAsync(context, "reactions/authorize", new StageRequest { ServerId = context.Server, ChannelId = context.Channel, SenderId = context.Myself, Action = action, RequestId = Guid.NewGuid().ToString() });
            if (result.Action != action) throw new InvalidOperationException("Respons aksi berbeda.");
            var wire = StageProtocol.Encode(result.Receipt, false);
            // One's own receipt is recorded so that an echo of it is not verified or played again.
            RememberReceipt(result.Receipt);
            QueueStageEffect(action, _authSession.User == null ? "Anda" : _authSession.User.DisplayName, false);
            int failed = 0, sent = 0;
            foreach (var target in _voiceClient.Users.Where(user => user.Id != context.Myself && !user.IsOutsideAudioRoom).ToArray())
            {
                if (!StillCurrent(context)) throw new OperationCanceledException();
                if (!_voiceClient.SendStageControl(target.Id, target.Username, wire)) failed++;
                // Pauses 16 ms after every eighth send, so large channels are not flooded in one
                // burst.
                if (++sent % 8 == 0) await Task.Delay(16, context.Cancellation);
            }
            // Returns the status text shown by the picker. Failed sends are only summarized.
            return "Reaksi terkirim · jeda " + result.CooldownSeconds + " detik." + (failed > 0 ? " Sebagian penerima sudah berpindah/tidak tersedia." : "");
        }
        /// <summary>
        /// Shows the card immediately, then fetches the speaker's like count. The count is applied
        /// only if the context is unchanged and this card is still the open one.
        /// </summary>
        private async void OpenSpeakerCard()
        {
            RefreshInteractionContext();
            var user = _voiceClient.ActiveSpeaker;
            if (user == null) return;
            _speakerCard?.Close();
            var card = new SpeakerCardWindow(user, user.Id == _voiceClient.MyUserId, () => SendLikeAsync(user), async () => await ShowUserProfileAsync(user)) { Owner = this };
            card.Resources.MergedDictionaries.Add(Resources);
            _speakerCard = card;
            // The field is cleared only if it still points at this card, so closing an older card
            // does not clear a newer one.
            card.Closed += (s, _) => { if (ReferenceEquals(_speakerCard, card)) _speakerCard = null; };
            card.Show();
            try
            {
                var context = CaptureInteraction();
                using (var api = new BackendApiClient())
                {
                    var profile = await api.GetProfileAsync(context.Token, user.Username, context.Cancellation);
                    if (StillCurrent(context) && ReferenceEquals(_speakerCard, card)) UpdateLikeCount(user.Username, profile.LikeCount);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception exception) { ShowRuntimeNotice("Jumlah like belum diperbarui: " + exception.Message); }
        }
        /// <summary>
        /// Only another user who is currently talking inside the room and still present with the
        /// same id and username can be liked.
        /// </summary>
        private async Task<string> SendLikeAsync(UserModel target)
        {
            var context = CaptureInteraction();
            var live = _voiceClient.Users.FirstOrDefault(user => user.Id == target.Id && string.Equals(user.Username, target.Username, StringComparison.OrdinalIgnoreCase));
            if (live == null || live.Id == context.Myself || live.IsOutsideAudioRoom || !live.IsTalking) throw new InvalidOperationException("Like hanya untuk pembicara lain yang sedang TX di CH ini.");
            var result = await RequestStageAsync(context, "likes/authorize", new StageRequest { ServerId = context.Server, ChannelId = context.Channel, SenderId = context.Myself, TargetSessionId = target.Id, TargetUsername = target.Username, RequestId = Guid.NewGuid().ToString() });
            // The backend's stored count is applied locally. Direct delivery to the target may
            // fail without undoing the like.
            if (result.TargetSessionId != target.Id) throw new InvalidOperationException("Target like tidak sesuai.");
            UpdateLikeCount(target.Username, result.LikeCount);
            var wire = StageProtocol.Encode(result.Receipt, true);
            bool delivered = _voiceClient.SendStageControl(target.Id, target.Username, wire);
            // Action 21 is used for like effects here and for incoming likes in
            // VoiceStageControlReceived.
            QueueStageEffect(21, "Like untuk " + target.DisplayName, true);
            return "Like tersimpan. Total " + result.LikeCount + "." + (delivered ? "" : " Penerima sudah berpindah; notifikasi langsung tidak terkirim.");
        }
        /// <summary>
        /// Never lowers a count: it takes the maximum of the given value and any live entry's
        /// count, then writes it to the live users, the active speaker and the cached profile. For
        /// example a given 5 against a live 7 stays 7.
        /// </summary>
        private void UpdateLikeCount(string username,int count)
        {
            count = Math.Max(count,_voiceClient.Users.Where(user=>string.Equals(user.Username,username,StringComparison.OrdinalIgnoreCase)).Select(user=>user.LikeCount).DefaultIfEmpty(0).Max());
            foreach(var user in _voiceClient.Users.Where(user=>string.Equals(user.Username,username,StringComparison.OrdinalIgnoreCase))) user.LikeCount=count;
            if(_voiceClient.ActiveSpeaker!=null&&string.Equals(_voiceClient.ActiveSpeaker.Username,username,StringComparison.OrdinalIgnoreCase)) _voiceClient.ActiveSpeaker.LikeCount=count;
            AccountProfile profile; if(_profileCache.TryGetValue(username,out profile)) profile.LikeCount=count;
            _voiceClient.ApplyUserMetadata(_voiceClient.Users.ToArray());
        }
        private readonly Dictionary<string, DateTime> _seenReceipts = new Dictionary<string, DateTime>();
        /// <summary>
        /// Returns false for a receipt already seen, or when 256 unexpired receipts are held, so
        /// new ones are refused rather than evicted. Expired entries are purged first; each entry
        /// lives 90 seconds.
        /// </summary>
        private bool RememberReceipt(string receipt)
        {
            if (_seenReceipts.ContainsKey(receipt)) return false;
            foreach (var expired in _seenReceipts.Where(item => item.Value < DateTime.UtcNow).Select(item => item.Key).ToArray()) _seenReceipts.Remove(expired);
            if (_seenReceipts.Count >= 256) return false;
            _seenReceipts[receipt] = DateTime.UtcNow.AddSeconds(90);
            return true;
        }
        /// <summary>
        /// Verifies an incoming receipt with the backend before playing anything. Messages from
        /// another channel, repeated receipts and messages beyond three pending verifications are
        /// dropped.
        /// </summary>
        private async void VoiceStageControlReceived(object sender, StageControlMessage message)
        {
            if (_desktopClosed || _pendingVerifications >= 3) return;
            InteractionContext context;
            try { context = CaptureInteraction(); } catch (InvalidOperationException) { return; }
            if (message.ChannelId != context.Channel || !RememberReceipt(message.Receipt)) return;
            _pendingVerifications++;
            try
            {
                var ev = await RequestStageAsync(context, message.IsLike ? "likes/verify" : "reactions/verify", new StageRequest { ServerId = context.Server, ChannelId = context.Channel, SenderId = message.SenderId, Username = message.Username, TargetSessionId = message.IsLike ? context.Myself : 0, Receipt = message.Receipt });
                if (message.IsLike)
                {
                    // A like is shown only if the backend confirms that it targets this user.
                    if (ev.TargetSessionId != context.Myself) return;
                    var me = _voiceClient.Users.FirstOrDefault(user => user.Id == context.Myself);
                    if (me != null) UpdateLikeCount(me.Username, ev.LikeCount);
                    QueueStageEffect(21, ev.SenderName + " mengirim like", true);
                }
                else if (StageProtocol.ValidAction(ev.Action) && string.Equals(ev.Username,message.Username,StringComparison.OrdinalIgnoreCase)) QueueStageEffect(ev.Action, string.IsNullOrWhiteSpace(message.DisplayName) ? message.Username : message.DisplayName, false);
            }
            catch (OperationCanceledException) { }
            catch (Exception)
            {
                if (StillCurrent(context) && DateTime.UtcNow - _lastReceiptFailureNotice > TimeSpan.FromSeconds(15))
                {
                    _lastReceiptFailureNotice = DateTime.UtcNow;
                    ShowRuntimeNotice("Reaksi/like masuk belum dapat diverifikasi. Periksa koneksi backend.");
                }
            }
            finally { _pendingVerifications--; }
        }
        /// <summary>
        /// Effects are dropped while minimized or when six are already waiting.
        /// </summary>
        private void QueueStageEffect(int action, string sender, bool like)
        {
            if (_desktopClosed || WindowState == WindowState.Minimized || _effectQueue.Count >= 6) return;
            _effectQueue.Enqueue(Tuple.Create(action, sender, like));
            if (!_effectPlaying) PlayNextStageEffect();
        }
        private void StopStageEffects()
        {
            // Passing null to BeginAnimation removes the running animations before the elements
            // are discarded.
            foreach (FrameworkElement child in StageEffectsCanvas.Children) { child.BeginAnimation(UIElement.OpacityProperty,null); var move = child.RenderTransform as TranslateTransform; if (move != null) move.BeginAnimation(TranslateTransform.YProperty, null); }
            StageEffectsCanvas.Children.Clear();
        }
        /// <summary>
        /// Plays one queued effect. Only the first particle's fade completion starts the next
        /// effect, and only if the generation is unchanged.
        /// </summary>
        private void PlayNextStageEffect()
        {
            // Minimizing discards the whole queue instead of playing it later.
            if (WindowState == WindowState.Minimized) { _effectQueue.Clear(); _effectPlaying = false; StopStageEffects(); return; }
            if (_effectQueue.Count == 0 || _desktopClosed) { _effectPlaying = false; return; }
            _effectPlaying = true; var item = _effectQueue.Dequeue(); StopStageEffects(); var generation = _effectGeneration;
            int action = item.Item1; bool vip = StageProtocol.IsVip(action), like = item.Item3;
            double width = StageEffectsCanvas.ActualWidth, height = StageEffectsCanvas.ActualHeight;
            // VIP effects use 16 particles over 3.2 s, likes use 9 and normal reactions 5, both
            // over 2.4 s.
            int particles = vip ? 16 : like ? 9 : 5;
            double duration = vip ? 3.2 : 2.4;
            for (int i = 0; i < particles; i++)
            {
                var move = new TranslateTransform();
                var icon = new TextBlock { Text = StageActions.Icons[action], FontFamily = new FontFamily("Segoe UI Emoji"), FontSize = i == 0 ? 42 : 20 + i % 4 * 4, Foreground = like ? Brushes.HotPink : Brushes.Gold, RenderTransform = move, Opacity = 0 };
                // Horizontal spread is (i*37 % 77)/100 + 0.13 of the width, minus 20, at least 8.
                // For i=1 that gives 0.50; for i=2, 0.87; for i=3, 0.47.
                Canvas.SetLeft(icon, Math.Max(8, (width * (.13 + i * 37 % 77 / 100D)) - 20));
                Canvas.SetTop(icon, Math.Max(20, height - 55));
                StageEffectsCanvas.Children.Add(icon);
                // Rise height cycles through 50%, 63% and 76% of the canvas. Particles start 40 ms
                // apart and ease out.
                var drift = new DoubleAnimation(0, -(height * (.50 + i % 3 * .13)), TimeSpan.FromSeconds(duration))
                {
                    BeginTime = TimeSpan.FromMilliseconds(i * 40),
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                };
                move.BeginAnimation(TranslateTransform.YProperty, drift);
                // Fades in over 0.2 s, holds until 0.5 s before the drift ends and fades out by
                // 0.7 s after it, so the fade outlasts the movement.
                var fade = new DoubleAnimationUsingKeyFrames();
                fade.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
                fade.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(.2))));
                fade.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(duration - .5))));
                fade.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(duration + .7))));
                if (i == 0) fade.Completed += (s, _) => { if (generation == _effectGeneration) { StopStageEffects(); PlayNextStageEffect(); } };
                icon.BeginAnimation(UIElement.OpacityProperty, fade);
            }
            // The caption shows the sender with a heart for likes, or with the action name for
            // reactions, trimmed to the canvas width.
            var label = new TextBlock { Text = item.Item2 + (like ? " ♥" : " · " + StageActions.Names[action]), Foreground = Brushes.White, Background = new SolidColorBrush(Color.FromArgb(210,11,20,24)), Padding = new Thickness(8,3,8,3), FontSize = 12, MaxWidth = Math.Max(40, width - 32), TextTrimming = TextTrimming.CharacterEllipsis };
            Canvas.SetLeft(label, 16); Canvas.SetTop(label, Math.Max(8, height - 54)); StageEffectsCanvas.Children.Add(label);
        }
        /// <summary>
        /// Layout is computed once the window has a size, then the saved session is checked and the
        /// server list filled.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            UpdateCompactLayout();
            await RefreshSavedSessionAsync();
        }
        private async void VoiceClient_StateChanged(object sender, EventArgs e)
        {
            // The voice client may raise the event from another thread, so the handler re-posts
            // itself to the dispatcher.
            if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(new Action<object, EventArgs>(VoiceClient_StateChanged), sender, e); return; }
            RefreshConnectionUi();
            RefreshInteractionContext();
            RefreshChannelUi();
            RefreshExpandedChannels(false);
            RefreshActiveSpeakerUi();
            RefreshTransmitUi();
            RefreshAudioLevel(this, EventArgs.Empty);
            if (!string.IsNullOrEmpty(_voiceClient.LastError)) ShowRuntimeNotice(_voiceClient.LastError);
            // Presentation and roster are refreshed concurrently after the synchronous UI updates.
            await Task.WhenAll(RefreshActualChannelPresentationAsync(), RefreshActiveRosterIfNeededAsync());
        }
        /// <summary>
        /// Absolute http and https URLs pass through, and any other string containing ':' returns
        /// null. Relative paths are resolved against a fixed base after trimming leading slashes,
        /// so "/media/a.png" becomes that base plus "media/a.png".
        /// </summary>
        private static string NormalizeBackendMediaUrl(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            if (Uri.TryCreate(value, UriKind.Absolute, out var absolute) && (absolute.Scheme == Uri.UriSchemeHttps || absolute.Scheme == Uri.UriSchemeHttp)) return absolute.AbsoluteUri;
            if (value.Contains(":")) return null;
            return new Uri(new Uri("https://portal.example/"), value.TrimStart('/')).AbsoluteUri;
        }
        private static string ToRoleLabel(string group)
        {
            // Normalizes case, spaces and hyphens. For example "Channel-Moderator" becomes
            // "channel_moderator" and maps to "MODERATOR CH". Unknown groups return an empty
            // string.
            var key = (group ?? string.Empty).Trim().ToLowerInvariant().Replace("-", "_").Replace(" ", "_");
            if (key == "host") return "HOST";
            if (key == "moderator" || key == "moderator_ch" || key == "channel_moderator") return "MODERATOR CH";
            if (key == "operator_tetap" || key == "permanent_operator") return "OPERATOR TETAP";
            if (key == "operator_global" || key == "operator") return "OPERATOR GLOBAL";
            if (key == "admin") return "ADMIN";
            if (key == "vip") return "VIP";
            return string.Empty;
        }
        /// <summary>
        /// Validates the saved token, refreshes the profile and loads the server list. Only a 401
        /// discards the session.
        /// </summary>
        private async Task RefreshSavedSessionAsync()
        {
            _sessionRefreshPending = false;
            if (_authSession == null || string.IsNullOrWhiteSpace(_authSession.Token)) return;
            var token = _authSession.Token;
            try
            {
                AccountText.Text = "MEMERIKSA AKUN...";
                using (var api = new BackendApiClient())
                {
                    var profile = await api.GetMeAsync(token, CancellationToken.None);
                    var servers = await api.GetServersAsync(token, CancellationToken.None);
                    // The result is ignored if a logout or a new login replaced the session during
                    // the requests.
                    if (_authSession == null || _authSession.Token != token) return;
                    _authSession.User = profile;
                    // Guest status only ever turns on here: an existing guest stays a guest, and a
                    // "guest" profile role makes one.
                    _authSession.IsGuest = _authSession.IsGuest || string.Equals(profile.Role, "guest", StringComparison.OrdinalIgnoreCase);
                    new SessionStore().Save(_authSession);
                    _servers.Clear();
                    // Guests see only servers that allow guests.
                    foreach (var server in servers) if (!_authSession.IsGuest || server.AllowGuest != 0) _servers.Add(server);
                    if (_servers.Count > 0)
                    {
                        var savedId = _serverPreferenceStore.LoadSelectedServerId();
                        ServerSummary saved = null;
                        if (savedId.HasValue) saved = _servers.FirstOrDefault(server => server.Id == savedId.Value);
                        // Restores the saved server when it is still listed, otherwise picks the
                        // first. Setting SelectedItem raises SelectionChanged, which loads that
                        // server's channels.
                        ServerComboBox.SelectedItem = saved ?? _servers[0];
                    }
                }
            }
            catch (BackendApiException exception)
            {
                // Only a 401 drops the saved session. Other failures, network errors and timeouts
                // keep it; the error is shown and DesktopTick checks again.
                if (exception.StatusCode == HttpStatusCode.Unauthorized) { new SessionStore().Clear(); _authSession = null; }
                else { _sessionRefreshPending = true; ShowRuntimeNotice(exception.Message); }
            }
            catch (HttpRequestException) { _sessionRefreshPending = true; ShowRuntimeNotice("Backend Cyvitec tidak dapat dijangkau."); }
            catch (TaskCanceledException) { _sessionRefreshPending = true; ShowRuntimeNotice("Waktu pemeriksaan akun habis."); }
            finally { RefreshAccountUi(); }
        }
        /// <summary>
        /// Guests are offered logout, members get the account dialog, and with no session the login
        /// dialog is shown.
        /// </summary>
        private async void AccountButton_Click(object sender, RoutedEventArgs e)
        {
            if (_authSession != null && _authSession.User != null)
            {
                if (_authSession.IsGuest)
                {
                    if (MessageBox.Show("Keluar dari mode tamu " + _authSession.User.DisplayName + "?", "Cyvitec", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes) ClearCurrentSession();
                    return;
                }
                var account = new AccountProfileWindow(_authSession.User) { Owner = this };
                account.ShowDialog();
                if (account.LogoutRequested) ClearCurrentSession();
                else if (account.EditRequested)
                {
                    var me = _authSession.User;
                    // Editing one's profile reuses the user profile dialog with a model built from
                    // the session's user.
                    await ShowUserProfileAsync(new UserModel { PublicId = me.PublicId, Username = me.Username, DisplayName = me.DisplayName, AvatarUrl = NormalizeBackendMediaUrl(me.AvatarUrl), Address = me.AddressDisplay, Status = me.StatusMessage, Role = ToRoleLabel(me.Role), VipActive = me.VipActive, VipExpiresAt = me.VipExpiresAt });
                }
                return;
            }
            var login = new LoginWindow { Owner = this };
            if (login.ShowDialog() == true)
            {
                _authSession = login.Session;
                RefreshAccountUi();
                await RefreshSavedSessionAsync();
            }
        }
        /// <summary>
        /// Updates account controls and closes the expanded channel view if the user is no longer
        /// an admin.
        /// </summary>
        private void RefreshAccountUi()
        {
            RefreshInteractionContext();
            var isAdmin = ProfileAccess.IsAdmin(_authSession);
            ChannelExpandButton.Visibility = isAdmin ? Visibility.Visible : Visibility.Collapsed;
            if (!isAdmin && _channelListExpanded)
            {
                _channelListExpanded = false;
                _expandedChannelWidth = _channelWidthBeforeExpand;
                ChannelExpandButton.Content = "LUASKAN";
                foreach (var channel in _voiceClient.Channels) { channel.SetExpanded(false); channel.ExpandedUsers.Clear(); }
                UpdateCompactLayout();
            }
            var token = _authSession?.Token;
            // A different token resets the inbox display and unread baseline, so counts from the
            // previous account are not shown.
            if (_inboxToken != token) { _previousUnread = 0; _inboxToken = token; MessageButton.Content = "PESAN"; PmNoticeButton.Visibility = Visibility.Collapsed; }
            var signedIn = _authSession != null && _authSession.User != null;
            var guest = signedIn && _authSession.IsGuest;
            AccountText.Text = !signedIn ? "BELUM MASUK" : guest ? "TAMU: " + _authSession.User.DisplayName : _authSession.User.DisplayName;
            AccountText.Foreground = signedIn ? new SolidColorBrush(Color.FromRgb(85, 243, 255)) : new SolidColorBrush(Color.FromRgb(145, 166, 172));
            AccountButton.Content = !signedIn ? "MASUK" : guest ? "KELUAR" : "AKUN";
            var memberVisibility = guest ? Visibility.Collapsed : Visibility.Visible;
            MessageButton.Visibility = memberVisibility;
            // Guests cannot open the speaker card, and the guest flag is stored in UserList.Tag.
            ActiveSpeakerAvatarHost.IsHitTestVisible = signedIn && !guest;
            UserProfileHint.Visibility = memberVisibility;
            ActiveStatusText.Visibility = memberVisibility;
            UserList.Tag = guest;
        }
        /// <summary>
        /// Clears the saved session, then cancels roster and channel loads by bumping their
        /// generations, disconnects, clears channel metadata, servers and artwork, and refreshes
        /// the UI.
        /// </summary>
        private void ClearCurrentSession()
        {
            new SessionStore().Clear();
            _authSession = null;
            _messagesWindow?.Close();
            _rosterGeneration++;
            _channelListGeneration++;
            _rosterCancellation?.Cancel();
            _channelListCancellation?.Cancel();
            _voiceClient.Disconnect();
            _voiceClient.ApplyChannelMetadata(null);
            _connectConfig = null;
            _servers.Clear();
            ClearChannelBackground(true);
            RefreshAccountUi();
            RefreshConnectionUi();
        }
        /// <summary>
        /// Disconnects when not disconnected. Otherwise it fetches the connect config, probes the
        /// TCP port for up to five seconds and connects only if the probe succeeds.
        /// </summary>
        private async void ConnectButton_Click(object sender, RoutedEventArgs e)
        {
            // Repeated clicks while a connection is being prepared are ignored.
            if (_isPreparingConnection) return;
            if (_voiceClient.ConnectionState != VoiceConnectionState.Disconnected) { _voiceClient.Disconnect(); _connectConfig = null; RefreshConnectionUi(); return; }
            if (_authSession == null || string.IsNullOrWhiteSpace(_authSession.Token)) { MessageBox.Show("Silakan masuk dengan akun, Google, atau sebagai tamu terlebih dahulu.", "Cyvitec", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            var selectedServer = ServerComboBox.SelectedItem as ServerSummary;
            if (selectedServer == null) { MessageBox.Show("Pilih server Cyvitec terlebih dahulu.", "Cyvitec", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            _isPreparingConnection = true;
            ServerComboBox.IsEnabled = false;
            _connectConfig = null;
            ConnectButton.IsEnabled = false;
            ConnectButton.Content = "MENYIAPKAN...";
            ConnectionText.Text = "MEMERIKSA SERVER";
            ConnectionText.Foreground = new SolidColorBrush(Color.FromRgb(255, 212, 92));
            try
            {
                using (var api = new BackendApiClient())
                    _connectConfig = await api.GetServerConnectConfigAsync(_authSession.Token, selectedServer.Id, CancellationToken.None);
                ConnectionText.Text = "MENGUJI PORT";
                var probe = await NetworkProbeService.ProbeTcpAsync(_connectConfig.Host, _connectConfig.TcpPort, TimeSpan.FromSeconds(5), CancellationToken.None);
                if (probe.Reachable)
                {
                    ConnectionText.Text = "SERVER TERJANGKAU";
                    ConnectionText.Foreground = new SolidColorBrush(Color.FromRgb(0, 255, 114));
                    ConnectionDot.Fill = new SolidColorBrush(Color.FromRgb(0, 255, 114));
                    PingText.Text = Math.Max(1L, probe.LatencyMilliseconds) + " ms";
                    PingText.Foreground = new SolidColorBrush(Color.FromRgb(0, 255, 114));
                    // The last channel for this server and username is loaded, so
                    // RefreshChannelIndicatorsAndHistory can rejoin it within 12 seconds.
                    _restoreChannel = LastChannelStore.Load(selectedServer.Id, _connectConfig.Username);
                    _restoreUntil = DateTime.UtcNow.AddSeconds(12);
                    _lastSavedChannel = null;
                    _voiceClient.Configure(_connectConfig);
                    _voiceClient.Connect();
                    ConnectionText.Text = "MENGHUBUNGKAN TEAMTALK";
                    ConnectionText.Foreground = new SolidColorBrush(Color.FromRgb(255, 212, 92));
                    // The finally block still runs after this return and re-enables the button.
                    return;
                }
                ConnectionText.Text = "PORT TIDAK TERJANGKAU";
                ConnectionText.Foreground = new SolidColorBrush(Color.FromRgb(255, 104, 104));
                ConnectionDot.Fill = new SolidColorBrush(Color.FromRgb(255, 104, 104));
                PingText.Text = "GAGAL";
                PingText.Foreground = new SolidColorBrush(Color.FromRgb(255, 104, 104));
                MessageBox.Show("Konfigurasi server berhasil diterima, tetapi port TeamTalk belum dapat dijangkau dari komputer ini.", "Uji server gagal", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (BackendApiException exception)
            {
                // A 401 logs the user out and empties the server list before the error is shown.
                if (exception.StatusCode == HttpStatusCode.Unauthorized) { new SessionStore().Clear(); _authSession = null; _servers.Clear(); RefreshAccountUi(); }
                MessageBox.Show(exception.Message, "Koneksi server gagal", MessageBoxButton.OK, MessageBoxImage.Warning);
                RefreshConnectionUi();
            }
            catch (HttpRequestException)
            {
                MessageBox.Show("Backend Cyvitec tidak dapat dijangkau.", "Koneksi server gagal", MessageBoxButton.OK, MessageBoxImage.Warning);
                RefreshConnectionUi();
            }
            catch (TaskCanceledException)
            {
                MessageBox.Show("Waktu pemeriksaan server habis. Silakan coba lagi.", "Koneksi server gagal", MessageBoxButton.OK, MessageBoxImage.Warning);
                RefreshConnectionUi();
            }
            finally
            {
                _isPreparingConnection = false;
                ConnectButton.IsEnabled = true;
                RefreshConnectionUi();
            }
        }
        /// <summary>
        /// Changing server drops the connect config and ping, saves the choice, and loads the
        /// channel list for the new server.
        /// </summary>
        private async void ServerComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var server = ServerComboBox.SelectedItem as ServerSummary;
            _connectConfig = null;
            PingText.Text = "--";
            PingText.Foreground = new SolidColorBrush(Color.FromRgb(0, 255, 114));
            RefreshConnectionUi();
            if (server == null) { ServerComboBox.ToolTip = "Server Cyvitec dari backend"; return; }
            _serverPreferenceStore.SaveSelectedServerId(server.Id);
            ServerComboBox.ToolTip = server.Name + (server.AllowGuest != 0 ? " • Tamu diizinkan" : " • Akun anggota wajib");
            await RefreshPreviewChannelsAsync(server);
            // In preview mode the mock client has no real active channel for artwork, so the
            // background fetch is skipped.
            if (!_isVoicePreviewMode) await RefreshChannelBackgroundAsync();
        }
        private void ChannelList_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Right-click selects the channel under the cursor before the context menu opens.
            var item = ItemsControl.ContainerFromElement(ChannelList, e.OriginalSource as DependencyObject) as ListBoxItem;
            if (item != null) ChannelList.SelectedItem = item.DataContext;
        }
        private async void ChannelContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            var channel = ChannelList.SelectedItem as ChannelModel;
            var active = _voiceClient?.ActiveChannel;
            // Join is offered only for a channel other than the active one.
            JoinChannelMenuItem.Visibility = channel != null && (active == null || active.Id != channel.Id) ? Visibility.Visible : Visibility.Collapsed;
            await LoadChannelManagementMenuAsync((ContextMenu)sender, channel);
        }
        private async void ChannelProfileMenuItem_Click(object sender, RoutedEventArgs e)
        {
            await OpenChannelProfileAsync(ChannelList.SelectedItem as ChannelModel);
        }
        /// <summary>
        /// Loads the channel roster and shows the profile dialog, unless the session or server
        /// changed during the request.
        /// </summary>
        private async Task OpenChannelProfileAsync(ChannelModel channel)
        {
            var server = ServerComboBox.SelectedItem as ServerSummary;
            if (_desktopClosed || channel == null || server == null || _authSession == null || string.IsNullOrWhiteSpace(_authSession.Token)) return;
            var token = _authSession.Token;
            ChannelRosterResponse roster;
            try
            {
                using (var api = new BackendApiClient())
                    roster = await api.GetChannelRosterAsync(token, server.Id, channel, _desktopCancellation.Token);
            }
            catch (BackendApiException exception) { MessageBox.Show(exception.Message, "Profil Channel", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            catch (HttpRequestException) { MessageBox.Show("Backend Cyvitec tidak dapat dijangkau.", "Profil Channel", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            catch (OperationCanceledException)
            {
                // A timeout or cancellation is reported only while the window is still open.
                if (!_desktopClosed) ShowRuntimeNotice("Permintaan profil CH melewati batas waktu. Silakan coba lagi.");
                return;
            }
            var current = ServerComboBox.SelectedItem as ServerSummary;
            if (_desktopClosed || _authSession == null || token != _authSession.Token || current == null || current.Id != server.Id) return;
            new ChannelProfileWindow(channel, roster) { Owner = this }.ShowDialog();
        }
        private async void JoinChannelMenuItem_Click(object sender, RoutedEventArgs e)
        {
            await JoinSelectedChannelAsync(ChannelList.SelectedItem as ChannelModel);
        }
        private async void ChannelList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A left double click selects the channel and joins it.
            if (e.ChangedButton != MouseButton.Left) return;
            var item = ItemsControl.ContainerFromElement(ChannelList, e.OriginalSource as DependencyObject) as ListBoxItem;
            if (item == null) return;
            e.Handled = true;
            ChannelList.SelectedItem = item.DataContext;
            await JoinSelectedChannelAsync(item.DataContext as ChannelModel);
        }
        private void MainContentGrid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateCompactLayout();
        }
        /// <summary>
        /// The guard keeps changes made here from re-entering this method through SizeChanged.
        /// </summary>
        private void UpdateCompactLayout()
        {
            if (_updatingCompactLayout || ChannelSidebar == null || MainContentGrid.ActualWidth <= 0) return;
            _updatingCompactLayout = true;
            try
            {
                // The sidebar may take at most 520 pixels and must leave 330 for the rest. A
                // 900-pixel grid allows 520, while a 600-pixel one allows 270.
                var maxWidth = Math.Max(0, Math.Min(520, MainContentGrid.ActualWidth - 10 - 320));
                var width = _channelPanelCollapsed ? 0 : Math.Min(_expandedChannelWidth, maxWidth);
                ChannelListColumn.MaxWidth = maxWidth;
                ChannelListColumn.Width = new GridLength(width);
                ChannelSidebar.Visibility = width > 0 ? Visibility.Visible : Visibility.Collapsed;
                // Below 190 pixels the sidebar buttons move to the compact action row.
                var narrowSidebar = width < 190;
                CompactChannelActions.Visibility = narrowSidebar ? Visibility.Visible : Visibility.Collapsed;
                ChannelSidebarActions.Visibility = narrowSidebar ? Visibility.Collapsed : Visibility.Visible;
                ChannelActionsRow.Height = new GridLength(narrowSidebar ? 0 : 58);
                ChannelPanelToggle.ToolTip = width > 0 ? "Sembunyikan daftar CH" : "Tampilkan daftar CH";
                ChannelPanelToggle.Foreground = width > 0 ? (Brush)Resources["CyanBrush"] : Brushes.White;
                // Under 780 pixels the header connection panel moves to its own row and the footer
                // shrinks. The account summary hides below 980.
                var compact = ActualWidth < 780;
                HeaderConnectionRow.Height = new GridLength(compact ? 32 : 0);
                Grid.SetRow(HeaderConnectionPanel, compact ? 1 : 0);
                Grid.SetColumn(HeaderConnectionPanel, compact ? 0 : 1);
                Grid.SetColumnSpan(HeaderConnectionPanel, compact ? 3 : 1);
                HeaderConnectionPanel.Margin = compact ? new Thickness(0, 0, 0, 4) : new Thickness(14, 0, 14, 0);
                HeaderConnectionPanel.HorizontalAlignment = compact ? HorizontalAlignment.Left : HorizontalAlignment.Stretch;
                HeaderAccountSummary.Visibility = ActualWidth < 980 ? Visibility.Collapsed : Visibility.Visible;
                FooterRow.Height = new GridLength(compact ? 72 : 92);
                AudioControlColumn.Width = StickyControlColumn.Width = new GridLength(compact ? 86 : 120);
                FooterLeftGap.Width = FooterRightGap.Width = new GridLength(compact ? 6 : 12);
                AudioControlButton.Content = compact ? "SUARA" : "KONTROL SUARA";
                AudioControlButton.Padding = StickyPttButton.Padding = new Thickness(compact ? 6 : 14, 6, compact ? 6 : 14, 6);
                PttButton.Padding = new Thickness(compact ? 8 : 14, 6, compact ? 8 : 14, 6);
                PttButton.FontSize = compact ? 16 : 22;
            }
            finally { _updatingCompactLayout = false; }
        }
        private void ChannelPanelToggle_Click(object sender, RoutedEventArgs e)
        {
            _channelPanelCollapsed = !_channelPanelCollapsed;
            UpdateCompactLayout();
        }
        /// <summary>
        /// Admin-only. Expanding saves the current width, widens to 380 and uncollapses the panel;
        /// collapsing restores the saved width.
        /// </summary>
        private void ChannelExpandButton_Click(object sender, RoutedEventArgs e)
        {
            if (!ProfileAccess.IsAdmin(_authSession)) return;
            _channelListExpanded = !_channelListExpanded;
            if (_channelListExpanded)
            {
                _channelWidthBeforeExpand = _expandedChannelWidth;
                _expandedChannelWidth = 380;
                _channelPanelCollapsed = false;
            }
            else _expandedChannelWidth = _channelWidthBeforeExpand;
            ChannelExpandButton.Content = _channelListExpanded ? "CIUTKAN" : "LUASKAN";
            UpdateCompactLayout();
            RefreshExpandedChannels(true);
        }
        /// <summary>
        /// Without expanded mode, a forced call clears the per-channel user lists and an unforced
        /// call does nothing. In expanded mode, unforced calls run at most every 500 ms.
        /// </summary>
        private void RefreshExpandedChannels(bool force)
        {
            if (!_channelListExpanded || !ProfileAccess.IsAdmin(_authSession))
            {
                if (!force) return;
                foreach (var channel in _voiceClient.Channels) { channel.SetExpanded(false); channel.ExpandedUsers.Clear(); }
                return;
            }
            if (!force && DateTime.UtcNow - _lastExpandedChannelRefresh < TimeSpan.FromMilliseconds(500)) return;
            _lastExpandedChannelRefresh = DateTime.UtcNow;
            var teamTalk = _voiceClient as TeamTalkVoiceClient;
            foreach (var channel in _voiceClient.Channels)
            {
                channel.SetExpanded(true);
                // TeamTalkVoiceClient supplies names for every channel. Any other client lists
                // only the active channel's users.
                var names = teamTalk == null ? channel.IsActive ? _voiceClient.Users.Select(user => user.DisplayName).ToArray() : new string[0] : teamTalk.GetChannelUserNames(channel.Id);
                // Lists are rewritten only when their content differs, so bound item controls are
                // not rebuilt on every call.
                if (!channel.ExpandedUsers.SequenceEqual(names))
                {
                    channel.ExpandedUsers.Clear();
                    foreach (var name in names) channel.ExpandedUsers.Add(name);
                }
            }
        }
        private void ChannelSplitter_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            if (e.Canceled) return;
            var width = ChannelListColumn.Width.IsAbsolute ? ChannelListColumn.Width.Value : ChannelListColumn.ActualWidth;
            // Dragging below 8 pixels collapses the panel while keeping the last usable width for
            // reopening.
            _channelPanelCollapsed = width < 8;
            if (!_channelPanelCollapsed) _expandedChannelWidth = width;
            UpdateCompactLayout();
        }
        /// <summary>
        /// Double-clicking the splitter reopens the panel at the default 250 pixels.
        /// </summary>
        private void ChannelSplitter_PreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left) return;
            e.Handled = true;
            _channelPanelCollapsed = false;
            _expandedChannelWidth = 250;
            UpdateCompactLayout();
        }
        /// <summary>
        /// Below 540 pixels the stage uses smaller logo, avatar and heading sizes.
        /// </summary>
        private void MainArea_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (StageCenterPanel == null || e.NewSize.Width <= 0) return;
            var narrow = e.NewSize.Width < 540;
            StageCenterPanel.Margin = narrow ? new Thickness(44, 24, 44, 0) : new Thickness(0);
            StageVisualHost.Height = narrow ? 106 : 128;
            ChannelLogoImage.Width = narrow ? 96 : 124;
            ChannelLogoImage.Height = narrow ? 88 : 108;
            ActiveSpeakerAvatarHost.Width = ActiveSpeakerAvatarHost.Height = narrow ? 76 : 88;
            ActiveSpeakerText.FontSize = narrow ? 16 : 20;
            StageChannelHeading.MaxWidth = narrow ? Math.Max(80, e.NewSize.Width - 180) : 260;
            UserProfileHint.MaxWidth = Math.Max(60, e.NewSize.Width - 220);
        }
        /// <summary>
        /// A manual join clears the pending restore, so the remembered channel does not override
        /// the user's choice.
        /// </summary>
        private async Task JoinSelectedChannelAsync(ChannelModel channel)
        {
            // Joining the channel that is already active does nothing.
            if (channel == null || _voiceClient == null || _voiceClient.ActiveChannel != null && _voiceClient.ActiveChannel.Id == channel.Id) return;
            if (_isVoicePreviewMode || _voiceClient.ConnectionState != VoiceConnectionState.Connected) { ShowRuntimeNotice("Hubungkan ke server terlebih dahulu untuk gabung CH."); return; }
            try
            {
                _restoreChannel = null;
                _voiceClient.JoinChannel(channel);
                RefreshChannelUi();
                await RefreshActualChannelPresentationAsync();
            }
            catch (Exception exception) { ShowRuntimeNotice("Gabung CH gagal: " + exception.Message); }
        }
        private async void ModerateChannelMenuItem_Click(object sender, RoutedEventArgs e)
        {
            await OpenChannelManagementAsync("moderation");
        }
        /// <summary>
        /// Cancels any earlier load and tags this one with a new generation. On a real client the
        /// backend channel data is merged into the client's channels; in preview mode the channel
        /// list is rebuilt from it.
        /// </summary>
        private async Task RefreshPreviewChannelsAsync(ServerSummary selectedServer)
        {
            if (selectedServer == null || _authSession == null || string.IsNullOrWhiteSpace(_authSession.Token)) return;
            var generation = ++_channelListGeneration;
            _channelListCancellation?.Cancel();
            _channelListCancellation = new CancellationTokenSource();
            var cancellationToken = _channelListCancellation.Token;
            var previousChannelId = _voiceClient.ActiveChannel == null ? 0 : _voiceClient.ActiveChannel.Id;
            ChannelListHint.Text = "Memuat CH nyata dari backend...";
            try
            {
                ChannelListResponse response;
                using (var api = new BackendApiClient())
                    response = await api.GetChannelsAsync(_authSession.Token, selectedServer.Id, cancellationToken);
                if (generation != _channelListGeneration || cancellationToken.IsCancellationRequested) return;
                var channels = new List<ChannelModel>();
                ChannelModel previous = null;
                if (_isVoicePreviewMode) _voiceClient.Channels.Clear();
                if (response.Channels != null)
                {
                    foreach (var item in response.Channels)
                    {
                        // Entries with no id or a non-positive id are skipped.
                        if (item == null || item.Id <= 0) continue;
                        // Falls back to FallbackCode, then to "CH" plus the id padded to three
                        // digits; id 7 becomes "CH007".
                        var code = string.IsNullOrWhiteSpace(item.Code) ? item.FallbackCode : item.Code;
                        var channel = new ChannelModel
                        {
                            Id = item.Id,
                            IsRoot = string.IsNullOrWhiteSpace(item.Name) || item.ChannelKey == "/" || string.Equals(item.Name, "ROOT CH", StringComparison.OrdinalIgnoreCase),
                            ServerName = selectedServer.Name,
                            Code = string.IsNullOrWhiteSpace(code) ? "CH" + item.Id.ToString("000") : code,
                            Name = string.IsNullOrWhiteSpace(item.Name) ? "ROOT CH" : item.Name,
                            LogoUrl = item.LogoUrl,
                            Topic = item.Topic,
                            ChannelKey = string.IsNullOrWhiteSpace(item.ChannelKey) ? item.Name : item.ChannelKey,
                            CanModerate = item.CanModerate || item.CanEditChannel || item.IsChannelModerator || item.IsPermanentOperator,
                            UserCount = Math.Max(0, item.UserCount)
                        };
                        channels.Add(channel);
                        if (_isVoicePreviewMode) _voiceClient.Channels.Add(channel);
                        // The previously active channel is found again by id so preview mode can
                        // keep it selected.
                        if (channel.Id == previousChannelId) previous = channel;
                    }
                }
                if (!_isVoicePreviewMode)
                {
                    _voiceClient.ApplyChannelMetadata(channels);
                    ChannelListHint.Text = "TERHUBUNG KE BACKEND";
                    return;
                }
                if (_voiceClient.Channels.Count == 0)
                {
                    ChannelList.SelectedItem = null;
                    ChannelListHint.Text = string.IsNullOrWhiteSpace(response.AgentError) ? "Belum ada CH yang tersedia" : "Daftar CH belum tersedia dari agent";
                    ClearChannelBackground(true);
                    return;
                }
                ChannelListHint.Text = "MODE PRATINJAU · DATA BACKEND";
                // Preview mode selects the previous channel when it still exists, otherwise the
                // first one.
                ChannelList.SelectedItem = previous ?? _voiceClient.Channels[0];
            }
            catch (OperationCanceledException) { }
            catch (BackendApiException) { if (generation == _channelListGeneration) ChannelListHint.Text = "Daftar CH gagal dimuat dari backend"; }
            catch (HttpRequestException) { if (generation == _channelListGeneration) ChannelListHint.Text = "Backend tidak dapat dijangkau"; }
        }
        /// <summary>
        /// Toggle mode flips transmission on each press. Hold mode starts it and captures the
        /// mouse, so the release is seen even outside the button.
        /// </summary>
        private void PttButton_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (_isVoicePreviewMode) { e.Handled = true; return; }
            if (_windowsSettings.PttMode == "Toggle")
            {
                if (_voiceClient.IsTransmitting) _voiceClient.StopTransmit();
                else _voiceClient.StartTransmit();
                RefreshTransmitUi();
                e.Handled = true;
                return;
            }
            _voiceClient.StartTransmit();
            // Capture is taken only when transmission actually started, for example not while TX
            // is blocked.
            if (_voiceClient.IsTransmitting) PttButton.CaptureMouse();
            RefreshTransmitUi();
        }
        private void PttButton_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_windowsSettings.PttMode != "Toggle") StopTransmit();
        }
        private void PttButton_MouseLeave(object sender, MouseEventArgs e)
        {
            // In hold mode, leaving the button stops transmission only if the left button is
            // already up.
            if (_windowsSettings.PttMode != "Toggle" && e.LeftButton == MouseButtonState.Released) StopTransmit();
        }
        private void StopTransmit()
        {
            _voiceClient.StopTransmit();
            if (PttButton.IsMouseCaptured) PttButton.ReleaseMouseCapture();
            RefreshTransmitUi();
        }
        private void AudioControlButton_Click(object sender, RoutedEventArgs e)
        {
            AudioControlPopup.IsOpen = !AudioControlPopup.IsOpen;
        }
        private void AudioControlOutside_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Closes the popup for clicks that land neither on its button nor inside its content.
            if (AudioControlPopup.IsOpen && !AudioControlButton.IsMouseOver && (AudioControlPopup.Child == null || !AudioControlPopup.Child.IsMouseOver)) AudioControlPopup.IsOpen = false;
        }
        /// <summary>
        /// The null checks cover ValueChanged events raised while InitializeComponent is still
        /// creating the named elements.
        /// </summary>
        private void RuntimeVolumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (SessionOutputVolumeText == null || SessionInputVolumeText == null || TxOutputVolumeText == null) return;
            SessionOutputVolumeText.Text = Math.Round(SessionOutputVolumeSlider.Value) + "%";
            SessionInputVolumeText.Text = Math.Round(SessionInputVolumeSlider.Value) + "%";
            TxOutputVolumeText.Text = Math.Round(TxOutputVolumeSlider.Value) + "%";
            ApplyRuntimeAudioLevels();
        }
        private void RuntimeMuteButton_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            var tag = button == null ? string.Empty : button.Tag as string;
            // The button's Tag selects which of the three mute flags to flip.
            if (tag == "output") _audio.OutputMuted = !_audio.OutputMuted;
            else if (tag == "input") _audio.InputMuted = !_audio.InputMuted;
            else if (tag == "tx_output") _audio.TxOutputMuted = !_audio.TxOutputMuted;
            RefreshRuntimeMuteButtons();
            ApplyRuntimeAudioLevels();
        }
        private void RefreshRuntimeMuteButtons()
        {
            if (SessionOutputMuteButton == null) return;
            SessionOutputMuteButton.Content = _audio.OutputMuted ? "🔇" : "🔊";
            SessionInputMuteButton.Content = _audio.InputMuted ? "🚫" : "🎙";
            TxOutputMuteButton.Content = _audio.TxOutputMuted ? "🔇" : "🔊";
            SessionOutputMuteButton.BorderBrush = _audio.OutputMuted ? new SolidColorBrush(Color.FromRgb(255, 104, 104)) : new SolidColorBrush(Color.FromRgb(59, 122, 131));
            SessionInputMuteButton.BorderBrush = _audio.InputMuted ? new SolidColorBrush(Color.FromRgb(255, 104, 104)) : new SolidColorBrush(Color.FromRgb(59, 122, 131));
            TxOutputMuteButton.BorderBrush = _audio.TxOutputMuted ? new SolidColorBrush(Color.FromRgb(255, 104, 104)) : new SolidColorBrush(Color.FromRgb(59, 122, 131));
        }
        /// <summary>
        /// Output volume depends on whether this user is transmitting, so it is re-applied whenever
        /// transmit state changes.
        /// </summary>
        private void ApplyRuntimeAudioLevels()
        {
            if (_voiceClient == null || SessionOutputVolumeSlider == null || SessionInputVolumeSlider == null || TxOutputVolumeSlider == null) return;
            _voiceClient.SetInputVolume(_audio.EffectiveInput);
            _voiceClient.SetOutputVolume(_audio.EffectiveOutput(_voiceClient.IsTransmitting));
        }
        /// <summary>
        /// Two-way bindings feed the sliders into _audio. Each property change copies the values to
        /// the settings, applies them and restarts a 650 ms save timer, so only the last value of a
        /// drag is written.
        /// </summary>
        private void InitializeLiveAudio()
        {
            _audio.Load(_windowsSettings);
            _audioSaveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(650) };
            _audioSaveTimer.Tick += (s, e) => { _audioSaveTimer.Stop(); SaveLiveSettings(); };
            BindAudioSlider(SessionInputVolumeSlider, "Input");
            BindAudioSlider(SessionOutputVolumeSlider, "Output");
            BindAudioSlider(TxOutputVolumeSlider, "TxOutput");
            _audio.PropertyChanged += (s, e) =>
            {
                _audio.CopyTo(_windowsSettings);
                RefreshRuntimeMuteButtons();
                ApplyRuntimeAudioLevels();
                _audioSaveTimer.Stop();
                _audioSaveTimer.Start();
            };
            RefreshRuntimeMuteButtons();
            // Closing saves at once, so a change still waiting on the debounce is not lost.
            Closed += (s, e) => { _audioSaveTimer.Stop(); SaveLiveSettings(); };
        }
        private void BindAudioSlider(Slider slider, string property)
        {
            slider.SetBinding(RangeBase.ValueProperty, new Binding(property) { Source = _audio, Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        }
        private void SaveLiveSettings()
        {
            _audio.CopyTo(_windowsSettings);
            try { new WindowsSettingsStore().Save(_windowsSettings); }
            catch (Exception exception) { ShowRuntimeNotice("Volume tetap diterapkan; penyimpanan gagal: " + exception.Message); }
        }
        private void StickyPttButton_Click(object sender, RoutedEventArgs e)
        {
            // Transmission is stopped before switching mode, so hold-mode capture or toggle-mode
            // TX does not carry over.
            StopTransmit();
            _pttHotkeyPressed = false;
            _windowsSettings.PttMode = _windowsSettings.PttMode == "Toggle" ? "Hold" : "Toggle";
            SaveLiveSettings();
            RefreshTransmitUi();
        }
        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            var settings = new SettingsWindow(_windowsSettings, _audio) { Owner = this };
            if (settings.ShowDialog() == true && settings.SavedSettings != null)
            {
                // The dialog's returned settings replace the current ones. The live volume state
                // is then copied into them so the sliders keep their values.
                _windowsSettings = settings.SavedSettings;
                try
                {
                    _voiceClient.ApplyAudioSettings(_windowsSettings);
                    _audio.CopyTo(_windowsSettings);
                    ApplyRuntimeAudioLevels();
                }
                catch (InvalidOperationException exception) { MessageBox.Show(exception.Message, "Perangkat Audio", MessageBoxButton.OK, MessageBoxImage.Warning); }
                RefreshTransmitUi();
                PttButton.ToolTip = "Mode: " + (_windowsSettings.PttMode == "Toggle" ? "Toggle" : "Tekan dan tahan") + " • Hotkey: " + _windowsSettings.PttHotkey;
            }
        }
        private void MainWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Typing in text boxes, password boxes and combo boxes never triggers PTT.
            if (_isVoicePreviewMode || e.OriginalSource is TextBoxBase || e.OriginalSource is PasswordBox || e.OriginalSource is ComboBox) return;
            if (!MatchesConfiguredHotkey(e)) return;
            e.Handled = true;
            // The key is still marked handled on repeats, but only the first press starts or
            // toggles transmission.
            if (e.IsRepeat || _pttHotkeyPressed) return;
            _pttHotkeyPressed = true;
            if (_windowsSettings.PttMode == "Toggle")
            {
                if (_voiceClient.IsTransmitting) _voiceClient.StopTransmit();
                else _voiceClient.StartTransmit();
            }
            else _voiceClient.StartTransmit();
            RefreshTransmitUi();
            e.Handled = true;
        }
        private void MainWindow_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            // Returns while the main key was not released and the configured modifiers are all
            // still held. Releasing the main key, or letting go of a modifier so that they no
            // longer match (for example Ctrl of "Ctrl+F9"), ends a held hotkey.
            if (!_pttHotkeyPressed || !MatchesConfiguredMainKey(e) && MatchesConfiguredModifiers()) return;
            _pttHotkeyPressed = false;
            if (_windowsSettings.PttMode != "Toggle") StopTransmit();
            e.Handled = true;
        }
        /// <summary>
        /// For "Ctrl+Shift+F9" the main key is "F9" and the modifiers must be exactly Ctrl and
        /// Shift. A hotkey made only of a modifier, such as "Ctrl", matches when that modifier key
        /// is pressed.
        /// </summary>
        private bool MatchesConfiguredHotkey(KeyEventArgs e)
        {
            if (_windowsSettings == null || string.IsNullOrWhiteSpace(_windowsSettings.PttHotkey)) return false;
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            var parts = _windowsSettings.PttHotkey.Split('+');
            var mainKey = parts[parts.Length - 1];
            if (IsPttModifierName(mainKey)) return IsPttModifierKey(key, mainKey) && MatchesConfiguredModifiers();
            // Space is compared by name; other keys use their Key enum name, compared
            // case-insensitively.
            var pressed = key == Key.Space ? "Space" : key.ToString();
            if (!string.Equals(mainKey, pressed, StringComparison.OrdinalIgnoreCase)) return false;
            return MatchesConfiguredModifiers();
        }
        private bool MatchesConfiguredModifiers()
        {
            var parts = _windowsSettings.PttHotkey.Split('+');
            var modifiers = ModifierKeys.None;
            foreach (var part in parts)
            {
                if (part == "Ctrl") modifiers |= ModifierKeys.Control;
                else if (part == "Alt") modifiers |= ModifierKeys.Alt;
                else if (part == "Shift") modifiers |= ModifierKeys.Shift;
                else if (part == "Win") modifiers |= ModifierKeys.Windows;
            }
            // Requires the exact modifier set, so extra held modifiers prevent a match.
            return Keyboard.Modifiers == modifiers;
        }
        private bool MatchesConfiguredMainKey(KeyEventArgs e)
        {
            var parts = _windowsSettings.PttHotkey.Split('+');
            var mainKey = parts[parts.Length - 1];
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            // For modifier-only hotkeys, releasing any of the listed modifier keys counts as
            // releasing the hotkey.
            if (IsPttModifierName(mainKey)) return IsPttModifierKey(key, mainKey) || parts.Length > 1 && parts.Any(part => IsPttModifierKey(key, part));
            var pressed = key == Key.Space ? "Space" : key.ToString();
            return string.Equals(mainKey, pressed, StringComparison.OrdinalIgnoreCase);
        }
        private static bool IsPttModifierName(string name)
        {
            return name == "Ctrl" || name == "Alt" || name == "Shift" || name == "Win";
        }
        private static bool IsPttModifierKey(Key key, string name)
        {
            return name == "Ctrl" && (key == Key.LeftCtrl || key == Key.RightCtrl)
                || name == "Alt" && (key == Key.LeftAlt || key == Key.RightAlt)
                || name == "Shift" && (key == Key.LeftShift || key == Key.RightShift)
                || name == "Win" && (key == Key.LWin || key == Key.RWin);
        }
        /// <summary>
        /// Server selection is locked while connected, connecting or preparing. Ping resets only
        /// when fully disconnected with no pending config.
        /// </summary>
        private void RefreshConnectionUi()
        {
            var connected = _voiceClient.ConnectionState == VoiceConnectionState.Connected;
            var connecting = _voiceClient.ConnectionState == VoiceConnectionState.Connecting;
            ServerComboBox.IsEnabled = !connected && !connecting && !_isPreparingConnection;
            ConnectionText.Text = connected ? "TERKONEKSI" : connecting ? "MENGHUBUNGKAN" : "TERPUTUS";
            ConnectionText.Foreground = connected ? new SolidColorBrush(Color.FromRgb(0, 255, 114)) : connecting ? new SolidColorBrush(Color.FromRgb(255, 212, 92)) : new SolidColorBrush(Color.FromRgb(170, 181, 184));
            ConnectionDot.Fill = connected ? new SolidColorBrush(Color.FromRgb(0, 255, 114)) : connecting ? new SolidColorBrush(Color.FromRgb(255, 212, 92)) : new SolidColorBrush(Color.FromRgb(105, 119, 123));
            ConnectButton.Content = connected || connecting ? "PUTUSKAN" : "HUBUNGKAN";
            ChannelListHint.Text = connected ? "TERHUBUNG KE TEAMTALK" : connecting ? "MENGHUBUNGKAN KE TEAMTALK..." : _isVoicePreviewMode ? "MODE PRATINJAU · DATA BACKEND" : "BELUM TERHUBUNG KE TEAMTALK";
            if (!connected && !connecting && _connectConfig == null)
            {
                PingText.Text = "--";
                PingText.Foreground = new SolidColorBrush(Color.FromRgb(0, 255, 114));
            }
        }
        /// <summary>
        /// Shows the active channel's name, topic and user count. The channel code is the logo
        /// fallback until a logo image loads.
        /// </summary>
        private void RefreshChannelUi()
        {
            RefreshChannelIndicatorsAndHistory();
            var channel = _voiceClient.ActiveChannel;
            StageChannelHeading.Visibility = channel == null ? Visibility.Collapsed : Visibility.Visible;
            if (channel == null)
            {
                ActiveChannelText.Text = string.Empty;
                ActiveChannelTopicText.Text = string.Empty;
                UserCountText.Text = "WARGA CHANNEL · 0 USER";
                return;
            }
            ActiveChannelText.Text = channel.DisplayName;
            ActiveChannelTopicText.Text = channel.TopicText;
            if (ChannelLogoImage.Source == null) ChannelLogoFallbackText.Text = channel.Code;
            UserCountText.Text = (_isVoicePreviewMode ? "PRATINJAU · " : "WARGA CHANNEL · ") + channel.UserCountText.ToUpperInvariant();
        }
        /// <summary>
        /// Clears all artwork when there is no session, server or valid channel. Otherwise it loads
        /// the channel background, stage background, running text and logo in order, each step
        /// checked against the current generation.
        /// </summary>
        private async Task RefreshChannelBackgroundAsync()
        {
            var server = ServerComboBox.SelectedItem as ServerSummary;
            var channel = _voiceClient?.ActiveChannel;
            if (_authSession == null || string.IsNullOrWhiteSpace(_authSession.Token) || server == null || channel == null || server.Id <= 0 || channel.Id <= 0) { ClearChannelBackground(true); return; }
            var generation = ++_presentationGeneration;
            _presentationCancellation?.Cancel();
            _presentationCancellation = new CancellationTokenSource();
            var cancellationToken = _presentationCancellation.Token;
            try
            {
                ChannelPresentation presentation;
                using (var api = new BackendApiClient())
                    presentation = await api.GetPresentationAsync(_authSession.Token, server.Id, channel.Id, cancellationToken);
                if (generation != _presentationGeneration || cancellationToken.IsCancellationRequested) return;
                await ApplyChannelBackgroundAsync(presentation?.Background, generation, cancellationToken);
                await ApplyStageBackgroundAsync(presentation?.StageBackground, generation, cancellationToken);
                if (generation != _presentationGeneration || cancellationToken.IsCancellationRequested) return;
                ApplyRunningText(presentation?.RunningText);
                await ApplyChannelLogoAsync(channel, generation, cancellationToken);
            }
            catch (OperationCanceledException) { }
            catch (BackendApiException) { if (generation == _presentationGeneration) ShowRuntimeNotice("Presentasi belum tersinkron; gambar terakhir dipertahankan."); }
            catch (HttpRequestException) { if (generation == _presentationGeneration) ShowRuntimeNotice("Jaringan presentasi terganggu; akan dicoba kembali."); }
        }
        private async Task ApplyChannelBackgroundAsync(PresentationBackground background, int generation, CancellationToken cancellationToken)
        {
            if (background == null || background.Id <= 0 || string.IsNullOrWhiteSpace(background.ImageUrl)) { ClearChannelArtwork(); return; }
            var image = await _presentationCache.LoadAsync(background, cancellationToken);
            if (generation != _presentationGeneration || cancellationToken.IsCancellationRequested) return;
            if (image == null) { ClearChannelArtwork(); return; }
            ChannelBackgroundImage.Source = image;
            ChannelBackgroundImage.Stretch = string.Equals(background.FitMode, "contain", StringComparison.OrdinalIgnoreCase) ? Stretch.Uniform : Stretch.UniformToFill;
            // Zoom is clamped to 100–200 percent, so 250 gives 2.0 and 50 gives 1.0. Focus is
            // clamped to 0–100 and becomes the scale origin; 25 and 75 give (0.25, 0.75).
            var zoom = Math.Max(100, Math.Min(200, background.ZoomPercent)) / 100D;
            ChannelBackgroundScale.ScaleX = zoom;
            ChannelBackgroundScale.ScaleY = zoom;
            ChannelBackgroundImage.RenderTransformOrigin = new Point(Math.Max(0, Math.Min(100, background.FocusX)) / 100D, Math.Max(0, Math.Min(100, background.FocusY)) / 100D);
            // Dimming is capped at 90 percent, so the image never goes fully dark.
            ChannelBackgroundDim.Opacity = Math.Max(0, Math.Min(90, background.DimPercent)) / 100D;
            ChannelBackgroundImage.Visibility = Visibility.Visible;
            ChannelBackgroundDim.Visibility = Visibility.Visible;
        }
        private async Task ApplyStageBackgroundAsync(PresentationBackground background, int generation, CancellationToken cancellationToken)
        {
            if (background == null || background.Id <= 0 || string.IsNullOrWhiteSpace(background.ImageUrl)) { ClearStageArtwork(); return; }
            var image = await _presentationCache.LoadAsync(background, cancellationToken);
            if (generation != _presentationGeneration || cancellationToken.IsCancellationRequested) return;
            if (image == null) { ClearStageArtwork(); return; }
            StageBackgroundImage.Source = image;
            // Stage artwork always stretches to fill. Its opacity is clamped to 0–100 percent.
            StageBackgroundImage.Stretch = Stretch.Fill;
            StageBackgroundImage.Opacity = Math.Max(0, Math.Min(100, background.OpacityPercent)) / 100D;
            var zoom = Math.Max(100, Math.Min(200, background.ZoomPercent)) / 100D;
            StageBackgroundScale.ScaleX = zoom;
            StageBackgroundScale.ScaleY = zoom;
            StageBackgroundImage.RenderTransformOrigin = new Point(Math.Max(0, Math.Min(100, background.FocusX)) / 100D, Math.Max(0, Math.Min(100, background.FocusY)) / 100D);
            StageBackgroundDim.Opacity = Math.Max(0, Math.Min(90, background.DimPercent)) / 100D;
            StageBackgroundImage.Visibility = Visibility.Visible;
            StageBackgroundDim.Visibility = Visibility.Visible;
        }
        private void ApplyRunningText(PresentationRunningText runningText)
        {
            var message = runningText == null ? string.Empty : (runningText.Message ?? string.Empty).Trim();
            // Running text shows only when the message is active and not blank after trimming.
            if (runningText == null || runningText.Active == 0 || message.Length == 0) { ClearRunningText(); return; }
            RunningText.Text = message;
            RunningTextHost.Visibility = Visibility.Visible;
        }
        private void ClearRunningText()
        {
            RunningText.Text = string.Empty;
            RunningTextHost.Visibility = Visibility.Collapsed;
        }
        private async Task ApplyChannelLogoAsync(ChannelModel channel, int generation, CancellationToken cancellationToken)
        {
            if (channel == null || string.IsNullOrWhiteSpace(channel.LogoUrl)) { ClearChannelLogo(); return; }
            // The logo goes through the presentation cache with the channel id as its id.
            var logo = new PresentationBackground { Id = channel.Id, ImageUrl = channel.LogoUrl };
            var image = await _presentationCache.LoadAsync(logo, cancellationToken);
            if (generation != _presentationGeneration || cancellationToken.IsCancellationRequested) return;
            if (image == null) { ClearChannelLogo(); return; }
            ChannelLogoImage.Source = image;
            ChannelLogoFallbackText.Visibility = Visibility.Collapsed;
            // The logo appears only while nobody is speaking; otherwise the speaker avatar
            // occupies that spot.
            if (_voiceClient.ActiveSpeaker == null) ChannelLogoImage.Visibility = Visibility.Visible;
        }
        private void ClearChannelLogo()
        {
            ChannelLogoImage.Source = null;
            ChannelLogoImage.Visibility = Visibility.Collapsed;
            var channel = _voiceClient?.ActiveChannel;
            ChannelLogoFallbackText.Text = channel == null ? string.Empty : channel.Code;
            ChannelLogoFallbackText.Visibility = _voiceClient != null && _voiceClient.ActiveSpeaker != null ? Visibility.Collapsed : Visibility.Visible;
        }
        /// <summary>
        /// With cancelRequest true, any in-flight presentation load is cancelled and its generation
        /// invalidated before the artwork is cleared.
        /// </summary>
        private void ClearChannelBackground(bool cancelRequest = true)
        {
            if (cancelRequest)
            {
                _presentationGeneration++;
                _presentationCancellation?.Cancel();
            }
            ClearChannelArtwork();
            ClearStageArtwork();
            ClearChannelLogo();
            ClearRunningText();
        }
        private void ClearChannelArtwork()
        {
            ChannelBackgroundImage.Source = null;
            ChannelBackgroundImage.Visibility = Visibility.Collapsed;
            ChannelBackgroundDim.Visibility = Visibility.Collapsed;
            ChannelBackgroundDim.Opacity = 0;
            ChannelBackgroundScale.ScaleX = 1;
            ChannelBackgroundScale.ScaleY = 1;
        }
        private void ClearStageArtwork()
        {
            StageBackgroundImage.Source = null;
            StageBackgroundImage.Visibility = Visibility.Collapsed;
            StageBackgroundImage.Opacity = 1;
            StageBackgroundDim.Visibility = Visibility.Collapsed;
            StageBackgroundDim.Opacity = 0;
            StageBackgroundScale.ScaleX = 1;
            StageBackgroundScale.ScaleY = 1;
        }
        /// <summary>
        /// Disposes desktop features first so every async continuation sees the closed flag, then
        /// cancels the remaining loads and disposes the voice client and image cache.
        /// </summary>
        private void MainWindow_Closed(object sender, EventArgs e)
        {
            DisposeDesktopFeatures();
            if (_presentationCancellation != null) { _presentationCancellation.Cancel(); _presentationCancellation.Dispose(); _presentationCancellation = null; }
            if (_channelListCancellation != null) { _channelListCancellation.Cancel(); _channelListCancellation.Dispose(); _channelListCancellation = null; }
            if (_rosterCancellation != null) { _rosterCancellation.Cancel(); _rosterCancellation.Dispose(); _rosterCancellation = null; }
            _voiceClient.StateChanged -= VoiceClient_StateChanged;
            _voiceClient.Dispose();
            _presentationCache.Dispose();
        }
        /// <summary>
        /// With no speaker, the stage shows the channel logo or its text fallback. With a speaker,
        /// the avatar, name and status replace the logo.
        /// </summary>
        private void RefreshActiveSpeakerUi()
        {
            var speaker = _voiceClient.ActiveSpeaker;
            if (speaker == null)
            {
                ActiveSpeakerAvatarHost.Visibility = Visibility.Collapsed;
                ChannelLogoImage.Visibility = ChannelLogoImage.Source == null ? Visibility.Collapsed : Visibility.Visible;
                ChannelLogoFallbackText.Visibility = ChannelLogoImage.Source == null ? Visibility.Visible : Visibility.Collapsed;
                ActiveSpeakerAvatar.Initials = string.Empty;
                ActiveSpeakerText.Text = string.Empty;
                ActiveStatusText.Text = string.Empty;
                ActiveSpeakerAvatar.PhotoUrl = null;
                ActiveSpeakerAvatar.IsTalking = false;
                RefreshAudioLevel(this, EventArgs.Empty);
                return;
            }
            ChannelLogoImage.Visibility = Visibility.Collapsed;
            ChannelLogoFallbackText.Visibility = Visibility.Collapsed;
            ActiveSpeakerAvatarHost.Visibility = Visibility.Visible;
            ActiveSpeakerAvatar.Initials = speaker.Initials;
            ActiveSpeakerAvatar.PhotoUrl = speaker.AvatarUrl;
            ActiveSpeakerAvatar.IsTalking = speaker.IsTalking;
            ActiveSpeakerText.Text = speaker.DisplayName;
            ActiveStatusText.Text = speaker.Status;
            RefreshAudioLevel(this, EventArgs.Empty);
        }
        /// <summary>
        /// The PTT label is chosen in priority order: disconnected, no channel, TX blocked, then
        /// transmitting or the idle mode label.
        /// </summary>
        private void RefreshTransmitUi()
        {
            var sticky = _windowsSettings != null && _windowsSettings.PttMode == "Toggle";
            StickyPttButton.Content = sticky ? "STICKY PTT: ON" : "STICKY PTT: OFF";
            StickyPttButton.Background = sticky ? _pttActiveBrush : _pttIdleBrush;
            PttButton.ToolTip = "Hotkey: " + (_windowsSettings == null ? "Space" : _windowsSettings.PttHotkey) + " (saat jendela utama aktif)";
            if (_isVoicePreviewMode)
            {
                PttButton.IsEnabled = false;
                PttButton.Content = "PTT • MENUNGGU MESIN SUARA";
                PttButton.Background = _pttIdleBrush;
                PttButton.BorderBrush = new SolidColorBrush(Color.FromRgb(59, 122, 131));
                return;
            }
            PttButton.IsEnabled = _voiceClient.CanTransmit;
            var transmitting = _voiceClient.IsTransmitting;
            // Volumes are re-applied because output volume depends on whether this user is
            // transmitting.
            ApplyRuntimeAudioLevels();
            PttButton.Content = transmitting ? "SEDANG TRANSMISI" : _windowsSettings.PttMode == "Toggle" ? "PTT · STICKY" : "PTT · TEKAN DAN TAHAN";
            if (!_voiceClient.CanTransmit) PttButton.Content = _voiceClient.ConnectionState != VoiceConnectionState.Connected ? "PTT · BELUM TERHUBUNG" : _voiceClient.ActiveChannel == null ? "PTT · GABUNG CHANNEL" : "PTT · TX DIBLOKIR";
            PttButton.Background = transmitting ? _pttActiveBrush : _pttIdleBrush;
            PttButton.BorderBrush = transmitting ? new SolidColorBrush(Color.FromRgb(0, 255, 114)) : new SolidColorBrush(Color.FromRgb(59, 122, 131));
        }
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left) return;
            if (e.ClickCount == 2) { ToggleWindowState(); return; }
            // Dragging a maximized window restores it with the cursor at the same fraction of its
            // width. Clicking at 25 percent leaves the window placed so the cursor stays a quarter
            // of the way across.
            if (WindowState == WindowState.Maximized)
            {
                var position = e.GetPosition(this);
                var ratio = ActualWidth > 0 ? position.X / ActualWidth : 0.5;
                WindowState = WindowState.Normal;
                Left = SystemParameters.WorkArea.Left + (SystemParameters.WorkArea.Width - ActualWidth) * ratio;
                Top = SystemParameters.WorkArea.Top;
            }
            DragMove();
        }
        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }
        private void MaximizeButton_Click(object sender, RoutedEventArgs e)
        {
            ToggleWindowState();
        }
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
        /// <summary>
        /// Switches between maximized and normal, and is used by the title bar double click and the
        /// maximize button.
        /// </summary>
        private void ToggleWindowState()
        {
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        }
    }
}
