using System.Collections;
using PerformanceTweaks.Configuration;
using UnityEngine;

namespace PerformanceTweaks.Runtime
{
    /// <summary>
    /// Runs the dirt camera only for a short window after each clean when on-demand mode is on.
    /// </summary>
    internal static class DirtCameraSwitch
    {
        private const int FramesRenderedPerClean = 2;

        private static int renderUntilFrame = -1;

        public static void Apply(MasterPainter painter)
        {
            if (painter == null)
            {
                return;
            }

            var dirtCamera = painter.GetComponent<Camera>();
            var shouldRender = !ModConfig.DirtCameraOnDemand.Value || Time.frameCount <= renderUntilFrame;

            if (dirtCamera != null && dirtCamera.enabled != shouldRender)
            {
                dirtCamera.enabled = shouldRender;
            }
        }

        public static void RenderForClean(MasterPainter painter)
        {
            // With 2 frames, a clean at frame 100 renders frames 100 and 101.
            renderUntilFrame = Time.frameCount + FramesRenderedPerClean - 1;
            Apply(painter);
            painter.StartCoroutine(ApplyAfterClean(painter));
        }

        private static IEnumerator ApplyAfterClean(MasterPainter painter)
        {
            // Polls each frame until the window ends, then turns the camera back off.
            while (Time.frameCount <= renderUntilFrame)
            {
                yield return null;
            }
            Apply(painter);
        }
    }
}
