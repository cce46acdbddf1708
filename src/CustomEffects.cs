/*
 * Declares three option enums, one choosing between the owner and the affected character, one for
 * a weapon slot choice, and one listing named item visual effect sets; none of the imported
 * namespaces is used here.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using SideLoader;
using System.Xml.Serialization;
using UnityEngine;
using UnityEngine.Rendering;

namespace CustomEffects
{
    /// <summary>
    /// Owner has the value 0, so it is the default for any unset field of this type.
    /// </summary>
    public enum SkillTarget
    {
        Owner,
        AffectedCharacter
    }
    /// <summary>
    /// Keep is 0 and therefore the default value.
    /// </summary>
    public enum WeaponSlotOverride
    {
        Keep,
        MainHand,
        OffHand,
    }

    /// <summary>
    /// Values are assigned implicitly from 0 in declaration order, so inserting or reordering
    /// members shifts the numbers of all later ones; add new sets at the end.
    /// </summary>
    public enum ItemVFXSet
    {
        Obsidian,
        Meteoric,
        Palladium,
        Hailfrost,
        Astral,
        Smoke,
        Calygrey,
        AncientCalygrey,
        JadeLich,
        Blood,
        Brand,
        Maelstrom,
        Sunfall,
        ButcherCleaver,
        Skycrown,
        MaceOfSeasons,
        Starchild,
        Kelvin,
        Challenger,
        Werlig,
        ThriceWrought,
        Dreamer,
        GhostReaper,
        ScholarsStaff,
        MagesPokingStick,
        Sandrose,
        SealedMace,
        CruelPriest,
        Grind,
        Shriek,
        Frostburn,
        Duty,
        Tokebakicit,
        Murmure,
        RedLady,
        Manticore,
        FrozenChakram,
        MysteriousChakram,
        ExperimentalChakram,
        DistortedExperiment,
        GildedShiver,
        LionmanMace,
        LionmanStaff,
        GiantArchPriest,
		MilitiaAxe,
		MilitiaClaymore,
		MilitiaSpear,
	}
}
