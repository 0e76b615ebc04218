using System.Text.Json;
using CommercializationOfStardewValley.Models;
using CommercializationOfStardewValley.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewModdingAPI;
using StardewValley;
using StardewValley.Buildings;
using StardewValley.Menus;
using StardewValley.Objects;
using StardewValley.Tools;
using Rectangle = Microsoft.Xna.Framework.Rectangle;
using Color = Microsoft.Xna.Framework.Color;
using SObject = StardewValley.Object;

namespace CommercializationOfStardewValley.Services;

/// <summary>
/// Shelves and their stock, the shelf HUD, placement and collisions, registers and queues, store
/// areas, branches, business licenses, apps and the open state of each store.
/// </summary>
public sealed partial class StoreService
{
    /// <summary>
    /// Ids of stock items built from the game's item registry rather than items.json; the rest of
    /// the id is the qualified item id, e.g. "vanilla-registry-(O)24".
    /// </summary>
    private const string VanillaRegistryItemIdPrefix = "vanilla-registry-";

    private const string VanillaWeaponItemIdPrefix = "vanilla-weapon-";
    private const string VanillaObjectItemIdPrefix = "vanilla-";
    private const string CashRegisterShelfDefId = "cash-register";
    private const string QueueCounterShelfDefIdPrefix = "queue-counter";
    private const string ExhibitionShelfDefId = "exhibition-shelf";
    private const string ShelfSnapshotModDataKey = "bratelio.COS.ShelfSnapshotV1";
    private const string ShelfWateredDayFlag = "WateredDay";
    private const string DefaultTakeoutBagQualifiedItemId = "(O)bratelio.COS.TakeoutBag";
    private const string TakeoutBagStateModDataKey = "bratelio.COS.TakeoutBagStateV1";

    /// <summary>
    /// Toggling a store open or closed that takes longer than this many milliseconds is logged as
    /// slow; the market code also uses it as the upper bound of its demand scale.
    /// </summary>
    private const int StoreToggleSlowWarningMs = 250;

    private const int ShelfHudWidth = 360;
    private const int ShelfHudRowHeight = 44;
    private const int ShelfHudHeaderHeight = 56;
    private const int ShelfHudVisibleRows = 6;
    private const int ShelfHudDetailWidth = 320;
    private const int ShelfInteractionRangeTiles = 2;
    private const int ShelfCommandInteractionRangeTiles = 12;
    private const int BranchNameMaxLength = 32;

    /// <summary>The stocking menu's grid: 3 rows of 5 slots.</summary>
    private const int ShelfSlotGridCount = 15;

    private readonly ServiceHub services;

    private readonly Dictionary<string, ShelfState> shelfInstanceIndex = new(StringComparer.OrdinalIgnoreCase);
    private List<ShelfState>? shelfInstanceIndexSource;
    private int shelfInstanceIndexCount = -1;

    /// <summary>
    /// Placed shelves by location, then by every tile their drawn bounds cover, so a click on the
    /// upper part of a tall shelf still finds it.
    /// </summary>
    private readonly Dictionary<string, Dictionary<Point, List<PlacedShelfRenderEntry>>> placedShelfRenderIndex = new(StringComparer.OrdinalIgnoreCase);
    private int placedShelfRenderIndexFingerprint;
    private bool placedShelfRenderIndexDirty = true;

    private readonly Dictionary<string, MarketDemandFamilyDef> marketFamilyResolutionCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, CosItemDef> dynamicStockItemDefs = new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string, CosItemDef>? itemDefsByQualifiedId;
    private readonly Dictionary<string, ShelfObjectSnapshotCacheEntry> shelfSnapshotCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, ShelfHudEntryCache> shelfHudEntryCache = new(StringComparer.OrdinalIgnoreCase);

    private string selectedShelfInstanceId = "";
    private string selectedShelfBatchId = "";
    private int selectedShelfScrollOffset;
    private bool selectedShelfInventoryOpen;

    /// <summary>
    /// Facing a register takes when it is placed next; right-clicking while holding one turns it.
    /// </summary>
    private int pendingRegisterFacingDirection = 2;

    private SObject? pendingShelfPlacementObject;
    private readonly Dictionary<SObject, Farmer?> pendingShelfRemovalActors = new(ReferenceEqualityComparer.Instance);

    private int interactionCacheWarmupLocationIndex = -1;
    private List<string> interactionCacheWarmupLocations = new();

    public StoreService(ServiceHub services)
    {
        this.services = services;
    }

    // ---------------------------------------------------------------------------------------
    // Shelf definitions and kinds
    // ---------------------------------------------------------------------------------------

    public bool TryGetShelfDef(Item? item, out ShelfDef? shelfDef)
    {
        shelfDef = null;
        if (item is null)
            return false;

        // Big craftables are keyed by their item id; furniture shelves by their furniture id.
        if (item is SObject { bigCraftable.Value: true } || item.TypeDefinitionId == ItemRegistry.type_bigCraftable)
        {
            if (services.Data.ShelvesByBigCraftableId.TryGetValue(item.ItemId, out var byCraftable))
            {
                shelfDef = byCraftable;
                return true;
            }
        }

        if (item is Furniture || item.TypeDefinitionId == ItemRegistry.type_furniture)
        {
            shelfDef = services.Data.Shelves.Values.FirstOrDefault(candidate =>
                !string.IsNullOrWhiteSpace(candidate.FurnitureId)
                && candidate.FurnitureId.Equals(item.ItemId, StringComparison.OrdinalIgnoreCase));
            return shelfDef is not null;
        }

        return false;
    }

    private static ShelfDef? LookUpShelfDefForKind(string? shelfDefId)
    {
        return !string.IsNullOrWhiteSpace(shelfDefId)
            && ServiceHub.Active?.Data.Shelves.TryGetValue(shelfDefId, out var def) == true
            ? def
            : null;
    }

    private static bool ShelfRenderModeIs(string? shelfDefId, string renderMode)
    {
        return LookUpShelfDefForKind(shelfDefId)?.LayeredRender?.RenderMode.Equals(renderMode, StringComparison.OrdinalIgnoreCase) == true;
    }

    public static bool IsRegister(string? shelfDefId)
    {
        return !string.IsNullOrWhiteSpace(shelfDefId)
            && (shelfDefId.Equals(CashRegisterShelfDefId, StringComparison.OrdinalIgnoreCase)
                || ShelfRenderModeIs(shelfDefId, "DirectionalRegister"));
    }

    public static bool IsRegister(ShelfState shelf) => IsRegister(shelf.ShelfDefId);

    private static bool IsQueueCounter(string? shelfDefId)
    {
        return !string.IsNullOrWhiteSpace(shelfDefId)
            && (shelfDefId.StartsWith(QueueCounterShelfDefIdPrefix, StringComparison.OrdinalIgnoreCase)
                || ShelfRenderModeIs(shelfDefId, "QueueCounter"));
    }

    private static bool IsQueueCounter(ShelfState shelf) => IsQueueCounter(shelf.ShelfDefId);

    /// <summary>Registers and queue counters: customers line up in front of them.</summary>
    public static bool IsQueueFacingObject(string? shelfDefId) => IsRegister(shelfDefId) || IsQueueCounter(shelfDefId);

    public static bool IsQueueFacingObject(ShelfState shelf) => IsQueueFacingObject(shelf.ShelfDefId);

    public static bool IsClawMachine(string? shelfDefId)
    {
        return !string.IsNullOrWhiteSpace(shelfDefId)
            && (shelfDefId.Contains("claw-machine", StringComparison.OrdinalIgnoreCase)
                || ShelfRenderModeIs(shelfDefId, "ClawMachine"));
    }

    public static bool IsClawMachine(ShelfState shelf) => IsClawMachine(shelf.ShelfDefId);

    private static bool IsExhibitionShelf(string? shelfDefId)
    {
        return !string.IsNullOrWhiteSpace(shelfDefId)
            && (shelfDefId.Equals(ExhibitionShelfDefId, StringComparison.OrdinalIgnoreCase)
                || ShelfRenderModeIs(shelfDefId, "ExhibitionShelf"));
    }

    public static bool IsExhibitionShelf(ShelfState shelf) => IsExhibitionShelf(shelf.ShelfDefId);

    /// <summary>
    /// Exhibition shelves and claw machines show their stock but never sell it over the counter.
    /// </summary>
    public static bool IsDisplayOnlyShelf(ShelfState shelf) => IsExhibitionShelf(shelf) || IsClawMachine(shelf);

    /// <summary>
    /// Whether a placed object carries a shelf instance id, i.e. stands for a COS shelf.
    /// </summary>
    public static bool HasCosShelfBinding(SObject? obj)
    {
        return obj is not null
            && obj.modData.TryGetValue(ShelfInstanceModDataKey, out var instanceId)
            && !string.IsNullOrWhiteSpace(instanceId);
    }

    public bool TryGetShelfCategoryLabel(Item? item, out string label, out Color color)
    {
        label = "";
        color = Color.Black;
        if (!TryGetShelfDef(item, out var shelfDef) || shelfDef is null)
            return false;

        label = I18n.Get(shelfDef.CategoryLabelKey);
        color = TryParseColor(shelfDef.CategoryColor, out var parsed) ? parsed : Color.Black;
        return true;
    }

    // ---------------------------------------------------------------------------------------
    // Shelf state: creation, slots, batches, persistence
    // ---------------------------------------------------------------------------------------

    private GameLocation? TryGetLocationByName(string? locationName)
    {
        return string.IsNullOrWhiteSpace(locationName) ? null : Game1.getLocationFromName(locationName);
    }

    private bool TryGetPlacedShelfObject(GameLocation location, ShelfState shelf, out SObject? obj)
    {
        obj = null;
        var tile = new Vector2(shelf.TileX, shelf.TileY);
        if (location.objects.TryGetValue(tile, out var placed) && IsObjectBoundToShelf(placed, shelf))
        {
            obj = placed;
            return true;
        }

        obj = location.furniture.FirstOrDefault(candidate => candidate.TileLocation == tile && IsObjectBoundToShelf(candidate, shelf));
        return obj is not null;
    }

    private bool IsObjectBoundToShelf(SObject obj, ShelfState shelf)
    {
        if (!TryGetShelfDef(obj, out var shelfDef) || shelfDef is null || !shelfDef.Id.Equals(shelf.ShelfDefId, StringComparison.OrdinalIgnoreCase))
            return false;

        // An object with no instance id yet belongs to the shelf saved on its tile.
        return !obj.modData.TryGetValue(ShelfInstanceModDataKey, out var instanceId)
            || string.IsNullOrWhiteSpace(instanceId)
            || instanceId.Equals(shelf.InstanceId, StringComparison.OrdinalIgnoreCase);
    }

    public bool IsShelfBoundToPlacedObject(ShelfState shelf)
    {
        var location = TryGetLocationByName(shelf.LocationName);
        return location is not null && TryGetPlacedShelfObject(location, shelf, out _);
    }

    /// <summary>
    /// The saved state of the shelf placed at the tile. A shelf object that has none yet gets one,
    /// restored from the snapshot it carries when it was picked up with stock.
    /// </summary>
    private ShelfState? GetOrCreateShelfState(GameLocation location, Vector2 tile, SObject obj, ShelfDef shelfDef)
    {
        var shelves = services.Save.Current.Shelves;
        var locationName = location.NameOrUniqueName;
        ShelfState? shelf = null;
        if (obj.modData.TryGetValue(ShelfInstanceModDataKey, out var instanceId) && !string.IsNullOrWhiteSpace(instanceId))
            shelf = shelves.FirstOrDefault(candidate => candidate.InstanceId.Equals(instanceId, StringComparison.OrdinalIgnoreCase));

        shelf ??= shelves.FirstOrDefault(candidate =>
            candidate.LocationName.Equals(locationName, StringComparison.OrdinalIgnoreCase)
            && candidate.TileX == (int)tile.X
            && candidate.TileY == (int)tile.Y
            && candidate.ShelfDefId.Equals(shelfDef.Id, StringComparison.OrdinalIgnoreCase));

        if (shelf is null)
        {
            shelf = RestoreShelfFromSnapshot(obj) ?? new ShelfState { ShelfDefId = shelfDef.Id };
            shelf.ShelfDefId = shelfDef.Id;
            if (!string.IsNullOrWhiteSpace(instanceId))
                shelf.InstanceId = instanceId;
            shelves.Add(shelf);
            placedShelfRenderIndexDirty = true;
        }

        // The object and its state always agree on where the shelf is and which id binds them.
        if (!shelf.LocationName.Equals(locationName, StringComparison.Ordinal) || shelf.TileX != (int)tile.X || shelf.TileY != (int)tile.Y)
            placedShelfRenderIndexDirty = true;
        shelf.LocationName = locationName;
        shelf.TileX = (int)tile.X;
        shelf.TileY = (int)tile.Y;
        obj.modData[ShelfInstanceModDataKey] = shelf.InstanceId;
        EnsureShelfSlots(shelf);
        return shelf;
    }

    /// <summary>
    /// Every shelf holds a full grid of slots; a shelf saved before slots existed moves its own
    /// item, quantity and price into the first one.
    /// </summary>
    public void EnsureShelfSlots(ShelfState shelf)
    {
        shelf.Slots ??= new List<ShelfSlotState>();
        if (shelf.Slots.Count == 0)
        {
            var slot = new ShelfSlotState
            {
                ItemId = shelf.ItemId ?? "",
                Quantity = Math.Max(0, shelf.Quantity),
                Price = shelf.Price ?? new PriceState()
            };
            // A shelf saved with only its own item and quantity gets one batch holding that stock.
            if (slot.Quantity > 0 && !string.IsNullOrWhiteSpace(slot.ItemId))
            {
                slot.Batches.Add(new ShelfStockBatchState
                {
                    ItemId = slot.ItemId,
                    Quantity = slot.Quantity,
                    Price = slot.Price,
                    ReceivedDay = Game1.Date.TotalDays,
                    StockedDay = Game1.Date.TotalDays
                });
            }

            shelf.Slots.Add(slot);
        }

        // The stocking menu lays the slots out in a grid and reads every cell, so a shelf always
        // has at least a full grid of slots; stock lives in the first one.
        var slotCount = Math.Max(ShelfSlotGridCount, services.Data.Shelves.TryGetValue(shelf.ShelfDefId, out var shelfDef) ? shelfDef.VisibleSlots : 0);
        while (shelf.Slots.Count < slotCount)
            shelf.Slots.Add(new ShelfSlotState());

        foreach (var slot in shelf.Slots)
        {
            slot.Batches ??= new List<ShelfStockBatchState>();
            slot.Price ??= new PriceState();
        }
    }

    /// <summary>
    /// The shelf's stock slot (its first slot) with its summary rebuilt from the batches; empty
    /// batches are dropped and the shelf's own item, quantity and price mirror the slot.
    /// </summary>
    public ShelfSlotState GetShelfSlot(ShelfState shelf)
    {
        EnsureShelfSlots(shelf);
        var slot = shelf.Slots[0];
        // Batches put into another slot (a returned cart line, an older layout) move to the first.
        for (var i = 1; i < shelf.Slots.Count; i++)
        {
            var other = shelf.Slots[i];
            if (other.Batches.Count == 0 && other.Quantity == 0 && string.IsNullOrEmpty(other.ItemId))
                continue;

            slot.Batches.AddRange(other.Batches);
            other.Batches.Clear();
            other.Quantity = 0;
            other.ItemId = "";
            other.Price = new PriceState();
        }

        slot.Batches.RemoveAll(batch => batch is null || batch.Quantity <= 0);
        SyncSlotSummary(slot);
        shelf.ItemId = slot.ItemId;
        shelf.Quantity = slot.Quantity;
        shelf.Price = slot.Price;
        return slot;
    }

    /// <summary>
    /// Each batch with stock, paired with its item definition. Batches whose item no longer
    /// resolves are skipped.
    /// </summary>
    public IEnumerable<(ShelfStockBatchState Batch, CosItemDef Item)> EnumerateShelfBatches(ShelfState shelf)
    {
        var result = new List<(ShelfStockBatchState Batch, CosItemDef Item)>();
        foreach (var batch in GetShelfSlot(shelf).Batches)
        {
            if (batch.Quantity > 0 && TryResolveStockItemDef(batch.ItemId, out var item) && item is not null)
                result.Add((batch, item));
        }

        return result;
    }

    /// <summary>
    /// The first batch with stock that the predicate accepts, with its item and freshness state.
    /// </summary>
    private bool TryPeekShelfBatch(
        ShelfState shelf,
        Func<ShelfStockBatchState, CosItemDef, bool> predicate,
        out ShelfStockBatchState? batch,
        out CosItemDef? itemDef,
        out string freshnessState)
    {
        batch = null;
        itemDef = null;
        freshnessState = "";
        foreach (var (candidate, item) in EnumerateShelfBatches(shelf))
        {
            if (!predicate(candidate, item))
                continue;

            batch = candidate;
            itemDef = item;
            freshnessState = GetShelfLifeState(candidate, item);
            return true;
        }

        return false;
    }

    private int GetShelfCapacity(ShelfState shelf)
    {
        return services.Data.Shelves.TryGetValue(shelf.ShelfDefId, out var def) ? Math.Max(0, def.Capacity) : 0;
    }

    public bool IsShelfFull(ShelfState shelf)
    {
        var capacity = GetShelfCapacity(shelf);
        return capacity <= 0 || GetShelfSlot(shelf).Quantity >= capacity;
    }

    /// <summary>
    /// Writes the shelf's state onto its placed object, so the stock travels with the object when
    /// it is picked up, and marks the placed-shelf index for a rebuild.
    /// </summary>
    public void PersistShelfState(ShelfState shelf)
    {
        var shelves = services.Save.Current.Shelves;
        if (!shelves.Contains(shelf))
            shelves.Add(shelf);

        var location = TryGetLocationByName(shelf.LocationName);
        if (location is not null && TryGetPlacedShelfObject(location, shelf, out var obj) && obj is not null)
            WriteShelfSnapshot(obj, shelf);
    }

    /// <summary>
    /// Rebuilds what derives from the stock after it changed: the slot summary, the snapshot on the
    /// object and the HUD rows.
    /// </summary>
    public void RefreshShelfRuntimeState(ShelfState shelf)
    {
        GetShelfSlot(shelf);
        shelfHudEntryCache.Remove(shelf.InstanceId);
        var location = TryGetLocationByName(shelf.LocationName);
        if (location is not null && TryGetPlacedShelfObject(location, shelf, out var obj) && obj is not null)
            WriteShelfSnapshot(obj, shelf);
    }

    private void WriteShelfSnapshot(SObject obj, ShelfState shelf)
    {
        var slot = GetShelfSlot(shelf);
        var snapshot = new ShelfObjectSnapshot
        {
            InstanceId = shelf.InstanceId,
            ShelfDefId = shelf.ShelfDefId,
            FacingDirection = shelf.FacingDirection,
            ItemId = slot.ItemId,
            Quantity = slot.Quantity,
            Price = slot.Price,
            EffectIds = shelf.EffectIds.ToList(),
            Slots = shelf.Slots,
            CustomFlags = new Dictionary<string, string>(shelf.CustomFlags, StringComparer.OrdinalIgnoreCase)
        };
        var json = JsonSerializer.Serialize(snapshot);
        // The JSON is only written when it changed since the last write for this shelf.
        if (shelfSnapshotCache.TryGetValue(shelf.InstanceId, out var cached)
            && cached.Json == json
            && obj.modData.TryGetValue(ShelfSnapshotModDataKey, out var existing)
            && existing == json)
            return;

        obj.modData[ShelfInstanceModDataKey] = shelf.InstanceId;
        obj.modData[ShelfSnapshotModDataKey] = json;
        shelfSnapshotCache[shelf.InstanceId] = new ShelfObjectSnapshotCacheEntry(snapshot, json);
    }

    private ShelfState? RestoreShelfFromSnapshot(SObject obj)
    {
        if (!obj.modData.TryGetValue(ShelfSnapshotModDataKey, out var json) || string.IsNullOrWhiteSpace(json))
            return null;

        try
        {
            var snapshot = JsonSerializer.Deserialize<ShelfObjectSnapshot>(json);
            if (snapshot is null)
                return null;

            return new ShelfState
            {
                InstanceId = string.IsNullOrWhiteSpace(snapshot.InstanceId) ? Guid.NewGuid().ToString("N") : snapshot.InstanceId,
                ShelfDefId = snapshot.ShelfDefId,
                FacingDirection = snapshot.FacingDirection,
                ItemId = snapshot.ItemId,
                Quantity = snapshot.Quantity,
                Price = snapshot.Price ?? new PriceState(),
                EffectIds = snapshot.EffectIds ?? new List<string>(),
                Slots = snapshot.Slots ?? new List<ShelfSlotState>(),
                CustomFlags = new Dictionary<string, string>(snapshot.CustomFlags ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase)
            };
        }
        catch (JsonException ex)
        {
            services.Monitor.Log($"COS shelf snapshot could not be read: {ex.Message}", LogLevel.Warn);
            return null;
        }
    }

    // ---------------------------------------------------------------------------------------
    // Stock item definitions
    // ---------------------------------------------------------------------------------------

    /// <summary>
    /// Resolves a stock item id: an id of items.json, or a dynamic id built from the game's item
    /// registry ("vanilla-registry-(O)24", "vanilla-weapon-4", "vanilla-24").
    /// </summary>
    public bool TryResolveStockItemDef(string? itemId, out CosItemDef? item)
    {
        item = null;
        if (string.IsNullOrWhiteSpace(itemId))
            return false;

        if (services.Data.Items.TryGetValue(itemId, out var known))
        {
            item = known;
            return true;
        }

        if (dynamicStockItemDefs.TryGetValue(itemId, out var cached))
        {
            item = cached;
            return true;
        }

        string? qualifiedId = null;
        if (itemId.StartsWith(VanillaRegistryItemIdPrefix, StringComparison.OrdinalIgnoreCase))
            qualifiedId = itemId[VanillaRegistryItemIdPrefix.Length..];
        else if (itemId.StartsWith(VanillaWeaponItemIdPrefix, StringComparison.OrdinalIgnoreCase))
            qualifiedId = ItemRegistry.type_weapon + itemId[VanillaWeaponItemIdPrefix.Length..];
        else if (itemId.StartsWith(VanillaObjectItemIdPrefix, StringComparison.OrdinalIgnoreCase))
            qualifiedId = ItemRegistry.QualifyItemId(itemId[VanillaObjectItemIdPrefix.Length..]);
        else if (GetItemDefsByQualifiedId().TryGetValue(itemId, out var byQualifiedId))
        {
            item = byQualifiedId;
            return true;
        }

        if (string.IsNullOrWhiteSpace(qualifiedId))
            return false;

        // A dynamic id that names an item of items.json resolves to that entry.
        if (GetItemDefsByQualifiedId().TryGetValue(qualifiedId, out var catalogItem))
        {
            item = catalogItem;
            return true;
        }

        var created = ItemRegistry.Create(qualifiedId, 1, 0, allowNull: true);
        if (created is null || !TryBuildRegistryItemDef(itemId, created, out item) || item is null)
            return false;

        dynamicStockItemDefs[itemId] = item;
        return true;
    }

    /// <summary>
    /// The stock definition of a game item: the items.json entry with its qualified id, else a
    /// registry-backed definition. Tools, furniture and big craftables are never stock.
    /// </summary>
    public bool TryGetItemDefFromItem(Item? item, out CosItemDef? itemDef)
    {
        itemDef = null;
        if (item is null || string.IsNullOrWhiteSpace(item.QualifiedItemId))
            return false;

        if (GetItemDefsByQualifiedId().TryGetValue(item.QualifiedItemId, out var known))
        {
            itemDef = known;
            return true;
        }

        return TryResolveStockItemDef(VanillaRegistryItemIdPrefix + item.QualifiedItemId, out itemDef);
    }

    private Dictionary<string, CosItemDef> GetItemDefsByQualifiedId()
    {
        if (itemDefsByQualifiedId is not null)
            return itemDefsByQualifiedId;

        // The first entry wins when two items share a qualified id.
        var index = new Dictionary<string, CosItemDef>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in services.Data.Items.Values)
        {
            var qualified = !string.IsNullOrWhiteSpace(item.QualifiedItemId)
                ? item.QualifiedItemId
                : !string.IsNullOrWhiteSpace(item.StardewObjectId) ? ItemRegistry.type_object + item.StardewObjectId : "";
            if (!string.IsNullOrWhiteSpace(qualified))
                index.TryAdd(qualified, item);
        }

        itemDefsByQualifiedId = index;
        return index;
    }

    private static bool TryBuildRegistryItemDef(string itemId, Item created, out CosItemDef? itemDef)
    {
        itemDef = null;
        var typeId = created.TypeDefinitionId;
        if (typeId == ItemRegistry.type_tool || typeId == ItemRegistry.type_furniture || typeId == ItemRegistry.type_bigCraftable)
            return false;

        var category = typeId switch
        {
            ItemRegistry.type_weapon => CosItemCategory.Weapon,
            ItemRegistry.type_shirt or ItemRegistry.type_pants or ItemRegistry.type_hat or ItemRegistry.type_boots => CosItemCategory.Clothing,
            _ => MapGameCategory(created.Category)
        };
        var basePrice = Math.Max(1, created is SObject obj ? obj.Price : created.salePrice());
        itemDef = new CosItemDef
        {
            Id = itemId,
            StardewObjectId = created.ItemId,
            QualifiedItemId = created.QualifiedItemId,
            Category = category,
            BaseCost = basePrice,
            MarketPrice = Math.Max(basePrice, created.salePrice()),
            ShelfLifeDays = 7
        };
        return true;
    }

    /// <summary>
    /// Maps the game's object category numbers onto the store's categories; anything unlisted is
    /// general goods.
    /// </summary>
    private static CosItemCategory MapGameCategory(int category)
    {
        return category switch
        {
            SObject.VegetableCategory => CosItemCategory.Vegetable,
            SObject.FruitsCategory => CosItemCategory.Fruit,
            SObject.FishCategory => CosItemCategory.Fish,
            SObject.CookingCategory => CosItemCategory.Food,
            SObject.EggCategory => CosItemCategory.AnimalProduct,
            SObject.MilkCategory => CosItemCategory.AnimalProduct,
            -18 => CosItemCategory.AnimalProduct,
            -80 => CosItemCategory.Flower,
            -81 => CosItemCategory.Forage,
            -26 or -27 => CosItemCategory.Artisan,
            -2 or -12 => CosItemCategory.Mineral,
            -102 or -103 => CosItemCategory.Book,
            _ => CosItemCategory.General
        };
    }

    // ---------------------------------------------------------------------------------------
    // Store areas
    // ---------------------------------------------------------------------------------------

    public static Rectangle GetAreaBounds(StoreAreaState area)
    {
        return new Rectangle(area.X, area.Y, Math.Max(1, area.Width), Math.Max(1, area.Height));
    }

    public IReadOnlyList<StoreAreaState> GetStoreAreasForLocation(string? locationName)
    {
        if (string.IsNullOrWhiteSpace(locationName))
            return Array.Empty<StoreAreaState>();

        return services.Save.Current.StoreAreas
            .Where(area => area.LocationName.Equals(locationName, StringComparison.OrdinalIgnoreCase))
            .OrderBy(area => area.CreatedTick)
            .ToList();
    }

    public IReadOnlyList<StoreAreaState> GetAreasByGroup(string? locationName, string groupId)
    {
        return GetStoreAreasForLocation(locationName)
            .Where(area => area.DemandGroupId.Equals(groupId, StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    /// <summary>
    /// Adds an area of the group over the tile rectangle; the display name comes from the group's
    /// definition.
    /// </summary>
    public StoreAreaState AddStoreArea(string locationName, Rectangle tileBounds, string groupId)
    {
        var area = new StoreAreaState
        {
            LocationName = locationName,
            DemandGroupId = groupId ?? "",
            DisplayNameKey = !string.IsNullOrWhiteSpace(groupId) && services.Data.StoreAreaGroups.TryGetValue(groupId, out var group)
                ? group.DisplayNameKey
                : "",
            X = tileBounds.X,
            Y = tileBounds.Y,
            Width = Math.Max(1, tileBounds.Width),
            Height = Math.Max(1, tileBounds.Height),
            CreatedTick = Game1.ticks
        };
        services.Save.Current.StoreAreas.Add(area);
        return area;
    }

    public int ClearStoreAreas(string? locationName)
    {
        if (string.IsNullOrWhiteSpace(locationName))
            return 0;

        return services.Save.Current.StoreAreas.RemoveAll(area => area.LocationName.Equals(locationName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Placed sale shelves whose footprint overlaps the area; registers, queue counters and claw
    /// machines are not part of an area's stock.
    /// </summary>
    public IReadOnlyList<ShelfState> GetShelvesInArea(StoreAreaState area)
    {
        var bounds = GetAreaBounds(area);
        return GetPlacedShelves(area.LocationName)
            .Where(shelf => bounds.Intersects(GetShelfFootprintTiles(shelf)))
            .ToList();
    }

    /// <summary>
    /// Chests whose footprint overlaps the area, with the tile they stand on; delivery packages are
    /// not storage.
    /// </summary>
    public IReadOnlyList<(Point TilePoint, Chest Chest)> GetChestEntriesInArea(StoreAreaState area)
    {
        var location = TryGetLocationByName(area.LocationName);
        if (location is null)
            return Array.Empty<(Point, Chest)>();

        var bounds = GetAreaBounds(area);
        return location.objects.Pairs
            .Where(pair => pair.Value is Chest chest
                && !IsCosDeliveryPackage(chest)
                && bounds.Intersects(GetObjectFootprintTiles(chest, pair.Key)))
            .Select(pair => (new Point((int)pair.Key.X, (int)pair.Key.Y), (Chest)pair.Value))
            .OrderBy(entry => entry.Item1.Y)
            .ThenBy(entry => entry.Item1.X)
            .ToList();
    }

    public IEnumerable<Chest> GetChestsInArea(StoreAreaState area)
    {
        return GetChestEntriesInArea(area).Select(entry => entry.Chest);
    }

    /// <summary>The tiles an object covers: its bounding box, at least its own tile.</summary>
    public static Rectangle GetObjectFootprintTiles(SObject obj, Vector2 tile)
    {
        var box = obj.GetBoundingBox();
        if (box.Width <= 0 || box.Height <= 0)
            return new Rectangle((int)tile.X, (int)tile.Y, 1, 1);

        var left = box.Left / Game1.tileSize;
        var top = box.Top / Game1.tileSize;
        var right = Math.Max(left + 1, (box.Right + Game1.tileSize - 1) / Game1.tileSize);
        var bottom = Math.Max(top + 1, (box.Bottom + Game1.tileSize - 1) / Game1.tileSize);
        return new Rectangle(left, top, right - left, bottom - top);
    }

    // ---------------------------------------------------------------------------------------
    // Shelf geometry and collisions
    // ---------------------------------------------------------------------------------------

    /// <summary>
    /// Pixel bounds a shelf blocks: a layered shelf uses its collision size in tiles from its
    /// anchor tile, any other shelf its own tile.
    /// </summary>
    private static Rectangle GetShelfCollisionBounds(ShelfDef shelfDef, int tileX, int tileY)
    {
        var layout = shelfDef.LayeredRender;
        var widthTiles = Math.Max(1, layout?.CollisionWidthTiles ?? 1);
        var heightTiles = Math.Max(1, layout?.CollisionHeightTiles ?? 1);
        return new Rectangle(tileX * Game1.tileSize, tileY * Game1.tileSize, widthTiles * Game1.tileSize, heightTiles * Game1.tileSize);
    }

    /// <summary>
    /// A register turned sideways swaps its collision width and height.
    /// </summary>
    private Rectangle GetPlacedShelfCollisionBounds(GameLocation location, ShelfState shelf, ShelfDef shelfDef)
    {
        var bounds = GetShelfCollisionBounds(shelfDef, shelf.TileX, shelf.TileY);
        if (IsRegister(shelfDef.Id) && (shelf.FacingDirection == 1 || shelf.FacingDirection == 3))
            bounds = new Rectangle(bounds.X, bounds.Y, bounds.Height, bounds.Width);
        return bounds;
    }

    /// <summary>
    /// The tiles whose centre lies inside the pixel bounds, at least one tile.
    /// </summary>
    private static Rectangle PixelBoundsToTileCenterFootprint(Rectangle bounds)
    {
        var half = Game1.tileSize / 2;
        var left = (int)Math.Ceiling((bounds.Left - half) / (double)Game1.tileSize);
        var top = (int)Math.Ceiling((bounds.Top - half) / (double)Game1.tileSize);
        var right = (int)Math.Floor((bounds.Right - half - 1) / (double)Game1.tileSize);
        var bottom = (int)Math.Floor((bounds.Bottom - half - 1) / (double)Game1.tileSize);
        if (right < left)
            right = left;
        if (bottom < top)
            bottom = top;
        return new Rectangle(left, top, right - left + 1, bottom - top + 1);
    }

    public Rectangle GetShelfFootprintTiles(ShelfState shelf)
    {
        return GetShelfStandFootprintTiles(shelf);
    }

    private static Point GetDirectionOffset(int direction)
    {
        return direction switch
        {
            0 => new Point(0, -1),
            1 => new Point(1, 0),
            2 => new Point(0, 1),
            3 => new Point(-1, 0),
            _ => Point.Zero
        };
    }

    /// <summary>
    /// Fingerprint of the placed shelves that the render index depends on.
    /// </summary>
    private int ComputePlacedShelfIndexFingerprint()
    {
        var hash = new HashCode();
        var shelves = services.Save.Current.Shelves;
        hash.Add(shelves.Count);
        hash.Add(System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(shelves));
        foreach (var shelf in shelves)
        {
            hash.Add(shelf.InstanceId);
            hash.Add(shelf.LocationName);
            hash.Add(shelf.TileX);
            hash.Add(shelf.TileY);
            hash.Add(shelf.FacingDirection);
        }

        return hash.ToHashCode();
    }

    private void EnsurePlacedShelfCollisionIndex()
    {
        var fingerprint = ComputePlacedShelfIndexFingerprint();
        if (!placedShelfRenderIndexDirty && fingerprint == placedShelfRenderIndexFingerprint)
            return;

        placedShelfRenderIndex.Clear();
        foreach (var shelf in services.Save.Current.Shelves.ToList())
        {
            var location = TryGetLocationByName(shelf.LocationName);
            if (location is null
                || !services.Data.Shelves.TryGetValue(shelf.ShelfDefId, out var shelfDef)
                || !TryGetPlacedShelfObject(location, shelf, out var obj)
                || obj is null)
                continue;

            var bounds = GetPlacedShelfRenderBounds(location, shelf, shelfDef);
            // Shelves lower on the map draw over the ones behind them.
            var layer = (shelf.TileY + 1) * Game1.tileSize / 10000f;
            var entry = new PlacedShelfRenderEntry(shelf, obj, shelfDef, bounds, layer);
            if (!placedShelfRenderIndex.TryGetValue(location.NameOrUniqueName, out var byTile))
            {
                byTile = new Dictionary<Point, List<PlacedShelfRenderEntry>>();
                placedShelfRenderIndex[location.NameOrUniqueName] = byTile;
            }

            var tiles = new Rectangle(
                bounds.Left / Game1.tileSize,
                bounds.Top / Game1.tileSize,
                Math.Max(1, (bounds.Right - 1) / Game1.tileSize - bounds.Left / Game1.tileSize + 1),
                Math.Max(1, (bounds.Bottom - 1) / Game1.tileSize - bounds.Top / Game1.tileSize + 1));
            for (var x = tiles.Left; x < tiles.Right; x++)
            {
                for (var y = tiles.Top; y < tiles.Bottom; y++)
                {
                    var tile = new Point(x, y);
                    if (!byTile.TryGetValue(tile, out var list))
                    {
                        list = new List<PlacedShelfRenderEntry>();
                        byTile[tile] = list;
                    }

                    list.Add(entry);
                }
            }
        }

        placedShelfRenderIndexFingerprint = fingerprint;
        placedShelfRenderIndexDirty = false;
    }

    /// <summary>
    /// Pixel bounds the shelf draws over: its collision bounds, grown upward to the drawn height of
    /// a layered shelf.
    /// </summary>
    private Rectangle GetPlacedShelfRenderBounds(GameLocation location, ShelfState shelf, ShelfDef shelfDef)
    {
        var collision = GetPlacedShelfCollisionBounds(location, shelf, shelfDef);
        var layout = shelfDef.LayeredRender;
        if (layout is null || layout.SourceHeight <= 0)
            return new Rectangle(collision.X, collision.Bottom - 2 * Game1.tileSize, collision.Width, Math.Max(collision.Height, 2 * Game1.tileSize));

        var drawnHeight = layout.SourceHeight * Math.Max(1, layout.DrawScale);
        var drawnWidth = Math.Max(collision.Width, layout.SourceWidth * Math.Max(1, layout.DrawScale));
        return new Rectangle(collision.X, collision.Bottom - Math.Max(drawnHeight, collision.Height), drawnWidth, Math.Max(drawnHeight, collision.Height));
    }

    /// <summary>
    /// Whether a rectangle in pixels overlaps the collision bounds of a shelf placed in the
    /// location. Shelves held by their own object already collide through the game.
    /// </summary>
    public bool CollidesWithPlacedShelf(GameLocation location, Rectangle position)
    {
        foreach (var shelf in services.Save.Current.Shelves)
        {
            if (!shelf.LocationName.Equals(location.NameOrUniqueName, StringComparison.OrdinalIgnoreCase)
                || !services.Data.Shelves.TryGetValue(shelf.ShelfDefId, out var shelfDef))
                continue;

            var bounds = GetPlacedShelfCollisionBounds(location, shelf, shelfDef);
            if (bounds.Intersects(position) && TryGetPlacedShelfObject(location, shelf, out _))
                return true;
        }

        return false;
    }

    /// <summary>
    /// A multi-purpose shelf is drawn shifted from its anchor tile; the anchor tile itself does
    /// not block when the shifted bounds leave it free.
    /// </summary>
    public bool ShouldIgnoreShiftedMultiPurposeShelfAnchorCollision(GameLocation location, Rectangle position)
    {
        foreach (var pair in location.objects.Pairs)
        {
            if (!TryGetShelfDef(pair.Value, out var shelfDef)
                || shelfDef?.LayeredRender is null
                || !shelfDef.LayeredRender.RenderMode.Equals("MultiPurposeShelf", StringComparison.OrdinalIgnoreCase))
                continue;

            var anchor = new Rectangle((int)pair.Key.X * Game1.tileSize, (int)pair.Key.Y * Game1.tileSize, Game1.tileSize, Game1.tileSize);
            if (!anchor.Intersects(position))
                continue;

            var collision = GetShelfCollisionBounds(shelfDef, (int)pair.Key.X, (int)pair.Key.Y);
            if (!collision.Intersects(position))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Whether a shelf of this definition placed at the tile would overlap another placed shelf,
    /// a building, an object, furniture, a character or a player on any tile of its collision bounds.
    /// </summary>
    public bool WouldShelfPlacementCollide(GameLocation location, Vector2 tile, ShelfDef shelfDef)
    {
        var bounds = GetShelfCollisionBounds(shelfDef, (int)tile.X, (int)tile.Y);
        if (IsRegister(shelfDef.Id) && (pendingRegisterFacingDirection == 1 || pendingRegisterFacingDirection == 3))
            bounds = new Rectangle(bounds.X, bounds.Y, bounds.Height, bounds.Width);

        var tiles = PixelBoundsToTileCenterFootprint(bounds);
        for (var x = tiles.Left; x < tiles.Right; x++)
        {
            for (var y = tiles.Top; y < tiles.Bottom; y++)
            {
                var candidate = new Vector2(x, y);
                if (!location.isTileOnMap(candidate))
                    return true;
                // The anchor tile itself is checked by the game's own placement test.
                if (candidate == tile)
                    continue;
                if (location.IsTileOccupiedBy(candidate))
                    return true;
            }
        }

        var inner = new Rectangle(bounds.X + 1, bounds.Y + 1, bounds.Width - 2, bounds.Height - 2);
        return CollidesWithPlacedShelf(location, inner);
    }

    // ---------------------------------------------------------------------------------------
    // Registers and queues
    // ---------------------------------------------------------------------------------------

    public IReadOnlyList<ShelfState> GetRegistersForLocation(string? locationName)
    {
        if (string.IsNullOrWhiteSpace(locationName))
            return Array.Empty<ShelfState>();

        return services.Save.Current.Shelves
            .Where(shelf => IsRegister(shelf)
                && shelf.LocationName.Equals(locationName, StringComparison.OrdinalIgnoreCase)
                && IsShelfBoundToPlacedObject(shelf))
            .OrderBy(shelf => shelf.TileY)
            .ThenBy(shelf => shelf.TileX)
            .ToList();
    }

    public ShelfState? GetRegisterForLocation(string? locationName)
    {
        return GetRegistersForLocation(locationName).FirstOrDefault();
    }

    /// <summary>
    /// The tile in front of the register's facing side, centred on its footprint, where the
    /// paying customer stands.
    /// </summary>
    public Point GetRegisterCustomerTile(ShelfState register)
    {
        var footprint = GetShelfFootprintTiles(register);
        var facing = GetDirectionOffset(register.FacingDirection);
        if (facing == Point.Zero)
            facing = new Point(0, 1);

        return facing switch
        {
            { Y: > 0 } => new Point(footprint.Left + (footprint.Width - 1) / 2, footprint.Bottom),
            { Y: < 0 } => new Point(footprint.Left + (footprint.Width - 1) / 2, footprint.Top - 1),
            { X: > 0 } => new Point(footprint.Right, footprint.Top + (footprint.Height - 1) / 2),
            _ => new Point(footprint.Left - 1, footprint.Top + (footprint.Height - 1) / 2)
        };
    }

    /// <summary>
    /// Queue slot <paramref name="index"/>: slot 0 is the paying spot, each later slot one tile
    /// further out along the register's facing.
    /// </summary>
    public Point GetRegisterQueueTile(ShelfState register, int index)
    {
        var front = GetRegisterCustomerTile(register);
        var facing = GetDirectionOffset(register.FacingDirection);
        if (facing == Point.Zero)
            facing = new Point(0, 1);

        var depth = Math.Max(0, index);
        return new Point(front.X + facing.X * depth, front.Y + facing.Y * depth);
    }

    /// <summary>The customer faces the register: the opposite of the register's facing.</summary>
    public int GetCustomerFacingForRegister(ShelfState register)
    {
        var facing = register.FacingDirection is >= 0 and <= 3 ? register.FacingDirection : 2;
        return (facing + 2) % 4;
    }

    /// <summary>
    /// Right-click while holding a register turns the facing it will be placed with.
    /// </summary>
    public bool TryRotateHeldRegister(Farmer who)
    {
        if (who?.ActiveObject is not { } held || !TryGetShelfDef(held, out var shelfDef) || shelfDef is null || !IsRegister(shelfDef.Id))
            return false;

        pendingRegisterFacingDirection = (pendingRegisterFacingDirection + 1) % 4;
        Game1.playSound("dwop");
        return true;
    }

    // ---------------------------------------------------------------------------------------
    // Branches and planning
    // ---------------------------------------------------------------------------------------

    private long GetBranchViewerPlayerId()
    {
        return Game1.player?.UniqueMultiplayerID ?? Game1.MasterPlayer?.UniqueMultiplayerID ?? 0;
    }

    /// <summary>
    /// Branches the viewer plans: every branch with shared progression, only their own with
    /// separate wallets. Ordered by branch number.
    /// </summary>
    public IReadOnlyList<StoreBranchState> GetPlannedStoreBranches()
    {
        var viewerId = GetBranchViewerPlayerId();
        return services.Save.Current.StoreBranches
            .Where(branch => branch is not null && (!services.ProgressScopes.UsesSeparateWallets || branch.OwnerPlayerId == viewerId))
            .OrderBy(branch => branch.BranchNumber)
            .ToList();
    }

    private StoreBranchState? GetBranchForLocation(string? locationName)
    {
        if (string.IsNullOrWhiteSpace(locationName))
            return null;

        var name = locationName.Trim();
        return services.Save.Current.StoreBranches.FirstOrDefault(branch =>
            branch is not null && branch.LocationName.Equals(name, StringComparison.OrdinalIgnoreCase));
    }

    public bool IsCurrentLocationPlannedStore()
    {
        var location = Game1.currentLocation;
        if (location is null)
            return false;

        return GetPlannedStoreBranches().Any(branch => branch.LocationName.Equals(location.NameOrUniqueName, StringComparison.OrdinalIgnoreCase));
    }

    private static string GetBranchBuildingId(Building building)
    {
        return $"{building.buildingType.Value}@{building.tileX.Value},{building.tileY.Value}";
    }

    public StoreBranchState? GetBranchForBuilding(Building? building)
    {
        if (building is null)
            return null;

        var buildingId = GetBranchBuildingId(building);
        var indoorsName = building.GetIndoors()?.NameOrUniqueName;
        return services.Save.Current.StoreBranches.FirstOrDefault(branch =>
            branch is not null
            && (branch.BuildingId.Equals(buildingId, StringComparison.OrdinalIgnoreCase)
                || (!string.IsNullOrWhiteSpace(indoorsName) && branch.LocationName.Equals(indoorsName, StringComparison.OrdinalIgnoreCase))));
    }

    /// <summary>The lowest branch number from 1 up that none of the viewer's branches uses.</summary>
    public int GetFirstAvailableBranchNumber()
    {
        var used = GetPlannedStoreBranches().Select(branch => branch.BranchNumber).ToHashSet();
        var number = 1;
        while (used.Contains(number))
            number++;
        return number;
    }

    public string GetDefaultBranchDisplayName(int branchNumber)
    {
        var key = $"store.ordinal.{branchNumber}";
        return I18n.Has(key) ? I18n.Get(key) : $"{I18n.Get("planning.dialog.title")} {branchNumber}";
    }

    public string GetBranchDisplayName(StoreBranchState? branch)
    {
        if (branch is null)
            return "";

        return !string.IsNullOrWhiteSpace(branch.CustomDisplayName)
            ? branch.CustomDisplayName
            : GetDefaultBranchDisplayName(branch.BranchNumber);
    }

    /// <summary>
    /// The branch's name for a location; a location that is no branch goes by its own name.
    /// </summary>
    public string GetBranchDisplayName(string? locationName)
    {
        var branch = GetBranchForLocation(locationName);
        if (branch is not null)
            return GetBranchDisplayName(branch);

        return locationName?.Trim() ?? "";
    }

    /// <summary>
    /// Makes the building a branch with the number and name, or updates its branch. A new branch
    /// cannot take a number another of the owner's branches holds; an existing branch swaps
    /// numbers with it. A name equal to the number's
    /// default name is not stored, so the name follows the number.
    /// </summary>
    public bool TrySetPlannedStoreBranch(Building? building, int branchNumber, string? name, out string resultKey)
    {
        resultKey = "planning.building_unavailable";
        if (building is null || !IsPlanningEligibleBuilding(building))
            return false;

        var ownerId = services.ProgressScopes.UsesSeparateWallets ? GetBranchViewerPlayerId() : ProgressionScopeAlgorithms.SharedScopePlayerId;
        var number = Math.Max(1, branchNumber);
        var branch = GetBranchForBuilding(building);
        var isNew = branch is null;
        branch ??= new StoreBranchState { OwnerPlayerId = ownerId };

        var holder = GetPlannedStoreBranches().FirstOrDefault(candidate => !ReferenceEquals(candidate, branch) && candidate.BranchNumber == number);
        if (holder is not null)
        {
            // A new branch cannot take a number in use; an existing one swaps numbers with it.
            if (isNew)
            {
                resultKey = "planning.number_used";
                return false;
            }

            holder.BranchNumber = branch.BranchNumber;
        }

        branch.BuildingId = GetBranchBuildingId(building);
        branch.LocationName = building.GetIndoors()?.NameOrUniqueName ?? branch.LocationName ?? "";
        branch.BranchNumber = number;
        var trimmed = (name ?? "").Trim();
        if (trimmed.Length > BranchNameMaxLength)
            trimmed = trimmed[..BranchNameMaxLength];
        branch.CustomDisplayName = trimmed.Equals(GetDefaultBranchDisplayName(number), StringComparison.CurrentCulture) ? "" : trimmed;
        if (isNew)
            services.Save.Current.StoreBranches.Add(branch);

        resultKey = "planning.saved";
        return true;
    }

    /// <summary>
    /// Saves from before branches existed get a branch for every location they opened a store in
    /// or hold a register in, numbered in that order. Returns whether any branch was created.
    /// </summary>
    public bool EnsureInitialStoreBranches()
    {
        var save = services.Save.Current;
        save.StoreBranches ??= new List<StoreBranchState>();
        if (save.StoreBranches.Count > 0)
            return false;

        var candidates = (save.OpenedStoreLocationNames ?? new List<string>())
            .Concat(save.OpenStores.Select(store => store.LocationName))
            .Concat(save.Shelves.Where(IsRegister).Select(shelf => shelf.LocationName))
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Select(name => name.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        var ownerId = services.ProgressScopes.UsesSeparateWallets ? GetBranchViewerPlayerId() : ProgressionScopeAlgorithms.SharedScopePlayerId;
        var number = 1;
        foreach (var locationName in candidates)
        {
            save.StoreBranches.Add(new StoreBranchState
            {
                OwnerPlayerId = ownerId,
                LocationName = locationName,
                BranchNumber = number++
            });
        }

        return candidates.Count > 0;
    }

    // ---------------------------------------------------------------------------------------
    // Open state
    // ---------------------------------------------------------------------------------------

    public bool IsStoreOpenInLocation(string? locationName)
    {
        return !string.IsNullOrWhiteSpace(locationName)
            && services.Save.Current.OpenStores.Any(store => store.LocationName.Equals(locationName.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A store can open where the location exists and holds a placed register and at least one
    /// placed sale shelf.
    /// </summary>
    public bool CanOpenStoreInLocation(string? locationName)
    {
        if (string.IsNullOrWhiteSpace(locationName) || TryGetLocationByName(locationName.Trim()) is null)
            return false;

        var fixtures = GetStoreFixtures(locationName.Trim());
        return fixtures.HasSaleFixture && fixtures.Registers.Count > 0;
    }

    private StoreFixtureCacheEntry GetStoreFixtures(string locationName)
    {
        var entry = new StoreFixtureCacheEntry();
        entry.HasSaleFixture = GetPlacedShelves(locationName).Count > 0;
        entry.Registers.AddRange(GetRegistersForLocation(locationName));
        return entry;
    }

    /// <summary>
    /// Opens the store of the location, or returns it when it is already open. The first opening
    /// of a location gives it the next opened-store ordinal.
    /// </summary>
    public OpenStoreState OpenStoreInLocation(string locationName)
    {
        var save = services.Save.Current;
        var name = locationName.Trim();
        var openStore = save.OpenStores.FirstOrDefault(store => store.LocationName.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (openStore is null)
        {
            openStore = new OpenStoreState
            {
                LocationName = name,
                OpenedDay = Game1.Date.TotalDays,
                NextCustomerTime = Game1.timeOfDay
            };
            save.OpenStores.Add(openStore);
        }

        save.OpenedStoreLocationNames ??= new List<string>();
        if (!save.OpenedStoreLocationNames.Contains(name, StringComparer.OrdinalIgnoreCase))
            save.OpenedStoreLocationNames.Add(name);

        save.IsStoreOpen = true;
        save.NextCustomerTime = save.OpenStores.Count == 1 ? save.OpenStores[0].NextCustomerTime : 0;
        return openStore;
    }

    /// <summary>
    /// 1 for the first location that ever opened a store, 2 for the second...; -1 for a location
    /// that never did.
    /// </summary>
    public int GetOpenedStoreOrdinal(string? locationName)
    {
        if (string.IsNullOrWhiteSpace(locationName))
            return -1;

        var names = services.Save.Current.OpenedStoreLocationNames ?? new List<string>();
        var index = names.FindIndex(name => name.Equals(locationName.Trim(), StringComparison.OrdinalIgnoreCase));
        return index < 0 ? -1 : index + 1;
    }

    /// <summary>
    /// After loading: stores whose location can no longer open are closed, and the save-level
    /// open flag and timer follow the open stores.
    /// </summary>
    public void RecalculateOpenState()
    {
        var save = services.Save.Current;
        save.OpenStores ??= new List<OpenStoreState>();
        save.OpenStores.RemoveAll(store => store is null || !CanOpenStoreInLocation(store.LocationName));
        save.IsStoreOpen = save.OpenStores.Count > 0;
        save.NextCustomerTime = save.OpenStores.Count == 1 ? save.OpenStores[0].NextCustomerTime : 0;
    }

    /// <summary>
    /// The HUD button: opens the store of the current location, or closes it. Closing the last
    /// open store settles the day's revenue.
    /// </summary>
    public void ToggleOpenForCurrentLocation()
    {
        var location = Game1.currentLocation;
        if (location is null)
            return;

        ToggleOpenForLocation(location.NameOrUniqueName);
    }

    /// <summary>
    /// Closes every open store when one is open; otherwise opens the store of the current
    /// location.
    /// </summary>
    public void ToggleOpen()
    {
        if (services.Save.Current.OpenStores.Count > 0)
        {
            services.Economy.CloseStoreAndSettle();
            return;
        }

        ToggleOpenForCurrentLocation();
    }

    private void ToggleOpenForLocation(string locationName)
    {
        var started = System.Diagnostics.Stopwatch.GetTimestamp();
        if (IsStoreOpenInLocation(locationName))
        {
            CloseStoreInLocation(locationName);
            Game1.addHUDMessage(new HUDMessage(I18n.Get("store.open.closed", new { name = GetBranchDisplayName(locationName) }), HUDMessage.newQuest_type));
        }
        else if (!CanOpenStoreInLocation(locationName))
        {
            Game1.addHUDMessage(new HUDMessage(I18n.Get("store.open.cannot_open"), HUDMessage.error_type));
            return;
        }
        else
        {
            var openStore = OpenStoreInLocation(locationName);
            services.Customers.StartCustomerTrafficDay();
            services.Customers.ScheduleNextCustomerSpawnFromNow(openStore);
            Game1.addHUDMessage(new HUDMessage(I18n.Get("store.open.opened", new { name = GetBranchDisplayName(locationName) }), HUDMessage.newQuest_type));
        }

        services.Performance.LogStandaloneIfSlow("store-toggle", started, StoreToggleSlowWarningMs, $"location={locationName}");
    }

    private void CloseStoreInLocation(string locationName)
    {
        var save = services.Save.Current;
        var remaining = save.OpenStores.Count(store => !store.LocationName.Equals(locationName, StringComparison.OrdinalIgnoreCase));
        if (remaining == 0)
        {
            // The last store to close settles the day for every owner and clears the open list.
            services.Economy.CloseStoreAndSettle();
            return;
        }

        save.OpenStores.RemoveAll(store => store.LocationName.Equals(locationName, StringComparison.OrdinalIgnoreCase));
        save.IsStoreOpen = save.OpenStores.Count > 0;
        save.NextCustomerTime = save.OpenStores.Count == 1 ? save.OpenStores[0].NextCustomerTime : 0;
    }

    // ---------------------------------------------------------------------------------------
    // Business licenses, apps, mechanics and progress
    // ---------------------------------------------------------------------------------------

    public IReadOnlyList<BusinessLicenseDef> GetBusinessLicenses()
    {
        return services.Data.BusinessLicenses.Values.OrderBy(license => license.IconFrameIndex).ToList();
    }

    public bool IsBusinessLicenseUnlocked(string? licenseId)
    {
        return !string.IsNullOrWhiteSpace(licenseId)
            && services.ProgressScopes.GetForViewer().UnlockedBusinessLicenseIds.Contains(licenseId, StringComparer.OrdinalIgnoreCase);
    }

    public bool HasPendingFreeBusinessLicenseChoice()
    {
        return services.ProgressScopes.GetForViewer().FreeBusinessLicenseChoicePending;
    }

    /// <summary>Unlocks a license for the viewer; false when it is unknown or already held.</summary>
    public bool UnlockBusinessLicense(string licenseId)
    {
        if (string.IsNullOrWhiteSpace(licenseId) || !services.Data.BusinessLicenses.ContainsKey(licenseId))
            return false;

        var progression = services.ProgressScopes.GetForViewer();
        if (progression.UnlockedBusinessLicenseIds.Contains(licenseId, StringComparer.OrdinalIgnoreCase))
            return false;

        progression.UnlockedBusinessLicenseIds.Add(licenseId);
        // On each shop branch now holding the license, its shop cards get 1 XP: the smallest
        // positive grant, which lifts a licensed card to level one.
        foreach (var profile in services.Save.Current.ShopBranchProfiles.ToList())
            if (services.ProgressScopes.GetForBranch(profile.LocationName).UnlockedBusinessLicenseIds.Contains(licenseId, StringComparer.OrdinalIgnoreCase))
                services.ShopProfiles.AddExperienceForLicenses(new[] { licenseId }, 1, profile.LocationName);
        return true;
    }

    /// <summary>
    /// A pending free choice takes any license without payment and is used up. Otherwise only a
    /// license for sale can be bought, and only with its full price in the wallet.
    /// </summary>
    public bool TryPurchaseBusinessLicense(string licenseId, out string messageKey)
    {
        if (!services.Data.BusinessLicenses.TryGetValue(licenseId, out var license))
        {
            messageKey = "license.purchase.not_for_sale";
            return false;
        }

        if (IsBusinessLicenseUnlocked(license.Id))
        {
            messageKey = "license.purchase.already";
            return false;
        }

        var progression = services.ProgressScopes.GetForViewer();
        if (progression.FreeBusinessLicenseChoicePending)
        {
            progression.FreeBusinessLicenseChoicePending = false;
            UnlockBusinessLicense(license.Id);
            messageKey = "license.purchase.success";
            return true;
        }

        if (!license.CanPurchase)
        {
            messageKey = "license.purchase.not_for_sale";
            return false;
        }

        var cost = Math.Max(0, license.MoneyCost);
        if (Game1.player.Money < cost)
        {
            messageKey = "license.purchase.not_enough_money";
            return false;
        }

        Game1.player.Money -= cost;
        UnlockBusinessLicense(license.Id);
        messageKey = "license.purchase.success";
        return true;
    }

    /// <summary>
    /// Whether any license the viewer holds covers the category.
    /// </summary>
    private bool IsCategoryLicensed(CosItemCategory category)
    {
        var unlocked = services.ProgressScopes.GetForViewer().UnlockedBusinessLicenseIds;
        return services.Data.BusinessLicenses.Values.Any(license =>
            unlocked.Contains(license.Id, StringComparer.OrdinalIgnoreCase)
            && license.Categories.Any(name => Enum.TryParse(name, true, out CosItemCategory covered) && covered == category));
    }

    public void UnlockApp(string appId)
    {
        if (string.IsNullOrWhiteSpace(appId))
            return;

        var progression = services.ProgressScopes.GetForViewer();
        if (!progression.UnlockedAppIds.Contains(appId, StringComparer.OrdinalIgnoreCase))
            progression.UnlockedAppIds.Add(appId);
    }

    public void MarkTerminalReceived()
    {
        services.ProgressScopes.GetForViewer().TerminalReceived = true;
    }

    /// <summary>
    /// A mechanic is enabled for a branch when it is active there, else when it is active anywhere
    /// for the viewer.
    /// </summary>
    public bool IsMechanicEnabled(string mechanicId, string? locationName = null)
    {
        return string.IsNullOrWhiteSpace(locationName)
            ? services.ShopProfiles.IsMechanicActiveGlobally(mechanicId)
            : services.ShopProfiles.IsMechanicActiveInBranch(mechanicId, locationName);
    }

    /// <summary>Adds positive reviews to the viewer's count; the count never drops below zero.</summary>
    public void AddPositiveReviews(int count)
    {
        var progression = services.ProgressScopes.GetForViewer();
        progression.PositiveReviewCount = Math.Max(0, progression.PositiveReviewCount + count);
    }

    public void RememberEndingDayWeather()
    {
        var rain = Game1.isRaining || Game1.isLightning;
        services.Save.Current.PreviousDayWasRain = rain;
        services.ProgressScopes.GetForViewer().PreviousDayWasRain = rain;
    }

    // ---------------------------------------------------------------------------------------
    // Stocking
    // ---------------------------------------------------------------------------------------

    /// <summary>
    /// Whether the shelf takes one more unit of the item: a license covering its category is held,
    /// the shelf is a stock shelf with room, the item fits the shelf, and a single-item shelf holds no
    /// other item.
    /// </summary>
    public bool TryCanShelfAcceptItem(ShelfState shelf, CosItemDef? item)
    {
        if (item is null
            || !services.Data.Shelves.TryGetValue(shelf.ShelfDefId, out var shelfDef)
            || shelfDef.Capacity <= 0
            || IsRegister(shelfDef.Id)
            || !IsCategoryLicensed(item.Category))
            return false;

        if (!IsItemCompatibleWithShelf(shelfDef, item))
            return false;

        var slot = GetShelfSlot(shelf);
        if (slot.Quantity >= shelfDef.Capacity)
            return false;

        // A mixed shelf drawn in layers takes a unit only where its layout still fits one (a chilled bucket
        // or water barrel only while watered).
        if (shelfDef.StockMode.Equals("MixedItem", StringComparison.OrdinalIgnoreCase) && shelfDef.LayeredRender is not null)
            return services.ShelfStockRenderer.CanAddMixedItem(shelf, shelfDef, slot, item);

        return !shelfDef.StockMode.Equals("SingleItem", StringComparison.OrdinalIgnoreCase)
            || slot.Quantity <= 0
            || slot.Batches.All(batch => batch.ItemId.Equals(item.Id, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// An item listing shelf ids fits only those shelves; one listing none fits every shelf that
    /// allows its category.
    /// </summary>
    private static bool IsItemCompatibleWithShelf(ShelfDef shelfDef, CosItemDef item)
    {
        if (item.AllowedShelfIds.Length > 0)
            return item.AllowedShelfIds.Contains(shelfDef.Id, StringComparer.OrdinalIgnoreCase);

        return shelfDef.AllowedCategories.Contains(item.Category);
    }

    /// <summary>
    /// Moves as many units of the held stack as fit onto the shelf. The held stack shrinks by the
    /// units stocked and leaves the hand when it is used up.
    /// </summary>
    public bool TryStockShelfFromHeldItem(ShelfState shelf, CosItemDef item, Item heldItem)
    {
        var who = Game1.player;
        if (heldItem is null || heldItem.Stack <= 0)
            return false;

        var stocked = StockShelfUnitsFromItem(shelf, item, heldItem, heldItem.Stack);
        if (stocked <= 0)
        {
            Game1.playSound("cancel");
            return false;
        }

        heldItem.Stack -= stocked;
        if (heldItem.Stack <= 0 && who is not null)
            who.removeItemFromInventory(heldItem);

        Game1.playSound("coin");
        PersistShelfState(shelf);
        return true;
    }

    /// <summary>
    /// Adds up to <paramref name="quantity"/> units of the item to the shelf, as far as the shelf
    /// accepts them; the source item itself is not changed. Returns the units added. The units
    /// join a batch they are merge-compatible with (ShelfStockAlgorithms.AreMergeCompatible: same
    /// item, day, quality, price, temperature, source, tags and snapshot), else stay a new batch.
    /// </summary>
    private int StockShelfUnitsFromItem(ShelfState shelf, CosItemDef item, Item source, int quantity)
    {
        if (quantity <= 0 || !TryCanShelfAcceptItem(shelf, item) || !services.Promotions.CanStockItem(item, source) || !services.Data.Shelves.TryGetValue(shelf.ShelfDefId, out var shelfDef))
            return 0;

        var slot = GetShelfSlot(shelf);
        var units = 1;

        var today = Game1.Date.TotalDays;
        var valueTagIds = ReadStoredValueTagsFromItem(source);
        var valueTagData = ReadValueTagDataFromItem(source);
        var stockedDay = TryReadModDataInt(source, "bratelio.COS.StockedDay", out var storedDay) && storedDay >= 0 ? storedDay : today;
        var shelfLifeDays = TryReadPositiveModDataInt(source, "bratelio.COS.ShelfLifeDays", out var storedLife) ? storedLife : Math.Max(1, item.ShelfLifeDays);
        // Items whose exact state matters (preserves, dyed clothes, tagged goods...) keep a
        // snapshot so the customer gets the very same item.
        var snapshot = CaptureExactItemSnapshot(source);
        var needsSnapshot = source is not SObject || source.modData.Count > 0;
        slot.Batches.Add(new ShelfStockBatchState
        {
            ItemId = item.Id,
            Quantity = units,
            Price = CreateDefaultPriceState(item, source),
            ReceivedDay = today,
            StockedDay = stockedDay,
            ShelfLifeDays = shelfLifeDays,
            RecommendedTemperature = item.RecommendedTemperature,
            StoredTemperature = shelfDef.StorageTemperature,
            Quality = source.Quality,
            SourceTag = ReadModDataString(source, SourceTagModDataKey, ""),
            PreserveType = source is SObject { preserve.Value: { } preserve } ? preserve.ToString() : "",
            PreservedItemId = source is SObject preserved ? preserved.preservedParentSheetIndex.Value ?? "" : "",
            ValueTagIds = valueTagIds.ToList(),
            ValueTagData = new Dictionary<string, string>(valueTagData, StringComparer.OrdinalIgnoreCase),
            ItemSnapshot = needsSnapshot ? StorageBagAlgorithms.Clone(snapshot) : null
        });
        var added = slot.Batches[^1];
        while (units < quantity && TryCanShelfAcceptItem(shelf, item))
            added.Quantity = ++units;

        // Each stocked batch is a shelf-placed object: the shop types accepting its category claim
        // 1 XP for it once (the smallest grant, which lifts a licensed card to level one).
        ShelfStockAlgorithms.CoalesceMergeCompatibleBatches(slot.Batches);
        var stockedBatch = slot.Batches.Contains(added) ? added : slot.Batches.First(batch => ShelfStockAlgorithms.AreMergeCompatible(batch, added));
        services.ShopProfiles.ClaimShelfExperience(shelf.LocationName, services.Data.ShopTypes.Values
            .Where(shopType => shopType.AcceptedCategories.Contains(item.Category))
            .Select(shopType => (shopType.Id, stockedBatch.BatchId, 1)));
        services.Promotions.RecordStockedItem(item, source, units);
        services.Contracts.RecordStockedItem(item, shelf, shelfDef, stockedBatch, units);
        GetShelfSlot(shelf);
        shelfHudEntryCache.Remove(shelf.InstanceId);
        return units;
    }

    /// <summary>
    /// A game item of <paramref name="quantity"/> units of the batch: its exact snapshot when it
    /// has one, else a fresh item of the batch's quality carrying its value tags.
    /// </summary>
    private Item? CreateShelfBatchItem(ShelfStockBatchState batch, CosItemDef item, int quantity)
    {
        Item? created = batch.ItemSnapshot is not null
            ? CreateExactItemSnapshotItem(batch.ItemSnapshot)
            : ItemRegistry.Create(
                !string.IsNullOrWhiteSpace(item.QualifiedItemId) ? item.QualifiedItemId : ItemRegistry.QualifyItemId(item.StardewObjectId),
                1,
                batch.Quality,
                allowNull: true);
        if (created is null)
            return null;

        created.Stack = Math.Max(1, quantity);
        created.Quality = batch.Quality;
        if (batch.ItemSnapshot is null)
        {
            ApplyValueTagsModData(created, batch.ValueTagIds, batch.ValueTagData);
            ApplyValueTagDataModData(created, batch.ValueTagData);
        }

        return created;
    }

    /// <summary>
    /// Takes one unit of the batch (the first batch with stock when none is named) off the shelf
    /// into the player's inventory. Nothing moves when the inventory is full.
    /// </summary>
    public bool TryReturnOneFromShelfToPlayer(ShelfState shelf, string? batchId = null, Farmer? who = null)
    {
        who ??= Game1.player;
        if (who is null)
            return false;

        var slot = GetShelfSlot(shelf);
        var batch = string.IsNullOrWhiteSpace(batchId)
            ? slot.Batches.FirstOrDefault(candidate => candidate.Quantity > 0)
            : slot.Batches.FirstOrDefault(candidate => candidate.Quantity > 0 && candidate.BatchId.Equals(batchId, StringComparison.OrdinalIgnoreCase));
        if (batch is null || !TryResolveStockItemDef(batch.ItemId, out var item) || item is null)
            return false;

        var unit = CreateShelfBatchItem(batch, item, 1);
        if (unit is null || !who.addItemToInventoryBool(unit))
        {
            Game1.playSound("cancel");
            return false;
        }

        batch.Quantity--;
        GetShelfSlot(shelf);
        RefreshShelfRuntimeState(shelf);
        PersistShelfState(shelf);
        Game1.playSound("pickUpItem");
        return true;
    }

    /// <summary>
    /// A water-barrel or chilled-bucket shelf is watered for the day it was filled.
    /// </summary>
    public bool IsShelfWatered(ShelfState shelf)
    {
        return shelf.CustomFlags.TryGetValue(ShelfWateredDayFlag, out var raw)
            && int.TryParse(raw, out var day)
            && day == Game1.Date.TotalDays;
    }

    private static bool IsWaterableShelf(ShelfDef shelfDef)
    {
        var mode = shelfDef.LayeredRender?.RenderMode ?? "";
        return mode.Equals("WaterBarrelShelf", StringComparison.OrdinalIgnoreCase)
            || mode.Equals("ChilledBucket", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Watering a waterable shelf marks it watered for today and uses one unit of the can's water.
    /// </summary>
    public bool TryFillWaterableShelfFromWateringCan(GameLocation location, Vector2 tile, WateringCan can)
    {
        if (!TryFindPlacedShelfByInteractionPoint(location, new Point((int)tile.X, (int)tile.Y), out var shelf, out _, out var shelfDef, new Point((int)tile.X * Game1.tileSize + Game1.tileSize / 2, (int)tile.Y * Game1.tileSize + Game1.tileSize / 2))
            || shelf is null
            || shelfDef is null
            || !IsWaterableShelf(shelfDef)
            || can.WaterLeft <= 0)
            return false;

        if (IsShelfWatered(shelf))
            return true;

        can.WaterLeft--;
        shelf.CustomFlags[ShelfWateredDayFlag] = Game1.Date.TotalDays.ToString(System.Globalization.CultureInfo.InvariantCulture);
        RefreshShelfRuntimeState(shelf);
        PersistShelfState(shelf);
        return true;
    }

    // ---------------------------------------------------------------------------------------
    // Actions on placed shelves
    // ---------------------------------------------------------------------------------------

    private static bool IsShelfWithinRange(ShelfState shelf, Farmer? who, int rangeTiles)
    {
        if (who is null)
            return false;
        if (who.currentLocation is { } current && !current.NameOrUniqueName.Equals(shelf.LocationName, StringComparison.OrdinalIgnoreCase))
            return false;

        var player = who.TilePoint;
        return Math.Abs(player.X - shelf.TileX) <= rangeTiles && Math.Abs(player.Y - shelf.TileY) <= rangeTiles;
    }

    private bool IsShelfWithinPlayerInteractionRange(ShelfState shelf, Farmer who)
    {
        var footprint = GetShelfFootprintTiles(shelf);
        var grown = new Rectangle(footprint.X - ShelfInteractionRangeTiles, footprint.Y - ShelfInteractionRangeTiles, footprint.Width + 2 * ShelfInteractionRangeTiles, footprint.Height + 2 * ShelfInteractionRangeTiles);
        return who is not null
            && (who.currentLocation is null || who.currentLocation.NameOrUniqueName.Equals(shelf.LocationName, StringComparison.OrdinalIgnoreCase))
            && grown.Contains(who.TilePoint);
    }

    private bool IsShelfWithinCommandInteractionRange(ShelfState shelf, Farmer who)
    {
        return IsShelfWithinRange(shelf, who, ShelfCommandInteractionRangeTiles);
    }

    /// <summary>
    /// An action on a placed shelf object: the held item is stocked when the shelf takes it; else
    /// the first action shows the shelf's HUD and a second one opens the stocking menu.
    /// Registers and other fixtures without capacity take no action here; poster racks and the gift
    /// box counter go to their own handlers.
    /// </summary>
    public bool TryHandleObjectAction(GameLocation location, Vector2 tile, SObject obj, Farmer who)
    {
        if (services.Posters.TryHandleRackObjectAction(location, tile, obj, who))
            return true;

        if (!TryGetShelfDef(obj, out var shelfDef) || shelfDef is null)
            return false;

        var shelf = GetOrCreateShelfState(location, tile, obj, shelfDef);
        if (shelf is not null && services.GiftBoxes.TryHandleCounterAction(shelf, who))
            return true;

        if (shelf is null || shelfDef.Capacity <= 0 || IsRegister(shelfDef.Id))
            return false;

        if (!who.IsLocalPlayer)
            return false;

        if (who.CurrentItem is { } held
            && TryGetItemDefFromItem(held, out var heldDef)
            && heldDef is not null
            && TryCanShelfAcceptItem(shelf, heldDef))
            return TryStockShelfFromHeldItem(shelf, heldDef, held);

        if (selectedShelfInstanceId.Equals(shelf.InstanceId, StringComparison.OrdinalIgnoreCase))
        {
            Game1.activeClickableMenu = new ShelfStockingMenu(services, shelf);
            return true;
        }

        selectedShelfInstanceId = shelf.InstanceId;
        selectedShelfScrollOffset = 0;
        selectedShelfBatchId = "";
        selectedShelfInventoryOpen = false;
        return true;
    }

    /// <summary>A furniture shelf is handled like a placed shelf object.</summary>
    public bool TryHandleFurnitureAction(Furniture furniture)
    {
        if (furniture.Location is not { } location || !TryGetShelfDef(furniture, out _))
            return false;

        return TryHandleObjectAction(location, furniture.TileLocation, furniture, Game1.player);
    }

    // ---------------------------------------------------------------------------------------
    // Placement and removal
    // ---------------------------------------------------------------------------------------

    /// <summary>
    /// Before a placement: remembers the object so the shelf placed from it takes the pending
    /// register facing.
    /// </summary>
    public void PrepareShelfPlacement(SObject obj)
    {
        pendingShelfPlacementObject = TryGetShelfDef(obj, out _) ? obj : null;
    }

    /// <summary>
    /// Wall shelves are furniture: they go to the location's furniture on the wall tile instead
    /// of the objects. Other shelves use the game's own placement.
    /// </summary>
    public bool TryPlaceWallShelfObject(SObject obj, GameLocation location, int x, int y, Farmer who)
    {
        if (!TryGetShelfDef(obj, out var shelfDef)
            || shelfDef is null
            || obj is not Furniture furniture
            || !(shelfDef.LayeredRender?.RenderMode.Equals("WallShelfRows", StringComparison.OrdinalIgnoreCase) == true
                || shelfDef.LayeredRender?.RenderMode.Equals("LargeWallShelfRows", StringComparison.OrdinalIgnoreCase) == true))
            return false;

        var tile = new Vector2(x / Game1.tileSize, y / Game1.tileSize);
        if (!location.isTileOnMap(tile) || location.GetFurnitureAt(tile) is not null || WouldShelfPlacementCollide(location, tile, shelfDef))
            return false;

        furniture.TileLocation = tile;
        furniture.Location = location;
        location.furniture.Add(furniture);
        HandleShelfPlaced(furniture, location, x, y, true);
        return true;
    }

    /// <summary>
    /// After a placement: a shelf object placed successfully gets its state (restored from the
    /// snapshot it carries), a register the pending facing.
    /// </summary>
    public void HandleShelfPlaced(SObject obj, GameLocation location, int x, int y, bool placed)
    {
        var prepared = pendingShelfPlacementObject;
        pendingShelfPlacementObject = null;
        if (!placed || !TryGetShelfDef(obj, out var shelfDef) || shelfDef is null)
            return;

        var tile = obj.TileLocation;
        if (tile == Vector2.Zero && (x != 0 || y != 0))
            tile = new Vector2(x / Game1.tileSize, y / Game1.tileSize);

        var shelf = GetOrCreateShelfState(location, tile, obj, shelfDef);
        if (shelf is null)
            return;

        if (IsRegister(shelfDef.Id) && ReferenceEquals(prepared, obj))
            shelf.FacingDirection = pendingRegisterFacingDirection;

        placedShelfRenderIndexDirty = true;
        PersistShelfState(shelf);
    }

    public void PrepareShelfRemovalActor(SObject obj, Farmer? who)
    {
        pendingShelfRemovalActors[obj] = who;
    }

    /// <summary>
    /// A shelf object leaving its tile takes its state with it: the snapshot goes onto the object
    /// and the shelf leaves the save, so placing the object again restores its stock.
    /// </summary>
    public void HandleObjectRemoved(SObject obj)
    {
        pendingShelfRemovalActors.Remove(obj, out var actor);
        if (!TryGetShelfDef(obj, out _)
            || !obj.modData.TryGetValue(ShelfInstanceModDataKey, out var instanceId)
            || string.IsNullOrWhiteSpace(instanceId))
            return;

        var shelves = services.Save.Current.Shelves;
        var shelf = shelves.FirstOrDefault(candidate => candidate.InstanceId.Equals(instanceId, StringComparison.OrdinalIgnoreCase));
        if (shelf is null)
            return;

        services.GiftBoxes.HandlePackagingStationRemoved(shelf, obj, obj.TileLocation, obj.Location, actor ?? Game1.player);
        WriteShelfSnapshot(obj, shelf);
        shelves.Remove(shelf);
        services.Monitor.Log(
            $"COS shelf picked up: shelf={shelf.ShelfDefId}, instance={shelf.InstanceId[..Math.Min(8, shelf.InstanceId.Length)]}, location={shelf.LocationName}, quantity={shelf.Quantity}, by={actor?.Name ?? "unknown"}",
            LogLevel.Trace);
        shelfHudEntryCache.Remove(shelf.InstanceId);
        if (selectedShelfInstanceId.Equals(shelf.InstanceId, StringComparison.OrdinalIgnoreCase))
            TryCloseShelfHud();
        placedShelfRenderIndexDirty = true;
    }

    /// <summary>
    /// Objects added or removed by another player: added shelves get their state, removed ones
    /// leave the placed-shelf index.
    /// </summary>
    public void HandleSynchronizedObjectListChanged(GameLocation location, IEnumerable<KeyValuePair<Vector2, SObject>> added, IEnumerable<KeyValuePair<Vector2, SObject>> removed)
    {
        foreach (var pair in added)
        {
            if (TryGetShelfDef(pair.Value, out var shelfDef) && shelfDef is not null)
                GetOrCreateShelfState(location, pair.Key, pair.Value, shelfDef);
        }

        if (removed.Any(pair => TryGetShelfDef(pair.Value, out _)))
            placedShelfRenderIndexDirty = true;
    }

    /// <summary>
    /// A shelf the game refused only because the tile is out of the player's reach can still be
    /// placed on any tile of the current location the game's placement check allows apart from reach.
    /// </summary>
    public bool CanPlaceShelfHereIgnoringDistance(GameLocation location, Item item, int x, int y, Farmer who, bool showError)
    {
        if (!TryGetShelfDef(item, out var shelfDef) || shelfDef is null || who is null || !ReferenceEquals(who.currentLocation ?? location, location))
            return false;

        var tile = new Vector2(x / Game1.tileSize, y / Game1.tileSize);
        return location.CanItemBePlacedHere(tile)
            && !WouldShelfPlacementCollide(location, tile, shelfDef);
    }

    // ---------------------------------------------------------------------------------------
    // Shelf HUD
    // ---------------------------------------------------------------------------------------

    private static Point GetUiMouse() => Game1.getMousePosition(true);

    /// <summary>
    /// The world pixel under the cursor when it lies on the tile, else the tile's centre.
    /// </summary>
    private static Point GetWorldMousePoint(Point tile)
    {
        var mouse = Game1.getMousePosition(true);
        var world = new Point(mouse.X + Game1.viewport.X, mouse.Y + Game1.viewport.Y);
        var tileRect = new Rectangle(tile.X * Game1.tileSize, tile.Y * Game1.tileSize, Game1.tileSize, Game1.tileSize);
        return tileRect.Contains(world) ? world : tileRect.Center;
    }

    /// <summary>
    /// The shelf whose HUD is shown: the selected shelf while it is placed in the player's
    /// location and within command range. A shelf out of reach closes its HUD.
    /// </summary>
    private ShelfState? GetActiveShelfForHud()
    {
        if (string.IsNullOrWhiteSpace(selectedShelfInstanceId))
            return null;

        var shelf = GetPlacedShelfByInstanceId(selectedShelfInstanceId);
        if (shelf is null
            || Game1.currentLocation is null
            || !shelf.LocationName.Equals(Game1.currentLocation.NameOrUniqueName, StringComparison.OrdinalIgnoreCase)
            || !IsShelfWithinCommandInteractionRange(shelf, Game1.player))
        {
            TryCloseShelfHud();
            return null;
        }

        return shelf;
    }

    private bool IsShelfInventoryOpen(ShelfState shelf)
    {
        return selectedShelfInventoryOpen && selectedShelfInstanceId.Equals(shelf.InstanceId, StringComparison.OrdinalIgnoreCase);
    }

    private static int GetShelfHudVisibleRowCount() => ShelfHudVisibleRows;

    /// <summary>
    /// The HUD panel in UI pixels: centred above the shelf and kept on screen.
    /// </summary>
    private Rectangle GetShelfHudRect(ShelfState shelf)
    {
        var bounds = services.Data.Shelves.TryGetValue(shelf.ShelfDefId, out var shelfDef) && TryGetLocationByName(shelf.LocationName) is { } location
            ? GetPlacedShelfRenderBounds(location, shelf, shelfDef)
            : new Rectangle(shelf.TileX * Game1.tileSize, shelf.TileY * Game1.tileSize, Game1.tileSize, Game1.tileSize);
        var local = Game1.GlobalToLocal(Game1.viewport, new Vector2(bounds.Center.X, bounds.Top));
        // One row more for the shelf's traffic line when it has one.
        var height = ShelfHudHeaderHeight + ShelfHudRowHeight * (services.Customers.GetShelfTrafficHudText(shelf).Length > 0 ? 2 : 1);
        var x = (int)local.X - ShelfHudWidth / 2;
        var y = (int)local.Y - height - 8;
        x = Math.Clamp(x, 8, Math.Max(8, Game1.uiViewport.Width - ShelfHudWidth - 8));
        y = Math.Clamp(y, 8, Math.Max(8, Game1.uiViewport.Height - height - 8));
        return new Rectangle(x, y, ShelfHudWidth, height);
    }

    /// <summary>
    /// The list of batches beside the panel, on the right when it fits, else on the left.
    /// </summary>
    private Rectangle GetShelfHudDetailRect(ShelfState shelf, IReadOnlyList<ShelfHudEntry> entries)
    {
        var hud = GetShelfHudRect(shelf);
        var rows = Math.Clamp(entries.Count, 1, GetShelfHudVisibleRowCount());
        var height = 32 + rows * ShelfHudRowHeight;
        var x = hud.Right + 8;
        if (x + ShelfHudDetailWidth > Game1.uiViewport.Width - 8)
            x = Math.Max(8, hud.Left - ShelfHudDetailWidth - 8);
        var y = Math.Clamp(hud.Top, 8, Math.Max(8, Game1.uiViewport.Height - height - 8));
        return new Rectangle(x, y, ShelfHudDetailWidth, height);
    }

    /// <summary>
    /// One row per batch with stock, cached while the store index, day and time stay the same.
    /// </summary>
    private List<ShelfHudEntry> GetShelfHudEntries(ShelfState shelf)
    {
        var storeVersion = services.ShopSimulation.StoreIndex.Version;
        var day = Game1.Date.TotalDays;
        var time = Game1.timeOfDay;
        if (shelfHudEntryCache.TryGetValue(shelf.InstanceId, out var cached)
            && cached.StoreIndexVersion == storeVersion
            && cached.Day == day
            && cached.Time == time)
            return cached.Entries;

        var entries = new List<ShelfHudEntry>();
        foreach (var (batch, item) in EnumerateShelfBatches(shelf))
        {
            var displayItem = CreateShelfBatchItem(batch, item, batch.Quantity);
            entries.Add(new ShelfHudEntry
            {
                Batch = batch,
                Item = item,
                DisplayName = displayItem?.DisplayName is { Length: > 0 } name ? name : GetItemDisplayName(item),
                CategoryName = displayItem?.getCategoryName() ?? "",
                CategoryColor = displayItem?.getCategoryColor() ?? Color.Black,
                DisplayItem = displayItem,
                IconItem = displayItem ?? VanillaItemIcon.Create(item)
            });
        }

        shelfHudEntryCache[shelf.InstanceId] = new ShelfHudEntryCache(storeVersion, day, time, entries);
        return entries;
    }

    /// <summary>
    /// A click on the panel opens or closes the batch list; a click on a row selects its batch.
    /// Clicks elsewhere are left to the game.
    /// </summary>
    public bool TryHandleWorldHudClick()
    {
        var shelf = GetActiveShelfForHud();
        if (shelf is null)
            return false;

        var mouse = GetUiMouse();
        if (GetShelfHudRect(shelf).Contains(mouse))
        {
            selectedShelfInventoryOpen = !selectedShelfInventoryOpen;
            selectedShelfScrollOffset = 0;
            Game1.playSound("smallSelect");
            return true;
        }

        if (!IsShelfInventoryOpen(shelf))
            return false;

        var entries = GetShelfHudEntries(shelf);
        var detail = GetShelfHudDetailRect(shelf, entries);
        if (!detail.Contains(mouse))
            return false;

        var row = (mouse.Y - detail.Top - 16) / ShelfHudRowHeight + selectedShelfScrollOffset;
        if (row >= 0 && row < entries.Count)
        {
            var batchId = entries[row].Batch.BatchId;
            selectedShelfBatchId = selectedShelfBatchId.Equals(batchId, StringComparison.OrdinalIgnoreCase) ? "" : batchId;
            Game1.playSound("smallSelect");
        }

        return true;
    }

    /// <summary>Marks the selected shelf in the world with a frame around its drawn bounds.</summary>
    public void DrawWorldHud(SpriteBatch b)
    {
        var shelf = GetActiveShelfForHud();
        if (shelf is null
            || !services.Data.Shelves.TryGetValue(shelf.ShelfDefId, out var shelfDef)
            || TryGetLocationByName(shelf.LocationName) is not { } location)
            return;

        var bounds = GetPlacedShelfRenderBounds(location, shelf, shelfDef);
        var local = Game1.GlobalToLocal(Game1.viewport, new Vector2(bounds.X, bounds.Y));
        var frame = new Rectangle((int)local.X, (int)local.Y, bounds.Width, bounds.Height);
        var color = (TryParseColor(shelfDef.CategoryColor, out var parsed) ? parsed : Color.White) * 0.8f;
        const int thickness = 3;
        b.Draw(Game1.staminaRect, new Rectangle(frame.Left, frame.Top, frame.Width, thickness), color);
        b.Draw(Game1.staminaRect, new Rectangle(frame.Left, frame.Bottom - thickness, frame.Width, thickness), color);
        b.Draw(Game1.staminaRect, new Rectangle(frame.Left, frame.Top, thickness, frame.Height), color);
        b.Draw(Game1.staminaRect, new Rectangle(frame.Right - thickness, frame.Top, thickness, frame.Height), color);
    }

    /// <summary>
    /// The panel (shelf name, stock against capacity and the shelf's traffic line) and, when open, the batch list with the
    /// selected batch's details.
    /// </summary>
    public void DrawScreenHud(SpriteBatch b)
    {
        var shelf = GetActiveShelfForHud();
        if (shelf is null || !services.Data.Shelves.TryGetValue(shelf.ShelfDefId, out var shelfDef))
            return;

        var hud = GetShelfHudRect(shelf);
        IClickableMenu.drawTextureBox(b, hud.X, hud.Y, hud.Width, hud.Height, Color.White);
        UiText.DrawBounded(b, Game1.smallFont, I18n.Get(shelfDef.NameKey), new Rectangle(hud.X + 20, hud.Y + 12, hud.Width - 40, 32), Game1.textColor);
        var slot = GetShelfSlot(shelf);
        UiText.DrawBounded(
            b,
            Game1.smallFont,
            I18n.Get("shelf.hud.stock", new { quantity = slot.Quantity, capacity = Math.Max(0, shelfDef.Capacity) }),
            new Rectangle(hud.X + 20, hud.Y + ShelfHudHeaderHeight - 8, hud.Width - 40, ShelfHudRowHeight - 8),
            Game1.textColor,
            0.86f);
        var traffic = services.Customers.GetShelfTrafficHudText(shelf);
        if (traffic.Length > 0)
            UiText.DrawBounded(b, Game1.smallFont, traffic, new Rectangle(hud.X + 20, hud.Y + ShelfHudHeaderHeight - 8 + ShelfHudRowHeight, hud.Width - 40, ShelfHudRowHeight - 8), Game1.textColor, 0.86f);

        if (!IsShelfInventoryOpen(shelf))
            return;

        var entries = GetShelfHudEntries(shelf);
        var detail = GetShelfHudDetailRect(shelf, entries);
        IClickableMenu.drawTextureBox(b, detail.X, detail.Y, detail.Width, detail.Height, Color.White);
        if (entries.Count == 0)
        {
            UiText.DrawBounded(b, Game1.smallFont, I18n.Get("shelf.hud.empty"), new Rectangle(detail.X + 20, detail.Y + 16, detail.Width - 40, ShelfHudRowHeight), Game1.textColor, 0.86f);
            return;
        }

        var maxOffset = Math.Max(0, entries.Count - GetShelfHudVisibleRowCount());
        selectedShelfScrollOffset = Math.Clamp(selectedShelfScrollOffset, 0, maxOffset);
        var visible = entries.Skip(selectedShelfScrollOffset).Take(GetShelfHudVisibleRowCount()).ToList();
        for (var i = 0; i < visible.Count; i++)
        {
            var entry = visible[i];
            var row = new Rectangle(detail.X + 16, detail.Y + 16 + i * ShelfHudRowHeight, detail.Width - 32, ShelfHudRowHeight);
            if (entry.Batch.BatchId.Equals(selectedShelfBatchId, StringComparison.OrdinalIgnoreCase))
                b.Draw(Game1.staminaRect, row, Color.Wheat * 0.6f);
            if (entry.IconItem is { } icon)
                icon.drawInMenu(b, new Vector2(row.X - 8, row.Y - 10), 0.6f, 1f, 0.88f, StackDrawType.Hide, Color.White, false);
            var price = entry.Batch.Price.CustomPrice > 0 ? entry.Batch.Price.CustomPrice : entry.Batch.Price.MarketPrice;
            UiText.DrawBounded(b, Game1.smallFont, entry.DisplayName, new Rectangle(row.X + 44, row.Y, row.Width - 140, row.Height), entry.CategoryColor == Color.Black ? Game1.textColor : entry.CategoryColor, 0.8f);
            UiText.DrawBounded(b, Game1.smallFont, I18n.Get("shelf_stock.slot_info", new { quantity = entry.Batch.Quantity, price }), new Rectangle(row.Right - 96, row.Y, 96, row.Height), Game1.textColor, 0.7f, 0.55f, UiTextAlignment.Right);
        }

        var selected = entries.FirstOrDefault(entry => entry.Batch.BatchId.Equals(selectedShelfBatchId, StringComparison.OrdinalIgnoreCase));
        if (selected is not null)
        {
            var lines = new List<ShelfHudDetailLine>
            {
                new(selected.DisplayName, Game1.textColor, 0.86f),
                new(selected.CategoryName, selected.CategoryColor, 0.7f)
            };
            var freshness = GetShelfLifeState(selected.Batch, selected.Item!);
            if (!string.IsNullOrWhiteSpace(freshness))
                lines.Add(new ShelfHudDetailLine(freshness, Game1.textColor, 0.7f));

            var y = detail.Bottom + 8;
            var height = 24 + lines.Count * 30;
            IClickableMenu.drawTextureBox(b, detail.X, y, detail.Width, height, Color.White);
            for (var i = 0; i < lines.Count; i++)
                UiText.DrawBounded(b, Game1.smallFont, lines[i].Text, new Rectangle(detail.X + 20, y + 12 + i * 30, detail.Width - 40, 30), lines[i].Color, lines[i].Scale);
        }
    }

    /// <summary>
    /// Stands in for a layered shelf whose drawing failed: a red frame over its tile, so the
    /// problem is visible.
    /// </summary>
    private static void DrawLayeredShelfError(SpriteBatch b, int x, int y, float alpha)
    {
        var local = Game1.GlobalToLocal(Game1.viewport, new Vector2(x * Game1.tileSize, y * Game1.tileSize - Game1.tileSize));
        b.Draw(Game1.staminaRect, new Rectangle((int)local.X, (int)local.Y, Game1.tileSize, Game1.tileSize * 2), Color.Red * (0.45f * alpha));
    }

    // ---------------------------------------------------------------------------------------
    // Caches and warm-up
    // ---------------------------------------------------------------------------------------

    /// <summary>Data or textures changed: every cache built from them is dropped.</summary>
    public void InvalidateContentCaches()
    {
        itemDefsByQualifiedId = null;
        dynamicStockItemDefs.Clear();
        marketFamilyResolutionCache.Clear();
        shelfHudEntryCache.Clear();
        placedShelfRenderIndexDirty = true;
    }

    /// <summary>A map changed: the placed-shelf index is rebuilt.</summary>
    public void InvalidateMapContentCaches()
    {
        shelfHudEntryCache.Clear();
        placedShelfRenderIndexDirty = true;
    }

    /// <summary>Back at the title: nothing of the last save stays cached or selected.</summary>
    public void ResetPerSaveCaches()
    {
        InvalidateContentCaches();
        shelfInstanceIndex.Clear();
        shelfInstanceIndexSource = null;
        shelfInstanceIndexCount = -1;
        placedShelfRenderIndex.Clear();
        shelfSnapshotCache.Clear();
        selectedShelfInstanceId = "";
        selectedShelfBatchId = "";
        selectedShelfScrollOffset = 0;
        selectedShelfInventoryOpen = false;
        pendingRegisterFacingDirection = 2;
        pendingShelfPlacementObject = null;
        pendingShelfRemovalActors.Clear();
        interactionCacheWarmupLocations = new List<string>();
        interactionCacheWarmupLocationIndex = -1;
    }

    /// <summary>
    /// Queues the locations with shelves for warming the interaction caches, one location a tick.
    /// A warm-up under way is only restarted when forced.
    /// </summary>
    public void StartInteractionCacheWarmup(bool force = false)
    {
        if (!force && interactionCacheWarmupLocationIndex >= 0 && interactionCacheWarmupLocationIndex < interactionCacheWarmupLocations.Count)
            return;

        interactionCacheWarmupLocations = services.Save.Current.Shelves
            .Select(shelf => shelf.LocationName)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        interactionCacheWarmupLocationIndex = 0;
        placedShelfRenderIndexDirty = true;
    }

    public void UpdateInteractionCacheWarmup()
    {
        if (!Context.IsWorldReady || interactionCacheWarmupLocationIndex < 0 || interactionCacheWarmupLocationIndex >= interactionCacheWarmupLocations.Count)
            return;

        var locationName = interactionCacheWarmupLocations[interactionCacheWarmupLocationIndex++];
        EnsurePlacedShelfCollisionIndex();
        foreach (var shelf in services.Save.Current.Shelves.Where(shelf => shelf.LocationName.Equals(locationName, StringComparison.OrdinalIgnoreCase)).ToList())
        {
            foreach (var batch in GetShelfSlot(shelf).Batches)
                TryResolveStockItemDef(batch.ItemId, out _);
        }
    }

    // ---------------------------------------------------------------------------------------
    // Takeout bags
    // ---------------------------------------------------------------------------------------

    public static bool IsTakeoutBag(Item? item)
    {
        if (item is null)
            return false;

        var qualifiedId = item.QualifiedItemId;
        if (qualifiedId.Equals(DefaultTakeoutBagQualifiedItemId, StringComparison.OrdinalIgnoreCase))
            return true;

        return ServiceHub.Active?.Data.TakeoutRules.Values.Any(rules =>
            rules.DefaultBagQualifiedItemId.Equals(qualifiedId, StringComparison.OrdinalIgnoreCase)
            || rules.BagSlotCapacities.ContainsKey(qualifiedId)) == true;
    }

    /// <summary>Whether a takeout bag holds at least one item.</summary>
    public static bool HasTakeoutBagContents(Item? item)
    {
        if (!IsTakeoutBag(item) || !item!.modData.TryGetValue(TakeoutBagStateModDataKey, out var json) || string.IsNullOrWhiteSpace(json))
            return false;

        try
        {
            var state = JsonSerializer.Deserialize<TakeoutBagStateV1>(json, TakeoutBagJsonOptions);
            return state?.Slots?.Any(slot => slot is not null && slot.Count > 0) == true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// The item a takeout order shows for a menu batch: its exact snapshot, else a fresh item of
    /// the batch.
    /// </summary>
    public Item? CreateTakeoutOrderDisplayItem(ShelfStockBatchState? batch)
    {
        if (batch is null || !TryResolveStockItemDef(batch.ItemId, out var item) || item is null)
            return null;

        return CreateShelfBatchItem(batch, item, 1);
    }

    // ---------------------------------------------------------------------------------------
    // Gift boxes, tags, likes and exhibitions
    // ---------------------------------------------------------------------------------------

    /// <summary>
    /// Two gift boxes bundle into one stack only when their contents (name, box type, value tags
    /// and data) are the same.
    /// </summary>
    public static bool CanBundle(Item first, Item second)
    {
        var giftBoxes = ServiceHub.Active?.GiftBoxes;
        string firstIdentity = "", secondIdentity = "";
        bool firstIsBox = giftBoxes?.TryGetStackIdentity(first, out firstIdentity) == true;
        bool secondIsBox = giftBoxes?.TryGetStackIdentity(second, out secondIdentity) == true;
        return firstIsBox == secondIsBox && firstIdentity == secondIdentity;
    }

    /// <summary>
    /// The inherited combined multiplier an item carries (a gift box built from tagged goods); it
    /// replaces the per-tag multipliers.
    /// </summary>
    public bool TryGetInheritedCombinedMultiplier(IEnumerable<string> valueTagIds, IReadOnlyDictionary<string, string> valueTagData, out decimal multiplier)
    {
        return TryReadInheritedValueTagMultiplier(valueTagIds, valueTagData, out multiplier);
    }

    /// <summary>The value tags of an item that the player can see, in the item's order.</summary>
    public IReadOnlyList<string> GetResolvedVisibleTags(Item item)
    {
        return GetItemValueTagIds(item)
            .Where(IsValueTagRecognizedByCurrentPlayer)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>Whether the villager loves or likes the batch's item as a gift.</summary>
    public bool IsShelfBatchLikedByNpc(NPC npc, ShelfStockBatchState batch, CosItemDef item)
    {
        var probe = CreateShelfBatchItem(batch, item, 1);
        if (probe is null)
            return false;

        var taste = npc.getGiftTasteForThisItem(probe);
        return taste == NPC.gift_taste_love || taste == NPC.gift_taste_like;
    }

    /// <summary>
    /// The fees of one visit to an exhibit: the entry fee from its price with its value tags
    /// (produce: the price plus 20 a day it has been expired; other exhibits: a quarter of it),
    /// and what its age adds on top (the antique shop's bonus and the visit tip per decade).
    /// </summary>
    public (int EntryFee, int WholeEntryFee) GetExhibitionVisitFeeBreakdown(ShelfStockBatchState batch, CosItemDef item, string? locationName)
    {
        var basePrice = batch.Price.CustomPrice > 0
            ? batch.Price.CustomPrice
            : Math.Max(1, GetCurrentShelfMarketPrice(batch));
        var taggedPrice = Math.Max(basePrice, ApplyBaseValueTagPrice(basePrice, batch.ValueTagIds, batch.ValueTagData, locationName ?? ""));
        var entryFee = IsProduceCategory(item.Category)
            ? AntiqueAgeAlgorithms.CalculateProduceExhibitionFee(taggedPrice, GetBatchExpiredShelfLifeDays(batch, item))
            : AntiqueAgeAlgorithms.CalculateMineralExhibitionFee(taggedPrice);
        var age = GetAgeYears(batch, item);
        var multiplierPerDecade = services.ShopProfiles.GetAntiqueVisitFeeMultiplierPerDecade(locationName ?? "");
        return (entryFee, AntiqueAgeAlgorithms.CalculateVisitAgeBonus(entryFee, age, 1, multiplierPerDecade) + AntiqueAgeAlgorithms.CalculateVisitAgeTip(age, 1));
    }

    /// <summary>
    /// The first artifact set whose every required item is on display (with stock) on the shelf.
    /// </summary>
    public bool TryGetDisplayedArtifactSet(ShelfState shelf, out ArtifactSetDef? set)
    {
        set = null;
        var displayed = EnumerateShelfBatches(shelf)
            .Where(entry => entry.Batch.Quantity > 0)
            .SelectMany(entry => new[] { entry.Batch.ItemId, entry.Item.Id })
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (displayed.Count == 0)
            return false;

        set = services.Data.ArtifactSets.Values.FirstOrDefault(candidate =>
            candidate.RequiredItemIds.Length > 0 && candidate.RequiredItemIds.All(displayed.Contains));
        return set is not null;
    }

    /// <summary>
    /// Whether a customer of a shop order buys the batch at its shelf price. The customer accepts
    /// up to the market price (with the batch's value tags) times a ratio that grows with quality,
    /// active value tags and market pressure, plus the acceptance bonus in percent and the
    /// promotion window's premium. Dearer than that, the customer looks elsewhere. The order's
    /// quantity only shows in the demand figures, with the promotion window's demand.
    /// </summary>
    public MarketPurchaseDecision EvaluateShopOrderPurchase(
        ShelfStockBatchState batch,
        CosItemDef item,
        int orderQuantity = 0,
        int acceptanceBonusPercent = 0,
        string? locationName = null)
    {
        var location = locationName ?? "";
        var marketPrice = Math.Max(1, GetCurrentShelfMarketPrice(batch));
        var familyState = GetOrCreateDailyMarketFamilyState(item, batch);
        var itemDemand = GetOrCreateDailyMarketItemDemandState(item, batch);
        var config = GetMarketConfig();
        // A promoted item's added demand presses on the outside stock, which its slot may replace
        // (an ace slot empties it).
        var promotedDemand = services.Promotions.GetPromotionalAddedDemand(item, batch);
        var promotedStock = services.Promotions.GetExternalStockOverride(item, batch);
        var pressure = promotedDemand > 0 || promotedStock.HasValue
            ? (familyState.MarketDemand + promotedDemand) / (float)Math.Max(1, promotedStock ?? familyState.ExternalStock)
            : familyState.MarketPressure;
        var pressureTier = config.PressureTiers.FirstOrDefault(tier =>
            pressure >= tier.MinPressure && pressure < tier.MaxPressure);

        var productScore = Math.Max(0, batch.Quality)
            + GetActiveValueTagIdsForBatch(batch, location).Count
            + (pressureTier?.DemandHeatScore ?? 0);
        var premiumTier = config.ProductPremiumTiers.FirstOrDefault(tier => productScore >= tier.MinScore && productScore <= tier.MaxScore);
        var premium = premiumTier?.Value ?? productScore * 0.05f;
        var ratio = (1f + Math.Max(0f, premium) + Math.Max(0f, pressureTier?.ScarcityBonus ?? 0f))
            * (1f + Math.Max(0, acceptanceBonusPercent) / 100f + services.Promotions.GetPremiumAcceptanceBonus(batch, item));
        var taggedMarketPrice = Math.Max(marketPrice, ApplyBaseValueTagPrice(marketPrice, batch.ValueTagIds, batch.ValueTagData, location));
        var maxAcceptablePrice = Math.Max(1, (int)MathF.Ceiling(taggedMarketPrice * ratio));
        var shelfPrice = batch.Price.CustomPrice > 0
            ? Math.Max(batch.Price.CustomPrice, ApplyBaseValueTagPrice(batch.Price.CustomPrice, batch.ValueTagIds, batch.ValueTagData, location))
            : taggedMarketPrice;

        var decision = new MarketPurchaseDecision
        {
            ProductScore = productScore,
            PressureTierId = pressureTier?.Id ?? familyState.PressureTierId,
            MarketPrice = marketPrice,
            MaxAcceptablePrice = maxAcceptablePrice,
            MaxAcceptableRatio = ratio,
            ItemDemand = Math.Max(0, (itemDemand?.MarketDemand ?? 0) + services.Promotions.GetPromotionalDemand(item, batch) - Math.Max(0, orderQuantity)),
            FamilyDemand = Math.Max(0, familyState.MarketDemand - Math.Max(0, orderQuantity))
        };

        if (shelfPrice <= maxAcceptablePrice)
        {
            decision.Outcome = MarketPurchaseOutcome.BuyFromPlayer;
            return decision;
        }

        var overRatio = shelfPrice / (float)Math.Max(1, taggedMarketPrice);
        var outsideTier = config.OverpriceGoOutsideChanceTiers.FirstOrDefault(tier => overRatio >= tier.MinRatio && overRatio < tier.MaxRatio);
        decision.GoOutsideChance = outsideTier is null ? 1f : Math.Clamp((outsideTier.ChanceMin + outsideTier.ChanceMax) / 2f, 0f, 1f);
        decision.Outcome = MarketPurchaseOutcome.ExternalFeedback;
        return decision;
    }
}
