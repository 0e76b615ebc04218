// Stand-in for the game (StardewValley): sends typed text to the subscribed text box (Game1.keyboardDispatcher).
namespace StardewValley;

public class KeyboardDispatcher
{
    private IKeyboardSubscriber? subscriber;

    /// <summary>The text box that receives typed text; setting it deselects the previous one and selects the new one.</summary>
    public IKeyboardSubscriber? Subscriber
    {
        get => this.subscriber;
        set
        {
            if (ReferenceEquals(this.subscriber, value))
                return;

            if (this.subscriber is not null)
                this.subscriber.Selected = false;
            this.subscriber = value;
            if (value is not null)
                value.Selected = true;
        }
    }
}
