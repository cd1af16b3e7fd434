/*
 * Hooks three points of a RopeEffect's life: after Start the rope is registered with
 * HiddenRopePauser, before each LateUpdate RopeLod.TryUpdate may handle the frame and skip the
 * game's update by returning true, and after OnDestroy RopeLod forgets the rope. An exception
 * during registration stops PauseHiddenRopes and hands HiddenRopePauser.ResumeAll to
 * TweakGuard.Stop; one in the other two stops RopeLodGuard, and once it reports stopped both hooks
 * return without acting.
 */
using HarmonyLib;
using PerformanceTweaks.Configuration;
using PerformanceTweaks.Runtime;
using UnityEngine;

namespace PerformanceTweaks.Patches
{
    /// <summary>
    /// A hidden game object cannot be rendered, so should not receive the
    /// rope simulation that governs visible ropes.
    /// </summary>
    [HarmonyPatch(typeof(RopeEffect), nameof(RopeEffect.Start))]
    static class RopeEffectStartPatch
    {
        static void Postfix(RopeEffect __instance)
        {
            if (TweakGuard.IsStopped(ModConfig.PauseHiddenRopes))
                return;

            try
            {
                HiddenRopePauser.Register(__instance);
            }
            catch (System.Exception error)
            {
                TweakGuard.Stop(ModConfig.PauseHiddenRopes, error,
                                HiddenRopePauser.ResumeAll);
            }
        }
    }

    [HarmonyPatch(typeof(RopeEffect), nameof(RopeEffect.LateUpdate))]
    static class RopeEffectUpdatePatch
    {
        /// <summary>
        /// Harmony fills the triple-underscore parameters from the rope's private fields; the two
        /// ref ones let RopeLod write the timer and the range flag back into the rope.
        /// </summary>
        static bool Prefix(RopeEffect __instance,
                           LineRenderer ___lineRenderer,
                           ClothRope ___clothRope,
                           ref float ___distanceCheckTimer,
                           ref bool ___outOfRange)
        {
            if (RopeLodGuard.IsStopped)
                return true;

            try
            {
                return !RopeLod.TryUpdate(__instance, ___lineRenderer, ___clothRope,
                    ref ___distanceCheckTimer, ref ___outOfRange);
            }
            catch (System.Exception error)
            {
                RopeLodGuard.Stop(error);
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(RopeEffect), nameof(RopeEffect.OnDestroy))]
    static class RopeEffectDestroyPatch
    {
        static void Postfix(RopeEffect __instance)
        {
            if (RopeLodGuard.IsStopped)
                return;

            try
            {
                RopeLod.Forget(__instance);
            }
            catch (System.Exception error)
            {
                RopeLodGuard.Stop(error);
            }
        }
    }
}
