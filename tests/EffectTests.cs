/*
 * Checks that the effect data entry keyed traffic_boost, once its id is in the save's unlocked
 * customer effect list, raises the traffic bonus the effects service reports by exactly the amount
 * of its single traffic action. The bonus is read once with the effect locked and once unlocked,
 * and the two readings are compared.
 */
using CommercializationOfStardewValley.Models;
using CommercializationOfStardewValley.Services;
using Xunit;

namespace Tests;

public class EffectTests
{
    [Fact]
    public void AnUnlockedTrafficEffectFromDataAddsItsAmountToTheTrafficHook()
    {
        GameThread.Run(_ =>
        {
            ServiceHub services = ServiceHub.Active!;
            EffectDef effect = services.Data.Effects["traffic_boost"];
            // Single throws unless the effect has exactly one action of type traffic.
            int amount = effect.Actions.Single(action => action.Type == "traffic").Amount;
            List<string> unlocked = services.Save.Current.UnlockedCustomerEffectIds;
            // Removed first, so the baseline excludes the effect even if the save already had it
            // unlocked.
            unlocked.Remove(effect.Id);
            // Every change to the unlocked list is followed by an invalidation, so the next bonus
            // read is not taken from a plan built before the change.
            services.Effects.InvalidateEffectPlanCache();
            int without = services.Effects.GetCustomerTrafficBonus().EffectBonus;
            try
            {
                unlocked.Add(effect.Id);
                services.Effects.InvalidateEffectPlanCache();

                Assert.NotEqual(0, amount);
                Assert.Equal(without + amount, services.Effects.GetCustomerTrafficBonus().EffectBonus);
            }
            finally
            {
                // The effect ends locked whatever the assertions did, and the cache is cleared
                // again to match.
                unlocked.Remove(effect.Id);
                services.Effects.InvalidateEffectPlanCache();
            }
        });
    }
}
