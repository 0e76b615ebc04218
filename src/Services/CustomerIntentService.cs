/*
 * On the host, every ten ticks, this builds a visual intent for each mirror customer in the save,
 * hashes each intent into a signature and sends each peer only the intents whose signature changed
 * since that peer's last message, plus the ids that disappeared. The per-peer signature maps are
 * the state shared across sends. They are replaced only after a message goes out and are dropped
 * on disconnect or Reset. On a client, a message is applied only if it comes from the main player
 * for the same farm and day and carries a higher sequence than the last one accepted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommercializationOfStardewValley.Models;
using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewModdingAPI.Events;
using StardewValley;
using CosMirrorCustomerPhase = CommercializationOfStardewValley.Models.MirrorCustomerPhase;

namespace CommercializationOfStardewValley.Services;

/// <summary>Summarizes authoritative visual intent for an offline farm to its assigned host peer.</summary>
public sealed class CustomerIntentService
{
    private const string MessageType = "CosCustomerIntentV1";
    private const int SendIntervalTicks = 10;
    private readonly ServiceHub services;
    /// <summary>
    /// Maps each peer to the last signature sent for each customer id, compared ignoring case; a
    /// peer with no entry gets every customer as changed on its next send.
    /// </summary>
    private readonly Dictionary<long, Dictionary<string, int>> peerSignatures = new();
    private int nextSendTick;
    /// <summary>
    /// One counter shared by all peers, so a single peer can see gaps; the client only needs each
    /// value to be higher than the last.
    /// </summary>
    private long hostSequence;
    /// <summary>
    /// The highest sequence this client has accepted; a message at or below it is treated as stale
    /// or duplicate and dropped.
    /// </summary>
    private long lastClientSequence;

    public CustomerIntentService(ServiceHub services)
    {
        this.services = services;
    }

    /// <summary>
    /// Zeroing the client sequence means the next message with sequence 1 or higher is accepted
    /// again.
    /// </summary>
    public void Reset()
    {
        peerSignatures.Clear();
        nextSendTick = 0;
        hostSequence = 0;
        lastClientSequence = 0;
    }

    public void OnPeerDisconnected(long playerId)
    {
        peerSignatures.Remove(playerId);
    }

    public void Update()
    {
        // Throttles sending: a send at tick 100 sets the next allowed tick to 110.
        if (!Context.IsMainPlayer || !Context.IsMultiplayer || !Context.IsWorldReady || Game1.ticks < nextSendTick)
        {
            return;
        }

        nextSendTick = Game1.ticks + SendIntervalTicks;
        // Messages go only to peers running SMAPI with this same mod loaded.
        foreach (var peer in services.Helper.Multiplayer.GetConnectedPlayers().Where(peer =>
                     peer.HasSmapi && peer.GetMod(services.Manifest.UniqueID) != null))
        {
            SendChangedIntents(peer.PlayerID);
        }
    }

    public bool OnModMessageReceived(ModMessageReceivedEventArgs e)
    {
        // False means the message belongs to someone else; true means it was consumed, even when
        // it is then ignored.
        if (!e.FromModID.Equals(services.Manifest.UniqueID, StringComparison.OrdinalIgnoreCase)
            || !e.Type.Equals(MessageType, StringComparison.Ordinal))
        {
            return false;
        }

        // The host never applies its own message type, and clients accept it only from the master
        // player; if MasterPlayer is null the comparison fails and the message is dropped.
        if (Context.IsMainPlayer || !e.FromPlayerID.Equals(Game1.MasterPlayer?.UniqueMultiplayerID))
        {
            return true;
        }

        CosCustomerIntentMessage message;
        try
        {
            message = e.ReadAs<CosCustomerIntentMessage>();
        }
        catch (Exception ex)
        {
            services.Monitor.Log($"COS ignored an invalid customer intent message: {ex.Message}", LogLevel.Warn);
            return true;
        }

        if (message.ProtocolVersion != 1
            || message.FarmId != Game1.uniqueIDForThisGame
            || message.Day != Game1.Date.TotalDays
            || message.Sequence <= lastClientSequence)
        {
            return true;
        }

        // The sequence is recorded before the customer service applies the intents.
        lastClientSequence = message.Sequence;
        services.Customers.ApplyCustomerVisualIntents(message.Customers, message.RemovedCustomerIds);
        services.NetworkDiagnostics.RecordReceived(
            "customer-intent",
            message.Customers.Count + message.RemovedCustomerIds.Count);
        return true;
    }

    private void SendChangedIntents(long playerId)
    {
        // Sorting by id keeps the changed intents in a stable order from one send to the next.
        var intents = services.Save.Current.MirrorCustomers
            .Select(CreateIntent)
            .OrderBy(intent => intent.CustomerId, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Customer ids must be unique ignoring case, or ToDictionary throws.
        var signatures = intents.ToDictionary(
            intent => intent.CustomerId,
            CreateSignature,
            StringComparer.OrdinalIgnoreCase);
        var previous = peerSignatures.GetValueOrDefault(playerId)
            ?? new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // An intent counts as changed if this peer never received that id or its signature
        // differs; for example, a customer moving to a new route tile gets a new hash.
        var changedIntents = intents
            .Where(intent => !previous.TryGetValue(intent.CustomerId, out var lastSignature)
                || lastSignature != signatures[intent.CustomerId])
            .ToList();
        // Ids this peer knew about that are no longer in the save are sent as removals.
        var removedIds = previous.Keys.Where(id => !signatures.ContainsKey(id)).ToList();
        // When nothing changed, no message is sent and the sequence is not advanced.
        if (changedIntents.Count == 0 && removedIds.Count == 0)
        {
            services.NetworkDiagnostics.RecordSuppressed("customer-intent");
            return;
        }

        hostSequence++;
        services.Helper.Multiplayer.SendMessage(
            new CosCustomerIntentMessage
            {
                FarmId = Game1.uniqueIDForThisGame,
                Day = Game1.Date.TotalDays,
                Sequence = hostSequence,
                Customers = changedIntents,
                RemovedCustomerIds = removedIds
            },
            MessageType,
            [services.Manifest.UniqueID],
            [playerId]);
        // Stored only after sending, so the next comparison is against what this peer was actually
        // sent.
        peerSignatures[playerId] = signatures;
        services.NetworkDiagnostics.RecordSent("customer-intent", changedIntents.Count + removedIds.Count, 1);
    }

    /// <summary>
    /// Copies the customer's visual fields. ReceiptTotal is computed only while the customer waits
    /// for checkout with a non-empty cart, and is 0 otherwise.
    /// </summary>
    private CustomerVisualIntent CreateIntent(MirrorCustomerState state)
    {
        return new CustomerVisualIntent
        {
            CustomerId = state.Id,
            DisplayName = state.DisplayName,
            RealNpcName = state.RealNpcName,
            BehaviorId = state.BehaviorId,
            DemandProfileId = state.DemandProfileId,
            TargetOwnerPlayerId = state.TargetOwnerPlayerId,
            Phase = state.Phase,
            LocationName = state.LocationName,
            DoorTile = state.DoorTile,
            StoreExteriorLocationName = state.StoreExteriorLocationName,
            StoreExteriorDoorTile = state.StoreExteriorDoorTile,
            TargetShelfInstanceId = state.TargetShelfInstanceId,
            TargetShelfStandTile = state.TargetShelfStandTile,
            RegisterInstanceId = state.RegisterInstanceId,
            RegisterQueueIndex = state.RegisterQueueIndex,
            RegisterQueueTile = state.RegisterQueueTile,
            RouteLocationName = state.RouteLocationName,
            RouteTile = state.RouteTile,
            CheckoutRunId = state.CheckoutRunId,
            ReceiptTotal = state.Phase == CosMirrorCustomerPhase.WaitingForCheckout
                    && state.Cart.Count > 0
                ? services.Checkout.CalculateCustomerCheckoutTotal(state)
                : 0
        };
    }

    /// <summary>
    /// Hashes every intent field with the same comparers used elsewhere, so a change only in letter
    /// case of a case-insensitive field, such as LocationName, leaves the signature unchanged and
    /// is not resent. A case change in DisplayName is resent.
    /// </summary>
    private static int CreateSignature(CustomerVisualIntent intent)
    {
        var hash = new HashCode();
        hash.Add(intent.CustomerId, StringComparer.OrdinalIgnoreCase);
        hash.Add(intent.DisplayName, StringComparer.Ordinal);
        hash.Add(intent.RealNpcName, StringComparer.OrdinalIgnoreCase);
        hash.Add(intent.BehaviorId, StringComparer.OrdinalIgnoreCase);
        hash.Add(intent.DemandProfileId, StringComparer.OrdinalIgnoreCase);
        hash.Add(intent.TargetOwnerPlayerId);
        hash.Add(intent.Phase);
        hash.Add(intent.LocationName, StringComparer.OrdinalIgnoreCase);
        hash.Add(intent.DoorTile);
        hash.Add(intent.StoreExteriorLocationName, StringComparer.OrdinalIgnoreCase);
        hash.Add(intent.StoreExteriorDoorTile);
        hash.Add(intent.TargetShelfInstanceId, StringComparer.OrdinalIgnoreCase);
        hash.Add(intent.TargetShelfStandTile);
        hash.Add(intent.RegisterInstanceId, StringComparer.OrdinalIgnoreCase);
        hash.Add(intent.RegisterQueueIndex);
        hash.Add(intent.RegisterQueueTile);
        hash.Add(intent.RouteLocationName, StringComparer.OrdinalIgnoreCase);
        hash.Add(intent.RouteTile);
        hash.Add(intent.CheckoutRunId, StringComparer.OrdinalIgnoreCase);
        hash.Add(intent.ReceiptTotal);
        return hash.ToHashCode();
    }
}
