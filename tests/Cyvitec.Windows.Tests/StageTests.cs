/*
 * Tests stage appreciation: StageProtocol's text encoding of a like or reaction with its receipt,
 * and which stage and receipt a StageEvent matches. It also tests the cooldown error of the
 * reactions call, AudioMeterState's peak, clip and decay timing, and RemoteTxTransitions'
 * detection that a talker stopped transmitting.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Cyvitec.Windows.Models;
using Cyvitec.Windows.Services;
using Xunit;

namespace Cyvitec.Windows.Tests {
    public class StageTests {
        /// <summary>
        /// 60 + 4 characters gives the 64 lowercase hex characters a receipt is expected to have.
        /// </summary>
        private static readonly string Receipt = new string('a', 60) + "0f9e";

        [Fact]
        public void ProtocolEncodesAndDecodesLikesAndReactions() {
            bool like;
            Assert.Equal(Receipt, StageProtocol.Decode(StageProtocol.Encode(Receipt, true), out like));
            Assert.True(like);
            Assert.Equal(Receipt, StageProtocol.Decode(StageProtocol.Encode(Receipt, false), out like));
            Assert.False(like);

            // Decoding rejects an uppercased receipt, and also text with no closing part after the
            // receipt; both give null.
            Assert.Null(StageProtocol.Decode(StageProtocol.ReactionPrefix + Receipt.ToUpperInvariant() + "]]", out like));
            Assert.Null(StageProtocol.Decode(StageProtocol.ReactionPrefix + Receipt, out like));
            // Encode refuses a receipt of the wrong form before building any text.
            Assert.Throws<ArgumentException>(() => StageProtocol.Encode("abc", false));
        }

        [Fact]
        public void EventMatchesOnlyItsOwnStageAndReceipt() {
            var stage = new StageEvent { ServerId = 1, ChannelId = 2, SenderId = 3, Receipt = Receipt };
            // A null receipt matches any receipt; server, channel and sender must all agree.
            Assert.True(stage.Matches(1, 2, 3, null));
            Assert.True(stage.Matches(1, 2, 3, Receipt));
            Assert.False(stage.Matches(1, 2, 4, null));
            Assert.False(stage.Matches(1, 2, 3, new string('b', 64)));
            // An event whose own receipt is malformed never matches, even with a null receipt.
            Assert.False(new StageEvent { ServerId = 1, ChannelId = 2, SenderId = 3, Receipt = "bukan" }.Matches(1, 2, 3, null));
        }

        [Fact]
        public async Task CooldownGivesWaitMessage() {
            using (var backend = new LoopbackBackend(_ => Tuple.Create(429, "{\"ok\":false,\"error\":\"cooldown\",\"retry_after_seconds\":30}")))
            using (var api = new BackendApiClient()) {
                var error = await Assert.ThrowsAsync<BackendApiException>(() => api.CommunityRequestAsync<StageResult>("tok", "stage/reactions", HttpMethod.Post, new StageRequest { ServerId = 1, ChannelId = 2, SenderId = 3, Action = 5 }, CancellationToken.None));
                Assert.Equal("Tunggu sebelum mengirim apresiasi lagi. Coba lagi dalam 30 detik.", error.Message);
                // Keys come out in alphabetical order, not in the order the properties were set.
                Assert.Equal("{\"action\":5,\"channel_id\":2,\"sender_id\":3,\"server_id\":1}", backend.Requests[0].Body);
            }
        }

        [Fact]
        public void MeterHoldsClipAndDecays() {
            var meter = new AudioMeterState();
            var now = new DateTime(2026, 1, 1);
            // Before a source is set, observed PCM leaves the peaks at 0.
            meter.ObservePcm(new short[] { 100, 100 }, 2, 2, now);
            Assert.Equal(0, meter.LeftPeak);

            meter.SetSource(AudioMeterSource.Input, 7);
            // short.MinValue on the left clips. The right sample gives 1638 / 32768 ≈ 0.05.
            meter.ObservePcm(new short[] { short.MinValue, 1638 }, 2, 2, now);
            Assert.True(meter.LeftClipped);
            Assert.False(meter.RightClipped);
            Assert.Equal(0.05, meter.RightPeak, 3);

            // After 500 ms the left peak has decayed to 0, but the clip flag is held longer; by
            // 1.3 s it has cleared.
            meter.Advance(now.AddMilliseconds(500));
            Assert.Equal(0, meter.LeftPeak);
            Assert.True(meter.LeftClipped);
            meter.Advance(now.AddSeconds(1.3));
            Assert.False(meter.LeftClipped);
        }

        [Fact]
        public void RemoteTxStopReportedOncePerTalker() {
            var transitions = new RemoteTxTransitions();
            Assert.False(transitions.Observe(4, "budi", true));
            // Only the change from transmitting to not transmitting reports true, and only once.
            Assert.True(transitions.Observe(4, "budi", false));
            Assert.False(transitions.Observe(4, "budi", false));

            transitions.Observe(4, "budi", true);
            // The stop is tied to the talker name; a stop for a name that never started reports
            // false.
            Assert.False(transitions.Observe(4, "sari", false));
        }
    }
}
