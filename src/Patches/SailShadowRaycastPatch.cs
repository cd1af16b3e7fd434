using HarmonyLib;
using PerformanceTweaks.Configuration;
using System.Reflection;
using UnityEngine;

namespace PerformanceTweaks.Patches
{
    /// <summary>
    /// The shadow raycast has no other dependency on synchronized collider
    /// transforms, and resumes the same transform state afterward.
    /// </summary>
    [HarmonyPatch]
    static class SailShadowRaycastPatch
    {
        static MethodBase TargetMethod()
        {
            return AccessTools.EnumeratorMoveNext(
                AccessTools.Method(typeof(SailShadowCol), "CheckShadow"));
        }

        /// <summary>
        /// __state records whether this prefix turned syncing off, so the finalizer re-enables it
        /// only in that case and leaves a setting it found off alone.
        /// </summary>
        static void Prefix(out bool __state)
        {
            __state = TweakGuard.IsOn(ModConfig.SkipSyncForSailWindShadows)
                      && Physics.autoSyncTransforms;
            if (__state)
                Physics.autoSyncTransforms = false;
        }

        /// <summary>
        /// A Harmony finalizer also runs when MoveNext throws, so automatic syncing is restored
        /// after a failed step.
        /// </summary>
        static void Finalizer(bool __state)
        {
            if (__state)
                Physics.autoSyncTransforms = true;
        }
    }
}
