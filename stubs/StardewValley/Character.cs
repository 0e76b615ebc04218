// Stand-in for the game (StardewValley): a character placed in a location (position, facing, sprite, movement).
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Netcode;
using StardewValley.Pathfinding;

namespace StardewValley;

public class Character
{
    /// <summary>Position in pixels (the top-left of the character's tile-sized box).</summary>
    public readonly NetVector2 position = new();

    /// <summary>0 up, 1 right, 2 down, 3 left.</summary>
    public readonly NetInt facingDirection = new(2);

    public readonly NetBool swimming = new(false);

    /// <summary>Data mods keep on the character.</summary>
    public readonly ModDataDictionary modData = new();

    /// <summary>The path the character is walking, if any.</summary>
    public PathFindController? controller;

    /// <summary>The location the character is in.</summary>
    public GameLocation? currentLocation;

    public AnimatedSprite Sprite = new();

    /// <summary>Pixels per movement step.</summary>
    public int speed = 2;

    public float addedSpeed;

    public float xVelocity;

    public float yVelocity;

    public bool farmerPassesThrough;

    public bool willDestroyObjectsUnderfoot = true;

    /// <summary>The emote being shown (-1 none) and how long it still shows.</summary>
    public int CurrentEmote = -1;

    private int emoteMillisecondsLeft;
    private bool movingUp;
    private bool movingDown;
    private bool movingLeft;
    private bool movingRight;

    public virtual string Name { get; set; } = string.Empty;

    public virtual string displayName { get; set; } = string.Empty;

    public Vector2 Position
    {
        get => this.position.Value;
        set => this.position.Value = value;
    }

    public int FacingDirection
    {
        get => this.facingDirection.Value;
        set => this.facingDirection.Value = value;
    }

    /// <summary>The tile under the character's centre.</summary>
    public Point TilePoint => new(this.StandingPixel.X / 64, this.StandingPixel.Y / 64);

    public Vector2 Tile => new(this.TilePoint.X, this.TilePoint.Y);

    /// <summary>The pixel at the centre of the character's box.</summary>
    public Point StandingPixel => this.GetBoundingBox().Center;

    public bool IsEmoting => this.CurrentEmote >= 0;

    /// <summary>The character's collision box: a tile-sized box at its position, slightly inset.</summary>
    public virtual Rectangle GetBoundingBox()
    {
        Vector2 at = this.Position;
        return new Rectangle((int)at.X + 8, (int)at.Y + 16, 48, 32);
    }

    public Vector2 getStandingPosition()
    {
        Point pixel = this.StandingPixel;
        return new Vector2(pixel.X, pixel.Y);
    }

    /// <summary>The position on screen for a viewport.</summary>
    public Vector2 getLocalPosition(xTile.Dimensions.Rectangle viewport)
    {
        Vector2 at = this.Position;
        return new Vector2(at.X - viewport.X, at.Y - viewport.Y);
    }

    /// <summary>Puts the character on a tile.</summary>
    public void setTileLocation(Vector2 tileLocation)
    {
        this.Position = tileLocation * 64f;
    }

    public virtual void faceDirection(int direction)
    {
        if (direction < 0)
            return;
        this.FacingDirection = direction % 4;
        this.Sprite?.faceDirection(this.FacingDirection);
    }

    /// <summary>Faces toward a pixel position, along the axis with the larger distance.</summary>
    public void faceGeneralDirection(Vector2 target, int yOffset = 0, bool opposite = false, bool useTileCalculations = true)
    {
        Vector2 from = this.getStandingPosition();
        float dx = target.X - from.X;
        float dy = target.Y - from.Y - yOffset;
        int direction = Math.Abs(dx) > Math.Abs(dy) ? (dx > 0 ? 1 : 3) : (dy > 0 ? 2 : 0);
        this.faceDirection(opposite ? (direction + 2) % 4 : direction);
    }

    public void SetMovingUp(bool b) => this.movingUp = b;

    public void SetMovingDown(bool b) => this.movingDown = b;

    public void SetMovingLeft(bool b) => this.movingLeft = b;

    public void SetMovingRight(bool b) => this.movingRight = b;

    public bool isMoving() => this.movingUp || this.movingDown || this.movingLeft || this.movingRight;

    /// <summary>Stops moving.</summary>
    public virtual void Halt()
    {
        this.movingUp = this.movingDown = this.movingLeft = this.movingRight = false;
        this.xVelocity = 0f;
        this.yVelocity = 0f;
    }

    /// <summary>The box the character would have after one step in a direction.</summary>
    public virtual Rectangle nextPosition(int direction)
    {
        Rectangle box = this.GetBoundingBox();
        int step = this.speed + (int)this.addedSpeed;
        switch (direction)
        {
            case 0: box.Y -= step; break;
            case 1: box.X += step; break;
            case 2: box.Y += step; break;
            case 3: box.X -= step; break;
        }

        return box;
    }

    /// <summary>Takes one step in each direction the character is moving, unless the location blocks it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void MovePosition(GameTime time, xTile.Dimensions.Rectangle viewport, GameLocation currentLocation)
    {
        int step = Math.Max(0, this.speed + (int)this.addedSpeed);
        (bool moving, int direction, Vector2 delta)[] moves =
        {
            (this.movingUp, 0, new Vector2(0, -step)),
            (this.movingRight, 1, new Vector2(step, 0)),
            (this.movingDown, 2, new Vector2(0, step)),
            (this.movingLeft, 3, new Vector2(-step, 0)),
        };
        foreach (var move in moves)
        {
            if (!move.moving)
                continue;
            Rectangle next = this.nextPosition(move.direction);
            if (currentLocation is null || !currentLocation.isCollidingPosition(next, viewport, false, 0, false, this, false, false, false, false))
            {
                this.Position += move.delta;
                this.faceDirection(move.direction);
            }
        }
    }

    /// <summary>Shows an emote for a while.</summary>
    public virtual void doEmote(int whichEmote, bool playSound = true, bool nextEventCommand = true)
    {
        this.CurrentEmote = whichEmote;
        this.emoteMillisecondsLeft = 1500;
        if (playSound)
            this.currentLocation?.playSound("dwop");
    }

    /// <summary>A character another player controls follows its synchronized position; here only its animation runs.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void updateSlaveAnimation(GameTime time)
    {
        this.Sprite?.animateOnce(time);
    }

    /// <summary>One update: the walked path (or the moving directions), the emote timer and the sprite animation.</summary>
    public virtual void update(GameTime time, GameLocation location)
    {
        this.currentLocation = location;
        if (this.controller is not null && this.controller.update(time))
            this.controller = null;
        else if (this.controller is null && this.isMoving())
            this.MovePosition(time, Game1.viewport, location);

        if (this.emoteMillisecondsLeft > 0)
        {
            this.emoteMillisecondsLeft -= (int)time.ElapsedGameTime.TotalMilliseconds;
            if (this.emoteMillisecondsLeft <= 0)
                this.CurrentEmote = -1;
        }

        this.Sprite?.animateOnce(time);
    }
}
