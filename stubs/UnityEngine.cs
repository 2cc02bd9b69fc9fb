// Stand-in for the Unity engine (UnityEngine, UnityEngine.Audio, UnityEngine.Animations and
// UnityEngine.Playables), written for this mod: only the members that the mod, the example and the
// tests call. It keeps a scene of game objects, runs their scripts from a frame loop that a host
// steps (EngineLoop), clones prefabs, moves transforms, casts rays against box colliders, times
// audio on a DSP clock, samples animation clips by time, and reads asset bundles from the plain
// text placeholder that the mod ships. It renders nothing and plays no sound: a sound that starts is
// reported through EngineLoop.SoundStarted.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine.Audio;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public class Object
    {
        private string objectName;
        internal bool destroyed;

        public virtual string name { get => objectName; set => objectName = value; }

        // A destroyed object, like a missing one, is false and equal to null.
        public static implicit operator bool(Object value) => !(value is null) && !value.destroyed;
        public static bool operator ==(Object a, Object b) => a || b ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>Destroys a game object; nothing here destroys a lone component.</summary>
        public static void Destroy(Object value)
        {
            // Unity removes a lone component too and waits until the end of the frame to destroy
            // anything. Here only a live game object is destroyed, and at once, so its OnDisable
            // and OnDestroy run inside this call and it tests false straight after.
            if (value is GameObject gameObject && gameObject) EngineLoop.Destroy(gameObject);
        }

        /// <summary>
        /// Clones the hierarchy: public and [SerializeField] fields are copied, references into the
        /// cloned hierarchy point at the clone's own objects, and assets stay shared.
        /// </summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var source = original as GameObject ?? ((Component)(object)original).gameObject;
            var map = new Dictionary<Object, Object>();
            var clone = Clone(source, null, map);
            foreach (var pair in map)
            {
                if (!(pair.Key is Component from) || from is Transform) continue;
                for (var type = from.GetType(); type != typeof(Component); type = type.BaseType)
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (!field.IsInitOnly && (field.IsPublic || field.IsDefined(typeof(SerializeField))))
                            field.SetValue(pair.Value, Remap(field.GetValue(from), map));
            }
            clone.name = source.name + "(Clone)";
            clone.transform.localPosition = position;
            clone.transform.localRotation = rotation;
            if (clone.activeSelf) EngineLoop.Activate(clone);
            return (T)map[original];
        }

        private static GameObject Clone(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name, true) { layer = source.layer };
            copy.SetActiveSilently(source.activeSelf);
            var from = source.transform;
            var to = copy.transform;
            to.localPosition = from.localPosition;
            to.localRotation = from.localRotation;
            to.localScale = from.localScale;
            to.Attach(parent);
            map[source] = copy;
            map[from] = to;
            foreach (var component in source.components.Where(component => !(component is Transform)))
            {
                var instance = (Component)Activator.CreateInstance(component.GetType(), true);
                copy.Attach(instance);
                map[component] = instance;
            }
            foreach (var child in from.children) Clone(child.gameObject, to, map);
            return copy;
        }

        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            if (value is Object item) return map.TryGetValue(item, out var mapped) ? mapped : value;
            if (!(value is Object[] items)) return value;
            var array = (Object[])items.Clone();
            for (var index = 0; index < array.Length; index++)
                if (!(array[index] is null) && map.TryGetValue(array[index], out var mapped)) array[index] = mapped;
            return array;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal readonly bool scene;
        public int layer;

        public GameObject(string name) : this(name, true) { }

        internal GameObject(string name, bool inScene)
        {
            this.name = name;
            scene = inScene;
            transform = new Transform();
            Attach(transform);
            if (inScene) EngineLoop.objects.Add(this);
        }

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parentTransform is null || transform.parentTransform.gameObject.activeInHierarchy);

        internal void SetActiveSilently(bool value) => activeSelf = value;

        public void SetActive(bool value)
        {
            if (value == activeSelf) return;
            var before = activeInHierarchy;
            activeSelf = value;
            if (!scene || before == activeInHierarchy) return;
            if (value) EngineLoop.Activate(this);
            else EngineLoop.Deactivate(this);
        }

        internal void Attach(Component component)
        {
            component.owner = this;
            components.Add(component);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            if (scene && activeInHierarchy) EngineLoop.Wake(component);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject gameObject, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !gameObject.activeInHierarchy) return;
            found.AddRange(gameObject.components.OfType<T>());
            foreach (var child in gameObject.transform.children) Collect(child.gameObject, includeInactive, found);
        }
    }

    public class Component : Object
    {
        internal GameObject owner;

        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        public override string name { get => owner.name; set => owner.name = value; }

        public T GetComponent<T>() => owner.GetComponent<T>();

        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T GetComponentInParent<T>()
        {
            for (var current = transform; !(current is null); current = current.parentTransform)
            {
                var found = current.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain field in this stub: switching it off or on calls no OnDisable or OnEnable,
        /// unlike Unity's property. The frame loop skips a disabled script's Start and Update, and
        /// its coroutines pause too, whereas in Unity a disabled script's coroutines keep running.
        /// </summary>
        public bool enabled = true;
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal int frame;
        internal bool done;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken;
        internal bool started;

        public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.StartRoutine(this, routine);

        public void StopAllCoroutines() => EngineLoop.StopRoutines(this);

        public void InvokeRepeating(string methodName, float time, float repeatRate) =>
            EngineLoop.invocations.Add(new EngineLoop.Invocation { owner = this, method = methodName, next = EngineLoop.time + time, rate = repeatRate });
    }

    /// <summary>
    /// The host's side of the engine: it steps frames, which advance the clocks, run Start, Update,
    /// repeating invokes and coroutines of scene objects, and report sounds as they start.
    /// </summary>
    public static class EngineLoop
    {
        internal sealed class Invocation
        {
            internal MonoBehaviour owner;
            internal string method;
            internal double next;
            internal float rate;
        }

        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Invocation> invocations = new List<Invocation>();
        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly List<Coroutine> routines = new List<Coroutine>();
        private static readonly List<(AudioSource Source, AudioClip Clip, double At)> sounds = new List<(AudioSource, AudioClip, double)>();
        private static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        internal static double time;
        internal static double dspTime;
        private static int frame;

        /// <summary>A sound starts: its source, its clip and the DSP time it starts at.</summary>
        public static event Action<AudioSource, AudioClip, double> SoundStarted;

        /// <summary>
        /// Only Start, Update, due repeating invokes and coroutines run, in that order.
        /// FixedUpdate, LateUpdate and the physics messages that Unity sends are never called here,
        /// and the default frame is a fixed 0.02 s.
        /// </summary>
        public static void Step(float seconds = 0.02f)
        {
            frame++;
            time += seconds;
            dspTime += seconds;
            foreach (var behaviour in behaviours.ToArray())
            {
                if (!Running(behaviour)) continue;
                if (!behaviour.started)
                {
                    behaviour.started = true;
                    Call(behaviour, "Start");
                }
                if (Running(behaviour)) Call(behaviour, "Update");
            }
            foreach (var invocation in invocations.ToArray())
            {
                if (!invocation.owner) invocations.Remove(invocation);
                else if (invocation.next <= time + 1e-9 && Running(invocation.owner))
                {
                    invocation.next += invocation.rate;
                    Call(invocation.owner, invocation.method);
                }
            }
            foreach (var routine in routines.ToArray())
            {
                if (routine.done || routine.frame == frame || !Running(routine.owner)) continue;
                routine.frame = frame;
                Advance(routine);
            }
            routines.RemoveAll(routine => routine.done || !routine.owner);
            foreach (var sound in sounds.Where(sound => sound.At <= dspTime + 1e-9).ToArray())
            {
                sounds.Remove(sound);
                if (sound.Source) SoundStarted?.Invoke(sound.Source, sound.Clip, sound.At);
            }
        }

        public static void Run(float seconds)
        {
            var end = time + seconds - 1e-6;
            while (time < end) Step();
        }

        /// <summary>Destroys every scene object, as unloading the scene does.</summary>
        public static void Reset()
        {
            foreach (var root in objects.Where(item => item.transform.parentTransform is null).ToArray()) Object.Destroy(root);
        }

        private static bool Running(MonoBehaviour behaviour) => behaviour && behaviour.enabled && behaviour.gameObject.activeInHierarchy;

        internal static void Call(MonoBehaviour behaviour, string name)
        {
            var type = behaviour.GetType();
            if (!methods.TryGetValue((type, name), out var method))
            {
                for (var current = type; method == null && current != null; current = current.BaseType)
                    method = current.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[(type, name)] = method;
            }
            try
            {
                method?.Invoke(behaviour, null);
            }
            catch (TargetInvocationException exception)
            {
                // The engine logs a script's exception and goes on with the frame.
                Console.Error.WriteLine(exception.InnerException);
            }
        }

        internal static void Wake(Component component)
        {
            if (!(component is MonoBehaviour behaviour) || behaviour.awoken) return;
            behaviour.awoken = true;
            behaviours.Add(behaviour);
            Call(behaviour, "Awake");
            if (Running(behaviour)) Call(behaviour, "OnEnable");
        }

        private static IEnumerable<GameObject> Active(GameObject gameObject) =>
            new[] { gameObject }.Concat(gameObject.transform.children.Where(child => child.gameObject.activeSelf).SelectMany(child => Active(child.gameObject)));

        internal static void Activate(GameObject gameObject)
        {
            foreach (var component in Active(gameObject).SelectMany(item => item.components).ToArray())
            {
                if (!(component is MonoBehaviour behaviour)) continue;
                if (!behaviour.awoken) Wake(behaviour);
                else if (Running(behaviour)) Call(behaviour, "OnEnable");
            }
        }

        internal static void Deactivate(GameObject gameObject)
        {
            foreach (var behaviour in Active(gameObject).SelectMany(item => item.components).OfType<MonoBehaviour>().Where(item => item.awoken && item.enabled).ToArray())
            {
                Call(behaviour, "OnDisable");
                StopRoutines(behaviour);
            }
        }

        internal static void Destroy(GameObject gameObject)
        {
            var all = gameObject.GetComponentsInChildren<Transform>(true).Select(item => item.gameObject).ToArray();
            var live = all.SelectMany(item => item.components).OfType<MonoBehaviour>().Where(item => item.awoken).ToArray();
            foreach (var behaviour in live.Where(Running)) Call(behaviour, "OnDisable");
            foreach (var behaviour in live) Call(behaviour, "OnDestroy");
            foreach (var behaviour in live)
            {
                StopRoutines(behaviour);
                behaviours.Remove(behaviour);
            }
            gameObject.transform.Attach(null);
            foreach (var item in all)
            {
                item.destroyed = true;
                foreach (var component in item.components) component.destroyed = true;
                objects.Remove(item);
            }
        }

        internal static Coroutine StartRoutine(MonoBehaviour owner, IEnumerator body)
        {
            var routine = new Coroutine { owner = owner, frame = frame };
            routine.stack.Push(body);
            routines.Add(routine);
            Advance(routine);
            return routine;
        }

        internal static void StopRoutines(MonoBehaviour owner)
        {
            foreach (var routine in routines.Where(routine => routine.owner == owner)) routine.done = true;
        }

        // Runs a coroutine up to its next yield. A yielded IEnumerator runs at once as a nested
        // coroutine, and the outer one resumes when it ends; anything else waits for the next frame.
        private static void Advance(Coroutine routine)
        {
            while (!routine.done)
            {
                var top = routine.stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception exception)
                {
                    // As with a script's exception, the coroutine ends and the frame goes on.
                    Console.Error.WriteLine(exception);
                    routine.done = true;
                    return;
                }
                if (routine.done) return;
                if (!moved)
                {
                    routine.stack.Pop();
                    routine.done = routine.stack.Count == 0;
                }
                else if (top.Current is IEnumerator nested) routine.stack.Push(nested);
                else return;
            }
        }

        internal static void Schedule(AudioSource source, AudioClip clip, double at) => sounds.Add((source, clip, at));

        internal static void Cancel(AudioSource source) => sounds.RemoveAll(sound => sound.Source == source);
    }

    public static class Time
    {
        public static float unscaledTime => (float)EngineLoop.time;
        public static double timeAsDouble => EngineLoop.time;
    }

    public static class AudioSettings
    {
        /// <summary>
        /// Unity's DSP clock moves in audio buffer steps, apart from the frames; this stub moves it
        /// by exactly each frame's seconds, in step with Time.
        /// </summary>
        public static double dspTime => EngineLoop.dspTime;
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Abs(float value) => Math.Abs(value);
        public static float Sqrt(float value) => (float)Math.Sqrt(value);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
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

        public float this[int index]
        {
            get => index == 0 ? x : index == 1 ? y : index == 2 ? z : throw new IndexOutOfRangeException();
            set
            {
                if (index == 0) x = value;
                else if (index == 1) y = value;
                else if (index == 2) z = value;
                else throw new IndexOutOfRangeException();
            }
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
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

        /// <summary>Turns z degrees about z, then x about x, then y about y.</summary>
        public static Quaternion Euler(float x, float y, float z) => Axis(y, 0f, 1f, 0f) * Axis(x, 1f, 0f, 0f) * Axis(z, 0f, 0f, 1f);

        private static Quaternion Axis(float degrees, float ax, float ay, float az)
        {
            var half = degrees * Math.PI / 360d;
            var sine = (float)Math.Sin(half);
            return new Quaternion(ax * sine, ay * sine, az * sine, (float)Math.Cos(half));
        }

        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            // v + 2w(u x v) + 2u x (u x v), with u the vector part.
            var tx = 2f * (q.y * v.z - q.z * v.y);
            var ty = 2f * (q.z * v.x - q.x * v.z);
            var tz = 2f * (q.x * v.y - q.y * v.x);
            return new Vector3(
                v.x + q.w * tx + q.y * tz - q.z * ty,
                v.y + q.w * ty + q.z * tx - q.x * tz,
                v.z + q.w * tz + q.x * ty - q.y * tx);
        }
    }

    public struct Bounds
    {
        public Vector3 center;
        public Vector3 extents;

        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            extents = size * 0.5f;
        }

        public Vector3 size => extents * 2f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;

        public void Encapsulate(Vector3 point)
        {
            var low = min;
            var high = max;
            for (var axis = 0; axis < 3; axis++)
            {
                low[axis] = Math.Min(low[axis], point[axis]);
                high[axis] = Math.Max(high[axis], point[axis]);
            }
            center = (low + high) * 0.5f;
            extents = (high - low) * 0.5f;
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

        public static Color black => new Color(0f, 0f, 0f);
        public static Color operator *(Color c, float d) => new Color(c.r * d, c.g * d, c.b * d, c.a * d);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
    }

    public sealed class Transform : Component
    {
        internal Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        internal Transform() { }

        public Transform parent => parentTransform;

        internal void Attach(Transform next)
        {
            parentTransform?.children.Remove(this);
            parentTransform = next;
            next?.children.Add(this);
        }

        public Vector3 position
        {
            get => parentTransform is null ? localPosition : parentTransform.TransformPoint(localPosition);
            set => localPosition = parentTransform is null ? value : parentTransform.InverseTransformPoint(value);
        }

        public Quaternion rotation => parentTransform is null ? localRotation : parentTransform.rotation * localRotation;

        public Vector3 TransformPoint(Vector3 point)
        {
            var local = localPosition + localRotation * Vector3.Scale(localScale, point);
            return parentTransform is null ? local : parentTransform.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            if (!(parentTransform is null)) point = parentTransform.InverseTransformPoint(point);
            var local = Quaternion.Inverse(localRotation) * (point - localPosition);
            return new Vector3(local.x / localScale.x, local.y / localScale.y, local.z / localScale.z);
        }

        public bool IsChildOf(Transform other)
        {
            for (var current = this; !(current is null); current = current.parentTransform)
                if (current == other) return true;
            return false;
        }
    }

    public static class LayerMask
    {
        // The engine's built-in layers and the game's own.
        private static readonly Dictionary<string, int> layers = new Dictionary<string, int>
        {
            { "Default", 0 }, { "Ignore Raycast", 2 }, { "piece", 10 }
        };

        public static int NameToLayer(string name) => layers.TryGetValue(name, out var layer) ? layer : -1;
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Transform transform;
        public Collider collider;
        public float distance;
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;

        internal virtual bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, out float distance)
        {
            distance = 0f;
            return false;
        }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        /// <summary>The world-space box around the collider.</summary>
        public Bounds bounds
        {
            get
            {
                var box = new Bounds(transform.TransformPoint(center), Vector3.zero);
                for (var corner = 0; corner < 8; corner++)
                    box.Encapsulate(transform.TransformPoint(center + Vector3.Scale(size * 0.5f, new Vector3((corner & 1) * 2 - 1, (corner & 2) - 1, (corner & 4) / 2 - 1))));
                return box;
            }
        }

        internal override bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, out float distance)
        {
            // The ray is taken into the box's own space, where it stays a straight line with the
            // same parameter, and clipped against the three slabs. A ray that starts inside misses.
            var start = transform.InverseTransformPoint(origin);
            var step = transform.InverseTransformPoint(origin + direction) - start;
            double near = double.NegativeInfinity, far = double.PositiveInfinity;
            distance = 0f;
            for (var axis = 0; axis < 3; axis++)
            {
                var low = center[axis] - size[axis] * 0.5f;
                var high = center[axis] + size[axis] * 0.5f;
                if (Math.Abs(step[axis]) < 1e-9f)
                {
                    if (start[axis] < low || start[axis] > high) return false;
                    continue;
                }
                var enter = (low - start[axis]) / (double)step[axis];
                var leave = (high - start[axis]) / (double)step[axis];
                near = Math.Max(near, Math.Min(enter, leave));
                far = Math.Min(far, Math.Max(enter, leave));
            }
            if (near > far || near < 0d || near > maxDistance) return false;
            distance = (float)near;
            return true;
        }
    }

    public static class Physics
    {
        // Every layer but layer 2, Ignore Raycast.
        public const int DefaultRaycastLayers = ~(1 << 2);

        /// <summary>
        /// Only box colliders can be hit here, since the base collider never reports a hit. Hits
        /// come in the order the objects entered the scene, while Unity tests every collider shape
        /// and gives hits in no set order.
        /// </summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var unit = direction / direction.magnitude;
            var count = 0;
            foreach (var gameObject in EngineLoop.objects)
            {
                if (!gameObject.activeInHierarchy || (layerMask & (1 << gameObject.layer)) == 0) continue;
                foreach (var collider in gameObject.components.OfType<Collider>())
                {
                    if (count == results.Length) return count;
                    if (!collider.enabled || collider.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) continue;
                    if (collider.Raycast(origin, unit, maxDistance, out var distance))
                        results[count++] = new RaycastHit { transform = collider.transform, collider = collider, distance = distance };
                }
            }
            return count;
        }
    }

    public sealed class Mesh : Object
    {
        public Bounds bounds;
    }

    public sealed class Sprite : Object { }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public static class Shader
    {
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();

        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out var id)) ids[name] = id = ids.Count + 1;
            return id;
        }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, Color> colors = new Dictionary<int, Color>();

        public void SetColor(int nameID, Color value) => colors[nameID] = value;

        public Color GetColor(int nameID) => colors.TryGetValue(nameID, out var value) ? value : default;
    }

    public class Renderer : Component
    {
        private readonly Dictionary<int, Color> properties = new Dictionary<int, Color>();

        public void GetPropertyBlock(MaterialPropertyBlock block)
        {
            block.colors.Clear();
            foreach (var pair in properties) block.colors[pair.Key] = pair.Value;
        }

        public void SetPropertyBlock(MaterialPropertyBlock block)
        {
            properties.Clear();
            foreach (var pair in block.colors) properties[pair.Key] = pair.Value;
        }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform rootBone;
        public Transform[] bones = new Transform[0];
        public bool updateWhenOffscreen;
    }

    public sealed class AudioClip : Object
    {
        public float length;

        /// <summary>
        /// Always true in this stub; Unity returns false when the clip's data fails to load.
        /// </summary>
        public bool LoadAudioData() => true;
    }

    public enum AudioRolloffMode { Logarithmic, Custom }

    public enum AudioSourceCurveType { CustomRolloff }

    public sealed class AnimationCurve { }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip;
        public AudioMixerGroup outputAudioMixerGroup;
        public float volume = 1f;
        public float pitch = 1f;
        public float dopplerLevel = 1f;
        public float minDistance = 1f;
        public float maxDistance = 500f;
        public AudioRolloffMode rolloffMode;
        /// <summary>
        /// Kept but never acted on in this stub. Unity starts a source that has a clip when it is
        /// enabled with this set; here a source sounds only through PlayScheduled or PlayOneShot.
        /// </summary>
        public bool playOnAwake = true;
        public bool loop;
        public float spatialBlend;
        /// <summary>Where in the clip playback starts, in seconds.</summary>
        public float time;
        [SerializeField] private AnimationCurve rolloffCurve;
        private double start = double.NaN;
        private double end;

        public bool isPlaying => AudioSettings.dspTime >= start && AudioSettings.dspTime < end;

        public void PlayScheduled(double dspTime)
        {
            Stop();
            start = dspTime;
            // Playback ends after the clip's length less the start offset: a 5 s clip started at
            // 1.2 s ends 3.8 s after it begins. Pitch does not shorten this here, unlike Unity,
            // and time stays where it was set instead of moving as the clip plays.
            end = dspTime + clip.length - time;
            EngineLoop.Schedule(this, clip, dspTime);
        }

        public void PlayOneShot(AudioClip oneShot) => EngineLoop.Schedule(this, oneShot, AudioSettings.dspTime);

        public void Stop()
        {
            start = double.NaN;
            EngineLoop.Cancel(this);
        }

        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) => rolloffCurve = curve;

        public AnimationCurve GetCustomCurve(AudioSourceCurveType type) => rolloffCurve;
    }

    public sealed class AnimationClip : Object
    {
        public float length;
        public float frameRate = 60f;
        public bool legacy;
    }

    public enum WrapMode { Default, Once, Loop, PingPong, ClampForever }

    public sealed class AnimationState
    {
        public AnimationClip clip;
        public float time;
        public float speed = 1f;
        public WrapMode wrapMode;
    }

    public sealed class Animation : Behaviour
    {
        public AnimationClip clip;
        /// <summary>
        /// Never acted on in this stub, while Unity plays the default clip on start when this is
        /// set.
        /// </summary>
        public bool playAutomatically = true;
        private readonly Dictionary<string, AnimationState> states = new Dictionary<string, AnimationState>();
        private AnimationState playing;

        /// <summary>The clip time of the pose that was sampled last.</summary>
        public float poseTime { get; private set; }

        public AnimationState this[string name] => states.TryGetValue(name, out var state) ? state : null;

        public AnimationClip GetClip(string name) => this[name]?.clip;

        public void AddClip(AnimationClip added, string newName) => states[newName] = new AnimationState { clip = added };

        /// <summary>
        /// Unlike Unity, where a playing state's time moves on each frame, nothing here advances
        /// it. The caller sets the state's time and calls Sample to update poseTime.
        /// </summary>
        public bool Play(string animation) => (playing = this[animation]) != null;

        /// <summary>
        /// This only forgets the playing state. Unity's Stop also rewinds the animation to its
        /// start, which this stub does not do.
        /// </summary>
        public void Stop() => playing = null;

        public void Sample()
        {
            if (playing != null) poseTime = Math.Min(playing.time, playing.clip.length);
        }
    }

    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }

    public sealed class Animator : Behaviour
    {
        public AnimatorCullingMode cullingMode;

        /// <summary>The clip time of the pose that was evaluated last.</summary>
        public float poseTime { get; internal set; }
    }

    /// <summary>
    /// Reads the plain text placeholder of a bundle. Each line is `kind name | key=value ...`;
    /// two spaces of indent put a component on the object above it and an `object` under it.
    /// </summary>
    public sealed class AssetBundle : Object
    {
        private static readonly HashSet<string> loaded = new HashSet<string>();
        private readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            AssetBundle bundle;
            try
            {
                bundle = Read(Encoding.UTF8.GetString(binary));
            }
            catch (Exception)
            {
                return null;
            }
            // A bundle that is already loaded can't be loaded again until it is unloaded.
            return loaded.Add(bundle.name) ? bundle : null;
        }

        public T LoadAsset<T>(string name) where T : Object => assets.TryGetValue(name, out var asset) ? asset as T : null;

        /// <summary>
        /// unloadAllLoadedObjects is ignored in this stub. With true, Unity also destroys the
        /// assets loaded from the bundle; here they stay usable.
        /// </summary>
        public void Unload(bool unloadAllLoadedObjects)
        {
            loaded.Remove(name);
            destroyed = true;
        }

        private static AssetBundle Read(string text)
        {
            AssetBundle bundle = null;
            var depth = new List<GameObject>();
            var references = new List<Action>();
            foreach (var raw in text.Split('\n'))
            {
                var line = raw.TrimEnd('\r');
                if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#")) continue;
                var indent = (line.Length - line.TrimStart(' ').Length) / 2;
                var parts = line.Trim().Split(new[] { " | " }, 2, StringSplitOptions.None);
                var head = parts[0].Split(new[] { ' ' }, 2);
                var kind = head[0];
                var name = head.Length > 1 ? head[1] : null;
                var values = parts.Length < 2 ? new Dictionary<string, string>()
                    : parts[1].Split(' ').Select(pair => pair.Split('=')).ToDictionary(pair => pair[0], pair => pair[1]);
                if (bundle == null)
                {
                    if (kind != "bundle") throw new FormatException("A bundle starts with its name.");
                    bundle = new AssetBundle { name = name };
                    continue;
                }
                var target = indent > 0 ? depth[indent - 1] : null;
                Object asset = null;
                switch (kind)
                {
                    case "clip":
                        asset = new AnimationClip { length = Number(values["length"]), frameRate = Number(values["fps"]), legacy = bool.Parse(values["legacy"]) };
                        break;
                    case "audio":
                        asset = new AudioClip { length = Number(values["length"]) };
                        break;
                    case "mesh":
                        asset = new Mesh { bounds = new Bounds(Vector(values["center"]), Vector(values["size"])) };
                        break;
                    case "sprite":
                        asset = new Sprite();
                        break;
                    case "prefab":
                    case "object":
                        var gameObject = new GameObject(name, false);
                        if (target) gameObject.transform.Attach(target.transform);
                        else asset = gameObject;
                        if (values.TryGetValue("position", out var position)) gameObject.transform.localPosition = Vector(position);
                        if (values.TryGetValue("rotation", out var angles))
                        {
                            var euler = Vector(angles);
                            gameObject.transform.localRotation = Quaternion.Euler(euler.x, euler.y, euler.z);
                        }
                        depth.RemoveRange(indent, depth.Count - indent);
                        depth.Add(gameObject);
                        break;
                    case "Animation":
                        target.AddComponent<Animation>().clip = bundle.LoadAsset<AnimationClip>(values["clip"]) ?? throw new FormatException(values["clip"]);
                        break;
                    case "AudioSource":
                        var source = target.AddComponent<AudioSource>();
                        source.volume = Number(values["volume"]);
                        source.minDistance = Number(values["min"]);
                        source.maxDistance = Number(values["max"]);
                        break;
                    case "BoxCollider":
                        var box = target.AddComponent<BoxCollider>();
                        box.center = Vector(values["center"]);
                        box.size = Vector(values["size"]);
                        break;
                    case "MeshFilter":
                        target.AddComponent<MeshFilter>().sharedMesh = bundle.LoadAsset<Mesh>(values["mesh"]) ?? throw new FormatException(values["mesh"]);
                        break;
                    case "MeshRenderer":
                        target.AddComponent<MeshRenderer>();
                        break;
                    case "SkinnedMeshRenderer":
                        var skin = target.AddComponent<SkinnedMeshRenderer>();
                        skin.sharedMesh = bundle.LoadAsset<Mesh>(values["mesh"]) ?? throw new FormatException(values["mesh"]);
                        var root = depth[0];
                        // Bones are named objects of the same prefab, which may come further down.
                        references.Add(() =>
                        {
                            var transforms = root.GetComponentsInChildren<Transform>(true);
                            Transform Find(string bone) => Array.Find(transforms, item => item.name == bone) ?? throw new FormatException(bone);
                            skin.rootBone = Find(values["root"]);
                            skin.bones = values["bones"].Split(',').Select(Find).ToArray();
                        });
                        break;
                    default:
                        throw new FormatException(kind);
                }
                if (asset is null) continue;
                asset.name = name;
                bundle.assets.Add(name, asset);
            }
            if (bundle == null) throw new FormatException("The bundle is empty.");
            references.ForEach(resolve => resolve());
            return bundle;
        }

        private static float Number(string text) => float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);

        private static Vector3 Vector(string text)
        {
            var parts = text.Split(',');
            return new Vector3(Number(parts[0]), Number(parts[1]), Number(parts[2]));
        }
    }
}

namespace UnityEngine.Audio
{
    public sealed class AudioMixerGroup : Object { }
}

namespace UnityEngine.Playables
{
    public enum DirectorUpdateMode { Manual }

    internal sealed class Graph
    {
        internal readonly List<(Animator Target, Animations.AnimationClipPlayable Source)> outputs = new List<(Animator, Animations.AnimationClipPlayable)>();
        internal bool destroyed;
    }

    public struct PlayableGraph
    {
        internal Graph graph;

        public static PlayableGraph Create(string name) => new PlayableGraph { graph = new Graph() };

        public bool IsValid() => graph != null && !graph.destroyed;

        // The graph moves only when it is evaluated, as in the manual mode that the mod sets.
        public void SetTimeUpdateMode(DirectorUpdateMode value) { }

        public void Play() { }

        /// <summary>Advances the graph by deltaTime and poses each output's animator.</summary>
        public void Evaluate(float deltaTime = 0f)
        {
            foreach (var (target, source) in graph.outputs)
            {
                source.node.time += deltaTime * source.node.speed;
                if (target) target.poseTime = (float)Math.Min(source.node.time, source.node.clip.length);
            }
        }

        public void Destroy() => graph.destroyed = true;
    }
}

namespace UnityEngine.Animations
{
    using UnityEngine.Playables;

    internal sealed class ClipNode
    {
        internal AnimationClip clip;
        internal double time;
        internal double speed = 1d;
    }

    public struct AnimationClipPlayable
    {
        internal ClipNode node;

        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip) => new AnimationClipPlayable { node = new ClipNode { clip = clip } };

        public void SetSpeed(double value) => node.speed = value;

        public void SetTime(double value) => node.time = value;
    }

    public struct AnimationPlayableOutput
    {
        private PlayableGraph graph;
        private Animator target;

        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target) => new AnimationPlayableOutput { graph = graph, target = target };

        public void SetSourcePlayable(AnimationClipPlayable source) => graph.graph.outputs.Add((target, source));
    }
}
