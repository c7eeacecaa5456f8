// Stand-in for the TeamTalk 5 .NET SDK (BearWare), which no package registry serves, and for its
// sound devices: only the members the client code calls. It is a network client of the stand-in
// voice server (stubs/Server), speaking the line format of Wire.cs over TCP. What the server sends
// is queued by a reader thread and applied and raised on the caller's thread by GetMessage and
// ProcessMsg, as the real SDK does; the channels and users it answers are those it was sent.
// No audio data flows.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;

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
        private readonly Queue<TTMessage> _queue = new Queue<TTMessage>();
        private readonly HashSet<int> _muted = new HashSet<int>();
        private readonly Dictionary<int, int> _volumes = new Dictionary<int, int>();
        private readonly Dictionary<int, Channel> _channels = new Dictionary<int, Channel>();
        private readonly Dictionary<int, User> _users = new Dictionary<int, User>();
        private TcpClient _client;
        private StreamWriter _writer;
        // Counts connections, so that what an earlier connection's reader queues late is dropped.
        private int _connection;
        private int _myId, _lastCommand, _lastPlayback;

        /// <summary>
        /// poll_based is ignored: events arrive only when the caller pulls them through GetMessage
        /// and hands them to ProcessMsg.
        /// </summary>
        public TeamTalk5(bool poll_based) { }

        // The client subscribes to all of these; the stand-in never raises the audio block and
        // internal error events.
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

        private bool LoggedIn { get { return _myId > 0; } }

        // Queues an event of the given connection; called from its reader thread.
        private void Post(int connection, Action raise)
        {
            lock (_queue)
                if (connection == _connection) _queue.Enqueue(new TTMessage { raise = raise });
        }

        // Sends a command with a new command id and returns the id, or -1 with no connection.
        private int Command(string verb, params object[] fields)
        {
            if (_writer == null) return -1;
            int command = ++_lastCommand;
            try { Wire.Send(_writer, verb, command, fields); } catch (IOException) { return -1; }
            return command;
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

        /// <summary>
        /// nWaitMs is ignored: with an empty queue this returns false at once, where the SDK waits
        /// up to nWaitMs for an event.
        /// </summary>
        public bool GetMessage(ref TTMessage pMsg, int nWaitMs)
        {
            lock (_queue)
            {
                if (_queue.Count == 0) return false;
                pMsg = _queue.Dequeue();
                return true;
            }
        }

        public void ProcessMsg(TTMessage msg)
        {
            msg.raise();
        }

        /// <summary>
        /// The UDP port, both local ports and bEncrypted are ignored: everything, voice state
        /// included, goes over one plain TCP connection, while the SDK carries voice over UDP and
        /// can encrypt the connection.
        /// </summary>
        public bool Connect(string szHostAddress, int nTcpPort, int nUdpPort, int nLocalTcpPort, int nLocalUdpPort, bool bEncrypted)
        {
            if (_client != null) return false;
            var client = _client = new TcpClient();
            int connection;
            lock (_queue) connection = ++_connection;
            new Thread(() => Run(client, szHostAddress, nTcpPort, connection)) { IsBackground = true }.Start();
            return true;
        }

        // The connection's reader thread: connects, then queues each line the server sends.
        private void Run(TcpClient client, string host, int port, int connection)
        {
            try { client.Connect(host, port); }
            catch (Exception)
            {
                Post(connection, () => { Disconnect(); OnConnectionFailed?.Invoke(); });
                return;
            }
            try
            {
                var writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false));
                Post(connection, () => { _writer = writer; OnConnectionSuccess?.Invoke(); });
                var reader = new StreamReader(client.GetStream(), Encoding.UTF8);
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string[] fields = Wire.Fields(line);
                    Post(connection, () => Receive(fields));
                }
            }
            catch (Exception) { }
            Post(connection, () => { Disconnect(); OnConnectionLost?.Invoke(); });
        }

        // Applies what the server sent to this client's view of the server and raises its event.
        private void Receive(string[] fields)
        {
            switch (fields[0])
            {
                case "ok":
                    OnCmdSuccess?.Invoke(int.Parse(fields[1]));
                    break;
                case "error":
                    OnCmdError?.Invoke(int.Parse(fields[1]), new ClientErrorMsg { szErrorMsg = fields[2] });
                    break;
                case "me":
                    _myId = int.Parse(fields[1]);
                    OnCmdMyselfLoggedIn?.Invoke(_myId, new UserAccount());
                    break;
                case "channel":
                    Channel channel = Wire.ToChannel(fields, 2);
                    if (fields[1] == "remove") _channels.Remove(channel.nChannelID);
                    else _channels[channel.nChannelID] = channel;
                    (fields[1] == "new" ? OnCmdChannelNew : fields[1] == "remove" ? OnCmdChannelRemove : OnCmdChannelUpdate)?.Invoke(channel);
                    break;
                case "user":
                    User user = Wire.ToUser(fields, 2);
                    if (fields[1] == "loggedout") _users.Remove(user.nUserID);
                    else _users[user.nUserID] = fields[1] == "left" ? new User { nUserID = user.nUserID, szUsername = user.szUsername,
                        szNickname = user.szNickname, nStatusMode = user.nStatusMode, szStatusMsg = user.szStatusMsg, uUserType = user.uUserType } : user;
                    Action<User> raise;
                    switch (fields[1])
                    {
                        case "loggedin": raise = OnCmdUserLoggedIn; break;
                        case "loggedout": raise = OnCmdUserLoggedOut; break;
                        case "joined": raise = OnCmdUserJoinedChannel; break;
                        case "left": raise = OnCmdUserLeftChannel; break;
                        case "state": raise = OnUserStateChange; break;
                        default: raise = OnCmdUserUpdate; break;
                    }
                    raise?.Invoke(View(user));
                    break;
                case "text":
                    OnCmdUserTextMessage?.Invoke(new TextMessage { nMsgType = (TextMsgType)int.Parse(fields[1]), nFromUserID = int.Parse(fields[2]),
                        szFromUsername = fields[3], nToUserID = int.Parse(fields[4]), szMessage = fields[5], bMore = fields[6] == "1" });
                    break;
            }
        }

        public bool Disconnect()
        {
            lock (_queue)
            {
                _connection++;
                _queue.Clear();
            }
            if (_client != null) _client.Close();
            _client = null;
            _writer = null;
            _myId = 0;
            _channels.Clear();
            _users.Clear();
            return true;
        }

        public int DoLogin(string szNickname, string szUsername, string szPassword)
        {
            return Command("login", szNickname, szUsername, szPassword);
        }

        /// <summary>
        /// szPassword is never sent, so channel passwords play no part here.
        /// </summary>
        public int DoJoinChannelByID(int nChannelID, string szPassword)
        {
            if (!LoggedIn || !_channels.ContainsKey(nChannelID)) return -1;
            return Command("join", nChannelID);
        }

        public int DoTextMessage(TextMessage lpTextMessage)
        {
            if (!LoggedIn || !_users.ContainsKey(lpTextMessage.nToUserID)) return -1;
            return Command("text", (int)lpTextMessage.nMsgType, lpTextMessage.nToUserID, lpTextMessage.szMessage, lpTextMessage.bMore ? 1 : 0);
        }

        public int DoChangeStatus(int nStatusMode, string szStatusMessage)
        {
            if (!LoggedIn) return -1;
            return Command("status", nStatusMode, szStatusMessage);
        }

        public int DoChangeNickname(string szNewNick)
        {
            if (!LoggedIn) return -1;
            return Command("nick", szNewNick);
        }

        // Voice transmission sets USERSTATE_VOICE on this user, which the others see as a state change.
        public bool EnableVoiceTransmission(bool bEnable)
        {
            User me;
            if (!LoggedIn || !_users.TryGetValue(_myId, out me) || ((me.uUserState & UserState.USERSTATE_VOICE) != 0) == bEnable) return true;
            me.uUserState ^= UserState.USERSTATE_VOICE;
            _users[_myId] = me;
            try { Wire.Send(_writer, "voice", bEnable ? 1 : 0); } catch (IOException) { }
            return true;
        }

        public int GetMyUserID() { return _myId; }

        public int GetMyChannelID()
        {
            User me;
            return LoggedIn && _users.TryGetValue(_myId, out me) ? me.nChannelID : 0;
        }

        public bool GetUser(int nUserID, ref User lpUser)
        {
            User found;
            if (!LoggedIn || !_users.TryGetValue(nUserID, out found)) return false;
            lpUser = View(found);
            return true;
        }

        public bool GetServerUsers(out User[] lpUsers)
        {
            lpUsers = _users.Values.Select(View).ToArray();
            return LoggedIn;
        }

        public bool GetChannelUsers(int nChannelID, out User[] lpUsers)
        {
            lpUsers = _users.Values.Where(user => user.nChannelID == nChannelID).Select(View).ToArray();
            return LoggedIn;
        }

        public bool GetServerChannels(out Channel[] lpChannels)
        {
            lpChannels = _channels.Values.OrderBy(channel => channel.nChannelID).ToArray();
            return LoggedIn;
        }

        /// <summary>
        /// The statistics are always all zero; the return value only tells whether a connection has
        /// been made.
        /// </summary>
        public bool GetClientStatistics(ref ClientStatistics lpClientStatistics)
        {
            lpClientStatistics = new ClientStatistics();
            return _writer != null;
        }

        /// <summary>
        /// nStreamType is ignored here and in SetUserVolume: mute and volume apply to the user as a
        /// whole, and nothing is applied to any audio.
        /// </summary>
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

        /// <summary>
        /// This method and the next four do nothing and report success, whatever their arguments.
        /// </summary>
        public bool CloseSoundInputDevice() { return true; }

        public bool CloseSoundOutputDevice() { return true; }

        public bool SetSoundInputGainLevel(int nLevel) { return true; }

        public bool SetSoundOutputVolume(int nVolume) { return true; }

        public bool EnableAudioBlockEvent(int nUserID, StreamType nStreamType, bool bEnable) { return true; }

        // No audio data: the block is empty (lpRawAudio is zero).
        public AudioBlock AcquireUserAudioBlock(StreamType nStreamType, int nUserID) { return new AudioBlock(); }

        public bool ReleaseUserAudioBlock(AudioBlock lpAudioBlock) { return true; }

        /// <summary>
        /// Nothing is played, and lpMediaFilePlayback is ignored; each call only returns the next
        /// session number, starting at 1.
        /// </summary>
        public int InitLocalPlayback(string szMediaFilePath, MediaFilePlayback lpMediaFilePlayback) { return ++_lastPlayback; }

        public bool StopLocalPlayback(int nPlaybackSessionID) { return true; }

        public void Dispose()
        {
            Disconnect();
        }
    }
}
