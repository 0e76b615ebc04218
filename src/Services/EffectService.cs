/*
 * Builds a cached list of the effects currently in force, drawn from posters hung on racks,
 * unlocked customer effects and shelves, and lets each public hook fold the matching actions'
 * amounts and multipliers into the value the caller passes in. Every hook goes through GetActions,
 * which filters that list by location, shelf instance, trigger, live conditions, once-per-customer
 * marks and a repeatable chance roll. The list is revalidated at most once per game tick and
 * rebuilt only when the poster revision or the fingerprint of unlocked and shelf effects changes.
 * DayStarted effects apply only after ApplyDayStartedEffects has recorded their keys for the day.
 * Several hooks write triggered effect and poster ids onto the customer, and later
 * once-per-customer and satisfaction checks read those ids.
 */
using CommercializationOfStardewValley.Models;
using StardewModdingAPI;
using StardewValley;

namespace CommercializationOfStardewValley.Services;

/// <summary>
/// Applies the effects of DataService.Effects that posters on live racks, contract rewards
/// (unlocked customer effects) and shelves switch on, at the hook points the customer, checkout and
/// supplier code calls. Each hook starts from the caller's value and returns it changed by the
/// actions of the effects whose conditions hold.
/// </summary>
public sealed class EffectService
{
    /// <summary>
    /// An effect's Trigger is compared, ignoring case, against these two values or against one of
    /// the hook names below; any other value means the effect never applies.
    /// </summary>
    private const string TriggerDayStarted = "DayStarted";
    private const string TriggerPassive = "Passive";

    /// <summary>
    /// Hook names that the public Apply methods pass to GetActions; an effect whose Trigger equals
    /// one of them acts only at that hook.
    /// </summary>
    private const string HookCustomerSpawn = "BeforeCustomerSpawn";
    private const string HookCustomerAreaSelect = "BeforeCustomerAreaSelect";
    private const string HookShelfRouteSelect = "BeforeShelfRouteSelect";
    private const string HookShelfInspect = "BeforeShelfInspect";
    private const string HookDemandSelect = "DemandSelect";
    private const string HookDemandReveal = "BeforeCustomerDemandReveal";
    private const string HookMaxPurchaseCount = "BeforeCustomerMaxPurchaseCount";
    private const string HookCartItemAdded = "BeforeCartItemAdded";
    private const string HookRegisterQueueJoin = "BeforeRegisterQueueJoin";
    private const string HookCustomerCheckout = "BeforeCustomerCheckout";
    private const string HookCheckoutTotal = "BeforeCheckoutTotal";
    private const string HookPurchaseSucceeded = "AfterPurchaseSucceeded";
    private const string HookCustomerLeave = "BeforeCustomerLeave";
    private const string HookAquariumVisit = "AfterAquariumVisit";
    private const string HookAquariumFee = "AquariumVisitFee";
    private const string HookTraffic = "CustomerTraffic";
    private const string HookSupplierCost = "SupplierPurchaseCost";

    /// <summary>
    /// Action types; each hook asks GetActions only for the types it knows how to apply, so an
    /// action of a type no hook requests does nothing.
    /// </summary>
    private const string ActionTraffic = "traffic";
    private const string ActionDemand = "demand";
    private const string ActionPriceMultiplier = "price_multiplier";
    private const string ActionCheckoutTotal = "checkout_total";
    private const string ActionSpawnInterval = "spawn_interval";
    private const string ActionMaxCustomers = "max_customers";
    private const string ActionAreaScore = "area_score";
    private const string ActionShelfRouteScore = "shelf_route_score";
    private const string ActionMaxPurchase = "max_purchase";
    private const string ActionQueueLength = "queue_length";
    private const string ActionSatisfaction = "satisfaction";
    private const string ActionCompleteDemand = "complete_demand";
    private const string ActionSupplierCost = "supplier_cost";
    private const string ActionAquariumFee = "aquarium_fee";

    /// <summary>
    /// The one dynamic amount: units in stock that match the action's item or category.
    /// </summary>
    private const string DynamicStockedUnits = "stocked_units";

    /// <summary>
    /// Shared access to save data, game data, the store, posters, shop profiles and the log.
    /// </summary>
    private readonly ServiceHub services;
    /// <summary>
    /// Cached result of GetPlan, already sorted by effect priority and then by id.
    /// </summary>
    private IReadOnlyList<ActiveEffect> plan = Array.Empty<ActiveEffect>();
    /// <summary>
    /// Revision the cached plan was built for; null forces the next GetPlan call to rebuild.
    /// </summary>
    private EffectPlanStateRevision? planRevision;
    /// <summary>
    /// Tick of the last revision check; -1 means no check has run since the cache was cleared.
    /// </summary>
    private int planValidationTick = -1;
    /// <summary>
    /// Keys of DayStarted effects whose conditions held when the day began.
    /// </summary>
    private readonly HashSet<string> dayStartedEffectKeys = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Holds the hub only; no plan is built until the first hook or day start asks for one.
    /// </summary>
    public EffectService(ServiceHub services)
    {
        this.services = services;
    }

    /// <summary>
    /// Clears the cache and the day's keys so effects and day-start results from one save never
    /// carry into another.
    /// </summary>
    public void ResetPerSaveState()
    {
        // Clearing the cache first means the next GetPlan builds from the newly loaded save.
        InvalidateEffectPlanCache();
        dayStartedEffectKeys.Clear();
    }

    public void InvalidateEffectPlanCache()
    {
        plan = Array.Empty<ActiveEffect>();
        planRevision = null;
        planValidationTick = -1;
    }

    /// <summary>
    /// DayStarted effects check their conditions once, when the day begins; the ones that hold stay
    /// on for the rest of the day.
    /// </summary>
    public void ApplyDayStartedEffects()
    {
        // The cache is cleared first so that posters, unlocks and shelves changed overnight are in
        // the plan that gets checked.
        InvalidateEffectPlanCache();
        dayStartedEffectKeys.Clear();
        foreach (ActiveEffect active in GetPlan().Where(active => IsTrigger(active.Effect, TriggerDayStarted)))
        {
            // Conditions are checked against the effect's own locations with no customer, so a
            // customer_demand condition never holds here and blocks its DayStarted effect for the
            // whole day.
            if (AreConditionsMet(active, active.LocationNames, null, includePreviewOnly: false))
            {
                dayStartedEffectKeys.Add(active.Key);
            }
        }

        // The second GetPlan call falls in the same tick and returns the plan just built.
        services.Monitor.Log($"COS day-started effects: active={dayStartedEffectKeys.Count}, plan={GetPlan().Count}", LogLevel.Trace);
    }

    /// <summary>
    /// There is no customer or shelf here, so no location filter runs, once-per-customer never
    /// applies, and chance rolls use an empty customer id.
    /// </summary>
    public CustomerSpawnTuning ApplyBeforeCustomerSpawn(CustomerBehaviorDef behavior, CustomerSpawnTuning tuning)
    {
        foreach ((ActiveEffect active, EffectActionDef action) in GetActions(HookCustomerSpawn, null, null, ActionSpawnInterval, ActionMaxCustomers))
        {
            // GetActions returned only these two types, so anything that is not spawn_interval is
            // max_customers.
            if (action.Type.Equals(ActionSpawnInterval, StringComparison.OrdinalIgnoreCase))
            {
                // Multipliers chain: two effects of 0.8 and 0.5 give 0.4 times the caller's
                // interval multiplier.
                tuning.SpawnIntervalMultiplier *= action.Multiplier;
            }
            else
            {
                tuning.MaxActiveCustomers += ResolveAmount(active, action);
            }
        }

        return tuning;
    }

    /// <summary>
    /// An action counts only when its AreaGroupId and its DemandGroupId are each blank or equal,
    /// ignoring case, to the area's demand group id.
    /// </summary>
    public CustomerAreaTuning ApplyBeforeCustomerAreaSelect(MirrorCustomerState state, StoreAreaState area, CustomerAreaTuning tuning)
    {
        foreach ((ActiveEffect active, EffectActionDef action) in GetActions(HookCustomerAreaSelect, state, null, ActionAreaScore))
        {
            if (!Matches(action.AreaGroupId, area.DemandGroupId) || !Matches(action.DemandGroupId, area.DemandGroupId))
            {
                continue;
            }

            // The amount is added before the multiplier is applied to the tuning, and the caller
            // decides how the two combine into the final score.
            tuning.AdditiveScore += ResolveAmount(active, action);
            tuning.ScoreMultiplier *= action.Multiplier;
            MarkTriggered(state, active);
        }

        return tuning;
    }

    public CustomerRouteTuning ApplyBeforeShelfRouteSelect(MirrorCustomerState state, ShelfState shelf, CustomerRouteTuning tuning)
    {
        // Passing the shelf lets shelf-bound effects apply and limits effects to the shelf's
        // location.
        foreach ((ActiveEffect active, EffectActionDef action) in GetActions(HookShelfRouteSelect, state, shelf, ActionShelfRouteScore))
        {
            // An action with neither an item nor a category counts for any shelf, including an
            // empty one.
            if (!ShelfHoldsMatchingStock(shelf, action.ItemId, action.Category))
            {
                continue;
            }

            // Route scoring does not mark the effect as triggered, so once-per-customer actions
            // can apply at every route choice.
            tuning.AdditiveScore += ResolveAmount(active, action);
            tuning.ScoreMultiplier *= action.Multiplier;
        }

        return tuning;
    }

    /// <summary>
    /// Only satisfaction actions whose effect names this hook act here; passive and day-started
    /// ones are left for the demand reveal.
    /// </summary>
    public void ApplyBeforeShelfInspect(MirrorCustomerState state, ShelfState shelf)
    {
        ApplySatisfaction(HookShelfInspect, state, shelf);
    }

    /// <summary>
    /// A demand action raises how many units a matching need buys: the need matches when it asks for
    /// the action's category, or belongs to its demand group or profile.
    /// </summary>
    public CustomerNeedState ApplyDemandSelect(CustomerNeedState need)
    {
        // No customer or shelf is passed, so the effect's location is not checked and neither are
        // customer_demand conditions, which then fail.
        foreach ((ActiveEffect active, EffectActionDef action) in GetActions(HookDemandSelect, null, null, ActionDemand))
        {
            // Any one clause is enough; the last clause makes an action with no category, group or
            // profile match every need.
            bool matches = (action.Category.HasValue
                    && (need.TargetCategory == action.Category.Value || need.AcceptedCategories.Contains(action.Category.Value)))
                || (!string.IsNullOrWhiteSpace(action.DemandGroupId)
                    && action.DemandGroupId.Equals(need.DemandGroupId ?? "", StringComparison.OrdinalIgnoreCase))
                || (!string.IsNullOrWhiteSpace(action.DemandProfileId)
                    && action.DemandProfileId.Equals(need.DemandProfileId ?? "", StringComparison.OrdinalIgnoreCase))
                || (!action.Category.HasValue && string.IsNullOrWhiteSpace(action.DemandGroupId)
                    && string.IsNullOrWhiteSpace(action.DemandProfileId));
            if (matches)
            {
                // The floor of 1 keeps a need buyable: a max of 2 with an amount of -5 gives 1,
                // not -3.
                need.MaxPurchaseCount = Math.Max(1, need.MaxPurchaseCount + ResolveAmount(active, action));
            }
        }

        return need;
    }

    /// <summary>
    /// The one hook where satisfaction actions of passive and day-started effects take effect, once
    /// per customer.
    /// </summary>
    public void ApplyBeforeCustomerDemandReveal(MirrorCustomerState state)
    {
        ApplySatisfaction(HookDemandReveal, state, null);
    }

    public CustomerMaxPurchaseTuning ApplyBeforeCustomerMaxPurchaseCount(MirrorCustomerState state, CustomerMaxPurchaseTuning tuning)
    {
        foreach ((ActiveEffect active, EffectActionDef action) in GetActions(HookMaxPurchaseCount, state, null, ActionMaxPurchase))
        {
            // Blank group and profile ids on the action match any customer.
            if (!Matches(action.DemandGroupId, state.DemandGroupId) || !Matches(action.DemandProfileId, state.DemandProfileId))
            {
                continue;
            }

            // The result can go to zero or below; clamping is left to the caller.
            tuning.MaxPurchaseCount += ResolveAmount(active, action);
            MarkTriggered(state, active);
        }

        return tuning;
    }

    /// <summary>
    /// Price actions change the unit price of a matching cart line: the multiplier, then the
    /// amount, never below MinimumPrice; Free makes it cost nothing. The effect and its poster are
    /// recorded on the line.
    /// </summary>
    public void ApplyBeforeCartItemAdded(MirrorCustomerState state, ShelfState shelf, CustomerCartItem cartItem, bool demandSatisfied)
    {
        // The demandSatisfied flag does not change which price actions apply.
        foreach ((ActiveEffect active, EffectActionDef action) in GetActions(HookCartItemAdded, state, shelf, ActionPriceMultiplier))
        {
            // The line is skipped when the item or category differs, when the freshness states are
            // listed and the line's state is not among them, or when a storage temperature is set
            // and differs from the line's.
            if (!ItemMatches(cartItem.ItemId, action.ItemId, action.Category)
                || (action.FreshnessStates.Length > 0 && !action.FreshnessStates.Contains(cartItem.FreshnessState, StringComparer.OrdinalIgnoreCase))
                || (!string.IsNullOrWhiteSpace(action.StoredTemperature)
                    && !action.StoredTemperature.Equals(cartItem.StoredTemperature, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            // The price before any effect is kept once, so later effects on the same line do not
            // overwrite it.
            if (cartItem.BaseUnitPrice <= 0)
            {
                cartItem.BaseUnitPrice = cartItem.UnitPrice;
            }

            // Effects apply in plan order on the already-changed price: a price of 100, multiplier
            // 0.8, amount -5 and minimum 10 give max(10, 80 - 5) = 75. Free sets 0 even when
            // MinimumPrice is higher.
            cartItem.UnitPrice = action.Free
                ? 0
                : Math.Max(action.MinimumPrice, (int)MathF.Round(cartItem.UnitPrice * action.Multiplier) + ResolveAmount(active, action));
            // The ids are stored without repeats; the empty poster id of non-poster effects is not
            // stored.
            AddDistinct(cartItem.AppliedEffectIds, active.Effect.Id);
            AddDistinct(cartItem.AppliedPosterIds, active.SourcePosterId);
            MarkTriggered(state, active);
        }
    }

    public CustomerQueueTuning ApplyBeforeRegisterQueueJoin(MirrorCustomerState state, CustomerQueueTuning tuning)
    {
        // Queue length actions add up with no clamp and do not mark the effect as triggered.
        foreach ((ActiveEffect active, EffectActionDef action) in GetActions(HookRegisterQueueJoin, state, null, ActionQueueLength))
        {
            tuning.MaxQueueLength += ResolveAmount(active, action);
        }

        return tuning;
    }

    /// <summary>
    /// Only satisfaction actions whose effect names this hook act here.
    /// </summary>
    public void ApplyBeforeCustomerCheckout(MirrorCustomerState customer)
    {
        ApplySatisfaction(HookCustomerCheckout, customer, null);
    }

    public int ApplyBeforeCheckoutTotal(MirrorCustomerState customer, int rawTotal)
    {
        // Each action works on the total left by the previous one: 500 with multiplier 0.9 and
        // amount -20 gives 430, and the total is never below 0.
        int total = rawTotal;
        foreach ((ActiveEffect active, EffectActionDef action) in GetActions(HookCheckoutTotal, customer, null, ActionCheckoutTotal))
        {
            total = Math.Max(0, (int)MathF.Round(total * action.Multiplier) + ResolveAmount(active, action));
            MarkTriggered(customer, active);
        }

        return total;
    }

    /// <summary>
    /// True ends the customer's buying at this shelf: a complete_demand action for the bought item
    /// fulfils the need at once. Satisfaction actions of this hook also apply.
    /// </summary>
    public bool ApplyAfterPurchaseSucceeded(MirrorCustomerState state, ShelfState shelf, CustomerCartItem cartItem, bool demandSatisfied, bool wasFull)
    {
        // Satisfaction runs first, so a satisfaction action with OncePerCustomer set can mark the
        // effect and keep a later once-per-customer complete_demand action of the same effect from
        // applying.
        ApplySatisfaction(HookPurchaseSucceeded, state, shelf);
        bool complete = false;
        foreach ((ActiveEffect active, EffectActionDef action) in GetActions(HookPurchaseSucceeded, state, shelf, ActionCompleteDemand))
        {
            // A purchase that did not meet the demand never completes it, whatever the item.
            if (demandSatisfied && ItemMatches(cartItem.ItemId, action.ItemId, action.Category))
            {
                // Every matching action is still marked, so the customer records all of them, not
                // only the first.
                complete = true;
                MarkTriggered(state, active);
            }
        }

        return complete;
    }

    /// <summary>
    /// Only satisfaction actions whose effect names this hook act here.
    /// </summary>
    public void ApplyBeforeCustomerLeave(MirrorCustomerState state)
    {
        ApplySatisfaction(HookCustomerLeave, state, null);
    }

    /// <summary>
    /// The batch is not used; only the shelf's location and instance affect which satisfaction
    /// actions apply.
    /// </summary>
    public void ApplyAfterAquariumVisit(MirrorCustomerState state, ShelfState shelf, ShelfStockBatchState batch)
    {
        ApplySatisfaction(HookAquariumVisit, state, shelf);
    }

    public int GetAquariumVisitFee(MirrorCustomerState state, ShelfState shelf, ShelfStockBatchState batch, int baseFee)
    {
        // The fee chains like the cart price: a fee of 20, multiplier 1.5 and amount 5 give
        // max(MinimumPrice, 35).
        int fee = baseFee;
        foreach ((ActiveEffect active, EffectActionDef action) in GetActions(HookAquariumFee, state, shelf, ActionAquariumFee))
        {
            // Matching uses the batch's item id, so the action's item or category is checked
            // against the fish on show.
            if (!ItemMatches(batch.ItemId, action.ItemId, action.Category))
            {
                continue;
            }

            fee = action.Free ? 0 : Math.Max(action.MinimumPrice, (int)MathF.Round(fee * action.Multiplier) + ResolveAmount(active, action));
            MarkTriggered(state, active);
        }

        return fee;
    }

    /// <summary>
    /// Traffic points from every active effect, split into what posters give and what other
    /// sources give.
    /// </summary>
    public (int PosterBonus, int EffectBonus) GetCustomerTrafficBonus()
    {
        // A null list means no location filter, so effects in every location count.
        return SumTraffic(null);
    }

    /// <summary>
    /// As above, counting only effects that are on in one of the given store locations.
    /// </summary>
    public (int PosterBonus, int EffectBonus) GetCustomerTrafficBonus(IReadOnlyList<string> locationNames)
    {
        // Effects with no locations, such as unlocked customer effects, count for any list.
        return SumTraffic(locationNames);
    }

    /// <summary>
    /// Product of the supplier cost multipliers of the active effects; 1 when none.
    /// </summary>
    public float GetSupplierPurchaseCostMultiplier()
    {
        float multiplier = 1f;
        // Only the multiplier is used; an action's amount has no effect on the supplier cost.
        foreach ((ActiveEffect _, EffectActionDef action) in GetActions(HookSupplierCost, null, null, ActionSupplierCost))
        {
            multiplier *= action.Multiplier;
        }

        // A negative product is raised to 0; for example 0.9 and 0.8 give 0.72, and no actions
        // give 1.
        return Math.Max(0f, multiplier);
    }

    /// <summary>
    /// The mechanics a poster depends on: its own list and those its effects require, in order,
    /// without repeats.
    /// </summary>
    public IReadOnlyList<string> GetPosterMechanicIds(PosterDef poster)
    {
        // The poster's own ids come first, then each effect's in reference order; blanks are
        // dropped and the first spelling of each id is kept.
        return poster.ApplicableMechanicIds
            .Concat(GetPosterEffects(poster).SelectMany(pair => pair.Effect.RequiredMechanicIds))
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// One preview per traffic action of the poster: a fixed amount, or for a dynamic one the base
    /// plus the per-unit amount times the units now in stock.
    /// </summary>
    public IReadOnlyList<PosterTrafficPreviewState> GetPosterCustomerTrafficPreviews(PosterDef poster)
    {
        // A poster that is not hung falls back to every open store, so the preview shows what it
        // would give there.
        IReadOnlyList<string> locations = GetPosterLocations(poster);
        List<PosterTrafficPreviewState> previews = [];
        foreach ((EffectDef effect, EffectRefDef reference) in GetPosterEffects(poster))
        {
            // A temporary entry that is never added to the plan; its conditions, mechanics and
            // chance are not checked, so the preview can show traffic that would not apply.
            ActiveEffect active = new(effect, reference, poster.Id, "", locations);
            foreach (EffectActionDef action in effect.Actions.Where(action => action.Type.Equals(ActionTraffic, StringComparison.OrdinalIgnoreCase)))
            {
                bool dynamic = !string.IsNullOrWhiteSpace(action.DynamicAmount);
                previews.Add(new PosterTrafficPreviewState
                {
                    Amount = ResolveAmount(active, action),
                    BaseAmount = action.BaseAmount,
                    AmountPerUnit = action.AmountPerUnit,
                    Quantity = dynamic ? CountDynamicQuantity(action, locations) : 0,
                    IsDynamic = dynamic
                });
            }
        }

        return previews;
    }

    /// <summary>
    /// The conditions of a poster's effects that carry a text, each met or not where the poster
    /// hangs. A poster that is not on a rack meets none.
    /// </summary>
    public IReadOnlyList<EffectTriggerConditionStatus> GetTriggerConditionStatuses(PosterDef poster, bool isOnRack)
    {
        // The locations fall back to the open stores when the poster is not on a rack, though the
        // result is then forced to unmet.
        IReadOnlyList<string> locations = GetPosterLocations(poster);
        List<EffectTriggerConditionStatus> statuses = [];
        foreach ((EffectDef effect, EffectRefDef _) in GetPosterEffects(poster))
        {
            // Optional and preview-only conditions are listed too, as long as they carry a text
            // key.
            foreach (EffectConditionDef condition in effect.Conditions.Where(condition => !string.IsNullOrWhiteSpace(condition.TextKey)))
            {
                statuses.Add(new EffectTriggerConditionStatus
                {
                    TextKey = condition.TextKey,
                    IsMet = isOnRack && IsConditionMet(condition, locations, null)
                });
            }
        }

        return statuses;
    }

    private (int PosterBonus, int EffectBonus) SumTraffic(IReadOnlyList<string>? locationNames)
    {
        int posterBonus = 0;
        int effectBonus = 0;
        foreach ((ActiveEffect active, EffectActionDef action) in GetActions(HookTraffic, null, null, ActionTraffic))
        {
            // An effect is skipped only when it has locations and none of them is in the list,
            // compared ignoring case.
            if (locationNames is not null && active.LocationNames.Count > 0
                && !active.LocationNames.Any(name => locationNames.Contains(name, StringComparer.OrdinalIgnoreCase)))
            {
                continue;
            }

            int amount = ResolveAmount(active, action);
            // Shelf-bound and unlocked effects have no source poster, so their traffic goes to the
            // effect bonus.
            if (string.IsNullOrWhiteSpace(active.SourcePosterId))
            {
                effectBonus += amount;
            }
            else
            {
                posterBonus += amount;
            }
        }

        return (posterBonus, effectBonus);
    }

    /// <summary>
    /// Satisfaction actions apply at the hook their effect's trigger names; those of passive and
    /// day-started effects apply once per customer, when the demand is revealed.
    /// </summary>
    private void ApplySatisfaction(string hook, MirrorCustomerState state, ShelfState? shelf)
    {
        // The returned actions are already limited to the hook's trigger, passive or day-started.
        foreach ((ActiveEffect active, EffectActionDef action) in GetActions(hook, state, shelf, ActionSatisfaction))
        {
            bool general = IsTrigger(active.Effect, TriggerPassive) || IsTrigger(active.Effect, TriggerDayStarted);
            // A general effect is skipped at every other hook, and at the reveal once the customer
            // already holds its id; a mark left by another hook also counts.
            if (general && (!hook.Equals(HookDemandReveal, StringComparison.OrdinalIgnoreCase)
                || state.TriggeredEffectIds.Contains(active.Effect.Id, StringComparer.OrdinalIgnoreCase)))
            {
                continue;
            }

            // Satisfaction changes are added without a clamp; limiting the range is left to the
            // code that reads it.
            state.Satisfaction += ResolveAmount(active, action);
            MarkTriggered(state, active);
        }
    }

    /// <summary>
    /// The actions of the given types that apply at a hook: the effect is on (in the customer's or
    /// shelf's location), its trigger is passive, day-started (and held at day start) or names this
    /// hook, its live conditions hold, and the action passes its chance and once-per-customer
    /// rules.
    /// </summary>
    private IEnumerable<(ActiveEffect Active, EffectActionDef Action)> GetActions(
        string hook,
        MirrorCustomerState? customer,
        ShelfState? shelf,
        params string[] actionTypes)
    {
        // The customer's location comes first, then the shelf's; with neither, the location and
        // shelf filters below let through every effect that is not bound to a shelf.
        string locationName = customer?.LocationName ?? shelf?.LocationName ?? "";
        List<(ActiveEffect, EffectActionDef)> result = [];
        foreach (ActiveEffect active in GetPlan())
        {
            EffectDef effect = active.Effect;
            // Effects with no action of a requested type are dropped before any condition work.
            if (!effect.Actions.Any(action => actionTypes.Contains(action.Type, StringComparer.OrdinalIgnoreCase)))
            {
                continue;
            }

            // Effects with no locations, such as unlocked customer effects, pass this filter
            // everywhere.
            if (!string.IsNullOrWhiteSpace(locationName) && active.LocationNames.Count > 0
                && !active.LocationNames.Contains(locationName, StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }

            // A shelf-bound effect applies only when the hook is given that exact shelf, so hooks
            // without a shelf never see it.
            if (!string.IsNullOrWhiteSpace(active.ShelfInstanceId)
                && (shelf is null || !shelf.InstanceId.Equals(active.ShelfInstanceId, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            // Day-started effects are not rechecked: the day-start result for this key stands,
            // even if stock or time has since changed.
            if (IsTrigger(effect, TriggerDayStarted))
            {
                if (!dayStartedEffectKeys.Contains(active.Key))
                {
                    continue;
                }
            }
            else if (!IsTrigger(effect, TriggerPassive) && !IsTrigger(effect, hook))
            {
                continue;
            }
            else
            {
                // Conditions are judged at the customer's or shelf's location when known,
                // otherwise across the effect's own locations.
                IReadOnlyList<string> conditionLocations = string.IsNullOrWhiteSpace(locationName)
                    ? active.LocationNames
                    : new[] { locationName };
                if (!AreConditionsMet(active, conditionLocations, customer, includePreviewOnly: false))
                {
                    continue;
                }
            }

            foreach (EffectActionDef action in effect.Actions.Where(action => actionTypes.Contains(action.Type, StringComparer.OrdinalIgnoreCase)))
            {
                // Only an earlier MarkTriggered call for the same effect id blocks the action, so
                // hooks that never mark leave it free to repeat.
                if (customer is not null && action.OncePerCustomer
                    && customer.TriggeredEffectIds.Contains(effect.Id, StringComparer.OrdinalIgnoreCase))
                {
                    continue;
                }

                // With ChancePercent 30, rolls 0 to 29 pass, 30 in 100; 0 or a negative value
                // never passes. All actions of one effect at one hook share the same roll.
                if (action.ChancePercent < 100 && RollPercent(customer?.Id ?? "", effect.Id, hook) >= Math.Max(0, action.ChancePercent))
                {
                    continue;
                }

                result.Add((active, action));
            }
        }

        return result;
    }

    /// <summary>
    /// Required conditions must all hold, except that conditions sharing a combination id hold
    /// together when any one of them does. Preview-only conditions are shown but never block.
    /// </summary>
    private bool AreConditionsMet(ActiveEffect active, IReadOnlyList<string> locationNames, MirrorCustomerState? customer, bool includePreviewOnly)
    {
        // Optional conditions are dropped entirely, so an effect with no required conditions is
        // always met.
        IEnumerable<EffectConditionDef> conditions = active.Effect.Conditions
            .Where(condition => condition.Required && (includePreviewOnly || !condition.PreviewOnly));
        // A blank or null combination id forms one group in which every condition must hold; each
        // named group needs any one of its members.
        foreach (IGrouping<string, EffectConditionDef> group in conditions.GroupBy(condition => condition.CombinationId ?? "", StringComparer.OrdinalIgnoreCase))
        {
            bool met = string.IsNullOrWhiteSpace(group.Key)
                ? group.All(condition => IsConditionMet(condition, locationNames, customer))
                : group.Any(condition => IsConditionMet(condition, locationNames, customer));
            if (!met)
            {
                return false;
            }
        }

        return true;
    }

    private bool IsConditionMet(EffectConditionDef condition, IReadOnlyList<string> locationNames, MirrorCustomerState? customer)
    {
        // Season, weather and the day and time windows are checked for every condition, whatever
        // its type.
        if (!string.IsNullOrWhiteSpace(condition.Season)
            && !condition.Season.Equals(Game1.currentSeason, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // "rain" needs rain; any other non-blank weather needs no rain, so "sunny" fails on a
        // rainy day.
        if (!string.IsNullOrWhiteSpace(condition.Weather)
            && condition.Weather.Equals("rain", StringComparison.OrdinalIgnoreCase) != Game1.isRaining)
        {
            return false;
        }

        // The MinDay, MaxDay, MinTime and MaxTime bounds apply to every condition, so a condition
        // whose window excludes the current day or time never holds.
        if (Game1.dayOfMonth < condition.MinDay || Game1.dayOfMonth > condition.MaxDay
            || Game1.timeOfDay < condition.MinTime || Game1.timeOfDay > condition.MaxTime)
        {
            return false;
        }

        // An empty location list means the condition is judged across every open store.
        IReadOnlyList<string> locations = locationNames.Count > 0 ? locationNames : GetOpenStoreLocations();
        // A count of zero or below still needs one unit: Count 0 on category_stocked fails when
        // nothing of that category is stocked.
        int count = Math.Max(1, condition.Count);
        switch (condition.Type.Trim().ToLowerInvariant())
        {
            // These types carry no check of their own beyond the season, weather and window checks
            // above.
            case "":
            case "always":
            case "season":
            case "weather":
            case "time":
            case "day":
                return true;
            case "category_stocked":
                return CountStockedUnits(locations, "", condition.Category, "", condition.FreshnessStates) >= count;
            case "item_stocked":
                return CountStockedUnits(locations, condition.ItemId, condition.Category, "", condition.FreshnessStates) >= count;
            case "value_tag_stocked":
                return CountStockedUnits(locations, condition.ItemId, condition.Category, condition.ValueTagId, condition.FreshnessStates) >= count;
            case "value_tag_enabled":
                // Holds when any one of the locations has the value tag enabled.
                return locations.Any(location => services.Store.IsValueTagEnabled(condition.ValueTagId, location));
            case "mechanic_active":
                return locations.Any(location => services.ShopProfiles.IsMechanicActiveInBranch(condition.MechanicId, location));
            case "customer_demand":
                // A hook with no customer can never meet this condition.
                return customer is not null
                    && Matches(condition.DemandProfileId, customer.DemandProfileId)
                    && Matches(condition.DemandGroupId, customer.DemandGroupId);
            // An unknown type never holds, which blocks its effect when the condition is required.
            default:
                return false;
        }
    }

    /// <summary>
    /// An action's amount; a dynamic one is its base amount plus the per-unit amount times the
    /// counted units. An "Amount" parameter of the reference replaces the data's amount.
    /// </summary>
    private int ResolveAmount(ActiveEffect active, EffectActionDef action)
    {
        // A dynamic amount ignores both the Amount parameter and action.Amount: a base of 2 and 1
        // per unit with 15 units and MaxCount 10 give 12.
        if (!string.IsNullOrWhiteSpace(action.DynamicAmount))
        {
            // Effects with no locations count stock across every open store.
            return action.BaseAmount + action.AmountPerUnit * CountDynamicQuantity(action, active.LocationNames);
        }

        // An unparsable parameter falls back to the data's amount.
        if (active.Reference?.Parameters is { } parameters
            && parameters.TryGetValue("Amount", out string? text)
            && int.TryParse(text, out int overridden))
        {
            return overridden;
        }

        return action.Amount;
    }

    private int CountDynamicQuantity(EffectActionDef action, IReadOnlyList<string> locationNames)
    {
        // Any dynamic name other than stocked_units counts 0, leaving just the base amount.
        if (!action.DynamicAmount.Equals(DynamicStockedUnits, StringComparison.OrdinalIgnoreCase))
        {
            return 0;
        }

        int units = CountStockedUnits(locationNames.Count > 0 ? locationNames : GetOpenStoreLocations(),
            action.ItemId, action.Category, "", action.FreshnessStates);
        // A MaxCount of 0 or below means no cap.
        return action.MaxCount > 0 ? Math.Min(units, action.MaxCount) : units;
    }

    private int CountStockedUnits(
        IReadOnlyList<string> locationNames,
        string itemId,
        CosItemCategory? category,
        string valueTagId,
        string[] freshnessStates)
    {
        int units = 0;
        // Locations are de-duplicated so the same store's shelves are not counted twice.
        foreach (string locationName in locationNames.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            foreach (ShelfState shelf in services.Store.GetPlacedStockedShelves(locationName))
            {
                foreach ((ShelfStockBatchState batch, CosItemDef item) in services.Store.EnumerateShelfBatches(shelf))
                {
                    // Empty batches never count; each other filter applies only when it is set.
                    if (batch.Quantity <= 0
                        || (!string.IsNullOrWhiteSpace(itemId) && !IsSameItem(itemId, item))
                        || (category.HasValue && item.Category != category.Value)
                        || (!string.IsNullOrWhiteSpace(valueTagId) && !batch.ValueTagIds.Contains(valueTagId, StringComparer.OrdinalIgnoreCase))
                        || (freshnessStates.Length > 0
                            && !freshnessStates.Contains(services.Store.GetShelfLifeState(batch, item), StringComparer.OrdinalIgnoreCase)))
                    {
                        continue;
                    }

                    units += batch.Quantity;
                }
            }
        }

        return units;
    }

    private bool ShelfHoldsMatchingStock(ShelfState shelf, string itemId, CosItemCategory? category)
    {
        // With no item and no category, every shelf matches.
        if (string.IsNullOrWhiteSpace(itemId) && !category.HasValue)
        {
            return true;
        }

        return services.Store.EnumerateShelfBatches(shelf).Any(entry => entry.Batch.Quantity > 0
            && (string.IsNullOrWhiteSpace(itemId) || IsSameItem(itemId, entry.Item))
            && (!category.HasValue || entry.Item.Category == category.Value));
    }

    private bool ItemMatches(string stockItemId, string actionItemId, CosItemCategory? category)
    {
        // The action's item id is compared with the stock id, then with the resolved item's own
        // id, qualified id and object id.
        if (!string.IsNullOrWhiteSpace(actionItemId) && !actionItemId.Equals(stockItemId, StringComparison.OrdinalIgnoreCase)
            && !(services.Store.TryResolveStockItemDef(stockItemId, out CosItemDef? resolved) && resolved is not null && IsSameItem(actionItemId, resolved)))
        {
            return false;
        }

        // With a category set, a stock id that cannot be resolved never matches.
        if (category.HasValue)
        {
            return services.Store.TryResolveStockItemDef(stockItemId, out CosItemDef? item) && item is not null && item.Category == category.Value;
        }

        return true;
    }

    private static bool IsSameItem(string itemId, CosItemDef item)
    {
        // Any one of the three ids matching, ignoring case, is enough.
        return itemId.Equals(item.Id, StringComparison.OrdinalIgnoreCase)
            || itemId.Equals(item.QualifiedItemId, StringComparison.OrdinalIgnoreCase)
            || itemId.Equals(item.StardewObjectId, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A blank requirement matches anything.
    /// </summary>
    private static bool Matches(string required, string? actual)
    {
        return string.IsNullOrWhiteSpace(required) || required.Equals(actual ?? "", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsTrigger(EffectDef effect, string trigger)
    {
        return effect.Trigger.Equals(trigger, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A stable roll from 0 to 99 for one customer, effect and hook, so a chance decides the same
    /// way each time the hook asks again.
    /// </summary>
    private static int RollPercent(string customerId, string effectId, string hook)
    {
        // The date's day count is part of the hash, so the same customer, effect and hook can roll
        // differently on another day but the same within one day.
        ulong hash = EffectPlanCacheAlgorithms.ComputeOrdinalIgnoreCaseSequenceFingerprint(new[] { customerId, effectId, hook, Game1.Date.TotalDays.ToString() });
        // The remainder of the 64-bit hash gives the range 0 to 99.
        return (int)(hash % 100UL);
    }

    /// <summary>
    /// Hooks without a customer pass null, and nothing is recorded.
    /// </summary>
    private static void MarkTriggered(MirrorCustomerState? state, ActiveEffect active)
    {
        if (state is null)
        {
            return;
        }

        // These ids feed the once-per-customer checks and the satisfaction check at the demand
        // reveal.
        AddDistinct(state.TriggeredEffectIds, active.Effect.Id);
        AddDistinct(state.TriggeredPosterIds, active.SourcePosterId);
    }

    private static void AddDistinct(List<string> list, string value)
    {
        // Blank values are never stored; duplicates are compared ignoring case.
        if (!string.IsNullOrWhiteSpace(value) && !list.Contains(value, StringComparer.OrdinalIgnoreCase))
        {
            list.Add(value);
        }
    }

    private IEnumerable<(EffectDef Effect, EffectRefDef Reference)> GetPosterEffects(PosterDef poster)
    {
        // Effect ids missing from the game data are skipped without notice.
        foreach (EffectRefDef reference in poster.EffectRefs)
        {
            if (services.Data.Effects.TryGetValue(reference.EffectId, out EffectDef? effect) && effect is not null)
            {
                yield return (effect, reference);
            }
        }
    }

    private IReadOnlyList<string> GetPosterLocations(PosterDef poster)
    {
        // Falls back to the open stores when the poster is not hung anywhere.
        IReadOnlyList<string> locations = services.Posters.GetActivePosterLocations(poster.Id);
        return locations.Count > 0 ? locations : GetOpenStoreLocations();
    }

    private IReadOnlyList<string> GetOpenStoreLocations()
    {
        // Merges both lists of store names; blanks are dropped and the first spelling of each name
        // is kept.
        return services.Save.Current.OpenStores
            .Select(store => store.LocationName)
            .Concat(services.Save.Current.OpenedStoreLocationNames)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// The effects now on, rebuilt when the poster state revision or the set of unlocked customer
    /// and shelf effects changes; checked at most once per tick.
    /// </summary>
    private IReadOnlyList<ActiveEffect> GetPlan()
    {
        // Within one tick every hook reuses the plan, even if posters or shelves change during
        // that tick.
        int tick = Game1.ticks;
        if (planRevision is not null && planValidationTick == tick)
        {
            return plan;
        }

        // The unlocked ids and the shelves with effects are gathered before the check because
        // their fingerprint is part of the revision.
        List<string> unlocked = GetUnlockedCustomerEffectIds();
        List<ShelfState> effectShelves = services.Save.Current.Shelves.Where(shelf => shelf.EffectIds.Count > 0).ToList();
        // Each shelf adds its instance id, location and effect ids, so moving a shelf or changing
        // its effects changes the fingerprint and forces a rebuild.
        ulong customerFingerprint = EffectPlanCacheAlgorithms.ComputeOrdinalIgnoreCaseSequenceFingerprint(
            unlocked.Concat(effectShelves.SelectMany(shelf => shelf.EffectIds.Prepend(shelf.LocationName).Prepend(shelf.InstanceId))));
        EffectPlanStateRevision revision = new(services.Posters.GetEffectStateRevision(), customerFingerprint);
        // The tick is recorded before the comparison so an unchanged revision is not checked again
        // this tick.
        planValidationTick = tick;
        // Record equality compares both parts, so a change in either the poster revision or the
        // fingerprint rebuilds the plan.
        if (planRevision == revision)
        {
            return plan;
        }

        List<ActiveEffect> built = [];
        foreach (string posterId in services.Posters.GetActivePosterIds())
        {
            if (!services.Data.Posters.TryGetValue(posterId, out PosterDef? poster) || poster is null)
            {
                continue;
            }

            IReadOnlyList<string> locations = services.Posters.GetActivePosterLocations(posterId);
            // A poster with no rack location contributes nothing.
            if (locations.Count == 0)
            {
                continue;
            }

            foreach ((EffectDef effect, EffectRefDef reference) in GetPosterEffects(poster))
            {
                // Each required mechanic must be active in at least one of the poster's locations,
                // not necessarily all in the same one.
                if (AreRequiredMechanicsActive(effect, locations))
                {
                    built.Add(new ActiveEffect(effect, reference, poster.Id, "", locations));
                }
            }
        }

        foreach (string effectId in unlocked)
        {
            if (services.Data.Effects.TryGetValue(effectId, out EffectDef? effect) && effect is not null
                && AreRequiredMechanicsActive(effect, GetOpenStoreLocations()))
            {
                // Unlocked effects get no locations, so they apply in every location; their
                // mechanics are checked against the open stores.
                built.Add(new ActiveEffect(effect, null, "", "", Array.Empty<string>()));
            }
        }

        foreach (ShelfState shelf in effectShelves)
        {
            // The same id listed twice on one shelf is added once; the same id on two shelves
            // gives two entries with different keys.
            foreach (string effectId in shelf.EffectIds.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (services.Data.Effects.TryGetValue(effectId, out EffectDef? effect) && effect is not null)
                {
                    built.Add(new ActiveEffect(effect, null, "", shelf.InstanceId, new[] { shelf.LocationName }));
                }
            }
        }

        // Lower priority numbers act first, so a later multiplier sees an earlier addition.
        plan = built.OrderBy(active => active.Effect.Priority).ThenBy(active => active.Effect.Id, StringComparer.OrdinalIgnoreCase).ToList();
        // The list is sorted with a stable sort, so entries with the same priority and id keep the
        // order posters, unlocks, shelves.
        planRevision = revision;
        return plan;
    }

    private bool AreRequiredMechanicsActive(EffectDef effect, IReadOnlyList<string> locations)
    {
        // An effect with no required mechanics always passes.
        return effect.RequiredMechanicIds.Length == 0
            || effect.RequiredMechanicIds.All(mechanicId =>
                locations.Any(location => services.ShopProfiles.IsMechanicActiveInBranch(mechanicId, location)));
    }

    private List<string> GetUnlockedCustomerEffectIds()
    {
        // Viewer-scope and save-wide unlocks are merged; blanks are dropped and each id is kept
        // once.
        return services.ProgressScopes.GetForViewer().UnlockedCustomerEffectIds
            .Concat(services.Save.Current.UnlockedCustomerEffectIds)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// One source of one effect: a poster with its rack locations, an unlocked effect with none, or
    /// a shelf with its own location.
    /// </summary>
    private sealed record ActiveEffect(
        EffectDef Effect,
        EffectRefDef? Reference,
        string SourcePosterId,
        string ShelfInstanceId,
        IReadOnlyList<string> LocationNames)
    {
        /// <summary>
        /// The key includes the poster and shelf, so the same effect from two posters is tracked
        /// separately at day start.
        /// </summary>
        public string Key => $"{Effect.Id}|{SourcePosterId}|{ShelfInstanceId}";
    }
}
