/*
 * Decides per call whether a crate's pose and contents equal the ones seen on the previous call,
 * and records the new sample either way. A crate shown in the crate UI, or holding a null item or
 * one parented elsewhere, loses its sample and is not skippable. A skip therefore needs two
 * consecutive matching samples, and slow drift is judged frame to frame, not against the first
 * sample. Destroyed crates are pruned from the table every 4096 calls.
 */
using PerformanceTweaks.Configuration;
using System.Collections.Generic;
using UnityEngine;

namespace PerformanceTweaks.Runtime
{
    /// <summary>
    /// Crates do not run MoveSim or MoveSimShelf-style movement.
    /// </summary>
    static class UnmovedCrateContents
    {
        struct CratePose
        {
            Transform parent;
            Vector3 localPosition;
            Quaternion localRotation;
            int contentsHash;

            public static bool TryCapture(CrateInventory crate, out CratePose pose)
            {
                var crateTransform = crate.transform;
                pose = new CratePose
                {
                    parent = crateTransform.parent,
                    localPosition = crateTransform.localPosition,
                    localRotation = crateTransform.localRotation,
                    contentsHash = crate.containedItems.Count
                };

                foreach (var item in crate.containedItems)
                {
                    if (item == null || item.transform.parent != pose.parent)
                        return false;
                    // The hash starts at the item count and folds in each instance ID in order;
                    // IDs 5 and 9 give 2 × 31 + 5 = 67, then 67 × 31 + 9 = 2086.
                    pose.contentsHash = pose.contentsHash * 31
                                        + item.GetInstanceID();
                }
                return true;
            }

            public bool Matches(CratePose other)
            {
                // The absolute dot treats q and −q as the same rotation; 0.9999999 allows roughly
                // 0.05 degrees of turn.
                const float minRotationDot = 0.9999999f;

                return parent == other.parent
                       && contentsHash == other.contentsHash
                       && (localPosition - other.localPosition).sqrMagnitude
                           < PositionTolerance * PositionTolerance
                       && Mathf.Abs(Quaternion.Dot(localRotation,
                           other.localRotation)) >= minRotationDot;
            }
        }

        const float PositionTolerance = 0.0001f;
        const int PruneEveryChecks = 4096;

        static readonly Dictionary<CrateInventory, CratePose> lastPoseByCrate =
            new Dictionary<CrateInventory, CratePose>();
        static readonly List<CrateInventory> destroyedCrates = new List<CrateInventory>();
        static int checksSincePrune;

        public static bool CanSkip(CrateInventory crate)
        {
            if (!ModConfig.SkipUnmovedCrateContents.Value) return false;

            PruneDestroyedCratesNowAndThen();

            if (IsOpenInUi(crate) || !CratePose.TryCapture(crate, out CratePose pose))
            {
                lastPoseByCrate.Remove(crate);
                return false;
            }
            bool hasSameSampledPose =
                lastPoseByCrate.TryGetValue(crate, out CratePose previousPose)
                && previousPose.Matches(pose);
            lastPoseByCrate[crate] = pose;
            return hasSameSampledPose;
        }

        static void PruneDestroyedCratesNowAndThen()
        {
            if (++checksSincePrune < PruneEveryChecks) return;
            checksSincePrune = 0;

            // Destroyed keys are gathered first because removing from a dictionary while
            // enumerating its keys would throw.
            foreach (var crate in lastPoseByCrate.Keys)
            {
                if (crate == null) destroyedCrates.Add(crate);
            }
            foreach (var crate in destroyedCrates)
                lastPoseByCrate.Remove(crate);
            destroyedCrates.Clear();
        }

        static bool IsOpenInUi(CrateInventory crate)
        {
            var crateUi = CrateInventoryUI.instance;
            // ReferenceEquals compares identity without Unity's overloaded equality.
            return crateUi != null && crateUi.showingUI
                   && ReferenceEquals(crateUi.currentCrate, crate);
        }
    }
}
