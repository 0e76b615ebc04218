/*
 * Makes an offered takeout order through the takeout service's non-public TryCreateOrder. It then
 * finds the receipt's click area in the targets TakeoutOrderHud records, and clicks its center.
 * The order must then be active and claimed by the player, and a takeout bag must be in the
 * inventory. Afterwards the order is marked failed and suppressed input is cleared.
 */
using System.Collections;
using System.Reflection;
using CommercializationOfStardewValley.Models;
using CommercializationOfStardewValley.Services;
using CommercializationOfStardewValley.UI;
using Microsoft.Xna.Framework;
using StardewValley;
using Xunit;

namespace Tests;

public class TakeoutHudTests
{
    [Fact]
    public void AClickOnAnOfferedOrdersReceiptTakesTheOrder()
    {
        GameThread.Run(host =>
        {
            ServiceHub services = ServiceHub.Active!;
            TestStore.OpenStockedStore(host);
            // A villager offers an order, as the takeout service's offer roll makes one.
            NPC npc = Game1.getLocationFromName("Town")!.characters.First();
            // Reflection writes the method's out value back into args[2], which the assert shows
            // as its message when no order is made.
            object?[] args = { npc, false, null };
            var order = (TakeoutOrderState?)typeof(TakeoutService).GetMethod("TryCreateOrder", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(services.Takeout, args);
            Assert.True(order is not null, (string?)args[2]);
            try
            {
                Assert.Same(order, services.Takeout.GetVisibleOrder());
                Assert.Equal(TakeoutOrderStatus.Offered, order.Status);
                Game1.activeClickableMenu = null;
                // One tick draws the HUD so ClickTargets holds the receipt; Single requires that
                // it is the only target.
                host.Execute("tick");
                // The receipt drawn in the frame after that line (no screenshot taken), where the HUD takes clicks.
                object target = ((IEnumerable)typeof(TakeoutOrderHud).GetField("ClickTargets", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!).Cast<object>().Single();
                Rectangle receipt = (Rectangle)target.GetType().GetProperty("Bounds")!.GetValue(target)!;

                host.Execute($"press MouseLeft {receipt.Center.X} {receipt.Center.Y}");
                // The click must be suppressed so the game does not also act on it.
                Assert.True(host.Mod.Helper.Input.IsSuppressed(StardewModdingAPI.SButton.MouseLeft));
                host.Execute("tick");

                Assert.Equal(TakeoutOrderStatus.Active, order.Status);
                Assert.Equal(Game1.player.UniqueMultiplayerID, order.ClaimedByPlayerId);
                Assert.Contains(Game1.player.Items, item => item is not null && StoreService.IsTakeoutBag(item));
            }
            finally
            {
                // Other tests take their own orders.
                order.Status = TakeoutOrderStatus.Failed;
                // Clearing suppression keeps the left button usable in the tests that follow.
                host.Mod.Helper.Input.Suppressed.Clear();
            }
        });
    }
}
