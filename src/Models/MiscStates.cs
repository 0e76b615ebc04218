/*
 * Holds plain mutable records for stores and branches, contracts and their objectives and
 * benefits, shelf stock, customer needs and cart lines, customer routes, store areas and photos,
 * with no logic beyond default values. Every string starts as an empty or fixed text and every
 * collection starts empty, so a new instance has no null string or list except the four properties
 * declared nullable. Stock nests three levels deep: a shelf holds slots, and each slot holds
 * batches. A cart line copies many batch values onto itself and can also keep a whole batch record
 * as a snapshot.
 */
namespace CommercializationOfStardewValley.Models
{
    public sealed class OpenStoreState
    {
        public string LocationName { get; set; } = "";
        public int NextCustomerTime { get; set; }
        /// <summary>
        /// Starts at -1 rather than 0, so a record that was never opened differs from one opened on
        /// day 0.
        /// </summary>
        public int OpenedDay { get; set; } = -1;
    }
    /// <summary>
    /// Owner-scoped shop branch in any public GameLocation. The existing optional
    /// LocationName remains only for legacy saves with no branch list.
    /// </summary>
    public sealed class StoreBranchState
    {
        /// <summary>
        /// A branch is placed by owner, building and location together; BranchNumber is a plain int
        /// starting at 0, and this class does not check it against other branches.
        /// </summary>
        public long OwnerPlayerId { get; set; }
        public string BuildingId { get; set; } = "";
        public string LocationName { get; set; } = "";
        public int BranchNumber { get; set; }
        public string CustomDisplayName { get; set; } = "";
    }
    public sealed class SupplierShopSlotUnlockState
    {
        public string ShopId { get; set; } = "";
        /// <summary>
        /// Extra slot count recorded against one supplier ShopId; it starts at 0.
        /// </summary>
        public int ExtraSlots { get; set; }
    }
    public sealed class ContractState
    {
        public string ContractId { get; set; } = "";
        public string TemplateId { get; set; } = "";
        public string SupplierShopId { get; set; } = "";
        public string GroupId { get; set; } = "";
        public string LicenseId { get; set; } = "";
        public string ShopTypeId { get; set; } = "";
        public string TitleKey { get; set; } = "";
        /// <summary>
        /// Difficulty, DurationDays and Status start as "Standard", 3 and "Offered", so a contract
        /// whose fields are never set reads as a three-day standard offer.
        /// </summary>
        public string Difficulty { get; set; } = "Standard";
        public int SlotIndex { get; set; }
        public int DurationDays { get; set; } = 3;
        public string PosterId { get; set; } = "";
        /// <summary>
        /// Objectives holds per-objective records with their own Required and Progress. The single
        /// ObjectiveType, ItemId and Required fields below sit beside this list on the same
        /// contract, so a goal can be stored in either shape.
        /// </summary>
        public List<ContractObjectiveState> Objectives { get; set; } = new();
        public string ObjectiveType { get; set; } = "";
        public string ItemId { get; set; } = "";
        public int Required { get; set; }
        /// <summary>
        /// The purchased, revenue and customer baselines are plain ints that start at 0.
        /// </summary>
        public int BaselinePurchased { get; set; }
        public int BaselineRevenue { get; set; }
        public int BaselineCustomers { get; set; }
        /// <summary>
        /// AcceptedDay and DeadlineDay start at -1, not 0, so a contract that was never accepted
        /// differs from one accepted on day 0.
        /// </summary>
        public int AcceptedDay { get; set; } = -1;
        public int DeadlineDay { get; set; } = -1;
        public string RewardType { get; set; } = "";
        public string RewardId { get; set; } = "";
        public int RewardValue { get; set; }
        public string Status { get; set; } = "Offered";
    }
    public sealed class ContractObjectiveState
    {
        /// <summary>
        /// Each new objective gets a fresh 32-character hex id from Guid.NewGuid().ToString("N"),
        /// which has no hyphens; assigning the property replaces that id.
        /// </summary>
        public string ObjectiveId { get; set; } = Guid.NewGuid().ToString("N");
        public string Type { get; set; } = "";
        public string GroupId { get; set; } = "";
        public string LicenseId { get; set; } = "";
        public string ShopTypeId { get; set; } = "";
        public string ProductForm { get; set; } = "";
        /// <summary>
        /// AcceptedCategoryIds and ObservedItemIds start empty, not null, so items can be added or
        /// enumerated without a null check.
        /// </summary>
        public List<string> AcceptedCategoryIds { get; set; } = new();
        public string SupplierShopId { get; set; } = "";
        public string ItemId { get; set; } = "";
        public string PosterId { get; set; } = "";
        /// <summary>
        /// Required starts at 1 and Progress at 0, so a new objective reads as zero of one done.
        /// </summary>
        public int Required { get; set; } = 1;
        public int Progress { get; set; }
        public List<string> ObservedItemIds { get; set; } = new();
    }
    public sealed class ContractGroupBenefitState
    {
        /// <summary>
        /// Benefits for one GroupId: seven int amounts, all starting at 0.
        /// </summary>
        public string GroupId { get; set; } = "";
        public int ExtraSlots { get; set; }
        public int DiscountPercent { get; set; }
        public int BogoChancePercent { get; set; }
        public int TaggedOfferCount { get; set; }
        public int TagsPerOffer { get; set; }
        public int DailyCapacityBonus { get; set; }
        public int DemandBonusPercent { get; set; }
    }
    public sealed class ContractCustomerBenefitState
    {
        /// <summary>
        /// Two int amounts for one ShopTypeId, both starting at 0.
        /// </summary>
        public string ShopTypeId { get; set; } = "";
        public int CustomerWeightBonusPercent { get; set; }
        public int CombinationTransferPercent { get; set; }
    }
    public sealed class SupplierPerkState
    {
        /// <summary>
        /// Holds one int Value for each supplier and PerkId pair; this class does not reject a
        /// second record for the same pair.
        /// </summary>
        public string SupplierShopId { get; set; } = "";
        public string PerkId { get; set; } = "";
        public int Value { get; set; }
    }
    public sealed class DailyPurchaseOfferState
    {
        /// <summary>
        /// UnitCost and MarketPrice are separate ints; this class does not tie one to the other.
        /// </summary>
        public string Category { get; set; } = "";
        public string ItemId { get; set; } = "";
        public int UnitCost { get; set; }
        public int MarketPrice { get; set; }
    }
    public sealed class ShelfState
    {
        /// <summary>
        /// Each new shelf gets a fresh 32-character hex id from Guid.NewGuid().ToString("N").
        /// </summary>
        public string InstanceId { get; set; } = Guid.NewGuid().ToString("N");
        public string ShelfDefId { get; set; } = "";
        public string LocationName { get; set; } = "";
        public int TileX { get; set; }
        public int TileY { get; set; }
        /// <summary>
        /// Defaults to 2.
        /// </summary>
        public int FacingDirection { get; set; } = 2;
        /// <summary>Orders registers that tie on queue length; lower first.</summary>
        public int ShopQueueOrder { get; set; }
        /// <summary>
        /// The shelf carries its own ItemId, Quantity and Price beside a Slots list. Each slot
        /// again has item, quantity, price and batches, so stock fields appear at shelf, slot and
        /// batch level.
        /// </summary>
        public string ItemId { get; set; } = "";
        public int Quantity { get; set; }
        public PriceState Price { get; set; } = new();
        public List<string> EffectIds { get; set; } = new();
        public List<ShelfSlotState> Slots { get; set; } = new();
        /// <summary>
        /// Keys compare with StringComparer.OrdinalIgnoreCase, so setting "Sale" and then "SALE"
        /// writes one entry, not two.
        /// </summary>
        public Dictionary<string,string> CustomFlags { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }
    public sealed class ShelfSlotState
    {
        public string ItemId { get; set; } = "";
        public int Quantity { get; set; }
        public PriceState Price { get; set; } = new();
        /// <summary>
        /// Batches start as an empty list, so a slot can hold a Quantity with no batch records
        /// behind it.
        /// </summary>
        public List<ShelfStockBatchState> Batches { get; set; } = new();
    }
    /// <summary>
    /// One physical set of identical-looking stock on a display based on when
    /// and where it was stocked. Quality and expiration stay with the units.
    /// </summary>
    public sealed class ShelfStockBatchState
    {
        /// <summary>
        /// Each new batch gets a fresh 32-character hex id from Guid.NewGuid().ToString("N"), so
        /// two batches of the same item stay distinct.
        /// </summary>
        public string BatchId { get; set; } = Guid.NewGuid().ToString("N");
        public string ItemId { get; set; } = "";
        public int Quantity { get; set; }
        public PriceState Price { get; set; } = new();
        /// <summary>
        /// ReceivedDay and StockedDay start at -1 rather than 0, and ShelfLifeDays starts at 0.
        /// </summary>
        public int ReceivedDay { get; set; } = -1;
        public int StockedDay { get; set; } = -1;
        public int ShelfLifeDays { get; set; }
        /// <summary>
        /// Both temperatures start as "Ambient", so a batch whose temperature fields are never set
        /// reads as stored at its recommended temperature.
        /// </summary>
        public string RecommendedTemperature { get; set; } = "Ambient";
        public string StoredTemperature { get; set; } = "Ambient";
        public int Quality { get; set; }
        public string SourceTag { get; set; } = "";
        public string PreserveType { get; set; } = "";
        public string PreservedItemId { get; set; } = "";
        public string TintColor { get; set; } = "";
        public bool ColorSameIndexAsParentSheetIndex { get; set; }
        public string ClothingColor { get; set; } = "";
        public bool ClothingIsPrismatic { get; set; }
        public bool RefrigerationShelfLifeBonusApplied { get; set; }
        public List<string> ValueTagIds { get; set; } = new();
        /// <summary>
        /// Like the shelf flags, keys compare with StringComparer.OrdinalIgnoreCase, so keys
        /// differing only in case share one entry.
        /// </summary>
        public Dictionary<string, string> ValueTagData { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Nullable snapshot of the Services StorageBagVariantSnapshot type; a new batch has none.
        /// </summary>
        public CommercializationOfStardewValley.Services.StorageBagVariantSnapshot? ItemSnapshot { get; set; }
    }
    public sealed class CustomerNeedState
    {
        public string TextKey { get; set; } = "customer.need.category";
        /// <summary>
        /// DemandProfileId and DemandGroupId are declared nullable but start as empty strings, so a
        /// stored value may be either null or empty depending on how it was set.
        /// </summary>
        public string? DemandProfileId { get; set; } = "";
        public string? DemandGroupId { get; set; } = "";
        public CosItemCategory TargetCategory { get; set; }
        /// <summary>
        /// Both accepted arrays start as Array.Empty, a shared zero-length array, so they are not
        /// null on a new instance. They are set by assigning a new array, since arrays cannot grow.
        /// </summary>
        public CosItemCategory[] AcceptedCategories { get; set; } = Array.Empty<CosItemCategory>();
        public string TargetItemId { get; set; } = "";
        public string[] AcceptedItemIds { get; set; } = Array.Empty<string>();
        public bool AcceptAnyStockedItem { get; set; }
        public string RequiredStorageState { get; set; } = "";
        /// <summary>
        /// Defaults to 2.
        /// </summary>
        public int MaxPurchaseCount { get; set; } = 2;
    }
    public sealed class CustomerCartItem
    {
        /// <summary>
        /// Each cart line gets a fresh 32-character hex id from Guid.NewGuid().ToString("N").
        /// </summary>
        public string LineId { get; set; } = Guid.NewGuid().ToString("N");
        public long OwnerPlayerId { get; set; }
        public string SourceStoreLocationName { get; set; } = "";
        public string ItemId { get; set; } = "";
        /// <summary>
        /// Defaults to 1, so a line created without setting it counts one unit.
        /// </summary>
        public int Quantity { get; set; } = 1;
        /// <summary>
        /// Price captured when the customer takes the item to the cart. Store
        /// edits while the customer is inside never change an existing cart line.
        /// </summary>
        public int UnitPrice { get; set; }
        /// <summary>
        /// Published supplier price captured with the cart unit price.
        /// </summary>
        public int BaseUnitPrice { get; set; }
        public string SourceShelfInstanceId { get; set; } = "";
        /// <summary>Exact stock batch selected for checkout and stock movement.</summary>
        public string BatchId { get; set; } = "";
        /// <summary>
        /// Nullable copy of the whole source batch record. The flat fields below repeat many batch
        /// values on the line itself: stocked day, shelf life, temperatures, quality, preserve,
        /// color and value tags.
        /// </summary>
        public ShelfStockBatchState? SourceBatchSnapshot { get; set; }
        public bool IsTargetItem { get; set; }
        /// <summary>
        /// StockedDay starts at -1 as on the batch. The temperature strings here start empty, not
        /// "Ambient".
        /// </summary>
        public int StockedDay { get; set; } = -1;
        public int ShelfLifeDays { get; set; }
        public string RecommendedTemperature { get; set; } = "";
        public string FreshnessState { get; set; } = "";
        public int Quality { get; set; }
        public string StoredTemperature { get; set; } = "";
        public string PreserveType { get; set; } = "";
        public string PreservedItemId { get; set; } = "";
        public string TintColor { get; set; } = "";
        public bool ColorSameIndexAsParentSheetIndex { get; set; }
        public string ClothingColor { get; set; } = "";
        public bool ClothingIsPrismatic { get; set; }
        public List<string> ValueTagIds { get; set; } = new();
        /// <summary>
        /// Keys compare with StringComparer.OrdinalIgnoreCase, matching the batch dictionary.
        /// </summary>
        public Dictionary<string, string> ValueTagData { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Kept as a separate bool beside ReviewValueTagIds, so an empty tag list taken as a
        /// snapshot (flag true) differs from a list never filled (flag false).
        /// </summary>
        public bool ReviewValueTagSnapshotCaptured { get; set; }
        public List<string> ReviewValueTagIds { get; set; } = new();
        public int CustomerScore { get; set; }
        public int SatisfactionDelta { get; set; }
        public int ShopMechanicTipAmount { get; set; }
        public string ReviewArchetypeId { get; set; } = "";
        public string ReviewShopTypeId { get; set; } = "";
        public string ReviewCombinationId { get; set; } = "";
        public string ReviewOrderLineId { get; set; } = "";
        public string ReviewProductForm { get; set; } = "";
        public string ReviewCategoryId { get; set; } = "";
        public List<string> AppliedPosterIds { get; set; } = new();
        public List<string> AppliedEffectIds { get; set; } = new();
        /// <summary>
        /// IsPromotionalGift, IsServiceFee and IsRestaurantOrderItem are independent bools; nothing
        /// here stops more than one being true.
        /// </summary>
        public bool IsPromotionalGift { get; set; }
        public bool IsServiceFee { get; set; }
        public bool IsRestaurantOrderItem { get; set; }
        /// <summary>
        /// Starts as a new RestaurantPreparationFacts instance, not null.
        /// </summary>
        public RestaurantPreparationFacts RestaurantPreparationFacts { get; set; } = new();
    }
    /// <summary>
    /// Live-customer route cadence kept beside its own state. Nothing here is
    /// saved and no per-customer/per-tile maps are created.
    /// </summary>
    public sealed class CustomerRouteMemory
    {
        public int RouteStallRecoveries { get; set; }
        public int RouteStallTicks { get; set; }
        /// <summary>
        /// Both coordinates start at int.MinValue rather than 0, so the starting value differs from
        /// a real position at pixel 0,0.
        /// </summary>
        public int LastRoutePixelX { get; set; } = int.MinValue;
        public int LastRoutePixelY { get; set; } = int.MinValue;
        /// <summary>
        /// Visited ids and item keys are plain lists, so they can hold duplicates and each lookup
        /// scans the list.
        /// </summary>
        public List<string> VisitedShelfIds { get; set; } = new();
        public List<string> VisitedShelfItemKeys { get; set; } = new();
    }
    public sealed class StoreAreaState
    {
        /// <summary>
        /// Each new area gets a fresh 32-character hex id from Guid.NewGuid().ToString("N").
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string LocationName { get; set; } = "";
        public string DemandGroupId { get; set; } = "";
        public string DisplayNameKey { get; set; } = "";
        /// <summary>
        /// X, Y, Width and Height are plain ints starting at 0; this class does not check that
        /// Width or Height is positive.
        /// </summary>
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public int CreatedTick { get; set; }
    }
    public sealed class PhotoState
    {
        public string PhotoId { get; set; } = "";
        public string FileName { get; set; } = "";
        /// <summary>
        /// FileName and LegacyFileName are kept side by side, both starting empty.
        /// </summary>
        public string LegacyFileName { get; set; } = "";
        public long OwnerPlayerId { get; set; }
        public string LocationName { get; set; } = "";
        /// <summary>
        /// A long, so sizes above int.MaxValue still fit.
        /// </summary>
        public long ByteLength { get; set; }
        public int Year { get; set; }
        public string Season { get; set; } = "";
        public int Day { get; set; }
        public int TimeOfDay { get; set; }
        public string UploadedPosterId { get; set; } = "";
        public List<string> MatchedPosterIds { get; set; } = new();
        public List<string> MatchedPhotoConditionIds { get; set; } = new();
        /// <summary>
        /// Starts as "Pending".
        /// </summary>
        public string MatchStatus { get; set; } = "Pending";
        public bool PlayerInFrame { get; set; }
        public bool Favorite { get; set; }
        public long CreatedUtcTicks { get; set; }
        public PhotoEvidenceSnapshot Evidence { get; set; } = new();
        /// <summary>
        /// EvidenceVersion on the photo and Version inside Evidence are separate ints, both
        /// starting at 0, and nothing here keeps them equal.
        /// </summary>
        public int EvidenceVersion { get; set; }
    }
    public sealed class UploadedPosterPhotoState
    {
        public string PosterId { get; set; } = "";
        public string PhotoId { get; set; } = "";
        public string FileName { get; set; } = "";
        /// <summary>
        /// UploadedUtcTicks is a long tick count starting at 0.
        /// </summary>
        public long UploadedUtcTicks { get; set; }
    }
    public sealed class PhotoEvidenceSnapshot
    {
        public int Version { get; set; }
        public int CaptureX { get; set; }
        public int CaptureY { get; set; }
        public int CaptureWidth { get; set; }
        public int CaptureHeight { get; set; }
        public bool IsOutdoors { get; set; }
        public int Year { get; set; }
        public int Day { get; set; }
        public int TimeOfDay { get; set; }
        public bool IsFestivalDay { get; set; }
        public int MineLevel { get; set; }
        public string LocationName { get; set; } = "";
        public string LocationFamily { get; set; } = "";
        public string Season { get; set; } = "";
        public string Weather { get; set; } = "";
        /// <summary>
        /// Player and RecentAction start as new instances and Entities as an empty list, so a fresh
        /// snapshot has no null parts.
        /// </summary>
        public PlayerPhotoFact Player { get; set; } = new();
        public PhotoActionFact RecentAction { get; set; } = new();
        public List<PhotoEntityFact> Entities { get; set; } = new();
    }
}
