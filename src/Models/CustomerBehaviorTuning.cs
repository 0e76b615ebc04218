/*
 * Tuning holders whose defaults are an identity pair: multipliers start at 1 and additive terms at
 * 0. CustomerBehaviorEffectContext gathers the facts about one customer and candidate: price band,
 * satisfaction, queue, time, season, NPC, demand, target area or shelf, item and tags, temperature
 * and freshness.
 */
using Microsoft.Xna.Framework;

namespace CommercializationOfStardewValley.Models;

public sealed class CustomerSpawnTuning
{
    public float SpawnIntervalMultiplier { get; set; } = 1f;
    /// <summary>
    /// This defaults to 0, unlike the 3 in CustomerBehaviorDef.MaxActiveCustomers.
    /// </summary>
    public int MaxActiveCustomers { get; set; }
}

public sealed class CustomerRouteTuning
{
    public float ScoreMultiplier { get; set; } = 1f;
    public float AdditiveScore { get; set; }
}

public sealed class CustomerQueueTuning
{
    public int MaxQueueLength { get; set; }
}

public sealed class CustomerDemandTuning
{
    public float WeightMultiplier { get; set; } = 1f;
    public float AdditiveWeight { get; set; }
    /// <summary>
    /// An empty string here means no profile is forced.
    /// </summary>
    public string ForcedDemandProfileId { get; set; } = "";
}

public sealed class CustomerAreaTuning
{
    public float ScoreMultiplier { get; set; } = 1f;
    public float AdditiveScore { get; set; }
}

public sealed class CustomerItemScoreTuning
{
    public float ScoreMultiplier { get; set; } = 1f;
    public int AdditiveScore { get; set; }
    /// <summary>
    /// OverrideScore is nullable, so "no override" (null) is distinct from an override of 0.
    /// AdditiveScore is an int here, while the other tuning types use a float.
    /// </summary>
    public int? OverrideScore { get; set; }
}

public sealed class CustomerMaxPurchaseTuning
{
    /// <summary>
    /// The default of 2 matches CustomerDemandProfileDef.BaseMaxPurchaseCount.
    /// </summary>
    public int MaxPurchaseCount { get; set; } = 2;
}

public sealed class CustomerBehaviorEffectContext
{
    /// <summary>
    /// Nullable, so a missing price band can be told apart from any real band.
    /// </summary>
    public PriceBand? PriceBand { get; set; }
    public int Satisfaction { get; set; }
    public int QueueLength { get; set; }
    public int TimeOfDay { get; set; }
    public bool FestivalDay { get; set; }
    public string NpcName { get; set; } = "";
    public string DemandProfileId { get; set; } = "";
    public string DemandGroupId { get; set; } = "";
    public string TargetAreaId { get; set; } = "";
    public string TargetShelfInstanceId { get; set; } = "";
    public string CandidateItemId { get; set; } = "";
    /// <summary>
    /// Defaults to an empty array, never null.
    /// </summary>
    public string[] CandidateValueTagIds { get; set; } = System.Array.Empty<string>();
    public string StoredTemperature { get; set; } = "";
    public string FreshnessState { get; set; } = "";
    public string Season { get; set; } = "";
}
