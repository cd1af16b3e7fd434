/*
 * Checks the rope tweaks with ropes built by Ropes, each hanging from its own mast placed along x.
 * A rope counts as flat when its LineRenderer draws it with the cloth child inactive, and as 3D
 * the other way round. Rebuilds plants a sentinel position on the cloth and runs one frame to see
 * whether the cloth was rebuilt. The tests cover skipping ropes whose shape is unchanged, drawing
 * distant ropes flat with a one-metre return band, where distance is measured from, hiding
 * out-of-range ropes, pausing ropes whose cloth is not visible, and what turning each setting off
 * restores.
 */
using System;
using PerformanceTweaks.Configuration;
using UnityEngine;
using Xunit;

internal static class Ropes
{
    /// <summary>A rope on its own mast, its span along z, its near end the given distance from the player's eyes.</summary>
    public static RopeEffect At(float distance, float length = 3f)
    {
        var mast = new GameObject("mast").transform;
        // The main camera stands at (0, 1.7, 0), as the last DistantRopeTests test restores it. At
        // this height the near end is therefore exactly distance metres away along x.
        mast.position = new Vector3(distance, 1.7f, 0f);
        return ExampleScene.Rope(mast, Vector3.zero, new Vector3(0f, 0f, length));
    }

    public static ClothRope Cloth(RopeEffect rope) => rope.GetComponentInChildren<ClothRope>(true)!;

    /// <summary>
    /// A hidden rope, with both its renderer and its cloth off, is neither flat nor 3D.
    /// </summary>
    public static bool IsFlat(RopeEffect rope) => rope.GetComponent<LineRenderer>()!.enabled && !Cloth(rope).gameObject.activeSelf;

    public static bool Is3D(RopeEffect rope) => !rope.GetComponent<LineRenderer>()!.enabled && Cloth(rope).gameObject.activeSelf;

    /// <summary>Whether the next frame rebuilds the rope's cloth.</summary>
    public static bool Rebuilds(RopeEffect rope)
    {
        // Any rebuild moves the cloth away from (9, 9, 9), so an unchanged position means the
        // frame skipped the rebuild.
        Cloth(rope).transform.position = new Vector3(9f, 9f, 9f);
        Host.Frames();
        return Cloth(rope).transform.position != new Vector3(9f, 9f, 9f);
    }
}

public class SkipUnchangedRopeTests
{
    [Fact]
    public void NearRope_IsRebuiltOnlyWhenItsShapeChanged()
    {
        var rope = Ropes.At(10f);
        Host.Frames(2);

        Assert.True(Ropes.Is3D(rope));
        // Once settled, the rope is not rebuilt. A 1 cm move rebuilds it once and it is skipped
        // again after that; with the setting off it is rebuilt every frame.
        Assert.False(Ropes.Rebuilds(rope));
        rope.transform.localPosition += new Vector3(0f, 0f, 0.01f);
        Assert.True(Ropes.Rebuilds(rope));
        Assert.False(Ropes.Rebuilds(rope));
        Host.With(ModConfig.SkipUnchangedRopes, false, () => Assert.True(Ropes.Rebuilds(rope) && Ropes.Rebuilds(rope)));
    }

    [Fact]
    public void ShapeKey_MatchesAMovedParent_ButNotTiltLengthWidthOrSailArea()
    {
        var rope = Ropes.At(8f);
        Host.Frames(2);
        Transform mast = rope.transform.parent!;

        // Moving the mast carries the whole rope without changing its shape relative to the mast,
        // so there is no rebuild. Each change below rebuilds the rope once and then settles.
        mast.position += new Vector3(0f, 0f, 0.5f);
        Assert.False(Ropes.Rebuilds(rope));
        foreach (Action change in new Action[]
                 {
                     () => mast.rotation = Quaternion.Euler(0f, 0f, 10f),
                     () => rope.currentRopeLength = 0.5f,
                     () => rope.totalRopeLength = 0.5f,
                     () => rope.ropeWidth = 0.05f,
                     () => rope.attachedSailArea = 4f,
                 })
        {
            change();
            Assert.True(Ropes.Rebuilds(rope));
            Assert.False(Ropes.Rebuilds(rope));
        }
    }

    [Fact]
    public void StowedMooringLine_HangsAlongItsBoatsUp_AndAHeldOneAlongTheWorlds()
    {
        var boat = ExampleScene.Boat(new Vector3(0f, 0f, -12f));
        // The boat is rolled 30 degrees about z, so its up leans from the world's up by as much as
        // sin 30 = 0.5 along a horizontal axis.
        boat.Body.transform.rotation = Quaternion.Euler(0f, 0f, 30f);
        var line = ExampleScene.MooringLine(boat.Body, new Vector3(0f, 1f, 0f), new Vector3(0.3f, 1f, 0.5f));
        Host.Frames(2);
        // Lean is the dot product of the line's local right with an up vector; zero means the line
        // hangs along that up.
        float Lean(Vector3 up) => Vector3.Dot(line.transform.rotation * Vector3.right, up);

        Assert.True(Mathf.Abs(Lean(boat.Body.transform.up)) < 1e-4f);
        line.held = new GameObject("hand").AddComponent<GoPointer>();
        Host.Frames();
        Assert.True(Mathf.Abs(Lean(Vector3.up)) < 1e-4f);
        Assert.True(Mathf.Abs(Lean(boat.Body.transform.up)) > 0.1f);
    }

    [Fact]
    public void GameUpdatesTheRope_WithBothSettingsOff_OrClothRopesOff()
    {
        // At 40 m the rope is flat by default. With both settings off, the game updates it and
        // draws it in 3D.
        var rope = Ropes.At(40f);
        Host.Frames(2);
        Assert.True(Ropes.IsFlat(rope));

        Host.With(ModConfig.SkipUnchangedRopes, false, () =>
            Host.With(ModConfig.SimplifyDistantRopes, DistantRopeSimplification.Off, () =>
            {
                Host.Frames();
                Assert.True(Ropes.Is3D(rope));
            }));
        var near = Ropes.At(5f);
        // With cloth ropes off, even a 5 m rope is flat; the finally restores the setting for
        // other tests.
        Settings.clothRopes = false;
        try
        {
            Host.Frames();
            Assert.True(Ropes.IsFlat(near));
        }
        finally { Settings.clothRopes = true; }
    }
}

public class DistantRopeTests
{
    [Fact]
    public void RopeBeyondThirtyMetres_IsDrawnFlat_AndReturnsOnlyAMetreInside()
    {
        // The rope goes flat beyond 30 m. Moving to 29.5 m, half a metre inside, keeps it flat,
        // while 28.5 m, a metre and a half inside, brings it back in 3D. Going out to 29.9 m then
        // leaves it 3D, since it is still under 30 m.
        var rope = Ropes.At(31f);
        Transform mast = rope.transform.parent!;
        Host.Frames(2);

        Assert.True(Ropes.IsFlat(rope));
        mast.position = new Vector3(29.5f, 1.7f, 0f);
        Host.Frames();
        Assert.True(Ropes.IsFlat(rope));
        mast.position = new Vector3(28.5f, 1.7f, 0f);
        Host.Frames();
        Assert.True(Ropes.Is3D(rope));
        mast.position = new Vector3(29.9f, 1.7f, 0f);
        Host.Frames();
        Assert.True(Ropes.Is3D(rope));
    }

    [Theory]
    [InlineData(DistantRopeSimplification.Quality, 49f, 51f)]
    [InlineData(DistantRopeSimplification.Performance, 14f, 16f)]
    [InlineData(DistantRopeSimplification.Off, 140f, 140f)]
    public void FlatDistance_FollowsTheSetting(DistantRopeSimplification setting, float near, float far)
    {
        Host.Frames();
        Host.With(ModConfig.SimplifyDistantRopes, setting, () =>
        {
            RopeEffect nearRope = Ropes.At(near), farRope = Ropes.At(far);
            Host.Frames(2);
            Assert.True(Ropes.Is3D(nearRope));
            Assert.Equal(setting != DistantRopeSimplification.Off, Ropes.IsFlat(farRope));
        });
    }

    [Fact]
    public void Distance_IsMeasuredFromThePlayer_WhenSetOrWithoutAMainCamera()
    {
        Camera camera = Camera.main!;
        // The camera is moved 20 m back along -x, so the rope at 25 m is 45 m from it and is drawn
        // flat when measured from the camera. Measured from the player, or once the disabled
        // camera leaves no main camera, the same rope is drawn in 3D.
        camera.transform.position = new Vector3(-20f, 1.7f, 0f);
        try
        {
            var rope = Ropes.At(25f);
            Host.Frames(2);
            Assert.True(Ropes.IsFlat(rope));

            Host.With(ModConfig.RopeDistanceMeasuredFrom, RopeDistanceOrigin.Player, () =>
            {
                Host.Frames();
                Assert.True(Ropes.Is3D(rope));
            });
            Host.Frames();
            Assert.True(Ropes.IsFlat(rope));
            camera.enabled = false;
            Host.Frames();
            Assert.True(Ropes.Is3D(rope));
        }
        finally
        {
            camera.enabled = true;
            camera.transform.position = new Vector3(0f, 1.7f, 0f);
        }
    }

    [Fact]
    public void RopeOutOfRange_IsHidden_UntilTheGamesNextRangeCheckFiveToEightSecondsLater()
    {
        // At 200 m both the renderer and the cloth are hidden. After the mast comes in to 10 m,
        // 240 frames still fall before the game's next range check and 405 frames fall after it.
        var rope = Ropes.At(200f);
        Host.Frames(2);
        Assert.False(rope.GetComponent<LineRenderer>()!.enabled || Ropes.Cloth(rope).gameObject.activeSelf);

        rope.transform.parent!.position = new Vector3(10f, 1.7f, 0f);
        Host.Frames(240);
        Assert.False(rope.GetComponent<LineRenderer>()!.enabled || Ropes.Cloth(rope).gameObject.activeSelf);
        Host.Frames(165);
        Assert.True(Ropes.Is3D(rope));
    }
}

public class HiddenRopeTests
{
    [Fact]
    public void HiddenRope_IsPaused_AndLetThroughOneFrameInTwenty()
    {
        var rope = Ropes.At(6f);
        Host.Frames(2);
        // The cloth's skinned renderer reports itself not visible, so the rope is paused. Across
        // 40 frames it runs in 2, one frame in twenty, and becoming visible again resumes it on
        // the next frame.
        Ropes.Cloth(rope).skinned.isVisible = false;

        int running = 0;
        for (int i = 0; i < 40; i++)
        {
            Host.Frames();
            if (rope.enabled) running++;
        }
        Assert.Equal(2, running);

        Ropes.Cloth(rope).skinned.isVisible = true;
        Host.Frames();
        Assert.True(rope.enabled);
    }

    [Fact]
    public void OutOfRangeOrUnattachedRopesRun_TheSettingOffResumesAll_AndDestroyedRopesAreDropped()
    {
        // Four ropes: one out of range, one cut loose from its attachment, a plain paused one, and
        // one to destroy. After all are hidden, the far and the loose ones keep running. With gone
        // destroyed, turning the setting off resumes paused and logs no exception for the
        // destroyed rope.
        RopeEffect far = Ropes.At(200f), loose = Ropes.At(7f), paused = Ropes.At(8f), gone = Ropes.At(9f);
        Host.Frames(2);
        loose.attachment = null!;
        foreach (var rope in new[] { far, loose, paused, gone }) Ropes.Cloth(rope).skinned.isVisible = false;
        Host.Frames(2);

        Assert.True(far.enabled && loose.enabled);
        Assert.False(paused.enabled || gone.enabled);
        UnityEngine.Object.Destroy(gone.gameObject);
        string log = Host.LogOf(() => Host.With(ModConfig.PauseHiddenRopes, false, () => Host.Frames()));
        Assert.True(paused.enabled);
        Assert.DoesNotContain("Exception", log);
    }

    [Fact]
    public void DestroyedRope_IsForgotten()
    {
        // Reads RopeLod's private static states dictionary by reflection to see which ropes it
        // tracks. The entry is gone as soon as Destroy returns, with no frame run.
        var states = (System.Collections.IDictionary)HarmonyLib.AccessTools.Field(typeof(PerformanceTweaks.Runtime.RopeLod), "states").GetValue(null)!;
        var rope = Ropes.At(11f);
        Host.Frames(2);
        Assert.True(states.Contains(rope));

        UnityEngine.Object.Destroy(rope.gameObject);
        Assert.False(states.Contains(rope));
    }
}
