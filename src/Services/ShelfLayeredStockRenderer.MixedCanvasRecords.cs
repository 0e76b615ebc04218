/*
 * Defines the immutable value records that the shelf stock renderer passes between its layout and
 * drawing steps. These cover per-row draw plans, mixed-item render units, canvas row geometry and
 * arrangements, and a chilled bucket sheet with two marker bounds.
 */
using System;
using System.Collections.Generic;
using CommercializationOfStardewValley.Models;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewValley;

namespace CommercializationOfStardewValley.Services;

public sealed partial class ShelfLayeredStockRenderer
{
    private readonly partial record struct RowDrawPlan : IEquatable<RowDrawPlan>
    {
        /// <summary>
        /// The default comparer compares arrays by reference, not by content. Two plans that hold
        /// separate arrays with equal placements are therefore unequal.
        /// </summary>
        public bool Equals(RowDrawPlan other)
        {
            return EqualityComparer<ShelfLayeredRenderRow>.Default.Equals(Row, other.Row)
                && EqualityComparer<ItemPlacement[]>.Default.Equals(LowerPlacements, other.LowerPlacements)
                && EqualityComparer<ItemPlacement[]>.Default.Equals(UpperPlacements, other.UpperPlacements);
        }

        /// <summary>
        /// Lets callers unpack a plan as (row, lower, upper), in that order.
        /// </summary>
        public void Deconstruct(
            out ShelfLayeredRenderRow Row,
            out ItemPlacement[] LowerPlacements,
            out ItemPlacement[] UpperPlacements)
        {
            Row = this.Row;
            LowerPlacements = this.LowerPlacements;
            UpperPlacements = this.UpperPlacements;
        }
    }

    private readonly record struct MixedRenderUnit(
        string ItemId,
        CosItemDef Item,
        bool Chilled,
        ShelfStockBatchState Batch);

    private readonly record struct MixedCanvasLayout(MixedCanvasRow[] Rows);

    private readonly record struct MixedCanvasRow(
        Rectangle Target,
        int CanvasWidth,
        int CanvasHeight,
        int GreenBottomY,
        int CropTop);

    /// <summary>
    /// The generated equality also compares the Units and Placements arrays by reference.
    /// </summary>
    private readonly record struct MixedRowPlan(
        MixedCanvasRow Row,
        int RowIndex,
        MixedRenderUnit[] Units,
        MixedItemPlacement[] Placements);

    private readonly record struct MixedRowArrangement(
        MixedItemPlacement[] Placements,
        bool Closed);

    private readonly record struct MixedItemPlacement(int X);

    private readonly partial record struct ChilledBucketSheet(
        int Width,
        int Height,
        Color[] Pixels,
        MarkerBounds PinkMarker,
        MarkerBounds RedMarker);
}
