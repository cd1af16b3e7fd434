using PerformanceTweaks.Configuration;
using UnityEngine;
using System;
using System.Collections;
using BepInEx.Configuration;

namespace PerformanceTweaks.Runtime;

/// <summary>
/// Switches the paint renderer's camera off whenever there is no pending cleaning request for it.
///
/// <see cref="RenderForClean"/> turns the camera on for the frames a clean is painted on, and
/// switches it back off once they have passed. While the setting is off, or the tweak has been
/// stopped, the camera is left on.
/// </summary>
internal static class DirtCameraSwitch
{
    /// <summary>
    /// How many frames to keep the camera rendering once a clean is asked for.
    /// </summary>
    private const int FramesRenderedPerClean = 2;

    /// <summary>Keep the painter's camera matching the setting and any pending clean.</summary>
    public static void Apply(MasterPainter painter)
    {
        if (painter == null) return;

        var paintCamera = painter.GetComponent<Camera>();
        // renderUntilFrame starts at -1, and frame counts are never below zero, so no clean is
        // pending until one is asked for.
        bool shouldBeOn =
            !TweakGuard.IsOn(ModConfig.DirtCameraOnDemand) ||   // off, or stopped this session
            Time.frameCount <= renderUntilFrame;
        // The camera is written to only when its state has to change.
        if (paintCamera != null && paintCamera.enabled != shouldBeOn)
            paintCamera.enabled = shouldBeOn;
    }

    /// Set off for this session after a failure. See <see cref="TweakGuard"/>.
    public static void Stop(Exception error)
    {
        // Once the tweak is stopped, Apply sees it as off and turns the camera back on.
        TweakGuard.Stop(ModConfig.DirtCameraOnDemand, error, () => Apply(MasterPainter.instance));
    }

    /// <summary>
    /// Start the renderer up for the frames a clean is painted on, then put it
    /// back the way the setting asks once those frames have passed.
    /// </summary>
    public static void RenderForClean(MasterPainter painter)
    {
        // A clean asked for on frame 100 keeps the camera on through frame 101. The coroutine then
        // turns it off on frame 102.
        renderUntilFrame = Time.frameCount + FramesRenderedPerClean - 1;

        Apply(painter);
        // The coroutine runs on the painter, so it ends with the painter.
        painter.StartCoroutine(ApplyAfterClean(painter));
    }

    private static IEnumerator ApplyAfterClean(MasterPainter painter)
    {
        while (Time.frameCount <= renderUntilFrame)
            yield return null;
        Apply(painter);
    }

    /// <summary>
    /// Last frame on which the painter's camera must be rendering.
    /// </summary>
    private static int renderUntilFrame = -1;
}
