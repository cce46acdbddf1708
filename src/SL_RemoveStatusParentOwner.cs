using System;
using SideLoader;
using UnityEngine;

namespace CustomEffects
{
    /// <summary>
    /// Declares a <see cref="RemoveStatusParentOwner"/>.
    /// </summary>
    public class SL_RemoveStatusParentOwner : SL_RemoveStatusEffect, ICustomModel
    {
        public Type SLTemplateModel => typeof(SL_RemoveStatusParentOwner);

        public Type GameModel => typeof(RemoveStatusParentOwner);

        /// <summary>Copied to <c>OnlyIfHasAffectedChar</c>.</summary>
        public bool Requires_AffectedChar = true;

        public override void ApplyToComponent<T>(T component)
        {
            // The base copies the removal settings first, then the flag is added.
            base.ApplyToComponent(component);
            (component as RemoveStatusParentOwner).OnlyIfHasAffectedChar = Requires_AffectedChar;
        }

        public override void SerializeEffect<T>(T effect)
        {
            base.SerializeEffect(effect);
            Requires_AffectedChar = (effect as RemoveStatusParentOwner).OnlyIfHasAffectedChar;
        }
    }

    /// <summary>
    /// Removes the statuses declared on the <b>status's owner</b> instead of its target.
    /// </summary>
    public class RemoveStatusParentOwner : RemoveStatusEffect
    {
        /// <summary>
        /// Do nothing when the activation has no affected character.
        /// </summary>
        public bool OnlyIfHasAffectedChar = true;

        protected override void ActivateLocally(Character _affectedCharacter, object[] _infos)
        {
            // Without a synchronizer there is no owner, so nothing is removed.
            if (m_parentSynchronizer == null)
            {
                return;
            }

            // Set to false, an activation with no affected character still clears the owner's
            // statuses.
            if (OnlyIfHasAffectedChar && _affectedCharacter == null)
            {
                return;
            }

            var owner = m_parentSynchronizer.OwnerCharacter;
            if (owner != null)
            {
                // The owner takes the place of the affected character. A null owner removes
                // nothing.
                base.ActivateLocally(owner, _infos);
            }
        }
    }
}
