// Stand-in for the game (StardewValley): a path over passable tiles of a location that walks its character one step per update.
using Microsoft.Xna.Framework;

namespace StardewValley.Pathfinding;

/// <summary>One tile visited by the path search.</summary>
public class PathNode
{
    public readonly int x;
    public readonly int y;
    public PathNode? parent;

    public PathNode(int x, int y, PathNode? parent)
    {
        this.x = x;
        this.y = y;
        this.parent = parent;
    }
}

/// <summary>
/// Holds a path (the next tile on top) and moves its character toward each tile in turn, calling
/// the end behavior once the last tile is reached.
/// </summary>
public class PathFindController
{
    public delegate void endBehavior(Character c, GameLocation location);

    public delegate bool isAtEnd(PathNode currentNode, Point endPoint, GameLocation location, Character c);

    /// <summary>Tiles are 64 pixels wide.</summary>
    private const int TileSize = 64;

    public Character character;
    public GameLocation location;
    public Stack<Point> pathToEndPoint;
    public Point endPoint;
    public int finalFacingDirection = -1;
    public bool nonDestructivePathing;
    public bool NPCSchedule;
    public endBehavior? endBehaviorFunction;

    public PathFindController(Stack<Point> pathToEndPoint, GameLocation location, Character c, Point endPoint)
    {
        this.pathToEndPoint = pathToEndPoint;
        this.location = location;
        this.character = c;
        this.endPoint = endPoint;
    }

    /// <summary>The default end test: the node is the end point itself.</summary>
    public static bool isAtEndPoint(PathNode currentNode, Point endPoint, GameLocation location, Character c)
    {
        return currentNode.x == endPoint.X && currentNode.y == endPoint.Y;
    }

    /// <summary>
    /// Shortest-path search (A*, steps weighed by the distance still to go to
    /// <paramref name="endPoint"/>) over the location's passable tiles from the start until
    /// <paramref name="endFunction"/> accepts a node, expanding at most <paramref name="limit"/> nodes.
    /// The result has the start on top and the tile the search ended on at the bottom; null when
    /// nothing was found.
    /// </summary>
    public static Stack<Point>? findPath(Point startPoint, Point endPoint, isAtEnd endFunction, GameLocation location, Character character, int limit)
    {
        if (location is null)
            return null;

        int Remaining(Point tile) => Math.Abs(tile.X - endPoint.X) + Math.Abs(tile.Y - endPoint.Y);
        var open = new PriorityQueue<(PathNode Node, int Steps), int>();
        var seen = new HashSet<Point> { startPoint };
        open.Enqueue((new PathNode(startPoint.X, startPoint.Y, null), 0), Remaining(startPoint));
        int expanded = 0;
        while (open.Count > 0 && expanded < limit)
        {
            (PathNode node, int steps) = open.Dequeue();
            expanded++;
            if (endFunction(node, endPoint, location, character))
                return reconstructPath(node);

            foreach (Point step in new[] { new Point(0, -1), new Point(1, 0), new Point(0, 1), new Point(-1, 0) })
            {
                var next = new Point(node.x + step.X, node.y + step.Y);
                if (!seen.Add(next) || !isTilePassableFor(location, next, character))
                    continue;
                open.Enqueue((new PathNode(next.X, next.Y, node), steps + 1), steps + 1 + Remaining(next));
            }
        }

        return null;
    }

    private static Stack<Point> reconstructPath(PathNode end)
    {
        var path = new Stack<Point>();
        for (PathNode? node = end; node is not null; node = node.parent)
            path.Push(new Point(node.x, node.y));
        return path;
    }

    /// <summary>A tile is passable when it is on the map and a character-sized box there collides with nothing.</summary>
    private static bool isTilePassableFor(GameLocation location, Point tile, Character character)
    {
        if (!location.isTileOnMap(tile.X, tile.Y))
            return false;
        var box = new Rectangle(tile.X * TileSize + 1, tile.Y * TileSize + 1, TileSize - 2, TileSize - 2);
        return !location.isCollidingPosition(box, Game1.viewport, false, 0, false, character, true, false, false, false);
    }

    /// <summary>
    /// Moves the character one step toward the next tile. Returns true once the path is finished
    /// (the final facing is applied and the end behavior called), or when a warp on the way took
    /// the character to another location.
    /// </summary>
    public virtual bool update(GameTime time)
    {
        if (this.character is null)
            return true;

        while (this.pathToEndPoint.Count > 0)
        {
            Point next = this.pathToEndPoint.Peek();
            var target = new Vector2(next.X * TileSize, next.Y * TileSize);
            Vector2 position = this.character.Position;
            Vector2 offset = target - position;
            if (offset == Vector2.Zero)
            {
                this.pathToEndPoint.Pop();
                continue;
            }

            float step = Math.Max(1, this.character.speed + (int)this.character.addedSpeed);
            int direction = Math.Abs(offset.X) > Math.Abs(offset.Y)
                ? (offset.X > 0 ? 1 : 3)
                : (offset.Y > 0 ? 2 : 0);
            this.character.faceDirection(direction);
            if (offset.Length() <= step)
            {
                this.character.Position = target;
            }
            else
            {
                // A full step is the character's own move towards the next tile, which the location may block.
                this.character.SetMovingUp(direction == 0);
                this.character.SetMovingRight(direction == 1);
                this.character.SetMovingDown(direction == 2);
                this.character.SetMovingLeft(direction == 3);
                this.character.MovePosition(time, Game1.viewport, this.location);
                this.character.Halt();
            }

            GameLocation before = this.location;
            this.handleWarps(this.character.GetBoundingBox());
            if (!ReferenceEquals(before, this.location))
            {
                // The rest of the path was on the map left behind: the walk ends at the warp.
                this.pathToEndPoint.Clear();
                return true;
            }

            return false;
        }

        if (this.finalFacingDirection >= 0)
            this.character.faceDirection(this.finalFacingDirection);
        this.endBehaviorFunction?.Invoke(this.character, this.location);
        return true;
    }

    /// <summary>When the centre of the character's box is on a warp or door of the location, the character is moved through it.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void handleWarps(Rectangle position)
    {
        if (this.location is null || this.character is not NPC npc)
            return;

        Warp? warp = this.location.isCollidingWithWarpOrDoor(new Rectangle(position.Center.X, position.Center.Y, 1, 1), npc);
        if (warp is null)
            return;
        Game1.warpCharacter(npc, warp.TargetName, new Point(warp.TargetX, warp.TargetY));
        this.location = npc.currentLocation ?? this.location;
    }
}
