/*
 * Gathers the whole state tree into one object: flags, counters, day markers, lists of string ids
 * and lists of the record types declared among the models. Nested state objects and every list
 * start as new, empty instances, so code reading a fresh SaveData finds no null member apart from
 * the one nullable bool. Day markers start at -1 and counters at 0. LifecycleCheckpointState keeps
 * one day marker for each of twelve phases. Two small records store a per-owner branch rotation
 * position and a megaphone keyword use.
 */
using System.Text.Json.Serialization;

namespace CommercializationOfStardewValley.Models
{
    public sealed class SaveData
    {
        /// <summary>
        /// Starts at 0, so a new instance carries the lowest schema value until it is set.
        /// </summary>
        public int SchemaVersion { get; set; }
        /// <summary>
        /// Lifecycle and SharedProgression start as new objects, not null; PlayerProgressions
        /// starts as an empty list.
        /// </summary>
        public LifecycleCheckpointState Lifecycle { get; set; } = new();
        public ProgressionState SharedProgression { get; set; } = new();
        public List<PlayerProgressionState> PlayerProgressions { get; set; } = new();
        /// <summary>
        /// PersistenceRevision and LastPersistedUtcTicks are longs starting at 0.
        /// </summary>
        public long PersistenceRevision { get; set; }
        public long LastPersistedUtcTicks { get; set; }
        /// <summary>
        /// A nullable bool with three states: null until assigned, then true or false, so an unset
        /// value is told apart from false.
        /// </summary>
        public bool? LastProgressionSeparateWallets { get; set; }
        public bool FirstRunStarterKitDelivered { get; set; }
        public bool BusinessIntroEventSeen { get; set; }
        /// <summary>
        /// Starts at -1, not 0, so an unset day differs from day 0.
        /// </summary>
        public int BusinessIntroEventDay { get; set; } = -1;
        public bool PosterTutorialEventSeen { get; set; }
        public bool TerminalReceived { get; set; }
        public bool FreeBusinessLicenseChoicePending { get; set; }
        /// <summary>
        /// The four revenue totals are independent ints; nothing in this class keeps TotalRevenue
        /// equal to any sum of the others.
        /// </summary>
        public int DailyRevenue { get; set; }
        public int PreviousDayRevenue { get; set; }
        public int TotalRevenue { get; set; }
        public int MonthlyRevenue { get; set; }
        public bool IsStoreOpen { get; set; }
        /// <summary>
        /// Starts as "stall".
        /// </summary>
        public string StoreLevel { get; set; } = "stall";
        public string StoreDisplayName { get; set; } = "";
        public string StorePhotoFileName { get; set; } = "";
        /// <summary>
        /// These id lists are List&lt;string&gt; and start empty, so membership tests scan the list
        /// and duplicate ids are not blocked.
        /// </summary>
        public List<string> EnabledMechanicIds { get; set; } = new();
        public List<string> DiscoveredShopInformationIds { get; set; } = new();
        public List<string> UnlockedValueTagIds { get; set; } = new();
        public List<string> EnabledValueTagIds { get; set; } = new();
        public List<string> UnlockedSupplierValueTagIds { get; set; } = new();
        public List<string> UnlockedCustomerBehaviorIds { get; set; } = new();
        public List<string> UnlockedCustomerEffectIds { get; set; } = new();
        public List<string> UnlockedAppIds { get; set; } = new();
        public List<string> UnlockedBusinessLicenseIds { get; set; } = new();
        public List<string> UnlockedSupplierShopIds { get; set; } = new();
        public List<SupplierShopSlotUnlockState> SupplierShopSlotUnlocks { get; set; } = new();
        public List<SupplierOfferRotationState> SupplierOfferRotations { get; set; } = new();
        /// <summary>
        /// StarUnits and LikePoints are plain ints starting at 0.
        /// </summary>
        public int StarUnits { get; set; }
        public int LikePoints { get; set; }
        public bool StarCurrencyMigrated { get; set; }
        /// <summary>
        /// The three review counts are separate ints, not computed from StoreReviews, so they can
        /// differ from that list's length.
        /// </summary>
        public int PositiveReviewCount { get; set; }
        public int NeutralReviewCount { get; set; }
        public int NegativeReviewCount { get; set; }
        public int HighestStoreRatingTier { get; set; }
        public List<StoreReviewState> StoreReviews { get; set; } = new();
        public List<CustomerReviewMemoryState> CustomerReviewMemories { get; set; } = new();
        public bool AllEmployeeRolesPermanentlyUnlocked { get; set; }
        public bool FullShoppingReviewsPermanentlyUnlocked { get; set; }
        public bool RatingSampleGateMigrated { get; set; }
        public bool OpeningPosterDelivered { get; set; }
        public bool OpeningTrafficPosterDelivered { get; set; }
        public bool MegaphoneDelivered { get; set; }
        public bool FoodLicenseKitchenToolsDelivered { get; set; }
        public bool PosterRandomDropsUnlocked { get; set; }
        public bool PosterCopyShopUnlocked { get; set; }
        public List<string> InvitedCustomerNpcNames { get; set; } = new();
        /// <summary>
        /// ContractOfferDay starts at -1 and ContractOfferNonce at 0.
        /// </summary>
        public int ContractOfferDay { get; set; } = -1;
        public int ContractOfferNonce { get; set; }
        public int ContractCustomerCount { get; set; }
        /// <summary>
        /// ContractCustomerCount is paired with the day it belongs to, which starts at -1.
        /// </summary>
        public int ContractCustomerCountDay { get; set; } = -1;
        public bool ContractGroupBenefitsMigrated { get; set; }
        /// <summary>
        /// Contract records and their group, customer and supplier benefit lists all start empty.
        /// </summary>
        public List<ContractState> ContractStates { get; set; } = new();
        public List<ContractGroupBenefitState> ContractGroupBenefits { get; set; } = new();
        public List<ContractCustomerBenefitState> ContractCustomerBenefits { get; set; } = new();
        public List<SupplierPerkState> SupplierPerks { get; set; } = new();
        /// <summary>
        /// Shelves, delivery, checkout, customer and order lists all start empty rather than null.
        /// </summary>
        public List<ShelfState> Shelves { get; set; } = new();
        public List<DeliveryPackageState> DeliveryPackages { get; set; } = new();
        public List<PendingDeliveryPackageState> PendingDeliveryPackages { get; set; } = new();
        public List<PendingDelivery> PendingDeliveries { get; set; } = new();
        public List<PendingCartRecoveryState> PendingCartRecoveries { get; set; } = new();
        public List<CheckoutRun> PendingCheckouts { get; set; } = new();
        public List<MirrorCustomerState> MirrorCustomers { get; set; } = new();
        public List<TakeoutOrderState> TakeoutOrders { get; set; } = new();
        public bool CustomerAutoSpawnPaused { get; set; }
        public bool ShopLedgerMarketStatsVisible { get; set; }
        /// <summary>
        /// OpenStores is a list of per-location records beside the StoreBranches list, and the two
        /// are stored independently.
        /// </summary>
        public List<OpenStoreState> OpenStores { get; set; } = new();
        public List<StoreBranchState> StoreBranches { get; set; } = new();
        public List<ShopBranchProfileState> ShopBranchProfiles { get; set; } = new();
        public List<string> OpenedStoreLocationNames { get; set; } = new();
        public List<PosterRackState> PosterRacks { get; set; } = new();
        public List<PhotoState> Photos { get; set; } = new();
        public List<UploadedPosterPhotoState> UploadedPosterPhotos { get; set; } = new();
        public List<LedgerEntry> Ledger { get; set; } = new();
        public List<CheckoutSnapshotState> CheckoutSnapshots { get; set; } = new();
        public List<EmployeeCandidateState> EmployeeCandidates { get; set; } = new();
        public List<EmployeeState> Employees { get; set; } = new();
        public List<EmployeeFormerState> FormerEmployees { get; set; } = new();
        public List<CustomerBranchRotationState> CustomerBranchRotations { get; set; } = new();
        /// <summary>
        /// DailySettlementDay, PurchaseOfferDay, FindShopOfferDay, ScheduledTrafficBonusDay,
        /// LastStockAgingDay and StarfruitHarvestDay all start at -1 rather than 0.
        /// </summary>
        public int DailySettlementDay { get; set; } = -1;
        public int PurchaseOfferDay { get; set; } = -1;
        /// <summary>
        /// A plain int starting at 0.
        /// </summary>
        public int PurchaseOfferRerollNonce { get; set; }
        public int FindShopOfferDay { get; set; } = -1;
        public List<string> FindShopOfferIds { get; set; } = new();
        public int NextCustomerTime { get; set; }
        /// <summary>
        /// Starts at 0.
        /// </summary>
        public int NextCustomerOwnerRotationIndex { get; set; }
        public bool PreviousDayWasRain { get; set; }
        public int ScheduledTrafficBonusDay { get; set; } = -1;
        /// <summary>
        /// This amount is paired with ScheduledTrafficBonusDay above.
        /// </summary>
        public int ScheduledTrafficBonusAmount { get; set; }
        /// <summary>
        /// Starts as an empty string.
        /// </summary>
        public string FlowerKingSeasonKey { get; set; } = "";
        public List<DailyPurchaseOfferState> DailyPurchaseOffers { get; set; } = new();
        public List<DailyMarketState> DailyMarketStates { get; set; } = new();
        public List<DailyMarketFamilyState> DailyMarketFamilyStates { get; set; } = new();
        public List<DailyMarketItemDemandState> DailyMarketItemDemandStates { get; set; } = new();
        /// <summary>
        /// MarketDistribution, CustomerTraffic, ShopSimulation and GameplayGovernance start as new
        /// objects, not null.
        /// </summary>
        public MarketDistributionState MarketDistribution { get; set; } = new();
        public CustomerTrafficState CustomerTraffic { get; set; } = new();
        public int LastStockAgingDay { get; set; } = -1;
        public ShopSimulationSaveData ShopSimulation { get; set; } = new();
        public GameplayGovernanceSaveData GameplayGovernance { get; set; } = new();
        public List<SupplierPurchaseStatState> SupplierPurchaseStats { get; set; } = new();
        public List<SupplierDailyPurchaseState> SupplierDailyPurchases { get; set; } = new();
        public List<ProductSalesStatState> ProductSalesStats { get; set; } = new();
        public bool FirstMelonValueTagAwarded { get; set; }
        /// <summary>
        /// StarfruitHarvestCount is paired with StarfruitHarvestDay.
        /// </summary>
        public int StarfruitHarvestCount { get; set; }
        public int StarfruitHarvestDay { get; set; } = -1;
        public List<StoreAreaState> StoreAreas { get; set; } = new();
        /// <summary>
        /// Starts at 0.
        /// </summary>
        public int MarketFamilyLayoutVersion { get; set; }
        public List<MegaphoneKeywordUseState> MegaphoneKeywordUses { get; set; } = new();
    }
    /// <summary>
    /// Holds one rotation position per owner; NextBranchIndex starts at 0, and this class does not
    /// bound it by any branch count.
    /// </summary>
    public sealed class CustomerBranchRotationState
    {
        public long OwnerPlayerId { get; set; }
        public int NextBranchIndex { get; set; }
    }
    /// <summary>
    /// Holds twelve day markers, one per phase, each starting at -1, so each phase's day is stored
    /// independently of the others.
    /// </summary>
    public sealed class LifecycleCheckpointState
    {
        public int EconomyRolloverDay { get; set; } = -1;
        public int EmployeeTerminationDay { get; set; } = -1;
        public int EmployeePayrollDay { get; set; } = -1;
        public int PendingDeliveryPackagesDay { get; set; } = -1;
        public int PendingOrdersDay { get; set; } = -1;
        public int ValueTagCountersDay { get; set; } = -1;
        public int PosterRolloverDay { get; set; } = -1;
        public int DayStartedEffectsDay { get; set; } = -1;
        public int CustomerTrafficDay { get; set; } = -1;
        public int ShopSimulationDay { get; set; } = -1;
        public int EmployeeCommutesDay { get; set; } = -1;
        public int ShelfMarketRefreshDay { get; set; } = -1;
    }
    /// <summary>
    /// One record per effect, target and day; Day starts at -1, and this class does not reject a
    /// repeated triple.
    /// </summary>
    public sealed class MegaphoneKeywordUseState
    {
        public string EffectId { get; set; } = "";
        public string TargetId { get; set; } = "";
        public int Day { get; set; } = -1;
    }
}
