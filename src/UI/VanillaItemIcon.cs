/*
 * Turns a CosItemDef into a game Item so that menus can draw its icon. Create tries the qualified
 * id first, then the weapon type prefix for weapons, and finally a plain Object from the object
 * id. If any step throws, it retries with the plain Object and returns null if that also fails.
 * Both Draw overloads hide the stack count.
 */
using CommercializationOfStardewValley.Models;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewValley;
using Object = StardewValley.Object;

namespace CommercializationOfStardewValley.UI;

public static class VanillaItemIcon
{
    public static Item? Create(CosItemDef item)
    {
        Item? icon = null;
        try
        {
            if (!string.IsNullOrWhiteSpace(item.QualifiedItemId))
            {
                icon = ItemRegistry.Create(item.QualifiedItemId, 1, 0, true);
            }
            else if (item.Category == CosItemCategory.Weapon)
            {
                icon = ItemRegistry.Create(ItemRegistry.type_weapon + item.StardewObjectId, 1, 0, true);
            }
            // Also covers an empty result from either registry call, so a definition without a
            // qualified id that isn't a weapon still gets an Object.
            icon ??= new Object(item.StardewObjectId, 1);
        }
        catch
        {
            try { icon = new Object(item.StardewObjectId, 1); }
            catch { return null; }
        }
        return icon;
    }

    public static void Draw(SpriteBatch b, CosItemDef item, Vector2 position, float scale = 1f, bool drawShadow = true, float layerDepth = 0.86f)
    {
        // Creates a new item on each call. A definition that cannot be built draws nothing.
        Item? icon = Create(item);
        icon?.drawInMenu(b, position, scale, 1f, layerDepth, StackDrawType.Hide, Color.White, drawShadow);
    }

    public static void Draw(SpriteBatch b, Item item, Vector2 position, float scale = 1f, bool drawShadow = true, float layerDepth = 0.86f)
        => item.drawInMenu(b, position, scale, 1f, layerDepth, StackDrawType.Hide, Color.White, drawShadow);
}
