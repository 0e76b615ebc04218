/*
 * Tests StoreService's opening and license rules through console commands, StoreService calls and
 * a terminal click. cos_toggle_store switches the store in the player's location between open and
 * closed, so the first test begins by closing any open store. Opening needs a cash register and a
 * sale shelf, and closing settles the day's takings. License tests set the wallet to exact sums
 * and read the price from what is left. Each restores money and other changed progression in a
 * finally block.
 */
using CommercializationOfStardewValley.Models;
using CommercializationOfStardewValley.Services;
using CommercializationOfStardewValley.UI;
using Microsoft.Xna.Framework;
using StardewValley;
using Xunit;

namespace Tests;

/// <summary>Rules of StoreService.Shelves: what opening a store requires, and buying a business license.</summary>
public class StoreShelvesRuleTests
{
    private static StoreService Store => ServiceHub.Active!.Store;

    [Fact]
    public void AStoreOpensOnlyWithARegisterAndASaleShelfAndItsClosingSettlesTheDay()
    {
        GameThread.Run(host =>
        {
            ServiceHub services = ServiceHub.Active!;
            // The command toggles, so a store left open would be closed by the first call below
            // instead of refused.
            if (services.Save.Current.OpenStores.Count > 0)
                host.Execute("cos_toggle_store");
            Assert.Empty(services.Save.Current.OpenStores);

            // Nothing placed: refused.
            host.Execute("warp FarmHouse 6 10");
            // The farmhouse starts with no register, so the first toggle is refused for lack of
            // one.
            Assert.Empty(Store.GetRegistersForLocation("FarmHouse"));
            host.Execute("cos_toggle_store");
            Assert.False(Store.IsStoreOpenInLocation("FarmHouse"));

            // A register without a sale shelf: still refused.
            TestStore.PlaceInFarmHouse(host, "CashRegister");
            host.Execute("cos_toggle_store");
            Assert.False(Store.IsStoreOpenInLocation("FarmHouse"));

            // With both a register and a wooden shelf placed, the toggle opens the store, and the
            // store-wide open flag is set too.
            TestStore.PlaceInFarmHouse(host, "WoodenShelf");
            host.Execute("cos_toggle_store");
            Assert.True(Store.IsStoreOpenInLocation("FarmHouse"));
            Assert.True(services.Save.Current.IsStoreOpen);

            // Closing settles the day's takings into the wallet once.
            ProgressionState progress = services.ProgressScopes.GetForPlayerId(services.Economy.ResolveOwnerPlayerId(Game1.player.UniqueMultiplayerID));
            // 100 of takings are added so the closing has something to settle.
            progress.DailyRevenue += 100;
            int money = Game1.player.Money;
            int revenue = progress.DailyRevenue;
            int ledger = progress.Ledger.Count;
            // Closing records today as the settlement day and adds a final_settlement ledger
            // entry. Money plus remaining revenue is unchanged, which shows the takings moved into
            // the wallet rather than being added twice.
            host.Execute("cos_toggle_store");
            Assert.Empty(services.Save.Current.OpenStores);
            Assert.False(services.Save.Current.IsStoreOpen);
            Assert.Equal(Game1.Date.TotalDays, progress.DailySettlementDay);
            Assert.Contains(progress.Ledger.Skip(ledger), entry => entry.TypeKey == "ledger.type.final_settlement");
            Assert.Equal(money + revenue, Game1.player.Money + progress.DailyRevenue);
            Assert.True(Game1.player.Money > money);
        });
    }

    [Fact]
    public void ALicenseIsBoughtOnceForItsPriceAndAPendingFreeChoiceTakesAnyLicenseWithoutPayment()
    {
        GameThread.Run(host =>
        {
            ProgressionState progress = ServiceHub.Active!.ProgressScopes.GetForViewer();
            int money = Game1.player.Money;
            try
            {
                progress.FreeBusinessLicenseChoicePending = false;
                TestStore.License("fruit_sales", held: false);
                // One short: 2499 is refused and kept, while 3000 buys it and leaves 500, so the
                // fruit license costs 2500.
                Game1.player.Money = 2499;
                Assert.False(Store.TryPurchaseBusinessLicense("fruit_sales", out string message));
                Assert.Equal(("license.purchase.not_enough_money", 2499), (message, Game1.player.Money));
                Assert.False(Store.IsBusinessLicenseUnlocked("fruit_sales"));

                Game1.player.Money = 3000;
                Assert.True(Store.TryPurchaseBusinessLicense("fruit_sales", out message));
                Assert.Equal(("license.purchase.success", 500), (message, Game1.player.Money));
                Assert.True(Store.IsBusinessLicenseUnlocked("fruit_sales"));
                // A license already held is refused with "already" and no charge.
                Assert.False(Store.TryPurchaseBusinessLicense("fruit_sales", out message));
                Assert.Equal(("license.purchase.already", 500), (message, Game1.player.Money));

                // Weapon sales are not for sale, yet a free choice takes them, and is used up.
                TestStore.License("weapon_sales", held: false);
                TestStore.License("antique_sales", held: false);
                // Refused here even with 500 in the wallet.
                Assert.False(Store.TryPurchaseBusinessLicense("weapon_sales", out message));
                progress.FreeBusinessLicenseChoicePending = true;
                Game1.player.Money = 0;
                // With a free choice pending, the weapon license is granted at 0 money and the
                // choice is used up, so the antique license is then refused.
                Assert.True(Store.TryPurchaseBusinessLicense("weapon_sales", out _));
                Assert.Equal(0, Game1.player.Money);
                Assert.True(Store.IsBusinessLicenseUnlocked("weapon_sales"));
                Assert.False(Store.HasPendingFreeBusinessLicenseChoice());
                Assert.False(Store.TryPurchaseBusinessLicense("antique_sales", out _));
            }
            finally
            {
                // Only money and the pending flag are restored; licenses unlocked here stay
                // unlocked.
                Game1.player.Money = money;
                progress.FreeBusinessLicenseChoicePending = false;
            }
        });
    }

    [Fact]
    public void TheAntiqueLicenseIsBoughtInTheTerminalForItsPrice()
    {
        GameThread.Run(host =>
        {
            ProgressionState progress = ServiceHub.Active!.ProgressScopes.GetForViewer();
            List<string> licenses = progress.UnlockedBusinessLicenseIds.ToList();
            List<string> apps = progress.UnlockedAppIds.ToList();
            int money = Game1.player.Money;
            try
            {
                progress.FreeBusinessLicenseChoicePending = false;
                TestStore.License("antique_sales", held: false);
                Game1.player.Money = 5000;
                // The contracts app is unlocked first so its tile is on the terminal desktop; its
                // bounds come from the menu, while the next two clicks use fixed screen points.
                host.Execute("cos_unlock_app contracts");
                host.Execute("cos_terminal");
                Rectangle app = TerminalDesktopTests.Tiles(Assert.IsType<ManagementTerminalDesktopMenu>(Game1.activeClickableMenu)).Single(tile => tile.Id == "contracts").Bounds;
                host.Execute($"press MouseLeft {app.Center.X} {app.Center.Y}");
                // The antique license is the fifth card, the first of the third row; then its purchase button.
                host.Execute("press MouseLeft 240 650");
                host.Execute("press MouseLeft 1022 620");
                Assert.True(Store.IsBusinessLicenseUnlocked("antique_sales"));
                // 5000 leaves 1000, so the antique license costs 4000.
                Assert.Equal(1000, Game1.player.Money);
            }
            finally
            {
                // Closes the terminal and restores money and the license and app lists copied
                // before the test.
                Game1.activeClickableMenu = null;
                Game1.player.Money = money;
                progress.UnlockedBusinessLicenseIds = licenses;
                progress.UnlockedAppIds = apps;
            }
        });
    }
}
