/*
 * Chooses which progression record the current save uses for a player or a shop branch. There is
 * one shared record unless the game team uses separate wallets; otherwise each player gets a
 * record, created on first request. Branch lookups find an owner from store branches, then branch
 * profiles, then a fallback farmer, and pass that id through the same per-player path. Id 0 also
 * marks the shared scope, so a player id of 0 always gets shared progression.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommercializationOfStardewValley.Models;
using StardewValley;

namespace CommercializationOfStardewValley.Services;

public static class ProgressionScopeAlgorithms
{
    public const long SharedScopePlayerId = 0;

    /// <summary>
    /// For example, with separate wallets on, player 123 resolves to 123; with them off, every
    /// player resolves to 0.
    /// </summary>
    public static long ResolveScopePlayerId(bool useSeparateWallets, long playerId)
    {
        if (!useSeparateWallets || playerId == SharedScopePlayerId)
            return SharedScopePlayerId;

        return playerId;
    }

    public static long ResolveBranchOwnerPlayerId(
        string? locationName,
        IEnumerable<StoreBranchState>? branches,
        IEnumerable<ShopBranchProfileState>? profiles,
        long fallbackPlayerId
    )
    {
        // Trimming lets " Town " match a branch named "Town"; a blank or null name goes straight
        // to the fallback id.
        string normalizedLocation = locationName?.Trim() ?? "";
        if (!string.IsNullOrWhiteSpace(normalizedLocation))
        {
            // Only the first branch with a matching name is checked, compared without regard to
            // case.
            long ownerFromBranch =
                (branches ?? Array.Empty<StoreBranchState>()).FirstOrDefault(
                    branch =>
                        branch != null
                        && branch.LocationName.Equals(normalizedLocation, StringComparison.OrdinalIgnoreCase)
                )?.OwnerPlayerId
                ?? SharedScopePlayerId;
            // A branch owner of 0 counts as unowned, so the search moves on to the profiles
            // instead of returning the shared scope.
            if (ownerFromBranch != SharedScopePlayerId)
                return ownerFromBranch;

            long ownerFromProfile =
                (profiles ?? Array.Empty<ShopBranchProfileState>()).FirstOrDefault(
                    profile =>
                        profile != null
                        && profile.LocationName.Equals(normalizedLocation, StringComparison.OrdinalIgnoreCase)
                )?.OwnerPlayerId
                ?? SharedScopePlayerId;
            if (ownerFromProfile != SharedScopePlayerId)
                return ownerFromProfile;
        }

        return fallbackPlayerId;
    }
}

public sealed class ProgressScopeService
{
    private readonly SaveDataService save;

    public ProgressScopeService(SaveDataService save)
    {
        this.save = save;
    }

    public bool UsesSharedProgression => !UseSeparateWallets();

    public bool UsesSeparateWallets => UseSeparateWallets();

    public ProgressionState GetForViewer(Farmer? viewer = null)
    {
        return GetForPlayer(viewer ?? Game1.player);
    }

    public ProgressionState GetForPlayer(Farmer? player)
    {
        long playerId = player?.UniqueMultiplayerID ?? GetDefaultPlayerId();
        return GetForPlayerId(playerId);
    }

    public ProgressionState GetForPlayerId(long playerId)
    {
        SaveData data = save.Current;
        // Null collections are filled in here so callers always receive a non-null state.
        data.SharedProgression ??= new ProgressionState();
        data.PlayerProgressions ??= new List<PlayerProgressionState>();

        long scopePlayerId = ProgressionScopeAlgorithms.ResolveScopePlayerId(UseSeparateWallets(), playerId);
        if (scopePlayerId == ProgressionScopeAlgorithms.SharedScopePlayerId)
            return data.SharedProgression;

        // If the list holds duplicate ids, the first matching record is used.
        PlayerProgressionState? existing = data.PlayerProgressions.FirstOrDefault(candidate => candidate.PlayerId == scopePlayerId);
        if (existing != null)
        {
            existing.Progression ??= new ProgressionState();
            return existing.Progression;
        }

        PlayerProgressionState record = new()
        {
            PlayerId = scopePlayerId,
            Progression = new ProgressionState()
        };
        // The new record is added to save.Current, so later calls find and reuse it.
        data.PlayerProgressions.Add(record);
        return record.Progression;
    }

    public ProgressionState GetForBranch(string? locationName, Farmer? fallbackViewer = null)
    {
        long playerId = GetBranchOwnerPlayerId(locationName, fallbackViewer);
        return GetForPlayerId(playerId);
    }

    public long GetBranchOwnerPlayerId(string? locationName, Farmer? fallbackViewer = null)
    {
        // The fallback is the given viewer, then the local player, then the master player, then 0.
        long playerId = fallbackViewer?.UniqueMultiplayerID ?? GetDefaultPlayerId();
        return ProgressionScopeAlgorithms.ResolveBranchOwnerPlayerId(
            locationName,
            save.Current.StoreBranches,
            save.Current.ShopBranchProfiles,
            playerId
        );
    }

    private bool UseSeparateWallets()
    {
        // With no farmer loaded, progression stays shared.
        Farmer? farmer = Game1.player ?? Game1.MasterPlayer;
        if (farmer is null)
            return false;

        return farmer.team?.useSeparateWallets.Value == true;
    }

    private long GetDefaultPlayerId()
    {
        return Game1.player?.UniqueMultiplayerID ?? Game1.MasterPlayer?.UniqueMultiplayerID ?? 0;
    }
}
