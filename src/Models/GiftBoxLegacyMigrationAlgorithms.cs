/*
 * Maps a legacy recipe id, matched case-insensitively, to a gift box name id. A null or unknown id
 * falls back to the category, so an unknown id with Fish yields "seafood" and one with General
 * yields "forage".
 */
namespace CommercializationOfStardewValley.Models;

public static class GiftBoxLegacyMigrationAlgorithms
{
	public static string ResolveNameId(string? recipeId, CosItemCategory category)
	{
		string normalized = (recipeId ?? "").ToLowerInvariant();
		return normalized switch
		{
			"spring_forage_box" => "spring_foraging",
			"summer_forage_box" => "summer_mountain",
			"fall_forage_box" => "autumn_forest",
			"winter_forage_box" => "winter_warmth",
			"vegetable_box" or "vegetable_single_box" => "vegetable",
			"fruit_box" => "fruit",
			"museum_artifact_box" => "artifact",
			_ => category switch
			{
				CosItemCategory.Vegetable => "vegetable",
				CosItemCategory.Fruit => "fruit",
				CosItemCategory.Fish => "seafood",
				CosItemCategory.Artifact => "artifact",
				_ => "forage"
			}
		};
	}
}
