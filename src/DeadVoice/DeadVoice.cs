/*
 * Lets dead players be heard by the living during timed talk windows, driven by a Harmony postfix
 * on StartOfRound.UpdatePlayerVoiceEffects that hands each call to Runner.ApplyOverrides, plus a
 * prefix on PlayerControllerB.SetWhoToSpectate that can hold the spectator camera on the local
 * player's body. Settings come from BepInEx config, and the host broadcasts the synced subset
 * through DalvatixNet under one message name. Clients store that subset in the _host* fields and
 * read every setting through the Effective* properties, which prefer host values and otherwise
 * fall back to local config. Init must run first. UpdateNetworking is then expected to be called
 * repeatedly to pump messages, rebroadcast, and run a deferred vanilla restore when the feature
 * turns off. Game wraps the reflection lookups on the game's types used by this code.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace TelroNex.DeadVoice
{
    /*
     * DeadVoice: lets dead players talk to the living in short periodic windows.
     * - Harmony postfix on StartOfRound.UpdatePlayerVoiceEffects;
     *   we never stop it, we only override its results afterwards.
     */
    public static class DeadVoiceFeature
    {
        /// <summary>
        /// If a plugin with this GUID is loaded, Init sets _standaloneConflict, which forces
        /// Enabled and EffectiveEnabled to false.
        /// </summary>
        private const string StandaloneGuid = "velvonia.DeadVoiceWindow";
        /// <summary>
        /// Harmony instance id under which both patches in Init are applied.
        /// </summary>
        private const string HarmonyId = "lannefen.telronex.deadvoice";
        private const string NAME = "DeadVoiceWindow";
        private const string VERSION = "1.0.0";
        /// <summary>
        /// Assigned in Init. Most later uses go through Log? so they tolerate a null logger.
        /// </summary>
        internal static ManualLogSource Log;

        internal static Harmony HarmonyInstance;

        // Config (host side).
        internal static ConfigEntry<bool> EnabledSetting;
        /// <summary>
        /// Only the entries that Init subscribes to OnSyncedSettingChanged are sent to clients:
        /// Enabled, IntervalSeconds, TalkSeconds, FirstWindowOnDeath, SpatialVoice, RangeScale and
        /// VolumeScale. DeadVoiceVolume, ShowHud and FocusCameraOnBody stay local to each player.
        /// </summary>
        internal static ConfigEntry<float> IntervalSeconds;   // cooldown between windows
        internal static ConfigEntry<float> TalkSeconds;       // window duration
        internal static ConfigEntry<bool> FirstWindowOnDeath;
        internal static ConfigEntry<float> DeadVoiceVolume;
        internal static ConfigEntry<bool> ShowHud;
        internal static ConfigEntry<bool> SpatialVoice;
        internal static ConfigEntry<float> RangeScale;
        internal static ConfigEntry<float> VolumeScale;
        internal static ConfigEntry<bool> FocusCameraOnBody;

        private static bool _initialized;
        /// <summary>
        /// Set only after Game.Init succeeds. UpdateNetworking returns at once while it is false,
        /// so no settings traffic happens when the game types are missing.
        /// </summary>
        private static bool _settingsReady;
        private static bool _patchApplied;
        private static bool _standaloneConflict;
        /// <summary>
        /// Last value seen by UpdateEffectiveEnabled. A true-to-false change against it schedules a
        /// vanilla restore.
        /// </summary>
        private static bool _lastEffectiveEnabled;
        /// <summary>
        /// True once a valid host message has been stored in the _host* fields below. Cleared on a
        /// lobby change unless those values were received in the new lobby generation.
        /// </summary>
        private static bool _hasHostValues;
        private static bool _hostEnabled;
        private static float _hostInterval;
        private static float _hostTalk;
        private static bool _hostFirstWindowOnDeath;
        private static bool _hostSpatialVoice;
        private static float _hostRangeScale;
        private static float _hostVolumeScale;
        private static bool _pendingVanillaRestore;
        /// <summary>
        /// Lobby generation in which the current _host* values arrived. -1 means none.
        /// </summary>
        private static int _hostValuesLobbyGeneration = -1;
        /// <summary>
        /// Starts true so a host broadcasts on its first connected UpdateNetworking without waiting
        /// for the 5-second timer.
        /// </summary>
        private static bool _settingsDirty = true;
        /// <summary>
        /// The three _logged* flags are never reset, so each warning is written at most once per
        /// process.
        /// </summary>
        private static bool _loggedVersionMismatch;
        private static bool _loggedMissingHostSettings;
        private static bool _loggedMissingCameraBody;
        /// <summary>
        /// Unscaled time after which the host rebroadcasts even when nothing changed.
        /// </summary>
        private static float _nextSettingsBroadcastTime;
        /// <summary>
        /// -1 marks that no lobby generation has been processed yet.
        /// </summary>
        private static int _lastLobbyGeneration = -1;
        /// <summary>
        /// Cached in Init. If this member or _spectatedPlayerDeadTimer cannot be resolved, the
        /// camera focus feature is skipped.
        /// </summary>
        private static MethodInfo _setWhoToSpectate;
        private static FieldInfo _spectatedPlayerDeadTimer;
        private const string SettingsMessageName = "TelroNex.DeadVoiceSettings";
        /// <summary>
        /// Written as the first int of every settings message. A receiver drops any message whose
        /// number differs, so this must change whenever the field layout in TryCreateSettingsWriter
        /// changes.
        /// </summary>
        private const int SettingsProtocolVersion = 2;
        /// <summary>
        /// Set by FocusCameraOnLocalWindowOpen and cleared by ReleaseCameraLock. While it is true,
        /// SpectatePrefix may block the game's spectator switching.
        /// </summary>
        public static bool CameraLockActive { get; private set; }

        /// <summary>
        /// Local-only switch. It ignores host values, and it is what a host sends as its own
        /// enabled flag.
        /// </summary>
        public static bool Enabled => EnabledSetting != null && EnabledSetting.Value
            && !_standaloneConflict;

        // Host settings overrule local settings. Clients fall back to local
        // settings until the first host message arrives; pre-update hosts send
        // no message at all, which keeps every client on local settings.
        public static bool EffectiveEnabled
        {
            // Each Effective* getter fetches all seven host values and keeps one. On the fallback
            // path it returns the raw local config value. Values from a host have already been
            // clamped in ReceiveSettings.
            get
            {
                bool enabled;
                float interval, talk;
                bool firstWindowOnDeath, spatialVoice;
                float rangeScale, volumeScale;
                return GetHostValues(out enabled, out interval, out talk,
                                     out firstWindowOnDeath, out spatialVoice,
                                     out rangeScale, out volumeScale)
                           ? enabled && !_standaloneConflict : Enabled;
            }
        }
        public static float EffectiveInterval
        {
            get
            {
                float interval, talk;
                bool enabled, firstWindowOnDeath, spatialVoice;
                float rangeScale, volumeScale;
                return GetHostValues(out enabled, out interval, out talk,
                                     out firstWindowOnDeath, out spatialVoice,
                                     out rangeScale, out volumeScale)
                           ? interval : IntervalSeconds.Value;
            }
        }
        public static float EffectiveTalk
        {
            get
            {
                float interval, talk;
                bool enabled, firstWindowOnDeath, spatialVoice;
                float rangeScale, volumeScale;
                return GetHostValues(out enabled, out interval, out talk,
                                     out firstWindowOnDeath, out spatialVoice,
                                     out rangeScale, out volumeScale)
                           ? talk : TalkSeconds.Value;
            }
        }
        public static bool EffectiveFirstWindowOnDeath
        {
            get
            {
                bool firstWindowOnDeath;
                bool enabled, spatialVoice;
                float interval, talk, rangeScale, volumeScale;
                return GetHostValues(out enabled, out interval, out talk,
                                     out firstWindowOnDeath, out spatialVoice,
                                     out rangeScale, out volumeScale)
                           ? firstWindowOnDeath : FirstWindowOnDeath.Value;
            }
        }
        public static bool EffectiveSpatialVoice
        {
            get
            {
                bool spatialVoice;
                bool enabled, firstWindowOnDeath;
                float interval, talk, rangeScale, volumeScale;
                return GetHostValues(out enabled, out interval, out talk,
                                     out firstWindowOnDeath, out spatialVoice,
                                     out rangeScale, out volumeScale)
                           ? spatialVoice : SpatialVoice.Value;
            }
        }
        public static float EffectiveRangeScale
        {
            get
            {
                float rangeScale;
                bool enabled, firstWindowOnDeath, spatialVoice;
                float interval, talk, volumeScale;
                return GetHostValues(out enabled, out interval, out talk,
                                     out firstWindowOnDeath, out spatialVoice,
                                     out rangeScale, out volumeScale)
                           ? rangeScale : RangeScale.Value;
            }
        }
        public static float EffectiveVolumeScale
        {
            get
            {
                float volumeScale;
                bool enabled, firstWindowOnDeath, spatialVoice;
                float interval, talk, rangeScale;
                return GetHostValues(out enabled, out interval, out talk,
                                     out firstWindowOnDeath, out spatialVoice,
                                     out rangeScale, out volumeScale)
                           ? volumeScale : VolumeScale.Value;
            }
        }

        /// <summary>
        /// Runs once; later calls return immediately. Config is bound and change handlers are
        /// attached before Game.Init, so the entries exist even when the game types are missing. In
        /// that case the method returns before setting _settingsReady, before applying either patch
        /// and before creating the Runner object.
        /// </summary>
        public static void Init(BaseUnityPlugin host, ManualLogSource log)
        {
            if (_initialized) return;
            _initialized = true;
            Log = log;

            EnabledSetting = host.Config.Bind("DeadVoice", "Enabled", true,
                "Dead players get periodic talk windows where the living can hear them. Must match for all players. In a lobby, the host's value is used for everyone.");
            IntervalSeconds = host.Config.Bind("DeadVoice", "IntervalSeconds", 300f,
                "Seconds a dead player stays muted between talk windows. In a lobby, the host's value is used for everyone.");
            TalkSeconds = host.Config.Bind("DeadVoice", "TalkSeconds", 30f,
                "How long living players can hear a dead player. In a lobby, the host's value is used for everyone.");
            FirstWindowOnDeath = host.Config.Bind("DeadVoice", "FirstWindowOnDeath", false,
                "Open the first talk window when the player dies instead of after the interval. In a lobby, the host's value is used for everyone.");
            SpatialVoice = host.Config.Bind("DeadVoice", "SpatialVoice", true,
                "Dead players are heard from their body instead of globally. In a lobby, the host's value is used for everyone.");
            RangeScale = host.Config.Bind("DeadVoice", "RangeScale", 0.5f,
                new ConfigDescription("Scale the original voice audio min and max distances. In a lobby, the host's value is used for everyone.",
                                      new AcceptableValueRange<float>(0.1f, 1f)));
            VolumeScale = host.Config.Bind("DeadVoice", "VolumeScale", 0.5f,
                new ConfigDescription("Scale the dead player's voice volume. In a lobby, the host's value is used for everyone.",
                                      new AcceptableValueRange<float>(0f, 1f)));
            DeadVoiceVolume = host.Config.Bind("DeadVoice", "DeadVoiceVolume", 1f,
                new ConfigDescription("Volume of dead players for living players while their window is open.",
                                      new AcceptableValueRange<float>(0f, 1f)));
            ShowHud = host.Config.Bind("DeadVoice", "ShowHud", true, "Show countdown text on screen.");
            FocusCameraOnBody = host.Config.Bind("DeadVoice", "FocusCameraOnBody", true, "Focus the spectator camera on your body when your DeadVoice talk window opens.");

            // AccessTools returns null here when the member is absent. The camera patch below
            // checks for that rather than throwing.
            _setWhoToSpectate = AccessTools.Method(typeof(GameNetcodeStuff.PlayerControllerB), "SetWhoToSpectate");
            _spectatedPlayerDeadTimer = AccessTools.Field(typeof(GameNetcodeStuff.PlayerControllerB), "spectatedPlayerDeadTimer");

            _standaloneConflict = BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(StandaloneGuid);
            if (_standaloneConflict)
            {
                Log.LogWarning("Standalone DeadVoiceWindow is installed; DeadVoice in TelroNex is disabled to avoid double effects. Remove one of them.");
            }
            // Seeds the baseline so the first OnSyncedSettingChanged compares against the startup
            // state instead of the field default of false.
            _lastEffectiveEnabled = EffectiveEnabled;
            EnabledSetting.SettingChanged += OnSyncedSettingChanged;
            IntervalSeconds.SettingChanged += OnSyncedSettingChanged;
            TalkSeconds.SettingChanged += OnSyncedSettingChanged;
            FirstWindowOnDeath.SettingChanged += OnSyncedSettingChanged;
            SpatialVoice.SettingChanged += OnSyncedSettingChanged;
            RangeScale.SettingChanged += OnSyncedSettingChanged;
            VolumeScale.SettingChanged += OnSyncedSettingChanged;

            if (!Game.Init())
            {
                Log.LogError("Lethal Company types not found, mod disabled.");
                return;
            }
            _settingsReady = true;

            try
            {
                if (!_patchApplied)
                {
                    if (HarmonyInstance == null) HarmonyInstance = new Harmony(HarmonyId);
                    // Game.Init returning true guarantees UpdatePlayerVoiceEffects is non-null.
                    // The postfix is looked up by its name "VoicePostfix" as a static non-public
                    // method, so renaming it breaks the patch.
                    HarmonyInstance.Patch(
                        original: Game.UpdatePlayerVoiceEffects,
                        postfix: new HarmonyMethod(typeof(DeadVoiceFeature).GetMethod("VoicePostfix", BindingFlags.Static | BindingFlags.NonPublic)));
                    _patchApplied = true;
                }
            }
            catch (Exception e) { Log.LogError("Patch failed: " + e); }

            try
            {
                if (_setWhoToSpectate == null || _spectatedPlayerDeadTimer == null)
                    Log.LogWarning("DeadVoice camera focus could not resolve the game's spectator method or dead timer.");
                else
                    HarmonyInstance.Patch(
                        original: _setWhoToSpectate,
                        prefix: new HarmonyMethod(typeof(DeadVoiceFeature).GetMethod("SpectatePrefix", BindingFlags.Static | BindingFlags.NonPublic)));
            }
            catch (Exception e) { Log.LogWarning("DeadVoice camera patch failed: " + e); }
            // HideAndDontSave plus DontDestroyOnLoad keeps the Runner component alive across scene
            // loads and out of the hierarchy.
            var runnerObj = new GameObject("DeadVoiceWindow_Runner");
            runnerObj.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(runnerObj);
            runnerObj.AddComponent<Runner>();
            Log.LogInfo(NAME + " " + VERSION + " loaded.");
        }

        /// <summary>
        /// Any synced entry changing marks the host's settings for rebroadcast. It also
        /// re-evaluates EffectiveEnabled, so switching Enabled off schedules a vanilla restore.
        /// </summary>
        private static void OnSyncedSettingChanged(object sender, EventArgs args)
        {
            _settingsDirty = true;
            UpdateEffectiveEnabled();
        }

        /// <summary>
        /// DalvatixNet.Update is given the message name, the receive handler, the per-client send
        /// handler and a warning logger. Receiving therefore happens inside this call, before the
        /// lobby check below.
        /// </summary>
        public static void UpdateNetworking()
        {
            if (!_settingsReady) return;
            DalvatixNet.Update(SettingsMessageName,
                ReceiveSettings,
                SendSettingsToClient,
                Log == null ? (Action<string>)null : Log.LogWarning);

            // A new lobby generation discards host values unless they were stored during this same
            // generation, for example by a message handled in the Update call just above. The
            // comparison uses the enabled state captured before clearing, so losing host values
            // can still trigger a restore.
            if (_lastLobbyGeneration != DalvatixNet.LobbyGeneration)
            {
                _lastLobbyGeneration = DalvatixNet.LobbyGeneration;
                bool previous = _lastEffectiveEnabled;
                // Example: values received in generation 3 survive the switch to 3, but are
                // dropped when the generation becomes 4 with no new message yet.
                if (_hostValuesLobbyGeneration != _lastLobbyGeneration) _hasHostValues = false;
                _nextSettingsBroadcastTime = 0f;
                _settingsDirty = true;
                UpdateEffectiveEnabled(previous);
                ReleaseCameraLock();
            }
            // On the host, a broadcast goes out when settings are dirty or every 5 seconds. The
            // periodic resend also reaches clients whose earlier message failed.
            if (DalvatixNet.IsHost && DalvatixNet.IsConnected && (_settingsDirty || Time.unscaledTime >= _nextSettingsBroadcastTime))
            {
                // Settings sync is best effort. Only mark the host values
                // as clean after the message has been sent.
                if (SendSettingsToAll())
                {
                    _settingsDirty = false;
                    _nextSettingsBroadcastTime = Time.unscaledTime + 5f;
                }
            }
            // Runs after all state changes in this call, so a restore queued by a lobby change or
            // by a setting change is applied here, outside the voice postfix.
            FlushPendingVanillaRestore();
        }

        /// <summary>
        /// Host values are cleared after shutdown, so EffectiveEnabled falls back to local config.
        /// Storing the current generation keeps the next UpdateNetworking from treating an
        /// unchanged generation as a new lobby.
        /// </summary>
        public static void DisposeNetworking()
        {
            bool previous = _lastEffectiveEnabled;
            ReleaseCameraLock();
            DalvatixNet.Shutdown();
            _hasHostValues = false;
            _hostValuesLobbyGeneration = -1;
            _lastLobbyGeneration = DalvatixNet.LobbyGeneration;
            UpdateEffectiveEnabled(previous);
            FlushPendingVanillaRestore();
        }

        /// <summary>
        /// Returns true only for a connected client that holds host values. A host, or an offline
        /// player, always gets false and uses local settings. The warning fires once, the first
        /// time a connected client reads settings without host values, which includes the time
        /// before a syncing host's first message arrives.
        /// </summary>
        private static bool GetHostValues(out bool enabled, out float interval, out float talk,
                                          out bool firstWindowOnDeath, out bool spatialVoice,
                                          out float rangeScale, out float volumeScale)
        {
            // The host never stores imported values in _host*. It always uses its
            // local settings and only broadcasts them.
            if (DalvatixNet.IsClient && DalvatixNet.IsConnected && _hasHostValues)
            {
                enabled = _hostEnabled;
                interval = _hostInterval;
                talk = _hostTalk;
                firstWindowOnDeath = _hostFirstWindowOnDeath;
                spatialVoice = _hostSpatialVoice;
                rangeScale = _hostRangeScale;
                volumeScale = _hostVolumeScale;
                return true;
            }
            if (DalvatixNet.IsClient && DalvatixNet.IsConnected && !_hasHostValues && !_loggedMissingHostSettings)
            {
                Log?.LogWarning("Host does not sync DeadVoice settings; using local settings");
                _loggedMissingHostSettings = true;
            }
            // The out parameters must be assigned on this path. Callers ignore these zeros because
            // the method returns false.
            enabled = false;
            interval = 0f;
            talk = 0f;
            firstWindowOnDeath = false;
            spatialVoice = false;
            rangeScale = 0f;
            volumeScale = 0f;
            return false;
        }

        /// <summary>
        /// Only a true-to-false change queues the restore. A false-to-true change needs nothing
        /// here, because VoicePostfix starts applying overrides on the next game call.
        /// </summary>
        private static void UpdateEffectiveEnabled(bool previousValue)
        {
            bool current = EffectiveEnabled;
            _lastEffectiveEnabled = current;
            if (previousValue && !current)
                _pendingVanillaRestore = true;
        }

        /// <summary>
        /// Compares against the stored last value, for callers that have not captured a previous
        /// value themselves.
        /// </summary>
        private static void UpdateEffectiveEnabled() { UpdateEffectiveEnabled(_lastEffectiveEnabled); }

        private static void FlushPendingVanillaRestore()
        {
            // The flag is cleared before the call, so one transition produces one restore even if
            // Runner throws.
            if (!_pendingVanillaRestore) return;
            _pendingVanillaRestore = false;
            Runner.DisableAndRestoreVanilla();
        }

        /// <summary>
        /// Returns false when serialization fails or when DalvatixNet reports the send failed.
        /// UpdateNetworking then leaves the settings dirty and retries on its next call.
        /// </summary>
        private static bool SendSettingsToAll()
        {
            FastBufferWriter writer;
            if (!TryCreateSettingsWriter(out writer)) return false;
            using (writer)
                return DalvatixNet.SendToAll(SettingsMessageName, writer, NetworkDelivery.ReliableSequenced);
        }

        /// <summary>
        /// Callback handed to DalvatixNet.Update for sending to a single client id. Its result is
        /// discarded, and the host's periodic broadcast covers a failed send.
        /// </summary>
        private static void SendSettingsToClient(ulong clientId)
        {
            FastBufferWriter writer;
            if (!TryCreateSettingsWriter(out writer)) return;
            using (writer)
                DalvatixNet.SendToClient(SettingsMessageName, clientId, writer, NetworkDelivery.ReliableSequenced);
        }

        private static bool TryCreateSettingsWriter(out FastBufferWriter writer)
        {
            // Default-initialised first so the out parameter is assigned even if the allocating
            // constructor throws.
            writer = new FastBufferWriter();
            bool created = false;
            try
            {
                // Layout is int version, bool, float, float, bool, bool, float, float: 23 bytes,
                // which fits the 32-byte capacity. The field order must match the reads in
                // ReceiveSettings.
                writer = new FastBufferWriter(32, Allocator.Temp);
                created = true;
                int protocolVersion = SettingsProtocolVersion;
                writer.WriteValueSafe(ref protocolVersion);
                // Enabled includes the standalone-conflict check, so a conflicted host tells
                // clients the feature is off.
                bool enabled = Enabled;
                writer.WriteValueSafe(ref enabled);
                // Each float is clamped to the same range ReceiveSettings enforces. For example,
                // IntervalSeconds 5000 is sent as 3600, and TalkSeconds 0 is sent as 1.
                float interval = Mathf.Clamp(IntervalSeconds.Value, 0f, 3600f);
                writer.WriteValueSafe(ref interval);
                float talk = Mathf.Clamp(TalkSeconds.Value, 1f, 600f);
                writer.WriteValueSafe(ref talk);
                bool firstWindowOnDeath = FirstWindowOnDeath.Value;
                writer.WriteValueSafe(ref firstWindowOnDeath);
                bool spatialVoice = SpatialVoice.Value;
                writer.WriteValueSafe(ref spatialVoice);
                float rangeScale = Mathf.Clamp(RangeScale.Value, 0.1f, 1f);
                writer.WriteValueSafe(ref rangeScale);
                float volumeScale = Mathf.Clamp(VolumeScale.Value, 0f, 1f);
                writer.WriteValueSafe(ref volumeScale);
                return true;
            }
            catch (Exception e)
            {
                // Disposed only if the real buffer was created. The caller then receives an empty
                // default writer along with false and must not send it.
                if (created)
                {
                    try { writer.Dispose(); }
                    catch (Exception disposeException) { Log?.LogWarning("Could not dispose DeadVoice settings writer: " + disposeException.Message); }
                }
                writer = new FastBufferWriter();
                Log?.LogWarning("Could not serialize DeadVoice settings: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// All fields are read into locals before any _host* field is assigned. A truncated message
        /// throws inside ReadValueSafe and is caught, leaving the previous host values intact.
        /// </summary>
        private static void ReceiveSettings(ulong senderClientId, FastBufferReader reader)
        {
            try
            {
                // Ignore settings from non-host senders.
                if (!DalvatixNet.IsMessageFromServer(senderClientId)) return;
                int protocolVersion;
                reader.ReadValueSafe(out protocolVersion);
                // An unknown protocol is ignored entirely so every client keeps
                // its own local settings during a mod version mix.
                if (protocolVersion != SettingsProtocolVersion)
                {
                    if (!_loggedVersionMismatch)
                    {
                        Log?.LogWarning("DeadVoice settings message has protocol version " + protocolVersion + ", this client has " + SettingsProtocolVersion + "; update the mod");
                        _loggedVersionMismatch = true;
                    }
                    return;
                }

                bool enabled;
                float interval, talk;
                bool firstWindowOnDeath;
                bool spatialVoice;
                float rangeScale, volumeScale;
                reader.ReadValueSafe(out enabled);
                reader.ReadValueSafe(out interval);
                reader.ReadValueSafe(out talk);
                reader.ReadValueSafe(out firstWindowOnDeath);
                reader.ReadValueSafe(out spatialVoice);
                reader.ReadValueSafe(out rangeScale);
                reader.ReadValueSafe(out volumeScale);
                // The receiver's local settings on disk and in Mod Config
                // are never overwritten.
                bool previous = EffectiveEnabled;
                _hostEnabled = enabled;
                // NaN or infinity becomes the range minimum, and finite values are clamped. For
                // example, talk NaN gives 1, rangeScale 2.5 gives 1, and interval -10 gives 0.
                _hostInterval = float.IsNaN(interval) || float.IsInfinity(interval) ? 0f : Mathf.Clamp(interval, 0f, 3600f);
                _hostTalk = float.IsNaN(talk) || float.IsInfinity(talk) ? 1f : Mathf.Clamp(talk, 1f, 600f);
                _hostFirstWindowOnDeath = firstWindowOnDeath;
                _hostSpatialVoice = spatialVoice;
                _hostRangeScale = float.IsNaN(rangeScale) || float.IsInfinity(rangeScale) ? 0.1f : Mathf.Clamp(rangeScale, 0.1f, 1f);
                _hostVolumeScale = float.IsNaN(volumeScale) || float.IsInfinity(volumeScale) ? 0f : Mathf.Clamp01(volumeScale);
                _hasHostValues = true;
                // Records the receiving generation so the next lobby-change check in
                // UpdateNetworking can tell fresh values from stale ones.
                _hostValuesLobbyGeneration = DalvatixNet.LobbyGeneration;
                UpdateEffectiveEnabled(previous);
            }
            catch (Exception e)
            {
                Log?.LogWarning("Could not read DeadVoice settings message: " + e.Message);
            }
        }

        // Postfix: override voice mute states/volumes and rebuild talk timers.
        private static void VoicePostfix(object __instance)
        {
            // Leaves the game's own voice results untouched while the feature is effectively off.
            if (!EffectiveEnabled)
            {
                return;
            }
            // Exceptions are swallowed so a failure in the override never propagates out of the
            // patched game method.
            try { Runner.ApplyOverrides(__instance); }
            catch (Exception e) { Log.LogWarning("VoicePostfix: " + e.Message); }
        }

        /// <summary>
        /// Returning true lets the game's SetWhoToSpectate run, and false skips it. It skips only
        /// when the lock is active, the caller is the local player spectating itself, a round is
        /// running without all players dead, and the dead timer field reads 1.5 or more. Any other
        /// case, including an exception, runs the original.
        /// </summary>
        private static bool SpectatePrefix(GameNetcodeStuff.PlayerControllerB __instance)
        {
            try
            {
                if (!EffectiveEnabled || !CameraLockActive) return true;
                object currentRound = Game.Round();
                if (currentRound == null) return true;
                var local = Game.LocalPlayer(currentRound) as GameNetcodeStuff.PlayerControllerB;
                if (local == null || __instance != local) return true;
                // Spectating someone else means the lock no longer applies, so it is dropped for
                // good.
                if (__instance.spectatedPlayerScript != local) { ReleaseCameraLock(); return true; }
                StartOfRound currentStart = StartOfRound.Instance;
                // Example: with the timer at 0.4 the original runs, and at 2.0 it is blocked. If
                // StartOfRound.Instance is null or allPlayersDead is true, it always runs.
                return !(currentStart != null && !currentStart.allPlayersDead && _spectatedPlayerDeadTimer != null)
                    || (float)_spectatedPlayerDeadTimer.GetValue(__instance) < 1.5f;
            }
            catch (Exception e) { Log?.LogWarning("DeadVoice spectator guard failed: " + e.Message); return true; }
        }

        /// <summary>
        /// Only for a dead local player whose body has a first body part and with the reflection
        /// members resolved. The missing-body warning is logged once.
        /// </summary>
        internal static void FocusCameraOnLocalWindowOpen(GameNetcodeStuff.PlayerControllerB local)
        {
            try
            {
                if (!EffectiveEnabled || !FocusCameraOnBody.Value || local == null || !local.isPlayerDead) return;
                if (local.deadBody == null || local.deadBody.bodyParts == null || local.deadBody.bodyParts.Length == 0 || local.deadBody.bodyParts[0] == null)
                {
                    if (!_loggedMissingCameraBody) { Log?.LogWarning("DeadVoice camera focus skipped: the local player's dead body is unavailable."); _loggedMissingCameraBody = true; }
                    return;
                }
                if (_setWhoToSpectate == null || _spectatedPlayerDeadTimer == null) return;
                // The spectator target and the zeroed dead timer are set before the lock flag and
                // the invoke. The invoke goes through the patched method, where a timer below 1.5
                // lets the game's SetWhoToSpectate run for this call.
                local.spectatedPlayerScript = local;
                _spectatedPlayerDeadTimer.SetValue(local, 0f);
                local.SetSpectatedPlayerEffects(false);
                CameraLockActive = true;
                _setWhoToSpectate.Invoke(local, null);
            }
            catch (Exception e) { ReleaseCameraLock(); Log?.LogWarning("DeadVoice camera focus failed: " + e.Message); }
        }

        /// <summary>
        /// Drops the lock once the feature is off, the local player is alive or missing, or the
        /// player is no longer spectating its own body.
        /// </summary>
        internal static void MaintainCameraLock(GameNetcodeStuff.PlayerControllerB local, bool localDead)
        {
            try
            {
                if (!CameraLockActive) return;
                if (!EffectiveEnabled || !localDead || local == null || local.spectatedPlayerScript != local) ReleaseCameraLock();
            }
            catch (Exception e) { ReleaseCameraLock(); Log?.LogWarning("DeadVoice camera lock check failed: " + e.Message); }
        }

        /// <summary>
        /// Only clears the flag. Nothing else about the camera is reset.
        /// </summary>
        internal static void ReleaseCameraLock() { CameraLockActive = false; }
    }

    // Reflection access to the game's StartOfRound/PlayerControllerB.
    internal static class Game
    {
        /// <summary>
        /// Both types are looked up by name, so Init fails cleanly instead of throwing if they are
        /// absent.
        /// </summary>
        public static System.Type StartOfRoundT;
        public static System.Type PlayerT;

        public static MethodInfo UpdatePlayerVoiceEffects;

        /// <summary>
        /// fIsControlled, fUsername and fIngameSettings are optional. Init does not require them,
        /// and each helper that reads them checks for null first.
        /// </summary>
        private static FieldInfo fAllPlayers, fLocalPlayer, fIsDead, fIsControlled,
                                 fUsername, fAudioSource, fIngameSettings, fVoiceState;

        // Cached reflection lookups.
        private static readonly Dictionary<Type, PropertyInfo> volumeProps = new Dictionary<Type, PropertyInfo>();
        private static readonly Dictionary<Type, PropertyInfo> spatialProps = new Dictionary<Type, PropertyInfo>();
        private static readonly Dictionary<Type, FieldInfo> set2DFields = new Dictionary<Type, FieldInfo>();
        private static PropertyInfo pInstance;
        private static FieldInfo fInstance;

        // Resolve members once; returns false if the game types are missing.
        public static bool Init()
        {
            // Returns false when any required member is missing. The instance accessor may be
            // either a property or a field.
            StartOfRoundT = AccessTools.TypeByName("StartOfRound");
            PlayerT       = AccessTools.TypeByName("GameNetcodeStuff.PlayerControllerB");
            if (StartOfRoundT == null || PlayerT == null) return false;

            UpdatePlayerVoiceEffects = AccessTools.Method(StartOfRoundT, "UpdatePlayerVoiceEffects");
            pInstance = AccessTools.Property(StartOfRoundT, "Instance");
            // The field is consulted only when no property named Instance exists.
            if (pInstance == null) fInstance = AccessTools.Field(StartOfRoundT, "Instance");
            fAllPlayers     = AccessTools.Field(StartOfRoundT, "allPlayerScripts");
            fLocalPlayer    = AccessTools.Field(StartOfRoundT, "localPlayerController");
            fIsDead         = AccessTools.Field(PlayerT, "isPlayerDead");
            fIsControlled   = AccessTools.Field(PlayerT, "isPlayerControlled");
            fUsername       = AccessTools.Field(PlayerT, "playerUsername");
            fAudioSource    = AccessTools.Field(PlayerT, "currentVoiceChatAudioSource");
            fIngameSettings = AccessTools.Field(PlayerT, "currentVoiceChatIngameSettings");
            fVoiceState     = AccessTools.Field(PlayerT, "voicePlayerState");

            return UpdatePlayerVoiceEffects != null &&
                   (pInstance != null || fInstance != null) &&
                   fAllPlayers != null && fLocalPlayer != null && fIsDead != null &&
                   fAudioSource != null && fVoiceState != null;
        }

        public static object Round()
        {
            // The static accessor is read with a null target, and a destroyed StartOfRound is
            // reported as null.
            object o = pInstance != null ? pInstance.GetValue(null, null) : fInstance.GetValue(null);
            return IsAlive(o) ? o : null;
        }

        // Unity returns fake-null for destroyed objects; this catches both
        // real null and destroyed UnityEngine.Object references.
        public static bool IsAlive(object o)
        {
            if (o == null) return false;
            var uo = o as UnityEngine.Object;
            // Non-Unity objects count as alive when non-null. Unity objects use their implicit
            // bool, which is false after destruction.
            return ReferenceEquals(uo, null) || uo;
        }

        /// <summary>
        /// Returns null if the field's value is not an array.
        /// </summary>
        public static Array Players(object round) => fAllPlayers.GetValue(round) as Array;
        public static object LocalPlayer(object round)
        {
            object p = fLocalPlayer.GetValue(round);
            return IsAlive(p) ? p : null;
        }
        /// <summary>
        /// fIsDead is required by Init, so this reads it without a null check.
        /// </summary>
        public static bool IsDead(object p) => (bool)fIsDead.GetValue(p);
        /// <summary>
        /// Reports false when the field could not be resolved.
        /// </summary>
        public static bool IsControlled(object p) => fIsControlled != null && (bool)fIsControlled.GetValue(p);
        /// <summary>
        /// Falls back to "?" when the field is missing or holds a null string.
        /// </summary>
        public static string Name(object p) => fUsername != null ? (fUsername.GetValue(p) as string ?? "?") : "?";

        // Set the voice volume and the 2D/3D mode of a player's voice audio.
        public static void SetDeadVoiceAudible(object p, bool audible, float volume)
        {
            // Does nothing when there is no voice state or the audio source has been destroyed.
            object state = fVoiceState.GetValue(p);
            object src = fAudioSource.GetValue(p);
            if (state == null || !IsAlive(src)) return;

            PropertyInfo volProp = GetProp(volumeProps, state.GetType(), "Volume");
            // Audible sets Volume to the given value, and inaudible sets it to 0. Nothing is set
            // if the state type has no Volume property.
            if (volProp != null) volProp.SetValue(state, audible ? volume : 0f, null);

            // spatialBlend 0 = 2D, 1 = 3D.
            PropertyInfo blendProp = GetProp(spatialProps, src.GetType(), "spatialBlend");
            // Audible makes the source 2D (blend 0) and inaudible makes it fully 3D (blend 1).
            // set2D below is set to match the audible flag.
            if (blendProp != null) blendProp.SetValue(src, audible ? 0f : 1f, null);
            if (fIngameSettings != null)
            {
                object ingame = fIngameSettings.GetValue(p);
                if (IsAlive(ingame))
                {
                    Type ingameType = ingame.GetType();
                    FieldInfo set2D;
                    // Looked up once per runtime type of the settings object, including a null
                    // result when the field is absent.
                    if (!set2DFields.TryGetValue(ingameType, out set2D))
                    {
                        set2D = AccessTools.Field(ingameType, "set2D");
                        set2DFields[ingameType] = set2D;
                    }
                    if (set2D != null) set2D.SetValue(ingame, audible);
                }
            }
        }

        /// <summary>
        /// Shared lookup for the property caches. A missing property is stored as null and returned
        /// as null on every later call.
        /// </summary>
        private static PropertyInfo GetProp(Dictionary<Type, PropertyInfo> cache, Type t, string name)
        {
            PropertyInfo p;
            if (!cache.TryGetValue(t, out p))
            {
                p = AccessTools.Property(t, name);
                cache[t] = p;
            }
            return p;
        }
    }
}
