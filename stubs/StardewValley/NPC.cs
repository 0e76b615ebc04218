// Stand-in for the game (StardewValley): a villager or other non-player character.
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Netcode;
using StardewValley.GameData.Characters;
using StardewValley.Pathfinding;

namespace StardewValley;

public class NPC : Character
{
    /// <summary>Gift tastes (the values of <see cref="getGiftTasteForThisItem"/>).</summary>
    public const int gift_taste_love = 0;
    public const int gift_taste_like = 2;
    public const int gift_taste_neutral = 8;

    /// <summary>Ages (the values of <see cref="Age"/>).</summary>
    public const int adult = 0;
    public const int teen = 1;
    public const int child = 2;

    public readonly NetBool doingEndOfRouteAnimation = new(false);
    public readonly NetBool goingToDoEndOfRouteAnimation = new(false);
    public readonly NetString endOfRouteBehaviorName = new();
    public readonly NetString endOfRouteMessage = new();

    /// <summary>What the villager will say next, top first.</summary>
    public readonly Stack<Dialogue> CurrentDialogue = new();

    /// <summary>Dialogue lines by key.</summary>
    public readonly Dictionary<string, string> DialogueLines = new(StringComparer.Ordinal);

    /// <summary>Items the villager loves as gifts (qualified ids).</summary>
    public readonly HashSet<string> lovedGifts = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>A path that interrupts the schedule's.</summary>
    public PathFindController? temporaryController;

    public int Age;

    public Gender Gender;

    public bool AllowDynamicAppearance = true;

    public bool EventActor;

    public bool HideShadow;

    public bool IsInvisible;

    public bool SimpleNonVillagerNPC;

    public bool portraitOverridden;

    public bool datable;

    public int forceUpdateTimer;

    public string? ScheduleKey;

    /// <summary>Today's schedule (time of day to the place the villager goes), if any.</summary>
    public Dictionary<int, string>? Schedule;

    /// <summary>The map the villager lives on.</summary>
    public string DefaultMap = string.Empty;

    public Vector2 DefaultPosition;

    /// <summary>The text shown above the head and how long it still shows.</summary>
    public string? textAboveHead;

    public int textAboveHeadTimer;

    private Texture2D? portrait;
    private int faceTowardFarmerTimer;
    private Farmer? faceTowardFarmer;

    public NPC()
    {
    }

    public NPC(AnimatedSprite sprite, Vector2 position, int facingDir, string name)
    {
        this.Sprite = sprite;
        this.Position = position;
        this.Name = name;
        this.displayName = name;
        this.faceDirection(facingDir);
    }

    public NPC(AnimatedSprite sprite, Vector2 position, string defaultMap, int facingDir, string name, bool datable, Texture2D? portrait)
        : this(sprite, position, facingDir, name)
    {
        this.DefaultMap = defaultMap;
        this.DefaultPosition = position;
        this.datable = datable;
        this.portrait = portrait;
    }

    public virtual bool IsMonster => false;

    /// <summary>A villager of the town (not a monster or a plain extra).</summary>
    public virtual bool IsVillager => !this.IsMonster && !this.SimpleNonVillagerNPC;

    /// <summary>Takes part in the town's social life (talk, gifts); a villager hidden for a while still does, so callers that need it seen check <see cref="IsInvisible"/> themselves.</summary>
    public virtual bool CanSocialize => this.IsVillager;

    /// <summary>The portrait; loaded from "Portraits\NAME" on first use.</summary>
    public Texture2D? Portrait
    {
        get
        {
            if (this.portrait is null && this.TryLoadPortraits("Portraits\\" + this.getTextureName(), out _, Game1.content))
                return this.portrait;
            return this.portrait;
        }
        set => this.portrait = value;
    }

    /// <summary>Loads the portrait from an asset. Returns false (with the error) when it cannot.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool TryLoadPortraits(string assetName, out string? error, LocalizedContentManager content)
    {
        try
        {
            this.portrait = content.Load<Texture2D>(assetName);
            error = null;
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>The villager's data, if the game's data has an entry for it.</summary>
    public CharacterData? GetData()
    {
        return DataLoader.Characters(Game1.content).TryGetValue(this.Name, out var data) ? data : null;
    }

    /// <summary>The name of the villager's sprite and portrait assets.</summary>
    public string getTextureName() => this.Name;

    public int GetSpriteWidthForPositioning() => this.Sprite?.SpriteWidth ?? 16;

    public bool CanReceiveGifts() => this.CanSocialize && !this.SimpleNonVillagerNPC;

    public bool isMarried() => Game1.getAllFarmers().Any(farmer => farmer.spouse == this.Name);

    /// <summary>The stand-in's villagers have no birthdays.</summary>
    public bool isBirthday() => false;

    /// <summary>A dialogue line by key, or null when the villager has none.</summary>
    public Dialogue? TryGetDialogue(string key)
    {
        return this.DialogueLines.TryGetValue(key, out string? text) ? new Dialogue(this, key, text) : null;
    }

    /// <summary>How much the villager likes an item as a gift.</summary>
    public int getGiftTasteForThisItem(Item item)
    {
        return this.lovedGifts.Contains(item.QualifiedItemId) ? gift_taste_love : gift_taste_neutral;
    }

    /// <summary>Takes a gift: friendship points by taste, and the day's and week's gift counts.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void receiveGift(Object o, Farmer giver, bool updateGiftLimitInfo = true, float friendshipChangeMultiplier = 1f, bool showResponse = true)
    {
        if (!giver.friendshipData.TryGetValue(this.Name, out var friendship))
            giver.friendshipData[this.Name] = friendship = new Friendship();
        int points = this.getGiftTasteForThisItem(o) == gift_taste_love ? 80 : 20;
        friendship.Points += (int)(points * friendshipChangeMultiplier);
        if (updateGiftLimitInfo)
        {
            friendship.GiftsToday++;
            friendship.GiftsThisWeek++;
        }

        if (showResponse)
            this.doEmote(this.getGiftTasteForThisItem(o) == gift_taste_love ? 20 : 32);
    }

    /// <summary>The player offers the held object: a villager who takes gifts takes it. With <paramref name="probe"/>, only tells whether it would.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool tryToReceiveActiveObject(Farmer who, bool probe = false)
    {
        if (who.ActiveObject is not { } gift || !gift.canBeGivenAsGift() || !this.CanReceiveGifts())
            return false;
        if (probe)
            return true;
        this.receiveGift(gift, who);
        who.reduceActiveItemByOne();
        return true;
    }

    /// <summary>The player acts on the villager: offers the held object, else hears the next dialogue.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool checkAction(Farmer who, GameLocation l)
    {
        if (this.IsInvisible)
            return false;
        if (who.ActiveObject is not null && this.tryToReceiveActiveObject(who))
            return true;
        if (this.CurrentDialogue.Count > 0)
        {
            this.faceGeneralDirection(who.getStandingPosition());
            Game1.drawDialogue(this);
            return true;
        }

        return false;
    }

    /// <summary>Reads the behavior to do at the end of a route (a name with its message); null or empty for none.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void loadEndOfRouteBehavior(string? name)
    {
        this.endOfRouteBehaviorName.Value = name;
        this.goingToDoEndOfRouteAnimation.Value = !string.IsNullOrEmpty(name);
    }

    /// <summary>Ends the behavior done at the end of a route.</summary>
    public void EndActivityRouteEndBehavior()
    {
        this.doingEndOfRouteAnimation.Value = false;
        this.goingToDoEndOfRouteAnimation.Value = false;
        this.endOfRouteBehaviorName.Value = null;
        this.endOfRouteMessage.Value = null;
        this.Sprite?.ClearAnimation();
    }

    /// <summary>Faces the player for a while when the player is within <paramref name="radius"/> tiles.</summary>
    public void faceTowardFarmerForPeriod(int milliseconds, int radius, bool faceAway, Farmer who)
    {
        if (Math.Abs(who.TilePoint.X - this.TilePoint.X) > radius || Math.Abs(who.TilePoint.Y - this.TilePoint.Y) > radius)
            return;
        this.faceTowardFarmer = who;
        this.faceTowardFarmerTimer = milliseconds;
        this.faceGeneralDirection(who.getStandingPosition(), 0, faceAway);
    }

    /// <summary>Stops walking, keeping the frame shown.</summary>
    public void stopWithoutChangingFrame()
    {
        this.Halt();
    }

    /// <summary>Shows text over the villager's head for <paramref name="duration"/> milliseconds; it is also printed as "[bubble] NAME: TEXT", since the placeholder fonts draw blanks.</summary>
    public virtual void showTextAboveHead(string text, Color? spriteTextColor = null, int style = 2, int duration = 3000, int preTimer = 0)
    {
        this.textAboveHead = text;
        this.textAboveHeadTimer = duration;
        Console.WriteLine($"[bubble] {this.displayName}: {text}");
    }

    public override void update(GameTime time, GameLocation location)
    {
        if (this.temporaryController is not null)
        {
            if (this.temporaryController.update(time))
                this.temporaryController = null;
        }
        else
        {
            base.update(time, location);
        }

        int elapsed = (int)time.ElapsedGameTime.TotalMilliseconds;
        if (this.textAboveHeadTimer > 0 && (this.textAboveHeadTimer -= elapsed) <= 0)
            this.textAboveHead = null;
        if (this.faceTowardFarmerTimer > 0 && (this.faceTowardFarmerTimer -= elapsed) <= 0)
            this.faceTowardFarmer = null;
        if (this.forceUpdateTimer > 0)
            this.forceUpdateTimer = Math.Max(0, this.forceUpdateTimer - elapsed);
    }

    /// <summary>Draws the villager's current frame at its place in the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void draw(SpriteBatch b, float alpha = 1f)
    {
        // A character made without a sprite sheet (the mine's slime) has nothing to draw.
        if (this.IsInvisible || this.Sprite is null || (this.Sprite.spriteTexture is null && string.IsNullOrEmpty(this.Sprite.overrideTextureName ?? this.Sprite.textureName.Value)))
            return;
        Vector2 local = this.getLocalPosition(Game1.viewport);
        b.Draw(this.Sprite.Texture, local + new Vector2(32f, 64f), this.Sprite.SourceRect, Color.White * alpha, 0f, new Vector2(this.Sprite.SpriteWidth / 2f, this.Sprite.SpriteHeight), 4f, SpriteEffects.None, Math.Max(0f, this.StandingPixel.Y / 10000f));
    }
}
