/*
 * Records a departed employee by candidate id, name, quit day and reason.
 */
namespace CommercializationOfStardewValley.Models;

public sealed class EmployeeFormerState
{
    public string CandidateId { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public int QuitDay { get; set; }
    public string Reason { get; set; } = "";
}
