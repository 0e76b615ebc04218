/*
 * Picks a review voice for an NPC from the game's character data and offers it as a lookup order
 * that ends in plain. An explicit custom-field value wins when it names a known voice. Otherwise
 * personality traits decide, and plain is used when the world isn't loaded or the NPC has no data.
 */
using StardewModdingAPI;
using StardewValley;

namespace CommercializationOfStardewValley.Services;

internal static class ReviewVoiceResolver
{
    public const string CustomFieldKey = "bratelio.COS/ReviewVoice";
    public const string Plain = "plain";
    public const string Warm = "warm";
    public const string Blunt = "blunt";
    public const string Reserved = "reserved";
    public const string Child = "child";

    private static readonly HashSet<string> ValidVoiceIds = new(StringComparer.OrdinalIgnoreCase)
    {
        Plain,
        Warm,
        Blunt,
        Reserved,
        Child,
    };

    /// <summary>
    /// Evaluated lazily, so Resolve runs only when the sequence is enumerated. Plain is yielded
    /// exactly once, as the last entry, so a plain NPC yields just plain.
    /// </summary>
    public static IEnumerable<string> GetLookupOrder(string? npcName)
    {
        var preferred = Resolve(npcName);
        if (!preferred.Equals(Plain, StringComparison.OrdinalIgnoreCase))
            yield return preferred;
        yield return Plain;
    }

    public static string GetPreferredVoiceId(string? npcName)
    {
        return GetLookupOrder(npcName).FirstOrDefault() ?? Plain;
    }

    private static string Resolve(string? npcName)
    {
        if (!Context.IsWorldReady || string.IsNullOrWhiteSpace(npcName))
            return Plain;

        var characters = DataLoader.Characters(Game1.content);
        if (!characters.TryGetValue(npcName, out var data) || data is null)
            return Plain;

        if (data.CustomFields?.TryGetValue(CustomFieldKey, out var explicitVoice) == true)
        {
            // The value is matched case-insensitively and then lowercased, so " Warm " resolves to
            // warm. Unknown values fall through to the trait checks.
            var cleaned = explicitVoice.Trim();
            if (ValidVoiceIds.Contains(cleaned))
                return cleaned.ToLowerInvariant();
        }

        // The checks run in priority order, so a rude, shy NPC is blunt, and a polite but negative
        // one is warm.
        if (data.Age == StardewValley.GameData.Characters.NpcAge.Child)
            return Child;
        if (data.Manner == StardewValley.GameData.Characters.NpcManner.Rude)
            return Blunt;
        if (data.SocialAnxiety == StardewValley.GameData.Characters.NpcSocialAnxiety.Shy)
            return Reserved;
        if (data.Manner == StardewValley.GameData.Characters.NpcManner.Polite
            || data.Optimism == StardewValley.GameData.Characters.NpcOptimism.Positive)
            return Warm;
        if (data.Optimism == StardewValley.GameData.Characters.NpcOptimism.Negative)
            return Reserved;
        return Plain;
    }
}
