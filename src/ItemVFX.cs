/*
 * Attaches copies of another item's particle emitters to the visual that currently shows this
 * item, and shows or hides them as the item's state changes. Refresh runs on every LateUpdate and
 * on each OnProcessVisual event of the item. It picks the host visual, destroys all copies when
 * the host changes, calls Build once per host while the item should show, and sets every copy
 * active or inactive only when the wanted state flips. Build picks a fit for each distinct set,
 * falling back step by step when the host lacks a blade mesh, renderer or bounds, and Attach
 * creates and reshapes each copy. Copies are kept in m_copies and tagged with ItemVFXCopy;
 * DestroyCopies clears them together with the built and shown flags.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using UnityEngine;
using SideLoader;

namespace CustomEffects
{
    /// <summary>
    /// Copies the particle systems of another item's visual effects onto this item's own visual,
    /// fitting them to the host item's model (by stretch, box, mesh or blade), and shows or hides
    /// the copies depending on whether the item is in hand, sheathed, on the ground or on the bag.
    /// </summary>
    public class ItemVFX : ItemExtension
    {
        /// <summary>
        /// Runs the base handling, then destroys every copy and resets m_built and m_shown, so any
        /// later Refresh starts again from nothing.
        /// </summary>
        public override void OnItemParentBeingDestroyed()
        {
            base.OnItemParentBeingDestroyed();
            DestroyCopies();
        }

        /// <summary>
        /// The sets whose effects are copied. A null or empty array makes Refresh treat the host as
        /// absent, which destroys existing copies. A set listed twice is built only once, because
        /// Build skips sets already in its done list.
        /// </summary>
        public ItemVFXSet[] VFX = new ItemVFXSet[0];

        /// <summary>
        /// Auto is resolved per set in Build to Blade or Stretch. Any fit can then drop further to
        /// Mesh, Bounds or Original when the host lacks what that fit needs.
        /// </summary>
        public ItemVFXFit Fit = ItemVFXFit.Auto;

        /// <summary>
        /// Added to each copy's local position after all fitting, for every fit.
        /// </summary>
        public Vector3 Offset = Vector3.zero;

        /// <summary>
        /// Applied in front of the copy's fitted local rotation, so it turns the copy about its
        /// parent's axes.
        /// </summary>
        public Vector3 Rotation = Vector3.zero;

        /// <summary>
        /// Multiplies the shape scale of every particle system after fitting; the default of 1
        /// skips the step.
        /// </summary>
        public float Scale = 1f;

        /// <summary>
        /// Multiplies every particle system's start size through ScaleCurve; the default of 1 skips
        /// the step.
        /// </summary>
        public float SizeMultiplier = 1f;

        /// <summary>
        /// Used while the item is equipped, unless it is a weapon whose owner has it sheathed.
        /// </summary>
        public bool ShowInHand = true;

        /// <summary>
        /// Used only for an equipped weapon whose owner character is sheathed.
        /// </summary>
        public bool ShowSheathed = true;

        /// <summary>
        /// Used when the item is neither equipped nor displayed on the bag and is in the world.
        /// </summary>
        public bool ShowOnGround = true;

        // Whether to show the effect when the item is displayed on the bag.
        public bool ShowOnBag;


        /// <summary>
        /// Removes the handler only if StartInit added it and the item still exists, so the item's
        /// event no longer calls into a destroyed component. The copies are then removed.
        /// </summary>
        private void OnDestroy()
        {
            if (m_subscribed && m_item)
            {
                m_item.OnProcessVisual -= OnProcessVisual;
            }
            m_subscribed = false;
            DestroyCopies();
        }

        /// <summary>
        /// m_subscribed keeps a repeated StartInit from adding the handler twice. Without a
        /// subscription, LateUpdate still refreshes every frame.
        /// </summary>
        protected override void StartInit()
        {
            base.StartInit();

            if (m_item && !m_subscribed)
            {
                m_item.OnProcessVisual += OnProcessVisual;
                m_subscribed = true;
            }
        }

        /// <summary>
        /// Refreshes as soon as the item reprocesses its visual, rather than waiting for the next
        /// LateUpdate.
        /// </summary>
        private void OnProcessVisual(Item item)
        {
            Refresh();
        }

        /// <summary>
        /// Polls every frame so sheathing, dropping or bagging is picked up. Refresh compares the
        /// host and visibility with the stored ones, so it builds or toggles only when one of them
        /// changed.
        /// </summary>
        private void LateUpdate()
        {
            Refresh();
        }


        // Rebuilds the copies when the host visual changes and toggles them with the item's state.
        private void Refresh()
        {
            ItemVisual host = null;
            bool show = false;
            // If any of these checks fails, host stays null, and the comparison below then
            // destroys the existing copies.
            if (m_item && !m_item.IsPendingDestroy && VFX != null && VFX.Length > 0)
            {
                host = GetHostVisual();
                if (host != null)
                {
                    show = ShouldShow();
                }
            }

            // Any change of host, including a change to null, discards every copy, because the
            // copies were parented under the old host. Build then runs again for the new host once
            // it should show.
            if (host != m_host)
            {
                DestroyCopies();
                m_host = host;
            }
            // Build runs once per host. m_built stays true until DestroyCopies, so an item that is
            // hidden and shown again reuses its copies instead of rebuilding them.
            if (show && !m_built && m_host != null)
            {
                Build(m_host);
            }

            // Build leaves m_shown true, matching the show that led to it, so copies are toggled
            // only when the wanted state later differs. Copies already destroyed elsewhere fail
            // the Unity null check and are skipped.
            if (show != m_shown)
            {
                m_shown = show;
                for (int i = 0; i < m_copies.Count; i++)
                {
                    if (m_copies[i])
                    {
                        m_copies[i].SetActive(show);
                    }
                }
            }
        }

        /// <summary>
        /// Equipped equipment is looked up through EquippedVisuals; anything else through
        /// CurrentVisual. The special visual is accepted as it is. Any other visual is used only
        /// when IsLinkedToItem(m_item) holds; otherwise the result is null.
        /// </summary>
        private ItemVisual GetHostVisual()
        {
            ItemVisual visual;
            Equipment equipment = m_item as Equipment;
            if (equipment && m_item.IsEquipped)
            {
                visual = equipment.EquippedVisuals;
            }
            else
            {
                visual = m_item.CurrentVisual;
            }

            if (!visual)
            {
                return null;
            }

            if (equipment && visual == equipment.SpecialVisuals)
            {
                return visual;
            }

            if (!visual.IsLinkedToItem(m_item))
            {
                return null;
            }

            return visual;
        }

        /// <summary>
        /// The checks run in order: equipped (sheathed weapon, then in hand), then displayed on the
        /// bag, then in the world. A sheathed equipped weapon returns ShowSheathed even when
        /// ShowInHand is false. An equipped weapon with no owner uses ShowInHand. An item matching
        /// none of these hides its copies.
        /// </summary>
        private bool ShouldShow()
        {
            if (m_item.IsEquipped)
            {
                Character owner = m_item.OwnerCharacter;
                if (m_item is Weapon && owner && owner.Sheathed)
                {
                    return ShowSheathed;
                }

                return ShowInHand;
            }

            if (m_item.DisplayedOnBag)
            {
                return ShowOnBag;
            }

            return m_item.IsInWorld && ShowOnGround;
        }


        // Builds one copy per source root for every distinct set, fitted to the host visual.
        private void Build(ItemVisual host)
        {
            // Set first, so a host whose sets all yield no source still counts as built, and
            // Refresh does not retry the whole build every frame.
            m_built = true;

            // Any ItemVFXCopy on this host that isn't one of ours is stale.
            ItemVFXCopy[] stale = host.GetComponentsInChildren<ItemVFXCopy>(true);
            for (int i = 0; i < stale.Length; i++)
            {
                if (stale[i].Owner != this)
                {
                    UnityEngine.Object.Destroy(stale[i].gameObject);
                }
            }

            Equipment equipment = m_item as Equipment;
            // The special flag picks the string passed to ProfileOf and BladeOf and the source
            // lookup, and adds a separate log entry for the special visual.
            bool special = equipment && host == equipment.SpecialVisuals;
            // The model renderer, bounds and tip are measured once on the host and shared by every
            // set. In the Stretch branch below, a tip at or above -0.01 counts as having no usable
            // tip.
            Renderer hostModel = ItemVFXSources.ModelRenderer(host.transform, false);
            Bounds hostBounds;
            bool hasBounds = ItemVFXSources.ModelBounds(host.transform, out hostBounds, false);
            float hostTip = ItemVFXSources.TipX(host.transform);

            // The host's profile, measured once for every set.
            ItemVFXSources.Profile hostProfile = ItemVFXSources.ProfileOf(
                host.transform, "item:" + m_item.ItemID + (special ? "|special" : "|regular"));

            // Contains uses the set type's equality, so a repeated entry in VFX is skipped rather
            // than copied twice.
            List<ItemVFXSet> done = new List<ItemVFXSet>();
            for (int i = 0; i < VFX.Length; i++)
            {
                ItemVFXSet set = VFX[i];
                if (done.Contains(set))
                {
                    continue;
                }
                done.Add(set);

                bool fallback;
                // A null source skips the set. When Get reports fallback, Auto resolves to Blade,
                // and the log notes that the set has no weapon of this type.
                ItemVFXSources.Source source = ItemVFXSources.Get(set, m_item, special, out fallback);
                if (source == null)
                {
                    continue;
                }

                ItemVFXFit fit = Fit;
                string fitNote = "";
                float ratio = 1f;
                Renderer meshRenderer = null;
                Mesh blade = null;
                // Example: with no fallback and BladeUnderAuto true for the set, Auto becomes
                // Blade with the note " (Blade for this entry)". Otherwise it becomes Stretch.
                if (fit == ItemVFXFit.Auto)
                {
                    bool bladeShaped = ItemVFXSources.BladeUnderAuto(set);
                    fit = fallback || bladeShaped ? ItemVFXFit.Blade : ItemVFXFit.Stretch;
                    fitNote = fallback ? " (fallback: Blade)" :
                        bladeShaped ? " (Blade for this entry)" : " (Stretch)";
                }

                // A shield's blade is its whole body - fit it by mesh instead.
                Weapon weapon = m_item as Weapon;
                if (fit == ItemVFXFit.Blade && weapon && weapon.Type == Weapon.WeaponType.Shield)
                {
                    fit = ItemVFXFit.Mesh;
                    fitNote += " (shield: Mesh)";
                }

                // Blade needs a blade mesh from the host; when BladeOf finds none, the fit drops
                // to Mesh.
                if (fit == ItemVFXFit.Blade)
                {
                    blade = ItemVFXSources.BladeOf(host.transform, "item:" + m_item.ItemID +
                        (special ? "|special" : "|regular"), false);
                    if (!blade)
                    {
                        fit = ItemVFXFit.Mesh;
                        fitNote += " (no blade or head found: Mesh)";
                    }
                }

                // Example: a host tip at -1.2 and a source tip at -0.8 give ratio 1.5, so an
                // emitter at x -0.4 on the source lands at -0.6. If either tip is at or above
                // -0.01, ratio stays 1.
                if (fit == ItemVFXFit.Stretch)
                {
                    // Scale so what reached the source item's tip reaches the host item's tip.
                    if (hostTip < -0.01f && source.TipX < -0.01f)
                    {
                        ratio = hostTip / source.TipX;
                    }
                    // When the host has bounds, Stretch becomes Bounds if the host has no usable
                    // tip, or if the source is a fallback and the host box is not blade-shaped.
                    if (hasBounds && (hostTip >= -0.01f ||
                        (fallback && !ItemVFXSources.IsBladeShaped(hostBounds))))
                    {
                        fit = ItemVFXFit.Bounds;
                        fitNote += " (not blade-shaped: Bounds)";
                    }
                }
                else if (fit == ItemVFXFit.Mesh)
                {
                    meshRenderer = hostModel;
                    if (!meshRenderer)
                    {
                        fit = hasBounds ? ItemVFXFit.Bounds : ItemVFXFit.Original;
                        fitNote += " (no readable mesh: " + fit + ")";
                    }
                }

                // This check also catches Bounds when it is chosen directly through the Fit field.
                if (fit == ItemVFXFit.Bounds && !hasBounds)
                {
                    fit = ItemVFXFit.Original;
                    fitNote += " (no model found: Original)";
                }

                // Base anchoring applies only to Stretch, and only when AnchorsAtBladeBase accepts
                // both the weapon type and the source, and a blade base is found on both. The &&
                // chain stops at the first false, so BladeBaseOf may never be called, and itemBase
                // and sourceBase then stay 0.
                float itemBase = 0f;
                float sourceBase = 0f;
                bool fromBase = fit == ItemVFXFit.Stretch && weapon &&
                    ItemVFXSources.AnchorsAtBladeBase(weapon.Type) && source.AnchorsAtBladeBase &&
                    ItemVFXSources.BladeBaseOf(host.transform, "item:" + m_item.ItemID +
                        (special ? "|special" : "|regular"), out itemBase) &&
                    ItemVFXSources.BladeBaseOf(source.Prefab, "source:" + source.Key, out sourceBase);

                // Reset for each set. Attach counts pinned emitters into it, so the log below
                // reports this set's count only; left-hand copies never add to it.
                m_anchored = 0;
                foreach (Transform root in source.Roots)
                {
                    // One copy per source root. Each goes into m_copies, so the visibility toggle
                    // and DestroyCopies reach it.
                    m_copies.Add(Attach(host.transform, source, root, set, fit, ratio,
                        meshRenderer, hostModel, hostBounds, hostProfile, blade, hostTip,
                        fromBase, itemBase, sourceBase));
                }
                // Left-hand copies are added to m_copies as well. The returned text only extends
                // the log line.
                string left = BuildLeftFist(source, set, fit, special);

                // The key combines the item ID, set and special flag, and s_logged is static. Each
                // combination is therefore logged once, across rebuilds and across instances.
                string key = m_item.ItemID + "|" + set + "|" + special;
                if (s_logged.Add(key))
                {
                    CustomEffectsPlugin.Log.LogMessage("SL_ItemVFX: " + m_item.Name + " (" +
                        m_item.ItemID + ") - " + set + " from " + source.ItemID +
                        (special ? " (special visual)" : "") +
                        (fallback ? " (the set has no weapon of this type)" : "") +
                        ", " + source.Roots.Count + " emitters, Fit=" + Fit + fitNote +
                        (fit == ItemVFXFit.Stretch ? " ratio=" + ratio.ToString("F2") : "") +
                        (m_anchored > 0 ? ", " + m_anchored + " emitters from the blade base at x " +
                            itemBase.ToString("F2") + " (source's at " + sourceBase.ToString("F2") + ")" : "") +
                        (fit == ItemVFXFit.Mesh ? " mesh=" + meshRenderer.name : "") +
                        (fit == ItemVFXFit.Bounds ? " box=" + hostBounds.size.ToString("F2") : "") +
                        (fit == ItemVFXFit.Blade ? " blade x " + blade.bounds.min.x.ToString("F2") +
                            " to " + blade.bounds.max.x.ToString("F2") + ", " +
                            (blade.triangles.Length / 3) + " triangles" : "") + left + ".");
                }
            }

            // Marks the fresh copies as shown, matching the show that made Refresh call Build.
            m_shown = true;
        }

        // A dual-wielded item's left hand gets its own copies of the same source, fitted to the
        // left hand's own model. Only Blade, Mesh and Bounds fits are carried over.
        private string BuildLeftFist(ItemVFXSources.Source source, ItemVFXSet set, ItemVFXFit fit, bool special)
        {
            // Only a dual melee weapon with a LeftHandFollow holder gets left-hand copies. Stretch
            // and Original fits return empty text and add no copies.
            DualMeleeWeapon dual = m_item as DualMeleeWeapon;
            if (!dual || !dual.LeftHandFollow)
            {
                return "";
            }
            if (fit != ItemVFXFit.Blade && fit != ItemVFXFit.Mesh && fit != ItemVFXFit.Bounds)
            {
                return "";
            }

            Transform leftHand = dual.LeftHandFollow;
            // Copies under the left hand that carry another owner are removed, as Build does on
            // the host.
            ItemVFXCopy[] stale = leftHand.GetComponentsInChildren<ItemVFXCopy>(true);
            for (int i = 0; i < stale.Length; i++)
            {
                if (stale[i].Owner != this)
                {
                    UnityEngine.Object.Destroy(stale[i].gameObject);
                }
            }

            Renderer leftModel = ItemVFXSources.ModelRenderer(leftHand, true);
            Bounds leftBox;
            bool hasBounds = ItemVFXSources.ModelBounds(leftHand, out leftBox, true);

            // Same fallback chain as in Build, but ending at Original here skips the left hand
            // entirely, and only a note is returned for the log.
            ItemVFXFit leftFit = fit;
            Mesh blade = null;
            Renderer meshRenderer = null;
            if (leftFit == ItemVFXFit.Blade)
            {
                blade = ItemVFXSources.BladeOf(leftHand, "item:" + m_item.ItemID +
                    (special ? "|special" : "|regular") + "|left", true);
                if (!blade)
                {
                    leftFit = ItemVFXFit.Mesh;
                }
            }
            if (leftFit == ItemVFXFit.Mesh)
            {
                meshRenderer = leftModel;
                if (!meshRenderer)
                {
                    leftFit = hasBounds ? ItemVFXFit.Bounds : ItemVFXFit.Original;
                }
            }
            if (leftFit == ItemVFXFit.Bounds && !hasBounds)
            {
                leftFit = ItemVFXFit.Original;
            }
            if (leftFit == ItemVFXFit.Original)
            {
                return " (left fist: no model found, skipped)";
            }

            // Attach receives ratio 1, no profile, tip 0 and no base anchoring. Attach uses these
            // only for Stretch, which never reaches this point.
            foreach (Transform root in source.Roots)
            {
                m_copies.Add(Attach(leftHand, source, root, set, leftFit, 1f,
                    meshRenderer, leftModel, leftBox, null, blade, 0f,
                    false, 0f, 0f));
            }
            return " + left fist (Fit=" + leftFit + ")";
        }

        /// <summary>
        /// Instantiates one source root under the matching host node and keeps its pose relative to
        /// the source node that resolved. It then reshapes emitter positions and shape modules
        /// according to the fit, applies Offset, Rotation, Scale and SizeMultiplier, and returns
        /// the copy for the caller to track.
        /// </summary>
        private GameObject Attach(Transform host, ItemVFXSources.Source source, Transform root, ItemVFXSet set,
            ItemVFXFit fit, float ratio, Renderer meshRenderer, Renderer modelRenderer,
            Bounds model, ItemVFXSources.Profile profile, Mesh blade, float tip,
            bool fromBase, float itemBase, float sourceBase)
        {
            // The copy keeps its position and rotation relative to the node its source followed.
            Transform anchor;
            Transform parent = ResolveAnchor(
                host, source.Prefab, root.parent, out anchor);
            // Instantiated with worldPositionStays false; the local pose is set explicitly on the
            // next lines.
            GameObject g = UnityEngine.Object.Instantiate(root.gameObject, parent, false);
            g.name = "ItemVFX_" + set + "_" + root.name;
            // The tag lets later builds on this host tell this component's copies apart from other
            // owners' copies.
            g.AddComponent<ItemVFXCopy>().Owner = this;
            Transform t = g.transform;
            // The root's position and rotation relative to the source anchor become its local pose
            // under the resolved parent. Example: a root 0.2 along the anchor's x stays 0.2 along
            // the matched host node's x. The local scale is copied unchanged.
            t.localPosition = anchor.InverseTransformPoint(root.position);
            t.localRotation = Quaternion.Inverse(anchor.rotation) * root.rotation;
            t.localScale = root.localScale;

            // Includes inactive children, and the copy root's own system when it has one.
            ParticleSystem[] psystems = g.GetComponentsInChildren<ParticleSystem>(true);

            Vector3[] extents = null;
            // Stretch repositioning runs only when the copy sits directly under the host, because
            // positions are read and written in host space. Otherwise extents stays null, and the
            // stretch scaling at the end is skipped.
            if (fit == ItemVFXFit.Stretch && parent == host)
            {
                ItemVFXSources.Profile sourceProfile = ItemVFXSources.ProfileOf(source);
                // The middle of the emitters that currently emit is the stretch's centre.
                Quaternion worldToHost = Quaternion.Inverse(host.rotation);
                // All positions are read before any system is moved. Moving an emitter that is the
                // parent of a later one would otherwise shift the later one's read position.
                Vector3[] sourcePositions = new Vector3[psystems.Length];
                for (int i = 0; i < psystems.Length; i++)
                {
                    sourcePositions[i] = host.InverseTransformPoint(psystems[i].transform.position);
                }
                // Example: enabled emitters at x -0.2 and -0.6 give a midpoint of -0.4; disabled
                // ones are ignored. With none enabled, the midpoint stays zero and both the tip
                // placement and the profile fit are skipped.
                Vector3 emittingMid = Vector3.zero;
                int emittingCount = 0;
                for (int i = 0; i < psystems.Length; i++)
                {
                    if (psystems[i].emission.enabled)
                    {
                        emittingMid += sourcePositions[i];
                        emittingCount++;
                    }
                }
                if (emittingCount > 0)
                {
                    emittingMid /= emittingCount;
                }
                // Tip sets are recentred on the host tip plus TipInset, each emitter keeping its
                // offset from the midpoint scaled by ratio; other sets scale x about the host
                // origin. Example: tip -1.2, ratio 1.5, emitter 0.1 past the midpoint gives -1.2 +
                // TipInset + 0.15.
                bool atTip = emittingCount > 0 && tip < -0.01f && ItemVFXSources.AtTip(set);
                extents = new Vector3[psystems.Length];
                for (int i = 0; i < psystems.Length; i++)
                {
                    ParticleSystem.ShapeModule shape = psystems[i].shape;
                    // The shape's rotation expressed in host space, so HalfLengthAlongX measures
                    // the emitter along the host's x.
                    Quaternion sourceRotation = worldToHost * psystems[i].transform.rotation *
                        Quaternion.Euler(shape.rotation);
                    float extent = ItemVFXSources.HalfLengthAlongX(shape, sourceRotation);
                    Vector3 sourcePos = sourcePositions[i];
                    float centreX = atTip ? tip + ItemVFXSources.TipInset + (sourcePos.x - emittingMid.x) * ratio :
                        sourcePos.x * ratio;
                    float scaleX = ratio;
                    // Example: source base at -0.1 and tip at -1.0 give a reach of 0.9. A reach of
                    // 0.05 or less disables pinning.
                    float sourceReach = sourceBase - source.TipX;
                    if (fromBase && !atTip && sourceReach > 0.05f && psystems[i].emission.enabled &&
                        psystems[i].shape.enabled)
                    {
                        // An emitter that spans a large part of the source blade from its base
                        // is pinned between the host's blade base and its own scaled back end.
                        float front = sourcePos.x + extent;
                        float back = sourcePos.x - extent;
                        float backInItem = back * ratio;
                        // Example: reach 0.9, an emitter centred at -0.45 with extent 0.25 spans
                        // -0.7 to -0.2. Its front is 0.1 from the base (at most 0.3) and it spans
                        // 0.5 (at least 0.3). With ratio 1.5 and itemBase -0.15, itemBase lies
                        // beyond both -0.3 and -1.05, so the emitter is pinned.
                        if (sourceBase - front <= sourceReach / 3f && front - back >= sourceReach / 3f &&
                            itemBase > front * ratio && itemBase > backInItem)
                        {
                            // Continuing the example: backInItem is -1.05, the centre is (-0.15 -
                            // 1.05) / 2 = -0.6, and scaleX is 0.9 × 0.5 / 0.25 = 1.8.
                            centreX = (itemBase + backInItem) * 0.5f;
                            scaleX = (itemBase - backInItem) * 0.5f / extent;
                            m_anchored++;
                        }
                    }
                    // Width and depth keep the source's scale unless both profiles report a
                    // cross-section: over the emitter's span on the source and over its fitted
                    // span on the host.
                    float y = 1f;
                    float z = 1f;
                    Vector2 itemWidth, sourceWidth;
                    Vector2 itemDepth, sourceDepth;
                    if (emittingCount > 0 && sourceProfile != null && profile != null &&
                        sourceProfile.Across(sourcePos.x - extent, sourcePos.x + extent,
                            out sourceWidth, out sourceDepth) &&
                        profile.Across(centreX - extent * scaleX, centreX + extent * scaleX,
                            out itemWidth, out itemDepth))
                    {
                        y = ItemVFXSources.WidthRatio(sourceWidth, itemWidth);
                        z = ItemVFXSources.WidthRatio(sourceDepth, itemDepth);
                        // The emitter is centred in the host's cross-section, keeping its offset
                        // from the emitting midpoint scaled by the width and depth ratios.
                        sourcePos.y = (itemWidth.x + itemWidth.y) * 0.5f +
                            (sourcePos.y - emittingMid.y) * y;
                        sourcePos.z = (itemDepth.x + itemDepth.y) * 0.5f +
                            (sourcePos.z - emittingMid.z) * z;
                    }
                    sourcePos.x = centreX;
                    // Written through the host in world space, so the result holds whatever the
                    // emitter's own parent is.
                    psystems[i].transform.position = host.TransformPoint(sourcePos);
                    // AxisFactors combines the x, y and z factors with the emitter's host-space
                    // rotation; the result multiplies the shape scale further down.
                    extents[i] = ItemVFXSources.AxisFactors(sourceRotation, scaleX, y, z);
                }
            }

            // Bounds places the copy at the model box centre in host space and moves child
            // emitters onto it, so the box shape set below covers the model. The root's own system
            // keeps the copy's pose.
            bool fitBounds = fit == ItemVFXFit.Bounds;
            if (fitBounds)
            {
                if (t.parent != host)
                {
                    t.SetParent(host, false);
                }
                t.localPosition = model.center;
                t.localRotation = Quaternion.identity;
                foreach (ParticleSystem child in psystems)
                {
                    if (child.transform != t)
                    {
                        child.transform.localPosition = Vector3.zero;
                        child.transform.localRotation = Quaternion.identity;
                    }
                }
            }

            // Blade puts the copy and every child emitter at the host's origin with unit scale, so
            // all emitters share the host's space when the blade mesh becomes their shape.
            bool fitBlade = fit == ItemVFXFit.Blade && blade;
            if (fitBlade)
            {
                if (t.parent != host)
                {
                    t.SetParent(host, false);
                }
                t.localPosition = Vector3.zero;
                t.localRotation = Quaternion.identity;
                t.localScale = Vector3.one;
                foreach (ParticleSystem child in psystems)
                {
                    if (child.transform != t)
                    {
                        child.transform.localPosition = Vector3.zero;
                        child.transform.localRotation = Quaternion.identity;
                        child.transform.localScale = Vector3.one;
                    }
                }
            }

            t.localPosition += Offset;
            t.localRotation = Quaternion.Euler(Rotation) * t.localRotation;

            // The shape branches exclude each other, in this order: the renderer from a Mesh fit,
            // the blade mesh, the model box, a renderer outside the copy, then stretch scaling.
            // Scale and SizeMultiplier apply after whichever branch ran.
            for (int i = 0; i < psystems.Length; i++)
            {
                ParticleSystem p = psystems[i];
                ParticleSystem.ShapeModule shape = p.shape;

                // meshRenderer is set only when the fit stayed Mesh, in Build or BuildLeftFist.
                if (meshRenderer)
                {
                    EmitFrom(shape, meshRenderer);
                    shape.position = Vector3.zero;
                    shape.rotation = Vector3.zero;
                    shape.scale = Vector3.one;
                }
                else if (fitBlade && shape.enabled)
                {
                    shape.shapeType = ParticleSystemShapeType.Mesh;
                    shape.mesh = blade;
                    shape.meshShapeType = ParticleSystemMeshShapeType.Triangle;
                    shape.position = Vector3.zero;
                    shape.rotation = Vector3.zero;
                    shape.scale = Vector3.one;
                }
                else if (fitBounds && shape.enabled)
                {
                    // BoxShell and BoxEdge are kept; any other shape becomes Box. In every case
                    // the scale is set to the model size.
                    if (shape.shapeType != ParticleSystemShapeType.BoxShell &&
                        shape.shapeType != ParticleSystemShapeType.BoxEdge)
                    {
                        shape.shapeType = ParticleSystemShapeType.Box;
                    }
                    shape.position = Vector3.zero;
                    shape.rotation = Vector3.zero;
                    shape.scale = new Vector3(
                        SafeDiv(model.size.x, p.transform.lossyScale.x, host.lossyScale.x),
                        SafeDiv(model.size.y, p.transform.lossyScale.y, host.lossyScale.y),
                        SafeDiv(model.size.z, p.transform.lossyScale.z, host.lossyScale.z));
                }
                else if (EmitsFromForeignRenderer(shape, g.transform))
                {
                    // The emitter used the source item's renderer - use the host's model instead,
                    // or emit from a point when there is none.
                    if (modelRenderer)
                    {
                        EmitFrom(shape, modelRenderer);
                    }
                    else
                    {
                        shape.enabled = false;
                        CustomEffectsPlugin.Log.LogWarning("SL_ItemVFX (" + m_item.Name +
                            "): " + p.name + " emits from its source weapon's mesh and this item has no readable one" +
                            " - it emits from a point instead.");
                    }
                }
                else if (fit == ItemVFXFit.Stretch && extents != null)
                {
                    shape.scale = Vector3.Scale(shape.scale, extents[i]);
                }

                // Applied after fitting, so it also multiplies the unit scale set by the mesh and
                // blade branches.
                if (Scale != 1f)
                {
                    shape.scale *= Scale;
                }

                if (SizeMultiplier != 1f)
                {
                    ParticleSystem.MainModule main = p.main;
                    main.startSize = ScaleCurve(main.startSize, SizeMultiplier);
                }
            }

            return g;
        }


        // Resolves a path from the source prefab onto the host visual, then onto the left hand
        // holder of a dual-wielded item; null when nothing matches.
        private Transform ResolveParent(Transform host, string path)
        {
            // An empty path maps onto the host itself.
            if (string.IsNullOrEmpty(path))
            {
                return host;
            }
            // Transform.Find accepts a slash-separated path and searches below the host.
            Transform found = host.Find(path);
            if (found)
            {
                return found;
            }

            DualMeleeWeapon dual = m_item as DualMeleeWeapon;
            if (dual && dual.LeftHandFollow)
            {
                // A LeftHandModel path the host lacks is redirected to the left-hand holder. If
                // the rest of the path is missing there, Find returns null.
                if (path == LeftHandModel)
                {
                    return dual.LeftHandFollow;
                }
                if (path.StartsWith(LeftHandModel + "/"))
                {
                    return dual.LeftHandFollow.Find(path.Substring(LeftHandModel.Length + 1));
                }
            }

            return null;
        }

        // Walks up from `start` to the source root and returns the first node whose path
        // resolves on the host; `anchor` is the source node the copy stays relative to.
        private Transform ResolveAnchor(Transform host, Transform sourceRoot, Transform start,
            out Transform anchor)
        {
            // Example: if the start node's path does not resolve on the host but its parent's
            // does, the parent becomes the anchor, and the copy keeps its offset from that parent.
            // The walk stops after testing the source root.
            for (Transform node = start; node; node = node.parent)
            {
                Transform parent = ResolveParent(host, ItemVFXSources.PathFrom(sourceRoot, node));
                if (parent)
                {
                    anchor = node;
                    return parent;
                }
                if (node == sourceRoot)
                {
                    break;
                }
            }
            // With no match, the copy goes under the host, positioned relative to the source root.
            anchor = sourceRoot;
            return host;
        }

        // The size measured back through the emitter's scale relative to the host's.
        private static float SafeDiv(float size, float emitterScale, float hostScale)
        {
            // Converts a host-space size into the emitter's local shape scale. Example: a box 0.8
            // wide, emitter lossy scale 2 and host lossy scale 0.5 give a scale of 4 and a shape
            // scale of 0.2. A zero host scale, or a scale under 0.0001, returns the size
            // unchanged.
            float scale = hostScale != 0f ? Mathf.Abs(emitterScale / hostScale) : 0f;
            return scale > 0.0001f ? size / scale : size;
        }

        private static void EmitFrom(ParticleSystem.ShapeModule shape, Renderer renderer)
        {
            // A MeshRenderer selects the MeshRenderer shape. Any other renderer is treated as
            // skinned; for a type that is neither, the as cast gives null.
            MeshRenderer meshRenderer = renderer as MeshRenderer;
            if (meshRenderer)
            {
                shape.shapeType = ParticleSystemShapeType.MeshRenderer;
                shape.meshRenderer = meshRenderer;
            }
            else
            {
                shape.shapeType = ParticleSystemShapeType.SkinnedMeshRenderer;
                shape.skinnedMeshRenderer = renderer as SkinnedMeshRenderer;
            }
        }

        // True when the emitter is tied to a renderer that is missing or outside its own copy.
        private static bool EmitsFromForeignRenderer(ParticleSystem.ShapeModule shape, Transform copy)
        {
            // Disabled shapes, and shapes not tied to a renderer, never count, so they keep their
            // own settings.
            if (!shape.enabled)
            {
                return false;
            }

            Renderer renderer;
            if (shape.shapeType == ParticleSystemShapeType.MeshRenderer)
            {
                renderer = shape.meshRenderer;
            }
            else if (shape.shapeType == ParticleSystemShapeType.SkinnedMeshRenderer)
            {
                renderer = shape.skinnedMeshRenderer;
            }
            else
            {
                return false;
            }

            // IsChildOf is also true for the copy itself, so a renderer on the copy's root counts
            // as its own.
            return !renderer || !renderer.transform.IsChildOf(copy);
        }

        private static ParticleSystem.MinMaxCurve ScaleCurve(ParticleSystem.MinMaxCurve curve,
            float factor)
        {
            // MinMaxCurve is a struct, so the scaled value is returned and assigned back to
            // startSize. Example: two constants 0.1 and 0.3 with factor 2 become 0.2 and 0.6;
            // curve modes scale through curveMultiplier.
            switch (curve.mode)
            {
                case ParticleSystemCurveMode.Constant:
                    curve.constant *= factor;
                    break;
                case ParticleSystemCurveMode.TwoConstants:
                    curve.constantMin *= factor;
                    curve.constantMax *= factor;
                    break;
                default:
                    curve.curveMultiplier *= factor;
                    break;
            }
            return curve;
        }


        private void DestroyCopies()
        {
            // Entries already destroyed with their host fail the Unity null check and are skipped.
            for (int i = 0; i < m_copies.Count; i++)
            {
                if (m_copies[i])
                {
                    Destroy(m_copies[i]);
                }
            }

            // Clearing the list and the flags lets the next Refresh rebuild for whatever host is
            // current.
            m_copies.Clear();
            m_built = false;
            m_shown = false;
        }


        /// <summary>
        /// Every copy made by Build and BuildLeftFist for the current host, including left-hand
        /// copies.
        /// </summary>
        private readonly List<GameObject> m_copies = new List<GameObject>();

        /// <summary>
        /// The visual the copies were built on, compared against a fresh lookup on each Refresh.
        /// </summary>
        private ItemVisual m_host;
        /// <summary>
        /// True from the start of Build until DestroyCopies, even when no set produced a copy.
        /// </summary>
        private bool m_built;
        /// <summary>
        /// The visibility last applied to the copies.
        /// </summary>
        private bool m_shown;
        private bool m_subscribed;

        // Emitters pinned to the host's blade base during the last build, for the log.
        private int m_anchored;

        // The path segment that names the left hand's model of a dual-wielded item.
        private const string LeftHandModel = "LeftHandModel";

        // What has been logged already, so rebuilds don't repeat the same message.
        private static readonly HashSet<string> s_logged = new HashSet<string>();
    }


    // Marks a game object ItemVFX inserted in the host visual's hierarchy.
    public class ItemVFXCopy : MonoBehaviour
    {
        /// <summary>
        /// Set by Attach. Build and BuildLeftFist destroy any tagged object under their host whose
        /// Owner is a different component.
        /// </summary>
        public ItemVFX Owner;
    }
}
