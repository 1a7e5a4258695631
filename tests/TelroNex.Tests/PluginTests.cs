/*
 * Exercises plugin startup and its UI effects through the Harness. It covers config loading with a
 * custom command prefix, whether the LethalConfig menu and the Kick client are set up, the menu
 * item types and ranges, the main-menu title swap and its title.png override, the menu hierarchy
 * log, the debug keys, and switching language live. Config is passed as "Section.Key = value"
 * lines, and timing checks rely on World.Wait moving game time forward. Each Harness is disposed
 * at the end of its using block, and some tests build several in turn to compare settings.
 */
using System.IO;
using System.Linq;
using LethalConfig;
using LethalConfig.ConfigItems;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace TelroNex.Tests
{
    public class PluginTests
    {
        /// <summary>
        /// Looked up again on each call because loading MainMenu again replaces these objects.
        /// </summary>
        static Image Header() => GameObject.Find("Canvas/MenuContainer/MainButtons/HeaderImage").GetComponent<Image>();

        [Fact]
        public void LoadReadsTheConfigLogsAndStartsKickAndTheMenuOnlyWhenAsked()
        {
            using (var h = new Harness(false, null, "Commands.Prefix = !summon", "Kick.Enabled = true", "Kick.ChatroomId = abc"))
            {
                Assert.True(h.Logged("TelroNex Phase2 loaded!"));
                // With this Harness the LethalConfig menu stays empty, while the default Harness
                // below fills it. The Kick warning shows the id "abc" is still validated.
                Assert.Empty(LethalConfigManager.Items);
                Assert.True(h.Logged("Kick chat is enabled, but Kick.ChatroomId is empty or invalid"));
                h.World.Land();
                h.World.SetInside("Alice", true);
                // The configured prefix replaces "!spawn", so "!summon bracken" spawns one enemy.
                Plugin.EnqueueChat("viewer", "!summon bracken");
                h.World.Wait(0.1f);
                Assert.Single(h.World.Rounds.SpawnedEnemies);
            }
            using (var h = new Harness())
            {
                Assert.NotEmpty(LethalConfigManager.Items);
                // Kick is off by default, so no Kick line is logged at all.
                Assert.DoesNotContain(h.Log, line => line.Contains("Kick chat"));
            }
        }

        [Fact]
        public void LethalConfigMenuHoldsEverySettingButTheMenuSectionWithItsControlAndTheReconnectButton()
        {
            using var h = new Harness();
            var items = LethalConfigManager.Items;
            BaseConfigItem Item(string key) => items.Single(i => i.BaseConfigEntry?.Definition.Key == key);
            // The plugin builds its own items, so LethalConfig's automatic generation is reported
            // as skipped.
            Assert.True(LethalConfigManager.AutoGenSkipped);
            foreach (var definition in h.Plugin.Config.Keys)
                Assert.Equal(definition.Section != "Menu", items.Any(i => definition.Equals(i.BaseConfigEntry?.Definition)));
            var cooldown = Assert.IsType<FloatSliderConfigItem>(Item("UserCooldownSeconds"));
            // RequiresRestart is false, so cooldown changes apply without restarting.
            Assert.Equal((0f, 300f, false), (cooldown.Options.Min, cooldown.Options.Max, cooldown.RequiresRestart));
            var talk = Assert.IsType<FloatSliderConfigItem>(Item("TalkSeconds"));
            Assert.Equal((1f, 300f), (talk.Options.Min, talk.Options.Max));
            var maxLive = Assert.IsType<IntSliderConfigItem>(Item("MaxLiveEnemies"));
            Assert.Equal((0, 50), (maxLive.Options.Min, maxLive.Options.Max));
            // The single OptionalContent checkbox is the setting that requires a restart.
            Assert.True(items.OfType<BoolCheckBoxConfigItem>().Single(i => i.BaseConfigEntry.Definition.Section == "OptionalContent").RequiresRestart);
            Assert.IsType<TextInputFieldConfigItem>(Item("Prefix"));
            Assert.IsType<EnumDropDownConfigItem<LanguageOption>>(Item("Language"));
            Assert.Single(items.OfType<GenericButtonConfigItem>(), b => b.Name == "Reconnect Kick" && b.Section == "Kick");
        }

        [Fact]
        public void MainMenuTitleIsReplacedKeptForTenSecondsAndTitlePngBesideTheDllWins()
        {
            using (var h = new Harness())
            {
                h.World.LoadScene("MainMenu");
                // At 0.9 s the game's own header is still shown. By 1.1 s it has been replaced
                // with a 64x16 sprite named TelroNexTitle.
                h.World.Wait(0.9f);
                Assert.Equal("LCTitleHeader", Header().sprite.name);
                h.World.Wait(0.2f);
                Image header = Header();
                Sprite title = header.sprite;
                Assert.Equal(("TelroNexTitle", 64, 16), (title.name, title.texture.width, title.texture.height));
                // Putting another sprite on the header imitates the game resetting it. Within 0.3
                // s the plugin restores the very same sprite object.
                header.sprite = Sprite.Create(new Texture2D(8, 8, TextureFormat.RGBA32, false), new Rect(0f, 0f, 8f, 8f), Vector2.zero);
                h.World.Wait(0.3f);
                Assert.Same(title, header.sprite);
                // 40 checks of at least 0.25 s each: over by 12 s even when each takes a frame more.
                h.World.Wait(12f);
                // After the check period has ended, clearing the sprite is no longer undone.
                header.sprite = null;
                h.World.Wait(0.5f);
                Assert.Null(header.sprite);
            }
            using (var h = new Harness())
            {
                // A title.png placed next to the plugin DLL takes the place of the built-in title.
                string png = Path.Combine(Path.GetDirectoryName(h.Plugin.Info.Location), "title.png");
                // A PNG header of a 200x50 image.
                var bytes = new byte[24];
                new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }.CopyTo(bytes, 0);
                bytes[19] = 200;
                bytes[23] = 50;
                File.WriteAllBytes(png, bytes);
                try
                {
                    h.World.LoadScene("MainMenu");
                    h.World.Wait(1.1f);
                    Assert.Equal((200, 50), (Header().sprite.texture.width, Header().sprite.texture.height));
                }
                finally { File.Delete(png); }
            }
            using (var h = new Harness(true, null, "OptionalContent.Enabled = false"))
            {
                h.World.LoadScene("MainMenu");
                h.World.Wait(1.5f);
                // With OptionalContent off, the game header is kept even well past the swap time.
                Assert.Equal("LCTitleHeader", Header().sprite.name);
            }
        }

        [Fact]
        public void MenuHierarchyIsLoggedTwoSecondsAfterMainMenuLoads()
        {
            using var h = new Harness(true, null, "Menu.LogHierarchy = true");
            h.World.LoadScene("MainMenu");
            // Nothing is logged at 1.9 s; the dump appears by 2.1 s.
            h.World.Wait(1.9f);
            Assert.False(h.Logged("[menu-ui]"));
            h.World.Wait(0.2f);
            Assert.True(h.Logged("[menu-ui] path=Canvas/MenuContainer/MainButtons/HeaderImage activeInHierarchy=True component=Image sprite=TelroNexTitle"));
            Assert.True(h.Logged("[menu-ui] path=Canvas/MenuContainer/MainButtons/QuitButton/Text activeInHierarchy=True component=TextMeshProUGUI text=> Quit"));
            // Exactly four lines show the hierarchy is written once and not on every frame.
            Assert.Equal(4, h.Log.Count(line => line.Contains("[menu-ui]")));
        }

        [Fact]
        public void DebugKeysWriteTheDumpsAndFakeChatOnlyWhenEnabled()
        {
            using var h = new Harness();
            string enemies = Path.Combine(h.ConfigPath, "dalvatix_enemies.txt"), items = Path.Combine(h.ConfigPath, "dalvatix_items.txt");
            h.World.Land();
            h.World.SetInside("Alice", true);
            // With debug keys off, none of F9, F4 or F10 writes a file or spawns anything.
            foreach (string key in new[] { "F9", "F4", "F10" }) h.World.Command("key " + key);
            h.World.Wait(0.1f);
            Assert.False(File.Exists(enemies) || File.Exists(items));
            Assert.Empty(h.World.Rounds.SpawnedEnemies);

            // Enabled live through World.Set, with no reload.
            h.World.Set("Debug.EnableDebugKeys", "true");
            foreach (string key in new[] { "F9", "F4", "F10" }) h.World.Command("key " + key);
            h.World.Wait(0.1f);
            // Between them the three keys write both dump files and inject one fake chat line,
            // whose "hygrodere" alias spawns a Blob.
            Assert.Contains("ForestGiant | True | False | 1 | 1 | ForestGiant | yes | Stubs | unknown | 2", File.ReadAllLines(enemies));
            Assert.Contains("Flashlight | False | yes | 15 | yes | yes | yes", File.ReadAllLines(items));
            Assert.True(h.Logged("[fake] viewer1: !spawn hygrodere"));
            Assert.Equal("Blob", Assert.Single(h.World.Rounds.SpawnedEnemies).enemyType.enemyName);
        }

        [Fact]
        public void TurkishChosenLiveTranslatesTheTipAndTurkishNamesSpawn()
        {
            using var h = new Harness(true, null, "Limits.GlobalCooldownSeconds = 0");
            h.World.Land();
            h.World.SetInside("Bob", true);
            // Switching language live changes the tip for the very next spawn.
            h.World.Set("Display.Language", "Turkish");
            Plugin.EnqueueChat("viewer", "!spawn bracken");
            h.World.Wait(0.1f);
            // The Turkish tip gives Flowerman's Turkish name with plain letters.
            Assert.Equal("viewer: Siyahi Adam", h.World.Hud.LastTip);
            Plugin.EnqueueChat("other", "!spawn Kör Köpek");
            h.World.Wait(0.1f);
            Assert.Equal("MouthDog", h.World.Rounds.SpawnedEnemies.Last().enemyType.enemyName);
            // The command accepts the Turkish name with its Turkish letters, while the tip shows
            // it folded to "Kor Kopek".
            Assert.Equal("other: Kor Kopek", h.World.Hud.LastTip);
            h.World.Set("Display.Language", "English");
            Plugin.EnqueueChat("third", "!spawn bracken");
            h.World.Wait(0.1f);
            // Back in English, the tip uses the enemy name again.
            Assert.Equal("third: Flowerman", h.World.Hud.LastTip);
        }
    }
}
