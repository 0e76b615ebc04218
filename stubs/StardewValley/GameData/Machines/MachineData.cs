// Stand-in for the game (StardewValley): the data of a machine (what it takes, what it makes), as records that hold values.
namespace StardewValley.GameData.Machines;

/// <summary>When a machine output rule applies.</summary>
public enum MachineOutputTrigger
{
    /// <summary>
    /// Unlike the game's enum, which is marked as flags with power-of-two values so that triggers
    /// can be combined, this stub numbers its values 0 to 4, so they cannot be combined.
    /// </summary>
    None,
    ItemPlacedInMachine,
    OutputCollected,
    MachinePutDown,
    DayUpdate,
}

public class MachineData
{
    public bool HasInput { get; set; }

    public bool HasOutput { get; set; }

    public List<MachineOutputRule>? OutputRules { get; set; }

    public List<MachineItemAdditionalConsumedItems>? AdditionalConsumedItems { get; set; }

    public bool AllowLoadWhenFull { get; set; }

    public bool WobbleWhileWorking { get; set; }

    public bool ShowNextIndexWhileWorking { get; set; }

    public bool ShowNextIndexWhenReady { get; set; }

    public bool AllowFairyDust { get; set; }

    public bool OnlyCompleteOvernight { get; set; }

    public Dictionary<string, string>? CustomFields { get; set; }
}

public class MachineOutputRule
{
    public string Id { get; set; } = string.Empty;

    public List<MachineOutputTriggerRule>? Triggers { get; set; }

    public bool UseFirstValidOutput { get; set; }

    public List<MachineItemOutput>? OutputItem { get; set; }

    public int MinutesUntilReady { get; set; } = -1;
}

public class MachineOutputTriggerRule
{
    public string Id { get; set; } = string.Empty;

    public MachineOutputTrigger Trigger { get; set; } = MachineOutputTrigger.ItemPlacedInMachine;

    public string? RequiredItemId { get; set; }

    public List<string>? RequiredTags { get; set; }

    public int RequiredCount { get; set; } = 1;
}

public class MachineItemOutput
{
    public string Id { get; set; } = string.Empty;

    public string? ItemId { get; set; }

    public string? ObjectDisplayName { get; set; }

    public int MinStack { get; set; } = -1;

    public int MaxStack { get; set; } = -1;
}

public class MachineItemAdditionalConsumedItems
{
    public string? ItemId { get; set; }

    public int RequiredCount { get; set; } = 1;
}
