using HarmonyLib;
using PerformanceTweaks.Runtime;
using UnityEngine;

namespace PerformanceTweaks.Patches
{
	[HarmonyPatch(typeof(RopeEffect), "LateUpdate")]
	internal static class RopeEffectUpdatePatch
	{
		static bool Prefix(
			RopeEffect __instance,
			LineRenderer ___lineRenderer,
			ClothRope ___clothRope,
			ref float ___distanceCheckTimer,
			ref bool ___outOfRange)
		{
			return !RopeLod.TryUpdate(
				__instance, ___lineRenderer, ___clothRope, ref ___distanceCheckTimer, ref ___outOfRange);
		}
	}

	[HarmonyPatch(typeof(RopeEffect), "Start")]
	internal static class RopeEffectStartPatch
	{
		static void Postfix(RopeEffect __instance)
		{
			HiddenRopePauser.Register(__instance);
		}
	}

	[HarmonyPatch(typeof(RopeEffect), "OnDestroy")]
	internal static class RopeEffectDestroyPatch
	{
		static void Postfix(RopeEffect __instance)
		{
			RopeLod.Forget(__instance);
		}
	}
}
