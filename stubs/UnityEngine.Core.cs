// Stand-in for the Unity engine (UnityEngine, .SceneManagement, .XR, .Rendering): the object model,
// transforms, cameras with a real perspective projection, input, time, GL line recording and the
// frame loop. Unity is not served by any registry and does not run here; EngineLoop at the bottom
// is the handle a host (the example, the tests) uses to press keys and step frames.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        internal bool destroyed;
        private string objectName = "";

        public virtual string name { get => objectName; set => objectName = value; }
        public HideFlags hideFlags { get; set; }

        /// <summary>Immediate here; afterwards the object compares equal to null.</summary>
        public static void Destroy(Object obj) { if (obj) obj.DestroyNow(); }

        internal virtual void DestroyNow() { destroyed = true; }

        public static T FindObjectOfType<T>() where T : Object => Active<T>().FirstOrDefault();

        /// <summary>The components of type T on active objects, in the order the objects were made.</summary>
        internal static List<T> Active<T>() where T : Object =>
            GameObject.all.Where(go => go.activeInHierarchy).SelectMany(go => go.components).OfType<T>().ToList();

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => base.Equals(other);
        public override int GetHashCode() => base.GetHashCode();
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class RequireComponent : Attribute
    {
        public readonly Type type;
        public RequireComponent(Type type) { this.type = type; }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;

        public Transform transform { get; private set; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            all.Add(this);
        }

        private void Attach(Component c) { c.gameObject = this; components.Add(c); }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(req.type) == null) AddComponent(req.type);
            var c = (Component)Activator.CreateInstance(type);
            if (c is Transform t)
            {
                // A RectTransform replaces the plain Transform and keeps its place in the hierarchy.
                t.TakeOver(transform);
                components.Remove(transform);
                transform = t;
            }
            Attach(c);
            if (c is MonoBehaviour mb)
            {
                mb.Send("Awake");
                if (activeInHierarchy) mb.Send("OnEnable");
            }
            return c;
        }

        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public Component GetComponent(string typeName) => components.FirstOrDefault(c => c.GetType().Name == typeName);
        public T GetComponentInChildren<T>() where T : Component => GetComponentsInChildren<T>().FirstOrDefault();

        /// <summary>This object first, then its children depth first.</summary>
        public List<T> GetComponentsInChildren<T>() where T : Component
        {
            var found = components.OfType<T>().ToList();
            foreach (var child in transform.children) found.AddRange(child.gameObject.GetComponentsInChildren<T>());
            return found;
        }

        public void SetActive(bool value)
        {
            var behaviours = GetComponentsInChildren<MonoBehaviour>();
            var wasRunning = behaviours.Select(b => b.gameObject.activeInHierarchy).ToList();
            active = value;
            for (int i = 0; i < behaviours.Count; i++)
            {
                bool running = behaviours[i].gameObject.activeInHierarchy;
                if (running != wasRunning[i]) behaviours[i].Send(running ? "OnEnable" : "OnDisable");
            }
        }

        /// <summary>By name, or by a path of names such as "A/B/C" ending at the object; active objects only.</summary>
        public static GameObject Find(string name) => all.FirstOrDefault(go =>
        {
            if (!go.activeInHierarchy) return false;
            string path = go.name;
            for (var p = go.transform.parent; p != null; p = p.parent) path = p.gameObject.name + "/" + path;
            return path == name || path.EndsWith("/" + name);
        });

        internal override void DestroyNow()
        {
            foreach (var child in transform.children.ToList()) child.gameObject.DestroyNow();
            bool running = activeInHierarchy;
            foreach (var c in components.ToList())
            {
                if (running && c is MonoBehaviour mb) mb.Send("OnDisable");
                c.destroyed = true;
            }
            transform.SetParent(null);
            all.Remove(this);
            destroyed = true;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() where T : Component => gameObject.GetComponentInChildren<T>();
        public List<T> GetComponentsInChildren<T>() where T : Component => gameObject.GetComponentsInChildren<T>();

        internal override void DestroyNow()
        {
            if (this is MonoBehaviour mb && gameObject.activeInHierarchy) mb.Send("OnDisable");
            gameObject.components.Remove(this);
            destroyed = true;
        }
    }

    /// <summary>Position, rotation and scale are world values kept on each transform; a parent does not move its children.</summary>
    public class Transform : Component
    {
        private Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent { get => parentTransform; set => SetParent(value); }

        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 forward => rotation * Vector3.forward;

        /// <summary>
        /// worldPositionStays is ignored in this stub. In Unity, false keeps the local values, so
        /// the child moves with its new parent; here the stored world values never change.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
        }

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(localScale, p);

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (p - position);
            return new Vector3(local.x / localScale.x, local.y / localScale.y, local.z / localScale.z);
        }

        internal void TakeOver(Transform old)
        {
            position = old.position; rotation = old.rotation; localScale = old.localScale;
            SetParent(old.parent);
            old.SetParent(null);
            foreach (var child in old.children.ToList()) child.SetParent(this);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; }
        public Vector2 anchoredPosition { get; set; }
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; }
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        /// <summary>
        /// Calls a message such as Update by name, private or not, as the engine does; an exception
        /// is logged and the frame goes on.
        /// </summary>
        internal void Send(string message)
        {
            // A behaviour destroyed earlier in the frame gets no further messages.
            if (destroyed) return;
            for (var type = GetType(); type != null; type = type.BaseType)
            {
                var method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null) continue;
                try { method.Invoke(this, null); }
                catch (TargetInvocationException e) { Console.WriteLine($"{e.InnerException.GetType().Name} in {GetType().Name}.{message}: {e.InnerException.Message}"); }
                return;
            }
        }
    }

    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        /// <summary>
        /// In this stub the transform moves at once. In Unity, MovePosition and MoveRotation take
        /// effect during the next physics step.
        /// </summary>
        public void MovePosition(Vector3 position) { transform.position = position; }
        public void MoveRotation(Quaternion rotation) { transform.rotation = rotation; }
    }

    public class Canvas : Behaviour { }

    public class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPostRender;

        /// <summary>Vertical, in degrees.</summary>
        public float fieldOfView { get; set; } = 60f;
        /// <summary>
        /// aspect always follows Screen in this stub and can't be set; Unity lets a script assign
        /// it.
        /// </summary>
        public float aspect => (float)Screen.width / Screen.height;

        /// <summary>The first camera made that is still there and active.</summary>
        public static Camera main => Active<Camera>().FirstOrDefault();

        private float HalfHeight => (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);

        /// <summary>Pixels from the bottom left, z the depth along the camera's forward.</summary>
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            float h = HalfHeight * local.z, w = h * aspect;
            return new Vector3((local.x / w + 1f) * 0.5f * Screen.width, (local.y / h + 1f) * 0.5f * Screen.height, local.z);
        }

        public Vector3 ScreenToWorldPoint(Vector3 p)
        {
            float h = HalfHeight * p.z, w = h * aspect;
            var local = new Vector3((p.x / Screen.width * 2f - 1f) * w, (p.y / Screen.height * 2f - 1f) * h, p.z);
            return transform.position + transform.rotation * local;
        }
    }

    public static class Screen
    {
        public static int width = 1920;
        public static int height = 1080;
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
    }

    public enum KeyCode
    {
        None, Backspace, Return, Escape, Delete, KeypadEnter, BackQuote, F1,
        C, G, P, R, S, X, Y, Z,
        LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt,
        Mouse0, Mouse1, Mouse2
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();

        /// <summary>Pixels from the bottom left.</summary>
        public static Vector3 mousePosition { get; internal set; }
        public static string inputString { get; internal set; } = "";

        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetKey(KeyCode key) => down.Contains(key) || held.Contains(key);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
    }

    public class Shader : Object
    {
        /// <summary>
        /// In this stub, every name gives a new Shader; Unity's Shader.Find returns null for a
        /// shader it can't find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        public readonly Shader shader;
        private readonly Dictionary<string, int> ints = new Dictionary<string, int>();

        public Material(Shader shader) { this.shader = shader; }
        public void SetInt(string property, int value) { ints[property] = value; }
        /// <summary>
        /// SetPass always returns true here and activates nothing.
        /// </summary>
        public bool SetPass(int pass) => true;
    }

    public class Texture2D : Object
    {
        private readonly Color[] pixels;
        public readonly int width, height;

        public Texture2D(int width, int height) { this.width = width; this.height = height; pixels = new Color[width * height]; }
        public void SetPixel(int x, int y, Color color) { pixels[y * width + x] = color; }
        /// <summary>Uploads to the GPU in the engine; there is none here.</summary>
        public void Apply() { }
    }

    /// <summary>Records the lines drawn each frame instead of rendering them.</summary>
    public static class GL
    {
        public const int LINES = 1;

        public struct Line
        {
            public Vector3 from, to;
            public UnityEngine.Color color;
            public override string ToString() => $"{from} -> {to} {color}";
        }

        internal static readonly List<Line> lines = new List<Line>();
        private static UnityEngine.Color current = UnityEngine.Color.white;
        private static Vector3? open;

        // Vertices are recorded as the world positions given, so no matrix stack is kept.
        public static void PushMatrix() { }
        public static void PopMatrix() { }
        /// <summary>
        /// The mode is ignored in this stub, so vertices are always paired into lines, as GL.LINES
        /// does in Unity, whatever mode is passed.
        /// </summary>
        public static void Begin(int mode) { open = null; }
        public static void End() { open = null; }
        public static void Color(UnityEngine.Color c) { current = c; }

        public static void Vertex(Vector3 v)
        {
            if (open == null) { open = v; return; }
            lines.Add(new Line { from = open.Value, to = v, color = current });
            open = null;
        }

        internal static void Reset() { lines.Clear(); current = UnityEngine.Color.white; open = null; }
    }

    /// <summary>
    /// The host's side of the engine: input for the next frame, stepping frames, and what the last
    /// frame drew. Each frame runs Start (once) and Update for every running MonoBehaviour, then
    /// Camera.onPostRender for each camera, then one OnGUI pass; then time moves one step.
    /// </summary>
    public static class EngineLoop
    {
        public const float FrameStep = 1f / 60f;

        public static void Press(KeyCode key) { Input.down.Add(key); }
        public static void Hold(KeyCode key) { Input.down.Add(key); Input.held.Add(key); }
        public static void Release(KeyCode key) { Input.held.Remove(key); }
        public static void Type(string text) { Input.inputString += text; }
        public static void Mouse(float x, float y) { Input.mousePosition = new Vector3(x, y, 0); }
        public static void Wait(float seconds) { Time.time += seconds; Time.realtimeSinceStartup += seconds; }

        /// <summary>Asks that IMGUI control number n be clicked with mouse button b in the next pass.</summary>
        public static void Click(int control, int button = 0) { GUI.pendingClick = control; GUI.pendingButton = button; }

        /// <summary>The next pass carries this mouse event (GUI coordinates, origin top left).</summary>
        public static void GuiMouse(EventType type, Vector2 position, Vector2 delta)
        {
            GUI.pendingEvent = new Event { type = type, mousePosition = position, delta = delta };
        }

        public static string LastGui => GUI.record.ToString();
        public static IReadOnlyList<GL.Line> LastLines => GL.lines;

        public static void Frame()
        {
            foreach (var b in Object.Active<MonoBehaviour>()) if (!b.started) { b.started = true; b.Send("Start"); }
            foreach (var b in Object.Active<MonoBehaviour>()) if (b.started) b.Send("Update");
            GL.lines.Clear();
            foreach (var cam in Object.Active<Camera>()) Camera.onPostRender?.Invoke(cam);
            GUI.BeginPass(Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift),
                          Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl));
            foreach (var b in Object.Active<MonoBehaviour>()) { b.Send("OnGUI"); GUI.DrawWindows(); }
            Input.down.Clear();
            Input.inputString = "";
            Wait(FrameStep);
        }

        /// <summary>Destroys every object and puts the engine's statics back, so a new scene starts clean.</summary>
        public static void Reset()
        {
            foreach (var go in GameObject.all.ToList()) if (go && go.transform.parent == null) go.DestroyNow();
            GameObject.all.Clear();
            Input.down.Clear(); Input.held.Clear(); Input.inputString = ""; Input.mousePosition = Vector3.zero;
            Time.time = 0; Time.realtimeSinceStartup = 0;
            Screen.width = 1920; Screen.height = 1080;
            XR.XRSettings.enabled = false;
            Camera.onPostRender = null;
            SceneManagement.SceneManager.Reset();
            GL.Reset();
            GUI.Reset();
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        public string name;
    }

    public static class SceneManager
    {
        private static Scene active = new Scene { name = "Default" };

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => active;

        /// <summary>Host side: makes the named scene active and raises sceneLoaded; no objects are loaded.</summary>
        public static void LoadScene(string name)
        {
            // sceneLoaded is raised during this call in this stub, and no objects are unloaded.
            // Unity's LoadScene completes in the next frame and replaces the scene's objects.
            active = new Scene { name = name };
            sceneLoaded?.Invoke(active, LoadSceneMode.Single);
        }

        internal static void Reset() { sceneLoaded = null; active = new Scene { name = "Default" }; }
    }
}

namespace UnityEngine.XR
{
    public static class XRSettings
    {
        public static bool enabled;
    }
}

namespace UnityEngine.Rendering
{
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
    public enum CullMode { Off, Front, Back }
}
