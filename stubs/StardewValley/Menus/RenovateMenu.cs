// Stand-in for the game (StardewValley): the menu that shows a location from above to place a renovation: it remembers where the player was, hides the HUD and the player, and shows the renovation's location.
using Microsoft.Xna.Framework;

namespace StardewValley.Menus;

public class RenovateMenu : IClickableMenu
{
    protected HouseRenovation _renovation;

    /// <summary>The name of the location the player was in when the menu opened.</summary>
    protected string _oldLocation;

    /// <summary>The player's tile when the menu opened.</summary>
    protected Point _oldPosition;

    public ClickableTextureComponent okButton;

    public RenovateMenu(HouseRenovation renovation)
        : base(0, 0, Game1.uiViewport.Width, Game1.uiViewport.Height)
    {
        this._renovation = renovation;
        this._oldLocation = Game1.currentLocation.NameOrUniqueName;
        this._oldPosition = Game1.player.TilePoint;
        this.okButton = new ClickableTextureComponent(
            new Rectangle(Game1.uiViewport.Width - 128, Game1.uiViewport.Height - 128, 64, 64),
            Game1.mouseCursors,
            Game1.getSourceRectForStandardTileSheet(Game1.mouseCursors, 46),
            1f);

        Game1.displayHUD = false;
        Game1.displayFarmer = false;
        Game1.viewportFreeze = true;
        Game1.player.viewingLocation.Value = renovation.location.NameOrUniqueName;
        if (!ReferenceEquals(renovation.location, Game1.currentLocation))
        {
            Game1.warpFarmer(Game1.getLocationRequest(renovation.location.NameOrUniqueName), this._oldPosition.X, this._oldPosition.Y, Game1.player.FacingDirection);
        }
    }

    public override void performHoverAction(int x, int y)
    {
        base.performHoverAction(x, y);
        this.okButton.tryHover(x, y);
    }
}
