// Stand-in for BepInEx's ConfigEntryBase and ConfigEntry<T> (one bound setting of a ConfigFile).
using System;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        private static readonly ManualLogSource ConfigLog = new ManualLogSource("BepInEx");

        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
            object defaultValue, ConfigDescription configDescription)
        {
            if (!TomlTypeConverter.CanConvert(settingType))
                throw new ArgumentException($"Type {settingType} is not supported by the config system.");
            if (configDescription?.AcceptableValues != null && !settingType.IsAssignableFrom(configDescription.AcceptableValues.ValueType))
                throw new ArgumentException("configDescription.AcceptableValues is for a different type than the setting");
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = configDescription ?? ConfigDescription.Empty;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        public void SetSerializedValue(string value)
        {
            try
            {
                BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType);
            }
            catch (Exception e)
            {
                ConfigLog.LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}");
            }
        }

        // Reads a value from the file without raising events; true when the value changed.
        internal abstract bool LoadSerializedValue(string value);

        internal abstract void RaiseSettingChanged(object sender, SettingChangedEventArgs args);

        // Out-of-range values are clamped; a value outside an acceptable list falls back to the default.
        protected T ClampValue<T>(T value)
        {
            var acceptable = Description.AcceptableValues;
            if (acceptable == null || acceptable.IsValid(value)) return value;
            // BepInEx has no default fallback here: it calls Clamp directly, so an unlisted value
            // becomes the list's first entry there.
            if (acceptable.GetType().IsGenericType && acceptable.GetType().GetGenericTypeDefinition() == typeof(AcceptableValueList<>)
                && acceptable.IsValid(DefaultValue))
                return (T)DefaultValue;
            return (T)acceptable.Clamp(value);
        }

        internal void WriteDescription(System.IO.TextWriter writer)
        {
            if (!string.IsNullOrEmpty(Description.Description))
                writer.WriteLine("## " + Description.Description.Replace("\n", "\n## "));
            writer.WriteLine("# Setting type: " + SettingType.Name);
            writer.WriteLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
            if (Description.AcceptableValues != null)
            {
                writer.WriteLine(Description.AcceptableValues.ToDescriptionString());
            }
            else if (SettingType.IsEnum)
            {
                writer.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
                if (SettingType.IsDefined(typeof(FlagsAttribute), false))
                    writer.WriteLine("# Multiple values can be set at the same time by separating them with , (e.g. Debug, Warning)");
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _typedValue;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            _typedValue = ClampValue(defaultValue);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _typedValue;
            set
            {
                value = ClampValue(value);
                if (Equals(_typedValue, value)) return;
                _typedValue = value;
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        internal override bool LoadSerializedValue(string value)
        {
            T parsed;
            try
            {
                parsed = ClampValue((T)TomlTypeConverter.ConvertToValue(value, typeof(T)));
            }
            catch (Exception)
            {
                SetSerializedValue(value); // logs the parse failure
                return false;
            }
            if (Equals(_typedValue, parsed)) return false;
            _typedValue = parsed;
            return true;
        }

        internal override void RaiseSettingChanged(object sender, SettingChangedEventArgs args) => SettingChanged?.Invoke(sender, args);
    }
}
