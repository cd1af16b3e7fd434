using System;
using System.Collections.Generic;
using HarmonyLib;
using PerformanceTweaks.Configuration;
using UnityEngine;

namespace PerformanceTweaks.Runtime;

/// <summary>
/// Pauses rope controllers while the 3D rope they drive is not visible.
///
/// A hidden rope is kept disabled and let through on one frame in every
/// <see cref="RefreshInterval"/>, so it still keeps up now and then.
/// </summary>
internal static class HiddenRopePauser
{
    /// <summary>
    /// At 60 frames a second, a hidden rope runs three times a second.
    /// </summary>
    private const int RefreshInterval = 20;
    private const int PruneEveryRegistrations = 256;

    private static readonly AccessTools.FieldRef<RopeEffect, ClothRope> ClothOf =
        AccessTools.FieldRefAccess<RopeEffect, ClothRope>("clothRope");

    private static readonly AccessTools.FieldRef<RopeEffect, bool> IsOutOfRange =
        AccessTools.FieldRefAccess<RopeEffect, bool>("outOfRange");

    private static readonly Predicate<PausableRope> IsDestroyed =
        entry => entry.Rope == null;

    private static readonly List<PausableRope> ropes = new();
    private static bool hasPausedRopes;

    /// <summary>
    /// Start tracking a rope. Destroyed ropes are pruned from the list every
    /// <see cref="PruneEveryRegistrations"/> registrations.
    /// </summary>
    public static void Register(RopeEffect rope)
    {
        ropes.Add(new PausableRope(rope));

        // Pruning happens when the count reaches 256, 512 and so on.
        if (ropes.Count % PruneEveryRegistrations == 0)
            ropes.RemoveAll(IsDestroyed);
    }

    /// <summary>
    /// Work out which ropes to leave running this frame. While the setting is
    /// off, paused ropes are switched back on; once none are paused, nothing is
    /// done at all.
    /// </summary>
    public static void Update()
    {
        bool tweakEnabled = ModConfig.PauseHiddenRopes.Value;
        // Once the setting is off and every rope has been resumed, the loop is skipped entirely.
        if (!tweakEnabled && !hasPausedRopes) return;

        // Cleared here and set again below by any rope left paused this frame.
        hasPausedRopes = false;

        // Walks backwards so that RemoveAt does not skip an entry.
        for (int i = ropes.Count - 1; i >= 0; i--)
        {
            var entry = ropes[i];
            var rope = entry.Rope;

            // Drop ropes that have been destroyed.
            if (rope == null)
            {
                ropes.RemoveAt(i);
                continue;
            }

            // With the setting off, every rope is made active, which resumes any that are paused.
            bool shouldBeActive = !tweakEnabled || NeedsUpdate(entry);
            // Written only on change, to avoid a redundant enabled write each frame.
            if (rope.enabled != shouldBeActive) rope.enabled = shouldBeActive;
            if (!shouldBeActive) hasPausedRopes = true;
        }
    }

    /// Switch every paused rope back on. Called when the tweak stops, which is
    /// the only time they would otherwise be left asleep.
    public static void ResumeAll()
    {
        foreach (var entry in ropes)
        {
            if (entry.Rope != null && !entry.Rope.enabled)
                entry.Rope.enabled = true;
        }

        hasPausedRopes = false;
    }

    private static bool NeedsUpdate(PausableRope entry)
    {
        var rope = entry.Rope;

        // Keep running while the rope has no attachment, is out of range, or
        // its 3D rope is not hidden.
        if (rope.attachment == null || IsOutOfRange(rope) || !IsHidden3DRope(rope))
        {
            // Resetting the count means a rope that hides again waits a full interval before it is
            // let through.
            entry.HiddenFrames = 0;
            return true;
        }

        entry.HiddenFrames++;
        // Lets the rope through on hidden frames 20, 40, 60 and so on.
        return entry.HiddenFrames % RefreshInterval == 0;
    }

    private static bool IsHidden3DRope(RopeEffect rope)
    {
        var cloth = ClothOf(rope);
        // A cloth that is switched off counts as not hidden, so its rope keeps running.
        // Renderer.isVisible is true if any camera sees the rope.
        if (cloth == null || cloth.skinned == null ||
            !cloth.gameObject.activeSelf || cloth.skinned.isVisible)
        {
            return false;
        }

        return true;
    }

    private sealed class PausableRope
    {
        public readonly RopeEffect Rope;
        public int HiddenFrames;

        /// HiddenFrames starts at zero, so a rope that is hidden from the start
        /// is let through on its twentieth hidden frame.
        public PausableRope(RopeEffect rope) => Rope = rope;
    }
}
