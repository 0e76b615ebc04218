// Stand-in for the game (StardewValley): a hat, an item the player wears on the head.
namespace StardewValley.Objects;

public class Hat : Item
{
    public Hat()
    {
        this.TypeDefinitionId = ItemRegistry.type_hat;
    }
}
