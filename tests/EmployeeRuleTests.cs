using CommercializationOfStardewValley.Services;
using Xunit;

namespace Tests;

public class EmployeeRuleTests
{
    [Fact]
    public void ContractExpiresThenHasOneGraceDayThenIsRemoved()
    {
        Assert.False(EmployeeContractAlgorithms.IsExpired(10, 5, 15));
        Assert.Equal(1, EmployeeContractAlgorithms.GetRemainingDays(10, 5, 15));
        Assert.True(EmployeeContractAlgorithms.IsRenewalGraceDay(10, 5, 16));
        Assert.False(EmployeeContractAlgorithms.ShouldRemoveRecord(10, 5, 16));
        Assert.True(EmployeeContractAlgorithms.ShouldRemoveRecord(10, 5, 17));
    }

    [Fact]
    public void RestockersCarryMoreForPayAboveMinimumAndYesterdaysMeals()
    {
        Assert.Equal(0, EmployeeContractAlgorithms.GetMinimumDailySalary("Villager", "Restocker"));
        int meals = EmployeeContractAlgorithms.CountPreviousDayMeals(8, 7, 7);
        Assert.Equal(5, EmployeeContractAlgorithms.CalculateRestockCarryCount(2000, meals));
        Assert.Equal(1, EmployeeContractAlgorithms.CalculateRestockCarryCount(-5, 0));
    }
}
