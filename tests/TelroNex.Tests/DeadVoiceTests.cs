/*
 * Tests dead voice windows in a simulated Harness world. Start switches the feature on and sets
 * every related setting through Set, which records each old value so that Dispose puts them all
 * back. The tests then kill a player with a command, advance simulated time, and check the voice
 * volume, the audio source's position, distances and volume, the camera and the status text. With
 * interval 2 and talk 1, a window is open from 2 to 3 seconds after death. The last test runs a
 * second NetworkManager in the same process as a client and sends it hand-built settings messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using TelroNex.DeadVoice;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace TelroNex.Tests
{
    /// <summary>Dead voice windows through the plugin's Harmony patch and Runner. The settings
    /// live in the first plugin's config, so each test sets them and puts them back.</summary>
    public class DeadVoiceTests : IDisposable
    {
        readonly List<Action> restore = new List<Action>();

        void Set<T>(ConfigEntry<T> entry, T value)
        {
            T old = entry.Value;
            // Inserted at the front so undos run newest first; an entry set twice ends on its
            // original value.
            restore.Insert(0, () => entry.Value = old);
            entry.Value = value;
        }

        public void Dispose() { foreach (Action undo in restore) undo(); }

        Harness Start(float interval, float talk, bool firstWindowOnDeath)
        {
            var h = new Harness();
            Set(DeadVoiceFeature.EnabledSetting, true);
            Set(DeadVoiceFeature.IntervalSeconds, interval);
            Set(DeadVoiceFeature.TalkSeconds, talk);
            Set(DeadVoiceFeature.FirstWindowOnDeath, firstWindowOnDeath);
            Set(DeadVoiceFeature.DeadVoiceVolume, 0.6f);
            Set(DeadVoiceFeature.SpatialVoice, true);
            Set(DeadVoiceFeature.RangeScale, 0.5f);
            Set(DeadVoiceFeature.VolumeScale, 0.25f);
            Set(DeadVoiceFeature.ShowHud, true);
            Set(DeadVoiceFeature.FocusCameraOnBody, true);
            // Lets the new settings reach the plugin before the test acts.
            h.World.Wait(0.1f);
            return h;
        }

        [Fact]
        public void DeadPlayerIsHeardFromTheBodyOnlyInTheWindow()
        {
            using var h = Start(2f, 1f, false);
            var bob = h.World.Player("Bob");
            AudioSource voice = bob.currentVoiceChatAudioSource;
            Vector3 spot = voice.transform.position;
            h.World.Command("die Bob");
            Transform torso = bob.deadBody.bodyParts[0].transform;
            // The torso is moved away from the voice's start spot, so the source's move onto the
            // body can be seen.
            torso.position = new Vector3(7f, 0f, 3f);

            // 1.85 s after death is just before the window opens at 2 s.
            h.World.Wait(1.85f);
            Assert.Equal(0f, bob.voicePlayerState.Volume);
            Assert.DoesNotContain("Dead voices", h.World.Status());

            // At 2.15 s the window is open. Volume is DeadVoiceVolume 0.6 and the source's volume
            // is VolumeScale 0.25. The game's distances of 2 and 50 times RangeScale 0.5 give 1
            // and 25.
            h.World.Wait(0.3f);
            Assert.Equal(0.6f, bob.voicePlayerState.Volume);
            Assert.Equal(torso.position, voice.transform.position);
            Assert.Equal((1f, 25f, 0.25f, 1f, false), (voice.minDistance, voice.maxDistance, voice.volume, voice.spatialBlend, bob.currentVoiceChatIngameSettings.set2D));
            Assert.Contains("dead voice: Dead voices are on: Bob (1s)", h.World.Status());

            // At 3.15 s the window has closed: the source returns to its spot and to the game's 2,
            // 50 and volume 1.
            h.World.Wait(1f);
            Assert.Equal(0f, bob.voicePlayerState.Volume);
            Assert.Equal((spot, 2f, 50f, 1f), (voice.transform.position, voice.minDistance, voice.maxDistance, voice.volume));
            Assert.Contains("dead voice: -", h.World.Status());
        }

        [Fact]
        public void FirstWindowOpensAtDeathAndTurningOffGivesBackTheGameVoice()
        {
            using var h = Start(5f, 2f, true);
            var bob = h.World.Player("Bob");
            AudioSource voice = bob.currentVoiceChatAudioSource;
            h.World.Command("die Bob");
            // FirstWindowOnDeath opens a window at once, with no wait for the interval.
            h.World.Wait(0.05f);
            Assert.Equal(0.6f, bob.voicePlayerState.Volume);
            Assert.Equal(0.25f, voice.volume);

            // Set directly rather than through Set, because Set already recorded the original
            // value, which Dispose restores.
            DeadVoiceFeature.EnabledSetting.Value = false;
            h.World.Wait(0.1f);
            Assert.Equal((0f, 1f, false), (bob.voicePlayerState.Volume, voice.spatialBlend, bob.currentVoiceChatIngameSettings.set2D));
            Assert.Equal((2f, 50f, 1f), (voice.minDistance, voice.maxDistance, voice.volume));
            Assert.Contains("dead voice: -", h.World.Status());
        }

        [Fact]
        public void DeadLocalPlayerSeesTheCountdownAndTheCameraStaysOnTheBodyInTheWindow()
        {
            using var h = Start(2f, 3f, false);
            var alice = h.World.Player("Alice");
            h.World.Command("die Alice");
            // Interval 2 and talk 3: at 1.8 s, 0.2 s remain before the window, shown as 0:01.
            h.World.Wait(1.8f);
            Assert.Contains("dead voice: The living can't hear you | Next window: 0:01", h.World.Status());
            // The game has moved the camera on to the living player by now.
            Assert.Equal("Bob", alice.spectatedPlayerScript.playerUsername);

            // At 4.2 s the window from 2 to 5 s is open with 0.8 s left, shown as 1s.
            h.World.Wait(2.4f);
            Assert.Contains("dead voice: THE LIVING CAN HEAR YOU - 1s", h.World.Status());
            Assert.Equal("Alice", alice.spectatedPlayerScript.playerUsername);
        }

        [Fact]
        public void SettingsMessageOfAnotherVersionIsIgnoredAndNonFiniteValuesFallBack()
        {
            using var h = Start(300f, 30f, false);
            // Real time is needed because the second manager connects over a real socket.
            h.World.RealTime = true;
            // A second manager in this process joins the world's host as a client; the plugin
            // follows NetworkManager.Singleton, so it now runs as that client.
            var clientObject = new GameObject("ClientNetworkManager");
            try
            {
                clientObject.AddComponent<NetworkManager>().StartClient(h.World.Network.ListenPort);
                h.World.Wait(0.2f);
                // Writes the fields in the order the plugin reads them: version, a flag, interval,
                // talk, two more flags and two floats.
                void Send(int version, float interval, float talk)
                {
                    var writer = new FastBufferWriter(32, Unity.Collections.Allocator.Temp);
                    writer.WriteValueSafe(version);
                    writer.WriteValueSafe(true);
                    writer.WriteValueSafe(interval);
                    writer.WriteValueSafe(talk);
                    writer.WriteValueSafe(false);
                    writer.WriteValueSafe(true);
                    writer.WriteValueSafe(0.5f);
                    writer.WriteValueSafe(0.5f);
                    // Client id 1 is the second manager in this process.
                    h.World.Network.CustomMessagingManager.SendNamedMessage("TelroNex.DeadVoiceSettings", 1, writer);
                    h.World.Wait(0.2f);
                }

                // Sent twice, yet only one log line is expected, so a version mismatch is logged
                // once.
                Send(3, 2f, 1f);
                Send(3, 2f, 1f);
                Assert.Equal((300f, 30f), (DeadVoiceFeature.EffectiveInterval, DeadVoiceFeature.EffectiveTalk));
                Assert.Single(h.Log, line => line.Contains("DeadVoice settings message has protocol version 3, this client has 2"));

                // The matching version 2 is accepted, and the infinite interval and NaN talk are
                // expected to fall back to 0 and 1.
                Send(2, float.PositiveInfinity, float.NaN);
                Assert.Equal((0f, 1f), (DeadVoiceFeature.EffectiveInterval, DeadVoiceFeature.EffectiveTalk));
            }
            finally { UnityEngine.Object.Destroy(clientObject); }
        }
    }
}
