/*
 * Checks the rendering tweaks. A sail's wind-shadow step reads positions from the last physics
 * step instead of forcing a transform sync, and it always leaves Physics.autoSyncTransforms as it
 * found it. The dirt painter camera runs only around a clean, and the outline camera clears once
 * and is then skipped. Fog effects are switched off while fog is off and rebuilt before they
 * return. Each case is also run with its ModConfig setting off through Host.With to get the game's
 * own behaviour.
 */
using cakeslice;
using PerformanceTweaks.Configuration;
using UnityEngine;
using Xunit;

public class SailShadowTests
{
    [Fact]
    public void ShadowStep_SeesPositionsFromTheLastPhysicsStep_WithSyncBackOnAfter()
    {
        var (sail, otherSail) = ExampleScene.SailShadow(new Vector3(500f, 5f, 0f), new Vector3(500f, 5f, 8f));
        Host.Frames();
        Assert.True(sail.inShadow);

        // The other sail moves 10 m in x with no physics step in between. A check that does not
        // sync transforms still sees it at the old spot and keeps the sail in shadow, and
        // autoSyncTransforms is on again afterwards.
        otherSail.position = new Vector3(510f, 5f, 8f);
        sail.CheckShadow().MoveNext();
        Assert.True(sail.inShadow);
        Assert.True(Physics.autoSyncTransforms);

        // With the setting off, the check syncs first, sees the move and clears the shadow.
        Host.With(ModConfig.SkipSyncForSailWindShadows, false, () => sail.CheckShadow().MoveNext());
        Assert.False(sail.inShadow);
    }

    [Fact]
    public void ShadowStep_LeavesSyncOffWhereItWasOff_AndTurnsItBackOnWhenTheStepThrows()
    {
        var (sail, _) = ExampleScene.SailShadow(new Vector3(520f, 5f, 0f), new Vector3(520f, 5f, 8f));
        // When sync is already off before the check, the check leaves it off.
        Physics.autoSyncTransforms = false;
        sail.CheckShadow().MoveNext();
        Assert.False(Physics.autoSyncTransforms);
        Physics.autoSyncTransforms = true;

        // Host.WithFault makes Physics.Raycast throw inside the step, and sync must be back on
        // after the exception.
        Host.WithFault(HarmonyLib.AccessTools.Method(typeof(Physics), nameof(Physics.Raycast)), () =>
            Assert.ThrowsAny<System.Exception>(() => sail.CheckShadow().MoveNext()));
        Assert.True(Physics.autoSyncTransforms);
    }
}

public class DirtCameraTests
{
    [Fact]
    public void PainterCamera_IsOffAfterAwake_AndOnForTheFrameOfACleanAndTheNext()
    {
        Host.Frames();
        var camera = MasterPainter.instance!.GetComponent<Camera>()!;
        Assert.False(camera.enabled);

        // A clean turns the camera on at once; it stays on through the next frame and is off after
        // the second.
        MasterPainter.instance.DoApplyRenderTex();
        Assert.True(camera.enabled);
        Host.Frames();
        Assert.True(camera.enabled);
        Host.Frames();
        Assert.False(camera.enabled);

        Host.With(ModConfig.DirtCameraOnDemand, false, () =>
        {
            // A painter made while the setting is off keeps its camera on.
            var painter = ExampleScene.Painter();
            Host.Frames();
            Assert.True(painter.GetComponent<Camera>()!.enabled);
        });
    }
}

public class OutlineCameraTests
{
    [Fact]
    public void OutlineCamera_RunsWhileOutlinesShow_ClearsOnceWhenEmpty_ThenIsSkipped()
    {
        Host.Frames();
        OutlineEffect effect = OutlineEffect.Instance!;
        var button = ExampleScene.Item<ShipItem>("lantern", new Vector3(600f, 0f, 0f));
        Host.Frames(3);
        var stale = button.GetComponent<Outline>()!;

        // Turning the red outline on makes the effect draw this Outline.
        button.enableRedOutline = true;
        Host.Frames();
        Assert.Contains(stale, effect.drawn);

        button.enableRedOutline = false;
        Host.Frames();
        // The frame after outlines stop clears the list once. The stale entry added next survives
        // a frame, which shows the camera is skipped; with the setting off the camera runs and
        // clears it.
        Assert.Empty(effect.drawn);
        effect.drawn.Add(stale);
        Host.Frames();
        Assert.Contains(stale, effect.drawn);

        Host.With(ModConfig.OutlineCamerasOnDemand, false, () => Host.Frames());
        Assert.Empty(effect.drawn);
    }
}

public class FogRemovalTests
{
    [Fact]
    public void FogEffects_AreRemovedWhileFogIsOff_AndSetUpAgainBeforeTheyReturn()
    {
        Host.Frames();
        VolufogManager fog = VolufogManager.instance!;
        SimpleLightScattering sun = fog.sunFog, moon = fog.moonFog;
        // The try/finally puts fog back on so that other tests keep it.
        Settings.volufogOn = false;
        try
        {
            Host.Frames();
            Assert.False(sun.enabled || sun.attachment.enabled || moon.enabled || moon.attachment.enabled);

            // Disturbs the sun attachment while fog is off. When fog returns, the attachment must
            // be rebuilt: its render camera set back to the sun's own Camera and renderedDirection
            // matching its forward.
            sun.attachment.transform.rotation = Quaternion.Euler(40f, 0f, 0f);
            sun.attachment.renderCamera = null;
        }
        finally { Settings.volufogOn = true; }
        Host.Frames();

        Assert.True(sun.enabled && sun.attachment.enabled && moon.enabled && moon.attachment.enabled);
        Assert.Same(sun.GetComponent<Camera>(), sun.attachment.renderCamera);
        Assert.Equal(sun.attachment.transform.forward, sun.renderedDirection);
    }
}
