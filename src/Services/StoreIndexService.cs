using System.Diagnostics.CodeAnalysis;
using CommercializationOfStardewValley.Models;
using Microsoft.Xna.Framework;

namespace CommercializationOfStardewValley.Services;

/// <summary>
/// Index of the stores' shelves, built from the shelves the save holds (through the store service
/// for their stock): per location, per id, a stock summary of each shelf and which shelves stand
/// next to each other. Every lookup first compares a cheap fingerprint of the shelf list with the
/// one the index was built from, so the index is rebuilt on the first lookup after the store
/// changed. Version moves on every rebuild; StructureVersion only when shelves were added, removed
/// or moved, so callers can key their caches on whichever they depend on.
/// </summary>
public sealed class StoreIndexService
{
    private const string AquariumShelfDefId = "aquarium-shelf";

    private readonly ServiceHub services;
    private readonly Dictionary<string, IndexEntry> entriesById = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, List<IndexEntry>> entriesByLocation = new(StringComparer.OrdinalIgnoreCase);
    private SaveData? indexedSave;
    private bool built;
    private bool building;
    private int indexedStructureFingerprint;
    private int indexedStockFingerprint;
    private long version;
    private long structureVersion;

    public StoreIndexService(ServiceHub services)
    {
        this.services = services;
    }

    /// <summary>Moves on every rebuild, whether stock, prices, market heat or shelves changed.</summary>
    public long Version
    {
        get
        {
            EnsureCurrent();
            return version;
        }
    }

    /// <summary>Moves only when the set of shelves or their places changed.</summary>
    public long StructureVersion
    {
        get
        {
            EnsureCurrent();
            return structureVersion;
        }
    }

    /// <summary>
    /// Rebuilds the whole index now (save loaded, new market day, after a repair), giving every
    /// shelf summary the new version.
    /// </summary>
    public void Rebuild()
    {
        SaveData save = services.Save.Current;
        ComputeFingerprints(save, out int structure, out _);
        Build(save, structure, force: true);
    }

    /// <summary>
    /// The shelves of one location in the order the save holds them. Unless
    /// <paramref name="includeRemoved"/> is true, shelves whose placed object is no longer in the
    /// world are left out.
    /// </summary>
    public IReadOnlyList<ShelfState> GetShelves(string locationName, bool includeRemoved = false)
    {
        EnsureCurrent();
        var shelves = new List<ShelfState>();
        if (string.IsNullOrWhiteSpace(locationName) || !entriesByLocation.TryGetValue(locationName, out List<IndexEntry>? entries))
            return shelves;
        foreach (IndexEntry entry in entries)
        {
            if (includeRemoved || IsPlaced(entry))
                shelves.Add(entry.Shelf);
        }
        return shelves;
    }

    public IReadOnlyList<ShelfState> GetCandidateShelves(string locationName, CustomerNeedState need)
    {
        return GetCandidateShelves(locationName, null, need);
    }

    /// <summary>
    /// The placed, stocked shelves of a location that can serve the intent and need, in the order
    /// the save holds them. A shelf the intent names is the only one considered. An entertainment
    /// intent looks at entertainment shelves; any other intent at the selling shelves, matched by
    /// required storage state, then by named item, then by the need's categories, as a customer
    /// accepts a batch. Items named through an outside alias ("vanilla-...") are not matched here;
    /// the caller adds those shelves itself.
    /// </summary>
    public IReadOnlyList<ShelfState> GetCandidateShelves(string locationName, CustomerIntent? intent, CustomerNeedState? need)
    {
        EnsureCurrent();
        var shelves = new List<ShelfState>();
        if (string.IsNullOrWhiteSpace(locationName) || !entriesByLocation.TryGetValue(locationName, out List<IndexEntry>? entries))
            return shelves;
        foreach (IndexEntry entry in entries)
        {
            if (IsCandidate(entry, intent, need) && IsPlaced(entry))
                shelves.Add(entry.Shelf);
        }
        return shelves;
    }

    /// <summary>Finds a shelf the save holds by its instance id, placed or not.</summary>
    public bool TryGetShelf(string shelfId, [NotNullWhen(true)] out ShelfState? shelf)
    {
        EnsureCurrent();
        shelf = null;
        if (string.IsNullOrWhiteSpace(shelfId) || !entriesById.TryGetValue(shelfId, out IndexEntry? entry))
            return false;
        shelf = entry.Shelf;
        return true;
    }

    public bool TryGetSummary(string shelfId, [NotNullWhen(true)] out ShelfSummary? summary)
    {
        EnsureCurrent();
        summary = null;
        if (string.IsNullOrWhiteSpace(shelfId) || !entriesById.TryGetValue(shelfId, out IndexEntry? entry))
            return false;
        summary = entry.Summary;
        return true;
    }

    /// <summary>
    /// Ids of the shelves in the same location whose footprint touches this shelf's footprint,
    /// sides or corners. The relation is symmetric.
    /// </summary>
    public IReadOnlyList<string> GetAdjacentShelfIds(string shelfId)
    {
        EnsureCurrent();
        if (string.IsNullOrWhiteSpace(shelfId) || !entriesById.TryGetValue(shelfId, out IndexEntry? entry))
            return Array.Empty<string>();
        return entry.AdjacentShelfIds;
    }

    private void EnsureCurrent()
    {
        // A store call made while the index is being built answers from what is built so far
        // rather than starting another build.
        if (building)
            return;
        SaveData save = services.Save.Current;
        ComputeFingerprints(save, out int structure, out int stock);
        if (built
            && ReferenceEquals(save, indexedSave)
            && structure == indexedStructureFingerprint
            && stock == indexedStockFingerprint)
        {
            return;
        }
        Build(save, structure, force: false);
    }

    /// <summary>
    /// Two fingerprints of what the index is built from: the structure (which shelves, where, of
    /// which kind) and the stock (items, quantities, prices and storage of every batch, and the
    /// day's market).
    /// </summary>
    private static void ComputeFingerprints(SaveData save, out int structure, out int stock)
    {
        var structureHash = new HashCode();
        var stockHash = new HashCode();
        List<ShelfState> shelves = save.Shelves ?? new List<ShelfState>();
        structureHash.Add(shelves.Count);
        foreach (ShelfState shelf in shelves)
        {
            if (shelf is null)
                continue;
            structureHash.Add(shelf.InstanceId);
            structureHash.Add(shelf.LocationName);
            structureHash.Add(shelf.ShelfDefId);
            structureHash.Add(shelf.TileX);
            structureHash.Add(shelf.TileY);
            structureHash.Add(shelf.FacingDirection);
            stockHash.Add(ComputeShelfStockFingerprint(shelf));
        }
        MarketDemandState? market = save.ShopSimulation?.Market;
        stockHash.Add(market is null ? 0 : System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(market));
        stockHash.Add(market?.Day ?? -1);
        stockHash.Add(market?.Items?.Count ?? 0);
        structure = structureHash.ToHashCode();
        stock = stockHash.ToHashCode();
    }

    private static int ComputeShelfStockFingerprint(ShelfState shelf)
    {
        var hash = new HashCode();
        hash.Add(shelf.ItemId);
        hash.Add(shelf.Quantity);
        if (shelf.Slots is null)
            return hash.ToHashCode();
        foreach (ShelfSlotState slot in shelf.Slots)
        {
            if (slot is null)
                continue;
            hash.Add(slot.ItemId);
            hash.Add(slot.Quantity);
            if (slot.Batches is null)
                continue;
            foreach (ShelfStockBatchState batch in slot.Batches)
            {
                if (batch is null)
                    continue;
                hash.Add(batch.BatchId);
                hash.Add(batch.ItemId);
                hash.Add(batch.Quantity);
                hash.Add(batch.StoredTemperature);
                hash.Add(batch.Price?.CustomPrice ?? 0);
                hash.Add(batch.Price?.MarketPrice ?? 0);
                hash.Add(batch.ValueTagIds?.Count ?? 0);
                hash.Add(batch.ValueTagData?.Count ?? 0);
            }
        }
        return hash.ToHashCode();
    }

    private void Build(SaveData save, int structure, bool force)
    {
        building = true;
        try
        {
            BuildEntries(save, structure, force);
        }
        finally
        {
            building = false;
        }
    }

    private void BuildEntries(SaveData save, int structure, bool force)
    {
        bool structureChanged = !built
            || !ReferenceEquals(save, indexedSave)
            || structure != indexedStructureFingerprint;
        version++;
        if (structureChanged)
            structureVersion++;

        var previous = new Dictionary<string, IndexEntry>(entriesById, StringComparer.OrdinalIgnoreCase);
        entriesById.Clear();
        entriesByLocation.Clear();
        Dictionary<string, ItemHeatState> heats = BuildHeatLookup(save.ShopSimulation?.Market);
        foreach (ShelfState shelf in save.Shelves ?? new List<ShelfState>())
        {
            // A shelf without an id cannot be looked up, and only the first of two shelves sharing
            // an id is indexed.
            if (shelf is null || string.IsNullOrWhiteSpace(shelf.InstanceId) || entriesById.ContainsKey(shelf.InstanceId))
                continue;
            IndexEntry entry = BuildEntry(shelf, heats);
            // Taken after the store read the shelf, as reading may fill in its slots.
            int shelfStock = ComputeShelfStockFingerprint(shelf);
            entry.StockFingerprint = shelfStock;
            // A shelf whose stock did not change keeps its summary version, so per-shelf caches
            // stay valid across rebuilds caused by other shelves.
            entry.Summary.Version = !force
                    && previous.TryGetValue(shelf.InstanceId, out IndexEntry? old)
                    && old.StockFingerprint == shelfStock
                    && ReferenceEquals(save, indexedSave)
                ? old.Summary.Version
                : version;
            entriesById[shelf.InstanceId] = entry;
            string locationName = shelf.LocationName ?? "";
            if (!entriesByLocation.TryGetValue(locationName, out List<IndexEntry>? list))
            {
                list = new List<IndexEntry>();
                entriesByLocation[locationName] = list;
            }
            list.Add(entry);
        }
        foreach (List<IndexEntry> entries in entriesByLocation.Values)
            LinkAdjacentShelves(entries);

        // Fingerprinted again for the same reason, so the next lookup does not rebuild for what
        // this build itself filled in.
        ComputeFingerprints(save, out int builtStructure, out int builtStock);
        indexedSave = save;
        indexedStructureFingerprint = builtStructure;
        indexedStockFingerprint = builtStock;
        built = true;
    }

    private static Dictionary<string, ItemHeatState> BuildHeatLookup(MarketDemandState? market)
    {
        var heats = new Dictionary<string, ItemHeatState>(StringComparer.OrdinalIgnoreCase);
        if (market?.Items is null)
            return heats;
        foreach (ItemHeatState heat in market.Items)
        {
            if (heat is not null && !string.IsNullOrWhiteSpace(heat.ItemId))
                heats.TryAdd(heat.ItemId, heat);
        }
        return heats;
    }

    private IndexEntry BuildEntry(ShelfState shelf, Dictionary<string, ItemHeatState> heats)
    {
        bool aquarium = shelf.ShelfDefId.Equals(AquariumShelfDefId, StringComparison.OrdinalIgnoreCase);
        bool exhibition = StoreService.IsExhibitionShelf(shelf);
        var summary = new ShelfSummary
        {
            ShelfId = shelf.InstanceId,
            LocationName = shelf.LocationName ?? "",
            TileX = shelf.TileX,
            TileY = shelf.TileY,
            ShelfTypeId = shelf.ShelfDefId ?? "",
            IsAquariumShelf = aquarium,
            IsEntertainmentShelf = aquarium || exhibition || StoreService.IsClawMachine(shelf)
        };
        var entry = new IndexEntry(shelf, summary) { IsExhibitionShelf = exhibition };

        // Counts come from the store's slot for the shelf, negative quantities counting as none.
        ShelfSlotState slot = services.Store.GetShelfSlot(shelf);
        long priceTotal = 0;
        foreach (ShelfStockBatchState batch in slot.Batches)
        {
            int quantity = Math.Max(0, batch.Quantity);
            if (quantity == 0)
                continue;
            summary.TotalItemCount += quantity;
            string itemId = batch.ItemId ?? "";
            summary.ItemCounts[itemId] = summary.ItemCounts.GetValueOrDefault(itemId) + quantity;
            entry.StorageStates.Add(batch.StoredTemperature ?? "");
            int unitPrice = batch.Price is null ? 0 : batch.Price.CustomPrice > 0 ? batch.Price.CustomPrice : batch.Price.MarketPrice;
            priceTotal += (long)unitPrice * quantity;
        }
        summary.DistinctItemCount = summary.ItemCounts.Count;
        summary.IsEmpty = summary.TotalItemCount <= 0;
        summary.CachedAveragePrice = summary.TotalItemCount > 0 ? priceTotal / (float)summary.TotalItemCount : 0f;

        // Categories, value tags and the ids a need may name come from the batches the store can
        // resolve to an item.
        foreach ((ShelfStockBatchState batch, CosItemDef item) in services.Store.EnumerateShelfBatches(shelf))
        {
            if (batch is null || item is null || batch.Quantity <= 0)
                continue;
            foreach (CosItemCategory category in services.Store.GetEffectiveProductCategories(batch, item))
                summary.Categories.Add(category.ToString());
            foreach (string tagId in services.Store.GetActiveValueTagIdsForBatch(batch, shelf.LocationName))
                summary.Tags.Add(tagId);
            AddMatchId(entry, batch.ItemId);
            AddMatchId(entry, item.Id);
            AddMatchId(entry, item.QualifiedItemId);
            // The market names an item by any of its ids; the first one it knows gives the heat.
            ItemHeatState? heat = new[] { batch.ItemId, item.Id, item.QualifiedItemId }
                .Where(candidateId => !string.IsNullOrWhiteSpace(candidateId))
                .Select(candidateId => heats.GetValueOrDefault(candidateId!))
                .FirstOrDefault(found => found is not null);
            if (heat is not null
                && (summary.HighestHeatItemId.Length == 0 || heat.NormalizedHeat > summary.CachedHighestMarketHeat))
            {
                summary.HighestHeatItemId = string.IsNullOrWhiteSpace(batch.ItemId) ? heat.ItemId : batch.ItemId;
                summary.CachedHighestMarketHeat = heat.NormalizedHeat;
            }
        }
        return entry;
    }

    private static void AddMatchId(IndexEntry entry, string? itemId)
    {
        if (!string.IsNullOrWhiteSpace(itemId))
            entry.MatchItemIds.Add(itemId);
    }

    /// <summary>
    /// Footprints are compared grown by one tile, so shelves side by side or corner to corner are
    /// neighbours; each pair is linked both ways.
    /// </summary>
    private void LinkAdjacentShelves(List<IndexEntry> entries)
    {
        var footprints = new Rectangle[entries.Count];
        for (int i = 0; i < entries.Count; i++)
            footprints[i] = services.Store.GetShelfFootprintTiles(entries[i].Shelf);
        var adjacent = new List<string>[entries.Count];
        for (int i = 0; i < entries.Count; i++)
            adjacent[i] = new List<string>();
        for (int i = 0; i < entries.Count; i++)
        {
            Rectangle grown = footprints[i];
            grown.Inflate(1, 1);
            for (int j = i + 1; j < entries.Count; j++)
            {
                if (!grown.Intersects(footprints[j]))
                    continue;
                adjacent[i].Add(entries[j].Shelf.InstanceId);
                adjacent[j].Add(entries[i].Shelf.InstanceId);
            }
        }
        for (int i = 0; i < entries.Count; i++)
            entries[i].AdjacentShelfIds = adjacent[i];
    }

    private bool IsPlaced(IndexEntry entry)
    {
        return services.Store.IsShelfBoundToPlacedObject(entry.Shelf);
    }

    private static bool IsCandidate(IndexEntry entry, CustomerIntent? intent, CustomerNeedState? need)
    {
        ShelfSummary summary = entry.Summary;
        if (!string.IsNullOrWhiteSpace(intent?.TargetShelfId)
            && !entry.Shelf.InstanceId.Equals(intent.TargetShelfId, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        if (summary.IsEmpty)
            return false;
        if (intent?.Type == CustomerIntentType.UseEntertainment)
            return summary.IsEntertainmentShelf && !entry.IsExhibitionShelf;
        if (summary.IsEntertainmentShelf)
            return false;
        if (intent?.Type == CustomerIntentType.PurchaseTag && !string.IsNullOrWhiteSpace(intent.TargetTagId))
            return summary.Tags.Contains(intent.TargetTagId);
        if (intent?.Type is CustomerIntentType.BrowsePopularShelf or CustomerIntentType.VisitShelf
            && string.IsNullOrWhiteSpace(intent.TargetItemId))
        {
            return true;
        }
        if (need is null)
            return true;
        if (!string.IsNullOrWhiteSpace(need.RequiredStorageState) && !entry.StorageStates.Contains(need.RequiredStorageState))
            return false;
        if (need.AcceptAnyStockedItem)
            return true;

        bool namesItems = !string.IsNullOrWhiteSpace(need.TargetItemId) || need.AcceptedItemIds.Length > 0;
        if (namesItems
            && ((!string.IsNullOrWhiteSpace(need.TargetItemId) && entry.MatchItemIds.Contains(need.TargetItemId))
                || need.AcceptedItemIds.Any(itemId => !string.IsNullOrWhiteSpace(itemId) && entry.MatchItemIds.Contains(itemId))))
        {
            return true;
        }
        if (need.AcceptedCategories.Length > 0)
            return need.AcceptedCategories.Any(category => summary.Categories.Contains(category.ToString()));
        if (namesItems)
            return false;
        return need.TargetCategory == CosItemCategory.General || summary.Categories.Contains(need.TargetCategory.ToString());
    }

    private sealed class IndexEntry
    {
        public IndexEntry(ShelfState shelf, ShelfSummary summary)
        {
            Shelf = shelf;
            Summary = summary;
        }

        public ShelfState Shelf { get; }
        public ShelfSummary Summary { get; }
        public bool IsExhibitionShelf { get; init; }
        public int StockFingerprint { get; set; }
        public HashSet<string> MatchItemIds { get; } = new(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> StorageStates { get; } = new(StringComparer.OrdinalIgnoreCase);
        public IReadOnlyList<string> AdjacentShelfIds { get; set; } = Array.Empty<string>();
    }
}
