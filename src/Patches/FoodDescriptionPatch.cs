/*
 * Rewrites FoodState.Update so its UpdateLookText calls go through RefreshIfNeeded, which
 * refreshes only when the food is looked at, held or missing, or on that state's turn in a
 * 15-frame cycle. With the feature off the check always passes, and any exception stops the
 * feature and refreshes anyway, so the game's per-frame refresh remains the fallback.
 */
using HarmonyLib;
using PerformanceTweaks.Configuration;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace PerformanceTweaks.Patches
{
    /// <summary>
    /// Refreshes a food description only while it can be seen, with a slow
    /// fallback for food that is not shown.
    /// </summary>
    [HarmonyPatch(typeof(FoodState), nameof(FoodState.Update))]
    static class FoodDescriptionPatch
    {
        /// <summary>
        /// Length of the fallback cycle: food that is not shown refreshes once per this many
        /// frames.
        /// </summary>
        const int RefreshIntervalFrames = 15;

        static readonly MethodInfo UpdateLookTextMethod =
            AccessTools.Method(typeof(FoodState), "UpdateLookText");
        static readonly System.Action<FoodState> UpdateLookText =
            AccessTools.MethodDelegate<System.Action<FoodState>>(UpdateLookTextMethod);
        static readonly AccessTools.FieldRef<FoodState, ShipItemFood> FoodOf =
            AccessTools.FieldRefAccess<FoodState, ShipItemFood>("food");

        public static void RefreshIfNeeded(FoodState state)
        {
            if (NeedsRefresh(state))
                UpdateLookText(state);
        }

        static bool NeedsRefresh(FoodState state)
        {
            if (!TweakGuard.IsOn(ModConfig.FoodDescriptionsOnDemand))
                return true;

            try
            {
                return IsShown(FoodOf(state)) || IsOnTurn(state);
            }
            catch (System.Exception error)
            {
                TweakGuard.Stop(ModConfig.FoodDescriptionsOnDemand, error);
                return true;
            }
        }

        static bool IsShown(ShipItemFood food)
        {
            return food == null || food.IsLookedAt() || food.held != null;
        }

        static bool IsOnTurn(FoodState state)
        {
            // Instance IDs can be negative; masking the sign bit gives a non-negative offset that
            // staggers states across the cycle. With an offset of 7, the state refreshes on frames
            // 8, 23, 38 and so on.
            int offset = state.GetInstanceID() & 0x7fffffff;
            return (Time.frameCount + offset) % RefreshIntervalFrames == 0;
        }

        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = new List<CodeInstruction>(instructions);
            var refresh = AccessTools.Method(typeof(FoodDescriptionPatch),
                                             nameof(RefreshIfNeeded));
            int replaced = 0;
            foreach (var instruction in code)
            {
                if (instruction.Calls(UpdateLookTextMethod))
                {
                    // Only the operand changes; the FoodState already pushed for the original call
                    // becomes RefreshIfNeeded's single argument.
                    instruction.operand = refresh;
                    replaced++;
                }
            }
            if (replaced == 0)
            {
                Plugin.Log.LogWarning(
                    "Found no description refresh to route in FoodState.Update.");
            }
            return code;
        }
    }
}
