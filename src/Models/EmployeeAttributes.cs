/*
 * Holds four mutable double employee attributes, each starting at 5.
 */
namespace CommercializationOfStardewValley.Models;

public sealed class EmployeeAttributes
{
    public double Salesmanship { get; set; } = 5;
    public double Management { get; set; } = 5;
    public double Diligence { get; set; } = 5;
    public double Strength { get; set; } = 5;
}
