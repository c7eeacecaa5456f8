/*
 * Drives the private-message calls through CommunityRequestAsync against a loopback backend that
 * chooses its answer by path, then checks the texts that PmMessage and PmPeer derive for display.
 * The second test needs no backend, because those texts come only from the model fields.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Cyvitec.Windows.Models;
using Cyvitec.Windows.Services;
using Xunit;

namespace Cyvitec.Windows.Tests {
    public class MessagesTests {
        [Fact]
        public async Task InboxHistoryAndSendAsTheWindowUsesThem() {
            // The inbox path, any single conversation under it, and everything else (the send) get
            // three different answers.
            using (var backend = new LoopbackBackend(request => Tuple.Create(200,
                request.Path == "api/v1/pm/conversations" ? "{\"ok\":true,\"unread_count\":2,\"retention_days\":30,\"conversations\":[{\"username\":\"sari w\",\"display_name\":\"Sari\",\"last_message\":\"halo\",\"unread_count\":2}]}"
                : request.Path.StartsWith("api/v1/pm/conversations/") ? "{\"ok\":true,\"peer\":{\"username\":\"sari w\"},\"messages\":[{\"message_id\":\"m1\",\"body\":\"halo\",\"created_at\":\"2026-12-01T10:00:00Z\",\"outgoing\":false},{\"message_id\":\"m2\",\"body\":\"hai\",\"outgoing\":true,\"read_at\":\"x\"}]}"
                : "{\"ok\":true}")))
            using (var api = new BackendApiClient()) {
                PmInbox inbox = await api.CommunityRequestAsync<PmInbox>("tok", "pm/conversations", HttpMethod.Get, null, CancellationToken.None);
                Assert.Equal(30, inbox.RetentionDays);
                // The label joins the display name with the unread count: "Sari" with 2 gives
                // "Sari (2)".
                Assert.Equal("Sari (2)", inbox.Conversations[0].Label);

                // The caller escapes the username, so "sari w" reaches the backend as sari%20w.
                PmHistory history = await api.CommunityRequestAsync<PmHistory>("tok", "pm/conversations/" + Uri.EscapeDataString("sari w"), HttpMethod.Get, null, CancellationToken.None);
                Assert.Equal("api/v1/pm/conversations/sari%20w", backend.Requests[1].Path);
                Assert.Equal(2, history.Messages.Length);
                // The messages in the JSON carry no sender name, so SenderName stays null.
                Assert.Null(history.Messages[0].SenderName);

                await api.CommunityRequestAsync<ApiResult>("tok", "pm/send", HttpMethod.Post, new PmSendRequest { MessageId = "id-1", Username = "sari w", Body = "apa kabar" }, CancellationToken.None);
                // The expected body fixes the JSON names and their order. Username goes out as
                // recipient_username and MessageId as message_id.
                Assert.Equal("{\"body\":\"apa kabar\",\"message_id\":\"id-1\",\"recipient_username\":\"sari w\"}", backend.Requests[2].Body);
            }
        }

        [Fact]
        public void MessageAndPeerTextsFollowTheirBranches() {
            // An incoming message shows no delivery checks, and its header starts with "Masuk". A
            // blank sender name gives the initials "?".
            var incoming = new PmMessage { CreatedAt = "kemarin", SenderName = " " };
            Assert.Equal("Masuk · kemarin", incoming.Header);
            Assert.Equal("", incoming.DeliveryChecks);
            Assert.Equal("kemarin", incoming.TimeLabel);
            Assert.Equal("?", incoming.SenderInitials);

            // An outgoing message shows one check until ReadAt is set, then two, and "Dibaca" is
            // added to its header. The initial is the upper-cased first letter of "budi".
            var sent = new PmMessage { Outgoing = true, CreatedAt = "tadi", SenderName = "budi" };
            Assert.Equal("✓", sent.DeliveryChecks);
            Assert.Equal("B", sent.SenderInitials);
            sent.ReadAt = "now";
            Assert.Equal("✓✓", sent.DeliveryChecks);
            Assert.Equal("Anda · tadi · Dibaca", sent.Header);

            // The label keeps a blank display name as it is, but the initials skip it and use the
            // username's first letter. A peer with neither gives "?".
            Assert.Equal(" ", new PmPeer { DisplayName = " ", Username = "sari" }.Label);
            Assert.Equal("S", new PmPeer { DisplayName = " ", Username = "sari" }.Initials);
            Assert.Equal("?", new PmPeer().Initials);
        }
    }
}
