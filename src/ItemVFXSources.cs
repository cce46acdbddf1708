using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CustomEffects
{
    /// <summary>
    /// Source items whose particle effects are borrowed for an item's visual, and the model
    /// measurements used to fit those effects onto another model.
    /// </summary>
    internal static class ItemVFXSources
    {
        /// <summary>
        /// A source model larger than this in any axis is treated as a broken prefab scale.
        /// </summary>
        internal const float MaxSourceExtent = 5f;

        /// <summary>
        /// Width of the profile bins, in model-local x.
        /// </summary>
        private const float SliceBin = 0.1f;

        /// <summary>
        /// Smallest half length an emitter shape reports along x.
        /// </summary>
        internal const float TipInset = 0.05f;

        /// <summary>
        /// Swords and daggers anchor at the base of the blade.
        /// </summary>
        internal static bool AnchorsAtBladeBase(Weapon.WeaponType type)
        {
            switch (type)
            {
                case Weapon.WeaponType.Sword_1H:
                case Weapon.WeaponType.Sword_2H:
                    return true;
            }
            return type == Weapon.WeaponType.Dagger_OH;
        }

        /// <summary>
        /// The blade part of the model as one mesh, built from all of its readable mesh renderers.
        /// Cached per key; a missing blade is cached as null.
        /// </summary>
        internal static Mesh BladeOf(Transform visual, string key, bool includeLeftHand = false)
        {
            Mesh cached;
            if (s_blades.TryGetValue(key, out cached))
            {
                // Unity overloads the bool test on destroyed objects, so a null stored on purpose
                // must be told apart from a destroyed mesh, which is rebuilt.
                if (ReferenceEquals(cached, null)) return null;
                // A mesh that was destroyed since caching fails this test and falls through to a
                // rebuild under the same key.
                if (cached) return cached;
            }
            float baseX;
            Mesh blade = BuildBlade(visual, includeLeftHand, out baseX);
            s_blades[key] = blade;
            // A base is stored only for a real blade, so BladeBaseOf returns false whenever the
            // blade is null.
            if (blade) s_bladeBases[key] = baseX;
            return blade;
        }

        /// <summary>
        /// The x where the blade built by BladeOf ends, local to `visual`.
        /// </summary>
        internal static bool BladeBaseOf(Transform visual, string key, out float baseX)
        {
            baseX = 0f;
            // Calling BladeOf first makes sure the blade, and its base, are built before the base
            // is looked up.
            return BladeOf(visual, key) && s_bladeBases.TryGetValue(key, out baseX);
        }

        /// <summary>
        /// Combines the model's mesh renderers in the local space of `visual`, slices them along x
        /// and keeps the triangles of the slices that make up the blade.
        /// </summary>
        private static Mesh BuildBlade(Transform visual, bool includeLeftHand, out float baseX)
        {
            baseX = 0f;
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            Matrix4x4 toLocal = visual.worldToLocalMatrix;
            foreach (Renderer r in ModelRenderers(visual, includeLeftHand))
            {
                Mesh src = MeshOf(r);
                // Skinned meshes are skipped here; their vertices are in bind pose and are not
                // placed by the renderer transform.
                if (!(r is MeshRenderer) || !src.isReadable) continue;
                // Maps mesh space into the space of `visual`, so every renderer shares one frame
                // for the slicing.
                Matrix4x4 m = toLocal * r.transform.localToWorldMatrix;
                // Each mesh's indices are shifted by the vertices already added, so the combined
                // triangle list stays valid.
                int off = vertices.Count;
                foreach (Vector3 v in src.vertices) vertices.Add(m.MultiplyPoint3x4(v));
                foreach (int i in src.triangles) triangles.Add(off + i);
            }
            if (triangles.Count == 0) return null;
            // Slices along model-local x, each with the y and z range of the points in it.
            var slices = new Dictionary<int, Vector4>();
            // FloorToInt keeps negative x in its own bins: x = -0.05 lands in bin -1, not bin 0.
            foreach (Vector3 v in vertices) AddToSlice(slices, Mathf.FloorToInt(v.x / SliceBin), v);
            for (int t = 0; t < triangles.Count; t += 3)
                for (int e = 0; e < 3; e++)
                {
                    Vector3 a = vertices[triangles[t + e]], b = vertices[triangles[t + (e + 1) % 3]];
                    int s0 = Mathf.FloorToInt(Mathf.Min(a.x, b.x) / SliceBin);
                    int s1 = Mathf.FloorToInt(Mathf.Max(a.x, b.x) / SliceBin);
                    // Each edge also adds its crossing point at every bin centre it spans.
                    for (int s = s0; s <= s1; s++)
                    {
                        float x = (s + 0.5f) * SliceBin;
                        // The bin centre must lie on the edge; an edge with no x span is skipped,
                        // which also avoids dividing by zero in the Lerp.
                        if (x < Mathf.Min(a.x, b.x) || x > Mathf.Max(a.x, b.x) || Mathf.Approximately(a.x, b.x)) continue;
                        // For example, an edge from x = -0.02 to x = -0.12 crosses the centre of
                        // bin -1 at x = -0.05, so the point at t = 0.3 is added.
                        AddToSlice(slices, s, Vector3.Lerp(a, b, (x - a.x) / (b.x - a.x)));
                    }
                }
            var widths = new List<float>();
            float narrowest = float.MaxValue;
            foreach (KeyValuePair<int, Vector4> kv in slices)
            {
                float w = Mathf.Max(kv.Value.y - kv.Value.x, kv.Value.w - kv.Value.z);
                narrowest = Mathf.Min(narrowest, w);
                // The widths of the slices around x=0.
                float hx = (kv.Key + 0.5f) * SliceBin;
                // Only bins with centres from -0.05 to 0.15 count here, which takes in bins -1
                // through 1.
                if (hx >= -TipInset && hx <= 0.15f) widths.Add(w);
            }
            // The reference width: the median width around x=0, or the narrowest slice.
            float referenceWidth = narrowest;
            if (widths.Count > 0)
            {
                widths.Sort();
                // For an even count this takes the upper of the two middle widths.
                referenceWidth = widths[widths.Count / 2];
            }
            // Slices below the tip that are flat in one axis or at least twice the reference width.
            var beyond = new HashSet<int>();
            foreach (KeyValuePair<int, Vector4> kv in slices)
            {
                // Bins are skipped if their centre lies above -TipInset, so only bins from -1
                // downward can be kept.
                if ((kv.Key + 0.5f) * SliceBin > -TipInset) continue;
                float height = kv.Value.y - kv.Value.x, width = kv.Value.w - kv.Value.z;
                // A slice counts as flat when one extent is at least 1.8 times the other, and the
                // larger extent is over 1 cm so that noise does not count.
                bool flat = width >= 1.8f * height && width > 0.01f
                         || height >= 1.8f * width && height > 0.01f;
                // If no bin near x=0 holds geometry, the reference is the narrowest slice, so this
                // compares against that instead.
                bool broadening = Mathf.Max(height, width) >= 2f * referenceWidth;
                if (flat || broadening) beyond.Add(kv.Key);
            }
            if (beyond.Count == 0) return null;
            int guard = int.MinValue;
            float widest = 0f;
            foreach (int i in beyond)
            {
                // The guard is looked for only among bins with centres at or above -0.35, which
                // are bins -4 through -1.
                if ((i + 0.5f) * SliceBin < -0.35f) continue;
                float w = SliceWidth(slices[i]);
                // Widths are compared with > alone, so on a tie the first bin met in set order
                // wins.
                if (w > widest) { guard = i; widest = w; }
            }
            // The guard moves down one bin when the slice below it is also kept and at least 0.6
            // times as wide.
            if (guard != int.MinValue && beyond.Contains(guard - 1) && SliceWidth(slices[guard - 1]) >= 0.6f * widest) guard--;
            // A narrow slice below the guard: only the slices below the guard are kept.
            if (guard != int.MinValue && slices.TryGetValue(guard - 1, out Vector4 gripSlice) && SliceWidth(gripSlice) < 0.6f * widest)
            {
                // This drops the guard and every bin above it, so the blade is what lies past the
                // guard.
                beyond.RemoveWhere(i => i >= guard);
                if (beyond.Count == 0) return null;
            }
            int baseBin = int.MinValue;
            foreach (int i in beyond) baseBin = Mathf.Max(baseBin, i);
            // The highest kept bin gives the base, at its upper edge: baseBin = -2 gives baseX =
            // -0.1.
            baseX = (baseBin + 1) * SliceBin;
            var keptVertices = new List<Vector3>();
            var keptTriangles = new List<int>();
            var remap = new Dictionary<int, int>();
            for (int t = 0; t < triangles.Count; t += 3)
            {
                // A triangle belongs to the slice of its centroid.
                float cx = (vertices[triangles[t]].x + vertices[triangles[t + 1]].x + vertices[triangles[t + 2]].x) / 3f;
                // Uses the same FloorToInt binning as the slices, so a triangle counts only if its
                // centroid bin was kept.
                if (!beyond.Contains(Mathf.FloorToInt(cx / SliceBin))) continue;
                for (int e = 0; e < 3; e++)
                {
                    int src = triangles[t + e];
                    int got;
                    // Vertices shared by kept triangles are copied once, and the new indices are
                    // compact.
                    if (!remap.TryGetValue(src, out got))
                    {
                        got = keptVertices.Count;
                        keptVertices.Add(vertices[src]);
                        remap.Add(src, got);
                    }
                    keptTriangles.Add(got);
                }
            }
            if (keptTriangles.Count == 0) return null;
            var mesh = new Mesh();
            mesh.name = "ItemVFX_Blade";
            // Keeps the built mesh through unused-asset unloads; the cache holds it for good.
            mesh.hideFlags = HideFlags.DontUnloadUnusedAsset;
            // The default 16-bit index format tops out at 65535 vertices; 65000 leaves a margin
            // below that.
            if (keptVertices.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.SetVertices(keptVertices);
            mesh.SetTriangles(keptTriangles, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// The larger of a slice's y and z extents; a slice is Vector4(ymin, ymax, zmin, zmax).
        /// </summary>
        private static float SliceWidth(Vector4 slice)
        {
            return Mathf.Max(slice.y - slice.x, slice.w - slice.z);
        }

        /// <summary>
        /// A slice is stored as Vector4(ymin, ymax, zmin, zmax); the first point of a bin sets both
        /// ends of each range.
        /// </summary>
        private static void AddToSlice(Dictionary<int, Vector4> slices, int s, Vector3 p)
        {
            slices[s] = slices.TryGetValue(s, out Vector4 cur)
                ? new Vector4(Mathf.Min(cur.x, p.y), Mathf.Max(cur.y, p.y), Mathf.Min(cur.z, p.z), Mathf.Max(cur.w, p.z))
                : new Vector4(p.y, p.y, p.z, p.z);
        }

        /// <summary>
        /// The cross-section profile of a model, cached per key.
        /// </summary>
        internal static Profile ProfileOf(Transform visual, string key)
        {
            Profile profile;
            if (!s_profiles.TryGetValue(key, out profile))
            {
                // A null result, meaning no readable mesh, is cached too, so it is never rebuilt
                // for that key.
                profile = Profile.Build(visual);
                s_profiles[key] = profile;
            }
            return profile;
        }

        /// <summary>
        /// The profile of a source's prefab; none for an oversized source.
        /// </summary>
        internal static Profile ProfileOf(Source source)
        {
            if (source.Oversized) return null;
            // The "source:" prefix keeps source prefab profiles apart from target keys in the
            // shared cache.
            return ProfileOf(source.Prefab, "source:" + source.Key);
        }

        /// <summary>
        /// Width of range b over width of range a; 1 when a is too narrow to compare.
        /// </summary>
        internal static float WidthRatio(Vector2 a, Vector2 b)
        {
            float from = a.y - a.x;
            // The 1 mm floor keeps the division from blowing up on a degenerate range.
            return from < 0.001f ? 1f : (b.y - b.x) / from;
        }

        /// <summary>
        /// Per-axis scale factors of a rotated shape, blending the x, y and z factors by how much
        /// each shape axis points along them.
        /// </summary>
        internal static Vector3 AxisFactors(Quaternion shapeRot, float kx, float ky, float kz)
        {
            // Each shape axis is a unit vector, so the squared parts sum to 1 and each factor is a
            // weighted mean. For example, an axis at 45° between x and y gets 0.5·kx + 0.5·ky.
            return new Vector3(
                Blend(shapeRot * Vector3.right, kx, ky, kz),
                Blend(shapeRot * Vector3.up, kx, ky, kz),
                Blend(shapeRot * Vector3.forward, kx, ky, kz));
        }

        private static float Blend(Vector3 d, float kx, float ky, float kz)
        {
            return d.x * d.x * kx + d.y * d.y * ky + d.z * d.z * kz;
        }

        /// <summary>
        /// Half the extent of an emitter shape along x, at least TipInset.
        /// </summary>
        internal static float HalfLengthAlongX(ParticleSystem.ShapeModule shape, Quaternion shapeRot)
        {
            if (!shape.enabled) return TipInset;
            Vector3 half;
            switch (shape.shapeType)
            {
                case ParticleSystemShapeType.Box:
                case ParticleSystemShapeType.BoxShell:
                case ParticleSystemShapeType.BoxEdge:
                case ParticleSystemShapeType.Rectangle:
                    // Box-like shapes use scale as their full size, so half of it is taken.
                    half = shape.scale * 0.5f;
                    break;
                case ParticleSystemShapeType.Sphere:
                case ParticleSystemShapeType.Hemisphere:
                case ParticleSystemShapeType.Cone:
                case ParticleSystemShapeType.Circle:
                case ParticleSystemShapeType.SingleSidedEdge:
                case ParticleSystemShapeType.Donut:
                    // Round shapes reach radius times scale along each axis.
                    half = shape.scale * shape.radius;
                    break;
                default:
                    return TipInset;
            }
            // The half extents are projected onto x through the absolute axis components, which
            // gives the x half width of the rotated box.
            return Mathf.Max(
                Mathf.Abs((shapeRot * Vector3.right).x) * half.x
                + Mathf.Abs((shapeRot * Vector3.up).x) * half.y
                + Mathf.Abs((shapeRot * Vector3.forward).x) * half.z,
                TipInset);
        }

        /// <summary>
        /// A model reaching well below x=0 and less than half as far above it.
        /// </summary>
        internal static bool IsBladeShaped(Bounds model)
        {
            // For example, min.x = -1 passes only when max.x is below 0.5.
            return model.min.x < -0.01f && model.max.x < 0.5f * -model.min.x;
        }

        private static readonly Dictionary<string, Profile> s_profiles = new Dictionary<string, Profile>();
        private static readonly Dictionary<string, Mesh> s_blades = new Dictionary<string, Mesh>();
        private static readonly Dictionary<string, float> s_bladeBases = new Dictionary<string, float>();

        /// <summary>
        /// x bin → the y and z ranges of the model's vertices within that 10 cm slice.
        /// </summary>
        internal class Profile
        {
            private readonly Dictionary<int, Vector4> m_bins = new Dictionary<int, Vector4>();
            private const float Bin = 0.1f;

            internal static Profile Build(Transform visual)
            {
                var profile = new Profile();
                Matrix4x4 toLocal = visual.worldToLocalMatrix;
                foreach (MeshFilter mf in visual.GetComponentsInChildren<MeshFilter>(true))
                {
                    Mesh m = mf.sharedMesh;
                    // Weapon trails and the left-hand part are not part of the held model.
                    if (!m || !m.isReadable || mf.GetComponent<WeaponTrail>() || mf.name.Contains("LeftHand")) continue;
                    Matrix4x4 meshToLocal = toLocal * mf.transform.localToWorldMatrix;
                    foreach (Vector3 v in m.vertices)
                    {
                        Vector3 p = meshToLocal.MultiplyPoint3x4(v);
                        int b = Mathf.FloorToInt(p.x / Bin);
                        profile.m_bins[b] = profile.m_bins.TryGetValue(b, out Vector4 cur)
                            ? new Vector4(Mathf.Min(cur.x, p.y), Mathf.Max(cur.y, p.y), Mathf.Min(cur.z, p.z), Mathf.Max(cur.w, p.z))
                            : new Vector4(p.y, p.y, p.z, p.z);
                    }
                }
                // An empty profile becomes null, so callers can test for a model that has no
                // readable mesh.
                return profile.m_bins.Count > 0 ? profile : null;
            }

            /// <summary>
            /// The y and z bands of the bins between xa and xb; false when none of them holds vertices.
            /// </summary>
            internal bool Across(float xa, float xb, out Vector2 y, out Vector2 z)
            {
                y = Vector2.zero;
                z = Vector2.zero;
                int lo = Mathf.FloorToInt(Mathf.Min(xa, xb) / Bin);
                int hi = Mathf.FloorToInt(Mathf.Max(xa, xb) / Bin);
                var hits = new List<Vector4>();
                for (int b = lo; b <= hi; b++)
                    if (m_bins.TryGetValue(b, out Vector4 r)) hits.Add(r);
                if (hits.Count == 0) return false;
                y = Range(hits, true);
                z = Range(hits, false);
                return true;
            }

            /// <summary>
            /// A band centred on the median centre of the bins no wider than 2.5 times the median
            /// width, reaching as far as those bins do; wider bins are ignored.
            /// </summary>
            private static Vector2 Range(List<Vector4> hits, bool yAxis)
            {
                var widths = new List<float>();
                foreach (Vector4 r in hits) widths.Add(yAxis ? r.y - r.x : r.w - r.z);
                widths.Sort();
                // The 1 cm floor stops a flat median from throwing out every bin. For example, a
                // median of 0.04 gives a band of 0.1.
                float band = Mathf.Max(widths[widths.Count / 2], 0.01f) * 2.5f;
                var breaks = new List<float>();
                foreach (Vector4 r in hits)
                {
                    float lo = yAxis ? r.x : r.z, hi = yAxis ? r.y : r.w;
                    if (hi - lo <= band) breaks.Add((lo + hi) * 0.5f);
                }
                // This happens only when every bin is wider than the band.
                if (breaks.Count == 0) return Vector2.zero;
                breaks.Sort();
                float c = breaks[breaks.Count / 2];
                float reach = 0f;
                foreach (Vector4 r in hits)
                {
                    float lo = yAxis ? r.x : r.z, hi = yAxis ? r.y : r.w;
                    if (hi - lo > band) continue;
                    // The band is symmetric about c, so it reaches as far as the furthest kept
                    // edge on either side.
                    reach = Mathf.Max(reach, Mathf.Max(c - lo, hi - c));
                }
                return new Vector2(c - reach, c + reach);
            }
        }

        // Source items per set; the first of each list is the fallback.
        private static readonly Dictionary<ItemVFXSet, int[]> s_sources = new Dictionary<ItemVFXSet, int[]>
        {
            { ItemVFXSet.Obsidian, new[] { 2000260, 2010230, 2020110, 2100250, 2110210, 2120120, 2130260, 2150090, 2160180, 2200180, 5110101, 2300310, 5110013 } },
            { ItemVFXSet.Meteoric, new[] { 2000265, 2010235, 2020115, 2100255, 2110215, 2120125, 2130265, 2150095, 2160185, 2200185, 5110108, 5110019 } },
            { ItemVFXSet.Palladium, new[] { 2000140, 2010110, 2020100, 2100120, 2110080, 2120110, 2130140, 2140100 } },
            { ItemVFXSet.Hailfrost, new[] { 2000280, 2010250, 2020290, 2100270, 2110230, 2120240, 2130280, 2150110, 2160200, 2200160, 5110015, 5110270, 5110103 } },
            { ItemVFXSet.Astral, new[] { 2000240, 2010210, 2020250, 2100230, 2110190, 2120210, 2130240, 2150070, 2150140, 2160160, 2200110, 2300290, 5110011, 5110099, 5110230 } },
            { ItemVFXSet.Smoke, new[] { 2000290, 2010260, 2020300, 2100280, 2110240, 2120250, 2130290, 2150120, 2160210, 2200140, 2300340 } },
            { ItemVFXSet.Calygrey, new[] { 2020320, 2150160 } },
            { ItemVFXSet.AncientCalygrey, new[] { 2020325, 2150165 } },
            { ItemVFXSet.JadeLich, new[] { 2020030, 2150010 } },
            { ItemVFXSet.Blood, new[] { 2000221, 2100221, 2130230 } },
            { ItemVFXSet.Brand, new[] { 2000150 } },
            { ItemVFXSet.Maelstrom, new[] { 2000170 } },
            { ItemVFXSet.Sunfall, new[] { 2010070 } },
            { ItemVFXSet.ButcherCleaver, new[] { 2010140 } },
            { ItemVFXSet.Skycrown, new[] { 2020140 } },
            { ItemVFXSet.MaceOfSeasons, new[] { 2020160 } },
            { ItemVFXSet.Starchild, new[] { 2100100 } },
            { ItemVFXSet.Kelvin, new[] { 2110110 } },
            { ItemVFXSet.Challenger, new[] { 2120140 } },
            { ItemVFXSet.Werlig, new[] { 2130021 } },
            { ItemVFXSet.ThriceWrought, new[] { 2140060 } },
            { ItemVFXSet.Dreamer, new[] { 2140120 } },
            { ItemVFXSet.GhostReaper, new[] { 2140130 } },
            { ItemVFXSet.ScholarsStaff, new[] { 2150000 } },
            { ItemVFXSet.MagesPokingStick, new[] { 2150001 } },
            { ItemVFXSet.Sandrose, new[] { 2010285 } },
            { ItemVFXSet.SealedMace, new[] { 2020330 } },
            { ItemVFXSet.CruelPriest, new[] { 2020335 } },
            { ItemVFXSet.Grind, new[] { 2110265 } },
            { ItemVFXSet.Shriek, new[] { 2130315 } },
            { ItemVFXSet.Frostburn, new[] { 2150150 } },
            { ItemVFXSet.Duty, new[] { 2150175 } },
            { ItemVFXSet.Tokebakicit, new[] { 2160235 } },
            { ItemVFXSet.Murmure, new[] { 2200191 } },
            { ItemVFXSet.RedLady, new[] { 5110002 } },
            { ItemVFXSet.Manticore, new[] { 5110004 } },
            { ItemVFXSet.FrozenChakram, new[] { 5110060 } },
            { ItemVFXSet.MysteriousChakram, new[] { 5110070 } },
            { ItemVFXSet.ExperimentalChakram, new[] { 5110112 } },
            { ItemVFXSet.DistortedExperiment, new[] { 5110111 } },
            { ItemVFXSet.GildedShiver, new[] { 5110345 } },
            { ItemVFXSet.LionmanMace, new[] { 2400460 } },
            { ItemVFXSet.LionmanStaff, new[] { 2400461 } },
            { ItemVFXSet.GiantArchPriest, new[] { 2400121 } },
            { ItemVFXSet.MilitiaAxe, new[] { 2010271 } },
            { ItemVFXSet.MilitiaClaymore, new[] { 2100291 } },
            { ItemVFXSet.MilitiaSpear, new[] { 2130301 } }
        };

        private static readonly HashSet<ItemVFXSet> s_atTip = new HashSet<ItemVFXSet>
        {
            ItemVFXSet.ScholarsStaff, ItemVFXSet.MagesPokingStick
        };

        private static readonly HashSet<ItemVFXSet> s_bladeUnderAuto = new HashSet<ItemVFXSet>
        {
            ItemVFXSet.Hailfrost
        };

        private static readonly Dictionary<ItemVFXSet, Dictionary<Weapon.WeaponType, int>> s_byType =
            new Dictionary<ItemVFXSet, Dictionary<Weapon.WeaponType, int>>();

        private static readonly Dictionary<string, Source> s_cache = new Dictionary<string, Source>();

        internal class Source
        {
            public int ItemID;
            public Transform Prefab;
            public float TipX;
            public string Key;
            public bool Oversized;
            public bool AnchorsAtBladeBase;
            public List<Transform> Roots = new List<Transform>();
        }

        internal static bool AtTip(ItemVFXSet set) => s_atTip.Contains(set);
        internal static bool BladeUnderAuto(ItemVFXSet set) => s_bladeUnderAuto.Contains(set);

        internal static Source Get(ItemVFXSet set, Item target, bool special, out bool fallback)
        {
            fallback = false;
            if (!s_sources.TryGetValue(set, out int[] ids) || ids.Length == 0) return null;
            var byType = TypesOf(set, ids);
            int id;
            var w = target as Weapon;
            // Unity's bool test treats a destroyed weapon as missing, as well as a cast that
            // fails.
            if (!w || !byType.TryGetValue(w.Type, out id))
            {
                // Not a weapon, or no source of its type: the set's first source.
                id = ids[0];
                fallback = true;
            }
            // Regular and special visuals of one item are cached under separate keys.
            string key = id + (special ? "|special" : "|regular");
            if (s_cache.TryGetValue(key, out Source src)) return src;
            src = Load(id, special);
            if (src != null) src.Key = key;
            // A failed load is cached as null, so each missing source is looked up, and warned
            // about, only once.
            s_cache[key] = src;
            return src;
        }

        private static Dictionary<Weapon.WeaponType, int> TypesOf(ItemVFXSet set, int[] ids)
        {
            if (s_byType.TryGetValue(set, out Dictionary<Weapon.WeaponType, int> map)) return map;
            map = new Dictionary<Weapon.WeaponType, int>();
            var rpm = ResourcesPrefabManager.Instance;
            foreach (int id in ids)
                if (rpm != null && rpm.GetItemPrefab(id) is Weapon w && !map.ContainsKey(w.Type)) map.Add(w.Type, id);
            // The map is built once per set; if the prefab manager was not ready at that time, the
            // map stays empty and every target takes the fallback.
            s_byType[set] = map;
            return map;
        }

        private static Source Load(int id, bool special)
        {
            var rpm = ResourcesPrefabManager.Instance;
            var item = rpm != null ? rpm.GetItemPrefab(id) : null;
            if (item == null)
            {
                CustomEffectsPlugin.Log.LogWarning("SL_ItemVFX: source item " + id + " not found.");
                return null;
            }
            // The special visual first when it is asked for, the regular one first otherwise.
            foreach (string path in special
                         ? new[] { item.SpecialVisualPrefabDefaultPath, item.VisualPrefabPath }
                         : new[] { item.VisualPrefabPath, item.SpecialVisualPrefabDefaultPath })
            {
                if (string.IsNullOrEmpty(path)) continue;
                Transform p = rpm.GetItemVisualPrefab(path);
                if (p == null) continue;
                var src = new Source { ItemID = id, Prefab = p };
                foreach (ParticleSystem ps in p.GetComponentsInChildren<ParticleSystem>(true))
                {
                    // Only the topmost: a child system plays inside its parent.
                    bool nested = false;
                    // The walk stops at the prefab root, so a system on the root itself does not
                    // mark its children as nested.
                    for (Transform t = ps.transform.parent; t != null && t != p; t = t.parent)
                    {
                        if (t.GetComponent<ParticleSystem>() != null) { nested = true; break; }
                    }
                    // Inactive top-level systems are left out.
                    if (!nested && ps.gameObject.activeSelf) src.Roots.Add(ps.transform);
                }
                // A visual with no usable system is skipped in favour of the other path.
                if (src.Roots.Count == 0) continue;
                src.TipX = TipX(p);
                src.AnchorsAtBladeBase = item is Weapon wpn && AnchorsAtBladeBase(wpn.Type);
                Bounds wholeBounds;
                if (ModelBounds(p, out wholeBounds) && Mathf.Max(wholeBounds.size.x, Mathf.Max(wholeBounds.size.y, wholeBounds.size.z)) > MaxSourceExtent)
                {
                    src.Oversized = true;
                    // The tip of an oversized source is reset so that its length plays no part in
                    // fitting.
                    src.TipX = 0f;
                    CustomEffectsPlugin.Log.LogWarning("SL_ItemVFX: source item " + id + " (" + item.Name +
                        ") measures " + wholeBounds.size.ToString("F1") +
                        " m - a broken prefab scale. Its length is ignored: Stretch keeps ratio 1 for it.");
                }
                return src;
            }
            CustomEffectsPlugin.Log.LogWarning("SL_ItemVFX: source item " + id + " has no particle systems.");
            return null;
        }

        /// <summary>
        /// The lowest x of the model, or 0 when the model does not reach below 0.
        /// </summary>
        internal static float TipX(Transform visual)
        {
            Bounds b;
            // This is clamped to 0, so a model lying wholly above x=0 reports a tip of 0.
            return ModelBounds(visual, out b) ? Mathf.Min(0f, b.min.x) : 0f;
        }

        /// <summary>
        /// Bounds of the model's renderers in the local space of `visual`. A skinned renderer's
        /// local bounds are taken in the space of its root bone.
        /// </summary>
        internal static bool ModelBounds(Transform visual, out Bounds bounds, bool includeLeftHand = false)
        {
            bounds = default(Bounds);
            bool any = false;
            Matrix4x4 toLocal = visual.worldToLocalMatrix;
            foreach (Renderer r in ModelRenderers(visual, includeLeftHand))
            {
                Bounds lb;
                Transform space;
                if (r is SkinnedMeshRenderer sk)
                {
                    lb = sk.localBounds;
                    // Skinned local bounds are relative to the root bone, and to the renderer only
                    // when there is no root bone.
                    space = sk.rootBone ? sk.rootBone : sk.transform;
                }
                else { lb = MeshOf(r).bounds; space = r.transform; }
                Matrix4x4 m = toLocal * space.localToWorldMatrix;
                // All eight corners are transformed, so rotated boxes are bounded correctly.
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = lb.center + Vector3.Scale(lb.extents, new Vector3(
                        (i & 1) == 0 ? -1f : 1f,
                        (i & 2) == 0 ? -1f : 1f,
                        (i & 4) == 0 ? -1f : 1f));
                    Vector3 p = m.MultiplyPoint3x4(corner);
                    // The first point seeds the bounds; Encapsulate on the default bounds would
                    // pull in the origin.
                    if (!any) { bounds = new Bounds(p, Vector3.zero); any = true; }
                    else bounds.Encapsulate(p);
                }
            }
            return any;
        }

        /// <summary>
        /// The model renderer with the largest readable mesh.
        /// </summary>
        internal static Renderer ModelRenderer(Transform visual, bool includeLeftHand = false)
        {
            Renderer best = null;
            float bestS = -1f;
            foreach (Renderer r in ModelRenderers(visual, includeLeftHand))
            {
                Mesh m = MeshOf(r);
                if (!m.isReadable) continue;
                float s = m.bounds.size.sqrMagnitude;
                if (s > bestS) { best = r; bestS = s; }
            }
            return best;
        }

        /// <summary>
        /// The mesh and skinned mesh renderers that have a mesh, without weapon trails and, unless
        /// asked for, without the left-hand part.
        /// </summary>
        private static IEnumerable<Renderer> ModelRenderers(Transform visual, bool includeLeftHand = false)
        {
            foreach (Renderer r in visual.GetComponentsInChildren<Renderer>(true))
            {
                if (!(r is MeshRenderer || r is SkinnedMeshRenderer)) continue;
                if (r.GetComponent<WeaponTrail>()) continue;
                // Left-hand parts are passed only when includeLeftHand is set.
                if (!includeLeftHand && r.name.Contains("LeftHand")) continue;
                // Renderers with no mesh are dropped, so callers can rely on MeshOf being
                // non-null.
                if (MeshOf(r)) yield return r;
            }
        }

        private static Mesh MeshOf(Renderer r)
        {
            if (r is SkinnedMeshRenderer sk) return sk.sharedMesh;
            MeshFilter mf = r.GetComponent<MeshFilter>();
            return mf ? mf.sharedMesh : null;
        }

        /// <summary>
        /// Slash-separated names from below the root down to t.
        /// </summary>
        internal static string PathFrom(Transform root, Transform t)
        {
            string path = "";
            while (t != null && t != root)
            {
                path = path.Length == 0 ? t.name : t.name + "/" + path;
                t = t.parent;
            }
            return path;
        }
    }
}
