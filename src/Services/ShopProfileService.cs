/*
 * Tracks each store branch's experience per shop type and turns it into a daily snapshot of
 * levels, combination ranks and unlocked customer archetypes. That snapshot is then used to weight
 * customers, build multi-line customer orders and compute shop-specific bonuses. Each experience
 * writer (sales, shelf claims, license grants, shelf reconciliation) edits ShopTypeProgressState
 * rows on a ShopBranchProfileState, then rebuilds that profile's DailySnapshot, bumps
 * effectStateRevision, discovers shop information, refreshes permanent unlocks and saves, in that
 * order. Lookups such as GetShopTypeLevel go through GetDailySnapshot, which only the main player
 * rebuilds when the stored day is stale. All persistent state lives in services.Save.Current, and
 * the experience writers return early unless Context.IsMainPlayer holds.
 */
using CommercializationOfStardewValley.Models;
using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewValley;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CommercializationOfStardewValley.Services;

public sealed partial class ShopProfileService
{
    /// <summary>
    /// Identifiers for the takeout customer card that GetCustomerProbabilityCandidates adds by
    /// hand; it is not read from the archetype data, so these IDs must stay in step with whatever
    /// matches on them elsewhere.
    /// </summary>
    private const string ExternalTakeoutArchetypeId = "takeout_customer";
    private const string ExternalTakeoutCombinationId = "takeout_shop";
    private const string ExternalTakeoutDisplayNameKey = "customer_archetype.takeout";
    /// <summary>
    /// Experience per level and the level cap; the 1000 experience ceiling used by every experience
    /// writer here equals 100 times 10. MaxShopLevel is also the divisor that scales preference
    /// amounts in AddDailyItemPreference.
    /// </summary>
    public const int ExperiencePerLevel = 100;
    public const int MaxShopLevel = 10;
    private readonly ServiceHub services;
    /// <summary>
    /// Counter bumped by MarkEffectStateChanged whenever a snapshot, owner or daily card weight
    /// changes.
    /// </summary>
    private long effectStateRevision;
    private readonly Dictionary<string, (long Revision, bool Present, bool HasVisibleNpc)> shopTypePresenceCache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// One row of a branch's customer pool before contract adjustments; BaseWeight comes from
    /// GetArchetypeWeight, or from the takeout formula for the external takeout row.
    /// </summary>
    private sealed class CustomerProbabilityCandidate
    {
        public string ArchetypeId { get; init; } = "";

        public string DisplayNameKey { get; init; } = "";

        /// <summary>
        /// Set from GetCustomerSourceId for data archetypes, or to the takeout combination ID for
        /// the external takeout row.
        /// </summary>
        public string SourceId { get; init; } = "";

        public float BaseWeight { get; init; }
    }

    public ShopProfileService(ServiceHub services)
    {
        this.services = services;
    }

    /// <summary>
    /// Read-only view of the counter; two equal reads mean no MarkEffectStateChanged call happened
    /// between them, unless the counter wrapped.
    /// </summary>
    internal long EffectStateRevision => effectStateRevision;

    internal void MarkEffectStateChanged()
    {
        // Wraps to 1 rather than overflowing; since the counter starts at 0 and never returns to
        // it, 0 stays distinct from every value reached after a change.
        effectStateRevision = effectStateRevision == long.MaxValue ? 1 : effectStateRevision + 1;
    }

    /// <summary>
    /// Finds the branch's profile by trimmed, case-insensitive location name, or appends a new one
    /// to the save. An existing profile whose owner is 0 has that owner backfilled, and either way
    /// the starter grocery row is ensured before return. This method does not check for the main
    /// player itself.
    /// </summary>
    public ShopBranchProfileState GetOrCreateBranchProfile(string locationName)
    {
        string normalizedLocation = ResolveLocationName(locationName);
        long branchOwnerId = services.ProgressScopes.GetBranchOwnerPlayerId(normalizedLocation);
        ShopBranchProfileState? profile = services.Save.Current.ShopBranchProfiles.FirstOrDefault(candidate =>
            candidate.LocationName.Equals(normalizedLocation, StringComparison.OrdinalIgnoreCase));
        if (profile is not null)
        {
            // Owner 0 counts as unset, so the current owner from ProgressScopes is written once
            // and kept afterwards.
            if (profile.OwnerPlayerId == 0)
            {
                profile.OwnerPlayerId = branchOwnerId;
                MarkEffectStateChanged();
            }
            // Only adds the grocery row when the main player holds the store opening license and
            // the row is missing.
            EnsureStarterShopTypes(profile);
            return profile;
        }
        profile = new ShopBranchProfileState
        {
            LocationName = normalizedLocation,
            OwnerPlayerId = branchOwnerId
        };
        services.Save.Current.ShopBranchProfiles.Add(profile);
        MarkEffectStateChanged();
        EnsureStarterShopTypes(profile);
        return profile;
    }

    /// <summary>
    /// Returns today's snapshot for a branch. The main player creates missing profiles and rebuilds
    /// a snapshot whose Day is not today's TotalDays. Other players never create or rebuild here:
    /// they get a new empty snapshot when no profile exists, or the stored one even when it is
    /// stale.
    /// </summary>
    public ShopProfileSnapshotState GetDailySnapshot(string locationName)
    {
        string normalizedLocation = ResolveLocationName(locationName);
        ShopBranchProfileState? profile = services.Save.Current.ShopBranchProfiles.FirstOrDefault(candidate =>
            candidate.LocationName.Equals(normalizedLocation, StringComparison.OrdinalIgnoreCase));
        if (profile is null)
        {
            if (!Context.IsMainPlayer)
            {
                // This empty snapshot is not stored anywhere, so edits made to it by callers are
                // discarded.
                return new ShopProfileSnapshotState();
            }
            profile = GetOrCreateBranchProfile(normalizedLocation);
        }
        else if (Context.IsMainPlayer)
        {
            // EnsureStarterShopTypes may replace DailySnapshot with a fresh instance, which the
            // day check below then rebuilds unless that instance already carries today's day.
            EnsureStarterShopTypes(profile);
        }
        if (profile.DailySnapshot.Day != Game1.Date.TotalDays)
        {
            if (!Context.IsMainPlayer)
            {
                return profile.DailySnapshot;
            }
            // Rebuilding replaces the whole snapshot object, so per-day edits from
            // AdjustDailyCustomerCards and AddDailyItemPreference on the old one are dropped.
            profile.DailySnapshot = BuildSnapshot(profile, Game1.Date.TotalDays);
            MarkEffectStateChanged();
        }
        return profile.DailySnapshot;
    }

    /// <summary>
    /// Grants three one-way unlocks for one owner: all employee roles when three distinct licensed
    /// shop types reach level 5, full shopping reviews when three do or when the food shop alone
    /// does, and the showcase app when the owner has branches at three distinct locations. It
    /// returns whether any flag changed and does not save; the callers in this code save afterwards
    /// when they need persistence.
    /// </summary>
    public bool RefreshPermanentProgressionUnlocks(long ownerPlayerId)
    {
        if (!Context.IsMainPlayer)
        {
            return false;
        }

        ProgressionState progression = services.ProgressScopes.GetForPlayerId(ownerPlayerId);
        bool showcaseUnlocked = progression.UnlockedAppIds.Contains("showcase", StringComparer.OrdinalIgnoreCase);
        // Once all three unlocks are held there is nothing left to grant, so the scans below are
        // skipped.
        if (progression.AllEmployeeRolesPermanentlyUnlocked
            && progression.FullShoppingReviewsPermanentlyUnlocked
            && showcaseUnlocked)
        {
            return false;
        }

        // Without separate wallets every profile counts toward the one progression, so the owner
        // filter is applied only when wallets are split.
        IEnumerable<ShopBranchProfileState> ownedProfiles = services.Save.Current.ShopBranchProfiles;
        if (services.ProgressScopes.UsesSeparateWallets)
        {
            ownedProfiles = ownedProfiles
                .Where(profile => services.ProgressScopes.GetBranchOwnerPlayerId(profile.LocationName) == ownerPlayerId);
        }

        // A shop type counts only if this progression holds its required license and its level,
        // computed as if licensed, is at least 5. Duplicates across branches collapse, so the same
        // shop type at level 5 on two branches counts once toward the threshold of three.
        HashSet<string> passedShopTypes = ownedProfiles
            .SelectMany(profile => profile.TypeProgress ?? [])
            .Where(progress => progress is not null
                && services.Data.ShopTypes.TryGetValue(progress.ShopTypeId, out ShopTypeDef? shopType)
                && progression.UnlockedBusinessLicenseIds.Contains(
                    shopType.RequiredLicenseId,
                    StringComparer.OrdinalIgnoreCase)
                && ShopProfileAlgorithms.CalculateShopLevel(
                    progress.Experience,
                    licensed: true,
                    ExperiencePerLevel,
                    MaxShopLevel) >= 5)
            .Select(progress => progress.ShopTypeId)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Branch ownership here is read from StoreBranchState.OwnerPlayerId, while profiles above
        // resolve owners through ProgressScopes.
        IEnumerable<StoreBranchState> ownedBranches = services.Save.Current.StoreBranches ?? [];
        if (services.ProgressScopes.UsesSeparateWallets)
        {
            ownedBranches = ownedBranches.Where(branch => branch.OwnerPlayerId == ownerPlayerId);
        }
        // Counts distinct non-blank location names, so two branch records at the same location
        // count as one toward the showcase threshold.
        int licensedWorldWideBranchCount = ownedBranches
            .Where(branch => !string.IsNullOrWhiteSpace(branch.LocationName))
            .Select(branch => branch.LocationName)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count();

        bool progressChanged = false;
        if (!progression.AllEmployeeRolesPermanentlyUnlocked && passedShopTypes.Count >= 3)
        {
            progression.AllEmployeeRolesPermanentlyUnlocked = true;
            progressChanged = true;
        }
        if (!progression.FullShoppingReviewsPermanentlyUnlocked
            && (passedShopTypes.Count >= 3 || passedShopTypes.Contains("food_shop")))
        {
            progression.FullShoppingReviewsPermanentlyUnlocked = true;
            progressChanged = true;
        }
        if (!showcaseUnlocked && licensedWorldWideBranchCount >= 3)
        {
            progression.UnlockedAppIds.Add("showcase");
            progressChanged = true;
        }
        return progressChanged;
    }

    /// <summary>
    /// Refreshes unlocks for every known owner. With shared progression everything lives under
    /// owner ID 0, so a single call is made; otherwise owner IDs are gathered from progressions,
    /// branches and profiles, skipping 0, and deduplicated.
    /// </summary>
    public bool RefreshPermanentProgressionUnlocks()
    {
        if (!Context.IsMainPlayer)
        {
            return false;
        }
        if (services.ProgressScopes.UsesSharedProgression)
        {
            return RefreshPermanentProgressionUnlocks(0);
        }

        HashSet<long> playerIds = services.Save.Current.PlayerProgressions
            .Where(state => state is not null && state.PlayerId != 0)
            .Select(state => state.PlayerId)
            .Concat(services.Save.Current.StoreBranches
                .Where(branch => branch.OwnerPlayerId != 0)
                .Select(branch => branch.OwnerPlayerId))
            .Concat(services.Save.Current.ShopBranchProfiles
                .Where(profile => profile.OwnerPlayerId != 0)
                .Select(profile => profile.OwnerPlayerId))
            .ToHashSet();
        bool changed = false;
        foreach (long ownerPlayerId in playerIds)
        {
            // Uses |= rather than || so every owner is refreshed even after an earlier one already
            // reported a change.
            changed |= RefreshPermanentProgressionUnlocks(ownerPlayerId);
        }
        return changed;
    }

    /// <summary>
    /// Refreshes first so an owner who has just qualified sees the unlock on the same call. On
    /// other players the refresh returns immediately and only the stored flag is read.
    /// </summary>
    public bool AreFullShoppingReviewsUnlocked(string locationName)
    {
        long ownerPlayerId = services.ProgressScopes.GetBranchOwnerPlayerId(locationName);
        RefreshPermanentProgressionUnlocks(ownerPlayerId);
        return services.ProgressScopes.GetForPlayerId(ownerPlayerId)
            .FullShoppingReviewsPermanentlyUnlocked;
    }

    /// <summary>
    /// The viewer falls back from the local player to the master player to 0; with shared
    /// progression the lookup always uses owner 0 whatever the viewer is.
    /// </summary>
    public bool IsComprehensiveShowcaseUnlocked()
    {
        long viewerId = Game1.player?.UniqueMultiplayerID
            ?? Game1.MasterPlayer?.UniqueMultiplayerID
            ?? 0;
        long lookupId = services.ProgressScopes.UsesSharedProgression
            ? 0
            : viewerId;
        RefreshPermanentProgressionUnlocks(lookupId);
        return services.ProgressScopes.GetForPlayerId(lookupId)
            .UnlockedAppIds.Contains("showcase", StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Builds the ranked customer pool shown for a branch. Candidates are the unlocked,
    /// shelf-supported archetypes of the channel, plus the external takeout card for the in-store
    /// channel. Contract rules turn their base weights into adjusted values, and zero-weight
    /// entries are dropped. Ties in the descending sort are broken by archetype ID so the order is
    /// repeatable.
    /// </summary>
    public IReadOnlyList<CustomerPoolEntryState> GetCustomerPool(string locationName, string channel = "InStore")
    {
        string normalizedLocation = ResolveLocationName(locationName);
        ShopProfileSnapshotState snapshot = GetDailySnapshot(normalizedLocation);
        List<CustomerProbabilityCandidate> candidates = GetCustomerProbabilityCandidates(
            snapshot,
            normalizedLocation,
            channel,
            includeExternalTakeout: channel.Equals("InStore", StringComparison.OrdinalIgnoreCase));
        // The returned array is index-aligned with candidates, which is why the selection below
        // reads it by index; Weight and Probability both receive the adjusted value.
        float[] probabilities = GetAdjustedCustomerProbabilities(candidates, snapshot, normalizedLocation);
        return candidates.Select((candidate, index) => new CustomerPoolEntryState
        {
            ArchetypeId = candidate.ArchetypeId,
            DisplayNameKey = candidate.DisplayNameKey,
            SourceId = candidate.SourceId,
            Weight = probabilities[index],
            Probability = probabilities[index]
        }).Where(entry => entry.Probability > 0f)
            .OrderByDescending(entry => entry.Probability)
            .ThenBy(entry => entry.ArchetypeId, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Daily rebuild for the main player: legacy demand state is cleared first, then every location
    /// named by a branch, an open store or an existing profile gets a profile (created if needed)
    /// and a snapshot for today. Information discovery runs once after all snapshots exist.
    /// </summary>
    public void RefreshDailyProfiles()
    {
        if (!Context.IsMainPlayer)
        {
            return;
        }
        ClearLegacyDemandRuntimeState();
        HashSet<string> locations = services.Save.Current.StoreBranches
            .Select(branch => branch.LocationName)
            .Concat(services.Save.Current.OpenStores.Select(store => store.LocationName))
            .Concat(services.Save.Current.ShopBranchProfiles.Select(profile => profile.LocationName))
            .Where(location => !string.IsNullOrWhiteSpace(location))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (string location in locations)
        {
            ShopBranchProfileState profile = GetOrCreateBranchProfile(location);
            profile.DailySnapshot = BuildSnapshot(profile, Game1.Date.TotalDays);
            MarkEffectStateChanged();
        }
        DiscoverShopInformationFromProfiles();
    }

    /// <summary>Rebuilds today's customer and category-demand cards for branches owned by one license scope.</summary>
    public void RefreshDailySnapshotsForLicense(long ownerPlayerId)
    {
        if (!Context.IsMainPlayer)
        {
            return;
        }
        foreach (ShopBranchProfileState profile in services.Save.Current.ShopBranchProfiles)
        {
            long branchOwnerId = services.ProgressScopes.GetBranchOwnerPlayerId(profile.LocationName);
            // With shared wallets every branch belongs to the same license scope, so all snapshots
            // are rebuilt regardless of ownerPlayerId.
            if (!services.ProgressScopes.UsesSeparateWallets || branchOwnerId == ownerPlayerId)
            {
                profile.DailySnapshot = BuildSnapshot(profile, Game1.Date.TotalDays);
                MarkEffectStateChanged();
            }
        }
        DiscoverShopInformationFromProfiles();
    }

    /// <summary>
    /// Adds the mechanic ID of each shop type at level 1 or higher on any branch to that branch's
    /// progression, and returns whether anything was added.
    /// </summary>
    public bool DiscoverShopInformationFromProfiles()
    {
        if (!Context.IsMainPlayer)
        {
            return false;
        }
        bool changed = false;
        foreach (ShopBranchProfileState profile in services.Save.Current.ShopBranchProfiles)
        {
            ProgressionState progression = services.ProgressScopes.GetForBranch(profile.LocationName);
            // A stale snapshot is built only for this check and is not stored back on the profile.
            ShopProfileSnapshotState snapshot = profile.DailySnapshot.Day == Game1.Date.TotalDays
                ? profile.DailySnapshot
                : BuildSnapshot(profile, Game1.Date.TotalDays);
            foreach (ShopTypeLevelState shopType in snapshot.ShopTypes.Where(state => state.Level > 0))
            {
                if (services.Data.ShopTypes.TryGetValue(shopType.ShopTypeId, out ShopTypeDef? definition)
                    && !string.IsNullOrWhiteSpace(definition.MechanicId)
                    && !progression.DiscoveredShopInformationIds.Contains(definition.MechanicId, StringComparer.OrdinalIgnoreCase))
                {
                    // The stored ID is trimmed; the containment check above compares
                    // case-insensitively.
                    progression.DiscoveredShopInformationIds.Add(definition.MechanicId.Trim());
                    changed = true;
                }
            }
        }
        return changed;
    }

    public void ClearLegacyDemandRuntimeState()
    {
        SaveData save = services.Save.Current;
        // Demand demographics are former runtime state and are never consulted
        // by the customer card probability calculation. Remove them so an upgraded
        // save has one unambiguous source of daily card truth.
        save.DailyMarketFamilyStates.Clear();
        save.DailyMarketItemDemandStates.Clear();
        // The two market objects are replaced with new instances instead of being cleared in
        // place.
        save.MarketDistribution = new MarketDistributionState();
        save.ShopSimulation.Market = new MarketDemandState();
        save.ShopSimulation.NeedPools.Clear();
    }

    /// <summary>
    /// Grants a flat amount to one shop type at one branch. result starts as a level-zero card so
    /// the out value is set even on the false path. It is false for other players or unknown shop
    /// types.
    /// </summary>
    public bool AddExperience(string shopTypeId, int amount, string locationName, out ShopTypeLevelState result)
    {
        result = new ShopTypeLevelState { ShopTypeId = shopTypeId };
        if (!Context.IsMainPlayer || !services.Data.ShopTypes.ContainsKey(shopTypeId))
        {
            return false;
        }
        IReadOnlyList<ShopTypeLevelState> changed = AddExperience(new[] { shopTypeId }, amount, locationName);
        // The rebuilt snapshot holds a row for every defined shop type, so this lookup finds the
        // row that was just changed.
        result = changed.First(state => state.ShopTypeId.Equals(shopTypeId, StringComparison.OrdinalIgnoreCase));
        return true;
    }

    /// <summary>
    /// Credits sales experience for one cart item. Shop types qualify when their
    /// SellingExperiencePerUnit is non-negative and the item's effective categories match, with the
    /// grocery shop using its own sale rule. Each qualifying non-grocery row gains at a rate set by
    /// its level before the sale. The grocery row is then credited at its slower rate whenever at
    /// least one shop type qualified, even when grocery itself did not. Returns the experience
    /// actually granted.
    /// </summary>
    public int AddSalesExperienceForItem(
        CustomerCartItem sale,
        int quantity,
        string locationName,
        long ownerPlayerId)
    {
        // Non-main players, non-positive quantities, blank IDs and items the store cannot resolve
        // grant nothing.
        if (!Context.IsMainPlayer
            || quantity <= 0
            || string.IsNullOrWhiteSpace(locationName)
            || string.IsNullOrWhiteSpace(sale.ItemId)
            || !services.Store.TryResolveStockItemDef(sale.ItemId, out CosItemDef? item)
            || item is null)
        {
            return 0;
        }

        string normalizedLocation = ResolveLocationName(locationName);
        ShopBranchProfileState profile = GetOrCreateBranchProfile(normalizedLocation);
        // Backfills only an unset owner; the profile's owner is never overwritten from this
        // argument.
        if (profile.OwnerPlayerId == 0 && ownerPlayerId != 0)
        {
            profile.OwnerPlayerId = ownerPlayerId;
        }

        IReadOnlyList<CosItemCategory> effectiveCategories = services.Store.GetEffectiveProductCategories(
            item.Category,
            sale.ValueTagData);
        // Sales without a stored product form tag count as the Loose form.
        string productForm = sale.ValueTagData.TryGetValue("product_form", out string? storedForm)
            ? storedForm
            : "Loose";
        string[] credentialedShopTypeIds = services.Data.ShopTypes.Values
            .Where(shopType => shopType.SellingExperiencePerUnit >= 0
                && (shopType.Id.Equals("grocery_shop", StringComparison.OrdinalIgnoreCase)
                    ? services.Store.IsGroceryShopExperienceSale(item, effectiveCategories, productForm)
                    : shopType.AcceptedCategories.Any(effectiveCategories.Contains)))
            .Select(shopType => shopType.Id)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (credentialedShopTypeIds.Length == 0)
        {
            return 0;
        }

        int changedAmount = 0;
        foreach (string shopTypeId in credentialedShopTypeIds)
        {
            // The grocery row is granted separately below at its slower rate.
            if (shopTypeId.Equals("grocery_shop", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            ShopTypeProgressState progressState = profile.TypeProgress
                .FirstOrDefault(candidate => candidate.ShopTypeId.Equals(shopTypeId, StringComparison.OrdinalIgnoreCase))
                ?? new ShopTypeProgressState { ShopTypeId = shopTypeId };
            // The row is appended only when the lookup above created it; an existing row is
            // already in the list.
            if (!profile.TypeProgress.Contains(progressState))
            {
                profile.TypeProgress.Add(progressState);
            }
            // The rate is fixed by the level before this sale. For example, 4 units at level 2
            // earn 5 each, 20 in total, even if the row crosses into level 3 partway through.
            int beforeLevel = ShopProfileAlgorithms.CalculateShopLevel(
                progressState.Experience,
                licensed: true,
                ExperiencePerLevel,
                MaxShopLevel);
            changedAmount += AddSalesExperienceToProgress(
                progressState,
                quantity,
                CalculateSalesExperiencePerUnit(beforeLevel));
        }

        // The grocery row is created on demand here, just as the specialist rows are in the loop
        // above.
        ShopTypeProgressState groceryProgress = profile.TypeProgress
            .FirstOrDefault(candidate => candidate.ShopTypeId.Equals("grocery_shop", StringComparison.OrdinalIgnoreCase))
            ?? new ShopTypeProgressState { ShopTypeId = "grocery_shop" };
        if (!profile.TypeProgress.Contains(groceryProgress))
        {
            profile.TypeProgress.Add(groceryProgress);
        }
        int groceryLevel = ShopProfileAlgorithms.CalculateShopLevel(
            groceryProgress.Experience,
            licensed: true,
            ExperiencePerLevel,
            MaxShopLevel);
        changedAmount += AddSalesExperienceToProgress(
            groceryProgress,
            quantity,
            CalculateGrocerySalesExperiencePerUnit(groceryLevel));

        // Zero means every credited row was already at 1000, so nothing is rebuilt or saved.
        if (changedAmount <= 0)
        {
            return 0;
        }
        profile.DailySnapshot = BuildSnapshot(profile, Game1.Date.TotalDays);
        MarkEffectStateChanged();
        DiscoverShopInformationFromProfiles();
        RefreshPermanentProgressionUnlocks(ownerPlayerId);
        services.Save.Save();
        return changedAmount;
    }

    /// <summary>
    /// Per-unit sales experience by current level: 5 below level 3, 2 for levels 3 to 5, and 1 from
    /// level 6 upward.
    /// </summary>
    public static int CalculateSalesExperiencePerUnit(int level)
    {
        return level switch
        {
            < 3 => 5,
            < 6 => 2,
            _ => 1
        };
    }

    /// <summary>
    /// The Grocery Store is a broad retail business rather than a specialist
    /// credential like the other shops, so cash sales grant this smaller,
    /// slower stock XP.
    /// </summary>
    public static int CalculateGrocerySalesExperiencePerUnit(int level)
    {
        // Three less than the general rate with a floor of 1, so levels 0 to 2 give 2 per unit and
        // every higher level gives 1.
        return Math.Max(1, CalculateSalesExperiencePerUnit(level) - 3);
    }

    /// <summary>
    /// Adds the per-unit gain for each sold unit, capped at 1000, and reports
    /// the amount actually granted.
    /// </summary>
    private static int AddSalesExperienceToProgress(
        ShopTypeProgressState progress,
        int quantity,
        int gainPerUnit)
    {
        // A gain of 0 or less still adds 1 per unit. Example: at 995 with a gain of 5 and 3 units,
        // the first unit reaches 1000, the loop stops and 5 is returned.
        int grantedExperience = 0;
        int remainingUnits = Math.Max(0, quantity);
        while (remainingUnits-- > 0 && progress.Experience < 1000)
        {
            int before = progress.Experience;
            progress.Experience = Math.Min(
                1000,
                progress.Experience + Math.Max(1, gainPerUnit));
            grantedExperience += progress.Experience - before;
        }
        return grantedExperience;
    }

    /// <summary>
    /// Credits each accepted shelf-placed object once. Identical licensed
    /// rows on one branch intentionally accumulate by identity.
    /// </summary>
    public bool ClaimShelfExperience(
        string locationName,
        IEnumerable<(string ShopTypeId, string Identity, int Experience)> awards)
    {
        if (!Context.IsMainPlayer || string.IsNullOrWhiteSpace(locationName))
        {
            return false;
        }

        ShopBranchProfileState profile = GetOrCreateBranchProfile(locationName);
        // Older saves can hold a null claim list, so it is created before use.
        profile.ShelfExperienceClaimedIds ??= new List<string>();
        bool changed = false;
        foreach ((string shopTypeId, string id, int requested) in awards)
        {
            if (string.IsNullOrWhiteSpace(shopTypeId) || string.IsNullOrWhiteSpace(id) || requested <= 0)
            {
                continue;
            }
            // The claim key joins the trimmed shop type and identity with a colon and is compared
            // case-insensitively, so a repeated pair in the same awards list is also skipped once
            // the first is recorded.
            string claimKey = shopTypeId.Trim() + ":" + id.Trim();
            if (profile.ShelfExperienceClaimedIds.Contains(claimKey, StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }
            ShopTypeProgressState? progressState = profile.TypeProgress.FirstOrDefault(candidate =>
                candidate.ShopTypeId.Equals(shopTypeId, StringComparison.OrdinalIgnoreCase));
            if (progressState is null)
            {
                progressState = new ShopTypeProgressState { ShopTypeId = shopTypeId.Trim() };
            }
            if (!profile.TypeProgress.Contains(progressState))
            {
                profile.TypeProgress.Add(progressState);
            }

            // Shelf awards are added at face value, not scaled by level, and clamped to 0 to 1000.
            progressState.Experience = Math.Clamp(progressState.Experience + requested, 0, 1000);
            profile.ShelfExperienceClaimedIds.Add(claimKey);
            changed = true;
        }
        if (!changed)
        {
            return false;
        }
        profile.DailySnapshot = BuildSnapshot(profile, Game1.Date.TotalDays);
        MarkEffectStateChanged();
        DiscoverShopInformationFromProfiles();
        // Unlocks are refreshed for the profile's stored owner, which may still be 0 if it was
        // never resolved.
        RefreshPermanentProgressionUnlocks(profile.OwnerPlayerId);
        services.Save.Save();
        return true;
    }

    /// <summary>
    /// Missing licenses never create experience. A licensed new card starts at
    /// level zero, but a positive grant immediately lifts it to level one.
    /// </summary>
    public IReadOnlyList<ShopTypeLevelState> AddExperienceForLicenses(
        IEnumerable<string> licenseIds,
        int amount,
        string locationName)
    {
        if (!Context.IsMainPlayer)
        {
            return Array.Empty<ShopTypeLevelState>();
        }

        // Blank IDs are dropped and the rest trimmed; an empty result grants nothing.
        HashSet<string> normalizedLicenseIds = licenseIds
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Select(id => id.Trim())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (normalizedLicenseIds.Count == 0)
        {
            return Array.Empty<ShopTypeLevelState>();
        }

        // Selects each shop type whose required license is in the given set; several licenses may
        // map to several shop types, and all of them receive the same amount.
        string[] shopTypeIds = services.Data.ShopTypes.Values
            .Where(shopType => normalizedLicenseIds.Contains(shopType.RequiredLicenseId))
            .Select(shopType => shopType.Id)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        return AddExperience(shopTypeIds, amount, locationName);
    }

    /// <summary>
    /// Replaces the computed shelf-EXP entitlements for every given branch,
    /// clearing any pool on a component whose contribution (and any paid
    /// core value) has ended. The permanent per-shelf-object exposure ledger
    /// is unchanged, so re-placing the same object can never grant again —
    /// removal and placement always reconcile to exactly the placed stock.
    /// </summary>
    public bool ReplaceExperienceFromPlacedShelves(
        IReadOnlyDictionary<string, Dictionary<string, int>> experienceByLocation)
    {
        if (!Context.IsMainPlayer)
        {
            return false;
        }

        // Every previously pooled branch is visited even with nothing placed
        // now, so the last removed piece of stock is what zeroes a shop.
        HashSet<string> locations = services.Save.Current.ShopBranchProfiles
            .Where(profile => !string.IsNullOrWhiteSpace(profile.LocationName))
            .Select(profile => profile.LocationName.Trim())
            .Concat(experienceByLocation.Keys
                .Where(location => !string.IsNullOrWhiteSpace(location))
                .Select(location => location.Trim()))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        bool changed = false;
        foreach (string locationName in locations)
        {
            // A location absent from the map leaves byType null, which gives every shop type a
            // desired value of 0.
            experienceByLocation.TryGetValue(locationName, out Dictionary<string, int>? byType);
            ShopBranchProfileState? profile = services.Save.Current.ShopBranchProfiles
                .FirstOrDefault(candidate => candidate.LocationName.Equals(
                    locationName,
                    StringComparison.OrdinalIgnoreCase));
            // A branch with no profile and nothing positive placed is skipped rather than given an
            // empty profile.
            if (profile is null)
            {
                if (byType is null || byType.Values.All(value => value <= 0))
                {
                    continue;
                }
                profile = GetOrCreateBranchProfile(locationName);
            }

            // The store opening license is read from the branch's own progression scope.
            ProgressionState progression = services.ProgressScopes.GetForBranch(locationName);
            bool profileChanged = false;
            // Every defined shop type is reconciled, not only those in the map, so a type with no
            // contribution loses its row.
            foreach (ShopTypeDef shopType in services.Data.ShopTypes.Values)
            {
                int desired = Math.Clamp(
                    byType?.GetValueOrDefault(shopType.Id) ?? 0,
                    0,
                    1000);
                ShopTypeProgressState? state = profile.TypeProgress.FirstOrDefault(candidate =>
                    candidate.ShopTypeId.Equals(shopType.Id, StringComparison.OrdinalIgnoreCase));
                // The grocery row survives while the store opening license is
                // held, even when no shelf currently contributes to it.
                bool pendingGroceryCore = shopType.Id.Equals(
                        "grocery_shop",
                        StringComparison.OrdinalIgnoreCase)
                    && progression.UnlockedBusinessLicenseIds.Contains(
                        "store_opening",
                        StringComparer.OrdinalIgnoreCase);
                // Example: grocery has desired 0 while store opening is held, so its row is kept
                // but its experience is set to 0 below; any other shop type with desired 0 has its
                // row removed.
                if (desired <= 0 && !pendingGroceryCore)
                {
                    if (state is not null)
                    {
                        profile.TypeProgress.Remove(state);
                        profileChanged = true;
                    }
                    continue;
                }
                if (state is null)
                {
                    state = new ShopTypeProgressState { ShopTypeId = shopType.Id };
                    profile.TypeProgress.Add(state);
                    profileChanged = true;
                }
                // The row's experience becomes exactly the shelf-derived value, replacing whatever
                // other paths had added to that row before.
                if (state.Experience != desired)
                {
                    state.Experience = desired;
                    profileChanged = true;
                }
            }
            if (profileChanged)
            {
                profile.DailySnapshot = BuildSnapshot(profile, Game1.Date.TotalDays);
                MarkEffectStateChanged();
                changed = true;
            }
        }

        if (!changed)
        {
            return false;
        }
        DiscoverShopInformationFromProfiles();
        // Several branches and owners may have changed, so unlocks are refreshed for all owners
        // rather than one.
        RefreshPermanentProgressionUnlocks();
        services.Save.Save();
        return true;
    }

    /// <summary>
    /// Shared body of the flat experience grants. Unknown or blank IDs are filtered before the
    /// main-player check, and the amount is added as is and clamped to 0 to 1000, so a negative
    /// amount lowers experience. Returns the new snapshot rows for the affected shop types.
    /// </summary>
    private IReadOnlyList<ShopTypeLevelState> AddExperience(IEnumerable<string> shopTypeIds, int amount, string locationName)
    {
        string[] normalizedShopTypeIds = shopTypeIds
            .Where(id => !string.IsNullOrWhiteSpace(id) && services.Data.ShopTypes.ContainsKey(id.Trim()))
            .Select(id => id.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (!Context.IsMainPlayer || normalizedShopTypeIds.Length == 0)
        {
            return Array.Empty<ShopTypeLevelState>();
        }
        ShopBranchProfileState profile = GetOrCreateBranchProfile(locationName);
        foreach (string shopTypeId in normalizedShopTypeIds)
        {
            ShopTypeProgressState? progressState = profile.TypeProgress.FirstOrDefault(candidate =>
                candidate.ShopTypeId.Equals(shopTypeId, StringComparison.OrdinalIgnoreCase));
            if (progressState is null)
            {
                progressState = new ShopTypeProgressState { ShopTypeId = shopTypeId };
                profile.TypeProgress.Add(progressState);
            }
            // These additive database amounts intentionally stay linear.
            progressState.Experience = Math.Clamp(progressState.Experience + amount, 0, 1000);
        }
        profile.DailySnapshot = BuildSnapshot(profile, Game1.Date.TotalDays);
        MarkEffectStateChanged();
        DiscoverShopInformationFromProfiles();
        RefreshPermanentProgressionUnlocks(profile.OwnerPlayerId);
        services.Save.Save();
        return profile.DailySnapshot.ShopTypes
            .Where(state => normalizedShopTypeIds.Contains(state.ShopTypeId, StringComparer.OrdinalIgnoreCase))
            .ToList();
    }

    /// <summary>
    /// Builds one customer order for a branch. Candidates are filtered exactly as in the customer
    /// pool, except that the external takeout card is not an archetype here. A primary archetype is
    /// drawn by weight; in-store orders may add extra sources whose count comes from the grocery
    /// level. Lines from each source's template are listed in priority order and zero-quantity
    /// lines are dropped, so the result is null when no line remains.
    /// </summary>
    public CustomerOrderState? CreateCustomerOrder(string locationName, Random random, string channel = "InStore")
    {
        if (!Context.IsMainPlayer)
        {
            return null;
        }
        ShopProfileSnapshotState snapshot = GetDailySnapshot(locationName);
        List<CustomerArchetypeDef> candidates = services.Data.CustomerArchetypes.Values
            .Where(archetype => !archetype.IsLegacyAlias)
            .Where(archetype => archetype.Channel.Equals(channel, StringComparison.OrdinalIgnoreCase))
            .Where(archetype => IsArchetypeUnlocked(archetype, snapshot, locationName))
            .Where(archetype => services.Data.OrderTemplates.ContainsKey(archetype.OrderTemplateId))
            .Where(archetype => HasRequiredShelf(archetype, locationName))
            .ToList();
        if (candidates.Count == 0)
        {
            return null;
        }
        // Weights come from the in-store pool, so on another channel the candidates get weight
        // zero and selection falls back to a uniform pick.
        CustomerArchetypeDef selected = SelectWeightedArchetype(candidates, snapshot, locationName, random);
        List<CustomerArchetypeDef> sources = new() { selected };
        if (channel.Equals("InStore", StringComparison.OrdinalIgnoreCase))
        {
            List<CustomerArchetypeDef> secondaryCandidates = candidates
                .Where(candidate => !candidate.Id.Equals(selected.Id, StringComparison.OrdinalIgnoreCase))
                .Where(candidate => !IsRestaurantArchetype(candidate))
                .Where(candidate => !IsAquariumVisitArchetype(candidate))
                .ToList();
            // Restaurant and aquarium-visit customers stay single-source; every other primary may
            // gain the extra sources granted by grocery level effects.
            int additionalCount = IsRestaurantArchetype(selected) || IsAquariumVisitArchetype(selected)
                ? 0
                : GetAdditionalDemandCount(locationName);
            for (int index = 0; index < additionalCount; index++)
            {
                if (secondaryCandidates.Count == 0)
                {
                    // Extra buying occasions can repeat unrelated customer
                    // archetypes: the primary category remains a distinct
                    // source, while a second Groceries need may come from a
                    // different shopper.
                    secondaryCandidates = candidates
                        .Where(candidate => !IsRestaurantArchetype(candidate))
                        .Where(candidate => !IsAquariumVisitArchetype(candidate))
                        .ToList();
                }
                if (secondaryCandidates.Count == 0)
                {
                    break;
                }
                CustomerArchetypeDef additional = SelectWeightedArchetype(secondaryCandidates, snapshot, locationName, random);
                sources.Add(additional);
                // The picked archetype is removed so later extras differ from it until the list
                // runs dry and is refilled above.
                secondaryCandidates.RemoveAll(candidate => candidate.Id.Equals(additional.Id, StringComparison.OrdinalIgnoreCase));
            }
        }
        // The order's template and channel come from the primary archetype, even though lines also
        // come from the extra sources.
        OrderTemplateDef template = services.Data.OrderTemplates[selected.OrderTemplateId];
        List<CustomerOrderLineState> lines = new();
        foreach (CustomerArchetypeDef archetype in sources)
        {
            // Each source keeps its own archetype ID on its lines, so a mixed order can tell which
            // shopper each line belongs to.
            OrderTemplateDef sourceTemplate = services.Data.OrderTemplates[archetype.OrderTemplateId];
            lines.AddRange(sourceTemplate.Lines
                .OrderBy(line => line.Priority)
                .Select(line => CreateOrderLine(line, snapshot, random, archetype.Id))
                .Where(line => line.TargetQuantity > 0));
        }
        CustomerOrderState? order = new()
        {
            ArchetypeId = selected.Id,
            SourceArchetypeIds = sources.Select(archetype => archetype.Id).ToList(),
            TemplateId = template.Id,
            Channel = selected.Channel,
            Lines = lines
        };
        return order.Lines.Count == 0 ? null : order;
    }

    /// <summary>
    /// True when any branch visible to the local viewer has an active shop type or combination to
    /// which the mechanic applies for this category. With shared progression every branch is
    /// visible. Each branch snapshot may be rebuilt on the main player as a side effect.
    /// </summary>
    public bool IsInformationMechanicApplicableToCategory(
        string mechanicId,
        CosItemCategory category)
    {
        if (string.IsNullOrWhiteSpace(mechanicId))
        {
            return false;
        }
        long viewerId = Game1.player?.UniqueMultiplayerID
            ?? Game1.MasterPlayer?.UniqueMultiplayerID
            ?? 0;
        foreach (ShopBranchProfileState profile in services.Save.Current.ShopBranchProfiles
            .Where(profile => services.ProgressScopes.UsesSharedProgression
                || services.ProgressScopes.GetBranchOwnerPlayerId(profile.LocationName) == viewerId))
        {
            ShopProfileSnapshotState snapshot = GetDailySnapshot(profile.LocationName);
            if (ShopInformationPropagationAlgorithms.IsApplicable(
                mechanicId,
                category,
                services.Data.ShopTypes,
                services.Data.ShopCombinations,
                snapshot.ShopTypes.Where(state => state.Level > 0).Select(state => state.ShopTypeId),
                snapshot.Combinations.Where(state => state.Rank > 0).Select(state => state.CombinationId)))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Same test, limited to one branch's snapshot.
    /// </summary>
    public bool IsInformationMechanicApplicableToCategory(
        string mechanicId,
        CosItemCategory category,
        string locationName)
    {
        if (string.IsNullOrWhiteSpace(mechanicId) || string.IsNullOrWhiteSpace(locationName))
        {
            return false;
        }

        ShopProfileSnapshotState snapshot = GetDailySnapshot(locationName);
        return ShopInformationPropagationAlgorithms.IsApplicable(
            mechanicId,
            category,
            services.Data.ShopTypes,
            services.Data.ShopCombinations,
            snapshot.ShopTypes.Where(state => state.Level > 0).Select(state => state.ShopTypeId),
            snapshot.Combinations.Where(state => state.Rank > 0).Select(state => state.CombinationId));
    }

    /// <summary>
    /// Whether a shop mechanic is usable at one accessed branch right now.
    /// </summary>
    public bool IsMechanicActiveInBranch(string mechanicId, string locationName)
    {
        if (string.IsNullOrWhiteSpace(mechanicId) || string.IsNullOrWhiteSpace(locationName))
        {
            return false;
        }
        // Mechanics not tied to any shop type are plain toggles in the branch's progression. Shop
        // mechanics instead need a shop type at level 1 or more that carries the mechanic.
        bool shopMechanic = services.Data.ShopTypes.Values.Any(shopType =>
            shopType.MechanicId.Equals(mechanicId, StringComparison.OrdinalIgnoreCase));
        if (!shopMechanic)
        {
            return services.ProgressScopes.GetForBranch(locationName).EnabledMechanicIds
                .Contains(mechanicId, StringComparer.OrdinalIgnoreCase);
        }
        ShopProfileSnapshotState snapshot = GetDailySnapshot(locationName);
        return snapshot.ShopTypes.Any(state => state.Level > 0
            && services.Data.ShopTypes.TryGetValue(state.ShopTypeId, out ShopTypeDef? shopType)
            && shopType.MechanicId.Equals(mechanicId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Whether a shop mechanic can currently act at ANY accessed branch
    /// (shared confirmations reaching a station the confirming player left).
    /// </summary>
    public bool IsMechanicActiveGlobally(string mechanicId, StardewValley.Farmer? player = null)
    {
        if (string.IsNullOrWhiteSpace(mechanicId))
        {
            return false;
        }
        bool shopMechanic = services.Data.ShopTypes.Values.Any(shopType =>
            shopType.MechanicId.Equals(mechanicId, StringComparison.OrdinalIgnoreCase));
        if (!shopMechanic)
        {
            // The non-shop toggle is read from the given player's scope; a null player is passed
            // through to ProgressScopes unchanged.
            return services.ProgressScopes.GetForPlayer(player).EnabledMechanicIds
                .Contains(mechanicId, StringComparer.OrdinalIgnoreCase);
        }
        // The viewer is the given player, then the local player, then the master player, then 0.
        long viewerId = player?.UniqueMultiplayerID
            ?? Game1.player?.UniqueMultiplayerID
            ?? Game1.MasterPlayer?.UniqueMultiplayerID
            ?? 0;
        return services.Save.Current.ShopBranchProfiles
            .Where(profile => services.ProgressScopes.UsesSharedProgression
                || services.ProgressScopes.GetBranchOwnerPlayerId(profile.LocationName) == viewerId)
            .Any(profile => GetDailySnapshot(profile.LocationName).ShopTypes.Any(state =>
                state.Level > 0
                && services.Data.ShopTypes.TryGetValue(state.ShopTypeId, out ShopTypeDef? shopType)
                && shopType.MechanicId.Equals(mechanicId, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// A blank combination ID means no requirement and counts as active. This check only needs a
    /// positive rank in the snapshot; IsCombinationVisible also requires every component to be
    /// active right now.
    /// </summary>
    public bool IsCombinationActive(string combinationId, string? locationName = null)
    {
        if (string.IsNullOrWhiteSpace(combinationId))
        {
            return true;
        }
        if (!string.IsNullOrWhiteSpace(locationName))
        {
            ShopProfileSnapshotState snapshot = GetDailySnapshot(locationName);
            return snapshot.Combinations.Any(state =>
                state.Rank > 0 && state.CombinationId.Equals(combinationId, StringComparison.OrdinalIgnoreCase));
        }
        // Without a location, any branch visible to the viewer with the combination at rank 1 or
        // more is enough.
        long viewerId = Game1.player?.UniqueMultiplayerID
            ?? Game1.MasterPlayer?.UniqueMultiplayerID
            ?? 0;
        return services.Save.Current.ShopBranchProfiles
            .Where(profile => services.ProgressScopes.UsesSharedProgression
                || services.ProgressScopes.GetBranchOwnerPlayerId(profile.LocationName) == viewerId)
            .Any(profile => GetDailySnapshot(profile.LocationName).Combinations.Any(state =>
            state.Rank > 0 && state.CombinationId.Equals(combinationId, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Uses the full presence test, so a ranked combination whose component shop types are not
    /// currently active is not visible.
    /// </summary>
    public bool IsCombinationVisible(string combinationId, string locationName)
    {
        if (string.IsNullOrWhiteSpace(combinationId) || string.IsNullOrWhiteSpace(locationName))
        {
            return false;
        }
        return IsCombinationPresent(GetDailySnapshot(locationName), combinationId, locationName);
    }

    /// <summary>
    /// Sets a daily weight multiplier and additive weight on every archetype whose template has a
    /// line accepting the category, at every branch. Values overwrite earlier ones rather than
    /// stacking. They live only in the current snapshot objects and are not saved, so they
    /// disappear whenever a snapshot is rebuilt.
    /// </summary>
    public void AdjustDailyCustomerCards(CosItemCategory category, float multiplier, int additive)
    {
        bool changed = false;
        foreach (ShopBranchProfileState profile in services.Save.Current.ShopBranchProfiles)
        {
            ShopProfileSnapshotState snapshot = GetDailySnapshot(profile.LocationName);
            foreach (CustomerArchetypeDef archetype in services.Data.CustomerArchetypes.Values)
            {
                if (!services.Data.OrderTemplates.TryGetValue(archetype.OrderTemplateId, out OrderTemplateDef? template)
                    || !template.Lines.Any(line => line.AcceptedCategories.Contains(category)))
                {
                    continue;
                }
                // A multiplier within 0.001 of 1 is treated as no change, and a negative
                // multiplier is ignored.
                if (multiplier >= 0 && MathF.Abs(multiplier - 1f) > .001f)
                {
                    snapshot.CustomerArchetypeWeightMultipliers[archetype.Id] = Math.Max(0, multiplier);
                    changed = true;
                }
                if (additive != 0)
                {
                    // The additive is scaled by a tenth and floored at 0. For example, 15 becomes
                    // 1.5 and -5 becomes 0.
                    snapshot.CustomerArchetypeAdditiveWeights[archetype.Id] = Math.Max(0, additive / 10f);
                    changed = true;
                }
            }
        }
        if (changed)
        {
            MarkEffectStateChanged();
        }
    }

    /// <summary>
    /// Single-branch form of the same adjustment, with the same overwrite and scaling rules.
    /// </summary>
    public void AdjustDailyCustomerCards(
        string locationName,
        CosItemCategory category,
        float multiplier,
        int additive)
    {
        if (string.IsNullOrWhiteSpace(locationName))
        {
            return;
        }
        ShopProfileSnapshotState snapshot = GetDailySnapshot(locationName);
        bool changed = false;
        foreach (CustomerArchetypeDef archetype in services.Data.CustomerArchetypes.Values)
        {
            if (!services.Data.OrderTemplates.TryGetValue(archetype.OrderTemplateId, out OrderTemplateDef? template)
                || !template.Lines.Any(line => line.AcceptedCategories.Contains(category)))
            {
                continue;
            }
            if (multiplier >= 0 && MathF.Abs(multiplier - 1f) > .001f)
            {
                snapshot.CustomerArchetypeWeightMultipliers[archetype.Id] = Math.Max(0, multiplier);
                changed = true;
            }
            if (additive != 0)
            {
                snapshot.CustomerArchetypeAdditiveWeights[archetype.Id] = Math.Max(0, additive / 10f);
                changed = true;
            }
        }
        if (changed)
        {
            MarkEffectStateChanged();
        }
    }

    /// <summary>
    /// Raises one item's daily preference score at every branch, within 1..5.
    /// </summary>
    public void AddDailyItemPreference(string itemId, int amount)
    {
        if (string.IsNullOrWhiteSpace(itemId) || amount <= 0)
        {
            return;
        }
        bool changed = false;
        foreach (ShopBranchProfileState profile in services.Save.Current.ShopBranchProfiles)
        {
            ShopProfileSnapshotState snapshot = GetDailySnapshot(profile.LocationName);
            // The raise is amount divided by MaxShopLevel with integer division and a minimum of
            // 1. For example, 25 adds 2 and 5 adds 1. A missing item starts from 0, so the first
            // grant gives at least 1.
            snapshot.PreferredItemScores[itemId] =
                Math.Clamp(snapshot.PreferredItemScores.GetValueOrDefault(itemId) + Math.Max(1, amount / MaxShopLevel), 1, 5);
            changed = true;
        }
        if (changed)
        {
            MarkEffectStateChanged();
        }
    }

    public void AddDailyItemPreference(string locationName, string itemId, int amount)
    {
        if (string.IsNullOrWhiteSpace(locationName)
            || string.IsNullOrWhiteSpace(itemId)
            || amount <= 0)
        {
            return;
        }

        ShopProfileSnapshotState snapshot = GetDailySnapshot(locationName);
        // Same scaling and 1 to 5 clamp as the all-branch form, applied to one branch.
        snapshot.PreferredItemScores[itemId] = Math.Clamp(
            snapshot.PreferredItemScores.GetValueOrDefault(itemId) + Math.Max(1, amount / MaxShopLevel),
            1,
            5);
        MarkEffectStateChanged();
    }

    /// <summary>
    /// Returns the highest preference score among keys that match any of the item's identities (its
    /// definition ID, the batch's item ID, the game object ID or the qualified ID), or 0 when none
    /// match.
    /// </summary>
    public int GetDailyItemPreferenceScore(
        string locationName,
        ShelfStockBatchState batch,
        CosItemDef item)
    {
        ShopProfileSnapshotState snapshot = GetDailySnapshot(locationName);
        string[] identities =
        [
            item.Id,
            batch.ItemId,
            item.StardewObjectId,
            item.QualifiedItemId
        ];
        return snapshot.PreferredItemScores
            .Where(pair => NpcRoutingAlgorithms.ItemIdentityMatches(pair.Key, identities))
            .Select(pair => pair.Value)
            .DefaultIfEmpty(0)
            .Max();
    }

    /// <summary>
    /// Card weight for one archetype: archetype weight times source level times the daily
    /// multiplier, plus the daily additive, floored at 0.01, then scaled by the gift multiplier.
    /// Example: weight 2, source level 3, multiplier 1.5 and additive 0.5 give 9.5 before the gift
    /// factor. A source level of 0 returns exactly 0, not the floor, so inactive sources drop out
    /// of the pool.
    /// </summary>
    private float GetArchetypeWeight(ShopProfileSnapshotState snapshot, CustomerArchetypeDef archetype, string locationName)
    {
        float multiplier = snapshot.CustomerArchetypeWeightMultipliers.GetValueOrDefault(archetype.Id, 1f);
        float additive = snapshot.CustomerArchetypeAdditiveWeights.GetValueOrDefault(archetype.Id, 0f);
        int sourceLevel = GetCustomerSourceLevel(snapshot, archetype, locationName);
        if (sourceLevel <= 0)
        {
            return 0f;
        }
        float baseWeight = Math.Max(0.01f, archetype.Weight * sourceLevel * Math.Max(0f, multiplier) + Math.Max(0f, additive));
        // The gift factor is driven by the forage shop's level, applies to archetypes with a
        // gift-box line, and also depends on a festival within three days and on weekends.
        int giftShopLevel = GetShopTypeLevel(locationName, "forage_shop");
        bool giftBoxCustomer = services.Data.OrderTemplates.TryGetValue(archetype.OrderTemplateId, out OrderTemplateDef? orderTemplate)
            && orderTemplate.Lines.Any(line => line.ProductForm.Equals("GiftBox", StringComparison.OrdinalIgnoreCase));
        float giftWeightMultiplier = ShopProfileAlgorithms.CalculateGiftCustomerWeightMultiplier(
            giftShopLevel,
            giftBoxCustomer,
            IsWithinThreeDaysBeforeFestival(locationName),
            Game1.Date.DayOfWeek == DayOfWeek.Saturday || Game1.Date.DayOfWeek == DayOfWeek.Sunday);
        return Math.Max(0.01f, baseWeight * giftWeightMultiplier);
    }

    /// <summary>
    /// Turns base weights into the final values via contract rules and the daily hot archetype; the
    /// result keeps the candidates' order.
    /// </summary>
    private float[] GetAdjustedCustomerProbabilities(
        IReadOnlyList<CustomerProbabilityCandidate> candidates,
        ShopProfileSnapshotState snapshot,
        string locationName)
    {
        List<string> candidateIds = candidates.Select(candidate => candidate.ArchetypeId).ToList();
        List<ContractCustomerWeightRule> rules = GetContractCustomerWeightRules(snapshot, locationName);
        return ShopProfileAlgorithms.ApplyContractCustomerBenefits(
            candidateIds,
            candidates.Select(candidate => candidate.BaseWeight),
            rules,
            GetDailyHotCustomerArchetypeId());
    }

    private List<CustomerProbabilityCandidate> GetCustomerProbabilityCandidates(
        ShopProfileSnapshotState snapshot,
        string locationName,
        string channel,
        bool includeExternalTakeout)
    {
        // These filters match CreateCustomerOrder's candidate filter, so the pool shows the same
        // archetypes orders can draw from.
        List<CustomerProbabilityCandidate> candidates = services.Data.CustomerArchetypes.Values
            .Where(archetype => !archetype.IsLegacyAlias)
            .Where(archetype => archetype.Channel.Equals(channel, StringComparison.OrdinalIgnoreCase))
            .Where(archetype => IsArchetypeUnlocked(archetype, snapshot, locationName))
            .Where(archetype => services.Data.OrderTemplates.ContainsKey(archetype.OrderTemplateId)
                && HasRequiredShelf(archetype, locationName))
            .Select(archetype => new CustomerProbabilityCandidate
            {
                ArchetypeId = archetype.Id,
                DisplayNameKey = archetype.DisplayNameKey,
                SourceId = GetCustomerSourceId(archetype),
                BaseWeight = GetArchetypeWeight(snapshot, archetype, locationName)
            })
            .ToList();
        // The external takeout customer is added only when this branch has the
        // takeout combination; its weight scales with that combination's rank.
        if (includeExternalTakeout
            && IsCombinationPresent(snapshot, ExternalTakeoutCombinationId, locationName))
        {
            // The card's level is the takeout combination's rank, or 0 if it has no rank.
            int sourceLevel = snapshot.Combinations
                .FirstOrDefault(state => state.CombinationId.Equals(
                    ExternalTakeoutCombinationId,
                    StringComparison.OrdinalIgnoreCase))
                ?.Rank ?? 0;
            float multiplier = snapshot.CustomerArchetypeWeightMultipliers
                .GetValueOrDefault(ExternalTakeoutArchetypeId, 1f);
            float additive = snapshot.CustomerArchetypeAdditiveWeights
                .GetValueOrDefault(ExternalTakeoutArchetypeId, 0f);
            // Unlike data archetypes this card has no archetype weight or gift factor. Example:
            // rank 2 with default daily values gives a base weight of 2.
            candidates.Add(new CustomerProbabilityCandidate
            {
                ArchetypeId = ExternalTakeoutArchetypeId,
                DisplayNameKey = ExternalTakeoutDisplayNameKey,
                SourceId = ExternalTakeoutCombinationId,
                BaseWeight = Math.Max(0.01f, sourceLevel * Math.Max(0f, multiplier) + Math.Max(0f, additive))
            });
        }
        return candidates;
    }

    /// <summary>
    /// The shop type, combination, or archetype a customer card counts as its source.
    /// </summary>
    private static string GetCustomerSourceId(CustomerArchetypeDef archetype)
    {
        // A required shop type takes precedence over a required combination; with neither, the
        // archetype is its own source.
        if (!string.IsNullOrWhiteSpace(archetype.RequiredShopTypeId))
        {
            return archetype.RequiredShopTypeId;
        }
        return !string.IsNullOrWhiteSpace(archetype.RequiredCombinationId)
            ? archetype.RequiredCombinationId
            : archetype.Id;
    }

    /// <summary>
    /// Builds one weight rule per contract benefit at this branch that has a positive bonus or
    /// transfer, a reward definition and an active shop type. The bonus is clamped to 75 percent
    /// and the transfer to 20. Transfer targets are kept only when their combination is present at
    /// this branch.
    /// </summary>
    private List<ContractCustomerWeightRule> GetContractCustomerWeightRules(
        ShopProfileSnapshotState snapshot,
        string locationName)
    {
        ProgressionState progression = services.ProgressScopes.GetForBranch(locationName);
        var rules = new List<ContractCustomerWeightRule>();
        foreach (ContractCustomerBenefitState benefit in progression.ContractCustomerBenefits ?? [])
        {
            if (benefit.CustomerWeightBonusPercent <= 0 && benefit.CombinationTransferPercent <= 0)
            {
                continue;
            }
            if (!services.Data.ContractCustomerRewards.TryGetValue(
                benefit.ShopTypeId,
                out ContractCustomerRewardDef? reward)
                || reward is null
                || !IsShopTypeActive(locationName, benefit.ShopTypeId, snapshot))
            {
                continue;
            }
            rules.Add(new ContractCustomerWeightRule
            {
                BaseArchetypeId = reward.BaseCustomerArchetypeId,
                WeightBonusPercent = Math.Clamp(benefit.CustomerWeightBonusPercent, 0, 75),
                TransferPercent = Math.Clamp(benefit.CombinationTransferPercent, 0, 20),
                ActiveTargetArchetypeIds = reward.CombinationTargets
                    .Where(target => IsCombinationPresent(snapshot, target.CombinationId, locationName))
                    .Select(target => target.ArchetypeId)
                    .Where(id => !string.IsNullOrWhiteSpace(id))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList()
            });
        }
        return rules;
    }

    /// <summary>
    /// Raises the takeout offer rate by the contract transfer share aimed at
    /// external takeout targets across open stores.
    /// </summary>
    public float GetTakeoutOfferRateMultiplier()
    {
        // Sums over each distinct open-store location, so several stores at the same location
        // count once.
        float transferPercent = 0f;
        foreach (string locationName in services.Save.Current.OpenStores
            .Select(store => store.LocationName)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            ShopProfileSnapshotState snapshot = GetDailySnapshot(locationName);
            ProgressionState progression = services.ProgressScopes.GetForBranch(locationName);
            foreach (ContractCustomerBenefitState benefit in progression.ContractCustomerBenefits ?? [])
            {
                if (benefit.CombinationTransferPercent <= 0
                    || !services.Data.ContractCustomerRewards.TryGetValue(
                        benefit.ShopTypeId,
                        out ContractCustomerRewardDef? reward)
                    || reward is null
                    || !IsShopTypeActive(locationName, benefit.ShopTypeId, snapshot))
                {
                    continue;
                }
                ContractCombinationTransferTargetDef[] activeTargets = reward.CombinationTargets
                    .Where(target => IsCombinationPresent(snapshot, target.CombinationId, locationName))
                    .ToArray();
                if (activeTargets.Length == 0)
                {
                    continue;
                }
                // Each benefit adds its clamped transfer times the share of active targets that
                // are external takeout. Example: transfer 20 with 2 active targets, one external,
                // adds 10; the total is clamped to 20, so the result here is 1 + 10/20 = 1.5 and
                // at most 2.
                transferPercent += Math.Clamp(benefit.CombinationTransferPercent, 0, 20)
                    * activeTargets.Count(target => target.IsExternalTakeout)
                    / (float)activeTargets.Length;
            }
        }
        return 1f + Math.Clamp(transferPercent, 0f, 20f) / 20f;
    }

    /// <summary>
    /// Level used to scale an archetype's weight: the required shop type's level when it is active,
    /// the required combination's rank when it is present, 0 when the requirement fails, and 1 for
    /// archetypes with no requirement.
    /// </summary>
    private int GetCustomerSourceLevel(
        ShopProfileSnapshotState snapshot,
        CustomerArchetypeDef archetype,
        string locationName)
    {
        if (!string.IsNullOrWhiteSpace(archetype.RequiredShopTypeId))
        {
            // An inactive source contributes no cards.
            if (!IsShopTypeActive(locationName, archetype.RequiredShopTypeId))
            {
                return 0;
            }
            return snapshot.ShopTypes.FirstOrDefault(state => state.ShopTypeId.Equals(archetype.RequiredShopTypeId, StringComparison.OrdinalIgnoreCase))?.Level ?? 0;
        }
        if (!string.IsNullOrWhiteSpace(archetype.RequiredCombinationId))
        {
            if (!IsCombinationPresent(snapshot, archetype.RequiredCombinationId, locationName))
            {
                return 0;
            }
            return snapshot.Combinations.FirstOrDefault(state => state.CombinationId.Equals(archetype.RequiredCombinationId, StringComparison.OrdinalIgnoreCase))?.Rank ?? 0;
        }
        return 1;
    }

    /// <summary>
    /// Picks one in-store archetype per game day. The seed comes from the game's unique ID, the day
    /// and fixed labels, and the IDs are sorted first, so every machine with the same data picks
    /// the same archetype. Returns an empty string when no archetype qualifies.
    /// </summary>
    public string GetDailyHotCustomerArchetypeId()
    {
        List<string> ids = services.Data.CustomerArchetypes.Values
            .Where(archetype => !archetype.IsLegacyAlias)
            .Where(archetype => archetype.Channel.Equals("InStore", StringComparison.OrdinalIgnoreCase))
            .Where(archetype => services.Data.OrderTemplates.ContainsKey(archetype.OrderTemplateId))
            .Select(archetype => archetype.Id)
            .OrderBy(id => id, StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (ids.Count == 0)
        {
            return "";
        }
        int seed = ShopSimulationAlgorithms.StableSeed(Game1.uniqueIDForThisGame, Game1.Date.TotalDays, "daily-hot-customer", "archetype");
        // Casting through uint keeps the index non-negative even when the seed is negative.
        return ids[(int)((uint)seed % (uint)ids.Count)];
    }

    /// <summary>
    /// True when any of the next three days, not counting today, is a festival or passive festival
    /// in the branch's location context. The location falls back to the current location, and the
    /// context to Default.
    /// </summary>
    private bool IsWithinThreeDaysBeforeFestival(string locationName)
    {
        GameLocation? location = Game1.getLocationFromName(locationName) ?? Game1.currentLocation;
        string locationContext = location?.GetLocationContextId() ?? "Default";
        for (int daysAhead = 1; daysAhead <= 3; daysAhead++)
        {
            int day = Game1.dayOfMonth + daysAhead;
            Season season = Game1.season;
            // Days past 28 roll into the next season. Example: day 27 plus 3 gives day 2 of the
            // next season, and winter wraps to spring through the modulo.
            if (day > 28)
            {
                day -= 28;
                season = (Season)(((int)season + 1) % 4);
            }
            if (Utility.isFestivalDay(day, season, locationContext) || Utility.IsPassiveFestivalDay(day, season, locationContext))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Moves the order's cursor to the first line at or after it that is neither complete nor
    /// exhausted, stores that index back on the order, and returns the line, or null once every
    /// line is done. A stored index that is negative or past the end is clamped first; an order
    /// with no lines returns null.
    /// </summary>
    public CustomerOrderLineState? GetActiveLine(CustomerOrderState? order)
    {
        if (order is null)
        {
            return null;
        }
        int index = Math.Clamp(order.ActiveLineIndex, 0, Math.Max(0, order.Lines.Count - 1));
        while (index < order.Lines.Count && (order.Lines[index].IsComplete || order.Lines[index].IsExhausted))
        {
            index++;
        }
        order.ActiveLineIndex = index;
        return index >= order.Lines.Count ? null : order.Lines[index];
    }

    /// <summary>
    /// Optionally marks the current line exhausted, steps past it, and reports whether another
    /// unfinished line remains. The cursor is normalized both before and after the step.
    /// </summary>
    public bool AdvanceOrder(CustomerOrderState order, bool exhaustCurrentLine)
    {
        CustomerOrderLineState? active = GetActiveLine(order);
        // GetActiveLine already returns null for a null order, so this check never dereferences
        // it.
        if (active is null || order is null)
        {
            return false;
        }
        if (exhaustCurrentLine)
        {
            active.IsExhausted = true;
        }
        order.ActiveLineIndex++;
        return GetActiveLine(order) is not null;
    }

    public void RecordPurchase(CustomerOrderState order, int quantity)
    {
        CustomerOrderLineState? active = GetActiveLine(order);
        if (active is null)
        {
            return;
        }
        // Each purchase counts at least one unit, and progress is capped at the line's target; the
        // cursor is not advanced here.
        active.CompletedQuantity = Math.Min(active.TargetQuantity, active.CompletedQuantity + Math.Max(1, quantity));
    }

    public int GetPremiumAcceptanceBonusPercent(
        string locationName,
        CustomerOrderLineState? line,
        ShelfStockBatchState batch)
    {
        // A gift-box line counts as vegetable presentation only for stock
        // whose effective categories include vegetables.
        bool premiumPresentation = line?.ProductForm.Equals(
                "GiftBox",
                StringComparison.OrdinalIgnoreCase) == true
            && services.Store.GetEffectiveProductCategories(
                CosItemCategory.General,
                batch.ValueTagData)
                .Contains(CosItemCategory.Vegetable);
        // Only vegetable-shop lines and vegetable gift boxes qualify, and only when the branch has
        // a vegetable shop level.
        if (line is null || (!line.ShopTypeId.Equals("vegetable_shop", StringComparison.OrdinalIgnoreCase) && !premiumPresentation))
        {
            return 0;
        }
        int vegetableLevel = GetShopTypeLevel(locationName, "vegetable_shop");
        if (vegetableLevel <= 0)
        {
            return 0;
        }
        HashSet<string> tags = services.Store.GetRawTagIdsForBatch(batch).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Bought-in stock earns no premium whatever its other tags.
        if (tags.Contains("Generic.Purchased"))
        {
            return 0;
        }
        // Bonuses stack: 50 for outdoor-farm produce, 100 more from level 5 for hand-watered stock
        // without a sprinkler, and 100 more from level 10 for stock grown without fertilizer. The
        // most a batch can earn is 250.
        int bonus = 0;
        if (tags.Contains("Source.OutdoorFarm"))
        {
            bonus += 50;
        }
        if (vegetableLevel >= 5 && tags.Contains("Method.HandWatered") && !tags.Contains("Method.SprinklerWatered"))
        {
            bonus += 100;
        }
        if (vegetableLevel >= 10 && tags.Contains("Method.NoFertilizer"))
        {
            bonus += 100;
        }
        return bonus;
    }

    /// <summary>
    /// Tip for fruit-shop lines, from batch freshness and the fruit shop's reached level effects.
    /// </summary>
    public int CalculateShopMechanicTip(string locationName, CustomerOrderState order, ShelfStockBatchState batch)
    {
        CustomerOrderLineState? line = GetActiveLine(order);
        if (line is null || !line.ShopTypeId.Equals("fruit_shop", StringComparison.OrdinalIgnoreCase))
        {
            return 0;
        }
        int level = GetShopTypeLevel(locationName, "fruit_shop");
        if (level <= 0 || !services.Data.ShopTypes.TryGetValue("fruit_shop", out ShopTypeDef? shopType))
        {
            return 0;
        }
        int shelfLifeDays = Math.Max(1, batch.ShelfLifeDays);
        // A negative stocked day is treated as today, which also makes the batch eligible for the
        // same-day flat tip.
        int day = batch.StockedDay < 0 ? Game1.Date.TotalDays : batch.StockedDay;
        int remainingDays = ShelfLifeAlgorithms.CalculateAge(Game1.Date.TotalDays, day, shelfLifeDays).RemainingDays;
        // Tip-per-unit values add up across every reached level effect rather than taking only the
        // highest.
        int tipPerUnit = shopType.LevelEffects.Where(effect => effect.Level <= level).Sum(effect => Math.Max(0, effect.TipPerUnit));
        // The flat tip is granted only for stock placed on the current day.
        int flatTipPerUnit = shopType.LevelEffects.Where(effect => effect.Level <= level).Sum(effect => Math.Max(0, effect.FlatTipPerUnit));
        // Example: 3 remaining days at level 4 with a summed tip of 2 per unit gives 24 before any
        // flat tip.
        int tip = Math.Max(0, remainingDays * level * tipPerUnit);
        if (flatTipPerUnit > 0 && day == Game1.Date.TotalDays)
        {
            tip += flatTipPerUnit;
        }
        return tip;
    }

    public int GetShopTypeLevel(string locationName, string shopTypeId)
    {
        // Level 0 for shop types without a row, including every shop type when the snapshot is
        // empty.
        return GetDailySnapshot(locationName).ShopTypes
            .FirstOrDefault(state => state.ShopTypeId.Equals(shopTypeId, StringComparison.OrdinalIgnoreCase))?.Level ?? 0;
    }

    /// <summary>
    /// True when the branch's level and the shop type's presence hold on the
    /// current daily snapshot.
    /// </summary>
    public bool IsShopTypeActive(string locationName, string shopTypeId)
    {
        return IsShopTypeActive(locationName, shopTypeId, GetDailySnapshot(locationName));
    }

    /// <summary>
    /// The snapshot is passed in because BuildSnapshot reaches this method through
    /// IsArchetypeUnlocked while the new snapshot is not yet stored. Fetching it with
    /// GetDailySnapshot there would find the stale one and rebuild again.
    /// </summary>
    private bool IsShopTypeActive(string locationName, string shopTypeId, ShopProfileSnapshotState snapshot)
    {
        if (string.IsNullOrWhiteSpace(locationName)
            || string.IsNullOrWhiteSpace(shopTypeId)
            || !services.Data.ShopTypes.TryGetValue(shopTypeId, out ShopTypeDef? shopType)
            || shopType is null)
        {
            return false;
        }
        int level = snapshot.ShopTypes
            .FirstOrDefault(state => state.ShopTypeId.Equals(shopType.Id, StringComparison.OrdinalIgnoreCase))
            ?.Level ?? 0;
        (bool present, bool hasVisibleNpc) = GetShopTypePresence(locationName, shopType);
        return ShopProfileAlgorithms.IsShopTypeActive(level, present, hasVisibleNpc);
    }

    /// <summary>
    /// Whether the location's placed shelves hold stock of the shop type's categories, and whether
    /// one of them is a shelf for those categories under the shop type's license.
    /// </summary>
    private (bool HasMatchingStock, bool HasLicensedShelf) GetShopTypePresence(string locationName, ShopTypeDef shopType)
    {
        // The license is checked once for the branch; a shop type with no required license counts
        // as licensed.
        bool licensed = string.IsNullOrWhiteSpace(shopType.RequiredLicenseId)
            || services.ProgressScopes.GetForBranch(locationName).UnlockedBusinessLicenseIds.Contains(shopType.RequiredLicenseId, StringComparer.OrdinalIgnoreCase);
        bool hasMatchingStock = false;
        bool hasLicensedShelf = false;
        // Only shelves at this location that are bound to a placed object are scanned.
        foreach (ShelfState shelf in services.Save.Current.Shelves.Where(shelf => shelf.LocationName.Equals(locationName, StringComparison.OrdinalIgnoreCase) && services.Store.IsShelfBoundToPlacedObject(shelf)))
        {
            hasMatchingStock |= services.Store.EnumerateShelfBatches(shelf).Any(entry => entry.Batch.Quantity > 0 && shopType.AcceptedCategories.Contains(entry.Item.Category));
            // Matching stock and a licensed shelf are tracked independently and may come from
            // different shelves.
            hasLicensedShelf |= licensed
                && services.Data.Shelves.TryGetValue(shelf.ShelfDefId, out ShelfDef? shelfDef)
                && shelfDef.AllowedCategories.Any(shopType.AcceptedCategories.Contains);
        }
        return (hasMatchingStock, hasLicensedShelf);
    }

    public int GetRestaurantReviewTipPerStar(string locationName)
    {
        int level = GetShopTypeLevel(locationName, "food_shop");
        if (level <= 0 || !services.Data.ShopTypes.TryGetValue("food_shop", out ShopTypeDef? shopType))
        {
            return 0;
        }
        // Takes the tip from the highest reached level effect that sets one, instead of summing,
        // and gives 0 when no effect sets a tip.
        return shopType.LevelEffects
            .Where(effect => effect.Level <= level && effect.RestaurantTipPerStar > 0)
            .OrderByDescending(effect => effect.Level)
            .Select(effect => effect.RestaurantTipPerStar)
            .FirstOrDefault();
    }


    /// <summary>
    /// Smallest clamped expiry loss multiplier among the fruit shop's reached level effects, or 1
    /// when none apply. For a named branch with a profile only that branch counts. Otherwise the
    /// minimum is taken across all branches visible to the viewer, so the best branch applies.
    /// </summary>
    public float GetExpiredFruitValueLossMultiplier(string locationName)
    {
        if (!services.Data.ShopTypes.TryGetValue("fruit_shop", out ShopTypeDef? fruitShop))
        {
            return 1f;
        }
        ShopBranchProfileState? profile = string.IsNullOrWhiteSpace(locationName)
            ? null
            : services.Save.Current.ShopBranchProfiles.FirstOrDefault(candidate =>
                candidate.LocationName.Equals(locationName, StringComparison.OrdinalIgnoreCase));
        // A named location without a profile falls through to the cross-branch minimum below.
        if (profile is not null)
        {
            int level = GetShopTypeLevel(profile.LocationName, "fruit_shop");
            return fruitShop.LevelEffects
                .Where(effect => effect.Level <= level)
                .Select(effect => Math.Clamp(effect.ExpiryValueLossMultiplier, 0f, 1f))
                .DefaultIfEmpty(1f)
                .Min();
        }
        long viewerId = Game1.player?.UniqueMultiplayerID
            ?? Game1.MasterPlayer?.UniqueMultiplayerID
            ?? 0;
        return services.Save.Current.ShopBranchProfiles
            .Where(branchProfile => services.ProgressScopes.UsesSharedProgression
                || services.ProgressScopes.GetBranchOwnerPlayerId(branchProfile.LocationName) == viewerId)
            .Select(branchProfile =>
            {
                int level = GetShopTypeLevel(branchProfile.LocationName, "fruit_shop");
                return fruitShop.LevelEffects
                    .Where(effect => effect.Level <= level)
                    .Select(effect => Math.Clamp(effect.ExpiryValueLossMultiplier, 0f, 1f))
                    .DefaultIfEmpty(1f)
                    .Min();
            })
            .DefaultIfEmpty(1f)
            .Min();
    }

    /// <summary>
    /// The antique shop's visit-fee multiplier per decade from the highest
    /// level effect the branch has reached.
    /// </summary>
    public float GetAntiqueVisitFeeMultiplierPerDecade(string locationName)
    {
        int level = GetShopTypeLevel(locationName, "antique_shop");
        if (!services.Data.ShopTypes.TryGetValue("antique_shop", out ShopTypeDef? antiqueShop))
        {
            return 0f;
        }
        // Uses the highest reached effect's value; if no effect is reached, FirstOrDefault yields
        // 0. The level is not required to be positive, so effects set at level 0 also apply.
        return antiqueShop.LevelEffects
            .Where(effect => effect.Level <= level)
            .OrderByDescending(effect => effect.Level)
            .Select(effect => effect.VisitFeeMultiplierPerDecade)
            .FirstOrDefault();
    }

    /// <summary>
    /// Highest store-revisit count granted by reached seafood level effects to any qualifying cart
    /// item, or 0.
    /// </summary>
    public int GetSeafoodContinuationStoreCount(string locationName, IEnumerable<CustomerCartItem> cartItems)
    {
        int level = GetShopTypeLevel(locationName, "seafood_shop");
        if (level <= 0 || !services.Data.ShopTypes.TryGetValue("seafood_shop", out ShopTypeDef? shopType))
        {
            return 0;
        }
        bool coldChainActive = IsCombinationActive("cold_chain_shop", locationName);
        int maximum = 0;
        foreach (CustomerCartItem item in cartItems)
        {
            if (!services.Store.TryResolveStockItemDef(item.ItemId, out CosItemDef? itemDefinition) || itemDefinition is null)
            {
                continue;
            }
            // Fish always qualifies; forage and fruit qualify only while the cold chain
            // combination has a rank at this branch.
            if (itemDefinition.Category != CosItemCategory.Fish
                && (!coldChainActive || itemDefinition.Category is not (CosItemCategory.Forage or CosItemCategory.Fruit)))
            {
                continue;
            }
            foreach (ShopLevelEffectDef effect in shopType.LevelEffects.Where(effect => effect.Level <= level && effect.RevisitStoreCount > 0))
            {
                // Frozen stock also meets a Chilled requirement, but not the other way round.
                bool matchingTemperature = item.StoredTemperature.Equals(effect.RequiredTemperature, StringComparison.OrdinalIgnoreCase)
                    || (effect.RequiredTemperature.Equals("Chilled", StringComparison.OrdinalIgnoreCase)
                        && item.StoredTemperature.Equals("Frozen", StringComparison.OrdinalIgnoreCase));
                if (matchingTemperature)
                {
                    maximum = Math.Max(maximum, effect.RevisitStoreCount);
                }
            }
        }
        return maximum;
    }

    /// <summary>
    /// Turns the active order line into a need for the customer to pursue. The archetype is the
    /// line's own, falling back to the order's primary. The target category is the first accepted
    /// category, or General for any-item or category-free lines. Purchases are capped at the line's
    /// remaining quantity, with a minimum of 1.
    /// </summary>
    public CustomerNeedState? CreateNeedProjection(CustomerOrderState order)
    {
        CustomerOrderLineState? line = GetActiveLine(order);
        if (line is null)
        {
            return null;
        }
        string archetypeId = string.IsNullOrWhiteSpace(line.ArchetypeId) ? order.ArchetypeId : line.ArchetypeId;
        CustomerArchetypeDef? archetype = services.Data.CustomerArchetypes.TryGetValue(archetypeId, out CustomerArchetypeDef? value) ? value : null;
        CosItemCategory category = line.AcceptAnyStockedItem || line.AcceptedCategories.Length == 0
            ? CosItemCategory.General
            : line.AcceptedCategories[0];
        return new CustomerNeedState
        {
            TargetCategory = category,
            TargetItemId = line.AcceptedItemIds.FirstOrDefault() ?? "",
            TextKey = archetype?.SpeechKey ?? "customer.need.category",
            DemandProfileId = archetypeId,
            DemandGroupId = line.AcceptAnyStockedItem ? "" : GetAreaGroupId(category),
            AcceptedCategories = line.AcceptedCategories.ToArray(),
            AcceptedItemIds = line.AcceptedItemIds.ToArray(),
            RequiredStorageState = line.RequiredStorageState,
            AcceptAnyStockedItem = line.AcceptAnyStockedItem,
            MaxPurchaseCount = Math.Max(1, line.RemainingQuantity)
        };
    }

    public bool CanContinueOrderInBranch(string locationName, CustomerOrderState order)
    {
        // Reading the active line also advances the order's cursor past finished lines.
        CustomerOrderLineState? activeLine = GetActiveLine(order);
        if (activeLine is null || string.IsNullOrWhiteSpace(locationName))
        {
            return false;
        }

        // Some customer in this branch's pool must have an order line that
        // accepts the partially completed active line.
        return GetCustomerPool(locationName)
            .Any(poolEntry => services.Data.CustomerArchetypes.TryGetValue(poolEntry.ArchetypeId, out CustomerArchetypeDef? archetype)
                && services.Data.OrderTemplates.TryGetValue(archetype.OrderTemplateId, out OrderTemplateDef? template)
                && template.Lines.Any(line => activeLine.AcceptAnyStockedItem
                    || line.AcceptAnyStockedItem
                    || (!string.IsNullOrWhiteSpace(activeLine.ShopTypeId)
                        && line.ShopTypeId.Equals(activeLine.ShopTypeId, StringComparison.OrdinalIgnoreCase))
                    || line.AcceptedCategories.Intersect(activeLine.AcceptedCategories).Any()
                    || line.AcceptedItemIds.Intersect(activeLine.AcceptedItemIds, StringComparer.OrdinalIgnoreCase).Any()));
    }

    /// <summary>
    /// Builds a fresh snapshot for one branch and day. There is a level row for every defined shop
    /// type; a row levels only when licensed and backed by a progress row. Combination ranks are
    /// resolved in dependency order, and the unlocked archetypes are then listed against the partly
    /// built snapshot. The caller stores the result.
    /// </summary>
    private ShopProfileSnapshotState BuildSnapshot(ShopBranchProfileState profile, int day)
    {
        ProgressionState progression = services.ProgressScopes.GetForBranch(profile.LocationName);
        // Runs first so a newly licensed branch already has its grocery row when levels are
        // computed below.
        EnsureStarterShopTypes(profile, progression);
        ShopProfileSnapshotState snapshot = new() { Day = day };
        foreach (ShopTypeDef shopType in services.Data.ShopTypes.Values)
        {
            int experience = profile.TypeProgress.FirstOrDefault(state => state.ShopTypeId.Equals(shopType.Id, StringComparison.OrdinalIgnoreCase))?.Experience ?? 0;
            bool licensed = string.IsNullOrWhiteSpace(shopType.RequiredLicenseId)
                || progression.UnlockedBusinessLicenseIds.Contains(shopType.RequiredLicenseId, StringComparer.OrdinalIgnoreCase);
            bool progressExists = profile.TypeProgress.Any(state => state.ShopTypeId.Equals(shopType.Id, StringComparison.OrdinalIgnoreCase));
            // A card only levels when it is licensed and has a progress row.
            int level = ShopProfileAlgorithms.CalculateShopLevel(
                experience,
                licensed && progressExists,
                ExperiencePerLevel,
                MaxShopLevel);
            snapshot.ShopTypes.Add(new ShopTypeLevelState
            {
                ShopTypeId = shopType.Id,
                Level = level,
                Experience = experience,
                // Progress within the current level; a full bar at max level
                // or on an exact level boundary.
                ProgressValue = level <= 0
                    ? 0
                    : level >= MaxShopLevel || experience % ExperiencePerLevel == 0
                        ? ExperiencePerLevel
                        : experience % ExperiencePerLevel,
                LicenseUnlocked = licensed
            });
        }
        // Combinations can be built from other combinations, so ranks are resolved in passes and a
        // combination waits until all its component combinations have a rank. Example: if A needs
        // B and A is checked first, A is skipped on pass 0 and resolves on pass 1. A cycle or an
        // unknown component never resolves, gets no rank and stays out of the snapshot.
        Dictionary<string, int> combinationRanks = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        HashSet<string> unresolved = services.Data.ShopCombinations.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Bounded by the number of combinations, and the loop also stops early when a pass
        // resolves nothing.
        for (int pass = 0; pass < services.Data.ShopCombinations.Count && unresolved.Count > 0; pass++)
        {
            bool changed = false;
            foreach (string combinationId in unresolved.ToList())
            {
                ShopCombinationDef combination = services.Data.ShopCombinations[combinationId];
                if (combination.ComponentCombinationIds.Any(component => !combinationRanks.ContainsKey(component)))
                {
                    continue;
                }
                List<int> values = combination.ComponentShopTypeIds
                    .Select(component => snapshot.ShopTypes.FirstOrDefault(state => state.ShopTypeId.Equals(component, StringComparison.OrdinalIgnoreCase))?.Level ?? 0
                    )
                    .ToList();
                values.AddRange(combination.ComponentCombinationIds.Select(component =>
                {
                    ShopCombinationDef componentDefinition = services.Data.ShopCombinations[component];
                    // A component combination counts as an equivalent level: rank times its levels
                    // per rank, at least 1. Example: rank 2 with 3 levels per rank counts as 6.
                    return combinationRanks[component] * Math.Max(1, componentDefinition.LevelsPerRank);
                }));
                int rank = ShopProfileAlgorithms.CalculateCombinationRank(
                    values.DefaultIfEmpty(0),
                    combination.LevelsPerRank,
                    combination.MaxRank);
                combinationRanks[combinationId] = rank;
                unresolved.Remove(combinationId);
                changed = true;
                if (rank > 0)
                {
                    snapshot.Combinations.Add(new ShopCombinationLevelState { CombinationId = combination.Id, Rank = rank });
                }
            }
            if (!changed)
            {
                break;
            }
        }
        // Presence checks here use this snapshot, which already holds the levels and ranks
        // computed above.
        snapshot.CustomerArchetypeIds = services.Data.CustomerArchetypes.Values
            .Where(archetype => !archetype.IsLegacyAlias)
            .Where(archetype => IsArchetypeUnlocked(archetype, snapshot, profile.LocationName))
            .Select(archetype => archetype.Id)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        return snapshot;
    }

    /// <summary>
    /// Builds one order line from a template line. A fixed quantity wins; otherwise the quantity is
    /// the source shop type's level times the per-level quantity (at least 1). Example: level 3
    /// with 2 per level asks for 6, while level 0 asks for 0 and the caller drops the line.
    /// </summary>
    private CustomerOrderLineState CreateOrderLine(CustomerOrderTemplateLineDef template, ShopProfileSnapshotState snapshot, Random random, string archetypeId)
    {
        string quantitySource = string.IsNullOrWhiteSpace(template.QuantitySourceShopTypeId) ? template.ShopTypeId : template.QuantitySourceShopTypeId;
        int level = snapshot.ShopTypes.FirstOrDefault(state => state.ShopTypeId.Equals(quantitySource, StringComparison.OrdinalIgnoreCase))?.Level ?? 0;
        int quantity = template.FixedQuantity > 0 ? template.FixedQuantity : level * Math.Max(1, template.QuantityPerShopLevel);
        CosItemCategory[] categories = template.AcceptedCategories.ToArray();
        // With several accepted categories and choose-one set, one category is drawn at random and
        // the line accepts only that.
        if (template.ChooseOneAcceptedCategory && categories.Length > 1)
        {
            categories = new[] { categories[random.Next(categories.Length)] };
        }
        return new CustomerOrderLineState
        {
            // This ID preserves one source line across multiple simultaneous
            // archetypes, even when a later Food need uses the same category
            // and item IDs as an earlier grocery or Aquarium material need.
            TemplateLineId = template.Id,
            ArchetypeId = archetypeId,
            ShopTypeId = template.ShopTypeId,
            ProductForm = template.ProductForm,
            AcceptedCategories = categories,
            AcceptedItemIds = template.AcceptedItemIds.ToArray(),
            RequiredStorageState = template.RequiredStorageState,
            RequiredFactIds = template.RequiredFactIds.ToArray(),
            PreferredFactIds = template.PreferredFactIds.ToArray(),
            SubstitutionGroup = template.SubstitutionGroup,
            Priority = template.Priority,
            TargetQuantity = Math.Max(0, quantity),
            AcceptAnyStockedItem = template.AcceptAnyStockedItem
        };
    }

    /// <summary>
    /// Gives a branch its grocery row at 0 experience once the store opening license is held. The
    /// existing snapshot is replaced with an empty one so the next GetDailySnapshot call rebuilds
    /// it with the new row.
    /// </summary>
    private void EnsureStarterShopTypes(
        ShopBranchProfileState profile,
        ProgressionState? progression = null)
    {
        if (!Context.IsMainPlayer)
        {
            return;
        }
        progression ??= services.ProgressScopes.GetForBranch(profile.LocationName);
        if (!progression.UnlockedBusinessLicenseIds.Contains(
                "store_opening",
                StringComparer.OrdinalIgnoreCase)
            || profile.TypeProgress.Any(state => state.ShopTypeId.Equals(
                "grocery_shop",
                StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }
        profile.TypeProgress.Add(new ShopTypeProgressState
        {
            ShopTypeId = "grocery_shop",
            Experience = 0
        });
        profile.DailySnapshot = new ShopProfileSnapshotState();
        MarkEffectStateChanged();
    }

    /// <summary>
    /// An archetype is unlocked when it is not a legacy alias, its required shop type is active,
    /// and its required combination is present; a missing requirement counts as met.
    /// </summary>
    private bool IsArchetypeUnlocked(CustomerArchetypeDef archetype, ShopProfileSnapshotState snapshot, string locationName)
    {
        if (archetype.IsLegacyAlias)
        {
            return false;
        }
        if (!string.IsNullOrWhiteSpace(archetype.RequiredShopTypeId)
            && !IsShopTypeActive(locationName, archetype.RequiredShopTypeId, snapshot))
        {
            return false;
        }
        if (!string.IsNullOrWhiteSpace(archetype.RequiredCombinationId)
            && !IsCombinationPresent(snapshot, archetype.RequiredCombinationId, locationName))
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Weighted roulette over the given candidates, using adjusted in-store weights. Example:
    /// weights 1 and 3 give a total of 4; a roll of 2.5 leaves 1.5 after the first and -1.5 after
    /// the second, so the second is chosen. With a zero total the pick is uniform.
    /// </summary>
    private CustomerArchetypeDef SelectWeightedArchetype(
        IReadOnlyList<CustomerArchetypeDef> candidates,
        ShopProfileSnapshotState snapshot,
        string locationName,
        Random random)
    {
        List<CustomerProbabilityCandidate> probabilityCandidates = GetCustomerProbabilityCandidates(
            snapshot,
            locationName,
            "InStore",
            includeExternalTakeout: true);
        float[] adjusted = GetAdjustedCustomerProbabilities(probabilityCandidates, snapshot, locationName);
        Dictionary<string, float> weights = probabilityCandidates.Select((candidate, index) => new { candidate.ArchetypeId, Weight = adjusted[index] })
            .ToDictionary(entry => entry.ArchetypeId, entry => entry.Weight, StringComparer.OrdinalIgnoreCase);
        double total = candidates.Sum(candidate => Math.Max(0f, weights.GetValueOrDefault(candidate.Id)));
        if (total <= 0)
        {
            return candidates[random.Next(candidates.Count)];
        }
        double roll = random.NextDouble() * total;
        foreach (CustomerArchetypeDef candidate in candidates)
        {
            roll -= Math.Max(0f, weights.GetValueOrDefault(candidate.Id));
            if (roll <= 0)
            {
                return candidate;
            }
        }
        // Reached only when floating-point rounding leaves a tiny positive remainder after the
        // last candidate.
        return candidates[^1];
    }

    private int GetAdditionalDemandCount(string locationName)
    {
        int level = GetShopTypeLevel(locationName, "grocery_shop");
        if (level <= 0 || !services.Data.ShopTypes.TryGetValue("grocery_shop", out ShopTypeDef? shopType))
        {
            return 0;
        }
        // Additional demand counts add up across every reached grocery level effect.
        return shopType.LevelEffects.Where(effect => effect.Level <= level).Sum(effect => Math.Max(0, effect.AdditionalDemandCount));
    }

    public int GetCompletedOrderTrafficBonus(string locationName)
    {
        int level = GetShopTypeLevel(locationName, "grocery_shop");
        // The traffic bonus needs grocery level 3, and then sums every reached effect's bonus.
        if (level < 3 || !services.Data.ShopTypes.TryGetValue("grocery_shop", out ShopTypeDef? shopType))
        {
            return 0;
        }
        return shopType.LevelEffects.Where(effect => effect.Level <= level).Sum(effect => Math.Max(0, effect.CompletedOrderTrafficBonus));
    }

    private bool HasRequiredShelf(CustomerArchetypeDef archetype, string locationName)
    {
        if (string.IsNullOrWhiteSpace(archetype.RequiredShelfTypeId))
        {
            // Without a required shelf, an archetype tied to a shop type needs
            // that shop type to be active.
            if (string.IsNullOrWhiteSpace(archetype.RequiredShopTypeId))
            {
                return true;
            }
            return IsShopTypeActive(locationName, archetype.RequiredShopTypeId);
        }
        // Food shelves are not stored shelves; whether restaurant orders can be offered decides
        // instead.
        if (archetype.RequiredShelfTypeId.Equals("food-shelf", StringComparison.OrdinalIgnoreCase))
        {
            return services.Restaurant.CanOfferOrders(locationName);
        }
        // An unknown shelf definition fails the requirement rather than matching anything.
        if (!services.Data.Shelves.ContainsKey(archetype.RequiredShelfTypeId))
        {
            return false;
        }
        // Needs a placed shelf of the required definition at this location and, when the archetype
        // requires stock, at least one batch on it with positive quantity.
        return services.Save.Current.Shelves.Any(shelf =>
            shelf.LocationName.Equals(locationName, StringComparison.OrdinalIgnoreCase)
            && shelf.ShelfDefId.Equals(archetype.RequiredShelfTypeId, StringComparison.OrdinalIgnoreCase)
            && services.Store.IsShelfBoundToPlacedObject(shelf)
            && (!archetype.RequiredStockedShelf || services.Store.EnumerateShelfBatches(shelf).Any(entry => entry.Batch.Quantity > 0)));
    }

    /// <summary>
    /// A combination is present when it has a positive rank in the snapshot and, right now, each
    /// component shop type is active and each component combination is present. The resolving set
    /// holds the chain being checked, so a combination met again inside its own chain counts as not
    /// present. It is removed on the way out so sibling components can share a sub-combination.
    /// </summary>
    private bool IsCombinationPresent(ShopProfileSnapshotState snapshot, string combinationId, string locationName, HashSet<string>? resolving = null)
    {
        if (!snapshot.Combinations.Any(state => state.Rank > 0 && state.CombinationId.Equals(combinationId, StringComparison.OrdinalIgnoreCase))
            || !services.Data.ShopCombinations.TryGetValue(combinationId, out ShopCombinationDef? combination)
            || combination is null)
        {
            return false;
        }
        resolving ??= new(StringComparer.OrdinalIgnoreCase);
        if (!resolving.Add(combination.Id))
        {
            return false;
        }
        bool active = combination.ComponentShopTypeIds.All(shopTypeId => IsShopTypeActive(locationName, shopTypeId, snapshot))
            && combination.ComponentCombinationIds.All(componentId => IsCombinationPresent(snapshot, componentId, locationName, resolving));
        resolving.Remove(combination.Id);
        return active;
    }

    /// <summary>
    /// Restaurant customers are those whose template has a RestaurantOrder line.
    /// </summary>
    private bool IsRestaurantArchetype(CustomerArchetypeDef archetype)
    {
        return services.Data.OrderTemplates.TryGetValue(archetype.OrderTemplateId, out OrderTemplateDef? orderTemplate)
            && orderTemplate.Lines.Any(line => line.ProductForm.Equals("RestaurantOrder", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Aquarium-visit customers are those whose template has an AquariumVisit line.
    /// </summary>
    private bool IsAquariumVisitArchetype(CustomerArchetypeDef archetype)
    {
        return services.Data.OrderTemplates.TryGetValue(archetype.OrderTemplateId, out OrderTemplateDef? orderTemplate)
            && orderTemplate.Lines.Any(line => line.ProductForm.Equals("AquariumVisit", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A given name is trimmed and used as is. A blank name falls back to the current location,
    /// then to the first branch visible to the viewer, then to Farm.
    /// </summary>
    private string ResolveLocationName(string locationName)
    {
        if (!string.IsNullOrWhiteSpace(locationName))
        {
            return locationName.Trim();
        }
        if (!string.IsNullOrWhiteSpace(Game1.currentLocation?.NameOrUniqueName))
        {
            return Game1.currentLocation.NameOrUniqueName;
        }
        long viewerId = Game1.player?.UniqueMultiplayerID
            ?? Game1.MasterPlayer?.UniqueMultiplayerID
            ?? 0;
        return services.Save.Current.StoreBranches
            .FirstOrDefault(branch => services.ProgressScopes.UsesSharedProgression || branch.OwnerPlayerId == viewerId)
            ?.LocationName
            ?? "Farm";
    }

    /// <summary>
    /// Vegetables, fruit, fish and forage map to fixed group IDs; every other category uses its
    /// lowercased enum name, so General becomes general.
    /// </summary>
    private static string GetAreaGroupId(CosItemCategory category)
    {
        return category switch
        {
            CosItemCategory.Vegetable => "groceries",
            CosItemCategory.Fruit => "fruit",
            CosItemCategory.Fish => "fish",
            CosItemCategory.Forage => "general",
            _ => category.ToString().ToLowerInvariant()
        };
    }
}
