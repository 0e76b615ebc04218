using System.Reflection;
using CommercializationOfStardewValley.Models;
using CommercializationOfStardewValley.Services;
using CommercializationOfStardewValley.UI;
using Microsoft.Xna.Framework;
using StardewValley;
using StardewValley.Objects;
using Xunit;
using static Tests.TestInventory;

namespace Tests;

/// <summary>The staff jobs from the start: a hire signed in the staff app, employees going home at night, restocking from the warehouse.</summary>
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

    /// <summary>
    /// A restocker at work fills the shelf customers sold empty from a chest of parsnips in the warehouse area
    /// drawn around it in the store area editor (F2).
    /// </summary>
    [Fact]
    public void ARestockerFillsAShelfSoldEmptyFromTheWarehouseChest()
    {
        GameThread.Run(host => KeepingInventory(() =>
        {
            ServiceHub services = ServiceHub.Active!;
            ProgressionState progression = services.ProgressScopes.GetForViewer();
            var saved = (progression.Employees, progression.EmployeeCandidates, Game1.player.Money, services.Save.Current.CustomerAutoSpawnPaused);
            var placedBefore = TestStore.Shed.objects.Keys.ToHashSet();
            int areasBefore = services.Save.Current.StoreAreas.Count;
            List<ShelfState> setAside = [];
            try
            {
                (progression.Employees, progression.EmployeeCandidates) = ([], []);
                TestStore.OpenStockedStore(host);
                services.Save.Current.CustomerAutoSpawnPaused = true;
                ShelfState shelf = services.Save.Current.Shelves.Last(s => s.ShelfDefId == "wooden-shelf" && s.LocationName == TestStore.Shed.NameOrUniqueName);
                // Shelves earlier tests left in the shed are set aside, so the restocker's only shelf with room is this one.
                setAside = services.Store.GetPlacedShelves(TestStore.Shed.NameOrUniqueName).Where(other => other != shelf).ToList();
                services.Save.Current.Shelves.RemoveAll(setAside.Contains);
                // Sold empty, as each sale takes one from its batch.
                services.Store.GetShelfSlot(shelf).Batches.ForEach(batch => batch.Quantity = 0);
                services.Store.PersistShelfState(shelf);

                host.Execute("add (BC)130");
                Hold(host, "(BC)130");
                host.Execute("place 11 4");
                var chest = Assert.IsType<Chest>(TestStore.Shed.objects[new Vector2(11, 4)]);
                chest.addItem(ItemRegistry.Create("(O)24", 6)!);
                host.Execute("press F2");
                // The warehouse group's button in the editor's panel, then tiles (11, 3) to (12, 5) around the chest.
                host.Execute("press MouseLeft 160 496");
                host.Execute("drag 960 112 1024 240");
                host.Execute("press Escape");

                host.Execute("cos_staff_register Pierre");
                host.Execute("cos_staff_force_start all");
                for (int i = 0; i < 60 && services.Store.GetShelfSlot(shelf).Quantity == 0; i++)
                    host.Execute("tick 300");

                int stocked = services.Store.GetShelfSlot(shelf).Quantity;
                Assert.True(stocked > 0);
                Assert.Equal(6 - stocked, chest.Items.Where(item => item?.QualifiedItemId == "(O)24").Sum(item => item.Stack));
            }
            finally
            {
                host.Execute("cos_customer_reset");
                (progression.Employees, progression.EmployeeCandidates, Game1.player.Money, services.Save.Current.CustomerAutoSpawnPaused) = saved;
                services.Employees.CleanupRuntimeEmployees();
                Game1.getCharacterFromName("Pierre").IsInvisible = false;
                services.Save.Current.StoreAreas.RemoveRange(areasBefore, services.Save.Current.StoreAreas.Count - areasBefore);
                services.Save.Current.Shelves.AddRange(setAside);
                // The register, shelf and chest placed here are taken away, object and saved state.
                foreach (Vector2 tile in TestStore.Shed.objects.Keys.Where(tile => !placedBefore.Contains(tile)).ToList())
                {
                    TestStore.Shed.objects.Remove(tile);
                    services.Save.Current.Shelves.RemoveAll(s => s.LocationName == TestStore.Shed.NameOrUniqueName && new Vector2(s.TileX, s.TileY) == tile);
                }
            }
        }));
    }
}
