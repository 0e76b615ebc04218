using System.Text.Json;
using CommercializationOfStardewValley.Models;
using StardewModdingAPI;
using StardewModdingAPI.Events;
using StardewValley;

namespace CommercializationOfStardewValley.Services;

/// <summary>
/// Carries the facts a farmhand's screens need between the host, who owns the mod's save, and the
/// farmhands, whose own save state is empty. The host sends the shared world facts
/// (<see cref="CosWorldFacts"/>) and each farmhand's own progression (<see cref="CosPlayerFacts"/>)
/// through the mod loader's multiplayer messages when they change and when a farmhand connects; a
/// farmhand applies them to its state. When a farmhand's state is saved, its progression goes back
/// to the host, which keeps it only if it was built on the world facts the host last sent.
/// </summary>
public sealed class MultiplayerFactService
{
    /// <summary>Receivers match these types with an ordinal comparison.</summary>
    private const string WorldFactsMessageType = "CosWorldFactsV1";
    private const string PlayerFactsMessageType = "CosPlayerFactsV1";
    /// <summary>How often the host compares the facts with what it last sent: once a second.</summary>
    private const int CheckIntervalTicks = 60;

    private static readonly JsonSerializerOptions CompareOptions = new() { IncludeFields = true };

    private readonly ServiceHub services;
    /// <summary>Host: the last world facts sent, as JSON without their revision.</summary>
    private string lastWorldFactsJson = "";
    /// <summary>Host: per farmhand, the last progression sent, as JSON.</summary>
    private readonly Dictionary<long, string> lastPlayerFactsJson = new();
    /// <summary>Host: counts changes of the world facts; farmhand: the last revision applied.</summary>
    private long worldRevision;
    private int nextCheckTick;
    /// <summary>
    /// Farmhand: the last facts received, applied again when the farmhand's save state is reset
    /// on load, since the host may send them before the farmhand's save is loaded.
    /// </summary>
    private CosWorldFacts? receivedWorldFacts;
    private CosPlayerFacts? receivedPlayerFacts;

    public MultiplayerFactService(ServiceHub services)
    {
        this.services = services;
        // ModEntry's own message handler does not pass these types on, so the service listens
        // for them itself.
        services.Helper.Events.Multiplayer.ModMessageReceived += OnModMessageReceived;
    }

    /// <summary>
    /// Host: the next Update sends the facts to every farmhand. Farmhand: applies again any facts
    /// already received, as the save state was just reset.
    /// </summary>
    public void OnSaveLoaded()
    {
        if (Context.IsMainPlayer)
        {
            lastWorldFactsJson = "";
            lastPlayerFactsJson.Clear();
            nextCheckTick = 0;
            return;
        }
        if (receivedWorldFacts is not null)
            ApplyWorldFacts(receivedWorldFacts);
        if (receivedPlayerFacts is not null)
            ApplyPlayerFacts(receivedPlayerFacts);
    }

    /// <summary>
    /// Host: a farmhand that just connected gets the current facts right away. When they changed
    /// since the last send, every farmhand gets the new revision.
    /// </summary>
    public void OnPeerConnected(long playerId)
    {
        if (!Context.IsMainPlayer || !Context.IsWorldReady || !GetModPeers().Contains(playerId))
            return;
        SendCurrentFacts(playerId);
    }

    /// <summary>
    /// Host, once a second: when the world facts differ from those last sent, their revision goes
    /// up and every farmhand with the mod gets them; each farmhand's own progression is sent
    /// when it changed.
    /// </summary>
    public void Update()
    {
        if (!Context.IsWorldReady || !Context.IsMainPlayer || !Context.IsMultiplayer || Game1.ticks < nextCheckTick)
            return;
        nextCheckTick = Game1.ticks + CheckIntervalTicks;
        long[] peers = GetModPeers();
        if (peers.Length == 0)
            return;

        if (!BroadcastWorldFactsIfChanged(peers))
            services.NetworkDiagnostics.RecordSuppressed("world-facts");
        foreach (long playerId in peers)
            SendPlayerFactsIfChanged(playerId);
    }

    /// <summary>Forgets everything sent and received (return to title).</summary>
    public void Reset()
    {
        lastWorldFactsJson = "";
        lastPlayerFactsJson.Clear();
        worldRevision = 0;
        nextCheckTick = 0;
        receivedWorldFacts = null;
        receivedPlayerFacts = null;
    }

    /// <summary>
    /// Farmhand: sends its progression to the host, with the world revision it was built on. The
    /// host owns the files, so this is how a farmhand's save reaches them.
    /// </summary>
    public void PublishLocalProgression()
    {
        // Until the host's facts arrived, the local progression is an empty stand-in and must not
        // replace the host's.
        if (Context.IsMainPlayer || !Context.IsWorldReady || receivedWorldFacts is null || Game1.player is null || Game1.MasterPlayer is null)
            return;
        var facts = new CosPlayerFacts
        {
            PlayerId = Game1.player.UniqueMultiplayerID,
            BaseWorldRevision = worldRevision,
            Progression = services.ProgressScopes.GetForPlayer(Game1.player)
        };
        SendTo(facts, PlayerFactsMessageType, Game1.MasterPlayer.UniqueMultiplayerID);
    }

    private void OnModMessageReceived(object? sender, ModMessageReceivedEventArgs e)
    {
        if (!e.FromModID.Equals(services.Manifest.UniqueID, StringComparison.OrdinalIgnoreCase))
            return;
        try
        {
            if (e.Type.Equals(WorldFactsMessageType, StringComparison.Ordinal))
                ReceiveWorldFacts(e);
            else if (e.Type.Equals(PlayerFactsMessageType, StringComparison.Ordinal))
                ReceivePlayerFacts(e);
        }
        catch (Exception ex)
        {
            services.Monitor.Log($"COS ignored an invalid multiplayer facts message ({e.Type}): {ex.Message}", LogLevel.Warn);
        }
    }

    /// <summary>Farmhand: only world facts from the host, newer than the last applied, count.</summary>
    private void ReceiveWorldFacts(ModMessageReceivedEventArgs e)
    {
        if (Context.IsMainPlayer || e.FromPlayerID != Game1.MasterPlayer?.UniqueMultiplayerID)
            return;
        CosWorldFacts facts = e.ReadAs<CosWorldFacts>();
        if (facts is null || facts.Revision < worldRevision)
            return;
        services.NetworkDiagnostics.RecordReceived("world-facts");
        worldRevision = facts.Revision;
        receivedWorldFacts = facts;
        ApplyWorldFacts(facts);
    }

    /// <summary>
    /// Host: a farmhand's own progression, kept when built on the current world revision; a
    /// stale one is dropped and the farmhand gets the current facts instead. Farmhand: its
    /// progression as the host holds it.
    /// </summary>
    private void ReceivePlayerFacts(ModMessageReceivedEventArgs e)
    {
        CosPlayerFacts facts = e.ReadAs<CosPlayerFacts>();
        if (facts is null || facts.Progression is null)
            return;
        if (!Context.IsMainPlayer)
        {
            if (e.FromPlayerID != Game1.MasterPlayer?.UniqueMultiplayerID || facts.PlayerId != Game1.player?.UniqueMultiplayerID)
                return;
            services.NetworkDiagnostics.RecordReceived("player-facts");
            receivedPlayerFacts = facts;
            ApplyPlayerFacts(facts);
            return;
        }

        // A farmhand may only publish its own progression.
        if (facts.PlayerId != e.FromPlayerID || !Context.IsWorldReady)
            return;
        services.NetworkDiagnostics.RecordReceived("player-facts");
        // Kept only when nothing changed on the host since the facts the farmhand built on were
        // sent; otherwise the farmhand gets the current facts, and its change is dropped rather
        // than overwriting newer host state.
        bool current = worldRevision > 0
            && facts.BaseWorldRevision == worldRevision
            && JsonSerializer.Serialize(BuildWorldFacts(), CompareOptions).Equals(lastWorldFactsJson, StringComparison.Ordinal)
            && (!services.ProgressScopes.UsesSeparateWallets
                || !lastPlayerFactsJson.TryGetValue(facts.PlayerId, out string? lastSent)
                || lastSent.Equals(JsonSerializer.Serialize(services.ProgressScopes.GetForPlayerId(facts.PlayerId), CompareOptions), StringComparison.Ordinal));
        if (!current)
        {
            SendCurrentFacts(e.FromPlayerID);
            return;
        }
        ApplyPlayerFacts(facts);
        lastPlayerFactsJson[facts.PlayerId] = JsonSerializer.Serialize(facts.Progression, CompareOptions);
        services.Save.Save();
        // The change reaches the other farmhands with the next check.
        nextCheckTick = 0;
    }

    private CosWorldFacts BuildWorldFacts()
    {
        SaveData save = services.Save.Current;
        return new CosWorldFacts
        {
            Day = Game1.Date.TotalDays,
            SharedProgression = save.SharedProgression,
            OpenStores = save.OpenStores,
            StoreBranches = save.StoreBranches,
            ShopBranchProfiles = save.ShopBranchProfiles,
            OpenedStoreLocationNames = save.OpenedStoreLocationNames,
            StoreAreas = save.StoreAreas,
            PosterRacks = save.PosterRacks,
            PromotionWindow = save.ShopSimulation.PromotionWindow,
            DailyMarketStates = save.DailyMarketStates,
            DailyMarketFamilyStates = save.DailyMarketFamilyStates,
            DailyMarketItemDemandStates = save.DailyMarketItemDemandStates,
            MarketDistribution = save.MarketDistribution,
            UsesSeparateWallets = services.ProgressScopes.UsesSeparateWallets,
            IsStoreOpen = save.IsStoreOpen
        };
    }

    private void ApplyWorldFacts(CosWorldFacts facts)
    {
        SaveData save = services.Save.Current;
        save.SharedProgression = facts.SharedProgression ?? new ProgressionState();
        save.OpenStores = facts.OpenStores ?? new List<OpenStoreState>();
        save.StoreBranches = facts.StoreBranches ?? new List<StoreBranchState>();
        save.ShopBranchProfiles = facts.ShopBranchProfiles ?? new List<ShopBranchProfileState>();
        save.OpenedStoreLocationNames = facts.OpenedStoreLocationNames ?? new List<string>();
        save.StoreAreas = facts.StoreAreas ?? new List<StoreAreaState>();
        save.PosterRacks = facts.PosterRacks ?? new List<PosterRackState>();
        save.ShopSimulation.PromotionWindow = facts.PromotionWindow ?? new PromotionWindowState();
        save.DailyMarketStates = facts.DailyMarketStates ?? new List<DailyMarketState>();
        save.DailyMarketFamilyStates = facts.DailyMarketFamilyStates ?? new List<DailyMarketFamilyState>();
        save.DailyMarketItemDemandStates = facts.DailyMarketItemDemandStates ?? new List<DailyMarketItemDemandState>();
        save.MarketDistribution = facts.MarketDistribution ?? new MarketDistributionState();
        save.IsStoreOpen = facts.IsStoreOpen;
    }

    /// <summary>
    /// Puts a player's progression where ProgressScopeService looks for it: the player's own
    /// record with separate wallets, the shared one otherwise.
    /// </summary>
    private void ApplyPlayerFacts(CosPlayerFacts facts)
    {
        SaveData save = services.Save.Current;
        long scopePlayerId = ProgressionScopeAlgorithms.ResolveScopePlayerId(services.ProgressScopes.UsesSeparateWallets, facts.PlayerId);
        if (scopePlayerId == ProgressionScopeAlgorithms.SharedScopePlayerId)
        {
            save.SharedProgression = facts.Progression;
            return;
        }
        save.PlayerProgressions ??= new List<PlayerProgressionState>();
        PlayerProgressionState? record = save.PlayerProgressions.FirstOrDefault(candidate => candidate.PlayerId == scopePlayerId);
        if (record is null)
            save.PlayerProgressions.Add(new PlayerProgressionState { PlayerId = scopePlayerId, Progression = facts.Progression });
        else
            record.Progression = facts.Progression;
    }

    /// <summary>
    /// Host: with separate wallets a farmhand's progression is its own record, sent when it
    /// changed; with shared progression the world facts already carry it.
    /// </summary>
    private void SendPlayerFactsIfChanged(long playerId)
    {
        if (!services.ProgressScopes.UsesSeparateWallets)
            return;
        var facts = new CosPlayerFacts
        {
            PlayerId = playerId,
            BaseWorldRevision = worldRevision,
            Progression = services.ProgressScopes.GetForPlayerId(playerId)
        };
        string json = JsonSerializer.Serialize(facts.Progression, CompareOptions);
        if (lastPlayerFactsJson.TryGetValue(playerId, out string? last) && last.Equals(json, StringComparison.Ordinal))
            return;
        SendTo(facts, PlayerFactsMessageType, playerId);
        lastPlayerFactsJson[playerId] = json;
    }

    /// <summary>
    /// Sends the world facts to every peer when they changed since the last send, under a new
    /// revision. Returns false when nothing changed.
    /// </summary>
    private bool BroadcastWorldFactsIfChanged(long[] peers)
    {
        CosWorldFacts world = BuildWorldFacts();
        string json = JsonSerializer.Serialize(world, CompareOptions);
        if (json.Equals(lastWorldFactsJson, StringComparison.Ordinal))
            return false;
        worldRevision++;
        world.Revision = worldRevision;
        services.Helper.Multiplayer.SendMessage(world, WorldFactsMessageType, [services.Manifest.UniqueID], peers);
        services.NetworkDiagnostics.RecordSent("world-facts", peers.Length, peers.Length);
        lastWorldFactsJson = json;
        return true;
    }

    /// <summary>
    /// The current world facts and the player's own progression for one farmhand (connected, or
    /// holding stale facts).
    /// </summary>
    private void SendCurrentFacts(long playerId)
    {
        if (!BroadcastWorldFactsIfChanged(GetModPeers()))
        {
            CosWorldFacts world = BuildWorldFacts();
            world.Revision = worldRevision;
            SendTo(world, WorldFactsMessageType, playerId);
        }
        lastPlayerFactsJson.Remove(playerId);
        SendPlayerFactsIfChanged(playerId);
    }

    private void SendTo<TMessage>(TMessage message, string messageType, long playerId)
    {
        services.Helper.Multiplayer.SendMessage(message, messageType, [services.Manifest.UniqueID], [playerId]);
        services.NetworkDiagnostics.RecordSent(messageType == WorldFactsMessageType ? "world-facts" : "player-facts");
    }

    private long[] GetModPeers()
    {
        return services.Helper.Multiplayer.GetConnectedPlayers()
            .Where(peer => peer.HasSmapi && peer.GetMod(services.Manifest.UniqueID) != null)
            .Select(peer => peer.PlayerID)
            .ToArray();
    }
}
