// Stand-in for the game (StardewValley): a chest, a placed object that holds items.
using Microsoft.Xna.Framework;
using Netcode;
using StardewValley.Inventories;
using StardewValley.Network;

namespace StardewValley.Objects;

public class Chest : Object
{
    /// <summary>Kinds of chest that are not plain storage.</summary>
    public enum SpecialChestTypes
    {
        None,
        MiniShippingBin,
        AutoLoader,
        Enricher,
    }

    /// <summary>Slots of a plain chest.</summary>
    public const int DefaultCapacity = 36;

    public readonly NetBool playerChest = new(true);
    public readonly NetBool fridge = new(false);
    private readonly NetMutex mutex = new();

    public Chest()
    {
        this.TypeDefinitionId = ItemRegistry.type_bigCraftable;
        this.bigCraftable.Value = true;
    }

    public Chest(bool playerChest, Vector2 tileLocation)
        : this()
    {
        this.playerChest.Value = playerChest;
        this.TileLocation = tileLocation;
    }

    public Inventory Items { get; } = new();

    public SpecialChestTypes SpecialChestType { get; set; } = SpecialChestTypes.None;

    public virtual IInventory GetItemsForPlayer() => this.Items;

    public virtual int GetActualCapacity() => DefaultCapacity;

    public NetMutex GetMutex() => this.mutex;

    /// <summary>Removes the empty slots.</summary>
    public void clearNulls()
    {
        for (int i = this.Items.Count - 1; i >= 0; i--)
        {
            if (this.Items[i] is null)
                this.Items.RemoveAt(i);
        }
    }

    /// <summary>
    /// Puts the item in the chest: first onto stacks it can join, then into an empty slot or a new
    /// one while there is room. Returns what did not fit (null when all of it went in).
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public virtual Item? addItem(Item item)
    {
        this.clearNulls();
        IInventory items = this.GetItemsForPlayer();
        foreach (Item slot in items)
        {
            if (slot is not null && slot.canStackWith(item))
            {
                int left = slot.addToStack(item);
                if (left <= 0)
                    return null;
                item.Stack = left;
            }
        }

        if (items.Count < this.GetActualCapacity())
        {
            items.Add(item);
            return null;
        }

        return item;
    }

    /// <summary>An action on the chest opens it: a menu showing its items above the player's.</summary>
    public override bool checkForAction(Farmer who, bool justCheckingForActivity = false)
    {
        if (justCheckingForActivity)
            return true;
        Game1.activeClickableMenu = new StardewValley.Menus.ItemGrabMenu(this.GetItemsForPlayer(), this);
        return true;
    }
}
