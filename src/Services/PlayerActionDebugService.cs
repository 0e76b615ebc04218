/*
 * Loops a four-frame debug animation on the local player: the game's animation system plays the
 * body frames, and the arm frame is swapped at draw time. Start checks that a world is loaded and
 * debug mode is on, then freezes the player. PlayLoop queues a one-shot animation, and each time
 * it finishes the next pass is scheduled. A generation counter makes stale passes exit.
 * BeginFarmerDraw, ReplaceArmSource and EndFarmerDraw must wrap each farmer draw in that order,
 * because they share per-draw state. Stop clears everything and restores the player's CanMove.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace CommercializationOfStardewValley.Services;

public sealed class PlayerActionDebugService
{
    private const int SpriteWidth = 16;
    private const int SpriteHeight = 32;
    private const int BodyColumnsPerRow = 6;
    private const int FarmerSheetColumns = 18;
    private const int FarmerSheetRows = 21;
    private const int DefaultFrameMilliseconds = 200;

    /// <summary>
    /// May be null if the field lookup fails; renderingBaseTexture then stays null and no arm
    /// source is ever replaced.
    /// </summary>
    private static readonly System.Reflection.FieldInfo? FarmerBaseTextureField =
        HarmonyLib.AccessTools.Field(typeof(StardewValley.FarmerRenderer), "baseTexture");

    /// <summary>
    /// Each entry pairs a 1-based body cell with an arm cell. The first entry gives body frame
    /// (3-1)*6+0 = 12 and arm rectangle x=128, y=64.
    /// </summary>
    private static readonly PreviewFrame[] TestFrames =
    {
        new(BodyRowOneBased: 3, BodyColumnOneBased: 1, ArmRowOneBased: 3, ArmColumnOneBased: 9),
        new(BodyRowOneBased: 11, BodyColumnOneBased: 4, ArmRowOneBased: 3, ArmColumnOneBased: 9),
        new(BodyRowOneBased: 3, BodyColumnOneBased: 1, ArmRowOneBased: 7, ArmColumnOneBased: 11),
        new(BodyRowOneBased: 11, BodyColumnOneBased: 4, ArmRowOneBased: 7, ArmColumnOneBased: 11)
    };

    private readonly ServiceHub services;
    private StardewValley.Farmer? previewPlayer;
    private Texture2D? renderingBaseTexture;
    private bool restoreCanMove;
    private bool renderingPreviewPlayer;
    private int currentFrame;
    private int baseFrameDrawCount;
    /// <summary>
    /// Bumped by every Start and Stop. Queued loop passes capture the value and return once it
    /// differs.
    /// </summary>
    private int generation;

    public PlayerActionDebugService(ServiceHub services)
    {
        this.services = services;
    }

    public bool IsActive { get; private set; }

    public void Start(int frameMilliseconds = DefaultFrameMilliseconds)
    {
        if (!StardewModdingAPI.Context.IsWorldReady || StardewValley.Game1.player is null)
        {
            this.services.Monitor.Log(I18n.Get("debug.player_action.world_required"), StardewModdingAPI.LogLevel.Warn);
            return;
        }
        if (!this.services.Config.DebugMode)
        {
            this.services.Monitor.Log(I18n.Get("debug.player_action.debug_required"), StardewModdingAPI.LogLevel.Warn);
            return;
        }

        // Stopping first invalidates any earlier loop and restores CanMove. Without this,
        // restoreCanMove below could record the false left by a previous session.
        this.Stop(showMessage: false);
        this.previewPlayer = StardewValley.Game1.player;
        this.restoreCanMove = this.previewPlayer.CanMove;
        this.currentFrame = 0;
        this.IsActive = true;
        int activeGeneration = ++this.generation;
        this.previewPlayer.Halt();
        this.previewPlayer.CanMove = false;
        // Clamped to 16–5000 ms, while the HUD message shows the requested value. A request of 10
        // plays at 16 ms but reports 10.
        this.PlayLoop(this.previewPlayer, System.Math.Clamp(frameMilliseconds, 16, 5_000), activeGeneration);
        StardewValley.Game1.addHUDMessage(new StardewValley.HUDMessage(I18n.Get("debug.player_action.started", new { frameMilliseconds }), 2));
    }

    public void Stop(bool showMessage = true)
    {
        bool wasActive = this.IsActive;
        StardewValley.Farmer? player = this.previewPlayer;
        this.IsActive = false;
        this.previewPlayer = null;
        this.renderingPreviewPlayer = false;
        this.renderingBaseTexture = null;
        this.baseFrameDrawCount = 0;
        this.currentFrame = 0;
        // Makes any pending PlayLoop call or completion callback from the old session return.
        ++this.generation;
        if (player is not null)
        {
            // Runs before CanMove is restored, so the looping animation is ended on the player
            // being released.
            player.completelyStopAnimatingOrDoingAction();
            player.CanMove = this.restoreCanMove;
        }
        if (showMessage && wasActive && StardewModdingAPI.Context.IsWorldReady)
        {
            StardewValley.Game1.addHUDMessage(new StardewValley.HUDMessage(I18n.Get("debug.player_action.stopped"), 2));
        }
    }

    public void BeginFarmerDraw(StardewValley.Farmer who)
    {
        // Only draws of the preview player enable replacement; every other farmer's draw resets it
        // to false.
        this.renderingPreviewPlayer = this.IsActive && this.previewPlayer is not null && ReferenceEquals(who, this.previewPlayer);
        this.renderingBaseTexture = this.renderingPreviewPlayer
            ? FarmerBaseTextureField?.GetValue(who.FarmerRenderer) as Texture2D
            : null;
        // The counter is per draw call, so each farmer draw counts its base-texture draws from
        // zero.
        this.baseFrameDrawCount = 0;
    }

    public void EndFarmerDraw()
    {
        this.renderingPreviewPlayer = false;
        this.renderingBaseTexture = null;
        this.baseFrameDrawCount = 0;
    }

    public void ReplaceArmSource(Texture2D texture, ref Rectangle? sourceRectangle)
    {
        // Only full 16x32 cells taken from the preview player's base texture are counted; other
        // draws pass through unchanged.
        if (!this.renderingPreviewPlayer || this.renderingBaseTexture is null || !ReferenceEquals(texture, this.renderingBaseTexture)
            || sourceRectangle is not { Width: SpriteWidth, Height: SpriteHeight })
        {
            return;
        }

        this.baseFrameDrawCount++;
        // Only the second matching draw within one farmer draw gets the arm cell; the first and
        // any later ones keep their source.
        if (this.baseFrameDrawCount != 2)
        {
            return;
        }

        // currentFrame is set by each animation frame's start behavior, so the arm cell tracks the
        // body frame on screen.
        PreviewFrame frame = TestFrames[this.currentFrame];
        sourceRectangle = GetFarmerSheetCell(frame.ArmRowOneBased, frame.ArmColumnOneBased);
    }

    private void PlayLoop(StardewValley.Farmer who, int frameMilliseconds, int activeGeneration)
    {
        // Exits if the service was stopped or restarted, or if the preview player changed.
        if (!this.IsActive || this.generation != activeGeneration || this.previewPlayer is null || !ReferenceEquals(who, this.previewPlayer))
        {
            return;
        }

        StardewValley.FarmerSprite.AnimationFrame[] frames = new StardewValley.FarmerSprite.AnimationFrame[TestFrames.Length];
        for (int index = 0; index < TestFrames.Length; ++index)
        {
            // A per-iteration copy is needed because a for-loop variable is shared by all lambdas
            // and would end as 4, past the array.
            int frameIndex = index;
            PreviewFrame frame = TestFrames[index];
            frames[index] = new StardewValley.FarmerSprite.AnimationFrame(GetBodyFrameIndex(frame.BodyRowOneBased, frame.BodyColumnOneBased), frameMilliseconds)
            {
                frameStartBehavior = (StardewValley.Farmer _) => this.currentFrame = frameIndex
            };
        }

        who.FarmerSprite.animateOnce(frames, farmer =>
        {
            if (!this.IsActive || this.generation != activeGeneration)
            {
                return;
            }
            // The next pass runs only if the same session is still active when the animation ends.
            StardewValley.Game1.delayedActions.Add(new StardewValley.DelayedAction(1, () => this.PlayLoop(farmer, frameMilliseconds, activeGeneration)));
        });
    }

    /// <summary>
    /// Row-major index with six body frames per row; row 11, column 4 gives 10*6+3 = 63.
    /// </summary>
    private static int GetBodyFrameIndex(int rowOneBased, int columnOneBased)
    {
        if (rowOneBased is < 1 or > FarmerSheetRows)
        {
            throw new System.ArgumentOutOfRangeException(nameof(rowOneBased));
        }
        if (columnOneBased is < 1 or > BodyColumnsPerRow)
        {
            throw new System.ArgumentOutOfRangeException(nameof(columnOneBased));
        }
        return (rowOneBased - 1) * BodyColumnsPerRow + (columnOneBased - 1);
    }

    /// <summary>
    /// Pixel rectangle on the 18x21 grid of 16x32 cells; row 7, column 11 gives (160, 192, 16, 32).
    /// </summary>
    private static Rectangle GetFarmerSheetCell(int rowOneBased, int columnOneBased)
    {
        if (rowOneBased is < 1 or > FarmerSheetRows)
        {
            throw new System.ArgumentOutOfRangeException(nameof(rowOneBased));
        }
        if (columnOneBased is < 1 or > FarmerSheetColumns)
        {
            throw new System.ArgumentOutOfRangeException(nameof(columnOneBased));
        }
        return new Rectangle((columnOneBased - 1) * SpriteWidth, (rowOneBased - 1) * SpriteHeight, SpriteWidth, SpriteHeight);
    }

    /// <summary>
    /// All four coordinates are 1-based and are checked against the sheet bounds when converted.
    /// </summary>
    private readonly record struct PreviewFrame(int BodyRowOneBased, int BodyColumnOneBased, int ArmRowOneBased, int ArmColumnOneBased);
}
