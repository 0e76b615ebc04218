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

    /// <summary>
    /// A cashier and a restocker at work in the store walk home after the 22:00 shift end: by 26:00 each
    /// is off duty, their stand-in walkers are gone and the villagers they are stand in town again.
    /// </summary>
    [Fact]
    public void AfterTheShiftEndEachEmployeeReachesHomeAndTheVillagerIsBack()
    {
        GameThread.Run(host =>
        {
            ServiceHub services = ServiceHub.Active!;
            ProgressionState progression = services.ProgressScopes.GetForViewer();
            var saved = (progression.Employees, progression.EmployeeCandidates, Game1.player.Money, Game1.player.Items.ToList());
            var placedBefore = TestStore.Shed.objects.Keys.ToHashSet();
            string[] names = ["Haley", "Pierre"];
            try
            {
                (progression.Employees, progression.EmployeeCandidates) = ([], []);
                host.Execute("cos_customer_reset");
                foreach (string name in names)
                    host.Execute($"cos_staff_register {name}");
                host.Execute("cos_staff_role Haley cashier");
                TestStore.OpenStockedStore(host);
                host.Execute("cos_staff_force_start all");
                for (int i = 0; i < 40 && !progression.Employees.All(e => e.Phase is "cashiering" or "wandering" or "restocking"); i++)
                    host.Execute("tick 300");

                host.Execute("time 2200");
                for (int i = 0; i < 40 && progression.Employees.Any(e => e.Phase != "idle"); i++)
                    host.Execute("tick 300");

                Assert.All(progression.Employees, e => Assert.Equal("idle", e.Phase));
                Assert.DoesNotContain(StandInWorld.AllLocations().SelectMany(location => location.characters), npc => npc.Name.StartsWith("COS_EMP_"));
                Assert.All(names, name => Assert.False(Game1.getCharacterFromName(name).IsInvisible));
            }
            finally
            {
                host.Execute("cos_customer_reset");
                (progression.Employees, progression.EmployeeCandidates) = (saved.Item1, saved.Item2);
                services.Employees.CleanupRuntimeEmployees();
                foreach (string name in names)
                    Game1.getCharacterFromName(name).IsInvisible = false;
                // The register and shelf placed here are taken away, so later tests find free tiles in the shed.
                foreach (Vector2 tile in TestStore.Shed.objects.Keys.Where(tile => !placedBefore.Contains(tile)).ToList())
                    TestStore.Shed.objects.Remove(tile);
                Game1.player.Money = saved.Item3;
                for (int i = 0; i < saved.Item4.Count; i++)
                    Game1.player.Items[i] = saved.Item4[i];
            }
        });
    }
}
