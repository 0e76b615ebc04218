// Stand-in for the game's mod loader (SMAPI): the drawing events, raised after the world, the HUD, the open menu and the whole frame are drawn.
using Microsoft.Xna.Framework.Graphics;

namespace StardewModdingAPI.Events;

/// <summary>
/// Only the four Rendered events exist in this stub; SMAPI's display events also include the
/// Rendering counterparts raised before each part is drawn, plus MenuChanged and WindowResized.
/// </summary>
public sealed class DisplayEvents
{
    private readonly EventRaiser raiser;

    internal DisplayEvents(EventRaiser raiser)
    {
        this.raiser = raiser;
    }

    public event EventHandler<RenderedWorldEventArgs>? RenderedWorld;
    public event EventHandler<RenderedHudEventArgs>? RenderedHud;
    public event EventHandler<RenderedEventArgs>? Rendered;
    public event EventHandler<RenderedActiveMenuEventArgs>? RenderedActiveMenu;

    public void RaiseRenderedWorld(SpriteBatch spriteBatch) => this.raiser.Raise(nameof(this.RenderedWorld), this.RenderedWorld, this, new RenderedWorldEventArgs(spriteBatch));
    public void RaiseRenderedHud(SpriteBatch spriteBatch) => this.raiser.Raise(nameof(this.RenderedHud), this.RenderedHud, this, new RenderedHudEventArgs(spriteBatch));
    public void RaiseRendered(SpriteBatch spriteBatch) => this.raiser.Raise(nameof(this.Rendered), this.Rendered, this, new RenderedEventArgs(spriteBatch));
    public void RaiseRenderedActiveMenu(SpriteBatch spriteBatch) => this.raiser.Raise(nameof(this.RenderedActiveMenu), this.RenderedActiveMenu, this, new RenderedActiveMenuEventArgs(spriteBatch));
}

public sealed class RenderedWorldEventArgs : EventArgs
{
    public RenderedWorldEventArgs(SpriteBatch spriteBatch)
    {
        this.SpriteBatch = spriteBatch;
    }

    /// <summary>The sprite batch being drawn, already begun.</summary>
    public SpriteBatch SpriteBatch { get; }
}

public sealed class RenderedHudEventArgs : EventArgs
{
    public RenderedHudEventArgs(SpriteBatch spriteBatch)
    {
        this.SpriteBatch = spriteBatch;
    }

    public SpriteBatch SpriteBatch { get; }
}

public sealed class RenderedEventArgs : EventArgs
{
    public RenderedEventArgs(SpriteBatch spriteBatch)
    {
        this.SpriteBatch = spriteBatch;
    }

    public SpriteBatch SpriteBatch { get; }
}

public sealed class RenderedActiveMenuEventArgs : EventArgs
{
    public RenderedActiveMenuEventArgs(SpriteBatch spriteBatch)
    {
        this.SpriteBatch = spriteBatch;
    }

    public SpriteBatch SpriteBatch { get; }
}
