/*
 * Runs the day-level shop simulation. It builds a per-day market demand snapshot and a per-store
 * pool of customer intents from demand profiles, hands those intents to mirror customers one at a
 * time, and records traffic, demand, visits, purchases, revenue and failures into a per-day
 * feedback entry in the save. Customer events go through a nested rule engine: registered poster
 * rules write commands into a pooled buffer, and the engine ranks them and applies them to the
 * customer's intent queue, flags and counters. OnSaveLoaded must run before the save-backed lists
 * are used, since it replaces null lists. Seeds come from the game id, the day and string keys, so
 * pools, shuffles and weighted picks repeat for the same inputs.
 */
using System.Diagnostics;
using CommercializationOfStardewValley.Models;
using StardewModdingAPI;
using StardewValley;

namespace CommercializationOfStardewValley.Services;

public sealed class ShopSimulationService
{
    /// <summary>
    /// Upper bound on idle ShopRuleContext objects kept for reuse. When Publish hands a context
    /// back while eight are already pooled, that context is dropped and left to the garbage
    /// collector.
    /// </summary>
    private const int MaxPooledRuleContexts = 8;
    /// <summary>
    /// Written into the save's simulation data by NormalizeSaveState on each save load.
    /// </summary>
    public const int CurrentSchemaVersion = 1;
    /// <summary>
    /// Resolve drops further AddIntentCommand entries once a customer's pending intent list holds
    /// this many items.
    /// </summary>
    public const int MaxIntentsPerCustomer = 16;
    /// <summary>
    /// Chain-depth limit. The engine returns an empty resolution for events whose depth is at or
    /// above 8, and Resolve ignores replacement or added intents whose ChainDepth exceeds it. Rules
    /// set a new intent's depth to the event's depth plus one, so chains stop growing at the limit.
    /// </summary>
    public const int MaxIntentChainDepth = 8;
    /// <summary>
    /// Command budget for one published event. The engine stops asking further rules once the
    /// buffer reaches 64 commands, and it passes at most 64 to Resolve.
    /// </summary>
    public const int MaxCommandsPerEvent = 64;

    private readonly ServiceHub services;
    private readonly ShopRuleEngine rules;
    /// <summary>
    /// Plain Stack with no locking. Publish pops a context from it or allocates one, and pushes the
    /// context back after ResetForPool.
    /// </summary>
    private readonly Stack<ShopRuleContext> ruleContextPool = new();

    /// <summary>
    /// Builds the store index and the rule engine, then registers the five poster rules.
    /// Registration order only matters between rules of equal priority. These five have distinct
    /// priorities (300, 260, 240, 200, 180), so their evaluation order follows priority alone.
    /// </summary>
    public ShopSimulationService(ServiceHub services)
    {
        this.services = services;
        StoreIndex = new StoreIndexService(services);
        rules = new ShopRuleEngine(services);
        rules.Register(new AppleAddonRule(services));
        rules.Register(new OldPalsFishingRule());
        rules.Register(new SharkAquariumRule(services));
        rules.Register(new FruitBasketBundleRule(services));
        rules.Register(new LegendAquariumRule());
    }

    public StoreIndexService StoreIndex { get; }

    /// <summary>
    /// Order matters here. Pooled contexts and the trigger index are dropped before
    /// NormalizeSaveState fills in null save lists, and the store index is rebuilt last, after the
    /// save state is normalized.
    /// </summary>
    public void OnSaveLoaded()
    {
        ruleContextPool.Clear();
        rules.ResetRuntimeState();
        NormalizeSaveState();
        StoreIndex.Rebuild();
    }

    /// <summary>
    /// Clears the same runtime caches as OnSaveLoaded, but does not touch save data.
    /// </summary>
    public void OnReturnedToTitle()
    {
        ruleContextPool.Clear();
        rules.ResetRuntimeState();
        StoreIndex.Rebuild();
    }

    /// <summary>
    /// Rolls simulation state forward to the current day. A new market snapshot is built when
    /// forced or when the stored market's Day differs from today, and need pools from other days
    /// are then discarded so GetOrCreateNeedPool builds fresh ones. Feedback older than 28 days is
    /// pruned: with today at 100, entries for day 71 and earlier go and day 72 stays.
    /// </summary>
    public void PrepareDay(bool force)
    {
        if (!Context.IsWorldReady) return;
        ShopSimulationSaveData simulation = services.Save.Current.ShopSimulation;
        int today = Game1.Date.TotalDays;
        bool generateMarket = force || simulation.Market.Day != today;
        if (generateMarket)
        {
            simulation.Market = BuildMarketDemandState(today);
            simulation.NeedPools.RemoveAll(pool => pool.Day != today);
        }

        // Trigger counters from other days are removed. The engine's index stores positions into
        // this list, so it is invalidated whenever anything was removed.
        if (simulation.RuleTriggers.RemoveAll(counter => counter.Day != today) > 0)
            rules.InvalidateTriggerIndex();
        simulation.DailyFeedback.RemoveAll(entry => entry.Day < today - 28);
        // The store index is rebuilt only when a new market was generated. A same-day call leaves
        // the index as it is.
        if (generateMarket) StoreIndex.Rebuild();
        // Creates today's feedback entry if it is missing; the returned value is not used.
        GetFeedback(today);
    }

    /// <summary>
    /// Pops the front intent from today's pool for the store, creating the pool on first request.
    /// PrepareDay(false) runs first, so a day change discards yesterday's pools before the lookup.
    /// Returns null outside a loaded world or when the pool is empty. Each taken intent moves one
    /// unit from Remaining to ConsumedCount, so their sum stays fixed, and it adds one to actual
    /// demand for the intent's category.
    /// </summary>
    public CustomerIntent? TakeDailyIntent(string storeId)
    {
        if (!Context.IsWorldReady) return null;
        PrepareDay(false);
        DailyNeedPool pool = GetOrCreateNeedPool(storeId);
        if (pool.Remaining.Count == 0) return null;
        CustomerIntent intent = pool.Remaining[0];
        pool.Remaining.RemoveAt(0);
        pool.ConsumedCount++;
        DailyShopFeedback feedback = GetFeedback(pool.Day);
        Increment(feedback.ActualDemandByCategory, intent.TargetCategoryId);
        return intent;
    }

    /// <summary>
    /// Turns an intent into a concrete need. The profile is looked up by DemandProfileId first.
    /// Failing that, the first profile whose DemandGroupId matches ignoring case is used, and
    /// dictionary order decides between profiles that share a group.
    /// </summary>
    public CustomerNeedState CreateNeed(CustomerIntent intent)
    {
        CustomerDemandProfileDef? profile = null;
        if (!string.IsNullOrWhiteSpace(intent.DemandProfileId))
            services.Data.CustomerDemandProfiles.TryGetValue(intent.DemandProfileId, out profile);
        if (profile == null && !string.IsNullOrWhiteSpace(intent.DemandGroupId))
            profile = services.Data.CustomerDemandProfiles.Values.FirstOrDefault(candidate => candidate.DemandGroupId.Equals(intent.DemandGroupId, StringComparison.OrdinalIgnoreCase));

        // The target category is the profile's first accepted category; otherwise the intent's
        // TargetCategoryId parsed ignoring case; otherwise General.
        CosItemCategory category = CosItemCategory.General;
        if (profile != null && profile.AcceptedCategories.Length != 0)
            category = profile.AcceptedCategories[0];
        else if (!Enum.TryParse(intent.TargetCategoryId, true, out category))
            category = CosItemCategory.General;
        // A specific TargetItemId narrows the accepted items to that one id. Otherwise the
        // profile's list is copied, or an empty array is used when there is no profile.
        string[] acceptedItems = string.IsNullOrWhiteSpace(intent.TargetItemId)
            ? profile?.AcceptedItemIds.ToArray() ?? Array.Empty<string>()
            : new[] { intent.TargetItemId };
        // Without a profile, the accepted categories are just the target category, the purchase
        // limit is 2 and the generic category text key is used. Entertainment intents always use
        // the aquarium key. MaxPurchaseCount is at least 1 even when a profile's base is 0 or
        // negative.
        return new CustomerNeedState
        {
            TargetCategory = category,
            AcceptedCategories = profile?.AcceptedCategories.ToArray() ?? new[] { category },
            TargetItemId = intent.TargetItemId,
            AcceptedItemIds = acceptedItems,
            RequiredStorageState = profile?.RequiredStorageState ?? "",
            MaxPurchaseCount = Math.Max(1, profile?.BaseMaxPurchaseCount ?? 2),
            DemandProfileId = profile?.Id ?? intent.DemandProfileId,
            DemandGroupId = profile?.DemandGroupId ?? intent.DemandGroupId,
            TextKey = intent.Type == CustomerIntentType.UseEntertainment
                ? "customer.need.aquarium"
                : profile?.TimeSpeechKeys.FirstOrDefault() ?? "customer.need.category"
        };
    }

    /// <summary>
    /// Builds a follow-up intent from a need, the reverse of CreateNeed. A productForm of
    /// AquariumVisit (any case) gives an entertainment intent with one attempt that leaves on
    /// failure. Otherwise the type is PurchaseItem when the need names an item and PurchaseCategory
    /// when it does not, with two attempts and checkout on failure. The category is stored as its
    /// enum name so that CreateNeed can parse it back.
    /// </summary>
    public CustomerIntent CreateIntent(CustomerNeedState need, string sourceId, string productForm = "")
    {
        bool aquarium = productForm.Equals("AquariumVisit", StringComparison.OrdinalIgnoreCase);
        return new CustomerIntent
        {
            Type = aquarium ? CustomerIntentType.UseEntertainment : string.IsNullOrWhiteSpace(need.TargetItemId)
                ? CustomerIntentType.PurchaseCategory
                : CustomerIntentType.PurchaseItem,
            TargetCategoryId = need.TargetCategory.ToString(),
            TargetItemId = need.TargetItemId,
            DemandProfileId = need.DemandProfileId,
            DemandGroupId = need.DemandGroupId,
            SourceId = sourceId,
            MaxAttempts = aquarium ? 1 : 2,
            FailurePolicy = aquarium ? IntentFailurePolicy.Leave : IntentFailurePolicy.Checkout
        };
    }

    /// <summary>
    /// Binds the first intent to a new customer and counts the customer as traffic for today.
    /// Traffic is counted under day -1 when no world is loaded. Memory and trace are created when
    /// null.
    /// </summary>
    public void InitializeCustomer(MirrorCustomerState customer, CustomerIntent intent)
    {
        customer.Memory ??= new CustomerMemory();
        customer.DecisionTrace ??= new DecisionTrace();
        customer.CurrentIntent = intent;
        // PlannedPurchaseCount is reset from VisitPurchaseLimit on every call, with a floor of 1.
        // TotalGeneratedIntents is only raised to at least 1 and keeps any higher value.
        customer.Memory.PlannedPurchaseCount = Math.Max(1, customer.VisitPurchaseLimit);
        customer.Memory.TotalGeneratedIntents = Math.Max(1, customer.Memory.TotalGeneratedIntents);
        customer.DecisionTrace.CustomerId = customer.Id;
        customer.DecisionTrace.CustomerType = customer.RealNpcName;
        customer.DecisionTrace.PlannedPurchaseCount = customer.Memory.PlannedPurchaseCount;
        customer.DecisionTrace.CurrentIntentId = intent.Id;
        customer.DecisionTrace.IntentSource = intent.SourceId;
        DailyShopFeedback feedback = GetFeedback(Context.IsWorldReady ? Game1.Date.TotalDays : -1);
        feedback.ActualTraffic++;
        // CustomerCreated is published before the forced-intent check below. An intent that a rule
        // queues at the front with IsForced during this event therefore takes over at once.
        Publish(ShopEventType.CustomerCreated, customer, null, "", 0);
        // A forced intent at the head of the queue displaces the daily intent. The forced intent
        // becomes current and the daily intent is appended to the back of the queue to be served
        // later. The need, the profile ids and the purchase cap are then rebuilt from the forced
        // intent through the effects service.
        if (customer.Memory.PendingIntents.Count > 0 && customer.Memory.PendingIntents[0].IsForced)
        {
            CustomerIntent forced = customer.Memory.PendingIntents[0];
            customer.Memory.PendingIntents.RemoveAt(0);
            customer.Memory.PendingIntents.Add(intent);
            customer.CurrentIntent = forced;
            customer.Need = services.Effects.ApplyDemandSelect(CreateNeed(forced));
            customer.DemandProfileId = customer.Need.DemandProfileId;
            customer.DemandGroupId = customer.Need.DemandGroupId;
            customer.MaxPurchaseCount = Math.Max(1, customer.Need.MaxPurchaseCount);
            UpdateTraceIntent(customer, forced);
        }
    }

    /// <summary>
    /// Queued intents win over the store's daily pool. The head of PendingIntents is served first,
    /// and the customer draws from the pool only when the queue is empty. Only pool draws add to
    /// TotalGeneratedIntents, because rule-queued intents were counted when Resolve queued them.
    /// Returns null when both sources are empty.
    /// </summary>
    public CustomerIntent? TakeNextCustomerIntent(MirrorCustomerState customer, string storeId)
    {
        customer.Memory ??= new CustomerMemory();
        if (customer.Memory.PendingIntents.Count > 0)
        {
            CustomerIntent pending = customer.Memory.PendingIntents[0];
            customer.Memory.PendingIntents.RemoveAt(0);
            customer.CurrentIntent = pending;
            // Chain depth follows the served intent, so later Publish calls for this customer
            // carry that depth into the rule context and against the engine's depth limit.
            customer.Memory.IntentChainDepth = pending.ChainDepth;
            UpdateTraceIntent(customer, pending);
            return pending;
        }

        CustomerIntent? generated = TakeDailyIntent(storeId);
        if (generated != null)
        {
            customer.CurrentIntent = generated;
            customer.Memory.IntentChainDepth = generated.ChainDepth;
            customer.Memory.TotalGeneratedIntents++;
            UpdateTraceIntent(customer, generated);
        }
        return generated;
    }

    /// <summary>
    /// Fills a pooled context from the customer, the optional shelf and item, the day (-1 without a
    /// world) and the active poster ids, then hands it to the rule engine. The finally block resets
    /// and returns the context even when a rule throws. The resolution is a separate object, so the
    /// context can go back to the pool before the caller reads it.
    /// </summary>
    public ShopRuleResolution Publish(ShopEventType eventType, MirrorCustomerState customer,
        ShelfState? shelf = null, string itemId = "", int quantity = 0)
    {
        ShopRuleContext context = ruleContextPool.Count > 0 ? ruleContextPool.Pop() : new ShopRuleContext();
        context.Initialize(eventType, Context.IsWorldReady ? Game1.Date.TotalDays : -1, customer.LocationName,
            customer.Id, customer.RealNpcName, customer.DemandProfileId, customer.CurrentIntent?.Id ?? "",
            shelf?.InstanceId ?? "", itemId, quantity, customer.Memory?.IntentChainDepth ?? 0,
            services.Posters.GetActivePosterIdSet(), customer.Memory?.CompletedPurchaseCount ?? 0);
        try
        {
            return rules.Publish(context, customer);
        }
        finally
        {
            context.ResetForPool();
            if (ruleContextPool.Count < MaxPooledRuleContexts)
                ruleContextPool.Push(context);
        }
    }

    /// <summary>
    /// Runs only in debug mode. It replaces the shelf candidate list with at most the first 12
    /// candidates in the order given. Each candidate carries a score component and a negated path
    /// component: score 8.5 with path 3 records 8.5 and -3, and a TotalScore of 8.5.
    /// </summary>
    public void RecordShelfCandidates(MirrorCustomerState customer, IEnumerable<(ShelfState Shelf, float Score, int Path)> candidates, string selectedShelfId)
    {
        if (!services.Config.DebugMode) return;
        customer.DecisionTrace ??= new DecisionTrace { CustomerId = customer.Id };
        customer.DecisionTrace.ShelfCandidates = candidates.Take(12).Select(candidate => new DecisionCandidateTrace
        {
            CandidateId = candidate.Shelf.InstanceId,
            TotalScore = candidate.Score,
            Components = new List<DecisionScoreComponent>
            {
                new() { SourceId = "item-score", Amount = candidate.Score },
                new() { SourceId = "path-length", Amount = -candidate.Path }
            }
        }).ToList();
        customer.DecisionTrace.SelectedShelfId = selectedShelfId;
    }

    /// <summary>
    /// Runs only in debug mode and keys each entry as shelfId:itemId. Re-scoring the same key
    /// removes the older entry and appends the new one at the end. Only the newest 24 are kept:
    /// with 26 entries, the first 2 are removed. Because of the early return, the ItemCandidates
    /// feedback counter also only rises in debug mode.
    /// </summary>
    public void RecordItemScore(MirrorCustomerState customer, string shelfId, string itemId, float total, IEnumerable<DecisionScoreComponent> components)
    {
        if (!services.Config.DebugMode) return;
        customer.DecisionTrace ??= new DecisionTrace { CustomerId = customer.Id };
        customer.DecisionTrace.ItemCandidates.RemoveAll(candidate => candidate.CandidateId.Equals(shelfId + ":" + itemId, StringComparison.OrdinalIgnoreCase));
        customer.DecisionTrace.ItemCandidates.Add(new DecisionCandidateTrace { CandidateId = shelfId + ":" + itemId, TotalScore = total, Components = components.ToList() });
        if (customer.DecisionTrace.ItemCandidates.Count > 24)
            customer.DecisionTrace.ItemCandidates.RemoveRange(0, customer.DecisionTrace.ItemCandidates.Count - 24);
        Increment(GetFeedback(Game1.Date.TotalDays).ItemCandidates, itemId);
    }

    /// <summary>
    /// Adds the shelf id to the customer's visited ids and bumps that shelf's visit count in
    /// today's feedback.
    /// </summary>
    public void RecordShelfVisit(MirrorCustomerState customer, ShelfState shelf)
    {
        customer.Memory ??= new CustomerMemory();
        customer.Memory.VisitedShelfIds.Add(shelf.InstanceId);
        Increment(GetFeedback(Game1.Date.TotalDays).ShelfVisits, shelf.InstanceId);
    }

    /// <summary>
    /// A quantity below 1 counts as 1, both in the customer's completed purchases and in today's
    /// per-item purchases, so a quantity of 0 still adds one. CompletedPurchaseCount feeds the
    /// context of later Publish calls.
    /// </summary>
    public void RecordPurchase(MirrorCustomerState customer, CustomerCartItem item)
    {
        customer.Memory ??= new CustomerMemory();
        customer.Memory.PurchasedItemIds.Add(item.ItemId);
        customer.Memory.CompletedPurchaseCount += Math.Max(1, item.Quantity);
        customer.DecisionTrace ??= new DecisionTrace { CustomerId = customer.Id };
        customer.DecisionTrace.SelectedItemId = item.ItemId;
        Increment(GetFeedback(Game1.Date.TotalDays).ItemPurchases, item.ItemId, Math.Max(1, item.Quantity));
    }

    /// <summary>
    /// Negative amounts are clamped to 0, so the revenue totals only grow.
    /// </summary>
    public void RecordEntertainmentRevenue(int amount) =>
        GetFeedback(Game1.Date.TotalDays).EntertainmentRevenue += Math.Max(0, amount);

    public void RecordProductRevenue(int amount) =>
        GetFeedback(Game1.Date.TotalDays).ProductRevenue += Math.Max(0, amount);

    /// <summary>
    /// Overwrites the trace's last failure reason. The day's count for that reason rises unless the
    /// reason is blank, because Increment ignores blank keys.
    /// </summary>
    public void RecordFailure(MirrorCustomerState customer, string reason)
    {
        customer.DecisionTrace ??= new DecisionTrace { CustomerId = customer.Id };
        customer.DecisionTrace.PurchaseFailureReason = reason;
        Increment(GetFeedback(Game1.Date.TotalDays).FailureReasons, reason);
    }

    /// <summary>
    /// Writes one Info line per saved mirror customer. A filter keeps customers whose id starts
    /// with it, or whose NPC name equals it, both ignoring case. Customers without a trace print
    /// the empty fields of a fresh DecisionTrace.
    /// </summary>
    public void LogDecisionTraces(string customerFilter = "")
    {
        IEnumerable<MirrorCustomerState> customers = services.Save.Current.MirrorCustomers;
        if (!string.IsNullOrWhiteSpace(customerFilter))
            customers = customers.Where(customer => customer.Id.StartsWith(customerFilter, StringComparison.OrdinalIgnoreCase) ||
                customer.RealNpcName.Equals(customerFilter, StringComparison.OrdinalIgnoreCase));
        foreach (MirrorCustomerState customer in customers)
        {
            DecisionTrace trace = customer.DecisionTrace ?? new DecisionTrace();
            services.Monitor.Log($"COS decision trace: customer={customer.Id}, npc={customer.RealNpcName}, intent={trace.CurrentIntentId}, source={trace.IntentSource}, shelf={trace.SelectedShelfId}, item={trace.SelectedItemId}, failure={trace.PurchaseFailureReason}, rules={string.Join(',', trace.TriggeredRuleIds)}, commands={string.Join(',', trace.ProducedCommands)}", LogLevel.Info);
        }
    }

    /// <summary>
    /// Logs the feedback for today, or for day -1 outside a world, creating the entry if needed.
    /// Visits, candidates and purchases are summed over all keys. The dictionaries shown through
    /// Format list only their 12 largest entries.
    /// </summary>
    public void LogDailyFeedback()
    {
        DailyShopFeedback feedback = GetFeedback(Context.IsWorldReady ? Game1.Date.TotalDays : -1);
        services.Monitor.Log($"COS daily feedback: day={feedback.Day}, expectedTraffic={feedback.ExpectedTraffic}, actualTraffic={feedback.ActualTraffic}, expectedDemand={Format(feedback.ExpectedDemandByCategory)}, actualDemand={Format(feedback.ActualDemandByCategory)}, visits={feedback.ShelfVisits.Values.Sum()}, candidates={feedback.ItemCandidates.Values.Sum()}, purchases={feedback.ItemPurchases.Values.Sum()}, failures={Format(feedback.FailureReasons)}, rules={Format(feedback.RuleTriggers)}, productRevenue={feedback.ProductRevenue}, entertainmentRevenue={feedback.EntertainmentRevenue}", LogLevel.Info);
    }

    /// <summary>
    /// Checks the store index and the saved need pools for consistency. It returns true when every
    /// check passes; otherwise it logs all failures joined by semicolons and returns false. For
    /// each pool it checks that Remaining plus ConsumedCount stays within ExpectedCustomerCount,
    /// that the remaining intent ids are unique ignoring case, and that no remaining intent exceeds
    /// MaxIntentChainDepth. The seed check calls StableSeed twice with the same inputs and expects
    /// equal results.
    /// </summary>
    public bool RunRuntimeSelfTests()
    {
        List<string> errors = new();
        // Rebuilding first means the checks compare a freshly built index against the save.
        StoreIndex.Rebuild();
        foreach (ShelfState shelf in services.Save.Current.Shelves)
        {
            if (!StoreIndex.TryGetSummary(shelf.InstanceId, out ShelfSummary? summary) || summary == null)
            {
                errors.Add("missing-summary:" + shelf.InstanceId);
                continue;
            }
            // Negative batch quantities count as 0: batches of 5, 3 and -2 give 8, which must
            // equal the summary's TotalItemCount.
            int loadedStock = services.Store.GetShelfSlot(shelf).Batches.Sum(batch => Math.Max(0, batch.Quantity));
            if (summary.TotalItemCount != loadedStock) errors.Add($"stock-mismatch:{shelf.InstanceId}:{summary.TotalItemCount}!={loadedStock}");
            // Adjacency must be mutual: every neighbour listed for this shelf must also list this
            // shelf, ignoring case.
            foreach (string adjacentId in StoreIndex.GetAdjacentShelfIds(shelf.InstanceId))
            {
                bool symmetric = StoreIndex.GetAdjacentShelfIds(adjacentId).Contains(shelf.InstanceId, StringComparer.OrdinalIgnoreCase);
                if (!symmetric) errors.Add("asymmetric-adjacency:" + shelf.InstanceId + ":" + adjacentId);
            }
        }
        foreach (DailyNeedPool pool in services.Save.Current.ShopSimulation.NeedPools)
        {
            if (pool.Remaining.Count + pool.ConsumedCount > pool.ExpectedCustomerCount) errors.Add("pool-overflow:" + pool.StoreId);
            if (pool.Remaining.Select(intent => intent.Id).Distinct(StringComparer.OrdinalIgnoreCase).Count() != pool.Remaining.Count) errors.Add("pool-duplicate-intent:" + pool.StoreId);
            if (pool.Remaining.Any(intent => intent.ChainDepth > MaxIntentChainDepth)) errors.Add("pool-chain-depth:" + pool.StoreId);
        }
        int first = ShopSimulationAlgorithms.StableSeed(Game1.uniqueIDForThisGame, Game1.Date.TotalDays, "runtime", "test");
        int second = ShopSimulationAlgorithms.StableSeed(Game1.uniqueIDForThisGame, Game1.Date.TotalDays, "runtime", "test");
        if (first != second) errors.Add("deterministic-seed");
        if (errors.Count == 0)
        {
            services.Monitor.Log($"COS shop simulation runtime tests passed: shelves={services.Save.Current.Shelves.Count}, pools={services.Save.Current.ShopSimulation.NeedPools.Count}, indexVersion={StoreIndex.Version}.", LogLevel.Info);
            return true;
        }
        services.Monitor.Log("COS shop simulation runtime tests failed: " + string.Join(';', errors), LogLevel.Error);
        return false;
    }

    /// <summary>
    /// Times repeated candidate-shelf queries against the store index. One need is built per demand
    /// profile, and the queries cycle through them by loop index modulo their count. The loop count
    /// is clamped to 1..100000. The log reports elapsed time, bytes allocated on this thread
    /// between the two readings, and average candidates per query. An empty location name falls
    /// back to the current location. With no profiles, nothing is measured or logged.
    /// </summary>
    public void RunPerformanceProbe(string locationName, int iterations = 1000)
    {
        if (string.IsNullOrWhiteSpace(locationName)) locationName = Game1.currentLocation?.NameOrUniqueName ?? "";
        List<CustomerNeedState> needs = services.Data.CustomerDemandProfiles.Values.Select(profile => new CustomerNeedState
        {
            TargetCategory = profile.AcceptedCategories.FirstOrDefault(),
            AcceptedCategories = profile.AcceptedCategories.ToArray(),
            AcceptedItemIds = profile.AcceptedItemIds.ToArray(),
            RequiredStorageState = profile.RequiredStorageState
        }).ToList();
        if (needs.Count == 0) return;
        long before = GC.GetAllocatedBytesForCurrentThread();
        Stopwatch stopwatch = Stopwatch.StartNew();
        long candidates = 0;
        for (int i = 0; i < Math.Clamp(iterations, 1, 100000); i++)
            candidates += StoreIndex.GetCandidateShelves(locationName, needs[i % needs.Count]).Count;
        stopwatch.Stop();
        long allocated = GC.GetAllocatedBytesForCurrentThread() - before;
        double avgCandidates = candidates / (double)Math.Max(1, iterations);
        services.Monitor.Log($"COS shop simulation performance: location={locationName}, shelves={StoreIndex.GetShelves(locationName, false).Count}, iterations={iterations}, elapsedMs={stopwatch.Elapsed.TotalMilliseconds:0.###}, allocatedBytes={allocated}, avgCandidates={avgCandidates:0.###}, indexVersion={StoreIndex.Version}.", LogLevel.Info);
    }

    /// <summary>
    /// Picks among the top of a score list that is already ordered, rather than always taking the
    /// best. A single entry returns 0 without seeding. The band covers the first 4 entries, or
    /// fewer for shorter lists. The seed combines the game id, the day, the customer id, the phase
    /// and the current intent id, so the same inputs on the same day give the same pick.
    /// </summary>
    public int SelectWeightedCandidateIndex(MirrorCustomerState customer, IReadOnlyList<float> orderedScores, string phase)
    {
        if (orderedScores.Count <= 1) return 0;
        int band = Math.Min(4, orderedScores.Count);
        int seed = ShopSimulationAlgorithms.StableSeed(Game1.uniqueIDForThisGame, Game1.Date.TotalDays, customer.Id, phase + ":" + customer.CurrentIntent?.Id);
        return ShopSimulationAlgorithms.SelectWeightedTopIndex(orderedScores, seed, band, 2.5f);
    }

    /// <summary>
    /// Returns today's pool for the store, matched ignoring case, or builds one. The pool size is
    /// 12 plus one per 15 points of the traffic FinalScore, integer-divided and clamped to 12..100.
    /// A score of 200 gives 12 + 13 = 25; any score of 1320 or more gives 100.
    /// </summary>
    private DailyNeedPool GetOrCreateNeedPool(string storeId)
    {
        int today = Game1.Date.TotalDays;
        ShopSimulationSaveData simulation = services.Save.Current.ShopSimulation;
        DailyNeedPool? existing = simulation.NeedPools.FirstOrDefault(pool => pool.Day == today && pool.StoreId.Equals(storeId, StringComparison.OrdinalIgnoreCase));
        if (existing != null) return existing;

        int expected = Math.Clamp(12 + (services.Save.Current.CustomerTraffic.FinalScore / 15), 12, 100);
        // Called with the pool size before BuildDailyIntents, which reads family ids and shares
        // from the same store service.
        services.Store.EnsureDailyMarketFamilyDemand(expected);
        // The seed depends on the game id, the day and the store id, so the same store on the same
        // day shuffles its pool the same way when the profile data is unchanged.
        int seed = ShopSimulationAlgorithms.StableSeed(Game1.uniqueIDForThisGame, today, storeId, "daily-need-pool");
        DailyNeedPool pool = new()
        {
            Day = today,
            StoreId = storeId,
            ExpectedCustomerCount = expected,
            Seed = seed,
            Remaining = BuildDailyIntents(expected, seed)
        };
        // Once the pool is added, each market category's planned count rises by the number of
        // intents that target it; categories missing from the market are skipped. Expected traffic
        // and per-category demand go into today's feedback, so the pools of several stores on one
        // day add up in one entry.
        simulation.NeedPools.Add(pool);
        foreach (IGrouping<string, CustomerIntent> group in pool.Remaining.GroupBy(intent => intent.TargetCategoryId, StringComparer.OrdinalIgnoreCase))
        {
            CategoryDemandState? demand = simulation.Market.Categories.FirstOrDefault(candidate => candidate.CategoryId.Equals(group.Key, StringComparison.OrdinalIgnoreCase));
            if (demand != null) demand.PlannedCount += group.Count();
        }
        DailyShopFeedback feedback = GetFeedback(today);
        feedback.ExpectedTraffic += expected;
        foreach (CustomerIntent intent in pool.Remaining)
            Increment(feedback.ExpectedDemandByCategory, intent.TargetCategoryId);
        return pool;
    }

    /// <summary>
    /// Splits the pool size across demand profiles by weight, then shuffles. Profiles are sorted by
    /// id so the allocation does not depend on dictionary order. A profile's weight is its family's
    /// share divided by the number of profiles in that family, times the mean of its rule weights
    /// with negatives counted as 0 (1 when it has none), with a floor of 0.01. Example: share 0.3
    /// over three profiles gives 0.1 each; rule weights 2 and 0 average 1, so the weight stays 0.1.
    /// </summary>
    private List<CustomerIntent> BuildDailyIntents(int expected, int seed)
    {
        List<(CustomerDemandProfileDef Profile, float Weight)> weights = new();
        List<CustomerDemandProfileDef> profiles = services.Data.CustomerDemandProfiles.Values.OrderBy(profile => profile.Id, StringComparer.OrdinalIgnoreCase).ToList();
        // A profile's market family comes from its first accepted category, or General when it has
        // none. The same key is used in the loop below.
        Dictionary<string, int> familyProfileCount = profiles
            .GroupBy(profile => services.Store.GetMarketPlanningFamilyId(profile.AcceptedCategories.FirstOrDefault(CosItemCategory.General)), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Count(), StringComparer.OrdinalIgnoreCase);
        foreach (CustomerDemandProfileDef profile in profiles)
        {
            CosItemCategory category = profile.AcceptedCategories.FirstOrDefault(CosItemCategory.General);
            string marketFamily = services.Store.GetMarketPlanningFamilyId(category);
            float profileShare = services.Store.GetMarketPlanningFamilyShare(category) /
                Math.Max(1, familyProfileCount.GetValueOrDefault(marketFamily, 1));
            float factorLimitedLifestyleWeight = profile.WeightRules.Length == 0
                ? 1f
                : profile.WeightRules.Average(rule => Math.Max(0, rule.Weight));
            weights.Add((profile, Math.Max(0.01f, profileShare * factorLimitedLifestyleWeight)));
        }

        // With no profiles the pool is empty, and TakeDailyIntent returns null for every draw.
        if (weights.Count == 0) return new List<CustomerIntent>();
        List<CustomerIntent> intents = new();
        // AllocateLargestRemainder turns the weights into whole counts for the pool size. Profile
        // i then adds counts[i] identical category intents, in sorted order, before the seeded
        // shuffle mixes them.
        int[] counts = ShopSimulationAlgorithms.AllocateLargestRemainder(weights.Select(entry => entry.Weight).ToList(), expected);
        for (int i = 0; i < weights.Count; i++)
            for (int j = 0; j < counts[i]; j++)
                intents.Add(CreateProfileIntent(weights[i].Profile));
        ShopSimulationAlgorithms.DeterministicShuffle(intents, seed);
        return intents;
    }

    /// <summary>
    /// Builds the day's market snapshot. Each distribution item gets a demand: today's
    /// DailyMarketState demand when one exists, using the highest MarketDemand when an item id
    /// repeats. Otherwise the demand is the category median scaled by DemandPriceWeight clamped to
    /// 0.05..2, and rounded. Both paths have a floor of 1. Heat is demand divided by the category
    /// median (floor 1): median 40 and weight 0.5 give demand 20 and heat 0.5.
    /// </summary>
    private MarketDemandState BuildMarketDemandState(int day)
    {
        MarketDistributionState distribution = services.Store.EnsureMarketDistributionState();
        Dictionary<string, DailyMarketState> dailyByItem = services.Save.Current.DailyMarketStates
            .Where(state => state.Day == day)
            .GroupBy(state => state.ItemId, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.OrderByDescending(state => state.MarketDemand).First())
            .ToDictionary(state => state.ItemId, StringComparer.OrdinalIgnoreCase);
        List<ItemHeatState> heats = new();
        foreach (MarketDistributionItemState item in distribution.Items)
        {
            MarketDistributionCategoryState? category = distribution.Categories.FirstOrDefault(candidate => candidate.Category.Equals(item.Category, StringComparison.OrdinalIgnoreCase));
            int demand = dailyByItem.TryGetValue(item.ItemId, out DailyMarketState? dailyDemand)
                ? Math.Max(1, dailyDemand.MarketDemand)
                : Math.Max(1, (int)MathF.Round(Math.Max(1, category?.DemandMedian ?? 1) * Math.Clamp(item.DemandPriceWeight, 0.05f, 2f)));
            float median = Math.Max(1, category?.DemandMedian ?? 1);
            heats.Add(new ItemHeatState { ItemId = item.ItemId, CategoryId = item.Category, Demand = demand, NormalizedHeat = demand / median });
        }

        // Each category's raw weight is WeightedTopMean over its five highest item demands. Every
        // weight is then divided by the average across categories and clamped to 0.2..5, so 1
        // means an average category. Example: raw weights 10, 20 and 30 average 20 and become 0.5,
        // 1 and 1.5.
        List<CategoryDemandState> categories = new();
        foreach (IGrouping<string, ItemHeatState> group in heats.GroupBy(item => item.CategoryId, StringComparer.OrdinalIgnoreCase))
        {
            float[] top = group.OrderByDescending(item => item.Demand).Take(5)
                .Select(item => (float)item.Demand).ToArray();
            float weight = top.Length == 0 ? 1f : ShopSimulationAlgorithms.WeightedTopMean(top);
            categories.Add(new CategoryDemandState { CategoryId = group.Key, Weight = Math.Max(0.01f, weight) });
        }
        float average = categories.Count == 0 ? 1f : categories.Average(category => category.Weight);
        foreach (CategoryDemandState category in categories)
            category.Weight = Math.Clamp(category.Weight / Math.Max(0.01f, average), 0.2f, 5f);
        // Display items keep at most 20 per category, hottest first, with ties broken by item id
        // ignoring case, so the list order is stable.
        List<ItemHeatState> displayItems = heats.GroupBy(item => item.CategoryId, StringComparer.OrdinalIgnoreCase)
            .SelectMany(group => group.OrderByDescending(item => item.NormalizedHeat).ThenBy(item => item.ItemId, StringComparer.OrdinalIgnoreCase).Take(20))
            .ToList();
        return new MarketDemandState { Day = day, Categories = categories, Items = displayItems };
    }

    /// <summary>
    /// Finds the day's entry by linear search, or appends a new one. Calls that record or log
    /// therefore create the day's entry as a side effect. Day -1 collects anything counted while no
    /// world is loaded.
    /// </summary>
    private DailyShopFeedback GetFeedback(int day)
    {
        ShopSimulationSaveData simulation = services.Save.Current.ShopSimulation;
        DailyShopFeedback? feedback = simulation.DailyFeedback.FirstOrDefault(entry => entry.Day == day);
        if (feedback != null) return feedback;
        feedback = new DailyShopFeedback { Day = day };
        simulation.DailyFeedback.Add(feedback);
        return feedback;
    }

    /// <summary>
    /// Replaces any null simulation lists and dictionaries so later code can read them without null
    /// checks, and stamps the schema version. ExtensionData gets a case-insensitive comparer only
    /// when it is created here; an existing dictionary keeps its own comparer.
    /// </summary>
    private void NormalizeSaveState()
    {
        SaveData save = services.Save.Current;
        save.ShopSimulation ??= new ShopSimulationSaveData();
        ShopSimulationSaveData simulation = services.Save.Current.ShopSimulation;
        simulation.Market ??= new MarketDemandState();
        simulation.NeedPools ??= new();
        simulation.RuleTriggers ??= new();
        simulation.DailyFeedback ??= new();
        simulation.ExtensionData ??= new(StringComparer.OrdinalIgnoreCase);
        simulation.SchemaVersion = CurrentSchemaVersion;
    }

    /// <summary>
    /// Starts a fresh trace section for a new intent. Candidate lists, selections and the failure
    /// reason are cleared. Triggered rule ids and produced commands are left alone, so they build
    /// up across the customer's intents.
    /// </summary>
    private static void UpdateTraceIntent(MirrorCustomerState customer, CustomerIntent intent)
    {
        customer.DecisionTrace ??= new DecisionTrace { CustomerId = customer.Id };
        customer.DecisionTrace.CurrentIntentId = intent.Id;
        customer.DecisionTrace.IntentSource = intent.SourceId;
        customer.DecisionTrace.ShelfCandidates.Clear();
        customer.DecisionTrace.ItemCandidates.Clear();
        customer.DecisionTrace.SelectedShelfId = "";
        customer.DecisionTrace.SelectedItemId = "";
        customer.DecisionTrace.PurchaseFailureReason = "";
    }

    /// <summary>
    /// Every pooled intent is a category purchase for its profile's first accepted category
    /// (General if none), with two attempts and checkout on failure. SourceId marks it as coming
    /// from the daily pool.
    /// </summary>
    private static CustomerIntent CreateProfileIntent(CustomerDemandProfileDef profile) => new()
    {
        Type = CustomerIntentType.PurchaseCategory,
        TargetCategoryId = profile.AcceptedCategories.Length > 0 ? profile.AcceptedCategories[0].ToString() : CosItemCategory.General.ToString(),
        TargetItemId = "",
        DemandProfileId = profile.Id,
        DemandGroupId = profile.DemandGroupId,
        SourceId = "daily-need-pool",
        MaxAttempts = 2,
        FailurePolicy = IntentFailurePolicy.Checkout
    };

    /// <summary>
    /// Blank keys are ignored, so intents without a category and records without an id create no
    /// entries.
    /// </summary>
    private static void Increment(Dictionary<string, int> values, string key, int amount = 1)
    {
        if (string.IsNullOrWhiteSpace(key)) return;
        values[key] = values.GetValueOrDefault(key) + amount;
    }

    /// <summary>
    /// Lists the 12 highest counts as key:value pairs; ties are ordered by key with the default
    /// string comparer.
    /// </summary>
    private static string Format(Dictionary<string, int> values) =>
        string.Join(',', values.OrderByDescending(entry => entry.Value).ThenBy(entry => entry.Key).Take(12).Select(entry => $"{entry.Key}:{entry.Value}"));

    /// <summary>
    /// Lets the nested rule engine, which only holds the ServiceHub, reach this service's private
    /// GetFeedback through the hub's ShopSimulation instance.
    /// </summary>
    private static ShopSimulationService thisRef(ServiceHub services) => services.ShopSimulation;

    /// <summary>
    /// Dispatches each event to the rules subscribed to it and turns their commands into changes on
    /// the customer. Trigger counts per day, rule and customer live in the save's RuleTriggers
    /// list. An in-memory index keeps positions into that list and is rebuilt whenever the list
    /// instance or its length differs from what was indexed.
    /// </summary>
    private sealed class ShopRuleEngine
    {
        /// <summary>
        /// At most 8 cleared command buffers are kept for reuse; extra buffers are dropped.
        /// </summary>
        private const int MaxPooledCommandBuffers = 8;
        private readonly ServiceHub services;
        private readonly Dictionary<ShopEventType, List<RegisteredRule>> rulesByEvent = new();
        private readonly Stack<ShopCommandBuffer> commandBufferPool = new();
        private readonly ShopRuleTriggerIndex triggerIndex = new();
        /// <summary>
        /// Identity and length of the RuleTriggers list when the index was last built. Null and -1
        /// make the next check rebuild.
        /// </summary>
        private List<RuleTriggerCounterState>? indexedTriggerSource;
        private int indexedTriggerCount = -1;
        /// <summary>
        /// Rises by one per registration and breaks priority ties, so rules of equal priority run
        /// in the order they were registered.
        /// </summary>
        private int registrationSequence;

        public ShopRuleEngine(ServiceHub services)
        {
            this.services = services;
        }

        /// <summary>
        /// Adds the rule to the list of each event it subscribes to, then re-sorts that list:
        /// higher Priority first, then the lower registration sequence. A rule subscribed to two
        /// events shares one RegisteredRule, and one sequence, across both lists.
        /// </summary>
        public void Register(IShopRule rule)
        {
            RegisteredRule registered = new(rule, registrationSequence++);
            foreach (ShopEventType eventType in rule.SubscribedEvents)
            {
                if (!rulesByEvent.TryGetValue(eventType, out List<RegisteredRule>? rules))
                {
                    rules = new List<RegisteredRule>();
                    rulesByEvent[eventType] = rules;
                }

                rules.Add(registered);
                rules.Sort((left, right) =>
                {
                    int priority = right.Rule.Priority.CompareTo(left.Rule.Priority);
                    return priority == 0 ? left.Sequence.CompareTo(right.Sequence) : priority;
                });
            }
        }

        /// <summary>
        /// Runs each subscribed rule in order against the context. Events at or beyond the depth
        /// limit, or with no subscribers, return an empty resolution without touching the index. A
        /// rule whose daily or per-customer trigger count is at its cap is skipped. A rule counts
        /// as triggered only if it added commands. The pooled buffer is cleared and returned in
        /// finally, after Resolve has consumed its commands.
        /// </summary>
        public ShopRuleResolution Publish(ShopRuleContext context, MirrorCustomerState customer)
        {
            if (context.EventChainDepth >= MaxIntentChainDepth || !rulesByEvent.TryGetValue(context.EventType, out List<RegisteredRule>? rules))
                return new ShopRuleResolution();

            // Rebuilding the index here, before the loop, lets CanTrigger read counts that match
            // the current save list.
            EnsureTriggerIndex();
            ShopCommandBuffer commands = commandBufferPool.Count > 0 ? commandBufferPool.Pop() : new ShopCommandBuffer();
            try
            {
                foreach (RegisteredRule registered in rules)
                {
                    if (!CanTrigger(registered.Rule, context, customer.Id)) continue;
                    int before = commands.Commands.Count;
                    registered.Rule.Evaluate(context, commands);
                    if (commands.Commands.Count <= before) continue;
                    // Counter, contract progress, trace and feedback are updated only for rules
                    // that produced commands. The contract key below ends in a new Guid, so each
                    // trigger gives a distinct key.
                    RecordTrigger(registered.Rule.RuleId, customer.Id, context.Day);
                    // Every rule is a poster's effect, so its trigger counts towards a poster_trigger objective.
                    services.Contracts.RecordPosterEffectTriggered(registered.Rule.RuleId, context.StoreId, services.ProgressScopes.GetBranchOwnerPlayerId(context.StoreId), $"poster:{context.Day}:{registered.Rule.RuleId}:{customer.Id}:{Guid.NewGuid():N}");
                    customer.DecisionTrace ??= new DecisionTrace { CustomerId = customer.Id };
                    customer.DecisionTrace.TriggeredRuleIds.Add(registered.Rule.RuleId);
                    Increment(GetFeedback(context.Day).RuleTriggers, registered.Rule.RuleId);
                    // Stops evaluating lower-priority rules once 64 commands exist. The Take below
                    // trims anything a single rule added past that limit.
                    if (commands.Commands.Count >= MaxCommandsPerEvent) break;
                }
                return Resolve(customer, commands.Commands.Take(MaxCommandsPerEvent));
            }
            finally
            {
                commands.Clear();
                if (commandBufferPool.Count < MaxPooledCommandBuffers)
                    commandBufferPool.Push(commands);
            }
        }

        /// <summary>
        /// Applies commands strongest first: by CommandRank, then higher rule priority, then source
        /// id ignoring case, then sequence. Leave sorts before checkout and checkout before
        /// force-shelf, so the guards let leave suppress checkout and forced shelves, and let
        /// checkout suppress forced shelves. Every command, applied or not, adds to
        /// TotalRuleCommands and appears in the trace by type name.
        /// </summary>
        private ShopRuleResolution Resolve(MirrorCustomerState customer, IEnumerable<ShopCommand> commands)
        {
            ShopRuleResolution resolution = new();
            customer.Memory ??= new CustomerMemory();
            IEnumerable<ShopCommand> ordered = commands.OrderByDescending(CommandRank)
                .ThenByDescending(command => command.RulePriority)
                .ThenBy(command => command.SourceId, StringComparer.OrdinalIgnoreCase)
                .ThenBy(command => command.Sequence);
            // Front insertions go to positions 0, 1, 2 in resolution order rather than all at 0,
            // so several front intents from one event keep their sorted order ahead of older
            // queued intents. A queue [X] with front adds A then B becomes [A, B, X].
            int indexOffset = 0;
            foreach (ShopCommand command in ordered)
            {
                customer.Memory.TotalRuleCommands++;
                customer.DecisionTrace ??= new DecisionTrace { CustomerId = customer.Id };
                customer.DecisionTrace.ProducedCommands.Add(command.GetType().Name);
                switch (command)
                {
                    case RequestLeaveCommand leave:
                        resolution.RequestLeave = true;
                        resolution.RefundBasket |= leave.RefundBasket;
                        customer.Memory.Flags.Add("shop-rule.request-leave");
                        if (leave.RefundBasket) customer.Memory.Flags.Add("shop-rule.refund-basket");
                        break;
                    case RequestCheckoutCommand when !resolution.RequestLeave:
                        resolution.RequestCheckout = true;
                        customer.Memory.Flags.Add("shop-rule.request-checkout");
                        break;
                    case ForceShelfCommand forceShelf when !resolution.RequestLeave && !resolution.RequestCheckout:
                        resolution.ForcedShelfId = forceShelf.ShelfId;
                        if (customer.CurrentIntent != null) customer.CurrentIntent.TargetShelfId = forceShelf.ShelfId;
                        break;
                    // Replacement and added intents deeper than MaxIntentChainDepth match no case
                    // and are dropped. Adds are also dropped once the queue holds
                    // MaxIntentsPerCustomer entries.
                    case ReplaceCurrentIntentCommand replace when replace.Intent.ChainDepth <= MaxIntentChainDepth:
                        customer.CurrentIntent = replace.Intent;
                        break;
                    case CancelCurrentIntentCommand:
                        customer.CurrentIntent = null;
                        break;
                    case AddIntentCommand add when customer.Memory.PendingIntents.Count < MaxIntentsPerCustomer && add.Intent.ChainDepth <= MaxIntentChainDepth:
                        if (add.Position == IntentInsertPosition.Front) customer.Memory.PendingIntents.Insert(Math.Min(indexOffset++, customer.Memory.PendingIntents.Count), add.Intent);
                        else customer.Memory.PendingIntents.Add(add.Intent);
                        customer.Memory.TotalGeneratedIntents++;
                        break;
                    case AddCustomerFlagCommand flag:
                        customer.Memory.Flags.Add(flag.FlagId);
                        break;
                    case IncrementCustomerCounterCommand counter:
                        customer.Memory.Counters[counter.CounterId] = customer.Memory.Counters.GetValueOrDefault(counter.CounterId) + counter.Amount;
                        break;
                    // Score modifiers from several rules add together. For speech, the last
                    // command in sorted order wins.
                    case AddScoreModifierCommand modifier:
                        resolution.ScoreModifier += modifier.Amount;
                        break;
                    case SetCustomerSpeechCommand speech:
                        resolution.SpeechKey = speech.TextKey;
                        break;
                }
            }
            return resolution;
        }

        /// <summary>
        /// Allows a rule while the index reports fewer than 12 triggers for this customer today and
        /// fewer than 500 for the day overall.
        /// </summary>
        private bool CanTrigger(IShopRule rule, ShopRuleContext context, string customerId)
        {
            ShopRuleTriggerCounts count = triggerIndex.GetCounts(context.Day, rule.RuleId, customerId);
            return count.CustomerCount < 12 && count.DayCount < 500;
        }

        /// <summary>
        /// Increments the saved counter for this day, rule and customer, creating it if absent. The
        /// index is rebuilt first when the list instance or length has changed. It is rebuilt again
        /// when the position it returns is out of range or points at a counter for another key, so
        /// only a checked match is reused. A new counter is appended, and the tracked length is
        /// updated so the next call does not rebuild.
        /// </summary>
        private void RecordTrigger(string ruleId, string customerId, int day)
        {
            List<RuleTriggerCounterState> triggers = services.Save.Current.ShopSimulation.RuleTriggers;
            if (!ReferenceEquals(indexedTriggerSource, triggers) || indexedTriggerCount != triggers.Count)
                EnsureTriggerIndex(true);

            RuleTriggerCounterState counter;
            bool found = triggerIndex.TryGetFirstSourceIndex(day, ruleId, customerId, out int counterIndex);
            if (found && (counterIndex < 0 || counterIndex >= triggers.Count ||
                !CounterMatches(triggers[counterIndex], day, ruleId, customerId)))
            {
                EnsureTriggerIndex(true);
                found = triggerIndex.TryGetFirstSourceIndex(day, ruleId, customerId, out counterIndex);
            }
            if (found && counterIndex >= 0 && counterIndex < triggers.Count &&
                CounterMatches(triggers[counterIndex], day, ruleId, customerId))
            {
                counter = triggers[counterIndex];
            }
            else
            {
                counter = new RuleTriggerCounterState { RuleId = ruleId, CustomerId = customerId, Day = day };
                triggers.Add(counter);
                counterIndex = triggers.Count - 1;
                indexedTriggerSource = triggers;
                indexedTriggerCount = triggers.Count;
            }
            counter.Count++;
            triggerIndex.RecordTrigger(counterIndex, day, ruleId, customerId);
        }

        /// <summary>
        /// Drops the index and the remembered list identity, so the next Publish rebuilds from the
        /// save. Removing RuleTriggers entries shifts the positions the index stores.
        /// </summary>
        public void InvalidateTriggerIndex()
        {
            indexedTriggerSource = null;
            indexedTriggerCount = -1;
            triggerIndex.Clear();
        }

        /// <summary>
        /// Called on save load and on return to title; the pooled command buffers are discarded
        /// along with the index.
        /// </summary>
        public void ResetRuntimeState()
        {
            commandBufferPool.Clear();
            InvalidateTriggerIndex();
        }

        /// <summary>
        /// Rebuilds the index from the saved counters, carrying each entry's position and stored
        /// count. It returns early when not forced and the same list with the same length is
        /// already indexed.
        /// </summary>
        private void EnsureTriggerIndex(bool force = false)
        {
            List<RuleTriggerCounterState> triggers = services.Save.Current.ShopSimulation.RuleTriggers;
            if (!force && ReferenceEquals(indexedTriggerSource, triggers) && indexedTriggerCount == triggers.Count)
                return;
            triggerIndex.Clear();
            for (int index = 0; index < triggers.Count; index++)
            {
                RuleTriggerCounterState counter = triggers[index];
                triggerIndex.IndexExisting(index, counter.Day, counter.RuleId, counter.CustomerId, counter.Count);
            }
            indexedTriggerSource = triggers;
            indexedTriggerCount = triggers.Count;
        }

        /// <summary>
        /// The day must match exactly; rule and customer ids match ignoring case.
        /// </summary>
        private static bool CounterMatches(RuleTriggerCounterState counter, int day, string ruleId, string customerId)
        {
            return counter.Day == day && counter.RuleId.Equals(ruleId, StringComparison.OrdinalIgnoreCase) &&
                counter.CustomerId.Equals(customerId, StringComparison.OrdinalIgnoreCase);
        }

        private DailyShopFeedback GetFeedback(int day) => thisRef(services).GetFeedback(day);

        /// <summary>
        /// Sort key for Resolve, where higher ranks apply first. Flags, counters and any other
        /// command types get 20, which places them after intent additions and before score
        /// modifiers and speech.
        /// </summary>
        private static int CommandRank(ShopCommand command) => command switch
        {
            RequestLeaveCommand => 100,
            RequestCheckoutCommand => 90,
            ForceShelfCommand => 80,
            ReplaceCurrentIntentCommand => 70,
            CancelCurrentIntentCommand => 60,
            AddIntentCommand => 50,
            AddScoreModifierCommand => 10,
            SetCustomerSpeechCommand => 5,
            _ => 20
        };

        private readonly record struct RegisteredRule(IShopRule Rule, int Sequence);
    }

    /// <summary>
    /// After a purchase of anything other than object 613 under its poster, queues a forced
    /// purchase of (O)613 from the same shelf at the front of the queue. It fires only when the
    /// shelf summary's largest count among ids matching 613 is exactly 1; shelves with none, or
    /// with 2 or more, do not trigger it. The intent has one attempt and is skipped on failure.
    /// </summary>
    private sealed class AppleAddonRule : IShopRule
    {
        private const string PosterId = "an-apple-a-day";
        private readonly ServiceHub services;

        public AppleAddonRule(ServiceHub services)
        {
            this.services = services;
        }

        public string RuleId => PosterId;
        public int Priority => 200;
        public ShopRuleScope Scope => ShopRuleScope.Customer;
        public IReadOnlyCollection<ShopEventType> SubscribedEvents { get; } = new[] { ShopEventType.AfterPurchase };

        public void Evaluate(ShopRuleContext context, ShopCommandBuffer commandBuffer)
        {
            if (!context.InstalledPosterIds.Contains(PosterId) || IsItemAlias(context.ItemId, "613")) return;
            if (!services.ShopSimulation.StoreIndex.TryGetSummary(context.ShelfId, out ShelfSummary? summary) || summary == null) return;

            // DefaultIfEmpty makes Max return 0 when no id matches, so a shelf without a match
            // reads as 0 instead of throwing.
            int appleCount = summary.ItemCounts
                .Where(entry => IsItemAlias(entry.Key, "613"))
                .Select(entry => entry.Value)
                .DefaultIfEmpty()
                .Max();
            if (appleCount != 1) return;

            commandBuffer.Add(new AddIntentCommand(
                RuleId,
                Priority,
                0,
                new CustomerIntent
                {
                    Type = CustomerIntentType.PurchaseItem,
                    TargetCategoryId = CosItemCategory.Fruit.ToString(),
                    TargetItemId = "(O)613",
                    TargetShelfId = context.ShelfId,
                    IsForced = true,
                    SourceId = RuleId,
                    ParentIntentId = context.IntentId,
                    ChainDepth = context.EventChainDepth + 1,
                    MaxAttempts = 1,
                    FailurePolicy = IntentFailurePolicy.Skip
                },
                IntentInsertPosition.Front));
        }

        /// <summary>
        /// Accepts the bare object id, the (O)-prefixed id, or any id that ends with the (O) form,
        /// all ignoring case.
        /// </summary>
        private bool IsItemAlias(string itemId, string objectId)
        {
            return itemId.Equals(objectId, StringComparison.OrdinalIgnoreCase) ||
                itemId.Equals("(O)" + objectId, StringComparison.OrdinalIgnoreCase) ||
                itemId.EndsWith("(O)" + objectId, StringComparison.OrdinalIgnoreCase) ||
                // Shelf batches and cart lines carry the mod's item id ("apple"), whose data names the object.
                services.Data.Items.TryGetValue(itemId, out CosItemDef? item) && item.QualifiedItemId.Equals("(O)" + objectId, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Under its poster, on customer creation and after each purchase, queues a forced fish
    /// category intent at the front for customers whose NPC name is one of the two names checked
    /// below. It stops once the completedPurchases fact parses to 10 or more; a missing or
    /// non-numeric fact does not stop it. The intent allows 10 attempts and checks out on failure,
    /// and the engine's per-customer cap of 12 still applies.
    /// </summary>
    private sealed class OldPalsFishingRule : IShopRule
    {
        private const string PosterId = "old-pals-fishing-spot";
        public string RuleId => PosterId;
        public int Priority => 180;
        public ShopRuleScope Scope => ShopRuleScope.Customer;
        public IReadOnlyCollection<ShopEventType> SubscribedEvents { get; } = new[] { ShopEventType.CustomerCreated, ShopEventType.AfterPurchase };

        public void Evaluate(ShopRuleContext context, ShopCommandBuffer commandBuffer)
        {
            if (!context.InstalledPosterIds.Contains(PosterId) ||
                (!context.NpcName.Equals("Willy", StringComparison.OrdinalIgnoreCase) && !context.NpcName.Equals("Gus", StringComparison.OrdinalIgnoreCase)))
                return;
            if (context.Facts.TryGetValue("completedPurchases", out string? completed) && int.TryParse(completed, out int currentPurchases) && currentPurchases >= 10)
                return;
            commandBuffer.Add(new AddIntentCommand(RuleId, Priority, 0, new CustomerIntent
            {
                Type = CustomerIntentType.PurchaseCategory,
                TargetCategoryId = CosItemCategory.Fish.ToString(),
                DemandGroupId = "fish",
                IsForced = true,
                SourceId = RuleId,
                ParentIntentId = context.IntentId,
                ChainDepth = context.EventChainDepth + 1,
                MaxAttempts = 10,
                FailurePolicy = IntentFailurePolicy.Checkout
            }, IntentInsertPosition.Front));
        }
    }

    /// <summary>
    /// Applies only to aquarium visitors under its poster. On creation it forces the customer to
    /// the first aquarium shelf in the store index that holds an id matching 164. After an
    /// entertainment use of a 164 item, it requests leave with a basket refund and sets a speech
    /// key. Leave ranks highest in Resolve, so a checkout or forced shelf from another rule for
    /// that event is ignored.
    /// </summary>
    private sealed class SharkAquariumRule : IShopRule
    {
        private const string PosterId = "shark-is-here";
        private readonly ServiceHub services;
        public string RuleId => PosterId;
        public int Priority => 300;
        public ShopRuleScope Scope => ShopRuleScope.Customer;
        public IReadOnlyCollection<ShopEventType> SubscribedEvents { get; } = new[] { ShopEventType.CustomerCreated, ShopEventType.AfterEntertainmentUse };

        public SharkAquariumRule(ServiceHub services)
        {
            this.services = services;
        }

        public void Evaluate(ShopRuleContext context, ShopCommandBuffer commandBuffer)
        {
            if (!context.InstalledPosterIds.Contains(PosterId) || !IsAquariumVisitor(context)) return;
            if (context.EventType == ShopEventType.AfterEntertainmentUse)
            {
                if (!IsItemAlias(context.ItemId, "164")) return;
                commandBuffer.Add(new RequestLeaveCommand(RuleId, Priority, 0, true));
                commandBuffer.Add(new SetCustomerSpeechCommand(RuleId, Priority, 1, "customer.entertainment.sand_fish"));
                return;
            }

            // Shelves without a summary map to null and fail the aquarium test, so only indexed
            // aquarium shelves can be chosen.
            ShelfSummary? sandShelf = services.ShopSimulation.StoreIndex.GetShelves(context.StoreId, true)
                .Select(shelf => services.ShopSimulation.StoreIndex.TryGetSummary(shelf.InstanceId, out ShelfSummary? summary) ? summary : null)
                .FirstOrDefault(summary => summary?.IsAquariumShelf == true &&
                    summary.ItemCounts.Keys.Any(itemId => itemId.Equals("164", StringComparison.OrdinalIgnoreCase) ||
                        itemId.Equals("(O)164", StringComparison.OrdinalIgnoreCase) ||
                        itemId.EndsWith("(O)164", StringComparison.OrdinalIgnoreCase)));
            if (sandShelf == null) return;
            commandBuffer.Add(new ForceShelfCommand(RuleId, Priority, 0, sandShelf.ShelfId));
        }

        private static bool IsItemAlias(string itemId, string objectId)
        {
            return itemId.Equals(objectId, StringComparison.OrdinalIgnoreCase) ||
                itemId.Equals("(O)" + objectId, StringComparison.OrdinalIgnoreCase) ||
                itemId.EndsWith("(O)" + objectId, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Uses the item held in the photo uploaded for its poster as the target: the qualified id when
    /// set, otherwise the plain id. Before item scoring on a shelf that holds the target, the
    /// target gets +100000 and every other item scored there gets -100000. After the target is
    /// bought, it queues two forced fruit category intents at the front. Each has one attempt and
    /// is skipped on failure, and sequences 0 and 1 keep them in that order in Resolve.
    /// </summary>
    private sealed class FruitBasketBundleRule : IShopRule
    {
        private const string PosterId = "fruit-basket-bundle";
        private readonly ServiceHub services;
        public string RuleId => PosterId;
        public int Priority => 240;
        public ShopRuleScope Scope => ShopRuleScope.Customer;
        public IReadOnlyCollection<ShopEventType> SubscribedEvents { get; } = new[] { ShopEventType.BeforeItemScoring, ShopEventType.AfterPurchase };

        public FruitBasketBundleRule(ServiceHub services)
        {
            this.services = services;
        }

        public void Evaluate(ShopRuleContext context, ShopCommandBuffer commands)
        {
            if (!context.InstalledPosterIds.Contains(PosterId) || !services.Photos.TryGetUploadedPosterHeldItem(PosterId, out PhotoItemFact? poster)) return;
            string targetId = !string.IsNullOrWhiteSpace(poster.QualifiedItemId) ? poster.QualifiedItemId : poster.ItemId;
            if (context.EventType == ShopEventType.BeforeItemScoring)
            {
                if (!services.ShopSimulation.StoreIndex.TryGetSummary(context.ShelfId, out ShelfSummary? summary) || summary == null ||
                    !summary.ItemCounts.Keys.Any(id => SameItem(id, targetId))) return;
                commands.Add(new AddScoreModifierCommand(RuleId, Priority, 0, SameItem(context.ItemId, targetId) ? 100000f : -100000f));
            }
            else if (SameItem(context.ItemId, targetId))
            {
                for (int i = 0; i < 2; i++)
                    commands.Add(new AddIntentCommand(RuleId, Priority, i, new CustomerIntent
                    {
                        Type = CustomerIntentType.PurchaseCategory,
                        TargetCategoryId = CosItemCategory.Fruit.ToString(),
                        DemandGroupId = "fruit",
                        IsForced = true,
                        SourceId = RuleId,
                        ParentIntentId = context.IntentId,
                        ChainDepth = context.EventChainDepth + 1,
                        MaxAttempts = 1,
                        FailurePolicy = IntentFailurePolicy.Skip
                    }, IntentInsertPosition.Front));
            }
        }

        private bool SameItem(string left, string right)
        {
            // IDs are compared after removing these prefixes, so qualified, registry and plain
            // forms of the same id match; a mod item id ("apricot") stands for the object its data names.
            string Normalize(string id) => (services.Data.Items.TryGetValue(id, out CosItemDef? item) ? item.QualifiedItemId : id).Replace("vanilla-registry-", "", StringComparison.OrdinalIgnoreCase)
                .Replace("(O)", "", StringComparison.OrdinalIgnoreCase)
                .Replace("vanilla-", "", StringComparison.OrdinalIgnoreCase);
            // Prefixes are removed anywhere in the string, not only at the start. The
            // vanilla-registry- prefix is removed before vanilla-, so the longer prefix goes whole
            // instead of leaving registry- behind.
            return Normalize(left).Equals(Normalize(right), StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// After an entertainment use by an aquarium visitor under its poster, requests checkout when
    /// the used item matches 163. Checkout ranks below leave, so it has no effect when another rule
    /// asks the same customer to leave for that event.
    /// </summary>
    private sealed class LegendAquariumRule : IShopRule
    {
        private const string PosterId = "king-of-all-fish";
        public string RuleId => PosterId;
        public int Priority => 260;
        public ShopRuleScope Scope => ShopRuleScope.Customer;
        public IReadOnlyCollection<ShopEventType> SubscribedEvents { get; } = new[] { ShopEventType.AfterEntertainmentUse };

        public void Evaluate(ShopRuleContext context, ShopCommandBuffer commands)
        {
            if (IsAquariumVisitor(context) && context.InstalledPosterIds.Contains(PosterId) && IsItemAlias(context.ItemId, "163"))
                commands.Add(new RequestCheckoutCommand(RuleId, Priority, 0));
        }

        private static bool IsItemAlias(string itemId, string objectId)
        {
            return itemId.Equals(objectId, StringComparison.OrdinalIgnoreCase) ||
                itemId.Equals("(O)" + objectId, StringComparison.OrdinalIgnoreCase) ||
                itemId.EndsWith("(O)" + objectId, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// True only when the context's demandProfileId fact equals aquarium_visitor, ignoring case; a
    /// missing fact gives false.
    /// </summary>
    private static bool IsAquariumVisitor(ShopRuleContext context)
    {
        return context.Facts.TryGetValue("demandProfileId", out string? profile) &&
            profile.Equals("aquarium_visitor", StringComparison.OrdinalIgnoreCase);
    }
}
