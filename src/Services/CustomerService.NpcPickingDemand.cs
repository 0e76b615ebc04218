/*
 * Chooses which villagers may become store customers, where a new customer appears on the farm,
 * and how a customer's current demand is reset when an intent or shop order line takes over.
 * Candidates come from the game's character lists, one per name, and pass a chain of eligibility
 * checks before being shuffled. Debug lookups reuse the same checks, and their per-day state is
 * cleared when the in-game day changes. Demand changes go through ApplyRefreshedDemand or
 * ApplyOrderProjection; both clear shelf targets, the current path and route reservations, so the
 * customer replans from nothing.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using CommercializationOfStardewValley;
using CommercializationOfStardewValley.Models;
using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewValley;
using StardewValley.Characters;
using StardewValley.Locations;
using StardewValley.Tools;

namespace CommercializationOfStardewValley.Services;

public sealed partial class CustomerService
{
    /// <summary>
    /// Lazily yields spawn tiles: the target itself if it is route-ready, then ring after ring out
    /// to maxRadius. Because it is an iterator, a caller that stops at the first tile never pays
    /// for the outer rings.
    /// </summary>
    private IEnumerable<Point> GetNearbySpawnCandidates(GameLocation location, Point target, NPC npc, int maxRadius)
    {
        if (IsRouteReadySpawnTile(location, target, npc))
            yield return target;

        for (int radius = 1; radius <= maxRadius; radius++)
        {
            // The square around the target is scanned, but only tiles whose Distance equals the
            // current radius are kept, so a tile belongs to at most one ring.
            List<Point> candidates = new();
            for (int x = target.X - radius; x <= target.X + radius; x++)
            {
                for (int y = target.Y - radius; y <= target.Y + radius; y++)
                {
                    Point candidate = new(x, y);
                    if (Distance(candidate, target) != radius || !IsRouteReadySpawnTile(location, candidate, npc))
                        continue;

                    candidates.Add(candidate);
                }
            }

            // Every tile kept in a ring has the same Distance, so the ordering works out as top
            // row first, then left to right.
            foreach (Point candidate in candidates.OrderBy(candidate => Distance(candidate, target)).ThenBy(candidate => candidate.Y).ThenBy(candidate => candidate.X))
                yield return candidate;
        }
    }

    /// <summary>
    /// A tile must pass all three checks: safe placement, not blocked by a character who is not a
    /// customer, and the NPC can start moving from it.
    /// </summary>
    private bool IsRouteReadySpawnTile(GameLocation location, Point tile, NPC npc)
    {
        return IsSafePlacementTile(location, tile, npc)
               && !IsCustomerTileBlockedByNonCustomerCharacter(location, tile, npc)
               && CanStartMovingFromTile(location, tile, npc);
    }

    /// <summary>
    /// Tries the tile one below the farm entry first, so entry (64,14) gives (64,15). The checks
    /// use Game1.player, not an NPC. Point.Zero from the first fallback counts as not found, and
    /// only then does the strict search around the entry tile itself run, with radius 5.
    /// </summary>
    private Point GetCustomerSpawnTile(MirrorCustomerState state)
    {
        Farm farm = Game1.getFarm();
        Point outside = new(state.FarmEntryTile.X, state.FarmEntryTile.Y + 1);
        if (IsSafePlacementTile(farm, outside, Game1.player) && !IsCustomerTileBlockedByNonCustomerCharacter(farm, outside, Game1.player))
            return outside;

        Point nearby = FindNearbyWalkableUnoccupied(farm, outside, Game1.player);
        return nearby != Point.Zero ? nearby : FindNearbyWalkableStrict(farm, state.FarmEntryTile, Game1.player, 5);
    }

    private NPC? PickRealNpc(string? storeLocationName = null)
    {
        // With no store name the owner id stays null, so eligibility later reads the viewer's
        // progression instead of the branch owner's.
        long? branchOwnerPlayerId = string.IsNullOrWhiteSpace(storeLocationName)
            ? null
            : services.ProgressScopes.GetBranchOwnerPlayerId(storeLocationName);
        // The candidate list is already shuffled, so this is a random eligible NPC, or null when
        // none qualify.
        return PickRealNpcCandidates(branchOwnerPlayerId).FirstOrDefault();
    }

    public IReadOnlyList<NPC> GetEligibleTakeoutNpcCandidates()
    {
        // Owner falls back from the local player to the master player, then to 0.
        long ownerPlayerId = Game1.player?.UniqueMultiplayerID ?? Game1.MasterPlayer?.UniqueMultiplayerID ?? 0;
        return PickRealNpcCandidates(ownerPlayerId);
    }

    public bool TryGetEligibleTakeoutNpc(string selector, out NPC? npc, out string failureReason)
    {
        return TryFindDebugCustomerNpc(selector, out npc, out failureReason);
    }

    /// <summary>
    /// Runs its reset only on the first call of a new in-game day; later calls on the same day
    /// return at once.
    /// </summary>
    private void EnsureDebugCustomerTestDay()
    {
        int today = Game1.Date.TotalDays;
        if (debugCustomerTestDay == today)
            return;

        debugCustomerTestDay = today;
        debugCustomerTestResults.Clear();
        debugStressSessions.Clear();
        pendingDebugSpawnRequests.Clear();
        activeDebugStressSessionId = 0;
    }

    /// <summary>
    /// Applies only the static checks, which do not depend on save data, keeps one NPC per
    /// case-insensitive name and sorts by name for a stable debug listing.
    /// </summary>
    private List<NPC> GetPotentialDebugCustomerNpcs()
    {
        return Utility.getAllVillagers()
            .Where(npc => IsPotentialRealNpcCustomer(npc, out _))
            .GroupBy(npc => npc.Name, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .OrderBy(npc => npc.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private IReadOnlyList<NPC> GetDebugEligibleCustomerCandidates()
    {
        // Skips NPCs with a pending debug spawn request, then applies full eligibility with no
        // owner id, which means the viewer's progression.
        return GetPotentialDebugCustomerNpcs()
            .Where(npc => !pendingDebugSpawnRequests.ContainsKey(npc.Name)
                          && IsEligibleRealNpcCustomer(npc, out _))
            .ToList();
    }

    /// <summary>
    /// Uses getAllCharacters rather than the villager list, drops runtime NPCs whose names start
    /// with COS_, and keeps the first NPC per name. Each stage has its own stopwatch and is passed
    /// to LogCustomerSpawnStageIfSlow with its counts.
    /// </summary>
    private IReadOnlyList<NPC> PickRealNpcCandidates(long? ownerPlayerId = null)
    {
        Stopwatch pickRealNpcSw = Stopwatch.StartNew();
        List<NPC> allNpcs = Utility.getAllCharacters()
            .Where(npc => !npc.Name.StartsWith("COS_", StringComparison.OrdinalIgnoreCase))
            .GroupBy(npc => npc.Name, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToList();
        LogCustomerSpawnStageIfSlow(
            "pick-real-npc:getAllCharacters",
            pickRealNpcSw,
            $"all={allNpcs.Count}");

        Stopwatch eligibilitySw = Stopwatch.StartNew();
        List<NPC> eligible = new();
        foreach (NPC npc in allNpcs)
        {
            if (pendingDebugSpawnRequests.ContainsKey(npc.Name))
                continue;
            if (!IsEligibleRealNpcCustomer(npc, out _, ownerPlayerId))
                continue;

            eligible.Add(npc);
        }
        LogCustomerSpawnStageIfSlow(
            "pick-real-npc:eligibility-filter",
            eligibilitySw,
            $"all={allNpcs.Count}, eligible={eligible.Count}");

        Stopwatch shuffleSw = Stopwatch.StartNew();
        // OrderBy computes each key once, so every NPC gets one random number and the list becomes
        // a random permutation.
        List<NPC> result = eligible.OrderBy(_ => random.Next()).ToList();
        LogCustomerSpawnStageIfSlow("pick-real-npc:shuffle", shuffleSw, $"eligible={eligible.Count}");
        return result;
    }

    private bool TryFindDebugCustomerNpc(string npcSelector, out NPC? npc, out string failureReason)
    {
        npc = null;
        // The trimmed selector is checked for blankness, so input made only of spaces fails as
        // empty-selector.
        string selector = npcSelector.Trim();
        if (string.IsNullOrWhiteSpace(selector))
        {
            failureReason = "empty-selector";
            return false;
        }

        List<NPC> allNpcs = Utility.getAllCharacters()
            .Where(candidate => !candidate.Name.StartsWith("COS_", StringComparison.OrdinalIgnoreCase))
            .GroupBy(candidate => candidate.Name, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToList();

        // Name and display name are both compared without regard to case. A substring search runs
        // only when nothing matches exactly, so for example "abi" can still find Abigail.
        List<NPC> exactMatches = allNpcs
            .Where(candidate => candidate.Name.Equals(selector, StringComparison.OrdinalIgnoreCase)
                                || candidate.displayName.Equals(selector, StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (exactMatches.Count == 0)
        {
            exactMatches = allNpcs
                .Where(candidate => candidate.Name.Contains(selector, StringComparison.OrdinalIgnoreCase)
                                    || candidate.displayName.Contains(selector, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        if (exactMatches.Count == 0)
        {
            failureReason = "npc-not-found";
            return false;
        }

        // More than one match is refused rather than guessed, and up to 8 of them are listed as
        // Name/displayName in the reason.
        if (exactMatches.Count > 1)
        {
            failureReason = "ambiguous matches="
                            + string.Join(",", exactMatches.Take(8).Select(candidate => candidate.Name + "/" + candidate.displayName));
            return false;
        }

        NPC picked = exactMatches[0];
        // The eligibility reason is returned as the failure reason. No owner id is passed, so the
        // viewer's invitations decide.
        if (!IsEligibleRealNpcCustomer(picked, out failureReason))
            return false;

        npc = picked;
        failureReason = "";
        return true;
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure sets the reason. The static checks come
    /// first, then save-dependent ones such as active customers, takeout reservations and
    /// invitations.
    /// </summary>
    private bool IsEligibleRealNpcCustomer(NPC npc, out string reason, long? ownerPlayerId = null)
    {
        if (!IsPotentialRealNpcCustomer(npc, out reason))
            return false;
        if (npc.isMarried())
        {
            reason = "player-spouse";
            return false;
        }

        // Rebuilt on every call from the save's mirror customers: every non-blank real NPC name
        // currently in use, compared without regard to case.
        HashSet<string> activeNames = services.Save.Current.MirrorCustomers
            .Select(customer => customer.RealNpcName)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (IsHiredEmployeeNpcName(npc.Name))
        {
            reason = "hired-employee";
            return false;
        }

        if (npc.currentLocation == null)
        {
            reason = "missing-location";
            return false;
        }

        if (npc.IsInvisible)
        {
            reason = $"invisible loc={npc.currentLocation.NameOrUniqueName}@{npc.TilePoint}";
            return false;
        }

        if (activeNames.Contains(npc.Name))
        {
            reason = "already-active-customer";
            return false;
        }

        // An NPC reserved by a takeout order cannot also be a store customer at the same time.
        if (services.Takeout.IsNpcReserved(npc.Name))
        {
            reason = "active-takeout-order";
            return false;
        }

        // A given owner id selects that player's progression; otherwise the viewer's. The NPC must
        // be on that progression's invited list.
        ProgressionState progression = ownerPlayerId.HasValue
            ? services.ProgressScopes.GetForPlayerId(ownerPlayerId.Value)
            : services.ProgressScopes.GetForViewer();
        if (!progression.InvitedCustomerNpcNames.Contains(npc.Name, StringComparer.OrdinalIgnoreCase))
        {
            reason = "not-invited";
            return false;
        }

        if (!IsValidRealNpcReturnTarget(npc))
        {
            reason = $"invalid-return-target loc={npc.currentLocation.NameOrUniqueName}@{npc.TilePoint}";
            return false;
        }

        reason = "";
        return true;
    }

    /// <summary>
    /// With shared progression only the progression under player id 0 is searched; otherwise every
    /// player's progression. An employee blocks the NPC only if it has not quit, its kind is Npc
    /// and its name matches.
    /// </summary>
    private bool IsHiredEmployeeNpcName(string npcName)
    {
        IEnumerable<ProgressionState> progressions = services.ProgressScopes.UsesSharedProgression
            ? new[] { services.ProgressScopes.GetForPlayerId(0L) }
            : services.Save.Current.PlayerProgressions.Select(state => state.Progression);
        return progressions
            .SelectMany(progression => progression.Employees)
            .Any(employee => !employee.HasQuit
                             && employee.Kind.Equals("Npc", StringComparison.OrdinalIgnoreCase)
                             && employee.NpcName.Equals(npcName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Static so it can filter lists without any save state. The reasons are short codes that
    /// callers pass on or log.
    /// </summary>
    private static bool IsPotentialRealNpcCustomer(NPC npc, out string reason)
    {
        if (string.IsNullOrWhiteSpace(npc.Name))
        {
            reason = "missing-name";
            return false;
        }
        if (npc.Name.StartsWith("COS_", StringComparison.OrdinalIgnoreCase))
        {
            reason = "cos-runtime-npc";
            return false;
        }

        if (IsExcludedMirrorCustomerRealNpc(npc))
        {
            reason = "excluded-npc";
            return false;
        }
        if (!npc.IsVillager)
        {
            reason = "not-villager";
            return false;
        }
        if (npc.SimpleNonVillagerNPC)
        {
            reason = "simple-non-villager";
            return false;
        }

        if (!npc.CanSocialize)
        {
            reason = "cannot-socialize";
            return false;
        }

        if (npc.Sprite?.Texture == null)
        {
            reason = "missing-sprite";
            return false;
        }

        reason = "";
        return true;
    }

    /// <summary>
    /// Two villagers are excluded by name, compared without regard to case.
    /// </summary>
    private static bool IsExcludedMirrorCustomerRealNpc(NPC npc)
    {
        return npc.Name.Equals("Dwarf", StringComparison.OrdinalIgnoreCase)
               || npc.Name.Equals("Krobus", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Builds a single-line order from a need. When the need lists no categories, its
    /// TargetCategory becomes the only accepted one. The arrays are copied with ToArray.
    /// TargetQuantity is at least 1, so MaxPurchaseCount 0 gives 1 and 3 gives 3.
    /// </summary>
    private static CustomerOrderState CreateForcedOrder(CustomerNeedState need)
    {
        return new CustomerOrderState
        {
            ArchetypeId = string.IsNullOrWhiteSpace(need.DemandProfileId) ? "debug_forced" : need.DemandProfileId,
            TemplateId = "debug_forced",
            Lines = new List<CustomerOrderLineState>
            {
                new()
                {
                    TemplateLineId = "debug_forced",
                    AcceptedCategories = need.AcceptedCategories.Length > 0
                        ? need.AcceptedCategories.ToArray()
                        : new[] { need.TargetCategory },
                    AcceptedItemIds = need.AcceptedItemIds.ToArray(),
                    RequiredStorageState = need.RequiredStorageState,
                    AcceptAnyStockedItem = need.AcceptAnyStockedItem,
                    TargetQuantity = Math.Max(1, need.MaxPurchaseCount)
                }
            }
        };
    }

    private bool TryActivateQueuedEntertainmentIntent(MirrorCustomerState state)
    {
        var memory = state.Memory;
        // Nothing changes while an entertainment intent is already current or when the queue is
        // missing or empty.
        if (state.CurrentIntent?.Type == CustomerIntentType.UseEntertainment ||
            memory?.PendingIntents is not { Count: > 0 })
            return false;

        // Unlike the forced-intent path, the entertainment intent can sit anywhere in the queue;
        // it is removed so it is not taken twice.
        int index = memory.PendingIntents.FindIndex(intent => intent.Type == CustomerIntentType.UseEntertainment);
        if (index < 0)
            return false;

        CustomerIntent intent = memory.PendingIntents[index];
        memory.PendingIntents.RemoveAt(index);
        state.CurrentIntent = intent;
        // The need is built from the intent, then passed through ApplyDemandSelect before it
        // replaces the current demand.
        CustomerNeedState refreshedNeed = services.Effects.ApplyDemandSelect(services.ShopSimulation.CreateNeed(intent));
        ApplyRefreshedDemand(state, refreshedNeed);
        state.LastDecisionReason = "queued-entertainment:" + intent.SourceId;
        return true;
    }

    /// <summary>
    /// Takes the forced intent a poster rule queued (an add-on beyond the order) when it is first in
    /// the queue and makes its need current. One more purchase is allowed for it, even past the
    /// order's purchase limit.
    /// </summary>
    private bool TryActivateForcedIntent(MirrorCustomerState state)
    {
        // With an empty queue TakeNextCustomerIntent would draw from the daily pool, so only a
        // forced intent first in the queue is taken.
        if (state.Memory?.PendingIntents is not { Count: > 0 } pending || !pending[0].IsForced)
            return false;

        // The guard above ensures the queue is not empty, which is why the result is treated as
        // non-null.
        CustomerIntent intent = services.ShopSimulation.TakeNextCustomerIntent(state, state.LocationName)!;
        ApplyRefreshedDemand(state, services.Effects.ApplyDemandSelect(services.ShopSimulation.CreateNeed(intent)));
        // Example: limit 2 with 2 purchases done becomes 3; limit 5 with 1 done stays 5.
        state.VisitPurchaseLimit = Math.Max(state.VisitPurchaseLimit, state.Memory.CompletedPurchaseCount + 1);
        state.LastDecisionReason = "forced-intent:" + intent.SourceId;
        return true;
    }

    /// <summary>
    /// Replaces the demand and resets purchase, claw and shelf-target progress. It also clears
    /// HasReachedShelf and the claw counters, which ApplyOrderProjection leaves alone, and it does
    /// not set CurrentIntent itself.
    /// </summary>
    private void ApplyRefreshedDemand(MirrorCustomerState state, CustomerNeedState refreshed)
    {
        state.Need = refreshed;
        state.DemandProfileId = refreshed.DemandProfileId;
        state.DemandGroupId = refreshed.DemandGroupId;
        // A need with MaxPurchaseCount 0 still allows one purchase.
        state.MaxPurchaseCount = Math.Max(1, refreshed.MaxPurchaseCount);
        state.CurrentDemandPurchaseCount = 0;
        state.ClawFailureCount = 0;
        state.ClawPlayCount = 0;
        state.DemandActive = true;
        state.DemandSpeechShown = false;
        state.TargetShelfInstanceId = "";
        state.TargetAreaId = "";
        state.TargetBatchId = "";
        state.TargetItemId = "";
        state.TargetVisitKind = "Purchase";
        state.ShelfTile = Point.Zero;
        state.TargetShelfStandTile = Point.Zero;
        state.TargetShelfInteractTile = Point.Zero;
        state.ReservedStandTile = Point.Zero;
        state.HasArrivedAtShelfStand = false;
        state.HasReachedShelf = false;
        state.InspectEmoteShown = false;
        state.ShelfArrivalTick = -1;
        state.LastTopItemScore = 0;
        state.TargetItemScore = 0;
        state.NextDemandShelfRetryTick = -1;
        state.LastScoreSummary = "";
        state.RouteMemory.VisitedShelfIds.Clear();
        state.RouteMemory.VisitedShelfItemKeys.Clear();
        // The old path and shelf stand targets no longer apply, so the path is cleared and route
        // reservations are invalidated to be worked out again.
        ClearPath(state, false);
        services.RuntimeRoutes.InvalidateReservations();
    }

    /// <summary>
    /// Advances the order through ShopProfiles and, only when a projection can be made from the new
    /// active line, applies it to the customer.
    /// </summary>
    private bool TryAdvanceShopOrder(MirrorCustomerState state, bool exhaustCurrentLine)
    {
        if (!services.ShopProfiles.AdvanceOrder(state.Order, exhaustCurrentLine))
            return false;

        CustomerNeedState? projection = services.ShopProfiles.CreateNeedProjection(state.Order);
        if (projection == null)
            return false;

        ApplyOrderProjection(state, projection);
        return true;
    }

    private bool TrySynchronizeActiveOrderProjection(MirrorCustomerState state)
    {
        CustomerOrderLineState? activeLine = services.ShopProfiles.GetActiveLine(state.Order);
        if (activeLine == null || state.ProjectedOrderLineIndex == state.Order.ActiveLineIndex)
            return false;

        CustomerNeedState? projection = services.ShopProfiles.CreateNeedProjection(state.Order);
        if (projection == null)
            return false;

        int fromLine = state.ProjectedOrderLineIndex;
        ApplyOrderProjection(state, projection);
        state.LastDecisionReason = "shop-order-line-projection-synchronized";
        // The id is cut to its first 8 characters for the log, and fromLine/toLine show the jump,
        // such as 0 to 1.
        services.Monitor.Log(
            $"COS customer order projection advanced: id={state.Id[..Math.Min(8, state.Id.Length)]}, realNpc={state.RealNpcName}, fromLine={fromLine}, toLine={state.ProjectedOrderLineIndex}, remaining={activeLine.RemainingQuantity}, cartRows={state.Cart.Count}",
            LogLevel.Trace);
        return true;
    }

    /// <summary>
    /// Like ApplyRefreshedDemand, but it records which order line was projected and builds a new
    /// CurrentIntent from the projection, tagged shop-order-line with the line's ProductForm (empty
    /// when there is no active line). HasReachedShelf and the claw counters are kept.
    /// </summary>
    private void ApplyOrderProjection(MirrorCustomerState state, CustomerNeedState projection)
    {
        state.Need = projection;
        state.ProjectedOrderLineIndex = state.Order.ActiveLineIndex;
        state.DemandProfileId = projection.DemandProfileId;
        state.DemandGroupId = projection.DemandGroupId;
        state.MaxPurchaseCount = Math.Max(1, projection.MaxPurchaseCount);
        state.CurrentDemandPurchaseCount = 0;
        string orderedForm = services.ShopProfiles.GetActiveLine(state.Order)?.ProductForm ?? "";
        state.CurrentIntent = services.ShopSimulation.CreateIntent(projection, "shop-order-line", orderedForm);
        state.DemandActive = true;
        state.DemandSpeechShown = false;
        state.TargetShelfInstanceId = "";
        state.TargetAreaId = "";
        state.TargetBatchId = "";
        state.TargetItemId = "";
        state.TargetVisitKind = "Purchase";
        state.ShelfTile = Point.Zero;
        state.TargetShelfStandTile = Point.Zero;
        state.TargetShelfInteractTile = Point.Zero;
        state.ReservedStandTile = Point.Zero;
        state.HasArrivedAtShelfStand = false;
        state.InspectEmoteShown = false;
        state.ShelfArrivalTick = -1;
        state.LastTopItemScore = 0;
        state.TargetItemScore = 0;
        state.NextDemandShelfRetryTick = -1;
        state.LastScoreSummary = "";
        state.RouteMemory.VisitedShelfIds.Clear();
        state.RouteMemory.VisitedShelfItemKeys.Clear();
        ClearPath(state, false);
        services.RuntimeRoutes.InvalidateReservations();
    }

    /// <summary>
    /// A null location is never small. Registers, entertainment shelves and removed shelves are not
    /// counted; for example three shelves plus a register and a claw machine count as 3, so the
    /// shop is small.
    /// </summary>
    private bool IsSmallShop(GameLocation? location)
    {
        if (location == null)
            return false;

        return services.ShopSimulation.StoreIndex.GetShelves(location.NameOrUniqueName, includeRemoved: false)
            .Count(shelf => !IsRegister(shelf) && !IsEntertainmentShelf(shelf)) <= 4;
    }

    /// <summary>
    /// Claw machines, exhibition shelves and the aquarium-shelf definition count as entertainment,
    /// not as shelves to shop from.
    /// </summary>
    private static bool IsEntertainmentShelf(ShelfState shelf)
    {
        return StoreService.IsClawMachine(shelf)
               || StoreService.IsExhibitionShelf(shelf)
               || shelf.ShelfDefId.Equals("aquarium-shelf", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only the first rule naming this NPC applies. Its extra is at least 1 and the total is
    /// clamped to 1..12, so a maximum of 11 plus 3 becomes 12. The customer's count and its Need
    /// are kept equal.
    /// </summary>
    private void ApplyRelationshipDemandExtras(MirrorCustomerState customer, NPC? realNpc)
    {
        if (realNpc == null || string.IsNullOrWhiteSpace(customer.DemandProfileId))
            return;
        if (!services.Data.CustomerDemandProfiles.TryGetValue(customer.DemandProfileId, out CustomerDemandProfileDef? profile))
            return;

        foreach (CustomerRelationshipExtraPurchaseRule rule in profile.RelationshipExtraPurchaseRules)
        {
            if (!rule.NpcName.Equals(realNpc.Name, StringComparison.OrdinalIgnoreCase))
                continue;

            int extra = Math.Max(1, rule.ExtraCount);
            customer.MaxPurchaseCount = Math.Clamp(customer.MaxPurchaseCount + extra, 1, 12);
            customer.Need.MaxPurchaseCount = customer.MaxPurchaseCount;
            // The rule's speech key replaces the need's text only when it is set.
            if (!string.IsNullOrWhiteSpace(rule.SpeechKey))
                customer.Need.TextKey = rule.SpeechKey;
            return;
        }
    }

    /// <summary>
    /// With no location the viewer's progression decides.
    /// </summary>
    private CustomerBehaviorDef ResolveCustomerBehavior()
    {
        return ResolveCustomerBehavior(null);
    }

    private CustomerBehaviorDef ResolveCustomerBehavior(string? locationName)
    {
        ProgressionState progression = string.IsNullOrWhiteSpace(locationName)
            ? services.ProgressScopes.GetForViewer()
            : services.ProgressScopes.GetForBranch(locationName);
        // Unlocked ids are read from last to first, so the most recently added id that exists in
        // the data wins; blank or unknown ids are skipped.
        foreach (string behaviorId in progression.UnlockedCustomerBehaviorIds.AsEnumerable().Reverse())
        {
            if (!string.IsNullOrWhiteSpace(behaviorId)
                && services.Data.CustomerBehaviors.TryGetValue(behaviorId, out CustomerBehaviorDef? unlocked))
                return unlocked;
        }

        // Falls back to the default behavior entry and, if that is absent too, to a new
        // CustomerBehaviorDef with its default values.
        return services.Data.CustomerBehaviors.TryGetValue("default", out CustomerBehaviorDef? fallback)
            ? fallback
            : new CustomerBehaviorDef();
    }
}
