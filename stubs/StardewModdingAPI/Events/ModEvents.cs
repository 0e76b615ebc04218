// Stand-in for the game's mod loader (SMAPI): the events a mod subscribes to, grouped as the loader groups them; the host's part raises them.
namespace StardewModdingAPI.Events;

/// <summary>All event groups of one mod. Each group has a public Raise method per event for the host's part.</summary>
public sealed class ModEvents
{
    public ModEvents(IMonitor monitor)
    {
        var raiser = new EventRaiser(monitor, this.HandlerErrors);
        this.GameLoop = new GameLoopEvents(raiser);
        this.Content = new ContentEvents(raiser);
        this.Multiplayer = new MultiplayerEvents(raiser);
        this.Input = new InputEvents(raiser);
        this.Player = new PlayerEvents(raiser);
        this.World = new WorldEvents(raiser);
        this.Display = new DisplayEvents(raiser);
    }

    public GameLoopEvents GameLoop { get; }

    public ContentEvents Content { get; }

    public MultiplayerEvents Multiplayer { get; }

    public InputEvents Input { get; }

    public PlayerEvents Player { get; }

    public WorldEvents World { get; }

    public DisplayEvents Display { get; }

    /// <summary>Errors thrown by handlers so far (each is also logged); a failing handler does not stop the others.</summary>
    public List<Exception> HandlerErrors { get; } = new();
}

/// <summary>Calls every handler of an event in turn; an error in one is logged and kept, and the rest still run.</summary>
internal sealed class EventRaiser
{
    private readonly IMonitor monitor;
    private readonly List<Exception> errors;

    internal EventRaiser(IMonitor monitor, List<Exception> errors)
    {
        this.monitor = monitor;
        this.errors = errors;
    }

    internal void Raise<TArgs>(string eventName, EventHandler<TArgs>? handlers, object sender, TArgs args)
    {
        if (handlers is null)
            return;
        foreach (EventHandler<TArgs> handler in handlers.GetInvocationList().Cast<EventHandler<TArgs>>())
        {
            try
            {
                handler(sender, args);
            }
            catch (Exception ex)
            {
                this.errors.Add(ex);
                this.monitor.Log($"This mod failed in the {eventName} event. Technical details:\n{ex}", LogLevel.Error);
            }
        }
    }
}
