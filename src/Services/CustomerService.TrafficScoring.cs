/*
 * Works out the customer-traffic inputs for the current moment, and the per-shelf traffic bonuses
 * with the text that shows them. A date score comes from festivals and weekends, and a weather
 * score from the current weather. A random term is repeatable for the same game, day and time. A
 * score is then mapped to a traffic stage. Shelf bonuses come from counting distinct stocked items
 * or categories per shelf under the configured rules, and only shelves in open store locations
 * count toward the total. The HUD text per shelf is cached and rebuilt only when a composite key
 * of store, location, rule, visibility and language state changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommercializationOfStardewValley.Models;
using Microsoft.Xna.Framework;
using StardewValley;
namespace CommercializationOfStardewValley.Services {
    public sealed partial class CustomerService {
        /// <summary>
        /// Festival day beats festival eve, and both beat the weekday or weekend split, so the
        /// first matching check decides the score.
        /// </summary>
        private int GetDateTrafficScore(CustomerTrafficRulesDef rules) {
            var season = GetCurrentSeasonEnum();
            bool isFestival = Utility.isFestivalDay(Game1.dayOfMonth, season);
            if (isFestival) return rules.DateTraffic.FestivalDay;

            bool isFestivalEve = Utility.isFestivalDay(Game1.dayOfMonth + 1, season);
            if (isFestivalEve) return rules.DateTraffic.FestivalEve;

            // The last two days of every seven-day week count as the weekend.
            int day = ((Game1.dayOfMonth - 1) % 7) + 1;
            return day >= 6 ? rules.DateTraffic.Weekend : rules.DateTraffic.Weekday;
        }
        /// <summary>
        /// A null or unrecognised season name falls back to spring, so the festival lookups always
        /// get a value.
        /// </summary>
        private static Season GetCurrentSeasonEnum() => (Game1.currentSeason ?? "").ToLowerInvariant() switch {
            "spring" => Season.Spring,
            "summer" => Season.Summer,
            "fall" => Season.Fall,
            "winter" => Season.Winter,
            _ => Season.Spring
        };

        /// <summary>
        /// The checks run in priority order. Green rain wins over everything, and storms are tested
        /// before plain rain, so a stormy day scores as Storm rather than Rain.
        /// </summary>
        private int GetWeatherTrafficScore(CustomerTrafficRulesDef rules) {
            if (Game1.isGreenRain) return rules.WeatherTraffic.SpecialBad;
            if (Game1.weatherIcon == 1) return rules.WeatherTraffic.SpecialGood;
            if (Game1.isLightning) return rules.WeatherTraffic.Storm;
            if (Game1.isRaining) return rules.WeatherTraffic.Rain;
            if (Game1.isSnowing) return rules.WeatherTraffic.Snow;
            if (Game1.isDebrisWeather) return rules.WeatherTraffic.Cloudy;
            return rules.WeatherTraffic.Sunny;
        }

        /// <summary>
        /// Seeding from the game id, the day count and the time means repeated calls at the same
        /// moment in the same save return the same value, instead of jittering from call to call.
        /// </summary>
        private int GetStableTrafficRandom(int timeOfDay, CustomerTrafficRulesDef rules) {
            // A degenerate range such as min 5 and max 5, or max below min, returns the minimum
            // without drawing.
            if (rules.RandomMax <= rules.RandomMin) return rules.RandomMin;
            // unchecked lets the seed multiplications wrap around instead of throwing on overflow.
            unchecked {
                int seed = (int)Game1.uniqueIDForThisGame;
                seed = seed * 397 ^ Game1.Date.TotalDays;
                seed = seed * 397 ^ timeOfDay;
                // The upper bound of Next is exclusive, hence +1. A range of -2 to 3 yields values
                // from -2 to 3 inclusive.
                return new Random(seed).Next(rules.RandomMin, rules.RandomMax + 1);
            }
        }

        /// <summary>
        /// When stage ranges overlap, the matching stage with the highest MinScore wins. With
        /// stages 0–50 and 40–100, a score of 45 resolves to the 40–100 stage.
        /// </summary>
        private CustomerTrafficStageDef ResolveTrafficStage(CustomerTrafficRulesDef rules, int finalScore) {
            var stage = rules.Stages
                .Where(stage => finalScore >= stage.MinScore && finalScore <= stage.MaxScore)
                .OrderByDescending(stage => stage.MinScore)
                .FirstOrDefault();
            if (stage != null) return stage;

            // A score outside every range falls back to the stage with the lowest MinScore. If no
            // stages are configured at all, a built-in default stage is returned.
            return rules.Stages.OrderBy(stage => stage.MinScore).FirstOrDefault()
                ?? new CustomerTrafficStageDef {
                    MinScore = 0,
                    MaxScore = SourceRouteVerySlowWarningMs,
                    MaxActiveCustomers = 3,
                    SpawnGapSeconds = 5
                };
        }

        /// <summary>
        /// Excluded entries are ignored and negative bonuses count as zero before the sum is
        /// clamped, so shelves can only raise traffic.
        /// </summary>
        private int CalculateShelfTrafficBonus(IEnumerable<ShelfTrafficBreakdownState> breakdown) {
            return Math.Clamp(breakdown.Where(entry => entry.Included).Sum(entry => Math.Max(0, entry.Bonus)), 0, SourceRouteVerySlowWarningMs);
        }

        /// <summary>
        /// Shelves with no breakdown entries get an empty string.
        /// </summary>
        public string GetShelfTrafficHudText(ShelfState shelf) {
            var cacheKey = GetShelfTrafficHudCacheKey();
            // The cache is rebuilt lazily, only when the freshly computed key differs from the one
            // stored at the last rebuild.
            if (shelfTrafficHudCacheKey == null || shelfTrafficHudCacheKey.Value != cacheKey) RebuildShelfTrafficHudTextCache(cacheKey);
            return shelfTrafficHudTextCache.GetValueOrDefault(shelf.InstanceId, "");
        }

        /// <summary>
        /// The breakdown is built for the local player's scope, as chosen by the parameterless
        /// overload. When stats are hidden, every shelf with entries gets the same locked text
        /// instead of its numbers.
        /// </summary>
        private void RebuildShelfTrafficHudTextCache(ShelfTrafficHudCacheKey cacheKey) {
            shelfTrafficHudTextCache.Clear();
            var breakdown = BuildShelfTrafficBreakdown();
            foreach (var group in breakdown.GroupBy(entry => entry.ShelfInstanceId, StringComparer.OrdinalIgnoreCase))
                shelfTrafficHudTextCache[group.Key] = cacheKey.StatsVisible ? FormatShelfTrafficHudText(group) : I18n.Get("shelf.traffic.locked");
            // The key is stored only after the dictionary is filled, so a throw part-way leaves
            // the old key mismatched and forces another rebuild.
            shelfTrafficHudCacheKey = cacheKey;
        }

        /// <summary>
        /// Each entry becomes one segment, and segments are joined by two spaces. Excluded entries
        /// keep their rule text but are wrapped with the reason they do not count.
        /// </summary>
        private string FormatShelfTrafficHudText(IEnumerable<ShelfTrafficBreakdownState> breakdown) {
            return string.Join("  ", breakdown.Select(entry => {
                string rule = entry.RuleType.Equals("distinct_stock_items", StringComparison.OrdinalIgnoreCase)
                    ? I18n.Get("shelf.traffic.distinct_items", new { count = entry.Count, bonus = entry.BonusPerUnit, total = entry.Bonus })
                    : I18n.Get("shelf.traffic.distinct_categories", new { count = entry.Count, bonus = entry.BonusPerUnit, total = entry.Bonus });
                return entry.Included ? rule : I18n.Get("shelf.traffic.excluded", new { rule, reason = GetShelfTrafficExclusionText(entry.ExclusionReason) });
            }));
        }

        /// <summary>
        /// The open-locations fingerprint is recomputed at most once per simulation tick. Within a
        /// tick the stored value is reused, so calling this every frame stays cheap.
        /// </summary>
        private ShelfTrafficHudCacheKey GetShelfTrafficHudCacheKey() {
            if (shelfTrafficOpenLocationsFingerprintTick != services.WorldSimulationClock.Tick) {
                shelfTrafficOpenLocationsFingerprintTick = services.WorldSimulationClock.Tick;
                shelfTrafficOpenLocationsFingerprint = 14695981039346656037ul;
                // Location names are mixed in the order the stores are enumerated, so the same set
                // in a different order gives a different fingerprint and triggers a rebuild.
                foreach (var store in GetSpawnableOpenStores()) {
                    if (!string.IsNullOrWhiteSpace(store.LocationName)) AddFingerprintString(ref shelfTrafficOpenLocationsFingerprint, store.LocationName);
                }
            }
            return new ShelfTrafficHudCacheKey(
                services.ShopSimulation.StoreIndex.Version,
                shelfTrafficOpenLocationsFingerprint,
                services.ProgressScopes.GetForViewer().ShopLedgerMarketStatsVisible,
                GetShelfTrafficRulesFingerprint(),
                (int)LocalizedContentManager.CurrentLanguageCode);
        }

        /// <summary>
        /// Picks the rule set the same way BuildShelfTrafficBreakdown does, so a change to the
        /// rules in use changes the fingerprint.
        /// </summary>
        private ulong GetShelfTrafficRulesFingerprint() {
            var rules = services.Data.ShelfTrafficRules.TryGetValue("default", out var configuredRules)
                ? configuredRules
                : services.Data.ShelfTrafficRules.Values.FirstOrDefault() ?? new ShelfTrafficRulesDef();
            ulong fingerprint = 14695981039346656037ul;
            AddFingerprintString(ref fingerprint, rules.Id);
            foreach (var rule in rules.Rules) {
                AddFingerprintString(ref fingerprint, rule.Id);
                AddFingerprintString(ref fingerprint, rule.ShelfDefId);
                AddFingerprintString(ref fingerprint, rule.RuleType);
                AddFingerprintInt(ref fingerprint, rule.BonusPerDistinctCategory);
                AddFingerprintInt(ref fingerprint, rule.BonusPerDistinctItem);
                AddFingerprintInt(ref fingerprint, rule.MaxBonus);
            }
            return fingerprint;
        }

        /// <summary>
        /// Characters are upper-cased before mixing, so names differing only in case hash alike. A
        /// null value hashes like an empty string.
        /// </summary>
        private static void AddFingerprintString(ref ulong fingerprint, string value) {
            var text = value ?? "";
            for (int index = 0; index < text.Length; ++index) {
                var c = text[index];
                fingerprint ^= char.ToUpperInvariant(c);
                fingerprint *= 1099511628211ul;
            }
            // The trailing separator byte keeps adjacent strings apart, so "ab" followed by "c"
            // mixes differently from "a" followed by "bc".
            fingerprint ^= 0xff;
            fingerprint *= 1099511628211ul;
        }

        private static void AddFingerprintInt(ref ulong fingerprint, int value) {
            // The cast to uint keeps the value's bits, so negative ints mix in without a sign
            // extension.
            fingerprint ^= unchecked((uint)value);
            fingerprint *= 1099511628211ul;
        }

        /// <summary>
        /// The total counts only included entries and is clamped. The excluded figure is an
        /// unclamped sum of the other entries' non-negative bonuses.
        /// </summary>
        private string FormatShelfTrafficDetail(IReadOnlyList<ShelfTrafficBreakdownState> breakdown) {
            int total = CalculateShelfTrafficBonus(breakdown);
            int excludedBonus = breakdown.Where(entry => !entry.Included).Sum(entry => Math.Max(0, entry.Bonus));
            // At most five lines are shown, included entries first and then the largest bonuses.
            var lines = breakdown.OrderByDescending(entry => entry.Included).ThenByDescending(entry => entry.Bonus).Take(5)
                .Select(entry => I18n.Get("shop_ledger.traffic.detail.shelf_line", new {
                    label = entry.ShelfDefId,
                    score = entry.Bonus,
                    status = entry.Included ? I18n.Get("shop_ledger.traffic.detail.included") : GetShelfTrafficExclusionText(entry.ExclusionReason)
                }));
            return I18n.Get("shop_ledger.traffic.detail.shelf", new {
                total,
                excluded = excludedBonus,
                lines = string.Join("\n", lines)
            });
        }

        /// <summary>
        /// Any reason other than the two known codes, including null, shows the generic unknown
        /// text.
        /// </summary>
        private string GetShelfTrafficExclusionText(string? reason) => reason switch {
            "not-open-location" => I18n.Get("traffic.exclude.not_open_location"),
            "no-open-store" => I18n.Get("traffic.exclude.no_open_store"),
            _ => I18n.Get("traffic.exclude.unknown")
        };

        /// <summary>
        /// Under shared progression every store groups under owner 0, which gives a single scope.
        /// Otherwise there is one scope per branch owner, each with its location names made
        /// distinct ignoring case.
        /// </summary>
        private List<(long OwnerPlayerId, IReadOnlyList<string> LocationNames, ProgressionState Progress)> GetActiveTrafficScopes() {
            var scopes = GetSpawnableOpenStores()
                .GroupBy(store => services.ProgressScopes.UsesSharedProgression ? 0 : services.ProgressScopes.GetBranchOwnerPlayerId(store.LocationName))
                .Select(group => (
                    group.Key,
                    (IReadOnlyList<string>)group.Select(store => store.LocationName).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
                    services.ProgressScopes.GetForPlayerId(group.Key)))
                .ToList();
            // With no open stores, one scope is still returned, for the local player (or the
            // master player, or 0). Callers therefore always receive at least one scope.
            if (scopes.Count == 0) {
                var ownerId = services.ProgressScopes.UsesSharedProgression
                    ? 0L
                    : (Game1.player?.UniqueMultiplayerID ?? Game1.MasterPlayer?.UniqueMultiplayerID ?? 0L);
                var locations = GetTrafficLocationsForOwner(ownerId);
                scopes.Add((ownerId, locations, services.ProgressScopes.GetForPlayerId(ownerId)));
            }
            return scopes;
        }

        private IReadOnlyList<string> GetTrafficLocationsForOwner(long ownerPlayerId) {
            return GetSpawnableOpenStores()
                .Where(store => services.ProgressScopes.UsesSharedProgression || services.ProgressScopes.GetBranchOwnerPlayerId(store.LocationName) == ownerPlayerId)
                .Select(store => store.LocationName)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        private List<ShelfTrafficBreakdownState> BuildShelfTrafficBreakdown() {
            long ownerPlayerId = services.ProgressScopes.UsesSharedProgression ? 0 : (Game1.player?.UniqueMultiplayerID ?? Game1.MasterPlayer?.UniqueMultiplayerID ?? 0);
            return BuildShelfTrafficBreakdown(ownerPlayerId);
        }

        /// <summary>
        /// Rules keyed "default" take precedence, then the first configured set, then an empty set,
        /// which yields no entries.
        /// </summary>
        private List<ShelfTrafficBreakdownState> BuildShelfTrafficBreakdown(long ownerPlayerId) {
            if (!services.Data.ShelfTrafficRules.TryGetValue("default", out var rules))
                rules = services.Data.ShelfTrafficRules.Values.FirstOrDefault() ?? new ShelfTrafficRulesDef();
            if (rules.Rules.Length == 0) return new List<ShelfTrafficBreakdownState>();
            // Only open stores in this owner's scope make shelves eligible. Blank location names
            // are dropped so they can never match a shelf.
            var openLocations = GetSpawnableOpenStores()
                .Where(store => services.ProgressScopes.UsesSharedProgression || services.ProgressScopes.GetBranchOwnerPlayerId(store.LocationName) == ownerPlayerId)
                .Select(store => store.LocationName)
                .Where(location => !string.IsNullOrWhiteSpace(location))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var breakdown = new List<ShelfTrafficBreakdownState>();
            foreach (var shelf in services.Save.Current.Shelves.Where(shelf => services.ProgressScopes.UsesSharedProgression || services.ProgressScopes.GetBranchOwnerPlayerId(shelf.LocationName) == ownerPlayerId)) {
                foreach (var rule in rules.Rules) {
                    // A rule with a blank ShelfDefId applies to every shelf. Otherwise it applies
                    // only to shelves of that definition, compared ignoring case.
                    if (!string.IsNullOrWhiteSpace(rule.ShelfDefId) && !rule.ShelfDefId.Equals(shelf.ShelfDefId, StringComparison.OrdinalIgnoreCase)) continue;
                    if (rule.RuleType.Equals("distinct_stock_categories", StringComparison.OrdinalIgnoreCase)) {
                        // Only batches with a positive quantity count, so emptied stock does not
                        // keep a category's bonus alive.
                        int count = services.Store.EnumerateShelfBatches(shelf).Where(entry => entry.Item1.Quantity > 0).Select(entry => entry.Item2.Category).Distinct().Count();
                        breakdown.Add(new ShelfTrafficBreakdownState {
                            ShelfInstanceId = shelf.InstanceId,
                            ShelfDefId = shelf.ShelfDefId,
                            LocationName = shelf.LocationName,
                            RuleId = rule.Id,
                            RuleType = rule.RuleType,
                            Count = count,
                            BonusPerUnit = rule.BonusPerDistinctCategory,
                            Bonus = Math.Min(rule.MaxBonus, count * rule.BonusPerDistinctCategory),
                            Included = openLocations.Contains(shelf.LocationName),
                            ExclusionReason = openLocations.Count == 0 ? "no-open-store" : "not-open-location"
                        });
                    } else if (rule.RuleType.Equals("distinct_stock_items", StringComparison.OrdinalIgnoreCase)) {
                        // Items are counted by id, ignoring case and skipping blank ids. Rule
                        // types other than the two handled here add no entry.
                        int count = services.Store.EnumerateShelfBatches(shelf).Where(entry => entry.Item1.Quantity > 0).Select(entry => entry.Item2.Id).Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.OrdinalIgnoreCase).Count();
                        breakdown.Add(new ShelfTrafficBreakdownState {
                            ShelfInstanceId = shelf.InstanceId,
                            ShelfDefId = shelf.ShelfDefId,
                            LocationName = shelf.LocationName,
                            RuleId = rule.Id,
                            RuleType = rule.RuleType,
                            Count = count,
                            BonusPerUnit = rule.BonusPerDistinctItem,
                            Bonus = Math.Min(rule.MaxBonus, count * rule.BonusPerDistinctItem),
                            Included = openLocations.Contains(shelf.LocationName),
                            ExclusionReason = openLocations.Count == 0 ? "no-open-store" : "not-open-location"
                        });
                    }
                }
            }
            return breakdown;
        }
    }
}
