/*
 * Checks that a registered employee can be let go through the spatula. Holding the spatula and
 * acting on the villager's tile opens a question, and clicking its answer keyed fire sets the
 * employee's termination day to tomorrow. The staff lists are copied before the test and put back
 * afterwards, so the registration leaves no trace.
 */
using CommercializationOfStardewValley.Models;
using CommercializationOfStardewValley.Services;
using StardewValley;
using StardewValley.Menus;
using Xunit;
using static Tests.TestInventory;

namespace Tests;

public class EmployeeTests
{
    private const string Spatula = "(T)bratelio.COS.Spatula";

    /// <summary>The spatula used on an employee asks what to do; answering "fire" lets them go the next day.</summary>
    [Fact]
    public void AnEmployeeFiredThroughTheSpatulasQuestionLeavesTheNextDay()
    {
        GameThread.Run(host =>
        {
            ProgressionState progression = ServiceHub.Active!.ProgressScopes.GetForViewer();
            // ToList copies the lists, so the finally block can restore them as they were before
            // the registration below.
            List<EmployeeState> employees = progression.Employees.ToList();
            List<EmployeeCandidateState> candidates = progression.EmployeeCandidates.ToList();
            try
            {
                host.Execute("cos_customer_reset");
                host.Execute("cos_staff_register Emily");
                EmployeeState emily = progression.Employees.Single(employee => employee.NpcName == "Emily");
                NPC villager = Game1.getCharacterFromName("Emily")!;
                host.Execute($"add {Spatula}");
                Hold(host, Spatula);
                // The player stands one tile below the villager, so the action on the villager's
                // own tile reaches them.
                host.Execute($"warp {villager.currentLocation.NameOrUniqueName} {villager.TilePoint.X} {villager.TilePoint.Y + 1}");
                host.Execute($"action {villager.TilePoint.X} {villager.TilePoint.Y}");

                var question = Assert.IsType<DialogueBox>(Game1.activeClickableMenu);
                // Single throws if no answer, or more than one, carries the key fire.
                Microsoft.Xna.Framework.Rectangle fire = question.responses.Single(answer => answer.Response.responseKey == "fire").Bounds;
                host.Execute($"press MouseLeft {fire.Center.X} {fire.Center.Y}");
                // The termination takes effect on the next day, not the current one: for example,
                // today's total day 30 gives 31.
                Assert.Equal(Game1.Date.TotalDays + 1, emily.TerminationEffectiveDay);
            }
            finally
            {
                // Both the menu and the dialogue flag are reset, so later tests do not start with
                // the question still up.
                Game1.activeClickableMenu = null;
                Game1.dialogueUp = false;
                Drop(Spatula);
                progression.Employees = employees;
                progression.EmployeeCandidates = candidates;
            }
        });
    }
}
