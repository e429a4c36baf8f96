// Stand-in for Unity (UnityEngine, UnityEngine.SceneManagement), written for this project from what
// its scripts call. It is not the engine: one scene of objects lives in static state, the host runs
// its frames with PlayerLoop.RunFrame and plays the devices through Input. There is no renderer.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
#pragma warning disable 660, 661
    public class Object
    {
        public string name;
        internal bool destroyed;

        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object a, Object b)
        {
            if (a is null || b is null) return (a is null || a.destroyed) && (b is null || b.destroyed);
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);

        // Carried out at the end of the frame.
        public static void Destroy(Object obj)
        {
            if (!(obj is null)) PlayerLoop.pendingDestroy.Add(obj);
        }

        // Copies each component's fields onto a new object, which wakes as a new active object.
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            // Unity's Instantiate also clones the children, copies serialized fields deeply and
            // keeps the original's active state; this stub copies only the object's own
            // components, assigns every field, private ones too, by reference, so a list ends up
            // shared by original and clone, and always activates the clone.
            var clone = new GameObject(original.name + "(Clone)") { tag = original.tag, active = false };
            clone.transform.position = position;
            clone.transform.rotation = rotation;
            foreach (var c in original.components.Where(c => !(c is Transform)))
            {
                var copy = (Component)Activator.CreateInstance(c.GetType());
                for (var t = c.GetType(); t != typeof(Component); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        f.SetValue(copy, f.GetValue(c));
                clone.Attach(copy);
            }
            clone.SetActive(true);
            return clone;
        }
    }

    public class GameObject : Object
    {
        public string tag = "Untagged";
        public readonly Transform transform = new Transform();
        internal List<Component> components = new List<Component>();
        internal bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            Attach(transform);
            PlayerLoop.objects.Add(this);
        }

        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            active = value;
            // Unity also sends OnEnable and OnDisable on these switches; this stub sends neither,
            // only Awake through Wake, and on deactivation drops the coroutines of objects no
            // longer active.
            if (value) PlayerLoop.Wake(this);
            else PlayerLoop.coroutines.RemoveAll(c => !c.owner.gameObject.activeInHierarchy);
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T AddComponent<T>() where T : Component, new() => (T)Attach(new T());
        public bool CompareTag(string tag) => this.tag == tag;

        internal Component Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour mb)
            {
                mb.awoken = mb.started = false;
                PlayerLoop.Wake(this);
            }
            return c;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;
        public Transform transform => gameObject.transform;
        public string tag => gameObject.tag;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public bool CompareTag(string tag) => gameObject.CompareTag(tag);
    }

    // Position and rotation are kept relative to the parent, so children follow it. No scale.
    public class Transform : Component
    {
        private Transform parentTransform;
        internal List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        private Quaternion localRotation = Quaternion.identity;

        public Transform parent => parentTransform;
        public Vector3 position
        {
            get => parentTransform == null ? localPosition : parentTransform.position + parentTransform.rotation * localPosition;
            set => localPosition = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * (value - parentTransform.position);
        }
        public Quaternion rotation
        {
            get => parentTransform == null ? localRotation : parentTransform.rotation * localRotation;
            set => localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 forward => rotation * Vector3.forward;

        // Keeps the world position and rotation.
        public void SetParent(Transform parent)
        {
            Vector3 p = position;
            Quaternion r = rotation;
            parentTransform?.children.Remove(this);
            parentTransform = parent;
            parent?.children.Add(this);
            position = p;
            rotation = r;
        }

        public Transform Find(string name) => children.FirstOrDefault(c => c.gameObject.name == name);
    }

    public class MonoBehaviour : Component
    {
        public bool enabled = true;
        internal bool awoken, started;

        // Runs to the first yield at once.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine { owner = this, routine = routine };
            PlayerLoop.coroutines.Add(c);
            PlayerLoop.Step(c);
            return c;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine == null) return;
            routine.done = true;
            PlayerLoop.coroutines.Remove(routine);
        }

        public void Invoke(string methodName, float time) => InvokeRepeating(methodName, time, -1f);
        public void InvokeRepeating(string methodName, float time, float repeatRate) =>
            PlayerLoop.invokes.Add(new PlayerLoop.Call { owner = this, method = methodName, at = PlayerLoop.time + time, interval = repeatRate });
        public void CancelInvoke(string methodName) =>
            PlayerLoop.invokes.RemoveAll(c => ReferenceEquals(c.owner, this) && c.method == methodName);
    }

    public class Coroutine
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal double at;
        internal int frame;
        internal bool done;
    }

    public class WaitForSeconds
    {
        internal float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        internal virtual Vector3 extents => Vector3.zero;
    }

    // An axis-aligned box around its object's position.
    public class BoxCollider : Collider
    {
        public Vector3 size = new Vector3(1, 1, 1);
        internal override Vector3 extents => size * 0.5f;
    }

    // No gravity, no mass: an impulse becomes velocity, which moves the object each frame.
    public class Rigidbody : Component
    {
        public bool isKinematic;
        internal Vector3 velocity;
        public void AddForce(Vector3 force, ForceMode mode) { velocity = velocity + force; }
    }

    public enum ForceMode { Impulse }
    public enum KeyCode { E }

    public struct RaycastHit { public float distance; }

    public struct LayerMask
    {
        public int value;
        public static implicit operator LayerMask(int value) => new LayerMask { value = value };
    }

    public static class Physics
    {
        // Sweeps the sphere against every enabled non-trigger box (grown by the radius), leaving out
        // those that it starts inside. The mask is not filtered on.
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, LayerMask layerMask)
        {
            hitInfo = new RaycastHit { distance = float.MaxValue };
            foreach (var box in PlayerLoop.Colliders().Where(c => !c.isTrigger))
            {
                Vector3 grow = box.extents + new Vector3(radius, radius, radius);
                Vector3 min = box.transform.position - grow, max = box.transform.position + grow;
                float near = 0f, far = maxDistance;
                bool inside = true;
                for (int i = 0; i < 3 && near <= far; i++)
                {
                    inside &= origin[i] > min[i] && origin[i] < max[i];
                    if (Math.Abs(direction[i]) < 1e-9f)
                    {
                        if (origin[i] < min[i] || origin[i] > max[i]) far = -1f;
                        continue;
                    }
                    float t1 = (min[i] - origin[i]) / direction[i], t2 = (max[i] - origin[i]) / direction[i];
                    near = Math.Max(near, Math.Min(t1, t2));
                    far = Math.Min(far, Math.Max(t1, t2));
                }
                if (!inside && near <= far && near < hitInfo.distance) hitInfo.distance = near;
            }
            return hitInfo.distance != float.MaxValue;
        }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 forward => new Vector3(0, 0, 1);
        public static Vector3 right => new Vector3(1, 0, 0);

        internal float this[int i] => i == 0 ? x : i == 1 ? y : z;
        public float magnitude => MathF.Sqrt(x * x + y * y + z * z);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);

        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        internal static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);
        public static Vector3 MoveTowards(Vector3 current, Vector3 target, float maxDistanceDelta)
        {
            Vector3 d = target - current;
            float m = d.magnitude;
            return m <= maxDistanceDelta || m == 0f ? target : current + d / m * maxDistanceDelta;
        }

        public override string ToString() => FormattableString.Invariant($"({x:F2}, {y:F2}, {z:F2})");
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public static Quaternion identity => new Quaternion(0, 0, 0, 1);
        internal static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            Vector3 t = Vector3.Cross(u, v) * 2f;
            return v + t * q.w + Vector3.Cross(u, t);
        }

        // The rotation whose forward is the given direction and whose up leans to the world's up.
        public static Quaternion LookRotation(Vector3 forward)
        {
            Vector3 f = forward.normalized;
            if (f.magnitude == 0f) return identity;
            Vector3 r = Vector3.Cross(Vector3.up, f).normalized;
            if (r.magnitude == 0f) r = Vector3.right;
            Vector3 u = Vector3.Cross(f, r);
            float trace = r.x + u.y + f.z, s;
            if (trace > 0f)
            {
                s = MathF.Sqrt(trace + 1f) * 2f;
                return new Quaternion((u.z - f.y) / s, (f.x - r.z) / s, (r.y - u.x) / s, 0.25f * s);
            }
            if (r.x > u.y && r.x > f.z)
            {
                s = MathF.Sqrt(1f + r.x - u.y - f.z) * 2f;
                return new Quaternion(0.25f * s, (u.x + r.y) / s, (f.x + r.z) / s, (u.z - f.y) / s);
            }
            if (u.y > f.z)
            {
                s = MathF.Sqrt(1f + u.y - r.x - f.z) * 2f;
                return new Quaternion((u.x + r.y) / s, 0.25f * s, (f.y + u.z) / s, (f.x - r.z) / s);
            }
            s = MathF.Sqrt(1f + f.z - r.x - u.y) * 2f;
            return new Quaternion((f.x + r.z) / s, (f.y + u.z) / s, 0.25f * s, (r.y - u.x) / s);
        }

        public static Quaternion Slerp(Quaternion a, Quaternion b, float t)
        {
            t = Mathf.Clamp01(t);
            float dot = a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w, sign = dot < 0f ? -1f : 1f;
            dot *= sign;
            float wa = 1f - t, wb = t * sign;
            if (dot < 0.9995f)
            {
                float angle = MathF.Acos(dot), sin = MathF.Sin(angle);
                wa = MathF.Sin((1f - t) * angle) / sin;
                wb = MathF.Sin(t * angle) / sin * sign;
            }
            var q = new Quaternion(wa * a.x + wb * b.x, wa * a.y + wb * b.y, wa * a.z + wb * b.z, wa * a.w + wb * b.w);
            float n = MathF.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            return new Quaternion(q.x / n, q.y / n, q.z / n, q.w / n);
        }
    }

    public static class Mathf
    {
        public static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float InverseLerp(float a, float b, float value) => a != b ? Clamp01((value - a) / (b - a)) : 0f;
        public static float Max(float a, float b) => a > b ? a : b;
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header) { }
    }

    // There is no renderer: gizmos draw nothing.
    public struct Color
    {
        public static Color yellow => new Color();
    }

    public static class Gizmos
    {
        public static Color color { get; set; }
        public static void DrawWireSphere(Vector3 center, float radius) { }
    }

    // The host stands for the devices: it holds buttons and sets the axes and keys of one frame.
    public static class Input
    {
        private static readonly HashSet<int> buttons = new HashSet<int>();
        private static readonly Dictionary<string, float> axes = new Dictionary<string, float>();
        private static readonly HashSet<KeyCode> keysDown = new HashSet<KeyCode>();

        public static bool GetMouseButton(int button) => buttons.Contains(button);
        /// <summary>
        /// An axis that was not set reads 0 here, even for a name Unity's input manager does not
        /// define, where Unity throws an ArgumentException.
        /// </summary>
        public static float GetAxis(string axisName) => axes.TryGetValue(axisName, out float v) ? v : 0f;
        public static bool GetKeyDown(KeyCode key) => keysDown.Contains(key);

        public static void SetMouseButton(int button, bool held) { if (held) buttons.Add(button); else buttons.Remove(button); }
        public static void SetAxis(string axisName, float value) => axes[axisName] = value;
        public static void PressKey(KeyCode key) => keysDown.Add(key);
        internal static void EndFrame() { axes.Clear(); keysDown.Clear(); }
    }

    public static class Application
    {
        public static bool quitRequested { get; private set; }
        // Tells the host to stop.
        public static void Quit() => quitRequested = true;
    }

    // The host's side of the engine: the objects of the scene and the frame that runs them.
    public static class PlayerLoop
    {
        internal class Call { public MonoBehaviour owner; public string method; public double at; public float interval; }

        internal static List<GameObject> objects = new List<GameObject>();
        internal static List<Object> pendingDestroy = new List<Object>();
        internal static List<Coroutine> coroutines = new List<Coroutine>();
        internal static List<Call> invokes = new List<Call>();
        internal static double time;
        internal static bool loading;
        private static int frame;
        private static HashSet<(Collider, Collider)> touching = new HashSet<(Collider, Collider)>();

        // Triggers, Start and Update, due coroutines and invokes, LateUpdate, then the destroys.
        public static void RunFrame(float deltaTime)
        {
            // Unlike Unity, FixedUpdate is never sent and there is no separate physics step:
            // bodies move and triggers are checked once per frame.
            Time.deltaTime = deltaTime;
            time += deltaTime;
            frame++;
            Flush();
            foreach (var rb in All<Rigidbody>().Where(rb => !rb.isKinematic && rb.gameObject.activeInHierarchy))
                rb.transform.position = rb.transform.position + rb.velocity * deltaTime;
            Triggers();
            var behaviours = All<MonoBehaviour>();
            foreach (var mb in behaviours.Where(mb => !mb.started && Live(mb)))
            {
                mb.started = true;
                Send(mb, "Start");
            }
            foreach (var mb in behaviours.Where(Live)) Send(mb, "Update");
            foreach (var c in coroutines.ToArray())
                if (!c.done && c.frame < frame && time >= c.at) Step(c);
            foreach (var call in invokes.ToArray())
            {
                if (time < call.at || !invokes.Contains(call)) continue;
                if (call.interval < 0f) invokes.Remove(call); else call.at += call.interval;
                if (Live(call.owner)) Send(call.owner, call.method);
            }
            foreach (var mb in behaviours.Where(Live)) Send(mb, "LateUpdate");
            Flush();
            Input.EndFrame();
        }

        internal static void Step(Coroutine c)
        {
            if (!c.routine.MoveNext() || c.done)
            {
                c.done = true;
                coroutines.Remove(c);
                return;
            }
            c.at = time + (c.routine.Current is WaitForSeconds w ? w.seconds : 0f);
            c.frame = frame;
        }

        // Awake for each behaviour of an active object (and its children) that has not had it.
        internal static void Wake(GameObject go)
        {
            if (loading || !go.activeInHierarchy) return;
            foreach (var mb in go.components.OfType<MonoBehaviour>().Where(mb => !mb.awoken).ToList())
            {
                mb.awoken = true;
                Send(mb, "Awake");
            }
            foreach (var child in go.transform.children.ToList()) Wake(child.gameObject);
        }

        internal static void Unload()
        {
            foreach (var go in objects.ToList()) Destroy(go);
            pendingDestroy.Clear();
            coroutines.Clear();
            invokes.Clear();
            touching.Clear();
            objects.Clear();
        }

        internal static IEnumerable<Collider> Colliders() => All<Collider>().Where(c => c.enabled && c.gameObject.activeInHierarchy);

        private static List<T> All<T>() => objects.SelectMany(o => o.components.OfType<T>()).ToList();
        private static bool Live(MonoBehaviour mb) => !mb.destroyed && mb.enabled && mb.awoken && mb.gameObject.activeInHierarchy;

        private static void Send(MonoBehaviour mb, string method, params object[] args)
        {
            try
            {
                mb.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(mb, args);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogError(e.InnerException);
            }
        }

        // Boxes that overlap, at least one a trigger: Enter when they start to, Stay, Exit when they stop.
        private static void Triggers()
        {
            var colliders = Colliders().ToList();
            var now = new HashSet<(Collider, Collider)>();
            for (int i = 0; i < colliders.Count; i++)
                for (int j = i + 1; j < colliders.Count; j++)
                {
                    Collider a = colliders[i], b = colliders[j];
                    Vector3 d = a.transform.position - b.transform.position, reach = a.extents + b.extents;
                    // Unity raises trigger messages only when one of the pair has a Rigidbody;
                    // this stub raises them for any overlapping pair with a trigger. Boxes that
                    // only touch faces don't count, as the test is strict.
                    if ((a.isTrigger || b.isTrigger) && Math.Abs(d.x) < reach.x && Math.Abs(d.y) < reach.y && Math.Abs(d.z) < reach.z)
                        now.Add((a, b));
                }
            var ended = touching.Where(p => !now.Contains(p)).ToList();
            var before = touching;
            touching = now;
            foreach (var (a, b) in ended) Both(a, b, "OnTriggerExit");
            foreach (var (a, b) in now) Both(a, b, before.Contains((a, b)) ? "OnTriggerStay" : "OnTriggerEnter");
        }

        private static void Both(Collider a, Collider b, string message)
        {
            // Unity sends trigger messages to disabled behaviours as well; Live makes this stub
            // skip them.
            foreach (var mb in a.gameObject.components.OfType<MonoBehaviour>().ToList()) if (Live(mb)) Send(mb, message, b);
            foreach (var mb in b.gameObject.components.OfType<MonoBehaviour>().ToList()) if (Live(mb)) Send(mb, message, a);
        }

        private static void Flush()
        {
            while (pendingDestroy.Count > 0)
            {
                Object o = pendingDestroy[0];
                pendingDestroy.RemoveAt(0);
                if (o is GameObject go) Destroy(go);
                else if (o is Component c) Destroy(c);
            }
        }

        private static void Destroy(GameObject go)
        {
            if (go.destroyed) return;
            foreach (var child in go.transform.children.ToList()) Destroy(child.gameObject);
            go.transform.parent?.children.Remove(go.transform);
            foreach (var c in go.components.ToList()) Destroy(c);
            go.destroyed = true;
            objects.Remove(go);
        }

        private static void Destroy(Component c)
        {
            if (c.destroyed) return;
            c.destroyed = true;
            c.gameObject.components.Remove(c);
            if (!(c is MonoBehaviour mb)) return;
            coroutines.RemoveAll(x => ReferenceEquals(x.owner, mb));
            invokes.RemoveAll(x => ReferenceEquals(x.owner, mb));
            if (mb.awoken) Send(mb, "OnDestroy");
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        private static readonly Dictionary<string, Action> scenes = new Dictionary<string, Action>();

        public static string activeScene { get; private set; }

        // The host registers each scene that an editor would hold and the build settings list.
        public static void AddScene(string sceneName, Action build) => scenes[sceneName] = build;

        // Destroys every object of the current scene, builds the named one, then wakes it.
        public static void LoadScene(string sceneName)
        {
            // Unity completes LoadScene in the following frame; this stub unloads and builds at
            // once, inside the caller.
            if (sceneName == null || !scenes.TryGetValue(sceneName, out Action build))
            {
                Debug.LogError($"Scene '{sceneName}' can't be loaded: it is not in the build settings");
                return;
            }
            PlayerLoop.Unload();
            activeScene = sceneName;
            PlayerLoop.loading = true;
            try { build(); }
            finally { PlayerLoop.loading = false; }
            foreach (var go in PlayerLoop.objects.ToList()) PlayerLoop.Wake(go);
        }
    }
}
