/*
 * Checks that changing settings mid-run reaches ropes, the dirt camera and the outline effect
 * without a restart.
 */
using cakeslice;
using PerformanceTweaks.Configuration;
using UnityEngine;
using Xunit;

public class SettingChangeTests
{
    [Fact]
    public void ChangedSettings_TakeEffectWhileRunning()
    {
        var rope = Ropes.At(12f);
        Host.Frames(2);
        // After two settled frames, an unchanged rope is skipped.
        Assert.False(Ropes.Rebuilds(rope));
        Host.With(ModConfig.SimplifyDistantRopes, DistantRopeSimplification.Quality, () => Assert.True(Ropes.Rebuilds(rope)));
        // Restoring the setting also counts as a change, as does the off-on toggle below, so the
        // rope rebuilds again.
        Assert.True(Ropes.Rebuilds(rope));
        ModConfig.SkipUnchangedRopes.Value = false;
        ModConfig.SkipUnchangedRopes.Value = true;
        Assert.True(Ropes.Rebuilds(rope));

        var camera = MasterPainter.instance!.GetComponent<Camera>()!;
        Host.With(ModConfig.DirtCameraOnDemand, false, () => Assert.True(camera.enabled));
        // With on-demand rendering restored, the camera is disabled again.
        Assert.False(camera.enabled);

        OutlineEffect effect = OutlineEffect.Instance!;
        Host.Frames(2);
        var stale = effect.gameObject.AddComponent<Outline>();
        stale.enabled = false;
        // A disabled outline left in drawn must be dropped once on-demand outlines are switched
        // back on.
        effect.drawn.Add(stale);
        ModConfig.OutlineCamerasOnDemand.Value = false;
        ModConfig.OutlineCamerasOnDemand.Value = true;
        Host.Frames();
        Assert.Empty(effect.drawn);
    }
}
