/*
 * Tests the Poll rules directly, with delegates for the candidate pool, the spawn call and a
 * temporary poll file, plus two end-to-end Harness tests. The fields are the settings Run passes
 * to Poll.Update on each 0.05 s frame, so a test changes a field and the next frame uses it. The
 * pool delegate reads enemies and items at call time and counts its calls in poolCalls. Toggle
 * runs one forced frame, which opens a poll when none is open and closes the one that is, so tests
 * use it in pairs. EnemyType and Item assets are tracked in Made and destroyed in Dispose along
 * with the poll file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace TelroNex.Tests
{
    public class PollTests : IDisposable
    {
        // The rule tests drive a Poll directly with these settings, frame by frame.
        readonly List<string> log = new List<string>();
        readonly List<PollOption> spawned = new List<PollOption>();
        /// <summary>
        /// A fresh GUID name for each test instance keeps the poll files apart.
        /// </summary>
        readonly string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + "-dalvatix_poll.txt");
        EnemyType[] enemies = { Enemy("Flowerman"), Enemy("Jester") };
        Item[] items = new Item[0];
        /// <summary>
        /// By default a spawn succeeds near Alice. Tests replace this to check the failure path.
        /// </summary>
        PollSpawnResult spawnResult = new PollSpawnResult { Spawned = true, TargetPlayerName = "Alice" };
        /// <summary>
        /// An item chance of zero keeps every option an enemy unless a test changes it.
        /// </summary>
        int itemChance, shopShare = 50, maxPolls, poolCalls;
        /// <summary>
        /// Zero grace lets a forced or timed poll open right away.
        /// </summary>
        float grace, cycle = 60f, vote = 10f;
        NoVotesOption noVotes = NoVotesOption.Random;
        bool inRound = true;
        readonly Poll poll;

        public PollTests()
        {
            poll = new Poll(log.Add, () => { poolCalls++; return new PollCandidatePool { Enemies = enemies, Items = items }; },
                option => { spawned.Add(option); return spawnResult; }, () => { }, file);
        }

        // The enemy types and items made here are destroyed after each test, so no later world finds them.
        static readonly List<UnityEngine.Object> Made = new List<UnityEngine.Object>();

        public void Dispose()
        {
            File.Delete(file);
            Made.ForEach(UnityEngine.Object.Destroy);
            Made.Clear();
        }

        static EnemyType Enemy(string name) { var type = ScriptableObject.CreateInstance<EnemyType>(); type.enemyName = name; Made.Add(type); return type; }
        static Item Item(string name, bool scrap) { var item = ScriptableObject.CreateInstance<Item>(); item.itemName = name; item.isScrap = scrap; Made.Add(item); return item; }

        /// <summary>Runs frames until the seconds pass or the condition holds; returns the seconds run.</summary>
        float Run(float seconds, Func<bool> until = null, bool force = false)
        {
            float t = 0f;
            // force is cleared after the first frame, so a forced Run pushes Poll only once.
            for (; t < seconds - 1e-4f && !(until?.Invoke() ?? false); t += 0.05f, force = false)
            {
                EngineLoop.Frame(0.05f);
                poll.Update(true, inRound, inRound, grace, itemChance, shopShare, cycle, vote, maxPolls, noVotes, true, true, force);
            }
            return t;
        }

        void Toggle() => Run(0.05f, null, true);

        [Fact]
        public void PollOpensAfterGraceCountsChatVotesAndSpawnsTheWinnerNearAPlayer()
        {
            // The long cycle means only one poll opens during this test.
            using var h = new Harness(true, null, "Poll.Enabled = true", "Poll.StartGraceSeconds = 2", "Poll.VoteSeconds = 4",
                "Poll.CycleSeconds = 600", "Poll.ItemChancePercent = 0");
            string pollFile = Path.Combine(h.ConfigPath, "dalvatix_poll.txt");
            h.World.Land();
            h.World.SetInside("Alice", true);
            h.World.Wait(1.5f);
            // At 1.5 s the poll is still in its 2 s grace, so the file has no content.
            Assert.False(File.Exists(pollFile) && File.ReadAllText(pollFile).Length > 0);
            Assert.True(h.WaitFor(() => File.Exists(pollFile) && File.ReadAllText(pollFile).StartsWith("POLL - "), 1f));
            Assert.True(h.Logged("[sound]"));

            // The options are random, so the second name is read from the file.
            string second = Regex.Match(File.ReadAllText(pollFile), @"\n2\) (.+) - 0 votes").Groups[1].Value;
            Plugin.EnqueueChat("v1", "!1");
            Plugin.EnqueueChat("v2", "!vote 2");
            // Three viewers vote in three ways: by number, by "!vote" with a number, and by name
            // in lowercase. That gives option 1 one vote and option 2 two.
            Plugin.EnqueueChat("v3", "!vote " + second.ToLowerInvariant());
            // The file is rewritten at most once a second, so the wait is just over a second.
            h.World.Wait(1.1f);
            Assert.EndsWith("\n2) " + second + " - 2 votes", File.ReadAllText(pollFile));
            Assert.Matches(@"\n1\) .+ - 1 votes\n", File.ReadAllText(pollFile));
            Assert.Empty(h.World.Rounds.SpawnedEnemies);

            // After the 4 s vote, the 2-1 majority makes option 2 the winner.
            Assert.True(h.WaitFor(() => File.ReadAllText(pollFile).StartsWith("POLL RESULT - " + second + " won"), 4f));
            EnemyAI enemy = Assert.Single(h.World.Rounds.SpawnedEnemies);
            Assert.Equal(second, enemy.enemyType.enemyName);
            float nearest = h.World.Players.Min(p => Vector3.Distance(p.transform.position, enemy.transform.position));
            // The enemy spawns about 9 units from the nearest player.
            Assert.Equal(9f, nearest, 1);
            // One sound for opening and one for the result.
            Assert.Equal(2, h.Log.Count(line => line.Contains("[sound]")));
        }

        [Fact]
        public void SelectionFollowsItemChanceAndShopShareFallsBackToTheOtherKindAndNeedsTwoDistinctOptions()
        {
            items = new[] { Item("Shovel", false), Item("Flashlight", false), Item("Gold bar", true), Item("Bottles", true) };
            // With chance 0 both options are enemies. With chance 100 and share 100 both are shop
            // items (not scrap), and with share 0 both are scrap. Five polls per case check this
            // holds every time and the two options differ.
            foreach (var (chance, share, kind) in new[] { (0, 100, OptionKind.Enemy), (100, 100, OptionKind.Item), (100, 0, OptionKind.Scrap) })
            {
                itemChance = chance; shopShare = share;
                for (int i = 0; i < 5; i++)
                {
                    Toggle();
                    PollHudState open = poll.GetHudState();
                    Assert.Equal((kind, kind), (open.Option1Kind, open.Option2Kind));
                    Assert.NotEqual(open.Option1, open.Option2);
                    Toggle();
                }
            }

            // An empty kind falls back to the other one.
            (itemChance, shopShare) = (100, 100);
            items = new Item[0];
            // With no items, the item kind falls back to enemies and the fallback is logged.
            Toggle();
            Assert.Equal((OptionKind.Enemy, OptionKind.Enemy), (poll.GetHudState().Option1Kind, poll.GetHudState().Option2Kind));
            Assert.Contains(log, line => line.Contains("item -> enemy"));
            Toggle();
            (enemies, items, itemChance) = (new EnemyType[0], new[] { Item("Gold bar", true), Item("Bottles", true) }, 0);
            // With no enemies, only scrap remains, so both the enemy and the shop-item kinds fall
            // back to scrap and each fallback is logged.
            Toggle();
            Assert.Equal((OptionKind.Scrap, OptionKind.Scrap), (poll.GetHudState().Option1Kind, poll.GetHudState().Option2Kind));
            Assert.Contains(log, line => line.Contains("enemy -> scrap"));
            Assert.Contains(log, line => line.Contains("shop item -> scrap"));
            Toggle();

            // One candidate after folding names: no poll, and each next try comes 5 s later.
            (enemies, items, poolCalls) = (new[] { Enemy("Flowerman"), Enemy("flower-man") }, new Item[0], 0);
            Toggle();
            Assert.False(poll.IsOpen);
            Assert.Contains(log, line => line.Contains("fewer than two offerable options"));
            // Each later try asks the pool again about 5 s after the one before.
            Assert.InRange(Run(10f, () => poolCalls == 2), 4.95f, 5.15f);
            Assert.InRange(Run(10f, () => poolCalls == 3), 4.95f, 5.15f);
            Assert.False(poll.IsOpen);
        }

        [Fact]
        public void VotesCountOncePerViewerUnlessChangesAreAllowedAndMatchOptionNamesRawOrLocalized()
        {
            (enemies, items) = (new[] { Enemy("Flowerman") }, new[] { Item("Gold bar", true) });
            Toggle();
            // One enemy and one scrap item give exactly these two options, enemy first.
            Assert.Equal(("Flowerman", "Gold bar"), (poll.GetHudState().Option1, poll.GetHudState().Option2));
            Assert.True(poll.CastVote("ann", 1, false));
            // Viewer names match without regard to case. Without permission to change, a second
            // vote from the same viewer is refused.
            Assert.False(poll.CastVote("ANN", 2, false));
            Assert.Equal((1, 0), (poll.GetHudState().Votes1, poll.GetHudState().Votes2));
            // With changes allowed, the vote moves from option 1 to option 2 and the latest-vote
            // fields follow.
            Assert.True(poll.CastVote("Ann", 2, true));
            PollHudState state = poll.GetHudState();
            Assert.Equal((0, 1, "Ann", 1), (state.Votes1, state.Votes2, state.LatestVoteUsername, state.LatestVoteOptionIndex));

            int option;
            // Name votes are folded, so "flower man" and " GOLD-BAR " match. A Turkish name does
            // not match while English is current.
            Assert.True(poll.TryParseNameVote("!vote flower man", out option) && option == 1);
            Assert.True(poll.TryParseNameVote(" !VOTE GOLD-BAR ", out option) && option == 2);
            Assert.False(poll.TryParseNameVote("!vote Siyahi Adam", out _));
            Loc.Current = LanguageOption.Turkish;
            try
            {
                // In Turkish, both the Turkish names and the raw names match.
                Assert.True(poll.TryParseNameVote("!vote siyahi adam", out option) && option == 1);
                Assert.True(poll.TryParseNameVote("!vote Altin Kulce", out option) && option == 2);
                Assert.True(poll.TryParseNameVote("!vote flowerman", out option) && option == 1);
            }
            finally { Loc.Current = LanguageOption.English; }

            // The surrounding spaces and letter case are ignored.
            Assert.True(Poll.TryParseVote(" !VOTE 2 ", out option) && option == 2);
            // Refused: trailing words, two numbers, an option 3 that does not exist, and "!votes".
            foreach (string text in new[] { "!1 please", "!vote 1 2", "!3", "!votes 1" })
                Assert.False(Poll.TryParseVote(text, out _), text);
            // Refused: a name that is not among the options, an empty name, and text without "!".
            foreach (string text in new[] { "!vote jester", "!vote", "!vote  ", "vote flowerman" })
                Assert.False(poll.TryParseNameVote(text, out _), text);
        }

        [Fact]
        public void ClosingPicksTheMajorityFlipsACoinOnATieAndWithNoVotesPicksOrSkipsBySetting()
        {
            Toggle();
            string second = poll.GetHudState().Option2;
            // Two votes to one makes the second option win; WinnerIndex counts from 0, so it is 1.
            poll.CastVote("a", 2, true); poll.CastVote("b", 2, true); poll.CastVote("c", 1, true);
            Toggle();
            PollHudState result = poll.GetHudState();
            Assert.Equal(second, Assert.Single(spawned).Name);
            Assert.Equal((PollHudPhase.Result, 1, 1, 2, PollResultKind.Spawned, "Alice"),
                (result.Phase, result.WinnerIndex, result.Votes1, result.Votes2, result.ResultKind, result.TargetPlayerName));

            Toggle();
            string[] names = { poll.GetHudState().Option1, poll.GetHudState().Option2 };
            // A 1-1 tie picks a random winner, so the test only checks that the spawned name
            // matches the reported index.
            poll.CastVote("a", 1, true); poll.CastVote("b", 2, true);
            Toggle();
            Assert.Equal(names[poll.GetHudState().WinnerIndex], spawned[1].Name);

            // With no votes and the Random setting, one option is still spawned.
            Toggle(); Toggle();
            Assert.Equal(3, spawned.Count);
            Assert.Equal(PollResultKind.Spawned, poll.GetHudState().ResultKind);

            noVotes = NoVotesOption.Skip;
            // With the Skip setting nothing spawns and WinnerIndex is -1.
            Toggle(); Toggle();
            Assert.Equal(3, spawned.Count);
            Assert.Equal((PollResultKind.NoVotesSkipped, -1), (poll.GetHudState().ResultKind, poll.GetHudState().WinnerIndex));

            // A failed spawn keeps the winner and gives the reason.
            spawnResult = new PollSpawnResult { Spawned = false, FailureReason = "too many enemies alive (8)", TargetPlayerName = "Alice" };
            Toggle(); poll.CastVote("a", 1, true); Toggle();
            result = poll.GetHudState();
            // The reason text maps to EnemyCap, and the result has no target player even though
            // the spawn result named Alice.
            Assert.Equal((PollResultKind.SpawnFailed, PollFailureReasonCode.EnemyCap, 0, null),
                (result.ResultKind, result.FailureReason, result.WinnerIndex, result.TargetPlayerName));
            Assert.Contains(log, line => line == "Poll spawn failed: too many enemies alive (8)");
        }

        [Fact]
        public void PollsWaitForGraceThenTheCycleStopAtTheRoundLimitAndCancelWhenTheHostLeaves()
        {
            (grace, vote, cycle, maxPolls) = (2f, 1f, 3f, 2);
            // Grace is 2 s, vote 1 s, cycle 3 s and the limit 2 polls. The first poll opens after
            // 2 s and closes 1 s later.
            Assert.InRange(Run(10f, () => poll.IsOpen), 1.95f, 2.15f);
            Assert.InRange(Run(10f, () => !poll.IsOpen), 0.95f, 1.1f);
            Assert.Single(spawned);
            // The next poll opens 3 s after the previous one closed.
            Assert.InRange(Run(10f, () => poll.IsOpen), 2.95f, 3.1f);
            Run(10f, () => !poll.IsOpen);
            // No third poll opens within 20 s, because the round limit is two.
            Run(20f, () => poll.IsOpen);
            Assert.False(poll.IsOpen);
            Assert.Contains(log, line => line == "Poll limit reached for this round.");

            // A new landing starts a new round with its grace; leaving the round cancels the poll.
            inRound = false;
            // Leaving the round for one frame is enough for the next landing to count as a new
            // round with fresh grace.
            Run(0.1f);
            inRound = true;
            Assert.InRange(Run(10f, () => poll.IsOpen), 1.95f, 2.15f);
            poll.CastVote("a", 1, true);
            // Leaving while a poll is open cancels it without spawning.
            inRound = false;
            Run(0.05f);
            Assert.False(poll.IsOpen);
            Assert.Equal(PollHudPhase.Hidden, poll.GetHudState().Phase);
            Assert.Equal(2, spawned.Count);
            Assert.Contains(log, line => line.StartsWith("Poll cancelled"));
            inRound = true;
        }

        [Fact]
        public void F7OpensAPollAtOnceEvenWithPollsOffAndClosesItAtOnce()
        {
            // Polls are not enabled here; F7 still works because debug keys are on.
            using var h = new Harness(true, null, "Debug.EnableDebugKeys = true", "Poll.ItemChancePercent = 0");
            h.World.Land();
            h.World.SetInside("Alice", true);
            h.World.Wait(0.5f);
            Assert.Contains("poll widget: -", h.World.Status());
            h.World.Command("key F7");
            // The poll opens within the key command itself, with 45 s to vote.
            Assert.Contains("poll widget: POLL - 45s", h.World.Status());
            h.World.Wait(2.5f);
            // After 2.5 s, 42.5 s remain, which shows as 43s.
            Assert.Contains("poll widget: POLL - 43s", h.World.Status());
            h.World.Command("key F7");
            Assert.Contains("poll widget: RESULT", h.World.Status());
            // With no votes, the second F7 closes the poll at once and spawns one enemy.
            Assert.Single(h.World.Rounds.SpawnedEnemies);
        }

        [Fact]
        public void PollFileShowsTheOpenPollThenTheResultAndIsWrittenAtMostOnceASecond()
        {
            enemies = new[] { Enemy("Flowerman") };
            items = new[] { Item("Gold bar", true) };
            Toggle();
            // The forced opening writes the file straight away.
            Assert.Equal("POLL - 10s left\n1) Flowerman - 0 votes\n2) Gold bar - 0 votes", File.ReadAllText(file));
            poll.CastVote("a", 1, true);
            Run(0.9f);
            // A vote cast within the same second does not rewrite the file yet.
            Assert.Contains("Flowerman - 0 votes", File.ReadAllText(file));
            Run(0.2f);
            // By 1.1 s the file has been rewritten; 8.9 s remain, shown as 9s.
            Assert.Equal("POLL - 9s left\n1) Flowerman - 1 votes\n2) Gold bar - 0 votes", File.ReadAllText(file));
            Toggle();
            Run(1f);
            // The result is written on a single line, with "; " between its parts.
            Assert.Equal("POLL RESULT - Flowerman won; 1) Flowerman - 1 votes; 2) Gold bar - 0 votes", File.ReadAllText(file));
            Run(10.5f);
            // About 11.5 s after closing, the file is left empty.
            Assert.Equal("", File.ReadAllText(file));
        }
    }
}
