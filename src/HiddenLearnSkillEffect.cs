/*
 * Teaches a skill to the local player and keeps skills that HiddenSkills flags out of the
 * character's skill UID lists. HiddenLearnSkillEffect calls TryUnlockSkill only for a local player
 * who does not already know the skill. The Harmony patch wraps every
 * CharacterSkillKnowledge.AddItem call, not only the ones this effect makes. Its prefix sets
 * IgnoreLearnNotification on a hidden skill before the add. Its postfix then removes that skill's
 * UID from the active, passive and cosmetic lists. Both halves return at once when HiddenSkills
 * reports none.
 */
using HarmonyLib;
using UnityEngine;

namespace CustomEffects
{
    /// <summary>
    /// Teaches a skill to the local player. A skill marked hidden is kept out of the skill lists.
    /// </summary>
    public class HiddenLearnSkillEffect : Effect
    {
        /// <summary>The skill this effect teaches.</summary>
        public Skill LearntSkill;

        /// <summary>
        /// The affected character is only taught on its own local client. A null character or
        /// skill, or a skill already learned, ends the call without logging.
        /// </summary>
        protected override void ActivateLocally(Character _affectedCharacter, object[] _infos)
        {
            if (!_affectedCharacter || !LearntSkill)
            {
                return;
            }
            if (!_affectedCharacter.IsLocalPlayer)
            {
                return;
            }
            // Checking this first keeps a repeat activation from unlocking the skill again and
            // logging a second time.
            if (_affectedCharacter.Inventory.SkillKnowledge.IsItemLearned(LearntSkill))
            {
                return;
            }

            _affectedCharacter.Inventory.TryUnlockSkill(LearntSkill);

            CustomEffectsPlugin.Log.LogMessage(
                $"SL_LearnSkillHidden: taught {LearntSkill.Name} ({LearntSkill.ItemID}) to "
                + $"{_affectedCharacter.Name}, hidden from the menu.");
        }
    }

    /// <summary>Keeps hidden skills out of the skill knowledge lists.</summary>
    [HarmonyPatch(typeof(CharacterSkillKnowledge), "AddItem")]
    public class CharacterSkillKnowledge_AddItem
    {
        /// <summary>
        /// These field refs reach the private UID lists by name. Each Invoke returns the live list
        /// object, so Remove edits the knowledge itself.
        /// </summary>
        private static readonly AccessTools.FieldRef<CharacterSkillKnowledge, System.Collections.Generic.List<string>> ActiveUIDs
            = AccessTools.FieldRefAccess<CharacterSkillKnowledge, System.Collections.Generic.List<string>>("m_activeSkillUIDs");

        private static readonly AccessTools.FieldRef<CharacterSkillKnowledge, System.Collections.Generic.List<string>> PassiveUIDs
            = AccessTools.FieldRefAccess<CharacterSkillKnowledge, System.Collections.Generic.List<string>>("m_passiveSkillUIDs");

        private static readonly AccessTools.FieldRef<CharacterSkillKnowledge, System.Collections.Generic.List<string>> CosmeticUIDs
            = AccessTools.FieldRefAccess<CharacterSkillKnowledge, System.Collections.Generic.List<string>>("m_cosmeticSkillUIDs");

        /// <summary>
        /// Mutes the learn notification of a hidden skill.
        /// </summary>
        [HarmonyPrefix]
        public static void Prefix(Item _item)
        {
            // This early exit means ordinary AddItem calls pay only this check when nothing is
            // hidden.
            if (!HiddenSkills.Any)
            {
                return;
            }
            // The as cast gives null for non-skill items, and Unity's bool check then skips them.
            var skill = _item as Skill;
            if (skill && HiddenSkills.IsHidden(skill.ItemID))
            {
                // The flag is set before the original method runs, so the add itself already sees
                // it.
                skill.IgnoreLearnNotification = true;
            }
        }

        /// <summary>
        /// Removes a newly-taught hidden skill from the active, passive and cosmetic UID lists.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(CharacterSkillKnowledge __instance, Item _item)
        {
            if (!HiddenSkills.Any || !_item)
            {
                return;
            }
            var skill = _item as Skill;
            if (!skill || !HiddenSkills.IsHidden(skill.ItemID))
            {
                return;
            }

            var uid = _item.UID;

            // The UID is removed from all three lists because the code does not check which list
            // the add used. Remove on a list that lacks the UID returns false and changes nothing.
            ActiveUIDs.Invoke(__instance).Remove(uid);
            PassiveUIDs.Invoke(__instance).Remove(uid);
            CosmeticUIDs.Invoke(__instance).Remove(uid);
        }
    }
}
