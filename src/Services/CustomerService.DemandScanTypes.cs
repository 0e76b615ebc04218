/*
 * Holds the private helper types that CustomerService uses to choose a shelf, item and walking
 * path for a customer, and to track speech bubbles outdoors. A DemandTargetScanState captures the
 * inputs of one demand search and keeps the search's progress: a shelf list with an index into it,
 * a per-shelf DemandShelfStandScanState with its own stand-tile index, and the
 * DemandRouteCandidate results gathered so far. Each candidate joins a ShelfRouteCandidate (where
 * to stand and how the route scores) with a CustomerPurchaseCandidate (which batch and item to
 * buy). Matches decides whether a stored scan still describes the customer's current situation.
 * ShelfTrafficHudCacheKey bundles the values that identify one cached HUD result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommercializationOfStardewValley.Models;
using HarmonyLib;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewModdingAPI;
using StardewValley;
using ItemModel = CommercializationOfStardewValley.Models.CosItemDef;
using Object = StardewValley.Object;

namespace CommercializationOfStardewValley.Services
{
    public sealed partial class CustomerService
    {
        private readonly partial record struct PreparedCustomerPath
        {
        }

        /// <summary>
        /// Per-customer bubble timing: the tick of the next bubble, the phrase indexes already
        /// shown, and a flag for the return pool.
        /// </summary>
        private sealed class OutdoorBubbleState
        {
            /// <summary>
            /// Each instance starts with its own empty set, so phrases shown to one customer never
            /// mark phrases for another.
            /// </summary>
            public OutdoorBubbleState(int nextBubbleTick)
            {
                this.NextBubbleTick = nextBubbleTick;
                this.UsedPhraseIndexes = new HashSet<int>();
            }

            public int NextBubbleTick { get; set; }
            public HashSet<int> UsedPhraseIndexes { get; }
            /// <summary>
            /// Not set by the constructor, so it is false until assigned.
            /// </summary>
            public bool IsReturnPool { get; set; }
        }

        /// <summary>
        /// One way of reaching a shelf: the tile to stand on, the tile to interact with, the
        /// direction to face, and the values used to rank it (priority, alignment distance, path
        /// length, score). As a record struct its equality compares all eight members.
        /// </summary>
        private readonly record struct ShelfRouteCandidate
        {
            public ShelfRouteCandidate(
                ShelfState Shelf,
                Point StandTile,
                Point InteractTile,
                int FacingDirection,
                int Priority,
                int AlignmentDistance,
                int PathLength,
                float Score)
            {
                this.Shelf = Shelf;
                this.StandTile = StandTile;
                this.InteractTile = InteractTile;
                this.FacingDirection = FacingDirection;
                this.Priority = Priority;
                this.AlignmentDistance = AlignmentDistance;
                this.PathLength = PathLength;
                this.Score = Score;
            }

            public ShelfState Shelf { get; init; }
            public Point StandTile { get; init; }
            public Point InteractTile { get; init; }
            public int FacingDirection { get; init; }
            public int Priority { get; init; }
            public int AlignmentDistance { get; init; }
            public int PathLength { get; init; }
            public float Score { get; init; }

            /// <summary>
            /// Gives positional deconstruction in constructor order, for example var (shelf, stand,
            /// interact, facing, priority, alignment, length, score) = candidate; reordering the
            /// parameters would silently swap same-typed values such as the two Points or the ints.
            /// </summary>
            public void Deconstruct(
                out ShelfState Shelf,
                out Point StandTile,
                out Point InteractTile,
                out int FacingDirection,
                out int Priority,
                out int AlignmentDistance,
                out int PathLength,
                out float Score)
            {
                Shelf = this.Shelf;
                StandTile = this.StandTile;
                InteractTile = this.InteractTile;
                FacingDirection = this.FacingDirection;
                Priority = this.Priority;
                AlignmentDistance = this.AlignmentDistance;
                PathLength = this.PathLength;
                Score = this.Score;
            }
        }

        /// <summary>
        /// One purchasable option: the shelf, the stock batch on it, the item definition, its
        /// freshness text, the path length and whether the NPC likes the item.
        /// </summary>
        private readonly record struct CustomerPurchaseCandidate
        {
            public CustomerPurchaseCandidate(
                ShelfState Shelf,
                ShelfStockBatchState Batch,
                ItemModel Item,
                string Freshness,
                int PathLength,
                bool IsNpcLiked)
            {
                this.Shelf = Shelf;
                this.Batch = Batch;
                this.Item = Item;
                this.Freshness = Freshness;
                this.PathLength = PathLength;
                this.IsNpcLiked = IsNpcLiked;
            }

            public ShelfState Shelf { get; init; }
            public ShelfStockBatchState Batch { get; init; }
            public ItemModel Item { get; init; }
            public string Freshness { get; init; }
            public int PathLength { get; init; }
            public bool IsNpcLiked { get; init; }

            public void Deconstruct(
                out ShelfState Shelf,
                out ShelfStockBatchState Batch,
                out ItemModel Item,
                out string Freshness,
                out int PathLength,
                out bool IsNpcLiked)
            {
                Shelf = this.Shelf;
                Batch = this.Batch;
                Item = this.Item;
                Freshness = this.Freshness;
                PathLength = this.PathLength;
                IsNpcLiked = this.IsNpcLiked;
            }
        }

        /// <summary>
        /// Joins a route to a purchase together with the path already computed for it.
        /// Stack&lt;Point&gt; is a reference type, so copies of this struct share one stack;
        /// popping it through one copy empties it for all of them.
        /// </summary>
        private readonly record struct DemandRouteCandidate
        {
            public DemandRouteCandidate(
                ShelfRouteCandidate Route,
                CustomerPurchaseCandidate Purchase,
                Stack<Point> PreparedPath)
            {
                this.Route = Route;
                this.Purchase = Purchase;
                this.PreparedPath = PreparedPath;
            }

            public ShelfRouteCandidate Route { get; init; }
            public CustomerPurchaseCandidate Purchase { get; init; }
            public Stack<Point> PreparedPath { get; init; }

            public void Deconstruct(
                out ShelfRouteCandidate Route,
                out CustomerPurchaseCandidate Purchase,
                out Stack<Point> PreparedPath)
            {
                Route = this.Route;
                Purchase = this.Purchase;
                PreparedPath = this.PreparedPath;
            }
        }

        /// <summary>
        /// State of one demand-target search. The init-only members are a snapshot of the customer
        /// when the search began, and Matches compares them against live state; the settable
        /// members (Shelves, ShelfIndex, CurrentShelf, Stage, statuses, AreaId) record how far the
        /// search has progressed.
        /// </summary>
        private sealed class DemandTargetScanState
        {
            public string LocationName { get; init; } = "";
            public Point Start { get; init; }
            public CustomerNeedState Need { get; init; } = new CustomerNeedState();
            public long StoreIndexVersion { get; init; }
            public ulong TopologyFingerprint { get; init; }
            public CustomerIntent Intent { get; init; }
            public int ActiveOrderLineIndex { get; init; }
            /// <summary>
            /// Settable, unlike the other snapshot members, so the area can be assigned after the
            /// state is created.
            /// </summary>
            public string AreaId { get; set; } = "";
            public int PurchaseCount { get; init; }
            public int MaxPurchaseCount { get; init; }
            public int VisitedShelfCount { get; init; }
            public int VisitedItemCount { get; init; }
            public bool IsEntertainment { get; init; }
            public bool IsAntiqueVisit { get; init; }
            public bool HasAnyArea { get; init; }
            public bool SelectedDemandArea { get; init; }
            /// <summary>
            /// Has no initializer, so it stays null unless set when the state is created.
            /// </summary>
            public HashSet<string> AreaShelfIds { get; init; }
            public List<ShelfState> Shelves { get; set; } = new List<ShelfState>();
            public int ShelfIndex { get; set; }
            public DemandShelfStandScanState CurrentShelf { get; set; }
            /// <summary>
            /// Get-only but mutable: results are added to this list rather than replacing it.
            /// </summary>
            public List<DemandRouteCandidate> Candidates { get; } = new List<DemandRouteCandidate>();
            public DemandTargetScanStage Stage { get; set; }
            public DemandTargetSelectionStatus AggregateStatus { get; set; }
            public DemandTargetSelectionStatus Status { get; set; }
            /// <summary>
            /// Case-insensitive, so shelf ids differing only in case count as one visited shelf;
            /// SetEquals in Matches uses this set's comparer.
            /// </summary>
            public HashSet<string> VisitedShelfIds { get; init; } =
                new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            public HashSet<string> VisitedItemKeys { get; init; } =
                new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Caches a per-batch bool so the same batch is not evaluated twice in one scan.
            /// </summary>
            public Dictionary<ShelfStockBatchState, bool> GiftTasteByBatch { get; } =
                new Dictionary<ShelfStockBatchState, bool>();
            /// <summary>
            /// Case-insensitive like the visited sets.
            /// </summary>
            public HashSet<string> RejectedCandidateKeys { get; } =
                new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            public StardewValley.NPC RealNpc { get; init; }

            /// <summary>
            /// True only when every captured input equals the live value; a null current location
            /// returns false before any other check. The cheap count comparisons come before
            /// SetEquals so sets of different size fail early. Example: a scan started at tile
            /// (5,7) no longer matches once the NPC stands on (5,8). A missing order is compared as
            /// line index -1.
            /// </summary>
            public bool Matches(
                MirrorCustomerState state,
                StardewValley.NPC npc,
                long storeVersion,
                ulong topologyFingerprint)
            {
                return npc.currentLocation is not null
                    && this.LocationName.Equals(npc.currentLocation.NameOrUniqueName, StringComparison.OrdinalIgnoreCase)
                    && this.Start == npc.TilePoint
                    && this.StoreIndexVersion == storeVersion
                    && this.TopologyFingerprint == topologyFingerprint
                    && this.IntentMatches(state.CurrentIntent)
                    && this.NeedMatches(state.Need)
                    && this.ActiveOrderLineIndex == (state.Order?.ActiveLineIndex ?? -1)
                    && this.PurchaseCount == state.CurrentDemandPurchaseCount
                    && this.MaxPurchaseCount == state.MaxPurchaseCount
                    && this.VisitedShelfCount == state.RouteMemory.VisitedShelfIds.Count
                    && this.VisitedItemCount == state.RouteMemory.VisitedShelfItemKeys.Count
                    && this.VisitedShelfIds.SetEquals(state.RouteMemory.VisitedShelfIds)
                    && this.VisitedItemKeys.SetEquals(state.RouteMemory.VisitedShelfItemKeys);
            }

            /// <summary>
            /// Two null intents match and one null against a non-null does not; otherwise every
            /// listed field must be equal, with strings compared ordinally, so case differences
            /// count as changes here, unlike the visited sets.
            /// </summary>
            private bool IntentMatches(CustomerIntent current)
            {
                return this.Intent is null
                    ? current is null
                    : current is not null
                    && this.Intent.Id.Equals(current.Id, StringComparison.Ordinal)
                    && this.Intent.Type == current.Type
                    && this.Intent.TargetCategoryId.Equals(current.TargetCategoryId, StringComparison.Ordinal)
                    && this.Intent.TargetTagId.Equals(current.TargetTagId, StringComparison.Ordinal)
                    && this.Intent.TargetItemId.Equals(current.TargetItemId, StringComparison.Ordinal)
                    && this.Intent.TargetShelfId.Equals(current.TargetShelfId, StringComparison.Ordinal)
                    && this.Intent.DemandProfileId.Equals(current.DemandProfileId, StringComparison.Ordinal)
                    && this.Intent.DemandGroupId.Equals(current.DemandGroupId, StringComparison.Ordinal)
                    && this.Intent.Priority == current.Priority
                    && this.Intent.IsForced == current.IsForced
                    && this.Intent.SourceId.Equals(current.SourceId, StringComparison.Ordinal)
                    && this.Intent.ParentIntentId.Equals(current.ParentIntentId, StringComparison.Ordinal)
                    && this.Intent.ChainDepth == current.ChainDepth
                    && this.Intent.TriggerCount == current.TriggerCount
                    && this.Intent.AttemptCount == current.AttemptCount
                    && this.Intent.MaxAttempts == current.MaxAttempts
                    && this.Intent.FailurePolicy == current.FailurePolicy;
            }

            /// <summary>
            /// The accepted lists are compared with SequenceEqual, so order matters: categories [A,
            /// B] do not match [B, A], unlike the visited sets, which use SetEquals and ignore
            /// order.
            /// </summary>
            private bool NeedMatches(CustomerNeedState current)
            {
                return this.Need.TargetCategory == current.TargetCategory
                    && this.Need.TargetItemId.Equals(current.TargetItemId, StringComparison.Ordinal)
                    && this.Need.TextKey.Equals(current.TextKey, StringComparison.Ordinal)
                    && this.Need.DemandProfileId.Equals(current.DemandProfileId, StringComparison.Ordinal)
                    && this.Need.DemandGroupId.Equals(current.DemandGroupId, StringComparison.Ordinal)
                    && this.Need.RequiredStorageState.Equals(current.RequiredStorageState, StringComparison.Ordinal)
                    && this.Need.AcceptAnyStockedItem == current.AcceptAnyStockedItem
                    && this.Need.MaxPurchaseCount == current.MaxPurchaseCount
                    && this.Need.AcceptedCategories.SequenceEqual(current.AcceptedCategories)
                    && this.Need.AcceptedItemIds.SequenceEqual(current.AcceptedItemIds, StringComparer.Ordinal);
            }
        }

        /// <summary>
        /// Progress through one shelf: the stock on it that fits the need, the stand tiles to try,
        /// StandIndex as the position in that list, the best route found so far with its path, and
        /// whether the shelf is temporarily blocked.
        /// </summary>
        private sealed class DemandShelfStandScanState
        {
            public DemandShelfStandScanState(
                ShelfState shelf,
                List<(ShelfStockBatchState Batch, ItemModel Item)> matchingStock,
                List<Point> standTiles)
            {
                this.Shelf = shelf;
                this.MatchingStock = matchingStock;
                this.StandTiles = standTiles;
            }

            public ShelfState Shelf { get; }
            public List<(ShelfStockBatchState Batch, ItemModel Item)> MatchingStock { get; }
            public List<Point> StandTiles { get; }
            public int StandIndex { get; set; }
            /// <summary>
            /// Nullable, so it stays null until a route for this shelf has been recorded.
            /// </summary>
            public ShelfRouteCandidate? Best { get; set; }
            /// <summary>
            /// Kept beside Best so the path that produced the best route is kept with it.
            /// </summary>
            public Stack<Point> BestPath { get; set; }
            public bool TemporarilyBlocked { get; set; }
        }

        private readonly partial record struct ShelfTrafficHudCacheKey
        {
            /// <summary>
            /// Cache key for the shelf traffic HUD; record struct equality makes two keys equal
            /// only when store version, open-locations fingerprint, stats visibility, rules
            /// fingerprint and language code all agree, so a change in any one of them yields a
            /// different key.
            /// </summary>
            public ShelfTrafficHudCacheKey(
                long StoreIndexVersion,
                ulong OpenLocationsFingerprint,
                bool StatsVisible,
                ulong RulesFingerprint,
                int LanguageCode)
            {
                this.StoreIndexVersion = StoreIndexVersion;
                this.OpenLocationsFingerprint = OpenLocationsFingerprint;
                this.StatsVisible = StatsVisible;
                this.RulesFingerprint = RulesFingerprint;
                this.LanguageCode = LanguageCode;
            }

            public long StoreIndexVersion { get; init; }
            public ulong OpenLocationsFingerprint { get; init; }
            public bool StatsVisible { get; init; }
            public ulong RulesFingerprint { get; init; }
        }
    }
}
