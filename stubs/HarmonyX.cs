// Stand-in for the two HarmonyX members that the real Lib.Harmony lacks: Harmony.PatchAll(Type) and Harmony.UnpatchSelf().
using System;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>Applies the patches declared by one annotated class.</summary>
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();

        /// <summary>Removes every patch this Harmony instance (by its id) has applied.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
