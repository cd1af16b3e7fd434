using HarmonyLib;
using PerformanceTweaks.Configuration;
using PerformanceTweaks.Runtime;
using UnityEngine;

namespace PerformanceTweaks.Patches
{
    /// <summary>
    /// Applies identical cargo placements and colchecker bounds once. Any
    /// placement or flattening change still uses the original logic.
    /// </summary>
    [HarmonyPatch(typeof(ItemRigidbody), nameof(ItemRigidbody.MoveItemToWalkColRigidbody))]
    static class ItemPlacementPatch
    {
        /// <summary>
        /// ___item is the game's private item field, injected by Harmony. The original is skipped
        /// only when TryPlace reports that it handled the placement.
        /// </summary>
        static bool Prefix(ItemRigidbody __instance, ShipItem ___item)
        {
            if (TweakGuard.IsStopped(ModConfig.SkipRedundantItemUpdates))
                return true;

            try
            {
                return !ItemPlacement.TryPlace(__instance.transform, ___item);
            }
            catch (System.Exception error)
            {
                TweakGuard.Stop(ModConfig.SkipRedundantItemUpdates, error);
                return true;
            }
        }
    }
}
