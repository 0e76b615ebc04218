// Stand-in for the game's mod loader (SMAPI): the game-loop events (launch, save load/create/save, day start/end, ticks, clock).
namespace StardewModdingAPI.Events;

public sealed class GameLoopEvents
{
    private readonly EventRaiser raiser;

    internal GameLoopEvents(EventRaiser raiser)
    {
        this.raiser = raiser;
    }

    public event EventHandler<GameLaunchedEventArgs>? GameLaunched;
    public event EventHandler<SaveLoadedEventArgs>? SaveLoaded;
    public event EventHandler<ReturnedToTitleEventArgs>? ReturnedToTitle;
    public event EventHandler<SaveCreatingEventArgs>? SaveCreating;
    public event EventHandler<SaveCreatedEventArgs>? SaveCreated;
    public event EventHandler<SavingEventArgs>? Saving;
    public event EventHandler<SavedEventArgs>? Saved;
    public event EventHandler<DayEndingEventArgs>? DayEnding;
    public event EventHandler<DayStartedEventArgs>? DayStarted;
    public event EventHandler<UpdateTickedEventArgs>? UpdateTicked;
    public event EventHandler<TimeChangedEventArgs>? TimeChanged;

    public void RaiseGameLaunched() => this.raiser.Raise(nameof(this.GameLaunched), this.GameLaunched, this, new GameLaunchedEventArgs());
    public void RaiseSaveLoaded() => this.raiser.Raise(nameof(this.SaveLoaded), this.SaveLoaded, this, new SaveLoadedEventArgs());
    public void RaiseReturnedToTitle() => this.raiser.Raise(nameof(this.ReturnedToTitle), this.ReturnedToTitle, this, new ReturnedToTitleEventArgs());
    public void RaiseSaveCreating() => this.raiser.Raise(nameof(this.SaveCreating), this.SaveCreating, this, new SaveCreatingEventArgs());
    public void RaiseSaveCreated() => this.raiser.Raise(nameof(this.SaveCreated), this.SaveCreated, this, new SaveCreatedEventArgs());
    public void RaiseSaving() => this.raiser.Raise(nameof(this.Saving), this.Saving, this, new SavingEventArgs());
    public void RaiseSaved() => this.raiser.Raise(nameof(this.Saved), this.Saved, this, new SavedEventArgs());
    public void RaiseDayEnding() => this.raiser.Raise(nameof(this.DayEnding), this.DayEnding, this, new DayEndingEventArgs());
    public void RaiseDayStarted() => this.raiser.Raise(nameof(this.DayStarted), this.DayStarted, this, new DayStartedEventArgs());
    public void RaiseUpdateTicked() => this.raiser.Raise(nameof(this.UpdateTicked), this.UpdateTicked, this, new UpdateTickedEventArgs());
    public void RaiseTimeChanged(int newTime) => this.raiser.Raise(nameof(this.TimeChanged), this.TimeChanged, this, new TimeChangedEventArgs(newTime));
}

public sealed class GameLaunchedEventArgs : EventArgs { }
public sealed class SaveLoadedEventArgs : EventArgs { }
public sealed class ReturnedToTitleEventArgs : EventArgs { }
public sealed class SaveCreatingEventArgs : EventArgs { }
public sealed class SaveCreatedEventArgs : EventArgs { }
public sealed class SavingEventArgs : EventArgs { }
public sealed class SavedEventArgs : EventArgs { }
public sealed class DayEndingEventArgs : EventArgs { }
public sealed class DayStartedEventArgs : EventArgs { }
/// <summary>
/// Carries no data in this stub, unlike SMAPI, whose args give Ticks, IsOneSecond and IsMultipleOf
/// for running work every n ticks.
/// </summary>
public sealed class UpdateTickedEventArgs : EventArgs { }

/// <summary>
/// Only the new time is given here; SMAPI's args also carry OldTime.
/// </summary>
public sealed class TimeChangedEventArgs : EventArgs
{
    public TimeChangedEventArgs(int newTime)
    {
        this.NewTime = newTime;
    }

    /// <summary>The new time of day, as HHMM (e.g. 1330).</summary>
    public int NewTime { get; }
}
