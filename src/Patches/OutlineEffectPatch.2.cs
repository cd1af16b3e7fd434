using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PerformanceTweaks.Patches
{
	[HarmonyPatch(typeof(cakeslice.OutlineEffect), "OnPreRender")]
	internal static class OutlineEffectPatch
	{
		static readonly AccessTools.FieldRef<cakeslice.LinkedSet<cakeslice.Outline>, LinkedList<cakeslice.Outline>> OutlineList =
			AccessTools.FieldRefAccess<cakeslice.LinkedSet<cakeslice.Outline>, LinkedList<cakeslice.Outline>>("list");
		static readonly HashSet<cakeslice.OutlineEffect> clearedWhileIdle = new HashSet<cakeslice.OutlineEffect>();

		public static void Forget()
		{
			clearedWhileIdle.Clear();
		}

		// An outline camera only draws outlines, so with none registered the render would be an empty frame
		static bool Prefix(cakeslice.OutlineEffect __instance, cakeslice.LinkedSet<cakeslice.Outline> ___outlines)
		{
			if (!PerformanceTweaks.Configuration.ModConfig.OutlineCamerasOnDemand.Value
				|| ___outlines == null || OutlineList(___outlines).Count > 0)
			{
				clearedWhileIdle.Remove(__instance);
				return true;
			}

			// Still runs once more after emptying, so the last drawn outlines are cleared
			return clearedWhileIdle.Add(__instance);
		}
	}
}
