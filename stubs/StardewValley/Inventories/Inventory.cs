// Stand-in for the game (StardewValley): an inventory, a list of item slots (a slot may be empty, i.e. null).
using System.Collections;

namespace StardewValley.Inventories;

/// <summary>A list of item slots.</summary>
public interface IInventory : IList<Item>
{
}

/// <summary>A plain list of item slots; an empty slot holds null.</summary>
public class Inventory : IInventory
{
    private readonly List<Item> items = new();

    public int Count => this.items.Count;

    public bool IsReadOnly => false;

    public Item this[int index]
    {
        get => this.items[index];
        set => this.items[index] = value;
    }

    public void Add(Item item) => this.items.Add(item);

    public void Insert(int index, Item item) => this.items.Insert(index, item);

    public bool Remove(Item item) => this.items.Remove(item);

    public void RemoveAt(int index) => this.items.RemoveAt(index);

    public void Clear() => this.items.Clear();

    public bool Contains(Item item) => this.items.Contains(item);

    public int IndexOf(Item item) => this.items.IndexOf(item);

    public void CopyTo(Item[] array, int arrayIndex) => this.items.CopyTo(array, arrayIndex);

    public IEnumerator<Item> GetEnumerator() => this.items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => this.items.GetEnumerator();
}
