/*
 * Drives ContractProgressAlgorithms.ApplyEvent with hand-built contracts and events. Item ids
 * match without regard to case, service-fee lines count toward nothing and progress stops at the
 * required amount. Only contracts whose status reads active move, in either case.
 */
using CommercializationOfStardewValley.Models;
using CommercializationOfStardewValley.Services;
using Xunit;

namespace Tests;

public class ContractRuleTests
{
    /// <summary>
    /// Builds a contract with id c1 holding the given objectives; the status string decides whether
    /// events move it.
    /// </summary>
    private static ContractState Contract(string status, params ContractObjectiveState[] objectives)
        => new() { ContractId = "c1", Status = status, Objectives = objectives.ToList() };

    /// <summary>
    /// Every line is a valid product; fee marks it as a service fee, which the objectives skip.
    /// </summary>
    private static ContractProgressItemLine Line(string itemId, int quantity, int revenue = 0, bool fee = false)
        => new() { ItemId = itemId, Quantity = quantity, Revenue = revenue, IsValidProduct = true, IsServiceFee = fee };

    [Fact]
    public void CheckoutMovesActiveObjectivesOnlyByMatchingSellableLinesUpToRequired()
    {
        var sales = new ContractObjectiveState { Type = "product_sales", ItemId = "apple", Required = 5, Progress = 1 };
        var revenue = new ContractObjectiveState { Type = "product_revenue", Required = 1000 };
        var inactive = new ContractObjectiveState { Type = "product_sales", ItemId = "apple", Required = 5 };
        var progressEvent = new ContractProgressEvent
        {
            EventId = "e1",
            Type = "CheckoutSettled",
            Items = { Line("APPLE", 9, 300), Line("pear", 2, 50), Line("apple", 3, 99, fee: true) },
        };

        var result = ContractProgressAlgorithms.ApplyEvent(new[] { Contract("Active", sales, revenue), Contract("Done", inactive) }, progressEvent);

        // 1 plus the 9 of the APPLE line would be 10, capped at the required 5. The pear line and
        // the fee line add nothing.
        Assert.Equal(5, sales.Progress);
        // The revenue objective names no item, so it sums every non-fee line: 300 + 50 = 350.
        Assert.Equal(350, revenue.Progress);
        Assert.Equal(0, inactive.Progress);
        // One change for each objective that moved, the sales one and the revenue one, and none
        // for the Done contract.
        Assert.Equal(2, result.Changes.Count);
        // A checkout event with no lines moves nothing and reports no change.
        Assert.Empty(ContractProgressAlgorithms.ApplyEvent(new[] { Contract("Active", revenue) }, new ContractProgressEvent { Type = "CheckoutSettled" }).Changes);
    }

    [Fact]
    public void DistinctStockCountsEachItemOnce()
    {
        var distinct = new ContractObjectiveState { Type = "distinct_product_stock", Required = 3 };
        var contracts = new[] { Contract("active", distinct) };
        ContractProgressAlgorithms.ApplyEvent(contracts, new ContractProgressEvent { EventId = "s1", Type = "ShelfStocked", Items = { Line("a", 2), Line("b", 1) } });
        ContractProgressAlgorithms.ApplyEvent(contracts, new ContractProgressEvent { EventId = "s2", Type = "ShelfStocked", Items = { Line("A", 4) } });
        // The lines a and b make 2. A on the second event is the same item as a, so it adds
        // nothing, and the lowercase active status still counts.
        Assert.Equal(2, distinct.Progress);
    }
}
