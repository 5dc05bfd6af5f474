// Stand-in for the game's settings screen types: what one setting row shows, and the values the player chose.
using System.Collections.Generic;

namespace DiceKingdoms.Meta
{
    internal enum SettingKind { Header, Bool, Float, Dropdown, InputPath }

    internal sealed class SettingDefinition
    {
        public string key;
        public string label;
        public SettingKind kind;
        public object defaultValue;
        public float min;
        public float max = 1f;
        public bool wholeNumbers;
        public string format = "0.##";
        public string[] options;
    }

    internal static class SettingValues
    {
        private static readonly Dictionary<string, object> Values = new();

        public static T Get<T>(SettingDefinition setting) =>
            Values.TryGetValue(setting.key, out var value) && value is T stored ? stored
            : setting.defaultValue is T fallback ? fallback : default;

        public static void Set(SettingDefinition setting, object value) => Values[setting.key] = value;

        public static void Clear() => Values.Clear();
    }
}
