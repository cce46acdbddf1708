/*
 * Lets a SideLoader template declare an effect that makes a character cast a skill it already
 * knows. SL_UseSkill copies SkillID, Target and MaxWait onto UseSkillEffect and back. On
 * activation, UseSkillEffect picks the status owner or the affected character and goes on only on
 * the client that controls that character: the master client for AI, and the player's own client
 * otherwise. It looks the skill up by ItemID in that character's skill knowledge and starts
 * CastWhenFree on the plugin instance. CastWhenFree checks every frame until the character is free
 * or MaxWait has passed, then casts or logs why it did not.
 */
using System;
using System.Collections;
using SideLoader;
using UnityEngine;

namespace CustomEffects
{
    /// <summary>
    /// Declares a <see cref="UseSkillEffect"/>.
    /// </summary>
    public class SL_UseSkill : SL_Effect, ICustomModel
    {
        public Type SLTemplateModel => typeof(SL_UseSkill);

        public Type GameModel => typeof(UseSkillEffect);

        public int SkillID = -1;
        public SkillTarget Target;
        public float MaxWait = 3f;

        public override void ApplyToComponent<T>(T component)
        {
            var fx = component as UseSkillEffect;

            fx.SkillID = SkillID;
            fx.Target = Target;
            fx.MaxWait = MaxWait;
        }

        public override void SerializeEffect<T>(T effect)
        {
            var fx = effect as UseSkillEffect;

            SkillID = fx.SkillID;
            Target = fx.Target;
            MaxWait = fx.MaxWait;
        }
    }

    /// <summary>
    /// Has the status's owner - or its affected character - <b>use a skill</b>.
    /// </summary>
    public class UseSkillEffect : Effect
    {
        /// <summary><c>Item.ItemID</c> of the skill.</summary>
        public int SkillID = -1;

        /// <summary>
        /// Owner selects the status owner; any other value selects the affected character.
        /// </summary>
        public SkillTarget Target;

        /// <summary>
        /// Longest to hold back from casting while <see cref="IsFree"/> is false, in seconds
        /// (<c>0</c> = never wait).
        /// </summary>
        public float MaxWait = 3f;

        /// <summary>
        /// Whether the character is in locomotion and neither casting nor handling a bag or weapon.
        /// </summary>
        private static bool IsFree(Character character)
        {
            // All six conditions must hold, and a null character counts as not free.
            return character != null
                && character.InLocomotion
                && character.NextIsLocomotion
                && !character.IsCasting
                && !character.IsHandlingBag
                && !character.IsHandlingWeapon;
        }

        protected override void ActivateLocally(Character _affectedCharacter, object[] _infos)
        {
            // With no parent synchronizer there is no owner, so a Target of Owner then logs a
            // warning and skips.
            var owner = m_parentSynchronizer != null ? m_parentSynchronizer.OwnerCharacter : null;
            var target = Target == SkillTarget.Owner ? owner : _affectedCharacter;

            if (target == null)
            {
                CustomEffectsPlugin.Log.LogWarning(
                    $"SL_UseSkill: no {Target} character to cast skill {SkillID} - skipping.");
                return;
            }

            // Only the client that controls the character casts.
            if (!IsLocallyControlled(target))
            {
                return;
            }

            // Only a skill already in the character's knowledge is found, and the as cast makes a
            // non-skill item count as missing.
            var skill = target.Inventory.SkillKnowledge.GetItemFromItemID(SkillID) as Skill;
            if (skill == null)
            {
                CustomEffectsPlugin.Log.LogWarning(
                    $"SL_UseSkill: {target.Name} does not know skill {SkillID} - nothing cast. "
                    + "Teach it first (see SL_LearnSkillHidden) or use a skill the character knows.");
                return;
            }

            // The coroutine runs on the plugin instance rather than on this effect, so it is not
            // stopped when this effect's object is disabled or destroyed.
            CustomEffectsPlugin.Instance.StartCoroutine(CastWhenFree(target, skill));
        }

        /// <summary>
        /// An AI character belongs to the master client and a player to their own client; a null or
        /// destroyed character counts as not controlled.
        /// </summary>
        private static bool IsLocallyControlled(Character character)
        {
            if (!character)
            {
                return false;
            }

            if (character.IsAI)
            {
                return PhotonNetwork.isMasterClient;
            }

            return character.IsLocalPlayer;
        }

        /// <summary>Holds until free, then casts - giving up after <see cref="MaxWait"/>.</summary>
        private IEnumerator CastWhenFree(Character caster, Skill skill)
        {
            var waited = 0f;

            // waited adds up frame times, so MaxWait 3 at 60 fps is about 180 frames, and MaxWait
            // 0 skips the loop entirely. The loop also ends if the caster is destroyed.
            while (caster && !IsFree(caster) && waited < MaxWait)
            {
                waited += Time.deltaTime;
                yield return null;
            }

            // The caster or the skill may have been destroyed during the wait.
            if (!caster || !skill)
            {
                yield break;
            }

            // The loop can also end on timeout, so freedom is checked again here. For example, a
            // character still casting after 3 s gets the warning and no cast.
            if (!IsFree(caster))
            {
                CustomEffectsPlugin.Log.LogWarning(
                    $"SL_UseSkill: {caster.Name} never became free within {MaxWait}s "
                    + $"(InLocomotion={caster.InLocomotion} NextIsLocomotion={caster.NextIsLocomotion} "
                    + $"IsCasting={caster.IsCasting} HandlingBag={caster.IsHandlingBag} "
                    + $"HandlingWeapon={caster.IsHandlingWeapon}) - skill {SkillID} not cast.");
                yield break;
            }

            // The cast is requested through TryQuickSlotUse, and its result is not checked.
            skill.TryQuickSlotUse();
        }
    }
}
