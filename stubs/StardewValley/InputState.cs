// Stand-in for the game (StardewValley): the game's input reader (Game1.input); holds the mouse, keyboard and game pad state the host's part sets.
using Microsoft.Xna.Framework.Input;

namespace StardewValley;

public class InputState
{
    private MouseState mouseState;
    private KeyboardState keyboardState;
    private GamePadState gamePadState = GamePadState.Default;

    public MouseState GetMouseState() => this.mouseState;

    public KeyboardState GetKeyboardState() => this.keyboardState;

    public GamePadState GetGamePadState() => this.gamePadState;

    /// <summary>Moves the cursor, keeping the mouse buttons as they are.</summary>
    public void SetMousePosition(int x, int y)
    {
        MouseState m = this.mouseState;
        this.mouseState = new MouseState(x, y, m.ScrollWheelValue, m.LeftButton, m.MiddleButton, m.RightButton, m.XButton1, m.XButton2, m.HorizontalScrollWheelValue);
    }

    /// <summary>Holds the left mouse button down or lets it up, the cursor staying where it is.</summary>
    public void SetLeftButton(bool pressed)
    {
        MouseState m = this.mouseState;
        this.mouseState = new MouseState(m.X, m.Y, m.ScrollWheelValue, pressed ? ButtonState.Pressed : ButtonState.Released, m.MiddleButton, m.RightButton, m.XButton1, m.XButton2, m.HorizontalScrollWheelValue);
    }
}
