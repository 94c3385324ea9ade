// Stand-in for BepInEx's ConfigEntry<T> and acceptable-value ranges: a typed setting that keeps its value within range and saves its file when set.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace BepInEx.Configuration
{
    // What a ConfigFile needs of an entry whatever its type.
    internal interface IConfigEntry
    {
        ConfigDescription Description { get; }
        Type SettingType { get; }
        string Text { get; }
        string DefaultText { get; }
        void Load(string text);
    }

    public sealed partial class ConfigEntry<T> : IConfigEntry
    {
        readonly T defaultValue;
        T value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            Description = description;
            this.defaultValue = defaultValue;
            value = Clamp(defaultValue);
        }

        public ConfigFile ConfigFile { get; }

        public ConfigDefinition Definition { get; }

        public ConfigDescription Description { get; }

        public T Value
        {
            get => value;
            set
            {
                T clamped = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(this.value, clamped)) return;
                this.value = clamped;
                ConfigFile.OnSettingChanged();
            }
        }

        T Clamp(T candidate) => Description.AcceptableValues == null ? candidate : (T)Description.AcceptableValues.Clamp(candidate);

        Type IConfigEntry.SettingType => typeof(T);

        string IConfigEntry.Text => ConfigValues.ToText(value);

        string IConfigEntry.DefaultText => ConfigValues.ToText(defaultValue);

        // A value that can't be read leaves the setting as it was.
        void IConfigEntry.Load(string text)
        {
            // In this stub, text that can't be parsed is dropped silently, while BepInEx logs a
            // warning that the value will be ignored.
            if (ConfigValues.TryParse(text, typeof(T), out object parsed)) value = Clamp((T)parsed);
        }
    }

    public abstract partial class AcceptableValueBase
    {
        public abstract bool IsValid(object value);

        internal abstract object Clamp(object value);

        internal abstract string ToDescriptionString();
    }

    public partial class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        readonly T minValue, maxValue;

        /// <summary>
        /// This stub accepts any pair, while BepInEx throws ArgumentException unless minValue is
        /// below maxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            this.minValue = minValue;
            this.maxValue = maxValue;
        }

        public override bool IsValid(object value) => value is T v && minValue.CompareTo(v) <= 0 && maxValue.CompareTo(v) >= 0;

        internal override object Clamp(object value)
        {
            if (minValue.CompareTo(value) > 0) return minValue;
            if (maxValue.CompareTo(value) < 0) return maxValue;
            return value;
        }

        internal override string ToDescriptionString() => "# Acceptable value range: From " + ConfigValues.ToText(minValue) + " to " + ConfigValues.ToText(maxValue);
    }

    // The text form of setting values in a .cfg file (the types the plug-ins bind: bool, float and enums).
    internal static partial class ConfigValues
    {
        /// <summary>
        /// This stub accepts only bool, float and enums, while BepInEx's converter also handles
        /// string, int and other types.
        /// </summary>
        internal static bool Supports(Type type) => type == typeof(bool) || type == typeof(float) || type.IsEnum;

        internal static string ToText(object value) => value switch
        {
            bool b => b ? "true" : "false",
            float f => f.ToString(CultureInfo.InvariantCulture),
            _ => value.ToString()
        };

        internal static bool TryParse(string text, Type type, out object value)
        {
            value = null;
            if (type == typeof(bool) && bool.TryParse(text, out bool b)) value = b;
            else if (type == typeof(float) && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float f)) value = f;
            else if (type.IsEnum && Enum.TryParse(type, text, true, out object e)) value = e;
            return value != null;
        }
    }
}
