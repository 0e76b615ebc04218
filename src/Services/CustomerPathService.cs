/*
 * Picks one of two route managers depending on whether a location is outdoors. Both managers build
 * the game's PathFindController through one shared factory, so indoor and outdoor customers get
 * identical controller settings.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using StardewValley;
using StardewValley.Pathfinding;

namespace CommercializationOfStardewValley.Services;

/// <summary>Creates bounded customer routes in the correct indoor or outdoor NPC path space.</summary>
public sealed class CustomerPathService
{
    public CustomerPathService(ServiceHub services)
    {
        Indoor = new CustomerRouteManager(this, CustomerPathDomain.Indoor);
        Outdoor = new CustomerRouteManager(this, CustomerPathDomain.Outdoor);
    }

    public CustomerRouteManager Indoor { get; }

    public CustomerRouteManager Outdoor { get; }

    public CustomerRouteManager ForLocation(GameLocation location)
    {
        return location.IsOutdoors
            ? Outdoor
            : Indoor;
    }

    internal PathFindController CreateController(
        Stack<Point> path,
        GameLocation location,
        NPC npc,
        Point target)
    {
        // Every customer controller is built with these same three settings, whichever manager
        // asks for it.
        return new PathFindController(path, location, npc, target)
        {
            nonDestructivePathing = true,
            NPCSchedule = true,
            finalFacingDirection = -1
        };
    }
}

/// <summary>
/// Carries only its Domain tag; CreateController forwards to the owning service, so indoor and
/// outdoor routes differ only in that tag.
/// </summary>
public sealed class CustomerRouteManager
{
    private readonly CustomerPathService owner;

    internal CustomerRouteManager(CustomerPathService owner, CustomerPathDomain domain)
    {
        this.owner = owner;
        Domain = domain;
    }

    public CustomerPathDomain Domain { get; }

    public PathFindController CreateController(
        Stack<Point> path,
        GameLocation location,
        NPC npc,
        Point target)
    {
        return owner.CreateController(path, location, npc, target);
    }
}
