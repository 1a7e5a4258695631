/*
 * Registers the mod's BepInEx config entries with LethalConfig's in-game settings menu and picks a
 * widget for each entry: sliders with fixed ranges for numbers, checkboxes for flags, text fields
 * for strings, drop-downs for enums, and a button that runs a Kick reconnect action the caller
 * supplies. Register is the single entry point. The caller creates the entries first and passes
 * them in, and this code only wraps them, so the values still live in those same ConfigEntry
 * objects and the rest of the mod reads them from there. Automatic generation is turned off before
 * anything is added, so the menu lists only the items added here. The dead-voice entries appear
 * only as a group, when all ten of them were passed in.
 */
using BepInEx.Configuration;
using LethalConfig;
using LethalConfig.ConfigItems;
using LethalConfig.ConfigItems.Options;
using System;
using System.Runtime.CompilerServices;

namespace TelroNex
{
    /// <summary>
    /// Holds no state of its own; every LethalConfig call the mod makes is kept inside this class,
    /// in the one method below.
    /// </summary>
    internal static class LethalConfigSupport
    {
        /// <summary>
        /// NoInlining keeps the LethalConfig references inside this method's own compiled body, so
        /// those types are resolved when Register itself is JIT-compiled rather than when a caller
        /// is compiled. Call it only once per run: each call adds the whole set of menu items
        /// again.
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
            Action restartKick,
            ConfigEntry<bool> pollEnabled,
            ConfigEntry<float> pollCycleSeconds,
            ConfigEntry<float> pollVoteSeconds,
            ConfigEntry<float> pollStartGraceSeconds,
            ConfigEntry<int> pollItemChancePercent,
            ConfigEntry<int> pollShopItemSharePercent,
            ConfigEntry<float> pollScrapValueMultiplier,
            ConfigEntry<bool> pollAllowVoteChange,
            ConfigEntry<NoVotesOption> pollNoVotesBehavior,
            ConfigEntry<string> pollBlocklist,
            ConfigEntry<string> pollItemBlocklist,
            ConfigEntry<bool> pollWritePollFile,
            ConfigEntry<LanguageOption> displayLanguage,
            ConfigEntry<int> pollMaxPollsPerRound,
            ConfigEntry<bool> pollShowTargetPlayer,
            ConfigEntry<bool> spawnCommandEnabled,
            ConfigEntry<bool> pollHudEnabled,
            ConfigEntry<HudAnchor> pollHudAnchor,
            ConfigEntry<float> pollHudOffsetX,
            ConfigEntry<float> pollHudOffsetY,
            ConfigEntry<float> pollHudFontSize,
            ConfigEntry<float> pollHudOpacity,
            ConfigEntry<float> pollHudBackgroundOpacity,
            ConfigEntry<string> pollHudBackgroundColor,
            ConfigEntry<string> pollHudEnemyNameColor,
            ConfigEntry<string> pollHudItemNameColor,
            ConfigEntry<string> pollHudScrapNameColor,
            ConfigEntry<bool> pollHudShowBorder,
            ConfigEntry<float> pollHudBorderThickness,
            ConfigEntry<string> pollHudBorderColor,
            ConfigEntry<float> pollHudBoxWidth,
            ConfigEntry<float> pollHudPadding,
            ConfigEntry<bool> pollHudShowLatestVote,
            ConfigEntry<bool> optionalContentEnabled,
            ConfigEntry<bool> pollHudShowWhenNotHost,
            ConfigEntry<bool> deadVoiceEnabled,
            ConfigEntry<float> deadVoiceIntervalSeconds,
            ConfigEntry<float> deadVoiceTalkSeconds,
            ConfigEntry<bool> deadVoiceFirstWindowOnDeath,
            ConfigEntry<float> deadVoiceVolume,
            ConfigEntry<bool> deadVoiceShowHud,
            ConfigEntry<bool> deadVoiceSpatialVoice,
            ConfigEntry<float> deadVoiceRangeScale,
            ConfigEntry<float> deadVoiceVolumeScale,
            ConfigEntry<bool> deadVoiceFocusCameraOnBody)
        {
            // This must come before the AddConfigItem calls. Without it LethalConfig would also
            // build its own default widgets for the mod's entries, and the menu could show
            // unranged or duplicate items next to the ones added here.
            LethalConfigManager.SkipAutoGen();

            // Each slider's Min and Max limit only what the menu can pick. Nothing here places a
            // range on the ConfigEntry itself, so a value edited straight in the .cfg file can
            // fall outside 0–300, and the code that reads the entry should not count on these
            // bounds.
            LethalConfigManager.AddConfigItem(new FloatSliderConfigItem(
                userCooldown,
                new FloatSliderOptions { Min = 0f, Max = 300f, RequiresRestart = false }));
            LethalConfigManager.AddConfigItem(new FloatSliderConfigItem(
                globalCooldown,
                new FloatSliderOptions { Min = 0f, Max = 120f, RequiresRestart = false }));
            LethalConfigManager.AddConfigItem(new IntSliderConfigItem(
                maxLive,
                new IntSliderOptions { Min = 0, Max = 50, RequiresRestart = false }));
            LethalConfigManager.AddConfigItem(new IntSliderConfigItem(
                defaultPerEnemyMax,
                new IntSliderOptions { Min = 0, Max = 10, RequiresRestart = false }));
            LethalConfigManager.AddConfigItem(new IntSliderConfigItem(
                pollMaxPollsPerRound,
                new IntSliderOptions { Min = 0, Max = 50, RequiresRestart = false }));
            // The minimum is 1 rather than 0 so the menu can never set a spawn radius of zero.
            LethalConfigManager.AddConfigItem(new FloatSliderConfigItem(
                spawnRadius,
                new FloatSliderOptions { Min = 1f, Max = 50f, RequiresRestart = false }));
            // Cycle and vote lengths both start at 5 seconds. The two have separate maximums (600
            // and 300), so the menu can also set a vote longer than its cycle, for example a
            // 200-second vote in a 60-second cycle.
            LethalConfigManager.AddConfigItem(new FloatSliderConfigItem(
                pollCycleSeconds,
                new FloatSliderOptions { Min = 5f, Max = 600f, RequiresRestart = false }));
            LethalConfigManager.AddConfigItem(new FloatSliderConfigItem(
                pollVoteSeconds,
                new FloatSliderOptions { Min = 5f, Max = 300f, RequiresRestart = false }));
            LethalConfigManager.AddConfigItem(new FloatSliderConfigItem(
                pollStartGraceSeconds,
                new FloatSliderOptions { Min = 0f, Max = 600f, RequiresRestart = false }));
            // Both percentage entries are whole numbers from 0 to 100. For example, 25 here is the
            // value that the poll code reads as 25 percent.
            LethalConfigManager.AddConfigItem(new IntSliderConfigItem(
                pollItemChancePercent,
                new IntSliderOptions { Min = 0, Max = 100, RequiresRestart = false }));
            LethalConfigManager.AddConfigItem(new IntSliderConfigItem(
                pollShopItemSharePercent,
                new IntSliderOptions { Min = 0, Max = 100, RequiresRestart = false }));
            // With a range of 0 to 3, the slider can set a scrap multiplier anywhere from zero up
            // to three times the base value.
            LethalConfigManager.AddConfigItem(new FloatSliderConfigItem(
                pollScrapValueMultiplier,
                new FloatSliderOptions { Min = 0f, Max = 3f, RequiresRestart = false }));
            // The HUD offsets are symmetric around zero, from -1000 to 1000, so the panel can be
            // moved either way from the spot chosen by the anchor drop-down.
            LethalConfigManager.AddConfigItem(new FloatSliderConfigItem(
                pollHudOffsetX,
                new FloatSliderOptions { Min = -1000f, Max = 1000f, RequiresRestart = false }));
            LethalConfigManager.AddConfigItem(new FloatSliderConfigItem(
                pollHudOffsetY,
                new FloatSliderOptions { Min = -1000f, Max = 1000f, RequiresRestart = false }));
            LethalConfigManager.AddConfigItem(new FloatSliderConfigItem(
                pollHudFontSize,
                new FloatSliderOptions { Min = 8f, Max = 48f, RequiresRestart = false }));
            // The two opacity sliders run from 0 (invisible) to 1 (fully opaque), which matches
            // the usual 0–1 alpha scale.
            LethalConfigManager.AddConfigItem(new FloatSliderConfigItem(
                pollHudOpacity,
                new FloatSliderOptions { Min = 0f, Max = 1f, RequiresRestart = false }));
            LethalConfigManager.AddConfigItem(new FloatSliderConfigItem(
                pollHudBackgroundOpacity,
                new FloatSliderOptions { Min = 0f, Max = 1f, RequiresRestart = false }));
            LethalConfigManager.AddConfigItem(new FloatSliderConfigItem(
                pollHudBorderThickness,
                new FloatSliderOptions { Min = 0f, Max = 10f, RequiresRestart = false }));
            // The box width cannot go below 120, so the menu can never shrink the panel to zero
            // width.
            LethalConfigManager.AddConfigItem(new FloatSliderConfigItem(
                pollHudBoxWidth,
                new FloatSliderOptions { Min = 120f, Max = 1000f, RequiresRestart = false }));
            LethalConfigManager.AddConfigItem(new FloatSliderConfigItem(
                pollHudPadding,
                new FloatSliderOptions { Min = 0f, Max = 80f, RequiresRestart = false }));

            // The dead-voice entries are optional as a set. If even one of the ten is null (for
            // example, only deadVoiceVolume was not created), this block is skipped and none of
            // the ten appear in the menu, so the group never shows up half complete.
            if (deadVoiceEnabled != null && deadVoiceIntervalSeconds != null && deadVoiceTalkSeconds != null &&
                deadVoiceFirstWindowOnDeath != null && deadVoiceVolume != null && deadVoiceShowHud != null &&
                deadVoiceSpatialVoice != null && deadVoiceRangeScale != null && deadVoiceVolumeScale != null &&
                deadVoiceFocusCameraOnBody != null)
            {
                // The interval may be 0, but the talk length starts at 1 second, so any window
                // that is set up lasts at least one second.
                LethalConfigManager.AddConfigItem(new FloatSliderConfigItem(
                    deadVoiceIntervalSeconds,
                    new FloatSliderOptions { Min = 0f, Max = 1800f, RequiresRestart = false }));
                LethalConfigManager.AddConfigItem(new FloatSliderConfigItem(
                    deadVoiceTalkSeconds,
                    new FloatSliderOptions { Min = 1f, Max = 300f, RequiresRestart = false }));
                LethalConfigManager.AddConfigItem(new FloatSliderConfigItem(
                    deadVoiceVolume,
                    new FloatSliderOptions { Min = 0f, Max = 1f, RequiresRestart = false }));
                // The range scale starts at 0.1, unlike the volume scale next to it which starts
                // at 0, so the menu cannot reduce the spatial range to nothing.
                LethalConfigManager.AddConfigItem(new FloatSliderConfigItem(
                    deadVoiceRangeScale,
                    new FloatSliderOptions { Min = 0.1f, Max = 1f, RequiresRestart = false }));
                LethalConfigManager.AddConfigItem(new FloatSliderConfigItem(
                    deadVoiceVolumeScale,
                    new FloatSliderOptions { Min = 0f, Max = 1f, RequiresRestart = false }));

                // The plain false here fills the same requiresRestart parameter that the named
                // arguments below fill, so these checkboxes also take effect without a restart.
                LethalConfigManager.AddConfigItem(new BoolCheckBoxConfigItem(deadVoiceEnabled, false));
                LethalConfigManager.AddConfigItem(new BoolCheckBoxConfigItem(deadVoiceFirstWindowOnDeath, false));
                LethalConfigManager.AddConfigItem(new BoolCheckBoxConfigItem(deadVoiceShowHud, false));
                LethalConfigManager.AddConfigItem(new BoolCheckBoxConfigItem(deadVoiceSpatialVoice, false));
                LethalConfigManager.AddConfigItem(new BoolCheckBoxConfigItem(deadVoiceFocusCameraOnBody, false));
            }

            // These checkboxes are added with no null check, unlike the dead-voice group above.
            LethalConfigManager.AddConfigItem(new BoolCheckBoxConfigItem(enableDebugKeys, requiresRestart: false));
            LethalConfigManager.AddConfigItem(new BoolCheckBoxConfigItem(countOnlyModEnemies, requiresRestart: false));
            LethalConfigManager.AddConfigItem(new BoolCheckBoxConfigItem(showSpawnTips, requiresRestart: false));
            LethalConfigManager.AddConfigItem(new BoolCheckBoxConfigItem(kickEnabled, requiresRestart: false));
            LethalConfigManager.AddConfigItem(new BoolCheckBoxConfigItem(pollEnabled, requiresRestart: false));
            LethalConfigManager.AddConfigItem(new BoolCheckBoxConfigItem(pollAllowVoteChange, requiresRestart: false));
            LethalConfigManager.AddConfigItem(new BoolCheckBoxConfigItem(pollWritePollFile, requiresRestart: false));
            LethalConfigManager.AddConfigItem(new BoolCheckBoxConfigItem(pollShowTargetPlayer, requiresRestart: false));
            LethalConfigManager.AddConfigItem(new BoolCheckBoxConfigItem(spawnCommandEnabled, requiresRestart: false));
            LethalConfigManager.AddConfigItem(new BoolCheckBoxConfigItem(pollHudEnabled, requiresRestart: false));
            LethalConfigManager.AddConfigItem(new BoolCheckBoxConfigItem(pollHudShowBorder, requiresRestart: false));
            LethalConfigManager.AddConfigItem(new BoolCheckBoxConfigItem(pollHudShowLatestVote, requiresRestart: false));
            LethalConfigManager.AddConfigItem(new BoolCheckBoxConfigItem(pollHudShowWhenNotHost, requiresRestart: false));
            // This is the only entry in the menu registered with requiresRestart set to true, so
            // LethalConfig marks a change to it as needing a game restart before it applies.
            LethalConfigManager.AddConfigItem(new BoolCheckBoxConfigItem(optionalContentEnabled, requiresRestart: true));

            // Free-text fields: the menu accepts any string, and any parsing of a list or limit
            // text happens wherever the entry is read, not here.
            LethalConfigManager.AddConfigItem(new TextInputFieldConfigItem(prefix, requiresRestart: false));
            LethalConfigManager.AddConfigItem(new TextInputFieldConfigItem(blocklist, requiresRestart: false));
            LethalConfigManager.AddConfigItem(new TextInputFieldConfigItem(perEnemyLimits, requiresRestart: false));
            LethalConfigManager.AddConfigItem(new TextInputFieldConfigItem(kickChatroomId, requiresRestart: false));
            LethalConfigManager.AddConfigItem(new TextInputFieldConfigItem(kickAppKey, requiresRestart: false));
            LethalConfigManager.AddConfigItem(new TextInputFieldConfigItem(kickCluster, requiresRestart: false));
            // Drop-downs list the values of the enum type given as the generic argument, so a
            // value added to NoVotesOption, LanguageOption or HudAnchor appears in the menu with
            // no change here.
            LethalConfigManager.AddConfigItem(new EnumDropDownConfigItem<NoVotesOption>(pollNoVotesBehavior, requiresRestart: false));
            LethalConfigManager.AddConfigItem(new TextInputFieldConfigItem(pollBlocklist, requiresRestart: false));
            LethalConfigManager.AddConfigItem(new TextInputFieldConfigItem(pollItemBlocklist, requiresRestart: false));
            LethalConfigManager.AddConfigItem(new EnumDropDownConfigItem<LanguageOption>(displayLanguage, requiresRestart: false));
            LethalConfigManager.AddConfigItem(new EnumDropDownConfigItem<HudAnchor>(pollHudAnchor, requiresRestart: false));
            LethalConfigManager.AddConfigItem(new TextInputFieldConfigItem(pollHudBorderColor, requiresRestart: false));
            LethalConfigManager.AddConfigItem(new TextInputFieldConfigItem(pollHudBackgroundColor, requiresRestart: false));
            LethalConfigManager.AddConfigItem(new TextInputFieldConfigItem(pollHudEnemyNameColor, requiresRestart: false));
            LethalConfigManager.AddConfigItem(new TextInputFieldConfigItem(pollHudItemNameColor, requiresRestart: false));
            LethalConfigManager.AddConfigItem(new TextInputFieldConfigItem(pollHudScrapNameColor, requiresRestart: false));
            // The arguments are, in order: the section the button appears under, its name, its
            // description, and its button text. The lambda calls restartKick only when the button
            // is clicked, not at registration, so the reconnect sees whatever Kick settings are
            // current at that moment. restartKick must not be null, or the click fails.
            LethalConfigManager.AddConfigItem(new GenericButtonConfigItem(
                "Kick",
                "Reconnect Kick",
                "Stop and restart the Kick chat connection using the current settings.",
                "Reconnect Kick",
                () => restartKick()));
        }
    }
}
