/*
 * Describes an artifact set by id, display name key, required item ids and effect references.
 */
namespace CommercializationOfStardewValley.Models;

public sealed class ArtifactSetDef
{
	public string Id { get; set; } = "";
	public string DisplayNameKey { get; set; } = "";
	public string[] RequiredItemIds { get; set; } = [];
	public string[] EffectRefs { get; set; } = [];
}
