// Stand-in for the Unity engine's object model (UnityEngine): objects, game objects, components,
// one static scene and its frame (World), coroutines, Time, Random, Debug, attributes and asset
// bundles. Not Unity: a plain replacement that lets the plug-in's components run.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public class Object
    {
        public string name;
        internal bool destroyed;

        public static implicit operator bool(Object o) => o is not null && !o.destroyed;
        public static bool operator ==(Object a, Object b) => !a && !b || (bool)a && (bool)b && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Instantiate(original, position, rotation, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => Instantiate(original, (Vector3?)position, rotation, parent);

        static T Instantiate<T>(T original, Vector3? position, Quaternion? rotation, Transform parent) where T : Object
        {
            // Only a GameObject or a Component can be cloned here; any other Object leaves source
            // null and throws, whereas Unity's Instantiate also copies other objects such as
            // ScriptableObjects.
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            var map = new Dictionary<Object, Object>();
            var sources = new List<GameObject>();
            source.transform.Collect(sources);
            foreach (var go in sources)
            {
                map[go] = (Object)go.MemberwiseClone();
                foreach (var c in go.components) map[c] = (Object)c.MemberwiseClone();
            }
            foreach (var clone in map.Values) Remap(clone, map);
            var root = (GameObject)map[source];
            root.name = source.name + "(Clone)";
            root.transform.parent_ = null;
            root.transform.SetParent(parent, false);
            if (position.HasValue) root.transform.position = position.Value;
            if (rotation.HasValue) root.transform.rotation = rotation.Value;
            var clones = sources.Select(go => (GameObject)map[go]).ToList();
            foreach (var go in clones) { go.isAsset = false; World.objects.Add(go); }
            foreach (var go in clones)
                foreach (var c in go.components.ToList()) { if (c is MonoBehaviour m) m.ResetRuntimeState(); World.Awake(c); }
            return (T)map[original];
        }

        static void Remap(object clone, Dictionary<Object, Object> map)
        {
            for (var type = clone.GetType(); type != null; type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object value = field.GetValue(clone);
                    if (value is Object o && map.TryGetValue(o, out var mapped)) field.SetValue(clone, mapped);
                    else if (value is Array array) field.SetValue(clone, RemapList((IList)array.Clone(), map));
                    else if (value is IList list && value.GetType().IsGenericType)
                    {
                        var copy = (IList)Activator.CreateInstance(value.GetType());
                        foreach (var item in list) copy.Add(item);
                        field.SetValue(clone, RemapList(copy, map));
                    }
                }
        }

        static IList RemapList(IList list, Dictionary<Object, Object> map)
        {
            for (int i = 0; i < list.Count; i++)
                if (list[i] is Object o && map.TryGetValue(o, out var mapped)) list[i] = mapped;
            return list;
        }

        /// <summary>
        /// Destruction here takes effect at once and sends no OnDestroy, whereas Unity delays it
        /// until after the current frame's Update loop and sends OnDestroy to the behaviours.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go)
            {
                var all = new List<GameObject>();
                go.transform.Collect(all);
                go.transform.SetParent(null, true);
                foreach (var g in all)
                {
                    g.destroyed = true;
                    foreach (var c in g.components) c.destroyed = true;
                    World.objects.Remove(g);
                }
            }
            else if (obj is Component c)
            {
                c.destroyed = true;
                c.gameObject.components.Remove(c);
            }
            else if (obj is not null) obj.destroyed = true;
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        public static T[] FindObjectsOfType<T>() where T : Object =>
            World.objects.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<T>().ToArray();
    }

    public class GameObject : Object
    {
        internal List<Component> components = new List<Component>();
        internal bool isAsset;
        public string tag = "Untagged";
        public int layer;
        public bool activeSelf { get; private set; } = true;
        public Transform transform { get; }

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = AddComponent<Transform>();
            World.objects.Add(this);
        }

        public bool activeInHierarchy => activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes here; Unity also sends OnEnable or OnDisable to the object's
        /// behaviours.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;
        public bool CompareTag(string tag) => this.tag == tag;

        public T AddComponent<T>() where T : Component
        {
            var component = (T)Activator.CreateInstance(typeof(T), true);
            component.gameObject = this;
            components.Add(component);
            // Awake is sent even when this GameObject is inactive, unlike Unity, which waits for
            // it to become active.
            if (!isAsset) World.Awake(component);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !activeInHierarchy) return default;
            var own = GetComponent<T>();
            if (own != null) return own;
            foreach (var child in transform.children)
            {
                var found = child.gameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return default;
        }

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t is not null; t = t.parent)
            {
                var found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        public static GameObject[] FindGameObjectsWithTag(string tag) =>
            World.objects.Where(g => g.activeInHierarchy && g.tag == tag).ToArray();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public new string name { get => gameObject.name; set => gameObject.name = value; }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public bool CompareTag(string tag) => gameObject.CompareTag(tag);
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
        internal bool started;
    }

    public class MonoBehaviour : Behaviour
    {
        List<Coroutine> coroutines = new List<Coroutine>();

        internal void ResetRuntimeState()
        {
            coroutines = new List<Coroutine>();
            started = false;
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(routine);
            coroutines.Add(coroutine);
            coroutine.Step();
            if (coroutine.done) coroutines.Remove(coroutine);
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null) { routine.done = true; coroutines.Remove(routine); }
        }

        public void StopCoroutine(IEnumerator routine) => StopCoroutine(coroutines.FirstOrDefault(c => c.routine == routine));

        internal void StepCoroutines()
        {
            foreach (var coroutine in coroutines.ToList())
            {
                if (coroutine.done || !coroutine.Ready()) continue;
                coroutine.Step();
                if (coroutine.done) coroutines.Remove(coroutine);
            }
        }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public sealed class WaitUntil : YieldInstruction
    {
        internal readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) => this.predicate = predicate;
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly IEnumerator routine;
        internal bool done;
        int yieldedFrame;
        double resumeAt;

        internal Coroutine(IEnumerator routine) => this.routine = routine;

        /// <summary>
        /// Yielding a Coroutine or an IEnumerator resumes on the next frame here, whereas Unity
        /// waits for that nested routine to finish.
        /// </summary>
        internal bool Ready() => World.frame > yieldedFrame && routine.Current switch
        {
            WaitForSeconds _ => World.time >= resumeAt - 1e-6,
            WaitUntil until => until.predicate(),
            _ => true,
        };

        internal void Step()
        {
            if (!routine.MoveNext()) { done = true; return; }
            yieldedFrame = World.frame;
            if (routine.Current is WaitForSeconds wait) resumeAt = World.time + wait.seconds;
        }
    }

    /// <summary>The stand-in's one scene and its frame loop; tests and the example drive it.</summary>
    public static class World
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static int frame;
        internal static double time;
        static readonly HashSet<(Collider trigger, Collider other)> touching = new HashSet<(Collider, Collider)>();

        /// <summary>Takes a GameObject and its children out of the scene, as a prefab or other asset.</summary>
        public static GameObject Asset(GameObject gameObject)
        {
            var all = new List<GameObject>();
            gameObject.transform.Collect(all);
            foreach (var g in all) { g.isAsset = true; objects.Remove(g); }
            return gameObject;
        }

        /// <summary>
        /// Plays one frame: Start (as Unity, before the frame's first physics step), trigger
        /// messages, Update, coroutines, LateUpdate.
        /// </summary>
        public static void Frame(float deltaTime)
        {
            frame++;
            time += deltaTime;
            Time.deltaTime = deltaTime;
            Time.time = (float)time;
            Time.timeSinceLevelLoad += deltaTime;
            foreach (var b in Live()) if (!b.started) { b.started = true; Send(b, "Start"); }
            Triggers();
            foreach (var b in Live()) if (b.started) Send(b, "Update");
            // Coroutines of a disabled behaviour are not stepped here; Unity keeps running them
            // and stops them only when the GameObject goes inactive or the behaviour is destroyed.
            foreach (var b in Live().OfType<MonoBehaviour>()) b.StepCoroutines();
            foreach (var b in Live()) if (b.started) Send(b, "LateUpdate");
        }

        /// <summary>Plays frames of deltaTime until seconds have passed.</summary>
        public static void Run(float seconds, float deltaTime = 0.02f)
        {
            for (float t = 0; t < seconds - 1e-4f; t += deltaTime) Frame(deltaTime);
        }

        /// <summary>Destroys everything in the scene and resets the clock, between tests.</summary>
        public static void Clear()
        {
            foreach (var g in objects.ToList()) Object.Destroy(g);
            objects.Clear();
            touching.Clear();
            Time.timeSinceLevelLoad = 0;
        }

        static List<Behaviour> Live() => objects.Where(g => g.activeInHierarchy).SelectMany(g => g.components)
            .OfType<Behaviour>().Where(b => b.enabled && !b.destroyed).ToList();

        internal static void Awake(Component component) => Send(component, "Awake");

        static void Send(Component component, string message, params object[] args)
        {
            for (var type = component.GetType(); type != typeof(Component); type = type.BaseType)
            {
                var method = type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.Name == message && m.GetParameters().Length == args.Length);
                if (method == null) continue;
                try { method.Invoke(component, args); }
                catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
                return;
            }
        }

        static void Triggers()
        {
            // Trigger messages here need no Rigidbody and ignore the layer collision matrix; Unity
            // sends them only where one of the pair has a Rigidbody.
            var colliders = objects.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<Collider>().Where(c => c.enabled).ToList();
            var now = new HashSet<(Collider, Collider)>();
            foreach (var trigger in colliders.Where(c => c.isTrigger))
                foreach (var other in colliders)
                    if (other != trigger && trigger.bounds.Intersects(other.bounds)) now.Add((trigger, other));
            foreach (var pair in touching.Where(p => !now.Contains(p)).ToList())
                if (pair.trigger) Send(pair.trigger.gameObject, "OnTriggerExit", pair.other);
            // Only the trigger's GameObject is told; Unity sends OnTriggerEnter, Stay and Exit to
            // the other collider's GameObject as well.
            foreach (var pair in now)
                Send(pair.Item1.gameObject, touching.Contains(pair) ? "OnTriggerStay" : "OnTriggerEnter", pair.Item2);
            touching.Clear();
            touching.UnionWith(now);
        }

        static void Send(GameObject target, string message, Collider other)
        {
            foreach (var b in target.components.OfType<MonoBehaviour>().ToList()) Send(b, message, other);
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
        public static float timeSinceLevelLoad { get; internal set; }
    }

    public static class Random
    {
        static System.Random random = new System.Random();
        /// <summary>
        /// Seeded sequences come from System.Random, so a seed does not reproduce the values
        /// Unity's own generator gives.
        /// </summary>
        public static void InitState(int seed) => random = new System.Random(seed);
        public static int Range(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : random.Next(minInclusive, maxExclusive);
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * Math.Min(1f, random.Next() / (float)(int.MaxValue - 1));
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
    }

    [AttributeUsage(AttributeTargets.Field)] public class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    [AttributeUsage(AttributeTargets.Field)] public class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
    /// <summary>
    /// No code in this stub runs methods carrying this attribute, whereas Unity calls them when the
    /// game loads.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)] public class RuntimeInitializeOnLoadMethodAttribute : Attribute { }

    /// <summary>A placeholder bundle: a text file that names its prefabs, one a line.</summary>
    public class AssetBundle : Object
    {
        readonly Dictionary<string, GameObject> assets = new Dictionary<string, GameObject>();

        /// <summary>
        /// Reads a text file of prefab names, each becoming an empty asset GameObject with a
        /// NetworkObject; Unity reads real bundle files.
        /// </summary>
        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) return null;
            var bundle = new AssetBundle { name = Path.GetFileName(path) };
            foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0))
            {
                var prefab = World.Asset(new GameObject(line));
                prefab.AddComponent<Unity.Netcode.NetworkObject>();
                bundle.assets[line] = prefab;
            }
            return bundle;
        }

        public T LoadAsset<T>(string name) where T : Object => assets.TryGetValue(name, out var asset) ? asset as T : null;

        /// <summary>With false, loaded assets stay usable.</summary>
        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects) foreach (var asset in assets.Values) Destroy(asset);
        }
    }
}
