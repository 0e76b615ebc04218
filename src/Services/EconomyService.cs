/*
 * Tracks business revenue for each owner and, at the end of the business day, settles it into the
 * vanilla farmer wallets. AddLedger adds signed amounts to an owner scope's DailyRevenue and
 * appends a ledger row. CloseStoreAndSettle goes through each settlement owner, lets the employee
 * service adjust the day's revenue once, moves what it can into the wallet through
 * EconomyOwnerAlgorithms.CalculateSettlement, and records a final-settlement ledger row.
 * SettleAtTenIfNeeded and RollOverDay decide when settlement runs, and RollOverDay then resets the
 * per-day fields. RevenueChangeVersion rises whenever revenue or money actually moves.
 */
using CommercializationOfStardewValley.Models;
using StardewModdingAPI;
using StardewValley;

namespace CommercializationOfStardewValley.Services;
public sealed class EconomyService
{
    /// <summary>Reserved by COS save data for the terminal end-of-day settlement record type.</summary>
    private const string FinalSettlementTypeKey = "ledger.type.final_settlement";

    private readonly SaveDataService save;
    private readonly ProgressScopeService progressScopes;
    private readonly FilteredMonitor monitor;
    /// <summary>
    /// Optional collaborators attached after construction. Each use goes through a null-conditional
    /// call, so an unattached service is skipped rather than failing.
    /// </summary>
    private PosterService? posters;
    private EmployeeService? employees;
    private ContributionLedgerService? contributions;

    public EconomyService(SaveDataService save, ProgressScopeService progressScopes, FilteredMonitor monitor)
    {
        this.save = save;
        this.progressScopes = progressScopes;
        this.monitor = monitor;
    }

    /// <summary>Monotonic generation shared by all sales-cache families; increments at every actual revenue mutation.</summary>
    public int RevenueChangeVersion { get; private set; }

    public void AttachPosterService(PosterService posterService) =>
        this.posters = posterService;

    public void AttachEmployeeService(EmployeeService employeeService) =>
        this.employees = employeeService;

    public void AttachContributionLedger(ContributionLedgerService contributionLedger) =>
        this.contributions = contributionLedger;

    /// <summary>
    /// Uses the vanilla wallet mode as the only source of truth. Solo mutual aid falls back to the master player;
    /// shared progression never stores a wallet owner.
    /// </summary>
    public long ResolveOwnerPlayerId(long requestedOwnerPlayerId = 0L)
    {
        // The master falls back to the local player, and the wallet mode is read from the local
        // player's team. With no farmer at all, the mode counts as shared. Example: separate
        // wallets, request 0, master id 42 gives 42. Shared wallets give 0 for any request.
        Farmer? master = Game1.MasterPlayer ?? Game1.player;
        bool useSeparateWallets = (Game1.player ?? master)?.team?.useSeparateWallets.Value == true;
        return EconomyOwnerAlgorithms.ResolveScopeOwnerId(
            useSeparateWallets,
            requestedOwnerPlayerId,
            master?.UniqueMultiplayerID ?? 0L);
    }

    /// <summary>
    /// A listed branch may only credit its own owner's progress. A map warehouse is never invented into COS.
    /// </summary>
    public long ResolveBranchOwnerPlayerId(string locationName) =>
        this.ResolveOwnerPlayerId(this.progressScopes.GetBranchOwnerPlayerId(locationName, Game1.MasterPlayer ?? Game1.player));

    public void AddLedger(
        string typeKey,
        int amount,
        string detailKey,
        string detailValue = "",
        int? day = null,
        long ownerPlayerId = 0L)
    {
        // The owner is resolved before the scope is looked up, so in shared-wallet mode every
        // entry lands in scope 0 whatever owner was passed.
        long ownerId = this.ResolveOwnerPlayerId(ownerPlayerId);
        ProgressionState progress = this.progressScopes.GetForPlayerId(ownerId);
        if (typeKey.Equals("ledger.type.purchase", StringComparison.OrdinalIgnoreCase)
            && amount < 0
            && Game1.player is not null)
        {
            // Client-authoritative save instances cannot read host-side COS purchase ledgers. The
            // session sums the actual vanilla negative money deltas, recorded before COS debits them.
            this.contributions?.RecordSpending(Game1.player, -amount);
        }

        // DailyRevenue is a COS-owned margin income bucket: clerk pay is computed as a liability, not
        // reserved from this bucket first, so it flows through unchanged. At end of day anything still
        // unpaid subtracts from liquid cash instead of rewriting the income to zero.
        progress.DailyRevenue += amount;
        // A zero amount still gets a ledger row, but it leaves the version unchanged so revenue
        // caches are not needlessly invalidated.
        if (amount != 0)
        {
            this.RevenueChangeVersion++;
        }
        // Without an explicit day the row is stamped with the current absolute day count.
        progress.Ledger.Add(new()
        {
            OwnerPlayerId = ownerId,
            Day = day ?? Game1.Date.TotalDays,
            TypeKey = typeKey,
            Amount = amount,
            DetailKey = detailKey,
            DetailValue = detailValue
        });
    }

    public int CloseStoreAndSettle()
    {
        // The public entry settles for today. RollOverDay calls the private overload with
        // yesterday instead.
        return this.CloseStoreAndSettle(Game1.Date.TotalDays);
    }

    private int CloseStoreAndSettle(int settlementDay)
    {
        int totalMoney = 0;
        foreach (long ownerPlayerId in this.GetSettlementOwnerIds())
        {
            ProgressionState progress = this.progressScopes.GetForPlayerId(ownerPlayerId);
            int original = progress.DailyRevenue;
            // DailySettlementDay marks scopes already settled for this day. A second close on the
            // same day (for example after the 22:00 settlement) does not apply employee pay again.
            if (progress.DailySettlementDay != settlementDay)
            {
                original = this.employees?.ApplyDailySettlement(original, settlementDay, ownerPlayerId) ?? original;
            }
            // If the owner or team cannot be found, nothing is settled and the whole amount stays
            // in RemainingRevenue for a later attempt.
            OwnerSettlementResult settlement = this.TrySettleVanillaMoney(ownerPlayerId, original);

            // Totals only change by what actually reached the wallet, so a negative settlement
            // lowers them.
            progress.TotalRevenue += settlement.SettledAmount;
            progress.MonthlyRevenue += settlement.SettledAmount;
            // Negative leftovers stay as owner debt. Example: 300 money and -500 revenue settle
            // -300, leaving -200 here and 0 money.
            progress.DailyRevenue = settlement.RemainingRevenue;
            progress.DailySettlementDay = settlementDay;
            progress.Ledger.Add(new()
            {
                OwnerPlayerId = ownerPlayerId,
                Day = settlementDay,
                TypeKey = EconomyService.FinalSettlementTypeKey,
                Amount = settlement.SettledAmount,
                DetailKey = "ledger.detail.closed"
            });
            // Bumps the version when money moved or when employee settlement changed the day's
            // figure. A day of 0 revenue with nothing paid leaves the version unchanged.
            if (settlement.SettledAmount != 0 || original != settlement.RemainingRevenue)
            {
                this.RevenueChangeVersion++;
            }

            totalMoney += settlement.SettledAmount;
            if (settlement.RemainingRevenue < 0)
            {
                this.monitor.Log(
                    $"COS settlement left unpaid revenue debt: owner={ownerPlayerId}, remaining={settlement.RemainingRevenue}, original={original}, settled={settlement.SettledAmount}",
                    LogLevel.Info);
            }
        }

        // The store closes globally only after every owner is settled: open branches are cleared
        // and the customer timer is reset.
        SaveData data = this.save.Current;
        data.IsStoreOpen = false;
        data.OpenStores.Clear();
        data.NextCustomerTime = 0;
        this.monitor.Log(I18n.Get("debug.closed", new { money = totalMoney }), LogLevel.Info);
        // The sum across owners, which can be negative when debts were paid from cash.
        return totalMoney;
    }

    public int GetBusinessRevenueForDay(int day)
    {
        // Uses the local player's id, so in separate-wallet mode it reports that player's own
        // scope.
        return this.GetBusinessRevenueForDay(day, this.ResolveOwnerPlayerId(Game1.player?.UniqueMultiplayerID ?? 0L));
    }

    public int GetBusinessRevenueForDay(int day, long ownerPlayerId)
    {
        // The day total comes from the final-settlement rows in the resolved scope's ledger.
        ProgressionState progress = this.progressScopes.GetForPlayerId(this.ResolveOwnerPlayerId(ownerPlayerId));
        return RevenueHistoryAlgorithms.GetBusinessTotalForDay(
            this.GetLedgerEntries(progress),
            day,
            EconomyService.FinalSettlementTypeKey);
    }

    public IReadOnlyList<DailyRevenueTotal> GetRecentBusinessRevenueDays(int endDayInclusive, int dayCount)
    {
        // Reads the ledger of the scope the progress service returns for a null viewer.
        ProgressionState progress = this.progressScopes.GetForViewer(null);
        return RevenueHistoryAlgorithms.BuildRecentBusinessCalendarDays(
            this.GetLedgerEntries(progress),
            endDayInclusive,
            dayCount,
            EconomyService.FinalSettlementTypeKey);
    }

    public bool SettleAtTenIfNeeded(int timeOfDay)
    {
        // Game time is an hhmm integer, so 2200 means 10 PM.
        if (timeOfDay < 2200)
        {
            return false;
        }

        List<long> ownerIds = this.GetSettlementOwnerIds();
        // Settlement is skipped when there are no owners, when every owner is already settled
        // today, or when no store is open and every DailyRevenue is zero.
        if (ownerIds.Count == 0
            || ownerIds.All(owner => this.progressScopes.GetForPlayerId(owner).DailySettlementDay == Game1.Date.TotalDays)
            || (this.save.Current.OpenStores.Count == 0
                && ownerIds.All(owner => this.progressScopes.GetForPlayerId(owner).DailyRevenue == 0)))
        {
            return false;
        }

        this.CloseStoreAndSettle();
        return true;
    }

    public void RollOverDay()
    {
        // On the first day this is -1, and then neither settlement nor a previous-day total is
        // computed.
        int previousDay = Game1.Date.TotalDays - 1;

        // Settle a store left open or unsettled revenue for the previous day before the daily reset below.
        List<long> ownerIds = this.GetSettlementOwnerIds();
        // This must run before the resets below. The close checks DailySettlementDay to avoid
        // paying employees twice, and PreviousDayRevenue reads the final-settlement row it writes.
        if (previousDay >= 0
            && (this.save.Current.OpenStores.Count > 0
                || this.save.Current.IsStoreOpen
                || ownerIds.Any(owner => this.progressScopes.GetForPlayerId(owner).DailyRevenue != 0)))
        {
            this.CloseStoreAndSettle(previousDay);
            // Closing clears OpenStores, which feeds GetSettlementOwnerIds, so the owner list is
            // recomputed afterwards.
            ownerIds = this.GetSettlementOwnerIds();
        }

        foreach (long ownerPlayerId in ownerIds)
        {
            ProgressionState progress = this.progressScopes.GetForPlayerId(ownerPlayerId);
            // In shared progression the local-player overload is used. It resolves to the single
            // shared scope.
            progress.PreviousDayRevenue = previousDay >= 0
                ? this.progressScopes.UsesSharedProgression
                    ? this.GetBusinessRevenueForDay(previousDay)
                    : this.GetBusinessRevenueForDay(previousDay, ownerPlayerId)
                : 0;
            // Resets the settled marker and purchase offers so the new day starts unsettled.
            progress.DailySettlementDay = -1;
            progress.PurchaseOfferDay = -1;
            progress.PurchaseOfferRerollNonce = 0;
            progress.DailyPurchaseOffers.Clear();
        }

        this.posters?.RollOverDay();
    }

    private OwnerSettlementResult TrySettleVanillaMoney(long scopeOwnerPlayerId, int revenue)
    {
        // The shared scope settles into the master player's wallet; a separate scope settles into its owner's.
        Farmer? owner = scopeOwnerPlayerId is 0L
            ? Game1.MasterPlayer ?? Game1.player
            : Game1.GetPlayer(scopeOwnerPlayerId, false);
        // Wallets are reached through the local player's team, whichever farmer owns the money.
        Farmer? localPlayer = Game1.player ?? Game1.MasterPlayer;
        if ((owner is null) || localPlayer?.team is null)
        {
            return new(0, revenue, 0);
        }

        FarmerTeam team = localPlayer.team;
        // Example: 100 money and revenue 250 deposit 250 through AddIndividualMoney. A negative
        // result writes NewMoney directly.
        int currentMoney = team.GetIndividualMoney(owner);
        OwnerSettlementResult settlement = EconomyOwnerAlgorithms.CalculateSettlement(currentMoney, revenue);
        if (settlement.SettledAmount != 0)
        {
            // Registered before any vanilla money write so the mod's own persist is tied to a
            // vanilla save.
            this.save.RequireVanillaSaveBeforeOrdinaryPersist("store settlement changes vanilla money");

            if (settlement.SettledAmount > 0)
            {
                team.AddIndividualMoney(owner, settlement.SettledAmount);
            }
            else
            {
                team.SetIndividualMoney(owner, settlement.NewMoney);
            }
        }

        return settlement;
    }

    private List<long> GetSettlementOwnerIds()
    {
        // Shared progression always settles the single scope 0.
        if (this.progressScopes.UsesSharedProgression)
        {
            return new List<long> { 0L };
        }

        // Owners are the union of progression players, owners of currently open branches, and
        // explicit branch owners. A HashSet drops duplicates.
        HashSet<long> owners = new(this.save.Current.PlayerProgressions
            .Where(entry => entry.PlayerId != 0L)
            .Select(entry => entry.PlayerId));
        foreach (OpenStoreState open in this.save.Current.OpenStores)
        {
            owners.Add(this.ResolveBranchOwnerPlayerId(open.LocationName));
        }

        foreach (StoreBranchState branch in this.save.Current.StoreBranches)
        {
            if (branch.OwnerPlayerId != 0L)
            {
                owners.Add(this.ResolveOwnerPlayerId(branch.OwnerPlayerId));
            }
        }

        // With no known owner, the master (or local) player is used.
        if (owners.Count == 0)
        {
            owners.Add(this.ResolveOwnerPlayerId(Game1.MasterPlayer?.UniqueMultiplayerID
                ?? Game1.player?.UniqueMultiplayerID
                ?? 0L));
        }

        // Zero ids are removed, so the list can be empty, for example when progression is not
        // shared but wallets are. The ascending sort keeps the settlement order stable.
        owners.RemoveWhere(owner => owner == 0L);
        return owners.OrderBy(owner => owner).ToList();
    }

    private IEnumerable<RevenueLedgerEntry> GetLedgerEntries(ProgressionState progress)
    {
        // Only day, amount and type key are passed to the history algorithms.
        return progress.Ledger.Select(entry => new RevenueLedgerEntry(entry.Day, entry.Amount, entry.TypeKey));
    }
}
