/*
 * Scoring model for customer reviews: five dimension scores with an optional list of applicable
 * dimensions, plus static math that snaps scores to half stars and derives the overall rating from
 * them. Poster profiles decide when a poster affects a review and which memory fact it records.
 * StoreReviewState, CustomerReviewVisitState and the memory types hold a published review, an
 * in-progress visit and an NPC's recent visits, and each of them carries its own
 * CustomerReviewDimensionScores. The Clone methods copy the lists and dictionaries they hold, so a
 * copy can be changed without touching its source.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CommercializationOfStardewValley.Models
{
    /// <summary>
    /// Five visible review dimensions. Overall equals the midpoint of the highest and lowest
    /// applicable dimensions, both normalized to the 0.5-star grid first.
    /// </summary>
    public sealed class CustomerReviewDimensionScores
    {
        public float Value { get; set; }
        public float Quality { get; set; }
        public float Service { get; set; }
        public float Integrity { get; set; }
        public float Environment { get; set; }
        public List<string> ApplicableDimensions { get; set; } = new();
        public bool ApplicabilitySpecified { get; set; }

        /// <summary>
        /// When SetApplicable has never been called and the list is empty, every dimension counts.
        /// After SetApplicable, only the listed names count, matched case-insensitively, so an
        /// empty set makes nothing applicable and CalculateOverall then returns 0.
        /// </summary>
        public bool IsApplicable(CustomerReviewDimension dimension)
            => (!ApplicabilitySpecified && ApplicableDimensions.Count == 0)
                || ApplicableDimensions.Contains(dimension.ToString(), StringComparer.OrdinalIgnoreCase);

        public void SetApplicable(IEnumerable<CustomerReviewDimension> dimensions)
        {
            ApplicabilitySpecified = true;
            // Duplicates are removed and the names are sorted case-insensitively, so the stored
            // list is the same whatever order the input arrives in.
            ApplicableDimensions = dimensions.Distinct()
                .Select(dimension => dimension.ToString())
                .OrderBy(value => value, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// An undefined enum value falls through to 0 instead of throwing.
        /// </summary>
        public float Get(CustomerReviewDimension dimension)
            => dimension switch
            {
                CustomerReviewDimension.Value => Value,
                CustomerReviewDimension.Quality => Quality,
                CustomerReviewDimension.Service => Service,
                CustomerReviewDimension.Integrity => Integrity,
                CustomerReviewDimension.Environment => Environment,
                _ => 0f
            };

        /// <summary>
        /// The values are yielded lazily in a fixed order, so the properties are read when the
        /// sequence is enumerated rather than when this method is called.
        /// </summary>
        public IEnumerable<(CustomerReviewDimension Dimension, float Score)> Enumerate()
        {
            yield return (CustomerReviewDimension.Value, Value);
            yield return (CustomerReviewDimension.Quality, Quality);
            yield return (CustomerReviewDimension.Service, Service);
            yield return (CustomerReviewDimension.Integrity, Integrity);
            yield return (CustomerReviewDimension.Environment, Environment);
        }

        /// <summary>
        /// ApplicableDimensions is copied into a new list, so changing the clone's applicability
        /// leaves the source unchanged.
        /// </summary>
        public CustomerReviewDimensionScores Clone()
            => new()
            {
                Value = Value,
                Quality = Quality,
                Service = Service,
                Integrity = Integrity,
                Environment = Environment,
                ApplicableDimensions = ApplicableDimensions.ToList(),
                ApplicabilitySpecified = ApplicabilitySpecified
            };
    }

    /// <summary>Pure common score math.</summary>
    public static class CustomerReviewScoring
    {
        /// <summary>
        /// The score is clamped to 0 to 5, doubled, rounded and then halved. MathF.Round rounds
        /// midpoints to even, so 3.25 becomes 6.5, then 6, then 3.0, while 3.75 becomes 7.5, then
        /// 8, then 4.0.
        /// </summary>
        public static float NormalizeDimension(float score)
            => MathF.Round(Math.Clamp(score, 0f, 5f) * 2f) / 2f;

        /// <summary>
        /// This overwrites all five fields in place with their half-star values and leaves the
        /// applicability untouched.
        /// </summary>
        public static void Normalize(CustomerReviewDimensionScores scores)
        {
            scores.Value = NormalizeDimension(scores.Value);
            scores.Quality = NormalizeDimension(scores.Quality);
            scores.Service = NormalizeDimension(scores.Service);
            scores.Integrity = NormalizeDimension(scores.Integrity);
            scores.Environment = NormalizeDimension(scores.Environment);
        }

        public static float CalculateOverall(CustomerReviewDimensionScores scores)
        {
            // Only applicable dimensions take part, so an inapplicable dimension with a score of 0
            // cannot drag the low end down.
            var dimensions = scores.Enumerate()
                .Where(entry => scores.IsApplicable(entry.Dimension))
                .ToList();
            if (dimensions.Count == 0)
                return 0f;
            // Each score is snapped before the extremes are taken, and the midpoint is snapped
            // again. For example, high 4.5 and low 2.0 give 3.25, which rounds to even as 3.0;
            // high 4.2 and low 1.8 snap to 4.0 and 2.0, giving 3.0.
            var high = dimensions.Max(entry => NormalizeDimension(entry.Score));
            var low = dimensions.Min(entry => NormalizeDimension(entry.Score));
            return NormalizeDimension((high + low) / 2f);
        }
    }

    public sealed class PosterReviewProfileDef
    {
        public string PosterId { get; set; } = "";
        public string[] ApplicableCategories { get; set; } = Array.Empty<string>();
        public string[] RequiredValueTagIds { get; set; } = Array.Empty<string>();
        public PosterReviewMode Mode { get; set; }
        public bool RequireAnyValueTag { get; set; }
        public string MemoryFactId { get; set; } = "";
        public string PositiveInStoreTextKey { get; set; } = "";
        public string PositiveExitTextKey { get; set; } = "";
        public string NegativeExitTextKey { get; set; } = "";
        public float InStoreBonus { get; set; } = 0.5f;
        public float ExitBonus { get; set; } = 0.5f;

        /// <summary>
        /// A profile in None mode has no effect on reviews.
        /// </summary>
        public bool HasReviewSemantics() => Mode != PosterReviewMode.None;

        /// <summary>
        /// An empty category list applies to every purchase set; otherwise one shared category is
        /// enough. Matching uses the comparer of the purchasedCategories set that is passed in.
        /// </summary>
        public bool AppliesTo(IReadOnlySet<string> purchasedCategories)
            => ApplicableCategories.Length == 0
                || ApplicableCategories.Any(purchasedCategories.Contains);

        /// <summary>
        /// When MemoryFactId is blank, the id is built from the poster; for example, PosterId "x"
        /// gives "poster.x.fulfilled" or "poster.x.broken".
        /// </summary>
        public string GetMemoryFactId(bool fulfilled)
        {
            var baseId = string.IsNullOrWhiteSpace(MemoryFactId) ? $"poster.{PosterId}" : MemoryFactId;
            return $"{baseId}.{(fulfilled ? "fulfilled" : "broken")}";
        }
    }

    public sealed class PosterReviewEvidence
    {
        public string PosterId { get; set; } = "";
        public string FactId { get; set; } = "";
        public bool IsPositive { get; set; }
        public float InStoreScore { get; set; }
        public float ExitScore { get; set; }
        public string InStoreTextKey { get; set; } = "";
        public string ExitTextKey { get; set; } = "";
    }

    public sealed class StoreReviewState
    {
        /// <summary>
        /// Each new review record gets a new 32-hex-digit GUID as its id, and a new visit gets one
        /// as its VisitId in the same way.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string VisitId { get; set; } = "";
        public string ReviewerNpcName { get; set; } = "";
        public string ReviewerDisplayName { get; set; } = "";
        public string StoreLocationName { get; set; } = "";
        public CustomerReviewSentiment Sentiment { get; set; }
        public float Score { get; set; }
        public bool HasDimensionScores { get; set; }
        public bool UsesShortBody { get; set; }
        public string BodyKey { get; set; } = "";
        public CustomerReviewDimensionScores DimensionScores { get; set; } = new();
        public string PositiveBodyKey { get; set; } = "";
        public string NegativeBodyKey { get; set; } = "";
        public string BodyFallbackKey { get; set; } = "";
        public string BodyFactId { get; set; } = "";
        public ReviewBodyProductState BodyProduct { get; set; } = new();
        public List<string> PositiveFactIds { get; set; } = new();
        public List<string> NegativeFactIds { get; set; } = new();
        public int Day { get; set; }
        public int TimeOfDay { get; set; }
        public long CreatedUtcTicks { get; set; }
    }

    public sealed class CustomerReviewVisitState
    {
        public string VisitId { get; set; } = Guid.NewGuid().ToString("N");
        public bool CheckoutCompleted { get; set; }
        public bool InStorePublished { get; set; }
        public bool ExitPublished { get; set; }
        public bool TipSettled { get; set; }
        public int TipAmount { get; set; }
        public CustomerReviewSentiment InStoreSentiment { get; set; }
        public string InStoreBodyKey { get; set; } = "";
        public CustomerReviewDimensionScores DimensionScores { get; set; } = new();
        public bool HasDimensionScores { get; set; }
        public List<string> PositiveFactIds { get; set; } = new();
        public List<string> NegativeFactIds { get; set; } = new();
        public List<CustomerCartItem> PurchasedItems { get; set; } = new();
        public List<CustomerCartItem> ObservedPriceItems { get; set; } = new();
        public string ExhibitShopTypeId { get; set; } = "";
        public bool VisitedZonedShelf { get; set; }
        public bool HasGuideService { get; set; }
        public bool HasCashierService { get; set; }
        public bool HasEmployeeService { get; set; }
        public bool CheckoutAbandonedForQueue { get; set; }
        public int QueueWaitTicks { get; set; }
        public int ExhibitCount { get; set; }
        public int ExhibitMaximumAgeYears { get; set; }
        public bool ObservedArtifactSet { get; set; }
    }


    public sealed class ReviewBodyProductState
    {
        public string ItemId { get; set; } = "";
        public string DisplayNameFallback { get; set; } = "";
        public string PreserveType { get; set; } = "";
        public string PreservedItemId { get; set; } = "";
        public int Quality { get; set; }
        public string ValueTagId { get; set; } = "";
        /// <summary>
        /// The dictionary matches keys case-insensitively when it is created here, but a
        /// deserializer could replace it with one that uses a different comparer or with null.
        /// </summary>
        public Dictionary<string, string> ValueTagData { get; set; }
            = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A null ValueTagData becomes an empty dictionary, and the copy is always
        /// case-insensitive, whatever comparer the source used.
        /// </summary>
        public ReviewBodyProductState Clone()
            => new()
            {
                ItemId = ItemId,
                DisplayNameFallback = DisplayNameFallback,
                Quality = Quality,
                PreserveType = PreserveType,
                PreservedItemId = PreservedItemId,
                ValueTagId = ValueTagId,
                ValueTagData = new Dictionary<string, string>(
                    ValueTagData ?? new(StringComparer.OrdinalIgnoreCase),
                    StringComparer.OrdinalIgnoreCase)
            };
    }

    public sealed class CustomerReviewMemoryState
    {
        public string NpcName { get; set; } = "";
        /// <summary>
        /// Each entry holds a day, a score and fact ids, so one visit's record can be compared with
        /// later visits by the same NPC.
        /// </summary>
        public List<CustomerReviewMemoryVisitState> RecentVisits { get; set; } = new();
    }

    public sealed class CustomerReviewMemoryVisitState
    {
        public int Day { get; set; }
        public float Score { get; set; }
        public bool HasDimensionScores { get; set; }
        public CustomerReviewDimensionScores DimensionScores { get; set; } = new();
        public List<string> PositiveFactIds { get; set; } = new();
        public List<string> NegativeFactIds { get; set; } = new();
    }
}
