/*
 * Loads the mod under BepInEx. On Awake it publishes the plugin instance and its logger through
 * static fields, creates one Harmony instance keyed by the plugin GUID, applies each patch class,
 * then logs the effect list. The effect classes start their coroutines on Instance and do nothing
 * while it is null, so Awake must run before any banish or blind cue can begin.
 */
using BepInEx;
using HarmonyLib;
using SideLoader;
using UnityEngine;

namespace CustomEffects
{
    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInDependency("com.sinai.SideLoader")]
    public class CustomEffectsPlugin : BaseUnityPlugin
    {
        public const string GUID = "com.prirabex.customeffects";
        public const string NAME = "Custom Effects";
        public const string VERSION = "1.4.0";

        /// <summary>
        /// Hosts the coroutines of BanishEffect and BlindEffect; both return early when this is
        /// null.
        /// </summary>
        public static CustomEffectsPlugin Instance;
        public static Harmony harmony;
        internal static BepInEx.Logging.ManualLogSource Log;

        internal void Awake()
        {
            Instance = this;
            Log = Logger;
            harmony = new Harmony(GUID);
            // PatchAll with a type applies only that class's Harmony attributes, so a patch class
            // left off this list is never applied.
            harmony.PatchAll(typeof(StatusEffectManager_AddStatusEffect));
            harmony.PatchAll(typeof(Character_AnimSound));
            harmony.PatchAll(typeof(Character_AnimSoundRandom));
            harmony.PatchAll(typeof(CharacterSkillKnowledge_AddItem));
            harmony.PatchAll(typeof(StatusEffectManager_AddStatusEffect_Visuals));
            harmony.PatchAll(typeof(StatusEffectManager_OnReceiveActivatedStatusEffects));
            harmony.PatchAll(typeof(Character_ReceiveHit_Blind));
            harmony.PatchAll(typeof(Character_ReceiveHitPlain_Blind));
            harmony.PatchAll(typeof(Character_ReceiveBlock_Blind));
            harmony.PatchAll(typeof(Character_ReceiveBlockPlain_Blind));
            harmony.PatchAll(typeof(StatusEffectManager_AddStatusEffect_Blind));
            harmony.PatchAll(typeof(StatusEffectManager_AddStatusEffectBuildUp_Blind));
            harmony.PatchAll(typeof(Weapon_HasHit_Blind));
            harmony.PatchAll(typeof(Item_ReduceDurability_Blind));

            Log.LogMessage(NAME + " " + VERSION +
                " loaded. Effects: SL_UseSkill, SL_Banish, SL_LearnSkillHidden, " +
                "SL_PlayVFXOnWeapon, SL_PlayVFXOnChar, SL_PlayVFXPulsed, SL_PlayTimedSound, " +
                "SL_ReliableVisuals, SL_RemoveStatusParentOwner, SL_Blind. Item extensions: SL_ItemVFX.");
        }
    }
}
