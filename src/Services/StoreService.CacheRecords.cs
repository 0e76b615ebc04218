/*
 * Defines the nested value types that StoreService uses as cache keys and cache entries for
 * tooltips, shelf HUD lists, fixtures and market lookups. The keys are record structs, so two keys
 * are equal only when every listed field matches. Any input that should invalidate a cached
 * tooltip or price therefore has to be a field of its key.
 */
using System.Security.Cryptography;
using CommercializationOfStardewValley.Models;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using SObject = StardewValley.Object;

namespace CommercializationOfStardewValley.Services;

public sealed partial class StoreService
{
    /// <summary>
    /// Explicit day/current-data key for the private hover-info cache.
    /// </summary>
    private readonly partial record struct TooltipInfoRevision(
        int Day,
        ulong StateFingerprint,
        string ItemId,
        string QualifiedItemId,
        int Category,
        string Refrigerated,
        string RefrigeratedKind,
        string RefrigeratedOriginalItemId,
        string ShelfLifeDays,
        string StockedDay,
        string RecommendedTemperature,
        string StoredTemperature,
        string ValueTags,
        string ValueTagData,
        string SourceTag,
        string ShowValueTagValues,
        int ProgressRevision,
        ulong DeliveryReliabilityMask,
        string Economy,
        string Resources,
        int TotalDay,
        string NumberFormatCulture,
        string LocalViewerId,
        string ReleasedRecords,
        string CurrentSeason,
        string Weather,
        string ChestInventory,
        string ShelfContents,
        string Ownership,
        string Progress,
        string Pity,
        string Debt);

    /// <summary>
    /// Keeps the revision next to the cached result so that it can be compared with a freshly built
    /// revision. HasInfo is stored separately from the nullable Info.
    /// </summary>
    private sealed record TooltipInfoCacheEntry(TooltipInfoRevision Revision, bool HasInfo, CosItemTooltipInfo? Info);

    /// <summary>
    /// Record equality compares Entries by list reference, not by the list's contents.
    /// </summary>
    private sealed record ShelfHudEntryCache(
        long StoreIndexVersion,
        int Day,
        int Time,
        List<ShelfHudEntry> Entries);

    /// <summary>
    /// A mutable class rather than a record, so callers change it in place.
    /// </summary>
    private sealed class StoreFixtureCacheEntry
    {
        public bool HasSaleFixture { get; set; }
        /// <summary>
        /// The property is get-only, but the list starts empty and can still be added to.
        /// </summary>
        public List<ShelfState> Registers { get; } = [];
    }

    /// <summary>
    /// One line of shelf HUD detail text, with its colour and draw scale.
    /// </summary>
    private readonly record struct ShelfHudDetailLine(string Text, Color Color, float Scale);

    /// <summary>
    /// Null ids count as field values, so two keys that both have a null id in the same position
    /// are equal. String fields compare ordinally.
    /// </summary>
    private readonly record struct MarketAliasCacheKey(
        string? ItemId,
        string? QualifiedItemId,
        string? StardewObjectId,
        CosItemCategory Category);

    private readonly partial record struct MarketPriceCacheKey(
        string? ItemId,
        string? QualifiedItemId,
        string? StardewObjectId,
        CosItemCategory Category,
        bool BatchScoped,
        string? PreserveType,
        string? PreservedItemId,
        int ObjectPrice,
        int Quality);
}
