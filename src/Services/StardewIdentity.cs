namespace CommercializationOfStardewValley.Services;

/// <summary>
/// Ids of the mod's objects (shelves, registers, customers) compare without regard to case, as
/// they do everywhere else in the mod.
/// </summary>
public static class StardewIdentity
{
    /// <summary>
    /// True when both ids are set and equal ignoring case and surrounding spaces. A blank id never
    /// matches, not even another blank one, so an unbound customer is never counted at a register.
    /// </summary>
    public static bool Matches(string? left, string? right)
    {
        return !string.IsNullOrWhiteSpace(left)
            && !string.IsNullOrWhiteSpace(right)
            && left.Trim().Equals(right.Trim(), StringComparison.OrdinalIgnoreCase);
    }
}
