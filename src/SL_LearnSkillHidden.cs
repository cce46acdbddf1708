/*
 * Sets up a HiddenLearnSkillEffect from a skill ID: applying looks up the Skill prefab, sets it as
 * the skill taught and registers the ID with HiddenSkills, while serializing reads the ID back.
 */
using SideLoader;
using System;
using UnityEngine;

namespace CustomEffects
{
    /// <summary>
    /// Teaches a skill that is kept out of the skill menu.
    /// </summary>
    public class SL_LearnSkillHidden : SL_Effect, SideLoader.ICustomModel
    {
        public int SkillID;

        public Type SLTemplateModel => typeof(SL_LearnSkillHidden);
        public Type GameModel => typeof(HiddenLearnSkillEffect);

        public override void ApplyToComponent<T>(T component)
        {
            var effect = component as HiddenLearnSkillEffect;
            var prefab = ResourcesPrefabManager.Instance.GetItemPrefab(SkillID) as Skill;
            // An ID that finds no item, or an item that is not a Skill, leaves the effect
            // unchanged and registers nothing.
            if (!ReferenceEquals(prefab, null))
            {
                effect.LearntSkill = prefab;
                HiddenSkills.Register(SkillID);
            }
            else CustomEffectsPlugin.Log.LogWarning("SL_LearnSkillHidden: no skill found with ID " + SkillID + " - nothing will be taught.");
        }

        public override void SerializeEffect<T>(T effect)
        {
            // An effect with no skill set serializes as -1.
            SkillID = (effect as HiddenLearnSkillEffect).LearntSkill?.ItemID ?? -1;
        }
    }
}
