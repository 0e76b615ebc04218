/*
 * Builds a progression-state snapshot from a legacy save object and tracks which save domains have
 * changed, advancing a persistence revision as changes arrive. CreateLegacyProgressionState copies
 * each progression field of the source into a new ProgressionState and returns what
 * CloneProgressionState makes of it. MarkDirty keeps the accumulated dirtyDomains flags. It calls
 * AdvanceRevision when a change is new or touches progression, so the revision on Current moves
 * forward through PersistenceLifecycleAlgorithms.NextRevision.
 */
using System.Text.Json;
using CommercializationOfStardewValley.Models;
using StardewModdingAPI;
using StardewValley;

namespace CommercializationOfStardewValley.Services
{
    public sealed partial class SaveDataService
    {
        /// <summary>
        /// Reads only the given source and touches no instance state, so it can run before any
        /// dirty tracking or revision bookkeeping exists.
        /// </summary>
        private static ProgressionState CreateLegacyProgressionState(SaveData source)
        {
            // Each property listed below is assigned straight from the same-named source property.
            // A progression field added to SaveData must also be added here, or the result keeps
            // whatever value ProgressionState itself gives that property.
            ProgressionState state = new()
            {
                // Legacy save fields and the existing SaveData property aliases bind to this same
                // object, so this immutable references segment shares every handler-mutated reference
                // without another owner-level JSON projection.
                FirstRunStarterKitDelivered = source.FirstRunStarterKitDelivered,
                BusinessIntroEventSeen = source.BusinessIntroEventSeen,
                BusinessIntroEventDay = source.BusinessIntroEventDay,
                PosterTutorialEventSeen = source.PosterTutorialEventSeen,
                TerminalReceived = source.TerminalReceived,
                FreeBusinessLicenseChoicePending = source.FreeBusinessLicenseChoicePending,
                DailyRevenue = source.DailyRevenue,
                PreviousDayRevenue = source.PreviousDayRevenue,
                TotalRevenue = source.TotalRevenue,
                MonthlyRevenue = source.MonthlyRevenue,
                StoreLevel = source.StoreLevel,
                StoreDisplayName = source.StoreDisplayName,
                StorePhotoFileName = source.StorePhotoFileName,
                EnabledMechanicIds = source.EnabledMechanicIds,
                DiscoveredShopInformationIds = source.DiscoveredShopInformationIds,
                UnlockedValueTagIds = source.UnlockedValueTagIds,
                EnabledValueTagIds = source.EnabledValueTagIds,
                UnlockedSupplierValueTagIds = source.UnlockedSupplierValueTagIds,
                UnlockedCustomerBehaviorIds = source.UnlockedCustomerBehaviorIds,
                UnlockedCustomerEffectIds = source.UnlockedCustomerEffectIds,
                UnlockedAppIds = source.UnlockedAppIds,
                UnlockedBusinessLicenseIds = source.UnlockedBusinessLicenseIds,
                UnlockedSupplierShopIds = source.UnlockedSupplierShopIds,
                SupplierShopSlotUnlocks = source.SupplierShopSlotUnlocks,
                SupplierOfferRotations = source.SupplierOfferRotations,
                StarUnits = source.StarUnits,
                PositiveReviewCount = source.PositiveReviewCount,
                NeutralReviewCount = source.NeutralReviewCount,
                NegativeReviewCount = source.NegativeReviewCount,
                HighestStoreRatingTier = source.HighestStoreRatingTier,
                AllEmployeeRolesPermanentlyUnlocked = source.AllEmployeeRolesPermanentlyUnlocked,
                FullShoppingReviewsPermanentlyUnlocked = source.FullShoppingReviewsPermanentlyUnlocked,
                StoreReviews = source.StoreReviews,
                CustomerReviewMemories = source.CustomerReviewMemories,
                OpeningPosterDelivered = source.OpeningPosterDelivered,
                OpeningTrafficPosterDelivered = source.OpeningTrafficPosterDelivered,
                MegaphoneDelivered = source.MegaphoneDelivered,
                FoodLicenseKitchenToolsDelivered = source.FoodLicenseKitchenToolsDelivered,
                InvitedCustomerNpcNames = source.InvitedCustomerNpcNames,
                PosterRandomDropsUnlocked = source.PosterRandomDropsUnlocked,
                PosterCopyShopUnlocked = source.PosterCopyShopUnlocked,
                ContractStates = source.ContractStates,
                ContractOfferDay = source.ContractOfferDay,
                ContractOfferNonce = source.ContractOfferNonce,
                ContractCustomerCountDay = source.ContractCustomerCountDay,
                ContractCustomerCount = source.ContractCustomerCount,
                ContractGroupBenefitsMigrated = source.ContractGroupBenefitsMigrated,
                ContractGroupBenefits = source.ContractGroupBenefits,
                ContractCustomerBenefits = source.ContractCustomerBenefits,
                SupplierPerks = source.SupplierPerks,
                Photos = source.Photos,
                UploadedPosterPhotos = source.UploadedPosterPhotos,
                Ledger = source.Ledger,
                CheckoutSnapshots = source.CheckoutSnapshots,
                ShopLedgerMarketStatsVisible = source.ShopLedgerMarketStatsVisible,
                EmployeeCandidates = source.EmployeeCandidates,
                Employees = source.Employees,
                FormerEmployees = source.FormerEmployees,
                DailySettlementDay = source.DailySettlementDay,
                PurchaseOfferDay = source.PurchaseOfferDay,
                PurchaseOfferRerollNonce = source.PurchaseOfferRerollNonce,
                DailyPurchaseOffers = source.DailyPurchaseOffers,
                FindShopOfferDay = source.FindShopOfferDay,
                FindShopOfferIds = source.FindShopOfferIds,
                PreviousDayWasRain = source.PreviousDayWasRain,
                ScheduledTrafficBonusDay = source.ScheduledTrafficBonusDay,
                ScheduledTrafficBonusAmount = source.ScheduledTrafficBonusAmount,
                CustomerTraffic = source.CustomerTraffic,
                FirstMelonValueTagAwarded = source.FirstMelonValueTagAwarded,
                FlowerKingSeasonKey = source.FlowerKingSeasonKey,
                StarfruitHarvestDay = source.StarfruitHarvestDay,
                StarfruitHarvestCount = source.StarfruitHarvestCount,
                SupplierPurchaseStats = source.SupplierPurchaseStats,
                SupplierDailyPurchases = source.SupplierDailyPurchases,
                ProductSalesStats = source.ProductSalesStats,
                MegaphoneKeywordUses = source.MegaphoneKeywordUses
            };

            // The caller gets the object CloneProgressionState produces from this intermediate
            // state with its second argument set to true, not the intermediate object itself.
            return CloneProgressionState(state, true);
        }

        /// <summary>
        /// Flags the given domains as changed and decides whether the change deserves a new
        /// persistence revision. Repeated marks of already-flagged non-progression domains are
        /// absorbed without advancing it.
        /// </summary>
        private void MarkDirty(DirtyDomains domains)
        {
            // The revision advances when the request includes Progression, or when at least one
            // requested bit is not yet set in dirtyDomains. For example, if dirtyDomains already
            // holds domain A, marking A again does nothing to the revision. Marking A together
            // with an unflagged domain B advances it once. Any mark including Progression always
            // advances, even if Progression is already dirty.
            if ((domains & DirtyDomains.Progression) != 0 || (dirtyDomains & domains) != domains)
                AdvanceRevision();

            // The bits are merged only after the check above, because merging first would make
            // every requested domain look already flagged, and non-progression changes would never
            // advance the revision.
            dirtyDomains |= domains;
        }

        /// <summary>
        /// Only this method writes the revision here; MarkDirty is the caller shown.
        /// </summary>
        private void AdvanceRevision()
        {
            // The next value is chosen by NextRevision from the current one, so the stepping rule
            // lives in PersistenceLifecycleAlgorithms rather than in this class.
            Current.PersistenceRevision =
                PersistenceLifecycleAlgorithms.NextRevision(Current.PersistenceRevision);
        }
    }
}
