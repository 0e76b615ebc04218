using CommercializationOfStardewValley.Models;
using CommercializationOfStardewValley.Services;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewValley;
using MathF = System.MathF;

namespace CommercializationOfStardewValley.UI;

/// <summary>
/// The takeout counterpart of RestaurantOrderHud: one receipt panel for the takeout order this
/// player sees, at the bottom-left of the safe area. The header shows the requester and either the
/// call to take the order (an offer) or the delivery time left; the cards list the ordered items,
/// and a footer shows the total of an order being paid. A click on an offer's receipt takes the
/// order; like the checkout HUD, the click is only queued here and applied by
/// ProcessPendingCompletions, outside drawing and input.
/// </summary>
public static class TakeoutOrderHud
{
    private const int PixelScale = 4;
    private const int HeaderWidth = 216;
    private const int HeaderHeight = 92;
    private const int CardWidth = 216;
    private const int CardHeight = 72;
    private const int FooterWidth = 208;
    private const int FooterHeight = 132;
    private const int FooterOffsetX = 4;
    private const int HudStartOffsetX = 16;
    private const int MaxVisibleCards = 6;
    private const float HudLayerDepth = 1f;
    private const float TextScaleMultiplier = 3f;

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
    private static float revealPixels;
    private static string shownOrderId = "";
    /// <summary>Display items of the shown order's lines, by line index; rebuilt when the order changes.</summary>
    private static readonly Dictionary<int, Item?> DisplayItems = new();
    /// <summary>Rebuilt on every Draw, so clicks only hit what was drawn last frame.</summary>
    private static readonly List<ReceiptClickTarget> ClickTargets = new();
    private static readonly Queue<string> PendingCompletions = new();
    private static readonly HashSet<string> PendingCompletionIds = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// True whenever the click landed on the receipt, so the caller swallows it even when the order
    /// can't settle yet.
    /// </summary>
    public static bool TryHandleClick(ServiceHub services)
    {
        if (Game1.currentLocation is null)
            return false;

        Point mouse = Game1.getMousePosition(true);
        foreach (ReceiptClickTarget target in ClickTargets)
        {
            if (!target.Bounds.Contains(mouse))
                continue;

            // The order is read again from the service: it may have changed since the frame that
            // drew this receipt.
            TakeoutOrderState? order = services.Takeout.GetVisibleOrder();
            if (order is null
                || !order.Id.Equals(target.OrderId, StringComparison.OrdinalIgnoreCase)
                || order.Status != TakeoutOrderStatus.Offered)
            {
                return true;
            }

            if (PendingCompletionIds.Add(order.Id))
            {
                PendingCompletions.Enqueue(order.Id);
                Game1.playSound("purchaseClick");
            }

            return true;
        }

        return false;
    }

    /// <summary>
    /// Takes the offers clicked since the last update for the local player. An offer the service
    /// refuses (taken by someone else, lapsed) simply leaves the receipt.
    /// </summary>
    public static void ProcessPendingCompletions(ServiceHub services)
    {
        while (PendingCompletions.Count > 0)
        {
            string orderId = PendingCompletions.Dequeue();
            PendingCompletionIds.Remove(orderId);
            if (Game1.player is not null)
                services.Takeout.TryAcceptOffer(orderId, Game1.player);
        }
    }

    public static void Draw(SpriteBatch b, ServiceHub services)
    {
        if (Game1.currentLocation is null || Game1.activeClickableMenu is not null)
            return;

        ClickTargets.Clear();
        TakeoutOrderState? order = services.Takeout.GetVisibleOrder();
        if (order is null || order.Status is not (TakeoutOrderStatus.Offered or TakeoutOrderStatus.Active or TakeoutOrderStatus.Settling))
        {
            ResetShownOrder("");
            return;
        }

        EnsureTextures(services);
        if (!order.Id.Equals(shownOrderId, StringComparison.OrdinalIgnoreCase))
            ResetShownOrder(order.Id);

        bool settling = order.Status == TakeoutOrderStatus.Settling;
        // A settling order lists what was delivered; before that, what was ordered.
        List<TakeoutOrderLineState> lines = settling && order.DeliveredItems.Count > 0 ? order.DeliveredItems : order.RequestedItems;
        int cardCount = Math.Min(lines.Count, MaxVisibleCards);
        int revealTarget = cardCount * CardHeight + (settling ? FooterHeight : 0);
        // The panel grows upward from the bottom edge, easing 24% of the way each frame.
        revealPixels = MathHelper.Lerp(revealPixels, revealTarget, 0.24f);
        if (Math.Abs(revealPixels - revealTarget) < 1f)
            revealPixels = revealTarget;

        Rectangle safeArea = Utility.getSafeArea();
        int x = safeArea.Left + HudStartOffsetX;
        int headerY = safeArea.Bottom - HeaderHeight - (int)MathF.Round(revealPixels);
        var headerRect = new Rectangle(x, headerY, HeaderWidth, HeaderHeight);
        b.Draw(headerTexture, headerRect, null, Color.White, 0f, Vector2.Zero, SpriteEffects.None, HudLayerDepth);
        Texture2D? portrait = string.IsNullOrWhiteSpace(order.RequesterNpcName) ? null : portraitCache?.GetPortrait(order.RequesterNpcName);
        if (portrait is not null)
            b.Draw(portrait, ScaleRaw(headerRect, HeaderPortraitArea), null, Color.White, 0f, Vector2.Zero, SpriteEffects.None, HudLayerDepth);
        string headerText = order.Status switch
        {
            TakeoutOrderStatus.Offered => I18n.Get("restaurant.order.click"),
            TakeoutOrderStatus.Settling => I18n.Get("restaurant.order.settling"),
            _ => TimeSpan.FromSeconds(Math.Max(0f, order.RemainingSeconds)).ToString(@"mm\:ss")
        };
        DrawCenteredText(b, headerText, ScaleRaw(headerRect, HeaderTextArea), 0.52f * TextScaleMultiplier, Color.White);

        // Cards are only drawn once the panel has grown far enough to show them.
        int shownCards = Math.Min(cardCount, (int)(revealPixels / CardHeight));
        for (int index = 0; index < shownCards; index++)
        {
            var cardRect = new Rectangle(x, headerY + HeaderHeight + index * CardHeight, CardWidth, CardHeight);
            b.Draw(cardTexture, cardRect, null, Color.White, 0f, Vector2.Zero, SpriteEffects.None, HudLayerDepth);
            DrawLine(b, lines[index], index, cardRect);
        }

        Rectangle receipt = new(x, headerY, HeaderWidth, HeaderHeight + shownCards * CardHeight);
        if (settling && revealPixels >= revealTarget)
        {
            var footerRect = new Rectangle(x + FooterOffsetX, headerY + HeaderHeight + cardCount * CardHeight, FooterWidth, FooterHeight);
            b.Draw(footerTexture, footerRect, null, Color.White, 0f, Vector2.Zero, SpriteEffects.None, HudLayerDepth);
            DrawCenteredText(b, Math.Max(0, order.FinalTotal).ToString(), ScaleRaw(footerRect, FooterTotalArea), 0.6f * TextScaleMultiplier, Color.White);
            receipt = Rectangle.Union(receipt, footerRect);
        }

        // The whole receipt is clickable; TryHandleClick decides whether the order can be taken.
        ClickTargets.Add(new ReceiptClickTarget(order.Id, receipt));
    }

    private static void DrawLine(SpriteBatch b, TakeoutOrderLineState line, int index, Rectangle card)
    {
        if (!DisplayItems.TryGetValue(index, out Item? displayItem))
        {
            displayItem = string.IsNullOrWhiteSpace(line.QualifiedItemId)
                ? null
                : ItemRegistry.Create(line.QualifiedItemId, 1, line.Quality, allowNull: true);
            DisplayItems[index] = displayItem;
        }

        Rectangle iconRect = ScaleRaw(card, CardIconArea);
        displayItem?.drawInMenu(b, new Vector2(iconRect.X, iconRect.Y), 1f, 1f, HudLayerDepth, StackDrawType.Draw_OneInclusive, Color.White, false);
        string name = string.IsNullOrWhiteSpace(line.DisplayName) ? displayItem?.DisplayName ?? line.QualifiedItemId : line.DisplayName;
        DrawCenteredText(b, name, ScaleRaw(card, CardNameArea), 0.45f * TextScaleMultiplier, CardTextColor);
        DrawCenteredText(b, I18n.Get("restaurant.order.quantity", new { value = Math.Max(1, line.Quantity) }), ScaleRaw(card, CardValueArea), 0.45f * TextScaleMultiplier, CardTextColor);
    }

    private static void ResetShownOrder(string orderId)
    {
        if (shownOrderId.Equals(orderId, StringComparison.OrdinalIgnoreCase))
            return;

        shownOrderId = orderId;
        revealPixels = 0f;
        DisplayItems.Clear();
    }

    private static void EnsureTextures(ServiceHub services)
    {
        headerTexture ??= LocalizedUiTexture.Load(services, "assets/ui/hud/checkout_header.png");
        cardTexture ??= LocalizedUiTexture.Load(services, "assets/ui/hud/checkout_item_card.png");
        footerTexture ??= LocalizedUiTexture.Load(services, "assets/ui/hud/checkout_footer.png");
        portraitCache ??= new CosNpcPortraitCache(services);
    }

    private static void DrawCenteredText(SpriteBatch b, string text, Rectangle bounds, float preferredScale, Color color)
    {
        UiText.DrawBounded(b, Game1.smallFont, text, bounds, color, preferredScale, 0.28f, UiTextAlignment.Center);
    }

    private static Rectangle FromInclusive(int left, int top, int right, int bottom)
    {
        return new Rectangle(left, top, right - left + 1, bottom - top + 1);
    }

    private static Rectangle ScaleRaw(Rectangle parent, Rectangle raw)
    {
        return new Rectangle(parent.X + raw.X * PixelScale, parent.Y + raw.Y * PixelScale, raw.Width * PixelScale, raw.Height * PixelScale);
    }

    private sealed record ReceiptClickTarget(string OrderId, Rectangle Bounds);
}
