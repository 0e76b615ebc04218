/*
 * Runs a combined customer and employee load test in a single-player host world, then rolls the
 * world back. Start checks its preconditions and captures save and store snapshots. It then
 * suppresses save writes, starts performance sampling, prepares the store, spawns stress employees
 * and customers, and keeps everything in one ActiveStressSession. Update watches the world
 * simulation clock: it ends the session after its duration and logs status at a fixed interval.
 * Stop runs each teardown step separately, so one failing step does not skip the rest, and it
 * always lifts write suppression and clears the session. A non-null activeSession is the only
 * running flag, so Start must set it before anything that may need Stop to undo it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommercializationOfStardewValley.Models;
using StardewValley;
using LogLevel = StardewModdingAPI.LogLevel;

namespace CommercializationOfStardewValley.Services
{
    public sealed class SimulationStressTestService
    {
        /// <summary>
        /// Suggested load values for callers; Start does not apply them, so every argument must be
        /// given explicitly.
        /// </summary>
        public const int DefaultEmployees = 8;
        public const int DefaultCustomers = 40;
        public const int DefaultSeconds = 120;

        /// <summary>
        /// Upper bounds used by Start's range check; requests above them are rejected, not clamped.
        /// </summary>
        private const int MaximumEmployees = 64;
        private const int MaximumCustomers = 64;
        /// <summary>
        /// Interval between automatic status logs, measured on the world simulation clock rather
        /// than wall time.
        /// </summary>
        private const double ReportIntervalMilliseconds = 5000.0;
        private readonly ServiceHub services;
        /// <summary>
        /// Non-null exactly while a session is running; IsRunning, Update, LogStatus and Stop all
        /// key off this one field.
        /// </summary>
        private ActiveStressSession activeSession;

        public SimulationStressTestService(ServiceHub services)
        {
            this.services = services;
        }

        public bool IsRunning => activeSession != null;

        /// <summary>
        /// Returns true only when every stage succeeded. On failure, reason holds a short code.
        /// Checks before the snapshot capture return without changing any state, and later failures
        /// go through Stop to roll back.
        /// </summary>
        public bool Start(
            int requestedCustomers,
            int requestedEmployees,
            int requestedSeconds,
            out string reason)
        {
            reason = "";
            if (!StardewModdingAPI.Context.IsWorldReady || !StardewModdingAPI.Context.IsMainPlayer)
            {
                reason = "world-not-ready-or-not-host";
                return false;
            }

            if (StardewModdingAPI.Context.IsMultiplayer)
            {
                reason = "multiplayer-not-supported";
                return false;
            }

            if (activeSession != null)
            {
                reason = "already-running";
                return false;
            }

            // Zero is allowed for each count and for seconds. Seconds of 0 means no time limit,
            // because Update only checks the duration when it is positive. For example, 65
            // customers is rejected, while 0 customers with 5 employees passes this check.
            if (requestedCustomers < 0
                || requestedCustomers > MaximumCustomers
                || requestedEmployees < 0
                || requestedEmployees > MaximumEmployees
                || requestedSeconds < 0)
            {
                reason = $"range-invalid:max-customers={MaximumCustomers},max-employees={MaximumEmployees},seconds>=0";
                return false;
            }

            // Negative values were already rejected above, so this only catches the 0 customers, 0
            // employees request.
            if (requestedCustomers <= 0 && requestedEmployees <= 0)
            {
                reason = "empty-load";
                return false;
            }

            // Refuses to start while regular customers, pending checkouts or queued debug spawns
            // exist, because Stop later resets the whole customer session and restores the
            // snapshot taken below.
            if (services.Save.Current.MirrorCustomers.Count > 0
                || services.Save.Current.PendingCheckouts.Count > 0
                || services.Customers.PendingDebugSpawnCount > 0)
            {
                reason = "normal-runtime-customer-state-active";
                return false;
            }

            var employeeSnapshot = services.Employees.GetDebugStressSnapshot();
            if (employeeSnapshot.IsRunning)
            {
                reason = "employee-stress-already-running";
                return false;
            }

            // Regular employees also block the test; their count is put into the reason code.
            var normalEmployeeCount = services.Employees.GetNormalActiveEmployeeCountForDebugStress();
            if (normalEmployeeCount > 0)
            {
                reason = $"normal-employees-active:{normalEmployeeCount}";
                return false;
            }

            DebugStressPersistenceSnapshot saveSnapshot;
            StoreRuntimeSnapshot storeSnapshot;
            // Snapshots are captured before activeSession is set and before any state changes, so
            // a capture failure can return without any rollback.
            try
            {
                saveSnapshot = services.Save.CaptureDebugStressSnapshot();
                storeSnapshot = StoreRuntimeSnapshot.Capture(services);
            }
            catch (Exception exception)
            {
                reason = "snapshot-failed:" + exception.GetType().Name;
                services.Monitor.Log($"COS combined stress could not capture its rollback snapshot: {exception}", LogLevel.Error);
                return false;
            }

            // Provisional store name; it is replaced once the store has been prepared.
            var storeLocationName = Game1.currentLocation?.NameOrUniqueName ?? "";
            // The session keeps the clock time and the budget totals at start as baselines for the
            // elapsed time and budget deltas reported by LogStatus.
            var session = new ActiveStressSession(
                saveSnapshot,
                storeSnapshot,
                storeLocationName,
                requestedCustomers,
                requestedEmployees,
                requestedSeconds,
                services.WorldSimulationClock.TotalMilliseconds,
                services.SimulationBudget.GetTotals());
            // Set before the first state-changing call so that every failure path below can call
            // Stop, which does nothing while activeSession is null.
            activeSession = session;

            try
            {
                // Save writes stay suppressed for the whole run; only the finally block in Stop
                // lifts this.
                services.Save.SetDebugStressWritesSuppressed(suppressed: true);
                services.Performance.StartStressSampling();

                if (!services.Customers.TryPrepareDebugStressStore(
                        out var customerStoreBaseline,
                        out reason))
                {
                    Stop("start-failed-store");
                    return false;
                }

                // Prefers the location of the first open store after preparation, then the current
                // location, then an empty name.
                storeLocationName = services.Save.Current.OpenStores.FirstOrDefault()?.LocationName
                    ?? Game1.currentLocation?.NameOrUniqueName
                    ?? "";
                session.StoreLocationName = storeLocationName;

                if (!services.Employees.StartDebugStressEmployees(
                        storeLocationName,
                        requestedEmployees,
                        out reason))
                {
                    Stop("start-failed-employees");
                    return false;
                }

                // These stay zero when no customers are requested. A customer session id of 0 then
                // tells LogStatus to skip the customer snapshot.
                var normalizedCustomers = 0;
                var eligibleCustomers = 0;
                var spawnedCustomers = 0;
                var pendingCustomers = 0;
                var failedCustomers = 0;
                var customerSessionId = 0;
                if (requestedCustomers > 0)
                {
                    (
                        normalizedCustomers,
                        eligibleCustomers,
                        spawnedCustomers,
                        pendingCustomers,
                        failedCustomers) = services.Customers.SpawnCustomersForStressDebug(
                            requestedCustomers,
                            saveImmediately: false,
                            out customerSessionId);
                }

                session.CustomerSessionId = customerSessionId;
                session.NormalizedCustomers = normalizedCustomers;
                session.EligibleCustomers = eligibleCustomers;
                session.SpawnedCustomers = spawnedCustomers;
                session.PendingCustomers = pendingCustomers;
                session.FailedCustomers = failedCustomers;
                // The first automatic report falls one interval after spawning finishes.
                session.NextReportMilliseconds = services.WorldSimulationClock.TotalMilliseconds + ReportIntervalMilliseconds;

                // Start fails only when customers were requested and none spawned or are waiting
                // on source prewarm. Partial results still count as a start: for example, 40
                // requested with 0 spawned and 3 pending continues.
                if (spawnedCustomers == 0 && pendingCustomers == 0 && requestedCustomers > 0)
                {
                    reason = "no-customers-spawned";
                    Stop("start-failed-customers");
                    return false;
                }

                services.Monitor.Log(
                    $"COS combined stress started: store={session.StoreLocationName}, customers={requestedCustomers}, employees={requestedEmployees}, seconds={(requestedSeconds == 0 ? "manual" : requestedSeconds.ToString())}, customerSession={session.CustomerSessionId}, eligible={eligibleCustomers}, spawned={spawnedCustomers}, sourcePrewarmPending={pendingCustomers}, failed={failedCustomers}",
                    LogLevel.Info);
                return true;
            }
            catch (Exception exception)
            {
                reason = "start-exception:" + exception.GetType().Name;
                services.Monitor.Log($"COS combined stress start failed and will roll back: {exception}", LogLevel.Error);
                Stop("start-exception");
                return false;
            }
        }

        /// <summary>
        /// Does nothing while the clock is paused, so neither the duration nor the report schedule
        /// moves.
        /// </summary>
        public void Update()
        {
            var session = activeSession;
            if (session == null || !services.WorldSimulationClock.IsAdvancing)
            {
                return;
            }

            var now = services.WorldSimulationClock.TotalMilliseconds;
            // For example, a 120-second session that started at 10,000 ms stops on the first
            // Update at or after 130,000 ms.
            if (session.DurationSeconds > 0
                && now - session.StartedMilliseconds >= session.DurationSeconds * 1000.0)
            {
                Stop("duration-complete");
                return;
            }

            if (now >= session.NextReportMilliseconds)
            {
                // The next report is scheduled from now rather than from the missed due time, so a
                // late Update produces one report instead of a burst of catch-up reports.
                session.NextReportMilliseconds = now + ReportIntervalMilliseconds;
                LogStatus();
            }
        }

        /// <summary>
        /// Stop calls this as its first cleanup step while activeSession is still set; after Stop
        /// it reports "stopped".
        /// </summary>
        public void LogStatus()
        {
            var session = activeSession;
            if (session == null)
            {
                services.Monitor.Log("COS combined stress status: stopped", LogLevel.Info);
                return;
            }

            // Sessions started without customers have id 0, so an empty snapshot stands in and
            // customer figures read as zero.
            var customers = session.CustomerSessionId > 0
                ? services.Customers.GetDebugStressSnapshot(session.CustomerSessionId)
                : new DebugStressCustomerSnapshot();
            var employees = services.Employees.GetDebugStressSnapshot();
            var performance = services.Performance.GetStressSnapshot();
            // Budget figures are deltas since the session started, not lifetime totals.
            var budget = SubtractBudgetTotals(services.SimulationBudget.GetTotals(), session.BudgetBaseline);
            services.Monitor.Log(
                $"COS combined stress status: " +
                $"store={session.StoreLocationName}, " +
                $"elapsedMs={services.WorldSimulationClock.TotalMilliseconds - session.StartedMilliseconds:0}, " +
                $"customers={customers.RuntimeCount}/{session.NormalizedCustomers}, " +
                $"moving={customers.MovingCount}, " +
                $"controllers={customers.ControllerCount}, " +
                $"sourcePrewarm={customers.PendingSourcePrewarmCount}, " +
                $"checkout={customers.PendingCheckoutCount}, " +
                $"lifecycle=pass:{customers.LifecyclePassCount}/fail:{customers.LifecycleFailCount}/pending:{customers.LifecyclePendingCount}, " +
                $"customerPathFailures={customers.PathFailureCount}, " +
                $"routeStepFailures={customers.RouteStepFailureCount}, " +
                $"stalls={customers.ActiveStallCount}, " +
                $"recoveries={customers.StallRecoveryCount}, " +
                $"employees={employees.RuntimeCount}/{employees.RequestedCount}, " +
                $"employeeMoving={employees.MovingCount}, " +
                $"employeeControllers={employees.ControllerCount}, " +
                $"employeeRoles={FormatRoles(employees.RoleCounts)}, " +
                $"employeePathFailures={employees.RouteFailureCount}, " +
                $"employeeStalls={employees.ActiveStallCount}, " +
                $"employeeRecoveries={employees.RecoveryCount}, " +
                $"budget=customerStart:{budget.CustomerStarts}/employeeStart:{budget.EmployeeStarts}/customerDeferred:{budget.CustomerDeferrals}/employeeDeferred:{budget.EmployeeDeferrals}/customerMs:{budget.CustomerElapsedMilliseconds:0.###}/employeeMs:{budget.EmployeeElapsedMilliseconds:0.###}, " +
                $"perf=ticks:{performance.SampledTicks}/avg:{performance.AverageCosUpdateMilliseconds:0.###}ms/max:{performance.MaximumCosUpdateMilliseconds:0.###}ms/p95:{performance.P95CosUpdateMilliseconds:0.###}ms/customers:{performance.AverageCustomerMilliseconds:0.###}/{performance.MaximumCustomerMilliseconds:0.###}/{performance.P95CustomerMilliseconds:0.###}ms/employees:{performance.AverageEmployeeMilliseconds:0.###}/{performance.MaximumEmployeeMilliseconds:0.###}/{performance.P95EmployeeMilliseconds:0.###}ms/over16:{performance.Over16MillisecondTicks}/over33:{performance.Over33MillisecondTicks}/over50:{performance.Over50MillisecondTicks}",
                LogLevel.Info);
        }

        /// <summary>
        /// Calling this again after a stop returns immediately, because the session was cleared on
        /// the first call.
        /// </summary>
        public void Stop(string reason)
        {
            var session = activeSession;
            if (session == null)
            {
                return;
            }

            Exception? firstFailure = null;
            try
            {
                // Status is logged first so the final figures reflect the stressed state before
                // anything is torn down.
                RunCleanupStep("status", LogStatus, ref firstFailure);
                // The stress customer ids are looked up while the customer session still exists,
                // before it is cancelled and reset below.
                RunCleanupStep(
                    "customer-messages",
                    () => services.CustomerMessages.RemoveForCustomers(
                        services.Customers.GetDebugStressCustomerIds(session.CustomerSessionId)),
                    ref firstFailure);
                RunCleanupStep(
                    "employees",
                    () => services.Employees.StopDebugStressEmployees(restoreWork: true),
                    ref firstFailure);
                RunCleanupStep(
                    "customer-session",
                    () => services.Customers.CancelDebugStressSession(session.CustomerSessionId, reason),
                    ref firstFailure);
                RunCleanupStep(
                    "customers",
                    services.Customers.ResetCustomerSession,
                    ref firstFailure);
                // The save snapshot is restored only after runtime customers and employees are
                // gone. Store runtime restore, shelf flush and index rebuild follow on top of the
                // restored data.
                RunCleanupStep(
                    "save-snapshot",
                    () => services.Save.RestoreDebugStressSnapshot(session.SaveSnapshot),
                    ref firstFailure);
                RunCleanupStep(
                    "store-runtime",
                    () => StoreRuntimeSnapshot.Restore(services, session.StoreSnapshot),
                    ref firstFailure);
                RunCleanupStep(
                    "shelf-snapshots",
                    () => services.Store.FlushShelfObjectSnapshots(),
                    ref firstFailure);
                RunCleanupStep(
                    "store-index",
                    services.ShopSimulation.StoreIndex.Rebuild,
                    ref firstFailure);
            }
            finally
            {
                // In the finally block, write suppression and sampling are lifted and the session
                // cleared even if something outside a cleanup step throws.
                RunCleanupStep(
                    "write-suppression",
                    () => services.Save.SetDebugStressWritesSuppressed(suppressed: false),
                    ref firstFailure);
                RunCleanupStep("performance-sampling", services.Performance.StopStressSampling, ref firstFailure);
                activeSession = null;
            }

            // Logged at Error level whenever any cleanup step failed, reporting the cleanup as
            // partial.
            services.Monitor.Log(
                $"COS combined stress stopped: reason={reason}, cleanup={(firstFailure == null ? "complete" : "partial")}",
                firstFailure == null ? LogLevel.Info : LogLevel.Error);
        }

        /// <summary>
        /// Catches and logs each step's exception so later steps still run; only the first
        /// exception is kept in firstFailure, and it is used solely to mark the cleanup as partial.
        /// </summary>
        private void RunCleanupStep(string step, Action action, ref Exception? firstFailure)
        {
            try
            {
                action();
            }
            catch (Exception exception)
            {
                firstFailure ??= exception;
                services.Monitor.Log(
                    $"COS combined stress cleanup failed: step={step}, error={exception}",
                    LogLevel.Error);
            }
        }

        /// <summary>
        /// Each difference is clamped at zero. For example, customer starts of 150 against a
        /// baseline of 100 gives 50, but a current count of 20 against 100 gives 0 rather than -80.
        /// </summary>
        private static SharedSimulationBudgetTotals SubtractBudgetTotals(
            SharedSimulationBudgetTotals current,
            SharedSimulationBudgetTotals baseline)
        {
            return new SharedSimulationBudgetTotals(
                Math.Max(0L, current.CustomerStarts - baseline.CustomerStarts),
                Math.Max(0L, current.EmployeeStarts - baseline.EmployeeStarts),
                Math.Max(0L, current.CustomerDeferrals - baseline.CustomerDeferrals),
                Math.Max(0L, current.EmployeeDeferrals - baseline.EmployeeDeferrals),
                Math.Max(0.0, current.CustomerElapsedMilliseconds - baseline.CustomerElapsedMilliseconds),
                Math.Max(0.0, current.EmployeeElapsedMilliseconds - baseline.EmployeeElapsedMilliseconds));
        }

        /// <summary>
        /// Keys are sorted case-insensitively, so {stocker:2, Cashier:1} becomes
        /// "Cashier:1,stocker:2"; an empty map gives "none".
        /// </summary>
        private static string FormatRoles(IReadOnlyDictionary<string, int> roles)
        {
            return roles.Count == 0
                ? "none"
                : string.Join(",", roles
                    .OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)
                    .Select(pair => $"{pair.Key}:{pair.Value}"));
        }

        /// <summary>
        /// Per-run record. Get-only members are fixed when Start creates it; settable ones are
        /// filled later by Start and Update.
        /// </summary>
        private sealed class ActiveStressSession
        {
            public ActiveStressSession(
                DebugStressPersistenceSnapshot saveSnapshot,
                StoreRuntimeSnapshot storeSnapshot,
                string storeLocationName,
                int requestedCustomers,
                int requestedEmployees,
                int durationSeconds,
                double startedMilliseconds,
                SharedSimulationBudgetTotals budgetBaseline)
            {
                SaveSnapshot = saveSnapshot;
                StoreSnapshot = storeSnapshot;
                StoreLocationName = storeLocationName;
                RequestedCustomers = requestedCustomers;
                RequestedEmployees = requestedEmployees;
                DurationSeconds = durationSeconds;
                StartedMilliseconds = startedMilliseconds;
                BudgetBaseline = budgetBaseline;
            }

            public DebugStressPersistenceSnapshot SaveSnapshot { get; }

            public StoreRuntimeSnapshot StoreSnapshot { get; }

            /// <summary>
            /// Settable because Start replaces the provisional name once the store is prepared.
            /// </summary>
            public string StoreLocationName { get; set; }

            public int RequestedCustomers { get; }

            public int RequestedEmployees { get; }

            public int DurationSeconds { get; }

            public double StartedMilliseconds { get; }

            public SharedSimulationBudgetTotals BudgetBaseline { get; }

            /// <summary>
            /// A time on the world simulation clock, compared against TotalMilliseconds in Update.
            /// </summary>
            public double NextReportMilliseconds { get; set; }

            public int CustomerSessionId { get; set; }

            /// <summary>
            /// Used as the denominator of the customers figure in every status line.
            /// </summary>
            public int NormalizedCustomers { get; set; }

            public int EligibleCustomers { get; set; }

            public int SpawnedCustomers { get; set; }

            public int PendingCustomers { get; set; }

            public int FailedCustomers { get; set; }
        }
    }
}
