// Stand-in for the game (StardewValley): something that can be sold or stacked.
namespace StardewValley;

public interface ISalable
{
    string QualifiedItemId { get; }

    string DisplayName { get; }

    int Stack { get; set; }

    bool canStackWith(ISalable other);
}
