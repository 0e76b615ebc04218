/*
 * Pure rules for numeric modifiers, for choosing among state copies, and for refresh and
 * farmhand-block decisions. EvaluateModifiers first runs SelectModifiers to drop entries without a
 * source and to apply each group's stacking policy. It then folds the remaining modifiers over the
 * base value in priority, operation-rank and source order. SelectAuthoritativeStateIndex ranks the
 * candidates and returns the Index of the winner. GameplayModifierPipeline is an instance wrapper
 * over EvaluateModifiers.
 */
using CommercializationOfStardewValley.Models;

namespace CommercializationOfStardewValley.Services;

/// <summary>
/// Compared by record value equality in ShouldRefreshTaskObjectives; a change in any one field,
/// such as DailyRevenue, forces a refresh.
/// </summary>
public readonly record struct TaskObjectiveRefreshStamp(
    long StoreVersion,
    long StoreStructureVersion,
    int Day,
    int DailyRevenue,
    int TotalRevenue,
    int DeepestMineLevel);

/// <summary>
/// 治理、修饰器和冲突解析算法；不触碰 SMAPI、文件系统或游戏静态状态。
/// </summary>
public static class GameplayGovernanceAlgorithms
{
    /// <summary>
    /// 使用确定性顺序应用修饰器：priority、operation、sourceId。
    /// </summary>
    public static GameplayModifierEvaluation EvaluateModifiers(decimal baseValue, IEnumerable<GameplayNumericModifier> modifiers)
    {
        List<GameplayNumericModifier> applied = SelectModifiers(modifiers);
        decimal value = baseValue;
        // Lower Priority applies first. Within one priority, Add comes before Multiply, then
        // SetMinimum, SetMaximum and Override, so base 10 with Add 5 and Multiply 2 gives 30, not
        // 25. An Override only wins inside its own priority; higher priorities still act on its
        // result.
        foreach (GameplayNumericModifier modifier in applied.OrderBy(item => item.Priority).ThenBy(item => OperationOrder(item.Operation)).ThenBy(item => item.SourceId, StringComparer.OrdinalIgnoreCase))
        {
            // Unknown operations leave the value unchanged.
            value = modifier.Operation switch
            {
                ModifierOperation.Add => value + modifier.Value,
                ModifierOperation.Multiply => value * modifier.Value,
                ModifierOperation.SetMinimum => Math.Max(value, modifier.Value),
                ModifierOperation.SetMaximum => Math.Min(value, modifier.Value),
                ModifierOperation.Override => modifier.Value,
                _ => value
            };
        }
        // AppliedModifiers holds the selected list in selection order, not in the order the
        // modifiers were applied.
        return new GameplayModifierEvaluation { BaseValue = baseValue, FinalValue = value, AppliedModifiers = applied };
    }

    /// <summary>
    /// 选择权威状态副本；先看合法新鲜度，再看活动度、规范来源和确定性索引。
    /// </summary>
    public static int SelectAuthoritativeStateIndex(IEnumerable<AuthoritativeStateCandidate> candidates)
    {
        // Higher Freshness wins, then higher Activity, then canonical over non-canonical;
        // StableKey (case-insensitive) and Index only break exact ties.
        AuthoritativeStateCandidate selected = candidates
            .OrderByDescending(candidate => candidate.Freshness)
            .ThenByDescending(candidate => candidate.Activity)
            .ThenByDescending(candidate => candidate.IsCanonical)
            .ThenBy(candidate => candidate.StableKey, StringComparer.OrdinalIgnoreCase)
            .ThenBy(candidate => candidate.Index)
            .FirstOrDefault()
            ?? throw new ArgumentException("At least one state candidate is required.", nameof(candidates));
        return selected.Index;
    }

    /// <summary>
    /// 联机模式下 Farmhand 不能成为结构化货架的本地管理入口。
    /// </summary>
    public static bool ShouldBlockFarmhandCosShelfToolAction(bool isMainPlayer, bool isCosShelf)
        => !isMainPlayer && isCosShelf;

    /// <summary>
    /// 轻节流目标刷新不能替代脏标记或显式 Store 版本变化；只有兼容回退到期时才独立刷新。
    /// </summary>
    public static bool ShouldRefreshTaskObjectives(bool isDirty, bool saveChanged, TaskObjectiveRefreshStamp current, TaskObjectiveRefreshStamp observed, bool compatibilityFallbackDue)
        => isDirty || saveChanged || !Equals(current, observed) || compatibilityFallbackDue;

    private static List<GameplayNumericModifier> SelectModifiers(IEnumerable<GameplayNumericModifier> modifiers)
    {
        // Modifiers with a blank SourceId are dropped; this sort sets the order each group sees.
        List<GameplayNumericModifier> selected = modifiers.Where(item => !string.IsNullOrWhiteSpace(item.SourceId)).OrderBy(item => item.Priority).ThenBy(item => item.SourceId, StringComparer.OrdinalIgnoreCase).ToList();
        List<GameplayNumericModifier> result = new();
        // A group is one variable, scope and operation, matched case-insensitively; each group is
        // filtered on its own.
        foreach (IGrouping<string, GameplayNumericModifier> group in selected.GroupBy(item => item.VariableId + "|" + item.ScopeKey + "|" + item.Operation, StringComparer.OrdinalIgnoreCase))
        {
            // The policy of the highest-priority member governs the whole group; on a priority tie
            // the lower SourceId wins, because the sort is stable.
            ModifierStackingPolicy policy = group.OrderByDescending(item => item.Priority).First().StackingPolicy;
            // HighestOnly and LowestOnly keep one modifier chosen by Value, with SourceId breaking
            // ties. ReplaceSameSource keeps each source's highest-priority entry. Unique keeps
            // each source's first entry, which after the sort is its lowest priority. Any other
            // policy keeps the whole group.
            IEnumerable<GameplayNumericModifier> kept = policy switch
            {
                ModifierStackingPolicy.HighestOnly => group.OrderByDescending(item => item.Value).ThenBy(item => item.SourceId, StringComparer.OrdinalIgnoreCase).Take(1),
                ModifierStackingPolicy.LowestOnly => group.OrderBy(item => item.Value).ThenBy(item => item.SourceId, StringComparer.OrdinalIgnoreCase).Take(1),
                ModifierStackingPolicy.ReplaceSameSource => group.GroupBy(item => item.SourceId, StringComparer.OrdinalIgnoreCase).Select(source => source.OrderByDescending(item => item.Priority).First()),
                ModifierStackingPolicy.Unique => group.GroupBy(item => item.SourceId, StringComparer.OrdinalIgnoreCase).Select(source => source.First()),
                _ => group
            };
            result.AddRange(kept);
        }
        return result;
    }

    /// <summary>
    /// These ranks only break ties within one priority; unrecognised operations sort last.
    /// </summary>
    private static int OperationOrder(ModifierOperation operation) => operation switch
    {
        ModifierOperation.Add => 0,
        ModifierOperation.Multiply => 1,
        ModifierOperation.SetMinimum => 2,
        ModifierOperation.SetMaximum => 3,
        ModifierOperation.Override => 4,
        _ => 5
    };
}

/// <summary>
/// 可复用的纯数值修饰器管线。
/// </summary>
public sealed class GameplayModifierPipeline
{
    /// <summary>
    /// Stateless; gives the same result as calling EvaluateModifiers directly.
    /// </summary>
    public GameplayModifierEvaluation Evaluate(decimal baseValue, IEnumerable<GameplayNumericModifier> modifiers)
    {
        return GameplayGovernanceAlgorithms.EvaluateModifiers(baseValue, modifiers);
    }
}
