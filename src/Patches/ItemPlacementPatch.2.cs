using HarmonyLib;
using PerformanceTweaks.Runtime;

namespace PerformanceTweaks.Patches
{
	[HarmonyPatch(typeof(ItemRigidbody), nameof(ItemRigidbody.MoveItemToWalkColRigidbody))]
	internal static class ItemPlacementPatch
	{
		static bool Prefix(ItemRigidbody __instance, ShipItem ___item)
		{
			return !ItemPlacement.TryPlace(__instance.transform, ___item);
		}
	}
}
