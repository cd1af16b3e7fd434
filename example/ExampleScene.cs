using System;
using cakeslice;
using UnityEngine;

/// <summary>
/// One small scene as the game would build it, with one object of each kind that the tweaks act on.
/// Each builder makes a new object, so that tests can make their own.
/// </summary>
public static class ExampleScene
{
    public static void Build()
    {
        Player();
        OutlineCamera();
        Painter();
        Fog();
        SailShadow(new Vector3(0f, 5f, 12f), new Vector3(0f, 5f, 20f));
        var boat = Boat(new Vector3(0f, 0f, 10f));
        ItemOnBoat<ShipItem>("bucket", boat, new Vector3(1f, 0.5f, 0f));
        Crate(boat.Body.transform, new Vector3(-1f, 0.5f, 0f), Item<ShipItem>("bottle", Vector3.zero));
        Rope(boat.Body.transform, new Vector3(0f, 8f, 0f), new Vector3(0f, 1f, 3f));
        MooringLine(boat.Body, new Vector3(0f, 1f, 4f), new Vector3(0.3f, 1f, 4.5f));
        ShopSpawner(new Vector3(5f, 1f, 0f), () => Food("fish", new Vector3(5f, 1f, 0f)));
        Food("bread", new Vector3(-5f, 1f, 0f));
    }

    /// The player, with the main camera at eye height.
    public static GameObject Player()
    {
        var player = new GameObject("player");
        player.AddComponent<GoPointer>();
        Refs.observerMirror = player;
        var camera = new GameObject("main camera") { tag = "MainCamera" };
        camera.AddComponent<Camera>();
        camera.transform.position = new Vector3(0f, 1.7f, 0f);
        camera.transform.parent = player.transform;
        return player;
    }

    public static OutlineEffect OutlineCamera()
    {
        var camera = new GameObject("outline camera");
        camera.AddComponent<Camera>();
        return camera.AddComponent<OutlineEffect>();
    }

    public static MasterPainter Painter()
    {
        var painter = new GameObject("painter");
        painter.AddComponent<Camera>();
        return painter.AddComponent<MasterPainter>();
    }

    /// The fog manager with its sun and moon light-scattering effects, each on a camera, lit by its light.
    public static VolufogManager Fog()
    {
        var fog = new GameObject("volumetric fog").AddComponent<VolufogManager>();
        fog.sunFog = Scattering("sun");
        fog.moonFog = Scattering("moon");
        return fog;
    }

    private static SimpleLightScattering Scattering(string light)
    {
        var attachment = new GameObject(light).AddComponent<DirectionalLightAttachment>();
        var camera = new GameObject(light + " fog camera");
        camera.AddComponent<Camera>();
        var effect = camera.AddComponent<SimpleLightScattering>();
        effect.attachment = attachment;
        return effect;
    }

    /// A sail that checks its wind shadow, and another sail standing in its wind.
    public static (SailShadowCol Sail, Transform OtherSail) SailShadow(Vector3 at, Vector3 otherSailAt)
    {
        var otherSail = new GameObject("other sail");
        otherSail.transform.position = otherSailAt;
        otherSail.AddComponent<Collider>();
        var sail = new GameObject("sail");
        sail.transform.position = at;
        return (sail.AddComponent<SailShadowCol>(), otherSail.transform);
    }

    /// A boat, and its walk collider far below, where the physics twins of its items lie.
    public static (Rigidbody Body, Transform WalkCol) Boat(Vector3 at)
    {
        var boat = new GameObject("boat");
        boat.transform.position = at;
        var walkCol = new GameObject("boat walk collider");
        walkCol.transform.position = at + new Vector3(0f, -100f, 0f);
        return (boat.AddComponent<Rigidbody>(), walkCol.transform);
    }

    public static T Item<T>(string name, Vector3 at) where T : ShipItem
    {
        var item = new GameObject(name);
        item.transform.position = at;
        item.AddComponent<Collider>();
        item.AddComponent<Outline>();
        var shipItem = item.AddComponent<T>();
        shipItem.colChecker = item.AddComponent<ColChecker>();
        return shipItem;
    }

    /// An item lying on a boat, its twin put on the boat's walk collider.
    public static T ItemOnBoat<T>(string name, (Rigidbody Body, Transform WalkCol) boat, Vector3 localAt) where T : ShipItem
    {
        var item = Item<T>(name, boat.Body.transform.TransformPoint(localAt));
        item.transform.parent = boat.Body.transform;
        item.currentActualBoat = boat.Body.transform;
        item.currentWalkCol = boat.WalkCol;
        item.itemRigidbodyC.MoveRigidbodyToWalkCol();
        return item;
    }

    public static ShipItemFood Food(string name, Vector3 at)
    {
        var food = Item<ShipItemFood>(name, at);
        food.gameObject.AddComponent<FoodState>();
        food.gameObject.AddComponent<CookableFood>();
        return food;
    }

    /// A crate on a boat, holding the given items, which lie on the boat beside it.
    public static CrateInventory Crate(Transform boat, Vector3 localAt, params ShipItem[] contents)
    {
        var crate = new GameObject("crate");
        crate.transform.position = boat.TransformPoint(localAt);
        crate.transform.parent = boat;
        var inventory = crate.AddComponent<CrateInventory>();
        foreach (var item in contents) item.transform.parent = boat;
        inventory.containedItems.AddRange(contents);
        return inventory;
    }

    /// A rope from its end to an attachment, both on the parent, drawn as a line or as a 3D cloth rope.
    public static RopeEffect Rope(Transform parent, Vector3 localEnd, Vector3 localAttachment, string name = "rope")
    {
        var attachment = new GameObject(name + " attachment");
        attachment.transform.position = parent.TransformPoint(localAttachment);
        attachment.transform.parent = parent;
        var ropeEnd = new GameObject(name);
        ropeEnd.transform.position = parent.TransformPoint(localEnd);
        ropeEnd.transform.parent = parent;
        ropeEnd.AddComponent<LineRenderer>();
        var cloth = new GameObject(name + " cloth");
        cloth.transform.parent = ropeEnd.transform;
        var clothRope = cloth.AddComponent<ClothRope>();
        clothRope.skinned = cloth.AddComponent<SkinnedMeshRenderer>();
        var rope = ropeEnd.AddComponent<RopeEffect>();
        rope.attachment = attachment.transform;
        clothRope.rope = rope;
        return rope;
    }

    /// A boat's mooring line, stowed at its cleat.
    public static PickupableBoatMooringRope MooringLine(Rigidbody boat, Vector3 localCleat, Vector3 localEnd)
    {
        var rope = Rope(boat.transform, localEnd, localCleat, "mooring line");
        var line = rope.gameObject.AddComponent<PickupableBoatMooringRope>();
        line.boatRigidbody = boat;
        return line;
    }

    /// A shop stall that puts up the items made by makeItem.
    public static ShopItemSpawner ShopSpawner(Vector3 at, Func<ShipItem> makeItem)
    {
        var spawner = new GameObject("shop stall");
        spawner.transform.position = at;
        var shop = spawner.AddComponent<ShopItemSpawner>();
        shop.makeItem = makeItem;
        return shop;
    }
}
