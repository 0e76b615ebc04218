/*
 * Snapshot records of what a photo captured: the player, individual items, nearby entities and a
 * recent action. They hold values only and compute nothing. PlayerPhotoFact nests three
 * PhotoItemFact instances, and PhotoEntityFact nests a list of them for shelf contents. Defaults
 * avoid nulls, and a few numeric fields use sentinels so an unset value stays distinct from a real
 * one.
 */
namespace CommercializationOfStardewValley.Models;

public sealed class PlayerPhotoFact
{
    public int TileX { get; set; }

    public int TileY { get; set; }

    public int FacingDirection { get; set; }

    public bool InFrame { get; set; }

    public int Health { get; set; }

    public int MaxHealth { get; set; }

    /// <summary>
    /// Stamina is a float while MaxStamina is an int, so comparing them mixes types.
    /// </summary>
    public float Stamina { get; set; }

    public int MaxStamina { get; set; }

    public bool IsRidingHorse { get; set; }

    public bool IsGlowing { get; set; }

    public bool IsMoving { get; set; }

    public bool IsRunning { get; set; }

    public bool IsEating { get; set; }

    public bool IsFishing { get; set; }

    public bool IsWatering { get; set; }

    /// <summary>
    /// Defaults to -1 rather than 0.
    /// </summary>
    public int AccessoryId { get; set; } = -1;

    /// <summary>
    /// HeldItem, CurrentTool and Hat start as empty facts rather than null, so a fresh snapshot can
    /// be read without null checks.
    /// </summary>
    public PhotoItemFact HeldItem { get; set; } = new();

    public PhotoItemFact CurrentTool { get; set; } = new();

    public PhotoItemFact Hat { get; set; } = new();
}

public sealed class PhotoItemFact
{
    public int Category { get; set; }

    public string ItemId { get; set; } = "";

    public string QualifiedItemId { get; set; } = "";

    public string PreserveType { get; set; } = "";

    public string PreservedItemId { get; set; } = "";

    public string Name { get; set; } = "";

    public string DisplayName { get; set; } = "";

    public string TypeName { get; set; } = "";

    public int Quantity { get; set; } = 1;

    public string FreshnessState { get; set; } = "";

    /// <summary>
    /// int.MinValue keeps an unset value apart from real counts, including 0 and small negatives
    /// such as -1.
    /// </summary>
    public int RemainingShelfLifeDays { get; set; } = int.MinValue;

    public List<string> ValueTagIds { get; set; } = [];

    public List<string> ContextTags { get; set; } = [];
}

public sealed class PhotoEntityFact
{
    public string Kind { get; set; } = "";

    public int Category { get; set; }

    public string Name { get; set; } = "";

    public string DisplayName { get; set; } = "";

    public string ItemId { get; set; } = "";

    public string QualifiedItemId { get; set; } = "";

    public string PetType { get; set; } = "";

    public int TileX { get; set; }

    public int TileY { get; set; }

    /// <summary>
    /// A float distance, whereas TileX and TileY are whole tiles.
    /// </summary>
    public float DistanceToPlayerTiles { get; set; }

    public bool InFrame { get; set; }

    public bool IsVillager { get; set; }

    public bool IsCosRuntime { get; set; }

    public bool IsMatureCrop { get; set; }

    public bool IsDeadCrop { get; set; }

    public int FriendshipPoints { get; set; }

    public int FriendshipHearts { get; set; }

    public string ShelfTypeId { get; set; } = "";

    public int ShelfStockQuantity { get; set; }

    /// <summary>
    /// ShelfItems is its own list, so ShelfStockQuantity is not guaranteed to equal the sum of the
    /// items' Quantity values.
    /// </summary>
    public List<PhotoItemFact> ShelfItems { get; set; } = [];

    public int FruitCount { get; set; }

    public List<string> ContextTags { get; set; } = [];
}

public sealed class PhotoActionFact
{
    public string Action { get; set; } = "";

    public string ToolType { get; set; } = "";

    public string ToolItemId { get; set; } = "";

    public string ToolQualifiedItemId { get; set; } = "";

    public string LocationName { get; set; } = "";

    public int TargetTileX { get; set; }

    public int TargetTileY { get; set; }

    public int FacingDirection { get; set; }

    public int Tick { get; set; }

    /// <summary>
    /// Tick and AgeTicks are separate ints, and nothing here derives one from the other.
    /// </summary>
    public int AgeTicks { get; set; }

    public bool TargetInFrame { get; set; }
}
