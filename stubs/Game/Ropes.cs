// Stand-in for the game's ropes: RopeEffect, which draws a rope between its own transform (the rope end)
// and its attachment, as a flat line or as a 3D cloth rope; the cloth rope; and a boat's mooring line.
using UnityEngine;

public class RopeEffect : MonoBehaviour
{
    /// How far from the player a rope is still drawn.
    private const float DrawDistance = 150f;

    public Transform attachment;
    public bool sheet;
    public bool jibSheet;
    public float currentRopeLength = 1f;
    public float totalRopeLength = 0.6f;
    public float ropeWidth = 0.03f;
    public float attachedSailArea;
    public float curveRate;

    private LineRenderer lineRenderer;
    private ClothRope clothRope;
    private float distanceCheckTimer;
    private bool outOfRange;
    private Transform attachmentOne;
    private Transform attachmentTwo;

    public void Start()
    {
        lineRenderer = GetComponent<LineRenderer>();
        clothRope = GetComponentInChildren<ClothRope>(true);
    }

    public void LateUpdate()
    {
        if (attachment == null) return;
        distanceCheckTimer -= Time.deltaTime;
        if (distanceCheckTimer <= 0f)
        {
            CheckDistance();
            distanceCheckTimer = 1f;
        }
        bool drawCloth = Settings.clothRopes && clothRope != null && !outOfRange;
        lineRenderer.enabled = !drawCloth && !outOfRange;
        if (clothRope != null) clothRope.gameObject.SetActive(drawCloth);
        if (outOfRange) return;

        UpdateAttachments();
        ApplyLimits();
        UpdateTension();
        DisplayRope();
        if (drawCloth) clothRope.UpdateRope();
    }

    public void OnDestroy()
    {
        // The rope's objects go with it; nothing else is kept.
    }

    private void CheckDistance()
    {
        outOfRange = Refs.observerMirror != null &&
                     Vector3.Distance(Refs.observerMirror.transform.position, transform.position) > DrawDistance;
    }

    /// The higher end comes first, except on sheets, which always start at their attachment.
    private void UpdateAttachments()
    {
        bool ropeEndIsUp = !sheet && !jibSheet && transform.position.y >= attachment.position.y;
        attachmentOne = ropeEndIsUp ? transform : attachment;
        attachmentTwo = ropeEndIsUp ? attachment : transform;
    }

    private void ApplyLimits()
    {
        currentRopeLength = Mathf.Clamp01(currentRopeLength);
        totalRopeLength = Mathf.Clamp01(totalRopeLength);
    }

    /// Turns the ends towards each other and bends them by the rope's slack, about the world's up.
    private void UpdateTension()
    {
        attachmentOne.LookAt(attachmentTwo, Vector3.up);
        attachmentTwo.LookAt(attachmentOne, Vector3.up);
        float freedom = 1f - totalRopeLength;
        curveRate = freedom * currentRopeLength * 0.75f;
        float uprightness = (90f - Vector3.Angle(attachmentTwo.forward, Vector3.up)) / 90f;
        attachmentOne.Rotate(Vector3.right * (0.5f - 0.5f * uprightness) * freedom * 180f, Space.Self);
        attachmentTwo.Rotate(Vector3.right * (0.5f + 0.5f * uprightness) * freedom * 180f, Space.Self);
    }

    private void DisplayRope()
    {
        lineRenderer.SetPosition(0, attachmentOne.position);
        lineRenderer.SetPosition(1, attachmentTwo.position);
    }
}

/// The 3D rope: a cloth laid along its rope.
public class ClothRope : MonoBehaviour
{
    public RopeEffect rope;
    public SkinnedMeshRenderer skinned;

    public void UpdateRope()
    {
        Vector3 start = rope.transform.position, end = rope.attachment.position;
        transform.position = (start + end) * 0.5f;
        transform.rotation = Quaternion.LookRotation(end - start, Vector3.up);
        transform.localScale = new Vector3(rope.ropeWidth, rope.ropeWidth, Vector3.Distance(start, end));
    }
}

/// A boat's mooring line, which the player can pick up and tie to a mooring.
public class PickupableBoatMooringRope : MonoBehaviour
{
    public GoPointer held;
    public Transform mooredTo;
    public Rigidbody boatRigidbody;
    private Vector3 initialLocalPosition;

    private void Awake() => initialLocalPosition = transform.localPosition;

    public bool IsMoored() => mooredTo != null;

    public bool IsAtInitialPos() => (transform.localPosition - initialLocalPosition).sqrMagnitude < 0.0001f;

    public Rigidbody GetBoatRigidbody() => boatRigidbody;
}
