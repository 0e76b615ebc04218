/*
 * Creates the mod's services in one hub, starts them, and meters how many path builds run per
 * world tick. The constructor builds services in a fixed order, passes the hub itself to most of
 * them, and then cross-links a few through Attach calls. Bootstrap must be called afterward: it
 * publishes the hub through the static Active property, loads data and textures, registers debug
 * commands and applies Harmony patches. SharedSimulationBudget is shared by customer and employee
 * simulation. Each path build asks TryBeginPathBuild for permission and reports its time through
 * RecordPathBuildElapsed, and a one-tick reservation alternates the slot between the two domains
 * when both compete.
 */
using System.Runtime.CompilerServices;
using CommercializationOfStardewValley.UI;
using StardewModdingAPI;
using StardewValley;

namespace CommercializationOfStardewValley.Services;

public sealed class ServiceHub
{
    /// <summary>
    /// Order matters here. A property stays null until its own assignment runs, so a constructor
    /// handed this can see only the services created above it. Economy is built before Posters,
    /// Employees and Contributions, so those three are linked into it through Attach calls once
    /// they exist.
    /// </summary>
    public ServiceHub(IManifest manifest, IModHelper helper, IMonitor monitor, ModConfig config)
    {
        Manifest = manifest;
        Helper = helper;
        Config = config;
        // Services below that take a monitor receive this config-aware wrapper rather than the raw
        // SMAPI monitor.
        Monitor = new FilteredMonitor(monitor, config);
        WorldSimulationClock = new WorldSimulationClock();
        SimulationBudget = new SharedSimulationBudget();
        NetworkDiagnostics = new MultiplayerNetworkDiagnostics(Monitor);
        Data = new DataService(helper, Monitor);
        Save = new SaveDataService(helper, Data, Monitor);
        ProgressScopes = new ProgressScopeService(Save);
        MultiplayerFacts = new MultiplayerFactService(this);
        GameplayVariables = new GameplayVariableCatalog();
        Modifiers = new GameplayModifierPipeline();
        Ledger = new GameplayChangeLedger(Save, Monitor);
        Contributions = new ContributionLedgerService();
        Economy = new EconomyService(Save, ProgressScopes, Monitor);
        ShelfStockRenderer = new ShelfLayeredStockRenderer(this);
        Posters = new PosterService(this);
        Effects = new EffectService(this);
        PhotoSharing = new PhotoSharingService(this);
        Photos = new PhotoCaptureService(this);
        Megaphones = new MegaphoneService(this);
        KitchenFurniture = new KitchenFurnitureService(this);
        Economy.AttachPosterService(Posters);
        Store = new StoreService(this);
        Restaurant = new RestaurantService(this);
        GiftBoxes = new GiftBoxService(this);
        Promotions = new PromotionWindowService(this);
        CustomerMessages = new CustomerMessageQueueService(this);
        Reviews = new ReviewService(this);
        GameplayQuery = new GameplayQueryService(this);
        GameplayMutations = new GameplayMutationService(this);
        ShopSimulation = new ShopSimulationService(this);
        ShopProfiles = new ShopProfileService(this);
        Contracts = new ContractService(this);
        RuntimeRoutes = new RuntimeNpcRouteService(this);
        Performance = new RuntimePerformanceDiagnostics(this);
        CustomerPaths = new CustomerPathService(this);
        Checkout = new CheckoutService(this);
        Customers = new CustomerService(this);
        Takeout = new TakeoutService(this);
        TakeoutNavigation = new TakeoutNavigationService(this);
        Consistency = new GameplayConsistencyValidator(this);
        Purchases = new PurchaseTransactionService(this);
        Employees = new EmployeeService(this);
        SimulationStress = new SimulationStressTestService(this);
        CustomerIntents = new CustomerIntentService(this);
        ReceiptClaims = new ReceiptClaimService(this);
        Economy.AttachEmployeeService(Employees);
        Economy.AttachContributionLedger(Contributions);
        EmployeeDialogue = new EmployeeDialogueService(this);
        Gmcm = new GmcmIntegration(this);
        PlayerActionDebug = new PlayerActionDebugService(this);
        Debug = new DebugCommands(this);
    }

    public IManifest Manifest { get; }
    public IModHelper Helper { get; }
    public FilteredMonitor Monitor { get; }
    public ModConfig Config { get; }
    public WorldSimulationClock WorldSimulationClock { get; }
    public SharedSimulationBudget SimulationBudget { get; }
    public MultiplayerNetworkDiagnostics NetworkDiagnostics { get; }
    public DataService Data { get; }
    public SaveDataService Save { get; }
    public ProgressScopeService ProgressScopes { get; }
    public MultiplayerFactService MultiplayerFacts { get; }
    public GameplayVariableCatalog GameplayVariables { get; }
    public GameplayModifierPipeline Modifiers { get; }
    public GameplayChangeLedger Ledger { get; }
    public ContributionLedgerService Contributions { get; }
    public EconomyService Economy { get; }
    public ShelfLayeredStockRenderer ShelfStockRenderer { get; }
    public PosterService Posters { get; }
    public EffectService Effects { get; }
    public PhotoSharingService PhotoSharing { get; }
    public PhotoCaptureService Photos { get; }
    public MegaphoneService Megaphones { get; }
    public KitchenFurnitureService KitchenFurniture { get; }
    public StoreService Store { get; }
    public RestaurantService Restaurant { get; }
    public GiftBoxService GiftBoxes { get; }
    public PromotionWindowService Promotions { get; }
    public CustomerMessageQueueService CustomerMessages { get; }
    public ReviewService Reviews { get; }
    public GameplayQueryService GameplayQuery { get; }
    public GameplayMutationService GameplayMutations { get; }
    public ShopSimulationService ShopSimulation { get; }
    public ShopProfileService ShopProfiles { get; }
    public ContractService Contracts { get; }
    public RuntimeNpcRouteService RuntimeRoutes { get; }
    public RuntimePerformanceDiagnostics Performance { get; }
    public CustomerPathService CustomerPaths { get; }
    public CheckoutService Checkout { get; }
    public CustomerService Customers { get; }
    public TakeoutService Takeout { get; }
    public TakeoutNavigationService TakeoutNavigation { get; }
    public GameplayConsistencyValidator Consistency { get; }
    public PurchaseTransactionService Purchases { get; }
    public EmployeeService Employees { get; }
    public SimulationStressTestService SimulationStress { get; }
    public CustomerIntentService CustomerIntents { get; }
    public ReceiptClaimService ReceiptClaims { get; }
    public EmployeeDialogueService EmployeeDialogue { get; }
    public GmcmIntegration Gmcm { get; }
    public PlayerActionDebugService PlayerActionDebug { get; }
    public DebugCommands Debug { get; }
    /// <summary>
    /// Stays null until Bootstrap runs, and a later hub that bootstraps replaces it.
    /// </summary>
    public static ServiceHub? Active { get; private set; }
    /// <summary>
    /// Call once, after construction. Active is assigned first, so the hub is already published
    /// while data loading, texture loading, command registration and patching run. If the mod with
    /// the checked ID is not loaded, only a warning is logged and startup continues.
    /// </summary>
    public void Bootstrap()
    {
        Active = this;
        Data.Load();
        CustomerCheckoutHud.LoadTextures(this);
        Debug.Register();

        CosHarmonyPatches.Apply(this);

        if (!Helper.ModRegistry.IsLoaded("Pathoschild.ContentPatcher"))
        {
            Monitor.Log(I18n.Get("warning.missing_cp"), LogLevel.Warn);
        }
    }

}

/// <summary>
/// Per-tick view: the builds admitted and the time spent in the current tick, next to the fixed
/// limits they are checked against.
/// </summary>
public readonly record struct SharedSimulationBudgetSnapshot(
    int PathBuildCount,
    double PathBuildElapsedMilliseconds,
    int MaxPathBuilds,
    int BudgetMilliseconds);

/// <summary>
/// Lifetime counters since construction or the last Reset, split by domain, with elapsed time
/// already converted to milliseconds.
/// </summary>
public readonly record struct SharedSimulationBudgetTotals(
    long CustomerStarts,
    long EmployeeStarts,
    long CustomerDeferrals,
    long EmployeeDeferrals,
    double CustomerElapsedMilliseconds,
    double EmployeeElapsedMilliseconds);

/// <summary>
/// Lets customer and employee simulation together start at most MaxPathBuildsPerTick builds per
/// world tick, and refuses further builds once recorded build time reaches the millisecond budget.
/// Per-tick counters roll over lazily in EnsureTick whenever a call passes a tick different from
/// the stored one. Lifetime totals clear only in Reset.
/// </summary>
public sealed class SharedSimulationBudget
{
    private const int MaxPathBuildsPerTick = 1;
    private const int PathBuildBudgetMilliseconds = 4;
    /// <summary>
    /// Starts at -1 so that the first call with any other tick runs the rollover in EnsureTick.
    /// </summary>
    private int tick = -1;
    private int pathBuildCount;
    private int customerPathBuildCount;
    private int employeePathBuildCount;
    /// <summary>
    /// Holds raw Stopwatch timestamp ticks, not milliseconds; they are converted only when
    /// reported.
    /// </summary>
    private long pathBuildElapsedTicks;
    private long totalCustomerStartCount;
    private long totalEmployeeStartCount;
    private long totalCustomerDeferralCount;
    private long totalEmployeeDeferralCount;
    private long totalCustomerElapsedTicks;
    private long totalEmployeeElapsedTicks;
    /// <summary>
    /// reservedDomain is the domain owed the first slot of the current tick, and nextReservedDomain
    /// collects the claim for the following tick. reservedDomainAdmitted turns true once the
    /// reserved domain has built, which lifts the hold on the other domain.
    /// </summary>
    private SharedSimulationBudgetDomain? reservedDomain;
    private SharedSimulationBudgetDomain? nextReservedDomain;
    private bool reservedDomainAdmitted;

    /// <summary>
    /// Returns true and counts a start when the caller may build now; otherwise returns false and
    /// counts a deferral. Example with both domains asking every tick: on tick 10 Customer builds,
    /// and Employee is refused and becomes nextReservedDomain. On tick 11 Employee is reserved, so
    /// Customer asking first is refused and queued for tick 12, and then Employee is admitted. The
    /// domains thus take turns instead of the first asker winning every time.
    /// </summary>
    public bool TryBeginPathBuild(int worldTick, SharedSimulationBudgetDomain domain)
    {
        EnsureTick(worldTick);
        // The budget is counted in timestamp ticks. With a Stopwatch frequency of 10,000,000 it is
        // 10,000,000 * 4 / 1000 = 40,000. Math.Max keeps it at least 1 if the product rounds down
        // to 0.
        long budgetTicks = Math.Max(1L, System.Diagnostics.Stopwatch.Frequency * PathBuildBudgetMilliseconds / 1000L);
        // Refuses when the slot is already used or the time is already spent this tick. With a
        // limit of 1, the count check alone refuses every request after the first in a tick.
        if (pathBuildCount >= MaxPathBuildsPerTick || pathBuildElapsedTicks >= budgetTicks)
        {
            // The first refused domain wins the reservation for the next tick, unless it has
            // already built this tick, so a domain refused after it is not starved.
            if (nextReservedDomain is not { } pending
                || (pending == SharedSimulationBudgetDomain.Customer ? customerPathBuildCount : employeePathBuildCount) > 0)
            {
                nextReservedDomain = domain;
            }
            if (domain == SharedSimulationBudgetDomain.Customer)
            {
                totalCustomerDeferralCount++;
            }
            else
            {
                totalEmployeeDeferralCount++;
            }
            return false;
        }
        // Checked only while no build has started this tick, so the hold covers just the tick's
        // first admission and ends once the reserved domain is admitted.
        if (reservedDomain is { } reserved
            && !reservedDomainAdmitted
            && domain != reserved
            && pathBuildCount == 0)
        {
            // This first SMAPI update opportunity belongs to the other domain.
            nextReservedDomain ??= domain;
            if (domain == SharedSimulationBudgetDomain.Customer)
            {
                totalCustomerDeferralCount++;
            }
            else
            {
                totalEmployeeDeferralCount++;
            }
            return false;
        }
        pathBuildCount++;
        if (domain == SharedSimulationBudgetDomain.Employee)
        {
            employeePathBuildCount++;
            totalEmployeeStartCount++;
        }
        else
        {
            customerPathBuildCount++;
            totalCustomerStartCount++;
        }
        // Admitting the reserved domain lifts its hold for the rest of the tick. It also drops
        // that domain's own pending claim, so the domain does not keep the next tick too, while a
        // claim by the other domain stays.
        if (domain == reservedDomain)
        {
            reservedDomainAdmitted = true;
            if (nextReservedDomain == domain)
            {
                nextReservedDomain = null;
            }
        }
        return true;
    }

    /// <summary>
    /// Call after a build that TryBeginPathBuild admitted, passing the Stopwatch.GetTimestamp value
    /// taken before the build. The time feeds both the current tick's budget and the domain's
    /// lifetime total. If worldTick has moved on since the build began, EnsureTick rolls over first
    /// and the time is charged to the new tick.
    /// </summary>
    public void RecordPathBuildElapsed(
        int worldTick,
        SharedSimulationBudgetDomain domain,
        long startedTimestamp)
    {
        EnsureTick(worldTick);
        // Clamped at zero so that a startedTimestamp later than now cannot reduce the spent time.
        long elapsed = Math.Max(0L, System.Diagnostics.Stopwatch.GetTimestamp() - startedTimestamp);
        pathBuildElapsedTicks += elapsed;
        if (domain == SharedSimulationBudgetDomain.Customer)
        {
            totalCustomerElapsedTicks += elapsed;
        }
        else
        {
            totalEmployeeElapsedTicks += elapsed;
        }
    }

    public SharedSimulationBudgetTotals GetTotals()
    {
        // Converts timestamp ticks to milliseconds: 40,000 ticks at a frequency of 10,000,000
        // gives 40,000 * 1000 / 10,000,000 = 4 ms.
        return new SharedSimulationBudgetTotals(
            totalCustomerStartCount,
            totalEmployeeStartCount,
            totalCustomerDeferralCount,
            totalEmployeeDeferralCount,
            totalCustomerElapsedTicks * 1000d / System.Diagnostics.Stopwatch.Frequency,
            totalEmployeeElapsedTicks * 1000d / System.Diagnostics.Stopwatch.Frequency);
    }

    public SharedSimulationBudgetSnapshot GetSnapshot(int worldTick)
    {
        // This also rolls the tick over. A snapshot requested for a new tick therefore clears the
        // per-tick counters and advances the reservation, just as a build request would.
        EnsureTick(worldTick);
        double elapsedMilliseconds = pathBuildElapsedTicks * 1000d / System.Diagnostics.Stopwatch.Frequency;
        return new SharedSimulationBudgetSnapshot(
            pathBuildCount,
            elapsedMilliseconds,
            MaxPathBuildsPerTick,
            PathBuildBudgetMilliseconds);
    }

    /// <summary>
    /// Clears both the per-tick state and the lifetime totals, whereas EnsureTick clears only the
    /// per-tick state.
    /// </summary>
    public void Reset()
    {
        tick = -1;
        pathBuildCount = 0;
        customerPathBuildCount = 0;
        employeePathBuildCount = 0;
        pathBuildElapsedTicks = 0L;
        reservedDomain = null;
        nextReservedDomain = null;
        reservedDomainAdmitted = false;
        totalCustomerStartCount = 0L;
        totalEmployeeStartCount = 0L;
        totalCustomerDeferralCount = 0L;
        totalEmployeeDeferralCount = 0L;
        totalCustomerElapsedTicks = 0L;
        totalEmployeeElapsedTicks = 0L;
    }

    private void EnsureTick(int worldTick)
    {
        if (tick == worldTick)
        {
            return;
        }
        tick = worldTick;
        pathBuildCount = 0;
        customerPathBuildCount = 0;
        employeePathBuildCount = 0;
        pathBuildElapsedTicks = 0L;
        // The claim gathered during the previous tick becomes this tick's reservation and is then
        // consumed, so a reservation lasts one tick unless it is earned again.
        reservedDomain = nextReservedDomain;
        nextReservedDomain = null;
        reservedDomainAdmitted = false;
    }

}
