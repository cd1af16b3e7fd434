/*
 * Before each MasterPainter.DoApplyRenderTex, calls DirtCameraSwitch.RenderForClean for the
 * painter unless DirtCameraOnDemand is stopped. The prefix returns nothing, so the game method
 * still runs afterward; exceptions go to DirtCameraSwitch.Stop.
 */
using HarmonyLib;
using PerformanceTweaks.Configuration;
using PerformanceTweaks.Runtime;

namespace PerformanceTweaks.Patches
{
    [HarmonyPatch(typeof(MasterPainter), nameof(MasterPainter.DoApplyRenderTex))]
    static class MasterPainterFullCleanPatch
    {
        static void Prefix(MasterPainter __instance)
        {
            if (TweakGuard.IsStopped(ModConfig.DirtCameraOnDemand))
                return;

            try
            {
                DirtCameraSwitch.RenderForClean(__instance);
            }
            catch (System.Exception error)
            {
                DirtCameraSwitch.Stop(error);
            }
        }
    }
}
