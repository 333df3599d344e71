// Stand-in for the Unity engine (UnityEngine, UnityEngine.SceneManagement, UnityEngine.UI): a small
// object and component model with a simulated frame loop and no renderer, holding only what the
// plug-in and the example host call. It is not Unity. Positions ignore rotation.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }

    public class Object
    {
        public virtual string name { get; set; } = string.Empty;
        internal bool destroyed;
        internal bool keepOnLoad;

        public static implicit operator bool(Object obj) => !ReferenceEquals(obj, null) && !obj.destroyed;
        public static bool operator ==(Object a, Object b) => !a || !b ? !a && !b : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>Queued; takes effect at the end of the frame.</summary>
        public static void Destroy(Object obj)
        {
            if (obj) Engine.DestroyQueue.Add(obj);
        }

        public static void DontDestroyOnLoad(Object obj)
        {
            // Only the object passed gets the flag, and LoadScene checks the flag on root
            // GameObjects, so passing a component keeps nothing; Unity keeps that component's
            // whole GameObject.
            obj.keepOnLoad = true;
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            GameObject source = original as GameObject ?? ((Component)(object)original).gameObject;
            GameObject clone = GameObject.CloneTree(source, parent);
            clone.name = source.name + "(Clone)";
            // Awake and OnEnable run on every cloned behaviour, inactive or disabled ones too;
            // Unity runs them only on active objects, and OnEnable only when the behaviour is
            // enabled.
            foreach (MonoBehaviour behaviour in clone.GetComponentsInChildren<MonoBehaviour>(true))
            {
                behaviour.Call("Awake");
                behaviour.Call("OnEnable");
            }

            return original is GameObject ? (T)(object)clone : (T)(object)clone.GetComponent(original.GetType());
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            return FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        }

        /// <summary>
        /// sortMode is ignored, even for InstanceID, which Unity sorts by; results follow the
        /// engine's object list.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sortMode) where T : Object
        {
            return Engine.Objects
                .Where(go => go && (inactive == FindObjectsInactive.Include || go.activeInHierarchy))
                .SelectMany(go => go.components.Prepend<Component>(go.transform))
                .OfType<T>()
                .Where(c => c)
                .ToArray();
        }

        public override string ToString() => name;
    }

    /// <summary>The host's handle on the simulated engine: the scene's objects and the frame tick.</summary>
    public static class Engine
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        internal static readonly List<Object> DestroyQueue = new List<Object>();
        internal static bool LoadingAsset;

        /// <summary>Runs one frame: Start before the first Update, Update, coroutines, then queued Destroys.</summary>
        public static void Tick(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;
            foreach (MonoBehaviour behaviour in Running())
            {
                if (!behaviour.started)
                {
                    behaviour.started = true;
                    behaviour.Call("Start");
                }

                if (behaviour.isActiveAndEnabled) behaviour.Call("Update");
            }

            foreach (MonoBehaviour behaviour in Running())
            {
                behaviour.StepCoroutines();
            }

            Input.EndFrame();
            List<Object> queued = DestroyQueue.ToList();
            DestroyQueue.Clear();
            foreach (Object obj in queued) DestroyNow(obj);
        }

        private static List<MonoBehaviour> Running()
        {
            // Disabling a behaviour pauses its coroutines here, and deactivating its object only
            // pauses them until it is active again. Unity keeps a disabled behaviour's coroutines
            // running and stops them when the object is deactivated.
            return Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None).Where(b => b.enabled).ToList();
        }

        internal static void DestroyNow(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToList()) DestroyNow(child.gameObject);
                foreach (Component component in go.components.ToList()) DestroyNow(component);
                go.transform.parent = null;
                go.transform.destroyed = true;
                Objects.Remove(go);
            }
            else if (obj is Component component)
            {
                if (component is MonoBehaviour behaviour)
                {
                    if (behaviour.isActiveAndEnabled) behaviour.Call("OnDisable");
                    behaviour.Call("OnDestroy");
                }

                component.gameObject.components.Remove(component);
            }

            obj.destroyed = true;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool _active = true;
        internal bool isAsset;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            isAsset = Engine.LoadingAsset;
            if (!isAsset) Engine.Objects.Add(this);
        }

        public Transform transform { get; }
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && !isAsset && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Matches exact names only; Unity also accepts paths containing '/'.
        /// </summary>
        public static GameObject Find(string name)
        {
            return Engine.Objects.FirstOrDefault(go => go && go.activeInHierarchy && go.name == name);
        }

        public void SetActive(bool value)
        {
            // Only the flag changes, with no OnEnable, OnDisable or first Awake as in Unity.
            _active = value;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            components.Add(component);
            // Awake runs even when the GameObject is inactive, which Unity defers until
            // activation.
            if (component is MonoBehaviour behaviour && !isAsset)
            {
                behaviour.Call("Awake");
                if (behaviour.isActiveAndEnabled) behaviour.Call("OnEnable");
            }

            return component;
        }

        /// <summary>
        /// The Transform is not in components, so GetComponent and GetComponents never return it,
        /// unlike Unity.
        /// </summary>
        public Component GetComponent(Type type) => components.FirstOrDefault(c => c && type.IsInstanceOfType(c));
        public T GetComponent<T>() => components.Where(c => c).OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.Where(c => c).OfType<T>().ToArray();

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.GetComponents<T>());
            foreach (Transform child in go.transform.children) Collect(child.gameObject, includeInactive, found);
        }

        internal static GameObject CloneTree(GameObject source, Transform parent)
        {
            var clone = new GameObject(source.name) { _active = source._active };
            clone.transform.parent = parent;
            clone.transform.localPosition = source.transform.localPosition;
            clone.transform.localRotation = source.transform.localRotation;
            clone.transform.localScale = source.transform.localScale;
            foreach (Component component in source.components.Where(c => c))
            {
                // MemberwiseClone copies fields shallowly, so references into the copied tree
                // still point at the originals; Unity redirects them to the copies.
                clone.components.Add(component.CloneFor(clone));
            }

            foreach (Transform child in source.transform.children) CloneTree(child.gameObject, clone.transform);
            return clone;
        }
    }

    public class Component : Object
    {
        private GameObject _gameObject;

        public GameObject gameObject
        {
            get => _gameObject;
            internal set => _gameObject = value;
        }

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        internal virtual Component CloneFor(GameObject owner)
        {
            var clone = (Component)MemberwiseClone();
            clone.gameObject = owner;
            return clone;
        }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (this is MonoBehaviour behaviour && gameObject.activeInHierarchy) behaviour.Call(value ? "OnEnable" : "OnDisable");
            }
        }

        public bool isActiveAndEnabled => _enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
        private List<Coroutine> _coroutines = new List<Coroutine>();

        /// <summary>Calls a message method by name, private ones too, so Harmony patches on it run.</summary>
        internal void Call(string method)
        {
            MethodInfo info = GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            try
            {
                info?.Invoke(this, null);
            }
            catch (TargetInvocationException ex)
            {
                Console.Error.WriteLine($"Exception in {GetType().Name}.{method}: {ex.InnerException}");
            }
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine { routine = routine };
            _coroutines.Add(coroutine);
            coroutine.Advance();
            return coroutine;
        }

        public void StopAllCoroutines()
        {
            _coroutines.Clear();
        }

        internal void StepCoroutines()
        {
            foreach (Coroutine coroutine in _coroutines.ToList())
            {
                if (_coroutines.Contains(coroutine) && Time.time >= coroutine.resumeAt - 0.0001f) coroutine.Advance();
            }

            _coroutines.RemoveAll(c => c.done);
        }

        internal override Component CloneFor(GameObject owner)
        {
            var clone = (MonoBehaviour)base.CloneFor(owner);
            clone.started = false;
            clone._coroutines = new List<Coroutine>();
            return clone;
        }
    }

    public sealed class Coroutine
    {
        internal IEnumerator routine;
        internal float resumeAt;
        internal bool done;

        internal void Advance()
        {
            done = !routine.MoveNext();
            // Any yielded value other than WaitForSeconds, a nested IEnumerator included, just
            // waits a frame; Unity runs a yielded IEnumerator as a nested coroutine.
            resumeAt = !done && routine.Current is WaitForSeconds wait ? Time.time + wait.seconds : Time.time;
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public sealed class Transform : Component
    {
        private Transform _parent;
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get; set; } = Vector3.zero;
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent
        {
            get => _parent;
            set
            {
                _parent?.children.Remove(this);
                _parent = value;
                _parent?.children.Add(this);
            }
        }

        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        /// <summary>
        /// Searches direct children by exact name only; Unity's Find also follows '/' paths.
        /// </summary>
        public Transform Find(string name) => children.FirstOrDefault(c => c.gameObject.name == name);

        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);
        public Vector3 position => parent == null ? localPosition : parent.position + Vector3.Scale(parent.lossyScale, localPosition);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public override string ToString() => FormattableString.Invariant($"({x:0.###}, {y:0.###}, {z:0.###})");
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            float half = angle * Mathf.Deg2Rad * 0.5f;
            float length = MathF.Sqrt(axis.x * axis.x + axis.y * axis.y + axis.z * axis.z);
            float s = MathF.Sin(half) / length;
            return new Quaternion(axis.x * s, axis.y * s, axis.z * s, MathF.Cos(half));
        }

        /// <summary>Unity's order: around z, then x, then y.</summary>
        public static Quaternion Euler(float x, float y, float z)
        {
            return AngleAxis(y, Vector3.up) * AngleAxis(x, new Vector3(1f, 0f, 0f)) * AngleAxis(z, Vector3.forward);
        }

        public static Quaternion operator *(Quaternion a, Quaternion b)
        {
            return new Quaternion(
                a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
                a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
                a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
                a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color operator *(Color c, float d) => new Color(c.r * d, c.g * d, c.b * d, c.a * d);
    }

    public static class ColorUtility
    {
        public static string ToHtmlStringRGB(Color color)
        {
            return Hex(color.r) + Hex(color.g) + Hex(color.b);
        }

        private static string Hex(float channel) => ((int)MathF.Round(Mathf.Clamp01(channel) * 255f)).ToString("X2");

        /// <summary>Accepts #RGB, #RGBA, #RRGGBB and #RRGGBBAA.</summary>
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = new Color(0f, 0f, 0f, 0f);
            if (htmlString == null || !htmlString.StartsWith("#")) return false;
            string digits = htmlString.Substring(1);
            if (!digits.All(Uri.IsHexDigit) || (digits.Length != 3 && digits.Length != 4 && digits.Length != 6 && digits.Length != 8)) return false;
            int width = digits.Length <= 4 ? 1 : 2;
            var channels = new float[] { 1f, 1f, 1f, 1f };
            for (int i = 0; i < digits.Length / width; i++)
            {
                int value = Convert.ToInt32(digits.Substring(i * width, width), 16);
                channels[i] = (width == 1 ? value * 17 : value) / 255f;
            }

            color = new Color(channels[0], channels[1], channels[2], channels[3]);
            return true;
        }
    }

    public static class Mathf
    {
        public const float Deg2Rad = MathF.PI / 180f;
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Abs(float f) => Math.Abs(f);
        public static float Ceil(float f) => MathF.Ceiling(f);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static bool Approximately(float a, float b) => Math.Abs(b - a) < Math.Max(1E-06f * Math.Max(Math.Abs(a), Math.Abs(b)), float.Epsilon * 8f);
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
    }

    /// <summary>Keys are pressed and released by the host; a release is seen by GetKeyUp for one frame.</summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Released = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetKeyUp(KeyCode key) => Released.Contains(key);

        public static void SetKey(KeyCode key, bool down)
        {
            if (down) Held.Add(key);
            else if (Held.Remove(key)) Released.Add(key);
        }

        internal static void EndFrame() => Released.Clear();
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }

    public static class Shader
    {
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();

        public static int PropertyToID(string name)
        {
            if (!Ids.TryGetValue(name, out int id)) Ids[name] = id = Ids.Count + 1;
            return id;
        }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, Color> colors = new Dictionary<int, Color>();

        public bool isEmpty => colors.Count == 0;
        public void SetColor(int nameID, Color value) => colors[nameID] = value;
        public Color GetColor(int nameID) => colors.TryGetValue(nameID, out Color value) ? value : new Color(0f, 0f, 0f, 0f);
    }

    public class Renderer : Component
    {
        private MaterialPropertyBlock _block = new MaterialPropertyBlock();

        /// <summary>Null clears the block.</summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            _block = new MaterialPropertyBlock();
            if (properties != null) CopyColors(properties, _block);
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.colors.Clear();
            CopyColors(_block, dest);
        }

        private static void CopyColors(MaterialPropertyBlock from, MaterialPropertyBlock to)
        {
            foreach (KeyValuePair<int, Color> pair in from.colors) to.colors[pair.Key] = pair.Value;
        }

        internal override Component CloneFor(GameObject owner)
        {
            var clone = (Renderer)base.CloneFor(owner);
            clone.SetPropertyBlock(_block);
            return clone;
        }
    }

    public class AudioSource : Behaviour
    {
        public float maxDistance = 500f;
        public float volume = 1f;
    }

    public class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency = 5000f;
    }

    public class AudioHighPassFilter : Behaviour
    {
        public float cutoffFrequency = 5000f;
    }

    /// <summary>
    /// Reads the placeholder bundle: a text list of the objects it holds and their components, one
    /// object a line, e.g. "Talky/OnSound: AudioSource"; '#' starts a comment line. A file that is
    /// not such a list gives null.
    /// </summary>
    public sealed class AssetBundle : Object
    {
        private readonly Dictionary<string, GameObject> _roots = new Dictionary<string, GameObject>();

        public static AssetBundle LoadFromFile(string path)
        {
            var bundle = new AssetBundle { name = Path.GetFileName(path) };
            var objects = new Dictionary<string, GameObject>();
            Engine.LoadingAsset = true;
            try
            {
                foreach (string raw in File.ReadAllLines(path))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    string[] parts = line.Split(':');
                    if (parts.Length != 2 || parts[0].Trim().Length == 0) return null;
                    GameObject go = bundle.Object(objects, parts[0].Trim());
                    foreach (string componentName in parts[1].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                    {
                        Type type = typeof(Component).Assembly.GetType("UnityEngine." + componentName);
                        if (type == null || !typeof(Component).IsAssignableFrom(type) || type == typeof(Transform)) return null;
                        go.AddComponent(type);
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return null;
            }
            finally
            {
                Engine.LoadingAsset = false;
            }

            return bundle._roots.Count > 0 ? bundle : null;
        }

        private GameObject Object(Dictionary<string, GameObject> objects, string path)
        {
            if (objects.TryGetValue(path, out GameObject existing)) return existing;
            int slash = path.LastIndexOf('/');
            var go = new GameObject(path.Substring(slash + 1));
            if (slash < 0) _roots[path] = go;
            else go.transform.parent = Object(objects, path.Substring(0, slash)).transform;
            return objects[path] = go;
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            return _roots.TryGetValue(name, out GameObject go) ? go as T : null;
        }

        public void Unload(bool unloadAllLoadedObjects)
        {
            // The argument is ignored and loaded objects stay; Unity destroys them when given
            // true.
            destroyed = true;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        /// <summary>A single load removes every scene object not kept by DontDestroyOnLoad.</summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            // Objects are destroyed and sceneLoaded fires within this call, whereas Unity finishes
            // the load in the next frame.
            if (mode == LoadSceneMode.Single)
            {
                foreach (GameObject go in Engine.Objects.Where(go => go.transform.parent == null && !go.keepOnLoad).ToList())
                {
                    Engine.DestroyNow(go);
                }
            }

            sceneLoaded?.Invoke(new Scene { name = sceneName }, mode);
        }
    }
}

namespace UnityEngine.UI
{
    public class Image : Behaviour
    {
    }
}
