/*
 * Checks that a left click with the megaphone selected is suppressed by the mod inside the store
 * shed and left to the game on the farm. The store is planned first; if planning fails, the shed
 * must already have a branch, and either way the click inside it is the mod's.
 */
using CommercializationOfStardewValley.Services;
using StardewModdingAPI;
using StardewValley;
using Xunit;

namespace Tests;

public class MegaphoneTests
{
    [Fact]
    public void AMegaphoneClickIsTakenInAStoreAndLeftToTheGameElsewhere()
    {
        GameThread.Run(host =>
        {
            // The shed planned as the player's store, as the branch planner does.
            Assert.True(ServiceHub.Active!.Store.TrySetPlannedStoreBranch(StandInWorld.StoreBuilding, 1, null, out _) || ServiceHub.Active.Store.GetBranchForBuilding(StandInWorld.StoreBuilding) is not null);
            host.Execute($"warp {TestStore.Shed.NameOrUniqueName} 6 11");
            host.Execute("add (O)bratelio.COS.Megaphone");
            host.Execute($"select {Game1.player.Items.ToList().FindIndex(item => item?.QualifiedItemId == "(O)bratelio.COS.Megaphone")}");
            var input = host.Mod.Helper.Input;
            try
            {
                host.Execute("press MouseLeft 300 300");
                Assert.True(input.IsSuppressed(SButton.MouseLeft));
                // The set is cleared before the farm click, so the second assertion sees only what
                // that click suppressed.
                input.Suppressed.Clear();

                host.Execute("warp Farm 60 20");
                host.Execute("press MouseLeft 300 300");
                Assert.False(input.IsSuppressed(SButton.MouseLeft));
            }
            finally
            {
                // Cleared again here so that no later test starts with the left button suppressed.
                input.Suppressed.Clear();
            }
        });
    }
}
