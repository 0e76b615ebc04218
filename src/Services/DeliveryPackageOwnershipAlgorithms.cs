namespace CommercializationOfStardewValley.Services;

/// <summary>Pure ownership predicates for contract packages and warehouses.</summary>
public static class DeliveryPackageOwnershipAlgorithms
{
    /// <summary>Records without a stored owner fall back to the given default owner.</summary>
    public static long NormalizeOwnerPlayerId(long storedOwnerPlayerId, long defaultOwnerPlayerId)
        => storedOwnerPlayerId == 0L ? defaultOwnerPlayerId : storedOwnerPlayerId;

    /// <summary>Separate-wallet mode strictly isolates shops; shared mode may use any branch warehouse.</summary>
    public static bool CanUseBranchWarehouse(bool useSeparateWallets, long ownerPlayerId, long branchOwnerPlayerId)
        => !useSeparateWallets || (ownerPlayerId != 0L && ownerPlayerId == branchOwnerPlayerId);
}
