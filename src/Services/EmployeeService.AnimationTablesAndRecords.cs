/*
 * Holds the shared constant tables and small immutable value types of the employee service: a
 * reflection handle to a non-public NPC method, lists of lowercase word fragments for sorting
 * animation names, the roles used for debug stress runs, and readonly record structs that carry
 * route steps, exit choices, approach-probe statistics, and meal and rest assignments.
 */
using System.Reflection;
using CommercializationOfStardewValley.Models;
using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewValley;
using StardewValley.Characters;
using StardewValley.Menus;
using StardewValley.Monsters;
using StardewValley.Objects;
using StardewValley.Pathfinding;
using StardewValley.TerrainFeatures;
using StardewValley.Tools;

namespace CommercializationOfStardewValley.Services;

public sealed partial class EmployeeService
{
    /// <summary>
    /// GetMethod returns null when no matching non-public instance method exists, so callers must
    /// check this handle before invoking it.
    /// </summary>
    private static readonly MethodInfo? GetRouteEndBehaviorFunction = typeof(NPC).GetMethod("getRouteEndBehaviorFunction", BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly string[] LeisureAnimationFragments = ["dance", "drink", "guitar", "play", "skate", "exercise", "workout", "read", "write", "game", "camera", "paint", "sing", "flute", "harp"];
    /// <summary>
    /// A second, separate list of fragments kept apart from the leisure list above.
    /// </summary>
    private static readonly string[] ExcludedLeisureAnimationFragments = ["sleep", "sit", "bed", "change", "route", "end"];
    private static readonly string[] DebugStressEmployeeRoles = ["cashier", "restocker"];

    /// <summary>
    /// Readonly record structs compare by value, so two steps with equal location name and tiles
    /// count as the same step.
    /// </summary>
    private readonly record struct EmployeeRouteStepState(string NextLocationName, Point ExitTile, Point ApproachTile);
    private readonly record struct EmployeeRouteExitCandidate(string NextLocationName, Point ExitTile);
    /// <summary>
    /// Records one approach search: probe count, chosen tile, radius, elapsed milliseconds, path
    /// count and the last failure text.
    /// </summary>
    private readonly record struct EmployeeApproachProbeDiagnostic(int Probes, Point ChosenTile, int Radius, long ElapsedMs, int PathCount, string LastFailure);
    private readonly record struct EmployeeMealAssignment(string Period, string LocationName, Point TableTile, Point TargetTile, int Facing);
    private readonly record struct MealSeatCandidate(Furniture Furniture, Point TableTile, Point TargetTile, int Facing);
    private readonly record struct EmployeeRestAssignment(int Day, string LocationName, Point TargetTile, int Facing);
    private readonly partial record struct PreparedEmployeeRoute;
}
