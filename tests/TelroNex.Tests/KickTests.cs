/*
 * Runs the Kick chat code against a local KickChatServer on a free loopback port, and points the
 * static KickChatClient.EndpointFormat at it for each test. The constructor saves the old format
 * and starts the server. Dispose stops the server and restores the format, so each test relies on
 * xUnit building a fresh instance. Tests either build a Harness with Kick enabled and a chatroom
 * id, or drive a KickChatClient directly. They poll SubscriberCount to learn when a client has
 * joined or left a chatroom.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using KickChat;
using KickServer;
using Xunit;

namespace TelroNex.Tests
{
    /// <summary>Kick chat through the Kick stand-in on a free port.</summary>
    public class KickTests : IDisposable
    {
        /// <summary>
        /// Read before the constructor overwrites the static format, so Dispose can put back
        /// whatever value other tests expect.
        /// </summary>
        readonly string endpoint = KickChatClient.EndpointFormat;
        readonly KickChatServer server;

        public KickTests()
        {
            // Binding to port 0 makes the OS pick an unused port. The listener is stopped at once
            // so the server can bind that same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            server = new KickChatServer(port);
            server.Start();
            // Only the host and port are fixed here; the {1} placeholder is left for
            // KickChatClient to fill when it formats the address.
            KickChatClient.EndpointFormat = "ws://127.0.0.1:" + port + "/app/{1}?protocol=7&client=js&version=8.4.0&flash=false";
        }

        public void Dispose()
        {
            server.Stop();
            KickChatClient.EndpointFormat = endpoint;
        }

        static Harness Kick(string chatroomId)
        {
            // The chatroom id goes in as raw config text, so invalid values such as "0" or "abc"
            // reach the plugin's own validation.
            var h = new Harness(true, null, "Kick.Enabled = true", "Kick.ChatroomId = " + chatroomId);
            h.World.RealTime = true;
            return h;
        }

        [Fact]
        public void KickChatMessageSpawnsAndOtherEventTypesAreNotQueued()
        {
            using (var h = Kick("42"))
            {
                h.World.Land();
                h.World.SetInside("Alice", true);
                Assert.True(h.WaitFor(() => server.SubscriberCount(42) == 1));

                // A send with the "reply" type must neither spawn nor be logged, even after half a
                // second. This shows only the plain message below is treated as a chat command.
                server.Send(42, "replier", "!spawn bracken", "reply");
                h.World.Wait(0.5f);
                Assert.Empty(h.World.Rounds.SpawnedEnemies);
                Assert.False(h.Logged("replier"));

                server.Send(42, "viewer", "!spawn bracken");
                Assert.True(h.WaitFor(() => h.World.Rounds.SpawnedEnemies.Count == 1, 5));
                // The chat alias "bracken" resolves to the enemy type named Flowerman.
                Assert.Equal("Flowerman", h.World.Rounds.SpawnedEnemies[0].enemyType.enemyName);
                Assert.True(h.Logged("[spawned] Flowerman for viewer"));
            }
            // The plugin's destruction stops the client.
            Assert.True(SpinWaitFor(() => server.SubscriberCount(42) == 0));
        }

        [Fact]
        public void ChatroomIdMustBeAPositiveNumber()
        {
            // Zero fails the positive check and "abc" fails the number check; both must log the
            // same warning and never connect.
            foreach (string id in new[] { "0", "abc" })
            {
                using var h = Kick(id);
                h.World.Wait(0.5f);
                Assert.True(h.Logged("Kick chat is enabled, but Kick.ChatroomId is empty or invalid; the connection remains disabled."));
                Assert.False(h.Logged("Kick chat connected."));
            }
        }

        [Fact]
        public void ReconnectKickButtonConnectsToTheChatroomSavedNow()
        {
            using var h = Kick("42");
            Assert.True(h.WaitFor(() => server.SubscriberCount(42) == 1));
            // Saving a new id does not move the client by itself; only the button reconnects. The
            // wait checks that it both left 42 and joined 43.
            h.World.Set("Kick.ChatroomId", "43");
            h.World.Click("Reconnect Kick");
            Assert.True(h.WaitFor(() => server.SubscriberCount(43) == 1 && server.SubscriberCount(42) == 0));
        }

        [Fact]
        public void ClientJoinsSplitFramesAndResubscribesAfterADrop()
        {
            var received = new BlockingCollection<KickMessage>();
            var client = new KickChatClient(42, "key", "us2", null);
            client.OnMessage += received.Add;
            client.Start();
            try
            {
                Assert.True(SpinWaitFor(() => server.SubscriberCount(42) == 1));
                // With SplitFrames each frame arrives in pieces. The exact match on text, type and
                // badges shows the client rejoins them, including the non-ASCII letters.
                server.SplitFrames = true;
                server.Send(42, "çiğdem", "!spawn örümcek ğüşı", "message", new[] { "moderator" });
                Assert.True(received.TryTake(out KickMessage message, 5000));
                Assert.Equal(("çiğdem", "!spawn örümcek ğüşı", "message"), (message.Username, message.Content, message.MessageType));
                Assert.Equal(new[] { "moderator" }, message.BadgeTypes);

                server.DropAll();
                // Reconnects after its 3 s delay.
                Assert.True(SpinWaitFor(() => server.SubscriberCount(42) == 0));
                // Eight seconds leaves room, beyond the reconnect delay, for connecting and
                // subscribing again.
                Assert.True(SpinWaitFor(() => server.SubscriberCount(42) == 1, 8));
                server.Send(42, "viewer", "after the drop");
                Assert.True(received.TryTake(out message, 5000));
                Assert.Equal("after the drop", message.Content);
            }
            finally { client.Stop(); }
        }

        /// <summary>
        /// SpinUntil returns false on timeout instead of throwing, so every caller wraps it in
        /// Assert.True.
        /// </summary>
        static bool SpinWaitFor(Func<bool> condition, double seconds = 5) =>
            System.Threading.SpinWait.SpinUntil(condition, TimeSpan.FromSeconds(seconds));
    }
}
