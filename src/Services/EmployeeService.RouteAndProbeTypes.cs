/*
 * Defines the private value and cursor types that EmployeeService uses to carry employee routing,
 * commute and restock-probing state between its methods. Each record struct pairs a location name
 * with tiles and with one of three things: a path controller, a ready-made Stack<Point> path, or
 * topology fingerprints. Each also gets compiler-generated value equality and an explicit
 * Deconstruct, so callers can unpack it positionally. The sealed classes hold mutable progress: a
 * prewarm request tracks retry ticks and attempts, two cursors remember where a restock or doorway
 * search stopped, and an observation records how one expected schedule step played out.
 */
using System;
using System.Collections.Generic;
using StardewValley.Pathfinding;
using Microsoft.Xna.Framework;

namespace CommercializationOfStardewValley.Services
{
    public sealed partial class EmployeeService
    {
        private readonly partial record struct PreparedEmployeeRoute : IEquatable<PreparedEmployeeRoute>
        {
            /// <summary>
            /// Arguments are stored exactly as given, with no null or range checks, so a null
            /// LocationName or Controller passes straight through.
            /// </summary>
            public PreparedEmployeeRoute(string LocationName, Point StartTile, Point TargetTile, PathFindController Controller)
            {
                this.LocationName = LocationName;
                this.StartTile = StartTile;
                this.TargetTile = TargetTile;
                this.Controller = Controller;
            }

            public string LocationName { get; init; }
            public Point StartTile { get; init; }
            public Point TargetTile { get; init; }
            public PathFindController Controller { get; init; }

            /// <summary>
            /// Outputs come in the same order as the constructor parameters, so `var (name, start,
            /// target, controller) = route;` unpacks the fields in declaration order.
            /// </summary>
            public void Deconstruct(out string LocationName, out Point StartTile, out Point TargetTile, out PathFindController Controller)
            {
                LocationName = this.LocationName;
                StartTile = this.StartTile;
                TargetTile = this.TargetTile;
                Controller = this.Controller;
            }
        }

        private readonly record struct PreparedEmployeeOutdoorRoute : IEquatable<PreparedEmployeeOutdoorRoute>
        {
            /// <summary>
            /// Holds a path that is already computed, in place of a controller, alongside the same
            /// location and tile fields as PreparedEmployeeRoute.
            /// </summary>
            public PreparedEmployeeOutdoorRoute(string LocationName, Point StartTile, Point TargetTile, Stack<Point> Path)
            {
                this.LocationName = LocationName;
                this.StartTile = StartTile;
                this.TargetTile = TargetTile;
                this.Path = Path;
            }

            public string LocationName { get; init; }
            public Point StartTile { get; init; }
            public Point TargetTile { get; init; }
            /// <summary>
            /// Only the Stack reference is copied when the struct is copied. Popping through one
            /// copy therefore empties the path for every copy. Record equality compares this
            /// property by reference, so two routes with identical points in separate stacks are
            /// unequal.
            /// </summary>
            public Stack<Point> Path { get; init; }

            public void Deconstruct(out string LocationName, out Point StartTile, out Point TargetTile, out Stack<Point> Path)
            {
                LocationName = this.LocationName;
                StartTile = this.StartTile;
                TargetTile = this.TargetTile;
                Path = this.Path;
            }
        }

        private readonly record struct PreparedEmployeeDoorApproach : IEquatable<PreparedEmployeeDoorApproach>
        {
            /// <summary>
            /// Record equality covers all four properties, so two approaches with the same location
            /// and tiles but different fingerprints compare unequal.
            /// </summary>
            public PreparedEmployeeDoorApproach(string LocationName, Point ExitTile, Point ApproachTile, ulong TopologyFingerprint)
            {
                this.LocationName = LocationName;
                this.ExitTile = ExitTile;
                this.ApproachTile = ApproachTile;
                this.TopologyFingerprint = TopologyFingerprint;
            }

            public string LocationName { get; init; }
            public Point ExitTile { get; init; }
            public Point ApproachTile { get; init; }
            public ulong TopologyFingerprint { get; init; }

            /// <summary>
            /// Positional unpacking order is location, exit tile, approach tile, fingerprint.
            /// </summary>
            public void Deconstruct(out string LocationName, out Point ExitTile, out Point ApproachTile, out ulong TopologyFingerprint)
            {
                LocationName = this.LocationName;
                ExitTile = this.ExitTile;
                ApproachTile = this.ApproachTile;
                TopologyFingerprint = this.TopologyFingerprint;
            }
        }

        private readonly record struct EmployeeCommuteTransition : IEquatable<EmployeeCommuteTransition>
        {
            /// <summary>
            /// Stores a fingerprint for each side of the move, so an equal transition needs the
            /// source and the destination fingerprints to match as well as the names and tiles.
            /// </summary>
            public EmployeeCommuteTransition(
                string FromLocationName,
                Point ExitTile,
                string ToLocationName,
                Point LandingTile,
                ulong FromTopologyFingerprint,
                ulong ToTopologyFingerprint)
            {
                this.FromLocationName = FromLocationName;
                this.ExitTile = ExitTile;
                this.ToLocationName = ToLocationName;
                this.LandingTile = LandingTile;
                this.FromTopologyFingerprint = FromTopologyFingerprint;
                this.ToTopologyFingerprint = ToTopologyFingerprint;
            }

            public string FromLocationName { get; init; }
            public Point ExitTile { get; init; }
            public string ToLocationName { get; init; }
            public Point LandingTile { get; init; }
            public ulong FromTopologyFingerprint { get; init; }
            public ulong ToTopologyFingerprint { get; init; }

            /// <summary>
            /// Deconstructs into six values in constructor order, so positional patterns must list
            /// all six.
            /// </summary>
            public void Deconstruct(
                out string FromLocationName,
                out Point ExitTile,
                out string ToLocationName,
                out Point LandingTile,
                out ulong FromTopologyFingerprint,
                out ulong ToTopologyFingerprint)
            {
                FromLocationName = this.FromLocationName;
                ExitTile = this.ExitTile;
                ToLocationName = this.ToLocationName;
                LandingTile = this.LandingTile;
                FromTopologyFingerprint = this.FromTopologyFingerprint;
                ToTopologyFingerprint = this.ToTopologyFingerprint;
            }
        }

        /// <summary>
        /// A class rather than a struct, so NextAttemptTick and Attempts can be updated on one
        /// shared instance and every holder of the reference sees the change.
        /// </summary>
        private sealed class EmployeeCommutePrewarmRequest
        {
            public EmployeeCommutePrewarmRequest(
                string Key,
                string EmployeeId,
                EmployeeCommutePrewarmKind Kind,
                string Phase,
                string LocationName,
                string DestinationLocationName,
                Point StartTile,
                Point ExitTile,
                Point TargetTile,
                ulong ReplacementEpoch,
                int QueuedTick,
                int ExpiresTick,
                string Reason)
            {
                this.Key = Key;
                this.EmployeeId = EmployeeId;
                this.Kind = Kind;
                this.Phase = Phase;
                this.LocationName = LocationName;
                this.DestinationLocationName = DestinationLocationName;
                this.StartTile = StartTile;
                this.ExitTile = ExitTile;
                this.TargetTile = TargetTile;
                // The callers name the topology fingerprint the replacement epoch, the enqueue tick the
                // queued tick, and the first attempt tick the expiry tick.
                TopologyFingerprint = ReplacementEpoch;
                EnqueuedTick = QueuedTick;
                NextAttemptTick = ExpiresTick;
                this.Reason = Reason;
            }

            public string Key { get; }
            public string EmployeeId { get; }
            public EmployeeCommutePrewarmKind Kind { get; }
            public string Phase { get; }
            public string LocationName { get; }
            public string DestinationLocationName { get; }
            public Point StartTile { get; }
            public Point ExitTile { get; }
            public Point TargetTile { get; }
            /// <summary>
            /// TopologyFingerprint and EnqueuedTick are get-only, so they keep their constructor
            /// values for the request's whole life.
            /// </summary>
            public ulong TopologyFingerprint { get; }
            public int EnqueuedTick { get; }
            /// <summary>
            /// Settable. It starts at the constructor's ExpiresTick argument and can be moved later
            /// to reschedule another try.
            /// </summary>
            public int NextAttemptTick { get; set; }
            /// <summary>
            /// Never set by the constructor, so every new request starts with zero attempts.
            /// </summary>
            public int Attempts { get; set; }
            public string Reason { get; }
        }

        private readonly record struct RestockRouteProbeKey : IEquatable<RestockRouteProbeKey>
        {
            /// <summary>
            /// Keyed by area, chest tile and shelf instance, so the same chest paired with two
            /// different shelves gives two distinct keys.
            /// </summary>
            public RestockRouteProbeKey(string AreaId, Point ChestTile, string ShelfInstanceId)
            {
                this.AreaId = AreaId;
                this.ChestTile = ChestTile;
                this.ShelfInstanceId = ShelfInstanceId;
            }

            public string AreaId { get; init; }
            public Point ChestTile { get; init; }
            public string ShelfInstanceId { get; init; }

            public void Deconstruct(out string AreaId, out Point ChestTile, out string ShelfInstanceId)
            {
                AreaId = this.AreaId;
                ChestTile = this.ChestTile;
                ShelfInstanceId = this.ShelfInstanceId;
            }
        }

        /// <summary>
        /// Leaves out the shelf id, so one warehouse result stored under this key is shared by
        /// every shelf that uses the same area and chest tile.
        /// </summary>
        private readonly record struct RestockWarehouseProbeKey : IEquatable<RestockWarehouseProbeKey>
        {
            public RestockWarehouseProbeKey(string AreaId, Point ChestTile)
            {
                this.AreaId = AreaId;
                this.ChestTile = ChestTile;
            }

            public string AreaId { get; init; }
            public Point ChestTile { get; init; }

            public void Deconstruct(out string AreaId, out Point ChestTile)
            {
                AreaId = this.AreaId;
                ChestTile = this.ChestTile;
            }
        }

        /// <summary>
        /// Each new cursor starts with all three indices at 0, both failure strings at "none" and
        /// both reachability flags false. Signature is init-only, so a cursor stays bound to the
        /// signature it was created with.
        /// </summary>
        private sealed class RestockPlanProbeCursor
        {
            public string Signature { get; init; } = "";
            public int NextCandidateIndex { get; set; }
            public int NextWarehouseStandIndex { get; set; }
            public int NextShelfStandIndex { get; set; }
            public string LastWarehouseFailure { get; set; } = "none";
            public string LastShelfFailure { get; set; } = "none";
            /// <summary>
            /// Holds the default Point until a caller assigns a stand, so
            /// SawReachableWarehouseStand is the flag to check before relying on it.
            /// </summary>
            public Point ChosenWarehouseStand { get; set; }
            public bool SawReachableWarehouseStand { get; set; }
            public bool SawReachableShelfStand { get; set; }
            /// <summary>
            /// Both collections are get-only and cannot be replaced, but their contents can be
            /// added to or cleared through the reference. The dictionary maps a warehouse key to
            /// the stand tile recorded for it.
            /// </summary>
            public Dictionary<RestockWarehouseProbeKey, Point> ReachableWarehouseStands { get; } = new();
            public HashSet<RestockWarehouseProbeKey> UnreachableWarehouses { get; } = new();
        }

        private sealed class RestockerDoorwayDispersalCursor
        {
            /// <summary>
            /// LocationName, DoorAnchor and TopologyFingerprint are init-only, so they fix the
            /// doorway context when the cursor is built.
            /// </summary>
            public string LocationName { get; init; } = "";
            public Point DoorAnchor { get; init; }
            public ulong TopologyFingerprint { get; init; }
            /// <summary>
            /// Starts at 2 with PerimeterIndex at 0. Both are settable, so a caller can widen the
            /// search or step along the perimeter without creating a new cursor.
            /// </summary>
            public int Radius { get; set; } = 2;
            public int PerimeterIndex { get; set; }
            public Point RouteTarget { get; set; }
            public int RetryTick { get; set; }
        }

        private sealed class EmployeeCriticalScheduleObservation
        {
            /// <summary>
            /// Day, Time, Expected and StartedTick are set once at creation. The remaining
            /// properties record the outcome as it unfolds.
            /// </summary>
            public int Day { get; init; }
            public int Time { get; init; }
            public string Expected { get; init; } = "";
            public int StartedTick { get; init; }
            /// <summary>
            /// Begins as "pending", and the Completed, InitialSnapshotLogged and WarningLogged
            /// flags all begin false until a caller sets them.
            /// </summary>
            public string Status { get; set; } = "pending";
            public string ActualPhase { get; set; } = "";
            public string LocationName { get; set; } = "";
            public Point Tile { get; set; }
            public int TransitionTicks { get; set; }
            public string Reason { get; set; } = "";
            public bool Completed { get; set; }
            public bool InitialSnapshotLogged { get; set; }
            public bool WarningLogged { get; set; }
        }
    }
}
