/*
 * Builds the stack key NAME#BOXTYPE#TAGS#DATA from a box state and upper-cases everything except
 * data values. Tags are trimmed, deduplicated ignoring case and sorted. Data pairs with a blank
 * key or value are dropped and the rest are sorted by key.
 */
using System;
using System.Linq;

namespace CommercializationOfStardewValley.Models;

public static class GiftBoxStackIdentityAlgorithms
{
	public static string Build(GiftBoxStateV2 state)
	{
		string tags = string.Join(",", (state.ValueTagIds ?? [])
			.Where(value => !string.IsNullOrWhiteSpace(value))
			.Select(value => value.Trim())
			.Distinct(StringComparer.OrdinalIgnoreCase)
			.OrderBy(value => value, StringComparer.OrdinalIgnoreCase));
		string data = string.Join("|", (state.ValueTagData ?? [])
			.Where(pair => !string.IsNullOrWhiteSpace(pair.Key) && !string.IsNullOrWhiteSpace(pair.Value))
			.OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)
			.Select(pair => pair.Key.Trim().ToUpperInvariant() + "=" + pair.Value.Trim()));
		return $"{state.NameId.Trim().ToUpperInvariant()}#{state.BoxTypeId.Trim().ToUpperInvariant()}#{tags.ToUpperInvariant()}#{data}";
	}
}
