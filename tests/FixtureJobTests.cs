using CommercializationOfStardewValley.Models;
using CommercializationOfStardewValley.Services;
using CommercializationOfStardewValley.UI;
using StardewValley;
using Xunit;
using static Tests.TestInventory;

namespace Tests;

/// <summary>
/// The player's action on the mod's fixtures reaches their handlers: the gift box counter packs, a poster rack
/// shows its poster; and the restaurant: a customer orders at the counter, is served at the pickup counter and pays.
/// </summary>
public class FixtureJobTests
{
    private const string Bag = "(O)bratelio.COS.TakeoutBag";
    private const string GiftBox = "(O)bratelio.COS.GiftBox";

    [Fact]
    public void AGiftBoxIsPackedAtTheCounterFromThreeItemsAndAMixTheRulesRefuseIsRefused()
    {
        GameThread.Run(host => KeepingInventory(() =>
        {
            ShelfState counter = TestStore.Place(host, "QueueCounter1");
            string action = $"action {counter.TileX} {counter.TileY}";
            foreach (string itemId in new[] { "(O)613", "(O)388", Bag, GiftBox })
                Drop(itemId);
            host.Execute("add (O)613 5");
            Hold(host, "(O)613");
            for (int i = 0; i < 3; i++)
                host.Execute(action);
            host.Execute($"add {Bag} 2");
            Hold(host, Bag);
            host.Execute(action);
            host.Execute("tick 1500");
            host.Execute(action);
            Assert.Equal(1, Find(GiftBox)?.Stack);

            // Wood and two apples make no box: the bag is refused and kept; taking the counter away gives them back.
            host.Execute("add (O)388");
            Hold(host, "(O)388");
            host.Execute(action);
            Hold(host, "(O)613");
            host.Execute(action);
            host.Execute(action);
            Hold(host, Bag);
            host.Execute(action);
            Assert.Equal(1, Find(Bag)?.Stack);
            Assert.Equal(1, Find(GiftBox)?.Stack);
            Assert.Null(Find("(O)613"));
            host.Execute("press Escape");
            host.Execute("add (W)0");
            Hold(host, "(W)0");
            host.Execute($"warp {TestStore.Shed.NameOrUniqueName} {counter.TileX} {counter.TileY + 2}");
            host.Execute("tick 1");
            host.Execute($"press MouseLeft {counter.TileX * 64 - Game1.viewport.X + 54} {counter.TileY * 64 - Game1.viewport.Y + 54}");
            Assert.Equal(2, Find("(O)613")?.Stack);
            Assert.Equal(1, Find("(O)388")?.Stack);
        }));
    }

    [Fact]
    public void APosterRackActedOnWithAnEmptyHandShowsItsPoster()
    {
        GameThread.Run(host => KeepingInventory(() =>
        {
            TestStore.PlaceInFarmHouse(host, "PosterRackVariant1");
            var rack = Game1.currentLocation.objects.Pairs.First(pair => pair.Value.QualifiedItemId == "(BC)bratelio.COS.PosterRackVariant1");
            try
            {
                host.Execute("cos_poster give grand-opening");
                Hold(host, "(O)bratelio.COS.Poster.grand-opening");
                host.Execute($"action {rack.Key.X} {rack.Key.Y}");
                host.Execute($"select {Slot(null)}");
                host.Execute($"action {rack.Key.X} {rack.Key.Y}");
                Assert.IsType<PosterDetailMenu>(Game1.activeClickableMenu);
            }
            finally
            {
                Game1.activeClickableMenu = null;
                Game1.currentLocation.objects.Remove(rack.Key);
                ServiceHub.Active!.Save.Current.PosterRacks.RemoveAll(state => state.LocationName == Game1.currentLocation.NameOrUniqueName);
            }
        }));
    }
}
