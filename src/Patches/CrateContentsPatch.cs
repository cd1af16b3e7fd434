using HarmonyLib;
using PerformanceTweaks.Configuration;

namespace PerformanceTweaks.Patches
{
    /// <summary>
    /// Cargo does not have movement simulations, but it still needs a final
    /// transform write. A crate with contents on the deck can keep its pose and
    /// contents for several frames without writing them out again.
    /// </summary>
    [HarmonyPatch(typeof(CrateInventory), nameof(CrateInventory.LateUpdate))]
    static class CrateContentsPatch
    {
        /// <summary>
        /// Harmony runs the original LateUpdate only when this returns true, so the crate is
        /// skipped only when its pose and contents match the last sample.
        /// </summary>
        static bool Prefix(CrateInventory __instance)
        {
            if (TweakGuard.IsStopped(ModConfig.SkipUnmovedCrateContents))
                return true;

            try
            {
                return !Runtime.UnmovedCrateContents.CanSkip(__instance);
            }
            catch (System.Exception error)
            {
                // After an error, this tweak is stopped and this frame still runs the game's own
                // LateUpdate.
                TweakGuard.Stop(ModConfig.SkipUnmovedCrateContents, error);
                return true;
            }
        }
    }
}
