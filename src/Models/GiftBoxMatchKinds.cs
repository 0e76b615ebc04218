namespace CommercializationOfStardewValley.Models
{
    /// <summary>
    /// Three string constants naming gift box match kinds, each value spelled the same as its
    /// member name.
    /// </summary>
    public static class GiftBoxMatchKinds
    {
        public const string ExactItemPool = "ExactItemPool";
        public const string AllCategory = "AllCategory";
        public const string CategoryMix = "CategoryMix";
    }
}
