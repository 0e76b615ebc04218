/*
 * Checks three pure algorithms directly, with no game running: branch normalisation, gift box cost
 * rounding, and review value scoring.
 */
using CommercializationOfStardewValley.Models;
using CommercializationOfStardewValley.Services;
using Xunit;

namespace Tests;

public class StoreRuleTests
{
    [Fact]
    public void BranchesMergeByBuildingOrLocationAndGetUniqueNumbers()
    {
        // Normalize merges the second entry into the first by matching " shed " to "Shed" and
        // keeps its name "Main". It drops the entry with a blank building and location. It
        // renumbers Barn's clashing 1 to 2.
        var branches = StoreBranchAlgorithms.Normalize(new[]
        {
            new StoreBranchState { BuildingId = "b1", LocationName = "Shed", BranchNumber = 1 },
            new StoreBranchState { BuildingId = "", LocationName = " shed ", CustomDisplayName = "Main" },
            new StoreBranchState { BuildingId = "b2", LocationName = "Barn", BranchNumber = 1 },
            new StoreBranchState { BuildingId = " ", LocationName = "" },
        });

        Assert.Equal(2, branches.Count);
        Assert.Equal("Main", branches[0].CustomDisplayName);
        Assert.Equal(new[] { 1, 2 }, branches.Select(b => b.BranchNumber));
        Assert.Equal(0, StoreBranchAlgorithms.GetFirstAvailableNumber(branches, 2));
    }

    [Fact]
    public void GiftBoxCostRoundsUpToHundredsIgnoringNegatives()
    {
        // Negatives are left out: 120 + 85 = 205, rounded up to 300; with only -1 the cost is 0.
        Assert.Equal(300, GiftBoxPricingAlgorithms.RoundCostToHundreds(new[] { 120, 85, -50 }));
        Assert.Equal(0, GiftBoxPricingAlgorithms.RoundCostToHundreds(new[] { -1 }));
    }

    [Fact]
    public void ReviewValueRewardsDiscountStepsAndPunishesExcessPremium()
    {
        var rules = new ReviewScoringRulesDef();
        // Under the default rules, a price of 80 against 100 scores 4, 110 scores 1 and 150 scores
        // 0.
        Assert.Equal(4f, ReviewScoringAlgorithms.EvaluateItemValue(80, 100, 10f, rules).Score);
        Assert.Equal(1f, ReviewScoringAlgorithms.EvaluateItemValue(110, 100, 10f, rules).Score);
        Assert.Equal(0f, ReviewScoringAlgorithms.EvaluateItemValue(150, 100, 10f, rules).Score);
    }
}
