// Stand-in for the game (StardewValley): the player's house on the farm, with a kitchen.
using StardewValley.Menus;

namespace StardewValley.Locations;

public class FarmHouse : GameLocation
{
    /// <summary>An action on the kitchen's stove (tile 8, 2) opens the cooking page with the player's cooking recipes; else as any location.</summary>
    public override bool checkAction(xTile.Dimensions.Location tileLocation, xTile.Dimensions.Rectangle viewport, Farmer who)
    {
        if (tileLocation.X == 8 && tileLocation.Y == 2)
        {
            var recipes = who.cookingRecipes.Keys.Select(name => new CraftingRecipe(name, true)).ToList();
            Game1.activeClickableMenu = new CraftingPage(Game1.uiViewport.Width / 2 - 400, Game1.uiViewport.Height / 2 - 300, 800, 600, recipes);
            return true;
        }

        return base.checkAction(tileLocation, viewport, who);
    }
}
