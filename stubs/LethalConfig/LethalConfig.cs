// Stand-in for the LethalConfig in-game settings menu: it keeps the items added to it, and a
// button item can be clicked. Not LethalConfig: only the members the plugin and the example call.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using LethalConfig.ConfigItems;
using LethalConfig.ConfigItems.Options;

namespace LethalConfig
{
    public static class LethalConfigManager
    {
        /// <summary>Stand-in only: the items added, in order.</summary>
        public static readonly List<BaseConfigItem> Items = new List<BaseConfigItem>();
        /// <summary>Stand-in only: whether SkipAutoGen was called (the example resets it per world).</summary>
        public static bool AutoGenSkipped { get; set; }
        /// <summary>
        /// In this stub the call only sets AutoGenSkipped; LethalConfig uses it to stop making menu
        /// items on its own for the calling mod's config entries.
        /// </summary>
        public static void SkipAutoGen() => AutoGenSkipped = true;
        public static void AddConfigItem(BaseConfigItem configItem) => Items.Add(configItem);
    }
}

namespace LethalConfig.ConfigItems.Options
{
    public class BaseOptions { public bool RequiresRestart { get; set; } = true; }
    public class FloatSliderOptions : BaseOptions { public float Min { get; set; } public float Max { get; set; } = 1f; }
    public class IntSliderOptions : BaseOptions { public int Min { get; set; } public int Max { get; set; } = 100; }
}

namespace LethalConfig.ConfigItems
{
    public abstract class BaseConfigItem
    {
        public ConfigEntryBase BaseConfigEntry { get; }
        public bool RequiresRestart { get; }
        protected BaseConfigItem(ConfigEntryBase entry, bool requiresRestart) { BaseConfigEntry = entry; RequiresRestart = requiresRestart; }
    }

    public class FloatSliderConfigItem : BaseConfigItem
    {
        public FloatSliderOptions Options { get; }
        public FloatSliderConfigItem(ConfigEntry<float> configEntry, FloatSliderOptions options) : base(configEntry, options.RequiresRestart) { Options = options; }
    }

    public class IntSliderConfigItem : BaseConfigItem
    {
        public IntSliderOptions Options { get; }
        public IntSliderConfigItem(ConfigEntry<int> configEntry, IntSliderOptions options) : base(configEntry, options.RequiresRestart) { Options = options; }
    }

    public class BoolCheckBoxConfigItem : BaseConfigItem
    {
        public BoolCheckBoxConfigItem(ConfigEntry<bool> configEntry, bool requiresRestart) : base(configEntry, requiresRestart) { }
    }

    public class TextInputFieldConfigItem : BaseConfigItem
    {
        public TextInputFieldConfigItem(ConfigEntry<string> configEntry, bool requiresRestart) : base(configEntry, requiresRestart) { }
    }

    public class EnumDropDownConfigItem<T> : BaseConfigItem where T : Enum
    {
        public EnumDropDownConfigItem(ConfigEntry<T> configEntry, bool requiresRestart) : base(configEntry, requiresRestart) { }
    }

    public delegate void GenericButtonHandler();

    public class GenericButtonConfigItem : BaseConfigItem
    {
        readonly GenericButtonHandler handler;
        public string Section { get; }
        public string Name { get; }

        /// <summary>
        /// The description and buttonText arguments are dropped in this stub, and no config entry
        /// is kept, while LethalConfig shows the description and button text in its menu.
        /// </summary>
        public GenericButtonConfigItem(string section, string name, string description, string buttonText, GenericButtonHandler buttonHandler) : base(null, false)
        {
            Section = section;
            Name = name;
            handler = buttonHandler;
        }

        /// <summary>Stand-in only: a click on the button.</summary>
        public void Click() => handler();
    }
}
