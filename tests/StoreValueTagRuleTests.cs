/*
 * Checks how the store marks items with value tags. The tests cover a hand harvest from the farm's
 * patch, purchase metadata carried through cooking and chilling, and the age given to artifacts.
 * Harvest changes the farm's soil and the player's inventory directly. The test that changes
 * branch progress and a license undoes those changes in its finally block.
 */
using CommercializationOfStardewValley.Models;
using CommercializationOfStardewValley.Services;
using StardewValley;
using StardewValley.TerrainFeatures;
using Xunit;

namespace Tests;

/// <summary>Rules of StoreService.ValueTags: production scopes tag what they make, cooked and chilled items keep their origin, antique ages.</summary>
public class StoreValueTagRuleTests
{
    private static StoreService Store => ServiceHub.Active!.Store;

    /// <summary>Harvests a ready parsnip of the farm's patch by hand and returns it, alone in the inventory.</summary>
    private static Item Harvest(Host host, string fertilizer)
    {
        GameLocation farm = Game1.getLocationFromName("Farm")!;
        // Scans tiles 60 to 62 on row 25 for hoed soil with a crop; First throws when none is
        // found, so the patch must still hold a crop.
        int x = Enumerable.Range(60, 3).First(tileX => farm.terrainFeatures.TryGetValue(new(tileX, 25), out TerrainFeature? dirt) && (dirt as HoeDirt)?.crop is not null);
        var soil = (HoeDirt)farm.terrainFeatures[new(x, 25)];
        // The given fertilizer is set on the soil before the harvest, so the harvested item's tags
        // reflect it.
        soil.fertilizer.Value = fertilizer;
        // Parsnips already carried are cleared so that the harvested stack is the only one Single
        // can find.
        for (int i = 0; i < Game1.player.Items.Count; i++)
            if (Game1.player.Items[i]?.QualifiedItemId == "(O)24")
                Game1.player.Items[i] = null!;
        // From one tile below, the action on the crop's tile harvests by hand, and the emptied
        // crop confirms the harvest happened.
        host.Execute($"warp Farm {x} 26");
        host.Execute($"action {x} 25");
        Assert.Null(soil.crop);
        return Game1.player.Items.Single(item => item?.QualifiedItemId == "(O)24")!;
    }

    [Fact]
    public void AHandHarvestedParsnipCarriesItsRawTagsAndItsOrganicTagRaisesItsPriceUnlessFertilized()
    {
        GameThread.Run(host =>
        {
            Item parsnip = Harvest(host, "");
            // The raw tags are read straight from the item's modData, before they are turned into
            // value tag ids.
            string raw = parsnip.modData["bratelio.COS.RawTags"];
            Assert.Contains("hand_harvested", raw);
            Assert.Contains("Source.OutdoorFarm", raw);
            IReadOnlyList<string> tags = Store.GetItemValueTagIds(parsnip);
            Assert.Contains("organic", tags);

            // Priced at a branch whose grocery card (the value tags' mechanic) the store opening license lifted, with the tag switched on.
            ServiceHub services = ServiceHub.Active!;
            string shed = TestStore.Shed.NameOrUniqueName;
            services.ShopProfiles.GetDailySnapshot(shed);
            // Marking the license as not held first lets UnlockBusinessLicense carry out a fresh
            // unlock.
            TestStore.License("store_opening", held: false);
            Store.UnlockBusinessLicense("store_opening");
            ProgressionState progress = services.ProgressScopes.GetForBranch(shed);
            // Organic is both unlocked and enabled for this branch, and both entries are removed
            // again in finally.
            progress.UnlockedValueTagIds.Add("organic");
            progress.EnabledValueTagIds.Add("organic");
            try
            {
                IReadOnlyDictionary<string, string> data = Store.GetItemValueTagData(parsnip);
                // The same base price of 35 must come out higher with the item's tags than with no
                // tags at all.
                Assert.True(Store.ApplyBaseValueTagPrice(35, tags, data, shed) > Store.ApplyBaseValueTagPrice(35, Array.Empty<string>(), data, shed));

                // A harvest from soil given that fertilizer yields a parsnip without the organic
                // tag.
                Assert.DoesNotContain("organic", Store.GetItemValueTagIds(Harvest(host, "(O)368")));
            }
            finally
            {
                // Later tests harvest plain crops.
                progress.UnlockedValueTagIds.Remove("organic");
                progress.EnabledValueTagIds.Remove("organic");
                TestStore.License("store_opening", held: false);
            }
        });
    }

    [Fact]
    public void ACookedOrChilledItemKeepsItsIdTagsAndOriginAndIsNotCookedOrChilledTwice()
    {
        GameThread.Run(host =>
        {
            Item parsnip = ItemRegistry.Create("(O)24", 4)!;
            // Purchase metadata puts organic on the stack of 4, and every item derived below must
            // keep it.
            Store.ApplyPurchaseMetadata(parsnip, "farm_supplier", new[] { "organic" }, 20, 35);
            Assert.Contains("organic", Store.GetItemValueTagIds(parsnip));

            // Cooking keeps the id (O)24 but marks the item as cooked, records the original id and
            // keeps organic; a cooked item cannot be cooked again.
            Assert.True(Store.TryCreateCookedItem(parsnip, out StardewValley.Object? cooked));
            Assert.Equal("(O)24", cooked!.QualifiedItemId);
            Assert.True(Store.IsCookedItem(cooked));
            Assert.True(Store.TryGetCookedOriginalItemId(cooked, out string original));
            Assert.Equal("(O)24", original);
            Assert.Contains("organic", Store.GetItemValueTagIds(cooked));
            Assert.False(Store.TryCreateCookedItem(cooked, out _));

            // Chilling keeps the id, the stack of 4 and the tag. The object as it was before
            // chilling can be read back unchilled, and a chilled item cannot be chilled twice.
            Assert.True(Store.TryCreateRefrigeratedItem(parsnip, out Item? chilled));
            Assert.Equal(("(O)24", 4), (chilled!.QualifiedItemId, chilled.Stack));
            Assert.True(Store.IsRefrigeratedItem(chilled));
            Assert.Contains("organic", Store.GetItemValueTagIds(chilled));
            Assert.True(Store.TryGetRefrigeratedOriginalObject((StardewValley.Object)chilled, out StardewValley.Object? before));
            Assert.Equal("(O)24", before!.QualifiedItemId);
            Assert.False(Store.IsRefrigeratedItem(before));
            Assert.False(Store.TryCreateRefrigeratedItem(chilled, out _));

            // A chilled item is cooked from what it was before it was chilled.
            Assert.True(Store.TryCreateCookedItem(chilled, out StardewValley.Object? cookedChilled));
            // The cooked result no longer counts as chilled.
            Assert.False(Store.IsRefrigeratedItem(cookedChilled));
        });
    }

    [Fact]
    public void AnArtifactGetsItsAgeOnceAndOtherGoodsCarryNone()
    {
        GameThread.Run(host =>
        {
            Item doll = ItemRegistry.Create("(O)103")!;
            // The first call adds an age and returns true; the second call changes nothing and
            // returns false.
            Assert.True(Store.EnsureAntiqueAge(doll));
            // Copied, so the later comparison is made against the data as it stood after the first
            // call.
            var aged = new Dictionary<string, string>(Store.GetItemValueTagData(doll));
            Assert.NotEmpty(aged);
            Assert.False(Store.EnsureAntiqueAge(doll));
            Assert.Equal(aged, Store.GetItemValueTagData(doll));

            // An age on goods that are not artifacts is removed.
            Item parsnip = ItemRegistry.Create("(O)24")!;
            // Giving the parsnip the doll's value tag data puts an age on goods that are not an
            // artifact.
            parsnip.modData["bratelio.COS.ValueTagData"] = doll.modData["bratelio.COS.ValueTagData"];
            // Returns true because it removed that data, leaving it empty; a second call finds
            // nothing to remove.
            Assert.True(Store.EnsureAntiqueAge(parsnip));
            Assert.Empty(Store.GetItemValueTagData(parsnip));
            Assert.False(Store.EnsureAntiqueAge(parsnip));
        });
    }
}
