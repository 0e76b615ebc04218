// Stand-in for the game (StardewValley): an object item, also what is placed on a tile of a location.
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Netcode;
using StardewValley.GameData.Machines;
using StardewValley.Objects;
using StardewValley.Tools;

namespace StardewValley;

public class Object : Item
{
    /// <summary>Kinds of preserves an artisan good can be.</summary>
    public enum PreserveType
    {
        Wine,
        Jelly,
        Pickle,
        Juice,
        Roe,
        AgedRoe,
        Honey,
        Bait,
        DriedFruit,
        DriedMushroom,
        SmokedFish,
    }

    public const int inedible = -300;
    public const int FishCategory = -4;
    public const int EggCategory = -5;
    public const int MilkCategory = -6;
    public const int CookingCategory = -7;
    public const int CraftingCategory = -8;
    public const int BigCraftableCategory = -9;
    public const int VegetableCategory = -75;
    public const int FruitsCategory = -79;

    private Vector2 tileLocation;

    /// <summary>A big craftable (a machine, a chest...) rather than a small object.</summary>
    public readonly NetBool bigCraftable = new(false);

    /// <summary>What a machine holds or makes; what a table holds.</summary>
    public readonly NetRef<Object> heldObject = new();

    /// <summary>The last item put into the machine.</summary>
    public readonly NetRef<Item> lastInputItem = new();

    public readonly NetNullableEnum<PreserveType> preserve = new();

    /// <summary>The item a preserve was made from.</summary>
    public readonly NetString preservedParentSheetIndex = new();

    /// <summary>The machine's output is ready to collect.</summary>
    public readonly NetBool readyForHarvest = new(false);

    /// <summary>The area the placed object covers, in pixels.</summary>
    public readonly NetRectangle boundingBox = new();

    /// <summary>How much larger than its box the object is drawn (a working machine pulses).</summary>
    public Vector2 scale;

    /// <summary>Milliseconds the object still shakes for.</summary>
    public int shakeTimer;

    public Object()
    {
    }

    public Object(string itemId, int initialStack, bool isRecipe = false, int price = -1, int quality = 0)
    {
        this.TypeDefinitionId = ItemRegistry.GetTypePrefix(itemId) ?? ItemRegistry.type_object;
        this.ItemId = itemId;
        this.Stack = initialStack;
        this.Quality = quality;
        if (price >= 0)
            this.Price = price;
        this.LoadData();
    }

    /// <summary>A big craftable placed on a tile.</summary>
    public Object(Vector2 tileLocation, string itemId, bool isRecipe = false)
    {
        this.TypeDefinitionId = ItemRegistry.type_bigCraftable;
        this.ItemId = itemId;
        this.bigCraftable.Value = true;
        this.TileLocation = tileLocation;
        this.LoadData();
    }

    /// <summary>The location the object is placed in, if any.</summary>
    public GameLocation? Location { get; set; }

    /// <summary>The tile the object is placed on.</summary>
    public Vector2 TileLocation
    {
        get => this.tileLocation;
        set
        {
            this.tileLocation = value;
            Rectangle box = this.boundingBox.Value;
            int width = box.Width > 0 ? box.Width : 64;
            int height = box.Height > 0 ? box.Height : 64;
            this.boundingBox.Value = new Rectangle((int)value.X * 64, (int)value.Y * 64, width, height);
        }
    }

    /// <summary>The area the placed object covers, in pixels.</summary>
    public virtual Rectangle GetBoundingBox() => this.boundingBox.Value;

    /// <summary>Energy the object gives when eaten; <see cref="inedible"/> when it cannot be eaten.</summary>
    public int Edibility { get; set; } = inedible;

    /// <summary>The base price.</summary>
    public int Price { get; set; }

    /// <summary>Minutes until a machine's output is ready.</summary>
    public int MinutesUntilReady { get; set; }

    public override string DisplayName => base.DisplayName;

    /// <summary>Fills name, category, price and edibility from the registry's data, when it has some.</summary>
    private void LoadData()
    {
        var data = ItemRegistry.GetData(this.QualifiedItemId);
        if (data is null)
            return;
        this.Name = data.InternalName;
        this.Category = data.Category;
        if (ItemRegistry.TryGetObjectValues(this.QualifiedItemId, out int price, out int edibility))
        {
            if (this.Price == 0)
                this.Price = price;
            this.Edibility = edibility;
        }
    }

    protected override void GetOneCopyFrom(Item source)
    {
        base.GetOneCopyFrom(source);
        if (source is Object obj)
        {
            this.bigCraftable.Value = obj.bigCraftable.Value;
            this.Price = obj.Price;
            this.Edibility = obj.Edibility;
            this.preserve.Value = obj.preserve.Value;
            this.preservedParentSheetIndex.Value = obj.preservedParentSheetIndex.Value;
        }
    }

    public override int maximumStackSize() => 999;

    public override bool canBeGivenAsGift() => !this.bigCraftable.Value;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool canStackWith(ISalable other)
    {
        return base.canStackWith(other)
            && other is Object obj
            && obj.preserve.Value == this.preserve.Value
            && obj.preservedParentSheetIndex.Value == this.preservedParentSheetIndex.Value;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override int addToStack(Item otherStack) => base.addToStack(otherStack);

    public override int salePrice(bool ignoreProfitMargins = false) => this.Price * 2;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override int sellToStorePrice(long specificPlayerID = -1)
    {
        float price = this.Price * (1f + this.Quality * 0.25f);
        return Math.Max(0, (int)price);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override string getCategoryName()
    {
        return this.Category switch
        {
            FishCategory => "Fish",
            EggCategory => "Animal Product",
            MilkCategory => "Animal Product",
            CookingCategory => "Cooking",
            CraftingCategory => "Crafting",
            VegetableCategory => "Vegetable",
            FruitsCategory => "Fruit",
            _ => string.Empty,
        };
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override Color getCategoryColor()
    {
        return this.Category switch
        {
            FishCategory => Color.DarkBlue,
            CookingCategory => new Color(220, 60, 0),
            VegetableCategory => Color.DarkGreen,
            FruitsCategory => new Color(255, 0, 100),
            _ => Color.Black,
        };
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override string getDescription() => base.getDescription();

    /// <summary>Health restored when eaten.</summary>
    public int healthRecoveredOnConsumption()
    {
        return this.Edibility <= 0 ? 0 : (int)(this.staminaRecoveredOnConsumption() * 0.45f);
    }

    /// <summary>Energy restored when eaten.</summary>
    public int staminaRecoveredOnConsumption()
    {
        return this.Edibility <= 0 ? 0 : (int)Math.Ceiling(this.Edibility * 2.5 + this.Quality * this.Edibility);
    }

    /// <summary>The buffs eating or drinking the object gives; none in the stand-in's data.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual IEnumerable<Buff> GetFoodOrDrinkBuffs()
    {
        return new List<Buff>();
    }

    /// <summary>How much larger than its box the object is drawn.</summary>
    public Vector2 getScale() => this.scale;

    /// <summary>
    /// Places the object on the tile at pixel (x, y) of the location: furniture joins the
    /// location's furniture, anything else its objects. False when the tile is taken.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool placementAction(GameLocation location, int x, int y, Farmer? who = null)
    {
        var tile = new Vector2(x / 64, y / 64);
        if (this is Furniture furniture)
        {
            if (location.GetFurnitureAt(tile) is not null || location.objects.ContainsKey(tile))
                return false;
            Rectangle box = furniture.boundingBox.Value;
            furniture.boundingBox.Value = new Rectangle((int)tile.X * 64, (int)tile.Y * 64, Math.Max(64, box.Width), Math.Max(64, box.Height));
            furniture.TileLocation = tile;
            furniture.Location = location;
            location.furniture.Add(furniture);
            return true;
        }

        if (location.objects.ContainsKey(tile))
            return false;
        this.TileLocation = tile;
        this.Location = location;
        location.objects[tile] = this;
        return true;
    }

    /// <summary>An action on the placed object: the forge and sewing machine open, a machine hands over its ready output.</summary>
    public virtual bool checkForAction(Farmer who, bool justCheckingForActivity = false)
    {
        // The mini-forge and the sewing machine open their menus.
        if (this.QualifiedItemId is "(BC)MiniForge" or "(BC)247")
        {
            if (!justCheckingForActivity)
                Game1.activeClickableMenu = this.QualifiedItemId == "(BC)247" ? new StardewValley.Menus.TailoringMenu() : new StardewValley.Menus.ForgeMenu();
            return true;
        }

        if (!this.readyForHarvest.Value || this.heldObject.Value is not { } output)
            return false;
        if (justCheckingForActivity)
            return true;
        if (who.addItemToInventory(output) is null)
        {
            this.heldObject.Value = null;
            this.readyForHarvest.Value = false;
        }

        return true;
    }

    /// <summary>
    /// The player puts an item into the placed object: fairy dust finishes a machine's work; a
    /// machine takes an input its first matching rule (placed-in trigger) asks for and starts on
    /// its output, using up the input. With <paramref name="probe"/>, only tells whether it would.
    /// </summary>
    public virtual bool performObjectDropInAction(Item dropInItem, bool probe, Farmer who, bool returnFalseIfItemConsumed = false)
    {
        if (dropInItem is null)
            return false;
        if (dropInItem.QualifiedItemId == "(O)872")
        {
            if (!this.TryApplyFairyDust(probe))
                return false;
            if (!probe)
                who.ActiveItem = dropInItem.ConsumeStack(1);
            return true;
        }

        if (this.heldObject.Value is not null
            || !DataLoader.Machines(Game1.content).TryGetValue(this.QualifiedItemId, out MachineData? machine)
            || machine.OutputRules is null)
            return false;
        foreach (MachineOutputRule rule in machine.OutputRules)
        {
            MachineOutputTriggerRule? trigger = rule.Triggers?.FirstOrDefault(t => t.Trigger == MachineOutputTrigger.ItemPlacedInMachine
                && (t.RequiredItemId is null || t.RequiredItemId == dropInItem.QualifiedItemId)
                && (t.RequiredTags is null || t.RequiredTags.All(tag => ItemContextTagManager.HasBaseTag(dropInItem.QualifiedItemId, tag)))
                && dropInItem.Stack >= t.RequiredCount);
            if (trigger is null)
                continue;
            if (!this.OutputMachine(machine, rule, dropInItem, who, this.Location ?? who.currentLocation!, probe))
                return false;
            if (!probe && ReferenceEquals(who.ActiveItem, dropInItem))
                who.ActiveItem = dropInItem.ConsumeStack(trigger.RequiredCount);
            return true;
        }

        return false;
    }

    /// <summary>A tool hits the placed object. Returns true when the object comes off its tile.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool performToolAction(Tool t)
    {
        if (t is null || !t.isHeavyHitter())
            return false;
        this.performRemoveAction();
        return true;
    }

    /// <summary>Called when the object is taken off its tile.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void performRemoveAction()
    {
        this.Location = null;
    }

    /// <summary>
    /// Runs a machine on an input: the first output rule whose trigger accepts the input gives
    /// the output. With <paramref name="probe"/>, only tells whether it would.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool OutputMachine(MachineData machine, MachineOutputRule outputRule, Item inputItem, Farmer who, GameLocation location, bool probe, bool heldObjectOnly = false)
    {
        if (machine is null || outputRule?.OutputItem is not { Count: > 0 } outputs)
            return false;
        var output = outputs[0];
        if (string.IsNullOrEmpty(output.ItemId))
            return false;
        if (probe)
            return true;

        int stack = Math.Max(1, output.MinStack);
        if (ItemRegistry.Create(output.ItemId, stack, 0, allowNull: true) is not Object made)
            return false;
        this.heldObject.Value = made;
        if (!heldObjectOnly)
        {
            this.lastInputItem.Value = inputItem?.getOne();
            this.MinutesUntilReady = Math.Max(0, outputRule.MinutesUntilReady);
            this.readyForHarvest.Value = this.MinutesUntilReady == 0;
        }

        return true;
    }

    /// <summary>Fairy dust finishes a machine's work at once. Returns true when it did (or would).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool TryApplyFairyDust(bool probe = false)
    {
        if (this.heldObject.Value is null || this.readyForHarvest.Value || this.MinutesUntilReady <= 0)
            return false;
        if (!probe)
        {
            this.MinutesUntilReady = 0;
            this.readyForHarvest.Value = true;
        }

        return true;
    }

    /// <summary>Draws the placed object at tile (x, y).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void draw(SpriteBatch spriteBatch, int x, int y, float alpha = 1f)
    {
        var data = ItemRegistry.GetDataOrErrorItem(this.QualifiedItemId);
        Vector2 position = Game1.GlobalToLocal(Game1.viewport, new Vector2(x * 64, y * 64 - (this.bigCraftable.Value ? 64 : 0)));
        spriteBatch.Draw(data.GetTexture(), position, data.GetSourceRect(), Color.White * alpha, 0f, Vector2.Zero, 4f, SpriteEffects.None, Math.Max(0f, (y * 64 + 32) / 10000f));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void drawInMenu(SpriteBatch spriteBatch, Vector2 location, float scaleSize, float transparency, float layerDepth, StackDrawType drawStackNumber, Color color, bool drawShadow)
    {
        if (drawShadow && !this.bigCraftable.Value)
            this.DrawShadow(spriteBatch, location, color, layerDepth);
        base.drawInMenu(spriteBatch, location, scaleSize, transparency, layerDepth, drawStackNumber, color, drawShadow);
        this.DrawMenuIcons(spriteBatch, location, scaleSize, transparency, layerDepth + 0.0001f, drawStackNumber, color);
    }

    /// <summary>The small shadow under an item drawn in a menu.</summary>
    public void DrawShadow(SpriteBatch spriteBatch, Vector2 location, Color color, float layerDepth)
    {
        var data = ItemRegistry.GetDataOrErrorItem(this.QualifiedItemId);
        spriteBatch.Draw(data.GetTexture(), location + new Vector2(32f, 52f), data.GetSourceRect(), Color.Black * 0.25f * (color.A / 255f), 0f, new Vector2(8f, 8f), 3f, SpriteEffects.None, Math.Max(0f, layerDepth - 0.0001f));
    }

    /// <summary>The stack number and quality star drawn over an item in a menu (blank glyphs here, as the stand-in's fonts are).</summary>
    public void DrawMenuIcons(SpriteBatch spriteBatch, Vector2 location, float scaleSize, float transparency, float layerDepth, StackDrawType drawStackNumber, Color color)
    {
        bool showStack = drawStackNumber == StackDrawType.Draw_OneInclusive ? this.Stack > 0
            : drawStackNumber == StackDrawType.Draw && this.Stack > 1;
        if (showStack && Game1.smallFont is not null)
        {
            string text = this.Stack.ToString(System.Globalization.CultureInfo.InvariantCulture);
            spriteBatch.DrawString(Game1.smallFont, text, location + new Vector2(44f, 44f), color * transparency, 0f, Vector2.Zero, scaleSize, SpriteEffects.None, layerDepth);
        }
    }

    /// <summary>Draws the object held over the player's head.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void drawWhenHeld(SpriteBatch spriteBatch, Vector2 objectPosition, Farmer f)
    {
        var data = ItemRegistry.GetDataOrErrorItem(this.QualifiedItemId);
        spriteBatch.Draw(data.GetTexture(), objectPosition, data.GetSourceRect(), Color.White, 0f, Vector2.Zero, 4f, SpriteEffects.None, Math.Max(0f, (f.StandingPixel.Y + 3) / 10000f));
    }

    /// <summary>The outline of the tile the held object would be placed on.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void drawPlacementBounds(SpriteBatch spriteBatch, GameLocation location)
    {
        Vector2 tile = Game1.currentCursorTile;
        bool ok = Utility.playerCanPlaceItemHere(location, this, (int)tile.X * 64, (int)tile.Y * 64, Game1.player);
        spriteBatch.Draw(Game1.staminaRect, new Rectangle((int)Game1.GlobalToLocal(Game1.viewport, tile * 64f).X, (int)Game1.GlobalToLocal(Game1.viewport, tile * 64f).Y, 64, 64), (ok ? Color.Lime : Color.Red) * 0.35f);
    }
}
