/*
 * Defines the data returned when a customer review is scored and the string identifiers for the
 * facts that explain each score. A dimension evaluation pairs a float score with the list of fact
 * contributions behind it. Each contribution names its fact by id, the review dimension it
 * affects, a float impact and a polarity. Fact ids are dotted strings whose first segment names
 * the area they belong to: price, quality, service, environment or takeout.
 */
using System.Collections.Generic;
using CommercializationOfStardewValley.Models;

namespace CommercializationOfStardewValley.Services;

/// <summary>
/// Impact and Polarity are stored side by side; nothing in this record ties the sign of Impact to
/// the Polarity value.
/// </summary>
public sealed record ReviewFactContribution(
    string FactId,
    CustomerReviewDimension Dimension,
    float Impact,
    ReviewFactPolarity Polarity);

/// <summary>
/// Facts is exposed as a read-only list, so holders of an evaluation cannot add or remove
/// contributions through it.
/// </summary>
public sealed record ReviewDimensionEvaluation(
    float Score,
    IReadOnlyList<ReviewFactContribution> Facts);

/// <summary>
/// Ids stay plain strings so they can be compared and stored directly; later segments narrow the
/// first, as in "quality.freshness.expired".
/// </summary>
public static class ReviewFactIds
{
    public const string PriceMarketEqual = "price.market_equal";
    /// <summary>
    /// Covers discounts below the smallest step; the numbered steps are built at runtime by
    /// PriceDiscountStep rather than listed here.
    /// </summary>
    public const string PriceDiscountBelowStep = "price.discount.under_step";
    public const string PriceAcceptedPremium = "price.premium.accepted";
    public const string PriceTagCoveredPremium = "price.premium.tag_covered";
    public const string PriceExcessPremium = "price.premium.excess";
    /// <summary>
    /// Value tags get one id under price and another under quality, so their effect on each
    /// dimension can be told apart.
    /// </summary>
    public const string PriceValueTags = "price.value_tags";
    /// <summary>
    /// Five freshness levels run from same-day to expired.
    /// </summary>
    public const string QualityFreshnessSameDay = "quality.freshness.same_day";
    public const string QualityFreshnessFresh = "quality.freshness.fresh";
    public const string QualityFreshnessNormal = "quality.freshness.normal";
    public const string QualityFreshnessNearExpiry = "quality.freshness.near_expiry";
    public const string QualityFreshnessExpired = "quality.freshness.expired";
    public const string QualityGradeNormal = "quality.grade.normal";
    public const string QualityGradeSilver = "quality.grade.silver";
    public const string QualityGradeGold = "quality.grade.gold";
    public const string QualityGradeIridium = "quality.grade.iridium";
    public const string QualityValueTags = "quality.value_tags";
    public const string QualityWrongTemperature = "quality.storage.wrong_temperature";
    public const string QualityCorrectTemperature = "quality.storage.correct_temperature";
    public const string QualityKnownOrigin = "quality.origin.known";
    public const string QualityKnownAge = "quality.age.known";
    public const string QualityGiftBox = "quality.product_form.gift_box";
    public const string QualityCategory = "quality.category";
    public const string ServiceZonedShelf = "service.layout.zoned";
    public const string ServiceUnzonedShelf = "service.layout.unzoned";
    /// <summary>
    /// Five queue outcomes run from fast to abandoned.
    /// </summary>
    public const string ServiceFastQueue = "service.queue.fast";
    public const string ServiceNormalQueue = "service.queue.normal";
    public const string ServiceSlowQueue = "service.queue.slow";
    public const string ServiceVerySlowQueue = "service.queue.very_slow";
    public const string ServiceAbandonedQueue = "service.queue.abandoned";
    public const string ServiceGuide = "service.staff.guide";
    public const string ServiceCashier = "service.staff.cashier";
    public const string ServiceCheckoutFailed = "service.checkout.failed";
    public const string EnvironmentFurnitureVarietyBase = "environment.furniture.variety.base";
    public const string EnvironmentFurnitureVarietyBroad = "environment.furniture.variety.broad";
    public const string EnvironmentFurnitureVarietyRich = "environment.furniture.variety.rich";
    public const string EnvironmentFurnitureVarietyExceptional = "environment.furniture.variety.exceptional";
    public const string TakeoutRain = "takeout.weather.rain";
    public const string TakeoutOffHours = "takeout.time.off_hours";
    /// <summary>
    /// The seconds bound is written into each id, as in "under_60".
    /// </summary>
    public const string TakeoutUnderSixtySeconds = "takeout.speed.under_60";
    public const string TakeoutUnderThirtySeconds = "takeout.speed.under_30";
    public const string TakeoutUnderTwelveSeconds = "takeout.speed.under_12";
    public const string TakeoutSuspiciousPreparedFood = "takeout.speed.suspicious_food";
    public const string TakeoutPlayerActivity = "takeout.journey.activity";
    public const string TakeoutBagChanged = "takeout.journey.bag_changed";
    public const string TakeoutExactOrder = "takeout.order.exact";
    public const string TakeoutHigherValueSubstitute = "takeout.order.higher_value_substitute";
    public const string TakeoutEqualValueMismatch = "takeout.order.equal_value_mismatch";
    public const string TakeoutLowerValueMismatch = "takeout.order.lower_value_mismatch";

    /// <summary>
    /// Any int is accepted and formatted as it stands; for example, 15 gives "price.discount.15"
    /// and 0 gives "price.discount.0".
    /// </summary>
    public static string PriceDiscountStep(int percent)
    {
        return $"price.discount.{percent}";
    }
}
