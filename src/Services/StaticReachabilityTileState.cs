/*
 * Per-tile reachability state stored as a byte; Unknown is zero, so zero-initialized storage reads
 * as Unknown.
 */
namespace CommercializationOfStardewValley.Services
{
    internal enum StaticReachabilityTileState : byte
    {
        Unknown,
        Blocked,
        Reachable
    }
}
