// Stand-in for the two calls that HarmonyX, the Harmony that BepInEx ships, has and Lib.Harmony
// lacks. Both hand on to Lib.Harmony, which does the patching.
using System;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>Applies the patches declared by one annotated type.</summary>
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();

        /// <summary>Removes every patch made under this instance's id.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
