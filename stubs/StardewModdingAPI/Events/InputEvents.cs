// Stand-in for the game's mod loader (SMAPI): the input events (a button pressed with the cursor's position, the mouse wheel scrolled).
namespace StardewModdingAPI.Events;

public sealed class InputEvents
{
    private readonly EventRaiser raiser;

    internal InputEvents(EventRaiser raiser)
    {
        this.raiser = raiser;
    }

    public event EventHandler<ButtonPressedEventArgs>? ButtonPressed;
    public event EventHandler<MouseWheelScrolledEventArgs>? MouseWheelScrolled;

    public void RaiseButtonPressed(SButton button, ICursorPosition cursor) => this.raiser.Raise(nameof(this.ButtonPressed), this.ButtonPressed, this, new ButtonPressedEventArgs(button, cursor));
    public void RaiseMouseWheelScrolled(int delta) => this.raiser.Raise(nameof(this.MouseWheelScrolled), this.MouseWheelScrolled, this, new MouseWheelScrolledEventArgs(delta));
}

public sealed class ButtonPressedEventArgs : EventArgs
{
    public ButtonPressedEventArgs(SButton button, ICursorPosition cursor)
    {
        this.Button = button;
        this.Cursor = cursor;
    }

    public SButton Button { get; }

    public ICursorPosition Cursor { get; }
}

public sealed class MouseWheelScrolledEventArgs : EventArgs
{
    public MouseWheelScrolledEventArgs(int delta)
    {
        this.Delta = delta;
    }

    /// <summary>How far the wheel turned (positive = up).</summary>
    public int Delta { get; }
}
