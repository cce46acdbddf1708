// Stand-in for the one member of BepInEx's Harmony fork that the plug-in calls and the real
// Lib.Harmony package lacks: PatchAll with a single patch class.
using System;

namespace HarmonyLib
{
    public static class HarmonyPatchAllExtension
    {
        /// <summary>Applies the patches declared on one patch class.</summary>
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
