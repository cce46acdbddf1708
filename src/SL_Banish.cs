/*
 * Hides a character for a while and then restores it. The effect's own activation and the
 * AddStatusEffect postfix both go through BeginBanish, which records the uid in a shared set and
 * runs one coroutine on the plugin. That coroutine hides renderers, disables hitboxes, colliders,
 * sounds and movement collision, makes the character untargetable and drops local target locks.
 * The controlling client also stops the AI, stuns, freezes the animator and pins the position.
 * Each frame it checks for death, timeout and, on other clients, loss of the status, then undoes
 * only what it changed and frees the uid.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using SideLoader;
using UnityEngine;

namespace CustomEffects
{
    /// <summary>
    /// SideLoader template for BanishEffect; only Duration is copied, in both directions.
    /// </summary>
    public class SL_Banish : SL_Effect, ICustomModel
    {
        public float Duration = 10f;

        public Type SLTemplateModel => typeof(SL_Banish);
        public Type GameModel => typeof(BanishEffect);

        public override void ApplyToComponent<T>(T component) => (component as BanishEffect).Duration = Duration;
        public override void SerializeEffect<T>(T effect) => Duration = (effect as BanishEffect).Duration;
    }

    public class BanishEffect : Effect
    {
        /// <summary>
        /// Seconds the banish lasts once it begins. The status postfix pairs it with the inherited
        /// Delay, while ActivateLocally starts with no delay.
        /// </summary>
        public float Duration = 10f;

        // Character uids currently banished.
        internal static readonly HashSet<string> Banished = new HashSet<string>();

        // LocalCharacterControl.ReleaseTarget is not public, so it's bound once here.
        private static readonly Action<LocalCharacterControl> ControlReleaseTarget =
            AccessTools.MethodDelegate<Action<LocalCharacterControl>>(
                AccessTools.Method(typeof(LocalCharacterControl), "ReleaseTarget"), null, true);

        /// <summary>
        /// False for a null or destroyed character, so the sound prefixes let such calls through.
        /// </summary>
        internal static bool IsBanished(Character c) => c && Banished.Contains(c.UID.Value);

        /// <summary>
        /// The master client drives AI and the owning client drives a player. Only that client
        /// stuns, stops AI and pins position during a banish; every other client only hides the
        /// character.
        /// </summary>
        internal static bool IsLocallyControlled(Character c)
        {
            if (!c) return false;
            return c.IsAI ? PhotonNetwork.isMasterClient : c.IsLocalPlayer;
        }

        // Releases every local player's lock aimed at the banished character.
        private static int ReleaseLocksOn(Character banished)
        {
            var released = 0;
            if (!CharacterManager.Instance) return released;

            foreach (var character in CharacterManager.Instance.Characters.Values)
            {
                if (!character || !character.IsLocalPlayer) continue;
                var targeting = character.TargetingSystem;
                if (targeting == null || !targeting.Locked || targeting.LockedCharacter != banished) continue;

                // The player's LocalCharacterControl release is used when there is one and the
                // delegate was bound; otherwise the targeting system releases directly.
                var control = character.GetComponent<LocalCharacterControl>();
                if (control && ControlReleaseTarget != null) ControlReleaseTarget(control);
                else targeting.ReleaseTarget();
                released++;
            }
            return released;
        }

        /// <summary>
        /// Allows one banish per character at a time. A call for a uid already in the set returns
        /// without effect, so ActivateLocally and the status postfix can both call this without
        /// doubling up. The uid is added only when the coroutine can actually start.
        /// </summary>
        internal static void BeginBanish(Character character, float duration, float delay, StatusEffect status)
        {
            if (!character) return;
            var uid = character.UID.Value;
            if (Banished.Contains(uid)) return;
            if (!CustomEffectsPlugin.Instance) return;
            Banished.Add(uid);
            CustomEffectsPlugin.Instance.StartCoroutine(BanishRoutineFor(character, uid, duration, delay, status));
        }

        protected override void ActivateLocally(Character _affectedCharacter, object[] _infos)
        {
            if (!_affectedCharacter) return;
            BeginBanish(_affectedCharacter, Duration, 0f, GetComponentInParent<StatusEffect>());
        }

        private static IEnumerator BanishRoutineFor(Character character, string uid, float duration, float delay, StatusEffect status)
        {
            try
            {
                // The delay passes before anything is touched; if the character is destroyed
                // meanwhile, nothing changes and only the uid is freed.
                if (delay > 0f) yield return new WaitForSeconds(delay);
                if (!character) yield break;

                var controls = IsLocallyControlled(character);

                // Each list holds only what this routine itself turned off, so restoring leaves
                // alone anything that was already disabled before the banish.
                var hiddenRenderers = new List<Renderer>();
                var disabledHitboxes = new List<Behaviour>();
                var disabledColliders = new List<Collider>();
                var silencedSounds = new List<SoundPlayer>();
                // Indexed in step with silencedSounds: entry i holds the original StopOnDisable
                // and enabled values of silencedSounds[i].
                var silencedWasStopOnDisable = new List<bool>();
                var silencedWasEnabled = new List<bool>();
                var moveBlockDisabled = false;
                var controllerDisabled = false;
                var frozenPosition = character.transform.position;
                var wasQuestNonTargetable = character.QuestNonTargetable;
                var animatorSpeed = character.Animator ? character.Animator.speed : 1f;

                CharacterAI ai = character.GetComponent<CharacterAI>();
                var aiWasEnabled = ai && ai.enabled;
                var aiRootWasActive = false;
                if (character.VisualHolderTrans)
                {
                    // Inactive children are searched too, but only renderers that are enabled are
                    // switched off and remembered.
                    foreach (var r in character.VisualHolderTrans.GetComponentsInChildren<Renderer>(true))
                    {
                        if (r && r.enabled)
                        {
                            r.enabled = false;
                            hiddenRenderers.Add(r);
                        }
                    }
                }

                if (character.Hitboxes != null)
                {
                    foreach (var hb in character.Hitboxes)
                    {
                        if (!hb) continue;
                        // The hitbox behaviour and its collider are tracked separately, since
                        // either one may already be off.
                        if (hb.enabled)
                        {
                            hb.enabled = false;
                            disabledHitboxes.Add(hb);
                        }
                        var col = hb.GetComponent<Collider>();
                        if (col && col.enabled)
                        {
                            col.enabled = false;
                            disabledColliders.Add(col);
                        }
                    }
                }

                // Every sound player is recorded, whether enabled or not, so both of its flags can
                // be put back exactly.
                foreach (var sp in character.GetComponentsInChildren<SoundPlayer>(true))
                {
                    if (!sp) continue;
                    silencedSounds.Add(sp);
                    silencedWasStopOnDisable.Add(sp.StopOnDisable);
                    silencedWasEnabled.Add(sp.enabled);
                    sp.StopOnDisable = true;
                    sp.enabled = false;
                }

                if (character.CharMoveBlockCollider && character.CharMoveBlockCollider.enabled)
                {
                    character.CharMoveBlockCollider.enabled = false;
                    moveBlockDisabled = true;
                }
                if (character.CharacterController && character.CharacterController.enabled)
                {
                    character.CharacterController.enabled = false;
                    controllerDisabled = true;
                }

                character.QuestNonTargetable = true;

                // Drops locks taken before the banish; the same call runs again on return.
                var locksReleased = ReleaseLocksOn(character);

                if (controls)
                {
                    if (controllerDisabled) frozenPosition = character.transform.position;

                    if (ai)
                    {
                        aiRootWasActive = ai.AIStatesRoot && ai.AIStatesRoot.gameObject.activeSelf;
                        // The AI states root is switched off only if it was active, and only in
                        // that case is it switched back on later.
                        if (aiRootWasActive) ai.SetNPCActive(false);
                        ai.enabled = false;
                    }

                    // Paired with StopStun on return; the zero animator speed holds the current
                    // pose until then.
                    character.Stun(-1f);
                    if (character.Animator) character.Animator.speed = 0f;
                }
                CustomEffectsPlugin.Log.LogMessage(
                    "[Banish] t=" + Time.time.ToString("F2") + " " + character.Name + " for " + duration + "s | controls=" + controls +
                    " renderers=" + hiddenRenderers.Count + " sounds=" + silencedSounds.Count +
                    " hitboxes=" + disabledHitboxes.Count + " locksReleased=" + locksReleased +
                    " aiRootStopped=" + aiRootWasActive);

                var elapsed = 0f;
                var died = false;

                // Watchers end the banish when the status that started it goes away.
                var followStatus = !controls && status;
                // Duration counts scaled frame time, so slowed time stretches the banish. Example:
                // 10 seconds at 60 frames a second ends after about 600 frames.
                while (character && elapsed < duration)
                {
                    if (!character.Alive)
                    {
                        died = true;
                        break;
                    }

                    // Unity's overloaded null check turns true once the status object is
                    // destroyed. followStatus already requires that the status existed at the
                    // start.
                    if (followStatus && !status) break;

                    if (controls && controllerDisabled)
                        character.transform.position = frozenPosition;
                    elapsed += Time.deltaTime;
                    yield return null;
                }
                if (!character) yield break;

                for (var i = 0; i < silencedSounds.Count; i++)
                {
                    if (silencedSounds[i])
                    {
                        silencedSounds[i].enabled = silencedWasEnabled[i];
                        silencedSounds[i].StopOnDisable = silencedWasStopOnDisable[i];
                    }
                }
                foreach (var r in hiddenRenderers) if (r) r.enabled = true;
                foreach (var hb in disabledHitboxes) if (hb) hb.enabled = true;
                foreach (var col in disabledColliders) if (col) col.enabled = true;

                // A character that died keeps its controller and movement-block collider off. It
                // still gets its visuals, hitboxes and sounds back.
                var diedOrGone = died || !character.Alive;

                if (controllerDisabled && character.CharacterController && !diedOrGone)
                {
                    // The pinned position is set again before the controller comes back on, so the
                    // character resumes at the banish spot.
                    if (controls) character.transform.position = frozenPosition;
                    character.CharacterController.enabled = true;
                }

                character.QuestNonTargetable = wasQuestNonTargetable;

                // Clears any local lock aimed at the character at the moment it returns.
                ReleaseLocksOn(character);

                if (controls)
                {
                    character.StopStun();
                    if (character.Animator) character.Animator.speed = animatorSpeed;
                    if (ai)
                    {
                        if (aiWasEnabled) ai.enabled = true;
                        // The AI component is re-enabled either way, but a dead character's AI
                        // root stays inactive.
                        if (aiRootWasActive && !died && character.Alive)
                        {
                            ai.SetNPCActive(true);
                        }
                    }
                }

                if (moveBlockDisabled && character.CharMoveBlockCollider && !diedOrGone)
                    character.CharMoveBlockCollider.enabled = true;

                CustomEffectsPlugin.Log.LogMessage(
                    "[Banish] t=" + Time.time.ToString("F2") + " " + character.Name + (died ? " died while banished - restored as a body." : " returned."));
            }
            finally
            {
                // finally, so no exit path leaves the uid stuck.
                Banished.Remove(uid);
            }
        }
    }

    /// <summary>
    /// Starts the banish whenever a status arrives, so clients that do not control the character
    /// also hide it.
    /// </summary>
    [HarmonyPatch(typeof(StatusEffectManager), "AddStatusEffect", new Type[] { typeof(StatusEffect), typeof(Character), typeof(string[]) })]
    public class StatusEffectManager_AddStatusEffect
    {
        // Makes the first-arrival message print once while the game runs.
        private static bool s_loggedOnce;

        // Reads the manager's private m_character field to find the character the status belongs
        // to.
        private static readonly AccessTools.FieldRef<StatusEffectManager, Character> ManagerCharacter =
            AccessTools.FieldRefAccess<StatusEffectManager, Character>("m_character");

        [HarmonyPostfix]
        public static void Postfix(StatusEffectManager __instance, StatusEffect __result)
        {
            if (__result == null) return;
            var banish = __result.GetComponentInChildren<BanishEffect>(true);
            if (!banish) return;
            var character = ManagerCharacter(__instance);
            if (!character) return;
            // On the controlling client, an inactive status object starts no banish here. An
            // active one, or any status on another client, starts it with the effect's Duration
            // and Delay.
            if (!__result.gameObject.activeInHierarchy && BanishEffect.IsLocallyControlled(character)) return;

            if (!s_loggedOnce)
            {
                s_loggedOnce = true;
                CustomEffectsPlugin.Log.LogMessage("SL_Banish: status-arrival patch is live - banish now runs on every client.");
            }
            BanishEffect.BeginBanish(character, banish.Duration, banish.Delay, __result);
        }
    }
}
