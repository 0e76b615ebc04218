/*
 * A multiplayer-style message listing customer visual intents for one farm and day. The message
 * carries a protocol version, a sequence number, and the IDs of customers to remove. Each intent
 * gives a customer's identity, behavior and demand profile, door and shelf tiles, register queue
 * slot, current phase, route target and checkout receipt.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace CommercializationOfStardewValley.Models;

public sealed class CosCustomerIntentMessage
{
    /// <summary>
    /// ProtocolVersion defaults to 1.
    /// </summary>
    public int ProtocolVersion { get; set; } = 1;
    public ulong FarmId { get; set; }
    public int Day { get; set; }
    /// <summary>
    /// Sequence is a long counter attached to each message.
    /// </summary>
    public long Sequence { get; set; }
    public List<CustomerVisualIntent> Customers { get; set; } = new();
    public List<string> RemovedCustomerIds { get; set; } = new();
}

public sealed class CustomerVisualIntent
{
    public string CustomerId { get; set; } = "";
    public long TargetOwnerPlayerId { get; set; }
    public string DisplayName { get; set; } = "";
    public string RealNpcName { get; set; } = "";
    public string BehaviorId { get; set; } = "default";
    public string DemandProfileId { get; set; } = "";
    public string LocationName { get; set; } = "";
    /// <summary>
    /// Tile positions use XNA Point values.
    /// </summary>
    public Point DoorTile { get; set; }
    public string StoreExteriorLocationName { get; set; } = "";
    public Point StoreExteriorDoorTile { get; set; }
    public string TargetShelfInstanceId { get; set; } = "";
    public Point TargetShelfStandTile { get; set; }
    public string RegisterInstanceId { get; set; } = "";
    /// <summary>
    /// The queue index defaults to -1, distinct from 0, which is the first queue slot.
    /// </summary>
    public int RegisterQueueIndex { get; set; } = -1;
    public Point RegisterQueueTile { get; set; }
    public MirrorCustomerPhase Phase { get; set; }
    public string RouteLocationName { get; set; } = "";
    public Point RouteTile { get; set; }
    /// <summary>
    /// CheckoutRunId and ReceiptTotal hold the checkout details carried with the intent.
    /// </summary>
    public string CheckoutRunId { get; set; } = "";
    public int ReceiptTotal { get; set; }
}
