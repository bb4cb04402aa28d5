// Stand-in for the engine's object model, scene graph and frame loop, written from this plugin's
// calls so that it can run and be tested without the engine; not the engine itself.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        static int nextId;
        int id = ++nextId;
        internal bool destroyed;
        string nameValue = "";

        /// <summary>A component's name is its GameObject's, as in the engine.</summary>
        public string name
        {
            get => this is Component c && c.gameObject != null ? c.gameObject.name : nameValue;
            set { if (this is Component c && c.gameObject != null) c.gameObject.name = value; else nameValue = value; }
        }

        public int GetInstanceID() => id;
        public override string ToString() => name + " (" + GetType().FullName + ")";
        public override bool Equals(object other) => other is Object o ? this == o : other is null && IsNull(this);
        public override int GetHashCode() => id;

        static bool IsNull(Object o) => o is null || o.destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);

        /// <summary>Copy made by Instantiate for objects outside the scene graph (assets).</summary>
        internal virtual Object CloneForInstantiate()
        {
            var copy = (Object)MemberwiseClone();
            copy.id = ++nextId;
            return copy;
        }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            Object copy;
            if (original is GameObject go) copy = SceneGraph.Clone(go, parent);
            else if (original is Component c) copy = SceneGraph.Clone(c.gameObject, parent).GetComponents<Component>()[c.gameObject.components.IndexOf(c)];
            else copy = original.CloneForInstantiate();
            copy.name = original.name + "(Clone)";
            if (copy is Component comp) comp.gameObject.name = copy.name;
            return (T)copy;
        }

        public static void Destroy(Object obj)
        {
            if (obj) SceneGraph.pendingDestroy.Add(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj) SceneGraph.DestroyNow(obj);
        }

        public static T[] FindObjectsOfType<T>() where T : Object =>
            SceneGraph.objects.Where(g => !g.destroyed && g.activeInHierarchy).SelectMany(g => g.components).OfType<T>().ToArray();

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool isAsset;
        bool active = true;
        /// <summary>
        /// Any int is accepted here, whereas Unity allows only layers 0 to 31 and logs an error for
        /// other values.
        /// </summary>
        public int layer { get; set; }
        public Transform transform { get; }
        public GameObject gameObject => this;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, false) { }

        GameObject(string name, bool asset)
        {
            this.name = name;
            isAsset = asset;
            transform = new Transform();
            Attach(transform);
            if (!asset) SceneGraph.objects.Add(this);
        }

        /// <summary>A GameObject outside the scene, as a prefab inside an asset bundle.</summary>
        internal static GameObject CreateAsset(string name) => new GameObject(name, true);

        public bool activeSelf => active;
        public bool activeInHierarchy => !destroyed && active && (transform.parent is null ? !isAsset : transform.parent.gameObject.activeInHierarchy);

        internal void SetActiveRaw(bool value) => active = value;

        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            SceneGraph.Refresh(this);
        }

        void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (type.IsAbstract || !typeof(Component).IsAssignableFrom(type) || type == typeof(Transform))
                throw new ArgumentException("Cannot add component of type " + type);
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            SceneGraph.Refresh(this, component);
            return component;
        }

        internal Component AddComponentRaw(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        static void Collect<T>(Transform node, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !node.gameObject.activeInHierarchy) return;
            found.AddRange(node.gameObject.components.OfType<T>());
            foreach (var child in node.children) Collect(child, includeInactive, found);
        }

        /// <summary>
        /// The walk up the parents ignores whether each GameObject is active, whereas Unity's
        /// GetComponentInParent without includeInactive skips components on inactive GameObjects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (var node = transform; node != null; node = node.parent)
            {
                var found = node.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        bool enabledValue = true;
        public bool enabled
        {
            get => enabledValue;
            set
            {
                if (enabledValue == value) return;
                enabledValue = value;
                if (gameObject != null) SceneGraph.Refresh(gameObject, this);
            }
        }
        internal void SetEnabledRaw(bool value) => enabledValue = value;
        public bool isActiveAndEnabled => enabledValue && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started, enableCalled;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(this, routine);
            SceneGraph.coroutines.Add(coroutine);
            coroutine.Step();
            return coroutine;
        }

        public void StopAllCoroutines()
        {
            foreach (var c in SceneGraph.coroutines.Where(c => c.owner == this)) c.done = true;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrderAttribute : Attribute
    {
        public DefaultExecutionOrderAttribute(int order) => this.order = order;
        public int order { get; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public class AsyncOperation : YieldInstruction
    {
        bool done;
        public bool isDone => done;
        /// <summary>
        /// Progress here is only 0 or 1, whereas Unity reports intermediate values while an
        /// operation loads (a scene load held back from activation stops at 0.9).
        /// </summary>
        public float progress => done ? 1f : 0f;
        /// <summary>
        /// A handler added after Complete has run is never called here, whereas Unity calls a
        /// handler registered on an already finished operation at once.
        /// </summary>
        public event Action<AsyncOperation> completed;

        internal void Complete()
        {
            done = true;
            completed?.Invoke(this);
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        object waiting;
        float resumeAt;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }

        bool Ready => waiting switch
        {
            Coroutine other => other.done,
            AsyncOperation operation => operation.isDone,
            WaitForSeconds _ => Time.time >= resumeAt,
            _ => true,
        };

        /// <summary>Runs the routine until its next yield that waits.</summary>
        internal void Step()
        {
            if (done || !Ready) return;
            waiting = null;
            while (stack.Count > 0)
            {
                bool moved;
                try { moved = stack.Peek().MoveNext(); }
                catch (Exception error)
                {
                    done = true;
                    Debug.LogException(error);
                    return;
                }
                if (!moved) { stack.Pop(); continue; }
                var current = stack.Peek().Current;
                if (current is IEnumerator nested) { stack.Push(nested); continue; }
                waiting = current;
                if (current is WaitForSeconds wait) resumeAt = Time.time + wait.seconds;
                return;
            }
            done = true;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Debug
    {
        public static void Log(object message) => EngineHost.Write("Info", message);
        public static void LogWarning(object message) => EngineHost.Write("Warning", message);
        public static void LogError(object message) => EngineHost.Write("Error", message);
        public static void LogException(Exception error) => EngineHost.Write("Exception", error);
    }

    /// <summary>
    /// The host's side of the stand-in engine: runs frames and resets the scene. Not an engine API.
    /// </summary>
    public static class EngineHost
    {
        /// <summary>Every line written through Debug, and lifecycle and coroutine exceptions.</summary>
        public static readonly List<string> Log = new List<string>();
        public static readonly List<Exception> Exceptions = new List<Exception>();

        internal static void Write(string level, object message)
        {
            if (message is Exception error) Exceptions.Add(error);
            var line = "[" + level + "] " + message;
            Log.Add(line);
            Console.WriteLine(line);
        }

        /// <summary>One frame: Start, Update, coroutines, LateUpdate, then pending destroys.</summary>
        public static void RunFrame(float deltaTime = 1f / 60f)
        {
            Time.frameCount++;
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;
            foreach (var behaviour in SceneGraph.Running())
                if (!behaviour.started && behaviour.isActiveAndEnabled)
                {
                    behaviour.started = true;
                    SceneGraph.Call(behaviour, "Start");
                }
            foreach (var behaviour in SceneGraph.Running())
                if (behaviour.started && behaviour.isActiveAndEnabled) SceneGraph.Call(behaviour, "Update");
            // Any coroutine whose owner is not active and enabled is marked done here, so setting
            // a behaviour's enabled to false ends its coroutines. In Unity, disabling the
            // behaviour leaves its coroutines running, and only deactivating or destroying its
            // GameObject stops them.
            foreach (var coroutine in SceneGraph.coroutines.ToArray())
                if (coroutine.owner && coroutine.owner.isActiveAndEnabled) coroutine.Step();
                else coroutine.done = true;
            SceneGraph.coroutines.RemoveAll(c => c.done);
            foreach (var behaviour in SceneGraph.Running())
                if (behaviour.started && behaviour.isActiveAndEnabled) SceneGraph.Call(behaviour, "LateUpdate");
            while (SceneGraph.pendingDestroy.Count > 0)
            {
                var pending = SceneGraph.pendingDestroy.ToArray();
                SceneGraph.pendingDestroy.Clear();
                foreach (var obj in pending) SceneGraph.DestroyNow(obj);
            }
        }

        public static void RunFrames(int count, float deltaTime = 1f / 60f)
        {
            for (var i = 0; i < count; i++) RunFrame(deltaTime);
        }

        /// <summary>Destroys every scene object and starts time again from zero.</summary>
        public static void Reset()
        {
            foreach (var root in SceneGraph.objects.Where(g => g.transform.parent is null).ToArray()) SceneGraph.DestroyNow(root);
            SceneGraph.objects.Clear();
            SceneGraph.coroutines.Clear();
            SceneGraph.pendingDestroy.Clear();
            Time.time = Time.deltaTime = Time.unscaledTime = 0f;
            Time.frameCount = 0;
            InputSystem.Keyboard.current.ReleaseAll();
            Log.Clear();
            Exceptions.Clear();
        }
    }

    /// <summary>The scene's objects, lifecycle calls, cloning and destruction.</summary>
    static class SceneGraph
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<Object> pendingDestroy = new List<Object>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        internal static int Order(Type type) => type.GetCustomAttribute<DefaultExecutionOrderAttribute>(true)?.order ?? 0;

        internal static IEnumerable<MonoBehaviour> Running() =>
            objects.ToArray().SelectMany(g => g.components.ToArray()).OfType<MonoBehaviour>()
                .Select((b, i) => (b, i)).OrderBy(p => Order(p.b.GetType())).ThenBy(p => p.i).Select(p => p.b)
                .ToArray().Where(b => !b.destroyed);

        internal static void Call(MonoBehaviour behaviour, string name)
        {
            var type = behaviour.GetType();
            if (!methods.TryGetValue((type, name), out var method))
            {
                for (var t = type; t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[(type, name)] = method;
            }
            if (method == null) return;
            try
            {
                var result = method.Invoke(behaviour, null);
                if (result is IEnumerator routine && name == "Start") behaviour.StartCoroutine(routine);
            }
            catch (TargetInvocationException error) { Debug.LogException(error.InnerException); }
        }

        /// <summary>Brings each behaviour under root (or just one) to the state its activity asks for.</summary>
        internal static void Refresh(GameObject root, Component only = null)
        {
            var behaviours = only != null ? new[] { only } : root.GetComponentsInChildren<Component>(true);
            foreach (var behaviour in behaviours.OfType<MonoBehaviour>())
            {
                if (behaviour.destroyed) continue;
                var active = behaviour.gameObject.activeInHierarchy;
                if (active && !behaviour.awoken)
                {
                    behaviour.awoken = true;
                    Call(behaviour, "Awake");
                }
                var wanted = active && behaviour.enabled && !behaviour.destroyed;
                if (wanted == behaviour.enableCalled) continue;
                behaviour.enableCalled = wanted;
                Call(behaviour, wanted ? "OnEnable" : "OnDisable");
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            switch (obj)
            {
                case GameObject go:
                    var all = go.GetComponentsInChildren<Component>(true);
                    foreach (var behaviour in all.OfType<MonoBehaviour>().Where(b => b.enableCalled))
                    {
                        behaviour.enableCalled = false;
                        Call(behaviour, "OnDisable");
                    }
                    foreach (var behaviour in all.OfType<MonoBehaviour>().Where(b => b.awoken)) Call(behaviour, "OnDestroy");
                    foreach (var component in all)
                    {
                        component.destroyed = true;
                        component.gameObject.destroyed = true;
                        objects.Remove(component.gameObject);
                    }
                    go.transform.parent?.children.Remove(go.transform);
                    break;
                case Transform _:
                    // Destroy on a Transform throws here, and for a deferred Destroy it throws
                    // from inside RunFrame. Unity instead logs an error and leaves the transform
                    // in place.
                    throw new InvalidOperationException("Destroying the transform component is not permitted.");
                case Component component:
                    if (component is MonoBehaviour mono)
                    {
                        if (mono.enableCalled) { mono.enableCalled = false; Call(mono, "OnDisable"); }
                        if (mono.awoken) Call(mono, "OnDestroy");
                    }
                    component.destroyed = true;
                    component.gameObject.components.Remove(component);
                    break;
                default:
                    obj.destroyed = true;
                    break;
            }
        }

        /// <summary>
        /// Deep copy of a hierarchy: engine components keep all their state, scripts their public and
        /// [SerializeField] fields; references into the hierarchy point at the copies.
        /// </summary>
        internal static GameObject Clone(GameObject original, Transform parent)
        {
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var copy = CloneNode(original, map);
            copy.transform.SetParentRaw(parent, false);
            foreach (var pair in map.ToArray())
                if (pair.Key is Component source && !(source is Transform))
                    CopyFields(source, (Component)pair.Value, map);
            Refresh(copy);
            return copy;
        }

        static GameObject CloneNode(GameObject original, Dictionary<object, object> map)
        {
            var copy = new GameObject(original.name) { layer = original.layer };
            copy.SetActiveRaw(original.activeSelf);
            map[original] = copy;
            map[original.transform] = copy.transform;
            copy.transform.localPosition = original.transform.localPosition;
            copy.transform.localRotation = original.transform.localRotation;
            copy.transform.localScale = original.transform.localScale;
            foreach (var component in original.components.Where(c => !(c is Transform)))
            {
                var clone = copy.AddComponentRaw(component.GetType());
                if (component is Behaviour b) ((Behaviour)clone).SetEnabledRaw(b.enabled);
                map[component] = clone;
            }
            foreach (var child in original.transform.children)
                CloneNode(child.gameObject, map).transform.SetParentRaw(copy.transform, false);
            return copy;
        }

        static void CopyFields(object source, object target, Dictionary<object, object> map)
        {
            for (var type = source.GetType(); type != null && type != typeof(Component) && type != typeof(object); type = type.BaseType)
            {
                var engine = type.Assembly == typeof(Object).Assembly && (type.Namespace ?? "").StartsWith("UnityEngine");
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (type == typeof(Behaviour) || type == typeof(MonoBehaviour)) continue;
                    var serialized = !field.IsNotSerialized && (engine || ((field.IsPublic || field.IsDefined(typeof(SerializeField))) && !field.IsInitOnly));
                    if (!serialized || typeof(Delegate).IsAssignableFrom(field.FieldType)) continue;
                    field.SetValue(target, CopyValue(field.GetValue(source), map, engine));
                }
            }
        }

        static object CopyValue(object value, Dictionary<object, object> map, bool engine)
        {
            // A null field value stays null in the copy here. Unity creates a fresh instance for a
            // null field of a [Serializable] class type when it clones.
            if (value is null || value is string || value.GetType().IsPrimitive || value.GetType().IsEnum) return value;
            if (map.TryGetValue(value, out var mapped)) return mapped;
            if (value is Object) return value;
            var type = value.GetType();
            if (type.IsValueType) return value;
            if (value is Array array)
            {
                var copy = Array.CreateInstance(type.GetElementType(), array.Length);
                map[value] = copy;
                for (var i = 0; i < array.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), map, engine), i);
                return copy;
            }
            if (value is IList list && type.IsGenericType)
            {
                var copy = (IList)Activator.CreateInstance(type);
                map[value] = copy;
                foreach (var item in list) copy.Add(CopyValue(item, map, engine));
                return copy;
            }
            if (value is IDictionary dictionary && engine)
            {
                var copy = (IDictionary)Activator.CreateInstance(type);
                map[value] = copy;
                foreach (DictionaryEntry entry in dictionary) copy[entry.Key] = CopyValue(entry.Value, map, engine);
                return copy;
            }
            // A field whose class lacks [Serializable] is set to null here, replacing whatever its
            // field initializer put there. Unity does not serialize such a field at all, so the
            // clone keeps the value its initializer gave it.
            if (!engine && !type.IsDefined(typeof(SerializableAttribute))) return null;
            // Because the map is reused, two fields holding one instance still share a single copy
            // in the clone. Unity serializes plain classes by value, so each such field gets its
            // own separate copy.
            var clone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(value, null);
            map[value] = clone;
            // Every instance field of the object is copied here, private ones included, whereas
            // Unity copies only the public and [SerializeField] fields of a [Serializable] class.
            foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if (!typeof(Delegate).IsAssignableFrom(field.FieldType)) field.SetValue(clone, CopyValue(field.GetValue(value), map, engine));
            return clone;
        }
    }

    public sealed class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentValue;
        Vector3 localPositionValue;
        Quaternion localRotationValue = Quaternion.identity;
        Vector3 localScaleValue = Vector3.one;

        public Vector3 localPosition { get => localPositionValue; set => localPositionValue = value; }
        public Quaternion localRotation { get => localRotationValue; set => localRotationValue = Quaternion.Normalize(value); }
        public Vector3 localScale { get => localScaleValue; set => localScaleValue = value; }

        public Transform parent
        {
            get => parentValue;
            set => SetParent(value, true);
        }

        public Transform root => parentValue is null ? this : parentValue.root;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            SetParentRaw(newParent, worldPositionStays);
            SceneGraph.Refresh(gameObject);
        }

        internal void SetParentRaw(Transform newParent, bool worldPositionStays)
        {
            for (var node = newParent; node != null; node = node.parentValue)
                if (node == this) throw new InvalidOperationException("A transform cannot be parented to itself or its child.");
            var worldPosition = position;
            var worldRotation = rotation;
            var worldScale = lossyScale;
            parentValue?.children.Remove(this);
            parentValue = newParent;
            newParent?.children.Add(this);
            if (!worldPositionStays) return;
            position = worldPosition;
            rotation = worldRotation;
            var parentScale = newParent ? newParent.lossyScale : Vector3.one;
            localScaleValue = new Vector3(Divide(worldScale.x, parentScale.x), Divide(worldScale.y, parentScale.y), Divide(worldScale.z, parentScale.z));
        }

        static float Divide(float a, float b) => b == 0f ? a : a / b;

        public Vector3 position
        {
            get => parentValue is null ? localPositionValue : parentValue.localToWorldMatrix.MultiplyPoint3x4(localPositionValue);
            set => localPositionValue = parentValue is null ? value : parentValue.worldToLocalMatrix.MultiplyPoint3x4(value);
        }

        public Quaternion rotation
        {
            get => parentValue is null ? localRotationValue : parentValue.rotation * localRotationValue;
            set => localRotation = parentValue is null ? value : Quaternion.Inverse(parentValue.rotation) * value;
        }

        public Vector3 lossyScale => parentValue is null ? localScaleValue : Vector3.Scale(parentValue.lossyScale, localScaleValue);
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(localPositionValue, localRotationValue, localScaleValue);
                return parentValue is null ? local : parentValue.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public void SetPositionAndRotation(Vector3 worldPosition, Quaternion worldRotation)
        {
            position = worldPosition;
            rotation = worldRotation;
        }

        public Vector3 TransformPoint(Vector3 point) => localToWorldMatrix.MultiplyPoint3x4(point);
        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
        public Vector3 TransformVector(Vector3 vector) => localToWorldMatrix.MultiplyVector(vector);
        public Vector3 InverseTransformPoint(Vector3 point) => worldToLocalMatrix.MultiplyPoint3x4(point);
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;
        public Vector3 InverseTransformVector(Vector3 vector) => worldToLocalMatrix.MultiplyVector(vector);

        public bool IsChildOf(Transform other)
        {
            for (var node = this; node != null; node = node.parentValue)
                if (node == other) return true;
            return false;
        }

        /// <summary>Finds a descendant by a path of child names separated by '/'.</summary>
        public Transform Find(string path)
        {
            var node = this;
            foreach (var part in path.Split('/'))
            {
                node = node.children.FirstOrDefault(c => c.name == part);
                if (node is null) return null;
            }
            return node;
        }
    }
}
