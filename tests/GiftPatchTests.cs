using CommercializationOfStardewValley.Models;
using CommercializationOfStardewValley.Services;
using StardewValley;
using StardewValley.Menus;
using Xunit;
using static Tests.TestInventory;

namespace Tests;

/// <summary>
/// The mod's patches of a villager's talk and gifts (NPC.checkAction, tryToReceiveActiveObject) on its
/// customers and employees, who stand in for a villager while the real one is hidden: a gift reaches the
/// villager they are, talk gives their own line, and the cursor over them offers a gift.
/// </summary>
public class GiftPatchTests : IClassFixture<GiftPatchTests.CustomerAndEmployee>
{
    private const string Shard = "(O)74";

    private readonly CustomerAndEmployee world;

    public GiftPatchTests(CustomerAndEmployee world) => this.world = world;

    /// <summary>
    /// Hires Emily and opens the stocked store; time passes until a customer and the employee are out
    /// walking. When the class is done, the customers, the employee and the player's inventory and
    /// friendships are as they were.
    /// </summary>
    public sealed class CustomerAndEmployee : IDisposable
    {
        private List<EmployeeState> employees = null!;
        private List<EmployeeCandidateState> candidates = null!;
        private List<Item> inventory = null!;
        private Dictionary<string, (Friendship Friendship, int Points, int Today, int Week)> friendships = null!;
        private List<Microsoft.Xna.Framework.Vector2> shedTiles = null!;

        /// <summary>Who was out, when one of the two was not found.</summary>
        public string Why { get; private set; } = "";

        public NPC Customer { get; private set; } = null!;

        public NPC Employee { get; private set; } = null!;

        public CustomerAndEmployee()
        {
            GameThread.Run(host =>
            {
                ProgressionState progression = ServiceHub.Active!.ProgressScopes.GetForViewer();
                this.employees = progression.Employees.ToList();
                this.candidates = progression.EmployeeCandidates.ToList();
                this.inventory = Game1.player.Items.ToList();
                this.friendships = Game1.player.friendshipData.ToDictionary(f => f.Key, f => (f.Value, f.Value.Points, f.Value.GiftsToday, f.Value.GiftsThisWeek));
                this.shedTiles = TestStore.Shed.objects.Keys.ToList();

                // Customers other tests left would keep the villager from being hired.
                host.Execute("cos_customer_reset");
                host.Execute("cos_staff_register Emily");
                TestStore.OpenStockedStore(host);
                host.Execute("cos_staff_force_start all");
                for (int i = 0; i < 60 && (this.Customer is null || this.Employee is null); i++)
                {
                    host.Execute("tick 30");
                    List<NPC> everyone = StandInWorld.AllLocations().SelectMany(location => location.characters).ToList();
                    this.Customer = everyone.FirstOrDefault(npc => npc.Name.StartsWith("COS_NPC_"))!;
                    this.Employee = everyone.FirstOrDefault(npc => npc.Name.StartsWith("COS_EMP_"))!;
                }

                this.Why = "customers: " + string.Join(", ", ServiceHub.Active!.Save.Current.MirrorCustomers.Select(c => $"{c.RealNpcName} {c.Phase}"))
                    + "; employees: " + string.Join(", ", progression.Employees.Select(e => $"{e.NpcName} {e.Phase}"));
            });
        }

        public void Dispose()
        {
            GameThread.Run(host =>
            {
                ServiceHub services = ServiceHub.Active!;
                Game1.activeClickableMenu = null;
                Game1.dialogueUp = false;
                host.Execute("cos_customer_reset");
                ProgressionState progression = services.ProgressScopes.GetForViewer();
                progression.Employees = this.employees;
                progression.EmployeeCandidates = this.candidates;
                services.Employees.CleanupRuntimeEmployees();

                // The register and the shelf placed for the class are knocked off again, so the shed keeps its room.
                host.Execute("add (W)0");
                Hold(host, "(W)0");
                foreach (var tile in TestStore.Shed.objects.Keys.Except(this.shedTiles).ToList())
                {
                    host.Execute($"warp {TestStore.Shed.NameOrUniqueName} {tile.X} {tile.Y + 2}");
                    host.Execute("tick 1");
                    host.Execute($"press MouseLeft {tile.X * 64 - Game1.viewport.X + 10} {tile.Y * 64 - Game1.viewport.Y + 10}");
                }

                for (int i = 0; i < this.inventory.Count; i++)
                    Game1.player.Items[i] = this.inventory[i];
                Game1.player.friendshipData.Clear();
                foreach ((string name, var (friendship, points, today, week)) in this.friendships)
                {
                    (friendship.Points, friendship.GiftsToday, friendship.GiftsThisWeek) = (points, today, week);
                    Game1.player.friendshipData[name] = friendship;
                }
            });
        }
    }

    private static int Count(string itemId) => Game1.player.Items.Where(item => item?.QualifiedItemId == itemId).Sum(item => item!.Stack);

    /// <summary>Puts the player on the tile below the character, the camera on them; returns the character's tile.</summary>
    private static Microsoft.Xna.Framework.Point StandBelow(Host host, NPC npc)
    {
        host.Execute($"warp {npc.currentLocation.NameOrUniqueName} {npc.TilePoint.X} {npc.TilePoint.Y + 1}");
        host.Execute("tick 1");
        return npc.TilePoint;
    }

    /// <summary>The customer and the employee, found.</summary>
    private (NPC Customer, NPC Employee) Staffed()
    {
        Assert.True(this.world.Customer is not null && this.world.Employee is not null, this.world.Why);
        return (this.world.Customer, this.world.Employee);
    }

    /// <summary>
    /// A gift handed to a customer or an employee goes to the villager they are (friendship and the day's
    /// gift), though that villager is hidden meanwhile; one of the stack leaves the inventory.
    /// </summary>
    [Fact]
    public void AGiftHandedToACustomerOrAnEmployeeGoesToTheirVillager()
    {
        GameThread.Run(host =>
        {
            var (customer, employee) = this.Staffed();
            ServiceHub services = ServiceHub.Active!;
            MirrorCustomerState state = services.Save.Current.MirrorCustomers.Single(c => customer.Name == $"COS_NPC_{c.Id[..Math.Min(12, c.Id.Length)]}");
            host.Execute($"add {Shard} 2");
            foreach ((NPC npc, string villager) in new[] { (customer, state.RealNpcName), (employee, "Emily") })
            {
                Hold(host, Shard);
                int shards = Count(Shard);
                var tile = StandBelow(host, npc);
                host.Execute($"action {tile.X} {tile.Y}");

                Assert.Equal(shards - 1, Count(Shard));
                Friendship friendship = Game1.player.friendshipData[villager];
                Assert.Equal(1, friendship.GiftsToday);
                Assert.True(friendship.Points > 0);
            }

            // The customer's line about the gift shows above their head.
            Assert.Contains(state.DisplayName, customer.textAboveHead);
        });
    }

    /// <summary>Acting on a customer or an employee with nothing in hand opens their own line, spoken by them.</summary>
    [Fact]
    public void TalkingToACustomerOrAnEmployeeShowsTheirLine()
    {
        GameThread.Run(host =>
        {
            var (customer, employee) = this.Staffed();
            Hold(host, null);
            foreach (NPC npc in new[] { customer, employee })
            {
                var tile = StandBelow(host, npc);
                host.Execute($"action {tile.X} {tile.Y}");

                var box = Assert.IsType<DialogueBox>(Game1.activeClickableMenu);
                Assert.Same(npc, box.characterDialogue?.speaker);
                Assert.False(string.IsNullOrWhiteSpace(box.message));
                Game1.activeClickableMenu = null;
            }
        });
    }

    /// <summary>With a gift in hand, the cursor over a customer or an employee turns to the gift cursor.</summary>
    [Fact]
    public void TheCursorOverACustomerOrAnEmployeeOffersTheGift()
    {
        GameThread.Run(host =>
        {
            var (customer, employee) = this.Staffed();
            host.Execute($"add {Shard}");
            Hold(host, Shard);
            foreach (NPC npc in new[] { customer, employee })
            {
                StandBelow(host, npc);
                var feet = npc.GetBoundingBox().Center;
                host.Execute($"press LeftShift {feet.X - Game1.viewport.X} {feet.Y - Game1.viewport.Y}");
                host.Execute("tick 1");
                Assert.True(Game1.giftCursor);
            }
        });
    }
}
