/*
 * Lets a SideLoader template declare a sound that is cut after a fixed time. SL_PlayTimedSound
 * copies its fields onto a PlayTimedSound in ApplyToComponent and back again in SerializeEffect,
 * warning when no sounds were read or StopAfter is not positive. On activation, PlayTimedSound
 * picks one sound through CharacterSoundManager.FindSound and plays it either following its
 * transform or at it. When StopAfter is positive, it also starts StopLater on itself, which waits
 * that long and then stops that same source.
 */
using System;
using System.Collections;
using SideLoader;
using UnityEngine;

namespace CustomEffects
{
    /// <summary>
    /// Declares a <see cref="PlayTimedSound"/>.
    /// </summary>
    public class SL_PlayTimedSound : SL_Effect, ICustomModel
    {
        public Type SLTemplateModel => typeof(SL_PlayTimedSound);

        public Type GameModel => typeof(PlayTimedSound);

        public GlobalAudioManager.Sounds[] Sounds;
        public bool Follow;
        public float MinPitch = 1f;
        public float MaxPitch = 1f;
        public float StopAfter = 5f;
        public float FadeIn;
        public float FadeOut = 0.15f;

        public override void ApplyToComponent<T>(T component)
        {
            var fx = component as PlayTimedSound;

            // A missing Sounds array becomes an empty one, so the Length test below cannot hit
            // null.
            fx.Sounds = Sounds ?? new GlobalAudioManager.Sounds[0];
            fx.Follow = Follow;
            fx.MinPitch = MinPitch;
            fx.MaxPitch = MaxPitch;
            fx.StopAfter = StopAfter;
            fx.FadeIn = FadeIn;
            fx.FadeOut = FadeOut;

            // Only one warning is logged; an empty list takes precedence over a non-positive
            // StopAfter.
            if (fx.Sounds.Length == 0)
            {
                CustomEffectsPlugin.Log.LogWarning(
                    "SL_PlayTimedSound: no Sounds were read - nothing will play. Each entry must be a "
                    + "<Sounds> element inside <Sounds>.");
            }
            else if (StopAfter <= 0f)
            {
                CustomEffectsPlugin.Log.LogWarning(
                    $"SL_PlayTimedSound ({fx.Sounds[0]}): StopAfter is zero, so this behaves as "
                    + "SL_PlaySoundEffect - the sound ends with its clip or with the status. "
                    + "Set StopAfter to cut it earlier.");
            }
        }

        public override void SerializeEffect<T>(T effect)
        {
            var fx = effect as PlayTimedSound;

            // The array is assigned, not copied, so the template and the effect share one array.
            Sounds = fx.Sounds;
            Follow = fx.Follow;
            MinPitch = fx.MinPitch;
            MaxPitch = fx.MaxPitch;
            StopAfter = fx.StopAfter;
            FadeIn = fx.FadeIn;
            FadeOut = fx.FadeOut;
        }
    }

    /// <summary>
    /// Plays a sound and <b>stops it after <see cref="StopAfter"/> seconds</b>, whatever its clip
    /// does.
    /// </summary>
    public class PlayTimedSound : Effect
    {
        public GlobalAudioManager.Sounds[] Sounds = new GlobalAudioManager.Sounds[0];
        public bool Follow;
        public float MinPitch = 1f;
        public float MaxPitch = 1f;

        /// <summary>Seconds to the cut. <c>0</c> means never.</summary>
        public float StopAfter = 5f;
        public float FadeIn;
        /// <summary>Fade used when the sound is cut.</summary>
        public float FadeOut = 0.15f;

        protected override void ActivateLocally(Character _affectedCharacter, object[] _infos)
        {
            // With no audio manager or no sounds, nothing plays and no coroutine starts.
            if (Global.AudioManager == null || Sounds == null || Sounds.Length == 0)
            {
                return;
            }

            var sound = CharacterSoundManager.FindSound(Sounds);

            // A FindSound result equal to the enum's default value is treated as no sound.
            if (sound == default(GlobalAudioManager.Sounds))
            {
                return;
            }

            // Follow picks PlaySoundAndFollow over PlaySoundAtPosition. The returned source is
            // kept so that StopLater stops exactly that one.
            var source = Follow
                ? Global.AudioManager.PlaySoundAndFollow(
                    sound, transform, FadeIn, 1f, 1f, MinPitch, MaxPitch)
                : Global.AudioManager.PlaySoundAtPosition(
                    sound, transform, FadeIn, 1f, 1f, MinPitch, MaxPitch);

            // With no source, or with StopAfter at 0 or below, the sound is left to end on its
            // own.
            if (source != null && StopAfter > 0f)
            {
                // The coroutine runs on this component, so it ends early if this object is
                // destroyed or made inactive first.
                StartCoroutine(StopLater(sound, source));
            }
        }

        private IEnumerator StopLater(GlobalAudioManager.Sounds sound, SplitableSoundSource source)
        {
            // The wait uses scaled game time; for example, StopAfter 2 cuts a sound with a 5 s
            // clip after 2 s.
            yield return new WaitForSeconds(StopAfter);

            // The source or the audio manager may be gone by the time the wait ends; in that case
            // nothing is stopped.
            if (source == null || Global.AudioManager == null)
            {
                yield break;
            }

            Global.AudioManager.StopSound(sound, source, FadeOut, false);
        }
    }
}
