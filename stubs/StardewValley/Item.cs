// Stand-in for the game (StardewValley): an item (id, stack, quality, mod data).
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace StardewValley;

public abstract class Item : ISalable
{
    private int stack = 1;
    private string itemId = string.Empty;

    /// <summary>Data mods keep on the item.</summary>
    public readonly ModDataDictionary modData = new();

    /// <summary>The item's type prefix, e.g. "(O)".</summary>
    public virtual string TypeDefinitionId { get; set; } = ItemRegistry.type_object;

    /// <summary>The id without its type prefix.</summary>
    public virtual string ItemId
    {
        get => this.itemId;
        set => this.itemId = ItemRegistry.UnqualifyId(value ?? string.Empty);
    }

    /// <summary>The id with its type prefix, e.g. "(O)128".</summary>
    public virtual string QualifiedItemId => this.TypeDefinitionId + this.ItemId;

    /// <summary>The internal name.</summary>
    public virtual string Name { get; set; } = string.Empty;

    public virtual string DisplayName
    {
        get
        {
            var data = ItemRegistry.GetData(this.QualifiedItemId);
            if (data is not null && !string.IsNullOrEmpty(data.DisplayName))
                return data.DisplayName;
            return string.IsNullOrEmpty(this.Name) ? this.ItemId : this.Name;
        }
    }

    public virtual int Stack
    {
        get => this.stack;
        [MethodImpl(MethodImplOptions.NoInlining)]
        set => this.stack = value;
    }

    public virtual int Quality { get; set; }

    /// <summary>The item's category (a negative number; 0 for none).</summary>
    public virtual int Category { get; set; }

    /// <summary>How many fit in one slot: items other than objects (tools, clothes...) do not stack.</summary>
    public virtual int maximumStackSize() => 1;

    public virtual bool canBeGivenAsGift() => false;

    /// <summary>Called when the player stops holding the item; plain items do nothing.</summary>
    public virtual void actionWhenStopBeingHeld(Farmer who)
    {
    }

    /// <summary>How many objects can be attached to the item (bait, ammo...).</summary>
    public virtual int attachmentSlots() => 0;

    public virtual string getDescription()
    {
        return ItemRegistry.GetData(this.QualifiedItemId)?.Description ?? string.Empty;
    }

    public virtual string getCategoryName() => string.Empty;

    public virtual Color getCategoryColor() => Color.Black;

    /// <summary>The price a shop asks for the item.</summary>
    public virtual int salePrice(bool ignoreProfitMargins = false) => 0;

    /// <summary>The price a shop pays for one of the item.</summary>
    public virtual int sellToStorePrice(long specificPlayerID = -1) => 0;

    /// <summary>Both can share a slot, by the item's own fields: same qualified id and quality, both stackable. Mod data is left to the mods.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool canStackWith(ISalable other)
    {
        if (other is not Item item || ReferenceEquals(item, this))
            return false;
        if (this.maximumStackSize() <= 1 || item.maximumStackSize() <= 1)
            return false;
        if (!string.Equals(this.QualifiedItemId, item.QualifiedItemId, StringComparison.Ordinal) || this.Quality != item.Quality)
            return false;

        return true;
    }

    /// <summary>Moves as much of <paramref name="otherStack"/> into this stack as fits. Returns what is left of it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual int addToStack(Item otherStack)
    {
        int room = Math.Max(0, this.maximumStackSize() - this.Stack);
        int moved = Math.Min(room, otherStack.Stack);
        this.Stack += moved;
        return otherStack.Stack - moved;
    }

    /// <summary>Takes <paramref name="amount"/> off the stack. Returns the item, or null when none is left.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual Item? ConsumeStack(int amount)
    {
        if (amount == 0)
            return this;
        if (this.Stack - amount <= 0)
        {
            this.Stack = 0;
            return null;
        }

        this.Stack -= amount;
        return this;
    }

    /// <summary>A copy of one of the item (same id, quality and mod data, a stack of 1).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual Item getOne()
    {
        Item one = this.GetOneNew();
        one.GetOneCopyFrom(this);
        one.Stack = 1;
        return one;
    }

    /// <summary>A new instance of the same kind, for <see cref="getOne"/>.</summary>
    protected virtual Item GetOneNew() => (Item)Activator.CreateInstance(this.GetType())!;

    /// <summary>Copies what a copy of the item shares with it.</summary>
    protected virtual void GetOneCopyFrom(Item source)
    {
        this.TypeDefinitionId = source.TypeDefinitionId;
        this.ItemId = source.ItemId;
        this.Name = source.Name;
        this.Quality = source.Quality;
        this.Category = source.Category;
        this.modData.CopyFrom(source.modData);
    }

    /// <summary>Extra room a tooltip needs below the description; none here.</summary>
    public virtual Point getExtraSpaceNeededForTooltipSpecialIcons(SpriteFont font, int minWidth, int horizontalBuffer, int startingHeight, System.Text.StringBuilder descriptionText, string boldTitleText, int moneyAmountToDisplayAtBottom)
    {
        return new Point(minWidth, startingHeight);
    }

    /// <summary>Draws the item's sprite in a menu slot.</summary>
    public virtual void drawInMenu(SpriteBatch spriteBatch, Vector2 location, float scaleSize, float transparency, float layerDepth, StackDrawType drawStackNumber, Color color, bool drawShadow)
    {
        var data = ItemRegistry.GetDataOrErrorItem(this.QualifiedItemId);
        spriteBatch.Draw(
            data.GetTexture(),
            location + new Vector2(32f, 32f),
            data.GetSourceRect(),
            color * transparency,
            0f,
            new Vector2(8f, 8f),
            4f * scaleSize,
            SpriteEffects.None,
            layerDepth);
    }

    public override string ToString() => $"{this.QualifiedItemId} x{this.Stack}";
}
