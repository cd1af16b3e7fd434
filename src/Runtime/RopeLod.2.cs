using System;
using System.Collections.Generic;
using HarmonyLib;
using PerformanceTweaks.Configuration;
using UnityEngine;

namespace PerformanceTweaks.Runtime
{
    /// <summary>
    /// Replaces the per-frame rope update: out-of-range ropes are hidden, distant ones drawn as a
    /// line, near ones as cloth rebuilt only when their shape key changes.
    /// </summary>
    internal static class RopeLod
    {
        private static readonly Action<RopeEffect> UpdateAttachments = RopeMethod("UpdateAttachments");
        private static readonly Action<RopeEffect> ApplyLimits = RopeMethod("ApplyLimits");
        private static readonly Action<RopeEffect> UpdateTension = RopeMethod("UpdateTension");
        private static readonly Action<RopeEffect> DisplayRope = RopeMethod("DisplayRope");
        private static readonly Action<RopeEffect> CheckDistance = RopeMethod("CheckDistance");
        private static readonly Dictionary<RopeEffect, RopeState> states = new Dictionary<RopeEffect, RopeState>();

        private const float MinRangeCheckInterval = 5f;
        private const float MaxRangeCheckInterval = 8f;
        private const float FlatRopeDeadZone = 1f;

        private static Vector3 cameraPosition;
        private static int cameraFrame = -1;

        private static bool IsAnySettingOn => ModConfig.SkipUnchangedRopes.Value || ModConfig.SimplifyDistantRopes.Value != DistantRopeSimplification.Off;

        public static bool TryUpdate(RopeEffect rope, LineRenderer line, ClothRope cloth, ref float rangeCheckTimer, ref bool isOutOfRange)
        {
            // Returning false leaves the game's own update to run for this rope.
            if (!IsAnySettingOn || !Settings.clothRopes || cloth == null || rope.attachment == null
                || GameState.shipyardUpdatingOrder || Refs.observerMirror == null)
            {
                return false;
            }
            RunRangeCheck(rope, ref rangeCheckTimer);
            var state = StateOf(rope, cloth);

            if (isOutOfRange)
            {
                Hide(line, cloth, state);
            }
            else if (WantsFlatRope(rope, state))
            {
                DrawFlat(rope, line, cloth, state);
            }
            else
            {
                Draw3D(rope, line, cloth, state);
            }
            return true;
        }

        public static void RebuildAll()
        {
            foreach (var state in states.Values)
            {
                state.NeedsRebuild = true;
            }
        }

        public static void Forget(RopeEffect rope)
        {
            states.Remove(rope);
        }

        private static Action<RopeEffect> RopeMethod(string name)
        {
            var method = AccessTools.Method(typeof(RopeEffect), name);
            return AccessTools.MethodDelegate<Action<RopeEffect>>(method);
        }

        private static void RunRangeCheck(RopeEffect rope, ref float rangeCheckTimer)
        {
            if (rangeCheckTimer <= 0f)
            {
                CheckDistance(rope);
                // Random interval of 5 to 8 seconds spreads distance checks across frames instead
                // of all ropes checking together.
                rangeCheckTimer = UnityEngine.Random.Range(MinRangeCheckInterval, MaxRangeCheckInterval);
            }
            rangeCheckTimer -= Time.deltaTime;
        }

        private static RopeState StateOf(RopeEffect rope, ClothRope cloth)
        {
            RopeState state;
            // A new cloth on the same rope invalidates its cached state.
            if (!states.TryGetValue(rope, out state) || state.Cloth != cloth)
            {
                state = new RopeState(cloth, rope.GetComponent<PickupableBoatMooringRope>());
                states[rope] = state;
            }
            return state;
        }

        private static void Hide(LineRenderer line, ClothRope cloth, RopeState state)
        {
            if (line.enabled)
            {
                line.enabled = false;
            }
            if (cloth.gameObject.activeSelf)
            {
                cloth.gameObject.SetActive(false);
            }
            state.NeedsRebuild = true;
        }

        private static bool WantsFlatRope(RopeEffect rope, RopeState state)
        {
            var onset = FlatRopeDistance(ModConfig.SimplifyDistantRopes.Value);
            if (state.IsFlat)
            {
                // Hysteresis: a flat rope returns to 3D only 1 unit inside the onset, so ropes at
                // the boundary do not flicker.
                onset -= FlatRopeDeadZone;
            }
            state.IsFlat = DistanceFromViewer(rope) > onset;
            return state.IsFlat;
        }

        private static float FlatRopeDistance(DistantRopeSimplification simplification)
        {
            switch (simplification)
            {
                case DistantRopeSimplification.Quality: return 50f;
                case DistantRopeSimplification.Default: return 30f;
                case DistantRopeSimplification.Performance: return 15f;
                // Off never switches to a flat rope.
                default: return float.PositiveInfinity;
            }
        }

        private static float DistanceFromViewer(RopeEffect rope)
        {
            var ropeEnd = rope.transform.position;
            var fromEndToAttachment = rope.attachment.position - ropeEnd;
            // Distance is to the closest point on the straight segment between rope end and
            // attachment, clamped to the segment ends.
            var viewer = ViewerPosition();
            var lengthSquared = fromEndToAttachment.sqrMagnitude;
            // A zero-length rope measures from its end to avoid dividing by zero.
            var along = lengthSquared > 0f
                ? Mathf.Clamp01(Vector3.Dot(viewer - ropeEnd, fromEndToAttachment) / lengthSquared)
                : 0f;
            return Vector3.Distance(viewer, ropeEnd + fromEndToAttachment * along);
        }

        private static Vector3 ViewerPosition()
        {
            if (ModConfig.RopeDistanceMeasuredFrom.Value == RopeDistanceOrigin.Player)
            {
                return Refs.observerMirror.transform.position;
            }
            // Camera.main is looked up once per frame and cached for all ropes.
            if (cameraFrame != Time.frameCount)
            {
                var camera = Camera.main;
                // Falls back to the player when no main camera exists.
                cameraPosition = camera != null ? camera.transform.position : Refs.observerMirror.transform.position;
                cameraFrame = Time.frameCount;
            }
            return cameraPosition;
        }

        private static void DrawFlat(RopeEffect rope, LineRenderer line, ClothRope cloth, RopeState state)
        {
            if (!line.enabled)
            {
                line.enabled = true;
            }
            if (cloth.gameObject.activeSelf)
            {
                cloth.gameObject.SetActive(false);
            }
            RunGameRopeSteps(rope);
            // Forces a full rebuild when the rope switches back to 3D.
            state.NeedsRebuild = true;
        }

        private static void Draw3D(RopeEffect rope, LineRenderer line, ClothRope cloth, RopeState state)
        {
            if (line.enabled)
            {
                line.enabled = false;
            }
            if (!cloth.gameObject.activeSelf)
            {
                cloth.gameObject.SetActive(true);
                state.NeedsRebuild = true;
            }

            var skipUnchanged = ModConfig.SkipUnchangedRopes.Value;
            // Stowed is only tested when skipping, since it only chooses the shortcut builder.
            var stowed = skipUnchanged && IsStowed(state.MooringLine);
            var key = skipUnchanged ? RopeShapeKey.Capture(rope, stowed) : default(RopeShapeKey);

            // Unchanged shape: keep the last mesh but restore end rotations, which the skipped
            // game steps would otherwise have left as they were.
            if (skipUnchanged && !state.NeedsRebuild && key.Matches(state.Key))
            {
                KeepEndRotations(rope, state);
                return;
            }

            if (stowed)
            {
                UprightRope.Build(rope, state.MooringLine.GetBoatRigidbody().transform.up);
            }
            else
            {
                RunGameRopeSteps(rope);
            }
            cloth.UpdateRope();
            // Cache only after a successful build, so a throw leaves NeedsRebuild set.
            state.Remember(rope, key);
        }

        private static bool IsStowed(PickupableBoatMooringRope line)
        {
            return line != null && !line.held && !line.IsMoored() && line.IsAtInitialPos();
        }

        private static void RunGameRopeSteps(RopeEffect rope)
        {
            // Order follows the game's update: attachments, limits, tension, then display.
            UpdateAttachments(rope);
            ApplyLimits(rope);
            UpdateTension(rope);
            DisplayRope(rope);
        }

        private static void KeepEndRotations(RopeEffect rope, RopeState state)
        {
            if (rope.transform.localRotation != state.RopeEndRotation)
            {
                rope.transform.localRotation = state.RopeEndRotation;
            }
            if (rope.attachment.localRotation != state.AttachmentRotation)
            {
                rope.attachment.localRotation = state.AttachmentRotation;
            }
        }

        private sealed class RopeState
        {
            public readonly ClothRope Cloth;
            public readonly PickupableBoatMooringRope MooringLine;
            public RopeShapeKey Key;
            public Quaternion RopeEndRotation;
            public Quaternion AttachmentRotation;
            public bool IsFlat;
            public bool NeedsRebuild = true;

            public RopeState(ClothRope cloth, PickupableBoatMooringRope mooringLine)
            {
                Cloth = cloth;
                MooringLine = mooringLine;
            }

            public void Remember(RopeEffect rope, RopeShapeKey key)
            {
                Key = key;
                RopeEndRotation = rope.transform.localRotation;
                AttachmentRotation = rope.attachment.localRotation;
                NeedsRebuild = false;
            }
        }
    }
}
