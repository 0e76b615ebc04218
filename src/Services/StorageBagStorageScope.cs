/*
 * Tracks which item lists count as backpack or automatic-storage inventories, and whether
 * automatic storage is paused. The state lives in AsyncLocal values, so it follows the current
 * async flow. Callers open a scope with SuspendAutomaticStorage, EnterBackpackInventory or
 * EnterAutomaticStorageInventory and dispose it to undo the change. The Is… queries check the
 * pushed stacks first and then fall back to scanning each farmer's Items. Membership is always
 * decided by reference, never by equality. The chest helpers decide whether the open chest menu
 * shows an eligible player storage chest.
 */
using StardewValley;
using StardewValley.Menus;
using StardewValley.Objects;
using System.Linq;

namespace CommercializationOfStardewValley.Services;

public static class StorageBagStorageScope
{
    /// <summary>
    /// Counts nested suspensions, and any value above zero means suspended. Each
    /// SuspendAutomaticStorage adds one and each disposed Scope removes one, so two overlapping
    /// suspensions stay in force until both are disposed.
    /// </summary>
    private static readonly AsyncLocal<int> SuspendDepth = new();
    /// <summary>
    /// Holds the lists pushed by EnterBackpackInventory. It is null when none are active, and the
    /// scopes reset it to null when their stack empties.
    /// </summary>
    private static readonly AsyncLocal<Stack<IList<Item>>?> BackpackInventories = new();
    private static readonly AsyncLocal<Stack<IList<Item>>?> AutomaticStorageInventories = new();

    public static bool IsAutomaticStorageSuspended => SuspendDepth.Value > 0;

    /// <summary>
    /// Checks the pushed backpack lists first, then every farmer's Items. An item counts only if
    /// that exact object sits in a slot.
    /// </summary>
    public static bool IsBackpackItem(Item? item)
    {
        if (item is null)
            return false;

        Stack<IList<Item>>? activeBackpackInventories = BackpackInventories.Value;
        if (activeBackpackInventories is not null && activeBackpackInventories.Any(inventory => inventory.Any(slot => ReferenceEquals(slot, item))))
            return true;

        try
        {
            return Game1.getAllFarmers().Any(farmer =>
                farmer is not null
                && farmer.Items is not null
                && farmer.Items.Any(slot => ReferenceEquals(slot, item)));
        }
        catch
        {
            // Any exception while enumerating farmers is swallowed and reported as "not a backpack
            // item".
            return false;
        }
    }

    /// <summary>
    /// Returns the same result as IsAutomaticStorageTarget, so an item from a pushed
    /// automatic-storage list also qualifies, not only backpack items.
    /// </summary>
    public static bool IsBackpackAutomaticStorageTarget(Item? item)
    {
        return IsAutomaticStorageTarget(item);
    }

    public static bool IsAutomaticStorageTarget(Item? item)
    {
        // Suspension affects only this target query; IsAutomaticStorageItem still answers plain
        // membership while suspended.
        return !IsAutomaticStorageSuspended && IsAutomaticStorageItem(item);
    }

    public static bool IsAutomaticStorageItem(Item? item)
    {
        if (item is null)
            return false;

        Stack<IList<Item>>? activeInventories = AutomaticStorageInventories.Value;
        if (activeInventories is not null && activeInventories.Any(inventory => inventory.Any(slot => ReferenceEquals(slot, item))))
            return true;

        // Because of this fallback, every backpack item also counts as an automatic-storage item.
        return IsBackpackItem(item);
    }

    public static bool IsBackpackInventory(IList<Item>? items)
    {
        if (items is null)
            return false;

        Stack<IList<Item>>? activeBackpackInventories = BackpackInventories.Value;
        // Matches the list object itself, not its contents, so a copied list holding the same
        // items does not count.
        if (activeBackpackInventories is not null && activeBackpackInventories.Any(inventory => ReferenceEquals(inventory, items)))
            return true;

        try
        {
            return Game1.getAllFarmers().Any(farmer =>
                farmer is not null
                && farmer.Items is not null
                && ReferenceEquals(farmer.Items, items));
        }
        catch
        {
            return false;
        }
    }

    public static bool IsAutomaticStorageInventory(IList<Item>? items)
    {
        if (items is null)
            return false;

        Stack<IList<Item>>? activeInventories = AutomaticStorageInventories.Value;
        // The backpack check runs first, including its scan of all farmers, before the
        // automatic-storage stack is consulted.
        return IsBackpackInventory(items)
            || (activeInventories is not null && activeInventories.Any(inventory => ReferenceEquals(inventory, items)));
    }

    public static bool IsEligiblePlayerStorageChest(Chest? chest)
    {
        if (chest is null || StoreService.IsCosDeliveryPackage(chest))
            return false;
        // Only fridges or player chests pass, and delivery packages were already rejected.
        if (!chest.fridge.Value && !chest.playerChest.Value)
            return false;

        // Rejects special chest types by a case-insensitive substring of the enum name, so any
        // type name containing one of these words is excluded.
        string specialType = chest.SpecialChestType.ToString();
        return !specialType.Contains("Shipping", StringComparison.OrdinalIgnoreCase)
            && !specialType.Contains("AutoLoader", StringComparison.OrdinalIgnoreCase)
            && !specialType.Contains("Enricher", StringComparison.OrdinalIgnoreCase);
    }

    public static bool TryGetActivePlayerStorageChest(IList<Item>? items, out Chest? chest)
    {
        chest = null;
        // Requires the current menu to be an ItemGrabMenu whose context is an eligible chest.
        // chest stays null on every false return.
        if (items is null || Game1.activeClickableMenu is not ItemGrabMenu menu || menu.context is not Chest candidate || !IsEligiblePlayerStorageChest(candidate))
            return false;

        IList<Item>? chestItems = candidate.GetItemsForPlayer();
        // Accepts either the chest's item list for the current player or the list that the grab
        // menu actually displays.
        if (!ReferenceEquals(chestItems, items) && !ReferenceEquals(menu.ItemsToGrabMenu?.actualInventory, items))
            return false;

        chest = candidate;
        return true;
    }

    public static IDisposable SuspendAutomaticStorage()
    {
        // Each call must be matched by disposing the returned scope once. A second Dispose on the
        // same scope is ignored.
        SuspendDepth.Value++;
        return new Scope();
    }

    public static IDisposable EnterBackpackInventory(IList<Item>? inventory)
    {
        // A null inventory gets a shared no-op scope, so callers can always wrap the call in
        // using.
        if (inventory is null)
            return EmptyScope.Instance;

        // Creates the stack lazily in the current async context on first use.
        Stack<IList<Item>> activeInventories = BackpackInventories.Value ??= new Stack<IList<Item>>();
        activeInventories.Push(inventory);
        return new BackpackScope(inventory);
    }

    public static IDisposable EnterAutomaticStorageInventory(IList<Item>? inventory)
    {
        if (inventory is null)
            return EmptyScope.Instance;

        Stack<IList<Item>> activeInventories = AutomaticStorageInventories.Value ??= new Stack<IList<Item>>();
        activeInventories.Push(inventory);
        return new AutomaticStorageScope(inventory);
    }

    private sealed class Scope : IDisposable
    {
        private bool disposed;

        public void Dispose()
        {
            if (this.disposed)
                return;

            this.disposed = true;
            // Clamped so the count never drops below zero.
            SuspendDepth.Value = Math.Max(0, SuspendDepth.Value - 1);
        }
    }

    private sealed class BackpackScope : IDisposable
    {
        private readonly IList<Item> inventory;
        private bool disposed;

        public BackpackScope(IList<Item> inventory)
        {
            this.inventory = inventory;
        }

        public void Dispose()
        {
            if (this.disposed)
                return;

            this.disposed = true;
            Stack<IList<Item>>? activeInventories = BackpackInventories.Value;
            if (activeInventories is null || activeInventories.Count == 0)
                return;

            // In normal nested disposal this list is on top and is simply popped.
            if (ReferenceEquals(activeInventories.Peek(), this.inventory))
            {
                activeInventories.Pop();
            }
            else
            {
                // Out-of-order disposal rebuilds the stack without this list. With C, B, A from
                // top to bottom, disposing B makes Where yield C, A; Reverse then gives A, C, and
                // pushing restores C on top. Every reference to this list is removed, including
                // copies pushed by other scopes.
                IList<Item>[] remainingInventories = activeInventories
                    .Where(candidate => !ReferenceEquals(candidate, this.inventory))
                    .Reverse()
                    .ToArray();
                activeInventories.Clear();
                foreach (IList<Item> remainingInventory in remainingInventories)
                    activeInventories.Push(remainingInventory);
            }

            // Resets the value to null so the queries skip the stack entirely.
            if (activeInventories.Count == 0)
                BackpackInventories.Value = null;
        }
    }

    /// <summary>
    /// Mirrors BackpackScope, but for the automatic-storage stack.
    /// </summary>
    private sealed class AutomaticStorageScope : IDisposable
    {
        private readonly IList<Item> inventory;
        private bool disposed;

        public AutomaticStorageScope(IList<Item> inventory)
        {
            this.inventory = inventory;
        }

        public void Dispose()
        {
            if (this.disposed)
                return;

            this.disposed = true;
            Stack<IList<Item>>? activeInventories = AutomaticStorageInventories.Value;
            if (activeInventories is null || activeInventories.Count == 0)
                return;

            if (ReferenceEquals(activeInventories.Peek(), this.inventory))
            {
                activeInventories.Pop();
            }
            else
            {
                IList<Item>[] remainingInventories = activeInventories
                    .Where(candidate => !ReferenceEquals(candidate, this.inventory))
                    .Reverse()
                    .ToArray();
                activeInventories.Clear();
                foreach (IList<Item> remainingInventory in remainingInventories)
                    activeInventories.Push(remainingInventory);
            }

            if (activeInventories.Count == 0)
                AutomaticStorageInventories.Value = null;
        }
    }

    /// <summary>
    /// Shared do-nothing scope returned for null inventories.
    /// </summary>
    private sealed class EmptyScope : IDisposable
    {
        public static EmptyScope Instance { get; } = new();

        public void Dispose()
        {
        }
    }
}
