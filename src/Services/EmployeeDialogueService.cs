/*
 * Drives the speech bubbles of on-screen shop employees: per-employee lines (commute, role work,
 * idle chatter, player-directed chatter), two-person scripted conversations in an empty indoor
 * store, and greeter reactions to customer arrivals and purchases. Every line becomes a request in
 * one shared bubble queue. Tick first tries to dispatch from that queue, and only creates new
 * lines when nothing was dispatched and the global gap has passed. Customer events fill
 * per-employee pending lines, which TickIndividual drains ahead of anything else. All timing uses
 * ticks of the shared world simulation clock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommercializationOfStardewValley.Models;
using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewValley;

namespace CommercializationOfStardewValley.Services;

/// <summary>
/// 店员气泡对话。通勤、工作、玩家互动、单人待机与两人店员对话的文案都
/// 通过 <see cref="EmployeeManager.ShowDialogueBubble(NPC, EmployeeState, string, object?)"/> 挂到 NPC 头顶。
///
/// - 通勤中(前往商店 / 归家)的店员显示通勤文案。
/// - 店内有客户时显示各自岗位的工作文案。
/// - 空店时偶发待机闲话或与附近玩家搭话。
/// - 室内空店且有 2 人以上可见时, 挑两人进行脚本对话, 每行间隔约 3s, 结束后冷却约 20s。
/// - 客户进店或购买时, 只挑选一位导购或店长说欢迎或感谢的话。
///
/// 所有气泡经全局队列派发, 两条气泡之间至少间隔 <see cref="GlobalBubbleGapTicks"/>。
/// </summary>
public sealed class EmployeeDialogueService
{
    /// <summary>
    /// Pixel margin passed to Utility.isOnScreen, so employees slightly past the viewport edge
    /// still count as visible.
    /// </summary>
    private const int OnScreenMargin = 96;

    /// <summary>闲话冷却: 600 ticks ≈ 10s。</summary>
    private const int IdleBubbleCooldownTicks = 600;
    /// <summary>通勤与工作气泡的冷却: 420 ticks ≈ 7s。</summary>
    private const int WorkBubbleCooldownTicks = 420;
    /// <summary>玩家互动冷却: 480 ticks ≈ 8s。</summary>
    private const int PlayerInteractCooldownTicks = 480;
    private const int ConversationLineGapTicks = 180; // 3s
    private const int ConversationRestartCooldownTicks = 1200; // 20s
    /// <summary>
    /// On each eligible idle check an employee speaks with a 1 in 12 chance; on a miss it retries
    /// after half the idle cooldown, 600 / 2 = 300 ticks.
    /// </summary>
    private const int SoloInteractChance = 12;
    private const int GlobalBubbleGapTicks = 210; // 3.5s: 避免气泡同刻堆叠, 与多句对话冷却区分
    /// <summary>
    /// A queued request older than this when it is reached during dispatch is dropped.
    /// </summary>
    private const int GlobalBubbleMaxAgeTicks = 1200; // 20s
    /// <summary>
    /// When the queue is full, the oldest requests are discarded before a new one is enqueued.
    /// </summary>
    private const int GlobalBubbleQueueLimit = 8;
    /// <summary>
    /// Number of variants per text-key prefix; ShowIndexed picks a suffix from 0 to count-1, so a
    /// count of 6 yields keys ending .0 to .5.
    /// </summary>
    private const int CommuteToWorkCount = 6;
    private const int CommuteHomeCount = 6;
    private const int StandbyCount = 8;
    private const int PlayerInteractCount = 8;
    private const int CustomerWelcomeCount = 5;
    private const int CustomerPurchaseCount = 6;

    private readonly ServiceHub _services;
    /// <summary>
    /// Cooldown and pending lines per employee, keyed case-insensitively to match the ID
    /// comparisons elsewhere; GetState creates entries lazily and only Reset removes them.
    /// </summary>
    private readonly Dictionary<string, EmployeeDialogueState> _states = new(StringComparer.OrdinalIgnoreCase);
    private readonly Queue<EmployeeBubbleRequest> _bubbleQueue = new();
    private readonly Random _random = new();

    /// <summary>
    /// The running conversation, or null. The next field is the earliest tick a new one may be
    /// built, and _nextGlobalBubbleTick gates both dispatch and new line generation.
    /// </summary>
    private StaffConversationState? _conversation;
    private int _nextConversationTick;
    private int _nextGlobalBubbleTick;

    public EmployeeDialogueService(ServiceHub services)
    {
        _services = services;
    }

    public void Reset()
    {
        _states.Clear();
        _bubbleQueue.Clear();
        _conversation = null;
        _nextConversationTick = 0;
        _nextGlobalBubbleTick = 0;
    }

    public void Tick()
    {
        // Returning here leaves all state untouched, so cooldowns and queued requests simply wait
        // for the next eligible tick.
        if (!Context.IsWorldReady || Game1.activeClickableMenu is not null || Game1.dialogueUp)
        {
            return;
        }

        var active = _services.Employees.GetActiveEmployeesWithRuntime();
        if (active.Count == 0)
        {
            // Only the queue and the running conversation are discarded; per-employee state and
            // the conversation cooldown survive.
            _bubbleQueue.Clear();
            _conversation = null;
            return;
        }

        // Only staff in the player's current location and on screen may speak or receive a
        // dispatched bubble.
        var visible = active
            .Where(static entry => ReferenceEquals(entry.Npc.currentLocation, Game1.currentLocation)
                                   && Utility.isOnScreen(entry.Npc.Position, OnScreenMargin))
            .ToList();

        // The queue is kept; its requests wait until their employee is visible or they age out.
        if (visible.Count == 0)
        {
            return;
        }

        // 先派发队列中的气泡
        if (TryDispatchQueuedBubble(visible))
        {
            // A dispatch consumes the tick, so no new line is generated on the same tick.
            return;
        }
        // Generation also waits for the global gap, so new lines are only created once the last
        // dispatch's gap has elapsed.
        if (_services.WorldSimulationClock.Tick < _nextGlobalBubbleTick)
        {
            return;
        }

        var storeLocationName = Game1.currentLocation?.NameOrUniqueName ?? "";
        bool indoors = Game1.currentLocation?.IsOutdoors == false;
        // Outdoors the count is forced to 0, so outdoor staff never use work lines; conversations
        // also require being indoors.
        int customerCount = indoors ? _services.Customers.CountCustomersInStore(storeLocationName) : 0;

        bool startConversation = indoors
            && customerCount == 0
            && visible.Count >= 2;

        // While conversation conditions hold, TickIndividual is not called, so pending reaction
        // lines and commute lines wait.
        if (startConversation)
        {
            TickConversation(visible);
            return;
        }

        // Employees are visited in list order, and the loop stops at the first one that enqueued a
        // request this tick, so it adds at most one request per tick.
        foreach (var (employee, npc) in visible)
        {
            TickIndividual(employee, npc, customerCount, indoors);

            int nowTick = _services.WorldSimulationClock.Tick;
            if (_bubbleQueue.Any(request => request.EmployeeId.Equals(employee.Id, StringComparison.OrdinalIgnoreCase)
                                            && request.EnqueuedTick == nowTick))
            {
                return;
            }
}
    }

    private void TickIndividual(EmployeeState employee, NPC npc, int customersInStore, bool indoors)
        {
        var state = GetState(employee.Id);

        // Pending reaction lines outrank commute, work and idle lines; one is released per
        // eligible tick, spaced by the work cooldown.
        if (state.PendingLines.Count > 0)
        {
            if (_services.WorldSimulationClock.Tick < state.NextBubbleTick)
            {
                return;
            }

            var key = state.PendingLines.Dequeue();
            QueueBubble(npc, employee, key);
            state.NextBubbleTick = _services.WorldSimulationClock.Tick + WorkBubbleCooldownTicks;
            return;
}

        if (_services.WorldSimulationClock.Tick < state.NextBubbleTick)
        {
            return;
        }

        // Phase strings are compared exactly and case-sensitively.
        bool walkingToStore = employee.Phase is "walking_work"
            or "walking_store_door" or "commenting";
        if (walkingToStore)
        {
            ShowIndexed(npc, employee, "employee.commute.to_work", CommuteToWorkCount);
            state.NextBubbleTick = _services.WorldSimulationClock.Tick + WorkBubbleCooldownTicks;
            return;
        }

        if (employee.Phase == "returning_home")
        {
            ShowIndexed(npc, employee, "employee.commute.home", CommuteHomeCount);
            state.NextBubbleTick = _services.WorldSimulationClock.Tick + WorkBubbleCooldownTicks;
            return;
        }

        if (customersInStore > 0)
        {
            ShowRoleWorkLine(npc, employee);
            state.NextBubbleTick = _services.WorldSimulationClock.Tick + WorkBubbleCooldownTicks;
            return;
        }

        // 空店: 偶发闲话或与附近玩家搭话, 其他时间静默
        if (_random.Next(SoloInteractChance) != 0)
        {
            state.NextBubbleTick = _services.WorldSimulationClock.Tick + (IdleBubbleCooldownTicks / 2);
            return;
        }

        bool nearPlayer = Utility.withinRadiusOfPlayer((int)npc.Position.X, (int)npc.Position.Y, 6, Game1.player);
        if (nearPlayer)
        {
            ShowIndexed(npc, employee, "employee.interact.player", PlayerInteractCount);
}
        else
        {
            ShowIndexed(npc, employee, "employee.standby", StandbyCount);
        }
        // After an idle or player line, the full 600-tick idle cooldown applies.
        state.NextBubbleTick = _services.WorldSimulationClock.Tick + IdleBubbleCooldownTicks;
    }

    /// <summary>
    /// Emits at most one line per call, spaced by ConversationLineGapTicks, then clears the
    /// conversation and sets the restart cooldown. For a 2-line script built at tick T, lines go
    /// out no earlier than T+180 and T+360, the conversation ends at T+540, and the next one can
    /// start at T+1740, later if the global gap delays calls.
    /// </summary>
    private void TickConversation(List<(EmployeeState Employee, NPC Npc)> visible)
    {
        // Start or continue the currently running conversation.
        if (_conversation is null)
        {
            if (_services.WorldSimulationClock.Tick < _nextConversationTick)
            {
                return;
            }

            _conversation = BuildConversation(visible);
            if (_conversation is null)
            {
                _nextConversationTick = _services.WorldSimulationClock.Tick + ConversationRestartCooldownTicks;
                return;
            }
        }

        var currentConversation = _conversation;
        if (_services.WorldSimulationClock.Tick < currentConversation.NextLineTick)
        {
            return;
        }

        if (currentConversation.CurrentLineIndex >= currentConversation.Lines.Count)
        {
            _conversation = null;
            _nextConversationTick = _services.WorldSimulationClock.Tick + ConversationRestartCooldownTicks;
            return;
        }

        var line = currentConversation.Lines[currentConversation.CurrentLineIndex];
        // The speaker is looked up among the currently visible staff; if it is absent, its line is
        // skipped but the index still advances, so timing is kept.
        var pair = visible.FirstOrDefault(entry => entry.Employee.Id.Equals(line.EmployeeId, StringComparison.OrdinalIgnoreCase));
        if (pair.Npc is not null)
        {
            QueueBubble(pair.Npc, pair.Employee, line.TextKey);
        }

        currentConversation.CurrentLineIndex++;
        currentConversation.NextLineTick = _services.WorldSimulationClock.Tick + ConversationLineGapTicks;
    }

    /// <summary>
    /// The two participants are the lowest RoleOrder values, and OrderBy is stable, so ties keep
    /// the visible order. Speakers alternate by i % 2, starting with the higher-ranked one. For
    /// example, a manager and a guide on script 23, which has 4 lines, get keys
    /// employee.conversation.23.0 to .3, spoken manager, guide, manager, guide.
    /// </summary>
    private StaffConversationState? BuildConversation(List<(EmployeeState Employee, NPC Npc)> visible)
    {
        // Pick the two visible staff members with the highest-ranked roles.
        var participants = visible
            .OrderBy(static entry => RoleOrder(entry.Employee.Role))
            .Take(2)
            .ToList();

        if (participants.Count < 2)
        {
            return null;
        }

        int scriptId = _random.Next(ConversationScriptLineCounts.Length);
        int lineCount = ConversationScriptLineCounts[scriptId];
        var lines = new List<ConversationLine>();
        for (var i = 0; i < lineCount; i++)
        {
            var participant = participants[i % participants.Count];
            string key = $"employee.conversation.{scriptId}.{i}";
            lines.Add(new ConversationLine(participant.Employee.Id, key));
        }

        return new StaffConversationState
        {
            Lines = lines,
            CurrentLineIndex = 0,
            NextLineTick = _services.WorldSimulationClock.Tick + ConversationLineGapTicks
        };
    }

    private void ShowRoleWorkLine(NPC npc, EmployeeState employee)
    {
        // Any unlisted role falls back to the restocker lines.
        string roleKey = employee.Role switch
        {
            "manager" => "manager",
            "cashier" => "cashier",
            "restocker" => "restocker",
            "guide" => "guide",
            "pet_manager" => "pet_manager",
            _ => "restocker"
        };

        ShowIndexed(npc, employee, $"employee.work.{roleKey}", WorkLineCount(employee.Role));
}

    /// <summary>
    /// Returns 5 for every role.
    /// </summary>
    private static int WorkLineCount(string role) => 5;

    private void ShowIndexed(NPC npc, EmployeeState employee, string prefix, int count)
    {
        // NOTE: QueueBubble already checks world/location state.
        int index = _random.Next(Math.Max(1, count));
        QueueBubble(npc, employee, $"{prefix}.{index}");
    }

    /// <summary>
    /// 气泡发射入队; 按 <see cref="GlobalBubbleGapTicks"/> 的间隔转发给实际的
    /// <see cref="EmployeeManager.ShowDialogueBubble"/> 调用。
    /// 同一店员+同一文字键已在队列中时不会重复入队。
    /// </summary>
    public void QueueBubble(NPC npc, EmployeeState employee, string key, object? extraTokens = null, bool preserveExistingForEmployee = false)
    {
        // A location is required because its name is stored and must match again at dispatch.
        if (!Context.IsWorldReady || npc.currentLocation is null || string.IsNullOrWhiteSpace(key))
        {
            return;
        }

        // 丢弃完全相同的待发气泡
        if (_bubbleQueue.Any(request => request.EmployeeId.Equals(employee.Id, StringComparison.OrdinalIgnoreCase)
                                        && request.TextKey.Equals(key, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        // 同一店员的待播气泡只保留最新一条;
        // 用 preserveExistingForEmployee 让该店员连发数句
        if (!preserveExistingForEmployee && _bubbleQueue.Any(request => request.EmployeeId.Equals(employee.Id, StringComparison.OrdinalIgnoreCase)))
        {
            // All of this employee's queued requests are removed, while the other employees'
            // requests keep their order, so by default the newest line wins.
            var otherMessages = _bubbleQueue.Where(request => !request.EmployeeId.Equals(employee.Id, StringComparison.OrdinalIgnoreCase)).ToArray();
            _bubbleQueue.Clear();
            foreach (var req in otherMessages)
            {
                _bubbleQueue.Enqueue(req);
            }
        }

        // 队列封顶: 超出时丢弃最旧的
        while (_bubbleQueue.Count >= GlobalBubbleQueueLimit)
        {
            _bubbleQueue.Dequeue();
        }

        // Dispatch requires the employee ID, the NPC name and the location name to all still match
        // a visible entry, so a request does not follow an NPC into another location.
        _bubbleQueue.Enqueue(new EmployeeBubbleRequest(
            employee.Id,
            npc.Name,
            npc.currentLocation.NameOrUniqueName,
            key,
            extraTokens,
            _services.WorldSimulationClock.Tick));
    }

    /// <summary>
    /// 派发队列中第一条未过期且店员可见的气泡。保证在 <see cref="GlobalBubbleGapTicks"/> 内只发一个气泡。
    /// 过期的气泡被丢弃, 店员当前不可见的气泡被推回队尾。
    /// </summary>
    private bool TryDispatchQueuedBubble(List<(EmployeeState Employee, NPC Npc)> visible)
    {
        if (_services.WorldSimulationClock.Tick < _nextGlobalBubbleTick || _bubbleQueue.Count == 0)
        {
            return false;
        }

        // 遍历队列一轮, 派发首个存活的消息
        var totalCount = _bubbleQueue.Count;
        // The loop is bounded by the count taken before it starts, so pushed-back requests are not
        // revisited in this call. Example: a queue of [A hidden, B visible] re-enqueues A,
        // dispatches B and leaves [A].
        for (var i = 0; i < totalCount; i++)
        {
            var request = _bubbleQueue.Dequeue();
            // Expiry is strict: a request exactly 1200 ticks old is still eligible.
            if (_services.WorldSimulationClock.Tick - request.EnqueuedTick > GlobalBubbleMaxAgeTicks)
            {
                // 过期: 直接丢弃
                continue;
            }

            var target = visible.FirstOrDefault(entry =>
                entry.Employee.Id.Equals(request.EmployeeId, StringComparison.OrdinalIgnoreCase)
                && entry.Npc.Name.Equals(request.NpcName, StringComparison.OrdinalIgnoreCase)
                && entry.Npc.currentLocation is not null
                && entry.Npc.currentLocation.NameOrUniqueName.Equals(request.LocationName, StringComparison.OrdinalIgnoreCase));

            if (target.Npc is null)
            {
                // NPC 已不在视口; 把消息推回队列尾继续后派发
                _bubbleQueue.Enqueue(request);
                continue;
            }

            _services.Employees.ShowDialogueBubble(target.Npc, target.Employee, request.TextKey, request.ExtraTokens);
            _nextGlobalBubbleTick = _services.WorldSimulationClock.Tick + GlobalBubbleGapTicks;
            // 该店员自己的气泡冷却至少推迟到下一次全局派发
            var stateForEmployee = GetState(target.Employee.Id);
            stateForEmployee.NextBubbleTick = Math.Max(stateForEmployee.NextBubbleTick, _nextGlobalBubbleTick);
            return true;
        }

        return false;
}

    public void OnCustomerEntered(string storeLocationName)
        => QueueReactionForGreeters(storeLocationName, "employee.customer.welcome", CustomerWelcomeCount, singleSpeaker: true);

    public void OnCustomerPurchased(string storeLocationName)
        => QueueReactionForGreeters(storeLocationName, "employee.customer.purchase", CustomerPurchaseCount, singleSpeaker: true);

    private void QueueReactionForGreeters(string storeLocationName, string prefix, int count, bool singleSpeaker)
    {
        if (!Context.IsWorldReady || string.IsNullOrWhiteSpace(storeLocationName))
        {
            return;
        }

        // Greeters are guides or managers in the player's location whose location matches the
        // store by either its unique or its plain name, and who are on screen. They are ordered
        // with guides first, then by squared tile distance to the player, then by ID, which keeps
        // ties stable.
        var greeters = _services.Employees.GetActiveEmployeesWithRuntime()
            .Where(entry => entry.Employee.Role is "guide" or "manager")
            .Where(entry => ReferenceEquals(entry.Npc.currentLocation, Game1.currentLocation)
                            && entry.Npc.currentLocation is not null
                            && (entry.Npc.currentLocation.NameOrUniqueName.Equals(storeLocationName, StringComparison.OrdinalIgnoreCase)
                                || entry.Npc.currentLocation.Name.Equals(storeLocationName, StringComparison.OrdinalIgnoreCase))
                            && Utility.isOnScreen(entry.Npc.Position, OnScreenMargin))
            .OrderBy(static entry => entry.Employee.Role.Equals("guide", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ThenBy(entry => Vector2.DistanceSquared(entry.Npc.Tile, Game1.player.Tile))
            .ThenBy(entry => entry.Employee.Id, StringComparer.OrdinalIgnoreCase);

        foreach (var (employee, _) in singleSpeaker ? greeters.Take(1) : greeters)
        {
            // Preserve per-employee pending lines; do not pile up more reactions while busy.
            var state = GetState(employee.Id);
            // Returning here ends the whole method, so no later greeter is tried either when the
            // chosen employee already holds two pending lines.
            if (state.PendingLines.Count >= 2)
            {
                return;
            }

            int line = _random.Next(Math.Max(1, count));
            // Reactions go to the employee's pending lines rather than the bubble queue;
            // TickIndividual releases them under that employee's cooldown.
            state.PendingLines.Enqueue($"{prefix}.{line}");
            if (singleSpeaker)
            {
                return;
            }
        }
    }

    private EmployeeDialogueState GetState(string employeeId)
    {
        if (!_states.TryGetValue(employeeId, out var state))
        {
            state = new EmployeeDialogueState();
            _states[employeeId] = state;
        }

        return state;
    }

    /// <summary>
    /// Lower values rank higher for conversation selection; null or unknown roles rank last.
    /// </summary>
    private static int RoleOrder(string? role) => role switch
    {
        "manager" => 0,
        "cashier" => 1,
        "guide" => 2,
        "restocker" => 3,
        "pet_manager" => 4,
        _ => 5
    };

    /// <summary>
    /// 对话脚本的行数表, 下标即 scriptId; 两名参与者按行号轮流发言。
    /// </summary>
    private static readonly int[] ConversationScriptLineCounts =
    {
        2, 2, 2, 2, 2,
        2, 2, 2, 2, 2,
        2, 2, 2, 2, 2,
        2, 2, 2, 2, 2,
        2, 2, 2, 4, 2
    };

    private sealed class EmployeeDialogueState
    {
        public Queue<string> PendingLines { get; } = new();
        public int NextBubbleTick { get; set; }
    }

    private sealed class StaffConversationState
    {
        public List<ConversationLine> Lines { get; set; } = new();
        public int CurrentLineIndex { get; set; }
        public int NextLineTick { get; set; }
    }

    private readonly record struct ConversationLine(string EmployeeId, string TextKey);

    /// <summary>
    /// EnqueuedTick serves both the expiry check and Tick's check for a request enqueued on the
    /// current tick.
    /// </summary>
    private readonly record struct EmployeeBubbleRequest(
        string EmployeeId,
        string NpcName,
        string LocationName,
        string TextKey,
        object? ExtraTokens,
        int EnqueuedTick);
}
