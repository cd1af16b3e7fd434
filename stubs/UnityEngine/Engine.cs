// Stand-in for the engine's runtime: Time, Random, Physics (sphere colliders and raycasts), Camera,
// Collider, the renderers and Rigidbody, and the frame loop (EngineLoop.RunFrame) that drives the
// scripts by reflection. Renderer.isVisible is set from outside, as the renderer would set it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float time { get; internal set; }
        public static float deltaTime => 0.02f;
        public static float fixedTime { get; internal set; }
        public static float fixedDeltaTime => 0.02f;
    }

    public static class Random
    {
        private static readonly System.Random source = new System.Random();

        public static float Range(float min, float max) => min + (float)source.NextDouble() * (max - min);
    }

    public class Camera : Behaviour
    {
        /// The first enabled camera tagged MainCamera.
        public static Camera main => GameObject.all
            .Where(gameObject => gameObject.tag == "MainCamera" && gameObject.activeInHierarchy)
            .Select(gameObject => gameObject.GetComponent<Camera>())
            .FirstOrDefault(camera => camera != null && camera.enabled);
    }

    /// A sphere of half the object's scale, as far as raycasts are concerned.
    public class Collider : Component
    {
        internal Vector3 syncedPosition;
        internal float syncedRadius;

        public bool isTrigger { get; set; }
        public bool enabled { get; set; } = true;
    }

    public class Rigidbody : Component
    {
    }

    public class Renderer : Component
    {
        private bool seen = true;

        public bool enabled { get; set; } = true;

        public bool isVisible
        {
            get => seen && enabled && gameObject.activeInHierarchy;
            set => seen = value;
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
    }

    public class LineRenderer : Renderer
    {
        private readonly Vector3[] positions = new Vector3[2];

        public void SetPosition(int index, Vector3 position) => positions[index] = position;
    }

    public static class Physics
    {
        /// While on, a query first moves the colliders to where their transforms are now; while off,
        /// it sees them where the last physics step left them.
        public static bool autoSyncTransforms { get; set; } = true;

        public static void SyncTransforms()
        {
            foreach (Collider collider in Colliders())
            {
                collider.syncedPosition = collider.transform.position;
                collider.syncedRadius = collider.transform.lossyScale.x * 0.5f;
            }
        }

        /// True when the ray passes through a solid collider within maxDistance; one it starts in is not hit.
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance)
        {
            if (autoSyncTransforms) SyncTransforms();
            Vector3 unit = direction.normalized;
            foreach (Collider collider in Colliders())
            {
                if (!collider.enabled || collider.isTrigger || !collider.gameObject.activeInHierarchy) continue;
                Vector3 toCentre = collider.syncedPosition - origin;
                float along = Vector3.Dot(toCentre, unit);
                float radius = collider.syncedRadius;
                if (toCentre.sqrMagnitude > radius * radius && along > 0f && along - radius < maxDistance &&
                    (toCentre - unit * along).sqrMagnitude < radius * radius)
                    return true;
            }
            return false;
        }

        private static IEnumerable<Collider> Colliders() =>
            GameObject.all.SelectMany(gameObject => gameObject.components.OfType<Collider>());
    }

    /// The engine's frame loop, one call a frame.
    public static class EngineLoop
    {
        /// Advances Time by one frame and one physics step, then sends Start (once), FixedUpdate,
        /// Update, steps the coroutines, sends LateUpdate, then OnPreRender on each enabled camera's object.
        public static void RunFrame()
        {
            Time.frameCount++;
            Time.time += Time.deltaTime;
            Time.fixedTime += Time.fixedDeltaTime;
            foreach (MonoBehaviour script in Scripts())
            {
                if (script.started || !script.IsRunning) continue;
                script.started = true;
                Message.Send(script, "Start");
            }
            Physics.SyncTransforms();
            SendToAll("FixedUpdate");
            SendToAll("Update");
            foreach (MonoBehaviour script in Scripts())
                if (!script.destroyed && script.gameObject.activeInHierarchy) script.StepCoroutines();
            SendToAll("LateUpdate");
            foreach (Camera camera in GameObject.all.Select(gameObject => gameObject.GetComponent<Camera>()).ToList())
            {
                if (camera == null || !camera.IsRunning) continue;
                foreach (MonoBehaviour script in camera.gameObject.components.OfType<MonoBehaviour>().ToList())
                    Message.Send(script, "OnPreRender");
            }
        }

        public static void RunFrames(int count)
        {
            for (int i = 0; i < count; i++) RunFrame();
        }

        private static List<MonoBehaviour> Scripts() =>
            GameObject.all.SelectMany(gameObject => gameObject.components.OfType<MonoBehaviour>()).ToList();

        private static void SendToAll(string message)
        {
            foreach (MonoBehaviour script in Scripts()) Message.Send(script, message);
        }
    }

    /// Calls a script's message method by name, on running behaviours only (Awake and OnDestroy aside),
    /// and logs what it throws, as the engine does.
    internal static class Message
    {
        private static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        public static void Send(Behaviour behaviour, string message)
        {
            bool always = message == "Awake" || message == "OnDestroy" || message == "OnDisable";
            if (!always && !behaviour.IsRunning) return;
            MethodInfo method = Find(behaviour.GetType(), message);
            if (method is null) return;
            try { method.Invoke(behaviour, null); }
            catch (TargetInvocationException error) { LogException(error.InnerException ?? error); }
        }

        /// One step of a coroutine; false once it has ended or thrown.
        public static bool Step(IEnumerator routine)
        {
            try { return routine.MoveNext(); }
            catch (Exception error)
            {
                LogException(error);
                return false;
            }
        }

        private static MethodInfo Find(Type type, string message)
        {
            if (methods.TryGetValue((type, message), out MethodInfo found)) return found;
            for (Type at = type; at is not null && found is null; at = at.BaseType)
                found = at.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return methods[(type, message)] = found;
        }

        private static void LogException(Exception error) => Console.WriteLine($"[Exception] {error}");
    }
}
