/*
 * One hiring candidate: kind (default "Npc"), NPC name, display name, offer day (default -1),
 * whether a contract was offered, expected salary, and an attributes object created with new().
 */
namespace CommercializationOfStardewValley.Models;

public sealed class EmployeeCandidateState
{
    public string Id { get; set; } = "";
    public string Kind { get; set; } = "Npc";
    public string NpcName { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public int OfferedDay { get; set; } = -1;
    public bool ContractOffered { get; set; }
    public int ExpectedSalary { get; set; }
    public EmployeeAttributes Attributes { get; set; } = new();
}
