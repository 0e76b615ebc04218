using System.Reflection;
using CommercializationOfStardewValley.Models;
using CommercializationOfStardewValley.Services;
using CommercializationOfStardewValley.UI;
using Microsoft.Xna.Framework;
using StardewValley;
using Xunit;
using static Tests.TestInventory;

namespace Tests;

/// <summary>The staff jobs from the start: a hire signed in the staff app, employees going home at night.</summary>
public class EmployeeJobTests
{
    /// <summary>
    /// Before the store has any rating tier, the staff app opens on the villager handed a contract and
    /// signs them on the role the menu gives every new hire, the restocker.
    /// </summary>
    [Fact]
    public void AtRatingTierZeroTheStaffAppOpensAndSignsAHireAsRestocker()
    {
        GameThread.Run(host => KeepingInventory(() =>
        {
            ProgressionState progression = ServiceHub.Active!.ProgressScopes.GetForViewer();
            var saved = (progression.HighestStoreRatingTier, progression.AllEmployeeRolesPermanentlyUnlocked,
                progression.Employees, progression.EmployeeCandidates, progression.UnlockedAppIds.ToList());
            try
            {
                (progression.HighestStoreRatingTier, progression.AllEmployeeRolesPermanentlyUnlocked) = (0, false);
                (progression.Employees, progression.EmployeeCandidates) = ([], []);
                host.Execute("cos_customer_reset");
                NPC haley = Game1.getCharacterFromName("Haley");
                host.Execute("cos_employee_contract");
                Hold(host, "(O)bratelio.COS.EmployeeContract");
                host.Execute($"warp {haley.currentLocation.NameOrUniqueName} {haley.TilePoint.X} {haley.TilePoint.Y + 1}");
                host.Execute($"action {haley.TilePoint.X} {haley.TilePoint.Y}");
                host.Execute("press Escape");

                host.Execute("cos_unlock_app employees");
                host.Execute("cos_terminal");
                Rectangle tile = TerminalDesktopTests.Tiles(Assert.IsType<ManagementTerminalDesktopMenu>(Game1.activeClickableMenu)).Single(t => t.Id == "employees").Bounds;
                host.Execute($"press MouseLeft {tile.Center.X} {tile.Center.Y}");
                var app = Assert.IsType<EmployeeMenu>(Game1.activeClickableMenu);
                Rectangle sign = (Rectangle)typeof(EmployeeMenu).GetField("actionButtonBounds", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(app)!;
                host.Execute($"press MouseLeft {sign.Center.X} {sign.Center.Y}");

                EmployeeState hired = Assert.Single(progression.Employees);
                Assert.Equal(("Haley", "restocker"), (hired.NpcName, hired.Role));
            }
            finally
            {
                Game1.activeClickableMenu = null;
                (progression.HighestStoreRatingTier, progression.AllEmployeeRolesPermanentlyUnlocked,
                    progression.Employees, progression.EmployeeCandidates) = (saved.Item1, saved.Item2, saved.Item3, saved.Item4);
                progression.UnlockedAppIds.Clear();
                progression.UnlockedAppIds.AddRange(saved.Item5);
                ServiceHub.Active!.Employees.CleanupRuntimeEmployees();
            }
        }));
    }
}
