/*
 * Draws a store button that appears only indoors at planned store locations, plus a daily revenue
 * panel in the top-left corner and, while the button is hovered, a store-number badge and a
 * branch-name tooltip. Draw is the per-frame entry point: it loads textures lazily, advances the
 * revenue animation, then draws the panel, badge, button and tooltip in that order. Static fields
 * carry state between frames, and every animation is timed against total game time. Reset clears
 * all of that state, while InvalidateContentCaches drops only the textures so the next Draw
 * reloads them.
 */
using CommercializationOfStardewValley.Services;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewValley;
using StardewValley.Menus;

namespace CommercializationOfStardewValley.UI;

public static class HudStoreButton
{
    private const string ButtonAsset = "assets/ui/hud/store_button.png";
    private const string ButtonHoverAsset = "assets/ui/hud/store_button_hover.png";
    private const string RevenuePanelAsset = "assets/ui/hud/revenue_panel.png";
    private const string RevenueDigitsAsset = "assets/ui/hud/revenue_digits.png";
    private const string StoreNumberBadgesAsset = "assets/ui/hud/store_number_badges.png";
    /// <summary>
    /// The button's position scales from this reference resolution to the current UI viewport, but
    /// its size does not scale.
    /// </summary>
    private const int ReferenceWidth = 1920;
    private const int ReferenceHeight = 1080;
    private const int ButtonXAtReference = 1464;
    private const int ButtonYAtReference = 0;
    /// <summary>
    /// Used as both the on-screen size and the frame size in the sprite sheet.
    /// </summary>
    private const int ButtonWidth = 132;
    private const int ButtonHeight = 114;
    private const int ButtonTransitionMs = 360;
    private const int RevenueScale = 4;
    /// <summary>
    /// The panel art is drawn at 4x scale, so the 63x22 source becomes 252x88 on screen.
    /// </summary>
    private const int RevenuePanelWidth = 63 * RevenueScale;
    private const int RevenuePanelHeight = 22 * RevenueScale;
    /// <summary>
    /// After a revenue change the panel slides in for 300 ms, holds for 5000 ms and slides out for
    /// 300 ms, so it is visible for 5600 ms in total.
    /// </summary>
    private const int RevenueSlideMs = 300;
    private const int RevenueIdleMs = 5000;
    private const int RevenueDigitAnimMs = 650;
    private const int RevenueDigitWidth = 4;
    private const int RevenueDigitHeight = 7;
    /// <summary>
    /// Up to eight digits are drawn, right-aligned; longer numbers keep only their last eight
    /// digits.
    /// </summary>
    private const int RevenueDigitSlots = 8;
    /// <summary>
    /// The badge sheet holds 11 frames side by side, for ordinals 0 through 10.
    /// </summary>
    private const int StoreNumberBadgeFrameCount = 11;
    private const int StoreNumberBadgeHeight = 29 * RevenueScale;

    private static Texture2D? buttonTexture;
    private static Texture2D? buttonHoverTexture;
    private static Texture2D? revenuePanelTexture;
    private static Texture2D? revenueDigitsTexture;
    private static Texture2D? storeNumberBadgesTexture;

    /// <summary>
    /// lastButtonOpenState is the latest open state seen and previousButtonOpenState is the one
    /// before the latest change; a transition start of 0 means no transition has happened.
    /// </summary>
    private static bool lastButtonOpenState;
    private static bool previousButtonOpenState;
    private static bool buttonStateInitialized;
    private static double buttonTransitionStartMs;

    /// <summary>
    /// displayedRevenue is the value currently shown, which eases from revenueAnimFrom toward
    /// revenueAnimTarget; revenueLastChangeMs drives the panel's slide timing.
    /// </summary>
    private static int displayedRevenue;
    private static int revenueAnimFrom;
    private static int revenueAnimTarget;
    private static int lastRevenueValue;
    private static int lastRevenueChangeVersion;
    private static bool revenueInitialized;
    private static double revenueAnimStartMs;
    private static double revenueLastChangeMs;

    public static Rectangle GetBounds()
    {
        // For example, a 1600-wide viewport gives x = round(1600 * 1464 / 1920) = 1220; y is
        // always 0 before clamping because its reference coordinate is 0.
        int x = (int)MathF.Round(Game1.uiViewport.Width * ButtonXAtReference / (float)ReferenceWidth);
        int y = (int)MathF.Round(Game1.uiViewport.Height * ButtonYAtReference / (float)ReferenceHeight);
        // Keeps the whole button on screen. Math.Max stops the range from inverting when the
        // viewport is smaller than the button, which would make Math.Clamp throw.
        x = Math.Clamp(x, 0, Math.Max(0, Game1.uiViewport.Width - ButtonWidth));
        y = Math.Clamp(y, 0, Math.Max(0, Game1.uiViewport.Height - ButtonHeight));
        return new Rectangle(x, y, ButtonWidth, ButtonHeight);
    }

    public static bool ContainsMouse(ServiceHub services)
    {
        // A hidden button never reports the mouse as inside it.
        return IsButtonVisible(services) && GetBounds().Contains(Game1.getMousePosition(readInputActual: true));
    }

    public static void Draw(SpriteBatch b, ServiceHub services)
    {
        LoadTextures(services);
        // Revenue state advances on every frame, even while the button is hidden, so the count-up
        // and panel timers keep running.
        UpdateRevenueState(services);
        bool visible = IsButtonVisible(services);
        bool hoveringButton = visible && GetBounds().Contains(Game1.getMousePosition(readInputActual: true));
        // The panel is drawn whether or not the button is visible; hovering the button pins the
        // panel fully in view.
        DrawRevenuePanel(b, hoveringButton);
        DrawStoreNumberBadge(b, services, hoveringButton);
        if (visible)
        {
            DrawButton(b, services);
        }

        // The tooltip is drawn last so that it lies above the button and the badge.
        if (hoveringButton && Game1.currentLocation is not null)
        {
            string text = services.Store.GetBranchDisplayName(Game1.currentLocation.NameOrUniqueName);
            IClickableMenu.drawHoverText(b, text, Game1.smallFont);
        }
    }

    /// <summary>
    /// This overload checks only that the player is indoors; the overload below also requires the
    /// location to be a planned store.
    /// </summary>
    private static bool IsButtonVisible()
    {
        return Game1.currentLocation is not null && !Game1.currentLocation.IsOutdoors;
    }

    private static bool IsButtonVisible(ServiceHub services)
    {
        return IsButtonVisible() && services.Store.IsCurrentLocationPlannedStore();
    }

    private static void LoadTextures(ServiceHub services)
    {
        // If any cached texture has been disposed, all five are dropped and reloaded together.
        if (buttonTexture?.IsDisposed == true
            || buttonHoverTexture?.IsDisposed == true
            || revenuePanelTexture?.IsDisposed == true
            || revenueDigitsTexture?.IsDisposed == true
            || storeNumberBadgesTexture?.IsDisposed == true)
        {
            InvalidateContentCaches();
        }

        // Only missing textures are loaded; a missing localized file makes LocalizedUiTexture
        // throw.
        buttonTexture ??= LocalizedUiTexture.Load(services, ButtonAsset);
        buttonHoverTexture ??= LocalizedUiTexture.Load(services, ButtonHoverAsset);
        revenuePanelTexture ??= LocalizedUiTexture.Load(services, RevenuePanelAsset);
        revenueDigitsTexture ??= LocalizedUiTexture.Load(services, RevenueDigitsAsset);
        storeNumberBadgesTexture ??= LocalizedUiTexture.Load(services, StoreNumberBadgesAsset);
    }

    public static void InvalidateContentCaches()
    {
        buttonTexture = null;
        buttonHoverTexture = null;
        revenuePanelTexture = null;
        revenueDigitsTexture = null;
        storeNumberBadgesTexture = null;
    }

    /// <summary>
    /// Returns everything to its initial state, so the next Draw seeds the button and revenue
    /// values without animating.
    /// </summary>
    public static void Reset()
    {
        InvalidateContentCaches();
        lastButtonOpenState = false;
        previousButtonOpenState = false;
        buttonStateInitialized = false;
        buttonTransitionStartMs = 0;
        displayedRevenue = 0;
        revenueAnimFrom = 0;
        revenueAnimTarget = 0;
        lastRevenueValue = 0;
        lastRevenueChangeVersion = 0;
        revenueInitialized = false;
        revenueAnimStartMs = 0;
        revenueLastChangeMs = 0;
    }

    private static void DrawButton(SpriteBatch b, ServiceHub services)
    {
        Rectangle bounds = GetBounds();
        bool isOpen = Game1.currentLocation is not null && services.Store.IsStoreOpenInLocation(Game1.currentLocation.NameOrUniqueName);
        // Falls back to 0 when no game time is available.
        double now = Game1.currentGameTime?.TotalGameTime.TotalMilliseconds ?? 0;

        // On the first draw the current state is adopted without a transition, so the button does
        // not animate when it first appears.
        if (!buttonStateInitialized)
        {
            lastButtonOpenState = isOpen;
            previousButtonOpenState = isOpen;
            buttonStateInitialized = true;
        }
        else if (isOpen != lastButtonOpenState)
        {
            // A change in open state remembers the old state and starts the transition clock.
            previousButtonOpenState = lastButtonOpenState;
            lastButtonOpenState = isOpen;
            buttonTransitionStartMs = now;
        }

        // Hover picks the texture by using the unanimated bounds.
        Texture2D currentTexture = GetButtonTexture(bounds);

        double elapsedMs = now - buttonTransitionStartMs;
        // During the 360 ms transition, the old frame rises off screen while it grows from 1 to
        // 1.025 scale, and the new frame drops in from above. At 180 ms, t = EaseOut(0.5) = 0.75,
        // so with bounds.Y at 0 the old frame is at y -86 and the new one is at y -28.
        if (buttonTransitionStartMs > 0 && elapsedMs < ButtonTransitionMs)
        {
            float t = EaseOut((float)(elapsedMs / ButtonTransitionMs));
            float oldScale = MathHelper.Lerp(1f, 1.025f, t);
            float newScale = MathHelper.Lerp(0.985f, 1f, t);
            Rectangle oldBounds = UiMotion.ScaleAroundCenter(bounds, oldScale, enableAntiAliasing: false);
            Rectangle newBounds = UiMotion.ScaleAroundCenter(bounds, newScale, enableAntiAliasing: false);
            int oldY = (int)MathF.Round(MathHelper.Lerp(bounds.Y, -ButtonHeight, t));
            int newY = (int)MathF.Round(MathHelper.Lerp(-ButtonHeight, bounds.Y, t));
            DrawButtonFrame(b, currentTexture, previousButtonOpenState, new Rectangle(oldBounds.X, oldY, oldBounds.Width, oldBounds.Height));
            DrawButtonFrame(b, currentTexture, isOpen, new Rectangle(newBounds.X, newY, newBounds.Width, newBounds.Height));
            return;
        }

        bool hovering = bounds.Contains(Game1.getMousePosition(readInputActual: true));
        // Outside a transition, UiMotion.AnimateBounds, keyed by this type, gives the
        // hover-animated rectangle.
        Rectangle animated = UiMotion.AnimateBounds(typeof(HudStoreButton), bounds, hovering);
        DrawButtonFrame(b, currentTexture, isOpen, animated);
    }

    private static Texture2D GetButtonTexture(Rectangle bounds)
    {
        bool hovering = bounds.Contains(Game1.getMousePosition(readInputActual: true));
        return hovering ? buttonHoverTexture! : buttonTexture!;
    }

    private static void DrawButtonFrame(SpriteBatch b, Texture2D texture, bool isOpen, Rectangle destination)
    {
        // Frames sit side by side in the sheet: closed at x 0, open at x 132.
        Rectangle source = new(isOpen ? ButtonWidth : 0, 0, ButtonWidth, ButtonHeight);
        b.Draw(texture, destination, source, Color.White);
    }

    private static void UpdateRevenueState(ServiceHub services)
    {
        int revenue = services.ProgressScopes.GetForViewer(null).DailyRevenue;
        double now = Game1.currentGameTime?.TotalGameTime.TotalMilliseconds ?? 0;

        // The first call seeds every value to the current revenue and returns. No count-up runs,
        // and revenueLastChangeMs stays 0, which DrawRevenuePanel treats as "never changed".
        if (!revenueInitialized)
        {
            displayedRevenue = revenue;
            revenueAnimFrom = revenue;
            revenueAnimTarget = revenue;
            lastRevenueValue = revenue;
            lastRevenueChangeVersion = services.Economy.RevenueChangeVersion;
            revenueInitialized = true;
            return;
        }

        // A change in the economy's version counter also restarts the animation, so the panel
        // reappears even when the total itself is unchanged.
        if (revenue != lastRevenueValue || services.Economy.RevenueChangeVersion != lastRevenueChangeVersion)
        {
            // Starting from displayedRevenue rather than the old target lets a change that arrives
            // mid-animation continue smoothly.
            revenueAnimFrom = displayedRevenue;
            revenueAnimTarget = revenue;
            revenueAnimStartMs = now;
            revenueLastChangeMs = now;
            lastRevenueValue = revenue;
            lastRevenueChangeVersion = services.Economy.RevenueChangeVersion;
        }

        // Going from 100 to 500, at 325 ms t = EaseOut(0.5) = 0.75, so 400 is shown. A negative
        // elapsed time, with the clock behind the start, shows the target at once.
        double digitElapsed = now - revenueAnimStartMs;
        if (digitElapsed >= 0 && digitElapsed < RevenueDigitAnimMs)
        {
            float digitT = EaseOut((float)(digitElapsed / RevenueDigitAnimMs));
            displayedRevenue = (int)MathF.Round(MathHelper.Lerp(revenueAnimFrom, revenueAnimTarget, digitT));
        }
        else
        {
            displayedRevenue = revenueAnimTarget;
        }
    }

    private static void DrawRevenuePanel(SpriteBatch b, bool forceVisible)
    {
        double now = Game1.currentGameTime?.TotalGameTime.TotalMilliseconds ?? 0;
        double sinceChange = now - revenueLastChangeMs;

        // Nothing is shown until UpdateRevenueState has run once.
        if (!revenueInitialized)
        {
            return;
        }

        // Unless the button is hovered, the panel stays hidden if revenue has never changed or if
        // 5600 ms have passed since the last change.
        if (!forceVisible && (revenueLastChangeMs <= 0 || sinceChange >= RevenueSlideMs + RevenueIdleMs + RevenueSlideMs))
        {
            return;
        }

        // slideT 0 places the panel fully above the screen and 1 places it at y 0. At 150 ms,
        // slideT is 0.75, which gives y = round(-88 * 0.25) = -22.
        float slideT;
        if (forceVisible)
        {
            slideT = 1f;
        }
        else if (sinceChange < RevenueSlideMs)
        {
            slideT = EaseOut((float)(sinceChange / RevenueSlideMs));
        }
        else if (sinceChange < RevenueSlideMs + RevenueIdleMs)
        {
            slideT = 1f;
        }
        else
        {
            // Slide-out mirrors the slide-in: at 5450 ms, slideT = 1 - 0.75 = 0.25, which gives y
            // = -66.
            slideT = 1f - EaseOut((float)((sinceChange - RevenueSlideMs - RevenueIdleMs) / RevenueSlideMs));
        }

        int y = (int)MathF.Round(MathHelper.Lerp(-RevenuePanelHeight, 0, slideT));
        Rectangle panelBounds = new(0, y, RevenuePanelWidth, RevenuePanelHeight);
        b.Draw(revenuePanelTexture!, panelBounds, Color.White);
        DrawRevenueDigits(b, panelBounds);
    }

    private static void DrawStoreNumberBadge(SpriteBatch b, ServiceHub services, bool hoveringButton)
    {
        if (!hoveringButton || Game1.currentLocation is null)
        {
            return;
        }

        int ordinal = services.Store.GetOpenedStoreOrdinal(Game1.currentLocation.NameOrUniqueName);
        // A negative ordinal means no badge is shown.
        if (ordinal < 0)
        {
            return;
        }

        // Frame width is the sheet width split into 11, kept at least 1 pixel. Frame height is
        // capped at the texture's height.
        int sourceWidth = Math.Max(1, storeNumberBadgesTexture!.Width / StoreNumberBadgeFrameCount);
        int sourceHeight = Math.Min(StoreNumberBadgeHeight, storeNumberBadgesTexture.Height);
        const int maxPublicOrdinal = 10;
        // Ordinals above 10 all show the last frame.
        int clampedOrdinal = Math.Clamp(ordinal, 0, maxPublicOrdinal);
        Rectangle sourceRect = new(clampedOrdinal * sourceWidth, 0, sourceWidth, sourceHeight);
        // The badge sits directly right of the panel at x 252 and is drawn at source pixel size,
        // without scaling.
        Rectangle destinationRect = new(RevenuePanelWidth, 0, sourceWidth, sourceHeight);
        b.Draw(storeNumberBadgesTexture, destinationRect, sourceRect, Color.White);
    }

    private static void DrawRevenueDigits(SpriteBatch b, Rectangle panelBounds)
    {
        int revenue = displayedRevenue;
        bool negative = revenue < 0;
        // Only the magnitude is drawn as digits; the sign instead selects the sprite row, with
        // negative values on row 0 and others on row 7.
        string digits = Math.Abs(revenue).ToString();
        if (digits.Length > RevenueDigitSlots)
        {
            // For example, 123456789 becomes "23456789".
            digits = digits[^RevenueDigitSlots..];
        }

        int sourceY = negative ? 0 : RevenueDigitHeight;
        // Digits are right-aligned: three digits fill slots 5 to 7.
        int firstSlot = RevenueDigitSlots - digits.Length;
        for (int i = 0; i < digits.Length; i++)
        {
            int digit = digits[i] - '0';
            // The sheet orders digits 1 to 9 and then 0, so 0 maps to index 9 and 3 maps to index
            // 2, at source x 8.
            int digitIndex = digit == 0 ? 9 : digit - 1;
            Rectangle sourceRect = new(digitIndex * RevenueDigitWidth, sourceY, RevenueDigitWidth, RevenueDigitHeight);
            int slot = firstSlot + i;
            // Slots are 7 source pixels apart starting at x 5, then scaled up: slot 5 lands (5 +
            // 35) * 4 = 160 px from the panel's left edge, and 44 px down.
            int destinationX = panelBounds.X + (5 + slot * 7) * RevenueScale;
            int destinationY = panelBounds.Y + 11 * RevenueScale;
            Rectangle destinationRect = new(destinationX, destinationY, RevenueDigitWidth * RevenueScale, RevenueDigitHeight * RevenueScale);
            b.Draw(revenueDigitsTexture!, destinationRect, sourceRect, Color.White);
        }
    }

    /// <summary>
    /// Quadratic ease-out on a clamped input: 0.5 maps to 0.75.
    /// </summary>
    private static float EaseOut(float value)
    {
        value = Math.Clamp(value, 0f, 1f);
        return 1f - ((1f - value) * (1f - value));
    }
}
