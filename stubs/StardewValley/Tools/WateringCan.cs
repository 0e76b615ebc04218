// Stand-in for the game (StardewValley): a watering can, which holds water and pours it on tiles.
namespace StardewValley.Tools;

public class WateringCan : Tool
{
    public int waterCanMax = 40;

    public int WaterLeft { get; set; } = 40;

    /// <summary>Pours one unit of water on the tile at pixel (x, y) when there is water left.</summary>
    public override void DoFunction(GameLocation location, int x, int y, int power, Farmer who)
    {
        this.lastUser = who;
        if (this.WaterLeft <= 0)
            return;
        this.WaterLeft--;
        location.performToolAction(this, x / 64, y / 64);
    }
}
