// Stand-in for the game (StardewValley): the player's options (Game1.options): key bindings and the font setting the mod reads.
using Microsoft.Xna.Framework.Input;

namespace StardewValley;

public class Options
{
    public InputButton[] menuButton = { new(Keys.E), new(Keys.Escape) };
    public InputButton[] moveUpButton = { new(Keys.W) };
    public InputButton[] moveDownButton = { new(Keys.S) };
    public InputButton[] moveLeftButton = { new(Keys.A) };
    public InputButton[] moveRightButton = { new(Keys.D) };
    public bool useChineseSmoothFont;
    public float soundVolumeLevel = 1f;

    /// <summary>Whether a key is bound in a list of bindings.</summary>
    public bool doesInputListContain(InputButton[] list, Keys key)
    {
        foreach (InputButton button in list)
        {
            if (button.key == key)
                return true;
        }

        return false;
    }
}
