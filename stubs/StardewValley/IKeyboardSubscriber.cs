// Stand-in for the game (StardewValley): something that takes typed text (a text box).
namespace StardewValley;

public interface IKeyboardSubscriber
{
    bool Selected { get; set; }

    /// <summary>Text typed while this is the keyboard dispatcher's subscriber ('\b' removes the last character).</summary>
    void ReceiveTextInput(string text);
}
