using CommercializationOfStardewValley.Services;
using Xunit;

namespace Tests;

public class EmployeeRuleTests
{
    [Fact]
    public void ContractExpiresThenHasOneGraceDayThenIsRemoved()
    {
        // With (10, 5), day 15 still has one day left. Day 16 is the grace day, and the record
        // survives it. Day 17 removes it.
        Assert.False(EmployeeContractAlgorithms.IsExpired(10, 5, 15));
        Assert.Equal(1, EmployeeContractAlgorithms.GetRemainingDays(10, 5, 15));
        Assert.True(EmployeeContractAlgorithms.IsRenewalGraceDay(10, 5, 16));
        Assert.False(EmployeeContractAlgorithms.ShouldRemoveRecord(10, 5, 16));
        Assert.True(EmployeeContractAlgorithms.ShouldRemoveRecord(10, 5, 17));
    }

    [Fact]
    public void RestockersCarryMoreForPayAboveMinimumAndYesterdaysMeals()
    {
        // A villager restocker has no salary floor.
        Assert.Equal(0, EmployeeContractAlgorithms.GetMinimumDailySalary("Villager", "Restocker"));
        int meals = EmployeeContractAlgorithms.CountPreviousDayMeals(8, 7, 7);
        // Pay of 2000 together with yesterday's meals gives 5 items. Negative pay with no meals
        // still carries 1.
        Assert.Equal(5, EmployeeContractAlgorithms.CalculateRestockCarryCount(2000, meals));
        Assert.Equal(1, EmployeeContractAlgorithms.CalculateRestockCarryCount(-5, 0));
    }
    [Fact]
    public void NeitherEmployeesNorCustomersStarveForPathBuilds()
    {
        // Employees ask before customers each tick, as the update loop runs them; either side may ask twice.
        foreach (var (employees, customers) in new[] { (1, 2), (2, 1) })
        {
            var budget = new SharedSimulationBudget();
            var built = new Dictionary<SharedSimulationBudgetDomain, int>();
            for (int tick = 1; tick <= 6; tick++)
            {
                foreach (var domain in Enumerable.Repeat(SharedSimulationBudgetDomain.Employee, employees)
                             .Concat(Enumerable.Repeat(SharedSimulationBudgetDomain.Customer, customers)))
                {
                    // The budget is shared by both domains. Whichever side asks more often each
                    // tick, over 6 ticks each must still get at least 2 builds.
                    if (budget.TryBeginPathBuild(tick, domain))
                        built[domain] = built.GetValueOrDefault(domain) + 1;
                }
            }
            Assert.True(built.GetValueOrDefault(SharedSimulationBudgetDomain.Employee) >= 2);
            Assert.True(built.GetValueOrDefault(SharedSimulationBudgetDomain.Customer) >= 2);
        }
    }
}
