/*
 * Checks save data against derived runtime views, and repairs it only when asked. Validate sums
 * the non-negative batch quantities on each shelf and compares that total with the store index
 * summary. It then checks that generated minus left minus removed customers equals the number of
 * mirrored customers. With repair true, negative batches are zeroed, the traffic counters are
 * adjusted, and the store index is rebuilt after any stock issue. Every issue is logged with the
 * caller's boundary label and returned.
 */
using CommercializationOfStardewValley.Models;
using StardewModdingAPI;

namespace CommercializationOfStardewValley.Services;

/// <summary>
/// 验证货架库存、商店索引和顾客流量等跨系统数值一致性。
/// </summary>
public sealed class GameplayConsistencyValidator
{
    /// <summary>
    /// Shared hub that supplies the save, store, shop simulation and monitor; every Validate call
    /// reads from it.
    /// </summary>
    private readonly ServiceHub services;

    public GameplayConsistencyValidator(ServiceHub services)
    {
        this.services = services;
    }

    /// <summary>
    /// 执行一致性校验；只有显式 repair=true 时才会变更存档或运行态镜像。
    /// </summary>
    public IReadOnlyList<GameplayConsistencyIssue> Validate(string boundary, bool repair = false)
    {
        List<GameplayConsistencyIssue> issues = new();
        foreach (ShelfState shelf in services.Save.Current.Shelves)
        {
            // Sum of the non-negative batch quantities; negative ones are left out even when not
            // repaired, so a shelf with batches 5 and -2 counts as 5.
            int authoritativeCount = 0;
            bool changed = false;
            foreach (ShelfStockBatchState batch in shelf.Slots.SelectMany(slot => slot.Batches))
            {
                if (batch.Quantity < 0)
                {
                    bool repaired = repair;
                    issues.Add(new GameplayConsistencyIssue { Code = "negative-shelf-stock", ScopeKey = shelf.InstanceId + ":" + batch.BatchId, Message = "quantity=" + batch.Quantity, Repaired = repaired });
                    if (repair)
                    {
                        batch.Quantity = 0;
                        changed = true;
                    }
                }
                else
                {
                    authoritativeCount += batch.Quantity;
                }
            }

            if (changed)
            {
                // Runs only when at least one batch on this shelf was zeroed.
                services.Store.GetShelfSlot(shelf);
            }

            // A shelf with no index summary is not reported; only a summary whose total differs
            // is.
            if (services.ShopSimulation.StoreIndex.TryGetSummary(shelf.InstanceId, out ShelfSummary summary) && summary != null && summary.TotalItemCount != authoritativeCount)
            {
                // Marked repaired whenever repair is true, because the index rebuild further down
                // handles this code.
                issues.Add(new GameplayConsistencyIssue { Code = "store-index-stock-mismatch", ScopeKey = shelf.InstanceId, Message = "index=" + summary.TotalItemCount + ", shelf=" + authoritativeCount, Repaired = repair });
            }
        }

        CustomerTrafficState traffic = services.Save.Current.CustomerTraffic;
        // Example: generated 10, left 4 and removed 1 give 5, which must equal the mirrored
        // customer count.
        int activeStateCount = traffic.GeneratedCustomerCount - traffic.LeftCustomerCount - traffic.RemovedCustomerCount;
        int runtimeCount = services.Save.Current.MirrorCustomers.Count;
        if (activeStateCount < 0 || activeStateCount != runtimeCount)
        {
            bool repaired = false;
            if (repair)
            {
                // Raises generated until it covers the runtime count, then sets removed to the
                // remainder. With 10/4/1 and 7 at runtime, generated becomes 12 and removed stays
                // 1, giving 7 active. With 3 at runtime, generated stays 10 and removed becomes 3,
                // giving 3 active.
                traffic.GeneratedCustomerCount = Math.Max(traffic.GeneratedCustomerCount, traffic.LeftCustomerCount + traffic.RemovedCustomerCount + runtimeCount);
                traffic.RemovedCustomerCount = Math.Max(0, traffic.GeneratedCustomerCount - traffic.LeftCustomerCount - runtimeCount);
                repaired = true;
            }
            // The message shows the counters after any repair.
            issues.Add(new GameplayConsistencyIssue { Code = "traffic-count-conservation", ScopeKey = traffic.Day.ToString(), Message = "generated=" + traffic.GeneratedCustomerCount + ", left=" + traffic.LeftCustomerCount + ", removed=" + traffic.RemovedCustomerCount + ", runtimeActive=" + runtimeCount, Repaired = repaired });
        }

        if (issues.Count > 0)
        {
            if (repair && issues.Any(issue => issue.Code is "negative-shelf-stock" or "store-index-stock-mismatch"))
            {
                services.ShopSimulation.StoreIndex.Rebuild();
            }
            // Logs at Error if any issue is left unrepaired, otherwise at Warn.
            LogLevel level = issues.Any(issue => !issue.Repaired) ? LogLevel.Error : LogLevel.Warn;
            services.Monitor.Log("COS gameplay consistency: boundary=" + boundary + ", issues=" + issues.Count + ", repaired=" + issues.Count(issue => issue.Repaired), level);
            // Only the first 30 issues are logged in detail; the returned list keeps all of them.
            foreach (GameplayConsistencyIssue issue in issues.Take(30))
            {
                services.Monitor.Log("COS consistency issue: code=" + issue.Code + ", scope=" + issue.ScopeKey + ", repaired=" + issue.Repaired + ", detail=" + issue.Message, level);
            }
        }
        else
        {
            services.Monitor.Log("COS gameplay consistency: boundary=" + boundary + ", issues=0", LogLevel.Trace);
        }
        return issues;
    }
}
