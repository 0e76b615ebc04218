// Stand-in for the game (StardewValley): what the players share (here, money: one purse, or a wallet each).
using Netcode;

namespace StardewValley;

public class FarmerTeam
{
    /// <summary>Each player has their own money (otherwise the team shares one purse).</summary>
    public readonly NetBool useSeparateWallets = new(false);

    private readonly Dictionary<long, int> money = new();

    public int GetIndividualMoney(Farmer who)
    {
        return this.money.TryGetValue(this.WalletOf(who), out int value) ? value : 0;
    }

    public void SetIndividualMoney(Farmer who, int value)
    {
        this.money[this.WalletOf(who)] = value;
    }

    /// <summary>The wallet a player's money is in: their own, or the shared one (key 0).</summary>
    private long WalletOf(Farmer who) => this.useSeparateWallets.Value ? who.UniqueMultiplayerID : 0;

    public void AddIndividualMoney(Farmer who, int delta)
    {
        this.SetIndividualMoney(who, this.GetIndividualMoney(who) + delta);
    }
}
