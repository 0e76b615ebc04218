/*
 * Tunable defaults for review scoring. The service rules hold queue-time thresholds with their
 * bonuses and penalties, and the takeout rules hold bonuses and penalties for delivery conditions.
 * The top-level definition holds starting scores, premium penalties, caps on quality, and keyed
 * delta tables for freshness, item quality and value tags, with lookup helpers. Its dictionaries
 * are created case-insensitive, and a missing key gives 0, except value-tag lookups, which fall
 * back to a configurable default.
 */
using System;
using System.Collections.Generic;

namespace CommercializationOfStardewValley.Models
{
    public sealed class ReviewServiceScoringRules
    {
        /// <summary>
        /// The default thresholds rise in order: 7, 12, 30 and 60 seconds.
        /// </summary>
        public int FastQueueSeconds { get; set; } = 7;
        public int SlowQueueSeconds { get; set; } = 12;
        public int VerySlowQueueSeconds { get; set; } = 30;
        public int AbandonQueueSeconds { get; set; } = 60;
        /// <summary>
        /// Bonuses are positive and penalties are negative, so each value is a delta to be added to
        /// a score.
        /// </summary>
        public float FastQueueBonus { get; set; } = 1f;
        public float SlowQueuePenalty { get; set; } = -1f;
        public float VerySlowQueuePenalty { get; set; } = -2f;
        public float AbandonQueuePenalty { get; set; } = -5f;
        public float ZonedShelfBonus { get; set; } = 1f;
        public float GuideBonus { get; set; } = 1f;
        public float CashierBonus { get; set; } = 0.5f;
    }

    public sealed class TakeoutServiceScoringRules
    {
        /// <summary>
        /// The tolerance is stored as a percentage, so 5 means 5 percent, not 0.05.
        /// </summary>
        public float PremiumTolerancePercent { get; set; } = 5f;
        public float RainBonus { get; set; } = 2f;
        public float OffHoursBonus { get; set; } = 2f;
        public float UnderSixtySecondsBonus { get; set; } = 1f;
        public float UnderThirtySecondsBonus { get; set; } = 2f;
        public float UnderTwelveSecondsBonus { get; set; } = 3f;
        public float PreparedFoodUnderFiveSecondsPenalty { get; set; } = -2f;
        public float PlayerActivityPenalty { get; set; } = -1f;
        public float BagMutationPenalty { get; set; } = -1f;
        public float HigherValueSubstituteBonus { get; set; } = 1f;
        public float LowerValueMismatchPenalty { get; set; } = -5f;
    }

    public sealed class ReviewScoringRulesDef
    {
        public string Id { get; set; } = "default";
        /// <summary>
        /// Environment starts half a star higher than the other dimensions.
        /// </summary>
        public float InitialDimensionScore { get; set; } = 2.0f;
        public float EnvironmentInitialScore { get; set; } = 2.5f;
        public float AcceptedPremiumPenalty { get; set; } = -1f;
        public float ExcessPremiumPenalty { get; set; } = -3f;
        public Dictionary<string, float> FreshnessDeltas { get; set; }
            = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, float> QualityDeltas { get; set; }
            = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, float> ValueTagQualityDeltas { get; set; }
            = new(StringComparer.OrdinalIgnoreCase);
        public float DefaultValueTagQualityDelta { get; set; } = 1f;
        public float MaximumValueTagQualityBonus { get; set; } = 2f;
        public float MinimumValueTagQualityPenalty { get; set; } = -3f;
        public float WrongTemperaturePenalty { get; set; } = -2f;
        public float ExpiredQualityMaximum { get; set; } = 1f;
        public float NearExpiryQualityMaximum { get; set; } = 3f;
        public float WrongTemperatureQualityMaximum { get; set; } = 2f;
        public int DiscountStepPercent { get; set; } = 10;
        public int MaximumDiscountBonus { get; set; } = 5;
        public int MinimumEnvironmentFurnitureVariety { get; set; } = 20;
        public int EnvironmentFurnitureVarietyPerPoint { get; set; } = 10;
        public int FiveStarEnvironmentFurnitureVariety { get; set; } = 61;
        public ReviewServiceScoringRules Service { get; set; } = new();
        public TakeoutServiceScoringRules TakeoutService { get; set; } = new();

        /// <summary>
        /// A null freshness is looked up as an empty key, and any missing key gives a delta of 0.
        /// </summary>
        public float GetFreshnessDelta(string freshness)
            => FreshnessDeltas.TryGetValue(freshness ?? "", out var value) ? value : 0f;

        public float GetQualityDelta(int quality)
        {
            // Quality 1 maps to silver, 2 to gold, and 4 or more to iridium. Everything else,
            // including 0, 3 and negative values, maps to normal; for example, quality 3 looks up
            // "normal".
            var key = quality switch { 1 => "silver", 2 => "gold", >= 4 => "iridium", _ => "normal" };
            return QualityDeltas.TryGetValue(key, out var value) ? value : 0f;
        }

        /// <summary>
        /// Unlike the other lookups, a missing or null tag falls back to
        /// DefaultValueTagQualityDelta, which is 1 by default, instead of 0.
        /// </summary>
        public float GetValueTagQualityDelta(string? valueTagId)
            => ValueTagQualityDeltas.TryGetValue(valueTagId ?? "", out var value)
                ? value : DefaultValueTagQualityDelta;
    }
}
