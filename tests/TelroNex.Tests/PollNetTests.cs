/*
 * Checks that PollNet copies poll HUD state from a host to a client over Unity Netcode named
 * messages, with both NetworkManagers in one process. Until runs frames. On each frame the host's
 * PollNet sends hostState and must itself return Hidden, and the client's PollNet returns the
 * state to show, which is stored in seen while sounds are counted. Send writes raw "TelroNex.Poll"
 * messages field by field to test what the client rejects. Flush waits on a marker message to be
 * sure everything sent earlier has arrived.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace TelroNex.Tests
{
    public class PollNetTests : IDisposable
    {
        // A host and a client manager in this process, each with its own PollNet; frames deliver.
        readonly NetworkManager host = new GameObject("Host").AddComponent<NetworkManager>();
        readonly NetworkManager client;
        readonly PollNet hostNet = new PollNet(_ => { });
        readonly PollNet clientNet;
        readonly List<string> log = new List<string>();
        PollHudState hostState = PollHudState.Hidden, seen = PollHudState.Hidden;
        int sounds, markers;

        public PollNetTests()
        {
            // Only the client's log is kept, for the protocol-version warning.
            clientNet = new PollNet(log.Add);
            host.StartHost(0);
            client = new GameObject("Client").AddComponent<NetworkManager>();
            client.StartClient(host.ListenPort);
            client.CustomMessagingManager.RegisterNamedMessageHandler("Test.Marker", (sender, reader) => markers++);
            // The client has finished connecting once it has id 1; 20 s leaves ample headroom.
            Until(_ => client.LocalClientId == 1, 20f);
            Assert.Equal(1ul, client.LocalClientId);
        }

        public void Dispose()
        {
            UnityEngine.Object.Destroy(client.gameObject);
            UnityEngine.Object.Destroy(host.gameObject);
        }

        /// <summary>Runs frames (host sends hostState, client shows into seen) until done; returns the seconds run.</summary>
        float Until(Func<PollHudState, bool> done, float seconds = 5f)
        {
            float t = 0f;
            // The 1e-4 margin keeps float drift from adding one extra 0.05 s frame, so the
            // returned time is a whole number of frames.
            for (; t < seconds - 1e-4f && !done(seen); t += 0.05f)
            {
                Thread.Sleep(5);
                EngineLoop.Frame(0.05f);
                // Every frame asserts that the host's own returned state is Hidden.
                Assert.Equal(PollHudPhase.Hidden, hostNet.Update(host, true, hostState, true, true, () => { }).Phase);
                // The client passes Hidden as its own state, so anything it shows came from the
                // network.
                seen = clientNet.Update(client, true, PollHudState.Hidden, true, true, () => sounds++);
            }
            return t;
        }

        /// <summary>Runs frames until everything the host sent before now has been delivered.</summary>
        void Flush()
        {
            int before = markers;
            // The marker is sent after the earlier messages. Its arrival and one more frame mean
            // those messages have been handled.
            host.CustomMessagingManager.SendNamedMessageToAll("Test.Marker", new FastBufferWriter(4, Allocator.Temp));
            Until(_ => markers > before, 20f);
            Until(_ => false, 0.05f);
        }

        void Send(int version, int sequence, PollHudPhase phase, string option1, string option2, int winner = -1, PollResultKind kind = PollResultKind.None)
        {
            // The field order must match what PollNet reads. Strings are written as a byte length
            // followed by UTF-8 bytes.
            var w = new FastBufferWriter(1024, Allocator.Temp);
            void Int(int value) => w.WriteValueSafe(in value);
            void Str(string text) { byte[] bytes = Encoding.UTF8.GetBytes(text); Int(bytes.Length); w.WriteBytesSafe(bytes); }
            float seconds = 10f;
            Int(version); Int(sequence); Int((int)phase); Str(option1); Str(option2); Int(1); Int(2);
            w.WriteValueSafe(in seconds);
            Str(""); Int(-1); Int(winner); Int(1); Int(2); Int((int)kind); Str(""); Int(0);
            host.CustomMessagingManager.SendNamedMessageToAll("TelroNex.Poll", w);
        }

        [Fact]
        public void HostPollReachesTheClientOpenThenAsResultWithOneSoundEachAndLongTextCut()
        {
            hostState = new PollHudState { Phase = PollHudPhase.Open, Option1 = "Flowerman", Option2 = "\u001FDalvatixItem:Shovel", Votes1 = 1, Votes2 = 2,
                SecondsLeft = 12.5f, LatestVoteUsername = new string('z', 200), LatestVoteOptionIndex = 1, WinnerIndex = -1 };
            Until(s => s.Phase == PollHudPhase.Open);
            // A 200-character name arrives cut to 128 characters; every other field arrives
            // unchanged.
            Assert.Equal(("Flowerman", "\u001FDalvatixItem:Shovel", 1, 2, 12.5f, new string('z', 128), 1),
                (seen.Option1, seen.Option2, seen.Votes1, seen.Votes2, seen.SecondsLeft, seen.LatestVoteUsername, seen.LatestVoteOptionIndex));
            hostState.Votes1 = 3;
            Until(s => s.Votes1 == 3);
            // A change of votes updates the display but plays no new sound; only the opening
            // played one.
            Assert.Equal((3, 1), (seen.Votes1, sounds));

            hostState = new PollHudState { Phase = PollHudPhase.Result, Option1 = "Flowerman", Option2 = "Shovel", Votes1 = 3, Votes2 = 2,
                WinnerIndex = 0, ResultKind = PollResultKind.SpawnFailed, FailureReason = PollFailureReasonCode.Cooldown, TargetPlayerName = "Alice" };
            Until(s => s.Phase == PollHudPhase.Result);
            // The move to Result plays the second sound.
            Assert.Equal((0, PollResultKind.SpawnFailed, PollFailureReasonCode.Cooldown, "Alice", 3, 2, 2),
                (seen.WinnerIndex, seen.ResultKind, seen.FailureReason, seen.TargetPlayerName, seen.Votes1, seen.Votes2, sounds));
        }

        [Fact]
        public void ClientIgnoresAnotherVersionAStaleSequenceAnOpenPollWithoutNamesAndAResultWithoutWinner()
        {
            // Version 1 with sequence 50 is accepted and becomes the baseline.
            Send(1, 50, PollHudPhase.Open, "A", "B");
            Until(s => s.Option1 == "A");
            // Four messages are ignored: version 2, which is also logged; sequence 40, which is
            // older than 50; an open poll with an empty name; and a Spawned result with no winner.
            Send(2, 60, PollHudPhase.Open, "C", "D");
            Send(1, 40, PollHudPhase.Open, "C", "D");
            Send(1, 61, PollHudPhase.Open, "C", "");
            Send(1, 62, PollHudPhase.Result, "C", "D", -1, PollResultKind.Spawned);
            Flush();
            Assert.Equal((PollHudPhase.Open, "A", "B"), (seen.Phase, seen.Option1, seen.Option2));
            Assert.Contains(log, line => line.Contains("protocol version 2"));

            // A skipped result needs no winner, and the ignored messages did not move the sequence on.
            Send(1, 51, PollHudPhase.Result, "A", "B", -1, PollResultKind.NoVotesSkipped);
            // Sequence 51 is still accepted, so the rejected 60 to 62 left the baseline at 50.
            Until(s => s.Phase == PollHudPhase.Result);
            Assert.Equal(PollResultKind.NoVotesSkipped, seen.ResultKind);
        }

        [Fact]
        public void ClientDropsAnOpenPollThreeSecondsAfterTheLastUpdateAndAResultAfterEight()
        {
            hostState = new PollHudState { Phase = PollHudPhase.Open, Option1 = "A", Option2 = "B", WinnerIndex = -1 };
            Until(s => s.Phase == PollHudPhase.Open);
            // While the host keeps sending the open poll, the client shows it for the full 4 s.
            Assert.Equal(4f, Until(s => s.Phase != PollHudPhase.Open, 4f), 2);
            hostState.Votes1 = 5;
            Until(s => s.Votes1 == 5);
            hostState = PollHudState.Hidden;
            // Once the host stops, the client clears the open poll 3 s after the last update.
            Assert.InRange(Until(s => s.Phase == PollHudPhase.Hidden, 5f), 2.95f, 3.1f);

            hostState = new PollHudState { Phase = PollHudPhase.Result, Option1 = "A", Option2 = "B", WinnerIndex = 1, ResultKind = PollResultKind.Spawned };
            Until(s => s.Phase == PollHudPhase.Result);
            // A result stays shown for 8 s after its last update.
            Assert.InRange(Until(s => s.Phase == PollHudPhase.Hidden, 10f), 7.9f, 8.1f);
        }
    }
}
