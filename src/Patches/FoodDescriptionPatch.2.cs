using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using PerformanceTweaks.Runtime;
using UnityEngine;

namespace PerformanceTweaks.Patches
{
	// A food's description and remaining durability can only be seen while it is at
	// hand, so their text is rebuilt every frame only then and otherwise now and again
	[HarmonyPatch(typeof(FoodState), "Update")]
	internal static class FoodDescriptionPatch
	{
		const int RefreshIntervalFrames = 15;

		static readonly MethodInfo UpdateLookTextMethod =
			AccessTools.Method(typeof(FoodState), "UpdateLookText");
		static readonly System.Action<FoodState> UpdateLookText =
			AccessTools.MethodDelegate<System.Action<FoodState>>(UpdateLookTextMethod);
		static readonly AccessTools.FieldRef<FoodState, ShipItemFood> FoodOf =
			AccessTools.FieldRefAccess<FoodState, ShipItemFood>("food");

		public static void RefreshIfNeeded(FoodState state)
		{
			if (!PerformanceTweaks.Configuration.ModConfig.FoodDescriptionsOnDemand.Value
				|| IsShown(FoodOf(state)) || IsOnTurn(state))
				UpdateLookText(state);
		}

		static bool IsShown(ShipItemFood food)
		{
			return food == null || food.IsLookedAt() || food.held;
		}

		// Each food gets its own turn, staggered by object and frame
		static bool IsOnTurn(FoodState state)
		{
			var offset = state.GetInstanceID() & int.MaxValue;
			return (Time.frameCount + offset) % RefreshIntervalFrames == 0;
		}

		static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
		{
			var instructionList = new List<CodeInstruction>(instructions);
			var replacement = AccessTools.Method(typeof(FoodDescriptionPatch), nameof(RefreshIfNeeded));
			var rewrittenCalls = 0;

			foreach (var instruction in instructionList)
			{
				if (instruction.Calls(UpdateLookTextMethod))
				{
					instruction.operand = replacement;
					rewrittenCalls++;
				}
			}

			if (rewrittenCalls == 0)
				Plugin.Log.LogWarning("Found no description refresh to route in FoodState.Update.");
			return instructionList;
		}
	}
}
