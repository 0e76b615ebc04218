/*
 * Collects shop commands in the order they are added. Commands is a read-only view of the same
 * list, not a copy, so later additions show through it. Clear is internal, so only this assembly
 * can empty the buffer.
 */
namespace CommercializationOfStardewValley.Models;

public sealed record SetCustomerSpeechCommand(
    string SourceId,
    int RulePriority,
    int Sequence,
    string TextKey) : ShopCommand(SourceId, RulePriority, Sequence);

public sealed class ShopCommandBuffer
{
    private readonly List<ShopCommand> commands = [];
    public IReadOnlyList<ShopCommand> Commands => this.commands;
    public void Add(ShopCommand command) => this.commands.Add(command);
    internal void Clear() => this.commands.Clear();
}
