// Stand-in for the game (StardewValley): a tool, an item the player swings or uses on a tile.
using StardewValley.Enchantments;

namespace StardewValley.Tools;

public class Tool : Item
{
    /// <summary>Slots for objects attached to the tool (bait, ammo...); none unless a tool gives some.</summary>
    public Object?[] attachments = Array.Empty<Object?>();

    /// <summary>Enchantments added to the tool.</summary>
    public readonly List<BaseEnchantment> enchantments = new();

    /// <summary>The player who last used the tool.</summary>
    public Farmer? lastUser;

    public Tool()
    {
        this.TypeDefinitionId = ItemRegistry.type_tool;
    }

    /// <summary>Starts using the tool at pixel (x, y): the tool's function runs on that spot. Returns true when the use was handled.</summary>
    public virtual bool beginUsing(GameLocation location, int x, int y, Farmer who)
    {
        this.lastUser = who;
        this.DoFunction(location, x, y, 1, who);
        return true;
    }

    /// <summary>The tool's effect at pixel (x, y): the location's tool action on that tile.</summary>
    public virtual void DoFunction(GameLocation location, int x, int y, int power, Farmer who)
    {
        this.lastUser = who;
        location.performToolAction(this, x / 64, y / 64);
    }

    public Farmer? getLastFarmerToUse() => this.lastUser;

    /// <summary>Tools that break objects when they hit them.</summary>
    public virtual bool isHeavyHitter() => false;

    /// <summary>
    /// Attaches the object to the first free slot (or joins a stack of the same object there).
    /// Returns what is left: null when all was taken, the object itself when nothing was.
    /// </summary>
    public virtual Object? attach(Object o)
    {
        for (int i = 0; i < this.attachments.Length; i++)
        {
            Object? slot = this.attachments[i];
            if (slot is null)
            {
                this.attachments[i] = o;
                return null;
            }

            if (slot.canStackWith(o))
            {
                int left = slot.addToStack(o);
                if (left <= 0)
                    return null;
                o.Stack = left;
            }
        }

        return o;
    }

    /// <summary>Adds an enchantment the tool does not have yet; true when added.</summary>
    public virtual bool AddEnchantment(BaseEnchantment enchantment)
    {
        if (enchantment is null || this.enchantments.Any(e => e.GetType() == enchantment.GetType()))
            return false;
        this.enchantments.Add(enchantment);
        return true;
    }
}
