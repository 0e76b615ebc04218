namespace CommercializationOfStardewValley.Models;

/// <summary>
/// A checkout played in CheckoutMenu: items move from the hand to the bag and each settled item
/// adds its total to CurrentValue. Pending runs are saved in SaveData.PendingCheckouts.
/// </summary>
public sealed class CheckoutRun
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string CustomerName { get; set; } = "";
    public string StoreLocationName { get; set; } = "";
    /// <summary>
    /// 0 means the branch owner of StoreLocationName receives the sale.
    /// </summary>
    public long OwnerPlayerId { get; set; }
    public List<CheckoutLineItem> Hand { get; set; } = new();
    public List<CheckoutLineItem> Bag { get; set; } = new();
    public List<CheckoutScoreEvent> ScoreEvents { get; set; } = new();
    public List<string> ActiveEffectIds { get; set; } = new();
    public List<string> TriggeredEffectLog { get; set; } = new();
    public int CurrentValue { get; set; }
    public float CurrentMultiplier { get; set; } = 1f;
    public int ChainCount { get; set; }
    public bool IsFinished { get; set; }
}

public sealed class CheckoutLineItem
{
    /// <summary>
    /// Names the hand slot of this item, so each item needs its own id.
    /// </summary>
    public string InstanceId { get; set; } = Guid.NewGuid().ToString("N");
    public string ItemId { get; set; } = "";
    public int BaseValue { get; set; }
    public int BonusValue { get; set; }
    public float Multiplier { get; set; } = 1f;
    public int Total { get; set; }
    public bool IsSettled { get; set; }
    public List<string> EffectIds { get; set; } = new();
    public List<string> AppliedEffectIds { get; set; } = new();
}

/// <summary>
/// The score one settled item added to its run.
/// </summary>
public sealed class CheckoutScoreEvent
{
    public string ItemId { get; set; } = "";
    public int BaseValue { get; set; }
    public int BonusValue { get; set; }
    public float Multiplier { get; set; } = 1f;
    public int Total { get; set; }
    public List<string> EffectIds { get; set; } = new();
}
