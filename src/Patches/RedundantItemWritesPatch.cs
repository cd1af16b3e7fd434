/*
 * Rewrites five ItemRigidbody methods and CrateInventory.LateUpdate so every call to a Transform
 * position, rotation or localScale setter, or a Collider isTrigger or enabled setter, calls the
 * matching RedundantWriteGuard method instead. GuardBySetter maps each setter's MethodInfo to its
 * replacement and is filled once with the class's statics; the transpiler looks each method
 * operand up in it. Calls to other methods keep their IL, and a target with no such call is
 * returned unchanged with a logged warning.
 */
using HarmonyLib;
using PerformanceTweaks.Runtime;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace PerformanceTweaks.Patches
{
    /// <summary>
    /// Keeps one transpiler for the item-collider writes that the game repeats
    /// while cargo items are unchanged, and for crate contents.
    /// </summary>
    [HarmonyPatch]
    static class RedundantItemWritesPatch
    {
        /// <summary>
        /// Each guard must accept the same target and value the setter would take, since they stay
        /// on the stack unchanged.
        /// </summary>
        static readonly Dictionary<MethodInfo, MethodInfo> GuardBySetter =
            new Dictionary<MethodInfo, MethodInfo>
            {
                { Setter(typeof(Transform), nameof(Transform.position)),
                  Guard(nameof(RedundantWriteGuard.SetPosition)) },
                { Setter(typeof(Transform), nameof(Transform.rotation)),
                  Guard(nameof(RedundantWriteGuard.SetRotation)) },
                { Setter(typeof(Transform), nameof(Transform.localScale)),
                  Guard(nameof(RedundantWriteGuard.SetLocalScale)) },
                { Setter(typeof(Collider), nameof(Collider.isTrigger)),
                  Guard(nameof(RedundantWriteGuard.SetIsTrigger)) },
                { Setter(typeof(Collider), nameof(Collider.enabled)),
                  Guard(nameof(RedundantWriteGuard.SetEnabled)) },
            };

        /// <summary>
        /// Harmony applies the single transpiler below to each method yielded here.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(ItemRigidbody),
                                            nameof(ItemRigidbody.FixedUpdate));
            yield return AccessTools.Method(typeof(ItemRigidbody),
                                            nameof(ItemRigidbody.LateUpdate));
            yield return AccessTools.Method(typeof(ItemRigidbody),
                                            nameof(ItemRigidbody.ToggleCollider));
            yield return AccessTools.Method(typeof(ItemRigidbody),
                                            nameof(ItemRigidbody.SetSubcollidersTriggers));
            yield return AccessTools.Method(typeof(ItemRigidbody),
                                            nameof(ItemRigidbody.MoveRigidbodyToWalkCol));
            yield return AccessTools.Method(typeof(CrateInventory),
                                            nameof(CrateInventory.LateUpdate));
        }

        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions,
                                                       MethodBase original)
        {
            var code = new List<CodeInstruction>(instructions);
            int replaced = 0;
            foreach (var instruction in code)
            {
                // Operands of other kinds, such as fields, labels or constants, fail the type test
                // and are left alone.
                if (instruction.operand is MethodInfo method
                    && GuardBySetter.TryGetValue(method, out MethodInfo replacement))
                {
                    // The opcode is forced to call, the instruction for invoking a static method,
                    // in place of the callvirt a property setter call normally uses.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = replacement;
                    replaced++;
                }
            }
            if (replaced == 0)
            {
                Plugin.Log.LogWarning(
                    $"Found no writes to guard in {original.DeclaringType}.{original.Name}.");
            }
            return code;
        }
        static MethodInfo Setter(System.Type type, string property)
        {
            return AccessTools.PropertySetter(type, property);
        }

        /// <summary>
        /// Looks the replacement up by name on RedundantWriteGuard.
        /// </summary>
        static MethodInfo Guard(string method)
        {
            return AccessTools.Method(typeof(RedundantWriteGuard), method);
        }
    }
}
