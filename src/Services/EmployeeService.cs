/*
 * Holds the tuning constants and per-employee bookkeeping for runtime employee NPCs, and handles
 * the player's direct interactions with them. Runtime employees are recognised by their name
 * prefix and mapped back to an EmployeeState. Talking to one first tries to take a held food item
 * as a makeup meal; otherwise it clears slacking and picks a dialogue key in a fixed priority
 * order. Holding a spatula opens a question whose fire answer schedules termination for the next
 * day. Gifts are forwarded to the employee's source NPC through RuntimeNpcGiftProxy, and
 * interactions that change employee state save the game straight away.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using CommercializationOfStardewValley.Models;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewModdingAPI;
using StardewValley;
using StardewValley.Characters;
using StardewValley.GameData.Locations;
using StardewValley.GameData.Objects;
using StardewValley.Menus;
using StardewValley.Network;
using Object = StardewValley.Object;

namespace CommercializationOfStardewValley.Services;

public sealed partial class EmployeeService
{
    /// <summary>
    /// Salary amounts in gold: a pay floor, the step pay moves by, and the bounds of the expected
    /// salary range (2000 to 3000).
    /// </summary>
    public const int MinimumEmployeeSalary = 1000;
    public const int EmployeeSalaryStep = 500;
    public const int MinimumExpectedEmployeeSalary = 2000;
    public const int MaximumExpectedEmployeeSalary = 3000;
    /// <summary>
    /// Area group ids are plain strings matched against area definitions, so a typo here silently
    /// matches nothing.
    /// </summary>
    public const string WarehouseAreaGroupId = "warehouse";
    public const string StaffFoodAreaGroupId = "staff_food";
    public const string StaffRestAreaGroupId = "staff_rest";
    /// <summary>
    /// Every runtime employee NPC name starts with this prefix; the check is case-insensitive, so
    /// "cos_emp_x" also counts as an employee.
    /// </summary>
    public const string RuntimePrefix = "COS_EMP_";
    private const string EmployeeHatAsset = "assets/effects/employee_hat.png";
    private const int SleepEmoteId = 24;
    private const int EmployeeHatFrameSize = 16;
    private const int EmployeeHatFrameCount = 3;
    private const double WelfareOneSalaryMultiplier = 2d;
    private const double WelfareTwoSalaryMultiplier = 4d;
    /// <summary>
    /// Route-step retry delays in ticks; a failing step waits at least 180 ticks and at most 900
    /// before it is tried again.
    /// </summary>
    private const int RouteStepFailureBaseRetryTicks = 180;
    private const int RouteStepFailureMaxRetryTicks = 900;
    /// <summary>
    /// Times use the game's HHMM clock: 1200 is noon, 1400 is 2 PM, 2200 is 10 PM; checks against
    /// them treat start as inclusive and end as exclusive.
    /// </summary>
    private const int LunchBreakStartTime = 1200;
    private const int LunchBreakEndTime = 1400;
    private const int ShiftEndTime = 2200;
    private const int ShiftEndRestTicks = 600;
    private const int EmployeeMealDwellTicks = 480;
    private const int IndoorBoundaryBufferTiles = 1;
    private const int CrowdedIndoorEmployeeThreshold = 4;
    private const int CrowdedIndoorAreaTiles = 180;
    /// <summary>
    /// Durations written as seconds times 60 are tick counts at the game's 60 updates per second,
    /// e.g. 12 * 60 = 720 ticks, or 12 seconds.
    /// </summary>
    private const int CrowdedIndoorAmbientDelayTicks = 12 * 60;
    private const int EmployeeUpdateSlowWarningMs = 50;
    private const int EmployeeServiceSlowWarningMs = 50;
    private const int EmployeeRouteDiagnosticSlowWarningMs = 25;
    private const int EmployeeLongOffscreenRouteNodeThreshold = 120;
    private const int EmployeeLongOffscreenRouteLogCooldownTicks = 15 * 60;
    private const int EmployeeOffscreenRouteTicksPerNode = 32;
    private const int EmployeeOffscreenRouteMinDurationTicks = 10 * 60;
    private const int EmployeeOffscreenRouteMaxDurationTicks = 120 * 60;
    private const int EmployeeRouteWorkMapEntryCooldownTicks = 45;
    /// <summary>
    /// Per-tick limits on route path building: at most 3 builds and about 4 ms of build time within
    /// one tick.
    /// </summary>
    private const int EmployeeRouteWorkMaxPathBuildsPerTick = 3;
    private const int EmployeeRouteWorkPathBuildBudgetMs = 4;
    private const int EmployeeCommutePrewarmRetryTicks = 15;
    private const int EmployeeCommutePrewarmFailureRetryTicks = 180;
    private const int EmployeeCommutePrewarmMaxAttempts = 3;
    private const int EmployeeRouteWorkRevealViewportMarginTiles = 8;
    private const int EmployeeVisibleRouteWindowNodeCount = 18;
    private const int EmployeeVisibleRouteRepairNodeRadius = 6;
    private const int EmployeeOutdoorRouteStallTicks = 480;
    private const int EmployeeDynamicRouteStallTicks = 720;
    private const int EmployeeRouteStallRetryTicks = 60;
    private const int EmployeeRoutineJitterTicks = 90;
    private const int CriticalScheduleTransitionWarningTicks = 180;
    private const int EmployeeRestockPlanCheckIntervalTicks = 300;
    private const int EmployeeRestockContinuationDelayTicks = 1;
    private const int RestockerDoorwayDispersalCandidatesPerTick = 8;
    private const int RestockerDoorwayDispersalRetryTicks = 30;
    private const int RestockerDoorwayDispersalExhaustedRetryTicks = 60;
    private const int EmployeeWanderRestMinTicks = 15 * 60;
    private const int EmployeeWanderRestMaxTicks = 30 * 60;
    private const int RuntimeEmployeeSyncIntervalTicks = 30;
    private const int EmployeeDialogueIntervalTicks = 15;
    private const int RandomWalkPathCandidateLimit = 4;
    private const int MealSeatStaticCandidateChecksPerTick = 8;
    private const int MealConcurrentAssignmentLimit = 4;

    /// <summary>
    /// Shared access to the other services (save, store, clock) that every handler here reads or
    /// writes.
    /// </summary>
    private readonly ServiceHub services;
    private readonly List<EmployeeState> employeeUpdateBuffer = new List<EmployeeState>();
    private readonly Stopwatch employeeServiceUpdateStopwatch = new Stopwatch();
    private readonly Stopwatch employeeUpdateStopwatch = new Stopwatch();
    /// <summary>
    /// All per-employee maps below use OrdinalIgnoreCase, so two ids that differ only in letter
    /// case share one entry.
    /// </summary>
    private readonly Dictionary<string, NPC> runtimeEmployees = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, HiddenNpcState> hiddenEmployeeSources = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Weak references let a cached source NPC be collected once the game drops it, so a lookup can
    /// come back empty and must be re-resolved.
    /// </summary>
    private readonly Dictionary<string, WeakReference<NPC>> sourceNpcCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> nextRouteLogTicks = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> nextRouteRetryTicks = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, EmployeeRouteStepState> routeStepCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> routeStepFailureRetryTicks = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> routeStepFailureCounts = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> routeStepCandidateFailureRetryTicks = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, EmployeeRouteStepState> activeEmployeeRouteSteps = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, PreparedEmployeeOutdoorRoute> preparedEmployeeOutdoorRoutes = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, EmployeeCommutePrewarmRequest> employeeCommutePrewarmQueue = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> readyEmployeeCommutePrewarms = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> employeeCommutePrewarmBypassRetryTicks = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, PreparedEmployeeDoorApproach> preparedEmployeeDoorApproaches = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, List<EmployeeCommuteTransition>> inboundEmployeeCommuteTransitions = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> employeeReturnCommuteTransitionIndices = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, EmployeeCommuteTransition> lastEmployeeCommuteTransitions = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Point> activeEmployeePathTargets = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> activeEmployeePathLocations = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> activeEmployeePathReasons = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> nextLongEmployeeOffscreenRouteLogTicks = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, IReadOnlyList<EmployeeRouteExitCandidate>> actionWarpRouteStepCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string[]> leisureAnimationKeyCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string[]> mealAnimationKeyCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> nextRestockDebugLogTicks = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> nextRestockPlanTicks = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> lastRestockPlanDiagnostics = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, RestockPlanProbeCursor> restockPlanProbeCursors = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, RestockerDoorwayDispersalCursor> restockerDoorwayDispersalCursors = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> lastCashierStationDiagnostics = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, EmployeeCriticalScheduleObservation> criticalScheduleObservations = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, EmployeeMealAssignment> mealAssignments = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, EmployeeMealRuntimeState> activeMealSessions = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, EmployeeMealAssignmentCursor> mealAssignmentCursors = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, EmployeeRestAssignment> restAreaAssignments = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> nextBreakActivityTicks = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> breakReturnHandledDays = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Point> stableIndoorWorkTiles = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, PreparedEmployeeRoute> preparedRandomWalkRoutes = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, EmployeeRouteStallState> employeeRouteStalls = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed weakly by texture, so cached hat head-row data goes away when its texture is collected
    /// instead of pinning it.
    /// </summary>
    private readonly ConditionalWeakTable<Texture2D, Dictionary<Rectangle, int>> employeeHatHeadRows = new();
    /// <summary>
    /// Each of the three hat frames starts with bottom row 15, the last pixel row of a 16-pixel
    /// frame.
    /// </summary>
    private readonly int[] employeeHatBottomRows = Enumerable.Repeat(15, EmployeeHatFrameCount).ToArray();
    /// <summary>
    /// Three 16x16 frames laid side by side in one row: frame 0 at x=0, frame 1 at x=16, frame 2 at
    /// x=32.
    /// </summary>
    private readonly Rectangle[] employeeHatSourceRects = Enumerable.Range(0, EmployeeHatFrameCount)
        .Select(frame => new Rectangle(frame * EmployeeHatFrameSize, 0, EmployeeHatFrameSize, EmployeeHatFrameSize))
        .ToArray();
    /// <summary>
    /// The hat texture is kept together with flags for whether its metrics are computed and whether
    /// loading failed.
    /// </summary>
    private Texture2D employeeHatTexture;
    private bool employeeHatMetricsReady;
    private bool employeeHatLoadFailed;
    private int nextStaffChatBubbleTick;
    /// <summary>
    /// Empty means no staff chat bubble has been shown yet.
    /// </summary>
    private string lastStaffChatSpeakerId = "";
    private readonly HashSet<string> mealAssignmentBatchKeys = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> mealAssignmentAttemptTicks = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Route-work bookkeeping for the current tick; -1 marks "not yet set", and the build counters
    /// pair with the per-tick limits above.
    /// </summary>
    private string employeeRouteWorkPlayerLocationName = "";
    private int employeeRouteWorkPlayerLocationEnteredTick = -1;
    private int employeeRouteWorkFrameTick = -1;
    private int employeeRouteWorkPathBuildsThisTick;
    private long employeeRouteWorkPathBuildElapsedStopwatchTicks;
    private bool lastEmployeeRoutePathBuildDeferred;
    private RuntimePathWork lastPreparedRandomWalkPathWork;
    /// <summary>
    /// -1 means the first sync or dialogue tick has not been scheduled yet.
    /// </summary>
    private int nextRuntimeEmployeeSyncTick = -1;
    private int nextEmployeeDialogueTick = -1;
    private readonly Random random = new();

    /// <summary>
    /// Debug stress sessions are capped at 64 spawned employees; the fields below track that
    /// session's ids, location and failure count.
    /// </summary>
    private const int MaximumDebugStressEmployees = 64;
    private bool debugStressEmployeeSessionActive;
    private readonly List<EmployeeState> debugStressEmployees = new();
    private readonly HashSet<string> debugStressEmployeeIds = new(StringComparer.OrdinalIgnoreCase);
    private string debugStressEmployeeLocationName = "";
    private int debugStressEmployeeRequestedCount;
    private int debugStressEmployeeRouteFailureCount;

    public EmployeeService(ServiceHub services)
    {
        this.services = services;
    }

    /// <summary>
    /// Decides by name prefix alone, without looking up any EmployeeState, so a prefixed NPC with
    /// no saved employee still returns true.
    /// </summary>
    public bool IsEmployeeRuntimeNpc(NPC npc)
    {
        return npc.Name.StartsWith(RuntimePrefix, StringComparison.OrdinalIgnoreCase);
    }

    public bool ShouldOwnPathWarp(NPC npc)
    {
        // Only a known employee in a protected outdoor route phase or an indoor phase counts; an
        // unknown NPC or any other phase returns false.
        var employee = FindEmployeeByRuntimeName(npc.Name);
        return employee is not null &&
               (IsProtectedEmployeeOutdoorRoutePhase(employee.Phase) || IsIndoorEmployeePhase(employee.Phase));
    }

    public bool IsStaffBreakActiveInLocation(string locationName)
    {
        // The break window is 1200 inclusive to 1400 exclusive, so at 1400 this already returns
        // false.
        if (Game1.timeOfDay < LunchBreakStartTime || Game1.timeOfDay >= LunchBreakEndTime)
        {
            return false;
        }

        var today = Game1.Date.TotalDays;
        // True when any active employee working in this location, compared case-insensitively, has
        // had its break handled today.
        return GetActiveEmployees().Any(employee =>
            employee.WorkLocationName.Equals(locationName, StringComparison.OrdinalIgnoreCase) &&
            employee.LastBreakHandledDay == today);
    }

    public bool TryHandleRuntimeEmployeeDialogue(NPC npc, Farmer who, GameLocation location)
    {
        // Non-employees return false before anything is halted or shown.
        var employee = FindEmployeeByRuntimeName(npc.Name);
        if (employee is null)
        {
            return false;
        }

        // Both sides are halted and the NPC faces the player before any dialogue opens.
        who.Halt();
        npc.Halt();
        npc.faceGeneralDirection(who.getStandingPosition());
        // A due makeup meal takes priority over normal dialogue, even when the player holds no
        // food, in which case the no-food text is shown.
        if (TryAcceptHeldStaffMeal(employee, who, out var mealMakeupTextKey))
        {
            Game1.DrawDialogue(new Dialogue(npc, null, I18n.Get(mealMakeupTextKey, new { name = employee.DisplayName, role = GetRoleName(employee.Role) })));
            services.Save.Save();
            return true;
        }

        // Talking to a slacker ends the slacking and sets the apology key, which
        // ResolveEmployeeDialogueKey returns first; the next idle is 2400 to 4199 ticks away,
        // since Random.Next excludes its upper bound.
        if (employee.IsSlacking)
        {
            employee.IsSlacking = false;
            employee.Phase = "idle";
            employee.StatusTextKey = "employee.dialogue.apology";
            employee.NextIdleTick = services.WorldSimulationClock.Tick + random.Next(2400, 4200);
        }

        var textKey = ResolveEmployeeDialogueKey(employee, npc);
        Game1.DrawDialogue(new Dialogue(npc, null, I18n.Get(textKey, new { name = employee.DisplayName, role = GetRoleName(employee.Role) })));
        // The game is saved after every conversation, including ones that changed nothing.
        services.Save.Save();
        return true;
    }

    public bool TryHandleSpatulaEmployeeInteraction(NPC npc, Farmer who, GameLocation location)
    {
        // Acts only with the world loaded and a spatula as the held item; otherwise false.
        if (!Context.IsWorldReady || !KitchenFurnitureService.IsSpatula(who.CurrentItem))
        {
            return false;
        }

        // Unlike dialogue, this also matches the source NPC or the player's pet, not just the
        // runtime NPC; employees who have quit are ignored.
        var employee = FindEmployeeForInteraction(npc);
        if (employee is null || employee.HasQuit)
        {
            return false;
        }

        who.Halt();
        npc.Halt();
        npc.faceGeneralDirection(who.getStandingPosition());
        var responses = new[]
        {
            new Response("fire", I18n.Get("employee.spatula.option.fire")),
            new Response("cook", I18n.Get("employee.spatula.option.cook"))
        };
        // The callback runs after the player picks an answer; only "fire" does anything, compared
        // case-insensitively.
        location.createQuestionDialogue(
            I18n.Get("employee.spatula.question", new { name = employee.DisplayName }),
            responses,
            (_, answer) =>
            {
                if (answer.Equals("fire", StringComparison.OrdinalIgnoreCase))
                {
                    ScheduleTermination(employee, npc);
                }
            },
            npc);
        return true;
    }

    private EmployeeState FindEmployeeForInteraction(NPC npc)
    {
        // Runtime NPCs are looked up by name; a pet is matched through the player's pet display
        // name, and any other NPC through a candidate id built from its name.
        if (IsEmployeeRuntimeNpc(npc))
        {
            return FindEmployeeByRuntimeName(npc.Name);
        }

        return npc is Pet
            ? FindEmployeeByCandidateId(GetPetCandidateId(Game1.player.getPetDisplayName()))
            : FindEmployeeByCandidateId(GetNpcCandidateId(npc.Name));
    }

    private void ScheduleTermination(EmployeeState employee, NPC npc)
    {
        // A non-negative TerminationEffectiveDay means a termination is already pending, so a
        // second firing only shows a notice and changes nothing.
        if (employee.TerminationEffectiveDay >= 0)
        {
            Game1.DrawDialogue(new Dialogue(npc, null, I18n.Get("employee.termination.already_pending", new { name = employee.DisplayName })));
            return;
        }

        // The firing takes effect the next day: on total day 100, the effective day becomes 101.
        employee.TerminationEffectiveDay = Game1.Date.TotalDays + 1;
        npc.doEmote(12);
        Game1.DrawDialogue(new Dialogue(npc, null, I18n.Get("employee.spatula.response.fired")));
        services.Save.Save();
    }

    public bool TryHandleRuntimeEmployeeGift(NPC runtimeNpc, Farmer who, GameLocation location)
    {
        var employee = FindEmployeeByRuntimeName(runtimeNpc.Name);
        // Only employees of Kind "Npc" have a source NPC to forward gifts to; other kinds return
        // false.
        if (employee is null || !employee.Kind.Equals("Npc", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var source = ResolveSourceNpc(employee);
        // Also false when the source NPC cannot be resolved, so the gift falls through to whatever
        // the caller does next.
        return source is not null &&
               RuntimeNpcGiftProxy.TryGiveActiveObject(source, runtimeNpc, who, location);
    }

    public bool TryReceiveRuntimeEmployeeGiftDirect(
        NPC runtimeNpc,
        Object gift,
        Farmer giver,
        bool updateGiftLimitInfo,
        float friendshipChangeMultiplier,
        bool showResponse)
    {
        var employee = FindEmployeeByRuntimeName(runtimeNpc.Name);
        if (employee is null || !employee.Kind.Equals("Npc", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var source = ResolveSourceNpc(employee);
        if (source is null)
        {
            return false;
        }

        // Every parameter is passed through unchanged; true means the gift was forwarded, not how
        // it was received.
        RuntimeNpcGiftProxy.ReceiveGift(source, runtimeNpc, gift, giver, updateGiftLimitInfo, friendshipChangeMultiplier, showResponse);
        return true;
    }

    /// <summary>
    /// Returns the first matching key in priority order: apology, missed lunch, missed dinner, low
    /// pay, going home, lunch break, store closed, waiting customer, then the status or a time
    /// greeting. At 1500 on a day when lunch was missed and not made up, missed_lunch wins even if
    /// the employee is also underpaid.
    /// </summary>
    private string ResolveEmployeeDialogueKey(EmployeeState employee, NPC npc)
    {
        var today = Game1.Date.TotalDays;

        if (employee.StatusTextKey.Equals("employee.dialogue.apology", StringComparison.OrdinalIgnoreCase))
        {
            return employee.StatusTextKey;
        }

        // A missed lunch is only mentioned from 1400 until 2200; from 2200 on, only a missed
        // dinner can be.
        if (employee.LastLunchMissedDay == today &&
            employee.LastLunchDay != today &&
            Game1.timeOfDay >= LunchBreakEndTime &&
            Game1.timeOfDay < ShiftEndTime)
        {
            return "employee.dialogue.missed_lunch";
        }

        if (employee.LastDinnerMissedDay == today &&
            employee.LastDinnerDay != today &&
            Game1.timeOfDay >= ShiftEndTime)
        {
            return "employee.dialogue.missed_dinner";
        }

        if (IsSeverelyUnderpaid(employee))
        {
            return "employee.dialogue.low_pay";
        }

        if (employee.Phase.Equals("returning_home", StringComparison.OrdinalIgnoreCase))
        {
            return "employee.dialogue.returning_home";
        }

        // Because this comes before the store-open check, any employee says break_resting from
        // 1200 to 1359, even when the store is closed.
        if (Game1.timeOfDay >= LunchBreakStartTime &&
            Game1.timeOfDay < LunchBreakEndTime)
        {
            return "employee.dialogue.break_resting";
        }

        if (!services.Store.IsStoreOpenInLocation(employee.WorkLocationName))
        {
            return "employee.dialogue.store_closed";
        }

        if (HasWaitingCheckout() && employee.Role.Equals("cashier", StringComparison.OrdinalIgnoreCase))
        {
            return "employee.dialogue.customer_waiting";
        }

        // These customer checks look at all mirror customers, not only those in the employee's
        // work location.
        if (services.Save.Current.MirrorCustomers.Any(customer => customer.Cart.Count > 0))
        {
            return "employee.dialogue.customer_has_goods";
        }

        if (services.Save.Current.MirrorCustomers.Count > 0)
        {
            return "employee.dialogue.customer_present";
        }

        if (!string.IsNullOrWhiteSpace(employee.CarryItemId) && employee.CarryCount > 0)
        {
            return "employee.dialogue.carrying_stock";
        }

        // Any status other than normal is spoken as-is; only the normal status falls through to a
        // time greeting.
        if (!employee.StatusTextKey.Equals("employee.dialogue.normal", StringComparison.OrdinalIgnoreCase))
        {
            return employee.StatusTextKey;
        }

        int time = Game1.timeOfDay;
        // Greeting by time: 1100 gives morning, 1500 gives noon, 1900 gives evening, and 2300
        // gives night.
        return time < LunchBreakStartTime ? "employee.dialogue.morning" :
            time < 1800 ? "employee.dialogue.noon" :
            time < ShiftEndTime ? "employee.dialogue.evening" :
            "employee.dialogue.night";
    }

    private bool TryAcceptHeldStaffMeal(EmployeeState employee, Farmer who, out string textKey)
    {
        textKey = "";
        var today = Game1.Date.TotalDays;
        // A makeup meal is due only after its meal window has closed, when the meal was marked
        // missed today and not yet eaten today.
        var lunchAvailable = Game1.timeOfDay >= LunchBreakEndTime &&
                             employee.LastLunchDay != today &&
                             employee.LastLunchMissedDay == today;
        var dinnerAvailable = Game1.timeOfDay >= ShiftEndTime &&
                              employee.LastDinnerDay != today &&
                              employee.LastDinnerMissedDay == today;
        if (!lunchAvailable && !dinnerAvailable)
        {
            return false;
        }

        // True is returned even without usable food, so the caller shows the no-food text rather
        // than normal dialogue.
        if (!TryConsumeFoodItem(who.CurrentItem))
        {
            textKey = "employee.dialogue.meal_makeup_no_food";
            return true;
        }

        // From 2200 both meals can be due at once; lunch is settled first, and dinner needs a
        // second makeup.
        if (lunchAvailable)
        {
            employee.LastLunchDay = today;
        }
        else
        {
            employee.LastDinnerDay = today;
        }

        textKey = "employee.dialogue.meal_makeup_done";
        return true;
    }

    private bool TryConsumeFoodItem(Item item)
    {
        // Rejects anything that is not an Object, has edibility -300 or lower (the game's value
        // for inedible items), or has an empty stack.
        if (item is not Object obj || obj.Edibility <= -300 || obj.Stack <= 0)
        {
            return false;
        }

        // One item is taken through the store service; if that empties the stack, the stack is
        // then removed from the player's inventory.
        services.Store.ConsumeFront(obj, 1);
        if (obj.Stack <= 0)
        {
            Game1.player.removeItemFromInventory(obj);
        }

        return true;
    }
}
