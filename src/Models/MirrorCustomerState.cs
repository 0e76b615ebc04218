/*
 * Holds the mutable state of one mirror customer's visit as public get/set properties and no
 * methods, so any code holding a reference to an instance reads and changes the same values. The
 * properties cover several concerns: the real NPC's position and a return anchor, path and route
 * tracking, the chosen area, shelf and item, register queueing, purchase counters and cart,
 * claw-machine play, one-shot notification flags, and nested need, order, memory and review
 * objects. Collections and nested objects are created by their initializers, and several tick, day
 * and index fields start at -1 rather than 0.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace CommercializationOfStardewValley.Models
{
    /// <summary>
    /// mirror 客的访问状态。
    /// </summary>
    public sealed class MirrorCustomerState
    {
        /// <summary>
        /// Each new instance draws a fresh GUID formatted with "N", which gives 32 hex digits with
        /// no hyphens, so separately built states get distinct Ids unless one is assigned over.
        /// </summary>
        public string Id { get; set; } = System.Guid.NewGuid().ToString("N");
        public string DisplayName { get; set; } = "";
        public string RealNpcName { get; set; } = "";
        public string RealNpcLocationName { get; set; } = "";
        /// <summary>
        /// Point.Zero, the tile (0, 0), is the default for every Point property in this class, so a
        /// tile that was never set reads the same as an explicit (0, 0).
        /// </summary>
        public Point RealNpcTile { get; set; } = Point.Zero;
        public string ReturnAnchorLocationName { get; set; } = "";
        public Point ReturnAnchorTile { get; set; } = Point.Zero;
        public string ReturnAnchorReason { get; set; } = "";
        /// <summary>
        /// Held as a long, the same type as PlayerId in CosPlayerFacts and ClaimantPlayerId in
        /// CosReceiptClaimResult.
        /// </summary>
        public long TargetOwnerPlayerId { get; set; }
        public bool ContinueShoppingAfterStoreExit { get; set; }
        public bool RefreshOrderAtNextStore { get; set; }
        public bool SeafoodContinuationChainActive { get; set; }
        public int SeafoodContinuationStoresRemaining { get; set; }

        // ---- 路径 ----
        public string LocationName { get; set; } = "";
        /// <summary>
        /// A List rather than a set, so adding the same location name twice stores it twice, and
        /// insertion order is kept.
        /// </summary>
        public List<string> VisitedStoreLocationNames { get; set; } = new List<string>();
        public Point DoorTile { get; set; } = Point.Zero;
        public Point FarmEntryTile { get; set; } = Point.Zero;
        public Point StoreExteriorDoorTile { get; set; } = Point.Zero;
        public Point ReturnReleaseTile { get; set; } = Point.Zero;
        public bool ReturnReleaseIsStoreExit { get; set; }
        public Point ShelfTile { get; set; } = Point.Zero;
        public Point RegisterTile { get; set; } = Point.Zero;

        // ---- 目标选择 ----
        public string OrderAssignedLocationName { get; set; } = "";
        public string StoreExteriorLocationName { get; set; } = "";
        public string ReturnReleaseLocationName { get; set; } = "";

        /// <summary>选中的目标 CosStoreArea Id</summary>
        public string TargetAreaId { get; set; } = "";

        /// <summary>当前选择使用的采购 profile。</summary>
        public string DemandProfileId { get; set; } = "";
        public string DemandGroupId { get; set; } = "";
        public string TargetBatchId { get; set; } = "";

        /// <summary>选中的目标商品 ItemId</summary>
        public string TargetItemId { get; set; } = "";
        public string TargetShelfInstanceId { get; set; } = "";
        public Point TargetShelfStandTile { get; set; } = Point.Zero;
        public Point TargetShelfInteractTile { get; set; } = Point.Zero;
        public bool HasArrivedAtShelfStand { get; set; }

        // ---- 排队 ----
        public Point RegisterQueueTile { get; set; } = Point.Zero;

        /// <summary>当前占采购接口的坐标。</summary>
        public Point ReservedStandTile { get; set; } = Point.Zero;

        /// <summary>逐件采购进度</summary>
        public int CurrentDemandPurchaseCount { get; set; }

        public int ClawFailureCount { get; set; }

        // ---- 抓娃娃机 ----
        public int ClawPlayCount { get; set; }
        /// <summary>当前访问是否已尝试过抓娃娃机</summary>
        public bool TriedClawMachineAfterDemand { get; set; }
        /// <summary>正在走向抓娃娃机</summary>
        public bool ClawMachineVisitPending { get; set; }

        // ---- 进度通知去重 ----
        /// <summary>首次对外气泡防连发。</summary>
        public bool DemandSpeechShown { get; set; }

        /// <summary>
        /// 预览用的小票总额。
        /// </summary>
        public int ReceiptTotalPreview { get; set; }

        // ---- 内部相位 ----
        public MirrorCustomerPhase Phase { get; set; }

        /// <summary>
        /// Starts as the literal "default" rather than blank, while BehaviorSnapshot below holds a
        /// separately created CustomerBehaviorDef that this class does not keep in step with the
        /// id.
        /// </summary>
        public string BehaviorId { get; set; } = "default";
        public string RouteLocationName { get; set; } = "";
        public Point RouteTile { get; set; } = Point.Zero;
        /// <summary>
        /// Starts at -1 so a state that never recorded a tick differs from one stamped at tick 0;
        /// OffscreenRouteStartedTick, QueuedAtRegisterTick, ShelfArrivalTick and
        /// ExteriorWalkStartTick start the same way.
        /// </summary>
        public int RouteUpdatedTick { get; set; } = -1;
        public string PathPlanId { get; set; } = "";
        public string PathSegmentKind { get; set; } = "";
        public List<Point> PathNodes { get; set; } = new List<Point>();
        public int PathNodeIndex { get; set; }
        public int PathBlockedTicks { get; set; }
        public int PathReplanCount { get; set; }
        public string RouteIntent { get; set; } = "";
        public float LastRouteScore { get; set; }
        public int LastPathLength { get; set; }
        public bool OffscreenRouteActive { get; set; }
        public string OffscreenRouteLocationName { get; set; } = "";
        public string OffscreenRoutePhase { get; set; } = "";
        public Point OffscreenRouteStartTile { get; set; } = Point.Zero;
        public Point OffscreenRouteTargetTile { get; set; } = Point.Zero;
        public int OffscreenRouteStartedTick { get; set; } = -1;
        public int OffscreenRouteDurationTicks { get; set; }
        public int OffscreenRoutePathCount { get; set; }
        public int OffscreenRouteRetryCount { get; set; }
        public int OutdoorGreetingShownDay { get; set; } = -1;
        /// <summary>
        /// The objects created by initializers from here through RouteMemory are built fresh for
        /// each instance, so two customers share a Need, Order or Memory object only if one is
        /// assigned to both.
        /// </summary>
        public CustomerBehaviorDef BehaviorSnapshot { get; set; } = new CustomerBehaviorDef();
        public CustomerNeedState Need { get; set; } = new CustomerNeedState();
        public CustomerOrderState Order { get; set; } = new CustomerOrderState();
        public RestaurantOrderState RestaurantOrder { get; set; } = new RestaurantOrderState();
        /// <summary>
        /// Starts at -1, unlike PathNodeIndex above, which starts at 0.
        /// </summary>
        public int ProjectedOrderLineIndex { get; set; } = -1;
        public CustomerIntent CurrentIntent { get; set; }
        public CustomerMemory Memory { get; set; } = new CustomerMemory();
        public int Satisfaction { get; set; }
        public int LastTopItemScore { get; set; }
        public int TargetItemScore { get; set; }
        public int RejectionVisitCount { get; set; }
        public DecisionTrace DecisionTrace { get; set; } = new DecisionTrace();
        public CustomerRouteMemory RouteMemory { get; set; } = new CustomerRouteMemory();

        // ---- 路径 ----
        public string RegisterInstanceId { get; set; } = "";
        /// <summary>
        /// Starts at -1, so a fresh state holds no queue position that could be mistaken for
        /// position 0.
        /// </summary>
        public int RegisterQueueIndex { get; set; } = -1;
        public int QueuedAtRegisterTick { get; set; } = -1;

        /// <summary>
        /// Stored as a free string defaulting to "Purchase", not an enum, so any text is accepted.
        /// </summary>
        public string TargetVisitKind { get; set; } = "Purchase";
        /// <summary>
        /// This cap defaults to 2 and VisitPurchaseLimit defaults to 6. The class does not relate
        /// the two, so the code that reads them decides which one bounds a given count.
        /// </summary>
        public int MaxPurchaseCount { get; set; } = 2;

        /// <summary>
        /// Cart and CompletedPurchaseItems are independent lists of CustomerCartItem. Nothing in
        /// this class moves entries from one list to the other.
        /// </summary>
        public List<CustomerCartItem> Cart { get; set; } = new List<CustomerCartItem>();
        /// <summary>
        /// The only bool in this class that starts true. Every other flag here begins false.
        /// </summary>
        public bool DemandActive { get; set; } = true;
        public int ShelfArrivalTick { get; set; } = -1;
        public int ExteriorWalkStartTick { get; set; } = -1;
        public int ExteriorWalkDurationTicks { get; set; }
        public List<string> TriggeredPosterIds { get; set; } = new List<string>();
        public List<string> TriggeredEffectIds { get; set; } = new List<string>();
        public string LastDecisionReason { get; set; } = "";
        public string LastScoreSummary { get; set; } = "";
        public string LastRouteFailureReason { get; set; } = "";
        public List<CustomerCartItem> CompletedPurchaseItems { get; set; } = new List<CustomerCartItem>();
        public CustomerReviewVisitState ReviewVisit { get; set; } = new CustomerReviewVisitState();

        // ---- Checkout / 成交链路 ----
        public string CheckoutRunId { get; set; } = "";
        public int VisitPurchaseLimit { get; set; } = 6;
        /// <summary>
        /// Starts at -1 rather than 0, so an unset tip can be told apart from a tip of zero.
        /// </summary>
        public int EmployeeCheckoutTipAmount { get; set; } = -1;

        // ---- 预定剔除重试 ----
        public int NextDemandShelfRetryTick { get; set; } = -1;

        // ---- 进度通知 ----
        /// <summary>防止重复弹气泡。</summary>
        public bool CheckoutReadyNotified { get; set; }
        /// <summary>
        /// These flags start false and this class never resets them. Each one stays set until some
        /// other code assigns false.
        /// </summary>
        public bool IndoorNeedShown { get; set; }
        public bool InspectEmoteShown { get; set; }
        public bool UsedUnzonedFallback { get; set; }
        public bool HasReachedShelf { get; set; }
        public bool HasSelectedGoods { get; set; }
        public bool LayoutCommentShown { get; set; }
    }
}
