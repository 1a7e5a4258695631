/*
 * Checks the poll widget drawn into the HUD container. The first test runs end to end through the
 * Harness with every PollHud setting changed. The second calls PollHud.Update directly with
 * hand-built PollHudState values and reads the text of the active TextMeshPro children. The text
 * uses rich-text tags: each option name takes the colour of its kind, vote counts always use
 * #FFD166, and the leading option is bold.
 */
using System.Linq;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace TelroNex.Tests
{
    public class PollHudTests
    {
        [Fact]
        public void PollWidgetShowsTheOpenPollThenTheResultLaidOutByTheSettings()
        {
            using var h = new Harness(true, null, "Poll.Enabled = true", "Poll.StartGraceSeconds = 0", "Poll.VoteSeconds = 3",
                "Poll.ItemChancePercent = 0", "PollHud.Anchor = BottomLeft", "PollHud.OffsetX = 30", "PollHud.OffsetY = 40",
                "PollHud.FontSize = 20", "PollHud.Opacity = 0.5", "PollHud.BackgroundOpacity = 0.5", "PollHud.BackgroundColor = #336699",
                "PollHud.EnemyNameColor = #AA0000", "PollHud.BorderThickness = 3", "PollHud.BorderColor = #00FF00",
                "PollHud.BoxWidth = 300", "PollHud.Padding = 12");
            h.World.Land();
            h.World.SetInside("Alice", true);
            // With no start grace, this short wait lets the poll open before the vote arrives.
            h.World.Wait(0.1f);
            Plugin.EnqueueChat("zed", "!2");
            h.World.Wait(0.1f);
            // Option names are random, so the regex captures the second name and reuses it for the
            // latest-vote line and the result. One vote from zed makes option 2 the bold leader at
            // 100%. A zero item chance keeps both options enemies in #AA0000.
            Match open = Regex.Match(h.World.Status(), @"poll widget: POLL - 3s \| !1  <color=#AA0000>[^<]+</color>  <color=#FFD166>0</color> votes \(0%\) \| " +
                @"<b>!2  <color=#AA0000>([^<]+)</color>  <color=#FFD166>1</color> votes \(100%\)</b> \| Latest: zed -> <color=#AA0000>\1</color>\n");
            Assert.True(open.Success, h.World.Status());
            h.World.Wait(3f);
            // Either player may be chosen as the spawn target.
            Assert.Matches("poll widget: RESULT \\| <color=#AA0000>" + Regex.Escape(open.Groups[1].Value) + "</color> won \\(1 votes\\) \\| Spawned near (Alice|Bob)\n", h.World.Status());

            var box = (RectTransform)h.World.Hud.HUDContainer.transform.Cast<Transform>().Single(t => t.name == "TelroNexPollWidget");
            // The BottomLeft anchor puts anchorMin and pivot at zero, and the OffsetY of 40
            // appears as -40.
            Assert.Equal((Vector2.zero, Vector2.zero, new Vector2(30f, -40f), 300f), (box.anchorMin, box.pivot, box.anchoredPosition, box.sizeDelta.x));
            TextMeshProUGUI text = box.GetComponentInChildren<TextMeshProUGUI>();
            // The text inset of 15 is the padding of 12 plus the border of 3.
            Assert.Equal((20f, TextAlignmentOptions.BottomLeft, new Vector2(15f, 15f)), (text.fontSize, text.alignment, text.rectTransform.offsetMin));
            Assert.Equal(0.5f, box.GetComponent<CanvasGroup>().alpha);
            Image[] images = box.GetComponentsInChildren<Image>(false);
            // One background image plus four border strips.
            Assert.Equal(5, images.Length);
            // #336699 gives 0x33/255, 0x66/255 and 0x99/255, that is 0.2, 0.4 and 0.6. Alpha comes
            // from BackgroundOpacity, while Opacity goes on the CanvasGroup.
            Assert.Equal(new Color(0.2f, 0.4f, 0.6f, 0.5f), images[0].color);
            Assert.All(images.Skip(1), border => Assert.Equal(new Color(0f, 1f, 0f, 1f), border.color));
            // Each strip's thickness, the larger of its two sizes, equals BorderThickness.
            Assert.Equal(new[] { 3f, 3f, 3f, 3f }, images.Skip(1).Select(border => Mathf.Max(border.rectTransform.sizeDelta.x, border.rectTransform.sizeDelta.y)));
        }

        [Fact]
        public void WidgetTextShowsPercentsLeaderLatestVoteAndResultsWithNamesColouredByKind()
        {
            using var h = new Harness();
            var hud = new PollHud(_ => { });
            string Show(PollHudState state, string enemyColor = "#FF0000")
            {
                // Among the colour arguments, the one after the enemy colour paints items (#0000FF
                // for Shovel) and the next paints scrap (#00FF00 for Gold bar).
                hud.Update(state, true, HudAnchor.TopRight, 0f, 0f, 20f, 1f, 1f, "#000000", enemyColor, "#0000FF", "#00FF00", true, 2f, "#FFFFFF", 260f, 10f, true);
                return string.Join("|", h.World.Hud.HUDContainer.GetComponentsInChildren<TextMeshProUGUI>(false).Select(t => t.text));
            }
            const string Votes = "</color>  <color=#FFD166>";

            var state = new PollHudState { Phase = PollHudPhase.Open, Option1 = "Flowerman", Option2 = "\u001FDalvatixItem:Shovel", Votes1 = 1, Votes2 = 2,
                SecondsLeft = 4.2f, LatestVoteUsername = "zed", LatestVoteOptionIndex = 1, WinnerIndex = -1 };
            Assert.Equal("POLL - 5s\n!1  <color=#FF0000>Flowerman" + Votes + "1</color> votes (33%)\n<b>!2  <color=#0000FF>Shovel" + Votes + "2</color> votes (67%)</b>\n" +
                "Latest: zed -> <color=#0000FF>Shovel</color>", Show(state));

            // A colour that is not #RRGGBB falls back to the default; no votes show 0% and no leader.
            (state.Option2, state.Votes1, state.Votes2, state.LatestVoteUsername) = ("\u001FDalvatixScrap:Gold bar", 0, 0, null);
            // "red" is not #RRGGBB, so enemies fall back to #FF5A5A. With zero votes both show 0%
            // and neither is bold, and a null latest voter shows "-".
            Assert.Equal("POLL - 5s\n!1  <color=#FF5A5A>Flowerman" + Votes + "0</color> votes (0%)\n!2  <color=#00FF00>Gold bar" + Votes + "0</color> votes (0%)\n" +
                "Latest: -", Show(state, "red"));

            // Without a prefix, the item colour comes from Option2Kind instead.
            state = new PollHudState { Phase = PollHudPhase.Result, Option1 = "Flowerman", Option2 = "Shovel", Option2Kind = OptionKind.Item, Votes1 = 1, Votes2 = 2,
                WinnerIndex = 1, ResultKind = PollResultKind.Spawned, TargetPlayerName = "Alice" };
            Assert.Equal("RESULT\n<color=#0000FF>Shovel</color> won (2 votes)\nSpawned near Alice", Show(state));
            (state.WinnerIndex, state.ResultKind, state.FailureReason) = (0, PollResultKind.SpawnFailed, PollFailureReasonCode.Cooldown);
            // A Cooldown failure shows its own reason line.
            Assert.Equal("RESULT\n<color=#FF0000>Flowerman</color> won (1 votes)\nSpawn cooldown active", Show(state));
            state.FailureReason = PollFailureReasonCode.Unknown;
            // An Unknown reason shows the general failure line.
            Assert.EndsWith("\nSpawn failed", Show(state));
            (state.WinnerIndex, state.ResultKind) = (-1, PollResultKind.NoVotesSkipped);
            Assert.Equal("RESULT\nPoll skipped (no votes)", Show(state));
            // The Hidden state leaves no active text at all.
            Assert.Equal("", Show(PollHudState.Hidden));
        }
    }
}
