/*
 * Draws one checkout receipt per shop customer in the current location, laid out as columns
 * leftward from the bottom-right of the safe area, and animates each cart line's price build-up
 * when it is clicked. Each frame, Draw picks and sorts the visible customers and drops state for
 * customers that are gone. For each column it runs UpdateHudState, which advances card animations,
 * batching, reveal height, the footer count and closing, and then draws the header, cards and
 * footer. Detail panels are drawn in a second pass. TryHandleClick acts only on the click targets
 * recorded by the last Draw. A finished receipt queues a completion that ProcessPendingCompletions
 * later hands to the customer service. TryCreateLedgerCardPng renders a static, fully settled copy
 * of a receipt off-screen and returns it as base64 PNG.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CommercializationOfStardewValley.Models;
using CommercializationOfStardewValley.Services;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using SObject = StardewValley.Object;
using StardewModdingAPI;
using StardewValley;

namespace CommercializationOfStardewValley.UI;

public static class CustomerCheckoutHud
{
    /// <summary>
    /// Every sprite and text draw in this HUD uses this same layer depth.
    /// </summary>
    private const float HudLayerDepth = 1f;
    /// <summary>
    /// Art sizes below are given in source-art pixels and multiplied by this factor for the screen.
    /// For example, the 54x23 header becomes 216x92 screen pixels.
    /// </summary>
    private const int PixelScale = 4;
    private const int HeaderWidth = 54 * PixelScale;
    private const int HeaderHeight = 23 * PixelScale;
    private const int CardWidth = 54 * PixelScale;
    private const int CardHeight = 18 * PixelScale;
    /// <summary>
    /// The footer is 8 pixels narrower than the header and cards (208 vs 216). Shifting it right by
    /// FooterOffsetX (4) centres it under them.
    /// </summary>
    private const int FooterWidth = 52 * PixelScale;
    private const int FooterHeight = 33 * PixelScale;
    private const int DetailMinWidth = 21 * PixelScale;
    private const int DetailHeight = 19 * PixelScale;
    /// <summary>
    /// Column 0 sits 16 pixels in from the safe-area right edge. Each further column moves left by
    /// one header width plus the 12-pixel gap, which is 228 pixels.
    /// </summary>
    private const int HudStartOffsetX = 4 * PixelScale;
    private const int FooterOffsetX = PixelScale;
    private const int HudGap = 3 * PixelScale;
    private const float TextScaleMultiplier = 3f;
    private const float DetailSourceScale = 1.35f;
    private const float DetailValueScale = 1.74f;
    /// <summary>
    /// After the cart grows, or after FocusCheckout, cards stay revealed this long even without
    /// checkout mode or hover.
    /// </summary>
    private const int ExpandHoldMs = 3000;
    private const int BaseCountMs = 450;
    private const int DetailHoldMs = 520;
    private const int ContributionApplyMs = 360;
    /// <summary>
    /// Timeline from footer start is an 850 ms count-up, then a 560 ms pulse, then a 420 ms
    /// slide-out. Completion is queued about 1830 ms after the footer starts.
    /// </summary>
    private const int FooterCountMs = 850;
    private const int FooterPulseMs = 560;
    private const int CloseMs = 420;
    /// <summary>
    /// Cards are shown in batches of at most this many lines. Later batches appear only after the
    /// current batch has settled in checkout mode.
    /// </summary>
    private const int MaxVisibleCards = 12;

    /// <summary>
    /// Sub-areas are given as inclusive source-pixel corners relative to their parent panel. For
    /// example, (1,4,16,19) becomes a 16x16 area at (1,4), which ScaleRaw turns into 64x64 screen
    /// pixels offset (4,16) from the header.
    /// </summary>
    private static readonly Rectangle HeaderPortraitArea = FromInclusive(1, 4, 16, 19);
    private static readonly Rectangle HeaderTipTextArea = FromInclusive(18, 8, 50, 18);
    private static readonly Rectangle CardIconArea = FromInclusive(1, 1, 16, 16);
    private static readonly Rectangle CardTopTextArea = FromInclusive(19, 1, 44, 8);
    private static readonly Rectangle CardBottomTextArea = FromInclusive(19, 10, 44, 16);
    private static readonly Rectangle FooterTotalArea = FromInclusive(3, 18, 40, 27);
    /// <summary>
    /// This is the line id stored in the click target of a claim-only receipt. Ids generated by
    /// GetLineId are 32 hex characters, so a generated id never equals it.
    /// </summary>
    private const string ClaimOnlyLineId = "__receipt_claim__";
    private static readonly Color CardTextColor = new(255, 238, 190);
    private static readonly Color DefaultDetailTextColor = new(118, 56, 26);
    /// <summary>
    /// These textures are filled by LoadTextures. They are used with the null-forgiving operator,
    /// so drawing assumes LoadTextures ran first.
    /// </summary>
    private static Texture2D? headerTexture;
    private static Texture2D? cardTexture;
    private static Texture2D? detailTexture;
    private static Texture2D? footerTexture;
    private static CosNpcPortraitCache? portraitCache;
    /// <summary>
    /// This flag gates the texture loads. InvalidateContentCaches clears it to force a reload.
    /// </summary>
    private static bool texturesLoaded;

    /// <summary>
    /// This holds per-customer animation state keyed case-insensitively by customer id. Draw
    /// removes entries for customers that are no longer visible, so state does not survive a
    /// customer leaving view.
    /// </summary>
    private static readonly Dictionary<string, HudState> States = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// These are hit areas for the idle cards and claim-only receipts drawn in the latest Draw.
    /// Draw clears and rebuilds them every frame.
    /// </summary>
    private static readonly List<ClickTarget> ClickTargets = new();
    /// <summary>
    /// These are scratch collections that Draw clears and refills every frame.
    /// </summary>
    private static readonly List<MirrorCustomerState> VisibleCustomers = new();
    private static readonly HashSet<string> VisibleCustomerIds = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Customers listed here get no receipt at all. In this class only ResetRuntimeState empties
    /// it.
    /// </summary>
    private static readonly HashSet<string> HiddenReceiptIds = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Stale keys are collected first and removed afterwards, because removing from States while
    /// enumerating its Keys would throw.
    /// </summary>
    private static readonly List<string> StaleStateIds = new();
    /// <summary>
    /// The queue carries finished receipts to ProcessPendingCompletions. The id set keeps a
    /// customer from being queued twice while an entry is pending.
    /// </summary>
    private static readonly Queue<PendingCheckoutCompletion> PendingCompletions = new();
    private static readonly HashSet<string> PendingCompletionIds = new(StringComparer.OrdinalIgnoreCase);

    public static void LoadTextures(ServiceHub services)
    {
        // On later calls only the portrait cache is recreated, because ResetRuntimeState disposes
        // it without clearing the textures.
        if (texturesLoaded)
        {
            portraitCache ??= new CosNpcPortraitCache(services);
            return;
        }

        headerTexture = LocalizedUiTexture.Load(services, "assets/ui/hud/checkout_header.png");
        cardTexture = LocalizedUiTexture.Load(services, "assets/ui/hud/checkout_item_card.png");
        detailTexture = LocalizedUiTexture.Load(services, "assets/ui/hud/checkout_detail_panel.png");
        footerTexture = LocalizedUiTexture.Load(services, "assets/ui/hud/checkout_footer.png");
        portraitCache = new CosNpcPortraitCache(services);
        texturesLoaded = true;
    }

    /// <summary>
    /// This returns true whenever the mouse lies in any target from the last Draw, even if nothing
    /// happens, so the click counts as handled. It returns false only when no target is hit or
    /// there is no current location.
    /// </summary>
    public static bool TryHandleClick(ServiceHub services)
    {
        if (Game1.currentLocation is null)
        {
            return false;
        }

        var point = Game1.getMousePosition(true);
        foreach (var target in ClickTargets)
        {
            if (!target.Bounds.Contains(point))
            {
                continue;
            }

            // The customer is looked up fresh from the save because the target may be a frame old.
            // A customer that left, or can no longer check out, still consumes the click.
            var customer = services.Save.Current.MirrorCustomers.FirstOrDefault(candidate => candidate.Id.Equals(target.CustomerId, StringComparison.OrdinalIgnoreCase));
            if (customer is null || !services.Customers.IsCustomerInCurrentStoreLocation(customer) || !services.Customers.CanStartHudCheckout(customer))
            {
                return true;
            }

            // A claim-only receipt completes at once with the preview total, bypassing the
            // animated queue. The receipt is hidden first so it is not drawn again.
            if (target.LineId.Equals(ClaimOnlyLineId, StringComparison.Ordinal))
            {
                HideReceipt(customer.Id);
                services.Customers.CompleteHudCheckout(customer.Id, customer.ReceiptTotalPreview);
                return true;
            }

            var item = customer.Cart.FirstOrDefault(candidate => GetLineId(candidate).Equals(target.LineId, StringComparison.OrdinalIgnoreCase));
            if (item is null)
            {
                return true;
            }

            var state = GetState(customer.Id);
            var card = GetCardState(state, item);
            // Only idle cards start settling. Clicks on cards that are already animating or
            // finished do nothing beyond consuming the click.
            if (card.Status == CardStatus.Idle)
            {
                StartCardSettlement(card, item, services);
            }

            return true;
        }

        return false;
    }

    public static void Draw(SpriteBatch b, ServiceHub services)
    {
        if (Game1.currentLocation is null)
        {
            return;
        }

        // Loading every frame is cheap after the first call, since LoadTextures returns early once
        // texturesLoaded is set.
        LoadTextures(services);
        ClickTargets.Clear();
        var now = NowMs();
        var safe = Utility.getSafeArea();
        var locationName = Game1.currentLocation.NameOrUniqueName;
        VisibleCustomers.Clear();
        VisibleCustomerIds.Clear();
        foreach (var customer in services.Save.Current.MirrorCustomers)
        {
            // A receipt is shown only when the customer is not hidden, is in this location by
            // name, is not a restaurant customer, and the customer service says they are in the
            // current store.
            if (!HiddenReceiptIds.Contains(customer.Id)
                && customer.LocationName.Equals(locationName, StringComparison.OrdinalIgnoreCase)
                && !services.Restaurant.IsRestaurantCustomer(customer)
                && services.Customers.IsCustomerInCurrentStoreLocation(customer))
            {
                VisibleCustomers.Add(customer);
                VisibleCustomerIds.Add(customer.Id);
            }
        }

        // Customers queued earliest at the register take the rightmost column. Customers not yet
        // queued go after them, ordered by id.
        VisibleCustomers.Sort(CompareCustomers);
        StaleStateIds.Clear();
        foreach (var stateId in States.Keys)
        {
            if (!VisibleCustomerIds.Contains(stateId))
            {
                StaleStateIds.Add(stateId);
            }
        }

        foreach (var staleStateId in StaleStateIds)
        {
            States.Remove(staleStateId);
        }
        for (var columnIndex = 0; columnIndex < VisibleCustomers.Count; columnIndex++)
        {
            var customer = VisibleCustomers[columnIndex];
            var state = GetState(customer.Id);
            // For example, column 1 gets x = safe.Right - 16 - 216 - 228, one header width plus
            // gap left of column 0.
            var x = safe.Right - HudStartOffsetX - HeaderWidth - columnIndex * (HeaderWidth + HudGap);
            // A non-host player whose cart is empty but who still has a checkout run sees only a
            // header and footer to claim. This branch skips UpdateHudState entirely.
            if (!Context.IsMainPlayer && customer.Cart.Count == 0 && !string.IsNullOrWhiteSpace(customer.CheckoutRunId))
            {
                DrawClaimOnlyReceipt(b, customer, state, new Point(x, safe.Bottom - HeaderHeight - FooterHeight), now);
                continue;
            }

            UpdateHudState(state, customer, services, now, x);
            var headerY = safe.Bottom - HeaderHeight;
            // At rest only the header is on screen at safe.Bottom - 92. The reveal lifts the whole
            // column so cards and footer slide up from below.
            var visibleReveal = (int)MathF.Round(state.RevealPixels);
            var y = headerY - visibleReveal;
            if (state.Closing)
            {
                // While closing, the column eases from CloseFromY down to 8 pixels below the safe
                // area over CloseMs.
                var closeAmount = Ease((float)((now - state.CloseStartMs) / CloseMs));
                y = (int)MathF.Round(MathHelper.Lerp(state.CloseFromY, safe.Bottom + 8, closeAmount));
            }

            state.LastDrawPosition = new Point(x, y);
            DrawCustomerHud(b, services, customer, state, state.LastDrawPosition, now);
        }

        // Detail panels extend left of their card over neighbouring columns, so they are issued
        // after every column is drawn. Reverse order issues column 0's panels last.
        for (var reverseIndex = VisibleCustomers.Count - 1; reverseIndex >= 0; reverseIndex--)
        {
            var customer = VisibleCustomers[reverseIndex];
            // Claim-only receipts have no cards, so they have no detail panels.
            if (!Context.IsMainPlayer && customer.Cart.Count == 0)
            {
                continue;
            }

            var state = GetState(customer.Id);
            DrawCustomerDetails(b, customer, state, state.LastDrawPosition, now, safe);
        }
    }

    public static void ProcessPendingCompletions(ServiceHub services)
    {
        // This drains everything queued by UpdateHudState. If the customer service does not clear
        // the checkout, the flags are reset while Closing stays true, so the next UpdateHudState
        // queues the same completion again.
        while (PendingCompletions.Count > 0)
        {
            var completed = PendingCompletions.Dequeue();
            PendingCompletionIds.Remove(completed.CustomerId);
            var cleared = services.Customers.CompleteHudCheckout(completed.CustomerId, completed.FinalTotal);
            if (!cleared && States.TryGetValue(completed.CustomerId, out var state))
            {
                state.Completed = false;
                state.CompletionQueued = false;
            }
        }
    }

    public static void FocusCheckout(string customerId)
    {
        if (string.IsNullOrWhiteSpace(customerId))
        {
            return;
        }

        // This creates state if it is missing. If the customer is not visible at the next Draw,
        // the state is pruned and the expand window is lost.
        var state = GetState(customerId);
        state.ExpandUntilMs = NowMs() + ExpandHoldMs;
    }

    public static void ReopenCheckout(string customerId)
    {
        if (string.IsNullOrWhiteSpace(customerId))
        {
            return;
        }

        // Dropping the state restarts every card from Idle and the reveal from zero. Clearing the
        // id lets a later close queue a completion again.
        States.Remove(customerId);
        PendingCompletionIds.Remove(customerId);
    }

    public static void HideReceipt(string customerId)
    {
        if (string.IsNullOrWhiteSpace(customerId))
        {
            return;
        }

        // The receipt stays suppressed until ResetRuntimeState. Its state and pending id are
        // dropped as well.
        HiddenReceiptIds.Add(customerId);
        States.Remove(customerId);
        PendingCompletionIds.Remove(customerId);
    }

    public static void ResetRuntimeState()
    {
        States.Clear();
        ClickTargets.Clear();
        VisibleCustomers.Clear();
        VisibleCustomerIds.Clear();
        HiddenReceiptIds.Clear();
        StaleStateIds.Clear();
        PendingCompletions.Clear();
        PendingCompletionIds.Clear();
        // The portrait cache is disposed here. The next LoadTextures call builds a new one even
        // though texturesLoaded stays true.
        portraitCache?.Dispose();
        portraitCache = null;
    }

    public static void InvalidateContentCaches()
    {
        ResetRuntimeState();
        // Clearing the flag makes the next LoadTextures reload all four textures from assets.
        headerTexture = null;
        cardTexture = null;
        detailTexture = null;
        footerTexture = null;
        texturesLoaded = false;
    }

    public static bool TryCreateLedgerCardPng(ServiceHub services, MirrorCustomerState customer, int total, out string pngBase64, out int width, out int height)
    {
        return TryCreateLedgerCardPng(services, customer, customer.Cart, total, out pngBase64, out width, out height);
    }

    public static bool TryCreateLedgerCardPng(ServiceHub services, MirrorCustomerState customer, IReadOnlyList<CustomerCartItem> items, int total, out string pngBase64, out int width, out int height)
    {
        // The tip is the visit tip plus every line's shop-mechanic tip, with negative values
        // counted as zero. This matches the on-screen header.
        var cartTip = items.Sum(item => Math.Max(0, item.ShopMechanicTipAmount));
        var visitTip = Math.Max(0, customer.ReviewVisit?.TipAmount ?? 0);
        return TryCreateLedgerCardPng(services, customer, items, total, visitTip + cartTip, out pngBase64, out width, out height);
    }

    public static bool TryCreateLedgerCardPng(ServiceHub services, MirrorCustomerState customer, IReadOnlyList<CustomerCartItem> items, int total, int tip, out string pngBase64, out int width, out int height)
    {
        pngBase64 = "";
        width = 0;
        height = 0;
        var device = Game1.graphics?.GraphicsDevice;
        // A missing graphics device or an empty item list yields false with an empty string and
        // zero size.
        if (device is null || items.Count == 0)
        {
            return false;
        }

        try
        {
            LoadTextures(services);
            const int receiptWidth = 54;
            // Height is header + one card per item + footer in source pixels. For example, 3 items
            // give 23 + 54 + 33 = 110, or 440x216 screen pixels.
            var receiptHeight = 23 + items.Count * 18 + 33;
            width = receiptWidth * PixelScale;
            height = receiptHeight * PixelScale;
            using var target = new RenderTarget2D(device, width, height, false, SurfaceFormat.Color, DepthFormat.None);
            // The current render targets are saved and restored in the finally block, so the
            // game's own drawing returns to its previous target even if snapshot drawing throws.
            var previousTargets = device.GetRenderTargets();
            try
            {
                device.SetRenderTarget(target);
                // Clearing to transparent keeps pixels not covered by art transparent in the PNG.
                device.Clear(Color.Transparent);
                using var spriteBatch = new SpriteBatch(device);
                // Point sampling keeps the scaled pixel art sharp in the snapshot.
                spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone);
                var receiptHeader = new Rectangle(0, 0, HeaderWidth, HeaderHeight);
                spriteBatch.Draw(headerTexture!, receiptHeader, null, Color.White, 0f, Vector2.Zero, SpriteEffects.None, HudLayerDepth);
                var headerPortrait = portraitCache?.GetPortrait(customer.RealNpcName);
                if (headerPortrait is not null)
                {
                    spriteBatch.Draw(headerPortrait, ScaleRaw(receiptHeader, HeaderPortraitArea), null, Color.White, 0f, Vector2.Zero, SpriteEffects.None, HudLayerDepth);
                }

                // Animation is off so the tip text uses its fixed scale rather than the time-based
                // bob.
                DrawTipAmount(spriteBatch, receiptHeader, tip, NowMs(), false);
                for (var i = 0; i < items.Count; i++)
                {
                    var item = items[i];
                    // Each line is drawn as a finished card at its unit price with multiplier 1,
                    // so its bottom text reads "x{quantity}". A null marquee key and checkoutMode
                    // false give centred text and no hover effect.
                    var card = new CardState
                    {
                        Status = CardStatus.Finished,
                        DisplayValue = Math.Max(0, item.UnitPrice),
                        CurrentValue = Math.Max(0, item.UnitPrice),
                        CurrentMultiplier = 1f
                    };
                    DrawCard(spriteBatch, services, item, card, new Rectangle(0, HeaderHeight + i * CardHeight, HeaderWidth, CardHeight), false, NowMs(), null);
                }

                // A throwaway footer state shows the total directly, with no count-up.
                var ledgerFooterState = new HudState
                {
                    FooterStarted = true,
                    FinalTotal = Math.Max(0, total),
                    FooterDisplayTotal = Math.Max(0, total)
                };
                DrawFooter(spriteBatch, ledgerFooterState, new Rectangle(FooterOffsetX, HeaderHeight + items.Count * CardHeight, FooterWidth, FooterHeight), NowMs());
                spriteBatch.End();
            }
            finally
            {
                device.SetRenderTargets(previousTargets);
            }

            using var stream = new MemoryStream();
            // Encoding happens after the previous render targets are restored, so the target is no
            // longer bound.
            target.SaveAsPng(stream, width, height);
            pngBase64 = Convert.ToBase64String(stream.ToArray());
            return pngBase64.Length > 0;
        }
        catch (Exception ex)
        {
            // Any failure is logged as a warning and reported as false with cleared outputs.
            services.Monitor.Log($"COS shop ledger snapshot image failed: {ex}", StardewModdingAPI.LogLevel.Warn);
            pngBase64 = "";
            width = 0;
            height = 0;
            return false;
        }
    }

    private static void UpdateHudState(HudState state, MirrorCustomerState customer, ServiceHub services, double now, int x)
    {
        var quantity = 0;
        var lineCount = customer.Cart.Count;
        // This starts false for an empty cart, so an empty cart never starts the footer.
        var allFinished = lineCount > 0;
        foreach (var item in customer.Cart)
        {
            // Each line counts at least once toward the quantity total even when its stored
            // quantity is zero or negative.
            quantity += Math.Max(1, item.Quantity);
            var card = GetCardState(state, item);
            allFinished &= card.Status == CardStatus.Finished;
            // Every line's animation advances here, including lines outside the current batch.
            UpdateCard(card, item, now);
        }

        // Only growth in quantity or line count reopens the expand window. Removing items does
        // not.
        if (quantity > state.LastQuantity || lineCount > state.LastLineCount)
        {
            state.ExpandUntilMs = now + ExpandHoldMs;
        }

        state.LastQuantity = quantity;
        state.LastLineCount = lineCount;
        var checkoutMode = services.Customers.CanStartHudCheckout(customer);
        state.CheckoutMode = checkoutMode;
        state.BatchStartIndex = NormalizeBatchStart(state.BatchStartIndex, lineCount);
        var visibleCount = GetVisibleCardCount(state, lineCount);
        var visibleFinished = visibleCount > 0;
        // The current batch counts as settled only when it has at least one card and all of its
        // cards are finished.
        for (var i = state.BatchStartIndex; i < state.BatchStartIndex + visibleCount; i++)
        {
            visibleFinished &= GetCardState(state, customer.Cart[i]).Status == CardStatus.Finished;
        }

        // In checkout mode a settled batch gives way to the next one. For example, with 15 lines,
        // batch 0 shows 12 cards, and once those finish the start moves to 12 and 3 cards show.
        if (checkoutMode && visibleFinished && state.BatchStartIndex + visibleCount < lineCount)
        {
            state.BatchStartIndex += visibleCount;
            visibleCount = GetVisibleCardCount(state, lineCount);
        }
        var mouse = Game1.getMousePosition(true);
        var bounds = GetCurrentBounds(customer, state, x);
        var hovering = bounds.Contains(mouse);
        // The footer waits until every line in the cart is finished, not just the visible batch.
        // Its total comes from the checkout service, not from the card values.
        if (checkoutMode && allFinished && !state.FooterStarted)
        {
            StartFooter(state, services.Checkout.CalculateCustomerCheckoutTotal(customer), now);
        }

        // Checkout mode always reveals the cards plus the footer once it has started. Otherwise
        // cards show only while hovered or within the expand window, and a reveal of zero leaves
        // just the header.
        var targetReveal = 0;
        if (checkoutMode)
        {
            targetReveal = visibleCount * CardHeight + (state.FooterStarted ? FooterHeight : 0);
        }
        else if (hovering || now < state.ExpandUntilMs)
        {
            targetReveal = visibleCount * CardHeight;
        }

        // The reveal moves 22% of the remaining distance each update and snaps once within a
        // pixel. From 0 toward 216 it goes to about 47.5, then 84.6, and so on, so speed depends
        // on how often Draw runs.
        state.RevealPixels = MathHelper.Lerp(state.RevealPixels, targetReveal, 0.22f);
        if (Math.Abs(state.RevealPixels - targetReveal) < 1f)
        {
            state.RevealPixels = targetReveal;
        }

        if (state.FooterStarted && !state.Closing)
        {
            var footerElapsed = now - state.FooterStartMs;
            var footerProgress = Ease((float)(footerElapsed / FooterCountMs));
            // The displayed footer total eases from 0 up to FinalTotal over FooterCountMs.
            state.FooterDisplayTotal = (int)MathF.Round(MathHelper.Lerp(0, state.FinalTotal, footerProgress));
            if (footerElapsed >= FooterCountMs + FooterPulseMs)
            {
                state.Closing = true;
                state.CloseStartMs = now;
                var safe = Utility.getSafeArea();
                var headerY = safe.Bottom - HeaderHeight;
                // The slide-out starts from the fully revealed position (cards plus footer above
                // the header line), not from the current reveal.
                state.CloseFromY = headerY - (visibleCount * CardHeight + FooterHeight);
            }
        }

        // Completed limits this to one enqueue per close. The id set also stops a duplicate while
        // an earlier entry for this customer is still pending.
        if (state.Closing && !state.Completed && now - state.CloseStartMs >= CloseMs)
        {
            state.Completed = true;
            if (PendingCompletionIds.Add(customer.Id))
            {
                PendingCompletions.Enqueue(new PendingCheckoutCompletion(customer.Id, state.FinalTotal));
                state.CompletionQueued = true;
            }
        }
    }

    private static int CompareCustomers(MirrorCustomerState left, MirrorCustomerState right)
    {
        // A negative register tick means not queued and is sorted as int.MaxValue. Ties fall back
        // to the id so column order stays stable between frames.
        var leftRegister = left.QueuedAtRegisterTick < 0 ? int.MaxValue : left.QueuedAtRegisterTick;
        var rightRegister = right.QueuedAtRegisterTick < 0 ? int.MaxValue : right.QueuedAtRegisterTick;
        var registerCompare = leftRegister.CompareTo(rightRegister);
        return registerCompare == 0
            ? StringComparer.OrdinalIgnoreCase.Compare(left.Id, right.Id)
            : registerCompare;
    }

    private static void DrawCustomerHud(SpriteBatch b, ServiceHub services, MirrorCustomerState customer, HudState state, Point topLeft, double now)
    {
        var header = new Rectangle(topLeft.X, topLeft.Y, HeaderWidth, HeaderHeight);
        b.Draw(headerTexture!, header, null, Color.White, 0f, Vector2.Zero, SpriteEffects.None, HudLayerDepth);
        var headerPortrait = portraitCache?.GetPortrait(customer.RealNpcName);
        if (headerPortrait is not null)
        {
            b.Draw(headerPortrait, ScaleRaw(header, HeaderPortraitArea), null, Color.White, 0f, Vector2.Zero, SpriteEffects.None, HudLayerDepth);
        }

        DrawTipAmount(b, header, customer, customer.Cart, now, true);
        var visibleCount = GetVisibleCardCount(state, customer.Cart.Count);
        for (var visibleIndex = 0; visibleIndex < visibleCount; visibleIndex++)
        {
            var itemIndex = state.BatchStartIndex + visibleIndex;
            var item = customer.Cart[itemIndex];
            var card = GetCardState(state, item);
            var bounds = new Rectangle(topLeft.X, topLeft.Y + HeaderHeight + visibleIndex * CardHeight, HeaderWidth, CardHeight);
            // Cards still below the safe area during the slide-in are skipped. They get no click
            // target, so they cannot be clicked until visible.
            if (bounds.Top >= Utility.getSafeArea().Bottom + 4)
            {
                continue;
            }
            // The marquee key is unique per customer and line, which keeps each card's scrolling
            // text independent.
            DrawCard(b, services, item, card, bounds, state.CheckoutMode, now, "checkout-item:" + customer.Id + ":" + GetLineId(item));
            // Only idle cards in checkout mode become clickable. Animating and finished cards get
            // no target.
            if (state.CheckoutMode && card.Status == CardStatus.Idle)
            {
                ClickTargets.Add(new ClickTarget(customer.Id, GetLineId(item), bounds));
            }
        }

        if (state.FooterStarted)
        {
            // The footer sits directly below the last visible card of the batch.
            DrawFooter(b, state, new Rectangle(topLeft.X + FooterOffsetX, topLeft.Y + HeaderHeight + visibleCount * CardHeight, FooterWidth, FooterHeight), now);
        }
    }

    private static void DrawClaimOnlyReceipt(SpriteBatch b, MirrorCustomerState customer, HudState state, Point topLeft, double now)
    {
        var header = new Rectangle(topLeft.X, topLeft.Y, HeaderWidth, HeaderHeight);
        var footer = new Rectangle(topLeft.X + FooterOffsetX, topLeft.Y + HeaderHeight, FooterWidth, FooterHeight);
        b.Draw(headerTexture!, header, null, Color.White, 0f, Vector2.Zero, SpriteEffects.None, HudLayerDepth);
        var headerPortrait = portraitCache?.GetPortrait(customer.RealNpcName);
        if (headerPortrait is not null)
        {
            b.Draw(headerPortrait, ScaleRaw(header, HeaderPortraitArea), null, Color.White, 0f, Vector2.Zero, SpriteEffects.None, HudLayerDepth);
        }

        // The footer is forced into a settled state on every frame. Setting FooterStartMs this way
        // makes the pulse window already over, so the footer draws at scale 1 with the preview
        // total.
        state.FooterStarted = true;
        state.FooterStartMs = now - FooterPulseMs - FooterCountMs;
        state.FinalTotal = Math.Max(0, customer.ReceiptTotalPreview);
        state.FooterDisplayTotal = state.FinalTotal;
        state.LastDrawPosition = topLeft;
        DrawFooter(b, state, footer, now);
        // The whole header-plus-footer area is one target carrying the claim-only line id.
        ClickTargets.Add(new ClickTarget(customer.Id, ClaimOnlyLineId, Rectangle.Union(header, footer)));
    }

    private static void DrawCustomerDetails(SpriteBatch b, MirrorCustomerState customer, HudState state, Point topLeft, double now, Rectangle safe)
    {
        var visibleCount = GetVisibleCardCount(state, customer.Cart.Count);
        for (var visibleIndex = 0; visibleIndex < visibleCount; visibleIndex++)
        {
            var item = customer.Cart[state.BatchStartIndex + visibleIndex];
            var card = GetCardState(state, item);
            // Only cards with a contribution currently showing or applying get a panel.
            if (card.ActiveContribution is null)
            {
                continue;
            }

            // These bounds repeat the card layout of DrawCustomerHud, so each panel lines up with
            // its card.
            var bounds = new Rectangle(topLeft.X, topLeft.Y + HeaderHeight + visibleIndex * CardHeight, HeaderWidth, CardHeight);
            DrawCardDetail(b, card, bounds, now, safe);
        }
    }

    private static void DrawCard(SpriteBatch b, ServiceHub services, CustomerCartItem item, CardState card, Rectangle bounds, bool checkoutMode, double now, string? marqueeKey)
    {
        b.Draw(cardTexture!, bounds, null, Color.White, 0f, Vector2.Zero, SpriteEffects.None, HudLayerDepth);
        var iconArea = ScaleRaw(bounds, CardIconArea);
        // The icon grows by 18% only when hovering an idle card in checkout mode, which is exactly
        // when a click would start settlement.
        var hover = checkoutMode && bounds.Contains(Game1.getMousePosition(true)) && card.Status == CardStatus.Idle;
        var iconScale = hover ? 1.18f : 1f;
        DrawItemIcon(b, services, item, card, iconArea, iconScale);
        var quantity = Math.Max(1, item.Quantity);
        string topText;
        string bottomText;
        // Idle cards show the item name and quantity. Once settlement starts, they show the
        // running price and multiplier instead.
        if (card.Status == CardStatus.Idle)
        {
            // The display name is fetched once and then reused from the card.
            topText = card.DisplayName ??= services.Store.GetCartItemDisplayName(item);
            // Text strings are rebuilt only when their inputs change. Null text or the
            // int.MinValue sentinel forces the first build.
            if (card.QuantityText is null || card.QuantityTextQuantity != quantity)
            {
                card.QuantityTextQuantity = quantity;
                card.QuantityText = quantity.ToString();
            }
            bottomText = card.QuantityText;
        }
        else
        {
            var displayPrice = Math.Max(0, card.DisplayValue);
            if (card.PriceText is null || card.PriceTextValue != displayPrice)
            {
                card.PriceTextValue = displayPrice;
                card.PriceText = $"{displayPrice}g";
            }
            if (card.MultiplierText is null || card.MultiplierTextQuantity != quantity || Math.Abs(card.MultiplierTextValue - card.CurrentMultiplier) > 0.0001f)
            {
                card.MultiplierTextQuantity = quantity;
                card.MultiplierTextValue = card.CurrentMultiplier;
                // When a multiplier above 1 has been applied, it is folded into the quantity. For
                // example, 1.25 with quantity 3 shows "x3.75", while an unmultiplied quantity of 2
                // shows "x2".
                card.MultiplierText = card.CurrentMultiplier > 1.001f ? $"x{card.CurrentMultiplier * quantity:0.##}" : $"x{quantity}";
            }
            topText = card.PriceText;
            bottomText = card.MultiplierText;
        }

        var topArea = ScaleRaw(bounds, CardTopTextArea);
        // Idle names scroll as a marquee inside the text area. Every other text is centred and
        // fitted by UiText.DrawBounded.
        if (card.Status == CardStatus.Idle && !string.IsNullOrWhiteSpace(marqueeKey))
        {
            UiText.DrawMarquee(b, Game1.smallFont, topText, topArea, CardTextColor, marqueeKey, now, DetailValueScale);
        }
        else
        {
            DrawCenteredText(b, topText, topArea, DetailValueScale, CardTextColor);
        }

        DrawCenteredText(b, bottomText, ScaleRaw(bounds, CardBottomTextArea), DetailValueScale, CardTextColor);
    }

    private static void DrawCardDetail(SpriteBatch b, CardState card, Rectangle bounds, double now, Rectangle safe)
    {
        var contribution = card.ActiveContribution;
        if (contribution is null)
        {
            return;
        }

        // Text sizes and panel width are measured once per contribution and cached on the record.
        // The width is at least 84 pixels, or the wider of source text at 1.35x and value text at
        // 1.74x, plus 24 pixels of padding.
        if (!contribution.LayoutMeasured)
        {
            contribution.SourceSize = Game1.smallFont.MeasureString(contribution.Source);
            contribution.DisplayValueSize = Game1.smallFont.MeasureString(contribution.DisplayValue);
            contribution.DetailWidth = Math.Max(
                DetailMinWidth,
                (int)MathF.Ceiling(Math.Max(contribution.SourceSize.X * DetailSourceScale, contribution.DisplayValueSize.X * DetailValueScale)) + 24);
            contribution.LayoutMeasured = true;
        }

        // The panel grows leftward from the card's left edge and is capped at the space left to
        // the safe-area edge, with a minimum of 1 pixel.
        var maxWidth = Math.Max(1, bounds.Left - safe.Left);
        var fullWidth = Math.Min(contribution.DetailWidth, maxWidth);
        // The panel slides out over 160 ms from DetailStartMs. UpdateCard resets that time for
        // each new contribution, so every step replays the slide.
        var amount = Ease((float)((now - card.DetailStartMs) / 160.0));
        var width = Math.Max(1, (int)MathF.Round(fullWidth * amount));
        var detail = new Rectangle(bounds.Left - width, bounds.Y, width, DetailHeight);
        // Panels 4 pixels wide or less are not drawn, which avoids slivers at the start of the
        // slide.
        if (detail.Width <= 4)
        {
            return;
        }

        DrawStretchedTexture(b, detailTexture!, detail);
        // In the 76-pixel-tall panel, the source name fills the top 40 pixels and the value the
        // next 36, both in the contribution's colour.
        DrawCenteredText(b, contribution.Source, contribution.SourceSize, new Rectangle(detail.X, detail.Y, detail.Width, 40), DetailSourceScale, contribution.Color);
        DrawCenteredText(b, contribution.DisplayValue, contribution.DisplayValueSize, new Rectangle(detail.X, detail.Y + 40, detail.Width, 36), DetailValueScale, contribution.Color);
    }

    private static void DrawFooter(SpriteBatch b, HudState state, Rectangle bounds, double now)
    {
        const float pulseMax = 0.14f;
        var scale = 1f;
        // The pulse runs only during the FooterPulseMs after the count ends. Scale is 1 +
        // 0.14·|sin(2πt)|, giving two bumps. For example, 140 ms in is a quarter period, which
        // gives scale 1.14.
        var pulseElapsed = now - state.FooterStartMs - FooterCountMs;
        if (pulseElapsed > 0 && pulseElapsed < FooterPulseMs)
        {
            var pulse = MathF.Abs(MathF.Sin((float)(pulseElapsed / FooterPulseMs * Math.PI * 2)));
            scale = 1f + pulse * pulseMax;
        }

        DrawScaledAroundCenter(b, footerTexture!, bounds, null, scale);
        var total = ScaleRaw(bounds, FooterTotalArea);
        if (state.FooterTotalText is null || state.FooterTotalTextValue != state.FooterDisplayTotal)
        {
            state.FooterTotalTextValue = state.FooterDisplayTotal;
            state.FooterTotalText = $"{state.FooterDisplayTotal}g";
        }
        // The total text is scaled by the same pulse factor as the footer art, so both grow
        // together.
        DrawAlignedText(b, state.FooterTotalText, total, 2.16f * scale, new Color(114, 38, 31), true, true);
    }

    private static void DrawTipAmount(SpriteBatch b, Rectangle header, MirrorCustomerState customer, IReadOnlyList<CustomerCartItem> items, double now, bool animate)
    {
        // This uses the same tip sum as TryCreateLedgerCardPng: line tips plus the visit tip, each
        // clamped at zero.
        var cartTip = items.Sum(item => Math.Max(0, item.ShopMechanicTipAmount));
        var visitTip = Math.Max(0, customer.ReviewVisit?.TipAmount ?? 0);
        DrawTipAmount(b, header, visitTip + cartTip, now, animate);
    }

    private static void DrawTipAmount(SpriteBatch b, Rectangle header, int tip, double now, bool animate)
    {
        tip = Math.Max(0, tip);
        var color = Color.Black;
        // When animated with a positive tip, the text swells by up to 12% during the positive half
        // of a sine with a period of about 1131 ms (2π·180), and stays at 1 otherwise.
        var phase = animate && tip > 0 ? 1f + 0.12f * MathF.Max(0, MathF.Sin((float)(now / 180.0))) : 1f;
        DrawCenteredText(b, I18n.Get("checkout_hud.tip", new { tip }), ScaleRaw(header, HeaderTipTextArea), 1.32f * phase, color);
    }

    /// <summary>
    /// Contributions are built when the card is clicked, so they reflect the item's tags and
    /// effects at that moment. The detail timer also starts now.
    /// </summary>
    private static void StartCardSettlement(CardState card, CustomerCartItem item, ServiceHub services)
    {
        var now = NowMs();
        card.Status = CardStatus.BaseCounting;
        card.StageStartMs = now;
        card.DisplayValue = 0;
        card.CurrentValue = 0;
        card.CurrentMultiplier = 1f;
        card.ContributionIndex = 0;
        card.DetailStartMs = now;
        card.ActiveContribution = null;
        card.Contributions = BuildContributions(item, services);
    }

    /// <summary>
    /// This is a per-update state machine. BaseCounting counts 0 up to the base price over 450 ms.
    /// Then each contribution is shown for 520 ms and applied over 360 ms. For example, base 100,
    /// +20, then x1.5 runs 100 → 120 → 180 in about 450 + 2·(520+360) = 2210 ms.
    /// </summary>
    private static void UpdateCard(CardState card, CustomerCartItem item, double now)
    {
        if (card.Status is CardStatus.Idle or CardStatus.Finished)
        {
            return;
        }

        var baseUnitPrice = GetBaseUnitPrice(item);
        if (card.Status == CardStatus.BaseCounting)
        {
            var progress = Ease((float)((now - card.StageStartMs) / BaseCountMs));
            card.DisplayValue = (int)MathF.Round(MathHelper.Lerp(0, baseUnitPrice, progress));
            if (progress >= 1f)
            {
                card.CurrentValue = baseUnitPrice;
                card.DisplayValue = baseUnitPrice;
                card.Status = CardStatus.ShowContribution;
                card.StageStartMs = now;
                card.DetailStartMs = now;
            }

            return;
        }

        // Past the last contribution, or straight after base counting when there are none, the
        // card snaps to the item's UnitPrice and finishes. This makes the final figure match the
        // stored price whatever the steps produced.
        if (card.ContributionIndex >= card.Contributions.Count)
        {
            card.DisplayValue = Math.Max(0, item.UnitPrice);
            card.CurrentValue = card.DisplayValue;
            card.ActiveContribution = null;
            card.Status = CardStatus.Finished;
            return;
        }

        var contribution = card.Contributions[card.ContributionIndex];
        // The active contribution is set every update while showing or applying, which is what
        // makes DrawCustomerDetails draw its panel.
        card.ActiveContribution = contribution;
        if (card.Status == CardStatus.ShowContribution)
        {
            if (now - card.StageStartMs < DetailHoldMs)
            {
                return;
            }

            card.ApplyFrom = card.CurrentValue;
            if (contribution.IsMultiplier)
            {
                // A multiplier scales the rounded current value and is clamped at zero.
                // CurrentMultiplier keeps the running product for the card's multiplier text.
                card.ApplyTo = Math.Max(0, (int)MathF.Round(card.CurrentValue * contribution.Multiplier));
                card.CurrentMultiplier *= Math.Max(0f, contribution.Multiplier);
            }
            else
            {
                // An addition is clamped so the card value never goes below zero.
                card.ApplyTo = Math.Max(0, card.CurrentValue + contribution.Amount);
            }

            card.Status = CardStatus.ApplyContribution;
            card.StageStartMs = now;
            return;
        }

        if (card.Status == CardStatus.ApplyContribution)
        {
            var progress = Ease((float)((now - card.StageStartMs) / ContributionApplyMs));
            card.DisplayValue = (int)MathF.Round(MathHelper.Lerp(card.ApplyFrom, card.ApplyTo, progress));
            if (progress >= 1f)
            {
                card.CurrentValue = card.ApplyTo;
                card.DisplayValue = card.ApplyTo;
                card.ContributionIndex++;
                card.Status = CardStatus.ShowContribution;
                card.StageStartMs = now;
                card.DetailStartMs = now;
                // Clearing here hides the panel for the rest of this frame. The next update picks
                // up the following contribution with a fresh DetailStartMs.
                card.ActiveContribution = null;
            }
        }
    }

    /// <summary>
    /// The running value source follows tags and then effects in the order they are visited, but
    /// the returned list shows all additions before all multipliers. A final adjustment step covers
    /// the gap between source and the stored UnitPrice.
    /// </summary>
    private static List<CheckoutContribution> BuildContributions(CustomerCartItem item, ServiceHub services)
    {
        var additions = new List<CheckoutContribution>();
        var multipliers = new List<CheckoutContribution>();
        var source = GetBaseUnitPrice(item);
        // When the store supplies a combined inherited multiplier, per-tag multipliers are skipped
        // and one combined multiplier line is added after the tags instead.
        var usesInheritedMultiplier = services.Store.TryGetInheritedCombinedMultiplier(item.ValueTagIds, item.ValueTagData, out var inheritedMultiplier);

        foreach (var tagId in item.ValueTagIds)
        {
            // Disabled tags and tags missing from the data are left out entirely.
            if (!services.Store.IsValueTagEnabled(tagId) || !services.Data.ValueTags.TryGetValue(tagId, out var tag))
            {
                continue;
            }

            var name = services.Store.GetValueTagDisplayName(tagId);
            var category = services.Store.GetValueTagPrimaryCategory(tagId, CosItemCategory.General);
            var color = GetValueTagColor(category);
            if (tag.AddUnitPrice != 0)
            {
                additions.Add(CheckoutContribution.Add(name, tag.AddUnitPrice, color));
                source += tag.AddUnitPrice;
            }

            // Multipliers of zero or less, and those within 0.001 of 1, are ignored because they
            // would show a meaningless step.
            if (!usesInheritedMultiplier && tag.UnitPriceMultiplier > 0 && Math.Abs(tag.UnitPriceMultiplier - 1f) > 0.001f)
            {
                multipliers.Add(CheckoutContribution.Mult(name, tag.UnitPriceMultiplier, color));
                source = (int)MathF.Round(source * tag.UnitPriceMultiplier);
            }
        }

        if (usesInheritedMultiplier && Math.Abs(inheritedMultiplier - 1m) > 0.0001m)
        {
            var multiplier = Convert.ToSingle(inheritedMultiplier);
            multipliers.Add(CheckoutContribution.Mult(I18n.Get("value_tag.inherited_multiplier.combined_source"), multiplier, GetValueTagColor(CosItemCategory.Artisan)));
            source = (int)MathF.Round(source * multiplier);
        }

        foreach (var effectId in item.AppliedEffectIds)
        {
            if (!services.Data.Effects.TryGetValue(effectId, out var effect))
            {
                continue;
            }

            // The effect's id is shown as its name when it has no description key.
            var name = string.IsNullOrWhiteSpace(effect.DescriptionKey) ? effect.Id : I18n.Get(effect.DescriptionKey);
            foreach (var action in effect.Actions)
            {
                if (action.Type.Equals("add_unit_price", StringComparison.OrdinalIgnoreCase))
                {
                    // A negative amount counts as zero. Same-day freshness adds the action's
                    // same-day bonus, itself clamped at zero.
                    var amount = Math.Max(0, action.Amount);
                    if (item.FreshnessState.Equals("same-day", StringComparison.OrdinalIgnoreCase))
                    {
                        amount += Math.Max(0, action.SameDayAmount);
                    }

                    if (amount != 0)
                    {
                        additions.Add(CheckoutContribution.Add(name, amount, DefaultDetailTextColor));
                        source += amount;
                    }
                }
                else if (action.Type.Equals("multiply_unit_price", StringComparison.OrdinalIgnoreCase)
                    && action.Multiplier > 0
                    && Math.Abs(action.Multiplier - 1f) > 0.001f)
                {
                    multipliers.Add(CheckoutContribution.Mult(name, action.Multiplier, DefaultDetailTextColor));
                    source = (int)MathF.Round(source * action.Multiplier);
                }
            }
        }

        var contributions = new List<CheckoutContribution>(additions.Count + multipliers.Count);
        contributions.AddRange(additions);
        contributions.AddRange(multipliers);
        // For example, base 100 with a +20 tag and a x1.5 effect gives a source of 180. A
        // UnitPrice of 185 then adds a +5 adjustment line, and a UnitPrice of 180 adds none.
        var remainder = Math.Max(0, item.UnitPrice) - Math.Max(0, source);
        if (remainder != 0)
        {
            contributions.Add(CheckoutContribution.Add(I18n.Get("checkout_hud.adjustment"), remainder, DefaultDetailTextColor));
        }

        return contributions;
    }

    /// <summary>
    /// The footer counts up from zero. A negative total is shown as zero.
    /// </summary>
    private static void StartFooter(HudState state, int finalTotal, double now)
    {
        state.FooterStarted = true;
        state.FooterStartMs = now;
        state.FinalTotal = Math.Max(0, finalTotal);
        state.FooterDisplayTotal = 0;
    }

    /// <summary>
    /// This is the hover area. The top follows the current reveal, but the height always includes
    /// every visible card and the footer. At rest, hovering the header alone triggers the reveal.
    /// </summary>
    private static Rectangle GetCurrentBounds(MirrorCustomerState customer, HudState state, int x)
    {
        var safe = Utility.getSafeArea();
        var headerY = safe.Bottom - HeaderHeight;
        var reveal = (int)MathF.Round(state.RevealPixels);
        var cardArea = GetVisibleCardCount(state, customer.Cart.Count) * CardHeight + (state.FooterStarted ? FooterHeight : 0);
        return new Rectangle(x, headerY - reveal, HeaderWidth, HeaderHeight + cardArea);
    }

    /// <summary>
    /// This rounds down to a multiple of 12 and clamps to the last batch. For example, start 25
    /// with 20 lines gives 24, which is at least 20, so the result is (19/12)·12 = 12.
    /// </summary>
    private static int NormalizeBatchStart(int batchStart, int lineCount)
    {
        if (lineCount <= 0)
        {
            return 0;
        }

        var normalized = Math.Max(0, (batchStart / MaxVisibleCards) * MaxVisibleCards);
        return normalized >= lineCount ? Math.Max(0, ((lineCount - 1) / MaxVisibleCards) * MaxVisibleCards) : normalized;
    }

    /// <summary>
    /// For example, 15 lines starting at 12 show 3 cards, and an empty cart shows 0.
    /// </summary>
    private static int GetVisibleCardCount(HudState state, int lineCount)
    {
        var batchStart = NormalizeBatchStart(state.BatchStartIndex, lineCount);
        return Math.Min(MaxVisibleCards, Math.Max(0, lineCount - batchStart));
    }

    /// <summary>
    /// State is created on first request, so any call with a new id adds an entry. Draw prunes it
    /// if the customer is not visible.
    /// </summary>
    private static HudState GetState(string customerId)
    {
        if (!States.TryGetValue(customerId, out var state))
        {
            state = new HudState();
            States[customerId] = state;
        }

        return state;
    }

    /// <summary>
    /// Cards are keyed by line id. Looking one up can assign a new id to the cart item through
    /// GetLineId.
    /// </summary>
    private static CardState GetCardState(HudState state, CustomerCartItem item)
    {
        var lineId = GetLineId(item);
        if (!state.Cards.TryGetValue(lineId, out var card))
        {
            card = new CardState();
            state.Cards[lineId] = card;
        }

        return card;
    }

    private static void DrawItemIcon(SpriteBatch b, ServiceHub services, CustomerCartItem item, CardState card, Rectangle bounds, float scale)
    {
        // The resolved item is cached even when it is null, so the store is asked only once per
        // card.
        if (!card.DisplayItemResolved)
        {
            card.DisplayItem = services.Store.CreateCartDisplayItem(item);
            card.DisplayItemResolved = true;
        }

        // The offsets centre a 64-pixel sprite scaled by scale within the icon area, so the hover
        // enlargement grows around the centre.
        var itemDrawPosition = new Vector2(bounds.X + bounds.Width / 2f - 32f * scale, bounds.Y + bounds.Height / 2f - 32f * scale);
        if (card.DisplayItem is not null)
        {
            card.DisplayItem.drawInMenu(b, itemDrawPosition, scale, 1f, HudLayerDepth, StackDrawType.Hide, Color.White, false);
            return;
        }

        // Without a display item, the stock item definition's vanilla icon is drawn instead. If
        // neither resolves, the card has no icon.
        if (services.Store.TryResolveStockItemDef(item.ItemId, out var def) && def is not null)
        {
            VanillaItemIcon.Draw(b, def, itemDrawPosition, scale, true, HudLayerDepth);
        }
    }

    private static void DrawCenteredText(SpriteBatch b, string text, Rectangle bounds, float preferredScale, Color color)
    {
        // Blank text or an empty area draws nothing. This overload measures the text on every
        // call, unlike the pre-measured overload below.
        if (string.IsNullOrWhiteSpace(text) || bounds.Width <= 0 || bounds.Height <= 0)
        {
            return;
        }

        DrawAlignedText(b, text, Game1.smallFont.MeasureString(text), bounds, preferredScale, color, false, false);
    }

    private static void DrawCenteredText(SpriteBatch b, string text, Vector2 measuredSize, Rectangle bounds, float preferredScale, Color color)
    {
        DrawAlignedText(b, text, measuredSize, bounds, preferredScale, color, false, false);
    }

    private static void DrawAlignedText(SpriteBatch b, string text, Rectangle bounds, float preferredScale, Color color, bool horizontalRight, bool bottom)
    {
        if (string.IsNullOrWhiteSpace(text) || bounds.Width <= 0 || bounds.Height <= 0)
        {
            return;
        }

        DrawAlignedText(b, text, Game1.smallFont.MeasureString(text), bounds, preferredScale, color, horizontalRight, bottom);
    }

    /// <summary>
    /// Both alignment flags map to Right or Bottom when true and to Center otherwise. Fitting
    /// inside bounds is left to UiText.DrawBounded.
    /// </summary>
    private static void DrawAlignedText(SpriteBatch b, string text, Vector2 measuredSize, Rectangle bounds, float preferredScale, Color color, bool horizontalRight, bool bottom)
    {
        UiText.DrawBounded(
            b,
            Game1.smallFont,
            text,
            bounds,
            color,
            preferredScale,
            0.28f,
            horizontalRight ? UiTextAlignment.Right : UiTextAlignment.Center,
            bottom ? UiTextVerticalAlignment.Bottom : UiTextVerticalAlignment.Center,
            1,
            true);
    }

    private static void DrawScaledAroundCenter(SpriteBatch b, Texture2D texture, Rectangle bounds, Rectangle? source, float scale)
    {
        var scaled = ScaleAroundCenter(bounds, scale);
        b.Draw(texture, scaled, source, Color.White, 0f, Vector2.Zero, SpriteEffects.None, HudLayerDepth);
    }

    /// <summary>
    /// The size is scaled and kept centred on the original. For example, a 208x132 footer at 1.14
    /// becomes 237x150 with the same centre. Sizes never drop below 1 pixel.
    /// </summary>
    private static Rectangle ScaleAroundCenter(Rectangle rect, float scale)
    {
        var width = Math.Max(1, (int)MathF.Round(rect.Width * scale));
        var height = Math.Max(1, (int)MathF.Round(rect.Height * scale));
        return new Rectangle(rect.Center.X - width / 2, rect.Center.Y - height / 2, width, height);
    }

    private static void DrawStretchedTexture(SpriteBatch b, Texture2D texture, Rectangle destination)
    {
        if (destination.Width <= 0 || destination.Height <= 0)
        {
            return;
        }

        // The whole texture is stretched into the destination, so the detail panel art widens
        // along with its slide-out.
        b.Draw(texture, destination, new Rectangle(0, 0, texture.Width, texture.Height), Color.White, 0f, Vector2.Zero, SpriteEffects.None, HudLayerDepth);
    }

    /// <summary>
    /// Both corners are inclusive. For example, (18,8,50,18) gives width 33 and height 11.
    /// </summary>
    private static Rectangle FromInclusive(int left, int top, int right, int bottom)
    {
        return new Rectangle(left, top, right - left + 1, bottom - top + 1);
    }

    /// <summary>
    /// This moves a rectangle by the given offsets and keeps its size.
    /// </summary>
    private static Rectangle OffsetRaw(Rectangle rect, int x, int y)
    {
        return new Rectangle(rect.X + x, rect.Y + y, rect.Width, rect.Height);
    }

    /// <summary>
    /// This converts a source-pixel sub-rectangle into screen space under its parent. For example,
    /// the card bottom text area (19,10)-(44,16) becomes a 104x28 area offset (76,40) from the
    /// card.
    /// </summary>
    private static Rectangle ScaleRaw(Rectangle parent, Rectangle raw)
    {
        return new Rectangle(
            parent.X + raw.X * PixelScale,
            parent.Y + raw.Y * PixelScale,
            raw.Width * PixelScale,
            raw.Height * PixelScale);
    }

    /// <summary>
    /// This is a quadratic ease-out clamped to 0..1. For example, 0.5 becomes 0.75, and anything at
    /// or past 1 stays 1, which the animation stages use to detect the end.
    /// </summary>
    private static float Ease(float value)
    {
        value = Math.Clamp(value, 0f, 1f);
        return 1f - (1f - value) * (1f - value);
    }

    private static double NowMs()
    {
        // Time comes from the world simulation clock. With no active hub it is 0, so elapsed times
        // stop advancing and animations hold in place.
        return ServiceHub.Active?.WorldSimulationClock.TotalMilliseconds ?? 0;
    }

    private static int GetBaseUnitPrice(CustomerCartItem item)
    {
        // The stored base price is used when it is positive, otherwise the unit price. The result
        // is never negative.
        return Math.Max(0, item.BaseUnitPrice > 0 ? item.BaseUnitPrice : item.UnitPrice);
    }

    private static string GetLineId(CustomerCartItem item)
    {
        // A blank line id is replaced on the cart item itself, so later lookups and click targets
        // get the same id.
        if (string.IsNullOrWhiteSpace(item.LineId))
        {
            item.LineId = Guid.NewGuid().ToString("N");
        }

        return item.LineId;
    }

    private static Color GetValueTagColor(CosItemCategory category)
    {
        // Categories share colours in pairs where listed. Any category not named here falls back
        // to the final default.
        return category switch
        {
            CosItemCategory.Vegetable or CosItemCategory.Fruit => new Color(47, 132, 73),
            CosItemCategory.Fish => new Color(44, 111, 169),
            CosItemCategory.Food or CosItemCategory.Artisan => new Color(146, 91, 42),
            CosItemCategory.AnimalProduct => new Color(133, 96, 168),
            CosItemCategory.Mineral or CosItemCategory.Artifact => new Color(56, 126, 132),
            CosItemCategory.Weapon => new Color(152, 59, 54),
            CosItemCategory.Clothing => new Color(186, 92, 148),
            _ => new Color(92, 94, 81)
        };
    }

    private sealed class HudState
    {
        /// <summary>
        /// These store the last totals seen, so UpdateHudState can detect cart growth and reopen
        /// the expand window.
        /// </summary>
        public int LastQuantity { get; set; }
        public int LastLineCount { get; set; }
        public int BatchStartIndex { get; set; }
        public double ExpandUntilMs { get; set; }
        /// <summary>
        /// This is the current slide height above the header line. It eases toward the target
        /// reveal and is rounded when drawn.
        /// </summary>
        public float RevealPixels { get; set; }
        public bool CheckoutMode { get; set; }
        public bool FooterStarted { get; set; }
        public double FooterStartMs { get; set; }
        public int FinalTotal { get; set; }
        public int FooterDisplayTotal { get; set; }
        /// <summary>
        /// The int.MinValue default makes the footer text rebuild on its first draw.
        /// </summary>
        public int FooterTotalTextValue { get; set; } = int.MinValue;
        public string? FooterTotalText { get; set; }
        public bool Closing { get; set; }
        /// <summary>
        /// Completed marks that the close finished and a completion was queued or already pending.
        /// ProcessPendingCompletions resets it when the customer service does not clear the
        /// checkout.
        /// </summary>
        public bool Completed { get; set; }
        public bool CompletionQueued { get; set; }
        public double CloseStartMs { get; set; }
        public int CloseFromY { get; set; }
        /// <summary>
        /// This holds the column's top-left from Draw's first pass, which the detail-panel pass
        /// reuses.
        /// </summary>
        public Point LastDrawPosition { get; set; }
        public Dictionary<string, CardState> Cards { get; } = new(StringComparer.OrdinalIgnoreCase);
    }

    private sealed class CardState
    {
        public CardStatus Status { get; set; } = CardStatus.Idle;
        public double StageStartMs { get; set; }
        /// <summary>
        /// DisplayValue is the number shown mid-tween. CurrentValue is the settled value after the
        /// last completed step, and each new contribution starts from it.
        /// </summary>
        public int DisplayValue { get; set; }
        public int CurrentValue { get; set; }
        public float CurrentMultiplier { get; set; } = 1f;
        public int ContributionIndex { get; set; }
        public double DetailStartMs { get; set; }
        /// <summary>
        /// These are the start and end values of the contribution being applied, fixed when the
        /// apply stage begins.
        /// </summary>
        public int ApplyFrom { get; set; }
        public int ApplyTo { get; set; }
        public List<CheckoutContribution> Contributions { get; set; } = new();
        public CheckoutContribution? ActiveContribution { get; set; }
        public string? DisplayName { get; set; }
        public int QuantityTextQuantity { get; set; } = int.MinValue;
        public string? QuantityText { get; set; }
        public int PriceTextValue { get; set; } = int.MinValue;
        public string? PriceText { get; set; }
        public int MultiplierTextQuantity { get; set; } = int.MinValue;
        /// <summary>
        /// NaN and int.MinValue are placeholders for text not yet built. The null text checks in
        /// DrawCard force the first build.
        /// </summary>
        public float MultiplierTextValue { get; set; } = float.NaN;
        public string? MultiplierText { get; set; }
        public Item? DisplayItem { get; set; }
        public bool DisplayItemResolved { get; set; }
    }

    /// <summary>
    /// A card moves forward through these stages in order. It loops between ShowContribution and
    /// ApplyContribution once per contribution before reaching Finished.
    /// </summary>
    private enum CardStatus
    {
        Idle,
        BaseCounting,
        ShowContribution,
        ApplyContribution,
        Finished
    }

    /// <summary>
    /// The positional values describe one price step. The mutable properties cache text
    /// measurements made on first draw.
    /// </summary>
    private sealed record CheckoutContribution(
        string Source,
        bool IsMultiplier,
        int Amount,
        float Multiplier,
        Color Color,
        string DisplayValue)
    {
        public bool LayoutMeasured { get; set; }
        public Vector2 SourceSize { get; set; }
        public Vector2 DisplayValueSize { get; set; }
        public int DetailWidth { get; set; }

        public static CheckoutContribution Add(string source, int amount, Color color)
        {
            // The sign is always shown. For example, 20 gives "+20g", -5 gives "-5g" and 0 gives
            // "0g".
            return new CheckoutContribution(source, false, amount, 1f, color, $"{amount:+#;-#;0}g");
        }

        public static CheckoutContribution Mult(string source, float multiplier, Color color)
        {
            // Up to two decimals are shown. For example, 1.5 gives "x1.5" and 1.333 gives "x1.33".
            return new CheckoutContribution(source, true, 0, multiplier, color, $"x{multiplier:0.##}");
        }
    }

    /// <summary>
    /// The bounds are in the same mouse coordinates that TryHandleClick tests against.
    /// </summary>
    private readonly record struct ClickTarget(string CustomerId, string LineId, Rectangle Bounds);
    /// <summary>
    /// The total is captured when the close finishes, so it is not affected by later changes to the
    /// state.
    /// </summary>
    private readonly record struct PendingCheckoutCompletion(string CustomerId, int FinalTotal);
}
