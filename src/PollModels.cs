/*
 * Plain data types describe a two-option poll whose choices are enemies, shop items or scrap, plus
 * what the HUD shows and how a spawn attempt ended. A PollCandidatePool holds the enemy and item
 * lists that options are drawn from, with counts showing how those lists were narrowed. PollOption
 * turns its enemy or item into a display name and a network name. PollHudState carries both option
 * labels, vote tallies, time left and the result fields for the HUD, while PollSpawnResult reports
 * success, a failure code with its text, and a target player name.
 */
using System.Collections.Generic;

namespace TelroNex
{
    internal enum OptionKind { Enemy, Item, Scrap }

    internal enum PollHudPhase { Hidden, Open, Result }

    internal enum PollResultKind { None, Spawned, SpawnFailed, NoVotesSkipped }

    internal enum PollFailureReasonCode { None, Unknown, General, NotInGame, NotHost, ShipNotLanded, Blocked, NestMissing, Cooldown, EnemyCap, EnemyLimit, NoEligiblePlayer, NoWalkableSpot, ItemNoEligiblePlayer, ItemBlocked, ItemSpawnFailed }

    internal enum NoVotesOption { Random, Skip }

    internal enum HudAnchor { TopLeft, TopRight, BottomLeft, BottomRight }

    internal sealed class PollOption
    {
        /// <summary>
        /// Item and scrap names get a prefix that starts with the U+001F unit-separator character,
        /// which keeps them distinct from enemy names, since those are sent without a prefix.
        /// </summary>
        internal const string NetworkItemPrefix = "\u001FDalvatixItem:";
        internal const string NetworkScrapPrefix = "\u001FDalvatixScrap:";

        internal OptionKind Kind;
        internal EnemyType Enemy;
        internal Item Item;

        /// <summary>
        /// Scrap options also read Item, so Item must be set for the Item and Scrap kinds and Enemy
        /// must be set for the Enemy kind.
        /// </summary>
        internal string Name
        {
            get
            {
                return this.Kind == OptionKind.Enemy ? this.Enemy.enemyName : this.Item.itemName;
            }
        }

        internal string NetworkName
        {
            get
            {
                if (this.Kind == OptionKind.Item) return NetworkItemPrefix + this.Name;
                if (this.Kind == OptionKind.Scrap) return NetworkScrapPrefix + this.Name;
                return this.Name;
            }
        }
    }

    internal sealed class PollCandidatePool
    {
        internal IList<EnemyType> Enemies;
        internal IList<Item> Items;
        internal PollPoolDiagnostics Diagnostics;
    }

    internal sealed class PollPoolDiagnostics
    {
        internal int EnemiesAfterDedupeAndBlocklist;
        internal int EnemiesOfferableNow;
        internal int ShopItemsAfterDedupeAndBlocklist;
        internal int ShopItemsOfferableNow;
        internal int ScrapItemsAfterDedupeAndBlocklist;
        internal int ScrapItemsOfferableNow;
        /// <summary>
        /// The 3 is only an initial capacity, so the list can grow past three entries.
        /// </summary>
        internal readonly List<string> FailedItemChecks = new List<string>(3);
    }

    internal sealed class PollHudState
    {
        /// <summary>
        /// Builds a new instance on each read, so changing one returned state never alters another.
        /// </summary>
        internal static PollHudState Hidden
        {
            get { return new PollHudState { Phase = PollHudPhase.Hidden }; }
        }

        internal PollHudPhase Phase;
        internal string Option1;
        internal OptionKind Option1Kind;
        internal string Option2;
        internal OptionKind Option2Kind;
        internal int Votes1;
        internal int Votes2;
        internal float SecondsLeft;
        internal string LatestVoteUsername;
        internal int LatestVoteOptionIndex;
        internal int WinnerIndex;
        internal PollResultKind ResultKind;
        internal string TargetPlayerName;
        internal PollFailureReasonCode FailureReason;
    }

    internal sealed class PollSpawnResult
    {
        internal bool Spawned;
        internal string FailureReason;
        internal PollFailureReasonCode FailureReasonCode;
        internal string TargetPlayerName;
    }
}
