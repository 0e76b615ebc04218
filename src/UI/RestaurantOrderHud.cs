/*
 * Draws one order panel for each active restaurant customer at the player's location, placed along
 * the bottom of the safe area from right to left. The panels sit to the left of slots held by
 * in-store customers who are not restaurant customers. Each Draw filters and sorts the customers,
 * drops animation state for anyone no longer shown, and rebuilds the list of clickable headers.
 * TryHandleClick then tests the mouse against the headers from the most recent Draw and asks the
 * restaurant service to reveal that customer's order. A panel grows upward as its dish cards and
 * settlement footer appear, with its height eased toward a target on every frame. Textures and the
 * portrait cache are loaded on first use, and the reset methods clear them.
 */
using CommercializationOfStardewValley.Models;
using CommercializationOfStardewValley.Services;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewValley;
using MathF = System.MathF;

namespace CommercializationOfStardewValley.UI;

public static class RestaurantOrderHud
{
    private const int PixelScale = 4;
    /// <summary>
    /// Screen-pixel sizes of the textures when drawn; the header, for example, is 54×23 source
    /// pixels shown at 4×.
    /// </summary>
    private const int HeaderWidth = 216;
    private const int HeaderHeight = 92;
    private const int CardWidth = 216;
    private const int CardHeight = 72;
    private const int FooterWidth = 208;
    private const int FooterHeight = 132;
    private const int FooterOffsetX = 4;
    private const int HudGap = 12;
    private const int HudStartOffsetX = 16;
    private const float HudLayerDepth = 1f;
    private const float TextScaleMultiplier = 3f;

    /// <summary>
    /// Areas are given as inclusive source-pixel corners and placed on screen with ScaleRaw.
    /// </summary>
    private static readonly Rectangle HeaderPortraitArea = FromInclusive(1, 4, 16, 19);
    private static readonly Rectangle HeaderTextArea = FromInclusive(18, 7, 50, 18);
    private static readonly Rectangle CardIconArea = FromInclusive(1, 1, 16, 16);
    private static readonly Rectangle CardNameArea = FromInclusive(19, 1, 50, 8);
    private static readonly Rectangle CardValueArea = FromInclusive(19, 10, 50, 16);
    private static readonly Rectangle FooterTotalArea = FromInclusive(3, 18, 40, 27);
    private static readonly Color CardTextColor = new(255, 238, 190);

    private static Texture2D? headerTexture;
    private static Texture2D? cardTexture;
    private static Texture2D? footerTexture;
    private static CosNpcPortraitCache? portraitCache;
    /// <summary>
    /// Keeps per-customer animation state between frames, keyed by customer id without regard to
    /// case.
    /// </summary>
    private static readonly Dictionary<string, HudState> States = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Cleared and refilled on every Draw that gets past its early return, so clicks are tested
    /// against the headers last drawn.
    /// </summary>
    private static readonly List<HeaderClickTarget> ClickTargets = new();

    /// <summary>
    /// Returns true whenever the mouse is over a recorded header, even if that customer no longer
    /// exists; the result of TryRevealOrder is not checked.
    /// </summary>
    public static bool TryHandleClick(ServiceHub services)
    {
        if (Game1.currentLocation is null)
            return false;

        Point mouse = Game1.getMousePosition(true);
        // The first target that contains the mouse handles the click.
        using (List<HeaderClickTarget>.Enumerator enumerator = ClickTargets.GetEnumerator())
        {
            while (enumerator.MoveNext())
            {
                HeaderClickTarget target = enumerator.Current;
                if (!target.Bounds.Contains(mouse))
                    continue;
                MirrorCustomerState? customer = services.Save.Current.MirrorCustomers.FirstOrDefault(candidate => candidate.Id.Equals(target.CustomerId, StringComparison.OrdinalIgnoreCase));
                if (customer is null)
                    return true;
                services.Restaurant.TryRevealOrder(customer.Id, Game1.player);
                return true;
            }
        }
        return false;
    }

    public static void Draw(SpriteBatch b, ServiceHub services)
    {
        // Returning here leaves ClickTargets exactly as the last drawn frame left them.
        if (Game1.currentLocation is null || Game1.activeClickableMenu is not null)
            return;

        EnsureTextures(services);
        ClickTargets.Clear();

        var locationName = Game1.currentLocation.NameOrUniqueName;
        // Keeps unsettled, non-timed-out restaurant customers inside the store, ordered by queue
        // sequence with id as the tie-break.
        List<MirrorCustomerState> customers = services.Save.Current.MirrorCustomers
            .Where(customer => customer.LocationName.Equals(locationName, StringComparison.OrdinalIgnoreCase))
            .Where(customer => services.Restaurant.IsRestaurantCustomer(customer)
                && !customer.RestaurantOrder.SettlementCommitted
                && !customer.RestaurantOrder.TimedOut
                && services.Customers.IsCustomerInCurrentStoreLocation(customer))
            .OrderBy(customer => customer.RestaurantOrder.QueueSequence)
            .ThenBy(customer => customer.Id, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var visibleIds = customers.Select(customer => customer.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The stale keys are copied to a list first so the dictionary is not changed while it is
        // being enumerated.
        foreach (var stale in States.Keys.Where(id => !visibleIds.Contains(id)).ToList())
            States.Remove(stale);
        // Counts customers at this location who are in the store but are not restaurant customers;
        // these take the rightmost slots.
        int legacyCustomerCount = services.Save.Current.MirrorCustomers.Count(customer => customer.LocationName.Equals(locationName, StringComparison.OrdinalIgnoreCase)
            && !services.Restaurant.IsRestaurantCustomer(customer)
            && services.Customers.IsCustomerInCurrentStoreLocation(customer));

        Rectangle safeArea = Utility.getSafeArea();

        for (var index = 0; index < customers.Count; index++)
        {
            MirrorCustomerState customer = customers[index];
            HudState state = GetState(customer.Id);
            // With one such customer and index 0, x = Right − 16 − 216 − 228, which is Right −
            // 460.
            int x = safeArea.Right - HudStartOffsetX - HeaderWidth - ((legacyCustomerCount + index) * (HeaderWidth + HudGap));
            // With nothing revealed, the header's bottom edge rests on the bottom of the safe
            // area.
            int collapsedY = safeArea.Bottom - HeaderHeight;
            DrawCustomer(b, services, customer, state, x, collapsedY);
        }
    }

    /// <summary>
    /// Uses the same filter as Draw, but for any location name and without sorting.
    /// </summary>
    public static int CountVisible(ServiceHub services, string locationName)
    {
        return services.Save.Current.MirrorCustomers.Count(customer => customer.LocationName.Equals(locationName, StringComparison.OrdinalIgnoreCase)
            && services.Restaurant.IsRestaurantCustomer(customer)
            && !customer.RestaurantOrder.SettlementCommitted
            && !customer.RestaurantOrder.TimedOut
            && services.Customers.IsCustomerInCurrentStoreLocation(customer));
    }

    /// <summary>
    /// The portrait cache is disposed here and built again by EnsureTextures on the next Draw.
    /// </summary>
    public static void ResetRuntimeState()
    {
        States.Clear();
        ClickTargets.Clear();
        portraitCache?.Dispose();
        portraitCache = null;
    }

    /// <summary>
    /// Also drops the three textures so they are loaded again on the next Draw.
    /// </summary>
    public static void InvalidateContentCaches()
    {
        ResetRuntimeState();
        headerTexture = null;
        cardTexture = null;
        footerTexture = null;
    }

    private static void DrawCustomer(SpriteBatch b, ServiceHub services, MirrorCustomerState customer, HudState state, int x, int collapsedY)
    {
        IReadOnlyList<RestaurantOrderDishState> dishes = customer.RestaurantOrder.Dishes;
        bool revealed = customer.RestaurantOrder.MenuRevealed;
        bool settling = customer.Phase == MirrorCustomerPhase.RestaurantSettling;
        // Converts elapsed ticks to milliseconds at 60 ticks per second; 90 ticks gives 1500 ms.
        double settlementElapsed = settling
            ? Math.Max(0, customer.RestaurantOrder.SettlementDurationTicks - customer.RestaurantOrder.SettlementRemainingTicks) * (1000.0 / 60.0)
            : 0;
        // The target height is 72 px per dish once the menu is revealed, plus 132 px when the
        // footer is shown.
        int revealTarget = revealed ? dishes.Count * CardHeight : 0;
        // The footer appears once every dish has had its 450 ms step; with three dishes that is
        // after 1350 ms.
        bool showFooter = settling && settlementElapsed >= dishes.Count * 450;
        revealTarget += showFooter ? FooterHeight : 0;
        // Moves 24% of the remaining distance on each frame and snaps to the target when less than
        // 1 px remains.
        state.RevealPixels = MathHelper.Lerp(state.RevealPixels, revealTarget, 0.24f);
        if (Math.Abs(state.RevealPixels - revealTarget) < 1f)
            state.RevealPixels = revealTarget;

        // The header rises by the revealed height so the cards and footer fit beneath it.
        int headerY = collapsedY - (int)MathF.Round(state.RevealPixels);
        var headerRect = new Rectangle(x, headerY, HeaderWidth, HeaderHeight);
        b.Draw(headerTexture, headerRect, null, Color.White, 0f, Vector2.Zero, SpriteEffects.None, HudLayerDepth);
        Texture2D? portrait = portraitCache?.GetPortrait(customer.RealNpcName);
        if (portrait is not null)
            b.Draw(portrait, ScaleRaw(headerRect, HeaderPortraitArea), null, Color.White, 0f, Vector2.Zero, SpriteEffects.None, HudLayerDepth);
        DrawCenteredText(b, GetHeaderText(customer), ScaleRaw(headerRect, HeaderTextArea), 0.52f * TextScaleMultiplier, Color.White);
        // Only the waiting customer at the front of the queue, with the player near the counter,
        // gets a clickable header.
        if (customer.Phase == MirrorCustomerPhase.WaitingToOrder && customer.RestaurantOrder.OrderQueueIndex == 0 && services.Restaurant.IsPlayerNearOrderCounter(customer))
            ClickTargets.Add(new HeaderClickTarget(customer.Id, headerRect));

        if (revealed)
        {
            for (var index = 0; index < dishes.Count; index++)
            {
                var cardRect = new Rectangle(x, headerY + HeaderHeight + (index * CardHeight), CardWidth, CardHeight);
                b.Draw(cardTexture, cardRect, null, Color.White, 0f, Vector2.Zero, SpriteEffects.None, HudLayerDepth);
                DrawDishCard(b, services, dishes[index], cardRect, settling, state, index, settlementElapsed);
            }
        }

        // A negative SettlementTotal means no total is set, so the sum of the dish prices, with
        // negatives counted as zero, is shown instead.
        int total = customer.RestaurantOrder.SettlementTotal >= 0
            ? customer.RestaurantOrder.SettlementTotal
            : dishes.Sum(dish => Math.Max(0, dish.UnitPrice));
        if (showFooter)
        {
            // The footer sits directly below the last card, at headerY + 92 + dishes × 72.
            int footerY = headerY + HeaderHeight + revealTarget - FooterHeight;
            var footerRect = new Rectangle(x + FooterOffsetX, footerY, FooterWidth, FooterHeight);
            b.Draw(footerTexture, footerRect, null, Color.White, 0f, Vector2.Zero, SpriteEffects.None, HudLayerDepth);
            double totalElapsed = settlementElapsed - (dishes.Count * 450);
            // The total counts up over 850 ms; with a total of 300, the value shown at 425 ms is
            // 150.
            int displayedTotal = (int)MathF.Round(MathHelper.Lerp(0, total, Math.Clamp((float)(totalElapsed / 850), 0f, 1f)));
            DrawCenteredText(b, displayedTotal.ToString(), ScaleRaw(footerRect, FooterTotalArea), 0.6f * TextScaleMultiplier, Color.White);
        }
    }

    private static void DrawDishCard(SpriteBatch b, ServiceHub services, RestaurantOrderDishState dish, Rectangle card, bool settling, HudState state, int index, double settlementElapsedMs)
    {
        // Display items are cached per dish id in the customer's HudState; a null result is not
        // cached, so creation is tried again on the next frame.
        if (!state.DisplayItems.TryGetValue(dish.Id, out Item? displayItem))
        {
            displayItem = services.Store.CreateTakeoutOrderDisplayItem(dish.MenuBatchSnapshot);
            if (displayItem is not null)
                state.DisplayItems[dish.Id] = displayItem;
        }

        Rectangle iconRect = ScaleRaw(card, CardIconArea);
        if (displayItem is not null)
            displayItem.drawInMenu(b, new Vector2(iconRect.X, iconRect.Y), 1f, 1f, HudLayerDepth, StackDrawType.Draw_OneInclusive, Color.White, false);
        DrawCenteredText(b, dish.DisplayName, ScaleRaw(card, CardNameArea), 0.45f * TextScaleMultiplier, CardTextColor);
        // The card at index i shows its settled price after (i + 1) × 450 ms, so the cards change
        // one after another.
        bool showFinal = settling && settlementElapsedMs >= (index + 1) * 450;
        string valueText = showFinal ? I18n.Get("restaurant.order.settled", new { value = dish.UnitPrice }) : dish.Served ? I18n.Get("restaurant.order.served") : I18n.Get("restaurant.order.quantity", new { value = 1 });
        DrawCenteredText(b, valueText, ScaleRaw(card, CardValueArea), 0.45f * TextScaleMultiplier, CardTextColor);
    }

    private static string GetHeaderText(MirrorCustomerState customer)
    {
        // Arms are checked in order, so a waiting customer at queue index 0 sees the click prompt
        // rather than the pending text.
        return customer.Phase switch
        {
            MirrorCustomerPhase.WaitingToOrder when customer.RestaurantOrder.OrderQueueIndex == 0 => I18n.Get("restaurant.order.click"),
            MirrorCustomerPhase.WaitingToOrder or MirrorCustomerPhase.WalkingToOrderCounter => I18n.Get("restaurant.order.pending"),
            MirrorCustomerPhase.WaitingForMeal => TimeSpan.FromSeconds(Math.Max(0, customer.RestaurantOrder.PatienceRemainingTicks) / 60.0).ToString(@"mm\:ss"),
            MirrorCustomerPhase.RestaurantTasting => I18n.Get("restaurant.order.tasting"),
            MirrorCustomerPhase.RestaurantSettling => I18n.Get("restaurant.order.settling"),
            _ => I18n.Get("restaurant.order.pickup")
        };
    }

    private static void EnsureTextures(ServiceHub services)
    {
        headerTexture ??= LocalizedUiTexture.Load(services, "assets/ui/hud/checkout_header.png");
        cardTexture ??= LocalizedUiTexture.Load(services, "assets/ui/hud/checkout_item_card.png");
        footerTexture ??= LocalizedUiTexture.Load(services, "assets/ui/hud/checkout_footer.png");
        portraitCache ??= new CosNpcPortraitCache(services);
    }

    /// <summary>
    /// Creates and stores a fresh state the first time an id is seen.
    /// </summary>
    private static HudState GetState(string id)
    {
        if (!States.TryGetValue(id, out HudState? state))
        {
            state = new();
            States[id] = state;
        }

        return state;
    }

    private static void DrawCenteredText(SpriteBatch b, string text, Rectangle bounds, float preferredScale, Color color)
    {
        UiText.DrawBounded(b, Game1.smallFont, text, bounds, color, preferredScale, 0.28f, UiTextAlignment.Center);
    }

    private static Rectangle FromInclusive(int left, int top, int right, int bottom)
    {
        // Inclusive bounds add one to each size, so (1, 4, 16, 19) becomes a 16×16 rectangle at
        // (1, 4).
        return new Rectangle(left, top, right - left + 1, bottom - top + 1);
    }

    private static Rectangle ScaleRaw(Rectangle parent, Rectangle raw)
    {
        // Offsets from the parent's top-left corner and scales both position and size by four.
        return new Rectangle(parent.X + (raw.X * PixelScale), parent.Y + (raw.Y * PixelScale), raw.Width * PixelScale, raw.Height * PixelScale);
    }

    private sealed class HudState
    {
        /// <summary>
        /// The current eased panel height in screen pixels, carried from one frame to the next.
        /// </summary>
        public float RevealPixels { get; set; }
        public Dictionary<string, Item> DisplayItems { get; } = new(StringComparer.OrdinalIgnoreCase);
    }

    private sealed record HeaderClickTarget(string CustomerId, Rectangle Bounds);
}
