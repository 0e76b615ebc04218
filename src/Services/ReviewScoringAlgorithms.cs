/*
 * Scores customer reviews along value, quality, environment, indoor service and takeout service
 * from plain inputs and a ReviewScoringRulesDef. Each evaluator starts from a base score, adds
 * signed deltas, and records a fact for each rule that applies, so a result carries both the score
 * and the reasons behind it. Every score goes through CustomerReviewScoring.NormalizeDimension
 * before it is returned. Per-item value or quality results can be merged with
 * CombineItemEvaluations. The methods share no state, and most thresholds and deltas come from the
 * rules object.
 */
using CommercializationOfStardewValley.Models;

namespace CommercializationOfStardewValley.Services
{
    public static class ReviewScoringAlgorithms
    {
        /// <summary>
        /// Blank and null ids are dropped and case is ignored, so {"Chair", "chair", " ", "Table"}
        /// counts as 2.
        /// </summary>
        public static int CountDistinctFurnitureTypes(IEnumerable<string> furnitureItemIds)
        {
            return furnitureItemIds
                .Where(itemId => !string.IsNullOrWhiteSpace(itemId))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Count();
        }

        public static ReviewDimensionEvaluation EvaluateItemValue(
            int unitPrice,
            int marketPrice,
            float premiumTolerancePercent,
            ReviewScoringRulesDef rules)
        {
            // A market price of zero or below is treated as 1, which keeps the divisions below
            // from dividing by zero; a unit price of 0 then counts as a discount.
            marketPrice = Math.Max(1, marketPrice);
            float score = rules.InitialDimensionScore;
            List<ReviewFactContribution> facts = [];
            float ratio = (float)unitPrice / marketPrice;

            if (unitPrice < marketPrice)
            {
                // Each full DiscountStepPercent of discount earns one point, capped by
                // MaximumDiscountBonus. With market 100, unit 70, step 10 and cap 2, the discount
                // is 30%, floor(3.0001) is 3, and the cap gives +2 with fact
                // PriceDiscountStep(20). The 0.0001 stops float error from flooring an exact 3.0
                // down to 2.
                float discountPercent = (marketPrice - unitPrice) * 100f / marketPrice;
                int steps = Math.Min(
                    Math.Max(0, rules.MaximumDiscountBonus),
                    (int)MathF.Floor((discountPercent / Math.Max(1, rules.DiscountStepPercent)) + 0.0001f));
                if (steps > 0)
                {
                    score += steps;
                    facts.Add(new ReviewFactContribution(
                        ReviewFactIds.PriceDiscountStep(steps * Math.Max(1, rules.DiscountStepPercent)),
                        CustomerReviewDimension.Value,
                        steps,
                        ReviewFactPolarity.Positive));
                }
                else
                {
                    // The price is below market, but by less than one step, so a neutral fact with
                    // no score change is recorded.
                    facts.Add(new ReviewFactContribution("price.discount.under_step", CustomerReviewDimension.Value, 0f, ReviewFactPolarity.Neutral));
                }
            }
            else if (unitPrice == marketPrice)
            {
                facts.Add(new ReviewFactContribution("price.market_equal", CustomerReviewDimension.Value, 0f, ReviewFactPolarity.Neutral));
            }
            else
            {
                // With the 0.01 slack, a premium exactly at the tolerance is accepted: market 100,
                // unit 105 and tolerance 5 give 5 <= 5.01. A negative tolerance counts as 0.
                // Either penalty is added as stored, so its sign in the rules sets the direction.
                float premiumPercent = Math.Max(0f, (ratio - 1f) * 100f);
                if (premiumPercent <= Math.Max(0f, premiumTolerancePercent) + 0.01f)
                {
                    score += rules.AcceptedPremiumPenalty;
                    facts.Add(new ReviewFactContribution("price.premium.accepted", CustomerReviewDimension.Value, rules.AcceptedPremiumPenalty, ReviewFactPolarity.Negative));
                }
                else
                {
                    score += rules.ExcessPremiumPenalty;
                    facts.Add(new ReviewFactContribution("price.premium.excess", CustomerReviewDimension.Value, rules.ExcessPremiumPenalty, ReviewFactPolarity.Negative));
                }
            }

            return new ReviewDimensionEvaluation(CustomerReviewScoring.NormalizeDimension(score), facts);
        }

        /// <summary>
        /// Convenience overload with no value-tag deltas and correct storage temperature.
        /// </summary>
        public static ReviewDimensionEvaluation EvaluateItemQuality(
            int shelfLifeDays,
            string freshnessState,
            int quality,
            ReviewScoringRulesDef rules)
        {
            return EvaluateItemQuality(
                shelfLifeDays,
                freshnessState,
                quality,
                Array.Empty<float>(),
                false,
                rules);
        }

        public static ReviewDimensionEvaluation EvaluateItemQuality(
            int shelfLifeDays,
            string freshnessState,
            int quality,
            IEnumerable<float> valueTagQualityDeltas,
            bool wrongTemperature,
            ReviewScoringRulesDef rules)
        {
            float score = rules.InitialDimensionScore;
            List<ReviewFactContribution> facts = [];
            // A null freshness state becomes empty. Trimming and lowercasing let the string
            // comparisons below and the fact-id switch match.
            string normalizedFreshness = freshnessState?.Trim().ToLowerInvariant() ?? "";
            // Perishable items (shelf life above 0) with no freshness state default to "normal".
            // Items with no shelf life skip freshness scoring and its caps entirely.
            if (shelfLifeDays > 0 && string.IsNullOrWhiteSpace(normalizedFreshness))
                normalizedFreshness = "normal";

            if (shelfLifeDays > 0 && !string.IsNullOrWhiteSpace(normalizedFreshness))
            {
                float delta = rules.GetFreshnessDelta(normalizedFreshness);
                score += delta;
                facts.Add(new ReviewFactContribution(GetFreshnessFactId(normalizedFreshness), CustomerReviewDimension.Quality, delta, GetPolarity(delta)));
            }

            // The quality-grade delta applies to every item, and its fact is recorded even when
            // the delta is zero (Neutral polarity).
            float qualityDelta = rules.GetQualityDelta(quality);
            score += qualityDelta;
            facts.Add(new ReviewFactContribution(GetQualityFactId(quality), CustomerReviewDimension.Quality, qualityDelta, GetPolarity(qualityDelta)));

            // A null sequence contributes 0. The summed tag deltas are clamped into [min(0,
            // MinimumValueTagQualityPenalty), max(0, MaximumValueTagQualityBonus)], so deltas
            // {0.5, 0.4} with a maximum bonus of 0.75 add 0.75.
            float valueTagDelta = valueTagQualityDeltas?.Sum() ?? 0f;
            valueTagDelta = Math.Clamp(
                valueTagDelta,
                Math.Min(0f, rules.MinimumValueTagQualityPenalty),
                Math.Max(0f, rules.MaximumValueTagQualityBonus));
            // Totals within 0.001 of zero are dropped without a fact.
            if (Math.Abs(valueTagDelta) > 0.001f)
            {
                score += valueTagDelta;
                facts.Add(new ReviewFactContribution("quality.value_tags", CustomerReviewDimension.Quality, valueTagDelta, GetPolarity(valueTagDelta)));
            }

            if (wrongTemperature)
            {
                score += rules.WrongTemperaturePenalty;
                facts.Add(new ReviewFactContribution("quality.storage.wrong_temperature", CustomerReviewDimension.Quality, rules.WrongTemperaturePenalty, ReviewFactPolarity.Negative));
            }

            // Caps apply after all deltas, so bonuses cannot lift an expired or near-expiry item
            // above its ceiling. A running score of 4.2 with ExpiredQualityMaximum 2 ends at 2.
            if (shelfLifeDays > 0 && normalizedFreshness == "expired")
                score = Math.Min(score, rules.ExpiredQualityMaximum);
            else if (shelfLifeDays > 0 && normalizedFreshness == "near-expiry")
                score = Math.Min(score, rules.NearExpiryQualityMaximum);

            // Applied after the freshness cap; both use Math.Min, so the lower ceiling wins.
            if (wrongTemperature)
                score = Math.Min(score, rules.WrongTemperatureQualityMaximum);

            return new ReviewDimensionEvaluation(CustomerReviewScoring.NormalizeDimension(score), facts);
        }

        public static ReviewDimensionEvaluation CombineItemEvaluations(
            IEnumerable<ReviewDimensionEvaluation> source,
            float fallbackScore)
        {
            List<ReviewDimensionEvaluation> evaluations = source.ToList();
            if (evaluations.Count == 0)
            {
                // With no item evaluations, the caller's fallback is normalized and returned with
                // no facts.
                return new ReviewDimensionEvaluation(
                    CustomerReviewScoring.NormalizeDimension(fallbackScore),
                    []);
            }

            // The combined score is the midpoint of the best and worst items, and middle items are
            // ignored: scores 2, 3 and 5 give 3.5.
            float highest = evaluations.Max(row => row.Score);
            float lowest = evaluations.Min(row => row.Score);
            // Only facts from rows within 0.01 of either extreme are kept. Facts sharing FactId,
            // Dimension and Polarity collapse to the one with the largest absolute impact, so the
            // same reason from two items appears once.
            List<ReviewFactContribution> facts = evaluations
                .Where(row => Math.Abs(row.Score - highest) < 0.01f
                    || Math.Abs(row.Score - lowest) < 0.01f)
                .SelectMany(row => row.Facts)
                .GroupBy(fact => new { fact.FactId, fact.Dimension, fact.Polarity })
                .Select(group => group.OrderByDescending(
                    fact => Math.Abs(fact.Impact)).First())
                .ToList();
            return new ReviewDimensionEvaluation(
                CustomerReviewScoring.NormalizeDimension((highest + lowest) / 2f),
                facts);
        }

        public static ReviewDimensionEvaluation? EvaluateEnvironmentFurnitureVariety(
            int distinctFurnitureCount,
            ReviewScoringRulesDef rules)
        {
            // Below the minimum variety there is no environment evaluation at all, and the null
            // return signals this. The minimum is forced to at least 1.
            distinctFurnitureCount = Math.Max(0, distinctFurnitureCount);
            int minimum = Math.Max(1, rules.MinimumEnvironmentFurnitureVariety);
            if (distinctFurnitureCount < minimum)
                return null;

            // The five-star threshold is never below the minimum, so a misconfigured value cannot
            // skip the stepped range.
            int fiveStarMinimum = Math.Max(
                minimum,
                rules.FiveStarEnvironmentFurnitureVariety);
            float score;
            string factId;
            if (distinctFurnitureCount >= fiveStarMinimum)
            {
                score = 5f;
                factId = "environment.furniture.variety.exceptional";
            }
            else
            {
                // Integer division gives one point per EnvironmentFurnitureVarietyPerPoint items
                // above the minimum. With minimum 3, 2 per point, initial score 3 and 6 items,
                // steps = 1, the score is 4, and the fact is "broad". Below five-star the score is
                // capped at 4.5.
                int steps = (distinctFurnitureCount - minimum)
                    / Math.Max(1, rules.EnvironmentFurnitureVarietyPerPoint);
                score = Math.Min(4.5f, rules.EnvironmentInitialScore + steps);
                factId = score >= 4.5f
                    ? "environment.furniture.variety.rich"
                    : score >= 3.5f
                        ? "environment.furniture.variety.broad"
                        : "environment.furniture.variety.base";
            }

            score = CustomerReviewScoring.NormalizeDimension(score);
            // Impact is measured from EnvironmentInitialScore, not InitialDimensionScore, after
            // normalization. A zero or negative impact is marked Neutral rather than Negative.
            float impact = score - rules.EnvironmentInitialScore;
            return new ReviewDimensionEvaluation(
                score,
                new[] {
                    new ReviewFactContribution(
                        factId,
                        CustomerReviewDimension.Environment,
                        impact,
                        impact > 0 ? ReviewFactPolarity.Positive : ReviewFactPolarity.Neutral)
                });
        }

        public static ReviewDimensionEvaluation EvaluateIndoorService(
            float queueSeconds,
            bool checkoutRequired,
            bool checkoutCompleted,
            bool checkoutAbandoned,
            bool visitedShelf,
            bool visitedZonedShelf,
            bool hasGuide,
            bool hasCashier,
            ReviewScoringRulesDef rules)
        {
            ReviewServiceScoringRules service = rules.Service;
            float score = rules.InitialDimensionScore;
            List<ReviewFactContribution> facts = [];

            if (checkoutRequired)
            {
                // Abandonment is checked first. A queue longer than AbandonQueueSeconds counts as
                // abandoned even if checkout completed.
                if (checkoutAbandoned || queueSeconds > service.AbandonQueueSeconds)
                {
                    score += service.AbandonQueuePenalty;
                    facts.Add(Fact("service.queue.abandoned", service.AbandonQueuePenalty, ReviewFactPolarity.Negative));
                }
                else if (checkoutCompleted)
                {
                    // Very slow is tested before slow, so a very long queue gets only the
                    // very-slow penalty and never both.
                    if (queueSeconds < service.FastQueueSeconds)
                    {
                        score += service.FastQueueBonus;
                        facts.Add(Fact("service.queue.fast", service.FastQueueBonus, ReviewFactPolarity.Positive));
                    }
                    else if (queueSeconds > service.VerySlowQueueSeconds)
                    {
                        score += service.VerySlowQueuePenalty;
                        facts.Add(Fact("service.queue.very_slow", service.VerySlowQueuePenalty, ReviewFactPolarity.Negative));
                    }
                    else if (queueSeconds > service.SlowQueueSeconds)
                    {
                        score += service.SlowQueuePenalty;
                        facts.Add(Fact("service.queue.slow", service.SlowQueuePenalty, ReviewFactPolarity.Negative));
                    }
                    else
                    {
                        facts.Add(Fact("service.queue.normal", 0f, ReviewFactPolarity.Neutral));
                    }
                }
                else
                {
                    // A required checkout that neither completed nor was abandoned leaves the
                    // score unchanged but records a negative-polarity fact.
                    facts.Add(Fact("service.checkout.failed", 0f, ReviewFactPolarity.Negative));
                }
            }

            // Zoning is judged only for customers who visited a shelf; a zoned visit implies
            // nothing without it.
            if (visitedShelf)
            {
                if (visitedZonedShelf)
                {
                    score += service.ZonedShelfBonus;
                    facts.Add(Fact("service.layout.zoned", service.ZonedShelfBonus, ReviewFactPolarity.Positive));
                }
                else
                {
                    facts.Add(Fact("service.layout.unzoned", 0f, ReviewFactPolarity.Neutral));
                }
            }

            if (hasGuide)
            {
                score += service.GuideBonus;
                facts.Add(Fact("service.staff.guide", service.GuideBonus, ReviewFactPolarity.Positive));
            }

            if (hasCashier)
            {
                score += service.CashierBonus;
                facts.Add(Fact("service.staff.cashier", service.CashierBonus, ReviewFactPolarity.Positive));
            }

            return new ReviewDimensionEvaluation(CustomerReviewScoring.NormalizeDimension(score), facts);

            // Local helper that tags every indoor fact with the Service dimension.
            ReviewFactContribution Fact(string id, float impact, ReviewFactPolarity polarity) =>
                new(id, CustomerReviewDimension.Service, impact, polarity);
        }

        public static ReviewDimensionEvaluation EvaluateTakeoutService(
            float elapsedSeconds,
            bool deliveredInRain,
            bool deliveredOffHours,
            bool containsPreparedFood,
            bool playerDidOtherActivity,
            bool bagChangedDuringJourney,
            string matchKind,
            bool deliveredValueHigherThanRequested,
            ReviewScoringRulesDef rules)
        {
            TakeoutServiceScoringRules service = rules.TakeoutService;
            float score = rules.InitialDimensionScore;
            List<ReviewFactContribution> facts = [];

            if (deliveredInRain) Add("takeout.weather.rain", service.RainBonus, ReviewFactPolarity.Positive);
            if (deliveredOffHours) Add("takeout.time.off_hours", service.OffHoursBonus, ReviewFactPolarity.Positive);

            // Speed tiers are fixed in code, and only the fastest matching tier applies. At 60
            // seconds or more, no speed fact is added.
            if (elapsedSeconds < 12f)
                Add("takeout.speed.under_12", service.UnderTwelveSecondsBonus, ReviewFactPolarity.Positive);
            else if (elapsedSeconds < 30f)
                Add("takeout.speed.under_30", service.UnderThirtySecondsBonus, ReviewFactPolarity.Positive);
            else if (elapsedSeconds < 60f)
                Add("takeout.speed.under_60", service.UnderSixtySecondsBonus, ReviewFactPolarity.Positive);

            // This stacks with the under-12 bonus: a 4-second delivery of prepared food gets both
            // the bonus and this penalty.
            if (elapsedSeconds < 5f && containsPreparedFood)
                Add("takeout.speed.suspicious_food", service.PreparedFoodUnderFiveSecondsPenalty, ReviewFactPolarity.Negative);
            if (playerDidOtherActivity)
                Add("takeout.journey.activity", service.PlayerActivityPenalty, ReviewFactPolarity.Negative);
            if (bagChangedDuringJourney)
                Add("takeout.journey.bag_changed", service.BagMutationPenalty, ReviewFactPolarity.Negative);

            // Branch order matters. An exact match records a positive fact with zero impact, added
            // directly so the score is untouched. A higher-value delivery earns the substitute
            // bonus even when matchKind is "wrong". Any other kind is a neutral equal-value
            // mismatch.
            if (matchKind.Equals("exact", StringComparison.OrdinalIgnoreCase))
                facts.Add(new ReviewFactContribution("takeout.order.exact", CustomerReviewDimension.Service, 0f, ReviewFactPolarity.Positive));
            else if (deliveredValueHigherThanRequested)
                Add("takeout.order.higher_value_substitute", service.HigherValueSubstituteBonus, ReviewFactPolarity.Positive);
            else if (matchKind.Equals("wrong", StringComparison.OrdinalIgnoreCase))
                Add("takeout.order.lower_value_mismatch", service.LowerValueMismatchPenalty, ReviewFactPolarity.Negative);
            else
                facts.Add(new ReviewFactContribution("takeout.order.equal_value_mismatch", CustomerReviewDimension.Service, 0f, ReviewFactPolarity.Neutral));

            return new ReviewDimensionEvaluation(CustomerReviewScoring.NormalizeDimension(score), facts);

            // Updates the captured score and fact list together, so each scored rule leaves
            // exactly one fact.
            void Add(string id, float impact, ReviewFactPolarity polarity)
            {
                score += impact;
                facts.Add(new ReviewFactContribution(id, CustomerReviewDimension.Service, impact, polarity));
            }
        }

        /// <summary>
        /// Known states map to fixed ids. Any other state keeps its text with hyphens turned into
        /// underscores, so "half-day" becomes "quality.freshness.half_day".
        /// </summary>
        private static string GetFreshnessFactId(string freshnessState) =>
            freshnessState.Trim().ToLowerInvariant() switch
            {
                "same-day" => "quality.freshness.same_day",
                "fresh" => "quality.freshness.fresh",
                "normal" => "quality.freshness.normal",
                "near-expiry" => "quality.freshness.near_expiry",
                "expired" => "quality.freshness.expired",
                var state => "quality.freshness." + state.Replace('-', '_'),
            };

        /// <summary>
        /// Grade 4 or above is iridium. Grade 3, 0 and negative values all fall through to normal.
        /// </summary>
        private static string GetQualityFactId(int quality) => quality switch
        {
            >= 4 => "quality.grade.iridium",
            2 => "quality.grade.gold",
            1 => "quality.grade.silver",
            _ => "quality.grade.normal",
        };

        /// <summary>
        /// A zero impact is Neutral, which is how a zero-delta quality or freshness fact is
        /// labeled.
        /// </summary>
        private static ReviewFactPolarity GetPolarity(float impact) =>
            impact > 0f
                ? ReviewFactPolarity.Positive
                : impact < 0f
                    ? ReviewFactPolarity.Negative
                    : ReviewFactPolarity.Neutral;
    }
}
