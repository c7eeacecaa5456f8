/*
 * Exercises the backend client's channel calls and the roster ordering. Each API test starts a
 * LoopbackBackend with fixed JSON, calls BackendApiClient, and checks how the JSON keys land on
 * the model fields and which path and query the client requested. The last test calls
 * UserRosterOrder.Order directly with one fixed clock value, so hold deadlines compare
 * predictably.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Cyvitec.Windows.Models;
using Cyvitec.Windows.Services;
using Xunit;

namespace Cyvitec.Windows.Tests {
    public class ChannelTests {
        [Fact]
        public async Task ChannelListReadsSummaries() {
            // The JSON "ch_no" becomes Code and "code" becomes FallbackCode. The answer has no
            // can_moderate key, so CanModerate stays false.
            using (var backend = LoopbackBackend.Json("{\"ok\":true,\"channels\":[{\"id\":4,\"ch_no\":\"CH104\",\"code\":\"C4\",\"name\":\"Lobi\",\"channel_key\":\"/lobi/\",\"logo_url\":\"/logo.png\",\"topic\":\"Santai\",\"is_permanent_operator\":true,\"user_count\":3}]}"))
            using (var api = new BackendApiClient()) {
                ChannelListResponse response = await api.GetChannelsAsync("tok", 2, CancellationToken.None);
                BackendChannelSummary channel = Assert.Single(response.Channels);
                Assert.Equal("CH104", channel.Code);
                Assert.Equal("C4", channel.FallbackCode);
                Assert.Equal("/lobi/", channel.ChannelKey);
                Assert.Equal("/logo.png", channel.LogoUrl);
                Assert.Equal("Santai", channel.Topic);
                Assert.True(channel.IsPermanentOperator);
                Assert.False(channel.CanModerate);
                Assert.Equal(3, channel.UserCount);
                // The listener records the raw URL without its leading slash. The server id 2
                // passed above therefore shows up as the query server_id=2 on the channels path.
                Assert.Equal("api/v1/channels?server_id=2", backend.Requests[0].Path);
            }
        }

        [Fact]
        public async Task PresentationReadsBackgrounds() {
            // The answer has no running_text key, which is why RunningText is expected to be null.
            using (LoopbackBackend.Json("{\"ok\":true,\"background\":{\"id\":9,\"image_url\":\"https://img/bg.png\",\"fit_mode\":\"contain\",\"zoom_percent\":150,\"focus_x\":20,\"focus_y\":80,\"dim_percent\":30},\"stage_background\":{\"id\":10,\"image_url\":\"https://img/st.png\",\"opacity_percent\":70}}"))
            using (var api = new BackendApiClient()) {
                ChannelPresentation presentation = await api.GetPresentationAsync("tok", 2, 4, CancellationToken.None);
                Assert.Equal("contain", presentation.Background.FitMode);
                Assert.Equal(150, presentation.Background.ZoomPercent);
                Assert.Equal(20, presentation.Background.FocusX);
                Assert.Equal(80, presentation.Background.FocusY);
                Assert.Equal(30, presentation.Background.DimPercent);
                Assert.Equal(70, presentation.StageBackground.OpacityPercent);
                Assert.Null(presentation.RunningText);
            }
        }

        [Fact]
        public async Task RosterKeyFallsBackToNameWhenBlank() {
            // A member with online_here set to true is expected to get the presence text "ONLINE
            // DI CH".
            using (var backend = LoopbackBackend.Json("{\"ok\":true,\"members\":[{\"display_name\":\"Budi\",\"online_here\":true}]}"))
            using (var api = new BackendApiClient()) {
                // The channel key is blank. In the roster request the client sends the channel
                // name instead, escaped as Ruang%20Musik, whereas ChannelQuery on its own sends
                // the blank key.
                ChannelRosterResponse roster = await api.GetChannelRosterAsync("tok", 2, new ChannelModel { Id = 4, Name = "Ruang Musik", ChannelKey = " " }, CancellationToken.None);
                Assert.Equal("ONLINE DI CH", roster.Members[0].PresenceText);
                Assert.Equal("api/v1/channels/roster?server_id=2&channel_id=4&channel_key=Ruang%20Musik", backend.Requests[0].Path);
                // ChannelQuery keeps a blank key, as its comment states.
                Assert.EndsWith("channel_key=%20", BackendApiClient.ChannelQuery(2, new ChannelModel { Id = 4, Name = "Ruang Musik", ChannelKey = " " }));
            }
        }

        [Fact]
        public void RosterOrderMovesTalkersOnlyWhenEnabledAndKeepsRowsDuringHold() {
            var now = DateTime.UtcNow;
            var quiet = new UserModel { Id = 1, Username = "a" };
            var talker = new UserModel { Id = 2, Username = "b", IsTalking = true };
            var host = new UserModel { Id = 3, Username = "c", IsHost = true };
            // No hold deadlines and no rank table, so only talking and host flags affect the first
            // two orderings.
            var none = new Dictionary<int, DateTime>();
            var ranks = new Dictionary<string, int>();

            // With talkers moved up, talker 2 leads, then host 3, then quiet 1. With that switch
            // off, host 3 leads and 1 stays ahead of 2.
            Assert.Equal(new[] { 2, 3, 1 }, UserRosterOrder.Order(new[] { quiet, talker, host }, new int[0], none, now, true, ranks).Select(u => u.Id));
            Assert.Equal(new[] { 3, 1, 2 }, UserRosterOrder.Order(new[] { quiet, talker, host }, new int[0], none, now, false, ranks).Select(u => u.Id));

            var joined = new UserModel { Id = 4, Username = "d", IsHost = true };
            var holds = new Dictionary<int, DateTime> { { 4, now.AddSeconds(3) } };
            // User 4 has a hold that ends three seconds after now, and the previous order 1, 2, 3
            // is passed in. The earlier rows keep that order even though 2 talks and 3 is a host,
            // and the new user 4 is placed last despite being a host.
            Assert.Equal(new[] { 1, 2, 3, 4 }, UserRosterOrder.Order(new[] { quiet, talker, host, joined }, new[] { 1, 2, 3 }, holds, now, true, ranks).Select(u => u.Id));
        }
    }
}
