using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using Unity.Netcode;
using System.IO;
using System.Linq;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using BepInEx.Bootstrap;
using System.Reflection;

namespace TelroNex
{
    [BepInPlugin("exampleauthor.telronex", "TelroNex", "1.0.0")]
    [BepInDependency("ainavt.lc.lethalconfig", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        private ConfigEntry<string> prefix;
private ConfigEntry<string> blocklist;

private ConfigEntry<string> kickChatroomId;
private ConfigEntry<string> kickAppKey;
private ConfigEntry<string> kickCluster;


private ConfigEntry<string> perEnemyLimits;
        private ConfigEntry<float> userCooldown;
        private ConfigEntry<float> globalCooldown;
        private ConfigEntry<float> spawnRadius;
        private ConfigEntry<int> maxLive;
        private ConfigEntry<int> defaultPerEnemyMax;
        private ConfigEntry<bool> enableDebugKeys;
        private ConfigEntry<bool> countOnlyModEnemies;
        private ConfigEntry<bool> showSpawnTips;
        private ConfigEntry<bool> kickEnabled;
        private ConfigEntry<bool> logMenuHierarchy;
        private ConfigEntry<bool> customTitle;
        private readonly Dictionary<string, float> lastByUser = new Dictionary<string, float>();
        private readonly List<EnemyAI> modSpawnedEnemies = new();
        private readonly HashSet<string> loggedInvalidPerEnemyLimitEntries = new(StringComparer.OrdinalIgnoreCase);
        private KickChat.KickChatClient kickChatClient;
        private bool kickChatStopped;
        private float lastGlobal = -999f;

        static readonly ConcurrentQueue<ChatMessage> Inbox = new ConcurrentQueue<ChatMessage>();

        /// <summary>
        /// Callable from any thread, including the Kick client callback; only the enqueue happens
        /// here, all game access waits for Handle.
        /// </summary>
        public static void EnqueueChat(string user, string text)
        {
            Inbox.Enqueue(new ChatMessage { User = user, Text = text });
        }

        // maps what chat types to the game's internal enemy names
        private static readonly Dictionary<string, string> Aliases = new Dictionary<string, string>
        {
            { "bracken", "flowerman" },
            { "snareflea", "centipede" },
            { "flea", "centipede" },

            { "thumper", "crawler" },
            { "hygrodere", "blob" },
            { "ghostgirl", "girl" },
            { "ghost", "girl" },

            { "eyelessdog", "mouthdog" },
            { "dog", "mouthdog" },
            { "coilhead", "spring" },
            { "sporelizard", "puffer" },
            { "lizard", "puffer" },

            { "lassoman", "lasso" },
            { "spider", "bunkerspider" },
            { "hoarder", "hoardingbug" },
            { "bug", "hoardingbug" },
            { "giant", "forestgiant" },
            { "leviathan", "earthleviathan" },

            { "baboon", "baboonhawk" },
            { "hawk", "baboonhawk" },
            { "bees", "redlocustbees" },
            { "killerbees", "redlocustbees" }
        };

        // Fake test messages so I can test without chat using F10.
        private static readonly string[] TestMessages = new[]
        {
            "!spawn hygrodere",
            "!spawn baboon",
            "!spawn notarealenemy",
            "just chatting",
            "!spawn spore lizard"
        };
        private int testIndex = 0;
        private int fakeViewer = 0;

        private void Awake()
        {
            // Hidden and not saved, so the plugin object is not shown or destroyed along with
            // scene objects.
            gameObject.hideFlags = HideFlags.HideAndDontSave;
prefix = Config.Bind("Commands", "Prefix", "!spawn", "Chat command that triggers a spawn.");
userCooldown = Config.Bind("Limits", "UserCooldownSeconds", 30f,
    "Seconds between spawns per viewer.");
globalCooldown = Config.Bind("Limits", "GlobalCooldownSeconds", 5f,
    "Seconds between any two spawns.");
maxLive = Config.Bind("Limits", "MaxLiveEnemies", 8,
    "No spawns while this many enemies are alive.");
spawnRadius = Config.Bind("Limits", "SpawnDistance", 9f,
    "How far from the target player enemies appear.");
blocklist = Config.Bind("Limits", "Blocklist", "",
    "Comma-separated enemy names chat may NOT spawn.");
perEnemyLimits = Config.Bind("Limits", "PerEnemyLimits", "",
    "Per-enemy max alive, e.g. \"Jester=1, Nutcracker=1, Bracken=2\". Names match chat commands incl. aliases. Values must be 1 or higher.");
defaultPerEnemyMax = Config.Bind("Limits", "DefaultPerEnemyMax", 0,
    "Default per-enemy max alive; 0 disables the default limit.");
enableDebugKeys = Config.Bind("Debug", "EnableDebugKeys", false,
    "Enable F9/F10/F11 debug keys.");
countOnlyModEnemies = Config.Bind("Limits", "CountOnlyModEnemies", true,
    "Count only enemies spawned by this mod toward the live enemy limit.");
showSpawnTips = Config.Bind("Display", "ShowSpawnTips", true,
    "Show a HUD tip after a successful spawn.");
logMenuHierarchy = Config.Bind("Menu", "LogHierarchy", false,
    "Log UI hierarchy details when the MainMenu scene loads.");
customTitle = Config.Bind("Menu", "CustomTitle", true,
    "Replace the MainMenu title image with title.png.");
kickEnabled= Config.Bind("Kick", "Enabled", false,
    "Connect to Kick chat.");
kickChatroomId=Config.Bind("Kick", "ChatroomId", "0",
    "Kick chatroom ID.");
kickAppKey=Config.Bind("Kick", "AppKey", "YOUR_KICK_PUSHER_APP_KEY",
    "Kick Pusher app key.");
kickCluster= Config.Bind("Kick", "Cluster", "us2",
    "Kick Pusher cluster.");

 // LethalConfig is optional; registering is skipped when it is not loaded.
 if (Chainloader.PluginInfos.ContainsKey("ainavt.lc.lethalconfig"))
{
    LethalConfigSupport.Register(
        userCooldown,
        globalCooldown,
        maxLive,
        spawnRadius,
        perEnemyLimits,
        defaultPerEnemyMax,
        enableDebugKeys,
        countOnlyModEnemies,
        showSpawnTips,
        kickEnabled,
        prefix,
        blocklist,
        kickChatroomId,
        kickAppKey,
        kickCluster,
        RestartKick
    );
}


            SceneManager.sceneLoaded += OnSceneLoaded;

            if (kickEnabled.Value) StartKickClient();

            Logger.LogInfo("TelroNex Phase2 loaded!");
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            Logger.LogInfo($"Scene loaded: {scene.name}");

            if (customTitle.Value && scene.name == "MainMenu")
                StartCoroutine(ApplyCustomTitle(scene));

            if (logMenuHierarchy.Value && scene.name == "MainMenu")
                StartCoroutine(LogMenuHierarchyAfterDelay(scene));
        }

        System.Collections.IEnumerator ApplyCustomTitle(Scene s)
        {
            // Waits so the menu UI exists before searching for the header image.
            yield return new WaitForSecondsRealtime(1f);

            Image image = null;
            Sprite customSprite = null;

            if (!TryApplyCustomTitle(out image, out customSprite))
                yield break;

            // Keep reapplying for a short while because the game can set the original MainMenu
            // title sprite after this scene has loaded. Repair only when the value changes.
            for (int elapsed = 0; elapsed < 10000; elapsed += 250)
            {
                yield return new WaitForSecondsRealtime(0.25f);

                try
                {
                    if (image != null && image.sprite != customSprite)
                    {
                        var replacedName = image.sprite != null ? image.sprite.name : "<none>";

                        image.sprite = customSprite;

                        Logger.LogInfo($"Restored custom menu title after replacing sprite: {replacedName}");
                    }
                }
                catch (Exception e)
                {
                    Logger.LogError(
                        "Failed to restore custom menu title: "
                        + e
                    );

                    break;
                }
            }
        }

        private bool TryApplyCustomTitle(
            out Image image,
            out Sprite customSprite
        )
        {
            image = null;
            customSprite = null;

            try
            {
                var target = GameObject.Find("Canvas/MenuContainer/MainButtons/HeaderImage");

                if (target == null)
                {
                    Logger.LogInfo("Custom menu title not applied: HeaderImage was not found.");
                    return false;
                }

                image = target.GetComponent<Image>();

                if (image == null)
                {
                    Logger.LogInfo("Custom menu title not applied: HeaderImage has no Image component.");
                    return false;
                }

                byte[] pngData = null;

                var externalTitlePath = Path.Combine(
                    Path.GetDirectoryName(Info.Location),
                    "title.png"
                );

                // A title.png beside the plugin DLL is used first, and an embedded resource ending
                // in title.png only when that file is absent.
                if (File.Exists(externalTitlePath))
                {
                    pngData = File.ReadAllBytes(externalTitlePath);
                }
                else
                {
                    var assembly = GetType().Assembly;

                    var resourceName = assembly
                        .GetManifestResourceNames()
                        .FirstOrDefault(name =>
                            name.EndsWith(
                                "title.png",
                                StringComparison.OrdinalIgnoreCase
                            )
                        );

                    if (resourceName != null)
                    {
                        using (var stream = assembly.GetManifestResourceStream(resourceName))
                        using (var memory = new MemoryStream())
                        {
                            stream.CopyTo(memory);
                            pngData = memory.ToArray();
                        }
                    }
                }

                if (pngData == null)
                {
                    Logger.LogInfo(
                        "Custom menu title not applied: title.png was not found beside the plugin DLL or as an embedded resource."
                    );

                    return false;
                }

                // The 2x2 size is only a starting size; LoadImage resizes the texture to the
                // image.
                var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);

                if (!texture.LoadImage(pngData))
                {
                    Destroy(texture);

                    Logger.LogError(
                        "Custom menu title not applied: title.png could not be loaded."
                    );

                    return false;
                }

                customSprite = Sprite.Create(
                    texture,
                    new Rect(0, 0, texture.width, texture.height),
                    new Vector2(0.5f, 0.5f)
                );

                customSprite.name = "TelroNexTitle";

                var original = image.sprite;

                Logger.LogInfo(
                    "Replacing menu title sprite: "
                    + "name=" + (original != null ? original.name : "<none>")
                    + " rectSize=" + (original != null ? original.rect.size.ToString() : "<none>")
                    + " textureSize=" + (original != null ? original.texture.width + "x" + original.texture.height : "<none>")
                );

                image.sprite = customSprite;

                return true;
            }
            catch (Exception e)
            {
                Logger.LogError("Failed to apply custom menu title: " + e);
                return false;
            }
        }
        System.Collections.IEnumerator LogMenuHierarchyAfterDelay(Scene s)
        {
            yield return new WaitForSecondsRealtime(2f);

            try
            {
                foreach (var root in s.GetRootGameObjects())
                {
                    foreach (var image in root.GetComponentsInChildren<Image>(true))
                    {
                        var rectSize = image.rectTransform.rect.size;

                        Logger.LogInfo(
                            $"[menu-ui] path={GetHierarchyPath(image.transform)} " +
                            $"activeInHierarchy={image.gameObject.activeInHierarchy} " +
                            $"component={image.GetType().Name} " +
                            $"sprite={(image.sprite != null ? image.sprite.name : "<none>")} " +
                            $"rectSize={rectSize}"
                        );
                    }

                    foreach (var text in root.GetComponentsInChildren<TMPro.TMP_Text>(true))
                    {
                        var rectSize = text.rectTransform.rect.size;

                        Logger.LogInfo(
                            $"[menu-ui] path={GetHierarchyPath(text.transform)} " +
                            $"activeInHierarchy={text.gameObject.activeInHierarchy} " +
                            $"component={text.GetType().Name} " +
                            $"text={text.text} " +
                            $"rectSize={rectSize}"
                        );
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogError("Failed to log MainMenu UI hierarchy: " + e);
            }
        }

        private static string GetHierarchyPath(Transform transform)
        {
            var path = transform.name;

            while (transform.parent != null)
            {
                transform = transform.parent;
                path = transform.name + "/" + path;
            }

            return path;
        }
        /// <summary>
        /// Stops the old client first so two connections never feed the queue; stopped is cleared
        /// so the new client can be stopped later.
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
            catch (Exception e)
            {
                Logger.LogError("Failed to restart Kick chat: " + e);
            }
        }

        private void StartKickClient()
        {
            // A chatroom ID that is not a positive integer, including the default "0", leaves Kick
            // disconnected.
            if (!long.TryParse(kickChatroomId.Value,
                System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture,
                out long chatroomId)
                || chatroomId <= 0)
            {
                Logger.LogInfo(
                    "Kick chat is enabled, but Kick.ChatroomId is empty or invalid; the connection remains disabled.");
                return;
            }

            kickChatClient = new KickChat.KickChatClient(
                chatroomId,
                kickAppKey.Value,
                kickCluster.Value,
                Logger.LogInfo);
            kickChatClient.OnMessage += HandleKickMessage;
            kickChatStopped = false;
            kickChatClient.Start();
        }

        private void HandleKickMessage(KickChat.KickMessage msg)
        {
            // Only entries of type "message" become chat commands; other types are dropped.
            if (msg != null && msg.MessageType == "message")
                EnqueueChat(msg.Username, msg.Content);
        }

        private void OnDestroy()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            StopKickChatClient();
        }

        private void OnApplicationQuit()
        {
            StopKickChatClient();
        }

        private void StopKickChatClient()
        {
            // Guards against stopping twice, since OnDestroy and OnApplicationQuit can both run.
            if (kickChatClient == null || kickChatStopped) return;

            kickChatStopped = true;
            kickChatClient.Stop();
        }

        private void Update()
        {
            try
            {
                var kb = Keyboard.current;
                if (enableDebugKeys.Value && kb != null)
                {
                    if (kb.f9Key.wasPressedThisFrame) ListEnemies();
                    if (kb.f10Key.wasPressedThisFrame)
                    {
                        var text = TestMessages[testIndex++ % TestMessages.Length];
                        var user = "viewer" + (++fakeViewer);
                        Logger.LogInfo($"[fake] {user}: {text}");
                        EnqueueChat(user, text);
                    }
                    if (kb.f11Key.wasPressedThisFrame)
                    {
                        Logger.LogInfo("[fake] spammer: !spawn hoarding bug");
                        EnqueueChat("spammer", "!spawn hoarding bug");
                    }
                }

                // At most three queued messages are handled per frame, so a burst of chat is
                // spread over frames instead of stalling one; the rest stay queued in order.
                for (int n = 0; n < 3 && Inbox.TryDequeue(out var msg); n++)
                    Handle(msg);
            }
            catch (Exception e) { Logger.LogError(e); }

        }
        // normal and alias is using it to be compared
        static string Norm(string s)
        {
            // Keeps only letters and digits in lower case, so "Spore Lizard", "spore-lizard" and
            // "sporelizard" all give the same key; null gives an empty string.
            return new string((s ?? "")
                .Where(char.IsLetterOrDigit)
                .Select(char.ToLowerInvariant)
                .ToArray());
        }

        private bool TryResolveEnemyType(string name, out EnemyType type)
        {
            var key = Norm(name);
            // Aliases are looked up after normalizing, so alias keys must already be in normalized
            // form.
            if (Aliases.TryGetValue(key, out var real)) key = real;
            return GetEnemyTypes().TryGetValue(key, out type);
        }

        private Dictionary<EnemyType, int> ParsePerEnemyLimits()
        {
            var parsedLimits = new Dictionary<EnemyType, int>();

            foreach (var entry in perEnemyLimits.Value.Split(','))
            {
                var trimmedEntry = entry.Trim();

                if (trimmedEntry.Length == 0)
                    continue;

                var equalsIndex = trimmedEntry.IndexOf('=');

                // Needs exactly one '=' with a name before it; "Jester", "=2" and "a=b=c" are
                // rejected.
                if (equalsIndex <= 0 || equalsIndex != trimmedEntry.LastIndexOf('='))
                {
                    LogInvalidPerEnemyLimit(trimmedEntry);
                    continue;
                }

                var enemyName = trimmedEntry.Substring(0, equalsIndex).Trim();
                var limitText = trimmedEntry.Substring(equalsIndex + 1).Trim();

                if (enemyName.Length == 0
                    || !int.TryParse(limitText,
                        System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out var limit)
                    || limit < 1
                    || !TryResolveEnemyType(enemyName, out var enemyType))
                {
                    LogInvalidPerEnemyLimit(trimmedEntry);
                    continue;
                }

                // A later entry for the same enemy, including one reached through an alias,
                // replaces the earlier one.
                parsedLimits[enemyType] = limit;
            }

            return parsedLimits;
        }

        private void LogInvalidPerEnemyLimit(string entry)
        {
            // Each distinct bad entry is warned about once per session, since parsing runs on
            // every request.
            if (loggedInvalidPerEnemyLimitEntries.Add(entry))
                Logger.LogWarning(
                    $"Ignoring invalid Limits.PerEnemyLimits entry: '{entry}'.");
        }

        private Dictionary<string, EnemyType> enemyCache; // 字典：把名字映射到 EnemyType

        private Dictionary<string, EnemyType> GetEnemyTypes()
        {
            // An empty map is not cached, so lookups made before the round exists are retried
            // later instead of staying empty.
            if (enemyCache != null && enemyCache.Count > 0) return enemyCache;

            var map = new Dictionary<string, EnemyType>();
            var som = StartOfRound.Instance;
            if (som == null) return map;

            // The same enemy type can appear on many levels and lists; the last entry for a
            // normalized name wins.
            foreach (var level in som.levels)
                foreach (var list in new List<SpawnableEnemyWithRarity>[]
                    {
                        level.Enemies,
                        level.DaytimeEnemies,
                        level.OutsideEnemies
                    })
                {
                    foreach (var entry in list)
                    {
                        if (entry == null || entry.enemyType == null) continue;
                        // 加入字典：名称“正常化”（小写、无空格）当键，敌人类型当值
                        map[Norm(entry.enemyType.enemyName)] = entry.enemyType;
                    }
                }

            enemyCache = map;
            return map;
        }

        private void ListEnemies()
        {
            var map = GetEnemyTypes();
            Logger.LogInfo($"Found {map.Count} enemy types:");
            foreach (var e in map.Values)
                Logger.LogInfo($"Enemy: {e.enemyName}");
        }
        private void Reject(string user, string reason)
        {
            Logger.LogInfo($"[rejected] {user}: {reason}");
        }

        private void Handle(ChatMessage msg)
        {
            var text = (msg.Text ?? "").Trim();
            var pre = prefix.Value.Trim();

            // The prefix must be followed by a space, so "!spawnbracken" and a bare "!spawn" are
            // ignored silently rather than rejected.
            if (!text.StartsWith(pre + " ", StringComparison.OrdinalIgnoreCase)) return;
            // The rest of the text after the prefix is the enemy name; spaces inside it are
            // dropped later by Norm, so "spore lizard" becomes "sporelizard".
            var wanted = text.Substring(pre.Length).Trim();
            if (wanted.Length == 0) return;

            var round = RoundManager.Instance;
            var som = StartOfRound.Instance;
            if (round == null || som == null)
            {
                Reject(msg.User, "not in a game");
                return;
            }   
            // Only the host spawns; clients running the mod reject everything so a request is
            // never acted on twice.
            if (!round.IsServer)
            {
                Reject(msg.User, "not the host");
                return;
            }
            // landed
            if (!som.shipHasLanded)
            {
                Reject(msg.User, "ship hasn't landed");
                return;
            }
            // 找敌人：命令里的别名（bracken→flowerman）变成真名
            if (!TryResolveEnemyType(wanted, out var type))
            { Reject(msg.User, $"unknown enemy '{wanted}'"); return; }

            // 检查禁刷名单并拒绝
            var blocked = new HashSet<string>(blocklist.Value.Split(',').Select(Norm));
            if (blocked.Contains(Norm(type.enemyName)))
            {
                Reject(msg.User, $"{type.enemyName} is blocked");
                return;
            }

            // 官方问题，有些敌人需要指定地点，并且会自动屏蔽。不然会出错
            if (type.isOutsideEnemy && type.nestSpawnPrefab != null && type.requireNestObjectsToSpawn
                && !round.enemyNestSpawnObjects.Any(n => n != null && n.enemyType == type))
            {
                Reject(msg.User, $"{type.enemyName} needs a nest that doesn't exist on this moon");
                return;
            }

            // Cooldowns use game time, so they pause when time scale is zero; lastGlobal starts at
            // -999 so the first request is never held by the global cooldown.
            float now = Time.time;
            if (now - lastGlobal < globalCooldown.Value)
            {
                Reject(msg.User, "global cooldown");
                return;
            }
            // Cooldowns are stamped only after a spawn call is made, so rejected requests never
            // start a viewer's cooldown. With a 30s cooldown and a last spawn 12.4s ago, the reply
            // says 18s left.
            if (lastByUser.TryGetValue(msg.User, out float t) && now - t < userCooldown.Value)
            {
                Reject(msg.User, $"your cooldown: {Mathf.CeilToInt(userCooldown.Value - (now - t))}s left");
                return;
            }
            // Dead or destroyed enemies are pruned before counting, otherwise the tracked list
            // would keep the cap reached forever.
            if (countOnlyModEnemies.Value)
                modSpawnedEnemies.RemoveAll(e => e == null || e.isEnemyDead);

            // The mod-only count includes only enemies that were tracked after a successful spawn;
            // the other mode counts every live enemy the round knows of.
            var liveEnemyCount = countOnlyModEnemies.Value
                ? modSpawnedEnemies.Count
                : round.SpawnedEnemies.Count(e => e != null && !e.isEnemyDead);

            if (liveEnemyCount >= maxLive.Value)
            {
                Reject(msg.User, $"too many enemies alive ({liveEnemyCount})");
                return;
            }
            // Limits are reparsed on every request so edits made in-game apply at once; entries
            // that fail to resolve are skipped, and the default then applies to that enemy.
            var perEnemyMaxByType = ParsePerEnemyLimits();

            // An explicit entry wins over the default; a default of 0 means enemies without an
            // entry have no per-enemy cap.
            if (!perEnemyMaxByType.TryGetValue(type, out var perEnemyMax))
                perEnemyMax = defaultPerEnemyMax.Value;

            if (perEnemyMax > 0)
            {
                if (countOnlyModEnemies.Value)
                    modSpawnedEnemies.RemoveAll(e => e == null || e.isEnemyDead);

                var spawnedEnemies = countOnlyModEnemies.Value
                    ? modSpawnedEnemies
                    : round.SpawnedEnemies;

                var liveByMax = spawnedEnemies.Count(e => e != null && !e.isEnemyDead && e.enemyType == type);
                if (liveByMax >= perEnemyMax)
                {
                    Reject(msg.User, $"{type.enemyName} limit reached ({liveByMax} alive)");
                    return;
                }
            }
            // Inside enemies need a target inside the facility and outside enemies one outside;
            // players in the ship room are never chosen.
            bool wantInside = !type.isOutsideEnemy;
            var playerPickList = som.allPlayerScripts
     .Where(p => p != null && p.isPlayerControlled && !p.isPlayerDead
                 && !p.isInHangarShipRoom && p.isInsideFactory == wantInside)
     .ToList();
            if (playerPickList.Count == 0)
            {
                Reject(msg.User, $"{type.enemyName} needs a player " + (wantInside ? "inside the facility" : "outside"));
                return;
            }

            var target = playerPickList[UnityEngine.Random.Range(0, playerPickList.Count)];
            // Normalizing puts the point exactly spawnRadius away in a random horizontal
            // direction; with radius 9 the point lies 9 units from the player before snapping to
            // the NavMesh.
            var offset = UnityEngine.Random.insideUnitCircle.normalized * spawnRadius.Value;
            var wanted2 = target.transform.position + new Vector3(offset.x, 0, offset.y);
            // Snaps to the nearest walkable point within 10 units on any area, so the final
            // distance can differ from the configured radius and the height can change.
            if (!NavMesh.SamplePosition(wanted2, out var navhit, 10f, -1))
            {
                Reject(msg.User, "no walkable spot near target");
                return;
            }
            var spawnedNetworkObject = round.SpawnEnemyGameObject(navhit.position, 0f, -1, type);

            // Cooldowns are recorded as soon as the spawn is issued, even if tracking below fails,
            // so a failed lookup cannot be used to skip cooldowns.
            lastGlobal = now;
            lastByUser[msg.User] = now;

            // An enemy that cannot be resolved here is never added to the tracked list and does
            // not count toward the mod-only caps.
            if (!spawnedNetworkObject.TryGet(out var spawnedNetObj))
            {
                Logger.LogError($"Could not track spawned {type.enemyName} for the live enemy cap.");
                return;
            }

            var spawnedEnemy = spawnedNetObj.GetComponent<EnemyAI>();

            if (spawnedEnemy == null)
            {
                Logger.LogError($"Spawned {type.enemyName} has no EnemyAI component; it cannot be tracked for the live enemy cap.");
                return;
            }

            modSpawnedEnemies.Add(spawnedEnemy);

            // tip when a enmey coming
            if (showSpawnTips.Value && HUDManager.Instance != null)
                HUDManager.Instance.DisplayTip(msg.User, type.enemyName);

            Logger.LogInfo(
            $"[spawned] {type.enemyName} for {msg.User} | " +
$"dist={Vector3.Distance(navhit.position, target.transform.position):F1} " +
$"dy={navhit.position.y - target.transform.position.y:F1} " +
$"playerInside={target.isInsideFactory}"
);


        }
    }
}
