// Stand-in for the two members that the host's Harmony fork adds on top of Lib.Harmony:
// PatchAll for one patch class, and UnpatchSelf. Both hand on to Lib.Harmony's own calls.
using System;

namespace HarmonyLib
{
    public static class HarmonyForkExtensions
    {
        public static void PatchAll(this Harmony harmony, Type patchClass) => harmony.CreateClassProcessor(patchClass).Patch();

        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
