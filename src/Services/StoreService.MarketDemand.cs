/*
 * Computes daily market demand for configured demand families and, for itemized families, for
 * single items, keeping the states in the current save data keyed by game day. Items are mapped to
 * families through a cache keyed by item id, qualified id and preserve type. Today's family state
 * is looked up or generated on first use. Itemized families then get per-item states, found
 * through an alias index that is rebuilt when the save's list instance or its count changes.
 * Highlights and summaries only read these states, creating today's state where none exists.
 */
using CommercializationOfStardewValley.Models;
using StardewModdingAPI;
using StardewValley;
using StardewValley.Menus;
using Object = StardewValley.Object;

namespace CommercializationOfStardewValley.Services;

public sealed partial class StoreService
{
    /// <summary>
    /// Builds one highlight per configured family and picks the largest rise and the largest fall.
    /// ChangePercent is PriceIndexPercent minus 100, so an index of 112 gives +12 and 95 gives -5.
    /// A family at exactly 100 is in neither result. Ties are broken by family id, ignoring case.
    /// Either result is null when no family moved that way.
    /// </summary>
    public DailyMarketPriceHighlights GetDailyMarketPriceHighlights()
    {
        this.EnsureDailyMarketFamilyStates();
        var summaries = this.GetMarketConfig().DemandFamilies
            .Select(family =>
            {
                DailyMarketFamilyState state = this.GetOrCreateDailyMarketFamilyState(family);
                return new MarketFamilyPriceHighlight
                {
                    FamilyId = family.Id,
                    DisplayNameKey = family.NameKey,
                    ChangePercent = state.PriceIndexPercent - 100,
                    IconItem = this.ResolveMarketFamilyIconItem(family)
                };
            })
            .ToList();

        return new DailyMarketPriceHighlights
        {
            BiggestIncrease = summaries
                .Where(entry => entry.ChangePercent > 0)
                .OrderByDescending(entry => entry.ChangePercent)
                .ThenBy(entry => entry.FamilyId, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault(),
            BiggestDecrease = summaries
                .Where(entry => entry.ChangePercent < 0)
                .OrderBy(entry => entry.ChangePercent)
                .ThenBy(entry => entry.FamilyId, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault()
        };
    }

    /// <summary>
    /// Takes the first family that lists the category. For any category other than General with no
    /// match, it falls back to the family whose id is "General", ignoring case. It returns null if
    /// neither is found.
    /// </summary>
    public CosItemDef? GetMarketRepresentativeItem(CosItemCategory category)
    {
        MarketDemandFamilyDef? family = this.GetMarketConfig().DemandFamilies
            .FirstOrDefault(candidate => candidate.Categories.Contains(category));

        if (family == null && category != CosItemCategory.General)
        {
            family = this.GetMarketConfig().DemandFamilies
                .FirstOrDefault(candidate => candidate.Id.Equals(nameof(CosItemCategory.General), StringComparison.OrdinalIgnoreCase));
        }

        return family == null ? null : this.ResolveMarketFamilyIconItem(family);
    }

    /// <summary>
    /// A configured IconItemId that resolves to a stock item wins. Otherwise the first catalog item
    /// whose resolved family id matches is used. No batch is passed to that resolution, so
    /// preserve-type rules play no part in choosing this icon.
    /// </summary>
    private CosItemDef? ResolveMarketFamilyIconItem(MarketDemandFamilyDef family)
    {
        CosItemDef? configuredIcon = null;
        if (!string.IsNullOrWhiteSpace(family.IconItemId))
        {
            this.TryResolveStockItemDef(family.IconItemId, out configuredIcon);
        }

        return configuredIcon ?? this.GetMarketCatalogItems()
            .FirstOrDefault(item => this.ResolveMarketDemandFamily(item).Id.Equals(family.Id, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Members come from the catalog. If there are none, the icon item alone stands in, and an
    /// empty array is returned if that also fails. Shared-pool families report the family's demand
    /// and stock on every member. Itemized families report each item's own state.
    /// </summary>
    public IReadOnlyList<MarketFamilyItemDemandSummary> GetDailyMarketFamilyItemDemandSummaries(
        MarketDemandFamilyDef family,
        DailyMarketFamilyState familyState)
    {
        List<CosItemDef> members = this.GetMarketFamilyMembers(family);
        if (members.Count == 0 &&
            !string.IsNullOrWhiteSpace(family.IconItemId) &&
            this.TryResolveStockItemDef(family.IconItemId, out CosItemDef? iconItem) &&
            iconItem != null)
        {
            members.Add(iconItem);
        }

        if (members.Count == 0)
        {
            return Array.Empty<MarketFamilyItemDemandSummary>();
        }

        if (!this.UsesItemizedMarketDemand(family))
        {
            return members
                .Select(item => new MarketFamilyItemDemandSummary
                {
                    Item = item,
                    Category = item.Category,
                    MarketDemand = familyState.MarketDemand,
                    ExternalStock = familyState.ExternalStock,
                    UsesSharedFamilyPool = true
                })
                .ToList();
        }

        IReadOnlyList<DailyMarketItemDemandState> itemStates = this.EnsureDailyMarketItemDemandStates(family, familyState, members);
        // Requires the ensured states to have unique item ids ignoring case, because ToDictionary
        // throws on a duplicate key.
        Dictionary<string, DailyMarketItemDemandState> byId = itemStates.ToDictionary(state => state.ItemId, StringComparer.OrdinalIgnoreCase);
        return members
            .Select(item =>
            {
                // A member with no state leaves state null, so its demand and stock are reported
                // as 0.
                byId.TryGetValue(item.Id, out DailyMarketItemDemandState? state);
                return new MarketFamilyItemDemandSummary
                {
                    Item = item,
                    Category = item.Category,
                    MarketDemand = state?.MarketDemand ?? 0,
                    ExternalStock = state?.ExternalStock ?? 0
                };
            })
            .ToList();
    }

    public bool UsesItemizedMarketDemand(MarketDemandFamilyDef family)
    {
        return ItemizedMarketFamilyIds.Contains(family.Id);
    }

    /// <summary>
    /// Returns null for families that use the shared pool. When the item is not a catalog member of
    /// its family, as judged by alias overlap, it is appended so it still gets a state. The lookup
    /// after ensuring goes through the alias index first, then matches the returned list by exact
    /// id.
    /// </summary>
    public DailyMarketItemDemandState? GetOrCreateDailyMarketItemDemandState(
        CosItemDef item,
        ShelfStockBatchState? batch = null)
    {
        MarketDemandFamilyDef family = this.ResolveMarketDemandFamily(item, batch);
        if (!this.UsesItemizedMarketDemand(family))
        {
            return null;
        }

        DailyMarketFamilyState familyState = this.GetOrCreateDailyMarketFamilyState(family);
        SaveData data = this.services.Save.Current;
        DailyMarketItemDemandState? existing = this.FindDailyMarketItemDemandState(data, familyState, item);
        if (existing != null)
        {
            // Only this day's states for this family are reconciled, even when the requested item
            // already had a state.
            List<DailyMarketItemDemandState> existingFamilyStates = data.DailyMarketItemDemandStates
                .Where(state => state.Day == familyState.Day &&
                    state.FamilyId.Equals(family.Id, StringComparison.OrdinalIgnoreCase))
                .ToList();
            this.ReconcileDailyMarketItemDemandStates(familyState, existingFamilyStates);
            return existing;
        }

        HashSet<string> requestedAliases = this.GetMarketStateItemAliases(item);
        List<CosItemDef> members = this.GetMarketFamilyMembers(family);
        if (!members.Any(member => this.GetMarketStateItemAliases(member).Overlaps(requestedAliases)))
        {
            members.Add(item);
        }
        IReadOnlyList<DailyMarketItemDemandState> states = this.EnsureDailyMarketItemDemandStates(family, familyState, members);
        return this.FindDailyMarketItemDemandState(data, familyState, item)
            ?? states.FirstOrDefault(state => state.ItemId.Equals(item.Id, StringComparison.OrdinalIgnoreCase));
    }

    public MarketDemandFamilyDef ResolveMarketDemandFamily(CosItemDef item, ShelfStockBatchState? batch = null)
    {
        string preserveType = batch?.PreserveType ?? string.Empty;
        // Preserve type is part of the key, so the same item in batches with different preserve
        // types can resolve to different families.
        string cacheKey = $"{item.Id}|{item.QualifiedItemId}|{preserveType}";
        if (this.marketFamilyResolutionCache.TryGetValue(cacheKey, out MarketDemandFamilyDef? cachedFamily))
        {
            return cachedFamily!;
        }

        HashSet<string> aliases = this.GetMarketStateItemAliases(item);
        HashSet<string> tags = this.GetMarketContextTags(item);
        MarketDemandFamilyDef[] families = this.GetMarketConfig().DemandFamilies ?? Array.Empty<MarketDemandFamilyDef>();

        // Families are tried in config order, and the first that matches any rule wins: an item id
        // among the item's aliases, a preserve type (only when the batch gives a non-blank one),
        // or a context tag.
        MarketDemandFamilyDef? byExactRule = families.FirstOrDefault(family =>
            family.ItemIds.Any(aliases.Contains) ||
            (!string.IsNullOrWhiteSpace(preserveType) && family.PreserveTypes.Contains(preserveType, StringComparer.OrdinalIgnoreCase)) ||
            family.ContextTags.Any(tags.Contains));
        if (byExactRule != null)
        {
            this.marketFamilyResolutionCache[cacheKey] = byExactRule;
            return byExactRule;
        }

        MarketDemandFamilyDef? byCategory = families.FirstOrDefault(family => family.Categories.Contains(item.Category));
        // The synthesized family is never added to the config. It exists only in the cache, so
        // later calls for the same key return the same instance. Its id is the lowercase category
        // name, and it has a BaseShare of 0.03 and a minimum demand of 1.
        MarketDemandFamilyDef fallback = byCategory ?? new MarketDemandFamilyDef
        {
            Id = item.Category.ToString().ToLowerInvariant(),
            NameKey = "market.family." + item.Category.ToString().ToLowerInvariant(),
            IconItemId = item.Id,
            BaseShare = 0.03f,
            MinimumDemand = 1,
            Categories = new[] { item.Category }
        };

        this.marketFamilyResolutionCache[cacheKey] = fallback;
        return fallback;
    }

    private DailyMarketItemDemandState? FindDailyMarketItemDemandState(
        SaveData data,
        DailyMarketFamilyState family,
        CosItemDef item)
    {
        this.EnsureDailyMarketItemDemandIndex(data.DailyMarketItemDemandStates);

        // Returns the first alias with an indexed state. HashSet enumeration order is unspecified,
        // so if two aliases map to different states, which one is returned is not fixed.
        foreach (string alias in this.GetMarketStateItemAliases(item))
        {
            if (this.dailyMarketItemDemandIndex.TryGetValue(BuildDailyMarketItemDemandKey(family.Day, family.FamilyId, alias), out DailyMarketItemDemandState? state))
            {
                return state;
            }
        }

        return null;
    }

    private void EnsureDailyMarketItemDemandIndex(List<DailyMarketItemDemandState> states)
    {
        // A rebuild is skipped only for the same list instance with the same count. A replacement
        // made in place that keeps the count is not noticed here;
        // InvalidateDailyMarketItemDemandIndex forces the next call to rebuild.
        if (ReferenceEquals(this.dailyMarketItemDemandIndexSource, states) && this.dailyMarketItemDemandIndexCount == states.Count)
        {
            return;
        }

        this.dailyMarketItemDemandIndex.Clear();
        foreach (DailyMarketItemDemandState state in states)
        {
            // Each state is keyed under its stored id and every alias of its resolved item. A
            // later state overwrites an earlier one that shares a key.
            this.dailyMarketItemDemandIndex[BuildDailyMarketItemDemandKey(state.Day, state.FamilyId, state.ItemId)] = state;
            if (this.TryResolveStockItemDef(state.ItemId, out CosItemDef? resolvedItem) && resolvedItem != null)
            {
                foreach (string alias in this.GetMarketStateItemAliases(resolvedItem))
                {
                    this.dailyMarketItemDemandIndex[BuildDailyMarketItemDemandKey(state.Day, state.FamilyId, alias)] = state;
                }
            }
        }

        this.dailyMarketItemDemandIndexSource = states;
        this.dailyMarketItemDemandIndexCount = states.Count;
    }

    private void InvalidateDailyMarketItemDemandIndex()
    {
        this.dailyMarketItemDemandIndexSource = null;
        // A count of -1 never equals a real list count, so the next ensure call rebuilds even for
        // the same list instance.
        this.dailyMarketItemDemandIndexCount = -1;
        this.dailyMarketItemDemandIndex.Clear();
    }

    /// <summary>
    /// For example, day 29, family "fruit" and item "Apple" give the key "29|fruit|Apple".
    /// </summary>
    private static string BuildDailyMarketItemDemandKey(int day, string familyId, string itemId)
    {
        return $"{day}|{familyId}|{itemId}";
    }

    public DailyMarketFamilyState GetOrCreateDailyMarketFamilyState(
        CosItemDef item,
        ShelfStockBatchState? batch = null)
    {
        return this.GetOrCreateDailyMarketFamilyState(this.ResolveMarketDemandFamily(item, batch));
    }

    /// <summary>
    /// Today is Game1.Date.TotalDays. An existing state for this family is normalized before it is
    /// returned. Otherwise the starting demand is max(MinimumDemand, 1) times the clamped
    /// DemandScale, so MinimumDemand 4 with scale 3 gives 12, and a scale of zero or less is raised
    /// to 1. The new state is appended to the save list.
    /// </summary>
    public DailyMarketFamilyState GetOrCreateDailyMarketFamilyState(MarketDemandFamilyDef family)
    {
        this.EnsureDailyMarketFamilyStates();

        int today = Game1.Date.TotalDays;
        DailyMarketFamilyState? currentState = this.services.Save.Current.DailyMarketFamilyStates.FirstOrDefault(candidate =>
            candidate.Day == today &&
            candidate.FamilyId.Equals(family.Id, StringComparison.OrdinalIgnoreCase));
        if (currentState != null)
        {
            this.NormalizeDailyMarketFamilyState(currentState);
            return currentState;
        }

        int demandScale = Math.Clamp(this.GetMarketConfig().DemandScale, 1, StoreToggleSlowWarningMs);
        DailyMarketFamilyState createdState = this.GenerateDailyMarketFamilyState(
            family,
            today,
            Math.Max(family.MinimumDemand, 1) * demandScale,
            externalStock: 0,
            initialized: true);
        this.services.Save.Current.DailyMarketFamilyStates.Add(createdState);
        return createdState;
    }

    /// <summary>
    /// Keeps the catalog items whose resolved family id matches, ignoring case. Duplicate ids
    /// (ignoring case) keep their first occurrence, and the result is sorted by id. A new list is
    /// returned, so callers may append to it.
    /// </summary>
    private List<CosItemDef> GetMarketFamilyMembers(MarketDemandFamilyDef family)
    {
        return this.GetMarketCatalogItems()
            .Where(item => this.ResolveMarketDemandFamily(item).Id.Equals(family.Id, StringComparison.OrdinalIgnoreCase))
            .GroupBy(item => item.Id, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .OrderBy(item => item.Id, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
