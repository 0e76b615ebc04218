/*
 * Definition data for shelves and for drawing their contents in layers. ShelfDef holds the
 * capacity, stock and category settings and optionally a layered-render layout. The layout lists
 * rows of integer rectangles that mark where items are placed and which areas are sliced and
 * clipped. Everything is configuration with defaults; there is no logic.
 */
namespace CommercializationOfStardewValley.Models;

public sealed class ShelfDef
{
    public string Id { get; set; } = "";

    public string BigCraftableId { get; set; } = "";

    public string FurnitureId { get; set; } = "";

    public string NameKey { get; set; } = "";

    public int Capacity { get; set; }

    /// <summary>
    /// VisibleSlots starts at 6, separate from Capacity, which starts at 0.
    /// </summary>
    public int VisibleSlots { get; set; } = 6;

    public string EffectDescriptionKey { get; set; } = "";

    public string CategoryLabelKey { get; set; } = "shelf.category";

    /// <summary>
    /// A "#RRGGBB" hex string kept as text, not a parsed color.
    /// </summary>
    public string CategoryColor { get; set; } = "#3B76D8";

    public string StockMode { get; set; } = "SingleItem";

    public bool IsCold { get; set; }

    public string StorageTemperature { get; set; } = "Ambient";

    /// <summary>
    /// Empty by default, and nothing here says whether empty means nothing allowed or no
    /// restriction.
    /// </summary>
    public CosItemCategory[] AllowedCategories { get; set; } = [];

    /// <summary>
    /// Nullable, so a shelf without a layered layout leaves this null and readers must check.
    /// </summary>
    public ShelfLayeredRenderLayout? LayeredRender { get; set; }
}

public sealed class ShelfLayeredRenderLayout
{
    public string WorldTextureAsset { get; set; } = "";

    public string PositionTextureAsset { get; set; } = "";

    public string FrontTextureAsset { get; set; } = "";

    public string EmptyTextureAsset { get; set; } = "";

    public int SourceWidth { get; set; }

    public int SourceHeight { get; set; }

    /// <summary>
    /// Width starts at 0 while height starts at 1.
    /// </summary>
    public int CollisionWidthTiles { get; set; }

    public int CollisionHeightTiles { get; set; } = 1;

    public float FrontAlpha { get; set; } = 1f;

    public string RenderMode { get; set; } = "LayeredRows";

    public int CompositeScale { get; set; } = 1;

    public int DrawScale { get; set; } = 4;

    public string Anchor { get; set; } = "Vanilla";

    public int LayoutVersion { get; set; } = 1;

    public float OverlapRatio { get; set; } = 0.35f;

    public int BaseItemsPerRow { get; set; } = 2;

    public int BaseItemWidth { get; set; } = 16;

    public int MaxItemsPerRow { get; set; } = 3;

    public int SliceHeight { get; set; } = 4;

    public ShelfLayeredRenderRow[] Rows { get; set; } = [];
}

public sealed class ShelfLayeredRenderRow
{
    public ShelfRenderRect PlacementArea { get; set; } = new();

    /// <summary>
    /// SliceArea and ClipArea are optional, unlike PlacementArea, which always starts as an
    /// all-zero rectangle.
    /// </summary>
    public ShelfRenderRect? SliceArea { get; set; }

    public ShelfRenderRect? ClipArea { get; set; }

    public bool FixedItemSlot { get; set; }
}

public sealed class ShelfRenderRect
{
    public int X { get; set; }

    public int Y { get; set; }

    public int Width { get; set; }

    public int Height { get; set; }
}
