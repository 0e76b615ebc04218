/*
 * Routes gifts for a runtime NPC copy through the real NPC, so the game's own gift handling,
 * friendship records and dialogue apply. RunWithRealNpcAtRuntime places the real NPC, hidden, at
 * the runtime NPC's location, position and facing, then runs the gift call. It restores the
 * previous state even if that call throws. TryGiveActiveObject applies the gift rules to the
 * farmer's held item, while ReceiveGift forwards a gift that has already been chosen.
 */
using StardewValley;
using StardewValley.Characters;

namespace CommercializationOfStardewValley.Services;

internal static class RuntimeNpcGiftProxy
{
    public static bool TryGiveActiveObject(NPC realNpc, NPC runtimeNpc, Farmer who, GameLocation location)
    {
        // The result is captured by the lambda because the action delegate returns nothing.
        var result = false;
        RunWithRealNpcAtRuntime(realNpc, runtimeNpc, location, () =>
        {
            result = TryGiveActiveObjectToRealNpc(realNpc, who);
        });
        return result;
    }

    public static void ReceiveGift(
        NPC realNpc,
        NPC runtimeNpc,
        StardewValley.Object gift,
        Farmer giver,
        bool updateGiftLimitInfo,
        float friendshipChangeMultiplier,
        bool showResponse)
    {
        RunWithRealNpcAtRuntime(
            realNpc,
            runtimeNpc,
            runtimeNpc.currentLocation ?? Game1.currentLocation,
            () => realNpc.receiveGift(gift, giver, updateGiftLimitInfo, friendshipChangeMultiplier, showResponse));
    }

    /// <summary>
    /// Returns false only when nothing is held or the item can't be gifted. Every refusal message
    /// and every accepted gift returns true, marking the interaction as handled.
    /// </summary>
    private static bool TryGiveActiveObjectToRealNpc(NPC realNpc, Farmer who)
    {
        var active = who.ActiveObject;
        if (active is null)
            return false;

        var cannotGift = ItemContextTagManager.HasBaseTag(active.QualifiedItemId, "not_giftable");
        if (!realNpc.CanReceiveGifts() || !active.canBeGivenAsGift() || cannotGift)
            return false;

        // A missing friendship entry is created first, so the limit checks and receiveGift have a
        // record to read and update.
        if (!who.friendshipData.TryGetValue(realNpc.Name, out var friendship) || friendship is null)
        {
            friendship = new Friendship();
            who.friendshipData[realNpc.Name] = friendship;
        }
        var tasteUniversalLiking = active.QualifiedItemId.Equals("(O)StardropTea", StringComparison.OrdinalIgnoreCase);
        var doubleGiftPointsPerDay = who.spouse == realNpc.Name
            || realNpc is Child
            || realNpc.isBirthday()
            || tasteUniversalLiking;
        // The weekly limit of two is checked before divorce and before the daily limit. Spouse,
        // child, birthday or stardrop tea lift it. For example, a third gift this week to a
        // non-spouse on a normal day is refused.
        if (friendship.GiftsThisWeek >= 2 && !doubleGiftPointsPerDay)
        {
            Game1.drawObjectDialogue(Game1.parseText(
                Game1.content.LoadString("Strings\\StringsFromCSFiles:NPC.cs.3987", realNpc.displayName, 2)));
            return true;
        }

        if (friendship.IsDivorced())
        {
            realNpc.CurrentDialogue.Push(realNpc.TryGetDialogue("RejectGift_Divorced") ?? new Dialogue(realNpc, "Strings\\Characters:Divorced_gift"));
            Game1.drawDialogue(realNpc);
            return true;
        }

        if (friendship.GiftsToday == 1 && !tasteUniversalLiking)
        {
            Game1.drawObjectDialogue(Game1.parseText(
                Game1.content.LoadString("Strings\\StringsFromCSFiles:NPC.cs.3981", realNpc.displayName)));
            return true;
        }

        // Stardrop tea passes false for updateGiftLimitInfo, so it is given without updating the
        // gift limit info.
        realNpc.receiveGift(active, who, !tasteUniversalLiking, 1f, true);
        who.reduceActiveItemByOne();
        who.completelyStopAnimatingOrDoingAction();
        realNpc.faceTowardFarmerForPeriod(4000, 3, false, who);
        return true;
    }

    private static void RunWithRealNpcAtRuntime(
        NPC realNpc,
        NPC runtimeNpc,
        GameLocation location,
        Action action)
    {
        var originalLocation = realNpc.currentLocation;
        var originalPosition = realNpc.Position;
        var originalFacing = realNpc.FacingDirection;
        var originalInvisible = realNpc.IsInvisible;
        var originalHideShadow = realNpc.HideShadow;

        try
        {
            realNpc.currentLocation = location;
            realNpc.Position = runtimeNpc.Position;
            // The NPC is hidden with no shadow so the borrowed placement is not drawn. Every
            // changed field is put back in the finally block.
            realNpc.IsInvisible = true;
            realNpc.HideShadow = true;
            realNpc.faceDirection(runtimeNpc.FacingDirection);
            action();
        }
        finally
        {
            realNpc.currentLocation = originalLocation;
            realNpc.Position = originalPosition;
            realNpc.IsInvisible = originalInvisible;
            realNpc.HideShadow = originalHideShadow;
            realNpc.faceDirection(originalFacing);
        }
    }
}
