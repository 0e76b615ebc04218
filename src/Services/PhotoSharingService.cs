/*
 * Keeps a shared photo library in step between the multiplayer host and farmhands using mod
 * messages. The host's save is the authoritative copy: farmhands send change requests, and the
 * host applies them, bumps a revision counter and broadcasts a full catalog that farmhands merge
 * into their own save. Photo IDs are SHA-256 content hashes, so image bytes can be checked on
 * arrival. Images travel in 32 KiB chunks that Update drains from a queue two per tick. The
 * receiver reassembles the chunks, checks the hash and the PNG header, and writes the file through
 * a temporary path. Reset or OnSaveLoaded must run before use so the queues and revision start
 * clean for each save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using CommercializationOfStardewValley.Models;
using StardewModdingAPI;
using StardewModdingAPI.Events;
using StardewValley;

namespace CommercializationOfStardewValley.Services;

public sealed class PhotoSharingService
{
    /// <summary>
    /// OnModMessageReceived drops any message with a different type or from a different mod ID.
    /// </summary>
    private const string MessageType = "CosPhotoLibraryV1";
    /// <summary>
    /// A 100,000-byte photo becomes (100000 + 32767) / 32768 = 4 chunks, and the last one holds
    /// 1,696 bytes.
    /// </summary>
    private const int ChunkSize = 32 * 1024;
    /// <summary>
    /// Update sends at most this many chunks per tick, so the 4-chunk example above takes two ticks
    /// to send.
    /// </summary>
    private const int ChunksPerTick = 2;
    /// <summary>
    /// The 8 MiB limit is checked on upsert, before queuing an outgoing transfer, and on every
    /// incoming chunk.
    /// </summary>
    private const int MaxPhotoBytes = 8 * 1024 * 1024;
    private readonly ServiceHub services;
    /// <summary>
    /// First-in first-out queue filled by QueuePhotoTransfer and drained by Update.
    /// </summary>
    private readonly Queue<OutgoingChunk> outgoingChunks = new();
    /// <summary>
    /// Partly received photos, keyed as "senderId:PHOTOID", so two senders of the same photo never
    /// mix their chunks.
    /// </summary>
    private readonly Dictionary<string, IncomingPhoto> incomingPhotos = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Photo IDs this farmhand has already asked the host for, so each ID is requested once until
    /// it arrives or an Available message clears it.
    /// </summary>
    private readonly HashSet<string> requestedPhotoIds = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The host increments this on every committed change. Farmhands keep the highest value they
    /// have seen and ignore catalogs with a lower one.
    /// </summary>
    private long revision;

    public PhotoSharingService(ServiceHub services)
    {
        this.services = services;
    }

    /// <summary>
    /// Seeds the revision from the save and clamps negative values to zero. The host then
    /// broadcasts its catalog. A farmhand asks for the catalog and republishes each of its own
    /// valid photos whose file exists on disk, so the host learns about them.
    /// </summary>
    public void OnSaveLoaded()
    {
        Reset();
        revision = Math.Max(0, services.Save.Current.PersistenceRevision);
        if (!Context.IsMultiplayer)
            return;

        if (Context.IsMainPlayer)
        {
            BroadcastCatalog();
            return;
        }

        SendToHost(new CosPhotoLibraryMessage { Kind = "CatalogRequest" });
        foreach (PhotoState photo in services.Save.Current.Photos.Where(photo =>
                     IsValidPhotoId(photo.PhotoId) && File.Exists(services.Photos.GetPhotoPath(photo.PhotoId))))
            PublishLocalPhoto(photo);
    }

    public void OnReturnedToTitle()
    {
        Reset();
    }

    public void Reset()
    {
        outgoingChunks.Clear();
        incomingPhotos.Clear();
        requestedPhotoIds.Clear();
        revision = 0;
    }

    public void Update()
    {
        if (!Context.IsWorldReady)
            return;
        // The loop stops at the per-tick limit or when the queue is empty; whatever is left waits
        // for later ticks.
        for (int sent = 0; sent < ChunksPerTick && outgoingChunks.Count > 0; sent++)
        {
            OutgoingChunk chunk = outgoingChunks.Dequeue();
            // Each chunk goes only to its target player and only to this mod on that client.
            services.Helper.Multiplayer.SendMessage(new CosPhotoLibraryMessage
            {
                FarmId = Game1.uniqueIDForThisGame,
                Kind = "Chunk",
                PhotoId = chunk.PhotoId,
                ChunkIndex = chunk.Index,
                ChunkCount = chunk.Count,
                TotalBytes = chunk.TotalBytes,
                ChunkData = chunk.Data
            }, MessageType, [services.Manifest.UniqueID], [chunk.TargetPlayerId]);
            services.NetworkDiagnostics.RecordSent("photo-chunk");
        }
    }

    /// <summary>
    /// A newly connected peer gets the current catalog straight from the host.
    /// </summary>
    public void OnPeerConnected(long playerId)
    {
        if (Context.IsMainPlayer && Context.IsWorldReady)
            SendCatalog(playerId);
    }

    /// <summary>
    /// Normalizes the ID and file name in place and fills a zero owner with the local player. On
    /// the host the method does not insert the photo; it only commits and broadcasts the current
    /// save. A farmhand sends an Upsert for the host to apply.
    /// </summary>
    public void PublishLocalPhoto(PhotoState photo)
    {
        if (!IsValidPhotoId(photo.PhotoId))
            return;
        photo.PhotoId = NormalizePhotoId(photo.PhotoId);
        photo.FileName = GetContentFileName(photo.PhotoId);
        photo.OwnerPlayerId = photo.OwnerPlayerId == 0
            ? Game1.player?.UniqueMultiplayerID ?? 0
            : photo.OwnerPlayerId;

        if (Context.IsMainPlayer)
        {
            CommitHostChange();
            return;
        }

        SendToHost(new CosPhotoLibraryMessage { Kind = "Upsert", Photo = photo, PhotoId = photo.PhotoId });
    }

    /// <summary>
    /// All the Publish methods follow one pattern. On the host, the caller's change already made to
    /// the save is committed and broadcast. On a farmhand, the change is sent to the host and comes
    /// back through the next catalog.
    /// </summary>
    public void PublishDelete(string photoId)
    {
        if (Context.IsMainPlayer)
        {
            CommitHostChange();
            return;
        }

        SendToHost(new CosPhotoLibraryMessage { Kind = "Delete", PhotoId = NormalizePhotoId(photoId) });
    }

    public void PublishFavorite(string photoId, bool favorite)
    {
        if (Context.IsMainPlayer)
        {
            CommitHostChange();
            return;
        }

        SendToHost(new CosPhotoLibraryMessage
        {
            Kind = "Favorite",
            PhotoId = NormalizePhotoId(photoId),
            Favorite = favorite
        });
    }

    public void PublishPosterBinding(string posterId, string photoId)
    {
        if (Context.IsMainPlayer)
        {
            CommitHostChange();
            return;
        }

        SendToHost(new CosPhotoLibraryMessage { Kind = "Poster", PosterId = posterId, PhotoId = NormalizePhotoId(photoId) });
    }

    public void PublishStorePhoto(string photoId)
    {
        if (Context.IsMainPlayer)
        {
            CommitHostChange();
            return;
        }

        SendToHost(new CosPhotoLibraryMessage { Kind = "Store", PhotoId = NormalizePhotoId(photoId) });
    }

    /// <summary>
    /// Only a farmhand in multiplayer requests photos. An invalid ID normalizes to an empty string,
    /// which fails the validity check.
    /// </summary>
    public void RequestPhoto(string photoId)
    {
        photoId = NormalizePhotoId(photoId);
        if (Context.IsMainPlayer || !Context.IsMultiplayer || !IsValidPhotoId(photoId))
            return;
        // Set.Add returns false for an ID already pending, so repeated calls send only one
        // Request.
        if (File.Exists(services.Photos.GetPhotoPath(photoId)) || !requestedPhotoIds.Add(photoId))
            return;
        SendToHost(new CosPhotoLibraryMessage { Kind = "Request", PhotoId = photoId });
    }

    /// <summary>
    /// Returns false only for messages from another mod or with another type. A message of this
    /// mod's type returns true even when it is malformed or ignored.
    /// </summary>
    public bool OnModMessageReceived(ModMessageReceivedEventArgs e)
    {
        if (!e.FromModID.Equals(services.Manifest.UniqueID, StringComparison.OrdinalIgnoreCase) ||
            !e.Type.Equals(MessageType, StringComparison.Ordinal))
            return false;

        CosPhotoLibraryMessage message;
        try
        {
            message = e.ReadAs<CosPhotoLibraryMessage>();
        }
        catch (Exception ex)
        {
            services.Monitor.Log($"COS ignored invalid photo-sharing message: {ex.Message}", LogLevel.Warn);
            return true;
        }

        // The protocol version and farm ID must both match; otherwise the message is consumed
        // without effect.
        if (message.ProtocolVersion != 1 || message.FarmId != Game1.uniqueIDForThisGame)
            return true;
        // Farmhands accept messages only from the host, while the host accepts messages from any
        // peer.
        if (!Context.IsMainPlayer && Game1.MasterPlayer?.UniqueMultiplayerID != e.FromPlayerID)
            return true;

        // Most kinds are guarded by role, and a kind that reaches the wrong role matches no case
        // and is ignored. Request and Chunk work both ways: the host serves downloads to
        // farmhands, and a farmhand uploads to the host after an Upsert.
        switch (message.Kind)
        {
            case "CatalogRequest" when Context.IsMainPlayer:
                SendCatalog(e.FromPlayerID);
                break;
            case "Catalog" when !Context.IsMainPlayer:
                ApplyCatalog(message);
                break;
            case "Upsert" when Context.IsMainPlayer:
                ReceivePhotoUpsert(message.Photo, e.FromPlayerID);
                break;
            // A Delete is applied only when the sender is the recorded owner of the photo.
            case "Delete" when Context.IsMainPlayer && FindPhoto(message.PhotoId)?.OwnerPlayerId == e.FromPlayerID:
                ReceiveDelete(message.PhotoId);
                break;
            case "Favorite" when Context.IsMainPlayer:
                ReceiveFavorite(message.PhotoId, message.Favorite);
                break;
            case "Poster" when Context.IsMainPlayer:
                ReceivePosterBinding(message.PosterId, message.PhotoId);
                break;
            case "Store" when Context.IsMainPlayer:
                ReceiveStorePhoto(message.PhotoId);
                break;
            case "Request":
                QueuePhotoTransfer(e.FromPlayerID, message.PhotoId);
                break;
            // The host now has the file, so the pending flag is cleared first; otherwise
            // RequestPhoto would see the old request and skip.
            case "Available" when !Context.IsMainPlayer:
                requestedPhotoIds.Remove(NormalizePhotoId(message.PhotoId));
                RequestPhoto(message.PhotoId);
                break;
            case "Chunk":
                ReceiveChunk(e.FromPlayerID, message);
                break;
        }

        return true;
    }

    /// <summary>
    /// Produces 64 uppercase hex characters, so identical images share one ID.
    /// </summary>
    public static string ComputePhotoId(string path)
    {
        using FileStream stream = File.OpenRead(path);
        using SHA256 sha256 = SHA256.Create();
        return Convert.ToHexString(sha256.ComputeHash(stream));
    }

    /// <summary>
    /// Returns an empty string for null or invalid input. A valid ID surrounded by spaces with
    /// lowercase hex comes back trimmed and in uppercase.
    /// </summary>
    public static string NormalizePhotoId(string? photoId)
    {
        string normalized = photoId?.Trim() ?? "";
        return IsValidPhotoId(normalized) ? normalized.ToUpperInvariant() : "";
    }

    public static string GetContentFileName(string photoId)
    {
        return NormalizePhotoId(photoId) + ".png";
    }

    /// <summary>
    /// 64 hex digits, either case, which is the hex length of a 32-byte SHA-256 hash.
    /// </summary>
    private static bool IsValidPhotoId(string? photoId)
    {
        return photoId is { Length: 64 } && photoId.All(Uri.IsHexDigit);
    }

    /// <summary>
    /// The message is silently dropped outside multiplayer or when there is no master player.
    /// FarmId is stamped here so the host's farm check passes.
    /// </summary>
    private void SendToHost(CosPhotoLibraryMessage message)
    {
        if (!Context.IsMultiplayer || Game1.MasterPlayer == null)
            return;
        message.FarmId = Game1.uniqueIDForThisGame;
        services.Helper.Multiplayer.SendMessage(message, MessageType, [services.Manifest.UniqueID],
            [Game1.MasterPlayer.UniqueMultiplayerID]);
    }

    private void BroadcastCatalog()
    {
        if (!Context.IsMainPlayer || !Context.IsMultiplayer)
            return;
        foreach (IMultiplayerPeer peer in services.Helper.Multiplayer.GetConnectedPlayers())
            SendCatalog(peer.PlayerID);
    }

    /// <summary>
    /// Builds a full snapshot of the save. Photos are stripped down through CreateManifestPhoto,
    /// and poster bindings and the store photo are resolved to IDs, falling back to lookup by
    /// legacy file name.
    /// </summary>
    private void SendCatalog(long playerId)
    {
        var message = new CosPhotoLibraryMessage
        {
            FarmId = Game1.uniqueIDForThisGame,
            Kind = "Catalog",
            Revision = revision,
            Photos = services.Save.Current.Photos.Select(CreateManifestPhoto).ToList(),
            PosterPhotos = services.Save.Current.UploadedPosterPhotos.Select(binding => new UploadedPosterPhotoState
            {
                PosterId = binding.PosterId,
                PhotoId = ResolvePhotoId(binding.PhotoId, binding.FileName),
                FileName = binding.FileName,
                UploadedUtcTicks = binding.UploadedUtcTicks
            }).ToList(),
            StorePhotoId = ResolvePhotoId(services.Save.Current.StorePhotoFileName,
                services.Save.Current.StorePhotoFileName)
        };
        services.Helper.Multiplayer.SendMessage(message, MessageType, [services.Manifest.UniqueID], [playerId]);
        services.NetworkDiagnostics.RecordSent("photo-catalog", message.Photos.Count);
    }

    /// <summary>
    /// A catalog with an equal revision is still applied; only a lower one is skipped. The host's
    /// list replaces the local photo list, and two kinds of local data survive: versioned evidence,
    /// and the local player's own photos the host does not list yet.
    /// </summary>
    private void ApplyCatalog(CosPhotoLibraryMessage message)
    {
        if (message.Revision < revision)
            return;
        revision = message.Revision;
        Dictionary<string, PhotoState> localPhotos = services.Save.Current.Photos
            .Where(photo => IsValidPhotoId(photo.PhotoId))
            .ToDictionary(photo => NormalizePhotoId(photo.PhotoId), StringComparer.OrdinalIgnoreCase);
        var merged = new List<PhotoState>();
        foreach (PhotoState photo in message.Photos.Where(photo => IsValidPhotoId(photo.PhotoId)))
        {
            string photoId = NormalizePhotoId(photo.PhotoId);
            // Local evidence is kept only when both versions are positive. Catalog photos carry
            // just a version stub from CreateManifestPhoto, so keeping the full local copy avoids
            // losing it.
            if (localPhotos.TryGetValue(photoId, out PhotoState? local) && local.EvidenceVersion > 0 &&
                local.Evidence?.Version > 0)
            {
                photo.Evidence = local.Evidence;
                photo.EvidenceVersion = local.EvidenceVersion;
            }

            photo.PhotoId = photoId;
            photo.FileName = GetContentFileName(photoId);
            merged.Add(photo);
        }

        long localPlayerId = Game1.player?.UniqueMultiplayerID ?? 0;
        merged.AddRange(localPhotos.Values.Where(photo =>
            photo.OwnerPlayerId == localPlayerId &&
            !merged.Any(entry => entry.PhotoId.Equals(photo.PhotoId, StringComparison.OrdinalIgnoreCase))));
        services.Save.Current.Photos = merged;
        // A null poster list from the host becomes an empty list.
        services.Save.Current.UploadedPosterPhotos = message.PosterPhotos ?? [];
        services.Save.Current.StorePhotoFileName = NormalizePhotoId(message.StorePhotoId);
        services.Photos.OnSharedCatalogChanged();
        services.Posters.InvalidateEffectStateCache();

        // Only images needed by poster bindings and the store are fetched right away; other photos
        // wait for explicit RequestPhoto calls.
        foreach (string photoId in services.Save.Current.UploadedPosterPhotos.Select(binding => binding.PhotoId)
                     .Append(services.Save.Current.StorePhotoFileName).Where(IsValidPhotoId))
            RequestPhoto(photoId);
    }

    /// <summary>
    /// The photo is stored with the sender as owner, whatever owner the message claims. An existing
    /// entry matches either by ID or by the sender's LegacyFileName, which links an older
    /// file-named entry to its hash ID.
    /// </summary>
    private void ReceivePhotoUpsert(PhotoState? photo, long senderPlayerId)
    {
        if (photo == null || !IsValidPhotoId(photo.PhotoId) || photo.ByteLength is < 1 or > MaxPhotoBytes)
            return;
        string photoId = NormalizePhotoId(photo.PhotoId);
        photo.PhotoId = photoId;
        photo.FileName = GetContentFileName(photoId);
        photo.OwnerPlayerId = senderPlayerId;
        photo.Evidence ??= new PhotoEvidenceSnapshot();
        PhotoState? existing = services.Save.Current.Photos.FirstOrDefault(candidate =>
            candidate.PhotoId.Equals(photoId, StringComparison.OrdinalIgnoreCase) ||
            (!string.IsNullOrWhiteSpace(photo.LegacyFileName) &&
             candidate.FileName.Equals(photo.LegacyFileName, StringComparison.OrdinalIgnoreCase)));
        // This is true only when the match came through the legacy name under a different ID. The
        // host's match data then wins if its evidence version is not older: with 3 on the host and
        // 2 incoming, the host's data is kept.
        bool contentChanged = existing != null && !existing.PhotoId.Equals(photoId, StringComparison.OrdinalIgnoreCase);
        if (contentChanged && existing!.EvidenceVersion >= photo.EvidenceVersion)
        {
            photo.Evidence = existing.Evidence;
            photo.EvidenceVersion = existing.EvidenceVersion;
            photo.PlayerInFrame = existing.PlayerInFrame;
            photo.MatchedPosterIds = existing.MatchedPosterIds;
            photo.MatchedPhotoConditionIds = existing.MatchedPhotoConditionIds;
            photo.MatchStatus = existing.MatchStatus;
            photo.UploadedPosterId = existing.UploadedPosterId;
        }
        // Both the legacy entry and any entry with the same ID are removed, so the list ends up
        // with exactly one entry for this ID.
        services.Save.Current.Photos.RemoveAll(candidate =>
            candidate == existing || candidate.PhotoId.Equals(photoId, StringComparison.OrdinalIgnoreCase));
        services.Save.Current.Photos.Add(photo);
        // Poster bindings and the store selection that still point at the legacy file name are
        // moved to the hash ID.
        foreach (UploadedPosterPhotoState binding in services.Save.Current.UploadedPosterPhotos.Where(binding =>
                     binding.FileName.Equals(photo.LegacyFileName, StringComparison.OrdinalIgnoreCase)))
        {
            binding.PhotoId = photoId;
            binding.FileName = photo.FileName;
        }

        if (services.Save.Current.StorePhotoFileName.Equals(photo.LegacyFileName, StringComparison.OrdinalIgnoreCase))
            services.Save.Current.StorePhotoFileName = photoId;
        CommitHostChange();
        // When the host lacks the image, it sends a Request back to the uploader, whose
        // QueuePhotoTransfer answers with chunks.
        if (!File.Exists(services.Photos.GetPhotoPath(photoId)))
            services.Helper.Multiplayer.SendMessage(new CosPhotoLibraryMessage
            {
                FarmId = Game1.uniqueIDForThisGame,
                Kind = "Request",
                PhotoId = photoId
            }, MessageType, [services.Manifest.UniqueID], [senderPlayerId]);
    }

    /// <summary>
    /// Removes the catalog entry, every poster binding to it, the store selection if it matches,
    /// and the image file on the host.
    /// </summary>
    private void ReceiveDelete(string photoId)
    {
        photoId = NormalizePhotoId(photoId);
        if (!IsValidPhotoId(photoId))
            return;
        services.Save.Current.Photos.RemoveAll(photo => photo.PhotoId.Equals(photoId, StringComparison.OrdinalIgnoreCase));
        services.Save.Current.UploadedPosterPhotos.RemoveAll(binding =>
            binding.PhotoId.Equals(photoId, StringComparison.OrdinalIgnoreCase));
        if (services.Save.Current.StorePhotoFileName.Equals(photoId, StringComparison.OrdinalIgnoreCase))
            services.Save.Current.StorePhotoFileName = "";
        string path = services.Photos.GetPhotoPath(photoId);
        if (File.Exists(path))
            File.Delete(path);
        CommitHostChange();
    }

    private void ReceiveFavorite(string photoId, bool favorite)
    {
        PhotoState? photo = FindPhoto(photoId);
        if (photo == null)
            return;
        photo.Favorite = favorite;
        CommitHostChange();
    }

    /// <summary>
    /// A binding is accepted only for a known poster that the photo is listed as matching. It
    /// replaces any earlier binding for that poster.
    /// </summary>
    private void ReceivePosterBinding(string posterId, string photoId)
    {
        PhotoState? photo = FindPhoto(photoId);
        if (photo == null || !services.Data.Posters.ContainsKey(posterId) ||
            !photo.MatchedPosterIds.Contains(posterId, StringComparer.OrdinalIgnoreCase))
            return;
        services.Save.Current.UploadedPosterPhotos.RemoveAll(binding =>
            binding.PosterId.Equals(posterId, StringComparison.OrdinalIgnoreCase));
        services.Save.Current.UploadedPosterPhotos.Add(new UploadedPosterPhotoState
        {
            PosterId = posterId,
            PhotoId = photo.PhotoId,
            FileName = photo.FileName,
            UploadedUtcTicks = DateTime.UtcNow.Ticks
        });
        photo.UploadedPosterId = posterId;
        CommitHostChange();
    }

    private void ReceiveStorePhoto(string photoId)
    {
        PhotoState? photo = FindPhoto(photoId);
        if (photo == null)
            return;
        services.Save.Current.StorePhotoFileName = photo.PhotoId;
        CommitHostChange();
    }

    private PhotoState? FindPhoto(string? photoId)
    {
        photoId = NormalizePhotoId(photoId);
        return services.Save.Current.Photos.FirstOrDefault(photo =>
            photo.PhotoId.Equals(photoId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The revision must rise before the broadcast so farmhands treat the new catalog as newer. The
    /// save and caches are updated first, so the catalog reflects the change.
    /// </summary>
    private void CommitHostChange()
    {
        revision++;
        services.Save.Save();
        services.Photos.OnSharedCatalogChanged();
        services.Posters.InvalidateEffectStateCache();
        BroadcastCatalog();
    }

    /// <summary>
    /// Reads the whole file and checks its size, and that its hash still equals the ID, before
    /// splitting it. Any failed check queues nothing and sends no reply.
    /// </summary>
    private void QueuePhotoTransfer(long targetPlayerId, string? photoId)
    {
        photoId = NormalizePhotoId(photoId);
        string path = services.Photos.GetPhotoPath(photoId);
        if (!IsValidPhotoId(photoId) || !File.Exists(path))
            return;
        byte[] bytes = File.ReadAllBytes(path);
        if (bytes.Length is < 1 or > MaxPhotoBytes ||
            !ComputePhotoId(path).Equals(photoId, StringComparison.OrdinalIgnoreCase))
            return;
        // Ceiling division, so the last chunk takes the remainder.
        int chunkCount = (bytes.Length + ChunkSize - 1) / ChunkSize;
        for (int index = 0; index < chunkCount; index++)
        {
            int offset = index * ChunkSize;
            int length = Math.Min(ChunkSize, bytes.Length - offset);
            var chunk = new byte[length];
            Buffer.BlockCopy(bytes, offset, chunk, 0, length);
            outgoingChunks.Enqueue(new OutgoingChunk(targetPlayerId, photoId, index, chunkCount,
                bytes.Length, chunk));
        }
    }

    /// <summary>
    /// Header fields must agree with each other: a TotalBytes of 70,000 requires a ChunkCount of
    /// exactly 3, and the index must lie within 0 to 2.
    /// </summary>
    private void ReceiveChunk(long senderPlayerId, CosPhotoLibraryMessage message)
    {
        string photoId = NormalizePhotoId(message.PhotoId);
        if (!IsValidPhotoId(photoId) || message.TotalBytes is < 1 or > MaxPhotoBytes ||
            message.ChunkCount < 1 ||
            message.ChunkCount != (message.TotalBytes + ChunkSize - 1) / ChunkSize ||
            message.ChunkIndex < 0 || message.ChunkIndex >= message.ChunkCount ||
            message.ChunkData.Length > ChunkSize)
            return;
        // The host takes chunks only for a catalog photo, and only from that photo's owner.
        if (Context.IsMainPlayer)
        {
            PhotoState? photo = FindPhoto(photoId);
            if (photo == null || photo.OwnerPlayerId != senderPlayerId)
                return;
        }

        string incomingKey = $"{senderPlayerId}:{photoId}";
        // A buffer whose total size or chunk count differs from this message is replaced, and
        // chunks already collected are discarded.
        if (!incomingPhotos.TryGetValue(incomingKey, out IncomingPhoto? incoming) ||
            incoming.TotalBytes != message.TotalBytes || incoming.Chunks.Length != message.ChunkCount)
        {
            incoming = new IncomingPhoto(photoId, message.TotalBytes, new byte[message.ChunkCount][]);
            incomingPhotos[incomingKey] = incoming;
        }

        // A repeated chunk is ignored and the first copy is kept.
        incoming.Chunks[message.ChunkIndex] ??= message.ChunkData;
        if (incoming.Chunks.Any(chunk => chunk == null))
            return;
        // Short chunks could fill every slot with too few bytes, so a total that does not match
        // drops the whole assembly.
        int totalBytes = incoming.Chunks.Sum(chunk => chunk!.Length);
        if (totalBytes != incoming.TotalBytes)
        {
            incomingPhotos.Remove(incomingKey);
            return;
        }

        var assembled = new byte[totalBytes];
        int offset = 0;
        foreach (byte[]? chunk in incoming.Chunks)
        {
            Buffer.BlockCopy(chunk!, 0, assembled, offset, chunk!.Length);
            offset += chunk!.Length;
        }

        // The assembled bytes must hash to the photo ID and pass the PNG header check; otherwise
        // they are dropped.
        string contentHash = Convert.ToHexString(SHA256.HashData(assembled));
        if (!contentHash.Equals(photoId, StringComparison.OrdinalIgnoreCase) || !IsSupportedPng(assembled))
        {
            incomingPhotos.Remove(incomingKey);
            return;
        }

        string path = services.Photos.GetPhotoPath(photoId);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Writing to a .part file and then moving it with overwrite keeps a half-written file from
        // appearing at the final path.
        string temporaryPath = path + ".part";
        File.WriteAllBytes(temporaryPath, assembled);
        File.Move(temporaryPath, path, true);
        incomingPhotos.Remove(incomingKey);
        requestedPhotoIds.Remove(photoId);
        PhotoState? targetPhoto = FindPhoto(photoId);
        if (targetPhoto != null)
            targetPhoto.ByteLength = totalBytes;
        services.Photos.OnSharedAssetAvailable(photoId);
        // The host announces the new file to every peer with no target list. Farmhands with a
        // pending request ask for it again.
        if (Context.IsMainPlayer && Context.IsMultiplayer)
            services.Helper.Multiplayer.SendMessage(new CosPhotoLibraryMessage
            {
                FarmId = Game1.uniqueIDForThisGame,
                Kind = "Available",
                PhotoId = photoId
            }, MessageType, [services.Manifest.UniqueID]);
    }

    /// <summary>
    /// The catalog copy clears LegacyFileName, copies both match lists, and cuts evidence down to a
    /// snapshot holding only the version, so full evidence is never sent.
    /// </summary>
    private static PhotoState CreateManifestPhoto(PhotoState photo)
    {
        return new PhotoState
        {
            PhotoId = NormalizePhotoId(photo.PhotoId),
            FileName = GetContentFileName(photo.PhotoId),
            LegacyFileName = "",
            OwnerPlayerId = photo.OwnerPlayerId,
            ByteLength = photo.ByteLength,
            LocationName = photo.LocationName,
            Season = photo.Season,
            Year = photo.Year,
            Day = photo.Day,
            TimeOfDay = photo.TimeOfDay,
            PlayerInFrame = photo.PlayerInFrame,
            Favorite = photo.Favorite,
            UploadedPosterId = photo.UploadedPosterId,
            CreatedUtcTicks = photo.CreatedUtcTicks,
            MatchedPosterIds = [.. photo.MatchedPosterIds],
            MatchedPhotoConditionIds = [.. photo.MatchedPhotoConditionIds],
            MatchStatus = photo.MatchStatus,
            EvidenceVersion = photo.EvidenceVersion,
            Evidence = new PhotoEvidenceSnapshot { Version = photo.EvidenceVersion }
        };
    }

    /// <summary>
    /// Requires at least 24 bytes and the fixed eight-byte signature. It then reads the big-endian
    /// width and height at offsets 16 and 20, the header dimensions in a PNG, and each must be
    /// between 1 and 4096.
    /// </summary>
    private static bool IsSupportedPng(byte[] bytes)
    {
        ReadOnlySpan<byte> signature = [137, 80, 78, 71, 13, 10, 26, 10];
        if (bytes.Length < 24 || !bytes.AsSpan(0, signature.Length).SequenceEqual(signature))
            return false;
        int width = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(16, 4));
        int height = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(20, 4));
        return width is > 0 and <= 4096 && height is > 0 and <= 4096;
    }

    /// <summary>
    /// A valid ID is returned normalized. Otherwise the photo whose file name equals the legacy
    /// name supplies the ID, or an empty string is returned when none matches.
    /// </summary>
    private string ResolvePhotoId(string? photoId, string legacyFileName)
    {
        string normalized = NormalizePhotoId(photoId);
        if (IsValidPhotoId(normalized))
            return normalized;
        PhotoState? existing = services.Save.Current.Photos.FirstOrDefault(photo =>
            photo.FileName.Equals(legacyFileName, StringComparison.OrdinalIgnoreCase));
        return existing?.PhotoId ?? "";
    }

    /// <summary>
    /// One queued piece of an outgoing photo, addressed to a single player.
    /// </summary>
    private sealed record OutgoingChunk(long TargetPlayerId, string PhotoId, int Index, int Count,
        long TotalBytes, byte[] Data);

    /// <summary>
    /// Chunks holds one slot per index; a null slot means that chunk has not arrived yet.
    /// </summary>
    private sealed record IncomingPhoto(string PhotoId, long TotalBytes, byte[][] Chunks);
}
