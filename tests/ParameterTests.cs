using System.Collections;
using System.Reflection;
using CommercializationOfStardewValley.Models;
using CommercializationOfStardewValley.Services;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewValley;
using Xunit;

namespace Tests;

/// <summary>Parameters that callers name and the methods honour, where the job rests on them.</summary>
public class ParameterTests
{
    private static object? Call(object target, string method, params object?[] args)
        => target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(target, args);

    /// <summary>
    /// A customer warped to the next location, or whose route is repaired, walks to its shelf stand again
    /// (preserveArrival: false); a plain path reset keeps the arrival, so it doesn't wait at the stand twice.
    /// </summary>
    [Fact]
    public void ClearingAPathKeepsTheShelfArrivalUnlessTheRouteWarpsOrIsRepaired()
    {
        GameThread.Run(host =>
        {
            CustomerService customers = ServiceHub.Active!.Customers;
            var state = new MirrorCustomerState { Id = "param-test-customer", Phase = MirrorCustomerPhase.WalkingToShelf };
            void Arrive() => (state.HasArrivedAtShelfStand, state.ShelfArrivalTick) = (true, 120);
            bool Kept() => state.HasArrivedAtShelfStand && state.ShelfArrivalTick == 120;

            // ClearPath(state, preservePreparedPath, allowRepicking, keepFailureReason, clearFailureReason, preserveArrival)
            Arrive();
            Call(customers, "ClearPath", state, false, true, false, true, true);
            Assert.True(Kept());
            Call(customers, "ClearPath", state, false, true, false, true, false);
            Assert.False(state.HasArrivedAtShelfStand);
            Assert.Equal(-1, state.ShelfArrivalTick);

            // ClearPathForPhase(state, phase, clearFailureState, clearString, resetProtectedMovement, preserveArrival)
            Arrive();
            Call(customers, "ClearPathForPhase", state, state.Phase, false, true, true, true);
            Assert.True(Kept());
            Call(customers, "ClearPathForPhase", state, state.Phase, false, true, true, false);
            Assert.False(state.HasArrivedAtShelfStand);
            Assert.Equal(-1, state.ShelfArrivalTick);
        });
    }

    /// <summary>
    /// A customer snapped back to its tile keeps its stored route (ClearPathForPhase clearString: false); one
    /// re-registered keeps its target, so none is picked anew (ClearPath allowRepicking: false); one whose queue
    /// tile moved keeps the recorded path reason (clearFailureReason: false). The defaults drop all three.
    /// </summary>
    [Fact]
    public void APathResetKeepsTheRouteTargetOrReasonItsCallerKeeps()
    {
        GameThread.Run(host =>
        {
            CustomerService customers = ServiceHub.Active!.Customers;
            var state = new MirrorCustomerState { Id = "param-test-customer", Phase = MirrorCustomerPhase.WalkingToShelf };
            string key = state.Id + ":" + state.Phase;
            IDictionary Field(string name) => (IDictionary)typeof(CustomerService).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(customers)!;
            IDictionary targets = Field("activePathTargets"), locations = Field("activePathLocations"), reasons = Field("activePathReasons");
            try
            {
                void Route() => (state.PathPlanId, state.PathNodes, state.RouteIntent) = ("plan-1", new List<Point> { new(3, 4), new(3, 5) }, "shelf");
                Route();
                Call(customers, "ClearPathForPhase", state, state.Phase, false, false, true, true);
                Assert.Equal(("plan-1", 2, "shelf"), (state.PathPlanId, state.PathNodes.Count, state.RouteIntent));
                Call(customers, "ClearPathForPhase", state, state.Phase, false, true, true, true);
                Assert.Equal(("", 0, ""), (state.PathPlanId, state.PathNodes.Count, state.RouteIntent));

                void Record() => (targets[key], locations[key], reasons[key]) = (new Point(3, 5), "Town", "blocked");
                Record();
                Call(customers, "ClearPath", state, false, false, false, true, true);
                Assert.True(targets.Contains(key) && locations.Contains(key));
                Assert.False(reasons.Contains(key));
                Record();
                Call(customers, "ClearPath", state, false, true, false, false, true);
                Assert.True(reasons.Contains(key));
                Assert.False(targets.Contains(key) || locations.Contains(key));
                Call(customers, "ClearPath", state, false, true, false, true, true);
                Assert.False(reasons.Contains(key));
            }
            finally
            {
                targets.Remove(key);
                locations.Remove(key);
                reasons.Remove(key);
            }
        });
    }

    /// <summary>
    /// A cashier moves only to another store that is open today (requireOpen: true), even when no store is open;
    /// the default lists every planned store.
    /// </summary>
    [Fact]
    public void ACashierIsOfferedOnlyOpenStoresWhenOpenIsRequired()
    {
        GameThread.Run(host =>
        {
            ServiceHub services = ServiceHub.Active!;
            TestStore.OpenStockedStore(host);
            string shed = TestStore.Shed.NameOrUniqueName;
            // GetEmployeeStoreCandidates(preferOpenStores, requireOpen, includeCurrentLocation)
            List<string> Candidates(bool requireOpen) => (List<string>)Call(services.Employees, "GetEmployeeStoreCandidates", false, requireOpen, false)!;
            // The shed is a planned branch of the player's as well as today's open store.
            var branch = new StoreBranchState { OwnerPlayerId = Game1.player.UniqueMultiplayerID, LocationName = shed, BranchNumber = 99 };
            services.Save.Current.StoreBranches.Add(branch);
            try
            {
                Assert.Contains(shed, Candidates(requireOpen: true));
                services.Store.ToggleOpenForCurrentLocation();
                Assert.False(services.Store.IsStoreOpenInLocation(shed));

                Assert.DoesNotContain(shed, Candidates(requireOpen: true));
                Assert.Contains(shed, Candidates(requireOpen: false));
            }
            finally
            {
                services.Save.Current.StoreBranches.Remove(branch);
                if (!services.Store.IsStoreOpenInLocation(shed))
                    services.Store.ToggleOpenForCurrentLocation();
            }
        });
    }

    /// <summary>
    /// A restaurant queue whose layout changed tells the route reservations at once (notifyStructure: true), so
    /// a reservation index built earlier in the same tick is rebuilt; a plain queue mark leaves it.
    /// </summary>
    [Fact]
    public void AQueueLayoutChangeDropsTheRouteReservationsBuiltThisTick()
    {
        GameThread.Run(host =>
        {
            ServiceHub services = ServiceHub.Active!;
            FieldInfo indexTick = typeof(RuntimeNpcRouteService).GetField("reservationIndexTick", BindingFlags.NonPublic | BindingFlags.Instance)!;
            var dirty = (ISet<string>)typeof(CustomerService).GetField("dirtyRestaurantQueueLocations", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(services.Customers)!;
            string location = "param-test-restaurant";
            try
            {
                indexTick.SetValue(services.RuntimeRoutes, Game1.ticks);
                Call(services.Customers, "MarkRestaurantQueueDirty", location, false, false);
                Assert.Equal(Game1.ticks, indexTick.GetValue(services.RuntimeRoutes));
                Call(services.Customers, "MarkRestaurantQueueDirty", location, false, true);
                Assert.Equal(-1, indexTick.GetValue(services.RuntimeRoutes));
                Assert.Contains(location, dirty);
            }
            finally
            {
                dirty.Remove(location);
                indexTick.SetValue(services.RuntimeRoutes, -1);
            }
        });
    }

    /// <summary>
    /// After a load the runtime staff are synced at once (EnsureRuntimeEmployees warp: true), even when the next
    /// scheduled sync is still ahead; an ordinary sync waits for it.
    /// </summary>
    [Fact]
    public void ResumingCommutesAfterALoadSyncsTheStaffWithoutWaiting()
    {
        GameThread.Run(host =>
        {
            ServiceHub services = ServiceHub.Active!;
            FieldInfo nextSync = typeof(EmployeeService).GetField("nextRuntimeEmployeeSyncTick", BindingFlags.NonPublic | BindingFlags.Instance)!;
            object? before = nextSync.GetValue(services.Employees);
            int time = Game1.timeOfDay;
            // Commutes resume only before the shift ends.
            host.Execute("time 900");
            try
            {
                int later = services.WorldSimulationClock.Tick + 10_000;
                nextSync.SetValue(services.Employees, later);
                // EnsureRuntimeEmployees(force, warp)
                Call(services.Employees, "EnsureRuntimeEmployees", false, false);
                Assert.Equal(later, nextSync.GetValue(services.Employees));

                services.Employees.ResumeDailyCommutesAfterLoad();
                Assert.Equal(services.WorldSimulationClock.Tick + 30, nextSync.GetValue(services.Employees));
            }
            finally
            {
                nextSync.SetValue(services.Employees, before);
                host.Execute($"time {time}");
            }
        });
    }

    /// <summary>
    /// An employee at work whom a role change moves to another open store (TrySetEmployeeRole rebalances with
    /// warpExisting: false) walks there from where it stands: out of the farm house, over the farm, into the shed.
    /// It is not put straight into the shed.
    /// </summary>
    [Fact]
    public void AnEmployeeMovedToAnotherStoreWalksThereInsteadOfBeingWarped()
    {
        GameThread.Run(host =>
        {
            ServiceHub services = ServiceHub.Active!;
            var runtime = (IDictionary)typeof(EmployeeService).GetField("runtimeEmployees", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(services.Employees)!;
            string? Where(EmployeeState employee) => (runtime[employee.Id] as NPC)?.currentLocation?.NameOrUniqueName;
            List<EmployeeState> staff = services.ProgressScopes.GetForViewer().Employees;
            GameLocation farmHouse = Game1.getLocationFromName("FarmHouse");
            string shed = TestStore.Shed.NameOrUniqueName;
            bool shedWasOpen = services.Store.IsStoreOpenInLocation(shed);
            var placedBefore = new[] { farmHouse, TestStore.Shed }.ToDictionary(location => location, location => location.objects.Keys.ToList());
            void Toggle(string location)
            {
                host.Execute($"warp {location} 6 10");
                services.Store.ToggleOpenForCurrentLocation();
            }
            try
            {
                // Both stores are furnished; the farm house opens first and the shed is closed while the staff is hired.
                TestStore.Place(host, "CashRegister");
                TestStore.Place(host, "WoodenShelf");
                TestStore.PlaceInFarmHouse(host, "CashRegister");
                TestStore.PlaceInFarmHouse(host, "WoodenShelf");
                Toggle("FarmHouse");
                if (shedWasOpen)
                    Toggle(shed);
                host.Execute("time 900");
                host.Execute("cos_staff_register Alex");
                host.Execute("cos_staff_register Emily");
                // Hired today, they start at once.
                host.Execute("cos_staff_force_start all");
                for (int i = 0; i < 150 && !staff.All(employee => Where(employee) == "FarmHouse"); i++)
                    host.Execute("tick 60");
                Assert.All(staff, employee => Assert.Equal("FarmHouse", Where(employee)));

                // The shed opens too; Emily becomes the farm house's manager, so Alex is moved to the shed.
                Toggle(shed);
                host.Execute("cos_staff_role Emily manager");
                EmployeeState alex = staff.Single(employee => employee.WorkLocationName == shed);

                var seen = new List<string?> { Where(alex) };
                for (int i = 0; i < 100 && seen[^1] != shed; i++)
                {
                    host.Execute("tick 20");
                    if (Where(alex) != seen[^1])
                        seen.Add(Where(alex));
                }
                Assert.Equal(new[] { "FarmHouse", "Farm", shed }, seen);
            }
            finally
            {
                foreach (EmployeeState employee in staff)
                    employee.TerminationEffectiveDay = Game1.Date.TotalDays;
                services.Employees.ApplyPendingTerminations();
                if (services.Store.IsStoreOpenInLocation(shed) != shedWasOpen)
                    Toggle(shed);
                if (services.Store.IsStoreOpenInLocation("FarmHouse"))
                    Toggle("FarmHouse");
                foreach ((GameLocation location, List<Vector2> before) in placedBefore)
                {
                    foreach (Vector2 tile in location.objects.Keys.Except(before).ToList())
                    {
                        location.objects[tile].performRemoveAction();
                        location.objects.Remove(tile);
                    }
                }
            }
        });
    }

    /// <summary>UiText.DrawBounded (internal to the mod) with its defaults but the named arguments given, and no overflow tooltip.</summary>
    private static void DrawBounded(SpriteBatch batch, SpriteFont font, Rectangle bounds, Color color, params (string Name, object Value)[] named)
    {
        MethodInfo draw = typeof(CommercializationOfStardewValley.ModEntry).Assembly.GetType("CommercializationOfStardewValley.UI.UiText")!.GetMethod("DrawBounded")!;
        var given = named.Append(("b", batch)).Append(("font", font)).Append(("text", "Parsnips")).Append(("bounds", bounds)).Append(("color", color))
            .Append(("showOverflowTooltip", false)).ToDictionary(arg => arg.Name, arg => arg.Value);
        draw.Invoke(null, draw.GetParameters().Select(parameter => given.GetValueOrDefault(parameter.Name!, Type.Missing)).ToArray());
    }

    /// <summary>
    /// The shop app's labels draw with a shadow (shadow: true): a dark copy under the text, which plain text lacks.
    /// The area editor's labels are drawn at its scale (baseScale) and centred (horizontalAlignment).
    /// </summary>
    [Fact]
    public void BoundedTextDrawsTheShadowScaleAndAlignmentItsCallerNames()
    {
        GameThread.Run(host =>
        {
            GraphicsDevice device = Game1.graphics.GraphicsDevice;
            RenderTargetBinding[] previous = device.GetRenderTargets();
            using var target = new RenderTarget2D(device, 240, 48);
            using var batch = new SpriteBatch(device);
            // The stand-in's fonts draw blanks: this one draws every letter as a solid white cell.
            using var white = new Texture2D(device, 8, 12);
            white.SetData(Enumerable.Repeat(Color.White, 8 * 12).ToArray());
            var letters = Enumerable.Range('A', 58).Select(c => (char)c).ToList();
            var font = new SpriteFont(white, letters.Select(_ => new Rectangle(0, 0, 8, 12)).ToList(), letters.Select(_ => new Rectangle(0, 0, 8, 12)).ToList(),
                letters, 14, 0f, letters.Select(_ => new Vector3(0, 8, 0)).ToList(), null);
            var bounds = new Rectangle(8, 4, 220, 40);
            // The columns the text darkens on white.
            List<int> DarkColumns(Color color, params (string, object)[] named)
            {
                device.SetRenderTarget(target);
                device.Clear(Color.White);
                batch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp);
                DrawBounded(batch, font, bounds, color, named);
                batch.End();
                device.SetRenderTargets(previous);
                var pixels = new Color[target.Width * target.Height];
                target.GetData(pixels);
                return Enumerable.Range(0, target.Width).Where(x => Enumerable.Range(0, target.Height).Any(y => pixels[y * target.Width + x].R < 250)).ToList();
            }

            // White text on white: only a shadow can darken a pixel.
            Assert.Empty(DarkColumns(Color.White, ("shadow", false)));
            Assert.NotEmpty(DarkColumns(Color.White, ("shadow", true)));

            List<int> full = DarkColumns(Color.Black), small = DarkColumns(Color.Black, ("baseScale", (float?)0.5f));
            Assert.Equal(bounds.X, full[0]);
            Assert.InRange(small.Count, full.Count / 2 - 2, full.Count / 2 + 2);
            Type alignment = typeof(CommercializationOfStardewValley.ModEntry).Assembly.GetType("CommercializationOfStardewValley.UI.UiTextAlignment")!;
            List<int> centred = DarkColumns(Color.Black, ("horizontalAlignment", Enum.Parse(alignment, "Center")));
            Assert.InRange(centred[0] - bounds.Left - (bounds.Right - 1 - centred[^1]), -1, 1);
        });
    }
}
