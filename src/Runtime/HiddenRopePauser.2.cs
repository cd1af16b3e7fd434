using System.Collections.Generic;
using HarmonyLib;
using PerformanceTweaks.Configuration;
using UnityEngine;

namespace PerformanceTweaks.Runtime
{
    /// <summary>
    /// Disables hidden 3D ropes, re-enabling each for one frame in every RefreshInterval frames so
    /// its shape does not go stale.
    /// </summary>
    internal static class HiddenRopePauser
    {
        private const int RefreshInterval = 20;
        private const int PruneEveryRegistrations = 256;

        private static readonly AccessTools.FieldRef<RopeEffect, ClothRope> ClothOf =
            AccessTools.FieldRefAccess<RopeEffect, ClothRope>("clothRope");
        private static readonly AccessTools.FieldRef<RopeEffect, bool> IsOutOfRange =
            AccessTools.FieldRefAccess<RopeEffect, bool>("outOfRange");

        private static readonly List<PausableRope> ropes = new List<PausableRope>();
        private static bool hasPausedRopes;

        public static void Register(RopeEffect rope)
        {
            ropes.Add(new PausableRope(rope));
            // Destroyed ropes are pruned every 256 registrations so the list cannot grow unbounded
            // while Update is skipped.
            if (ropes.Count % PruneEveryRegistrations == 0)
            {
                ropes.RemoveAll(IsDestroyed);
            }
        }

        public static void Update()
        {
            var shouldPause = ModConfig.PauseHiddenRopes.Value;
            // When the setting is off and nothing is paused there is nothing to restore, so the
            // scan is skipped.
            if (!shouldPause && !hasPausedRopes)
            {
                return;
            }

            // Recomputed below; a pass with the setting off re-enables every rope and then leaves
            // this false.
            hasPausedRopes = false;

            // Walks backwards so RemoveAt does not skip the next entry.
            for (var i = ropes.Count - 1; i >= 0; i--)
            {
                var entry = ropes[i];
                var rope = entry.Rope;
                if (rope == null)
                {
                    ropes.RemoveAt(i);
                    continue;
                }

                var shouldUpdate = !shouldPause || NeedsUpdate(entry);
                if (rope.enabled != shouldUpdate)
                {
                    rope.enabled = shouldUpdate;
                }

                if (!shouldUpdate)
                {
                    hasPausedRopes = true;
                }
            }
        }

        private static bool NeedsUpdate(PausableRope entry)
        {
            var rope = entry.Rope;

            // Any rope that is unattached, out of range or visible resets its counter and runs
            // every frame.
            if (rope.attachment == null || IsOutOfRange(rope) || !IsHidden3DRope(rope))
            {
                entry.HiddenFrames = 0;
                return true;
            }

            entry.HiddenFrames++;
            // With 20, a hidden rope runs on its 20th, 40th, ... hidden frame.
            return entry.HiddenFrames % RefreshInterval == 0;
        }

        private static bool IsHidden3DRope(RopeEffect rope)
        {
            var cloth = ClothOf(rope);
            // Only an active cloth whose skinned mesh no renderer currently sees counts as hidden.
            return cloth != null && cloth.skinned != null
                && cloth.gameObject.activeSelf && !cloth.skinned.isVisible;
        }

        private static readonly System.Predicate<PausableRope> IsDestroyed = entry => entry.Rope == null;

        private sealed class PausableRope
        {
            public readonly RopeEffect Rope;
            public int HiddenFrames;

            public PausableRope(RopeEffect rope)
            {
                Rope = rope;
            }
        }
    }
}
