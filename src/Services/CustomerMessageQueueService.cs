/*
 * Buffers customer speech for the local player and releases it only while the world simulation
 * clock advances. Bubbles are queued per customer id in arrival order and shown at most two at a
 * time. Each shown bubble holds its slot for 180 clock ticks or until its NPC leaves the player's
 * location. Chat lines are keyed by message id and go into the chat box one at a time, 180 ticks
 * apart. Queuing again for an id that is already waiting updates it in place, so each id appears
 * at most once. RemoveForCustomers and Reset drop both queued and shown entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommercializationOfStardewValley.Models;
using Microsoft.Xna.Framework;
using StardewValley;

namespace CommercializationOfStardewValley.Services;

/// <summary>Serializes customer overhead bubbles and chat lines without reordering their semantic text.</summary>
public sealed class CustomerMessageQueueService
{
    private readonly ServiceHub services;
    /// <summary>
    /// The order list holds queue position and the dictionary holds content; an id can be left in
    /// the list without content, and Update skips it.
    /// </summary>
    private readonly LinkedList<string> pendingBubbleOrder = new();
    private readonly Dictionary<string, PendingBubble> pendingBubbles = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, ActiveBubble> activeBubbles = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Reused on every update so expired ids can be collected first and removed after enumerating
    /// the dictionary.
    /// </summary>
    private readonly List<string> expiredBubbleIds = new(MaxActiveBubbles);
    private readonly LinkedList<string> pendingChatOrder = new();
    private readonly Dictionary<string, PendingChat> pendingChats = new(StringComparer.OrdinalIgnoreCase);
    private const int MaxActiveBubbles = 2;
    private const int BubbleDurationTicks = 180;
    private const int ChatIntervalTicks = 180;
    private int nextChatTick;

    public CustomerMessageQueueService(ServiceHub services)
    {
        this.services = services;
    }

    public void Update()
    {
        // While the clock is paused, nothing expires, no bubble is shown and no chat line is sent.
        if (!services.WorldSimulationClock.IsAdvancing)
        {
            return;
        }

        var tick = services.WorldSimulationClock.Tick;
        expiredBubbleIds.Clear();
        foreach (var pair in activeBubbles)
        {
            // A slot frees up when its time runs out or when the NPC is no longer in the player's
            // current location.
            if (pair.Value.ExpiresAtTick <= tick || pair.Value.Npc.currentLocation != Game1.currentLocation)
            {
                expiredBubbleIds.Add(pair.Key);
            }
        }

        foreach (var customerId in expiredBubbleIds)
        {
            activeBubbles.Remove(customerId);
        }

        while (activeBubbles.Count < MaxActiveBubbles && pendingBubbleOrder.First is not null)
        {
            var customerId = pendingBubbleOrder.First.Value;
            pendingBubbleOrder.RemoveFirst();
            // A queued bubble whose NPC has left the player's location is discarded, not requeued.
            if (!pendingBubbles.Remove(customerId, out var bubble)
                || bubble.Npc.currentLocation != Game1.currentLocation)
            {
                continue;
            }

            // The game call gets its own 3000 display value; BubbleDurationTicks only decides when
            // this slot is freed.
            bubble.Npc.showTextAboveHead(bubble.Text, null, 2, 3000);
            activeBubbles[customerId] = new ActiveBubble(bubble.Npc, tick + BubbleDurationTicks);
        }

        // At most one chat line per call, and only after the 180-tick gap since the previous one.
        if (tick < nextChatTick || pendingChatOrder.First is null || Game1.chatBox is null)
        {
            return;
        }

        var messageId = pendingChatOrder.First.Value;
        pendingChatOrder.RemoveFirst();
        // An id already removed from the dictionary returns without setting nextChatTick, so the
        // next call tries the following id.
        if (!pendingChats.Remove(messageId, out var chat))
        {
            return;
        }

        Game1.chatBox.addMessage(chat.Text, chat.Color);
        nextChatTick = tick + ChatIntervalTicks;
    }

    /// <summary>
    /// True when the player is indoors in the location whose name matches the customer's
    /// LocationName, ignoring case.
    /// </summary>
    public bool IsPlayerInsideCustomerStore(MirrorCustomerState customer)
    {
        var location = Game1.currentLocation;
        return location is not null
               && !location.IsOutdoors
               && location.NameOrUniqueName.Equals(
                   customer.LocationName,
                   StringComparison.OrdinalIgnoreCase);
    }

    public void QueueBubble(
        MirrorCustomerState customer,
        NPC npc,
        string text)
    {
        // A bubble is queued only if the player is inside that customer's store and shares a
        // location with the NPC; otherwise it is dropped.
        if (string.IsNullOrWhiteSpace(text)
            || !IsPlayerInsideCustomerStore(customer)
            || npc.currentLocation != Game1.currentLocation)
        {
            return;
        }

        // A customer who already has a bubble showing gets the new text at once, and the slot's
        // expiry restarts from now.
        if (activeBubbles.TryGetValue(customer.Id, out var active))
        {
            npc.showTextAboveHead(text, null, 2, 3000);
            active.Npc = npc;
            active.ExpiresAtTick = services.WorldSimulationClock.Tick + BubbleDurationTicks;
            return;
        }

        // A customer already waiting has the text and NPC replaced and moves to the front, so this
        // bubble is shown next.
        if (pendingBubbles.TryGetValue(customer.Id, out var pending))
        {
            pending.Npc = npc;
            pending.Text = text;
            var node = pendingBubbleOrder.Find(customer.Id);
            if (node is not null)
            {
                pendingBubbleOrder.Remove(node);
                pendingBubbleOrder.AddFirst(node);
            }

            return;
        }

        pendingBubbles[customer.Id] = new PendingBubble(customer.Id, npc, text);
        pendingBubbleOrder.AddLast(customer.Id);
    }

    /// <summary>
    /// Reusing a message id replaces its text and color but keeps its place in the queue. A blank
    /// customerId leaves the stored one as is, and a line with a blank customer id is never matched
    /// by RemoveForCustomers.
    /// </summary>
    public void QueueChat(string messageId, string text, Color color, string customerId = "")
    {
        if (string.IsNullOrWhiteSpace(messageId)
            || string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        if (pendingChats.TryGetValue(messageId, out var existing))
        {
            existing.Text = text;
            existing.Color = color;
            if (!string.IsNullOrWhiteSpace(customerId))
            {
                existing.CustomerId = customerId;
            }

            return;
        }

        pendingChats[messageId] = new PendingChat(messageId, text, color, customerId);
        pendingChatOrder.AddLast(messageId);
    }

    public void RemoveForCustomers(IEnumerable<string> customerIds)
    {
        // Blank ids are ignored, and matching ignores case.
        var ids = customerIds.Where(id => !string.IsNullOrWhiteSpace(id)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (ids.Count == 0)
        {
            return;
        }

        foreach (var customerId in ids)
        {
            pendingBubbles.Remove(customerId);
            activeBubbles.Remove(customerId);
            var node = pendingBubbleOrder.Find(customerId);
            if (node is not null)
            {
                pendingBubbleOrder.Remove(node);
            }
        }

        // The keys are copied to an array first so the dictionary can be changed inside the loop.
        foreach (var messageId in pendingChats.Where(pair => ids.Contains(pair.Value.CustomerId))
                     .Select(pair => pair.Key).ToArray())
        {
            pendingChats.Remove(messageId);
            var node = pendingChatOrder.Find(messageId);
            if (node is not null)
            {
                pendingChatOrder.Remove(node);
            }
        }
    }

    /// <summary>
    /// Setting nextChatTick to 0 lets the next queued chat line appear on the first advancing
    /// update.
    /// </summary>
    public void Reset()
    {
        pendingBubbleOrder.Clear();
        pendingBubbles.Clear();
        activeBubbles.Clear();
        expiredBubbleIds.Clear();
        pendingChatOrder.Clear();
        pendingChats.Clear();
        nextChatTick = 0;
    }

    private sealed class PendingBubble
    {
        public PendingBubble(string customerId, NPC npc, string text)
        {
            CustomerId = customerId;
            Npc = npc;
            Text = text;
        }

        public string CustomerId { get; }

        public NPC Npc { get; set; }

        public string Text { get; set; }
    }

    private sealed class ActiveBubble
    {
        public ActiveBubble(NPC npc, int expiresAtTick)
        {
            Npc = npc;
            ExpiresAtTick = expiresAtTick;
        }

        public NPC Npc { get; set; }

        public int ExpiresAtTick { get; set; }
    }

    private sealed class PendingChat
    {
        public PendingChat(string messageId, string text, Color color, string customerId)
        {
            MessageId = messageId;
            Text = text;
            Color = color;
            CustomerId = customerId;
        }

        public string MessageId { get; }
        public string Text { get; set; }

        public Color Color { get; set; }

        public string CustomerId { get; set; }
    }
}
