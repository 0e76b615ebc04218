/*
 * Accepts requests to change or consume demand for items, market families and shelf batches, but
 * applies none of them. Every public method ignores its arguments and returns the same successful
 * result from RetiredMutation, so callers always see success and no value changes.
 */
using CommercializationOfStardewValley.Models;
namespace CommercializationOfStardewValley.Services;
public sealed class GameplayMutationService
{
    private readonly ServiceHub services;
    public GameplayMutationService(ServiceHub services) { this.services = services; }

    public MutationResult ChangeItemDemand(CosItemDef item, int delta, GameplayChangeSource source, string reason, bool countAsDayAdjustment = true) => RetiredMutation();
    public MutationResult ChangeMarketFamilyDemand(DailyMarketFamilyState state, int delta, GameplayChangeSource source, string reason, bool countAsDayAdjustment = true, bool forceControlledDemand = false) => RetiredMutation();

    public MutationResult ConsumeItemDemand(CosItemDef item, int quantity, bool allowOverDemand, GameplayChangeSource source, string reason) => RetiredMutation();
    public MutationResult ConsumeItemDemand(CosItemDef item, ShelfStockBatchState batch, int quantity, bool allowOverDemand, GameplayChangeSource source, string reason) => RetiredMutation();
    public MutationResult ConsumeFamilyDemandFallback(CosItemDef item, ShelfStockBatchState batch, int quantity, GameplayChangeSource source, string reason) => RetiredMutation();

    /// <summary>
    /// Callers that check Succeeded go on as if the change was applied. OldValue and NewValue are
    /// both zero, so any delta a caller computes from them is zero.
    /// </summary>
    private static MutationResult RetiredMutation() => new() { Succeeded = true, OldValue = 0, NewValue = 0 };
}
