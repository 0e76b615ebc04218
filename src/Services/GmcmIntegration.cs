/*
 * Registers the mod's settings with Generic Mod Config Menu when its API is available. Each
 * entry's getter and setter read and write the shared config held by ServiceHub, and saving the
 * menu writes that config out through the helper. The font size and storage strength setters also
 * update live runtime state right away. A real change in storage strength also triggers
 * repartitioning of automatic storage.
 */
using System;
using System.Linq;
using CommercializationOfStardewValley.UI;
using GenericModConfigMenu;
using StardewModdingAPI;

namespace CommercializationOfStardewValley.Services;

public sealed class GmcmIntegration
{
    private readonly ServiceHub services;

    public GmcmIntegration(ServiceHub services)
    {
        this.services = services;
    }

    public void Register()
    {
        IGenericModConfigMenuApi? api = services.Helper.ModRegistry.GetApi<IGenericModConfigMenuApi>("spacechase0.GenericModConfigMenu");
        // GetApi returns null when Generic Mod Config Menu is not loaded, so no menu is registered
        // and settings can only be changed in the config file.
        if (api is null)
        {
            return;
        }

        // The reset callback is empty, so resetting in the menu leaves the current values
        // unchanged; the save callback persists the whole config object.
        api.Register(services.Manifest, () => { }, () => services.Helper.WriteConfig(services.Config));
        api.AddBoolOption(services.Manifest, () => services.Config.DebugMode, value => services.Config.DebugMode = value, () => I18n.Get("config.debug_mode.name"), () => I18n.Get("config.debug_mode.tooltip"));
        api.AddBoolOption(services.Manifest, () => services.Config.ShowDetailedLogs, value => services.Config.ShowDetailedLogs = value, () => I18n.Get("config.detailed_logs.name"), () => I18n.Get("config.detailed_logs.tooltip"));
        api.AddBoolOption(services.Manifest, () => services.Config.ShowHudOpenButton, value => services.Config.ShowHudOpenButton = value, () => I18n.Get("config.hud_button.name"), () => I18n.Get("config.hud_button.tooltip"));
        api.AddKeybind(services.Manifest, () => services.Config.OpenTerminalButton, value => services.Config.OpenTerminalButton = value, () => I18n.Get("config.open_terminal.name"), () => I18n.Get("config.open_terminal.tooltip"));
        api.AddKeybind(services.Manifest, () => services.Config.OpenCheckoutButton, value => services.Config.OpenCheckoutButton = value, () => I18n.Get("config.open_checkout.name"), () => I18n.Get("config.open_checkout.tooltip"));
        api.AddKeybind(services.Manifest, () => services.Config.OpenCameraButton, value => services.Config.OpenCameraButton = value, () => I18n.Get("config.open_camera.name"), () => I18n.Get("config.open_camera.tooltip"));
        api.AddNumberOption(
            services.Manifest,
            () => services.Config.FontSizePercent,
            value =>
            {
                // The value is normalized before it is stored, so the saved percent and the live
                // font scale always match, and the scale changes without waiting for a save.
                int normalized = UiText.NormalizeFontSizePercent(value);
                services.Config.FontSizePercent = normalized;
                UiText.SetFontScale(normalized);
            },
            () => I18n.Get("config.font_size.name"),
            () => I18n.Get("config.font_size.tooltip"),
            min: UiText.MinimumFontSizePercent,
            max: UiText.MaximumFontSizePercent,
            interval: 5);
        api.AddNumberOption(
            services.Manifest,
            () => services.Config.CustomerSpawnIntervalMinutes,
            value => services.Config.CustomerSpawnIntervalMinutes = value,
            () => I18n.Get("config.customer_interval.name"),
            () => I18n.Get("config.customer_interval.tooltip"),
            min: 5,
            max: 120,
            interval: 5);
        // The allowed values are copied once here, so the dropdown offers whatever the set held at
        // registration time.
        string[] storageStrengthValues = StorageBagStorageStrength.AllowedValues.ToArray();
        // Dropdown labels come from translation keys built from the lowercased normalized value,
        // so each allowed value needs a matching key.
        api.AddTextOption(
            services.Manifest,
            () => StorageBagStorageStrength.Normalize(services.Config.StorageAutoSortStrength),
            value =>
            {
                // Once a world is loaded, only the main player can change this; a farmhand's edit
                // is dropped and the getter keeps showing the stored value. On the title screen
                // anyone can edit it.
                if (Context.IsWorldReady && !Context.IsMainPlayer)
                {
                    return;
                }

                string normalized = StorageBagStorageStrength.Normalize(value);
                // Both sides are normalized before comparing, so two spellings of the same
                // strength do not count as a change, and repartitioning runs only when the
                // effective value differs.
                bool changed = !string.Equals(
                    StorageBagStorageStrength.Normalize(services.Config.StorageAutoSortStrength),
                    normalized,
                    StringComparison.Ordinal);
                services.Config.StorageAutoSortStrength = normalized;
                StorageBagStorageStrength.SetEffective(normalized);
                if (changed)
                {
                    services.Store.RepartitionAutomaticStorage(normalized);
                }
            },
            () => I18n.Get("config.storage_auto_sort_strength.name"),
            () => I18n.Get("config.storage_auto_sort_strength.tooltip"),
            storageStrengthValues,
            value => I18n.Get("config.storage_auto_sort_strength.value." + StorageBagStorageStrength.Normalize(value).ToLowerInvariant()));
    }
}
