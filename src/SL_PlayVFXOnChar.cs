/*
 * Lets a SideLoader template declare a VFX that is moved to the affected character and can then be
 * released from the effect. SL_PlayVFXOnChar copies settings onto PlayVFXOnChar and builds a
 * hidden, persistent copy of the named prefab as its VFX. SerializeEffect copies the settings back
 * and recovers the prefab name when it maps to a known one. PlayVFXOnChar runs the base PlayVFX
 * first, then reads the base class's private m_startVFX instance and places it at the character
 * plus Offset. In the Character or World modes it also reparents that instance, clears m_startVFX
 * and destroys the released copy after DetachLifetime seconds.
 */
using System;
using HarmonyLib;
using SideLoader;
using UnityEngine;

namespace CustomEffects
{
    /// <summary>
    /// Declares a <see cref="PlayVFXOnChar"/>.
    /// </summary>
    public class SL_PlayVFXOnChar : SL_Effect, ICustomModel
    {
        public Type SLTemplateModel => typeof(SL_PlayVFXOnChar);

        public Type GameModel => typeof(PlayVFXOnChar);

        public SL_PlayVFX.VFXPrefabs VFXPrefab;
        public bool HitPos;
        public PlayVFX.e_ParentMode ParentMode;
        public bool DontInstantiateNew;

        public Vector3 Offset = Vector3.zero;
        public PlayVFXOnChar.e_DetachMode Detach;
        public float DetachLifetime = 5f;

        public override void ApplyToComponent<T>(T component)
        {
            var fx = component as PlayVFXOnChar;

            fx.HitPos = HitPos;
            fx.ParentMode = ParentMode;
            fx.VfxAlreadyInst = DontInstantiateNew;
            fx.Offset = Offset;
            fx.Detach = Detach;
            fx.DetachLifetime = DetachLifetime;

            var prefab = SL_PlayVFX.GetVfxSystem(VFXPrefab);
            // Without a prefab the method returns before VFX is assigned, and the warning is the
            // only sign of it.
            if (prefab == null)
            {
                CustomEffectsPlugin.Log.LogWarning(
                    $"SL_PlayVFXOnChar: no VFX prefab named {VFXPrefab} - nothing will play.");
                return;
            }

            // The copy is kept across scene loads and left inactive, so it neither shows nor
            // unloads while it sits as the effect's VFX.
            var instance = UnityEngine.Object.Instantiate(prefab);
            UnityEngine.Object.DontDestroyOnLoad(instance);
            instance.SetActive(false);

            fx.VFX = instance.GetComponent<VFXSystem>();
        }

        public override void SerializeEffect<T>(T effect)
        {
            var fx = effect as PlayVFXOnChar;

            HitPos = fx.HitPos;
            ParentMode = fx.ParentMode;
            DontInstantiateNew = fx.VfxAlreadyInst;
            Offset = fx.Offset;
            Detach = fx.Detach;
            DetachLifetime = fx.DetachLifetime;

            var vfx = fx.VFX;
            // Only a VFX that maps back to a known prefab name overwrites VFXPrefab; otherwise the
            // field keeps its earlier value.
            if (vfx != null && SL_PlayVFX.GetVFXSystemEnum(vfx) != SL_PlayVFX.VFXPrefabs.NONE)
            {
                VFXPrefab = SL_PlayVFX.GetVFXSystemEnum(vfx);
            }
        }
    }

    /// <summary>
    /// A <see cref="PlayVFX"/> that is placed at the character, and can then let go of it.
    /// </summary>
    public class PlayVFXOnChar : PlayVFX
    {
        public e_DetachMode Detach;

        public Vector3 Offset = Vector3.zero;

        /// <summary>Seconds before a detached instance is destroyed.</summary>
        public float DetachLifetime = 5f;

        /// <summary>
        /// This is a field ref to PlayVFX's private m_startVFX. It can also be assigned through,
        /// which the detach path relies on.
        /// </summary>
        private static readonly AccessTools.FieldRef<PlayVFX, VFXSystem> StartVFXRef =
            AccessTools.FieldRefAccess<PlayVFX, VFXSystem>("m_startVFX");

        public enum e_DetachMode
        {
            /// <summary>Placed at the character, parented as the base effect left it.</summary>
            None,

            /// <summary>Placed at the character, then parented to them.</summary>
            Character,

            /// <summary>Placed at the character, then stays where it went.</summary>
            World,
        }

        protected override void ActivateLocally(Character _affectedCharacter, object[] _infos)
        {
            // The base activation runs first, and m_startVFX is read only afterwards, so any
            // instance the base set up is the one that gets moved.
            base.ActivateLocally(_affectedCharacter, _infos);

            if (_affectedCharacter == null)
            {
                return;
            }

            var instance = StartVFXRef(this);
            if (instance == null)
            {
                return;
            }

            // This sets the world position. For example, a character at (10, 0, 5) with Offset (0,
            // 1.5, 0) puts the VFX at (10, 1.5, 5).
            instance.transform.position = _affectedCharacter.transform.position + Offset;

            if (Detach == e_DetachMode.None)
            {
                return;
            }

            // Character parents the instance to the character's transform, while World passes null
            // and moves it to the scene root. worldPositionStays keeps the position that was just
            // set.
            var parent = Detach == e_DetachMode.Character ? _affectedCharacter.transform : null;
            instance.transform.SetParent(parent, worldPositionStays: true);

            // The next activation spawns a fresh instance instead of moving this one.
            StartVFXRef(this) = null;

            // The delayed Destroy removes the released object later; for example, DetachLifetime 5
            // leaves it in place for 5 seconds.
            UnityEngine.Object.Destroy(instance.gameObject, DetachLifetime);
        }
    }
}
