/*
 * Checks that a throwing tweak logs one error, stays stopped and puts back what it changed, and
 * that a failing settings bind keeps the plugin from activating.
 */
using System;
using HarmonyLib;
using PerformanceTweaks;
using PerformanceTweaks.Configuration;
using PerformanceTweaks.Runtime;
using UnityEngine;
using Xunit;

public class StoppingTests
{
    /// <summary>Makes the tweak's method throw for a frame, then checks it stays stopped for later frames.</summary>
    private static void Fail(Type tweak, string method, string name, Action frame)
    {
        string log = Host.LogOf(() =>
        {
            Host.WithFault(AccessTools.Method(tweak, method), frame);
            frame();
            frame();
        });
        // Splitting on the message yields two pieces only when it occurs exactly once, so the two
        // later frames must log nothing more.
        Assert.Equal(2, log.Split($"\"{name}\" ran into an error").Length);
        Assert.True(TweakGuard.IsStopped(name));
    }

    [Fact]
    public void FailingTweaks_LogOnce_StayOff_AndPutBackWhatTheyChanged()
    {
        try
        {
            var rope = Ropes.At(13f);
            Host.Frames(2);
            // Hiding the cloth's skinned renderer lets the pauser disable the rope before the
            // fault.
            Ropes.Cloth(rope).skinned.isVisible = false;
            Host.Frames(2);
            Fail(typeof(HiddenRopePauser), nameof(HiddenRopePauser.Update), "Pause hidden ropes", () => Host.Frames());
            Assert.True(rope.enabled);

            ShipItem item = null!;
            ExampleScene.ShopSpawner(new Vector3(700f, 0f, 0f), () => item = ExampleScene.Item<ShipItem>("net", Vector3.zero));
            Host.Frames(6);
            Assert.False(item.enabled);
            Fail(typeof(ShopItemFreezer), nameof(ShopItemFreezer.Update), "Freeze idle shop items", () => Host.Frames());
            Assert.True(item.enabled);

            VolufogManager fog = VolufogManager.instance!;
            Settings.volufogOn = false;
            Host.Frames();
            Assert.False(fog.sunFog.enabled);
            Fail(typeof(FogRemoval), nameof(FogRemoval.Update), FogRemoval.TweakName, () => Host.Frames());
            // All fog parts must be re-enabled, not just the sun fog checked before the fault.
            Assert.True(fog.sunFog.enabled && fog.sunFog.attachment.enabled && fog.moonFog.enabled);

            var camera = MasterPainter.instance!.GetComponent<Camera>()!;
            Assert.False(camera.enabled);
            // This tweak's method runs from DoApplyRenderTex rather than from a frame, so that
            // call drives the failing run.
            Fail(typeof(DirtCameraSwitch), nameof(DirtCameraSwitch.RenderForClean), "Dirt camera on demand", MasterPainter.instance.DoApplyRenderTex);
            Host.Frames(2);
            Assert.True(camera.enabled);

            Fail(typeof(RopeLod), nameof(RopeLod.TryUpdate), "Skip unchanged ropes", () => Host.Frames());
            // Stopping the rope tweak is expected to count the distant-rope simplification setting
            // as stopped too.
            Assert.True(TweakGuard.IsStopped(ModConfig.SimplifyDistantRopes));
        }
        finally
        {
            // Restores shared state so later tests start with fog on, a fresh host and the dirt
            // camera switch applied again.
            Settings.volufogOn = true;
            Host.Restart();
            DirtCameraSwitch.Apply(MasterPainter.instance);
        }
    }

    [Fact]
    public void FailureInAwake_LogsThatThePluginWillNotActivate_AndAddsNoFrameUpdater()
    {
        Host.Frames();
        GameObject manager = null!;
        string log = Host.LogOf(() => Host.WithFault(AccessTools.Method(typeof(ModConfig), nameof(ModConfig.Bind)), () =>
        {
            manager = new GameObject("BepInEx_Manager");
            manager.AddComponent<Plugin>();
        }));

        Assert.Contains("Performance Tweaks failed to load and will not activate", log);
        // Bind throws while the plugin sets up, so no FrameUpdater component may be added.
        Assert.Null(manager.GetComponent<FrameUpdater>());
    }
}
