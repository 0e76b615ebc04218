/*
 * Declares the data shapes for shared world state, per-player progression and the message types
 * around them; apart from the computed PriceState.Profit, every member is an auto-property with a
 * default. CosWorldFacts groups world-wide lists, flags and a revision counter, while
 * CosPlayerFacts carries one player's ProgressionState plus the world revision it was based on;
 * the same ProgressionState type also serves as the world's SharedProgression and inside
 * PlayerProgressionState. Photo conditions combine condition blocks through All, Any and Not
 * arrays, and posters, racks and the promotion window describe defined, placed and active content.
 * CosReceiptClaimRequest and CosReceiptClaimResult carry the same customer, checkout run, farm and
 * day fields, the second adding an acceptance flag and a claimant player id.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewValley;

namespace CommercializationOfStardewValley.Models
{
    public sealed class CosWorldFacts
    {
        /// <summary>
        /// Version starts at 1 while Revision starts at 0 and is a long;
        /// CosPlayerFacts.BaseWorldRevision is also a long, so the two compare without conversion.
        /// </summary>
        public int Version { get; set; } = 1;
        public long Revision { get; set; }
        public int Day { get; set; }
        public ProgressionState SharedProgression { get; set; } = new ProgressionState();
        public List<OpenStoreState> OpenStores { get; set; } = new List<OpenStoreState>();
        public List<StoreBranchState> StoreBranches { get; set; } = new List<StoreBranchState>();
        public List<ShopBranchProfileState> ShopBranchProfiles { get; set; } = new List<ShopBranchProfileState>();
        public List<string> OpenedStoreLocationNames { get; set; } = new List<string>();
        public List<StoreAreaState> StoreAreas { get; set; } = new List<StoreAreaState>();
        public List<PosterRackState> PosterRacks { get; set; } = new List<PosterRackState>();
        public PromotionWindowState PromotionWindow { get; set; } = new PromotionWindowState();
        public List<DailyMarketState> DailyMarketStates { get; set; } = new List<DailyMarketState>();
        public List<DailyMarketFamilyState> DailyMarketFamilyStates { get; set; } = new List<DailyMarketFamilyState>();
        public List<DailyMarketItemDemandState> DailyMarketItemDemandStates { get; set; } = new List<DailyMarketItemDemandState>();
        public MarketDistributionState MarketDistribution { get; set; } = new MarketDistributionState();
        public bool UsesSeparateWallets { get; set; }
        public bool IsStoreOpen { get; set; }
    }

    public sealed class CosPlayerFacts
    {
        public int Version { get; set; } = 1;
        public long PlayerId { get; set; }
        public long BaseWorldRevision { get; set; }
        public ProgressionState Progression { get; set; } = new ProgressionState();
    }

    public sealed class PhotoConditionDef
    {
        public string Id { get; set; } = "";
        public string TextKey { get; set; } = "";
        /// <summary>
        /// The three groups are independent arrays of the same block type. Each defaults to
        /// Array.Empty, a shared zero-length array, so iterating an unset group runs zero times
        /// instead of throwing on null.
        /// </summary>
        public PhotoConditionBlockDef[] All { get; set; } = Array.Empty<PhotoConditionBlockDef>();
        public PhotoConditionBlockDef[] Any { get; set; } = Array.Empty<PhotoConditionBlockDef>();
        public PhotoConditionBlockDef[] Not { get; set; } = Array.Empty<PhotoConditionBlockDef>();
    }

    public sealed class PhotoConditionBlockDef
    {
        /// <summary>
        /// One flat class covers every Type string. The class does not tie any field to a Type, so
        /// a block carries all fields whether or not its Type reads them.
        /// </summary>
        public string Type { get; set; } = "";
        public string Subject { get; set; } = "";
        public string From { get; set; } = "";
        public string To { get; set; } = "";
        public string Season { get; set; } = "";
        public string Weather { get; set; } = "";
        public string LocationName { get; set; } = "";
        public string LocationFamily { get; set; } = "";
        public string Kind { get; set; } = "";
        public string Name { get; set; } = "";
        public string NpcName { get; set; } = "";
        public string ItemId { get; set; } = "";
        public string QualifiedItemId { get; set; } = "";
        public string ContextTag { get; set; } = "";
        /// <summary>
        /// Starts at int.MinValue rather than 0, so an unset value stays distinct from an explicit
        /// 0.
        /// </summary>
        public int AccessoryId { get; set; } = int.MinValue;
        public int RadiusTiles { get; set; } = 12;
        /// <summary>
        /// MinTiles 0 and MaxTiles float.MaxValue are the defaults. A block that sets only MaxTiles
        /// to 8 keeps MinTiles at 0.
        /// </summary>
        public float MinTiles { get; set; }
        public float MaxTiles { get; set; } = float.MaxValue;
        /// <summary>
        /// Min defaults to 1, unlike MinHearts and MinPoints, which default to int.MinValue.
        /// Setting only Max = 3 leaves Min at 1 and Max at 3.
        /// </summary>
        public int Min { get; set; } = 1;
        public int Max { get; set; } = int.MaxValue;
        public float MinValue { get; set; } = float.MinValue;
        public float MaxValue { get; set; } = float.MaxValue;
        public float Value { get; set; }
        public bool Percent { get; set; } = false;
        public int MinHearts { get; set; } = int.MinValue;
        public int MaxHearts { get; set; } = int.MaxValue;
        public string Stat { get; set; } = "";
        public string State { get; set; } = "";
        public string Compare { get; set; } = "";
        public int MinPoints { get; set; } = int.MinValue;
        public int MaxPoints { get; set; } = int.MaxValue;
        /// <summary>
        /// These explicit false initializers match the language default for bool and change
        /// nothing.
        /// </summary>
        public bool RequireInFrame { get; set; } = false;
        public bool RequireTargetInFrame { get; set; } = false;
        public string AttachedType { get; set; } = "";
        public bool OutdoorsOnly { get; set; } = false;
        public bool IndoorsOnly { get; set; } = false;
        public string Action { get; set; } = "";
        public string ToolType { get; set; } = "";
        public string ShelfTypeId { get; set; } = "";
        public string PetType { get; set; } = "";
        public bool OnlyVillagers { get; set; } = false;
        public bool IncludeCosRuntime { get; set; } = false;
        public string Activity { get; set; } = "";
        public int WithinTicks { get; set; } = 120;
    }

    public sealed class CosPhotoLibraryMessage
    {
        /// <summary>
        /// ProtocolVersion starts at 1 here and in both receipt-claim types.
        /// </summary>
        public int ProtocolVersion { get; set; } = 1;
        public string Kind { get; set; } = "";
        /// <summary>
        /// FarmId is a ulong, matching the FarmId fields of CosReceiptClaimRequest and
        /// CosReceiptClaimResult.
        /// </summary>
        public ulong FarmId { get; set; }
        public long Revision { get; set; }
        public List<PhotoState> Photos { get; set; } = new List<PhotoState>();
        public List<UploadedPosterPhotoState> PosterPhotos { get; set; } = new List<UploadedPosterPhotoState>();
        public string StorePhotoId { get; set; } = "";
        public string PhotoId { get; set; } = "";
        public string PosterId { get; set; } = "";
        /// <summary>
        /// Nullable, unlike the lists above, which start as empty lists. A message may hold no
        /// single photo, so readers must check for null.
        /// </summary>
        public PhotoState? Photo { get; set; }
        public bool Favorite { get; set; }
        /// <summary>
        /// ChunkIndex and ChunkCount are ints while TotalBytes is a long, so a byte total above
        /// int.MaxValue still fits. ChunkData defaults to the shared empty byte array, not null.
        /// </summary>
        public int ChunkIndex { get; set; }
        public int ChunkCount { get; set; }
        public long TotalBytes { get; set; }
        public byte[] ChunkData { get; set; } = Array.Empty<byte>();
    }

    public sealed class PosterDef
    {
        public int IconFrameIndex { get; set; }
        public string Id { get; set; } = "";
        public string ObjectId { get; set; } = "";
        public string NameKey { get; set; } = "";
        public string SloganKey { get; set; } = "";
        public string ContentKey { get; set; } = "";
        public string EffectDescriptionKey { get; set; } = "";
        public string DetailTextureAsset { get; set; } = "";
        public string PhotoConditionId { get; set; } = "";
        public PosterRarity Rarity { get; set; }
        public EffectRefDef[] EffectRefs { get; set; } = Array.Empty<EffectRefDef>();
        public bool CanReplaceUploadedPhoto { get; set; }
        /// <summary>
        /// InfiniteDuration and DurationDays (default 5) are stored independently. Nothing in this
        /// class makes one override the other.
        /// </summary>
        public bool InfiniteDuration { get; set; }
        public string[] ApplicableMechanicIds { get; set; } = Array.Empty<string>();
        public string[] ContractGroupIds { get; set; } = Array.Empty<string>();
        public int DurationDays { get; set; } = 5;
    }

    public sealed class PosterTriggerConditionStatus
    {
        public bool IsMet { get; set; }
        public string TextKey { get; set; } = "";
    }

    public sealed class PosterRackState
    {
        /// <summary>
        /// Each rack gets a fresh GUID in the same "N" format used for MirrorCustomerState.Id.
        /// </summary>
        public string InstanceId { get; set; } = Guid.NewGuid().ToString("N");
        public string LocationName { get; set; } = "";
        public int TileX { get; set; }
        public int TileY { get; set; }
        public string PosterId { get; set; } = "";
        /// <summary>
        /// A newly built rack has RemainingDays 0 and ActivatedDay -1.
        /// </summary>
        public int RemainingDays { get; set; }
        public int ActivatedDay { get; set; } = -1;
    }

    public sealed class PriceState
    {
        public int Cost { get; set; }
        public int MarketPrice { get; set; }
        public int CustomPrice { get; set; }
        public PriceBand Band { get; set; } = PriceBand.Market;
        /// <summary>
        /// Defaults to 1f, the multiplicative identity, so leaving it unset leaves any product it
        /// enters unchanged.
        /// </summary>
        public float PurchaseProbabilityMultiplier { get; set; } = 1f;
        /// <summary>
        /// Computed on every read as CustomPrice minus Cost, with no clamping and no use of
        /// MarketPrice. Cost 40 with CustomPrice 55 gives 15, CustomPrice 30 gives -10, and a
        /// CustomPrice still at its default 0 gives -40.
        /// </summary>
        public int Profit => CustomPrice - Cost;
    }

    public sealed class ProgressionState
    {
        public bool FirstRunStarterKitDelivered { get; set; }
        public bool BusinessIntroEventSeen { get; set; }
        public bool PosterTutorialEventSeen { get; set; }
        public bool TerminalReceived { get; set; }
        public bool FreeBusinessLicenseChoicePending { get; set; }
        /// <summary>
        /// The day fields in this class start at -1: this one, ContractOfferDay,
        /// ContractCustomerCountDay, DailySettlementDay, PurchaseOfferDay, FindShopOfferDay,
        /// ScheduledTrafficBonusDay and StarfruitHarvestDay. Revenues and counters start at 0.
        /// </summary>
        public int BusinessIntroEventDay { get; set; } = -1;
        public int DailyRevenue { get; set; }
        public int PreviousDayRevenue { get; set; }
        public int TotalRevenue { get; set; }
        public int MonthlyRevenue { get; set; }
        public int StarUnits { get; set; }
        /// <summary>
        /// StoreLevel is a free string starting at "stall", not an enum.
        /// </summary>
        public string StoreLevel { get; set; } = "stall";
        public string StoreDisplayName { get; set; } = "";
        public string StorePhotoFileName { get; set; } = "";
        /// <summary>
        /// The review tallies are three separate counters. Nothing here derives a total or rating
        /// from them, and HighestStoreRatingTier is stored on its own.
        /// </summary>
        public int PositiveReviewCount { get; set; }
        public int NeutralReviewCount { get; set; }
        public int NegativeReviewCount { get; set; }
        public int HighestStoreRatingTier { get; set; }
        public bool AllEmployeeRolesPermanentlyUnlocked { get; set; }
        public bool FullShoppingReviewsPermanentlyUnlocked { get; set; }
        public bool OpeningPosterDelivered { get; set; }
        public bool OpeningTrafficPosterDelivered { get; set; }
        public bool MegaphoneDelivered { get; set; }
        public bool FoodLicenseKitchenToolsDelivered { get; set; }
        public bool PosterRandomDropsUnlocked { get; set; }
        public bool PosterCopyShopUnlocked { get; set; }
        /// <summary>
        /// Every list in this class is created empty by its initializer, so a fresh state can be
        /// appended to without a null check.
        /// </summary>
        public List<string> EnabledMechanicIds { get; set; } = new List<string>();
        public List<string> DiscoveredShopInformationIds { get; set; } = new List<string>();
        public List<string> UnlockedValueTagIds { get; set; } = new List<string>();
        public List<string> EnabledValueTagIds { get; set; } = new List<string>();
        public List<string> UnlockedSupplierValueTagIds { get; set; } = new List<string>();
        public List<string> UnlockedCustomerBehaviorIds { get; set; } = new List<string>();
        public List<string> UnlockedCustomerEffectIds { get; set; } = new List<string>();
        public List<string> UnlockedAppIds { get; set; } = new List<string>();
        public List<string> UnlockedBusinessLicenseIds { get; set; } = new List<string>();
        public List<string> UnlockedSupplierShopIds { get; set; } = new List<string>();
        public List<SupplierShopSlotUnlockState> SupplierShopSlotUnlocks { get; set; } = new List<SupplierShopSlotUnlockState>();
        public List<SupplierOfferRotationState> SupplierOfferRotations { get; set; } = new List<SupplierOfferRotationState>();
        public List<StoreReviewState> StoreReviews { get; set; } = new List<StoreReviewState>();
        public List<CustomerReviewMemoryState> CustomerReviewMemories { get; set; } = new List<CustomerReviewMemoryState>();
        public List<string> InvitedCustomerNpcNames { get; set; } = new List<string>();
        public List<ContractState> ContractStates { get; set; } = new List<ContractState>();
        public List<string> ProcessedContractEventIds { get; set; } = new List<string>();
        public List<ContractProgressAuditState> ContractProgressAuditEntries { get; set; } = new List<ContractProgressAuditState>();
        public int ContractOfferDay { get; set; } = -1;
        public int ContractOfferNonce { get; set; }
        /// <summary>
        /// ContractCustomerCount sits beside ContractCustomerCountDay, as StarfruitHarvestCount
        /// does beside StarfruitHarvestDay. This class never resets a count when its day changes.
        /// </summary>
        public int ContractCustomerCount { get; set; }
        public int ContractCustomerCountDay { get; set; } = -1;
        public bool ContractGroupBenefitsMigrated { get; set; }
        public List<ContractGroupBenefitState> ContractGroupBenefits { get; set; } = new List<ContractGroupBenefitState>();
        public List<ContractCustomerBenefitState> ContractCustomerBenefits { get; set; } = new List<ContractCustomerBenefitState>();
        public List<SupplierPerkState> SupplierPerks { get; set; } = new List<SupplierPerkState>();
        public List<PhotoState> Photos { get; set; } = new List<PhotoState>();
        public List<UploadedPosterPhotoState> UploadedPosterPhotos { get; set; } = new List<UploadedPosterPhotoState>();
        public bool ShopLedgerMarketStatsVisible { get; set; }
        public List<LedgerEntry> Ledger { get; set; } = new List<LedgerEntry>();
        public List<CheckoutSnapshotState> CheckoutSnapshots { get; set; } = new List<CheckoutSnapshotState>();
        public int DailySettlementDay { get; set; } = -1;
        public List<EmployeeCandidateState> EmployeeCandidates { get; set; } = new List<EmployeeCandidateState>();
        public List<EmployeeState> Employees { get; set; } = new List<EmployeeState>();
        public List<EmployeeFormerState> FormerEmployees { get; set; } = new List<EmployeeFormerState>();
        public int PurchaseOfferDay { get; set; } = -1;
        public int PurchaseOfferRerollNonce { get; set; }
        public List<DailyPurchaseOfferState> DailyPurchaseOffers { get; set; } = new List<DailyPurchaseOfferState>();
        public int FindShopOfferDay { get; set; } = -1;
        public List<string> FindShopOfferIds { get; set; } = new List<string>();
        public bool PreviousDayWasRain { get; set; }
        public int ScheduledTrafficBonusDay { get; set; } = -1;
        public int ScheduledTrafficBonusAmount { get; set; }
        public CustomerTrafficState CustomerTraffic { get; set; } = new CustomerTrafficState();
        public bool FirstMelonValueTagAwarded { get; set; }
        public string FlowerKingSeasonKey { get; set; } = "";
        public int StarfruitHarvestCount { get; set; }
        public int StarfruitHarvestDay { get; set; } = -1;
        public List<SupplierPurchaseStatState> SupplierPurchaseStats { get; set; } = new List<SupplierPurchaseStatState>();
        public List<SupplierDailyPurchaseState> SupplierDailyPurchases { get; set; } = new List<SupplierDailyPurchaseState>();
        public List<ProductSalesStatState> ProductSalesStats { get; set; } = new List<ProductSalesStatState>();
        public List<MegaphoneKeywordUseState> MegaphoneKeywordUses { get; set; } = new List<MegaphoneKeywordUseState>();
    }

    public sealed class PlayerProgressionState
    {
        public long PlayerId { get; set; }
        /// <summary>
        /// Pairs one ProgressionState with a player id; CosPlayerFacts holds the same pairing plus
        /// version and base revision fields.
        /// </summary>
        public ProgressionState Progression { get; set; } = new ProgressionState();
    }

    public sealed class PromotionWindowState
    {
        /// <summary>
        /// SchemaVersion starts at 1 and PreparedDay at -1 rather than 0.
        /// </summary>
        public int SchemaVersion { get; set; } = 1;
        public int PreparedDay { get; set; } = -1;
        public List<PromotionWindowSlotState> Slots { get; set; } = new List<PromotionWindowSlotState>();
        public List<PromotionalItemMarketState> DailyMarketStates { get; set; } = new List<PromotionalItemMarketState>();
        /// <summary>
        /// Built with StringComparer.OrdinalIgnoreCase, so keys differing only in letter case, such
        /// as "Apple" and "apple", share one count.
        /// </summary>
        public Dictionary<string, int> DailyStockedCounts { get; set; } =
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    }

    public sealed class PromotionWindowSlotState
    {
        public string SlotId { get; set; } = "";
        /// <summary>
        /// PlacedItem and ActiveItem are both nullable snapshots; ChangedDay and ActiveDay start at
        /// -1 and GrowthStage at 0.
        /// </summary>
        public PromotionalItemSnapshot? PlacedItem { get; set; }
        public PromotionalItemSnapshot? ActiveItem { get; set; }
        public int ChangedDay { get; set; } = -1;
        public int ActiveDay { get; set; } = -1;
        public int GrowthStage { get; set; }
        public int PreorderUnlockDay { get; set; } = -1;
    }

    public sealed class PromotionalItemSnapshot
    {
        public string RuntimeType { get; set; } = "";
        public string QualifiedItemId { get; set; } = "";
        public int Quality { get; set; }
        public string PreserveType { get; set; } = "";
        public string PreservedItemId { get; set; } = "";
        public string TintColor { get; set; } = "";
        public string ClothingColor { get; set; } = "";
        public bool ColorSameIndexAsParentSheetIndex { get; set; }
        public bool ClothingIsPrismatic { get; set; }
        /// <summary>
        /// Unlike DailyStockedCounts above, this dictionary uses StringComparer.Ordinal, so keys
        /// match case-sensitively, character by character.
        /// </summary>
        public Dictionary<string, string> ModData { get; set; } =
            new Dictionary<string, string>(StringComparer.Ordinal);
    }

    public sealed class PromotionalItemMarketState
    {
        public int Day { get; set; } = -1;
        public string ItemKey { get; set; } = "";
        /// <summary>
        /// The three demand counters are independent ints. Nothing in this class ties AddedDemand
        /// to RemainingDemand and ConsumedDemand, or keeps any of them non-negative.
        /// </summary>
        public int AddedDemand { get; set; }
        public int RemainingDemand { get; set; }
        public int ConsumedDemand { get; set; }
        /// <summary>
        /// Nullable, so an unset value (null) stays distinct from an explicit 0.
        /// </summary>
        public int? ExternalStockOverride { get; set; }
        public float PremiumAcceptanceBonus { get; set; }
    }

    public sealed class PromotionSlotDef
    {
        public string Id { get; set; } = "";
        public string NameKey { get; set; } = "";
        public string EffectKey { get; set; } = "";
        public string Kind { get; set; } = "";
        /// <summary>
        /// MaxGrowthStages defaults to 5 while PromotionWindowSlotState.GrowthStage starts at 0.
        /// Neither type bounds one by the other.
        /// </summary>
        public int MaxGrowthStages { get; set; } = 5;
        public int Priority { get; set; }
        public int DemandAmount { get; set; }
        public int PremiumPercent { get; set; }
        public int PricePercent { get; set; }
        public int TrafficCap { get; set; }
        public int TrafficPercent { get; set; }
        public bool RequiresPreviousSale { get; set; }
        public bool RequiresNoPreviousSale { get; set; }
    }

    public sealed class CosReceiptClaimRequest
    {
        public int ProtocolVersion { get; set; } = 1;
        public string CustomerId { get; set; } = "";
        public string CheckoutRunId { get; set; } = "";
        public ulong FarmId { get; set; }
        public int Day { get; set; }
        /// <summary>
        /// FinalizedTotal is an int, the same type as MirrorCustomerState.ReceiptTotalPreview. Only
        /// the request carries it.
        /// </summary>
        public int FinalizedTotal { get; set; }
    }

    public sealed class CosReceiptClaimResult
    {
        public int ProtocolVersion { get; set; } = 1;
        public string CustomerId { get; set; } = "";
        public string CheckoutRunId { get; set; } = "";
        public ulong FarmId { get; set; }
        public int Day { get; set; }
        /// <summary>
        /// Accepted starts false, so a result built without setting it reads as not accepted.
        /// ClaimantPlayerId is a long like the other player ids here.
        /// </summary>
        public bool Accepted { get; set; }
        public long ClaimantPlayerId { get; set; }
    }
}
