/*
 * Holds the value types that CustomerService uses to probe, cache, plan and prewarm customer
 * routes from a source location to a store exterior. A probe result can be deconstructed into its
 * status, source, reason and retry delay. A cache entry records both endpoints, their topology
 * fingerprints, the tick it was cached and a precomputed first segment. A return plan and a
 * prewarm request carry the data for their own steps.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace CommercializationOfStardewValley.Services {
    public sealed partial class CustomerService {
        private readonly partial record struct SourceRouteProbeResult : IEquatable<SourceRouteProbeResult> {
            /// <summary>
            /// The order of the out parameters sets the tuple order for `var (status, source,
            /// reason, retry) = result`, so reordering them silently changes what every
            /// deconstruction site receives.
            /// </summary>
            public void Deconstruct(out SourceRouteProbeStatus Status, out CustomerRouteSource? RouteSource, out string Reason, out int RetryAfterTicks) {
                Status = this.Status;
                RouteSource = this.RouteSource;
                Reason = this.Reason;
                RetryAfterTicks = this.RetryAfterTicks;
            }
        }

        /// <summary>
        /// Equality is by value across all fields, but FirstSegmentNodes is compared with its own
        /// Equals, which for lists and arrays is reference identity.
        /// </summary>
        private readonly record struct SourceRouteCacheEntry(
            CustomerRouteSource RouteSource,
            string SourceLocationName,
            Point SourceTile,
            string StoreExteriorLocationName,
            Point StoreExteriorDoor,
            ulong RouteSourceTopologyFingerprint,
            ulong StoreExteriorTopologyFingerprint,
            int CachedTick,
            string? Reason,
            string FirstSegmentLocationName,
            Point FirstSegmentStart,
            Point FirstSegmentTarget,
            IReadOnlyList<Point> FirstSegmentNodes,
            RouteStepState? FirstSegmentStep);

        /// <summary>
        /// Pairs an in-location leg (Nodes, Target, ExitApproach) with an exterior leg, and each
        /// leg carries its own topology fingerprint.
        /// </summary>
        private sealed record ReturnSourceRoutePlan(
            string LocationName,
            Point Target,
            Point ExitApproach,
            IReadOnlyList<Point> Nodes,
            ulong TopologyFingerprint,
            string? ExteriorLocationName,
            Point ExteriorReturnTile,
            Point ExteriorStoreApproach,
            IReadOnlyList<Point> ExteriorNodes,
            ulong ExteriorTopologyFingerprint);

        private readonly partial record struct SourceRoutePrewarmRequest {
            /// <summary>
            /// The parameters share the properties' names, so `this.` is required on every
            /// assignment to reach the property rather than the parameter.
            /// </summary>
            public SourceRoutePrewarmRequest(
                string RealNpcName,
                string SourceLocationName,
                Point SourceTile,
                string StoreExteriorLocationName,
                Point StoreExteriorDoor,
                Point FarmEntryTile,
                int EnqueuedTick,
                int NextAttemptTick,
                string PriorityReason) {
                this.RealNpcName = RealNpcName;
                this.SourceLocationName = SourceLocationName;
                this.SourceTile = SourceTile;
                this.StoreExteriorLocationName = StoreExteriorLocationName;
                this.StoreExteriorDoor = StoreExteriorDoor;
                this.FarmEntryTile = FarmEntryTile;
                this.EnqueuedTick = EnqueuedTick;
                this.NextAttemptTick = NextAttemptTick;
                this.PriorityReason = PriorityReason;
            }

            /// <summary>
            /// The properties are init-only in a readonly struct, so a changed copy, such as one
            /// with a later NextAttemptTick, must be made with a `with` expression.
            /// </summary>
            public string RealNpcName { get; init; }

            public string SourceLocationName { get; init; }

            public Point SourceTile { get; init; }

            public string StoreExteriorLocationName { get; init; }

            public Point StoreExteriorDoor { get; init; }

            public Point FarmEntryTile { get; init; }

            public int EnqueuedTick { get; init; }

            public int NextAttemptTick { get; init; }

            public string PriorityReason { get; init; }
        }
    }
}
