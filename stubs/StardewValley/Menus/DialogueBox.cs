// Stand-in for the game (StardewValley): the box that shows a character's line or a plain message (opened by Game1.drawDialogue, DrawDialogue, drawObjectDialogue and questions); a click or the menu key closes it.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace StardewValley.Menus;

public class DialogueBox : IClickableMenu
{
    /// <summary>The character's line shown, if any.</summary>
    public readonly Dialogue? characterDialogue;

    /// <summary>The text shown.</summary>
    public readonly string message = "";

    public DialogueBox(Dialogue dialogue)
        : this()
    {
        this.characterDialogue = dialogue;
        this.message = dialogue.dialogueText ?? "";
    }

    /// <summary>Shows the character's next line (taken off its current dialogue).</summary>
    public DialogueBox(NPC speaker)
        : this()
    {
        if (speaker.CurrentDialogue.TryPop(out Dialogue? dialogue))
        {
            this.characterDialogue = dialogue;
            this.message = dialogue.dialogueText ?? "";
        }
    }

    public DialogueBox(string message)
        : this()
    {
        this.message = message ?? "";
    }

    private DialogueBox()
        : base(Game1.uiViewport.Width / 2 - 600, Game1.uiViewport.Height - 320, 1200, 288)
    {
    }

    public override void receiveLeftClick(int x, int y, bool playSound = true)
    {
        this.exitThisMenu(playSound);
    }

    public override void draw(SpriteBatch b)
    {
        drawTextureBox(b, this.xPositionOnScreen, this.yPositionOnScreen, this.width, this.height, Color.White);
        int y = this.yPositionOnScreen + 32;
        string? speakerName = this.characterDialogue?.speaker?.displayName;
        if (!string.IsNullOrEmpty(speakerName))
        {
            b.DrawString(Game1.dialogueFont, speakerName, new Vector2(this.xPositionOnScreen + 32, y), Game1.textColor);
            y += Game1.dialogueFont.LineSpacing + 8;
        }

        b.DrawString(Game1.dialogueFont, Game1.parseText(this.message, Game1.dialogueFont, this.width - 64), new Vector2(this.xPositionOnScreen + 32, y), Game1.textColor);
        this.drawMouse(b);
    }

    protected override void cleanupBeforeExit()
    {
        Game1.dialogueUp = false;
    }
}
