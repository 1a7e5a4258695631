/*
 * Runs a two-option viewer poll, driven once per frame by Update. Update tracks per-round and
 * timing state, opens a poll when grace and cycle delays have run out, and closes it when voting
 * time runs out. OpenPoll builds deduplicated enemy, shop-item and scrap pools from the
 * candidate-pool callback and picks two distinct options using percentage rolls. CastVote records
 * chat votes until ClosePoll tallies them, picks a winner and hands it to the spawn callback. The
 * outcome is stored in result fields that GetHudState, GetNetworkState and the throttled text file
 * read until their timers expire.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace TelroNex
{
    // Viewer poll: meta (timing), option pool building, vote counting,
    // results, and the on-screen file.
    internal sealed class Poll
    {
        /// <summary>
        /// Host-supplied callbacks: a log sink, the source of candidate enemies and items, the
        /// spawner for the winning option, and a sound cue played on open and on close.
        /// </summary>
        private readonly Action<string> _log;
        private readonly Func<PollCandidatePool> _getCandidatePool;
        private readonly Func<PollOption, PollSpawnResult> _trySpawn;
        private readonly Action _playSound;
        private readonly string _filePath;

        /// <summary>
        /// One entry per voter, holding 1 or 2. The key comparison ignores case, so "Bob" and "bob"
        /// count as the same voter and a second vote overwrites or is refused.
        /// </summary>
        private readonly Dictionary<string, int> _votes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private readonly System.Random _random = new System.Random();

        private PollOption _option1;
        private PollOption _option2;
        /// <summary>
        /// Seconds left to vote while open. Update can drive it below zero, which is why the file
        /// text clamps it to zero.
        /// </summary>
        private float _voteRemaining;
        /// <summary>
        /// Delay before the next automatic open. It is 0 for the first poll of a round and at least
        /// 1 second after a close, and 5 seconds after a failed open.
        /// </summary>
        private float _cycleRemaining;
        /// <summary>
        /// _resultRemaining (10 s) keeps _resultText in the poll file. _hudResultRemaining (8 s)
        /// keeps the result phase on the HUD and in network state.
        /// </summary>
        private float _resultRemaining;
        private float _hudResultRemaining;
        /// <summary>
        /// Starts at negative infinity so the first UpdatePollFile call passes the one-second
        /// throttle.
        /// </summary>
        private float _lastFileUpdateTime = float.NegativeInfinity;
        private float _lastUpdateTime;
        private float _previewRemaining;
        private bool _hasUpdatedTime;
        private bool _cycleInitialized;
        /// <summary>
        /// Set once a poll opens this round. It picks between an immediate first poll and a full
        /// cycleSeconds wait when the cycle is re-armed.
        /// </summary>
        private bool _firstPollOpenedThisRound;
        private bool _wasHostInRound;
        private bool _graceEndLogged;
        private float _graceRemaining;
        /// <summary>
        /// Marks a poll opened by forceToggle, so that it survives polls being disabled. ClosePoll
        /// clears it, and so does the host leaving the round.
        /// </summary>
        private bool _debugForced;
        private bool _loggedInsufficientCandidates;
        private bool _loggedPollLimitReached;
        private bool _previousShipLanded;
        private bool _loggedFileError;
        private int _pollsOpenedThisRound;

        private string _resultTargetPlayer;
        private string _resultText = "";
        private string _latestVoteUsername;
        private int _latestVoteOption;
        private int _resultVotes1;
        private int _resultVotes2;
        /// <summary>
        /// Index 0 or 1 of the winning option, or -1 when there is no winner yet or the poll was
        /// skipped.
        /// </summary>
        private int _resultWinnerIndex = -1;
        private PollResultKind _resultKind;
        private PollFailureReasonCode _resultFailureReason;
        private string _resultOption1;
        private string _resultOption2;
        private OptionKind _resultOption1Kind;
        private OptionKind _resultOption2Kind;
        private string _lastFileText;

        internal Poll(Action<string> log, Func<PollCandidatePool> getCandidatePool, Func<PollOption, PollSpawnResult> trySpawn, Action playSound, string filePath)
        {
            _log = log;
            _getCandidatePool = getCandidatePool;
            _trySpawn = trySpawn;
            _playSound = playSound;
            _filePath = filePath;
        }

        /// <summary>
        /// OpenPoll assigns _option1 before _option2 and nulls _option1 when the second pick fails,
        /// so a poll counts as open only once both options are chosen.
        /// </summary>
        internal bool IsOpen { get { return _option1 != null && _option2 != null; } }

        internal void ShowDebugPreview(float seconds)
        {
            // Negative durations clamp to 0, so a negative value ends any preview at once.
            _previewRemaining = Math.Max(0f, seconds);
        }

        internal PollHudState GetHudState()
        {
            // A preview takes priority over a real open poll or result and shows fixed placeholder
            // options and counts. It only counts down while the host is in a round.
            if (_previewRemaining > 0f)
            {
                return new PollHudState
                {
                    Phase = PollHudPhase.Open,
                    Option1 = Loc.T("poll.debug.option1"),
                    Option1Kind = OptionKind.Enemy,
                    Option2 = Loc.T("poll.debug.option2"),
                    Option2Kind = OptionKind.Enemy,
                    Votes1 = 5,
                    Votes2 = 3,
                    SecondsLeft = _previewRemaining,
                    LatestVoteUsername = null,
                    LatestVoteOptionIndex = -1,
                    WinnerIndex = -1
                };
            }
            if (IsOpen)
            {
                return new PollHudState
                {
                    Phase = PollHudPhase.Open,
                    Option1 = _option1.Name,
                    Option1Kind = _option1.Kind,
                    Option2 = _option2.Name,
                    Option2Kind = _option2.Kind,
                    Votes1 = _votes.Count(vote => vote.Value == 1),
                    Votes2 = _votes.Count(vote => vote.Value == 2),
                    SecondsLeft = _voteRemaining,
                    LatestVoteUsername = _latestVoteUsername,
                    LatestVoteOptionIndex = _latestVoteOption - 1,
                    WinnerIndex = -1
                };
            }
            if (_hudResultRemaining > 0f)
            {
                return new PollHudState
                {
                    Phase = PollHudPhase.Result,
                    Option1 = _resultOption1,
                    Option1Kind = _resultOption1Kind,
                    Option2 = _resultOption2,
                    Option2Kind = _resultOption2Kind,
                    Votes1 = _resultVotes1,
                    Votes2 = _resultVotes2,
                    LatestVoteUsername = _latestVoteUsername,
                    LatestVoteOptionIndex = _latestVoteOption - 1,
                    WinnerIndex = _resultWinnerIndex,
                    ResultKind = _resultKind,
                    TargetPlayerName = _resultTargetPlayer,
                    FailureReason = _resultFailureReason
                };
            }
            return PollHudState.Hidden;
        }

        /// <summary>
        /// Same phases as GetHudState, minus the debug preview, using network names instead of
        /// display names. Result names get their prefix added here because only the plain names
        /// were kept at close.
        /// </summary>
        internal PollHudState GetNetworkState()
        {
            if (IsOpen)
            {
                return new PollHudState
                {
                    Phase = PollHudPhase.Open,
                    Option1 = _option1.NetworkName,
                    Option1Kind = _option1.Kind,
                    Option2 = _option2.NetworkName,
                    Option2Kind = _option2.Kind,
                    Votes1 = _votes.Count(vote => vote.Value == 1),
                    Votes2 = _votes.Count(vote => vote.Value == 2),
                    SecondsLeft = _voteRemaining,
                    LatestVoteUsername = _latestVoteUsername,
                    LatestVoteOptionIndex = _latestVoteOption - 1,
                    WinnerIndex = -1
                };
            }
            if (_hudResultRemaining > 0f)
            {
                return new PollHudState
                {
                    Phase = PollHudPhase.Result,
                    Option1 = GetNetworkName(_resultOption1, _resultOption1Kind),
                    Option1Kind = _resultOption1Kind,
                    Option2 = GetNetworkName(_resultOption2, _resultOption2Kind),
                    Option2Kind = _resultOption2Kind,
                    Votes1 = _resultVotes1,
                    Votes2 = _resultVotes2,
                    LatestVoteUsername = _latestVoteUsername,
                    LatestVoteOptionIndex = _latestVoteOption - 1,
                    WinnerIndex = _resultWinnerIndex,
                    ResultKind = _resultKind,
                    TargetPlayerName = _resultTargetPlayer,
                    FailureReason = _resultFailureReason
                };
            }
            return PollHudState.Hidden;
        }

        internal static bool TryParseVote(string text, out int option)
        {
            // Matching is exact after trimming and ignores case: "  !VOTE 2 " gives 2, while
            // "!vote  2" (two spaces) or "!1x" are rejected.
            string trimmed = (text ?? "").Trim();
            if (string.Equals(trimmed, "!1", StringComparison.OrdinalIgnoreCase) || string.Equals(trimmed, "!vote 1", StringComparison.OrdinalIgnoreCase)) { option = 1; return true; }
            if (string.Equals(trimmed, "!2", StringComparison.OrdinalIgnoreCase) || string.Equals(trimmed, "!vote 2", StringComparison.OrdinalIgnoreCase)) { option = 2; return true; }
            option = 0;
            return false;
        }

        internal bool CastVote(string username, int option, bool allowVoteChange)
        {
            // Votes are refused when no poll is open, when the option is not 1 or 2, or when the
            // username is blank.
            if (!IsOpen || (option != 1 && option != 2) || string.IsNullOrWhiteSpace(username)) return false;
            if (_votes.ContainsKey(username) && !allowVoteChange) return false;
            // With vote changes allowed, a repeat voter's entry is overwritten, so each username
            // still counts once.
            _votes[username] = option;
            _latestVoteUsername = username;
            _latestVoteOption = option;
            return true;
        }

        internal bool TryParseNameVote(string text, out int option)
        {
            option = 0;
            if (!IsOpen || string.IsNullOrWhiteSpace(text)) return false;
            string trimmed = text.Trim();
            // Only the text after the 6-character "!vote " prefix is compared. "!vote Bracken"
            // tests "Bracken", normalized, against both open options.
            if (!trimmed.StartsWith("!vote ", StringComparison.OrdinalIgnoreCase)) return false;
            string name = Plugin.Norm(trimmed.Substring(6));
            if (name.Length == 0) return false;
            if (MatchesOptionName(_option1, name)) { option = 1; return true; }
            if (MatchesOptionName(_option2, name)) { option = 2; return true; }
            return false;
        }

        private static bool MatchesOptionName(PollOption pollOption, string normalizedName)
        {
            // Any kind other than Enemy is read through Item. A match against either the raw name
            // or the localized name counts, each normalized with Plugin.Norm.
            if (pollOption.Kind != OptionKind.Enemy)
            {
                string rawItemName = pollOption.Item.itemName;
                return Plugin.Norm(rawItemName) == normalizedName || Plugin.Norm(Loc.ItemName(rawItemName)) == normalizedName;
            }
            string rawName = pollOption.Enemy.enemyName;
            return Plugin.Norm(rawName) == normalizedName || Plugin.Norm(Loc.EnemyName(rawName)) == normalizedName;
        }

        /// <summary>
        /// The call order each frame matters: detect a new landing, tick grace, handle forceToggle,
        /// tick result timers, then advance the open poll or the cycle, and finally refresh the
        /// file.
        /// </summary>
        internal void Update(bool enabled, bool hostInRound, bool shipHasLanded, float startGraceSeconds, int itemChancePercent, int shopItemSharePercent, float cycleSeconds, float voteSeconds, int maxPollsPerRound, NoVotesOption noVotesBehavior, bool showTargetPlayer, bool writePollFile, bool forceToggle)
        {
            float now = Time.time;
            // The first call uses a delta of 0, and a clock that goes backwards is clamped to 0.
            // Example: calls at 10.0 s and 10.25 s give deltaSeconds 0.25.
            float deltaSeconds = _hasUpdatedTime ? Math.Max(0f, now - _lastUpdateTime) : 0f;
            _lastUpdateTime = now;
            _hasUpdatedTime = true;
            // Only the transition to landed resets the per-round counters, limit logging and the
            // cycle, and re-arms the grace period.
            if (shipHasLanded && !_previousShipLanded)
            {
                _pollsOpenedThisRound = 0;
                _loggedPollLimitReached = false;
                _firstPollOpenedThisRound = false;
                _cycleInitialized = false;
                _graceRemaining = Math.Max(0f, startGraceSeconds);
                _graceEndLogged = false;
            }
            _previousShipLanded = shipHasLanded;
            // Grace only runs while the host was in the round on both this call and the previous
            // one, so the call on which the host rejoins does not subtract the time spent away.
            float graceDelta = hostInRound && _wasHostInRound ? deltaSeconds : 0f;
            _wasHostInRound = hostInRound;
            if (!hostInRound)
            {
                _previewRemaining = 0f;
                // Leaving the round cancels any open poll without tallying it, and timers other
                // than the preview are left alone.
                if (IsOpen) { _log("Poll cancelled because the host is no longer in a landed round."); ClearOpenPoll(); _debugForced = false; }
                UpdatePollFile(now, writePollFile);
                return;
            }
            if (_graceRemaining > 0f) _graceRemaining = Math.Max(0f, _graceRemaining - graceDelta);
            if (_graceRemaining <= 0f && !_graceEndLogged) { _log("Poll start grace period ended."); _graceEndLogged = true; }
            if (_previewRemaining > 0f) _previewRemaining = Math.Max(0f, _previewRemaining - deltaSeconds);
            if (forceToggle)
            {
                // forceToggle closes an open poll with a normal tally, or forces one open even
                // when polls are disabled and grace or cycle time remains. On failure it schedules
                // a retry in 5 seconds. This path returns early, so result timers do not tick that
                // frame.
                if (IsOpen) ClosePoll(cycleSeconds, noVotesBehavior, showTargetPlayer);
                else
                {
                    _debugForced = true;
                    if (!OpenPoll(voteSeconds, maxPollsPerRound, itemChancePercent, shopItemSharePercent)) { _debugForced = false; _cycleRemaining = 5f; _cycleInitialized = true; }
                }
                UpdatePollFile(now, writePollFile);
                return;
            }
            // The file's result text is cleared when its 10-second window ends, while the HUD
            // result uses its own shorter timer.
            if (_resultRemaining > 0f) { _resultRemaining = Math.Max(0f, _resultRemaining - deltaSeconds); if (_resultRemaining == 0f) _resultText = ""; }
            if (_hudResultRemaining > 0f) _hudResultRemaining = Math.Max(0f, _hudResultRemaining - deltaSeconds);
            if (IsOpen && !enabled && !_debugForced) { _log("Poll cancelled because polls are disabled."); ClearOpenPoll(); }
            if (IsOpen)
            {
                _voteRemaining -= deltaSeconds;
                if (_voteRemaining <= 0f) ClosePoll(cycleSeconds, noVotesBehavior, showTargetPlayer);
            }
            else if (enabled)
            {
                // Re-arming uses 0 for the first poll of the round and max(1, cycleSeconds)
                // afterwards. Example: cycleSeconds 0.2 waits 1 second.
                if (!_cycleInitialized) { _cycleRemaining = _firstPollOpenedThisRound ? Math.Max(1f, cycleSeconds) : 0f; _cycleInitialized = true; }
                if (_cycleRemaining > 0f) _cycleRemaining -= deltaSeconds;
                // Opening needs both grace and cycle to be used up. A failed open (limit, too few
                // options) retries after 5 seconds.
                if (_graceRemaining <= 0f && _cycleRemaining <= 0f) { if (!OpenPoll(voteSeconds, maxPollsPerRound, itemChancePercent, shopItemSharePercent)) _cycleRemaining = 5f; }
            }
            else _cycleInitialized = false;
            UpdatePollFile(now, writePollFile);
        }

        private bool OpenPoll(float voteSeconds, int maxPollsPerRound, int itemChancePercent, int shopItemSharePercent)
        {
            try
            {
                // A limit of 0 or less means unlimited. Example: limit 3 with 3 polls already
                // opened refuses and logs the limit once per round.
                if (maxPollsPerRound > 0 && _pollsOpenedThisRound >= maxPollsPerRound)
                {
                    LogPollLimitReached();
                    return false;
                }

                PollCandidatePool candidatePool = _getCandidatePool();
                // A null pool or null diagnostics falls back to empty lists and a default
                // diagnostics object, so those cases end in the fewer-than-two skip below rather
                // than throwing.
                PollPoolDiagnostics diagnostics = candidatePool != null && candidatePool.Diagnostics != null
                    ? candidatePool.Diagnostics
                    : new PollPoolDiagnostics();
                IList<EnemyType> enemyRows = candidatePool != null ? candidatePool.Enemies : null;
                if (enemyRows == null) enemyRows = new List<EnemyType>();
                // Entries whose names normalize to the same string are collapsed to the first
                // occurrence, so duplicate rows cannot appear as two options.
                List<PollOption> enemyPool = enemyRows
                    .Where(type => type != null)
                    .GroupBy(type => Plugin.Norm(type.enemyName))
                    .Select(group => group.First())
                    .Select(type => new PollOption { Kind = OptionKind.Enemy, Enemy = type }).ToList();
                IList<Item> itemRows = candidatePool != null ? candidatePool.Items : null;
                if (itemRows == null) itemRows = new List<Item>();
                List<PollOption> itemPool = itemRows
                    .Where(item => item != null)
                    .GroupBy(item => Plugin.Norm(item.itemName))
                    .Select(group => group.First())
                    .Select(item => new PollOption { Kind = item.isScrap ? OptionKind.Scrap : OptionKind.Item, Item = item }).ToList();
                // At least two deduplicated candidates are needed across all kinds. The skip
                // message is logged once until an open gets past this check.
                if (enemyPool.Count + itemPool.Count < 2)
                {
                    if (!_loggedInsufficientCandidates)
                    {
                        _log("Poll skipped: fewer than two offerable options are available; retrying shortly.");
                        _loggedInsufficientCandidates = true;
                    }
                    return false;
                }
                _loggedInsufficientCandidates = false;

                var selected = new List<PollOption>(2);
                List<PollOption> shopItems = itemPool.Where(option => !option.Item.isScrap).ToList();
                List<PollOption> scrapItems = itemPool.Where(option => option.Item.isScrap).ToList();
                List<string> slotRolls = new List<string>(2);
                // Slot 1 is picked first and added to selected, so slot 2 cannot repeat it.
                _option1 = SelectOption(1, enemyPool, shopItems, scrapItems, itemChancePercent, shopItemSharePercent, selected, slotRolls);
                if (_option1 == null)
                    return false;
                selected.Add(_option1);
                _option2 = SelectOption(2, enemyPool, shopItems, scrapItems, itemChancePercent, shopItemSharePercent, selected, slotRolls);
                // A failed second pick undoes the first so IsOpen stays false, and reuses the
                // once-only skip logging.
                if (_option2 == null) { _option1 = null; if (!_loggedInsufficientCandidates) { _log("Poll skipped: fewer than two distinct offerable options are available; retrying shortly."); _loggedInsufficientCandidates = true; } return false; }
                StringBuilder log = new StringBuilder();
                log.Append("Poll options: rolls [")
                    .Append(string.Join("; ", slotRolls))
                    .Append("]; pools after dedupe/blocklist enemies=").Append(diagnostics.EnemiesAfterDedupeAndBlocklist)
                    .Append(" shop=").Append(diagnostics.ShopItemsAfterDedupeAndBlocklist)
                    .Append(" scrap=").Append(diagnostics.ScrapItemsAfterDedupeAndBlocklist)
                    .Append("; offerable enemies=").Append(diagnostics.EnemiesOfferableNow)
                    .Append(" shop=").Append(diagnostics.ShopItemsOfferableNow)
                    .Append(" scrap=").Append(diagnostics.ScrapItemsOfferableNow);
                // At most the first three failed item checks are appended, to keep the log line
                // bounded.
                for (int i = 0; i < diagnostics.FailedItemChecks.Count && i < 3; i++)
                    log.Append("; failed item ").Append(i + 1).Append("=\"").Append(diagnostics.FailedItemChecks[i]).Append('"');
                _log(log.ToString());
                // Stale votes and the previous result are wiped before the poll becomes visible,
                // and both result timers are zeroed, so the HUD switches straight to the new poll.
                _votes.Clear();
                _latestVoteUsername = null;
                _latestVoteOption = 0;
                _resultOption1 = null;
                _resultOption2 = null;
                _resultTargetPlayer = null;
                _resultWinnerIndex = -1;
                _resultVotes1 = 0;
                _resultVotes2 = 0;
                _resultKind = PollResultKind.None;
                _resultFailureReason = PollFailureReasonCode.None;
                _pollsOpenedThisRound++;
                _firstPollOpenedThisRound = true;
                // Reaching the limit is logged when the last allowed poll opens, so the refusal on
                // the next attempt logs nothing more.
                if (maxPollsPerRound > 0 && _pollsOpenedThisRound >= maxPollsPerRound)
                    LogPollLimitReached();
                // Voting lasts at least 1 second whatever voteSeconds says.
                _voteRemaining = Math.Max(1f, voteSeconds);
                _resultRemaining = 0f;
                _hudResultRemaining = 0f;
                _resultText = "";
                _playSound();
                return true;
            }
            catch (Exception e)
            {
                _log("Poll option pool building or selection failed: " + e);
                throw;
            }
        }

        private PollOption SelectOption(int slot, List<PollOption> enemies, List<PollOption> shopItems, List<PollOption> scrapItems, int itemChancePercent, int shopItemSharePercent, IList<PollOption> selected, IList<string> slotRolls)
        {
            // Next(100) yields 0..99 and the chance is clamped to 0..100. So 0 never asks for an
            // item, 100 always does, and 30 asks for one when the roll is 0..29.
            int chanceRoll = _random.Next(100);
            bool wantsItem = chanceRoll < Math.Max(0, Math.Min(100, itemChancePercent));
            StringBuilder rollText = new StringBuilder()
                .Append("slot ").Append(slot)
                .Append(" ItemChancePercent roll=").Append(chanceRoll).Append('/').Append(Math.Max(0, Math.Min(100, itemChancePercent)))
                .Append(" requested=").Append(wantsItem ? "item" : "enemy");
            PollOption option;
            // When the requested kind has no distinct candidate left, the other kind is tried, and
            // the switch is logged only if the fallback found something. If both fail, the result
            // is null.
            if (wantsItem)
            {
                option = PickItemCategory(slot, shopItems, scrapItems, shopItemSharePercent, selected, rollText);
                if (option == null)
                {
                    option = PickAvailable(enemies, selected);
                    if (option != null) _log("Poll option fallback: slot " + slot + " item -> enemy; reason: no distinct shop or scrap option remains.");
                }
            }
            else
            {
                option = PickAvailable(enemies, selected);
                if (option == null)
                {
                    option = PickItemCategory(slot, shopItems, scrapItems, shopItemSharePercent, selected, rollText);
                    if (option != null) _log("Poll option fallback: slot " + slot + " enemy -> " + OptionKindName(option.Kind) + "; reason: no distinct enemy option remains.");
                }
            }
            // The roll text is recorded for every slot, including a "none" pick, and is later
            // joined into the "Poll options" log line.
            rollText.Append(" picked=").Append(option != null ? OptionKindName(option.Kind) : "none");
            slotRolls.Add(rollText.ToString());
            return option;
        }

        private PollOption PickItemCategory(int slot, List<PollOption> shopItems, List<PollOption> scrapItems, int shopItemSharePercent, IList<PollOption> selected, StringBuilder rollText)
        {
            int roll = _random.Next(100);
            // Same clamped 0..99 roll as the item chance. A share of 70 tries shop items first for
            // rolls 0..69 and scrap first otherwise, then falls back to the other category.
            bool wantsShop = roll < Math.Max(0, Math.Min(100, shopItemSharePercent));
            List<PollOption> first = wantsShop ? shopItems : scrapItems;
            List<PollOption> second = wantsShop ? scrapItems : shopItems;
            PollOption option = PickAvailable(first, selected);
            rollText.Append("; ShopItemSharePercent roll=").Append(roll).Append('/').Append(Math.Max(0, Math.Min(100, shopItemSharePercent))).Append(" requested=").Append(wantsShop ? "shop" : "scrap");
            if (option != null) return option;
            option = PickAvailable(second, selected);
            if (option != null)
                _log("Poll option fallback: slot " + slot + " " + (wantsShop ? "shop item -> scrap" : "scrap -> shop item") + "; reason: requested category has no distinct option remaining.");
            return option;
        }

        private static string OptionKindName(OptionKind kind)
        {
            switch (kind)
            {
                case OptionKind.Enemy: return "enemy";
                case OptionKind.Item: return "shop item";
                case OptionKind.Scrap: return "scrap";
                default: return "unknown";
            }
        }

        private PollOption PickAvailable(List<PollOption> candidates, IList<PollOption> selected)
        {
            // A candidate is excluded when an already-selected option has the same Kind and a
            // matching normalized Name, so an enemy and an item with the same name can still both
            // appear.
            List<PollOption> available = candidates
                .Where(candidate => !selected.Any(existing => existing.Kind == candidate.Kind && Plugin.Norm(existing.Name) == Plugin.Norm(candidate.Name)))
                .ToList();
            // Picks uniformly among the remaining candidates and returns null when none remain.
            return available.Count == 0 ? null : available[_random.Next(available.Count)];
        }

        private void LogPollLimitReached()
        {
            if (_loggedPollLimitReached)
                return;
            _log("Poll limit reached for this round.");
            _loggedPollLimitReached = true;
        }

        private void ClosePoll(float cycleSeconds, NoVotesOption noVotesBehavior, bool showTargetPlayer)
        {
            if (!IsOpen)
            {
                return;
            }
            // Votes are counted and the option names captured before ClearOpenPoll wipes them.
            int votes1 = _votes.Count(vote => vote.Value == 1);
            int votes2 = _votes.Count(vote => vote.Value == 2);
            _playSound();
            string resultOption1 = _option1.Name;
            string resultOption2 = _option2.Name;
            PollOption winner = null;
            // No votes at all gives a coin flip only when noVotesBehavior is Random, and otherwise
            // no winner. A tie such as 3–3 is always a coin flip, and any other count picks the
            // higher side, so 4–2 gives option 1.
            if (votes1 == 0 && votes2 == 0)
            {
                if (noVotesBehavior == NoVotesOption.Random)
                    winner = _random.Next(2) == 0 ? _option1 : _option2;
            }
            else if (votes1 == votes2)
                winner = _random.Next(2) == 0 ? _option1 : _option2;
            else
                winner = votes1 > votes2 ? _option1 : _option2;
            string resultCounts = Loc.T("poll.vote.summary", DisplayName(_option1), votes1, DisplayName(_option2), votes2);
            if (winner == null)
            {
                _resultText = Loc.T("poll.result.file.skipped");
                _resultKind = PollResultKind.NoVotesSkipped;
                _resultFailureReason = PollFailureReasonCode.None;
                _log("Poll closed with no votes; skipped.");
            }
            else
            {
                _resultText = Loc.T("poll.result.file.winner", DisplayName(winner), resultCounts);
            }
            _resultTargetPlayer = null;
            _resultOption1 = resultOption1;
            _resultOption2 = resultOption2;
            _resultOption1Kind = _option1.Kind;
            _resultOption2Kind = _option2.Kind;
            _resultVotes1 = votes1;
            _resultVotes2 = votes2;
            // The winner is compared by reference with the two options to find index 0 or 1.
            _resultWinnerIndex = winner == null ? -1 : (winner == _option1 ? 0 : 1);
            // The poll is cleared and the timers and cycle are set before spawning, so the next
            // cycle starts regardless of the spawn outcome.
            ClearOpenPoll();
            _resultRemaining = 10f;
            _hudResultRemaining = 8f;
            _cycleRemaining = Math.Max(1f, cycleSeconds);
            _cycleInitialized = true;
            _debugForced = false;
            if (winner == null)
                return;
            PollSpawnResult spawnResult = _trySpawn(winner);
            // A successful spawn gives a null reason. A failure with no reason gets a default
            // message that contains none of the keywords ClassifyFailureReason looks for, and so
            // classifies as General.
            string failureReason = spawnResult != null && spawnResult.Spawned ? null : (spawnResult != null ? spawnResult.FailureReason : null);
            if (spawnResult == null || !spawnResult.Spawned)
            {
                if (string.IsNullOrEmpty(failureReason))
                    failureReason = "spawn failed; see the plugin log for details";
            }
            if (!string.IsNullOrEmpty(failureReason))
                _log("Poll spawn failed: " + failureReason);
            // The target player is shown only after a successful spawn and only when
            // showTargetPlayer is set.
            _resultTargetPlayer = spawnResult != null && spawnResult.Spawned ? spawnResult.TargetPlayerName : null;
            if (!showTargetPlayer)
                _resultTargetPlayer = null;
            _resultKind = spawnResult != null && spawnResult.Spawned ? PollResultKind.Spawned : PollResultKind.SpawnFailed;
            // A reason code supplied by the spawner wins. Otherwise the text reason is classified.
            _resultFailureReason = _resultKind == PollResultKind.SpawnFailed
                ? (spawnResult != null && spawnResult.FailureReasonCode != PollFailureReasonCode.None ? spawnResult.FailureReasonCode : ClassifyFailureReason(failureReason))
                : PollFailureReasonCode.None;
        }

        private static string DisplayName(PollOption option)
        {
            // Anything that is not an enemy is named through the item localization.
            return option.Kind != OptionKind.Enemy ? Loc.ItemName(option.Item.itemName) : Loc.EnemyName(option.Enemy.enemyName);
        }

        private static string GetNetworkName(string name, OptionKind kind)
        {
            // Enemy names are passed on unchanged. Items and scrap get their separate prefixes so
            // receivers can tell the kinds apart.
            if (kind == OptionKind.Item)
                return PollOption.NetworkItemPrefix + name;
            if (kind == OptionKind.Scrap)
                return PollOption.NetworkScrapPrefix + name;
            return name;
        }

        private static PollFailureReasonCode ClassifyFailureReason(string reason)
        {
            // The checks run in order and the first match wins. Text containing both "too many
            // enemies" and "limit reached" gives EnemyCap. Anything unmatched is General.
            if (string.IsNullOrEmpty(reason))
                return PollFailureReasonCode.General;
            if (reason.StartsWith("not in a game", StringComparison.OrdinalIgnoreCase)) return PollFailureReasonCode.NotInGame;
            if (reason.StartsWith("not the host", StringComparison.OrdinalIgnoreCase)) return PollFailureReasonCode.NotHost;
            if (reason.StartsWith("ship hasn't landed", StringComparison.OrdinalIgnoreCase)) return PollFailureReasonCode.ShipNotLanded;
            if (reason.IndexOf("item is blocklisted", StringComparison.OrdinalIgnoreCase) >= 0) return PollFailureReasonCode.ItemBlocked;
            if (reason.IndexOf("blocked", StringComparison.OrdinalIgnoreCase) >= 0) return PollFailureReasonCode.Blocked;
            if (reason.IndexOf("needs a nest", StringComparison.OrdinalIgnoreCase) >= 0) return PollFailureReasonCode.NestMissing;
            if (reason.IndexOf("cooldown", StringComparison.OrdinalIgnoreCase) >= 0) return PollFailureReasonCode.Cooldown;
            if (reason.IndexOf("too many enemies", StringComparison.OrdinalIgnoreCase) >= 0) return PollFailureReasonCode.EnemyCap;
            if (reason.IndexOf("limit reached", StringComparison.OrdinalIgnoreCase) >= 0) return PollFailureReasonCode.EnemyLimit;
            if (reason.IndexOf("needs a player", StringComparison.OrdinalIgnoreCase) >= 0) return PollFailureReasonCode.NoEligiblePlayer;
            if (reason.IndexOf("no walkable spot", StringComparison.OrdinalIgnoreCase) >= 0) return PollFailureReasonCode.NoWalkableSpot;
            if (reason.IndexOf("no eligible item player", StringComparison.OrdinalIgnoreCase) >= 0) return PollFailureReasonCode.ItemNoEligiblePlayer;
            if (reason.IndexOf("item prefab", StringComparison.OrdinalIgnoreCase) >= 0) return PollFailureReasonCode.ItemSpawnFailed;
            return PollFailureReasonCode.General;
        }

        private void ClearOpenPoll()
        {
            _option1 = null;
            _option2 = null;
            // Only the live poll state is cleared here. The latest-vote fields stay for the result
            // display and are reset when the next poll opens.
            _voteRemaining = 0f;
            _votes.Clear();
        }

        private void UpdatePollFile(float now, bool writePollFile)
        {
            // Writes happen at most once per second of game time, and only when enabled.
            if (!writePollFile || now - _lastFileUpdateTime < 1f)
                return;
            _lastFileUpdateTime = now;
            string text = "";
            if (IsOpen)
            {
                // Remaining seconds are rounded up and floored at zero. Example: 4.2 s left shows
                // 5, and -0.3 shows 0.
                text = Loc.T("poll.file.open",
                    Math.Max(0, (int)Math.Ceiling(_voteRemaining)),
                    DisplayName(_option1),
                    _votes.Count(vote => vote.Value == 1),
                    DisplayName(_option2),
                    _votes.Count(vote => vote.Value == 2));
            }
            else if (_resultRemaining > 0f)
                text = _resultText;
            text = Loc.ForDefaultFont(text);
            // Unchanged text is not rewritten unless the file has disappeared, in which case it is
            // written again.
            if (text == _lastFileText && File.Exists(_filePath))
                return;
            try
            {
                File.WriteAllText(_filePath, text);
                _lastFileText = text;
                _loggedFileError = false;
            }
            catch (Exception e)
            {
                if (!_loggedFileError)
                {
                    _log("Could not update poll file: " + e.Message);
                    _loggedFileError = true;
                }
            }
        }
    }
}
