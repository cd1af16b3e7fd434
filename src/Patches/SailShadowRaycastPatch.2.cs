using System.Reflection;
using HarmonyLib;
using PerformanceTweaks.Runtime;
using UnityEngine;

namespace PerformanceTweaks.Patches
{
	// Turns off the raycasts' transform sync only while this routine runs, so they
	// check against positions from the last physics step
	[HarmonyPatch]
	internal static class SailShadowRaycastPatch
	{
		static MethodBase TargetMethod()
		{
			return AccessTools.EnumeratorMoveNext(
				AccessTools.Method(typeof(SailShadowCol), nameof(SailShadowCol.CheckShadow)));
		}

		static void Prefix(out bool __state)
		{
			__state = PerformanceTweaks.Configuration.ModConfig.SkipSyncForSailWindShadows.Value
				&& Physics.autoSyncTransforms;
			if (__state)
				Physics.autoSyncTransforms = false;
		}

		static void Finalizer(bool __state)
		{
			// Restores the sync only where it was turned off here
			if (__state)
				Physics.autoSyncTransforms = true;
		}
	}
}
