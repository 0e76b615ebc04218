/*
 * Declares private, immutable record-struct shapes that CustomerService uses to carry spawn
 * requests, route-prewarm failures and store route anchors. Each queued spawn request records the
 * tick it was enqueued.
 */
using CommercializationOfStardewValley.Models;
using Microsoft.Xna.Framework;
using StardewValley;

namespace CommercializationOfStardewValley.Services
{
    /// <summary>Active in-world customer lifecycle state.</summary>
    public sealed partial class CustomerService
    {
        private readonly partial record struct SourceRoutePrewarmRequest;

        /// <summary>
        /// Pairs the game tick of a failed prewarm with a free-text reason.
        /// </summary>
        private readonly record struct SourceRoutePrewarmFailure(int FailedTick, string Reason);

        private readonly record struct PendingDebugSpawnRequest(
            string NpcName,
            string DisplayName,
            string SpawnReason,
            bool EnforceCapacity,
            string StoreLocationName,
            CustomerNeedState ForcedNeed,
            bool SaveImmediately,
            bool AdvanceStoreRotationOnSuccess,
            int StressSessionId,
            int EnqueuedTick);

        /// <summary>
        /// Carries one NPC name plus the list of names still left.
        /// </summary>
        private readonly record struct PendingTrafficSpawnRequest(
            string NpcName,
            System.Collections.Generic.IReadOnlyList<string> RemainingNpcNames,
            string StoreLocationName,
            long OwnerPlayerId,
            int EnqueuedTick);

        private readonly record struct StoreRouteAnchor(GameLocation ExteriorLocation, Point StoreExteriorDoor, Point FarmEntry)
        {
            /// <summary>
            /// True for a Farm or any subclass of it.
            /// </summary>
            public bool IsFarm => ExteriorLocation is Farm;
            /// <summary>
            /// Point.Zero means no farm entry, so (0,0) falls back to the door: FarmEntry (0,0) and
            /// door (10,5) give (10,5).
            /// </summary>
            public Point SpawnTile => this.FarmEntry == Point.Zero ? this.StoreExteriorDoor : this.FarmEntry;
        }

        private readonly partial record struct StoreRouteAnchorCacheEntry(
            int Day,
            string StoreLocationName,
            string ExteriorLocationName,
            Point StoreExteriorDoor,
            Point FarmEntry);
    }
}
