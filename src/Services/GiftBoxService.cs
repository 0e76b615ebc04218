/*
 * Runs the gift-box packaging counter and reads, builds and migrates the gift-box items it makes.
 * A placed counter keeps its progress as JSON in the shelf's custom flags. Players add three
 * ingredients one at a time, then use an empty takeout bag to start a 20-minute job. The job's
 * output goes onto the shelf slot at once and is released when the host's time update finds it
 * ready. The placed machine object is kept in step so it looks busy or ready. The same rule data
 * also feeds the game's machine rules and a Harmony postfix that lists multi-input recipes in
 * Lookup Anything.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Reflection.Emit;
using System.Text.Json;
using CommercializationOfStardewValley.Models;
using CommercializationOfStardewValley.UI;
using HarmonyLib;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Netcode;
using StardewModdingAPI;
using StardewValley;
using Object = StardewValley.Object;
using StardewValley.GameData.Machines;
using StardewValley.Menus;

namespace CommercializationOfStardewValley.Services;

public sealed class GiftBoxService
{
    /// <summary>
    /// Key in the shelf's CustomFlags under which the station's packaging state is stored as JSON.
    /// When the station is idle and empty, the key is removed rather than kept with an empty value.
    /// </summary>
    private const string PackagingStateFlag = "GiftBoxPackagingStateV1";
    private const string PackagingHudAsset = "assets/ui/gift_box/packaging_hud.png";
    private const string LookupAnythingModId = "Pathoschild.LookupAnything";
    private const string PackagingMachineQualifiedItemId = "(BC)bratelio.COS.QueueCounter1";
    private const string PackagingMachineRulePrefix = "bratelio.COS.GiftBox";
    private const int PackagingDurationMinutes = 20;
    private const int HudScale = 3;
    private const int HudSourceWidth = 79;
    private const int HudSourceHeight = 30;
    private const int HudVerticalOffset = 32;
    /// <summary>
    /// Slot areas in the HUD texture's own pixels. ScaleHudRectangle multiplies them by HudScale
    /// and offsets them by the panel's position, so (32, 6, 16, 16) becomes 48 by 48 screen pixels,
    /// 96 right of and 18 below the panel corner.
    /// </summary>
    private static readonly Rectangle[] HudSlotSources =
    {
        new(7, 6, 16, 16),
        new(32, 6, 16, 16),
        new(57, 6, 16, 16)
    };
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };

    private readonly ServiceHub services;
    private Texture2D? packagingHudTexture;
    private bool lookupAnythingPatchApplied;
    /// <summary>
    /// Static, so the failure warning for adding recipes is written once per process and not once
    /// per lookup or per service instance.
    /// </summary>
    private static bool lookupAnythingRecipeErrorLogged;
    /// <summary>
    /// Instance id of the counter whose HUD is open. An empty string means no HUD is open; CloseHud
    /// and GetActivePackagingCounter reset it.
    /// </summary>
    private string activePackagingShelfId = "";
    /// <summary>
    /// Raw packaging JSON last used to build cachedHudItems. Any write or close clears it so the
    /// next draw rebuilds the items.
    /// </summary>
    private string cachedHudState = "";
    private readonly Item?[] cachedHudItems = new Item?[3];

    public GiftBoxService(ServiceHub services)
    {
        this.services = services;
    }

    /// <summary>
    /// Only recipes with exactly one input become game machine rules, because each rule has one
    /// trigger with one required item or tag set. Recipes with more inputs reach Lookup Anything
    /// through AppendLookupAnythingRecipesCore. Rules are ordered by descending Priority and then
    /// by Id, and rules whose box type is unknown are skipped. Each recipe key is the rule prefix
    /// followed by ".RuleId.RecipeId", so rule Basic with recipe A gives the prefix plus
    /// ".Basic.A".
    /// </summary>
    public void ApplyMachineData(IDictionary<string, MachineData> machines)
    {
        var rules = new List<MachineOutputRule>();
        foreach (GiftBoxRuleDef rule in services.Data.GiftBoxRules.Values.OrderByDescending(rule => rule.Priority).ThenBy(rule => rule.Id, StringComparer.OrdinalIgnoreCase))
        {
            if (!services.Data.GiftBoxTypes.TryGetValue(rule.BoxTypeId, out GiftBoxTypeDef? type) || type is null)
            {
                continue;
            }

            foreach (GiftBoxMachineRecipeDef recipe in rule.MachineRecipes.Where(recipe => recipe.Inputs.Length == 1).OrderBy(recipe => recipe.Id, StringComparer.OrdinalIgnoreCase))
            {
                GiftBoxMachineIngredientDef ingredient = recipe.Inputs[0];
                string recipeKey = GetMachineRecipeKey(rule, recipe);
                rules.Add(new MachineOutputRule
                {
                    Id = recipeKey,
                    Triggers = new List<MachineOutputTriggerRule>
                    {
                        new()
                        {
                            Id = recipeKey + ".Input",
                            Trigger = MachineOutputTrigger.ItemPlacedInMachine,
                            RequiredItemId = string.IsNullOrWhiteSpace(ingredient.ItemId) ? null : ingredient.ItemId,
                            RequiredTags = ingredient.ContextTags.ToList(),
                            RequiredCount = ingredient.Count
                        }
                    },
                    UseFirstValidOutput = true,
                    OutputItem = new List<MachineItemOutput>
                    {
                        new()
                        {
                            Id = recipeKey + ".Output",
                            ItemId = type.QualifiedItemId,
                            ObjectDisplayName = I18n.Get(rule.DisplayNameKey),
                            MinStack = 1,
                            MaxStack = 1
                        }
                    },
                    MinutesUntilReady = PackagingDurationMinutes
                });
            }
        }
        // Assigning the entry replaces any machine data already present for the counter item.
        // Every output rule shares one takeout bag as an extra consumed item, and the custom field
        // marks this machine as the packaging machine.
        machines[PackagingMachineQualifiedItemId] = new MachineData
        {
            HasInput = true,
            HasOutput = true,
            OutputRules = rules,
            AdditionalConsumedItems = new List<MachineItemAdditionalConsumedItems>
            {
                new()
                {
                    ItemId = "(O)bratelio.COS.TakeoutBag",
                    RequiredCount = 1
                }
            },
            AllowLoadWhenFull = false,
            WobbleWhileWorking = true,
            ShowNextIndexWhileWorking = false,
            ShowNextIndexWhenReady = false,
            AllowFairyDust = false,
            OnlyCompleteOvernight = false,
            CustomFields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["bratelio.COS/PackagingMachine"] = "true"
            }
        };
    }

    /// <summary>
    /// Patches Lookup Anything's recipe parser once. It returns quietly if the mod isn't loaded, if
    /// the patch is already in place, or if no instance method named GetRecipes returning an array
    /// is found. The assembly and type are located by name through reflection, since they aren't
    /// referenced at build time. On any exception a warning is logged and
    /// lookupAnythingPatchApplied stays false, so a later call tries again.
    /// </summary>
    public void RegisterLookupAnythingIntegration()
    {
        if (lookupAnythingPatchApplied || !services.Helper.ModRegistry.IsLoaded(LookupAnythingModId))
        {
            return;
        }

        try
        {
            Assembly? lookupAnythingAssembly = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(candidate => candidate.GetName().Name?.Equals("LookupAnything", StringComparison.OrdinalIgnoreCase) == true);
            Type? dataParserType = lookupAnythingAssembly?.GetType("Pathoschild.Stardew.LookupAnything.DataParser", throwOnError: false);
            MethodInfo? target = dataParserType?.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                .FirstOrDefault(method => method.Name.Equals("GetRecipes", StringComparison.Ordinal)
                    && method.ReturnType.IsArray);
            if (target is null)
            {
                return;
            }

            // The Harmony id is derived from the manifest's unique id so this patch can be told
            // apart from other patches on the same method.
            var harmony = new Harmony(services.Manifest.UniqueID + ".LookupAnything");
            harmony.Patch(
                original: target,
                postfix: new HarmonyMethod(typeof(GiftBoxService), nameof(CreateLookupAnythingPostfix)));
            lookupAnythingPatchApplied = true;
        }
        catch (Exception ex)
        {
            services.Monitor.Log($"COS couldn't register Lookup Anything gift-box recipes: {ex}", LogLevel.Warn);
        }
    }

    /// <summary>
    /// Builds the postfix at run time for the patched original method. The element type of the
    /// returned array lives in the other mod's assembly, so the by-ref __result parameter has to
    /// use that exact array type. The emitted body loads the reference, reads the current array,
    /// passes it to AppendLookupAnythingRecipes and casts the returned Array back to the original
    /// array type. It then stores that array through the reference, which replaces the method's
    /// result.
    /// </summary>
    private static DynamicMethod CreateLookupAnythingPostfix(MethodBase original)
    {
        if (original is not MethodInfo method || !method.ReturnType.IsArray)
        {
            throw new InvalidOperationException("Lookup Anything GetRecipes must return an array.");
        }

        Type arrayType = method.ReturnType;
        var wrapper = new DynamicMethod(
            "COS_AfterLookupAnythingGetRecipes",
            typeof(void),
            new[] { arrayType.MakeByRefType() },
            typeof(GiftBoxService).Module,
            skipVisibility: true);
        // Harmony binds parameters by name, and "__result" makes it pass the original return value
        // by reference.
        wrapper.DefineParameter(1, ParameterAttributes.None, "__result");

        ILGenerator generator = wrapper.GetILGenerator();
        MethodInfo append = AccessTools.Method(
            typeof(GiftBoxService),
            nameof(AppendLookupAnythingRecipes))
            ?? throw new MissingMethodException(typeof(GiftBoxService).FullName, nameof(AppendLookupAnythingRecipes));

        generator.Emit(OpCodes.Ldarg_0);
        // The reference is duplicated so one copy is still on the stack for the final Stind_Ref
        // after the call has used the other.
        generator.Emit(OpCodes.Dup);
        generator.Emit(OpCodes.Ldind_Ref);
        generator.Emit(OpCodes.Call, append);
        generator.Emit(OpCodes.Castclass, arrayType);
        generator.Emit(OpCodes.Stind_Ref);
        generator.Emit(OpCodes.Ret);
        return wrapper;
    }

    /// <summary>
    /// Marks the counter as the active HUD target before running an "interact" command with
    /// feedback on. It returns true for any packaging counter, whatever the command's outcome, and
    /// false for every other shelf.
    /// </summary>
    public bool TryHandleCounterAction(ShelfState counter, Farmer who)
    {
        if (!IsPackagingCounter(counter))
        {
            return false;
        }

        activePackagingShelfId = counter.InstanceId;
        TryApplyPackagingCommand(counter, who, "interact", -1, showFeedback: true, out _);
        return true;
    }

    /// <summary>
    /// Command handler for the packaging counter. Only "take-slot" and "interact" are accepted; any
    /// other action returns false. An interact works through these steps in order: an active job
    /// only refreshes the machine, a filled output slot hands one unit to the player, an empty hand
    /// opens the HUD, fewer than three ingredients adds the held item, and otherwise the held empty
    /// takeout bag starts packaging. messageKey is always set, starting from the invalid-ingredient
    /// key.
    /// </summary>
    public bool TryApplyPackagingCommand(ShelfState counter, Farmer who, string action, int slotIndex, bool showFeedback, out string messageKey)
    {
        messageKey = "gift_box.packaging.invalid_ingredient";
        if (!IsPackagingCounter(counter))
        {
            return false;
        }

        if (action.Equals("take-slot", StringComparison.OrdinalIgnoreCase))
        {
            return TryReturnIngredient(counter, who, slotIndex, showFeedback, out messageKey);
        }

        if (!action.Equals("interact", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        GiftBoxPackagingStationState state = ReadPackagingState(counter);
        // While packing, the output slot is refilled if it is empty and the machine is refreshed.
        // The HUD closes and nothing can be added or taken until TryCompletePackaging clears the
        // state.
        if (state.IsPacking)
        {
            EnsurePackagingOutput(counter, state);
            SyncPackagingMachineState(counter, state);
            CloseHud(counter.InstanceId);
            messageKey = "gift_box.packaging.processing";
            if (showFeedback)
            {
                ShowFeedback(messageKey, error: false);
            }
            return true;
        }

        // The output sits in the shelf slot during packing as well, but the IsPacking check above
        // runs first. This branch therefore only hands out a finished box.
        ShelfSlotState output = services.Store.GetShelfSlot(counter);
        if (output.Quantity > 0)
        {
            int oldQuantity = output.Quantity;
            services.Store.TryReturnOneFromShelfToPlayer(counter, null, who);
            // Success is judged by comparing quantities before and after, because the return
            // call's own result is not used. A full inventory leaves the quantity unchanged and
            // reports inventory_full.
            bool change = services.Store.GetShelfSlot(counter).Quantity < oldQuantity;
            messageKey = change ? "gift_box.packaging.output_taken" : "delivery.inventory_full";
            if (change)
            {
                ResetPackagingMachineState(counter);
                CloseHud(counter.InstanceId);
            }
            return change;
        }

        Item? held = who.ActiveItem;
        if (held is null)
        {
            // Only the local player's interaction opens the HUD, since the HUD state is per
            // client.
            if (ReferenceEquals(who, Game1.player))
            {
                activePackagingShelfId = counter.InstanceId;
            }
            Game1.playSound("smallSelect");
            messageKey = "gift_box.packaging.opened";
            return true;
        }

        if (state.Ingredients.Count < 3)
        {
            // A takeout bag is accepted only as the fourth use, after three ingredients are in.
            // Holding one earlier reports that three items are needed.
            if (StoreService.IsTakeoutBag(held))
            {
                messageKey = "gift_box.packaging.need_three_items";
                if (showFeedback)
                {
                    ShowFeedback(messageKey, error: true);
                }
                return false;
            }

            // Ingredients must resolve to a store item definition, and gift boxes are refused so a
            // box can't be packed into another box.
            if (!services.Store.TryGetItemDefFromItem(held, out CosItemDef? itemDef)
                || itemDef is null
                || IsGiftBox(held))
            {
                messageKey = "gift_box.packaging.invalid_ingredient";
                if (showFeedback)
                {
                    ShowFeedback(messageKey, error: true);
                }
                return false;
            }

            // The exact unit is captured before anything is consumed. If capture fails or the held
            // stack is already empty, the inventory and the state are left unchanged.
            StorageBagVariantSnapshot? take = services.Store.CaptureExactItemUnitSnapshots(held, 1).FirstOrDefault();
            if (take is null || !ConsumeOneHeldItem(who, held))
            {
                return false;
            }

            state.Ingredients.Add(StorageBagAlgorithms.Clone(take));
            WritePackagingState(counter, state);
            if (ReferenceEquals(who, Game1.player))
            {
                activePackagingShelfId = counter.InstanceId;
            }
            Game1.playSound("dwop");
            messageKey = "gift_box.packaging.item_added";
            if (showFeedback)
            {
                ShowFeedback(messageKey, error: false);
            }
            return true;
        }

        // With three ingredients loaded, only a takeout bag that holds no contents can start
        // packaging.
        if (!StoreService.IsTakeoutBag(held))
        {
            messageKey = "gift_box.packaging.need_bag";
            if (showFeedback)
            {
                ShowFeedback(messageKey, error: true);
            }
            return false;
        }

        if (StoreService.HasTakeoutBagContents(held))
        {
            messageKey = "gift_box.packaging.bag_must_be_empty";
            if (showFeedback)
            {
                ShowFeedback(messageKey, error: true);
            }
            return false;
        }

        // Ingredients are rebuilt from their snapshots. A snapshot that no longer creates an item
        // drops out, so the count check fails and the player gets the rule error or no_match.
        List<Item> ingredientItems = CreateSnapshotItems(state.Ingredients);
        string errorKey = "gift_box.packaging.no_match";
        if (ingredientItems.Count != 3
            || !TryCreateGiftBox(ingredientItems, out Item? result, out _, out errorKey)
            || result is null)
        {
            messageKey = string.IsNullOrWhiteSpace(errorKey) ? "gift_box.packaging.no_match" : errorKey;
            if (showFeedback)
            {
                ShowFeedback(messageKey, error: true);
            }
            return false;
        }

        // Order matters here. The bag snapshot is taken first, then the output is placed, then the
        // bag is consumed. If consuming fails, the placed output is discarded so no box exists
        // without a bag having been used.
        StorageBagVariantSnapshot? packaging = services.Store.CaptureExactItemUnitSnapshots(held, 1).FirstOrDefault();
        if (packaging is null)
        {
            return false;
        }
        if (!services.Store.TryPlaceGeneratedGiftBoxOutput(counter, result))
        {
            messageKey = "gift_box.packaging.missing_item";
            if (showFeedback)
            {
                ShowFeedback(messageKey, error: true);
            }
            return false;
        }

        if (!ConsumeOneHeldItem(who, held))
        {
            services.Store.DiscardGeneratedGiftBoxOutput(counter, persist: true);
            return false;
        }

        // Packaging state records the bag so it can be returned if the station is removed. It also
        // records the output snapshot used to rebuild the slot and the ready time.
        // Utility.ModifyTime adds minutes in the game's HHMM clock, so 1350 plus 20 gives 1410.
        state.PackagingBag = StorageBagAlgorithms.Clone(packaging);
        state.PendingOutput = services.Store.CaptureExactItemSnapshot(result);
        state.ReadyDay = Game1.Date.TotalDays;
        state.ReadyTime = Utility.ModifyTime(Game1.timeOfDay, PackagingDurationMinutes);
        WritePackagingState(counter, state);
        SyncPackagingMachineState(counter, state);
        CloseHud(counter.InstanceId);
        Game1.playSound("Ship");
        messageKey = "gift_box.packaging.started";
        if (showFeedback)
        {
            ShowFeedback(messageKey, error: false);
        }
        return true;
    }

    /// <summary>
    /// Host-only periodic pass over every packaging counter in the save. The collection is copied
    /// with ToArray, so the loop doesn't rely on it staying unchanged while stations complete and
    /// persist. Each active job gets its output slot restored if needed. A station that doesn't
    /// complete has its machine object synced to the state read before the completion attempt.
    /// </summary>
    public void UpdatePackagingStations(int currentTime)
    {
        if (!Context.IsMainPlayer || !Context.IsWorldReady)
        {
            return;
        }

        foreach (ShelfState counter in services.Save.Current.Shelves.Where(IsPackagingCounter).ToArray())
        {
            GiftBoxPackagingStationState state = ReadPackagingState(counter);
            if (state.IsPacking)
            {
                EnsurePackagingOutput(counter, state);
            }
            if (!TryCompletePackaging(counter, Game1.Date.TotalDays, currentTime))
            {
                SyncPackagingMachineState(counter, state);
            }
        }
    }

    /// <summary>
    /// Runs one update at the current game time. UpdatePackagingStations repeats the host and
    /// world-ready checks itself.
    /// </summary>
    public void ReconcilePackagingStations()
    {
        if (Context.IsMainPlayer && Context.IsWorldReady)
        {
            UpdatePackagingStations(Game1.timeOfDay);
        }
    }

    /// <summary>
    /// Draws the ingredient panel above the active counter. Nothing is drawn while any menu is
    /// open. The HUD is closed instead of drawn once packing starts or an output is waiting. The
    /// texture loads on first use and is reloaded after InvalidateContentCaches.
    /// </summary>
    public void DrawPackagingHud(SpriteBatch b)
    {
        ShelfState? counter = GetActivePackagingCounter();
        if (counter is null || Game1.activeClickableMenu is not null)
        {
            return;
        }

        GiftBoxPackagingStationState state = ReadPackagingState(counter);
        if (state.IsPacking || services.Store.GetShelfSlot(counter).Quantity > 0)
        {
            CloseHud(counter.InstanceId);
            return;
        }

        packagingHudTexture ??= LocalizedUiTexture.Load(services, PackagingHudAsset);
        Rectangle panel = GetPackagingHudBounds(counter);
        b.Draw(packagingHudTexture, panel, Color.White);

        Item?[] items = GetCachedHudItems(counter, state);
        for (int i = 0; i < HudSlotSources.Length; i++)
        {
            Item? item = items[i];
            if (item is null)
            {
                continue;
            }
            Rectangle slot = ScaleHudRectangle(panel, HudSlotSources[i]);
            // Items are drawn 8 pixels up and left of the slot at 0.75 scale, with the stack count
            // hidden, because each slot holds a single unit.
            item.drawInMenu(
                b,
                new Vector2(slot.X - 8, slot.Y - 8),
                0.75f,
                1f,
                0.96f,
                StackDrawType.Hide,
                Color.White,
                drawShadow: true);
        }
    }

    /// <summary>
    /// Returns true for any click inside the panel, so the click is consumed even when it does
    /// nothing, for example during packing or on an empty slot. Clicks outside the panel, or with
    /// no active counter, return false. A click on a filled slot returns that ingredient through
    /// the "take-slot" command.
    /// </summary>
    public bool TryHandlePackagingHudClick(Point mouse)
    {
        ShelfState? counter = GetActivePackagingCounter();
        if (counter is null || Game1.activeClickableMenu is not null)
        {
            return false;
        }

        Rectangle panel = GetPackagingHudBounds(counter);
        if (!panel.Contains(mouse))
        {
            return false;
        }

        GiftBoxPackagingStationState state = ReadPackagingState(counter);
        if (state.IsPacking || services.Store.GetShelfSlot(counter).Quantity > 0)
        {
            return true;
        }

        for (int i = 0; i < HudSlotSources.Length; i++)
        {
            if (ScaleHudRectangle(panel, HudSlotSources[i]).Contains(mouse) && i < state.Ingredients.Count)
            {
                TryApplyPackagingCommand(counter, Game1.player, "take-slot", i, showFeedback: true, out _);
                break;
            }
        }
        return true;
    }

    /// <summary>
    /// Returns whether a HUD was open before this call.
    /// </summary>
    public bool TryClosePackagingHud()
    {
        if (string.IsNullOrWhiteSpace(activePackagingShelfId))
        {
            return false;
        }
        CloseHud(activePackagingShelfId);
        return true;
    }

    /// <summary>
    /// Cleans up when a packaging counter is removed. Each stored ingredient and the recorded bag
    /// are given back, going to the recipient's inventory or dropped as debris at the tile if the
    /// inventory is full. A pending output is discarded without persisting rather than handed out.
    /// The machine object is then cleared and the state flag removed.
    /// </summary>
    public void HandlePackagingStationRemoved(
        ShelfState counter,
        Object machine,
        Vector2 tile,
        GameLocation? location,
        Farmer recipient)
    {
        if (!IsPackagingCounter(counter))
        {
            return;
        }

        GiftBoxPackagingStationState state = ReadPackagingState(counter);
        if (state.IsPacking)
        {
            services.Store.DiscardGeneratedGiftBoxOutput(counter, persist: false);
        }
        foreach (StorageBagVariantSnapshot ingredient in state.Ingredients)
        {
            ReturnSnapshotToPlayerOrDebris(ingredient, tile, location, recipient);
        }
        if (state.PackagingBag is not null)
        {
            ReturnSnapshotToPlayerOrDebris(state.PackagingBag, tile, location, recipient);
        }

        ResetPackagingMachineState(machine);
        counter.CustomFlags.Remove(PackagingStateFlag);
        CloseHud(counter.InstanceId);
    }

    /// <summary>
    /// Drops the HUD texture and the cached slot items so both are rebuilt on the next draw.
    /// </summary>
    public void InvalidateContentCaches()
    {
        packagingHudTexture = null;
        cachedHudState = "";
        Array.Clear(cachedHudItems);
    }

    public void ResetRuntime()
    {
        activePackagingShelfId = "";
        InvalidateContentCaches();
    }

    /// <summary>
    /// Gives back the ingredient at slotIndex. This is refused while packing, while an output waits
    /// in the slot, or when the index is out of range. The entry is removed from the state only
    /// after the inventory accepts the restored unit, so a full inventory keeps the ingredient in
    /// its slot. Later ingredients then shift down one index.
    /// </summary>
    private bool TryReturnIngredient(ShelfState counter, Farmer who, int slotIndex, bool showFeedback, out string messageKey)
    {
        messageKey = "gift_box.packaging.invalid_ingredient";
        if (services.Store.GetShelfSlot(counter).Quantity > 0)
        {
            return false;
        }

        GiftBoxPackagingStationState state = ReadPackagingState(counter);
        if (state.IsPacking || slotIndex < 0 || slotIndex >= state.Ingredients.Count)
        {
            return false;
        }

        Item? restored = services.Store.CreateExactItemSnapshotItem(state.Ingredients[slotIndex]);
        if (restored is null)
        {
            return false;
        }
        restored.Stack = 1;
        Item? leftover = who.addItemToInventory(restored);
        if (leftover is not null)
        {
            messageKey = "delivery.inventory_full";
            if (showFeedback)
            {
                ShowFeedback(messageKey, error: true);
            }
            return false;
        }

        state.Ingredients.RemoveAt(slotIndex);
        WritePackagingState(counter, state);
        Game1.playSound("dwop");
        messageKey = "gift_box.packaging.item_taken";
        if (showFeedback)
        {
            ShowFeedback(messageKey, error: false);
        }
        return true;
    }

    /// <summary>
    /// Finishes a job once it is packing, ready by the timing helper, and holds a pending output.
    /// The slot must hold the output before the state is cleared; if placement fails, the state
    /// stays as it is and the next update tries again. After clearing, syncing with an empty state
    /// makes the machine show the slot's box as ready. The sound and message play only for a player
    /// in the counter's location.
    /// </summary>
    private bool TryCompletePackaging(ShelfState counter, int currentDay, int currentTime)
    {
        GiftBoxPackagingStationState state = ReadPackagingState(counter);
        if (!state.IsPacking
            || !GiftBoxPackagingTimingAlgorithms.IsReady(currentDay, currentTime, state.ReadyDay, state.ReadyTime)
            || state.PendingOutput is null)
        {
            return false;
        }

        // This item is built only for its display name in the success message. The slot's output
        // comes from EnsurePackagingOutput.
        Item? output = services.Store.CreateExactItemSnapshotItem(state.PendingOutput);
        if (output is null)
        {
            return false;
        }
        output.Stack = 1;

        if (!EnsurePackagingOutput(counter, state))
        {
            return false;
        }

        counter.CustomFlags.Remove(PackagingStateFlag);
        services.Store.PersistShelfState(counter);
        SyncPackagingMachineState(counter, new GiftBoxPackagingStationState());
        cachedHudState = "";
        Array.Clear(cachedHudItems);
        CloseHud(counter.InstanceId);
        if (Game1.currentLocation?.NameOrUniqueName.Equals(counter.LocationName, StringComparison.OrdinalIgnoreCase) == true)
        {
            Game1.playSound("reward");
            Game1.addHUDMessage(new HUDMessage(I18n.Get("gift_box.packaging.success", new { itemName = output.DisplayName }), HUDMessage.newQuest_type));
        }
        return true;
    }

    /// <summary>
    /// Returns true whenever the slot already has something, without checking what it is. Otherwise
    /// it rebuilds one unit from PendingOutput and places it, which returns false when the station
    /// isn't packing or the snapshot can't be turned into an item.
    /// </summary>
    private bool EnsurePackagingOutput(ShelfState counter, GiftBoxPackagingStationState state)
    {
        if (services.Store.GetShelfSlot(counter).Quantity > 0)
        {
            return true;
        }
        if (!state.IsPacking || state.PendingOutput is null)
        {
            return false;
        }
        Item? output = services.Store.CreateExactItemSnapshotItem(state.PendingOutput);
        if (output is null)
        {
            return false;
        }
        output.Stack = 1;
        return services.Store.TryPlaceGeneratedGiftBoxOutput(counter, output);
    }

    /// <summary>
    /// Mirrors the packaging state onto the placed machine object so it looks busy or ready in the
    /// world. While packing it holds a copy of the pending output and counts down the remaining
    /// minutes, never less than 1, so only TryCompletePackaging can end a job. An output in the
    /// slot makes it ready to harvest. Otherwise it is reset.
    /// </summary>
    private void SyncPackagingMachineState(ShelfState counter, GiftBoxPackagingStationState state)
    {
        if (!services.Store.TryGetPlacedShelfObject(counter, out Object? machine) || machine is null)
        {
            return;
        }
        ShelfSlotState output = services.Store.GetShelfSlot(counter);
        if (state.IsPacking && state.PendingOutput is not null)
        {
            // Read before any field is changed, so the pulse below fires only when the machine was
            // not already showing a job.
            bool wasWorking = machine.MinutesUntilReady > 0
                && !machine.readyForHarvest.Value
                && machine.heldObject.Value is not null;
            if (machine.heldObject.Value is null)
            {
                if (services.Store.CreateExactItemSnapshotItem(state.PendingOutput) is Object pseudoOutput)
                {
                    pseudoOutput.Stack = 1;
                    machine.heldObject.Value = pseudoOutput;
                }
            }
            machine.MinutesUntilReady = Math.Max(1, GetRemainingMinutes(state));
            machine.readyForHarvest.Value = false;
            if (!wasWorking)
            {
                // Pulse only the operation that starts, not every save read
                // or machine refresh while this timer continues running.
                machine.scale.X = 5f;
            }
            return;
        }

        if (output.Quantity > 0)
        {
            if (machine.heldObject.Value is null)
            {
                if (services.Store.CreateGeneratedGiftBoxOutputItem(counter) is Object generatedOutput)
                {
                    generatedOutput.Stack = 1;
                    machine.heldObject.Value = generatedOutput;
                }
            }
            // readyForHarvest is set only if a held object could actually be created for the
            // slot's output.
            machine.MinutesUntilReady = 0;
            machine.readyForHarvest.Value = machine.heldObject.Value is not null;
            return;
        }

        ResetPackagingMachineState(machine);
    }

    private void ResetPackagingMachineState(ShelfState counter)
    {
        if (services.Store.TryGetPlacedShelfObject(counter, out Object? machine) && machine is not null)
        {
            ResetPackagingMachineState(machine);
        }
    }

    private static void ResetPackagingMachineState(Object machine)
    {
        machine.heldObject.Value = null;
        machine.MinutesUntilReady = 0;
        machine.readyForHarvest.Value = false;
    }

    /// <summary>
    /// Remaining minutes are counted only on the ready day; any other day gives 1. Times are HHMM,
    /// so 1350 becomes 13 × 60 + 50 = 830 and 1410 becomes 850, leaving 20 minutes. The result
    /// never falls below 1.
    /// </summary>
    private static int GetRemainingMinutes(GiftBoxPackagingStationState state)
    {
        if (state.ReadyDay != Game1.Date.TotalDays)
        {
            return 1;
        }

        int currentMinutes = (Game1.timeOfDay / 100 * 60) + (Game1.timeOfDay % 100);
        int readyMinutes = (state.ReadyTime / 100 * 60) + (state.ReadyTime % 100);
        return Math.Max(1, readyMinutes - currentMinutes);
    }

    /// <summary>
    /// Static entry called by the emitted postfix. With no active service hub, the recipe array is
    /// returned as it was.
    /// </summary>
    private static Array AppendLookupAnythingRecipes(Array recipes)
    {
        return ServiceHub.Active?.GiftBoxes.AppendLookupAnythingRecipesCore(recipes) ?? recipes;
    }

    /// <summary>
    /// Adds one Lookup Anything recipe for each gift-box machine recipe with more than one input,
    /// using the same rule and recipe order and keys as ApplyMachineData. Keys already in the array
    /// are skipped, so repeated calls don't duplicate entries. The model types are resolved from
    /// the recipe element type's own assembly. Constructors are picked only by parameter count. If
    /// anything is missing, the original array is returned, and exceptions are logged once.
    /// </summary>
    private Array AppendLookupAnythingRecipesCore(Array recipes)
    {
        try
        {
            Type? recipeType = recipes.GetType().GetElementType();
            Assembly? lookupAnythingAssembly = recipeType?.Assembly;
            Type? ingredientType = lookupAnythingAssembly?.GetType("Pathoschild.Stardew.LookupAnything.Framework.Models.RecipeIngredientModel");
            Type? recipeTypeType = lookupAnythingAssembly?.GetType("Pathoschild.Stardew.LookupAnything.Framework.Models.RecipeType");
            if (recipeType is null || ingredientType is null || recipeTypeType is null)
            {
                return recipes;
            }

            PropertyInfo? keyProperty = recipeType.GetProperty("Key", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            var existingKeys = recipes.Cast<object?>()
                .Where(recipe => recipe is not null)
                .Select(recipe => keyProperty?.GetValue(recipe) as string ?? "")
                .Where(key => !string.IsNullOrWhiteSpace(key))
                .ToHashSet(StringComparer.Ordinal);

            ConstructorInfo? ingredientConstructor = ingredientType.GetConstructors(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic)
                .FirstOrDefault(constructor => constructor.GetParameters().Length == 6);
            ConstructorInfo? recipeConstructor = recipeType.GetConstructors(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic)
                .FirstOrDefault(constructor => constructor.GetParameters().Length == 15);
            if (ingredientConstructor is null || recipeConstructor is null)
            {
                return recipes;
            }

            object machineInput = Enum.Parse(recipeTypeType, "MachineInput");
            List<(GiftBoxRuleDef Rule, GiftBoxMachineRecipeDef Recipe, string Key)> additions = services.Data.GiftBoxRules.Values
                .OrderByDescending(rule => rule.Priority)
                .ThenBy(rule => rule.Id, StringComparer.OrdinalIgnoreCase)
                .SelectMany(rule => rule.MachineRecipes
                    .Where(recipe => recipe.Inputs.Length > 1)
                    .OrderBy(recipe => recipe.Id, StringComparer.OrdinalIgnoreCase)
                    .Select(recipe => (Rule: rule, Recipe: recipe, Key: GetMachineRecipeKey(rule, recipe))))
                .Where(entry => !existingKeys.Contains(entry.Key))
                .ToList();
            if (additions.Count == 0)
            {
                return recipes;
            }

            // A new array of the original element type is needed because arrays can't grow.
            // Existing recipes keep their positions and the additions follow them.
            Array expanded = Array.CreateInstance(recipeType, recipes.Length + additions.Count);
            Array.Copy(recipes, expanded, recipes.Length);
            for (int i = 0; i < additions.Count; i++)
            {
                (GiftBoxRuleDef rule, GiftBoxMachineRecipeDef recipe, string key) = additions[i];
                expanded.SetValue(CreateLookupAnythingRecipe(
                    recipeConstructor,
                    ingredientConstructor,
                    ingredientType,
                    machineInput,
                    rule,
                    recipe,
                    key), recipes.Length + i);
            }
            return expanded;
        }
        catch (Exception ex)
        {
            if (!lookupAnythingRecipeErrorLogged)
            {
                lookupAnythingRecipeErrorLogged = true;
                services.Monitor.Log($"COS couldn't add multi-input gift-box recipes to Lookup Anything: {ex}", LogLevel.Warn);
            }
            return recipes;
        }
    }

    /// <summary>
    /// Builds one recipe object. Its ingredient list holds every recipe input plus one takeout bag
    /// at the end, matching the extra item the machine consumes. The 15 positional values must line
    /// up with the found constructor's parameter order. The output delegate looks up the rule id
    /// when it is called and goes through ServiceHub.Active, so it uses whichever service instance
    /// is active at that time.
    /// </summary>
    private object CreateLookupAnythingRecipe(
        ConstructorInfo recipeConstructor,
        ConstructorInfo ingredientConstructor,
        Type ingredientType,
        object machineInput,
        GiftBoxRuleDef rule,
        GiftBoxMachineRecipeDef recipe,
        string key)
    {
        Array ingredients = Array.CreateInstance(ingredientType, recipe.Inputs.Length + 1);
        for (int i = 0; i < recipe.Inputs.Length; i++)
        {
            GiftBoxMachineIngredientDef source = recipe.Inputs[i];
            ingredients.SetValue(CreateLookupAnythingIngredient(
                ingredientConstructor,
                machineInput,
                source.Count,
                source.ContextTags,
                source.ItemId), i);
        }
        ingredients.SetValue(CreateLookupAnythingIngredient(
            ingredientConstructor,
            machineInput,
            1,
            Array.Empty<string>(),
            "(O)bratelio.COS.TakeoutBag"), recipe.Inputs.Length);

        Func<Item?, Item?> output = _ => ServiceHub.Active?.GiftBoxes.CreateLookupAnythingOutput(rule.Id);
        Func<bool> isUnlocked = () => true;
        // An unknown box type gives an empty output id.
        string outputItemId = services.Data.GiftBoxTypes.GetValueOrDefault(rule.BoxTypeId)?.QualifiedItemId ?? "";
        return recipeConstructor.Invoke(new object?[]
        {
            key,
            machineInput,
            I18n.Get("shelf.queue_counter_1.name"),
            ingredients,
            0,
            output,
            isUnlocked,
            PackagingMachineQualifiedItemId,
            null,
            outputItemId,
            1,
            1,
            100m,
            null,
            Array.Empty<string>()
        });
    }

    private static object CreateLookupAnythingIngredient(
        ConstructorInfo constructor,
        object machineInput,
        int count,
        IReadOnlyList<string> contextTags,
        string? itemId)
    {
        return constructor.Invoke(new object?[]
        {
            machineInput,
            string.IsNullOrWhiteSpace(itemId) ? null : itemId,
            count,
            contextTags.ToArray(),
            null,
            null
        });
    }

    /// <summary>
    /// Builds a preview box for a rule. It carries the rule's name, type, tags and categories, with
    /// a stored cost of "0", because no real ingredients go into it. Null is returned when the
    /// rule, its type, or the item can't be resolved.
    /// </summary>
    private Item? CreateLookupAnythingOutput(string ruleId)
    {
        if (!services.Data.GiftBoxRules.TryGetValue(ruleId, out GiftBoxRuleDef? rule)
            || rule is null
            || !services.Data.GiftBoxTypes.TryGetValue(rule.BoxTypeId, out GiftBoxTypeDef? type)
            || type is null)
        {
            return null;
        }

        Item? item = ItemRegistry.Create(type.QualifiedItemId, allowNull: true);
        if (item is null)
        {
            return null;
        }

        var state = NormalizeState(new GiftBoxStateV2
        {
            NameId = rule.Id,
            BoxTypeId = rule.BoxTypeId,
            ValueTagIds = new List<string>(1 + rule.ValueTagIds.Length) { "gift_box_cost" }.Concat(rule.ValueTagIds).ToList(),
            ValueTagData = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["product_form"] = "GiftBox",
                ["gift_box_name"] = rule.Id,
                ["gift_box_type"] = rule.BoxTypeId,
                ["gift_box_categories"] = string.Join(",", rule.EffectiveCategories),
                ["gift_box_cost"] = "0"
            }
        });
        services.Store.ApplyGiftBoxItemState(item, state, JsonSerializer.Serialize(state, JsonOptions));
        return item;
    }

    /// <summary>
    /// Shared by the machine rules and the Lookup Anything entries, so the same recipe has the same
    /// key in both places.
    /// </summary>
    private static string GetMachineRecipeKey(GiftBoxRuleDef rule, GiftBoxMachineRecipeDef recipe)
    {
        return $"{PackagingMachineRulePrefix}.{rule.Id}.{recipe.Id}";
    }

    /// <summary>
    /// Never throws. A missing flag, blank JSON, or JSON that fails to parse all give a fresh empty
    /// state. A loaded state keeps at most the first three ingredients that have an item id, cloned
    /// so edits don't reach the parsed objects. When the state isn't packing, the bag, pending
    /// output and timer fields are cleared, with ReadyDay set to -1.
    /// </summary>
    private GiftBoxPackagingStationState ReadPackagingState(ShelfState counter)
    {
        if (counter.CustomFlags is null
            || !counter.CustomFlags.TryGetValue(PackagingStateFlag, out string? json)
            || string.IsNullOrWhiteSpace(json))
        {
            return new GiftBoxPackagingStationState();
        }

        try
        {
            GiftBoxPackagingStationState state = JsonSerializer.Deserialize<GiftBoxPackagingStationState>(json, JsonOptions) ?? new();
            state.Version = 1;
            state.Ingredients = (state.Ingredients ?? new List<StorageBagVariantSnapshot>())
                .Where(snapshot => snapshot is not null && !string.IsNullOrWhiteSpace(snapshot.QualifiedItemId))
                .Take(3)
                .Select(StorageBagAlgorithms.Clone)
                .ToList();
            if (!state.IsPacking)
            {
                state.PackagingBag = null;
                state.PendingOutput = null;
                state.ReadyDay = -1;
                state.ReadyTime = 0;
            }
            return state;
        }
        catch
        {
            return new GiftBoxPackagingStationState();
        }
    }

    /// <summary>
    /// An empty, idle state removes the flag instead of storing it. Every write clears the HUD item
    /// cache and persists the shelf, so callers don't have to.
    /// </summary>
    private void WritePackagingState(ShelfState counter, GiftBoxPackagingStationState state)
    {
        counter.CustomFlags ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        state.Version = 1;
        if (state.Ingredients.Count == 0 && !state.IsPacking)
        {
            counter.CustomFlags.Remove(PackagingStateFlag);
        }
        else
        {
            counter.CustomFlags[PackagingStateFlag] = JsonSerializer.Serialize(state, JsonOptions);
        }
        cachedHudState = "";
        Array.Clear(cachedHudItems);
        services.Store.PersistShelfState(counter);
    }

    /// <summary>
    /// Checks again on every call that the active counter still exists, is a packaging counter, and
    /// is in the player's location within a Manhattan distance of 2 tiles. If not, the HUD is
    /// closed. For example, a player at (10, 5) keeps the HUD open for a counter at (11, 6), a
    /// distance of 2, but not for one at (12, 6), a distance of 3.
    /// </summary>
    private ShelfState? GetActivePackagingCounter()
    {
        if (string.IsNullOrWhiteSpace(activePackagingShelfId) || Game1.player?.currentLocation is null)
        {
            return null;
        }

        ShelfState? counter = services.Store.GetPlacedShelfByInstanceId(activePackagingShelfId);
        int distance = counter is null
            ? int.MaxValue
            : Math.Abs(Game1.player.TilePoint.X - counter.TileX) + Math.Abs(Game1.player.TilePoint.Y - counter.TileY);
        if (counter is null
            || !IsPackagingCounter(counter)
            || !counter.LocationName.Equals(Game1.player.currentLocation.NameOrUniqueName, StringComparison.OrdinalIgnoreCase)
            || distance > 2)
        {
            activePackagingShelfId = "";
            return null;
        }
        return counter;
    }

    /// <summary>
    /// The panel is 79 × 3 = 237 by 30 × 3 = 90 pixels, centred on the counter tile and placed
    /// above it. It is then clamped to keep 4 pixels inside the viewport. Math.Max keeps the upper
    /// clamp bound at 4 or more when the viewport is smaller than the panel.
    /// </summary>
    private Rectangle GetPackagingHudBounds(ShelfState counter)
    {
        const int width = HudSourceWidth * HudScale;
        const int height = HudSourceHeight * HudScale;
        Vector2 screen = Game1.GlobalToLocal(Game1.viewport, new Vector2(counter.TileX * 64 + 32, (counter.TileY + 1) * 64 - 128));
        int x = (int)MathF.Round(screen.X - width / 2f);
        int y = (int)MathF.Round(screen.Y - height - 6 + HudVerticalOffset);
        x = Math.Clamp(x, 4, Math.Max(4, Game1.viewport.Width - width - 4));
        y = Math.Clamp(y, 4, Math.Max(4, Game1.viewport.Height - height - 4));
        return new Rectangle(x, y, width, height);
    }

    /// <summary>
    /// The cache is keyed by the raw JSON string, so items are rebuilt only when the stored state
    /// text changes and not on every frame.
    /// </summary>
    private Item?[] GetCachedHudItems(ShelfState counter, GiftBoxPackagingStationState state)
    {
        string key = counter.CustomFlags?.GetValueOrDefault(PackagingStateFlag) ?? "";
        if (key.Equals(cachedHudState, StringComparison.Ordinal))
        {
            return cachedHudItems;
        }

        cachedHudState = key;
        Array.Clear(cachedHudItems);
        for (int i = 0; i < state.Ingredients.Count && i < cachedHudItems.Length; i++)
        {
            cachedHudItems[i] = services.Store.CreateExactItemSnapshotItem(state.Ingredients[i]);
        }
        return cachedHudItems;
    }

    private List<Item> CreateSnapshotItems(IEnumerable<StorageBagVariantSnapshot> snapshots)
    {
        var items = new List<Item>();
        foreach (StorageBagVariantSnapshot snapshot in snapshots)
        {
            Item? item = services.Store.CreateExactItemSnapshotItem(snapshot);
            if (item is not null)
            {
                item.Stack = 1;
                items.Add(item);
            }
        }
        return items;
    }

    /// <summary>
    /// Returns false only for an empty stack. If the store can't take one unit off the front of the
    /// held item, the whole item is removed from the inventory instead.
    /// </summary>
    private bool ConsumeOneHeldItem(Farmer who, Item held)
    {
        if (held.Stack <= 0)
        {
            return false;
        }
        if (!services.Store.ConsumeFront(held, 1))
        {
            who.removeItemFromInventory(held);
        }
        return true;
    }

    /// <summary>
    /// Rebuilds one unit from the snapshot and tries the recipient's inventory first. If something
    /// is left over and a location is known, it is dropped as debris at the tile's pixel position,
    /// which is the tile times 64.
    /// </summary>
    private void ReturnSnapshotToPlayerOrDebris(
        StorageBagVariantSnapshot snapshot,
        Vector2 tile,
        GameLocation? location,
        Farmer recipient)
    {
        Item? item = services.Store.CreateExactItemSnapshotItem(snapshot);
        if (item is null)
        {
            return;
        }

        item.Stack = 1;
        Item? leftover = recipient.addItemToInventory(item);
        if (leftover is not null && location is not null)
        {
            Game1.createItemDebris(leftover, tile * 64f, -1, location);
        }
    }

    /// <summary>
    /// Does nothing unless counterId is the open HUD, so closing one counter never hides another
    /// counter's HUD.
    /// </summary>
    private void CloseHud(string counterId)
    {
        if (!activePackagingShelfId.Equals(counterId, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        activePackagingShelfId = "";
        cachedHudState = "";
        Array.Clear(cachedHudItems);
    }

    private static Rectangle ScaleHudRectangle(Rectangle panel, Rectangle source)
    {
        return new Rectangle(
            panel.X + source.X * HudScale,
            panel.Y + source.Y * HudScale,
            source.Width * HudScale,
            source.Height * HudScale);
    }

    /// <summary>
    /// Packaging counters are recognised only by their shelf definition id.
    /// </summary>
    private static bool IsPackagingCounter(ShelfState counter)
    {
        return counter.ShelfDefId.Equals("queue-counter-1", StringComparison.OrdinalIgnoreCase);
    }

    private static void ShowFeedback(string messageKey, bool error)
    {
        if (!string.IsNullOrWhiteSpace(messageKey))
        {
            Game1.addHUDMessage(new HUDMessage(I18n.Get(messageKey), error ? HUDMessage.error_type : HUDMessage.newQuest_type));
        }
    }

    /// <summary>
    /// Needs exactly three non-null items, each resolving to a store definition; an unresolved item
    /// fails with no_match. The first rule that matches wins, ordered by descending Priority and
    /// then by Id. The box's stored cost rounds the sum of ingredient costs to hundreds. errorKey
    /// becomes empty only on success.
    /// </summary>
    public bool TryCreateGiftBox(IReadOnlyList<Item> ingredients, out Item? giftBox, out GiftBoxRuleDef? matchedRule, out string errorKey)
    {
        giftBox = null;
        matchedRule = null;
        errorKey = "gift_box.packaging.no_match";
        if (ingredients is null || ingredients.Count != 3 || ingredients.Any(item => item is null))
        {
            errorKey = "gift_box.packaging.need_three_items";
            return false;
        }

        var classified = new List<(Item Item, CosItemDef Definition)>();
        foreach (Item ingredient in ingredients)
        {
            if (!services.Store.TryGetItemDefFromItem(ingredient, out CosItemDef? definition) || definition is null)
            {
                return false;
            }
            classified.Add((ingredient, definition));
        }

        matchedRule = services.Data.GiftBoxRules.Values
            .OrderByDescending(rule => rule.Priority)
            .ThenBy(rule => rule.Id, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(rule => MatchesRule(rule, classified));
        if (matchedRule is null)
        {
            return false;
        }
        if (!services.Data.GiftBoxTypes.TryGetValue(matchedRule.BoxTypeId, out GiftBoxTypeDef? giftBoxType)
            || giftBoxType is null
            || string.IsNullOrWhiteSpace(giftBoxType.QualifiedItemId))
        {
            errorKey = "gift_box.packaging.missing_type";
            return false;
        }

        int cost = GiftBoxPricingAlgorithms.RoundCostToHundreds(ingredients.Select(services.Store.GetGiftBoxIngredientCost));
        var tags = new List<string>(1 + matchedRule.ValueTagIds.Length) { "gift_box_cost" };
        tags.AddRange(matchedRule.ValueTagIds);
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["product_form"] = "GiftBox",
            ["gift_box_name"] = matchedRule.Id,
            ["gift_box_type"] = matchedRule.BoxTypeId,
            ["gift_box_categories"] = string.Join(",", matchedRule.EffectiveCategories.Distinct().OrderBy(category => category.ToString(), StringComparer.OrdinalIgnoreCase)),
            ["gift_box_cost"] = cost.ToString(CultureInfo.InvariantCulture)
        };
        decimal inheritedMultiplier = InheritedMultiplierAlgorithms.Combine(ingredients.Select(ingredient =>
            services.Store.GetCombinedValueTagPriceMultiplier(
                services.Store.GetItemValueTagIds(ingredient),
                services.Store.GetItemValueTagData(ingredient))));
        // The combined multiplier of the ingredients is stored only when the artisan_sales license
        // is unlocked and the value differs from 1 by more than 0.0001. For example, 1.25 is
        // stored as "1.25", while 1.00005 adds nothing. The "0.####" format keeps at most four
        // decimals.
        if (services.Store.IsBusinessLicenseUnlocked("artisan_sales") && Math.Abs(inheritedMultiplier - 1m) > 0.0001m)
        {
            tags.Add("inherited_multiplier");
            values["inherited_multiplier"] = inheritedMultiplier.ToString("0.####", CultureInfo.InvariantCulture);
        }

        var state = NormalizeState(new GiftBoxStateV2
        {
            NameId = matchedRule.Id,
            BoxTypeId = matchedRule.BoxTypeId,
            ValueTagIds = tags,
            ValueTagData = values
        });
        giftBox = ItemRegistry.Create(giftBoxType.QualifiedItemId, allowNull: true);
        if (giftBox is not Object)
        {
            giftBox = null;
            errorKey = "gift_box.packaging.missing_item";
            return false;
        }
        services.Store.ApplyGiftBoxItemState(giftBox, state, JsonSerializer.Serialize(state, JsonOptions));
        errorKey = "";
        return true;
    }

    /// <summary>
    /// Builds a box straight from a rule id, with no ingredients. The id is trimmed before lookup.
    /// The stored cost is the box type's base price, at least 1.
    /// </summary>
    public bool TryCreateSupplierGiftBox(string ruleId, out Item? giftBox)
    {
        giftBox = null;
        if (string.IsNullOrWhiteSpace(ruleId)
            || !services.Data.GiftBoxRules.TryGetValue(ruleId.Trim(), out GiftBoxRuleDef? rule)
            || rule is null
            || !services.Data.GiftBoxTypes.TryGetValue(rule.BoxTypeId, out GiftBoxTypeDef? type)
            || type is null
            || string.IsNullOrWhiteSpace(type.QualifiedItemId))
        {
            return false;
        }
        int cost = Math.Max(1, type.BasePrice);
        var state = NormalizeState(new GiftBoxStateV2
        {
            NameId = rule.Id,
            BoxTypeId = rule.BoxTypeId,
            ValueTagIds = new List<string>(1 + rule.ValueTagIds.Length) { "gift_box_cost" }.Concat(rule.ValueTagIds).ToList(),
            ValueTagData = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["product_form"] = "GiftBox",
                ["gift_box_name"] = rule.Id,
                ["gift_box_type"] = rule.BoxTypeId,
                ["gift_box_categories"] = string.Join(",", rule.EffectiveCategories.Distinct().OrderBy(category => category.ToString(), StringComparer.OrdinalIgnoreCase)),
                ["gift_box_cost"] = cost.ToString(CultureInfo.InvariantCulture)
            }
        });
        giftBox = ItemRegistry.Create(type.QualifiedItemId, allowNull: true);
        if (giftBox is not Object)
        {
            giftBox = null;
            return false;
        }
        services.Store.ApplyGiftBoxItemState(giftBox, state, JsonSerializer.Serialize(state, JsonOptions));
        return true;
    }

    /// <summary>
    /// An item counts as a gift box if it carries the state modData key, uses the generic gift-box
    /// id, or uses any configured box type's id. Any one of these is enough.
    /// </summary>
    public bool IsGiftBox(Item? item)
    {
        if (item is null)
        {
            return false;
        }
        if (item.modData.ContainsKey("bratelio.COS.GiftBoxStateV1"))
        {
            return true;
        }
        if (item.QualifiedItemId.Equals("(O)bratelio.COS.GiftBox", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        return services.Data.GiftBoxTypes.Values.Any(type => type.QualifiedItemId.Equals(item.QualifiedItemId, StringComparison.OrdinalIgnoreCase));
    }

    public bool IsGiftBoxItemId(string? itemId)
    {
        if (string.IsNullOrWhiteSpace(itemId))
        {
            return false;
        }

        // Unqualified ids are treated as objects, so "Box" is checked as "(O)Box". Any id starting
        // with "(" is used as it is.
        string qualified = itemId.StartsWith("(", StringComparison.Ordinal) ? itemId : "(O)" + itemId;
        return qualified.Equals("(O)bratelio.COS.GiftBox", StringComparison.OrdinalIgnoreCase)
            || services.Data.GiftBoxTypes.Values.Any(type => type.QualifiedItemId.Equals(qualified, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The modData key holds both state formats. JSON with Version 2 or higher and a NameId is read
    /// as the current format and normalized. Anything else is read as the legacy format, converted,
    /// and written back onto the item, so later reads take the current path. A parse exception
    /// returns false and an empty state.
    /// </summary>
    public bool TryGetState(Item? item, out GiftBoxStateV2 state)
    {
        state = new GiftBoxStateV2();
        if (!IsGiftBox(item) || item is null)
        {
            return false;
        }

        if (!item.modData.TryGetValue("bratelio.COS.GiftBoxStateV1", out string? json)
            || string.IsNullOrWhiteSpace(json))
        {
            return false;
        }

        try
        {
            GiftBoxStateV2? modern = JsonSerializer.Deserialize<GiftBoxStateV2>(json, JsonOptions);
            if (modern?.Version >= 2 && !string.IsNullOrWhiteSpace(modern.NameId))
            {
                state = NormalizeState(modern);
                return true;
            }
            LegacyGiftBoxStateV1? legacy = JsonSerializer.Deserialize<LegacyGiftBoxStateV1>(json, JsonOptions);
            if (legacy is null)
            {
                return false;
            }
            state = ConvertLegacyState(legacy);
            services.Store.ApplyGiftBoxItemState(item, state, JsonSerializer.Serialize(state, JsonOptions));
            return true;
        }
        catch
        {
            return false;
        }
    }

    public bool TryGetStackIdentity(Item? item, out string identity)
    {
        identity = "";
        if (!TryGetState(item, out GiftBoxStateV2 state))
        {
            return false;
        }
        identity = GiftBoxStackIdentityAlgorithms.Build(state);
        return true;
    }

    public bool TryGetDisplayName(Item? item, out string displayName)
    {
        displayName = "";
        if (!TryGetState(item, out GiftBoxStateV2 state))
        {
            return false;
        }
        // Falls back to the generic category name when the state's rule is unknown or has no
        // display key.
        displayName = services.Data.GiftBoxRules.TryGetValue(state.NameId, out GiftBoxRuleDef? rule)
            && rule is not null
            && !string.IsNullOrWhiteSpace(rule.DisplayNameKey)
            ? I18n.Get(rule.DisplayNameKey)
            : I18n.Get("gift_box.category");
        return true;
    }

    public bool TryGetCategoryLabel(Item? item, out string label, out Color color)
    {
        label = "";
        // The color is set before the state check, so callers get the same color whether or not
        // the item is a gift box.
        color = new Color(0xC6, 0x76, 0x4A);
        if (!TryGetState(item, out GiftBoxStateV2 state))
        {
            return false;
        }

        string typeName = I18n.Get("gift_box.type." + state.BoxTypeId);
        label = I18n.Get("gift_box.category.typed", new { giftBoxType = typeName });
        return true;
    }

    /// <summary>
    /// Returns an empty list when the state's rule is unknown, and otherwise the rule's categories
    /// without duplicates.
    /// </summary>
    public IReadOnlyList<CosItemCategory> GetEffectiveCategories(GiftBoxStateV2 state)
    {
        if (!services.Data.GiftBoxRules.TryGetValue(state.NameId, out GiftBoxRuleDef? rule) || rule is null)
        {
            return new List<CosItemCategory>();
        }
        return rule.EffectiveCategories.Distinct().ToList();
    }

    public bool TryGetBasePrice(Item? item, out int basePrice)
    {
        basePrice = 0;
        if (!TryGetState(item, out GiftBoxStateV2 state)
            || !services.Data.GiftBoxTypes.TryGetValue(state.BoxTypeId, out GiftBoxTypeDef? type)
            || type is null)
        {
            return false;
        }
        basePrice = Math.Max(1, type.BasePrice);
        return true;
    }

    /// <summary>
    /// Replaces each generic-id gift box in the inventory with an item of its typed box id. The
    /// stack (at least 1) and the state are carried over and the item keeps its slot index. Storage
    /// bags, items with an unknown box type, and items that can't be created are left alone.
    /// Reading state here may already rewrite legacy JSON on an item.
    /// </summary>
    public void MigrateInventory(Farmer player)
    {
        if (player?.Items is null)
        {
            return;
        }

        for (int i = 0; i < player.Items.Count; i++)
        {
            Item? item = player.Items[i];
            if (item is null || !TryGetState(item, out GiftBoxStateV2 state))
            {
                continue;
            }
            if (!item.QualifiedItemId.Equals("(O)bratelio.COS.GiftBox", StringComparison.OrdinalIgnoreCase)
                || StoreService.IsStorageBag(item)
                || !services.Data.GiftBoxTypes.TryGetValue(state.BoxTypeId, out GiftBoxTypeDef? type)
                || type is null)
            {
                continue;
            }

            Item? typedItem = ItemRegistry.Create(type.QualifiedItemId, Math.Max(1, item.Stack), allowNull: true);
            if (typedItem is null)
            {
                continue;
            }
            services.Store.ApplyGiftBoxItemState(typedItem, state, JsonSerializer.Serialize(state, JsonOptions));
            player.Items[i] = typedItem;
        }
    }

    /// <summary>
    /// Maps legacy state to the current format. The name is resolved from the old recipe id and
    /// category, and the box type falls back to "default" when no rule matches. The stored cost is
    /// the legacy dynamic value minus the type's base price, floored at 0 before rounding to
    /// hundreds; for example, 750 minus 200 gives 550. A legacy multiplier that differs from 1 is
    /// kept, with a minimum of 0.01.
    /// </summary>
    private GiftBoxStateV2 ConvertLegacyState(LegacyGiftBoxStateV1 legacy)
    {
        string nameId = GiftBoxLegacyMigrationAlgorithms.ResolveNameId(
            legacy.RecipeId,
            legacy.Category);

        services.Data.GiftBoxRules.TryGetValue(nameId, out GiftBoxRuleDef? rule);
        string boxTypeId = rule?.BoxTypeId ?? "default";
        int storedCost = GiftBoxPricingAlgorithms.RoundCostToHundreds(new[]
        {
            Math.Max(0, legacy.DynamicValue - services.Data.GiftBoxTypes.GetValueOrDefault(boxTypeId)?.BasePrice ?? 0)
        });
        var tags = new List<string>(1) { "gift_box_cost" };
        if (rule is not null)
        {
            tags.AddRange(rule.ValueTagIds);
        }

        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["product_form"] = "GiftBox",
            ["gift_box_name"] = nameId,
            ["gift_box_type"] = boxTypeId,
            ["gift_box_categories"] = string.Join(",", rule?.EffectiveCategories ?? new[] { legacy.Category }),
            ["gift_box_cost"] = storedCost.ToString(CultureInfo.InvariantCulture)
        };
        if (Math.Abs(legacy.InheritedMultiplier - 1m) > 0.0001m)
        {
            tags.Add("inherited_multiplier");
            values["inherited_multiplier"] = Math.Max(0.01m, legacy.InheritedMultiplier).ToString("0.####", CultureInfo.InvariantCulture);
        }
        return NormalizeState(new GiftBoxStateV2 { NameId = nameId, BoxTypeId = boxTypeId, ValueTagIds = tags, ValueTagData = values });
    }

    /// <summary>
    /// Sets Version to 2, trims the name, and fills a blank box type with "default". Tag ids lose
    /// blanks, are trimmed, are deduplicated ignoring case, and are sorted. Value data loses
    /// entries with a blank key or value and is rebuilt in key order with trimmed text, so equal
    /// states come out with equal contents.
    /// </summary>
    private static GiftBoxStateV2 NormalizeState(GiftBoxStateV2 state)
    {
        state.Version = 2;
        state.NameId = state.NameId?.Trim() ?? "";
        state.BoxTypeId = string.IsNullOrWhiteSpace(state.BoxTypeId) ? "default" : state.BoxTypeId.Trim();
        state.ValueTagIds = (state.ValueTagIds ?? new List<string>())
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(value => value, StringComparer.OrdinalIgnoreCase)
            .ToList();
        state.ValueTagData = (state.ValueTagData ?? new Dictionary<string, string>())
            .Where(pair => !string.IsNullOrWhiteSpace(pair.Key) && !string.IsNullOrWhiteSpace(pair.Value))
            .OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(pair => pair.Key.Trim(), pair => pair.Value.Trim(), StringComparer.OrdinalIgnoreCase);
        return state;
    }

    /// <summary>
    /// Three match kinds are supported; any other kind never matches. ExactItemPool needs a
    /// non-empty pool containing every ingredient under one of three ids. AllCategory needs exactly
    /// one accepted category shared by all three items. CategoryMix needs at least two accepted
    /// categories, every item inside the set, and every category present. With categories A and B
    /// accepted, A, A, B matches, while A, A, A does not.
    /// </summary>
    private static bool MatchesRule(GiftBoxRuleDef rule, IReadOnlyList<(Item Item, CosItemDef Definition)> ingredients)
    {
        if (ingredients.Count != 3)
        {
            return false;
        }

        if (rule.MatchKind.Equals("ExactItemPool", StringComparison.OrdinalIgnoreCase))
        {
            var pool = rule.RequiredItemIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
            return pool.Count > 0 && ingredients.All(entry =>
                pool.Contains(entry.Item.QualifiedItemId)
                || pool.Contains(entry.Definition.QualifiedItemId)
                || pool.Contains("(O)" + entry.Definition.StardewObjectId));
        }

        if (rule.MatchKind.Equals("AllCategory", StringComparison.OrdinalIgnoreCase))
        {
            return rule.AcceptedCategories.Length == 1
                && ingredients.All(entry => entry.Definition.Category == rule.AcceptedCategories[0]);
        }

        if (rule.MatchKind.Equals("CategoryMix", StringComparison.OrdinalIgnoreCase))
        {
            var accepted = rule.AcceptedCategories.ToHashSet();
            return accepted.Count > 1
                && ingredients.All(entry => accepted.Contains(entry.Definition.Category))
                && accepted.All(category => ingredients.Any(entry => entry.Definition.Category == category));
        }
        return false;
    }
}
