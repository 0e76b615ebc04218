// Stand-in for the game (StardewValley): a character's sprite sheet, its current frame and a running animation.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Netcode;

namespace StardewValley;

public class AnimatedSprite
{
    public delegate void endOfAnimationBehavior(Farmer who);

    /// <summary>The asset the sheet is loaded from.</summary>
    public readonly NetString textureName = new();

    /// <summary>An asset drawn instead of <see cref="textureName"/>, if set.</summary>
    public string? overrideTextureName;

    public Texture2D? spriteTexture;

    public int currentFrame;

    public int SpriteWidth;

    public int SpriteHeight;

    /// <summary>The running animation repeats.</summary>
    public bool loop = true;

    private int frameIndex;
    private double frameElapsed;

    public AnimatedSprite()
    {
    }

    public AnimatedSprite(string textureName, int currentFrame, int spriteWidth, int spriteHeight)
    {
        this.textureName.Value = textureName;
        this.currentFrame = currentFrame;
        this.SpriteWidth = spriteWidth;
        this.SpriteHeight = spriteHeight;
    }

    /// <summary>The running animation's frames, or null when none runs.</summary>
    public List<FarmerSprite.AnimationFrame>? CurrentAnimation { get; set; }

    /// <summary>The sheet, loaded from the game's content on first use.</summary>
    public Texture2D Texture
    {
        get
        {
            if (this.spriteTexture is null)
            {
                string asset = this.overrideTextureName ?? this.textureName.Value ?? string.Empty;
                this.spriteTexture = Game1.content.Load<Texture2D>(asset);
            }

            return this.spriteTexture;
        }
    }

    /// <summary>The current frame's area of the sheet.</summary>
    public virtual Rectangle SourceRect
    {
        get
        {
            int width = Math.Max(1, this.SpriteWidth);
            int height = Math.Max(1, this.SpriteHeight);
            int perRow = this.spriteTexture is null ? 4 : Math.Max(1, this.spriteTexture.Width / width);
            return new Rectangle(this.currentFrame % perRow * width, this.currentFrame / perRow * height, width, height);
        }
    }

    /// <summary>Adds a frame to the running animation (starting one if none runs).</summary>
    public void AddFrame(FarmerSprite.AnimationFrame frame)
    {
        this.CurrentAnimation ??= new List<FarmerSprite.AnimationFrame>();
        if (this.CurrentAnimation.Count == 0)
        {
            this.frameIndex = 0;
            this.frameElapsed = 0;
            this.currentFrame = frame.frame;
        }

        this.CurrentAnimation.Add(frame);
    }

    public void ClearAnimation()
    {
        this.CurrentAnimation = null;
        this.frameIndex = 0;
        this.frameElapsed = 0;
    }

    public void StopAnimation()
    {
        this.ClearAnimation();
    }

    /// <summary>Shows the standing frame of a facing (0 up, 1 right, 2 down, 3 left: one row of four frames each).</summary>
    public void faceDirection(int direction)
    {
        int row = direction switch { 0 => 2, 1 => 1, 3 => 3, _ => 0 };
        this.currentFrame = row * 4;
    }

    /// <summary>Advances the running animation by the elapsed time. Returns true when a non-looping animation ended.</summary>
    public virtual bool animateOnce(GameTime time)
    {
        if (this.CurrentAnimation is not { Count: > 0 } frames)
            return false;
        this.frameElapsed += time.ElapsedGameTime.TotalMilliseconds;
        while (this.frameElapsed >= Math.Max(1, frames[this.frameIndex].milliseconds))
        {
            this.frameElapsed -= Math.Max(1, frames[this.frameIndex].milliseconds);
            this.frameIndex++;
            if (this.frameIndex >= frames.Count)
            {
                if (!this.loop)
                {
                    this.ClearAnimation();
                    return true;
                }

                this.frameIndex = 0;
            }

            this.currentFrame = frames[this.frameIndex].frame;
        }

        return false;
    }
}
