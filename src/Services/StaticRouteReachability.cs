/*
 * Three route reachability results; Deferred is zero and so the default.
 */
namespace CommercializationOfStardewValley.Services
{
    public enum StaticRouteReachability
    {
        Deferred,
        Reachable,
        Unreachable
    }
}
