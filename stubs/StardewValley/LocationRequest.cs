// Stand-in for the game (StardewValley): a request to warp the player to a location; OnWarp runs once the player is there.
namespace StardewValley;

public class LocationRequest
{
    public delegate void Callback();

    public LocationRequest(string name, bool isStructure, GameLocation location)
    {
        this.Name = name;
        this.IsStructure = isStructure;
        this.Location = location;
    }

    public event Callback? OnWarp;

    public string Name { get; }

    public bool IsStructure { get; }

    public GameLocation Location { get; }

    internal void Warped()
    {
        this.OnWarp?.Invoke();
    }
}
