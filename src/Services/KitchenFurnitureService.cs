using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using CommercializationOfStardewValley.Models;
using CommercializationOfStardewValley.UI;
using HarmonyLib;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using StardewModdingAPI;
using StardewValley;
using StardewValley.Menus;
using StardewValley.Network;
using StardewValley.Objects;
using StardewValley.Tools;
using SObject = StardewValley.Object;

namespace CommercializationOfStardewValley.Services;

/// <summary>
/// One instance holds every texture, sound and runtime table for the kitchen feature, so the
/// instance must outlive all calls that read those caches. InvalidateContentCaches rebuilds them
/// when content reloads.
/// </summary>
public sealed class KitchenFurnitureService
{
    /// <summary>
    /// Gives access to the mod helper, the log monitor, and the store, restaurant and gift-box
    /// services used for item snapshots, value tags and serving.
    /// </summary>
    private readonly ServiceHub services;

    /// <summary>
    /// Qualified IDs use the game's type prefixes, (O) object, (T) tool and (BC) big craftable.
    /// Every comparison against them in this class ignores case.
    /// </summary>
    public const string PlateQualifiedItemId = "(O)bratelio.COS.Plate";
    public const string DirtyPlateQualifiedItemId = "(O)bratelio.COS.DirtyPlate";
    public const string KnifeQualifiedItemId = "(T)bratelio.COS.Knife";
    public const string SpatulaQualifiedItemId = "(T)bratelio.COS.Spatula";
    public const string PotQualifiedItemId = "(T)bratelio.COS.Pot";
    public const string DishRackQualifiedItemId = "(BC)bratelio.COS.DishRack";
    public const string SinkQualifiedItemId = "(BC)bratelio.COS.Sink";
    public const string PrepStationQualifiedItemId = "(BC)bratelio.COS.PrepStation";
    public const string SemiAutoSinkQualifiedItemId = "(BC)bratelio.COS.SemiAutoSink";
    public const string SemiAutoPrepStationQualifiedItemId = "(BC)bratelio.COS.SemiAutoPrepStation";
    public const string GasStoveQualifiedItemId = "(BC)bratelio.COS.GasStove";
    public const string KitchenWasteBinQualifiedItemId = "(BC)bratelio.COS.KitchenWasteBin";
    /// <summary>
    /// Keys in the objects' modData, which the game saves with the object. This is why the flags
    /// and progress values in this class are plain strings.
    /// </summary>
    private const string DishRackPlateCountKey = "bratelio.COS.Kitchen.DishRackPlateCount";
    private const string SinkActiveKey = "bratelio.COS.Kitchen.SinkActive";
    private const string SinkProgressKey = "bratelio.COS.Kitchen.SinkProgress";
    /// <summary>
    /// Holds the UniqueMultiplayerID of the farmer currently washing, written with the invariant
    /// culture. IsSinkOwnedBy and the busy check parse it back the same way.
    /// </summary>
    private const string SinkActivePlayerKey = "bratelio.COS.Kitchen.SinkActivePlayer";
    private const string PrepProgressKey = "bratelio.COS.Kitchen.PrepProgress";
    private const string GasStoveActiveKey = "bratelio.COS.Kitchen.GasStoveActive";
    /// <summary>
    /// Stores the remaining ignition time as a round-trip ("R") double string, so a partial frame
    /// carries over exactly between updates.
    /// </summary>
    private const string GasStoveIgnitionRemainingKey = "bratelio.COS.Kitchen.GasStoveIgnitionRemainingMs";
    /// <summary>
    /// Incremented each time ignition starts. The audio code compares it with its last seen value
    /// so the ignition sound plays once per ignition, not every frame.
    /// </summary>
    private const string GasStoveIgnitionRevisionKey = "bratelio.COS.Kitchen.GasStoveIgnitionRevision";
    /// <summary>
    /// Used both as the one-second ignition length and as the milliseconds-per-second divisor in
    /// AdvanceSinkWash. Changing it also changes sink washing speed.
    /// </summary>
    private const double GasStoveIgnitionDurationMilliseconds = 1000d;
    /// <summary>
    /// Equals int.MaxValue, which in practice keeps the burner and cooking loops repeating until
    /// they are stopped.
    /// </summary>
    private const int ContinuousKitchenAudioLoopCount = 2147483647;
    private const float SpatulaVolumeScale = 0.4f;
    /// <summary>
    /// This key holds the pot's visual state, which is one of empty, food or burnt. Unknown values
    /// are read back as empty by NormalizePotState.
    /// </summary>
    public const string PotStateModDataKey = "bratelio.COS.Kitchen.PotState";
    /// <summary>
    /// The legacy record is read only when the current key is missing. WritePotCookingState always
    /// deletes it, so a pot migrates the first time its record is written.
    /// </summary>
    private const string LegacyPotCookingStateModDataKey = "bratelio.COS.Kitchen.PotCookingStateV1";
    private const string PotCookingStateModDataKey = "bratelio.COS.Kitchen.PotCookingStateV2";
    private const string EmptyPotState = "empty";
    private const string FoodPotState = "food";
    private const string BurntPotState = "burnt";
    /// <summary>
    /// A record loaded with a lower version is treated as migrated, so its recipe match is resolved
    /// again and an out-of-date output may be discarded.
    /// </summary>
    private const int PotCookingStateVersion = 3;
    /// <summary>
    /// A toss runs 560 ms for the first ingredient plus 90 ms for each further one. Three
    /// ingredients, for example, give 560 + 2 × 90 = 740 ms.
    /// </summary>
    private const int TossIngredientDelayMilliseconds = 90;
    private const int TossIngredientFlightMilliseconds = 560;
    private const int TossMaximumHeightPixels = 32;
    /// <summary>
    /// World-pixel and sprite-pixel offsets that place ingredient sprites over the pot. Anchors one
    /// and two are used for alternating ingredients, which produces two stacks.
    /// </summary>
    private const int PotIngredientWorldOffsetX = -13;
    private const int PotIngredientWorldOffsetY = -26;
    private const int PotIngredientStackAnchorOneX = 6;
    private const int PotIngredientStackAnchorOneY = 7;
    private const int PotIngredientStackAnchorTwoX = 9;
    private const int PotIngredientStackAnchorTwoY = 6;
    private const int StoveSmokeOriginalBaseAnchorY = 5;
    private const int PotIngredientDrawHalfSize = 16;
    private const string WashedValueTagId = "washed";
    private const string ChoppedValueTagId = "chopped";
    /// <summary>
    /// The cooking bar spans 90 progress units. The HUD scales each unit by 1.5, and 90 × 1.5 = 135
    /// pixels, which matches the 45-pixel source track at ×3.
    /// </summary>
    private const int CookingProgressWidth = 90;
    private const int CookingProgressHeight = 4;
    /// <summary>
    /// Passive cooking adds one unit every 200 ms, so a full 90-unit bar takes 18 seconds of stove
    /// time.
    /// </summary>
    private const int CookingProgressIntervalMilliseconds = 200;
    /// <summary>
    /// The yellow (raw) region is 50–67 units wide and the green (done) region is at least 20. At
    /// least one red (burnt) unit must remain after them and the two divider units.
    /// </summary>
    private const int MinimumCookingYellowWidth = 50;
    private const int MaximumCookingYellowWidth = 67;
    private const int MinimumCookingGreenWidth = 20;
    private const int MinimumCookingRedWidth = 1;
    /// <summary>
    /// Each spatula toss adds a random 5–10 units once the toss finishes.
    /// </summary>
    private const int MinimumSpatulaProgress = 5;
    private const int MaximumSpatulaProgress = 10;
    /// <summary>
    /// Adding an ingredient to a pot that already has some removes 30 units of progress, floored at
    /// zero.
    /// </summary>
    private const int AddedIngredientProgressPenalty = 30;
    /// <summary>
    /// A progress value within ±2 units of either green boundary counts as a perfect judgement.
    /// </summary>
    private const int PerfectJudgementTolerance = 2;
    /// <summary>
    /// Both rectangles are in source-art pixels of the 51×40 HUD image and are scaled ×3 when used.
    /// </summary>
    private static readonly Rectangle CookingHudProgressSourceBounds = new(3, 3, 45, 2);
    private static readonly Rectangle CookingHudItemSourceBounds = new(7, 15, 16, 16);
    private static readonly Color CookingColor = new(255, 255, 0);
    private static readonly Color CompleteColor = new(185, 255, 110);
    private static readonly Color BurntColor = new(255, 77, 79);
    private static readonly Color PerfectDividerColor = new(133, 54, 5);
    private static readonly Color CookingProgressBackgroundColor = new(91, 43, 42);
    private const int CookingHudSourceWidth = 51;
    private const int CookingHudSourceHeight = 40;
    private const int CookingHudScale = 3;
    private const float CookingHudRenderScale = 1.5f;
    private const float KitchenHudStatusTextScale = 0.5f;
    /// <summary>
    /// The HUD renders at 153×120 screen pixels, which is 51×40 scaled by 3.
    /// </summary>
    private const int CookingHudWidth = CookingHudSourceWidth * CookingHudScale;
    private const int CookingHudHeight = CookingHudSourceHeight * CookingHudScale;
    private const int CookingHudGap = 0;
    private const int CookingHudVerticalOffset = 8;
    /// <summary>
    /// Unfilled track segments are blended 42% toward their region colour over the art, so the
    /// coloured zones show before progress reaches them.
    /// </summary>
    private const float CookingProgressTrackTint = 0.42f;
    /// <summary>
    /// The rack art has one 16-pixel-wide frame per plate count from 0 to 4, so the count doubles
    /// as the frame index.
    /// </summary>
    private const int DishRackCapacity = 4;
    private const int SinkFrameMilliseconds = 100;
    /// <summary>
    /// Sink washing and prep cutting both finish at 90 units, the same bar width as cooking, so all
    /// three HUDs share one scale.
    /// </summary>
    private const int ProcessProgressMaximum = 90;
    /// <summary>
    /// At 30 units per second, a sink wash takes 3 seconds of held interaction.
    /// </summary>
    private const int SinkProgressPixelsPerSecond = 30;
    /// <summary>
    /// Three knife cuts of 30 units fill the 90-unit prep bar.
    /// </summary>
    private const int PrepProgressPerCut = 30;
    private const int KitchenActionAnimationMilliseconds = 220;
    private const int RemoteSinkPulseIntervalTicks = 6;
    /// <summary>
    /// Reach for taking a pot, keeping a sink hold and serving checks, measured as Manhattan
    /// distance in tiles.
    /// </summary>
    private const int InteractionDistanceTiles = 2;
    private const int GasStoveFrameMilliseconds = 120;
    /// <summary>
    /// The stove animation frames are 36 source pixels tall at pixelZoom, and the pot, smoke and
    /// HUD are positioned relative to the top of this frame.
    /// </summary>
    private const int GasStoveFrameHeight = 36 * Game1.pixelZoom;
    private const int GasStovePotOffsetY = 20;
    private const int StoveSmokeFrameWidth = 16 * Game1.pixelZoom;
    private const int StoveSmokeFrameHeight = 12 * Game1.pixelZoom;
    private const int StoveSmokeFrameCount = 4;
    private const int StoveSmokeWorldOffsetAdjustmentY = 2 * Game1.pixelZoom;
    private const int StoveSmokeWorldOffsetY = -14;
    private const int PotDrawSize = 16 * Game1.pixelZoom;
    /// <summary>
    /// Layout of the farmer base sheet in 16×32 cells. The one-based row and column constants below
    /// address cells within it.
    /// </summary>
    private const int FarmerSheetCellWidth = 16;
    private const int FarmerSheetCellHeight = 32;
    private const int FarmerSheetColumns = 18;
    private const int FarmerSheetRows = 21;
    /// <summary>
    /// The body pose for a custom arm cell is found six columns to its left.
    /// </summary>
    private const int FarmerBodyBankColumns = 6;
    private const int FacingUpArmRowOneBased = 7;
    private const int FacingUpArmColumnOneBased = 11;
    private const int FacingSideArmRowOneBased = 6;
    private const int FacingSideArmColumnOneBased = 10;
    private const int FacingDownArmRowOneBased = 5;
    private const int FacingDownArmColumnOneBased = 10;
    private const int FrontPotFrameOneBased = 1;
    private const int BackPotFrameOneBased = 2;
    private const int SidePotFrameOneBased = 3;
    /// <summary>
    /// Compact JSON for the pot cooking record, because it is stored in a modData string.
    /// </summary>
    private static readonly JsonSerializerOptions PotCookingJsonOptions = new() { WriteIndented = false };
    /// <summary>
    /// Spatula sounds may overlap, so every live instance is kept here. RemoveFinishedSpatulaSounds
    /// prunes the list each frame.
    /// </summary>
    private readonly List<SoundEffectInstance> activeSpatulaSounds = [];
    /// <summary>
    /// One looping sound instance per sink or stove. UpdateKitchenSourceLoops starts, swaps and
    /// stops these entries to match the desired set for the frame.
    /// </summary>
    private readonly Dictionary<SObject, KitchenSourceLoopState> kitchenSourceLoopStates = [];
    private readonly Dictionary<SObject, StoveIgnitionAudioState> stoveIgnitionAudioStates = [];
    /// <summary>
    /// Audio paths that failed to load are remembered case-insensitively, so a missing file is not
    /// re-read and re-logged every frame. The set is cleared by InvalidateKitchenAudio.
    /// </summary>
    private readonly HashSet<string> failedKitchenAudioPaths = new(StringComparer.OrdinalIgnoreCase);
    private SoundEffect? chopOneSound;
    private SoundEffect? chopTwoSound;
    private SoundEffect? chopThreeSound;
    private SoundEffect? stoveIgnitionSound;
    private SoundEffect? stoveBurnerSound;
    private SoundEffect? cookingLoopSound;
    private SoundEffect? spatulaSound;
    private SoundEffectInstance? activeChopSound;
    /// <summary>
    /// Cycles 0→1→2 so consecutive cuts play different chop sounds.
    /// </summary>
    private int nextChopSoundIndex;
    /// <summary>
    /// ConditionalWeakTables tie runtime state to an object's lifetime without keeping it alive.
    /// They are replaced wholesale when content is invalidated.
    /// </summary>
    private ConditionalWeakTable<SObject, CookingProgressRuntime> cookingProgressStates = new();
    private ConditionalWeakTable<SObject, CookingHudRenderState> cookingHudRenderStates = new();
    /// <summary>
    /// Kept alongside the weak table so InvalidateCookingContentCaches can dispose the GPU textures
    /// of any render states that are still alive.
    /// </summary>
    private readonly List<WeakReference<CookingHudRenderState>> cookingHudRenderStateReferences = [];
    private ConditionalWeakTable<SObject, SinkAnimationState> sinkAnimationStates = new();
    private ConditionalWeakTable<SObject, SinkWashRuntimeState> sinkWashRuntimeStates = new();
    private ConditionalWeakTable<SObject, StoveTossAnimationState> stoveTossAnimationStates = new();
    private ConditionalWeakTable<Farmer, SpatulaTossPlayerState> spatulaTossPlayerStates = new();
    private Texture2D? dishRackStatesTexture;
    private Texture2D? sinkWorldTexture;
    private Texture2D? sinkAnimationTexture;
    private Texture2D? prepStationWorldTexture;
    private Texture2D? gasStoveWorldTexture;
    private Texture2D? gasStoveAnimationTexture;
    private Texture2D? stoveSmokeAnimationTexture;
    private Texture2D? cookingHudTexture;
    private Texture2D? unknownCookingOutputTexture;
    private Texture2D? potTexture;
    private Texture2D? foodPotTexture;
    /// <summary>
    /// A nearest-neighbour upscale of the HUD art to 153×120. Every HUD redraw copies from it, and
    /// it is rebuilt after invalidation.
    /// </summary>
    private Color[]? cookingHudBasePixels;
    /// <summary>
    /// The fields from here to drawingCarriedPotBodyComposite are shared between the farmer-draw
    /// hooks within one draw. EndFarmerRendererDraw resets them.
    /// </summary>
    private bool renderingCarriedPot;
    private Farmer? renderingCarriedPotFarmer;
    private bool renderingSpatulaToss;
    private Farmer? renderingSpatulaTossFarmer;
    private Texture2D? renderingCarriedPotBaseTexture;
    private Rectangle expectedCarriedPotBodySource;
    private Rectangle expectedCarriedPotArmSource;
    private int renderingCarriedPotFacingDirection;
    private float carriedPotRendererLayerDepth;
    private Vector2 carriedPotVanillaArmOffset;
    private int carriedPotArmYOffsetPixels;
    private bool carriedPotBodyDrawPending;
    private bool carriedPotArmDrawPending;
    private bool carriedPotCustomArmDrawn;
    private bool carriedPotRendererDrawActive;
    private bool renderContextDrawsCarriedPot;
    private bool drawingCarriedPotBodyComposite;
    /// <summary>
    /// Non-null while the local player holds the interact button on a sink. UpdateLocalSinkHold
    /// advances the wash from it each tick.
    /// </summary>
    private LocalSinkHoldState? localSinkHold;
    /// <summary>
    /// Reflects the renderer's private baseTexture field. If the field is missing, the carried-pot
    /// composite is skipped entirely.
    /// </summary>
    private static readonly FieldInfo? FarmerBaseTextureField =
        AccessTools.Field(typeof(FarmerRenderer), "baseTexture");

    public KitchenFurnitureService(ServiceHub services)
    {
        this.services = services;
    }

    /// <summary>
    /// Returns false for null, so callers can pass any placed object.
    /// </summary>
    public bool IsKitchenFurniture(SObject? obj)
    {
        return obj != null && IsKitchenFurnitureId(obj.QualifiedItemId);
    }

    /// <summary>
    /// Decides whether an interaction should be routed to TryHandleAction. The dish rack accepts an
    /// empty hand or a plate, a sink accepts anything, and the waste bin needs a held item. A prep
    /// station accepts any input when empty, otherwise a knife anywhere in the inventory or an
    /// empty hand. The stove accepts an empty hand or a pot, and, once a pot sits on it, an
    /// ingredient, cooked item or spatula.
    /// </summary>
    public bool CanHandleAction(SObject obj, Farmer who)
    {
        if (!IsKitchenFurniture(obj))
        {
            return false;
        }

        if (obj.QualifiedItemId.Equals(DishRackQualifiedItemId, StringComparison.OrdinalIgnoreCase))
        {
            return who.ActiveItem == null || who.ActiveItem.QualifiedItemId.Equals(PlateQualifiedItemId, StringComparison.OrdinalIgnoreCase);
        }

        if (IsSink(obj))
        {
            return true;
        }

        if (obj.QualifiedItemId.Equals(KitchenWasteBinQualifiedItemId, StringComparison.OrdinalIgnoreCase))
        {
            return who.ActiveItem != null;
        }

        if (IsPrepStation(obj))
        {
            // The knife is searched across the whole inventory, not just the active slot, which
            // matches how TryHandlePrepStationAction cuts.
            return !HasPrepStationItem(obj)
                   || TryFindPrepKnife(who, out _)
                   || who.ActiveItem == null;
        }

        return obj.QualifiedItemId.Equals(GasStoveQualifiedItemId, StringComparison.OrdinalIgnoreCase)
               && (who.ActiveItem == null
                   || IsPot(who.ActiveItem)
                   || (HasGasStovePot(obj) && (IsCookableIngredient(who.ActiveItem) || services.Store.IsCookedItem(who.ActiveItem)
                       || IsSpatula(who.ActiveItem))));
    }

    /// <summary>
    /// Dispatches by furniture ID to the per-furniture handler. A false result means the
    /// interaction was not consumed. A true result comes with a message key for ShowFeedback, which
    /// may be empty.
    /// </summary>
    public bool TryHandleAction(GameLocation location, Vector2 tile, SObject obj, Farmer who, out string messageKey)
    {
        messageKey = "";
        if (!IsKitchenFurniture(obj))
        {
            return false;
        }

        if (obj.QualifiedItemId.Equals(DishRackQualifiedItemId, StringComparison.OrdinalIgnoreCase))
        {
            return TryHandleDishRackAction(location, obj, who, out messageKey);
        }

        if (IsSink(obj))
        {
            return TryHandleSinkAction(location, obj, who, out messageKey);
        }

        if (IsPrepStation(obj))
        {
            return TryHandlePrepStationAction(location, obj, who, out messageKey);
        }

        if (obj.QualifiedItemId.Equals(KitchenWasteBinQualifiedItemId, StringComparison.OrdinalIgnoreCase))
        {
            return TryHandleKitchenWasteBinAction(location, who, out messageKey);
        }

        return obj.QualifiedItemId.Equals(GasStoveQualifiedItemId, StringComparison.OrdinalIgnoreCase)
               && TryHandleGasStoveAction(location, obj, who, out messageKey);
    }

    /// <summary>
    /// Returns true only when it drew the object itself. The waste bin falls through to false, so
    /// the caller's normal draw handles it. All sprites are bottom-anchored to the tile by
    /// DrawWorldSprite.
    /// </summary>
    public bool TryDraw(SObject obj, SpriteBatch spriteBatch, int x, int y, float alpha)
    {
        if (!IsKitchenFurniture(obj))
        {
            return false;
        }

        if (obj.QualifiedItemId.Equals(DishRackQualifiedItemId, StringComparison.OrdinalIgnoreCase))
        {
            dishRackStatesTexture ??= services.Helper.ModContent.Load<Texture2D>("assets/furniture/dish_rack_states.png");
            // The plate count selects the frame: for example, 3 plates give source x = 48.
            int platesInSlots = GetDishRackPlateCount(obj);
            DrawWorldSprite(obj, spriteBatch, x, y, alpha, dishRackStatesTexture,
                new Rectangle(platesInSlots * 16, 0, 16, 33), 4);
            return true;
        }

        if (IsSink(obj))
        {
            // A negative frame means the tap is off and fully closed, so the static world art is
            // drawn at ×4. The animation sheet is already at world scale and is drawn at ×1.
            int sinkFrame = GetSinkAnimationFrame(obj);
            if (sinkFrame < 0)
            {
                sinkWorldTexture ??= services.Helper.ModContent.Load<Texture2D>("assets/furniture/sink_world.png");
                DrawWorldSprite(obj, spriteBatch, x, y, alpha, sinkWorldTexture, sinkWorldTexture.Bounds, 4);
            }
            else
            {
                sinkAnimationTexture ??= services.Helper.ModContent.Load<Texture2D>("assets/furniture/sink_animation.png");
                DrawWorldSprite(obj, spriteBatch, x, y, alpha, sinkAnimationTexture,
                    new Rectangle(sinkFrame * 64, 0, 64, 112), 1);
            }

            // Draws nothing unless the sink holds an item.
            TryDrawKitchenProcessHud(obj, spriteBatch, x, y, alpha, I18n.Get("kitchen.sink.status.washing"));
            return true;
        }

        if (IsPrepStation(obj))
        {
            prepStationWorldTexture ??= services.Helper.ModContent.Load<Texture2D>("assets/furniture/prep_station_world.png");
            DrawWorldSprite(obj, spriteBatch, x, y, alpha, prepStationWorldTexture, prepStationWorldTexture.Bounds, 4);
            TryDrawPrepStationItem(obj, spriteBatch, x, y, alpha);
            TryDrawKitchenProcessHud(obj, spriteBatch, x, y, alpha, I18n.Get("kitchen.prep_station.status.cutting"));
            return true;
        }

        if (obj.QualifiedItemId.Equals(GasStoveQualifiedItemId, StringComparison.OrdinalIgnoreCase))
        {
            // An igniting stove still has its active flag cleared by AdvanceGasStoveIgnition, so
            // it draws the static art until ignition finishes.
            if (ReadFlag(obj, GasStoveActiveKey))
            {
                gasStoveAnimationTexture ??= services.Helper.ModContent.Load<Texture2D>("assets/furniture/gas_stove_animation.png");
                // The frame advances every 120 ms over 4 frames: for example, 1,000 ms gives 8
                // steps, and 8 % 4 = frame 0.
                int frame = (int)(GetAnimationMilliseconds() / GasStoveFrameMilliseconds % 4);
                DrawWorldSprite(obj, spriteBatch, x, y, alpha, gasStoveAnimationTexture,
                    new Rectangle(frame * 64, 0, 64, GasStoveFrameHeight), 1);
                // Draw order here and the small depth offsets inside each helper put the pot, then
                // ingredients, then smoke, then the HUD on top.
                TryDrawPotOnStove(obj, spriteBatch, x, y, alpha);
                TryDrawPotIngredients(obj, spriteBatch, x, y, alpha);
                TryDrawPotSmoke(obj, spriteBatch, x, y, alpha);
                TryDrawCookingHud(obj, spriteBatch, x, y, alpha);
            }
            else
            {
                gasStoveWorldTexture ??= services.Helper.ModContent.Load<Texture2D>("assets/furniture/gas_stove_world.png");
                DrawWorldSprite(obj, spriteBatch, x, y, alpha, gasStoveWorldTexture, gasStoveWorldTexture.Bounds, 4);
            }

            return true;
        }

        return false;
    }

    /// <summary>
    /// Runs before a heavy-hitting non-weapon tool removes the furniture. Plates and any stored
    /// input go back to the acting farmer or are dropped at the tile centre, and every kitchen
    /// modData key except the plate count and ignition revision is removed.
    /// </summary>
    public void PrepareForToolRemoval(SObject obj, Tool? tool, Farmer? actor = null)
    {
        if (!IsKitchenFurniture(obj) || tool == null || tool is MeleeWeapon || !tool.isHeavyHitter())
        {
            return;
        }

        if (obj.QualifiedItemId.Equals(DishRackQualifiedItemId, StringComparison.OrdinalIgnoreCase))
        {
            int platesInSlots = GetDishRackPlateCount(obj);
            if (platesInSlots > 0)
            {
                Item plateDebris = ItemRegistry.Create(PlateQualifiedItemId, platesInSlots);
                // The actor is chosen from the explicit argument, then the tool's last user, then
                // the local player.
                Farmer dropTarget = actor ?? tool.getLastFarmerToUse() ?? Game1.player;
                Item? leftover = dropTarget == null ? plateDebris : dropTarget.addItemToInventory(plateDebris);
                if (leftover != null && obj.Location != null)
                {
                    Game1.createItemDebris(leftover, obj.TileLocation * 64f + new Vector2(32f), -1, obj.Location);
                }

                // Zeroed even when some plates were dropped, because they have already left the
                // rack as debris.
                SetDishRackPlateCount(obj, 0);
            }
        }

        Farmer toolActor = actor ?? tool.getLastFarmerToUse() ?? Game1.player;
        // Sinks, prep stations and the stove keep their single input in lastInputItem.
        // ReturnStoredItemOrDrop clears it and drops anything that does not fit.
        if ((IsSink(obj) || IsPrepStation(obj)) && obj.lastInputItem.Value != null)
        {
            ReturnStoredItemOrDrop(obj, toolActor);
        }

        if (obj.QualifiedItemId.Equals(GasStoveQualifiedItemId, StringComparison.OrdinalIgnoreCase)
            && obj.lastInputItem.Value != null)
        {
            ReturnStoredItemOrDrop(obj, toolActor);
        }

        obj.modData.Remove(SinkActiveKey);
        obj.modData.Remove(SinkProgressKey);
        obj.modData.Remove(SinkActivePlayerKey);
        obj.modData.Remove(PrepProgressKey);
        obj.modData.Remove(GasStoveActiveKey);
        obj.modData.Remove(GasStoveIgnitionRemainingKey);
    }

    /// <summary>
    /// Rotates through three chop clips and stops the previous chop first, so rapid cuts restart
    /// rather than stack. nextChopSoundIndex advances even when a clip failed to load.
    /// </summary>
    public void PlayLocalPrepCutSound()
    {
        SoundEffect? sound = nextChopSoundIndex switch
        {
            0 => LoadKitchenSound(ref chopOneSound, "assets/audio/kitchen/chop_1.wav"),
            1 => LoadKitchenSound(ref chopTwoSound, "assets/audio/kitchen/chop_2.wav"),
            _ => LoadKitchenSound(ref chopThreeSound, "assets/audio/kitchen/chop_3.wav")
        };
        nextChopSoundIndex = (nextChopSoundIndex + 1) % 3;
        StopAndDispose(ref activeChopSound);
        if (sound == null)
        {
            return;
        }

        try
        {
            activeChopSound = sound.CreateInstance();
            activeChopSound.Volume = GetKitchenSoundVolume();
            activeChopSound.Play();
        }
        catch (Exception ex)
        {
            StopAndDispose(ref activeChopSound);
            services.Monitor.Log($"COS couldn't play a chopping sound: {ex.Message}", LogLevel.Warn);
        }
    }

    /// <summary>
    /// Unlike chops, spatula sounds may overlap. Each instance is handed to activeSpatulaSounds,
    /// which disposes it after it stops.
    /// </summary>
    public void PlayLocalSpatulaSound()
    {
        SoundEffect? sound = LoadKitchenSound(ref spatulaSound, "assets/audio/kitchen/spatula.wav");
        if (sound == null)
        {
            return;
        }

        SoundEffectInstance? instance = null;
        try
        {
            instance = sound.CreateInstance();
            instance.Volume = GetKitchenSoundVolume() * SpatulaVolumeScale;
            instance.Play();
            activeSpatulaSounds.Add(instance);
            // Clearing the local reference hands ownership to the list, so the catch block cannot
            // dispose an instance the list still tracks.
            instance = null;
        }
        catch (Exception ex)
        {
            StopAndDispose(ref instance);
            services.Monitor.Log($"COS couldn't play the spatula sound: {ex.Message}", LogLevel.Warn);
        }
    }

    /// <summary>
    /// Runs each frame for the local player's current location only. It plays ignition sounds for
    /// igniting stoves and builds the set of loops that should be running: Cooking for active sinks
    /// and the locally held sink, and for lit stoves either Cooking or Burner. Any loop not in that
    /// set is stopped.
    /// </summary>
    private void UpdateLocalKitchenAudio()
    {
        RemoveFinishedSpatulaSounds();
        // Everything stops when the world is not ready, there is no current location, or time is
        // frozen for reasons other than this mod's own action animation.
        if (!Context.IsWorldReady
            || Game1.player?.currentLocation is not { } location
            || !ShouldLocalKitchenAudioRun(Game1.player))
        {
            StopKitchenWorldAudio();
            return;
        }

        SObject[] visibleStoves = location.objects.Values
            .Where(stove => stove.QualifiedItemId.Equals(GasStoveQualifiedItemId, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        UpdateLocalIgnitionAudio(visibleStoves);

        var desiredLoops = new Dictionary<SObject, KitchenLoopKind>();
        foreach (SObject sink in location.objects.Values.Where(IsSink))
        {
            if (ReadFlag(sink, SinkActiveKey))
            {
                desiredLoops[sink] = KitchenLoopKind.Cooking;
            }
        }

        // The held sink is added even before its active flag reaches this frame's read, so the
        // loop starts without delay.
        if (localSinkHold is { } localSink
            && localSink.LocationName.Equals(location.NameOrUniqueName, StringComparison.OrdinalIgnoreCase))
        {
            desiredLoops[localSink.Sink] = KitchenLoopKind.Cooking;
        }

        foreach (SObject stove in visibleStoves)
        {
            if (!IsGasStoveIgniting(stove) && ReadFlag(stove, GasStoveActiveKey))
            {
                // A lit stove plays the cooking loop only when its pot has ingredients in its
                // record. An empty pot or no pot gives the plain burner sound.
                bool hasCookingContents = stove.lastInputItem.Value is { } input
                                          && IsPot(input) && ReadPotCookingState(input).Ingredients.Count > 0;
                desiredLoops[stove] = hasCookingContents ? KitchenLoopKind.Cooking : KitchenLoopKind.Burner;
            }
        }

        UpdateKitchenSourceLoops(desiredLoops);
    }

    /// <summary>
    /// Audio runs whenever the game says time passes. Otherwise it runs only in single-player while
    /// the local player is frozen by a sink hold or a spatula movement lock, and no menu, event,
    /// festival, pause or control freeze is responsible.
    /// </summary>
    private bool ShouldLocalKitchenAudioRun(Farmer player)
    {
        if (Game1.shouldTimePass(false))
        {
            return true;
        }

        bool actionAnimationFreeze = localSinkHold != null
            || (spatulaTossPlayerStates.TryGetValue(player, out SpatulaTossPlayerState? spatulaState) && spatulaState.LocalMovementLocked);

        return !Game1.IsMultiplayer
               && !player.CanMove
               && !player.UsingTool
               && actionAnimationFreeze
               && !Game1.isFestival()
               && !(Game1.CurrentEvent?.isWedding ?? false)
               && Game1.farmEvent == null
               && !Game1.paused
               && !Game1.freezeControls
               && Game1.overlayMenu == null
               && !Game1.isTimePaused
               && !Game1.eventUp
               && Game1.activeClickableMenu == null;
    }

    /// <summary>
    /// Tracks one ignition sound per igniting stove. A new sound starts only when the stove's
    /// ignition revision changes, and the volume is refreshed on other frames. Stoves no longer
    /// igniting have their sound stopped and their entry removed.
    /// </summary>
    private void UpdateLocalIgnitionAudio(IEnumerable<SObject> stoves)
    {
        var liveIgnitions = new HashSet<SObject>();
        foreach (SObject stove in stoves)
        {
            if (!IsGasStoveIgniting(stove))
            {
                continue;
            }

            liveIgnitions.Add(stove);
            int revision = ReadInteger(stove, GasStoveIgnitionRevisionKey);
            if (!stoveIgnitionAudioStates.TryGetValue(stove, out StoveIgnitionAudioState? audioState))
            {
                audioState = new StoveIgnitionAudioState();
                stoveIgnitionAudioStates[stove] = audioState;
            }

            if (audioState.Revision != revision)
            {
                StopAndDispose(ref audioState.Instance);
                audioState.Revision = revision;
                SoundEffect? sound = LoadKitchenSound(ref stoveIgnitionSound, "assets/audio/kitchen/stove_ignition.wav");
                if (sound != null)
                {
                    try
                    {
                        audioState.Instance = sound.CreateInstance();
                        audioState.Instance.Volume = GetKitchenSoundVolume();
                        audioState.Instance.Play();
                    }
                    catch (Exception ex)
                    {
                        StopAndDispose(ref audioState.Instance);
                        services.Monitor.Log($"COS couldn't play the stove ignition sound: {ex.Message}", LogLevel.Warn);
                    }
                }
            }
            else if (audioState.Instance is { IsDisposed: false })
            {
                audioState.Instance.Volume = GetKitchenSoundVolume();
            }
        }

        // The keys are copied with ToArray because the dictionary is modified inside the loop.
        foreach (SObject stove in stoveIgnitionAudioStates.Keys.Where(stove => !liveIgnitions.Contains(stove)).ToArray())
        {
            StoveIgnitionAudioState state = stoveIgnitionAudioStates[stove];
            StopAndDispose(ref state.Instance);
            stoveIgnitionAudioStates.Remove(stove);
        }
    }

    /// <summary>
    /// Applies the desired loop for each source, then stops any tracked source that is not in this
    /// frame's set.
    /// </summary>
    private void UpdateKitchenSourceLoops(IReadOnlyDictionary<SObject, KitchenLoopKind> desiredLoops)
    {
        foreach ((SObject source, KitchenLoopKind desired) in desiredLoops)
        {
            SetKitchenSourceLoop(source, desired);
        }

        foreach (SObject source in kitchenSourceLoopStates.Keys.Where(source => !desiredLoops.ContainsKey(source)).ToArray())
        {
            StopKitchenSourceLoop(source);
        }
    }

    /// <summary>
    /// Keeps a playing loop of the same kind and only refreshes its volume. Otherwise it disposes
    /// the old instance and starts the requested one. Kind is set only after Play succeeds, so a
    /// failed start leaves Kind as None and the next frame tries again.
    /// </summary>
    private void SetKitchenSourceLoop(SObject source, KitchenLoopKind desired)
    {
        if (desired == KitchenLoopKind.None)
        {
            StopKitchenSourceLoop(source);
            return;
        }

        if (!kitchenSourceLoopStates.TryGetValue(source, out KitchenSourceLoopState? state))
        {
            state = new KitchenSourceLoopState();
            kitchenSourceLoopStates[source] = state;
        }

        if (desired == state.Kind && state.Instance is { IsDisposed: false })
        {
            state.Instance.Volume = GetKitchenSoundVolume();
            return;
        }

        StopAndDispose(ref state.Instance);
        state.Kind = KitchenLoopKind.None;
        // The loop kind chooses the clip: Cooking uses cooking_loop.wav and Burner uses
        // stove_burner.wav.
        SoundEffect? sound = desired == KitchenLoopKind.Cooking
            ? LoadKitchenSound(ref cookingLoopSound, "assets/audio/kitchen/cooking_loop.wav")
            : LoadKitchenSound(ref stoveBurnerSound, "assets/audio/kitchen/stove_burner.wav");
        if (sound == null)
        {
            return;
        }

        try
        {
            state.Instance = sound.CreateInstance();
            state.Instance.LoopCount = ContinuousKitchenAudioLoopCount;
            state.Instance.Volume = GetKitchenSoundVolume();
            state.Instance.Play();
            state.Kind = desired;
        }
        catch (Exception ex)
        {
            StopAndDispose(ref state.Instance);
            services.Monitor.Log($"COS couldn't play the kitchen loop '{desired}': {ex.Message}", LogLevel.Warn);
        }
    }

    /// <summary>
    /// Dictionary.Remove with an out value both drops the entry and returns it for disposal, so a
    /// source with no loop is a no-op.
    /// </summary>
    private void StopKitchenSourceLoop(SObject source)
    {
        if (!kitchenSourceLoopStates.Remove(source, out KitchenSourceLoopState? state))
        {
            return;
        }

        StopAndDispose(ref state.Instance);
    }

    private void StopKitchenWorldAudio()
    {
        foreach (KitchenSourceLoopState state in kitchenSourceLoopStates.Values)
        {
            StopAndDispose(ref state.Instance);
        }

        kitchenSourceLoopStates.Clear();
        foreach (StoveIgnitionAudioState state in stoveIgnitionAudioStates.Values)
        {
            StopAndDispose(ref state.Instance);
        }

        stoveIgnitionAudioStates.Clear();
    }

    /// <summary>
    /// Stops every kitchen sound and disposes the loaded SoundEffect objects. It also forgets
    /// failed paths, so the next use reloads every clip from disk.
    /// </summary>
    private void InvalidateKitchenAudio()
    {
        StopKitchenWorldAudio();
        StopAndDispose(ref activeChopSound);
        foreach (SoundEffectInstance instance in activeSpatulaSounds)
        {
            SoundEffectInstance? disposal = instance;
            StopAndDispose(ref disposal);
        }

        activeSpatulaSounds.Clear();
        DisposeSound(ref chopOneSound);
        DisposeSound(ref chopTwoSound);
        DisposeSound(ref chopThreeSound);
        DisposeSound(ref stoveIgnitionSound);
        DisposeSound(ref stoveBurnerSound);
        DisposeSound(ref cookingLoopSound);
        DisposeSound(ref spatulaSound);
        failedKitchenAudioPaths.Clear();
        nextChopSoundIndex = 0;
    }

    /// <summary>
    /// Returns the cached clip while it is undisposed. Otherwise it loads the WAV from the mod
    /// folder through SoundEffect.FromFile, not the content pipeline, with forward slashes
    /// converted to the platform separator. A failure is logged once and the path is cached as
    /// failed.
    /// </summary>
    private SoundEffect? LoadKitchenSound(ref SoundEffect? sound, string relativePath)
    {
        if (sound is { IsDisposed: false })
        {
            return sound;
        }

        if (failedKitchenAudioPaths.Contains(relativePath))
        {
            return null;
        }

        try
        {
            string assetPath = Path.Combine(services.Helper.DirectoryPath,
                relativePath.Replace('/', Path.DirectorySeparatorChar));
            sound = SoundEffect.FromFile(assetPath);
            return sound;
        }
        catch (Exception ex)
        {
            failedKitchenAudioPaths.Add(relativePath);
            services.Monitor.Log($"COS couldn't load kitchen audio '{relativePath}': {ex.Message}", LogLevel.Warn);
            return null;
        }
    }

    /// <summary>
    /// Iterates backwards so RemoveAt does not shift entries that have not been visited yet.
    /// Stopped or disposed instances are disposed and removed, and live ones follow the current
    /// volume.
    /// </summary>
    private void RemoveFinishedSpatulaSounds()
    {
        for (int index = activeSpatulaSounds.Count - 1; index >= 0; index--)
        {
            SoundEffectInstance instance = activeSpatulaSounds[index];
            if (instance.IsDisposed || instance.State == SoundState.Stopped)
            {
                if (!instance.IsDisposed)
                {
                    instance.Dispose();
                }

                activeSpatulaSounds.RemoveAt(index);
                continue;
            }

            instance.Volume = GetKitchenSoundVolume() * SpatulaVolumeScale;
        }
    }

    /// <summary>
    /// Stop(true) halts immediately. Any exception from stopping is swallowed, so disposal and
    /// nulling of the caller's field still happen.
    /// </summary>
    private static void StopAndDispose(ref SoundEffectInstance? instance)
    {
        if (instance == null)
        {
            return;
        }

        try
        {
            if (!instance.IsDisposed)
            {
                instance.Stop(true);
            }
        }
        catch
        {
        }

        instance.Dispose();
        instance = null;
    }

    private static void DisposeSound(ref SoundEffect? sound)
    {
        sound?.Dispose();
        sound = null;
    }

    /// <summary>
    /// Uses the game's sound volume clamped to 0–1, or full volume when options are not loaded.
    /// </summary>
    private static float GetKitchenSoundVolume()
    {
        return Math.Clamp(Game1.options?.soundVolumeLevel ?? 1f, 0f, 1f);
    }

    /// <summary>
    /// Only the main player advances cooking, across every location, so remote stoves keep cooking.
    /// For each stove, ignition consumes the elapsed time first and only the leftover advances
    /// cooking: for example, 16 ms elapsed with 10 ms of ignition left gives 6 ms of cooking.
    /// </summary>
    public void UpdateCookingProgress(double elapsedMilliseconds)
    {
        if (!Context.IsMainPlayer || elapsedMilliseconds <= 0d)
        {
            return;
        }

        Utility.ForEachLocation(location =>
        {
            // The stoves are snapshotted with ToArray before the per-stove updates run.
            SObject[] stoves = location.objects.Values
                .Where(obj => obj.QualifiedItemId.Equals(GasStoveQualifiedItemId, StringComparison.OrdinalIgnoreCase))
                .ToArray();
            foreach (SObject stove in stoves)
            {
                double cookingElapsedMilliseconds = AdvanceGasStoveIgnition(stove, elapsedMilliseconds);
                UpdateStoveCookingProgress(stove, cookingElapsedMilliseconds);
            }

            // Returning true makes ForEachLocation continue to the next location.
            return true;
        });
    }

    /// <summary>
    /// Convenience overload that searches any shelf at the tile.
    /// </summary>
    public bool TryServeCarriedPotAt(GameLocation location, Point interactionTile, Farmer who, out string messageKey)
    {
        return TryServeCarriedPotAt(location, interactionTile, who, null, out messageKey);
    }

    /// <summary>
    /// Serves the carried pot's finished dish to the first valid target: an unfinished restaurant
    /// order at the tile, otherwise a shelf, otherwise an empty table covering the tile. A null
    /// expectedShelfInstanceId searches any shelf, a blank one disables shelves, and anything else
    /// must match that shelf. It returns false when no target exists, and true with an error key
    /// when the pot is burnt or not ready.
    /// </summary>
    public bool TryServeCarriedPotAt(
        GameLocation location,
        Point interactionTile,
        Farmer who,
        string? expectedShelfInstanceId,
        out string messageKey)
    {
        messageKey = "";
        if (!IsPot(who.CurrentTool))
        {
            return false;
        }

        Item heldPot = who.CurrentTool;
        bool hasUnfinishedOrder = services.Restaurant.CanServeDishAt(location, interactionTile);
        ShelfState? shelf = null;
        if (expectedShelfInstanceId == null)
        {
            services.Store.TryFindPlacedShelfByInteractionPointForCommand(location, interactionTile, who, out shelf);
        }
        else if (!string.IsNullOrWhiteSpace(expectedShelfInstanceId))
        {
            services.Store.TryFindPlacedShelfByInteractionPointForCommand(
                location,
                interactionTile,
                who,
                out shelf,
                expectedShelfInstanceId);
        }

        Furniture? emptyTable = FindEmptyServingTable(location, interactionTile);
        if (!hasUnfinishedOrder && shelf == null && emptyTable == null)
        {
            return false;
        }

        // The burnt check comes before the readiness check, so a burnt pot reports burnt rather
        // than not ready.
        PotCookingStateV2 cooking = ReadPotCookingState(heldPot);
        if (IsCookingBurnt(cooking))
        {
            messageKey = "kitchen.gas_stove.burnt";
            return true;
        }

        SObject served;
        // The dish is rebuilt from the stored output snapshot. A ready pot whose snapshot cannot
        // be rebuilt into an object is reported as not ready.
        if (IsCookingReadyForOutput(cooking)
            && cooking.FinalOutput is not null
            && services.Store.CreateExactItemSnapshotItem(cooking.FinalOutput) is SObject result)
        {
            served = result;
        }
        else
        {
            messageKey = "kitchen.gas_stove.not_ready";
            return true;
        }

        served.Stack = 1;
        // An open order takes priority over shelves and tables. If the restaurant returns an error
        // key, the pot keeps its food so the player can try elsewhere.
        if (hasUnfinishedOrder)
        {
            if (!services.Restaurant.TryServeDishAt(location, interactionTile, served, out messageKey))
            {
                return false;
            }

            if (IsErrorFeedback(messageKey))
            {
                return true;
            }

            ResetServedPot(heldPot);
            return true;
        }

        if (shelf != null)
        {
            // Stocking must place exactly one unit. Any other result is reported as shelf_rejected
            // and the pot keeps its food.
            if (!services.Store.TryGetItemDefFromItem(served, out CosItemDef? produced)
                || produced == null
                || !services.Store.TryStockShelfFromStorageItem(shelf, produced, served, 1, out int stocked)
                || stocked != 1)
            {
                messageKey = "kitchen.serve.shelf_rejected";
                return true;
            }
        }
        else
        {
            // Reaching here means there was neither an order nor a shelf, so the check before this
            // proved emptyTable is non-null.
            emptyTable!.SetHeldObject(served);
        }

        // Serving clears the pot's cooking record and marks it empty, which also stops the
        // carried-pot overlay.
        ResetServedPot(heldPot);
        location.playSound("dwop");
        messageKey = "kitchen.serve.success";
        return true;
    }

    /// <summary>
    /// Mirrors TryServeCarriedPotAt's target search without checking readiness, so callers can
    /// claim the click and let the serve report not_ready or burnt.
    /// </summary>
    public bool CanServeCarriedPotAt(GameLocation location, Point interactionTile, Farmer who)
    {
        return IsPot(who.CurrentTool)
               && (services.Restaurant.CanServeDishAt(location, interactionTile)
                   || services.Store.TryFindPlacedShelfByInteractionPointForCommand(location, interactionTile, who, out ShelfState? shelf) && shelf != null
                   || FindEmptyServingTable(location, interactionTile) != null);
    }

    /// <summary>
    /// Converts the tile to its centre pixel (tile × 64 + 32) and returns the first table whose
    /// bounding box contains it and that holds nothing.
    /// </summary>
    private Furniture? FindEmptyServingTable(GameLocation location, Point interactionTile)
    {
        var interactionPixel = new Vector2(interactionTile.X * 64f + 32f, interactionTile.Y * 64f + 32f);
        return location.furniture.FirstOrDefault(furniture => furniture.IsTable()
            && furniture.heldObject.Value == null
            && furniture.boundingBox.Value.Contains(interactionPixel));
    }

    /// <summary>
    /// Advances one stove's pot by whole 200 ms units and keeps the remainder in a per-stove
    /// accumulator. The accumulator is dropped whenever the stove is off, has no pot, has no
    /// ingredients or is mid-toss, so paused time is never banked. Each change bumps Revision and
    /// rewrites the pot's JSON.
    /// </summary>
    private void UpdateStoveCookingProgress(SObject stove, double elapsedMilliseconds)
    {
        if (elapsedMilliseconds <= 0d || !ReadFlag(stove, GasStoveActiveKey) || stove.lastInputItem.Value is not { } pot || !IsPot(pot))
        {
            cookingProgressStates.Remove(stove);
            return;
        }

        PotCookingStateV2 cooking = ReadPotCookingState(pot);
        if (cooking.Ingredients.Count == 0 || cooking.TossInProgress)
        {
            cookingProgressStates.Remove(stove);
            return;
        }

        // At the full 90 units progress no longer moves, but a pot that qualifies as ready without
        // an output still gets its output created once, through a zero-unit advance.
        if (cooking.ProgressPixels >= CookingProgressWidth)
        {
            if (cooking.FinalOutput == null && IsCookingReadyForOutput(cooking))
            {
                AdvanceCookingState(stove, pot, cooking, 0);
                cooking.Revision++;
                WritePotCookingState(pot, cooking);
            }

            cookingProgressStates.Remove(stove);
            return;
        }

        CookingProgressRuntime runtime = cookingProgressStates.GetOrCreateValue(stove);
        runtime.AccumulatedMilliseconds += elapsedMilliseconds;
        // For example, an accumulator of 410 ms gives 2 units and leaves 10 ms for the next frame.
        int progressPixels = (int)(runtime.AccumulatedMilliseconds / CookingProgressIntervalMilliseconds);
        if (progressPixels <= 0)
        {
            return;
        }

        runtime.AccumulatedMilliseconds -= progressPixels * CookingProgressIntervalMilliseconds;
        AdvanceCookingState(stove, pot, cooking, progressPixels);
        cooking.Revision++;
        WritePotCookingState(pot, cooking);
    }

    /// <summary>
    /// Run after an ingredient is appended. It makes sure the bar regions exist and applies the
    /// 30-unit penalty to a pot that already had ingredients (for example, 45 → 15 and 20 → 0). It
    /// records the cook, discards any output and pending toss, and re-resolves the expected dish.
    /// </summary>
    private void PrepareCookingStateAfterIngredientAdded(
        PotCookingStateV2 cooking,
        Farmer cook,
        bool hadIngredients)
    {
        EnsureCookingRegions(cooking);
        if (hadIngredients)
        {
            cooking.ProgressPixels = Math.Max(0, cooking.ProgressPixels - AddedIngredientProgressPenalty);
        }

        cooking.CookPlayerId = cook.UniqueMultiplayerID;
        cooking.FinalOutput = null;
        cooking.PendingTossProgress = 0;
        RefreshExpectedCookingOutput(cooking);
    }

    /// <summary>
    /// Adds progress, clamps it to 0–90, and sets the pot's visual state from the stage. Burnt
    /// without a perfect judgement gives burnt, and below the green window gives empty. Once ready,
    /// the output is created only the first time: an unknown matched recipe is taught to the cook,
    /// the item is made, and restaurant facts, ingredient value and the freshly_made tag are
    /// applied before the output is snapshotted.
    /// </summary>
    private void AdvanceCookingState(SObject stove, Item pot, PotCookingStateV2 cooking, int progressPixels)
    {
        // A zero-unit call on a pot that already has an output does nothing, which keeps the
        // full-bar check in UpdateStoveCookingProgress from rebuilding it.
        if (cooking.Ingredients.Count == 0 || (progressPixels <= 0 && cooking.FinalOutput != null))
        {
            return;
        }

        EnsureCookingRegions(cooking);
        cooking.ProgressPixels = System.Math.Clamp(cooking.ProgressPixels + progressPixels, 0, CookingProgressWidth);
        CookingStage stage = GetCookingStage(cooking);
        bool perfect = IsPerfectCookingJudgement(cooking);
        if (stage == CookingStage.Burnt && !perfect)
        {
            cooking.FinalOutput = null;
            pot.modData[PotStateModDataKey] = BurntPotState;
            return;
        }

        // A perfect judgement can fall a unit or two outside the green window, so it alone is
        // enough to produce output.
        if (!perfect && stage is not (CookingStage.Perfect or CookingStage.Completed))
        {
            pot.modData[PotStateModDataKey] = EmptyPotState;
            return;
        }

        if (cooking.FinalOutput == null)
        {
            // The cook is looked up by saved ID, falling back to the host if that player is not
            // present.
            Farmer cook = Game1.GetPlayer(cooking.CookPlayerId)
                          ?? Game1.MasterPlayer;
            if (!string.IsNullOrWhiteSpace(cooking.MatchedRecipeName)
                && !cook.cookingRecipes.ContainsKey(cooking.MatchedRecipeName))
            {
                // Adds the recipe to the cook's known cooking recipes with a count of 0, then
                // shows a learned message using the recipe's display name.
                cook.cookingRecipes.TryAdd(cooking.MatchedRecipeName, 0);
                string recipeName = cooking.MatchedRecipeName;
                try
                {
                    recipeName = new CraftingRecipe(cooking.MatchedRecipeName, true).DisplayName;
                }
                catch
                {
                    // The saved recipe name is used as the fallback display name.
                }

                Game1.addHUDMessage(new HUDMessage(
                    I18n.Get("kitchen.cooking.recipe_learned", new { recipe = recipeName }), HUDMessage.newQuest_type));
            }

            if (!string.IsNullOrWhiteSpace(cooking.MatchedRecipeName))
            {
                // Re-read after the possible TryAdd, so the HUD preview stops showing the unknown
                // icon once the recipe is learned.
                cooking.RecipeKnown = cook.cookingRecipes.ContainsKey(cooking.MatchedRecipeName);
            }

            if (TryCreateCookingOutput(cooking, out Item? output) && output != null)
            {
                output.Stack = 1;
                // The fallback item (O)382 is not kept as the pot's output. It is dropped at the
                // stove and the cooking record is cleared.
                if (output.QualifiedItemId.Equals("(O)382", StringComparison.OrdinalIgnoreCase))
                {
                    DropCoalAndClearCookingState(stove, pot, cooking, output);
                    return;
                }

                List<Item> ingredientItems = CreateIngredientItems(cooking);
                services.Restaurant.CaptureCookingFacts(
                    output,
                    ingredientItems,
                    perfect || stage == CookingStage.Perfect);
                services.Store.ApplyCookingIngredientMultiplier(output, ingredientItems);
                services.Store.ApplyProcessValueTagToItem(output, "freshly_made");
                cooking.FinalOutput = services.Store.CaptureExactItemSnapshot(output);
            }
        }

        pot.modData[PotStateModDataKey] = cooking.FinalOutput == null ? EmptyPotState : FoodPotState;
    }

    /// <summary>
    /// Keeps existing widths when they form a valid layout: yellow 50–67, green at least 20, and at
    /// least one red unit after the two divider units. Otherwise it rolls new widths. For example,
    /// yellow 60 leaves 90 − 60 − 2 = 28, so green is random in 20–27, and yellow 67 forces green
    /// to exactly 20.
    /// </summary>
    private void EnsureCookingRegions(PotCookingStateV2 cooking)
    {
        int maximumYellowStart = CookingProgressWidth - cooking.YellowWidth - cooking.GreenWidth - 2;
        if (cooking.YellowWidth >= MinimumCookingYellowWidth
            && cooking.YellowWidth <= MaximumCookingYellowWidth
            && cooking.GreenWidth >= MinimumCookingGreenWidth
            && maximumYellowStart >= MinimumCookingRedWidth)
        {
            return;
        }

        cooking.YellowWidth = Game1.random.Next(MinimumCookingYellowWidth, MaximumCookingYellowWidth + 1);
        int remaining = CookingProgressWidth - cooking.YellowWidth - 2;
        int maximumGreenWidth = remaining - MinimumCookingRedWidth;
        cooking.GreenWidth = Game1.random.Next(MinimumCookingGreenWidth, maximumGreenWidth + 1);
    }

    /// <summary>
    /// Works out which dish the current ingredients would make and marks the result resolved. A
    /// matching cooking recipe gives its edible output, or the fallback (O)382 if its output is not
    /// edible. With no recipe, a single ingredient gives the store's cooked version if there is
    /// one. Anything else gives the fallback.
    /// </summary>
    private void RefreshExpectedCookingOutput(PotCookingStateV2 cooking)
    {
        cooking.OutputResolved = true;
        cooking.MatchedRecipeName = "";
        cooking.RecipeKnown = false;
        cooking.ExpectedOutputQualifiedItemId = "";
        List<Item> ingredientItems = CreateIngredientItems(cooking);
        if (ingredientItems.Count == 0)
        {
            return;
        }

        // The expected-output lookup falls back to the local player when the saved cook is not
        // present.
        Farmer cook = Game1.GetPlayer(cooking.CookPlayerId) ?? Game1.player;
        if (TryFindMatchingCookingRecipe(ingredientItems, cook, out string recipeName, out CraftingRecipe? recipe)
            && recipe != null)
        {
            cooking.MatchedRecipeName = recipeName;
            cooking.RecipeKnown = cook != null && cook.cookingRecipes.ContainsKey(recipeName);
            TryCreateRecipeOutput(recipe, out Item? recipeOutput);
            cooking.ExpectedOutputQualifiedItemId = IsEdibleCookingProduct(recipeOutput)
                ? recipeOutput!.QualifiedItemId
                : "(O)382";
            return;
        }

        cooking.ExpectedOutputQualifiedItemId = ingredientItems.Count == 1
                                                && services.Store.TryCreateCookedItem(ingredientItems[0], out SObject? single)
                                                && single != null
            ? single.QualifiedItemId
            : "(O)382";
    }

    /// <summary>
    /// Creates the actual output item by the same rules RefreshExpectedCookingOutput uses to name
    /// it, so the preview and the result agree. It returns false only when no ingredient snapshot
    /// can be rebuilt.
    /// </summary>
    private bool TryCreateCookingOutput(PotCookingStateV2 cooking, out Item? output)
    {
        output = null;
        var ingredientItems = CreateIngredientItems(cooking);
        if (ingredientItems.Count == 0)
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(cooking.MatchedRecipeName))
        {
            if (!TryCreateRecipeOutput(cooking.MatchedRecipeName, out output) || !IsEdibleCookingProduct(output))
            {
                output = ItemRegistry.Create("(O)382");
            }

            return output != null;
        }

        if (ingredientItems.Count == 1 &&
            services.Store.TryCreateCookedItem(ingredientItems[0], out SObject? cookedItem) &&
            cookedItem != null)
        {
            output = cookedItem;
            return true;
        }

        output = ItemRegistry.Create("(O)382");
        return output != null;
    }

    /// <summary>
    /// Used for migrated records whose saved output no longer matches the newly resolved dish. It
    /// rebuilds and snapshots the current output, but refuses when the result would be the fallback
    /// item. Only the main player applies restaurant facts, ingredient value and the freshly_made
    /// tag.
    /// </summary>
    private bool TryRebuildMigratedCookingOutput(PotCookingStateV2 cooking)
    {
        if (!TryCreateCookingOutput(cooking, out Item? output)
            || output is not SObject sourceObject
            || sourceObject.QualifiedItemId.Equals("(O)382", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        sourceObject.Stack = 1;
        if (Context.IsMainPlayer)
        {
            List<Item> migratedIngredientItems = CreateIngredientItems(cooking);
            services.Restaurant.CaptureCookingFacts(
                sourceObject,
                migratedIngredientItems,
                IsPerfectCookingJudgement(cooking));
            services.Store.ApplyCookingIngredientMultiplier(sourceObject, migratedIngredientItems);
            services.Store.ApplyProcessValueTagToItem(sourceObject, "freshly_made");
        }

        cooking.FinalOutput = services.Store.CaptureExactItemSnapshot(sourceObject);
        return true;
    }

    /// <summary>
    /// Rebuilds items from the ingredient snapshots and drops any that fail. A refrigerated item is
    /// swapped for its preserved original, so recipe matching and cooking see the underlying
    /// ingredient.
    /// </summary>
    private List<Item> CreateIngredientItems(PotCookingStateV2 cooking)
    {
        return cooking.Ingredients
            .Select(snapshot => services.Store.CreateExactItemSnapshotItem(snapshot))
            .Where(item => item != null)
            .Select(item => item!)
            .Select(item => item is SObject seafood
                            && services.Store.IsRefrigeratedItem(seafood)
                            && services.Store.TryGetRefrigeratedOriginalObject(seafood, out SObject? preserved)
                            && preserved != null
                ? preserved
                : item)
            .ToList();
    }

    /// <summary>
    /// Tries every cooking recipe, recipes the cook knows first and then by ordinal name, so the
    /// match is deterministic. A recipe qualifies only if it does not produce a gift box, its total
    /// unit count equals the number of pot ingredients exactly, and every required unit can be
    /// given a distinct ingredient.
    /// </summary>
    private bool TryFindMatchingCookingRecipe(
        IReadOnlyList<Item> ingredients,
        Farmer? cook,
        out string recipeName,
        out CraftingRecipe? recipe)
    {
        recipeName = "";
        recipe = null;
        // The game's recipe table is loaded here if nothing has filled it yet.
        CraftingRecipe.cookingRecipes ??= DataLoader.CookingRecipes(Game1.content);
        foreach (string candidateName in CraftingRecipe.cookingRecipes.Keys
                     .OrderByDescending(name => cook != null && cook.cookingRecipes.ContainsKey(name))
                     .ThenBy(name => name, StringComparer.Ordinal))
        {
            CraftingRecipe candidateRecipe;
            try
            {
                candidateRecipe = new CraftingRecipe(candidateName, true);
            }
            catch
            {
                continue;
            }

            if (candidateRecipe.itemToProduce.Any(services.GiftBoxes.IsGiftBoxItemId)
                || candidateRecipe.recipeList.Values.Sum(value => Math.Max(0, value)) != ingredients.Count)
            {
                continue;
            }

            // Expands each requirement into one entry per unit, so {A: 2, B: 1} becomes [A, A, B].
            // The entries are then sorted by how few ingredients satisfy each one, so the most
            // constrained requirement is tried first.
            var requirements = candidateRecipe.recipeList
                .SelectMany(pair => Enumerable.Repeat(pair.Key, Math.Max(0, pair.Value)))
                .OrderBy(requirement => ingredients.Count(item => CraftingRecipe.ItemMatchesForCrafting(item, requirement)))
                .ToList();
            if (!CanAssignIngredients(requirements, ingredients, 0, new bool[ingredients.Count]))
            {
                continue;
            }

            recipeName = candidateName;
            recipe = candidateRecipe;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Backtracking search that gives each requirement a different ingredient. It marks an
    /// ingredient as used, recurses into the next requirement, and unmarks it if that branch fails.
    /// It returns true once every requirement has been assigned.
    /// </summary>
    private static bool CanAssignIngredients(
        IReadOnlyList<string> requirements,
        IReadOnlyList<Item> ingredients,
        int requirementIndex,
        bool[] used)
    {
        if (requirementIndex >= requirements.Count)
        {
            return true;
        }

        string requirement = requirements[requirementIndex];
        for (int ingredientIndex = 0; ingredientIndex < ingredients.Count; ingredientIndex++)
        {
            if (used[ingredientIndex]
                || !CraftingRecipe.ItemMatchesForCrafting(ingredients[ingredientIndex], requirement))
            {
                continue;
            }

            used[ingredientIndex] = true;
            if (CanAssignIngredients(requirements, ingredients, requirementIndex + 1, used))
            {
                return true;
            }

            used[ingredientIndex] = false;
        }

        return false;
    }

    /// <summary>
    /// Draws the cooking HUD above a lit stove whose pot has ingredients: the cached bar texture,
    /// then the dish preview, then the stage text. The HUD sits 44.5 pixels left of and 112 pixels
    /// above the stove frame's top, at layer 0.999 so it stays over world sprites.
    /// </summary>
    private void TryDrawCookingHud(SObject stove, SpriteBatch spriteBatch, int x, int y, float alpha)
    {
        if (stove.lastInputItem.Value is not { } pot || !IsPot(pot))
        {
            return;
        }

        PotCookingStateV2 cooking = ReadPotCookingState(pot);
        if (cooking.Ingredients.Count == 0)
        {
            return;
        }

        // Both HUD textures are loaded through LocalizedUiTexture on first use and reset by
        // InvalidateCookingContentCaches.
        cookingHudTexture ??= LocalizedUiTexture.Load(services, "assets/ui/kitchen/cooking_hud.png");
        unknownCookingOutputTexture ??= LocalizedUiTexture.Load(services, "assets/ui/kitchen/unknown_output.png");
        Vector2 stoveTile = new(x * 64f, (y + 1) * 64f - GasStoveFrameHeight);
        Vector2 hudWorldPosition = stoveTile + new Vector2(-44.5f, -112f);
        Vector2 hudScreenPosition = Game1.GlobalToLocal(Game1.viewport, hudWorldPosition);
        var hudBounds = new Rectangle(
            (int)hudScreenPosition.X,
            (int)hudScreenPosition.Y,
            CookingHudWidth,
            CookingHudHeight);

        Texture2D renderTexture = GetCookingHudRenderTexture(stove, cooking);
        spriteBatch.Draw(renderTexture, hudBounds, renderTexture.Bounds, Color.White * alpha, 0f, Vector2.Zero, SpriteEffects.None, 0.999f);
        DrawCookingPreview(spriteBatch, cooking, hudBounds, alpha);
        DrawCookingStatus(spriteBatch, cooking, hudBounds, alpha);
    }

    /// <summary>
    /// With two or more ingredients and no matched or known recipe, the unknown-output icon is
    /// shown. Otherwise the stored output is shown, or the expected item if there is none yet. A
    /// single ingredient therefore always shows its expected cooked form.
    /// </summary>
    private void DrawCookingPreview(SpriteBatch spriteBatch, PotCookingStateV2 cooking, Rectangle hudBounds, float alpha)
    {
        Rectangle itemBounds = GetCookingHudItemBounds(hudBounds);
        bool useUnknownPreview = cooking.Ingredients.Count >= 2
                                 && (string.IsNullOrWhiteSpace(cooking.MatchedRecipeName) || !cooking.RecipeKnown);
        if (useUnknownPreview)
        {
            Texture2D unknownPreview = unknownCookingOutputTexture!;
            spriteBatch.Draw(unknownPreview, itemBounds, unknownPreview.Bounds, Color.White * alpha, 0f, Vector2.Zero, SpriteEffects.None, 1f);
            return;
        }

        Item? previewItem = cooking.FinalOutput != null
            ? services.Store.CreateExactItemSnapshotItem(cooking.FinalOutput)
            : CreateExpectedPreviewItem(cooking);
        DrawKitchenHudItem(spriteBatch, previewItem, hudBounds, alpha);
    }

    /// <summary>
    /// Places the item's 64-pixel cell centred on the HUD item slot, drawn at 0.75 scale with the
    /// stack count hidden.
    /// </summary>
    private static void DrawKitchenHudItem(SpriteBatch spriteBatch, Item? item, Rectangle hudBounds, float alpha)
    {
        if (item == null)
        {
            return;
        }

        Rectangle itemBounds = GetCookingHudItemBounds(hudBounds);
        item.drawInMenu(
            spriteBatch,
            new Vector2(itemBounds.Center.X - 32f, itemBounds.Center.Y - 32f),
            0.75f,
            alpha,
            1f,
            StackDrawType.Hide,
            Color.White,
            drawShadow: false);
    }

    /// <summary>
    /// Builds the item to preview by the same rules as TryCreateCookingOutput, without side effects
    /// on the cooking record.
    /// </summary>
    private Item CreateExpectedPreviewItem(PotCookingStateV2 cooking)
    {
        if (!string.IsNullOrWhiteSpace(cooking.MatchedRecipeName))
        {
            TryCreateRecipeOutput(cooking.MatchedRecipeName, out Item? recipeOutput);
            return IsEdibleCookingProduct(recipeOutput) ? recipeOutput! : ItemRegistry.Create("(O)382");
        }

        List<Item> ingredientItems = CreateIngredientItems(cooking);
        return ingredientItems.Count == 1
               && services.Store.TryCreateCookedItem(ingredientItems[0], out SObject? cookedItem)
            ? cookedItem!
            : ItemRegistry.Create("(O)382");
    }

    /// <summary>
    /// Recipe data can name items that fail to create. Such failures are logged at Trace level and
    /// treated as no output.
    /// </summary>
    private bool TryCreateRecipeOutput(CraftingRecipe recipe, out Item? output)
    {
        output = null;
        try
        {
            output = recipe.createItem();
            return output != null;
        }
        catch (Exception ex)
        {
            services.Monitor.Log($"COS skipped an invalid cooking recipe output: {ex.Message}", LogLevel.Trace);
            return false;
        }
    }

    /// <summary>
    /// Constructs the recipe by name first. An unknown or broken name is also logged at Trace level
    /// and gives false.
    /// </summary>
    private bool TryCreateRecipeOutput(string recipeName, out Item? output)
    {
        output = null;
        if (string.IsNullOrWhiteSpace(recipeName))
        {
            return false;
        }

        try
        {
            var recipe = new CraftingRecipe(recipeName, true);
            return TryCreateRecipeOutput(recipe, out output);
        }
        catch (Exception ex)
        {
            services.Monitor.Log($"COS skipped invalid cooking recipe '{recipeName}': {ex.Message}", LogLevel.Trace);
            return false;
        }
    }

    /// <summary>
    /// Only a regular object that is not a big craftable and is not marked inedible counts as an
    /// edible cooking product.
    /// </summary>
    private static bool IsEdibleCookingProduct(Item? item)
    {
        return item is SObject recipeObject
               && !recipeObject.bigCraftable.Value
               && recipeObject.Edibility != SObject.inedible;
    }

    /// <summary>
    /// Returns a per-stove HUD texture, redrawn only when the progress, yellow width or green width
    /// changed. A redraw restores the base art, tints the three track regions, overlays the filled
    /// part of each region in full colour, and adds the two dividers. For example, yellow 60 and
    /// green 25 give a 90-pixel yellow run and greenStart = round((60 + 1 + 25) × 1.5) = 129.
    /// </summary>
    private Texture2D GetCookingHudRenderTexture(SObject stove, PotCookingStateV2 cooking)
    {
        EnsureCookingHudBasePixels();
        if (!cookingHudRenderStates.TryGetValue(stove, out CookingHudRenderState? renderState))
        {
            renderState = new CookingHudRenderState(Game1.graphics.GraphicsDevice, CookingHudWidth, CookingHudHeight);
            cookingHudRenderStates.Add(stove, renderState);
            cookingHudRenderStateReferences.Add(new WeakReference<CookingHudRenderState>(renderState));
        }

        int progressPixels = System.Math.Clamp(cooking.ProgressPixels, 0, CookingProgressWidth);
        if (renderState.ProgressPixels == progressPixels
            && renderState.YellowWidth == cooking.YellowWidth
            && renderState.GreenWidth == cooking.GreenWidth)
        {
            return renderState.Texture;
        }

        // Starting each redraw from a fresh copy of the base pixels removes the previous frame's
        // fill.
        Array.Copy(cookingHudBasePixels!, renderState.Pixels, renderState.Pixels.Length);
        Rectangle scaledProgressSourceBounds = ScaleCookingHudSourceBounds(CookingHudProgressSourceBounds);
        int progressX = scaledProgressSourceBounds.X;
        int progressY = scaledProgressSourceBounds.Y;
        int yellowWidth = ScaleCookingHudUnit(cooking.YellowWidth);
        // Marks the end of the green zone in pixels: yellow, plus one divider unit, plus green.
        int greenStart = ScaleCookingHudUnit(cooking.YellowWidth + MinimumCookingRedWidth + cooking.GreenWidth);
        int scaledFilledWidth = ScaleCookingHudUnit(progressPixels);
        int progressWidth = scaledProgressSourceBounds.Width;
        int progressHeight = scaledProgressSourceBounds.Height;
        int scaledUnit = ScaleCookingHudUnit(MinimumCookingRedWidth);
        TintCookingHudRect(renderState.Pixels,
            new Rectangle(progressX, progressY, ScaleCookingHudUnit(cooking.YellowWidth), progressHeight),
            CookingColor);
        TintCookingHudRect(renderState.Pixels,
            new Rectangle(progressX + yellowWidth + scaledUnit, progressY,
                ScaleCookingHudUnit(cooking.GreenWidth), progressHeight),
            CompleteColor);
        TintCookingHudRect(renderState.Pixels,
            new Rectangle(progressX + greenStart + scaledUnit, progressY,
                progressWidth - greenStart - scaledUnit, progressHeight),
            BurntColor);
        FillCookingHudProgressSegment(renderState.Pixels, progressX, progressY, 0,
            ScaleCookingHudUnit(cooking.YellowWidth), scaledFilledWidth, progressHeight, CookingColor);
        FillCookingHudProgressSegment(renderState.Pixels, progressX, progressY,
            yellowWidth + scaledUnit, ScaleCookingHudUnit(cooking.GreenWidth), scaledFilledWidth, progressHeight, CompleteColor);
        FillCookingHudProgressSegment(renderState.Pixels, progressX, progressY,
            greenStart + scaledUnit, progressWidth - greenStart - scaledUnit, scaledFilledWidth, progressHeight, BurntColor);
        // The dividers are one unit wide and two units tall, offset one unit down, and sit at the
        // yellow/green and green/red boundaries.
        FillCookingHudRect(renderState.Pixels,
            new Rectangle(progressX + yellowWidth, progressY + scaledUnit, scaledUnit, 2 * scaledUnit),
            PerfectDividerColor);
        FillCookingHudRect(renderState.Pixels,
            new Rectangle(progressX + greenStart, progressY + scaledUnit, scaledUnit, 2 * scaledUnit),
            PerfectDividerColor);
        renderState.ProgressPixels = progressPixels;
        renderState.YellowWidth = cooking.YellowWidth;
        renderState.GreenWidth = cooking.GreenWidth;
        renderState.Texture.SetData(renderState.Pixels);
        return renderState.Texture;
    }

    /// <summary>
    /// Draws the sink or prep HUD, a single green fill over the dark track. It shares the
    /// render-state cache with the cooking HUD but marks it with −2 widths, so switching between
    /// HUD styles forces a redraw. For example, 30 of 90 units fill 135 × 30 / 90 = 45 pixels.
    /// </summary>
    private Texture2D GetKitchenProcessHudRenderTexture(SObject station, int rawProgress)
    {
        EnsureCookingHudBasePixels();
        if (!cookingHudRenderStates.TryGetValue(station, out CookingHudRenderState? renderState))
        {
            renderState = new CookingHudRenderState(Game1.graphics.GraphicsDevice, CookingHudWidth, CookingHudHeight);
            cookingHudRenderStates.Add(station, renderState);
            cookingHudRenderStateReferences.Add(new WeakReference<CookingHudRenderState>(renderState));
        }

        int progressPixels = Math.Clamp(rawProgress, 0, ProcessProgressMaximum);
        if (renderState.ProgressPixels == progressPixels
            && renderState.YellowWidth == -2
            && renderState.GreenWidth == -2)
        {
            return renderState.Texture;
        }

        Array.Copy(cookingHudBasePixels!, renderState.Pixels, renderState.Pixels.Length);
        Rectangle scaledProgressSourceBounds = ScaleCookingHudSourceBounds(CookingHudProgressSourceBounds);
        int progressX = scaledProgressSourceBounds.X;
        int progressY = scaledProgressSourceBounds.Y;
        int progressWidth = scaledProgressSourceBounds.Width;
        int progressHeight = scaledProgressSourceBounds.Height;
        FillCookingHudRect(renderState.Pixels,
            new Rectangle(progressX, progressY, progressWidth, progressHeight),
            CookingProgressBackgroundColor);
        int filledWidth = (int)MathF.Round(progressWidth * progressPixels / (float)ProcessProgressMaximum);
        if (filledWidth > 0)
        {
            FillCookingHudRect(renderState.Pixels,
                new Rectangle(progressX, progressY, filledWidth, progressHeight),
                CompleteColor);
        }

        renderState.ProgressPixels = progressPixels;
        renderState.YellowWidth = -2;
        renderState.GreenWidth = -2;
        renderState.Texture.SetData(renderState.Pixels);
        return renderState.Texture;
    }

    /// <summary>
    /// Builds the 153×120 base once by nearest-neighbour sampling of the loaded art. For example,
    /// destination x = 100 reads source x = 100 × 51 / 153 = 33. It needs cookingHudTexture to be
    /// loaded first, which both HUD draw paths do before calling it.
    /// </summary>
    private void EnsureCookingHudBasePixels()
    {
        if (cookingHudBasePixels != null)
        {
            return;
        }

        // The destination is a crisp nearest-neighbour upscale of the existing source art.
        Texture2D source = cookingHudTexture!;
        var sourceLayout = new Color[source.Width * source.Height];
        source.GetData(sourceLayout);
        cookingHudBasePixels = new Color[CookingHudWidth * CookingHudHeight];
        for (int destinationY = 0; destinationY < CookingHudHeight; destinationY++)
        {
            int sourceY = Math.Min(source.Height - 1,
                destinationY * source.Height / CookingHudHeight);
            for (int destinationX = 0; destinationX < CookingHudWidth; destinationX++)
            {
                int sourceX = Math.Min(source.Width - 1,
                    destinationX * source.Width / CookingHudWidth);
                cookingHudBasePixels[destinationY * CookingHudWidth + destinationX] =
                    sourceLayout[sourceY * source.Width + sourceX];
            }
        }
    }

    /// <summary>
    /// Fills only the part of one region that progress has passed: for example, 100 filled pixels
    /// over a segment starting at 90 that is 37 wide fills 10 pixels.
    /// </summary>
    private static void FillCookingHudProgressSegment(
        Color[] pixels,
        int barX,
        int barY,
        int segmentStart,
        int segmentWidth,
        int progress,
        int progressHeight,
        Color color)
    {
        int filledWidth = Math.Clamp(progress - segmentStart, 0, segmentWidth);
        if (filledWidth <= 0)
        {
            return;
        }

        FillCookingHudRect(pixels,
            new Rectangle(barX + segmentStart, barY, filledWidth, progressHeight),
            color);
    }

    /// <summary>
    /// Converts bar units to HUD pixels at ×1.5 with a floor of 1. So 1 unit gives 2 pixels,
    /// because MathF.Round rounds 1.5 to even, and 0 still gives 1.
    /// </summary>
    private static int ScaleCookingHudUnit(int value)
    {
        return Math.Max(1, (int)MathF.Round(value * CookingHudRenderScale));
    }

    private static Rectangle ScaleCookingHudSourceBounds(Rectangle sourceBounds)
    {
        return new Rectangle(
            sourceBounds.X * CookingHudScale,
            sourceBounds.Y * CookingHudScale,
            sourceBounds.Width * CookingHudScale,
            sourceBounds.Height * CookingHudScale);
    }

    private static Rectangle GetCookingHudItemBounds(Rectangle hudBounds)
    {
        Rectangle scaledItemSourceBounds = ScaleCookingHudSourceBounds(CookingHudItemSourceBounds);
        return new Rectangle(
            hudBounds.X + scaledItemSourceBounds.X,
            hudBounds.Y + scaledItemSourceBounds.Y,
            scaledItemSourceBounds.Width,
            scaledItemSourceBounds.Height);
    }

    /// <summary>
    /// Blends each pixel 42% toward the region colour and forces it opaque. Transparent pixels are
    /// first replaced by the track background, so gaps in the art take the tint too. The bounds are
    /// clipped to the HUD size.
    /// </summary>
    private static void TintCookingHudRect(Color[] pixels, Rectangle bounds, Color color)
    {
        int right = Math.Min(CookingHudWidth, bounds.Right);
        int bottom = Math.Min(CookingHudHeight, bounds.Bottom);
        for (int y = Math.Max(0, bounds.Y); y < bottom; y++)
        for (int x = Math.Max(0, bounds.X); x < right; x++)
        {
            int index = y * CookingHudWidth + x;
            Color destination = pixels[index];
            if (destination.A == 0)
            {
                destination = CookingProgressBackgroundColor;
            }

            pixels[index] = new Color(
                (byte)Math.Clamp((int)MathF.Round(MathHelper.Lerp(destination.R, color.R, CookingProgressTrackTint)), 0, 255),
                (byte)Math.Clamp((int)MathF.Round(MathHelper.Lerp(destination.G, color.G, CookingProgressTrackTint)), 0, 255),
                (byte)Math.Clamp((int)MathF.Round(MathHelper.Lerp(destination.B, color.B, CookingProgressTrackTint)), 0, 255),
                (byte)255);
        }
    }

    private static void FillCookingHudRect(Color[] pixels, Rectangle bounds, Color color)
    {
        int right = Math.Min(CookingHudWidth, bounds.Right);
        int bottom = Math.Min(CookingHudHeight, bounds.Bottom);
        for (int y = Math.Max(0, bounds.Y); y < bottom; y++)
        {
            for (int x = Math.Max(0, bounds.X); x < right; x++)
            {
                pixels[y * CookingHudWidth + x] = color;
            }
        }
    }

    /// <summary>
    /// Chooses the localized stage label. Its text box is given in source units and scaled by 1.5
    /// onto the HUD.
    /// </summary>
    private static void DrawCookingStatus(
        SpriteBatch spriteBatch,
        PotCookingStateV2 cooking,
        Rectangle hudBounds,
        float alpha)
    {
        string status = GetDisplayedCookingStage(cooking) switch
        {
            CookingStage.Perfect => I18n.Get("kitchen.cooking.status.perfect"),
            CookingStage.Completed => I18n.Get("kitchen.cooking.status.completed"),
            CookingStage.Burnt => I18n.Get("kitchen.cooking.status.burnt"),
            _ => I18n.Get("kitchen.cooking.status.cooking")
        };

        float scale = CookingHudRenderScale;
        var textBounds = new Rectangle(
            hudBounds.X + (int)MathF.Round(55f * scale),
            hudBounds.Y + (int)MathF.Round(34f * scale),
            (int)MathF.Round(CookingHudSourceHeight * scale),
            (int)MathF.Round(23f * scale));
        UiText.DrawBounded(
            spriteBatch,
            Game1.smallFont,
            status,
            textBounds,
            Color.Black * alpha,
            KitchenHudStatusTextScale,
            0.2f,
            UiTextAlignment.Center,
            UiTextVerticalAlignment.Center,
            1,
            false,
            1f);
    }

    /// <summary>
    /// Classifies progress against the green window, from perfectStart = Y + 1 to perfectEnd = Y +
    /// G + 2. For example, with Y = 60 and G = 25, 61 and 87 are Perfect, 62–86 are Completed, 88
    /// and above are Burnt, and 60 or below is still Cooking.
    /// </summary>
    private static CookingStage GetCookingStage(PotCookingStateV2 cooking)
    {
        if (cooking.Ingredients.Count == 0 || cooking.YellowWidth <= 0 || cooking.GreenWidth <= 0)
        {
            return CookingStage.Cooking;
        }

        int perfectStart = cooking.YellowWidth + MinimumCookingRedWidth;
        int perfectEnd = cooking.YellowWidth + cooking.GreenWidth + 2;
        if (cooking.ProgressPixels == perfectStart || cooking.ProgressPixels == perfectEnd)
        {
            return CookingStage.Perfect;
        }

        if (cooking.ProgressPixels > perfectStart && cooking.ProgressPixels < perfectEnd)
        {
            return CookingStage.Completed;
        }

        return cooking.ProgressPixels > perfectEnd ? CookingStage.Burnt : CookingStage.Cooking;
    }

    /// <summary>
    /// True within ±2 units of either green boundary. With Y = 60 and G = 25 that is 59–63 or
    /// 85–89, so it can mark ready a pot still in the Cooking stage and spare one already in the
    /// Burnt stage.
    /// </summary>
    private static bool IsPerfectCookingJudgement(PotCookingStateV2 cooking)
    {
        if (cooking.Ingredients.Count == 0 || cooking.YellowWidth <= 0 || cooking.GreenWidth <= 0)
        {
            return false;
        }

        int perfectStart = cooking.YellowWidth + MinimumCookingRedWidth;
        int perfectEnd = cooking.YellowWidth + cooking.GreenWidth + 2;
        return Math.Abs(cooking.ProgressPixels - perfectStart) <= PerfectJudgementTolerance
               || Math.Abs(cooking.ProgressPixels - perfectEnd) <= PerfectJudgementTolerance;
    }

    private static bool IsCookingReadyForOutput(PotCookingStateV2 cooking)
    {
        return IsPerfectCookingJudgement(cooking)
               || GetCookingStage(cooking) is CookingStage.Perfect or CookingStage.Completed;
    }

    private static bool IsCookingBurnt(PotCookingStateV2 cooking)
    {
        return !IsPerfectCookingJudgement(cooking)
               && GetCookingStage(cooking) == CookingStage.Burnt;
    }

    private static CookingStage GetDisplayedCookingStage(PotCookingStateV2 cooking)
    {
        return GetCookingStage(cooking);
    }

    /// <summary>
    /// Hides sprites for ingredients in the milk category and for four specific object IDs. For a
    /// refrigerated item, the check uses its preserved original.
    /// </summary>
    private bool ShouldHidePotIngredientSprite(Item ingredient)
    {
        if (ingredient is not SObject recipeObject)
        {
            return false;
        }

        SObject lookupObject = recipeObject;
        if (services.Store.IsRefrigeratedItem(recipeObject)
            && services.Store.TryGetRefrigeratedOriginalObject(recipeObject, out SObject? preserved)
            && preserved != null)
        {
            lookupObject = preserved;
        }

        return lookupObject.Category == SObject.MilkCategory ||
               lookupObject.QualifiedItemId.Equals("(O)247", StringComparison.OrdinalIgnoreCase) ||
               lookupObject.QualifiedItemId.Equals("(O)245", StringComparison.OrdinalIgnoreCase) ||
               lookupObject.QualifiedItemId.Equals("(O)246", StringComparison.OrdinalIgnoreCase) ||
               lookupObject.QualifiedItemId.Equals("(O)419", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Drops the fallback output and wipes the cooking record. If the stove has no location, every
    /// location is searched for a stove holding this same pot instance, and the search stops at the
    /// first hit. Failing that, the current location is used. The item drops at the stove's tile
    /// centre.
    /// </summary>
    private void DropCoalAndClearCookingState(SObject stove, Item pot, PotCookingStateV2 cooking, Item output)
    {
        GameLocation? location = stove.Location;
        if (location == null)
        {
            Utility.ForEachLocation(candidate =>
            {
                SObject? foundStove = candidate.objects.Values.FirstOrDefault(obj =>
                    obj.QualifiedItemId.Equals(GasStoveQualifiedItemId, StringComparison.OrdinalIgnoreCase)
                    && obj.lastInputItem.Value == pot);
                if (foundStove != null)
                {
                    stove = foundStove;
                    location = candidate;
                    return false;
                }

                return true;
            });
        }

        location ??= Game1.currentLocation ?? Game1.player?.currentLocation;
        if (location != null)
        {
            Vector2 position = stove == null ? Game1.player?.Position ?? Vector2.Zero : stove.TileLocation * 64f + new Vector2(32f);
            Game1.createItemDebris(output, position, -1, location);
        }

        cooking.Ingredients.Clear();
        cooking.ProgressPixels = 0;
        cooking.YellowWidth = 0;
        cooking.GreenWidth = 0;
        cooking.MatchedRecipeName = "";
        cooking.RecipeKnown = false;
        cooking.ExpectedOutputQualifiedItemId = "";
        cooking.OutputResolved = false;
        cooking.FinalOutput = null;
        cooking.TossInProgress = false;
        cooking.PendingTossProgress = 0;
        pot.modData[PotStateModDataKey] = EmptyPotState;
    }

    /// <summary>
    /// Empties a pot completely: the state becomes empty and both the current and legacy cooking
    /// records are removed.
    /// </summary>
    private void ResetServedPot(Item pot)
    {
        pot.modData[PotStateModDataKey] = EmptyPotState;
        pot.modData.Remove(PotCookingStateModDataKey);
        pot.modData.Remove(LegacyPotCookingStateModDataKey);
    }

    /// <summary>
    /// Keys listed here are shown as error HUD messages. TryServeCarriedPotAt also uses the list to
    /// tell when a restaurant serve was refused.
    /// </summary>
    public static bool IsErrorFeedback(string messageKey)
    {
        return messageKey.Equals("kitchen.dish_rack.full", StringComparison.OrdinalIgnoreCase)
               || messageKey.Equals("kitchen.dish_rack.empty", StringComparison.OrdinalIgnoreCase)
               || messageKey.Equals("kitchen.inventory_full", StringComparison.OrdinalIgnoreCase)
               || messageKey.Equals("kitchen.sink.empty", StringComparison.OrdinalIgnoreCase)
               || messageKey.Equals("kitchen.sink.busy", StringComparison.OrdinalIgnoreCase)
               || messageKey.Equals("kitchen.prep_station.empty", StringComparison.OrdinalIgnoreCase)
               || messageKey.Equals("kitchen.prep_station.invalid_item", StringComparison.OrdinalIgnoreCase)
               || messageKey.Equals("kitchen.gas_stove.pot_already_placed", StringComparison.OrdinalIgnoreCase)
               || messageKey.Equals("kitchen.gas_stove.no_ingredients", StringComparison.OrdinalIgnoreCase)
               || messageKey.Equals("kitchen.gas_stove.toss_in_progress", StringComparison.OrdinalIgnoreCase)
               || messageKey.Equals("kitchen.gas_stove.pot_not_empty", StringComparison.OrdinalIgnoreCase)
               || messageKey.Equals("kitchen.gas_stove.already_cooked", StringComparison.OrdinalIgnoreCase)
               || messageKey.Equals("kitchen.gas_stove.burnt", StringComparison.OrdinalIgnoreCase)
               || messageKey.Equals("kitchen.gas_stove.not_ready", StringComparison.OrdinalIgnoreCase)
               || messageKey.Equals("kitchen.serve.shelf_rejected", StringComparison.OrdinalIgnoreCase)
               || messageKey.Equals("kitchen.gas_stove.invalid_pot", StringComparison.OrdinalIgnoreCase)
               || messageKey.Equals("restaurant.pickup.invalid_item", StringComparison.OrdinalIgnoreCase)
               || messageKey.Equals("restaurant.pickup.need_plate", StringComparison.OrdinalIgnoreCase)
               || messageKey.Equals("restaurant.pickup.dish_occupied", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Does nothing for an empty key, which is how handlers report an action that needs no message.
    /// </summary>
    public static void ShowFeedback(string messageKey)
    {
        if (!string.IsNullOrWhiteSpace(messageKey))
        {
            Game1.addHUDMessage(new HUDMessage(I18n.Get(messageKey), IsErrorFeedback(messageKey) ? HUDMessage.error_type : HUDMessage.newQuest_type));
        }
    }

    /// <summary>
    /// Gives one of each kitchen placeable and tool, four plates and one dirty plate. Anything that
    /// does not fit is dropped at the farmer's position.
    /// </summary>
    public void GiveDebugSet(Farmer who)
    {
        foreach ((string id, int count) in new[]
                 {
                     (DishRackQualifiedItemId, 1),
                     (SinkQualifiedItemId, 1),
                     (PrepStationQualifiedItemId, 1),
                     (SemiAutoSinkQualifiedItemId, 1),
                     (SemiAutoPrepStationQualifiedItemId, 1),
                     (GasStoveQualifiedItemId, 1),
                     (KitchenWasteBinQualifiedItemId, 1),
                     (KnifeQualifiedItemId, 1),
                     (SpatulaQualifiedItemId, 1),
                     (PotQualifiedItemId, 1),
                     (PlateQualifiedItemId, 4),
                     (DirtyPlateQualifiedItemId, 1)
                 })
        {
            Item? leftover = who.addItemToInventory(ItemRegistry.Create(id, count));
            if (leftover != null && who.currentLocation != null)
            {
                Game1.createItemDebris(leftover, who.Position, who.FacingDirection, who.currentLocation);
            }
        }
    }

    /// <summary>
    /// Resets everything tied to loaded content. Carry state is reset first so a movement lock is
    /// released, then audio, then the cached textures, then the runtime tables, which start empty.
    /// </summary>
    public void InvalidateContentCaches()
    {
        ResetPlayerCarryState();
        InvalidateKitchenAudio();
        dishRackStatesTexture = null;
        sinkWorldTexture = null;
        sinkAnimationTexture = null;
        prepStationWorldTexture = null;
        gasStoveWorldTexture = null;
        gasStoveAnimationTexture = null;
        stoveSmokeAnimationTexture = null;
        potTexture = null;
        foodPotTexture = null;
        InvalidateCookingContentCaches();
        sinkAnimationStates = new ConditionalWeakTable<SObject, SinkAnimationState>();
        sinkWashRuntimeStates = new ConditionalWeakTable<SObject, SinkWashRuntimeState>();
        stoveTossAnimationStates = new ConditionalWeakTable<SObject, StoveTossAnimationState>();
        spatulaTossPlayerStates = new ConditionalWeakTable<Farmer, SpatulaTossPlayerState>();
    }

    /// <summary>
    /// Disposes the GPU textures of any HUD render states still alive before the table is replaced.
    /// The process accumulators are reset here too.
    /// </summary>
    private void InvalidateCookingContentCaches()
    {
        foreach (WeakReference<CookingHudRenderState> reference in cookingHudRenderStateReferences)
        {
            if (reference.TryGetTarget(out CookingHudRenderState? renderState))
            {
                renderState.Dispose();
            }
        }

        cookingHudRenderStateReferences.Clear();
        cookingHudRenderStates = new ConditionalWeakTable<SObject, CookingHudRenderState>();
        cookingHudTexture = null;
        unknownCookingOutputTexture = null;
        cookingHudBasePixels = null;
        cookingProgressStates = new ConditionalWeakTable<SObject, CookingProgressRuntime>();
    }

    /// <summary>
    /// Runs each tick for the local player. The sink hold is advanced before the audio update, so
    /// audio sees this tick's hold. While a spatula or action animation is active, movement stays
    /// locked. After it ends, movement is restored and the entry is dropped.
    /// </summary>
    public void UpdateLocalPlayerState()
    {
        UpdateLocalSinkHold();
        UpdateLocalKitchenAudio();

        Farmer? player = Game1.player;
        if (player is null || !spatulaTossPlayerStates.TryGetValue(player, out SpatulaTossPlayerState? state))
        {
            return;
        }

        if (GetAnimationMilliseconds() < state.ActiveUntilMilliseconds)
        {
            LockLocalSpatulaTossMovement(player, state);
            return;
        }

        ReleaseLocalSpatulaTossMovement(player, state);
        spatulaTossPlayerStates.Remove(player);
    }

    /// <summary>
    /// Records which farmer is about to draw and whether it carries a loaded pot or is mid-toss. A
    /// tossing farmer is turned to face up for the draw, and leftover renderer flags are cleared.
    /// </summary>
    public void BeginFarmerDraw(Farmer who)
    {
        renderingCarriedPot = IsCarryingLoadedPot(who);
        renderingCarriedPotFarmer = renderingCarriedPot ? who : null;
        renderingSpatulaToss = IsSpatulaTossPlayerActive(who);
        renderingSpatulaTossFarmer = renderingSpatulaToss ? who : null;
        if (renderingSpatulaToss)
        {
            who.faceDirection(Game1.up);
        }

        EndFarmerRendererDraw();
    }

    public void EndFarmerDraw()
    {
        renderingCarriedPot = false;
        renderingCarriedPotFarmer = null;
        renderingSpatulaToss = false;
        renderingSpatulaTossFarmer = null;
        EndFarmerRendererDraw();
    }

    /// <summary>
    /// Arms the body and arm interception for this renderer pass. It only arms for a carried pot or
    /// toss in a basic movement frame, outside UI drawing and swimming, when the reflected base
    /// texture contains all three source cells. A farmer carrying a pot while facing up has the pot
    /// drawn first, behind the body.
    /// </summary>
    public void BeginFarmerRendererDraw(
        FarmerRenderer renderer,
        SpriteBatch spriteBatch,
        FarmerSprite.AnimationFrame animationFrame,
        int currentFrame,
        Rectangle sourceRect,
        Vector2 position,
        Vector2 origin,
        float layerDepth,
        int facingDirection,
        Color overrideColor,
        float rotation,
        float scale,
        Farmer who)
    {
        EndFarmerRendererDraw();

        // ReferenceEquals ties the pass to the farmer chosen in BeginFarmerDraw, so other farmers
        // drawn in between are left alone.
        bool drawsCarriedPot = renderingCarriedPot
                               && ReferenceEquals(who, renderingCarriedPotFarmer)
                               && IsCarryingLoadedPot(who);
        bool drawsSpatulaToss = renderingSpatulaToss
                                && ReferenceEquals(who, renderingSpatulaTossFarmer)
                                && IsSpatulaTossPlayerActive(who);
        int effectiveFacingDirection = drawsSpatulaToss ? Game1.up : facingDirection;
        if (!drawsCarriedPot && !drawsSpatulaToss
            || FarmerRenderer.isDrawingForUI
            || who.swimming.Value
            || (drawsSpatulaToss && facingDirection != Game1.up)
            || !IsBasicMovementFrame(currentFrame, effectiveFacingDirection)
            || FarmerBaseTextureField?.GetValue(renderer) is not Texture2D baseTexture)
        {
            return;
        }

        Rectangle bodySource = GetCarriedPotBodySource(effectiveFacingDirection);
        Rectangle armSource = GetCarriedPotArmSource(effectiveFacingDirection);
        if (!baseTexture.Bounds.Contains(sourceRect)
            || !baseTexture.Bounds.Contains(bodySource)
            || !baseTexture.Bounds.Contains(armSource))
        {
            return;
        }

        renderingCarriedPotBaseTexture = baseTexture;
        expectedCarriedPotBodySource = sourceRect;
        // When the frame uses an arm layer, its cell lies armOffset cells to the right of the body
        // cell: for example, an armOffset of 6 moves it 96 pixels right. A frame without one
        // expects no arm draw.
        expectedCarriedPotArmSource = animationFrame.armOffset > 0
            ? new Rectangle(sourceRect.X + animationFrame.armOffset * FarmerSheetCellWidth,
                sourceRect.Y,
                sourceRect.Width,
                sourceRect.Height)
            : Rectangle.Empty;
        renderingCarriedPotFacingDirection = effectiveFacingDirection;
        carriedPotRendererLayerDepth = layerDepth;
        carriedPotVanillaArmOffset = who.armOffset;
        // A walking pot carrier's custom arm bobs one sprite pixel, up when facing down and down
        // otherwise.
        carriedPotArmYOffsetPixels = drawsCarriedPot && who.movementDirections.Count > 0
            ? (facingDirection == Game1.down ? -1 : 1)
            : 0;
        carriedPotBodyDrawPending = true;
        carriedPotArmDrawPending = true;
        carriedPotCustomArmDrawn = false;
        carriedPotRendererDrawActive = true;
        renderContextDrawsCarriedPot = drawsCarriedPot;
        if (drawsCarriedPot && facingDirection == Game1.up)
        {
            DrawCarriedPot(renderer, who, spriteBatch, animationFrame, position, origin, layerDepth, facingDirection,
                overrideColor, rotation, scale, behindPlayer: true);
        }
    }

    /// <summary>
    /// Intercepts the single body draw whose texture and source match the armed pass. It draws the
    /// body, then the custom hand-and-pot arm cell at the vanilla arm offset, on the hair layer
    /// when facing up or the arms layer otherwise. Returning true means the caller should skip its
    /// own draw, and later vanilla arm draws are suppressed.
    /// </summary>
    public bool TryDrawCarriedPotCompositeBody(
        SpriteBatch spriteBatch,
        Texture2D texture,
        Vector2 position,
        Rectangle? sourceRectangle,
        Color color,
        float rotation,
        Vector2 origin,
        float scale,
        SpriteEffects effects,
        float layerDepth)
    {
        if (!carriedPotRendererDrawActive
            || drawingCarriedPotBodyComposite
            || !carriedPotBodyDrawPending
            || renderingCarriedPotBaseTexture == null
            || !ReferenceEquals(texture, renderingCarriedPotBaseTexture)
            || !sourceRectangle.HasValue
            || sourceRectangle.Value != expectedCarriedPotBodySource)
        {
            return false;
        }

        carriedPotBodyDrawPending = false;
        // The flag blocks re-entry while this method's own Draw calls run, and is cleared in
        // finally even if a draw throws.
        drawingCarriedPotBodyComposite = true;
        try
        {
            spriteBatch.Draw(
                texture,
                position,
                sourceRectangle,
                color,
                rotation,
                origin,
                scale,
                effects,
                layerDepth);

            // The cropped hand-and-pot layer receives the vanilla world arm offsets.
            Vector2 carriedArmPosition = position + carriedPotVanillaArmOffset;
            carriedArmPosition.Y += carriedPotArmYOffsetPixels * scale;
            FarmerRenderer.FarmerSpriteLayers layer = renderingCarriedPotFacingDirection == Game1.up
                ? FarmerRenderer.FarmerSpriteLayers.Hair
                : FarmerRenderer.FarmerSpriteLayers.Arms;
            spriteBatch.Draw(
                texture,
                carriedArmPosition,
                GetCarriedPotArmSource(renderingCarriedPotFacingDirection),
                color,
                rotation,
                origin,
                scale,
                effects,
                FarmerRenderer.GetLayerDepth(carriedPotRendererLayerDepth, layer));
            carriedPotCustomArmDrawn = true;
        }
        finally
        {
            drawingCarriedPotBodyComposite = false;
        }

        return true;
    }

    /// <summary>
    /// After the custom arm is drawn, any other full 16×32 cell drawn from the same base texture in
    /// this pass is suppressed, so the vanilla arm does not overlap it.
    /// </summary>
    public bool ShouldSuppressCarriedPotArmDraw(Texture2D texture, Rectangle? sourceRectangle)
    {
        return carriedPotRendererDrawActive
               && carriedPotCustomArmDrawn
               && !drawingCarriedPotBodyComposite
               && renderingCarriedPotBaseTexture != null
               && ReferenceEquals(texture, renderingCarriedPotBaseTexture)
               && sourceRectangle is { Width: FarmerSheetCellWidth, Height: FarmerSheetCellHeight };
    }

    /// <summary>
    /// Alternative path that swaps the expected vanilla arm source for the custom cell and applies
    /// the walking bob. It applies once per pass, because the pending flag is cleared.
    /// </summary>
    public bool ReplaceCarriedPotArmSource(
        Texture2D texture,
        ref Vector2 position,
        ref Rectangle? sourceRectangle,
        float scale)
    {
        if (!carriedPotRendererDrawActive
            || !carriedPotArmDrawPending
            || renderingCarriedPotBaseTexture == null
            || !ReferenceEquals(texture, renderingCarriedPotBaseTexture)
            || sourceRectangle != expectedCarriedPotArmSource)
        {
            return false;
        }

        sourceRectangle = GetCarriedPotArmSource(renderingCarriedPotFacingDirection);
        position.Y += carriedPotArmYOffsetPixels * scale;
        carriedPotArmDrawPending = false;
        return true;
    }

    /// <summary>
    /// For every facing except up, draws the pot after the farmer, on the in-front tool layer.
    /// </summary>
    public void DrawAfterFarmerRenderer(
        FarmerRenderer renderer,
        SpriteBatch spriteBatch,
        FarmerSprite.AnimationFrame animationFrame,
        Vector2 position,
        Vector2 origin,
        float layerDepth,
        int facingDirection,
        Color overrideColor,
        float rotation,
        float scale,
        Farmer who)
    {
        if (!carriedPotRendererDrawActive || !renderContextDrawsCarriedPot)
        {
            return;
        }

        if (facingDirection == Game1.up)
        {
            return;
        }

        DrawCarriedPot(renderer, who, spriteBatch, animationFrame, position, origin, layerDepth, facingDirection,
            overrideColor, rotation, scale, behindPlayer: false);
    }

    /// <summary>
    /// Resets all per-pass renderer state so a later farmer or a UI draw cannot pick up stale
    /// sources.
    /// </summary>
    public void EndFarmerRendererDraw()
    {
        renderingCarriedPotBaseTexture = null;
        expectedCarriedPotBodySource = Rectangle.Empty;
        expectedCarriedPotArmSource = Rectangle.Empty;
        renderingCarriedPotFacingDirection = Game1.up;
        carriedPotRendererLayerDepth = 0f;
        carriedPotVanillaArmOffset = Vector2.Zero;
        carriedPotArmYOffsetPixels = 0;
        carriedPotBodyDrawPending = false;
        carriedPotArmDrawPending = false;
        carriedPotCustomArmDrawn = false;
        carriedPotRendererDrawActive = false;
        renderContextDrawsCarriedPot = false;
        drawingCarriedPotBodyComposite = false;
    }

    /// <summary>
    /// Ends any sink hold without the stop handling EndLocalSinkHold would do, releases the spatula
    /// movement lock, and clears the draw flags.
    /// </summary>
    public void ResetPlayerCarryState()
    {
        localSinkHold = null;
        Farmer? player = Game1.player;
        if (player is not null && spatulaTossPlayerStates.TryGetValue(player, out SpatulaTossPlayerState? state))
        {
            ReleaseLocalSpatulaTossMovement(player, state);
            spatulaTossPlayerStates.Remove(player);
        }

        EndFarmerDraw();
    }

    public static bool IsPot(Item? item)
    {
        return item?.QualifiedItemId.Equals(PotQualifiedItemId, StringComparison.OrdinalIgnoreCase) ?? false;
    }

    public static bool IsKnife(Item? item)
    {
        return item?.QualifiedItemId.Equals(KnifeQualifiedItemId, StringComparison.OrdinalIgnoreCase) ?? false;
    }

    public static bool IsSpatula(Item? item)
    {
        return item?.QualifiedItemId.Equals(SpatulaQualifiedItemId, StringComparison.OrdinalIgnoreCase) ?? false;
    }

    /// <summary>
    /// A pot counts as loaded only when its visual state is food or burnt. A pot holding raw
    /// ingredients is still empty and draws no overlay.
    /// </summary>
    private static bool IsCarryingLoadedPot(Farmer who)
    {
        return IsPot(who.CurrentTool)
               && !NormalizePotState(who.CurrentTool?.modData.GetValueOrDefault(PotStateModDataKey))
                   .Equals(EmptyPotState, StringComparison.OrdinalIgnoreCase);
    }

    private static bool HasPrepStationItem(SObject station)
    {
        return station.lastInputItem.Value != null;
    }

    private static bool HasGasStovePot(SObject stove)
    {
        return IsPot(stove.lastInputItem.Value);
    }

    /// <summary>
    /// Sets the selected pot's visual state. Food and burnt states also delete the cooking records,
    /// so a stored record cannot override the forced state.
    /// </summary>
    public void SetSelectedPotState(Farmer who, string state)
    {
        if (!IsPot(who.ActiveItem))
        {
            return;
        }

        string normalized = NormalizePotState(state);
        who.ActiveItem.modData[PotStateModDataKey] = normalized;
        if (!normalized.Equals(EmptyPotState, StringComparison.OrdinalIgnoreCase))
        {
            who.ActiveItem.modData.Remove(PotCookingStateModDataKey);
            who.ActiveItem.modData.Remove(LegacyPotCookingStateModDataKey);
        }
    }

    /// <summary>
    /// Trims and lowercases the value. Anything that is not food or burnt, including null, becomes
    /// empty.
    /// </summary>
    private static string NormalizePotState(string? state)
    {
        return state?.Trim().ToLowerInvariant() switch
        {
            FoodPotState => FoodPotState,
            BurntPotState => BurntPotState,
            _ => EmptyPotState
        };
    }

    /// <summary>
    /// Draws the carried pot frame for the facing direction: back when facing up, side when facing
    /// left or right, front otherwise. Offsets are in sprite pixels scaled by pixelZoom × scale,
    /// and walking shifts the pot one sprite pixel. It sits on the tool-up layer when behind the
    /// player and the tool-down layer in front, and follows the frame's flip.
    /// </summary>
    private void DrawCarriedPot(
        FarmerRenderer renderer,
        Farmer who,
        SpriteBatch spriteBatch,
        FarmerSprite.AnimationFrame animationFrame,
        Vector2 position,
        Vector2 origin,
        float layerDepth,
        int facingDirection,
        Color overrideColor,
        float rotation,
        float scale,
        bool behindPlayer)
    {
        Texture2D carriedPotTexture = GetPotTexture(who.CurrentTool);
        bool walking = who.movementDirections.Count > 0;
        int sourceFrameIndex;
        float horizontalOffset;
        float verticalOffset;

        switch (facingDirection)
        {
            case Game1.up:
                sourceFrameIndex = BackPotFrameOneBased;
                horizontalOffset = 0f;
                verticalOffset = 4f + (walking ? 1f : 0f);
                break;
            case Game1.right:
                sourceFrameIndex = SidePotFrameOneBased;
                horizontalOffset = 10f;
                verticalOffset = 15f + (walking ? 1f : 0f);
                break;
            case Game1.left:
                sourceFrameIndex = SidePotFrameOneBased;
                horizontalOffset = -10f;
                verticalOffset = 15f + (walking ? 1f : 0f);
                break;
            default:
                sourceFrameIndex = FrontPotFrameOneBased;
                horizontalOffset = 0f;
                verticalOffset = 16f - (walking ? 1f : 0f);
                break;
        }

        float drawScale = scale * Game1.pixelZoom;
        var worldPosition = new Vector2(
            MathF.Floor(position.X),
            MathF.Floor(position.Y));
        var animationOffset = new Vector2(animationFrame.xOffset * Game1.pixelZoom, animationFrame.positionOffset * Game1.pixelZoom);
        Vector2 potPosition = worldPosition
                              + origin
                              + animationOffset
                              + new Vector2(horizontalOffset, verticalOffset) * drawScale;
        float depth = FarmerRenderer.GetLayerDepth(
            layerDepth,
            behindPlayer ? FarmerRenderer.FarmerSpriteLayers.ToolUp : FarmerRenderer.FarmerSpriteLayers.ToolDown);

        spriteBatch.Draw(
            carriedPotTexture,
            potPosition,
            GetHorizontalFrameSource(sourceFrameIndex, 16, 16),
            overrideColor,
            rotation,
            origin,
            drawScale,
            animationFrame.flip ? SpriteEffects.FlipHorizontally : SpriteEffects.None,
            depth);
    }

    /// <summary>
    /// Lists the sheet frames treated as standing or walking poses for each facing. Any other
    /// frame, such as a tool swing, gets no pot composite.
    /// </summary>
    private static bool IsBasicMovementFrame(int currentFrame, int facingDirection)
    {
        return facingDirection switch
        {
            Game1.up => currentFrame is >= 12 and <= 14 or >= 22 and <= 23,
            Game1.right or Game1.left => currentFrame is 6 or 7 or 8 or 11 or 17 or 20 or 21,
            Game1.down => currentFrame is >= 0 and <= 2 or >= FarmerSheetColumns and <= FarmerSheetColumns + 1,
            _ => false
        };
    }

    /// <summary>
    /// Converts the one-based row and column into a sheet rectangle: facing up uses row 7, column
    /// 11, which is x = 160, y = 192.
    /// </summary>
    private static Rectangle GetCarriedPotArmSource(int facingDirection)
    {
        return facingDirection switch
        {
            Game1.up => GetFarmerSheetCell(FacingUpArmRowOneBased, FacingUpArmColumnOneBased),
            Game1.right or Game1.left => GetFarmerSheetCell(FacingSideArmRowOneBased, FacingSideArmColumnOneBased),
            Game1.down => GetFarmerSheetCell(FacingDownArmRowOneBased, FacingDownArmColumnOneBased),
            _ => throw new ArgumentOutOfRangeException(nameof(facingDirection), facingDirection, null)
        };
    }

    /// <summary>
    /// For example, facing up gives 160 − 6 × 16 = 64, so the body is the cell in column 5 of the
    /// same row.
    /// </summary>
    private static Rectangle GetCarriedPotBodySource(int facingDirection)
    {
        // The body layer is the same source pose six columns earlier.
        Rectangle armSource = GetCarriedPotArmSource(facingDirection);
        return new Rectangle(
            armSource.X - FarmerBodyBankColumns * FarmerSheetCellWidth,
            armSource.Y,
            FarmerSheetCellWidth,
            FarmerSheetCellHeight);
    }

    /// <summary>
    /// Throws for cells outside the 21×18 sheet, so a bad constant shows up immediately.
    /// </summary>
    private static Rectangle GetFarmerSheetCell(int rowOneBased, int columnOneBased)
    {
        if (rowOneBased is < 1 or > FarmerSheetRows)
        {
            throw new ArgumentOutOfRangeException(nameof(rowOneBased));
        }

        if (columnOneBased is < 1 or > FarmerSheetColumns)
        {
            throw new ArgumentOutOfRangeException(nameof(columnOneBased));
        }

        return new Rectangle(
            (columnOneBased - 1) * FarmerSheetCellWidth,
            (rowOneBased - 1) * FarmerSheetCellHeight,
            FarmerSheetCellWidth,
            FarmerSheetCellHeight);
    }

    /// <summary>
    /// Frames are laid out left to right in one row: frame 3 at 16 pixels wide starts at x = 32.
    /// </summary>
    private static Rectangle GetHorizontalFrameSource(int frameOneBased, int frameWidth, int frameHeight)
    {
        if (frameOneBased < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(frameOneBased));
        }

        return new Rectangle((frameOneBased - 1) * frameWidth, 0, frameWidth, frameHeight);
    }

    /// <summary>
    /// Holding a plate stores it, up to 4, and a full rack gives an error message. Holding anything
    /// else is not handled. An empty hand takes one plate, but an empty rack or a full inventory
    /// leaves the count unchanged.
    /// </summary>
    private bool TryHandleDishRackAction(GameLocation location, SObject rack, Farmer who, out string messageKey)
    {
        int platesInSlots = GetDishRackPlateCount(rack);
        if (who.ActiveItem?.QualifiedItemId.Equals(PlateQualifiedItemId, StringComparison.OrdinalIgnoreCase) == true)
        {
            if (platesInSlots >= DishRackCapacity)
            {
                messageKey = "kitchen.dish_rack.full";
            }
            else
            {
                who.reduceActiveItemByOne();
                SetDishRackPlateCount(rack, platesInSlots + 1);
                location.playSound("dwop");
                messageKey = "kitchen.dish_rack.plate_added";
            }

            return true;
        }

        if (who.ActiveItem != null)
        {
            messageKey = "";
            return false;
        }

        if (platesInSlots <= 0)
        {
            messageKey = "kitchen.dish_rack.empty";
        }
        else
        {
            Item? leftover = who.addItemToInventory(ItemRegistry.Create(PlateQualifiedItemId));
            if (leftover != null)
            {
                messageKey = "kitchen.inventory_full";
            }
            else
            {
                SetDishRackPlateCount(rack, platesInSlots - 1);
                location.playSound("dwop");
                messageKey = "kitchen.dish_rack.plate_removed";
            }
        }

        return true;
    }

    /// <summary>
    /// Refuses with busy when another farmer is recorded as washing. An empty sink with an empty
    /// hand toggles the tap. Otherwise it loads one held item unless it was already washed or is a
    /// cooked dish, records this farmer as owner, resets the wash timing, and starts the local
    /// hold. Washing then advances through UpdateLocalSinkHold or AdvanceRemoteSinkHold.
    /// </summary>
    private bool TryHandleSinkAction(GameLocation location, SObject sink, Farmer who, out string messageKey)
    {
        if (ReadFlag(sink, SinkActiveKey)
            && sink.modData.TryGetValue(SinkActivePlayerKey, out string? activePlayer)
            && long.TryParse(activePlayer, NumberStyles.Integer, CultureInfo.InvariantCulture, out long activePlayerId)
            && activePlayerId != who.UniqueMultiplayerID)
        {
            messageKey = "kitchen.sink.busy";
            return true;
        }

        Item? washingInput = sink.lastInputItem.Value;
        if (washingInput == null)
        {
            Item? held = who.ActiveItem;
            if (held == null)
            {
                bool turningOn = !ReadFlag(sink, SinkActiveKey);
                WriteFlag(sink, SinkActiveKey, turningOn);
                messageKey = turningOn ? "kitchen.sink.turned_on" : "kitchen.sink.turned_off";
                return true;
            }

            if (TryGetKitchenProcessRejection(held, WashedValueTagId, out messageKey))
            {
                return true;
            }

            // Only one unit of a stack is taken, and progress for the new item starts at zero.
            sink.lastInputItem.Value = TakeOneHeldItem(who, held);
            WriteProgress(sink, SinkProgressKey, 0);
        }
        else if (TryGetKitchenProcessRejection(washingInput, WashedValueTagId, out messageKey))
        {
            return true;
        }

        sink.modData[SinkActivePlayerKey] = who.UniqueMultiplayerID.ToString(CultureInfo.InvariantCulture);
        WriteFlag(sink, SinkActiveKey, true);
        // Resetting the pulse time to now means the first remote pulse measures from this
        // interaction.
        SinkWashRuntimeState runtime = sinkWashRuntimeStates.GetOrCreateValue(sink);
        runtime.LastPulseAtMilliseconds = GetAnimationMilliseconds();
        runtime.AccumulatedProgress = 0d;
        if (who.IsLocalPlayer)
        {
            BeginLocalSinkHold(location, sink, who);
        }

        StartSpatulaTossPlayerAnimation(who, KitchenActionAnimationMilliseconds);
        messageKey = "kitchen.sink.washing_started";
        return true;
    }

    /// <summary>
    /// A knife anywhere in the inventory cuts a stored item by 30 units, so three cuts finish it.
    /// The finished item gets the chopped tag and leaves the station. A semi-auto station first
    /// offers it to a gas stove on its left or right, and otherwise it drops at the station.
    /// Without a knife, an empty hand takes the item back, and an empty station accepts one unit of
    /// the held item.
    /// </summary>
    private bool TryHandlePrepStationAction(GameLocation location, SObject station, Farmer who, out string messageKey)
    {
        Item? prep = station.lastInputItem.Value;
        bool hasPrep = prep != null;
        Item? held = who.ActiveItem;
        if (hasPrep && TryFindPrepKnife(who, out _))
        {
            if (TryGetKitchenProcessRejection(prep!, ChoppedValueTagId, out messageKey))
            {
                return true;
            }

            int nextProgress = Math.Min(ProcessProgressMaximum, ReadProgress(station, PrepProgressKey) + PrepProgressPerCut);
            WriteProgress(station, PrepProgressKey, nextProgress);
            StartSpatulaTossPlayerAnimation(who, KitchenActionAnimationMilliseconds);
            if (who.IsLocalPlayer)
            {
                PlayLocalPrepCutSound();
            }
            if (nextProgress >= ProcessProgressMaximum)
            {
                services.Store.ApplyProcessValueTagToItem(prep!, ChoppedValueTagId);
                station.lastInputItem.Value = null;
                station.modData.Remove(PrepProgressKey);
                // Plates are never pushed into a pot even from a semi-auto station.
                bool pushed = IsSemiAutoPrepStation(station)
                              && !IsDishware(prep!)
                              && TryAddIngredientToAdjacentGasStove(
                                  location,
                                  station.TileLocation,
                                  prep!,
                                  who);
                if (!pushed)
                {
                    Game1.createItemDebris(prep!, station.TileLocation * 64f + new Vector2(32f), -1, location);
                }

                messageKey = "kitchen.prep_station.chopped";
            }
            else
            {
                messageKey = "kitchen.prep_station.cut_progress";
            }

            return true;
        }

        if (hasPrep)
        {
            // With a stored item and no knife, a non-empty hand is left unhandled so other
            // interactions can claim the click.
            if (held != null)
            {
                messageKey = "";
                return false;
            }

            if (!TryReturnStoredItem(station, who, dropIfInventoryFull: false))
            {
                messageKey = "kitchen.inventory_full";
                return true;
            }

            station.modData.Remove(PrepProgressKey);
            messageKey = "kitchen.prep_station.item_removed";
            return true;
        }

        if (held == null)
        {
            messageKey = "kitchen.prep_station.empty";
            return true;
        }

        if (TryGetKitchenProcessRejection(held, ChoppedValueTagId, out messageKey))
        {
            return true;
        }

        station.lastInputItem.Value = TakeOneHeldItem(who, held);
        WriteProgress(station, PrepProgressKey, 0);
        messageKey = "kitchen.prep_station.item_added";
        return true;
    }

    /// <summary>
    /// Rejects an item that already carries this process's tag, or one that is a recipe dish, a
    /// cooked item, or food by its store definition. The message key names the sink or prep station
    /// depending on the tag requested.
    /// </summary>
    private bool TryGetKitchenProcessRejection(Item item, string processTagId, out string messageKey)
    {
        if (services.Store.GetItemValueTagIds(item).Contains(processTagId, StringComparer.OrdinalIgnoreCase))
        {
            messageKey = processTagId.Equals(WashedValueTagId, StringComparison.OrdinalIgnoreCase)
                ? "kitchen.sink.already_washed"
                : "kitchen.prep_station.already_chopped";
            return true;
        }

        bool cookedRecipe = services.Store.IsRecipeDish(item)
                                                || services.Store.IsCookedItem(item)
                            || (services.Store.TryGetItemDefFromItem(item, out CosItemDef? item_def) &&
                                item_def?.Category == CosItemCategory.Food);
        if ( cookedRecipe)
        {
            messageKey = processTagId.Equals(WashedValueTagId, StringComparison.OrdinalIgnoreCase)
                ? "kitchen.sink.invalid_item"
                : "kitchen.prep_station.invalid_item";
            return true;
        }

        messageKey = "";
        return false;
    }

    /// <summary>
    /// A pot is emptied but kept. Any other held item is discarded along with its whole stack.
    /// </summary>
    private bool TryHandleKitchenWasteBinAction(GameLocation location, Farmer who, out string messageKey)
    {
        Item? held = who.ActiveItem;
        if (held == null)
        {
            messageKey = "";
            return false;
        }

        if (IsPot(held))
        {
            ResetServedPot(held);
            location.playSound("trashcan");
            messageKey = "kitchen.waste_bin.pot_emptied";
            return true;
        }

        who.removeItemFromInventory(held);
        who.showNotCarrying();
        location.playSound("trashcan");
        messageKey = "kitchen.waste_bin.item_discarded";
        return true;
    }

    /// <summary>
    /// Handles the stove in priority order: a held pot is placed if the stove is empty. With a pot
    /// on the stove, a held spatula tosses or takes the finished pot, and a held ingredient is
    /// added unless the pot is ready, burnt or mid-toss. An empty hand removes the pot, and an
    /// empty stove toggles the burner. Placing a pot, adding an ingredient or starting a toss also
    /// ignites the stove if it is off.
    /// </summary>
    private bool TryHandleGasStoveAction(GameLocation location, SObject stove, Farmer who, out string messageKey)
    {
        Item? cookingPot = stove.lastInputItem.Value;
        bool hasPot = cookingPot != null;
        Item? held = who.ActiveItem;
        if (held != null)
        {
            if (IsPot(held))
            {
                if (hasPot)
                {
                    messageKey = "kitchen.gas_stove.pot_already_placed";
                }
                else
                {
                    // The pot's state is normalized before it goes on the stove, so later reads
                    // compare known values.
                    held.modData[PotStateModDataKey] =
                        NormalizePotState(held.modData.GetValueOrDefault(PotStateModDataKey));
                    stove.lastInputItem.Value = TakeOneHeldItem(who, held);
                    EnsureGasStoveStarted(stove);
                    messageKey = "kitchen.gas_stove.pot_placed";
                }

                return true;
            }

            // Without a pot, only a spatula or an ingredient gets the invalid_pot message. Other
            // items are left unhandled.
            if (!hasPot || !IsPot(cookingPot!))
            {
                messageKey = IsSpatula(held) || IsCookableIngredient(held)
                    ? "kitchen.gas_stove.invalid_pot"
                    : "";
                return !string.IsNullOrEmpty(messageKey);
            }

            string potState = NormalizePotState(cookingPot!.modData.GetValueOrDefault(PotStateModDataKey));
            if (IsSpatula(held))
            {
                if (potState.Equals(BurntPotState, StringComparison.OrdinalIgnoreCase))
                {
                    messageKey = "kitchen.gas_stove.burnt";
                    return true;
                }

                PotCookingStateV2 spatulaCooking = ReadPotCookingState(cookingPot!);
                if (spatulaCooking.Ingredients.Count == 0)
                {
                    messageKey = "kitchen.gas_stove.no_ingredients";
                    return true;
                }

                // When the pot is ready and already holds an output, the spatula takes the pot
                // instead of tossing.
                if (GetCookingStage(spatulaCooking) is CookingStage.Completed or CookingStage.Perfect
                    || IsPerfectCookingJudgement(spatulaCooking))
                {
                    if (spatulaCooking.FinalOutput != null)
                    {
                        return TryTakeCompletedPot(stove, who, out messageKey);
                    }
                }

                // Checking an active toss can also complete an elapsed toss as a side effect, for
                // the player who started it.
                if (IsPotTossAnimationActive(stove, cookingPot!, spatulaCooking))
                {
                    messageKey = "kitchen.gas_stove.toss_in_progress";
                    return true;
                }

                StartPotToss(stove, cookingPot!, spatulaCooking, who);
                EnsureGasStoveStarted(stove);
                if (who.IsLocalPlayer)
                {
                    PlayLocalSpatulaSound();
                }

                messageKey = "kitchen.gas_stove.toss_started";
                return true;
            }

            PotCookingStateV2 cooking = ReadPotCookingState(cookingPot!);
            if (cooking.FinalOutput != null || IsCookingReadyForOutput(cooking))
            {
                messageKey = "kitchen.gas_stove.already_cooked";
                return true;
            }

            if (IsCookableIngredient(held))
            {
                if (potState.Equals(BurntPotState, StringComparison.OrdinalIgnoreCase))
                {
                    messageKey = "kitchen.gas_stove.burnt";
                    return true;
                }

                // The record is read again because the toss check above may have completed a toss
                // and changed it.
                PotCookingStateV2 liveCooking = ReadPotCookingState(cookingPot!);
                if (IsPotTossAnimationActive(stove, cookingPot!, liveCooking))
                {
                    messageKey = "kitchen.gas_stove.toss_in_progress";
                    return true;
                }

                if (IsCookingReadyForOutput(liveCooking))
                {
                    messageKey = "kitchen.gas_stove.already_cooked";
                    return true;
                }

                bool hadIngredients = liveCooking.Ingredients.Count > 0;
                liveCooking.Ingredients.Add(CaptureIngredientSnapshot(held));
                PrepareCookingStateAfterIngredientAdded(liveCooking, who, hadIngredients);
                liveCooking.Revision++;
                WritePotCookingState(cookingPot!, liveCooking);
                // Raw ingredients keep the pot in the empty visual state, which is what lets
                // TryDrawPotIngredients show them.
                cookingPot!.modData[PotStateModDataKey] = EmptyPotState;
                who.reduceActiveItemByOne();
                EnsureGasStoveStarted(stove);
                messageKey = "kitchen.gas_stove.ingredient_added";
                return true;
            }

            if (services.Store.IsCookedItem(held))
            {
                messageKey = "kitchen.gas_stove.already_cooked";
                return true;
            }

            messageKey = "";
            return false;
        }

        if (hasPot)
        {
            if (cookingPot != null && IsPot(cookingPot)
                                   && IsPotTossAnimationActive(stove, cookingPot,
                                       ReadPotCookingState(cookingPot)))
            {
                messageKey = "kitchen.gas_stove.toss_in_progress";
                return true;
            }

            // The pot goes back into the current slot if that slot is empty. Otherwise it uses
            // normal inventory placement.
            int preferredInventoryIndex = who.CurrentToolIndex >= 0
                                          && who.CurrentToolIndex < who.Items.Count
                                          && who.Items[who.CurrentToolIndex] == null
                ? who.CurrentToolIndex
                : -1;
            if (!TryReturnStoredItem(stove, who, dropIfInventoryFull: false, preferredInventoryIndex: preferredInventoryIndex))
            {
                messageKey = "kitchen.inventory_full";
                return true;
            }

            messageKey = "kitchen.gas_stove.pot_removed";
            return true;
        }

        // A stove that is igniting counts as on, so pressing during ignition turns it off.
        bool turningOn = !ReadFlag(stove, GasStoveActiveKey) && !IsGasStoveIgniting(stove);
        if (turningOn)
        {
            EnsureGasStoveStarted(stove);
        }
        else
        {
            StopGasStove(stove);
        }

        messageKey = turningOn ? "kitchen.gas_stove.turned_on" : "kitchen.gas_stove.turned_off";
        return true;
    }

    /// <summary>
    /// Takes a ready pot off the stove into the slot of the active spatula when the farmer is
    /// within 2 tiles by Manhattan distance. The spatula is re-added to the inventory, or dropped
    /// at the farmer if it does not fit, and the stove is turned off. For example, a spatula in
    /// slot 3 is replaced by the pot there and moves to the first free slot.
    /// </summary>
    public bool TryTakeCompletedPot(SObject stove, Farmer who, out string messageKey)
    {
        messageKey = "";
        if (!IsSpatula(who.ActiveItem)
            || Math.Abs(who.TilePoint.X - (int)stove.TileLocation.X)
            + Math.Abs(who.TilePoint.Y - (int)stove.TileLocation.Y) > InteractionDistanceTiles
            || stove.lastInputItem.Value is not { } pot
            || !stove.QualifiedItemId.Equals(GasStoveQualifiedItemId, StringComparison.OrdinalIgnoreCase)
            || !IsPot(pot))
        {
            return false;
        }

        PotCookingStateV2 cooking = ReadPotCookingState(pot);
        if (IsCookingBurnt(cooking))
        {
            messageKey = "kitchen.gas_stove.burnt";
            return true;
        }

        if (!IsCookingReadyForOutput(cooking) || cooking.FinalOutput == null)
        {
            messageKey = "kitchen.gas_stove.not_ready";
            return true;
        }

        Item? spatula = who.ActiveItem;
        // The slot index is clamped into the inventory range before it is written.
        int spatulaIndex = Math.Clamp(who.CurrentToolIndex, 0, Math.Max(0, who.Items.Count - 1));
        stove.lastInputItem.Value = null;
        who.Items[spatulaIndex] = pot;
        if (spatula != null && !ReferenceEquals(spatula, pot) && IsSpatula(spatula))
        {
            Item? overflow = who.addItemToInventory(spatula);
            if (overflow != null)
            {
                GameLocation? location = stove.Location ?? who.currentLocation;
                if (location != null)
                {
                    Game1.createItemDebris(overflow, who.Position, who.FacingDirection, location);
                }
            }
        }

        StopGasStove(stove);
        cookingProgressStates.Remove(stove);
        if (who.IsLocalPlayer)
        {
            PlayLocalSpatulaSound();
        }

        messageKey = "kitchen.gas_stove.pot_removed";
        return true;
    }

    /// <summary>
    /// Tile-based entry point that re-checks CanTakeCompletedPotAt before looking up the stove.
    /// </summary>
    public bool TryTakeCompletedPot(GameLocation location, Point tile, Farmer who, out string messageKey)
    {
        messageKey = "";
        if (!CanTakeCompletedPotAt(location, tile, who)
            || !location.objects.TryGetValue(tile.ToVector2(), out SObject? stove))
        {
            return false;
        }

        return TryTakeCompletedPot(stove, who, out messageKey);
    }

    /// <summary>
    /// True only for a spatula in hand, a gas stove at the tile within 2 tiles, and a pot whose
    /// output exists and is ready.
    /// </summary>
    public bool CanTakeCompletedPotAt(GameLocation location, Point tile, Farmer who)
    {
        if (!IsSpatula(who.ActiveItem)
            || Math.Abs(who.TilePoint.X - tile.X) + Math.Abs(who.TilePoint.Y - tile.Y) > InteractionDistanceTiles
            || !location.objects.TryGetValue(tile.ToVector2(), out SObject? stove)
            || !stove.QualifiedItemId.Equals(GasStoveQualifiedItemId, StringComparison.OrdinalIgnoreCase)
            || stove.lastInputItem.Value is not { } pot
            || !IsPot(pot))
        {
            return false;
        }

        PotCookingStateV2 cooking = ReadPotCookingState(pot);
        return cooking.FinalOutput != null && IsCookingReadyForOutput(cooking);
    }

    /// <summary>
    /// From a stack, a copy of one unit is returned and the held stack shrinks by one. A single
    /// item is removed from the inventory and the same instance is returned.
    /// </summary>
    private static Item TakeOneHeldItem(Farmer who, Item held)
    {
        if (held.Stack > 1)
        {
            Item single = held.getOne();
            who.reduceActiveItemByOne();
            return single;
        }

        who.removeItemFromInventory(held);
        who.showNotCarrying();
        return held;
    }

    private void ReturnStoredItemOrDrop(SObject obj, Farmer who)
    {
        TryReturnStoredItem(obj, who, dropIfInventoryFull: true);
    }

    /// <summary>
    /// Moves the stored input to the farmer, into the preferred slot when one is given. Anything
    /// that does not fit is either dropped at the object's tile centre or put back into the object,
    /// and false is returned only in the put-back case. An empty store returns true.
    /// </summary>
    private bool TryReturnStoredItem(
        SObject obj,
        Farmer who,
        bool dropIfInventoryFull,
        int preferredInventoryIndex = -1)
    {
        Item? stored = obj.lastInputItem.Value;
        if (stored == null)
        {
            return true;
        }

        // The slot is cleared before the inventory call, so the item is never held by both at
        // once.
        obj.lastInputItem.Value = null;
        Item? leftover = who == null
            ? stored
            : preferredInventoryIndex >= 0
                ? who.addItemToInventory(stored, preferredInventoryIndex)
                : who.addItemToInventory(stored);
        if (leftover == null)
        {
            return true;
        }

        if (dropIfInventoryFull && obj.Location != null)
        {
            Game1.createItemDebris(leftover, obj.TileLocation * 64f + new Vector2(32f), -1, obj.Location);
            return true;
        }

        obj.lastInputItem.Value = leftover;
        return false;
    }

    /// <summary>
    /// Draws the stored item in a 64-pixel cell placed 132 pixels above the tile's bottom edge, at
    /// a depth taken from that bottom edge so it sorts with the station.
    /// </summary>
    private void TryDrawPrepStationItem(SObject station, SpriteBatch spriteBatch, int x, int y, float alpha)
    {
        Item? item = station.lastInputItem.Value;
        if (item == null)
        {
            return;
        }

        Vector2 pos = Game1.GlobalToLocal(Game1.viewport, new Vector2(x * 64, (y + 1) * 64 - 128 - 4));
        item.drawInMenu(spriteBatch, new Vector2((int)pos.X, (int)pos.Y), 1f, alpha, Math.Max(0f, ((y + 1) * 64 - 10) / 10000f),
            StackDrawType.Hide, Color.White, false);
    }

    /// <summary>
    /// Draws the pot's back frame 20 pixels below the stove frame's top. The extra 0.000001 depth
    /// puts it just above the stove sprite.
    /// </summary>
    private void TryDrawPotOnStove(SObject stove, SpriteBatch spriteBatch, int x, int y, float alpha)
    {
        Item? pot = stove.lastInputItem.Value;
        if (pot == null || !IsPot(pot))
        {
            return;
        }

        Texture2D texture = GetPotTexture(pot);
        Rectangle potSource = GetHorizontalFrameSource(BackPotFrameOneBased, 16, 16);
        Vector2 stoveTile = new Vector2(x * 64, (y + 1) * 64 - GasStoveFrameHeight);
        Vector2 potTile = new(stoveTile.X, stoveTile.Y + GasStovePotOffsetY);
        Vector2 potScreen = Game1.GlobalToLocal(Game1.viewport, potTile);
        spriteBatch.Draw(texture, new Rectangle((int)potScreen.X, (int)potScreen.Y, PotDrawSize, PotDrawSize), potSource, Color.White * alpha, 0f, Vector2.Zero, SpriteEffects.None,
            Math.Max(0f, ((y + 1) * 64 - 24) / 10000f) + (x * 0.00001f) + 0.000001f);
    }

    /// <summary>
    /// Shows raw ingredients only while the pot's visual state is empty. Even-indexed items use the
    /// first anchor and odd-indexed the second, each lifted by its toss arc while a toss runs. Each
    /// item gets a slightly higher depth so later ingredients draw on top.
    /// </summary>
    private void TryDrawPotIngredients(SObject stove, SpriteBatch spriteBatch, int x, int y, float alpha)
    {
        Item? pot = stove.lastInputItem.Value;
        if (pot == null
            || !IsPot(pot)
            || !NormalizePotState(pot.modData.GetValueOrDefault(PotStateModDataKey)).Equals(EmptyPotState, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        PotCookingStateV2 cooking = ReadPotCookingState(pot);
        if (cooking.Ingredients.Count == 0)
        {
            return;
        }

        // Synchronising first makes sure the cached ingredient items and toss start time reflect
        // this record, including tosses started by other players.
        StoveTossAnimationState runtime = SynchronizeStoveTossRuntime(stove, pot, cooking);
        double currentMilliseconds = GetAnimationMilliseconds();
        double elapsedMilliseconds = Math.Max(0d, currentMilliseconds - runtime.TossStartedAtMilliseconds);
        Vector2 stoveTile = new Vector2(x * 64, (y + 1) * 64 - GasStoveFrameHeight);
        Vector2 potTile = new(stoveTile.X, stoveTile.Y + GasStovePotOffsetY);
        float ingredientDepth = Math.Max(0f, ((y + 1) * 64 - 24) / 10000f) + (x * 0.00001f) + 0.000003f;

        for (int i = 0; i < runtime.IngredientItems.Count; i++)
        {
            Item ingredient = runtime.IngredientItems[i];
            if (ShouldHidePotIngredientSprite(ingredient))
            {
                continue;
            }

            bool firstSide = i % 2 == 0;
            int xFrames = firstSide ? PotIngredientStackAnchorOneX : PotIngredientStackAnchorTwoX;
            int yFrames = firstSide ? PotIngredientStackAnchorOneY : PotIngredientStackAnchorTwoY;
            float tossOffsetPixels = cooking.TossInProgress
                ? GetIngredientTossOffsetPixels(elapsedMilliseconds, i)
                : 0f;
            Vector2 half = new(PotIngredientDrawHalfSize, PotIngredientDrawHalfSize);
            Vector2 draw = potTile + new Vector2(
                xFrames * Game1.pixelZoom - half.X + PotIngredientWorldOffsetX,
                yFrames * Game1.pixelZoom - half.Y + PotIngredientWorldOffsetY
                - tossOffsetPixels);
            Vector2 screen = Game1.GlobalToLocal(Game1.viewport, draw);
            ingredient.drawInMenu(
                spriteBatch,
                new Vector2((int)screen.X, (int)screen.Y),
                0.5f,
                alpha,
                ingredientDepth + (i * 0.0000001f),
                StackDrawType.Hide,
                Color.White,
                false);
        }
    }

    /// <summary>
    /// Smoke appears whenever the pot has food, is burnt, or holds ingredients. It uses the same
    /// 120 ms frame timing as the flame, over 4 frames.
    /// </summary>
    private void TryDrawPotSmoke(SObject stove, SpriteBatch spriteBatch, int x, int y, float alpha)
    {
        Item? pot = stove.lastInputItem.Value;
        if (pot == null || !IsPot(pot) || !HasPotContents(pot))
        {
            return;
        }

        stoveSmokeAnimationTexture ??= services.Helper.ModContent.Load<Texture2D>("assets/furniture/gas_stove_smoke.png");
        int frame = (int)(GetAnimationMilliseconds() / GasStoveFrameMilliseconds % StoveSmokeFrameCount);
        Vector2 stoveTile = new Vector2(x * 64, (y + 1) * 64 - GasStoveFrameHeight);
        Vector2 smokeTile = new(stoveTile.X, stoveTile.Y + GasStovePotOffsetY);
        Vector2 smokeScreen = Game1.GlobalToLocal(
            Game1.viewport,
            smokeTile + new Vector2(0f, StoveSmokeWorldOffsetY));
        float depth = Math.Max(0f, ((y + 1) * 64 - 24) / 10000f) + (x * 0.00001f) + 0.00002f;
        spriteBatch.Draw(
            stoveSmokeAnimationTexture,
            new Rectangle((int)smokeScreen.X, (int)smokeScreen.Y,
                StoveSmokeFrameWidth,
                StoveSmokeFrameHeight),
            new Rectangle(
                frame * StoveSmokeFrameWidth,
                0,
                StoveSmokeFrameWidth,
                StoveSmokeFrameHeight),
            Color.White * alpha,
            0f,
            Vector2.Zero,
            SpriteEffects.None,
            depth);
    }

    private bool HasPotContents(Item pot)
    {
        string potState = NormalizePotState(pot.modData.GetValueOrDefault(PotStateModDataKey));
        if (!potState.Equals(EmptyPotState, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return ReadPotCookingState(pot).Ingredients.Count > 0;
    }

    /// <summary>
    /// Takes a one-unit snapshot so stacked items become one ingredient. It falls back to a
    /// whole-item snapshot when no unit snapshot is produced.
    /// </summary>
    private StorageBagVariantSnapshot CaptureIngredientSnapshot(Item ingredient)
    {
        IReadOnlyList<StorageBagVariantSnapshot> units = services.Store.CaptureExactItemUnitSnapshots(ingredient, 1);
        return units.Count > 0 ? units[0] : services.Store.CaptureExactItemSnapshot(ingredient);
    }

    /// <summary>
    /// Reads the pot's record from the current key or, failing that, the legacy key. It clamps
    /// counters, drops blank ingredients and fills missing bar regions. An old or legacy record, or
    /// one not yet resolved, has its dish re-resolved. An output that no longer matches is
    /// discarded and rebuilt if the pot is ready. The record is written back when anything changed,
    /// so reads made while drawing can also update modData.
    /// </summary>
    private PotCookingStateV2 ReadPotCookingState(Item pot)
    {
        bool migratedFromLegacy = false;
        if (!pot.modData.TryGetValue(PotCookingStateModDataKey, out string? json) || string.IsNullOrWhiteSpace(json))
        {
            if (!pot.modData.TryGetValue(LegacyPotCookingStateModDataKey, out json) || string.IsNullOrWhiteSpace(json))
            {
                return new PotCookingStateV2();
            }

            migratedFromLegacy = true;
        }

        try
        {
            PotCookingStateV2 state = JsonSerializer.Deserialize<PotCookingStateV2>(json, PotCookingJsonOptions) ?? new PotCookingStateV2();
            int loadedVersion = state.Version;
            state.Revision = Math.Max(0, state.Revision);
            state.TossRevision = Math.Max(0, state.TossRevision);
            state.ProgressPixels = Math.Clamp(state.ProgressPixels, 0, CookingProgressWidth);
            state.PendingTossProgress = Math.Clamp(state.PendingTossProgress, 0, MaximumSpatulaProgress);
            // Snapshots without a qualified item ID are discarded, so later code can assume every
            // ingredient has one.
            state.Ingredients = state.Ingredients.Where(snapshot => snapshot != null && !string.IsNullOrWhiteSpace(snapshot.QualifiedItemId)).ToList();
            if (state.Ingredients.Count > 0)
            {
                EnsureCookingRegions(state);
            }

            bool migrated = migratedFromLegacy || loadedVersion < PotCookingStateVersion;
            bool resolveCurrentRecipe = state.Ingredients.Count > 0
                                        && (migrated || !state.OutputResolved);
            string previousExpectedOutput = state.ExpectedOutputQualifiedItemId;
            StorageBagVariantSnapshot? previousFinalOutput = state.FinalOutput;
            if (resolveCurrentRecipe)
            {
                RefreshExpectedCookingOutput(state);
            }

            // Only migration can invalidate an existing output, and only when its item differs
            // from the newly expected one.
            bool invalidatedPreviousOutput = migrated
                                             && previousFinalOutput != null
                                             && !string.Equals(
                                                 previousFinalOutput.QualifiedItemId,
                                                 state.ExpectedOutputQualifiedItemId,
                                                 StringComparison.OrdinalIgnoreCase);
            if (invalidatedPreviousOutput)
            {
                state.FinalOutput = null;
                if (NormalizePotState(pot.modData.GetValueOrDefault(PotStateModDataKey))
                    .Equals(FoodPotState, StringComparison.OrdinalIgnoreCase))
                {
                    pot.modData[PotStateModDataKey] = EmptyPotState;
                }

                if (IsCookingReadyForOutput(state) && TryRebuildMigratedCookingOutput(state))
                {
                    pot.modData[PotStateModDataKey] = FoodPotState;
                }
            }

            state.Version = PotCookingStateVersion;
            if (migrated
                || resolveCurrentRecipe
                || !string.Equals(previousExpectedOutput, state.ExpectedOutputQualifiedItemId, StringComparison.Ordinal))
            {
                WritePotCookingState(pot, state);
            }

            return state;
        }
        catch (JsonException)
        {
            // Malformed JSON gives a fresh empty record and the stored string is left as it is.
            return new PotCookingStateV2();
        }
    }

    /// <summary>
    /// Always stamps the current version and removes the legacy key, so each pot keeps at most one
    /// record.
    /// </summary>
    private void WritePotCookingState(Item pot, PotCookingStateV2 state)
    {
        state.Version = PotCookingStateVersion;
        pot.modData[PotCookingStateModDataKey] = JsonSerializer.Serialize(state, PotCookingJsonOptions);
        pot.modData.Remove(LegacyPotCookingStateModDataKey);
    }

    /// <summary>
    /// Rolls a pending gain of 5–10 units and bumps both revisions so every client sees a new toss.
    /// It records the tosser as the cook and starts the local animation. The gain is applied only
    /// when CompletePotTossCycle runs.
    /// </summary>
    private void StartPotToss(SObject stove, Item pot, PotCookingStateV2 cooking, Farmer who)
    {
        cooking.PendingTossProgress = Game1.random.Next(
            MinimumSpatulaProgress,
            MaximumSpatulaProgress + 1);
        cooking.TossRevision++;
        cooking.Revision++;
        cooking.TossInProgress = true;
        cooking.LastTossPlayerId = who.UniqueMultiplayerID;
        cooking.CookPlayerId = who.UniqueMultiplayerID;
        WritePotCookingState(pot, cooking);
        StoveTossAnimationState runtime = stoveTossAnimationStates.GetOrCreateValue(stove);
        BeginStoveTossRuntime(stove, pot, cooking, runtime);
    }

    /// <summary>
    /// A toss is active until its duration has passed since this client saw it start. After that,
    /// the tossing player completes it here, which backs up the scheduled completion.
    /// </summary>
    private bool IsPotTossAnimationActive(SObject stove, Item pot, PotCookingStateV2 cooking)
    {
        if (!cooking.TossInProgress)
        {
            return false;
        }

        StoveTossAnimationState runtime = SynchronizeStoveTossRuntime(stove, pot, cooking);
        int durationMilliseconds = GetPotTossDurationMilliseconds(cooking.Ingredients.Count);
        if (GetAnimationMilliseconds() - runtime.TossStartedAtMilliseconds < durationMilliseconds)
        {
            return true;
        }

        // Only the player who started the toss completes it.
        if (cooking.LastTossPlayerId == Game1.player?.UniqueMultiplayerID)
        {
            CompletePotTossCycle(stove, pot, cooking.TossRevision);
        }

        return false;
    }

    /// <summary>
    /// Rebuilds the cached ingredient items when the record's Revision changes. It restarts the
    /// local toss clock when it sees a toss revision it has not animated yet, for example one
    /// started by another player.
    /// </summary>
    private StoveTossAnimationState SynchronizeStoveTossRuntime(SObject stove, Item pot, PotCookingStateV2 cooking)
    {
        StoveTossAnimationState runtime = stoveTossAnimationStates.GetOrCreateValue(stove);
        if (runtime.ObservedStateRevision != cooking.Revision)
        {
            runtime.ObservedStateRevision = cooking.Revision;
            runtime.IngredientItems = cooking.Ingredients
                .Select(snapshot => services.Store.CreateExactItemSnapshotItem(snapshot))
                .Where(item => item != null)
                .Cast<Item>()
                .ToList();
        }

        if (cooking.TossInProgress && runtime.ObservedTossRevision != cooking.TossRevision)
        {
            BeginStoveTossRuntime(stove, pot, cooking, runtime);
        }

        return runtime;
    }

    /// <summary>
    /// Starts the toss on this client: it records the revisions and start time, rebuilds the items,
    /// and animates the tossing farmer for the toss length. Only the tossing player schedules the
    /// completion, once per toss revision, through a DelayedAction that carries the revision it
    /// expects.
    /// </summary>
    private void BeginStoveTossRuntime(
        SObject stove,
        Item pot,
        PotCookingStateV2 cooking,
        StoveTossAnimationState runtime)
    {
        runtime.ObservedStateRevision = cooking.Revision;
        runtime.ObservedTossRevision = cooking.TossRevision;
        runtime.TossStartedAtMilliseconds = GetAnimationMilliseconds();
        runtime.IngredientItems = cooking.Ingredients
            .Select(snapshot => services.Store.CreateExactItemSnapshotItem(snapshot))
            .Where(item => item != null)
            .Cast<Item>()
            .ToList();
        if (cooking.LastTossPlayerId != 0L)
        {
            Farmer? actor = Game1.GetPlayer(cooking.LastTossPlayerId);
            if (actor != null)
            {
                StartSpatulaTossPlayerAnimation(actor, GetPotTossDurationMilliseconds(cooking.Ingredients.Count));
            }
        }

        if (cooking.LastTossPlayerId == Game1.player?.UniqueMultiplayerID
            && runtime.ScheduledTossRevision != cooking.TossRevision)
        {
            runtime.ScheduledTossRevision = cooking.TossRevision;
            int expectedRevision = cooking.TossRevision;
            int durationMilliseconds = GetPotTossDurationMilliseconds(cooking.Ingredients.Count);
            Game1.delayedActions.Add(new DelayedAction(durationMilliseconds, () =>
                CompletePotTossCycle(stove, pot, expectedRevision)));
        }
    }

    /// <summary>
    /// Applies a toss only if the same pot is still on the stove and the toss being completed is
    /// still the current one. This makes the scheduled and fallback completions both safe to run.
    /// </summary>
    private void CompletePotTossCycle(SObject stove, Item pot, int expectedTossRevision)
    {
        if (!ReferenceEquals(stove.lastInputItem.Value, pot))
        {
            return;
        }

        PotCookingStateV2 cooking = ReadPotCookingState(pot);
        if (!cooking.TossInProgress || cooking.TossRevision != expectedTossRevision)
        {
            return;
        }

        cooking.TossInProgress = false;
        int progressPixels = cooking.PendingTossProgress;
        cooking.PendingTossProgress = 0;
        AdvanceCookingState(stove, pot, cooking, progressPixels);
        cooking.Revision++;
        WritePotCookingState(pot, cooking);
    }

    /// <summary>
    /// Extends rather than shortens an animation already running, turns the farmer to face up, and
    /// locks movement only for the local player.
    /// </summary>
    private void StartSpatulaTossPlayerAnimation(Farmer who, int durationMilliseconds)
    {
        SpatulaTossPlayerState state = spatulaTossPlayerStates.GetOrCreateValue(who);
        state.ActiveUntilMilliseconds = Math.Max(
            state.ActiveUntilMilliseconds,
            GetAnimationMilliseconds() + durationMilliseconds);
        who.faceDirection(Game1.up);
        if (ReferenceEquals(who, Game1.player))
        {
            LockLocalSpatulaTossMovement(who, state);
        }
    }

    public bool IsSpatulaTossPlayerActive(Farmer who)
    {
        return spatulaTossPlayerStates.TryGetValue(who, out SpatulaTossPlayerState? state)
               && GetAnimationMilliseconds() < state.ActiveUntilMilliseconds;
    }

    /// <summary>
    /// CanMove is remembered only when the lock starts, so repeated calls each tick do not
    /// overwrite the value to restore.
    /// </summary>
    private void LockLocalSpatulaTossMovement(Farmer who, SpatulaTossPlayerState state)
    {
        if (!state.LocalMovementLocked)
        {
            state.RestoreCanMove = who.CanMove;
            state.LocalMovementLocked = true;
            who.Halt();
            who.setTrajectory(Vector2.Zero);
        }

        who.CanMove = false;
        who.faceDirection(Game1.up);
    }

    /// <summary>
    /// Restores the remembered CanMove only if this state had locked it.
    /// </summary>
    private void ReleaseLocalSpatulaTossMovement(Farmer who, SpatulaTossPlayerState state)
    {
        if (!state.LocalMovementLocked)
        {
            return;
        }

        who.CanMove = state.RestoreCanMove;
        state.LocalMovementLocked = false;
    }

    /// <summary>
    /// For example, 1 ingredient gives 560 ms and 4 ingredients give 560 + 3 × 90 = 830 ms.
    /// </summary>
    private static int GetPotTossDurationMilliseconds(int ingredientCount)
    {
        return TossIngredientFlightMilliseconds
               + (Math.Max(0, ingredientCount - 1) * TossIngredientDelayMilliseconds);
    }

    /// <summary>
    /// Each ingredient starts 90 ms after the previous one and follows the arc 4t(1 − t) × 32,
    /// peaking at 32 pixels halfway. For example, ingredient 1 at 370 ms elapsed has local time 280
    /// ms, so t = 0.5 and the lift is 32.
    /// </summary>
    private static float GetIngredientTossOffsetPixels(double elapsedMilliseconds, int ingredientIndex)
    {
        double start = ingredientIndex * TossIngredientDelayMilliseconds;
        double localTime = elapsedMilliseconds - start;
        if (localTime <= 0d || localTime >= TossIngredientFlightMilliseconds)
        {
            return 0f;
        }

        double normalizedTime = localTime / TossIngredientFlightMilliseconds;
        return (float)(4d * normalizedTime * (1d - normalizedTime) * TossMaximumHeightPixels);
    }

    /// <summary>
    /// A pot in the food state draws with the food texture, and any other state with the plain pot
    /// texture. Each texture is loaded on first use.
    /// </summary>
    private Texture2D GetPotTexture(Item? pot)
    {
        return NormalizePotState(pot?.modData.GetValueOrDefault(PotStateModDataKey))
               .Equals(FoodPotState, StringComparison.OrdinalIgnoreCase)
            ? foodPotTexture ??= services.Helper.ModContent.Load<Texture2D>("assets/tools/pot_food.png")
            : potTexture ??= services.Helper.ModContent.Load<Texture2D>("assets/tools/pot.png");
    }

    /// <summary>
    /// Ingredients must be plain objects, meaning not big craftables, furniture or chests, and not
    /// already dishes or cooked items.
    /// </summary>
    private bool IsCookableIngredient(Item item)
    {
        return item is SObject obj
               && !obj.bigCraftable.Value
               && obj is not Furniture
               && obj is not Chest
               && !services.Store.IsRecipeDish(item)
               && !services.Store.IsCookedItem(item);
    }

    private static bool IsDishware(Item? item)
    {
        return item != null && (item.QualifiedItemId.Equals(PlateQualifiedItemId, StringComparison.OrdinalIgnoreCase)
            || item.QualifiedItemId.Equals(DirtyPlateQualifiedItemId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Starts tracking a held sink for the local player and begins the cooking loop immediately. It
    /// applies only to the two sink IDs.
    /// </summary>
    public void BeginLocalSinkHold(GameLocation location, SObject sink, Farmer who)
    {
        if (!who.IsLocalPlayer || (!sink.QualifiedItemId.Equals(SinkQualifiedItemId, StringComparison.OrdinalIgnoreCase)
                                   && !sink.QualifiedItemId.Equals(SemiAutoSinkQualifiedItemId, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        localSinkHold = new LocalSinkHoldState
        {
            LocationName = location.NameOrUniqueName,
            Tile = sink.TileLocation,
            Sink = sink,
            StartedTick = Game1.ticks,
            NextRemotePulseTick = Game1.ticks + 1
        };
        SetKitchenSourceLoop(sink, KitchenLoopKind.Cooking);
    }

    /// <summary>
    /// Ends the hold and clears sink ownership, with no feedback message.
    /// </summary>
    public void StopLocalSinkHold()
    {
        EndLocalSinkHold(sendRemoteStop: false);
    }

    public void PlayLocalKitchenActionAnimation()
    {
        if (Game1.player is { } who)
        {
            StartSpatulaTossPlayerAnimation(who, KitchenActionAnimationMilliseconds);
        }
    }

    /// <summary>
    /// Advances another player's wash. It is rejected when that player does not own the sink, the
    /// sink is off, or the sink is empty. The elapsed time is measured since the previous pulse and
    /// clamped to 0–250 ms, with 100 ms for a first pulse, so a stalled or flooding sender cannot
    /// jump the bar.
    /// </summary>
    public bool AdvanceRemoteSinkHold(SObject sink, Farmer who, out string messageKey, out bool rejected)
    {
        messageKey = "";
        rejected = false;
        if (!IsSinkOwnedBy(sink, who) || !ReadFlag(sink, SinkActiveKey) || sink.lastInputItem.Value == null)
        {
            rejected = true;
            return false;
        }

        SinkWashRuntimeState runtime = sinkWashRuntimeStates.GetOrCreateValue(sink);
        double now = GetAnimationMilliseconds();
        double elapsed = runtime.LastPulseAtMilliseconds <= 0d
            ? 100d
            : Math.Clamp(now - runtime.LastPulseAtMilliseconds, 0d, 250d);
        runtime.LastPulseAtMilliseconds = now;
        return AdvanceSinkWash(sink, who, elapsed, out messageKey);
    }

    /// <summary>
    /// Only the recorded owner can stop a wash. Stopping clears the flag and owner and drops the
    /// fractional progress, while saved progress stays on the sink.
    /// </summary>
    public void StopSinkHold(SObject sink, Farmer who)
    {
        if (!IsSinkOwnedBy(sink, who))
        {
            return;
        }

        WriteFlag(sink, SinkActiveKey, false);
        sink.modData.Remove(SinkActivePlayerKey);
        sinkWashRuntimeStates.Remove(sink);
    }

    public void StopSinkHoldAt(GameLocation location, Point tile, Farmer who)
    {
        if (!location.objects.TryGetValue(tile.ToVector2(), out SObject? obj) || !IsSink(obj))
        {
            return;
        }

        StopSinkHold(obj, who);
    }

    /// <summary>
    /// Host-only cleanup that frees every sink a player was washing. It scans the farm plus
    /// Game1.locations once each, comparing the parsed owner ID.
    /// </summary>
    public void ClearSinkOwnersForPlayer(long playerId)
    {
        if (!Context.IsMainPlayer || playerId == 0L)
        {
            return;
        }

        foreach (GameLocation location in new GameLocation[] { Game1.getFarm() }.Concat(Game1.locations).Distinct())
        {
            foreach (SObject sink in location.objects.Values.Where(IsSink).ToArray())
            {
                if (sink.modData.TryGetValue(SinkActivePlayerKey, out string? ownerText)
                    && long.TryParse(ownerText, NumberStyles.Integer, CultureInfo.InvariantCulture, out long owner)
                    && owner == playerId)
                {
                    WriteFlag(sink, SinkActiveKey, false);
                    sink.modData.Remove(SinkActivePlayerKey);
                    sinkWashRuntimeStates.Remove(sink);
                }
            }
        }
    }

    /// <summary>
    /// Keeps the hold only while no menu is open, the right mouse button is down, the player is in
    /// the sink's location within 2 tiles, and the sink holds an item. For the first 30 ticks an
    /// empty sink is also allowed, so the hold can start. While kept, it refreshes the action
    /// animation and washes by the frame's elapsed time. A finished wash shows its message and ends
    /// the hold.
    /// </summary>
    private void UpdateLocalSinkHold()
    {
        if (localSinkHold is not { } hold || Game1.player is not { } who)
        {
            return;
        }

        bool participationRetained = Game1.activeClickableMenu == null
                                     && Game1.input.GetMouseState().RightButton == ButtonState.Pressed
                                     && (Game1.currentLocation?.NameOrUniqueName.Equals(
                                             hold.LocationName,
                                             StringComparison.OrdinalIgnoreCase)
                                         ?? false)
                                     && (hold.Sink.lastInputItem.Value != null
                                         || Game1.ticks - hold.StartedTick
                                         < 30)
                                     && Math.Abs(who.TilePoint.X - (int)hold.Tile.X)
                                     + Math.Abs(who.TilePoint.Y - (int)hold.Tile.Y) <= InteractionDistanceTiles;
        if (!participationRetained)
        {
            EndLocalSinkHold(sendRemoteStop: true);
            return;
        }

        StartSpatulaTossPlayerAnimation(who, KitchenActionAnimationMilliseconds);
        double elapsedMilliseconds = Math.Max(0d, Game1.currentGameTime?.ElapsedGameTime.TotalMilliseconds ?? 0d);
        if (AdvanceSinkWash(hold.Sink, who, elapsedMilliseconds, out string messageKey) && !string.IsNullOrWhiteSpace(messageKey))
        {
            ShowFeedback(messageKey);
            EndLocalSinkHold(sendRemoteStop: false);
        }
    }

    /// <summary>
    /// Ends the action animation at once, clears the local hold, and releases sink ownership for
    /// the local player.
    /// </summary>
    private void EndLocalSinkHold(bool sendRemoteStop)
    {
        LocalSinkHoldState? hold = localSinkHold;
        localSinkHold = null;
        if (Game1.player is not null
            && spatulaTossPlayerStates.TryGetValue(Game1.player, out SpatulaTossPlayerState? actionState))
        {
            actionState.ActiveUntilMilliseconds = GetAnimationMilliseconds();
        }

        if (hold == null)
        {
            return;
        }

        if (Game1.player is { } who)
        {
            StopSinkHold(hold.Sink, who);
        }
    }

    /// <summary>
    /// Converts elapsed time to washing units at 30 per second and keeps the fraction: for example,
    /// 100 ms gives 3 units. At 90 units a dirty plate becomes a clean plate and any other item
    /// gets the washed tag. The sink's state is then cleared, and the result goes to a nearby stove
    /// for a semi-auto sink or drops at the sink. It returns true only when washing finished.
    /// </summary>
    private bool AdvanceSinkWash(SObject sink, Farmer who, double elapsedMilliseconds, out string messageKey)
    {
        messageKey = "";
        if (elapsedMilliseconds <= 0d || !ReadFlag(sink, SinkActiveKey) || !IsSinkOwnedBy(sink, who)
            || sink.lastInputItem.Value is not { } input)
        {
            return false;
        }

        SinkWashRuntimeState runtime = sinkWashRuntimeStates.GetOrCreateValue(sink);
        // GasStoveIgnitionDurationMilliseconds is 1000 here, so this line converts milliseconds to
        // seconds.
        runtime.AccumulatedProgress += elapsedMilliseconds * SinkProgressPixelsPerSecond / GasStoveIgnitionDurationMilliseconds;
        int progressToAdd = (int)runtime.AccumulatedProgress;
        if (progressToAdd <= 0)
        {
            return false;
        }

        runtime.AccumulatedProgress -= progressToAdd;
        int newProgress = Math.Min(ProcessProgressMaximum, ReadProgress(sink, SinkProgressKey) + progressToAdd);
        WriteProgress(sink, SinkProgressKey, newProgress);
        if (newProgress < ProcessProgressMaximum)
        {
            return false;
        }

        bool plate = input.QualifiedItemId.Equals(DirtyPlateQualifiedItemId, StringComparison.OrdinalIgnoreCase);
        Item output = plate ? ItemRegistry.Create(PlateQualifiedItemId) : input;
        if (!plate)
        {
            services.Store.ApplyProcessValueTagToItem(output, WashedValueTagId);
        }

        sink.lastInputItem.Value = null;
        sink.modData.Remove(SinkProgressKey);
        sink.modData.Remove(SinkActivePlayerKey);
        WriteFlag(sink, SinkActiveKey, false);
        sinkWashRuntimeStates.Remove(sink);
        if (sink.Location is { } location)
        {
            // A semi-auto sink checks all eight surrounding tiles, nearest first, and never pushes
            // plates.
            bool pushed = IsSemiAutoSink(sink)
                          && !IsDishware(output)
                          && TryAddIngredientToNearbyGasStove(
                              location,
                              sink.TileLocation,
                              output,
                              who);
            if (!pushed)
            {
                Game1.createItemDebris(output, sink.TileLocation * 64f + new Vector2(32f), -1, location);
            }
        }
        messageKey = plate ? "kitchen.sink.plate_cleaned" : "kitchen.sink.item_washed";
        return true;
    }

    private static bool IsSinkOwnedBy(SObject sink, Farmer who)
    {
        return sink.modData.TryGetValue(SinkActivePlayerKey, out string? owner)
               && long.TryParse(owner, NumberStyles.Integer, CultureInfo.InvariantCulture, out long ownerId)
               && ownerId == who.UniqueMultiplayerID;
    }

    /// <summary>
    /// Draws the shared process HUD above a sink or prep station that holds an item. It is placed
    /// 44.5 pixels left of and 112 pixels above a point 128 pixels up from the tile bottom. It
    /// shows the item, the bar from the station's own progress key, and the given status text.
    /// </summary>
    private void TryDrawKitchenProcessHud(SObject station, SpriteBatch spriteBatch, int x, int y, float alpha, string status)
    {
        if (station.lastInputItem.Value is not { } item)
        {
            return;
        }

        cookingHudTexture ??= LocalizedUiTexture.Load(services, "assets/ui/kitchen/cooking_hud.png");
        Vector2 stationTile = new(x * 64, (y + 1) * 64 - 128);
        Vector2 hudScreen = Game1.GlobalToLocal(Game1.viewport, stationTile + new Vector2(-44.5f, -112f));
        var hudBounds = new Rectangle(
            (int)hudScreen.X,
            (int)hudScreen.Y,
            CookingHudWidth,
            CookingHudHeight);

        int rawProgress = IsSink(station)
            ? ReadProgress(station, SinkProgressKey)
            : ReadProgress(station, PrepProgressKey);
        Texture2D renderTexture = GetKitchenProcessHudRenderTexture(station, rawProgress);
        spriteBatch.Draw(renderTexture, hudBounds, renderTexture.Bounds, Color.White * alpha, 0f, Vector2.Zero, SpriteEffects.None, 0.999f);
        DrawKitchenHudItem(spriteBatch, item, hudBounds, alpha);

        var textBounds = new Rectangle(
            hudBounds.X + ScaleCookingHudUnit(55),
            hudBounds.Y + ScaleCookingHudUnit(34),
            ScaleCookingHudUnit(CookingHudSourceHeight),
            ScaleCookingHudUnit(23));
        UiText.DrawBounded(
            spriteBatch,
            Game1.smallFont,
            status,
            textBounds,
            Color.Black * alpha,
            KitchenHudStatusTextScale,
            0.2f,
            UiTextAlignment.Center,
            UiTextVerticalAlignment.Center,
            1,
            false,
            1f);
    }

    /// <summary>
    /// Missing or unparsable progress reads as 0, and stored values are clamped to 0–90 on the way
    /// out as well as in.
    /// </summary>
    private static int ReadProgress(SObject obj, string key)
    {
        return obj.modData.TryGetValue(key, out string? value) && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int progress)
            ? Math.Clamp(progress, 0, ProcessProgressMaximum)
            : 0;
    }

    private static void WriteProgress(SObject obj, string key, int value)
    {
        obj.modData[key] = Math.Clamp(value, 0, ProcessProgressMaximum).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Picks the sink frame from a small state machine that starts on a change of the active flag.
    /// Opening uses frames 0–3, running loops 4–7, and closing plays 8–11 before returning −1 for
    /// off, with 100 ms per frame. For example, 250 ms after turning on gives frame 2. The first
    /// sighting starts directly in running or off, with no transition.
    /// </summary>
    private int GetSinkAnimationFrame(SObject sink)
    {
        bool active = ReadFlag(sink, SinkActiveKey);
        double now = GetAnimationMilliseconds();
        SinkAnimationState state = sinkAnimationStates.GetOrCreateValue(sink);
        if (!state.Initialized)
        {
            state.Initialized = true;
            state.LastActive = active;
            state.Phase = active ? SinkAnimationPhase.Running : SinkAnimationPhase.Off;
            state.PhaseStartedAtMilliseconds = now;
        }
        else if (state.LastActive != active)
        {
            state.LastActive = active;
            state.Phase = active ? SinkAnimationPhase.Opening : SinkAnimationPhase.Closing;
            state.PhaseStartedAtMilliseconds = now;
        }

        double elapsed = Math.Max(0d, now - state.PhaseStartedAtMilliseconds);
        int openingDuration = 4 * SinkFrameMilliseconds;
        if (state.Phase == SinkAnimationPhase.Opening)
        {
            if (elapsed < openingDuration)
            {
                return Math.Clamp((int)(elapsed / SinkFrameMilliseconds), 0, 3);
            }

            state.Phase = SinkAnimationPhase.Running;
            state.PhaseStartedAtMilliseconds = now;
            elapsed = 0d;
        }
        else if (state.Phase == SinkAnimationPhase.Closing)
        {
            if (elapsed < openingDuration)
            {
                return 8 + Math.Clamp((int)(elapsed / SinkFrameMilliseconds), 0, 3);
            }

            state.Phase = SinkAnimationPhase.Off;
            return -1;
        }

        return state.Phase == SinkAnimationPhase.Running
            ? 4 + (int)((elapsed / SinkFrameMilliseconds) % 4)
            : -1;
    }

    /// <summary>
    /// A missing or unparsable count reads as 0, and values are clamped to the rack capacity of 4.
    /// </summary>
    private static int GetDishRackPlateCount(SObject rack)
    {
        return rack.modData.TryGetValue(DishRackPlateCountKey, out string? value) && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int count)
            ? Math.Clamp(count, 0, DishRackCapacity)
            : 0;
    }

    private static void SetDishRackPlateCount(SObject rack, int count)
    {
        rack.modData[DishRackPlateCountKey] = Math.Clamp(count, 0, DishRackCapacity).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Only the string "true", in any case, reads as set. Missing or other values are false.
    /// </summary>
    private static bool ReadFlag(SObject obj, string key)
    {
        return obj.modData.TryGetValue(key, out string? value) && value.Equals("true", StringComparison.OrdinalIgnoreCase);
    }

    private static void WriteFlag(SObject obj, string key, bool value)
    {
        obj.modData[key] = value ? "true" : "false";
    }

    private static bool IsKitchenFurnitureId(string? qualifiedItemId)
    {
        return qualifiedItemId != null
               && (qualifiedItemId.Equals(DishRackQualifiedItemId, StringComparison.OrdinalIgnoreCase)
                   || qualifiedItemId.Equals(SinkQualifiedItemId, StringComparison.OrdinalIgnoreCase)
                   || qualifiedItemId.Equals(SemiAutoSinkQualifiedItemId, StringComparison.OrdinalIgnoreCase)
                   || qualifiedItemId.Equals(PrepStationQualifiedItemId, StringComparison.OrdinalIgnoreCase)
                   || qualifiedItemId.Equals(SemiAutoPrepStationQualifiedItemId, StringComparison.OrdinalIgnoreCase)
                   || qualifiedItemId.Equals(GasStoveQualifiedItemId, StringComparison.OrdinalIgnoreCase)
                   || qualifiedItemId.Equals(KitchenWasteBinQualifiedItemId, StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsSink(SObject obj)
    {
        return obj.QualifiedItemId.Equals(SinkQualifiedItemId, StringComparison.OrdinalIgnoreCase)
               || obj.QualifiedItemId.Equals(SemiAutoSinkQualifiedItemId, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsSemiAutoSink(SObject obj)
    {
        return obj.QualifiedItemId.Equals(SemiAutoSinkQualifiedItemId, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsPrepStation(SObject obj)
    {
        return obj.QualifiedItemId.Equals(PrepStationQualifiedItemId, StringComparison.OrdinalIgnoreCase)
               || obj.QualifiedItemId.Equals(SemiAutoPrepStationQualifiedItemId, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsSemiAutoPrepStation(SObject obj)
    {
        return obj.QualifiedItemId.Equals(SemiAutoPrepStationQualifiedItemId, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The active item wins. Otherwise the first knife anywhere in the inventory is used.
    /// </summary>
    private static bool TryFindPrepKnife(Farmer who, out Item? knife)
    {
        if (IsKnife(who.ActiveItem))
        {
            knife = who.ActiveItem;
            return true;
        }

        knife = who.Items.FirstOrDefault(IsKnife);
        return knife != null;
    }

    /// <summary>
    /// A semi-auto prep station pushes only to the tiles directly left and right of it.
    /// </summary>
    private bool TryAddIngredientToAdjacentGasStove(
        GameLocation location,
        Vector2 sourceTile,
        Item ingredient,
        Farmer cook)
    {
        IEnumerable<Vector2> candidates =
        [
            new Vector2(sourceTile.X - 1f, sourceTile.Y),
            new Vector2(sourceTile.X + 1f, sourceTile.Y)
        ];
        return TryAddIngredientToGasStoveCandidates(
            location,
            sourceTile,
            candidates,
            ingredient,
            cook);
    }

    /// <summary>
    /// The eight tiles around the source, excluding the source itself.
    /// </summary>
    private bool TryAddIngredientToNearbyGasStove(
        GameLocation location,
        Vector2 sourceTile,
        Item ingredient,
        Farmer cook)
    {
        IEnumerable<Vector2> candidates = Enumerable.Range(-1, 3)
            .SelectMany(offsetX => Enumerable.Range(-1, 3)
                .Where(offsetY => offsetX != 0 || offsetY != 0)
                .Select(offsetY => new Vector2(
                    sourceTile.X + offsetX,
                    sourceTile.Y + offsetY)));
        return TryAddIngredientToGasStoveCandidates(
            location,
            sourceTile,
            candidates,
            ingredient,
            cook);
    }

    /// <summary>
    /// Offers a finished ingredient to the nearest stove holding a pot that is not mid-toss, ready,
    /// burnt or finished. Tiles are ordered by distance, then X, then Y, so orthogonal neighbours
    /// come before diagonal ones. The ingredient is added like a manual one, the stove is ignited,
    /// and the first stove that accepts stops the search.
    /// </summary>
    private bool TryAddIngredientToGasStoveCandidates(
        GameLocation location,
        Vector2 sourceTile,
        IEnumerable<Vector2> candidates,
        Item ingredient,
        Farmer cook)
    {
        if (!IsCookableIngredient(ingredient) || IsDishware(ingredient))
        {
            return false;
        }

        foreach (Vector2 tile in candidates
                     .Distinct()
                     .OrderBy(tile => Vector2.DistanceSquared(tile, sourceTile))
                     .ThenBy(tile => tile.X)
                     .ThenBy(tile => tile.Y))
        {
            if (!location.objects.TryGetValue(tile, out SObject? stove)
                || !stove.QualifiedItemId.Equals(GasStoveQualifiedItemId, StringComparison.OrdinalIgnoreCase)
                || stove.lastInputItem.Value is not { } pot
                || !IsPot(pot))
            {
                continue;
            }

            PotCookingStateV2 cooking = ReadPotCookingState(pot);
            if (cooking.TossInProgress
                || IsCookingReadyForOutput(cooking)
                || IsCookingBurnt(cooking)
                || cooking.FinalOutput != null)
            {
                continue;
            }

            bool hadIngredients = cooking.Ingredients.Count > 0;
            cooking.Ingredients.Add(CaptureIngredientSnapshot(ingredient));
            PrepareCookingStateAfterIngredientAdded(cooking, cook, hadIngredients);
            cooking.Revision++;
            WritePotCookingState(pot, cooking);
            pot.modData[PotStateModDataKey] = EmptyPotState;
            EnsureGasStoveStarted(stove);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Total game time in milliseconds, or 0 before game time exists. All animation clocks in this
    /// class use it.
    /// </summary>
    private static double GetAnimationMilliseconds()
    {
        return Game1.currentGameTime?.TotalGameTime.TotalMilliseconds ?? 0d;
    }

    private static bool IsGasStoveIgniting(SObject stove)
    {
        return stove.modData.TryGetValue(GasStoveIgnitionRemainingKey, out string? remaining)
               && double.TryParse(
                   remaining,
                   NumberStyles.Float,
                   CultureInfo.InvariantCulture,
                   out double remainingMilliseconds)
               && remainingMilliseconds > 0d;
    }

    /// <summary>
    /// Starts ignition only when the stove is neither lit nor igniting: the active flag is cleared,
    /// 1,000 ms of ignition is stored, and the ignition revision is bumped. It returns whether
    /// ignition began.
    /// </summary>
    private static bool EnsureGasStoveStarted(SObject stove)
    {
        if (ReadFlag(stove, GasStoveActiveKey) || IsGasStoveIgniting(stove))
        {
            return false;
        }

        WriteFlag(stove, GasStoveActiveKey, false);
        stove.modData[GasStoveIgnitionRemainingKey] = GasStoveIgnitionDurationMilliseconds
            .ToString("R", CultureInfo.InvariantCulture);
        WriteInteger(stove, GasStoveIgnitionRevisionKey, ReadInteger(stove, GasStoveIgnitionRevisionKey) + 1);
        return true;
    }

    /// <summary>
    /// Removing the remaining time also cancels an ignition in progress.
    /// </summary>
    private static void StopGasStove(SObject stove)
    {
        WriteFlag(stove, GasStoveActiveKey, false);
        stove.modData.Remove(GasStoveIgnitionRemainingKey);
    }

    /// <summary>
    /// Consumes ignition time and returns what is left over for cooking. While time remains, the
    /// stove stays unlit and 0 is returned. When ignition finishes, the stove is lit and the excess
    /// is returned: for example, 300 ms remaining and 320 ms elapsed gives 20 ms.
    /// </summary>
    private static double AdvanceGasStoveIgnition(SObject stove, double elapsedMilliseconds)
    {
        if (!IsGasStoveIgniting(stove))
        {
            return elapsedMilliseconds;
        }

        WriteFlag(stove, GasStoveActiveKey, false);
        // Parsing here cannot fail, because IsGasStoveIgniting has just parsed the same value
        // successfully.
        double remaining = double.Parse(
            stove.modData[GasStoveIgnitionRemainingKey],
            CultureInfo.InvariantCulture);
        if (elapsedMilliseconds < remaining)
        {
            stove.modData[GasStoveIgnitionRemainingKey] =
                (remaining - elapsedMilliseconds).ToString("R", CultureInfo.InvariantCulture);
            return 0d;
        }

        stove.modData.Remove(GasStoveIgnitionRemainingKey);
        WriteFlag(stove, GasStoveActiveKey, true);
        return Math.Max(0d, elapsedMilliseconds - remaining);
    }

    private static int ReadInteger(SObject obj, string key)
    {
        return obj.modData.TryGetValue(key, out string? value)
               && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed)
            ? parsed
            : 0;
    }

    private static void WriteInteger(SObject obj, string key, int value)
    {
        obj.modData[key] = value.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Draws the source scaled so its bottom sits on the tile's bottom edge. A shaking object
    /// jitters by up to one pixel, and depth comes from the tile bottom plus a small per-column
    /// offset so neighbours sort consistently.
    /// </summary>
    private static void DrawWorldSprite(
        SObject obj,
        SpriteBatch spriteBatch,
        int x,
        int y,
        float alpha,
        Texture2D texture,
        Rectangle source,
        int scale)
    {
        int width = source.Width * scale;
        int height = source.Height * scale;
        Vector2 destination = Game1.GlobalToLocal(Game1.viewport, new Vector2(x * 64, (y + 1) * 64 - height));
        int shakeX = obj.shakeTimer > 0 ? Game1.random.Next(-1, 2) : 0;
        int shakeY = obj.shakeTimer > 0 ? Game1.random.Next(-1, 2) : 0;
        var bounds = new Rectangle((int)destination.X + shakeX, (int)destination.Y + shakeY, width, height);
        float depth = Math.Max(0f, ((y + 1) * 64 - 24) / 10000f) + (x * 0.00001f);
        spriteBatch.Draw(texture, bounds, source, Color.White * alpha, 0f, Vector2.Zero, SpriteEffects.None, depth);
    }

    private enum SinkAnimationPhase
    {
        Off,
        Opening,
        Running,
        Closing
    }

    private enum KitchenLoopKind
    {
        None,
        Burner,
        Cooking
    }

    /// <summary>
    /// Revision starts at −1 so the first seen ignition always differs and plays, because started
    /// stoves have revisions of 1 or more.
    /// </summary>
    private sealed class StoveIgnitionAudioState
    {
        public SoundEffectInstance? Instance;
        public int Revision { get; set; } = -1;
    }

    private sealed class KitchenSourceLoopState
    {
        public SoundEffectInstance? Instance;
        public KitchenLoopKind Kind { get; set; } = KitchenLoopKind.None;
    }

    private sealed class CookingProgressRuntime
    {
        public double AccumulatedMilliseconds { get; set; }
    }

    /// <summary>
    /// Owns one GPU texture and its CPU pixel buffer. The −1 fields force the first draw, and −2
    /// widths mark the process-bar style. Dispose runs at most once.
    /// </summary>
    private sealed class CookingHudRenderState
    {
        private bool disposed;

        public CookingHudRenderState(GraphicsDevice graphicsDevice, int width, int height)
        {
            Texture = new Texture2D(graphicsDevice, width, height, false, SurfaceFormat.Color);
            Pixels = new Color[width * height];
        }

        public Texture2D Texture { get; }
        public Color[] Pixels { get; }
        public int ProgressPixels { get; set; } = -1;
        public int YellowWidth { get; set; } = -1;
        public int GreenWidth { get; set; } = -1;

        public void Dispose()
        {
            if (disposed)
            {
                return;
            }

            Texture.Dispose();
            disposed = true;
        }
    }

    private enum CookingStage
    {
        Cooking,
        Perfect,
        Completed,
        Burnt
    }

    /// <summary>
    /// The JSON-serialized cooking record stored on a pot. Revision changes on every write that
    /// alters it, so clients can detect updates. TossRevision identifies each toss, and FinalOutput
    /// is the exact snapshot handed out when serving.
    /// </summary>
    private sealed class PotCookingStateV2
    {
        public int Version { get; set; } = PotCookingStateVersion;
        public int Revision { get; set; }
        public List<StorageBagVariantSnapshot> Ingredients { get; set; } = [];
        public int ProgressPixels { get; set; }
        public int YellowWidth { get; set; }
        public int GreenWidth { get; set; }
        public string MatchedRecipeName { get; set; } = "";
        public bool RecipeKnown { get; set; }
        public bool OutputResolved { get; set; }
        public string ExpectedOutputQualifiedItemId { get; set; } = "";
        public StorageBagVariantSnapshot? FinalOutput { get; set; }
        public long CookPlayerId { get; set; }
        public int TossRevision { get; set; }
        public bool TossInProgress { get; set; }
        public int PendingTossProgress { get; set; }
        public long LastTossPlayerId { get; set; }
    }

    /// <summary>
    /// ObservedStateRevision starts at −1 so the first sync always builds the item list.
    /// ScheduledTossRevision keeps a toss from being scheduled twice.
    /// </summary>
    private sealed class StoveTossAnimationState
    {
        public int ObservedStateRevision { get; set; } = -1;
        public int ObservedTossRevision { get; set; }
        public int ScheduledTossRevision { get; set; }
        public double TossStartedAtMilliseconds { get; set; }
        public List<Item> IngredientItems { get; set; } = [];
    }

    private sealed class SpatulaTossPlayerState
    {
        public double ActiveUntilMilliseconds { get; set; }
        public bool LocalMovementLocked { get; set; }
        public bool RestoreCanMove { get; set; }
    }

    private sealed class SinkAnimationState
    {
        public bool Initialized { get; set; }
        public bool LastActive { get; set; }
        public SinkAnimationPhase Phase { get; set; }
        public double PhaseStartedAtMilliseconds { get; set; }
    }

    private sealed class SinkWashRuntimeState
    {
        public double LastPulseAtMilliseconds { get; set; }
        public double AccumulatedProgress { get; set; }
    }

    /// <summary>
    /// Identifies the held sink by location name and tile. StartedTick gives the 30-tick grace
    /// period before the sink must hold an item.
    /// </summary>
    private sealed class LocalSinkHoldState
    {
        public string LocationName { get; init; } = "";
        public Vector2 Tile { get; init; }
        public SObject Sink { get; init; } = null!;
        public int StartedTick { get; init; }
        public int NextRemotePulseTick { get; set; }
    }
}
