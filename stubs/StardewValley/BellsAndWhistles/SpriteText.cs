// Stand-in for the game (StardewValley): the game's large title text on a scroll background, measured and drawn with Game1.dialogueFont.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewValley.Menus;

namespace StardewValley.BellsAndWhistles;

public static class SpriteText
{
    public enum ScrollTextAlignment
    {
        Left,
        Center,
        Right,
    }

    public static int getWidthOfString(string s, int widthConstraint = 999999)
    {
        if (string.IsNullOrEmpty(s))
            return 0;
        return (int)Math.Min(widthConstraint, Game1.dialogueFont.MeasureString(s).X);
    }

    private static int getHeightOfString(string s)
    {
        return (int)Game1.dialogueFont.MeasureString(string.IsNullOrEmpty(s) ? " " : s).Y;
    }

    /// <summary>Draws the text on a scroll: a box as wide as the text (or the placeholder text), the text placed by the alignment.</summary>
    public static void drawStringWithScrollBackground(
        SpriteBatch b,
        string s,
        int x,
        int y,
        string placeHolderWidthText = "",
        float alpha = 1f,
        Color? color = null,
        ScrollTextAlignment scroll_text_alignment = ScrollTextAlignment.Left)
    {
        int textWidth = getWidthOfString(s);
        int scrollWidth = string.IsNullOrEmpty(placeHolderWidthText) ? textWidth : Math.Max(textWidth, getWidthOfString(placeHolderWidthText));
        int height = getHeightOfString(s);
        IClickableMenu.drawTextureBox(b, x - 28, y - 20, scrollWidth + 56, height + 40, Color.White * alpha);
        int textX = scroll_text_alignment switch
        {
            ScrollTextAlignment.Center => x + (scrollWidth - textWidth) / 2,
            ScrollTextAlignment.Right => x + scrollWidth - textWidth,
            _ => x,
        };
        b.DrawString(Game1.dialogueFont, s ?? "", new Vector2(textX, y), (color ?? Game1.textColor) * alpha);
    }
}
