/*
 * Manages poster racks: placed rack objects whose saved PosterRackState holds an installed poster,
 * its remaining days and its tile. Using a rack installs the held poster and returns any previous
 * one. Removing a rack returns its poster and deletes the state. Drawing picks a sprite frame from
 * the state, and RollOverDay counts finite durations down once per day on the main player. Two
 * caches sit over the save's rack list: a lookup index by instance id and by location and tile,
 * and an activity cache of live racks whose value fingerprint drives a revision number.
 * IsPosterEffectActive memoizes results against a PosterEffectStateRevision that also folds in
 * album, shop-profile and enabled-mechanic state. Mutations here call the invalidation methods so
 * review previews and the effect-plan cache are refreshed.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewModdingAPI;
using StardewValley;
using StardewValley.GameData;
using StardewValley.Menus;
using CommercializationOfStardewValley.Models;
using CommercializationOfStardewValley.UI;

namespace CommercializationOfStardewValley.Services;

public sealed class PosterService
{
    private const string LegacyPosterRackBigCraftableId = "bratelio.COS.PosterRack";
    private const string PosterRackVariant1BigCraftableId = "bratelio.COS.PosterRackVariant1";
    private const string PosterRackVariant2BigCraftableId = "bratelio.COS.PosterRackVariant2";
    private const string PosterRackVariant3BigCraftableId = "bratelio.COS.PosterRackVariant3";
    private const string PosterRackInstanceModDataKey = "bratelio.COS.PosterRackInstanceId";

    private readonly ServiceHub services;
    /// <summary>
    /// The lookup index is rebuilt when it is invalidated, when the save's list object is replaced,
    /// or when its count changes.
    /// </summary>
    private List<PosterRackState>? rackLookupSource;
    private SaveData? activeRackCacheSource;
    /// <summary>
    /// The activity cache is checked against this value fingerprint of every rack, so in-place
    /// edits to rack fields are detected.
    /// </summary>
    private ulong activeRackFingerprint;
    /// <summary>
    /// Rises each time the active-rack set is rebuilt. It is one component of
    /// PosterEffectStateRevision.
    /// </summary>
    private long activeRackRevision;
    private bool activeRackCacheInitialized;
    private PosterEffectStateRevision? activePosterEffectRevision;
    private readonly Dictionary<string, Texture2D> posterRackTextureCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A texture that failed to load is not retried until InvalidateContentCaches clears this set.
    /// </summary>
    private readonly HashSet<string> failedPosterRackTextureAssets = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// When instance ids or tiles collide, the first rack in list order wins, because the index
    /// uses TryAdd.
    /// </summary>
    private readonly Dictionary<string, PosterRackState> rackByInstanceId = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Dictionary<Point, PosterRackState>> rackByLocationAndTile = new(StringComparer.OrdinalIgnoreCase);
    private int rackLookupCount = -1;
    private bool rackLookupInvalid = true;
    private IReadOnlySet<string> activePosterIdSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, bool> activePosterEffectCache = new(StringComparer.OrdinalIgnoreCase);
    private IReadOnlyList<PosterRackState> activeRacksCache = Array.Empty<PosterRackState>();
    private IReadOnlyList<string> activePosterIdsCache = Array.Empty<string>();
    /// <summary>
    /// The sentinel day and the -1 tick stamps force validation on first use and after
    /// invalidation.
    /// </summary>
    private int activeRackCacheDay = int.MinValue;
    private int activeRackValidationTick = -1;
    private int activePosterEffectValidationTick = -1;

    /// <summary>
    /// Only the three variants have draw definitions, so the legacy id counts as a rack but
    /// TryDrawPosterRackObject returns false for it. The number is the count of horizontal frames
    /// in each sheet.
    /// </summary>
    private static readonly Dictionary<string, PosterRackDrawDef> PosterRackDrawDefs = new(StringComparer.OrdinalIgnoreCase)
    {
        [PosterRackVariant1BigCraftableId] = new("assets/furniture/poster_rack_variant1_sheet.png", 3),
        [PosterRackVariant2BigCraftableId] = new("assets/furniture/poster_rack_variant2_sheet.png", 2),
        [PosterRackVariant3BigCraftableId] = new("assets/furniture/poster_rack_variant3_sheet.png", 2)
    };

    public PosterService(ServiceHub services)
    {
        this.services = services;
    }

    public IReadOnlyList<PosterReviewEvidence> EvaluateCustomerReviewEvidence(
        MirrorCustomerState customer,
        IReadOnlySet<string> purchasedCategories)
    {
        // A poster counts as experienced if the customer triggered it directly or if any purchase
        // receipt applied it.
        var triggeredPosterIds = new HashSet<string>(
            customer.TriggeredPosterIds,
            StringComparer.OrdinalIgnoreCase);
        foreach (var receipt in customer.ReviewVisit.PurchasedItems)
        {
            triggeredPosterIds.UnionWith(receipt.AppliedPosterIds);
        }

        // Only posters on racks at the customer's own location with days remaining can produce
        // evidence.
        var activeCustomerPosterIds = services.Save.Current.PosterRacks
            .Where(rack =>
                rack.RemainingDays > 0
                && rack.LocationName.Equals(customer.LocationName, StringComparison.OrdinalIgnoreCase))
            .Select(rack => rack.PosterId)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var evidence = new List<PosterReviewEvidence>();
        foreach (var profile in services.Data.PosterReviewProfiles.Values)
        {
            // Profiles without review semantics, or for posters not active at that location, are
            // skipped.
            if (!profile.HasReviewSemantics() || !activeCustomerPosterIds.Contains(profile.PosterId))
            {
                continue;
            }

            var experienced = triggeredPosterIds.Contains(profile.PosterId);
            var categoryMatches = profile.AppliesTo(purchasedCategories);
            // A claim check passes when some purchased item fits the profile's categories (an
            // empty list accepts every item) and carries a value tag. It needs any tag when
            // RequireAnyValueTag is set; otherwise it needs every required tag, and an empty
            // required list never passes.
            var claimTriggered = profile.Mode == PosterReviewMode.ClaimCheck
                && customer.ReviewVisit.PurchasedItems.Any(item =>
                    (profile.ApplicableCategories.Length == 0
                        || (services.Store.TryResolveStockItemDef(item.ItemId, out var itemDef) && itemDef is not null
                            && profile.ApplicableCategories.Contains(
                                itemDef.Category.ToString(),
                                StringComparer.OrdinalIgnoreCase)))
                    && ((profile.RequireAnyValueTag && item.ValueTagIds.Count > 0)
                        || (profile.RequiredValueTagIds.Length > 0
                            && profile.RequiredValueTagIds.All(required =>
                                item.ValueTagIds.Contains(required, StringComparer.OrdinalIgnoreCase)))));
            // Positive evidence: ExperienceOnTrigger gives no in-store score, and negative
            // configured bonuses are raised to 0.
            if (experienced || claimTriggered)
            {
                evidence.Add(new PosterReviewEvidence
                {
                    PosterId = profile.PosterId,
                    FactId = profile.GetMemoryFactId(true),
                    IsPositive = true,
                    InStoreScore = profile.Mode == PosterReviewMode.ExperienceOnTrigger
                        ? 0f
                        : Math.Max(0f, profile.InStoreBonus),
                    ExitScore = Math.Max(0f, profile.ExitBonus),
                    InStoreTextKey = profile.PositiveInStoreTextKey,
                    ExitTextKey = profile.PositiveExitTextKey
                });
            }
            else if (profile.Mode == PosterReviewMode.ClaimCheck && categoryMatches)
            {
                // A claim-check poster whose category matched but whose claim no item met, and
                // that was not experienced, gives a fixed -1.5 exit penalty.
                evidence.Add(new PosterReviewEvidence
                {
                    PosterId = profile.PosterId,
                    FactId = profile.GetMemoryFactId(false),
                    IsPositive = false,
                    ExitScore = -1.5f,
                    ExitTextKey = profile.NegativeExitTextKey
                });
            }
        }

        return evidence;
    }

    public bool TryHandleRackObjectAction(GameLocation location, Vector2 tile, StardewValley.Object obj, Farmer who)
    {
        // Returns true for every rack object it handles, so the caller treats the click as
        // consumed.
        if (!IsPosterRackObjectId(obj.ItemId))
        {
            return false;
        }

        var rack = GetOrCreateRackState(location, tile, obj);
        if (TryGetPosterFromItem(who.ActiveItem, out var heldPoster) && heldPoster is not null)
        {
            // An expired rack has no previous poster to return, even if an id remained.
            var previousPosterId = rack.RemainingDays > 0 ? rack.PosterId : "";
            rack.PosterId = heldPoster.Id;
            // Infinite posters use int.MaxValue days. Others get at least one day, so DurationDays
            // 0 becomes 1.
            rack.RemainingDays = heldPoster.InfiniteDuration ? int.MaxValue : Math.Max(1, heldPoster.DurationDays);
            rack.ActivatedDay = Game1.Date.TotalDays;
            InvalidateActivityCache();
            services.Reviews.InvalidateStorePreviews(location.NameOrUniqueName);
            // Registered before the held item is consumed, because installing changes the player's
            // inventory.
            services.Save.RequireVanillaSaveBeforeOrdinaryPersist("poster rack install consumes player inventory item");
            ConsumeHeldPoster(who);
            if (!string.IsNullOrWhiteSpace(previousPosterId))
            {
                // A temporary state carries the old poster id and the rack's tile, so any overflow
                // drops at the rack.
                ReturnInstalledPoster(new PosterRackState
                {
                    PosterId = previousPosterId,
                    LocationName = rack.LocationName,
                    TileX = rack.TileX,
                    TileY = rack.TileY
                }, who);
            }
            services.Save.Save();
            Game1.addHUDMessage(new HUDMessage(I18n.Get("poster.rack.installed", new { name = I18n.Get(heldPoster.SloganKey) }), HUDMessage.newQuest_type));
            return true;
        }

        // With no poster in hand, an empty rack only shows an error message. A filled rack opens
        // the detail menu.
        if (string.IsNullOrWhiteSpace(rack.PosterId))
        {
            Game1.addHUDMessage(new HUDMessage(I18n.Get("poster.rack.empty"), HUDMessage.error_type));
            return true;
        }

        Game1.activeClickableMenu = new PosterDetailMenu(services, rack);
        return true;
    }

    public bool TryOpenHeldPosterDetail(Farmer who)
    {
        if (!TryGetPosterFromItem(who.ActiveItem, out var poster) || poster is null)
        {
            return false;
        }

        Game1.activeClickableMenu = new PosterDetailMenu(services, poster);
        return true;
    }

    public bool TryInstallHeldPosterOnFacingRack(Farmer who)
    {
        if (!TryGetPosterFromItem(who.ActiveItem, out var poster) || poster is null)
        {
            return false;
        }

        if (who.currentLocation is null)
        {
            return false;
        }

        // Any other facing value gives a zero offset, which targets the player's own tile.
        var offset = who.FacingDirection switch
        {
            Game1.up => new Point(0, -1),
            Game1.right => new Point(1, 0),
            Game1.down => new Point(0, 1),
            Game1.left => new Point(-1, 0),
            _ => Point.Zero
        };

        var targetTile = (who.TilePoint.ToVector2()) + offset.ToVector2();
        if (!who.currentLocation.objects.TryGetValue(targetTile, out var targetObj))
        {
            return false;
        }

        if (!IsPosterRackObjectId(targetObj.ItemId))
        {
            return false;
        }

        return TryHandleRackObjectAction(who.currentLocation, targetTile, targetObj, who);
    }

    public bool TryGetPosterFromItem(Item? item, out PosterDef? poster)
    {
        poster = null;
        if (item is not StardewValley.Object obj)
        {
            return false;
        }

        // Poster definitions are found by the object's item id. Non-Object items never match.
        return services.Data.PostersByObjectId.TryGetValue(obj.ItemId, out poster);
    }

    public bool TryGetPosterCategoryLabel(StardewValley.Object item, out string label, out Color color)
    {
        label = "";
        color = Color.White;

        if (!TryGetPosterFromItem(item, out var poster) || poster is null)
        {
            return false;
        }

        var rarityLabel = I18n.Get(GetRarityKey(poster.Rarity));
        label = I18n.Get("poster.category", new { rarity = rarityLabel });
        color = GetRarityColor(poster.Rarity);
        return true;
    }

    public Rectangle GetPosterIconSourceRect(PosterDef poster)
    {
        // Icons are 32-pixel frames in one row. Index 2 starts at x=64, and negative indexes use
        // frame 0.
        var frameIndex = Math.Max(0, poster.IconFrameIndex);
        return new Rectangle(frameIndex * 32, 0, 32, 32);
    }

    public bool TryCreatePosterItem(string posterId, out Item? item)
    {
        item = null;
        // Posters without an ObjectId cannot become items.
        if (!services.Data.Posters.TryGetValue(posterId, out var poster) || string.IsNullOrWhiteSpace(poster.ObjectId))
        {
            return false;
        }

        item = new StardewValley.Object(poster.ObjectId, 1);
        return true;
    }

    public bool HandleObjectRemoved(StardewValley.Object obj)
    {
        return HandleObjectRemoved(obj, Game1.player);
    }

    public bool HandleObjectRemoved(StardewValley.Object obj, Farmer recipient)
    {
        // Only the main player changes rack state. Farmhands get false.
        if (!Context.IsMainPlayer)
        {
            return false;
        }

        if (!IsPosterRackObjectId(obj.ItemId))
        {
            return false;
        }

        // A rack without an instance id has no saved state to remove, but it still returns true
        // and saves.
        if (obj.modData.TryGetValue(PosterRackInstanceModDataKey, out var instanceId))
        {
            EnsureRackLookupIndex();
            rackByInstanceId.TryGetValue(instanceId, out var installedRack);
            if (installedRack is not null)
            {
                services.Save.RequireVanillaSaveBeforeOrdinaryPersist("poster rack removal returns poster to player inventory");
                ReturnInstalledPoster(installedRack, recipient);
                services.Reviews.InvalidateStorePreviews(installedRack.LocationName);
            }
            // Removes every state sharing this id, ignoring case, so duplicates do not survive.
            services.Save.Current.PosterRacks.RemoveAll(rack => rack.InstanceId.Equals(instanceId, StringComparison.OrdinalIgnoreCase));
            InvalidateRackLookupIndex();
            InvalidateActivityCache();
        }

        services.Save.Save();
        return true;
    }

    public bool TryDrawPosterRackObject(StardewValley.Object obj, SpriteBatch b, int x, int y, float alpha)
    {
        if (!PosterRackDrawDefs.TryGetValue(obj.ItemId, out var drawDef))
        {
            return false;
        }

        if (!TryGetPosterRackTexture(obj.ItemId, drawDef.TextureAsset, out var texture) || texture is null)
        {
            return false;
        }

        var rackState = TryFindRackState(obj);
        var frameIndex = GetPosterRackFrameIndex(rackState, drawDef.FrameCount);
        // The sheet is split evenly. A 48-pixel sheet with 3 frames gives 16-pixel frames.
        var frameWidth = Math.Max(1, texture.Width / Math.Max(1, drawDef.FrameCount));
        var frameHeight = Math.Max(1, texture.Height);
        var sourceRect = new Rectangle(Math.Clamp(frameIndex, 0, drawDef.FrameCount - 1) * frameWidth, 0, frameWidth, frameHeight);

        // The anchor is the horizontal centre and bottom edge of tile y on screen: the position
        // starts one tile up, and +128 reaches the tile's lower edge. The sprite grows upward from
        // there.
        var localPos = Game1.GlobalToLocal(Game1.viewport, new Vector2(x * 64, y * 64 - 64));
        var anchorX = (int)MathF.Round(localPos.X + 32f);
        var anchorY = (int)MathF.Round(localPos.Y + 128f);

        var dest = new Rectangle(anchorX - sourceRect.Width * Game1.pixelZoom / 2,
            anchorY - sourceRect.Height * Game1.pixelZoom,
            sourceRect.Width * Game1.pixelZoom,
            sourceRect.Height * Game1.pixelZoom);

        // Depth follows the tile's lower edge, with a tiny x term to break ties. Example: x=5,
        // y=10 gives 680/10000 + 0.00005 = 0.06805.
        var layerDepth = Math.Max(0f, (((y + 1) * 64) - 24) / 10000f) + x * 0.00001f;
        b.Draw(
            texture,
            dest,
            sourceRect,
            Color.White * Math.Clamp(alpha, 0f, 1f),
            0f,
            Vector2.Zero,
            SpriteEffects.None,
            layerDepth);
        return true;
    }

    public void InvalidateContentCaches()
    {
        // Clearing both texture collections lets assets that failed before be loaded again.
        posterRackTextureCache.Clear();
        failedPosterRackTextureAssets.Clear();
        InvalidateRackLookupIndex();
        InvalidateActivityCache();
    }

    public static bool IsPosterRackObjectId(string itemId)
    {
        return itemId.Equals(LegacyPosterRackBigCraftableId, StringComparison.OrdinalIgnoreCase)
               || itemId.Equals(PosterRackVariant1BigCraftableId, StringComparison.OrdinalIgnoreCase)
               || itemId.Equals(PosterRackVariant2BigCraftableId, StringComparison.OrdinalIgnoreCase)
               || itemId.Equals(PosterRackVariant3BigCraftableId, StringComparison.OrdinalIgnoreCase);
    }

    private bool TryGetPosterRackTexture(string itemId, string textureAsset, out Texture2D? texture)
    {
        // Successful loads are cached by asset path, so the variants that share a sheet load it
        // once.
        if (posterRackTextureCache.TryGetValue(textureAsset, out texture))
        {
            return true;
        }

        if (failedPosterRackTextureAssets.Contains(textureAsset))
        {
            texture = null;
            return false;
        }

        try
        {
            texture = services.Helper.ModContent.Load<Texture2D>(textureAsset);
            posterRackTextureCache[textureAsset] = texture;
            return true;
        }
        catch (Exception ex)
        {
            // A failure is recorded once, so the warning is logged once per asset instead of every
            // frame.
            failedPosterRackTextureAssets.Add(textureAsset);
            services.Monitor.Log(
                $"COS poster rack draw asset missing: item={itemId}, asset={textureAsset}, error={ex.GetType().Name}: {ex.Message}",
                LogLevel.Warn);
            texture = null;
            return false;
        }
    }

    public void RollOverDay()
    {
        if (!Context.IsMainPlayer)
        {
            return;
        }

        var today = Game1.Date.TotalDays;
        var lifecycle = services.Save.Current.Lifecycle;
        // The lifecycle check against PosterRolloverDay decides whether today's countdown runs.
        // The day is stamped only after it completes.
        if (!PersistenceLifecycleAlgorithms.ShouldRunDailyStep(
                lifecycle.PosterRolloverDay,
                today))
        {
            return;
        }

        foreach (var rack in services.Save.Current.PosterRacks)
        {
            // Empty or already expired racks are not counted down.
            if (string.IsNullOrWhiteSpace(rack.PosterId) || rack.RemainingDays <= 0)
            {
                continue;
            }

            // Infinite posters never count down. A poster missing from the data still counts down
            // normally.
            if (services.Data.Posters.TryGetValue(rack.PosterId, out var posterDef) && posterDef.InfiniteDuration)
            {
                continue;
            }

            // When the count reaches 0 the poster is cleared, but the rack state with its id and
            // tile stays as an empty rack.
            rack.RemainingDays--;
            if (rack.RemainingDays <= 0)
            {
                rack.PosterId = "";
                rack.ActivatedDay = -1;
            }
        }

        lifecycle.PosterRolloverDay = today;
        // The day change invalidates the activity cache, all review previews, and then the save.
        InvalidateActivityCache();
        services.Reviews.InvalidateAllPreviews();
        services.Save.Save();
    }

    public IReadOnlyList<PosterRackState> GetActiveRacks()
    {
        EnsureActivityCache();
        return activeRacksCache;
    }

    public IReadOnlyList<string> GetActivePosterIds()
    {
        EnsureActivityCache();
        return activePosterIdsCache;
    }

    internal IReadOnlySet<string> GetActivePosterIdSet()
    {
        EnsureActivityCache();
        return activePosterIdSet;
    }

    public bool IsPosterEffectActive(string posterId)
    {
        // True if the effect is live at any location.
        return GetActivePosterLocations(posterId).Count > 0;
    }

    public IReadOnlyList<string> GetActivePosterLocations(string posterId)
    {
        if (string.IsNullOrWhiteSpace(posterId))
        {
            return Array.Empty<string>();
        }

        EnsureActivityCache();
        // Candidate locations come from active racks, and each one is then checked against the
        // full effect conditions.
        return activeRacksCache
            .Where(rack => rack.PosterId.Equals(posterId, StringComparison.OrdinalIgnoreCase))
            .Select(rack => rack.LocationName)
            .Where(locationName => IsPosterEffectActive(posterId, locationName))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    public bool IsPosterEffectActive(string posterId, string locationName)
    {
        if (string.IsNullOrWhiteSpace(posterId) || string.IsNullOrWhiteSpace(locationName))
        {
            return false;
        }

        var stateRevision = GetEffectStateRevision();
        // A changed revision makes every memoized poster and location result stale.
        if (activePosterEffectRevision != stateRevision)
        {
            activePosterEffectRevision = stateRevision;
            activePosterEffectCache.Clear();
        }

        // The key joins poster id and location with '|'. The dictionary compares keys ignoring
        // case.
        var key = posterId + "|" + locationName;
        if (activePosterEffectCache.TryGetValue(key, out var active))
        {
            return active;
        }

        // Active means a rack at this location holds the poster, the poster is defined, its photo
        // condition is absent or met, and every applicable mechanic is active. An empty mechanic
        // list passes.
        active = activeRacksCache.Any(rack =>
                rack.PosterId.Equals(posterId, StringComparison.OrdinalIgnoreCase)
                && rack.LocationName.Equals(locationName, StringComparison.OrdinalIgnoreCase))
            && services.Data.Posters.TryGetValue(posterId, out var activePoster)
            && (string.IsNullOrWhiteSpace(activePoster.PhotoConditionId)
                || services.Photos.HasUploadedPosterPhoto(activePoster.Id))
            && activePoster.ApplicableMechanicIds.All(mechanicId =>
                IsPosterMechanicActive(activePoster, mechanicId, locationName));
        activePosterEffectCache[key] = active;
        return active;
    }

    private bool IsPosterMechanicActive(PosterDef poster, string mechanicId, string locationName)
    {
        // A mechanic that no shop type uses is checked only against the branch.
        var isInformationMechanic = services.Data.ShopTypes.Values.Any(shopType =>
            shopType.MechanicId.Equals(mechanicId, StringComparison.OrdinalIgnoreCase));
        if (!isInformationMechanic)
        {
            return services.ShopProfiles.IsMechanicActiveInBranch(mechanicId, locationName);
        }

        // Collects the categories named by conditions and actions of the poster's effects that
        // need this mechanic or need none. Effects missing from the data are dropped.
        var categories = poster.EffectRefs
            .Select(effectRef => services.Data.Effects.GetValueOrDefault(effectRef.EffectId))
            .Where(effect => effect?.RequiredMechanicIds.Length is 0 || (effect?.RequiredMechanicIds.Contains(mechanicId, StringComparer.OrdinalIgnoreCase) ?? false))
            .SelectMany(effect => (effect?.Conditions ?? [])
                .Where(condition => condition.Category.HasValue)
                .Select(condition => condition.Category!.Value)
                .Concat((effect?.Actions ?? [])
                    .Where(action => action.Category.HasValue)
                    .Select(action => action.Category!.Value)))
            .Distinct()
            .ToArray();
        // With no categories to check, the mechanic falls back to the branch-level check.
        if (categories.Length == 0)
        {
            return services.ShopProfiles.IsMechanicActiveInBranch(mechanicId, locationName);
        }

        // Every collected category must accept the information mechanic at this location.
        return categories.All(category =>
            services.ShopProfiles.IsInformationMechanicApplicableToCategory(
                mechanicId,
                category,
                locationName));
    }

    internal PosterEffectStateRevision GetEffectStateRevision()
    {
        EnsureActivityCache();
        var day = Context.IsWorldReady ? Game1.Date.TotalDays : -1;
        var locationName = Context.IsWorldReady ? Game1.currentLocation?.NameOrUniqueName ?? "" : "";
        var albumRevision = services.Photos.AlbumRevision;
        var shopProfileRevision = services.ShopProfiles.EffectStateRevision;
        var currentTick = Game1.ticks;
        // Within one tick, unchanged cheap components return the cached revision. This skips
        // rehashing the enabled mechanics.
        if (activePosterEffectRevision is { } cached
            && activePosterEffectValidationTick == currentTick
            && cached.Day == day
            && cached.LocationName.Equals(locationName, StringComparison.OrdinalIgnoreCase)
            && cached.ActiveRackRevision == activeRackRevision
            && cached.AlbumRevision == albumRevision
            && cached.ShopProfileRevision == shopProfileRevision)
        {
            return cached;
        }

        // In per-player progression each mechanic id is prefixed with its player id, so the same
        // mechanic enabled for two players still changes the fingerprint.
        var enabled = services.ProgressScopes.UsesSharedProgression
            ? services.ProgressScopes.GetForPlayerId(0).EnabledMechanicIds
            : services.Save.Current.PlayerProgressions.SelectMany(state =>
                state.Progression.EnabledMechanicIds.Select(mechanicId =>
                    $"{state.PlayerId}:{mechanicId}"));
        var progressionFingerprint = EffectPlanCacheAlgorithms
            .ComputeOrdinalIgnoreCaseSequenceFingerprint(enabled);
        var revision = new PosterEffectStateRevision(
            day,
            locationName,
            activeRackRevision,
            albumRevision,
            progressionFingerprint,
            shopProfileRevision);
        // The memo is cleared only when a component actually differs, so repeated ticks with equal
        // state keep their results.
        activePosterEffectValidationTick = currentTick;
        if (activePosterEffectRevision != revision)
        {
            activePosterEffectRevision = revision;
            activePosterEffectCache.Clear();
        }

        return revision;
    }

    private void EnsureActivityCache()
    {
        var current = services.Save.Current;
        var day = Context.IsWorldReady ? Game1.Date.TotalDays : -1;

        // Validate by value rather than by list reference, so the cache
        // stays correct even when the rack list is changed in place.
        var currentTick = Game1.ticks;
        // Within one tick, for the same save object and day, the rack list is trusted without
        // rehashing.
        if (activeRackCacheInitialized
            && ReferenceEquals(activeRackCacheSource, current)
            && activeRackCacheDay == day
            && activeRackValidationTick == currentTick)
        {
            return;
        }

        var racks = current.PosterRacks;
        // The rack count is hashed first and then every field that affects activity, so adding,
        // removing or editing a rack changes the value.
        var fingerprint = EffectPlanCacheAlgorithms.StartSequenceFingerprint(racks.Count);
        foreach (var rack in racks)
        {
            fingerprint = EffectPlanCacheAlgorithms.AppendOrdinalIgnoreCase(fingerprint, rack.InstanceId);
            fingerprint = EffectPlanCacheAlgorithms.AppendOrdinalIgnoreCase(fingerprint, rack.LocationName);
            fingerprint = EffectPlanCacheAlgorithms.AppendInt32(fingerprint, rack.TileX);
            fingerprint = EffectPlanCacheAlgorithms.AppendInt32(fingerprint, rack.TileY);
            fingerprint = EffectPlanCacheAlgorithms.AppendOrdinalIgnoreCase(fingerprint, rack.PosterId);
            fingerprint = EffectPlanCacheAlgorithms.AppendInt32(fingerprint, rack.RemainingDays);
            fingerprint = EffectPlanCacheAlgorithms.AppendInt32(fingerprint, rack.ActivatedDay);
        }

        activeRackValidationTick = currentTick;

        // Equal fingerprint and day mean the active set is unchanged, and the revision stays as it
        // is.
        if (activeRackCacheInitialized
            && activeRackCacheDay == day
            && activeRackFingerprint == fingerprint)
        {
            // A replaced save object with identical values still needs the cached list rebuilt, so
            // that it refers to the new rack objects. The effect revision is then rechecked.
            if (!ReferenceEquals(activeRackCacheSource, current))
            {
                var sameValueActiveRacks = new List<PosterRackState>();
                foreach (var rack in racks)
                {
                    if (!string.IsNullOrWhiteSpace(rack.PosterId) && rack.RemainingDays > 0)
                    {
                        sameValueActiveRacks.Add(rack);
                    }
                }

                activeRacksCache = sameValueActiveRacks.ToArray();
                activeRackCacheSource = current;
                activePosterEffectValidationTick = -1;
            }

            return;
        }

        var activeRacks = new List<PosterRackState>();
        var activeIds = new List<string>();
        var activeIdSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var rack in racks)
        {
            // A rack is active only with a poster id and days remaining.
            if (string.IsNullOrWhiteSpace(rack.PosterId) || rack.RemainingDays <= 0)
            {
                continue;
            }

            activeRacks.Add(rack);
            // The id list keeps first-seen order without duplicates. The set compares ignoring
            // case.
            if (activeIdSet.Add(rack.PosterId))
            {
                activeIds.Add(rack.PosterId);
            }
        }

        activeRacksCache = activeRacks.ToArray();
        activePosterIdsCache = activeIds.ToArray();
        activePosterIdSet = activeIdSet;
        activeRackCacheSource = current;
        activeRackCacheDay = day;
        activeRackFingerprint = fingerprint;
        activeRackCacheInitialized = true;
        // At long.MaxValue the revision wraps to 1, so it stays positive.
        activeRackRevision = activeRackRevision == long.MaxValue ? 1 : activeRackRevision + 1;
        activePosterEffectRevision = null;
        activePosterEffectCache.Clear();
    }

    internal void InvalidateActivityCache()
    {
        // Clearing the initialized flag forces the full rebuild path next time, which also bumps
        // the revision.
        activeRackCacheInitialized = false;
        activeRackValidationTick = -1;
        InvalidateEffectStateCache();
    }

    internal void InvalidateEffectStateCache()
    {
        // The runtime effect revision is formed from poster rack state,
        // album state, progression state, shop profile state, and current
        // location.  Drop the poster-local result cache immediately.
        activePosterEffectValidationTick = -1;
        activePosterEffectRevision = null;
        activePosterEffectCache.Clear();
        // The effects service's plan cache is dropped too, since poster activity feeds it.
        services.Effects.InvalidateEffectPlanCache();
    }

    public IReadOnlyList<PosterTriggerConditionStatus> GetTriggerConditionStatuses(PosterDef poster, bool isOnRack)
    {
        // Effect conditions come from the effects service. The photo condition is appended here.
        var statuses = services.Effects.GetTriggerConditionStatuses(poster, isOnRack)
            .Select(status => new PosterTriggerConditionStatus
            {
                TextKey = status.TextKey,
                IsMet = status.IsMet
            })
            .ToList();

        if (!string.IsNullOrWhiteSpace(poster.PhotoConditionId)
            && services.Data.PhotoConditions.TryGetValue(poster.PhotoConditionId, out var def)
            && !string.IsNullOrWhiteSpace(def.TextKey))
        {
            var meetsPhotoCondition = services.Photos.HasUploadedPosterPhoto(poster.Id);
            statuses.Add(new PosterTriggerConditionStatus
            {
                TextKey = (meetsPhotoCondition && isOnRack) ? "poster.condition.photo_uploaded" : def.TextKey,
                IsMet = meetsPhotoCondition
            });
        }

        return statuses;
    }

    public string GetRarityKey(PosterRarity rarity)
    {
        return rarity switch
        {
            PosterRarity.Rare => "poster.rarity.rare",
            PosterRarity.Legendary => "poster.rarity.legendary",
            _ => "poster.rarity.common"
        };
    }

    public static Color GetRarityColor(PosterRarity rarity)
    {
        return rarity switch
        {
            PosterRarity.Rare => new Color(173, 83, 217),
            PosterRarity.Legendary => new Color(222, 64, 64),
            _ => new Color(80, 176, 82)
        };
    }

    private void ReturnInstalledPoster(PosterRackState rack, Farmer recipient)
    {
        // If the poster cannot be made into an item, nothing is returned and no message is shown.
        if (string.IsNullOrWhiteSpace(rack.PosterId) || !TryCreatePosterItem(rack.PosterId, out var item) || item is null)
        {
            return;
        }

        // Whatever does not fit in the inventory drops at the rack's tile, in the rack's location
        // or else the current one.
        var remaining = recipient.addItemToInventory(item);
        var location = Game1.getLocationFromName(rack.LocationName) ?? Game1.currentLocation;
        if (remaining is not null && location is not null)
        {
            Game1.createItemDebris(remaining, new Vector2(rack.TileX * 64f, rack.TileY * 64f), -1, location);
        }

        if (services.Data.Posters.TryGetValue(rack.PosterId, out var poster))
        {
            Game1.addHUDMessage(new HUDMessage(I18n.Get("poster.rack.returned", new { name = I18n.Get(poster.SloganKey) }), HUDMessage.newQuest_type));
        }
    }

    private PosterRackState? TryFindRackState(StardewValley.Object obj)
    {
        EnsureRackLookupIndex();
        // The read-only lookup tries the object's instance id first and then its tile. It never
        // creates a state.
        if (obj.modData.TryGetValue(PosterRackInstanceModDataKey, out var instanceId)
            && rackByInstanceId.TryGetValue(instanceId, out var rackById))
        {
            return rackById;
        }

        var location = obj.Location;
        if (location is null)
        {
            return null;
        }

        var tile = obj.TileLocation;
        if (!rackByLocationAndTile.TryGetValue(location.NameOrUniqueName, out var tileMap)
            || !tileMap.TryGetValue(new Point((int)tile.X, (int)tile.Y), out var existing))
        {
            return null;
        }

        return existing;
    }

    private int GetPosterRackFrameIndex(PosterRackState? rack, int frameCount)
    {
        if (rack is null || string.IsNullOrWhiteSpace(rack.PosterId) || rack.RemainingDays <= 0)
        {
            return 0;
        }

        // The poster id "opening-traffic" uses frame 1 on sheets with at least three frames.
        if (frameCount >= 3 && rack.PosterId.Equals("opening-traffic", StringComparison.OrdinalIgnoreCase))
        {
            return 1;
        }

        // Other posters use frame 2 on 3-frame sheets and frame 1 on 2-frame sheets. Frame 0 is
        // the empty rack.
        return Math.Min(frameCount - 1, frameCount >= 3 ? 2 : 1);
    }

    private PosterRackState GetOrCreateRackState(GameLocation location, Vector2 tile, StardewValley.Object obj)
    {
        EnsureRackLookupIndex();
        if (obj.modData.TryGetValue(PosterRackInstanceModDataKey, out var instanceId)
            && rackByInstanceId.TryGetValue(instanceId, out var existingById))
        {
            // The object carries its instance id, so a moved rack keeps its poster. The indexes
            // are invalidated only if its position really changed.
            var changed = !existingById.LocationName.Equals(location.NameOrUniqueName, StringComparison.OrdinalIgnoreCase)
                          || existingById.TileX != (int)tile.X
                          || existingById.TileY != (int)tile.Y;
            existingById.LocationName = location.NameOrUniqueName;
            existingById.TileX = (int)tile.X;
            existingById.TileY = (int)tile.Y;
            if (changed)
            {
                InvalidateRackLookupIndex();
                InvalidateActivityCache();
            }

            return existingById;
        }

        var tilePoint = new Point((int)tile.X, (int)tile.Y);
        if (rackByLocationAndTile.TryGetValue(location.NameOrUniqueName, out var tileMap)
            && tileMap.TryGetValue(tilePoint, out var existing))
        {
            // An untagged object on a known tile adopts that state's id, which links the two for
            // later lookups.
            obj.modData[PosterRackInstanceModDataKey] = existing.InstanceId;
            return existing;
        }

        var rack = new PosterRackState
        {
            LocationName = location.NameOrUniqueName,
            TileX = (int)tile.X,
            TileY = (int)tile.Y
        };
        // A new state's InstanceId is stamped onto the object and saved at once, so the link
        // survives a reload.
        obj.modData[PosterRackInstanceModDataKey] = rack.InstanceId;
        services.Save.Current.PosterRacks.Add(rack);
        InvalidateRackLookupIndex();
        InvalidateActivityCache();
        services.Save.Save();
        return rack;
    }

    private void EnsureRackLookupIndex()
    {
        var currentSource = services.Save.Current.PosterRacks;
        // A count check catches racks added to or removed from the same list.
        if (!rackLookupInvalid
            && ReferenceEquals(rackLookupSource, currentSource)
            && rackLookupCount == currentSource.Count)
        {
            return;
        }

        rackByInstanceId.Clear();
        rackByLocationAndTile.Clear();

        foreach (var rack in currentSource)
        {
            // Racks with a blank instance id are indexed only by tile. A null location is stored
            // under an empty key.
            if (!string.IsNullOrWhiteSpace(rack.InstanceId))
            {
                rackByInstanceId.TryAdd(rack.InstanceId, rack);
            }

            var locationKey = rack.LocationName ?? "";
            if (!rackByLocationAndTile.TryGetValue(locationKey, out var tileMap))
            {
                tileMap = new Dictionary<Point, PosterRackState>();
                rackByLocationAndTile[locationKey] = tileMap;
            }

            tileMap.TryAdd(new Point(rack.TileX, rack.TileY), rack);
        }

        rackLookupSource = currentSource;
        rackLookupCount = currentSource.Count;
        rackLookupInvalid = false;
    }

    private void InvalidateRackLookupIndex()
    {
        rackLookupInvalid = true;
    }

    private void ConsumeHeldPoster(Farmer who)
    {
        var heldItem = who.ActiveItem;
        if (heldItem is null)
        {
            return;
        }

        // After ConsumeFront, an item whose stack is zero or less is removed from the inventory.
        services.Store.ConsumeFront(heldItem);
        if (heldItem.Stack <= 0)
        {
            who.removeItemFromInventory(heldItem);
        }
    }

    /// <summary>
    /// The texture path and horizontal frame count for one rack variant.
    /// </summary>
    private readonly record struct PosterRackDrawDef(string TextureAsset, int FrameCount);
}
