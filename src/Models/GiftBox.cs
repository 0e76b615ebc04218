/*
 * Defines gift box data: box types with a base price, rules that choose a box by match kind,
 * categories or required ids, machine recipes built from counted ingredients, and the versioned
 * state stored on each box. The packaging station state holds ingredient, bag and output snapshots
 * plus a ready day and time, which IsReady compares with the current clock.
 */
using CommercializationOfStardewValley.Services;
using System;
using System.Collections.Generic;

namespace CommercializationOfStardewValley.Models;

public sealed class GiftBoxTypeDef
{
	public string Id { get; set; } = "";
	public string QualifiedItemId { get; set; } = "";
	public int BasePrice { get; set; } = 200;
}

public sealed class GiftBoxRuleDef
{
	public string Id { get; set; } = "";
	public string MatchKind { get; set; } = "AllCategory";
	public string DisplayNameKey { get; set; } = "";
	public string BoxTypeId { get; set; } = "default";
	public string[] RequiredItemIds { get; set; } = [];
	public CosItemCategory[] AcceptedCategories { get; set; } = [];
	public CosItemCategory[] EffectiveCategories { get; set; } = [];
	public string[] ValueTagIds { get; set; } = [];
	public int Priority { get; set; }
	public GiftBoxMachineRecipeDef[] MachineRecipes { get; set; } = [];
}

public sealed class GiftBoxMachineRecipeDef
{
	public string Id { get; set; } = "default";
	public GiftBoxMachineIngredientDef[] Inputs { get; set; } = [];
}

public sealed class GiftBoxMachineIngredientDef
{
	public string ItemId { get; set; } = "";
	public string[] ContextTags { get; set; } = [];
	public int Count { get; set; } = 1;
}

public sealed class GiftBoxStateV2
{
	public int Version { get; set; } = 2;
	public string NameId { get; set; } = "";
	public string BoxTypeId { get; set; } = "default";
	public List<string> ValueTagIds { get; set; } = [];
	/// <summary>
	/// Keys are compared case-insensitively, so "Gold" and "gold" address the same entry.
	/// </summary>
	public Dictionary<string, string> ValueTagData { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

public sealed class GiftBoxPackagingStationState
{
	public const int CurrentVersion = 1;
	public int Version { get; set; } = CurrentVersion;
	public List<StorageBagVariantSnapshot> Ingredients { get; set; } = [];
	public StorageBagVariantSnapshot? PackagingBag { get; set; }
	public StorageBagVariantSnapshot? PendingOutput { get; set; }
	public int ReadyDay { get; set; } = -1;
	public int ReadyTime { get; set; }

	[System.Text.Json.Serialization.JsonIgnore]
	public bool IsPacking =>
		PackagingBag is not null
		&& PendingOutput is not null
		&& Ingredients.Count == 3
		&& ReadyDay >= 0
		&& ReadyTime > 0;
}

public static class GiftBoxPackagingTimingAlgorithms
{
	/// <summary>
	/// True once the current day is past readyDay, or on readyDay once currentTime reaches
	/// readyTime. With ready at day 5, 1300, day 5 at 1250 gives false and day 5 at 1300 gives
	/// true. A readyDay below 0 or a readyTime of 0 or less always gives false.
	/// </summary>
	public static bool IsReady(int currentDay, int currentTime, int readyDay, int readyTime)
	{
		return readyDay >= 0
			&& readyTime > 0
			&& (currentDay > readyDay || (currentDay == readyDay && currentTime >= readyTime));
	}
}
