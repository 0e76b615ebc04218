/*
 * Normalizes a storage strength setting to one of four names and answers which bag details each
 * level allows; the effective level is kept in a static field.
 */
namespace CommercializationOfStardewValley.Services;

public static class StorageBagStorageStrength
{
    public const string None = "None";
    public const string Weak = "Weak";
    public const string Medium = "Medium";
    public const string Strong = "Strong";
    public const string DefaultValue = Medium;

    private static string effectiveValue = DefaultValue;

    public static System.Collections.Generic.IReadOnlyList<string> AllowedValues { get; } =
        [None, Weak, Medium, Strong];

    public static string EffectiveValue => effectiveValue;

    /// <summary>
    /// Matching ignores case, and null or unknown input falls back to Medium.
    /// </summary>
    public static string Normalize(string value)
    {
        if (string.Equals(value, Weak, System.StringComparison.OrdinalIgnoreCase))
            return Weak;
        if (string.Equals(value, Medium, System.StringComparison.OrdinalIgnoreCase))
            return Medium;
        if (string.Equals(value, None, System.StringComparison.OrdinalIgnoreCase))
            return None;
        if (string.Equals(value, Strong, System.StringComparison.OrdinalIgnoreCase))
            return Strong;
        return DefaultValue;
    }

    public static void SetEffective(string value)
    {
        effectiveValue = Normalize(value);
    }

    /// <summary>
    /// Levels build up: product information from Weak, labels from Medium, quality only at Strong.
    /// </summary>
    public static bool AllowsLabels(string value)
    {
        var normalized = Normalize(value);
        return normalized == Medium || normalized == Strong;
    }

    public static bool AllowsQuality(string value)
    {
        return Normalize(value) == Strong;
    }

    public static bool AllowsProductInformation(string value)
    {
        return Normalize(value) != None;
    }
}
