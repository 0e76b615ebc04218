/*
 * Settles checkout receipt claims so that each customer checkout run is completed at most once
 * across a multiplayer session. A farmhand forwards its claim to the host as a mod message. The
 * host records the key in an in-memory set, completes the checkout only for the first claim and
 * hides the receipt locally. In multiplayer it then broadcasts the result, so farmhands hide the
 * same receipt. The set persists until Reset is called.
 */
using CommercializationOfStardewValley.Models;
using CommercializationOfStardewValley.UI;
using StardewModdingAPI;
using StardewValley;

namespace CommercializationOfStardewValley.Services;

public sealed class ReceiptClaimService
{
    private const string ClaimRequestType = "CosReceiptClaimRequestV1";
    private const string ClaimResultType = "CosReceiptClaimResultV1";

    private readonly ServiceHub services;
    /// <summary>
    /// Keys are "customerId|checkoutRunId" compared case-insensitively, so "c1|r7" and "C1|R7"
    /// count as one run.
    /// </summary>
    private readonly HashSet<string> claimedRuns = new(StringComparer.OrdinalIgnoreCase);

    public ReceiptClaimService(ServiceHub services)
    {
        this.services = services;
    }

    public void Reset()
    {
        this.claimedRuns.Clear();
    }

    /// <summary>
    /// Blank ids return false. For a farmhand, true means only that the request was sent, not that
    /// the host accepted it. On the host, the return value is whether this call completed the
    /// checkout.
    /// </summary>
    public bool TryClaimLocally(
        string customerId,
        string checkoutRunId,
        int finalizedTotal)
    {
        if (string.IsNullOrWhiteSpace(customerId) ||
            string.IsNullOrWhiteSpace(checkoutRunId))
        {
            return false;
        }

        if (!Context.IsMainPlayer)
        {
            // The request is addressed only to this mod on the master player, and is stamped with
            // the farm and day so the host can discard stale or foreign claims.
            this.services.Helper.Multiplayer.SendMessage(
                new CosReceiptClaimRequest
                {
                    FarmId = Game1.uniqueIDForThisGame,
                    Day = Game1.Date.TotalDays,
                    CustomerId = customerId,
                    CheckoutRunId = checkoutRunId,
                    FinalizedTotal = finalizedTotal
                },
                ClaimRequestType,
                new[] { this.services.Manifest.UniqueID },
                new[] { Game1.MasterPlayer.UniqueMultiplayerID });
            return true;
        }

        return this.TryAcceptHostClaim(
            customerId,
            checkoutRunId,
            finalizedTotal,
            Game1.player.UniqueMultiplayerID);
    }

    /// <summary>
    /// Returns true when the message belongs to this mod's claim protocol, even if it is ignored.
    /// Returns false for other mods or other message types.
    /// </summary>
    public bool OnModMessageReceived(StardewModdingAPI.Events.ModMessageReceivedEventArgs e)
    {
        if (!e.FromModID.Equals(
            this.services.Manifest.UniqueID,
            StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (e.Type.Equals(ClaimRequestType, StringComparison.Ordinal))
        {
            // Only the host processes requests; a farmhand receiving one just consumes it.
            if (!Context.IsMainPlayer)
            {
                return true;
            }

            CosReceiptClaimRequest request;
            try
            {
                request = e.ReadAs<CosReceiptClaimRequest>();
            }
            catch (Exception error)
            {
                this.services.Monitor.Log(
                    "COS ignored invalid receipt claim: " + error.Message,
                    StardewModdingAPI.LogLevel.Warn);
                return true;
            }

            // Drops requests with another protocol version, farm or day, and any request that
            // appears to come from the host itself.
            if (request.ProtocolVersion != 1 ||
                request.FarmId != Game1.uniqueIDForThisGame ||
                request.Day != Game1.Date.TotalDays ||
                e.FromPlayerID == Game1.player.UniqueMultiplayerID)
            {
                return true;
            }

            this.TryAcceptHostClaim(
                request.CustomerId,
                request.CheckoutRunId,
                request.FinalizedTotal,
                e.FromPlayerID);
            return true;
        }

        if (!e.Type.Equals(ClaimResultType, StringComparison.Ordinal))
        {
            return false;
        }

        // Farmhands accept results only from the master player; the host ignores result messages.
        if (Context.IsMainPlayer || Game1.MasterPlayer?.UniqueMultiplayerID != e.FromPlayerID)
        {
            return true;
        }

        CosReceiptClaimResult result;
        try
        {
            result = e.ReadAs<CosReceiptClaimResult>();
        }
        catch (Exception error)
        {
            this.services.Monitor.Log(
                "COS ignored invalid receipt claim result: " + error.Message,
                StardewModdingAPI.LogLevel.Warn);
            return true;
        }

        if (result.ProtocolVersion != 1 ||
            result.FarmId != Game1.uniqueIDForThisGame ||
            result.Day != Game1.Date.TotalDays)
        {
            return true;
        }

        // The receipt is hidden whether or not the result says Accepted.
        CustomerCheckoutHud.HideReceipt(result.CustomerId);
        return true;
    }

    private bool TryAcceptHostClaim(
        string customerId,
        string checkoutRunId,
        int finalizedTotal,
        long claimantPlayerId)
    {
        string claimKey = customerId + "|" + checkoutRunId;
        // Add returns false for a key already present, so duplicate claims skip completion and
        // report Accepted = false.
        bool isFirstClaim = this.claimedRuns.Add(claimKey);
        bool accepted = false;
        if (isFirstClaim)
        {
            accepted = this.services.Customers.CompleteHostClaimedCheckout(
                customerId,
                checkoutRunId,
                finalizedTotal,
                claimantPlayerId);
        }

        var result = new CosReceiptClaimResult
        {
            FarmId = Game1.uniqueIDForThisGame,
            Day = Game1.Date.TotalDays,
            CustomerId = customerId,
            CheckoutRunId = checkoutRunId,
            Accepted = accepted,
            ClaimantPlayerId = claimantPlayerId
        };
        // Hidden even for duplicate claims, so a late claimant's receipt is also cleared.
        CustomerCheckoutHud.HideReceipt(customerId);
        if (Context.IsMainPlayer && Context.IsMultiplayer)
        {
            // No player ids are given, so the result goes to this mod on every connected player.
            this.services.Helper.Multiplayer.SendMessage(
                result,
                ClaimResultType,
                new[] { this.services.Manifest.UniqueID });
        }

        return accepted;
    }
}
