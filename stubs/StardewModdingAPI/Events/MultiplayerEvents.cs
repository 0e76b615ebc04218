// Stand-in for the game's mod loader (SMAPI): the multiplayer events (a peer connected or left, a mod message arrived).
using System.Text.Json;

namespace StardewModdingAPI.Events;

public sealed class MultiplayerEvents
{
    private readonly EventRaiser raiser;

    internal MultiplayerEvents(EventRaiser raiser)
    {
        this.raiser = raiser;
    }

    public event EventHandler<PeerConnectedEventArgs>? PeerConnected;
    public event EventHandler<PeerDisconnectedEventArgs>? PeerDisconnected;
    public event EventHandler<ModMessageReceivedEventArgs>? ModMessageReceived;

    public void RaisePeerConnected(IMultiplayerPeer peer) => this.raiser.Raise(nameof(this.PeerConnected), this.PeerConnected, this, new PeerConnectedEventArgs(peer));
    public void RaisePeerDisconnected(IMultiplayerPeer peer) => this.raiser.Raise(nameof(this.PeerDisconnected), this.PeerDisconnected, this, new PeerDisconnectedEventArgs(peer));
    public void RaiseModMessageReceived(ModMessageReceivedEventArgs args) => this.raiser.Raise(nameof(this.ModMessageReceived), this.ModMessageReceived, this, args);
}

public sealed class PeerConnectedEventArgs : EventArgs
{
    public PeerConnectedEventArgs(IMultiplayerPeer peer)
    {
        this.Peer = peer;
    }

    public IMultiplayerPeer Peer { get; }
}

public sealed class PeerDisconnectedEventArgs : EventArgs
{
    public PeerDisconnectedEventArgs(IMultiplayerPeer peer)
    {
        this.Peer = peer;
    }

    public IMultiplayerPeer Peer { get; }
}

/// <summary>A message from another player's mod; its body travels as JSON.</summary>
public sealed class ModMessageReceivedEventArgs : EventArgs
{
    private readonly string json;

    public ModMessageReceivedEventArgs(long fromPlayerId, string fromModId, string type, string json)
    {
        this.FromPlayerID = fromPlayerId;
        this.FromModID = fromModId;
        this.Type = type;
        this.json = json;
    }

    /// <summary>A message as another player's mod would send it (the host's part passes the object; it is carried as JSON).</summary>
    public static ModMessageReceivedEventArgs From<TMessage>(long fromPlayerId, string fromModId, string type, TMessage message)
    {
        return new ModMessageReceivedEventArgs(fromPlayerId, fromModId, type, JsonSerializer.Serialize(message, JsonFiles.Options));
    }

    public long FromPlayerID { get; }

    public string FromModID { get; }

    public string Type { get; }

    public TModel ReadAs<TModel>()
    {
        return JsonSerializer.Deserialize<TModel>(this.json, JsonFiles.Options)!;
    }
}
