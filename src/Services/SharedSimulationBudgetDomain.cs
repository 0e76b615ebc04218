/*
 * Two budget domains, Customer or Employee; Customer is the default zero value.
 */
namespace CommercializationOfStardewValley.Services
{
    public enum SharedSimulationBudgetDomain
    {
        Customer,
        Employee
    }
}
