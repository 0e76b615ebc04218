/*
 * Runs the management terminal's staff-contract screen. It merges hireable candidates and employee
 * states into one sorted card list, pages through it three cards at a time, and keeps a draft
 * contract (role, salary, days) for the selected card. It sends that draft to the employee service
 * to sign a new hire or renew an existing one. Every hit area is stored in background-texture
 * pixels and turned into screen rectangles by RebuildBounds, which both the click handler and draw
 * call first. While choosingStore is set, the store-picking modal takes every click and is drawn
 * over everything else.
 */
using CommercializationOfStardewValley.Models;
using CommercializationOfStardewValley.Services;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewValley;
using StardewValley.Menus;

namespace CommercializationOfStardewValley.UI;

public sealed class EmployeeMenu : IClickableMenu
{
    /// <summary>
    /// Every texture pixel becomes a 4x4 block on screen, so a 16-pixel-wide area in the art is 64
    /// screen pixels wide.
    /// </summary>
    private const int PixelScale = 4;
    /// <summary>
    /// Page p shows the cards at list positions 3p, 3p+1 and 3p+2.
    /// </summary>
    private const int CardsPerPage = 3;
    /// <summary>
    /// Where the background's top-left corner sits inside the frame texture, in texture pixels. At
    /// scale 4 the background starts 192 screen pixels right of and 212 below the frame's corner.
    /// </summary>
    private static readonly Point BackgroundOffset = new(48, 53);
    /// <summary>
    /// These areas are in background-texture pixels with inclusive right and bottom edges. For
    /// example, CloseArea spans 249 to 264, which gives a width of 16.
    /// </summary>
    private static readonly Rectangle CloseArea = FromInclusive(249, 6, 264, 21);
    private static readonly Rectangle BackArea = FromInclusive(7, 5, 22, 20);
    private static readonly Rectangle CardPrevArea = FromInclusive(21, 42, 27, 50);
    private static readonly Rectangle CardNextArea = FromInclusive(182, 41, 188, 49);
    /// <summary>
    /// These describe only slot 0. GetCardArea and GetBubbleArea shift them right for slots 1 and
    /// 2.
    /// </summary>
    private static readonly Rectangle FirstCardArea = FromInclusive(21, 53, 73, 147);
    private static readonly Rectangle FirstBubbleArea = FromInclusive(22, 141, 74, 173);
    /// <summary>
    /// Unlike the areas above, these are in card-texture pixels. ScaleLocal maps them
    /// proportionally into the card's drawn bounds, which can be animated.
    /// </summary>
    private static readonly Rectangle AvatarLocalArea = FromInclusive(20, 49, 35, 64);
    private static readonly Rectangle NameLocalArea = FromInclusive(19, 65, 38, 71);
    private static readonly Rectangle RoleLocalArea = FromInclusive(13, 75, 43, 84);
    private static readonly Rectangle ActionButtonArea = FromInclusive(198, 131, 251, 159);
    private static readonly Rectangle BubbleTextLocalArea = FromInclusive(3, 7, 49, 29);
    /// <summary>
    /// Three panel rows, each with a value box between a left and a right arrow: the first row is
    /// the role, the second the salary, the third the contract days.
    /// </summary>
    private static readonly Rectangle FirstValueArea = FromInclusive(231, 66, 255, 75);
    private static readonly Rectangle FirstLeftOptionArea = FromInclusive(224, 66, 230, 74);
    private static readonly Rectangle FirstRightOptionArea = FromInclusive(256, 66, 262, 74);
    private static readonly Rectangle SecondValueArea = FromInclusive(233, 89, 257, 98);
    private static readonly Rectangle SecondLeftOptionArea = FromInclusive(226, 89, 232, 97);
    private static readonly Rectangle SecondRightOptionArea = FromInclusive(258, 89, 264, 97);
    private static readonly Rectangle ThirdValueArea = FromInclusive(233, 112, 257, 121);
    private static readonly Rectangle ThirdLeftOptionArea = FromInclusive(226, 112, 232, 120);
    private static readonly Rectangle ThirdRightOptionArea = FromInclusive(258, 113, 264, 121);

    private readonly ServiceHub services;
    private readonly Rectangle viewport;
    private readonly Texture2D frameTexture;
    private readonly Texture2D backgroundTexture;
    private readonly Texture2D cardTexture;
    private readonly Texture2D cardHoverTexture;
    private readonly Texture2D leftButtonTexture;
    private readonly Texture2D signButtonTexture;
    private readonly Texture2D renewButtonTexture;
    private readonly Texture2D bubbleTexture;
    private readonly Texture2D closeButtonTexture;
    private readonly Texture2D backButtonTexture;
    private readonly CosNpcPortraitCache portraitCache;
    /// <summary>
    /// Rebuilt by RebuildBounds with one entry per card shown on the current page. CardIndex points
    /// into the list that GetCards returned during that rebuild.
    /// </summary>
    private readonly List<CardBounds> visibleCardBounds = new();
    /// <summary>
    /// Screen-space hit rectangles, recomputed on every click and every draw so they follow the
    /// current UI viewport.
    /// </summary>
    private Rectangle closeBounds;
    private Rectangle backBounds;
    private Rectangle cardPrevBounds;
    private Rectangle cardNextBounds;
    private Rectangle actionButtonBounds;
    private int cardPage;
    /// <summary>
    /// The selection is held as a candidate id, compared case-insensitively, rather than as a list
    /// index, so it survives when the list is re-sorted. An empty string means no selection.
    /// </summary>
    private string selectedCandidateId = "";
    /// <summary>
    /// Draft contract values. They are shown in the panel and passed to SignOrRenewEmployee. These
    /// defaults match the reset in SelectFirstVisibleCard for an empty list.
    /// </summary>
    private string selectedRole = "restocker";
    private int salary;
    private int days = 7;
    /// <summary>
    /// The card with this id shows feedbackKey in its bubble until Game1.ticks reaches
    /// feedbackUntilTick. Each sign attempt sets this 240 ticks ahead.
    /// </summary>
    private string feedbackCandidateId = "";
    private string feedbackKey = "";
    private int feedbackUntilTick;
    /// <summary>
    /// While true, the store modal is open for the candidate in pendingStoreChoiceCandidateId.
    /// </summary>
    private bool choosingStore;
    private string pendingStoreChoiceCandidateId = "";
    /// <summary>
    /// Set when the action button is pressed on an active employee, which unlocks the option arrows
    /// for a renewal. SelectCard and a successful signing clear it.
    /// </summary>
    private bool editingRenewal;

    public EmployeeMenu(ServiceHub services)
        : base(0, 0, Game1.uiViewport.Width, Game1.uiViewport.Height, true)
    {
        this.services = services;
        // Captured once and used only for the dimming overlays. The frame layout reads
        // Game1.uiViewport live instead.
        viewport = new Rectangle(0, 0, Game1.uiViewport.Width, Game1.uiViewport.Height);
        frameTexture = LocalizedUiTexture.Load(services, "assets/ui/terminal/frame.png");
        backgroundTexture = LocalizedUiTexture.Load(services, "assets/ui/terminal/employee_background.png");
        cardTexture = LocalizedUiTexture.Load(services, "assets/ui/terminal/employee_card.png");
        cardHoverTexture = LocalizedUiTexture.Load(services, "assets/ui/terminal/employee_card_hover.png");
        leftButtonTexture = LocalizedUiTexture.Load(services, "assets/ui/terminal/employee_button_left.png");
        signButtonTexture = LocalizedUiTexture.Load(services, "assets/ui/terminal/employee_sign_button.png");
        renewButtonTexture = LocalizedUiTexture.Load(services, "assets/ui/terminal/employee_renew_button.png");
        bubbleTexture = LocalizedUiTexture.Load(services, "assets/ui/terminal/employee_bubble.png");
        closeButtonTexture = LocalizedUiTexture.Load(services, "assets/ui/terminal/close_button.png");
        backButtonTexture = LocalizedUiTexture.Load(services, "assets/ui/terminal/back_button.png");
        portraitCache = new CosNpcPortraitCache(services);
        // The selection must exist before the first draw so that the panel has draft values to
        // show.
        SelectFirstVisibleCard();
        RebuildBounds();
    }

    /// <summary>
    /// Checks run in priority order, and the first hit wins: store modal, close, back, page arrows,
    /// cards, option arrows, then the action button. Bounds are rebuilt first so hit tests use the
    /// current layout.
    /// </summary>
    public override void receiveLeftClick(int x, int y, bool playSound = true)
    {
        RebuildBounds();
        var cards = GetCards();
        if (choosingStore)
        {
            // While the modal is open, no other control reacts; a click outside the store choices
            // cancels the modal.
            HandleStoreChoiceClick(x, y, cards);
            return;
        }

        if (closeBounds.Contains(x, y))
        {
            if (playSound)
            {
                Game1.playSound("bigDeSelect");
            }

            Game1.activeClickableMenu = null;
            return;
        }

        if (backBounds.Contains(x, y))
        {
            if (playSound)
            {
                Game1.playSound("shwip");
            }

            Game1.activeClickableMenu = new ManagementTerminalDesktopMenu(services);
            return;
        }

        if (cardPrevBounds.Contains(x, y))
        {
            ChangeCardPage(-1);
            return;
        }

        if (cardNextBounds.Contains(x, y))
        {
            ChangeCardPage(1);
            return;
        }

        // cards[slot.CardIndex] relies on the list returned a few lines above matching the one
        // RebuildBounds just used.
        foreach (var slot in visibleCardBounds)
        {
            if (slot.Bounds.Contains(x, y))
            {
                var card = cards[slot.CardIndex];
                SelectCard(card);
                Game1.playSound("smallSelect");
                return;
            }
        }

        // The option arrows and the action button apply only to a selected card, so with an empty
        // list these clicks do nothing.
        var selected = GetSelectedCard(cards);
        if (selected is null)
        {
            return;
        }

        if (TryHandleOptionClick(x, y, selected))
        {
            return;
        }

        // The button's hit area is tested whenever a card is selected, even when the panel does
        // not draw the button. In that case SignSelectedCard shows the failure bubble.
        if (actionButtonBounds.Contains(x, y))
        {
            // For an active employee, the first click only enters renewal mode. The next click,
            // with editingRenewal set, falls through and signs.
            if (IsActiveEmployee(selected) && !editingRenewal)
            {
                BeginRenewal(selected);
                return;
            }

            SignSelectedCard(selected);
        }
    }

    public override void draw(SpriteBatch b)
    {
        RebuildBounds();
        var cards = GetCards();
        // If the selected id is no longer in the list, for example after a contract ends,
        // selection falls back to the first card.
        EnsureSelection(cards);

        // Dims the whole screen behind the terminal at 72% black.
        b.Draw(Game1.staminaRect, viewport, Color.Black * 0.72f);

        var frameDestination = GetFrameDestination();
        var backgroundDestination = GetBackgroundDestination(frameDestination);
        var mouse = Game1.getMousePosition(true);

        b.Draw(backgroundTexture, backgroundDestination, Color.White);
        // The frame is drawn after the background so its border overlaps the background's edges.
        b.Draw(frameTexture, frameDestination, Color.White);
        DrawCardPageButtons(b, backgroundDestination, mouse, cards.Count);
        DrawCards(b, backgroundDestination, mouse, cards);
        DrawContractPanel(b, backgroundDestination, mouse, cards);
        DrawTwoStateTexture(b, backButtonTexture, backBounds, backBounds.Contains(mouse), SpriteEffects.None);
        DrawTwoStateTexture(b, closeButtonTexture, closeBounds, closeBounds.Contains(mouse), SpriteEffects.None);
        TerminalTooltip.Queue(services, backBounds, "terminal.tooltip.back.title", "terminal.tooltip.back.description");
        TerminalTooltip.Queue(services, closeBounds, "terminal.tooltip.close.title", "terminal.tooltip.close.description");

        // The modal is drawn after everything except the cursor so it covers the cards and panel.
        if (choosingStore)
        {
            DrawStoreChoiceModal(b, cards, mouse);
        }

        drawMouse(b);
    }

    /// <summary>
    /// Builds the screen bounds for the fixed buttons and for each card slot on the current page.
    /// The loop stops at the end of the list, so with 7 cards page 2 gets only one slot (start 6).
    /// </summary>
    private void RebuildBounds()
    {
        visibleCardBounds.Clear();
        var background = GetBackgroundDestination(GetFrameDestination());
        closeBounds = ScaleFromBackground(background, CloseArea);
        backBounds = ScaleFromBackground(background, BackArea);
        cardPrevBounds = ScaleFromBackground(background, CardPrevArea);
        cardNextBounds = ScaleFromBackground(background, CardNextArea);
        actionButtonBounds = ScaleFromBackground(background, ActionButtonArea);

        var cards = GetCards();
        var start = cardPage * CardsPerPage;
        for (var slot = 0; slot < CardsPerPage && start + slot < cards.Count; slot++)
        {
            var rawArea = GetCardArea(slot);
            var rawBubbleArea = GetBubbleArea(slot);
            visibleCardBounds.Add(new CardBounds(
                start + slot,
                ScaleFromBackground(background, rawArea),
                ScaleFromBackground(background, rawBubbleArea)));
        }
    }

    /// <summary>
    /// Both page arrows are always drawn. ChangeCardPage clamps the page, so clicking past either
    /// end does nothing.
    /// </summary>
    private void DrawCardPageButtons(SpriteBatch b, Rectangle background, Point mouse, int cardCount)
    {
        DrawArrowButton(b, background, CardPrevArea, mouse, false);
        DrawArrowButton(b, background, CardNextArea, mouse, true);
        TerminalTooltip.Queue(services, ScaleFromBackground(background, CardPrevArea), "terminal.tooltip.previous.title", "terminal.tooltip.previous.description");
        TerminalTooltip.Queue(services, ScaleFromBackground(background, CardNextArea), "terminal.tooltip.next.title", "terminal.tooltip.next.description");
    }

    /// <summary>
    /// Card content is drawn into the animated bounds so it grows and shrinks with the card. The
    /// bubble uses the unanimated BubbleBounds and stays in place.
    /// </summary>
    private void DrawCards(SpriteBatch b, Rectangle background, Point mouse, IReadOnlyList<StaffCard> cards)
    {
        foreach (var slot in visibleCardBounds)
        {
            var card = cards[slot.CardIndex];
            var selected = card.CandidateId.Equals(selectedCandidateId, StringComparison.OrdinalIgnoreCase);
            var hovered = slot.Bounds.Contains(mouse);
            var animatedCardBounds = UiMotion.AnimateBounds(this, slot.Bounds, hovered, 1.018f, 0.985f);
            // The highlight texture marks both the hovered card and the selected card.
            b.Draw(hovered || selected ? cardHoverTexture : cardTexture, animatedCardBounds, Color.White);
            DrawCardContent(b, animatedCardBounds, card);
            var bubbleKey = ResolveBubbleKey(card, hovered, slot, mouse);
            if (!string.IsNullOrWhiteSpace(bubbleKey))
            {
                DrawBubble(b, slot.BubbleBounds, bubbleKey);
            }
        }
    }

    private void DrawCardContent(SpriteBatch b, Rectangle cardDestination, StaffCard card)
    {
        var avatarBounds = ScaleLocalFromCard(cardDestination, AvatarLocalArea);
        // Only cards of kind "Npc" get a portrait, so other kinds leave the avatar area empty.
        var portrait = card.Kind.Equals("Npc", StringComparison.OrdinalIgnoreCase)
            ? portraitCache.GetPortrait(card.NpcName)
            : null;
        if (portrait is not null)
        {
            b.Draw(portrait, avatarBounds, Color.White);
        }

        DrawCenteredText(b, card.DisplayName, ScaleLocalFromCard(cardDestination, NameLocalArea), Game1.smallFont, new Color(110, 63, 47), 1.08f, 0.72f);

        // The role line appears only for active employees. Candidates that are not hired show just
        // a name.
        if (IsActiveEmployee(card))
        {
            DrawCenteredText(b, services.Employees.GetRoleName(card.Employee!.Role), ScaleLocalFromCard(cardDestination, RoleLocalArea), Game1.smallFont, new Color(145, 82, 54), 1.26f, 0.78f);
        }
    }

    /// <summary>
    /// Fills the three value rows for the selected card, and draws the arrows and the sign or renew
    /// button when they apply.
    /// </summary>
    private void DrawContractPanel(SpriteBatch b, Rectangle background, Point mouse, IReadOnlyList<StaffCard> cards)
    {
        var selected = GetSelectedCard(cards);
        if (selected is null)
        {
            return;
        }

        var active = IsActiveEmployee(selected);
        var canAdjust = CanAdjustContract(selected);
        // When adjustable, the panel shows the draft role. When not adjustable, an active employee
        // shows its stored role and any other card shows the "none" text.
        var roleText = canAdjust ? services.Employees.GetRoleName(selectedRole) : active ? services.Employees.GetRoleName(selected.Employee!.Role) : I18n.Get("employee.role.none");
        var salaryText = GetSalaryText(selected);
        var daysText = GetDaysText(selected);
        DrawBottomCenteredText(b, roleText, ScaleFromBackground(background, FirstValueArea), Game1.smallFont, new Color(146, 82, 50), 1.38f, 0.84f);
        DrawBottomCenteredText(b, salaryText, ScaleFromBackground(background, SecondValueArea), Game1.smallFont, new Color(146, 82, 50), 1.38f, 0.84f);
        DrawBottomCenteredText(b, daysText, ScaleFromBackground(background, ThirdValueArea), Game1.smallFont, new Color(146, 82, 50), 1.38f, 0.84f);

        if (canAdjust)
        {
            DrawOptionArrows(b, background, mouse, selected);
        }

        if (CanEditContract(selected))
        {
            var actionTexture = active ? renewButtonTexture : signButtonTexture;
            DrawTwoStateTexture(b, actionTexture, actionButtonBounds, actionButtonBounds.Contains(mouse), SpriteEffects.None);
            TerminalTooltip.Queue(services, actionButtonBounds, "terminal.tooltip.confirm.title", "terminal.tooltip.confirm.description");
        }
    }

    /// <summary>
    /// For pets, the role arrows are always drawn, the salary arrows never, and the days arrows
    /// only while the pet has no employee state.
    /// </summary>
    private void DrawOptionArrows(SpriteBatch b, Rectangle background, Point mouse, StaffCard selected)
    {
        var isPet = selected.Kind.Equals("Pet", StringComparison.OrdinalIgnoreCase);
        DrawArrowButton(b, background, FirstLeftOptionArea, mouse, false);
        DrawArrowButton(b, background, FirstRightOptionArea, mouse, true);
        TerminalTooltip.Queue(services, ScaleFromBackground(background, FirstLeftOptionArea), "terminal.tooltip.previous.title", "terminal.tooltip.previous.description");
        TerminalTooltip.Queue(services, ScaleFromBackground(background, FirstRightOptionArea), "terminal.tooltip.next.title", "terminal.tooltip.next.description");
        if (!isPet)
        {
            DrawArrowButton(b, background, SecondLeftOptionArea, mouse, false);
            DrawArrowButton(b, background, SecondRightOptionArea, mouse, true);
            TerminalTooltip.Queue(services, ScaleFromBackground(background, SecondLeftOptionArea), "terminal.tooltip.previous.title", "terminal.tooltip.previous.description");
            TerminalTooltip.Queue(services, ScaleFromBackground(background, SecondRightOptionArea), "terminal.tooltip.next.title", "terminal.tooltip.next.description");
        }
        if (!isPet || selected.Employee is null)
        {
            DrawArrowButton(b, background, ThirdLeftOptionArea, mouse, false);
            DrawArrowButton(b, background, ThirdRightOptionArea, mouse, true);
            TerminalTooltip.Queue(services, ScaleFromBackground(background, ThirdLeftOptionArea), "terminal.tooltip.previous.title", "terminal.tooltip.previous.description");
            TerminalTooltip.Queue(services, ScaleFromBackground(background, ThirdRightOptionArea), "terminal.tooltip.next.title", "terminal.tooltip.next.description");
        }
    }

    private void DrawBubble(SpriteBatch b, Rectangle bubbleBounds, string key)
    {
        b.Draw(bubbleTexture, bubbleBounds, Color.White);
        // The text box is placed by scaling BubbleTextLocalArea from bubble-texture pixels to the
        // bubble's drawn size. The text is then limited to two lines.
        var textArea = ScaleLocalFromBubble(bubbleBounds, BubbleTextLocalArea);
        UiText.DrawBounded(
            b,
            Game1.smallFont,
            I18n.Get(key),
            textArea,
            new Color(113, 61, 45),
            1.35f,
            0.58f,
            maxLines: 2);
    }

    /// <summary>
    /// Returns true when the click hit an option arrow, so receiveLeftClick stops there. Nothing is
    /// editable unless CanAdjustContract allows it.
    /// </summary>
    private bool TryHandleOptionClick(int x, int y, StaffCard selected)
    {
        if (!CanAdjustContract(selected))
        {
            return false;
        }

        var background = GetBackgroundDestination(GetFrameDestination());
        var isPet = selected.Kind.Equals("Pet", StringComparison.OrdinalIgnoreCase);
        if (ScaleFromBackground(background, FirstLeftOptionArea).Contains(x, y))
        {
            ChangeRole(-1, selected);
            return true;
        }

        if (ScaleFromBackground(background, FirstRightOptionArea).Contains(x, y))
        {
            ChangeRole(1, selected);
            return true;
        }

        if (!isPet && ScaleFromBackground(background, SecondLeftOptionArea).Contains(x, y))
        {
            var minimumSalary = EmployeeService.GetMinimumSalaryForRole(selected.Kind, selectedRole);
            // Salary moves in steps of 500 but never below the role's minimum. With a minimum of
            // 1000, a salary of 1200 drops to 1000, not 700.
            salary = Math.Max(minimumSalary, salary - 500);
            Game1.playSound("drumkit6");
            return true;
        }

        if (!isPet && ScaleFromBackground(background, SecondRightOptionArea).Contains(x, y))
        {
            // Neither the salary nor the days have an upper limit here.
            salary += 500;
            Game1.playSound("drumkit6");
            return true;
        }

        if (ScaleFromBackground(background, ThirdLeftOptionArea).Contains(x, y))
        {
            // Days never go below 1.
            days = Math.Max(1, days - 1);
            Game1.playSound("drumkit6");
            return true;
        }

        if (ScaleFromBackground(background, ThirdRightOptionArea).Contains(x, y))
        {
            days++;
            Game1.playSound("drumkit6");
            return true;
        }

        return false;
    }

    /// <summary>
    /// There are four outcomes: a non-editable card shows the failure bubble; an active employee
    /// renews at its current work location; a new hire opens the store modal when any store choices
    /// exist; otherwise the hire is signed with an empty location.
    /// </summary>
    private void SignSelectedCard(StaffCard selected)
    {
        if (!CanEditContract(selected))
        {
            // The failure is shown only through the card's bubble, for 240 ticks, plus the cancel
            // sound.
            feedbackCandidateId = selected.CandidateId;
            feedbackKey = "employee.ui.sign.failed";
            feedbackUntilTick = Game1.ticks + 240;
            Game1.playSound("cancel");
            return;
        }

        if (IsActiveEmployee(selected))
        {
            CompleteSignSelectedCard(selected, selected.Employee!.WorkLocationName);
            return;
        }

        var choices = services.Employees.GetContractStoreChoices();
        if (choices.Count > 0)
        {
            choosingStore = true;
            pendingStoreChoiceCandidateId = selected.CandidateId;
            Game1.playSound("shwip");
            return;
        }

        CompleteSignSelectedCard(selected, "");
    }

    /// <summary>
    /// Closes the store modal first, whether or not signing succeeds. Then it sends the draft to
    /// the service, which returns a message key either way.
    /// </summary>
    private void CompleteSignSelectedCard(StaffCard selected, string workLocationName)
    {
        choosingStore = false;
        pendingStoreChoiceCandidateId = "";
        if (services.Employees.SignOrRenewEmployee(selected.CandidateId, selectedRole, salary, days, workLocationName, out var messageKey))
        {
            Game1.addHUDMessage(new HUDMessage(I18n.Get(messageKey), HUDMessage.newQuest_type));
            feedbackCandidateId = selected.CandidateId;
            feedbackKey = messageKey;
            feedbackUntilTick = Game1.ticks + 240;
            Game1.playSound("newArtifact");
            editingRenewal = false;
            // After a success, the draft is reloaded from the stored employee so the panel shows
            // what was actually saved. The salary is clamped to at least 0 and the days to at
            // least 1.
            var refreshed = services.Employees.FindEmployeeByCandidateId(selected.CandidateId);
            if (refreshed is not null)
            {
                selectedRole = refreshed.Role;
                salary = Math.Max(0, refreshed.DailySalary);
                days = Math.Max(1, refreshed.ContractDays);
            }
        }
        else
        {
            feedbackCandidateId = selected.CandidateId;
            feedbackKey = messageKey;
            feedbackUntilTick = Game1.ticks + 240;
            Game1.playSound("cancel");
        }
    }

    /// <summary>
    /// Looks up the pending card again by id, because the list may have changed since the modal
    /// opened. If the card is gone or no store choices remain, the modal closes with the cancel
    /// sound.
    /// </summary>
    private void HandleStoreChoiceClick(int x, int y, IReadOnlyList<StaffCard> cards)
    {
        var selected = cards.FirstOrDefault(card => card.CandidateId.Equals(pendingStoreChoiceCandidateId, StringComparison.OrdinalIgnoreCase));
        var choices = services.Employees.GetContractStoreChoices();
        if (selected is null || choices.Count == 0)
        {
            choosingStore = false;
            pendingStoreChoiceCandidateId = "";
            Game1.playSound("cancel");
            return;
        }

        var choiceLayout = GetStoreChoiceLayout(choices);
        foreach (var slot in choiceLayout.Choices)
        {
            if (slot.Bounds.Contains(x, y))
            {
                CompleteSignSelectedCard(selected, slot.Choice.LocationName);
                return;
            }
        }

        // A click that hits no store choice also closes the modal, without signing.
        choosingStore = false;
        pendingStoreChoiceCandidateId = "";
        Game1.playSound("cancel");
    }

    private void DrawStoreChoiceModal(SpriteBatch b, IReadOnlyList<StaffCard> cards, Point mouse)
    {
        var selected = cards.FirstOrDefault(card => card.CandidateId.Equals(pendingStoreChoiceCandidateId, StringComparison.OrdinalIgnoreCase));
        var choices = services.Employees.GetContractStoreChoices();
        if (selected is null || choices.Count == 0)
        {
            return;
        }

        // The modal uses the same layout function as HandleStoreChoiceClick, so the drawn boxes
        // match the clickable ones.
        var layout = GetStoreChoiceLayout(choices);
        b.Draw(Game1.staminaRect, viewport, Color.Black * 0.45f);
        IClickableMenu.drawTextureBox(b, layout.Panel.X, layout.Panel.Y, layout.Panel.Width, layout.Panel.Height, Color.White);
        var titleBounds = new Rectangle(layout.Panel.X + 28, layout.Panel.Y + 20, layout.Panel.Width - 56, 44);
        DrawCenteredText(b, I18n.Get("employee.ui.choose_store"), titleBounds, Game1.dialogueFont, new Color(107, 58, 42), 0.90f, 0.72f);

        foreach (var slot in layout.Choices)
        {
            var hovered = slot.Bounds.Contains(mouse);
            IClickableMenu.drawTextureBox(b, slot.Bounds.X, slot.Bounds.Y, slot.Bounds.Width, slot.Bounds.Height, hovered ? Color.Wheat : Color.White);
            var label = GetStoreChoiceLabel(slot.Choice);
            DrawCenteredText(b, label, slot.Bounds, Game1.smallFont, new Color(92, 52, 39), 1f, 0.66f);
        }
    }

    /// <summary>
    /// Uses one column for up to 6 choices and two columns beyond that. With 8 choices: 2 columns
    /// and 4 rows, width 56+720+12 = 788, height 110+224+36 = 370. choiceCount is at least 1, so an
    /// empty list still gets a one-row panel.
    /// </summary>
    private StoreChoiceLayout GetStoreChoiceLayout(IReadOnlyList<EmployeeStoreChoice> choices)
    {
        var choiceCount = Math.Max(1, choices.Count);
        var columns = choiceCount > 6 ? 2 : 1;
        var rows = (int)MathF.Ceiling(choiceCount / (float)columns);
        var width = 56 + columns * 360 + (columns - 1) * 12;
        var height = 110 + rows * 56 + (rows - 1) * 12;
        // The panel is centered but kept at least 16 pixels from the top-left, and shrunk to the
        // viewport minus 32. The choice boxes are not shrunk with it.
        var panel = new Rectangle(
            Math.Max(16, (Game1.uiViewport.Width - width) / 2),
            Math.Max(16, (Game1.uiViewport.Height - height) / 2),
            Math.Min(width, Game1.uiViewport.Width - 32),
            Math.Min(height, Game1.uiViewport.Height - 32));

        var choiceBounds = new List<StoreChoiceBounds>();
        var left = panel.X + 28;
        // The choice boxes start 28 pixels inside the panel and a further 54 pixels down, below
        // the title. Each box is 360x56 with a 12-pixel gap, which gives the steps of 372 and 68.
        var top = panel.Y + 28 + 54;
        for (var index = 0; index < choices.Count; index++)
        {
            var column = index % columns;
            var row = index / columns;
            var bounds = new Rectangle(left + column * 372, top + row * 68, 360, 56);
            choiceBounds.Add(new StoreChoiceBounds(choices[index], bounds));
        }

        return new StoreChoiceLayout(panel, choiceBounds);
    }

    private string GetStoreChoiceLabel(EmployeeStoreChoice choice)
    {
        // The ordinal is clamped to 0..10 before building the text key, so 14 uses
        // store.ordinal.10. Any negative value means the store is unopened.
        var ordinal = choice.OpenedOrdinal >= 0
            ? I18n.Get($"store.ordinal.{Math.Clamp(choice.OpenedOrdinal, 0, 10)}")
            : I18n.Get("store.ordinal.unopened");
        return I18n.Get("employee.ui.store_choice", new { ordinal, name = choice.DisplayName });
    }

    /// <summary>
    /// Picks the bubble text in priority order: recent feedback, a salary warning, nothing when not
    /// hovered, unsigned, an occasional greeting, then a welfare level. An empty string means no
    /// bubble is drawn.
    /// </summary>
    private string ResolveBubbleKey(StaffCard card, bool hovered, CardBounds bounds, Point mouse)
    {
        if (card.CandidateId.Equals(feedbackCandidateId, StringComparison.OrdinalIgnoreCase) && Game1.ticks < feedbackUntilTick)
        {
            return feedbackKey;
        }

        var isSelected = card.CandidateId.Equals(selectedCandidateId, StringComparison.OrdinalIgnoreCase);
        // The salary warning can appear on the selected card while the mouse is over the panel's
        // salary box, even though the card itself is not hovered.
        if (isSelected && CanEditContract(card))
        {
            var salaryArea = GetSalaryValueArea();
            if (salaryArea.Contains(mouse) && IsBelowExpectedSalary(card))
            {
                // "salary_low" means the salary is at least the role minimum but below what the
                // employee expects. "salary_floor" means it is under the minimum itself.
                return salary >= EmployeeService.GetMinimumSalaryForRole(card.Kind, selectedRole)
                    ? "employee.ui.bubble.salary_low"
                    : "employee.ui.bubble.salary_floor";
            }
        }

        if (!hovered)
        {
            return "";
        }

        if (card.Employee is null)
        {
            return "employee.ui.bubble.unsigned";
        }

        // The tick count changes bucket every 240 ticks. Adding the id hash staggers the cards, so
        // each card shows a greeting in one bucket out of every 7. The two greeting texts
        // alternate by bucket parity.
        if ((Game1.ticks / 240 + StableHash(card.CandidateId)) % 7 == 0)
        {
            return Game1.ticks / 240 % 2 == 0 ? "employee.ui.bubble.greeting_1" : "employee.ui.bubble.greeting_2";
        }

        // Welfare 2 or more, exactly 1, and anything below 1 each map to their own text.
        var welfare = services.Employees.GetEmployeeWelfareLevelForUi(card.Employee);
        if (welfare >= 2)
        {
            return "employee.ui.bubble.welfare_2";
        }

        return welfare >= 1 ? "employee.ui.bubble.welfare_1" : "employee.ui.bubble.welfare_0";
    }

    private Rectangle GetSalaryValueArea()
    {
        var background = GetBackgroundDestination(GetFrameDestination());
        return ScaleFromBackground(background, SecondValueArea);
    }

    /// <summary>
    /// Pets never trigger the warning. The expected salary comes from the employee state, or else
    /// from the candidate's default for the draft role. When it is 0 or less, there is no warning.
    /// </summary>
    private bool IsBelowExpectedSalary(StaffCard card)
    {
        if (card.Kind.Equals("Pet", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var expected = card.Employee?.ExpectedSalary
            ?? (card.Candidate is null ? 0 : services.Employees.GetDefaultSalary(card.Candidate, selectedRole));
        return expected > 0 && salary < expected;
    }

    /// <summary>
    /// Cycles through the roles with wrap-around. With 3 roles, index 0 and delta -1 give (0 - 1 +
    /// 3) % 3 = 2. A role not found in the list counts as index 0.
    /// </summary>
    private void ChangeRole(int delta, StaffCard selected)
    {
        var roles = GetRoles(selected);
        var index = Array.FindIndex(roles, role => role.Equals(selectedRole, StringComparison.OrdinalIgnoreCase));
        if (index < 0)
        {
            index = 0;
        }

        selectedRole = roles[(index + delta + roles.Length) % roles.Length];
        // Raises the salary to the new role's minimum if needed, but never lowers it.
        salary = Math.Max(EmployeeService.GetMinimumSalaryForRole(selected.Kind, selectedRole), salary);
        Game1.playSound("drumkit6");
    }

    /// <summary>
    /// The last page is (count - 1) / 3, so 7 cards give page 2 and an empty list gives page 0. At
    /// either end the click is silent, and the selection and draft stay as they are.
    /// </summary>
    private void ChangeCardPage(int delta)
    {
        var cards = GetCards();
        var maxPage = Math.Max(0, (cards.Count - 1) / CardsPerPage);
        var nextPage = Math.Clamp(cardPage + delta, 0, maxPage);
        if (nextPage == cardPage)
        {
            return;
        }

        cardPage = nextPage;
        Game1.playSound("shwip");
        // Turning the page discards the current draft by selecting the first card on the new page.
        SelectFirstVisibleCard();
        RebuildBounds();
    }

    private void SelectFirstVisibleCard()
    {
        var cards = GetCards();
        if (cards.Count == 0)
        {
            selectedCandidateId = "";
            selectedRole = "restocker";
            salary = 0;
            days = 7;
            return;
        }

        // Math.Min keeps the index inside the list if the page starts past its end.
        var first = Math.Min(cardPage * CardsPerPage, cards.Count - 1);
        SelectCard(cards[first]);
    }

    /// <summary>
    /// Resets the draft from the card. Pets get role pet_manager, salary 0 and 1 day. Active
    /// employees get their stored role, their salary raised to at least the role minimum, and at
    /// least 1 day. New hires get the first unlocked role, its minimum salary and 7 days. The
    /// new-hire case needs GetRoles to return at least one role.
    /// </summary>
    private void SelectCard(StaffCard card)
    {
        selectedCandidateId = card.CandidateId;
        editingRenewal = false;
        var active = IsActiveEmployee(card);
        selectedRole = active ? card.Employee!.Role : GetRoles(card)[0];
        salary = card.Kind.Equals("Pet", StringComparison.OrdinalIgnoreCase)
            ? 0
            : active
                ? Math.Max(EmployeeService.GetMinimumSalaryForRole(card.Kind, selectedRole), card.Employee!.DailySalary)
                : EmployeeService.GetMinimumSalaryForRole(card.Kind, selectedRole);
        days = card.Kind.Equals("Pet", StringComparison.OrdinalIgnoreCase) ? 1 : active ? Math.Max(1, card.Employee!.ContractDays) : 7;
    }

    private void EnsureSelection(IReadOnlyList<StaffCard> cards)
    {
        if (cards.Count == 0)
        {
            return;
        }

        if (GetSelectedCard(cards) is not null)
        {
            return;
        }

        SelectCard(cards[0]);
    }

    private StaffCard? GetSelectedCard(IReadOnlyList<StaffCard> cards)
    {
        return cards.FirstOrDefault(card => card.CandidateId.Equals(selectedCandidateId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Builds the card list from scratch on each call. Each candidate is paired with an employee
    /// state that has the same id, case-insensitively. Visible employees that have no candidate
    /// entry are then added with a null Candidate.
    /// </summary>
    private IReadOnlyList<StaffCard> GetCards()
    {
        var result = new List<StaffCard>();
        var employees = services.Employees.GetEmployeesForMenu();
        foreach (var candidate in services.Employees.GetHireableCandidates())
        {
            var employee = employees.FirstOrDefault(state => state.CandidateId.Equals(candidate.Id, StringComparison.OrdinalIgnoreCase));
            var displayName = services.Employees.GetDisplayNameForUi(candidate.Kind, candidate.NpcName, candidate.DisplayName);
            result.Add(new StaffCard(candidate.Id, candidate.Kind, candidate.NpcName, displayName, candidate, employee));
        }

        foreach (var employee in employees)
        {
            if (!services.Employees.IsEmployeeContractVisibleForUi(employee)
                || result.Any(card => card.CandidateId.Equals(employee.CandidateId, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            var displayName = services.Employees.GetDisplayNameForUi(employee.Kind, employee.NpcName, employee.DisplayName);
            result.Add(new StaffCard(employee.CandidateId, employee.Kind, employee.NpcName, displayName, null, employee));
        }

        // Active employees come first, then everyone else, each group sorted by display name in
        // the current culture.
        return result
            .OrderBy(card => IsActiveEmployee(card) ? 0 : 1)
            .ThenBy(card => card.DisplayName, StringComparer.CurrentCulture)
            .ToList();
    }

    /// <summary>
    /// Pets can only hold pet_manager. Every other kind gets the roles the review service reports
    /// as unlocked.
    /// </summary>
    private string[] GetRoles(StaffCard selected)
    {
        if (selected.Kind.Equals("Pet", StringComparison.OrdinalIgnoreCase))
        {
            return ["pet_manager"];
        }

        return services.Reviews.GetUnlockedEmployeeRoles(true).ToArray();
    }

    /// <summary>
    /// Shows "0" for non-editable cards, and a cat or dog label for pets, chosen by the player's
    /// pet type. Otherwise it shows the draft salary when adjustable, or the stored salary floored
    /// at 0.
    /// </summary>
    private string GetSalaryText(StaffCard selected)
    {
        if (!CanEditContract(selected))
        {
            return "0";
        }

        if (selected.Kind.Equals("Pet", StringComparison.OrdinalIgnoreCase))
        {
            return Game1.player.whichPetType.Equals("Cat", StringComparison.OrdinalIgnoreCase) ? I18n.Get("employee.salary.cat") : I18n.Get("employee.salary.dog");
        }

        return CanAdjustContract(selected) ? salary.ToString() : Math.Max(0, selected.Employee?.DailySalary ?? 0).ToString();
    }

    /// <summary>
    /// Follows the same rules as the salary text, except that pets always show 1 and the stored
    /// days are floored at 1.
    /// </summary>
    private string GetDaysText(StaffCard selected)
    {
        if (!CanEditContract(selected))
        {
            return "0";
        }

        if (selected.Kind.Equals("Pet", StringComparison.OrdinalIgnoreCase))
        {
            return "1";
        }

        return CanAdjustContract(selected) ? days.ToString() : Math.Max(1, selected.Employee?.ContractDays ?? 1).ToString();
    }

    /// <summary>
    /// An employee state whose contract is not visible to the UI does not count as active.
    /// </summary>
    private bool IsActiveEmployee(StaffCard card)
    {
        return card.Employee is not null && services.Employees.IsEmployeeContractVisibleForUi(card.Employee);
    }

    /// <summary>
    /// This is false only for a card whose employee state is not visible to the UI and whose
    /// candidate has no open contract offer.
    /// </summary>
    private bool CanEditContract(StaffCard card)
    {
        return card.Candidate?.ContractOffered == true || IsActiveEmployee(card) || card.Employee is null;
    }

    /// <summary>
    /// New hires can always be adjusted. Active employees can be adjusted only after BeginRenewal
    /// has set editingRenewal.
    /// </summary>
    private bool CanAdjustContract(StaffCard card)
    {
        return CanEditContract(card) && (!IsActiveEmployee(card) || editingRenewal);
    }

    /// <summary>
    /// Starts the renewal draft from the stored role and salary, with the salary raised to the role
    /// minimum if needed. The days reset to 7 (1 for pets) instead of the stored contract length.
    /// </summary>
    private void BeginRenewal(StaffCard card)
    {
        if (!IsActiveEmployee(card))
        {
            return;
        }

        editingRenewal = true;
        selectedRole = card.Employee!.Role;
        salary = card.Kind.Equals("Pet", StringComparison.OrdinalIgnoreCase)
            ? 0
            : Math.Max(EmployeeService.GetMinimumSalaryForRole(card.Kind, selectedRole), card.Employee.DailySalary);
        days = card.Kind.Equals("Pet", StringComparison.OrdinalIgnoreCase) ? 1 : 7;
        Game1.playSound("shwip");
    }

    /// <summary>
    /// Centers the frame texture at 4x scale. A frame 270 pixels wide becomes 1080 screen pixels
    /// wide, offset by half the leftover viewport width.
    /// </summary>
    private Rectangle GetFrameDestination()
    {
        var width = frameTexture.Width * PixelScale;
        var height = frameTexture.Height * PixelScale;
        return new Rectangle((Game1.uiViewport.Width - width) / 2, (Game1.uiViewport.Height - height) / 2, width, height);
    }

    private Rectangle GetBackgroundDestination(Rectangle frame)
    {
        return new Rectangle(
            frame.X + BackgroundOffset.X * PixelScale,
            frame.Y + BackgroundOffset.Y * PixelScale,
            backgroundTexture.Width * PixelScale,
            backgroundTexture.Height * PixelScale);
    }

    /// <summary>
    /// Maps background-texture pixels to the screen. CloseArea (249, 6, 16x16) becomes
    /// background.X+996, background.Y+24, 64x64.
    /// </summary>
    private Rectangle ScaleFromBackground(Rectangle background, Rectangle source)
    {
        return new Rectangle(
            background.X + source.X * PixelScale,
            background.Y + source.Y * PixelScale,
            source.Width * PixelScale,
            source.Height * PixelScale);
    }

    private Rectangle ScaleLocalFromCard(Rectangle cardDestination, Rectangle local)
    {
        return ScaleLocal(cardDestination, local, cardTexture.Width, cardTexture.Height);
    }

    private Rectangle ScaleLocalFromBubble(Rectangle bubbleDestination, Rectangle local)
    {
        return ScaleLocal(bubbleDestination, local, bubbleTexture.Width, bubbleTexture.Height);
    }

    private void DrawArrowButton(SpriteBatch b, Rectangle background, Rectangle rawRect, Point mouse, bool flipHorizontal)
    {
        var destination = ScaleFromBackground(background, rawRect);
        var hovered = destination.Contains(mouse);
        DrawTwoStateTexture(b, leftButtonTexture, destination, hovered, flipHorizontal ? SpriteEffects.FlipHorizontally : SpriteEffects.None);
    }

    /// <summary>
    /// Button textures hold two frames side by side, normal on the left and hovered on the right. A
    /// 32-pixel-wide texture draws a 16-wide slice starting at x 0 or at x 16.
    /// </summary>
    private void DrawTwoStateTexture(SpriteBatch b, Texture2D texture, Rectangle destination, bool hovered, SpriteEffects effects)
    {
        var halfWidth = texture.Width / 2;
        var sourceRect = new Rectangle(hovered ? halfWidth : 0, 0, halfWidth, texture.Height);
        var animatedDestination = UiMotion.AnimateBounds(this, destination, hovered, UiMotion.DefaultHoverScale, UiMotion.DefaultPressedScale);
        b.Draw(texture, animatedDestination, sourceRect, Color.White, 0f, Vector2.Zero, effects, 1f);
    }

    private void DrawCenteredText(SpriteBatch b, string text, Rectangle destination, SpriteFont font, Color color, float baseScale, float minScale)
    {
        UiText.DrawBounded(b, font, text, destination, color, baseScale, minScale);
    }

    private void DrawBottomCenteredText(SpriteBatch b, string text, Rectangle destination, SpriteFont font, Color color, float baseScale, float minScale)
    {
        UiText.DrawBounded(b, font, text, destination, color, baseScale, minScale, vertical: UiTextVerticalAlignment.Bottom);
    }

    private Rectangle GetCardArea(int slot)
    {
        // Cards are 53 pixels wide with a 4-pixel gap, so slot 1 starts at 21 + 57 = 78 and slot 2
        // at 135.
        return OffsetRaw(FirstCardArea, slot * (FirstCardArea.Width + 4), 0);
    }

    private Rectangle GetBubbleArea(int slot)
    {
        // Bubbles are 53 pixels wide with a 5-pixel gap, so slot 1 starts at 22 + 58 = 80.
        return OffsetRaw(FirstBubbleArea, slot * (FirstBubbleArea.Width + 5), 0);
    }

    /// <summary>
    /// Scales a local area by the ratio of the drawn size to the texture size, so it follows the
    /// animated card scale. Sizes are rounded but kept at least 1 pixel, so a thin area does not
    /// vanish.
    /// </summary>
    private static Rectangle ScaleLocal(Rectangle destination, Rectangle local, int sourceWidth, int sourceHeight)
    {
        var xScale = destination.Width / (float)sourceWidth;
        var yScale = destination.Height / (float)sourceHeight;
        return new Rectangle(
            destination.X + (int)MathF.Round(local.X * xScale),
            destination.Y + (int)MathF.Round(local.Y * yScale),
            Math.Max(1, (int)MathF.Round(local.Width * xScale)),
            Math.Max(1, (int)MathF.Round(local.Height * yScale)));
    }

    private static Rectangle OffsetRaw(Rectangle rect, int x, int y)
    {
        return new Rectangle(rect.X + x, rect.Y + y, rect.Width, rect.Height);
    }

    /// <summary>
    /// Resizes a rectangle around its center: 100x50 at 1.1 becomes 110x55 with the same center
    /// point.
    /// </summary>
    private static Rectangle ScaleAroundCenter(Rectangle rectangle, float scale)
    {
        var width = (int)MathF.Round(rectangle.Width * scale);
        var height = (int)MathF.Round(rectangle.Height * scale);
        return new Rectangle(rectangle.Center.X - width / 2, rectangle.Center.Y - height / 2, width, height);
    }

    /// <summary>
    /// Turns inclusive edges into a width and height, so a span from 7 to 22 gives 16.
    /// </summary>
    private static Rectangle FromInclusive(int left, int top, int right, int bottom)
    {
        return new Rectangle(left, top, right - left + 1, bottom - top + 1);
    }

    /// <summary>
    /// Gives the same result for an id on every run and in any letter case, because characters are
    /// upper-cased. Masking off the sign bit keeps the result non-negative.
    /// </summary>
    private static int StableHash(string text)
    {
        unchecked
        {
            var hash = 23;
            foreach (var ch in text)
            {
                hash = hash * 31 + char.ToUpperInvariant(ch);
            }

            return hash & int.MaxValue;
        }
    }

    /// <summary>
    /// CardIndex points into the GetCards list. Bounds is the unanimated card rectangle, and
    /// BubbleBounds is the bubble slot above it.
    /// </summary>
    private readonly record struct CardBounds(int CardIndex, Rectangle Bounds, Rectangle BubbleBounds);

    private sealed record StoreChoiceLayout(Rectangle Panel, IReadOnlyList<StoreChoiceBounds> Choices);

    private sealed record StoreChoiceBounds(EmployeeStoreChoice Choice, Rectangle Bounds);

    /// <summary>
    /// Candidate is null for employees that have no candidate entry. Employee is null for
    /// candidates that have never been hired.
    /// </summary>
    private sealed record StaffCard(
        string CandidateId,
        string Kind,
        string NpcName,
        string DisplayName,
        EmployeeCandidateState? Candidate,
        EmployeeState? Employee);
}
