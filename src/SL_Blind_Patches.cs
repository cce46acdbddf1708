/*
 * Harmony patches route hits and status effects through BlindEffect. The prefix on Weapon.HasHit
 * calls BeginHit with the weapon, and the postfix calls EndHit. The other three prefixes ask
 * BlindEffect whether to skip a status effect, buildup or durability loss. If any of these
 * prefixes throws, the exception is logged and the game's method runs as usual.
 */
using HarmonyLib;
using UnityEngine;

namespace CustomEffects
{
	// Drops incoming hits before they land.
	//
	// Forcing the result of StatusEffectManager.AddStatusEffect to null discards the status effect.
	//
	// The attacker is captured around Weapon.HasHit.
	[HarmonyPatch(typeof(StatusEffectManager), nameof(StatusEffectManager.AddStatusEffect), new[] { typeof(StatusEffect), typeof(Character), typeof(string[]) })]
	public class StatusEffectManager_AddStatusEffect_Blind
	{
		[HarmonyPrefix]
		public static bool Prefix(Character ___m_character, Character _dealer, string[] _loadData, ref StatusEffect __result)
		{
			try
			{
				// _loadData non-null is a load from a save; those are never discarded.
				if (_loadData == null && ___m_character && ___m_character.IsPhotonPlayerLocal && BlindEffect.Misses(_dealer, ___m_character))
				{
					// Returning false skips the game's method, so its caller gets null instead of
					// a new status effect.
					__result = null;
					return false;
				}
			}
			catch (System.Exception e)
			{
				CustomEffectsPlugin.Log.LogError("SL_Blind: AddStatusEffect prefix threw: " + e);
			}
			return true;
		}
	}

	[HarmonyPatch(typeof(Weapon), nameof(Weapon.HasHit), new[] { typeof(RaycastHit), typeof(Vector3) })]
	public class Weapon_HasHit_Blind
	{
		[HarmonyPrefix]
		public static void Prefix(Weapon __instance)
		{
			// BeginHit and EndHit bracket the original HasHit call.
			BlindEffect.BeginHit(__instance);
		}

		[HarmonyPostfix]
		public static void Postfix()
		{
			BlindEffect.EndHit();
		}
	}

	[HarmonyPatch(typeof(Item), nameof(Item.ReduceDurability), new[] { typeof(float) })]
	public class Item_ReduceDurability_Blind
	{
		[HarmonyPrefix]
		public static bool Prefix(Item __instance)
		{
			try
			{
				// When SparesDurability is true the prefix returns false, so the item loses no
				// durability on this call.
				return !BlindEffect.SparesDurability(__instance);
			}
			catch (System.Exception e)
			{
				CustomEffectsPlugin.Log.LogError("SL_Blind: ReduceDurability prefix threw: " + e);
				return true;
			}
		}
	}

	// Buildup is gated on the way in.
	[HarmonyPatch(typeof(StatusEffectManager), nameof(StatusEffectManager.AddStatusEffectBuildUp), new[] { typeof(StatusEffect), typeof(float), typeof(Character) })]
	public class StatusEffectManager_AddStatusEffectBuildUp_Blind
	{
		[HarmonyPrefix]
		public static bool Prefix(Character ___m_character, Character _dealerChar)
		{
			try
			{
				// Targets that are not the local player skip the check, and buildup applies as
				// usual.
				if (___m_character && ___m_character.IsPhotonPlayerLocal)
				{
					return !BlindEffect.Misses(_dealerChar, ___m_character);
				}
			}
			catch (System.Exception e)
			{
				CustomEffectsPlugin.Log.LogError("SL_Blind: AddStatusEffectBuildUp prefix threw: " + e);
			}
			return true;
		}
	}
}
