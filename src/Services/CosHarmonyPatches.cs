/*
 * Hooks the game's interaction, drawing, stacking, inventory-transfer, collision and NPC methods
 * through Harmony so the mod's services (store, kitchen furniture, restaurant, takeout, posters,
 * employees, customers) can take over or adjust them. Apply registers all hooks once, and most
 * hooks read ServiceHub.Active, fall back to vanilla when it is null or when they throw, and log
 * through a per-patch throttle. Several hooks are prefix/finalizer pairs that share Harmony's
 * __state: a storage scope or a value-tag production token opened before the original runs is
 * closed in the finalizer, so it is released even when the original throws. Thread-static flags
 * keep re-entrant calls apart (bag stack reconciliation, composite attachment, HUD redraw), and
 * weak tables cache tooltip layouts and client-side NPC motion per object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Text;
using CommercializationOfStardewValley.UI;
using HarmonyLib;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using StardewModdingAPI;
using StardewValley;
using StardewValley.Buildings;
using StardewValley.Enchantments;
using StardewValley.GameData.Machines;
using StardewValley.Inventories;
using StardewValley.Locations;
using StardewValley.Menus;
using StardewValley.Monsters;
using StardewValley.Objects;
using StardewValley.Pathfinding;
using StardewValley.TerrainFeatures;
using StardewValley.Tools;
using StardewValley.Extensions;
using CommercializationOfStardewValley.Models;
using xTile.Dimensions;
using Object = StardewValley.Object;
using Rectangle = Microsoft.Xna.Framework.Rectangle;

namespace CommercializationOfStardewValley.Services;

/// <summary>
/// Static holder for every hook; each handler is bound by nameof in Apply, so renaming a handler
/// without updating its HarmonyMethod reference breaks registration.
/// </summary>
internal static class CosHarmonyPatches
{
    /// <summary>
    /// Carries data from BeforeFarmerAddItemToInventory to its postfix and finalizer. Both of those
    /// dispose BackpackScope and then null it, so whichever runs first releases the scope and the
    /// other sees null and does nothing.
    /// </summary>
    private sealed class FarmerAddInventoryPatchState
    {
        /// <summary>
        /// Stack count of the incoming item before vanilla ran, or 0 when the item was null; passed
        /// to CompleteValueTagProductionInventoryItem alongside the leftover item returned by
        /// addItemToInventory.
        /// </summary>
        public int InitialStack { get; init; }

        public IDisposable? BackpackScope { get; set; }
    }

    /// <summary>
    /// Path relative to the mod folder, loaded lazily through ModContent into cookedSmokeTexture on
    /// the first cooked-item draw.
    /// </summary>
    private const string CookedSmokeAsset = "assets/furniture/gas_stove_smoke.png";
    /// <summary>
    /// The smoke sheet is one horizontal strip: frame N is read from x = N * 64, y = 0, with a size
    /// of 64 by 48 pixels.
    /// </summary>
    private const int CookedSmokeFrameWidth = 64;
    private const int CookedSmokeFrameHeight = 48;
    /// <summary>
    /// With 4 frames at 120 ms each, the smoke cycle repeats every 480 ms of total game time.
    /// </summary>
    private const int CookedSmokeFrameCount = 4;
    private const float CookedSmokeFrameMilliseconds = 120f;
    /// <summary>
    /// Compared against a squared length to avoid a square root: 0.25 squared means the NPC must
    /// have moved at least 0.5 pixels since the last sample before its facing is recomputed.
    /// </summary>
    private const float ClientRuntimeNpcFacingMinMovementSquared = 0.25f;

    /// <summary>
    /// Per-NPC memory used only on farmhands to infer facing from the change in position between
    /// animation updates; held in a ConditionalWeakTable so entries disappear with the NPC.
    /// </summary>
    private sealed class ClientRuntimeNpcAnimationState
    {
        public bool Initialized { get; set; }

        public Vector2 LastPosition { get; set; }

        /// <summary>
        /// When the NPC's location name differs from this, the sample is reset instead of compared,
        /// so a warp between maps is not read as a large movement.
        /// </summary>
        public string LocationName { get; set; } = string.Empty;
    }

    /// <summary>
    /// Set only at the very end of Apply; any later call returns at once so methods are not patched
    /// twice under the same Harmony ID.
    /// </summary>
    private static bool applied;
    /// <summary>
    /// True while AfterIsCollidingPosition re-invokes isCollidingPosition as a pathfinding probe;
    /// the nested postfix sees it and skips the re-check, which stops the postfix from recursing
    /// into itself.
    /// </summary>
    private static bool collisionPathfindingProbe;
    /// <summary>
    /// One-shot flag: only the first tooltip panel failure after a reset is logged, since hover
    /// drawing runs every frame.
    /// </summary>
    private static bool tooltipPanelErrorLogged;
    /// <summary>
    /// True only while DrawHudMessagesOverActiveCosMenu draws messages itself; BeforeHudMessageDraw
    /// lets vanilla HUD message drawing through during that window and blocks it otherwise while a
    /// COS menu is open.
    /// </summary>
    [ThreadStatic]
    private static bool drawingHudMessagesOverCosMenu;
    /// <summary>
    /// Set during ReconcileCarrierToStack so that Stack writes made by the reconciliation do not
    /// trigger AfterItemSetStack again.
    /// </summary>
    [ThreadStatic]
    private static bool reconcilingBagStack;
    /// <summary>
    /// Nesting counter rather than a flag: each OnItemReceived prefix adds one and its finalizer
    /// removes one, so nested receives keep reconciliation suppressed until the outermost call
    /// ends.
    /// </summary>
    [ThreadStatic]
    private static int suppressBagStackReconcileDepth;
    /// <summary>
    /// Automatic-storage suspension opened by BeforeInventoryRightClick and disposed by
    /// FinishInventoryRightClick after the vanilla right-click finishes.
    /// </summary>
    [ThreadStatic]
    private static IDisposable? inventoryRightClickStorageScope;
    /// <summary>
    /// True while BeforeToolAttachComposite calls Tool.attach itself with a single logical unit, so
    /// that inner call runs the vanilla attach instead of being intercepted again.
    /// </summary>
    [ThreadStatic]
    private static bool attachingCompositeToolItem;
    private readonly record struct TooltipLine(string Text, Color Color);
    /// <summary>
    /// Precomputed tooltip panel; Width and Height are both 0 when there are no lines, which
    /// DrawCosItemInfoPanel treats as nothing to draw.
    /// </summary>
    private sealed record TooltipPanelLayout(
        TooltipLine[] Lines,
        int Width,
        int Height);
    /// <summary>
    /// Keyed by the identity of each tooltip info object, so text is measured once per info
    /// instance; InvalidateContentCaches swaps in a fresh table to drop every entry at once.
    /// </summary>
    private static ConditionalWeakTable<CosItemTooltipInfo, TooltipPanelLayout> tooltipPanelLayoutCache = new();
    /// <summary>
    /// Reflection handle for the controller's character field; may be null, in which case
    /// BeforePathFindHandleWarps never matches and vanilla warp handling always runs.
    /// </summary>
    private static readonly FieldInfo? PathFindControllerCharacterField =
        AccessTools.Field(typeof(PathFindController), nameof(PathFindController.character));
    /// <summary>
    /// Not readonly because ResetStaticCaches replaces the whole table to discard every recorded
    /// NPC position.
    /// </summary>
    private static ConditionalWeakTable<NPC, ClientRuntimeNpcAnimationState> clientRuntimeNpcAnimationStates = new();
    /// <summary>
    /// Loaded on first use in TryDrawCookedItem and nulled by InvalidateContentCaches so the next
    /// draw reloads it.
    /// </summary>
    private static Texture2D? cookedSmokeTexture;

    /// <summary>
    /// Maps a patch name to the game tick before which further errors from that patch stay silent;
    /// ordinal comparison because names come from nameof.
    /// </summary>
    private static readonly Dictionary<string, int> patchErrorNextLogTick = new(StringComparer.Ordinal);

    /// <summary>
    /// Throttles error logging per patch name to one entry every 600 ticks (ten seconds at the
    /// game's 60 ticks per second). Example: a failure at tick 1000 logs and mutes that name until
    /// tick 1600; a failure at 1599 is silent, one at 1600 logs again. Different patch names are
    /// throttled independently.
    /// </summary>
    private static void LogPatchError(string patchName, Exception ex)
    {
        var currentTick = Game1.ticks;
        if (patchErrorNextLogTick.TryGetValue(patchName, out var nextLogTick) && currentTick < nextLogTick)
        {
            return;
        }

        // The mute window is recorded even when no ServiceHub is active and nothing is actually
        // logged.
        patchErrorNextLogTick[patchName] = currentTick + 600;
        ServiceHub.Active?.Monitor.Log(
            $"COS Harmony patch '{patchName}' failed; falling back to vanilla behavior. {ex}",
            StardewModdingAPI.LogLevel.Error);
    }

    /// <summary>
    /// Opens per-draw context in two services before the farmer is drawn. The finalizer
    /// FinishFarmerDraw closes both unconditionally, so the Begin/End pairs stay balanced even when
    /// this prefix or Farmer.draw throws.
    /// </summary>
    private static void BeforeFarmerDraw(Farmer __instance, SpriteBatch b)
    {
        try
        {
            ServiceHub.Active?.PlayerActionDebug.BeginFarmerDraw(__instance);
            ServiceHub.Active?.KitchenFurniture.BeginFarmerDraw(__instance);
        }
        catch (Exception ex)
        {
            LogPatchError(nameof(BeforeFarmerDraw), ex);
        }
    }

    /// <summary>
    /// Harmony finalizer: returning __exception unchanged lets any exception from Farmer.draw
    /// propagate as it would without the patch.
    /// </summary>
    private static Exception? FinishFarmerDraw(Exception? __exception)
    {
        ServiceHub.Active?.PlayerActionDebug.EndFarmerDraw();
        ServiceHub.Active?.KitchenFurniture.EndFarmerDraw();
        return __exception;
    }

    /// <summary>
    /// Full reset of static state: content caches, the one-shot tooltip error flag, every throttle
    /// entry and all recorded client NPC motion. Replacing the NPC table drops all entries at once.
    /// </summary>
    internal static void ResetStaticCaches()
    {
        InvalidateContentCaches();
        tooltipPanelErrorLogged = false;
        patchErrorNextLogTick.Clear();
        clientRuntimeNpcAnimationStates = new ConditionalWeakTable<NPC, ClientRuntimeNpcAnimationState>();
    }

    /// <summary>
    /// Drops data that depends on loaded content: the smoke texture and tooltip layouts, whose text
    /// comes from I18n and whose widths come from measuring Game1.smallFont.
    /// </summary>
    internal static void InvalidateContentCaches()
    {
        cookedSmokeTexture = null;
        tooltipPanelLayoutCache = new ConditionalWeakTable<CosItemTooltipInfo, TooltipPanelLayout>();
    }

    /// <summary>
    /// Registers every hook on one Harmony instance. Targets that may not exist are looked up first
    /// and skipped when null; the rest are passed straight to Patch, and Furniture.draw throws
    /// MissingMethodException explicitly because the cooked-item furniture draw depends on it.
    /// </summary>
    public static void Apply(ServiceHub services)
    {
        if (applied)
        {
            return;
        }

        // The Harmony ID is the mod manifest's UniqueID, which groups all of these patches under
        // one owner.
        var harmony = new Harmony(services.Manifest.UniqueID);
        // Prefix and finalizer share a long token: the prefix begins value-tag production for the
        // action tile and the finalizer ends it whether or not the action was consumed.
        harmony.Patch(
            original: AccessTools.Method(typeof(GameLocation), nameof(GameLocation.checkAction), new[]
            {
                typeof(Location),
                typeof(xTile.Dimensions.Rectangle),
                typeof(Farmer)
            }),
            prefix: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(BeforeLocationCheckAction)),
            finalizer: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(FinishLocationCheckAction)));

        harmony.Patch(
            original: AccessTools.Method(typeof(Farmer), nameof(Farmer.draw), new[]
            {
                typeof(SpriteBatch)
            }),
            prefix: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(BeforeFarmerDraw)),
            finalizer: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(FinishFarmerDraw)));

        // This 12-parameter FarmerRenderer.draw overload gets all four patch kinds: the transpiler
        // reroutes its texture draws, while prefix, postfix and finalizer bracket the call with
        // kitchen-furniture draw context.
        var farmerRendererDraw = AccessTools.Method(
            typeof(FarmerRenderer),
            nameof(FarmerRenderer.draw),
            new[]
            {
                typeof(SpriteBatch),
                typeof(FarmerSprite.AnimationFrame),
                typeof(int),
                typeof(Rectangle),
                typeof(Vector2),
                typeof(Vector2),
                typeof(float),
                typeof(int),
                typeof(Color),
                typeof(float),
                typeof(float),
                typeof(Farmer)
            });
        if (farmerRendererDraw is not null)
        {
            harmony.Patch(
                original: farmerRendererDraw,
                prefix: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(BeforeFarmerRendererDraw)),
                postfix: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(AfterFarmerRendererDraw)),
                transpiler: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(TranspileFarmerRendererDraw)),
                finalizer: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(FinishFarmerRendererDraw)));
        }

        // Prefix can replace Tool.beginUsing entirely for knives, spatulas and pots; other tools
        // pass through.
        harmony.Patch(
            original: AccessTools.Method(typeof(Tool), nameof(Tool.beginUsing), new[]
            {
                typeof(GameLocation),
                typeof(int),
                typeof(int),
                typeof(Farmer)
            }),
            prefix: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(BeforeKitchenToolBeginUsing)));

        // Looked up by string name with an exact parameter list and patched only when found.
        var wateringCanDoFunction = AccessTools.Method(typeof(WateringCan), "DoFunction", new[]
        {
            typeof(GameLocation),
            typeof(int),
            typeof(int),
            typeof(int),
            typeof(Farmer)
        });
        if (wateringCanDoFunction is not null)
        {
            harmony.Patch(
                original: wateringCanDoFunction,
                prefix: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(BeforeWateringCanDoFunction)));
        }

        // Patched on every Item subclass that declares its own addToStack, because a patch on a
        // base method does not run when an override replaces it without calling base.
        foreach (var addToStack in GetConcreteItemStackMethods(nameof(Item.addToStack), new[] { typeof(Item) }))
        {
            harmony.Patch(
                original: addToStack,
                prefix: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(BeforeItemAddToStack)));
        }

        // Same per-override registration for canStackWith, with a postfix that can narrow or
        // replace vanilla's answer.
        foreach (var canStackWith in GetConcreteItemStackMethods(nameof(Item.canStackWith), new[] { typeof(ISalable) }))
        {
            harmony.Patch(
                original: canStackWith,
                postfix: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(AfterItemCanStackWith)));
        }

        // Organizing a list runs inside a storage scope opened by the prefix and disposed by the
        // finalizer.
        var organizeItemsInList = AccessTools.Method(
            typeof(ItemGrabMenu),
            nameof(ItemGrabMenu.organizeItemsInList),
            new[] { typeof(IList<Item>) });
        if (organizeItemsInList is not null)
        {
            harmony.Patch(
                original: organizeItemsInList,
                prefix: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(BeforeOrganizeItemsInList)),
                finalizer: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(FinishOrganizeItemsInList)));
        }

        // DeclaredMethod restricts the lookup to the method declared on Item itself.
        var consumeStack = AccessTools.DeclaredMethod(typeof(Item), nameof(Item.ConsumeStack), new[] { typeof(int) });
        if (consumeStack is not null)
        {
            harmony.Patch(
                original: consumeStack,
                prefix: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(BeforeItemConsumeStack)));
        }

        var getOne = AccessTools.DeclaredMethod(typeof(Item), nameof(Item.getOne), Type.EmptyTypes);
        if (getOne is not null)
        {
            harmony.Patch(
                original: getOne,
                postfix: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(AfterItemGetOne)));
        }

        // Postfix on the Stack setter, so every assignment to a storage bag's Stack can trigger
        // carrier reconciliation.
        var stackSetter = AccessTools.PropertySetter(typeof(Item), nameof(Item.Stack));
        if (stackSetter is not null)
        {
            harmony.Patch(
                original: stackSetter,
                postfix: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(AfterItemSetStack)));
        }

        // Prefix/finalizer pair raise and lower suppressBagStackReconcileDepth around item
        // receipt.
        var onItemReceived = AccessTools.Method(
            typeof(Farmer),
            nameof(Farmer.OnItemReceived),
            new[] { typeof(Item), typeof(int), typeof(Item), typeof(bool) });
        if (onItemReceived is not null)
        {
            harmony.Patch(
                original: onItemReceived,
                prefix: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(BeforeFarmerOnItemReceived)),
                finalizer: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(FinishFarmerOnItemReceived)));
        }

        // Right-click in inventory menus: the prefix can split or release storage bag contents and
        // the finalizer closes any storage suspension it opened.
        var inventoryMenuRightClick = AccessTools.Method(
            typeof(InventoryMenu),
            nameof(InventoryMenu.rightClick),
            new[] { typeof(int), typeof(int), typeof(Item), typeof(bool), typeof(bool) });
        if (inventoryMenuRightClick is not null)
        {
            harmony.Patch(
                original: inventoryMenuRightClick,
                prefix: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(BeforeInventoryRightClick)),
                finalizer: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(FinishInventoryRightClick)));
        }

        var attachTool = AccessTools.Method(
            typeof(Tool),
            nameof(Tool.attach),
            new[] { typeof(Object) });
        if (attachTool is not null)
        {
            harmony.Patch(
                original: attachTool,
                prefix: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(BeforeToolAttachComposite)));
        }

        var reduceActiveItem = AccessTools.Method(
            typeof(Farmer),
            nameof(Farmer.reduceActiveItemByOne),
            Type.EmptyTypes);
        if (reduceActiveItem is not null)
        {
            harmony.Patch(
                original: reduceActiveItem,
                prefix: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(BeforeFarmerReduceActiveItemByOne)));
        }

        // Ten-parameter overload; the postfix adjusts collisions for COS NPCs and for store
        // objects such as delivery packages and placed shelves.
        harmony.Patch(
            original: AccessTools.Method(typeof(GameLocation), nameof(GameLocation.isCollidingPosition), new[]
            {
                typeof(Microsoft.Xna.Framework.Rectangle),
                typeof(xTile.Dimensions.Rectangle),
                typeof(bool),
                typeof(int),
                typeof(bool),
                typeof(Character),
                typeof(bool),
                typeof(bool),
                typeof(bool),
                typeof(bool)
            }),
            postfix: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(AfterIsCollidingPosition)));

        harmony.Patch(
            original: AccessTools.Method(typeof(GameLocation), nameof(GameLocation.CanItemBePlacedHere), new[]
            {
                typeof(Vector2),
                typeof(bool),
                typeof(StardewValley.CollisionMask),
                typeof(StardewValley.CollisionMask),
                typeof(bool),
                typeof(bool)
            }),
            postfix: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(AfterCanItemBePlacedHere)));

        // Prefix can veto placement of empty takeout bags; postfix can allow shelf placement that
        // vanilla refused.
        harmony.Patch(
            original: AccessTools.Method(typeof(Utility), nameof(Utility.playerCanPlaceItemHere), new[]
            {
                typeof(GameLocation),
                typeof(Item),
                typeof(int),
                typeof(int),
                typeof(Farmer),
                typeof(bool)
            }),
            prefix: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(BeforePlayerCanPlaceItemHere)),
            postfix: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(AfterPlayerCanPlaceItemHere)));

        // The postfix still runs when the prefix skips placementAction, so HandleShelfPlaced also
        // sees placements done by the takeout or wall-shelf paths.
        harmony.Patch(
            original: AccessTools.Method(typeof(Object), nameof(Object.placementAction), new[]
            {
                typeof(GameLocation),
                typeof(int),
                typeof(int),
                typeof(Farmer)
            }),
            prefix: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(BeforeObjectPlacementAction)),
            postfix: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(AfterObjectPlacementAction)));

        harmony.Patch(
            original: AccessTools.Method(typeof(Character), nameof(Character.MovePosition), new[]
            {
                typeof(GameTime),
                typeof(xTile.Dimensions.Rectangle),
                typeof(GameLocation)
            }),
            prefix: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(BeforeCharacterMovePosition)));

        harmony.Patch(
            original: AccessTools.Method(typeof(Object), nameof(Object.performToolAction), new[] { typeof(Tool) }),
            prefix: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(BeforeObjectPerformToolAction)));

        harmony.Patch(
            original: AccessTools.Method(typeof(Object), nameof(Object.performRemoveAction)),
            prefix: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(BeforeObjectRemoved)));

        harmony.Patch(
            original: AccessTools.Method(typeof(Object), nameof(Object.draw), new[]
            {
                typeof(SpriteBatch),
                typeof(int),
                typeof(int),
                typeof(float)
            }),
            prefix: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(BeforeObjectDraw)));

        // Required target: the transpiler on Furniture.draw is the only hook that swaps a cooked
        // held item on furniture, so a missing method aborts Apply.
        var furnitureDraw = AccessTools.DeclaredMethod(typeof(Furniture), nameof(Furniture.draw), new[]
        {
            typeof(SpriteBatch),
            typeof(int),
            typeof(int),
            typeof(float)
        }) ?? throw new MissingMethodException(typeof(Furniture).FullName, nameof(Furniture.draw));
        harmony.Patch(
            original: furnitureDraw,
            transpiler: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(TranspileFurnitureDraw)));


        var objectDrawPlacementBounds = AccessTools.Method(typeof(Object), nameof(Object.drawPlacementBounds), new[]
        {
            typeof(SpriteBatch),
            typeof(GameLocation)
        });
        if (objectDrawPlacementBounds is not null)
        {
            harmony.Patch(
                original: objectDrawPlacementBounds,
                prefix: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(BeforeObjectDrawPlacementBounds)));

        }

        harmony.Patch(
            original: AccessTools.Method(typeof(Object), nameof(Object.drawInMenu), new[]
            {
                typeof(SpriteBatch),
                typeof(Vector2),
                typeof(float),
                typeof(float),
                typeof(float),
                typeof(StackDrawType),
                typeof(Color),
                typeof(bool)
            }),
            prefix: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(BeforeObjectDrawInMenu)));

        harmony.Patch(
            original: AccessTools.Method(typeof(Object), nameof(Object.drawWhenHeld), new[]
            {
                typeof(SpriteBatch),
                typeof(Vector2),
                typeof(Farmer)
            }),
            prefix: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(BeforeObjectDrawWhenHeld)));

        harmony.Patch(
            original: AccessTools.Method(typeof(Object), nameof(Object.getCategoryName)),
            postfix: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(AfterObjectGetCategoryName)));

        harmony.Patch(
            original: AccessTools.Method(typeof(Object), nameof(Object.getCategoryColor)),
            postfix: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(AfterObjectGetCategoryColor)));

        harmony.Patch(
            original: AccessTools.Method(typeof(Object), nameof(Object.getDescription)),
            postfix: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(AfterObjectGetDescription)));

        var getFoodOrDrinkBuffs = AccessTools.Method(typeof(Object), nameof(Object.GetFoodOrDrinkBuffs));
        if (getFoodOrDrinkBuffs is not null)
        {
            harmony.Patch(
                original: getFoodOrDrinkBuffs,
                postfix: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(AfterObjectGetFoodOrDrinkBuffs)));
        }

        var getDisplayName = AccessTools.PropertyGetter(typeof(Object), nameof(Object.DisplayName));
        if (getDisplayName is not null)
        {
            harmony.Patch(
                original: getDisplayName,
                postfix: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(AfterItemGetDisplayName)));
        }

        var sellToStorePrice = AccessTools.Method(typeof(Object), nameof(Object.sellToStorePrice), new[] { typeof(long) });
        if (sellToStorePrice is not null)
        {
            harmony.Patch(
                original: sellToStorePrice,
                postfix: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(AfterObjectSellToStorePrice)));
        }

        // Postfix on the full drawHoverText overload draws the COS info panel after vanilla has
        // drawn its own tooltip box.
        harmony.Patch(
            original: AccessTools.Method(typeof(IClickableMenu), nameof(IClickableMenu.drawHoverText), new[]
            {
                typeof(SpriteBatch),
                typeof(StringBuilder),
                typeof(SpriteFont),
                typeof(int),
                typeof(int),
                typeof(int),
                typeof(string),
                typeof(int),
                typeof(string[]),
                typeof(Item),
                typeof(int),
                typeof(string),
                typeof(int),
                typeof(int),
                typeof(int),
                typeof(float),
                typeof(CraftingRecipe),
                typeof(IList<Item>),
                typeof(Texture2D),
                typeof(Microsoft.Xna.Framework.Rectangle?),
                typeof(Color?),
                typeof(Color?),
                typeof(float),
                typeof(int),
                typeof(int)
            }),
            postfix: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(AfterDrawHoverText)));


        harmony.Patch(
            original: AccessTools.Method(typeof(Chest), nameof(Chest.checkForAction), new[]
            {
                typeof(Farmer),
                typeof(bool)
            }),
            prefix: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(BeforeChestCheckForAction)));

        // The three inventory-add hooks below share FinishAutomaticStorageInventory, which
        // disposes whatever scope their prefix put in __state.
        var chestAddItem = AccessTools.Method(typeof(Chest), nameof(Chest.addItem), new[] { typeof(Item) });
        if (chestAddItem is not null)
        {
            harmony.Patch(
                original: chestAddItem,
                prefix: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(BeforeChestAddItem)),
                finalizer: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(FinishAutomaticStorageInventory)));
        }

        var addItemToInventoryList = AccessTools.Method(
            typeof(Utility),
            nameof(Utility.addItemToThisInventoryList),
            new[] { typeof(Item), typeof(IList<Item>), typeof(int) });
        if (addItemToInventoryList is not null)
        {
            harmony.Patch(
                original: addItemToInventoryList,
                prefix: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(BeforeUtilityAddItemToInventoryList)),
                finalizer: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(FinishAutomaticStorageInventory)));
        }

        var addItemToInventoryAt = AccessTools.Method(
            typeof(Utility),
            nameof(Utility.addItemToInventory),
            new[] { typeof(Item), typeof(int), typeof(IList<Item>), typeof(ItemGrabMenu.behaviorOnItemSelect) });
        if (addItemToInventoryAt is not null)
        {
            harmony.Patch(
                original: addItemToInventoryAt,
                prefix: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(BeforeUtilityAddItemToInventoryAt)),
                finalizer: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(FinishAutomaticStorageInventory)));
        }

        harmony.Patch(
            original: AccessTools.Method(typeof(NPC), nameof(NPC.checkAction), new[]
            {
                typeof(Farmer),
                typeof(GameLocation)
            }),
            prefix: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(BeforeNpcCheckAction)));

        harmony.Patch(
            original: AccessTools.Method(typeof(NPC), nameof(NPC.draw), new[]
            {
                typeof(SpriteBatch),
                typeof(float)
            }),
            postfix: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(AfterNpcDraw)));

        // Prefix and postfix share a bool: the prefix records whether it cleared
        // SimpleNonVillagerNPC so the postfix restores it only in that case.
        var updateSlaveAnimation = AccessTools.Method(
            typeof(Character),
            nameof(Character.updateSlaveAnimation),
            new[] { typeof(GameTime) });
        if (updateSlaveAnimation is not null)
        {
            harmony.Patch(
                original: updateSlaveAnimation,
                prefix: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(BeforeCharacterUpdateSlaveAnimation)),
                postfix: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(AfterCharacterUpdateSlaveAnimation)));
        }

        var loadEndOfRouteBehavior = AccessTools.Method(typeof(NPC), nameof(NPC.loadEndOfRouteBehavior), new[] { typeof(string) });
        if (loadEndOfRouteBehavior is not null)
        {
            harmony.Patch(
                original: loadEndOfRouteBehavior,
                prefix: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(BeforeNpcLoadEndOfRouteBehavior)));
        }

        harmony.Patch(
            original: AccessTools.Method(typeof(NPC), nameof(NPC.tryToReceiveActiveObject), new[]
            {
                typeof(Farmer),
                typeof(bool)
            }),
            prefix: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(BeforeNpcTryToReceiveActiveObject)));

        harmony.Patch(
            original: AccessTools.Method(typeof(NPC), nameof(NPC.receiveGift), new[]
            {
                typeof(StardewValley.Object),
                typeof(Farmer),
                typeof(bool),
                typeof(float),
                typeof(bool)
            }),
            prefix: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(BeforeNpcReceiveGift)));

        harmony.Patch(
            original: AccessTools.Method(typeof(NPC), nameof(NPC.TryLoadPortraits), new[]
            {
                typeof(string),
                typeof(string).MakeByRefType(),
                typeof(LocalizedContentManager)
            }),
            prefix: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(BeforeNpcTryLoadPortraits)));

        // Private method looked up by string name; patched only when present.
        var pathfindingWarp = AccessTools.Method(typeof(PathFindController), "handleWarps", new[] { typeof(Microsoft.Xna.Framework.Rectangle) });
        if (pathfindingWarp is not null)
        {
            harmony.Patch(
                original: pathfindingWarp,
                prefix: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(BeforePathFindHandleWarps)));
        }

        harmony.Patch(
            original: AccessTools.Method(typeof(Crop), nameof(Crop.harvest), new[]
            {
                typeof(int),
                typeof(int),
                typeof(HoeDirt),
                typeof(StardewValley.Characters.JunimoHarvester),
                typeof(bool)
            }),
            prefix: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(BeforeCropHarvest)),
            finalizer: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(FinishCropHarvest)));

        harmony.Patch(
            original: AccessTools.Method(typeof(FishPond), nameof(FishPond.doAction), new[]
            {
                typeof(Vector2),
                typeof(Farmer)
            }),
            prefix: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(BeforeFishPondDoAction)));

        harmony.Patch(
            original: AccessTools.Method(typeof(CraftingRecipe), nameof(CraftingRecipe.createItem)),
            postfix: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(AfterCraftingRecipeCreateItem)));

        harmony.Patch(
            original: AccessTools.Method(typeof(ForgeMenu), nameof(ForgeMenu.CraftItem), new[]
            {
                typeof(Item),
                typeof(Item),
                typeof(bool)
            }),
            prefix: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(BeforeForgeCraftItem)),
            postfix: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(AfterForgeCraftItem)));

        harmony.Patch(
            original: AccessTools.Method(typeof(TailoringMenu), nameof(TailoringMenu.CraftItem), new[]
            {
                typeof(Item),
                typeof(Item)
            }),
            prefix: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(BeforeTailoringCraftItem)),
            postfix: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(AfterTailoringCraftItem)));

        // Private method looked up by string name; the prefix reads the page's private material
        // containers through Harmony field injection.
        var clickCraftingRecipe = AccessTools.Method(typeof(CraftingPage), "clickCraftingRecipe");
        if (clickCraftingRecipe is not null)
        {
            harmony.Patch(
                original: clickCraftingRecipe,
                prefix: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(BeforeClickCraftingRecipe)),
                finalizer: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(FinishClickCraftingRecipe)));
        }

        harmony.Patch(
            original: AccessTools.Method(typeof(GameLocation), nameof(GameLocation.monsterDrop), new[]
            {
                typeof(Monster),
                typeof(int),
                typeof(int),
                typeof(Farmer)
            }),
            prefix: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(BeforeMonsterDrop)),
            finalizer: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(FinishMonsterDrop)));

        var mineStoneDrops = AccessTools.Method(
            typeof(MineShaft),
            nameof(MineShaft.checkStoneForItems),
            new[] { typeof(string), typeof(int), typeof(int), typeof(Farmer) });
        if (mineStoneDrops is not null)
        {
            harmony.Patch(
                original: mineStoneDrops,
                prefix: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(BeforeMineCheckStoneForItems)),
                finalizer: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(FinishMineCheckStoneForItems)));
        }

        // Prefix captures live monsters inside the hit area; the postfix counts how many died
        // during this call.
        harmony.Patch(
            original: AccessTools.Method(typeof(GameLocation), nameof(GameLocation.damageMonster), new[]
            {
                typeof(Rectangle),
                typeof(int),
                typeof(int),
                typeof(bool),
                typeof(float),
                typeof(int),
                typeof(float),
                typeof(float),
                typeof(bool),
                typeof(Farmer),
                typeof(bool)
            }),
            prefix: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(BeforeDamageMonster)),
            postfix: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(AfterDamageMonster)));

        harmony.Patch(
            original: AccessTools.Method(typeof(GameLocation), nameof(GameLocation.performToolAction), new[]
            {
                typeof(Tool),
                typeof(int),
                typeof(int)
            }),
            prefix: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(BeforeLocationPerformToolAction)),
            finalizer: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(FinishLocationPerformToolAction)));

        // The fairy-dust postfix is registered on Object and separately on Cask's own declared
        // override, since the Object patch does not cover an override.
        var fairyDust = AccessTools.Method(typeof(Object), nameof(Object.TryApplyFairyDust), new[] { typeof(bool) });
        if (fairyDust is not null)
        {
            harmony.Patch(
                original: fairyDust,
                postfix: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(AfterTryApplyFairyDust)));
        }

        var caskFairyDust = AccessTools.DeclaredMethod(typeof(Cask), nameof(Cask.TryApplyFairyDust), new[] { typeof(bool) });
        if (caskFairyDust is not null)
        {
            harmony.Patch(
                original: caskFairyDust,
                postfix: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(AfterTryApplyFairyDust)));
        }

        var debrisCollect = AccessTools.Method(typeof(Debris), nameof(Debris.collect), new[]
        {
            typeof(Farmer),
            typeof(Chunk)
        });
        if (debrisCollect is not null)
        {
            harmony.Patch(
                original: debrisCollect,
                prefix: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(BeforeDebrisCollect)));
        }

        var addEnchantment = AccessTools.Method(typeof(Tool), nameof(Tool.AddEnchantment), new[] { typeof(BaseEnchantment) });
        if (addEnchantment is not null)
        {
            harmony.Patch(
                original: addEnchantment,
                postfix: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(AfterToolAddEnchantment)));
        }

        var createItemDebris = AccessTools.Method(typeof(Game1), nameof(Game1.createItemDebris), new[]
        {
            typeof(Item),
            typeof(Vector2),
            typeof(int),
            typeof(GameLocation),
            typeof(int),
            typeof(bool)
        });
        if (createItemDebris is not null)
        {
            harmony.Patch(
                original: createItemDebris,
                postfix: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(AfterCreateItemDebris)));
        }

        // Three-part patch: prefix opens a backpack scope and normalizes the item, postfix
        // completes value-tag production, finalizer disposes the scope if the postfix did not.
        var farmerAddItemToInventory = AccessTools.Method(
            typeof(Farmer),
            nameof(Farmer.addItemToInventory),
            new[] { typeof(Item), typeof(List<Item>) });
        if (farmerAddItemToInventory is not null)
        {
            harmony.Patch(
                original: farmerAddItemToInventory,
                prefix: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(BeforeFarmerAddItemToInventory)),
                postfix: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(AfterFarmerAddItemToInventory)),
                finalizer: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(FinishFarmerAddItemToInventory)));
        }

        var junimoAddItemToHut = AccessTools.Method(typeof(StardewValley.Characters.JunimoHarvester), "tryToAddItemToHut", new[] { typeof(Item) });
        if (junimoAddItemToHut is not null)
        {
            harmony.Patch(
                original: junimoAddItemToHut,
                prefix: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(BeforeJunimoAddItemToHut)));
        }

        var doneHoldingFish = AccessTools.Method(typeof(FishingRod), "doneHoldingFish", new[]
        {
            typeof(Farmer),
            typeof(bool)
        });
        if (doneHoldingFish is not null)
        {
            harmony.Patch(
                original: doneHoldingFish,
                prefix: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(BeforeFishingRodDoneHoldingFish)),
                finalizer: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(FinishFishingRodDoneHoldingFish)));
        }

        var drawHud = AccessTools.Method(typeof(Game1), nameof(Game1.drawHUD));
        if (drawHud is not null)
        {
            harmony.Patch(
                original: drawHud,
                postfix: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(AfterGameDrawHud)));
        }

        // The third parameter is a ref int, hence MakeByRefType in the signature match.
        var hudMessageDraw = AccessTools.Method(
            typeof(HUDMessage),
            nameof(HUDMessage.draw),
            new[] { typeof(SpriteBatch), typeof(int), typeof(int).MakeByRefType() });
        if (hudMessageDraw is not null)
        {
            harmony.Patch(
                original: hudMessageDraw,
                prefix: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(BeforeHudMessageDraw)));
        }

        // Prefix captures an input multiplier for real (non-probe) machine runs; postfix annotates
        // the produced held object with it.
        harmony.Patch(
            original: AccessTools.Method(
                typeof(Object),
                nameof(Object.OutputMachine),
                new[]
                {
                    typeof(MachineData),
                    typeof(MachineOutputRule),
                    typeof(Item),
                    typeof(Farmer),
                    typeof(GameLocation),
                    typeof(bool),
                    typeof(bool)
                }),
            prefix: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(BeforeObjectOutputMachine)),
            postfix: new HarmonyMethod(typeof(CosHarmonyPatches), nameof(AfterObjectOutputMachine)));

        // Set last, so the early return at the top only triggers once every registration above has
        // succeeded.
        applied = true;
    }

    /// <summary>
    /// True only when the active menu's type lives in the mod's UI namespace; a null menu or null
    /// namespace yields false through the == true comparison.
    /// </summary>
    private static bool IsCosMenuActive()
        => Game1.activeClickableMenu?.GetType().Namespace?.StartsWith(
               "CommercializationOfStardewValley.UI",
               StringComparison.Ordinal) == true;

    /// <summary>
    /// Returning false skips vanilla HUD message drawing while a COS menu is open, except during
    /// the redraw done by DrawHudMessagesOverActiveCosMenu.
    /// </summary>
    private static bool BeforeHudMessageDraw()
        => drawingHudMessagesOverCosMenu || !IsCosMenuActive();

    /// <summary>
    /// Draws HUD messages on top of an open COS menu, since BeforeHudMessageDraw hides them during
    /// the normal HUD pass. Messages are drawn from the last index down to 0 with a shared
    /// heightUsed, so each one is stacked relative to the space the previous ones consumed.
    /// </summary>
    internal static void DrawHudMessagesOverActiveCosMenu(SpriteBatch spriteBatch)
    {
        if (!Context.IsWorldReady || !IsCosMenuActive() || Game1.hudMessages.Count == 0)
        {
            return;
        }

        try
        {
            drawingHudMessagesOverCosMenu = true;
            var heightUsed = 0;
            for (var index = Game1.hudMessages.Count - 1; index >= 0; index--)
            {
                Game1.hudMessages[index].draw(spriteBatch, index, ref heightUsed);
            }
        }
        catch (Exception ex)
        {
            LogPatchError(nameof(DrawHudMessagesOverActiveCosMenu), ex);
        }
        finally
        {
            // Cleared in finally so a throwing message draw cannot leave vanilla HUD drawing
            // unblocked for the rest of the frame.
            drawingHudMessagesOverCosMenu = false;
        }
    }

    /// <summary>
    /// Replaces every call to the nine-argument SpriteBatch.Draw with a static call to
    /// DrawFarmerTexture. The instance call's receiver is already first on the stack, followed by
    /// the nine arguments, which is exactly DrawFarmerTexture's parameter list, so no other IL
    /// changes are needed. Labels and exception blocks move to the new instruction so branches and
    /// try regions that targeted the old call still land on it.
    /// </summary>
    private static IEnumerable<CodeInstruction> TranspileFarmerRendererDraw(IEnumerable<CodeInstruction> instructions)
    {
        var drawTexture = AccessTools.Method(
            typeof(SpriteBatch),
            nameof(SpriteBatch.Draw),
            new[]
            {
                typeof(Texture2D),
                typeof(Vector2),
                typeof(Microsoft.Xna.Framework.Rectangle?),
                typeof(Color),
                typeof(float),
                typeof(Vector2),
                typeof(float),
                typeof(SpriteEffects),
                typeof(float)
            }) ?? throw new MissingMethodException(typeof(SpriteBatch).FullName, nameof(SpriteBatch.Draw));
        var drawFarmerTexture = AccessTools.Method(
            typeof(CosHarmonyPatches),
            nameof(DrawFarmerTexture)) ?? throw new MissingMethodException(typeof(CosHarmonyPatches).FullName, nameof(DrawFarmerTexture));

        var replacementCount = 0;
        foreach (var instruction in instructions)
        {
            if (!instruction.Calls(drawTexture))
            {
                yield return instruction;
                continue;
            }

            replacementCount++;
            yield return new CodeInstruction(OpCodes.Call, drawFarmerTexture)
                .MoveLabelsFrom(instruction)
                .MoveBlocksFrom(instruction);
        }

        // Fewer than two replacements throws from the transpiler, which makes Harmony fail the
        // patch rather than install a renderer hook that reroutes only some draws.
        if (replacementCount < 2)
        {
            throw new InvalidOperationException($"Expected at least two FarmerRenderer texture draws, found {replacementCount}.");
        }
    }

    /// <summary>
    /// Same rewrite as the farmer renderer, but each Draw call becomes ldarg.0 plus a call, so
    /// DrawFurnitureTexture receives the drawing Furniture as an extra final argument. Labels move
    /// to the ldarg.0 so a jump to the old call still pushes that argument first.
    /// </summary>
    private static IEnumerable<CodeInstruction> TranspileFurnitureDraw(IEnumerable<CodeInstruction> instructions)
    {
        var drawTexture = AccessTools.Method(
            typeof(SpriteBatch),
            nameof(SpriteBatch.Draw),
            new[]
            {
                typeof(Texture2D),
                typeof(Vector2),
                typeof(Microsoft.Xna.Framework.Rectangle?),
                typeof(Color),
                typeof(float),
                typeof(Vector2),
                typeof(float),
                typeof(SpriteEffects),
                typeof(float)
            }) ?? throw new MissingMethodException(typeof(SpriteBatch).FullName, nameof(SpriteBatch.Draw));
        var drawFurnitureTexture = AccessTools.Method(
            typeof(CosHarmonyPatches),
            nameof(DrawFurnitureTexture)) ?? throw new MissingMethodException(typeof(CosHarmonyPatches).FullName, nameof(DrawFurnitureTexture));

        var replacementCount = 0;
        foreach (var instruction in instructions)
        {
            if (!instruction.Calls(drawTexture))
            {
                yield return instruction;
                continue;
            }

            replacementCount++;
            yield return new CodeInstruction(OpCodes.Ldarg_0)
                .MoveLabelsFrom(instruction)
                .MoveBlocksFrom(instruction);
            yield return new CodeInstruction(OpCodes.Call, drawFurnitureTexture);
        }

        // At least one replacement is required; none means DrawFurnitureTexture would never run.
        if (replacementCount == 0)
        {
            throw new InvalidOperationException("Expected at least one Furniture texture draw.");
        }
    }

    private static void DrawFurnitureTexture(
        SpriteBatch spriteBatch,
        Texture2D texture,
        Vector2 position,
        Microsoft.Xna.Framework.Rectangle? sourceRectangle,
        Color color,
        float rotation,
        Vector2 origin,
        float scale,
        SpriteEffects effects,
        float layerDepth,
        Furniture furniture)
    {
        try
        {
            var services = ServiceHub.Active;
            if (services is not null)
            {
                var heldObject = furniture.heldObject.Value;
                if (
                    heldObject is not null
                    && services.Store.IsCookedItem(heldObject)
                    && sourceRectangle.HasValue
                )
                {
                    var sourceRect = sourceRectangle.Value;
                    var parsedHeldItem = ItemRegistry.GetDataOrErrorItem(heldObject.QualifiedItemId);
                    // Expected held position in world pixels is the bounding box center shifted
                    // left 32 and up 85, or up 32 when drawHeldObjectLow is set, then converted to
                    // screen space. Example: center (640, 480), not low, gives world (608, 395)
                    // before the viewport offset.
                    var expectedHeldPosition = Game1.GlobalToLocal(
                        Game1.viewport,
                        new Vector2(
                            furniture.boundingBox.Value.Center.X - 32,
                            furniture.boundingBox.Value.Center.Y
                            - (furniture.drawHeldObjectLow.Value ? 32 : 85)
                        )
                    );
                    var isVanillaHeldItemLayer = texture == parsedHeldItem.GetTexture()
                        && sourceRect == parsedHeldItem.GetSourceRect()
                        && Vector2.DistanceSquared(position, expectedHeldPosition) < 0.01f;
                    if (isVanillaHeldItemLayer)
                    {
                        // The layer's alpha comes from the tint's A channel: 255 gives 1.0, 128
                        // gives about 0.5.
                        var drawAlpha = color.A / 255f;
                        if (TryDrawCookedItem(
                            spriteBatch,
                            heldObject,
                            position,
                            1f,
                            drawAlpha,
                            layerDepth,
                            menuDraw: false
                        ))
                        {
                            return;
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            LogPatchError(nameof(DrawFurnitureTexture), ex);
        }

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
    }

    private static void DrawFarmerTexture(
        SpriteBatch spriteBatch,
        Texture2D texture,
        Vector2 position,
        Microsoft.Xna.Framework.Rectangle? sourceRectangle,
        Color color,
        float rotation,
        Vector2 origin,
        float scale,
        SpriteEffects effects,
        float layerDepth)
    {
        try
        {
            var services = ServiceHub.Active;
            if (services is null)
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
                return;
            }

            if (services.KitchenFurniture.TryDrawCarriedPotCompositeBody(
                spriteBatch,
                texture,
                position,
                sourceRectangle,
                color,
                rotation,
                origin,
                scale,
                effects,
                layerDepth))
            {
                return;
            }

            if (services.KitchenFurniture.ShouldSuppressCarriedPotArmDraw(texture, sourceRectangle))
            {
                return;
            }

            services.KitchenFurniture.ReplaceCarriedPotArmSource(texture, ref position, ref sourceRectangle, scale);
            services.PlayerActionDebug.ReplaceArmSource(texture, ref sourceRectangle);
        }
        catch (Exception ex)
        {
            LogPatchError(nameof(DrawFarmerTexture), ex);
        }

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
    }

    /// <summary>
    /// Forwards every renderer argument to the kitchen service before the body is drawn. On failure
    /// the draw context is ended right away.
    /// </summary>
    private static void BeforeFarmerRendererDraw(
        FarmerRenderer __instance,
        SpriteBatch b,
        FarmerSprite.AnimationFrame animationFrame,
        int currentFrame,
        Microsoft.Xna.Framework.Rectangle sourceRect,
        Vector2 position,
        Vector2 origin,
        float layerDepth,
        int facingDirection,
        Color overrideColor,
        float rotation,
        float scale,
        Farmer who)
    {
        try
        {
            ServiceHub.Active?.KitchenFurniture.BeginFarmerRendererDraw(
                __instance,
                b,
                animationFrame,
                currentFrame,
                sourceRect,
                position,
                origin,
                layerDepth,
                facingDirection,
                overrideColor,
                rotation,
                scale,
                who);
        }
        catch (Exception ex)
        {
            ServiceHub.Active?.KitchenFurniture.EndFarmerRendererDraw();
            LogPatchError(nameof(BeforeFarmerRendererDraw), ex);
        }
    }

    /// <summary>
    /// Postfix draws kitchen overlays after the farmer body; Harmony binds arguments by name, so
    /// currentFrame and sourceRect can be left out.
    /// </summary>
    private static void AfterFarmerRendererDraw(
        FarmerRenderer __instance,
        SpriteBatch b,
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
        try
        {
            ServiceHub.Active?.KitchenFurniture.DrawAfterFarmerRenderer(
                __instance,
                b,
                animationFrame,
                position,
                origin,
                layerDepth,
                facingDirection,
                overrideColor,
                rotation,
                scale,
                who);
        }
        catch (Exception ex)
        {
            LogPatchError(nameof(AfterFarmerRendererDraw), ex);
        }
    }

    /// <summary>
    /// Ends the renderer draw context after FarmerRenderer.draw finishes or throws, then rethrows
    /// nothing new.
    /// </summary>
    private static Exception? FinishFarmerRendererDraw(Exception? __exception)
    {
        ServiceHub.Active?.KitchenFurniture.EndFarmerRendererDraw();
        return __exception;
    }

    /// <summary>
    /// Non-kitchen tools pass straight to vanilla. Knives, spatulas and pots never run vanilla
    /// beginUsing: each path ends with __result false and resets the tool-use flags so the farmer
    /// is not left frozen in a swing. A spatula aimed at valid pixel coordinates first tries to
    /// take a completed pot from that tile. Any exception lets vanilla run.
    /// </summary>
    private static bool BeforeKitchenToolBeginUsing(Tool __instance, GameLocation location, int x, int y, Farmer who, ref bool __result)
    {
        try
        {
            if (!KitchenFurnitureService.IsKnife(__instance)
                && !KitchenFurnitureService.IsSpatula(__instance)
                && !KitchenFurnitureService.IsPot(__instance))
            {
                return true;
            }

            var services = ServiceHub.Active;
            if (
                KitchenFurnitureService.IsSpatula(__instance)
                && services is not null
                && location is not null
                && x >= 0
                && y >= 0
            )
            {
                // Pixel to tile by integer division, which is exact here because x and y were
                // checked non-negative. Example: (130, 70) gives tile (2, 1).
                var targetTile = new Point(x / 64, y / 64);
                if (services.KitchenFurniture.CanTakeCompletedPotAt(location, targetTile, who))
                {
                    if (services.KitchenFurniture.TryTakeCompletedPot(location, targetTile, who, out var feedback)
                        && !string.IsNullOrWhiteSpace(feedback))
                    {
                        KitchenFurnitureService.ShowFeedback(feedback);
                    }

                    // CanMove is restored only when no spatula toss is active for this player, so
                    // a running toss animation keeps the player locked.
                    if (!services.KitchenFurniture.IsSpatulaTossPlayerActive(who))
                    {
                        who.CanMove = true;
                    }
                    who.canReleaseTool = false;
                    who.UsingTool = false;
                    who.FarmerSprite.PauseForSingleAnimation = false;
                    __result = false;
                    return false;
                }
            }

            // Fallback for knives, pots and spatulas that did not take a pot: the same reset, with
            // != true also covering a null services object.
            if (services?.KitchenFurniture.IsSpatulaTossPlayerActive(who) != true)
            {
                who.CanMove = true;
            }
            who.canReleaseTool = false;
            who.UsingTool = false;
            who.FarmerSprite.PauseForSingleAnimation = false;
            __result = false;
            return false;
        }
        catch (Exception ex)
        {
            LogPatchError(nameof(BeforeKitchenToolBeginUsing), ex);
            return true;
        }
    }

    /// <summary>
    /// Draws COS overlays only while the world is loaded and no menu is open; the checkout,
    /// restaurant order and takeout order HUDs are drawn in that order, so later ones sit on top.
    /// </summary>
    private static void AfterGameDrawHud()
    {
        try
        {
            if (!Context.IsWorldReady || Game1.activeClickableMenu != null || ServiceHub.Active is not { } services)
            {
                return;
            }

            services.Customers.DrawCheckoutHud(Game1.spriteBatch);
            RestaurantOrderHud.Draw(Game1.spriteBatch, services);
            TakeoutOrderHud.Draw(Game1.spriteBatch, services);
        }
        catch (Exception ex)
        {
            LogPatchError(nameof(AfterGameDrawHud), ex);
        }
    }

    /// <summary>
    /// Adjusts sale prices only for positive prices of items the store reports as expired; the days
    /// expired and the store's loss multiplier are handed to ShelfLifeAlgorithms.ApplyExpiredPrice.
    /// Free or unsellable items keep their vanilla result.
    /// </summary>
    private static void AfterObjectSellToStorePrice(Object __instance, ref int __result)
    {
        try
        {
            if (__result <= 0
                || ServiceHub.Active is not { } services
                || !services.Store.TryGetExpiredShelfLifeDays(__instance, out var expiredDays))
            {
                return;
            }

            var expiredLossMultiplier = services.Store.GetExpiredShelfLifeValueLossMultiplier(__instance);
            __result = ShelfLifeAlgorithms.ApplyExpiredPrice(__result, expiredDays, expiredLossMultiplier);
        }
        catch (Exception ex)
        {
            LogPatchError(nameof(AfterObjectSellToStorePrice), ex);
        }
    }

    /// <summary>
    /// Decides how addToStack behaves for COS items. Skipping vanilla with __result =
    /// otherStack.Stack reports that none of otherStack was taken. Order: takeout bags with
    /// contents never merge; backpack items have expired value-tag metadata stripped from both
    /// sides first; cooked items merge only as matching variants; without services vanilla runs.
    /// Then variant snapshots decide between vanilla, refusal and the store's bulk merge.
    /// </summary>
    private static bool BeforeItemAddToStack(Item __instance, Item otherStack, ref int __result)
    {
        try
        {
            var services = ServiceHub.Active;
            // Empty takeout bags fall through to vanilla merging; a bag holding contents on either
            // side refuses.
            if (StoreService.IsTakeoutBag(__instance) || StoreService.IsTakeoutBag(otherStack))
            {
                if (StoreService.HasTakeoutBagContents(__instance)
                    || StoreService.HasTakeoutBagContents(otherStack))
                {
                    __result = otherStack.Stack;
                    return false;
                }

                return true;
            }

            if (services is not null
                && (StorageBagStorageScope.IsBackpackItem(__instance)
                || StorageBagStorageScope.IsBackpackItem(otherStack)))
            {
                // Stripped before any comparison below, so expired value tags alone do not keep
                // two backpack stacks apart.
                services.Store.RemoveExpiredValueTagMetadata(__instance);
                services.Store.RemoveExpiredValueTagMetadata(otherStack);
            }

            if (services is not null
                && (services.Store.IsCookedItem(__instance)
                || services.Store.IsCookedItem(otherStack)))
            {
                if (!services.Store.CanCookedVariantsStack(__instance, otherStack))
                {
                    __result = otherStack.Stack;
                    return false;
                }

                return true;
            }

            if (services is null)
            {
                return true;
            }

            // The first single-unit snapshot stands for the stack; when none is produced, a
            // snapshot of the whole item is used instead.
            var incomingVariant = services.Store.CaptureExactItemUnitSnapshots(__instance, 1).FirstOrDefault()
                ?? services.Store.CaptureExactItemSnapshot(__instance);
            var hostVariant = services.Store.CaptureExactItemUnitSnapshots(otherStack, 1).FirstOrDefault()
                ?? services.Store.CaptureExactItemSnapshot(otherStack);
            var isSameVisualVariant = StorageBagStorageRules.AreExactStackVariants(
                incomingVariant,
                hostVariant);
            // Bulk merge through MergeStacks is used when either side is a storage bag or the two
            // sides are different variants; identical plain variants can use vanilla merging.
            var allowsBulkMerge = StoreService.IsStorageBag(__instance)
                || StoreService.IsStorageBag(otherStack)
                || !isSameVisualVariant;
            // With automatic storage suspended, or when __instance is not an automatic-storage
            // item, storage bags never merge and differing variants of items with a COS variant
            // profile refuse; everything else is left to vanilla.
            if (StorageBagStorageScope.IsAutomaticStorageSuspended
                || !StorageBagStorageScope.IsAutomaticStorageItem(__instance))
            {
                if (StoreService.IsStorageBag(__instance) || StoreService.IsStorageBag(otherStack))
                {
                    __result = otherStack.Stack;
                    return false;
                }

                if (!isSameVisualVariant
                    && (StoreService.ItemHasCosVariantProfile(__instance)
                    || StoreService.ItemHasCosVariantProfile(otherStack)))
                {
                    __result = otherStack.Stack;
                    return false;
                }

                return true;
            }

            // Under active automatic storage the store's pair rule is checked first; a rejected
            // pair leaves both stacks untouched.
            if (!services.Store.CanAutoStorePair(__instance, otherStack))
            {
                __result = otherStack.Stack;
                return false;
            }

            if (!allowsBulkMerge)
            {
                return true;
            }

            // MergeStacks supplies the leftover amount returned as addToStack's result.
            __result = services.Store.MergeStacks(__instance, otherStack);
            return false;
        }
        catch (Exception ex)
        {
            LogPatchError(nameof(BeforeItemAddToStack), ex);
            return true;
        }
    }

    /// <summary>
    /// Narrows or overrides vanilla's canStackWith answer. Non-Item others are ignored. Gift boxes
    /// and cooked items can only turn true into false. With automatic storage suspended, bags never
    /// stack and other matches require identical variants. Outside automatic storage the same rules
    /// hold for variant-profiled items. When either side is an automatic-storage item, the store's
    /// pair rule replaces vanilla's answer entirely, which can turn a vanilla false into true.
    /// </summary>
    private static void AfterItemCanStackWith(Item __instance, ISalable other, ref bool __result)
    {
        try
        {
            if (other is not Item otherItem)
            {
                return;
            }

            var services = ServiceHub.Active;
            if (services is not null
                && (StorageBagStorageScope.IsBackpackItem(__instance)
                || StorageBagStorageScope.IsBackpackItem(otherItem)))
            {
                services.Store.RemoveExpiredValueTagMetadata(__instance);
                services.Store.RemoveExpiredValueTagMetadata(otherItem);
            }

            if (StoreService.IsTakeoutBag(__instance) || StoreService.IsTakeoutBag(otherItem))
            {
                if (StoreService.HasTakeoutBagContents(__instance)
                    || StoreService.HasTakeoutBagContents(otherItem))
                {
                    __result = false;
                    return;
                }
            }

            // Gift boxes are detected by the presence of the gift-box state key in either item's
            // modData.
            var isGiftBox = __instance.modData.ContainsKey("bratelio.COS.GiftBoxStateV1")
                || otherItem.modData.ContainsKey("bratelio.COS.GiftBoxStateV1");
            if (isGiftBox)
            {
                __result = __result && StoreService.CanBundle(__instance, otherItem);
                return;
            }

            if (ServiceHub.Active is { } cookedServices
                && (cookedServices.Store.IsCookedItem(__instance)
                || cookedServices.Store.IsCookedItem(otherItem)))
            {
                __result = __result && cookedServices.Store.CanCookedVariantsStack(__instance, otherItem);
                return;
            }

            if (StorageBagStorageScope.IsAutomaticStorageSuspended)
            {
                if (StoreService.IsStorageBag(__instance) || StoreService.IsStorageBag(otherItem))
                {
                    __result = false;
                    return;
                }

                // Only an existing true is re-checked, so a vanilla false stays false here.
                if (__result)
                {
                    if (ServiceHub.Active is { } variantServices)
                    {
                        var incomingVariant = variantServices.Store.CaptureExactItemUnitSnapshots(__instance, 1).FirstOrDefault()
                            ?? variantServices.Store.CaptureExactItemSnapshot(__instance);
                        var hostVariant = variantServices.Store.CaptureExactItemUnitSnapshots(otherItem, 1).FirstOrDefault()
                            ?? variantServices.Store.CaptureExactItemSnapshot(otherItem);
                        __result = StorageBagStorageRules.AreExactStackVariants(incomingVariant, hostVariant);
                    }
                }

                return;
            }

            var isHoldingStorageItem = StorageBagStorageScope.IsAutomaticStorageItem(__instance);
            var carriedItemIsStorageItem = StorageBagStorageScope.IsAutomaticStorageItem(otherItem);
            if (!isHoldingStorageItem && !carriedItemIsStorageItem)
            {
                if (StoreService.IsStorageBag(__instance) || StoreService.IsStorageBag(otherItem))
                {
                    __result = false;
                }
                else if (__result
                    && (StoreService.ItemHasCosVariantProfile(__instance)
                    || StoreService.ItemHasCosVariantProfile(otherItem)))
                {
                    if (ServiceHub.Active is { } variantServices)
                    {
                        var incomingVariant = variantServices.Store.CaptureExactItemUnitSnapshots(__instance, 1).FirstOrDefault()
                            ?? variantServices.Store.CaptureExactItemSnapshot(__instance);
                        var hostVariant = variantServices.Store.CaptureExactItemUnitSnapshots(otherItem, 1).FirstOrDefault()
                            ?? variantServices.Store.CaptureExactItemSnapshot(otherItem);
                        __result = StorageBagStorageRules.AreExactStackVariants(incomingVariant, hostVariant);
                    }
                }

                return;
            }

            // Whichever side is the automatic-storage item is treated as incoming, preferring
            // __instance when both qualify; the other side is the host.
            var incoming = isHoldingStorageItem ? __instance : otherItem;
            var host = ReferenceEquals(incoming, __instance) ? otherItem : __instance;
            var allowed = ServiceHub.Active?.Store.CanAutoStorePair(incoming, host) == true;
            __result = allowed;
        }
        catch (Exception ex)
        {
            LogPatchError(nameof(AfterItemCanStackWith), ex);
        }
    }

    /// <summary>
    /// Chooses a scope for the sort: when the list belongs to the active player storage chest, its
    /// automatic storage is repartitioned and an automatic-storage scope is entered; otherwise a
    /// backpack list, or a list containing any backpack item, gets a backpack scope. __state is set
    /// to null before the try so the finalizer always has a value to check.
    /// </summary>
    private static void BeforeOrganizeItemsInList(IList<Item> items, out IDisposable? __state)
    {
        __state = null;

        try
        {
            if (StorageBagStorageScope.TryGetActivePlayerStorageChest(
                items,
                out var storageChest)
                && storageChest is not null)
            {
                ServiceHub.Active?.Store.RepartitionAutomaticStorage(
                    storageChest,
                    StorageBagStorageStrength.EffectiveValue);
                __state = StorageBagStorageScope.EnterAutomaticStorageInventory(items);
                return;
            }

            var isBackpack = StorageBagStorageScope.IsBackpackInventory(items)
                || items.Any(StorageBagStorageScope.IsBackpackItem);
            if (isBackpack)
            {
                __state = StorageBagStorageScope.EnterBackpackInventory(items);
            }
        }
        catch (Exception ex)
        {
            LogPatchError(nameof(BeforeOrganizeItemsInList), ex);
        }
    }

    /// <summary>
    /// Disposes the scope opened by the prefix, including when organizing throws.
    /// </summary>
    private static Exception? FinishOrganizeItemsInList(IDisposable? __state, Exception? __exception)
    {
        __state?.Dispose();
        return __exception;
    }

    /// <summary>
    /// Scans every type in the game assembly that is Item or derives from it, keeps the method each
    /// type itself declares with the exact parameter types, drops nulls and abstract declarations,
    /// and removes duplicates, yielding one concrete method per declaring type.
    /// </summary>
    private static IEnumerable<MethodInfo> GetConcreteItemStackMethods(string name, Type[] parameterTypes)
    {
        return typeof(Item).Assembly.GetTypes()
            .Where(type => typeof(Item).IsAssignableFrom(type))
            .Select(type => AccessTools.DeclaredMethod(type, name, parameterTypes))
            .Where(method => method is not null && !method.IsAbstract)
            .Distinct()
            .Cast<MethodInfo>();
    }

    /// <summary>
    /// For storage bags, ConsumeStack is replaced by ConsumeFront: the carrier is returned when
    /// ConsumeFront reports true, otherwise null. An amount of 0, a non-bag item or no services
    /// runs vanilla.
    /// </summary>
    private static bool BeforeItemConsumeStack(Item __instance, int amount, ref Item? __result)
    {
        try
        {
            if (amount == 0 || !StoreService.IsStorageBag(__instance) || ServiceHub.Active is not { } services)
            {
                return true;
            }

            __result = services.Store.ConsumeFront(__instance, amount) ? __instance : null;
            return false;
        }
        catch (Exception ex)
        {
            LogPatchError(nameof(BeforeItemConsumeStack), ex);
            return true;
        }
    }

    /// <summary>
    /// Lets the store adjust the clone returned by getOne based on its source item.
    /// </summary>
    private static void AfterItemGetOne(Item __instance, ref Item __result)
    {
        try
        {
            ServiceHub.Active?.Store.PrepareGetOneClone(__instance, __result);
        }
        catch (Exception ex)
        {
            LogPatchError(nameof(AfterItemGetOne), ex);
        }
    }

    /// <summary>
    /// Re-syncs a storage bag's carried contents with its new Stack value. Skipped while a
    /// reconciliation is already running, while OnItemReceived is in progress and while automatic
    /// storage is suspended; the flag is cleared in finally so one failure does not disable
    /// reconciliation for good.
    /// </summary>
    private static void AfterItemSetStack(Item __instance)
    {
        if (reconcilingBagStack || suppressBagStackReconcileDepth > 0
            || StorageBagStorageScope.IsAutomaticStorageSuspended
            || !StoreService.IsStorageBag(__instance))
        {
            return;
        }

        try
        {
            reconcilingBagStack = true;
            ServiceHub.Active?.Store.ReconcileCarrierToStack(__instance);
        }
        catch (Exception ex)
        {
            LogPatchError(nameof(AfterItemSetStack), ex);
        }
        finally
        {
            reconcilingBagStack = false;
        }
    }

    /// <summary>
    /// No try here: the counter is raised first so reconciliation stays off during receipt, and
    /// takeout bags have their HUD pickup notification hidden.
    /// </summary>
    private static void BeforeFarmerOnItemReceived(Item item, ref bool hideHudNotification)
    {
        suppressBagStackReconcileDepth++;
        if (StoreService.IsTakeoutBag(item))
        {
            hideHudNotification = true;
        }
    }

    private static Exception? FinishFarmerOnItemReceived(Exception? __exception)
    {
        // Lowered with a floor of 0, so the counter never goes negative.
        suppressBagStackReconcileDepth = Math.Max(0, suppressBagStackReconcileDepth - 1);
        return __exception;
    }

    /// <summary>
    /// A held storage bag loses one front member instead of a whole stack unit. When ConsumeFront
    /// reports false the carrier is removed and the farmer stops showing a carried item. Vanilla is
    /// skipped for bags on both outcomes.
    /// </summary>
    private static bool BeforeFarmerReduceActiveItemByOne(Farmer __instance)
    {
        try
        {
            if (__instance.CurrentItem is not { } carrier || !StoreService.IsStorageBag(carrier)
                || ServiceHub.Active is not { } services)
            {
                return true;
            }

            if (!services.Store.ConsumeFront(carrier, 1))
            {
                __instance.removeItemFromInventory(carrier);
                __instance.showNotCarrying();
            }

            return false;
        }
        catch (Exception ex)
        {
            LogPatchError(nameof(BeforeFarmerReduceActiveItemByOne), ex);
            return true;
        }
    }

    /// <summary>
    /// Handles right-clicks for storage bags. Tool-attachment checks and missing services go to
    /// vanilla. With an empty cursor on a bag slot, a prefix of the bag is split off; with a bag on
    /// the cursor, its contents are released into the clicked slot. In every other case vanilla
    /// runs, within a storage suspension when the cursor holds a non-bag item.
    /// </summary>
    private static bool BeforeInventoryRightClick(
        InventoryMenu __instance,
        int x,
        int y,
        Item? toAddTo,
        bool playSound,
        bool onlyCheckToolAttachments,
        ref Item? __result)
    {
        try
        {
            if (onlyCheckToolAttachments || ServiceHub.Active is not { } services)
            {
                return true;
            }

            // Split/withdraw computes how many identical units fit the carrier before it
            // performs that transfer. That preview is not an ordinary pickup and must
            // not enter the automatic storage policy or reach the carrier's patched Add.
            if (toAddTo is not null && !StoreService.IsStorageBag(toAddTo))
            {
                // Any scope left from an earlier click is disposed before opening a new one, so at
                // most one suspension is held.
                inventoryRightClickStorageScope?.Dispose();
                inventoryRightClickStorageScope = StorageBagStorageScope.SuspendAutomaticStorage();
            }

            foreach (var slot in __instance.inventory)
            {
                // Each slot component's name holds its inventory index as text.
                var index = Convert.ToInt32(slot.name);
                // Bounds-checked before indexing, since the menu may have more slot components
                // than the backing list has items.
                var slotItem = index < __instance.actualInventory.Count
                    ? __instance.actualInventory[index]
                    : null;
                if (!slot.containsPoint(x, y) || index >= __instance.actualInventory.Count
                    || slotItem is null
                    || !__instance.highlightMethod(slotItem))
                {
                    continue;
                }

                // Empty-cursor right-clicking a carrier splits off one physical member.
                // Shift splits the largest half; the remaining carrier stays in the slot.
                if (toAddTo is null)
                {
                    // Only storage bags are split here; ordinary items use vanilla right-click
                    // splitting.
                    if (!StoreService.IsStorageBag(slotItem))
                    {
                        return true;
                    }

                    // Splitting the last unit of the held slot empties it, so the item's
                    // stop-holding hook runs first.
                    if (index == Game1.player.CurrentToolIndex && slotItem.Stack == 1)
                    {
                        slotItem.actionWhenStopBeingHeld(Game1.player);
                    }
                    // Shift takes the larger half, rounded up; otherwise one member. Example: a
                    // stack of 5 gives ceil(2.5) = 3 taken and 2 left; a stack of 1 gives 1 either
                    // way.
                    var takeCount = Game1.isOneOfTheseKeysDown(Game1.oldKBState, new InputButton(Keys.LeftShift))
                        ? (int)Math.Ceiling(slotItem.Stack / 2.0) : 1;
                    // A null split means nothing could be taken, and vanilla handles the click.
                    var split = services.Store.SplitPrefix(slotItem, takeCount);
                    if (split is null)
                    {
                        return true;
                    }

                    // The slot is cleared once the carrier's stack reaches 0, so no empty carrier
                    // stays behind.
                    __instance.actualInventory[index] = slotItem.Stack > 0 ? slotItem : null;
                    if (playSound)
                    {
                        Game1.playSound(__instance.moveItemSound);
                    }

                    __result = split;
                    return false;
                }

                if (StoreService.IsStorageBag(toAddTo))
                {
                    // Right-clicking a tool slot with a bag on the cursor is left to vanilla.
                    if (slotItem is Tool)
                    {
                        return true;
                    }

                    var carriedBefore = toAddTo.Stack;
                    __result = services.Store.ReleaseCompositeIntoInventorySlot(toAddTo, index, __instance.actualInventory);
                    // The move sound plays when anything visibly changed: the cursor emptied, a
                    // different item came back, or the carrier shrank.
                    if (playSound && (__result is null
                        || !ReferenceEquals(__result, toAddTo) || toAddTo.Stack < carriedBefore))
                    {
                        Game1.playSound(__instance.moveItemSound);
                    }

                    return false;
                }

                return true;
            }
        }
        catch (Exception ex)
        {
            LogPatchError(nameof(BeforeInventoryRightClick), ex);
        }

        // Reached when no slot contains the click point or after an exception.
        return true;
    }

    private static Exception? FinishInventoryRightClick(Exception? __exception)
    {
        inventoryRightClickStorageScope?.Dispose();
        inventoryRightClickStorageScope = null;
        return __exception;
    }

    /// <summary>
    /// Attaches one logical member of a storage bag to a tool instead of the whole carrier. A
    /// single-unit item is rebuilt from the bag's first snapshot and attached through a nested
    /// attach call with automatic storage suspended. It counts as accepted when attach returns
    /// nothing, returns the same object with a smaller stack, or returns a different object it
    /// displaced. Accepted members are consumed from the front of the bag.
    /// </summary>
    private static bool BeforeToolAttachComposite(Tool __instance, Object? o, ref Object? __result)
    {
        try
        {
            if (attachingCompositeToolItem || o is null || !StoreService.IsStorageBag(o)
                || ServiceHub.Active is not { } services)
            {
                return true;
            }

            var logicalSnapshot = services.Store.CaptureExactItemUnitSnapshots(o, 1).FirstOrDefault();
            var logicalAttachment = logicalSnapshot is null
                ? null : services.Store.CreateExactItemSnapshotItem(logicalSnapshot) as Object;
            // When no unit can be rebuilt, the carrier is handed back unchanged and vanilla attach
            // is skipped.
            if (logicalAttachment is null)
            {
                __result = o;
                return false;
            }

            // Forced to 1, so beforeStack is 1 and a partial merge means the returned object's
            // stack dropped to 0.
            logicalAttachment.Stack = 1;
            var beforeStack = logicalAttachment.Stack;
            Object? rejected;
            using (StorageBagStorageScope.SuspendAutomaticStorage())
            {
                attachingCompositeToolItem = true;
                try
                {
                    rejected = __instance.attach(logicalAttachment);
                }
                finally
                {
                    attachingCompositeToolItem = false;
                }
            }

            var replacedLogicalAttachment = rejected is not null
                && !ReferenceEquals(rejected, logicalAttachment);
            var accepted = rejected is null
                || (ReferenceEquals(rejected, logicalAttachment) && rejected.Stack < beforeStack)
                || replacedLogicalAttachment;
            // Applies only to displacement with more than one member left in the carrier; that
            // path returns the carrier without consuming it.
            if (replacedLogicalAttachment && o.Stack > 1)
            {
                // A slot replacement keeps the remaining carrier stack by swapping the
                // temporary attachment for the object it replaced.
                for (var attachmentSlot = 0; attachmentSlot < __instance.attachments.Length; attachmentSlot++)
                {
                    // Finds the slot now holding the temporary unit by reference.
                    if (ReferenceEquals(__instance.attachments[attachmentSlot], logicalAttachment))
                    {
                        __instance.attachments[attachmentSlot] = rejected;
                        break;
                    }
                }

                __result = o;
                return false;
            }

            if (accepted)
            {
                services.Store.ConsumeFront(o, 1);
            }

            // Returns the carrier while members remain; once it is empty, returns whatever attach
            // gave back, which may be null or a displaced attachment.
            __result = o.Stack > 0 ? o : rejected;
            return false;
        }
        catch (Exception ex)
        {
            LogPatchError(nameof(BeforeToolAttachComposite), ex);
            return true;
        }
    }

    /// <summary>
    /// Skips vanilla warp handling for pathfinding customers always, and for employees when the
    /// employee service claims the warp; the controller's character is read through reflection.
    /// </summary>
    private static bool BeforePathFindHandleWarps(PathFindController __instance)
    {
        try
        {
            if (PathFindControllerCharacterField?.GetValue(__instance) is NPC npc
                && (npc.Name.StartsWith("COS_NPC_", StringComparison.OrdinalIgnoreCase)
                    || (npc.Name.StartsWith("COS_EMP_", StringComparison.OrdinalIgnoreCase)
                        && ServiceHub.Active?.Employees.ShouldOwnPathWarp(npc) == true)))
            {
                return false;
            }
        }
        catch (Exception ex)
        {
            LogPatchError(nameof(BeforePathFindHandleWarps), ex);
        }

        return true;
    }

    /// <summary>
    /// Starts value-tag production for a harvest and stores its token in __state; the token stays 0
    /// when services are missing or Begin throws. The soil's location falls back to the current
    /// location.
    /// </summary>
    private static void BeforeCropHarvest(Crop __instance, HoeDirt soil, out long __state)
    {
        __state = 0;
        try
        {
            if (ServiceHub.Active is { } services)
            {
                __state = services.Store.BeginCropValueTagProduction(
                    __instance,
                    soil,
                    soil.Location ?? Game1.currentLocation);
            }
        }
        catch (Exception ex)
        {
            LogPatchError(nameof(BeforeCropHarvest), ex);
        }
    }

    /// <summary>
    /// Runs as a finalizer, so production ends even when harvest throws; a 0 token is passed
    /// through like any other.
    /// </summary>
    private static void FinishCropHarvest(long __state)
    {
        try
        {
            ServiceHub.Active?.Store.EndValueTagProduction(__state);
        }
        catch (Exception ex)
        {
            LogPatchError(nameof(FinishCropHarvest), ex);
        }
    }

    /// <summary>
    /// Annotates the pond's pending output before doAction hands it out.
    /// </summary>
    private static void BeforeFishPondDoAction(FishPond __instance)
    {
        try
        {
            if (ServiceHub.Active is not { } services)
            {
                return;
            }

            services.Store.AnnotateFishPondOutput(__instance.output.Value);
        }
        catch (Exception ex)
        {
            LogPatchError(nameof(BeforeFishPondDoAction), ex);
        }
    }

    /// <summary>
    /// Annotates the item produced by a recipe once createItem has returned it.
    /// </summary>
    private static void AfterCraftingRecipeCreateItem(CraftingRecipe __instance, Item? __result)
    {
        try
        {
            if (ServiceHub.Active is not { } services)
            {
                return;
            }

            services.Store.AnnotateCommittedCraftingOutput(__instance, __result);
        }
        catch (Exception ex)
        {
            LogPatchError(nameof(AfterCraftingRecipeCreateItem), ex);
        }
    }

    /// <summary>
    /// The four-underscore parameter is Harmony's injection of the page's private field; its
    /// containers are handed to the store to start crafting production. Always returns true, so
    /// vanilla crafting always runs.
    /// </summary>
    private static bool BeforeClickCraftingRecipe(
        CraftingPage __instance,
        ClickableTextureComponent c,
        List<IInventory> ____materialContainers,
        out long __state)
    {
        __state = 0;
        try
        {
            if (ServiceHub.Active is { } services)
            {
                __state = services.Store.BeginCraftingValueTagProduction(____materialContainers);
            }
        }
        catch (Exception ex)
        {
            LogPatchError(nameof(BeforeClickCraftingRecipe), ex);
        }

        return true;
    }

    /// <summary>
    /// Closes crafting production even when clickCraftingRecipe throws.
    /// </summary>
    private static void FinishClickCraftingRecipe(long __state)
    {
        try
        {
            ServiceHub.Active?.Store.EndCraftingValueTagProduction(__state);
        }
        catch (Exception ex)
        {
            LogPatchError(nameof(FinishClickCraftingRecipe), ex);
        }
    }

    /// <summary>
    /// Positional arguments __0, __1, __2 are the two input items and the third boolean. The
    /// multiplier starts at 1 so the postfix has a neutral value when capture is skipped or fails;
    /// it is captured only when the third argument is true.
    /// </summary>
    private static void BeforeForgeCraftItem(Item __0, Item __1, bool __2, out decimal __state)
    {
        __state = 1m;
        try
        {
            if (!__2 || ServiceHub.Active is not { } services)
            {
                return;
            }

            __state = services.Store.CaptureSynthesizedInputMultiplier(__0, __1);
        }
        catch (Exception ex)
        {
            LogPatchError(nameof(BeforeForgeCraftItem), ex);
        }
    }

    /// <summary>
    /// Applies the captured multiplier to the forged result, again only when the third argument is
    /// true.
    /// </summary>
    private static void AfterForgeCraftItem(bool __2, Item? __result, decimal __state)
    {
        try
        {
            if (!__2 || ServiceHub.Active is not { } services)
            {
                return;
            }

            services.Store.ApplySynthesizedInputMultiplier(__result, __state);
        }
        catch (Exception ex)
        {
            LogPatchError(nameof(AfterForgeCraftItem), ex);
        }
    }

    /// <summary>
    /// Tailoring always captures, because this overload has no boolean flag.
    /// </summary>
    private static void BeforeTailoringCraftItem(Item __0, Item __1, out decimal __state)
    {
        __state = 1m;
        try
        {
            if (ServiceHub.Active is not { } services)
            {
                return;
            }

            __state = services.Store.CaptureSynthesizedInputMultiplier(__0, __1);
        }
        catch (Exception ex)
        {
            LogPatchError(nameof(BeforeTailoringCraftItem), ex);
        }
    }

    private static void AfterTailoringCraftItem(Item? __result, decimal __state)
    {
        try
        {
            ServiceHub.Active?.Store.ApplySynthesizedInputMultiplier(__result, __state);
        }
        catch (Exception ex)
        {
            LogPatchError(nameof(AfterTailoringCraftItem), ex);
        }
    }

    /// <summary>
    /// Begins value-tag production for a monster's drops; FinishMonsterDrop closes it whether or
    /// not monsterDrop throws.
    /// </summary>
    private static void BeforeMonsterDrop(GameLocation __instance, Monster monster, out long __state)
    {
        __state = 0;
        try
        {
            if (ServiceHub.Active is { } services)
            {
                __state = services.Store.BeginMonsterDropValueTagProduction(__instance, monster);
            }
        }
        catch (Exception ex)
        {
            LogPatchError(nameof(BeforeMonsterDrop), ex);
        }
    }

    private static void FinishMonsterDrop(long __state)
    {
        try
        {
            ServiceHub.Active?.Store.EndValueTagProduction(__state);
        }
        catch (Exception ex)
        {
            LogPatchError(nameof(FinishMonsterDrop), ex);
        }
    }

    /// <summary>
    /// Begins mining-drop production for the stone check; closed by the matching finalizer.
    /// </summary>
    private static void BeforeMineCheckStoneForItems(MineShaft __instance, out long __state)
    {
        __state = 0;
        try
        {
            if (ServiceHub.Active is { } services)
            {
                __state = services.Store.BeginMiningDropValueTagProduction(__instance);
            }
        }
        catch (Exception ex)
        {
            LogPatchError(nameof(BeforeMineCheckStoneForItems), ex);
        }
    }

    private static void FinishMineCheckStoneForItems(long __state)
    {
        try
        {
            ServiceHub.Active?.Store.EndValueTagProduction(__state);
        }
        catch (Exception ex)
        {
            LogPatchError(nameof(FinishMineCheckStoneForItems), ex);
        }
    }

    /// <summary>
    /// Before a melee hit, records every monster in the location that is alive and whose hitbox the
    /// attack area touches. Starting only from monsters with Health above 0 means the postfix
    /// counts only kills made by this call. Non-melee tools leave the list empty.
    /// </summary>
    private static void BeforeDamageMonster(GameLocation __instance, Rectangle areaOfEffect, Farmer who, out List<Monster> __state)
    {
        __state = new List<Monster>();
        try
        {
            if (who?.CurrentTool is not MeleeWeapon)
            {
                return;
            }

            foreach (var npc in __instance.characters)
            {
                if (npc is Monster monster
                    && monster.IsMonster
                    && monster.Health > 0
                    && monster.TakesDamageFromHitbox(areaOfEffect))
                {
                    __state.Add(monster);
                }
            }
        }
        catch (Exception ex)
        {
            LogPatchError(nameof(BeforeDamageMonster), ex);
        }
    }

    /// <summary>
    /// Counts captured monsters now at 0 health or marked for removal. Example: three captured, two
    /// now at 0 health, gives killed = 2. The license check receives the count even when it is 0;
    /// weapon kill stats are recorded only for positive counts.
    /// </summary>
    private static void AfterDamageMonster(GameLocation __instance, List<Monster> __state, Farmer who)
    {
        try
        {
            if (ServiceHub.Active is not { } services || who?.CurrentTool is not MeleeWeapon weapon || __state.Count == 0)
            {
                return;
            }

            var killed = __state.Count(monster => monster.Health <= 0 || monster.ShouldMonsterBeRemoved());
            services.Store.TryUnlockDangerousLicenseFromMonsterKill(__instance, killed);
            if (killed > 0)
            {
                services.Store.RecordWeaponKill(weapon, killed);
            }
        }
        catch (Exception ex)
        {
            LogPatchError(nameof(AfterDamageMonster), ex);
        }
    }

    /// <summary>
    /// Real (non-probe) machine runs capture an input multiplier before the output is produced;
    /// probes and missing services leave it at 1.
    /// </summary>
    private static void BeforeObjectOutputMachine(
        MachineData machine,
        MachineOutputRule outputRule,
        Item inputItem,
        Farmer who,
        bool probe,
        out decimal __state)
    {
        __state = 1m;
        try
        {
            if (probe || ServiceHub.Active is not { } services)
            {
                return;
            }

            __state = services.Store.CaptureMachineInputMultiplier(machine, outputRule, inputItem, who);
        }
        catch (Exception ex)
        {
            LogPatchError(nameof(BeforeObjectOutputMachine), ex);
        }
    }

    /// <summary>
    /// Annotates only successful, non-probe runs that left a held object in the machine.
    /// </summary>
    private static void AfterObjectOutputMachine(
        Object __instance,
        Item inputItem,
        bool probe,
        bool __result,
        decimal __state)
    {
        try
        {
            if (!__result || probe || __instance.heldObject.Value is null || ServiceHub.Active is not { } services)
            {
                return;
            }

            services.Store.AnnotateMachineOutput(__instance, inputItem, __state);
        }
        catch (Exception ex)
        {
            LogPatchError(nameof(AfterObjectOutputMachine), ex);
        }
    }

    /// <summary>
    /// Routes tile actions through COS handlers while no menu is open. Value-tag production starts
    /// first, so the finalizer closes it whichever handler consumes the action. Handlers run in a
    /// fixed order: pickup counter, serving a carried pot, kitchen objects, ground takeout
    /// packages, shelves, scattered pickups, other objects, furniture. The first one to accept sets
    /// __result true and skips vanilla.
    /// </summary>
    private static bool BeforeLocationCheckAction(GameLocation __instance, Location tileLocation, Farmer who, ref bool __result, out long __state)
    {
        __state = 0;
        try
        {
            if (ServiceHub.Active is not { } services || Game1.activeClickableMenu != null)
            {
                return true;
            }

            __state = services.Store.BeginLocationValueTagProduction(
                __instance,
                new Point(tileLocation.X, tileLocation.Y),
                who);
            var tile = new Vector2(tileLocation.X, tileLocation.Y);
            if (services.Restaurant.TryHandlePickupCounterAction(
                __instance,
                new Point(tileLocation.X, tileLocation.Y),
                who,
                out var pickupFeedback))
            {
                KitchenFurnitureService.ShowFeedback(pickupFeedback);
                __result = true;
                return false;
            }

            if (services.KitchenFurniture.TryServeCarriedPotAt(
                __instance,
                new Point(tileLocation.X, tileLocation.Y),
                who,
                out var servingFeedback))
            {
                KitchenFurnitureService.ShowFeedback(servingFeedback);
                __result = true;
                return false;
            }

            if (__instance.objects.TryGetValue(tile, out var kitchenTarget)
                && services.KitchenFurniture.TryHandleAction(
                    __instance,
                    tile,
                    kitchenTarget,
                    who,
                    out var kitchenFeedback))
            {
                KitchenFurnitureService.ShowFeedback(kitchenFeedback);
                __result = true;
                return false;
            }

            if (__instance.objects.TryGetValue(tile, out var reportedPackage)
                && services.Takeout.TryLootGroundPackage(__instance, tile, reportedPackage, who))
            {
                __result = true;
                return false;
            }

            if (services.Store.TryHandleShelfActionAt(__instance, new Point(tileLocation.X, tileLocation.Y), who))
            {
                __result = true;
                return false;
            }

            if (__instance.objects.TryGetValue(tile, out var scatteredPickup) && services.Store.TryCollectScatteredPickup(__instance, tile, scatteredPickup, who))
            {
                __result = true;
                return false;
            }

            // Generic object actions apply to non-shelf objects, shelves without a layered render,
            // and layered shelves that are queue-facing or claw machines; other layered shelves
            // were left to the shelf handler above.
            if (__instance.objects.TryGetValue(tile, out var placedObject)
                && (!services.Store.TryGetShelfDef(placedObject, out var placedShelfDef)
                    || (placedShelfDef?.LayeredRender is null
                        || StoreService.IsQueueFacingObject(placedShelfDef.Id)
                        || StoreService.IsClawMachine(placedShelfDef.Id)))
                && services.Store.TryHandleObjectAction(__instance, tile, placedObject, who))
            {
                __result = true;
                return false;
            }

            if (__instance.GetFurnitureAt(tile) is { } furniture && services.Store.TryHandleFurnitureAction(furniture))
            {
                __result = true;
                return false;
            }
        }
        catch (Exception ex)
        {
            LogPatchError(nameof(BeforeLocationCheckAction), ex);
        }

        return true;
    }

    /// <summary>
    /// Ends the production begun by the prefix, including when checkAction throws.
    /// </summary>
    private static void FinishLocationCheckAction(long __state)
    {
        try
        {
            ServiceHub.Active?.Store.EndValueTagProduction(__state);
        }
        catch (Exception ex)
        {
            LogPatchError(nameof(FinishLocationCheckAction), ex);
        }
    }

    /// <summary>
    /// Begins tool-based value-tag production for the target tile; closed by
    /// FinishLocationPerformToolAction.
    /// </summary>
    private static void BeforeLocationPerformToolAction(
        GameLocation __instance,
        Tool t,
        int tileX,
        int tileY,
        out long __state)
    {
        __state = 0;
        try
        {
            if (ServiceHub.Active is { } services)
            {
                __state = services.Store.BeginToolValueTagProduction(
                    __instance,
                    new Point(tileX, tileY),
                    t);
            }
        }
        catch (Exception ex)
        {
            LogPatchError(nameof(BeforeLocationPerformToolAction), ex);
        }
    }

    private static void FinishLocationPerformToolAction(long __state)
    {
        try
        {
            ServiceHub.Active?.Store.EndValueTagProduction(__state);
        }
        catch (Exception ex)
        {
            LogPatchError(nameof(FinishLocationPerformToolAction), ex);
        }
    }

    /// <summary>
    /// Registers each debris created by createItemDebris with the store's production tracking.
    /// </summary>
    private static void AfterCreateItemDebris(Debris __result)
    {
        try
        {
            ServiceHub.Active?.Store.RegisterValueTagProductionDebris(__result);
        }
        catch (Exception ex)
        {
            LogPatchError(nameof(AfterCreateItemDebris), ex);
        }
    }

    /// <summary>
    /// Prepares production tracking just before debris is collected.
    /// </summary>
    private static void BeforeDebrisCollect(Debris __instance)
    {
        try
        {
            ServiceHub.Active?.Store.PrepareValueTagProductionDebrisCollection(__instance);
        }
        catch (Exception ex)
        {
            LogPatchError(nameof(BeforeDebrisCollect), ex);
        }
    }

    /// <summary>
    /// After fairy dust actually advances a machine (result true, not a probe), its held output is
    /// annotated.
    /// </summary>
    private static void AfterTryApplyFairyDust(Object __instance, bool probe, bool __result)
    {
        try
        {
            if (!__result || probe)
            {
                return;
            }

            if (__instance.heldObject.Value is { } produced)
            {
                ServiceHub.Active?.Store.AnnotateMagicMachineOutput(produced);
            }
        }
        catch (Exception ex)
        {
            LogPatchError(nameof(AfterTryApplyFairyDust), ex);
        }
    }

    /// <summary>
    /// Only successful enchantments on melee weapons are annotated.
    /// </summary>
    private static void AfterToolAddEnchantment(Tool __instance, bool __result)
    {
        try
        {
            if (__result && __instance is MeleeWeapon weapon)
            {
                ServiceHub.Active?.Store.AnnotateEnchantedWeapon(weapon);
            }
        }
        catch (Exception ex)
        {
            LogPatchError(nameof(AfterToolAddEnchantment), ex);
        }
    }

    /// <summary>
    /// The backpack scope is entered before the try, so it exists even if normalization throws, and
    /// both the postfix and the finalizer can dispose it. Expired inventory handling may replace
    /// the item; it goes through a local and is written back to item so vanilla adds the normalized
    /// one, which is then prepared for production tracking.
    /// </summary>
    private static void BeforeFarmerAddItemToInventory(Farmer __instance, ref Item? item, out FarmerAddInventoryPatchState? __state)
    {
        __state = new FarmerAddInventoryPatchState
        {
            InitialStack = item?.Stack ?? 0,
            BackpackScope = StorageBagStorageScope.EnterBackpackInventory(__instance.Items)
        };

        try
        {
            if (item is not null && ServiceHub.Active is { } services)
            {
                var expiredItem = item;
                services.Store.NormalizeExpiredInventoryItems(__instance, ref expiredItem);
                item = expiredItem;
                services.Store.PrepareValueTagProductionInventoryItem(__instance, expiredItem);
            }
        }
        catch (Exception ex)
        {
            LogPatchError(nameof(BeforeFarmerAddItemToInventory), ex);
        }
    }

    /// <summary>
    /// Completes production from the initial stack and the leftover returned by addItemToInventory,
    /// then disposes the scope in finally and nulls it so the finalizer does not dispose it a
    /// second time.
    /// </summary>
    private static void AfterFarmerAddItemToInventory(Item? __result, FarmerAddInventoryPatchState? __state)
    {
        try
        {
            ServiceHub.Active?.Store.CompleteValueTagProductionInventoryItem(
                __state?.InitialStack ?? 0,
                __result);
        }
        catch (Exception ex)
        {
            LogPatchError(nameof(AfterFarmerAddItemToInventory), ex);
        }
        finally
        {
            __state?.BackpackScope?.Dispose();
            if (__state is not null)
            {
                __state.BackpackScope = null;
            }
        }
    }

    /// <summary>
    /// Covers the path where addItemToInventory throws and the postfix never runs.
    /// </summary>
    private static Exception? FinishFarmerAddItemToInventory(Exception? __exception, FarmerAddInventoryPatchState? __state)
    {
        __state?.BackpackScope?.Dispose();
        if (__state is not null)
        {
            __state.BackpackScope = null;
        }

        return __exception;
    }

    /// <summary>
    /// Prepares the item a Junimo is about to place in its hut for production tracking.
    /// </summary>
    private static void BeforeJunimoAddItemToHut(Item i)
    {
        try
        {
            ServiceHub.Active?.Store.PrepareValueTagProductionDirectItem(i);
        }
        catch (Exception ex)
        {
            LogPatchError(nameof(BeforeJunimoAddItemToHut), ex);
        }
    }

    /// <summary>
    /// Begins fishing production before the caught fish is handed over; closed by the finalizer.
    /// </summary>
    private static void BeforeFishingRodDoneHoldingFish(FishingRod __instance, Farmer who, out long __state)
    {
        __state = 0;
        try
        {
            if (ServiceHub.Active is { } services)
            {
                __state = services.Store.BeginFishingValueTagProduction(__instance, who);
            }
        }
        catch (Exception ex)
        {
            LogPatchError(nameof(BeforeFishingRodDoneHoldingFish), ex);
        }
    }

    private static void FinishFishingRodDoneHoldingFish(long __state)
    {
        try
        {
            ServiceHub.Active?.Store.EndValueTagProduction(__state);
        }
        catch (Exception ex)
        {
            LogPatchError(nameof(FinishFishingRodDoneHoldingFish), ex);
        }
    }

    /// <summary>
    /// Lets a watering can fill a waterable shelf on the target tile; when it does, vanilla
    /// watering is skipped. Pixel coordinates become a tile by flooring x/64 and y/64, so x = 200
    /// gives tile column 3. Negative coordinates, a null location or missing services run vanilla.
    /// </summary>
    private static bool BeforeWateringCanDoFunction(WateringCan __instance, GameLocation location, int x, int y, int power, Farmer who)
    {
        try
        {
            if (ServiceHub.Active is not { } services || location is null || x < 0 || y < 0)
            {
                return true;
            }

            var tile = new Vector2((int)MathF.Floor(x / 64f), (int)MathF.Floor(y / 64f));
            return !services.Store.TryFillWaterableShelfFromWateringCan(location, tile, __instance);
        }
        catch (Exception ex)
        {
            LogPatchError(nameof(BeforeWateringCanDoFunction), ex);
            return true;
        }
    }

    /// <summary>
    /// Adjusts collision results. A vanilla collision for a COS NPC on a non-pathfinding move is
    /// re-checked as a pathfinding probe and cleared if that finds nothing: customers qualify when
    /// only other customers block them, employees when they can escape an overlap with coworkers.
    /// Then a remaining collision may be cleared by the shifted shelf anchor rule; a free result is
    /// forced to collide with delivery packages or placed shelves.
    /// </summary>
    private static void AfterIsCollidingPosition(
        GameLocation __instance,
        Microsoft.Xna.Framework.Rectangle position,
        xTile.Dimensions.Rectangle viewport,
        bool isFarmer,
        int damagesFarmer,
        bool glider,
        Character? character,
        bool pathfinding,
        bool projectile,
        bool ignoreCharacterRequirement,
        bool skipCollisionEffects,
        ref bool __result)
    {
        try
        {
            // The probe flag stops the nested isCollidingPosition call from reaching this block
            // again through its own postfix.
            if (__result && !pathfinding && !collisionPathfindingProbe
                && character is NPC npc
                && (IsCosCustomerNpc(npc)
                    ? !HasNonCustomerCharacterCollision(__instance, position, npc)
                    : IsCosEmployeeNpc(npc) && CanCosEmployeeEscapeCurrentOverlap(__instance, position, npc)))
            {
                // Re-check the move as a pathfinding probe so that only collisions with
                // other COS characters are ignored.
                collisionPathfindingProbe = true;
                try
                {
                    var safeCollision = __instance.isCollidingPosition(
                        position,
                        viewport,
                        isFarmer,
                        damagesFarmer,
                        glider,
                        character,
                        pathfinding: true,
                        projectile,
                        ignoreCharacterRequirement,
                        skipCollisionEffects);
                    if (!safeCollision)
                    {
                        __result = false;
                    }
                }
                finally
                {
                    collisionPathfindingProbe = false;
                }
            }

            if (ServiceHub.Active is not { } services)
            {
                return;
            }

            // A collision the anchor rule does not clear is kept as is and returns here; a cleared
            // one still goes through the package and shelf checks below.
            if (__result)
            {
                if (services.Store.ShouldIgnoreShiftedMultiPurposeShelfAnchorCollision(
                    __instance,
                    position))
                {
                    __result = false;
                }
                else
                {
                    return;
                }
            }

            if (services.Store.CollidesWithDeliveryPackage(__instance, position))
            {
                __result = true;
            }
            else if (services.Store.CollidesWithPlacedShelf(__instance, position))
            {
                __result = true;
            }
        }
        catch (Exception ex)
        {
            LogPatchError(nameof(AfterIsCollidingPosition), ex);
        }
    }

    /// <summary>
    /// Only turns a true into false: when the player is holding a shelf item whose footprint would
    /// collide at this tile. The held item comes from Game1.player, not from the method's
    /// arguments.
    /// </summary>
    private static void AfterCanItemBePlacedHere(GameLocation __instance, Vector2 tile, bool itemIsPassable, StardewValley.CollisionMask collisionMask, StardewValley.CollisionMask ignorePassables, bool useFarmerTile, bool ignorePassablesExactly, ref bool __result)
    {
        try
        {
            if (!__result || ServiceHub.Active is not { } services || Game1.player?.ActiveObject is not { } held)
            {
                return;
            }

            if (services.Store.TryGetShelfDef(held, out var def) && def is not null && services.Store.WouldShelfPlacementCollide(__instance, tile, def))
            {
                __result = false;
            }
        }
        catch (Exception ex)
        {
            LogPatchError(nameof(AfterCanItemBePlacedHere), ex);
        }
    }

    /// <summary>
    /// An empty takeout bag can never be placed; vanilla is skipped with a false result.
    /// </summary>
    private static bool BeforePlayerCanPlaceItemHere(Item item, ref bool __result)
    {
        try
        {
            if (StoreService.IsTakeoutBag(item) && !StoreService.HasTakeoutBagContents(item))
            {
                __result = false;
                return false;
            }
        }
        catch (Exception ex)
        {
            LogPatchError(nameof(BeforePlayerCanPlaceItemHere), ex);
        }

        return true;
    }

    /// <summary>
    /// Only turns a false into true, when the store allows shelf placement at this spot regardless
    /// of reach distance.
    /// </summary>
    private static void AfterPlayerCanPlaceItemHere(GameLocation location, Item item, int x, int y, Farmer f, bool show_error, ref bool __result)
    {
        try
        {
            if (__result)
            {
                return;
            }

            if (ServiceHub.Active?.Store.CanPlaceShelfHereIgnoringDistance(location, item, x, y, f, show_error) == true)
            {
                __result = true;
            }
        }
        catch (Exception ex)
        {
            LogPatchError(nameof(AfterPlayerCanPlaceItemHere), ex);
        }
    }

    /// <summary>
    /// Empty takeout bags refuse placement; bags with contents are placed as packages by the
    /// takeout service. Shelf placement is prepared before the wall-shelf attempt and before any
    /// vanilla placement.
    /// </summary>
    private static bool BeforeObjectPlacementAction(Object __instance, GameLocation location, int x, int y, Farmer who, ref bool __result)
    {
        try
        {
            if (StoreService.IsTakeoutBag(__instance) && !StoreService.HasTakeoutBagContents(__instance))
            {
                __result = false;
                return false;
            }

            if (StoreService.HasTakeoutBagContents(__instance)
                && ServiceHub.Active?.Takeout.TryPlacePackage(__instance, location, x, y, who) == true)
            {
                __result = true;
                return false;
            }

            ServiceHub.Active?.Store.PrepareShelfPlacement(__instance);

            if (ServiceHub.Active?.Store.TryPlaceWallShelfObject(__instance, location, x, y, who) == true)
            {
                __result = true;
                return false;
            }
        }
        catch (Exception ex)
        {
            LogPatchError(nameof(BeforeObjectPlacementAction), ex);
        }

        return true;
    }

    /// <summary>
    /// Postfixes run even when the prefix skipped vanilla, so __result here reflects the takeout
    /// and wall-shelf outcomes too.
    /// </summary>
    private static void AfterObjectPlacementAction(Object __instance, GameLocation location, int x, int y, Farmer who, bool __result)
    {
        try
        {
            ServiceHub.Active?.Store.HandleShelfPlaced(__instance, location, x, y, __result);
        }
        catch (Exception ex)
        {
            LogPatchError(nameof(AfterObjectPlacementAction), ex);
        }
    }

    /// <summary>
    /// Runs before every move of a COS customer or employee: they never destroy objects underfoot,
    /// and any active path controller is switched to non-destructive pathing.
    /// </summary>
    private static void BeforeCharacterMovePosition(Character __instance)
    {
        try
        {
            if (__instance is not NPC npc || !IsCosRuntimeNpc(npc))
            {
                return;
            }

            npc.willDestroyObjectsUnderfoot = false;
            if (npc.controller is not null)
            {
                npc.controller.nonDestructivePathing = true;
            }
        }
        catch (Exception ex)
        {
            LogPatchError(nameof(BeforeCharacterMovePosition), ex);
        }
    }

    /// <summary>
    /// Only prepares removal state (kitchen furniture, and shelf bindings with the tool's last
    /// user); vanilla performToolAction always runs.
    /// </summary>
    private static bool BeforeObjectPerformToolAction(Object __instance, Tool t, ref bool __result)
    {
        try
        {
            if (ServiceHub.Active?.KitchenFurniture.IsKitchenFurniture(__instance) == true)
            {
                ServiceHub.Active.KitchenFurniture.PrepareForToolRemoval(__instance, t);
            }

            if (t is not null && StoreService.HasCosShelfBinding(__instance))
            {
                ServiceHub.Active?.Store.PrepareShelfRemovalActor(__instance, t.getLastFarmerToUse());
            }

            return true;
        }
        catch (Exception ex)
        {
            LogPatchError(nameof(BeforeObjectPerformToolAction), ex);
            return true;
        }
    }

    /// <summary>
    /// Notifies restaurant, posters and store, in that order, before vanilla removal; a throw skips
    /// the remaining notifications for that call but vanilla still runs.
    /// </summary>
    private static bool BeforeObjectRemoved(Object __instance)
    {
        try
        {
            ServiceHub.Active?.Restaurant.HandleObjectRemoved(__instance);
            ServiceHub.Active?.Posters.HandleObjectRemoved(__instance);
            ServiceHub.Active?.Store.HandleObjectRemoved(__instance);
            return true;
        }
        catch (Exception ex)
        {
            LogPatchError(nameof(BeforeObjectRemoved), ex);
            return true;
        }
    }

    /// <summary>
    /// The first service that draws the object replaces the vanilla draw: kitchen furniture, pickup
    /// counter, poster rack, then layered shelf.
    /// </summary>
    private static bool BeforeObjectDraw(Object __instance, SpriteBatch spriteBatch, int x, int y, float alpha)
    {
        try
        {
            if (ServiceHub.Active is not { } services)
            {
                return true;
            }

            if (services.KitchenFurniture.TryDraw(__instance, spriteBatch, x, y, alpha))
            {
                return false;
            }

            if (services.Restaurant.TryDrawPickupCounter(__instance, spriteBatch, x, y, alpha))
            {
                return false;
            }

            if (services.Posters.TryDrawPosterRackObject(__instance, spriteBatch, x, y, alpha))
            {
                return false;
            }

            return !services.Store.TryDrawLayeredShelfObject(__instance, spriteBatch, x, y, alpha);
        }
        catch (Exception ex)
        {
            LogPatchError(nameof(BeforeObjectDraw), ex);
            return true;
        }
    }

    /// <summary>
    /// A register placement preview replaces the vanilla placement bounds when the store draws one.
    /// </summary>
    private static bool BeforeObjectDrawPlacementBounds(Object __instance, SpriteBatch spriteBatch, GameLocation location)
    {
        try
        {
            if (ServiceHub.Active is not { } services)
            {
                return true;
            }

            return !services.Store.TryDrawRegisterPlacementPreview(__instance, spriteBatch, location);
        }
        catch (Exception ex)
        {
            LogPatchError(nameof(BeforeObjectDrawPlacementBounds), ex);
            return true;
        }
    }

    /// <summary>
    /// Menu icon replacement in three tiers: register items, posters, cooked items; vanilla draws
    /// when none succeeds. Replaced sprites go 0.00001 above layerDepth and the stack number and
    /// quality icons 0.00008 above, so the icons stay on top.
    /// </summary>
    private static bool BeforeObjectDrawInMenu(Object __instance, SpriteBatch spriteBatch, Vector2 location, float scaleSize, float transparency, float layerDepth, StackDrawType drawStackNumber, Color color, bool drawShadow)
    {
        try
        {
            if (ServiceHub.Active is { } services
                && services.Store.TryDrawRegisterItemInMenu(__instance, spriteBatch, location, scaleSize, transparency, color, layerDepth + 0.00001f))
            {
                __instance.DrawMenuIcons(spriteBatch, location, scaleSize, transparency, layerDepth + 0.00008f, drawStackNumber, color);
                return false;
            }

            if (ServiceHub.Active?.Posters.TryGetPosterFromItem(__instance, out var poster) == true && poster is not null)
            {
                if (drawShadow && !__instance.bigCraftable.Value)
                {
                    __instance.DrawShadow(spriteBatch, location, color, layerDepth);
                }

                // When transparency is exactly 1 but the tint carries alpha, the tint's alpha is
                // used instead. Example: color.A = 128 gives about 0.502.
                var drawAlpha = transparency == 1f && color.A < 255 ? color.A / 255f : transparency;
                if (TryDrawPosterItem(spriteBatch, __instance, poster, location, scaleSize, drawAlpha, color, layerDepth + 0.00001f, menuDraw: true))
                {
                    __instance.DrawMenuIcons(spriteBatch, location, scaleSize, transparency, layerDepth + 0.00008f, drawStackNumber, color);
                    return false;
                }
            }

            if (ServiceHub.Active?.Store.IsCookedItem(__instance) == true)
            {
                if (drawShadow && !__instance.bigCraftable.Value)
                {
                    __instance.DrawShadow(spriteBatch, location, color, layerDepth);
                }

                var drawAlpha = transparency == 1f && color.A < 255 ? color.A / 255f : transparency;
                if (TryDrawCookedItem(spriteBatch, __instance, location, scaleSize, drawAlpha, layerDepth + 0.00001f, menuDraw: true))
                {
                    __instance.DrawMenuIcons(spriteBatch, location, scaleSize, transparency, layerDepth + 0.00008f, drawStackNumber, color);
                    return false;
                }
            }
        }
        catch (Exception ex)
        {
            LogPatchError(nameof(BeforeObjectDrawInMenu), ex);
        }

        return true;
    }

    /// <summary>
    /// Held-item replacement draws, tried in order: megaphone, register item, poster, cooked item.
    /// Depth follows the farmer's standing Y: (Y + 5) / 10000, floored at 0, so Y = 1200 gives
    /// 0.1205.
    /// </summary>
    private static bool BeforeObjectDrawWhenHeld(Object __instance, SpriteBatch spriteBatch, Vector2 objectPosition, Farmer f)
    {
        try
        {
            if (ServiceHub.Active is not { } services)
            {
                return true;
            }

            var layerDepth = Math.Max(0f, (f.StandingPixel.Y + 5) / 10000f);
            if (services.Megaphones.TryDrawMegaphoneWhenHeld(__instance, spriteBatch, objectPosition, f, layerDepth))
            {
                return false;
            }

            if (services.Store.TryDrawRegisterItemWhenHeld(__instance, spriteBatch, objectPosition, layerDepth))
            {
                return false;
            }

            if (services.Posters.TryGetPosterFromItem(__instance, out var poster) && poster is not null)
            {
                return !TryDrawPosterItem(spriteBatch, __instance, poster, objectPosition, 1f, 1f, Color.White, layerDepth, menuDraw: false);
            }

            if (services.Store.IsCookedItem(__instance))
            {
                return !TryDrawCookedItem(spriteBatch, __instance, objectPosition, 1f, 1f, layerDepth, menuDraw: false);
            }

            return true;
        }
        catch (Exception ex)
        {
            LogPatchError(nameof(BeforeObjectDrawWhenHeld), ex);
            return true;
        }
    }

    /// <summary>
    /// Draws a poster's icon from its item texture at twice scaleSize. A source rectangle that
    /// overruns the texture falls back to the top-left corner, at most 32 by 32. Menu draws are
    /// centered with the origin at the rectangle's middle and the position shifted 32 * scaleSize;
    /// held draws use the top-left. Example: a 16 by 16 icon at menu scale 1 has origin (8, 8) and
    /// fills 32 by 32 centered in the 64-pixel slot.
    /// </summary>
    private static bool TryDrawPosterItem(SpriteBatch spriteBatch, Object item, PosterDef poster, Vector2 location, float scaleSize, float transparency, Color color, float layerDepth, bool menuDraw)
    {
        if (ServiceHub.Active is not { } services)
        {
            return false;
        }

        var parsedItem = ItemRegistry.GetDataOrErrorItem(item.QualifiedItemId);
        var texture = parsedItem.GetTexture();
        var sourceRect = services.Posters.GetPosterIconSourceRect(poster);
        if (sourceRect.Right > texture.Width || sourceRect.Bottom > texture.Height)
        {
            sourceRect = new Rectangle(0, 0, Math.Min(32, texture.Width), Math.Min(32, texture.Height));
        }

        var origin = menuDraw ? new Vector2(sourceRect.Width / 2f, sourceRect.Height / 2f) : Vector2.Zero;
        var drawPosition = menuDraw ? location + new Vector2(32f, 32f) * scaleSize : location;
        var itemScale = 2f * scaleSize;
        spriteBatch.Draw(
            texture,
            drawPosition,
            sourceRect,
            color * transparency,
            0f,
            origin,
            itemScale,
            SpriteEffects.None,
            layerDepth);
        return true;
    }

    /// <summary>
    /// Draws a cooked item as its original item's sprite at four times scale, then overlays the
    /// animated smoke strip. Returns false, drawing nothing, when services are missing or no
    /// original ID is known, which sends callers back to vanilla drawing.
    /// </summary>
    private static bool TryDrawCookedItem(
        SpriteBatch spriteBatch,
        Object item,
        Vector2 location,
        float scaleSize,
        float transparency,
        float layerDepth,
        bool menuDraw)
    {
        if (ServiceHub.Active is not { } services
            || !services.Store.TryGetCookedOriginalItemId(item, out var originalItemId))
        {
            return false;
        }

        var parsedItem = ItemRegistry.GetDataOrErrorItem(originalItemId);
        var texture = parsedItem.GetTexture();
        var sourceRect = parsedItem.GetSourceRect();
        var origin = menuDraw ? new Vector2(sourceRect.Width / 2f, sourceRect.Height / 2f) : Vector2.Zero;
        var drawPosition = menuDraw ? location + new Vector2(32f, 32f) : location;
        var originalItemScale = 4f * scaleSize;
        spriteBatch.Draw(
            texture,
            drawPosition,
            sourceRect,
            Color.White * transparency,
            0f,
            origin,
            originalItemScale,
            SpriteEffects.None,
            layerDepth);

        // Top-left of the drawn sprite. Example: a 16 by 16 sprite at menu scale 1 has origin (8,
        // 8) and scale 4, so drawPosition minus (32, 32) lands back on location.
        var originalDrawPosition = menuDraw
            ? drawPosition - origin * originalItemScale
            : location;
        cookedSmokeTexture ??= services.Helper.ModContent.Load<Texture2D>(CookedSmokeAsset);
        var totalMilliseconds = Game1.currentGameTime.TotalGameTime.TotalMilliseconds;
        // Frame index from total game time: 1000 ms gives 8 mod 4 = frame 0; 1300 ms gives 10 mod
        // 4 = frame 2.
        var frame = (int)((totalMilliseconds / CookedSmokeFrameMilliseconds) % CookedSmokeFrameCount);
        // The smoke covers 64 by 48 scaled pixels starting 4 scaled pixels above the sprite's
        // top-left; each side is at least 1 pixel.
        var destination = new Rectangle(
            (int)MathF.Round(originalDrawPosition.X),
            (int)MathF.Round(originalDrawPosition.Y - 4f * scaleSize),
            Math.Max(1, (int)MathF.Round(CookedSmokeFrameWidth * scaleSize)),
            Math.Max(1, (int)MathF.Round(CookedSmokeFrameHeight * scaleSize)));
        // Drawn 0.00005 above the sprite, capped at depth 1.
        spriteBatch.Draw(
            cookedSmokeTexture,
            destination,
            new Rectangle(
                frame * CookedSmokeFrameWidth,
                0,
                CookedSmokeFrameWidth,
                CookedSmokeFrameHeight),
            Color.White * transparency,
            0f,
            Vector2.Zero,
            SpriteEffects.None,
            Math.Min(1f, layerDepth + 0.00005f));
        return true;
    }

    /// <summary>
    /// Category label priority: gift box, cooked item, poster, shelf. The first service to supply a
    /// label wins.
    /// </summary>
    private static void AfterObjectGetCategoryName(Object __instance, ref string __result)
    {
        try
        {
            if (ServiceHub.Active?.GiftBoxes.TryGetCategoryLabel(__instance, out var giftBoxText, out _) == true)
            {
                __result = giftBoxText;
                return;
            }

            if (ServiceHub.Active?.Store.TryGetCookedCategoryLabel(__instance, out var cookedText, out _) == true)
            {
                __result = cookedText;
                return;
            }

            if (ServiceHub.Active?.Posters.TryGetPosterCategoryLabel(__instance, out var text, out _) == true)
            {
                __result = text;
                return;
            }

            if (ServiceHub.Active?.Store.TryGetShelfCategoryLabel(__instance, out var shelfText, out _) == true)
            {
                __result = shelfText;
            }
        }
        catch (Exception ex)
        {
            LogPatchError(nameof(AfterObjectGetCategoryName), ex);
        }
    }

    /// <summary>
    /// Uses the same priority as AfterObjectGetCategoryName, so the category color comes from the
    /// same source as its label.
    /// </summary>
    private static void AfterObjectGetCategoryColor(Object __instance, ref Color __result)
    {
        try
        {
            if (ServiceHub.Active?.GiftBoxes.TryGetCategoryLabel(__instance, out _, out var giftBoxColor) == true)
            {
                __result = giftBoxColor;
                return;
            }

            if (ServiceHub.Active?.Store.TryGetCookedCategoryLabel(__instance, out _, out var cookedColor) == true)
            {
                __result = cookedColor;
                return;
            }

            if (ServiceHub.Active?.Posters.TryGetPosterCategoryLabel(__instance, out _, out var color) == true)
            {
                __result = color;
                return;
            }

            if (ServiceHub.Active?.Store.TryGetShelfCategoryLabel(__instance, out _, out var shelfColor) == true)
            {
                __result = shelfColor;
            }
        }
        catch (Exception ex)
        {
            LogPatchError(nameof(AfterObjectGetCategoryColor), ex);
        }
    }

    /// <summary>
    /// Cooked items replace their description; other objects keep vanilla's.
    /// </summary>
    private static void AfterObjectGetDescription(Object __instance, ref string __result)
    {
        try
        {
            if (ServiceHub.Active?.Store.TryGetCookedDescription(__instance, out var text) == true)
            {
                __result = text;
            }
        }
        catch (Exception ex)
        {
            LogPatchError(nameof(AfterObjectGetDescription), ex);
        }
    }

    /// <summary>
    /// Gift box names take priority over cooked-item names.
    /// </summary>
    private static void AfterItemGetDisplayName(Item __instance, ref string __result)
    {
        try
        {
            if (ServiceHub.Active?.GiftBoxes.TryGetDisplayName(__instance, out var giftBoxName) == true)
            {
                __result = giftBoxName;
                return;
            }

            if (ServiceHub.Active?.Store.TryGetCookedDisplayName(__instance, out var displayName) == true)
            {
                __result = displayName;
            }
        }
        catch (Exception ex)
        {
            LogPatchError(nameof(AfterItemGetDisplayName), ex);
        }
    }

    /// <summary>
    /// A cooked item's buffs are the original object's buffs with every listed effect doubled, and
    /// they replace the vanilla list entirely. Example: Speed 1 becomes 2, an AttackMultiplier of
    /// 0.1 becomes 0.2. Non-cooked objects keep vanilla buffs.
    /// </summary>
    private static void AfterObjectGetFoodOrDrinkBuffs(Object __instance, ref IEnumerable<Buff> __result)
    {
        try
        {
            if (ServiceHub.Active?.Store.TryGetCookedOriginalObject(__instance, out var original) != true || original is null)
            {
                return;
            }

            var buffs = original.GetFoodOrDrinkBuffs().ToList();
            foreach (var buff in buffs)
            {
                buff.effects.CombatLevel.Value *= 2f;
                buff.effects.FarmingLevel.Value *= 2f;
                buff.effects.FishingLevel.Value *= 2f;
                buff.effects.MiningLevel.Value *= 2f;
                buff.effects.LuckLevel.Value *= 2f;
                buff.effects.ForagingLevel.Value *= 2f;
                buff.effects.MaxStamina.Value *= 2f;
                buff.effects.MagneticRadius.Value *= 2f;
                buff.effects.Speed.Value *= 2f;
                buff.effects.Defense.Value *= 2f;
                buff.effects.Attack.Value *= 2f;
                buff.effects.AttackMultiplier.Value *= 2f;
                buff.effects.Immunity.Value *= 2f;
                buff.effects.KnockbackMultiplier.Value *= 2f;
                buff.effects.WeaponSpeedMultiplier.Value *= 2f;
                buff.effects.CriticalChanceMultiplier.Value *= 2f;
                buff.effects.CriticalPowerMultiplier.Value *= 2f;
                buff.effects.WeaponPrecisionMultiplier.Value *= 2f;
            }

            __result = buffs;
        }
        catch (Exception ex)
        {
            LogPatchError(nameof(AfterObjectGetFoodOrDrinkBuffs), ex);
        }
    }

    /// <summary>
    /// Draws the COS info panel next to the vanilla tooltip. drawHoverText returns no box, so its
    /// bounds are rebuilt from the same arguments first. Failures are logged once at Trace level
    /// until ResetStaticCaches clears the flag.
    /// </summary>
    private static void AfterDrawHoverText(
        SpriteBatch b,
        StringBuilder text,
        SpriteFont font,
        int xOffset,
        int yOffset,
        int moneyAmountToDisplayAtBottom,
        string boldTitleText,
        int healAmountToDisplay,
        string[] buffIconsToDisplay,
        Item hoveredItem,
        int currencySymbol,
        string extraItemToShowIndex,
        int extraItemToShowAmount,
        int overrideX,
        int overrideY,
        float alpha,
        CraftingRecipe craftingIngredients,
        IList<Item> additional_craft_materials,
        Texture2D boxTexture,
        Microsoft.Xna.Framework.Rectangle? boxSourceRect,
        Color? textColor,
        Color? textShadowColor,
        float boxScale,
        int boxWidthOverride,
        int boxHeightOverride)
    {
        var services = ServiceHub.Active;
        try
        {
            if (services?.Store.TryGetCosItemTooltipInfo(hoveredItem, out var info) != true)
            {
                return;
            }

            var vanillaBox = CalculateHoverBoxRect(
                text,
                font,
                xOffset,
                yOffset,
                moneyAmountToDisplayAtBottom,
                boldTitleText,
                healAmountToDisplay,
                buffIconsToDisplay,
                hoveredItem,
                currencySymbol,
                extraItemToShowIndex,
                extraItemToShowAmount,
                overrideX,
                overrideY,
                craftingIngredients,
                boxWidthOverride,
                boxHeightOverride);
            DrawCosItemInfoPanel(b, info, vanillaBox);
        }
        catch (Exception ex)
        {
            if (!tooltipPanelErrorLogged)
            {
                tooltipPanelErrorLogged = true;
                services?.Monitor.Log(
                    $"COS tooltip panel skipped after an unexpected hovered-item error: {ex}",
                    StardewModdingAPI.LogLevel.Trace);
            }
        }
    }

    /// <summary>
    /// Places the panel near the vanilla tooltip inside the safe area. Width is capped at the safe
    /// width minus 16, never below 180. X follows the tooltip's left edge, clamped 8 pixels inside
    /// the safe area; Y starts 16 below the tooltip and flips above it when that would overflow. If
    /// the panel still overlaps, above then below is tried. Example: safe width 1280, panel 300
    /// wide, tooltip at x 1100 gives x = 972.
    /// </summary>
    private static void DrawCosItemInfoPanel(SpriteBatch b, CosItemTooltipInfo info, Microsoft.Xna.Framework.Rectangle vanillaTooltip)
    {
        var layout = tooltipPanelLayoutCache.GetValue(info, BuildTooltipPanelLayout);
        if (layout.Lines.Length == 0)
        {
            return;
        }

        var (lines, width, height) = layout;
        var safe = Utility.getSafeArea();
        width = Math.Min(width, Math.Max(180, safe.Width - 16));
        var x = Math.Clamp(vanillaTooltip.X, safe.Left + 8, safe.Right - width - 8);
        var y = vanillaTooltip.Bottom + 16;
        if (y + height > safe.Bottom)
        {
            y = vanillaTooltip.Y - height - 16;
        }

        y = Math.Clamp(y, safe.Top + 8, safe.Bottom - height - 8);
        var panelRect = new Microsoft.Xna.Framework.Rectangle(x, y, width, height);
        if (panelRect.Intersects(vanillaTooltip))
        {
            if (vanillaTooltip.Y - height - 16 >= safe.Top + 8)
            {
                panelRect.Y = vanillaTooltip.Y - height - 16;
            }
            else if (vanillaTooltip.Bottom + height + 16 <= safe.Bottom - 8)
            {
                panelRect.Y = vanillaTooltip.Bottom + 16;
            }
        }

        IClickableMenu.drawTextureBox(b, panelRect.X, panelRect.Y, panelRect.Width, panelRect.Height, Color.White);
        // Header band is 56 pixels high; the title is fitted into a 36-pixel box 12 pixels below
        // the panel top.
        DrawVanillaHeaderSection(b, panelRect.X, panelRect.Y, panelRect.Width, 56);
        UiText.DrawBounded(
            b,
            Game1.smallFont,
            I18n.Get("cos_tooltip.title"),
            new Microsoft.Xna.Framework.Rectangle(panelRect.X + 20, panelRect.Y + 12, panelRect.Width - 40, 36),
            Game1.textColor,
            1f,
            minimumScale: 0.5f,
            alignment: UiTextAlignment.Left,
            verticalAlignment: UiTextVerticalAlignment.Center);

        // Body lines start 62 pixels below the top and advance 28 pixels each, every line fitted
        // into a 26-pixel box at scale 0.86, shrinking to 0.48 when needed.
        var lineY = panelRect.Y + 62;
        foreach (var line in lines)
        {
            UiText.DrawBounded(
                b,
                Game1.smallFont,
                line.Text,
                new Microsoft.Xna.Framework.Rectangle(panelRect.X + 20, lineY, panelRect.Width - 40, 26),
                line.Color,
                0.86f,
                minimumScale: 0.48f,
                alignment: UiTextAlignment.Left,
                verticalAlignment: UiTextVerticalAlignment.Top);
            lineY += 28;
        }
    }

    /// <summary>
    /// Builds lines in a fixed order: value tags, unknown tag, freshness, shelf life, age, source,
    /// storage temperature, unknown trait, each gated by its Show flag. Width is the widest
    /// measured line plus 40, at least 260; height is 76 plus 28 per line. Example: three lines
    /// give height 160. No lines gives 0 by 0.
    /// </summary>
    private static TooltipPanelLayout BuildTooltipPanelLayout(CosItemTooltipInfo info)
    {
        var lines = new List<TooltipLine>();
        if (info.ShowValueTags)
        {
            foreach (var tag in info.ActiveValueTags)
            {
                // The value text is appended only when values are enabled and the tag has
                // non-blank text; otherwise just the tag name appears.
                var text = string.IsNullOrWhiteSpace(tag.ValueText) || !info.ShowValueTagValues
                    ? tag.DisplayName
                    : I18n.Get(
                        "cos_tooltip.value_tag_with_value",
                        new { name = tag.DisplayName, value = tag.ValueText });
                lines.Add(new TooltipLine(text, GetValueTagColor(tag.Category, false)));
            }

            if (info.ShowUnknownValueTag)
            {
                lines.Add(new TooltipLine(
                    I18n.Get("cos_tooltip.unknown_value_tag"),
                    Game1.textColor * 0.6f));
            }
        }

        if (info.ShowShelfLife)
        {
            if (!string.IsNullOrWhiteSpace(info.FreshnessState))
            {
                lines.Add(new TooltipLine(I18n.Get("freshness." + info.FreshnessState), GetFreshnessColor(info.FreshnessState)));
            }

            var shelfLifeText = info.ShelfLifeExpired
                ? I18n.Get("cos_tooltip.shelf_life_expired", new { days = info.ShelfLifeDisplayDays })
                : I18n.Get("cos_tooltip.shelf_life", new { days = info.ShelfLifeDisplayDays });
            lines.Add(new TooltipLine(shelfLifeText, new Color(88, 86, 57)));
        }

        if (info.ShowAge)
        {
            lines.Add(new TooltipLine(
                I18n.Get("cos_tooltip.age", new { age = info.AgeDisplayText }),
                new Color(126, 82, 48)));
        }

        if (info.ShowSource && !string.IsNullOrWhiteSpace(info.SourceSummary))
        {
            lines.Add(new TooltipLine(
                I18n.Get("cos_tooltip.source", new { source = info.SourceSummary }),
                new Color(82, 111, 72)));
        }

        if (info.ShowStorageTemperature)
        {
            lines.Add(new TooltipLine(GetTemperatureText(info.StoredTemperature), GetTemperatureColor(info.StoredTemperature)));
        }

        if (info.ShowUnknownTrait)
        {
            lines.Add(new TooltipLine(
                I18n.Get("cos_tooltip.unknown_trait"),
                Game1.textColor * 0.6f));
        }

        var renderedLines = lines.ToArray();
        var width = renderedLines.Length == 0
            ? 0
            : Math.Max(
                260,
                renderedLines.Max(line => (int)Game1.smallFont.MeasureString(line.Text).X) + 40);
        return new TooltipPanelLayout(
            renderedLines,
            width,
            renderedLines.Length == 0 ? 0 : 76 + renderedLines.Length * 28);
    }

    /// <summary>
    /// Rebuilds the tooltip box bounds from the drawHoverText arguments: text and title sizes, the
    /// category line, attachment slots, the item's extra-space hook, energy and health rows, and
    /// buff icons, then positions it at the mouse plus 32 with overrides and safe-area pushes.
    /// </summary>
    private static Microsoft.Xna.Framework.Rectangle CalculateHoverBoxRect(
        StringBuilder text,
        SpriteFont font,
        int xOffset,
        int yOffset,
        int moneyAmountToDisplayAtBottom,
        string boldTitleText,
        int healAmountToDisplay,
        string[] buffIconsToDisplay,
        Item hoveredItem,
        int currencySymbol,
        string extraItemToShowIndex,
        int extraItemToShowAmount,
        int overrideX,
        int overrideY,
        CraftingRecipe craftingIngredients,
        int boxWidthOverride,
        int boxHeightOverride)
    {
        // Width is the widest of the heal text, body text and bold title, plus 32 padding.
        var width = Math.Max(
            healAmountToDisplay != -1
                ? (int)font.MeasureString(healAmountToDisplay + "+ Energy" + 32).X
                : 0,
            Math.Max(
                (int)font.MeasureString(text).X,
                !string.IsNullOrEmpty(boldTitleText) ? (int)Game1.dialogueFont.MeasureString(boldTitleText).X : 0)) + 32;
        // Height is at least 60 and adds room for the money row and the title when present.
        var height = Math.Max(
            60,
            (int)font.MeasureString(text).Y + 32 +
            (moneyAmountToDisplayAtBottom > -1 ? Math.Max((int)font.MeasureString(moneyAmountToDisplayAtBottom.ToString()).Y + 4, 44) : 0) +
            (!string.IsNullOrEmpty(boldTitleText) ? (int)Game1.dialogueFont.MeasureString(boldTitleText).Y + 16 : 0));

        if (hoveredItem is not null)
        {
            var categoryName = hoveredItem.getCategoryName();
            if (!string.IsNullOrWhiteSpace(categoryName))
            {
                width = Math.Max(width, (int)font.MeasureString(categoryName).X + 32);
                height += (int)font.MeasureString("T").Y;
            }

            // Fishing rods add 68 for one slot and 144 for more; other items add 68 per attachment
            // slot.
            if (hoveredItem is FishingRod)
            {
                if (hoveredItem.attachmentSlots() == 1)
                {
                    height += 68;
                }
                else if (hoveredItem.attachmentSlots() > 1)
                {
                    height += 144;
                }
            }
            else
            {
                height += 68 * hoveredItem.attachmentSlots();
            }

            // A nonzero X or Y from the item's extra-space hook replaces the computed width or
            // height.
            var specialItemExtraSpace = hoveredItem.getExtraSpaceNeededForTooltipSpecialIcons(font, width, 92, height, text, boldTitleText, moneyAmountToDisplayAtBottom);
            width = specialItemExtraSpace.X != 0 ? specialItemExtraSpace.X : width;
            height = specialItemExtraSpace.Y != 0 ? specialItemExtraSpace.Y : height;

            // Edible objects (edibility neither -300 nor 0) add one 40-pixel row, or two when both
            // stamina and health are positive; a stamina value of -1 adds one row. Chinese with
            // the smooth font adds 16 more.
            if (hoveredItem is not MeleeWeapon && hoveredItem is Object obj && obj.Edibility != -300 && obj.Edibility != 0)
            {
                var staminaRecovered = obj.staminaRecoveredOnConsumption();
                height += staminaRecovered == -1
                    ? 40
                    : 40 * (staminaRecovered > 0 && obj.healthRecoveredOnConsumption() > 0 ? 2 : 1);
                if (Game1.content.GetCurrentLanguage() == LocalizedContentManager.LanguageCode.zh && Game1.options.useChineseSmoothFont)
                {
                    height += 16;
                }

                width = (int)Math.Max(
                    width,
                    Math.Max(
                        font.MeasureString(Game1.content.LoadString("Strings\\UI:ItemHover_Energy", 9999)).X + 92f,
                        font.MeasureString(Game1.content.LoadString("Strings\\UI:ItemHover_Health", 9999)).X + 92f));
            }
        }

        if (buffIconsToDisplay is not null)
        {
            // Each buff icon entry that is not blank and not "0" adds 39 pixels, plus 4 once.
            height += buffIconsToDisplay.Count(icon => !string.IsNullOrWhiteSpace(icon) && icon != "0") * 39 + 4;
        }

        var x = Game1.getOldMouseX() + 32 + xOffset;
        var y = Game1.getOldMouseY() + 32 + yOffset;
        if (overrideX != -1)
        {
            x = overrideX;
        }

        if (overrideY != -1)
        {
            y = overrideY;
        }

        var safeArea = Utility.getSafeArea();
        // Overflowing the right edge pins the box to that edge and moves it down 16.
        if (x + width > safeArea.Right)
        {
            x = safeArea.Right - width;
            y += 16;
        }

        // Overflowing the bottom nudges it right 16, re-pins to the right edge if needed, and pins
        // it to the bottom.
        if (y + height > safeArea.Bottom)
        {
            x += 16;
            if (x + width > safeArea.Right)
            {
                x = safeArea.Right - width;
            }

            y = safeArea.Bottom - height;
        }

        // Box width adds 4, plus 21 when crafting ingredients are shown; overrides other than -1
        // replace the computed size.
        var boxWidth = boxWidthOverride != -1 ? boxWidthOverride : width + 4 + (craftingIngredients is not null ? 21 : 0);
        var boxHeight = boxHeightOverride != -1 ? boxHeightOverride : height;
        return new Microsoft.Xna.Framework.Rectangle(x, y, boxWidth, boxHeight);
    }

    /// <summary>
    /// Lowercases the stored temperature for the translation key; blank values use the ambient key.
    /// </summary>
    private static string GetTemperatureText(string temperature)
    {
        var key = string.IsNullOrWhiteSpace(temperature) ? "ambient" : temperature.ToLowerInvariant();
        return I18n.Get("temperature." + key);
    }

    /// <summary>
    /// Colors per freshness state; unknown states use the default text color.
    /// </summary>
    private static Color GetFreshnessColor(string freshness)
    {
        return freshness switch
        {
            "same-day" => new Color(34, 128, 74),
            "fresh" => new Color(59, 118, 216),
            "near-expiry" => new Color(183, 116, 31),
            "expired" => new Color(168, 54, 54),
            _ => Game1.textColor
        };
    }

    /// <summary>
    /// Matches exact capitalized names, while GetTemperatureText lowercases its key; anything else
    /// gets the neutral brown.
    /// </summary>
    private static Color GetTemperatureColor(string temperature)
    {
        return temperature switch
        {
            "Chilled" => new Color(54, 116, 184),
            "Warm" => new Color(184, 92, 38),
            _ => new Color(88, 86, 57)
        };
    }

    /// <summary>
    /// Colors per value tag category; when posterLocked is set the color moves 45% toward a brown.
    /// </summary>
    private static Color GetValueTagColor(CosItemCategory category, bool posterLocked)
    {
        var resolved = category switch
        {
            CosItemCategory.Vegetable or CosItemCategory.Fruit => new Color(47, 132, 73),
            CosItemCategory.Fish => new Color(44, 111, 169),
            CosItemCategory.Food or CosItemCategory.Artisan => new Color(146, 91, 42),
            CosItemCategory.AnimalProduct => new Color(133, 96, 168),
            CosItemCategory.Mineral or CosItemCategory.Artifact => new Color(56, 126, 132),
            CosItemCategory.Weapon => new Color(152, 59, 54),
            _ => new Color(92, 94, 81)
        };
        return posterLocked ? Color.Lerp(resolved, new Color(150, 102, 45), 0.45f) : resolved;
    }

    /// <summary>
    /// Draws a 9-slice header from the menu texture without a shadow, then a 4-pixel divider line
    /// inset 12 pixels on each side just below it.
    /// </summary>
    private static void DrawVanillaHeaderSection(SpriteBatch b, int x, int y, int width, int height)
    {
        if (width <= 0 || height <= 0)
        {
            return;
        }

        IClickableMenu.drawTextureBox(
            b,
            Game1.menuTexture,
            new Microsoft.Xna.Framework.Rectangle(0, 256, 60, 60),
            x,
            y,
            width,
            height,
            Color.White,
            1f,
            drawShadow: false);
        b.Draw(
            Game1.menuTexture,
            new Microsoft.Xna.Framework.Rectangle(x + 12, y + height, width - 24, 4),
            new Microsoft.Xna.Framework.Rectangle(44, 300, 4, 4),
            Color.White);
    }

    /// <summary>
    /// Before a chest opens, an eligible player storage chest has its automatic storage
    /// repartitioned, and a COS delivery package is opened by the store instead of vanilla.
    /// Activity checks go straight to vanilla.
    /// </summary>
    private static bool BeforeChestCheckForAction(Chest __instance, Farmer who, bool justCheckingForActivity, ref bool __result)
    {
        var isCosPackage = false;
        try
        {
            if (ServiceHub.Active is not { } services || justCheckingForActivity)
            {
                return true;
            }

            if (StorageBagStorageScope.IsEligiblePlayerStorageChest(__instance))
            {
                services.Store.RepartitionAutomaticStorage(
                    __instance,
                    StorageBagStorageStrength.EffectiveValue);
            }

            isCosPackage = StoreService.IsCosDeliveryPackage(__instance);
            if (isCosPackage && services.Store.TryOpenCosDeliveryPackage(__instance, who))
            {
                __result = true;
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            LogPatchError(nameof(BeforeChestCheckForAction), ex);
            // isCosPackage is set before the package open attempt, so a failure there still blocks
            // vanilla.
            if (isCosPackage)
            {
                // Never let vanilla open a COS package's cargo when the package flow failed.
                __result = true;
                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// Eligible player storage chests repartition, convert items for the fridge when needed, and
    /// add through vanilla inside an automatic-storage scope that the finalizer disposes. Elsewhere
    /// a storage bag is released member by member into the chest within its capacity, with a
    /// refrigeration converter for fridges, and vanilla is skipped. Other items bound for a fridge
    /// are swapped for a refrigerated version when one exists. HarmonyArgument(0) binds the item by
    /// position.
    /// </summary>
    private static bool BeforeChestAddItem(Chest __instance, [HarmonyArgument(0)] ref Item? item, ref Item? __result, out IDisposable? __state)
    {
        __state = null;

        try
        {
            if (ServiceHub.Active is not { } storageServices)
            {
                return true;
            }

            if (StorageBagStorageScope.IsEligiblePlayerStorageChest(__instance))
            {
                storageServices.Store.RepartitionAutomaticStorage(
                    __instance,
                    StorageBagStorageStrength.EffectiveValue);
                if (__instance.fridge.Value)
                {
                    item = storageServices.Store.PrepareItemForRefrigeratedAutomaticStorage(item);
                }

                __state = StorageBagStorageScope.EnterAutomaticStorageInventory(__instance.GetItemsForPlayer());
                return true;
            }

            if (StoreService.IsStorageBag(item))
            {
                // The converter keeps the raw item whenever no refrigerated version is produced.
                __result = storageServices.Store.ReleaseCompositeIntoInventoryList(
                    item!,
                    __instance.GetItemsForPlayer(),
                    __instance.GetActualCapacity(),
                    __instance.fridge.Value
                        ? raw => storageServices.Store.TryCreateRefrigeratedItem(raw, out var refrigerated) && refrigerated is not null ? refrigerated : raw
                        : null);
                return false;
            }

            if (__instance.fridge.Value && storageServices.Store.TryCreateRefrigeratedItem(item, out var refrigeratedStored) && refrigeratedStored is not null)
            {
                item = refrigeratedStored;
            }

            return true;
        }
        catch (Exception ex)
        {
            LogPatchError(nameof(BeforeChestAddItem), ex);
            return true;
        }
    }

    /// <summary>
    /// Backpack lists only normalize expired items before vanilla adds. A list owned by the active
    /// storage chest repartitions, refrigerates for fridges and adds inside an automatic-storage
    /// scope. A storage bag going into any other list is released member by member, and vanilla is
    /// skipped.
    /// </summary>
    private static bool BeforeUtilityAddItemToInventoryList(
        ref Item? i,
        IList<Item> list,
        int listMaxSpace,
        ref Item? __result,
        out IDisposable? __state)
    {
        __state = null;

        try
        {
            if (ServiceHub.Active is not { } services)
            {
                return true;
            }

            if (StorageBagStorageScope.IsBackpackInventory(list))
            {
                services.Store.NormalizeExpiredInventoryItems(list, ref i);
                return true;
            }

            if (StorageBagStorageScope.TryGetActivePlayerStorageChest(
                list,
                out var storageChest)
                && storageChest is not null)
            {
                services.Store.RepartitionAutomaticStorage(
                    storageChest,
                    StorageBagStorageStrength.EffectiveValue);
                if (storageChest.fridge.Value)
                {
                    i = services.Store.PrepareItemForRefrigeratedAutomaticStorage(i);
                }

                __state = StorageBagStorageScope.EnterAutomaticStorageInventory(list);
                return true;
            }

            if (!StoreService.IsStorageBag(i))
            {
                return true;
            }

            // A negative listMaxSpace is treated as unlimited space.
            __result = services.Store.ReleaseCompositeIntoInventoryList(
                i!,
                list,
                listMaxSpace < 0 ? int.MaxValue : listMaxSpace);
            return false;
        }
        catch (Exception ex)
        {
            LogPatchError(nameof(BeforeUtilityAddItemToInventoryList), ex);
            return true;
        }
    }

    /// <summary>
    /// Same routing as the list variant, but a released storage bag goes into the given slot
    /// position and the menu's onAddFunction callback is passed along.
    /// </summary>
    private static bool BeforeUtilityAddItemToInventoryAt(
        ref Item? item,
        int position,
        IList<Item> items,
        [HarmonyArgument(3)] ItemGrabMenu.behaviorOnItemSelect? onAddFunction,
        ref Item? __result,
        out IDisposable? __state)
    {
        __state = null;

        try
        {
            if (ServiceHub.Active is not { } services)
            {
                return true;
            }

            if (StorageBagStorageScope.IsBackpackInventory(items))
            {
                services.Store.NormalizeExpiredInventoryItems(items, ref item);
                return true;
            }

            if (StorageBagStorageScope.TryGetActivePlayerStorageChest(
                items,
                out var storageChest)
                && storageChest is not null)
            {
                services.Store.RepartitionAutomaticStorage(
                    storageChest,
                    StorageBagStorageStrength.EffectiveValue);
                if (storageChest.fridge.Value)
                {
                    item = services.Store.PrepareItemForRefrigeratedAutomaticStorage(item);
                }

                __state = StorageBagStorageScope.EnterAutomaticStorageInventory(items);
                return true;
            }

            if (!StoreService.IsStorageBag(item))
            {
                return true;
            }

            __result = services.Store.ReleaseCompositeIntoInventorySlot(
                item!,
                position,
                items,
                onAddFunction);
            return false;
        }
        catch (Exception ex)
        {
            LogPatchError(nameof(BeforeUtilityAddItemToInventoryAt), ex);
            return true;
        }
    }

    /// <summary>
    /// Shared finalizer for the three inventory-add hooks: disposes any scope their prefix opened,
    /// even when the add throws.
    /// </summary>
    private static Exception? FinishAutomaticStorageInventory(IDisposable? __state, Exception? __exception)
    {
        __state?.Dispose();
        return __exception;
    }

    /// <summary>
    /// Runs COS NPC interactions in order: takeout delivery, spatula employee interaction, runtime
    /// employee gift or dialogue, contract offer, opening poster, runtime customer gift or
    /// dialogue. Runtime employees and runtime customers never reach vanilla, even when their
    /// handler returns false. The gift path is chosen when the player holds an object and is not
    /// riding a horse.
    /// </summary>
    private static bool BeforeNpcCheckAction(NPC __instance, Farmer who, GameLocation l, ref bool __result)
    {
        try
        {
            if (ServiceHub.Active is not { } services)
            {
                return true;
            }

            if (services.Takeout.TryDeliverToNpc(__instance, who))
            {
                __result = true;
                return false;
            }

            if (KitchenFurnitureService.IsSpatula(who.CurrentItem)
                && services.Employees.TryHandleSpatulaEmployeeInteraction(__instance, who, l))
            {
                __result = true;
                return false;
            }

            if (services.Employees.IsEmployeeRuntimeNpc(__instance))
            {
                __result = who.ActiveObject is not null && !who.isRidingHorse()
                    ? services.Employees.TryHandleRuntimeEmployeeGift(__instance, who, l)
                    : services.Employees.TryHandleRuntimeEmployeeDialogue(__instance, who, l);
                return false;
            }

            if (services.Employees.TryOfferContract(__instance, who, l))
            {
                __result = true;
                return false;
            }

            if (StoreService.IsOpeningPosterItem(who.ActiveObject)
                && services.Store.TryShowOpeningPosterToNpc(__instance, who))
            {
                __result = true;
                return false;
            }

            if (IsCosRuntimeNpc(__instance))
            {
                // The gift branch also requires the customer name prefix, so a COS_EMP_ NPC that
                // is not an employee runtime NPC always gets dialogue.
                __result = who.ActiveObject is not null && !who.isRidingHorse()
                    && __instance.Name.StartsWith("COS_NPC_", StringComparison.OrdinalIgnoreCase)
                    ? services.Customers.TryHandleRuntimeCustomerGift(__instance, who, l)
                    : services.Customers.TryHandleRuntimeCustomerDialogue(__instance, who, l);
                return false;
            }
        }
        catch (Exception ex)
        {
            LogPatchError(nameof(BeforeNpcCheckAction), ex);
        }

        return true;
    }

    /// <summary>
    /// Hat and invitation bubble are drawn in separate try blocks so one failing does not hide the
    /// other; the second logs under its own key and is throttled separately.
    /// </summary>
    private static void AfterNpcDraw(NPC __instance, SpriteBatch b, float alpha)
    {
        try
        {
            ServiceHub.Active?.Employees.TryDrawEmployeeHat(__instance, b, alpha);
        }
        catch (Exception ex)
        {
            LogPatchError(nameof(AfterNpcDraw), ex);
        }

        try
        {
            ServiceHub.Active?.Customers.TryDrawInvitationSeenBubble(__instance, b, alpha);
        }
        catch (Exception ex)
        {
            LogPatchError(nameof(AfterNpcDraw) + ".InvitationSeenBubble", ex);
        }
    }

    /// <summary>
    /// Replaces a null end-of-route behavior name with an empty string for COS_EMP_ NPCs before
    /// vanilla loads it.
    /// </summary>
    private static void BeforeNpcLoadEndOfRouteBehavior(NPC __instance, ref string? name)
    {
        try
        {
            if (name is null && __instance.Name.StartsWith("COS_EMP_", StringComparison.OrdinalIgnoreCase))
            {
                name = string.Empty;
            }
        }
        catch (Exception ex)
        {
            LogPatchError(nameof(BeforeNpcLoadEndOfRouteBehavior), ex);
        }
    }

    /// <summary>
    /// Decides whether an NPC takes the held object. Takeout bags: a probe asks whether delivery is
    /// possible, otherwise delivery is attempted. Employee contracts: probe true, otherwise offer.
    /// Runtime employees and COS_NPC_ customers: probe true, otherwise gift handling. Other NPCs
    /// use vanilla.
    /// </summary>
    private static bool BeforeNpcTryToReceiveActiveObject(NPC __instance, Farmer who, bool probe, ref bool __result)
    {
        try
        {
            if (ServiceHub.Active is not { } services)
            {
                return true;
            }

            if (StoreService.IsTakeoutBag(who.ActiveObject))
            {
                __result = probe
                    ? services.Takeout.CanDeliverToNpc(__instance, who)
                    : services.Takeout.TryDeliverToNpc(__instance, who);
                return false;
            }

            // On farmhands, the && binds before ||: a contract is refused only when progression is
            // not shared, while COS_NPC_ customers are refused always.
            if (!Context.IsMainPlayer)
            {
                if (who.CurrentItem?.QualifiedItemId == "(O)bratelio.COS.EmployeeContract"
                    && !services.ProgressScopes.UsesSharedProgression
                    || __instance.Name.StartsWith("COS_NPC_", StringComparison.OrdinalIgnoreCase))
                {
                    __result = false;
                    return false;
                }
            }

            if (who.CurrentItem?.QualifiedItemId == "(O)bratelio.COS.EmployeeContract")
            {
                __result = probe || services.Employees.TryOfferContract(__instance, who, __instance.currentLocation ?? Game1.currentLocation);
                return false;
            }

            if (services.Employees.IsEmployeeRuntimeNpc(__instance))
            {
                __result = probe
                    || services.Employees.TryHandleRuntimeEmployeeGift(
                        __instance,
                        who,
                        __instance.currentLocation ?? Game1.currentLocation);
                return false;
            }

            if (!__instance.Name.StartsWith("COS_NPC_", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            __result = probe
                || services.Customers.TryHandleRuntimeCustomerGift(
                    __instance,
                    who,
                    __instance.currentLocation ?? Game1.currentLocation);
            return false;
        }
        catch (Exception ex)
        {
            LogPatchError(nameof(BeforeNpcTryToReceiveActiveObject), ex);
            return true;
        }
    }

    /// <summary>
    /// Gift receipt for COS customers and runtime employees only. Farmhands skip vanilla without
    /// applying a gift; the host runs the direct handler and falls back to vanilla only when that
    /// handler returns false.
    /// </summary>
    private static bool BeforeNpcReceiveGift(
        NPC __instance,
        StardewValley.Object o,
        Farmer giver,
        bool updateGiftLimitInfo,
        float friendshipChangeMultiplier,
        bool showResponse)
    {
        try
        {
            if (ServiceHub.Active is not { } services
                || (!__instance.Name.StartsWith("COS_NPC_", StringComparison.OrdinalIgnoreCase)
                    && !services.Employees.IsEmployeeRuntimeNpc(__instance)))
            {
                return true;
            }

            if (!Context.IsMainPlayer)
            {
                return false;
            }

            if (services.Employees.IsEmployeeRuntimeNpc(__instance))
            {
                return !services.Employees.TryReceiveRuntimeEmployeeGiftDirect(__instance, o, giver, updateGiftLimitInfo, friendshipChangeMultiplier, showResponse);
            }

            return !services.Customers.TryReceiveRuntimeCustomerGiftDirect(__instance, o, giver, updateGiftLimitInfo, friendshipChangeMultiplier, showResponse);
        }
        catch (Exception ex)
        {
            LogPatchError(nameof(BeforeNpcReceiveGift), ex);
            return true;
        }
    }

    /// <summary>
    /// For COS runtime NPCs whose portrait asset name starts with Portraits and contains a COS
    /// prefix, a vanilla portrait is loaded in its place and success is reported with an empty
    /// error, with the portrait marked overridden. Other portrait loads use vanilla.
    /// </summary>
    private static bool BeforeNpcTryLoadPortraits(NPC __instance, string assetName, ref string? error, ref bool __result)
    {
        try
        {
            if (!IsCosRuntimeNpc(__instance)
                || !assetName.StartsWith("Portraits", StringComparison.OrdinalIgnoreCase)
                || (!assetName.Contains("COS_NPC_", StringComparison.OrdinalIgnoreCase)
                    && !assetName.Contains("COS_EMP_", StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }

            try
            {
                __instance.Portrait = Game1.content.Load<Texture2D>("Portraits\\Alex");
            }
            catch
            {
                // Keep the customer's existing portrait state if even Alex is unavailable.
            }

            __instance.portraitOverridden = true;
            error = "";
            __result = true;
            return false;
        }
        catch (Exception ex)
        {
            LogPatchError(nameof(BeforeNpcTryLoadPortraits), ex);
            return true;
        }
    }

    /// <summary>
    /// Name-prefix checks, case-insensitive: runtime NPCs are customers (COS_NPC_) or employees
    /// (COS_EMP_).
    /// </summary>
    private static bool IsCosRuntimeNpc(NPC npc)
        => IsCosCustomerNpc(npc) || npc.Name.StartsWith("COS_EMP_", StringComparison.OrdinalIgnoreCase);

    private static bool IsCosCustomerNpc(NPC npc)
        => npc.Name.StartsWith("COS_NPC_", StringComparison.OrdinalIgnoreCase);

    private static bool IsCosEmployeeNpc(NPC npc)
        => npc.Name.StartsWith("COS_EMP_", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True only when the employee currently overlaps at least one other employee, the target
    /// rectangle touches no farmer, and every character the target touches is one of those
    /// already-overlapping employees. Example: A overlaps B now; moving deeper into B is allowed,
    /// moving into C, which A does not overlap yet, is not. With no current overlap it returns
    /// false.
    /// </summary>
    private static bool CanCosEmployeeEscapeCurrentOverlap(
        GameLocation location,
        Microsoft.Xna.Framework.Rectangle position,
        NPC employee)
    {
        var currentBounds = employee.GetBoundingBox();
        var overlappingEmployees = location.characters
            .Where(other => other is not null
                && !ReferenceEquals(other, employee)
                && IsCosEmployeeNpc(other)
                && currentBounds.Intersects(other.GetBoundingBox()))
            .ToList();
        if (overlappingEmployees.Count == 0
            || location.farmers.Any(farmer => position.Intersects(farmer.GetBoundingBox())))
        {
            return false;
        }

        foreach (var other in location.characters)
        {
            if (other is null
                || ReferenceEquals(other, employee)
                || !position.Intersects(other.GetBoundingBox()))
            {
                continue;
            }

            if (!IsCosEmployeeNpc(other)
                || !overlappingEmployees.Any(overlapping => ReferenceEquals(overlapping, other)))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// True when the target rectangle touches any farmer or any character other than this customer
    /// that is not a COS customer.
    /// </summary>
    private static bool HasNonCustomerCharacterCollision(GameLocation location, Microsoft.Xna.Framework.Rectangle position, NPC customer)
    {
        // Players and non-customer characters are real blockers.
        if (location.farmers.Any(farmer => position.Intersects(farmer.GetBoundingBox())))
        {
            return true;
        }

        return location.characters.Any(other => other is not null
            && !ReferenceEquals(other, customer)
            && !IsCosCustomerNpc(other)
            && position.Intersects(other.GetBoundingBox()));
    }

    /// <summary>
    /// Farmhand-only: for COS runtime NPCs flagged SimpleNonVillagerNPC, the flag is cleared for
    /// the vanilla update and __state records that, so the postfix can set it back. Facing is
    /// recomputed from motion first.
    /// </summary>
    private static void BeforeCharacterUpdateSlaveAnimation(Character __instance, ref bool __state)
    {
        __state = false;
        if (!Context.IsMainPlayer
            && __instance is NPC npc
            && IsCosRuntimeNpc(npc)
            && npc.SimpleNonVillagerNPC)
        {
            __state = true;
            npc.SimpleNonVillagerNPC = false;

            // Keep the visible walk cycle, but derive the down/right/up/left cardinal
            // facing from observed movement instead of pathfinding endpointDirection.
            UpdateClientRuntimeNpcFacingDirection(npc);
        }
    }

    /// <summary>
    /// Infers facing from position change between calls. The first sample, or one after a location
    /// change, is only recorded. Movement below 0.5 pixels or while not moving changes nothing, but
    /// the last position is still updated. The larger axis wins, ties going horizontal. Example:
    /// movement (-2, 1) faces left; (0.3, 0.3) has squared length 0.18 and is ignored.
    /// </summary>
    private static void UpdateClientRuntimeNpcFacingDirection(NPC npc)
    {
        var state = clientRuntimeNpcAnimationStates.GetOrCreateValue(npc);
        var position = npc.Position;
        var locationName = npc.currentLocation?.NameOrUniqueName ?? string.Empty;
        if (!state.Initialized || !state.LocationName.Equals(locationName, StringComparison.OrdinalIgnoreCase))
        {
            state.Initialized = true;
            state.LastPosition = position;
            state.LocationName = locationName;
            return;
        }

        var movement = position - state.LastPosition;
        state.LastPosition = position;
        if (!npc.isMoving() || movement.LengthSquared() < ClientRuntimeNpcFacingMinMovementSquared)
        {
            return;
        }

        var facingDirection = Math.Abs(movement.X) >= Math.Abs(movement.Y)
            ? movement.X >= 0f ? Game1.right : Game1.left
            : movement.Y >= 0f ? Game1.down : Game1.up;
        npc.faceDirection(facingDirection);
    }

    /// <summary>
    /// Restores SimpleNonVillagerNPC only when the prefix cleared it.
    /// </summary>
    private static void AfterCharacterUpdateSlaveAnimation(Character __instance, bool __state)
    {
        if (__state && __instance is NPC npc && IsCosRuntimeNpc(npc))
        {
            npc.SimpleNonVillagerNPC = true;
        }
    }
}
