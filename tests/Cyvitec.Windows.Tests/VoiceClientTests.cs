/*
 * Tests TeamTalkVoiceClient against a VoiceServer with a root channel and a Lobi child channel.
 * The tests cover connecting, channel lists with private rooms folded, joining, transmitting under
 * channel policy, stage control and private messages between two clients, per-user local audio and
 * disconnects. Each action is followed by Pump, because server replies reach the client only while
 * the dispatcher runs. xUnit builds a new instance per test, so each test gets its own server and
 * clients.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using BearWare;
using Cyvitec.Windows.Models;
using Cyvitec.Windows.Voice;
using StandInServer;
using Xunit;

namespace Cyvitec.Windows.Tests {
    /// <summary>
    /// TeamTalkVoiceClient as MainWindow drives it, against the stand-in voice server started here on
    /// a free loopback port; its own message timer runs while Pump runs the dispatcher.
    /// </summary>
    public class VoiceClientTests : IDisposable {
        /// <summary>
        /// Every client made by Connect is kept here so that Dispose can release it.
        /// </summary>
        private readonly List<TeamTalkVoiceClient> _clients = new List<TeamTalkVoiceClient>();
        /// <summary>
        /// The root channel has an empty name; clients are expected to show it as ROOT CH.
        /// </summary>
        private readonly VoiceServer _server = new VoiceServer(new[] {
            new ChannelRecord { Id = 1, Name = "" },
            new ChannelRecord { Id = 2, ParentId = 1, Name = "Lobi", Topic = "Santai" } });
        private const int _lobby = 2;

        /// <summary>
        /// Port 0 lets the server pick a free port, which Connect reads back from _server.Port.
        /// </summary>
        public VoiceClientTests() {
            _server.Start(0);
        }

        /// <summary>
        /// Clients are disposed before the server they are connected to.
        /// </summary>
        public void Dispose() {
            foreach (TeamTalkVoiceClient client in _clients) client.Dispose();
            _server.Dispose();
        }

        // Connects with the voice login that connect-config would have issued; "tamu" gets none.
        private TeamTalkVoiceClient Connect(string username) {
            // The same password is issued here and sent below; tamu gets no login, so its sign-in
            // fails.
            if (username != "tamu") _server.IssueLogin(username, "rahasia-" + username);
            var client = new TeamTalkVoiceClient();
            _clients.Add(client);
            // TCP and UDP share the server's single port.
            client.Configure(new ServerConnectConfig { Name = "Utama", Host = "127.0.0.1", TcpPort = _server.Port, UdpPort = _server.Port, Username = username, Nickname = username.ToUpperInvariant(), Password = "rahasia-" + username });
            client.Connect();
            return client;
        }

        private TeamTalkVoiceClient JoinLobby(string username) {
            TeamTalkVoiceClient client = Connect(username);
            // This first Pump lets the login and channel list arrive; otherwise Single finds no
            // lobby.
            Pump();
            client.JoinChannel(client.Channels.Single(channel => channel.Id == _lobby));
            Pump();
            return client;
        }

        private static void Pump() {
            var frame = new DispatcherFrame();
            Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
            // After 300 ms a thread-pool timer posts, at Background priority, a callback that ends
            // the frame. Until then PushFrame keeps running queued client work.
            using (new Timer(_ => dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => frame.Continue = false)), null, 300, Timeout.Infinite))
                Dispatcher.PushFrame(frame);
        }

        [Fact]
        public void ConnectListsChannelsWithPrivateRoomsFolded() {
            // A channel under the lobby with this name is a private room; it must not appear in
            // the list.
            int room = _server.AddChannel(_lobby, "__SBR_PRIVATE_CP7");
            TeamTalkVoiceClient budi = Connect("budi");
            // Connect only starts the connection; the Connected state arrives through the
            // dispatcher.
            Assert.Equal(VoiceConnectionState.Connecting, budi.ConnectionState);
            Pump();
            Assert.Equal(VoiceConnectionState.Connected, budi.ConnectionState);
            Assert.Equal(new[] { "ROOT CH", "Lobi" }, budi.Channels.Select(channel => channel.Name));

            TeamTalkVoiceClient sari = Connect("sari");
            Pump();
            sari.JoinChannel(new ChannelModel { Id = room });
            Pump();
            // Joining the private room leaves the client's active channel reported as the lobby,
            // and the lobby's user count includes that user.
            Assert.Equal(_lobby, sari.ActiveChannel.Id);
            Assert.Equal(1, budi.Channels.Single(channel => channel.Id == _lobby).UserCount);
        }

        [Fact]
        public void JoinFillsActiveChannelAndUsers() {
            TeamTalkVoiceClient budi = JoinLobby("budi");
            JoinLobby("sari");
            // The extra Pump lets the first client receive the second client's join.
            Pump();
            Assert.Equal("Lobi", budi.ActiveChannel.Name);
            Assert.Equal(new[] { "budi", "sari" }, budi.Users.Select(user => user.Username).OrderBy(name => name));
        }

        [Fact]
        public void TransmitFollowsChannelPolicy() {
            TeamTalkVoiceClient budi = JoinLobby("budi");
            TeamTalkVoiceClient sari = JoinLobby("sari");
            // With the first policy flag set, StartTransmit does nothing.
            budi.ApplyChannelPolicy(true, false, false);
            budi.StartTransmit();
            Assert.False(budi.IsTransmitting);

            budi.ApplyChannelPolicy(false, false, false);
            budi.StartTransmit();
            Assert.True(budi.IsTransmitting);
            Pump();
            // The talking state reaches the other client only after a Pump.
            Assert.True(sari.Users.Single(user => user.Username == "budi").IsTalking);
            Assert.Equal("budi", sari.ActiveSpeaker.Username);
        }

        [Fact]
        public void StageControlReachesTheOtherClientInTheSameChannel() {
            TeamTalkVoiceClient budi = JoinLobby("budi");
            TeamTalkVoiceClient sari = Connect("sari");
            Pump();
            string like = StageProtocol.Encode(new string('c', 64), true);
            // Sending fails while the recipient is not in the sender's channel.
            Assert.False(budi.SendStageControl(sari.MyUserId, "sari", like));

            sari.JoinChannel(sari.Channels.Single(channel => channel.Id == _lobby));
            Pump();
            StageControlMessage received = null;
            sari.StageControlReceived += (sender, message) => received = message;
            // Sending fails when the username does not match the user with that id.
            Assert.False(budi.SendStageControl(sari.MyUserId, "orang-lain", like));
            Assert.True(budi.SendStageControl(sari.MyUserId, "sari", like));
            Pump();
            Assert.True(received.IsLike);
            Assert.Equal("budi", received.Username);
            Assert.Equal(new string('c', 64), received.Receipt);
        }

        [Fact]
        public void PrivateMessageNudgesTheRecipient() {
            TeamTalkVoiceClient budi = JoinLobby("budi");
            TeamTalkVoiceClient sari = JoinLobby("sari");
            int nudges = 0;
            sari.MessageReceived += (sender, args) => nudges++;
            Assert.False(budi.SendPrivateMessage("andi", "halo"));
            // An unknown username fails, while the uppercased name of a present user is accepted,
            // so the lookup ignores case.
            Assert.True(budi.SendPrivateMessage("SARI", "halo"));
            Pump();
            Assert.Equal(1, nudges);
        }

        [Fact]
        public void LocalAudioReachesOnlyTheSameUser() {
            TeamTalkVoiceClient budi = JoinLobby("budi");
            JoinLobby("sari");
            Pump();
            UserModel sari = budi.Users.Single(user => user.Username == "sari");
            // An id paired with a different username is ignored, so nothing is muted.
            budi.SetUserAudio(new UserModel { Id = sari.Id, Username = "andi" }, true, 10);
            Assert.False(budi.Users.Single(user => user.Id == sari.Id).LocalMuted);

            budi.SetUserAudio(sari, true, 40);
            UserModel updated = budi.Users.Single(user => user.Id == sari.Id);
            Assert.True(updated.LocalMuted);
            Assert.Equal(40, updated.LocalVolume);
        }

        [Fact]
        public void LoginErrorDisconnects() {
            TeamTalkVoiceClient tamu = Connect("tamu");
            Pump();
            Assert.Equal(VoiceConnectionState.Disconnected, tamu.ConnectionState);
            // A failed login ends in Disconnected and leaves a readable LastError.
            Assert.Equal("Username atau password TeamTalk tidak benar.", tamu.LastError);
        }

        [Fact]
        public void LostConnectionClearsChannelsAsDisconnectDoes() {
            TeamTalkVoiceClient budi = JoinLobby("budi");
            Assert.NotEmpty(budi.Channels);
            // Dropping the user on the server side must clear the active channel, channels and
            // users, as Disconnect does.
            _server.DropUser("budi");
            Pump();
            Assert.Equal(VoiceConnectionState.Disconnected, budi.ConnectionState);
            Assert.Null(budi.ActiveChannel);
            Assert.Empty(budi.Channels);
            Assert.Empty(budi.Users);
        }

        [Fact]
        public void PreviewClientAnnouncesDisconnect() {
            // MockVoiceClient must raise StateChanged so that its last reported state is
            // Disconnected.
            var preview = new MockVoiceClient();
            var seen = new List<VoiceConnectionState>();
            preview.StateChanged += (sender, e) => seen.Add(preview.ConnectionState);
            preview.Connect();
            preview.Disconnect();
            Assert.Equal(VoiceConnectionState.Disconnected, seen.Last());
        }
    }
}
