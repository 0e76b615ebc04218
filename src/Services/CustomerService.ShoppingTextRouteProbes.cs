/*
 * Builds the localized chat, rejection and status text that shopping customers show, and defines
 * the state holders used for phase watching, debug lifecycle tracking and source-route probing.
 * Each text method gets a display name or category name, picks an I18n key (sometimes at random
 * from a fixed set of variants) and formats it with an anonymous object of values. For route
 * probing, CustomerSourceRouteDiagnostics counts candidate tiles and path probes per stage, and
 * SourceRouteProbeCursor keeps results across time slices. The cursor caches successful and failed
 * paths per key, allows only one path build per slice and raises a key's search iteration limit in
 * steps. Callers are expected to call BeginSlice on the cursor before each slice, because the
 * deferral flags and per-slice counters are reset only there.
 */
using System.Text.Json;
using System.Collections.Concurrent;
using System.Diagnostics;
using CommercializationOfStardewValley.Models;
using Microsoft.Xna.Framework;
using StardewValley;
using StardewValley.Characters;
using StardewValley.Objects;
using StardewValley.Tools;

namespace CommercializationOfStardewValley.Services;

public sealed partial class CustomerService
{
    /// <summary>
    /// Iteration limits for one path key, used in order. A key with no recorded stage uses index 0
    /// (512). Each successful TryAdvancePathSearchStage call moves the key one step, so after three
    /// calls it reaches 30000, the last step, and cannot be raised further.
    /// </summary>
    private static readonly int[] SourceRoutePathSearchIterationStages =
    [
        512,
        2048,
        8192,
        30000
    ];

    /// <summary>
    /// Queues one chat line for an exhibit fee. The single or plural template is chosen from the
    /// item count after that count has been clamped.
    /// </summary>
    private void QueueExhibitPaymentChat(
        MirrorCustomerState state,
        ShelfState shelf,
        string itemName,
        int itemCount,
        int fee)
    {
        // Clamps bad input before choosing a template: an itemCount of 0 becomes 1 and uses the
        // single-item text, and a fee of -5 is shown as 0.
        itemCount = Math.Max(1, itemCount);
        fee = Math.Max(0, fee);
        if (string.IsNullOrWhiteSpace(itemName))
        {
            itemName = I18n.Get("customer.item.unknown");
        }

        // Only counts of 2 or more use the template that includes the count.
        string text = itemCount > 1
            ? I18n.Get("customer.exhibit.payment.multiple", new
            {
                customerName = state.DisplayName,
                item = itemName,
                count = itemCount,
                fee
            })
            : I18n.Get("customer.exhibit.payment", new
            {
                customerName = state.DisplayName,
                item = itemName,
                fee
            });
        // The chat id joins the customer id, the shelf instance and the current simulation tick,
        // so payments for the same shelf on different ticks get different ids.
        services.CustomerMessages.QueueChat(
            $"{state.Id}:exhibit-payment:{shelf.InstanceId}:{services.WorldSimulationClock.Tick}",
            text,
            Color.DarkGoldenrod,
            state.Id);
    }

    /// <summary>
    /// Uses the text key stored on the customer's need and passes the localized target category as
    /// the item value.
    /// </summary>
    private string GetNeedText(MirrorCustomerState state)
    {
        return GetShoppingText(
            state.Need.TextKey,
            new { item = GetCategoryName(state.Need.TargetCategory) });
    }

    /// <summary>
    /// Premium and VeryPremium price bands draw from six "expensive" variants. Every other band
    /// draws from five default variants.
    /// </summary>
    private string GetRejectReasonText(CustomerPurchaseCandidate candidate)
    {
        string item = services.Store.GetItemDisplayName(candidate.Item);
        if (candidate.Batch.Price.Band is PriceBand.Premium or PriceBand.VeryPremium)
        {
            string[] keys =
            [
                "customer.reject.expensive",
                "customer.reject.expensive.01",
                "customer.reject.expensive.02",
                "customer.reject.expensive.03",
                "customer.reject.expensive.04",
                "customer.reject.expensive.05"
            ];
            // random.Next(n) returns a value from 0 to n-1, so Next(6) always gives a valid index
            // into the six keys.
            return I18n.Get(keys[this.random.Next(keys.Length)], new { item });
        }

        string[] defaultKeys =
        [
            "customer.reject.default",
            "customer.reject.default.01",
            "customer.reject.default.02",
            "customer.reject.default.03",
            "customer.reject.default.04"
        ];
        return I18n.Get(defaultKeys[this.random.Next(defaultKeys.Length)], new { item });
    }

    /// <summary>
    /// Picks one of twelve variants pointing the customer to another market, formatted with the
    /// item's display name.
    /// </summary>
    private string GetExternalMarketFeedbackText(CustomerPurchaseCandidate candidate)
    {
        string item = services.Store.GetItemDisplayName(candidate.Item);
        string[] keys =
        [
            "customer.market.go_joja",
            "customer.market.go_joja.01",
            "customer.market.go_joja.02",
            "customer.market.go_joja.03",
            "customer.market.go_joja.04",
            "customer.market.go_joja.05",
            "customer.market.go_joja.06",
            "customer.market.go_joja.07",
            "customer.market.go_joja.08",
            "customer.market.go_joja.09",
            "customer.market.go_joja.10",
            "customer.market.go_joja.11"
        ];
        return I18n.Get(keys[this.random.Next(keys.Length)], new { item });
    }

    /// <summary>
    /// Picks one of eight give-up variants, formatted with the item's display name.
    /// </summary>
    private string GetMarketGiveUpText(CustomerPurchaseCandidate candidate)
    {
        string item = services.Store.GetItemDisplayName(candidate.Item);
        string[] keys =
        [
            "customer.market.give_up",
            "customer.market.give_up.01",
            "customer.market.give_up.02",
            "customer.market.give_up.03",
            "customer.market.give_up.04",
            "customer.market.give_up.05",
            "customer.market.give_up.06",
            "customer.market.give_up.07"
        ];
        return I18n.Get(keys[this.random.Next(keys.Length)], new { item });
    }

    /// <summary>
    /// Only the exact reason string "stock-unavailable" selects the stock-changed text. Any other
    /// reason, including an empty one, gives the generic transaction-failed text.
    /// </summary>
    private string GetPurchaseTransactionFailureText(
        CustomerPurchaseCandidate candidate,
        string reason)
    {
        string item = services.Store.GetItemDisplayName(candidate.Item);
        return reason == "stock-unavailable"
            ? GetShoppingText("customer.reject.stock_changed", new { item })
            : GetShoppingText("customer.reject.transaction_failed", new { item });
    }

    /// <summary>
    /// Apart from returning text, this sets LastDecisionReason on the customer when the purchase
    /// limit was reached. The other branch leaves that field as it was. Both messages include the
    /// number of completed purchases.
    /// </summary>
    private string GetShoppingStopText(MirrorCustomerState state, bool purchaseLimitReached)
    {
        if (purchaseLimitReached)
        {
            state.LastDecisionReason = "customer-purchase-limit";
            return GetShoppingText(
                "customer.stop.visit_limit",
                new { completed = state.Memory.CompletedPurchaseCount });
        }

        return GetShoppingText(
            "customer.stop.no_more_matches",
            new { completed = state.Memory.CompletedPurchaseCount });
    }

    /// <summary>
    /// Short form of the need text, with the localized target category passed as the category
    /// value.
    /// </summary>
    private string GetNeedShortText(MirrorCustomerState state)
    {
        return GetShoppingText(
            "customer.need.short",
            new { category = GetCategoryName(state.Need.TargetCategory) });
    }

    /// <summary>
    /// Builds the key from the enum name in lower case (invariant culture) after the
    /// "purchase_app.category." prefix.
    /// </summary>
    private string GetCategoryName(CosItemCategory category)
    {
        return I18n.Get("purchase_app.category." + category.ToString().ToLowerInvariant());
    }

    /// <summary>
    /// Here the only condition is whether the store is paused for a staff break.
    /// </summary>
    private bool IsStoreAcceptingCustomers(OpenStoreState store)
    {
        return !IsStorePausedForStaffBreak(store);
    }

    /// <summary>
    /// Under shared progression every store maps to owner id 0. Otherwise the owner is the branch
    /// owner of the store's location.
    /// </summary>
    private long GetProgressOwnerPlayerId(OpenStoreState store)
    {
        return services.ProgressScopes.UsesSharedProgression
            ? 0L
            : services.ProgressScopes.GetBranchOwnerPlayerId(store.LocationName, null);
    }

    /// <summary>
    /// Turns one group of stores keyed by owner id into that id, its location names without
    /// case-insensitive duplicates, and the owner's progression. For example, stores in "Farm" and
    /// "farm" give one location name.
    /// </summary>
    private (long OwnerPlayerId, IReadOnlyList<string> LocationNames, ProgressionState Progression)
        CreateProgressionGroup(IGrouping<long, OpenStoreState> group)
    {
        return (
            group.Key,
            group
                .Select(store => store.LocationName)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray(),
            services.ProgressScopes.GetForPlayerId(group.Key));
    }

    /// <summary>
    /// A customer counts as shopping only if it is not a restaurant customer and is not in any of
    /// the three exit phases named below.
    /// </summary>
    private bool IsActiveShoppingCustomer(MirrorCustomerState customer)
    {
        return !services.Restaurant.IsRestaurantCustomer(customer)
            && customer.Phase is not (MirrorCustomerPhase.Leaving
                or MirrorCustomerPhase.ReturningToRealNpc
                or MirrorCustomerPhase.WalkingOutFarm);
    }

    private sealed class CustomerRedirectRequest
    {
        public string CustomerId { get; set; } = "";
    }

    /// <summary>
    /// Phase and location are fixed when the object is created. The other members are mutable
    /// snapshots of tick, tile, cart rows, purchases, queue index and target shelf.
    /// </summary>
    private sealed class CustomerPhaseWatchState
    {
        public CustomerPhaseWatchState(
            MirrorCustomerPhase phase,
            string locationName,
            int startedTick)
        {
            this.Phase = phase;
            this.LocationName = locationName;
            this.StartedTick = startedTick;
        }

        public MirrorCustomerPhase Phase { get; }

        public string LocationName { get; }

        public int StartedTick { get; set; }

        public int NextLogTick { get; set; }

        public Point LastTile { get; set; }

        public int LastCartRows { get; set; }

        public int LastCompletedPurchaseCount { get; set; }

        public int LastQueueIndex { get; set; }

        public string LastTargetShelfId { get; set; } = "";
    }

    /// <summary>
    /// Tracks one debug customer through spawning, shopping, checkout, leaving and restoring the
    /// real NPC. Status starts as "pending", and the failure fields are empty until a stage sets
    /// them.
    /// </summary>
    private sealed class DebugCustomerLifecycleState
    {
        public string NpcName { get; set; } = "";

        public string DisplayName { get; set; } = "";

        public string CustomerId { get; set; } = "";

        public string Mode { get; set; } = "";

        public string Status { get; set; } = "pending";

        public string FailureStage { get; set; } = "";

        public string FailureDetail { get; set; } = "";

        public bool Spawned { get; set; }

        public bool EnteredStore { get; set; }

        public bool BrowsedShelf { get; set; }

        public bool PurchasedItem { get; set; }

        public bool ServiceVisitCompleted { get; set; }

        public bool CheckoutCompleted { get; set; }

        public bool CheckoutIdentityValid { get; set; }

        public int CheckoutTotal { get; set; }

        public string CheckoutIdentityDetail { get; set; } = "";

        public bool LeftStore { get; set; }

        public bool RequiresFarmExit { get; set; }

        public bool ExitedFarm { get; set; }

        public bool ReturnRouteProven { get; set; }

        public string ReturnDetail { get; set; } = "";

        public bool RealNpcRestored { get; set; }

        public int SpawnTick { get; set; }

        public int CompletedTick { get; set; }

        public int StressSessionId { get; set; }
    }

    /// <summary>
    /// Id, requested count, eligible count and start tick are fixed at construction. The spawn
    /// counters and completion flags change as the session runs.
    /// </summary>
    private sealed class DebugStressLifecycleSession
    {
        public DebugStressLifecycleSession(
            int id,
            int requested,
            int eligible,
            int startedTick)
        {
            this.Id = id;
            this.Requested = requested;
            this.Eligible = eligible;
            this.StartedTick = startedTick;
        }

        public int Id { get; }

        public int Requested { get; }

        public int Eligible { get; }

        public int StartedTick { get; }

        public int Spawned { get; set; }

        public int PendingPrewarmCount { get; set; }

        public int SpawnFailed { get; set; }

        public bool SpawnLoopCompleted { get; set; }

        public bool SummaryLogged { get; set; }

        /// <summary>
        /// Customer ids are compared case-insensitively, so ids that differ only in case count as
        /// one pending customer.
        /// </summary>
        public HashSet<string> PendingCustomerIds { get; } = new(
            StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Two flags kept as a pair: whether the NPC was invisible and whether it had a hidden shadow.
    /// </summary>
    private readonly record struct HiddenNpcState(bool WasInvisible, bool HadHiddenShadow);

    /// <summary>
    /// The stopwatch starts when the object is created, so ElapsedMilliseconds measures from
    /// construction until Stop is called. Counters are kept both in total and per stage name, with
    /// stage names compared case-insensitively.
    /// </summary>
    private sealed class CustomerSourceRouteDiagnostics
    {
        private readonly string realNpcName;
        private readonly string sourceLocationName;
        private readonly Point sourceTile;
        private readonly Point storeExteriorDoor;
        private readonly Stopwatch stopwatch = Stopwatch.StartNew();
        private readonly Dictionary<string, int> candidateCounts = new(
            StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, int> pathProbeCounts = new(
            StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, int> pathSuccessCounts = new(
            StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The first progress warnings fire at these thresholds. ShouldLogProgress then moves each
        /// threshold forward.
        /// </summary>
        private int nextProbeProgressWarning = SourceRouteProbeWarningInterval;
        private long nextElapsedProgressWarning = SourceRouteVerySlowWarningMs;
        private string currentStage = "";
        private string lastCandidate = "";
        private string lastPathProbe = "";
        private string lastFailureReason = "";

        public CustomerSourceRouteDiagnostics(NPC realNpc, Point storeExteriorDoor)
        {
            this.realNpcName = realNpc.Name;
            // Records the text "null" when the NPC has no current location, so the summary still
            // has a value.
            this.sourceLocationName = realNpc.currentLocation?.NameOrUniqueName
                ?? "null";
            this.sourceTile = realNpc.TilePoint;
            this.storeExteriorDoor = storeExteriorDoor;
        }

        public long ElapsedMilliseconds => this.stopwatch.ElapsedMilliseconds;

        public int CandidateCount { get; private set; }

        public int PathProbeCount { get; private set; }

        public int PathSuccessCount { get; private set; }

        public void Stop()
        {
            this.stopwatch.Stop();
        }

        public void SetStage(string stage)
        {
            if (!string.IsNullOrWhiteSpace(stage))
            {
                this.currentStage = stage;
            }
        }

        /// <summary>
        /// A blank stage falls back to the current stage, or to "unknown" if none is set yet.
        /// Recording also makes that stage the current one.
        /// </summary>
        public void RecordCandidate(string stage, Point tile)
        {
            string normalizedStage = NormalizeStage(stage, this.currentStage);
            this.currentStage = normalizedStage;
            this.CandidateCount++;
            this.candidateCounts[normalizedStage] =
                this.candidateCounts.GetValueOrDefault(normalizedStage) + 1;
            this.lastCandidate = $"{normalizedStage}@{tile}";
        }

        /// <summary>
        /// Counts the probe against its stage, and also counts it as a success when it succeeded. A
        /// failure reason is kept only if the probe failed and the reason is not blank, and a later
        /// success does not clear it.
        /// </summary>
        public void RecordPathProbe(
            string stage,
            GameLocation location,
            Point start,
            Point target,
            bool success,
            int pathLength,
            string failureReason = "")
        {
            string normalizedStage = NormalizeStage(stage, this.currentStage);
            this.currentStage = normalizedStage;
            this.PathProbeCount++;
            this.pathProbeCounts[normalizedStage] =
                this.pathProbeCounts.GetValueOrDefault(normalizedStage) + 1;
            if (success)
            {
                this.PathSuccessCount++;
                this.pathSuccessCounts[normalizedStage] =
                    this.pathSuccessCounts.GetValueOrDefault(normalizedStage) + 1;
            }
            else if (!string.IsNullOrWhiteSpace(failureReason))
            {
                this.lastFailureReason = failureReason;
            }

            this.lastPathProbe =
                $"{normalizedStage} {location.NameOrUniqueName}:{start}->{target} " +
                $"success={success} length={pathLength}";
        }

        /// <summary>
        /// Each threshold that has been reached moves forward by one interval, with a minimum of 1.
        /// For example, with the next threshold at 100, an interval of 100 and 250 probes, this
        /// returns true and moves the threshold to 200. The next call then returns true again and
        /// moves it to 300.
        /// </summary>
        public bool ShouldLogProgress(int probeInterval, int elapsedIntervalMs)
        {
            bool changed = false;
            if (this.PathProbeCount >= this.nextProbeProgressWarning)
            {
                changed = true;
                this.nextProbeProgressWarning += Math.Max(1, probeInterval);
            }

            if (this.ElapsedMilliseconds >= this.nextElapsedProgressWarning)
            {
                changed = true;
                this.nextElapsedProgressWarning +=
                    Math.Max(1, elapsedIntervalMs);
            }

            return changed;
        }

        /// <summary>
        /// Lists every stage seen in either candidates or path probes, sorted case-insensitively,
        /// with its three counts. A success is recorded only together with a probe, so no stage
        /// exists only in the success counts. If no stage was recorded, "none" is used.
        /// </summary>
        public string GetSummary()
        {
            string stages = string.Join(
                "; ",
                candidateCounts.Keys
                    .Concat(pathProbeCounts.Keys)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(stage => stage, StringComparer.OrdinalIgnoreCase)
                    .Select(stage =>
                        $"{stage}:candidates={candidateCounts.GetValueOrDefault(stage)}," +
                        $"paths={pathProbeCounts.GetValueOrDefault(stage)}," +
                        $"ok={pathSuccessCounts.GetValueOrDefault(stage)}"));
            if (string.IsNullOrWhiteSpace(stages))
            {
                stages = "none";
            }

            return
                $"elapsedMs={this.ElapsedMilliseconds}, realNpc={this.realNpcName}, " +
                $"source={this.sourceLocationName}@{this.sourceTile}, " +
                $"storeDoor={this.storeExteriorDoor}, stage={this.currentStage}, " +
                $"candidates={this.CandidateCount}, " +
                $"pathProbes={this.PathProbeCount}, pathOk={this.PathSuccessCount}, " +
                $"lastCandidate={this.lastCandidate}, lastPath={this.lastPathProbe}, " +
                $"lastFailure={this.lastFailureReason}, stages=[{stages}]";
        }

        /// <summary>
        /// The stage if it is not blank, otherwise the fallback, otherwise "unknown".
        /// </summary>
        private static string NormalizeStage(string stage, string fallback)
        {
            if (!string.IsNullOrWhiteSpace(stage))
            {
                return stage;
            }

            return string.IsNullOrWhiteSpace(fallback) ? "unknown" : fallback;
        }
    }

    /// <summary>
    /// Keeps probing progress for one route signature across slices. Keys that succeeded keep their
    /// path, keys that failed permanently are remembered, and keys still searching keep their
    /// iteration stage.
    /// </summary>
    private sealed class SourceRouteProbeCursor
    {
        private int pathBuildsStartedThisSlice;
        private long longestPathBuildElapsedMillisecondsThisSlice;
        private readonly Dictionary<string, Stack<Point>> successfulPaths = new(
            StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> failedPathProbeKeys = new(
            StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, int> pathSearchStageIndexes = new(
            StringComparer.OrdinalIgnoreCase);

        public SourceRouteProbeCursor(
            string signature,
            CustomerSourceRouteDiagnostics diagnostics)
        {
            this.Signature = signature;
            this.Diagnostics = diagnostics;
        }

        public string Signature { get; }

        public CustomerSourceRouteDiagnostics Diagnostics { get; }

        public int NextPathProbeIndex { get; private set; }

        public bool SliceDeferred { get; private set; }

        public bool SawTransientBlock { get; private set; }

        public string LastFailureReason { get; private set; } = "";

        /// <summary>
        /// Allows only one path build per slice. BeginSlice sets the count back to zero.
        /// </summary>
        public bool CanStartPathBuild =>
            this.pathBuildsStartedThisSlice < 1;

        /// <summary>
        /// A key with no stored stage reads index 0 and gets 512. The clamp keeps the index inside
        /// the table.
        /// </summary>
        public int GetPathSearchLimit(string key)
        {
            int stageIndex = Math.Clamp(
                this.pathSearchStageIndexes.GetValueOrDefault(key),
                0,
                SourceRoutePathSearchIterationStages.Length - 1);
            return SourceRoutePathSearchIterationStages[stageIndex];
        }

        /// <summary>
        /// Resets only the per-slice state. The probe index and the cached successes, failures and
        /// stages stay between slices.
        /// </summary>
        public void BeginSlice()
        {
            this.SliceDeferred = false;
            this.SawTransientBlock = false;
            this.pathBuildsStartedThisSlice = 0;
            this.longestPathBuildElapsedMillisecondsThisSlice = 0L;
        }

        public void RecordPathBuildStarted()
        {
            this.pathBuildsStartedThisSlice++;
        }

        public void RecordPathBuildElapsed(long elapsedMilliseconds)
        {
            this.longestPathBuildElapsedMillisecondsThisSlice = Math.Max(
                this.longestPathBuildElapsedMillisecondsThisSlice,
                elapsedMilliseconds);
        }

        /// <summary>
        /// Returns true when a result is cached, either a success with a copy of its path or a
        /// permanent failure with a null path. It returns false when the key must still be probed.
        /// The copy means that popping the returned stack leaves the cached path unchanged.
        /// </summary>
        public bool TryGetCachedPath(
            string key,
            out Stack<Point>? path,
            out bool cachedFailure)
        {
            if (this.successfulPaths.TryGetValue(key, out Stack<Point>? cachedPath))
            {
                path = ClonePath(cachedPath);
                cachedFailure = false;
                return true;
            }

            path = null;
            cachedFailure = this.failedPathProbeKeys.Contains(key);
            return cachedFailure;
        }

        /// <summary>
        /// Stores a copy so later changes to the caller's stack do not reach the cache. It then
        /// clears the key's search stage and moves to the next probe.
        /// </summary>
        public void RecordPathSuccess(string key, Stack<Point> path)
        {
            this.successfulPaths[key] = ClonePath(path);
            this.pathSearchStageIndexes.Remove(key);
            this.NextPathProbeIndex++;
        }

        /// <summary>
        /// Both outcomes clear the key's stage and advance the probe index. A transient failure is
        /// not cached, so the same key can be probed again after the block clears. Any other
        /// failure goes into the failed set, and TryGetCachedPath then reports it.
        /// </summary>
        public void RecordPathFailure(string key, string reason, bool transient)
        {
            this.LastFailureReason = reason;
            this.pathSearchStageIndexes.Remove(key);
            this.NextPathProbeIndex++;
            if (transient)
            {
                this.SawTransientBlock = true;
                return;
            }

            this.failedPathProbeKeys.Add(key);
        }

        /// <summary>
        /// Returns false and changes nothing when the key is already at the last stage (30000).
        /// Otherwise it moves the key up one stage and defers the slice. For example, a key at
        /// index 1 moves to index 2, and the message reads exhausted=2048 next=8192.
        /// </summary>
        public bool TryAdvancePathSearchStage(
            string key,
            string stage,
            GameLocation location,
            Point start,
            Point target,
            string reason)
        {
            int currentStageIndex = Math.Clamp(
                this.pathSearchStageIndexes.GetValueOrDefault(key),
                0,
                SourceRoutePathSearchIterationStages.Length - 1);
            if (currentStageIndex >= SourceRoutePathSearchIterationStages.Length - 1)
            {
                return false;
            }

            int nextStageIndex = currentStageIndex + 1;
            this.pathSearchStageIndexes[key] = nextStageIndex;
            this.SliceDeferred = true;
            this.LastFailureReason =
                $"search-tier-deferred stage={stage} loc={location.NameOrUniqueName} " +
                $"from={start} target={target} exhausted=" +
                $"{SourceRoutePathSearchIterationStages[currentStageIndex]} next=" +
                $"{SourceRoutePathSearchIterationStages[nextStageIndex]} reason={reason}";
            return true;
        }

        /// <summary>
        /// Defers the slice for lack of budget without changing any key's search stage.
        /// </summary>
        public void MarkDeferred(
            string stage,
            GameLocation location,
            Point start,
            Point target)
        {
            this.SliceDeferred = true;
            this.LastFailureReason =
                $"budget-deferred stage={stage} loc={location.NameOrUniqueName} " +
                $"from={start} target={target}";
        }

        /// <summary>
        /// The "/1" shows the single path build allowed per slice.
        /// </summary>
        public string GetSummary()
        {
            return
                $"cursor={this.NextPathProbeIndex}, cachedOk={this.successfulPaths.Count}, " +
                $"cachedFailed={this.failedPathProbeKeys.Count}, " +
                $"stagedPaths={this.pathSearchStageIndexes.Count}, " +
                $"slicePathBuilds={this.pathBuildsStartedThisSlice}/" +
                $"1, " +
                $"slowestPathMs={this.longestPathBuildElapsedMillisecondsThisSlice}, " +
                $"deferred={this.SliceDeferred}, transient={this.SawTransientBlock}, " +
                $"lastFailure={this.LastFailureReason}, diagnostics={this.Diagnostics.GetSummary()}";
        }

        /// <summary>
        /// If the slowest path build in this slice took under 12 ms, the shorter constant retry
        /// delay is used. Otherwise the retry waits 120 ticks.
        /// </summary>
        public int GetRecommendedRetryTicks()
        {
            return this.longestPathBuildElapsedMillisecondsThisSlice < 12L
                ? SourceRouteDeferredRetryTicks
                : 120;
        }

        /// <summary>
        /// Enumerating a Stack goes from top to bottom. Reversing it and pushing each point in
        /// order rebuilds the same order: for a stack A (top), B, C, Reverse gives C, B, A, and
        /// pushing these leaves A on top again.
        /// </summary>
        private static Stack<Point> ClonePath(Stack<Point> path)
        {
            return new Stack<Point>(path.Reverse());
        }
    }

    private readonly partial record struct PreparedCustomerPath(
        string LocationName,
        Point Start,
        Point Target,
        MirrorCustomerPhase Phase,
        ulong TopologyFingerprint,
        Stack<Point> Path);
}
