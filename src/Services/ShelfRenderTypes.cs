using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Xna.Framework;

namespace CommercializationOfStardewValley.Services;

public sealed partial class ShelfLayeredStockRenderer
{
    #region Marker geometry
    /// <summary>
    /// Bounding box of marker pixels found in a sheet, in the sheet's pixel space. The default
    /// value has Width 0, which callers read as "no marker found".
    /// </summary>
    private readonly record struct MarkerBounds(
        int X,
        int Y,
        int Width,
        int Height);
    #endregion

    #region Crop sprites
    /// <summary>
    /// One grown crop frame read from a crop sheet, as non-premultiplied pixels. Record equality
    /// compares Pixels by reference.
    /// </summary>
    private readonly record struct CropSprite(
        int Width,
        int Height,
        Color[] Pixels);
    #endregion

    #region Aquarium fish motion
    /// <summary>
    /// How a fish moves in the aquarium shelf, read from the behaviour field of its aquarium data.
    /// </summary>
    private enum AquariumFishMotionKind
    {
        Normal,
        Eel,
        Cephalopod,
        Ground,
        Crawl,
        Static,
        Float
    }

    /// <summary>
    /// Mutable per-fish motion kept between frames; it is a class so the update step changes the
    /// instance held in the motion dictionary.
    /// </summary>
    private sealed class AquariumFishMotionState
    {
        public AquariumFishMotionState(
            Random random,
            AquariumFishMotionKind kind,
            Vector2 position,
            Vector2 velocity,
            bool facingLeft,
            float minimumVelocity,
            float nextSwim,
            int dartsRemaining,
            float phase)
        {
            this.Random = random;
            this.Kind = kind;
            this.Position = position;
            this.Velocity = velocity;
            this.FacingLeft = facingLeft;
            this.MinimumVelocity = minimumVelocity;
            this.NextSwim = nextSwim;
            this.DartsRemaining = dartsRemaining;
            this.Phase = phase;
        }

        /// <summary>
        /// Seeded once per fish, so the same fish repeats the same sequence of darts.
        /// </summary>
        public Random Random { get; }

        public AquariumFishMotionKind Kind { get; }

        /// <summary>
        /// Position in frame-local pixels of the aquarium sheet.
        /// </summary>
        public Vector2 Position { get; set; }

        public Vector2 Velocity { get; set; }

        public bool FacingLeft { get; set; }

        public float MinimumVelocity { get; }

        /// <summary>
        /// Seconds until the next swim burst or dart.
        /// </summary>
        public float NextSwim { get; set; }

        public int DartsRemaining { get; set; }

        /// <summary>
        /// Bob phase offset in radians, so neighbouring fish do not bob in step.
        /// </summary>
        public float Phase { get; }

        /// <summary>
        /// Cephalopods, ground fish and crawlers start on the tank floor, rest there and fall back
        /// to it after a hop; they never bob.
        /// </summary>
        public bool Grounded => this.Kind is AquariumFishMotionKind.Cephalopod or AquariumFishMotionKind.Ground or AquariumFishMotionKind.Crawl;
    }
    #endregion

    #region Revision digest
    /// <summary>
    /// Builds a deterministic 128-bit digest of the values added, in order. Every value is written
    /// with a type tag and strings with their length, so ("ab", "c") and ("a", "bc") differ and a
    /// null string differs from an empty one.
    /// </summary>
    private sealed class ShelfRevisionBuilder
    {
        private const ulong HighOffset = 14695981039346656037UL;
        private const ulong HighPrime = 1099511628211UL;
        private const ulong LowOffset = 0x84222325CBF29CE4UL;
        private const ulong LowPrime = 0x9E3779B97F4A7C15UL;

        private ulong high = HighOffset;
        private ulong low = LowOffset;

        public void Add(string? value)
        {
            if (value is null)
            {
                AddByte(0);
                return;
            }

            AddByte(1);
            AddInt32(value.Length);
            foreach (char character in value)
            {
                AddByte((byte)character);
                AddByte((byte)(character >> 8));
            }
        }

        public void Add(int value)
        {
            AddByte(2);
            AddInt32(value);
        }

        public void Add(bool value)
        {
            AddByte(3);
            AddByte(value ? (byte)1 : (byte)0);
        }

        /// <summary>
        /// Returns the two 64-bit halves of the digest after a final mix; the builder can keep
        /// taking values afterwards.
        /// </summary>
        public (ulong High, ulong Low) Finish()
        {
            return (Mix(this.high ^ (this.low >> 1)), Mix(this.low ^ (this.high << 1)));
        }

        private void AddInt32(int value)
        {
            AddByte((byte)value);
            AddByte((byte)(value >> 8));
            AddByte((byte)(value >> 16));
            AddByte((byte)(value >> 24));
        }

        /// <summary>
        /// Two FNV-1a style lanes with different offsets and primes; the low lane also rotates so
        /// the lanes do not move together.
        /// </summary>
        private void AddByte(byte value)
        {
            this.high = (this.high ^ value) * HighPrime;
            this.low = (this.low ^ value) * LowPrime;
            this.low = (this.low << 29) | (this.low >> 35);
        }

        private static ulong Mix(ulong value)
        {
            value ^= value >> 30;
            value *= 0xBF58476D1CE4E5B9UL;
            value ^= value >> 27;
            value *= 0x94D049BB133111EBUL;
            value ^= value >> 31;
            return value;
        }
    }
    #endregion

    #region Current revision cache
    /// <summary>
    /// Holds at most one value per owner, tagged with the revision it was built for. A lookup only
    /// hits when the stored revision equals the requested one; storing a new value replaces the
    /// owner's old one and hands it back, so the caller can release it.
    /// </summary>
    private sealed class CurrentRevisionCache<TOwner, TRevision, TValue>
        where TOwner : notnull
    {
        private readonly Dictionary<TOwner, (TRevision Revision, TValue Value)> entries;

        public CurrentRevisionCache(IEqualityComparer<TOwner>? comparer)
        {
            this.entries = new Dictionary<TOwner, (TRevision Revision, TValue Value)>(comparer);
        }

        /// <summary>
        /// A stale entry (another revision) is a miss and stays stored until it is replaced or
        /// removed.
        /// </summary>
        public bool TryGet(TOwner owner, TRevision revision, [MaybeNullWhen(false)] out TValue value)
        {
            if (this.entries.TryGetValue(owner, out var entry)
                && EqualityComparer<TRevision>.Default.Equals(entry.Revision, revision))
            {
                value = entry.Value;
                return true;
            }

            value = default;
            return false;
        }

        /// <summary>
        /// Returns true when the owner already held a value, which is given in previous (whatever
        /// its revision was).
        /// </summary>
        public bool Set(TOwner owner, TRevision revision, TValue value, out TValue? previous)
        {
            bool replaced = this.entries.TryGetValue(owner, out var old);
            previous = replaced ? old.Value : default;
            this.entries[owner] = (revision, value);
            return replaced;
        }

        public bool Remove(TOwner owner, out TValue? removed)
        {
            if (this.entries.Remove(owner, out var entry))
            {
                removed = entry.Value;
                return true;
            }

            removed = default;
            return false;
        }

        /// <summary>
        /// Empties the cache and returns every value it held, so the caller decides whether they
        /// need releasing.
        /// </summary>
        public List<TValue> TakeAll()
        {
            List<TValue> values = new(this.entries.Count);
            foreach (var entry in this.entries.Values)
            {
                values.Add(entry.Value);
            }

            this.entries.Clear();
            return values;
        }
    }
    #endregion
}
