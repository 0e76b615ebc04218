// Stand-in for the game (StardewValley): a junimo hut, whose junimo harvests the grown crops near it into the hut's chest.
using Microsoft.Xna.Framework;
using StardewValley.Characters;
using StardewValley.Menus;
using StardewValley.Objects;
using StardewValley.TerrainFeatures;

namespace StardewValley.Buildings;

public class JunimoHut : Building
{
    /// <summary>How far from the hut (in tiles) its junimo harvests.</summary>
    public const int CropHarvestRadius = 8;

    /// <summary>The chest the junimo fills.</summary>
    public readonly Chest output = new(false, Vector2.Zero);

    public JunimoHut(Vector2 tile)
        : base("Junimo Hut", tile, 3, 2)
    {
    }

    /// <summary>An action on the hut opens its chest.</summary>
    public override bool doAction(Vector2 tileLocation, Farmer who)
    {
        Game1.activeClickableMenu = new ItemGrabMenu(this.output.GetItemsForPlayer(), this.output);
        return true;
    }

    /// <summary>Each morning the hut's junimo harvests every grown crop within its radius into the chest.</summary>
    public override void dayUpdate(int dayOfMonth)
    {
        if (Game1.locations.FirstOrDefault(location => location.buildings.Contains(this)) is not { } location)
            return;
        var junimo = new JunimoHarvester { Name = "Junimo", hutChest = this.output, currentLocation = location };
        var center = new Vector2(this.tileX.Value + 1, this.tileY.Value + 1);
        foreach ((Vector2 tile, TerrainFeature feature) in location.terrainFeatures.Pairs.ToList())
        {
            if (feature is HoeDirt { crop: { } crop } soil && crop.fullyGrown.Value
                && Math.Abs(tile.X - center.X) <= CropHarvestRadius && Math.Abs(tile.Y - center.Y) <= CropHarvestRadius)
                crop.harvest((int)tile.X, (int)tile.Y, soil, junimo);
        }
    }
}
