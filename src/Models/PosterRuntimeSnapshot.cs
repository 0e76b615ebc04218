/*
 * Read-only state of one poster: active flag, remaining days and its effect ids.
 */
namespace CommercializationOfStardewValley.Models;

public sealed class PosterRuntimeSnapshot
{
    public string PosterId { get; init; } = "";
    public bool IsActive { get; init; }
    public int RemainingDays { get; init; }
    public IReadOnlyList<string> EffectIds { get; init; } = Array.Empty<string>();
}
