/*
 * Holds a fixed registry of gameplay variable definitions whose ids ignore case. Each definition
 * sets a scope, kind, default value, persistence flag, optional validator and description. The
 * constructor registers every entry up front. Lookups then go through TryGet or Definitions, and
 * because Register is private, nothing is added after construction.
 */
using CommercializationOfStardewValley.Models;
namespace CommercializationOfStardewValley.Services;

public sealed class GameplayVariableCatalog
{
    /// <summary>
    /// Because ids compare without regard to case, "Shelf.Stock" and "shelf.stock" resolve to the
    /// same entry and count as duplicates at registration.
    /// </summary>
    private readonly Dictionary<string, IGameplayVariableDefinition> definitions = new(StringComparer.OrdinalIgnoreCase);

    public GameplayVariableCatalog()
    {
        Register(new GameplayVariableDefinition<int> { Id = "transaction.unit_price", Scope = GameplayScope.Transaction, Kind = GameplayVariableKind.DerivedValue, DefaultValue = 0, IsPersistent = false, Validator = value => value >= 0, Description = "Final per-unit transaction price after item-tag modifiers." });
        Register(new GameplayVariableDefinition<int> { Id = "item.customer_score", Scope = GameplayScope.ItemInstance, Kind = GameplayVariableKind.DerivedValue, DefaultValue = 0, IsPersistent = false, Description = "Legacy compatibility value; normal shop orders no longer score items for selection or purchase eligibility." });
        Register(new GameplayVariableDefinition<int> { Id = "item.market_price", Scope = GameplayScope.ItemDefinition, Kind = GameplayVariableKind.AuthoritativeState, DefaultValue = 1, IsPersistent = true, Validator = value => value >= 0, Description = "Current daily market price." });
        Register(new GameplayVariableDefinition<int> { Id = "shelf.stock", Scope = GameplayScope.Shelf, Kind = GameplayVariableKind.AuthoritativeState, DefaultValue = 0, IsPersistent = true, Validator = value => value >= 0, Description = "Quantity stored in shelf batches." });
        Register(new GameplayVariableDefinition<int> { Id = "traffic.effective", Scope = GameplayScope.Day, Kind = GameplayVariableKind.DerivedValue, DefaultValue = 0, IsPersistent = false, Validator = value => value >= 0, Description = "Final traffic score after all contributions." });
        Register(new GameplayVariableDefinition<int> { Id = "traffic.generated_customers", Scope = GameplayScope.Day, Kind = GameplayVariableKind.HistoricalStatistic, DefaultValue = 0, IsPersistent = true, Validator = value => value >= 0, Description = "Customers successfully generated today." });
    }

    /// <summary>
    /// Exposes the dictionary's values directly. Their enumeration order is not guaranteed to match
    /// registration order.
    /// </summary>
    public IReadOnlyCollection<IGameplayVariableDefinition> Definitions => definitions.Values;

    /// <summary>
    /// On a miss, definition is null despite the non-nullable out type, so callers must check the
    /// return value first.
    /// </summary>
    public bool TryGet(string id, out IGameplayVariableDefinition definition) => definitions.TryGetValue(id, out definition!);

    private void Register(IGameplayVariableDefinition definition)
    {
        // Throws on a blank or repeated id. A repeated id in the constructor therefore makes the
        // whole catalog fail to construct.
        if (string.IsNullOrWhiteSpace(definition.Id) || !definitions.TryAdd(definition.Id, definition))
            throw new InvalidOperationException($"Duplicate or empty gameplay variable id: {definition.Id}");
    }
}
