using System.Reflection;
using System.Text.Json;
using CommercializationOfStardewValley.Models;
using StardewModdingAPI;
using StardewValley;

namespace CommercializationOfStardewValley.Services;

/// <summary>
/// Holds the mod's state for the loaded save (<see cref="Current"/>) and writes it in two copies.
/// The primary copy is kept with the game's own save: it is staged while the game saves
/// (<see cref="PrepareVanillaSave"/>) and counts once the game's save is done
/// (<see cref="CommitVanillaSave"/>). The durable copy is a JSON file of the mod, written by the
/// ordinary saves between the game's saves. Load takes the newer copy by revision, then by write
/// time, with the shelves of the primary copy whenever one exists.
/// </summary>
public sealed partial class SaveDataService
{
    /// <summary>Save data key of the primary copy.</summary>
    private const string PrimaryCopyKey = "save-data";

    /// <summary>
    /// 1 holds progression in SharedProgression/PlayerProgressions; 0 (no version field) is an
    /// older save whose progression is still in the flat fields of SaveData.
    /// </summary>
    private const int CurrentSchemaVersion = 1;

    /// <summary>A durable write that failed is tried again this many ticks later (10 seconds).</summary>
    private const int FailedWriteRetryTicks = 600;

    /// <summary>Copies go through JSON as the files do; public fields are kept (Point holds its values in fields).</summary>
    private static readonly JsonSerializerOptions CopyOptions = new() { IncludeFields = true };

    private readonly IModHelper helper;
    private readonly FilteredMonitor monitor;

    private DirtyDomains dirtyDomains;

    // The shelf-side inventory of the last copy written or loaded: the baseline a debug-stress
    // rollback restores together with Current.
    private List<ShelfState> lastPersistedShelves = new();
    private List<PendingCartRecoveryState> lastPersistedCartRecoveries = new();
    private PromotionWindowState? lastPersistedPromotionWindow;

    // The copy staged for the game's save: written as the primary copy in PrepareVanillaSave and
    // also written as the durable copy once the game's save is done. The primary copy it replaced
    // is kept so cancelling the staging can put it back.
    private SaveData? pendingVanillaSaveSnapshot;
    private bool pendingVanillaSavePrimaryWritten;
    private SaveData? primaryCopyBeforeStaging;

    // Set by a change that moved items or money of the game: ordinary saves are held until the
    // game's own save has been written, so the mod's files never get ahead of the game's.
    private bool vanillaSaveRequiredBeforeOrdinaryPersist;
    private string vanillaSaveRequiredReason = "";

    // An ordinary save waiting for FlushScheduledSave at the end of a tick.
    private bool ordinarySavePending;
    private int nextOrdinarySaveFlushTick;

    private bool debugStressWritesSuppressed;

    public SaveDataService(IModHelper helper, DataService data, FilteredMonitor monitor)
    {
        this.helper = helper;
        this.monitor = monitor;
    }

    /// <summary>The loaded save's state; a new empty state when no save is loaded or on a farmhand.</summary>
    public SaveData Current { get; private set; } = CreateNewSaveData();

    /// <summary>
    /// Raised on a farmhand when its state should be saved: the host owns the files, so the
    /// farmhand's progression is published instead.
    /// </summary>
    public event Action? LocalProgressionUpdateRequested;

    /// <summary>
    /// Reads the mod's data for the current save: the primary copy (kept with the game's save) and
    /// the durable copy, takes the newer one, migrates an older save and saves it right away when it
    /// did. Runs only on the main player.
    /// </summary>
    public void Load()
    {
        ClearPersistenceState();
        // With no save folder known there is no save to read (and none to write later).
        string? durablePath = GetDurableCopyPath();
        SaveData? primary = durablePath is null
            ? null
            : ReadCopy("primary", () => helper.Data.ReadSaveData<SaveData>(PrimaryCopyKey));
        SaveData? durable = durablePath is null
            ? null
            : ReadCopy("durable", () => helper.Data.ReadJsonFile<SaveData>(durablePath));

        SaveData loaded = SelectLoadedCopy(primary, durable, out string source);
        bool migrated = Migrate(loaded);
        Current = loaded;
        RememberPersisted(CloneJson(loaded.Shelves), CloneJson(loaded.PendingCartRecoveries), CloneJson(loaded.ShopSimulation?.PromotionWindow));
        monitor.Log($"COS save data loaded: source={source}, schema={loaded.SchemaVersion}, revision={loaded.PersistenceRevision}, migrated={migrated}.", LogLevel.Trace);
        if (migrated)
            Save(userInitiated: false);
    }

    /// <summary>Drops the loaded state and every pending write (return to title, farmhand load).</summary>
    public void Reset()
    {
        Current = CreateNewSaveData();
        ClearPersistenceState();
    }

    /// <summary>
    /// Saves the current state. A save the player's action asked for (the default) is written once
    /// at the end of the tick by <see cref="FlushScheduledSave"/>, together with every other change
    /// of that tick; a lifecycle save (<paramref name="userInitiated"/> false: daily steps,
    /// migrations, settlement, payment) is written right away. While ordinary saves are held for
    /// the game's save, the state reaches disk with it.
    /// </summary>
    /// <remarks>Callers pass refresh: false or forceNpcRebuild: false to say the save must neither refresh nor rebuild anything; a save does neither.</remarks>
    public void Save(bool userInitiated = true, bool refresh = true, bool forceNpcRebuild = true)
    {
        MarkDirty(DirtyDomains.Progression | DirtyDomains.Shelves);
        if (!Context.IsMainPlayer)
        {
            LocalProgressionUpdateRequested?.Invoke();
            return;
        }
        if (debugStressWritesSuppressed)
            return;
        if (userInitiated)
        {
            ScheduleOrdinarySave(Game1.ticks);
            return;
        }
        PersistOrdinary();
    }

    /// <summary>Writes the scheduled ordinary save once its tick has come; called last in each update tick.</summary>
    public void FlushScheduledSave()
    {
        if (!ordinarySavePending || Game1.ticks < nextOrdinarySaveFlushTick)
            return;
        PersistOrdinary();
    }

    /// <summary>
    /// Holds ordinary saves until the game's own save is written. Called before a change that moves
    /// items or money of the game (inventory, wallet), so the mod's files never record that change
    /// while the game's save still holds the state before it.
    /// </summary>
    public void RequireVanillaSaveBeforeOrdinaryPersist(string reason)
    {
        if (!vanillaSaveRequiredBeforeOrdinaryPersist)
            monitor.Log($"COS ordinary saves held until the game saves: reason={reason}.", LogLevel.Trace);
        vanillaSaveRequiredBeforeOrdinaryPersist = true;
        vanillaSaveRequiredReason = reason ?? "";
    }

    /// <summary>
    /// Before the game writes its save: stages a copy of the current state and writes it as the
    /// primary copy, so it goes with the game's save.
    /// </summary>
    public void PrepareVanillaSave()
    {
        if (!Context.IsMainPlayer || GetDurableCopyPath() is null)
            return;
        // The primary copy on disk before the first staging is what a cancel puts back.
        if (pendingVanillaSaveSnapshot is null)
            primaryCopyBeforeStaging = ReadCopy("primary", () => helper.Data.ReadSaveData<SaveData>(PrimaryCopyKey));

        MarkDirty(DirtyDomains.Progression | DirtyDomains.Shelves);
        SaveData snapshot = CreatePersistedCopy();
        pendingVanillaSaveSnapshot = snapshot;
        pendingVanillaSavePrimaryWritten = TryWrite("primary", () => helper.Data.WriteSaveData(PrimaryCopyKey, snapshot));
    }

    /// <summary>
    /// After the game wrote its save: the staged copy becomes the durable copy too, and ordinary
    /// saves held for the game's save are released. Changes made while the game saved stay
    /// scheduled.
    /// </summary>
    public void CommitVanillaSave()
    {
        SaveData? snapshot = pendingVanillaSaveSnapshot;
        bool primaryWritten = pendingVanillaSavePrimaryWritten;
        pendingVanillaSaveSnapshot = null;
        pendingVanillaSavePrimaryWritten = false;
        primaryCopyBeforeStaging = null;
        // The game's save is on disk now, so the items and money that held ordinary saves back are
        // saved too.
        vanillaSaveRequiredBeforeOrdinaryPersist = false;
        vanillaSaveRequiredReason = "";
        if (snapshot is null)
        {
            if (ordinarySavePending)
                ScheduleOrdinarySave(Game1.ticks);
            return;
        }

        bool durableWritten = TryWriteDurableCopy(snapshot);
        if (!PersistenceLifecycleAlgorithms.DidAnyPersistenceWriteSucceed(primaryWritten, durableWritten))
        {
            monitor.Log($"COS save data could not be written with the game's save (revision {snapshot.PersistenceRevision}); it is tried again.", LogLevel.Error);
            ScheduleOrdinarySave(Game1.ticks);
            return;
        }

        RememberPersisted(snapshot.Shelves, snapshot.PendingCartRecoveries, snapshot.ShopSimulation?.PromotionWindow);
        if (Current.PersistenceRevision == snapshot.PersistenceRevision)
        {
            dirtyDomains = DirtyDomains.None;
            ordinarySavePending = false;
        }
        else if (ordinarySavePending)
        {
            ScheduleOrdinarySave(Game1.ticks);
        }
        monitor.Log($"COS save data committed with the game's save: revision={snapshot.PersistenceRevision}, primary={primaryWritten}, durable={durableWritten}.", LogLevel.Trace);
    }

    /// <summary>
    /// The game's save never followed a staging: the staged copy is dropped and the primary copy it
    /// replaced is put back. Ordinary saves stay held if a change required the game's save.
    /// </summary>
    public void CancelVanillaSaveStaging()
    {
        if (pendingVanillaSaveSnapshot is null)
            return;
        long revision = pendingVanillaSaveSnapshot.PersistenceRevision;
        bool primaryWritten = pendingVanillaSavePrimaryWritten;
        SaveData? previousPrimary = primaryCopyBeforeStaging;
        pendingVanillaSaveSnapshot = null;
        pendingVanillaSavePrimaryWritten = false;
        primaryCopyBeforeStaging = null;
        if (primaryWritten)
            TryWrite("primary", () => helper.Data.WriteSaveData(PrimaryCopyKey, previousPrimary));
        if (ordinarySavePending)
            ScheduleOrdinarySave(Game1.ticks);
        monitor.Log($"COS save data staging cancelled: the game's save did not follow (staged revision {revision}).", LogLevel.Warn);
    }

    /// <summary>
    /// At day start on the main player: when the players' wallets were switched between shared and
    /// separate, the host keeps the store's progression in the new mode. Shared to separate copies
    /// the shared progression to the host's own record; separate to shared moves the host's record
    /// into the shared one. The mode is then recorded; the first call only records it.
    /// </summary>
    public void ReconcileWalletMode()
    {
        Farmer? farmer = Game1.player ?? Game1.MasterPlayer;
        bool separate = farmer?.team?.useSeparateWallets.Value == true;
        bool? recorded = Current.LastProgressionSeparateWallets;
        if (recorded == separate)
            return;

        Current.SharedProgression ??= new ProgressionState();
        Current.PlayerProgressions ??= new List<PlayerProgressionState>();
        long hostId = Game1.MasterPlayer?.UniqueMultiplayerID ?? farmer?.UniqueMultiplayerID ?? 0L;
        PlayerProgressionState? hostRecord = Current.PlayerProgressions.FirstOrDefault(record => record.PlayerId == hostId);
        if (recorded == false && separate && hostId != ProgressionScopeAlgorithms.SharedScopePlayerId)
        {
            if (hostRecord is null)
            {
                hostRecord = new PlayerProgressionState { PlayerId = hostId };
                Current.PlayerProgressions.Add(hostRecord);
            }
            hostRecord.Progression = CloneProgressionState(Current.SharedProgression, true);
        }
        else if (recorded == true && !separate && hostRecord?.Progression is not null)
        {
            // The host's record moves: it leaves the list, so the shared record may hold its members.
            Current.SharedProgression = CloneProgressionState(hostRecord.Progression, false);
            Current.PlayerProgressions.Remove(hostRecord);
        }

        Current.LastProgressionSeparateWallets = separate;
        monitor.Log($"COS wallet mode reconciled: separate={separate}, previous={(recorded?.ToString() ?? "none")}.", LogLevel.Debug);
        Save(userInitiated: false);
    }

    /// <summary>Copies every part of the persistence state a stress run may change, detached from the live state.</summary>
    internal DebugStressPersistenceSnapshot CaptureDebugStressSnapshot()
    {
        return new DebugStressPersistenceSnapshot
        {
            Current = CloneJson(Current)!,
            LastPersistedPromotionWindow = CloneJson(lastPersistedPromotionWindow),
            LastPersistedShelves = CloneJson(lastPersistedShelves)!,
            LastPersistedCartRecoveries = lastPersistedCartRecoveries.Select(CartInventoryRecoveryAlgorithms.CloneRecovery).ToList(),
            PendingVanillaSaveSnapshot = CloneJson(pendingVanillaSaveSnapshot),
            VanillaSaveRequiredReason = vanillaSaveRequiredReason,
            DirtyDomainsValue = (int)dirtyDomains,
            VanillaSaveRequiredBeforeOrdinaryPersist = vanillaSaveRequiredBeforeOrdinaryPersist,
            OrdinarySavePending = ordinarySavePending,
            NextOrdinarySaveFlushTick = nextOrdinarySaveFlushTick
        };
    }

    /// <summary>Puts back the state captured before a stress run; the snapshot itself stays unchanged.</summary>
    internal void RestoreDebugStressSnapshot(DebugStressPersistenceSnapshot snapshot)
    {
        Current = CloneJson(snapshot.Current) ?? CreateNewSaveData();
        lastPersistedPromotionWindow = CloneJson(snapshot.LastPersistedPromotionWindow);
        lastPersistedShelves = CloneJson(snapshot.LastPersistedShelves) ?? new List<ShelfState>();
        lastPersistedCartRecoveries = (snapshot.LastPersistedCartRecoveries ?? new List<PendingCartRecoveryState>())
            .Select(CartInventoryRecoveryAlgorithms.CloneRecovery)
            .ToList();
        pendingVanillaSaveSnapshot = CloneJson(snapshot.PendingVanillaSaveSnapshot);
        if (pendingVanillaSaveSnapshot is null)
        {
            pendingVanillaSavePrimaryWritten = false;
            primaryCopyBeforeStaging = null;
        }
        vanillaSaveRequiredReason = snapshot.VanillaSaveRequiredReason ?? "";
        dirtyDomains = (DirtyDomains)snapshot.DirtyDomainsValue;
        vanillaSaveRequiredBeforeOrdinaryPersist = snapshot.VanillaSaveRequiredBeforeOrdinaryPersist;
        ordinarySavePending = snapshot.OrdinarySavePending;
        nextOrdinarySaveFlushTick = snapshot.NextOrdinarySaveFlushTick;
    }

    /// <summary>While suppressed, saves write nothing (a stress run's state must never reach disk).</summary>
    public void SetDebugStressWritesSuppressed(bool suppressed)
    {
        debugStressWritesSuppressed = suppressed;
    }

    /// <summary>
    /// A copy of the record. With <paramref name="detachMembers"/> its lists and objects are copies
    /// too, so nothing is shared with <paramref name="source"/>; without, the new record holds the
    /// same member instances.
    /// </summary>
    private static ProgressionState CloneProgressionState(ProgressionState source, bool detachMembers)
    {
        if (detachMembers)
            return CloneJson(source) ?? new ProgressionState();

        ProgressionState copy = new();
        foreach (PropertyInfo property in typeof(ProgressionState).GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (property.CanRead && property.CanWrite && property.GetIndexParameters().Length == 0)
                property.SetValue(copy, property.GetValue(source));
        }
        return copy;
    }

    private static SaveData CreateNewSaveData()
    {
        return new SaveData { SchemaVersion = CurrentSchemaVersion };
    }

    private void ClearPersistenceState()
    {
        dirtyDomains = DirtyDomains.None;
        lastPersistedShelves = new List<ShelfState>();
        lastPersistedCartRecoveries = new List<PendingCartRecoveryState>();
        lastPersistedPromotionWindow = null;
        pendingVanillaSaveSnapshot = null;
        pendingVanillaSavePrimaryWritten = false;
        primaryCopyBeforeStaging = null;
        vanillaSaveRequiredBeforeOrdinaryPersist = false;
        vanillaSaveRequiredReason = "";
        ordinarySavePending = false;
        nextOrdinarySaveFlushTick = 0;
    }

    /// <summary>
    /// Both copies: the newer by revision, then by write time (ties keep the primary copy), with the
    /// primary copy's shelves, which match the shelf objects saved in the game's save. The revision
    /// continues from the higher of the two, so the next write is newer than both.
    /// </summary>
    private static SaveData SelectLoadedCopy(SaveData? primary, SaveData? durable, out string source)
    {
        if (primary is null && durable is null)
        {
            source = "new";
            return CreateNewSaveData();
        }
        if (primary is null)
        {
            source = "durable";
            return durable!;
        }
        if (durable is null)
        {
            source = "primary";
            return primary;
        }

        int index = PersistenceLifecycleAlgorithms.SelectProgressSnapshotIndex(StampOf(primary), StampOf(durable));
        SaveData chosen = index == 0 ? primary : durable;
        if (index == 1 && PersistenceLifecycleAlgorithms.ShouldUsePrimaryShelves(primarySnapshotExists: true))
            chosen.Shelves = primary.Shelves;
        chosen.PersistenceRevision = Math.Max(primary.PersistenceRevision, durable.PersistenceRevision);
        source = index == 0 ? "primary" : "durable+primary-shelves";
        return chosen;
    }

    private static PersistenceSnapshotStamp StampOf(SaveData data)
    {
        return new PersistenceSnapshotStamp(data.PersistenceRevision, data.LastPersistedUtcTicks);
    }

    /// <summary>
    /// Brings an older save up to the current schema; true when something changed. A save without a
    /// version keeps its progression in the flat fields, which become the shared progression.
    /// </summary>
    private static bool Migrate(SaveData data)
    {
        // Older or partial files may hold nulls where the state now always has an object.
        data.Lifecycle ??= new LifecycleCheckpointState();
        data.SharedProgression ??= new ProgressionState();
        data.PlayerProgressions ??= new List<PlayerProgressionState>();
        if (data.SchemaVersion >= CurrentSchemaVersion)
            return false;

        data.SharedProgression = CreateLegacyProgressionState(data);
        data.SchemaVersion = CurrentSchemaVersion;
        return true;
    }

    private void ScheduleOrdinarySave(int tick)
    {
        if (!ordinarySavePending || tick < nextOrdinarySaveFlushTick)
            nextOrdinarySaveFlushTick = tick;
        ordinarySavePending = true;
    }

    /// <summary>
    /// Writes the durable copy now, unless ordinary saves are held: while the game's save is staged,
    /// or after a change that requires the game's save first. A held save stays scheduled.
    /// </summary>
    private void PersistOrdinary()
    {
        if (debugStressWritesSuppressed)
            return;
        if (pendingVanillaSaveSnapshot is not null || vanillaSaveRequiredBeforeOrdinaryPersist)
        {
            ordinarySavePending = true;
            return;
        }
        if (GetDurableCopyPath() is null)
        {
            // No save is loaded: there is nowhere to write.
            ordinarySavePending = false;
            return;
        }

        SaveData copy = CreatePersistedCopy();
        if (!TryWriteDurableCopy(copy))
        {
            ordinarySavePending = true;
            nextOrdinarySaveFlushTick = Game1.ticks + FailedWriteRetryTicks;
            return;
        }
        ordinarySavePending = false;
        dirtyDomains = DirtyDomains.None;
        RememberPersisted(copy.Shelves, copy.PendingCartRecoveries, copy.ShopSimulation?.PromotionWindow);
    }

    /// <summary>
    /// The state as it is written: stamped with this write's time, detached from Current, without
    /// the parts that only live while the game runs. Takeout orders keep only the statuses the rule
    /// persists; the carts of the customers in the stores go back to their shelves (a missing shelf
    /// becomes a pending cart recovery) and the customers and their checkouts are left out.
    /// </summary>
    private SaveData CreatePersistedCopy()
    {
        Current.LastPersistedUtcTicks = DateTime.UtcNow.Ticks;
        SaveData copy = CloneJson(Current)!;
        copy.TakeoutOrders = (copy.TakeoutOrders ?? new List<TakeoutOrderState>())
            .Where(order => PersistenceLifecycleAlgorithms.ShouldPersistTakeoutOrder(order.Status))
            .ToList();
        ReturnTransientCarts(copy);
        return copy;
    }

    private static void ReturnTransientCarts(SaveData copy)
    {
        copy.MirrorCustomers ??= new List<MirrorCustomerState>();
        if (copy.MirrorCustomers.Count == 0)
            return;
        copy.Shelves ??= new List<ShelfState>();
        copy.PendingCartRecoveries ??= new List<PendingCartRecoveryState>();
        copy.CustomerTraffic ??= new CustomerTrafficState();

        List<(MirrorCustomerState Customer, CustomerCartItem Item)> cartItems = new();
        List<TransientCartLine> lines = new();
        foreach (MirrorCustomerState customer in copy.MirrorCustomers)
        {
            foreach (CustomerCartItem item in customer.Cart ?? new List<CustomerCartItem>())
            {
                lines.Add(new TransientCartLine(cartItems.Count, item.SourceShelfInstanceId, item.BatchId, item.Quantity, item.IsServiceFee));
                cartItems.Add((customer, item));
            }
        }

        IEnumerable<PersistentShelfInventory> shelves = copy.Shelves.Select(shelf => new PersistentShelfInventory(
            shelf.InstanceId,
            (shelf.Slots ?? new List<ShelfSlotState>())
                .SelectMany(slot => slot.Batches ?? new List<ShelfStockBatchState>())
                .Select(batch => batch.BatchId)
                .ToList()));
        TransientCartReturnPlan plan = PersistenceLifecycleAlgorithms.PlanTransientCartReturns(shelves, lines);
        int today = Game1.Date.TotalDays;
        foreach (TransientCartReturnOperation operation in plan.Returns)
        {
            ShelfState shelf = copy.Shelves.First(candidate =>
                string.Equals(candidate.InstanceId, operation.ShelfInstanceId, StringComparison.OrdinalIgnoreCase));
            ReturnToShelf(shelf, cartItems[operation.LineIndex].Item, operation, today);
        }
        foreach (int lineIndex in plan.MissingShelfLineIndexes)
        {
            (MirrorCustomerState customer, CustomerCartItem item) = cartItems[lineIndex];
            copy.PendingCartRecoveries.Add(new PendingCartRecoveryState
            {
                OwnerPlayerId = item.OwnerPlayerId,
                CustomerId = customer.Id,
                SourceStoreLocationName = item.SourceStoreLocationName ?? "",
                SourceShelfInstanceId = item.SourceShelfInstanceId ?? "",
                Batch = CartInventoryRecoveryAlgorithms.CreateReturnBatch(item, item.Quantity, today)
            });
        }

        // As when a session is reset: the customers left out count as removed, so the traffic
        // counts still balance when the copy is loaded.
        copy.CustomerTraffic.RemovedCustomerCount += copy.MirrorCustomers.Count;
        copy.MirrorCustomers.Clear();
        copy.PendingCheckouts?.Clear();
    }

    /// <summary>
    /// Puts a cart line back: into its batch when the shelf still has it, else as a new batch in the
    /// slot holding that item (or the first slot). The slot's count, and the shelf's summary when it
    /// is the shelf's first slot, grow by the returned quantity.
    /// </summary>
    private static void ReturnToShelf(ShelfState shelf, CustomerCartItem item, TransientCartReturnOperation operation, int today)
    {
        shelf.Slots ??= new List<ShelfSlotState>();
        ShelfSlotState? slot = null;
        ShelfStockBatchState? batch = null;
        if (!operation.CreateBatch)
        {
            foreach (ShelfSlotState candidate in shelf.Slots)
            {
                batch = candidate.Batches?.FirstOrDefault(existing =>
                    string.Equals(existing.BatchId, operation.BatchId, StringComparison.OrdinalIgnoreCase));
                if (batch is not null)
                {
                    slot = candidate;
                    break;
                }
            }
        }

        if (batch is null || slot is null)
        {
            batch = CartInventoryRecoveryAlgorithms.CreateReturnBatch(item, 0, today);
            slot = shelf.Slots.FirstOrDefault(candidate => string.Equals(candidate.ItemId, batch.ItemId, StringComparison.OrdinalIgnoreCase))
                ?? shelf.Slots.FirstOrDefault();
            if (slot is null)
            {
                slot = new ShelfSlotState();
                shelf.Slots.Add(slot);
            }
            slot.Batches ??= new List<ShelfStockBatchState>();
            slot.Batches.Add(batch);
        }

        batch.Quantity += operation.Quantity;
        slot.Quantity += operation.Quantity;
        if (string.IsNullOrWhiteSpace(slot.ItemId))
            slot.ItemId = batch.ItemId;
        if (ReferenceEquals(slot, shelf.Slots[0]))
        {
            shelf.Quantity += operation.Quantity;
            if (string.IsNullOrWhiteSpace(shelf.ItemId))
                shelf.ItemId = slot.ItemId;
        }
    }

    private void RememberPersisted(List<ShelfState>? shelves, List<PendingCartRecoveryState>? cartRecoveries, PromotionWindowState? promotionWindow)
    {
        lastPersistedShelves = shelves ?? new List<ShelfState>();
        lastPersistedCartRecoveries = cartRecoveries ?? new List<PendingCartRecoveryState>();
        lastPersistedPromotionWindow = promotionWindow;
    }

    /// <summary>The durable copy of the loaded save, under the mod folder, named after the save's folder; null with no save loaded.</summary>
    private static string? GetDurableCopyPath()
    {
        string? savePath = Constants.CurrentSavePath;
        if (string.IsNullOrWhiteSpace(savePath))
            return null;
        string saveName = Path.GetFileName(savePath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        return string.IsNullOrWhiteSpace(saveName) ? null : $"data/saves/{saveName}.json";
    }

    private bool TryWriteDurableCopy(SaveData copy)
    {
        string? path = GetDurableCopyPath();
        if (path is null)
            return false;
        return TryWrite("durable", () => helper.Data.WriteJsonFile(path, copy));
    }

    private bool TryWrite(string copyName, Action write)
    {
        try
        {
            write();
            return true;
        }
        catch (Exception exception)
        {
            monitor.Log($"COS could not write the {copyName} copy of the save data: {exception}", LogLevel.Error);
            return false;
        }
    }

    /// <summary>A copy that can't be read counts as missing (logged), so the other copy is used.</summary>
    private SaveData? ReadCopy(string copyName, Func<SaveData?> read)
    {
        try
        {
            return read();
        }
        catch (Exception exception)
        {
            monitor.Log($"COS could not read the {copyName} copy of the save data: {exception}", LogLevel.Error);
            return null;
        }
    }

    private static T? CloneJson<T>(T? value) where T : class
    {
        return value is null
            ? null
            : JsonSerializer.Deserialize<T>(JsonSerializer.SerializeToUtf8Bytes(value, CopyOptions), CopyOptions);
    }
}
