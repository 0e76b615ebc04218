// Stand-in for the game (StardewValley): the chat box (Game1.chatBox); keeps the messages added to it (each printed as "[chat] TEXT", since the placeholder fonts draw blanks) and draws the latest at the screen's lower left.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace StardewValley.Menus;

public class ChatBox : IClickableMenu
{
    private const int VisibleMessages = 10;

    /// <summary>Every message added, oldest first.</summary>
    public readonly List<(string Text, Color Color)> messages = new();

    public void addMessage(string message, Color color)
    {
        this.messages.Add((message, color));
        Console.WriteLine($"[chat] {message}");
    }

    public override void draw(SpriteBatch b)
    {
        int lineHeight = Game1.smallFont.LineSpacing;
        int y = Game1.uiViewport.Height - 64 - lineHeight * Math.Min(VisibleMessages, this.messages.Count);
        foreach ((string text, Color color) in this.messages.Skip(Math.Max(0, this.messages.Count - VisibleMessages)))
        {
            b.DrawString(Game1.smallFont, text, new Vector2(16, y), color);
            y += lineHeight;
        }
    }
}
