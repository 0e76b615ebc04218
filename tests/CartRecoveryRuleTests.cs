/*
 * Shows how a cart line becomes a shelf batch again. With a source snapshot, the batch keeps the
 * cart's batch id and takes the quantity passed in. Without a snapshot, it is built from the
 * cart's unit price, and a negative quantity gives 0.
 */
using CommercializationOfStardewValley.Models;
using CommercializationOfStardewValley.Services;
using Xunit;

namespace Tests;

public class CartRecoveryRuleTests
{
    [Fact]
    public void ReturnBatchTakesTheCartQuantityAndCopiesTheSnapshotDeeply()
    {
        var source = new ShelfStockBatchState { BatchId = "old", ItemId = "apple", Quantity = 40, Price = new PriceState { CustomPrice = 80 } };
        var cartItem = new CustomerCartItem { BatchId = "b7", ItemId = "apple", SourceBatchSnapshot = source };

        var restored = CartInventoryRecoveryAlgorithms.CreateReturnBatch(cartItem, 3, 12);
        // The copy's price is changed after the call, so the check on the source below proves the
        // snapshot's price was copied and not shared.
        restored.Price.CustomPrice = 1;

        Assert.Equal(("b7", 3), (restored.BatchId, restored.Quantity));
        Assert.Equal(80, source.Price.CustomPrice);
    }

    [Fact]
    public void ReturnBatchWithoutSnapshotFallsBackToTheCartPrice()
    {
        var cartItem = new CustomerCartItem { ItemId = "pear", UnitPrice = 55, StockedDay = -1 };

        // The cart has no snapshot and no batch id, and its stocked day is -1, so the result has
        // to come from the cart price and the arguments.
        var restored = CartInventoryRecoveryAlgorithms.CreateReturnBatch(cartItem, -2, 9);

        // A quantity of -2 gives 0, and the stocked day is the 9 passed in rather than the cart's
        // -1.
        Assert.Equal((55, 0, 9), (restored.Price.CustomPrice, restored.Quantity, restored.StockedDay));
        Assert.False(string.IsNullOrEmpty(restored.BatchId));
    }
}
