// Stand-in for the Unity engine's object model and player loop (UnityEngine, UnityEngine.SceneManagement):
// objects, game objects, components, transforms, MonoBehaviour messages, time, input, cursor, screen and camera.
// The class Engine is the stand-in's own host API: the example host steps the player loop one frame at a time.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        static readonly List<Object> live = new List<Object>();
        internal bool destroyed;
        string objectName = "";
        public Object() => live.Add(this);
        public virtual string name { get => objectName; set => objectName = value; }
        internal static IEnumerable<Object> Live => live.Where(o => !o.destroyed).ToArray();
        internal static void Compact() => live.RemoveAll(o => o.destroyed);
        internal static void DestroyAll() { foreach (var o in live.ToArray()) if (o is GameObject g && g.transform.parent == null) Destroy(g); foreach (var o in live) o.destroyed = true; live.Clear(); }

        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static bool operator ==(Object a, Object b) => !a || !b ? !a && !b : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other ? this == other : o == null && !this;
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name + " (" + GetType().Name + ")";

        // Destruction is immediate here: the object reads as null at once and its behaviours get OnDestroy.
        public static void Destroy(Object o) { if (o) o.Destroyed(); }
        internal virtual void Destroyed() => destroyed = true;

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => Live.OfType<T>()
            .Where(o => !(o is Component c) || c.gameObject.activeInHierarchy && (!(c is Behaviour b) || b.enabled)).ToArray();

        public static T Instantiate<T>(T original) where T : Object
        {
            // Game object and component clones keep the source's name in this stub. Unity's
            // Instantiate names the copy "name(Clone)". Only plain objects, below, get that suffix
            // here.
            if (original is GameObject g) return (T)(Object)Clone(g, null);
            if (original is Component c) return (T)(Object)Clone(c.gameObject, null).GetComponent(c.GetType());
            var copy = (T)original.MemberwiseClone();
            copy.name = original.name + "(Clone)";
            live.Add(copy);
            return copy;
        }
        static GameObject Clone(GameObject source, Transform parent)
        {
            var go = new GameObject(source.name) { layer = source.layer, tag = source.tag };
            go.SetActive(false);
            Transform t = go.transform, s = source.transform;
            if (parent) t.SetParent(parent, false);
            t.localPosition = s.localPosition; t.localRotation = s.localRotation; t.localScale = s.localScale;
            foreach (var c in source.components.Where(c => !(c is Transform)))
            {
                // Components are copied field by field, so references to other objects in the
                // copied hierarchy still point at the originals. Unity instead remaps such
                // references to the new copies and does not copy non-serialized fields.
                var copy = (Component)c.MemberwiseClone();
                copy.gameObject = go; copy.awoken = copy.started = false; live.Add(copy);
                go.components.Add(copy);
                if (copy is MonoBehaviour m) Engine.behaviours.Add(m);
                if (copy is Collider collider) Physics.colliders.Add(collider);
                if (copy is Rigidbody body) Physics.bodies.Add(body);
            }
            foreach (Transform child in s.children.ToArray()) Clone(child.gameObject, t);
            go.SetActive(source.activeSelf);
            return go;
        }
    }

    public sealed class GameObject : Object
    {
        // The game object a component is being added to; Component's constructor takes it, so a component's own
        // constructor can already use gameObject and transform.
        [ThreadStatic] internal static GameObject adding;
        internal readonly List<Component> components = new List<Component>();
        bool active = true;
        public int layer;
        public string tag = "Untagged";
        public Transform transform { get; }
        public GameObject() : this("New Game Object") { }
        public GameObject(string name) { this.name = name; transform = AddComponent<Transform>(); }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (value == active) return;
            bool before = activeInHierarchy;
            active = value;
            // Activation sends only Awake. This stub never sends OnEnable or OnDisable, which
            // Unity sends whenever a behaviour becomes enabled or disabled.
            if (!before && activeInHierarchy) Engine.Awaken(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            adding = this;
            Component c;
            try { c = (Component)Activator.CreateInstance(type, true); }
            catch (TargetInvocationException e) { throw e.InnerException; }
            finally { adding = null; }
            components.Add(c);
            if (c is MonoBehaviour m) { Engine.behaviours.Add(m); if (activeInHierarchy) Engine.Awaken(m); }
            return c;
        }
        public Component GetComponent(Type type) => components.FirstOrDefault(c => c && type.IsInstanceOfType(c));
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault(c => (c as Object));
        public T[] GetComponents<T>() => components.OfType<T>().Where(c => (c as Object)).ToArray();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            void Walk(GameObject g)
            {
                if (!includeInactive && !g.activeInHierarchy) return;
                found.AddRange(g.GetComponents<T>());
                foreach (var child in g.transform.children) Walk(child.gameObject);
            }
            Walk(this);
            return found.ToArray();
        }

        internal override void Destroyed()
        {
            foreach (var child in transform.children.ToArray()) child.gameObject.Destroyed();
            foreach (var c in components.ToArray()) c.Destroyed();
            transform.Detach();
            base.Destroyed();
        }
    }

    public class Component : Object
    {
        internal bool awoken, started;
        protected Component() => gameObject = GameObject.adding;
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        internal override void Destroyed()
        {
            if (this is MonoBehaviour m && awoken) Engine.Send(m, "OnDestroy");
            gameObject.components.Remove(this);
            base.Destroyed();
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => this && enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour { }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// No Awake is sent to the new instance in this stub, unlike Unity, where CreateInstance
        /// calls a ScriptableObject's Awake.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentTransform;
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => parentTransform; set => SetParent(value); }
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (var part in path.Split('/')) { t = t.children.FirstOrDefault(c => c.name == part); if (!t) return null; }
            return t;
        }
        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t; t = t.parent) if (t == p) return true;
            return false;
        }
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 position = this.position, scale = lossyScale; Quaternion rotation = this.rotation;
            bool before = gameObject.activeInHierarchy;
            Detach();
            parentTransform = p;
            p?.children.Add(this);
            if (worldPositionStays)
            {
                this.position = position; this.rotation = rotation;
                Vector3 ps = p ? p.lossyScale : Vector3.one;
                localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
            }
            if (!before && gameObject.activeInHierarchy) Engine.Awaken(gameObject);
        }
        internal void Detach() { parentTransform?.children.Remove(this); parentTransform = null; }

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 local = localPosition + localRotation * Vector3.Scale(localScale, p);
            return parent ? parent.TransformPoint(local) : local;
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 local = Quaternion.Inverse(localRotation) * ((parent ? parent.InverseTransformPoint(p) : p) - localPosition);
            return new Vector3(local.x / localScale.x, local.y / localScale.y, local.z / localScale.z);
        }
        public Vector3 position
        {
            get => parent ? parent.TransformPoint(localPosition) : localPosition;
            set => localPosition = parent ? parent.InverseTransformPoint(value) : value;
        }
        public Quaternion rotation
        {
            get => parent ? parent.rotation * localRotation : localRotation;
            set => localRotation = parent ? Quaternion.Inverse(parent.rotation) * value : value;
        }
        public Vector3 lossyScale => parent ? Vector3.Scale(parent.lossyScale, localScale) : localScale;
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = .02f;
        public static int frameCount { get; internal set; }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        LeftShift = 304, LeftControl = 306, Mouse0 = 323, Mouse1
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>();
        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        // Host side: a pressed key is held until released and reads as down during the next frame.
        public static void Press(KeyCode key) { if (held.Add(key)) down.Add(key); }
        public static void Release(KeyCode key) => held.Remove(key);
        internal static void EndFrame() => down.Clear();
        internal static void Reset() { held.Clear(); EndFrame(); }
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public sealed class Camera : Behaviour
    {
        public float fieldOfView = 60;
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.gameObject.tag == "MainCamera");
        public Ray ViewportPointToRay(Vector3 p)
        {
            float tan = Mathf.Sin(fieldOfView * Mathf.Deg2Rad / 2) / Mathf.Cos(fieldOfView * Mathf.Deg2Rad / 2);
            var local = new Vector3((2 * p.x - 1) * tan * Screen.width / Screen.height, (2 * p.y - 1) * tan, 1);
            return new Ray(transform.position, transform.rotation * local);
        }
    }

    public static class Engine
    {
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        static float fixedLag;
        // Other stand-ins with static state clear it here.
        public static event Action Resetting;
        // Exceptions thrown by a behaviour are reported here, and the loop goes on, as in the engine.
        public static Action<string> Log = Console.Error.WriteLine;

        internal static void Send(MonoBehaviour b, string message)
        {
            var type = b.GetType();
            if (!messages.TryGetValue((type, message), out var method))
            {
                for (var t = type; method == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(type, message)] = method;
            }
            try { method?.Invoke(b, null); }
            catch (TargetInvocationException e) { Log(type.Name + "." + message + ": " + e.InnerException); }
        }
        internal static void Awaken(MonoBehaviour b) { if (b.awoken) return; b.awoken = true; Send(b, "Awake"); }
        internal static void Awaken(GameObject g) { foreach (var b in g.GetComponentsInChildren<MonoBehaviour>()) Awaken(b); }

        static void Each(string message)
        {
            foreach (var b in behaviours.ToArray()) if (b.isActiveAndEnabled && b.started) Send(b, message);
        }

        // One frame of the player loop.
        public static void Step(float deltaTime = .02f)
        {
            Time.frameCount++;
            Time.time += deltaTime; Time.unscaledTime += deltaTime;
            foreach (var b in behaviours.ToArray())
                if (b.isActiveAndEnabled && b.awoken && !b.started) { b.started = true; Send(b, "Start"); }
            for (fixedLag += deltaTime; fixedLag >= Time.fixedDeltaTime - 1e-5f; fixedLag -= Time.fixedDeltaTime)
            {
                Time.deltaTime = Time.fixedDeltaTime;
                Each("FixedUpdate");
                Physics.Simulate(Time.fixedDeltaTime);
            }
            Time.deltaTime = deltaTime;
            Each("Update");
            Each("LateUpdate");
            GUI.Drawn.Clear();
            Each("OnGUI");
            Input.EndFrame();
            behaviours.RemoveAll(b => !b);
            Object.Compact();
        }

        // Destroys every object and clears the engine's state, so that a new world starts blank.
        public static void Reset()
        {
            Object.DestroyAll();
            behaviours.Clear();
            Physics.Reset();
            Input.Reset();
            Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
            Time.time = Time.unscaledTime = Time.deltaTime = fixedLag = 0; Time.frameCount = 0;
            SceneManagement.SceneManager.Reset();
            Resetting?.Invoke();
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        static Scene active;
        public static event Events.UnityAction<Scene, Scene> activeSceneChanged;
        // The scene becomes active at once and activeSceneChanged is raised.
        public static void LoadScene(string name)
        {
            Scene before = active;
            active = new Scene { name = name };
            activeSceneChanged?.Invoke(before, active);
        }
        internal static void Reset() { active = default; activeSceneChanged = null; }
    }
}
