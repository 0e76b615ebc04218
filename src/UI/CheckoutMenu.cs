/*
 * Runs the interactive checkout screen for one CheckoutRun. Clicking a hand slot removes that item
 * from run.Hand and starts its flight toward the bag. When the flight completes in update, the
 * checkout service settles the item and it becomes a bouncing bag visual whose figures count up in
 * three stages. The finish button settles any items still in flight, finishes the run and closes
 * the menu. The shown score eases toward run.CurrentValue each update. The effect strip and side
 * log list effect ids collected from the run, and settled items make their effects pulse briefly.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using CommercializationOfStardewValley.Models;
using CommercializationOfStardewValley.Services;
using StardewValley;
using StardewValley.Menus;

namespace CommercializationOfStardewValley.UI;

public sealed class CheckoutMenu : IClickableMenu
{
    private readonly ServiceHub services;
    private readonly CheckoutRun run;
    private readonly ClickableComponent finishButton;
    /// <summary>
    /// Each slot's name is the InstanceId of a run.Hand item. draw looks items up with First, so
    /// these slots must be rebuilt whenever Hand changes.
    /// </summary>
    private readonly List<ClickableComponent> handSlots = [];
    private readonly List<FlyingItem> flyingItems = [];
    private readonly List<BagItemVisual> bagItems = [];
    /// <summary>
    /// Countdown in update ticks per effect id, case-insensitive. It is set to 32 when an item with
    /// that effect settles, and the entry is removed when it reaches 0.
    /// </summary>
    private readonly Dictionary<string, int> effectPulseTicks = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Animated copy of run.CurrentValue; it starts at 0 and moves toward the real value in update.
    /// </summary>
    private int displayedScore;

    public CheckoutMenu(ServiceHub services, CheckoutRun run) : base(0, 0, Game1.uiViewport.Width, Game1.uiViewport.Height, true)
    {
        this.services = services;
        this.run = run;
        // Anchored to the bottom-right using the viewport size at construction; it is not
        // recomputed afterwards.
        this.finishButton = new ClickableComponent(new Rectangle(Game1.uiViewport.Width - 220, Game1.uiViewport.Height - 82, 176, 52), "finish");
        this.RebuildHandSlots();
    }

    public override void receiveLeftClick(int x, int y, bool playSound = true)
    {
        foreach (ClickableComponent slot in this.handSlots)
        {
            if (slot.bounds.Contains(x, y))
            {
                CheckoutLineItem? item = this.run.Hand.FirstOrDefault(candidate => candidate.InstanceId == slot.name);
                // If the item is missing or its definition cannot be resolved, the loop moves on
                // to the other slots and then to the finish button check.
                if (item is not null && this.services.Store.TryResolveStockItemDef(item.ItemId, out CosItemDef? itemDef) && itemDef is not null)
                {
                    var bagRect = this.GetBagRect();
                    // The item leaves the hand immediately but is settled only when its flight
                    // ends or when finish is clicked.
                    this.run.Hand.Remove(item);
                    this.flyingItems.Add(new FlyingItem(item, itemDef,
                        new Vector2(slot.bounds.X, slot.bounds.Y),
                        new Vector2(bagRect.Center.X + Game1.random.Next(-120, 120), bagRect.Y + 80)));
                    Game1.playSound("throwDownITem");
                    // The slot list still holds the removed InstanceId, so it is rebuilt before
                    // the next draw; returning here also stops the same click from reaching the
                    // finish button.
                    this.RebuildHandSlots();
                    return;
                }
            }
        }

        if (this.finishButton.bounds.Contains(x, y))
        {
            // Items still in the air are settled at once, so no thrown item is left out of the
            // run; they get no bag visual because the menu closes.
            foreach (FlyingItem animation in this.flyingItems)
            {
                this.services.Checkout.SettleItem(this.run, animation.Item);
            }

            this.flyingItems.Clear();
            this.services.Checkout.FinishRun(this.run);
            Game1.exitActiveMenu();
        }
    }

    public override void update(GameTime time)
    {
        // Iterates a copy because finished animations are removed from flyingItems inside the
        // loop.
        foreach (FlyingItem animation in this.flyingItems.ToArray())
        {
            // Advancing 0.065 per update reaches 1 on the 16th update (15 steps give 0.975, then
            // the value is capped at 1).
            animation.Progress = Math.Min(1f, animation.Progress + 0.065f);
            if (animation.Progress >= 1f)
            {
                this.flyingItems.Remove(animation);
                this.services.Checkout.SettleItem(this.run, animation.Item);
                foreach (string effectId in animation.Item.AppliedEffectIds)
                {
                    this.effectPulseTicks[effectId] = 32;
                }

                // The visual starts where the flight ended, with a random horizontal push of -3..3
                // and an upward velocity of 4.
                this.bagItems.Add(new BagItemVisual(animation.Item, animation.ItemDef, animation.Target, new Vector2(Game1.random.Next(-3, 4), -4f)));
                Game1.playSound("coin");
            }
        }

        this.UpdateBagPhysics();
        this.UpdateItemAnimations();
        foreach (string key in this.effectPulseTicks.Keys.ToArray())
        {
            this.effectPulseTicks[key]--;
            if (this.effectPulseTicks[key] <= 0)
            {
                this.effectPulseTicks.Remove(key);
            }
        }
        // The shown score moves by a twelfth of the gap, at least 1, and never overshoots; e.g. a
        // gap of 600 moves by 50, and a gap of 5 moves by 1.
        int delta = this.run.CurrentValue - this.displayedScore;
        if (delta != 0)
        {
            int step = Math.Max(1, Math.Abs(delta) / 12);
            this.displayedScore += Math.Sign(delta) * step;
        }
    }

    public override void draw(SpriteBatch b)
    {
        b.Draw(Game1.staminaRect, new Rectangle(0, 0, Game1.uiViewport.Width, Game1.uiViewport.Height), new Color(20, 21, 27) * 0.95f);
        var scorePanel = new Rectangle(34, 72, 290, 420);
        var bagRect = this.GetBagRect();
        var effectStrip = new Rectangle(bagRect.X, 18, bagRect.Width, 58);
        var handRect = new Rectangle(bagRect.X, Game1.uiViewport.Height - 128, bagRect.Width, 92);
        var logRect = new Rectangle(Game1.uiViewport.Width - 270, 78, 220, 430);
        this.DrawPanel(b, scorePanel, new Color(27, 42, 46), new Color(74, 88, 82));
        this.DrawPanel(b, effectStrip, new Color(38, 35, 48), new Color(97, 80, 120));
        this.DrawPanel(b, bagRect, new Color(33, 28, 49), new Color(91, 73, 122));
        this.DrawPanel(b, handRect, new Color(210, 176, 106), new Color(93, 67, 34));
        this.DrawPanel(b, logRect, new Color(35, 39, 44), new Color(79, 86, 92));

        UiText.DrawBounded(b, Game1.dialogueFont, I18n.Get("checkout.score_title"), new Rectangle(scorePanel.X + 28, scorePanel.Y + 20, scorePanel.Width - 56, 54), Color.White, minScale: 0.58f);
        var scoreColor = this.displayedScore >= 0 ? new Color(126, 242, 198) : new Color(255, 95, 95);
        // The number grows while it is catching up; e.g. a gap of 80 gives scale 1.1, and gaps of
        // 360 or more are capped at 1.45.
        float scorePulse = 1f + Math.Min(0.45f, Math.Abs(this.run.CurrentValue - this.displayedScore) / 800f);
        UiText.DrawBounded(b, Game1.dialogueFont, this.displayedScore.ToString(), new Rectangle(scorePanel.X + 34, scorePanel.Y + 88, scorePanel.Width - 68, 72), scoreColor, scorePulse, minScale: 0.72f);
        UiText.DrawBounded(b, Game1.smallFont, I18n.Get("checkout.multiplier_line", new { multiplier = this.run.CurrentMultiplier, chain = this.run.ChainCount }), new Rectangle(scorePanel.X + 34, scorePanel.Y + 170, scorePanel.Width - 68, 42), new Color(208, 228, 220), 0.88f, minScale: 0.52f, maxLines: 2);
        this.DrawEffectStrip(b, effectStrip);

        foreach (BagItemVisual visual in this.bagItems)
        {
            VanillaItemIcon.Draw(b, visual.ItemDef, visual.Position, 0.9f, true, 0.86f);
            if (visual.Item.IsSettled)
            {
                // The stage decides which figure floats over a settled item: base value, then
                // value with multiplier, then the final total.
                string text = visual.Stage switch
                {
                    0 => visual.DisplayValue.ToString(),
                    1 => $"{visual.DisplayValue} x{visual.DisplayMultiplier:0.##}",
                    _ => visual.DisplayTotal.ToString()
                };
                float scale = visual.Stage >= 2 ? 1.25f : 1f;
                UiText.DrawBounded(b, Game1.smallFont, text, new Rectangle((int)visual.Position.X - 16, (int)visual.Position.Y - 34, 96, 28), Color.White, scale, minScale: 0.55f, alignment: UiTextAlignment.Center, verticalAlignment: UiTextVerticalAlignment.Center, maxLines: 1, showOverflowTooltip: false);
            }
        }

        foreach (FlyingItem animation in this.flyingItems)
        {
            Vector2 position = Vector2.SmoothStep(animation.Start, animation.Target, animation.Progress);
            VanillaItemIcon.Draw(b, animation.ItemDef, position, 0.9f, true, 0.86f);
        }

        foreach (ClickableComponent slot in this.handSlots)
        {
            // First assumes every slot still matches a Hand item, which RebuildHandSlots
            // guarantees after each removal.
            CheckoutLineItem item = this.run.Hand.First(candidate => candidate.InstanceId == slot.name);
            if (this.services.Store.TryResolveStockItemDef(item.ItemId, out CosItemDef? slotDef) && slotDef is not null)
            {
                VanillaItemIcon.Draw(b, slotDef, new Vector2(slot.bounds.X, slot.bounds.Y), 0.8f, true, 0.86f);
            }
        }

        UiText.DrawBounded(b, Game1.smallFont, I18n.Get("checkout.effect_info"), new Rectangle(logRect.X + 18, logRect.Y + 12, logRect.Width - 36, 36), Color.White, 0.9f, minScale: 0.52f, maxLines: 1);
        int effectY = logRect.Y + 58;
        var allParticipating = this.GetParticipatingEffects().ToList();
        if (allParticipating.Count == 0)
        {
            b.Draw(Game1.staminaRect, new Rectangle(logRect.X + 14, effectY - 2, logRect.Width - 28, 24), new Color(35, 39, 44));
            this.DrawInfoLine(b, I18n.Get("checkout.no_item_effects"), new Vector2(logRect.X + 18, effectY), new Color(170, 186, 190));
            effectY += 30;
        }

        // At most 8 participating effects are listed, followed by up to 4 of the latest log
        // entries.
        foreach (string effectId in allParticipating.Take(8))
        {
            string name = this.ResolveEffectDisplayName(effectId);
            this.DrawInfoLine(b, name, new Vector2(logRect.X + 18, effectY), new Color(210, 224, 226));
            effectY += 30;
        }

        // Blank keys are filtered after TakeLast, so fewer than 4 lines can appear when recent
        // entries are blank.
        foreach (string key in this.run.TriggeredEffectLog.TakeLast(4).Where(key => !string.IsNullOrWhiteSpace(key)))
        {
            string line = this.ResolveEffectDisplayName(key);
            this.DrawInfoLine(b, line, new Vector2(logRect.X + 18, effectY), new Color(146, 219, 184));
            effectY += 26;
        }

        this.DrawButton(b, this.finishButton.bounds, I18n.Get("checkout.finish"));
        this.drawMouse(b);
    }

    private void RebuildHandSlots()
    {
        this.handSlots.Clear();
        // Uses the same hand rectangle as draw: slots are 64 pixels wide, start 28 in, and step
        // 82, so a long hand can run past the rectangle.
        var rect = new Rectangle(this.GetBagRect().X, Game1.uiViewport.Height - 128, this.GetBagRect().Width, 92);
        int x = rect.X + 28;
        foreach (CheckoutLineItem item in this.run.Hand)
        {
            this.handSlots.Add(new ClickableComponent(new Rectangle(x, rect.Y + 18, 64, 64), item.InstanceId));
            x += 82;
        }
    }

    private void UpdateBagPhysics()
    {
        var bagRect = this.GetBagRect();
        foreach (BagItemVisual visual in this.bagItems)
        {
            var velocity = visual.Velocity;
            var position = visual.Position;
            // Each update adds gravity of 0.35, bounces off the side walls losing 40% of
            // horizontal speed, and stops at a floor 82 pixels above the bag bottom with a weak
            // rebound (-0.35) and horizontal friction (0.92).
            velocity.Y += 0.35f;
            position += velocity;
            if (position.X < bagRect.X + 28 || position.X > bagRect.Right - 72)
            {
                velocity.X *= -0.6f;
            }

            // The Math.Max keeps the clamp's upper bound from falling below its lower bound when
            // the bag is narrower than 100 pixels, because Math.Clamp throws in that case.
            position.X = Math.Clamp(position.X, bagRect.X + 28, Math.Max(bagRect.X + 28, bagRect.Right - 72));
            if (position.Y > bagRect.Bottom - 82)
            {
                position.Y = bagRect.Bottom - 82;
                velocity.Y *= -0.35f;
                velocity.X *= 0.92f;
            }
            visual.Position = position;
            visual.Velocity = velocity;
        }

        // Pairwise separation: items closer than 52 pixels are pushed apart along the line between
        // them. The distance floor of 1 avoids dividing by zero. E.g. at distance 42 the overlap
        // of 10 gives a push of 1.8 pixels to each item in opposite directions.
        for (int i = 0; i < this.bagItems.Count; i++)
        {
            for (int j = i + 1; j < this.bagItems.Count; j++)
            {
                var a = this.bagItems[i].Position;
                var b = this.bagItems[j].Position;
                var delta = b - a;
                float distance = Math.Max(1f, delta.Length());
                if (distance < 52f)
                {
                    Vector2 push = delta / distance * (52f - distance) * 0.18f;
                    this.bagItems[j].Position += push;
                    this.bagItems[i].Position -= push;
                }
            }
        }
    }

    private void UpdateItemAnimations()
    {
        foreach (BagItemVisual visual in this.bagItems)
        {
            if (!visual.Item.IsSettled)
            {
                continue;
            }

            // The target value is never below 0. Stages only count upward, so a target below the
            // starting figure is reached on the first check and snapped to.
            int current = Math.Max(0, visual.Item.BaseValue + visual.Item.BonusValue);
            if (visual.Stage == 0)
            {
                visual.DisplayValue += Math.Max(1, Math.Abs(current - visual.DisplayValue) / 8);
                if (visual.DisplayValue >= current)
                {
                    visual.DisplayValue = current;
                    visual.Stage = 1;
                }
            }
            else if (visual.Stage == 1)
            {
                // The multiplier climbs from 1 by an eighth of the gap per update, at least 0.05,
                // then moves on to the total stage.
                visual.DisplayMultiplier += Math.Max(0.05f, Math.Abs(visual.Item.Multiplier - visual.DisplayMultiplier) / 8f);
                if (visual.DisplayMultiplier >= visual.Item.Multiplier)
                {
                    visual.DisplayMultiplier = visual.Item.Multiplier;
                    visual.Stage = 2;
                }
            }
            else if (visual.Stage == 2)
            {
                // Stage 2 is final; the total keeps being clamped to Item.Total but the stage
                // never advances.
                visual.DisplayTotal += Math.Max(1, Math.Abs(visual.Item.Total - visual.DisplayTotal) / 8);
                if (visual.DisplayTotal >= visual.Item.Total)
                {
                    visual.DisplayTotal = visual.Item.Total;
                }
            }
        }
    }

    private void DrawEffectStrip(SpriteBatch b, Rectangle strip)
    {
        int x = strip.X + 18;
        foreach (string effectId in this.GetParticipatingEffects().Take(12))
        {
            bool pulsing = this.effectPulseTicks.TryGetValue(effectId, out int pulse);
            // A fresh pulse of 32 enlarges the 36-pixel icon to about 1.46x (52 pixels) and
            // jitters it by -2..2 pixels vertically; it shrinks back as the countdown falls.
            float scale = pulsing ? 1f + (pulse / 70f) : 1f;
            int size = (int)(36 * scale);
            int y = strip.Y + (strip.Height / 2) - (size / 2) + (pulsing ? Game1.random.Next(-2, 3) : 0);
            Rectangle icon = new(x, y, size, size);
            b.Draw(Game1.staminaRect, icon, pulsing ? new Color(242, 214, 92) : new Color(112, 98, 142));
            string label = this.GetEffectShortLabel(effectId);
            UiText.DrawBounded(b, Game1.smallFont, label, new Rectangle(icon.X + 3, icon.Y + 3, icon.Width - 6, icon.Height - 6), Color.White, 0.45f, minScale: 0.32f, alignment: UiTextAlignment.Center, verticalAlignment: UiTextVerticalAlignment.Center, maxLines: 1);
            // The spacing is fixed at 46 regardless of the pulse size, so enlarged icons can
            // overlap their neighbours.
            x += 46;
        }
    }

    private void DrawInfoLine(SpriteBatch b, string text, Vector2 position, Color color)
    {
        UiText.DrawBounded(b, Game1.smallFont, text, new Rectangle((int)position.X, (int)position.Y - 2, 184, 26), color, 0.72f, minScale: 0.46f, maxLines: 1);
    }

    private IEnumerable<string> GetParticipatingEffects()
    {
        // Merges active, bag, applied and score-event effect ids, drops blanks, and removes
        // case-insensitive duplicates, keeping the first occurrence.
        return this.run.ActiveEffectIds
            .Concat(this.run.Bag.SelectMany(item => item.EffectIds))
            .Concat(this.run.Bag.SelectMany(item => item.AppliedEffectIds))
            .Concat(this.run.ScoreEvents.SelectMany(scoreEvent => scoreEvent.EffectIds))
            .Where(effectId => !string.IsNullOrWhiteSpace(effectId))
            .Distinct(StringComparer.OrdinalIgnoreCase);
    }

    private string ResolveEffectDisplayName(string idOrKey)
    {
        // Poster ids show their slogan. Any other id is used as a translation key, and a blank
        // result or one containing '*' falls back to the generic unknown-effect text.
        if (this.services.Data.Posters.TryGetValue(idOrKey, out PosterDef? posterDef))
        {
            return I18n.Get(posterDef.SloganKey);
        }

        string fallback = I18n.Get(idOrKey);
        if (!string.IsNullOrWhiteSpace(fallback) && !fallback.Contains('*'))
        {
            return fallback;
        }

        return I18n.Get("checkout.unknown_effect");
    }

    private string GetEffectShortLabel(string effectId)
    {
        string name = this.ResolveEffectDisplayName(effectId);
        if (string.IsNullOrWhiteSpace(name))
        {
            return "?";
        }

        // The strip icons are small, so they show only the first two characters of the display
        // name.
        return name.Length <= 2 ? name : name[..2];
    }

    private Rectangle GetBagRect()
    {
        // The bag fills the middle of the screen with 360 pixels on the left and 340 on the right;
        // e.g. a 1280x720 viewport gives a 580x470 bag.
        return new Rectangle(360, 82, Game1.uiViewport.Width - 700, Game1.uiViewport.Height - 250);
    }

    /// <summary>
    /// The 4-pixel borders are drawn over the edges of the filled area, so the outer size stays
    /// equal to rect.
    /// </summary>
    private void DrawPanel(SpriteBatch b, Rectangle rect, Color fill, Color border)
    {
        b.Draw(Game1.staminaRect, rect, fill);
        b.Draw(Game1.staminaRect, new Rectangle(rect.X, rect.Y, rect.Width, 4), border);
        b.Draw(Game1.staminaRect, new Rectangle(rect.X, rect.Bottom - 4, rect.Width, 4), border);
        b.Draw(Game1.staminaRect, new Rectangle(rect.X, rect.Y, 4, rect.Height), border);
        b.Draw(Game1.staminaRect, new Rectangle(rect.Right - 4, rect.Y, 4, rect.Height), border);
    }

    private void DrawButton(SpriteBatch b, Rectangle rect, string text)
    {
        Point mouse = Game1.getMousePosition(true);
        bool hover = rect.Contains(mouse);
        Rectangle animated = UiMotion.AnimateBounds(this, rect, hover, UiMotion.DefaultHoverScale, UiMotion.DefaultPressedScale);
        b.Draw(Game1.staminaRect, animated, hover ? new Color(130, 220, 132) : new Color(104, 188, 105));
        UiText.DrawBounded(b, Game1.smallFont, text, new Rectangle(animated.X + 10, animated.Y + 6, animated.Width - 20, animated.Height - 12), new Color(18, 45, 24), 1f, minScale: 0.5f, alignment: UiTextAlignment.Center, verticalAlignment: UiTextVerticalAlignment.Center);
    }

    /// <summary>
    /// Progress runs from 0 to 1 and drives the SmoothStep position between Start and Target in
    /// draw.
    /// </summary>
    private sealed class FlyingItem(CheckoutLineItem item, CosItemDef itemDef, Vector2 start, Vector2 target)
    {
        public CheckoutLineItem Item { get; } = item;
        public CosItemDef ItemDef { get; } = itemDef;
        public Vector2 Start { get; } = start;
        public Vector2 Target { get; } = target;
        public float Progress { get; set; }
    }

    /// <summary>
    /// Stage 0 counts the value up from BaseValue, stage 1 counts the multiplier up from 1, and
    /// stage 2 counts the total up from 0.
    /// </summary>
    private sealed class BagItemVisual
    {
        public BagItemVisual(CheckoutLineItem item, CosItemDef itemDef, Vector2 position, Vector2 velocity)
        {
            this.Item = item;
            this.ItemDef = itemDef;
            this.Position = position;
            this.Velocity = velocity;
            this.DisplayValue = item.BaseValue;
        }

        public CheckoutLineItem Item { get; }
        public CosItemDef ItemDef { get; }
        public Vector2 Position { get; set; }
        public Vector2 Velocity { get; set; }
        public int DisplayValue { get; set; }
        public float DisplayMultiplier { get; set; } = 1f;
        public int DisplayTotal { get; set; }
        public int Stage { get; set; }
    }
}
