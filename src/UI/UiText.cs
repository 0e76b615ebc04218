using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewValley;
using StardewValley.Menus;

namespace CommercializationOfStardewValley.UI
{
    /// <summary>
    /// Centralizes crisp bounded texts and delayed whole-text tooltips for plugin UIs.
    /// </summary>
    internal static class UiText
    {
        public const int MinimumFontSizePercent = 50;
        public const int MaximumFontSizePercent = 200;

        /// <summary>Line and per-character ellipsis.</summary>
        private const string Ellipsis = "...";

        /// <summary>Pause at each marquee edge before reversing; long enough for comfortable scanning.</summary>
        private const double MarqueeHoldMilliseconds = 1000;

        /// <summary>Slow movement keeps scrolling decorative rather than making clipped values hard to read.</summary>
        private const float MarqueePixelsPerSecond = 36f;

        /// <summary>Global scale used by staged UI text. Tooltips are deliberately unscaled.</summary>
        private static float configuredScale = 1f;

        /// <summary>
        /// Defer the tooltip until the current UI is complete. Higher priorities win; equal priorities replace earlier requests.
        /// </summary>
        private static PendingHover pendingHover;

        /// <summary>Tick for which the pending hover was collected.</summary>
        private static int pendingHoverTick = -1;

        /// <summary>Temporary clipping needs its own rasterizer state; shared states are locked once bound.</summary>
        private static readonly RasterizerState ScissorRasterizerState = new() { ScissorTestEnable = true };

        /// <summary>Per-input marquee start positions. Keys should identify one text source exactly.</summary>
        private static readonly Dictionary<string, MarqueeState> MarqueeStates = new(StringComparer.Ordinal);

        /// <summary>Clamps the validated saved scale for components rendered by any mod.</summary>
        public static int NormalizeFontSizePercent(int percent)
        {
            return Math.Clamp(percent, MinimumFontSizePercent, MaximumFontSizePercent);
        }

        /// <summary>Applies a normalized percentage before main-menu or in-game plugin UI render closures run.</summary>
        public static void SetFontScale(int percent)
        {
            // 150 becomes 1.5f. Values outside 50 to 200 are clamped first.
            configuredScale = NormalizeFontSizePercent(percent) / 100f;
        }

        /// <summary>Scales text while keeping hit rectangles and layout geometry independent of the text scale.</summary>
        public static float GetScaledScale(float scale)
        {
            // The floor of 0.05 stops a zero or negative scale from collapsing text or dividing
            // wrap widths by zero.
            return Math.Max(0.05f, scale * configuredScale);
        }

        /// <summary>
        /// Draws text inside its bounds with a fixed scale. Returns true when lines or measured height were clipped.
        /// </summary>
        public static bool DrawBounded(SpriteBatch b, SpriteFont font, string text, Rectangle bounds, Color color, float preferredScale = 1f, float minimumScale = 0.55f, UiTextAlignment alignment = UiTextAlignment.Left, UiTextVerticalAlignment verticalAlignment = UiTextVerticalAlignment.Center, int maxLines = 1, bool showOverflowTooltip = true, float layerDepth = 1f,
            float? scale = null, float? baseScale = null, float? maxScale = null, float? minScale = null, float? grow = null, UiTextAlignment? horizontalAlignment = null, UiTextVerticalAlignment? vertical = null, int? maximumLines = null, int? maxLinesOverride = null, bool shadow = false, float lineSpacing = 1f)
        {
            // Other names callers give the same settings: scale, baseScale and maxScale for the preferred scale; minScale and
            // grow for the minimum scale; horizontalAlignment, vertical, maximumLines and maxLinesOverride.
            preferredScale = scale ?? baseScale ?? maxScale ?? preferredScale;
            minimumScale = minScale ?? grow ?? minimumScale;
            alignment = horizontalAlignment ?? alignment;
            verticalAlignment = vertical ?? verticalAlignment;
            maxLines = maximumLines ?? maxLinesOverride ?? maxLines;
            if (string.IsNullOrWhiteSpace(text) || bounds.Width <= 0 || bounds.Height <= 0 || maxLines <= 0)
                return false;
            // A bounded draw marks the current tick even when nothing is queued, so a hover left
            // from an earlier frame is dropped before this frame's requests.
            ResetPendingHoverForCurrentTick();

            string source = text.Trim();
            float drawScale = GetScaledScale(preferredScale);
            string displayText;
            bool overflow;
            if (maxLines == 1)
            {
                // Single-line mode folds line breaks into spaces so that a CRLF pair becomes two
                // spaces instead of a break.
                displayText = source.Replace('\r', ' ').Replace('\n', ' ');
                string measuredText = displayText;
                displayText = TrimToWidth(displayText, font, bounds.Width, drawScale);
                // Overflow also covers a glyph height taller than the box, which TrimToWidth can't
                // shorten.
                overflow = !displayText.Equals(measuredText, StringComparison.Ordinal)
                    || font.MeasureString(measuredText).Y * drawScale > bounds.Height + .5f;
            }
            else
            {
                (displayText, overflow) = WrapAtFixedScale(font, source, bounds, drawScale, maxLines, lineSpacing);
            }

            // lineSpacing multiplies the advance from one drawn line to the next (1 = the font's own spacing).
            string[] drawnLines = SplitLines(displayText);
            float lineAdvance = font.LineSpacing * drawScale * lineSpacing;
            Vector2 size = font.MeasureString(displayText) * drawScale + new Vector2(0f, (drawnLines.Length - 1) * (lineAdvance - font.LineSpacing * drawScale));
            float x = alignment switch
            {
                UiTextAlignment.Center => bounds.Center.X - size.X / 2f,
                UiTextAlignment.Right => bounds.Right - size.X,
                _ => bounds.X
            };
            float y = verticalAlignment switch
            {
                UiTextVerticalAlignment.Center => bounds.Center.Y - size.Y / 2f,
                UiTextVerticalAlignment.Bottom => bounds.Bottom - size.Y,
                _ => bounds.Y
            };
            for (int line = 0; !string.IsNullOrEmpty(displayText) && line < drawnLines.Length; line++)
            {
                // A shadow is the same line two pixels down and right in translucent black, drawn first.
                if (shadow)
                    b.DrawString(font, drawnLines[line], new Vector2(x + 2, y + 2 + line * lineAdvance), Color.Black * 0.35f, 0f, Vector2.Zero, drawScale, SpriteEffects.None, layerDepth);
                b.DrawString(font, drawnLines[line], new Vector2(x, y + line * lineAdvance), color, 0f, Vector2.Zero, drawScale, SpriteEffects.None, layerDepth);
            }
            if (overflow && showOverflowTooltip)
                QueueOverflowTooltip(bounds, source);
            return overflow;
        }

        /// <summary>
        /// Ping-pongs one-line overflow text inside its bounds and queues the full text as a hover tooltip.
        /// Text that fits is drawn centered instead.
        /// </summary>
        public static bool DrawMarquee(SpriteBatch b, SpriteFont font, string text, Rectangle bounds, Color color, string stateKey, double nowMilliseconds, float preferredScale = 1f, UiTextVerticalAlignment verticalAlignment = UiTextVerticalAlignment.Center, bool showOverflowTooltip = true, float layerDepth = 1f)
        {
            if (string.IsNullOrWhiteSpace(text) || bounds.Width <= 0 || bounds.Height <= 0) return false;
            string source = text.Trim().Replace('\r', ' ').Replace('\n', ' ');
            float scale = GetScaledScale(preferredScale);
            Vector2 textSize = font.MeasureString(source) * scale;
            bool overflow = textSize.X > bounds.Width + .5f;
            if (!overflow)
            {
                // The call passes preferredScale, not the scaled value, because DrawBounded
                // applies the configured scale itself.
                DrawBounded(b, font, source, bounds, color, preferredScale, .55f, UiTextAlignment.Center, verticalAlignment, 1,
                    showOverflowTooltip, layerDepth);
                return false;
            }
            if (showOverflowTooltip) QueueOverflowTooltip(bounds, source);

            // Elapsed time comes from the stored start, so each stateKey keeps its own phase
            // across frames.
            MarqueeState state = GetMarqueeState(stateKey, source, nowMilliseconds);
            // Max on elapsed guards against a start that is later than now. GetMarqueeState resets
            // in that case anyway.
            float offset = CalculateMarqueeOffset(Math.Max(0f, textSize.X - bounds.Width), Math.Max(0, nowMilliseconds - state.StartedAtMilliseconds));
            float y = verticalAlignment switch
            {
                UiTextVerticalAlignment.Center => bounds.Center.Y - textSize.Y / 2f,
                UiTextVerticalAlignment.Bottom => bounds.Bottom - textSize.Y,
                _ => bounds.Y
            };

            Rectangle previousScissor = b.GraphicsDevice.ScissorRectangle;
            RasterizerState previousRasterizer = b.GraphicsDevice.RasterizerState;
            // If the caller already clips, the marquee clips to the intersection so it can't draw
            // outside an enclosing scroll area.
            Rectangle scissor = previousRasterizer.ScissorTestEnable ? Rectangle.Intersect(previousScissor, bounds) : bounds;
            // An empty intersection means nothing is visible. The batch has not been restarted
            // yet, so returning here leaves the caller's state untouched.
            if (scissor.Width <= 0 || scissor.Height <= 0) return true;

            // The scissor rectangle only applies to the next Begin, so the caller's batch is
            // flushed first and its earlier draws are not clipped.
            b.End();
            b.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, null, ScissorRasterizerState);
            b.GraphicsDevice.ScissorRectangle = scissor;
            b.DrawString(font, source, new Vector2(bounds.X - offset, y), color, 0f, Vector2.Zero, scale, SpriteEffects.None, layerDepth);
            b.End();
            // This restarts with the caller's rasterizer, but sort, blend and sampler are fixed to
            // Deferred, AlphaBlend and PointClamp, not restored.
            b.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, null, previousRasterizer);
            // The scissor is restored after Begin so later draws by the caller clip as before.
            b.GraphicsDevice.ScissorRectangle = previousScissor;
            return true;
        }

        /// <summary>Computes marquee pixels for one input observed at a series of later millisecond timestamps.</summary>
        internal static float CalculateMarqueeOffset(float overflowWidth, double elapsedMilliseconds)
        {
            float overflow = Math.Max(0, overflowWidth);
            if (overflow <= 0) return 0;
            // Transition time is overflow at 36 px/s; the 1000 constant doubles as milliseconds
            // per second here. 72 px of overflow gives 2000 ms each way.
            double transitionMilliseconds = overflow / MarqueePixelsPerSecond * MarqueeHoldMilliseconds;
            // One cycle is hold, scroll out, hold, scroll back. 72 px of overflow gives
            // 1000+2000+1000+2000 = 6000 ms.
            double cycleMilliseconds = (MarqueeHoldMilliseconds * 2) + (transitionMilliseconds * 2);
            double phase = Math.Max(0, elapsedMilliseconds) % cycleMilliseconds;
            if (phase <= MarqueeHoldMilliseconds) return 0;
            phase -= MarqueeHoldMilliseconds;
            if (phase < transitionMilliseconds)
                return (float)Math.Min(overflow, phase / MarqueeHoldMilliseconds * MarqueePixelsPerSecond);
            phase -= transitionMilliseconds;
            if (phase <= MarqueeHoldMilliseconds) return overflow;
            phase -= MarqueeHoldMilliseconds;
            // The return leg mirrors the outward one, and Max stops rounding from pushing the
            // offset below zero.
            return Math.Max(0, overflow - (float)(phase / MarqueeHoldMilliseconds * MarqueePixelsPerSecond));
        }

        /// <summary>Whole-text overflow tooltip at the lowest priority.</summary>
        public static void QueueOverflowTooltip(Rectangle bounds, string text)
        {
            QueueHoverTooltip(bounds, null, text, 0, 640);
        }

        /// <summary>
        /// Queues a deferred hover for the current tick when the mouse is inside the bounds. Equal or higher priority replaces
        /// the earlier hover; lower priority is ignored.
        /// </summary>
        public static void QueueHoverTooltip(Rectangle bounds, string title, string text, int priority = 10, int maxWidth = 640)
        {
            if ((string.IsNullOrWhiteSpace(title) && string.IsNullOrWhiteSpace(text))
                || !bounds.Contains(Game1.getMousePosition(true)))
            {
                return;
            }
            ResetPendingHoverForCurrentTick();
            // A strictly higher stored priority wins, so a later request of equal priority
            // replaces the earlier one. The compare uses the raw priority, but the clamped value
            // is what gets stored.
            if (pendingHover is not null && pendingHover.Priority > priority) return;
            pendingHover = new PendingHover(title?.Trim() ?? "", text?.Trim() ?? "",
                Math.Clamp(priority, 0, 100), Math.Clamp(maxWidth, 180, 640));
        }

        /// <summary>
        /// Draws the selected tooltip after the screen's other overlays, then clears it.
        /// </summary>
        public static void DrawPendingHover(SpriteBatch b)
        {
            ResetPendingHoverForCurrentTick();
            PendingHover hover = pendingHover;
            if (hover is null) return;
            // Width stays between 180 and the requested maximum, minus a 96 px margin from the
            // viewport. A viewport under 276 px still gets 180.
            int wrappedWidth = Math.Max(180, Math.Min(hover.MaxWidth, Game1.uiViewport.Width - 96));
            string wrappedText = Game1.parseText(hover.Text, Game1.smallFont, wrappedWidth);
            IClickableMenu.drawHoverText(b, wrappedText, Game1.smallFont, 0, 0, -1,
                string.IsNullOrWhiteSpace(hover.Title) ? null : hover.Title);
            // The hover is cleared after drawing, so each request is shown at most once.
            pendingHover = null;
        }

        /// <summary>Wraps to the bounds at the chosen scale, clips the final visible line, and reports visible or invisible overflow.</summary>
        private static (string Text, bool Overflow) WrapAtFixedScale(SpriteFont font, string text, Rectangle bounds, float scale, int maxLines, float lineSpacing = 1f)
        {
            // Wrapping width is in unscaled font units. At scale 2 a 200 px box wraps at 100, and
            // Max keeps the width at least 1.
            string wrapped = Game1.parseText(text, font, Math.Max(1, (int)MathF.Floor(bounds.Width / scale)));
            string[] lines = SplitLines(wrapped);
            float lineHeight = Math.Max(1, font.LineSpacing * scale * lineSpacing);
            // At least one line is always allowed, even when the box is shorter than one line
            // height.
            int heightLines = Math.Max(1, (int)MathF.Floor(bounds.Height / lineHeight));
            int visibleLineCount = Math.Min(Math.Min(maxLines, heightLines), lines.Length);
            // Height is also measured so that overflow is reported when the lines fit the count
            // but are taller than the box.
            bool overflow = lines.Length > visibleLineCount || font.MeasureString(wrapped).Y * scale > bounds.Height + .5f;
            if (!overflow)
                return (wrapped, false);

            string[] visibleLines = lines.Take(visibleLineCount).ToArray();
            // If nothing fits, the ellipsis alone stands in.
            if (visibleLines.Length == 0)
                visibleLines = new[] { Ellipsis };
            visibleLines[^1] = AppendEllipsisToWidth(visibleLines[^1], font, bounds.Width, scale);
            return (string.Join('\n', visibleLines), true);
        }

        /// <summary>Splits text into lines, ignoring carriage returns.</summary>
        private static string[] SplitLines(string text)
        {
            return text.Replace("\r", "", StringComparison.Ordinal).Split('\n');
        }

        /// <summary>Shortens one line to fit, appending an ellipsis and preserving combining character sequences.</summary>
        private static string TrimToWidth(string text, SpriteFont font, int maxWidth, float scale)
        {
            if (font.MeasureString(text).X * scale <= maxWidth) return text;
            // If even the ellipsis is too wide, the result is empty and the caller draws nothing.
            if (font.MeasureString(Ellipsis).X * scale > maxWidth) return "";

            // Cuts are made only at text-element starts so that a combining mark is never split
            // from its base.
            int[] combiningSequenceStarts = StringInfo.ParseCombiningCharacters(text);
            int low = 0;
            int high = combiningSequenceStarts.Length;
            while (low < high)
            {
                // Rounding the midpoint up makes sure the loop narrows when low = high - 1. The
                // search finds the most elements whose prefix plus ellipsis fits.
                int mid = (low + high + 1) / 2;
                // mid == Length means the whole text, but the first check already proved it
                // doesn't fit, so the search stops below that.
                int cut = mid < combiningSequenceStarts.Length ? combiningSequenceStarts[mid] : text.Length;
                string candidate = text.Substring(0, cut).TrimEnd() + Ellipsis;
                if (font.MeasureString(candidate).X * scale <= maxWidth) low = mid;
                else high = mid - 1;
            }
            // With no prefix that fits, only the ellipsis is returned. The earlier check proved it
            // fits.
            if (low <= 0) return Ellipsis;
            int fittedCut = low < combiningSequenceStarts.Length ? combiningSequenceStarts[low] : text.Length;
            return text.Substring(0, fittedCut).TrimEnd() + Ellipsis;
        }

        /// <summary>Adds one ellipsis only if the final visibly clipped line still fits; otherwise trims the line to leave room for it.</summary>
        private static string AppendEllipsisToWidth(string text, SpriteFont font, int maxWidth, float scale)
        {
            // Trailing dots are dropped so the result doesn't end with doubled dots such as
            // "end....".
            string stem = text.TrimEnd().TrimEnd('.');
            string withEllipsis = stem + Ellipsis;
            // The fallback is TrimToWidth on the stem. If the stem already fits it comes back
            // without an ellipsis, although it is still reported as overflow.
            return font.MeasureString(withEllipsis).X * scale <= maxWidth ? withEllipsis : TrimToWidth(stem, font, maxWidth, scale);
        }

        /// <summary>Discards a previous tick's pending hover, preventing stale tooltips across menu transitions.</summary>
        private static void ResetPendingHoverForCurrentTick()
        {
            // Game1.ticks is the frame key. The first call in a new tick discards whatever was
            // queued before.
            if (pendingHoverTick == Game1.ticks) return;
            pendingHoverTick = Game1.ticks;
            pendingHover = null;
        }

        /// <summary>Initializes marquee phase when the text changes or time runs backwards; callers control phase granularity with stateKey.</summary>
        private static MarqueeState GetMarqueeState(string stateKey, string text, double nowMilliseconds)
        {
            // The entry is replaced when the text differs or the clock went backwards. Entries are
            // never removed, so each distinct key stays in the dictionary.
            if (!MarqueeStates.TryGetValue(stateKey, out MarqueeState state) || !state.Text.Equals(text, StringComparison.Ordinal)
                || nowMilliseconds < state.StartedAtMilliseconds)
            {
                state = new MarqueeState(text, nowMilliseconds);
                MarqueeStates[stateKey] = state;
            }
            return state;
        }

        /// <summary>Temporary per-source phase. Text/stateKey changes reset it conservatively.</summary>
        private sealed record MarqueeState(string Text, double StartedAtMilliseconds);

        /// <summary>Immutable highest-priority request for the current frame.</summary>
        private sealed record PendingHover(string Title, string Text, int Priority, int MaxWidth);
    }
}
