/*
 * Connects this mod to SMAPI. Entry reads and migrates the config, builds a ServiceHub, bootstraps
 * it, and subscribes handlers to game-loop, content, multiplayer, input, player, world and display
 * events. Each handler checks that services exists and usually checks Context.IsWorldReady or
 * IsMainPlayer, then forwards the work to ServiceHub members. The host runs the simulation, daily
 * lifecycle steps and persistence, while farmhands mostly reset, request data and draw. Saving
 * runs in two phases: Saving or SaveCreating stages hidden NPCs and prepares the vanilla save,
 * Saved or SaveCreated commits and restores them, and a flag lets the next host tick undo the
 * staging if the commit never cleared it. Button presses go through a priority chain in which the
 * first handler that consumes the button suppresses it and returns.
 */
#pragma warning disable CA2000
using System;
using System.Collections.Generic;
using System.Linq;
using CommercializationOfStardewValley.Services;
using CommercializationOfStardewValley.UI;
using StardewModdingAPI;
using StardewModdingAPI.Events;
using StardewValley;
using StardewValley.Menus;

namespace CommercializationOfStardewValley;

/// <summary>
/// The only state this class keeps itself is the config and the per-tick flags below; everything
/// else is passed on to ServiceHub members.
/// </summary>
public sealed class ModEntry : Mod
{
    /// <summary>
    /// A config whose ConfigVersion is lower than this has DebugMode and ShowDetailedLogs switched
    /// off and is written back with this version. For example, a file at version 1 comes back at
    /// version 2 with both flags false.
    /// </summary>
    private const int CurrentConfigVersion = 2;
    /// <summary>
    /// PlayerHasCameraItem compares inventory items against this unqualified id and against the
    /// qualified form below, ignoring case.
    /// </summary>
    private const string CameraItemId = "bratelio.COS.Camera";
    private const string CameraQualifiedItemId = "(O)bratelio.COS.Camera";

    /// <summary>
    /// Stays null until Entry builds it, so every handler checks it before use.
    /// </summary>
    private ServiceHub? services;
    /// <summary>
    /// Records the role at save load. OnReturnedToTitle uses it instead of the current context to
    /// decide whether host-only runtime customers and employees must be torn down.
    /// </summary>
    private bool loadedAsMainPlayer;
    private ModConfig config = new();
    /// <summary>
    /// Base name of the mod's internal "assets" asset. Any invalidated asset whose name starts with
    /// it counts as this mod's own content. While it is empty or whitespace, no asset matches this
    /// way.
    /// </summary>
    private string modAssetsPrefix = "";
    /// <summary>
    /// Holds the toolbar index captured when the shelf HUD consumes a wheel scroll. The next update
    /// tick writes it back, clamped to the inventory size, which undoes any toolbar change made by
    /// the same wheel movement. Then it is cleared.
    /// </summary>
    private int? restoreToolIndexAfterHudScroll;
    /// <summary>
    /// Set when cart recovery during save load returns false. The host then retries once on the
    /// next update tick and clears the flag.
    /// </summary>
    private bool retryPendingCartRecoveryOnNextTick;
    /// <summary>
    /// Set while hidden NPCs are staged for a vanilla save and cleared by CommitCosVanillaSave. If
    /// a host update tick still sees it set, that tick cancels the staging and restores the NPCs.
    /// </summary>
    private bool restoreHiddenNpcsOnNextTick;

    /// <summary>
    /// When any of these game data assets is invalidated, the customer/store data caches and the
    /// shelf stock renderer caches are cleared. "Data/Hats" is also checked as character data, so
    /// it clears employee hat caches too.
    /// </summary>
    private static readonly string[] StoreContentDataAssets = new[]
    {
        "Data/Objects",
        "Data/BigCraftables",
        "Data/Tools",
        "Data/Weapons",
        "Data/Hats",
        "Data/Boots",
        "Data/Shirts",
        "Data/Pants",
        "Data/Shops",
        "Data/Crops",
        "Data/AquariumFish",
        "Data/Fish",
        "Data/Mannequins"
    };
    /// <summary>
    /// Invalidating any of these forces route topology to be dropped for every location, not just
    /// for the locations whose map file changed.
    /// </summary>
    private static readonly string[] RouteContentDataAssets = new[]
    {
        "Data/Locations",
        "Data/AdditionalFarms",
        "Data/FarmTypes",
        "Data/Buildings"
    };

    /// <summary>
    /// The order matters: the config is migrated and normalized before ServiceHub receives it. Font
    /// scale and storage strength are pushed into static holders first so that code reading them
    /// during Bootstrap sees the final values.
    /// </summary>
    public override void Entry(IModHelper helper)
    {
        I18n.Init(helper.Translation);
        config = helper.ReadConfig<ModConfig>();
        // This migration only lowers two debug flags and stamps the version. It writes the file
        // back only when the version was behind, so configs that are already current are never
        // rewritten here.
        if (config.ConfigVersion < CurrentConfigVersion)
        {
            config.DebugMode = false;
            config.ShowDetailedLogs = false;
            config.ConfigVersion = CurrentConfigVersion;
            helper.WriteConfig(config);
        }
        // The normalized value is stored back into config before it is applied, so later readers
        // of config.FontSizePercent see the same value UiText uses. The file itself is not
        // rewritten.
        config.FontSizePercent = UiText.NormalizeFontSizePercent(config.FontSizePercent);
        UiText.SetFontScale(config.FontSizePercent);
        StorageBagStorageStrength.SetEffective(config.StorageAutoSortStrength);
        // Only the base name is kept, without locale, to match the locale-free names in
        // AssetsInvalidated.
        modAssetsPrefix = helper.ModContent.GetInternalAssetName("assets").BaseName;
        services = new ServiceHub(ModManifest, helper, Monitor, config);
        services.Bootstrap();
        // Whenever the save service asks to publish local progression, the multiplayer facts
        // service publishes it. This subscription lasts for the mod's lifetime and is never
        // removed.
        services.Save.LocalProgressionUpdateRequested += services.MultiplayerFacts.PublishLocalProgression;

        // All handlers are attached only after services exists. They still null-check it because
        // the field is nullable.
        helper.Events.GameLoop.GameLaunched += OnGameLaunched;
        helper.Events.GameLoop.SaveLoaded += OnSaveLoaded;
        helper.Events.GameLoop.ReturnedToTitle += OnReturnedToTitle;
        helper.Events.GameLoop.SaveCreating += OnSaveCreating;
        helper.Events.GameLoop.SaveCreated += OnSaveCreated;
        helper.Events.GameLoop.Saving += OnSaving;
        helper.Events.GameLoop.Saved += OnSaved;
        helper.Events.GameLoop.DayEnding += OnDayEnding;
        helper.Events.GameLoop.DayStarted += OnDayStarted;
        helper.Events.GameLoop.UpdateTicked += OnUpdateTicked;
        helper.Events.GameLoop.TimeChanged += OnTimeChanged;
        helper.Events.Content.AssetRequested += OnAssetRequested;
        helper.Events.Content.AssetsInvalidated += OnAssetsInvalidated;
        helper.Events.Content.LocaleChanged += OnLocaleChanged;
        helper.Events.Multiplayer.PeerConnected += OnPeerConnected;
        helper.Events.Multiplayer.PeerDisconnected += OnPeerDisconnected;
        helper.Events.Multiplayer.ModMessageReceived += OnModMessageReceived;
        helper.Events.Input.ButtonPressed += OnButtonPressed;
        helper.Events.Input.MouseWheelScrolled += OnMouseWheelScrolled;
        helper.Events.Player.InventoryChanged += OnInventoryChanged;
        helper.Events.Player.Warped += OnPlayerWarped;
        helper.Events.World.ObjectListChanged += OnObjectListChanged;
        helper.Events.World.FurnitureListChanged += OnFurnitureListChanged;
        helper.Events.World.TerrainFeatureListChanged += OnTerrainFeatureListChanged;
        helper.Events.World.LargeTerrainFeatureListChanged += OnLargeTerrainFeatureListChanged;
        helper.Events.World.BuildingListChanged += OnBuildingListChanged;
        helper.Events.Display.RenderedWorld += OnRenderedWorld;
        helper.Events.Display.RenderedHud += OnRenderedHud;
        helper.Events.Display.Rendered += OnRendered;
        helper.Events.Display.RenderedActiveMenu += OnRenderedActiveMenu;
        services.Monitor.Log(I18n.Get("log.started"), LogLevel.Info);
    }

    /// <summary>
    /// Only Data/Machines is edited, and the edit is delegated to the gift box service. Late
    /// priority makes it run after edits registered at default priority, so ApplyMachineData sees
    /// their machine entries. OnLocaleChanged invalidates this asset, which makes the edit run
    /// again.
    /// </summary>
    private void OnAssetRequested(object? sender, AssetRequestedEventArgs e)
    {
        if (services is null || !e.NameWithoutLocale.IsEquivalentTo("Data/Machines"))
            return;

        e.Edit(asset => services.GiftBoxes.ApplyMachineData(asset.AsDictionary<string, StardewValley.GameData.Machines.MachineData>().Data), AssetEditPriority.Late);
    }

    /// <summary>
    /// GameLaunched fires once, after every mod's Entry. That makes it the point where cross-mod
    /// integrations can be registered.
    /// </summary>
    private void OnGameLaunched(object? sender, GameLaunchedEventArgs e)
    {
        services?.Gmcm.Register();
        services?.GiftBoxes.RegisterLookupAnythingIntegration();
    }

    /// <summary>
    /// A change to objects in a location drops only that location's cached route topology, keyed by
    /// NameOrUniqueName. The store also sees exactly which objects were added and removed.
    /// </summary>
    private void OnObjectListChanged(object? sender, ObjectListChangedEventArgs e)
    {
        services?.RuntimeRoutes.InvalidateRouteTopology(e.Location.NameOrUniqueName);
        services?.Store.HandleSynchronizedObjectListChanged(e.Location, e.Added, e.Removed);
    }

    /// <summary>
    /// Furniture, terrain feature, large terrain feature and building changes below are handled the
    /// same way: only the changed location's route topology is dropped.
    /// </summary>
    private void OnFurnitureListChanged(object? sender, FurnitureListChangedEventArgs e)
    {
        services?.RuntimeRoutes.InvalidateRouteTopology(e.Location.NameOrUniqueName);
    }

    private void OnTerrainFeatureListChanged(object? sender, TerrainFeatureListChangedEventArgs e)
    {
        services?.RuntimeRoutes.InvalidateRouteTopology(e.Location.NameOrUniqueName);
    }

    private void OnLargeTerrainFeatureListChanged(object? sender, LargeTerrainFeatureListChangedEventArgs e)
    {
        services?.RuntimeRoutes.InvalidateRouteTopology(e.Location.NameOrUniqueName);
    }

    private void OnBuildingListChanged(object? sender, BuildingListChangedEventArgs e)
    {
        services?.RuntimeRoutes.InvalidateRouteTopology(e.Location.NameOrUniqueName);
    }

    /// <summary>
    /// The overlays and flags reset before the services check, so they clear even when services is
    /// missing. Both roles then reset runtime services and restart the simulation clock at the
    /// current tick. A farmhand resets save data instead of loading it and returns early. The host
    /// loads, migrates, validates and starts the day's runtime systems.
    /// </summary>
    private void OnSaveLoaded(object? sender, SaveLoadedEventArgs e)
    {
        StorageBagOverlay.Reset();
        TakeoutBagOverlay.Reset();
        retryPendingCartRecoveryOnNextTick = false;
        restoreHiddenNpcsOnNextTick = false;
        if (services is null)
            return;
        services.WorldSimulationClock.Reset(Game1.ticks);
        services.SimulationBudget.Reset();
        services.CustomerIntents.Reset();
        services.ReceiptClaims.Reset();
        services.NetworkDiagnostics.Reset();
        // The role is captured here because OnReturnedToTitle needs the role this session had, not
        // whatever the context reports at the title screen.
        loadedAsMainPlayer = Context.IsMainPlayer;
        services.Effects.ResetPerSaveState();
        services.CustomerMessages.Reset();
        services.Reviews.ResetRuntimeCaches();
        services.Takeout.ResetRuntime();
        services.TakeoutNavigation.ResetRuntime();
        services.GiftBoxes.ResetRuntime();
        services.Performance.Reset();
        // The return value is discarded here. On the host the same inventory check runs again
        // below, combined with the shelf check, and its result decides whether to save.
        _ = services.Store.EnsureAntiqueAgesForInventory(Game1.player);
        services.GiftBoxes.MigrateInventory(Game1.player);
        // Farmhands do not load the host's data. They clear local save state, ask for the
        // separate-wallet story offer and warm the interaction cache.
        if (!Context.IsMainPlayer)
        {
            services.Save.Reset();
            services.MultiplayerFacts.OnSaveLoaded();
            services.Store.RequestSeparateWalletStoryOffer();
            services.Store.StartInteractionCacheWarmup();
            return;
        }
        // Runtime customer and employee characters are cleared before Save.Load. The same cleanup
        // runs again after the migrations below.
        services.Customers.CleanupPersistedRuntimeCharacters();
        services.Employees.CleanupRuntimeEmployees();
        services.Save.Load();
        var legacyRefrigeratedCount = services.Store.MigrateLegacyRefrigeratedState();
        var createdStarterStoreBranch = services.Store.EnsureInitialStoreBranches();
        var permanentProfileChanged = services.ShopProfiles.RefreshPermanentProgressionUnlocks();
        // The non-short-circuit | makes both the inventory check and the shelf check run even when
        // the first returns true. With ||, shelves would go unmigrated whenever the inventory
        // needed a change.
        var migratedAntiqueFishAge = services.Store.EnsureAntiqueAgesForInventory(Game1.player)
            | services.Store.EnsureAntiqueAgesForShelves();
        // DiscoverShopInformationFromProfiles always runs. Only when it reports nothing new do the
        // earlier migration results decide whether to save. When it does report something, one
        // save covers both.
        if (services.ShopProfiles.DiscoverShopInformationFromProfiles())
            services.Save.Save(userInitiated: false);
        else if (migratedAntiqueFishAge || permanentProfileChanged || legacyRefrigeratedCount > 0)
            services.Save.Save(userInitiated: false);
        // The checks from here on each request a separate non-user save when they report a change,
        // so one load can request several saves.
        if (createdStarterStoreBranch)
            services.Save.Save(userInitiated: false);
        if (services.Store.EnsureLicenseGrantedValueTags())
            services.Save.Save(userInitiated: false);
        services.Store.MigrateLegacyContractBenefits();
        services.Customers.CleanupPersistedRuntimeCharacters();
        services.Employees.CleanupRuntimeEmployees();
        services.Store.EnsureFirstRunStarterKit();
        services.Store.TryStartBusinessIntroEvent();
        services.Store.RecalculateOpenState();
        services.ShopProfiles.ClearLegacyDemandRuntimeState();
        services.ShopSimulation.OnSaveLoaded();
        services.Promotions.OnSaveLoaded();
        // Repair-mode validation runs after the data is loaded, migrated and recalculated, so it
        // checks the final state rather than the raw loaded data.
        services.Consistency.Validate("save-loaded", repair: true);
        services.GiftBoxes.ReconcilePackagingStations();
        services.Employees.ResetRuntimeStateAfterLoad();
        services.Employees.ResumeDailyCommutesAfterLoad();
        services.Photos.OnSaveLoaded();
        services.PhotoSharing.OnSaveLoaded();
        services.Takeout.StartDay();
        services.MultiplayerFacts.OnSaveLoaded();
        // The flag is the inverse of the result: a failed recovery makes the host retry once on
        // the next update tick.
        retryPendingCartRecoveryOnNextTick = !services.Store.TryRecoverPendingCartInventory();
        if (Context.IsMainPlayer)
            services.Store.RepartitionAutomaticStorage(StorageBagStorageStrength.EffectiveValue);
        services.Store.StartInteractionCacheWarmup();
    }

    /// <summary>
    /// Saving and SaveCreating share one pipeline. The stress run stops for any player, but save
    /// preparation runs only on the host.
    /// </summary>
    private void OnSaving(object? sender, SavingEventArgs e)
    {
        services?.SimulationStress.Stop("saving");
        PrepareCosVanillaSave();
    }

    private void OnSaveCreating(object? sender, SaveCreatingEventArgs e)
    {
        services?.SimulationStress.Stop("saving");
        PrepareCosVanillaSave();
    }

    /// <summary>
    /// Prepares the vanilla save on the host. The restore flag is set before the hidden NPCs are
    /// staged, so if any later step throws, the next host update tick still cancels the staging and
    /// puts the NPCs back.
    /// </summary>
    private void PrepareCosVanillaSave()
    {
        if (!Context.IsMainPlayer || services is null)
            return;
        services.PlayerActionDebug.Stop();
        restoreHiddenNpcsOnNextTick = true;
        services.Customers.StageHiddenNpcsForVanillaSave();
        services.Customers.CleanupPersistedRuntimeCharacters();
        services.Employees.CleanupRuntimeEmployees();
        services.Consistency.Validate("before-saving", repair: true);
        // Shelf object snapshots are flushed before PrepareVanillaSave, so the prepared save
        // includes the latest shelf contents.
        services.Store.FlushShelfObjectSnapshots();
        services.Save.PrepareVanillaSave();
    }

    private void OnSaved(object? sender, SavedEventArgs e)
    {
        CommitCosVanillaSave();
    }

    private void OnSaveCreated(object? sender, SaveCreatedEventArgs e)
    {
        CommitCosVanillaSave();
    }

    /// <summary>
    /// The finally block restores hidden NPCs even if CommitVanillaSave throws. It also clears the
    /// flag so the per-tick fallback does not restore them a second time.
    /// </summary>
    private void CommitCosVanillaSave()
    {
        if (!Context.IsMainPlayer || services is null)
            return;
        try
        {
            services.Save.CommitVanillaSave();
        }
        finally
        {
            services.Customers.RestoreHiddenNpcsAfterVanillaSave();
            restoreHiddenNpcsOnNextTick = false;
        }
    }

    /// <summary>
    /// Host-only runtime customers and employees are torn down only when the save was loaded as
    /// host. Everything else is reset for both roles so nothing from one save carries into the
    /// next. The four fields are cleared last.
    /// </summary>
    private void OnReturnedToTitle(object? sender, ReturnedToTitleEventArgs e)
    {
        services?.PlayerActionDebug.Stop();
        services?.SimulationStress.Stop("returned-to-title");
        if (loadedAsMainPlayer)
        {
            services?.Customers.ResetCustomerSession();
            services?.Employees.CleanupRuntimeEmployees();
        }
        services?.EmployeeDialogue.Reset();
        services?.Employees.InvalidateHatContentCache();
        services?.Customers.InvalidateInvitationBubbleContentCache();
        services?.Photos.OnReturnedToTitle();
        services?.PhotoSharing.OnReturnedToTitle();
        services?.ShelfStockRenderer.ClearTextureCaches();
        services?.KitchenFurniture.InvalidateContentCaches();
        services?.Effects.ResetPerSaveState();
        services?.Promotions.OnReturnedToTitle();
        services?.CustomerMessages.Reset();
        services?.Reviews.ResetRuntimeCaches();
        services?.GiftBoxes.ResetRuntime();
        services?.Store.ResetPerSaveCaches();
        services?.RuntimeRoutes.InvalidateRouteTopology();
        services?.Performance.Reset();
        services?.SimulationBudget.Reset();
        services?.CustomerIntents.Reset();
        services?.ReceiptClaims.Reset();
        services?.NetworkDiagnostics.Reset();
        services?.WorldSimulationClock.Reset(Game1.ticks);
        CosHarmonyPatches.ResetStaticCaches();
        CustomerCheckoutHud.ResetRuntimeState();
        RestaurantOrderHud.ResetRuntimeState();
        HudStoreButton.Reset();
        StorageBagOverlay.Reset();
        TakeoutBagOverlay.Reset();
        services?.Takeout.ResetRuntime();
        services?.Save.Reset();
        services?.ShopSimulation.OnReturnedToTitle();
        services?.MultiplayerFacts.Reset();
        restoreToolIndexAfterHudScroll = null;
        retryPendingCartRecoveryOnNextTick = false;
        restoreHiddenNpcsOnNextTick = false;
        loadedAsMainPlayer = false;
    }

    /// <summary>
    /// Each invalidated name sets category flags. These are independent checks, not exclusive
    /// cases: one name can set several flags. Afterwards each cache group is cleared at most once,
    /// whatever the number of names. For example, "Data/Objects" alone clears the store, shelf
    /// renderer and poster caches. "Maps/Town" alone clears the store's map caches and the route
    /// topology of locations using that map.
    /// </summary>
    private void OnAssetsInvalidated(object? sender, AssetsInvalidatedEventArgs e)
    {
        if (services is null)
            return;

        var storeContentChanged = false;
        var customerContentChanged = false;
        var mapContentChanged = false;
        var overallRouteTopologyInvalidationRequired = false;
        var shelfStockContentChanged = false;
        var employeeHatContentChanged = false;
        var changedMapAssets = new List<StardewModdingAPI.IAssetName>();
        foreach (var assetName in e.NamesWithoutLocale)
        {
            // This ignores case and also requires a non-blank prefix, so assets are never treated
            // as the mod's own before Entry has set the prefix.
            var belongsToCos = !string.IsNullOrWhiteSpace(modAssetsPrefix)
                               && assetName.StartsWith(modAssetsPrefix, StringComparison.OrdinalIgnoreCase);
            var storeDataChanged = IsAnyAsset(assetName, StoreContentDataAssets);
            var characterAssetChanged = assetName.StartsWith("Characters", StringComparison.OrdinalIgnoreCase)
                                     || assetName.StartsWith("Portraits", StringComparison.OrdinalIgnoreCase)
                                     || assetName.IsEquivalentTo("Data/Characters")
                                     || assetName.IsEquivalentTo("Data/Hats");
            var tileSheetChanged = assetName.StartsWith("TileSheets", StringComparison.OrdinalIgnoreCase)
                                || assetName.StartsWith("LooseSprites", StringComparison.OrdinalIgnoreCase)
                                || assetName.IsEquivalentTo("Maps/springobjects");
            var modAssetChanged = assetName.StartsWith("Mods", StringComparison.OrdinalIgnoreCase);
            // The mod's own assets drive the broad storeContentChanged flag, while vanilla store
            // data drives customerContentChanged.
            storeContentChanged |= belongsToCos;
            customerContentChanged |= storeDataChanged;
            var mapChanged = assetName.StartsWith("Maps", StringComparison.OrdinalIgnoreCase);
            var routeDataChanged = IsAnyAsset(assetName, RouteContentDataAssets);
            mapContentChanged |= mapChanged || routeDataChanged;
            // Only route data forces a full topology invalidation. Changed map files are collected
            // so that only the locations using them are invalidated.
            overallRouteTopologyInvalidationRequired |= routeDataChanged;
            if (mapChanged)
                changedMapAssets.Add(assetName);
            employeeHatContentChanged |= characterAssetChanged;
            shelfStockContentChanged |= belongsToCos || storeDataChanged || characterAssetChanged || tileSheetChanged || modAssetChanged;
        }
        // The store's map-only caches are cleared only when neither store flag is set; otherwise
        // the broader store invalidation runs instead.
        if (customerContentChanged || storeContentChanged)
            services.Store.InvalidateContentCaches();
        else if (mapContentChanged)
            services.Store.InvalidateMapContentCaches();
        if (shelfStockContentChanged)
            services.ShelfStockRenderer.InvalidateContentCaches();
        if (storeContentChanged || customerContentChanged)
            services.Posters.InvalidateContentCaches();
        if (storeContentChanged || employeeHatContentChanged)
            services.Employees.InvalidateHatContentCache();
        if (storeContentChanged)
            services.Customers.InvalidateInvitationBubbleContentCache();
        if (storeContentChanged)
        {
            services.Photos.InvalidateContentCaches();
            services.KitchenFurniture.InvalidateContentCaches();
            CosHarmonyPatches.InvalidateContentCaches();
            CustomerCheckoutHud.InvalidateContentCaches();
            RestaurantOrderHud.InvalidateContentCaches();
            services.Restaurant.InvalidateContentCaches();
            HudStoreButton.InvalidateContentCaches();
            ShopTypeHud.InvalidateContentCaches();
            StorageBagOverlay.InvalidateContentCaches();
            TakeoutBagOverlay.InvalidateContentCaches();
            PurchaseAppShellMenu.ResetAssetWarmup();
            services.GiftBoxes.InvalidateContentCaches();
            services.Takeout.InvalidateContentCaches();
            // Route topology is left alone here because the map block below takes care of it when
            // a map actually changed.
            services.TakeoutNavigation.InvalidateContentCaches(invalidateRouteTopology: false);
        }
        if (mapContentChanged)
        {
            if (overallRouteTopologyInvalidationRequired)
                services.RuntimeRoutes.InvalidateRouteTopology();
            else
                InvalidateRouteTopologyForMapAssets(changedMapAssets);
            // Takeout navigation caches are rebuilt with topology in this block, after the route
            // service has already been invalidated.
            services.TakeoutNavigation.InvalidateContentCaches(invalidateRouteTopology: true);
        }
    }

    /// <summary>
    /// Invalidates route topology only for locations whose current map file is one of the changed
    /// map assets. If any changed map matches no location, every location's topology is invalidated
    /// instead. Example: "Maps/Town" matches the Town location, but a map used by no location stays
    /// in pendingAssets, so the whole topology is dropped.
    /// </summary>
    private void InvalidateRouteTopologyForMapAssets(IReadOnlyList<StardewModdingAPI.IAssetName> mapAssets)
    {
        if (services is null || mapAssets.Count == 0)
            return;
        // pendingAssets starts with every changed map. Each name is removed once some location is
        // found using it.
        var pendingAssets = mapAssets
            .Select(asset => asset.BaseName)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var affectedLocations = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Returning true keeps ForEachLocation going. The two true arguments include interior and
        // generated locations, so instanced maps are matched too.
        Utility.ForEachLocation(location =>
        {
            var mapPath = location.mapPath.Value ?? "";
            // A location without a map path cannot match any asset and is skipped.
            if (string.IsNullOrWhiteSpace(mapPath))
                return true;
            foreach (var asset in mapAssets)
            {
                if (!asset.IsEquivalentTo(mapPath))
                    continue;
                pendingAssets.Remove(asset.BaseName);
                affectedLocations.Add(location.NameOrUniqueName);
                // One match is enough to mark a location, so each location is recorded once even
                // if several changed assets are equivalent to its map.
                break;
            }
            return true;
        }, true, true);
        if (pendingAssets.Count > 0)
        {
            services.RuntimeRoutes.InvalidateRouteTopology();
            return;
        }
        foreach (var locationName in affectedLocations)
            services.RuntimeRoutes.InvalidateRouteTopology(locationName);
    }

    /// <summary>
    /// A locale change clears the caches that hold text or asset lookups. Data/Machines is
    /// invalidated so OnAssetRequested's edit runs again on the next load.
    /// </summary>
    private void OnLocaleChanged(object? sender, LocaleChangedEventArgs e)
    {
        if (services is null)
            return;
        services.Photos.InvalidateContentCaches();
        services.Takeout.InvalidateContentCaches();
        services.TakeoutNavigation.InvalidateContentCaches(invalidateRouteTopology: false);
        CustomerCheckoutHud.InvalidateContentCaches();
        RestaurantOrderHud.InvalidateContentCaches();
        services.Restaurant.InvalidateContentCaches();
        HudStoreButton.InvalidateContentCaches();
        ShopTypeHud.InvalidateContentCaches();
        StorageBagOverlay.InvalidateContentCaches();
        TakeoutBagOverlay.InvalidateContentCaches();
        PurchaseAppShellMenu.ResetAssetWarmup();
        services.GiftBoxes.InvalidateContentCaches();
        Helper.GameContent.InvalidateCache("Data/Machines");
    }

    /// <summary>
    /// Simple linear scan using IsEquivalentTo. An empty list returns false.
    /// </summary>
    private static bool IsAnyAsset(StardewModdingAPI.IAssetName name, IReadOnlyList<string> assetNames)
    {
        for (var i = 0; i < assetNames.Count; i++)
        {
            if (name.IsEquivalentTo(assetNames[i]))
                return true;
        }
        return false;
    }

    /// <summary>
    /// With separate wallets, the host makes sure a joining player has a starter store branch and
    /// saves if one was created. A peer that Game1.GetPlayer cannot resolve yet is skipped. The
    /// facts and photo sharing notifications then run on every instance that receives the event.
    /// </summary>
    private void OnPeerConnected(object? sender, PeerConnectedEventArgs e)
    {
        if (Context.IsMainPlayer && services is not null && services.ProgressScopes.UsesSeparateWallets)
        {
            var peer = Game1.GetPlayer(e.Peer.PlayerID);
            if (peer is not null && services.Store.EnsureSeparateWalletStarterBranch(peer))
                services.Save.Save(userInitiated: false);
        }
        services?.MultiplayerFacts.OnPeerConnected(e.Peer.PlayerID);
        services?.PhotoSharing.OnPeerConnected(e.Peer.PlayerID);
    }

    /// <summary>
    /// Only the host tracks sink owners and customer intents, so farmhands ignore disconnects.
    /// </summary>
    private void OnPeerDisconnected(object? sender, PeerDisconnectedEventArgs e)
    {
        if (!Context.IsMainPlayer || services is null)
            return;
        services.KitchenFurniture.ClearSinkOwnersForPlayer(e.Peer.PlayerID);
        services.CustomerIntents.OnPeerDisconnected(e.Peer.PlayerID);
    }

    /// <summary>
    /// Handlers are tried in order, and the first one that returns true claims the message. Photo
    /// sharing gets any message the first three did not claim.
    /// </summary>
    private void OnModMessageReceived(object? sender, ModMessageReceivedEventArgs e)
    {
        if (services is null)
            return;
        if (services.Customers.OnModMessageReceived(e))
            return;
        if (services.CustomerIntents.OnModMessageReceived(e))
            return;
        if (services.ReceiptClaims.OnModMessageReceived(e))
            return;
        services.PhotoSharing.OnModMessageReceived(e);
    }

    /// <summary>
    /// The host retries automatic storage repartition for any player's inventory change. Only the
    /// local player's newly added items get antique ages, and only the host then retries pending
    /// cart recovery.
    /// </summary>
    private void OnInventoryChanged(object? sender, InventoryChangedEventArgs e)
    {
        if (!Context.IsWorldReady || services is null)
            return;
        if (Context.IsMainPlayer)
            services.Store.RetryAutomaticStorageRepartition(e.Player, StorageBagStorageStrength.EffectiveValue);
        if (!e.IsLocalPlayer)
            return;
        foreach (var item in e.Added)
            services.Store.EnsureAntiqueAge(item);
        if (!Context.IsMainPlayer)
            return;
        services.Store.TryRecoverPendingCartInventory();
    }

    /// <summary>
    /// Only the local player's own warps matter. Farmhands just request the story offer when
    /// arriving on the farm. The host prepares visible employees and takeout for the new location,
    /// and a warp to the farm can start the business intro or poster tutorial event.
    /// </summary>
    private void OnPlayerWarped(object? sender, WarpedEventArgs e)
    {
        if (!Context.IsWorldReady || services is null || !e.IsLocalPlayer)
            return;
        services.PlayerActionDebug.Stop();

        if (!Context.IsMainPlayer)
        {
            if (e.NewLocation is Farm)
                services.Store.RequestSeparateWalletStoryOffer();
            return;
        }

        services.Employees.PrepareVisibleEmployeesForPlayerWarp(e.NewLocation);
        services.Takeout.OnPlayerWarped();

        if (e.NewLocation is Farm)
        {
            services.Store.TryStartBusinessIntroEvent();

            services.Store.TryStartPosterTutorialEvent();
        }
    }

    /// <summary>
    /// Texture caches are cleared for everyone at the start of each day. On the host, each
    /// RunDailyStep is guarded by the day it last completed in the lifecycle checkpoint. The calls
    /// without a guard run on every DayStarted. Wallet mode is reconciled first, so every later
    /// step sees the current wallet arrangement.
    /// </summary>
    private void OnDayStarted(object? sender, DayStartedEventArgs e)
    {
        if (services is null)
            return;
        services.ShelfStockRenderer.ClearTextureCaches();
        if (!Context.IsMainPlayer)
        {
            services.Store.RequestSeparateWalletStoryOffer();
            return;
        }

        services.Save.ReconcileWalletMode();
        // checkpoint is the live lifecycle object from Save.Current. The setter lambdas write
        // straight into it before RunDailyStep requests a save.
        var checkpoint = services.Save.Current.Lifecycle;
        RunDailyStep("economy-rollover", checkpoint.EconomyRolloverDay, day => checkpoint.EconomyRolloverDay = day,
            services.Economy.RollOverDay);
        RunDailyStep("employee-terminations", checkpoint.EmployeeTerminationDay,
            day => checkpoint.EmployeeTerminationDay = day, services.Employees.ApplyPendingTerminations);
        RunDailyStep("employee-payroll", checkpoint.EmployeePayrollDay, day => checkpoint.EmployeePayrollDay = day,
            services.Employees.ApplyDailyPayroll);
        RunDailyStep("pending-delivery-packages", checkpoint.PendingDeliveryPackagesDay,
            day => checkpoint.PendingDeliveryPackagesDay = day, services.Store.DeliverPendingDeliveryPackages);
        RunDailyStep("pending-orders", checkpoint.PendingOrdersDay, day => checkpoint.PendingOrdersDay = day,
            services.Store.DeliverPendingOrders);
        RunDailyStep("value-tag-counters", checkpoint.ValueTagCountersDay,
            day => checkpoint.ValueTagCountersDay = day, services.Store.ResetDailyValueTagCounters);
        services.Store.CleanupExpiredValueTagsForNewDay();
        services.Promotions.PrepareDay();

        services.Store.TryStartPosterTutorialEvent();

        services.ShopProfiles.RefreshDailyProfiles();
        services.Effects.ApplyDayStartedEffects();
        RunDailyStep("shelf-market-refresh", checkpoint.ShelfMarketRefreshDay,
            day => checkpoint.ShelfMarketRefreshDay = day, services.Store.RefreshAllShelfMarketPrices);
        RunDailyStep("customer-traffic", checkpoint.CustomerTrafficDay, day => checkpoint.CustomerTrafficDay = day,
            services.Customers.StartCustomerTrafficDay);
        RunDailyStep("employee-commutes", checkpoint.EmployeeCommutesDay, day => checkpoint.EmployeeCommutesDay = day,
            services.Employees.StartDailyCommutes);
        // Takeout is started on every DayStarted, and the interaction cache warmup is forced to
        // rebuild, unlike the unforced warmup at save load.
        services.Takeout.StartDay();
        services.Store.StartInteractionCacheWarmup(force: true);
    }

    /// <summary>
    /// The host stops debug and stress runs before repair validation, then closes the day's
    /// customer session, traffic and takeout, and records the weather for the day that is ending.
    /// </summary>
    private void OnDayEnding(object? sender, DayEndingEventArgs e)
    {
        if (!Context.IsMainPlayer || services is null)
            return;
        services.PlayerActionDebug.Stop();
        services.SimulationStress.Stop("day-ending");
        services.Consistency.Validate("day-ending", repair: true);
        services.Customers.ResetCustomerSession();
        services.Customers.FinishCustomerTrafficDay();
        services.Takeout.EndDay();
        services.Store.RememberEndingDayWeather();
    }

    /// <summary>
    /// Works as a priority chain: each branch that consumes the button suppresses it so the game
    /// does not act on it too, and then returns. Packaging, order HUD and bag handlers come first
    /// for every player. A farmhand then gets a limited set of world clicks and stops there unless
    /// progression is shared. The host continues through storage, camera, megaphone, shelf, poster
    /// and register actions. Activity tracking and the configured menu keys run only if nothing
    /// earlier consumed the button.
    /// </summary>
    private void OnButtonPressed(object? sender, ButtonPressedEventArgs e)
    {
        if (!Context.IsWorldReady || services is null)
            return;

        if (e.Button == SButton.Escape && Game1.activeClickableMenu is null && services.GiftBoxes.TryClosePackagingHud())
        {
            Helper.Input.Suppress(e.Button);
            return;
        }
        if (e.Button == SButton.MouseLeft && Game1.activeClickableMenu is null
            && services.GiftBoxes.TryHandlePackagingHudClick(new(
                (int)e.Cursor.ScreenPixels.X,
                (int)e.Cursor.ScreenPixels.Y)))
        {
            Helper.Input.Suppress(e.Button);
            return;
        }

        if (e.Button == SButton.MouseLeft && Game1.activeClickableMenu is null &&
            RestaurantOrderHud.TryHandleClick(services))
        {
            Helper.Input.Suppress(e.Button);
            return;
        }

        if (e.Button == SButton.MouseLeft && Game1.activeClickableMenu is null &&
            TakeoutOrderHud.TryHandleClick(services))
        {
            Helper.Input.Suppress(e.Button);
            return;
        }

        if ((e.Button == SButton.MouseLeft || e.Button == SButton.MouseRight) &&
            TakeoutBagOverlay.IsSupportedMenuOpen() && TakeoutBagOverlay.TryHandleClick(services, e.Button))
        {
            Helper.Input.Suppress(e.Button);
            return;
        }

        if (e.Button == SButton.MouseRight && Game1.activeClickableMenu is null && !IsPointerOverOnScreenMenu() &&
            services.Takeout.TryPlaceHeldBagAtTile(Game1.player, e.Cursor.GrabTile))
        {
            Helper.Input.Suppress(e.Button);
            return;
        }

        if (e.Button == SButton.MouseLeft &&
            Game1.activeClickableMenu is null &&
            !IsPointerOverOnScreenMenu() &&
            services.Takeout.TryUseHeldBagFront(Game1.player))
        {
            Helper.Input.Suppress(e.Button);
            return;
        }

        // F3 and F8 toggle their menus. When some other menu is open, neither branch applies and
        // the key falls through to the handlers below.
        if (e.Button is SButton.F3 or SButton.F8)
        {
            if ((e.Button == SButton.F3 && Game1.activeClickableMenu is ShopTypesMenu) ||
                (e.Button == SButton.F8 && Game1.activeClickableMenu is CustomerPoolMenu))
            {
                Game1.exitActiveMenu();
                Helper.Input.Suppress(e.Button);
                return;
            }

            if (Game1.activeClickableMenu is null)
            {
                Game1.activeClickableMenu = e.Button == SButton.F3
                    ? new ShopTypesMenu(services)
                    : new CustomerPoolMenu(services);
                Helper.Input.Suppress(e.Button);
                return;
            }
        }

        // Farmhands get the poster, checkout HUD and world HUD clicks here. Without shared
        // progression they return before reaching the host-side handlers.
        if (!Context.IsMainPlayer)
        {
            if (e.Button == SButton.MouseLeft || e.Button == SButton.MouseRight)
            {
                if (Game1.activeClickableMenu is null &&
                    services.Posters.TryInstallHeldPosterOnFacingRack(Game1.player))
                {
                    Helper.Input.Suppress(e.Button);
                    return;
                }
            }

            if (e.Button == SButton.MouseLeft &&
                Game1.activeClickableMenu is null &&
                services.Customers.TryHandleCheckoutHudClick())
            {
                Helper.Input.Suppress(e.Button);
                return;
            }

            if (e.Button == SButton.MouseLeft &&
                Game1.activeClickableMenu is null &&
                services.Store.TryHandleWorldHudClick())
            {
                Helper.Input.Suppress(e.Button);
                return;
            }

            if (!services.ProgressScopes.UsesSharedProgression)
                return;
        }

        if (e.Button == SButton.Escape && StorageBagOverlay.TryCancelPendingSelection())
        {
            Helper.Input.Suppress(e.Button);
            return;
        }

        if ((e.Button == SButton.MouseLeft || e.Button == SButton.MouseRight) &&
            StorageBagOverlay.IsSupportedMenuOpen() && StorageBagOverlay.TryHandleClick(services, e.Button))
        {
            Helper.Input.Suppress(e.Button);
            return;
        }

        // A camera key bound to a mouse button is ignored here. The key closes the camera menu if
        // it is open, opens it only when no menu is open, and is suppressed in every case.
        if (e.Button == config.OpenCameraButton &&
            e.Button is not (SButton.MouseLeft or SButton.MouseRight))
        {
            if (Game1.activeClickableMenu is CameraCaptureMenu)
            {
                Game1.exitActiveMenu();
            }
            else if (Game1.activeClickableMenu is null)
            {
                OpenCameraMenuFromInventory();
            }
            Helper.Input.Suppress(e.Button);
            return;
        }

        if (e.Button is SButton.MouseLeft or SButton.MouseRight &&
            Game1.activeClickableMenu is null &&
            services.Megaphones.TryHandleButton(e.Button, Game1.player))
        {
            Helper.Input.Suppress(e.Button);
            return;
        }

        if (e.Button == SButton.Escape &&
            Game1.activeClickableMenu is null &&
            services.Store.TryCloseShelfHud())
        {
            Helper.Input.Suppress(e.Button);
            return;
        }

        if (e.Button == SButton.MouseLeft &&
            config.ShowHudOpenButton &&
            Game1.activeClickableMenu is null &&
            HudStoreButton.ContainsMouse(services))
        {
            // Toggling the store open state from the HUD button immediately requests a non-user
            // save.
            services.Store.ToggleOpenForCurrentLocation();
            services.Save.Save(userInitiated: false);
            Helper.Input.Suppress(e.Button);
            return;
        }

        if (e.Button is SButton.MouseLeft or SButton.MouseRight &&
            Game1.activeClickableMenu is null &&
            services.Posters.TryInstallHeldPosterOnFacingRack(Game1.player))
        {
            Helper.Input.Suppress(e.Button);
            return;
        }

        if (e.Button == SButton.MouseLeft &&
            Game1.activeClickableMenu is null &&
            services.Customers.TryHandleCheckoutHudClick())
        {
            Helper.Input.Suppress(e.Button);
            return;
        }

        if (e.Button == SButton.MouseLeft &&
            Game1.activeClickableMenu is null &&
            services.Store.TryHandleWorldHudClick())
        {
            Helper.Input.Suppress(e.Button);
            return;
        }

        if (e.Button == SButton.MouseRight &&
            Game1.activeClickableMenu is null &&
            services.Store.TryRotateHeldRegister(Game1.player))
        {
            Helper.Input.Suppress(e.Button);
            return;
        }

        if (e.Button == SButton.MouseRight &&
            Game1.activeClickableMenu is null &&
            services.Posters.TryOpenHeldPosterDetail(Game1.player))
        {
            Helper.Input.Suppress(e.Button);
            return;
        }

        if (e.Button == SButton.MouseRight &&
            Game1.activeClickableMenu is null &&
            services.Store.TryOpenCommonPosterPack(Game1.player))
        {
            Helper.Input.Suppress(e.Button);
            return;
        }

        if (e.Button == SButton.MouseRight &&
            Game1.activeClickableMenu is null &&
            services.Store.TryOpenMarketingCoursePack(Game1.player))
        {
            Helper.Input.Suppress(e.Button);
            return;
        }

        // Tracking is reached only by buttons that no handler above consumed.
        services.Photos.TrackPlayerAction(e.Button);
        services.Takeout.TrackPlayerActivity(e.Button);

        // The configured terminal key assigns the terminal menu even while another menu is active.
        // It marks the terminal as received and does not suppress the key.
        if (e.Button == config.OpenTerminalButton)
        {
            services.Store.MarkTerminalReceived();
            Game1.activeClickableMenu = new ManagementTerminalDesktopMenu(services);
        }
        else if (e.Button == SButton.F2 &&
                 Game1.activeClickableMenu is null &&
                 Game1.currentLocation is { IsOutdoors: false })
        {
            Game1.activeClickableMenu = new StoreAreaEditorMenu(services);
            Helper.Input.Suppress(e.Button);
        }
        else if (e.Button == config.OpenCheckoutButton)
        {
            services.Customers.TryCompleteWaitingCheckoutAutomatically();
        }
    }

    /// <summary>
    /// Switching to UI mode makes the mouse coordinates use the same UI scale as onScreenMenus
    /// bounds. The finally block restores the previous mode even if a bounds check throws. When the
    /// HUD is not drawn, the result is always false.
    /// </summary>
    private static bool IsPointerOverOnScreenMenu()
    {
        Game1.PushUIMode();
        try
        {
            var mouseX = Game1.getMouseX();
            var mouseY = Game1.getMouseY();
            return Game1.onScreenMenus.Any(menu => Game1.IsHudDrawn && menu.isWithinBounds(mouseX, mouseY));
        }
        finally
        {
            Game1.PopUIMode();
        }
    }

    /// <summary>
    /// The storage bag overlay gets the wheel first, even while a menu is open. Otherwise the shelf
    /// HUD gets it only when no menu is open, and a consumed scroll records the tool index to
    /// restore on the next tick.
    /// </summary>
    private void OnMouseWheelScrolled(object? sender, MouseWheelScrolledEventArgs e)
    {
        if (!Context.IsWorldReady || services is null)
            return;

        if (StorageBagOverlay.IsSupportedMenuOpen() && StorageBagOverlay.TryHandleScroll(services, e.Delta))
            return;

        if (Game1.activeClickableMenu is not null)
            return;

        if (services.Store.TryScrollShelfHud(e.Delta))
        {
            restoreToolIndexAfterHudScroll = Game1.player?.CurrentToolIndex;
        }
    }

    /// <summary>
    /// On the host, every time change updates packaging stations and shelf prices. When the ten
    /// o'clock settlement runs, the open-store customer session is reset, a save is requested, and
    /// the customer tick for that time change is skipped.
    /// </summary>
    private void OnTimeChanged(object? sender, TimeChangedEventArgs e)
    {
        if (!Context.IsWorldReady || !Context.IsMainPlayer || services is null)
            return;

        services.GiftBoxes.UpdatePackagingStations(e.NewTime);
        services.Store.RefreshAllShelfMarketPrices();
        if (services.Economy.SettleAtTenIfNeeded(e.NewTime))
        {
            services.Customers.RestOpenStoreCustomerSession();
            services.Save.Save(userInitiated: false);
            return;
        }
        services.Customers.Tick(e.NewTime);
    }

    private void OnUpdateTicked(object? sender, UpdateTickedEventArgs e)
    {
        if (!Context.IsWorldReady || services is null)
            return;
        // Paused means the game clock is not running (menus, events, or multiplayer pauses). The
        // simulation clock gets 0 ms when currentGameTime is missing.
        var paused = !Game1.shouldTimePass();
        services.WorldSimulationClock.Update(paused, Game1.ticks, Game1.currentGameTime?.ElapsedGameTime.TotalMilliseconds ?? 0);
        services.Performance.BeginUpdateTick(paused);
        // try/finally makes every BeginUpdateTick get its matching EndUpdateTick, even if a
        // component throws.
        try
        {
            RunMeasuredUpdateTick();
        }
        finally
        {
            services.Performance.EndUpdateTick();
        }
    }

    /// <summary>
    /// Each timed section is wrapped in StartComponent and EndComponent with a label. Multiplayer
    /// sync, offers, warmups, overlays and local kitchen state run every tick. Cooking, takeout and
    /// customer simulation run only while the simulation clock is advancing, using elapsed time
    /// clamped to zero or more.
    /// </summary>
    private void RunMeasuredUpdateTick()
    {
        if (services is null)
            return;
        var startedAt = services.Performance.StartComponent();
        services.MultiplayerFacts.Update();
        services.CustomerIntents.Update();
        services.NetworkDiagnostics.Update(Game1.ticks);
        services.Performance.EndComponent("multiplayer", startedAt);
        services.Store.TryStartPendingStoryOffer();
        services.Store.UpdateInteractionCacheWarmup();
        PurchaseAppShellMenu.WarmNextAsset(services);
        StorageBagOverlay.UpdateMenuState();
        TakeoutBagOverlay.Update(services);
        services.KitchenFurniture.UpdateLocalPlayerState();
        if (services.WorldSimulationClock.IsAdvancing)
        {
            services.KitchenFurniture.UpdateCookingProgress(Math.Max(0, Game1.currentGameTime.ElapsedGameTime.TotalMilliseconds));
            TakeoutOrderHud.ProcessPendingCompletions(services);
            startedAt = services.Performance.StartComponent();
            services.Takeout.TickRealSeconds((float)Math.Max(0, Game1.currentGameTime.ElapsedGameTime.TotalSeconds));
            services.Performance.EndComponent("takeout", startedAt);
        }
        // The stored index is clamped to the last inventory slot. For example, a stored 11 with
        // MaxItems 12 stays 11, but with MaxItems 10 it becomes 9. It is applied once and then
        // cleared.
        if (restoreToolIndexAfterHudScroll.HasValue && Game1.player is not null)
        {
            Game1.player.CurrentToolIndex = Math.Clamp(
                restoreToolIndexAfterHudScroll.Value,
                0,
                Game1.player.MaxItems - 1);
            restoreToolIndexAfterHudScroll = null;
        }

        // Farmhands only update the visual copies of customers and checkout completions, and never
        // run the host steps below.
        if (!Context.IsMainPlayer)
        {
            if (services.WorldSimulationClock.IsAdvancing)
            {
                services.Customers.UpdateClientVisualCustomers();
                CustomerCheckoutHud.ProcessPendingCompletions(services);
            }
            return;
        }

        // This is the fallback for staged NPCs that CommitCosVanillaSave did not clear. It cancels
        // the vanilla save staging and restores the NPCs, then clears the flag so it runs only
        // once.
        if (restoreHiddenNpcsOnNextTick)
        {
            restoreHiddenNpcsOnNextTick = false;
            services.Save.CancelVanillaSaveStaging();
            services.Customers.RestoreHiddenNpcsAfterVanillaSave();
        }
        if (retryPendingCartRecoveryOnNextTick)
        {
            retryPendingCartRecoveryOnNextTick = false;
            services.Store.TryRecoverPendingCartInventory();
        }
        if (services.WorldSimulationClock.IsAdvancing)
        {
            startedAt = services.Performance.StartComponent();
            services.Employees.UpdateEmployees();
            services.Performance.EndComponent("employees", startedAt);
            startedAt = services.Performance.StartComponent();
            services.Customers.UpdateRuntimeCustomers();
            services.Performance.EndComponent("customers", startedAt);
            startedAt = services.Performance.StartComponent();
            services.Customers.TickRealSeconds((float)Math.Max(0, Game1.currentGameTime.ElapsedGameTime.TotalSeconds));
            services.Performance.EndComponent("customer-traffic", startedAt);
            services.SimulationStress.Update();
            startedAt = services.Performance.StartComponent();
            services.CustomerMessages.Update();
            services.Performance.EndComponent("messages", startedAt);
            CustomerCheckoutHud.ProcessPendingCompletions(services);
        }
        // Review previews, photo work and the scheduled save flush run even while the simulation
        // is paused. The scheduled save is flushed last, after all of this tick's updates.
        startedAt = services.Performance.StartComponent();
        services.Reviews.UpdatePreviewQueue();
        services.Performance.EndComponent("reviews", startedAt);
        startedAt = services.Performance.StartComponent();
        services.PhotoSharing.Update();
        services.Photos.ProcessBackgroundMatches();
        services.Performance.EndComponent("photos", startedAt);
        startedAt = services.Performance.StartComponent();
        services.Save.FlushScheduledSave();
        services.Performance.EndComponent("scheduled-save", startedAt);
    }

    /// <summary>
    /// Pending hover text is drawn last, so it appears above the HUD elements drawn before it.
    /// </summary>
    private void OnRenderedHud(object? sender, RenderedHudEventArgs e)
    {
        if (!Context.IsWorldReady || services is null)
            return;
        services.Store.DrawScreenHud(e.SpriteBatch);
        ShopTypeHud.Draw(e.SpriteBatch, services);
        if (config.ShowHudOpenButton)
            HudStoreButton.Draw(e.SpriteBatch, services);
        UiText.DrawPendingHover(e.SpriteBatch);
    }

    /// <summary>
    /// Rendered fires after the whole frame is drawn, so a pending photo capture completes against
    /// a finished frame.
    /// </summary>
    private void OnRendered(object? sender, RenderedEventArgs e)
    {
        if (!Context.IsWorldReady || services is null)
            return;
        services.Photos.TryCompletePendingCapture();
    }

    /// <summary>
    /// The overlays draw on top of the active menu, and hover text is drawn last so it stays on
    /// top.
    /// </summary>
    private void OnRenderedActiveMenu(object? sender, RenderedActiveMenuEventArgs e)
    {
        if (!Context.IsWorldReady || services is null)
            return;
        StorageBagOverlay.Draw(e.SpriteBatch, services);
        TakeoutBagOverlay.Draw(e.SpriteBatch, services);
        CosHarmonyPatches.DrawHudMessagesOverActiveCosMenu(e.SpriteBatch);
        UiText.DrawPendingHover(e.SpriteBatch);
    }

    private void OnRenderedWorld(object? sender, RenderedWorldEventArgs e)
    {
        if (!Context.IsWorldReady || services is null)
            return;
        services.Store.DrawWorldHud(e.SpriteBatch);
        services.GiftBoxes.DrawPackagingHud(e.SpriteBatch);
        services.Customers.DrawOrderBubbles(e.SpriteBatch);
        services.Megaphones.DrawPlayerBubble(e.SpriteBatch);
        services.Takeout.DrawDestinationMarker(e.SpriteBatch);
        services.TakeoutNavigation.Draw(e.SpriteBatch);
    }

    /// <summary>
    /// The step runs only when ShouldRunDailyStep allows it for the last recorded day and today's
    /// Game1.Date.TotalDays. The action runs first and today is recorded afterwards. If the action
    /// throws, the checkpoint keeps its old day and no save is requested, so the step stays
    /// eligible on the next DayStarted.
    /// </summary>
    private void RunDailyStep(string stepName, int lastProcessedDay, Action<int> markProcessed, Action action)
    {
        if (services is null)
            return;
        var today = Game1.Date.TotalDays;
        if (!PersistenceLifecycleAlgorithms.ShouldRunDailyStep(lastProcessedDay, today))
            return;
        action();
        markProcessed(today);
        services.Save.Save(userInitiated: false);
        services.Monitor.Log($"COS completed daily lifecycle step '{stepName}' for day {today}.", LogLevel.Trace);
    }

    /// <summary>
    /// Empty inventory slots are skipped. A match on either the unqualified or the qualified id is
    /// enough, ignoring case.
    /// </summary>
    private static bool PlayerHasCameraItem()
    {
        return Game1.player.Items.Any(item => item is not null &&
            (item.ItemId.Equals(CameraItemId, StringComparison.OrdinalIgnoreCase)
             || item.QualifiedItemId.Equals(CameraQualifiedItemId, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Without a camera item the player sees an error HUD message and no menu opens. The only
    /// caller invokes this when no menu is active.
    /// </summary>
    private void OpenCameraMenuFromInventory()
    {
        if (services is null)
            return;
        if (!PlayerHasCameraItem())
        {
            Game1.addHUDMessage(new HUDMessage(I18n.Get("camera.no_camera"), HUDMessage.error_type));
            return;
        }

        Game1.activeClickableMenu = new CameraCaptureMenu(services);
    }
}
