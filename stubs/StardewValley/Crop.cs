// Stand-in for the game (StardewValley): a crop growing in tilled dirt, harvested once grown.
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Netcode;
using StardewValley.Characters;
using StardewValley.TerrainFeatures;

namespace StardewValley;

public class Crop
{
    /// <summary>The item the crop gives.</summary>
    public readonly NetString indexOfHarvest = new();

    /// <summary>Days in each growth phase; the crop is grown once past the last.</summary>
    public readonly List<int> phaseDays = new();

    public readonly NetInt currentPhase = new();

    public readonly NetBool fullyGrown = new(false);

    public int harvestStack = 1;

    /// <summary>Harvests the grown crop on (xTile, yTile): its item goes to the junimo's hut, else the player, else the ground. True when harvested.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool harvest(int xTile, int yTile, HoeDirt soil, JunimoHarvester? junimoHarvester = null, bool isForcedScytheHarvest = false)
    {
        if (!this.fullyGrown.Value || string.IsNullOrEmpty(this.indexOfHarvest.Value))
            return false;
        if (ItemRegistry.Create(this.indexOfHarvest.Value, this.harvestStack, 0, allowNull: true) is not { } produce)
            return false;

        if (junimoHarvester is not null)
        {
            junimoHarvester.tryToAddItemToHut(produce);
        }
        else if (Game1.player.addItemToInventory(produce) is { } left)
        {
            Game1.createItemDebris(left, new Vector2(xTile * 64 + 32, yTile * 64 + 32), -1, soil?.Location);
        }

        if (soil is not null)
            soil.crop = null;
        return true;
    }
}
