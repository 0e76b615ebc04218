// Stand-in for the game (StardewValley): a line of dialogue said by a character.
namespace StardewValley;

public class Dialogue
{
    public NPC? speaker;

    /// <summary>The content key the text was read from, if any.</summary>
    public string? TranslationKey;

    public string dialogueText;

    public Dialogue(NPC? speaker, string? translationKey, string dialogueText)
    {
        this.speaker = speaker;
        this.TranslationKey = translationKey;
        this.dialogueText = dialogueText;
    }

    /// <summary>A line read from the game's strings by key ("Strings\\File:Key").</summary>
    public Dialogue(NPC? speaker, string translationKey)
        : this(speaker, translationKey, Game1.content.LoadString(translationKey))
    {
    }

    public override string ToString() => this.dialogueText;
}
