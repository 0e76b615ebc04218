/*
 * Declares private value records for the customer service, bundling a pending route's phase,
 * endpoints, topology fingerprint, node list and reason.
 */
using CommercializationOfStardewValley.Models;
using Microsoft.Xna.Framework;

namespace CommercializationOfStardewValley.Services;

public sealed partial class CustomerService
{
    private readonly partial record struct StoreRouteAnchorCacheEntry;

    /// <summary>
    /// Record equality compares Nodes by list reference, not by the points it holds.
    /// </summary>
    private readonly record struct PendingRouteCursor(
        MirrorCustomerPhase Phase,
        string LocationName,
        Point Start,
        Point Target,
        ulong TopologyFingerprint,
        IReadOnlyList<Point> Nodes,
        string Reason);
}
