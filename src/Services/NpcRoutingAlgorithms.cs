namespace CommercializationOfStardewValley.Services;

/// <summary>
/// Small routing rules shared by customers, employees and the runtime route service. A warp
/// transition is given by the map it leaves, the exit tile there, the map it reaches and the
/// landing tile there.
/// </summary>
public static class NpcRoutingAlgorithms
{
    /// <summary>
    /// True when transition A walks back through the doorway of transition B: A leaves the map B
    /// reached and reaches the map B left, A's exit lies within radius of B's landing tile and
    /// A's landing tile within radius of B's exit. Map names ignore case; distances are counted
    /// per axis, so a radius of 2 covers a 5×5 square of tiles.
    /// </summary>
    public static bool IsReciprocalWarpTransition(
        string fromLocationA,
        int exitAX,
        int exitAY,
        string toLocationA,
        int landingAX,
        int landingAY,
        string fromLocationB,
        int exitBX,
        int exitBY,
        string toLocationB,
        int landingBX,
        int landingBY,
        int radius)
    {
        return SameLocation(fromLocationA, toLocationB)
            && SameLocation(toLocationA, fromLocationB)
            && IsWithinRadius(exitAX, exitAY, landingBX, landingBY, radius)
            && IsWithinRadius(landingAX, landingAY, exitBX, exitBY, radius);
    }

    /// <summary>
    /// True when both transitions go the same way through the same doorway: same maps left and
    /// reached, exits within radius of each other and landing tiles within radius of each other.
    /// Neighbouring tiles of one wide door therefore count as one transition.
    /// </summary>
    public static bool IsSameWarpTransitionCluster(
        string fromLocationA,
        int exitAX,
        int exitAY,
        string toLocationA,
        int landingAX,
        int landingAY,
        string fromLocationB,
        int exitBX,
        int exitBY,
        string toLocationB,
        int landingBX,
        int landingBY,
        int radius)
    {
        return SameLocation(fromLocationA, fromLocationB)
            && SameLocation(toLocationA, toLocationB)
            && IsWithinRadius(exitAX, exitAY, exitBX, exitBY, radius)
            && IsWithinRadius(landingAX, landingAY, landingBX, landingBY, radius);
    }

    /// <summary>
    /// Cadenced work runs once its scheduled tick has come. A negative scheduled tick means no
    /// work is scheduled, so nothing runs.
    /// </summary>
    public static bool ShouldRunCadencedWork(int currentTick, int nextWorkTick)
    {
        return nextWorkTick >= 0 && currentTick >= nextWorkTick;
    }

    /// <summary>
    /// True when the key equals one of the item's identities, ignoring case. A blank key and
    /// blank identities never match.
    /// </summary>
    public static bool ItemIdentityMatches(string? key, IEnumerable<string?>? identities)
    {
        if (string.IsNullOrWhiteSpace(key) || identities is null)
            return false;

        string trimmed = key.Trim();
        return identities.Any(identity =>
            !string.IsNullOrWhiteSpace(identity)
            && identity.Trim().Equals(trimmed, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A tile reservation is ignored when it belongs to the caller: its runtime name, customer id
    /// or employee id equals the matching non-blank exception, ignoring case.
    /// </summary>
    public static bool IsReservationOwnerExcluded(
        string? runtimeName,
        string? customerId,
        string? employeeId,
        string? exceptRuntimeName,
        string? exceptCustomerId,
        string? exceptEmployeeId)
    {
        return IsSameOwner(runtimeName, exceptRuntimeName)
            || IsSameOwner(customerId, exceptCustomerId)
            || IsSameOwner(employeeId, exceptEmployeeId);
    }

    private static bool IsSameOwner(string? owner, string? except)
    {
        return !string.IsNullOrWhiteSpace(owner)
            && !string.IsNullOrWhiteSpace(except)
            && owner.Equals(except, StringComparison.OrdinalIgnoreCase);
    }

    private static bool SameLocation(string? left, string? right)
    {
        return !string.IsNullOrWhiteSpace(left)
            && !string.IsNullOrWhiteSpace(right)
            && left.Equals(right, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsWithinRadius(int x1, int y1, int x2, int y2, int radius)
    {
        int limit = Math.Max(0, radius);
        return Math.Abs(x1 - x2) <= limit && Math.Abs(y1 - y2) <= limit;
    }
}
