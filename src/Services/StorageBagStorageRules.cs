/*
 * Decides when storage-bag item snapshots may share one backpack slot, builds an unambiguous
 * string key over every stacking axis, and splits a bag state into carriers limited by a capacity.
 * Snapshots are compared on hard identity, labels and product information drawn from their fields
 * and mod data, with quality checked on its own. A storage strength string decides which of the
 * non-hard differences are tolerated. Cooked items and items tagged washed or chopped skip the
 * relaxed rules. Mod data keys holding bag carrier state or shelf bookkeeping are left out of the
 * mod data axes, so they never create differences there.
 */
using StardewValley;
using System;
using System.Collections.Generic;
using System.Linq;
using StardewPackage = StardewValley.Object;

namespace CommercializationOfStardewValley.Services;

/// <summary>存储袋的堆叠规则、切分逻辑和自动存储过滤。</summary>
public static class StorageBagStorageRules
{
    /// <summary>
    /// Mod data keys ending in either suffix, in any letter case, hold bag carrier state and are
    /// treated as ignored keys.
    /// </summary>
    private const string BagStateSuffix = ".BagStateV2";
    private const string LegacyBagSuffix = ".BagVariants";

    /// <summary>
    /// Cooked snapshots never share a slot, and the washed/chopped signatures must match exactly.
    /// When a process is present, the snapshots must also be exact stack variants. Without a
    /// process, hard identity must match, and each remaining difference is allowed only if the
    /// strength permits that axis.
    /// </summary>
    public static bool CanShareBackpackSlot(StorageBagVariantSnapshot left, StorageBagVariantSnapshot right, string strength)
    {
        if (IsCookedSnapshot(left) || IsCookedSnapshot(right)) return false;
        var leftProcess = GetKitchenProcessSignature(left);
        var rightProcess = GetKitchenProcessSignature(right);
        if (!string.Equals(leftProcess, rightProcess, StringComparison.Ordinal)) return false;
        if (leftProcess.Length > 0) return AreExactStackVariants(left, right);
        var differences = Compare(left, right);
        if (differences.HardIdentity) return false;
        if (differences.Labels && !StorageBagStorageStrength.AllowsLabels(strength)) return false;
        if (differences.Quality && !StorageBagStorageStrength.AllowsQuality(strength)) return false;
        if (differences.ProductInformation && !StorageBagStorageStrength.AllowsProductInformation(strength)) return false;
        return true;
    }

    /// <summary>
    /// Exact only when Compare finds no difference, as judged by the differences type's IsExact.
    /// </summary>
    public static bool AreExactStackVariants(StorageBagVariantSnapshot left, StorageBagVariantSnapshot right)
        => Compare(left, right).IsExact;

    /// <summary>根据完整的堆叠等价轴生成快速比较键，不改变语义比较的权威判断。</summary>
    public static string BuildExactVariantKey(StorageBagVariantSnapshot snapshot)
    {
        // Every part is tagged and length-prefixed, so values cannot run into each other: the name
        // "ab" writes S2:ab; and a null writes N;.
        var builder = new System.Text.StringBuilder(512);
        AppendKeyPart(builder, snapshot.RuntimeType);
        AppendKeyPart(builder, snapshot.QualifiedItemId);
        AppendKeyPart(builder, snapshot.Name);
        AppendKeyPart(builder, snapshot.OrderData);
        AppendIntegerPart(builder, snapshot.Quality);
        AppendNullableIntegerPart(builder, snapshot.ObjectPrice);
        AppendNullableIntegerPart(builder, snapshot.ObjectEdibility);
        AppendKeyPart(builder, snapshot.PreserveType);
        AppendKeyPart(builder, snapshot.PreservedItemId);
        AppendKeyPart(builder, snapshot.TintColor);
        AppendBooleanPart(builder, snapshot.ColorSameIndexAsParentSheetIndex);
        AppendKeyPart(builder, snapshot.ClothingColor);
        AppendBooleanPart(builder, snapshot.ClothingIsPrismatic);
        // The mod data is appended in the same three groups that Compare uses: hard identity keys,
        // then label entries, then product-information entries.
        AppendDictionaryPart(builder, ExtractAxis(snapshot.ModData, IsHardIdentityKey));
        AppendDictionaryPart(builder, ExtractSemanticAxis(snapshot.ModData, labels: true));
        AppendDictionaryPart(builder, ExtractSemanticAxis(snapshot.ModData, labels: false));
        return builder.ToString();
    }

    /// <summary>
    /// Cooked or process-tagged snapshots are kept out of automatic storage, the same cases that
    /// CanShareBackpackSlot handles apart from the relaxed rules.
    /// </summary>
    public static bool BypassesAutomaticStorage(StorageBagVariantSnapshot snapshot)
        => IsCookedSnapshot(snapshot) || GetKitchenProcessSignature(snapshot).Length > 0;

    public static StorageBagVariantDifferences Compare(
        StorageBagVariantSnapshot left,
        StorageBagVariantSnapshot right)
    {
        // Each flag is true when that axis differs. The flags are computed independently, so a
        // caller can weigh each one against the strength.
        bool hard = !HardIdentityEquals(left, right);
        bool labels = !DictionaryEquals(
            ExtractSemanticAxis(left.ModData, labels: true),
            ExtractSemanticAxis(right.ModData, labels: true));
        bool quality = left.Quality != right.Quality;
        bool product = !DictionaryEquals(
            ExtractSemanticAxis(left.ModData, labels: false),
            ExtractSemanticAxis(right.ModData, labels: false));
        return new StorageBagVariantDifferences(hard, labels, quality, product);
    }

    /// <summary>
    /// Strings compare ordinally, so a difference in letter case in an id or name makes the items
    /// different. Only mod data keys classed as hard identity take part here.
    /// </summary>
    public static bool HardIdentityEquals(StorageBagVariantSnapshot left, StorageBagVariantSnapshot right)
        => string.Equals(left.RuntimeType, right.RuntimeType, StringComparison.Ordinal)
            && string.Equals(left.QualifiedItemId, right.QualifiedItemId, StringComparison.Ordinal)
            && string.Equals(left.Name, right.Name, StringComparison.Ordinal)
            && string.Equals(left.OrderData, right.OrderData, StringComparison.Ordinal)
            && left.ObjectPrice == right.ObjectPrice
            && left.ObjectEdibility == right.ObjectEdibility
            && string.Equals(left.PreserveType, right.PreserveType, StringComparison.Ordinal)
            && string.Equals(left.PreservedItemId, right.PreservedItemId, StringComparison.Ordinal)
            && string.Equals(left.TintColor, right.TintColor, StringComparison.Ordinal)
            && left.ColorSameIndexAsParentSheetIndex == right.ColorSameIndexAsParentSheetIndex
            && string.Equals(left.ClothingColor, right.ClothingColor, StringComparison.Ordinal)
            && left.ClothingIsPrismatic == right.ClothingIsPrismatic
            && DictionaryEquals(
                ExtractAxis(left.ModData, IsHardIdentityKey),
                ExtractAxis(right.ModData, IsHardIdentityKey));

    /// <summary>
    /// Any mod data key containing a cooked marker, in any letter case, marks the whole snapshot as
    /// cooked.
    /// </summary>
    public static bool IsCookedSnapshot(StorageBagVariantSnapshot snapshot)
        => snapshot.ModData.Keys.Any(IsCookedIdentityKey);

    public static bool IsCarrierStateKey(string key)
        => key.EndsWith(BagStateSuffix, StringComparison.OrdinalIgnoreCase)
            || key.EndsWith(LegacyBagSuffix, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// 按目标背包容量和存储强度切分状态；
    /// 容量已满或无法共享槽位的批次会继续放入新的载体。
    /// </summary>
    public static IReadOnlyList<StorageBagStateV2> SplitForStrength(
        StorageBagStateV2 state,
        string strength,
        int targetCapacity = int.MaxValue)
    {
        // A capacity of zero or less means no limit.
        int sliceCapacity = targetCapacity <= 0 ? int.MaxValue : targetCapacity;
        var result = new List<StorageBagStateV2>();
        StorageBagStateV2? current = null;
        // A null batch list gives an empty result, and null or non-positive batches are skipped.
        foreach (var batch in state.Batches ?? new List<StorageBagBatchState>())
        {
            if (batch == null || batch.Count <= 0) continue;
            var snapshot = StorageBagAlgorithms.Clone(batch.Snapshot);
            int remaining = batch.Count;
            while (remaining > 0)
            {
                // Only the carrier's first batch is checked, because every later batch in that
                // carrier was admitted against that same first batch.
                bool needsFreshCarrier = current == null
                    || current.Batches.Count == 0
                    || !CanShareBackpackSlot(current.Batches[0].Snapshot, snapshot, strength)
                    || StorageBagAlgorithms.Total(current) >= sliceCapacity;
                if (needsFreshCarrier)
                {
                    current = CreateEmptyState(state);
                    result.Add(current);
                }

                var carrier = current!;
                // Math.Max keeps at least one item moving on each pass, so the loop always
                // progresses. Closing carriers once they are full normally keeps the free space
                // positive anyway.
                int freeCapacity = Math.Max(1, sliceCapacity - StorageBagAlgorithms.Total(carrier));
                // With capacity 10 and shareable batches of 7 and 6, the carriers become [7, 3]
                // and [3]. The 6 fills the last 3 places of the first carrier, and the rest opens
                // a new carrier.
                int next = Math.Min(remaining, freeCapacity);
                // Sequence numbers are kept per carrier and start at 1 from CreateEmptyState.
                carrier.Batches.Add(new StorageBagBatchState
                {
                    Sequence = carrier.NextSequence++,
                    Count = next,
                    Snapshot = StorageBagAlgorithms.Clone(snapshot)
                });
                remaining -= next;
                Commit(carrier);
                // A carrier that reaches capacity is closed, so the next item opens a fresh one.
                if (StorageBagAlgorithms.Total(carrier) >= sliceCapacity)
                    current = null;
            }
        }

        // Each carrier is committed once more before returning, so its version, total and sequence
        // are settled.
        foreach (var storageState in result)
            Commit(storageState);
        return result;
    }

    /// <summary>
    /// Each slice keeps the source bag id, is marked as manually ordered, and takes a revision one
    /// above the source, so all slices from one split carry the same revision.
    /// </summary>
    private static StorageBagStateV2 CreateEmptyState(StorageBagStateV2 source) => new()
    {
        Version = 2,
        BagId = source.BagId,
        Revision = source.Revision + 1,
        NextSequence = 1,
        ManualOrder = true,
        Batches = new()
    };

    /// <summary>
    /// CommittedTotal is recomputed from the batches, and NextSequence is raised to at least 1.
    /// </summary>
    private static void Commit(StorageBagStateV2 state)
    {
        state.Version = 2;
        state.CommittedTotal = StorageBagAlgorithms.Total(state);
        state.NextSequence = Math.Max(1, state.NextSequence);
    }

    /// <summary>
    /// Carrier state and shelf bookkeeping keys are dropped from every mod data axis, so moving an
    /// item into a bag or onto a shelf does not make it compare differently.
    /// </summary>
    private static bool IsIgnoredKey(string key)
        => IsCarrierStateKey(key)
            || key.Equals("bratelio.COS.ShelfInstanceId", StringComparison.Ordinal)
            || key.Equals("bratelio.COS.ShelfDefId", StringComparison.Ordinal)
            || key.Equals("bratelio.COS.ShelfSnapshotV1", StringComparison.Ordinal);

    private static bool IsLabelKey(string key)
        => key.EndsWith(".ValueTags", StringComparison.OrdinalIgnoreCase)
            || key.EndsWith(".ValueTagData", StringComparison.OrdinalIgnoreCase)
            || key.Contains("RawTags", StringComparison.OrdinalIgnoreCase)
            || key.Contains("TagData", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Matching is by substring and ignores letter case, so any key containing Preserve or GiftBox
    /// anywhere counts as hard identity. Cooked keys count too, and ignored keys never do.
    /// </summary>
    private static bool IsHardIdentityKey(string key)
    {
        if (IsIgnoredKey(key)) return false;
        return IsCookedIdentityKey(key)
            || key.Contains("GiftBox", StringComparison.OrdinalIgnoreCase)
            || key.Contains("DeliveryPackage", StringComparison.OrdinalIgnoreCase)
            || key.Contains("TakeoutBag", StringComparison.OrdinalIgnoreCase)
            || key.Contains("ScatteredPickup", StringComparison.OrdinalIgnoreCase)
            || key.Contains("ScatteredReward", StringComparison.OrdinalIgnoreCase)
            || key.Contains("Preserve", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsCookedIdentityKey(string key)
        => key.Contains(".Cooked", StringComparison.OrdinalIgnoreCase)
            || key.Contains("CookedOriginal", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Copies only the keys that the predicate accepts, minus ignored keys, and turns null values
    /// into empty strings. A null source gives an empty result.
    /// </summary>
    private static Dictionary<string, string> ExtractAxis(
        IReadOnlyDictionary<string, string> source,
        Func<string, bool> predicate)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var pair in source ?? new Dictionary<string, string>(StringComparer.Ordinal))
        {
            if (IsIgnoredKey(pair.Key) || !predicate(pair.Key)) continue;
            result[pair.Key] = pair.Value ?? "";
        }
        return result;
    }

    /// <summary>
    /// 将 ValueTags 与 ValueTagData 拆为不同语义轴。标签保持无序集合，
    /// 来源/价值数据按键比较，使后续品类扩展不需要改变比较框架。
    /// </summary>
    private static Dictionary<string, string> ExtractSemanticAxis(
        IReadOnlyDictionary<string, string> source,
        bool labels)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var pair in source ?? new Dictionary<string, string>(StringComparer.Ordinal))
        {
            // Hard identity keys are skipped here, so no key is counted both as identity and as a
            // semantic difference.
            if (IsIgnoredKey(pair.Key) || IsHardIdentityKey(pair.Key)) continue;
            // ValueTagData is split into entries stored under pairKey:entryKey. Entries whose key
            // is product information go to that axis, and all others go to labels. For example,
            // X.ValueTagData = origin=farm|grade=a puts X.ValueTagData:origin on the product axis
            // and X.ValueTagData:grade on the labels axis.
            if (IsValueTagDataKey(pair.Key))
            {
                foreach (var entry in ParseValueTagData(pair.Value))
                {
                    if (entry.key.Equals("provenance.event_id", StringComparison.OrdinalIgnoreCase))
                        continue; // 每件物品必然拥有独立 UUID，不能制造全背包假差异。
                    bool entryIsLabel = !IsProductInformationDataKey(entry.key);
                    if (labels == entryIsLabel)
                        result[pair.Key + ":" + entry.key] = labels
                            ? CanonicalizeLabelValue(entry.value)
                            : entry.value;
                }
                continue;
            }
            // Other keys are labels only when IsDirectLabelKey accepts them; every remaining key
            // lands on the product-information axis.
            bool isLabel = IsDirectLabelKey(pair.Key);
            if (labels != isLabel) continue;
            result[pair.Key] = labels ? CanonicalizeLabelValue(pair.Value) : pair.Value ?? "";
        }
        return result;
    }

    private static bool DictionaryEquals(
        IReadOnlyDictionary<string, string> left,
        IReadOnlyDictionary<string, string> right,
        bool normalizeValueTags = false)
    {
        // Equal counts, plus every left key found on the right with an ordinal-equal value, prove
        // that the two dictionaries match.
        if (left.Count != right.Count) return false;
        foreach (var pair in left)
        {
            if (!right.TryGetValue(pair.Key, out var rightValue)) return false;
            if (normalizeValueTags && IsDirectLabelKey(pair.Key))
            {
                if (!string.Equals(CanonicalizeLabelValue(pair.Value), CanonicalizeLabelValue(rightValue), StringComparison.Ordinal))
                    return false;
            }
            else if (!string.Equals(pair.Value, rightValue, StringComparison.Ordinal))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>将键值数据编码为可预期长度的显式部件，避免逗号/非法分隔替换造成碰撞。</summary>
    private static void AppendDictionaryPart(
        System.Text.StringBuilder target,
        IReadOnlyDictionary<string, string> values)
    {
        // The count prefix and the ordinal key sort make the encoding independent of the order in
        // which the dictionary is enumerated.
        target.Append('D').Append(values.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(';');
        foreach (var pair in values.OrderBy(pair => pair.Key, StringComparer.Ordinal))
        {
            AppendKeyPart(target, pair.Key);
            AppendKeyPart(target, pair.Value);
        }
    }

    /// <summary>
    /// Null and empty stay distinct: null writes N; while an empty string writes S0:;.
    /// </summary>
    private static void AppendKeyPart(System.Text.StringBuilder target, string? value)
    {
        if (value == null)
        {
            target.Append("N;");
            return;
        }
        target.Append('S').Append(value.Length.ToString(System.Globalization.CultureInfo.InvariantCulture))
            .Append(':').Append(value).Append(';');
    }

    private static void AppendIntegerPart(System.Text.StringBuilder target, int value)
        => target.Append('I').Append(value.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(';');

    private static void AppendNullableIntegerPart(System.Text.StringBuilder target, int? value)
    {
        if (!value.HasValue)
        {
            target.Append("N;");
            return;
        }
        AppendIntegerPart(target, value.Value);
    }

    private static void AppendBooleanPart(System.Text.StringBuilder target, bool value)
        => target.Append(value ? "B1;" : "B0;");

    /// <summary>
    /// Splits on commas or pipes, trims, drops empty parts and sorts ordinally, so "b| a ,c" and
    /// "a,b,c" both become a,b,c. Duplicates are kept.
    /// </summary>
    private static string CanonicalizeLabelValue(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        var parts = value
            .Split(new[] { ',', '|' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .OrderBy(part => part, StringComparer.Ordinal)
            .ToArray();
        return string.Join(',', parts);
    }

    /// <summary>
    /// Reads only the first key found that ends in ValueTags and keeps just washed and chopped,
    /// lowercased, deduplicated and sorted. Chopped|washed|chopped gives chopped,washed, and an
    /// item with neither tag gives an empty string.
    /// </summary>
    private static string GetKitchenProcessSignature(StorageBagVariantSnapshot snapshot)
    {
        var tags = snapshot.ModData
            .FirstOrDefault(pair => pair.Key.EndsWith(".ValueTags", StringComparison.OrdinalIgnoreCase)).Value ?? "";
        return string.Join(',', tags.Split(new[] { ',', '|' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(tag => tag.Equals("washed", StringComparison.OrdinalIgnoreCase)
                || tag.Equals("chopped", StringComparison.OrdinalIgnoreCase))
            .Select(tag => tag.ToLowerInvariant())
            .Distinct(StringComparer.Ordinal)
            .OrderBy(tag => tag, StringComparer.Ordinal));
    }

    private static bool IsValueTagDataKey(string key)
        => key.EndsWith(".ValueTagData", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Leaves out ValueTagData keys, which ExtractSemanticAxis splits entry by entry instead.
    /// </summary>
    private static bool IsDirectLabelKey(string key)
        => key.EndsWith(".ValueTags", StringComparison.OrdinalIgnoreCase)
            || key.Contains("RawTags", StringComparison.OrdinalIgnoreCase)
            || (key.Contains("TagData", StringComparison.OrdinalIgnoreCase) && !IsValueTagDataKey(key));

    /// <summary>
    /// The trimmed, lowercased entry key is matched exactly against a fixed list or by substring,
    /// so a key such as shelf_position also counts as product information.
    /// </summary>
    private static bool IsProductInformationDataKey(string key)
    {
        var normalized = key.Trim().ToLowerInvariant();
        // 年份、形态、来源、保质期、温度等归入产品信息轴，其余数据留在 labels 轴。
        return normalized is "item_age_years" or "product_form" or "source" or "origin"
                or "expiry" or "shelf_life" or "expiration" or "temperature"
            || normalized.StartsWith("metadata_owner.", StringComparison.Ordinal)
            || normalized.Contains("shelf", StringComparison.Ordinal)
            || normalized.Contains("source", StringComparison.Ordinal)
            || normalized.Contains("origin", StringComparison.Ordinal)
            || normalized.Contains("temperature", StringComparison.Ordinal)
            || normalized.Contains("expiry", StringComparison.Ordinal)
            || normalized.Contains("expiration", StringComparison.Ordinal);
    }

    /// <summary>
    /// Reads pipe-separated key=value parts and drops any part without text on both sides of its
    /// first equals sign. For example, age=3|=x|src= yields only (age, 3).
    /// </summary>
    private static IEnumerable<(string key, string value)> ParseValueTagData(string? raw)
    {
        foreach (var part in (raw ?? "").Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            int separator = part.IndexOf('=');
            if (separator <= 0 || separator == part.Length - 1) continue;
            var key = part[..separator].Trim();
            var value = part[(separator + 1)..].Trim();
            if (!string.IsNullOrWhiteSpace(key) && !string.IsNullOrWhiteSpace(value))
                yield return (key, value);
        }
    }
}
