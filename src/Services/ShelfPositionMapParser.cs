/*
 * Finds the coloured marker patches drawn on a shelf position image and turns them into render
 * rows, ordered top to bottom and then left to right. The pixels are read once, and FindComponents
 * flood-fills them four times, once per marker colour, to get each patch's bounding box. Blue
 * patches become fixed item slots, which should be 16x16. Each green patch becomes a placement
 * area, paired through FindBestSlice with the closest suitable yellow patch as its slice. Red
 * patches become clip areas whose placement height is capped by the layout's slice height.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommercializationOfStardewValley.Models;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewModdingAPI;

namespace CommercializationOfStardewValley.Services;

public static class ShelfPositionMapParser
{
    public const int FixedSlotSize = 16;
    /// <summary>
    /// Each RGB channel is compared on its own against this limit; for example (90, 250, 10)
    /// matches a target of (77, 255, 0) because the channel gaps 13, 5 and 10 are all at most 18.
    /// </summary>
    private const int MarkerTolerance = 18;
    private static readonly Color GreenMarker = new(77, 255, 0);
    private static readonly Color YellowMarker = new(255, 242, 0);
    private static readonly Color RedMarker = new(255, 51, 0);
    /// <summary>
    /// Either shade counts as blue, so touching pixels of the two shades merge into one patch.
    /// </summary>
    private static readonly Color[] BlueMarkers =
    [
        new Color(0, 162, 232),
        new Color(99, 155, 255)
    ];

    public static ShelfLayeredRenderRow[] Parse(
        Texture2D positionTexture,
        ShelfLayeredRenderLayout layout,
        FilteredMonitor monitor
    )
    {
        // GetData fills the array row by row, which is why a pixel is later found at index y *
        // width + x.
        var pixels = new Color[positionTexture.Width * positionTexture.Height];
        positionTexture.GetData(pixels);
        // Each colour gets its own pass and visited array, so a patch of one colour never stops at
        // or absorbs pixels of another.
        var green = FindComponents(pixels, positionTexture.Width, positionTexture.Height, color => IsMarker(color, GreenMarker));
        var yellow = FindComponents(pixels, positionTexture.Width, positionTexture.Height, color => IsMarker(color, YellowMarker));
        var red = FindComponents(pixels, positionTexture.Width, positionTexture.Height, color => IsMarker(color, RedMarker));
        var blue = FindComponents(pixels, positionTexture.Width, positionTexture.Height, color => IsAnyMarker(color, BlueMarkers));
        var rows = new List<ShelfLayeredRenderRow>();

        foreach (var component in blue)
        {
            var bounds = component.Bounds;
            // A wrongly sized blue patch only logs a warning; the row is still added with the
            // patch's real bounds.
            if (bounds.Width != FixedSlotSize || bounds.Height != FixedSlotSize)
            {
                monitor.Log(
                    $"COS shelf position map blue fixed slot should be {FixedSlotSize}x{FixedSlotSize}: {positionTexture.Name} has {bounds.Width}x{bounds.Height} at {bounds.X},{bounds.Y}.",
                    LogLevel.Warn
                );
            }

            rows.Add(new ShelfLayeredRenderRow
            {
                PlacementArea = ToRect(bounds),
                FixedItemSlot = true
            });
        }

        foreach (var component in green)
        {
            var placement = ToRect(component.Bounds);
            // Yellow patches are not used up, so two green patches can end up with the same slice.
            var slice = FindBestSlice(placement, yellow);
            rows.Add(new ShelfLayeredRenderRow
            {
                PlacementArea = placement,
                SliceArea = slice
            });
        }

        // A layout slice height of zero or below becomes 1, so red placements are always at least
        // one pixel tall.
        var fallbackSliceHeight = Math.Max(1, layout.SliceHeight);
        foreach (var component in red)
        {
            var bounds = component.Bounds;
            // The placement keeps the top strip of the red patch, while the clip is the whole
            // patch; a 40-pixel-tall patch with slice height 8 gives an 8-pixel placement clipped
            // to 40.
            rows.Add(new ShelfLayeredRenderRow
            {
                PlacementArea = new ShelfRenderRect
                {
                    X = bounds.X,
                    Y = bounds.Y,
                    Width = bounds.Width,
                    Height = Math.Min(fallbackSliceHeight, bounds.Height)
                },
                ClipArea = ToRect(bounds)
            });
        }

        // OrderBy is stable, so rows with the same top-left corner keep insertion order: blue,
        // then green, then red.
        var ordered = rows.OrderBy(row => row.PlacementArea.Y).ThenBy(row => row.PlacementArea.X).ToArray();
        if (ordered.Length == 0)
        {
            monitor.Log(
                "COS shelf position map detected no marker rows. Expected green/yellow/red/blue marker colors in " + positionTexture.Name + ".",
                LogLevel.Warn
            );
        }

        return ordered;
    }

    private static bool IsAnyMarker(Color color, Color[] targets)
    {
        return targets.Any(target => IsMarker(color, target));
    }

    /// <summary>
    /// A yellow patch qualifies only if it overlaps the placement horizontally and its top is not
    /// above the placement's top. The closest top to the placement's bottom edge wins, and a tie
    /// goes to the wider overlap. For a placement at Y 10 with height 16, the bottom edge is 26, so
    /// a patch at Y 26 (distance 0) beats one at Y 30 (distance 4). Returns null when nothing
    /// qualifies.
    /// </summary>
    private static ShelfRenderRect? FindBestSlice(
        ShelfRenderRect placement,
        List<MarkerComponent> yellow
    )
    {
        var best = yellow
            .Where(component => HorizontallyOverlaps(placement, component.Bounds) && component.Bounds.Y >= placement.Y)
            .OrderBy(component => Math.Abs(component.Bounds.Y - (placement.Y + placement.Height)))
            .ThenByDescending(component => HorizontalOverlapWidth(placement, component.Bounds))
            .FirstOrDefault();

        return best == null ? null : ToRect(best.Bounds);
    }

    private static List<MarkerComponent> FindComponents(
        Color[] pixels,
        int width,
        int height,
        Func<Color, bool> matches
    )
    {
        // The visited array spans every start point, so each matching pixel ends up in exactly one
        // component.
        var visited = new bool[pixels.Length];
        var results = new List<MarkerComponent>();
        var neighbors = new[]
        {
            new Point(1, 0),
            new Point(-1, 0),
            new Point(0, 1),
            new Point(0, -1)
        };

        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                var index = y * width + x;
                // The scan runs in row-major order, so components are listed by their topmost
                // pixel, then leftmost.
                if (visited[index] || !matches(pixels[index]))
                    continue;

                var queue = new Queue<Point>();
                // Pixels are marked when queued rather than when dequeued, so no pixel enters the
                // queue twice.
                visited[index] = true;
                queue.Enqueue(new Point(x, y));
                var minX = x;
                var minY = y;
                var maxX = x;
                var maxY = y;
                var count = 0;

                while (queue.Count > 0)
                {
                    var point = queue.Dequeue();
                    count++;
                    minX = Math.Min(minX, point.X);
                    minY = Math.Min(minY, point.Y);
                    maxX = Math.Max(maxX, point.X);
                    maxY = Math.Max(maxY, point.Y);

                    foreach (var offset in neighbors)
                    {
                        var next = new Point(point.X + offset.X, point.Y + offset.Y);
                        // Four-way neighbours only, so pixels that touch just diagonally form
                        // separate components.
                        if (next.X < 0 || next.Y < 0 || next.X >= width || next.Y >= height)
                            continue;

                        var nextIndex = next.Y * width + next.X;
                        if (visited[nextIndex] || !matches(pixels[nextIndex]))
                            continue;

                        visited[nextIndex] = true;
                        queue.Enqueue(next);
                    }
                }

                // Bounds are inclusive of both ends; a single pixel gives a 1x1 rectangle.
                results.Add(new MarkerComponent(new Rectangle(minX, minY, maxX - minX + 1, maxY - minY + 1), count));
            }
        }

        return results;
    }

    private static bool IsMarker(Color color, Color target)
    {
        // Pixels with zero alpha never match, whatever their RGB values.
        return color.A > 0 &&
               Math.Abs(color.R - target.R) <= MarkerTolerance &&
               Math.Abs(color.G - target.G) <= MarkerTolerance &&
               Math.Abs(color.B - target.B) <= MarkerTolerance;
    }

    private static bool HorizontallyOverlaps(ShelfRenderRect rect, Rectangle other)
    {
        return HorizontalOverlapWidth(rect, other) > 0;
    }

    /// <summary>
    /// Both spans are treated as half-open; rectangles at X 0 width 16 and X 16 give left 16 and
    /// right 16, so the overlap is 0.
    /// </summary>
    private static int HorizontalOverlapWidth(ShelfRenderRect rect, Rectangle other)
    {
        var left = Math.Max(rect.X, other.X);
        var right = Math.Min(rect.X + rect.Width, other.Right);
        return Math.Max(0, right - left);
    }

    private static ShelfRenderRect ToRect(Rectangle rect)
    {
        return new ShelfRenderRect
        {
            X = rect.X,
            Y = rect.Y,
            Width = rect.Width,
            Height = rect.Height
        };
    }

    /// <summary>
    /// Holds a patch's bounding box and its number of pixels.
    /// </summary>
    private sealed record MarkerComponent(Rectangle Bounds, int Count);
}
