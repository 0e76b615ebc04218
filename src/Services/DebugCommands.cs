/*
 * Registers the mod's developer console commands with SMAPI. Each command opens a menu, writes a
 * diagnostic log, or edits save and progress state directly. Every command goes through Command,
 * which refuses farmhands once a world is loaded and then passes the raw argument array to an
 * inline lambda or a Handle* method. Handlers parse and check their own arguments, log a usage
 * line on bad input, and call into the shared ServiceHub; many state-changing commands call
 * Save.Save afterwards. The goal runtime test snapshots progress fields, runs three self-checks
 * that change them, and restores them in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CommercializationOfStardewValley.Models;
using CommercializationOfStardewValley.UI;
using Netcode;
using StardewModdingAPI;
using StardewValley;
using StardewValley.Locations;
using StardewValley.TerrainFeatures;

namespace CommercializationOfStardewValley.Services;

/// <summary>
/// Holds no state of its own beyond the hub; all data a command reads or changes lives in the
/// services and save objects reached through it.
/// </summary>
public sealed class DebugCommands
{
    /// <summary>
    /// Shared access point for every service, config, monitor and SMAPI helper the commands use; it
    /// is read on each command call rather than cached per command, so it sees the services'
    /// current state.
    /// </summary>
    private readonly ServiceHub services;

    /// <summary>
    /// Only stores the hub; nothing is registered until Register is called.
    /// </summary>
    public DebugCommands(ServiceHub services)
    {
        this.services = services;
    }

    /// <summary>
    /// Adds every console command in one pass. Menu commands assign Game1.activeClickableMenu,
    /// which replaces whatever menu is open. Arguments arrive already split on spaces, so handlers
    /// that accept names join them back with single spaces.
    /// </summary>
    public void Register()
    {
        this.Command("cos_terminal", I18n.Get("debug.command.terminal"), (_, _) => Game1.activeClickableMenu = new ManagementTerminalDesktopMenu(this.services));
        this.Command("cos_find_shops", I18n.Get("debug.command.find_shops"), (_, _) => Game1.activeClickableMenu = new FindShopsMenu(this.services));
        this.Command("cos_marketing", I18n.Get("debug.command.marketing"), (_, _) => Game1.activeClickableMenu = new MarketingManualMenu(this.services));
        this.Command("cos_camera", I18n.Get("debug.command.camera"), (_, _) => Game1.activeClickableMenu = new CameraCaptureMenu(this.services));
        this.Command("cos_photo_debug", I18n.Get("debug.command.photo_debug"), (_, _) => this.services.Photos.LogLastPhotoDiagnostics());
        // The description here is a literal string, unlike the other commands, which read their
        // descriptions from I18n keys.
        this.Command("cos_iteminfo", "Dump the held item's full modData, resolved value tags, variant signature, and a diff vs same-base inventory items (explains stacking).", (_, _) => this.HandleItemInfoCommand());
        this.Command("cos_unlock_app", I18n.Get("debug.command.unlock_app"), (_, args) => this.HandleUnlockAppCommand(args));
        this.Command("cos_reviews", I18n.Get("debug.command.reviews"), (_, args) => this.HandleReviewsCommand(args));
        this.Command("cos_value_tags", I18n.Get("debug.command.value_tags"), (_, _) => Game1.activeClickableMenu = new ValueTagBrowserMenu(this.services));
        this.Command("cos_value_tags_unlock_all", I18n.Get("debug.command.value_tags_unlock_all"), (_, _) => this.UnlockAllValueTagsForTest());
        this.Command("cos_market", I18n.Get("debug.command.market"), (_, args) => this.HandleMarketCommand(args));
        // With no arguments the menu gets null; otherwise all words are rejoined, so
        // "cos_shop_types farm shop" passes "farm shop".
        this.Command("cos_shop_types", I18n.Get("debug.command.shop_types"), (_, args) => Game1.activeClickableMenu = new ShopTypesMenu(this.services, args.Length == 0 ? null : string.Join(" ", args)));
        this.Command("cos_shop_xp", I18n.Get("debug.command.shop_xp"), (_, args) => this.HandleShopExperienceCommand(args));
        this.Command("cos_promotion", I18n.Get("debug.command.promotion"), (_, _) =>
        {
            // Prints one line per promotion slot, showing both the placed and the active item
            // through their snapshot keys, so the two can be compared when a slot has not yet
            // switched over.
            foreach (var slot in this.services.Promotions.GetSlots())
            {
                this.services.Monitor.Log($"COS promotion slot: id={slot.SlotId}, placed={this.services.Promotions.GetSnapshotKey(slot.PlacedItem)}, active={this.services.Promotions.GetSnapshotKey(slot.ActiveItem)}, changedDay={slot.ChangedDay}, activeDay={slot.ActiveDay}, stage={slot.GrowthStage}, preorderUnlockDay={slot.PreorderUnlockDay}", LogLevel.Info);
            }
        });
        // A missing first argument becomes an empty string rather than null, so the store and
        // simulation log methods always receive a string.
        this.Command("cos_suppliers", I18n.Get("debug.command.suppliers"), (_, args) => this.services.Store.LogSupplierDiagnostics(args.FirstOrDefault() ?? ""));
        this.Command("cos_decisions", I18n.Get("debug.command.decisions"), (_, args) => this.services.ShopSimulation.LogDecisionTraces(args.FirstOrDefault() ?? ""));
        this.Command("cos_daily_feedback", I18n.Get("debug.command.daily_feedback"), (_, _) => this.services.ShopSimulation.LogDailyFeedback());
        this.Command("cos_sim_tests", I18n.Get("debug.command.sim_tests"), (_, _) => this.services.ShopSimulation.RunRuntimeSelfTests());
        // Up to three positional filters are forwarded; each missing one becomes "", so
        // "cos_variables a" calls Log("a", "", "").
        this.Command("cos_variables", I18n.Get("debug.command.variables"), (_, args) => this.services.Ledger.Log(args.ElementAtOrDefault(0) ?? "", args.ElementAtOrDefault(1) ?? "", args.ElementAtOrDefault(2) ?? ""));
        this.Command("cos_consistency", I18n.Get("debug.command.consistency"), (_, args) =>
        {
            // Repair runs only when the first argument equals "repair", ignoring case; any other
            // word or none gives a read-only validation tagged "debug-command".
            var repair = args.FirstOrDefault()?.Equals("repair", StringComparison.OrdinalIgnoreCase) == true;
            var issues = this.services.Consistency.Validate("debug-command", repair);
            // Logged at Warn if at least one issue was left unrepaired; with zero issues Any is
            // false and the level is Info.
            this.services.Monitor.Log($"COS consistency command complete: issues={issues.Count}, repaired={issues.Count(issue => issue.Repaired)}", issues.Any(issue => !issue.Repaired) ? LogLevel.Warn : LogLevel.Info);
        });
        this.Command("cos_sim_perf", I18n.Get("debug.command.sim_perf"), (_, args) =>
        {
            // Target location falls back from the first argument to the current location's unique
            // name, then to "" when no location is loaded.
            var locationName = args.FirstOrDefault() ?? Game1.currentLocation?.NameOrUniqueName ?? "";
            this.services.ShopSimulation.RunPerformanceProbe(locationName);
        });
        this.Command("cos_debug_mode", I18n.Get("debug.command.debug_mode"), (_, args) => this.HandleDebugModeCommand(args));
        this.Command("cos_test_action_start", I18n.Get("debug.command.player_action_start"), (_, args) => this.HandlePlayerActionStartCommand(args));
        this.Command("cos_test_action_stop", I18n.Get("debug.command.player_action_stop"), (_, _) => this.services.PlayerActionDebug.Stop());
        this.Command("cos_employee_contract", I18n.Get("debug.command.employee_contract"), (_, _) =>
        {
            this.services.Employees.GiveContractItem();
            this.services.Monitor.Log(I18n.Get("employee.contract.given"), LogLevel.Info);
        });
        this.Command("cos_contract_audit", I18n.Get("debug.command.contract_audit"), (_, args) =>
        {
            // Defaults to 20 entries when no argument is given or it does not parse; a parsed
            // value is passed on without a range check, so 0 or negative numbers reach
            // LogRecentAudit unchanged.
            var limit = args.Length > 0 && int.TryParse(args[0], out var parsed) ? parsed : 20;
            this.services.Contracts.LogRecentAudit(limit);
        });
        this.Command("cos_staff", I18n.Get("debug.command.staff"), (_, _) => Game1.activeClickableMenu = new EmployeeMenu(this.services));
        this.Command("cos_staff_candidates", I18n.Get("debug.command.staff_candidates"), (_, _) => this.services.Employees.LogCandidates());
        this.Command("cos_staff_register", I18n.Get("debug.command.staff_register"), (_, args) => this.HandleStaffRegisterCommand(args));
        this.Command("cos_staff_attr", I18n.Get("debug.command.staff_attr"), (_, args) => this.HandleStaffAttrCommand(args));
        this.Command("cos_staff_salary", I18n.Get("debug.command.staff_salary"), (_, args) => this.HandleStaffSalaryCommand(args));
        this.Command("cos_staff_role", I18n.Get("debug.command.staff_role"), (_, args) => this.HandleStaffRoleCommand(args));
        this.Command("cos_staff_days", I18n.Get("debug.command.staff_days"), (_, args) => this.HandleStaffDaysCommand(args));
        this.Command("cos_staff_force_start", I18n.Get("debug.command.staff_force_start"), (_, args) => this.HandleStaffForceStartCommand(args));
        this.Command("cos_staff_routine", I18n.Get("debug.command.staff_routine"), (_, args) => this.HandleStaffRoutineCommand(args));
        this.Command("cos_staff_welfare", I18n.Get("debug.command.staff_welfare"), (_, _) => this.services.Employees.LogWelfareDiagnostics());
        // Schedule and path diagnostics default to the selector "all", while the work-area audit
        // below defaults to "".
        this.Command("cos_staff_schedule", I18n.Get("debug.command.staff_schedule"), (_, args) => this.services.Employees.LogScheduleDiagnostics(args.Length == 0 ? "all" : string.Join(" ", args)));
        this.Command("cos_staff_path", I18n.Get("debug.command.staff_path"), (_, args) => this.services.Employees.LogPathDiagnostics(args.Length == 0 ? "all" : string.Join(" ", args)));
        this.Command("cos_area_audit", I18n.Get("debug.command.area_audit"), (_, args) => this.services.Employees.LogWorkAreaDiagnostics(args.Length == 0 ? "" : string.Join(" ", args)));
        this.Command("cos_test_order", I18n.Get("debug.command.test_order"), (_, _) => Game1.activeClickableMenu = new CheckoutMenu(this.services, this.services.Customers.CreateTestRun()));
        this.Command("cos_scenario", I18n.Get("debug.command.scenario"), (_, args) =>
        {
            // Only the first argument is used as the scenario id; "vegetables" is the default.
            var scenarioId = args.Length == 0 ? "vegetables" : args[0];
            Game1.activeClickableMenu = new CheckoutMenu(this.services, this.services.Customers.CreateScenarioRun(scenarioId));
        });
        this.Command("cos_shelves", I18n.Get("debug.command.shelves"), (_, _) => Game1.activeClickableMenu = new ShelfManagementMenu(this.services));
        this.Command("cos_kitchen_set", I18n.Get("debug.command.kitchen_set"), (_, _) =>
        {
            this.services.KitchenFurniture.GiveDebugSet(Game1.player);
            this.services.Monitor.Log(I18n.Get("debug.kitchen_set.given"), LogLevel.Info);
        });
        this.Command("cos_restaurant_set", I18n.Get("debug.command.restaurant_set"), (_, _) =>
        {
            this.services.Restaurant.GiveDebugSet(Game1.player);
            this.services.Monitor.Log(I18n.Get("debug.restaurant_set.given"), LogLevel.Info);
        });
        this.Command("cos_pot_state", I18n.Get("debug.command.pot_state"), (_, args) =>
        {
            // Refuses to act unless the active item is a pot, so SetSelectedPotState is only
            // reached with a pot in hand.
            if (!KitchenFurnitureService.IsPot(Game1.player.ActiveItem))
            {
                this.services.Monitor.Log(I18n.Get("debug.pot_state.no_pot"), LogLevel.Warn);
                return;
            }

            // With no argument the pot is set to the "food" state; other words are passed through
            // unchecked for the kitchen service to handle.
            var state = args.FirstOrDefault() ?? "food";
            this.services.KitchenFurniture.SetSelectedPotState(Game1.player, state);
            this.services.Monitor.Log(I18n.Get("debug.pot_state.changed", new { state }), LogLevel.Info);
        });
        this.Command("cos_starter", I18n.Get("debug.command.starter"), (_, _) =>
        {
            // Creates the starter fixtures and saves straight away, so they persist even if the
            // day is not slept through.
            this.services.Store.EnsureStarterFixtures();
            this.services.Save.Save();
            this.services.Monitor.Log(I18n.Get("debug.order_created"), LogLevel.Info);
        });
        // Both the store toggle and the delivery command save right after the change, so the
        // result survives a reload.
        this.Command("cos_toggle_store", I18n.Get("debug.command.toggle_store"), (_, _) => { this.services.Store.ToggleOpen(); this.services.Save.Save(); });
        this.Command("cos_deliver", I18n.Get("debug.command.deliver"), (_, _) => { this.services.Store.DeliverPendingOrders(); this.services.Save.Save(); });
        this.Command("cos_poster", I18n.Get("debug.command.poster"), (_, args) => this.HandlePosterCommand(args));
        this.Command("cos_chill_held", I18n.Get("debug.command.chill_held"), (_, args) =>
        {
            // "clear" (any case) takes the removal branch and returns, so the apply branch below
            // runs only when the first argument is missing or is some other word.
            if (args.Length > 0 && args[0].Equals("clear", StringComparison.OrdinalIgnoreCase))
            {
                // On success the out value is the cleared slot, shown in the HUD and log; saving
                // happens only on success.
                if (this.services.Store.ClearRefrigeratedHeldStack(Game1.player, out var cleared))
                {
                    this.services.Save.Save();
                    Game1.addHUDMessage(new HUDMessage(I18n.Get("debug.refrigerated_cleared", new { slot = cleared }), HUDMessage.newQuest_type));
                    this.services.Monitor.Log(I18n.Get("debug.refrigerated_cleared", new { slot = cleared }), LogLevel.Info);
                }
                else
                {
                    Game1.addHUDMessage(new HUDMessage(I18n.Get("debug.refrigerated_not_marked"), HUDMessage.error_type));
                    this.services.Monitor.Log(I18n.Get("debug.refrigerated_not_marked"), LogLevel.Warn);
                }
                return;
            }

            // Marks the held stack as refrigerated; the out value is the stock item id it was
            // matched to.
            if (this.services.Store.TryApplyRefrigeratedHeldStack(Game1.player, out var applied))
            {
                this.services.Save.Save();
                Game1.addHUDMessage(new HUDMessage(I18n.Get("debug.refrigerated_applied", new { stockItemId = applied }), HUDMessage.newQuest_type));
                this.services.Monitor.Log(I18n.Get("debug.refrigerated_applied", new { stockItemId = applied }), LogLevel.Info);
                return;
            }

            // Reached only when the apply attempt fails; the same message goes to the HUD as an
            // error and to the log as a warning.
            Game1.addHUDMessage(new HUDMessage(I18n.Get("debug.refrigerated_invalid"), HUDMessage.error_type));
            this.services.Monitor.Log(I18n.Get("debug.refrigerated_invalid"), LogLevel.Warn);
        });
        this.Command("cos_customers", I18n.Get("debug.command.customers"), (_, _) => this.services.Customers.LogCustomerDiagnostics());
        this.Command("cos_stock", I18n.Get("debug.command.stock"), (_, _) => this.services.Customers.LogShelfStockDiagnostics());
        this.Command("cos_path_probe", I18n.Get("debug.command.path_probe"), (_, args) =>
        {
            // Needs two integer tile coordinates; a third argument is ignored, and any parse
            // failure prints usage without probing.
            if (args.Length < 2 || !int.TryParse(args[0], out var x) || !int.TryParse(args[1], out var y))
            {
                this.services.Monitor.Log("Usage: cos_path_probe <x> <y>", LogLevel.Warn);
                return;
            }

            this.services.Customers.LogPathProbe(x, y);
        });
        this.Command("cos_shelf_stands", I18n.Get("debug.command.shelf_stands"), (_, _) => this.services.Customers.LogShelfStandDiagnostics());
        this.Command("cos_areas", I18n.Get("debug.command.areas"), (_, _) => this.services.Customers.LogAreaDiagnostics());
        this.Command("cos_area_clear", I18n.Get("debug.command.area_clear"), (_, _) =>
        {
            // Guards against running before a location exists, since the store areas are keyed by
            // the current location's unique name.
            if (Game1.currentLocation == null)
            {
                this.services.Monitor.Log("COS area clear failed: no current location.", LogLevel.Warn);
                return;
            }

            // Returns how many areas were removed; the save is written even when that count is
            // zero.
            var removed = this.services.Store.ClearStoreAreas(Game1.currentLocation.NameOrUniqueName);
            this.services.Save.Save();
            this.services.Monitor.Log($"COS cleared store areas: location={Game1.currentLocation.NameOrUniqueName}, removed={removed}", LogLevel.Info);
        });
        this.Command("cos_customer_score", I18n.Get("debug.command.customer_score"), (_, _) => this.services.Customers.LogCustomerScoreDiagnostics());
        this.Command("cos_customer_path", I18n.Get("debug.command.customer_path"), (_, _) => this.services.Customers.LogCustomerPathDiagnostics());
        this.Command("cos_debug_open", I18n.Get("debug.command.customer_debug_open"), (_, args) => this.HandleCustomerDebugOpenCommand(args));
        this.Command("cos_customer_candidates", I18n.Get("debug.command.customer_candidates"), (_, args) => this.HandleCustomerCandidatesCommand(args));
        this.Command("cos_customer_status", I18n.Get("debug.command.customer_status"), (_, _) => this.services.Customers.LogDebugCustomerCandidates(true));
        this.Command("cos_customer_next", I18n.Get("debug.command.customer_next"), (_, _) => this.HandleCustomerNextCommand());
        this.Command("cos_customer_stress", I18n.Get("debug.command.customer_stress"), (_, args) => this.HandleCustomerStressCommand(args));
        this.Command("cos_stress", I18n.Get("debug.command.stress"), (_, args) => this.HandleSimulationStressCommand(args));
        this.Command("cos_customer_spawn_npc", I18n.Get("debug.command.customer_spawn_npc"), (_, args) => this.HandleCustomerSpawnNpcCommand(args));
        this.Command("cos_customer_open_once", I18n.Get("debug.command.customer_open_once"), (_, args) => this.HandleCustomerOpenOnceCommand(args));
        this.Command("cos_takeout_order", I18n.Get("debug.command.takeout_order"), (_, args) =>
        {
            // An empty string is passed when no order is named; the reason text from
            // CreateDebugOrder is logged whether the call succeeded or failed.
            var requested = args.ElementAtOrDefault(0) ?? "";
            var success = this.services.Takeout.CreateDebugOrder(requested, out var reason);
            this.services.Monitor.Log($"COS takeout debug order: success={success}, {reason}", success ? LogLevel.Info : LogLevel.Warn);
        });
        this.Command("cos_customer_invite_all", I18n.Get("debug.command.customer_invite_all"), (_, _) => this.HandleCustomerInviteAllCommand());
        // Clears runtime customers and pending checkout orders, then saves so the cleared session
        // is what a reload sees.
        this.Command("cos_customer_reset", I18n.Get("debug.command.customer_reset"), (_, _) => { this.services.Customers.ResetCustomerSession(); this.services.Save.Save(); this.services.Monitor.Log("COS runtime customers and pending checkout orders cleared.", LogLevel.Info); });
        this.Command("cos_goal_audit", I18n.Get("debug.command.goal_audit"), (_, _) =>
        {
            // Prints a one-line summary of store and viewer progress, then checks every supplier
            // shop in id order (case-insensitive) and logs each slot.
            var save = this.services.Save.Current;
            var today = this.services.ProgressScopes.GetForViewer();
            this.services.Monitor.Log(
                $"COS audit: day={Game1.Date.TotalDays}, time={Game1.timeOfDay}, open={save.IsStoreOpen}, dailyRevenue={today.DailyRevenue}, settlementDay={today.DailySettlementDay}, pendingDeliveries={save.PendingDeliveries.Count}, pendingCheckouts={save.PendingCheckouts.Count}",
                LogLevel.Info);
            foreach (var shop in this.services.Data.SupplierShops.Values.OrderBy(shop => shop.Id, StringComparer.OrdinalIgnoreCase))
            {
                var slots = this.services.Store.GetSupplierShopSlots(shop);
                // Shops with a slot count other than 5 are logged at Error, matching the count
                // rule used by AuditSupplierShops.
                this.services.Monitor.Log(
                    $"COS supplier shop: id={shop.Id}, contact={shop.ContactId}, unlocked={this.services.Store.IsSupplierShopUnlocked(shop)}, slots={slots.Count}",
                    slots.Count == 5 ? LogLevel.Info : LogLevel.Error);
                var uniqueSlotItems = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                for (var index = 0; index < slots.Count; index++)
                {
                    var slot = slots[index];
                    // Slots whose item id has no definition are logged as errors and skipped, so
                    // their ids are never added to the uniqueness set.
                    if (!this.services.Data.Items.TryGetValue(slot.ItemId, out var item))
                    {
                        this.services.Monitor.Log(
                            $"COS supplier slot invalid: shop={shop.Id}, index={index}, item={slot.ItemId}, reason=missing-item-def",
                            LogLevel.Error);
                        continue;
                    }

                    // HashSet.Add returns false for a repeat, so only the second and later slots
                    // with the same item id (ignoring case) report uniqueOk=False.
                    var isUnique = uniqueSlotItems.Add(slot.ItemId);
                    var quote = this.services.Store.GetSupplierPriceQuote(shop, slot, item);
                    // A slot's price is valid when the unit cost is at least the original price
                    // and both the market price and daily limit are positive; for example, a unit
                    // cost of 90 against an original price of 100 fails.
                    var priceOk = quote.UnitCost >= quote.OriginalPrice && quote.MarketPrice > 0 && quote.DailyLimit > 0;
                    // Every value tag a slot can unlock must exist in the loaded value-tag data; a
                    // slot with no tags passes, because All is true on an empty list.
                    var tagsOk = slot.UnlockableValueTagIds.All(tagId => this.services.Data.ValueTags.ContainsKey(tagId));
                    var purchased = this.services.Store.GetSupplierPurchaseCount(shop.Id, slot.ItemId);
                    this.services.Monitor.Log(
                        $"COS supplier slot: shop={shop.Id}, index={index}, item={slot.ItemId}, category={item.Category}, unitCost={quote.UnitCost}, market={quote.MarketPrice}, dailyLimit={quote.DailyLimit}, uniqueOk={isUnique}, priceOk={priceOk}, tagsOk={tagsOk}, purchased={purchased}",
                        isUnique && priceOk && tagsOk ? LogLevel.Info : LogLevel.Error);
                }
            }
            this.services.Save.Save();
        });
        this.Command("cos_force_10pm_settle", I18n.Get("debug.command.force_10pm_settle"), (_, _) =>
        {
            // Passes 2200, the 22:00 game time in hour-minute form, whatever the real clock shows,
            // so settlement is tried at once; the result says whether it actually settled.
            var settled = this.services.Economy.SettleAtTenIfNeeded(2200);
            this.services.Save.Save();
            var progress = this.services.ProgressScopes.GetForViewer();
            this.services.Monitor.Log($"COS forced 22:00 settlement check: settled={settled}, money={Game1.player.Money}, dailyRevenue={progress.DailyRevenue}, settlementDay={progress.DailySettlementDay}", LogLevel.Info);
        });
        this.Command("cos_force_customer_leave", I18n.Get("debug.command.force_customer_leave"), (_, _) =>
        {
            // Forces the active customer out; a false result is logged at Warn but the save is
            // still written.
            var changed = this.services.Customers.ForceActiveCustomerLeavingForTest();
            this.services.Save.Save();
            this.services.Monitor.Log($"COS forced customer leave command: changed={changed}", changed ? LogLevel.Info : LogLevel.Warn);
        });
        this.Command("cos_goal_runtime_test", I18n.Get("debug.command.goal_runtime_test"), (_, _) => this.RunGoalRuntimeTest());
    }

    /// <summary>
    /// Wraps every callback so the multiplayer check sits in one place; the command name SMAPI
    /// passes in is forwarded, though the lambdas in Register ignore it.
    /// </summary>
    private void Command(string name, string description, Action<string, string[]> callback)
    {
        this.services.Helper.ConsoleCommands.Add(name, description, (command, args) =>
        {
            // Blocks only farmhands in a loaded world; before a save is loaded both conditions let
            // the call through, so handlers that need the world check for it themselves, as
            // HandleShopExperienceCommand does.
            if (Context.IsWorldReady && !Context.IsMainPlayer)
            {
                this.services.Monitor.Log($"COS debug command '{command}' is host-only in multiplayer.", LogLevel.Warn);
                return;
            }

            callback(command, args);
        });
    }

    /// <summary>
    /// Builds one multi-line log that explains why the held item does or does not stack with items
    /// of the same base id in the inventory.
    /// </summary>
    private void HandleItemInfoCommand()
    {
        var farmer = Game1.player;
        var held = farmer?.CurrentItem;
        // Both the farmer and the current item must exist; without a held item there is nothing to
        // compare against.
        if (farmer == null || held == null)
        {
            this.services.Monitor.Log("cos_iteminfo: no held item (select an item on the toolbar).", LogLevel.Warn);
            return;
        }

        var sb = new System.Text.StringBuilder();
        sb.AppendLine("=== COS item info (held) ===");
        sb.AppendLine($"Name={held.DisplayName} | ItemId={held.ItemId} | Qualified={held.QualifiedItemId} | Quality={held.Quality} | Stack={held.Stack}");
        // The variant count and profile flag show whether the store attaches variant data to this
        // item, which feeds into the variant signature compared below.
        sb.AppendLine($"IsStorageBag={StoreService.IsStorageBag(held)} | VariantGroups={this.services.Store.GetVariantCount(held)} | HasCosProfile={StoreService.ItemHasCosVariantProfile(held)}");
        sb.AppendLine($"ResolvedVisibleTags=[{string.Join(", ", this.services.Store.GetResolvedVisibleTags(held))}]");
        sb.AppendLine($"VariantSignature=<{this.services.Store.GetVariantSignature(held)}>");
        sb.AppendLine("modData:");
        // Keys are sorted ordinally so the dump order is stable between runs; TryGetValue is used
        // when reading each key.
        foreach (var key in held.modData.Keys.OrderBy(k => k, StringComparer.Ordinal))
        {
            if (held.modData.TryGetValue(key, out var value))
            {
                sb.AppendLine($"    {key} = {value}");
            }
        }

        // Compare against same-base inventory items
        foreach (var other in farmer.Items)
        {
            // Skips empty slots and the held item itself by reference, so a second stack of the
            // same item is still compared even if its data is identical.
            if (other == null || ReferenceEquals(other, held)) continue;
            // Only items with the same qualified id (ignoring case) are compared, since only those
            // could stack with the held one.
            if (!other.QualifiedItemId.Equals(held.QualifiedItemId, StringComparison.OrdinalIgnoreCase)) continue;
            // Reports the game's stack check and signature equality side by side, so a case where
            // the signatures match but stacking still fails stands out.
            var canStack = held.canStackWith(other);
            var sameSignature = this.services.Store.GetVariantSignature(other) == this.services.Store.GetVariantSignature(held);
            sb!.AppendLine($"-- vs same-base item (Stack={other.Stack}, Quality={other.Quality}): canStackWith={canStack} sameSignature={sameSignature}");
            // Each difference line is indented under its comparison header.
            foreach (var diffLine in DescribeModDataDiff(held, other))
            {
                sb.AppendLine($"     {diffLine}");
            }
        }

        this.services.Monitor.Log(sb.ToString(), LogLevel.Info);
    }

    /// <summary>
    /// Lists every modData key that is missing on one side or holds a different value, in ordinal
    /// key order. For held {a=1, b=2} and other {a=1, c=3} the result is "ONLY-HELD b = '2'"
    /// followed by "ONLY-OTHER c = '3'".
    /// </summary>
    private static List<string> DescribeModDataDiff(Item left, Item right)
    {
        var diffs = new List<string>();
        // The union of both key sets, so keys present on only one item are still visited.
        var allKeys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var key in left.modData.Keys) allKeys.Add(key);
        foreach (var key in right.modData.Keys) allKeys.Add(key);
        foreach (var key in allKeys.OrderBy(k => k, StringComparer.Ordinal))
        {
            var hasLeft = left.modData.TryGetValue(key, out var leftValue);
            var hasRight = right.modData.TryGetValue(key, out var rightValue);
            if (hasLeft && hasRight)
            {
                // Values are compared ordinally and case-sensitively, so "True" and "true" count
                // as different.
                if (!string.Equals(leftValue, rightValue, StringComparison.Ordinal))
                {
                    diffs.Add($"DIFF {key}: '{leftValue}' vs '{rightValue}'");
                }
            }
            else if (hasLeft)
            {
                diffs.Add($"ONLY-HELD {key} = '{leftValue}'");
            }
            else
            {
                diffs.Add($"ONLY-OTHER {key} = '{rightValue}'");
            }
        }
        // An empty diff becomes a single "modData identical" line, so the caller always has at
        // least one line to print.
        if (diffs.Count == 0) diffs.Add("modData identical");
        return diffs;
    }

    private void HandlePlayerActionStartCommand(string[] args)
    {
        // 200 frames is the default when no argument is given; the TryParse below overwrites it
        // only when exactly one argument is present.
        var frames = 200;
        // Rejects more than one argument and any single argument that is not an integer from 16 to
        // 5000 inclusive; "cos_test_action_start 10" prints usage.
        if (args.Length > 1 || (args.Length == 1 && (!int.TryParse(args[0], out frames) || frames < 16 || frames > 5000)))
        {
            this.services.Monitor.Log(I18n.Get("debug.player_action.usage"), LogLevel.Warn);
            return;
        }

        this.services.PlayerActionDebug.Start(frames);
    }

    private void HandleDebugModeCommand(string[] args)
    {
        // The first argument is trimmed and lowercased; with none the action is "status".
        var action = args.FirstOrDefault()?.Trim().ToLowerInvariant() ?? "status";
        // Maps the action to the new value for both flags: true, false, or null for status. Toggle
        // gives true unless both flags are already on, so DebugMode=true with
        // ShowDetailedLogs=false turns both on rather than off.
        bool? value = action switch
        {
            "on" or "enable" or "enabled" or "true" or "1" => true,
            "off" or "disable" or "disabled" or "false" or "0" => false,
            "toggle" => !this.services.Config.DebugMode || !this.services.Config.ShowDetailedLogs,
            "status" => null,
            _ => null
        };
        // Unknown words also map to null, so this check tells "status" apart from a bad argument.
        if (value == null && action is not "status")
        {
            this.services.Monitor.Log(I18n.Get("debug.mode.usage"), LogLevel.Warn);
            return;
        }

        // Both flags are always set to the same value and the config is written to disk, so the
        // change outlives the session.
        if (value.HasValue)
        {
            this.services.Config.DebugMode = value.Value;
            this.services.Config.ShowDetailedLogs = value.Value;
            this.services.Helper.WriteConfig(this.services.Config);
        }

        // The status line is printed in every non-error case, after any change, so it shows the
        // flags as they now stand.
        this.services.Monitor.Log(I18n.Get("debug.mode.status", new
        {
            debugMode = I18n.Get(this.services.Config.DebugMode ? "debug.mode.enabled" : "debug.mode.disabled"),
            detailedLogs = I18n.Get(this.services.Config.ShowDetailedLogs ? "debug.mode.enabled" : "debug.mode.disabled")
        }), LogLevel.Info);
    }

    private void HandleMarketCommand(string[] args)
    {
        // "reset" clears the daily market states and saves, with no log line of its own.
        if (args.Length > 0 && args[0].Equals("reset", StringComparison.OrdinalIgnoreCase))
        {
            this.services.Store.ResetDailyMarketStates();
            this.services.Save.Save();
            return;
        }

        // Without arguments, or with "summary", only the number of cached market states for today
        // is logged.
        if (args.Length == 0 || args[0].Equals("summary", StringComparison.OrdinalIgnoreCase))
        {
            // Counts entries whose Day equals today's total day number; entries from earlier days
            // are still in the list but are not counted.
            this.services.Monitor.Log(
                $"COS reference prices: day={Game1.Date.TotalDays}, cachedItems={this.services.Save.Current.DailyMarketStates.Count(state => state.Day == Game1.Date.TotalDays)}",
                LogLevel.Info);
            return;
        }

        // Any other first word is treated as a stock item id to resolve and price; later arguments
        // are ignored.
        var itemId = args[0];
        if (!this.services.Store.TryResolveStockItemDef(itemId, out var itemDef) || itemDef == null)
        {
            this.services.Monitor.Log($"COS reference price item not found: {itemId}", LogLevel.Warn);
            return;
        }

        this.services.Monitor.Log($"COS reference price: item={itemDef.Id}, price={this.services.Store.GetDailyMarketPrice(itemDef)}", LogLevel.Info);
    }

    private void HandleCustomerSpawnNpcCommand(string[] args)
    {
        if (args.Length < 1)
        {
            this.services.Monitor.Log("Usage: cos_customer_spawn_npc <npcName|displayName>", LogLevel.Warn);
            return;
        }

        // Joins all words into one selector, so NPC display names with spaces work.
        var selector = string.Join(" ", args);
        var success = this.services.Customers.SpawnCustomerFromNpcForDebug(selector);
        // Read after the spawn attempt, so it includes any spawn this call queued; a queued spawn
        // counts as progress and keeps the log at Info even when success is false.
        var sourcePrewarmPending = this.services.Customers.PendingDebugSpawnCount;
        this.services.Monitor.Log($"COS customer spawn npc command: selector={selector}, spawned={success}, sourcePrewarmPending={sourcePrewarmPending}", success || sourcePrewarmPending > 0 ? LogLevel.Info : LogLevel.Warn);
    }

    private void HandleCustomerDebugOpenCommand(string[] args)
    {
        // An empty selector lets the customer service choose; it is logged as "<auto>".
        var selector = args.Length == 0 ? "" : string.Join(" ", args);
        var success = this.services.Customers.OpenStoreForManualCustomerDebug(selector);
        this.services.Monitor.Log($"COS customer manual debug open command: requested={(string.IsNullOrWhiteSpace(selector) ? "<auto>" : selector)}, opened={success}", success ? LogLevel.Info : LogLevel.Warn);
    }

    private void HandleCustomerCandidatesCommand(string[] args)
    {
        // Passes true with no argument or with any first word other than "eligible"; only
        // "eligible" (any case) passes false.
        var eligibleOnly = args.Length == 0 || !args[0].Equals("eligible", StringComparison.OrdinalIgnoreCase);
        this.services.Customers.LogDebugCustomerCandidates(eligibleOnly);
    }

    private void HandleCustomerNextCommand()
    {
        var spawned = this.services.Customers.SpawnNextCustomerForDebug();
        var sourcePrewarmPending = this.services.Customers.PendingDebugSpawnCount;
        this.services.Monitor.Log($"COS customer next command: spawned={spawned}, sourcePrewarmPending={sourcePrewarmPending}", spawned || sourcePrewarmPending > 0 ? LogLevel.Info : LogLevel.Warn);
    }

    private void HandleCustomerStressCommand(string[] args)
    {
        // Eight customers are requested by default; a numeric argument must be a positive integer.
        var count = 8;
        if (args.Length > 0 && !args[0].Equals("all", StringComparison.OrdinalIgnoreCase))
        {
            if (!int.TryParse(args[0], out count) || count <= 0)
            {
                this.services.Monitor.Log("Usage: cos_customer_stress <count|all>", LogLevel.Warn);
                return;
            }
        }

        // "all" is turned into -1 before the call, replacing the default of 8, and the log reports
        // all=True.
        var isAll = args.Length > 0 && args[0].Equals("all", StringComparison.OrdinalIgnoreCase);
        if (isAll)
        {
            count = -1;
        }

        var result = this.services.Customers.SpawnCustomersForStressDebug(count);
        // The result reports requested, eligible, spawned, pending and failed counts; it is Info
        // when anything spawned or is pending, otherwise Warn.
        this.services.Monitor.Log(
            $"COS customer stress command: requested={result.Requested}, all={isAll}, eligible={result.Candidates}, spawned={result.Spawned}, sourcePrewarmPending={result.SourcePrewarmPending}, failed={result.Failed}",
            result.Spawned > 0 || result.SourcePrewarmPending > 0 ? LogLevel.Info : LogLevel.Warn);
    }

    private void HandleSimulationStressCommand(string[] args)
    {
        // The action is trimmed and lowercased; it defaults to "status" with no arguments.
        var action = args.FirstOrDefault()?.Trim().ToLowerInvariant() ?? "status";
        switch (action)
        {
            case "status":
                this.services.SimulationStress.LogStatus();
                return;
            case "stop":
                this.services.SimulationStress.Stop("debug-command");
                return;
            case "start":
                // "start" takes at most three numbers after it: customers, employees and seconds,
                // in that order.
                if (args.Length > 4)
                {
                    this.services.Monitor.Log("Usage: cos_stress start [customers] [employees] [seconds]", LogLevel.Warn);
                    return;
                }

                // Each value keeps the service default unless its position is supplied;
                // "cos_stress start 20" changes only the customer count.
                var customers = SimulationStressTestService.DefaultCustomers;
                var employees = SimulationStressTestService.DefaultEmployees;
                var seconds = SimulationStressTestService.DefaultSeconds;
                // Each supplied value must parse and be zero or more; zero passes this check and
                // is left for Start to accept or refuse.
                if (args.Length > 1 && (!int.TryParse(args[1], out customers) || customers < 0))
                {
                    this.services.Monitor.Log("Usage: cos_stress start [customers] [employees] [seconds]", LogLevel.Warn);
                    return;
                }

                if (args.Length > 2 && (!int.TryParse(args[2], out employees) || employees < 0))
                {
                    this.services.Monitor.Log("Usage: cos_stress start [customers] [employees] [seconds]", LogLevel.Warn);
                    return;
                }

                if (args.Length > 3 && (!int.TryParse(args[3], out seconds) || seconds < 0))
                {
                    this.services.Monitor.Log("Usage: cos_stress start [customers] [employees] [seconds]", LogLevel.Warn);
                    return;
                }

                // Start reports why it refused through reason; an empty or blank reason is logged
                // as "none".
                var started = this.services.SimulationStress.Start(customers, employees, seconds, out var reason);
                this.services.Monitor.Log($"COS combined stress command: action=start, customers={customers}, employees={employees}, seconds={seconds}, started={started}, reason={(string.IsNullOrWhiteSpace(reason) ? "none" : reason)}", started ? LogLevel.Info : LogLevel.Warn);
                return;
            default:
                this.services.Monitor.Log("Usage: cos_stress start [customers] [employees] [seconds]", LogLevel.Warn);
                return;
        }
    }

    private void HandleCustomerOpenOnceCommand(string[] args)
    {
        // A blank selector lets the service pick a customer and is logged as "<random>".
        var selector = args.Length > 0 ? string.Join(" ", args) : "";
        var spawned = this.services.Customers.OpenStoreAndSpawnSingleCustomerForDebug(selector);
        var sourcePrewarmPending = this.services.Customers.PendingDebugSpawnCount;
        // autoSpawnPaused is written as a fixed text in the log line, not read from any state.
        this.services.Monitor.Log($"COS customer open once command: selector={(string.IsNullOrWhiteSpace(selector) ? "<random>" : selector)}, spawned={spawned}, sourcePrewarmPending={sourcePrewarmPending}, autoSpawnPaused=True", spawned || sourcePrewarmPending > 0 ? LogLevel.Info : LogLevel.Warn);
    }

    private void HandleCustomerInviteAllCommand()
    {
        // Returns how many NPCs were newly invited and how many were eligible; the save is written
        // before the running total is read back from progress.
        var (added, eligibleTotal) = this.services.Customers.InviteAllPotentialCustomerNpcsForDebug();
        this.services.Save.Save();
        this.services.Monitor.Log($"COS customer invite all: added={added}, eligibleTotal={eligibleTotal}, invitedTotal={this.services.ProgressScopes.GetForViewer().InvitedCustomerNpcNames.Count}", LogLevel.Info);
    }

    private void UnlockAllValueTagsForTest()
    {
        // Changes the viewer's progress scope only, not other players' scopes.
        var progress = this.services.ProgressScopes.GetForViewer();
        // Tag ids are sorted once (case-insensitive) so all three lists below get the same order.
        var tagIds = this.services.Data.ValueTags.Keys.OrderBy(tagId => tagId, StringComparer.OrdinalIgnoreCase).ToList();
        // Adds the "value_tags" mechanic only if it is missing (checked ignoring case), so
        // repeated runs do not add duplicates.
        if (!progress.EnabledMechanicIds.Contains("value_tags", StringComparer.OrdinalIgnoreCase))
        {
            progress.EnabledMechanicIds.Add("value_tags");
        }

        // Each list gets its own ToList copy, so later edits to one list do not show up in the
        // others.
        progress.UnlockedValueTagIds = tagIds.ToList();
        progress.EnabledValueTagIds = tagIds.ToList();
        progress.UnlockedSupplierValueTagIds = tagIds.ToList();
        // Poster effects depend on enabled value tags, so their cached state is cleared before
        // saving.
        this.services.Posters.InvalidateEffectStateCache();
        this.services.Save.Save();
        var message = I18n.Get("debug.value_tags_unlocked_all", new { count = tagIds.Count });
        Game1.addHUDMessage(new HUDMessage(message, HUDMessage.newQuest_type));
        this.services.Monitor.Log(message, LogLevel.Info);
    }

    private void HandleStaffAttrCommand(string[] args)
    {
        // The value is parsed as a double with the current culture; a non-number or fewer than
        // three arguments prints usage.
        if (args.Length < 3 || !double.TryParse(args[2], out var value))
        {
            this.services.Monitor.Log("Usage: cos_staff_attr <name|id> <sales|management|diligence|strength|all> <value>", LogLevel.Warn);
            return;
        }

        // Target and attribute are single words from args[0] and args[1]; unlike the register
        // command, names are not joined.
        var success = this.services.Employees.TrySetEmployeeAttribute(args[0], args[1], value);
        this.services.Monitor.Log($"COS staff attr set: target={args[0]}, attr={args[1]}, value={value}, changed={success}", success ? LogLevel.Info : LogLevel.Warn);
    }

    private void HandleStaffRegisterCommand(string[] args)
    {
        if (args.Length < 1)
        {
            this.services.Monitor.Log("Usage: cos_staff_register <npcName|displayName>", LogLevel.Warn);
            return;
        }

        var selector = string.Join(" ", args);
        var success = this.services.Employees.RegisterNpcAsEmployeeForDebug(selector, out var employee, out var reason);
        this.services.Monitor.Log($"COS staff register: selector={selector}, registered={success}, employee={employee?.DisplayName ?? "<none>"}, candidate={employee?.CandidateId ?? "<none>"}, role={employee?.Role ?? "<none>"}, reason={reason}", success ? LogLevel.Info : LogLevel.Warn);
    }

    private void HandleStaffSalaryCommand(string[] args)
    {
        // The salary must parse as an int; its range is left to TrySetEmployeeSalary.
        if (args.Length < 2 || !int.TryParse(args[1], out var salary))
        {
            this.services.Monitor.Log("Usage: cos_staff_salary <name|id> <salary>", LogLevel.Warn);
            return;
        }

        var success = this.services.Employees.TrySetEmployeeSalary(args[0], salary);
        this.services.Monitor.Log($"COS staff salary set: target={args[0]}, salary={salary}, changed={success}", success ? LogLevel.Info : LogLevel.Warn);
    }

    private void HandleStaffRoleCommand(string[] args)
    {
        // The role is passed as typed; whether it is a known role is decided by
        // TrySetEmployeeRole, and its result sets the log level.
        if (args.Length < 2)
        {
            this.services.Monitor.Log("Usage: cos_staff_role <name|id> <manager|restocker|cashier|guide|pet_manager>", LogLevel.Warn);
            return;
        }

        var success = this.services.Employees.TrySetEmployeeRole(args[0], args[1]);
        this.services.Monitor.Log($"COS staff role set: target={args[0]}, role={args[1]}, changed={success}", success ? LogLevel.Info : LogLevel.Warn);
    }

    private void HandleStaffDaysCommand(string[] args)
    {
        // Days must parse as an int; negative or zero values are not filtered here.
        if (args.Length < 2 || !int.TryParse(args[1], out var days))
        {
            this.services.Monitor.Log("Usage: cos_staff_days <name|id> <days>", LogLevel.Warn);
            return;
        }

        var success = this.services.Employees.TrySetEmployeeContractDays(args[0], days);
        this.services.Monitor.Log($"COS staff days set: target={args[0]}, days={days}, changed={success}", success ? LogLevel.Info : LogLevel.Warn);
    }

    private void HandleStaffForceStartCommand(string[] args)
    {
        // Without an argument every employee is targeted through the selector "all".
        var selector = args.Length > 0 ? args[0] : "all";
        var success = this.services.Employees.TryForceEmployeeStart(selector);
        this.services.Monitor.Log($"COS staff force start: target={selector}, changed={success}", success ? LogLevel.Info : LogLevel.Warn);
    }

    private void HandleStaffRoutineCommand(string[] args)
    {
        // Needs both a target and a routine name; extra words are ignored.
        if (args.Length < 2)
        {
            this.services.Monitor.Log("Usage: cos_staff_routine <name|id|all> <meal|sleep|wander|chat|customer|comment|stock|cashier>", LogLevel.Warn);
            return;
        }

        var success = this.services.Employees.TryForceEmployeeRoutine(args[0], args[1]);
        this.services.Monitor.Log($"COS staff routine forced: target={args[0]}, routine={args[1]}, changed={success}", success ? LogLevel.Info : LogLevel.Warn);
    }

    private void HandleUnlockAppCommand(string[] args)
    {
        if (args.Length < 1)
        {
            this.services.Monitor.Log("Usage: cos_unlock_app <appId|all>", LogLevel.Warn);
            return;
        }

        // "all" expands to a fixed list of nine app ids; any other word is unlocked as a single id
        // without checking it against that list.
        var targets = args[0].Equals("all", StringComparison.OrdinalIgnoreCase)
            ? new[] { "shop", "taobao", "weixin", "find_shops", "contracts", "marketing", "employees", "album", "showcase" }
            : new[] { args[0] };
        foreach (var target in targets)
        {
            this.services.Store.UnlockApp(target);
        }

        // Only the "all" form also marks the terminal as received, so unlocking one app leaves
        // that flag unchanged.
        if (args[0].Equals("all", StringComparison.OrdinalIgnoreCase))
        {
            this.services.Store.MarkTerminalReceived();
        }

        this.services.Save.Save();
        this.services.Monitor.Log($"COS unlocked app(s): {string.Join(",", targets)}", LogLevel.Info);
    }

    private void HandleReviewsCommand(string[] args)
    {
        // The only accepted form is "add_positive" followed by an integer count; the count has no
        // range check here.
        if (args.Length < 2 || !args[0].Equals("add_positive", StringComparison.OrdinalIgnoreCase) || !int.TryParse(args[1], out var count))
        {
            this.services.Monitor.Log("Usage: cos_reviews add_positive <count>", LogLevel.Warn);
            return;
        }

        this.services.Store.AddPositiveReviews(count);
        this.services.Save.Save();
        // Logs the total afterwards, read back from progress, rather than the amount added.
        this.services.Monitor.Log($"COS positive reviews: {this.services.ProgressScopes.GetForViewer().PositiveReviewCount}", LogLevel.Info);
    }

    private void HandlePosterCommand(string[] args)
    {
        // Defaults to "list"; the action is lowercased, while ids passed to give or clear keep
        // their case and are matched ignoring case later.
        var action = args.Length > 0 ? args[0] : "list";
        switch (action.ToLowerInvariant())
        {
            case "list":
                foreach (var poster in this.services.Data.Posters.Values.OrderBy(poster => poster.Id, StringComparer.OrdinalIgnoreCase))
                {
                    this.services.Monitor.Log($"COS poster: id={poster.Id}, object={poster.ObjectId}, duration={poster.DurationDays}", LogLevel.Info);
                }
                break;
            case "give":
                this.GivePoster(args.Length > 1 ? args[1] : "all");
                break;
            case "status":
                foreach (var rack in this.services.Save.Current.PosterRacks)
                {
                    // Shows at most the first eight characters of each rack's instance id;
                    // Math.Min keeps ids shorter than eight characters from making the range fail.
                    this.services.Monitor.Log($"COS poster rack: id={rack.InstanceId[..Math.Min(8, rack.InstanceId.Length)]}, loc={rack.LocationName}, tile=({rack.TileX},{rack.TileY}), poster={rack.PosterId}, days={rack.RemainingDays}", LogLevel.Info);
                }
                break;
            case "clear":
                this.ClearPosters(args.Length > 1 ? args[1] : "all");
                break;
            default:
                this.services.Monitor.Log("Usage: cos_poster list|give <id|all>|status|clear <id|all>", LogLevel.Warn);
                break;
        }
    }

    private void GivePoster(string posterId)
    {
        // "all" takes every poster definition; otherwise only definitions whose id matches
        // (ignoring case), so an unknown id yields none.
        var definitions = posterId.Equals("all", StringComparison.OrdinalIgnoreCase)
            ? this.services.Data.Posters.Values
            : this.services.Data.Posters.Values.Where(poster => poster.Id.Equals(posterId, StringComparison.OrdinalIgnoreCase));
        var added = 0;
        foreach (var definition in definitions)
        {
            // Definitions whose item cannot be created are skipped silently and do not count as
            // added.
            if (!this.services.Posters.TryCreatePosterItem(definition.Id, out var item) || item == null)
            {
                continue;
            }

            // Counts only items actually placed in the inventory; with a full inventory the count
            // stays lower and a zero total is logged at Warn.
            if (Game1.player.addItemToInventoryBool(item))
            {
                added++;
            }
        }

        this.services.Monitor.Log($"COS poster give complete: requested={posterId}, added={added}", added > 0 ? LogLevel.Info : LogLevel.Warn);
    }

    /// <summary>
    /// Empties matching racks in place by clearing the poster id, zeroing the remaining days and
    /// setting the activation day to -1.
    /// </summary>
    private void ClearPosters(string posterId)
    {
        var cleared = 0;
        foreach (var rack in this.services.Save.Current.PosterRacks)
        {
            if (posterId.Equals("all", StringComparison.OrdinalIgnoreCase) || rack.PosterId.Equals(posterId, StringComparison.OrdinalIgnoreCase))
            {
                rack.PosterId = "";
                rack.RemainingDays = 0;
                rack.ActivatedDay = -1;
                cleared++;
            }
        }

        // The activity cache is cleared before saving so later poster checks see the emptied
        // racks; both run even when no rack matched.
        this.services.Posters.InvalidateActivityCache();
        this.services.Save.Save();
        this.services.Monitor.Log($"COS poster clear complete: requested={posterId}, cleared={cleared}", LogLevel.Info);
    }

    /// <summary>
    /// Runs three runtime self-checks against live save data and then puts back the fields they
    /// touch. The snapshot is taken before try, so the finally block always has values to restore.
    /// </summary>
    private void RunGoalRuntimeTest()
    {
        var save = this.services.Save.Current;
        var progress = this.services.ProgressScopes.GetForViewer();
        var originalDailyRevenue = progress.DailyRevenue;
        var originalSettlementDay = progress.DailySettlementDay;
        var originalOpen = save.IsStoreOpen;
        var originalMoney = Game1.player.Money;
        // The ledger list is copied, not its entries; the restored list holds the same entry
        // objects it held before.
        var originalLedgerJson = progress.Ledger.ToList();
        // Purchase stats are rebuilt as new objects so later changes to the live ones do not reach
        // the snapshot.
        var originalPurchaseJson = progress.SupplierPurchaseStats.Select(stat => new SupplierPurchaseStatState
        {
            SupplierId = stat.SupplierId,
            ItemId = stat.ItemId,
            QuantityPurchased = stat.QuantityPurchased
        }).ToList();
        var originalDailyPurchaseJson = progress.SupplierDailyPurchases.Select(stat => new SupplierDailyPurchaseState
        {
            SupplierId = stat.SupplierId,
            ItemId = stat.ItemId,
            Day = stat.Day,
            QuantityPurchased = stat.QuantityPurchased
        }).ToList();

        try
        {
            // Each check is stored in its own variable, so all three run even if an earlier one
            // fails.
            var suppliersOk = this.AuditSupplierShops();
            var priceMetaOk = this.TestStockPriceMetadata();
            var settlementOk = this.TestTenPmSettlement();
            this.services.Monitor.Log($"COS runtime goal test summary: suppliersOk={suppliersOk}, priceMetaOk={priceMetaOk}, settlementOk={settlementOk}, activeCustomerDiagnosticsFollow=true", suppliersOk && priceMetaOk && settlementOk ? LogLevel.Info : LogLevel.Error);
            // Customer diagnostics are logged after the summary; the summary line says so through
            // activeCustomerDiagnosticsFollow=true.
            this.services.Customers.LogCustomerDiagnostics();
        }
        finally
        {
            // Puts back revenue, settlement day, open flag, ledger, supplier stats and money, then
            // saves; other state the checks change is not rolled back here.
            progress.DailyRevenue = originalDailyRevenue;
            progress.DailySettlementDay = originalSettlementDay;
            save.IsStoreOpen = originalOpen;
            progress.Ledger = originalLedgerJson;
            progress.SupplierPurchaseStats = originalPurchaseJson;
            progress.SupplierDailyPurchases = originalDailyPurchaseJson;
            Game1.player.Money = originalMoney;
            this.services.Save.Save();
        }
    }

    private void HandleShopExperienceCommand(string[] args)
    {
        // This is the one handler that needs a loaded world itself; it also needs a type and an
        // integer amount, and negative amounts are not refused here.
        if (!Context.IsWorldReady || args.Length < 2 || !int.TryParse(args[1], out var amount))
        {
            this.services.Monitor.Log(I18n.Get("debug.shop_xp.usage"), LogLevel.Warn);
            return;
        }

        var requestedType = args[0];
        // Every word after the amount is joined into the branch location name; with none, null
        // makes AddExperience use its own default.
        var locationName = args.Length > 2 ? string.Join(" ", args.Skip(2)) : null;
        if (!this.services.ShopProfiles.AddExperience(requestedType, amount, locationName, out var progress))
        {
            this.services.Monitor.Log(I18n.Get("debug.shop_xp.invalid", new { type = requestedType }), LogLevel.Warn);
            return;
        }

        // The branch label uses the given location, else the current location's unique name, else
        // "".
        var branch = this.services.Store.GetBranchDisplayName(string.IsNullOrWhiteSpace(locationName) ? Game1.currentLocation?.NameOrUniqueName ?? "" : locationName);
        var message = I18n.Get("debug.shop_xp.applied", new
        {
            branch,
            type = progress.ShopTypeId,
            level = progress.Level,
            xp = progress.ProgressValue
        });
        Game1.addHUDMessage(new HUDMessage(message, HUDMessage.newQuest_type));
        this.services.Monitor.Log(message, LogLevel.Info);
    }

    /// <summary>
    /// Uses the same per-slot rules as cos_goal_audit but combines them into one pass or fail
    /// result per shop and overall, and logs one line per shop instead of per slot.
    /// </summary>
    private bool AuditSupplierShops()
    {
        var success = true;
        foreach (var shop in this.services.Data.SupplierShops.Values)
        {
            var slots = this.services.Store.GetSupplierShopSlots(shop);
            var uniqueSlotItems = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var countOk = slots.Count == 5;
            var uniqueOk = true;
            var priceOk = true;
            var tagsOk = true;
            foreach (var slot in slots)
            {
                // The non-short-circuit &= makes Add run for every slot, so each id is recorded
                // even after a repeat has already made uniqueOk false.
                uniqueOk &= uniqueSlotItems.Add(slot.ItemId);
                if (this.services.Data.Items.TryGetValue(slot.ItemId, out var item))
                {
                    var quote = this.services.Store.GetSupplierPriceQuote(shop, slot, item);
                    priceOk &= quote.UnitCost >= quote.OriginalPrice && quote.MarketPrice > 0 && quote.DailyLimit > 0;
                }
                else
                {
                    // An item id with no definition counts as a price failure because no quote can
                    // be made.
                    priceOk = false;
                }

                tagsOk &= slot.UnlockableValueTagIds.All(tagId => this.services.Data.ValueTags.ContainsKey(tagId));
            }

            var ok = countOk && uniqueOk && priceOk && tagsOk;
            success &= ok;
            this.services.Monitor.Log($"COS runtime supplier check: shop={shop.Id}, count={slots.Count}, countOk={countOk}, uniqueOk={uniqueOk}, priceOk={priceOk}, tagsOk={tagsOk}", ok ? LogLevel.Info : LogLevel.Error);
        }

        return success;
    }

    private bool TestStockPriceMetadata()
    {
        // Uses the first vegetable definition; First throws if there is none, and the exception
        // then leaves RunGoalRuntimeTest through its finally block.
        var item = this.services.Data.Items.Values.First(candidate => candidate.Category == CosItemCategory.Vegetable);
        // Creates a fresh stack of one, quality 0, so the check reads only the modData written
        // below and none left from an existing item.
        var obj = new StardewValley.Object(item.StardewObjectId, 1, false, -1, 0);
        // Cost 123 and market 234 are different, so a read-back that mixed up those two fields
        // would fail the check.
        var slot = new ShelfSlotState
        {
            ItemId = item.Id,
            Quantity = 1,
            Price = new PriceState { Cost = 123, MarketPrice = 234, CustomPrice = 234, Band = PriceBand.Market }
        };
        // Writes the slot's prices onto the object and then builds a price state back from that
        // object; the check passes only if cost 123, market 234 and custom 234 come back
        // unchanged.
        this.services.Store.ApplyShelfPriceModData(obj, slot);
        var restored = this.services.Store.CreateDefaultPriceState(item, obj);
        var ok = restored.Cost == 123 && restored.MarketPrice == 234 && restored.CustomPrice == 234;
        this.services.Monitor.Log($"COS runtime stock price metadata check: cost={restored.Cost}, market={restored.MarketPrice}, custom={restored.CustomPrice}, ok={ok}", ok ? LogLevel.Info : LogLevel.Error);
        return ok;
    }

    /// <summary>
    /// Sets up a store that is open, has no settlement yet (day -1) and has 321 in revenue, then
    /// runs the 22:00 settlement once.
    /// </summary>
    private bool TestTenPmSettlement()
    {
        var save = this.services.Save.Current;
        var progress = this.services.ProgressScopes.GetForViewer();
        var playerMoney = Game1.player.Money;
        progress.DailyRevenue = 321;
        save.IsStoreOpen = true;
        progress.DailySettlementDay = -1;
        var settled = this.services.Economy.SettleAtTenIfNeeded(2200);
        // Passes only if settlement ran, money rose by exactly 321, revenue went to 0, the store
        // closed and the settlement day became today. For money 1000 it expects 1321 afterwards.
        var ok = settled && Game1.player.Money == playerMoney + 321 && progress.DailyRevenue == 0 && !save.IsStoreOpen && progress.DailySettlementDay == Game1.Date.TotalDays;
        this.services.Monitor.Log($"COS runtime 22:00 settlement check: settled={settled}, moneyDelta={Game1.player.Money - playerMoney}, dailyRevenue={progress.DailyRevenue}, open={save.IsStoreOpen}, settlementDay={progress.DailySettlementDay}, ok={ok}", ok ? LogLevel.Info : LogLevel.Error);
        return ok;
    }

    /// <summary>
    /// Rounds the scaled price to the nearest whole number, with halves going to the even neighbor,
    /// then raises it to at least 1: 5 × 0.5 = 2.5 gives 2, 7 × 0.5 = 3.5 gives 4, and 1 × 0.3 =
    /// 0.3 gives 0, which becomes 1.
    /// </summary>
    private int GetRoundedPrice(int basePrice, float multiplier)
    {
        return Math.Max(1, (int)MathF.Round(basePrice * multiplier));
    }
}
