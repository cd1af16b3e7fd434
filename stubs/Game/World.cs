// Stand-in for the game's settings and shared references, the dirt painter, the volumetric fog, the sails'
// wind shadow check and the outline library (cakeslice). Rendering itself is not rebuilt: the fields
// named "drawn" or "rendered" stand for what would have been drawn.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// The game's settings.
public static class Settings
{
    public static bool clothRopes = true;
    public static bool volufogOn = true;
}

public static class GameState
{
    public static bool shipyardUpdatingOrder;
}

public static class Refs
{
    /// The player's body.
    public static GameObject observerMirror;
}

/// Paints dirt off the boats into a render texture, through the camera on its object.
public class MasterPainter : MonoBehaviour
{
    public static MasterPainter instance;
    public int texturesApplied;

    public void Awake() => instance = this;

    /// Applies a clean to the render texture.
    public void DoApplyRenderTex() => texturesApplied++;
}

public class VolufogManager : MonoBehaviour
{
    public static VolufogManager instance;
    public SimpleLightScattering sunFog;
    public SimpleLightScattering moonFog;

    private void Awake() => instance = this;
}

/// The light-scattering effect on a camera, lit by a directional light's attachment.
public class SimpleLightScattering : MonoBehaviour
{
    public DirectionalLightAttachment attachment;
    public int Downsample = 2;
    public Vector3 renderedDirection;

    private void Start() => attachment.InitRendering(Downsample, GetComponent<Camera>()!);

    private void Update() => renderedDirection = attachment.lightDirection;
}

/// Follows its directional light for the scattering effect, once its rendering is set up.
public class DirectionalLightAttachment : MonoBehaviour
{
    private bool Initialized;
    public Camera renderCamera;
    public int downsample;
    public Vector3 lightDirection;

    public void InitRendering(int downsample, Camera camera)
    {
        this.downsample = downsample;
        renderCamera = camera;
        Initialized = true;
    }

    private void Update()
    {
        if (Initialized) lightDirection = transform.forward;
    }
}

/// Checks, a step a frame, whether something solid stands between the sail and the wind.
public class SailShadowCol : MonoBehaviour
{
    public Vector3 windFrom = Vector3.forward;
    public float reach = 20f;
    public bool inShadow;

    private void Start() => StartCoroutine(CheckShadow());

    public IEnumerator CheckShadow()
    {
        while (true)
        {
            inShadow = Physics.Raycast(transform.position, windFrom, reach);
            yield return null;
        }
    }
}

namespace cakeslice
{
    /// A set that keeps its items in a linked list, in the order they were added.
    public class LinkedSet<T> : IEnumerable<T> where T : class
    {
        private readonly LinkedList<T> list = new LinkedList<T>();
        private readonly Dictionary<T, LinkedListNode<T>> nodes = new Dictionary<T, LinkedListNode<T>>();

        public void Add(T item)
        {
            if (!nodes.ContainsKey(item)) nodes[item] = list.AddLast(item);
        }

        public void Remove(T item)
        {
            if (!nodes.TryGetValue(item, out LinkedListNode<T> node)) return;
            list.Remove(node);
            nodes.Remove(item);
        }

        public IEnumerator<T> GetEnumerator() => list.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// An outline drawn around its object while the component is on.
    public class Outline : MonoBehaviour
    {
        private void OnEnable() => OutlineEffect.Instance?.AddOutline(this);
        private void OnDisable() => OutlineEffect.Instance?.RemoveOutline(this);
    }

    /// The outline camera: before each render it clears its outline buffer and draws every outline into it.
    public class OutlineEffect : MonoBehaviour
    {
        public static OutlineEffect Instance;
        private readonly LinkedSet<Outline> outlines = new LinkedSet<Outline>();
        public readonly List<Outline> drawn = new List<Outline>();

        private void Awake() => Instance = this;

        public void AddOutline(Outline outline) => outlines.Add(outline);
        public void RemoveOutline(Outline outline) => outlines.Remove(outline);

        public void OnPreRender()
        {
            drawn.Clear();
            drawn.AddRange(outlines);
        }
    }
}
