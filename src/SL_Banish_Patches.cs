/*
 * Skips AnimSound and AnimSoundRandom for any character whose uid is in BanishEffect's set, so
 * these sounds come back as soon as the banish routine frees the uid.
 */
using HarmonyLib;
using UnityEngine;

namespace CustomEffects
{
    // Banished characters make no animation sounds.
    [HarmonyPatch(typeof(Character), "AnimSound")]
    public class Character_AnimSound
    {
        [HarmonyPrefix]
        public static bool Prefix(Character __instance) => !BanishEffect.IsBanished(__instance);
    }

    [HarmonyPatch(typeof(Character), "AnimSoundRandom")]
    public class Character_AnimSoundRandom
    {
        [HarmonyPrefix]
        public static bool Prefix(Character __instance) => !BanishEffect.IsBanished(__instance);
    }
}
