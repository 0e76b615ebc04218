// Stand-in for the game's network-sync library (Netcode): a synchronized list that announces what is added to or removed from it.
using System.Collections;

namespace Netcode;

/// <summary>A list of items that raises <see cref="OnValueAdded"/> / <see cref="OnValueRemoved"/> when its contents change.</summary>
public class NetCollection<T> : IList<T>
{
    public delegate void ContentsChangeEvent(T value);

    /// <summary>
    /// The contents live only in this local list and no change is sent anywhere, unlike the game's
    /// Netcode collection, which keeps its contents in sync across players in a multiplayer
    /// session.
    /// </summary>
    private readonly List<T> items = new();

    public event ContentsChangeEvent? OnValueAdded;

    public event ContentsChangeEvent? OnValueRemoved;

    public NetCollection() { }

    public NetCollection(IEnumerable<T> values)
    {
        this.items.AddRange(values);
    }

    public int Count => this.items.Count;

    public bool IsReadOnly => false;

    public T this[int index]
    {
        get => this.items[index];
        set
        {
            T old = this.items[index];
            this.items[index] = value;
            this.OnValueRemoved?.Invoke(old);
            this.OnValueAdded?.Invoke(value);
        }
    }

    public void Add(T item)
    {
        this.items.Add(item);
        this.OnValueAdded?.Invoke(item);
    }

    public void Insert(int index, T item)
    {
        this.items.Insert(index, item);
        this.OnValueAdded?.Invoke(item);
    }

    public bool Remove(T item)
    {
        if (!this.items.Remove(item))
            return false;
        this.OnValueRemoved?.Invoke(item);
        return true;
    }

    public void RemoveAt(int index)
    {
        T old = this.items[index];
        this.items.RemoveAt(index);
        this.OnValueRemoved?.Invoke(old);
    }

    public void Clear()
    {
        T[] removed = this.items.ToArray();
        this.items.Clear();
        foreach (T item in removed)
            this.OnValueRemoved?.Invoke(item);
    }

    public bool Contains(T item) => this.items.Contains(item);

    public int IndexOf(T item) => this.items.IndexOf(item);

    public void CopyTo(T[] array, int arrayIndex) => this.items.CopyTo(array, arrayIndex);

    public List<T>.Enumerator GetEnumerator() => this.items.GetEnumerator();

    IEnumerator<T> IEnumerable<T>.GetEnumerator() => this.items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => this.items.GetEnumerator();
}
