namespace CommercializationOfStardewValley.Models;

/// <summary>Adds an intent to the intent queue.</summary>
/// <param name="SourceId">The rule or session that produced the command.</param>
/// <param name="RulePriority">The rule priority used to sort command application.</param>
/// <param name="Sequence">The command sequence used to break sort ties.</param>
/// <param name="Intent">The intent to add.</param>
/// <param name="Position">Whether the intent is appended or inserted at the front.</param>
public sealed record AddIntentCommand(
    string SourceId,
    int RulePriority,
    int Sequence,
    CustomerIntent Intent,
    IntentInsertPosition Position)
    : ShopCommand(SourceId, RulePriority, Sequence);

/// <summary>Replaces the customer's current intent with a new intent.</summary>
public sealed record ReplaceCurrentIntentCommand(
    string SourceId,
    int RulePriority,
    int Sequence,
    CustomerIntent Intent)
    : ShopCommand(SourceId, RulePriority, Sequence);

/// <summary>Cancels the customer's current intent.</summary>
/// <param name="SourceId">The rule or session that produced the command.</param>
/// <param name="RulePriority">The rule priority used to sort command application.</param>
/// <param name="Sequence">The command sequence used to break sort ties.</param>
public sealed record CancelCurrentIntentCommand(
    string SourceId,
    int RulePriority,
    int Sequence)
    : ShopCommand(SourceId, RulePriority, Sequence);

/// <summary>Forces the customer to attempt purchase at a specific shelf.</summary>
public sealed record ForceShelfCommand(
    string SourceId,
    int RulePriority,
    int Sequence,
    string ShelfId)
    : ShopCommand(SourceId, RulePriority, Sequence);

/// <summary>Adds a customer flag to the session.</summary>
/// <param name="SourceId">The rule or session that produced the command.</param>
/// <param name="RulePriority">The rule priority used to sort command application.</param>
/// <param name="Sequence">The command sequence used to break sort ties.</param>
/// <param name="FlagId">The customer flag ID to add.</param>
public sealed record AddCustomerFlagCommand(
    string SourceId,
    int RulePriority,
    int Sequence,
    string FlagId)
    : ShopCommand(SourceId, RulePriority, Sequence);

/// <summary>Increments a customer counter by a given amount.</summary>
/// <param name="SourceId">The rule or session that produced the command.</param>
/// <param name="RulePriority">The rule priority used to sort command application.</param>
/// <param name="Sequence">The command sequence used to break sort ties.</param>
/// <param name="CounterId">The customer counter ID to increment.</param>
/// <param name="Amount">The amount to add.</param>
public sealed record IncrementCustomerCounterCommand(
    string SourceId,
    int RulePriority,
    int Sequence,
    string CounterId,
    int Amount)
    : ShopCommand(SourceId, RulePriority, Sequence);

/// <summary>Requests checkout from the customer.</summary>
public sealed record RequestCheckoutCommand(
    string SourceId,
    int RulePriority,
    int Sequence)
    : ShopCommand(SourceId, RulePriority, Sequence);

/// <summary>Requests that the customer leave the shop.</summary>
/// <param name="SourceId">The rule or session that produced the command.</param>
/// <param name="RulePriority">The rule priority used to sort command application.</param>
/// <param name="Sequence">The command sequence used to break sort ties.</param>
/// <param name="RefundBasket">Whether the customer should refund their basket on leaving.</param>
public sealed record RequestLeaveCommand(
    string SourceId,
    int RulePriority,
    int Sequence,
    bool RefundBasket)
    : ShopCommand(SourceId, RulePriority, Sequence);

/// <summary>Adds to the score modifier for the session.</summary>
/// <param name="SourceId">The rule or session that produced the command.</param>
/// <param name="RulePriority">The rule priority used to sort command application.</param>
/// <param name="Sequence">The command sequence used to break sort ties.</param>
/// <param name="Amount">The amount to add onto the customer's score modifier for the shop session.</param>
public sealed record AddScoreModifierCommand(
    string SourceId,
    int RulePriority,
    int Sequence,
    float Amount)
    : ShopCommand(SourceId, RulePriority, Sequence);
