using CommercializationOfStardewValley.Services;
using Microsoft.Xna.Framework;
using StardewValley;

namespace CommercializationOfStardewValley.UI;

/// <summary>
/// Hover tooltips of the terminal screens. A request is only queued while the mouse is inside the
/// bounds; UiText keeps one request per frame and draws it after the active menu, so a screen may
/// queue a tooltip for every button it draws and still shows at most one.
/// </summary>
internal static class TerminalTooltip
{
    /// <summary>
    /// Above the plain overflow tooltips (priority 0) and the default hover (10), so a button's own
    /// tooltip wins over the overflow text of a label drawn inside it.
    /// </summary>
    private const int TooltipPriority = 20;

    /// <summary>
    /// Queues a tooltip from translation keys. Tokens fill both texts; the state key, when given,
    /// adds one more translated line under the description (for example "Locked").
    /// </summary>
    public static void Queue(ServiceHub services, Rectangle bounds, string titleKey, string descriptionKey, object? tokens = null, string? stateKey = null)
    {
        // The keys are only translated for the hovered bounds, since every button of a screen
        // queues its tooltip on every frame.
        if (!IsHovered(bounds))
            return;

        QueueText(
            services,
            bounds,
            string.IsNullOrWhiteSpace(titleKey) ? "" : I18n.Get(titleKey, tokens),
            string.IsNullOrWhiteSpace(descriptionKey) ? "" : I18n.Get(descriptionKey, tokens),
            stateKey);
    }

    /// <summary>
    /// Queues a tooltip from texts already translated, such as a supplier's or a category's name.
    /// </summary>
    public static void QueueText(ServiceHub services, Rectangle bounds, string title, string description, string? stateKey = null)
    {
        if (!IsHovered(bounds))
            return;

        string text = description ?? "";
        if (!string.IsNullOrWhiteSpace(stateKey))
        {
            string state = I18n.Get(stateKey);
            text = string.IsNullOrWhiteSpace(text) ? state : text + "\n" + state;
        }

        UiText.QueueHoverTooltip(bounds, title ?? "", text, TooltipPriority);
    }

    private static bool IsHovered(Rectangle bounds)
    {
        return bounds.Width > 0 && bounds.Height > 0 && bounds.Contains(Game1.getMousePosition(true));
    }
}
