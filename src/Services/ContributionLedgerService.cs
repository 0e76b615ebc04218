using CommercializationOfStardewValley.Models;
using StardewValley;

namespace CommercializationOfStardewValley.Services;

/// <summary>
/// Each player's personal contribution for this session: the checkout revenue credited to them as
/// claimant (from CheckoutService) and the money they spent on store purchases (from
/// EconomyService). It is kept in memory only, keyed by player id, and is what the shop app's
/// personal contribution line shows.
/// </summary>
public sealed class ContributionLedgerService
{
    private readonly Dictionary<long, PlayerContributionFacts> facts = new();

    /// <summary>Credits a checkout share to the player who claimed the checkout.</summary>
    public void RecordCheckoutRevenue(Farmer claimant, int sales)
    {
        // Only positive shares count; a zero or negative share leaves the record unchanged.
        if (claimant is null || sales <= 0)
            return;
        GetOrCreate(claimant.UniqueMultiplayerID).CheckoutRevenue += sales;
    }

    /// <summary>Adds money the player spent (a positive amount) to their investment.</summary>
    public void RecordSpending(Farmer player, int amount)
    {
        if (player is null || amount <= 0)
            return;
        GetOrCreate(player.UniqueMultiplayerID).Spent += amount;
    }

    /// <summary>
    /// The player's totals as a copy, so a caller cannot change the ledger through it; a player
    /// with nothing recorded gets zeros.
    /// </summary>
    public PlayerContributionFacts Get(Farmer? player)
    {
        long playerId = player?.UniqueMultiplayerID ?? 0L;
        if (!facts.TryGetValue(playerId, out PlayerContributionFacts? recorded))
            return new PlayerContributionFacts { PlayerId = playerId };
        return new PlayerContributionFacts
        {
            PlayerId = recorded.PlayerId,
            Spent = recorded.Spent,
            CheckoutRevenue = recorded.CheckoutRevenue,
            Version = recorded.Version
        };
    }

    private PlayerContributionFacts GetOrCreate(long playerId)
    {
        if (!facts.TryGetValue(playerId, out PlayerContributionFacts? record))
        {
            record = new PlayerContributionFacts { PlayerId = playerId };
            facts[playerId] = record;
        }
        return record;
    }
}
