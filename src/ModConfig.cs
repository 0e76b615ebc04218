/*
 * Holds the mod's settings with their defaults: key bindings for the terminal, checkout and camera
 * views, HUD button visibility and position, font scaling, checkout animation speeds, customer
 * spawn interval and storage sorting strength.
 */
using StardewModdingAPI;

namespace CommercializationOfStardewValley;

public sealed class ModConfig
{
    public int ConfigVersion { get; set; } = 2;
    public bool DebugMode { get; set; } = false;
    public bool ShowDetailedLogs { get; set; } = false;
    public bool ShowHudOpenButton { get; set; } = true;
    public SButton OpenTerminalButton { get; set; } = SButton.F5;
    public SButton OpenCheckoutButton { get; set; } = SButton.F6;
    public SButton OpenCameraButton { get; set; } = SButton.F7;
    public int FontSizePercent { get; set; } = 100;
    public int HudButtonX { get; set; } = 1100;
    public int HudButtonY { get; set; } = 16;
    public float CheckoutAnimationSpeed { get; set; } = 1.0f;
    public float CheckoutSettleSpeed { get; set; } = 1.0f;
    public int CustomerSpawnIntervalMinutes { get; set; } = 20;
    /// <summary>
    /// A free-form string rather than an enum, so any text can be stored here.
    /// </summary>
    public string StorageAutoSortStrength { get; set; } = "Medium";
}
