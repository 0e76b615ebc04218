/*
 * Four poster review modes; None is zero and so the default value.
 */
namespace CommercializationOfStardewValley.Models
{
    public enum PosterReviewMode
    {
        None,
        PositiveOnTrigger,
        ExperienceOnTrigger,
        ClaimCheck
    }
}
