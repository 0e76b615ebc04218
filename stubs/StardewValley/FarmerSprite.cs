// Stand-in for the game (StardewValley): the player's sprite and its animation frames.
using Microsoft.Xna.Framework;

namespace StardewValley;

public class FarmerSprite : AnimatedSprite
{
    /// <summary>One frame of an animation: a sheet frame shown for some milliseconds.</summary>
    public struct AnimationFrame
    {
        public int frame;
        public int milliseconds;
        public int positionOffset;
        public int xOffset;
        public int armOffset;
        public bool secondaryArm;
        public bool flip;
        public AnimatedSprite.endOfAnimationBehavior? frameStartBehavior;
        public AnimatedSprite.endOfAnimationBehavior? frameEndBehavior;

        public AnimationFrame(int frame, int milliseconds)
            : this(frame, milliseconds, false, false)
        {
        }

        public AnimationFrame(int frame, int milliseconds, bool secondaryArm, bool flip, AnimatedSprite.endOfAnimationBehavior? frameBehavior = null, bool behaviorAtEndOfFrame = false)
        {
            this.frame = frame;
            this.milliseconds = milliseconds;
            this.positionOffset = 0;
            this.xOffset = 0;
            this.armOffset = 0;
            this.secondaryArm = secondaryArm;
            this.flip = flip;
            this.frameStartBehavior = behaviorAtEndOfFrame ? null : frameBehavior;
            this.frameEndBehavior = behaviorAtEndOfFrame ? frameBehavior : null;
        }
    }

    private Farmer? owner;
    private AnimatedSprite.endOfAnimationBehavior? endOfAnimation;
    private int onceIndex;
    private double onceElapsed;

    public FarmerSprite()
        : base("Characters\\Farmer", 0, 16, 32)
    {
    }

    /// <summary>Holds the current frame while a single animation plays.</summary>
    public bool PauseForSingleAnimation { get; set; }

    internal void SetOwner(Farmer farmer) => this.owner = farmer;

    /// <summary>Plays the frames once, running each frame's behavior and then <paramref name="endOfBehaviorFunction"/>.</summary>
    public void animateOnce(AnimationFrame[] animation, AnimatedSprite.endOfAnimationBehavior? endOfBehaviorFunction = null)
    {
        this.ClearAnimation();
        this.CurrentAnimation = animation.ToList();
        this.loop = false;
        this.endOfAnimation = endOfBehaviorFunction;
        this.onceIndex = 0;
        this.onceElapsed = 0;
        this.PauseForSingleAnimation = true;
        if (animation.Length > 0)
        {
            this.currentFrame = animation[0].frame;
            if (this.owner is not null)
                animation[0].frameStartBehavior?.Invoke(this.owner);
        }
    }

    /// <summary>Advances a single animation by the elapsed time.</summary>
    public override bool animateOnce(GameTime time)
    {
        if (this.CurrentAnimation is not { Count: > 0 } frames || this.loop)
            return base.animateOnce(time);

        this.onceElapsed += time.ElapsedGameTime.TotalMilliseconds;
        while (this.CurrentAnimation is not null && this.onceElapsed >= Math.Max(1, frames[this.onceIndex].milliseconds))
        {
            this.onceElapsed -= Math.Max(1, frames[this.onceIndex].milliseconds);
            if (this.owner is not null)
                frames[this.onceIndex].frameEndBehavior?.Invoke(this.owner);
            this.onceIndex++;
            if (this.onceIndex >= frames.Count)
            {
                var end = this.endOfAnimation;
                this.endOfAnimation = null;
                this.ClearAnimation();
                this.PauseForSingleAnimation = false;
                if (this.owner is not null)
                    end?.Invoke(this.owner);
                return true;
            }

            this.currentFrame = frames[this.onceIndex].frame;
            if (this.owner is not null)
                frames[this.onceIndex].frameStartBehavior?.Invoke(this.owner);
        }

        return false;
    }
}
