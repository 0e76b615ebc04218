// Stand-in for the game (StardewValley): a warp from a tile of one location to a tile of another.
using Netcode;

namespace StardewValley;

public class Warp
{
    public Warp(int x, int y, string targetName, int targetX, int targetY, bool flipFarmer, bool npcOnly = false)
    {
        this.X = x;
        this.Y = y;
        this.TargetName = targetName;
        this.TargetX = targetX;
        this.TargetY = targetY;
        this.flipFarmer = flipFarmer;
        this.npcOnly.Value = npcOnly;
    }

    public int X { get; set; }

    public int Y { get; set; }

    public string TargetName { get; set; }

    public int TargetX { get; set; }

    public int TargetY { get; set; }

    public bool flipFarmer;

    /// <summary>Only characters other than the players take it.</summary>
    public readonly NetBool npcOnly = new(false);

    public override string ToString() => $"({this.X}, {this.Y}) -> {this.TargetName} ({this.TargetX}, {this.TargetY})";
}
