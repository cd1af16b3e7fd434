using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
using HarmonyLib;
using PerformanceTweaks.Runtime;

namespace PerformanceTweaks.Patches
{
	// Routes the game's writes through set-only-if-different guards: an identical value handed
	// back still wakes physics bodies and colliders and re-triggers render and occlusion updates
	[HarmonyPatch]
	internal static class RedundantItemWritesPatch
	{
		static readonly Dictionary<MethodInfo, MethodInfo> GuardBySetter = new Dictionary<MethodInfo, MethodInfo>
		{
			{ Setter(typeof(Transform), nameof(Transform.position)), Guard(nameof(RedundantWriteGuard.SetPosition)) },
			{ Setter(typeof(Transform), nameof(Transform.rotation)), Guard(nameof(RedundantWriteGuard.SetRotation)) },
			{ Setter(typeof(Transform), nameof(Transform.localScale)), Guard(nameof(RedundantWriteGuard.SetLocalScale)) },
			{ Setter(typeof(Collider), nameof(Collider.isTrigger)), Guard(nameof(RedundantWriteGuard.SetIsTrigger)) },
			{ Setter(typeof(Collider), nameof(Collider.enabled)), Guard(nameof(RedundantWriteGuard.SetEnabled)) }
		};

		static IEnumerable<MethodBase> TargetMethods()
		{
			yield return AccessTools.Method(typeof(ItemRigidbody), "FixedUpdate");
			yield return AccessTools.Method(typeof(ItemRigidbody), "LateUpdate");
			yield return AccessTools.Method(typeof(ItemRigidbody), nameof(ItemRigidbody.ToggleCollider));
			yield return AccessTools.Method(typeof(ItemRigidbody), nameof(ItemRigidbody.SetSubcollidersTriggers));
			yield return AccessTools.Method(typeof(ItemRigidbody), nameof(ItemRigidbody.MoveRigidbodyToWalkCol));
			yield return AccessTools.Method(typeof(CrateInventory), "LateUpdate");
		}

		static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase original)
		{
			var instructionList = new List<CodeInstruction>(instructions);
			var rewrittenWrites = 0;

			for (var i = 0; i < instructionList.Count; i++)
			{
				var operand = instructionList[i].operand as MethodInfo;
				if (operand == null || !GuardBySetter.TryGetValue(operand, out var replacement))
					continue;

				instructionList[i].opcode = OpCodes.Call;
				instructionList[i].operand = replacement;
				rewrittenWrites += 1;
			}

			if (rewrittenWrites == 0)
				Plugin.Log.LogWarning($"Found no writes to guard in {original.DeclaringType}.{original.Name}.");

			return instructionList;
		}

		static MethodInfo Setter(System.Type type, string property)
		{
			return AccessTools.PropertySetter(type, property);
		}

		static MethodInfo Guard(string method)
		{
			return AccessTools.Method(typeof(RedundantWriteGuard), method);
		}
	}
}
