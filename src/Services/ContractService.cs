/*
 * Runs the contract board for the viewing player. It keeps a fixed set of offer slots filled with
 * generated contracts and lets the player accept, claim or reroll them. It also turns shop
 * activity into contract progress. Every Record* hook builds a ContractProgressEvent from item
 * lines and passes it to ProcessEvent. ProcessEvent drops event ids it has already seen, hands
 * matching to ContractProgressAlgorithms.ApplyEvent, moves finished or expired contracts on, trims
 * its bounded histories and saves. A contract goes Offered → Active (SelectContract) → Completed
 * or Failed (UpdateContractProgress), and leaves the board on claim or refresh. Offer generation
 * is deterministic: it hashes the game id, day, a stored nonce, the slot and a candidate key, so
 * bumping the nonce is what changes an offer.
 */
using CommercializationOfStardewValley.Models;
using StardewValley;

namespace CommercializationOfStardewValley.Services;

/// <summary>
/// Stores no contract data of its own. All state lives in the ProgressionState objects from
/// services.ProgressScopes, so each method re-reads that state and saves through services.Save
/// after a change.
/// </summary>
public sealed class ContractService
{
    /// <summary>
    /// SelectContract refuses to accept once this many contracts are Active; Completed and Failed
    /// contracts do not count toward it.
    /// </summary>
    public const int MaxActiveContracts = 3;
    /// <summary>
    /// Slots are indexed 0 to ContractSlots - 1. EnsureContractSlots only fills indices in that
    /// range, and a state in any status keeps its slot occupied.
    /// </summary>
    public const int ContractSlots = 3;
    /// <summary>
    /// Used only by the built-in fallback template; generated contracts otherwise take their
    /// durations from the chosen template.
    /// </summary>
    private const int StandardDurationDays = 3;
    private const int HardDurationDays = 7;
    /// <summary>
    /// Only events that changed something are remembered. Once more than 512 such ids exist the
    /// oldest are dropped, so a very old id replayed after that would be applied again.
    /// </summary>
    private const int ProcessedEventHistoryLimit = 512;
    /// <summary>
    /// Also the upper bound that LogRecentAudit clamps its requested count to.
    /// </summary>
    private const int AuditHistoryLimit = 64;
    private readonly ServiceHub services;

    public ContractService(ServiceHub services)
    {
        this.services = services;
    }

    /// <summary>
    /// Fills empty slots and updates statuses before reading, so the list already has new offers
    /// and expired contracts marked Failed; either step may save.
    /// </summary>
    public IReadOnlyList<ContractState> GetContracts()
    {
        EnsureContractSlots();
        UpdateContractProgress();
        // Returns a new list sorted by SlotIndex. It includes every state in the viewer's
        // progression, even one whose slot index is outside the slot range.
        return services.ProgressScopes.GetForViewer().ContractStates
            .OrderBy(state => state.SlotIndex)
            .ToList();
    }

    public int GetActiveContractCount()
    {
        // Statuses are refreshed first so that a contract past its deadline stops counting as
        // Active; the status comparison ignores case.
        UpdateContractProgress();
        return services.ProgressScopes.GetForViewer().ContractStates.Count(state =>
            state.Status.Equals("Active", StringComparison.OrdinalIgnoreCase));
    }

    public bool HasActiveBlockingContract()
    {
        // True once the active cap is reached, which is the same condition SelectContract uses to
        // refuse.
        return GetActiveContractCount() >= MaxActiveContracts;
    }

    public bool SelectContract(string contractId)
    {
        // Slots are filled and statuses updated before the cap check, so a contract that has just
        // expired frees its place first.
        EnsureContractSlots();
        UpdateContractProgress();
        if (GetActiveContractCount() >= MaxActiveContracts)
        {
            return false;
        }

        // Only an Offered contract can be accepted. An id that is already Active, Completed or
        // Failed returns false without any change.
        ContractState? contract = services.ProgressScopes.GetForViewer().ContractStates.FirstOrDefault(state =>
            state.ContractId.Equals(contractId, StringComparison.OrdinalIgnoreCase) &&
            state.Status.Equals("Offered", StringComparison.OrdinalIgnoreCase));
        if (contract == null)
        {
            return false;
        }

        // A contract tied to a poster is accepted only if that poster item can be built. On
        // failure nothing has been changed yet, so the offer stays as it was.
        if (!string.IsNullOrWhiteSpace(contract.PosterId) &&
            !services.Posters.TryCreatePosterItem(contract.PosterId, out _))
        {
            return false;
        }
        // Example: accepted on day 100 with DurationDays 3 gives DeadlineDay 102. The contract is
        // Active on days 100 to 102 and UpdateContractProgress marks it Failed on day 103. A
        // stored duration of 0 is clamped to 1, so the deadline falls on the acceptance day.
        int today = Game1.Date.TotalDays;
        contract.Status = "Active";
        contract.AcceptedDay = today;
        contract.DurationDays = Math.Clamp(contract.DurationDays, 1, 14);
        contract.DeadlineDay = today + contract.DurationDays - 1;
        // Every objective starts from zero, and its observed item ids are cleared, whatever it
        // held while the contract was on offer.
        foreach (ContractObjectiveState objective in contract.Objectives)
        {
            objective.Progress = 0;
            objective.ObservedItemIds.Clear();
        }

        if (StardewModdingAPI.Context.IsMultiplayer && !StardewModdingAPI.Context.IsMainPlayer)
        {
            services.Save.Save(refresh: false);
        }
        if (!string.IsNullOrWhiteSpace(contract.PosterId))
        {
            // The poster delivery is queued only after the status has changed, and it is keyed by
            // the contract id.
            services.Store.QueueContractPosterDelivery(contract.PosterId, contract.ContractId);
        }
        services.Save.Save(refresh: false);
        return true;
    }

    public bool ClaimContract(string contractId)
    {
        // Statuses are refreshed first so a contract whose objectives were just met can be claimed
        // in the same call.
        UpdateContractProgress();
        var progression = services.ProgressScopes.GetForViewer();
        // Only a Completed contract can be claimed; any other status returns false without
        // granting anything.
        ContractState? contract = progression.ContractStates.FirstOrDefault(state =>
            state.ContractId.Equals(contractId, StringComparison.OrdinalIgnoreCase) &&
            state.Status.Equals("Completed", StringComparison.OrdinalIgnoreCase));
        if (contract == null)
        {
            return false;
        }

        // The slot index is read before the state is removed so that the replacement offer lands
        // in the same slot.
        int slotIndex = contract.SlotIndex;
        // The reward is granted before the contract is removed, while its group, shop type and
        // reward fields are still there to read.
        ApplyReward(contract);
        progression.ContractStates.Remove(contract);
        // Bumping the nonce changes every StableOfferOrder hash. Without it the same day would
        // regenerate the same candidate ordering for this slot.
        progression.ContractOfferNonce++;
        // TryFillSlot can fail when no candidate, template or reward is available. The slot then
        // stays empty until a later EnsureContractSlots call fills it.
        TryFillSlot(slotIndex);
        services.Save.Save(refresh: false);
        return true;
    }

    public bool CanRefreshSlot(int slotIndex)
    {
        EnsureContractSlots();
        UpdateContractProgress();
        var progression = services.ProgressScopes.GetForViewer();
        // Only Offered or Failed slots can be rerolled; a slot holding an Active or Completed
        // contract cannot.
        return progression.ContractStates.Any(state =>
            state.SlotIndex == slotIndex &&
            (state.Status.Equals("Offered", StringComparison.OrdinalIgnoreCase) ||
             state.Status.Equals("Failed", StringComparison.OrdinalIgnoreCase)));
    }

    public bool RefreshSlot(int slotIndex)
    {
        // CanRefreshSlot also fills empty slots and refreshes statuses, so the check sees current
        // state.
        if (!CanRefreshSlot(slotIndex))
        {
            return false;
        }
        var progression = services.ProgressScopes.GetForViewer();
        // The nonce is bumped before the slot is cleared and refilled, so the new offer hashes
        // differently from the one it replaces.
        progression.ContractOfferNonce++;
        // Removes every state with this slot index, not only the refreshable one, before
        // generating its replacement.
        progression.ContractStates.RemoveAll(state => state.SlotIndex == slotIndex);
        TryFillSlot(slotIndex);
        services.Save.Save(refresh: false);
        return true;
    }

    public void RecordSupplierPurchase(
        string supplierShopId,
        string itemId,
        int quantity,
        string? eventId = null)
    {
        // Credits the purchase to the local player's id; the overload below accepts any player id,
        // which lets a purchase be credited to another player.
        RecordSupplierPurchaseForPlayer(
            Game1.player.UniqueMultiplayerID,
            supplierShopId,
            itemId,
            quantity,
            eventId);
    }

    public void RecordSupplierPurchaseForPlayer(
        long playerId,
        string supplierShopId,
        string itemId,
        int quantity,
        string? eventId = null)
    {
        // Blank shop or item ids and non-positive quantities produce no event at all.
        if (string.IsNullOrWhiteSpace(supplierShopId) || string.IsNullOrWhiteSpace(itemId) || quantity <= 0)
        {
            return;
        }

        // The base line carries the item's family, categories and a Loose or GiftBox form when the
        // item resolves. The supplier block below adds the shop type and fills in missing data.
        var line = CreateProgressItemLine(itemId, quantity);
        string shopTypeId = "";
        string productForm = line.ProductForm;
        // When the supplier is unknown, the event and its line go out with an empty shop type and
        // the line's own product form.
        if (services.Data.SupplierShops.TryGetValue(supplierShopId, out SupplierShopDef? supplier) && supplier != null)
        {
            (string _, string resolvedShopTypeId, string contractProductForm, IReadOnlyList<string> categories) =
                ResolveContractScope(supplier);
            shopTypeId = resolvedShopTypeId;
            // A gift-box rule on the item overrides the scope's product form, so the line and the
            // event both report GiftBox.
            if (StoreService.TryGetSupplierGiftBoxRuleId(itemId, out _))
            {
                productForm = "GiftBox";
            }
            line.ShopTypeId = shopTypeId;
            line.ProductForm = productForm;
            // Categories from the item take precedence; the supplier scope's categories are used
            // only when the item gave none.
            if (line.CategoryIds.Count == 0)
            {
                line.CategoryIds = categories.ToList();
            }
        }

        // Without a caller id, each call gets a fresh GUID-based id, so every call counts once. A
        // caller-supplied id lets a repeated report of the same purchase be recognised as a
        // duplicate and ignored.
        ProcessEvent(new ContractProgressEvent
        {
            EventId = string.IsNullOrWhiteSpace(eventId)
                ? $"supplier:{Game1.Date.TotalDays}:{playerId}:{supplierShopId}:{Guid.NewGuid():N}"
                : eventId.Trim(),
            Type = "SupplierPurchased",
            OwnerPlayerId = playerId,
            Day = Game1.Date.TotalDays,
            SupplierShopId = supplierShopId,
            ShopTypeId = shopTypeId,
            ProductForm = productForm,
            Items = new List<ContractProgressItemLine> { line }
        });
    }

    public void RecordStockedItem(CosItemDef item, ShelfDef shelf)
    {
        // Progress goes to the owner of the branch at the player's current location, not
        // necessarily to the viewer.
        string locationName = Game1.currentLocation?.NameOrUniqueName ?? "";
        long ownerPlayerId = services.ProgressScopes.GetBranchOwnerPlayerId(locationName);
        // The GUID makes every call a distinct event. This overload always reports one unit, takes
        // its form from the shelf definition alone and never marks the item fresh.
        ProcessEvent(new ContractProgressEvent
        {
            EventId = $"stock:{Game1.Date.TotalDays}:{ownerPlayerId}:{Guid.NewGuid():N}",
            Type = "ShelfStocked",
            OwnerPlayerId = ownerPlayerId,
            Day = Game1.Date.TotalDays,
            LocationName = locationName,
            Items = new List<ContractProgressItemLine>
            {
                CreateProgressItemLine(
                    item,
                    1,
                    "",
                    isFresh: false,
                    isChilled: shelf.StorageTemperature.Equals("Chilled", StringComparison.OrdinalIgnoreCase),
                    productForm: ResolveShelfProductForm(shelf.Id, null),
                    shelfDefId: shelf.Id)
            }
        });
    }

    public void RecordStockedItem(
        CosItemDef item,
        ShelfState shelf,
        ShelfDef shelfDef,
        ShelfStockBatchState batch,
        int stockedUnits)
    {
        // A shelf without a location name gives an empty string, which then resolves the owner
        // through GetBranchOwnerPlayerId("").
        string locationName = shelf.LocationName?.Trim() ?? "";
        long ownerPlayerId = services.ProgressScopes.GetBranchOwnerPlayerId(locationName);
        // A batch without its own id is identified by the item id inside the event id.
        string batchIdentity = string.IsNullOrWhiteSpace(batch.BatchId) ? item.Id : batch.BatchId;
        // This clamped batch quantity appears only in the event id; the progress line itself
        // reports stockedUnits.
        int quantity = Math.Max(1, batch.Quantity);
        ProcessEvent(new ContractProgressEvent
        {
            EventId = $"stock:{Game1.Date.TotalDays}:{Game1.ticks}:" +
                $"{shelf.InstanceId}:{batchIdentity}:{quantity}",
            Type = "ShelfStocked",
            OwnerPlayerId = ownerPlayerId,
            Day = Game1.Date.TotalDays,
            LocationName = locationName,
            Items = new List<ContractProgressItemLine>
            {
                CreateProgressItemLine(
                    item,
                    quantity: stockedUnits,
                    preserveType: batch.PreserveType,
                    isFresh: false,
                    isChilled: shelfDef.StorageTemperature.Equals(
                        "Chilled",
                        StringComparison.OrdinalIgnoreCase),
                    productForm: ResolveShelfProductForm(shelfDef.Id, batch.ValueTagData),
                    shelfDefId: shelfDef.Id,
                    valueTagData: batch.ValueTagData)
            }
        });
    }

    public void RecordCheckout(MirrorCustomerState customer, int total)
    {
        // Prefers the items recorded at purchase completion and falls back to the live cart only
        // when that list is empty.
        IReadOnlyList<CustomerCartItem> purchasedItems =
            customer.CompletedPurchaseItems.Count > 0
                ? customer.CompletedPurchaseItems
                : customer.Cart;
        string? locationName = customer.LocationName?.Trim() ?? "";
        long ownerPlayerId = services.ProgressScopes.GetBranchOwnerPlayerId(locationName);
        // The id has no day or random part. A second checkout report for the same customer, owner
        // and location is dropped as a duplicate for as long as the first id stays in history.
        string eventId = $"checkout:{customer.Id}:{ownerPlayerId}:{locationName}";
        RecordCheckoutSettled(customer, ownerPlayerId, locationName, purchasedItems, total, eventId);
    }

    public void RecordCheckoutSettled(
        MirrorCustomerState customer,
        long ownerPlayerId,
        string locationName,
        IReadOnlyList<CustomerCartItem> items,
        int revenue,
        string eventId)
    {
        // A null customer or a blank id produces no event. Customer data is used only for this
        // null check, because the lines come from items.
        if (customer == null || string.IsNullOrWhiteSpace(eventId))
        {
            return;
        }

        // Negative revenue is reported as 0. Null or non-positive-quantity items are skipped, and
        // a null list yields an event with no lines.
        ProcessEvent(new ContractProgressEvent
        {
            EventId = eventId.Trim(),
            Type = "CheckoutSettled",
            OwnerPlayerId = ownerPlayerId,
            Day = Game1.Date.TotalDays,
            LocationName = locationName?.Trim() ?? "",
            Revenue = Math.Max(0, revenue),
            Items = (items ?? Array.Empty<CustomerCartItem>())
                .Where(item => item != null && item.Quantity > 0)
                .Select(CreateProgressItemLine)
                .ToList()
        });
    }

    public void RecordExhibitVisitSettled(
        string locationName,
        long ownerPlayerId,
        string shopTypeId,
        ShelfState shelf,
        int visitedCount,
        int revenue,
        string eventId)
    {
        // A null shelf, no visits or a blank id produce no event.
        if (shelf == null || visitedCount <= 0 || string.IsNullOrWhiteSpace(eventId))
        {
            return;
        }

        // Visits are spread over the shelf's batches in enumeration order. Example: 5 visits over
        // batches of 3 and 4 give lines of 3 and 2, and later batches get nothing.
        int remaining = visitedCount;
        var lines = new List<ContractProgressItemLine>();
        foreach ((ShelfStockBatchState batch, CosItemDef? item) in
            services.Store.EnumerateShelfBatches(shelf))
        {
            if (remaining <= 0 || batch.Quantity <= 0)
            {
                continue;
            }
            int quantity = Math.Min(remaining, batch.Quantity);
            var line = CreateProgressItemLine(
                item,
                quantity,
                batch.PreserveType,
                isFresh: false,
                isChilled: false,
                productForm: "ExhibitVisit",
                shelfDefId: shelf.ShelfDefId,
                valueTagData: batch.ValueTagData);
            // Each line carries the caller's shop type so the matcher can scope it, and the event
            // carries it too.
            line.ShopTypeId = shopTypeId?.Trim() ?? "";
            lines.Add(line);
            remaining -= quantity;
        }
        // A shelf with no stocked batches yields no lines, and no event is sent.
        if (lines.Count == 0)
        {
            return;
        }

        ProcessEvent(new ContractProgressEvent
        {
            EventId = eventId.Trim(),
            Type = "ExhibitVisitSettled",
            OwnerPlayerId = ownerPlayerId,
            Day = Game1.Date.TotalDays,
            LocationName = locationName?.Trim() ?? "",
            ShopTypeId = shopTypeId?.Trim() ?? "",
            ProductForm = "ExhibitVisit",
            Revenue = Math.Max(0, revenue),
            Items = lines
        });
    }

    public void RecordAquariumVisitSettled(
        string locationName,
        long ownerPlayerId,
        ShelfState shelf,
        int revenue,
        string eventId)
    {
        // Casting to a nullable tuple makes FirstOrDefault return null on an empty shelf instead
        // of a default tuple, so HasValue tells an empty shelf apart.
        var branch = services.Store.EnumerateShelfBatches(shelf)
            .Select(entry => ((ShelfStockBatchState, CosItemDef?)?)entry)
            .FirstOrDefault();
        if (!branch.HasValue || string.IsNullOrWhiteSpace(eventId))
        {
            return;
        }

        // Only the first batch is reported, always as one unit, regardless of how many fish the
        // shelf holds.
        ContractProgressItemLine line = CreateProgressItemLine(
            branch.Value.Item2!,
            1,
            branch.Value.Item1.PreserveType,
            isFresh: false,
            isChilled: false,
            productForm: "AquariumVisit",
            shelfDefId: shelf.ShelfDefId,
            valueTagData: branch.Value.Item1.ValueTagData);
        // The aquarium line and event are always scoped to the seafood_shop shop type.
        line.ShopTypeId = "seafood_shop";
        ProcessEvent(new ContractProgressEvent
        {
            EventId = eventId.Trim(),
            Type = "AquariumVisitSettled",
            OwnerPlayerId = ownerPlayerId,
            Day = Game1.Date.TotalDays,
            LocationName = locationName?.Trim() ?? "",
            ShopTypeId = "seafood_shop",
            ProductForm = "AquariumVisit",
            Revenue = Math.Max(0, revenue),
            Items = new List<ContractProgressItemLine> { line }
        });
    }

    public void RecordPosterEffectTriggered(string posterId)
    {
        // Uses the player's current location to pick the branch owner and a GUID id, so each
        // trigger counts once.
        string locationName = Game1.currentLocation?.NameOrUniqueName ?? "";
        long ownerPlayerId = services.ProgressScopes.GetBranchOwnerPlayerId(locationName);
        RecordPosterEffectTriggered(
            posterId,
            locationName,
            ownerPlayerId,
            $"poster:{Game1.Date.TotalDays}:{posterId}:{Guid.NewGuid():N}");
    }

    public void RecordPosterEffectTriggered(
        string posterId,
        string locationName,
        long ownerPlayerId,
        string eventId)
    {
        // Blank poster ids or event ids are ignored. The event has no item lines; the poster id
        // alone carries the match.
        if (string.IsNullOrWhiteSpace(posterId) || string.IsNullOrWhiteSpace(eventId))
        {
            return;
        }

        ProcessEvent(new ContractProgressEvent
        {
            EventId = eventId.Trim(),
            Type = "PosterEffectTriggered",
            OwnerPlayerId = ownerPlayerId,
            Day = Game1.Date.TotalDays,
            LocationName = locationName?.Trim() ?? "",
            PosterId = posterId.Trim()
        });
    }

    public void RecordCustomerAccepted()
    {
        // This counter works only on the viewer's progression and does not save; the save happens
        // with the next state change that does.
        var progression = services.ProgressScopes.GetForViewer();
        int today = Game1.Date.TotalDays;
        // The count resets the first time it is bumped on a new day, so it always holds today's
        // customers only.
        if (progression.ContractCustomerCountDay != today)
        {
            progression.ContractCustomerCountDay = today;
            progression.ContractCustomerCount = 0;
        }
        progression.ContractCustomerCount++;
    }

    public void LogRecentAudit(int requestedCount = 20)
    {
        var progression = services.ProgressScopes.GetForViewer();
        // Example: a request for 0 logs 1 entry, and a request for 100 logs at most 64, the newest
        // ones.
        int count = Math.Clamp(requestedCount, 1, AuditHistoryLimit);
        // A null audit list logs as empty instead of failing, and the summary line below uses 0
        // for null lists.
        var entries = (progression.ContractProgressAuditEntries ?? new List<ContractProgressAuditState>())
            .TakeLast(count)
            .ToList();
        services.Monitor.Log(
            $"COS contract audit: entries={entries.Count}, " +
            $"processedIds={progression.ProcessedContractEventIds?.Count ?? 0}, " +
            $"contracts={progression.ContractStates?.Count ?? 0}.",
            StardewModdingAPI.LogLevel.Info);
        foreach (ContractProgressAuditState entry in entries)
        {
            services.Monitor.Log(
                $"COS contract audit event: day={entry.Day}, type={entry.EventType}, " +
                $"location={entry.LocationName}, objectives={entry.ChangedObjectiveCount}, id={entry.EventId}.",
                StardewModdingAPI.LogLevel.Info);
        }
        if (progression.ContractStates != null)
        {
            foreach (ContractState contract in progression.ContractStates)
            {
                // Each objective prints as type=progress/required, for example product_sales=4/10.
                string objectives = string.Join(", ",
                    contract.Objectives?.Select(objective => $"{objective.Type}={objective.Progress}/{objective.Required}") ?? Enumerable.Empty<string>());
                services.Monitor.Log(
                    $"COS contract audit state: id={contract.ContractId}, template={contract.TemplateId}, " +
                    $"status={contract.Status}, objectives=[{objectives}].",
                    StardewModdingAPI.LogLevel.Info);
            }
        }
    }

    public int GetProgress(ContractState contract)
    {
        // Reports the raw progress of the first objective only, without clamping; a contract with
        // no objectives reports 0.
        return contract.Objectives.FirstOrDefault()?.Progress ?? 0;
    }

    public int GetProgress(ContractObjectiveState objective)
    {
        // Clamps into 0..Required, treating Required below 1 as 1. Example: Progress 15 with
        // Required 10 gives 10, and Required 0 gives an upper bound of 1.
        return Math.Clamp(objective.Progress, 0, Math.Max(1, objective.Required));
    }

    public string GetObjectiveText(ContractState contract)
    {
        // Describes only the first objective. A contract with no objectives gets the generic text.
        ContractObjectiveState? objective = contract.Objectives.FirstOrDefault();
        return objective == null
            ? I18n.Get("contracts.objective.generic")
            : GetObjectiveText(contract, objective);
    }

    public string GetObjectiveText(ContractState contract, ContractObjectiveState objective)
    {
        string supplier = GetSupplierDisplayName(contract.SupplierShopId);
        // The objective's own shop type and group take precedence; the contract's values are used
        // when the objective's are blank.
        string shopType = GetShopTypeDisplayName(
            string.IsNullOrWhiteSpace(objective.ShopTypeId) ? contract.ShopTypeId : objective.ShopTypeId);
        string groupId = string.IsNullOrWhiteSpace(objective.GroupId) ? contract.GroupId : objective.GroupId;
        string group = GetGroupDisplayName(groupId);
        string productName = GetObjectiveProductDisplayName(contract, objective, group);
        bool anyItem = IsAnyItemContractGroup(groupId);
        string itemName = GetItemDisplayName(objective.ItemId);
        // An unknown poster shows its raw id instead of a localized name.
        string posterName = services.Data.Posters.TryGetValue(objective.PosterId, out PosterDef? poster)
            ? I18n.Get(poster.NameKey)
            : objective.PosterId;
        // Objective types match by exact, case-sensitive string; any unlisted type, including a
        // legacy one not yet migrated, shows the generic text. Revenue objectives pass Required as
        // the revenue target.
        return objective.Type switch
        {
            "supplier_product_purchase" => I18n.Get(
                "contracts.objective.supplier_product_purchase",
                new { supplier, item = productName, quantity = objective.Required }),
            "product_stock" => I18n.Get("contracts.objective.product_stock", new { item = productName, quantity = objective.Required }),
            "distinct_product_stock" => I18n.Get("contracts.objective.distinct_product_stock", new { item = productName, quantity = objective.Required }),
            "chilled_product_stock" => I18n.Get("contracts.objective.chilled_product_stock", new { item = productName, quantity = objective.Required }),
            "product_sales" => I18n.Get("contracts.objective.product_sales", new { item = productName, quantity = objective.Required }),
            "product_checkouts" => I18n.Get("contracts.objective.product_checkouts", new { shopType, item = productName, quantity = objective.Required }),
            "product_revenue" => I18n.Get("contracts.objective.product_revenue", new { item = productName, revenue = objective.Required }),
            "menu_stock" => I18n.Get("contracts.objective.menu_stock", new { quantity = objective.Required }),
            "distinct_menu_stock" => I18n.Get("contracts.objective.distinct_menu_stock", new { quantity = objective.Required }),
            "restaurant_dishes" => I18n.Get("contracts.objective.restaurant_dishes", new { quantity = objective.Required }),
            "restaurant_orders" => I18n.Get("contracts.objective.restaurant_orders", new { quantity = objective.Required }),
            "restaurant_revenue" => I18n.Get("contracts.objective.restaurant_revenue", new { revenue = objective.Required }),
            "exhibit_stock" => I18n.Get("contracts.objective.exhibit_stock", new { item = productName, quantity = objective.Required }),
            "distinct_exhibit_stock" => I18n.Get("contracts.objective.distinct_exhibit_stock", new { item = productName, quantity = objective.Required }),
            "exhibit_visits" => I18n.Get("contracts.objective.exhibit_visits", new { item = productName, quantity = objective.Required }),
            "exhibit_revenue" => I18n.Get("contracts.objective.exhibit_revenue", new { revenue = objective.Required }),
            "aquarium_stock" => I18n.Get("contracts.objective.aquarium_stock", new { quantity = objective.Required }),
            "aquarium_visits" => I18n.Get("contracts.objective.aquarium_visits", new { quantity = objective.Required }),
            "aquarium_revenue" => I18n.Get("contracts.objective.aquarium_revenue", new { revenue = objective.Required }),
            "poster_trigger" => I18n.Get("contracts.objective.poster_trigger", new { poster = posterName, quantity = objective.Required }),
            _ => I18n.Get("contracts.objective.generic")
        };
    }

    private string GetObjectiveProductDisplayName(
        ContractState contract,
        ContractObjectiveState objective,
        string fallbackGroup)
    {
        // Gift-box objectives are labelled as gift boxes regardless of their categories.
        if (objective.ProductForm.Equals("GiftBox", StringComparison.OrdinalIgnoreCase))
        {
            return I18n.Get("contracts.objective.scope.gift_box");
        }
        string shopTypeId = string.IsNullOrWhiteSpace(objective.ShopTypeId)
            ? contract.ShopTypeId
            : objective.ShopTypeId;
        // The objective's accepted categories come first. When it has none, the categories of its
        // shop type are used instead.
        IEnumerable<string> categoryIds = objective.AcceptedCategoryIds ?? new List<string>();
        if (!categoryIds.Any() &&
            services.Data.ShopTypes.TryGetValue(shopTypeId, out ShopTypeDef? shopType))
        {
            categoryIds = shopType.AcceptedCategories.Select(category => category.ToString());
        }
        // Unknown categories map to empty names and are dropped. Duplicates are merged ignoring
        // case, and the names are joined with a localized separator.
        var scopedNames = categoryIds
            .Select(GetContractCategoryDisplayName)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (scopedNames.Count > 0)
        {
            return string.Join(I18n.Get("contracts.objective.scope.separator"), scopedNames);
        }
        // Grocery objectives with no nameable category fall back to the ordinary shelf item label.
        if (shopTypeId.Equals("grocery_shop", StringComparison.OrdinalIgnoreCase))
        {
            return I18n.Get("contracts.objective.scope.ordinary_shelf_item");
        }
        // Otherwise the product form picks an exhibit or fish label. Any other form falls back to
        // the group display name passed in.
        return objective.ProductForm.ToLowerInvariant() switch
        {
            "exhibit" or "exhibitvisit" => I18n.Get("contracts.objective.scope.exhibit"),
            "aquarium" or "aquariumvisit" => I18n.Get("contracts.objective.scope.fish"),
            _ => fallbackGroup
        };
    }

    private static string GetContractCategoryDisplayName(string categoryId)
    {
        // Matching is trimmed and lowercased, so "AnimalProduct" and " animalproduct " both match.
        // Anything unlisted returns an empty string for the caller to drop.
        return categoryId.Trim().ToLowerInvariant() switch
        {
            "vegetable" => I18n.Get("contracts.objective.scope.vegetable"),
            "fruit" => I18n.Get("contracts.objective.scope.fruit"),
            "food" => I18n.Get("contracts.objective.scope.food"),
            "flower" => I18n.Get("contracts.objective.scope.flower"),
            "fish" => I18n.Get("contracts.objective.scope.fish"),
            "artisan" => I18n.Get("contracts.objective.scope.artisan"),
            "animalproduct" => I18n.Get("contracts.objective.scope.animal_product"),
            "mineral" => I18n.Get("contracts.objective.scope.mineral"),
            "artifact" => I18n.Get("contracts.objective.scope.artifact"),
            "weapon" => I18n.Get("contracts.objective.scope.weapon"),
            "clothing" => I18n.Get("contracts.objective.scope.clothing"),
            "book" => I18n.Get("contracts.objective.scope.book"),
            "forage" => I18n.Get("contracts.objective.scope.forage"),
            "dangerous" => I18n.Get("contracts.objective.scope.dangerous"),
            "entertainment" => I18n.Get("contracts.objective.scope.entertainment"),
            "general" => I18n.Get("contracts.objective.scope.general"),
            _ => ""
        };
    }

    public string GetRewardText(ContractState contract)
    {
        string group = GetGroupDisplayName(contract.GroupId);
        string shopType = GetShopTypeDisplayName(contract.ShopTypeId);
        string baseCustomer = GetBaseCustomerDisplayName(contract.ShopTypeId);
        // RewardType is matched exactly. tagged_offer is split by RewardId, and any unlisted type
        // gets the generic group text.
        return contract.RewardType switch
        {
            "add_slot" => I18n.Get("contracts.reward.group_add_slot", new { group, value = contract.RewardValue }),
            "discount" => I18n.Get("contracts.reward.group_discount", new { group, value = contract.RewardValue }),
            "capacity" => I18n.Get("contracts.reward.group_capacity", new { group, value = contract.RewardValue }),
            "bogo" => I18n.Get("contracts.reward.group_bogo", new { group, value = contract.RewardValue }),
            "tagged_offer" => contract.RewardId.Equals("tags_per_offer", StringComparison.OrdinalIgnoreCase)
                ? I18n.Get("contracts.reward.group_tags_per_offer", new { group, value = contract.RewardValue })
                : I18n.Get("contracts.reward.group_tagged_offers", new { group, value = contract.RewardValue }),
            "customer_weight_bonus" => I18n.Get("contracts.reward.customer_weight_bonus", new { shopType, baseCustomer, value = contract.RewardValue }),
            "combination_probability_transfer" => I18n.Get("contracts.reward.combination_probability_transfer", new { shopType, value = contract.RewardValue }),
            "demand" => I18n.Get("contracts.reward.legacy_demand_migrated", new { group, value = Math.Max(1, contract.RewardValue / 10) }),
            _ => I18n.Get("contracts.reward.generic", new { group })
        };
    }

    public string GetGroupDisplayName(string groupId)
    {
        // A group counts as unknown when no demand family resolves or when the resolved family has
        // no name key.
        MarketDemandFamilyDef? family = ResolveDemandFamily(groupId);
        return family == null || string.IsNullOrWhiteSpace(family.NameKey)
            ? I18n.Get("contracts.group.unknown")
            : I18n.Get(family.NameKey);
    }

    public string GetSupplierDisplayName(string supplierShopId)
    {
        // An unknown supplier shows its raw id.
        return !services.Data.SupplierShops.TryGetValue(supplierShopId, out SupplierShopDef? supplier)
            ? supplierShopId
            : I18n.Get(supplier.DisplayNameKey);
    }

    public string GetShopTypeDisplayName(string shopTypeId)
    {
        return !services.Data.ShopTypes.TryGetValue(shopTypeId, out ShopTypeDef? shopType)
            ? I18n.Get("contracts.group.unknown")
            : I18n.Get(shopType.DisplayNameKey);
    }

    private string GetBaseCustomerDisplayName(string shopTypeId)
    {
        // Two lookups are needed: the shop type picks the reward definition, and that definition
        // names the base customer archetype. Either miss gives the unknown label.
        return services.Data.ContractCustomerRewards.TryGetValue(shopTypeId, out ContractCustomerRewardDef? reward) &&
             reward != null &&
            services.Data.CustomerArchetypes.TryGetValue(reward.BaseCustomerArchetypeId, out CustomerArchetypeDef? customer)
            ? I18n.Get(customer.DisplayNameKey)
            : I18n.Get("contracts.group.unknown");
    }

    private void ProcessEvent(ContractProgressEvent progressEvent)
    {
        // A null event or a blank id is dropped before any state is touched.
        if (progressEvent == null || string.IsNullOrWhiteSpace(progressEvent.EventId))
        {
            return;
        }

        // An owner id of 0 means the local player, or 0 again when there is no player.
        long ownerPlayerId = progressEvent.OwnerPlayerId == 0L
            ? Game1.player?.UniqueMultiplayerID ?? 0L
            : progressEvent.OwnerPlayerId;
        // Progress goes to the owner's progression, not the viewer's, so activity in a branch
        // credits the branch owner's contracts.
        var progression = services.ProgressScopes.GetForPlayerId(ownerPlayerId);
        // Null lists from older or partial saves are replaced so the steps below can always read
        // and append.
        progression.ContractStates ??= new List<ContractState>();
        progression.ProcessedContractEventIds ??= new List<string>();
        progression.ContractProgressAuditEntries ??= new List<ContractProgressAuditState>();

        bool legacyChanged = false;
        // Every contract is normalized before matching so legacy data has the fields ApplyEvent
        // reads. Those changes are saved even when the event is then skipped.
        foreach (ContractState state in progression.ContractStates)
        {
            legacyChanged |= NormalizeRuntimeContract(state);
        }
        // Ids are compared ignoring case, so ids that differ only by case count as the same event.
        if (progression.ProcessedContractEventIds.Contains(progressEvent.EventId, StringComparer.OrdinalIgnoreCase))
        {
            if (legacyChanged)
            {
                services.Save.Save(refresh: false);
            }
            return;
        }

        ContractProgressResult result = ContractProgressAlgorithms.ApplyEvent(
            progression.ContractStates,
            progressEvent);
        // Completion and deadlines are re-checked on this owner's progression, which may itself
        // save when a status changes.
        bool completionChanged = UpdateContractProgress(progression);
        // An event that changed nothing is not recorded as processed, so the same id can still
        // count later once a matching contract exists.
        if (!result.Changed && !completionChanged)
        {
            if (legacyChanged)
            {
                services.Save.Save(refresh: false);
            }
            return;
        }

        // Trims from the front so that the newest ids are kept. Example: with 513 ids, the single
        // oldest one is removed.
        progression.ProcessedContractEventIds.Add(progressEvent.EventId);
        if (progression.ProcessedContractEventIds.Count > ProcessedEventHistoryLimit)
        {
            progression.ProcessedContractEventIds.RemoveRange(
                0,
                progression.ProcessedContractEventIds.Count - ProcessedEventHistoryLimit);
        }
        // The audit entry records how many objectives the event changed; LogRecentAudit prints
        // these entries.
        progression.ContractProgressAuditEntries.Add(new ContractProgressAuditState
        {
            EventId = progressEvent.EventId,
            EventType = progressEvent.Type,
            Day = progressEvent.Day,
            LocationName = progressEvent.LocationName,
            ChangedObjectiveCount = result.Changes.Count
        });
        if (progression.ContractProgressAuditEntries.Count > AuditHistoryLimit)
        {
            progression.ContractProgressAuditEntries.RemoveRange(
                0,
                progression.ContractProgressAuditEntries.Count - AuditHistoryLimit);
        }
        services.Monitor.Log(
            $"COS contract progress event: id={progressEvent.EventId}, type={progressEvent.Type}, " +
            $"owner={ownerPlayerId}, location={progressEvent.LocationName}, " +
            $"objectives={result.Changes.Count}.",
            StardewModdingAPI.LogLevel.Debug);
        services.Save.Save(refresh: false);
    }

    private ContractProgressItemLine CreateProgressItemLine(CustomerCartItem cartItem)
    {
        string itemId = cartItem.ItemId?.Trim() ?? "";
        string demandFamilyId = "";
        var categories = new List<string>();
        // Family and categories come only from a resolvable stock item. An unknown id keeps an
        // empty family and only the review category, if any.
        if (services.Store.TryResolveStockItemDef(itemId, out CosItemDef? item) && item != null)
        {
            // A throwaway batch carrying only the preserve type lets the store resolve the market
            // family the way it does for a stocked batch.
            var state = new ShelfStockBatchState { PreserveType = cartItem.PreserveType };
            demandFamilyId = services.Store.ResolveMarketDemandFamily(item, state).Id;
            categories = services.Store.GetEffectiveProductCategories(item.Category, cartItem.ValueTagData)
                .Select(category => category.ToString())
                .ToList();
        }
        // The review category is added once, ignoring case, so it is not listed twice.
        if (!string.IsNullOrWhiteSpace(cartItem.ReviewCategoryId) &&
            !categories.Contains(cartItem.ReviewCategoryId, StringComparer.OrdinalIgnoreCase))
        {
            categories.Add(cartItem.ReviewCategoryId);
        }
        // The product form is picked in order: the review form, then RestaurantOrder for
        // restaurant orders, then a product_form value tag, and Loose otherwise.
        string productForm = !string.IsNullOrWhiteSpace(cartItem.ReviewProductForm)
            ? cartItem.ReviewProductForm
            : cartItem.IsRestaurantOrderItem
                ? "RestaurantOrder"
                : cartItem.ValueTagData.TryGetValue("product_form", out string form)
                    ? form
                : "Loose";
        return new ContractProgressItemLine
        {
            ItemId = itemId,
            Aliases = services.Store.GetSupplierPurchaseAliases(itemId).ToList(),
            MarketFamilyId = demandFamilyId,
            CategoryIds = categories,
            ShopTypeId = cartItem.ReviewShopTypeId?.Trim() ?? "",
            ProductForm = productForm,
            Quantity = Math.Max(0, cartItem.Quantity),
            Revenue = cartItem.IsServiceFee
                ? 0
                : Math.Max(0, cartItem.UnitPrice) * Math.Max(0, cartItem.Quantity),
            IsValidProduct = !string.IsNullOrWhiteSpace(itemId),
            IsServiceFee = cartItem.IsServiceFee,
            IsRestaurantOrderItem = cartItem.IsRestaurantOrderItem,
            IsFresh = cartItem.FreshnessState.Equals("same-day", StringComparison.OrdinalIgnoreCase) ||
                cartItem.FreshnessState.Equals("fresh", StringComparison.OrdinalIgnoreCase),
            IsChilled = cartItem.StoredTemperature.Equals("Chilled", StringComparison.OrdinalIgnoreCase)
        };
    }

    private ContractProgressItemLine CreateProgressItemLine(string itemId, int quantity)
    {
        // A resolvable item gets the full line, marked GiftBox when a gift-box rule exists, with
        // no preserve type and no shelf.
        if (services.Store.TryResolveStockItemDef(itemId, out CosItemDef? item) && item != null)
        {
            bool giftBox = StoreService.TryGetSupplierGiftBoxRuleId(itemId, out _);
            return CreateProgressItemLine(
                item,
                quantity,
                "",
                isFresh: false,
                isChilled: false,
                productForm: giftBox ? "GiftBox" : "Loose",
                shelfDefId: "");
        }

        // An unresolvable id still gets a line that can match by id or alias, with no family or
        // categories. It is valid only when the id is not blank.
        return new ContractProgressItemLine
        {
            ItemId = itemId.Trim(),
            Aliases = services.Store.GetSupplierPurchaseAliases(itemId).ToList(),
            Quantity = Math.Max(0, quantity),
            ProductForm = "Loose",
            IsValidProduct = !string.IsNullOrWhiteSpace(itemId)
        };
    }

    private ContractProgressItemLine CreateProgressItemLine(
        CosItemDef item,
        int quantity,
        string preserveType,
        bool isFresh,
        bool isChilled,
        string productForm = "Loose",
        string shelfDefId = "",
        IReadOnlyDictionary<string, string>? valueTagData = null)
    {
        // Only the preserve type is set on this temporary batch; it exists so that
        // ResolveMarketDemandFamily can be called.
        var state = new ShelfStockBatchState
        {
            PreserveType = preserveType ?? ""
        };
        return new ContractProgressItemLine
        {
            ItemId = item.Id,
            Aliases = services.Store.GetSupplierPurchaseAliases(item.Id).ToList(),
            MarketFamilyId = services.Store.ResolveMarketDemandFamily(item, state).Id,
            CategoryIds = services.Store.GetEffectiveProductCategories(item.Category, valueTagData)
                .Select(category => category.ToString()).ToList(),
            ProductForm = string.IsNullOrWhiteSpace(productForm) ? "Loose" : productForm.Trim(),
            ShelfDefId = shelfDefId?.Trim() ?? "",
            Quantity = Math.Max(0, quantity),
            IsValidProduct = true,
            IsFresh = isFresh,
            IsChilled = isChilled
        };
    }

    private string ResolveShelfProductForm(
        string shelfDefId,
        IReadOnlyDictionary<string, string>? valueTagData)
    {
        // A non-blank product_form tag wins over the shelf type.
        if (valueTagData != null && valueTagData.TryGetValue("product_form", out string tagForm) &&
            !string.IsNullOrWhiteSpace(tagForm))
        {
            return tagForm.Trim();
        }
        // Otherwise the shelf definition id picks the form: the exhibition, aquarium and food
        // shelves map to visit and order forms, and every other shelf is Loose.
        return shelfDefId.Equals("exhibition-shelf", StringComparison.OrdinalIgnoreCase)
            ? "ExhibitVisit"
            : shelfDefId.Equals("aquarium-shelf", StringComparison.OrdinalIgnoreCase)
                ? "AquariumVisit"
                : shelfDefId.Equals("food-shelf", StringComparison.OrdinalIgnoreCase)
                    ? "RestaurantOrder"
                    : "Loose";
    }

    private bool UpdateContractProgress(bool save = true)
    {
        // This overload always works on the viewer's progression; ProcessEvent calls the other
        // overload with the event owner's progression.
        return UpdateContractProgress(services.ProgressScopes.GetForViewer(), save);
    }

    private bool UpdateContractProgress(ProgressionState progression, bool save = true)
    {
        bool changed = false;
        int today = Game1.Date.TotalDays;
        foreach (ContractState contract in progression.ContractStates)
        {
            if (!contract.Status.Equals("Active", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Completion is checked before the deadline, so a contract whose objectives are all
            // met becomes Completed even if its deadline has passed. A contract with no objectives
            // can never complete, only fail.
            if (contract.Objectives.Count > 0 &&
                contract.Objectives.All(objective => objective.Progress >= objective.Required))
            {
                contract.Status = "Completed";
                changed = true;
                continue;
            }

            // A negative DeadlineDay means no deadline. Example: with DeadlineDay 102, day 102
            // stays Active and day 103 becomes Failed.
            if (contract.DeadlineDay >= 0 && today > contract.DeadlineDay)
            {
                contract.Status = "Failed";
                changed = true;
            }
        }

        // Callers can pass save: false to batch changes. The changed flag is returned either way.
        if (changed && save)
        {
            services.Save.Save(refresh: false);
        }
        return changed;
    }

    private void EnsureContractSlots()
    {
        bool changed = false;
        var progression = services.ProgressScopes.GetForViewer();
        // Offers that can no longer work are dropped: those whose template is missing or unknown,
        // or that lack a license or shop type. Accepted contracts are never removed here.
        int removed = progression.ContractStates.RemoveAll(contract =>
            (contract.Status.Equals("Offered", StringComparison.OrdinalIgnoreCase) ||
            contract.Status.Equals("Available", StringComparison.OrdinalIgnoreCase)) &&
            (string.IsNullOrWhiteSpace(contract.TemplateId) ||
                !services.Data.ContractTemplates.ContainsKey(contract.TemplateId) ||
                string.IsNullOrWhiteSpace(contract.LicenseId) ||
                string.IsNullOrWhiteSpace(contract.ShopTypeId)));
        if (removed > 0)
        {
            // The nonce is bumped so that the replacement offers hash differently from the dropped
            // ones.
            progression.ContractOfferNonce++;
            changed = true;
        }
        foreach (ContractState contract in progression.ContractStates)
        {
            // Normalization runs after the removal pass and before slots are counted.
            changed |= NormalizeRuntimeContract(contract);
        }
        // Any status occupies a slot, so a slot holding an Active, Completed or Failed contract is
        // not refilled here. Out-of-range slot indices are ignored.
        HashSet<int> occupiedSlots = progression.ContractStates
            .Select(state => state.SlotIndex)
            .Where(slot => slot >= 0 && slot < ContractSlots)
            .ToHashSet();
        for (int slot = 0; slot < ContractSlots; slot++)
        {
            if (!occupiedSlots.Contains(slot))
            {
                // Slots fill in index order, and each new offer is added before the next slot is
                // generated, so later slots can see earlier ones when avoiding repeated candidates
                // and templates.
                changed |= TryFillSlot(slot);
            }
        }
        if (changed)
        {
            services.Save.Save(refresh: false);
        }
    }

    private bool NormalizeRuntimeContract(ContractState contract)
    {
        bool changed = false;
        contract.Objectives ??= new List<ContractObjectiveState>();
        // License, shop type, form and categories are re-derived from current data only when the
        // supplier still exists. Unknown suppliers keep whatever they stored.
        if (services.Data.SupplierShops.TryGetValue(contract.SupplierShopId, out SupplierShopDef? supplier) &&
            supplier != null)
        {
            (string licenseId, string shopTypeId, string productForm, IReadOnlyList<string> defaultCategories) =
                ResolveContractScope(supplier);
            // Contract-level license and shop type are overwritten to match current data.
            // Objective-level values below are only filled when blank.
            if (!contract.LicenseId.Equals(licenseId, StringComparison.OrdinalIgnoreCase))
            {
                contract.LicenseId = licenseId;
                changed = true;
            }
            if (!contract.ShopTypeId.Equals(shopTypeId, StringComparison.OrdinalIgnoreCase))
            {
                contract.ShopTypeId = shopTypeId;
                changed = true;
            }
            foreach (ContractObjectiveState targetedObjective in contract.Objectives)
            {
                if (string.IsNullOrWhiteSpace(targetedObjective.LicenseId))
                {
                    targetedObjective.LicenseId = licenseId;
                    changed = true;
                }
                if (string.IsNullOrWhiteSpace(targetedObjective.ShopTypeId))
                {
                    targetedObjective.ShopTypeId = shopTypeId;
                    changed = true;
                }
                if (string.IsNullOrWhiteSpace(targetedObjective.ProductForm))
                {
                    targetedObjective.ProductForm = productForm;
                    changed = true;
                }
                targetedObjective.AcceptedCategoryIds ??= new List<string>();
                // Default categories are copied only into objectives that have none, so categories
                // set by a template survive.
                if (targetedObjective.AcceptedCategoryIds.Count == 0 &&
                    defaultCategories.Count > 0)
                {
                    targetedObjective.AcceptedCategoryIds = defaultCategories.ToList();
                    changed = true;
                }
                // Migration depends on the objective's product form, which the step above may just
                // have filled. When the type changes the item id is cleared, so the objective no
                // longer targets one specific item.
                string migratedType = MigrateObjectiveType(targetedObjective.Type, targetedObjective.ProductForm);
                if (!targetedObjective.Type.Equals(migratedType, StringComparison.Ordinal))
                {
                    targetedObjective.Type = migratedType;
                    targetedObjective.ItemId = "";
                    changed = true;
                }
            }
        }
        // A blank or Available status becomes Offered.
        if (string.IsNullOrWhiteSpace(contract.Status) ||
            contract.Status.Equals("Available", StringComparison.OrdinalIgnoreCase))
        {
            contract.Status = "Offered";
            changed = true;
        }
        // A contract already accepted but lacking a template is tagged legacy-v1 so the board
        // keeps it. Blank-template offers are left as they are, and EnsureContractSlots removes
        // them on its next pass.
        if (string.IsNullOrWhiteSpace(contract.TemplateId) &&
            !contract.Status.Equals("Offered", StringComparison.OrdinalIgnoreCase))
        {
            contract.TemplateId = "legacy-v1";
            changed = true;
        }
        // The supplier's current contract group overrides the stored group, when the supplier
        // yields one.
        string expectedGroup = services.Store.GetSupplierContractGroupId(contract.SupplierShopId);
        if (!string.IsNullOrWhiteSpace(expectedGroup) &&
            !contract.GroupId.Equals(expectedGroup, StringComparison.OrdinalIgnoreCase))
        {
            contract.GroupId = expectedGroup;
            changed = true;
        }
        // The group id is rewritten to the exact id of the family it resolves to. Example: a
        // stored id that differs only by case, punctuation or spacing is replaced by the family's
        // canonical id.
        MarketDemandFamilyDef? normalizedFamily = ResolveDemandFamily(contract.GroupId);
        if (normalizedFamily != null && !contract.GroupId.Equals(normalizedFamily.Id, StringComparison.Ordinal))
        {
            contract.GroupId = normalizedFamily.Id;
            changed = true;
        }

        for (int objectiveIndex = 0; objectiveIndex < contract.Objectives.Count; objectiveIndex++)
        {
            ContractObjectiveState objective = contract.Objectives[objectiveIndex];
            objective.ObservedItemIds ??= new List<string>();
            objective.AcceptedCategoryIds ??= new List<string>();
            if (string.IsNullOrWhiteSpace(objective.ObjectiveId))
            {
                // Missing objective ids are derived from the contract id and the objective's
                // position, so they are stable across loads.
                objective.ObjectiveId = $"{contract.ContractId}:objective:{objectiveIndex}";
                changed = true;
            }
            // Required is raised to at least 1 and Progress is clamped into 0..Required. Example:
            // Required 0 with Progress 5 becomes Required 1 and Progress 1.
            int normalizedRequired = Math.Max(1, objective.Required);
            int normalizedProgress = Math.Clamp(objective.Progress, 0, normalizedRequired);
            if (objective.Required != normalizedRequired || objective.Progress != normalizedProgress)
            {
                objective.Required = normalizedRequired;
                objective.Progress = normalizedProgress;
                changed = true;
            }
            // Each objective is pulled into the contract's group and then canonicalized like the
            // contract group.
            if (!string.IsNullOrWhiteSpace(contract.GroupId) &&
                !objective.GroupId.Equals(contract.GroupId, StringComparison.OrdinalIgnoreCase))
            {
                objective.GroupId = contract.GroupId;
                changed = true;
            }
            MarketDemandFamilyDef? objectiveFamily = ResolveDemandFamily(objective.GroupId);
            if (objectiveFamily != null &&
                !objective.GroupId.Equals(objectiveFamily.Id, StringComparison.Ordinal))
            {
                objective.GroupId = objectiveFamily.Id;
                changed = true;
            }
            // Supplier purchase objectives need a supplier to match against, so a blank one
            // inherits the contract's supplier.
            if (objective.Type.Equals("supplier_product_purchase", StringComparison.OrdinalIgnoreCase) &&
                string.IsNullOrWhiteSpace(objective.SupplierShopId))
            {
                objective.SupplierShopId = contract.SupplierShopId;
                changed = true;
            }
        }
        // Older contracts stored the poster only on a poster_trigger objective. It is copied up so
        // that SelectContract and ClaimContract can see it.
        if (string.IsNullOrWhiteSpace(contract.PosterId))
        {
            string legacyPosterId = contract.Objectives.FirstOrDefault(objective =>
                objective.Type.Equals("poster_trigger", StringComparison.OrdinalIgnoreCase))?.PosterId ?? "";
            if (!string.IsNullOrWhiteSpace(legacyPosterId))
            {
                contract.PosterId = legacyPosterId;
                changed = true;
            }
        }
        return changed;
    }

    private static string MigrateObjectiveType(string type, string productForm)
    {
        // Types are trimmed and lowercased before matching, and a null product form counts as
        // loose.
        string normalized = type?.Trim().ToLowerInvariant() ?? "";
        string form = productForm?.Trim().ToLowerInvariant() ?? "loose";
        // supplier_purchase maps to supplier_product_purchase regardless of form.
        if (normalized == "supplier_purchase")
        {
            return "supplier_product_purchase";
        }
        // Any type not in the legacy list is returned as is, apart from trimming and lowercasing.
        // Because the caller compares ordinally, a mixed-case modern type still counts as a
        // change.
        if (normalized is not "item_sales" and not "cold_stock" and not "group_sales" and
            not "stock_items" and not "fresh_group_sales" and not "positive_checkouts" and
            not "revenue" and not "distinct_stock")
        {
            return normalized;
        }
        // The product form picks the family of new type, and the old type picks the objective
        // within it. Example: stock_items on an ExhibitVisit form becomes exhibit_stock, and
        // group_sales on a Loose form becomes product_sales.
        return form switch
        {
            "restaurantorder" => normalized switch
            {
                "stock_items" => "menu_stock",
                "distinct_stock" => "distinct_menu_stock",
                "positive_checkouts" => "restaurant_orders",
                "revenue" => "restaurant_revenue",
                _ => "restaurant_dishes"
            },
            "exhibitvisit" => normalized switch
            {
                "stock_items" or "cold_stock" => "exhibit_stock",
                "distinct_stock" => "distinct_exhibit_stock",
                "revenue" => "exhibit_revenue",
                _ => "exhibit_visits"
            },
            "aquariumvisit" => normalized switch
            {
                "stock_items" or "cold_stock" or "distinct_stock" => "aquarium_stock",
                "revenue" => "aquarium_revenue",
                _ => "aquarium_visits"
            },
            _ => normalized switch
            {
                "stock_items" => "product_stock",
                "distinct_stock" => "distinct_product_stock",
                "cold_stock" => "chilled_product_stock",
                "positive_checkouts" => "product_checkouts",
                "revenue" => "product_revenue",
                _ => "product_sales"
            }
        };
    }

    private string GetItemDisplayName(string itemId)
    {
        // Store-known items use the store's display name first.
        if (services.Store.TryResolveStockItemDef(itemId, out CosItemDef? item) && item != null)
        {
            return services.Store.GetItemDisplayName(item);
        }
        if (!string.IsNullOrWhiteSpace(itemId))
        {
            try
            {
                // Any other non-blank id is tried as a game item id. A null result or an exception
                // falls through to the unknown-item label.
                var tagged = ItemRegistry.Create(itemId, 1, 0, allowNull: true);
                if (!string.IsNullOrWhiteSpace(tagged?.DisplayName))
                {
                    return tagged.DisplayName;
                }
            }
            catch
            {
            }
        }
        return I18n.Get("contracts.item.unknown");
    }

    private MarketDemandFamilyDef? ResolveDemandFamily(string groupId)
    {
        if (string.IsNullOrWhiteSpace(groupId))
        {
            return null;
        }
        string normalized = NormalizeGroupIdentifier(groupId);
        // Families come from every market condition, deduplicated by id ignoring case with the
        // first occurrence kept.
        IReadOnlyList<MarketDemandFamilyDef> candidates = services.Data.MarketConditions.Values
            .SelectMany(condition => condition.DemandFamilies ?? Array.Empty<MarketDemandFamilyDef>())
            .GroupBy(candidate => candidate.Id, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToList();
        // A family whose id normalizes to the same text wins first. Only when none does is a
        // family chosen whose category normalizes to that text, for example "Animal Product"
        // matching "animalproduct".
        MarketDemandFamilyDef? exactMatch = candidates.FirstOrDefault(candidate =>
            NormalizeGroupIdentifier(candidate.Id).Equals(normalized, StringComparison.Ordinal));
        if (exactMatch != null)
        {
            return exactMatch;
        }
        return candidates.FirstOrDefault(candidate =>
            candidate.Categories.Any(category =>
                NormalizeGroupIdentifier(category.ToString()).Equals(normalized, StringComparison.Ordinal)));
    }

    private static string NormalizeGroupIdentifier(string value)
    {
        // Keeps only letters and digits, lowercased. Example: "Fresh-Produce" becomes
        // "freshproduce", and null becomes an empty string.
        return new string((value ?? "").Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
    }

    private bool TryFillSlot(int slotIndex)
    {
        // A null offer leaves the slot empty and returns false.
        ContractState? offer = GenerateOffer(slotIndex);
        if (offer == null)
        {
            return false;
        }
        var progression = services.ProgressScopes.GetForViewer();
        // Does not save; every caller saves afterwards when something changed.
        progression.ContractStates.Add(offer);
        progression.ContractOfferDay = Game1.Date.TotalDays;
        return true;
    }

    private ContractState? GenerateOffer(int slotIndex)
    {
        var candidates = new List<(SupplierShopDef Supplier, CosItemDef Item)>();
        // A candidate is one supplier and item pair. Suppliers count only if unlocked, eligible,
        // with a license and shop type, and with at least one reward still below its cap.
        foreach (SupplierShopDef candidateShop in services.Store.GetUnlockedSupplierShops()
            .Where(services.Store.IsContractSupplierShopEligible))
        {
            string candidateGroupId = services.Store.GetSupplierContractGroupId(candidateShop);
            (string candidateLicenseId, string candidateShopTypeId, string _, IReadOnlyList<string> _) =
                ResolveContractScope(candidateShop);
            if (string.IsNullOrWhiteSpace(candidateLicenseId) || string.IsNullOrWhiteSpace(candidateShopTypeId) ||
                !HasAvailableReward(candidateGroupId, candidateShopTypeId))
            {
                continue;
            }
            // Items come from the supplier's slots, keeping only those that resolve to a stock
            // item and taking each item once per supplier.
            var authorizedItems = services.Store.GetSupplierShopSlots(candidateShop)
                .Select(slot => services.Store.TryResolveStockItemDef(slot.ItemId, out CosItemDef? slotItem)
                    ? slotItem
                    : null)
                .Where(resolved => resolved != null)
                .GroupBy(resolved => resolved!.Id, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First());
            foreach (CosItemDef? authorizedItem in authorizedItems)
            {
                candidates.Add((candidateShop, authorizedItem!));
            }
        }

        if (candidates.Count == 0)
        {
            return null;
        }

        var progression = services.ProgressScopes.GetForViewer();
        int nonce = progression.ContractOfferNonce;
        int today = Game1.Date.TotalDays;
        var existing = progression.ContractStates
            .Select(state => state.SupplierShopId + "|" + state.ItemId)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Pairs not already on the board sort first, because false sorts before true. Ties are
        // broken by a hash that is stable for the day, nonce and slot.
        var orderedCandidates = candidates
            .OrderBy(candidate => existing.Contains(candidate.Supplier.Id + "|" + candidate.Item.Id))
            .ThenBy(candidate => StableOfferOrder(
                $"candidate|{candidate.Supplier.Id}|{candidate.Item.Id}",
                slotIndex,
                nonce,
                today))
            .ToList();
        (SupplierShopDef supplier, CosItemDef item) = orderedCandidates[0];
        string groupId = services.Store.GetSupplierContractGroupId(supplier);
        (string licenseId, string shopTypeId, string productForm, IReadOnlyList<string> categoryIds) =
            ResolveContractScope(supplier);
        // About 40 of every 100 hash values make the offer Hard. The same inputs always give the
        // same difficulty.
        bool hard = StableOfferOrder($"difficulty|{supplier.Id}|{item.Id}", slotIndex, nonce, today) % 100 < 40;
        // No eligible template, including the fallback, means no offer for this slot.
        var templates = GetEligibleContractTemplates(groupId, licenseId, hard).ToList();
        if (templates.Count == 0)
        {
            return null;
        }
        HashSet<string> existingTemplateIds = progression.ContractStates
            .Select(state => state.TemplateId)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Templates not used by any contract already on the board are preferred. When every
        // template is in use, repeats are allowed.
        List<ContractTemplateDef> unusedTemplates = templates
            .Where(template => !existingTemplateIds.Contains(template.Id))
            .ToList();
        if (unusedTemplates.Count > 0)
        {
            templates = unusedTemplates;
        }
        ContractTemplateDef template = PickTemplate(templates, supplier, item, slotIndex, nonce, today);
        int durationDays = hard ? template.HardDurationDays : template.StandardDurationDays;
        List<ContractObjectiveState> objectives = BuildObjectives(
            template,
            supplier,
            item,
            groupId,
            licenseId,
            shopTypeId,
            productForm,
            categoryIds,
            hard,
            slotIndex,
            nonce,
            today,
            out string posterId);
        (string rewardType, string rewardId, int rewardValue) =
            PickReward(groupId, shopTypeId, slotIndex, nonce, today);
        // An offer is dropped when every objective was skipped or when no reward is left to grant.
        if (objectives.Count == 0 || string.IsNullOrWhiteSpace(rewardType))
        {
            return null;
        }
        ContractObjectiveState primary = objectives[0];
        return new ContractState
        {
            ContractId = $"{today}:{nonce}:{slotIndex}:{template.Id}:{supplier.Id}:{item.Id}",
            TemplateId = template.Id,
            SupplierShopId = supplier.Id,
            GroupId = groupId,
            LicenseId = licenseId,
            ShopTypeId = shopTypeId,
            SlotIndex = slotIndex,
            TitleKey = string.IsNullOrWhiteSpace(template.TitleKey)
                ? hard ? "contracts.generated.title.hard" : "contracts.generated.title.standard"
                : template.TitleKey,
            Difficulty = hard ? "Hard" : "Standard",
            DurationDays = durationDays,
            PosterId = posterId,
            Objectives = objectives,
            ObjectiveType = primary.Type,
            ItemId = item.Id,
            Required = primary.Required,
            RewardType = rewardType,
            RewardId = rewardId,
            RewardValue = rewardValue,
            Status = "Offered"
        };
    }

    private IEnumerable<ContractTemplateDef> GetEligibleContractTemplates(
        string groupId,
        string licenseId,
        bool hard)
    {
        // Templates with a poster_trigger objective are allowed only when the group has at least
        // one usable poster.
        bool hasPoster = GetContractPosters(groupId).Count > 0;
        string difficulty = hard ? "Hard" : "Standard";
        List<ContractTemplateDef> eligible = services.Data.ContractTemplates.Values
            .Where(template =>
                template.Objectives?.Length > 0 &&
                template.Objectives.All(objective => IsSupportedObjectiveType(objective.Type)) &&
                (template.Difficulty.Equals("Any", StringComparison.OrdinalIgnoreCase) ||
                template.Difficulty.Equals(difficulty, StringComparison.OrdinalIgnoreCase)) &&
                (template.AllowedGroupIds.Length == 0 ||
                    template.AllowedGroupIds.Contains(groupId, StringComparer.OrdinalIgnoreCase)) &&
                !template.ExcludedGroupIds.Contains(groupId, StringComparer.OrdinalIgnoreCase) &&
                (template.AllowedLicenseIds.Length == 0 ||
                    template.AllowedLicenseIds.Contains(licenseId, StringComparer.OrdinalIgnoreCase)) &&
                template.RequiredCombinationIds.All(combinationId =>
                    services.ShopProfiles.IsCombinationActive(combinationId)) &&
                (hasPoster || !template.Objectives.Any(objective =>
                    objective.Type.Equals("poster_trigger", StringComparison.OrdinalIgnoreCase))))
            .ToList();
        // The built-in fallback passes through the same filter, so it can still produce nothing,
        // for example when its group or license rules exclude the contract.
        return eligible.Count > 0
            ? eligible
            : GetFallbackContractTemplates().Where(template =>
                template.Objectives?.Length > 0 &&
                template.Objectives.All(objective => IsSupportedObjectiveType(objective.Type)) &&
                (template.Difficulty.Equals("Any", StringComparison.OrdinalIgnoreCase) ||
                template.Difficulty.Equals(difficulty, StringComparison.OrdinalIgnoreCase)) &&
                (template.AllowedGroupIds.Length == 0 ||
                    template.AllowedGroupIds.Contains(groupId, StringComparer.OrdinalIgnoreCase)) &&
                !template.ExcludedGroupIds.Contains(groupId, StringComparer.OrdinalIgnoreCase) &&
                (template.AllowedLicenseIds.Length == 0 ||
                    template.AllowedLicenseIds.Contains(licenseId, StringComparer.OrdinalIgnoreCase)) &&
                template.RequiredCombinationIds.All(combinationId =>
                    services.ShopProfiles.IsCombinationActive(combinationId)) &&
                (hasPoster || !template.Objectives.Any(objective =>
                    objective.Type.Equals("poster_trigger", StringComparison.OrdinalIgnoreCase))));
    }

    private IReadOnlyList<ContractTemplateDef> GetFallbackContractTemplates()
    {
        // The single fallback asks for stocking and then selling products. Hard contracts need 28
        // and 24 units instead of 12 and 10.
        return new[]
        {
            new ContractTemplateDef
            {
                Id = "fallback_sales",
                TitleKey = "contracts.generated.title.standard",
                StandardDurationDays = ContractService.StandardDurationDays,
                HardDurationDays = ContractService.HardDurationDays,
                Objectives = new[]
                {
                    new ContractTemplateObjectiveDef { Type = "product_stock", StandardRequired = 12, HardRequired = 28 },
                    new ContractTemplateObjectiveDef { Type = "product_sales", StandardRequired = 10, HardRequired = 24 }
                }
            }
        };
    }

    private ContractTemplateDef PickTemplate(
        IReadOnlyList<ContractTemplateDef> templates,
        SupplierShopDef shop,
        CosItemDef item,
        int slotIndex,
        int nonce,
        int today)
    {
        // Sorting by id gives the weighted roll a fixed order regardless of dictionary order.
        List<ContractTemplateDef> ordered = templates
            .OrderBy(template => template.Id, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Weights below 1 count as 1, so every template has some chance.
        int totalWeight = ordered.Sum(template => Math.Max(1, template.Weight));
        int roll = (int)(StableOfferOrder(
            $"template|{shop.Id}|{item.Id}",
            slotIndex,
            nonce,
            today) % (uint)Math.Max(1, totalWeight));
        // Example: weights A=3 and B=1 give a total of 4. Rolls 0 to 2 select A and roll 3 selects
        // B.
        foreach (ContractTemplateDef template in ordered)
        {
            roll -= Math.Max(1, template.Weight);
            if (roll < 0)
            {
                return template;
            }
        }
        return ordered[0];
    }

    private List<ContractObjectiveState> BuildObjectives(
        ContractTemplateDef template,
        SupplierShopDef shop,
        CosItemDef item,
        string groupId,
        string licenseId,
        string shopTypeId,
        string productForm,
        IReadOnlyList<string> categoryIds,
        bool hard,
        int slotIndex,
        int nonce,
        int today,
        out string posterId)
    {
        // The high-value flag decides whether the template's high-value requirements replace the
        // normal ones.
        bool highValue = StoreService.IsExpandedDemandContractGroup(groupId);
        var objectives = new List<ContractObjectiveState>();
        IReadOnlyList<PosterDef> posters = GetContractPosters(groupId);
        posterId = "";

        for (int index = 0; index < template.Objectives.Length; index++)
        {
            ContractTemplateObjectiveDef definition = template.Objectives[index];
            string objectiveType = definition.Type;
            // Objectives with a blank type are skipped; the objective index still advances, so
            // generated ids keep their positions.
            if (string.IsNullOrWhiteSpace(objectiveType))
            {
                continue;
            }
            var objective = new ContractObjectiveState
            {
                ObjectiveId = $"{today}:{nonce}:{slotIndex}:{template.Id}:{index}",
                Type = objectiveType,
                GroupId = groupId,
                LicenseId = licenseId,
                ShopTypeId = string.IsNullOrWhiteSpace(definition.ShopTypeId)
                    ? shopTypeId
                    : definition.ShopTypeId,
                ProductForm = string.IsNullOrWhiteSpace(definition.ProductForm)
                    ? productForm
                    : definition.ProductForm,
                AcceptedCategoryIds = definition.AcceptedCategoryIds.Length > 0
                    ? definition.AcceptedCategoryIds.ToList()
                    : categoryIds.ToList(),
                SupplierShopId = objectiveType.Equals(
                    "supplier_product_purchase",
                    StringComparison.OrdinalIgnoreCase)
                    ? shop.Id
                    : "",
                ItemId = "",
                Required = GetTemplateRequirement(definition, item, highValue, hard)
            };
            // A poster_trigger objective is dropped when the group has no usable poster. Otherwise
            // the poster is picked by stable hash, and the last such objective sets the contract's
            // poster.
            if (objectiveType.Equals("poster_trigger", StringComparison.OrdinalIgnoreCase))
            {
                if (posters.Count == 0)
                {
                    continue;
                }
                PosterDef selected = posters
                    .OrderBy(candidate => StableOfferOrder(
                        $"poster|{candidate.Id}|{shop.Id}|{item.Id}",
                        slotIndex,
                        nonce,
                        today))
                    .First();
                posterId = selected.Id;
                objective.PosterId = selected.Id;
            }
            objectives.Add(objective);
        }
        return objectives;
    }

    private int GetTemplateRequirement(
        ContractTemplateObjectiveDef definition,
        CosItemDef item,
        bool highValue,
        bool hard)
    {
        // The base count depends on difficulty, and a positive high-value count replaces it for
        // high-value groups.
        int required = hard ? definition.HardRequired : definition.StandardRequired;
        int highValueRequired = hard ? definition.HighValueHardRequired : definition.HighValueStandardRequired;
        if (highValue && highValueRequired > 0)
        {
            required = highValueRequired;
        }
        int marketMultiplier = hard
            ? definition.HardMarketPriceMultiplier
            : definition.StandardMarketPriceMultiplier;
        // A positive multiplier raises the target to at least market price times multiplier,
        // computed in long to avoid overflow. Example: price 50 with multiplier 3 raises 20 to
        // 150.
        if (marketMultiplier > 0)
        {
            long valueRequired = (long)Math.Max(1, item.MarketPrice) * marketMultiplier;
            required = (int)Math.Min(int.MaxValue, Math.Max(required, valueRequired));
        }
        // A difficulty-specific cap takes precedence, with the shared cap as its fallback.
        // Example: a cap of 100 lowers 150 to 100. The result is never below 1.
        int maximumRequired = hard ? definition.HardMaximumRequired : definition.StandardMaximumRequired;
        if (maximumRequired <= 0)
        {
            maximumRequired = definition.MaximumRequired;
        }
        if (maximumRequired > 0)
        {
            required = Math.Min(required, maximumRequired);
        }
        return Math.Max(1, required);
    }

    private IReadOnlyList<PosterDef> GetContractPosters(string groupId)
    {
        // A poster qualifies for every group with "*" or for listed groups. Posters without an
        // object id are excluded.
        return services.Data.Posters.Values
            .Where(poster => poster.ContractGroupIds.Contains("*", StringComparer.OrdinalIgnoreCase) ||
                poster.ContractGroupIds.Contains(groupId, StringComparer.OrdinalIgnoreCase))
            .Where(poster => !string.IsNullOrWhiteSpace(poster.ObjectId))
            .ToList();
    }

    private bool HasAvailableReward(string groupId, string shopTypeId)
    {
        ContractGroupBenefitState benefit = services.Store.GetContractGroupBenefits(groupId);
        ContractCustomerBenefitState customerBenefit = services.Store.GetContractCustomerBenefits(shopTypeId);
        bool canPlanCombination = services.Data.ContractCustomerRewards.TryGetValue(shopTypeId, out ContractCustomerRewardDef? customerReward) &&
            customerReward != null &&
            customerReward.CombinationTargets.Length > 0;
        // These checks mirror PickReward's conditions, so a supplier passes here only when
        // PickReward would have at least one reward to offer.
        return benefit.ExtraSlots < services.Store.GetContractGroupExtraSlotCap(groupId) ||
            benefit.DiscountPercent < 40 ||
            benefit.BogoChancePercent < 100 ||
            benefit.TaggedOfferCount < 6 ||
            benefit.TagsPerOffer < 5 ||
            benefit.DailyCapacityBonus < 20 ||
            customerBenefit.CustomerWeightBonusPercent < 75 ||
            (canPlanCombination && customerBenefit.CombinationTransferPercent < 20);
    }

    private (string type, string id, int value) PickReward(
        string groupId,
        string shopTypeId,
        int slotIndex,
        int nonce,
        int today)
    {
        ContractGroupBenefitState benefit = services.Store.GetContractGroupBenefits(groupId);
        ContractCustomerBenefitState customerBenefit = services.Store.GetContractCustomerBenefits(shopTypeId);
        var rewards = new List<(string type, string id, int value)>();
        // Each benefit still below its cap adds one reward option with a fixed step size.
        if (benefit.ExtraSlots < services.Store.GetContractGroupExtraSlotCap(groupId))
        {
            rewards.Add(("add_slot", "", 1));
        }
        if (benefit.DiscountPercent < 40)
        {
            rewards.Add(("discount", "", 5));
        }
        if (benefit.BogoChancePercent < 100)
        {
            rewards.Add(("bogo", "", 10));
        }
        // Tags per offer become a candidate only after the tagged offer count has reached its cap.
        if (benefit.TaggedOfferCount < 6)
        {
            rewards.Add(("tagged_offer", "offer_count", 1));
        }
        else if (benefit.TagsPerOffer < 5)
        {
            rewards.Add(("tagged_offer", "tags_per_offer", 1));
        }
        if (benefit.DailyCapacityBonus < 20)
        {
            rewards.Add(("capacity", "", 5));
        }
        if (customerBenefit.CustomerWeightBonusPercent < 75)
        {
            rewards.Add(("customer_weight_bonus", "", 15));
        }
        if (customerBenefit.CombinationTransferPercent < 20 &&
            services.Data.ContractCustomerRewards.TryGetValue(shopTypeId, out ContractCustomerRewardDef? combinationReward) &&
            combinationReward != null &&
            combinationReward.CombinationTargets.Length > 0)
        {
            rewards.Add(("combination_probability_transfer", "", 20));
        }
        // The pick is a stable hash order over the options. An empty list returns a blank type,
        // which makes GenerateOffer discard the offer.
        return rewards.Count == 0
            ? ("", "", 0)
            : rewards.OrderBy(reward => StableOfferOrder(
                $"reward|{groupId}|{reward.type}|{reward.id}",
                slotIndex,
                nonce,
                today)).First();
    }

    private void ApplyReward(ContractState contract)
    {
        // Contracts with a blank group fall back to the supplier's current group.
        string groupId = string.IsNullOrWhiteSpace(contract.GroupId)
            ? services.Store.GetSupplierContractGroupId(contract.SupplierShopId)
            : contract.GroupId;
        // Legacy demand rewards are granted as capacity worth a tenth of their value, at least 1,
        // matching what GetRewardText shows.
        if (contract.RewardType.Equals("demand", StringComparison.OrdinalIgnoreCase))
        {
            services.Store.ApplyContractGroupBenefit(groupId, "capacity", "", Math.Max(1, contract.RewardValue / 10));
            return;
        }
        // Customer rewards are keyed by shop type; every other type is applied as a group benefit.
        if (contract.RewardType is "customer_weight_bonus" or "combination_probability_transfer")
        {
            services.Store.ApplyContractCustomerBenefit(contract.ShopTypeId, contract.RewardType, contract.RewardValue);
            return;
        }
        services.Store.ApplyContractGroupBenefit(groupId, contract.RewardType, contract.RewardId, contract.RewardValue);
    }

    private static bool IsAnyItemContractGroup(string groupId)
    {
        return ContractProgressAlgorithms.IsAnyItemGroup(groupId);
    }

    private static bool IsSupportedObjectiveType(string type)
    {
        // A null type yields null, which matches no case, so that objective is not supported.
        // Matching ignores case through lowercasing.
        return type?.ToLowerInvariant() is
            "supplier_product_purchase" or
            "product_stock" or
            "product_sales" or
            "exhibit_stock" or
            "distinct_product_stock" or
            "distinct_exhibit_stock" or
            "chilled_product_stock" or
            "product_checkouts" or
            "restaurant_dishes" or
            "restaurant_orders" or
            "product_revenue" or
            "exhibit_revenue" or
            "aquarium_visits" or
            "menu_stock" or
            "distinct_menu_stock" or
            "restaurant_revenue" or
            "exhibit_visits" or
            "aquarium_stock" or
            "poster_trigger" or
            "aquarium_revenue";
    }

    private (string licenseId, string shopTypeId, string productForm, IReadOnlyList<string> categoryIds)
        ResolveContractScope(SupplierShopDef shop)
    {
        // The shop type is the first one whose required license matches the supplier's license. No
        // match gives an empty shop type, Loose and no categories.
        string licenseId = shop.RequiredLicenseId?.Trim() ?? "";
        ShopTypeDef? shopType = services.Data.ShopTypes.Values.FirstOrDefault(candidate =>
            candidate.RequiredLicenseId.Equals(licenseId, StringComparison.OrdinalIgnoreCase));
        if (shopType == null)
        {
            return (licenseId, "", "Loose", Array.Empty<string>());
        }

        // The first non-alias customer archetype for that shop type supplies an order template.
        // Its first line for the shop type can override the form and categories.
        CustomerArchetypeDef? customer = services.Data.CustomerArchetypes.Values.FirstOrDefault(candidate =>
            candidate.RequiredShopTypeId.Equals(shopType.Id, StringComparison.OrdinalIgnoreCase) &&
            !candidate.IsLegacyAlias);
        CustomerOrderTemplateLineDef? templateLine = customer != null &&
            services.Data.OrderTemplates.TryGetValue(customer.OrderTemplateId, out OrderTemplateDef? orderTemplate)
                ? orderTemplate.Lines.FirstOrDefault(candidate =>
                    candidate.ShopTypeId.Equals(shopType.Id, StringComparison.OrdinalIgnoreCase))
                : null;
        string productForm = string.IsNullOrWhiteSpace(templateLine?.ProductForm)
            ? string.IsNullOrWhiteSpace(shopType.ProductForm)
                ? "Loose"
                : shopType.ProductForm
            : templateLine!.ProductForm;
        // Line categories win when present; otherwise the shop type's categories are used. The
        // result has duplicates removed, ignoring case.
        IReadOnlyList<string> categories = (templateLine?.AcceptedCategories.Length > 0
            ? templateLine.AcceptedCategories
            : shopType.AcceptedCategories)
            .Select(category => category.ToString())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Gift boxes take no category scope, so gift-box contracts are not narrowed by category.
        if (productForm.Equals("GiftBox", StringComparison.OrdinalIgnoreCase))
        {
            categories = Array.Empty<string>();
        }
        return (licenseId, shopType.Id, productForm, categories);
    }

    private uint StableOfferOrder(string key, int slotIndex, int nonce, int today)
    {
        // Mixing the game id, day, nonce and slot into the key gives each save its own ordering,
        // and bumping the nonce reshuffles it.
        string value = $"{Game1.uniqueIDForThisGame}|{today}|{nonce}|{slotIndex}|{key}";
        // This is 32-bit FNV-1a over the string's UTF-16 code units. unchecked lets the multiply
        // wrap, and the value is stable across runs, unlike string.GetHashCode, which .NET
        // randomizes per process.
        unchecked
        {
            uint hash = 2166136261;
            foreach (char character in value)
            {
                hash ^= character;
                hash *= 16777619;
            }
            return hash;
        }
    }
}
