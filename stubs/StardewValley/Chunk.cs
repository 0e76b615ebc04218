// Stand-in for the game (StardewValley): one piece of a debris (where it lies).
using Microsoft.Xna.Framework;
using Netcode;

namespace StardewValley;

public class Chunk
{
    public readonly NetVector2 position = new();

    public Chunk(Vector2 position)
    {
        this.position.Value = position;
    }
}
