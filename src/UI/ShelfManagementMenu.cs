using CommercializationOfStardewValley.Models;
using CommercializationOfStardewValley.Services;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewValley;
using StardewValley.Menus;

namespace CommercializationOfStardewValley.UI;

/// <summary>
/// Back office shelf-management menu, opened on the first shelf that is not the cash register.
/// </summary>
public sealed class ShelfManagementMenu : ShelfStockingMenu
{
    public ShelfManagementMenu(ServiceHub services)
        : base(services, GetFirstShelf(services))
    {
    }

    private static ShelfState GetFirstShelf(ServiceHub services)
    {
        // Management must target a real stocked shelf, not the cash register.
        var shelf = services.Save.Current.Shelves.FirstOrDefault(candidate => !candidate.ShelfDefId.Equals("cash-register", StringComparison.OrdinalIgnoreCase));
        if (shelf is not null)
            return shelf;

        // No stocked shelf exists yet. Fall back to a new mixed general shelf so the player can
        // always arrange shelves.
        shelf = new ShelfState { ShelfDefId = "mixed-general-shelf" };
        // Slots are only created when the shelf definition exists in the data; otherwise the shelf
        // is added without slots.
        if (services.Data.Shelves.TryGetValue(shelf.ShelfDefId, out _))
            services.Store.EnsureShelfSlots(shelf);

        // The new shelf is saved immediately, so later openings find it and do not create another.
        services.Save.Current.Shelves.Add(shelf);
        return shelf;
    }
}
