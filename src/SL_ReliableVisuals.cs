using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using SideLoader;
using UnityEngine;

namespace CustomEffects
{
    /// <summary>
    /// Declares a <see cref="ReliableVisuals"/> effect.
    /// </summary>
    public class SL_ReliableVisuals : SL_Effect, ICustomModel
    {
        public Type SLTemplateModel => typeof(SL_ReliableVisuals);

        public Type GameModel => typeof(ReliableVisuals);

        /// <summary>Also replay <see cref="ShootBlast"/>. See <see cref="ReliableVisuals"/>.</summary>
        public bool IncludeBlasts;

        public override void ApplyToComponent<T>(T component)
        {
            var fx = component as ReliableVisuals;
            fx.IncludeBlasts = IncludeBlasts;
        }

        public override void SerializeEffect<T>(T effect)
        {
            var fx = effect as ReliableVisuals;
            IncludeBlasts = fx.IncludeBlasts;
        }
    }

    /// <summary>
    /// Marks a status whose visual and sound effects are played on every client that does not
    /// control the affected character, when the status is added there.
    /// </summary>
    public class ReliableVisuals : Effect
    {
        /// <summary>Also replay <see cref="ShootBlast"/> effects.</summary>
        public bool IncludeBlasts;

        /// <summary>UIDs of statuses whose visuals were played on arrival.</summary>
        internal static readonly HashSet<string> Kicked = new HashSet<string>();

        /// <summary>
        /// This does nothing on purpose. The component only marks a status for the patches below.
        /// </summary>
        protected override void ActivateLocally(Character _affectedCharacter, object[] _infos)
        {
        }

        /// <summary>
        /// AI characters count as controlled by the master client, and players by their own client.
        /// UseSkillEffect has its own copy of this check, and the two decide control the same way
        /// only while they match.
        /// </summary>
        internal static bool IsLocallyControlled(Character character)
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

        internal static bool IsVisual(Effect effect, bool includeBlasts)
        {
            // PlayTimedSound is listed separately because it derives from Effect, not from PlayVFX
            // or PlaySoundEffect.
            if (effect is PlayVFX || effect is PlaySoundEffect || effect is PlayTimedSound)
            {
                return true;
            }

            return includeBlasts && effect is ShootBlast;
        }
    }

    /// <summary>
    /// Plays the visual effects of a marked status when it is added for a character this client
    /// does not control.
    /// </summary>
    [HarmonyPatch(typeof(StatusEffectManager), "AddStatusEffect",
        new Type[] { typeof(StatusEffect), typeof(Character), typeof(String[]) })]
    public class StatusEffectManager_AddStatusEffect_Visuals
    {
        private static bool s_loggedOnce;

        private static readonly AccessTools.FieldRef<StatusEffectManager, Character> ManagerCharacter =
            AccessTools.FieldRefAccess<StatusEffectManager, Character>("m_character");

        [HarmonyPostfix]
        public static void Postfix(StatusEffectManager __instance, StatusEffect __result)
        {
            // __result is null when AddStatusEffect returned no status.
            if (__result == null)
            {
                return;
            }

            // includeInactive lets the marker sit on an inactive child.
            var marker = __result.GetComponentInChildren<ReliableVisuals>(true);
            if (!marker)
            {
                return;
            }

            var affected = ManagerCharacter.Invoke(__instance);
            if (affected == null)
            {
                return;
            }

            // The controlling client runs the status normally, so nothing is replayed there.
            if (ReliableVisuals.IsLocallyControlled(affected))
            {
                return;
            }

            // An inactive status returns before its UID is recorded, so a later arrival with the
            // same UID can still play.
            if (!__result.gameObject.activeInHierarchy)
            {
                return;
            }

            // One play per instance, whatever path reaches it.
            string arrivalId = __result.UID;
            // The set is static and shared by every character. An entry leaves it only when the
            // activation prefix below consumes it.
            if (!ReliableVisuals.Kicked.Add(arrivalId))
            {
                return;
            }

            // This is logged once per process, because the flag is static.
            if (!s_loggedOnce)
            {
                s_loggedOnce = true;
                CustomEffectsPlugin.Log.LogMessage(
                    "SL_ReliableVisuals: arrival patch is live - marked statuses now play on every client.");
            }

            // The UID is already recorded at this point, even when nothing is started.
            if (!CustomEffectsPlugin.Instance)
            {
                return;
            }

            // The coroutine runs on the plugin object, so the deferred play does not depend on the
            // status's own components staying active.
            CustomEffectsPlugin.Instance.StartCoroutine(PlayNextFrame(marker, __result, affected));
        }

        /// <summary>
        /// Waits one frame, then plays the status's visual effects.
        /// </summary>
        private static IEnumerator PlayNextFrame(
            ReliableVisuals marker, StatusEffect status, Character affected)
        {
            // A yield of null waits exactly one frame.
            yield return null;
            Play(marker, status, affected);
        }

        private static void Play(ReliableVisuals marker, StatusEffect status, Character affected)
        {
            // The Unity null check also catches objects destroyed during that frame.
            if (marker == null || status == null || affected == null)
            {
                return;
            }

            var fired = 0;
            var failed = 0;
            // includeInactive also finds effects under inactive children.
            foreach (var effect in status.GetComponentsInChildren<Effect>(includeInactive: true))
            {
                if (effect == null || !ReliableVisuals.IsVisual(effect, marker.IncludeBlasts))
                {
                    continue;
                }

                // Each effect is isolated: one throw must not cost the later ones their sound.
                try
                {
                    // Affect is called straight on the affected character, outside the status's
                    // own activation.
                    effect.Affect(affected);
                    fired++;
                }
                catch (Exception ex)
                {
                    failed++;
                    CustomEffectsPlugin.Log.LogWarning(
                        $"SL_ReliableVisuals: {effect.GetType().Name} threw {ex.GetType().Name} "
                        + $"- {ex.Message}");
                }
            }

            CustomEffectsPlugin.Log.LogMessage(
                $"SL_ReliableVisuals: played {fired} visual effects for {affected.Name}"
                + (failed > 0 ? $" ({failed} FAILED)" : "")
                + $" | isMaster={PhotonNetwork.isMasterClient} isAI={affected.IsAI} "
                + $"blasts={marker.IncludeBlasts}");
        }
    }

    /// <summary>
    /// Drops the activation message for a status whose visuals were already played on arrival.
    /// </summary>
    [HarmonyPatch(typeof(StatusEffectManager), "OnReceiveActivatedStatusEffects")]
    public class StatusEffectManager_OnReceiveActivatedStatusEffects
    {
        /// <returns>
        /// <c>true</c> = run the original. <c>false</c> only for a status in the kick list - and
        /// removes it from the list when it does, so one entry can absorb only one message.
        /// </returns>
        [HarmonyPrefix]
        public static bool Prefix(string _statusUID)
        {
            // A null or empty UID always passes through to the original.
            if (string.IsNullOrEmpty(_statusUID))
            {
                return true;
            }

            // Remove succeeds only once per entry, so a second message for the same UID runs
            // normally.
            if (!ReliableVisuals.Kicked.Remove(_statusUID))
            {
                return true;
            }

            CustomEffectsPlugin.Log.LogMessage(
                $"SL_ReliableVisuals: suppressed a duplicate activation message for {_statusUID}");
            // A false return from a Harmony prefix skips the original method.
            return false;
        }
    }
}
