/*
 * Legacy version 1 gift box state. Version and InheritedMultiplier both default to 1, and RecipeId
 * with Category match the inputs that ResolveNameId maps to a name id.
 */
using CommercializationOfStardewValley.Services;

namespace CommercializationOfStardewValley.Models;

public sealed class LegacyGiftBoxStateV1
{
	public int Version { get; set; } = 1;
	public string RecipeId { get; set; } = "";
	public string BoxTypeId { get; set; } = "";
	public string DisplayNameKey { get; set; } = "";
	public string DisplayName { get; set; } = "";
	public CosItemCategory Category { get; set; } = CosItemCategory.General;
	public int DynamicValue { get; set; }
	public decimal InheritedMultiplier { get; set; } = 1m;
}
