// Stand-in for the game's mod loader (SMAPI): the player events (inventory changed, warped to another location).
using StardewValley;

namespace StardewModdingAPI.Events;

public sealed class PlayerEvents
{
    private readonly EventRaiser raiser;

    internal PlayerEvents(EventRaiser raiser)
    {
        this.raiser = raiser;
    }

    public event EventHandler<InventoryChangedEventArgs>? InventoryChanged;
    public event EventHandler<WarpedEventArgs>? Warped;

    public void RaiseInventoryChanged(Farmer player, bool isLocalPlayer, IEnumerable<Item> added) => this.raiser.Raise(nameof(this.InventoryChanged), this.InventoryChanged, this, new InventoryChangedEventArgs(player, isLocalPlayer, added));
    public void RaiseWarped(GameLocation newLocation, bool isLocalPlayer) => this.raiser.Raise(nameof(this.Warped), this.Warped, this, new WarpedEventArgs(newLocation, isLocalPlayer));
}

/// <summary>
/// Only added items are reported in this stub; SMAPI's args also list Removed items and
/// QuantityChanged stacks.
/// </summary>
public sealed class InventoryChangedEventArgs : EventArgs
{
    public InventoryChangedEventArgs(Farmer player, bool isLocalPlayer, IEnumerable<Item> added)
    {
        this.Player = player;
        this.IsLocalPlayer = isLocalPlayer;
        this.Added = added.ToArray();
    }

    public Farmer Player { get; }

    public bool IsLocalPlayer { get; }

    /// <summary>Items newly in the inventory.</summary>
    public IEnumerable<Item> Added { get; }
}

/// <summary>
/// SMAPI's args also give the Player and the OldLocation; this stub has neither.
/// </summary>
public sealed class WarpedEventArgs : EventArgs
{
    public WarpedEventArgs(GameLocation newLocation, bool isLocalPlayer)
    {
        this.NewLocation = newLocation;
        this.IsLocalPlayer = isLocalPlayer;
    }

    public GameLocation NewLocation { get; }

    public bool IsLocalPlayer { get; }
}
