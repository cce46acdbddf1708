/*
 * Lets a SideLoader template declare a VFX whose particles are briefly stopped at set times and
 * can be stopped for good. SL_PlayVFXPulsed copies settings, including its own copy of the PulseAt
 * list, onto PlayVFXPulsed, logs what was read, and builds a hidden, persistent copy of the named
 * prefab as its VFX. On activation, PlayVFXPulsed runs the base PlayVFX and then, if there is a
 * schedule, starts PulseCoroutine. That coroutine reads the base class's private m_startVFX,
 * gathers every ParticleSystem under it and walks the sorted pulse times, stopping and replaying
 * all of them each time. Finally it stops them at StopAt.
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
    /// Declares a <see cref="PlayVFXPulsed"/>.
    /// </summary>
    public class SL_PlayVFXPulsed : SL_Effect, ICustomModel
    {
        public Type SLTemplateModel => typeof(SL_PlayVFXPulsed);

        public Type GameModel => typeof(PlayVFXPulsed);

        public SL_PlayVFX.VFXPrefabs VFXPrefab;
        public bool HitPos;
        public PlayVFX.e_ParentMode ParentMode;
        public bool DontInstantiateNew;

        public List<float> PulseAt = new List<float>();
        public float PulseLength = 0.3f;
        public bool HardClear = true;
        public float StopAt;

        public override void ApplyToComponent<T>(T component)
        {
            var fx = component as PlayVFXPulsed;

            fx.HitPos = HitPos;
            fx.ParentMode = ParentMode;
            fx.VfxAlreadyInst = DontInstantiateNew;
            fx.PulseLength = PulseLength;
            fx.HardClear = HardClear;
            fx.StopAt = StopAt;
            // The list is copied, so later edits to the template's list do not reach the effect.
            fx.PulseAt = PulseAt == null ? new List<float>() : new List<float>(PulseAt);

            // The warning appears only when there are no pulse times and no positive StopAt; a
            // positive StopAt on its own counts as a schedule.
            if (fx.PulseAt.Count == 0 && StopAt <= 0f)
            {
                CustomEffectsPlugin.Log.LogWarning(
                    $"SL_PlayVFXPulsed ({VFXPrefab}): no PulseAt times and no StopAt were read - "
                    + "it will behave as SL_PlayVFX. Each pulse must be a <float> element inside "
                    + "<PulseAt>.");
            }
            else
            {
                CustomEffectsPlugin.Log.LogMessage(
                    $"SL_PlayVFXPulsed ({VFXPrefab}): {fx.PulseAt.Count} pulse times, "
                    + $"{PulseLength}s each, HardClear={HardClear}"
                    + (StopAt > 0f ? $", stops at {StopAt}s." : "."));
            }

            var prefab = SL_PlayVFX.GetVfxSystem(VFXPrefab);
            if (prefab == null)
            {
                return;
            }

            var instance = UnityEngine.Object.Instantiate(prefab);
            UnityEngine.Object.DontDestroyOnLoad(instance);
            instance.SetActive(false);

            fx.VFX = instance.GetComponent<VFXSystem>();
        }

        public override void SerializeEffect<T>(T effect)
        {
            var fx = effect as PlayVFXPulsed;

            HitPos = fx.HitPos;
            ParentMode = fx.ParentMode;
            DontInstantiateNew = fx.VfxAlreadyInst;
            PulseLength = fx.PulseLength;
            HardClear = fx.HardClear;
            StopAt = fx.StopAt;
            // The list is copied in this direction as well, so the template and the effect never
            // share one list.
            PulseAt = fx.PulseAt == null ? new List<float>() : new List<float>(fx.PulseAt);

            var vfx = fx.VFX;
            if (vfx != null && SL_PlayVFX.GetVFXSystemEnum(vfx) != SL_PlayVFX.VFXPrefabs.NONE)
            {
                VFXPrefab = SL_PlayVFX.GetVFXSystemEnum(vfx);
            }
        }
    }

    /// <summary>
    /// A <see cref="PlayVFX"/> whose particles <b>stop for a moment</b>, at each of several points in
    /// its own life.
    /// </summary>
    public class PlayVFXPulsed : PlayVFX
    {
        /// <summary>
        /// Seconds after activation at which the particles are stopped for
        /// <see cref="PulseLength"/> and then played again. The values are sorted before use.
        /// </summary>
        public List<float> PulseAt = new List<float>();

        /// <summary>How long each pulse keeps the particles stopped - seconds.</summary>
        public float PulseLength = 0.3f;

        /// <summary><c>true</c> = <c>ParticleSystemStopBehavior.StopEmittingAndClear</c>.</summary>
        public bool HardClear = true;

        /// <summary>
        /// Seconds after activation at which the particles are stopped for good - <c>0</c> = never.
        /// </summary>
        public float StopAt;

        /// <summary>
        /// This field ref reads PlayVFX's private m_startVFX, the instance that the pulses act on.
        /// </summary>
        private static readonly AccessTools.FieldRef<PlayVFX, VFXSystem> StartVFXRef =
            AccessTools.FieldRefAccess<PlayVFX, VFXSystem>("m_startVFX");

        /// <summary>
        /// The handle of the running schedule is kept so that a reactivation can stop it.
        /// </summary>
        private Coroutine m_pulseCoroutine;

        protected override void ActivateLocally(Character _affectedCharacter, object[] _infos)
        {
            base.ActivateLocally(_affectedCharacter, _infos);

            // Because && binds tighter than ||, this reads as (pulses listed and PulseLength
            // positive) or StopAt positive. For example, PulseAt [1], PulseLength 0 and StopAt 0
            // start nothing.
            if (PulseAt != null && PulseAt.Count > 0 && PulseLength > 0f || StopAt > 0f)
            {
                // A reactivation reuses the instance, so the earlier schedule is stopped first.
                if (m_pulseCoroutine != null) StopCoroutine(m_pulseCoroutine);
                m_pulseCoroutine = StartCoroutine(PulseCoroutine());
            }
        }

        private IEnumerator PulseCoroutine()
        {
            // StartCoroutine runs this body up to its first yield immediately, so the instance is
            // read right after the base activation.
            var vfx = StartVFXRef(this);
            if (vfx == null)
            {
                yield break;
            }

            // Inactive children are included. The array is fixed here, so particle systems added
            // later are never touched.
            var systems = vfx.GetComponentsInChildren<ParticleSystem>(true);
            if (systems.Length == 0)
            {
                yield break;
            }

            // HardClear also removes live particles; without it only emission stops and existing
            // particles finish their lives.
            var stopBehaviour = HardClear
                ? ParticleSystemStopBehavior.StopEmittingAndClear
                : ParticleSystemStopBehavior.StopEmitting;

            // Sorted ascending: the wait below is a delta.
            var pulses = new List<float>(PulseAt);
            pulses.Sort();

            // elapsed counts the seconds of waiting since the schedule began.
            var elapsed = 0f;
            foreach (var pulseAt in pulses)
            {
                // A pulse at or after StopAt ends the loop, and every later pulse goes with it
                // because the list is sorted.
                if (StopAt > 0f && pulseAt >= StopAt)
                {
                    break;
                }

                // A pulse that falls inside the previous one is skipped.
                if (pulseAt < elapsed)
                {
                    continue;
                }

                // For example, with PulseAt [2, 5] and PulseLength 0.3: wait 2, stop, wait 0.3
                // (elapsed 2.3), replay, then wait 5 - 2.3 = 2.7, so the second stop lands at 5 s.
                yield return new WaitForSeconds(pulseAt - elapsed);
                elapsed = pulseAt;

                // The instance may be destroyed during any wait, so each wake checks it before
                // touching its systems.
                if (!vfx)
                {
                    yield break;
                }

                foreach (var system in systems)
                {
                    if (system)
                    {
                        // Passing false applies Stop to each system alone, since every child
                        // system is already in the array.
                        system.Stop(false, stopBehaviour);
                    }
                }

                yield return new WaitForSeconds(PulseLength);
                elapsed += PulseLength;

                if (!vfx)
                {
                    yield break;
                }

                foreach (var system in systems)
                {
                    if (system)
                    {
                        system.Play(false);
                    }
                }
            }

            // Without a StopAt, the schedule ends after the pulses and the particles keep playing.
            if (StopAt <= 0f)
            {
                yield break;
            }

            // If a pulse that started before StopAt runs past it, the final stop happens at once.
            // For example, PulseAt [4.9], PulseLength 0.3 and StopAt 5 leave elapsed at 5.2, so
            // there is no wait.
            if (StopAt > elapsed)
            {
                yield return new WaitForSeconds(StopAt - elapsed);
            }

            if (!vfx)
            {
                yield break;
            }

            foreach (var system in systems)
            {
                if (system)
                {
                    system.Stop(false, stopBehaviour);
                }
            }
        }
    }
}
