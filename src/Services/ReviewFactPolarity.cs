/*
 * Polarity with explicit values -1, 0 and 1, matching the numbering of CustomerReviewSentiment.
 */
namespace CommercializationOfStardewValley.Services
{
    public enum ReviewFactPolarity
    {
        Negative = -1,
        Neutral = 0,
        Positive = 1
    }
}
