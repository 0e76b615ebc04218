// Stand-in for the game (StardewValley): furniture, a placed object with a tile footprint that can hold an object (a dish on a table).
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Netcode;

namespace StardewValley.Objects;

public class Furniture : Object
{
    /// <summary>Kinds of furniture (the values of <see cref="furniture_type"/>).</summary>
    public const int other = 0;
    public const int chair = 1;
    public const int bench = 2;
    public const int couch = 3;
    public const int table = 4;
    public const int longTable = 5;

    /// <summary>One of the kind constants above.</summary>
    public readonly NetInt furniture_type = new(other);

    /// <summary>The held object is drawn low on the furniture (a low table) instead of high.</summary>
    public readonly NetBool drawHeldObjectLow = new(false);

    public Furniture()
    {
        this.TypeDefinitionId = ItemRegistry.type_furniture;
    }

    /// <summary>Furniture of a kind, <paramref name="tilesWide"/> by <paramref name="tilesHigh"/> tiles, with its top-left corner on <paramref name="tile"/>.</summary>
    public Furniture(string itemId, Vector2 tile, int furnitureType, int tilesWide, int tilesHigh)
        : this()
    {
        this.ItemId = itemId;
        this.TileLocation = tile;
        this.furniture_type.Value = furnitureType;
        this.boundingBox.Value = new Rectangle((int)tile.X * 64, (int)tile.Y * 64, tilesWide * 64, tilesHigh * 64);
    }

    public bool IsTable()
    {
        return this.furniture_type.Value is table or longTable;
    }

    /// <summary>Puts an object on the furniture (a dish on a table), replacing what it held.</summary>
    public void SetHeldObject(Object? obj)
    {
        this.heldObject.Value = obj;
        if (obj is not null)
            obj.TileLocation = this.TileLocation;
    }

    /// <summary>The box (in pixels) overlaps the furniture's box, which blocks movement.</summary>
    public bool IntersectsForCollision(Rectangle rect)
    {
        return this.boundingBox.Value.Intersects(rect);
    }

    /// <summary>How many can sit on it: one on a chair, two on a bench or couch, none otherwise.</summary>
    public int GetSeatCapacity()
    {
        return this.furniture_type.Value switch
        {
            chair => 1,
            bench or couch => 2,
            _ => 0,
        };
    }

    /// <summary>Draws the furniture's sprite over its box, then the held object above the box's centre.</summary>
    public override void draw(SpriteBatch spriteBatch, int x, int y, float alpha = 1f)
    {
        Rectangle box = this.boundingBox.Value;
        var itemData = ItemRegistry.GetDataOrErrorItem(this.QualifiedItemId);
        float depth = (box.Bottom - 8) / 10000f;
        spriteBatch.Draw(
            itemData.GetTexture(),
            Game1.GlobalToLocal(Game1.viewport, new Vector2(box.X, box.Y)),
            itemData.GetSourceRect(),
            Color.White * alpha,
            0f,
            Vector2.Zero,
            4f,
            SpriteEffects.None,
            depth);

        if (this.heldObject.Value is { } held)
        {
            var heldData = ItemRegistry.GetDataOrErrorItem(held.QualifiedItemId);
            spriteBatch.Draw(
                heldData.GetTexture(),
                Game1.GlobalToLocal(Game1.viewport, new Vector2(box.Center.X - 32, box.Center.Y - (this.drawHeldObjectLow.Value ? 32 : 85))),
                heldData.GetSourceRect(),
                Color.White * alpha,
                0f,
                Vector2.Zero,
                4f,
                SpriteEffects.None,
                depth + 0.0001f);
        }
    }
}
