/*
 * Turns viewer chat into host-side game events. Chat lines from a Kick socket or from debug keys
 * go into a thread-safe queue that Update drains a few at a time, where each becomes a poll vote
 * or a spawn command. A spawn command must pass EvaluateSpawn before an enemy is placed near a
 * random eligible player. The owned Poll calls back through delegates for candidates and for
 * spawning its winner, which is an enemy, a shop item or scrap. Scrap values travel to clients in
 * a versioned named message, and clients keep retrying until the object exists.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.InputSystem;
using System.Collections.Concurrent;
using Unity.Netcode;
using System.IO;
using TMPro;
using System.Text;
using System;
using System.Globalization;
using BepInEx.Bootstrap;
using LethalConfig;
using LethalConfig.ConfigItems;
using LethalConfig.ConfigItems.Options;
using TelroNex.DeadVoice;

namespace TelroNex
{
    /// <summary>
    /// The soft dependency lets the plugin load without LethalConfig; Awake checks the chainloader
    /// for the same GUID before calling the LethalConfig registration, so that code only runs when
    /// the plugin is present.
    /// </summary>
    [BepInPlugin("examplemodder.telronex", "TelroNex", "1.0.1")]
    [BepInDependency("ainavt.lc.lethalconfig", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        // ---- chat queue: kick thread -> main thread ----
        static readonly ConcurrentQueue<ChatMessage> Inbox = new ConcurrentQueue<ChatMessage>();
        /// <summary>
        /// Static and backed by a ConcurrentQueue, so any thread can add messages. Only Update
        /// removes them, at most three per frame, so parsing, voting and spawning all happen on the
        /// Unity main thread.
        /// </summary>
        public static void EnqueueChat(string user, string text) => Inbox.Enqueue(new ChatMessage { User = user, Text = text });

        // Named mod message that syncs poll scrap values to clients.
        const string ScrapValueMessageName = "TelroNex.ScrapValue";
        /// <summary>
        /// Written first in every scrap-value message. A receiver that reads any other number drops
        /// the message and logs once for each distinct version.
        /// </summary>
        const int ScrapValueProtocolVersion = 1;
        /// <summary>
        /// Bound applied on both ends: the host clamps the rolled value before sending, and the
        /// receiver clamps again after reading, so a payload of 25000 becomes 10000 and a negative
        /// one becomes 0.
        /// </summary>
        const int MaximumSyncedScrapValue = 10000;

        /// <summary>
        /// Used in rotation by F10. The list holds one unknown name and one non-command line so
        /// that the rejection path and the silent-ignore path both show up in the log.
        /// </summary>
        static readonly string[] TestMessages = { "!spawn hygrodere", "!spawn baboon", "!spawn notarealenemy", "just chatting", "!spawn spore lizard" };

        // ---- config entries ----
        ConfigEntry<string> prefix, blocklist, kickChatroomId, kickAppKey, kickCluster;
        /// <summary>
        /// Raw "Name=count" text. ParsePerEnemyLimits re-reads it on every spawn evaluation, so
        /// edits apply to the next check without a restart.
        /// </summary>
        ConfigEntry<string> perEnemyLimits;
        ConfigEntry<float> userCooldown, globalCooldown, spawnRadius;
        /// <summary>
        /// maxLive caps the total live count, which covers either all spawned enemies or only this
        /// plugin's, as countOnlyModEnemies chooses. defaultPerEnemyMax covers any type missing
        /// from perEnemyLimits, and a value of 0 means no per-type cap.
        /// </summary>
        ConfigEntry<int> maxLive, defaultPerEnemyMax;
        ConfigEntry<bool> enableDebugKeys, countOnlyModEnemies, showSpawnTips, kickEnabled, logMenuHierarchy, customTitle, optionalContentEnabled;
        ConfigEntry<bool> pollEnabled, pollAllowVoteChange, pollWritePollFile;
        ConfigEntry<float> pollCycleSeconds, pollVoteSeconds, pollStartGraceSeconds;
        ConfigEntry<int> pollItemChancePercent, pollShopItemSharePercent;
        ConfigEntry<float> pollScrapValueMultiplier;
        /// <summary>
        /// Update reads this through Enum.IsDefined, so a stored number outside the enum behaves as
        /// Random.
        /// </summary>
        ConfigEntry<NoVotesOption> pollNoVotesBehavior;
        ConfigEntry<string> pollBlocklist, pollItemBlocklist;
        ConfigEntry<int> pollMaxPollsPerRound;
        ConfigEntry<bool> pollShowTargetPlayer, spawnCommandEnabled;
        ConfigEntry<bool> pollHudEnabled;
        ConfigEntry<HudAnchor> pollHudAnchor;
        /// <summary>
        /// These styling values, like the other PollHud settings, are read every frame and passed
        /// straight to PollHud.Update, so changes show on the next frame.
        /// </summary>
        ConfigEntry<float> pollHudOffsetX, pollHudOffsetY, pollHudFontSize, pollHudOpacity, pollHudBackgroundOpacity;
        ConfigEntry<bool> pollHudShowBorder;
        ConfigEntry<bool> pollHudShowLatestVote;
        ConfigEntry<float> pollHudBorderThickness, pollHudBoxWidth, pollHudPadding;
        ConfigEntry<string> pollHudBorderColor, pollHudBackgroundColor, pollHudEnemyNameColor, pollHudItemNameColor, pollHudScrapNameColor;
        ConfigEntry<bool> pollHudShowWhenNotHost;
        /// <summary>
        /// UpdateLanguage copies this into Loc.Current and falls back to English when the stored
        /// value is not a defined member.
        /// </summary>
        ConfigEntry<LanguageOption> displayLanguage;

        // ---- kick ----
        KickChat.KickChatClient kickChatClient;
        /// <summary>
        /// Set once Stop has been called on the current client, so that OnDestroy and
        /// OnApplicationQuit, which both stop it, call Stop at most once. It is cleared whenever a
        /// new client is created.
        /// </summary>
        bool kickChatStopped;

        /// <summary>
        /// Holds poll timing, votes and results. It reaches back into this class only through the
        /// four delegates passed in Awake.
        /// </summary>
        Poll poll;
        PollHud pollHud;
        /// <summary>
        /// Exchanges poll state between host and clients; it is disposed in both OnDestroy and
        /// OnApplicationQuit.
        /// </summary>
        PollNet pollNet;

        /// <summary>
        /// testIndex rotates through TestMessages. fakeViewer grows on every F5, F6 and F10 press,
        /// so each fake line or vote comes from a new name and never meets a per-user cooldown or a
        /// vote-change rule.
        /// </summary>
        int testIndex;
        int fakeViewer;

        void Awake()
        {
            // HideAndDontSave keeps the plugin's GameObject out of the hierarchy view, out of
            // scene saving, and out of unused-asset unloading.
            gameObject.hideFlags = HideFlags.HideAndDontSave;
            prefix       = Config.Bind("Commands", "Prefix", "!spawn", "Chat command that triggers a spawn.");
            spawnCommandEnabled = Config.Bind("Commands", "SpawnCommandEnabled", true, "Enable the chat spawn command.");
            userCooldown = Config.Bind("Limits", "UserCooldownSeconds", 30f, "Seconds between spawns per viewer.");
            globalCooldown = Config.Bind("Limits", "GlobalCooldownSeconds", 5f, "Seconds between any two spawns.");
            maxLive      = Config.Bind("Limits", "MaxLiveEnemies", 8, "No spawns while this many enemies are alive.");
            spawnRadius  = Config.Bind("Limits", "SpawnDistance", 9f, "How far from the target player enemies appear.");
            blocklist    = Config.Bind("Limits", "Blocklist", "", "Comma-separated enemy names chat may NOT spawn.");
            perEnemyLimits = Config.Bind("Limits", "PerEnemyLimits", "", "Per-enemy max alive, e.g. \"Jester=1, Nutcracker=1, Bracken=2\". Names match chat commands incl. aliases. Values must be 1 or higher.");
            defaultPerEnemyMax = Config.Bind("Limits", "DefaultPerEnemyMax", 0, "Default per-enemy max alive; 0 disables the default limit.");
            enableDebugKeys = Config.Bind("Debug", "EnableDebugKeys", false, "Enable F9/F10/F11 debug keys.");
            countOnlyModEnemies = Config.Bind("Limits", "CountOnlyModEnemies", true, "Count only enemies spawned by this mod toward the live enemy limit.");
            showSpawnTips = Config.Bind("Display", "ShowSpawnTips", true, "Show a HUD tip after a successful spawn.");
            displayLanguage = Config.Bind("Display", "Language", LanguageOption.English, "Language used for player-facing text (English or Turkish).");
            Loc.MissingTranslationLogger = Logger.LogWarning;
            UpdateLanguage();
            // The first UpdateLanguage call sets the startup language, and this subscription
            // handles every later edit of the setting, whether from the config file reload or a
            // config menu.
            displayLanguage.SettingChanged += (_, __) => UpdateLanguage();
            logMenuHierarchy = Config.Bind("Menu", "LogHierarchy", false, "Log UI hierarchy details when the MainMenu scene loads.");
            customTitle = Config.Bind("Menu", "CustomTitle", true, "Replace the MainMenu title image with title.png.");
            optionalContentEnabled = Config.Bind("OptionalContent", "Enabled", true, "Master switch for optional extras that aren't needed for chat-controlled spawning. When off, none of them load.");
            // OptionalContent receives the master switch and the title switch together.
            // OnSceneLoaded then reads OptionalContent.CustomTitle rather than customTitle itself.
            OptionalContent.Configure(optionalContentEnabled, customTitle);
            kickEnabled   = Config.Bind("Kick", "Enabled", false, "Connect to Kick chat.");
            kickChatroomId = Config.Bind("Kick", "ChatroomId", "0", "Kick chatroom ID.");
            kickAppKey        = Config.Bind("Kick", "AppKey", "YOUR_KICK_PUSHER_APP_KEY", "Kick Pusher app key.");
            kickCluster       = Config.Bind("Kick", "Cluster", "us2", "Kick Pusher cluster.");
            pollEnabled = Config.Bind("Poll", "Enabled", false, "Enable periodic chat polls.");
            pollCycleSeconds = Config.Bind("Poll", "CycleSeconds", 60f, "Seconds between polls.");
            pollVoteSeconds = Config.Bind("Poll", "VoteSeconds", 45f, "Seconds votes remain open.");
            pollStartGraceSeconds = Config.Bind("Poll", "StartGraceSeconds", 90f, "Seconds after the ship lands before the first poll of the round can open.");
            pollItemChancePercent = Config.Bind("Poll", "ItemChancePercent", 25, "Chance that each poll slot is an item instead of an enemy.");
            pollShopItemSharePercent = Config.Bind("Poll", "ShopItemSharePercent", 10, "When an item option is chosen, chance it is a shop item instead of scrap.");
            pollScrapValueMultiplier = Config.Bind("Poll", "ScrapValueMultiplier", 1f, "Multiplier applied to the rolled value of scrap poll options.");
            pollMaxPollsPerRound = Config.Bind("Poll", "MaxPollsPerRound", 0, "Maximum polls per round; 0 is unlimited.");
            pollAllowVoteChange = Config.Bind("Poll", "AllowVoteChange", true, "Allow viewers to change their vote.");
            pollNoVotesBehavior = Config.Bind("Poll", "NoVotesBehavior", NoVotesOption.Random, "Choose Random or Skip when a poll receives no votes.");
            pollBlocklist = Config.Bind("Poll", "PollBlocklist", "", "Comma-separated enemies that are never offered in polls.");
            pollItemBlocklist = Config.Bind("Poll", "ItemBlocklist", "Hive, Apparatus", "Comma-separated shop items that are never offered in polls.");
            pollWritePollFile = Config.Bind("Poll", "WritePollFile", true, "Write poll status to dalvatix_poll.txt in the BepInEx config folder.");
            pollShowTargetPlayer = Config.Bind("Poll", "ShowTargetPlayer", true, "Include the targeted player in the poll result tip.");
            pollHudEnabled = Config.Bind("PollHud", "Enabled", true, "Show the poll status widget on the host HUD.");
            pollHudAnchor = Config.Bind("PollHud", "Anchor", HudAnchor.TopRight, "Poll widget screen anchor: TopLeft, TopRight, BottomLeft, or BottomRight.");
            pollHudOffsetX = Config.Bind("PollHud", "OffsetX", 20f, "Horizontal poll widget offset from its anchor.");
            pollHudOffsetY = Config.Bind("PollHud", "OffsetY", -140f, "Vertical poll widget offset from its anchor.");
            pollHudFontSize = Config.Bind("PollHud", "FontSize", 22f, "Poll widget font size.");
            pollHudOpacity = Config.Bind("PollHud", "Opacity", 1f, "Poll widget opacity from 0 to 1.");
            pollHudBackgroundOpacity = Config.Bind("PollHud", "BackgroundOpacity", 0.2f, "Poll widget background opacity from 0 to 1.");
            pollHudBackgroundColor = Config.Bind("PollHud", "BackgroundColor", "#000000", "Poll widget background fill color in hex.");
            pollHudEnemyNameColor = Config.Bind("PollHud", "EnemyNameColor", "#FF5A5A", "Poll widget enemy name color in hex.");
            pollHudItemNameColor = Config.Bind("PollHud", "ItemNameColor", "#3399FF", "Poll widget shop item name color in hex.");
            pollHudScrapNameColor = Config.Bind("PollHud", "ScrapNameColor", "#5AFF7A", "Poll widget scrap name color in hex.");
            pollHudShowBorder = Config.Bind("PollHud", "ShowBorder", true, "Draw a border around the poll widget.");
            pollHudBorderThickness = Config.Bind("PollHud", "BorderThickness", 2f, "Poll widget border thickness.");
            pollHudBorderColor = Config.Bind("PollHud", "BorderColor", "#D6671F", "Poll widget border color in hex.");
            pollHudBoxWidth = Config.Bind("PollHud", "BoxWidth", 260f, "Fixed width of the poll widget.");
            pollHudPadding = Config.Bind("PollHud", "Padding", 10f, "Spacing between the widget border and its text.");
            pollHudShowLatestVote = Config.Bind("PollHud", "ShowLatestVote", true, "Show the latest counted poll vote.");
            pollHudShowWhenNotHost = Config.Bind("PollHud", "ShowWhenNotHost", true, "Show polls synced from the host on this client.");
            // Poll gets its candidate source, winner spawner, sound player and status-file path
            // here. These are the only links between poll logic and the game-facing code in this
            // class.
            poll = new Poll(Logger.LogInfo, GetPollCandidatePool, SpawnPollWinner, PlayPollSound, Path.Combine(Paths.ConfigPath, "dalvatix_poll.txt"));
            pollHud = new PollHud(Logger.LogError);
            pollNet = new PollNet(Logger.LogWarning);
            // The try/catch means a DeadVoice setup failure is logged while the LethalConfig
            // registration, the scene hook and the Kick start-up below still run.
            try { DeadVoiceFeature.Init(this, Logger); }
            catch (Exception ex) { Logger.LogError("DeadVoice initialization failed: " + ex); }
            // RestartKick is handed over as a callback beside the Kick settings, so a change made
            // in the config menu can rebuild the connection.
            if (Chainloader.PluginInfos.ContainsKey("ainavt.lc.lethalconfig")) LethalConfigSupport.Register(userCooldown, globalCooldown, maxLive, spawnRadius, perEnemyLimits, defaultPerEnemyMax, enableDebugKeys, countOnlyModEnemies, showSpawnTips, kickEnabled, prefix, blocklist, kickChatroomId, kickAppKey, kickCluster, RestartKick, pollEnabled, pollCycleSeconds, pollVoteSeconds, pollStartGraceSeconds, pollItemChancePercent, pollShopItemSharePercent, pollScrapValueMultiplier, pollAllowVoteChange, pollNoVotesBehavior, pollBlocklist, pollItemBlocklist, pollWritePollFile, displayLanguage, pollMaxPollsPerRound, pollShowTargetPlayer, spawnCommandEnabled, pollHudEnabled, pollHudAnchor, pollHudOffsetX, pollHudOffsetY, pollHudFontSize, pollHudOpacity, pollHudBackgroundOpacity, pollHudBackgroundColor, pollHudEnemyNameColor, pollHudItemNameColor, pollHudScrapNameColor, pollHudShowBorder, pollHudBorderThickness, pollHudBorderColor, pollHudBoxWidth, pollHudPadding, pollHudShowLatestVote, optionalContentEnabled, pollHudShowWhenNotHost, DeadVoiceFeature.EnabledSetting, DeadVoiceFeature.IntervalSeconds, DeadVoiceFeature.TalkSeconds, DeadVoiceFeature.FirstWindowOnDeath, DeadVoiceFeature.DeadVoiceVolume, DeadVoiceFeature.ShowHud, DeadVoiceFeature.SpatialVoice, DeadVoiceFeature.RangeScale, DeadVoiceFeature.VolumeScale, DeadVoiceFeature.FocusCameraOnBody);
            SceneManager.sceneLoaded += OnSceneLoaded;
            // Only the startup value is checked here; later connection changes go through
            // RestartKick.
            if (kickEnabled.Value) StartKickClient();
            Logger.LogInfo("Optional content is " + (OptionalContent.Enabled ? "on." : "off."));
            Logger.LogInfo("TelroNex Phase2 loaded!");
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            Logger.LogInfo($"Scene loaded: {scene.name}");
            // Both MainMenu tasks run as coroutines so their waits don't block scene loading.
            if (OptionalContent.CustomTitle && scene.name == "MainMenu") StartCoroutine(ApplyCustomTitle(scene));
            if (logMenuHierarchy.Value && scene.name == "MainMenu") StartCoroutine(LogMenuHierarchyAfterDelay(scene));
        }

        private System.Collections.IEnumerator ApplyCustomTitle(Scene scene)
        {
            // The realtime wait ignores Time.timeScale. It gives the menu one second to build its
            // canvas before the header image is looked up.
            yield return new WaitForSecondsRealtime(1f);
            UnityEngine.UI.Image image = null;
            Sprite customSprite = null;
            if (!TryApplyCustomTitle(out image, out customSprite)) yield break;
            // After the first swap, the loop runs 40 checks at 0.25-second steps (10000 ms in
            // total). It puts the custom sprite back whenever another sprite has taken its place.
            for (int elapsedMilliseconds = 0; elapsedMilliseconds < 10000; elapsedMilliseconds += 250)
            {
                yield return new WaitForSecondsRealtime(0.25f);
                try
                {
                    if (image != null && image.sprite != customSprite)
                    {
                        string replacedName = image.sprite != null ? image.sprite.name : "<none>";
                        image.sprite = customSprite;
                        Logger.LogInfo($"Restored custom menu title after replacing sprite: {replacedName}");
                    }
                }
                catch (Exception e)
                {
                    Logger.LogError($"Failed to restore custom menu title: {e}");
                    // Leaving the loop on the first exception avoids logging the same failure up
                    // to 40 times.
                    break;
                }
            }
        }

        private bool TryApplyCustomTitle(out UnityEngine.UI.Image image, out Sprite customSprite)
        {
            image = null;
            customSprite = null;
            try
            {
                // Full scene path to the title image; if any part is renamed, the method returns
                // false with an info log and nothing changes.
                GameObject headerObject = GameObject.Find("Canvas/MenuContainer/MainButtons/HeaderImage");
                if (headerObject == null)
                {
                    Logger.LogInfo("Custom menu title not applied: HeaderImage was not found.");
                    return false;
                }

                image = headerObject.GetComponent<UnityEngine.UI.Image>();
                if (image == null)
                {
                    Logger.LogInfo("Custom menu title not applied: HeaderImage has no Image component.");
                    return false;
                }

                byte[] imageBytes = null;
                // A title.png beside the plugin DLL takes priority. The embedded resource is only
                // searched when that file is absent.
                string titlePath = Path.Combine(Path.GetDirectoryName(Info.Location), "title.png");
                if (File.Exists(titlePath))
                {
                    imageBytes = File.ReadAllBytes(titlePath);
                }
                else
                {
                    System.Reflection.Assembly assembly = GetType().Assembly;
                    // The first manifest resource whose name ends in title.png, compared
                    // case-insensitively, is used. The stream is copied into memory because
                    // LoadImage needs a byte array.
                    string resourceName = assembly.GetManifestResourceNames()
                        .FirstOrDefault(name => name.EndsWith("title.png", System.StringComparison.OrdinalIgnoreCase));
                    if (resourceName != null)
                    {
                        using (Stream stream = assembly.GetManifestResourceStream(resourceName))
                        using (MemoryStream memory = new MemoryStream())
                        {
                            stream.CopyTo(memory);
                            imageBytes = memory.ToArray();
                        }
                    }
                }

                if (imageBytes == null)
                {
                    Logger.LogInfo("Custom menu title not applied: title.png was not found beside the plugin DLL or as an embedded resource.");
                    return false;
                }

                // The 2x2 size is a placeholder that LoadImage replaces with the decoded size.
                // Mipmaps are off, and the texture is destroyed when decoding fails so it doesn't
                // linger.
                Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!ImageConversion.LoadImage(texture, imageBytes, false))
                {
                    Destroy(texture);
                    Logger.LogError("Custom menu title not applied: title.png could not be loaded.");
                    return false;
                }

                // The sprite spans the whole texture with a centred pivot. Its name is what the
                // restore loop prints when it reports a replaced sprite.
                customSprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f));
                customSprite.name = "TelroNexTitle";

                Sprite replacedSprite = image.sprite;
                // The old sprite's name, rect size and texture size are logged before the swap, so
                // both images can be compared in the log.
                Logger.LogInfo($"Replacing menu title sprite: name={(replacedSprite != null ? replacedSprite.name : "<none>")} rectSize={(replacedSprite != null ? replacedSprite.rect.size.ToString() : "<none>")} textureSize={(replacedSprite != null ? replacedSprite.texture.width + "x" + replacedSprite.texture.height : "<none>")}");
                image.sprite = customSprite;
                return true;
            }
            catch (Exception e)
            {
                Logger.LogError($"Failed to apply custom menu title: {e}");
                return false;
            }
        }

        private System.Collections.IEnumerator LogMenuHierarchyAfterDelay(Scene scene)
        {
            // Give MainMenu's controllers a moment to finish dynamic activation first.
            yield return new WaitForSecondsRealtime(2f);

            try
            {
                // Passing true to GetComponentsInChildren includes inactive objects, so panels the
                // menu hasn't shown yet are listed too.
                foreach (GameObject root in scene.GetRootGameObjects())
                {
                    foreach (UnityEngine.UI.Image image in root.GetComponentsInChildren<UnityEngine.UI.Image>(true))
                    {
                        Vector2 imageRectSize = image.rectTransform.rect.size;
                        Logger.LogInfo($"[menu-ui] path={GetHierarchyPath(image.transform)} activeInHierarchy={image.gameObject.activeInHierarchy} component={image.GetType().Name} sprite={(image.sprite != null ? image.sprite.name : "<none>")} rectSize={imageRectSize}");
                    }

                    foreach (TMPro.TMP_Text text in root.GetComponentsInChildren<TMPro.TMP_Text>(true))
                    {
                        Vector2 textRectSize = text.rectTransform.rect.size;
                        Logger.LogInfo($"[menu-ui] path={GetHierarchyPath(text.transform)} activeInHierarchy={text.gameObject.activeInHierarchy} component={text.GetType().Name} text={text.text} rectSize={textRectSize}");
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogError($"Failed to log MainMenu UI hierarchy: {e}");
            }
        }

        /// <summary>
        /// Walks up to the root and prepends each parent's name. A HeaderImage under MainButtons,
        /// MenuContainer and Canvas yields "Canvas/MenuContainer/MainButtons/HeaderImage".
        /// </summary>
        private static string GetHierarchyPath(Transform transform)
        {
            string path = transform.name;
            while (transform.parent != null)
            {
                transform = transform.parent;
                path = transform.name + "/" + path;
            }
            return path;
        }

        /// <summary>
        /// Stops the old client if one is running, drops the reference and clears the stopped flag,
        /// then starts a fresh client only if Kick is still enabled. Any exception is logged rather
        /// than passed back to the settings callback.
        /// </summary>
        public void RestartKick()
        {
            try
            {
                StopKickChatClient();
                kickChatClient = null;
                kickChatStopped = false;
                if (kickEnabled.Value) StartKickClient();
            }
            catch (Exception e) { Logger.LogError("Failed to restart Kick chat: " + e); }
        }

        void StartKickClient()
        {
            // Invariant-culture parsing that also rejects zero or negative IDs. The default "0"
            // therefore leaves the connection off with an info line, and no client object is
            // created.
            if (!long.TryParse(kickChatroomId.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long roomId) || roomId <= 0)
            {
                // A blank Kick ID is a normal disabled state, not a worker/connection failure.
                Logger.LogInfo("Kick chat is enabled, but Kick.ChatroomId is empty or invalid; the connection remains disabled.");
                return;
            }
            kickChatClient = new KickChat.KickChatClient(
                roomId, kickAppKey.Value, kickCluster.Value, Logger.LogInfo);
            kickChatClient.OnMessage += HandleKickMessage;
            kickChatStopped = false;
            kickChatClient.Start();
        }

        /// <summary>
        /// Accepted messages go into the same Inbox as the debug keys, so Kick chat and fake chat
        /// follow one path from then on.
        /// </summary>
        void HandleKickMessage(KickChat.KickMessage msg)
        {
            // Kick sends edits, deletions, bans, and replies on this same socket.
            // Only normal viewer chat belongs in the game's spawn/poll pipeline.
            if (msg != null && msg.MessageType == "message") EnqueueChat(msg.Username, msg.Content);
        }
        /// <summary>
        /// Unhooks the scene callback, then releases poll and DeadVoice networking and stops Kick.
        /// OnApplicationQuit repeats the last three steps, and the stopped flag keeps Kick.Stop
        /// from being called twice.
        /// </summary>
        void OnDestroy()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            pollNet?.Dispose();
            DeadVoiceFeature.DisposeNetworking();
            StopKickChatClient();
        }

        void OnApplicationQuit()
        {
            pollNet?.Dispose();
            DeadVoiceFeature.DisposeNetworking();
            StopKickChatClient();
        }
        /// <summary>
        /// Does nothing when no client exists or Stop was already called on this client.
        /// </summary>
        void StopKickChatClient()
        {
            if (kickChatClient == null || kickChatStopped) return;
            kickChatStopped = true;
            kickChatClient.Stop();
        }

        // ======================================================== main loop
        private bool turkishAliasesRegistered;
        /// <summary>
        /// turkishAliasesRegistered makes the Turkish alias merge run once per plugin lifetime.
        /// This set limits collision warnings to one per alias key.
        /// </summary>
        private readonly HashSet<string> loggedTurkishAliasCollisions = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Per-frame order: networking upkeep and pending scrap values first, then debug keys, then
        /// the poll, then the network sync and the HUD, and finally up to three chat messages. One
        /// catch logs any exception so the next frame still runs.
        /// </summary>
        private void Update()
        {
            try
            {
                DeadVoiceFeature.UpdateNetworking();
                // Called every frame, ahead of ProcessPendingScrapValueSyncs, with
                // ReceiveScrapValue as the handler for the scrap-value message name.
                DalvatixNet.RegisterNamedMessageHandler(
                    ScrapValueMessageName, ReceiveScrapValue, Logger.LogWarning);
                ProcessPendingScrapValueSyncs();
                RoundManager rm = RoundManager.Instance;
                StartOfRound sor = StartOfRound.Instance;
                // Only a server whose ship has landed counts as the poll host. Both the F8 preview
                // and the poll state sent to pollNet depend on this.
                bool hostPollContext = rm != null && sor != null && rm.IsServer && sor.shipHasLanded;
                // Console-only diagnostics for chat testing and manual poll checks.
                Keyboard k = Keyboard.current;
                if (enableDebugKeys.Value && k != null)
                {
                    if (k.f9Key.wasPressedThisFrame)
                    {
                        ListEnemies();
                        WriteEnemyDiagnostics();
                    }
                    if (k.f4Key.wasPressedThisFrame) WriteItemDiagnostics();
                    if (k.f10Key.wasPressedThisFrame)
                    {
                        // Cycles through sample chat lines from a new fake viewer each time.
                        string test = TestMessages[testIndex++ % TestMessages.Length];
                        // fakeViewer is shared with F5 and F6, so names can skip numbers. Pressing
                        // F10, F5, then F10 gives viewer1, pollviewer2, viewer3.
                        string testUser = "viewer" + (++fakeViewer);
                        Logger.LogInfo($"[fake] {testUser}: {test}");
                        EnqueueChat(testUser, test);
                    }
                    if (k.f11Key.wasPressedThisFrame)
                    {
                        Logger.LogInfo("[fake] spammer: !spawn hoarding bug");
                        // The user name is the same each time, so quick repeats are rejected by
                        // the global or per-user cooldown, which shows that path in the log.
                        EnqueueChat("spammer", "!spawn hoarding bug");
                    }
                    // Local poll smoke tests cast votes directly, bypassing chat.
                    if (k.f5Key.wasPressedThisFrame) poll.CastVote("pollviewer" + (++fakeViewer), 1, pollAllowVoteChange.Value);
                    if (k.f6Key.wasPressedThisFrame) poll.CastVote("pollviewer" + (++fakeViewer), 2, pollAllowVoteChange.Value);
                    // The preview is only requested when this instance is the landed host.
                    if (hostPollContext && k.f8Key.wasPressedThisFrame) poll.ShowDebugPreview(15f);
                }
                // F7 isn't handled here; it is only passed on to poll.Update as a request flag.
                bool overlayTestRequested = enableDebugKeys.Value && k != null && k.f7Key.wasPressedThisFrame;
                // The poll receives every setting each frame rather than holding config entries.
                // An undefined NoVotesBehavior value is replaced with Random before being passed.
                poll.Update(pollEnabled.Value, hostPollContext, sor != null && sor.shipHasLanded, pollStartGraceSeconds.Value, pollItemChancePercent.Value, pollShopItemSharePercent.Value, pollCycleSeconds.Value, pollVoteSeconds.Value, pollMaxPollsPerRound.Value, Enum.IsDefined(typeof(NoVotesOption), pollNoVotesBehavior.Value) ? pollNoVotesBehavior.Value : NoVotesOption.Random, pollShowTargetPlayer.Value, pollWritePollFile.Value, overlayTestRequested);
                // The local poll's HUD state only matters on a landed server; anywhere else Hidden
                // is used.
                var hostPollHudState = hostPollContext ? poll.GetHudState() : PollHudState.Hidden;
                var hud = HUDManager.Instance;
                // The widget is only ready when enabled and when the game HUD container exists and
                // is active in the hierarchy.
                bool hudReady = pollHudEnabled.Value && hud != null
                    && hud.HUDContainer != null && hud.HUDContainer.activeInHierarchy;
                // On a landed host, pollNet gets the local poll's network state; otherwise it gets
                // Hidden. Its return value is the state that non-server instances display, subject
                // to ShowWhenNotHost and hudReady.
                var pollHudState = pollNet.Update(
                    NetworkManager.Singleton, pollEnabled.Value,
                    hostPollContext ? poll.GetNetworkState() : PollHudState.Hidden,
                    pollHudShowWhenNotHost.Value, hudReady, PlayPollSound);
                // A server always shows its own local state, which is Hidden before landing, and
                // ignores pollNet's result. Any other instance shows pollNet's result.
                var hudStateForHost = rm != null && rm.IsServer ? hostPollHudState : pollHudState;
                pollHud.Update(hudStateForHost,
                    pollHudEnabled.Value,
                    Enum.IsDefined(typeof(HudAnchor), pollHudAnchor.Value) ? pollHudAnchor.Value : HudAnchor.TopRight, pollHudOffsetX.Value, pollHudOffsetY.Value,
                    pollHudFontSize.Value, pollHudOpacity.Value, pollHudBackgroundOpacity.Value,
                    pollHudBackgroundColor.Value, pollHudEnemyNameColor.Value, pollHudItemNameColor.Value,
                    pollHudScrapNameColor.Value,
                    pollHudShowBorder.Value, pollHudBorderThickness.Value, pollHudBorderColor.Value,
                    pollHudBoxWidth.Value, pollHudPadding.Value, pollHudShowLatestVote.Value);
                // The queue is consumed by the Unity main thread after network reads.
                // The per-frame cap remains a simple backlog guard.
                for (int messagesProcessed = 0; messagesProcessed < 3 && Inbox.TryDequeue(out var msg); messagesProcessed++) Handle(msg);
            }
            catch (Exception e) { Logger.LogError(e); }
        }

        // ======================================================== helpers

        /// <summary>Lowercase, strip punctuation AND spaces: "New Cool Enemy" == "newcoolenemy".</summary>
        internal static string Norm(string s)
        {
            // Null input is treated as empty, so Norm(null) returns "" and callers can skip empty
            // keys.
            StringBuilder folded = new StringBuilder((s ?? "").Length);
            // Chat commands use ASCII names, while Turkish text can reach users
            // with Turkish letters. Fold only those letters rather than all Unicode.
            foreach (char c in s ?? "")
            {
                switch (c)
                {
                    case '\u00c7': case '\u00e7': folded.Append('c'); break;
                    case '\u011e': case '\u011f': folded.Append('g'); break;
                    case '\u0049': case '\u0130': case '\u0131': folded.Append('i'); break;
                    case '\u00d6': case '\u00f6': folded.Append('o'); break;
                    case '\u015e': case '\u015f': folded.Append('s'); break;
                    case '\u00dc': case '\u00fc': folded.Append('u'); break;
                    default: folded.Append(c); break;
                }
            }
            return new string(folded.ToString().ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
        }
        /// <summary>
        /// Keys and values are both normalized forms. The dictionary is static and grows at runtime
        /// when RegisterTurkishAliases adds entries, so aliases are shared by every lookup made
        /// through TryResolveEnemyType.
        /// </summary>
        static readonly Dictionary<string, string> Aliases = new Dictionary<string, string>
        {   // left side is what users chat; right side is the normalized enemy name as the game lists it
            { "bracken",   "flowerman" },
            { "snareflea", "centipede" }, { "flea", "centipede" },
            { "thumper",   "crawler" },
            { "hygrodere", "blob" },
            { "ghostgirl", "girl" }, { "ghost", "girl" },
            { "eyelessdog","mouthdog" }, { "dog", "mouthdog" },
            { "coilhead",  "spring" },
            { "sporelizard","puffer" }, { "lizard", "puffer" },
            { "lassoman",  "lasso" },
            { "spider",    "bunkerspider" },
            { "hoarder",   "hoardingbug" }, { "bug", "hoardingbug" },
            { "giant",     "forestgiant" },
            { "leviathan", "earthleviathan" },
            { "baboon",    "baboonhawk" }, { "hawk", "baboonhawk" },
            { "bees",      "redlocustbees" }, { "killerbees", "redlocustbees" },
        };
        /// <summary>
        /// Normalizes the name, maps it through at most one alias, then looks it up in the enemy
        /// map. "Coil Head" becomes "coilhead", then "spring", which is found if some level lists
        /// an enemy whose name normalizes to "spring".
        /// </summary>
        private bool TryResolveEnemyType(string name, out EnemyType type)
        {
            var types = GetEnemyTypes();
            // Merging here means Turkish names become usable on the first lookup after enemy types
            // have loaded. An empty map doesn't use up the one-time merge.
            RegisterTurkishAliases(types);
            string key = Norm(name);
            if (Aliases.TryGetValue(key, out string mapped)) key = mapped;
            return types.TryGetValue(key, out type);
        }

        /// <summary>
        /// Adds the normalized Turkish spelling as an alias for the normalized English key. An
        /// alias already in Aliases, or one equal to a different enemy's English name, is skipped,
        /// so Aliases.Add never meets an existing key.
        /// </summary>
        private void RegisterTurkishAliases(Dictionary<string, EnemyType> enemyTypes)
        {
            if (turkishAliasesRegistered || enemyTypes.Count == 0) return;
            turkishAliasesRegistered = true;
            foreach (var entry in Loc.TurkishEnemyNames)
            {
                string alias = Norm(entry.Value), canonical = Norm(entry.Key);
                // Entries that normalize to nothing, or whose Turkish and English forms match
                // after folding, add no alias.
                if (alias.Length == 0 || canonical.Length == 0 || alias == canonical) continue;
                bool chatAliasCollision = Aliases.TryGetValue(alias, out string existingCanonical);
                bool collision = false;
                // A warning is only logged when the existing alias points somewhere else. An
                // existing alias with the same target is skipped without a warning because it
                // already resolves correctly.
                if (chatAliasCollision && Norm(existingCanonical) != canonical)
                {
                    LogTurkishAliasCollision(alias, entry.Value, "an existing chat alias");
                    collision = true;
                }
                if (enemyTypes.TryGetValue(alias, out EnemyType existingEnemyType) && Norm(existingEnemyType.enemyName) != canonical)
                {
                    LogTurkishAliasCollision(alias, entry.Value, "an existing enemy name");
                    collision = true;
                }
                // A Turkish spelling which duplicates another enemy's English
                // name is ambiguous. Keep the existing target instead of making
                // the accepted chat command depend on dictionary ordering.
                if (chatAliasCollision || collision) continue;
                Aliases.Add(alias, canonical);
            }
        }

        private void LogTurkishAliasCollision(string alias, string displayName, string collision)
        {
            // HashSet.Add returns false for a key seen before, so each alias is logged once.
            if (loggedTurkishAliasCollisions.Add(alias)) Logger.LogWarning("Ignoring Turkish enemy alias '" + displayName + "' because it collides with " + collision + ".");
        }
        /// <summary>
        /// Time.time of each requester's last successful chat spawn. It is only written when
        /// cooldowns apply, so poll spawns never touch it.
        /// </summary>
        readonly Dictionary<string, float> lastByUser = new Dictionary<string, float>();
        /// <summary>
        /// Enemies this plugin spawned. Dead or destroyed entries are removed just before each
        /// count, so the list grows only with live spawns.
        /// </summary>
        readonly List<EnemyAI> modSpawnedEnemies = new List<EnemyAI>();
        readonly HashSet<string> loggedInvalidPerEnemyLimitEntries = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// enemyCache is built lazily by GetEnemyTypes. itemCache is built lazily by
        /// GetPollCandidatePool. Both are rebuilt only while empty.
        /// </summary>
        Dictionary<string, EnemyType> enemyCache;
        List<Item> itemCache;
        /// <summary>
        /// Starting at -999 means the first spawn always passes the global cooldown, since now
        /// minus -999 exceeds any ordinary cooldown.
        /// </summary>
        float lastGlobal = -999f;
        /// <summary>
        /// Negative infinity makes the first disabled-command rejection always log.
        /// </summary>
        float lastSpawnDisabledLog = float.NegativeInfinity;

        /// <summary>
        /// Builds a fresh map on each call from the config text, keyed by resolved EnemyType, so an
        /// alias and the game name set the same cap. If one type appears twice, the later entry
        /// wins: "Bracken=2, flowerman=3" gives 3.
        /// </summary>
        Dictionary<EnemyType, int> ParsePerEnemyLimits()
        {
            var limits = new Dictionary<EnemyType, int>();
            foreach (string part in perEnemyLimits.Value.Split(','))
            {
                string entry = part.Trim();
                if (entry.Length == 0) continue;
                // Names are aliases; limits use checked positive decimal counts.
                // Zero would hide an enemy from polls/chat without saying why.
                int separator = entry.IndexOf('=');
                // Needs exactly one '=' that isn't the first character. "Jester==1" and "=2" are
                // rejected here, while "Jester=0" passes this check and fails the count test
                // below.
                if (separator <= 0 || separator != entry.LastIndexOf('='))
                {
                    LogInvalidPerEnemyLimit(entry);
                    continue;
                }
                string name = entry.Substring(0, separator).Trim();
                string countText = entry.Substring(separator + 1).Trim();
                // The count must be an invariant-culture integer of at least 1, and the name must
                // resolve through Norm and Aliases. Otherwise the entry is skipped with a one-time
                // warning.
                if (name.Length == 0 || !int.TryParse(countText, NumberStyles.Integer, CultureInfo.InvariantCulture, out int count) || count < 1 || !TryResolveEnemyType(name, out EnemyType type))
                {
                    LogInvalidPerEnemyLimit(entry);
                    continue;
                }
                limits[type] = count;
            }
            return limits;
        }

        private void LogInvalidPerEnemyLimit(string entry)
        {
            // Warnings are keyed on the trimmed entry text without regard to case, so a bad entry
            // logs once even though parsing repeats on every spawn check.
            if (loggedInvalidPerEnemyLimitEntries.Add(entry)) Logger.LogWarning("Ignoring invalid Limits.PerEnemyLimits entry: '" + entry + "'.");
        }

        /// <summary>Every level's enemy rosters, keyed by normalized enemy name.</summary>
        Dictionary<string, EnemyType> GetEnemyTypes()
        {
            // An empty map is never cached. Calls made before StartOfRound exists return an empty
            // dictionary, and the next call tries again.
            if (enemyCache != null && enemyCache.Count > 0) return enemyCache;
            var dict = new Dictionary<string, EnemyType>();
            var sor = StartOfRound.Instance;
            if (sor == null) return dict;
            // Merges the regular, daytime and outside lists of every level under normalized names.
            // When two types normalize to the same key, the one seen last replaces the earlier
            // one.
            foreach (var level in sor.levels)
                foreach (var list in new[] { level.Enemies, level.DaytimeEnemies, level.OutsideEnemies })
                    foreach (var rarity in list)
                        if (rarity != null && rarity.enemyType != null)
                            dict[Norm(rarity.enemyType.enemyName)] = rarity.enemyType;
            enemyCache = dict;
            return dict;
        }

        /// <summary>
        /// Logs the same lookup map that chat commands and polls use, so it shows which normalized
        /// names resolve.
        /// </summary>
        void ListEnemies()
        {
            var dict = GetEnemyTypes();
            Logger.LogInfo($"Found {dict.Count} enemy types:");
            foreach (var e in dict.Values) Logger.LogInfo("Enemy: " + e.enemyName);
        }
        // F9 dump: one line per loaded EnemyType with its prefab, assembly
        // and the number of levels that register it.
        private void WriteEnemyDiagnostics()
        {
            // Unlike GetEnemyTypes, this scans every loaded EnemyType, including ones no level
            // lists. Each one is reported with its level-registration count so unregistered types
            // stand out.
            try
            {
                var enemyTypes = new List<EnemyType>();
                var seenNames = new HashSet<string>(StringComparer.Ordinal);
                // FindObjectsOfTypeAll also finds loaded enemy types that no level registers.
                foreach (var enemyType in Resources.FindObjectsOfTypeAll<EnemyType>())
                {
                    if (enemyType == null) continue;
                    string name = enemyType.enemyName ?? string.Empty;
                    // The first type found for each exact name is kept; later duplicates are
                    // dropped.
                    if (seenNames.Add(name)) enemyTypes.Add(enemyType);
                }
                enemyTypes.Sort((left, right) => string.Compare(left.enemyName ?? "", right.enemyName ?? "", StringComparison.OrdinalIgnoreCase));
                var lines = new List<string>(enemyTypes.Count);
                var levels = StartOfRound.Instance != null ? StartOfRound.Instance.levels : null;
                foreach (var enemyType in enemyTypes)
                {
                    string name = enemyType.enemyName ?? "";
                    string prefab = enemyType.enemyPrefab != null ? enemyType.enemyPrefab.name : "<none>";
                    EnemyAI enemyAi = enemyType.enemyPrefab != null ? enemyType.enemyPrefab.GetComponent<EnemyAI>() : null;
                    string assembly = enemyAi != null && enemyAi.GetType().Assembly != null && enemyAi.GetType().Assembly.GetName() != null ? enemyAi.GetType().Assembly.GetName().Name ?? "<unknown>" : "<none>";
                    int levelRegistrations = 0;
                    if (levels != null)
                    {
                        foreach (var level in levels)
                        {
                            if (level == null) continue;
                            bool registered = false;
                            // A level counts once even if the type appears in several of its
                            // lists; registered only becomes true, it is never reset within a
                            // level.
                            if (level.Enemies != null) foreach (var item in level.Enemies) if (item != null && item.enemyType == enemyType) registered = true;
                            if (level.DaytimeEnemies != null) foreach (var item in level.DaytimeEnemies) if (item != null && item.enemyType == enemyType) registered = true;
                            if (level.OutsideEnemies != null) foreach (var item in level.OutsideEnemies) if (item != null && item.enemyType == enemyType) registered = true;
                            if (registered) levelRegistrations++;
                        }
                    }
                    // Column order: name, outside flag, daytime flag, power level, max count,
                    // prefab name, has EnemyAI, assembly, a literal "unknown", and the number of
                    // registering levels.
                    lines.Add(string.Join(" | ", new string[] {
                        name, enemyType.isOutsideEnemy.ToString(), enemyType.isDaytimeEnemy.ToString(),
                        enemyType.PowerLevel.ToString(CultureInfo.InvariantCulture), enemyType.MaxCount.ToString(CultureInfo.InvariantCulture),
                        prefab, enemyAi != null ? "yes" : "no", assembly, "unknown",
                        levelRegistrations.ToString(CultureInfo.InvariantCulture)
                    }));
                }
                string path = Path.Combine(Paths.ConfigPath, "dalvatix_enemies.txt");
                File.WriteAllLines(path, lines);
                Logger.LogInfo("Wrote " + lines.Count + " loaded enemy types to " + path + ".");
            }
            catch (Exception e) { Logger.LogError("Could not write loaded enemy diagnostics: " + e); }
        }
        // ---- debug: dump every loaded item, for picking poll candidates/blocklist entries ----
        // Shop status comes from the loaded Terminal.
        private void WriteItemDiagnostics()
        {
            // Writes one line per loaded item with its shop status, read from the first Terminal
            // found, so poll candidates and ItemBlocklist names can be checked against what
            // exists.
            try
            {
                Terminal terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
                var buyableItems = new HashSet<string>(StringComparer.Ordinal);
                // Without a Terminal, every item is reported as not buyable.
                if (terminal != null && terminal.buyableItemsList != null)
                {
                    foreach (Item i in terminal.buyableItemsList)
                    {
                        if (i != null) buyableItems.Add(i.itemName ?? string.Empty);
                    }
                }
                var items = new Dictionary<string, Item>(StringComparer.Ordinal);
                foreach (Item item in Resources.FindObjectsOfTypeAll<Item>())
                {
                    if (item == null) continue;
                    string name = item.itemName ?? string.Empty;
                    // The first item found for each exact itemName is kept; names are sorted
                    // case-insensitively afterwards.
                    if (!items.ContainsKey(name)) items.Add(name, item);
                }
                var lines = new List<string>(items.Count);
                foreach (var pair in items.OrderBy(entry => entry.Key, StringComparer.OrdinalIgnoreCase))
                {
                    Item item = pair.Value;
                    GameObject prefab = item.spawnPrefab;
                    bool prefabAvailable = prefab != null;
                    bool network = prefabAvailable && prefab.GetComponent<NetworkObject>() != null;
                    bool grabbable = prefabAvailable && prefab.GetComponent<GrabbableObject>() != null;
                    // Column order: name, isScrap, buyable, creditsWorth, prefab present, has
                    // NetworkObject, has GrabbableObject.
                    lines.Add(string.Join(" | ", new string[] {
                        pair.Key,
                        item.isScrap.ToString(),
                        buyableItems.Contains(pair.Key) ? "yes" : "no",
                        item.creditsWorth.ToString(CultureInfo.InvariantCulture),
                        prefabAvailable ? "yes" : "no",
                        network ? "yes" : "no",
                        grabbable ? "yes" : "no"
                    }));
                }
                string path = Path.Combine(Paths.ConfigPath, "dalvatix_items.txt");
                File.WriteAllLines(path, lines);
                Logger.LogInfo("Wrote " + lines.Count + " loaded items to " + path + ".");
            }
            catch (Exception e) { Logger.LogError("Could not write loaded item diagnostics: " + e); }
        }
        /// <summary>
        /// Rejections only go to the log; nothing is sent back to chat.
        /// </summary>
        private void Reject(string user, string reason)
        {
            Logger.LogInfo($"[rejected] {user}: {reason}");
        }

        // ======================================================== spawn

        void Handle(ChatMessage msg)
        {
            // Vote forms are checked first and consumed even while no poll is open, so a bare vote
            // line never reaches the spawn command.
            string text = (msg.Text ?? "").Trim();
            if (Poll.TryParseVote(text, out int vote))
            {
                if (poll.IsOpen) poll.CastVote(msg.User, vote, pollAllowVoteChange.Value);
                return;
            }
            // Name-based votes are parsed by the poll itself, since only it knows the current
            // option names.
            if (poll.TryParseNameVote(text, out vote))
            {
                if (poll.IsOpen) poll.CastVote(msg.User, vote, pollAllowVoteChange.Value);
                return;
            }
            // A bare prefix without an enemy name is ignored silently.
            string cmd = prefix.Value.Trim();
            // The space after the prefix is required. "!spawn baboon" matches, while
            // "!spawnbaboon" and a bare "!spawn" do not. The comparison ignores case.
            if (!text.StartsWith(cmd + " ", StringComparison.OrdinalIgnoreCase)) return;
            if (!spawnCommandEnabled.Value)
            {
                // Log the disabled command at most once every ten seconds.
                float now = UnityEngine.Time.time;
                // Throttles the disabled-command log to one line per ten seconds of game time,
                // whatever the number of viewers.
                if (now - lastSpawnDisabledLog >= 10f)
                {
                    Logger.LogInfo("[rejected] " + msg.User + ": spawn command disabled");
                    lastSpawnDisabledLog = now;
                }
                return;
            }
            // The remainder after the prefix becomes the enemy name. "!spawn Baboon Hawk" gives
            // "Baboon Hawk", which later normalizes to "baboonhawk".
            string name = text.Substring(cmd.Length).Trim();
            if (name.Length == 0) return;
            if (!TryResolveEnemyType(name, out EnemyType type))
            {
                Reject(msg.User, $"unknown enemy '{name}'"); return;
            }
            // Chat spawns apply both cooldowns; the reason and target are dropped here because
            // TrySpawn already logs the rejection.
            TrySpawn(msg.User, type, true, out _, out _);
        }

        /// <summary>
        /// Enemies pass the blocklists, deduplication and the same EvaluateSpawn checks used by
        /// chat, minus cooldowns. Items come from a cached list, are filtered by ItemBlocklist,
        /// then checked for current offerability. Diagnostics count each stage and record up to
        /// three item failures.
        /// </summary>
        private PollCandidatePool GetPollCandidatePool()
        {
            var diagnostics = new PollPoolDiagnostics();
            var excludedNames = new HashSet<string>(StringComparer.Ordinal);
            var excludedTypes = new HashSet<EnemyType>();
            // The spawn blocklist and the poll blocklist are joined, so an enemy blocked for chat
            // is never offered in a poll either.
            string[] blocked = (blocklist.Value + "," + pollBlocklist.Value).Split(',');
            foreach (string s in blocked)
            {
                string normalized = Norm(s);
                if (normalized.Length == 0) continue;
                excludedNames.Add(normalized);
                // Each entry is excluded both by its normalized text and by the type it resolves
                // to. "bracken" therefore removes the type stored under "flowerman".
                if (TryResolveEnemyType(s, out EnemyType type)) excludedTypes.Add(type);
            }

            // Loaded enemy rosters use non-null Unity references; diagnostics count each stage.
            var deduped = GetEnemyTypes().Values
                .Where(type => type != null && !excludedNames.Contains(Norm(type.enemyName)) && !excludedTypes.Contains(type))
                .GroupBy(type => Norm(type.enemyName)).Select(group => group.First()).Distinct().ToList();
            // Grouping by normalized name keeps one type per name before availability is checked.
            diagnostics.EnemiesAfterDedupeAndBlocklist = deduped.Count;
            var enemyCandidates = new List<EnemyType>(deduped.Count);
            // Each remaining type goes through EvaluateSpawn without cooldowns. The pool therefore
            // changes with live counts, per-type caps, nest presence, and which players are inside
            // or outside.
            foreach (var type in deduped) if (IsSpawnableNow(type)) enemyCandidates.Add(type);
            diagnostics.EnemiesOfferableNow = enemyCandidates.Count;

            // Built once per plugin lifetime, unless the build produced nothing. Later rounds
            // reuse it, and the blocklist is applied afterwards so edits still take effect.
            if (itemCache == null || itemCache.Count == 0)
            {
                itemCache = new List<Item>();
                Terminal terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
                var allItems = StartOfRound.Instance != null && StartOfRound.Instance.allItemsList != null
                    ? StartOfRound.Instance.allItemsList.itemsList : null;
                // Shop items are only accepted when their normalized name also appears in the
                // game's full item list. Without that list, the shop part adds nothing.
                var buyableNames = allItems != null
                    ? new HashSet<string>(allItems.Where(item => item != null).Select(item => Norm(item.itemName)), StringComparer.Ordinal)
                    : new HashSet<string>(StringComparer.Ordinal);
                if (allItems != null)
                {
                    foreach (var item in allItems)
                        if (item != null && item.isScrap && IsValidPollItem(item)) itemCache.Add(item);
                }
                if (terminal != null && terminal.buyableItemsList != null && buyableNames.Count > 0)
                {
                    foreach (var item in terminal.buyableItemsList)
                    {
                        if (item == null || !buyableNames.Contains(Norm(item.itemName)) || item.isScrap) continue;
                        if (!IsValidPollItem(item)) continue;
                        itemCache.Add(item);
                    }
                }
                // Deduplicates by normalized name, keeping the first item, so a scrap entry wins
                // over a shop entry of the same name.
                itemCache = itemCache.GroupBy(item => Norm(item.itemName)).Select(group => group.First()).ToList();
            }

            // ItemBlocklist suppresses both item roles, independent of observed scrap values.
            var blockedItemNames = new HashSet<string>(((pollItemBlocklist.Value ?? string.Empty).Split(',')).Select(Norm), StringComparer.Ordinal);
            // Removing the empty key stops blank list entries, such as a trailing comma, from
            // matching items whose names normalize to nothing.
            blockedItemNames.Remove(string.Empty);
            var filteredItems = itemCache.Where(item => item != null && !blockedItemNames.Contains(Norm(item.itemName)))
                .GroupBy(item => Norm(item.itemName)).Select(group => group.First()).ToList();
            // These two counts are taken after the blocklist but before offerability checks, so
            // comparing them with the OfferableNow counts shows how many items the live checks
            // removed.
            diagnostics.ShopItemsAfterDedupeAndBlocklist = filteredItems.Count(item => item != null && !item.isScrap);
            diagnostics.ScrapItemsAfterDedupeAndBlocklist = filteredItems.Count(item => item != null && item.isScrap);
            var items = new List<Item>(filteredItems.Count);
            foreach (Item item in filteredItems)
            {
                string failureReason = GetItemOfferabilityFailureReason(item);
                if (failureReason == null)
                {
                    items.Add(item);
                    if (item.isScrap) diagnostics.ScrapItemsOfferableNow++;
                    else diagnostics.ShopItemsOfferableNow++;
                }
                else if (diagnostics.FailedItemChecks.Count < 3)
                {
                    // Only the first three failures are kept, so a game state that fails every
                    // item, such as before landing, leaves a short diagnostic.
                    diagnostics.FailedItemChecks.Add((item.itemName ?? "<unnamed>") + ": " + failureReason);
                }
            }

            return new PollCandidatePool { Enemies = enemyCandidates, Items = items, Diagnostics = diagnostics };
        }

        /// <summary>
        /// Returns null when the item can be offered now; otherwise it returns the first failing
        /// check's reason. Prefab checks come first, then game state, then the blocklist, then at
        /// least one eligible player.
        /// </summary>
        private string GetItemOfferabilityFailureReason(Item item)
        {
            RoundManager roundManager = RoundManager.Instance;
            StartOfRound sor = StartOfRound.Instance;
            if (item == null) return "item reference is null";
            if (item.spawnPrefab == null) return "spawnPrefab is missing";
            if (item.spawnPrefab.GetComponent<NetworkObject>() == null) return "prefab has no NetworkObject";
            if (item.spawnPrefab.GetComponent<GrabbableObject>() == null) return "prefab has no GrabbableObject";
            if (roundManager == null || sor == null) return "not in a game";
            if (!roundManager.IsServer) return "not the host";
            if (!sor.shipHasLanded) return "ship has not landed";
            var blockedItemNames = new HashSet<string>((pollItemBlocklist.Value ?? string.Empty).Split(',').Select(name => Norm(name)), StringComparer.Ordinal);
            if (blockedItemNames.Contains(Norm(item.itemName))) return "item is blocklisted";
            if (GetEligibleItemPlayers(sor).Count == 0) return "no eligible player";
            return null;
        }

        /// <summary>
        /// Static prefab check shared by cache building and both give methods: a spawn prefab with
        /// both a NetworkObject and a GrabbableObject.
        /// </summary>
        private static bool IsValidPollItem(Item item)
        {
            return item != null && item.spawnPrefab != null && item.spawnPrefab.GetComponent<NetworkObject>() != null && item.spawnPrefab.GetComponent<GrabbableObject>() != null;
        }
        /// <summary>
        /// Eligible players are controlled, alive, and neither in the ship room nor in the
        /// elevator. A missing StartOfRound or player array gives an empty list.
        /// </summary>
        private static List<PlayerControllerB> GetEligibleItemPlayers(StartOfRound sor)
        {
            if (sor == null || sor.allPlayerScripts == null) return new List<PlayerControllerB>();
            return sor.allPlayerScripts.Where(player => player != null && player.isPlayerControlled && !player.isPlayerDead && !player.isInHangarShipRoom && !player.isInElevator).ToList();
        }
        /// <summary>
        /// Enemy winners go through TrySpawn without cooldowns and with requester "poll", which
        /// also suppresses the spawn tip. Item winners pick the scrap or shop path by kind. In
        /// every case, the chosen player's name is returned for the result message.
        /// </summary>
        private PollSpawnResult SpawnPollWinner(PollOption winner)
        {
            if (winner.Kind == OptionKind.Enemy)
            {
                bool spawned = TrySpawn("poll", winner.Enemy, false, out string enemyReason, out PlayerControllerB enemyTarget);
                return new PollSpawnResult { Spawned = spawned, FailureReason = enemyReason, TargetPlayerName = enemyTarget != null ? enemyTarget.playerUsername : null };
            }
            bool itemSpawned = winner.Kind == OptionKind.Scrap
                ? TryGiveScrap("poll", winner.Item, out string reason, out PlayerControllerB target)
                : TryGiveItem("poll", winner.Item, out reason, out target);
            // A reason code is only derived for item failures, so enemy results carry a text
            // reason and no code.
            return new PollSpawnResult { Spawned = itemSpawned, FailureReason = reason, FailureReasonCode = itemSpawned ? PollFailureReasonCode.None : GetItemFailureReasonCode(reason), TargetPlayerName = target != null ? target.playerUsername : null };
        }

        /// <summary>
        /// Maps the text reasons produced by TryGiveItem and TryGiveScrap to codes by prefix. "no
        /// eligible item player" gives ItemNoEligiblePlayer, and texts like "scrap prefab
        /// unavailable" give ItemSpawnFailed.
        /// </summary>
        private static PollFailureReasonCode GetItemFailureReasonCode(string reason)
        {
            if (string.IsNullOrEmpty(reason)) return PollFailureReasonCode.ItemSpawnFailed;
            if (reason.StartsWith("not in a game", StringComparison.OrdinalIgnoreCase)) return PollFailureReasonCode.NotInGame;
            if (reason.StartsWith("not the host", StringComparison.OrdinalIgnoreCase)) return PollFailureReasonCode.NotHost;
            if (reason.StartsWith("ship hasn't landed", StringComparison.OrdinalIgnoreCase)) return PollFailureReasonCode.ShipNotLanded;
            if (reason.StartsWith("item is blocklisted", StringComparison.OrdinalIgnoreCase)) return PollFailureReasonCode.ItemBlocked;
            return reason.StartsWith("no eligible item player", StringComparison.OrdinalIgnoreCase) ? PollFailureReasonCode.ItemNoEligiblePlayer : PollFailureReasonCode.ItemSpawnFailed;
        }
        /// <summary>
        /// Checks the host context, the prefab, the blocklist and eligible players in that order,
        /// then drops the item in front of a random eligible player. Any exception becomes the
        /// reason "item prefab spawn failed".
        /// </summary>
        private bool TryGiveItem(string requester, Item item, out string reason, out PlayerControllerB target)
        {
            reason = null; target = null;
            try
            {
                RoundManager roundManager = RoundManager.Instance;
                StartOfRound sor = StartOfRound.Instance;
                if (roundManager == null || sor == null) { reason = "not in a game"; return false; }
                if (!roundManager.IsServer) { reason = "not the host"; return false; }
                if (!sor.shipHasLanded) { reason = "ship hasn't landed"; return false; }
                // Scrap is refused on this path, so a scrap winner can't arrive here with no
                // value.
                if (!IsValidPollItem(item) || item.isScrap || sor.propsContainer == null)
                { reason = "item prefab unavailable"; return false; }

                var blockedItemNames = new HashSet<string>(
                    (pollItemBlocklist.Value ?? string.Empty).Split(',').Select(name => Norm(name)), StringComparer.Ordinal);
                if (blockedItemNames.Contains(Norm(item.itemName))) { reason = "item is blocklisted"; return false; }
                var players = GetEligibleItemPlayers(sor);
                if (players.Count == 0) { reason = "no eligible item player"; return false; }
                // The target is chosen uniformly from eligible players; Random.Range with integers
                // excludes the upper bound.
                target = players[UnityEngine.Random.Range(0, players.Count)];

                // 1.5 units along the player's facing and 0.4 up, so the object appears just ahead
                // of the player.
                Vector3 spawnPosition = target.transform.position + target.transform.forward * 1.5f + Vector3.up * 0.4f;
                // Parented to the ship's props container, and flagged with the player's current
                // factory, ship and elevator state, before the network spawn.
                GameObject spawned = UnityEngine.Object.Instantiate(item.spawnPrefab, spawnPosition, Quaternion.identity, sor.propsContainer);
                GrabbableObject grabbable = spawned.GetComponent<GrabbableObject>();
                NetworkObject network = spawned.GetComponent<NetworkObject>();
                grabbable.fallTime = 0f;
                grabbable.isInFactory = target.isInsideFactory;
                grabbable.isInShipRoom = target.isInHangarShipRoom;
                grabbable.isInElevator = target.isInElevator;
                // Spawn(false) means the object isn't destroyed with the scene; re-setting the
                // same parent afterwards applies the parenting to the networked object.
                network.Spawn(false);
                network.TrySetParent(spawned.transform.parent, true);
                Logger.LogInfo($"[poll item] {item.itemName} spawned for {requester} near {target.playerUsername}.");
                return true;
            }
            catch (Exception e) { Logger.LogError("Could not spawn poll item: " + e); reason = "item prefab spawn failed"; return false; }
        }

        /// <summary>
        /// Same checks and placement as TryGiveItem, except that it requires a scrap item and the
        /// round's anomaly random source. The scrap is spawned without a parent, then given a
        /// rolled value that the host applies and sends to clients.
        /// </summary>
        private bool TryGiveScrap(string requester, Item item, out string reason, out PlayerControllerB target)
        {
            reason = null; target = null;
            try
            {
                RoundManager roundManager = RoundManager.Instance;
                StartOfRound sor = StartOfRound.Instance;
                if (roundManager == null || sor == null) { reason = "not in a game"; return false; }
                if (!roundManager.IsServer) { reason = "not the host"; return false; }
                if (!sor.shipHasLanded) { reason = "ship hasn't landed"; return false; }
                if (!IsValidPollItem(item) || !item.isScrap || roundManager.AnomalyRandom == null)
                { reason = "scrap prefab unavailable"; return false; }
                var blockedItemNames = new HashSet<string>(
                    (pollItemBlocklist.Value ?? string.Empty).Split(',').Select(name => Norm(name)), StringComparer.Ordinal);
                if (blockedItemNames.Contains(Norm(item.itemName))) { reason = "item is blocklisted"; return false; }
                var players = GetEligibleItemPlayers(sor);
                if (players.Count == 0) { reason = "no eligible item player"; return false; }
                target = players[UnityEngine.Random.Range(0, players.Count)];
                Vector3 spawnPosition = target.transform.position + target.transform.forward * 1.5f + Vector3.up * 0.4f;
                // No parent here, unlike shop items, and the resting rotation from the item's
                // properties is applied before the spawn.
                GameObject spawned = UnityEngine.Object.Instantiate(item.spawnPrefab, spawnPosition, Quaternion.identity, null);
                GrabbableObject grabbable = spawned.GetComponent<GrabbableObject>();
                NetworkObject network = spawned.GetComponent<NetworkObject>();
                grabbable.transform.rotation = Quaternion.Euler(grabbable.itemProperties.restingRotation);
                grabbable.fallTime = 0f;

                // Rolled value, times the level's scrap multiplier, times the config multiplier
                // clamped to 0–3, truncated toward zero. A roll of 80 with a level multiplier of
                // 0.4 and a config of 1.5 gives 48; a config of 5 acts as 3.
                int scrapValue = (int)(roundManager.AnomalyRandom.Next(item.minValue, item.maxValue) * roundManager.scrapValueMultiplier * Mathf.Clamp(pollScrapValueMultiplier.Value, 0f, 3f));
                scrapValue = Mathf.Clamp(scrapValue, 0, MaximumSyncedScrapValue);
                network.Spawn(false);
                grabbable.SetScrapValue(scrapValue);
                // The host adds the value to the level total itself; each client adds the same
                // value when applying the synced message.
                roundManager.totalScrapValueInLevel += scrapValue;
                // Sent after Spawn so the network object ID exists for clients to look up.
                SendScrapValueToClients(network.NetworkObjectId, scrapValue);
                Logger.LogInfo($"[poll scrap] {item.itemName} spawned for {requester} near {target.playerUsername} with value {scrapValue}.");
                return true;
            }
            catch (Exception e) { Logger.LogError("Could not spawn poll scrap: " + e); reason = "scrap spawn failed"; return false; }
        }

        /// <summary>
        /// Message layout: protocol version, network object ID, value. That is 4 + 8 + 4 = 16
        /// bytes, which is the writer's size. Send failures and exceptions are logged once per key
        /// and never thrown.
        /// </summary>
        private void SendScrapValueToClients(ulong networkObjectId, int value)
        {
            try
            {
                using (var writer = new FastBufferWriter(sizeof(int) + sizeof(ulong) + sizeof(int), Unity.Collections.Allocator.Temp))
                {
                    writer.WriteValueSafe(ScrapValueProtocolVersion);
                    writer.WriteValueSafe(networkObjectId);
                    writer.WriteValueSafe(value);
                    // The host already set the value locally; only clients need the message.
                    if (!DalvatixNet.SendToClientsExceptServer(ScrapValueMessageName, writer, NetworkDelivery.ReliableSequenced))
                        LogScrapSyncErrorOnce("send", "Could not send scrap value for network object " + networkObjectId + ".");
                }
            }
            catch (Exception ex)
            {
                LogScrapSyncErrorOnce("send-exception", "Could not serialize scrap value for network object " + networkObjectId + ": " + ex);
            }
        }

        /// <summary>
        /// Reads the message only when it came from the server and carries the expected version.
        /// The value is clamped, then queued for ProcessPendingScrapValueSyncs, because the object
        /// may not have spawned on this client yet.
        /// </summary>
        private void ReceiveScrapValue(ulong senderClientId, FastBufferReader reader)
        {
            try
            {
                if (!DalvatixNet.IsMessageFromServer(senderClientId)) return;
                reader.ReadValueSafe(out int protocolVersion);
                if (protocolVersion != ScrapValueProtocolVersion)
                {
                    LogScrapSyncErrorOnce(
                        "protocol-" + protocolVersion,
                        "Ignoring scrap value message with protocol version " + protocolVersion + ".");
                    return;
                }
                reader.ReadValueSafe(out ulong objectId);
                reader.ReadValueSafe(out int value);
                int clampedValue = Mathf.Clamp(value, 0, MaximumSyncedScrapValue);
                // An ID already applied, or already waiting, is ignored. This keeps a repeated
                // message from adding its value to the level total twice.
                if (syncedScrapObjectIds.Contains(objectId) || !pendingScrapValueObjectIds.Add(objectId)) return;

                // The first attempt is due at once and the entry expires ten seconds later.
                // Unscaled time keeps both from depending on timeScale.
                float now = Time.unscaledTime;
                pendingScrapValueSyncs.Enqueue(new PendingScrapValueSync
                {
                    NetworkObjectId = objectId,
                    Value = clampedValue,
                    NextAttemptTime = now,
                    ExpirationTime = now + 10f
                });
            }
            catch (Exception ex)
            {
                LogScrapSyncErrorOnce("receive", "Could not receive scrap value message: " + ex);
            }
        }

        /// <summary>
        /// Runs every frame from Update. It first resets the sync state when the lobby changes,
        /// then tries each queued value once against the spawned-object table. It applies each
        /// value it can and re-queues the rest with 0.2-second spacing until they expire.
        /// </summary>
        private void ProcessPendingScrapValueSyncs()
        {
            try
            {
                int generation = DalvatixNet.LobbyGeneration;
                // A new lobby generation clears pending, in-flight and applied IDs, so IDs from an
                // old session neither block nor receive new values.
                if (scrapValueLobbyGeneration != generation)
                {
                    pendingScrapValueSyncs.Clear();
                    pendingScrapValueObjectIds.Clear();
                    syncedScrapObjectIds.Clear();
                    scrapValueLobbyGeneration = generation;
                }
                // Queued entries stay queued while not connected as a client or while the managers
                // are missing. Their expiry time still passes, so they are dropped on the first
                // pass after reconnecting if ten seconds have gone by.
                if (!DalvatixNet.IsClient || !DalvatixNet.IsConnected) return;
                NetworkManager manager = NetworkManager.Singleton;
                RoundManager roundManager = RoundManager.Instance;
                if (manager == null || manager.SpawnManager == null || roundManager == null) return;

                // The count is captured before looping, so entries re-queued in this pass wait
                // until the next frame instead of looping forever.
                int count = pendingScrapValueSyncs.Count;
                float now = Time.unscaledTime;
                for (int i = 0; i < count; i++)
                {
                    PendingScrapValueSync pending = pendingScrapValueSyncs.Dequeue();
                    try
                    {
                        if (now >= pending.ExpirationTime)
                        {
                            pendingScrapValueObjectIds.Remove(pending.NetworkObjectId);
                            LogScrapSyncErrorOnce(
                                "timeout-" + pending.NetworkObjectId,
                                "Timed out waiting for scrap network object " + pending.NetworkObjectId + ".");
                            continue;
                        }
                        // Entries still waiting out their 0.2-second gap go back to the end
                        // unchanged.
                        if (now < pending.NextAttemptTime)
                        {
                            pendingScrapValueSyncs.Enqueue(pending);
                            continue;
                        }
                        // When the object exists, the value is applied, added to the level total,
                        // and the ID moves from pending to synced. A missing GrabbableObject ends
                        // that entry with a one-time warning.
                        if (manager.SpawnManager.SpawnedObjects.TryGetValue(pending.NetworkObjectId, out NetworkObject networkObject))
                        {
                            GrabbableObject grabbable = networkObject != null
                                ? networkObject.GetComponent<GrabbableObject>() : null;
                            if (grabbable == null)
                            {
                                pendingScrapValueObjectIds.Remove(pending.NetworkObjectId);
                                LogScrapSyncErrorOnce(
                                    "missing-grabbable-" + pending.NetworkObjectId,
                                    "Scrap network object " + pending.NetworkObjectId + " has no GrabbableObject.");
                                continue;
                            }
                            grabbable.SetScrapValue(pending.Value);
                            roundManager.totalScrapValueInLevel += pending.Value;
                            pendingScrapValueObjectIds.Remove(pending.NetworkObjectId);
                            syncedScrapObjectIds.Add(pending.NetworkObjectId);
                            continue;
                        }
                        // Object not spawned yet: retry in 0.2 seconds. An entry queued at time
                        // 5.0 is tried about every 0.2 seconds until 15.0.
                        pending.NextAttemptTime = now + 0.2f;
                        pendingScrapValueSyncs.Enqueue(pending);
                    }
                    catch (Exception ex)
                    {
                        // After an exception, the entry is retried only before its expiry;
                        // otherwise its ID is released so a later message for the same object can
                        // queue again.
                        if (now < pending.ExpirationTime)
                        {
                            pending.NextAttemptTime = now + 0.2f;
                            pendingScrapValueSyncs.Enqueue(pending);
                        }
                        else pendingScrapValueObjectIds.Remove(pending.NetworkObjectId);
                        LogScrapSyncErrorOnce(
                            "apply-" + pending.NetworkObjectId,
                            "Could not apply scrap value for network object " + pending.NetworkObjectId + ": " + ex);
                    }
                }
            }
            catch (Exception ex)
            {
                LogScrapSyncErrorOnce("process", "Could not apply synced scrap value: " + ex);
            }
        }

        /// <summary>
        /// Keys include the object ID or version where relevant, so each distinct problem logs once
        /// and repeats stay silent.
        /// </summary>
        private void LogScrapSyncErrorOnce(string key, string message)
        {
            if (loggedScrapSyncErrors.Add(key)) Logger.LogWarning(message);
        }

        /// <summary>
        /// Uses the HUD's tip sounds through the game's random-clip helper; it does nothing when
        /// the HUD, its audio source, or the clip list is missing or empty.
        /// </summary>
        private void PlayPollSound()
        {
            var hud = HUDManager.Instance;
            if (hud != null && hud.UIAudio != null && hud.tipsSFX != null && hud.tipsSFX.Length > 0) RoundManager.PlayRandomClip(hud.UIAudio, hud.tipsSFX, false, 1f, 0, 1000);
        }
        /// <summary>
        /// Called at startup and on every language setting change.
        /// </summary>
        private void UpdateLanguage() => Loc.Current = Enum.IsDefined(typeof(LanguageOption), displayLanguage.Value) ? displayLanguage.Value : LanguageOption.English;
        /// <summary>
        /// The poll's availability test: every EvaluateSpawn rule except cooldowns, with requester
        /// "poll".
        /// </summary>
        public bool IsSpawnableNow(EnemyType type)
        {
            return EvaluateSpawn(type, "poll", false, out _, out _);
        }

        /// <summary>
        /// Checks run in a fixed order, and the first failure sets a reason and returns: game
        /// context, blocklist, nest requirement, cooldowns if requested, total live cap, per-type
        /// cap, then a player on the right side of the facility. On success, target holds a random
        /// such player.
        /// </summary>
        private bool EvaluateSpawn(
            EnemyType type, string requester, bool applyCooldowns, out string reason, out PlayerControllerB target)
        {
            reason = null;
            target = null;
            RoundManager rm = RoundManager.Instance;
            StartOfRound sor = StartOfRound.Instance;
            if (rm == null || sor == null) { reason = "not in a game"; return false; }
            if (!rm.IsServer) { reason = "not the host"; return false; }
            if (!sor.shipHasLanded) { reason = "ship hasn't landed"; return false; }

            // blocklist, matched as typed and through its alias, so "bracken" blocks flowerman
            var blocked = new HashSet<string>(blocklist.Value.Split(',').Select(Norm));
            // Each blocklist entry is matched both as its normalized text and through
            // TryResolveEnemyType, so "bracken" blocks the type named flowerman. Entries are
            // resolved on every call.
            if (blocked.Contains(Norm(type.enemyName)) || blocked.Any(s => TryResolveEnemyType(s, out EnemyType b) && b == type))
            { reason = $"{type.enemyName} is blocked"; return false; }

            // Some outside enemies spawn from a level nest object; skip offerings the current moon cannot host.
            if (type.isOutsideEnemy && type.nestSpawnPrefab != null && type.requireNestObjectsToSpawn
                && !rm.enemyNestSpawnObjects.Any(n => n != null && n.enemyType == type))
            { reason = $"{type.enemyName} needs a nest that doesn't exist on this moon"; return false; }

            // The caller opts into applying cooldowns.
            if (applyCooldowns)
            {
                // The global cooldown is checked before the per-user one, so a viewer under both
                // sees "global cooldown".
                float now = Time.time;
                if (now - lastGlobal < globalCooldown.Value)
                { reason = "global cooldown"; return false; }
                // Remaining time is rounded up. A 30-second cooldown with the last spawn 12.4
                // seconds ago leaves 17.6, shown as "18s left".
                if (lastByUser.TryGetValue(requester, out float last) && now - last < userCooldown.Value)
                { reason = $"your cooldown: {Mathf.CeilToInt(userCooldown.Value - (now - last))}s left"; return false; }
            }

            // The enemy's alive count, optionally filtered to mod-spawned enemies.
            if (countOnlyModEnemies.Value) modSpawnedEnemies.RemoveAll(e => e == null || e.isEnemyDead);
            // Counts either the tracked mod spawns or every live enemy in the round. With maxLive
            // 8 and 8 alive, the spawn is refused.
            int alive = countOnlyModEnemies.Value
                ? modSpawnedEnemies.Count
                : rm.SpawnedEnemies.Count(e => e != null && !e.isEnemyDead);
            if (alive >= maxLive.Value)
            { reason = $"too many enemies alive ({alive})"; return false; }

            // A type missing from the parsed map uses DefaultPerEnemyMax.
            var limits = ParsePerEnemyLimits();
            // A type with an explicit cap uses it, and any other type uses the default. A result
            // of 0 skips the per-type check entirely.
            if (!limits.TryGetValue(type, out int typeMax)) typeMax = defaultPerEnemyMax.Value;
            if (typeMax > 0)
            {
                if (countOnlyModEnemies.Value) modSpawnedEnemies.RemoveAll(e => e == null || e.isEnemyDead);
                var pool = countOnlyModEnemies.Value ? modSpawnedEnemies : rm.SpawnedEnemies;
                int typeAlive = pool.Count(e => e != null && !e.isEnemyDead && e.enemyType == type);
                if (typeAlive >= typeMax)
                { reason = $"{type.enemyName} limit reached ({typeAlive} alive)"; return false; }
            }

            // Outside enemies target a player outside; inside enemies target a player inside the facility.
            bool wantInside = !type.isOutsideEnemy;
            // Outside enemies need an alive, controlled player outside the facility, and inside
            // enemies need one inside it. Players in the ship room never qualify.
            var players = sor.allPlayerScripts
                .Where(p => p != null && p.isPlayerControlled && !p.isPlayerDead
                            && !p.isInHangarShipRoom && p.isInsideFactory == wantInside)
                .ToList();
            if (players.Count == 0)
            { reason = $"{type.enemyName} needs a player {(wantInside ? "inside the facility" : "outside")}"; return false; }

            // The same uniform random choice as for items; TrySpawn places the enemy around this
            // player.
            target = players[UnityEngine.Random.Range(0, players.Count)];
            return true;
        }

        /// <summary>
        /// Validates through EvaluateSpawn, finds a walkable point near the target, spawns through
        /// the round manager, stamps cooldowns, and tracks the new EnemyAI for the live counts. It
        /// then shows a tip for chat requesters and logs distance details.
        /// </summary>
        bool TrySpawn(string requester, EnemyType type, bool applyCooldowns, out string reason, out PlayerControllerB target)
        {
            target = null;
            if (!EvaluateSpawn(type, requester, applyCooldowns, out reason, out target))
            {
                Reject(requester, reason);
                return false;
            }

            RoundManager rm = RoundManager.Instance;

            // A point on a circle around the target.
            Vector2 off = UnityEngine.Random.insideUnitCircle.normalized * spawnRadius.Value;
            // A point exactly spawnRadius away in a random horizontal direction: with radius 9,
            // the offset is 9 units in x/z. NavMesh.SamplePosition then snaps it to the nearest
            // walkable spot within 10 units, or the spawn is refused.
            Vector3 want = target.transform.position + new Vector3(off.x, 0, off.y);
            // If that point is off the walkable surface, search within 10 units of it.
            if (!UnityEngine.AI.NavMesh.SamplePosition(want, out UnityEngine.AI.NavMeshHit hit, 10f, -1))
            { reason = "no walkable spot near target"; Reject(requester, reason); return false; }

            // The enemy's network object; synchronization across clients is handled by the networking layer.
            var netRef = rm.SpawnEnemyGameObject(hit.position, 0f, -1, type);
            // Cooldowns are stamped as soon as the spawn call is made, before the tracking checks
            // below. An enemy that was spawned but couldn't be tracked still counts against both
            // cooldowns.
            if (applyCooldowns)
            {
                lastGlobal = Time.time;
                lastByUser[requester] = lastGlobal;
            }

            // An enemy that can't be resolved to its EnemyAI is never added to modSpawnedEnemies,
            // so with CountOnlyModEnemies it doesn't count toward the caps.
            if (!netRef.TryGet(out NetworkObject spawnedNetworkObject))
            {
                Logger.LogError($"Could not track spawned {type.enemyName} for the live enemy cap.");
                reason = "";
                return false;
            }
            var spawnedEnemyAi = spawnedNetworkObject.GetComponent<EnemyAI>();
            if (spawnedEnemyAi == null)
            {
                Logger.LogError($"Spawned {type.enemyName} has no EnemyAI component; it cannot be tracked for the live enemy cap.");
                reason = "";
                return false;
            }

            // Adding to the tracked list is what makes this enemy count toward MaxLiveEnemies and
            // per-type caps when CountOnlyModEnemies is on.
            modSpawnedEnemies.Add(spawnedEnemyAi);

            // Poll spawns skip the tip because the poll shows its own result. Header and body text
            // are adapted to the tip panel's font via Loc.ForFont.
            if (showSpawnTips.Value && requester != "poll" && HUDManager.Instance != null)
            {
                HUDManager hud = HUDManager.Instance;
                TMP_FontAsset font = hud.tipsPanelHeader != null ? hud.tipsPanelHeader.font : null;
                hud.DisplayTip(Loc.ForFont(Loc.T("tip.spawn.header", requester), font), Loc.ForFont(Loc.T("tip.spawn.body", Loc.EnemyName(type.enemyName)), font), false, false, "LC_Tip1");
            }
            // Logs horizontal and vertical placement against the target, so NavMesh snapping that
            // moved the enemy far or onto another floor shows up in the log.
            Logger.LogInfo($"[spawned] {type.enemyName} for {requester}" +
                $" | dist={Vector3.Distance(hit.position, target.transform.position):F1}" +
                $" dy={(hit.position.y - target.transform.position.y):F1}" +
                $" playerInside={target.isInsideFactory}");
            reason = string.Empty;
            return true;
        }

        /// <summary>
        /// One queued client-side scrap value: the object to find, the value to apply, when to try
        /// next, and when to give up.
        /// </summary>
        sealed class PendingScrapValueSync
        {
            internal ulong NetworkObjectId;
            internal int Value;
            internal float NextAttemptTime;
            internal float ExpirationTime;
        }

        /// <summary>
        /// Client-side retry queue, filled by ReceiveScrapValue and drained by
        /// ProcessPendingScrapValueSyncs.
        /// </summary>
        private readonly Queue<PendingScrapValueSync> pendingScrapValueSyncs =
            new Queue<PendingScrapValueSync>();
        /// <summary>
        /// IDs currently in the queue; it rejects a second message for an object still waiting.
        /// </summary>
        private readonly HashSet<ulong> pendingScrapValueObjectIds = new HashSet<ulong>();
        /// <summary>
        /// Keys of scrap-sync warnings already logged, shared by send, receive and apply.
        /// </summary>
        private readonly HashSet<string> loggedScrapSyncErrors = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// IDs whose value has already been applied in the current lobby generation; a repeat
        /// message for them is ignored.
        /// </summary>
        private readonly HashSet<ulong> syncedScrapObjectIds = new HashSet<ulong>();
        /// <summary>
        /// Starts at -1 so the first processing pass always records the current lobby generation
        /// and starts from empty sets.
        /// </summary>
        private int scrapValueLobbyGeneration = -1;
    }
}
