/*
 * Makes a blind character's blows miss. BlindEffect does nothing when activated. Instead, four
 * prefixes on the hit and block methods ask Misses whether the dealer carries a status holding a
 * BlindEffect and whether the victim is targetable, then cancel or zero the hit. Misses also flags
 * the current weapon hit, schedules removal of the status after a grace period when Consume is
 * set, and plays a throttled sound or particle cue. Lookups and timers are kept in static
 * dictionaries shared by all characters.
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
    /// SideLoader template for BlindEffect. CueSounds is a list here and an array on the effect;
    /// CueVFX is an enum here and a transform on the effect.
    /// </summary>
    public class SL_Blind : SL_Effect, ICustomModel
    {
        public Type SLTemplateModel => typeof(SL_Blind);
        public Type GameModel => typeof(BlindEffect);

        public bool Consume = true;
        public float Grace = 0.2f;
        public List<GlobalAudioManager.Sounds> CueSounds = new List<GlobalAudioManager.Sounds>();
        public BlindCue PlayCue;
        public SL_PlayVFX.VFXPrefabs CueVFX;

        public override void ApplyToComponent<T>(T component)
        {
            var blind = component as BlindEffect;
            blind.Consume = Consume;
            blind.Grace = Grace;
            blind.PlayCue = PlayCue;
            // A null list becomes an empty array, so this path never gives the effect a null
            // CueSounds.
            blind.CueSounds = CueSounds != null ? CueSounds.ToArray() : new GlobalAudioManager.Sounds[0];
            blind.CueVFX = null;

            // Without a matching prefab, CueVFX stays null and Cue uses the status's own
            // SpecialFXPrefab.
            var prefab = SL_PlayVFX.GetVfxSystem(CueVFX);
            if (ReferenceEquals(prefab, null)) return;

            // An inactive copy kept across scene loads serves as the template that Cue
            // instantiates from, in place of the prefab itself.
            var holder = UnityEngine.Object.Instantiate(prefab);
            UnityEngine.Object.DontDestroyOnLoad(holder);
            holder.SetActive(false);
            blind.CueVFX = holder.transform;
        }

        public override void SerializeEffect<T>(T effect)
        {
            var blind = effect as BlindEffect;
            Consume = blind.Consume;
            Grace = blind.Grace;
            PlayCue = blind.PlayCue;
            CueSounds = blind.CueSounds != null
                ? new List<GlobalAudioManager.Sounds>(blind.CueSounds)
                : new List<GlobalAudioManager.Sounds>();

            // A missing cue transform, or one without a VFXSystem, is stored as the enum's default
            // value.
            var system = blind.CueVFX ? blind.CueVFX.GetComponent<VFXSystem>() : null;
            CueVFX = system ? SL_PlayVFX.GetVFXSystemEnum(system) : default(SL_PlayVFX.VFXPrefabs);
        }
    }

    public class BlindEffect : Effect
    {
        public bool Consume = true;
        public float Grace = 0.2f;
        public GlobalAudioManager.Sounds[] CueSounds = new GlobalAudioManager.Sounds[0];
        public BlindCue PlayCue;
        public Transform CueVFX;

        private const float CueGap = 0.5f;
        private const string CueName = "SL_BlindCue";
        /// <summary>
        /// Caps the per-miss log lines at 20 for the run; later misses still happen, without a log
        /// line.
        /// </summary>
        private const int MissLogLimit = 20;

        private static bool s_live;
        private static int s_missLogged;
        /// <summary>
        /// Maps a status identifier to its BlindEffect. Null results are stored too, so each
        /// identifier is searched once.
        /// </summary>
        private static readonly Dictionary<string, BlindEffect> s_byStatus = new Dictionary<string, BlindEffect>();
        /// <summary>
        /// Time.time of the last cue for each dealer uid.
        /// </summary>
        private static readonly Dictionary<string, float> s_lastCue = new Dictionary<string, float>();
        /// <summary>
        /// Keys of dealer uid plus status id whose removal is already scheduled.
        /// </summary>
        private static readonly HashSet<string> s_spending = new HashSet<string>();

        protected override void ActivateLocally(Character _affectedCharacter, object[] _infos) { }

        /// <summary>
        /// Searches the prefab registered for the identifier when ResourcesPrefabManager has one,
        /// otherwise this status, and caches the result. A status with an empty identifier is
        /// searched every time without caching.
        /// </summary>
        private static BlindEffect Of(StatusEffect status)
        {
            var id = status.IdentifierName;
            if (string.IsNullOrEmpty(id)) return Find(status);
            BlindEffect cached;
            if (s_byStatus.TryGetValue(id, out cached)) return cached;
            var prefab = ResourcesPrefabManager.Instance != null ? ResourcesPrefabManager.Instance.GetStatusEffectPrefab(id) : null;
            cached = Find(prefab ? prefab : status);
            s_byStatus[id] = cached;
            return cached;
        }

        /// <summary>
        /// Checks the status's children first, then its signature's children; inactive objects
        /// count.
        /// </summary>
        private static BlindEffect Find(StatusEffect status)
        {
            var found = status.GetComponentInChildren<BlindEffect>(true);
            if (found) return found;
            var signature = status.StatusEffectSignature;
            return signature ? signature.GetComponentInChildren<BlindEffect>(true) : null;
        }

        /// <summary>
        /// Returns the first status in the manager's list that carries a BlindEffect, together with
        /// that effect. List order decides which status is spent when several blind.
        /// </summary>
        private static StatusEffect BlindingStatus(Character c, out BlindEffect blind)
        {
            blind = null;
            if (!c || !c.StatusEffectMngr) return null;
            var statuses = c.StatusEffectMngr.Statuses;
            for (var i = 0; i < statuses.Count; i++)
            {
                var status = statuses[i];
                if (!status) continue;
                var found = Of(status);
                if (!found) continue;
                blind = found;
                return status;
            }
            return null;
        }

        /// <summary>
        /// A miss needs a distinct dealer and victim, a blinding status on the dealer, and a victim
        /// that the dealer's targeting system calls targetable; in every other case the hit lands.
        /// </summary>
        internal static bool Misses(Character dealer, Character victim)
        {
            if (!dealer || !victim || dealer == victim) return false;
            BlindEffect blind;
            var status = BlindingStatus(dealer, out blind);
            if (!status) return false;
            if (dealer.TargetingSystem == null || !dealer.TargetingSystem.IsTargetable(victim)) return false;

            if (!s_live) { s_live = true; CustomEffectsPlugin.Log.LogMessage("SL_Blind: first miss - blind characters' blows now miss on this client."); }
            if (s_missLogged < MissLogLimit)
            {
                s_missLogged++;
                CustomEffectsPlugin.Log.LogMessage("SL_Blind: (" + s_missLogged + "/" + MissLogLimit + ") " + dealer.Name + " missed " + victim.Name + " (" + status.IdentifierName + ")");
            }
            // Flags the miss only when the weapon of the current hit belongs to this dealer.
            if (s_hitWeapon && s_hitWeapon.OwnerCharacter == dealer) s_hitMissed = true;
            if (blind.Consume) Spend(dealer, status.IdentifierName, blind.Grace);
            if (blind.PlayCue != BlindCue.None) Cue(dealer, status, blind);
            return true;
        }

        // The weapon currently dealing a hit, and whether that hit missed.
        private static Weapon s_hitWeapon;
        private static bool s_hitMissed;

        /// <summary>
        /// Clears the missed flag so each hit starts as landed.
        /// </summary>
        internal static void BeginHit(Weapon weapon)
        {
            s_hitWeapon = weapon;
            s_hitMissed = false;
        }

        internal static void EndHit()
        {
            s_hitWeapon = null;
            s_hitMissed = false;
        }

        /// <summary>
        /// True only for the exact weapon of the current hit, and only after Misses flagged that
        /// hit.
        /// </summary>
        internal static bool SparesDurability(Item item)
        {
            return s_hitMissed && s_hitWeapon && item == s_hitWeapon;
        }

        /// <summary>
        /// Only the client where the dealer's photon player is local removes the status. The key
        /// set turns repeated misses into one removal. Example: with Grace 0.2, misses at t=0 and
        /// t=0.1 both miss, and the status goes at t=0.2.
        /// </summary>
        private static void Spend(Character dealer, string id, float grace)
        {
            if (!dealer.IsPhotonPlayerLocal || !CustomEffectsPlugin.Instance) return;
            var key = dealer.UID.Value + "|" + id;
            if (!s_spending.Add(key)) return;
            CustomEffectsPlugin.Instance.StartCoroutine(SpendAfter(dealer, key, id, grace));
        }

        private static IEnumerator SpendAfter(Character dealer, string key, string id, float grace)
        {
            if (grace > 0f) yield return new WaitForSeconds(grace);
            s_spending.Remove(key);
            // Nothing is removed if the dealer, its manager or the status is gone by then.
            if (!dealer || !dealer.StatusEffectMngr || !dealer.StatusEffectMngr.GetStatusEffectOfName(id)) yield break;
            dealer.StatusEffectMngr.RemoveStatusWithIdentifierName(id);
            CustomEffectsPlugin.Log.LogMessage("SL_Blind: " + dealer.Name + "'s " + id + " is spent");
        }

        /// <summary>
        /// Throttled per dealer. Example: misses at t=1.0, 1.3 and 1.6 give cues at 1.0 and 1.6,
        /// because a skipped miss does not update the stored time.
        /// </summary>
        private static void Cue(Character dealer, StatusEffect status, BlindEffect blind)
        {
            var uid = dealer.UID.Value;
            float last;
            if (s_lastCue.TryGetValue(uid, out last) && Time.time - last < CueGap) return;
            s_lastCue[uid] = Time.time;

            // A PlayCue of Sound skips the visual and Visual skips the sound; any other value
            // except None plays both.
            var vfx = blind.CueVFX ? blind.CueVFX : status.SpecialFXPrefab;
            if (vfx && blind.PlayCue != BlindCue.Sound)
            {
                // One cue object per status is made on first use and then found again by its fixed
                // name.
                var cue = status.transform.Find(CueName);
                if (!cue) { cue = UnityEngine.Object.Instantiate(vfx, status.transform); cue.name = CueName; }
                cue.gameObject.SetActive(true);
                var vfxSystem = cue.GetComponent<VFXSystem>();
                if (vfxSystem) vfxSystem.Play(dealer);
                else foreach (var ps in cue.GetComponentsInChildren<ParticleSystem>(true)) ps.Play(false);
                StopAfterOneCycle(cue);
            }

            // A non-empty CueSounds lets FindSound choose among its entries; otherwise the
            // status's SpecialSFX is used. The default value means no sound plays.
            var sound = blind.CueSounds != null && blind.CueSounds.Length != 0
                ? CharacterSoundManager.FindSound(blind.CueSounds)
                : status.SpecialSFX;
            if (sound != default(GlobalAudioManager.Sounds) && blind.PlayCue != BlindCue.Visual)
                Global.AudioManager.PlaySoundAtPosition(sound, dealer.transform);
        }

        /// <summary>
        /// Play counter per cue instance id, so only the timer of the latest play stops the
        /// particles.
        /// </summary>
        private static readonly Dictionary<int, int> s_cuePlays = new Dictionary<int, int>();

        /// <summary>
        /// The cycle is the longest main duration among the cue's particle systems; zero schedules
        /// nothing. Example: a 2-second cue played at t=0 and t=1 leaves the counter at 2. At t=2
        /// the first timer sees that and exits, and at t=3 the second timer stops emission.
        /// </summary>
        private static void StopAfterOneCycle(Transform cue)
        {
            var cycle = 0f;
            foreach (var ps in cue.GetComponentsInChildren<ParticleSystem>(true))
                cycle = Mathf.Max(cycle, ps.main.duration);
            if (cycle <= 0f || !CustomEffectsPlugin.Instance) return;
            var id = cue.GetInstanceID();
            int play;
            s_cuePlays.TryGetValue(id, out play);
            s_cuePlays[id] = ++play;
            CustomEffectsPlugin.Instance.StartCoroutine(StopAfter(cue, id, play, cycle));
        }

        private static IEnumerator StopAfter(Transform cue, int id, int play, float cycle)
        {
            yield return new WaitForSeconds(cycle);
            int current;
            if (!s_cuePlays.TryGetValue(id, out current) || current != play) yield break;
            s_cuePlays.Remove(id);
            if (!cue) yield break;
            // StopEmitting lets particles already alive finish.
            foreach (var ps in cue.GetComponentsInChildren<ParticleSystem>(true))
                ps.Stop(false, ParticleSystemStopBehavior.StopEmitting);
        }
    }

    /// <summary>
    /// For this hit overload, damage from a StatusEffect source always goes through. A blind miss
    /// returns a clone of the damage list with every entry zeroed and skips the original. If the
    /// prefix throws, the exception is logged and the hit proceeds normally.
    /// </summary>
    [HarmonyPatch(typeof(Character), "ReceiveHit", new Type[] {
        typeof(UnityEngine.Object), typeof(DamageList), typeof(Vector3), typeof(Vector3), typeof(float), typeof(float), typeof(Character), typeof(float), typeof(bool)
    })]
    public class Character_ReceiveHit_Blind
    {
        [HarmonyPrefix]
        public static bool Prefix(Character __instance, UnityEngine.Object _damageSource, DamageList _damage, Character _dealerChar, ref DamageList __result)
        {
            try
            {
                if (_damageSource is StatusEffect || !BlindEffect.Misses(_dealerChar, __instance)) return true;
                var empty = (DamageList)_damage.Clone();
                for (var i = 0; i < empty.Count; i++) empty[i].Damage = 0f;
                __result = empty;
                return false;
            }
            catch (Exception e) { CustomEffectsPlugin.Log.LogError("SL_Blind: ReceiveHit prefix threw: " + e); return true; }
        }
    }

    /// <summary>
    /// On this overload, a miss skips the original method entirely.
    /// </summary>
    [HarmonyPatch(typeof(Character), "ReceiveHit", new Type[] {
        typeof(Weapon), typeof(float), typeof(Vector3), typeof(Vector3), typeof(float), typeof(float), typeof(Character), typeof(float)
    })]
    public class Character_ReceiveHitPlain_Blind
    {
        [HarmonyPrefix]
        public static bool Prefix(Character __instance, Character _dealerChar)
        {
            try { return !BlindEffect.Misses(_dealerChar, __instance); }
            catch (Exception e) { CustomEffectsPlugin.Log.LogError("SL_Blind: ReceiveHit (plain) prefix threw: " + e); return true; }
        }
    }

    /// <summary>
    /// Blocks count as misses too, so a blind blow against a guard is dropped rather than blocked.
    /// </summary>
    [HarmonyPatch(typeof(Character), "ReceiveBlock", new Type[] {
        typeof(Weapon), typeof(DamageList), typeof(Vector3), typeof(float), typeof(float), typeof(Character), typeof(float)
    })]
    public class Character_ReceiveBlock_Blind
    {
        [HarmonyPrefix]
        public static bool Prefix(Character __instance, Character _dealerChar)
        {
            try { return !BlindEffect.Misses(_dealerChar, __instance); }
            catch (Exception e) { CustomEffectsPlugin.Log.LogError("SL_Blind: ReceiveBlock prefix threw: " + e); return true; }
        }
    }

    /// <summary>
    /// Same miss check for the other block overload.
    /// </summary>
    [HarmonyPatch(typeof(Character), "ReceiveBlock", new Type[] {
        typeof(MonoBehaviour), typeof(float), typeof(Vector3), typeof(float), typeof(float), typeof(Character), typeof(float)
    })]
    public class Character_ReceiveBlockPlain_Blind
    {
        [HarmonyPrefix]
        public static bool Prefix(Character __instance, Character _dealerChar)
        {
            try { return !BlindEffect.Misses(_dealerChar, __instance); }
            catch (Exception e) { CustomEffectsPlugin.Log.LogError("SL_Blind: ReceiveBlock (plain) prefix threw: " + e); return true; }
        }
    }
}
