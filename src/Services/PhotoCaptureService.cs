using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Security.Cryptography;
using CommercializationOfStardewValley.Models;
using CommercializationOfStardewValley.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewModdingAPI;
using StardewValley;
using StardewValley.Characters;
using StardewValley.Locations;
using StardewValley.Tools;
using Object = StardewValley.Object;

namespace CommercializationOfStardewValley.Services;

/// <summary>
/// The camera. The camera menu queues a capture of the area inside its frame; the menu draws
/// nothing while the capture is pending, and once the next frame has been drawn the area is read
/// back from the frame, saved as a PNG named by its content hash into the album folder of this
/// farm, and listed in the save's photos together with the evidence of what the photo shows.
/// A few photos per tick are then matched against the photo conditions: a photo meeting the
/// condition of a poster becomes that poster's uploaded photo, which turns the poster's effect on.
/// </summary>
public sealed class PhotoCaptureService
{
    /// <summary>Format of the evidence written into new photos.</summary>
    private const int EvidenceVersion = 1;
    /// <summary>Photos matched against the conditions per update tick.</summary>
    private const int MatchesPerTick = 1;
    /// <summary>At most this many things in the frame are written into a photo's evidence.</summary>
    private const int MaxEvidenceEntities = 64;
    private const string CameraFrameAsset = "assets/ui/camera/frame.png";
    private const string MatchStatusPending = "Pending";
    private const string MatchStatusMatched = "Matched";
    private const string MatchStatusNoMatch = "NoMatch";

    private readonly ServiceHub services;
    private readonly Queue<string> matchQueue = new();
    private readonly HashSet<string> queuedMatchIds = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> loggedUnknownConditionTypes = new(StringComparer.OrdinalIgnoreCase);
    private Rectangle? pendingCaptureBounds;
    private PhotoActionFact? lastAction;
    private string lastPhotoId = "";
    private Texture2D? cameraFrameTexture;
    private bool cameraFrameTextureFailed;

    public PhotoCaptureService(ServiceHub services)
    {
        this.services = services;
    }

    /// <summary>Raised whenever the album or its poster photos change; poster effect caches compare it.</summary>
    public long AlbumRevision { get; private set; }

    /// <summary>True from the camera's OK until the next drawn frame has been captured.</summary>
    public bool IsCapturePending => pendingCaptureBounds.HasValue;

    // ------------------------------------------------------------------------------------------
    // Capture
    // ------------------------------------------------------------------------------------------

    /// <summary>Queues a capture of the given screen area (UI coordinates); one capture at a time.</summary>
    public void QueueCapture(Rectangle captureBounds)
    {
        if (!Context.IsWorldReady || IsCapturePending || captureBounds.Width <= 0 || captureBounds.Height <= 0)
            return;
        pendingCaptureBounds = captureBounds;
    }

    /// <summary>
    /// Called after a frame has been drawn: reads the queued area back from it and saves the
    /// photo. The capture is taken off the queue whether or not it succeeds, so the camera never
    /// stays locked.
    /// </summary>
    public bool TryCompletePendingCapture()
    {
        if (pendingCaptureBounds is not { } uiBounds)
            return false;
        pendingCaptureBounds = null;
        if (!Context.IsWorldReady || Game1.player?.currentLocation is null)
            return false;

        try
        {
            byte[]? png = CaptureFramePng(uiBounds);
            if (png is null)
            {
                services.Monitor.Log("COS photo capture skipped: the captured area lies outside the drawn frame.", LogLevel.Warn);
                return false;
            }

            string photoId = Convert.ToHexString(SHA256.HashData(png));
            string path = GetPhotoPath(photoId);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            if (!File.Exists(path))
                File.WriteAllBytes(path, png);

            PhotoState photo = CreatePhotoState(photoId, png.LongLength, uiBounds);
            services.Save.Current.Photos.RemoveAll(existing => existing.PhotoId.Equals(photoId, StringComparison.OrdinalIgnoreCase));
            services.Save.Current.Photos.Add(photo);
            lastPhotoId = photoId;
            AlbumRevision++;
            QueueMatch(photoId);
            // The host commits and saves the album; a farmhand sends the photo to the host.
            services.PhotoSharing.PublishLocalPhoto(photo);
            services.Monitor.Log($"COS photo saved: id={photoId[..12]}, location={photo.LocationName}, size={png.Length} bytes, entities={photo.Evidence.Entities.Count}", LogLevel.Info);
            return true;
        }
        catch (Exception exception)
        {
            services.Monitor.Log($"COS photo capture failed: {exception}", LogLevel.Error);
            return false;
        }
    }

    /// <summary>Remembers the player's last click in the world, so a photo can tell what was just done.</summary>
    public void TrackPlayerAction(SButton button)
    {
        Farmer? player = Game1.player;
        if (!Context.IsWorldReady || Game1.activeClickableMenu is not null || player?.currentLocation is null)
            return;
        Tool? tool = player.CurrentTool;
        string action = button switch
        {
            SButton.MouseLeft => tool is null ? "click" : "use_tool",
            SButton.MouseRight => "action",
            _ => "",
        };
        if (action.Length == 0)
            return;

        Vector2 target = Game1.currentCursorTile;
        lastAction = new PhotoActionFact
        {
            Action = action,
            ToolType = tool?.GetType().Name ?? "",
            ToolItemId = tool?.ItemId ?? "",
            ToolQualifiedItemId = tool?.QualifiedItemId ?? "",
            LocationName = player.currentLocation.NameOrUniqueName,
            TargetTileX = (int)target.X,
            TargetTileY = (int)target.Y,
            FacingDirection = player.FacingDirection,
            Tick = Game1.ticks,
        };
    }

    /// <summary>The camera's frame art; null when it cannot be loaded (the menu then draws a plain box).</summary>
    public Texture2D? GetCameraFrameTexture()
    {
        if (cameraFrameTexture is not null || cameraFrameTextureFailed)
            return cameraFrameTexture;
        try
        {
            cameraFrameTexture = LocalizedUiTexture.Load(services, CameraFrameAsset);
        }
        catch (Exception exception)
        {
            cameraFrameTextureFailed = true;
            services.Monitor.Log($"COS camera frame texture unavailable: {exception.Message}", LogLevel.Trace);
        }

        return cameraFrameTexture;
    }

    // ------------------------------------------------------------------------------------------
    // Album files
    // ------------------------------------------------------------------------------------------

    /// <summary>Where the photo with this id is kept on this computer (it may not exist yet).</summary>
    public string GetPhotoPath(string photoId)
    {
        return Path.Combine(GetPhotoDirectory(), PhotoSharingService.GetContentFileName(photoId));
    }

    /// <summary>
    /// Finds the image of a photo on this computer, by photo id or by a stored file name (older
    /// photos kept their file name). False when the file is not here.
    /// </summary>
    public bool TryGetLocalPhotoPath(string photoIdOrFileName, out string path)
    {
        path = "";
        if (string.IsNullOrWhiteSpace(photoIdOrFileName))
            return false;

        string photoId = PhotoSharingService.NormalizePhotoId(photoIdOrFileName);
        if (photoId.Length == 0)
        {
            string fileName = Path.GetFileName(photoIdOrFileName.Trim());
            PhotoState? named = services.Save.Current.Photos.FirstOrDefault(photo =>
                photo.FileName.Equals(fileName, StringComparison.OrdinalIgnoreCase)
                || photo.LegacyFileName.Equals(fileName, StringComparison.OrdinalIgnoreCase));
            photoId = PhotoSharingService.NormalizePhotoId(named?.PhotoId);
            if (photoId.Length == 0)
            {
                string direct = Path.Combine(GetPhotoDirectory(), fileName);
                if (fileName.Length == 0 || !File.Exists(direct))
                    return false;
                path = direct;
                return true;
            }
        }

        string candidate = GetPhotoPath(photoId);
        if (!File.Exists(candidate))
            return false;
        path = candidate;
        return true;
    }

    /// <summary>Makes the photo the store's picture, shown on the store page.</summary>
    public void SetStorePhoto(PhotoState photo)
    {
        string photoId = PhotoSharingService.NormalizePhotoId(photo?.PhotoId);
        if (photoId.Length == 0)
            return;
        services.Save.Current.StorePhotoFileName = photoId;
        // The host commits and saves; a farmhand asks the host, whose catalog then confirms it.
        services.PhotoSharing.PublishStorePhoto(photoId);
    }

    // ------------------------------------------------------------------------------------------
    // Poster photos
    // ------------------------------------------------------------------------------------------

    public bool HasUploadedPosterPhoto(string posterId)
    {
        return FindPosterBinding(posterId) is not null;
    }

    /// <summary>
    /// The image of the poster's uploaded photo on this computer. When it is not here yet, it is
    /// asked for from the host.
    /// </summary>
    public bool TryGetUploadedPosterPhotoPath(string posterId, out string path)
    {
        path = "";
        UploadedPosterPhotoState? binding = FindPosterBinding(posterId);
        if (binding is null)
            return false;
        if (TryGetLocalPhotoPath(binding.PhotoId, out path) || TryGetLocalPhotoPath(binding.FileName, out path))
            return true;
        services.PhotoSharing.RequestPhoto(binding.PhotoId);
        return false;
    }

    /// <summary>What the player held in the poster's uploaded photo; false when the photo shows nothing held.</summary>
    public bool TryGetUploadedPosterHeldItem(string posterId, [NotNullWhen(true)] out PhotoItemFact? item)
    {
        item = null;
        UploadedPosterPhotoState? binding = FindPosterBinding(posterId);
        PhotoState? photo = binding is null ? null : FindPhoto(binding.PhotoId);
        PhotoItemFact? held = photo?.Evidence?.Player?.HeldItem;
        if (held is null || (string.IsNullOrWhiteSpace(held.ItemId) && string.IsNullOrWhiteSpace(held.QualifiedItemId)))
            return false;
        item = held;
        return true;
    }

    // ------------------------------------------------------------------------------------------
    // Matching
    // ------------------------------------------------------------------------------------------

    /// <summary>
    /// Matches up to <see cref="MatchesPerTick"/> waiting photos against the photo conditions and
    /// binds each photo to the posters whose condition it meets: a poster with no photo yet takes
    /// it, one that has a photo only when it allows replacing.
    /// </summary>
    public void ProcessBackgroundMatches()
    {
        if (!Context.IsWorldReady)
            return;
        int processed = 0;
        bool changed = false;
        while (processed < MatchesPerTick && matchQueue.TryDequeue(out string? photoId))
        {
            if (!queuedMatchIds.Remove(photoId))
                continue;
            PhotoState? photo = FindPhoto(photoId);
            if (photo is null || !CanMatch(photo))
                continue;
            processed++;
            changed |= MatchPhoto(photo);
        }

        if (!changed)
            return;
        AlbumRevision++;
        services.Posters.InvalidateEffectStateCache();
        services.Save.Save();
    }

    private bool MatchPhoto(PhotoState photo)
    {
        PhotoEvidenceSnapshot evidence = photo.Evidence ?? new PhotoEvidenceSnapshot();
        List<string> conditionIds = services.Data.PhotoConditions.Values
            .Where(condition => MatchesCondition(condition, evidence))
            .Select(condition => condition.Id)
            .ToList();
        var conditionSet = conditionIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
        List<PosterDef> posters = services.Data.Posters.Values
            .Where(poster => !string.IsNullOrWhiteSpace(poster.PhotoConditionId) && conditionSet.Contains(poster.PhotoConditionId))
            .OrderBy(poster => poster.Id, StringComparer.OrdinalIgnoreCase)
            .ToList();
        photo.MatchedPhotoConditionIds = conditionIds;
        photo.MatchedPosterIds = posters.Select(poster => poster.Id).ToList();
        photo.MatchStatus = posters.Count > 0 ? MatchStatusMatched : MatchStatusNoMatch;
        // The host only binds a poster to a photo it knows matched that poster, so a farmhand
        // sends the matched photo again before asking for the bindings.
        if (!Context.IsMainPlayer && posters.Count > 0)
            services.PhotoSharing.PublishLocalPhoto(photo);

        foreach (PosterDef poster in posters)
        {
            UploadedPosterPhotoState? existing = FindPosterBinding(poster.Id);
            if (existing is not null && !poster.CanReplaceUploadedPhoto)
                continue;
            services.Save.Current.UploadedPosterPhotos.RemoveAll(binding => binding.PosterId.Equals(poster.Id, StringComparison.OrdinalIgnoreCase));
            services.Save.Current.UploadedPosterPhotos.Add(new UploadedPosterPhotoState
            {
                PosterId = poster.Id,
                PhotoId = photo.PhotoId,
                FileName = photo.FileName,
                UploadedUtcTicks = DateTime.UtcNow.Ticks,
            });
            photo.UploadedPosterId = poster.Id;
            services.PhotoSharing.PublishPosterBinding(poster.Id, photo.PhotoId);
            services.Monitor.Log($"COS photo uploaded to poster: poster={poster.Id}, photo={photo.PhotoId[..Math.Min(12, photo.PhotoId.Length)]}", LogLevel.Info);
        }

        return true;
    }

    /// <summary>
    /// Every All block holds, at least one Any block holds (when there are any), and no Not block
    /// holds. A condition with no blocks matches nothing.
    /// </summary>
    private bool MatchesCondition(PhotoConditionDef condition, PhotoEvidenceSnapshot evidence)
    {
        PhotoConditionBlockDef[] all = condition.All ?? [];
        PhotoConditionBlockDef[] any = condition.Any ?? [];
        PhotoConditionBlockDef[] not = condition.Not ?? [];
        if (all.Length == 0 && any.Length == 0)
            return false;
        return all.All(block => MatchesBlock(block, evidence))
            && (any.Length == 0 || any.Any(block => MatchesBlock(block, evidence)))
            && !not.Any(block => MatchesBlock(block, evidence));
    }

    private bool MatchesBlock(PhotoConditionBlockDef block, PhotoEvidenceSnapshot evidence)
    {
        PlayerPhotoFact player = evidence.Player ?? new PlayerPhotoFact();
        switch ((block.Type ?? "").Trim().ToLowerInvariant())
        {
            case "time":
                return IsTimeInRange(evidence.TimeOfDay, block.From, block.To);
            case "season":
                return SameText(block.Season, evidence.Season);
            case "weather":
                return SameText(block.Weather, evidence.Weather);
            case "festival":
                return evidence.IsFestivalDay;
            case "location":
                return (string.IsNullOrWhiteSpace(block.LocationName) || SameText(block.LocationName, evidence.LocationName))
                    && (string.IsNullOrWhiteSpace(block.LocationFamily) || SameText(block.LocationFamily, evidence.LocationFamily))
                    && (!block.OutdoorsOnly || evidence.IsOutdoors)
                    && (!block.IndoorsOnly || !evidence.IsOutdoors);
            case "player_in_frame":
                return player.InFrame;
            case "held_item":
                return (!block.RequireInFrame || player.InFrame) && ItemFactMatches(block, player.HeldItem);
            case "item_in_frame":
                return IsCountInRange(CountItemsInFrame(block, evidence), block);
            case "npc_in_frame":
                return IsCountInRange(evidence.Entities.Count(entity => entity.InFrame && NpcMatches(block, entity)), block);
            case "action":
                PhotoActionFact action = evidence.RecentAction ?? new PhotoActionFact();
                return action.Action.Length > 0
                    && (string.IsNullOrWhiteSpace(block.Action) || SameText(block.Action, action.Action))
                    && (string.IsNullOrWhiteSpace(block.ToolType) || SameText(block.ToolType, action.ToolType))
                    && action.AgeTicks <= Math.Max(0, block.WithinTicks)
                    && (!block.RequireTargetInFrame || action.TargetInFrame);
            default:
                if (loggedUnknownConditionTypes.Add(block.Type ?? ""))
                    services.Monitor.Log($"COS photo condition block type '{block.Type}' is not known; it never matches.", LogLevel.Warn);
                return false;
        }
    }

    /// <summary>Things in the frame matching the block: placed items, shelf stock, and what the player holds when in frame.</summary>
    private static int CountItemsInFrame(PhotoConditionBlockDef block, PhotoEvidenceSnapshot evidence)
    {
        int count = 0;
        foreach (PhotoEntityFact entity in evidence.Entities.Where(entity => entity.InFrame))
        {
            if (entity.Kind is "object" or "furniture"
                && ItemMatches(block, entity.ItemId, entity.QualifiedItemId, entity.Name, entity.ContextTags))
                count++;
            if (entity.Kind == "shelf"
                && (string.IsNullOrWhiteSpace(block.ShelfTypeId) || SameText(block.ShelfTypeId, entity.ShelfTypeId)))
                count += entity.ShelfItems.Count(item => ItemFactMatches(block, item));
        }

        if (evidence.Player?.InFrame == true && ItemFactMatches(block, evidence.Player.HeldItem))
            count++;
        return count;
    }

    private static bool ItemFactMatches(PhotoConditionBlockDef block, PhotoItemFact? item)
    {
        return item is not null && ItemMatches(block, item.ItemId, item.QualifiedItemId, item.Name, item.ContextTags);
    }

    private static bool ItemMatches(PhotoConditionBlockDef block, string itemId, string qualifiedItemId, string name, IReadOnlyCollection<string>? contextTags)
    {
        if (string.IsNullOrWhiteSpace(itemId) && string.IsNullOrWhiteSpace(qualifiedItemId))
            return false;
        if (!string.IsNullOrWhiteSpace(block.ItemId) && !SameText(block.ItemId, itemId) && !SameText(block.ItemId, qualifiedItemId))
            return false;
        if (!string.IsNullOrWhiteSpace(block.QualifiedItemId) && !SameText(block.QualifiedItemId, qualifiedItemId))
            return false;
        if (!string.IsNullOrWhiteSpace(block.Name) && !SameText(block.Name, name))
            return false;
        return string.IsNullOrWhiteSpace(block.ContextTag)
            || contextTags?.Contains(block.ContextTag, StringComparer.OrdinalIgnoreCase) == true
            || ItemContextTagManager.HasBaseTag(qualifiedItemId, block.ContextTag);
    }

    private static bool NpcMatches(PhotoConditionBlockDef block, PhotoEntityFact entity)
    {
        return entity.Kind is "npc" or "pet"
            && (string.IsNullOrWhiteSpace(block.NpcName) || SameText(block.NpcName, entity.Name))
            && (string.IsNullOrWhiteSpace(block.Kind) || SameText(block.Kind, entity.Kind))
            && (!block.OnlyVillagers || entity.IsVillager)
            && (block.IncludeCosRuntime || !entity.IsCosRuntime)
            && entity.FriendshipHearts >= block.MinHearts
            && entity.FriendshipHearts <= block.MaxHearts;
    }

    private static bool IsCountInRange(int count, PhotoConditionBlockDef block)
    {
        return count >= block.Min && count <= block.Max;
    }

    /// <summary>
    /// Times are "HHMM" like the game's clock; the range includes both ends and may run past
    /// midnight (From later than To). A missing end leaves that side open.
    /// </summary>
    private static bool IsTimeInRange(int timeOfDay, string from, string to)
    {
        int start = int.TryParse(from, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsedFrom) ? parsedFrom : int.MinValue;
        int end = int.TryParse(to, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsedTo) ? parsedTo : int.MaxValue;
        return start <= end
            ? timeOfDay >= start && timeOfDay <= end
            : timeOfDay >= start || timeOfDay <= end;
    }

    private static bool SameText(string? expected, string? actual)
    {
        return (expected ?? "").Trim().Equals((actual ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
    }

    // ------------------------------------------------------------------------------------------
    // Lifecycle
    // ------------------------------------------------------------------------------------------

    /// <summary>Photos whose matching never ran (e.g. the game closed first) are matched again.</summary>
    public void OnSaveLoaded()
    {
        ResetRuntime();
        AlbumRevision++;
        QueueWaitingMatches();
    }

    public void OnReturnedToTitle()
    {
        ResetRuntime();
        AlbumRevision++;
    }

    /// <summary>The shared album changed (host or catalog from the host): poster effects re-check, waiting photos get matched.</summary>
    public void OnSharedCatalogChanged()
    {
        AlbumRevision++;
        QueueWaitingMatches();
    }

    /// <summary>A photo's image arrived from another player, so it can be shown now.</summary>
    public void OnSharedAssetAvailable(string photoId)
    {
        AlbumRevision++;
    }

    /// <summary>Drops the camera frame art, so it is loaded again (content or language changed).</summary>
    public void InvalidateContentCaches()
    {
        cameraFrameTexture = null;
        cameraFrameTextureFailed = false;
    }

    /// <summary>The cos_photo_debug command: what the newest photo shows and what it matched.</summary>
    public void LogLastPhotoDiagnostics()
    {
        PhotoState? photo = FindPhoto(lastPhotoId)
            ?? services.Save.Current.Photos.OrderByDescending(candidate => candidate.CreatedUtcTicks).FirstOrDefault();
        if (photo is null)
        {
            services.Monitor.Log("COS photo debug: no photo has been taken.", LogLevel.Info);
            return;
        }

        PhotoEvidenceSnapshot evidence = photo.Evidence ?? new PhotoEvidenceSnapshot();
        bool local = TryGetLocalPhotoPath(photo.PhotoId, out string path);
        services.Monitor.Log(
            $"COS photo debug: id={photo.PhotoId}, file={(local ? path : "missing")}, bytes={photo.ByteLength}, location={photo.LocationName} ({evidence.LocationFamily}, outdoors={evidence.IsOutdoors}), "
            + $"date={photo.Season} {photo.Day} y{photo.Year} {photo.TimeOfDay}, weather={evidence.Weather}, frame={evidence.CaptureX},{evidence.CaptureY} {evidence.CaptureWidth}x{evidence.CaptureHeight}, "
            + $"playerInFrame={photo.PlayerInFrame}, held={evidence.Player?.HeldItem?.QualifiedItemId}, action={evidence.RecentAction?.Action}/{evidence.RecentAction?.AgeTicks}t, "
            + $"status={photo.MatchStatus}, conditions=[{string.Join(",", photo.MatchedPhotoConditionIds)}], posters=[{string.Join(",", photo.MatchedPosterIds)}], uploadedTo={photo.UploadedPosterId}",
            LogLevel.Info);
        foreach (PhotoEntityFact entity in evidence.Entities)
        {
            services.Monitor.Log(
                $"COS photo debug entity: kind={entity.Kind}, name={entity.Name}, item={entity.QualifiedItemId}, tile={entity.TileX},{entity.TileY}, distance={entity.DistanceToPlayerTiles:0.0}, shelfItems={entity.ShelfItems.Count}, tags=[{string.Join(",", entity.ContextTags)}]",
                LogLevel.Info);
        }
    }

    private void ResetRuntime()
    {
        pendingCaptureBounds = null;
        lastAction = null;
        lastPhotoId = "";
        matchQueue.Clear();
        queuedMatchIds.Clear();
    }

    private void QueueWaitingMatches()
    {
        foreach (PhotoState photo in services.Save.Current.Photos
                     .Where(photo => photo.MatchStatus.Equals(MatchStatusPending, StringComparison.OrdinalIgnoreCase) && CanMatch(photo)))
            QueueMatch(photo.PhotoId);
    }

    private void QueueMatch(string photoId)
    {
        if (!string.IsNullOrWhiteSpace(photoId) && queuedMatchIds.Add(photoId))
            matchQueue.Enqueue(photoId);
    }

    /// <summary>The host matches every photo with evidence; a farmhand only its own, which it then sends to the host.</summary>
    private static bool CanMatch(PhotoState photo)
    {
        return photo.EvidenceVersion > 0
            && (Context.IsMainPlayer || photo.OwnerPlayerId == (Game1.player?.UniqueMultiplayerID ?? 0));
    }

    // ------------------------------------------------------------------------------------------
    // Frame read-back and evidence
    // ------------------------------------------------------------------------------------------

    /// <summary>
    /// Reads the area back from the surface the frame was drawn on (the bound render target, else
    /// the back buffer) and encodes it as PNG. The sprite batch the frame is drawn with is still
    /// open at this point, so it is ended to put its sprites on the surface and begun again for
    /// whatever is drawn after. Null when the area lies outside the surface.
    /// </summary>
    private static byte[]? CaptureFramePng(Rectangle uiBounds)
    {
        GraphicsDevice device = Game1.graphics.GraphicsDevice;
        RenderTargetBinding[] bindings = device.GetRenderTargets();
        RenderTarget2D? target = bindings.Length > 0 ? bindings[0].RenderTarget as RenderTarget2D : null;
        int surfaceWidth = target?.Width ?? device.PresentationParameters.BackBufferWidth;
        int surfaceHeight = target?.Height ?? device.PresentationParameters.BackBufferHeight;
        // UI coordinates to surface pixels: the UI viewport spans the whole surface.
        float scaleX = surfaceWidth / (float)Math.Max(1, Game1.uiViewport.Width);
        float scaleY = surfaceHeight / (float)Math.Max(1, Game1.uiViewport.Height);
        Rectangle area = Rectangle.Intersect(
            new Rectangle(
                (int)MathF.Round(uiBounds.X * scaleX),
                (int)MathF.Round(uiBounds.Y * scaleY),
                (int)MathF.Round(uiBounds.Width * scaleX),
                (int)MathF.Round(uiBounds.Height * scaleY)),
            new Rectangle(0, 0, surfaceWidth, surfaceHeight));
        if (area.Width <= 0 || area.Height <= 0)
            return null;

        var pixels = new Color[area.Width * area.Height];
        SpriteBatch batch = Game1.spriteBatch;
        bool batchWasOpen = false;
        try
        {
            batch.End();
            batchWasOpen = true;
        }
        catch (InvalidOperationException)
        {
            // Nothing was being drawn through the batch; the surface already holds the frame.
        }

        try
        {
            if (target is not null)
                CopyArea(target, area, pixels);
            else
                device.GetBackBufferData(area, pixels, 0, pixels.Length);
        }
        finally
        {
            if (batchWasOpen)
                batch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp);
        }

        // A photo is opaque whatever the surface kept in its alpha channel.
        for (int index = 0; index < pixels.Length; index++)
            pixels[index].A = byte.MaxValue;

        using var texture = new Texture2D(device, area.Width, area.Height);
        texture.SetData(pixels);
        using var stream = new MemoryStream();
        texture.SaveAsPng(stream, area.Width, area.Height);
        return stream.ToArray();
    }

    /// <summary>
    /// Reads the whole render target and copies the area out of it: reading only a part of a
    /// render target does not give its drawn pixels on every graphics back end.
    /// </summary>
    private static void CopyArea(RenderTarget2D target, Rectangle area, Color[] pixels)
    {
        var whole = new Color[target.Width * target.Height];
        target.GetData(whole);
        for (int row = 0; row < area.Height; row++)
            Array.Copy(whole, (area.Y + row) * target.Width + area.X, pixels, row * area.Width, area.Width);
    }

    private PhotoState CreatePhotoState(string photoId, long byteLength, Rectangle uiBounds)
    {
        Farmer player = Game1.player;
        GameLocation location = player.currentLocation;
        // UI coordinates to world pixels: the UI viewport and the world viewport show the same screen.
        float worldPerUiX = Game1.viewport.Width / (float)Math.Max(1, Game1.uiViewport.Width);
        float worldPerUiY = Game1.viewport.Height / (float)Math.Max(1, Game1.uiViewport.Height);
        var frame = new Rectangle(
            Game1.viewport.X + (int)MathF.Round(uiBounds.X * worldPerUiX),
            Game1.viewport.Y + (int)MathF.Round(uiBounds.Y * worldPerUiY),
            (int)MathF.Round(uiBounds.Width * worldPerUiX),
            (int)MathF.Round(uiBounds.Height * worldPerUiY));

        PhotoEvidenceSnapshot evidence = new()
        {
            Version = EvidenceVersion,
            CaptureX = frame.X,
            CaptureY = frame.Y,
            CaptureWidth = frame.Width,
            CaptureHeight = frame.Height,
            IsOutdoors = location.IsOutdoors,
            Year = Game1.year,
            Day = Game1.dayOfMonth,
            TimeOfDay = Game1.timeOfDay,
            IsFestivalDay = Game1.isFestival(),
            MineLevel = GetMineLevel(location),
            LocationName = location.NameOrUniqueName,
            LocationFamily = GetLocationFamily(location),
            Season = Game1.currentSeason,
            Weather = GetWeather(),
            Player = CreatePlayerFact(player, frame),
            RecentAction = CreateRecentActionFact(location, frame),
            Entities = CollectEntities(location, player, frame),
        };

        return new PhotoState
        {
            PhotoId = photoId,
            FileName = PhotoSharingService.GetContentFileName(photoId),
            OwnerPlayerId = player.UniqueMultiplayerID,
            LocationName = location.NameOrUniqueName,
            ByteLength = byteLength,
            Year = Game1.year,
            Season = Game1.currentSeason,
            Day = Game1.dayOfMonth,
            TimeOfDay = Game1.timeOfDay,
            MatchStatus = MatchStatusPending,
            PlayerInFrame = evidence.Player.InFrame,
            CreatedUtcTicks = DateTime.UtcNow.Ticks,
            Evidence = evidence,
            EvidenceVersion = EvidenceVersion,
        };
    }

    private PlayerPhotoFact CreatePlayerFact(Farmer player, Rectangle frame)
    {
        Tool? tool = player.CurrentTool;
        return new PlayerPhotoFact
        {
            TileX = player.TilePoint.X,
            TileY = player.TilePoint.Y,
            FacingDirection = player.FacingDirection,
            InFrame = frame.Intersects(player.GetBoundingBox()),
            IsRidingHorse = player.isRidingHorse(),
            IsMoving = player.isMoving(),
            IsFishing = tool is FishingRod && player.UsingTool,
            IsWatering = tool is WateringCan && player.UsingTool,
            HeldItem = CreateItemFact(player.ActiveItem),
            CurrentTool = CreateItemFact(tool),
            Hat = CreateItemFact(player.hat.Value),
        };
    }

    private PhotoActionFact CreateRecentActionFact(GameLocation location, Rectangle frame)
    {
        if (lastAction is null)
            return new PhotoActionFact();
        bool sameLocation = lastAction.LocationName.Equals(location.NameOrUniqueName, StringComparison.OrdinalIgnoreCase);
        var targetCenter = new Point(lastAction.TargetTileX * Game1.tileSize + Game1.tileSize / 2, lastAction.TargetTileY * Game1.tileSize + Game1.tileSize / 2);
        return new PhotoActionFact
        {
            Action = lastAction.Action,
            ToolType = lastAction.ToolType,
            ToolItemId = lastAction.ToolItemId,
            ToolQualifiedItemId = lastAction.ToolQualifiedItemId,
            LocationName = lastAction.LocationName,
            TargetTileX = lastAction.TargetTileX,
            TargetTileY = lastAction.TargetTileY,
            FacingDirection = lastAction.FacingDirection,
            Tick = lastAction.Tick,
            AgeTicks = Math.Max(0, Game1.ticks - lastAction.Tick),
            TargetInFrame = sameLocation && frame.Contains(targetCenter),
        };
    }

    /// <summary>
    /// The things inside the frame: characters, placed objects and furniture, and the mod's
    /// shelves with their stock. Nearest to the player first, at most <see cref="MaxEvidenceEntities"/>.
    /// </summary>
    private List<PhotoEntityFact> CollectEntities(GameLocation location, Farmer player, Rectangle frame)
    {
        var entities = new List<PhotoEntityFact>();
        Vector2 playerTile = player.Tile;

        foreach (NPC npc in location.characters.Where(npc => npc is not null && frame.Intersects(npc.GetBoundingBox())))
        {
            Friendship? friendship = player.friendshipData.TryGetValue(npc.Name, out Friendship? found) ? found : null;
            entities.Add(new PhotoEntityFact
            {
                Kind = npc is Pet ? "pet" : "npc",
                Name = npc.Name,
                DisplayName = npc.displayName,
                TileX = npc.TilePoint.X,
                TileY = npc.TilePoint.Y,
                InFrame = true,
                IsVillager = npc.IsVillager,
                IsCosRuntime = RuntimeNpcRouteService.IsRuntimeNpcName(npc.Name),
                FriendshipPoints = friendship?.Points ?? 0,
                FriendshipHearts = (friendship?.Points ?? 0) / 250,
            });
        }

        foreach ((Vector2 tile, Object placed) in location.objects.Pairs)
        {
            if (placed is null || !frame.Intersects(GetTileBounds(tile)))
                continue;
            entities.Add(CreateItemEntity("object", placed, tile));
        }

        foreach (var furniture in location.furniture)
        {
            if (furniture is null || !frame.Intersects(GetTileBounds(furniture.TileLocation)))
                continue;
            entities.Add(CreateItemEntity("furniture", furniture, furniture.TileLocation));
        }

        foreach (ShelfState shelf in services.Save.Current.Shelves.Where(shelf =>
                     shelf.LocationName.Equals(location.NameOrUniqueName, StringComparison.OrdinalIgnoreCase)
                     && frame.Intersects(GetTileBounds(new Vector2(shelf.TileX, shelf.TileY)))))
        {
            List<PhotoItemFact> stock = services.Store.EnumerateShelfBatches(shelf)
                .Where(entry => entry.Batch.Quantity > 0)
                .Select(entry => CreateStockFact(entry.Batch, entry.Item))
                .ToList();
            entities.Add(new PhotoEntityFact
            {
                Kind = "shelf",
                Name = shelf.ShelfDefId,
                ShelfTypeId = shelf.ShelfDefId,
                TileX = shelf.TileX,
                TileY = shelf.TileY,
                InFrame = true,
                ShelfStockQuantity = stock.Sum(item => item.Quantity),
                ShelfItems = stock,
            });
        }

        foreach (PhotoEntityFact entity in entities)
            entity.DistanceToPlayerTiles = Vector2.Distance(playerTile, new Vector2(entity.TileX, entity.TileY));
        return entities
            .OrderBy(entity => entity.DistanceToPlayerTiles)
            .Take(MaxEvidenceEntities)
            .ToList();
    }

    private PhotoEntityFact CreateItemEntity(string kind, Item item, Vector2 tile)
    {
        PhotoItemFact fact = CreateItemFact(item);
        return new PhotoEntityFact
        {
            Kind = kind,
            Category = fact.Category,
            Name = fact.Name,
            DisplayName = fact.DisplayName,
            ItemId = fact.ItemId,
            QualifiedItemId = fact.QualifiedItemId,
            TileX = (int)tile.X,
            TileY = (int)tile.Y,
            InFrame = true,
            ContextTags = fact.ContextTags,
        };
    }

    private PhotoItemFact CreateItemFact(Item? item)
    {
        if (item is null)
            return new PhotoItemFact();
        var fact = new PhotoItemFact
        {
            Category = item.Category,
            ItemId = item.ItemId,
            QualifiedItemId = item.QualifiedItemId,
            Name = item.Name,
            DisplayName = item.DisplayName,
            TypeName = item.GetType().Name,
            Quantity = Math.Max(1, item.Stack),
            ValueTagIds = services.Store.GetItemValueTagIds(item).ToList(),
        };
        if (item is Object obj)
        {
            fact.PreserveType = obj.preserve.Value?.ToString() ?? "";
            fact.PreservedItemId = obj.preservedParentSheetIndex.Value ?? "";
        }

        var tags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (services.Store.TryGetItemDefFromItem(item, out CosItemDef? def) && def is not null)
            tags.UnionWith(services.Store.GetMarketContextTags(def));
        string? categoryTag = item.Category switch
        {
            Object.FishCategory => "category_fish",
            Object.EggCategory => "category_egg",
            Object.MilkCategory => "category_milk",
            Object.CookingCategory => "category_cooking",
            Object.VegetableCategory => "category_vegetable",
            Object.FruitsCategory => "category_fruit",
            _ => null,
        };
        if (categoryTag is not null)
            tags.Add(categoryTag);
        fact.ContextTags = tags.OrderBy(tag => tag, StringComparer.OrdinalIgnoreCase).ToList();
        return fact;
    }

    private PhotoItemFact CreateStockFact(ShelfStockBatchState batch, CosItemDef item)
    {
        return new PhotoItemFact
        {
            Category = 0,
            ItemId = string.IsNullOrWhiteSpace(item.StardewObjectId) ? item.Id : item.StardewObjectId,
            QualifiedItemId = item.QualifiedItemId,
            PreserveType = batch.PreserveType,
            PreservedItemId = batch.PreservedItemId,
            Name = item.Id,
            DisplayName = services.Store.GetItemDisplayName(item),
            TypeName = "ShelfStock",
            Quantity = Math.Max(1, batch.Quantity),
            FreshnessState = services.Store.GetShelfLifeState(batch, item),
            ValueTagIds = batch.ValueTagIds.ToList(),
            ContextTags = services.Store.GetMarketContextTags(item).OrderBy(tag => tag, StringComparer.OrdinalIgnoreCase).ToList(),
        };
    }

    private static Rectangle GetTileBounds(Vector2 tile)
    {
        return new Rectangle((int)tile.X * Game1.tileSize, (int)tile.Y * Game1.tileSize, Game1.tileSize, Game1.tileSize);
    }

    /// <summary>The weather of the day, as the game names its weathers.</summary>
    private static string GetWeather()
    {
        if (Game1.isLightning)
            return "Storm";
        if (Game1.isGreenRain)
            return "GreenRain";
        if (Game1.isRaining)
            return "Rain";
        if (Game1.isSnowing)
            return "Snow";
        if (Game1.isDebrisWeather)
            return "Wind";
        return "Sun";
    }

    /// <summary>A location's name without the number that tells its copies or floors apart, e.g. UndergroundMine12 gives UndergroundMine.</summary>
    private static string GetLocationFamily(GameLocation location)
    {
        return location.Name.TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9');
    }

    private static int GetMineLevel(GameLocation location)
    {
        if (location is not MineShaft)
            return 0;
        string digits = location.Name[GetLocationFamily(location).Length..];
        return int.TryParse(digits, NumberStyles.Integer, CultureInfo.InvariantCulture, out int level) ? level : 0;
    }

    private string GetPhotoDirectory()
    {
        return Path.Combine(services.Helper.DirectoryPath, "photos", Game1.uniqueIDForThisGame.ToString(CultureInfo.InvariantCulture));
    }

    private PhotoState? FindPhoto(string? photoId)
    {
        string normalized = PhotoSharingService.NormalizePhotoId(photoId);
        return normalized.Length == 0
            ? null
            : services.Save.Current.Photos.FirstOrDefault(photo => photo.PhotoId.Equals(normalized, StringComparison.OrdinalIgnoreCase));
    }

    private UploadedPosterPhotoState? FindPosterBinding(string posterId)
    {
        if (string.IsNullOrWhiteSpace(posterId))
            return null;
        return services.Save.Current.UploadedPosterPhotos.FirstOrDefault(binding =>
            binding.PosterId.Equals(posterId, StringComparison.OrdinalIgnoreCase)
            && (!string.IsNullOrWhiteSpace(binding.PhotoId) || !string.IsNullOrWhiteSpace(binding.FileName)));
    }
}
