/*
 * Declares private helper types nested in StoreService. Small immutable record structs pair
 * related values: a position with a daily market state, a first state with a count, an acceptance
 * flag with a reason, and a shop, item and query context. Two mutable classes hold per-event
 * state, one for a production event and one for a crafting event.
 */
using System.Text.Json;
using CommercializationOfStardewValley.Models;
using Netcode;
using StardewValley;
using StardewValley.GameData;
using StardewValley.GameData.Locations;
using StardewValley.GameData.Shops;
using StardewValley.Internal;
using StardewValley.TerrainFeatures;
using StardewValley.Triggers;

namespace CommercializationOfStardewValley.Services
{
    public sealed partial class StoreService
    {
        private readonly record struct IndexedDailyMarketState(int Position, DailyMarketState State) : IEquatable<IndexedDailyMarketState>;

        private readonly record struct IndexedDailyMarketStateLookup(DailyMarketState First, int Count) : IEquatable<IndexedDailyMarketStateLookup>;

        private sealed class LegacyBagVariantGroup
        {
            /// <summary>
            /// Ordinal comparison means keys differing only in case or culture stay distinct.
            /// </summary>
            public Dictionary<string, string> Data { get; set; } = new(StringComparer.Ordinal);
            public int Count { get; set; }
        }

        private readonly record struct SupplierCandidateEvaluation(bool Accepted, string Reason) : IEquatable<SupplierCandidateEvaluation>;

        private readonly record struct SupplierRetailWarmupEntry(
            ShopData Shop,
            ShopItemData Item,
            ItemQueryContext Context) : IEquatable<SupplierRetailWarmupEntry>;

        private sealed class ValueTagProductionScopeState
        {
            public long EventId { get; init; }
            public string EventType { get; init; } = "";
            /// <summary>
            /// Defaults to 1 when an object initializer leaves it out.
            /// </summary>
            public int HarvestCount { get; init; } = 1;
            /// <summary>
            /// The null! default only silences nullability warnings. The value stays null unless an
            /// object initializer sets it.
            /// </summary>
            public SourceActionContext Source { get; init; } = null!;
            public Crop? Crop { get; init; }
            public HoeDirt? Soil { get; init; }
            public GameLocation Location { get; init; } = null!;
            /// <summary>
            /// Get-only, so the list can never be replaced. Its contents can still be added to and
            /// cleared.
            /// </summary>
            public List<Debris> CreatedDebris { get; } = [];
            public bool AttachInventoryItems { get; init; }
            public bool PearlAwarded { get; set; }
            public bool BrewExtraAwarded { get; set; }
            public bool InventoryItemPrepared { get; set; }
            public bool InventoryItemAccepted { get; set; }
            public Item? PreparedInventoryItem { get; set; }
            public bool CropProgressRolledBack { get; set; }
            /// <summary>
            /// These init-only Before values are fixed when the object is built and cannot be
            /// reassigned afterwards.
            /// </summary>
            public bool FirstMelonAwardedBefore { get; init; }
            public int StarfruitHarvestDayBefore { get; init; }
            public int StarfruitHarvestCountBefore { get; init; }
            public string FlowerKingSeasonKeyBefore { get; init; } = "";
            public NetCollection<Debris>.ContentsChangeEvent? DebrisAddedHandler { get; set; }
        }

        private sealed class CraftingValueTagProductionState
        {
            public long EventId { get; init; }
            /// <summary>
            /// Defaults to an empty array, so it is not null unless an initializer sets it to null.
            /// </summary>
            public IReadOnlyList<StardewValley.Inventories.IInventory> MaterialContainers { get; init; } = Array.Empty<StardewValley.Inventories.IInventory>();
        }
    }
}
