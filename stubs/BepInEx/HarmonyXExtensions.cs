// Stand-in for HarmonyX's Harmony.UnpatchSelf() and Harmony.PatchAll(Type), which Lib.Harmony lacks.
using System;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony h) => h.UnpatchAll(h.Id);

        public static void PatchAll(this Harmony h, Type type) => h.CreateClassProcessor(type).Patch();
    }
}
