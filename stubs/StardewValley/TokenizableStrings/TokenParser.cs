// Stand-in for the game (StardewValley): the parser of tokenized text (src only imports the namespace).
namespace StardewValley.TokenizableStrings;

public static class TokenParser
{
}
