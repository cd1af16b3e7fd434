/*
 * Skips OutlineEffect.OnPreRender while its outline set is empty, except for one pass per idle
 * stretch so the buffer is cleared once. clearedWhileIdle holds the effects that have had that
 * pass; a disabled feature, a null set, any outline or an error lets the original run.
 */
using cakeslice;
using HarmonyLib;
using PerformanceTweaks.Configuration;
using System.Collections.Generic;

namespace PerformanceTweaks.Patches
{
    /// <summary>
    /// Clears an empty outline buffer once, then lets the idle camera stop
    /// clearing it every frame.
    /// </summary>
    [HarmonyPatch(typeof(OutlineEffect), nameof(OutlineEffect.OnPreRender))]
    static class OutlineEffectPatch
    {
        static readonly AccessTools.FieldRef<LinkedSet<Outline>, LinkedList<Outline>> OutlineList =
            AccessTools.FieldRefAccess<LinkedSet<Outline>, LinkedList<Outline>>("list");
        static readonly HashSet<OutlineEffect> clearedWhileIdle =
            new HashSet<OutlineEffect>();

        /// <summary>
        /// Emptying the set gives each effect one more clearing pass on its next idle frame.
        /// </summary>
        public static void Forget()
        {
            clearedWhileIdle.Clear();
        }

        static bool Prefix(OutlineEffect __instance, LinkedSet<Outline> ___outlines)
        {
            try
            {
                if (!TweakGuard.IsOn(ModConfig.OutlineCamerasOnDemand) ||
                    ___outlines == null || OutlineList(___outlines).Count > 0)
                {
                    clearedWhileIdle.Remove(__instance);
                    return true;
                }
                // HashSet.Add is true only when the effect was absent, so the first idle frame
                // runs the original and later idle frames are skipped.
                return clearedWhileIdle.Add(__instance);
            }
            catch (System.Exception error)
            {
                TweakGuard.Stop(ModConfig.OutlineCamerasOnDemand, error);
                return true;
            }
        }
    }
}
