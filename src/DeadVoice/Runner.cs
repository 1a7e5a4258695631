using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace TelroNex.DeadVoice
{
    /// <summary>
    /// Runs the talk-window cycle of every dead player, applies the voice overrides after the
    /// game's own voice update, and draws this machine's countdown.
    /// </summary>
    internal sealed class Runner : MonoBehaviour
    {
        /// <summary>
        /// Game time of each dead player's death; the cycle of windows is counted from it.
        /// </summary>
        private static readonly Dictionary<object, float> DeathTimes = new Dictionary<object, float>();
        private static readonly Dictionary<object, bool> LastOpen = new Dictionary<object, bool>();
        /// <summary>
        /// What an audio source had before spatial voice moved it to the body, to put back later.
        /// </summary>
        private static readonly Dictionary<AudioSource, (float volume, float minDistance, float maxDistance, Vector3 position)> Originals =
            new Dictionary<AudioSource, (float, float, float, Vector3)>();

        private void Update()
        {
            if (!DeadVoiceFeature.EffectiveEnabled) return;
            object round = Game.Round();
            if (round == null) return;
            object local = Game.LocalPlayer(round);
            bool changed = false, localOpened = false;
            Array players = Game.Players(round) ?? Array.Empty<object>();
            // Players of an earlier lobby (destroyed with it) leave the cycle, or the HUD would list them.
            foreach (object gone in DeathTimes.Keys.Where(p => Array.IndexOf(players, p) < 0).ToList())
            {
                DeathTimes.Remove(gone);
                LastOpen.Remove(gone);
            }
            foreach (object player in players)
            {
                if (!Game.IsAlive(player)) continue;
                if (!Game.IsDead(player))
                {
                    // A player alive again leaves the cycle.
                    if (DeathTimes.Remove(player)) changed |= LastOpen.Remove(player);
                    continue;
                }
                bool open = IsWindowOpen(player, out _);
                LastOpen.TryGetValue(player, out bool wasOpen);
                if (open != wasOpen) { changed = true; if (open && player == local) localOpened = true; }
                LastOpen[player] = open;
            }
            // The game recomputes its voice effects, and the postfix applies the new windows.
            if (changed) Game.UpdatePlayerVoiceEffects.Invoke(round, null);
            if (localOpened) DeadVoiceFeature.FocusCameraOnLocalWindowOpen(local as PlayerControllerB);
            DeadVoiceFeature.MaintainCameraLock(local as PlayerControllerB, local != null && Game.IsDead(local));
        }

        private void OnGUI()
        {
            if (!DeadVoiceFeature.EffectiveEnabled || !DeadVoiceFeature.ShowHud.Value) return;
            object round = Game.Round();
            object local = round != null ? Game.LocalPlayer(round) : null;
            if (local == null) return;
            string text;
            if (Game.IsDead(local))
            {
                bool open = IsWindowOpen(local, out float left);
                text = open ? Loc.T("deadvoice.hud.open", Mathf.CeilToInt(left))
                    : Loc.T("deadvoice.hud.closed", TimeSpan.FromSeconds(Mathf.CeilToInt(left)).ToString(@"m\:ss"));
            }
            else
            {
                var names = new List<string>();
                float longest = 0f;
                foreach (object player in DeathTimes.Keys.ToList())
                {
                    if (!IsWindowOpen(player, out float left)) continue;
                    names.Add(Game.Name(player));
                    longest = Mathf.Max(longest, left);
                }
                if (names.Count == 0) return;
                text = Loc.T("deadvoice.hud.others", string.Join(", ", names), Mathf.CeilToInt(longest));
            }
            GUI.Label(new Rect(20f, 20f, 600f, 40f), text);
        }

        /// <summary>
        /// Called after the game set its voice effects: while the local player lives, each dead
        /// player is heard only in an open window, from the body with spatial voice.
        /// </summary>
        internal static void ApplyOverrides(object round)
        {
            if (round == null || !DeadVoiceFeature.EffectiveEnabled) return;
            object local = Game.LocalPlayer(round);
            // A dead local player hears what the game set.
            bool localAlive = local != null && !Game.IsDead(local);
            foreach (object player in Game.Players(round) ?? Array.Empty<object>())
            {
                if (!Game.IsAlive(player) || player == local) continue;
                bool dead = Game.IsDead(player);
                bool open = dead && IsWindowOpen(player, out _);
                if (localAlive && dead) Game.SetDeadVoiceAudible(player, open, DeadVoiceFeature.DeadVoiceVolume.Value);
                if (localAlive && open && DeadVoiceFeature.EffectiveSpatialVoice) PlaceAtBody(player as PlayerControllerB);
                else Restore(player as PlayerControllerB);
            }
        }

        /// <summary>
        /// Forgets every cycle, puts back the audio sources and lets the game recompute its own
        /// voice effects.
        /// </summary>
        internal static void DisableAndRestoreVanilla()
        {
            DeathTimes.Clear();
            LastOpen.Clear();
            foreach (AudioSource source in Originals.Keys.ToList()) Restore(source);
            object round = Game.Round();
            if (round != null && Game.UpdatePlayerVoiceEffects != null) Game.UpdatePlayerVoiceEffects.Invoke(round, null);
        }

        /// <summary>
        /// The cycle starts at death: muted for the interval, then open for the talk time, or
        /// open first when FirstWindowOnDeath is on. secondsLeft is the time to the next change.
        /// </summary>
        private static bool IsWindowOpen(object player, out float secondsLeft)
        {
            if (!DeathTimes.TryGetValue(player, out float deathTime)) DeathTimes[player] = deathTime = Time.time;
            float interval = Mathf.Max(0f, DeadVoiceFeature.EffectiveInterval), talk = Mathf.Max(0f, DeadVoiceFeature.EffectiveTalk);
            float period = interval + talk;
            if (period <= 0f) { secondsLeft = 0f; return false; }
            float phase = (Time.time - deathTime) % period;
            if (DeadVoiceFeature.EffectiveFirstWindowOnDeath)
            {
                secondsLeft = phase < talk ? talk - phase : period - phase;
                return phase < talk;
            }
            secondsLeft = phase < interval ? interval - phase : period - phase;
            return phase >= interval;
        }

        private static void PlaceAtBody(PlayerControllerB player)
        {
            AudioSource source = player != null ? player.currentVoiceChatAudioSource : null;
            if (source == null || player.deadBody == null) return;
            if (!Originals.ContainsKey(source))
                Originals[source] = (source.volume, source.minDistance, source.maxDistance, source.transform.position);
            var original = Originals[source];
            Rigidbody part = player.deadBody.bodyParts != null && player.deadBody.bodyParts.Length > 0 ? player.deadBody.bodyParts[0] : null;
            source.transform.position = part != null ? part.transform.position : player.deadBody.transform.position;
            source.spatialBlend = 1f;
            source.minDistance = original.minDistance * DeadVoiceFeature.EffectiveRangeScale;
            source.maxDistance = original.maxDistance * DeadVoiceFeature.EffectiveRangeScale;
            source.volume = original.volume * DeadVoiceFeature.EffectiveVolumeScale;
            if (player.currentVoiceChatIngameSettings != null)
                Traverse.Create(player.currentVoiceChatIngameSettings).Field("set2D").SetValue(false);
        }

        private static void Restore(PlayerControllerB player)
        {
            if (player != null && player.currentVoiceChatAudioSource != null) Restore(player.currentVoiceChatAudioSource);
        }

        private static void Restore(AudioSource source)
        {
            if (!Originals.TryGetValue(source, out var original)) return;
            Originals.Remove(source);
            if (source == null) return;
            source.volume = original.volume;
            source.minDistance = original.minDistance;
            source.maxDistance = original.maxDistance;
            source.transform.position = original.position;
        }
    }
}
