/*
 * A shop rule exposes an id, priority, scope and subscribed event types; Evaluate takes a rule
 * context and a command buffer and returns nothing.
 */
using System.Collections.Generic;

namespace CommercializationOfStardewValley.Models
{
    public interface IShopRule
    {
        string RuleId { get; }
        int Priority { get; }
        ShopRuleScope Scope { get; }
        IReadOnlyCollection<ShopEventType> SubscribedEvents { get; }

        void Evaluate(ShopRuleContext context, ShopCommandBuffer commandBuffer);
    }
}
