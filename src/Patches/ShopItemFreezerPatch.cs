using HarmonyLib;
using PerformanceTweaks.Runtime;
using UnityEngine;

namespace PerformanceTweaks.Patches
{
	[HarmonyPatch(typeof(ShopItemSpawner), nameof(ShopItemSpawner.SpawnItem))]
	internal static class ShopItemSpawnPatch
	{
		static void Postfix(ShipItem ___item)
		{
			ShopItemFreezer.Register(___item);
		}
	}

	// Looking at a frozen item wakes it up
	[HarmonyPatch(typeof(GoPointerButton), nameof(GoPointerButton.Look))]
	internal static class ShopItemLookPatch
	{
		static void Postfix(GoPointerButton __instance)
		{
			ShopItemFreezer.Thaw(__instance);
		}
	}
}
