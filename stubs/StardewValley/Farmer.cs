// Stand-in for the game (StardewValley): the player (inventory, held item, money, team, sprite).
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Netcode;
using StardewValley.Characters;
using StardewValley.Inventories;
using StardewValley.Menus;
using StardewValley.Objects;
using StardewValley.Tools;

namespace StardewValley;

public class Farmer : Character
{
    private static long nextMultiplayerId = 1;

    private int currentToolIndex;

    /// <summary>The backpack: <see cref="MaxItems"/> slots, an empty slot holds null.</summary>
    public readonly Inventory Items = new();

    public readonly NetRef<Hat> hat = new();
    public readonly NetRef<Clothing> shirtItem = new();
    public readonly NetRef<Clothing> pantsItem = new();

    /// <summary>Friendship with each villager, by name.</summary>
    public readonly Dictionary<string, Friendship> friendshipData = new(StringComparer.Ordinal);

    /// <summary>Known cooking recipes and how many times each was cooked.</summary>
    public readonly Dictionary<string, int> cookingRecipes = new(StringComparer.Ordinal);

    /// <summary>The directions the player is walking in.</summary>
    public readonly List<int> movementDirections = new();

    public FarmerTeam team = new();

    /// <summary>The location the player is looking at from afar (planning a building), if any.</summary>
    public readonly NetString viewingLocation = new();

    /// <summary>The item held on the cursor in an inventory menu.</summary>
    public Item? CursorSlotItem { get; set; }

    public string? spouse;

    public Gender Gender;

    public bool CanMove = true;

    public bool UsingTool;

    public bool canReleaseTool;

    /// <summary>Where the arm is drawn relative to the body.</summary>
    public Vector2 armOffset;

    private Vector2 trajectory;

    public Farmer()
    {
        this.UniqueMultiplayerID = nextMultiplayerId++;
        this.FarmerSprite = new FarmerSprite();
        this.FarmerSprite.SetOwner(this);
        this.Sprite = this.FarmerSprite;
        this.FarmerRenderer = new FarmerRenderer("Characters\\Farmer\\farmer_base");
        this.speed = 5;
        this.MaxItems = 12;
    }

    public long UniqueMultiplayerID { get; set; }

    /// <summary>The player on this computer.</summary>
    public bool IsLocalPlayer => ReferenceEquals(this, Game1.player);

    public FarmerSprite FarmerSprite { get; }

    public FarmerRenderer FarmerRenderer { get; }

    /// <summary>Backpack slots; growing it adds empty slots.</summary>
    public int MaxItems
    {
        get => this.Items.Count;
        set
        {
            while (this.Items.Count < value)
                this.Items.Add(null!);
        }
    }

    /// <summary>The player's money (kept by the team, per player).</summary>
    public int Money
    {
        get => this.team.GetIndividualMoney(this);
        set => this.team.SetIndividualMoney(this, value);
    }

    /// <summary>The toolbar slot held.</summary>
    public int CurrentToolIndex
    {
        get => this.currentToolIndex;
        set => this.currentToolIndex = value;
    }

    /// <summary>The item in the held slot.</summary>
    public Item? CurrentItem => this.currentToolIndex >= 0 && this.currentToolIndex < this.Items.Count ? this.Items[this.currentToolIndex] : null;

    /// <summary>The held item, or puts an item in the held slot.</summary>
    public Item? ActiveItem
    {
        get => this.CurrentItem;
        set
        {
            if (this.currentToolIndex >= 0 && this.currentToolIndex < this.Items.Count)
                this.Items[this.currentToolIndex] = value!;
        }
    }

    /// <summary>The held item when it is an object (not a tool).</summary>
    public Object? ActiveObject
    {
        get => this.CurrentItem as Object;
        set => this.ActiveItem = value;
    }

    public Tool? CurrentTool => this.CurrentItem as Tool;

    /// <summary>The kind of pet the player chose.</summary>
    public string whichPetType = "Cat";

    /// <summary>The player's pet, if one lives in any location.</summary>
    public Pet? getPet() => Utility.getAllCharacters().OfType<Pet>().FirstOrDefault();

    public string getPetDisplayName() => this.getPet()?.displayName ?? string.Empty;

    /// <summary>Lets the player move again.</summary>
    public void forceCanMove()
    {
        this.CanMove = true;
        this.UsingTool = false;
        this.FarmerSprite.PauseForSingleAnimation = false;
    }

    /// <summary>Adds the item to the backpack; true when all of it went in.</summary>
    public bool addItemToInventoryBool(Item item, bool makeActiveObject = false)
    {
        Item? left = this.addItemToInventory(item);
        if (makeActiveObject && left is null)
        {
            int index = this.Items.IndexOf(item);
            if (index >= 0)
                this.CurrentToolIndex = index;
        }

        return left is null;
    }

    /// <summary>Adds the item to the backpack; what does not fit is dropped at the player's feet (the stand-in has no item-grab prompt).</summary>
    public void addItemByMenuIfNecessary(Item item, ItemGrabMenu.behaviorOnItemSelect? itemSelectedCallback = null)
    {
        if (this.addItemToInventory(item) is { } left)
            Game1.createItemDebris(left, this.getStandingPosition(), this.FacingDirection, this.currentLocation);
        else
            itemSelectedCallback?.Invoke(item, this);
    }

    /// <summary>The stand-in has no horses.</summary>
    public bool isRidingHorse() => false;

    /// <summary>
    /// Puts an item in the backpack: first onto stacks it can join, then into the first empty
    /// slot. Returns what did not fit (null when all of it went in).
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual Item? addItemToInventory(Item item, List<Item>? affectedItemsList = null)
    {
        if (item is null)
            return null;
        for (int i = 0; i < this.Items.Count; i++)
        {
            Item slot = this.Items[i];
            if (slot is null || !slot.canStackWith(item))
                continue;
            int before = item.Stack;
            int left = slot.addToStack(item);
            item.Stack = left;
            affectedItemsList?.Add(slot);
            this.OnItemReceived(item, before - left, slot);
            if (left <= 0)
                return null;
        }

        for (int i = 0; i < this.Items.Count; i++)
        {
            if (this.Items[i] is not null)
                continue;
            this.Items[i] = item;
            affectedItemsList?.Add(item);
            this.OnItemReceived(item, item.Stack, null);
            return null;
        }

        return item;
    }

    /// <summary>
    /// Puts an item into one backpack slot: an empty slot takes it, a stack it can join takes what
    /// fits, another item is swapped out. Returns what is left over or swapped out (null for nothing).
    /// </summary>
    public Item? addItemToInventory(Item item, int position)
    {
        if (item is null)
            return null;
        if (position < 0 || position >= this.Items.Count)
            return this.addItemToInventory(item);
        Item current = this.Items[position];
        if (current is null)
        {
            this.Items[position] = item;
            this.OnItemReceived(item, item.Stack, null);
            return null;
        }

        if (current.canStackWith(item))
        {
            int before = item.Stack;
            item.Stack = current.addToStack(item);
            this.OnItemReceived(item, before - item.Stack, current);
            return item.Stack > 0 ? item : null;
        }

        this.Items[position] = item;
        this.OnItemReceived(item, item.Stack, null);
        return current;
    }

    /// <summary>Called when an item (or part of a stack) arrives in the backpack: shows the HUD message unless hidden.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnItemReceived(Item item, int countAdded, Item? mergedIntoStack, bool hideHudNotification = false)
    {
        if (!hideHudNotification && countAdded > 0 && this.IsLocalPlayer)
            Game1.addHUDMessage(HUDMessage.ForItemGained(item, countAdded));
    }

    /// <summary>Takes the item out of its backpack slot.</summary>
    public void removeItemFromInventory(Item which)
    {
        int index = this.Items.IndexOf(which);
        if (index >= 0)
            this.Items[index] = null!;
    }

    /// <summary>Uses up one of the held item.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void reduceActiveItemByOne()
    {
        if (this.CurrentItem is not { } held)
            return;
        if (held.ConsumeStack(1) is null)
            this.removeItemFromInventory(held);
    }

    /// <summary>Stops any animation, tool use and walking.</summary>
    public void completelyStopAnimatingOrDoingAction()
    {
        this.UsingTool = false;
        this.canReleaseTool = false;
        this.movementDirections.Clear();
        this.FarmerSprite.ClearAnimation();
        this.FarmerSprite.PauseForSingleAnimation = false;
        this.Halt();
    }

    public override void Halt()
    {
        base.Halt();
        this.movementDirections.Clear();
    }

    /// <summary>Shows the player's arms empty (not carrying anything overhead).</summary>
    public void showNotCarrying()
    {
        this.FarmerSprite.PauseForSingleAnimation = false;
    }

    /// <summary>Sets the speed the player is thrown at (0 to stop).</summary>
    public void setTrajectory(Vector2 trajectory)
    {
        this.trajectory = trajectory;
    }

    public override void update(GameTime time, GameLocation location)
    {
        if (this.trajectory != Vector2.Zero)
        {
            this.Position += this.trajectory;
            this.trajectory *= 0.9f;
            if (this.trajectory.LengthSquared() < 0.01f)
                this.trajectory = Vector2.Zero;
        }

        base.update(time, location);

        // Stepping onto a warp takes the local player through it (doors open by an action instead).
        if (this.IsLocalPlayer && ReferenceEquals(location, this.currentLocation))
        {
            Rectangle box = this.GetBoundingBox();
            Warp? warp = location.warps.FirstOrDefault(w => !w.npcOnly.Value && box.Intersects(new Rectangle(w.X * 64 + 16, w.Y * 64 + 16, 32, 32)));
            if (warp is not null && Game1.getLocationFromName(warp.TargetName) is not null)
                Game1.warpFarmer(warp.TargetName, warp.TargetX, warp.TargetY, this.FacingDirection);
        }
    }

    /// <summary>Draws the player through its renderer.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void draw(SpriteBatch b)
    {
        if (this.currentLocation is null)
            return;
        this.FarmerRenderer.draw(
            b,
            this.FarmerSprite,
            this.FarmerSprite.SourceRect,
            this.getLocalPosition(Game1.viewport),
            new Vector2(0f, this.GetBoundingBox().Height),
            Math.Max(0f, this.StandingPixel.Y / 10000f),
            Color.White,
            0f,
            this);
        // A held object is carried above the head.
        if (this.ActiveObject is { } held)
            held.drawWhenHeld(b, this.getLocalPosition(Game1.viewport) + new Vector2(0f, -128f), this);
    }
}
