using HarmonyLib;
using PerformanceTweaks.Runtime;

namespace PerformanceTweaks.Patches
{
	[HarmonyPatch(typeof(MasterPainter), "Awake")]
	internal static class MasterPainterAwakePatch
	{
		static void Postfix(MasterPainter __instance)
		{
			DirtCameraSwitch.Apply(__instance);
		}
	}

	[HarmonyPatch(typeof(MasterPainter), nameof(MasterPainter.DoApplyRenderTex))]
	internal static class MasterPainterFullCleanPatch
	{
		static void Prefix(MasterPainter __instance)
		{
			DirtCameraSwitch.RenderForClean(__instance);
		}
	}
}
