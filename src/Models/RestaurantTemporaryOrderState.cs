/*
 * Mutable state objects for one restaurant customer order and for the pickup counter.
 * RestaurantOrderState tracks the order's queue and pickup placement, its patience, tasting and
 * settlement timers, and a list of RestaurantOrderDishState entries, each carrying its own
 * RestaurantPreparationFacts. The pickup counter is a list of slots, and a slot may hold a
 * RestaurantServedDishState with its own facts. Integer fields that default to -1 mean not
 * assigned or not started yet. RestaurantPreparationFacts.Clone gives each holder an independent
 * copy of its facts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;

namespace CommercializationOfStardewValley.Models
{
    public sealed class RestaurantOrderState
    {
        public bool IsActive { get; set; }
        public bool MenuRevealed { get; set; }
        public bool TimedOut { get; set; }
        public bool SettlementCommitted { get; set; }
        public string OrderCounterInstanceId { get; set; } = "";
        /// <summary>
        /// -1 means no queue position has been assigned; PickupSlotIndex and PickupRowIndex use the
        /// same sentinel for an unassigned pickup spot.
        /// </summary>
        public int OrderQueueIndex { get; set; } = -1;
        public long QueueSequence { get; set; }
        public Point OrderQueueTile { get; set; }
        public string PickupCounterInstanceId { get; set; } = "";
        public int PickupSlotIndex { get; set; } = -1;
        public int PickupRowIndex { get; set; } = -1;
        public Point PickupRouteTile { get; set; }
        public int PickupExactCenterX { get; set; }
        /// <summary>
        /// Patience starts with a budget of 2400 ticks, while the start and last-update ticks stay
        /// at -1 until the timer begins.
        /// </summary>
        public int PatienceRemainingTicks { get; set; } = 2400;
        public int PatienceStartedTick { get; set; } = -1;
        public int LastPatienceUpdateTick { get; set; } = -1;
        public string TastingDishId { get; set; } = "";
        /// <summary>
        /// The tasting and settlement timers also use -1 for not started, and SettlementTotal uses
        /// -1 for no total computed yet.
        /// </summary>
        public int TastingRemainingTicks { get; set; } = -1;
        public int LastTastingUpdateTick { get; set; } = -1;
        public int SettlementTotal { get; set; } = -1;
        public int SettlementRemainingTicks { get; set; } = -1;
        public int SettlementDurationTicks { get; set; }
        public int LastSettlementUpdateTick { get; set; } = -1;
        public string FailureReason { get; set; } = "";
        public List<RestaurantOrderDishState> Dishes { get; set; } = new();
        /// <summary>
        /// An order with no dishes is never complete, and one unserved dish is enough to make it
        /// incomplete; for example, two dishes with one served gives false.
        /// </summary>
        public bool IsComplete => Dishes.Count > 0 && Dishes.All(dish => dish.Served);
    }

    public sealed class RestaurantOrderDishState
    {
        /// <summary>
        /// Each new dish entry gets a new GUID in "N" format, which is 32 hex digits with no
        /// dashes.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string ItemId { get; set; } = "";
        public string QualifiedItemId { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string ItemIdentity { get; set; } = "";
        public string MenuShelfInstanceId { get; set; } = "";
        public string MenuBatchId { get; set; } = "";
        public ShelfStockBatchState MenuBatchSnapshot { get; set; } = new();
        public int UnitPrice { get; set; }
        public int MarketPrice { get; set; }
        public RestaurantPreparationFacts PreparationFacts { get; set; } = new();
        public bool Served { get; set; }
    }

    public sealed class RestaurantPreparationFacts
    {
        public int IngredientCount { get; set; }
        public int WashedIngredientCount { get; set; }
        public int ChoppedIngredientCount { get; set; }
        public string CookingOutcome { get; set; } = "Completed";
        public bool UsedCleanPlate { get; set; }
        public bool CorrectDish { get; set; }
        public int WaitingTicks { get; set; }
        /// <summary>
        /// Both flags are false when IngredientCount is 0, whatever the other counts are. The &gt;=
        /// test means a count above IngredientCount still passes; for example, 3 ingredients with 3
        /// washed gives true.
        /// </summary>
        public bool AllIngredientsWashed => IngredientCount > 0 && WashedIngredientCount >= IngredientCount;
        public bool AllIngredientsChopped => IngredientCount > 0 && ChoppedIngredientCount >= IngredientCount;

        /// <summary>
        /// Every copied member is a value type or a string, so the copy shares no mutable data with
        /// the source.
        /// </summary>
        public RestaurantPreparationFacts Clone()
        {
            return new RestaurantPreparationFacts
            {
                IngredientCount = IngredientCount,
                WashedIngredientCount = WashedIngredientCount,
                ChoppedIngredientCount = ChoppedIngredientCount,
                CookingOutcome = CookingOutcome,
                UsedCleanPlate = UsedCleanPlate,
                CorrectDish = CorrectDish,
                WaitingTicks = WaitingTicks
            };
        }
    }

    public sealed class RestaurantPickupCounterState
    {
        public const int CurrentVersion = 1;

        /// <summary>
        /// A new counter state is stamped with CurrentVersion, and a deserialized one keeps
        /// whatever Version it was stored with.
        /// </summary>
        public int Version { get; set; } = CurrentVersion;
        public List<RestaurantPickupSlotState> Slots { get; set; } = new();
    }

    public sealed class RestaurantPickupSlotState
    {
        /// <summary>
        /// HasPlate and Dish are stored separately, so a slot's plate flag does not depend on
        /// whether Dish is null.
        /// </summary>
        public bool HasPlate { get; set; }
        public RestaurantServedDishState? Dish { get; set; }
    }

    public sealed class RestaurantServedDishState
    {
        public string QualifiedItemId { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string ItemIdentity { get; set; } = "";
        public CommercializationOfStardewValley.Services.StorageBagVariantSnapshot Snapshot { get; set; } = new();
        public RestaurantPreparationFacts PreparationFacts { get; set; } = new();
    }
}
