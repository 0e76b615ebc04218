/*
 * Mutable result holder with leave, refund and checkout flags, a float score modifier, and shelf
 * and speech keys that default to empty.
 */
namespace CommercializationOfStardewValley.Services
{
    public sealed class ShopRuleResolution
    {
        public bool RequestLeave { get; set; }
        public bool RefundBasket { get; set; }
        public bool RequestCheckout { get; set; }
        public float ScoreModifier { get; set; }
        public string ForcedShelfId { get; set; } = "";
        public string SpeechKey { get; set; } = "";
    }
}
