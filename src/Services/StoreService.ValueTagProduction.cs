/*
 * Tracks nested production scopes on a stack so that items a game action produces get value-tag
 * metadata and, when they qualify, bonus items. A scope is pushed and starts watching its
 * location's debris. Items bound for inventory are prepared and then completed according to how
 * much of the stack was accepted, while directly created items are tagged at once.
 * EndValueTagProduction removes a scope by event id, restores crop progression if a prepared item
 * was never accepted and no debris appeared, tags recorded debris, and defers debris that has no
 * item yet until pickup through pendingValueTagDebris. Rare source conditions come from rolls
 * seeded by the game id, event id and rule id.
 */
using System.Text.Json;
using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewModdingAPI.Events;
using StardewValley;
using StardewValley.Extensions;
using CommercializationOfStardewValley.Models;
using Object = StardewValley.Object;

namespace CommercializationOfStardewValley.Services;

public sealed partial class StoreService
{
    /// <summary>
    /// Describes where a production event's items come from: the source tag, the item id that items
    /// must match, the raw tag ids and extra value tag data to write, and flags for bonus awards
    /// and chance rolls. AwardsPearl alone has a setter because ResolveDeterministicSourceRolls
    /// turns it on after a successful pearl clam roll.
    /// </summary>
    private sealed class SourceActionContext
    {
        public string SourceTag { get; init; } = "";
        public string SourceItemId { get; init; } = "";
        /// <summary>
        /// Mutable on purpose: ResolveDeterministicSourceRolls appends condition ids to this list.
        /// </summary>
        public List<string> RawTagIds { get; init; } = new();
        /// <summary>
        /// Case-insensitive; AttachProductionFacts copies it as the base dictionary before adding
        /// the event keys.
        /// </summary>
        public Dictionary<string, string> ValueTagData { get; init; } = new(StringComparer.OrdinalIgnoreCase);
        public bool AwardsPearl { get; set; }
        public bool AwardsBrewExtra { get; init; }
        public bool RollThunderSalmonberry { get; init; }
        public bool RollThunderBlackberry { get; init; }
        public bool RollPearlClam { get; init; }
    }

    /// <summary>
    /// The scope is pushed before subscribing. The handler registers debris only while this scope
    /// is on top, so debris added during a nested scope goes to the inner one. The delegate is
    /// stored so StopObservingValueTagProductionDebris can remove exactly this handler.
    /// </summary>
    private void PushValueTagProductionScope(ValueTagProductionScopeState scope)
    {
        this.valueTagProductionScopes.Push(scope);
        if (scope.Location is null)
            return;

        try
        {
            scope.DebrisAddedHandler = debris =>
            {
                if (this.valueTagProductionScopes.Count > 0 && this.valueTagProductionScopes.Peek() == scope)
                    RegisterValueTagProductionDebris(scope, debris);
            };
            scope.Location.debris.OnValueAdded += scope.DebrisAddedHandler;
        }
        catch
        {
            // If subscribing fails, the push is undone and the exception rethrown, so the stack
            // never keeps a scope that is not observing its location.
            this.valueTagProductionScopes.Pop();
            scope.DebrisAddedHandler = null;
            throw;
        }
    }

    /// <summary>
    /// Item debris the game creates while a production scope is open belongs to the innermost scope.
    /// </summary>
    public void RegisterValueTagProductionDebris(StardewValley.Debris debris)
    {
        // Does nothing when no scope is open; otherwise the debris goes to the innermost scope.
        if (this.valueTagProductionScopes.Count > 0)
            RegisterValueTagProductionDebris(this.valueTagProductionScopes.Peek(), debris);
    }

    private static void RegisterValueTagProductionDebris(ValueTagProductionScopeState scope, StardewValley.Debris debris)
    {
        // Duplicates are skipped, so debris reported by both the location event and the public
        // entry point is recorded once.
        if (!scope.CreatedDebris.Contains(debris))
            scope.CreatedDebris.Add(debris);
    }

    /// <summary>
    /// Clearing the stored handler makes a second call a no-op.
    /// </summary>
    private static void StopObservingValueTagProductionDebris(ValueTagProductionScopeState scope)
    {
        if (scope.Location is not null && scope.DebrisAddedHandler is not null)
        {
            scope.Location.debris.OnValueAdded -= scope.DebrisAddedHandler;
            scope.DebrisAddedHandler = null;
        }
    }

    /// <summary>
    /// Only the local player's items are handled, and only when the top scope allows inventory
    /// attachment. The item is remembered as prepared so that
    /// CompleteValueTagProductionInventoryItem can later judge acceptance.
    /// </summary>
    public void PrepareValueTagProductionInventoryItem(Farmer farmer, Item item)
    {
        if (farmer is null || !farmer.IsLocalPlayer || item is null || this.valueTagProductionScopes.Count == 0)
            return;

        ValueTagProductionScopeState scope = this.valueTagProductionScopes.Peek();
        if (!scope.AttachInventoryItems)
            return;

        // A crop scope needs crop, soil and location together and takes precedence over a source
        // scope.
        if (scope.Crop is not null && scope.Soil is not null && scope.Location is not null)
        {
            scope.InventoryItemPrepared = true;
            scope.PreparedInventoryItem = item;
            this.AttachCropProductionFacts(item, scope);
            return;
        }

        // For source scopes the item id must match, and side effects are held back (false) until
        // completion confirms that some of the stack was accepted.
        if (scope.Source is not null && SourceContextMatches(item, scope.Source.SourceItemId))
        {
            scope.InventoryItemPrepared = true;
            scope.PreparedInventoryItem = item;
            this.AttachProductionFacts(item, scope, false);
        }
    }

    /// <summary>
    /// Unlike the inventory path, this path has no local-player or AttachInventoryItems check. A
    /// crop item counts as accepted at once, and a matching source item receives its side effects
    /// immediately.
    /// </summary>
    public void PrepareValueTagProductionDirectItem(Item item)
    {
        if (item is null || this.valueTagProductionScopes.Count == 0)
            return;

        ValueTagProductionScopeState scope = this.valueTagProductionScopes.Peek();
        if (scope.Crop is not null && scope.Soil is not null && scope.Location is not null)
        {
            scope.InventoryItemAccepted = true;
            this.AttachCropProductionFacts(item, scope);
            return;
        }

        if (scope.Source is not null && SourceContextMatches(item, scope.Source.SourceItemId))
            this.AttachProductionFacts(item, scope, true);
    }

    /// <summary>
    /// Acceptance is whatever part of the stack did not come back. For example, originalStack 5
    /// with a remainder of 2 means 3 were accepted, so side effects are awarded. A null remainder
    /// counts as 0, so everything was accepted. A remainder of 5 means nothing was taken, and a
    /// crop scope then restores its progression.
    /// </summary>
    public void CompleteValueTagProductionInventoryItem(int originalStack, Item? remainder)
    {
        if (this.valueTagProductionScopes.Count == 0)
            return;

        ValueTagProductionScopeState scope = this.valueTagProductionScopes.Peek();
        if (!scope.InventoryItemPrepared)
            return;

        int remainingStack = remainder?.Stack ?? 0;
        if (Math.Max(0, originalStack - remainingStack) > 0)
        {
            scope.InventoryItemAccepted = true;
            if (scope.PreparedInventoryItem is not null)
                this.AwardProductionSideEffects(scope.PreparedInventoryItem, scope);
        }
        else if (scope.Crop is not null)
        {
            this.RollBackCropProgress(scope);
        }
    }

    /// <summary>
    /// Ids of zero or less are ignored.
    /// </summary>
    public void EndValueTagProduction(long eventId)
    {
        if (eventId <= 0 || this.valueTagProductionScopes.Count == 0)
            return;

        ValueTagProductionScopeState? scope = null;
        var inner = new Stack<ValueTagProductionScopeState>();
        // Pops until the scope with this event id is found, holding the scopes above it in a
        // second stack.
        while (this.valueTagProductionScopes.Count > 0)
        {
            ValueTagProductionScopeState candidate = this.valueTagProductionScopes.Pop();
            if (candidate.EventId == eventId)
            {
                scope = candidate;
                break;
            }
            inner.Push(candidate);
        }
        // Restores the inner scopes in their original order, so ending a scope that is not on top
        // leaves the others in place. An unknown id leaves the stack unchanged.
        while (inner.Count > 0)
            this.valueTagProductionScopes.Push(inner.Pop());
        if (scope is null)
            return;

        // Unsubscribe first, so no further debris from the location is added to this scope.
        StopObservingValueTagProductionDebris(scope);
        // Progression is restored only when an inventory item was prepared, never accepted, and no
        // debris was recorded.
        if (scope.Crop is not null && scope.InventoryItemPrepared && !scope.InventoryItemAccepted && scope.CreatedDebris.Count == 0)
            this.RollBackCropProgress(scope);
        foreach (StardewValley.Debris debris in scope.CreatedDebris)
        {
            Item? item = debris.item;
            if (item is null)
            {
                // Object debris that carries only an item id gets a single item of its quality
                // created, tagged and assigned now. The default awardSideEffects of true applies
                // here.
                if (debris.debrisType.Value == Debris.DebrisType.OBJECT && !string.IsNullOrWhiteSpace(debris.itemId.Value))
                {
                    item = ItemRegistry.Create(debris.itemId.Value, 1, debris.itemQuality, allowNull: true);
                    if (item is not null)
                    {
                        if (scope.Crop is not null && scope.Soil is not null && scope.Location is not null)
                            this.AttachCropProductionFacts(item, scope);
                        else if (scope.Source is not null && SourceContextMatches(item, scope.Source.SourceItemId))
                            this.AttachProductionFacts(item, scope);
                        debris.item = item;
                        continue;
                    }
                }
                // Otherwise the debris is kept for pickup. Remove before Add means debris that is
                // already pending is re-mapped to this scope instead of being added twice.
                if (!string.IsNullOrWhiteSpace(debris.itemId.Value))
                {
                    this.pendingValueTagDebris.Remove(debris);
                    this.pendingValueTagDebris.Add(debris, scope);
                }
                continue;
            }
            // Debris that already holds an item is tagged in place.
            if (scope.Crop is not null && scope.Soil is not null && scope.Location is not null)
                this.AttachCropProductionFacts(item, scope);
            else if (scope.Source is not null && SourceContextMatches(item, scope.Source.SourceItemId))
                this.AttachProductionFacts(item, scope);
        }
    }

    /// <summary>
    /// Acts only on pending debris that still has no item. It creates a single item with the debris
    /// quality, tags it with the scope saved at end time, and assigns it to the debris. The pending
    /// entry is not removed here.
    /// </summary>
    public void PrepareValueTagProductionDebrisCollection(Debris debris)
    {
        if (debris is null || debris.item is not null || string.IsNullOrWhiteSpace(debris.itemId.Value)
            || !this.pendingValueTagDebris.TryGetValue(debris, out ValueTagProductionScopeState? scope))
        {
            return;
        }

        var item = ItemRegistry.Create(debris.itemId.Value, 1, debris.itemQuality, allowNull: true);
        if (item is null)
            return;

        if (scope.Crop is not null && scope.Soil is not null && scope.Location is not null)
            this.AttachCropProductionFacts(item, scope);
        else if (scope.Source is not null && SourceContextMatches(item, scope.Source.SourceItemId))
            this.AttachProductionFacts(item, scope);
        debris.item = item;
        // Archaeology debris is switched to the object type once it carries the created item.
        if (debris.debrisType.Value == Debris.DebrisType.ARCHAEOLOGY)
            debris.debrisType.Value = Debris.DebrisType.OBJECT;
    }

    /// <summary>
    /// Only item definitions in the Vegetable, Fruit, Flower or Forage categories are tagged. Raw
    /// tags come from the crop, soil and location, including harvest progress and the scope's
    /// harvest count, plus quality tags. They are written through a temporary scope tagged
    /// crop_harvest with no bonus flags set, so crop items never trigger pearl or brew bonuses.
    /// </summary>
    private void AttachCropProductionFacts(Item item, ValueTagProductionScopeState scope)
    {
        if (scope.Crop is null || scope.Soil is null || scope.Location is null)
            return;
        if (!TryGetItemDefFromItem(item, out CosItemDef? def) || def is null)
            return;
        if (def.Category is not (CosItemCategory.Vegetable or CosItemCategory.Fruit or CosItemCategory.Flower or CosItemCategory.Forage))
            return;
        List<string> rawTags = this.BuildCropRawTags(scope.Crop, scope.Soil, scope.Location, item, includeHarvestProgress: true, scope.HarvestCount);
        this.AddQualityRawTags(item, rawTags);
        this.AttachProductionFacts(item, new ValueTagProductionScopeState
        {
            EventId = scope.EventId,
            EventType = scope.EventType,
            Source = new SourceActionContext
            {
                SourceTag = "crop_harvest",
                SourceItemId = NormalizeObjectItemId(item.ItemId),
                RawTagIds = rawTags
            },
            Location = scope.Location
        });
    }

    /// <summary>
    /// The event id, schema "1" and event type are set after ValueTagData is copied, so they
    /// override any keys of the same name in the source data.
    /// </summary>
    private void AttachProductionFacts(Item item, ValueTagProductionScopeState scope, bool awardSideEffects = true)
    {
        if (scope.Source is null)
            return;
        var modData = new Dictionary<string, string>(scope.Source.ValueTagData, StringComparer.OrdinalIgnoreCase)
        {
            [ProductionEventIdDataKey] = scope.EventId.ToString(),
            [ProductionSchemaDataKey] = "1",
            [ProductionEventTypeDataKey] = scope.EventType
        };
        Dictionary<string, string> existing = ReadValueTagDataFromItem(item);
        // An item that already carries this event id is left alone. This makes repeated calls for
        // the same event, such as prepare and then end-of-scope, write metadata and award bonuses
        // only once.
        if (existing.TryGetValue(ProductionEventIdDataKey, out string? existingEventId)
            && existingEventId.Equals(scope.EventId.ToString(), StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        ApplyRawTagMetadata(item, scope.Source.SourceTag, scope.Source.RawTagIds, modData);
        if (awardSideEffects)
            this.AwardProductionSideEffects(item, scope);
    }

    /// <summary>
    /// Runs only on the main player. Each bonus is given at most once per scope, guarded by the
    /// awarded flags, and only when the item's value tags contain the matching tag.
    /// </summary>
    private void AwardProductionSideEffects(Item item, ValueTagProductionScopeState scope)
    {
        if (!Context.IsMainPlayer || scope.Source is null)
            return;
        if (scope.Source.AwardsPearl && !scope.PearlAwarded
            && ReadValueTagsFromItem(item, null).Contains("pearl_clam", StringComparer.OrdinalIgnoreCase))
        {
            scope.PearlAwarded = true;
            // Adds a fixed object by id "797" as a bonus.
            AddBonusInventoryItem(new Object("797", 1));
        }
        if (scope.Source.AwardsBrewExtra && !scope.BrewExtraAwarded
            && ReadValueTagsFromItem(item, null).Contains("brew_choice", StringComparer.OrdinalIgnoreCase))
        {
            scope.BrewExtraAwarded = true;
            // The bonus copy is a single item with the brew extra key stripped from its tag data
            // and the tags rewritten, then added as a bonus.
            Item copy = item.getOne();
            Dictionary<string, string> copyTagData = ReadValueTagDataFromItem(copy);
            copyTagData.Remove(BrewBonusExtraDataKey);
            ApplyValueTagsModData(copy, ReadValueTagsFromItem(copy, null), copyTagData);
            ApplyValueTagDataModData(copy, copyTagData);
            AddBonusInventoryItem(copy);
        }
    }

    /// <summary>
    /// Packs three fields that do not overlap: sequence in bits 0–19, ticks in 20–42, and day in
    /// 43–63. For example, day 10, ticks 5 and sequence 3 give (10&lt;&lt;43)|(5&lt;&lt;20)|3 =
    /// 87960935464963. The sequence wraps after 1,048,576 ids, and negative day or tick values are
    /// clamped to 0.
    /// </summary>
    private long NextValueTagProductionEventId()
    {
        long sequence = this.nextValueTagProductionSequence++ & 0xfffff;
        long day = Math.Max(0, Game1.Date.TotalDays) & 0x1fffff;
        long ticks = Math.Max(0, Game1.ticks) & 0x7fffff;
        return (day << 43) | (ticks << 20) | sequence;
    }

    /// <summary>
    /// Restores the melon, starfruit and flower values captured in the scope before production. The
    /// flag makes this run once even if both completion and end reach it. On a non-main player it
    /// returns before setting the flag.
    /// </summary>
    private void RollBackCropProgress(ValueTagProductionScopeState scope)
    {
        if (scope.CropProgressRolledBack)
            return;
        if (!Context.IsMainPlayer)
            return;
        ProgressionState progress = services.ProgressScopes.GetForViewer(null);
        progress.FirstMelonValueTagAwarded = scope.FirstMelonAwardedBefore;
        progress.StarfruitHarvestDay = scope.StarfruitHarvestDayBefore;
        progress.StarfruitHarvestCount = scope.StarfruitHarvestCountBefore;
        progress.FlowerKingSeasonKey = scope.FlowerKingSeasonKeyBefore;
        scope.CropProgressRolledBack = true;
    }

    /// <summary>
    /// Each condition has a 1% chance. Because the seed depends on the event id, resolving the same
    /// event again gives the same outcome. A pearl clam success also enables the pearl bonus in
    /// AwardProductionSideEffects.
    /// </summary>
    private void ResolveDeterministicSourceRolls(SourceActionContext source, long eventId)
    {
        if (source.RollThunderSalmonberry && RollProductionChance(eventId, "thunder_salmonberry", 0.01))
            source.RawTagIds.Add("Condition.ThunderSalmonberry");
        if (source.RollThunderBlackberry && RollProductionChance(eventId, "thunder_blackberry", 0.01))
            source.RawTagIds.Add("Condition.ThunderBlackberry");
        if (source.RollPearlClam && RollProductionChance(eventId, "pearl_clam", 0.01))
        {
            source.RawTagIds.Add("Condition.PearlClam");
            source.AwardsPearl = true;
        }
    }

    private bool RollProductionChance(long eventId, string ruleId, double chance)
    {
        // A fresh Random is seeded with a stable hash of the game id, event id and rule id, so
        // different rule ids roll separately for the same event.
        int seed = StableHash($"{Game1.uniqueIDForThisGame}|{eventId}|{ruleId}");
        // The chance is clamped to 0..1. A chance of 0 never succeeds, and 1 always does, because
        // NextDouble is below 1.
        return new Random(seed).NextDouble() < Math.Clamp(chance, 0, 1);
    }

    private static readonly string[] CosStackSensitiveModDataKeys =
    {
        "bratelio.COS.Refrigerated",
        "bratelio.COS.RefrigeratedKind",
        "bratelio.COS.RefrigeratedOriginalItemId",
        "bratelio.COS.RefrigeratedOriginalName",
        "bratelio.COS.RefrigeratedOriginalSnapshotV1",
        "bratelio.COS.RefrigerationShelfLifeBonusApplied",
        "bratelio.COS.Cooked",
        "bratelio.COS.CookedOriginalItemId",
        "bratelio.COS.CookedOriginalName",
        "bratelio.COS.CookedOriginalSnapshotV1",
        "bratelio.COS.CookedOriginalPrice",
        "bratelio.COS.CookedOriginalEdibility",
        "bratelio.COS.CookedPrice",
        "bratelio.COS.CookedEdibility",
        "bratelio.COS.CookedMadeDay",
        "bratelio.COS.StockUnitCost",
        "bratelio.COS.StockMarketPrice",
        "bratelio.COS.StockedDay",
        "bratelio.COS.ShelfLifeDays",
        "bratelio.COS.RecommendedTemperature",
        "bratelio.COS.StoredTemperature",
        "bratelio.COS.ValueTags",
        "bratelio.COS.ValueTagData",
        "bratelio.COS.SourceTag",
        "bratelio.COS.ShowValueTagValues",
        "bratelio.COS.GiftBoxStateV1",
        "bratelio.COS.GiftBoxValue",
        "bratelio.COS.GroundGiftBox"
    };

    /// <summary>
    /// Object ids held as strings and compared case-insensitively.
    /// </summary>
    private static readonly HashSet<string> StandaloneIngredientObjectIds = new(StringComparer.OrdinalIgnoreCase)
    {
        "245",
        "246",
        "247",
        "419",
        "423"
    };

    private static readonly HashSet<string> BombObjectIds = new(StringComparer.OrdinalIgnoreCase)
    {
        "286",
        "287",
        "288"
    };

    /// <summary>
    /// Family ids vegetable, fruit, fish and food, compared case-insensitively.
    /// </summary>
    private static readonly HashSet<string> ItemizedMarketFamilyIds = new(new[] { "vegetable", "fruit", "fish", "food" }, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Uses ordinal, case-sensitive comparison, unlike the case-insensitive sets above.
    /// </summary>
    private static readonly HashSet<string> BagProfileExcludedKeys = new(StringComparer.Ordinal)
    {
        "bratelio.COS.BagVariants",
        "bratelio.COS.BagStateV2",
        "bratelio.COS.DeliveryPackage",
        "bratelio.COS.DeliveryPackageId",
        "bratelio.COS.ScatteredPickup",
        "bratelio.COS.ScatteredReward",
        "bratelio.COS.ShelfInstanceId",
        "bratelio.COS.ShelfDefId",
        "bratelio.COS.ShelfSnapshotV1",
        "bratelio.COS.TakeoutBagStateV1",
        "bratelio.COS.GroundTakeoutPackage",
        "bratelio.COS.GroundGiftBox"
    };

    /// <summary>
    /// Both option sets write compact JSON with no indentation.
    /// </summary>
    private static readonly JsonSerializerOptions BagJsonOptions = new()
    {
        WriteIndented = false
    };

    private static readonly JsonSerializerOptions TakeoutBagJsonOptions = new()
    {
        WriteIndented = false
    };

    /// <summary>
    /// Groups a placed shelf's state, object, definition, screen bounds and draw layer.
    /// </summary>
    private readonly record struct PlacedShelfRenderEntry(
        ShelfState Shelf,
        Object Object,
        ShelfDef Definition,
        Rectangle Bounds,
        float Layer);

    /// <summary>
    /// Defaults are version 1, facing direction 2, empty ids and lists, and case-insensitive custom
    /// flags.
    /// </summary>
    private sealed class ShelfObjectSnapshot
    {
        public int Version { get; set; } = 1;
        public string InstanceId { get; set; } = "";
        public string ShelfDefId { get; set; } = "";
        public int FacingDirection { get; set; } = 2;
        public string ItemId { get; set; } = "";
        public int Quantity { get; set; }
        public CommercializationOfStardewValley.Models.PriceState Price { get; set; } = new();
        public List<string> EffectIds { get; set; } = new();
        public List<CommercializationOfStardewValley.Models.ShelfSlotState> Slots { get; set; } = new();
        public Dictionary<string, string> CustomFlags { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Pairs a shelf snapshot with its JSON text.
    /// </summary>
    private sealed record ShelfObjectSnapshotCacheEntry(ShelfObjectSnapshot Snapshot, string Json);

    /// <summary>
    /// Holds one stock batch together with its display name, item definition, category name and
    /// color, and optional display and icon items.
    /// </summary>
    private sealed class ShelfHudEntry
    {
        public CommercializationOfStardewValley.Models.ShelfStockBatchState Batch { get; init; }
        public string DisplayName { get; init; } = "";
        public CommercializationOfStardewValley.Models.CosItemDef? Item { get; init; }
        public string CategoryName { get; init; } = "";
        public StardewValley.Item? DisplayItem { get; init; }
        public StardewValley.Item? IconItem { get; init; }
        public Microsoft.Xna.Framework.Color CategoryColor { get; init; }
    }
}
