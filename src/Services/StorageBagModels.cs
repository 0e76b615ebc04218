/*
 * Data shapes for a storage bag whose contents are kept as sequenced batches of item variants.
 * StorageBagVariantSnapshot records the fields that tell one item variant from another.
 * StorageBagBatchState pairs such a snapshot with a count and a sequence number. StorageBagStateV2
 * holds the batch list along with a revision counter, the next sequence value and a manual-order
 * flag. Display groups gather counts under a key together with their source batch sequences, and
 * merge and split results each return a pair of bag states.
 */
using System;
using System.Collections.Generic;

namespace CommercializationOfStardewValley.Services
{
    public sealed class StorageBagVariantSnapshot
    {
        public string RuntimeType { get; set; } = "";
        public string QualifiedItemId { get; set; } = "";
        public string Name { get; set; } = "";
        public int Quality { get; set; }
        public int? ObjectPrice { get; set; }
        public int? ObjectEdibility { get; set; }
        public string OrderData { get; set; } = "";
        public string PreserveType { get; set; } = "";
        public string PreservedItemId { get; set; } = "";
        public bool ColorSameIndexAsParentSheetIndex { get; set; }
        public string TintColor { get; set; } = "";
        public bool ClothingIsPrismatic { get; set; }
        public string ClothingColor { get; set; } = "";
        /// <summary>
        /// Uses an ordinal comparer, so mod data keys that differ only by case stay distinct.
        /// </summary>
        public Dictionary<string, string> ModData { get; set; } = new(StringComparer.Ordinal);
    }

    public sealed class StorageBagBatchState
    {
        public long Sequence { get; set; }

        public StorageBagVariantSnapshot Snapshot { get; set; } = new();

        public int Count { get; set; }
    }

    public sealed class StorageBagStateV2
    {
        /// <summary>
        /// Defaults to 2 for every newly created state.
        /// </summary>
        public int Version { get; set; } = 2;

        /// <summary>
        /// Each new state gets a fresh GUID in "N" format: 32 hex digits with no hyphens.
        /// </summary>
        public string BagId { get; set; } = Guid.NewGuid().ToString("N");

        public long Revision { get; set; }

        public long NextSequence { get; set; } = 1;

        public bool ManualOrder { get; set; }

        public List<StorageBagBatchState> Batches { get; set; } = new();

        public int CommittedTotal { get; set; }
    }

    public sealed class StorageBagDisplayGroup
    {
        public string Key { get; set; } = "";

        public StorageBagVariantSnapshot Snapshot { get; set; } = new();

        public int Count { get; set; }

        public List<long> BatchSequences { get; set; } = new();
    }

    public sealed class StorageBagMergeResult
    {
        public StorageBagStateV2 Target { get; init; } = new();

        public StorageBagStateV2 Source { get; init; } = new();

        public int MovedCount { get; init; }
    }

    public sealed class StorageBagSplitResult
    {
        public StorageBagStateV2 Remaining { get; init; } = new();

        public StorageBagStateV2 Extracted { get; init; } = new();
    }
}
