// Stand-in for the game's items: what the player points at and holds, the items on boats with their
// physics twins on the walk collider, crates, the shop spawner and food. Public fields are the ones the
// game's scenes set; private fields keep the names the plugin reaches them by.
using System;
using System.Collections.Generic;
using cakeslice;
using UnityEngine;

/// The player's pointer: what looks at, clicks and holds items.
public class GoPointer : MonoBehaviour
{
}

public class GoPointerButton : MonoBehaviour
{
    private bool isClicked;
    private GoPointer stickyClickedBy;
    private float flashOutlineTimer;
    private Outline outline;
    private int lookedAtFrame = -2;

    public bool enableRedOutline;
    public string lookText = "";

    /// The pointer calls this on every frame it points at the button.
    public void Look() => lookedAtFrame = Time.frameCount;

    public bool IsLookedAt() => Time.frameCount - lookedAtFrame <= 1;

    protected virtual void Start()
    {
        outline = GetComponent<Outline>();
        if (outline != null) outline.enabled = false;
    }

    /// The outline shows while the button is looked at, clicked, flashing or marked red.
    protected virtual void Update()
    {
        if (flashOutlineTimer > 0f) flashOutlineTimer -= Time.deltaTime;
        if (outline != null)
            outline.enabled = IsLookedAt() || isClicked || flashOutlineTimer > 0f || enableRedOutline;
    }
}

public class ShipItem : GoPointerButton
{
    public GoPointer held;
    public bool sold;
    public ItemRigidbody itemRigidbodyC;
    public ColChecker colChecker;
    /// The boat the item lies on, and that boat's walk collider, where its physics twin lies.
    public Transform currentActualBoat;
    public Transform currentWalkCol;

    /// Makes the item's physics twin.
    protected virtual void Awake()
    {
        var body = new GameObject(name + " rigidbody");
        body.AddComponent<Collider>();
        itemRigidbodyC = body.AddComponent<ItemRigidbody>();
        itemRigidbodyC.Attach(this);
        itemRigidbodyC.transform.position = transform.position;
    }

    private void OnDestroy() => Destroy(itemRigidbodyC.gameObject);

    /// The item's colliders are solid unless it is held; a held item on a boat carries its twin along.
    protected override void Update()
    {
        base.Update();
        itemRigidbodyC.ToggleCollider(!held);
        itemRigidbodyC.SetSubcollidersTriggers(held);
        if (held && currentActualBoat != null) itemRigidbodyC.MoveRigidbodyToWalkCol();
    }
}

public class ShipItemFood : ShipItem
{
}

public class ShipItemClock : ShipItem
{
}

public class ShipItemTotem : ShipItem
{
}

public class ShipItemLight : ShipItem
{
    private bool on;
}

/// Checks what the item touches.
public class ColChecker : MonoBehaviour
{
}

/// An item's physics twin. On a boat it lies on the boat's walk collider, and the item is put where its
/// twin sits, carried over into the boat's space; off a boat it follows the item.
public class ItemRigidbody : MonoBehaviour
{
    private ShipItem item;
    private Collider col;

    private void Awake() => col = GetComponent<Collider>();

    public void Attach(ShipItem owner) => item = owner;

    public void FixedUpdate()
    {
        if (item.currentActualBoat == null)
        {
            transform.position = item.transform.position;
            transform.rotation = item.transform.rotation;
        }
        else if (!item.held)
        {
            MoveItemToWalkColRigidbody();
        }
    }

    public void LateUpdate()
    {
        transform.localScale = item.transform.localScale;
        col.enabled = item.gameObject.activeInHierarchy;
        if (item.currentActualBoat != null && !item.held) MoveItemToWalkColRigidbody();
    }

    public void ToggleCollider(bool on)
    {
        col.enabled = on;
        col.isTrigger = !on;
    }

    public void SetSubcollidersTriggers(bool triggers)
    {
        foreach (Collider collider in item.GetComponentsInChildren<Collider>(true))
            collider.isTrigger = triggers;
    }

    /// Puts the twin where the item is, carried from the boat's space onto the walk collider.
    public void MoveRigidbodyToWalkCol()
    {
        Transform boat = item.currentActualBoat, walkCol = item.currentWalkCol;
        transform.position = walkCol.TransformPoint(boat.InverseTransformPoint(item.transform.position));
        transform.rotation = walkCol.rotation * (Quaternion.Inverse(boat.rotation) * item.transform.rotation);
    }

    /// Puts the item where the twin is, carried from the walk collider into the boat's space.
    public void MoveItemToWalkColRigidbody()
    {
        Transform boat = item.currentActualBoat, walkCol = item.currentWalkCol;
        item.transform.position = boat.TransformPoint(walkCol.InverseTransformPoint(transform.position));
        item.transform.rotation = boat.rotation * (Quaternion.Inverse(walkCol.rotation) * transform.rotation);
    }
}

/// A crate puts the items it holds in a stack inside itself, solid colliders off, every frame.
public class CrateInventory : MonoBehaviour
{
    public List<ShipItem> containedItems = new List<ShipItem>();

    public void LateUpdate()
    {
        for (int i = 0; i < containedItems.Count; i++)
        {
            Transform itemTransform = containedItems[i].transform;
            itemTransform.position = transform.TransformPoint(new Vector3(0f, 0.1f * i, 0f));
            itemTransform.rotation = transform.rotation;
            itemTransform.localScale = Vector3.one;
            Collider collider = containedItems[i].GetComponent<Collider>();
            if (collider != null)
            {
                collider.enabled = false;
                collider.isTrigger = true;
            }
        }
    }
}

/// The window that shows a crate's contents.
public class CrateInventoryUI : MonoBehaviour
{
    public static CrateInventoryUI instance;
    public bool showingUI;
    public CrateInventory currentCrate;

    private void Awake() => instance = this;
}

/// Puts an item up for sale, and the next one once it is sold.
public class ShopItemSpawner : MonoBehaviour
{
    /// Makes the item for sale, as the shop's prefab would.
    public Func<ShipItem> makeItem;
    private ShipItem item;

    private void Start() => SpawnItem();

    private void Update()
    {
        if (item == null || item.sold) SpawnItem();
    }

    public void SpawnItem()
    {
        item = makeItem();
        item.transform.position = transform.position;
    }
}

/// A food's state: it spoils as time passes, and its look text says how far.
public class FoodState : MonoBehaviour
{
    private ShipItemFood food;
    public float spoiled;

    private void Awake() => food = GetComponent<ShipItemFood>();

    public void Update()
    {
        spoiled = Mathf.Clamp01(spoiled + Time.deltaTime * 0.001f);
        UpdateLookText();
    }

    private void UpdateLookText()
    {
        if (food != null) food.lookText = $"{food.name}: {spoiled:P3} spoiled";
    }
}

/// Cooks a food while it lies on a fire.
public class CookableFood : MonoBehaviour
{
}
