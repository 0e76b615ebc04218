using CommercializationOfStardewValley.Models;

namespace CommercializationOfStardewValley.Services;

/// <summary>
/// Aggregate-only invalidation identity. Every component may change relative
/// to the pre-edit storefront/consumed state, so no ordinal can alias a state
/// that already existed before the capture.
/// </summary>
public readonly record struct PosterEffectStateRevision(
    int Day,
    string LocationName,
    long ActiveRackRevision,
    long AlbumRevision,
    ulong MechanicFingerprint,
    long ShopProfileRevision);

/// <summary>Aggregate poster and customer-effect identity. No customer order or name is stored.</summary>
public readonly record struct EffectPlanStateRevision(
    PosterEffectStateRevision PosterState,
    ulong CustomerEffectFingerprint);

/// <summary>Signature-only helpers for effect-plan memoization; no name, item, order, or money read.</summary>
public static class EffectPlanCacheAlgorithms
{
    /// <summary>
    /// Standard 64-bit FNV-1a parameters; every append is byte-wise FNV-1a.
    /// </summary>
    private const ulong FnvOffsetBasis = 14695981039346656037UL;
    private const ulong FnvPrime = 1099511628211UL;

    /// <summary>
    /// Hashing the count first keeps a sequence distinct from one with a different number of parts.
    /// </summary>
    public static ulong StartSequenceFingerprint(int count) => AppendInt32(FnvOffsetBasis, count);

    public static ulong ComputeOrdinalIgnoreCaseSequenceFingerprint(IEnumerable<string>? values)
    {
        if (values is null)
        {
            // Count -1 tells a null sequence apart from an empty one, which hashes count 0.
            return StartSequenceFingerprint(-1);
        }

        var hash = FnvOffsetBasis;
        var count = 0;
        foreach (var value in values)
        {
            hash = AppendOrdinalIgnoreCase(hash, value);
            count++;
        }

        // The count is appended after the values here, while StartSequenceFingerprint puts it
        // first; both forms must not be mixed for one cache key.
        return AppendInt32(hash, count);
    }

    public static ulong AppendOrdinalIgnoreCase(ulong hash, string? value)
    {
        if (value is null)
        {
            // Length -1 marks null, so null and "" give different hashes.
            return AppendInt32(hash, -1);
        }

        // Length is CLR UTF-16 code-unit length; invariant upper matches OrdinalIgnoreCase.
        hash = AppendInt32(hash, value.Length);
        foreach (var character in value)
        {
            var normalized = char.ToUpperInvariant(character);
            // Both bytes of each UTF-16 unit are hashed, low byte first, so characters above 0xFF
            // are not lost.
            hash = AppendByte(hash, unchecked((byte)normalized));
            hash = AppendByte(hash, unchecked((byte)(normalized >> 8)));
        }

        return hash;
    }

    public static ulong AppendInt32(ulong hash, int value)
    {
        hash = AppendByte(hash, unchecked((byte)value));
        hash = AppendByte(hash, unchecked((byte)(value >> 8)));
        hash = AppendByte(hash, unchecked((byte)(value >> 16)));
        return AppendByte(hash, unchecked((byte)(value >> 24)));
    }

    public static ulong AppendInt64(ulong hash, long value)
    {
        // Low 32 bits are hashed before high 32 bits, giving a fixed little-endian byte order.
        hash = AppendInt32(hash, unchecked((int)value));
        return AppendInt32(hash, unchecked((int)(value >> 32)));
    }

    private static ulong AppendByte(ulong hash, byte value) =>
        unchecked((hash ^ value) * FnvPrime);
}
