/*
 * Checks each rule that can stop a chat spawn or a poll reward, one rule per test. Each test
 * builds a harness with configuration overrides, lands the ship, sends chat through the plugin
 * queue and then reads the log or the status text. Rejections are matched by the reason text after
 * the user name, so the log wording is part of what is tested. The poll tests use one-second
 * timers and wait for the widget to move between its POLL and RESULT phases.
 */
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace TelroNex.Tests
{
    public class SpawnRuleTests
    {
        /// <summary>
        /// Each message is handled during the tenth of a second that follows, so assertions made
        /// after a call already see its outcome.
        /// </summary>
        static void Chat(Harness h, string user, string text)
        {
            Plugin.EnqueueChat(user, text);
            h.World.Wait(0.1f);
        }

        static bool Rejected(Harness h, string userAndReason) => h.Logged("[rejected] " + userAndReason);

        /// <summary>
        /// Takes the first status line with the widget prefix; First throws if the status has no
        /// such line.
        /// </summary>
        static string Widget(Harness h) => h.World.Status().Split('\n').First(line => line.StartsWith("poll widget:"));

        [Fact]
        public void BlocklistHoldsEnemyNames()
        {
            // Entries have spaces after the commas and mixed case, and both rejections below still
            // match them.
            using var h = new Harness(true, null, "Limits.Blocklist = Puffer, Jester, bracken");
            h.World.Land();
            h.World.SetInside("Alice", true);
            Chat(h, "a", "!spawn jester");
            Assert.True(Rejected(h, "a: Jester is blocked"));
            // An alias on the blocklist blocks its enemy by any name.
            Chat(h, "a", "!spawn flowerman");
            Assert.True(Rejected(h, "a: Flowerman is blocked"));
            Assert.Empty(h.World.Rounds.SpawnedEnemies);
        }

        [Fact]
        public void NestedEnemiesNeedTheirNestOnTheMoon()
        {
            using var h = new Harness();
            h.World.Land();
            Chat(h, "a", "!spawn bees");
            Assert.True(Rejected(h, "a: Red Locust Bees needs a nest that doesn't exist on this moon"));
            // The first daytime enemy of the first level is taken as the bee type; the final
            // Assert.Same confirms that type is what spawns.
            var bees = h.World.Round.levels[0].DaytimeEnemies[0].enemyType;
            var nest = new GameObject("Hive").AddComponent<EnemyAINestSpawnObject>();
            nest.enemyType = bees;
            // Registering a nest whose enemy type is the same object as the bees is enough for the
            // next request to pass.
            h.World.Rounds.enemyNestSpawnObjects.Add(nest);
            Chat(h, "a", "!spawn bees");
            Assert.Same(bees, Assert.Single(h.World.Rounds.SpawnedEnemies).enemyType);
        }

        [Fact]
        public void GlobalCooldownHoldsEveryoneAndTheUserCooldownTellsTheSecondsLeft()
        {
            using var h = new Harness();
            h.World.Land();
            h.World.SetInside("Alice", true);
            Chat(h, "a", "!spawn bracken");
            // Timeline: a's spawn happens within the first 0.1 s. b asks at about 4.8 s and is
            // held, then asks again at about 5.2 s and succeeds, so the global cooldown ends
            // between those two points.
            h.World.Wait(4.7f);
            Chat(h, "b", "!spawn bracken");
            Assert.True(Rejected(h, "b: global cooldown"));
            h.World.Wait(0.3f);
            Chat(h, "b", "!spawn bracken");
            Assert.Equal(2, h.World.Rounds.SpawnedEnemies.Count);
            // About 12.3 s after a's first spawn, a is still on the user cooldown, reported in
            // whole seconds; the 7 s wait has also cleared the global cooldown from b's spawn.
            h.World.Wait(7f);
            Chat(h, "a", "!spawn bracken");
            Assert.True(Rejected(h, "a: your cooldown: 18s left"));
        }

        [Fact]
        public void LiveEnemyCapCountsGameEnemiesOnlyWhenCountOnlyModEnemiesIsOff()
        {
            using var h = new Harness(true, null, "Limits.MaxLiveEnemies = 1", "Limits.GlobalCooldownSeconds = 0");
            h.World.Land();
            h.World.SetInside("Alice", true);
            var jester = h.World.Round.levels[1].Enemies.Single(e => e.enemyType.enemyName == "Jester").enemyType;
            // This Jester is spawned directly through the round manager, not by chat.
            h.World.Rounds.SpawnEnemyGameObject(Vector3.zero, 0f, -1, jester);
            Chat(h, "a", "!spawn bracken");
            // The spawn goes ahead despite a cap of 1, so by default the Jester is not counted.
            // The total of 2 is the Jester plus the Flowerman.
            Assert.Equal(2, h.World.Rounds.SpawnedEnemies.Count);
            Chat(h, "b", "!spawn bracken");
            Assert.True(Rejected(h, "b: too many enemies alive (1)"));
            h.World.Set("Limits.CountOnlyModEnemies", "false");
            h.World.Set("Limits.MaxLiveEnemies", "2");
            Chat(h, "c", "!spawn bracken");
            // Counting every enemy now gives 2, the Jester and the Flowerman, which meets the
            // raised cap of 2.
            Assert.True(Rejected(h, "c: too many enemies alive (2)"));
        }

        [Fact]
        public void PerEnemyLimitsUseAliasesAndTheDefaultAndWarnOnceAboutBadEntries()
        {
            // Only bracken=1 is valid here. A zero limit, an empty name and a name that matches no
            // enemy are each skipped with a warning. Both cooldowns are zeroed, so only the limits
            // can reject.
            using var h = new Harness(true, null, "Limits.PerEnemyLimits = bracken=1, jester=0, =2, nobody=1",
                "Limits.DefaultPerEnemyMax = 2", "Limits.GlobalCooldownSeconds = 0", "Limits.UserCooldownSeconds = 0");
            h.World.Land();
            h.World.SetInside("Alice", true);
            // Trace: the first bracken spawns and the second hits its limit of 1. Thumper has no
            // entry, so the default of 2 lets two spawn and stops the third, leaving 3 enemies.
            foreach (string enemy in new[] { "bracken", "bracken", "thumper", "thumper", "thumper" }) Chat(h, "a", "!spawn " + enemy);
            Assert.True(Rejected(h, "a: Flowerman limit reached (1 alive)"));
            Assert.True(Rejected(h, "a: Crawler limit reached (2 alive)"));
            Assert.Equal(3, h.World.Rounds.SpawnedEnemies.Count);
            // Five requests still produce exactly one warning per bad entry.
            foreach (string entry in new[] { "jester=0", "=2", "nobody=1" })
                Assert.Single(h.Log, line => line.Contains("Ignoring invalid Limits.PerEnemyLimits entry: '" + entry + "'."));
        }

        [Fact]
        public void EachOtherRejectionPathSaysWhy()
        {
            // The steps satisfy one condition at a time, so each rejection shows the next check in
            // order once the earlier ones pass.
            using var h = new Harness();
            Chat(h, "a", "!spawn bracken");
            Assert.True(Rejected(h, "a: ship hasn't landed"));
            h.World.Land();
            Chat(h, "a", "!spawn notarealenemy");
            Assert.True(Rejected(h, "a: unknown enemy 'notarealenemy'"));
            Chat(h, "a", "!spawn bracken");
            Assert.True(Rejected(h, "a: Flowerman needs a player inside the facility"));
            h.World.SetInside("Alice", true);
            h.World.SetInside("Bob", true);
            Chat(h, "a", "!spawn dog");
            Assert.True(Rejected(h, "a: MouthDog needs a player outside"));
            // Clearing the walkable areas leaves nowhere to place the enemy even though every
            // earlier check passes.
            UnityEngine.AI.NavMesh.WalkableAreas.Clear();
            Chat(h, "a", "!spawn bracken");
            Assert.True(Rejected(h, "a: no walkable spot near target"));
            h.World.Set("Commands.SpawnCommandEnabled", "false");
            Chat(h, "a", "!spawn bracken");
            // The second request while disabled adds no new log line, as the single match below
            // shows.
            Chat(h, "a", "!spawn bracken");
            Assert.Single(h.Log, line => line.Contains("[rejected] a: spawn command disabled"));
            Assert.Empty(h.World.Rounds.SpawnedEnemies);
        }

        [Fact]
        public void PollScrapValueIsTheRollTimesBothMultipliersClampedAndCapped()
        {
            // An item chance of 100 with a shop share of 0 makes each poll offer scrap, and the
            // one-second timers keep the test short.
            using var h = new Harness(true, null, "Poll.Enabled = true", "Poll.StartGraceSeconds = 0", "Poll.ItemChancePercent = 100",
                "Poll.ShopItemSharePercent = 0", "Poll.VoteSeconds = 1", "Poll.CycleSeconds = 1", "Poll.ScrapValueMultiplier = 5");
            h.World.Land();
            // Seeding the round's random with 7 lets the expected value be recomputed below by
            // drawing once from a fresh Random with the same seed; the int cast truncates the
            // product.
            h.World.Rounds.AnomalyRandom = new System.Random(7);
            Assert.True(h.WaitFor(() => h.Logged("[poll scrap]"), 3f));
            string line = h.Log.Single(l => l.Contains("[poll scrap]"));
            Item item = h.World.Round.allItemsList.itemsList.Single(i => line.Contains("[poll scrap] " + i.itemName + " "));
            // Level multiplier 0.4; the poll multiplier 5 is clamped to 3.
            Assert.EndsWith("with value " + (int)(new System.Random(7).Next(item.minValue, item.maxValue) * 0.4f * 3f) + ".", line);
            // With a level multiplier of 1000, any roll times the clamped 3 goes far past 10000,
            // so an exact 10000 on the next poll shows the cap.
            h.World.Rounds.scrapValueMultiplier = 1000f;
            Assert.True(h.WaitFor(() => h.Log.Count(l => l.Contains("[poll scrap]")) == 2, 4f));
            Assert.EndsWith("with value 10000.", h.Log.Last(l => l.Contains("[poll scrap]")));
        }

        [Fact]
        public void PollItemsHonourTheItemBlocklistAndShowWhyTheyFailed()
        {
            using var h = new Harness(true, null, "Poll.Enabled = true", "Poll.StartGraceSeconds = 0", "Poll.ItemChancePercent = 100",
                "Poll.ShopItemSharePercent = 0", "Poll.VoteSeconds = 1", "Poll.CycleSeconds = 1");
            h.World.Land();
            // No eligible player when the poll closes.
            Assert.True(h.WaitFor(() => Widget(h).Contains("POLL"), 1f));
            // Putting every player in the ship room while the poll is open leaves nobody to
            // receive the item when it closes.
            foreach (var p in h.World.Players) p.isInHangarShipRoom = true;
            Assert.True(h.WaitFor(() => Widget(h).Contains("RESULT"), 2f));
            Assert.Contains("No eligible player for the item", Widget(h));
            foreach (var p in h.World.Players) p.isInHangarShipRoom = false;
            // Blocklisted between opening and closing.
            Assert.True(h.WaitFor(() => Widget(h).Contains("POLL"), 2f));
            // The blocklist changes while the poll is open, and the winning item is still refused
            // when the poll closes.
            h.World.Set("Poll.ItemBlocklist", "Apparatus, Large axle, Gold bar, Bottles");
            Assert.True(h.WaitFor(() => Widget(h).Contains("RESULT"), 2f));
            Assert.Contains("Item is blocklisted", Widget(h));
            // Only shop items are offered now; one fails to spawn without a props container.
            Assert.True(h.WaitFor(() => Widget(h).Contains("POLL"), 2f));
            Assert.DoesNotContain(new[] { "Apparatus", "Large axle", "Gold bar", "Bottles" }, Widget(h).Contains);
            // Removing the props container makes the winner fail to spawn, and no grabbable object
            // is left in the scene.
            h.World.Round.propsContainer = null;
            Assert.True(h.WaitFor(() => Widget(h).Contains("RESULT"), 2f));
            Assert.Contains("The item could not be spawned", Widget(h));
            Assert.Empty(Object.FindObjectsOfType<GrabbableObject>());
        }

        [Fact]
        public void ItemSpawnFailuresOutsideALandedHostedRoundGetTheirCodes()
        {
            using var h = new Harness();
            // The private spawn method is reached by reflection, so its failure codes can be
            // checked without running a poll.
            MethodInfo spawn = typeof(Plugin).GetMethod("SpawnPollWinner", BindingFlags.NonPublic | BindingFlags.Instance);
            var bottles = new PollOption { Kind = OptionKind.Scrap, Item = h.World.Round.allItemsList.itemsList.Single(i => i.itemName == "Bottles") };
            // Code invokes the method again on each call, so each assertion sees the world as
            // changed just before it.
            PollFailureReasonCode Code() => ((PollSpawnResult)spawn.Invoke(h.Plugin, new object[] { bottles })).FailureReasonCode;
            Assert.Equal(PollFailureReasonCode.ShipNotLanded, Code());
            h.World.Land();
            h.World.Network.Shutdown();
            Assert.Equal(PollFailureReasonCode.NotHost, Code());
            // With the network already down, clearing the round manager gives NotInGame rather
            // than NotHost, so the in-game check is decided first.
            RoundManager.Instance = null;
            Assert.Equal(PollFailureReasonCode.NotInGame, Code());
        }
    }
}
