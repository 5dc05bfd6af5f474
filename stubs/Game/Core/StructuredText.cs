// Stand-in for the game's StructuredText (formatted, localisable text) (the game is not available here).
namespace DiceKingdoms.Interface
{
    public class StructuredText : Il2CppSystem.Object
    {
        public static readonly StructuredText EMPTY = new StructuredText(string.Empty);

        private readonly Il2CppSystem.FormattableString _formatted;
        private readonly string _plain;

        public StructuredText(Il2CppSystem.FormattableString text) { _formatted = text; }

        public StructuredText(string text) { _plain = text ?? string.Empty; }

        public override string ToString() => _formatted != null ? _formatted.ToString() : _plain ?? string.Empty;
    }
}
