/*
 * Reads the mod's JSON data assets through the mod content helper into id-keyed dictionaries that
 * ignore case, then fixes each set in place so the lists it touches are non-null, numbers sit
 * inside fixed ranges and missing values get defaults. Load is the only public entry point. It
 * loads each file, runs the matching Prepare step, builds the secondary indexes for shelves and
 * posters, and ends with ValidateData. ValidateData only logs broken cross-references and changes
 * nothing. Several Prepare steps and the validation read the results of earlier steps, so the
 * order of calls inside Load matters. Each public dictionary is reassigned on every Load, so a
 * caller holding an earlier reference keeps the earlier data.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using CommercializationOfStardewValley.Models;
using Microsoft.Xna.Framework.Graphics;
using StardewModdingAPI;

namespace CommercializationOfStardewValley.Services;

/// <summary>Loads COS content data from the mod's data asset files.</summary>
public sealed class DataService
{
    /// <summary>
    /// Supplies ModContent, which loads both the JSON arrays and the shelf textures read while
    /// preparing render layouts.
    /// </summary>
    private readonly IModHelper helper;
    /// <summary>
    /// Destination for load failures, validation findings and layout traces. Problems reported here
    /// are logged and loading continues.
    /// </summary>
    private readonly FilteredMonitor monitor;

    /// <summary>Creates the data service.</summary>
    public DataService(IModHelper helper, FilteredMonitor monitor)
    {
        this.helper = helper;
        this.monitor = monitor;
    }

    /// <summary>Gets loaded item definitions.</summary>
    public IReadOnlyDictionary<string, CosItemDef> Items { get; private set; } = new Dictionary<string, CosItemDef>();

    /// <summary>Gets loaded shelf definitions.</summary>
    public IReadOnlyDictionary<string, ShelfDef> Shelves { get; private set; } = new Dictionary<string, ShelfDef>();

    /// <summary>Gets shelf definitions by their qualified big-craftable ID.</summary>
    public IReadOnlyDictionary<string, ShelfDef> ShelvesByBigCraftableId { get; private set; } = new Dictionary<string, ShelfDef>();

    /// <summary>Gets mechanic definitions.</summary>
    public IReadOnlyDictionary<string, MechanicDef> Mechanics { get; private set; } = new Dictionary<string, MechanicDef>();

    /// <summary>Gets effect definitions.</summary>
    public IReadOnlyDictionary<string, EffectDef> Effects { get; private set; } = new Dictionary<string, EffectDef>();

    /// <summary>Gets poster definitions by poster id.</summary>
    public IReadOnlyDictionary<string, PosterDef> Posters { get; private set; } = new Dictionary<string, PosterDef>();

    /// <summary>Gets poster review and demand scoring profiles by poster id.</summary>
    public IReadOnlyDictionary<string, PosterReviewProfileDef> PosterReviewProfiles { get; private set; } = new Dictionary<string, PosterReviewProfileDef>();

    /// <summary>Gets poster definitions by object qualified id.</summary>
    public IReadOnlyDictionary<string, PosterDef> PostersByObjectId { get; private set; } = new Dictionary<string, PosterDef>();

    /// <summary>Gets photo condition definitions.</summary>
    public IReadOnlyDictionary<string, PhotoConditionDef> PhotoConditions { get; private set; } = new Dictionary<string, PhotoConditionDef>();

    /// <summary>Gets market condition definitions.</summary>
    public IReadOnlyDictionary<string, MarketConditionDef> MarketConditions { get; private set; } = new Dictionary<string, MarketConditionDef>();

    /// <summary>Gets generic supplier shop definitions.</summary>
    public IReadOnlyDictionary<string, SupplierShopDef> SupplierShops { get; private set; } = new Dictionary<string, SupplierShopDef>();

    /// <summary>Gets business license definitions.</summary>
    public IReadOnlyDictionary<string, BusinessLicenseDef> BusinessLicenses { get; private set; } = new Dictionary<string, BusinessLicenseDef>();

    /// <summary>Gets value tag definitions.</summary>
    public IReadOnlyDictionary<string, ValueTagDef> ValueTags { get; private set; } = new Dictionary<string, ValueTagDef>();

    /// <summary>Gets raw material tag definitions.</summary>
    public IReadOnlyDictionary<string, RawTagDef> RawTags { get; private set; } = new Dictionary<string, RawTagDef>();

    /// <summary>Gets value tag material recipes.</summary>
    public IReadOnlyDictionary<string, ValueTagRecipeDef> ValueTagRecipes { get; private set; } = new Dictionary<string, ValueTagRecipeDef>();

    /// <summary>Gets customer behavior definitions.</summary>
    public IReadOnlyDictionary<string, CustomerBehaviorDef> CustomerBehaviors { get; private set; } = new Dictionary<string, CustomerBehaviorDef>();

    /// <summary>Gets customer demand profile definitions.</summary>
    public IReadOnlyDictionary<string, CustomerDemandProfileDef> CustomerDemandProfiles { get; private set; } = new Dictionary<string, CustomerDemandProfileDef>();

    /// <summary>Gets store area grouping definitions.</summary>
    public IReadOnlyDictionary<string, StoreAreaGroupDef> StoreAreaGroups { get; private set; } = new Dictionary<string, StoreAreaGroupDef>();

    /// <summary>Gets customer traffic rule definitions.</summary>
    public IReadOnlyDictionary<string, CustomerTrafficRulesDef> CustomerTrafficRules { get; private set; } = new Dictionary<string, CustomerTrafficRulesDef>();

    /// <summary>Gets shelf customer traffic rule definitions.</summary>
    public IReadOnlyDictionary<string, ShelfTrafficRulesDef> ShelfTrafficRules { get; private set; } = new Dictionary<string, ShelfTrafficRulesDef>();

    /// <summary>Gets takeout bag and order-capacity rule definitions.</summary>
    public IReadOnlyDictionary<string, TakeoutRulesDef> TakeoutRules { get; private set; } = new Dictionary<string, TakeoutRulesDef>();

    /// <summary>Gets customer review scoring rule definitions.</summary>
    public IReadOnlyDictionary<string, ReviewScoringRulesDef> ReviewScoringRules { get; private set; } = new Dictionary<string, ReviewScoringRulesDef>();

    /// <summary>Gets promotion window slot definitions.</summary>
    public IReadOnlyDictionary<string, PromotionSlotDef> PromotionSlots { get; private set; } = new Dictionary<string, PromotionSlotDef>();

    /// <summary>Gets player shop type definitions.</summary>
    public IReadOnlyDictionary<string, ShopTypeDef> ShopTypes { get; private set; } = new Dictionary<string, ShopTypeDef>();

    /// <summary>Gets shop combination definitions.</summary>
    public IReadOnlyDictionary<string, ShopCombinationDef> ShopCombinations { get; private set; } = new Dictionary<string, ShopCombinationDef>();

    /// <summary>Gets customer archetype definitions.</summary>
    public IReadOnlyDictionary<string, CustomerArchetypeDef> CustomerArchetypes { get; private set; } = new Dictionary<string, CustomerArchetypeDef>();

    /// <summary>Gets customer order template definitions.</summary>
    public IReadOnlyDictionary<string, OrderTemplateDef> OrderTemplates { get; private set; } = new Dictionary<string, OrderTemplateDef>();

    /// <summary>Gets contract template definitions.</summary>
    public IReadOnlyDictionary<string, ContractTemplateDef> ContractTemplates { get; private set; } = new Dictionary<string, ContractTemplateDef>();

    /// <summary>Gets contract customer reward definitions by shop type id.</summary>
    public IReadOnlyDictionary<string, ContractCustomerRewardDef> ContractCustomerRewards { get; private set; } = new Dictionary<string, ContractCustomerRewardDef>();

    /// <summary>Gets gift box type definitions.</summary>
    public IReadOnlyDictionary<string, GiftBoxTypeDef> GiftBoxTypes { get; private set; } = new Dictionary<string, GiftBoxTypeDef>();

    /// <summary>Gets gift box rule definitions.</summary>
    public IReadOnlyDictionary<string, GiftBoxRuleDef> GiftBoxRules { get; private set; } = new Dictionary<string, GiftBoxRuleDef>();

    /// <summary>Gets artifact set definitions.</summary>
    public IReadOnlyDictionary<string, ArtifactSetDef> ArtifactSets { get; private set; } = new Dictionary<string, ArtifactSetDef>();

    /// <summary>Loads all data files.</summary>
    public void Load()
    {
        // Items is loaded first because PrepareItems, the supplier slot checks and the demand
        // profile checks in ValidateData all look items up by id. LoadDictionary already drops
        // entries with blank ids and compares keys without regard to case.
        Items = LoadDictionary<CosItemDef>("assets/data/items.json", item => item.Id);
        // Shelves are copied into a mutable case-insensitive Dictionary. This lets them be
        // prepared and indexed locally before being published through Shelves.
        Dictionary<string, ShelfDef> shelves = LoadDictionary<ShelfDef>("assets/data/shelves.json", shelf => shelf.Id).ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);
        // PrepareItems changes the CosItemDef objects that Items already holds, so Items does not
        // need to be reassigned afterwards.
        PrepareItems(Items.Values);
        PrepareShelves(shelves.Values);
        // Runs before Shelves is published. It reads textures through ModContent. A failure while
        // parsing a position map is caught and logged per shelf, but a failure in
        // EnsureShelfSourceDimensions is not caught inside that method.
        PrepareShelfRenderLayouts(shelves.Values);
        Shelves = shelves;
        // Secondary index from BigCraftableId to shelf, case-insensitive. If two shelves share one
        // BigCraftableId, TryAdd keeps whichever is enumerated first and silently skips the other.
        Dictionary<string, ShelfDef> shelvesByObject = new Dictionary<string, ShelfDef>(StringComparer.OrdinalIgnoreCase);
        foreach (ShelfDef shelf in shelves.Values)
        {
            // A shelf with no BigCraftableId stays in Shelves but cannot be found through this
            // index.
            if (!string.IsNullOrWhiteSpace(shelf.BigCraftableId))
            {
                shelvesByObject.TryAdd(shelf.BigCraftableId, shelf);
            }
        }
        ShelvesByBigCraftableId = shelvesByObject;
        Mechanics = LoadDictionary<MechanicDef>("assets/data/mechanics.json", mechanic => mechanic.Id);
        Effects = LoadDictionary<EffectDef>("assets/data/effects.json", effect => effect.Id);
        Posters = LoadDictionary<PosterDef>("assets/data/posters.json", poster => poster.Id);
        // Review profiles are keyed by PosterId rather than by an id of their own. As a result at
        // most one profile can exist per poster id, ignoring case.
        PosterReviewProfiles = LoadDictionary<PosterReviewProfileDef>("assets/data/poster_review_profiles.json", profile => profile.PosterId);
        // Poster contract group ids are cleaned before the second poster index is built. That
        // index is built from the same Posters.Values and keyed by each poster's ObjectId.
        PreparePosters();
        PostersByObjectId = DataLookupAlgorithms.BuildFirstWinsOrdinalIgnoreCaseIndex(Posters.Values, poster => poster.ObjectId);
        PhotoConditions = LoadDictionary<PhotoConditionDef>("assets/data/photo_conditions.json", condition => condition.Id);
        MarketConditions = LoadDictionary<MarketConditionDef>("assets/data/market_conditions.json", condition => condition.Id);
        // Market conditions are normalized straight after loading; none of their fixes depend on
        // other data sets.
        PrepareMarketConditions();
        SupplierShops = LoadDictionary<SupplierShopDef>("assets/data/supplier_shops.json", shop => shop.Id);
        // Supplier shops are normalized here so that ValidateData later sees non-null Slots and
        // AutoUnlockSupplierValueTagIds arrays.
        PrepareSupplierShops();
        BusinessLicenses = LoadDictionary<BusinessLicenseDef>("assets/data/business_licenses.json", license => license.Id);
        ValueTags = LoadDictionary<ValueTagDef>("assets/data/value_tags.json", tag => tag.Id);
        // Value tags have no separate Prepare method. Their two fields are normalized inline right
        // after loading.
        foreach (ValueTagDef tag in ValueTags.Values)
        {
            // Null becomes an empty string and surrounding spaces are removed, so later code can
            // compare the key without null checks.
            tag.DynamicAddUnitPriceDataKey = tag.DynamicAddUnitPriceDataKey?.Trim() ?? "";
            // Drops blank entries, trims the rest and removes case-insensitive duplicates, keeping
            // the first one seen. For example, [" Loose", "loose", "", "Bottled"] becomes
            // ["Loose", "Bottled"].
            tag.AlwaysActiveProductForms = (tag.AlwaysActiveProductForms ?? [])
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Select(value => value.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
        RawTags = LoadDictionary<RawTagDef>("assets/data/raw_tags.json", tag => tag.Id);
        ValueTagRecipes = LoadDictionary<ValueTagRecipeDef>("assets/data/value_tag_recipes.json", recipe => recipe.Id);
        CustomerBehaviors = LoadDictionary<CustomerBehaviorDef>("assets/data/customer_behaviors.json", behavior => behavior.Id);
        // Must run immediately after CustomerBehaviors is loaded, because it replaces that
        // dictionary with one that always has a "default" entry.
        PrepareCustomerBehaviors();
        CustomerDemandProfiles = LoadDictionary<CustomerDemandProfileDef>("assets/data/customer_demand_profiles.json", profile => profile.Id);
        StoreAreaGroups = LoadDictionary<StoreAreaGroupDef>("assets/data/store_area_groups.json", group => group.Id);
        CustomerTrafficRules = LoadDictionary<CustomerTrafficRulesDef>("assets/data/customer_traffic_rules.json", rules => rules.Id);
        ShelfTrafficRules = LoadDictionary<ShelfTrafficRulesDef>("assets/data/shelf_traffic_rules.json", rules => rules.Id);
        TakeoutRules = LoadDictionary<TakeoutRulesDef>("assets/data/takeout_rules.json", rules => rules.Id);
        ReviewScoringRules = LoadDictionary<ReviewScoringRulesDef>("assets/data/review_scoring.json", rules => rules.Id);
        PromotionSlots = LoadDictionary<PromotionSlotDef>("assets/data/promotion_window_slots.json", slot => slot.Id);
        ShopTypes = LoadDictionary<ShopTypeDef>("assets/data/shop_types.json", shopType => shopType.Id);
        ShopCombinations = LoadDictionary<ShopCombinationDef>("assets/data/shop_combinations.json", combination => combination.Id);
        CustomerArchetypes = LoadDictionary<CustomerArchetypeDef>("assets/data/customer_archetypes.json", archetype => archetype.Id);
        OrderTemplates = LoadDictionary<OrderTemplateDef>("assets/data/order_templates.json", template => template.Id);
        ContractTemplates = LoadDictionary<ContractTemplateDef>("assets/data/contract_templates.json", template => template.Id);
        // Rewards are keyed by ShopTypeId, so each shop type id, ignoring case, has at most one
        // reward entry.
        ContractCustomerRewards = LoadDictionary<ContractCustomerRewardDef>("assets/data/contract_customer_rewards.json", reward => reward.ShopTypeId);
        GiftBoxTypes = LoadDictionary<GiftBoxTypeDef>("assets/data/gift_box_types.json", type => type.Id);
        GiftBoxRules = LoadDictionary<GiftBoxRuleDef>("assets/data/gift_box_rules.json", rule => rule.Id);
        ArtifactSets = LoadDictionary<ArtifactSetDef>("assets/data/artifact_sets.json", set => set.Id);
        // These steps run only after every file has loaded. PrepareCustomerDemandProfiles defaults
        // a blank DemandGroupId to "general" and PrepareStoreAreaGroups guarantees that a
        // "general" group exists. Both must finish before ValidateData checks profiles against
        // groups.
        PrepareCustomerDemandProfiles();
        PrepareStoreAreaGroups();
        PrepareCustomerTrafficRules();
        PrepareShelfTrafficRules();
        PrepareTakeoutRules();
        PrepareReviewScoringRules();
        PrepareShopProfiles();
        PrepareContractTemplates();
        // Gift box types are normalized inline. Trimming changes only the object's Id; the
        // dictionary key keeps the text as it was loaded.
        foreach (GiftBoxTypeDef type in GiftBoxTypes.Values)
        {
            type.Id = type.Id?.Trim() ?? "";
            type.QualifiedItemId = type.QualifiedItemId?.Trim() ?? "";
            // BasePrice is raised to at least 1, so a zero or negative price becomes 1.
            type.BasePrice = Math.Max(1, type.BasePrice);
        }
        foreach (GiftBoxRuleDef rule in GiftBoxRules.Values)
        {
            // Each gift box rule gets trimmed strings and empty arrays in place of nulls, so
            // readers never see a null field among these.
            rule.Id = rule.Id?.Trim() ?? "";
            rule.MatchKind = rule.MatchKind?.Trim() ?? "";
            rule.DisplayNameKey = rule.DisplayNameKey?.Trim() ?? "";
            rule.BoxTypeId = rule.BoxTypeId?.Trim() ?? "";
            rule.RequiredItemIds ??= [];
            rule.AcceptedCategories ??= [];
            rule.EffectiveCategories ??= [];
            rule.ValueTagIds ??= [];
            rule.MachineRecipes ??= [];
            // MachineRecipes has already been defaulted to an empty array above, so this loop is
            // safe when the JSON omits it.
            foreach (GiftBoxMachineRecipeDef recipe in rule.MachineRecipes)
            {
                // A recipe with a blank id is named "default"; other ids are trimmed.
                recipe.Id = string.IsNullOrWhiteSpace(recipe.Id) ? "default" : recipe.Id.Trim();
                recipe.Inputs ??= [];
                foreach (GiftBoxMachineIngredientDef input in recipe.Inputs)
                {
                    input.ItemId = input.ItemId?.Trim() ?? "";
                    // Same cleanup as the value tag product forms: blanks dropped, entries
                    // trimmed, case-insensitive duplicates removed with the first one kept.
                    input.ContextTags = (input.ContextTags ?? [])
                        .Where(tag => !string.IsNullOrWhiteSpace(tag))
                        .Select(tag => tag.Trim())
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToArray();
                    // Each ingredient needs at least one unit, so a Count of 0 or less becomes 1.
                    input.Count = Math.Max(1, input.Count);
                }
            }
        }
        // Artifact sets only get empty arrays in place of null lists; nothing else about them is
        // checked or clamped.
        foreach (ArtifactSetDef set in ArtifactSets.Values)
        {
            set.RequiredItemIds ??= [];
            set.EffectRefs ??= [];
        }
        // Runs last, over fully normalized data. It logs problems and does not remove or repair
        // any entry.
        ValidateData();
    }

    /// <summary>
    /// Normalizes contract templates and contract customer rewards in place. Trimmed strings, empty
    /// arrays for null lists and non-negative counts let contract code read the fields directly.
    /// </summary>
    private void PrepareContractTemplates()
    {
        foreach (ContractTemplateDef template in ContractTemplates.Values)
        {
            template.Id = template.Id?.Trim() ?? "";
            template.TitleKey = template.TitleKey?.Trim() ?? "";
            // Only a null Difficulty becomes "Any". A whitespace-only value trims to an empty
            // string and stays empty.
            template.Difficulty = template.Difficulty?.Trim() ?? "Any";
            // Weight is at least 1, so a template with weight 0 or less is set to 1.
            template.Weight = Math.Max(1, template.Weight);
            // Both durations are kept between 1 and 14 days. For example, 0 becomes 1 and 20
            // becomes 14.
            template.StandardDurationDays = Math.Clamp(template.StandardDurationDays, 1, 14);
            template.HardDurationDays = Math.Clamp(template.HardDurationDays, 1, 14);
            template.AllowedGroupIds ??= [];
            template.ExcludedGroupIds ??= [];
            template.AllowedLicenseIds ??= [];
            template.RequiredCombinationIds ??= [];
            template.Objectives ??= [];
            // Objectives has been defaulted to an empty array just above, so templates without
            // objectives pass through this loop without error.
            foreach (ContractTemplateObjectiveDef objective in template.Objectives)
            {
                objective.Type = objective.Type?.Trim() ?? "";
                objective.ShopTypeId = objective.ShopTypeId?.Trim() ?? "";
                objective.ProductForm = objective.ProductForm?.Trim() ?? "";
                objective.AcceptedCategoryIds ??= [];
                // Every required count, maximum and market price multiplier is floored at 0.
                // Negative JSON values become 0 and larger values are left unchanged.
                objective.StandardRequired = Math.Max(0, objective.StandardRequired);
                objective.HardRequired = Math.Max(0, objective.HardRequired);
                objective.HighValueStandardRequired = Math.Max(0, objective.HighValueStandardRequired);
                objective.HighValueHardRequired = Math.Max(0, objective.HighValueHardRequired);
                objective.StandardMarketPriceMultiplier = Math.Max(0, objective.StandardMarketPriceMultiplier);
                objective.HardMarketPriceMultiplier = Math.Max(0, objective.HardMarketPriceMultiplier);
                objective.MaximumRequired = Math.Max(0, objective.MaximumRequired);
                objective.StandardMaximumRequired = Math.Max(0, objective.StandardMaximumRequired);
                objective.HardMaximumRequired = Math.Max(0, objective.HardMaximumRequired);
            }
        }
        // Reward entries and their combination targets get trimmed ids. A null CombinationTargets
        // becomes an empty array before the loop reads it.
        foreach (ContractCustomerRewardDef reward in ContractCustomerRewards.Values)
        {
            reward.ShopTypeId = reward.ShopTypeId?.Trim() ?? "";
            reward.BaseCustomerArchetypeId = reward.BaseCustomerArchetypeId?.Trim() ?? "";
            reward.CombinationTargets ??= [];
            foreach (ContractCombinationTransferTargetDef target in reward.CombinationTargets)
            {
                target.ArchetypeId = target.ArchetypeId?.Trim() ?? "";
                target.CombinationId = target.CombinationId?.Trim() ?? "";
            }
        }
    }

    /// <summary>
    /// Normalizes shop types, shop combinations, customer archetypes and order templates. It fills
    /// empty lists and default product forms and clamps levels, ranks and counts into fixed ranges.
    /// </summary>
    private void PrepareShopProfiles()
    {
        foreach (ShopTypeDef shopType in ShopTypes.Values)
        {
            shopType.AcceptedCategories ??= [];
            shopType.LevelEffects ??= [];
            // A blank ProductForm defaults to "Loose"; any other value is trimmed.
            shopType.ProductForm = string.IsNullOrWhiteSpace(shopType.ProductForm) ? "Loose" : shopType.ProductForm.Trim();
            foreach (ShopLevelEffectDef effect in shopType.LevelEffects)
            {
                // Effect levels are kept between 1 and 10, so level 0 becomes 1 and level 15
                // becomes 10.
                effect.Level = Math.Clamp(effect.Level, 1, 10);
                // A blank RequiredTemperature stays empty. Any other value goes through
                // NormalizeTemperature, so "cold" becomes "Chilled" and an unrecognized word
                // becomes "Ambient".
                effect.RequiredTemperature = string.IsNullOrWhiteSpace(effect.RequiredTemperature) ? "" : NormalizeTemperature(effect.RequiredTemperature);
                effect.RevisitStoreCount = Math.Max(0, effect.RevisitStoreCount);
                // Per-decade fee multipliers, extra demand counts, revisit counts and tip amounts
                // are floored at zero; positive values are left as they are.
                effect.VisitFeeMultiplierPerDecade = Math.Max(0f, effect.VisitFeeMultiplierPerDecade);
                effect.AdditionalDemandCount = Math.Max(0, effect.AdditionalDemandCount);
                effect.RestaurantTipPerStar = Math.Max(0, effect.RestaurantTipPerStar);
            }
        }
        foreach (ShopCombinationDef combination in ShopCombinations.Values)
        {
            combination.ComponentShopTypeIds ??= [];
            combination.ComponentCombinationIds ??= [];
            combination.SharedMechanicIds ??= [];
            combination.RankEffectKeys ??= [];
            // LevelsPerRank is at least 1 and MaxRank is kept between 1 and 10. For example,
            // LevelsPerRank 0 becomes 1 and MaxRank 12 becomes 10.
            combination.LevelsPerRank = Math.Max(1, combination.LevelsPerRank);
            combination.MaxRank = Math.Clamp(combination.MaxRank, 1, 10);
        }
        foreach (CustomerArchetypeDef archetype in CustomerArchetypes.Values)
        {
            // A blank Channel defaults to "InStore"; any other value is trimmed.
            archetype.Channel = string.IsNullOrWhiteSpace(archetype.Channel) ? "InStore" : archetype.Channel.Trim();
            // Weight is at least 0.01, so an archetype given weight 0 or a negative weight is
            // stored as 0.01.
            archetype.Weight = Math.Max(0.01f, archetype.Weight);
        }
        foreach (OrderTemplateDef template in OrderTemplates.Values)
        {
            template.Lines ??= [];
            foreach (CustomerOrderTemplateLineDef line in template.Lines)
            {
                line.AcceptedCategories ??= [];
                line.AcceptedItemIds ??= [];
                line.RequiredFactIds ??= [];
                line.PreferredFactIds ??= [];
                // Each order line defaults its ProductForm to "Loose" like shop types do.
                // QuantityPerShopLevel is at least 1 and FixedQuantity is at least 0.
                line.ProductForm = string.IsNullOrWhiteSpace(line.ProductForm) ? "Loose" : line.ProductForm.Trim();
                line.QuantityPerShopLevel = Math.Max(1, line.QuantityPerShopLevel);
                line.FixedQuantity = Math.Max(0, line.FixedQuantity);
            }
        }
    }

    /// <summary>
    /// Clamps every review scoring value into the score scale from 0 to 5 or to its own narrower
    /// range, and rebuilds the value tag delta table with trimmed, case-insensitive keys.
    /// </summary>
    private void PrepareReviewScoringRules()
    {
        foreach (ReviewScoringRulesDef rules in ReviewScoringRules.Values)
        {
            rules.InitialDimensionScore = Math.Clamp(rules.InitialDimensionScore, 0f, 5f);
            // The starting environment score is held at or below 4.5, while the other starting
            // score may reach 5.
            rules.EnvironmentInitialScore = Math.Clamp(rules.EnvironmentInitialScore, 0f, 4.5f);
            rules.DefaultValueTagQualityDelta = Math.Clamp(rules.DefaultValueTagQualityDelta, -5f, 5f);
            rules.MaximumValueTagQualityBonus = Math.Clamp(rules.MaximumValueTagQualityBonus, 0f, 5f);
            // Penalties are kept between -5 and 0 and bonuses between 0 and 5. A positive penalty
            // therefore becomes 0 instead of turning into a bonus.
            rules.MinimumValueTagQualityPenalty = Math.Clamp(rules.MinimumValueTagQualityPenalty, -5f, 0f);
            rules.WrongTemperaturePenalty = Math.Clamp(rules.WrongTemperaturePenalty, -5f, 0f);
            rules.ExpiredQualityMaximum = Math.Clamp(rules.ExpiredQualityMaximum, 0f, 5f);
            // Uses the already-clamped ExpiredQualityMaximum as its lower bound, so the
            // near-expiry cap is never below the expired cap. For example, expired 3 and
            // near-expiry 2 gives near-expiry 3. Since the expired cap is at most 5, this clamp
            // always has a valid range.
            rules.NearExpiryQualityMaximum = Math.Clamp(rules.NearExpiryQualityMaximum, rules.ExpiredQualityMaximum, 5f);
            rules.WrongTemperatureQualityMaximum = Math.Clamp(rules.WrongTemperatureQualityMaximum, 0f, 5f);
            // DiscountStepPercent is at least 1, and the discount bonus is kept between 0 and 5
            // whole points.
            rules.DiscountStepPercent = Math.Max(1, rules.DiscountStepPercent);
            rules.MaximumDiscountBonus = Math.Clamp(rules.MaximumDiscountBonus, 0, 5);
            rules.MinimumEnvironmentFurnitureVariety = Math.Max(1, rules.MinimumEnvironmentFurnitureVariety);
            rules.EnvironmentFurnitureVarietyPerPoint = Math.Max(1, rules.EnvironmentFurnitureVarietyPerPoint);
            // Runs after MinimumEnvironmentFurnitureVariety has been raised to at least 1. The
            // five-star variety is then never below the minimum; for example, a minimum of 4 with
            // five-star 2 gives five-star 4.
            rules.FiveStarEnvironmentFurnitureVariety = Math.Max(rules.MinimumEnvironmentFurnitureVariety, rules.FiveStarEnvironmentFurnitureVariety);
            rules.FreshnessDeltas ??= new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
            rules.QualityDeltas ??= new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
            rules.ValueTagQualityDeltas ??= new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
            // Drops blank keys, trims the rest and clamps each delta between -5 and 5. Two keys
            // that become equal after trimming or ignoring case make ToDictionary throw, and Load
            // does not catch that here.
            rules.ValueTagQualityDeltas = rules.ValueTagQualityDeltas
                .Where(pair => !string.IsNullOrWhiteSpace(pair.Key))
                .ToDictionary(pair => pair.Key.Trim(), pair => Math.Clamp(pair.Value, -5f, 5f), StringComparer.OrdinalIgnoreCase);
            // Service and takeout service rules get default objects when missing, so readers can
            // use them without null checks.
            rules.Service ??= new ReviewServiceScoringRules();
            rules.TakeoutService ??= new TakeoutServiceScoringRules();
        }
    }

    /// <summary>
    /// Fills in item defaults in place. A shelf life of 0 days or less becomes 7 days, and the
    /// recommended temperature is reduced to one of the five canonical names.
    /// </summary>
    private void PrepareItems(IEnumerable<CosItemDef> items)
    {
        foreach (CosItemDef item in items)
        {
            if (item.ShelfLifeDays <= 0)
            {
                item.ShelfLifeDays = 7;
            }
            // A null or blank temperature becomes "Ambient" through NormalizeTemperature.
            item.RecommendedTemperature = NormalizeTemperature(item.RecommendedTemperature);
        }
    }

    /// <summary>
    /// Normalizes takeout rules: a default bag item id, capacities and divisors of at least 1, and
    /// a case-insensitive bag capacity table with trimmed keys.
    /// </summary>
    private void PrepareTakeoutRules()
    {
        foreach (TakeoutRulesDef rules in TakeoutRules.Values)
        {
            // A blank default bag id is replaced by the built-in takeout bag item id; a provided
            // id is trimmed.
            rules.DefaultBagQualifiedItemId = string.IsNullOrWhiteSpace(rules.DefaultBagQualifiedItemId)
                ? "(O)bratelio.COS.TakeoutBag"
                : rules.DefaultBagQualifiedItemId.Trim();
            rules.DefaultBagSlotCapacity = Math.Max(1, rules.DefaultBagSlotCapacity);
            rules.ItemsPerLevel = Math.Max(1, rules.ItemsPerLevel);
            // The divisor is at least 1, so a value of 0 in the JSON becomes 1.
            rules.OrderVarietyCapacityDivisor = Math.Max(1, rules.OrderVarietyCapacityDivisor);
            rules.BagSlotCapacities ??= new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Each bag's capacity is at least 1, and blank bag ids are dropped. Bag ids that
            // collide after trimming or ignoring case make ToDictionary throw.
            rules.BagSlotCapacities = rules.BagSlotCapacities
                .Where(pair => !string.IsNullOrWhiteSpace(pair.Key))
                .ToDictionary(pair => pair.Key.Trim(), pair => Math.Max(1, pair.Value), StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Sets each shelf's storage temperature to a canonical value, and makes sure a shelf flagged
    /// IsCold never ends up as Ambient.
    /// </summary>
    private void PrepareShelves(IEnumerable<ShelfDef> shelves)
    {
        foreach (ShelfDef shelf in shelves)
        {
            shelf.StorageTemperature = NormalizeTemperature(shelf.StorageTemperature);
            // Runs after normalization, so an IsCold shelf whose temperature was blank, "room" or
            // an unrecognized word, all of which become "Ambient", is changed to "Chilled". Cold
            // shelves already set to Frozen, Warm or Cooked keep that value.
            if (shelf.IsCold && shelf.StorageTemperature.Equals("Ambient", StringComparison.OrdinalIgnoreCase))
            {
                shelf.StorageTemperature = "Chilled";
            }
        }
    }

    /// <summary>
    /// Normalizes each market condition and its distribution, demand families, valuation rules and
    /// pressure tiers. Values are clamped into ranges and each paired minimum and maximum is put in
    /// order.
    /// </summary>
    private void PrepareMarketConditions()
    {
        foreach (MarketConditionDef condition in MarketConditions.Values)
        {
            // The minimum is floored at 0 before the maximum is raised to match it. For example,
            // min -5 and max -2 becomes min 0 and max 0. The same pattern follows for external
            // stock.
            condition.BaseDemandMin = Math.Max(0, condition.BaseDemandMin);
            condition.BaseDemandMax = Math.Max(condition.BaseDemandMin, condition.BaseDemandMax);
            // DemandScale is kept between 1 and 100.
            condition.DemandScale = Math.Clamp(condition.DemandScale, 1, 100);
            condition.FamilyLayoutVersion = Math.Max(1, condition.FamilyLayoutVersion);
            condition.ExternalStockMin = Math.Max(0, condition.ExternalStockMin);
            condition.ExternalStockMax = Math.Max(condition.ExternalStockMin, condition.ExternalStockMax);
            // A zero or negative RandomFactorMin falls back to 0.9, and the max is then raised to
            // at least the min. For example, min 0 and max 0.5 becomes 0.9 and 0.9.
            if (condition.RandomFactorMin <= 0f)
            {
                condition.RandomFactorMin = 0.9f;
            }
            if (condition.RandomFactorMax < condition.RandomFactorMin)
            {
                condition.RandomFactorMax = condition.RandomFactorMin;
            }
            // Every value named as a chance is clamped into the probability range 0 to 1, and the
            // per-tick caps are floored at 0.
            condition.DemandGiveUpDecayChance = Math.Clamp(condition.DemandGiveUpDecayChance, 0f, 1f);
            condition.FamilyDemandFallbackPurchaseChance = Math.Clamp(condition.FamilyDemandFallbackPurchaseChance, 0f, 1f);
            condition.ExternalSalesChancePerTick = Math.Clamp(condition.ExternalSalesChancePerTick, 0f, 1f);
            condition.MaxExternalSalesPerTick = Math.Max(0, condition.MaxExternalSalesPerTick);
            condition.DemandDecayChancePerTick = Math.Clamp(condition.DemandDecayChancePerTick, 0f, 1f);
            condition.MaxDemandDecayPerTick = Math.Max(0, condition.MaxDemandDecayPerTick);
            // A missing distribution gets a default object so that the clamps below can read its
            // fields.
            condition.Distribution ??= new MarketDistributionRuleDef();
            // The three multipliers are chained in order. Normal min is clamped to 0.01–10, normal
            // max is raised to at least the min, and scarce max is raised to at least normal max.
            // For example, 0, 0.5 and 0.3 become 0.01, 0.5 and 0.5.
            condition.Distribution.NormalMinMultiplier = Math.Clamp(condition.Distribution.NormalMinMultiplier, 0.01f, 10f);
            condition.Distribution.NormalMaxMultiplier = Math.Max(condition.Distribution.NormalMinMultiplier, condition.Distribution.NormalMaxMultiplier);
            condition.Distribution.ScarceMaxMultiplier = Math.Max(condition.Distribution.NormalMaxMultiplier, condition.Distribution.ScarceMaxMultiplier);
            condition.Distribution.ScarceCategoryItemThreshold = Math.Max(1, condition.Distribution.ScarceCategoryItemThreshold);
            condition.Distribution.CategoryItemCountMultipliers ??= new Dictionary<string, float>();
            condition.Distribution.CategoryMinimumItemCounts ??= new Dictionary<string, int>();
            // Both category tables are rebuilt with trimmed keys that ignore case. Blank keys are
            // dropped, multipliers are clamped to 0.01–100 and minimum counts to 1–100000, so a
            // minimum of 0 becomes 1.
            condition.Distribution.CategoryItemCountMultipliers = condition.Distribution.CategoryItemCountMultipliers
                .Where(pair => !string.IsNullOrWhiteSpace(pair.Key))
                .ToDictionary(
                    pair => pair.Key.Trim(),
                    pair => Math.Clamp(pair.Value, 0.01f, 100f),
                    StringComparer.OrdinalIgnoreCase);
            condition.Distribution.CategoryMinimumItemCounts = condition.Distribution.CategoryMinimumItemCounts
                .Where(pair => !string.IsNullOrWhiteSpace(pair.Key))
                .ToDictionary(
                    pair => pair.Key.Trim(),
                    pair => Math.Clamp(pair.Value, 1, 100000),
                    StringComparer.OrdinalIgnoreCase);
            // Price penalties, the demand price weight and the surplus chances all stay at or
            // below 1. The demand price weight keeps a floor of 0.01 rather than 0.
            condition.Distribution.DemandPricePenalty = Math.Clamp(condition.Distribution.DemandPricePenalty, 0f, 1f);
            condition.Distribution.StockPricePenalty = Math.Clamp(condition.Distribution.StockPricePenalty, 0f, 1f);
            condition.Distribution.MinimumDemandPriceWeight = Math.Clamp(condition.Distribution.MinimumDemandPriceWeight, 0.01f, 1f);
            condition.Distribution.LowPriceSurplusChance = Math.Clamp(condition.Distribution.LowPriceSurplusChance, 0f, 1f);
            condition.Distribution.HighPriceSurplusChance = Math.Clamp(condition.Distribution.HighPriceSurplusChance, 0f, 1f);
            condition.Distribution.PlayerCategorySalesSurplusThreshold = Math.Max(0, condition.Distribution.PlayerCategorySalesSurplusThreshold);
            condition.Distribution.PlayerCategorySalesMaxExtraStock = Math.Clamp(condition.Distribution.PlayerCategorySalesMaxExtraStock, 1, 1000);
            // Both concentration values are kept between 0.1 and 3.
            condition.Distribution.DetailDemandConcentration = Math.Clamp(condition.Distribution.DetailDemandConcentration, 0.1f, 3f);
            condition.Distribution.DetailStockConcentration = Math.Clamp(condition.Distribution.DetailStockConcentration, 0.1f, 3f);
            // Families and valuation rules default to empty arrays before the loops below read
            // them.
            condition.DemandFamilies ??= [];
            condition.ValuationRules ??= [];
            foreach (MarketDemandFamilyDef family in condition.DemandFamilies)
            {
                family.Id = family.Id?.Trim() ?? "";
                family.NameKey = family.NameKey?.Trim() ?? "";
                family.IconItemId = family.IconItemId?.Trim() ?? "";
                // A family share is kept between 0.001 and 1, so a family given share 0 still gets
                // 0.001. Minimum demand is kept between 0 and 1000.
                family.BaseShare = Math.Clamp(family.BaseShare, 0.001f, 1f);
                family.MinimumDemand = Math.Clamp(family.MinimumDemand, 0, 1000);
                family.Categories ??= [];
                family.PreserveTypes ??= [];
                family.ItemIds ??= [];
                family.ContextTags ??= [];
                family.DetailCategoryShares ??= new Dictionary<string, float>();
                // Detail shares are rebuilt with trimmed keys that ignore case. Each share is
                // clamped to 0.001–100, and blank keys are dropped.
                family.DetailCategoryShares = family.DetailCategoryShares
                    .Where(pair => !string.IsNullOrWhiteSpace(pair.Key))
                    .ToDictionary(pair => pair.Key.Trim(), pair => Math.Clamp(pair.Value, 0.001f, 100f), StringComparer.OrdinalIgnoreCase);
                family.ExternalStockMinMultiplier = Math.Clamp(family.ExternalStockMinMultiplier, 0f, 10f);
                // External stock multipliers are ordered: the min is clamped to 0–10 and the max
                // is raised to at least the min.
                family.ExternalStockMaxMultiplier = Math.Max(family.ExternalStockMinMultiplier, family.ExternalStockMaxMultiplier);
            }
            foreach (ItemValuationRuleDef rule in condition.ValuationRules)
            {
                rule.Id = rule.Id?.Trim() ?? "";
                rule.Categories ??= [];
                rule.ItemIds ??= [];
                rule.PreserveTypes ??= [];
                rule.ContextTags ??= [];
                // Valuation minimums are floored at 0 and the preserved-input multiplier at 0;
                // values above those floors are left unchanged.
                rule.MinimumAppraisedValue = Math.Max(0, rule.MinimumAppraisedValue);
                rule.MinimumSupplierCost = Math.Max(0, rule.MinimumSupplierCost);
                rule.MinimumMarketPrice = Math.Max(0, rule.MinimumMarketPrice);
                rule.PreservedInputMultiplier = Math.Max(0f, rule.PreservedInputMultiplier);
            }
            // Each pressure tier has its bounds put in order. The tier list itself is read as
            // loaded, without being defaulted to an empty array first.
            foreach (MarketPressureTierDef tier in condition.PressureTiers)
            {
                if (tier.MaxPressure < tier.MinPressure)
                {
                    tier.MaxPressure = tier.MinPressure;
                }
                // A zero or negative minimum price factor falls back to 1, then the max is raised
                // to at least the min. For example, 0 and 0.8 becomes 1 and 1.
                if (tier.PriceFactorMin <= 0f)
                {
                    tier.PriceFactorMin = 1f;
                }
                if (tier.PriceFactorMax < tier.PriceFactorMin)
                {
                    tier.PriceFactorMax = tier.PriceFactorMin;
                }
                tier.ScarcityBonus = Math.Max(0f, tier.ScarcityBonus);
                tier.OutsideAvailabilityFactor = Math.Max(0f, tier.OutsideAvailabilityFactor);
            }
        }
    }

    /// <summary>
    /// Normalizes supplier shops and their slots: trimmed license and contract ids, empty arrays
    /// for null lists, slot counts in range and quote positions clamped.
    /// </summary>
    private void PrepareSupplierShops()
    {
        foreach (SupplierShopDef shop in SupplierShops.Values)
        {
            shop.RequiredLicenseId = shop.RequiredLicenseId?.Trim() ?? "";
            shop.ContractGroupId = shop.ContractGroupId?.Trim() ?? "";
            // A shop with no contract group but with a required license uses the license id as its
            // contract group.
            if (string.IsNullOrWhiteSpace(shop.ContractGroupId) && !string.IsNullOrWhiteSpace(shop.RequiredLicenseId))
            {
                shop.ContractGroupId = shop.RequiredLicenseId;
            }
            // Slots is defaulted before FixedSlotCount is clamped, because that clamp reads
            // Slots.Length.
            shop.Slots ??= [];
            shop.Categories ??= [];
            shop.PoolCategories ??= [];
            shop.PoolRequiredContextTags ??= [];
            shop.PoolExcludedContextTags ??= [];
            shop.AutoUnlockSupplierValueTagIds ??= [];
            // FixedSlotCount is kept between 1 and the number of slots, with an upper limit of at
            // least 1. With 3 slots, 5 becomes 3; with no slots it becomes 1.
            shop.FixedSlotCount = Math.Clamp(shop.FixedSlotCount, 1, Math.Max(1, shop.Slots.Length));
            shop.SharedPoolSlotCount = Math.Clamp(shop.SharedPoolSlotCount, 0, 8);
            shop.ModdedVisibleSlotCount = Math.Clamp(shop.ModdedVisibleSlotCount, 0, 8);
            // The clamp's lower bound is the fixed count, so the visible count is never below it.
            // For example, fixed 3 and base 2 gives 3. Math.Clamp throws if the fixed count is
            // above 12, which can only happen when a shop lists more than 12 slots.
            shop.BaseVisibleSlotCount = Math.Clamp(shop.BaseVisibleSlotCount, shop.FixedSlotCount, 12);
            // RotationDays is kept between 1 and 112.
            shop.RotationDays = Math.Clamp(shop.RotationDays, 1, 112);
            // A negative QuotePosition is left unchanged. Zero or above is clamped to 0.05–0.95,
            // so 0 becomes 0.05 and 1 becomes 0.95. Slot positions below follow the same rule.
            if (shop.QuotePosition >= 0f)
            {
                shop.QuotePosition = Math.Clamp(shop.QuotePosition, 0.05f, 0.95f);
            }
            foreach (SupplierShopSlotDef slot in shop.Slots)
            {
                slot.UnlockableValueTagIds ??= [];
                if (slot.QuotePosition >= 0f)
                {
                    slot.QuotePosition = Math.Clamp(slot.QuotePosition, 0.05f, 0.95f);
                }
            }
        }
    }

    /// <summary>
    /// Cleans each poster's contract group ids. Load calls this before building the ObjectId index
    /// over the same posters.
    /// </summary>
    private void PreparePosters()
    {
        foreach (PosterDef poster in Posters.Values)
        {
            // Blank ids are dropped, the rest are trimmed, and case-insensitive duplicates are
            // removed with the first one kept. For example, ["a", " A ", ""] becomes ["a"].
            poster.ContractGroupIds = (poster.ContractGroupIds ?? [])
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Select(id => id.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
    }

    /// <summary>
    /// Cross-checks references between the loaded sets and logs each problem. It runs after every
    /// Prepare step and changes no data, so broken entries stay loaded.
    /// </summary>
    private void ValidateData()
    {
        // All lookup sets ignore case, matching the comparers the dictionaries were built with.
        HashSet<string> shelfIds = Shelves.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (ShopTypeDef shopType in ShopTypes.Values)
        {
            // Every shop type must name a business license that exists. A missing or unknown
            // license is logged at Error level.
            if (string.IsNullOrWhiteSpace(shopType.RequiredLicenseId))
            {
                monitor.Log($"COS base shop type '{shopType.Id}' has no business license.", LogLevel.Error);
            }
            else if (!BusinessLicenses.ContainsKey(shopType.RequiredLicenseId))
            {
                monitor.Log($"COS base shop type '{shopType.Id}' references unknown business license '{shopType.RequiredLicenseId}'.", LogLevel.Error);
            }
        }

        // Groups shop types by license, ignoring case, and reports each license used by more than
        // one shop type. Blank licenses were already reported above and are left out here.
        foreach (IGrouping<string, ShopTypeDef> group in ShopTypes.Values
                     .Where(shopType => !string.IsNullOrWhiteSpace(shopType.RequiredLicenseId))
                     .GroupBy(shopType => shopType.RequiredLicenseId, StringComparer.OrdinalIgnoreCase)
                     .Where(group => group.Count() > 1))
        {
            monitor.Log($"COS business license '{group.Key}' maps to multiple base shop types: {string.Join(", ", group.Select(shopType => shopType.Id))}.", LogLevel.Error);
        }

        // Each item's allowed shelf ids are checked against the shelves; unknown ids are only
        // warned about.
        foreach (CosItemDef item in Items.Values)
        {
            foreach (string shelfId in item.AllowedShelfIds)
            {
                if (!shelfIds.Contains(shelfId))
                {
                    monitor.Log($"COS item '{item.Id}' references unknown shelf id '{shelfId}'.", LogLevel.Warn);
                }
            }

        }

        // These id sets are built once so that the loops below can test membership directly. Some
        // are not read in this method.
        HashSet<string> valueTags = ValueTags.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase);
        HashSet<string> rawTags = RawTags.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase);
        HashSet<string> customerBehaviors = CustomerBehaviors.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase);
        HashSet<string> effects = Effects.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase);
        HashSet<string> photoConditions = PhotoConditions.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase);
        HashSet<string> demandProfiles = CustomerDemandProfiles.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase);
        HashSet<string> storeAreaGroups = StoreAreaGroups.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (SupplierShopDef shop in SupplierShops.Values)
        {
            // A specialty item id is checked only when present, and it uses the same rules as slot
            // item ids in IsKnownSupplierSlotItemId.
            if (!string.IsNullOrWhiteSpace(shop.SpecialtyItemId) && !IsKnownSupplierSlotItemId(shop.SpecialtyItemId))
            {
                monitor.Log($"COS supplier shop '{shop.Id}' references unknown specialty item id '{shop.SpecialtyItemId}'.", LogLevel.Warn);
            }
            // A negative unlock cost is only reported; PrepareSupplierShops does not clamp it.
            if (shop.UnlockMoneyCost < 0)
            {
                monitor.Log($"COS supplier shop '{shop.Id}' has negative unlock money cost '{shop.UnlockMoneyCost}'.", LogLevel.Warn);
            }
            foreach (string valueTagId in shop.AutoUnlockSupplierValueTagIds)
            {
                if (!valueTags.Contains(valueTagId))
                {
                    monitor.Log($"COS supplier shop '{shop.Id}' references unknown auto-unlock supplier value tag id '{valueTagId}'.", LogLevel.Warn);
                }
            }
            foreach (SupplierShopSlotDef slot in shop.Slots)
            {
                // Every slot item id must be a known item, a dynamic id or a supplier gift box id
                // whose rule exists. The multipliers and daily limit must also be positive;
                // anything else is logged as a warning.
                if (!IsKnownSupplierSlotItemId(slot.ItemId))
                {
                    monitor.Log($"COS supplier shop '{shop.Id}' references unknown item id '{slot.ItemId}'.", LogLevel.Warn);
                }
                if (slot.MarketAnchorMultiplier <= 0f)
                {
                    monitor.Log($"COS supplier shop '{shop.Id}' slot '{slot.ItemId}' has invalid market anchor multiplier '{slot.MarketAnchorMultiplier}'.", LogLevel.Warn);
                }
                if (slot.WholesaleMultiplier <= 0f)
                {
                    monitor.Log($"COS supplier shop '{shop.Id}' slot '{slot.ItemId}' has invalid wholesale multiplier '{slot.WholesaleMultiplier}'.", LogLevel.Warn);
                }
                if (slot.DailyLimit <= 0)
                {
                    monitor.Log($"COS supplier shop '{shop.Id}' slot '{slot.ItemId}' has invalid daily limit '{slot.DailyLimit}'.", LogLevel.Warn);
                }
                foreach (string valueTagId in slot.UnlockableValueTagIds)
                {
                    if (!valueTags.Contains(valueTagId))
                    {
                        monitor.Log($"COS supplier shop '{shop.Id}' references unknown value tag id '{valueTagId}'.", LogLevel.Warn);
                    }
                }
            }
        }
        // Checks that each recipe's output names a value tag and that each required, excluded or
        // any-of raw tag exists. Blank raw tag ids are skipped.
        foreach (ValueTagRecipeDef recipe in ValueTagRecipes.Values)
        {
            if (!valueTags.Contains(recipe.OutputValueTagId))
            {
                monitor.Log($"COS value tag recipe '{recipe.Id}' references unknown output value tag id '{recipe.OutputValueTagId}'.", LogLevel.Warn);
            }
            foreach (string tagId in recipe.RequiredAllRawTagIds.Concat(recipe.ExcludedRawTagIds))
            {
                if (!string.IsNullOrWhiteSpace(tagId) && !rawTags.Contains(tagId))
                {
                    monitor.Log($"COS value tag recipe '{recipe.Id}' references unknown raw tag id '{tagId}'.", LogLevel.Warn);
                }
            }
            // RequiredAnyRawTagIds is a list of groups, so each group's ids are checked one by
            // one.
            foreach (string[] group in recipe.RequiredAnyRawTagIds)
            {
                foreach (string tagId in group)
                {
                    if (!string.IsNullOrWhiteSpace(tagId) && !rawTags.Contains(tagId))
                    {
                        monitor.Log($"COS value tag recipe '{recipe.Id}' references unknown raw tag id '{tagId}'.", LogLevel.Warn);
                    }
                }
            }
        }

        foreach (CustomerDemandProfileDef profile in CustomerDemandProfiles.Values)
        {
            // Profiles whose group was blank were set to "general" earlier, and
            // PrepareStoreAreaGroups guarantees that group exists, so only explicitly named
            // unknown groups are reported.
            if (!storeAreaGroups.Contains(profile.DemandGroupId))
            {
                monitor.Log($"COS customer demand profile '{profile.Id}' references unknown store area group id '{profile.DemandGroupId}'.", LogLevel.Warn);
            }
            foreach (string itemId in profile.AcceptedItemIds)
            {
                if (!string.IsNullOrWhiteSpace(itemId) && !Items.ContainsKey(itemId))
                {
                    // Item ids that do not match are logged at Trace level only, and the profile
                    // keeps them.
                    monitor.Log($"COS customer demand profile '{profile.Id}' references future or unknown item id '{itemId}'. It will be ignored until item data exists.", LogLevel.Trace);
                }
            }
        }

        // Effect actions are checked only for the demand profile and demand group they name; blank
        // references are skipped.
        foreach (EffectDef effect in Effects.Values)
        {
            foreach (EffectActionDef action in effect.Actions)
            {
                if (!string.IsNullOrWhiteSpace(action.DemandProfileId) && !demandProfiles.Contains(action.DemandProfileId))
                {
                    monitor.Log($"COS effect '{effect.Id}' references unknown customer demand profile id '{action.DemandProfileId}'.", LogLevel.Warn);
                }
                if (!string.IsNullOrWhiteSpace(action.DemandGroupId) && !storeAreaGroups.Contains(action.DemandGroupId))
                {
                    monitor.Log($"COS effect '{effect.Id}' references unknown demand group id '{action.DemandGroupId}'.", LogLevel.Warn);
                }
            }
        }

        // A poster's photo condition is optional and is checked only when present.
        foreach (PosterDef poster in Posters.Values)
        {
            if (!string.IsNullOrWhiteSpace(poster.PhotoConditionId) && !photoConditions.Contains(poster.PhotoConditionId))
            {
                monitor.Log($"COS poster '{poster.Id}' references unknown photo condition id '{poster.PhotoConditionId}'.", LogLevel.Warn);
            }
        }
        // Shelf traffic rules that name a shelf must name one that exists in Shelves.
        foreach (ShelfTrafficRulesDef rules in ShelfTrafficRules.Values)
        {
            foreach (ShelfTrafficRuleDef rule in rules.Rules)
            {
                if (!string.IsNullOrWhiteSpace(rule.ShelfDefId) && !shelfIds.Contains(rule.ShelfDefId))
                {
                    monitor.Log($"COS shelf traffic rule '{rule.Id}' references unknown shelf id '{rule.ShelfDefId}'.", LogLevel.Warn);
                }
            }
        }
    }

    /// <summary>
    /// Treats ids with any of the listed prefixes as known without looking them up; blank ids never
    /// match. For example, "shelf:oak" and "registry:x" both pass.
    /// </summary>
    private static bool IsDynamicSupplierSlotItemId(string itemId)
    {
        return !string.IsNullOrWhiteSpace(itemId)
               && (itemId.StartsWith("vanilla-", StringComparison.OrdinalIgnoreCase)
                   || itemId.StartsWith("vanilla-weapon-", StringComparison.OrdinalIgnoreCase)
                   || itemId.StartsWith("vanilla-registry-", StringComparison.OrdinalIgnoreCase)
                   || itemId.StartsWith("registry:", StringComparison.OrdinalIgnoreCase)
                   || itemId.StartsWith("shelf:", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// An item id counts as known when Items has it, when IsDynamicSupplierSlotItemId accepts it,
    /// or when StoreService.TryGetSupplierGiftBoxRuleId returns a rule id that exists in
    /// GiftBoxRules.
    /// </summary>
    private bool IsKnownSupplierSlotItemId(string itemId)
    {
        return Items.ContainsKey(itemId)
               || IsDynamicSupplierSlotItemId(itemId)
               || (StoreService.TryGetSupplierGiftBoxRuleId(itemId, out string ruleId) && GiftBoxRules.ContainsKey(ruleId));
    }

    /// <summary>
    /// Rebuilds the behavior dictionary so that it always holds a "default" entry. Clamps queue,
    /// customer, tick and failure limits into fixed ranges and ensures every nested rule object
    /// exists.
    /// </summary>
    private void PrepareCustomerBehaviors()
    {
        Dictionary<string, CustomerBehaviorDef> behaviors = CustomerBehaviors
            .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);
        // A missing "default" entry is added with built-in constructor defaults and a warning is
        // logged. It then goes through the same clamps as the loaded entries.
        if (!behaviors.ContainsKey("default"))
        {
            monitor.Log("COS customer behavior data is missing default profile; using built-in defaults.", LogLevel.Warn);
            behaviors["default"] = new CustomerBehaviorDef();
        }
        foreach (CustomerBehaviorDef behavior in behaviors.Values)
        {
            // A blank Id on the object becomes "default"; the dictionary key is not changed.
            if (string.IsNullOrWhiteSpace(behavior.Id))
            {
                behavior.Id = "default";
            }
            // Customer and queue limits are kept between 1 and 12, and inspect ticks between 15
            // and 600. For example, InspectTicks 5 becomes 15.
            behavior.MaxActiveCustomers = Math.Clamp(behavior.MaxActiveCustomers, 1, 12);
            behavior.InspectTicks = Math.Clamp(behavior.InspectTicks, 15, 600);
            behavior.MaxRegisterQueueLength = Math.Clamp(behavior.MaxRegisterQueueLength, 1, 12);
            behavior.RouteWeights ??= new CustomerRouteWeights();
            behavior.SatisfactionRules ??= new CustomerSatisfactionRules();
            behavior.TipRules ??= new CustomerTipRules();
            // Tip amounts for each outcome are floored at 0.
            behavior.TipRules.Positive = Math.Max(0, behavior.TipRules.Positive);
            behavior.TipRules.Neutral = Math.Max(0, behavior.TipRules.Neutral);
            behavior.TipRules.Negative = Math.Max(0, behavior.TipRules.Negative);
            behavior.PathFailurePolicy ??= new CustomerPathFailurePolicy();
            // Retry ticks are kept between 15 and 600 and the failure count between 1 and 10.
            behavior.PathFailurePolicy.RetryTicks = Math.Clamp(behavior.PathFailurePolicy.RetryTicks, 15, 600);
            behavior.PathFailurePolicy.MaxFailures = Math.Clamp(behavior.PathFailurePolicy.MaxFailures, 1, 10);
        }
        CustomerBehaviors = behaviors;
    }

    /// <summary>
    /// Replaces the demand profile dictionary with a case-insensitive copy that skips blank keys,
    /// and fills each profile's defaults and clamps.
    /// </summary>
    private void PrepareCustomerDemandProfiles()
    {
        Dictionary<string, CustomerDemandProfileDef> profiles = CustomerDemandProfiles
            .Where(pair => !string.IsNullOrWhiteSpace(pair.Key))
            .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);
        foreach (CustomerDemandProfileDef profile in profiles.Values)
        {
            if (string.IsNullOrWhiteSpace(profile.DemandGroupId))
            {
                // "general" matches the store area group that PrepareStoreAreaGroups always
                // creates, so a defaulted profile passes validation.
                profile.DemandGroupId = "general";
            }
            // The base purchase count is kept between 1 and 12.
            profile.BaseMaxPurchaseCount = Math.Clamp(profile.BaseMaxPurchaseCount, 1, 12);
            // A blank storage state stays empty rather than becoming "Ambient"; any other value is
            // normalized, so "frozen" becomes "Frozen".
            profile.RequiredStorageState = string.IsNullOrWhiteSpace(profile.RequiredStorageState)
                ? ""
                : NormalizeTemperature(profile.RequiredStorageState);
            profile.TimeSpeechKeys ??= [];
            profile.AcceptedCategories ??= [];
            profile.AcceptedItemIds ??= [];
            profile.RelationshipExtraPurchaseRules ??= [];
            profile.WeightRules ??= [];
        }
        CustomerDemandProfiles = profiles;
    }

    /// <summary>
    /// Ensures a "general" store area group exists and gives every group a display name key and a
    /// color when they are missing.
    /// </summary>
    private void PrepareStoreAreaGroups()
    {
        Dictionary<string, StoreAreaGroupDef> groups = StoreAreaGroups
            .Where(pair => !string.IsNullOrWhiteSpace(pair.Key))
            .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);
        // The built-in "general" group is added only when the data lacks one, so a data-defined
        // "general" group takes priority.
        if (!groups.ContainsKey("general"))
        {
            groups["general"] = new StoreAreaGroupDef
            {
                Id = "general",
                DisplayNameKey = "store_area.group.general",
                Color = "#C89D5C"
            };
        }
        foreach (StoreAreaGroupDef group in groups.Values)
        {
            if (string.IsNullOrWhiteSpace(group.DisplayNameKey))
            {
                // The key is derived from the group id. For example, Id "bakery" gives
                // "store_area.group.bakery".
                group.DisplayNameKey = $"store_area.group.{group.Id}";
            }
            if (string.IsNullOrWhiteSpace(group.Color))
            {
                // Groups without a color get the same fallback color string as the built-in group.
                group.Color = "#C89D5C";
            }
        }
        StoreAreaGroups = groups;
    }

    /// <summary>
    /// Ensures a "default" traffic rule set exists, fills its missing score objects and stage list,
    /// and puts each paired range in order.
    /// </summary>
    private void PrepareCustomerTrafficRules()
    {
        Dictionary<string, CustomerTrafficRulesDef> rulesById = CustomerTrafficRules
            .Where(pair => !string.IsNullOrWhiteSpace(pair.Key))
            .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);
        if (!rulesById.ContainsKey("default"))
        {
            rulesById["default"] = new CustomerTrafficRulesDef();
        }
        foreach (CustomerTrafficRulesDef rules in rulesById.Values)
        {
            if (string.IsNullOrWhiteSpace(rules.Id))
            {
                rules.Id = "default";
            }
            rules.TimeTraffic ??= new CustomerTrafficTimeScores();
            rules.DateTraffic ??= new CustomerTrafficDateScores();
            rules.WeatherTraffic ??= new CustomerTrafficWeatherScores();
            // Each maximum is raised to at least its minimum. For example, RandomMin 2 and
            // RandomMax 1 becomes 2 and 2. The outdoor and final score ranges follow the same
            // rule.
            if (rules.RandomMax < rules.RandomMin)
            {
                rules.RandomMax = rules.RandomMin;
            }
            rules.OutdoorScoreMax = Math.Max(rules.OutdoorScoreMin, rules.OutdoorScoreMax);
            rules.FinalScoreMax = Math.Max(rules.FinalScoreMin, rules.FinalScoreMax);
            rules.Stages ??= [];
            foreach (CustomerTrafficStageDef stage in rules.Stages)
            {
                // Each stage's score range is put in order. Its customer cap is kept between 1 and
                // 100, and its spawn gap between 0.25 and 120 seconds, so a gap of 0 becomes 0.25.
                stage.MaxScore = Math.Max(stage.MinScore, stage.MaxScore);
                stage.MaxActiveCustomers = Math.Clamp(stage.MaxActiveCustomers, 1, 100);
                stage.SpawnGapSeconds = Math.Clamp(stage.SpawnGapSeconds, 0.25f, 120f);
            }
        }
        CustomerTrafficRules = rulesById;
    }

    /// <summary>
    /// Ensures a "default" shelf traffic rule set exists, fills rule ids and types, and clamps each
    /// bonus between 0 and 1000.
    /// </summary>
    private void PrepareShelfTrafficRules()
    {
        Dictionary<string, ShelfTrafficRulesDef> rulesById = ShelfTrafficRules
            .Where(pair => !string.IsNullOrWhiteSpace(pair.Key))
            .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);
        if (!rulesById.ContainsKey("default"))
        {
            rulesById["default"] = new ShelfTrafficRulesDef();
        }
        foreach (ShelfTrafficRulesDef rules in rulesById.Values)
        {
            if (string.IsNullOrWhiteSpace(rules.Id))
            {
                rules.Id = "default";
            }
            rules.Rules ??= [];
            foreach (ShelfTrafficRuleDef rule in rules.Rules)
            {
                if (string.IsNullOrWhiteSpace(rule.Id))
                {
                    // The Id is copied from RuleType before RuleType gets its default. A rule with
                    // both blank therefore keeps a blank Id, while its RuleType becomes
                    // "distinct_stock_categories".
                    rule.Id = rule.RuleType;
                }
                if (string.IsNullOrWhiteSpace(rule.RuleType))
                {
                    rule.RuleType = "distinct_stock_categories";
                }
                // Bonuses and the cap are clamped to 0–1000, so a negative bonus becomes 0.
                rule.BonusPerDistinctCategory = Math.Clamp(rule.BonusPerDistinctCategory, 0, 1000);
                rule.BonusPerDistinctItem = Math.Clamp(rule.BonusPerDistinctItem, 0, 1000);
                rule.MaxBonus = Math.Clamp(rule.MaxBonus, 0, 1000);
            }
        }
        ShelfTrafficRules = rulesById;
    }

    /// <summary>
    /// Fills each shelf's render layout: first the source dimensions, then, for layouts that use a
    /// position map, the rows parsed from that texture.
    /// </summary>
    private void PrepareShelfRenderLayouts(IEnumerable<ShelfDef> shelves)
    {
        foreach (ShelfDef shelf in shelves)
        {
            ShelfLayeredRenderLayout? layout = shelf.LayeredRender;
            // Shelves without LayeredRender are skipped entirely.
            if (layout == null)
            {
                continue;
            }

            // Dimensions are filled before the early exit below, so custom-canvas layouts and
            // layouts without a position map still get a source size.
            EnsureShelfSourceDimensions(layout);
            // Position-map parsing is skipped when no position texture is named, or when the
            // render mode is one of the custom canvas modes.
            if (string.IsNullOrWhiteSpace(layout.PositionTextureAsset) || UsesCustomPositionCanvas(layout.RenderMode))
            {
                continue;
            }

            try
            {
                Texture2D positionTexture = helper.ModContent.Load<Texture2D>(layout.PositionTextureAsset);
                // ShelfPositionMapParser builds the rows from the loaded texture and the layout.
                // The result replaces whatever Rows held before.
                layout.Rows = ShelfPositionMapParser.Parse(positionTexture, layout, monitor);
                monitor.Log($"COS shelf render layout detected: shelf={shelf.Id}, rows={layout.Rows.Length}, positionMap={layout.PositionTextureAsset}", LogLevel.Trace);
            }
            catch (Exception ex)
            {
                // On failure the error is logged and the shelf keeps its previous Rows. Other
                // shelves still get processed.
                monitor.Log($"Failed detecting COS shelf render layout for {shelf.Id} from {layout.PositionTextureAsset}: {ex}", LogLevel.Error);
            }
        }
    }

    /// <summary>
    /// Lists the render modes, compared without regard to case, whose layouts skip position-map
    /// parsing. Any other mode with a position texture is parsed.
    /// </summary>
    private static bool UsesCustomPositionCanvas(string renderMode)
    {
        return renderMode.Equals("MixedCanvasRows", StringComparison.OrdinalIgnoreCase)
               || renderMode.Equals("ChilledBucket", StringComparison.OrdinalIgnoreCase)
               || renderMode.Equals("SquareShelfRows", StringComparison.OrdinalIgnoreCase)
               || renderMode.Equals("LargeWallShelfRows", StringComparison.OrdinalIgnoreCase)
               || renderMode.Equals("WaterBarrelShelf", StringComparison.OrdinalIgnoreCase)
               || renderMode.Equals("MultiPurposeShelf", StringComparison.OrdinalIgnoreCase)
               || renderMode.Equals("ExhibitionShelf", StringComparison.OrdinalIgnoreCase)
               || renderMode.Equals("FlowerShelfSequence", StringComparison.OrdinalIgnoreCase)
               || renderMode.Equals("WineCabinetSequence", StringComparison.OrdinalIgnoreCase)
               || renderMode.Equals("AquariumShelfSequence", StringComparison.OrdinalIgnoreCase)
               || renderMode.Equals("LowVegetableShelfSequence", StringComparison.OrdinalIgnoreCase)
               || renderMode.Equals("MagicFlowerpotShelfSequence", StringComparison.OrdinalIgnoreCase)
               || renderMode.Equals("ClothingMannequinShelf", StringComparison.OrdinalIgnoreCase)
               || renderMode.Equals("WallShelfRows", StringComparison.OrdinalIgnoreCase)
               || renderMode.Equals("StarterCanvasRows", StringComparison.OrdinalIgnoreCase)
               || renderMode.Equals("WoodenShelfRows", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Fills SourceWidth and SourceHeight from a texture when either one is not positive.
    /// </summary>
    private void EnsureShelfSourceDimensions(ShelfLayeredRenderLayout layout)
    {
        // Both sizes must be positive to keep them. For example, width 32 with height 0 causes
        // both to be replaced by the texture size.
        if (layout.SourceWidth > 0 && layout.SourceHeight > 0)
        {
            return;
        }

        // The world texture is preferred and the position texture is the fallback. With neither,
        // the sizes stay as they were.
        string? sourceTextureAsset = !string.IsNullOrWhiteSpace(layout.WorldTextureAsset)
            ? layout.WorldTextureAsset
            : layout.PositionTextureAsset;
        if (string.IsNullOrWhiteSpace(sourceTextureAsset))
        {
            return;
        }

        // This load has no try block, so an exception from it leaves this method.
        Texture2D texture = helper.ModContent.Load<Texture2D>(sourceTextureAsset!);
        layout.SourceWidth = texture.Width;
        layout.SourceHeight = texture.Height;
    }

    /// <summary>
    /// Loads a JSON array of T and keys it by getId, ignoring case. Entries with a blank id are
    /// dropped. On any exception, including ToDictionary finding two ids that differ only in case,
    /// the whole file is logged as failed and an empty dictionary is returned.
    /// </summary>
    private IReadOnlyDictionary<string, T> LoadDictionary<T>(string path, Func<T, string> getId)
    {
        try
        {
            T[] entries = helper.ModContent.Load<T[]>(path);
            // Every entry in the file shares one ToDictionary call, so a single duplicate id
            // empties the entire set, not just that entry.
            return entries
                .Where(entry => !string.IsNullOrWhiteSpace(getId(entry)))
                .ToDictionary(getId, StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            monitor.Log($"Failed loading {path}: {ex}", LogLevel.Error);
            return new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Loads a JSON array of T as it stands. On any exception it logs the failure and returns an
    /// empty array.
    /// </summary>
    private IReadOnlyList<T> LoadArray<T>(string path)
    {
        try
        {
            return helper.ModContent.Load<T[]>(path);
        }
        catch (Exception ex)
        {
            monitor.Log($"Failed loading {path}: {ex}", LogLevel.Error);
            return Array.Empty<T>();
        }
    }

    /// <summary>
    /// Maps a temperature word to one of five canonical names: Ambient, Chilled, Warm, Cooked and
    /// Frozen.
    /// </summary>
    private static string NormalizeTemperature(string? value)
    {
        // Null, empty or whitespace input becomes "Ambient".
        if (string.IsNullOrWhiteSpace(value))
        {
            return "Ambient";
        }

        // The input is trimmed and lowercased before matching, so " COLD " becomes "Chilled". Any
        // value that matches none of the listed aliases falls back to "Ambient".
        return value.Trim().ToLowerInvariant() switch
        {
            "ambient" or "room" or "normal" or "常温" => "Ambient",
            "chilled" or "cold" or "冷藏" or "refrigerated" => "Chilled",
            "warm" or "heated" or "温热" => "Warm",
            "cooked" or "prepared" => "Cooked",
            "frozen" or "freezing" => "Frozen",
            _ => "Ambient"
        };
    }
}
