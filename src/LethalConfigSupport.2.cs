using System;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using LethalConfig;
using LethalConfig.ConfigItems;
using LethalConfig.ConfigItems.Options;

namespace TelroNex
{
    /// <summary>
    /// Holds every reference to LethalConfig types, so the mod's other code only touches
    /// LethalConfig by calling into this class.
    /// </summary>
    internal static class LethalConfigSupport
    {
        /// <summary>
        /// NoInlining keeps LethalConfig types out of the caller's compiled body, so the caller can
        /// run when LethalConfig is absent.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Register(
            ConfigEntry<float> userCooldown,
            ConfigEntry<float> globalCooldown,
            ConfigEntry<int> maxLive,
            ConfigEntry<float> spawnRadius,
            ConfigEntry<string> perEnemyLimits,
            ConfigEntry<int> defaultPerEnemyMax,
            ConfigEntry<bool> enableDebugKeys,
            ConfigEntry<bool> countOnlyModEnemies,
            ConfigEntry<bool> showSpawnTips,
            ConfigEntry<bool> kickEnabled,
            ConfigEntry<string> prefix,
            ConfigEntry<string> blocklist,
            ConfigEntry<string> kickChatroomId,
            ConfigEntry<string> kickAppKey,
            ConfigEntry<string> kickCluster,
            Action restartKick)
        {
            // Turns off LethalConfig's automatic entries, so only the items added below appear in
            // the menu and none is listed twice.
            LethalConfigManager.SkipAutoGen();
            // Slider bounds limit only what the menu can set; values edited in the config file are
            // not clamped here.
            LethalConfigManager.AddConfigItem(new FloatSliderConfigItem(userCooldown, new FloatSliderOptions { Min = 0f, Max = 300f, RequiresRestart = false }));
            LethalConfigManager.AddConfigItem(new FloatSliderConfigItem(globalCooldown, new FloatSliderOptions { Min = 0f, Max = 120f, RequiresRestart = false }));
            // RequiresRestart false marks each change as applying while the game runs.
            LethalConfigManager.AddConfigItem(new IntSliderConfigItem(maxLive, new IntSliderOptions { Min = 0, Max = 50, RequiresRestart = false }));
            LethalConfigManager.AddConfigItem(new IntSliderConfigItem(defaultPerEnemyMax, new IntSliderOptions { Min = 0, Max = 10, RequiresRestart = false }));
            LethalConfigManager.AddConfigItem(new FloatSliderConfigItem(spawnRadius, new FloatSliderOptions { Min = 1f, Max = 50f, RequiresRestart = false }));
            LethalConfigManager.AddConfigItem(new BoolCheckBoxConfigItem(enableDebugKeys, false));
            LethalConfigManager.AddConfigItem(new BoolCheckBoxConfigItem(countOnlyModEnemies, false));
            LethalConfigManager.AddConfigItem(new BoolCheckBoxConfigItem(showSpawnTips, false));
            LethalConfigManager.AddConfigItem(new BoolCheckBoxConfigItem(kickEnabled, false));
            LethalConfigManager.AddConfigItem(new TextInputFieldConfigItem(prefix, false));
            LethalConfigManager.AddConfigItem(new TextInputFieldConfigItem(blocklist, false));
            LethalConfigManager.AddConfigItem(new TextInputFieldConfigItem(perEnemyLimits, false));
            LethalConfigManager.AddConfigItem(new TextInputFieldConfigItem(kickChatroomId, false));
            LethalConfigManager.AddConfigItem(new TextInputFieldConfigItem(kickAppKey, false));
            LethalConfigManager.AddConfigItem(new TextInputFieldConfigItem(kickCluster, false));
            // The button runs restartKick with whatever chatroom id, app key and cluster are saved
            // at the moment of the click.
            LethalConfigManager.AddConfigItem(new GenericButtonConfigItem(
                "Kick",
                "Reconnect Kick",
                "Stop and restart the Kick chat connection using the current settings.",
                "Reconnect Kick",
                () => restartKick()));
        }
    }
}
