/*
 * Review sentiment with explicit values -1, 0 and 1, so casting to int gives a signed score.
 */
namespace CommercializationOfStardewValley.Models
{
    public enum CustomerReviewSentiment
    {
        Negative = -1,
        Neutral = 0,
        Positive = 1
    }
}
