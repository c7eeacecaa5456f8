// The stand-in's voice server, in place of the TeamTalk server that cannot be had here: it listens
// on a loopback TCP port, speaks the line format of stubs/TeamTalk5/Wire.cs with the SDK stand-in,
// holds the channels of channels.json and the users of every connection, and relays joins, status,
// voice state and text messages. No audio flows. The backend moves, drops and admits users here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using BearWare;

namespace StandInServer
{
    /// <summary>A voice channel as channels.json holds it, with the backend's key and number.</summary>
    [DataContract]
    public sealed class ChannelRecord
    {
        [DataMember(Name = "id")] public int Id { get; set; }
        [DataMember(Name = "parent_id")] public int ParentId { get; set; }
        [DataMember(Name = "name")] public string Name { get; set; }
        [DataMember(Name = "channel_key")] public string Key { get; set; }
        [DataMember(Name = "ch_no")] public string Number { get; set; }
        [DataMember(Name = "topic")] public string Topic { get; set; }

        public static List<ChannelRecord> Load(string path)
        {
            using (var stream = File.OpenRead(path))
                return (List<ChannelRecord>)new DataContractJsonSerializer(typeof(List<ChannelRecord>)).ReadObject(stream);
        }

        public Channel ToChannel()
        {
            return new Channel { nChannelID = Id, nParentID = ParentId, szName = Name ?? string.Empty, szTopic = Topic ?? string.Empty };
        }
    }

    public sealed class VoiceServer : IDisposable
    {
        private sealed class Connection
        {
            public TcpClient Client;
            public StreamWriter Writer;
            public User User;
            public bool LoggedIn;
        }

        private readonly object _gate = new object();
        private readonly List<ChannelRecord> _channels;
        private readonly List<Connection> _connections = new List<Connection>();
        private readonly Dictionary<string, string> _passwords = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private TcpListener _listener;
        private int _nextUserId = 1;

        public VoiceServer(IEnumerable<ChannelRecord> channels)
        {
            _channels = channels.ToList();
        }

        public int Port { get; private set; }

        /// <summary>Listens on the loopback address; port 0 takes a free one (see Port).</summary>
        public void Start(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            new Thread(Accept) { IsBackground = true }.Start();
        }

        /// <summary>The voice login that the next DoLogin of this username must give (connect-config).</summary>
        public void IssueLogin(string username, string password)
        {
            lock (_gate) _passwords[username] = password;
        }

        public ChannelRecord[] Channels
        {
            get { lock (_gate) return _channels.ToArray(); }
        }

        public User[] Users
        {
            get { lock (_gate) return _connections.Where(c => c.LoggedIn).Select(c => c.User).ToArray(); }
        }

        /// <summary>Adds a channel under parentId; every logged-in client is told.</summary>
        public int AddChannel(int parentId, string name, string topic = "")
        {
            lock (_gate)
            {
                var record = new ChannelRecord { Id = _channels.Max(c => c.Id) + 1, ParentId = parentId, Name = name, Key = name, Topic = topic };
                _channels.Add(record);
                Broadcast(null, "channel", "new", Wire.ChannelFields(record.ToChannel()));
                return record.Id;
            }
        }

        /// <summary>Removes a channel; the users in it go to its parent first.</summary>
        public void RemoveChannel(int channelId)
        {
            lock (_gate)
            {
                var record = _channels.FirstOrDefault(c => c.Id == channelId);
                if (record == null) return;
                foreach (var connection in LoggedIn.Where(c => c.User.nChannelID == channelId).ToList()) Join(connection, record.ParentId);
                _channels.Remove(record);
                Broadcast(null, "channel", "remove", Wire.ChannelFields(record.ToChannel()));
            }
        }

        public bool MoveUser(string username, int channelId)
        {
            lock (_gate)
            {
                var connection = Find(username);
                if (connection == null || !_channels.Any(c => c.Id == channelId)) return false;
                Join(connection, channelId);
                return true;
            }
        }

        /// <summary>Closes the user's connection; the client sees it as a lost connection.</summary>
        public bool DropUser(string username)
        {
            Connection connection;
            lock (_gate) connection = Find(username);
            if (connection == null) return false;
            connection.Client.Close();
            return true;
        }

        private IEnumerable<Connection> LoggedIn { get { return _connections.Where(c => c.LoggedIn); } }

        private Connection Find(string username)
        {
            return LoggedIn.FirstOrDefault(c => string.Equals(c.User.szUsername, username, StringComparison.OrdinalIgnoreCase));
        }

        private void Accept()
        {
            while (true)
            {
                TcpClient client;
                try { client = _listener.AcceptTcpClient(); } catch (Exception) { return; }
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            var connection = new Connection { Client = client, Writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false)) };
            lock (_gate) _connections.Add(connection);
            try
            {
                var reader = new StreamReader(client.GetStream(), Encoding.UTF8);
                string line;
                while ((line = reader.ReadLine()) != null)
                    lock (_gate) Handle(connection, Wire.Fields(line));
            }
            catch (Exception) { }
            lock (_gate)
            {
                _connections.Remove(connection);
                if (connection.LoggedIn)
                {
                    if (connection.User.nChannelID > 0) Broadcast(connection, "user", "left", Wire.UserFields(connection.User));
                    Broadcast(connection, "user", "loggedout", Wire.UserFields(connection.User));
                }
            }
            client.Close();
        }

        private void Handle(Connection connection, string[] fields)
        {
            // Voice here is only a flag line that toggles USERSTATE_VOICE; a TeamTalk server
            // relays audio packets over UDP, and no audio reaches this one.
            if (fields[0] == "voice")
            {
                bool on = fields[1] == "1";
                if (!connection.LoggedIn || ((connection.User.uUserState & UserState.USERSTATE_VOICE) != 0) == on) return;
                connection.User.uUserState ^= UserState.USERSTATE_VOICE;
                Broadcast(connection, "user", "state", Wire.UserFields(connection.User));
                return;
            }
            string command = fields[1];
            if (fields[0] == "login")
            {
                string password;
                // Only a username given to IssueLogin, with that same password, can log in, and a
                // connection can log in just once; a TeamTalk server checks its own user accounts
                // instead.
                if (connection.LoggedIn || !_passwords.TryGetValue(fields[3], out password) || password != fields[4])
                {
                    Send(connection, "error", command, "Username atau password TeamTalk tidak benar.");
                    return;
                }
                connection.User = new User { nUserID = _nextUserId++, szNickname = fields[2], szUsername = fields[3],
                    szStatusMsg = string.Empty, uUserType = UserType.USERTYPE_DEFAULT };
                connection.LoggedIn = true;
                Send(connection, "me", connection.User.nUserID);
                foreach (var channel in _channels) Send(connection, "channel", "new", Wire.ChannelFields(channel.ToChannel()));
                foreach (var other in LoggedIn) Send(connection, "user", "loggedin", Wire.UserFields(other.User));
                Broadcast(connection, "user", "loggedin", Wire.UserFields(connection.User));
            }
            else if (!connection.LoggedIn)
            {
                Send(connection, "error", command, "Belum masuk ke server TeamTalk.");
                return;
            }
            else if (fields[0] == "join")
            {
                int channelId = int.Parse(fields[2]);
                if (!_channels.Any(c => c.Id == channelId))
                {
                    Send(connection, "error", command, "Channel tidak ditemukan.");
                    return;
                }
                Join(connection, channelId);
            }
            else if (fields[0] == "status" || fields[0] == "nick")
            {
                if (fields[0] == "status")
                {
                    connection.User.nStatusMode = int.Parse(fields[2]);
                    connection.User.szStatusMsg = fields[3];
                }
                else connection.User.szNickname = fields[2];
                Broadcast(null, "user", "update", Wire.UserFields(connection.User));
            }
            else if (fields[0] == "text")
            {
                var target = LoggedIn.FirstOrDefault(c => c.User.nUserID == int.Parse(fields[3]));
                if (target == null)
                {
                    Send(connection, "error", command, "Pengguna tidak ditemukan.");
                    return;
                }
                Send(target, "text", fields[2], connection.User.nUserID, connection.User.szUsername, fields[3], fields[4], fields[5]);
            }
            Send(connection, "ok", command);
        }

        private void Join(Connection connection, int channelId)
        {
            if (connection.User.nChannelID > 0) Broadcast(null, "user", "left", Wire.UserFields(connection.User));
            connection.User.nChannelID = channelId;
            connection.User.uUserState &= ~UserState.USERSTATE_VOICE;
            Broadcast(null, "user", "joined", Wire.UserFields(connection.User));
        }

        // To every logged-in connection but except (null: to all).
        private void Broadcast(Connection except, params object[] fields)
        {
            foreach (var connection in LoggedIn.Where(c => c != except).ToList()) Send(connection, fields);
        }

        private static void Send(Connection connection, params object[] fields)
        {
            try { Wire.Send(connection.Writer, fields); } catch (Exception) { connection.Client.Close(); }
        }

        public void Dispose()
        {
            if (_listener != null) _listener.Stop();
            lock (_gate) foreach (var connection in _connections.ToList()) connection.Client.Close();
        }
    }
}
