// Stand-in for the game (StardewValley): a cutscene in progress (the stand-in plays none).
namespace StardewValley;

public class Event
{
    public bool isWedding;
}
