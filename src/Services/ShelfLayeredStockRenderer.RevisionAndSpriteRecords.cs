/*
 * Nested value records for the shelf renderer: a stock revision, a stored revision together with
 * the shelf index version, item and counts it belongs to, a composite key for a generated shelf
 * texture, and sprite pixel data plus row placement geometry. Record structs give field-by-field
 * value equality, so two keys built from the same inputs compare equal.
 */
using CommercializationOfStardewValley.Models;
using Microsoft.Xna.Framework;
using System;

namespace CommercializationOfStardewValley.Services
{
    public sealed partial class ShelfLayeredStockRenderer
    {
        #region Shelf displayed item revision
        private readonly partial record struct ShelfStockRenderRevision : IEquatable<ShelfStockRenderRevision>
        {
            /// <summary>
            /// Two revisions are equal only when all four values match; the record's == and !=
            /// operators go through this method.
            /// </summary>
            public bool Equals(ShelfStockRenderRevision other)
            {
                return Primary == other.Primary
                    && Secondary == other.Secondary
                    && Quantity == other.Quantity
                    && BatchCount == other.BatchCount;
            }

            /// <summary>
            /// Lets callers write var (primary, secondary, quantity, batchCount) = revision.
            /// </summary>
            public void Deconstruct(out ulong Primary, out ulong Secondary, out int Quantity, out int BatchCount)
            {
                Primary = this.Primary;
                Secondary = this.Secondary;
                Quantity = this.Quantity;
                BatchCount = this.BatchCount;
            }
        }

        private readonly record struct CachedShelfStockRenderRevision(
            long ShelfIndexVersion,
            string ItemId,
            int Quantity,
            int BatchCount,
            ShelfStockRenderRevision Revision);
        #endregion

        #region Generated composite revision
        /// <summary>
        /// Changing any single field, such as Watered or FrontAlpha going from 255 to 128, makes
        /// the key unequal; string fields compare by content.
        /// </summary>
        private readonly record struct GeneratedShelfTextureRevision(
            string ShelfId,
            ShelfStockRenderRevision Stock,
            bool Watered,
            int LayoutVersion,
            int CompositeScale,
            string WorldTextureAsset,
            string EmptyTextureAsset,
            string PositionTextureAsset,
            string FrontTextureAsset,
            byte FrontAlpha);
        #endregion

        #region Source colors
        /// <summary>
        /// Record equality compares the Pixels array by reference, not by its colors.
        /// </summary>
        private readonly record struct ShelfBaseSprite(
            int Width,
            int Height,
            Color[] Pixels);
        #endregion

        #region Source item sprites
        private readonly record struct ShelfItemSprite(
            int Width,
            int Height,
            Color[] Pixels,
            Rectangle ContentBounds);
        #endregion

        #region Geometry
        /// <summary>
        /// Only a horizontal offset is stored; the row supplies the vertical position.
        /// </summary>
        private readonly record struct ItemPlacement(int X);

        private readonly partial record struct RowDrawPlan(
            ShelfLayeredRenderRow Row,
            ItemPlacement[] LowerPlacements,
            ItemPlacement[] UpperPlacements);
        #endregion
    }
}
