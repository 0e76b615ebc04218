/*
 * Describes a mechanic by id and by name, description and icon keys, with EnabledByDefault false
 * unless it is set.
 */
namespace CommercializationOfStardewValley.Models;

public sealed class MechanicDef
{
	public string Id { get; set; } = "";
	public string NameKey { get; set; } = "";
	public string DescriptionKey { get; set; } = "";
	public string IconKey { get; set; } = "";
	public bool EnabledByDefault { get; set; }
}
