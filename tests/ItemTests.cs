/*
 * Runs the example scene frame by frame through Host and checks the item tweaks. A ShipItem's
 * rigidbody twin is not rewritten for sub-millimetre differences, and an item on a still boat is
 * placed from its twin. A crate's LateUpdate runs only after a change, idle shop goods are frozen
 * by disabling their components, and food look text is refreshed on demand. Each test changes
 * state, advances frames and reads back positions, enabled flags or text, then repeats the case
 * with its ModConfig setting off inside Host.With and expects the game's every-frame behaviour.
 * ShopItemFreezerTests records what it spawns and destroys it in Dispose.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using PerformanceTweaks.Configuration;
using UnityEngine;
using Xunit;

public class RedundantItemUpdateTests
{
    [Fact]
    public void TwinWrites_WithinOneMillimetre_AreSkipped_UnlessTheSettingIsOff()
    {
        Host.Frames();
        var item = ExampleScene.Item<ShipItem>("oar", new Vector3(20f, 0f, 0f));
        // The rigidbody's transform acts as the item's twin: with the setting off, a frame copies
        // the item's position onto it, as the last assert shows.
        Transform twin = item.itemRigidbodyC.transform;
        Host.Frames();

        // A 0.5 mm nudge is under the one-millimetre tolerance, so the frame skips the write and
        // the twin stays at x = 20.
        item.transform.position += new Vector3(0.0005f, 0f, 0f);
        Host.Frames();
        Assert.Equal(20f, twin.position.x);

        // With the setting off, the same half-millimetre gap is copied across.
        Host.With(ModConfig.SkipRedundantItemUpdates, false, () => Host.Frames());
        Assert.Equal(item.transform.position.x, twin.position.x);
    }

    [Fact]
    public void TwinWrites_RotationAndScale_AreSkippedOnlyWhenWithinTolerance()
    {
        var item = ExampleScene.Item<ShipItem>("paddle", new Vector3(22f, 0f, 0f));
        Transform twin = item.itemRigidbodyC.transform;
        Host.Frames();

        // A 0.05-degree turn and a one-millionth scale change both fall within tolerance, so the
        // twin keeps the identity rotation and a scale of 1.
        item.transform.rotation = Quaternion.Euler(0f, 0.05f, 0f);
        item.transform.localScale = new Vector3(1.000001f, 1f, 1f);
        Host.Frames();
        Assert.Equal(Quaternion.identity.w, twin.rotation.w);
        Assert.Equal(1f, twin.localScale.x);

        // A 0.2-degree turn and a 10% stretch exceed the tolerance, so both are written.
        item.transform.rotation = Quaternion.Euler(0f, 0.2f, 0f);
        item.transform.localScale = new Vector3(1.1f, 1f, 1f);
        Host.Frames();
        Assert.Equal(item.transform.rotation.y, twin.rotation.y);
        Assert.Equal(1.1f, twin.localScale.x);
    }

    [Fact]
    public void ItemOnAStillBoat_IsPlacedFromItsTwin_AndAMovingBoatIsLeftToTheGame()
    {
        var boat = ExampleScene.Boat(new Vector3(100f, 0f, 0f));
        // Turned 90 degrees about y, the boat's local x points along world -z. That is why the
        // twin's +0.05 m move in x below comes out as -0.05 m in z on the item.
        boat.Body.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
        var item = ExampleScene.ItemOnBoat<ShipItem>("anchor", boat, Vector3.zero);
        Transform twin = item.itemRigidbodyC.transform;
        Host.Frames(3);
        Vector3 placed = item.transform.position;

        // Still boat: the twin's move on the walk collider is carried into the boat's turned space.
        twin.position += new Vector3(0.05f, 0f, 0f);
        Host.Frames();
        Assert.True((item.transform.position - (placed + new Vector3(0f, 0f, -0.05f))).magnitude < 1e-4f);
        // Moving the twin back restores the starting arrangement, so the later steps begin from
        // placed.
        twin.position -= new Vector3(0.05f, 0f, 0f);
        Host.Frames();

        // Already in place within a millimetre: nothing is written.
        item.transform.position = placed + new Vector3(0.0005f, 0f, 0f);
        Host.Frames();
        Assert.Equal(placed.x + 0.0005f, item.transform.position.x);

        // The boat moves 6 mm while its twin moves back by as much: the game places the item, exactly.
        boat.Body.transform.position += new Vector3(0.006f, 0f, 0f);
        twin.position += new Vector3(0f, 0f, -0.006f);
        Host.Frames();
        // The 1e-5 bound is far tighter than the one-millimetre skip tolerance, so only an exact
        // placement by the game passes.
        Assert.True((item.transform.position - placed).magnitude < 1e-5f);

        // The boat turns 0.05 degrees in a step, 17 mm at its 20 m reach: moving, so the game places the item.
        Vector3 onBoat = boat.Body.transform.InverseTransformPoint(placed);
        boat.Body.transform.rotation *= Quaternion.Euler(0f, 0.05f, 0f);
        // On a still boat this half-millimetre nudge would be left alone; the assert shows that
        // the game overwrote it.
        item.transform.position += new Vector3(0.0005f, 0f, 0f);
        Host.Frames();
        Assert.True((item.transform.position - boat.Body.transform.TransformPoint(onBoat)).magnitude < 1e-5f);

        // With the setting off, even a half-millimetre offset from placed is overwritten by the
        // game's placement.
        item.transform.position = placed + new Vector3(0.0005f, 0f, 0f);
        Host.With(ModConfig.SkipRedundantItemUpdates, false, () => Host.Frames());
        Assert.True((item.transform.position - placed).magnitude < 1e-5f);
    }
}

public class CrateContentsTests
{
    [Fact]
    public void CrateLateUpdate_RunsOnlyWhenTheCrateMovedOrItsContentsChanged()
    {
        var boat = ExampleScene.Boat(new Vector3(200f, 0f, 0f));
        ShipItem first = ExampleScene.Item<ShipItem>("rum", Vector3.zero), second = ExampleScene.Item<ShipItem>("tea", Vector3.zero);
        var crate = ExampleScene.Crate(boat.Body.transform, new Vector3(0f, 0f, 2f), first, second);
        var ui = new GameObject("crate window").AddComponent<CrateInventoryUI>();
        Host.Frames(2);

        // Plants (9, 9, 9) on the first item, runs one frame and reports whether the item was
        // moved. A move means the crate's LateUpdate ran and placed its contents.
        bool Runs()
        {
            first.transform.localPosition = new Vector3(9f, 9f, 9f);
            Host.Frames();
            return first.transform.localPosition != new Vector3(9f, 9f, 9f);
        }

        // Nothing has changed since the two settling frames, so LateUpdate does not run. A 1 cm
        // crate move makes it run once, and the next frame is skipped again.
        Assert.False(Runs());
        crate.transform.localPosition += new Vector3(0f, 0f, 0.01f);
        Assert.True(Runs());
        Assert.False(Runs());
        // A reordered or a shortened contents list also counts as a change.
        crate.containedItems.Reverse();
        Assert.True(Runs());
        crate.containedItems.Remove(second);
        Assert.True(Runs());
        Assert.False(Runs());

        // Detaching the first item makes LateUpdate run on consecutive frames. After the item is
        // parented to the boat body again, one call absorbs that change.
        first.transform.parent = null;
        Assert.True(Runs() && Runs());
        first.transform.parent = boat.Body.transform;
        Runs();

        // While the crate window shows this crate, LateUpdate runs every frame. Hiding the window
        // and making one more call bring it back to skipping.
        ui.showingUI = true;
        ui.currentCrate = crate;
        Assert.True(Runs() && Runs());
        ui.showingUI = false;
        Runs();

        // With the setting off, LateUpdate runs every frame. Once the setting is back on, the next
        // frame is skipped again, as nothing has changed since the last placement.
        Host.With(ModConfig.SkipUnmovedCrateContents, false, () => Assert.True(Runs() && Runs()));
        Assert.False(Runs());
    }
}

public class ShopItemFreezerTests : IDisposable
{
    /// <summary>
    /// One GoPointer, shared by every test in the class, is used to hold or sticky-click items.
    /// </summary>
    private static readonly GoPointer Hand = new GameObject("hand").AddComponent<GoPointer>();
    private readonly List<GameObject> made = new();

    /// <summary>Takes this test's shops and goods away, outlines and all.</summary>
    public void Dispose() => made.ForEach(UnityEngine.Object.Destroy);

    /// <summary>
    /// Makes a shop spawner at (300, 0, 0) whose factory builds the item with FoodState and
    /// CookableFood, so freezing has more than the item itself to disable. The setup action runs on
    /// the new item inside the factory. Both the spawner and the item go into made for Dispose.
    /// </summary>
    private T Spawn<T>(Action<T>? setup = null) where T : ShipItem
    {
        T item = null!;
        made.Add(ExampleScene.ShopSpawner(new Vector3(300f, 0f, 0f), () =>
        {
            item = ExampleScene.Item<T>("goods", Vector3.zero);
            item.gameObject.AddComponent<FoodState>();
            item.gameObject.AddComponent<CookableFood>();
            setup?.Invoke(item);
            made.Add(item.gameObject);
            return item;
        }).gameObject);
        Host.Frames();
        return item;
    }

    /// <summary>
    /// Frozen is read off the ShipItem's own enabled flag alone.
    /// </summary>
    private static bool IsFrozen(ShipItem item) => !item.enabled;

    private static ShipItem Sold(ShipItem item)
    {
        item.sold = true;
        return item;
    }

    [Fact]
    public void IdleShopItem_IsFrozen_AndLookingAtItThawsIt()
    {
        var item = Spawn<ShipItemFood>();
        // Five idle frames are enough for the freeze to take hold.
        Host.Frames(5);

        Assert.False(item.enabled || item.itemRigidbodyC.enabled || item.colChecker.enabled ||
                     item.GetComponent<FoodState>()!.enabled || item.GetComponent<CookableFood>()!.enabled);

        // Look thaws the item at once, with no frame in between.
        item.Look();
        Assert.True(item.enabled && item.itemRigidbodyC.enabled && item.colChecker.enabled &&
                    item.GetComponent<FoodState>()!.enabled && item.GetComponent<CookableFood>()!.enabled);
    }

    [Fact]
    public void BusyOrAnimatedShopItems_StayUnfrozen()
    {
        // Each item is kept busy in one way: held, sold, red outline, clicked, sticky-clicked,
        // flashing outline, clock, totem, lit light, or the other mod's marker. FieldRefAccess
        // writes the private GoPointerButton and ShipItemLight fields by reference.
        var busy = new ShipItem[]
        {
            Spawn<ShipItem>(item => item.held = Hand),
            Sold(Spawn<ShipItem>()),
            Spawn<ShipItem>(item => item.enableRedOutline = true),
            Spawn<ShipItem>(item => AccessTools.FieldRefAccess<GoPointerButton, bool>("isClicked")(item) = true),
            Spawn<ShipItem>(item => AccessTools.FieldRefAccess<GoPointerButton, GoPointer>("stickyClickedBy")(item) = Hand),
            Spawn<ShipItem>(item => AccessTools.FieldRefAccess<GoPointerButton, float>("flashOutlineTimer")(item) = 1f),
            Spawn<ShipItemClock>(),
            Spawn<ShipItemTotem>(),
            Spawn<ShipItemLight>(item => AccessTools.FieldRefAccess<ShipItemLight, bool>("on")(item) = true),
            Spawn<ShipItem>(item => item.gameObject.AddComponent<KeepUpdatingInShop>()),
        };
        // An unlit light is the control: it is the same type as the lit one, yet it freezes.
        var unlit = Spawn<ShipItemLight>();
        Host.Frames(10);

        Assert.All(busy, item => Assert.False(IsFrozen(item)));
        Assert.True(IsFrozen(unlit));
    }

    [Fact]
    public void HeldItem_ThawsAndStaysUnfrozenForASecondAfterRelease()
    {
        var item = Spawn<ShipItem>();
        Host.Frames(5);
        Assert.True(IsFrozen(item));

        item.held = Hand;
        Host.Frames();
        Assert.False(IsFrozen(item));
        item.held = null;
        // The grace period after release ends somewhere between the 45th and the 55th frame.
        Host.Frames(45);
        Assert.False(IsFrozen(item));
        Host.Frames(10);
        Assert.True(IsFrozen(item));
    }

    [Fact]
    public void Thaw_ReenablesOnlyWhatWasOn_InactiveItemsAreLeftAlone_AndTheSettingOffThawsAll()
    {
        // CookableFood is already off before freezing, so a thaw must leave it off.
        var item = Spawn<ShipItem>(item => item.GetComponent<CookableFood>()!.enabled = false);
        // An inactive item is never frozen, so its ShipItem stays enabled.
        var hidden = Spawn<ShipItem>(item => item.gameObject.SetActive(false));
        Host.Frames(5);
        Assert.True(IsFrozen(item));
        Assert.False(IsFrozen(hidden));

        // Turning the setting off thaws every frozen item on the next frame.
        Host.With(ModConfig.FreezeIdleShopItems, false, () =>
        {
            Host.Frames();
            Assert.False(IsFrozen(item));
            Assert.False(item.GetComponent<CookableFood>()!.enabled);
        });
    }
}

/// A marker from another mod that keeps a shop item updating.
public class KeepUpdatingInShop : MonoBehaviour
{
}

public class FoodDescriptionTests
{
    [Fact]
    public void LookText_IsRefreshedEveryFrameOnlyWhileShown_ElseOnceInFifteen()
    {
        var food = ExampleScene.Food("cheese", new Vector3(400f, 0f, 0f));
        Host.Frames();

        // Over 30 frames, resets lookText to "stale" before each frame and counts the frames after
        // which it was rewritten. The optional eachFrame action runs before every frame.
        int Refreshes(Action? eachFrame = null)
        {
            int refreshes = 0;
            for (int i = 0; i < 30; i++)
            {
                food.lookText = "stale";
                eachFrame?.Invoke();
                Host.Frames();
                if (food.lookText != "stale") refreshes++;
            }
            return refreshes;
        }

        // Unwatched, 2 of 30 frames refresh the text, which is once in fifteen. Looking at the
        // food or holding it refreshes every frame, and so does turning the setting off.
        Assert.Equal(2, Refreshes());
        Assert.Equal(30, Refreshes(food.Look));
        food.held = new GameObject("hand").AddComponent<GoPointer>();
        Assert.Equal(30, Refreshes());
        food.held = null;
        Host.With(ModConfig.FoodDescriptionsOnDemand, false, () => Assert.Equal(30, Refreshes()));
    }
}
