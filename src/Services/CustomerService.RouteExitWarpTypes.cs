/*
 * Holds the small immutable value types that CustomerService passes between its route, warp and
 * HUD-cache code, each nested privately inside the service. Every one is a readonly record struct,
 * so two instances are equal when all their properties match, which suits them for use as cache
 * keys or for cheap change checks. The explicit constructors and Deconstruct methods fix one
 * member order, so callers can build them positionally and unpack them with tuple syntax such as
 * var (next, exit, release) = candidate.
 */
using CommercializationOfStardewValley.Models;
using StardewValley;
using StardewModdingAPI;
using StardewValley.GameData;
using System;
using System.Diagnostics.CodeAnalysis;
using xTile.Tiles;
using Microsoft.Xna.Framework;
using SObject = StardewValley.Object;

namespace CommercializationOfStardewValley.Services
{
    public sealed partial class CustomerService
    {
        private readonly partial record struct ShelfTrafficHudCacheKey : IEquatable<ShelfTrafficHudCacheKey>
        {
            /// <summary>
            /// Record struct equality compares every property, so a key built under one language
            /// never equals a key built under another, even when every other value matches.
            /// </summary>
            public int LanguageCode { get; init; }

            /// <summary>
            /// Yields the values in the order store index version, open-locations fingerprint,
            /// stats visibility, rules fingerprint, language; tuple deconstruction at call sites
            /// depends on this order, and swapping the two ulong fingerprints would still compile
            /// while silently mixing them up.
            /// </summary>
            public void Deconstruct(
                out long StoreIndexVersion,
                out ulong OpenLocationsFingerprint,
                out bool StatsVisible,
                out ulong RulesFingerprint,
                out int LanguageCode)
            {
                StoreIndexVersion = this.StoreIndexVersion;
                OpenLocationsFingerprint = this.OpenLocationsFingerprint;
                StatsVisible = this.StatsVisible;
                RulesFingerprint = this.RulesFingerprint;
                LanguageCode = this.LanguageCode;
            }
        }

        /// <summary>
        /// One way out of a location: the location to go to next and the tile that leads there,
        /// plus a flag carried along with them.
        /// </summary>
        private readonly record struct RouteExitCandidate : IEquatable<RouteExitCandidate>
        {
            /// <summary>
            /// ReleaseAtEntrance defaults to false, so the two-argument form builds a candidate
            /// with the flag cleared.
            /// </summary>
            public RouteExitCandidate(string NextLocationName, Point ExitTile, bool ReleaseAtEntrance = false)
            {
                this.NextLocationName = NextLocationName;
                this.ExitTile = ExitTile;
                this.ReleaseAtEntrance = ReleaseAtEntrance;
            }

            public string NextLocationName { get; init; }
            public Point ExitTile { get; init; }
            public bool ReleaseAtEntrance { get; init; }

            public void Deconstruct(out string NextLocationName, out Point ExitTile, out bool ReleaseAtEntrance)
            {
                NextLocationName = this.NextLocationName;
                ExitTile = this.ExitTile;
                ReleaseAtEntrance = this.ReleaseAtEntrance;
            }
        }

        /// <summary>
        /// Extends the exit data with an approach tile; because equality includes ApproachTile, two
        /// steps to the same exit with different approach tiles are distinct values.
        /// </summary>
        private readonly record struct RouteStepState : IEquatable<RouteStepState>
        {
            public RouteStepState(
                string NextLocationName,
                Point ExitTile,
                Point ApproachTile,
                bool ReleaseAtEntrance = false)
            {
                this.NextLocationName = NextLocationName;
                this.ExitTile = ExitTile;
                this.ApproachTile = ApproachTile;
                this.ReleaseAtEntrance = ReleaseAtEntrance;
            }

            public string NextLocationName { get; init; }
            public Point ExitTile { get; init; }
            public Point ApproachTile { get; init; }
            public bool ReleaseAtEntrance { get; init; }

            /// <summary>
            /// ExitTile and ApproachTile are both Points, so reordering these out parameters would
            /// compile and quietly swap the two tiles at every deconstruction site.
            /// </summary>
            public void Deconstruct(
                out string NextLocationName,
                out Point ExitTile,
                out Point ApproachTile,
                out bool ReleaseAtEntrance)
            {
                NextLocationName = this.NextLocationName;
                ExitTile = this.ExitTile;
                ApproachTile = this.ApproachTile;
                ReleaseAtEntrance = this.ReleaseAtEntrance;
            }
        }

        /// <summary>
        /// Pairs a source location and its exit tile with a destination location and its landing
        /// tile; all four members take part in equality.
        /// </summary>
        private readonly record struct CustomerWarpTransition : IEquatable<CustomerWarpTransition>
        {
            public CustomerWarpTransition(
                string FromLocationName,
                Point FromExitTile,
                string ToLocationName,
                Point ToLandingTile)
            {
                this.FromLocationName = FromLocationName;
                this.FromExitTile = FromExitTile;
                this.ToLocationName = ToLocationName;
                this.ToLandingTile = ToLandingTile;
            }

            public string FromLocationName { get; init; }
            public Point FromExitTile { get; init; }
            public string ToLocationName { get; init; }
            public Point ToLandingTile { get; init; }

            public void Deconstruct(
                out string FromLocationName,
                out Point FromExitTile,
                out string ToLocationName,
                out Point ToLandingTile)
            {
                FromLocationName = this.FromLocationName;
                FromExitTile = this.FromExitTile;
                ToLocationName = this.ToLocationName;
                ToLandingTile = this.ToLandingTile;
            }
        }

        /// <summary>
        /// A scored landing option reached from a given source exit.
        /// </summary>
        private readonly record struct FarmInboundLandingCandidate : IEquatable<FarmInboundLandingCandidate>
        {
            /// <summary>
            /// Score is an ordinary member, so it counts toward equality: two candidates with the
            /// same Id and tiles but scores 3 and 5 compare unequal.
            /// </summary>
            public FarmInboundLandingCandidate(
                string Id,
                string SourceLocationName,
                Point SourceExitTile,
                Point LandingTile,
                int Score)
            {
                this.Id = Id;
                this.SourceLocationName = SourceLocationName;
                this.SourceExitTile = SourceExitTile;
                this.LandingTile = LandingTile;
                this.Score = Score;
            }

            public string Id { get; init; }
            public string SourceLocationName { get; init; }
            public Point SourceExitTile { get; init; }
            public Point LandingTile { get; init; }
            public int Score { get; init; }

            /// <summary>
            /// Keeps the constructor's order, so var (id, source, exit, landing, score) = candidate
            /// unpacks each value into the matching variable.
            /// </summary>
            public void Deconstruct(
                out string Id,
                out string SourceLocationName,
                out Point SourceExitTile,
                out Point LandingTile,
                out int Score)
            {
                Id = this.Id;
                SourceLocationName = this.SourceLocationName;
                SourceExitTile = this.SourceExitTile;
                LandingTile = this.LandingTile;
                Score = this.Score;
            }
        }

        /// <summary>
        /// A starting point for a route: a location object, a tile in it, and a reason string
        /// carried alongside.
        /// </summary>
        private readonly record struct CustomerRouteSource : IEquatable<CustomerRouteSource>
        {
            public CustomerRouteSource(GameLocation Location, Point Tile, string Reason)
            {
                this.Location = Location;
                this.Tile = Tile;
                this.Reason = Reason;
            }

            public GameLocation Location { get; init; }
            public Point Tile { get; init; }
            public string Reason { get; init; }

            public void Deconstruct(out GameLocation Location, out Point Tile, out string Reason)
            {
                Location = this.Location;
                Tile = this.Tile;
                Reason = this.Reason;
            }
        }

        private readonly partial record struct SourceRouteProbeResult : IEquatable<SourceRouteProbeResult>
        {
            /// <summary>
            /// RouteSource is nullable, so a result can report a status, a reason and a retry delay
            /// in ticks without naming any source.
            /// </summary>
            public SourceRouteProbeResult(
                SourceRouteProbeStatus Status,
                CustomerRouteSource? RouteSource,
                string Reason,
                int RetryAfterTicks)
            {
                this.Status = Status;
                this.RouteSource = RouteSource;
                this.Reason = Reason;
                this.RetryAfterTicks = RetryAfterTicks;
            }

            public SourceRouteProbeStatus Status { get; init; }
            public CustomerRouteSource? RouteSource { get; init; }
            public string Reason { get; init; }
            /// <summary>
            /// A count of ticks, held as a plain int with no range enforced by this type.
            /// </summary>
            public int RetryAfterTicks { get; init; }
        }
    }
}
