/*
 * Harmony postfixes that register each spawned shop item with ShopItemFreezer and call Thaw with a
 * pointer button when it is looked at, stopping the freeze tweak and thawing everything on any
 * error.
 */
using System;
using HarmonyLib;
using PerformanceTweaks.Configuration;
using PerformanceTweaks.Runtime;

namespace PerformanceTweaks.Patches;

[HarmonyPatch(typeof(ShopItemSpawner), nameof(ShopItemSpawner.SpawnItem))]
internal static class ShopItemSpawnPatch
{
    /// <summary>
    /// The three underscores make Harmony pass the spawner's field named item, read after SpawnItem
    /// has run.
    /// </summary>
    private static void Postfix(ShipItem ___item)
    {
        if (TweakGuard.IsStopped(ModConfig.FreezeIdleShopItems)) return;
        try { ShopItemFreezer.Register(___item); }
        catch (Exception error) { TweakGuard.Stop(ModConfig.FreezeIdleShopItems, error, ShopItemFreezer.ThawAll); }
    }
}

[HarmonyPatch(typeof(GoPointerButton), nameof(GoPointerButton.Look))]
internal static class ShopItemLookPatch
{
    private static void Postfix(GoPointerButton __instance)
    {
        if (TweakGuard.IsStopped(ModConfig.FreezeIdleShopItems)) return;
        try { ShopItemFreezer.Thaw(__instance); }
        catch (Exception error) { TweakGuard.Stop(ModConfig.FreezeIdleShopItems, error, ShopItemFreezer.ThawAll); }
    }
}
