// Stand-in for the TeamTalk 5 .NET SDK (BearWare), which no package registry serves, and for its
// server and sound devices: only the members the client code calls. Every TeamTalk5 instance in
// the process talks to one in-process server; calls queue events that GetMessage/ProcessMsg
// deliver later, as the real SDK does. No audio data flows.
using System;
using System.Collections.Generic;
using System.Linq;

namespace BearWare
{
    public abstract class TeamTalkBase
    {
        // One default input device (id 0) and one default output device (id 1).
        internal static readonly SoundDevice[] Devices =
        {
            new SoundDevice { nDeviceID = 0, szDeviceName = "Mikrofon", nMaxInputChannels = 2 },
            new SoundDevice { nDeviceID = 1, szDeviceName = "Speaker", nMaxOutputChannels = 2 }
        };

        public static bool GetDefaultSoundDevices(ref int nInputDeviceID, ref int nOutputDeviceID)
        {
            nInputDeviceID = 0;
            nOutputDeviceID = 1;
            return true;
        }

        public static bool GetSoundDevices(out SoundDevice[] lpSoundDevices)
        {
            lpSoundDevices = (SoundDevice[])Devices.Clone();
            return true;
        }
    }

    public class TeamTalk5 : TeamTalkBase, IDisposable
    {
        // The in-process server: its channels, the connected instances and the ids it hands out.
        private static readonly List<Channel> ServerChannels = new List<Channel>();
        private static readonly List<TeamTalk5> Clients = new List<TeamTalk5>();
        private static int _nextUserId, _nextChannelId;
        private static string _refusedLogin;

        private readonly Queue<TTMessage> _queue = new Queue<TTMessage>();
        private readonly HashSet<int> _muted = new HashSet<int>();
        private readonly Dictionary<int, int> _volumes = new Dictionary<int, int>();
        private bool _connected, _loggedIn;
        private User _me;
        private int _lastCommand, _lastPlayback;

        static TeamTalk5() { ResetServer(); }

        public TeamTalk5(bool poll_based) { }

        /// <summary>
        /// For tests: restarts the server with only the root channel (id 1); every connected
        /// instance loses its connection (OnConnectionLost) and ids start again.
        /// </summary>
        public static void ResetServer()
        {
            foreach (var client in Clients.ToList())
            {
                client.Disconnect();
                client.Post(() => client.OnConnectionLost?.Invoke());
            }
            ServerChannels.Clear();
            ServerChannels.Add(new Channel { nChannelID = 1, szName = string.Empty, szTopic = string.Empty });
            _nextUserId = 1;
            _nextChannelId = 2;
            _refusedLogin = null;
        }

        /// <summary>
        /// For tests: adds a channel under parentId (1 is the root) and returns its id; logged-in
        /// instances get OnCmdChannelNew.
        /// </summary>
        public static int AddServerChannel(int parentId, string name, string topic = "")
        {
            var channel = new Channel { nChannelID = _nextChannelId++, nParentID = parentId, szName = name, szTopic = topic };
            ServerChannels.Add(channel);
            foreach (var client in LoggedIn) client.Post(() => client.OnCmdChannelNew?.Invoke(channel));
            return channel.nChannelID;
        }

        /// <summary>
        /// For tests: the next DoLogin is refused with OnCmdError carrying this message.
        /// </summary>
        public static void RefuseNextLogin(string errorMessage)
        {
            _refusedLogin = errorMessage;
        }

        // The client subscribes to all of these; the stand-in never raises the failure, channel
        // update/remove, audio block and internal error events.
#pragma warning disable CS0067
        public event Action OnConnectionSuccess;
        public event Action OnConnectionFailed;
        public event Action OnConnectionLost;
        public event Action<int, UserAccount> OnCmdMyselfLoggedIn;
        public event Action<Channel> OnCmdChannelNew;
        public event Action<Channel> OnCmdChannelUpdate;
        public event Action<Channel> OnCmdChannelRemove;
        public event Action<User> OnCmdUserLoggedIn;
        public event Action<User> OnCmdUserLoggedOut;
        public event Action<User> OnCmdUserUpdate;
        public event Action<User> OnCmdUserJoinedChannel;
        public event Action<User> OnCmdUserLeftChannel;
        public event Action<User> OnUserStateChange;
        public event Action<int, StreamType> OnUserAudioBlock;
        public event Action<int> OnCmdSuccess;
        public event Action<int, ClientErrorMsg> OnCmdError;
        public event Action<ClientErrorMsg> OnInternalError;
        public event Action<TextMessage> OnCmdUserTextMessage;
#pragma warning restore CS0067

        private static IEnumerable<TeamTalk5> LoggedIn { get { return Clients.Where(client => client._loggedIn); } }

        private void Post(Action raise)
        {
            _queue.Enqueue(new TTMessage { raise = raise });
        }

        // Queues OnCmdSuccess for a new command id and returns the id.
        private int Success()
        {
            int command = ++_lastCommand;
            Post(() => OnCmdSuccess?.Invoke(command));
            return command;
        }

        // Queues a user event about this instance's user to every logged-in instance, or only to
        // the others.
        private void PostUser(Func<TeamTalk5, Action<User>> pick, bool othersOnly = false)
        {
            User user = _me;
            foreach (var client in LoggedIn.Where(client => !othersOnly || client != this))
                client.Post(() => pick(client)?.Invoke(client.View(user)));
        }

        // Mute and volume are local to each instance, as in the SDK: the user as this instance sees it.
        private User View(User user)
        {
            int volume;
            user.nVolumeVoice = _volumes.TryGetValue(user.nUserID, out volume) ? volume : 1000;
            user.uUserState = _muted.Contains(user.nUserID) ? user.uUserState | UserState.USERSTATE_MUTE_VOICE
                : user.uUserState & ~UserState.USERSTATE_MUTE_VOICE;
            return user;
        }

        public bool GetMessage(ref TTMessage pMsg, int nWaitMs)
        {
            if (_queue.Count == 0) return false;
            pMsg = _queue.Dequeue();
            return true;
        }

        public void ProcessMsg(TTMessage msg)
        {
            msg.raise();
        }

        public bool Connect(string szHostAddress, int nTcpPort, int nUdpPort, int nLocalTcpPort, int nLocalUdpPort, bool bEncrypted)
        {
            if (_connected) return false;
            _connected = true;
            Clients.Add(this);
            Post(() => OnConnectionSuccess?.Invoke());
            return true;
        }

        public bool Disconnect()
        {
            if (_loggedIn)
            {
                if (_me.nChannelID > 0) PostUser(client => client.OnCmdUserLeftChannel, true);
                PostUser(client => client.OnCmdUserLoggedOut, true);
            }
            Clients.Remove(this);
            _connected = _loggedIn = false;
            _queue.Clear();
            return true;
        }

        public int DoLogin(string szNickname, string szUsername, string szPassword)
        {
            if (!_connected) return -1;
            if (_refusedLogin != null)
            {
                int command = ++_lastCommand;
                var error = new ClientErrorMsg { szErrorMsg = _refusedLogin };
                _refusedLogin = null;
                Post(() => OnCmdError?.Invoke(command, error));
                return command;
            }
            _me = new User { nUserID = _nextUserId++, szNickname = szNickname, szUsername = szUsername,
                szStatusMsg = string.Empty, uUserType = UserType.USERTYPE_DEFAULT };
            _loggedIn = true;
            int userId = _me.nUserID;
            Post(() => OnCmdMyselfLoggedIn?.Invoke(userId, new UserAccount()));
            PostUser(client => client.OnCmdUserLoggedIn, true);
            return Success();
        }

        public int DoJoinChannelByID(int nChannelID, string szPassword)
        {
            if (!_loggedIn || !ServerChannels.Any(channel => channel.nChannelID == nChannelID)) return -1;
            if (_me.nChannelID > 0) PostUser(client => client.OnCmdUserLeftChannel);
            _me.nChannelID = nChannelID;
            PostUser(client => client.OnCmdUserJoinedChannel);
            return Success();
        }

        public int DoTextMessage(TextMessage lpTextMessage)
        {
            var target = LoggedIn.FirstOrDefault(client => client._me.nUserID == lpTextMessage.nToUserID);
            if (!_loggedIn || target == null) return -1;
            lpTextMessage.nFromUserID = _me.nUserID;
            lpTextMessage.szFromUsername = _me.szUsername;
            target.Post(() => target.OnCmdUserTextMessage?.Invoke(lpTextMessage));
            return Success();
        }

        public int DoChangeStatus(int nStatusMode, string szStatusMessage)
        {
            if (!_loggedIn) return -1;
            _me.nStatusMode = nStatusMode;
            _me.szStatusMsg = szStatusMessage;
            PostUser(client => client.OnCmdUserUpdate);
            return Success();
        }

        public int DoChangeNickname(string szNewNick)
        {
            if (!_loggedIn) return -1;
            _me.szNickname = szNewNick;
            PostUser(client => client.OnCmdUserUpdate);
            return Success();
        }

        // Voice transmission sets USERSTATE_VOICE on this user, which the others see as a state change.
        public bool EnableVoiceTransmission(bool bEnable)
        {
            if (_loggedIn && ((_me.uUserState & UserState.USERSTATE_VOICE) != 0) != bEnable)
            {
                _me.uUserState ^= UserState.USERSTATE_VOICE;
                PostUser(client => client.OnUserStateChange, true);
            }
            return true;
        }

        public int GetMyUserID() { return _loggedIn ? _me.nUserID : 0; }

        public int GetMyChannelID() { return _loggedIn ? _me.nChannelID : 0; }

        public bool GetUser(int nUserID, ref User lpUser)
        {
            var found = LoggedIn.FirstOrDefault(client => client._me.nUserID == nUserID);
            if (!_loggedIn || found == null) return false;
            lpUser = View(found._me);
            return true;
        }

        public bool GetServerUsers(out User[] lpUsers)
        {
            lpUsers = LoggedIn.Select(client => View(client._me)).ToArray();
            return _loggedIn;
        }

        public bool GetChannelUsers(int nChannelID, out User[] lpUsers)
        {
            lpUsers = LoggedIn.Where(client => client._me.nChannelID == nChannelID).Select(client => View(client._me)).ToArray();
            return _loggedIn;
        }

        public bool GetServerChannels(out Channel[] lpChannels)
        {
            lpChannels = ServerChannels.ToArray();
            return _loggedIn;
        }

        public bool GetClientStatistics(ref ClientStatistics lpClientStatistics)
        {
            lpClientStatistics = new ClientStatistics();
            return _connected;
        }

        public bool SetUserMute(int nUserID, StreamType nStreamType, bool bMute)
        {
            if (bMute) _muted.Add(nUserID); else _muted.Remove(nUserID);
            return true;
        }

        public bool SetUserVolume(int nUserID, StreamType nStreamType, int nVolume)
        {
            _volumes[nUserID] = nVolume;
            return true;
        }

        public bool InitSoundInputDevice(int nInputDeviceID)
        {
            return Devices.Any(device => device.nDeviceID == nInputDeviceID && device.nMaxInputChannels > 0);
        }

        public bool InitSoundOutputDevice(int nOutputDeviceID)
        {
            return Devices.Any(device => device.nDeviceID == nOutputDeviceID && device.nMaxOutputChannels > 0);
        }

        public bool CloseSoundInputDevice() { return true; }

        public bool CloseSoundOutputDevice() { return true; }

        public bool SetSoundInputGainLevel(int nLevel) { return true; }

        public bool SetSoundOutputVolume(int nVolume) { return true; }

        public bool EnableAudioBlockEvent(int nUserID, StreamType nStreamType, bool bEnable) { return true; }

        // No audio data: the block is empty (lpRawAudio is zero).
        public AudioBlock AcquireUserAudioBlock(StreamType nStreamType, int nUserID) { return new AudioBlock(); }

        public bool ReleaseUserAudioBlock(AudioBlock lpAudioBlock) { return true; }

        public int InitLocalPlayback(string szMediaFilePath, MediaFilePlayback lpMediaFilePlayback) { return ++_lastPlayback; }

        public bool StopLocalPlayback(int nPlaybackSessionID) { return true; }

        public void Dispose()
        {
            Disconnect();
        }
    }
}
