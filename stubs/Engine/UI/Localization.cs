// Stand-in for UnityEngine.Localization (LocalizedString, Locale, LocalizationSettings); no string tables here, the selected locale is English.
namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct AsyncOperationHandle<TObject>
    {
        /// <summary>
        /// Always reports done here; Unity's handle reports the actual state of its operation.
        /// </summary>
        public bool IsDone => true;
    }
}

namespace UnityEngine.Localization
{
    public struct LocaleIdentifier
    {
        public LocaleIdentifier(string code) { Code = code; }
        public string Code { get; }
        public override string ToString() => Code;
    }

    public class Locale : ScriptableObject
    {
        public LocaleIdentifier Identifier { get; set; }

        public static Locale CreateLocale(string code)
        {
            var locale = CreateInstance<Locale>();
            locale.Identifier = new LocaleIdentifier(code);
            locale.name = code;
            return locale;
        }
    }

    // No string tables here: a reference with a table and an entry shows the entry's key.
    public class LocalizedString : Il2CppSystem.Object
    {
        public LocalizedString() { }

        public string TableReference { get; set; }
        public string TableEntryReference { get; set; }
        public bool IsEmpty => string.IsNullOrEmpty(TableReference) || string.IsNullOrEmpty(TableEntryReference);
        public string GetLocalizedString() => IsEmpty ? string.Empty : TableEntryReference;
    }
}

namespace UnityEngine.Localization.Settings
{
    using UnityEngine.ResourceManagement.AsyncOperations;

    public class LocalizationSettings : ScriptableObject
    {
        private static Locale _selected;

        public static AsyncOperationHandle<LocalizationSettings> InitializationOperation => default;

        public static Locale SelectedLocale
        {
            // Falls back to a newly created English locale instead of asking locale selectors as
            // Unity's LocalizationSettings does.
            get => _selected != null ? _selected : (_selected = Locale.CreateLocale("en"));
            set => _selected = value;
        }
    }
}
