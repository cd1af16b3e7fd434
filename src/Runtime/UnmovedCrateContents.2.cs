using System.Collections.Generic;
using UnityEngine;

namespace PerformanceTweaks.Runtime
{
	/// Puts the crate inventory's items back in place only when the inventory moved
	/// or its contents changed; between those points they already sit correctly.
	internal static class UnmovedCrateContents
	{
		const float PositionTolerance = 0.0001f;
		const float MinRotationDot = 0.9999999f;
		const int PruneEveryChecks = 4096;

		static readonly Dictionary<CrateInventory, CratePose> lastPoseByCrate = new Dictionary<CrateInventory, CratePose>();
		static readonly List<CrateInventory> destroyedCrates = new List<CrateInventory>();
		static int checksSincePrune;

		struct CratePose
		{
			Transform parent;
			Vector3 localPosition;
			Quaternion localRotation;
			int contentsHash;

			public static bool TryCapture(CrateInventory crate, out CratePose pose)
			{
				var transform = crate.transform;
				pose = new CratePose
				{
					parent = transform.parent,
					localPosition = transform.localPosition,
					localRotation = transform.localRotation,
					contentsHash = crate.containedItems.Count
				};

				foreach (var item in crate.containedItems)
				{
					// Loose item that does not sit beside the crate
					if (item == null || item.transform.parent != pose.parent)
						return false;
					unchecked { pose.contentsHash = pose.contentsHash * 31 + item.GetInstanceID(); }
				}
				return true;
			}

			public bool Matches(CratePose other)
			{
				return parent == other.parent
					&& contentsHash == other.contentsHash
					&& (localPosition - other.localPosition).sqrMagnitude < PositionTolerance * PositionTolerance
					&& Mathf.Abs(Quaternion.Dot(localRotation, other.localRotation)) >= MinRotationDot;
			}
		}

		/// Whether the caller's position sync can skip this inventory entirely
		/// while it remembers having been at rest like this.
		public static bool CanSkip(CrateInventory crate)
		{
			if (!PerformanceTweaks.Configuration.ModConfig.SkipUnmovedCrateContents.Value)
				return false;

			PruneDestroyedCratesNowAndThen();
			if (IsOpenInUi(crate) || !CratePose.TryCapture(crate, out var pose))
			{
				lastPoseByCrate.Remove(crate);
				return false;
			}

			var unchanged = lastPoseByCrate.TryGetValue(crate, out var lastPose) && lastPose.Matches(pose);
			lastPoseByCrate[crate] = pose;
			return unchanged;
		}

		static void PruneDestroyedCratesNowAndThen()
		{
			if (++checksSincePrune < PruneEveryChecks)
				return;
			checksSincePrune = 0;

			foreach (var crate in lastPoseByCrate.Keys)
			{
				if (crate == null)
					destroyedCrates.Add(crate);
			}
			foreach (var crate in destroyedCrates)
				lastPoseByCrate.Remove(crate);
			destroyedCrates.Clear();
		}

		static bool IsOpenInUi(CrateInventory crate)
		{
			var ui = CrateInventoryUI.instance;
			return ui != null && ui.showingUI && ui.currentCrate == crate;
		}
	}
}
