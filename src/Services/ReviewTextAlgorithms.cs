/*
 * Builds short single-line review bodies of at most twenty text elements, and the ordered lookup
 * keys for a contextual body. FitBody normalizes both inputs with NormalizeSingleLine and measures
 * them with CountTextElements. That count is of grapheme text elements, not chars, so a combined
 * character or emoji counts once.
 */
using System.Globalization;

namespace CommercializationOfStardewValley.Services;

public static class ReviewTextAlgorithms
{
    public const int MaximumBodyTextElements = 20;

    public static string FitBody(string? primary, string? fallback)
    {
        var firstCandidate = NormalizeSingleLine(primary);
        if (firstCandidate.Length > 0 && CountTextElements(firstCandidate) <= MaximumBodyTextElements)
            return firstCandidate;

        var secondCandidate = NormalizeSingleLine(fallback);
        // If the fallback fits but is empty, the over-long primary is reused and truncated below.
        // If the fallback is itself too long, the fallback is truncated, not the primary.
        if (CountTextElements(secondCandidate) <= MaximumBodyTextElements)
        {
            if (secondCandidate.Length > 0)
                return secondCandidate;
            secondCandidate = firstCandidate;
        }

        if (secondCandidate.Length == 0)
            return "";

        // Only candidates longer than twenty elements reach this point, so taking 17 never
        // overruns. For example, a 25-element line becomes 17 elements with trailing spaces
        // trimmed, plus "...".
        var result = new StringInfo(secondCandidate).SubstringByTextElements(0, 17).TrimEnd();
        return result + "...";
    }

    public static int CountTextElements(string? value)
    {
        return string.IsNullOrEmpty(value) ? 0 : new StringInfo(value).LengthInTextElements;
    }

    public static IReadOnlyList<string> BuildContextualBodyKeyCandidates(
        string? combinationId,
        string? archetypeId,
        string? shopTypeId,
        string? categoryId,
        string? factId)
    {
        // Dots and hyphens become underscores so the fact id adds no extra key segments:
        // "Fish.Fresh" gives "fish_fresh".
        var factKey = (factId ?? "").Trim().ToLowerInvariant().Replace('.', '_').Replace('-', '_');
        var shop = NormalizeId(shopTypeId);
        var category = NormalizeId(categoryId);
        var candidates = new List<string>();

        // Adds keys most specific first: context plus shop, then context plus category, then
        // context alone. Nothing is added when the context or the fact is blank. With combination
        // "mix", shop "saloon", no category and fact "fish_fresh", it adds
        // review.short.combination.mix.saloon.fish_fresh and then
        // review.short.combination.mix.fish_fresh.
        void AddContext(string contextKind, string? rawContextId)
        {
            var context = NormalizeId(rawContextId);
            if (context.Length == 0 || factKey.Length == 0)
                return;

            if (shop.Length > 0)
                candidates.Add($"review.short.{contextKind}.{context}.{shop}.{factKey}");
            if (category.Length > 0)
                candidates.Add($"review.short.{contextKind}.{context}.{category}.{factKey}");
            candidates.Add($"review.short.{contextKind}.{context}.{factKey}");
        }

        AddContext("combination", combinationId);
        AddContext("archetype", archetypeId);
        AddContext("shop", shop);
        return candidates;
    }

    private static string NormalizeSingleLine(string? value)
    {
        return string.Join(
            " ",
            (value ?? "")
                .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    }

    private static string NormalizeId(string? value)
    {
        return (value ?? "").Trim().ToLowerInvariant();
    }
}
