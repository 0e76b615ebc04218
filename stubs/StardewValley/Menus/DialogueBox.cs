// Stand-in for the game (StardewValley): the box that shows a character's line or a plain message (opened by Game1.drawDialogue, DrawDialogue, drawObjectDialogue), where a click or the menu key closes it, or a question (GameLocation.createQuestionDialogue), whose answers are listed under it and a click on one answers it.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace StardewValley.Menus;

public class DialogueBox : IClickableMenu
{
    /// <summary>The character's line shown, if any.</summary>
    public readonly Dialogue? characterDialogue;

    /// <summary>The text shown.</summary>
    public readonly string message = "";

    /// <summary>The answers of a question and where each is shown; empty for a line or a message.</summary>
    public readonly List<(Response Response, Rectangle Bounds)> responses = new();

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

    /// <summary>
    /// A question: the box grows upward from its bottom edge so the question's text and, under it, one row for each
    /// answer fit (the last row ends 32 pixels above the box's bottom).
    /// </summary>
    public DialogueBox(string question, Response[] responses)
        : this(question)
    {
        int rowHeight = Game1.dialogueFont.LineSpacing + 16;
        int textHeight = (int)Game1.dialogueFont.MeasureString(Game1.parseText(this.message, Game1.dialogueFont, this.width - 64)).Y;
        int bottom = this.yPositionOnScreen + this.height;
        this.height = Math.Max(this.height, 32 + textHeight + 16 + responses.Length * rowHeight + 32);
        this.yPositionOnScreen = bottom - this.height;
        for (int i = 0; i < responses.Length; i++)
            this.responses.Add((responses[i], new Rectangle(this.xPositionOnScreen + 32, bottom - 32 - (responses.Length - i) * rowHeight, this.width - 64, rowHeight)));
    }

    private DialogueBox()
        : base(Game1.uiViewport.Width / 2 - 600, Game1.uiViewport.Height - 320, 1200, 288)
    {
    }

    /// <summary>A line or a message closes on a click; a question is answered by a click on one of its answers (the location's answerDialogue).</summary>
    public override void receiveLeftClick(int x, int y, bool playSound = true)
    {
        if (this.responses.Count == 0)
        {
            this.exitThisMenu(playSound);
            return;
        }

        foreach ((Response response, Rectangle bounds) in this.responses)
        {
            if (bounds.Contains(x, y))
            {
                Game1.currentLocation.answerDialogue(response);
                return;
            }
        }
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
        foreach ((Response response, Rectangle bounds) in this.responses)
            b.DrawString(Game1.dialogueFont, response.responseText, new Vector2(bounds.X, bounds.Y + 8), Game1.textColor);
        this.drawMouse(b);
    }

    protected override void cleanupBeforeExit()
    {
        Game1.dialogueUp = false;
    }
}
