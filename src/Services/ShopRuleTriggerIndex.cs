/*
 * Counts how often shop rules fire, grouped by day, then rule ID, then customer ID, with rule and
 * customer IDs matched case-insensitively. IndexExisting loads counts already on record and
 * RecordTrigger adds one new firing. GetCounts and TryGetFirstSourceIndex read the counts back.
 * Each customer entry also keeps the source index of the first firing stored for it.
 */
namespace CommercializationOfStardewValley.Services;

public readonly record struct ShopRuleTriggerCounts(int CustomerCount, int DayCount);

public sealed class ShopRuleTriggerIndex
{
    /// <summary>
    /// Holds the per-day state. Days and rules are created on first write and only removed by
    /// Clear.
    /// </summary>
    private readonly Dictionary<int, DayState> days = new();

    public void Clear() => this.days.Clear();

    public void IndexExisting(int sourceIndex, int day, string ruleId, string customerId, int count)
    {
        // The day total always grows by count. If the customer is already indexed for this rule
        // and day, TryAdd keeps the earlier count and source index, so a duplicate adds only to
        // DayCount.
        RuleState rule = this.GetOrCreateRule(day, ruleId);
        rule.DayCount += count;
        rule.Customers.TryAdd(customerId, new CustomerState(count, sourceIndex));
    }

    public ShopRuleTriggerCounts GetCounts(int day, string ruleId, string customerId)
    {
        // A missing day or rule yields (0, 0) rather than an error.
        if (!this.days.TryGetValue(day, out DayState? dayState) || !dayState.Rules.TryGetValue(ruleId, out RuleState? rule))
            return new ShopRuleTriggerCounts();
        int customerCount = rule.Customers.TryGetValue(customerId, out CustomerState customer)
            ? customer.Count
            : 0;
        return new ShopRuleTriggerCounts(customerCount, rule.DayCount);
    }

    public bool TryGetFirstSourceIndex(int day, string ruleId, string customerId, out int sourceIndex)
    {
        if (this.days.TryGetValue(day, out DayState? dayState)
            && dayState.Rules.TryGetValue(ruleId, out RuleState? rule)
            && rule.Customers.TryGetValue(customerId, out CustomerState customer))
        {
            sourceIndex = customer.SourceIndex;
            return true;
        }

        // -1 marks that no firing was found for this day, rule and customer.
        sourceIndex = -1;
        return false;
    }

    public void RecordTrigger(int sourceIndex, int day, string ruleId, string customerId)
    {
        RuleState rule = this.GetOrCreateRule(day, ruleId);
        rule.DayCount++;
        // CustomerState is a value type, so the updated copy must be written back. An existing
        // customer keeps its first source index, and a new customer starts at 1 with this call's
        // index.
        if (rule.Customers.TryGetValue(customerId, out CustomerState customer))
            rule.Customers[customerId] = customer with { Count = customer.Count + 1 };
        else
            rule.Customers[customerId] = new CustomerState(1, sourceIndex);
    }

    private RuleState GetOrCreateRule(int day, string ruleId)
    {
        if (!this.days.TryGetValue(day, out DayState? dayState))
        {
            dayState = new DayState();
            this.days[day] = dayState;
        }

        if (!dayState.Rules.TryGetValue(ruleId, out RuleState? rule))
        {
            rule = new RuleState();
            dayState.Rules[ruleId] = rule;
        }

        return rule;
    }

    private sealed class DayState
    {
        public Dictionary<string, RuleState> Rules { get; } = new(StringComparer.OrdinalIgnoreCase);
    }

    private sealed class RuleState
    {
        public int DayCount { get; set; }
        public Dictionary<string, CustomerState> Customers { get; } = new(StringComparer.OrdinalIgnoreCase);
    }

    private readonly record struct CustomerState(int Count, int SourceIndex);
}
