// Stand-in for the game (StardewValley): the data of a villager (age, manners, social anxiety, optimism, custom fields).
using Microsoft.Xna.Framework;

namespace StardewValley.GameData.Characters;

public enum NpcAge
{
    Adult,
    Teen,
    Child,
}

public enum NpcManner
{
    Neutral,
    Polite,
    Rude,
}

public enum NpcSocialAnxiety
{
    Outgoing,
    Shy,
    Neutral,
}

public enum NpcOptimism
{
    Positive,
    Negative,
    Neutral,
}

public class CharacterData
{
    /// <summary>The size of a sprite frame, in pixels.</summary>
    public Point Size { get; set; } = new(16, 32);

    /// <summary>Where emotes are drawn, relative to the usual place.</summary>
    public Point EmoteOffset { get; set; } = Point.Zero;

    public NpcAge Age { get; set; } = NpcAge.Adult;

    public NpcManner Manner { get; set; } = NpcManner.Neutral;

    public NpcSocialAnxiety SocialAnxiety { get; set; } = NpcSocialAnxiety.Neutral;

    public NpcOptimism Optimism { get; set; } = NpcOptimism.Neutral;

    public Dictionary<string, string>? CustomFields { get; set; }
}
