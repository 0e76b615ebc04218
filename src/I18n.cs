/*
 * Routes text lookups through a SMAPI translation helper kept in a static field; until Init stores
 * one, Get returns the key itself.
 */
using StardewModdingAPI;

namespace CommercializationOfStardewValley;

internal static class I18n
{
    private static ITranslationHelper? translations;

    public static void Init(ITranslationHelper helper)
    {
        translations = helper;
    }

    public static string Get(string key, object? tokens = null)
    {
        return translations?.Get(key, tokens) ?? key;
    }

    public static bool Has(string key)
    {
        // Before Init this yields false rather than throwing, because the null-conditional result
        // is compared with true.
        return translations?.Get(key).HasValue() == true;
    }
}
