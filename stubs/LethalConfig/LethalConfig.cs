// Stand-in for LethalConfig: keeps every registered setting and button;
// the host presses a button by its name, as a player would in the menu.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using LethalConfig.ConfigItems;
using LethalConfig.ConfigItems.Options;

namespace LethalConfig
{
    public static class LethalConfigManager
    {
        private static readonly List<BaseConfigItem> RegisteredItems = new List<BaseConfigItem>();

        public static IReadOnlyList<BaseConfigItem> Items => RegisteredItems;

        public static void SetModDescription(string description) { }
        public static void AddConfigItem(BaseConfigItem configItem) => RegisteredItems.Add(configItem);

        /// <summary>Presses the button with this name (case ignored); false when there is none.</summary>
        public static bool PressButton(string name)
        {
            GenericButtonConfigItem? button = RegisteredItems.OfType<GenericButtonConfigItem>()
                .FirstOrDefault(b => string.Equals(b.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));
            button?.Handler();
            return button != null;
        }
    }
}

namespace LethalConfig.ConfigItems
{
    public abstract class BaseConfigItem
    {
        protected BaseConfigItem(string name) { Name = name; }

        public string Name { get; }
    }

    public class GenericButtonConfigItem : BaseConfigItem
    {
        public GenericButtonConfigItem(string section, string name, string description, string buttonText, GenericButtonOptions.GenericButtonHandler buttonHandler)
            : base(name)
        {
            Handler = buttonHandler;
        }

        internal GenericButtonOptions.GenericButtonHandler Handler { get; }
    }

    public abstract class BaseValueConfigItem<T> : BaseConfigItem
    {
        protected BaseValueConfigItem(ConfigEntry<T> configEntry) : base(configEntry.Definition.Key) { }
    }

    public class TextInputFieldConfigItem : BaseValueConfigItem<string>
    {
        public TextInputFieldConfigItem(ConfigEntry<string> configEntry, TextInputFieldOptions options) : base(configEntry) { }
    }

    public class IntInputFieldConfigItem : BaseValueConfigItem<int>
    {
        public IntInputFieldConfigItem(ConfigEntry<int> configEntry, IntInputFieldOptions options) : base(configEntry) { }
    }

    public class IntSliderConfigItem : BaseValueConfigItem<int>
    {
        public IntSliderConfigItem(ConfigEntry<int> configEntry, IntSliderOptions options) : base(configEntry) { }
    }

    public class BoolCheckBoxConfigItem : BaseValueConfigItem<bool>
    {
        public BoolCheckBoxConfigItem(ConfigEntry<bool> configEntry, BoolCheckBoxOptions options) : base(configEntry) { }
    }

    public class FloatSliderConfigItem : BaseValueConfigItem<float>
    {
        public FloatSliderConfigItem(ConfigEntry<float> configEntry, FloatSliderOptions options) : base(configEntry) { }
    }
}

namespace LethalConfig.ConfigItems.Options
{
    public abstract class BaseOptions
    {
        public bool RequiresRestart { get; set; } = true;
    }

    public abstract class BaseRangeOptions<T> : BaseOptions
    {
        public T Min { get; set; } = default!;
        public T Max { get; set; } = default!;
    }

    public sealed class TextInputFieldOptions : BaseOptions { }
    public sealed class IntInputFieldOptions : BaseRangeOptions<int> { }
    public sealed class BoolCheckBoxOptions : BaseOptions { }
    public sealed class IntSliderOptions : BaseRangeOptions<int> { }
    public sealed class FloatSliderOptions : BaseRangeOptions<float> { }

    public sealed class GenericButtonOptions : BaseOptions
    {
        public delegate void GenericButtonHandler();
    }
}
