/*
 * Draws and handles clicks for a contracts page with three contract cards in a left column and a
 * detail column showing up to three objectives of the selected slot, plus refresh and accept
 * buttons. All layout is written in unscaled art pixels, then multiplied by PixelScale and offset
 * from rootBounds. Rebuild must run before ReceiveLeftClick or Draw, because hit-testing and
 * drawing read the screen rectangles it caches. Contract data is re-read from services.Contracts
 * on every draw and click, so the page's own state is only the selected slot index.
 */
using CommercializationOfStardewValley.Models;
using CommercializationOfStardewValley.Services;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewValley;

namespace CommercializationOfStardewValley.UI;

internal sealed class ComprehensiveContractsPage
{
    /// <summary>
    /// Every layout rectangle below is in texture pixels and is drawn at four times that size, so a
    /// 110×30 card becomes 440×120 on screen.
    /// </summary>
    private const int PixelScale = 4;
    /// <summary>
    /// Card positions are matched to contracts through ContractState.SlotIndex, so slot indices 0
    /// to 2 are the only ones this page can show or select.
    /// </summary>
    private const int ContractSlots = 3;
    private const int ContractCardWidth = 110;
    private const int ContractCardHeight = 30;
    private const int ContractCardGap = 2;
    private const int ObjectiveCardWidth = 64;
    private const int ObjectiveCardHeight = 22;
    private const int ObjectiveCardGap = 3;
    /// <summary>
    /// The type icon atlas uses 34×18 cells, ten per row, and the drawn icon is the 32×16 region
    /// inset one pixel inside each cell.
    /// </summary>
    private const int TypeIconWidth = 34;
    private const int TypeIconHeight = 18;
    private const int TypeIconColumns = 10;
    /// <summary>
    /// Digit sprites sit side by side in one strip, so digit d starts at x = d * 5.
    /// </summary>
    private const int DigitWidth = 5;
    private const int DigitHeight = 8;
    private static readonly Color CardTextColor = new(150, 66, 4);
    private static readonly Color AvailableStatusColor = new(52, 142, 72);
    private static readonly Color FinishedStatusColor = new(174, 65, 55);
    private static readonly Color ProgressFillColor = new(226, 122, 62);
    /// <summary>
    /// FromInclusive takes both edges as drawn pixels, so 61..176 yields a width of 116, not 115.
    /// </summary>
    private static readonly Rectangle PageBackgroundArea = FromInclusive(61, 59, 176, 159);
    private static readonly Rectangle CardOrigin = new(63, 60, ContractCardWidth, ContractCardHeight);
    /// <summary>
    /// The Card* areas are offsets from a card's top-left corner and are placed with ScaleLocal
    /// against the card's animated bounds.
    /// </summary>
    private static readonly Rectangle CardStatusArea = FromInclusive(8, 5, 28, 11);
    private static readonly Rectangle CardShopArea = FromInclusive(36, 5, 63, 11);
    private static readonly Rectangle CardRewardArea = FromInclusive(7, 16, 47, 26);
    private static readonly Rectangle CardDaysArea = FromInclusive(52, 18, 56, 25);
    private static readonly Rectangle CardTypeIconArea = FromInclusive(73, 6, 106, 23);
    private static readonly Rectangle DetailBackgroundArea = FromInclusive(190, 33, 261, 161);
    /// <summary>
    /// The first objective card sits at (194, 42); each next card is ObjectiveCardHeight plus
    /// ObjectiveCardGap (25 art pixels) lower.
    /// </summary>
    private static readonly Rectangle ObjectiveOrigin = new(194, 42, ObjectiveCardWidth, ObjectiveCardHeight);
    private static readonly Rectangle ObjectiveTextArea = FromInclusive(4, 2, 60, 12);
    private static readonly Rectangle ObjectiveStatusArea = FromInclusive(3, 15, 9, 21);
    /// <summary>
    /// The progress bar spans x 13..60, 48 pixels in all: a one-pixel left cap, a 46-pixel middle
    /// that is two rows taller, and a one-pixel right cap, which together give rounded ends.
    /// </summary>
    private static readonly Rectangle ObjectiveFillLeftArea = FromInclusive(13, 17, 13, 19);
    private static readonly Rectangle ObjectiveFillMiddleArea = FromInclusive(14, 16, 59, 20);
    private static readonly Rectangle ObjectiveFillRightArea = FromInclusive(60, 17, 60, 19);
    private static readonly Rectangle ObjectiveProgressTextArea = FromInclusive(23, 16, 52, 20);
    private static readonly Rectangle RefreshButtonArea = FromInclusive(196, 137, 223, 152);
    private static readonly Rectangle AcceptButtonArea = FromInclusive(228, 137, 255, 152);

    private readonly ServiceHub services;
    private readonly Texture2D pageBackgroundTexture;
    private readonly Texture2D cardDefaultTexture;
    private readonly Texture2D cardHoverTexture;
    private readonly Texture2D digitsTexture;
    private readonly Texture2D detailBackgroundTexture;
    private readonly Texture2D objectiveCardTexture;
    private readonly Texture2D objectiveStatusTexture;
    private readonly Texture2D refreshButtonTexture;
    private readonly Texture2D acceptButtonTexture;
    private readonly Texture2D typeIconsTexture;
    /// <summary>
    /// Set only by Rebuild; Draw and DrawObjectives position everything from it.
    /// </summary>
    private Rectangle rootBounds;
    private readonly Rectangle[] contractCardBounds = new Rectangle[ContractSlots];
    private Rectangle refreshButtonBounds;
    private Rectangle acceptButtonBounds;
    /// <summary>
    /// Starts at slot 0 and is not cleared when a slot is empty, so it can point at a slot with no
    /// contract, in which case the detail column stays blank and accept fails.
    /// </summary>
    private int selectedSlot;

    /// <summary>
    /// Loads every texture once, so drawing never loads assets.
    /// </summary>
    public ComprehensiveContractsPage(ServiceHub services)
    {
        this.services = services;
        pageBackgroundTexture = LocalizedUiTexture.Load(services, "assets/ui/comprehensive/contract_background.png");
        cardDefaultTexture = LocalizedUiTexture.Load(services, "assets/ui/comprehensive/contract_card_default.png");
        cardHoverTexture = LocalizedUiTexture.Load(services, "assets/ui/comprehensive/contract_card_hover.png");
        digitsTexture = LocalizedUiTexture.Load(services, "assets/ui/comprehensive/contract_digits.png");
        detailBackgroundTexture = LocalizedUiTexture.Load(services, "assets/ui/comprehensive/contract_detail_background.png");
        objectiveCardTexture = LocalizedUiTexture.Load(services, "assets/ui/comprehensive/contract_objective_card.png");
        objectiveStatusTexture = LocalizedUiTexture.Load(services, "assets/ui/comprehensive/contract_objective_status.png");
        refreshButtonTexture = LocalizedUiTexture.Load(services, "assets/ui/comprehensive/contract_refresh_button.png");
        acceptButtonTexture = LocalizedUiTexture.Load(services, "assets/ui/comprehensive/contract_accept_button.png");
        typeIconsTexture = LocalizedUiTexture.Load(services, "assets/ui/terminal/business_license_type_icons.png");
    }

    /// <summary>
    /// Caches screen rectangles for the cards and buttons. For slot 2 the card top is 60 + 2 * (30
    /// + 2) = 124 art pixels, i.e. rootBounds.Y + 496 on screen.
    /// </summary>
    public void Rebuild(Rectangle rootBounds)
    {
        this.rootBounds = rootBounds;
        for (var slot = 0; slot < ContractSlots; slot++)
            contractCardBounds[slot] = Scale(rootBounds, new Rectangle(CardOrigin.X, CardOrigin.Y + (slot * (ContractCardHeight + ContractCardGap)), ContractCardWidth, ContractCardHeight));
        refreshButtonBounds = Scale(rootBounds, RefreshButtonArea);
        acceptButtonBounds = Scale(rootBounds, AcceptButtonArea);
    }

    /// <summary>
    /// Returns true whenever the click lands on a card or button, even if the action is refused, so
    /// the caller treats the click as handled; cards are tested before the buttons.
    /// </summary>
    public bool ReceiveLeftClick(int x, int y, bool playSound)
    {
        for (var slot = 0; slot < contractCardBounds.Length; slot++)
        {
            if (!contractCardBounds[slot].Contains(x, y))
                continue;
            selectedSlot = slot;
            if (playSound)
                Game1.playSound("smallSelect");
            return true;
        }

        if (refreshButtonBounds.Contains(x, y))
        {
            // The variable holds RefreshSlot's result and only chooses between the success and
            // cancel sounds.
            var accepted = services.Contracts.RefreshSlot(selectedSlot);
            if (playSound)
                Game1.playSound(accepted ? "shwip" : "cancel");
            return true;
        }

        if (acceptButtonBounds.Contains(x, y))
        {
            // An Offered contract is selected, a Completed one is claimed, and any other status or
            // an empty slot counts as refused. Unlike the highlight condition in Draw,
            // HasActiveBlockingContract is not checked here, so the outcome rests on
            // SelectContract's return value.
            var selectedContract = GetSelectedContract();
            var accepted = selectedContract is not null &&
                (selectedContract.Status.Equals("Offered", StringComparison.OrdinalIgnoreCase)
                    ? services.Contracts.SelectContract(selectedContract.ContractId)
                    : selectedContract.Status.Equals("Completed", StringComparison.OrdinalIgnoreCase) && services.Contracts.ClaimContract(selectedContract.ContractId));
            if (playSound)
                Game1.playSound(accepted ? "newRecipe" : "cancel");
            return true;
        }

        return false;
    }

    /// <summary>
    /// Drawing order sets layering: backgrounds first, then cards, objectives and buttons, with
    /// tooltips queued last.
    /// </summary>
    public void Draw(SpriteBatch b, Point mouse)
    {
        var contracts = services.Contracts.GetContracts();
        b.Draw(pageBackgroundTexture, Scale(rootBounds, PageBackgroundArea), Color.White);
        b.Draw(detailBackgroundTexture, Scale(rootBounds, DetailBackgroundArea), Color.White);

        for (var slot = 0; slot < contractCardBounds.Length; slot++)
        {
            var card = contractCardBounds[slot];
            var hovered = card.Contains(mouse);
            // The hover texture marks both the selected and the hovered card, but only hovering
            // drives the scale animation below.
            var active = slot == selectedSlot || hovered;
            var animatedCard = UiMotion.AnimateBounds(this, card, hovered, 1.018f, 0.985f);
            b.Draw(active ? cardHoverTexture : cardDefaultTexture, animatedCard, Color.White);
            // Contracts are looked up by SlotIndex rather than list position; a slot without a
            // contract still draws an empty card frame.
            var contract = contracts.FirstOrDefault(candidate => candidate.SlotIndex == slot);
            if (contract is not null)
                DrawContractCard(b, animatedCard, contract);
        }

        // Clicks are tested against the unanimated contractCardBounds, while the card art is drawn
        // at the animated size.
        var selectedContract = contracts.FirstOrDefault(candidate => candidate.SlotIndex == selectedSlot);
        if (selectedContract is not null)
            DrawObjectives(b, selectedContract);

        var canRefresh = services.Contracts.CanRefreshSlot(selectedSlot);
        // && binds tighter than ||, so accept lights up for an Offered contract only when no
        // blocking contract is active, and for any Completed contract.
        var canAccept = selectedContract is not null &&
            (selectedContract.Status.Equals("Offered", StringComparison.OrdinalIgnoreCase) && !services.Contracts.HasActiveBlockingContract() ||
                selectedContract.Status.Equals("Completed", StringComparison.OrdinalIgnoreCase));
        // A button shows its active half only when it is both enabled and under the mouse; a
        // disabled button never highlights.
        DrawTwoStateTexture(b, refreshButtonTexture, refreshButtonBounds, canRefresh && refreshButtonBounds.Contains(mouse));
        DrawTwoStateTexture(b, acceptButtonTexture, acceptButtonBounds, canAccept && acceptButtonBounds.Contains(mouse));
        // Tooltips are queued whether or not the buttons are enabled.
        TerminalTooltip.Queue(services, refreshButtonBounds, "terminal.tooltip.refresh.title", "terminal.tooltip.refresh.description");
        TerminalTooltip.Queue(services, acceptButtonBounds, "terminal.tooltip.confirm.title", "terminal.tooltip.confirm.description");
    }

    /// <summary>
    /// All text and sprites are laid out against the animated card bounds, so the content grows and
    /// shrinks with the hover animation.
    /// </summary>
    private void DrawContractCard(SpriteBatch b, Rectangle cardBounds, ContractState contract)
    {
        DrawFittedCenteredText(b, I18n.Get(GetStatusKey(contract.Status)), ScaleLocal(cardBounds, CardStatusArea), GetStatusColor(contract.Status), 0.62f, 0.36f);
        DrawFittedCenteredText(b, services.Contracts.GetSupplierDisplayName(contract.SupplierShopId), ScaleLocal(cardBounds, CardShopArea), CardTextColor, 0.62f, 0.34f);
        DrawWrappedFittedText(b, GetCompactRewardText(contract), ScaleLocal(cardBounds, CardRewardArea), CardTextColor, 0.58f, 0.34f);
        // The tooltip pairs the short reward label with the full reward text from the contracts
        // service.
        TerminalTooltip.QueueText(services, ScaleLocal(cardBounds, CardRewardArea), GetCompactRewardText(contract), services.Contracts.GetRewardText(contract));

        var remainingDays = GetRemainingDays(contract);
        // Only one digit fits, so the value is clamped to 0..9; twelve remaining days display as
        // 9.
        var digitSource = new Rectangle(Math.Clamp(remainingDays, 0, 9) * DigitWidth, 0, DigitWidth, DigitHeight);
        b.Draw(digitsTexture, ScaleLocal(cardBounds, CardDaysArea), digitSource, Color.White);

        var iconIndex = GetTypeIconIndex(contract);
        // Example: icon index 13 gives column 3 and row 1, so the cell starts at (102, 18) and the
        // source is (103, 19, 32, 16).
        var iconAtlas = new Rectangle((iconIndex % TypeIconColumns) * TypeIconWidth, (iconIndex / TypeIconColumns) * TypeIconHeight, TypeIconWidth, TypeIconHeight);
        var iconSource = new Rectangle(iconAtlas.X + 1, iconAtlas.Y + 1, 32, 16);
        // An index past the end of the atlas draws no icon instead of sampling outside the
        // texture.
        if (iconSource.Right <= typeIconsTexture.Width && iconSource.Bottom <= typeIconsTexture.Height)
            b.Draw(typeIconsTexture, ScaleLocal(cardBounds, CardTypeIconArea), iconSource, Color.White);
    }

    private void DrawObjectives(SpriteBatch b, ContractState contract)
    {
        // At most three objective cards fit the detail column; further objectives are not shown.
        var count = Math.Min(contract.Objectives.Count, 3);
        for (var index = 0; index < count; index++)
        {
            var card = Scale(rootBounds, new Rectangle(ObjectiveOrigin.X, ObjectiveOrigin.Y + (index * (ObjectiveCardHeight + ObjectiveCardGap)), ObjectiveCardWidth, ObjectiveCardHeight));
            var objective = contract.Objectives[index];
            var progress = services.Contracts.GetProgress(objective);
            // Required is raised to at least 1 so the ratio never divides by zero; the printed
            // "progress/required" uses this raised value, so a requirement of 0 prints as "/1".
            var required = Math.Max(1, objective.Required);
            var complete = progress >= required;

            b.Draw(objectiveCardTexture, card, Color.White);
            DrawWrappedFittedText(b, services.Contracts.GetObjectiveText(contract, objective), ScaleLocal(card, ObjectiveTextArea), CardTextColor, 0.58f, 0.34f);
            var statusSource = new Rectangle(complete ? 7 : 0, 0, 7, 7);
            b.Draw(objectiveStatusTexture, ScaleLocal(card, ObjectiveStatusArea), statusSource, Color.White);
            var ratio = Math.Clamp(progress / (float)required, 0f, 1f);
            // Example: progress 3 of 8 gives ratio 0.375, 48 * 0.375 = 18 filled pixels, and
            // fillEnd 13 + 18 = 31.
            var filledWidth = Math.Clamp((int)MathF.Round(48f * ratio), 0, 48);
            var fillEnd = ObjectiveFillLeftArea.X + filledWidth;
            // Each piece fills its own share of [13, fillEnd). With fillEnd 31 the left cap gets 1
            // pixel, the middle 17 and the right cap none.
            DrawProgressFill(b, card, ObjectiveFillLeftArea, fillEnd);
            DrawProgressFill(b, card, ObjectiveFillMiddleArea, fillEnd);
            DrawProgressFill(b, card, ObjectiveFillRightArea, fillEnd);
            // The label turns white once the fill passes the text area's left edge at x 23, that
            // is once more than 10 pixels are filled, keeping it readable on the orange fill.
            var progressTextColor = fillEnd > ObjectiveProgressTextArea.X ? Color.White : Color.Black;
            DrawFittedCenteredText(b, $"{progress}/{required}", ScaleLocal(card, ObjectiveProgressTextArea), progressTextColor, 0.52f, 0.30f);
        }
    }

    /// <summary>
    /// Fills the part of localArea that lies left of fillEndExclusive by stretching
    /// Game1.staminaRect and tinting it with ProgressFillColor.
    /// </summary>
    private static void DrawProgressFill(SpriteBatch b, Rectangle cardBounds, Rectangle localArea, int fillEndExclusive)
    {
        var filledWidth = Math.Clamp(fillEndExclusive - localArea.X, 0, localArea.Width);
        if (filledWidth <= 0)
            return;
        var filledLocalArea = new Rectangle(localArea.X, localArea.Y, filledWidth, localArea.Height);
        b.Draw(Game1.staminaRect, ScaleLocal(cardBounds, filledLocalArea), ProgressFillColor);
    }

    /// <summary>
    /// Looks the contract up fresh on every call, so it reflects changes made by earlier service
    /// calls.
    /// </summary>
    private ContractState? GetSelectedContract() =>
        services.Contracts.GetContracts().FirstOrDefault(contract => contract.SlotIndex == selectedSlot);

    /// <summary>
    /// RewardType is matched case-sensitively. The tagged_offer arm with the tags_per_offer guard
    /// must stay above the plain tagged_offer arm, or it would never be reached, and unknown types
    /// fall back to the generic label. Both the value and duration placeholders receive
    /// RewardValue.
    /// </summary>
    private string GetCompactRewardText(ContractState contract)
    {
        var key = contract.RewardType switch
        {
            "add_slot" => "contracts.reward.compact.add_slot",
            "discount" => "contracts.reward.compact.discount",
            "capacity" => "contracts.reward.compact.capacity",
            "bogo" => "contracts.reward.compact.bogo",
            "tagged_offer" when contract.RewardId.Equals("tags_per_offer", StringComparison.OrdinalIgnoreCase) => "contracts.reward.compact.tags_per_offer",
            "tagged_offer" => "contracts.reward.compact.tagged_offers",
            "demand" => "contracts.reward.compact.demand",
            "customer_weight_bonus" => "contracts.reward.compact.customer_weight_bonus",
            "combination_probability_transfer" => "contracts.reward.compact.combination_probability_transfer",
            _ => "contracts.reward.compact.generic"
        };
        return I18n.Get(key, new
        {
            group = services.Contracts.GetGroupDisplayName(contract.GroupId),
            value = contract.RewardValue,
            duration = contract.RewardValue
        });
    }

    /// <summary>
    /// Offered contracts show their full duration, failed ones 0, and others the days left
    /// including today: deadline day 100 on total day 97 gives 100 - 97 + 1 = 4.
    /// </summary>
    private static int GetRemainingDays(ContractState contract)
    {
        if (contract.Status.Equals("Offered", StringComparison.OrdinalIgnoreCase))
            return Math.Clamp(contract.DurationDays, 0, 9);
        if (contract.Status.Equals("Failed", StringComparison.OrdinalIgnoreCase))
            return 0;
        return Math.Clamp(contract.DeadlineDay - Game1.Date.TotalDays + 1, 0, 9);
    }

    /// <summary>
    /// Lower-casing makes the match case-insensitive. Failed contracts use the "expired" label, and
    /// any unrecognised status is labelled as offered.
    /// </summary>
    private static string GetStatusKey(string status) => status.ToLowerInvariant() switch
    {
        "active" => "contracts.status.active",
        "completed" => "contracts.status.completed",
        "failed" => "contracts.status.expired",
        _ => "contracts.status.offered"
    };

    /// <summary>
    /// Active contracts and unrecognised statuses use the ordinary card text colour.
    /// </summary>
    private static Color GetStatusColor(string status) => status.ToLowerInvariant() switch
    {
        "offered" => AvailableStatusColor,
        "completed" or "failed" => FinishedStatusColor,
        _ => CardTextColor
    };

    /// <summary>
    /// When the item resolves, it takes the business license with the lowest IconFrameIndex that
    /// has a category name parsing case-insensitively to the item's category, and clamps negative
    /// frames to 0. Otherwise it falls back to a mapping by contract group.
    /// </summary>
    private int GetTypeIconIndex(ContractState contract)
    {
        if (services.Store.TryResolveStockItemDef(contract.ItemId, out var item) && item is not null)
        {
            var category = services.Store.GetBusinessLicenses()
                .OrderBy(candidate => candidate.IconFrameIndex)
                .FirstOrDefault(candidate => candidate.Categories.Any(categoryName =>
                    Enum.TryParse<CosItemCategory>(categoryName, true, out var parsed) && parsed == item.Category));
            if (category is not null)
                return Math.Max(0, category.IconFrameIndex);
        }

        return GetFallbackTypeIconIndex(contract.GroupId);
    }

    /// <summary>
    /// Frame 9 is not used by this mapping, and any unlisted group uses frame 0.
    /// </summary>
    private static int GetFallbackTypeIconIndex(string groupId) => groupId.ToLowerInvariant() switch
    {
        "vegetable" => 1,
        "fruit" => 2,
        "fish" or "smoked_fish" => 3,
        "food" or "animal_product" => 4,
        "flower" => 5,
        "mineral" or "artifact" => 6,
        "weapon" => 7,
        "jelly" or "juice" or "honey" or "wine" or "dried_fruit" or "dried_mushroom" or "pickles" or "aged_roe" or "roe" or "artisan_other" => 8,
        "book" => 10,
        "clothing" => 11,
        "forage" => 12,
        "special_goods" => 13,
        _ => 0
    };

    /// <summary>
    /// The texture holds two frames side by side: the left half is the normal state and the right
    /// half the active state.
    /// </summary>
    private void DrawTwoStateTexture(SpriteBatch b, Texture2D texture, Rectangle destination, bool active)
    {
        var width = texture.Width / 2;
        var animatedDestination = UiMotion.AnimateBounds(this, destination, active, UiMotion.DefaultHoverScale, UiMotion.DefaultPressedScale);
        b.Draw(texture, animatedDestination, new Rectangle(active ? width : 0, 0, width, texture.Height), Color.White);
    }

    private static void DrawFittedCenteredText(SpriteBatch b, string text, Rectangle bounds, Color color, float maxScale, float minScale) =>
        UiText.DrawBounded(b, Game1.smallFont, text, bounds, color, maxScale, minScale, UiTextAlignment.Center, UiTextVerticalAlignment.Center, 1, true);

    /// <summary>
    /// Line count grows with height at one line per 20 screen pixels, minimum one. The 11-pixel
    /// reward and objective areas are 44 pixels tall, so they allow two lines.
    /// </summary>
    private static void DrawWrappedFittedText(SpriteBatch b, string text, Rectangle bounds, Color color, float maxScale, float minScale) =>
        UiText.DrawBounded(b, Game1.smallFont, text, bounds, color, maxScale, minScale, UiTextAlignment.Left, UiTextVerticalAlignment.Center, Math.Max(1, bounds.Height / 20), true);

    /// <summary>
    /// The arithmetic matches ScaleLocal; only the rectangle serving as origin differs, which is
    /// the page root here.
    /// </summary>
    private static Rectangle Scale(Rectangle rootBounds, Rectangle source) => new(
        rootBounds.X + (source.X * PixelScale),
        rootBounds.Y + (source.Y * PixelScale),
        source.Width * PixelScale,
        source.Height * PixelScale);

    private static Rectangle ScaleLocal(Rectangle parent, Rectangle source) => new(
        parent.X + (source.X * PixelScale),
        parent.Y + (source.Y * PixelScale),
        source.Width * PixelScale,
        source.Height * PixelScale);

    /// <summary>
    /// Turns inclusive pixel edges into a Rectangle by adding one to each span, so a single-column
    /// area such as 13..13 has width 1.
    /// </summary>
    private static Rectangle FromInclusive(int left, int top, int right, int bottom) =>
        new(left, top, right - left + 1, bottom - top + 1);
}
