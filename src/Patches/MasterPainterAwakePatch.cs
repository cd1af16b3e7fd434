/*
 * Once MasterPainter.Awake has run, passes the painter to DirtCameraSwitch.Apply unless the
 * DirtCameraOnDemand tweak is stopped, and reports any exception to DirtCameraSwitch.Stop.
 */
using HarmonyLib;
using PerformanceTweaks.Configuration;
using PerformanceTweaks.Runtime;

namespace PerformanceTweaks.Patches
{
    [HarmonyPatch(typeof(MasterPainter), nameof(MasterPainter.Awake))]
    static class MasterPainterAwakePatch
    {
        static void Postfix(MasterPainter __instance)
        {
            if (TweakGuard.IsStopped(ModConfig.DirtCameraOnDemand))
                return;

            try
            {
                DirtCameraSwitch.Apply(__instance);
            }
            catch (System.Exception error)
            {
                DirtCameraSwitch.Stop(error);
            }
        }
    }
}
