/*
 * A reusable context handed to shop rules, plus the base record for commands they emit.
 * ShopRuleContext keeps every value in a private field behind a public init accessor, so object
 * initializers can set it once. The internal Initialize and ResetForPool can still rewrite those
 * fields, which lets one instance be refilled many times. Each Initialize clears the instance's
 * own facts dictionary, fills in two entries and points Facts back at it. ResetForPool restores
 * the defaults and leaves Facts empty.
 */
using System.Globalization;

namespace CommercializationOfStardewValley.Models;

public sealed class ShopRuleContext
{
    /// <summary>
    /// A single static case-insensitive empty set shared by all instances, used whenever no poster
    /// set has been given.
    /// </summary>
    private static readonly IReadOnlySet<string> EmptyPosterIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Owned by this instance and cleared on every Initialize or ResetForPool. Anyone still holding
    /// the dictionary from an earlier use sees it emptied and refilled in place.
    /// </summary>
    private readonly Dictionary<string, string> reusableFacts = new(StringComparer.OrdinalIgnoreCase);
    private ShopEventType eventType;
    private int day;
    private string storeId = "";
    private string customerId = "";
    private string npcName = "";
    private string intentId = "";
    private string shelfId = "";
    private string itemId = "";
    private int quantity;
    private int eventChainDepth;
    private IReadOnlySet<string> installedPosterIds = EmptyPosterIds;
    /// <summary>
    /// Can point at reusableFacts or at a dictionary passed to the Facts init accessor. The
    /// constructor, Initialize and ResetForPool all point it back at reusableFacts.
    /// </summary>
    private IReadOnlyDictionary<string, string> facts;

    public ShopRuleContext()
    {
        facts = reusableFacts;
    }

    /// <summary>
    /// Backing fields are used instead of init-only auto-properties because an init-only property
    /// cannot be reassigned after initialization, while Initialize and ResetForPool must overwrite
    /// these values.
    /// </summary>
    public ShopEventType EventType { get => eventType; init => eventType = value; }

    public int Day { get => day; init => day = value; }

    public string StoreId { get => storeId; init => storeId = value; }

    public string CustomerId { get => customerId; init => customerId = value; }

    public string NpcName { get => npcName; init => npcName = value; }

    public string IntentId { get => intentId; init => intentId = value; }

    public string ShelfId { get => shelfId; init => shelfId = value; }

    public string ItemId { get => itemId; init => itemId = value; }

    public int Quantity { get => quantity; init => quantity = value; }

    public int EventChainDepth { get => eventChainDepth; init => eventChainDepth = value; }

    public IReadOnlySet<string> InstalledPosterIds { get => installedPosterIds; init => installedPosterIds = value; }

    public IReadOnlyDictionary<string, string> Facts { get => facts; init => facts = value; }

    /// <summary>
    /// demandProfileId and completedPurchases get no fields of their own; they reach rules only as
    /// the Facts entries "demandProfileId" and "completedPurchases".
    /// </summary>
    internal void Initialize(
        ShopEventType eventType,
        int day,
        string storeId,
        string customerId,
        string npcName,
        string demandProfileId,
        string intentId,
        string shelfId,
        string itemId,
        int quantity,
        int eventChainDepth,
        IReadOnlySet<string> installedPosterIds,
        int completedPurchases)
    {
        this.eventType = eventType;
        this.day = day;
        this.storeId = storeId;
        this.customerId = customerId;
        this.npcName = npcName;
        this.intentId = intentId;
        this.shelfId = shelfId;
        this.itemId = itemId;
        this.quantity = quantity;
        this.eventChainDepth = eventChainDepth;
        // Stores the caller's set by reference, so later changes to that set are visible through
        // InstalledPosterIds.
        this.installedPosterIds = installedPosterIds;
        reusableFacts.Clear();
        // Invariant culture keeps the digits free of culture-specific separators: 1234 becomes
        // "1234".
        reusableFacts["completedPurchases"] = completedPurchases.ToString(CultureInfo.InvariantCulture);
        reusableFacts["demandProfileId"] = demandProfileId;
        facts = reusableFacts;
    }

    /// <summary>
    /// Leaves the context as the constructor would, except that EventType is set explicitly to
    /// DayPreparing and Facts is emptied in place.
    /// </summary>
    internal void ResetForPool()
    {
        eventType = ShopEventType.DayPreparing;
        day = 0;
        storeId = "";
        customerId = "";
        npcName = "";
        intentId = "";
        shelfId = "";
        itemId = "";
        quantity = 0;
        eventChainDepth = 0;
        installedPosterIds = EmptyPosterIds;
        reusableFacts.Clear();
        facts = reusableFacts;
    }
}

/// <summary>
/// Abstract positional record, so derived commands get value equality over SourceId, RulePriority,
/// Sequence and their own members.
/// </summary>
public abstract record ShopCommand(string SourceId, int RulePriority, int Sequence);
