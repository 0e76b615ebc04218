// Stand-in for the game's mod loader (SMAPI): multiplayer peers and mod messages; a message goes only to connected peers, so with none it goes nowhere, and each one sent is printed (type, to whom, size in bytes, its JSON on one line).
using System.Text.Json;

namespace StardewModdingAPI;

public interface IMultiplayerPeer
{
    long PlayerID { get; }

    bool HasSmapi { get; }

    /// <summary>The mod with that id installed on the peer, or null.</summary>
    IMultiplayerPeerMod? GetMod(string? id);
}

public interface IMultiplayerPeerMod
{
    string ID { get; }
}

public sealed class MultiplayerPeer : IMultiplayerPeer
{
    private readonly List<PeerMod> mods;

    public MultiplayerPeer(long playerId, bool hasSmapi, IEnumerable<string> modIds)
    {
        this.PlayerID = playerId;
        this.HasSmapi = hasSmapi;
        this.mods = modIds.Select(id => new PeerMod(id)).ToList();
    }

    public long PlayerID { get; }

    public bool HasSmapi { get; }

    public IMultiplayerPeerMod? GetMod(string? id)
    {
        return this.mods.FirstOrDefault(mod => string.Equals(mod.ID, id, StringComparison.OrdinalIgnoreCase));
    }

    private sealed record PeerMod(string ID) : IMultiplayerPeerMod;
}

/// <summary>A message that was sent to one peer.</summary>
public sealed record SentModMessage(long ToPlayerID, string FromModID, string Type, string Json);

public sealed class MultiplayerHelper
{
    /// <summary>A message is sent as one line of JSON.</summary>
    private static readonly JsonSerializerOptions Options = new(JsonFiles.Options) { WriteIndented = false };

    private readonly string modId;

    public MultiplayerHelper(string modId)
    {
        this.modId = modId;
    }

    /// <summary>The connected peers (other players); the host's part adds and removes them.</summary>
    public List<IMultiplayerPeer> Peers { get; } = new();

    /// <summary>Every message delivered to a peer, in order.</summary>
    public List<SentModMessage> Sent { get; } = new();

    public IEnumerable<IMultiplayerPeer> GetConnectedPlayers() => this.Peers.ToArray();

    /// <summary>
    /// Sends the message (as JSON) to each connected peer that is among <paramref name="playerIDs"/> (all when null)
    /// and has one of <paramref name="modIDs"/> installed (any when null).
    /// </summary>
    public void SendMessage<TMessage>(TMessage message, string messageType, string[]? modIDs = null, long[]? playerIDs = null)
    {
        if (string.IsNullOrWhiteSpace(messageType))
            throw new ArgumentException("A message needs a type.", nameof(messageType));
        string? json = null;
        var to = new List<long>();
        foreach (IMultiplayerPeer peer in this.Peers)
        {
            if (playerIDs is not null && !playerIDs.Contains(peer.PlayerID))
                continue;
            if (modIDs is not null && !modIDs.Any(id => peer.GetMod(id) is not null))
                continue;
            json ??= JsonSerializer.Serialize(message, Options);
            this.Sent.Add(new SentModMessage(peer.PlayerID, this.modId, messageType, json));
            to.Add(peer.PlayerID);
        }
        if (json is not null)
            Console.WriteLine($"[multiplayer] {this.modId} sent {messageType} to {string.Join(",", to)} ({System.Text.Encoding.UTF8.GetByteCount(json)} bytes) {json}");
    }
}
