using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewModdingAPI;
using StardewValley;
using StardewValley.Menus;
using Object = StardewValley.Object;

namespace CommercializationOfStardewValley.Services;

/// <summary>
/// The megaphone the player is given for the store. Clicking with it in a store location calls
/// out one of the shop's welcome lines, shown in a bubble over the player for a few seconds of
/// world time; held, it is drawn at the player's side instead of over the head.
/// </summary>
public sealed class MegaphoneService
{
    private const string MegaphoneItemId = "bratelio.COS.Megaphone";
    private const string MegaphoneQualifiedItemId = "(O)bratelio.COS.Megaphone";
    /// <summary>How long a call stays over the player, in world-clock milliseconds.</summary>
    private const double BubbleDurationMilliseconds = 3000;
    /// <summary>The welcome lines employee.customer.welcome.0 to .4, taken in turn.</summary>
    private const int WelcomeLineCount = 5;

    private readonly ServiceHub services;
    private string bubbleText = "";
    private string bubbleLocationName = "";
    private double bubbleExpiresAtMilliseconds;
    private int nextWelcomeLine;

    public MegaphoneService(ServiceHub services)
    {
        this.services = services;
    }

    /// <summary>
    /// Handles a click while the player holds the megaphone in a store location, and returns
    /// true so the click goes no further. A click while a call is still showing is taken but
    /// starts no new call. Anywhere else the click is left to the game.
    /// </summary>
    public bool TryHandleButton(SButton button, Farmer player)
    {
        if (!Context.IsWorldReady
            || button is not (SButton.MouseLeft or SButton.MouseRight)
            || player?.currentLocation is null
            || !IsMegaphone(player.ActiveObject)
            || !services.Store.IsCurrentLocationPlannedStore())
        {
            return false;
        }

        double now = services.WorldSimulationClock.TotalMilliseconds;
        if (IsBubbleShowing(player, now))
            return true;

        bubbleText = I18n.Get($"employee.customer.welcome.{nextWelcomeLine}");
        nextWelcomeLine = (nextWelcomeLine + 1) % WelcomeLineCount;
        bubbleLocationName = player.currentLocation.NameOrUniqueName;
        bubbleExpiresAtMilliseconds = now + BubbleDurationMilliseconds;
        return true;
    }

    /// <summary>
    /// Draws the current call in a box above the local player's head, in world space. Nothing is
    /// drawn once it has run out or the player left the location it was made in.
    /// </summary>
    public void DrawPlayerBubble(SpriteBatch b)
    {
        Farmer? player = Game1.player;
        if (player?.currentLocation is null || !IsBubbleShowing(player, services.WorldSimulationClock.TotalMilliseconds))
            return;

        SpriteFont font = Game1.smallFont;
        Vector2 textSize = font.MeasureString(bubbleText);
        int width = (int)Math.Ceiling(textSize.X) + 32;
        int height = (int)Math.Ceiling(textSize.Y) + 24;
        // Centred over the player, its bottom edge 128 pixels above the feet (above the head).
        Vector2 feet = Game1.GlobalToLocal(Game1.viewport, player.getStandingPosition());
        int x = (int)MathF.Round(feet.X - width / 2f);
        int y = (int)MathF.Round(feet.Y - 128 - height);
        IClickableMenu.drawTextureBox(b, x, y, width, height, Color.White);
        b.DrawString(font, bubbleText, new Vector2(x + 16, y + 12), Game1.textColor);
    }

    /// <summary>
    /// Called from the held-object draw patch: draws the megaphone with the item's own sprite at
    /// the player's side, turned the way the player faces, and returns true so the game's own
    /// draw is skipped. Any other object returns false.
    /// </summary>
    public bool TryDrawMegaphoneWhenHeld(Object obj, SpriteBatch spriteBatch, Vector2 objectPosition, Farmer farmer, float layerDepth)
    {
        if (!IsMegaphone(obj) || farmer is null)
            return false;

        var data = ItemRegistry.GetDataOrErrorItem(obj.QualifiedItemId);
        Texture2D texture = data.GetTexture();
        Rectangle sourceRect = data.GetSourceRect();
        // The game draws a held object over the head; the megaphone is lowered to the mouth,
        // and to the side the player faces (2 down, 1 right, 3 left, 0 up).
        float side = farmer.FacingDirection switch
        {
            1 => 24f,
            3 => -24f,
            _ => 0f
        };
        Vector2 position = objectPosition + new Vector2(side, 56f);
        SpriteEffects effects = farmer.FacingDirection == 3 ? SpriteEffects.FlipHorizontally : SpriteEffects.None;
        // Facing up, the megaphone is behind the player.
        float depth = farmer.FacingDirection == 0 ? Math.Max(0f, layerDepth - 0.0001f) : layerDepth;
        spriteBatch.Draw(texture, position, sourceRect, Color.White, 0f, Vector2.Zero, 4f, effects, depth);
        return true;
    }

    private bool IsBubbleShowing(Farmer player, double now)
    {
        // A clock reset (another save loaded) puts now before the call started, which ends it.
        return bubbleText.Length > 0
            && now < bubbleExpiresAtMilliseconds
            && now >= bubbleExpiresAtMilliseconds - BubbleDurationMilliseconds
            && player.currentLocation.NameOrUniqueName.Equals(bubbleLocationName, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsMegaphone(Item? item)
    {
        return item is not null
            && (item.QualifiedItemId.Equals(MegaphoneQualifiedItemId, StringComparison.OrdinalIgnoreCase)
                || item.ItemId.Equals(MegaphoneItemId, StringComparison.OrdinalIgnoreCase));
    }
}
