// Stand-in for the game (StardewValley): a one-line text box; the keyboard dispatcher's subscriber receives typed text.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace StardewValley.Menus;

public class TextBox : IKeyboardSubscriber
{
    private readonly Texture2D? textBoxTexture;
    private readonly SpriteFont font;
    private string text = "";

    public TextBox(Texture2D? textBoxTexture, Texture2D? caretTexture, SpriteFont font, Color textColor)
    {
        this.textBoxTexture = textBoxTexture;
        this.font = font;
        this.TextColor = textColor;
    }

    public int X { get; set; }

    public int Y { get; set; }

    public int Width { get; set; } = 192;

    public int Height { get; set; } = 48;

    public Color TextColor { get; set; }

    public bool Selected { get; set; }

    public string Text
    {
        get => this.text;
        set => this.text = value ?? "";
    }

    /// <summary>Makes this box the one typed text goes to.</summary>
    public void SelectMe()
    {
        this.Selected = true;
        Game1.keyboardDispatcher.Subscriber = this;
    }

    public void ReceiveTextInput(string text)
    {
        foreach (char c in text)
        {
            if (c == '\b')
            {
                if (this.text.Length > 0)
                    this.text = this.text[..^1];
            }
            else if (!char.IsControl(c))
            {
                this.text += c;
            }
        }
    }

    /// <summary>Draws the box and its text, clipped on the left when it is wider than the box; a caret while selected.</summary>
    public void Draw(SpriteBatch spriteBatch, bool drawShadow = true)
    {
        if (this.textBoxTexture is not null)
            spriteBatch.Draw(this.textBoxTexture, new Rectangle(this.X, this.Y, this.Width, this.Height), Color.White);

        string shown = this.text;
        while (shown.Length > 0 && this.font.MeasureString(shown).X > this.Width - 24)
            shown = shown[1..];
        Vector2 size = this.font.MeasureString(shown.Length == 0 ? " " : shown);
        var position = new Vector2(this.X + 12, this.Y + (this.Height - size.Y) / 2f);
        spriteBatch.DrawString(this.font, shown, position, this.TextColor);
        if (this.Selected)
            spriteBatch.Draw(Game1.staminaRect, new Rectangle((int)(position.X + this.font.MeasureString(shown).X) + 2, (int)position.Y, 4, (int)size.Y), this.TextColor);
    }
}
