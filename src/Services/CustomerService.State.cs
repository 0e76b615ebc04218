using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using CommercializationOfStardewValley.Models;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewModdingAPI;
using StardewValley;

namespace CommercializationOfStardewValley.Services;

/// <summary>
/// Construction, runtime state and entry points of the customer service. Nothing here is saved:
/// every field is rebuilt from the save or recomputed after a reset.
/// </summary>
public sealed partial class CustomerService
{
    /// <summary>
    /// Base budget of one path search. The same value is the pixel margin around the viewport
    /// inside which a route counts as near the player.
    /// </summary>
    private const int MaxPathSearchIterations = 512;
    /// <summary>Budget after one failed search on the same path key.</summary>
    private const int RecoveryPathSearchIterations = 2048;
    /// <summary>Budget after two or more failed searches on the same path key.</summary>
    private const int ExtendedRecoveryPathSearchIterations = 8192;
    /// <summary>Fixed budget inside a store, whose maps are small.</summary>
    private const int StoreInteriorPathSearchIterations = 2048;
    /// <summary>Update calls without movement before a stalled route is recovered.</summary>
    private const int MaxRouteStallTicks = 180;
    /// <summary>Base delay after a failed route step; it doubles per repeat failure.</summary>
    private const int RouteStepFailureBaseRetryTicks = 60;
    /// <summary>Nodes handed to the controller at once on a map the player can see.</summary>
    private const int VisibleRouteWindowNodeCount = 18;
    /// <summary>Retry delay when a prewarm request's exterior map cannot be resolved yet.</summary>
    private const int SourceRoutePrewarmRetryTicks = 60;
    /// <summary>Probe count between two progress warnings of one source route search.</summary>
    private const int SourceRouteProbeWarningInterval = 25;
    private const int SourceRouteSlowWarningMs = 250;
    /// <summary>
    /// Elapsed interval between progress warnings of a source route search. The same bound caps
    /// traffic scores, whose default stages span 0..1000.
    /// </summary>
    private const int SourceRouteVerySlowWarningMs = 1000;
    /// <summary>Inspection time at a claw machine, longer than the 120 ticks at a shelf.</summary>
    private const int ClawMachineInspectDelayTicks = 240;
    private const int CustomerInspectEmoteId = 8;
    /// <summary>Numbered variants of outdoor bubble and shopping texts.</summary>
    private const int OutdoorCustomerBubbleTextCount = 10;
    private const string AntiqueVisitCompletedFlag = "antique-visit-completed";
    private const string CustomerRedirectRequestMessageType = "CosCustomerRedirectRequestV1";
    private const string InvitationSeenBubbleAsset = "assets/ui/hud/invitation_seen_bubble.png";

    private readonly Random random = new();
    private readonly Stopwatch updateAllStopwatch = new();
    private readonly Stopwatch perCustomerStopwatch = new();
    private readonly List<MirrorCustomerState> customerUpdateBuffer = new();
    private readonly HashSet<string> liveCustomerIds = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, HiddenNpcState> hiddenNpcs = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> vanillaSaveStagedHiddenNpcs = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, CustomerPhaseWatchState> customerPhaseWatches = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DebugCustomerLifecycleState> debugCustomerTestResults = new(StringComparer.OrdinalIgnoreCase);
    private int debugCustomerTestDay = -1;
    private int nextDebugStressSessionId;
    private int totalDebugPathFailureCount;
    private int totalDebugRouteStepFailureCount;

    // Paths and route steps, keyed by "customerId:phase" or by the route-step cache key.
    private readonly Dictionary<string, PreparedCustomerPath> preparedCustomerPaths = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DemandTargetScanState> demandTargetScans = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> nextPathRetryTicks = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> pathFailureCounts = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Point> activePathTargets = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> activePathLocations = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> activePathReasons = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, RouteStepState> routeStepCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, RouteStepState> activeRouteSteps = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, CustomerWarpTransition> lastCustomerWarpTransitions = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, HashSet<string>> rejectedCustomerRouteStepIdentities = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> routeStepFailureRetryTicks = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> routeStepFailureCounts = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> routeStepCandidateFailureRetryTicks = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, IReadOnlyList<RouteExitCandidate>> actionWarpRouteStepCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, IReadOnlyList<RouteExitCandidate>> terminalActionRouteStepCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, IReadOnlyList<FarmInboundLandingCandidate>> farmEntranceCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, PendingRouteCursor> pendingRouteCursors = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, ReturnSourceRoutePlan> returnSourceRoutePlans = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> returnRoutePlanReadyTicks = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> leavingTargetCandidateIndexes = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, OutdoorBubbleState> outdoorBubbleStates = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> routeAdjacentPrewarmTicks = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> nextRouteAdjacentProbeTicks = new(StringComparer.OrdinalIgnoreCase);
    private bool lastRoutePathBuildDeferred;

    // The single prepared route path: one search result waiting to be used by the next step.
    private Stack<Point>? preparedRoutePath;
    private string preparedRoutePathLocationName = "";
    private Point preparedRoutePathStart;
    private Point preparedRoutePathTarget;
    private RouteStepState? preparedRouteStep;

    // Source route prewarm: the cached spawn sources of real NPCs and the active probe.
    private readonly Dictionary<string, SourceRouteCacheEntry> sourceRouteCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, SourceRoutePrewarmFailure> sourceRoutePrewarmFailures = new(StringComparer.OrdinalIgnoreCase);
    private SourceRouteProbeCursor? activeSourceRouteProbeCursor;
    private StoreRouteAnchorCacheEntry? storeRouteAnchorCache;
    private PendingTrafficSpawnRequest? pendingTrafficSpawnRequest;
    private int nextTrafficCandidateSelectionTick = -1;

    // Route work budget of the current frame.
    private string routeWorkPlayerLocationName = "";
    private int routeWorkPlayerLocationEnteredTick = -1;
    private int routeWorkFrameTick = -1;
    private int routeWorkPathBuildsThisTick;
    private int routeWorkVisiblePathBuildsThisTick;
    private int routeWorkSourceChainBuildsThisTick;
    private long routeWorkPathBuildElapsedStopwatchTicks;

    // Register and restaurant queues, reconciled per location when marked dirty or changed.
    private readonly HashSet<string> dirtyRegisterQueueLocations = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, ulong> registerQueueLayoutFingerprints = new(StringComparer.OrdinalIgnoreCase);
    private long observedRegisterIndexVersion = -1L;
    private int nextRegisterQueueBlockedRetryTick = -1;
    private readonly HashSet<string> dirtyRestaurantQueueLocations = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, ulong> restaurantQueueLayoutFingerprints = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> nextRestaurantQueueRetryTicks = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> lastRestaurantQueueReconcileTicks = new(StringComparer.OrdinalIgnoreCase);
    private long observedRestaurantQueueStructureVersion = -1L;

    // Log throttles: the tick before which the same message is not written again.
    private readonly Dictionary<string, int> nextCustomerSlowUpdateLogTicks = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> nextLongOffscreenRouteLogTicks = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> nextFarmEntryUnavailableLogTicks = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> nextReturnRoutePlanLogTicks = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> nextLeavingTargetDiagnosticLogTicks = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> nextVanillaPathFailureLogTicks = new(StringComparer.OrdinalIgnoreCase);
    private int lastCustomerTimeBoundaryDiagnosticKey = -1;

    // Saved customers are normalized again only when the save, its list or the store changed.
    private SaveData? normalizedCustomerSave;
    private List<MirrorCustomerState>? normalizedCustomerList;
    private int normalizedCustomerCount = -1;
    private long normalizedCustomerStructureVersion = -1L;
    private int nextSavedCustomerTopologyValidationTick;
    private readonly Dictionary<string, ulong> savedCustomerDoorTopologyFingerprints = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> savedCustomerTopologyLocationBuffer = new(StringComparer.OrdinalIgnoreCase);
    private int nextCustomerUpdateStartIndex;

    // Traffic: the realtime stage and the last recorded reason a spawn was skipped.
    private CustomerTrafficStageDef cachedTrafficStage = new();
    private int cachedTrafficStageScore;
    private int nextTrafficRealtimeRefreshTick;
    private CustomerTrafficState? spawnSkipReasonOwner;
    private CustomerSpawnSkipReason spawnSkipReasonKind;
    private int spawnSkipReasonValue1;
    private int spawnSkipReasonValue2;
    private int spawnSkipReasonValue3;
    private int spawnSkipReasonFloatBits;
    private int nextSpawnSkipReasonRefreshTick;

    // Shelf traffic HUD text, rebuilt only when its cache key changes.
    private readonly Dictionary<string, string> shelfTrafficHudTextCache = new(StringComparer.OrdinalIgnoreCase);
    private ShelfTrafficHudCacheKey? shelfTrafficHudCacheKey;
    private ulong shelfTrafficOpenLocationsFingerprint;
    private int shelfTrafficOpenLocationsFingerprintTick = -1;

    private Texture2D? invitationSeenBubbleTexture;
    private bool invitationSeenBubbleLoadFailed;

    public CustomerService(ServiceHub services)
    {
        this.services = services;
    }

    /// <summary>Debug spawns still waiting for their source route to be prewarmed.</summary>
    public int PendingDebugSpawnCount => pendingDebugSpawnRequests.Count;

    /// <summary>
    /// The time-of-day step of customer traffic, run on every clock change. It samples the traffic
    /// score for the daily average and, for each open store whose next arrival time has come,
    /// records one due arrival and schedules the next from the configured interval. The arrivals
    /// are spawned by <see cref="TickRealSeconds"/>.
    /// </summary>
    public void Tick(int time)
    {
        StartCustomerTrafficDay();
        IReadOnlyList<OpenStoreState> openStores = GetSpawnableOpenStores();
        if (openStores.Count == 0)
            return;

        UpdateCurrentTrafficScore(time, true);
        SaveData save = services.Save.Current;
        // While spawning is paused (manual debug modes) no arrival is scheduled; the debug
        // commands bring customers in.
        if (save.CustomerAutoSpawnPaused)
            return;

        // Due arrivals are capped by the open stores' capacity, so a long staff break or a full
        // store does not pile up a queue of arrivals.
        int arrivalCap = ResolveOpenStoreCustomerCapacity(openStores);
        foreach (OpenStoreState openStore in openStores.ToList())
        {
            // A store on its staff break keeps its arrival due, so it comes once the break ends.
            // A time of 0 means no arrival was scheduled yet, which counts as due now.
            if (openStore.NextCustomerTime > time || !IsStoreAcceptingCustomers(openStore))
                continue;
            if (save.CustomerTraffic.PendingSpawnCount < arrivalCap)
                save.CustomerTraffic.PendingSpawnCount++;
            ScheduleNextCustomerSpawnFromNow(openStore);
        }
    }

    /// <summary>
    /// The per-tick step of customer traffic. Due arrivals are spawned one at a time, at most one
    /// per spawn gap of the realtime traffic stage and while the active customers stay under the
    /// stage's cap. A spawn deferred for its source route is kept and resumed once the route is
    /// cached; each step records why no customer was spawned.
    /// </summary>
    public void TickRealSeconds(float seconds)
    {
        if (!services.WorldSimulationClock.IsAdvancing)
            return;

        SaveData save = services.Save.Current;
        CustomerTrafficState traffic = save.CustomerTraffic;
        IReadOnlyList<OpenStoreState> openStores = GetSpawnableOpenStores();
        if (openStores.Count == 0)
        {
            traffic.SpawnGapTimerSeconds = 0f;
            traffic.PendingSpawnCount = 0;
            pendingTrafficSpawnRequest = null;
            SetSpawnSkipReason(traffic, CustomerSpawnSkipReason.StoreClosed);
            return;
        }

        traffic.SpawnPaused = save.CustomerAutoSpawnPaused;
        if (save.CustomerAutoSpawnPaused)
        {
            pendingTrafficSpawnRequest = null;
            SetSpawnSkipReason(traffic, CustomerSpawnSkipReason.AutoSpawnPaused);
            return;
        }

        int currentTick = services.WorldSimulationClock.Tick;
        if (pendingTrafficSpawnRequest is PendingTrafficSpawnRequest pending)
        {
            SetSpawnSkipReason(traffic, CustomerSpawnSkipReason.SourcePrewarm);
            if (currentTick < nextTrafficCandidateSelectionTick)
                return;
            nextTrafficCandidateSelectionTick = currentTick + SourceRouteDeferredRetryTicks;
            ResumePendingTrafficSpawn(pending);
            return;
        }

        List<OpenStoreState> acceptingStores = openStores.Where(IsStoreAcceptingCustomers).ToList();
        if (acceptingStores.Count == 0)
        {
            SetSpawnSkipReason(traffic, CustomerSpawnSkipReason.StaffBreak);
            return;
        }

        CustomerTrafficStageDef stage = GetRealtimeTrafficStage(Game1.timeOfDay);
        CustomerSpawnTuning tuning = services.Effects.ApplyBeforeCustomerSpawn(ResolveCustomerBehavior(), new CustomerSpawnTuning
        {
            MaxActiveCustomers = stage.MaxActiveCustomers,
            SpawnIntervalMultiplier = 1f
        });
        if (tuning.MaxActiveCustomers <= 0)
        {
            SetSpawnSkipReason(traffic, CustomerSpawnSkipReason.EffectSuppressed);
            return;
        }

        traffic.SpawnIntervalSeconds = Math.Max(0f, stage.SpawnGapSeconds * Math.Max(0.01f, tuning.SpawnIntervalMultiplier));
        traffic.MaximumActiveCustomers = Math.Min(tuning.MaxActiveCustomers, ResolveOpenStoreCustomerCapacity(acceptingStores));
        // The gap timer stops at the interval, so spawns are spaced by at least one gap while an
        // arrival that comes after a quiet spell spawns at once.
        traffic.SpawnGapTimerSeconds = Math.Min(traffic.SpawnIntervalSeconds, traffic.SpawnGapTimerSeconds + Math.Max(0f, seconds));
        if (traffic.PendingSpawnCount <= 0)
        {
            // Every arrival scheduled so far has been generated.
            SetSpawnSkipReason(traffic, CustomerSpawnSkipReason.DailyPlan, traffic.GeneratedCustomerCount, traffic.GeneratedCustomerCount + traffic.PendingSpawnCount);
            return;
        }

        int activeCount = save.MirrorCustomers.Count;
        if (activeCount >= traffic.MaximumActiveCustomers)
        {
            SetSpawnSkipReason(traffic, CustomerSpawnSkipReason.Capacity, activeCount, traffic.MaximumActiveCustomers);
            return;
        }

        if (traffic.SpawnGapTimerSeconds < traffic.SpawnIntervalSeconds)
        {
            SetSpawnSkipReason(traffic, CustomerSpawnSkipReason.Waiting, floatValue: traffic.SpawnIntervalSeconds);
            return;
        }

        // Picking candidates walks every character, so it runs at most once per interval.
        if (currentTick < nextTrafficCandidateSelectionTick)
            return;
        nextTrafficCandidateSelectionTick = currentTick + SourceRouteDeferredRetryTicks;
        if (PickOpenStoreForSpawn(acceptingStores) is not OpenStoreState store)
            return;

        long ownerPlayerId = GetProgressOwnerPlayerId(store);
        IReadOnlyList<NPC> candidates = PickRealNpcCandidates(ownerPlayerId);
        if (candidates.Count == 0)
        {
            SetSpawnSkipReason(traffic, CustomerSpawnSkipReason.NoEligibleNpc);
            return;
        }

        TrySpawnTrafficCustomer(
            candidates[0],
            candidates.Skip(1).Select(npc => npc.Name).ToArray(),
            store.LocationName,
            ownerPlayerId,
            currentTick);

        // Spawns the NPC as a traffic customer. A spawn deferred for its source route is kept with
        // the remaining candidates, so it resumes once the route is cached.
        void TrySpawnTrafficCustomer(NPC realNpc, IReadOnlyList<string> remainingNpcNames, string storeLocationName, long requestOwnerPlayerId, int enqueuedTick)
        {
            if (SpawnSingleCustomerFromRealNpc(realNpc, "traffic", true, storeLocationName, null, true, true))
            {
                pendingTrafficSpawnRequest = null;
                traffic.PendingSpawnCount = Math.Max(0, traffic.PendingSpawnCount - 1);
                traffic.SpawnGapTimerSeconds = 0f;
                SetSpawnSkipReason(traffic, CustomerSpawnSkipReason.None);
                return;
            }

            if (lastSpawnDeferredForSourcePrewarm)
            {
                pendingTrafficSpawnRequest = new PendingTrafficSpawnRequest(realNpc.Name, remainingNpcNames, storeLocationName, requestOwnerPlayerId, enqueuedTick);
                SetSpawnSkipReason(traffic, CustomerSpawnSkipReason.SourcePrewarm);
                return;
            }

            // The arrival stays due and is tried again with a freshly picked candidate.
            pendingTrafficSpawnRequest = null;
            SetSpawnSkipReason(traffic, CustomerSpawnSkipReason.SpawnFailed);
        }

        // Resumes a deferred spawn once its source route is cached. When the NPC or its route
        // cannot be used any more, the next remaining candidate is tried instead.
        void ResumePendingTrafficSpawn(PendingTrafficSpawnRequest request)
        {
            if (!services.Store.IsStoreOpenInLocation(request.StoreLocationName))
            {
                pendingTrafficSpawnRequest = null;
                return;
            }

            string failure = "";
            NPC? realNpc = Game1.getCharacterFromName(request.NpcName, true);
            StoreRouteAnchor anchor = default;
            if (services.WorldSimulationClock.Tick - request.EnqueuedTick >= 3600)
                failure = "source-prewarm-timeout";
            else if (realNpc?.currentLocation is null)
                failure = "source-npc-unavailable";
            else if (!IsEligibleRealNpcCustomer(realNpc, out string reason, request.OwnerPlayerId))
                failure = "npc-no-longer-eligible:" + reason;
            else if (!TryGetStoreRouteAnchor(request.StoreLocationName, out anchor))
                failure = "store-route-anchor-unavailable";
            else if (TryConsumeSourceRoutePrewarmFailure(realNpc, anchor, out SourceRoutePrewarmFailure prewarmFailure))
                failure = "source-route-unreachable:" + prewarmFailure.Reason;

            if (failure.Length == 0 && realNpc is not null)
            {
                if (!TryGetCachedSourceRoute(realNpc, anchor, out _))
                {
                    EnqueueSourceRoutePrewarm(realNpc, anchor, "spawn-deferred");
                    return;
                }

                TrySpawnTrafficCustomer(realNpc, request.RemainingNpcNames, request.StoreLocationName, request.OwnerPlayerId, request.EnqueuedTick);
                return;
            }

            services.Monitor.Log($"COS customer traffic spawn candidate dropped: npc={request.NpcName}, store={request.StoreLocationName}, reason={failure}, remaining={request.RemainingNpcNames.Count}", LogLevel.Trace);
            pendingTrafficSpawnRequest = null;
            for (int index = 0; index < request.RemainingNpcNames.Count; index++)
            {
                NPC? next = Game1.getCharacterFromName(request.RemainingNpcNames[index], true);
                if (next?.currentLocation is null || !IsEligibleRealNpcCustomer(next, out _, request.OwnerPlayerId))
                    continue;
                TrySpawnTrafficCustomer(next, request.RemainingNpcNames.Skip(index + 1).ToArray(), request.StoreLocationName, request.OwnerPlayerId, services.WorldSimulationClock.Tick);
                return;
            }

            SetSpawnSkipReason(traffic, CustomerSpawnSkipReason.NoEligibleNpc);
        }
    }

    /// <summary>
    /// A checkout run for the cos_test_order command: a sample hand of catalog items of any
    /// category, not taken from any shelf or customer.
    /// </summary>
    public CheckoutRun CreateTestRun()
    {
        return CreateScenarioRun("");
    }

    /// <summary>
    /// A checkout run for the cos_scenario command. The scenario names an item category, singular
    /// or plural ("vegetables"), and the hand holds up to 8 catalog items of it, by id. A blank or
    /// unknown scenario gives the test order: the first 5 items of any category.
    /// </summary>
    public CheckoutRun CreateScenarioRun(string scenarioId)
    {
        string name = (scenarioId ?? "").Trim();
        bool anyCategory = name.Length == 0;
        CosItemCategory category = default;
        if (!anyCategory
            && !Enum.TryParse(name, true, out category)
            && !(name.EndsWith("s", StringComparison.OrdinalIgnoreCase) && Enum.TryParse(name[..^1], true, out category)))
        {
            services.Monitor.Log($"COS checkout scenario unknown: scenario={scenarioId}; using the test order.", LogLevel.Warn);
            anyCategory = true;
        }

        var run = new CheckoutRun
        {
            CustomerName = I18n.Get("customer.mirror_name"),
            StoreLocationName = Game1.currentLocation?.NameOrUniqueName ?? ""
        };
        IEnumerable<CosItemDef> items = services.Data.Items.Values
            .Where(item => !string.IsNullOrWhiteSpace(item.Id) && (anyCategory || item.Category == category))
            .OrderBy(item => item.Id, StringComparer.OrdinalIgnoreCase)
            .Take(anyCategory ? 5 : 8);
        foreach (CosItemDef item in items)
        {
            // Each line is worth the item's market price, or its base cost when no market price is
            // set, with no bonus and a neutral multiplier.
            int value = Math.Max(1, item.MarketPrice > 0 ? item.MarketPrice : item.BaseCost);
            run.Hand.Add(new CheckoutLineItem
            {
                ItemId = item.Id,
                BaseValue = value,
                BonusValue = 0,
                Multiplier = 1f,
                Total = value
            });
        }

        return run;
    }

    /// <summary>
    /// Whether a stocked batch satisfies a need. A required storage state must match first. Named
    /// items are accepted by id; otherwise the batch's effective categories must include an
    /// accepted category, or the target category when none is listed. A General target with no
    /// list accepts any stocked item.
    /// </summary>
    private bool BatchMatchesNeed(ShelfStockBatchState batch, CosItemDef item, CustomerNeedState need)
    {
        if (batch.Quantity <= 0)
            return false;
        if (!string.IsNullOrWhiteSpace(need.RequiredStorageState)
            && !batch.StoredTemperature.Equals(need.RequiredStorageState, StringComparison.OrdinalIgnoreCase))
            return false;
        if (need.AcceptAnyStockedItem)
            return true;

        bool namesItems = !string.IsNullOrWhiteSpace(need.TargetItemId) || need.AcceptedItemIds.Length > 0;
        if (namesItems && (MatchesItemId(need.TargetItemId) || need.AcceptedItemIds.Any(MatchesItemId)))
            return true;

        IReadOnlyList<CosItemCategory> categories = services.Store.GetEffectiveProductCategories(batch, item);
        if (need.AcceptedCategories.Length > 0)
            return need.AcceptedCategories.Any(categories.Contains);
        if (namesItems)
            return false;
        return need.TargetCategory == CosItemCategory.General || categories.Contains(need.TargetCategory);

        bool MatchesItemId(string itemId)
            => !string.IsNullOrWhiteSpace(itemId)
               && (itemId.Equals(item.Id, StringComparison.OrdinalIgnoreCase)
                   || itemId.Equals(batch.ItemId, StringComparison.OrdinalIgnoreCase)
                   || itemId.Equals(item.QualifiedItemId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The cheap form of CanContinueRouteTowardExterior: the tile checks are the same, but no final
    /// path is searched or stored. On the store's exterior map the door must have an approach
    /// tile; elsewhere a route step must lead on toward that map. A false result may come from a
    /// deferred probe slice, which the caller checks.
    /// </summary>
    private bool CanContinueRouteTowardExteriorCheap(GameLocation location, Point start, StoreRouteAnchor routeAnchor, NPC npc)
    {
        if (start == Point.Zero || !IsSafePlacementTile(location, start, npc) || !CanStartMovingFromTile(location, start, npc))
            return false;
        if (location == routeAnchor.ExteriorLocation)
            return ResolveStoreExteriorApproachTile(location, routeAnchor.StoreExteriorDoor, npc) != Point.Zero;

        PositionSourceRouteProbe(npc, location, start);
        return ResolveRouteStep(location, routeAnchor.ExteriorLocation, npc, MaxPathSearchIterations) is not null;
    }

    /// <summary>
    /// Copies the order context of the customer's active line onto a cart item, so reviews and
    /// contracts see which archetype, shop type, combination, line, form and category it was bought
    /// for. A customer with no active line leaves the fields empty.
    /// </summary>
    private void StampReviewOrderContext(MirrorCustomerState state, CustomerCartItem cartItem)
    {
        CustomerOrderLineState? line = services.ShopProfiles.GetActiveLine(state.Order);
        if (line is null)
            return;

        // The line's own archetype wins over the order's, as when the order is projected to a need.
        string archetypeId = string.IsNullOrWhiteSpace(line.ArchetypeId) ? state.Order.ArchetypeId : line.ArchetypeId;
        cartItem.ReviewArchetypeId = archetypeId ?? "";
        cartItem.ReviewShopTypeId = line.ShopTypeId ?? "";
        cartItem.ReviewCombinationId = services.Data.CustomerArchetypes.TryGetValue(archetypeId ?? "", out CustomerArchetypeDef? archetype)
            ? archetype.RequiredCombinationId ?? ""
            : "";
        cartItem.ReviewOrderLineId = line.Id ?? "";
        cartItem.ReviewProductForm = line.ProductForm ?? "";
        if (line.AcceptAnyStockedItem || line.AcceptedCategories.Length == 0)
        {
            cartItem.ReviewCategoryId = "";
            return;
        }

        // The category is the line's accepted category the item counts as, or the line's first
        // category when the item cannot be resolved.
        IReadOnlyList<CosItemCategory> itemCategories = services.Store.TryResolveStockItemDef(cartItem.ItemId, out CosItemDef? item) && item is not null
            ? services.Store.GetEffectiveProductCategories(item.Category, cartItem.ValueTagData)
            : Array.Empty<CosItemCategory>();
        cartItem.ReviewCategoryId = line.AcceptedCategories.FirstOrDefault(itemCategories.Contains, line.AcceptedCategories[0]).ToString();
    }
}
