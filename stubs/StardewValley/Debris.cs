// Stand-in for the game (StardewValley): items lying on the ground of a location, until a player collects them.
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Netcode;

namespace StardewValley;

public class Debris
{
    public enum DebrisType
    {
        CHUNKS,
        LETTERS,
        SQUARES,
        ARCHAEOLOGY,
        OBJECT,
        SPRITECHUNKS,
        NUMBERS,
        RESOURCE,
    }

    public readonly NetEnum<DebrisType> debrisType = new(DebrisType.OBJECT);

    /// <summary>The qualified id of the item, when the debris names one instead of holding it.</summary>
    public readonly NetString itemId = new();

    public int itemQuality;

    /// <summary>The item lying there, if the debris holds one.</summary>
    public Item? item;

    public readonly List<Chunk> Chunks = new();

    /// <summary>An item dropped at a pixel position.</summary>
    public Debris(Item item, Vector2 debrisOrigin)
    {
        this.item = item;
        this.itemId.Value = item.QualifiedItemId;
        this.itemQuality = item.Quality;
        this.Chunks.Add(new Chunk(debrisOrigin));
    }

    /// <summary>Where the debris lies, in pixels.</summary>
    public Vector2 Position => this.Chunks.Count > 0 ? this.Chunks[0].position.Value : Vector2.Zero;

    /// <summary>The player picks the debris up into the backpack. Returns true when all of it was taken.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool collect(Farmer farmer, Chunk? chunk = null)
    {
        Item? taken = this.item;
        if (taken is null && this.debrisType.Value == DebrisType.OBJECT && !string.IsNullOrWhiteSpace(this.itemId.Value))
            taken = ItemRegistry.Create(this.itemId.Value, 1, this.itemQuality, allowNull: true);
        if (taken is null)
            return true;
        Item? left = farmer.addItemToInventory(taken);
        this.item = left;
        return left is null;
    }
}
