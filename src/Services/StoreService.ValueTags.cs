using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using CommercializationOfStardewValley.Models;
using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewValley;
using StardewValley.Buildings;
using StardewValley.GameData.Machines;
using StardewValley.Inventories;
using StardewValley.Locations;
using StardewValley.Monsters;
using StardewValley.Objects;
using StardewValley.TerrainFeatures;
using StardewValley.Tools;
using SObject = StardewValley.Object;

namespace CommercializationOfStardewValley.Services;

/// <summary>
/// Value tags, raw tags, production scopes, item metadata kept in modData, cooked and refrigerated
/// items, antique ages and expired shelf life.
/// </summary>
public sealed partial class StoreService
{
    private const string ValueTagsMechanicId = "value_tags";

    // Item modData keys.
    private const string ValueTagsModDataKey = "bratelio.COS.ValueTags";
    private const string ValueTagDataModDataKey = "bratelio.COS.ValueTagData";
    private const string RawTagsModDataKey = "bratelio.COS.RawTags";
    private const string SourceTagModDataKey = "bratelio.COS.SourceTag";
    private const string StockUnitCostModDataKey = "bratelio.COS.StockUnitCost";
    private const string PurchaseStockMarketPriceModDataKey = "bratelio.COS.StockMarketPrice";
    private const string StockedDayModDataKey = "bratelio.COS.StockedDay";
    private const string ShelfLifeDaysModDataKey = "bratelio.COS.ShelfLifeDays";
    private const string StoredTemperatureModDataKey = "bratelio.COS.StoredTemperature";
    private const string ShelfInstanceModDataKey = "bratelio.COS.ShelfInstanceId";
    private const string GiftBoxStateModDataKey = "bratelio.COS.GiftBoxStateV1";
    private const string LegacyGiftBoxValueModDataKey = "bratelio.COS.GiftBoxValue";
    private const string LegacyGroundGiftBoxModDataKey = "bratelio.COS.GroundGiftBox";
    private const string GroundTakeoutPackageModDataKey = "bratelio.COS.GroundTakeoutPackage";
    private const string CookedModDataKey = "bratelio.COS.Cooked";
    private const string CookedOriginalItemIdModDataKey = "bratelio.COS.CookedOriginalItemId";
    private const string CookedOriginalNameModDataKey = "bratelio.COS.CookedOriginalName";
    private const string CookedOriginalSnapshotModDataKey = "bratelio.COS.CookedOriginalSnapshotV1";
    private const string CookedOriginalPriceModDataKey = "bratelio.COS.CookedOriginalPrice";
    private const string CookedOriginalEdibilityModDataKey = "bratelio.COS.CookedOriginalEdibility";
    private const string CookedPriceModDataKey = "bratelio.COS.CookedPrice";
    private const string CookedEdibilityModDataKey = "bratelio.COS.CookedEdibility";
    private const string CookedMadeDayModDataKey = "bratelio.COS.CookedMadeDay";
    private const string RefrigeratedModDataKey = "bratelio.COS.Refrigerated";
    private const string RefrigeratedKindModDataKey = "bratelio.COS.RefrigeratedKind";
    private const string RefrigeratedOriginalItemIdModDataKey = "bratelio.COS.RefrigeratedOriginalItemId";
    private const string RefrigeratedOriginalNameModDataKey = "bratelio.COS.RefrigeratedOriginalName";
    private const string RefrigeratedOriginalSnapshotModDataKey = "bratelio.COS.RefrigeratedOriginalSnapshotV1";

    // Keys inside an item's value tag data.
    private const string ProductFormValueTagDataKey = "product_form";
    private const string GiftBoxCategoriesValueTagDataKey = "gift_box_categories";
    private const string ProductionEventIdDataKey = "provenance.event_id";
    private const string ProductionSchemaDataKey = "provenance.schema";
    private const string ProductionEventTypeDataKey = "provenance.event_type";
    private const string BrewBonusExtraDataKey = "brew_bonus_extra";
    private const string InheritedMultiplierValueTagId = "inherited_multiplier";
    private const string ItemAgeYearsValueTagDataKey = "item_age_years";
    private const string WeaponKillsValueTagDataKey = "weapon_kills";
    private const string EnchantmentCountValueTagDataKey = "enchantment_count";
    private const string ValueTagAppliedDaySuffix = ".applied_day";

    /// <summary>Open production scopes, innermost on top. Patches open and close them in pairs.</summary>
    private readonly Stack<ValueTagProductionScopeState> valueTagProductionScopes = new();

    /// <summary>
    /// Debris that carried only an item id when its scope ended; the item is stamped when the debris
    /// is collected. Weak keys, so debris that is never collected does not stay alive.
    /// </summary>
    private readonly ConditionalWeakTable<Debris, ValueTagProductionScopeState> pendingValueTagDebris = new();

    private long nextValueTagProductionSequence = 1;

    /// <summary>Crafting page clicks in progress, keyed by their event id.</summary>
    private readonly List<CraftingValueTagProductionState> craftingValueTagProductionStates = new();

    // ------------------------------------------------------------------------------------------
    // Item metadata (modData)
    // ------------------------------------------------------------------------------------------

    /// <summary>The tag ids stored on the item, as written, without expiry or exclusive rules.</summary>
    private List<string> ReadStoredValueTagsFromItem(Item? item)
    {
        if (item is null || !item.modData.TryGetValue(ValueTagsModDataKey, out var raw))
            return new List<string>();
        return NormalizeItemValueTagIds(SplitTagList(raw));
    }

    /// <summary>
    /// The tags stored on the item. With an item definition, tags made for other categories are
    /// left out (tags with no categories and tags unknown to the data always stay).
    /// </summary>
    private List<string> ReadValueTagsFromItem(Item? item, CosItemDef? itemDef = null)
    {
        var tags = ReadStoredValueTagsFromItem(item);
        if (itemDef is null)
            return tags;
        var data = ReadValueTagDataFromItem(item);
        return tags
            .Where(tagId => !this.services.Data.ValueTags.TryGetValue(tagId, out var tag)
                || tag.Categories.Length == 0
                || tag.Categories.Contains(itemDef.Category)
                || this.IsIntrinsicValueTag(tagId, data))
            .ToList();
    }

    private Dictionary<string, string> ReadValueTagDataFromItem(Item? item)
    {
        if (item is null || !item.modData.TryGetValue(ValueTagDataModDataKey, out var raw))
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        return ParseValueTagDataText(raw);
    }

    /// <summary>
    /// Writes the tag list; expired tags (by the applied days in <paramref name="valueTagData"/>)
    /// are dropped, and an empty list removes the key.
    /// </summary>
    private void ApplyValueTagsModData(Item item, IEnumerable<string>? valueTagIds, IReadOnlyDictionary<string, string>? valueTagData)
    {
        if (item is null)
            return;
        var today = Game1.Date.TotalDays;
        var tags = NormalizeItemValueTagIds(valueTagIds)
            .Where(tagId => !this.IsValueTagExpired(tagId, valueTagData, today))
            .ToList();
        if (tags.Count == 0)
            item.modData.Remove(ValueTagsModDataKey);
        else
            item.modData[ValueTagsModDataKey] = string.Join(",", tags);
    }

    /// <summary>Writes the data as "key=value|key=value", keys in order; empty data removes the key.</summary>
    private void ApplyValueTagDataModData(Item item, IReadOnlyDictionary<string, string>? valueTagData)
    {
        if (item is null)
            return;
        var text = FormatValueTagDataText(valueTagData);
        if (text.Length == 0)
            item.modData.Remove(ValueTagDataModDataKey);
        else
            item.modData[ValueTagDataModDataKey] = text;
    }

    /// <summary>The item's current tags: expired ones dropped and exclusive groups resolved.</summary>
    public IReadOnlyList<string> GetItemValueTagIds(Item item)
    {
        return this.GetCurrentValueTagIds(ReadStoredValueTagsFromItem(item), ReadValueTagDataFromItem(item));
    }

    public IReadOnlyDictionary<string, string> GetItemValueTagData(Item item)
    {
        return ReadValueTagDataFromItem(item);
    }

    /// <summary>
    /// Drops blank, duplicate and expired tags and keeps one tag per exclusive group. With a branch
    /// location, a tag that is not priced there (neither intrinsic nor switched on) does not take
    /// its group from one that is.
    /// </summary>
    private List<string> GetCurrentValueTagIds(IEnumerable<string>? valueTagIds, IReadOnlyDictionary<string, string>? valueTagData, string? locationName = null)
    {
        var today = Game1.Date.TotalDays;
        var data = valueTagData ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var tags = NormalizeItemValueTagIds(valueTagIds)
            .Where(tagId => !this.IsValueTagExpired(tagId, data, today))
            .ToList();
        if (string.IsNullOrWhiteSpace(locationName))
            return this.ApplyExclusiveValueTagRules(tags);

        var priced = tags.Where(tagId => this.IsIntrinsicValueTag(tagId, data) || this.IsValueTagEnabled(tagId, locationName)).ToList();
        var keptPriced = this.ApplyExclusiveValueTagRules(priced).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var pricedSet = priced.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var keptOthers = this.ApplyExclusiveValueTagRules(tags.Where(tagId => !pricedSet.Contains(tagId)).ToList())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        return tags.Where(tagId => pricedSet.Contains(tagId) ? keptPriced.Contains(tagId) : keptOthers.Contains(tagId)).ToList();
    }

    /// <summary>
    /// Known tag ids only, trimmed, in the data's spelling, without duplicates. Without
    /// <paramref name="includeIntrinsic"/>, tags that only exist for a product form are left out,
    /// so progression lists never hold them.
    /// </summary>
    private List<string> NormalizeValueTagIds(IEnumerable<string>? valueTagIds, bool includeIntrinsic = true)
    {
        var result = new List<string>();
        foreach (var raw in valueTagIds ?? Enumerable.Empty<string>())
        {
            if (string.IsNullOrWhiteSpace(raw) || !this.services.Data.ValueTags.TryGetValue(raw.Trim(), out var tag))
                continue;
            if (!includeIntrinsic && tag.AlwaysActiveProductForms.Length > 0)
                continue;
            if (!result.Contains(tag.Id, StringComparer.OrdinalIgnoreCase))
                result.Add(tag.Id);
        }

        return result;
    }

    /// <summary>Writes a shelf slot's cost and market price on an item, so stocking it again keeps them.</summary>
    public void ApplyShelfPriceModData(SObject obj, ShelfSlotState slot)
    {
        if (obj is null || slot is null)
            return;
        WritePositiveModDataInt(obj, StockUnitCostModDataKey, slot.Price.Cost);
        WritePositiveModDataInt(obj, PurchaseStockMarketPriceModDataKey, slot.Price.MarketPrice);
    }

    /// <summary>
    /// Marks a bought item: its supplier as source, the price paid and the market price, the tags
    /// the offer carried, and the purchased raw tag.
    /// </summary>
    public void ApplyPurchaseMetadata(Item item, string supplierId, IEnumerable<string> valueTagIds, int unitCost, int marketPrice)
    {
        if (item is null)
            return;
        WritePositiveModDataInt(item, StockUnitCostModDataKey, unitCost);
        WritePositiveModDataInt(item, PurchaseStockMarketPriceModDataKey, marketPrice);
        if (!string.IsNullOrWhiteSpace(supplierId))
            item.modData[SourceTagModDataKey] = "supplier:" + supplierId.Trim();
        WriteRawTags(item, ReadRawTagsFromItem(item).Append("Generic.Purchased"));
        var data = ReadValueTagDataFromItem(item);
        var tags = ReadStoredValueTagsFromItem(item).Concat(this.NormalizeValueTagIds(valueTagIds)).ToList();
        this.ApplyValueTagsModData(item, tags, data);
    }

    /// <summary>"(O)123" and " 123 " both give "123".</summary>
    private static string NormalizeObjectItemId(string? itemId)
    {
        var trimmed = (itemId ?? "").Trim();
        return trimmed.StartsWith(ItemRegistry.type_object, StringComparison.OrdinalIgnoreCase)
            ? trimmed[ItemRegistry.type_object.Length..]
            : trimmed;
    }

    /// <summary>A blank source item id matches every item; otherwise the object ids must match.</summary>
    private static bool SourceContextMatches(Item? item, string? sourceItemId)
    {
        if (item is null)
            return false;
        if (string.IsNullOrWhiteSpace(sourceItemId))
            return true;
        return NormalizeObjectItemId(item.ItemId).Equals(NormalizeObjectItemId(sourceItemId), StringComparison.OrdinalIgnoreCase)
            || item.QualifiedItemId.Equals(sourceItemId.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    // ------------------------------------------------------------------------------------------
    // Raw tags
    // ------------------------------------------------------------------------------------------

    /// <summary>
    /// Adds the raw tags to the item and the value tags they make (recipes, and "Condition.X" raw
    /// tags naming a special tag x), merges <paramref name="valueTagData"/> into its tag data, and
    /// records the source when the item has none yet, so an item keeps its first origin.
    /// </summary>
    private void ApplyRawTagMetadata(Item item, string sourceTag, IEnumerable<string> rawTagIds, IReadOnlyDictionary<string, string> valueTagData)
    {
        if (item is null)
            return;
        var rawTags = ReadRawTagsFromItem(item).Concat(rawTagIds ?? Enumerable.Empty<string>()).ToList();
        WriteRawTags(item, rawTags);
        if (!string.IsNullOrWhiteSpace(sourceTag) && string.IsNullOrWhiteSpace(ReadModDataString(item, SourceTagModDataKey, "")))
            item.modData[SourceTagModDataKey] = sourceTag.Trim();

        var data = ReadValueTagDataFromItem(item);
        foreach (var pair in valueTagData ?? new Dictionary<string, string>())
        {
            if (!string.IsNullOrWhiteSpace(pair.Key))
                data[pair.Key.Trim()] = pair.Value ?? "";
        }

        TryGetItemDefFromItem(item, out CosItemDef? itemDef);
        var today = Game1.Date.TotalDays.ToString(CultureInfo.InvariantCulture);
        var tags = ReadStoredValueTagsFromItem(item);
        var allRawTags = ReadRawTagsFromItem(item);
        foreach (var tagId in this.ResolveValueTagsFromRawTags(allRawTags))
        {
            // Recipe tags only go on goods of their categories; a condition names its tag itself.
            var tag = this.services.Data.ValueTags[tagId];
            var fromCondition = allRawTags.Contains("Condition." + ToPascalCase(tag.Id), StringComparer.OrdinalIgnoreCase);
            if (!fromCondition && itemDef is not null && tag.Categories.Length > 0 && !tag.Categories.Contains(itemDef.Category))
                continue;
            if (tags.Contains(tagId, StringComparer.OrdinalIgnoreCase))
                continue;
            tags.Add(tagId);
            if (tag.LifetimeDays > 0)
                data[tagId + ValueTagAppliedDaySuffix] = today;
        }

        this.ApplyValueTagsModData(item, this.ApplyExclusiveValueTagRules(tags), data);
        this.ApplyValueTagDataModData(item, data);
    }

    /// <summary>Quality above normal adds "Quality.Silver", "Quality.Gold" or "Quality.Iridium".</summary>
    private void AddQualityRawTags(Item item, List<string> rawTags)
    {
        var name = item?.Quality switch
        {
            1 => "Silver",
            2 => "Gold",
            >= 4 => "Iridium",
            _ => ""
        };
        if (name.Length > 0 && !rawTags.Contains("Quality." + name, StringComparer.OrdinalIgnoreCase))
            rawTags.Add("Quality." + name);
    }

    /// <summary>
    /// The raw tags of a crop harvest: picked by hand, the weather, an outdoor farm, grown without
    /// fertilizer. With
    /// <paramref name="includeHarvestProgress"/> the harvest also counts towards the per-save
    /// harvest records (first melon, starfruit of the day, first flower of the season); a scope
    /// whose harvest is not accepted restores them.
    /// </summary>
    private List<string> BuildCropRawTags(Crop crop, HoeDirt soil, GameLocation location, Item item, bool includeHarvestProgress, int harvestCount)
    {
        var rawTags = new List<string> { "hand_harvested" };
        AddWeatherRawTags(rawTags);
        if (location is Farm && location.IsOutdoors)
            rawTags.Add("Source.OutdoorFarm");
        if (string.IsNullOrEmpty(soil.fertilizer.Value))
            rawTags.Add("no_fertilizer");
        if (!includeHarvestProgress || !Context.IsMainPlayer)
            return rawTags;

        var progress = this.services.ProgressScopes.GetForViewer(null);
        var itemId = NormalizeObjectItemId(item?.ItemId ?? crop?.indexOfHarvest.Value);
        if (itemId == "254" && !progress.FirstMelonValueTagAwarded)
        {
            progress.FirstMelonValueTagAwarded = true;
            rawTags.Add("Condition.FirstMelon");
        }
        else if (itemId == "268")
        {
            var today = Game1.Date.TotalDays;
            if (progress.StarfruitHarvestDay != today)
            {
                progress.StarfruitHarvestDay = today;
                progress.StarfruitHarvestCount = 0;
            }
            progress.StarfruitHarvestCount += Math.Max(1, harvestCount);
        }
        else if (item is not null && TryGetItemDefFromItem(item, out CosItemDef? def) && def?.Category == CosItemCategory.Flower)
        {
            var seasonKey = $"{Game1.year}-{Game1.currentSeason}";
            if (!progress.FlowerKingSeasonKey.Equals(seasonKey, StringComparison.OrdinalIgnoreCase))
            {
                progress.FlowerKingSeasonKey = seasonKey;
                rawTags.Add("Condition.FlowerKing");
            }
        }

        return rawTags;
    }

    /// <summary>
    /// A batch's raw tags, from the stocked item's snapshot; stock bought from a supplier also
    /// counts as purchased.
    /// </summary>
    public IReadOnlyList<string> GetRawTagIdsForBatch(ShelfStockBatchState batch)
    {
        var tags = new List<string>();
        if (batch?.ItemSnapshot?.ModData is { } modData && modData.TryGetValue(RawTagsModDataKey, out var raw))
            tags.AddRange(SplitTagList(raw));
        if (batch is not null && batch.SourceTag.StartsWith("supplier", StringComparison.OrdinalIgnoreCase))
            tags.Add("Generic.Purchased");
        return NormalizeItemValueTagIds(tags);
    }

    private List<string> ResolveValueTagsFromRawTags(IReadOnlyCollection<string> rawTags)
    {
        var present = rawTags.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var result = new List<string>();
        foreach (var recipe in this.services.Data.ValueTagRecipes.Values.OrderByDescending(recipe => recipe.Priority))
        {
            if (!this.services.Data.ValueTags.ContainsKey(recipe.OutputValueTagId)
                || !recipe.RequiredAllRawTagIds.All(present.Contains)
                || !recipe.RequiredAnyRawTagIds.All(group => group.Length == 0 || group.Any(present.Contains))
                || recipe.ExcludedRawTagIds.Any(present.Contains))
            {
                continue;
            }

            var id = this.services.Data.ValueTags[recipe.OutputValueTagId].Id;
            if (!result.Contains(id, StringComparer.OrdinalIgnoreCase))
                result.Add(id);
        }

        foreach (var rawTag in rawTags.Where(tag => tag.StartsWith("Condition.", StringComparison.OrdinalIgnoreCase)))
        {
            var tagId = ToSnakeCase(rawTag["Condition.".Length..]);
            if (this.services.Data.ValueTags.TryGetValue(tagId, out var tag) && tag.IsSpecial
                && !result.Contains(tag.Id, StringComparer.OrdinalIgnoreCase))
            {
                result.Add(tag.Id);
            }
        }

        return result;
    }

    private static void AddWeatherRawTags(List<string> rawTags)
    {
        if (Game1.isRaining)
            rawTags.Add("rained_on");
        if (Game1.isLightning)
            rawTags.Add("storm_harvest");
    }

    // ------------------------------------------------------------------------------------------
    // Production scopes
    // ------------------------------------------------------------------------------------------

    /// <summary>Opens the scope of a crop harvest; the harvested produce gets the crop's raw tags.</summary>
    public long BeginCropValueTagProduction(Crop crop, HoeDirt soil, GameLocation? location)
    {
        if (crop is null || soil is null || location is null)
            return 0;
        var progress = this.services.ProgressScopes.GetForViewer(null);
        var eventId = this.NextValueTagProductionEventId();
        this.PushValueTagProductionScope(new ValueTagProductionScopeState
        {
            EventId = eventId,
            EventType = "crop_harvest",
            HarvestCount = Math.Max(1, crop.harvestStack),
            Crop = crop,
            Soil = soil,
            Location = location,
            AttachInventoryItems = true,
            FirstMelonAwardedBefore = progress.FirstMelonValueTagAwarded,
            StarfruitHarvestDayBefore = progress.StarfruitHarvestDay,
            StarfruitHarvestCountBefore = progress.StarfruitHarvestCount,
            FlowerKingSeasonKeyBefore = progress.FlowerKingSeasonKey
        });
        return eventId;
    }

    /// <summary>Opens the scope of a caught fish; a caught clam may turn out a pearl clam.</summary>
    public long BeginFishingValueTagProduction(FishingRod rod, Farmer who)
    {
        if (rod is null || who is null)
            return 0;
        var caughtId = NormalizeObjectItemId(rod.caughtItem?.ItemId);
        var rawTags = new List<string> { "Source.Fishing" };
        AddWeatherRawTags(rawTags);
        if (rod.caughtItem is not null)
            this.AddQualityRawTags(rod.caughtItem, rawTags);
        return this.OpenSourceScope("fishing", who.currentLocation ?? Game1.currentLocation, true, new SourceActionContext
        {
            SourceTag = "fishing",
            SourceItemId = caughtId,
            RawTagIds = rawTags,
            RollPearlClam = caughtId == "372"
        });
    }

    /// <summary>
    /// Opens the scope of an action on a tile: collecting a machine's ready output (a brewed
    /// choice pays an extra bottle), picking up forage, or shaking a berry bush in a storm.
    /// Nothing is opened when the tile produces nothing.
    /// </summary>
    public long BeginLocationValueTagProduction(GameLocation location, Point tile, Farmer who)
    {
        if (location is null || who is null)
            return 0;
        var rawTags = new List<string>();
        if (location.objects.TryGetValue(new Vector2(tile.X, tile.Y), out var obj) && obj is not null)
        {
            if (obj.readyForHarvest.Value && obj.heldObject.Value is { } output)
            {
                return this.OpenSourceScope("location_action", location, true, new SourceActionContext
                {
                    SourceTag = "machine",
                    SourceItemId = NormalizeObjectItemId(output.ItemId),
                    RawTagIds = rawTags,
                    AwardsBrewExtra = ReadValueTagDataFromItem(output).ContainsKey(BrewBonusExtraDataKey)
                });
            }

            if (obj.bigCraftable.Value || obj is Chest or Furniture || obj.modData.ContainsKey(GroundTakeoutPackageModDataKey))
                return 0;
            rawTags.Add("hand_harvested");
            AddWeatherRawTags(rawTags);
            var forageId = NormalizeObjectItemId(obj.ItemId);
            return this.OpenSourceScope("location_action", location, true, new SourceActionContext
            {
                SourceTag = "forage",
                SourceItemId = forageId,
                RawTagIds = rawTags,
                RollPearlClam = forageId == "372"
            });
        }

        if (!Game1.isLightning || !location.IsOutdoors || Game1.season is not (Season.Spring or Season.Fall))
            return 0;
        rawTags.Add("hand_harvested");
        AddWeatherRawTags(rawTags);
        return this.OpenSourceScope("location_action", location, true, new SourceActionContext
        {
            SourceTag = "forage",
            SourceItemId = Game1.season == Season.Spring ? "296" : "410",
            RawTagIds = rawTags,
            RollThunderSalmonberry = Game1.season == Season.Spring,
            RollThunderBlackberry = Game1.season == Season.Fall
        });
    }

    /// <summary>Opens the scope of a tool hitting a tile; what comes off it is tagged.</summary>
    public long BeginToolValueTagProduction(GameLocation location, Point tile, Tool tool)
    {
        if (location is null || tool is null)
            return 0;
        var rawTags = new List<string> { "Method.ToolAction" };
        AddWeatherRawTags(rawTags);
        var sourceItemId = location.objects.TryGetValue(new Vector2(tile.X, tile.Y), out var obj) && obj is not null
            ? NormalizeObjectItemId(obj.ItemId)
            : "";
        return this.OpenSourceScope("tool_action", location, false, new SourceActionContext
        {
            SourceTag = "tool_action",
            SourceItemId = sourceItemId,
            RawTagIds = rawTags
        });
    }

    public long BeginMonsterDropValueTagProduction(GameLocation location, Monster monster)
    {
        if (location is null || monster is null)
            return 0;
        return this.OpenSourceScope("monster_drop", location, false, new SourceActionContext
        {
            SourceTag = "monster_drop",
            RawTagIds = new List<string> { "Source.MonsterDrop" }
        });
    }

    public long BeginMiningDropValueTagProduction(MineShaft mine)
    {
        if (mine is null)
            return 0;
        return this.OpenSourceScope("mining_drop", mine, false, new SourceActionContext
        {
            SourceTag = "mining",
            RawTagIds = new List<string> { "Source.Mine" }
        });
    }

    /// <summary>Opens a crafting click; the containers are searched for the ingredients.</summary>
    public long BeginCraftingValueTagProduction(List<IInventory>? materialContainers)
    {
        var eventId = this.NextValueTagProductionEventId();
        this.craftingValueTagProductionStates.Add(new CraftingValueTagProductionState
        {
            EventId = eventId,
            MaterialContainers = materialContainers?.Where(container => container is not null).ToList() ?? new List<IInventory>()
        });
        return eventId;
    }

    public void EndCraftingValueTagProduction(long eventId)
    {
        if (eventId <= 0)
            return;
        this.craftingValueTagProductionStates.RemoveAll(state => state.EventId == eventId);
    }

    /// <summary>
    /// A crafted item made during a crafting click inherits the combined value of the ingredients
    /// it is made of, found in the player's inventory and the page's containers.
    /// </summary>
    public void AnnotateCommittedCraftingOutput(CraftingRecipe recipe, Item? result)
    {
        if (recipe is null || result is null || this.craftingValueTagProductionStates.Count == 0)
            return;
        var state = this.craftingValueTagProductionStates[^1];
        var sources = new List<Item>();
        foreach (var container in new IList<Item>[] { Game1.player.Items }.Concat(state.MaterialContainers))
            sources.AddRange(container.Where(item => item is not null));
        var multipliers = new List<decimal>();
        foreach (var ingredientId in recipe.recipeList.Keys)
        {
            var ingredient = sources.FirstOrDefault(item => CraftingRecipe.ItemMatchesForCrafting(item, ingredientId));
            if (ingredient is not null)
                multipliers.Add(this.GetItemValueTagMultiplier(ingredient));
        }

        var data = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [ProductionEventIdDataKey] = state.EventId.ToString(CultureInfo.InvariantCulture),
            [ProductionSchemaDataKey] = "1",
            [ProductionEventTypeDataKey] = "crafting"
        };
        this.ApplyRawTagMetadata(result, "crafting", new[] { "Method.Handcrafted" }, data);
        this.ApplyInheritedValueTagMultiplier(result, InheritedMultiplierAlgorithms.Combine(multipliers));
    }

    public void AnnotateFishPondOutput(Item? output)
    {
        if (output is null)
            return;
        this.ApplyRawTagMetadata(output, "fish_pond", new[] { "Source.FishPond" }, new Dictionary<string, string>());
    }

    /// <summary>The value the input carries passes to the machine's output.</summary>
    public decimal CaptureMachineInputMultiplier(MachineData machine, MachineOutputRule outputRule, Item inputItem, Farmer who)
    {
        return inputItem is null ? 1m : InheritedMultiplierAlgorithms.Combine(new[] { this.GetItemValueTagMultiplier(inputItem) });
    }

    /// <summary>
    /// Tags the machine's new output and gives it the input's value. A keg fed an iridium-quality
    /// input brews the brewer's choice, which pays an extra bottle when collected.
    /// </summary>
    public void AnnotateMachineOutput(SObject machine, Item inputItem, decimal inputMultiplier)
    {
        if (machine?.heldObject.Value is not { } output)
            return;
        var rawTags = new List<string> { "Method.Machine" };
        var data = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (machine.QualifiedItemId.Equals("(BC)12", StringComparison.OrdinalIgnoreCase) && inputItem?.Quality >= 4)
        {
            rawTags.Add("Condition.BrewChoice");
            data[BrewBonusExtraDataKey] = "1";
        }

        this.ApplyRawTagMetadata(output, "machine", rawTags, data);
        this.ApplyInheritedValueTagMultiplier(output, inputMultiplier);
    }

    public void AnnotateMagicMachineOutput(SObject produced)
    {
        if (produced is null)
            return;
        this.ApplyRawTagMetadata(produced, "machine", new[] { "Method.FairyDust" }, new Dictionary<string, string>());
    }

    public void AnnotateEnchantedWeapon(MeleeWeapon weapon)
    {
        if (weapon is null)
            return;
        var data = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [EnchantmentCountValueTagDataKey] = weapon.enchantments.Count.ToString(CultureInfo.InvariantCulture)
        };
        this.ApplyRawTagMetadata(weapon, "forge", new[] { "Condition.Enchanted" }, data);
    }

    /// <summary>Forge and tailoring outputs inherit the combined value of both inputs.</summary>
    public decimal CaptureSynthesizedInputMultiplier(Item? first, Item? second)
    {
        return InheritedMultiplierAlgorithms.Combine(new[] { first, second }
            .Where(item => item is not null)
            .Select(item => this.GetItemValueTagMultiplier(item!)));
    }

    public void ApplySynthesizedInputMultiplier(Item? result, decimal multiplier)
    {
        if (result is not null)
            this.ApplyInheritedValueTagMultiplier(result, multiplier);
    }

    /// <summary>A cooked dish inherits the combined value of its ingredients.</summary>
    public void ApplyCookingIngredientMultiplier(Item output, IEnumerable<Item> ingredients)
    {
        if (output is null)
            return;
        this.ApplyInheritedValueTagMultiplier(output, InheritedMultiplierAlgorithms.Combine(
            (ingredients ?? Enumerable.Empty<Item>()).Where(item => item is not null).Select(this.GetItemValueTagMultiplier)));
    }

    /// <summary>Adds a process tag (washed, chopped, freshly made), dated when the tag expires.</summary>
    public void ApplyProcessValueTagToItem(Item item, string valueTagId)
    {
        if (item is null || !this.services.Data.ValueTags.TryGetValue(valueTagId ?? "", out var tag))
            return;
        var data = ReadValueTagDataFromItem(item);
        var tags = ReadStoredValueTagsFromItem(item);
        if (!tags.Contains(tag.Id, StringComparer.OrdinalIgnoreCase))
            tags.Add(tag.Id);
        if (tag.LifetimeDays > 0)
            data[tag.Id + ValueTagAppliedDaySuffix] = Game1.Date.TotalDays.ToString(CultureInfo.InvariantCulture);
        this.ApplyValueTagsModData(item, tags, data);
        this.ApplyValueTagDataModData(item, data);
    }

    /// <summary>Counts kills on the weapon's tag data.</summary>
    public void RecordWeaponKill(MeleeWeapon weapon, int killed)
    {
        if (weapon is null || killed <= 0)
            return;
        var data = ReadValueTagDataFromItem(weapon);
        var previous = data.TryGetValue(WeaponKillsValueTagDataKey, out var raw) && int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var count)
            ? Math.Max(0, count)
            : 0;
        data[WeaponKillsValueTagDataKey] = ((long)previous + killed > int.MaxValue ? int.MaxValue : previous + killed).ToString(CultureInfo.InvariantCulture);
        this.ApplyValueTagDataModData(weapon, data);
    }

    /// <summary>
    /// A monster killed with a melee weapon unlocks the licenses that cannot be bought and cover
    /// weapons or dangerous goods. True when one was unlocked.
    /// </summary>
    public bool TryUnlockDangerousLicenseFromMonsterKill(GameLocation location, int killed)
    {
        if (location is null || killed <= 0 || !Context.IsMainPlayer)
            return false;
        var unlocked = false;
        foreach (var license in this.services.Data.BusinessLicenses.Values)
        {
            if (license.CanPurchase
                || !license.Categories.Any(category => category.Equals(nameof(CosItemCategory.Weapon), StringComparison.OrdinalIgnoreCase)
                    || category.Equals(nameof(CosItemCategory.Dangerous), StringComparison.OrdinalIgnoreCase))
                || IsBusinessLicenseUnlocked(license.Id))
            {
                continue;
            }

            UnlockBusinessLicense(license.Id);
            unlocked = true;
        }

        return unlocked;
    }

    private long OpenSourceScope(string eventType, GameLocation? location, bool attachInventoryItems, SourceActionContext source)
    {
        var eventId = this.NextValueTagProductionEventId();
        this.ResolveDeterministicSourceRolls(source, eventId);
        this.PushValueTagProductionScope(new ValueTagProductionScopeState
        {
            EventId = eventId,
            EventType = eventType,
            Source = source,
            Location = location!,
            AttachInventoryItems = attachInventoryItems
        });
        return eventId;
    }

    // ------------------------------------------------------------------------------------------
    // Prices
    // ------------------------------------------------------------------------------------------

    /// <summary>
    /// The unit price after the tags: for each current tag that is priced at the branch (intrinsic,
    /// or switched on), its added price and its dynamic added price, then its multiplier, rounded
    /// at each step. An inherited multiplier replaces every per-tag multiplier.
    /// </summary>
    public int ApplyBaseValueTagPrice(int basePrice, IEnumerable<string> valueTagIds, IReadOnlyDictionary<string, string> valueTagData, string? locationName)
    {
        var data = valueTagData ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var tags = this.GetCurrentValueTagIds(valueTagIds, data, locationName);
        var usesInherited = TryReadInheritedValueTagMultiplier(tags, data, out var inherited);
        var price = Math.Max(0, basePrice);
        foreach (var tagId in tags)
        {
            if (!this.services.Data.ValueTags.TryGetValue(tagId, out var tag)
                || (!this.IsIntrinsicValueTag(tagId, data) && !this.IsValueTagEnabled(tagId, locationName)))
            {
                continue;
            }

            price += tag.AddUnitPrice;
            if (this.TryGetDynamicValueTagAddPrice(tag, data, out var dynamicAdd))
                price += dynamicAdd;
            if (!usesInherited && tag.UnitPriceMultiplier > 0 && Math.Abs(tag.UnitPriceMultiplier - 1f) > 0.001f)
                price = (int)MathF.Round(price * tag.UnitPriceMultiplier);
        }

        if (usesInherited && Math.Abs(inherited - 1m) > 0.0001m)
            price = (int)MathF.Round(price * Convert.ToSingle(inherited));
        return Math.Max(0, price);
    }

    /// <summary>
    /// The factor the tags put on a price: the inherited multiplier when the item has one, else
    /// the product of the current tags' multipliers.
    /// </summary>
    public decimal GetCombinedValueTagPriceMultiplier(IEnumerable<string> valueTagIds, IReadOnlyDictionary<string, string> valueTagData)
    {
        var data = valueTagData ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var tags = this.GetCurrentValueTagIds(valueTagIds, data);
        if (TryReadInheritedValueTagMultiplier(tags, data, out var inherited))
            return inherited;
        var combined = 1m;
        foreach (var tagId in tags)
        {
            if (this.services.Data.ValueTags.TryGetValue(tagId, out var tag) && tag.UnitPriceMultiplier > 0)
                combined *= (decimal)tag.UnitPriceMultiplier;
        }

        return combined;
    }

    private decimal GetItemValueTagMultiplier(Item item)
    {
        return this.GetCombinedValueTagPriceMultiplier(this.GetItemValueTagIds(item), ReadValueTagDataFromItem(item));
    }

    /// <summary>Records an inherited multiplier unless it is neutral; it replaces an older one.</summary>
    private void ApplyInheritedValueTagMultiplier(Item item, decimal multiplier)
    {
        if (item is null || Math.Abs(multiplier - 1m) <= 0.0001m)
            return;
        var data = ReadValueTagDataFromItem(item);
        data[InheritedMultiplierValueTagId] = Math.Max(0.01m, multiplier).ToString("0.####", CultureInfo.InvariantCulture);
        var tags = ReadStoredValueTagsFromItem(item);
        if (!tags.Contains(InheritedMultiplierValueTagId, StringComparer.OrdinalIgnoreCase))
            tags.Add(InheritedMultiplierValueTagId);
        this.ApplyValueTagsModData(item, tags, data);
        this.ApplyValueTagDataModData(item, data);
    }

    private static bool TryReadInheritedValueTagMultiplier(IEnumerable<string> valueTagIds, IReadOnlyDictionary<string, string> valueTagData, out decimal multiplier)
    {
        multiplier = 1m;
        return valueTagIds.Contains(InheritedMultiplierValueTagId, StringComparer.OrdinalIgnoreCase)
            && valueTagData.TryGetValue(InheritedMultiplierValueTagId, out var raw)
            && decimal.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out multiplier)
            && multiplier > 0m;
    }

    // ------------------------------------------------------------------------------------------
    // Tag texts for menus
    // ------------------------------------------------------------------------------------------

    public string GetValueTagDisplayName(string tagId)
    {
        return this.services.Data.ValueTags.TryGetValue(tagId ?? "", out var tag)
            ? I18n.Get(tag.DisplayNameKey)
            : I18n.Get("cos_tooltip.unknown_value_tag");
    }

    public string GetValueTagDescription(string tagId)
    {
        return this.services.Data.ValueTags.TryGetValue(tagId ?? "", out var tag) ? I18n.Get(tag.DescriptionKey) : "";
    }

    public CosItemCategory GetValueTagPrimaryCategory(string tagId, CosItemCategory fallback = CosItemCategory.General)
    {
        return this.services.Data.ValueTags.TryGetValue(tagId ?? "", out var tag) && tag.Categories.Length > 0
            ? tag.Categories[0]
            : fallback;
    }

    /// <summary>The tag's price effect in figures: "+N" for an added price, "xM" for a multiplier.</summary>
    public string GetValueTagEffectText(ValueTagDef tag)
    {
        if (tag is null)
            return "";
        var parts = new List<string>();
        if (tag.AddUnitPrice != 0)
            parts.Add(tag.AddUnitPrice.ToString("+0;-0", CultureInfo.CurrentCulture) + "g");
        if (tag.UnitPriceMultiplier > 0 && Math.Abs(tag.UnitPriceMultiplier - 1f) > 0.001f)
            parts.Add("x" + tag.UnitPriceMultiplier.ToString("0.##", CultureInfo.CurrentCulture));
        return string.Join(I18n.Get("ui.list_separator"), parts);
    }

    /// <summary>The value a dynamic tag takes from the item's data ("+N"); empty when it has none.</summary>
    public string GetValueTagTooltipValueText(string tagId, IReadOnlyDictionary<string, string> valueTagData)
    {
        return this.services.Data.ValueTags.TryGetValue(tagId ?? "", out var tag)
            && this.TryGetDynamicValueTagAddPrice(tag, valueTagData, out var value)
            ? value.ToString("+0;-0", CultureInfo.CurrentCulture) + "g"
            : "";
    }

    /// <summary>
    /// How a tag is earned: the sources of the raw tags its recipes need, the marketing course
    /// when the course teaches it, and the licenses that grant it.
    /// </summary>
    public string GetValueTagAcquisitionText(string tagId)
    {
        if (!this.services.Data.ValueTags.TryGetValue(tagId ?? "", out var tag))
            return "";
        var separator = I18n.Get("ui.list_separator");
        var parts = new List<string>();
        foreach (var recipe in this.services.Data.ValueTagRecipes.Values.Where(recipe => recipe.OutputValueTagId.Equals(tag.Id, StringComparison.OrdinalIgnoreCase)))
        {
            var needs = recipe.RequiredAllRawTagIds.Select(this.GetRawTagSummary)
                .Concat(recipe.RequiredAnyRawTagIds.Where(group => group.Length > 0)
                    .Select(group => string.Join(" / ", group.Select(this.GetRawTagSummary))))
                .Where(text => !string.IsNullOrWhiteSpace(text));
            var text = string.Join(" ", needs);
            if (text.Length > 0 && !parts.Contains(text))
                parts.Add(text);
        }

        if (IsMarketingCourseValueTag(tag))
            parts.Add(I18n.Get("value_tag.pack.title"));
        foreach (var license in this.services.Data.BusinessLicenses.Values.Where(license => this.IsLicenseGrantedValueTag(tag, license)))
            parts.Add(I18n.Get(license.DisplayNameKey));
        return string.Join(separator, parts);
    }

    private string GetRawTagSummary(string rawTagId)
    {
        return this.services.Data.RawTags.TryGetValue(rawTagId ?? "", out var rawTag)
            ? (string.IsNullOrWhiteSpace(rawTag.SourceSummary) ? rawTag.DisplayName : rawTag.SourceSummary)
            : "";
    }

    // ------------------------------------------------------------------------------------------
    // Progression: course packs, license grants, daily counters, expiry
    // ------------------------------------------------------------------------------------------

    /// <summary>The tags a marketing course can still teach this progression.</summary>
    private HashSet<string> GetMarketingCoursePoolValueTagIds(ProgressionState progression)
    {
        return this.services.Data.ValueTags.Values
            .Where(IsMarketingCourseValueTag)
            .Where(tag => progression is null || !progression.UnlockedValueTagIds.Contains(tag.Id, StringComparer.OrdinalIgnoreCase))
            .Select(tag => tag.Id)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    private static bool IsMarketingCourseValueTag(ValueTagDef tag)
    {
        return tag.AllowSupplierGrant && !tag.IsSpecial && tag.AlwaysActiveProductForms.Length == 0;
    }

    /// <summary>
    /// Uses one marketing course pack from the player's inventory to learn the chosen tag, which
    /// must be one the course can still teach. The tag is switched on with the mechanic.
    /// </summary>
    public bool TryChooseMarketingCoursePackValueTag(Farmer who, string tagId)
    {
        if (who is null || string.IsNullOrWhiteSpace(tagId) || !this.services.Data.ValueTags.TryGetValue(tagId.Trim(), out var tag))
            return false;
        var progression = this.services.ProgressScopes.GetForPlayer(who);
        if (!this.GetMarketingCoursePoolValueTagIds(progression).Contains(tag.Id))
            return false;
        var packIndex = IsMarketingCoursePackItem(who.CurrentItem)
            ? who.CurrentToolIndex
            : who.Items.ToList().FindIndex(IsMarketingCoursePackItem);
        if (packIndex < 0 || packIndex >= who.Items.Count || who.Items[packIndex] is not { } pack)
            return false;
        if (pack.ConsumeStack(1) is null)
            who.Items[packIndex] = null!;

        AddDistinct(progression.EnabledMechanicIds, ValueTagsMechanicId);
        AddDistinct(progression.UnlockedValueTagIds, tag.Id);
        AddDistinct(progression.EnabledValueTagIds, tag.Id);
        if (tag.AllowSupplierGrant)
            AddDistinct(progression.UnlockedSupplierValueTagIds, tag.Id);
        this.services.Posters.InvalidateEffectStateCache();
        this.ShowMarketingCourseUnlockHud(new[] { tag.Id });
        this.services.Save.Save();
        return true;
    }

    private bool IsLicenseGrantedValueTag(ValueTagDef tag, BusinessLicenseDef license)
    {
        return !tag.AllowSupplierGrant
            && tag.AlwaysActiveProductForms.Length == 0
            && tag.Categories.Any(category => license.Categories.Contains(category.ToString(), StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Each unlocked license grants the tags of its categories that neither the course nor a
    /// supplier gives. A newly granted tag is also switched on; a granted tag the player switched
    /// off stays off. True when something changed.
    /// </summary>
    public bool EnsureLicenseGrantedValueTags()
    {
        var progression = this.services.ProgressScopes.GetForViewer();
        var changed = false;
        foreach (var license in this.services.Data.BusinessLicenses.Values.Where(license => IsBusinessLicenseUnlocked(license.Id)))
        {
            foreach (var tag in this.services.Data.ValueTags.Values.Where(tag => this.IsLicenseGrantedValueTag(tag, license)))
            {
                if (progression.UnlockedValueTagIds.Contains(tag.Id, StringComparer.OrdinalIgnoreCase))
                    continue;
                progression.UnlockedValueTagIds.Add(tag.Id);
                AddDistinct(progression.EnabledValueTagIds, tag.Id);
                changed = true;
            }
        }

        if (changed)
            this.services.Posters.InvalidateEffectStateCache();
        return changed;
    }

    /// <summary>Starts a new day's starfruit count in every progression whose count is from another day.</summary>
    public void ResetDailyValueTagCounters()
    {
        var today = Game1.Date.TotalDays;
        var save = this.services.Save.Current;
        foreach (var progression in new[] { save.SharedProgression }.Concat(save.PlayerProgressions.Select(entry => entry.Progression)))
        {
            if (progression is null || progression.StarfruitHarvestDay == today)
                continue;
            progression.StarfruitHarvestCount = 0;
        }
    }

    /// <summary>Removes the tags whose lifetime ended from every shelf batch and the player's inventory.</summary>
    public void CleanupExpiredValueTagsForNewDay()
    {
        var today = Game1.Date.TotalDays;
        foreach (var shelf in this.services.Save.Current.Shelves)
        {
            var changed = false;
            foreach (var batch in shelf.Slots.SelectMany(slot => slot.Batches))
            {
                var expired = batch.ValueTagIds.Where(tagId => this.IsValueTagExpired(tagId, batch.ValueTagData, today)).ToList();
                if (expired.Count == 0)
                    continue;
                batch.ValueTagIds.RemoveAll(tagId => expired.Contains(tagId, StringComparer.OrdinalIgnoreCase));
                foreach (var tagId in expired)
                    batch.ValueTagData.Remove(tagId + ValueTagAppliedDaySuffix);
                if (batch.ItemSnapshot?.ModData is { } modData)
                {
                    SetOrRemove(modData, ValueTagsModDataKey, string.Join(",", batch.ValueTagIds));
                    SetOrRemove(modData, ValueTagDataModDataKey, FormatValueTagDataText(batch.ValueTagData));
                }
                changed = true;
            }

            if (changed)
                PersistShelfState(shelf);
        }

        if (Game1.player is not null)
        {
            foreach (var item in Game1.player.Items.Where(item => item is not null))
                this.RemoveExpiredValueTagMetadata(item);
        }
    }

    /// <summary>Takes the item's expired tags and their dates off it. True when something was removed.</summary>
    public bool RemoveExpiredValueTagMetadata(Item? item)
    {
        if (item is null || !item.modData.ContainsKey(ValueTagsModDataKey))
            return false;
        var today = Game1.Date.TotalDays;
        var data = ReadValueTagDataFromItem(item);
        var tags = ReadStoredValueTagsFromItem(item);
        var expired = tags.Where(tagId => this.IsValueTagExpired(tagId, data, today)).ToList();
        if (expired.Count == 0)
            return false;
        foreach (var tagId in expired)
            data.Remove(tagId + ValueTagAppliedDaySuffix);
        this.ApplyValueTagsModData(item, tags.Except(expired, StringComparer.OrdinalIgnoreCase), data);
        this.ApplyValueTagDataModData(item, data);
        return true;
    }

    /// <summary>A tag with a lifetime expires that many days after the day it was applied.</summary>
    private bool IsValueTagExpired(string tagId, IReadOnlyDictionary<string, string>? valueTagData, int today)
    {
        return valueTagData is not null
            && this.services.Data.ValueTags.TryGetValue(tagId ?? "", out var tag)
            && tag.LifetimeDays > 0
            && valueTagData.TryGetValue(tag.Id + ValueTagAppliedDaySuffix, out var raw)
            && int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var appliedDay)
            && today - appliedDay >= tag.LifetimeDays;
    }

    // ------------------------------------------------------------------------------------------
    // Cooked items
    // ------------------------------------------------------------------------------------------

    public bool IsCookedItem(Item? item)
    {
        return item is not null
            && item.modData.TryGetValue(CookedModDataKey, out var raw)
            && raw.Equals("true", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>A dish made from a cooking recipe (the game's cooking category), not a cooked ingredient.</summary>
    public bool IsRecipeDish(Item? item)
    {
        return item is SObject obj && !this.IsCookedItem(obj) && obj.Category == SObject.CookingCategory;
    }

    /// <summary>
    /// Cooks one edible ingredient on its own. The cooked item is the ingredient (its tags and
    /// origin kept) marked cooked: edibility doubled, price up by half, rounded up, and the
    /// original kept so it can be drawn and described. Refrigerated ingredients are cooked from
    /// their original.
    /// </summary>
    public bool TryCreateCookedItem(Item? ingredient, out SObject? cookedItem)
    {
        cookedItem = null;
        if (ingredient is not SObject source || source.bigCraftable.Value || source is Chest or Furniture
            || this.IsCookedItem(source) || this.IsRecipeDish(source))
        {
            return false;
        }

        if (this.IsRefrigeratedItem(source) && this.TryGetRefrigeratedOriginalObject(source, out var preserved) && preserved is not null)
            source = preserved;
        if (source.Edibility <= 0)
            return false;

        var original = (SObject)source.getOne();
        var cooked = (SObject)source.getOne();
        cooked.Stack = 1;
        var cookedPrice = (int)Math.Min(int.MaxValue, Math.Ceiling(Math.Max(0, source.Price) * 1.5d));
        var cookedEdibility = (int)Math.Min(int.MaxValue, source.Edibility * 2L);
        cooked.Price = cookedPrice;
        cooked.Edibility = cookedEdibility;
        cooked.modData[CookedModDataKey] = "true";
        cooked.modData[CookedOriginalItemIdModDataKey] = source.QualifiedItemId;
        cooked.modData[CookedOriginalNameModDataKey] = source.Name;
        cooked.modData[CookedOriginalSnapshotModDataKey] = JsonSerializer.Serialize(this.CaptureExactItemSnapshot(original));
        cooked.modData[CookedOriginalPriceModDataKey] = source.Price.ToString(CultureInfo.InvariantCulture);
        cooked.modData[CookedOriginalEdibilityModDataKey] = source.Edibility.ToString(CultureInfo.InvariantCulture);
        cooked.modData[CookedPriceModDataKey] = cookedPrice.ToString(CultureInfo.InvariantCulture);
        cooked.modData[CookedEdibilityModDataKey] = cookedEdibility.ToString(CultureInfo.InvariantCulture);
        cooked.modData[CookedMadeDayModDataKey] = Game1.Date.TotalDays.ToString(CultureInfo.InvariantCulture);
        cookedItem = cooked;
        return true;
    }

    public bool TryGetCookedOriginalItemId(Item? item, out string originalItemId)
    {
        originalItemId = "";
        if (!this.IsCookedItem(item) || !item!.modData.TryGetValue(CookedOriginalItemIdModDataKey, out var raw) || string.IsNullOrWhiteSpace(raw))
            return false;
        originalItemId = raw.Trim();
        return true;
    }

    /// <summary>A new copy of the item the dish was cooked from, one of it.</summary>
    public bool TryGetCookedOriginalObject(SObject? item, out SObject? original)
    {
        original = null;
        if (!this.TryGetCookedOriginalItemId(item, out var originalItemId))
            return false;
        original = this.RestoreOriginalObject(item!, CookedOriginalSnapshotModDataKey, originalItemId);
        return original is not null;
    }

    public bool TryGetCookedDisplayName(Item? item, out string displayName)
    {
        displayName = "";
        if (item is not SObject obj || !this.TryGetCookedOriginalObject(obj, out var original) || original is null)
            return false;
        displayName = I18n.Get("temperature.cooked") + " " + original.DisplayName;
        return true;
    }

    public bool TryGetCookedDescription(SObject? item, out string text)
    {
        text = "";
        if (!this.TryGetCookedOriginalObject(item, out var original) || original is null)
            return false;
        text = original.getDescription();
        return !string.IsNullOrWhiteSpace(text);
    }

    public bool TryGetCookedCategoryLabel(SObject? item, out string text, out Color color)
    {
        text = "";
        color = Color.Transparent;
        if (!this.IsCookedItem(item))
            return false;
        text = I18n.Get("temperature.cooked");
        color = new Color(184, 92, 38);
        return true;
    }

    /// <summary>Two cooked items stack when cooked from the same item and carrying the same tags and quality.</summary>
    public bool CanCookedVariantsStack(Item first, ISalable second)
    {
        if (second is not Item other)
            return false;
        if (this.IsCookedItem(first) != this.IsCookedItem(other))
            return false;
        if (!this.TryGetCookedOriginalItemId(first, out var firstOriginal) || !this.TryGetCookedOriginalItemId(other, out var otherOriginal))
            return !this.IsCookedItem(first);
        return firstOriginal.Equals(otherOriginal, StringComparison.OrdinalIgnoreCase)
            && first.Quality == other.Quality
            && HaveSameValueTags(this.GetItemValueTagIds(first).ToList(), this.GetItemValueTagIds(other).ToList());
    }

    // ------------------------------------------------------------------------------------------
    // Refrigerated items
    // ------------------------------------------------------------------------------------------

    public bool IsRefrigeratedItem(Item? item)
    {
        return item is not null
            && item.modData.TryGetValue(RefrigeratedModDataKey, out var raw)
            && raw.Equals("true", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Chills a stack of goods whose category keeps a storage temperature: the same item, its tags
    /// and origin kept, marked refrigerated and stored chilled (frozen when the goods want
    /// freezing), with the original kept. Already chilled stacks are left as they are.
    /// </summary>
    public bool TryCreateRefrigeratedItem(Item? item, out Item? refrigerated)
    {
        refrigerated = null;
        if (item is not SObject source || source.bigCraftable.Value || source is Chest or Furniture || this.IsRefrigeratedItem(source)
            || !TryGetItemDefFromItem(source, out CosItemDef? itemDef) || itemDef is null
            || !(itemDef.UsesStorageTemperature ?? CategoryUsesStorageTemperatureMechanic(itemDef.Category)))
        {
            return false;
        }

        var kind = itemDef.RecommendedTemperature.Equals("Frozen", StringComparison.OrdinalIgnoreCase) ? "Frozen" : "Chilled";
        var chilled = (SObject)source.getOne();
        chilled.Stack = source.Stack;
        chilled.modData[RefrigeratedModDataKey] = "true";
        chilled.modData[RefrigeratedKindModDataKey] = kind;
        chilled.modData[RefrigeratedOriginalItemIdModDataKey] = source.QualifiedItemId;
        chilled.modData[RefrigeratedOriginalNameModDataKey] = source.Name;
        chilled.modData[RefrigeratedOriginalSnapshotModDataKey] = JsonSerializer.Serialize(this.CaptureExactItemSnapshot(source.getOne()));
        chilled.modData[StoredTemperatureModDataKey] = kind;
        refrigerated = chilled;
        return true;
    }

    /// <summary>The item as it was before it was chilled, with the same stack.</summary>
    public bool TryGetRefrigeratedOriginalObject(SObject? item, out SObject? original)
    {
        original = null;
        if (!this.IsRefrigeratedItem(item))
            return false;
        var originalItemId = item!.modData.TryGetValue(RefrigeratedOriginalItemIdModDataKey, out var raw) && !string.IsNullOrWhiteSpace(raw)
            ? raw.Trim()
            : item.QualifiedItemId;
        original = this.RestoreOriginalObject(item, RefrigeratedOriginalSnapshotModDataKey, originalItemId);
        if (original is null)
            return false;
        original.Stack = Math.Max(1, item.Stack);
        return true;
    }

    public Item? PrepareItemForRefrigeratedAutomaticStorage(Item? item)
    {
        return this.TryCreateRefrigeratedItem(item, out var refrigerated) && refrigerated is not null ? refrigerated : item;
    }

    /// <summary>Chills the held stack (debug command). The stock item id names what was chilled.</summary>
    public bool TryApplyRefrigeratedHeldStack(Farmer who, out string stockItemId)
    {
        stockItemId = "";
        if (who is null || who.CurrentItem is not { } held || !this.TryCreateRefrigeratedItem(held, out var refrigerated) || refrigerated is null)
            return false;
        who.Items[who.CurrentToolIndex] = refrigerated;
        stockItemId = TryGetItemDefFromItem(refrigerated, out CosItemDef? itemDef) && itemDef is not null ? itemDef.Id : refrigerated.QualifiedItemId;
        return true;
    }

    /// <summary>Puts the held chilled stack back to its original (debug command). The slot is the toolbar index.</summary>
    public bool ClearRefrigeratedHeldStack(Farmer who, out int slot)
    {
        slot = -1;
        if (who?.CurrentItem is not SObject held || !this.TryGetRefrigeratedOriginalObject(held, out var original) || original is null)
            return false;
        slot = who.CurrentToolIndex;
        who.Items[slot] = original;
        return true;
    }

    /// <summary>
    /// Chilled items saved before the original was kept get it now (in the player's inventory and
    /// every fridge). Returns how many stacks were completed.
    /// </summary>
    public int MigrateLegacyRefrigeratedState()
    {
        var count = 0;
        var stacks = new List<IList<Item>>();
        if (Game1.player is not null)
            stacks.Add(Game1.player.Items);
        foreach (var location in Game1.locations)
            stacks.AddRange(location.objects.Values.OfType<Chest>().Where(chest => chest.fridge.Value).Select(chest => (IList<Item>)chest.Items));
        foreach (var item in stacks.SelectMany(list => list).Where(item => item is not null))
        {
            if (!this.IsRefrigeratedItem(item) || item.modData.ContainsKey(RefrigeratedOriginalSnapshotModDataKey))
                continue;
            var original = item.getOne();
            foreach (var key in new[] { RefrigeratedModDataKey, RefrigeratedKindModDataKey, RefrigeratedOriginalItemIdModDataKey, RefrigeratedOriginalNameModDataKey, StoredTemperatureModDataKey })
                original.modData.Remove(key);
            if (!item.modData.ContainsKey(RefrigeratedKindModDataKey))
                item.modData[RefrigeratedKindModDataKey] = "Chilled";
            if (!item.modData.ContainsKey(RefrigeratedOriginalItemIdModDataKey))
                item.modData[RefrigeratedOriginalItemIdModDataKey] = item.QualifiedItemId;
            if (!item.modData.ContainsKey(RefrigeratedOriginalNameModDataKey))
                item.modData[RefrigeratedOriginalNameModDataKey] = item.Name;
            if (!item.modData.ContainsKey(StoredTemperatureModDataKey))
                item.modData[StoredTemperatureModDataKey] = item.modData[RefrigeratedKindModDataKey];
            item.modData[RefrigeratedOriginalSnapshotModDataKey] = JsonSerializer.Serialize(this.CaptureExactItemSnapshot(original));
            count++;
        }

        return count;
    }

    /// <summary>The chilled bucket is watered the way every waterable shelf is.</summary>
    public bool IsChilledBucketWatered(ShelfState shelf)
    {
        return shelf is not null && IsShelfWatered(shelf);
    }

    private SObject? RestoreOriginalObject(Item item, string snapshotKey, string originalItemId)
    {
        if (item.modData.TryGetValue(snapshotKey, out var json) && !string.IsNullOrWhiteSpace(json))
        {
            try
            {
                if (JsonSerializer.Deserialize<StorageBagVariantSnapshot>(json) is { } snapshot
                    && this.CreateExactItemSnapshotItem(snapshot) is SObject restored)
                {
                    restored.Stack = 1;
                    return restored;
                }
            }
            catch (JsonException)
            {
                // A damaged snapshot falls back to a plain item of the original id.
            }
        }

        return ItemRegistry.Create(originalItemId, 1, item.Quality, allowNull: true) as SObject;
    }

    // ------------------------------------------------------------------------------------------
    // Antique ages and shelf life
    // ------------------------------------------------------------------------------------------

    /// <summary>
    /// An artifact gets its age once, on first sight; anything else that carries an age has it
    /// removed. True when the item changed.
    /// </summary>
    public bool EnsureAntiqueAge(Item? item)
    {
        if (item is null || !TryGetItemDefFromItem(item, out CosItemDef? itemDef) || itemDef is null)
            return false;
        var data = ReadValueTagDataFromItem(item);
        if (!this.EnsureAntiqueAgeData(itemDef, data))
            return false;
        this.ApplyValueTagDataModData(item, data);
        return true;
    }

    public bool EnsureAntiqueAgesForInventory(Farmer who)
    {
        var changed = false;
        if (who is null)
            return false;
        foreach (var item in who.Items.Where(item => item is not null))
            changed |= this.EnsureAntiqueAge(item);
        return changed;
    }

    public bool EnsureAntiqueAgesForShelves()
    {
        var changed = false;
        foreach (var shelf in this.services.Save.Current.Shelves)
        {
            var shelfChanged = false;
            foreach (var batch in shelf.Slots.SelectMany(slot => slot.Batches))
            {
                if (!TryResolveStockItemDef(batch.ItemId, out var itemDef) || itemDef is null || !this.EnsureAntiqueAgeData(itemDef, batch.ValueTagData))
                    continue;
                if (batch.ItemSnapshot?.ModData is { } modData)
                    SetOrRemove(modData, ValueTagDataModDataKey, FormatValueTagDataText(batch.ValueTagData));
                shelfChanged = true;
            }

            if (shelfChanged)
                PersistShelfState(shelf);
            changed |= shelfChanged;
        }

        return changed;
    }

    private bool EnsureAntiqueAgeData(CosItemDef itemDef, IDictionary<string, string> data)
    {
        var hasAge = data.TryGetValue(ItemAgeYearsValueTagDataKey, out var raw)
            && int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var years)
            && years >= AntiqueAgeAlgorithms.MinimumYears;
        if (itemDef.Category != CosItemCategory.Artifact)
            return data.Remove(ItemAgeYearsValueTagDataKey);
        if (hasAge)
            return false;
        data[ItemAgeYearsValueTagDataKey] = AntiqueAgeAlgorithms.RollAgeYears(Game1.random).ToString(CultureInfo.InvariantCulture);
        return true;
    }

    /// <summary>An artifact's recorded age; produce ages a year for each full year it has been expired.</summary>
    public int GetAgeYears(ShelfStockBatchState batch, CosItemDef item)
    {
        if (batch is null || item is null)
            return 0;
        if (batch.ValueTagData.TryGetValue(ItemAgeYearsValueTagDataKey, out var raw)
            && int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var years)
            && years > 0)
        {
            return years;
        }

        return IsProduceCategory(item.Category)
            ? AntiqueAgeAlgorithms.GetYearsFromExpiredDays(this.GetBatchExpiredShelfLifeDays(batch, item))
            : 0;
    }

    /// <summary>Artifacts know their age once it is recorded; produce once it has been expired a week.</summary>
    public bool HasAgeInformation(ShelfStockBatchState batch, CosItemDef item)
    {
        if (batch is null || item is null)
            return false;
        if (item.Category == CosItemCategory.Artifact)
            return this.GetAgeYears(batch, item) > 0;
        return IsProduceCategory(item.Category)
            && AntiqueAgeAlgorithms.HasProduceAgeInformation(this.GetBatchExpiredShelfLifeDays(batch, item));
    }

    /// <summary>
    /// Days an item taken off a shelf has been past its shelf life; the first day past it counts
    /// as one. False while it is still good or carries no shelf life.
    /// </summary>
    public bool TryGetExpiredShelfLifeDays(SObject? item, out int expiredDays)
    {
        expiredDays = 0;
        if (!TryReadModDataInt(item, StockedDayModDataKey, out var stockedDay) || stockedDay < 0
            || !TryReadPositiveModDataInt(item, ShelfLifeDaysModDataKey, out var shelfLifeDays))
        {
            return false;
        }

        expiredDays = GetExpiredDays(ShelfLifeAlgorithms.CalculateAge(Game1.Date.TotalDays, stockedDay, shelfLifeDays), shelfLifeDays);
        return expiredDays > 0;
    }

    /// <summary>Chilled goods lose value half as fast once expired.</summary>
    public float GetExpiredShelfLifeValueLossMultiplier(SObject? item)
    {
        return this.IsRefrigeratedItem(item) ? 0.5f : 1f;
    }

    /// <summary>
    /// Before an item enters the backpack, it and the backpack's items lose the tags whose
    /// lifetime ended, so stacks that only differ by stale tags merge.
    /// </summary>
    public void NormalizeExpiredInventoryItems(Farmer who, ref Item? item)
    {
        this.NormalizeExpiredInventoryItems(who?.Items, ref item);
    }

    public void NormalizeExpiredInventoryItems(IList<Item>? items, ref Item? item)
    {
        this.RemoveExpiredValueTagMetadata(item);
        if (items is null)
            return;
        foreach (var existing in items)
        {
            if (existing is not null)
                this.RemoveExpiredValueTagMetadata(existing);
        }
    }

    private int GetBatchExpiredShelfLifeDays(ShelfStockBatchState batch, CosItemDef item)
    {
        if (batch.ShelfLifeDays <= 0 || batch.StockedDay < 0 || !this.ItemUsesShelfLifeMechanic(item))
            return 0;
        return GetExpiredDays(ShelfLifeAlgorithms.CalculateAge(Game1.Date.TotalDays, batch.StockedDay, batch.ShelfLifeDays), batch.ShelfLifeDays);
    }

    private static int GetExpiredDays(ShelfLifeAge age, int shelfLifeDays)
    {
        return age.IsExpired ? Math.Max(1, age.AgeDays - Math.Max(0, shelfLifeDays) + 1) : 0;
    }

    private static bool IsProduceCategory(CosItemCategory category)
    {
        return category is CosItemCategory.Vegetable or CosItemCategory.Fruit;
    }

    // ------------------------------------------------------------------------------------------
    // Text helpers
    // ------------------------------------------------------------------------------------------

    private static IEnumerable<string> SplitTagList(string? raw)
    {
        return (raw ?? "").Split(new[] { ',', '|' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    /// <summary>Trimmed, blank and duplicate ids dropped; ids unknown to the data are kept.</summary>
    private static List<string> NormalizeItemValueTagIds(IEnumerable<string>? valueTagIds)
    {
        var result = new List<string>();
        foreach (var raw in valueTagIds ?? Enumerable.Empty<string>())
        {
            if (string.IsNullOrWhiteSpace(raw))
                continue;
            var id = raw.Trim();
            if (!result.Contains(id, StringComparer.OrdinalIgnoreCase))
                result.Add(id);
        }

        return result;
    }

    private static Dictionary<string, string> ParseValueTagDataText(string? raw)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var part in (raw ?? "").Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var separator = part.IndexOf('=');
            if (separator <= 0)
                continue;
            var key = part[..separator].Trim();
            if (key.Length > 0)
                result[key] = part[(separator + 1)..].Trim();
        }

        return result;
    }

    private static string FormatValueTagDataText(IEnumerable<KeyValuePair<string, string>>? data)
    {
        return string.Join("|", (data ?? Enumerable.Empty<KeyValuePair<string, string>>())
            .Where(pair => !string.IsNullOrWhiteSpace(pair.Key) && !string.IsNullOrWhiteSpace(pair.Value))
            .OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)
            .Select(pair => pair.Key.Trim() + "=" + pair.Value.Trim()));
    }

    private static List<string> ReadRawTagsFromItem(Item item)
    {
        return item.modData.TryGetValue(RawTagsModDataKey, out var raw) ? NormalizeItemValueTagIds(SplitTagList(raw)) : new List<string>();
    }

    private static void WriteRawTags(Item item, IEnumerable<string> rawTags)
    {
        var tags = NormalizeItemValueTagIds(rawTags);
        if (tags.Count == 0)
            item.modData.Remove(RawTagsModDataKey);
        else
            item.modData[RawTagsModDataKey] = string.Join(",", tags);
    }

    private static void SetOrRemove(IDictionary<string, string> modData, string key, string value)
    {
        if (string.IsNullOrEmpty(value))
            modData.Remove(key);
        else
            modData[key] = value;
    }

    private static void WritePositiveModDataInt(Item item, string key, int value)
    {
        if (value > 0)
            item.modData[key] = value.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>"thunder_salmonberry" gives "ThunderSalmonberry".</summary>
    private static string ToPascalCase(string value)
    {
        return string.Concat(value.Split('_', StringSplitOptions.RemoveEmptyEntries)
            .Select(part => char.ToUpperInvariant(part[0]) + part[1..]));
    }

    /// <summary>"ThunderSalmonberry" gives "thunder_salmonberry".</summary>
    private static string ToSnakeCase(string value)
    {
        var builder = new System.Text.StringBuilder(value.Length + 8);
        for (var index = 0; index < value.Length; index++)
        {
            var character = value[index];
            if (char.IsUpper(character) && index > 0 && value[index - 1] != '_')
                builder.Append('_');
            builder.Append(char.ToLowerInvariant(character));
        }

        return builder.ToString();
    }
}
