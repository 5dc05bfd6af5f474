/*
 * Builds game StructuredText from a plain string. Passing the text as the argument to "{0}" keeps
 * braces in it from being read as format items, and null becomes empty.
 */
using DiceKingdoms.Interface;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSystem.Runtime.CompilerServices;

namespace MelsaNex.UiKit.Native;

internal static class GameTextFactory
{
    public static StructuredText Plain(string text)
    {
        var arguments = new Il2CppReferenceArray<Il2CppSystem.Object>(1);
        arguments[0] = (Il2CppSystem.String)(text ?? string.Empty);
        return new StructuredText(FormattableStringFactory.Create("{0}", arguments));
    }
}
