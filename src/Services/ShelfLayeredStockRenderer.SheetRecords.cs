/*
 * Immutable value records bundling per-shelf sheet data (size, pixel array and marker rectangles)
 * and aquarium fish texture and motion data, as nested private types of the stock renderer.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace CommercializationOfStardewValley.Services;

public sealed partial class ShelfLayeredStockRenderer
{
    private readonly partial record struct ChilledBucketSheet;

    /// <summary>
    /// Record equality compares Pixels and ItemMarkers by array reference, not by contents.
    /// </summary>
    private readonly record struct FlowerShelfSheet(
        int Width,
        int Height,
        Color[] Pixels,
        MarkerBounds[] ItemMarkers);

    private readonly record struct WineCabinetSheet(
        int Width,
        int Height,
        Color[] Pixels,
        MarkerBounds[] ItemMarkers);

    private readonly record struct AquariumShelfSheet(
        Texture2D Texture,
        Rectangle WaterBounds);

    private readonly record struct AquariumFishRenderData(
        Texture2D Texture,
        Rectangle Source,
        AquariumFishMotionKind MotionKind,
        float MinimumVelocity);

    /// <summary>
    /// Value equality covers all five fields, so two owners match only when shelf, item, batch,
    /// index and water bounds all agree.
    /// </summary>
    private readonly record struct AquariumFishMotionOwner(
        string ShelfInstanceId,
        string ItemId,
        string BatchId,
        int Index,
        Rectangle WaterBounds);

    private readonly record struct LowVegetableShelfSheet(
        int Width,
        int Height,
        Color[] Pixels,
        MarkerBounds[] Markers);

    private readonly partial record struct MagicFlowerpotShelfSheet
    {
        /// <summary>
        /// Unlike the positional sheets, this one carries a single crop marker instead of a marker
        /// array.
        /// </summary>
        public MagicFlowerpotShelfSheet(int width, int height, Color[] pixels, MarkerBounds cropMarker)
        {
            Width = width;
            Height = height;
            Pixels = pixels;
            CropMarker = cropMarker;
        }

        public int Width { get; init; }
        public int Height { get; init; }
        public Color[] Pixels { get; init; }
        public MarkerBounds CropMarker { get; init; }
    }
}
