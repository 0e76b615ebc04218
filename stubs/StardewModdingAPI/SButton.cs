// Stand-in for the game's mod loader (SMAPI): a button of the keyboard or mouse; keyboard buttons carry MonoGame's key codes.
using Microsoft.Xna.Framework.Input;

namespace StardewModdingAPI;

public enum SButton
{
    None = 0,

    Escape = Keys.Escape,
    F2 = Keys.F2,
    F3 = Keys.F3,
    F5 = Keys.F5,
    F6 = Keys.F6,
    F7 = Keys.F7,
    F8 = Keys.F8,

    /// <summary>Mouse buttons are numbered after every keyboard key.</summary>
    MouseLeft = 1000,
    MouseRight = 1001
}
