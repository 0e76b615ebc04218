// Stand-in for the game (StardewValley): one answer of a question.
namespace StardewValley;

public class Response
{
    public string responseKey;

    public string responseText;

    public Response(string responseKey, string responseText)
    {
        this.responseKey = responseKey;
        this.responseText = responseText;
    }
}
