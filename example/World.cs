/*
 * Assembles a small scripted game world around the plugin and drives it from text commands. Create
 * runs Build once. Build resets the shared static state, makes enemy types, items and two levels,
 * and starts the network as host or client. It then sets up the HUD and two players, fills the
 * loader's plugin list and adds the Plugin component last. Command splits a line and maps it onto
 * Wait, scene loads, landing, player moves, deaths, revivals, config edits, button clicks or
 * Status. Every object built is tracked in roots or assets so that Dispose can destroy it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using LethalConfig;
using LethalConfig.ConfigItems;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;

namespace TelroNex.Example
{
    /// <summary>
    /// The game's part around the plugin: the loader's plugin list, a small world (levels, enemies,
    /// items, a terminal, two players, the HUD, the MainMenu scene), frames, and the commands that
    /// stand for game events. Built in one place for the example and the tests.
    /// </summary>
    public sealed class World : IDisposable
    {
        /// <summary>
        /// The plugin's own entry is written into Chainloader.PluginInfos under this key after the
        /// Plugin component exists; LethalConfigGuid is listed only when Create is called with
        /// lethalConfig true, so the plugin can run with or without that library present.
        /// </summary>
        public const string PluginGuid = "examplemodder.telronex";
        public const string LethalConfigGuid = "ainavt.lc.lethalconfig";
        /// <summary>
        /// Length of one frame; Wait steps by it, so Wait(1) runs 20 frames, and the key command
        /// waits exactly one frame.
        /// </summary>
        public const float FrameSeconds = 0.05f;
        /// <summary>
        /// Players stand 2 units apart along x from one of these spots; the inside spot lies on the
        /// lower walkable area at y -200.
        /// </summary>
        static readonly Vector3 OutsideSpot = new Vector3(0f, 0f, 0f), InsideSpot = new Vector3(0f, -200f, 0f);

        /// <summary>
        /// Every top-level GameObject the world creates, including dead bodies and the menu canvas;
        /// Dispose destroys them all.
        /// </summary>
        readonly List<GameObject> roots = new List<GameObject>();
        // What the example built for the scene loaded last; the next scene load replaces it.
        GameObject sceneCanvas;
        // Enemy types, items, levels and prefabs: loaded assets that outlive scenes.
        readonly List<UnityEngine.Object> assets = new List<UnityEngine.Object>();
        public Plugin Plugin { get; private set; }
        public NetworkManager Network { get; private set; }
        public StartOfRound Round { get; private set; }
        public RoundManager Rounds { get; private set; }
        public HUDManager Hud { get; private set; }
        public PlayerControllerB[] Players => Round.allPlayerScripts;
        /// <summary>Frames wait in real time, so another process or a socket can keep up.</summary>
        public bool RealTime { get; set; }
        /// <summary>
        /// Receives game-event lines and Status text; the console unless replaced.
        /// </summary>
        public Action<string> Output { get; set; } = Console.WriteLine;

        /// <summary>Builds the world and loads the plugin. A host listens on the port (0 picks
        /// one); a client joins the host at the port.</summary>
        public static World Create(string configPath, bool host = true, int port = 0, bool lethalConfig = true, IEnumerable<string> otherPlugins = null)
        {
            var world = new World();
            // A null plugin list becomes empty so Build can always enumerate it.
            world.Build(configPath, host, port, lethalConfig, otherPlugins ?? Enumerable.Empty<string>());
            return world;
        }

        void Build(string configPath, bool host, int port, bool lethalConfig, IEnumerable<string> otherPlugins)
        {
            // The folder must exist and Paths.ConfigPath must point at it before the Plugin
            // component is added at the end of Build, because the plugin's ConfigFile path is
            // taken from Paths.ConfigPath in its constructor.
            Directory.CreateDirectory(configPath);
            Paths.ConfigPath = configPath;
            // These lists are static and outlive a World; clearing them keeps entries from an
            // earlier world in the same process out of this one.
            LethalConfigManager.Items.Clear();
            LethalConfigManager.AutoGenSkipped = false;
            NavMesh.WalkableAreas.Clear();
            // Outside ground around the ship and the facility floor far below it.
            NavMesh.WalkableAreas.Add((new Vector3(-60f, 0f, -60f), new Vector3(60f, 0f, 60f)));
            NavMesh.WalkableAreas.Add((new Vector3(-40f, -200f, -40f), new Vector3(40f, -200f, 40f)));

            var enemies = new Dictionary<string, EnemyType>();
            // Makes one prefab with NetworkObject and EnemyAI and links it both ways with its
            // EnemyType. Both objects go into assets for Dispose, and the type is stored by name
            // in enemies, where a repeated name would replace the earlier entry.
            EnemyType Enemy(string name, bool outside = false, bool daytime = false)
            {
                var prefab = GameObject.CreatePrefab(name, typeof(NetworkObject), typeof(EnemyAI));
                var type = ScriptableObject.CreateInstance<EnemyType>();
                type.name = type.enemyName = name;
                type.enemyPrefab = prefab;
                type.isOutsideEnemy = outside;
                type.isDaytimeEnemy = daytime;
                prefab.GetComponent<EnemyAI>().enemyType = type;
                assets.Add(prefab);
                assets.Add(type);
                return enemies[name] = type;
            }
            // Eleven inside, four outside and two daytime types; order matters because the levels
            // below pick from these lists by position with Take and Skip.
            var inside = new[] { "Flowerman", "Centipede", "Crawler", "Blob", "Hoarding bug", "Puffer", "Jester", "Spring", "Girl", "Bunker Spider", "Nutcracker" }.Select(n => Enemy(n)).ToList();
            var outsideEnemies = new[] { "MouthDog", "ForestGiant", "Baboon hawk", "Earth Leviathan" }.Select(n => Enemy(n, outside: true)).ToList();
            var daytime = new[] { "Red Locust Bees", "Manticoil" }.Select(n => Enemy(n, outside: true, daytime: true)).ToList();
            // The bees nest in a hive that only some moons have.
            enemies["Red Locust Bees"].nestSpawnPrefab = GameObject.CreatePrefab("RedLocustHive");
            // Only the bees get a nest prefab and the nest requirement; every other type has
            // neither.
            enemies["Red Locust Bees"].requireNestObjectsToSpawn = true;

            // Scrap items carry a value range and 0 credits, shop items a 0 to 0 value range and a
            // credit price; the prefab's GrabbableObject points back at the Item so a spawned copy
            // knows its properties.
            Item MakeItem(string name, bool scrap, int min, int max, int credits)
            {
                var prefab = GameObject.CreatePrefab(name, typeof(NetworkObject), typeof(GrabbableObject));
                var item = ScriptableObject.CreateInstance<Item>();
                item.name = item.itemName = name;
                item.spawnPrefab = prefab;
                item.isScrap = scrap;
                item.minValue = min;
                item.maxValue = max;
                item.creditsWorth = credits;
                item.restingRotation = new Vector3(0f, 90f, 0f);
                prefab.GetComponent<GrabbableObject>().itemProperties = item;
                assets.Add(prefab);
                assets.Add(item);
                return item;
            }
            var scrapItems = new[] { MakeItem("Large axle", true, 60, 90, 0), MakeItem("Gold bar", true, 102, 210, 0), MakeItem("Bottles", true, 44, 56, 0), MakeItem("Apparatus", true, 80, 80, 0) };
            var shopItems = new[] { MakeItem("Flashlight", false, 0, 0, 15), MakeItem("Shovel", false, 0, 0, 30), MakeItem("Walkie-talkie", false, 0, 0, 12) };

            // Every enemy and item prefab is registered as a network prefab before the host or
            // client is started below.
            Network = Root("NetworkManager").AddComponent<NetworkManager>();
            foreach (EnemyType type in enemies.Values) Network.AddNetworkPrefab(type.enemyPrefab);
            foreach (Item item in scrapItems.Concat(shopItems)) Network.AddNetworkPrefab(item.spawnPrefab);
            // As the summary of Create says, a host given port 0 picks its own port, while a
            // client connects to exactly the port given.
            if (host) Network.StartHost(port);
            else Network.StartClient(port);

            Round = Root("StartOfRound").AddComponent<StartOfRound>();
            var levels = new List<SelectableLevel>();
            SelectableLevel Level(string planet, IEnumerable<EnemyType> insideList, IEnumerable<EnemyType> outsideList, IEnumerable<EnemyType> daytimeList)
            {
                var level = ScriptableObject.CreateInstance<SelectableLevel>();
                level.name = level.PlanetName = planet;
                level.Enemies.AddRange(insideList.Select(t => new SpawnableEnemyWithRarity { enemyType = t, rarity = 10 }));
                level.OutsideEnemies.AddRange(outsideList.Select(t => new SpawnableEnemyWithRarity { enemyType = t, rarity = 10 }));
                level.DaytimeEnemies.AddRange(daytimeList.Select(t => new SpawnableEnemyWithRarity { enemyType = t, rarity = 10 }));
                levels.Add(level);
                assets.Add(level);
                return level;
            }
            // Experimentation gets inside types 0 to 5 (Flowerman to Puffer), MouthDog and
            // ForestGiant, and both daytime types. Adamance gets inside types 4 to 10 (Hoarding
            // bug to Nutcracker), the last three outside types and only the bees. Hoarding bug,
            // Puffer and ForestGiant appear on both levels, and every entry has rarity 10.
            Level("41 Experimentation", inside.Take(6), outsideEnemies.Take(2), daytime);
            Level("20 Adamance", inside.Skip(4), outsideEnemies.Skip(1), daytime.Take(1));
            Round.levels = levels.ToArray();
            Round.allItemsList = ScriptableObject.CreateInstance<AllItemsList>();
            Round.allItemsList.itemsList.AddRange(scrapItems.Concat(shopItems));
            // Child builds Environment/Props, so spawned props have a parent the round can find.
            Round.propsContainer = Child(Root("Environment"), "Props").transform;

            Rounds = Root("RoundManager").AddComponent<RoundManager>();
            // A fixed seed makes this System.Random give the same sequence on every run, so runs
            // repeat exactly.
            Rounds.AnomalyRandom = new System.Random(41);
            Rounds.scrapValueMultiplier = 0.4f;
            // The terminal sells exactly the three shop items, in the order they were made.
            Root("Terminal").AddComponent<Terminal>().buyableItemsList = shopItems;

            Hud = Root("Systems").AddComponent<HUDManager>();
            Hud.HUDContainer = Child(Hud.gameObject, "IngamePlayerHUD");
            var font = ScriptableObject.CreateInstance<TMP_FontAsset>();
            font.name = "3270-Regular SDF";
            // The game's tip font has plain Latin letters only.
            font.characters = new string(Enumerable.Range(32, 95).Select(i => (char)i).ToArray());
            // Child creates TipsPanel bare and adds TextMeshProUGUI only to Header, the last part
            // of the path.
            Hud.tipsPanelHeader = Child(Hud.gameObject, "TipsPanel/Header", typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
            Hud.tipsPanelHeader.font = font;
            Hud.UIAudio = Child(Hud.gameObject, "UIAudio", typeof(AudioSource)).GetComponent<AudioSource>();
            var clip = new AudioClip { name = "TipAlert" };
            Hud.tipsSFX = new[] { clip };

            // Index order matters: Alice is index 0 at x 0 and Bob index 1 at x 2, and SetInside
            // reuses the index for the same offset.
            Round.allPlayerScripts = new[] { MakePlayer("Alice", 0), MakePlayer("Bob", 1) };
            // The host plays the first player and a client the second.
            Round.localPlayerController = Round.allPlayerScripts[host ? 0 : 1];

            // The loader lists the plugins it loaded, then creates this one on its manager object.
            Chainloader.PluginInfos.Clear();
            var manager = Root("BepInEx_Manager");
            // Marked so the plugin's object survives LoadScene; it is also in roots, so Dispose
            // still destroys it.
            UnityEngine.Object.DontDestroyOnLoad(manager);
            // Other plugins come first, then LethalConfig when asked for; a repeated GUID just
            // overwrites its entry. Each entry gets version 1.0.0 and an empty location.
            foreach (string guid in otherPlugins.Concat(lethalConfig ? new[] { LethalConfigGuid } : new string[0]))
                Chainloader.PluginInfos[guid] = new PluginInfo(new BepInPlugin(guid, guid, "1.0.0"), "");
            // Adding the component is what creates the plugin, so this comes only after the world
            // and the plugin list are complete.
            Plugin = manager.AddComponent<Plugin>();
            // The plugin's own entry can only be added now, since its Info comes from the new
            // instance.
            Chainloader.PluginInfos[PluginGuid] = Plugin.Info;
        }

        /// <summary>
        /// The Voice child carries the AudioSource and VoiceChatIngameSettings that Status reports;
        /// its range starts at 2 to 50 and it is moved onto the player's spot.
        /// </summary>
        PlayerControllerB MakePlayer(string name, int index)
        {
            GameObject go = Root("Player" + index);
            go.transform.position = OutsideSpot + new Vector3(index * 2f, 0f, 0f);
            var player = go.AddComponent<PlayerControllerB>();
            player.playerUsername = name;
            GameObject voice = Child(go, "Voice", typeof(AudioSource), typeof(VoiceChatIngameSettings));
            player.currentVoiceChatAudioSource = voice.GetComponent<AudioSource>();
            player.currentVoiceChatAudioSource.minDistance = 2f;
            player.currentVoiceChatAudioSource.maxDistance = 50f;
            player.currentVoiceChatIngameSettings = voice.GetComponent<VoiceChatIngameSettings>();
            voice.transform.position = go.transform.position;
            return player;
        }

        GameObject Root(string name)
        {
            var go = new GameObject(name);
            roots.Add(go);
            return go;
        }

        /// <summary>
        /// Walks a slash-separated path below parent, reusing children matched by exact name and
        /// creating missing ones. Only a newly made last part gets the requested components; an
        /// existing last child is returned as it is, without them.
        /// </summary>
        static GameObject Child(GameObject parent, string path, params Type[] components)
        {
            Transform current = parent.transform;
            string[] parts = path.Split('/');
            for (int i = 0; i < parts.Length; i++)
            {
                Transform next = current.Cast<Transform>().FirstOrDefault(c => c.name == parts[i]);
                if (next == null)
                {
                    var go = new GameObject(parts[i], i == parts.Length - 1 ? components : new Type[0]);
                    // Passing false keeps the new child's local values, so it sits at its parent's
                    // origin until moved.
                    go.transform.SetParent(current, false);
                    next = go.transform;
                }
                current = next;
            }
            return current.gameObject;
        }

        /// <summary>
        /// Names match without regard to case, so "bob" finds Bob; an unknown name throws
        /// ArgumentException, which passes out of Command to its caller.
        /// </summary>
        public PlayerControllerB Player(string name) =>
            Players.FirstOrDefault(p => string.Equals(p.playerUsername, name, StringComparison.OrdinalIgnoreCase)) ?? throw new ArgumentException("No player " + name);

        /// <summary>Runs frames for the seconds given.</summary>
        public void Wait(float seconds)
        {
            // The 1e-4 slack stops a float sum that lands just under the target from running an
            // extra frame. Wait(0.15) therefore runs 3 frames, any positive time shorter than one
            // frame runs one, and zero or negative runs none.
            for (float elapsed = 0f; elapsed < seconds - 1e-4f; elapsed += FrameSeconds)
            {
                EngineLoop.Frame(FrameSeconds);
                // In real time each frame also sleeps 50 ms.
                if (RealTime) Thread.Sleep((int)(FrameSeconds * 1000));
            }
        }

        /// <summary>
        /// Landing and takeoff only flip shipHasLanded and report the event.
        /// </summary>
        public void Land() { Round.shipHasLanded = true; Output("[game] ship landed"); }
        public void TakeOff() { Round.shipHasLanded = false; Output("[game] ship took off"); }

        public void SetInside(string name, bool inside)
        {
            PlayerControllerB player = Player(name);
            player.isInsideFactory = inside;
            // The position is rebuilt from the player's index, so Bob going inside moves to (2,
            // -200, 0); the voice source follows so its reported position matches.
            player.transform.position = (inside ? InsideSpot : OutsideSpot) + new Vector3(Array.IndexOf(Players, player) * 2f, 0f, 0f);
            player.currentVoiceChatAudioSource.transform.position = player.transform.position;
        }

        public void Die(string name)
        {
            PlayerControllerB player = Player(name);
            // A second death of the same player does nothing.
            if (player.isPlayerDead) return;
            player.isPlayerDead = true;
            player.isPlayerControlled = false;
            // The body is a new root kept in roots, with a Torso child whose Rigidbody is its only
            // body part, all placed where the player stood.
            var body = new GameObject(name + "Body");
            roots.Add(body);
            body.transform.position = player.transform.position;
            player.deadBody = body.AddComponent<DeadBodyInfo>();
            GameObject part = Child(body, "Torso", typeof(Rigidbody));
            part.transform.position = body.transform.position;
            player.deadBody.bodyParts = new[] { part.GetComponent<Rigidbody>() };
            // The camera first looks at the own body, then moves on to a living player.
            if (player == Round.localPlayerController) player.spectatedPlayerScript = player;
            // Only true once every player is dead; the voice effects are updated after all flags
            // are set so they see the new state.
            Round.allPlayersDead = Players.All(p => p.isPlayerDead);
            Round.UpdatePlayerVoiceEffects();
            Output("[game] " + name + " died");
        }

        public void Revive(string name)
        {
            PlayerControllerB player = Player(name);
            if (!player.isPlayerDead) return;
            player.isPlayerDead = false;
            player.isPlayerControlled = true;
            // Destroys the body, clears spectating and sets allPlayersDead false, since this
            // player now lives.
            if (player.deadBody != null) UnityEngine.Object.Destroy(player.deadBody.gameObject);
            player.deadBody = null;
            player.spectatedPlayerScript = null;
            Round.allPlayersDead = false;
            Round.UpdatePlayerVoiceEffects();
            Output("[game] " + name + " revived");
        }

        /// <summary>Loads a scene; MainMenu gets its header image and button texts.</summary>
        public void LoadScene(string name)
        {
            // The previous scene's canvas is destroyed first, so only the last loaded scene has
            // menu objects.
            if (sceneCanvas != null) UnityEngine.Object.Destroy(sceneCanvas);
            // The menu is built between BeginScene and SceneLoaded, so anything reacting to the
            // load finds the header and buttons already there.
            var scene = EngineLoop.BeginScene(name);
            if (name == "MainMenu")
            {
                GameObject canvas = sceneCanvas = new GameObject("Canvas", typeof(RectTransform));
                roots.Add(canvas);
                // A 1024 by 256 sprite with a centred pivot, named LCTitleHeader.
                var original = Sprite.Create(new Texture2D(1024, 256, TextureFormat.RGBA32, false), new Rect(0f, 0f, 1024f, 256f), new Vector2(0.5f, 0.5f));
                original.name = "LCTitleHeader";
                Child(canvas, "MenuContainer/MainButtons/HeaderImage", typeof(RectTransform), typeof(Image)).GetComponent<Image>().sprite = original;
                foreach (string button in new[] { "HostButton", "JoinButton", "QuitButton" })
                    Child(canvas, "MenuContainer/MainButtons/" + button + "/Text", typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>().text = "> " + button.Replace("Button", "");
            }
            EngineLoop.SceneLoaded(scene);
        }

        /// <summary>Sets a setting as the menu does, through its config entry.</summary>
        public void Set(string sectionAndKey, string value)
        {
            // Splits at the first dot: "General.Volume" gives section General and key Volume, and
            // later dots stay in the key. Without a dot, IndexOf gives -1 and Substring throws; an
            // unbound key or an unparsable value throws as well.
            int dot = sectionAndKey.IndexOf('.');
            Plugin.Config[sectionAndKey.Substring(0, dot), sectionAndKey.Substring(dot + 1)].SetSerializedValue(value);
        }

        /// <summary>Clicks a LethalConfig button by its name.</summary>
        public void Click(string button)
        {
            // Takes the first button whose Name matches exactly, case included; none found throws
            // ArgumentException.
            var item = LethalConfigManager.Items.OfType<GenericButtonConfigItem>().FirstOrDefault(b => b.Name == button)
                ?? throw new ArgumentException("No button " + button);
            item.Click();
        }

        public string Status()
        {
            var s = new StringBuilder();
            // Only living enemies are counted and listed, by their type names.
            var enemies = UnityEngine.Object.FindObjectsOfType<EnemyAI>().Where(e => !e.isEnemyDead).ToList();
            s.AppendLine("enemies alive: " + enemies.Count + (enemies.Count > 0 ? " (" + string.Join(", ", enemies.Select(e => e.enemyType.enemyName)) + ")" : ""));
            // One line per spawned item with its scrap value and network object id.
            foreach (GrabbableObject item in UnityEngine.Object.FindObjectsOfType<GrabbableObject>())
                s.AppendLine("item: " + item.itemProperties.itemName + " value=" + item.scrapValue + " id=" + item.GetComponent<NetworkObject>().NetworkObjectId);
            s.AppendLine("level scrap total: " + Rounds.totalScrapValueInLevel.ToString(CultureInfo.InvariantCulture));
            foreach (PlayerControllerB p in Players)
            {
                AudioSource voice = p.currentVoiceChatAudioSource;
                // One line per player in invariant culture, where "0.##" prints 0.5 as 0.5 and 1
                // as 1. The spectating part appears only for the local player while dead, with "-"
                // when nobody is watched.
                s.AppendLine(string.Format(CultureInfo.InvariantCulture,
                    "player {0}: {1}{2} volume={3:0.##} blend={4:0.##} set2D={5} range={6:0.##}-{7:0.##} sourceVolume={8:0.##} at {9}{10}",
                    p.playerUsername, p.isPlayerDead ? "dead" : "alive", p.isInsideFactory ? " inside" : "", p.voicePlayerState.Volume, voice.spatialBlend,
                    p.currentVoiceChatIngameSettings.set2D, voice.minDistance, voice.maxDistance, voice.volume, voice.transform.position,
                    p == Round.localPlayerController && p.isPlayerDead ? " spectating=" + (p.spectatedPlayerScript != null ? p.spectatedPlayerScript.playerUsername : "-") : ""));
            }
            // Inactive objects are skipped; the first active text under the HUD is shown with its
            // line breaks turned into " | ".
            TextMeshProUGUI widget = Hud.HUDContainer.GetComponentsInChildren<TextMeshProUGUI>(false).FirstOrDefault();
            s.AppendLine("poll widget: " + (widget != null ? widget.text.Replace("\n", " | ") : "-"));
            s.AppendLine("dead voice: " + (GUI.Labels.Count > 0 ? string.Join(" | ", GUI.Labels) : "-"));
            s.Append("last tip: " + (Hud.LastTip ?? "-"));
            return s.ToString();
        }

        /// <summary>Runs one command line; false on quit.</summary>
        public bool Command(string line)
        {
            // Splits into the command word and the rest at the first space, so "set General.Volume
            // 0.5" gives set and "General.Volume 0.5". An empty or blank line does nothing and
            // keeps the loop going.
            string[] parts = line.Trim().Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return true;
            string arg = parts.Length > 1 ? parts[1].Trim() : "";
            switch (parts[0].ToLowerInvariant())
            {
                // Parsed in invariant culture, so "0.5" works whatever the machine's locale; a bad
                // number throws.
                case "wait": Wait(float.Parse(arg, CultureInfo.InvariantCulture)); break;
                // One frame is run after the press so the press is processed within this command.
                case "key": EngineLoop.PressKey(arg); Wait(FrameSeconds); break;
                case "scene": LoadScene(arg); break;
                case "land": Land(); break;
                case "takeoff": TakeOff(); break;
                case "inside": SetInside(arg, true); break;
                case "outside": SetInside(arg, false); break;
                case "die": Die(arg); break;
                case "revive": Revive(arg); break;
                case "set":
                    string[] setting = arg.Split(new[] { ' ' }, 2);
                    // The value is everything after the key, so it may contain spaces; with no
                    // value, an empty string is set.
                    Set(setting[0], setting.Length > 1 ? setting[1] : "");
                    break;
                case "click": Click(arg); break;
                case "status": Output(Status()); break;
                // Only quit returns false; an unknown command is reported and the loop goes on.
                case "quit": return false;
                default: Output("unknown command: " + line); break;
            }
            return true;
        }

        /// <summary>Destroys the world, its assets, the plugin and whatever the round left in the scene.</summary>
        public void Dispose()
        {
            // Roots go first, then the loaded assets. The last sweep destroys any remaining
            // top-level object outside DontDestroyOnLoad, such as things the round spawned.
            foreach (GameObject go in roots) UnityEngine.Object.Destroy(go);
            roots.Clear();
            foreach (UnityEngine.Object asset in assets) UnityEngine.Object.Destroy(asset);
            assets.Clear();
            foreach (GameObject go in UnityEngine.Object.FindObjectsOfType<Transform>().Where(t => t.parent == null).Select(t => t.gameObject))
                if (go.scene.name != "DontDestroyOnLoad") UnityEngine.Object.Destroy(go);
        }
    }
}
