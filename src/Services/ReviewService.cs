using CommercializationOfStardewValley.Models;
using StardewModdingAPI;
using StardewValley;

namespace CommercializationOfStardewValley.Services;

/// <summary>
/// The reviews customers leave and the store rating built from them. While a customer shops, a
/// preview of their review is kept on the visit (dimension scores, facts, sentiment and the tip it
/// earns), refreshed a few customers per tick or at once before checkout. The in-store review is
/// the line a customer says on joining the queue or leaving; it also settles the tip. The exit
/// review is recorded once, when the customer has left the store, into the branch owner's
/// progression, where it counts toward the rating, its highest tier and the staff roles it unlocks.
/// </summary>
public sealed class ReviewService
{
    /// <summary>Queued previews worked off per update tick; the rest wait for the next ticks.</summary>
    private const int PreviewsPerTick = 2;
    /// <summary>An overall score at or above this is a positive review, at or below the other a negative one.</summary>
    private const float PositiveScoreThreshold = 3f;
    private const float NegativeScoreThreshold = 1.5f;
    /// <summary>The rating tier only moves once a branch has this many stored reviews.</summary>
    private const int MinimumRatingSample = 5;
    /// <summary>Earlier visits remembered per customer, newest kept.</summary>
    private const int RememberedVisitsPerCustomer = 5;
    /// <summary>Fact lines a full review adds after its opening line.</summary>
    private const int FullBodyExtraFacts = 2;
    private const int TicksPerSecond = 60;

    /// <summary>Staff roles in the order the rating tiers unlock them: tier 0 the first (restocker, the role the staff menu falls back to), tier 4 the last.</summary>
    private static readonly string[] RolesByTier =
    [
        EmployeeRoles.Restocker,
        EmployeeRoles.Cashier,
        EmployeeRoles.Guide,
        EmployeeRoles.Manager,
        EmployeeRoles.Delivery,
    ];

    private readonly ServiceHub services;
    private readonly Queue<string> previewQueue = new();
    private readonly HashSet<string> queuedPreviewIds = new(StringComparer.OrdinalIgnoreCase);
    private readonly ReviewScoringRulesDef fallbackRules = new();

    public ReviewService(ServiceHub services)
    {
        this.services = services;
    }

    // ------------------------------------------------------------------------------------------
    // Previews
    // ------------------------------------------------------------------------------------------

    /// <summary>
    /// Asks for the customer's preview to be rebuilt on a later tick; a customer already waiting
    /// keeps its place.
    /// </summary>
    public void QueueInStoreReviewPreview(MirrorCustomerState state)
    {
        if (state is null || string.IsNullOrWhiteSpace(state.Id))
            return;
        if (queuedPreviewIds.Add(state.Id))
            previewQueue.Enqueue(state.Id);
    }

    /// <summary>Rebuilds the preview at once, e.g. right before checkout adds its tip to the total.</summary>
    public void RefreshInStoreReviewPreviewNow(MirrorCustomerState customer)
    {
        if (customer is null)
            return;
        // The waiting entry, if any, is dropped: its queue slot is skipped when it comes up.
        queuedPreviewIds.Remove(customer.Id);
        RefreshPreview(customer);
    }

    /// <summary>
    /// Works off up to <see cref="PreviewsPerTick"/> queued previews. A customer who has gone
    /// since it was queued is skipped.
    /// </summary>
    public void UpdatePreviewQueue()
    {
        if (!Context.IsWorldReady)
            return;
        int processed = 0;
        while (processed < PreviewsPerTick && previewQueue.TryDequeue(out string? customerId))
        {
            if (!queuedPreviewIds.Remove(customerId))
                continue;
            MirrorCustomerState? state = services.Save.Current.MirrorCustomers
                .FirstOrDefault(candidate => candidate.Id.Equals(customerId, StringComparison.OrdinalIgnoreCase));
            if (state is null)
                continue;
            RefreshPreview(state);
            processed++;
        }
    }

    /// <summary>Queues every customer in the store again, e.g. after a poster there changed.</summary>
    public void InvalidateStorePreviews(string locationName)
    {
        if (string.IsNullOrWhiteSpace(locationName))
            return;
        foreach (MirrorCustomerState state in services.Save.Current.MirrorCustomers
                     .Where(candidate => candidate.LocationName.Equals(locationName, StringComparison.OrdinalIgnoreCase))
                     .ToList())
            QueueInStoreReviewPreview(state);
    }

    public void InvalidateAllPreviews()
    {
        foreach (MirrorCustomerState state in services.Save.Current.MirrorCustomers.ToList())
            QueueInStoreReviewPreview(state);
    }

    public void ForgetCustomerPreview(string customerId)
    {
        if (!string.IsNullOrWhiteSpace(customerId))
            queuedPreviewIds.Remove(customerId);
    }

    /// <summary>Drops every queued preview (save loaded, return to title).</summary>
    public void ResetRuntimeCaches()
    {
        previewQueue.Clear();
        queuedPreviewIds.Clear();
    }

    // ------------------------------------------------------------------------------------------
    // What the visit captured
    // ------------------------------------------------------------------------------------------

    /// <summary>
    /// Remembers a shelf price the customer turned down, so the value score of the review sees it
    /// although nothing was bought. One entry per batch.
    /// </summary>
    public void CaptureRejectedPrice(MirrorCustomerState state, ShelfStockBatchState batch, CosItemDef item)
    {
        if (state is null || batch is null)
            return;
        CustomerReviewVisitState visit = state.ReviewVisit ??= new CustomerReviewVisitState();
        if (visit.ObservedPriceItems.Any(observed => observed.BatchId.Equals(batch.BatchId, StringComparison.OrdinalIgnoreCase)))
            return;
        int marketPrice = batch.Price.MarketPrice > 0 ? batch.Price.MarketPrice : Math.Max(0, item?.MarketPrice ?? 0);
        int unitPrice = batch.Price.CustomPrice > 0 ? batch.Price.CustomPrice : marketPrice;
        visit.ObservedPriceItems.Add(new CustomerCartItem
        {
            ItemId = string.IsNullOrWhiteSpace(batch.ItemId) ? item?.Id ?? "" : batch.ItemId,
            BatchId = batch.BatchId,
            SourceStoreLocationName = state.LocationName,
            Quantity = 1,
            UnitPrice = unitPrice,
            BaseUnitPrice = marketPrice,
            Quality = batch.Quality,
            PreserveType = batch.PreserveType,
            PreservedItemId = batch.PreservedItemId,
            ValueTagIds = batch.ValueTagIds.ToList(),
            ValueTagData = new Dictionary<string, string>(batch.ValueTagData, StringComparer.OrdinalIgnoreCase),
        });
        QueueInStoreReviewPreview(state);
    }

    /// <summary>
    /// Records how long the customer has stood in the register queue so far, in ticks. It only
    /// grows, so clearing the queue fields later keeps the wait.
    /// </summary>
    public void CaptureQueueWait(MirrorCustomerState customer)
    {
        if (customer is null || customer.QueuedAtRegisterTick < 0)
            return;
        CustomerReviewVisitState visit = customer.ReviewVisit ??= new CustomerReviewVisitState();
        int waited = Math.Max(0, services.WorldSimulationClock.Tick - customer.QueuedAtRegisterTick);
        visit.QueueWaitTicks = Math.Max(visit.QueueWaitTicks, waited);
    }

    /// <summary>
    /// Copies the cart lines into the visit's purchased items before checkout (or an abandoned
    /// queue) empties the cart. Lines already copied are not added twice.
    /// </summary>
    public void CapturePurchaseSnapshot(MirrorCustomerState customer)
    {
        if (customer is null)
            return;
        CustomerReviewVisitState visit = customer.ReviewVisit ??= new CustomerReviewVisitState();
        foreach (CustomerCartItem item in customer.Cart.Where(IsReviewedItem))
        {
            if (!visit.PurchasedItems.Any(existing => existing.LineId.Equals(item.LineId, StringComparison.OrdinalIgnoreCase)))
                visit.PurchasedItems.Add(item);
        }
    }

    // ------------------------------------------------------------------------------------------
    // Publishing
    // ------------------------------------------------------------------------------------------

    /// <summary>
    /// Publishes the in-store review once per visit: the preview is brought up to date, its tip is
    /// settled, and its line shown over the customer's head. A customer with nothing to review
    /// says nothing.
    /// </summary>
    public void EnsureInStoreReview(MirrorCustomerState state, NPC npc)
    {
        if (state is null)
            return;
        CustomerReviewVisitState visit = state.ReviewVisit ??= new CustomerReviewVisitState();
        if (visit.InStorePublished)
            return;
        RefreshInStoreReviewPreviewNow(state);
        visit.InStorePublished = true;
        visit.TipSettled = true;
        if (!visit.HasDimensionScores || npc is null)
            return;
        string fallback = (visit.InStoreSentiment == CustomerReviewSentiment.Negative
                ? visit.NegativeFactIds.Concat(visit.PositiveFactIds)
                : visit.PositiveFactIds.Concat(visit.NegativeFactIds))
            .Select(GetFactText)
            .FirstOrDefault(text => !string.IsNullOrWhiteSpace(text)) ?? "";
        string line = ReviewTextAlgorithms.FitBody(GetText(visit.InStoreBodyKey, null), fallback);
        services.CustomerMessages.QueueBubble(state, npc, line);
    }

    /// <summary>
    /// Records the customer's review of the store once per visit, in the progression of the
    /// branch's owner: the review itself, the count of its sentiment, the highest rating tier and
    /// the customer's memory of the visit.
    /// </summary>
    public void EnsureExitReview(MirrorCustomerState state)
    {
        if (state is null)
            return;
        CustomerReviewVisitState visit = state.ReviewVisit ??= new CustomerReviewVisitState();
        if (visit.ExitPublished)
            return;
        visit.ExitPublished = true;
        queuedPreviewIds.Remove(state.Id);

        ReviewEvaluation evaluation = Evaluate(state, exit: true);
        if (!evaluation.HasAny)
            return;

        StoreReviewState review = BuildReview(state, evaluation);
        ProgressionState progression = services.ProgressScopes.GetForBranch(state.LocationName);
        progression.StoreReviews.Add(review);
        switch (review.Sentiment)
        {
            case CustomerReviewSentiment.Positive:
                progression.PositiveReviewCount++;
                break;
            case CustomerReviewSentiment.Negative:
                progression.NegativeReviewCount++;
                break;
            default:
                progression.NeutralReviewCount++;
                break;
        }

        UpdateHighestRatingTier(progression);
        RememberVisit(progression, review);
        services.Save.Save();
        services.Monitor.Log(
            $"COS review recorded: customer={state.RealNpcName}, store={state.LocationName}, score={review.Score:0.0}, sentiment={review.Sentiment}, facts=+{review.PositiveFactIds.Count}/-{review.NegativeFactIds.Count}",
            LogLevel.Trace);
    }

    // ------------------------------------------------------------------------------------------
    // Rating and what it unlocks (the viewer's progression)
    // ------------------------------------------------------------------------------------------

    public (int Good, int Neutral, int Bad) GetReviewCounts()
    {
        ProgressionState progression = services.ProgressScopes.GetForViewer();
        return (
            Math.Max(0, progression.PositiveReviewCount),
            Math.Max(0, progression.NeutralReviewCount),
            Math.Max(0, progression.NegativeReviewCount));
    }

    /// <summary>Share of positive reviews among all counted, 0..1; null before the first review.</summary>
    public float? GetPositiveReviewRate()
    {
        var (good, neutral, bad) = GetReviewCounts();
        int total = good + neutral + bad;
        return total <= 0 ? null : good / (float)total;
    }

    /// <summary>The mean score of the stored reviews, 0..5; null when there is none.</summary>
    public float? GetDisplayedStoreRating()
    {
        return CalculateRating(services.ProgressScopes.GetForViewer());
    }

    public int GetHighestStoreRatingTier()
    {
        return Math.Max(0, services.ProgressScopes.GetForViewer().HighestStoreRatingTier);
    }

    /// <summary>
    /// The staff roles the highest rating tier has unlocked (all of them once every role is
    /// unlocked for good). Delivery is listed only when asked for, since it cannot be signed yet.
    /// </summary>
    public IReadOnlyList<string> GetUnlockedEmployeeRoles(bool includeDelivery)
    {
        ProgressionState progression = services.ProgressScopes.GetForViewer();
        int unlockedCount = progression.AllEmployeeRolesPermanentlyUnlocked
            ? RolesByTier.Length
            : Math.Clamp(progression.HighestStoreRatingTier + 1, 1, RolesByTier.Length);
        return RolesByTier
            .Take(unlockedCount)
            .Where(role => includeDelivery || !role.Equals(EmployeeRoles.Delivery, StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    /// <summary>
    /// The text of a stored review. A short review is one fitted line; a full review adds the
    /// poster's line and a few more of its facts.
    /// </summary>
    public string FormatReviewBody(StoreReviewState review)
    {
        if (review is null)
            return "";
        var tokens = new
        {
            item = review.BodyProduct?.DisplayNameFallback ?? "",
            customer = review.ReviewerDisplayName,
        };
        string opening = ReviewTextAlgorithms.FitBody(GetText(review.BodyKey, tokens), GetText(review.BodyFallbackKey, tokens));
        if (string.IsNullOrWhiteSpace(opening))
        {
            opening = review.PositiveFactIds.Concat(review.NegativeFactIds)
                .Select(GetFactText)
                .FirstOrDefault(text => !string.IsNullOrWhiteSpace(text)) ?? "";
        }

        if (review.UsesShortBody)
            return opening;

        var parts = new List<string> { opening };
        string posterKey = review.Sentiment == CustomerReviewSentiment.Negative
            ? FirstNonBlank(review.NegativeBodyKey, review.PositiveBodyKey)
            : FirstNonBlank(review.PositiveBodyKey, review.NegativeBodyKey);
        parts.Add(GetText(posterKey, tokens));
        IEnumerable<string> sideFacts = review.Sentiment == CustomerReviewSentiment.Negative
            ? review.NegativeFactIds.Concat(review.PositiveFactIds)
            : review.PositiveFactIds.Concat(review.NegativeFactIds);
        parts.AddRange(sideFacts
            .Where(factId => !factId.Equals(review.BodyFactId, StringComparison.OrdinalIgnoreCase))
            .Select(GetFactText)
            .Where(text => !string.IsNullOrWhiteSpace(text))
            .Take(FullBodyExtraFacts));
        return string.Join(" ", parts
            .Where(text => !string.IsNullOrWhiteSpace(text))
            .Distinct(StringComparer.Ordinal));
    }

    /// <summary>
    /// Takes a review off the viewer's list without any cost. The counts and the highest tier
    /// already earned stay as they are; only the list and the mean rating change.
    /// </summary>
    public bool TryDeleteReviewForFree(string reviewId)
    {
        if (string.IsNullOrWhiteSpace(reviewId))
            return false;
        ProgressionState progression = services.ProgressScopes.GetForViewer();
        int removed = progression.StoreReviews.RemoveAll(review => review.Id.Equals(reviewId, StringComparison.OrdinalIgnoreCase));
        if (removed == 0)
            return false;
        services.Save.Save();
        return true;
    }

    // ------------------------------------------------------------------------------------------
    // Evaluation
    // ------------------------------------------------------------------------------------------

    private void RefreshPreview(MirrorCustomerState state)
    {
        CustomerReviewVisitState visit = state.ReviewVisit ??= new CustomerReviewVisitState();
        ReviewEvaluation evaluation = Evaluate(state, exit: false);
        visit.DimensionScores = evaluation.Scores.Clone();
        visit.HasDimensionScores = evaluation.HasAny;
        visit.PositiveFactIds = GetFactIds(evaluation, ReviewFactPolarity.Positive);
        visit.NegativeFactIds = GetFactIds(evaluation, ReviewFactPolarity.Negative);
        visit.InStoreSentiment = evaluation.Sentiment;
        PosterReviewEvidence? posterLine = evaluation.Evidence
            .FirstOrDefault(evidence => evidence.IsPositive && !string.IsNullOrWhiteSpace(evidence.InStoreTextKey));
        visit.InStoreBodyKey = posterLine is not null && evaluation.Sentiment != CustomerReviewSentiment.Negative
            ? posterLine.InStoreTextKey
            : evaluation.PrimaryFact?.FactId ?? "";
        // Once the in-store review is out, the tip it promised no longer changes.
        if (!visit.TipSettled)
            visit.TipAmount = CalculateTip(state, evaluation);
    }

    private ReviewEvaluation Evaluate(MirrorCustomerState state, bool exit)
    {
        CustomerReviewVisitState visit = state.ReviewVisit ??= new CustomerReviewVisitState();
        ReviewScoringRulesDef rules = GetRules();
        List<CustomerCartItem> items = CollectReviewItems(state);
        List<CustomerCartItem> observed = visit.ObservedPriceItems.Where(IsReviewedItem).ToList();
        var scores = new CustomerReviewDimensionScores();
        var facts = new List<ReviewFactContribution>();
        var applicable = new List<CustomerReviewDimension>();

        // Staff seen at any point of the visit count for the rest of it.
        visit.HasGuideService |= services.Employees.HasActiveRolePresentAtLocation(EmployeeRoles.Guide, state.LocationName);
        visit.HasCashierService |= services.Employees.HasActiveRolePresentAtLocation(EmployeeRoles.Cashier, state.LocationName);
        visit.HasEmployeeService |= visit.HasGuideService || visit.HasCashierService;

        // Value: every price the customer paid or turned down. The premium a customer takes in
        // their stride is the takeout tolerance; the in-store rules have none of their own.
        List<ReviewDimensionEvaluation> valueRows = items.Concat(observed)
            .Select(item => ReviewScoringAlgorithms.EvaluateItemValue(
                Math.Max(0, item.UnitPrice),
                GetMarketPrice(item),
                rules.TakeoutService.PremiumTolerancePercent,
                rules))
            .ToList();
        if (valueRows.Count > 0)
            AddDimension(CustomerReviewDimension.Value, ReviewScoringAlgorithms.CombineItemEvaluations(valueRows, rules.InitialDimensionScore));

        // Quality: only what was taken.
        List<ReviewDimensionEvaluation> qualityRows = items
            .Select(item => ReviewScoringAlgorithms.EvaluateItemQuality(
                item.ShelfLifeDays,
                item.FreshnessState,
                item.Quality,
                GetReviewValueTagIds(item).Select(rules.GetValueTagQualityDelta),
                IsWrongTemperature(item),
                rules))
            .ToList();
        if (qualityRows.Count > 0)
            AddDimension(CustomerReviewDimension.Quality, ReviewScoringAlgorithms.CombineItemEvaluations(qualityRows, rules.InitialDimensionScore));

        // Service and environment are judged only once full shopping reviews are unlocked.
        bool fullReviews = services.ShopProfiles.AreFullShoppingReviewsUnlocked(state.LocationName);
        bool hadBusiness = items.Count > 0 || observed.Count > 0 || visit.CheckoutAbandonedForQueue;
        if (fullReviews && hadBusiness)
        {
            AddDimension(CustomerReviewDimension.Service, ReviewScoringAlgorithms.EvaluateIndoorService(
                visit.QueueWaitTicks / (float)TicksPerSecond,
                checkoutRequired: items.Count > 0 || visit.CheckoutAbandonedForQueue,
                checkoutCompleted: visit.CheckoutCompleted,
                checkoutAbandoned: visit.CheckoutAbandonedForQueue,
                visitedShelf: state.HasReachedShelf || items.Count > 0,
                visitedZonedShelf: visit.VisitedZonedShelf,
                hasGuide: visit.HasGuideService,
                hasCashier: visit.HasCashierService,
                rules));
            ReviewDimensionEvaluation? environment = ReviewScoringAlgorithms.EvaluateEnvironmentFurnitureVariety(
                CountDistinctFurniture(state.LocationName),
                rules);
            if (environment is not null)
                AddDimension(CustomerReviewDimension.Environment, environment);
        }

        // Integrity: whether the store's posters kept their promise.
        IReadOnlyList<PosterReviewEvidence> evidence = hadBusiness
            ? services.Posters.EvaluateCustomerReviewEvidence(state, GetPurchasedCategories(items))
            : Array.Empty<PosterReviewEvidence>();
        if (evidence.Count > 0)
        {
            float integrity = rules.InitialDimensionScore;
            var integrityFacts = new List<ReviewFactContribution>();
            foreach (PosterReviewEvidence entry in evidence)
            {
                float impact = exit ? entry.ExitScore : entry.InStoreScore;
                integrity += impact;
                integrityFacts.Add(new ReviewFactContribution(
                    entry.FactId,
                    CustomerReviewDimension.Integrity,
                    impact,
                    entry.IsPositive ? ReviewFactPolarity.Positive : ReviewFactPolarity.Negative));
            }

            AddDimension(CustomerReviewDimension.Integrity, new ReviewDimensionEvaluation(
                CustomerReviewScoring.NormalizeDimension(integrity),
                integrityFacts));
        }

        scores.SetApplicable(applicable);
        float overall = applicable.Count == 0 ? 0f : CustomerReviewScoring.CalculateOverall(scores);
        CustomerReviewSentiment sentiment = applicable.Count == 0
            ? CustomerReviewSentiment.Neutral
            : overall >= PositiveScoreThreshold
                ? CustomerReviewSentiment.Positive
                : overall <= NegativeScoreThreshold
                    ? CustomerReviewSentiment.Negative
                    : CustomerReviewSentiment.Neutral;
        return new ReviewEvaluation(
            scores,
            overall,
            sentiment,
            facts,
            evidence,
            items,
            fullReviews,
            SelectPrimaryFact(facts, sentiment));

        void AddDimension(CustomerReviewDimension dimension, ReviewDimensionEvaluation evaluation)
        {
            float score = CustomerReviewScoring.NormalizeDimension(evaluation.Score);
            switch (dimension)
            {
                case CustomerReviewDimension.Value: scores.Value = score; break;
                case CustomerReviewDimension.Quality: scores.Quality = score; break;
                case CustomerReviewDimension.Service: scores.Service = score; break;
                case CustomerReviewDimension.Integrity: scores.Integrity = score; break;
                case CustomerReviewDimension.Environment: scores.Environment = score; break;
            }

            applicable.Add(dimension);
            facts.AddRange(evaluation.Facts);
        }
    }

    private StoreReviewState BuildReview(MirrorCustomerState state, ReviewEvaluation evaluation)
    {
        string factId = evaluation.PrimaryFact?.FactId ?? "";
        CustomerCartItem? product = evaluation.Items.FirstOrDefault();
        PosterReviewEvidence? positivePoster = evaluation.Evidence.FirstOrDefault(entry => entry.IsPositive && !string.IsNullOrWhiteSpace(entry.ExitTextKey));
        PosterReviewEvidence? negativePoster = evaluation.Evidence.FirstOrDefault(entry => !entry.IsPositive && !string.IsNullOrWhiteSpace(entry.ExitTextKey));
        return new StoreReviewState
        {
            VisitId = state.ReviewVisit.VisitId,
            ReviewerNpcName = state.RealNpcName,
            ReviewerDisplayName = string.IsNullOrWhiteSpace(state.DisplayName) ? state.RealNpcName : state.DisplayName,
            StoreLocationName = state.LocationName,
            Sentiment = evaluation.Sentiment,
            Score = evaluation.Overall,
            HasDimensionScores = true,
            UsesShortBody = !evaluation.FullReviews,
            DimensionScores = evaluation.Scores.Clone(),
            BodyFactId = factId,
            BodyKey = ResolveBodyKey(state.RealNpcName, product, factId),
            BodyFallbackKey = factId,
            PositiveBodyKey = positivePoster?.ExitTextKey ?? "",
            NegativeBodyKey = negativePoster?.ExitTextKey ?? "",
            BodyProduct = CreateBodyProduct(product),
            PositiveFactIds = GetFactIds(evaluation, ReviewFactPolarity.Positive),
            NegativeFactIds = GetFactIds(evaluation, ReviewFactPolarity.Negative),
            Day = Game1.Date.TotalDays,
            TimeOfDay = Game1.timeOfDay,
            CreatedUtcTicks = DateTime.UtcNow.Ticks,
        };
    }

    /// <summary>
    /// The most specific short-review key that has text: the contexts of the product's order
    /// line, each tried in the reviewer's voice first and then plain. Empty when none has text,
    /// so the fact's own text is used.
    /// </summary>
    private static string ResolveBodyKey(string npcName, CustomerCartItem? product, string factId)
    {
        if (string.IsNullOrWhiteSpace(factId))
            return "";
        IReadOnlyList<string> candidates = ReviewTextAlgorithms.BuildContextualBodyKeyCandidates(
            product?.ReviewCombinationId,
            product?.ReviewArchetypeId,
            product?.ReviewShopTypeId,
            product?.ReviewCategoryId,
            factId);
        List<string> voices = ReviewVoiceResolver.GetLookupOrder(npcName).ToList();
        foreach (string candidate in candidates)
        {
            foreach (string voice in voices)
            {
                string voiced = $"{candidate}.{voice}";
                if (I18n.Has(voiced))
                    return voiced;
            }

            if (I18n.Has(candidate))
                return candidate;
        }

        return "";
    }

    private ReviewBodyProductState CreateBodyProduct(CustomerCartItem? item)
    {
        if (item is null)
            return new ReviewBodyProductState();
        List<string> tags = GetReviewValueTagIds(item);
        return new ReviewBodyProductState
        {
            ItemId = item.ItemId,
            DisplayNameFallback = services.Store.GetCartItemDisplayName(item),
            PreserveType = item.PreserveType,
            PreservedItemId = item.PreservedItemId,
            Quality = item.Quality,
            ValueTagId = tags.FirstOrDefault() ?? "",
            ValueTagData = new Dictionary<string, string>(item.ValueTagData ?? new(), StringComparer.OrdinalIgnoreCase),
        };
    }

    /// <summary>
    /// A tip only for a customer who has something to review: restaurant guests tip per star of
    /// the overall score at the food shop's rate, other customers by the sentiment of their
    /// review, as their behavior's tip rules say.
    /// </summary>
    private int CalculateTip(MirrorCustomerState state, ReviewEvaluation evaluation)
    {
        if (!evaluation.HasAny || evaluation.Items.Count == 0)
            return 0;
        if (services.Restaurant.IsRestaurantCustomer(state))
        {
            int stars = (int)MathF.Round(evaluation.Overall, MidpointRounding.AwayFromZero);
            return Math.Max(0, stars * services.ShopProfiles.GetRestaurantReviewTipPerStar(state.LocationName));
        }

        CustomerTipRules rules = state.BehaviorSnapshot?.TipRules ?? new CustomerTipRules();
        return Math.Max(0, evaluation.Sentiment switch
        {
            CustomerReviewSentiment.Positive => rules.Positive,
            CustomerReviewSentiment.Negative => rules.Negative,
            _ => rules.Neutral,
        });
    }

    private void UpdateHighestRatingTier(ProgressionState progression)
    {
        if (progression.StoreReviews.Count < MinimumRatingSample)
            return;
        float? rating = CalculateRating(progression);
        if (rating is null)
            return;
        int tier = Math.Clamp((int)MathF.Floor(rating.Value + 0.0001f), 0, 5);
        progression.HighestStoreRatingTier = Math.Max(progression.HighestStoreRatingTier, tier);
    }

    private static float? CalculateRating(ProgressionState progression)
    {
        if (progression.StoreReviews.Count == 0)
            return null;
        return Math.Clamp(progression.StoreReviews.Average(review => review.Score), 0f, 5f);
    }

    private static void RememberVisit(ProgressionState progression, StoreReviewState review)
    {
        if (string.IsNullOrWhiteSpace(review.ReviewerNpcName))
            return;
        CustomerReviewMemoryState? memory = progression.CustomerReviewMemories
            .FirstOrDefault(candidate => candidate.NpcName.Equals(review.ReviewerNpcName, StringComparison.OrdinalIgnoreCase));
        if (memory is null)
        {
            memory = new CustomerReviewMemoryState { NpcName = review.ReviewerNpcName };
            progression.CustomerReviewMemories.Add(memory);
        }

        memory.RecentVisits.Add(new CustomerReviewMemoryVisitState
        {
            Day = review.Day,
            Score = review.Score,
            HasDimensionScores = review.HasDimensionScores,
            DimensionScores = review.DimensionScores.Clone(),
            PositiveFactIds = review.PositiveFactIds.ToList(),
            NegativeFactIds = review.NegativeFactIds.ToList(),
        });
        if (memory.RecentVisits.Count > RememberedVisitsPerCustomer)
            memory.RecentVisits.RemoveRange(0, memory.RecentVisits.Count - RememberedVisitsPerCustomer);
    }

    // ------------------------------------------------------------------------------------------
    // Helpers
    // ------------------------------------------------------------------------------------------

    private ReviewScoringRulesDef GetRules()
    {
        return services.Data.ReviewScoringRules.TryGetValue("default", out ReviewScoringRulesDef? rules) && rules is not null
            ? rules
            : services.Data.ReviewScoringRules.Values.FirstOrDefault() ?? fallbackRules;
    }

    /// <summary>The lines the review is about: purchased, completed and still in the cart, each line once.</summary>
    private static List<CustomerCartItem> CollectReviewItems(MirrorCustomerState state)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var items = new List<CustomerCartItem>();
        IEnumerable<CustomerCartItem> source = (state.ReviewVisit?.PurchasedItems ?? [])
            .Concat(state.CompletedPurchaseItems ?? [])
            .Concat(state.Cart ?? []);
        foreach (CustomerCartItem item in source.Where(IsReviewedItem))
        {
            if (string.IsNullOrWhiteSpace(item.LineId) || seen.Add(item.LineId))
                items.Add(item);
        }

        return items;
    }

    private static bool IsReviewedItem(CustomerCartItem item)
    {
        return item is not null
            && !item.IsServiceFee
            && !item.IsPromotionalGift
            && item.Quantity > 0
            && !string.IsNullOrWhiteSpace(item.ItemId);
    }

    /// <summary>The published price the line was bought against, else the catalog's market price, else what was paid.</summary>
    private int GetMarketPrice(CustomerCartItem item)
    {
        if (item.BaseUnitPrice > 0)
            return item.BaseUnitPrice;
        if (services.Store.TryResolveStockItemDef(item.ItemId, out CosItemDef? def) && def is not null && def.MarketPrice > 0)
            return def.MarketPrice;
        return Math.Max(1, item.UnitPrice);
    }

    private static List<string> GetReviewValueTagIds(CustomerCartItem item)
    {
        return (item.ReviewValueTagSnapshotCaptured ? item.ReviewValueTagIds : item.ValueTagIds) ?? [];
    }

    private static bool IsWrongTemperature(CustomerCartItem item)
    {
        return !string.IsNullOrWhiteSpace(item.RecommendedTemperature)
            && !string.IsNullOrWhiteSpace(item.StoredTemperature)
            && !item.RecommendedTemperature.Equals(item.StoredTemperature, StringComparison.OrdinalIgnoreCase);
    }

    private IReadOnlySet<string> GetPurchasedCategories(IEnumerable<CustomerCartItem> items)
    {
        var categories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (CustomerCartItem item in items)
        {
            if (services.Store.TryResolveStockItemDef(item.ItemId, out CosItemDef? def) && def is not null)
                categories.Add(def.Category.ToString());
        }

        return categories;
    }

    private static int CountDistinctFurniture(string locationName)
    {
        GameLocation? location = string.IsNullOrWhiteSpace(locationName) ? null : Game1.getLocationFromName(locationName);
        return location is null
            ? 0
            : ReviewScoringAlgorithms.CountDistinctFurnitureTypes(location.furniture.Select(furniture => furniture.ItemId));
    }

    /// <summary>
    /// The fact the review leads with: the weightiest fact on the side of its sentiment, or the
    /// weightiest of all for a neutral review.
    /// </summary>
    private static ReviewFactContribution? SelectPrimaryFact(IReadOnlyList<ReviewFactContribution> facts, CustomerReviewSentiment sentiment)
    {
        IEnumerable<ReviewFactContribution> side = sentiment switch
        {
            CustomerReviewSentiment.Positive => facts.Where(fact => fact.Polarity == ReviewFactPolarity.Positive),
            CustomerReviewSentiment.Negative => facts.Where(fact => fact.Polarity == ReviewFactPolarity.Negative),
            _ => facts,
        };
        return side.OrderByDescending(fact => Math.Abs(fact.Impact)).FirstOrDefault()
            ?? facts.OrderByDescending(fact => Math.Abs(fact.Impact)).FirstOrDefault();
    }

    private static List<string> GetFactIds(ReviewEvaluation evaluation, ReviewFactPolarity polarity)
    {
        return evaluation.Facts
            .Where(fact => fact.Polarity == polarity && !string.IsNullOrWhiteSpace(fact.FactId))
            .OrderByDescending(fact => Math.Abs(fact.Impact))
            .Select(fact => fact.FactId)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static string GetText(string? key, object? tokens)
    {
        return string.IsNullOrWhiteSpace(key) || !I18n.Has(key) ? "" : I18n.Get(key, tokens);
    }

    private static string GetFactText(string? factId)
    {
        return GetText(factId, null);
    }

    private static string FirstNonBlank(string first, string second)
    {
        return string.IsNullOrWhiteSpace(first) ? second : first;
    }

    /// <summary>One evaluation of a visit: the scores, the facts behind them and the lines they cover.</summary>
    private sealed record ReviewEvaluation(
        CustomerReviewDimensionScores Scores,
        float Overall,
        CustomerReviewSentiment Sentiment,
        IReadOnlyList<ReviewFactContribution> Facts,
        IReadOnlyList<PosterReviewEvidence> Evidence,
        IReadOnlyList<CustomerCartItem> Items,
        bool FullReviews,
        ReviewFactContribution? PrimaryFact)
    {
        public bool HasAny => Scores.ApplicableDimensions.Count > 0;
    }
}
