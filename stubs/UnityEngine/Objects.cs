// Stand-in for the engine's object model: Object with the engine's null rules, GameObject with its
// components and active state, Component, Behaviour, MonoBehaviour with coroutines, and Transform with a
// parent hierarchy. Messages (Awake, OnEnable, OnDisable, OnDestroy) are sent by reflection, as the engine does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        private static int lastInstanceId;
        private readonly int instanceId = ++lastInstanceId;
        internal bool destroyed;

        public string name { get; set; } = "";

        public int GetInstanceID() => instanceId;

        /// A destroyed object equals null, while `is null` and ReferenceEquals still see the reference.
        public static bool operator ==(Object a, Object b)
        {
            bool aIsNull = a is null || a.destroyed, bIsNull = b is null || b.destroyed;
            return aIsNull || bIsNull ? aIsNull && bIsNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object obj) => obj is not null && !obj.destroyed;

        public override bool Equals(object other) => other is Object obj && this == obj;
        public override int GetHashCode() => instanceId;

        /// Destroys at once: a GameObject with its children and components, or one component.
        public static void Destroy(Object obj)
        {
            // Unity waits until after the current Update loop to destroy an object. This stub
            // removes the object, its children and its components at once, so it compares equal to
            // null straight after the call.
            if (obj is GameObject gameObject)
            {
                foreach (Transform child in gameObject.transform.children.ToList()) Destroy(child.gameObject);
                foreach (Component component in gameObject.components.ToList()) Destroy(component);
                gameObject.transform.parent = null;
                GameObject.all.Remove(gameObject);
            }
            else if (obj is Component component && !component.destroyed)
            {
                if (component is Behaviour behaviour && behaviour.IsRunning) Message.Send(behaviour, "OnDisable");
                if (component is MonoBehaviour script && script.awoken) Message.Send(script, "OnDestroy");
                // A Transform is removed here like any other component, whereas Unity refuses to
                // destroy a Transform and logs an error.
                component.gameObject.components.Remove(component);
            }
            obj.destroyed = true;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name = "")
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            all.Add(this);
        }

        public Transform transform { get; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        /// Adds a component; a script on an active object is woken (Awake, then OnEnable) at once.
        public T AddComponent<T>() where T : Component
        {
            var component = (T)Activator.CreateInstance(typeof(T), true);
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour script && activeInHierarchy) script.Wake();
            return component;
        }

        public T GetComponent<T>() where T : class => components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class
        {
            var found = new List<T>();
            Collect(transform, found, includeInactive);
            return found.ToArray();
        }

        private static void Collect<T>(Transform at, List<T> found, bool includeInactive) where T : class
        {
            if (!includeInactive && !at.gameObject.activeInHierarchy) return;
            found.AddRange(at.gameObject.components.OfType<T>());
            foreach (Transform child in at.children) Collect(child, found, includeInactive);
        }

        /// Behaviours that become active are woken or get OnEnable; those that stop get OnDisable.
        public void SetActive(bool value)
        {
            if (activeSelf == value) return;
            var behaviours = GetComponentsInChildren<Behaviour>(true);
            var wasRunning = behaviours.Select(behaviour => behaviour.IsRunning).ToArray();
            activeSelf = value;
            for (int i = 0; i < behaviours.Length; i++)
            {
                Behaviour behaviour = behaviours[i];
                if (behaviour is MonoBehaviour script && !script.awoken && behaviour.gameObject.activeInHierarchy) script.Wake();
                else if (behaviour.IsRunning != wasRunning[i]) Message.Send(behaviour, behaviour.IsRunning ? "OnEnable" : "OnDisable");
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>(bool includeInactive = false) where T : class =>
            gameObject.GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class =>
            gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        private bool isEnabled = true;

        /// A change on a running object sends OnEnable or OnDisable.
        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value) return;
                bool wasRunning = IsRunning;
                isEnabled = value;
                if (wasRunning != IsRunning) Message.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }

        internal bool IsRunning => isEnabled && !destroyed && gameObject.activeInHierarchy &&
                                   (this is not MonoBehaviour script || script.awoken);
    }

    public sealed class Coroutine
    {
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
        private readonly List<IEnumerator> coroutines = new List<IEnumerator>();

        internal void Wake()
        {
            awoken = true;
            Message.Send(this, "Awake");
            if (enabled && !destroyed) Message.Send(this, "OnEnable");
        }

        /// Runs the routine up to its first yield now, then one step a frame after Update.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // The routine starts even when the object is inactive, whereas Unity refuses to start
            // a coroutine on an inactive object and logs an error.
            if (Message.Step(routine)) coroutines.Add(routine);
            return new Coroutine();
        }

        internal void StepCoroutines()
        {
            foreach (IEnumerator routine in coroutines.ToList())
                if (!Message.Step(routine)) coroutines.Remove(routine);
        }
    }

    public enum Space
    {
        World,
        Self,
    }

    public sealed class Transform : Component
    {
        private Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        /// Setting the parent keeps the world position and rotation.
        public Transform parent
        {
            get => parentTransform;
            set
            {
                // Only the world position and rotation are kept. Unity's parent setter also
                // changes the local scale to keep the world scale, while this stub leaves the
                // local scale as it was.
                Vector3 worldPosition = position;
                Quaternion worldRotation = rotation;
                parentTransform?.children.Remove(this);
                parentTransform = value;
                value?.children.Add(this);
                position = worldPosition;
                rotation = worldRotation;
            }
        }

        public Vector3 position
        {
            get => parentTransform is null ? localPosition : parentTransform.TransformPoint(localPosition);
            set => localPosition = parentTransform is null ? value : parentTransform.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentTransform is null ? localRotation : parentTransform.rotation * localRotation;
            set => localRotation = parentTransform is null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }

        public Vector3 lossyScale => parentTransform is null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 point) => position + rotation * Vector3.Scale(lossyScale, point);

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 scale = lossyScale;
            return Vector3.Scale(Quaternion.Inverse(rotation) * (point - position), new Vector3(1f / scale.x, 1f / scale.y, 1f / scale.z));
        }

        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

        public void LookAt(Transform target, Vector3 worldUp) => rotation = Quaternion.LookRotation(target.position - position, worldUp);

        public void Rotate(Vector3 eulers, Space relativeTo = Space.Self)
        {
            if (relativeTo == Space.Self) localRotation = localRotation * Quaternion.Euler(eulers);
            else rotation = Quaternion.Euler(eulers) * rotation;
        }
    }
}
