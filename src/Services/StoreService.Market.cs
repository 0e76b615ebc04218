using System.Text;
using System.Text.Json;
using CommercializationOfStardewValley.Models;
using CommercializationOfStardewValley.UI;
using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewValley;
using StardewValley.Buildings;
using StardewValley.Menus;
using StardewValley.Objects;
using SObject = StardewValley.Object;

namespace CommercializationOfStardewValley.Services;

/// <summary>
/// Supplier quote rules: where a quote sits between the appraised value and the day's market price,
/// and the bounds it must keep.
/// </summary>
public static class SupplierEconomyAlgorithms
{
    /// <summary>
    /// Position 0 quotes at the appraised value, 1 at the market price; positions outside 0..1 are
    /// clamped. For example, appraised 40, market 100 and position 0.5 give 70.
    /// </summary>
    public static int CalculateSupplierQuote(int appraisedValue, int marketPrice, float marketPosition)
    {
        int low = Math.Max(1, Math.Min(appraisedValue, marketPrice));
        int high = Math.Max(low, Math.Max(appraisedValue, marketPrice));
        float position = Math.Clamp(marketPosition, 0f, 1f);
        return Math.Max(1, (int)MathF.Round(low + (high - low) * position));
    }

    /// <summary>
    /// A quote never falls below half the appraised value and never rises above the market price
    /// (or the appraised value when that is higher); it is at least 1.
    /// </summary>
    public static int ClampSupplierQuote(int unitCost, int appraisedValue, int marketPrice)
    {
        int floor = Math.Max(1, appraisedValue / 2);
        int ceiling = Math.Max(floor, Math.Max(marketPrice, appraisedValue));
        return Math.Clamp(unitCost, floor, ceiling);
    }

    /// <summary>
    /// The displayed market price is lifted to at least one more than the supplier cost, so
    /// reselling at market always leaves a margin. For example, cost 100 and market 90 give 101.
    /// </summary>
    public static (int UnitCost, int MarketPrice) EnsureMarketAboveSupplier(int unitCost, int marketPrice)
    {
        int cost = Math.Max(1, unitCost);
        return (cost, Math.Max(marketPrice, cost + 1));
    }
}

public sealed partial class StoreService
{
    public const string PosterCopyShopId = "poster_copy_shop";
    public const string MarketingCourseShopId = "marketing_course_shop";
    public const string ShelfSpecialistShopId = "shelf_specialist_shop";
    public const string CommonPosterPackQualifiedItemId = "(O)bratelio.COS.PosterPack.Common";
    public const string MarketingCoursePackQualifiedItemId = "(O)bratelio.COS.MarketingCoursePack";
    public const string SupplierGiftBoxRuleItemIdPrefix = "giftbox-rule:";

    private const string MarketStockMarketPriceModDataKey = "bratelio.COS.StockMarketPrice";
    private const string DeliveryPackageModDataKey = "bratelio.COS.DeliveryPackage";
    private const string DeliveryPackageIdModDataKey = "bratelio.COS.DeliveryPackageId";
    private const string ScatteredPickupModDataKey = "bratelio.COS.ScatteredPickup";
    private const string BagStateModDataKey = "bratelio.COS.BagStateV2";
    private const string BagVariantsModDataKey = "bratelio.COS.BagVariants";
    private const string OpeningPosterItemId = "bratelio.COS.Poster.grand-opening";

    private readonly Dictionary<MarketPriceCacheKey, int> marketPriceRefreshCache = new();
    private int marketPriceRefreshScopeDepth;
    private readonly Dictionary<string, DailyMarketItemDemandState> dailyMarketItemDemandIndex = new(StringComparer.OrdinalIgnoreCase);
    private List<DailyMarketItemDemandState>? dailyMarketItemDemandIndexSource;
    private int dailyMarketItemDemandIndexCount = -1;
    private readonly Dictionary<MarketAliasCacheKey, HashSet<string>> marketAliasCache = new();
    private readonly Dictionary<MarketPriceCacheKey, ItemValuationSnapshot> itemValuationCache = new();
    private int itemValuationCacheDay = -1;
    private readonly List<long> pendingSeparateWalletStoryOffers = new();
    private readonly HashSet<long> pendingAutomaticStorageRepartitions = new();

    // ------------------------------------------------------------------------------------------
    // Daily market: configuration, catalog and aliases
    // ------------------------------------------------------------------------------------------

    /// <summary>
    /// The market condition in force. The data files hold no saved rotation, so the "normal"
    /// condition is used when present, else the first condition by id, else the defaults.
    /// </summary>
    public MarketConditionDef GetMarketConfig()
    {
        var conditions = this.services.Data.MarketConditions;
        if (conditions.TryGetValue("normal", out var normal) && normal is not null)
        {
            return normal;
        }

        return conditions.Values.OrderBy(condition => condition.Id, StringComparer.OrdinalIgnoreCase).FirstOrDefault()
            ?? new MarketConditionDef { Id = "normal" };
    }

    /// <summary>
    /// Every catalog item the market prices, ordered by id so allocations are repeatable.
    /// </summary>
    public IReadOnlyList<CosItemDef> GetMarketCatalogItems()
    {
        return this.services.Data.Items.Values
            .Where(item => !string.IsNullOrWhiteSpace(item.Id))
            .OrderBy(item => item.Id, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// All the ids one good may be stored under: the catalog id, the qualified id, the bare object
    /// id, its "(O)" form and the registry-backed id.
    /// </summary>
    public HashSet<string> GetMarketStateItemAliases(CosItemDef item)
    {
        var key = new MarketAliasCacheKey(item.Id, item.QualifiedItemId, item.StardewObjectId, item.Category);
        if (!this.marketAliasCache.TryGetValue(key, out var aliases))
        {
            aliases = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            void Add(string? value)
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    aliases.Add(value.Trim());
                }
            }

            Add(item.Id);
            Add(item.QualifiedItemId);
            if (!string.IsNullOrWhiteSpace(item.QualifiedItemId))
            {
                Add(VanillaRegistryItemIdPrefix + item.QualifiedItemId);
            }

            if (!string.IsNullOrWhiteSpace(item.StardewObjectId))
            {
                Add(item.StardewObjectId);
                Add("(O)" + item.StardewObjectId);
                Add("vanilla-" + item.StardewObjectId);
            }

            this.marketAliasCache[key] = aliases;
        }

        return new HashSet<string>(aliases, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The tags market rules can name: category, id, colour and season tags of the catalog item.
    /// </summary>
    public HashSet<string> GetMarketContextTags(CosItemDef item)
    {
        var tags = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "category_" + item.Category.ToString().ToLowerInvariant(),
            "id_" + item.Id.ToLowerInvariant()
        };
        if (!string.IsNullOrWhiteSpace(item.Color) && !item.Color.Equals("none", StringComparison.OrdinalIgnoreCase))
        {
            tags.Add("color_" + item.Color.ToLowerInvariant());
        }

        foreach (var season in item.Seasons ?? Array.Empty<string>())
        {
            tags.Add("season_" + season.ToLowerInvariant());
        }

        return tags;
    }

    public string GetMarketPlanningFamilyId(CosItemCategory category)
    {
        var family = this.GetMarketConfig().DemandFamilies.FirstOrDefault(candidate => candidate.Categories.Contains(category));
        return family?.Id ?? category.ToString().ToLowerInvariant();
    }

    /// <summary>
    /// The family's share of all configured base shares; a category with no family gets the
    /// synthetic family's 0.03.
    /// </summary>
    public float GetMarketPlanningFamilyShare(CosItemCategory category)
    {
        var families = this.GetMarketConfig().DemandFamilies;
        var family = families.FirstOrDefault(candidate => candidate.Categories.Contains(category));
        if (family is null)
        {
            return 0.03f;
        }

        var total = families.Sum(candidate => Math.Max(0f, candidate.BaseShare));
        return total <= 0f ? 0f : Math.Max(0f, family.BaseShare) / total;
    }

    // ------------------------------------------------------------------------------------------
    // Daily market: family, item and per-good states
    // ------------------------------------------------------------------------------------------

    /// <summary>
    /// Makes sure every configured family has a state for today. A changed family layout drops the
    /// saved family and item states; states older than yesterday are dropped too.
    /// </summary>
    private void EnsureDailyMarketFamilyStates()
    {
        var data = this.services.Save.Current;
        var config = this.GetMarketConfig();
        var today = Game1.Date.TotalDays;
        if (data.MarketFamilyLayoutVersion != config.FamilyLayoutVersion)
        {
            data.MarketFamilyLayoutVersion = config.FamilyLayoutVersion;
            data.DailyMarketFamilyStates.RemoveAll(state => state.Day == today);
            data.DailyMarketItemDemandStates.RemoveAll(state => state.Day == today);
            this.InvalidateDailyMarketItemDemandIndex();
        }

        if (data.DailyMarketFamilyStates.RemoveAll(state => state.Day < today - 1) > 0)
        {
            this.InvalidateDailyMarketItemDemandIndex();
        }

        if (data.DailyMarketItemDemandStates.RemoveAll(state => state.Day < today) > 0)
        {
            this.InvalidateDailyMarketItemDemandIndex();
        }

        data.DailyMarketStates.RemoveAll(state => state.Day < today);
        var demandScale = Math.Max(1, config.DemandScale);
        foreach (var family in config.DemandFamilies)
        {
            if (data.DailyMarketFamilyStates.Any(state => state.Day == today && state.FamilyId.Equals(family.Id, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            data.DailyMarketFamilyStates.Add(this.GenerateDailyMarketFamilyState(
                family,
                today,
                Math.Max(family.MinimumDemand, 1) * demandScale,
                externalStock: 0,
                initialized: true));
        }
    }

    /// <summary>
    /// Builds one family's state for a day. When initialized, base demand is rolled within the
    /// condition's range (times the demand scale) and outside stock within the family's range;
    /// the rolls are seeded by save, day and family so a reload gives the same market.
    /// </summary>
    private DailyMarketFamilyState GenerateDailyMarketFamilyState(
        MarketDemandFamilyDef family,
        int day,
        int demand,
        int externalStock,
        bool initialized)
    {
        var config = this.GetMarketConfig();
        var random = new Random(ShopSimulationAlgorithms.StableSeed(Game1.uniqueIDForThisGame, day, family.Id, "market-family"));
        var demandScale = Math.Max(1, config.DemandScale);
        var marketDemand = Math.Max(0, demand);
        var stock = Math.Max(0, externalStock);
        if (initialized)
        {
            var rolledDemand = random.Next(config.BaseDemandMin, config.BaseDemandMax + 1) * demandScale;
            marketDemand = Math.Max(marketDemand, rolledDemand);
            if (stock <= 0)
            {
                var rolledStock = random.Next(config.ExternalStockMin, config.ExternalStockMax + 1);
                var multiplier = family.ExternalStockMinMultiplier
                    + (float)random.NextDouble() * (family.ExternalStockMaxMultiplier - family.ExternalStockMinMultiplier);
                stock = Math.Max(0, (int)MathF.Round(rolledStock * multiplier));
            }
        }

        var state = new DailyMarketFamilyState
        {
            Day = day,
            FamilyId = family.Id,
            DemandScale = demandScale,
            MarketDemand = marketDemand,
            InitialDemand = marketDemand,
            ExternalStock = stock,
            GenerationSource = initialized ? "generated" : "provided"
        };
        this.ApplyMarketFamilyPressure(state);
        return state;
    }

    /// <summary>
    /// Pressure is demand over outside stock (stock floored at 1). The matching pressure tier
    /// gives the price factor range; the day's seeded roll picks the factor inside it and the
    /// condition's random factor scales it. The index is kept within 25..400 percent.
    /// </summary>
    private void ApplyMarketFamilyPressure(DailyMarketFamilyState state)
    {
        var config = this.GetMarketConfig();
        state.MarketPressure = state.MarketDemand / (float)Math.Max(1, state.ExternalStock);
        var tier = config.PressureTiers.FirstOrDefault(candidate =>
            state.MarketPressure >= candidate.MinPressure && state.MarketPressure < candidate.MaxPressure)
            ?? config.PressureTiers.LastOrDefault(candidate => state.MarketPressure >= candidate.MinPressure);
        var random = new Random(ShopSimulationAlgorithms.StableSeed(Game1.uniqueIDForThisGame, state.Day, state.FamilyId, "market-price-index"));
        var tierRoll = (float)random.NextDouble();
        var randomFactor = config.RandomFactorMin + (float)random.NextDouble() * (config.RandomFactorMax - config.RandomFactorMin);
        var factor = tier is null
            ? randomFactor
            : (tier.PriceFactorMin + tierRoll * (tier.PriceFactorMax - tier.PriceFactorMin)) * randomFactor;
        state.PressureTierId = tier?.Id ?? "";
        if (tier?.ExternalStockZero == true)
        {
            state.ExternalStock = 0;
        }

        state.PriceIndexPercent = Math.Clamp((int)MathF.Round(factor * 100f), 25, 400);
    }

    private void NormalizeDailyMarketFamilyState(DailyMarketFamilyState state)
    {
        state.DemandScale = Math.Max(1, state.DemandScale);
        state.MarketDemand = Math.Max(0, state.MarketDemand);
        state.InitialDemand = Math.Max(0, state.InitialDemand);
        state.ExternalStock = Math.Max(0, state.ExternalStock);
        if (state.PriceIndexPercent <= 0)
        {
            state.PriceIndexPercent = 100;
        }

        state.FamilyId ??= "";
        state.PressureTierId ??= "";
        state.GenerationSource ??= "";
    }

    /// <summary>
    /// Raises today's family demand to cover the expected customers: each family wants its share
    /// of them (at least its minimum demand), times the demand scale. Demand already added is kept;
    /// a family only grows when more customers are expected than it was sized for.
    /// </summary>
    public void EnsureDailyMarketFamilyDemand(int expectedCustomerCount)
    {
        var expected = Math.Max(0, expectedCustomerCount);
        var config = this.GetMarketConfig();
        var families = config.DemandFamilies;
        if (families.Length == 0)
        {
            return;
        }

        var allocation = ShopSimulationAlgorithms.AllocateScaledDemandTotal(
            families.Select(family => Math.Max(0.001f, family.BaseShare)).ToList(),
            families.Select(family => family.MinimumDemand).ToList(),
            expected,
            Math.Max(1, config.DemandScale));
        for (var index = 0; index < families.Length; index++)
        {
            var state = this.GetOrCreateDailyMarketFamilyState(families[index]);
            if (state.ExpectedCustomerCount >= expected)
            {
                continue;
            }

            state.ExpectedCustomerCount = expected;
            var missing = allocation[index] - state.MarketDemand;
            if (missing > 0)
            {
                state.MarketDemand += missing;
                state.AddedDemand += missing;
                this.ApplyMarketFamilyPressure(state);
            }
        }

        this.marketPriceRefreshCache.Clear();
    }

    /// <summary>
    /// Item states of one family for today. Missing members get a share of the family's demand and
    /// outside stock by rank-concentrated weights of their demand and stock price weights (cheaper
    /// goods rank first), so the top good gets the most without taking most of the family's demand.
    /// </summary>
    private IReadOnlyList<DailyMarketItemDemandState> EnsureDailyMarketItemDemandStates(
        MarketDemandFamilyDef family,
        DailyMarketFamilyState familyState,
        IReadOnlyList<CosItemDef> members)
    {
        var data = this.services.Save.Current;
        var existing = data.DailyMarketItemDemandStates
            .Where(state => state.Day == familyState.Day && state.FamilyId.Equals(family.Id, StringComparison.OrdinalIgnoreCase))
            .ToList();
        var missing = members
            .Where(member => !existing.Any(state => this.GetMarketStateItemAliases(member).Contains(state.ItemId)))
            .ToList();
        if (missing.Count > 0)
        {
            var distribution = this.EnsureMarketDistributionState();
            var rules = this.GetMarketConfig().Distribution;
            var entries = members.Select(member => distribution.Items
                    .FirstOrDefault(entry => entry.ItemId.Equals(member.Id, StringComparison.OrdinalIgnoreCase)))
                .ToList();
            var weights = ShopSimulationAlgorithms.BuildRankConcentratedWeights(entries.Select(entry => entry?.DemandPriceWeight ?? 1f).ToList(), rules.DetailDemandConcentration);
            var stockWeights = ShopSimulationAlgorithms.BuildRankConcentratedWeights(entries.Select(entry => entry?.StockPriceWeight ?? 1f).ToList(), rules.DetailStockConcentration);
            var demand = ShopSimulationAlgorithms.AllocateLargestRemainder(weights, familyState.MarketDemand);
            var stock = ShopSimulationAlgorithms.AllocateLargestRemainder(stockWeights, familyState.ExternalStock);
            for (var index = 0; index < members.Count; index++)
            {
                if (!missing.Contains(members[index]))
                {
                    continue;
                }

                var state = new DailyMarketItemDemandState
                {
                    Day = familyState.Day,
                    FamilyId = family.Id,
                    ItemId = members[index].Id,
                    MarketDemand = demand[index],
                    InitialDemand = demand[index],
                    ExternalStock = stock[index],
                    DemandWeight = weights[index],
                    StockWeight = stockWeights[index],
                    OwnedCountAtAllocation = this.CountOwnedMarketItem(members[index]),
                    GenerationSource = "family-allocation"
                };
                data.DailyMarketItemDemandStates.Add(state);
                existing.Add(state);
            }

            this.InvalidateDailyMarketItemDemandIndex();
            this.ReconcileDailyMarketItemDemandStates(familyState, existing);
        }

        return existing;
    }

    private int CountOwnedMarketItem(CosItemDef item)
    {
        var aliases = this.GetMarketStateItemAliases(item);
        return Game1.player?.Items.Where(candidate => candidate is not null && aliases.Contains(candidate.QualifiedItemId)).Sum(candidate => candidate!.Stack) ?? 0;
    }

    /// <summary>
    /// Item demand never adds up to more than the family's demand: any excess is cut from the
    /// items with the largest demand first.
    /// </summary>
    private void ReconcileDailyMarketItemDemandStates(DailyMarketFamilyState familyState, List<DailyMarketItemDemandState> states)
    {
        var total = states.Sum(state => Math.Max(0, state.MarketDemand));
        var excess = total - Math.Max(0, familyState.MarketDemand);
        if (excess <= 0)
        {
            return;
        }

        var ordered = states.OrderByDescending(state => state.MarketDemand).ToList();
        var cuts = ShopSimulationAlgorithms.AllocateCappedReduction(ordered.Select(state => state.MarketDemand).ToList(), excess);
        for (var index = 0; index < ordered.Count; index++)
        {
            ordered[index].MarketDemand -= cuts[index];
            ordered[index].RemovedDemand += cuts[index];
        }
    }

    /// <summary>
    /// Today's market state of one good, created on first read: demand comes from its item state
    /// (itemized families) or the family pool, the price is the base price scaled by the family's
    /// price index and the good's distribution weights.
    /// </summary>
    private DailyMarketState GetOrCreateDailyMarketState(CosItemDef item)
    {
        var data = this.services.Save.Current;
        var today = Game1.Date.TotalDays;
        var aliases = this.GetMarketStateItemAliases(item);
        var existing = data.DailyMarketStates.FirstOrDefault(state => state.Day == today && aliases.Contains(state.ItemId));
        if (existing is not null)
        {
            return existing;
        }

        var familyState = this.GetOrCreateDailyMarketFamilyState(item);
        var itemState = this.GetOrCreateDailyMarketItemDemandState(item);
        var distribution = this.EnsureMarketDistributionState().Items
            .FirstOrDefault(entry => entry.ItemId.Equals(item.Id, StringComparison.OrdinalIgnoreCase));
        var state = new DailyMarketState
        {
            Day = today,
            ItemId = item.Id,
            MarketDemand = itemState?.MarketDemand ?? familyState.MarketDemand,
            InitialDemand = itemState?.InitialDemand ?? familyState.InitialDemand,
            ExternalStock = itemState?.ExternalStock ?? familyState.ExternalStock,
            MarketPressure = familyState.MarketPressure,
            PressureTierId = familyState.PressureTierId,
            DemandPriceWeight = distribution?.DemandPriceWeight ?? 1f,
            StockPriceWeight = distribution?.StockPriceWeight ?? 1f,
            GenerationSource = "family:" + familyState.FamilyId
        };
        state.MarketPrice = this.CalculateDailyMarketItemPrice(item, familyState);
        data.DailyMarketStates.Add(state);
        return state;
    }

    private int CalculateDailyMarketItemPrice(CosItemDef item, DailyMarketFamilyState familyState)
    {
        var basePrice = this.GetBaseItemPrice(item);
        var season = this.GetSeasonalMarketMultiplier(item);
        return Math.Max(1, (int)MathF.Round(basePrice * familyState.PriceIndexPercent / 100f * season));
    }

    /// <summary>
    /// Called after a governed change to a family's demand: pressure and price index are worked
    /// out again and today's prices of the family's goods follow the new index.
    /// </summary>
    private void RefreshMarketFamilyAfterGovernedMutation(DailyMarketFamilyState state)
    {
        this.NormalizeDailyMarketFamilyState(state);
        this.ApplyMarketFamilyPressure(state);
        var today = state.Day;
        foreach (var marketState in this.services.Save.Current.DailyMarketStates.Where(candidate => candidate.Day == today).ToList())
        {
            if (!this.TryResolveStockItemDef(marketState.ItemId, out var item) || item is null
                || !this.ResolveMarketDemandFamily(item).Id.Equals(state.FamilyId, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            marketState.MarketPressure = state.MarketPressure;
            marketState.PressureTierId = state.PressureTierId;
            marketState.MarketPrice = this.CalculateDailyMarketItemPrice(item, state);
        }

        this.marketPriceRefreshCache.Clear();
    }

    /// <summary>
    /// Drops today's market (per-good, family and item states) so it is generated again.
    /// </summary>
    public void ResetDailyMarketStates()
    {
        var data = this.services.Save.Current;
        data.DailyMarketStates.Clear();
        data.DailyMarketFamilyStates.Clear();
        data.DailyMarketItemDemandStates.Clear();
        data.MarketDistribution = new MarketDistributionState();
        this.InvalidateDailyMarketItemDemandIndex();
        this.marketPriceRefreshCache.Clear();
        this.itemValuationCache.Clear();
        this.marketFamilyResolutionCache.Clear();
    }

    /// <summary>
    /// Price distribution of the catalog, rebuilt when the catalog, its prices or the rules change:
    /// per category the item count and price range, per item its price rank in the category and
    /// the demand and stock weights that rank gives (dearer goods sell and stock less).
    /// </summary>
    public MarketDistributionState EnsureMarketDistributionState()
    {
        var data = this.services.Save.Current;
        var config = this.GetMarketConfig();
        var rules = config.Distribution ?? new MarketDistributionRuleDef();
        var items = this.GetMarketCatalogItems()
            .Select(item => (Item: item, Price: this.GetBaseItemPrice(item)))
            .ToList();
        var fingerprint = config.Id + "|" + rules.DemandPricePenalty + "|" + rules.StockPricePenalty + "|" + rules.MinimumDemandPriceWeight + "|"
            + string.Join(",", items.Select(entry => entry.Item.Id + ":" + entry.Item.Category + ":" + entry.Price));
        data.MarketDistribution ??= new MarketDistributionState();
        if (data.MarketDistribution.Fingerprint == fingerprint)
        {
            return data.MarketDistribution;
        }

        var state = new MarketDistributionState { Fingerprint = fingerprint, BuiltDay = Game1.Date.TotalDays };
        foreach (var group in items.GroupBy(entry => entry.Item.Category))
        {
            var ordered = group.OrderBy(entry => entry.Price).ThenBy(entry => entry.Item.Id, StringComparer.OrdinalIgnoreCase).ToList();
            var categoryId = group.Key.ToString();
            var count = ordered.Count;
            var minimumCount = rules.CategoryMinimumItemCounts.TryGetValue(categoryId, out var configuredMinimum) ? configuredMinimum : 1;
            state.Categories.Add(new MarketDistributionCategoryState
            {
                Category = categoryId,
                ItemCount = Math.Max(count, minimumCount),
                MinBasePrice = ordered.First().Price,
                MaxBasePrice = ordered.Last().Price,
                DemandMin = 1,
                DemandMedian = Math.Max(1, config.BaseDemandMin + (config.BaseDemandMax - config.BaseDemandMin) / 2),
                DemandMax = Math.Max(1, config.BaseDemandMax)
            });
            for (var index = 0; index < count; index++)
            {
                var percentile = count <= 1 ? 0.5f : index / (float)(count - 1);
                state.Items.Add(new MarketDistributionItemState
                {
                    ItemId = ordered[index].Item.Id,
                    Category = categoryId,
                    BasePrice = ordered[index].Price,
                    PricePercentile = percentile,
                    DemandPriceWeight = Math.Max(rules.MinimumDemandPriceWeight, 1f - rules.DemandPricePenalty * percentile),
                    StockPriceWeight = Math.Max(0.05f, 1f - rules.StockPricePenalty * percentile)
                });
            }
        }

        data.MarketDistribution = state;
        return state;
    }

    // ------------------------------------------------------------------------------------------
    // Shelf prices
    // ------------------------------------------------------------------------------------------

    private MarketPriceCacheKey CreateMarketPriceCacheKey(CosItemDef item, ShelfStockBatchState? batch = null)
    {
        return new MarketPriceCacheKey(
            item.Id,
            item.QualifiedItemId,
            item.StardewObjectId,
            item.Category,
            batch is not null,
            batch?.PreserveType,
            batch?.PreservedItemId,
            batch?.ItemSnapshot?.ObjectPrice ?? -1,
            batch?.Quality ?? 0);
    }

    /// <summary>
    /// A batch is a priced variant when it carries a preserve type or preserved input and its exact
    /// snapshot knows the object's own price; that price is the variant's base.
    /// </summary>
    private bool TryGetShelfBatchVariantBasePrice(CosItemDef item, ShelfStockBatchState batch, out int basePrice)
    {
        basePrice = 0;
        if (string.IsNullOrWhiteSpace(batch.PreserveType) && string.IsNullOrWhiteSpace(batch.PreservedItemId))
        {
            return false;
        }

        if (batch.ItemSnapshot?.ObjectPrice is > 0 and var snapshotPrice)
        {
            basePrice = snapshotPrice;
            return true;
        }

        return false;
    }

    private void BeginMarketPriceRefreshScope()
    {
        this.marketPriceRefreshScopeDepth++;
    }

    private void EndMarketPriceRefreshScope()
    {
        this.marketPriceRefreshScopeDepth = Math.Max(0, this.marketPriceRefreshScopeDepth - 1);
        if (this.marketPriceRefreshScopeDepth == 0)
        {
            this.marketPriceRefreshCache.Clear();
        }
    }

    /// <summary>
    /// Every stocked batch on every shelf gets today's market price; batches on the market band
    /// follow it, custom prices are kept.
    /// </summary>
    public void RefreshAllShelfMarketPrices()
    {
        this.BeginMarketPriceRefreshScope();
        try
        {
            foreach (var shelf in this.services.Save.Current.Shelves.ToList())
            {
                this.RefreshShelfMarketPrices(shelf, persist: false);
            }
        }
        finally
        {
            this.EndMarketPriceRefreshScope();
        }
    }

    public void RefreshShelfMarketPrices(ShelfState shelf)
    {
        this.BeginMarketPriceRefreshScope();
        try
        {
            this.RefreshShelfMarketPrices(shelf, persist: true);
        }
        finally
        {
            this.EndMarketPriceRefreshScope();
        }
    }

    private void RefreshShelfMarketPrices(ShelfState shelf, bool persist)
    {
        var slot = this.GetShelfSlot(shelf);
        var changed = false;
        foreach (var batch in slot.Batches.Where(candidate => candidate.Quantity > 0))
        {
            if (!this.TryResolveStockItemDef(batch.ItemId, out var item) || item is null)
            {
                continue;
            }

            batch.Price ??= new PriceState();
            var marketPrice = this.GetDailyMarketPrice(item, batch);
            if (batch.Price.MarketPrice != marketPrice)
            {
                batch.Price.MarketPrice = marketPrice;
                changed = true;
            }

            if (batch.Price.Band == PriceBand.Market && batch.Price.CustomPrice != marketPrice)
            {
                batch.Price.CustomPrice = marketPrice;
                changed = true;
            }
        }

        this.SyncSlotSummary(slot);
        shelf.Price = slot.Price;
        if (changed && persist)
        {
            this.PersistShelfState(shelf);
        }
    }

    public int GetCurrentShelfMarketPrice(ShelfStockBatchState batch)
    {
        return this.TryResolveStockItemDef(batch.ItemId, out var item) && item is not null
            ? this.GetDailyMarketPrice(item, batch)
            : Math.Max(0, batch.Price?.MarketPrice ?? 0);
    }

    public int GetCurrentShelfMarketPrice(ShelfSlotState slot)
    {
        var batch = slot.Batches.FirstOrDefault(candidate => candidate.Quantity > 0);
        if (batch is not null)
        {
            return this.GetCurrentShelfMarketPrice(batch);
        }

        return this.TryResolveStockItemDef(slot.ItemId, out var item) && item is not null
            ? this.GetDailyMarketPrice(item)
            : Math.Max(0, slot.Price?.MarketPrice ?? 0);
    }

    /// <summary>
    /// Sets one price on every stocked batch of the slot; a price equal to the market price puts
    /// the batch back on the market band, any other price makes it a custom price.
    /// </summary>
    private void SetCustomPrice(ShelfSlotState slot, int price)
    {
        foreach (var batch in slot.Batches.Where(candidate => candidate.Quantity > 0))
        {
            this.SetBatchCustomPrice(slot, batch, price, sync: false);
        }

        this.SyncSlotSummary(slot);
    }

    private void SetBatchCustomPrice(ShelfSlotState slot, ShelfStockBatchState batch, int price)
    {
        this.SetBatchCustomPrice(slot, batch, price, sync: true);
    }

    private void SetBatchCustomPrice(ShelfSlotState slot, ShelfStockBatchState batch, int price, bool sync)
    {
        batch.Price ??= new PriceState();
        batch.Price.CustomPrice = Math.Max(1, price);
        var market = Math.Max(1, batch.Price.MarketPrice);
        var ratio = batch.Price.CustomPrice / (float)market;
        batch.Price.Band = ratio switch
        {
            < 0.75f => PriceBand.VeryLow,
            < 0.95f => PriceBand.Low,
            <= 1.05f => PriceBand.Market,
            <= 1.3f => PriceBand.Premium,
            _ => PriceBand.VeryPremium
        };
        if (batch.Price.Band == PriceBand.Market && batch.Price.CustomPrice != market)
        {
            batch.Price.Band = ratio < 1f ? PriceBand.Low : PriceBand.Premium;
        }

        if (sync)
        {
            this.SyncSlotSummary(slot);
        }
    }

    /// <summary>
    /// The slot mirrors its batches: item of the first stocked batch, the total quantity, and the
    /// first stocked batch's price (a copy). An empty slot keeps no item.
    /// </summary>
    private void SyncSlotSummary(ShelfSlotState slot)
    {
        slot.Batches.RemoveAll(batch => batch is null || batch.Quantity <= 0);
        var first = slot.Batches.FirstOrDefault();
        slot.Quantity = slot.Batches.Sum(batch => batch.Quantity);
        slot.ItemId = first?.ItemId ?? "";
        var price = first?.Price ?? new PriceState();
        slot.Price = new PriceState
        {
            Cost = price.Cost,
            MarketPrice = price.MarketPrice,
            CustomPrice = price.CustomPrice,
            Band = price.Band,
            PurchaseProbabilityMultiplier = price.PurchaseProbabilityMultiplier
        };
    }

    /// <summary>
    /// A new batch's price: cost and market price stored on the item win (what was paid and quoted
    /// at purchase), else the catalog cost and today's market price. It starts on the market band.
    /// </summary>
    public PriceState CreateDefaultPriceState(CosItemDef item, Item? source)
    {
        var cost = this.TryReadPositiveModDataInt(source, StockUnitCostModDataKey, out var storedCost)
            ? storedCost
            : Math.Max(0, item.BaseCost);
        var market = this.TryReadPositiveModDataInt(source, MarketStockMarketPriceModDataKey, out var storedMarket)
            ? storedMarket
            : this.GetDailyMarketPrice(item);
        return new PriceState
        {
            Cost = cost,
            MarketPrice = market,
            CustomPrice = market,
            Band = PriceBand.Market,
            PurchaseProbabilityMultiplier = 1f
        };
    }

    // ------------------------------------------------------------------------------------------
    // Prices and valuation
    // ------------------------------------------------------------------------------------------

    /// <summary>
    /// The good's base price: the catalog market price, else the game's price of the object, else
    /// the catalog cost; at least 1.
    /// </summary>
    public int GetBaseItemPrice(CosItemDef item)
    {
        if (item.MarketPrice > 0)
        {
            return item.MarketPrice;
        }

        if (this.TryCreateMarketGameItem(item) is SObject obj && obj.Price > 0)
        {
            return obj.Price;
        }

        return Math.Max(1, item.BaseCost);
    }

    /// <summary>
    /// What the game's shipping bin pays for one unit; half the base price when the game has no
    /// price for it.
    /// </summary>
    private int GetShippingBinPrice(CosItemDef item)
    {
        var gamePrice = this.TryCreateMarketGameItem(item)?.sellToStorePrice() ?? 0;
        return gamePrice > 0 ? gamePrice : Math.Max(1, this.GetBaseItemPrice(item) / 2);
    }

    private Item? TryCreateMarketGameItem(CosItemDef item)
    {
        var id = !string.IsNullOrWhiteSpace(item.QualifiedItemId)
            ? item.QualifiedItemId
            : !string.IsNullOrWhiteSpace(item.StardewObjectId) ? "(O)" + item.StardewObjectId : "";
        return string.IsNullOrWhiteSpace(id) ? null : ItemRegistry.Create(id, 1, 0, allowNull: true);
    }

    /// <summary>
    /// The value the economy measures against (the appraisal a supplier starts from): the
    /// catalog's wholesale cost, else what the shipping bin gives.
    /// </summary>
    private int GetEconomicReferenceValue(CosItemDef item)
    {
        return Math.Max(1, item.BaseCost > 0 ? item.BaseCost : this.GetShippingBinPrice(item));
    }

    /// <summary>
    /// In-season goods cost a little less (0.9), out-of-season ones more (1.2); goods with no
    /// season list are neutral.
    /// </summary>
    private float GetSeasonalMarketMultiplier(CosItemDef item)
    {
        if (item.Seasons is null || item.Seasons.Length == 0)
        {
            return 1f;
        }

        return item.Seasons.Contains(Game1.currentSeason, StringComparer.OrdinalIgnoreCase) ? 0.9f : 1.2f;
    }

    /// <summary>
    /// Valuation floors from the condition's valuation rules that match the item; for each floor
    /// the highest matching rule wins. The minimum supplier cost is never below the item's base
    /// price, so no quote undercuts it. A preserved-input rule raises the appraisal to the input's
    /// base price times its multiplier plus its additive.
    /// </summary>
    private ItemValuationSnapshot GetItemValuationSnapshot(CosItemDef item, ShelfStockBatchState? batch = null)
    {
        var snapshot = new ItemValuationSnapshot { MinimumSupplierCost = this.GetBaseItemPrice(item) };
        var applied = new List<string>();
        var tags = this.GetMarketContextTags(item);
        var aliases = this.GetMarketStateItemAliases(item);
        var preserveType = batch?.PreserveType ?? "";
        foreach (var rule in this.GetMarketConfig().ValuationRules.OrderBy(rule => rule.Priority))
        {
            var matches = (rule.Categories.Length == 0 || rule.Categories.Contains(item.Category))
                && (rule.ItemIds.Length == 0 || rule.ItemIds.Any(aliases.Contains))
                && (rule.PreserveTypes.Length == 0 || rule.PreserveTypes.Contains(preserveType, StringComparer.OrdinalIgnoreCase))
                && (rule.ContextTags.Length == 0 || rule.ContextTags.Any(tags.Contains))
                && (!rule.GalaxyWeapon || (item.Category == CosItemCategory.Weapon && item.Id.Contains("galaxy", StringComparison.OrdinalIgnoreCase)));
            if (!matches)
            {
                continue;
            }

            applied.Add(rule.Id);
            snapshot.MinimumAppraisedValue = Math.Max(snapshot.MinimumAppraisedValue, rule.MinimumAppraisedValue);
            snapshot.MinimumSupplierCost = Math.Max(snapshot.MinimumSupplierCost, rule.MinimumSupplierCost);
            snapshot.MinimumMarketPrice = Math.Max(snapshot.MinimumMarketPrice, rule.MinimumMarketPrice);
            if (rule.PreservedInputMultiplier > 0f
                && batch is not null
                && !string.IsNullOrWhiteSpace(batch.PreservedItemId)
                && this.TryResolveStockItemDef(batch.PreservedItemId, out var input)
                && input is not null)
            {
                var inputValue = (int)MathF.Round(this.GetBaseItemPrice(input) * rule.PreservedInputMultiplier) + rule.PreservedInputAdditive;
                snapshot.MinimumAppraisedValue = Math.Max(snapshot.MinimumAppraisedValue, inputValue);
            }
        }

        snapshot.AppliedRuleIds = applied.ToArray();
        return snapshot;
    }

    /// <summary>
    /// Same as the valuation snapshot, remembered per good and variant for the day.
    /// </summary>
    private ItemValuationSnapshot GetCachedItemValuation(CosItemDef item, ShelfStockBatchState? batch)
    {
        var today = Game1.Date.TotalDays;
        if (this.itemValuationCacheDay != today)
        {
            this.itemValuationCache.Clear();
            this.itemValuationCacheDay = today;
        }

        var key = this.CreateMarketPriceCacheKey(item, batch);
        if (!this.itemValuationCache.TryGetValue(key, out var valuation))
        {
            valuation = this.GetItemValuationSnapshot(item, batch);
            this.itemValuationCache[key] = valuation;
        }

        return valuation;
    }

    /// <summary>
    /// Stable string hash (FNV-1a), the same on every run and platform; may be negative.
    /// </summary>
    private static int StableHash(string value)
    {
        unchecked
        {
            var hash = 2166136261;
            foreach (var character in value ?? "")
            {
                hash ^= character;
                hash *= 16777619;
            }

            return (int)hash;
        }
    }

    // ------------------------------------------------------------------------------------------
    // Suppliers and their shops
    // ------------------------------------------------------------------------------------------

    private static bool IsProgressSupplierShopId(string shopId)
    {
        return shopId.Equals(PosterCopyShopId, StringComparison.OrdinalIgnoreCase)
            || shopId.Equals(MarketingCourseShopId, StringComparison.OrdinalIgnoreCase)
            || shopId.Equals(ShelfSpecialistShopId, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Adds the shop to the viewer's unlocked suppliers and grants its automatic supplier tags.
    /// False when the id is unknown or the shop was already unlocked.
    /// </summary>
    private bool UnlockSupplierShop(string shopId)
    {
        if (string.IsNullOrWhiteSpace(shopId))
        {
            return false;
        }

        var known = this.services.Data.SupplierShops.TryGetValue(shopId, out var shop) && shop is not null;
        if (!known && !IsProgressSupplierShopId(shopId))
        {
            return false;
        }

        var progression = this.services.ProgressScopes.GetForViewer();
        if (progression.UnlockedSupplierShopIds.Contains(shopId, StringComparer.OrdinalIgnoreCase))
        {
            return false;
        }

        progression.UnlockedSupplierShopIds.Add(shop?.Id ?? shopId);
        if (shopId.Equals(PosterCopyShopId, StringComparison.OrdinalIgnoreCase))
        {
            progression.PosterCopyShopUnlocked = true;
        }

        if (shop is not null && shop.AutoUnlockSupplierValueTagIds.Length > 0)
        {
            this.UnlockSupplierValueTags(shop.AutoUnlockSupplierValueTagIds);
        }

        return true;
    }

    /// <summary>
    /// The shop's offers for today: its fixed slots, then rotating offers drawn from its other
    /// slots and (when allowed) generated catalog goods of its pool categories. The number of
    /// offers is the shop's visible count plus contract and unlocked extra slots (at most 10);
    /// rotating offers stay for the shop's rotation period and are kept in the save.
    /// </summary>
    private IReadOnlyList<SupplierShopSlotDef> BuildSupplierShopSlots(SupplierShopDef shop)
    {
        var slots = shop.Slots ?? Array.Empty<SupplierShopSlotDef>();
        var fixedSlots = slots.Take(Math.Max(0, shop.FixedSlotCount)).ToList();
        var progression = this.services.ProgressScopes.GetForViewer();
        var extraSlots = Math.Max(0, this.GetContractGroupBenefits(this.GetSupplierContractGroupId(shop)).ExtraSlots)
            + progression.SupplierShopSlotUnlocks
                .Where(state => state.ShopId.Equals(shop.Id, StringComparison.OrdinalIgnoreCase))
                .Sum(state => Math.Max(0, state.ExtraSlots));
        var visible = Math.Clamp(Math.Max(shop.BaseVisibleSlotCount, fixedSlots.Count) + extraSlots, fixedSlots.Count, 10);
        var pool = slots.Skip(fixedSlots.Count).ToList();
        if (shop.AllowGeneratedPoolItems)
        {
            var categories = (shop.PoolCategories.Length > 0 ? shop.PoolCategories : shop.Categories)
                .Select(name => Enum.TryParse<CosItemCategory>(name, true, out var category) ? (CosItemCategory?)category : null)
                .Where(category => category.HasValue)
                .Select(category => category!.Value)
                .ToHashSet();
            var taken = slots.Select(slot => slot.ItemId).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var generatedIndex = 0;
            foreach (var item in this.GetMarketCatalogItems().Where(item => categories.Contains(item.Category) && !taken.Contains(item.Id)))
            {
                var tags = this.GetMarketContextTags(item);
                if (shop.PoolRequiredContextTags.Length > 0 && !shop.PoolRequiredContextTags.Any(tags.Contains)
                    || shop.PoolExcludedContextTags.Any(tags.Contains))
                {
                    continue;
                }

                pool.Add(new SupplierShopSlotDef
                {
                    ItemId = item.Id,
                    IsGenerated = true,
                    GeneratedSlotIndex = generatedIndex++,
                    DailyLimit = fixedSlots.FirstOrDefault()?.DailyLimit ?? 10
                });
            }
        }

        var rotatingCount = Math.Min(pool.Count, visible - fixedSlots.Count);
        if (rotatingCount <= 0)
        {
            return fixedSlots;
        }

        var periodKey = Game1.Date.TotalDays / Math.Max(1, shop.RotationDays);
        var saved = progression.SupplierOfferRotations
            .Where(state => state.ShopId.Equals(shop.Id, StringComparison.OrdinalIgnoreCase) && state.PeriodKey == periodKey)
            .OrderBy(state => state.SlotIndex)
            .Select(state => pool.FirstOrDefault(slot => slot.ItemId.Equals(state.ItemId, StringComparison.OrdinalIgnoreCase)))
            .Where(slot => slot is not null)
            .Cast<SupplierShopSlotDef>()
            .ToList();
        if (saved.Count != rotatingCount)
        {
            saved = pool
                .OrderBy(slot => (uint)StableHash($"{Game1.uniqueIDForThisGame}|{shop.Id}|{periodKey}|{slot.ItemId}"))
                .ThenBy(slot => slot.ItemId, StringComparer.OrdinalIgnoreCase)
                .Take(rotatingCount)
                .ToList();
            progression.SupplierOfferRotations.RemoveAll(state => state.ShopId.Equals(shop.Id, StringComparison.OrdinalIgnoreCase));
            for (var index = 0; index < saved.Count; index++)
            {
                progression.SupplierOfferRotations.Add(new SupplierOfferRotationState
                {
                    ShopId = shop.Id,
                    SlotIndex = fixedSlots.Count + index,
                    PeriodKey = periodKey,
                    ItemId = saved[index].ItemId
                });
            }
        }

        return fixedSlots.Concat(saved).ToList();
    }

    /// <summary>
    /// The poster copy shop sells the common poster pack while any common poster can still be
    /// drawn.
    /// </summary>
    private IReadOnlyList<SupplierShopSlotDef> GetPosterCopyShopSlots()
    {
        if (this.GetCommonPosterPackChoices(this.services.ProgressScopes.GetForViewer()).Count == 0)
        {
            return Array.Empty<SupplierShopSlotDef>();
        }

        return new[]
        {
            new SupplierShopSlotDef { ItemId = "registry:" + CommonPosterPackQualifiedItemId, UnitCost = 500, MarketPrice = 500, DailyLimit = 3 }
        };
    }

    /// <summary>
    /// The marketing course shop sells the course pack while its tag pool still has a locked tag.
    /// </summary>
    private IReadOnlyList<SupplierShopSlotDef> GetMarketingCourseShopSlots()
    {
        var progression = this.services.ProgressScopes.GetForViewer();
        var pool = this.GetMarketingCoursePoolValueTagIds(progression);
        if (!pool.Any(tagId => !progression.UnlockedValueTagIds.Contains(tagId, StringComparer.OrdinalIgnoreCase)))
        {
            return Array.Empty<SupplierShopSlotDef>();
        }

        return new[]
        {
            new SupplierShopSlotDef { ItemId = "registry:" + MarketingCoursePackQualifiedItemId, UnitCost = 1000, MarketPrice = 1000, DailyLimit = 1 }
        };
    }

    /// <summary>
    /// The shelf specialist sells every placeable shelf fixture of the data files. A fixture costs
    /// 100g plus 10g a unit of capacity.
    /// </summary>
    private IReadOnlyList<SupplierShopSlotDef> GetShelfSpecialistShopSlots()
    {
        return this.services.Data.Shelves.Values
            .Where(shelf => !string.IsNullOrWhiteSpace(shelf.BigCraftableId))
            .OrderBy(shelf => shelf.Id, StringComparer.OrdinalIgnoreCase)
            .Select(shelf => new SupplierShopSlotDef
            {
                ItemId = "shelf:" + shelf.Id,
                UnitCost = GetFixtureUnitCost(shelf),
                MarketPrice = GetFixtureUnitCost(shelf),
                DailyLimit = 5
            })
            .ToList();
    }

    private static int GetFixtureUnitCost(ShelfDef shelf)
    {
        return 100 + 10 * Math.Max(0, shelf.Capacity);
    }

    public int GetSupplierSlotDailyLimit(SupplierShopSlotDef slot)
    {
        return Math.Max(1, slot.DailyLimit);
    }

    /// <summary>
    /// Units of the item bought from the shop today by the viewer's scope; old and new id forms of
    /// one good count together.
    /// </summary>
    public int GetSupplierDailyPurchasedCount(string shopId, string itemId)
    {
        var today = Game1.Date.TotalDays;
        var aliases = this.GetSupplierPurchaseAliases(itemId);
        return this.services.ProgressScopes.GetForViewer().SupplierDailyPurchases
            .Where(state => state.Day == today
                && state.SupplierId.Equals(shopId, StringComparison.OrdinalIgnoreCase)
                && aliases.Contains(state.ItemId))
            .Sum(state => Math.Max(0, state.QuantityPurchased));
    }

    public int GetSupplierPurchaseCount(string shopId, string itemId)
    {
        var aliases = this.GetSupplierPurchaseAliases(itemId);
        return this.services.ProgressScopes.GetForViewer().SupplierPurchaseStats
            .Where(state => state.SupplierId.Equals(shopId, StringComparison.OrdinalIgnoreCase) && aliases.Contains(state.ItemId))
            .Sum(state => Math.Max(0, state.QuantityPurchased));
    }

    /// <summary>
    /// Busy markets (demand above outside stock) make suppliers dearer and quiet ones cheaper:
    /// one tenth of the pressure's distance from 1, within 0.8..1.25.
    /// </summary>
    private float GetSupplierDemandMarketMultiplier(string itemId)
    {
        if (!this.TryResolveStockItemDef(itemId, out var item) || item is null)
        {
            return 1f;
        }

        var family = this.GetOrCreateDailyMarketFamilyState(item);
        return 1f + Math.Clamp((family.MarketPressure - 1f) * 0.1f, -0.2f, 0.25f);
    }

    /// <summary>
    /// Quotes sit halfway between appraisal and market unless the data sets a position; licensed
    /// specialty suppliers quote a little higher.
    /// </summary>
    private float GetDefaultSupplierQuotePosition(SupplierShopDef shop)
    {
        return string.IsNullOrWhiteSpace(shop.RequiredLicenseId) ? 0.5f : 0.6f;
    }

    /// <summary>
    /// Why an immediate service pack cannot be bought now, or null when it can (or the item is no
    /// immediate service).
    /// </summary>
    public string? GetImmediateSupplierServiceUnavailableMessageKey(string registryItemId)
    {
        var progression = this.services.ProgressScopes.GetForViewer();
        if (registryItemId.Equals(MarketingCoursePackQualifiedItemId, StringComparison.OrdinalIgnoreCase))
        {
            var pool = this.GetMarketingCoursePoolValueTagIds(progression);
            return pool.Any(tagId => !progression.UnlockedValueTagIds.Contains(tagId, StringComparer.OrdinalIgnoreCase))
                ? null
                : "purchase_app.marketing_course.exhausted";
        }

        if (registryItemId.Equals(CommonPosterPackQualifiedItemId, StringComparison.OrdinalIgnoreCase))
        {
            return this.GetCommonPosterPackChoices(progression).Count > 0 ? null : "purchase_app.poster_pack.exhausted";
        }

        return null;
    }

    /// <summary>
    /// Common posters a pack can contain; the opening posters are given by the story and never
    /// drawn.
    /// </summary>
    private IReadOnlyList<PosterDef> GetCommonPosterPackChoices(ProgressionState progression)
    {
        return this.services.Data.Posters.Values
            .Where(poster => poster.Rarity == PosterRarity.Common)
            .Where(poster => !poster.ObjectId.Equals(OpeningPosterItemId, StringComparison.OrdinalIgnoreCase))
            .OrderBy(poster => poster.Id, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public void LogSupplierDiagnostics(string filter)
    {
        var builder = new StringBuilder();
        foreach (var shop in this.services.Data.SupplierShops.Values.OrderBy(shop => shop.Id, StringComparer.OrdinalIgnoreCase))
        {
            if (!string.IsNullOrWhiteSpace(filter) && !shop.Id.Contains(filter.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            builder.AppendLine($"COS supplier {shop.Id}: unlocked={this.IsSupplierShopUnlocked(shop)}, group={this.GetSupplierContractGroupId(shop)}");
            foreach (var slot in this.GetSupplierShopSlots(shop))
            {
                if (this.TryResolveStockItemDef(slot.ItemId, out var item) && item is not null)
                {
                    var quote = this.GetSupplierPriceQuote(shop, slot, item);
                    builder.AppendLine($"  {slot.ItemId}: cost={quote.UnitCost}, market={quote.MarketPrice}, limit={quote.DailyLimit}, bought={quote.PurchasedToday}, generated={slot.IsGenerated}");
                }
                else
                {
                    builder.AppendLine($"  {slot.ItemId}: cost={slot.UnitCost}, limit={this.GetSupplierSlotDailyLimit(slot)}");
                }
            }
        }

        this.services.Monitor.Log(builder.Length == 0 ? $"COS supplier diagnostics: no supplier matches '{filter}'." : builder.ToString().TrimEnd(), LogLevel.Info);
    }

    // ------------------------------------------------------------------------------------------
    // Purchases and deliveries
    // ------------------------------------------------------------------------------------------

    /// <summary>
    /// Books a purchase as a negative ledger entry of the buyer's scope; the day's settlement
    /// takes it from their money. False (nothing booked) when their money plus the day's pending
    /// revenue cannot cover it.
    /// </summary>
    private bool TryChargeSupplierPurchase(int total, string supplierId, string detail)
    {
        var player = Game1.player;
        if (player is null || total < 0 || !this.CanAffordSupplierPurchase(total))
        {
            return false;
        }

        this.services.Economy.AddLedger("ledger.type.purchase", -total, "ledger.detail.supplier", $"{supplierId}:{detail}", ownerPlayerId: player.UniqueMultiplayerID);
        return true;
    }

    private bool CanAffordSupplierPurchase(int total)
    {
        var player = Game1.player;
        if (player is null)
        {
            return false;
        }

        var pending = this.services.ProgressScopes.GetForPlayerId(this.services.Economy.ResolveOwnerPlayerId(player.UniqueMultiplayerID)).DailyRevenue;
        return (long)player.Money + pending >= total;
    }

    private int GetRemainingSupplierAllowance(string supplierId, string itemId, int slotDailyLimit)
    {
        var capacity = Math.Max(0, this.GetSupplierPerkValue(supplierId, "capacity"));
        return Math.Max(0, slotDailyLimit + capacity - this.GetSupplierDailyPurchasedCount(supplierId, itemId));
    }

    private SupplierShopSlotDef? FindSupplierSlot(string supplierId, string slotItemId)
    {
        if (!this.services.Data.SupplierShops.TryGetValue(supplierId, out var shop) || shop is null)
        {
            return IsProgressSupplierShopId(supplierId)
                ? (supplierId.Equals(PosterCopyShopId, StringComparison.OrdinalIgnoreCase) ? this.GetPosterCopyShopSlots()
                    : supplierId.Equals(MarketingCourseShopId, StringComparison.OrdinalIgnoreCase) ? this.GetMarketingCourseShopSlots()
                    : this.GetShelfSpecialistShopSlots())
                    .FirstOrDefault(slot => slot.ItemId.Equals(slotItemId, StringComparison.OrdinalIgnoreCase))
                : null;
        }

        return this.GetSupplierShopSlots(shop).FirstOrDefault(slot => slot.ItemId.Equals(slotItemId, StringComparison.OrdinalIgnoreCase)
            || (this.TryResolveStockItemDef(slot.ItemId, out var slotItem) && slotItem is not null
                && this.GetMarketStateItemAliases(slotItem).Contains(slotItemId)));
    }

    /// <summary>
    /// Buys stock: the quantity is capped by what the supplier still sells today, paid at once and
    /// sent as one package that arrives the next morning. Returns the packages sent (0 or 1).
    /// </summary>
    public int PurchaseStockPackage(CosItemDef item, int quantity, int unitCost, int marketPrice, string supplierId, IEnumerable<string> valueTagIds)
    {
        if (quantity <= 0 || unitCost < 0)
        {
            return 0;
        }

        var slot = this.FindSupplierSlot(supplierId, item.Id);
        var allowed = slot is null ? quantity : Math.Min(quantity, this.GetRemainingSupplierAllowance(supplierId, item.Id, this.GetSupplierSlotDailyLimit(slot)));
        if (allowed <= 0 || !this.TryChargeSupplierPurchase(unitCost * allowed, supplierId, item.Id))
        {
            return 0;
        }

        var owner = Game1.player.UniqueMultiplayerID;
        this.RecordSupplierPurchase(supplierId, item.Id, allowed);
        this.services.Save.Current.PendingDeliveryPackages.Add(new PendingDeliveryPackageState
        {
            OwnerPlayerId = owner,
            PackageType = "stock",
            ItemId = item.Id,
            Quantity = allowed,
            SupplierId = supplierId,
            UnitCost = unitCost,
            MarketPrice = marketPrice,
            BogoChancePercent = Math.Clamp(this.GetSupplierPerkValue(supplierId, "bogo"), 0, 100),
            ValueTagIds = this.NormalizeValueTagIds(valueTagIds ?? Array.Empty<string>(), includeIntrinsic: false).ToList(),
            LocationName = this.GetDeliveryLocationNameForOwner(owner),
            DueDay = Game1.Date.TotalDays + 1
        });
        return 1;
    }

    /// <summary>
    /// Buys a game item (or an immediate service pack). Service packs are fulfilled at once and
    /// paid only for what was granted; other items are paid and sent as a package for tomorrow.
    /// </summary>
    public int PurchaseRegistryPackage(string registryItemId, int quantity, int unitCost, string supplierId, string displayName)
    {
        if (quantity <= 0 || string.IsNullOrWhiteSpace(registryItemId) || this.GetImmediateSupplierServiceUnavailableMessageKey(registryItemId) is not null)
        {
            return 0;
        }

        var slot = this.FindSupplierSlot(supplierId, "registry:" + registryItemId);
        var allowed = slot is null ? quantity : Math.Min(quantity, this.GetRemainingSupplierAllowance(supplierId, registryItemId, this.GetSupplierSlotDailyLimit(slot)));
        var cost = Math.Max(0, unitCost);
        if (allowed <= 0 || !this.CanAffordSupplierPurchase(cost * allowed))
        {
            return 0;
        }

        var owner = Game1.player.UniqueMultiplayerID;
        var progression = this.services.ProgressScopes.GetForPlayerId(owner);
        if (registryItemId.Equals(MarketingCoursePackQualifiedItemId, StringComparison.OrdinalIgnoreCase)
            || registryItemId.Equals(CommonPosterPackQualifiedItemId, StringComparison.OrdinalIgnoreCase))
        {
            var granted = this.FulfillImmediateSupplierService(registryItemId, allowed, progression, owner, showHudMessage: true, new List<string>());
            if (granted <= 0 || !this.TryChargeSupplierPurchase(cost * granted, supplierId, displayName))
            {
                return 0;
            }

            this.RecordSupplierPurchase(supplierId, registryItemId, granted);
            return granted;
        }

        if (!this.TryChargeSupplierPurchase(cost * allowed, supplierId, displayName))
        {
            return 0;
        }

        this.RecordSupplierPurchase(supplierId, registryItemId, allowed);
        return this.QueueDeliveryPackage(owner, "registry", registryItemId, "", allowed, supplierId, cost, cost, Game1.Date.TotalDays + 1) ? 1 : 0;
    }

    /// <summary>
    /// Buys shelf fixtures; they arrive in one package the next morning.
    /// </summary>
    public int PurchaseFixture(ShelfDef shelf, int quantity, int unitCost, string supplierId)
    {
        if (quantity <= 0 || string.IsNullOrWhiteSpace(shelf.BigCraftableId))
        {
            return 0;
        }

        var slot = this.FindSupplierSlot(supplierId, "shelf:" + shelf.Id);
        var allowed = slot is null ? quantity : Math.Min(quantity, this.GetRemainingSupplierAllowance(supplierId, shelf.Id, this.GetSupplierSlotDailyLimit(slot)));
        var cost = Math.Max(0, unitCost);
        if (allowed <= 0 || !this.TryChargeSupplierPurchase(cost * allowed, supplierId, shelf.Id))
        {
            return 0;
        }

        var owner = Game1.player.UniqueMultiplayerID;
        this.RecordSupplierPurchase(supplierId, shelf.Id, allowed);
        return this.QueueDeliveryPackage(owner, "fixture", "", shelf.Id, allowed, supplierId, cost, cost, Game1.Date.TotalDays + 1) ? 1 : 0;
    }

    private bool QueueDeliveryPackage(long owner, string packageType, string itemId, string shelfDefId, int quantity, string supplierId, int unitCost, int marketPrice, int dueDay)
    {
        this.services.Save.Current.PendingDeliveryPackages.Add(new PendingDeliveryPackageState
        {
            OwnerPlayerId = owner,
            PackageType = packageType,
            ItemId = itemId,
            ShelfDefId = shelfDefId,
            Quantity = Math.Max(1, quantity),
            SupplierId = supplierId,
            UnitCost = unitCost,
            MarketPrice = marketPrice,
            LocationName = this.GetDeliveryLocationNameForOwner(owner),
            DueDay = dueDay
        });
        return true;
    }

    /// <summary>
    /// Creates a package now (an empty delivery time) or queues it for the given day. The sender
    /// type is the package type, the recipient id the item, age the quantity and the note the
    /// supplier; a package that cannot be placed now is queued for the next delivery round.
    /// </summary>
    private bool TryCreateOrQueueDeliveryPackage(
        string senderType,
        string recipientId,
        string deliveryTime,
        int age,
        long animalLocationUniqueId,
        long animalId,
        string noteId,
        IReadOnlyList<string> attachedItemIds,
        int productType,
        int? productQuality,
        long ownerPlayerId)
    {
        if (string.IsNullOrWhiteSpace(recipientId))
        {
            return false;
        }

        var today = Game1.Date.TotalDays;
        var dueDay = int.TryParse(deliveryTime, out var parsedDay) ? Math.Max(today, parsedDay) : today;
        var pending = new PendingDeliveryPackageState
        {
            OwnerPlayerId = DeliveryPackageOwnershipAlgorithms.NormalizeOwnerPlayerId(ownerPlayerId, Game1.player.UniqueMultiplayerID),
            PackageType = string.IsNullOrWhiteSpace(senderType) ? "registry" : senderType,
            ItemId = recipientId,
            Quantity = Math.Max(1, age),
            SupplierId = noteId ?? "",
            ValueTagIds = (attachedItemIds ?? Array.Empty<string>()).ToList()
        };
        pending.LocationName = this.GetDeliveryLocationNameForOwner(pending.OwnerPlayerId);
        pending.DueDay = dueDay;
        if (dueDay <= today && this.TryPlaceDeliveryPackage(pending))
        {
            return true;
        }

        this.services.Save.Current.PendingDeliveryPackages.Add(pending);
        return true;
    }

    /// <summary>
    /// A contract's poster reward arrives as a registry package the next morning.
    /// </summary>
    public void QueueContractPosterDelivery(string posterId, string contractId)
    {
        if (!this.services.Data.Posters.TryGetValue(posterId, out var poster) || poster is null || string.IsNullOrWhiteSpace(poster.ObjectId))
        {
            this.services.Monitor.Log($"COS contract poster delivery skipped: unknown poster '{posterId}' for contract '{contractId}'.", LogLevel.Warn);
            return;
        }

        var owner = Game1.player.UniqueMultiplayerID;
        this.QueueDeliveryPackage(owner, "registry", "(O)" + poster.ObjectId, "", 1, "contract:" + contractId, 0, 0, Game1.Date.TotalDays + 1);
    }

    /// <summary>
    /// Places every package due by today; one that finds no free tile stays queued and counts a
    /// retry.
    /// </summary>
    public void DeliverPendingDeliveryPackages()
    {
        var data = this.services.Save.Current;
        var today = Game1.Date.TotalDays;
        foreach (var pending in data.PendingDeliveryPackages.Where(candidate => candidate.DueDay <= today && !candidate.WorldPackageCreated).ToList())
        {
            if (this.TryPlaceDeliveryPackage(pending))
            {
                data.PendingDeliveryPackages.Remove(pending);
            }
            else
            {
                pending.RetryCount++;
            }
        }

        data.PendingDeliveryPackages.RemoveAll(candidate => candidate.WorldPackageCreated);
    }

    /// <summary>
    /// Older saves kept orders as plain pending deliveries: each becomes a stock package due today
    /// and is delivered with the other packages.
    /// </summary>
    public void DeliverPendingOrders()
    {
        var data = this.services.Save.Current;
        foreach (var order in data.PendingDeliveries.ToList())
        {
            var owner = DeliveryPackageOwnershipAlgorithms.NormalizeOwnerPlayerId(order.OwnerPlayerId, Game1.player.UniqueMultiplayerID);
            data.PendingDeliveryPackages.Add(new PendingDeliveryPackageState
            {
                OwnerPlayerId = owner,
                PackageType = "stock",
                ItemId = order.ItemId,
                Quantity = Math.Max(1, order.Quantity),
                SupplierId = order.SupplierId,
                UnitCost = order.UnitCost,
                MarketPrice = order.MarketPrice,
                ValueTagIds = order.ValueTagIds.ToList(),
                ValueTagData = new Dictionary<string, string>(order.ValueTagData ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase),
                LocationName = this.GetDeliveryLocationNameForOwner(owner),
                DueDay = Game1.Date.TotalDays
            });
        }

        data.PendingDeliveries.Clear();
        this.DeliverPendingDeliveryPackages();
    }

    /// <summary>
    /// Packages go to the owner's store (the first open store or branch they own), else the farm.
    /// </summary>
    private string GetDeliveryLocationNameForOwner(long ownerPlayerId)
    {
        var data = this.services.Save.Current;
        var branch = data.StoreBranches.FirstOrDefault(candidate => candidate.OwnerPlayerId == ownerPlayerId && !string.IsNullOrWhiteSpace(candidate.LocationName))
            ?? data.StoreBranches.FirstOrDefault(candidate => !string.IsNullOrWhiteSpace(candidate.LocationName));
        if (branch is not null)
        {
            return branch.LocationName;
        }

        return data.OpenStores.FirstOrDefault(store => !string.IsNullOrWhiteSpace(store.LocationName))?.LocationName ?? "Farm";
    }

    /// <summary>
    /// Puts the package in the world as a small chest on the first free tile near the location's
    /// entrance (the first warp's arrival tile, else the map centre), searching outward.
    /// </summary>
    private bool TryPlaceDeliveryPackage(PendingDeliveryPackageState pending)
    {
        var location = this.TryGetLocationByName(pending.LocationName) ?? Game1.getLocationFromName("Farm");
        if (location is null || !this.TryFindFreeDeliveryTile(location, out var tile))
        {
            return false;
        }

        var state = new DeliveryPackageState
        {
            Id = pending.Id,
            OwnerPlayerId = pending.OwnerPlayerId,
            PackageType = pending.PackageType,
            ItemId = pending.ItemId,
            ShelfDefId = pending.ShelfDefId,
            Quantity = pending.Quantity,
            SupplierId = pending.SupplierId,
            UnitCost = pending.UnitCost,
            MarketPrice = pending.MarketPrice,
            BogoChancePercent = pending.BogoChancePercent,
            ValueTagIds = pending.ValueTagIds.ToList(),
            ValueTagData = new Dictionary<string, string>(pending.ValueTagData ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase),
            TileX = (int)tile.X,
            TileY = (int)tile.Y,
            LocationName = location.NameOrUniqueName
        };
        this.RouteDeliveryToWarehouse(state);
        if (state.Quantity <= 0)
        {
            pending.WorldPackageCreated = true;
            return true;
        }

        var chest = new Chest(playerChest: false, tile);
        chest.modData[DeliveryPackageModDataKey] = "true";
        chest.modData[DeliveryPackageIdModDataKey] = state.Id;
        chest.Location = location;
        location.objects[tile] = chest;
        this.services.Save.Current.DeliveryPackages.Add(state);
        pending.WorldPackageCreated = true;
        return true;
    }

    private bool TryFindFreeDeliveryTile(GameLocation location, out Vector2 tile)
    {
        var origin = location.warps.FirstOrDefault() is { } warp
            ? new Point(warp.X, warp.Y)
            : new Point(location.Map.Layers[0].LayerWidth / 2, location.Map.Layers[0].LayerHeight / 2);
        for (var radius = 1; radius <= 12; radius++)
        {
            for (var dy = -radius; dy <= radius; dy++)
            {
                for (var dx = -radius; dx <= radius; dx++)
                {
                    if (Math.Max(Math.Abs(dx), Math.Abs(dy)) != radius)
                    {
                        continue;
                    }

                    var candidate = new Vector2(origin.X + dx, origin.Y + dy);
                    if (location.isTileOnMap(candidate)
                        && !location.objects.ContainsKey(candidate)
                        && location.CanItemBePlacedHere(candidate))
                    {
                        tile = candidate;
                        return true;
                    }
                }
            }
        }

        tile = Vector2.Zero;
        return false;
    }

    public static bool IsCosDeliveryPackage(Chest? chest)
    {
        return chest is not null && chest.modData.ContainsKey(DeliveryPackageModDataKey);
    }

    public bool CollidesWithDeliveryPackage(GameLocation location, Rectangle position)
    {
        var name = location.NameOrUniqueName;
        return this.services.Save.Current.DeliveryPackages.Any(package =>
            package.LocationName.Equals(name, StringComparison.OrdinalIgnoreCase)
            && new Rectangle(package.TileX * 64, package.TileY * 64, 64, 64).Intersects(position));
    }

    /// <summary>
    /// Opens a package into the player's inventory. Stock arrives with its purchase price data (and
    /// a buy-one-get-one extra, rolled once); registry items and fixtures as game items. What does
    /// not fit stays in the package; an emptied package disappears.
    /// </summary>
    public bool TryOpenCosDeliveryPackage(Chest chest, Farmer who)
    {
        var data = this.services.Save.Current;
        var id = chest.modData.TryGetValue(DeliveryPackageIdModDataKey, out var rawId) ? rawId : "";
        var package = data.DeliveryPackages.FirstOrDefault(candidate => candidate.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
        if (package is null)
        {
            this.RemoveDeliveryPackageObject(chest);
            return true;
        }

        if (this.services.ProgressScopes.UsesSeparateWallets
            && package.OwnerPlayerId != 0
            && package.OwnerPlayerId != who.UniqueMultiplayerID)
        {
            Game1.addHUDMessage(new HUDMessage(I18n.Get("delivery.not_yours"), 3));
            return true;
        }

        this.ResolveDeliveryBogo(package);
        while (package.Quantity > 0)
        {
            var item = this.CreateDeliveryPackageItem(package, package.Quantity);
            if (item is null)
            {
                this.services.Monitor.Log($"COS delivery package {package.Id} holds an unknown item '{package.ItemId}{package.ShelfDefId}'; it is discarded.", LogLevel.Warn);
                package.Quantity = 0;
                break;
            }

            var offered = item.Stack;
            var leftover = who.addItemToInventory(item);
            var accepted = offered - (leftover?.Stack ?? 0);
            if (accepted <= 0)
            {
                Game1.addHUDMessage(new HUDMessage(I18n.Get("delivery.inventory_full"), 3));
                return true;
            }

            package.Quantity -= accepted;
        }

        data.DeliveryPackages.Remove(package);
        this.RemoveDeliveryPackageObject(chest);
        Game1.playSound("openBox");
        return true;
    }

    private void ResolveDeliveryBogo(DeliveryPackageState package)
    {
        if (!package.BogoResolved)
        {
            package.BogoResolved = true;
            var roll = new Random(StableHash($"{Game1.uniqueIDForThisGame}|{package.Id}|bogo")).Next(100);
            package.BogoAwarded = package.PackageType.Equals("stock", StringComparison.OrdinalIgnoreCase) && roll < package.BogoChancePercent;
            if (package.BogoAwarded)
            {
                package.Quantity += 1;
            }
        }
    }

    /// <summary>
    /// Purchased stock goes into the warehouse chests of the store it is delivered to while a level-2
    /// restocker or shop pet works (EmployeeService.ShouldRoutePurchasedStockToWarehouse) and the owner
    /// may use that branch's warehouse; what the chests cannot hold still arrives as a package.
    /// </summary>
    private void RouteDeliveryToWarehouse(DeliveryPackageState package)
    {
        if (!package.PackageType.Equals("stock", StringComparison.OrdinalIgnoreCase)
            || !this.services.Employees.ShouldRoutePurchasedStockToWarehouse()
            || !DeliveryPackageOwnershipAlgorithms.CanUseBranchWarehouse(this.services.ProgressScopes.UsesSeparateWallets, package.OwnerPlayerId, this.services.ProgressScopes.GetBranchOwnerPlayerId(package.LocationName)))
        {
            return;
        }

        this.ResolveDeliveryBogo(package);
        foreach (var chest in this.GetAreasByGroup(package.LocationName, EmployeeService.WarehouseAreaGroupId).SelectMany(this.GetChestsInArea).Distinct().Where(chest => !chest.GetMutex().IsLocked()))
        {
            while (package.Quantity > 0 && this.CreateDeliveryPackageItem(package, package.Quantity) is { } item)
            {
                var accepted = item.Stack - (chest.addItem(item)?.Stack ?? 0);
                if (accepted <= 0)
                {
                    break;
                }

                package.Quantity -= accepted;
            }
        }
    }

    private Item? CreateDeliveryPackageItem(DeliveryPackageState package, int quantity)
    {
        Item? item = null;
        if (package.PackageType.Equals("fixture", StringComparison.OrdinalIgnoreCase))
        {
            if (this.services.Data.Shelves.TryGetValue(package.ShelfDefId, out var shelf) && shelf is not null && !string.IsNullOrWhiteSpace(shelf.BigCraftableId))
            {
                item = new SObject(Vector2.Zero, shelf.BigCraftableId);
            }
        }
        else if (package.PackageType.Equals("stock", StringComparison.OrdinalIgnoreCase))
        {
            if (this.TryResolveStockItemDef(package.ItemId, out var def) && def is not null && this.TryCreateDisplayItem(def, out var created) && created is not null)
            {
                item = created;
                this.ApplyPurchaseMetadata(item, package.SupplierId, package.ValueTagIds, package.UnitCost, package.MarketPrice);
            }
        }
        else if (this.services.Data.PostersByObjectId.TryGetValue(ItemRegistry.UnqualifyId(package.ItemId), out var poster) && poster is not null)
        {
            this.services.Posters.TryCreatePosterItem(poster.Id, out item);
        }
        else
        {
            item = ItemRegistry.Create(package.ItemId, 1, 0, allowNull: true);
        }

        if (item is null)
        {
            return null;
        }

        item.Stack = Math.Clamp(quantity, 1, Math.Max(1, item.maximumStackSize()));
        return item;
    }

    private void RemoveDeliveryPackageObject(Chest chest)
    {
        var location = chest.Location;
        if (location is null)
        {
            return;
        }

        foreach (var pair in location.objects.Pairs.Where(pair => ReferenceEquals(pair.Value, chest)).ToList())
        {
            location.objects.Remove(pair.Key);
        }
    }

    // ------------------------------------------------------------------------------------------
    // Item names, eligibility and tooltips
    // ------------------------------------------------------------------------------------------

    public string GetItemDisplayName(CosItemDef item)
    {
        if (!string.IsNullOrWhiteSpace(item.NameKey))
        {
            var translated = I18n.Get(item.NameKey);
            if (!string.IsNullOrWhiteSpace(translated) && !translated.Equals(item.NameKey, StringComparison.Ordinal))
            {
                return translated;
            }
        }

        return this.TryCreateMarketGameItem(item)?.DisplayName is { Length: > 0 } gameName ? gameName : item.Id;
    }

    public string GetItemDescription(CosItemDef item)
    {
        if (!string.IsNullOrWhiteSpace(item.DescriptionKey))
        {
            var translated = I18n.Get(item.DescriptionKey);
            if (!string.IsNullOrWhiteSpace(translated) && !translated.Equals(item.DescriptionKey, StringComparison.Ordinal))
            {
                return translated;
            }
        }

        return this.TryCreateMarketGameItem(item)?.getDescription() ?? "";
    }

    private string GetItemRegistryId(CosItemDef item)
    {
        if (item.Id.StartsWith(VanillaRegistryItemIdPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return item.Id[VanillaRegistryItemIdPrefix.Length..];
        }

        return !string.IsNullOrWhiteSpace(item.QualifiedItemId) ? item.QualifiedItemId : "(O)" + item.StardewObjectId;
    }

    /// <summary>
    /// Whether the item can go on the shelf: the store-opening licence covers its category, the
    /// shelf takes it and has room. Display-only shelves (exhibition, claw machine) only show
    /// entertainment goods, which are never sold normally.
    /// </summary>
    public ItemEligibilitySnapshot GetItemEligibility(ShelfState shelf, CosItemDef item)
    {
        var licensed = this.IsCategoryLicensed(item.Category);
        var compatible = this.services.Data.Shelves.TryGetValue(shelf.ShelfDefId, out var shelfDef) && shelfDef.Capacity > 0 && !IsRegister(shelfDef.Id) && IsItemCompatibleWithShelf(shelfDef, item);
        var hasCapacity = !this.IsShelfFull(shelf)
            || this.GetShelfSlot(shelf).Batches.Any(batch => batch.Quantity > 0 && batch.ItemId.Equals(item.Id, StringComparison.OrdinalIgnoreCase));
        var displayOnly = IsDisplayOnlyShelf(shelf);
        var entertainment = displayOnly && item.Category == CosItemCategory.Entertainment;
        var canShelve = licensed && compatible && hasCapacity;
        return new ItemEligibilitySnapshot
        {
            ItemId = item.Id,
            ShelfId = shelf.InstanceId,
            StoreOpeningLicensed = licensed,
            ShelfCompatible = compatible,
            HasCapacity = hasCapacity,
            IsEntertainmentDisplayOnly = entertainment,
            CanBeShelved = canShelve,
            CanBePurchasedNormally = canShelve && !displayOnly,
            Reason = !licensed ? "category-unlicensed" : !compatible ? "shelf-incompatible" : !hasCapacity ? "shelf-full" : ""
        };
    }

    /// <summary>
    /// A sale earns grocery experience when the grocery shop type accepts one of its effective
    /// categories and it is sold in the grocery's product form (loose goods by default).
    /// </summary>
    public bool IsGroceryShopExperienceSale(CosItemDef item, IReadOnlyList<CosItemCategory> effectiveCategories, string productForm)
    {
        if (!this.services.Data.ShopTypes.TryGetValue("grocery_shop", out var grocery) || grocery is null)
        {
            return false;
        }

        var accepted = grocery.AcceptedCategories.Any(effectiveCategories.Contains) || grocery.AcceptedCategories.Contains(item.Category);
        var form = string.IsNullOrWhiteSpace(grocery.ProductForm) ? "Loose" : grocery.ProductForm;
        return accepted && (string.IsNullOrWhiteSpace(productForm) || productForm.Equals(form, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Stores can be planned in any building that has an interior.
    /// </summary>
    public static bool IsPlanningEligibleBuilding(Building building)
    {
        return building is not null && building.GetIndoors() is not null;
    }

    /// <summary>
    /// The COS panel of an item's tooltip: shelf life, temperatures, source and value tags the
    /// item carries. False when the item carries none of them.
    /// </summary>
    public bool TryGetCosItemTooltipInfo(Item? item, out CosItemTooltipInfo? info)
    {
        info = null;
        if (item is null || !this.TryGetItemDefFromItem(item, out var def) || def is null)
        {
            return false;
        }

        var result = new CosItemTooltipInfo();
        if (this.TryReadModDataInt(item, "bratelio.COS.ShelfLifeDays", out var shelfLife) && shelfLife > 0)
        {
            var stockedDay = this.TryReadModDataInt(item, "bratelio.COS.StockedDay", out var day) ? day : Game1.Date.TotalDays;
            var remaining = shelfLife - Math.Max(0, Game1.Date.TotalDays - stockedDay);
            result.ShowShelfLife = true;
            result.ShelfLifeDisplayDays = Math.Max(0, remaining);
            result.ShelfLifeExpired = remaining <= 0;
        }

        var recommended = this.ReadModDataString(item, "bratelio.COS.RecommendedTemperature", "");
        var stored = this.ReadModDataString(item, "bratelio.COS.StoredTemperature", "");
        if (!string.IsNullOrWhiteSpace(recommended) || !string.IsNullOrWhiteSpace(stored))
        {
            result.ShowStorageTemperature = true;
            result.RecommendedTemperature = string.IsNullOrWhiteSpace(recommended) ? "Ambient" : recommended;
            result.StoredTemperature = string.IsNullOrWhiteSpace(stored) ? result.RecommendedTemperature : stored;
        }

        var source = this.ReadModDataString(item, SourceTagModDataKey, "");
        if (!string.IsNullOrWhiteSpace(source))
        {
            result.ShowSource = true;
            result.SourceSummary = source;
        }

        foreach (var tagId in this.ReadValueTagsFromItem(item))
        {
            if (!this.services.Data.ValueTags.TryGetValue(tagId, out var tag) || tag is null)
            {
                continue;
            }

            if (!this.IsValueTagRecognizedByCurrentPlayer(tagId))
            {
                result.ShowUnknownValueTag = true;
                continue;
            }

            result.ActiveValueTags.Add(new CosValueTagTooltipLine
            {
                DisplayName = I18n.Get(tag.DisplayNameKey),
                Category = tag.Categories.FirstOrDefault(CosItemCategory.General)
            });
        }

        result.ShowValueTags = result.ActiveValueTags.Count > 0;
        if (!result.ShowShelfLife && !result.ShowStorageTemperature && !result.ShowSource && !result.ShowValueTags && !result.ShowUnknownValueTag)
        {
            return false;
        }

        info = result;
        return true;
    }

    // ------------------------------------------------------------------------------------------
    // Exact item snapshots and storage bags (carriers holding several exact variants)
    // ------------------------------------------------------------------------------------------

    public static bool IsStorageBag(Item? item)
    {
        return item is not null && (item.modData.ContainsKey(BagStateModDataKey) || item.modData.ContainsKey(BagVariantsModDataKey));
    }

    /// <summary>
    /// True when the item carries COS data that makes one unit differ from a plain one (value
    /// tags, prices, freshness...), ignoring carrier and placement keys.
    /// </summary>
    public static bool ItemHasCosVariantProfile(Item? item)
    {
        return item is not null && item.modData.Keys.Any(key =>
            key.StartsWith("bratelio.COS.", StringComparison.Ordinal)
            && !BagProfileExcludedKeys.Contains(key)
            && !StorageBagStorageRules.IsCarrierStateKey(key));
    }

    /// <summary>
    /// Everything that tells one unit of the item from another: type, id, name, quality, price,
    /// edibility, preserve data, colours and COS data. A carrier gives its front unit.
    /// </summary>
    public StorageBagVariantSnapshot CaptureExactItemSnapshot(Item item)
    {
        if (IsStorageBag(item))
        {
            var front = this.ReadBagState(item).Batches.FirstOrDefault(batch => batch.Count > 0);
            if (front is not null)
            {
                return StorageBagAlgorithms.Clone(front.Snapshot);
            }
        }

        return CapturePlainItemSnapshot(item);
    }

    private static StorageBagVariantSnapshot CapturePlainItemSnapshot(Item item)
    {
        var snapshot = new StorageBagVariantSnapshot
        {
            RuntimeType = item.GetType().FullName ?? item.GetType().Name,
            QualifiedItemId = item.QualifiedItemId,
            Name = item.Name,
            Quality = item.Quality
        };
        if (item is SObject obj)
        {
            snapshot.ObjectPrice = obj.Price;
            snapshot.ObjectEdibility = obj.Edibility;
            snapshot.PreserveType = obj.preserve.Value?.ToString() ?? "";
            snapshot.PreservedItemId = obj.preservedParentSheetIndex.Value ?? "";
        }

        if (item is Clothing clothing)
        {
            snapshot.ClothingColor = FormatColor(clothing.clothesColor.Value);
            snapshot.ClothingIsPrismatic = clothing.isPrismatic.Value;
        }

        foreach (var pair in item.modData)
        {
            if (!StorageBagStorageRules.IsCarrierStateKey(pair.Key))
            {
                snapshot.ModData[pair.Key] = pair.Value;
            }
        }

        return snapshot;
    }

    /// <summary>
    /// The first <paramref name="count"/> units of the item, front first; a carrier lists its
    /// batches, a plain stack repeats its own snapshot.
    /// </summary>
    public IReadOnlyList<StorageBagVariantSnapshot> CaptureExactItemUnitSnapshots(Item item, int count)
    {
        var result = new List<StorageBagVariantSnapshot>();
        var wanted = Math.Min(Math.Max(0, count), Math.Max(0, item.Stack));
        if (wanted == 0)
        {
            return result;
        }

        if (!IsStorageBag(item))
        {
            var plain = CapturePlainItemSnapshot(item);
            for (var index = 0; index < wanted; index++)
            {
                result.Add(StorageBagAlgorithms.Clone(plain));
            }

            return result;
        }

        foreach (var batch in this.ReadBagState(item).Batches)
        {
            for (var index = 0; index < batch.Count && result.Count < wanted; index++)
            {
                result.Add(StorageBagAlgorithms.Clone(batch.Snapshot));
            }

            if (result.Count >= wanted)
            {
                break;
            }
        }

        return result;
    }

    /// <summary>
    /// One unit rebuilt from a snapshot through the game's item registry, with the snapshot's
    /// quality, price, edibility, preserve data and COS data. Null when the id is unknown.
    /// </summary>
    public Item? CreateExactItemSnapshotItem(StorageBagVariantSnapshot? snapshot)
    {
        if (snapshot is null || string.IsNullOrWhiteSpace(snapshot.QualifiedItemId))
        {
            return null;
        }

        var item = ItemRegistry.Create(snapshot.QualifiedItemId, 1, snapshot.Quality, allowNull: true);
        if (item is null)
        {
            return null;
        }

        ApplyExactSnapshotToItem(item, snapshot);
        return item;
    }

    private static void ApplyExactSnapshotToItem(Item item, StorageBagVariantSnapshot snapshot)
    {
        if (!string.IsNullOrWhiteSpace(snapshot.Name))
        {
            item.Name = snapshot.Name;
        }

        item.Quality = snapshot.Quality;
        if (item is SObject obj)
        {
            if (snapshot.ObjectPrice.HasValue)
            {
                obj.Price = snapshot.ObjectPrice.Value;
            }

            if (snapshot.ObjectEdibility.HasValue)
            {
                obj.Edibility = snapshot.ObjectEdibility.Value;
            }

            obj.preserve.Value = Enum.TryParse<SObject.PreserveType>(snapshot.PreserveType, true, out var preserve) ? preserve : null;
            obj.preservedParentSheetIndex.Value = string.IsNullOrWhiteSpace(snapshot.PreservedItemId) ? null : snapshot.PreservedItemId;
        }

        if (item is Clothing clothing)
        {
            if (TryParseColor(snapshot.ClothingColor, out var color))
            {
                clothing.clothesColor.Value = color;
            }

            clothing.isPrismatic.Value = snapshot.ClothingIsPrismatic;
        }

        foreach (var key in item.modData.Keys.Where(key => key.StartsWith("bratelio.COS.", StringComparison.Ordinal)).ToList())
        {
            item.modData.Remove(key);
        }

        foreach (var pair in snapshot.ModData)
        {
            item.modData[pair.Key] = pair.Value;
        }
    }

    /// <summary>
    /// The carrier's saved bag state, repaired so it holds exactly the carrier's stack (missing
    /// units take the carrier's own look). A plain item reads as one batch of itself.
    /// </summary>
    private StorageBagStateV2 ReadBagState(Item item)
    {
        StorageBagStateV2? stored = null;
        if (item.modData.TryGetValue(BagStateModDataKey, out var raw) && !string.IsNullOrWhiteSpace(raw))
        {
            try
            {
                stored = JsonSerializer.Deserialize<StorageBagStateV2>(raw, BagJsonOptions);
            }
            catch (JsonException)
            {
                stored = null;
            }
        }

        return StorageBagAlgorithms.ValidateAndRepair(stored, item.Stack, CapturePlainItemSnapshot(item));
    }

    /// <summary>
    /// Writes the state back and sets the stack to its total (state first, so a stack hook sees a
    /// matching state). A state left with one exact variant turns the carrier back into a plain
    /// stack of that variant.
    /// </summary>
    private void WriteBagState(Item item, StorageBagStateV2 state)
    {
        var total = StorageBagAlgorithms.Total(state);
        var batches = state.Batches.Where(batch => batch.Count > 0).ToList();
        if (batches.Count > 0 && batches.All(batch => StorageBagAlgorithms.ExactEquals(batch.Snapshot, batches[0].Snapshot)))
        {
            item.modData.Remove(BagStateModDataKey);
            item.modData.Remove(BagVariantsModDataKey);
            ApplyExactSnapshotToItem(item, batches[0].Snapshot);
        }
        else if (batches.Count > 0)
        {
            ApplyExactSnapshotToItem(item, batches[0].Snapshot);
            item.modData.Remove(BagVariantsModDataKey);
            item.modData[BagStateModDataKey] = JsonSerializer.Serialize(state, BagJsonOptions);
        }
        else
        {
            item.modData.Remove(BagStateModDataKey);
            item.modData.Remove(BagVariantsModDataKey);
        }

        if (item.Stack != total)
        {
            item.Stack = total;
        }
    }

    private Item? CreateCarrierFromState(StorageBagStateV2 state)
    {
        var front = state.Batches.FirstOrDefault(batch => batch.Count > 0);
        var item = front is null ? null : this.CreateExactItemSnapshotItem(front.Snapshot);
        if (item is null)
        {
            return null;
        }

        this.WriteBagState(item, state);
        return item;
    }

    private static string GetBagDisplayKey(StorageBagVariantSnapshot snapshot) => StorageBagStorageRules.BuildExactVariantKey(snapshot);

    /// <summary>
    /// Whether automatic storage may put the two items in one slot under the current storage
    /// strength; cooked and kitchen-process goods always keep their own slot.
    /// </summary>
    public bool CanAutoStorePair(Item incoming, Item host)
    {
        var incomingSnapshot = this.CaptureExactItemSnapshot(incoming);
        var hostSnapshot = this.CaptureExactItemSnapshot(host);
        if (StorageBagStorageRules.BypassesAutomaticStorage(incomingSnapshot) || StorageBagStorageRules.BypassesAutomaticStorage(hostSnapshot))
        {
            return StorageBagStorageRules.AreExactStackVariants(incomingSnapshot, hostSnapshot);
        }

        return this.ReadBagState(incoming).Batches.All(batch =>
            StorageBagStorageRules.CanShareBackpackSlot(hostSnapshot, batch.Snapshot, StorageBagStorageStrength.EffectiveValue));
    }

    /// <summary>
    /// Moves as much of <paramref name="other"/> into <paramref name="target"/> as its stack size
    /// allows, keeping every unit's exact variant; returns what is left of the other stack.
    /// </summary>
    public int MergeStacks(Item target, Item other)
    {
        var targetState = this.ReadBagState(target);
        var sourceState = this.ReadBagState(other);
        var merge = StorageBagAlgorithms.Merge(targetState, sourceState, Math.Max(1, target.maximumStackSize()));
        if (merge.MovedCount <= 0)
        {
            return other.Stack;
        }

        this.WriteBagState(target, merge.Target);
        this.WriteBagState(other, merge.Source);
        return StorageBagAlgorithms.Total(merge.Source);
    }

    /// <summary>
    /// Takes units from the front of the item. False when nothing is left of it.
    /// </summary>
    public bool ConsumeFront(Item item, int amount = 1)
    {
        var take = Math.Clamp(amount, 0, Math.Max(0, item.Stack));
        if (IsStorageBag(item))
        {
            this.WriteBagState(item, StorageBagAlgorithms.ConsumeFront(this.ReadBagState(item), take));
        }
        else
        {
            item.Stack -= take;
        }

        return item.Stack > 0;
    }

    public bool ConsumeLeftmostVariant(Item item)
    {
        return this.ConsumeFront(item, 1);
    }

    /// <summary>
    /// A single unit copied off a carrier is that carrier's front variant, not a carrier.
    /// </summary>
    public void PrepareGetOneClone(Item source, Item? clone)
    {
        if (clone is null || !IsStorageBag(source))
        {
            return;
        }

        var front = this.CaptureExactItemSnapshot(source);
        clone.modData.Remove(BagStateModDataKey);
        clone.modData.Remove(BagVariantsModDataKey);
        ApplyExactSnapshotToItem(clone, front);
    }

    public void ReconcileCarrierToStack(Item item)
    {
        if (IsStorageBag(item))
        {
            this.WriteBagState(item, this.ReadBagState(item));
        }
    }

    /// <summary>
    /// Splits the first <paramref name="count"/> units off the item as a new item (a carrier when
    /// they differ). Null when the count is not a proper part of the stack.
    /// </summary>
    public Item? SplitPrefix(Item item, int count)
    {
        if (count <= 0 || count > item.Stack)
        {
            return null;
        }

        if (!IsStorageBag(item))
        {
            var copy = item.getOne();
            copy.Stack = count;
            item.Stack -= count;
            return copy;
        }

        var split = StorageBagAlgorithms.SplitPrefix(this.ReadBagState(item), count);
        var extracted = this.CreateCarrierFromState(split.Extracted);
        if (extracted is null)
        {
            return null;
        }

        this.WriteBagState(item, split.Remaining);
        return extracted;
    }

    /// <summary>
    /// Adds a carrier to an inventory list: it is split into slot-sized carriers the current
    /// strength allows, each joins a stack it may share or takes an empty slot. Returns what did
    /// not fit (null when everything was placed).
    /// </summary>
    public Item? ReleaseCompositeIntoInventoryList(Item item, IList<Item> list, int maxSpace, Func<Item, Item>? transform = null)
    {
        var pieces = StorageBagStorageRules.SplitForStrength(this.ReadBagState(item), StorageBagStorageStrength.EffectiveValue, Math.Max(1, item.maximumStackSize()));
        var leftover = new List<StorageBagStateV2>();
        foreach (var piece in pieces)
        {
            var carrier = this.CreateCarrierFromState(piece);
            if (carrier is null)
            {
                continue;
            }

            if (transform is not null)
            {
                carrier = transform(carrier);
            }

            foreach (var slot in list.Where(slot => slot is not null && slot.QualifiedItemId == carrier.QualifiedItemId).ToList())
            {
                if (carrier.Stack <= 0 || !this.CanAutoStorePair(carrier, slot))
                {
                    continue;
                }

                this.MergeStacks(slot, carrier);
            }

            if (carrier.Stack <= 0)
            {
                continue;
            }

            var empty = -1;
            for (var index = 0; index < list.Count; index++)
            {
                if (list[index] is null)
                {
                    empty = index;
                    break;
                }
            }

            if (empty >= 0)
            {
                list[empty] = carrier;
            }
            else if (list.Count < maxSpace)
            {
                list.Add(carrier);
            }
            else
            {
                leftover.Add(this.ReadBagState(carrier));
            }
        }

        if (leftover.Count == 0)
        {
            item.Stack = 0;
            return null;
        }

        var remaining = leftover[0];
        foreach (var extra in leftover.Skip(1))
        {
            remaining = StorageBagAlgorithms.Merge(remaining, extra, int.MaxValue).Target;
        }

        this.WriteBagState(item, remaining);
        return item;
    }

    /// <summary>
    /// Puts a carrier into one inventory slot: an empty slot takes it, a stack it may share takes
    /// what fits, any other item is swapped out and returned.
    /// </summary>
    public Item? ReleaseCompositeIntoInventorySlot(Item item, int position, IList<Item> items, ItemGrabMenu.behaviorOnItemSelect? onAddFunction = null)
    {
        if (position < 0 || position >= items.Count)
        {
            return item;
        }

        var existing = items[position];
        if (existing is null)
        {
            items[position] = item;
            onAddFunction?.Invoke(item, Game1.player);
            return null;
        }

        if (existing.QualifiedItemId == item.QualifiedItemId && this.CanAutoStorePair(item, existing))
        {
            var left = this.MergeStacks(existing, item);
            onAddFunction?.Invoke(existing, Game1.player);
            return left <= 0 ? null : item;
        }

        items[position] = item;
        onAddFunction?.Invoke(item, Game1.player);
        return existing;
    }

    /// <summary>
    /// Re-sorts every player's backpack and every eligible storage chest for the given strength.
    /// </summary>
    public void RepartitionAutomaticStorage(string strength)
    {
        foreach (var farmer in Game1.getAllFarmers())
        {
            this.RepartitionInventoryList(farmer.Items, strength, farmer.MaxItems);
        }

        Utility.ForEachLocation(location =>
        {
            foreach (var chest in location.objects.Values.OfType<Chest>())
            {
                if (StorageBagStorageScope.IsEligiblePlayerStorageChest(chest))
                {
                    this.RepartitionAutomaticStorage(chest, strength);
                }
            }

            return true;
        });
    }

    public void RepartitionAutomaticStorage(Chest chest, string strength)
    {
        this.RepartitionInventoryList(chest.GetItemsForPlayer(), strength, chest.GetActualCapacity());
    }

    /// <summary>
    /// Repartition of a player's backpack when their inventory changes; a backpack that had no
    /// room is tried again on the next change.
    /// </summary>
    public void RetryAutomaticStorageRepartition(Farmer player, string strength)
    {
        if (!this.pendingAutomaticStorageRepartitions.Contains(player.UniqueMultiplayerID)
            && !player.Items.Any(IsStorageBag))
        {
            return;
        }

        if (this.RepartitionInventoryList(player.Items, strength, player.MaxItems))
        {
            this.pendingAutomaticStorageRepartitions.Remove(player.UniqueMultiplayerID);
        }
        else
        {
            this.pendingAutomaticStorageRepartitions.Add(player.UniqueMultiplayerID);
        }
    }

    /// <summary>
    /// Splits each carrier whose variants may no longer share a slot into carriers that may; the
    /// extra carriers take empty slots. A carrier that cannot be split for lack of room is kept
    /// whole. False when some carrier stayed whole.
    /// </summary>
    private bool RepartitionInventoryList(IList<Item> items, string strength, int capacity)
    {
        var complete = true;
        for (var index = 0; index < items.Count; index++)
        {
            var item = items[index];
            if (item is null || !IsStorageBag(item))
            {
                continue;
            }

            var pieces = StorageBagStorageRules.SplitForStrength(this.ReadBagState(item), strength, Math.Max(1, item.maximumStackSize()));
            if (pieces.Count <= 1)
            {
                continue;
            }

            var free = items.Count(slot => slot is null) + Math.Max(0, capacity - items.Count);
            if (free < pieces.Count - 1)
            {
                complete = false;
                continue;
            }

            this.WriteBagState(item, pieces[0]);
            foreach (var piece in pieces.Skip(1))
            {
                var carrier = this.CreateCarrierFromState(piece);
                if (carrier is null)
                {
                    continue;
                }

                var empty = -1;
                for (var slot = 0; slot < items.Count; slot++)
                {
                    if (items[slot] is null)
                    {
                        empty = slot;
                        break;
                    }
                }

                if (empty >= 0)
                {
                    items[empty] = carrier;
                }
                else
                {
                    items.Add(carrier);
                }
            }
        }

        return complete;
    }

    /// <summary>
    /// A cheap fingerprint of what a carrier shows: its bag data, stack, the day (freshness) and
    /// the viewer's mechanics and tag switches (what tooltips reveal).
    /// </summary>
    public (string Payload, int Stack, int Day, int MechanicRevision) GetStorageBagDisplayToken(Item bag)
    {
        var payload = bag.modData.TryGetValue(BagStateModDataKey, out var raw) ? raw : "";
        var progression = this.services.ProgressScopes.GetForViewer();
        var revision = StableHash(string.Join(",", progression.EnabledMechanicIds) + "|" + string.Join(",", progression.EnabledValueTagIds));
        return (payload, bag.Stack, Game1.Date.TotalDays, revision);
    }

    private IReadOnlyList<StorageBagDisplayGroup> GetBagDisplayGroups(Item bag)
    {
        return StorageBagAlgorithms.BuildDisplayGroups(this.ReadBagState(bag), GetBagDisplayKey);
    }

    public IReadOnlyList<Item> GetVariantDisplayItems(Item bag)
    {
        var result = new List<Item>();
        foreach (var group in this.GetBagDisplayGroups(bag))
        {
            var item = this.CreateExactItemSnapshotItem(group.Snapshot);
            if (item is not null)
            {
                item.Stack = group.Count;
                result.Add(item);
            }
        }

        return result;
    }

    public Item? GetVariantDisplayItem(Item bag, int displayIndex)
    {
        var groups = this.GetBagDisplayGroups(bag);
        if (displayIndex < 0 || displayIndex >= groups.Count)
        {
            return null;
        }

        var item = this.CreateExactItemSnapshotItem(groups[displayIndex].Snapshot);
        if (item is not null)
        {
            item.Stack = groups[displayIndex].Count;
        }

        return item;
    }

    public void SwapVariants(Item bag, int firstDisplayIndex, int secondDisplayIndex)
    {
        this.WriteBagState(bag, StorageBagAlgorithms.SwapDisplayGroups(this.ReadBagState(bag), firstDisplayIndex, secondDisplayIndex, GetBagDisplayKey));
    }

    public Item? ExtractVariant(Item carrier, int displayIndex)
    {
        return this.ExtractFromBag(carrier, StorageBagAlgorithms.ExtractOneFromDisplayGroup(this.ReadBagState(carrier), displayIndex, GetBagDisplayKey));
    }

    public Item? ExtractGroup(Item carrier, int displayIndex)
    {
        return this.ExtractFromBag(carrier, StorageBagAlgorithms.ExtractDisplayGroup(this.ReadBagState(carrier), displayIndex, GetBagDisplayKey));
    }

    private Item? ExtractFromBag(Item carrier, StorageBagSplitResult split)
    {
        if (StorageBagAlgorithms.Total(split.Extracted) <= 0)
        {
            return null;
        }

        var extracted = this.CreateCarrierFromState(split.Extracted);
        if (extracted is null)
        {
            return null;
        }

        this.WriteBagState(carrier, split.Remaining);
        return extracted;
    }

    public int GetVariantCount(Item? item)
    {
        return item is null ? 0 : this.GetBagDisplayGroups(item).Count;
    }

    public string GetVariantSignature(Item? item)
    {
        return item is null ? "" : string.Join("||", this.GetBagDisplayGroups(item).Select(group => group.Key));
    }

    /// <summary>
    /// Gives a bonus item (a production side effect) to the local player, dropping it at their
    /// feet when the backpack is full.
    /// </summary>
    private void AddBonusInventoryItem(Item item)
    {
        var player = Game1.player;
        if (player is null)
        {
            return;
        }

        var leftover = player.addItemToInventory(item);
        if (leftover is not null && leftover.Stack > 0)
        {
            Game1.createItemDebris(leftover, player.getStandingPosition(), player.FacingDirection, player.currentLocation);
        }
    }

    // ------------------------------------------------------------------------------------------
    // Shelves fed from storage, snapshots and scattered pickups
    // ------------------------------------------------------------------------------------------

    /// <summary>
    /// Stocks up to <paramref name="quantity"/> units shaped like <paramref name="sample"/> onto the
    /// shelf (an employee restocking from storage, a kitchen serving). The source item is not
    /// changed; the caller takes the units it was told were stocked.
    /// </summary>
    public bool TryStockShelfFromStorageItem(ShelfState shelf, CosItemDef item, Item sample, int quantity, out int stocked)
    {
        stocked = this.StockShelfUnitsFromItem(shelf, item, sample, quantity);
        if (stocked <= 0)
        {
            return false;
        }

        this.PersistShelfState(shelf);
        return true;
    }

    /// <summary>
    /// Before saving, every placed shelf object gets the current snapshot of its shelf, so the
    /// game's own save carries the stock too.
    /// </summary>
    public void FlushShelfObjectSnapshots()
    {
        foreach (var shelf in this.services.Save.Current.Shelves.ToList())
        {
            var location = this.TryGetLocationByName(shelf.LocationName);
            if (location is not null && this.TryGetPlacedShelfObject(location, shelf, out var obj) && obj is not null)
            {
                this.WriteShelfSnapshot(obj, shelf);
            }
        }
    }

    /// <summary>
    /// A scattered pickup on the ground (an object marked as one) goes into the player's inventory
    /// when there is room, and leaves the tile.
    /// </summary>
    public bool TryCollectScatteredPickup(GameLocation location, Vector2 tile, SObject obj, Farmer who)
    {
        if (!obj.modData.ContainsKey(ScatteredPickupModDataKey))
        {
            return false;
        }

        var item = obj.getOne();
        item.Stack = Math.Max(1, obj.Stack);
        item.modData.Remove(ScatteredPickupModDataKey);
        var leftover = who.addItemToInventory(item);
        if (leftover is not null && leftover.Stack >= item.Stack)
        {
            Game1.addHUDMessage(new HUDMessage(I18n.Get("delivery.inventory_full"), 3));
            return true;
        }

        if (leftover is not null && leftover.Stack > 0)
        {
            obj.Stack = leftover.Stack;
            return true;
        }

        location.objects.Remove(tile);
        Game1.playSound("pickUpItem");
        return true;
    }

    // ------------------------------------------------------------------------------------------
    // Customer carts
    // ------------------------------------------------------------------------------------------

    public string GetCartItemDisplayName(CustomerCartItem item)
    {
        if (item.SourceBatchSnapshot?.ItemSnapshot is { } snapshot && this.CreateExactItemSnapshotItem(snapshot) is { } exact)
        {
            return exact.DisplayName;
        }

        return this.TryResolveStockItemDef(item.ItemId, out var def) && def is not null
            ? this.GetItemDisplayName(def)
            : item.ItemId;
    }

    /// <summary>
    /// The item a cart line shows: its exact stocked unit when one was captured, else the catalog
    /// item at the line's quality.
    /// </summary>
    public Item? CreateCartDisplayItem(CustomerCartItem item)
    {
        var snapshot = item.SourceBatchSnapshot?.ItemSnapshot;
        if (snapshot is not null && this.CreateExactItemSnapshotItem(snapshot) is { } exact)
        {
            return exact;
        }

        if (!this.TryResolveStockItemDef(item.ItemId, out var def) || def is null || !this.TryCreateDisplayItem(def, out var display) || display is null)
        {
            return null;
        }

        display.Quality = item.Quality;
        return display;
    }

    /// <summary>
    /// Books a checked-out cart for its owner: product sales counts, today's market (sold units use
    /// up demand first, the rest are over-demand sales) and the end of any pending recovery of
    /// those units. Service fees and gifts are not goods and are skipped.
    /// </summary>
    public void RecordSoldCartItems(IEnumerable<CustomerCartItem> items, long ownerPlayerId)
    {
        var progression = this.services.ProgressScopes.GetForPlayerId(ownerPlayerId);
        var data = this.services.Save.Current;
        var today = Game1.Date.TotalDays;
        foreach (var line in items)
        {
            if (line.IsServiceFee || line.IsPromotionalGift || string.IsNullOrWhiteSpace(line.ItemId))
            {
                continue;
            }

            var quantity = Math.Max(1, line.Quantity);
            var key = this.TryResolveStockItemDef(line.ItemId, out var def) && def is not null ? def.Id : line.ItemId;
            RecordProductSale(progression.ProductSalesStats, key, quantity, today);
            if (!ReferenceEquals(progression.ProductSalesStats, data.ProductSalesStats))
            {
                // The save-wide list (read by the promotion window) counts every owner's sales.
                RecordProductSale(data.ProductSalesStats, key, quantity, today);
            }

            if (def is not null)
            {
                var market = this.GetOrCreateDailyMarketState(def);
                var againstDemand = Math.Min(quantity, Math.Max(0, market.MarketDemand));
                market.PlayerSold += quantity;
                market.SoldAgainstDemand += againstDemand;
                market.OverDemandSales += quantity - againstDemand;
                market.MarketDemand -= againstDemand;
                var family = this.GetOrCreateDailyMarketFamilyState(def, line.SourceBatchSnapshot);
                var familyAgainst = Math.Min(quantity, Math.Max(0, family.MarketDemand));
                family.SoldAgainstDemand += familyAgainst;
                family.OverDemandSales += quantity - familyAgainst;
                family.MarketDemand -= familyAgainst;
            }

            var remaining = quantity;
            foreach (var recovery in data.PendingCartRecoveries
                .Where(candidate => !string.IsNullOrWhiteSpace(line.BatchId)
                    && candidate.Batch.BatchId.Equals(line.BatchId, StringComparison.OrdinalIgnoreCase))
                .ToList())
            {
                var take = Math.Min(remaining, recovery.Batch.Quantity);
                recovery.Batch.Quantity -= take;
                remaining -= take;
                if (recovery.Batch.Quantity <= 0)
                {
                    data.PendingCartRecoveries.Remove(recovery);
                }

                if (remaining <= 0)
                {
                    break;
                }
            }
        }
    }

    private static void RecordProductSale(List<ProductSalesStatState> stats, string itemId, int quantity, int today)
    {
        var stat = stats.FirstOrDefault(candidate => candidate.ItemId.Equals(itemId, StringComparison.OrdinalIgnoreCase));
        if (stat is null)
        {
            stat = new ProductSalesStatState { ItemId = itemId, FirstSoldDay = today };
            stats.Add(stat);
        }

        stat.QuantitySold += quantity;
        stat.LastSoldDay = today;
        if (stat.FirstSoldDay < 0)
        {
            stat.FirstSoldDay = today;
        }
    }

    /// <summary>
    /// Units left in carts when the game last saved go back: onto their shelf when it still
    /// exists, else into the owner's inventory. True when nothing is left pending.
    /// </summary>
    public bool TryRecoverPendingCartInventory()
    {
        if (!Context.IsMainPlayer)
        {
            return true;
        }

        var data = this.services.Save.Current;
        var changed = false;
        foreach (var recovery in data.PendingCartRecoveries.ToList())
        {
            var batch = recovery.Batch;
            if (batch is null || batch.Quantity <= 0)
            {
                data.PendingCartRecoveries.Remove(recovery);
                changed = true;
                continue;
            }

            var shelf = data.Shelves.FirstOrDefault(candidate => candidate.InstanceId.Equals(recovery.SourceShelfInstanceId, StringComparison.OrdinalIgnoreCase));
            if (shelf is not null && this.TryReturnBatchToShelf(shelf, batch))
            {
                data.PendingCartRecoveries.Remove(recovery);
                changed = true;
                continue;
            }

            var owner = Game1.GetPlayer(DeliveryPackageOwnershipAlgorithms.NormalizeOwnerPlayerId(recovery.OwnerPlayerId, Game1.player.UniqueMultiplayerID), onlyOnline: true)
                ?? (recovery.OwnerPlayerId == 0 ? Game1.player : null);
            if (owner is null || !this.TryGiveBatchToPlayer(owner, batch))
            {
                continue;
            }

            data.PendingCartRecoveries.Remove(recovery);
            changed = true;
        }

        if (changed)
        {
            this.services.Save.Save(userInitiated: false);
        }

        return data.PendingCartRecoveries.Count == 0;
    }

    /// <summary>
    /// Returns a batch to a shelf: into the batch with its id when the shelf still has it, else as
    /// a new batch when the shelf takes the item.
    /// </summary>
    private bool TryReturnBatchToShelf(ShelfState shelf, ShelfStockBatchState batch)
    {
        var slot = this.GetShelfSlot(shelf);
        var existing = slot.Batches.FirstOrDefault(candidate => candidate.BatchId.Equals(batch.BatchId, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            existing.Quantity += batch.Quantity;
        }
        else
        {
            if (!this.TryResolveStockItemDef(batch.ItemId, out var def) || def is null || !this.TryCanShelfAcceptItem(shelf, def))
            {
                return false;
            }

            slot.Batches.Add(CartInventoryRecoveryAlgorithms.CloneBatch(batch));
        }

        this.SyncSlotSummary(slot);
        shelf.ItemId = slot.ItemId;
        shelf.Quantity = slot.Quantity;
        shelf.Price = slot.Price;
        this.PersistShelfState(shelf);
        this.RefreshShelfRuntimeState(shelf);
        return true;
    }

    /// <summary>
    /// Gives the batch's units to the player as items; all or nothing, so a full inventory keeps
    /// the batch pending.
    /// </summary>
    private bool TryGiveBatchToPlayer(Farmer player, ShelfStockBatchState batch)
    {
        if (!this.TryResolveStockItemDef(batch.ItemId, out var def) || def is null)
        {
            return false;
        }

        var item = this.CreateShelfBatchItem(batch, def, batch.Quantity);
        if (item is null)
        {
            return false;
        }

        item.Stack = batch.Quantity;
        var free = player.Items.Count(slot => slot is null) + Math.Max(0, player.MaxItems - player.Items.Count);
        var joinable = player.Items.Any(slot => slot is not null && slot.canStackWith(item));
        if (free <= 0 && !joinable)
        {
            return false;
        }

        var leftover = player.addItemToInventory(item);
        if (leftover is not null && leftover.Stack > 0)
        {
            Game1.createItemDebris(leftover, player.getStandingPosition(), player.FacingDirection, player.currentLocation);
        }

        return true;
    }

    /// <summary>
    /// Puts a cart line back on the shelf it came from (into its own batch when that still
    /// exists).
    /// </summary>
    public bool TryReturnCartItemToShelf(CustomerCartItem cartItem)
    {
        if (cartItem.IsServiceFee || string.IsNullOrWhiteSpace(cartItem.SourceShelfInstanceId))
        {
            return false;
        }

        var shelf = this.services.Save.Current.Shelves.FirstOrDefault(candidate =>
            candidate.InstanceId.Equals(cartItem.SourceShelfInstanceId, StringComparison.OrdinalIgnoreCase));
        if (shelf is null)
        {
            return false;
        }

        var batch = CartInventoryRecoveryAlgorithms.CreateReturnBatch(cartItem, Math.Max(1, cartItem.Quantity), Game1.Date.TotalDays);
        return this.TryReturnBatchToShelf(shelf, batch);
    }

    /// <summary>
    /// Gives a cart line back as items: to the player's inventory when they are in the location,
    /// else (or when it does not fit) dropped at the given tile.
    /// </summary>
    public bool TryReturnCartItemToPlayer(CustomerCartItem cartItem, GameLocation? location, Vector2 fallbackTile)
    {
        if (cartItem.IsServiceFee || !this.TryResolveStockItemDef(cartItem.ItemId, out var def) || def is null)
        {
            return false;
        }

        var quantity = Math.Max(1, cartItem.Quantity);
        var batch = CartInventoryRecoveryAlgorithms.CreateReturnBatch(cartItem, quantity, Game1.Date.TotalDays);
        var item = this.CreateShelfBatchItem(batch, def, quantity);
        if (item is null)
        {
            return false;
        }

        item.Stack = quantity;
        var player = Game1.player;
        Item? leftover = item;
        if (player is not null && (location is null || ReferenceEquals(player.currentLocation, location)))
        {
            leftover = player.addItemToInventory(item);
        }

        if (leftover is not null && leftover.Stack > 0)
        {
            var target = location ?? player?.currentLocation;
            if (target is null)
            {
                return false;
            }

            Game1.createItemDebris(leftover, fallbackTile * 64f + new Vector2(32f, 32f), 2, target);
        }

        return true;
    }

    // ------------------------------------------------------------------------------------------
    // First run, story and posters
    // ------------------------------------------------------------------------------------------

    private static readonly string[] StarterFixtureShelfIds = { "cash-register", "wooden-shelf" };

    /// <summary>
    /// The first load of a save gives the starter kit (a register and a shelf) once.
    /// </summary>
    public void EnsureFirstRunStarterKit()
    {
        if (!Context.IsMainPlayer)
        {
            return;
        }

        var progression = this.services.ProgressScopes.GetForViewer();
        if (progression.FirstRunStarterKitDelivered)
        {
            return;
        }

        this.EnsureStarterFixtures();
        progression.FirstRunStarterKitDelivered = true;
        this.services.Save.Save(userInitiated: false);
    }

    /// <summary>
    /// Gives the local player each starter fixture they neither carry nor have placed.
    /// </summary>
    public void EnsureStarterFixtures()
    {
        var player = Game1.player;
        if (player is null)
        {
            return;
        }

        foreach (var shelfId in StarterFixtureShelfIds)
        {
            if (!this.services.Data.Shelves.TryGetValue(shelfId, out var shelf) || shelf is null || string.IsNullOrWhiteSpace(shelf.BigCraftableId))
            {
                continue;
            }

            var carried = player.Items.Any(item => item is not null && item.ItemId.Equals(shelf.BigCraftableId, StringComparison.OrdinalIgnoreCase));
            var placed = this.services.Save.Current.Shelves.Any(state => state.ShelfDefId.Equals(shelfId, StringComparison.OrdinalIgnoreCase));
            if (carried || placed)
            {
                continue;
            }

            var fixture = new SObject(Vector2.Zero, shelf.BigCraftableId);
            var leftover = player.addItemToInventory(fixture);
            if (leftover is not null && leftover.Stack > 0)
            {
                this.QueueDeliveryPackage(player.UniqueMultiplayerID, "fixture", "", shelfId, 1, ShelfSpecialistShopId, 0, 0, Game1.Date.TotalDays);
            }
        }
    }

    /// <summary>
    /// With separate wallets, a farmhand connecting for the first time gets their own starter
    /// fixtures, delivered as a package. True when one was sent.
    /// </summary>
    public bool EnsureSeparateWalletStarterBranch(Farmer peer)
    {
        if (!this.services.ProgressScopes.UsesSeparateWallets)
        {
            return false;
        }

        var progression = this.services.ProgressScopes.GetForPlayer(peer);
        if (progression.FirstRunStarterKitDelivered)
        {
            return false;
        }

        foreach (var shelfId in StarterFixtureShelfIds.Where(this.services.Data.Shelves.ContainsKey))
        {
            this.QueueDeliveryPackage(peer.UniqueMultiplayerID, "fixture", "", shelfId, 1, ShelfSpecialistShopId, 0, 0, Game1.Date.TotalDays);
        }

        progression.FirstRunStarterKitDelivered = true;
        this.DeliverPendingDeliveryPackages();
        return true;
    }

    private static bool CanStartStoryMoment()
    {
        return Context.IsWorldReady && !Game1.eventUp && Game1.activeClickableMenu is null && Game1.player is not null;
    }

    /// <summary>
    /// The first time the host is on the farm after the kit arrived, the business is introduced
    /// once.
    /// </summary>
    public void TryStartBusinessIntroEvent()
    {
        var progression = this.services.ProgressScopes.GetForViewer();
        if (!Context.IsMainPlayer || progression.BusinessIntroEventSeen || !progression.FirstRunStarterKitDelivered
            || !CanStartStoryMoment() || Game1.currentLocation is not Farm)
        {
            return;
        }

        progression.BusinessIntroEventSeen = true;
        progression.BusinessIntroEventDay = Game1.Date.TotalDays;
        Game1.addHUDMessage(new HUDMessage(I18n.Get("story.business_intro"), 2));
        this.services.Save.Save(userInitiated: false);
    }

    /// <summary>
    /// On a later day than the intro, the poster tutorial runs once and hands over the opening
    /// poster.
    /// </summary>
    public void TryStartPosterTutorialEvent()
    {
        var progression = this.services.ProgressScopes.GetForViewer();
        if (!Context.IsMainPlayer || progression.PosterTutorialEventSeen || !progression.BusinessIntroEventSeen
            || Game1.Date.TotalDays <= progression.BusinessIntroEventDay || !CanStartStoryMoment())
        {
            return;
        }

        progression.PosterTutorialEventSeen = true;
        if (!progression.OpeningPosterDelivered)
        {
            var opening = this.services.Data.Posters.Values.FirstOrDefault(poster => poster.ObjectId.Equals(OpeningPosterItemId, StringComparison.OrdinalIgnoreCase));
            if (opening is not null && this.services.Posters.TryCreatePosterItem(opening.Id, out var poster) && poster is not null)
            {
                this.AddBonusInventoryItem(poster);
                progression.OpeningPosterDelivered = true;
            }
        }

        Game1.addHUDMessage(new HUDMessage(I18n.Get("story.poster_tutorial"), 2));
        this.services.Save.Save(userInitiated: false);
    }

    /// <summary>
    /// With separate wallets, a player who has no store of their own yet is offered to start one;
    /// the offer is shown once per session, on the next quiet tick.
    /// </summary>
    public void RequestSeparateWalletStoryOffer()
    {
        var player = Game1.player;
        if (player is null || !this.services.ProgressScopes.UsesSeparateWallets)
        {
            return;
        }

        var hasBranch = this.services.Save.Current.StoreBranches.Any(branch => branch.OwnerPlayerId == player.UniqueMultiplayerID);
        if (!hasBranch && !this.pendingSeparateWalletStoryOffers.Contains(player.UniqueMultiplayerID) && !this.shownSeparateWalletStoryOffers.Contains(player.UniqueMultiplayerID))
        {
            this.pendingSeparateWalletStoryOffers.Add(player.UniqueMultiplayerID);
        }
    }

    private readonly HashSet<long> shownSeparateWalletStoryOffers = new();

    public void TryStartPendingStoryOffer()
    {
        if (this.pendingSeparateWalletStoryOffers.Count == 0 || !CanStartStoryMoment())
        {
            return;
        }

        var playerId = Game1.player.UniqueMultiplayerID;
        if (!this.pendingSeparateWalletStoryOffers.Remove(playerId))
        {
            return;
        }

        this.shownSeparateWalletStoryOffers.Add(playerId);
        Game1.addHUDMessage(new HUDMessage(I18n.Get("story.separate_wallet_offer"), 2));
    }

    public static bool IsOpeningPosterItem(SObject? item)
    {
        return item is not null
            && (item.ItemId.Equals(OpeningPosterItemId, StringComparison.OrdinalIgnoreCase)
                || item.QualifiedItemId.Equals("(O)" + OpeningPosterItemId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Opens the held common poster pack: one unit becomes one common poster, drawn from the
    /// save, day and tick.
    /// </summary>
    public bool TryOpenCommonPosterPack(Farmer who)
    {
        var held = who.ActiveObject;
        if (!IsCommonPosterPackItem(held) || held is null)
        {
            return false;
        }

        var choices = this.GetCommonPosterPackChoices(this.services.ProgressScopes.GetForPlayer(who));
        if (choices.Count == 0)
        {
            return false;
        }

        var seed = $"{Game1.uniqueIDForThisGame}:{Game1.Date.TotalDays}:{Game1.ticks}:{who.UniqueMultiplayerID}";
        var choice = choices.OrderBy(poster => StableHash(seed + ":" + poster.Id)).ThenBy(poster => poster.Id, StringComparer.OrdinalIgnoreCase).First();
        if (!this.services.Posters.TryCreatePosterItem(choice.Id, out var poster) || poster is null)
        {
            return false;
        }

        if (!this.ConsumeFront(held, 1))
        {
            who.removeItemFromInventory(held);
        }

        var leftover = who.addItemToInventory(poster);
        if (leftover is not null && leftover.Stack > 0)
        {
            Game1.createItemDebris(leftover, who.getStandingPosition(), who.FacingDirection, who.currentLocation);
        }

        Game1.playSound("openBox");
        return true;
    }

    /// <summary>
    /// Opens the held marketing course pack: the player picks one of up to three locked tags of
    /// the course pool (the choice menu grants the tag and uses the pack).
    /// </summary>
    public bool TryOpenMarketingCoursePack(Farmer who)
    {
        if (!IsMarketingCoursePackItem(who.ActiveObject))
        {
            return false;
        }

        var progression = this.services.ProgressScopes.GetForPlayer(who);
        var pool = this.GetMarketingCoursePoolValueTagIds(progression);
        var seed = $"{Game1.uniqueIDForThisGame}:{Game1.Date.TotalDays}:{who.UniqueMultiplayerID}:{progression.UnlockedValueTagIds.Count}";
        var choices = this.services.Data.ValueTags.Values
            .Where(tag => pool.Contains(tag.Id) && !progression.UnlockedValueTagIds.Contains(tag.Id, StringComparer.OrdinalIgnoreCase))
            .OrderBy(tag => StableHash(seed + ":" + tag.Id))
            .ThenBy(tag => tag.Id, StringComparer.OrdinalIgnoreCase)
            .Take(3)
            .ToList();
        if (choices.Count == 0)
        {
            Game1.addHUDMessage(new HUDMessage(I18n.Get("purchase_app.marketing_course.exhausted"), 3));
            return true;
        }

        Game1.activeClickableMenu = new ValueTagChoiceMenu(this.services, choices);
        return true;
    }

    /// <summary>
    /// Showing the opening poster to a villager invites them to the store (once per villager).
    /// </summary>
    public bool TryShowOpeningPosterToNpc(NPC npc, Farmer who)
    {
        if (!IsOpeningPosterItem(who.ActiveObject) || string.IsNullOrWhiteSpace(npc.Name))
        {
            return false;
        }

        npc.Halt();
        npc.faceTowardFarmerForPeriod(2500, 4, false, who);
        var progression = this.services.ProgressScopes.GetForPlayer(who);
        var name = npc.Name.Trim();
        var alreadyInvited = progression.InvitedCustomerNpcNames.Contains(name, StringComparer.OrdinalIgnoreCase);
        if (!alreadyInvited)
        {
            progression.InvitedCustomerNpcNames.Add(name);
            this.services.Save.Save();
        }

        Game1.DrawDialogue(new Dialogue(npc, null, I18n.Get(alreadyInvited ? "opening_poster.already_invited" : "opening_poster.invited", new { name = npc.displayName })));
        return true;
    }
}
