/*
 * Private bit flags for SaveDataService naming two domains, Progression and Shelves, which combine
 * bitwise; None is the empty set.
 */
using CommercializationOfStardewValley.Models;
using StardewModdingAPI;
using StardewModdingAPI.Utilities;
using StardewValley;

namespace CommercializationOfStardewValley.Services;

public sealed partial class SaveDataService
{
	[Flags]
	private enum DirtyDomains
	{
		None = 0,
		Progression = 1,
		Shelves = 2
	}
}
