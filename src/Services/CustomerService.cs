/*
 * Works out how busy the shop is and which open store the next customer goes to.
 * StartCustomerTrafficDay resets each progression's daily traffic state and carries over the
 * previous day's average. UpdateCurrentTrafficScore then builds a clamped outdoor score, adds the
 * various bonuses, clamps the total and maps it to a traffic stage. GetRealtimeTrafficStage caches
 * the best stage across active scopes for 60 ticks. Store selection rotates first among branch
 * owners and then among each owner's branches; CommitCustomerStoreRotation advances both counters
 * only when the store it is given is the one the picker would return.
 */
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewModdingAPI.Enums;
using StardewModdingAPI.Events;
using StardewModdingAPI.Utilities;
using StardewValley;
using StardewValley.BellsAndWhistles;
using StardewValley.Characters;
using StardewValley.Locations;
using StardewValley.Menus;
using StardewValley.Network;
using StardewValley.Objects;
using System.Collections.Generic;
using System.Text.Json;
using System.Linq;
using System;
using StardewValley.TerrainFeatures;
using xTile.Dimensions;
using xTile.Layers;
using xTile.Tiles;
using HarmonyLib;
using StardewValley.GameData;
using StardewValley.Tools;
using Microsoft.Xna.Framework.Media;
using CommercializationOfStardewValley.Models;

namespace CommercializationOfStardewValley.Services
{
    public sealed partial class CustomerService
    {
        /// <summary>
        /// Each store counts at least 1 plus its guide bonus, and the total is at least 1. Example:
        /// MaxActiveCustomers of 0 and 3 with guide bonuses 0 and 2 give 1 + 5 = 6; an empty list
        /// gives 1.
        /// </summary>
        private int ResolveOpenStoreCustomerCapacity(IReadOnlyList<OpenStoreState>? openStores = null)
        {
            // Without an argument this falls back to GetSpawnableOpenStores, which also prunes the
            // saved store list as a side effect.
            IReadOnlyList<OpenStoreState> activeOpenStores = openStores ?? GetSpawnableOpenStores();
            return Math.Max(1, activeOpenStores.Sum(store =>
                Math.Max(1, ResolveCustomerBehavior(store.LocationName).MaxActiveCustomers) +
                services.Employees.GetGuideCustomerCapacityBonus(store.LocationName)));
        }

        /// <summary>
        /// Stores a spawn-skip diagnostic on the traffic state, rewriting the text only when the
        /// reason or its values change, or once every 60 ticks.
        /// </summary>
        private void SetSpawnSkipReason(
            CustomerTrafficState traffic,
            CustomerSpawnSkipReason reason,
            int value1 = 0,
            int value2 = 0,
            int value3 = 0,
            float floatValue = 0f)
        {
            // The float is compared by its raw bits, so it can sit in the change check beside the
            // integers without float equality rules.
            int floatBits = BitConverter.SingleToInt32Bits(floatValue);
            bool changed = !ReferenceEquals(spawnSkipReasonOwner, traffic) ||
                           spawnSkipReasonKind != reason ||
                           spawnSkipReasonValue1 != value1 ||
                           spawnSkipReasonValue2 != value2 ||
                           spawnSkipReasonValue3 != value3 ||
                           spawnSkipReasonFloatBits != floatBits;
            // An unchanged reason is not rewritten until the refresh tick, so the text is not
            // rebuilt every tick. The Waiting text reads the live gap timer, which is not part of
            // this check, so it updates at most every 60 ticks.
            if (!changed && services.WorldSimulationClock.Tick < nextSpawnSkipReasonRefreshTick)
                return;

            spawnSkipReasonOwner = traffic;
            spawnSkipReasonKind = reason;
            spawnSkipReasonValue1 = value1;
            spawnSkipReasonValue2 = value2;
            spawnSkipReasonValue3 = value3;
            spawnSkipReasonFloatBits = floatBits;
            nextSpawnSkipReasonRefreshTick = services.WorldSimulationClock.Tick + 60;

            // Only DailyPlan, Capacity, Waiting and EffectiveCapacity include values in the text.
            // Waiting shows the traffic state's own gap timer against floatValue.
            traffic.LastSpawnSkipReason = reason switch
            {
                CustomerSpawnSkipReason.None => "",
                CustomerSpawnSkipReason.StoreClosed => "store-closed",
                CustomerSpawnSkipReason.AutoSpawnPaused => "auto-spawn-paused",
                CustomerSpawnSkipReason.EffectSuppressed => "effect-suppressed",
                CustomerSpawnSkipReason.StaffBreak => "staff-break",
                CustomerSpawnSkipReason.DailyPlan => $"daily-plan generated={value1} planned={value2}",
                CustomerSpawnSkipReason.Capacity => $"capacity active={value1} max={value2}",
                CustomerSpawnSkipReason.Waiting => $"waiting gap={traffic.SpawnGapTimerSeconds:0.00}/{floatValue:0.00}",
                CustomerSpawnSkipReason.NoEligibleNpc => "no-eligible-npc",
                CustomerSpawnSkipReason.EffectiveCapacity => $"effective-capacity active={value1} max={value2} eligible={value3}",
                CustomerSpawnSkipReason.SourcePrewarm => "source-prewarm",
                CustomerSpawnSkipReason.SpawnFailed => "spawn-failed",
                _ => ""
            };
        }

        /// <summary>
        /// Uses the progression scope of the current viewer.
        /// </summary>
        public void StartCustomerTrafficDay()
        {
            StartCustomerTrafficDay(services.ProgressScopes.GetForViewer());
        }

        private void StartCustomerTrafficDay(ProgressionState data)
        {
            int currentDay = Game1.Date.TotalDays;
            data.CustomerTraffic ??= new CustomerTrafficState();
            CustomerTrafficState state = data.CustomerTraffic;
            // Repeated calls on the same day return here, so the samples already collected today
            // are kept.
            if (state.Day == currentDay)
                return;

            // Rounded mean of today's samples. Example: a total of 250 over 3 samples gives 83.33,
            // which rounds to 83. With no samples, the stored previous average is reused.
            int previousAverage = state.TrafficSampleCount > 0
                ? (int)Math.Round(state.TrafficSampleTotal / (float)Math.Max(1, state.TrafficSampleCount))
                : state.PreviousDayAverageTraffic;
            // Only a state that has already recorded a non-negative day updates the carried
            // average. The value is clamped between 0 and SourceRouteVerySlowWarningMs.
            if (state.Day >= 0 && state.Day != currentDay)
                state.PreviousDayAverageTraffic = Math.Clamp(previousAverage, 0, SourceRouteVerySlowWarningMs);
            // Replaces the whole state object, so samples, scores, bonuses and the gap timer all
            // start fresh. Only the previous average and a bonus scheduled for exactly today carry
            // over.
            data.CustomerTraffic = new CustomerTrafficState
            {
                Day = currentDay,
                PreviousDayAverageTraffic = state.PreviousDayAverageTraffic,
                FutureTrafficBonus = data.ScheduledTrafficBonusDay == currentDay
                    ? Math.Clamp(data.ScheduledTrafficBonusAmount, 0, SourceRouteVerySlowWarningMs)
                    : 0
            };

            // A scheduled bonus is cleared once its day is reached. A schedule whose day has
            // already passed is dropped without ever being applied.
            if (data.ScheduledTrafficBonusDay <= currentDay)
            {
                data.ScheduledTrafficBonusDay = -1;
                data.ScheduledTrafficBonusAmount = 0;
            }

            services.Monitor.Log(
                $"COS customer traffic day initialized: day={currentDay}, previousTraffic={state.PreviousDayAverageTraffic}",
                LogLevel.Trace);
        }

        public void FinishCustomerTrafficDay()
        {
            // Distinct stops a progression shared by several scopes from being averaged twice.
            foreach (ProgressionState data in GetActiveTrafficScopes().Select(scope => scope.Progress).Distinct())
            {
                // A missing traffic state falls back to a throwaway object, so nothing is written
                // back for that scope.
                CustomerTrafficState state = data.CustomerTraffic ?? new CustomerTrafficState();
                if (state.TrafficSampleCount > 0)
                    state.PreviousDayAverageTraffic = Math.Clamp((int)Math.Round(state.TrafficSampleTotal / (float)Math.Max(1, state.TrafficSampleCount)), 0, SourceRouteVerySlowWarningMs);
            }
            // These resets act on the save-level traffic state, not on the per-scope states
            // updated above.
            services.Save.Current.CustomerTraffic.SpawnGapTimerSeconds = 0f;
            services.Save.Current.CustomerTraffic.LastSpawnSkipReason = "";
        }

        public CheckoutRun? GetNextQueuedRun()
        {
            // Returns the first pending checkout in list order, or null when none are queued.
            return services.Save.Current.PendingCheckouts.FirstOrDefault();
        }

        /// <summary>
        /// Customers who have not queued at the register (tick below 0) sort last. Ties are broken
        /// by Id, ignoring case. Example: ticks 120, -1 and 80 give the customer at 80 first.
        /// </summary>
        private MirrorCustomerState? GetFirstCustomer()
        {
            return services.Save.Current.MirrorCustomers
                .OrderBy(customer => customer.QueuedAtRegisterTick < 0 ? int.MaxValue : customer.QueuedAtRegisterTick)
                .ThenBy(customer => customer.Id, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault();
        }

        /// <summary>
        /// A blank name gives 0. Only the listed in-store phases are counted, and location names
        /// are matched ignoring case.
        /// </summary>
        public int CountCustomersInStore(string locationName)
        {
            if (string.IsNullOrWhiteSpace(locationName))
                return 0;

            return services.Save.Current.MirrorCustomers.Count(customer =>
                customer.LocationName.Equals(locationName, StringComparison.OrdinalIgnoreCase) &&
                customer.Phase is MirrorCustomerPhase.Wandering
                    or MirrorCustomerPhase.InspectingShelf
                    or MirrorCustomerPhase.WaitingForCheckout
                    or MirrorCustomerPhase.WalkingToRegister
                    or MirrorCustomerPhase.WalkingToShelf
                    or MirrorCustomerPhase.LeavingStore);
        }

        /// <summary>
        /// Drops stores whose location is blank or can no longer host a store, then syncs the
        /// save's IsStoreOpen and NextCustomerTime with what remains.
        /// </summary>
        private IReadOnlyList<OpenStoreState> GetSpawnableOpenStores()
        {
            SaveData data = services.Save.Current;
            if (data.OpenStores.Count == 0)
            {
                data.IsStoreOpen = false;
                data.NextCustomerTime = 0;
                return Array.Empty<OpenStoreState>();
            }

            data.OpenStores.RemoveAll(openStore =>
                string.IsNullOrWhiteSpace(openStore.LocationName) ||
                !services.Store.CanOpenStoreInLocation(openStore.LocationName));
            data.IsStoreOpen = data.OpenStores.Count > 0;
            // NextCustomerTime mirrors the store's own timer only when exactly one store is open;
            // with several it is 0.
            data.NextCustomerTime = data.OpenStores.Count == 1 ? data.OpenStores[0].NextCustomerTime : 0;
            return data.OpenStores;
        }

        /// <summary>
        /// Stores whose staff are on break are excluded before the rotation pick.
        /// </summary>
        private OpenStoreState? PickOpenStoreForSpawn()
        {
            List<OpenStoreState> openStores = GetSpawnableOpenStores()
                .Where(store => !IsStorePausedForStaffBreak(store))
                .ToList();
            return PickOpenStoreForSpawn(openStores);
        }

        /// <summary>
        /// Groups stores by branch owner; under shared progression every store falls under owner 0.
        /// Within an owner, stores are ordered by branch number, with unknown branches last, then
        /// by name.
        /// </summary>
        private OpenStoreState? PickOpenStoreForSpawn(IReadOnlyList<OpenStoreState> openStores)
        {
            if (openStores.Count == 0)
                return null;

            SaveData data = services.Save.Current;
            List<(long OwnerId, List<OpenStoreState> Stores)> eligibleOwners = openStores
                .GroupBy(store => services.ProgressScopes.UsesSharedProgression
                    ? 0L
                    : services.ProgressScopes.GetBranchOwnerPlayerId(store.LocationName))
                .OrderBy(group => group.Key)
                .Select(group => (group.Key, group.OrderBy(store => data.StoreBranches.FirstOrDefault(branch => branch.LocationName.Equals(store.LocationName, StringComparison.OrdinalIgnoreCase))?.BranchNumber ?? int.MaxValue).ThenBy(store => store.LocationName, StringComparer.OrdinalIgnoreCase).ToList()))
                .ToList();
            // This check can only pass after grouping a non-empty list, so it is a guard rather
            // than an expected case.
            if (eligibleOwners.Count == 0)
                return null;

            // Masking with int.MaxValue clears the sign bit so a negative counter still gives a
            // valid index. Example: -3 becomes 2147483645, and modulo 2 owners picks index 1.
            int ownerRotationIndex = (data.NextCustomerOwnerRotationIndex & int.MaxValue) % eligibleOwners.Count;
            (long ownerId, List<OpenStoreState> eligibleStores) = eligibleOwners[ownerRotationIndex];
            CustomerBranchRotationState? rotation = data.CustomerBranchRotations.FirstOrDefault(state => state.OwnerPlayerId == ownerId);
            // The owner's branch counter defaults to 0 when that owner has no rotation record yet.
            int eligibleRotationIndex = ((rotation?.NextBranchIndex ?? 0) & int.MaxValue) % eligibleStores.Count;
            return eligibleStores[eligibleRotationIndex];
        }

        /// <summary>
        /// Recomputes the pick from the same filtered list and returns without changes if the given
        /// location is not what would be picked now. Calling it a second time for the same store
        /// after a commit usually does nothing, because the pick has moved on.
        /// </summary>
        private void CommitCustomerStoreRotation(string locationName)
        {
            List<OpenStoreState> eligibleStores = GetSpawnableOpenStores()
                .Where(store => !IsStorePausedForStaffBreak(store))
                .ToList();
            OpenStoreState? pickedStore = PickOpenStoreForSpawn(eligibleStores);
            if (pickedStore == null || !pickedStore.LocationName.Equals(locationName, StringComparison.OrdinalIgnoreCase))
                return;

            SaveData data = services.Save.Current;
            long pickedOwner = services.ProgressScopes.UsesSharedProgression
                ? 0L
                : services.ProgressScopes.GetBranchOwnerPlayerId(locationName);
            int ownerCount = eligibleStores
                .Select(store => services.ProgressScopes.UsesSharedProgression ? 0L : services.ProgressScopes.GetBranchOwnerPlayerId(store.LocationName))
                .Distinct()
                .Count();
            // Advances the owner counter modulo the current owner count. Example: with 3 owners,
            // index 2 wraps to 0.
            data.NextCustomerOwnerRotationIndex = ownerCount <= 0 ? 0 : (data.NextCustomerOwnerRotationIndex + 1) % ownerCount;
            CustomerBranchRotationState? rotation = data.CustomerBranchRotations.FirstOrDefault(state => state.OwnerPlayerId == pickedOwner);
            if (rotation == null)
            {
                // Rotation records are created lazily, the first time an owner's branch is
                // committed.
                rotation = new CustomerBranchRotationState { OwnerPlayerId = pickedOwner };
                data.CustomerBranchRotations.Add(rotation);
            }
            // Counts only the picked owner's eligible stores, so the branch counter wraps within
            // that owner's branches.
            int branchCount = eligibleStores.Count(store => (services.ProgressScopes.UsesSharedProgression ? 0L : services.ProgressScopes.GetBranchOwnerPlayerId(store.LocationName)) == pickedOwner);
            rotation.NextBranchIndex = branchCount <= 0 ? 0 : (rotation.NextBranchIndex + 1) % branchCount;
        }

        private bool IsStorePausedForStaffBreak(OpenStoreState store)
        {
            // Both the global break window and a break active in that store's location are
            // required to pause it.
            return IsStaffBreakTime() && services.Employees.IsStaffBreakActiveInLocation(store.LocationName);
        }

        private CustomerTrafficRulesDef ResolveTrafficRules()
        {
            // The "default" entry is preferred. Otherwise the first entry the dictionary yields is
            // used, and if there are none, a new rules object.
            if (services.Data.CustomerTrafficRules.TryGetValue("default", out CustomerTrafficRulesDef? rules))
                return rules;

            return services.Data.CustomerTrafficRules.Values.FirstOrDefault() ?? new CustomerTrafficRulesDef();
        }

        private static int GetCustomerPurchaseLimit(MirrorCustomerState customer)
        {
            // A limit of 0 or below still allows one purchase.
            return Math.Max(1, customer.VisitPurchaseLimit);
        }

        private CustomerTrafficStageDef UpdateCurrentTrafficScore(int timeOfDay, bool sample)
        {
            // The owner id falls back from the local player to the master player, then to 0.
            long ownerPlayerId = Game1.player?.UniqueMultiplayerID ?? Game1.MasterPlayer?.UniqueMultiplayerID ?? 0L;
            IReadOnlyList<string> trafficLocationNames = GetTrafficLocationsForOwner(ownerPlayerId);
            return UpdateCurrentTrafficScore(timeOfDay, sample, services.ProgressScopes.GetForViewer(), ownerPlayerId, trafficLocationNames);
        }

        private CustomerTrafficStageDef UpdateCurrentTrafficScore(int timeOfDay, bool sample, ProgressionState progression, long ownerPlayerId, IReadOnlyList<string> locationNames)
        {
            CustomerTrafficRulesDef rules = ResolveTrafficRules();
            // Makes sure the day has started first, so a new day's reset happens before this score
            // is read or sampled.
            StartCustomerTrafficDay(progression);
            CustomerTrafficState state = progression.CustomerTraffic;

            int stableRandom = GetStableTrafficRandom(timeOfDay, rules);
            int outdoorScore = GetTimeTrafficScore(timeOfDay, rules) +
                               GetDateTrafficScore(rules) +
                               GetWeatherTrafficScore(rules) +
                               stableRandom;
            // The outdoor part is clamped on its own before the bonuses are added.
            outdoorScore = Math.Clamp(outdoorScore, rules.OutdoorScoreMin, rules.OutdoorScoreMax);

            (int posterBonus, int effectBonus) = locationNames.Count == 0
                ? services.Effects.GetCustomerTrafficBonus()
                : services.Effects.GetCustomerTrafficBonus(locationNames);
            List<ShelfTrafficBreakdownState> shelfTrafficBreakdown = BuildShelfTrafficBreakdown(ownerPlayerId);
            int shelfBonus = CalculateShelfTrafficBonus(shelfTrafficBreakdown);
            // Example: outdoor 40, shelf 10, poster 5 and 0 for every other bonus give 55, which
            // is then clamped between FinalScoreMin and FinalScoreMax.
            int finalScore = Math.Clamp(
                outdoorScore + shelfBonus + posterBonus + effectBonus + state.FutureTrafficBonus + state.CompletedOrderTrafficBonus + services.Promotions.GetTrafficBonus(),
                rules.FinalScoreMin,
                rules.FinalScoreMax);

            state.OutdoorScore = outdoorScore;
            state.ShelfTrafficBonus = shelfBonus;
            state.PosterTrafficBonus = posterBonus;
            state.EffectTrafficBonus = effectBonus;
            state.FinalScore = finalScore;

            // Only sampled calls feed the day's average. Max(0, …) keeps a negative stored total
            // or count from skewing it.
            if (sample)
            {
                state.TrafficSampleTotal = Math.Max(0, state.TrafficSampleTotal) + finalScore;
                state.TrafficSampleCount = Math.Max(0, state.TrafficSampleCount) + 1;
            }

            return ResolveTrafficStage(rules, finalScore);
        }

        private CustomerTrafficStageDef GetRealtimeTrafficStage(int timeOfDay)
        {
            int currentTick = services.WorldSimulationClock.Tick;
            // Refreshes at most once every 60 ticks; between refreshes the cached stage is
            // returned unchanged.
            if (nextTrafficRealtimeRefreshTick <= currentTick)
            {
                List<(long OwnerId, IReadOnlyList<string> Locations, ProgressionState Progression)> scopes = GetActiveTrafficScopes();
                var evaluated = scopes.Select(scope =>
                {
                    // Realtime evaluation never samples, so it does not affect the daily average.
                    CustomerTrafficStageDef stage = UpdateCurrentTrafficScore(timeOfDay, false, scope.Progression, scope.OwnerId, scope.Locations);
                    return (Stage: stage, scope.Progression.CustomerTraffic.FinalScore);
                }).ToList();
                // The scope with the highest final score decides the stage.
                var selected = evaluated.OrderByDescending(entry => entry.FinalScore).FirstOrDefault();
                // With no active scopes the default tuple has a null stage, so the stage for a
                // score of 0 is used and the cached score becomes 0.
                cachedTrafficStage = selected.Stage ?? ResolveTrafficStage(ResolveTrafficRules(), 0);
                cachedTrafficStageScore = selected.FinalScore;
                // Mirrors the chosen score into the save-level traffic state.
                services.Save.Current.CustomerTraffic.FinalScore = selected.FinalScore;
                nextTrafficRealtimeRefreshTick = currentTick + 60;
            }
            return cachedTrafficStage;
        }

        public CustomerTrafficUiSnapshot GetCustomerTrafficUiSnapshot()
        {
            // The components are recomputed here for display, and the viewer's state is refreshed
            // without sampling.
            StartCustomerTrafficDay();

            CustomerTrafficRulesDef rules = ResolveTrafficRules();
            int timeScore = GetTimeTrafficScore(Game1.timeOfDay, rules);
            int dateScore = GetDateTrafficScore(rules);
            int weatherScore = GetWeatherTrafficScore(rules);
            int stableRandom = GetStableTrafficRandom(Game1.timeOfDay, rules);
            long ownerPlayerId = Game1.player?.UniqueMultiplayerID ?? Game1.MasterPlayer?.UniqueMultiplayerID ?? 0L;
            ProgressionState data = services.ProgressScopes.GetForViewer();
            UpdateCurrentTrafficScore(Game1.timeOfDay, false, data, ownerPlayerId, GetTrafficLocationsForOwner(ownerPlayerId));
            CustomerTrafficState state = data.CustomerTraffic;
            // The shelf line uses this fresh breakdown and recomputes its amount from it, rather
            // than reading the stored ShelfTrafficBonus.
            List<ShelfTrafficBreakdownState> shelfTraffic = BuildShelfTrafficBreakdown(ownerPlayerId);

            return new CustomerTrafficUiSnapshot
            {
                Traffic = state,
                ShelfTraffic = shelfTraffic,
                Sources = new List<CustomerTrafficSourceLineState>(6)
                {
                new CustomerTrafficSourceLineState
                {
                    // Each of the six lines pairs a localized name with its amount and a localized
                    // detail text filled with that source's values.
                    Name = I18n.Get("shop_ledger.traffic.source.outdoor"),
                    Amount = state.OutdoorScore,
                    Detail = I18n.Get(
                        "shop_ledger.traffic.detail.outdoor",
                        new
                        {
                            timeScore,
                            dateScore,
                            weatherScore,
                            stableRandom,
                            outdoorScore = state.OutdoorScore
                        })
                },
                new CustomerTrafficSourceLineState
                {
                    Name = I18n.Get("shop_ledger.traffic.source.shelf"),
                    Amount = CalculateShelfTrafficBonus(shelfTraffic),
                    Detail = FormatShelfTrafficDetail(shelfTraffic)
                },
                new CustomerTrafficSourceLineState
                {
                    Name = I18n.Get("shop_ledger.traffic.source.poster"),
                    Amount = state.PosterTrafficBonus,
                    Detail = I18n.Get("shop_ledger.traffic.detail.poster", new { bonus = state.PosterTrafficBonus })
                },
                new CustomerTrafficSourceLineState
                {
                    Name = I18n.Get("shop_ledger.traffic.source.effect"),
                    Amount = state.EffectTrafficBonus,
                    Detail = I18n.Get("shop_ledger.traffic.detail.effect", new { bonus = state.EffectTrafficBonus })
                },
                new CustomerTrafficSourceLineState
                {
                    Name = I18n.Get("shop_ledger.traffic.source.future"),
                    Amount = state.FutureTrafficBonus,
                    Detail = I18n.Get("shop_ledger.traffic.detail.future", new { bonus = state.FutureTrafficBonus })
                },
                new CustomerTrafficSourceLineState
                {
                    Name = I18n.Get("shop_ledger.traffic.source.completed_orders"),
                    Amount = state.CompletedOrderTrafficBonus,
                    Detail = I18n.Get(
                        "shop_ledger.traffic.detail.completed_orders",
                        new { bonus = state.CompletedOrderTrafficBonus })
                }
                }
            };
        }

        /// <summary>
        /// Times are in the game's HHMM format and bands are chosen by the first upper bound that
        /// is not yet reached. Example: 1330 falls in the noon band, and 2400 or later gives
        /// NearClosing.
        /// </summary>
        private int GetTimeTrafficScore(int timeOfDay, CustomerTrafficRulesDef rules)
        {
            if (timeOfDay < 900)
                return rules.TimeTraffic.Opening;
            if (timeOfDay < 1200)
                return rules.TimeTraffic.Morning;
            if (timeOfDay < 1400)
                return rules.TimeTraffic.Noon;
            if (timeOfDay < 1700)
                return rules.TimeTraffic.Afternoon;
            if (timeOfDay < 2000)
                return rules.TimeTraffic.EveningPeak;
            if (timeOfDay < 2400)
                return rules.TimeTraffic.Night;

            return rules.TimeTraffic.NearClosing;
        }
    }
}
