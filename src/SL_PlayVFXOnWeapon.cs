/*
 * Lets a SideLoader template declare a VFX bound to a weapon slot. SL_PlayVFXOnWeapon copies
 * settings onto PlayVFXOnWeapon and builds a hidden, persistent copy of the named prefab as its
 * VFX. It then edits every VFXParticlesOnWeapon under that copy, inactive ones included, to use
 * the chosen slot and optionally check skinned mesh renderers. PlayVFXOnWeapon only stores
 * SlotOverride and AllowSkinnedMesh and adds no behaviour to PlayVFX, so the emitter edits happen
 * once, when the template is applied.
 */
using System;
using SideLoader;
using UnityEngine;

namespace CustomEffects
{
    /// <summary>
    /// Declares a <see cref="PlayVFXOnWeapon"/>.
    /// </summary>
    public class SL_PlayVFXOnWeapon : SL_Effect, ICustomModel
    {
        public Type SLTemplateModel => typeof(SL_PlayVFXOnWeapon);

        public Type GameModel => typeof(PlayVFXOnWeapon);

        public SL_PlayVFX.VFXPrefabs VFXPrefab;
        public bool HitPos;
        public PlayVFX.e_ParentMode ParentMode;
        public bool DontInstantiateNew;
        public bool AllowSkinnedMesh = true;
        public WeaponSlotOverride Slot;

        public override void ApplyToComponent<T>(T component)
        {
            var fx = component as PlayVFXOnWeapon;

            fx.HitPos = HitPos;
            fx.ParentMode = ParentMode;
            fx.VfxAlreadyInst = DontInstantiateNew;
            fx.AllowSkinnedMesh = AllowSkinnedMesh;
            fx.SlotOverride = Slot;

            var prefab = SL_PlayVFX.GetVfxSystem(VFXPrefab);
            if (prefab == null)
            {
                // A missing prefab returns without a warning, so neither VFX nor the emitter edits
                // are set.
                return;
            }

            var instance = UnityEngine.Object.Instantiate(prefab);
            UnityEngine.Object.DontDestroyOnLoad(instance);
            instance.SetActive(false);

            fx.VFX = instance.GetComponent<VFXSystem>();
            // Configure edits the instantiated copy rather than the prefab, so other users of the
            // prefab keep their settings.
            Configure(instance);
        }

        private void Configure(GameObject vfx)
        {
            foreach (var emitter in vfx.GetComponentsInChildren<VFXParticlesOnWeapon>(true))
            {
                // AllowSkinnedMesh can only turn the check on; false leaves each emitter's own
                // setting as it was.
                if (AllowSkinnedMesh)
                {
                    emitter.CheckSkinnedMeshRenderer = true;
                }

                // Any Slot other than MainHand or OffHand leaves the emitter's slot unchanged.
                if (Slot == WeaponSlotOverride.MainHand)
                {
                    emitter.Slot = Weapon.WeaponSlot.MainHand;
                }
                else if (Slot == WeaponSlotOverride.OffHand)
                {
                    emitter.Slot = Weapon.WeaponSlot.OffHand;
                }
            }
        }

        public override void SerializeEffect<T>(T effect)
        {
            var fx = effect as PlayVFXOnWeapon;

            HitPos = fx.HitPos;
            ParentMode = fx.ParentMode;
            DontInstantiateNew = fx.VfxAlreadyInst;
            AllowSkinnedMesh = fx.AllowSkinnedMesh;
            Slot = fx.SlotOverride;

            var vfx = fx.VFX;
            if (vfx != null && SL_PlayVFX.GetVFXSystemEnum(vfx) != SL_PlayVFX.VFXPrefabs.NONE)
            {
                VFXPrefab = SL_PlayVFX.GetVFXSystemEnum(vfx);
            }
        }
    }

    /// <summary>
    /// A <see cref="PlayVFX"/> that can attach to a specific <b>weapon slot</b>.
    /// </summary>
    public class PlayVFXOnWeapon : PlayVFX
    {
        public WeaponSlotOverride SlotOverride;
        public bool AllowSkinnedMesh = true;
    }
}
