// Stand-in for the game (StardewValley): a message shown on the HUD for a few seconds.
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace StardewValley;

public class HUDMessage
{
    public const int newQuest_type = 2;
    public const int error_type = 3;

    public string message;

    public int whatType;

    /// <summary>Milliseconds the message still shows.</summary>
    public float timeLeft = 3500f;

    /// <summary>The item a "received" message is about, if any.</summary>
    public Item? messageSubject;

    public HUDMessage(string message, int whatType)
    {
        this.message = message;
        this.whatType = whatType;
    }

    /// <summary>The message the player gets when items arrive in the backpack.</summary>
    public static HUDMessage ForItemGained(Item item, int count)
    {
        return new HUDMessage($"{item.DisplayName} x{count}", newQuest_type) { messageSubject = item };
    }

    /// <summary>Counts down; true once the message should go.</summary>
    public bool update(GameTime time)
    {
        this.timeLeft -= (float)time.ElapsedGameTime.TotalMilliseconds;
        return this.timeLeft <= 0f;
    }

    /// <summary>Draws the message as the <paramref name="i"/>-th from the bottom left, above the height already used.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void draw(SpriteBatch b, int i, ref int heightUsed)
    {
        const int height = 80;
        var safe = Utility.getSafeArea();
        var box = new Rectangle(safe.Left + 16, safe.Bottom - 112 - heightUsed, 400, height);
        heightUsed += height + 8;
        b.Draw(Game1.staminaRect, box, Color.Wheat * 0.9f);
        if (Game1.smallFont is not null)
            b.DrawString(Game1.smallFont, this.message, new Vector2(box.X + 16, box.Y + 24), Game1.textColor);
    }
}
