// Stand-in for the Unity engine (namespace UnityEngine): objects, components, transforms and a frame
// loop that sends the MonoBehaviour messages as the engine does. Nothing is drawn. PlayerLoop.RunFrame
// and Input.Press are the host's handles on it; they are not Unity's.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        static readonly List<Object> pendingDestroy = new List<Object>();
        internal bool destroyed;

        public string name { get; set; }

        public static implicit operator bool(Object o) => o != null && !o.destroyed;

        /// <summary>Deferred to the end of the frame, as in the engine.</summary>
        public static void Destroy(Object o)
        {
            if (o && !pendingDestroy.Contains(o)) pendingDestroy.Add(o);
        }

        /// <summary>Also what OnDestroy asks to destroy.</summary>
        internal static void FlushDestroyed()
        {
            while (pendingDestroy.Count > 0)
            {
                var o = pendingDestroy[0];
                pendingDestroy.RemoveAt(0);
                o.DestroyNow();
            }
        }

        internal virtual void DestroyNow() => destroyed = true;
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            transform.gameObject = this;
            this.components.Add(transform);
            all.Add(this);
            foreach (var type in components.Where(t => !typeof(Transform).IsAssignableFrom(t))) AddComponent(type);
        }

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            components.Add(component);
            (component as Behaviour)?.Refresh();
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        /// <summary>
        /// This includes components on inactive child objects. Unity's GetComponentsInChildren
        /// without includeInactive skips those.
        /// </summary>
        public T[] GetComponentsInChildren<T>() => GetComponents<T>().Concat(transform.children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>())).ToArray();

        public void SetActive(bool value)
        {
            if (activeSelf == value) return;
            activeSelf = value;
            RefreshTree();
        }

        /// <summary>Awake, OnEnable or OnDisable for every behaviour whose active state changed.</summary>
        internal void RefreshTree()
        {
            foreach (var behaviour in GetComponents<Behaviour>()) behaviour.Refresh();
            foreach (var child in transform.children.ToArray()) child.gameObject.RefreshTree();
        }

        /// <summary>An active object by name, or by a path of names ending in it ("Parent/Child").</summary>
        public static GameObject Find(string path)
        {
            var names = path.Split('/');
            return all.FirstOrDefault(go => go.activeInHierarchy && EndsWith(go.transform, names));
        }

        static bool EndsWith(Transform t, string[] names)
        {
            for (var i = names.Length - 1; i >= 0; i--, t = t.parent)
            {
                if (t == null || t.gameObject.name != names[i]) return false;
            }
            return true;
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            foreach (var child in transform.children.ToArray()) child.gameObject.DestroyNow();
            foreach (var component in components.ToArray()) component.DestroyNow();
            transform.SetParent(null, false);
            destroyed = true;
            all.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();

        internal override void DestroyNow()
        {
            gameObject.components.Remove(this);
            destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        bool isEnabled = true;
        bool awoken;
        internal bool running;

        public bool enabled
        {
            get => isEnabled;
            set { isEnabled = value; Refresh(); }
        }

        internal void Refresh()
        {
            if (destroyed || !gameObject.activeInHierarchy && !running) return;
            if (!awoken)
            {
                awoken = true;
                Send("Awake");
            }
            var shouldRun = isEnabled && gameObject.activeInHierarchy;
            if (shouldRun == running) return;
            running = shouldRun;
            Send(shouldRun ? "OnEnable" : "OnDisable");
        }

        internal override void DestroyNow()
        {
            if (running)
            {
                running = false;
                Send("OnDisable");
            }
            if (awoken) Send("OnDestroy");
            base.DestroyNow();
        }

        /// <summary>Runs the named message if the behaviour's class declares it, public or not.</summary>
        internal void Send(string message)
        {
            var key = (GetType(), message);
            if (!messages.TryGetValue(key, out var method))
            {
                for (var type = GetType(); method == null && type != null; type = type.BaseType)
                {
                    method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                messages[key] = method;
            }
            try
            {
                method?.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                // The engine logs an exception thrown by a message and goes on.
                Debug.Log(e.InnerException);
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        /// <summary>
        /// worldPositionStays is ignored here, since these transforms hold no position.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
            gameObject.RefreshTree();
        }

        public void DetachChildren()
        {
            foreach (var child in children.ToArray()) child.SetParent(null, true);
        }
    }

    public class RectTransform : Transform
    {
        /// <summary>
        /// These are plain fields, so setting one leaves the others unchanged. In Unity, offsetMin
        /// and offsetMax are computed from the anchors, anchoredPosition and sizeDelta.
        /// </summary>
        public Vector2 anchorMin, anchorMax, pivot, anchoredPosition, sizeDelta, offsetMin, offsetMax;
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f, 1f);
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public class Sprite : Object
    {
    }

    public static class Mathf
    {
        public static int Clamp(int value, int min, int max) => Math.Min(Math.Max(value, min), max);
    }

    public enum KeyCode
    {
        /// <summary>
        /// The numbers behind these names count up from zero and do not match Unity's KeyCode
        /// values, so only the names carry over.
        /// </summary>
        None, Backspace, Tab, Return, Escape, Space, BackQuote,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();

        /// <summary>True only in the frame the key went down.</summary>
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);

        /// <summary>Not Unity's: the host's key press, down for the coming frame.</summary>
        public static void Press(KeyCode key) => down.Add(key);

        internal static void EndFrame() => down.Clear();
    }

    public static class Time
    {
        /// <summary>
        /// Advances only by the deltaTime passed to RunFrame, after that frame's Update and
        /// LateUpdate, and not with the real clock as in Unity.
        /// </summary>
        public static float unscaledTime { get; internal set; }
    }

    public static class Debug
    {
        public static void Log(object message) => System.Console.WriteLine(message);
    }

    /// <summary>Not Unity's: the host runs the engine's frames through this.</summary>
    public static class PlayerLoop
    {
        /// <summary>Update, then LateUpdate, on every running behaviour, then the pending destroys.</summary>
        public static void RunFrame(float deltaTime)
        {
            // Start is never sent here, unlike Unity, which calls it once before a behaviour's
            // first Update.
            var live = GameObject.all.Where(go => go.activeInHierarchy).SelectMany(go => go.GetComponents<Behaviour>()).ToArray();
            foreach (var behaviour in live.Where(b => b.running)) behaviour.Send("Update");
            foreach (var behaviour in live.Where(b => b.running)) behaviour.Send("LateUpdate");
            Object.FlushDestroyed();
            Time.unscaledTime += deltaTime;
            Input.EndFrame();
        }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
    }
}
