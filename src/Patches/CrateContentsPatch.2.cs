using HarmonyLib;
using PerformanceTweaks.Runtime;

namespace PerformanceTweaks.Patches
{
	// The game re-anchors every contained item to empty space, then back onto the
	// crate, every frame. The items' rigidbodies are already moved with the crate,
	// so after a settled move they are put back in place just the once.
	[HarmonyPatch(typeof(CrateInventory), "LateUpdate")]
	internal static class CrateContentsPatch
	{
		static bool Prefix(CrateInventory __instance)
		{
			return !UnmovedCrateContents.CanSkip(__instance);
		}
	}
}
