/*
 * Checks the employee rules: when a contract runs out and is dropped, how many items a restocker
 * carries, how path builds are shared between employees and customers, and where the branch
 * balancer assigns restockers. The first three tests call the algorithms directly with fixed
 * numbers. The last one runs on the game thread through console commands, and it puts back the
 * employees, candidates, branches and open stores it replaced.
 */
using CommercializationOfStardewValley.Models;
using CommercializationOfStardewValley.Services;
using StardewValley;
using Xunit;

namespace Tests;

public class EmployeeRuleTests
{
    [Fact]
    public void ContractExpiresThenHasOneGraceDayThenIsRemoved()
    {
        // With the first two arguments fixed at 10 and 5, the third argument is moved a day at a
        // time: day 15 is still under contract with one day left, day 16 is the grace day and the
        // record is kept, and day 17 removes it.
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
        // The yesterday's meal count comes from the rule itself rather than a typed number. With
        // it, pay of 2000 gives a carry of 5.
        int meals = EmployeeContractAlgorithms.CountPreviousDayMeals(8, 7, 7);
        Assert.Equal(5, EmployeeContractAlgorithms.CalculateRestockCarryCount(2000, meals));
        // Negative pay with no meals still gives a carry of 1, not 0 or less.
        Assert.Equal(1, EmployeeContractAlgorithms.CalculateRestockCarryCount(-5, 0));
    }
    [Fact]
    public void NeitherEmployeesNorCustomersStarveForPathBuilds()
    {
        // Employees ask before customers each tick, as the update loop runs them; either side may ask twice.
        foreach (var (employees, customers) in new[] { (1, 2), (2, 1) })
        {
            // Each ordering gets a new budget and tally, so builds granted under one order don't
            // count toward the other.
            var budget = new SharedSimulationBudget();
            var built = new Dictionary<SharedSimulationBudgetDomain, int>();
            // Over six ticks, each side must win at least two builds even when the other side asks
            // twice per tick.
            for (int tick = 1; tick <= 6; tick++)
            {
                foreach (var domain in Enumerable.Repeat(SharedSimulationBudgetDomain.Employee, employees)
                             .Concat(Enumerable.Repeat(SharedSimulationBudgetDomain.Customer, customers)))
                {
                    if (budget.TryBeginPathBuild(tick, domain))
                        built[domain] = built.GetValueOrDefault(domain) + 1;
                }
            }
            Assert.True(built.GetValueOrDefault(SharedSimulationBudgetDomain.Employee) >= 2);
            Assert.True(built.GetValueOrDefault(SharedSimulationBudgetDomain.Customer) >= 2);
        }
    }

    /// <summary>
    /// Two restockers the balancer put in the one planned store are spread once a second branch is planned; the
    /// store chosen when their contracts are renewed holds them both.
    /// </summary>
    [Fact]
    public void TheBalancerSpreadsItsOwnAssignmentsButKeepsAContractChoice()
    {
        GameThread.Run(host =>
        {
            ServiceHub services = ServiceHub.Active!;
            ProgressionState progression = services.ProgressScopes.GetForViewer();
            var saved = (progression.Employees, progression.EmployeeCandidates, services.Save.Current.StoreBranches, services.Save.Current.OpenStores);
            string shed = TestStore.Shed.NameOrUniqueName;
            // The branches are given the same owner the viewer's progression scope uses: the
            // player's own ID with separate wallets, otherwise the shared scope's ID.
            long owner = services.ProgressScopes.UsesSeparateWallets ? Game1.player.UniqueMultiplayerID : ProgressionScopeAlgorithms.SharedScopePlayerId;
            try
            {
                (progression.Employees, progression.EmployeeCandidates) = ([], []);
                (services.Save.Current.StoreBranches, services.Save.Current.OpenStores) = ([new() { OwnerPlayerId = owner, LocationName = shed, BranchNumber = 1 }], []);
                host.Execute("cos_staff_register Haley");
                host.Execute("cos_staff_register Pierre");
                // Hired yesterday, so both are at work today.
                progression.Employees.ForEach(e => e.HiredDay--);
                host.Execute("cos_staff_role Haley restocker");
                // With only the shed planned, the balancer can place both employees in no other
                // store.
                Assert.All(progression.Employees, e => Assert.Equal(shed, e.WorkLocationName));

                services.Save.Current.StoreBranches.Add(new() { OwnerPlayerId = owner, LocationName = "FarmHouse", BranchNumber = 2 });
                host.Execute("cos_staff_role Pierre restocker");
                // The lists are sorted before comparing, so the test passes whichever employee is
                // moved to the new branch.
                Assert.Equal(new[] { "FarmHouse", shed }.Order(), progression.Employees.Select(e => e.WorkLocationName).Order());

                foreach (EmployeeState employee in progression.Employees)
                    Assert.True(services.Employees.SignOrRenewEmployee(employee.CandidateId, "restocker", employee.DailySalary, 1, shed, out _));
                Assert.All(progression.Employees, e => Assert.Equal(shed, e.WorkLocationName));
            }
            finally
            {
                (progression.Employees, progression.EmployeeCandidates) = (saved.Item1, saved.Item2);
                (services.Save.Current.StoreBranches, services.Save.Current.OpenStores) = (saved.Item3, saved.Item4);
                services.Employees.CleanupRuntimeEmployees();
            }
        });
    }
}
