using System;
using System.Collections.Generic;
using HarmonyLib;
using PerformanceTweaks.Configuration;
using UnityEngine;

namespace PerformanceTweaks.Runtime;

/// <summary>
/// Who is watching, and what the ropes are asking - shared by both of the rope tweaks rather than
/// repeated in each.
/// </summary>
internal static class RopeLod
{
    /// How long a rope may go between asking the game whether it has gone out of range.
    private const float MinRangeCheckInterval = 5f;
    /// <summary>
    /// Each rope picks a fresh interval between 5 and 8 seconds.
    /// </summary>
    private const float MaxRangeCheckInterval = 8f;

    /// How much closer a flat rope must come before it is drawn in 3D again, so a rope at the
    /// limit does not switch back and forth.
    private const float FlatRopeDeadZone = 1f;

    // Camera position, read once a frame.
    private static Vector3 cameraPosition;

    private static readonly Action<RopeEffect> UpdateAttachments = RopeMethod("UpdateAttachments");
    private static readonly Action<RopeEffect> ApplyLimits = RopeMethod("ApplyLimits");
    private static readonly Action<RopeEffect> UpdateTension = RopeMethod("UpdateTension");
    private static readonly Action<RopeEffect> DisplayRope = RopeMethod("DisplayRope");
    private static readonly Action<RopeEffect> CheckDistance = RopeMethod("CheckDistance");

    private static readonly Dictionary<RopeEffect, RopeState> states = new();
    private static int cameraFrame = -1;

    /// <summary>
    /// With both rope settings off, every rope goes back to the game's own update.
    /// </summary>
    private static bool IsAnySettingOn =>
        ModConfig.SkipUnchangedRopes.Value ||
        ModConfig.SimplifyDistantRopes.Value != DistantRopeSimplification.Off;

    /// <summary>
    /// Update a rope in place of the game. Returns false when the game should update it itself.
    /// </summary>
    public static bool TryUpdate(
        RopeEffect rope,
        LineRenderer line,
        ClothRope cloth,
        ref float rangeCheckTimer,
        ref bool isOutOfRange)
    {
        // In any of these cases the game updates the rope itself, and RopeLod's remembered state
        // is left untouched.
        if (!IsAnySettingOn ||
            !Settings.clothRopes ||
            cloth == null ||
            rope.attachment == null ||
            GameState.shipyardUpdatingOrder ||
            Refs.observerMirror == null)
        {
            return false;
        }

        RunRangeCheck(rope, ref rangeCheckTimer);

        // A new state is made if the rope's cloth has been swapped, so a key taken from the old
        // cloth is never compared.
        var state = StateOf(rope, cloth);

        // Being out of range wins over distance, so a rope out of range is hidden even if it would
        // otherwise be drawn flat.
        if (isOutOfRange)
            Hide(line, cloth, state);
        else if (WantsFlatRope(rope, state))
            DrawFlat(rope, line, cloth, state);
        else
            Draw3D(rope, line, cloth, state);

        return true;
    }

    /// <summary>
    /// Rebuild every rope on the next frame it is drawn. Called when a setting changes.
    /// </summary>
    public static void RebuildAll()
    {
        foreach (var state in states.Values)
            state.NeedsRebuild = true;
    }

    /// <summary>Call when a rope is destroyed, so its remembered state goes with it.</summary>
    public static void Forget(RopeEffect rope) => states.Remove(rope);

    private static Action<RopeEffect> RopeMethod(string name)
    {
        return AccessTools.MethodDelegate<Action<RopeEffect>>(
            AccessTools.Method(typeof(RopeEffect), name));
    }

    /// <summary>
    /// Let the game check whether the rope is out of range, at a random interval per rope so
    /// that the checks do not all land on the same frame.
    /// </summary>
    private static void RunRangeCheck(RopeEffect rope, ref float rangeCheckTimer)
    {
        if (rangeCheckTimer <= 0f)
        {
            CheckDistance(rope);

            // For example, a timer set to 6.3 s next runs the game's range check about 6.3 s
            // later.
            rangeCheckTimer = UnityEngine.Random.Range(MinRangeCheckInterval, MaxRangeCheckInterval);
        }

        // Counts down on every call, including the one that has just reset it.
        rangeCheckTimer -= Time.deltaTime;
    }

    private static RopeState StateOf(RopeEffect rope, ClothRope cloth)
    {
        // Cloth is kept in the state so that a swapped cloth can be detected here.
        if (!states.TryGetValue(rope, out var state) || state.Cloth != cloth)
        {
            state = new(cloth, rope.GetComponent<PickupableBoatMooringRope>());
            states[rope] = state;
        }

        return state;
    }

    /// <summary>
    /// Hide both the flat line and the 3D rope while the rope is out of range, and rebuild it
    /// when it is drawn again.
    /// </summary>
    private static void Hide(LineRenderer line, ClothRope cloth, RopeState state)
    {
        if (line.enabled) line.enabled = false;
        if (cloth.gameObject.activeSelf) cloth.gameObject.SetActive(false);

        // The 3D rope was not kept up while hidden, so it is rebuilt when it is next drawn.
        state.NeedsRebuild = true;
    }

    private static bool WantsFlatRope(RopeEffect rope, RopeState state)
    {
        float limit = FlatRopeDistance(ModConfig.SimplifyDistantRopes.Value);
        // With Default at 30 m, a rope goes flat beyond 30 m and returns to 3D only inside 29 m.
        if (state.IsFlat)
            limit -= FlatRopeDeadZone;

        state.IsFlat = DistanceFromViewer(rope) > limit;
        return state.IsFlat;
    }

    /// <summary>
    /// Off maps to infinity, so no distance is ever greater and no rope is drawn flat.
    /// </summary>
    private static float FlatRopeDistance(DistantRopeSimplification simplification) =>
        simplification switch
        {
            DistantRopeSimplification.Quality => 50f,
            DistantRopeSimplification.Default => 30f,
            DistantRopeSimplification.Performance => 15f,
            _ => float.PositiveInfinity,
        };

    /// <summary>Distance from the viewer to the nearest point of the rope's straight span.</summary>
    private static float DistanceFromViewer(RopeEffect rope)
    {
        Vector3 start = rope.transform.position;
        Vector3 span = rope.attachment.position - start;
        Vector3 viewer = ViewerPosition();

        float lengthSquared = span.sqrMagnitude;
        // Projects the viewer onto the span, clamped to its ends. A zero-length span uses the
        // start point. For a start at (0,0,0), an attachment at (10,0,0) and a viewer at (4,3,0),
        // along is 0.4 and the distance is 3.
        float along = lengthSquared > 0f
            ? Mathf.Clamp01(Vector3.Dot(viewer - start, span) / lengthSquared)
            : 0f;

        return Vector3.Distance(viewer, start + span * along);
    }

    private static Vector3 ViewerPosition()
    {
        if (ModConfig.RopeDistanceMeasuredFrom.Value == RopeDistanceOrigin.Player)
            return Refs.observerMirror.transform.position;

        // The camera is looked up once a frame for all ropes. Without a main camera, the player's
        // position is used instead.
        if (cameraFrame != Time.frameCount)
        {
            Camera camera = Camera.main;
            cameraPosition = camera != null
                ? camera.transform.position
                : Refs.observerMirror.transform.position;
            cameraFrame = Time.frameCount;
        }

        return cameraPosition;
    }

    /// <summary>
    /// Draw the rope as the game's flat line, with the 3D rope switched off.
    /// </summary>
    private static void DrawFlat(
        RopeEffect rope, LineRenderer line, ClothRope cloth, RopeState state)
    {
        if (!line.enabled) line.enabled = true;
        // The 3D rope is switched off while the flat line stands in for it.
        if (cloth.gameObject.activeSelf) cloth.gameObject.SetActive(false);

        RunGameRopeSteps(rope);

        // The 3D rope was not kept up, so it is rebuilt when it is drawn again.
        state.NeedsRebuild = true;
    }

    private static void Draw3D(
        RopeEffect rope, LineRenderer line, ClothRope cloth, RopeState state)
    {
        if (line.enabled) line.enabled = false;
        if (!cloth.gameObject.activeSelf)
        {
            cloth.gameObject.SetActive(true);

            // The remembered key says nothing about a cloth that has just been switched on.
            state.NeedsRebuild = true;
        }

        // The key is captured only while skipping is on; otherwise a default key is stored and
        // never relied on.
        bool skipping = ModConfig.SkipUnchangedRopes.Value;
        bool stowed = skipping && IsStowed(state.MooringLine);
        var key = skipping ? RopeShapeKey.Capture(rope, stowed) : default;

        // NeedsRebuild forces a rebuild even when the key matches.
        if (skipping && !state.NeedsRebuild && key.Matches(state.Key))
        {
            KeepEndRotations(rope, state);
            return;
        }

        // A stowed line bypasses the game's steps and is built directly.
        if (stowed)
        {
            // A stowed line hangs upright, along the boat's up direction.
            UprightRope.Build(rope, state.MooringLine.GetBoatRigidbody().transform.up);
        }
        else
        {
            RunGameRopeSteps(rope);
        }
        // The cloth is refreshed after either way of building the rope.
        cloth.UpdateRope();

        state.Remember(rope, key);
    }

    /// <summary>
    /// True when the mooring line is not held, not moored, and sitting back where it started.
    /// </summary>
    private static bool IsStowed(PickupableBoatMooringRope line) =>
        line != null &&
        !line.held &&
        !line.IsMoored() &&
        line.IsAtInitialPos();

    /// <summary>
    /// The game's own rope steps: UpdateAttachments, then ApplyLimits, then UpdateTension,
    /// then DisplayRope.
    /// </summary>
    private static void RunGameRopeSteps(RopeEffect rope)
    {
        UpdateAttachments(rope);
        ApplyLimits(rope);
        UpdateTension(rope);
        DisplayRope(rope);
    }

    private static void KeepEndRotations(RopeEffect rope, RopeState state)
    {
        // The shape has not changed, so only the remembered end rotations are put back.
        if (rope.transform.localRotation != state.RopeEndRotation)
            rope.transform.localRotation = state.RopeEndRotation;
        if (rope.attachment.localRotation != state.AttachmentRotation)
            rope.attachment.localRotation = state.AttachmentRotation;
    }

    /// <summary>
    /// One rope's last-drawn shape key and end rotations, kept until the rope needs rebuilding.
    /// </summary>
    private sealed class RopeState
    {
        public readonly ClothRope Cloth;
        public readonly PickupableBoatMooringRope MooringLine;
        public RopeShapeKey Key;
        public Quaternion RopeEndRotation;
        public Quaternion AttachmentRotation;
        public bool IsFlat;
        /// <summary>
        /// Starts true, so a rope's first 3D draw always builds it.
        /// </summary>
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
