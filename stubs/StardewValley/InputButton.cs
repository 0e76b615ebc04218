// Stand-in for the game (StardewValley): one key binding (a keyboard key).
using Microsoft.Xna.Framework.Input;

namespace StardewValley;

public struct InputButton
{
    public Keys key;

    public InputButton(Keys key)
    {
        this.key = key;
    }
}
