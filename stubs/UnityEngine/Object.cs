// Stand-in for the Unity engine's Object, GameObject and Resources: a scene of plain objects, no renderer.
// Instantiate copies a GameObject's whole hierarchy the way Unity does (public fields and the
// stand-ins' own state are copied; references into the copied hierarchy point at the copies).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class Object
    {
        [NonSerialized] internal bool destroyed;
        [NonSerialized] string objectName = "";
        // A component's name is its GameObject's, as in the engine.
        public string name
        {
            get => this is Component c && c.gameObject is not null ? c.gameObject.name : objectName;
            set { if (this is Component c && c.gameObject is not null) c.gameObject.name = value; else objectName = value ?? ""; }
        }

        static bool IsNull(Object o) => o is null || o.destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && destroyed;
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            T copy = Copy(original, out GameObject root);
            root.transform.SetParent(parent, false);
            StubEngine.Activate(root);
            return copy;
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T copy = Copy(original, out GameObject root);
            root.transform.position = position;
            root.transform.rotation = rotation;
            StubEngine.Activate(root);
            return copy;
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            T copy = Copy(original, out GameObject root);
            StubEngine.Activate(root);
            return copy;
        }

        static T Copy<T>(T original, out GameObject root) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject
                ?? throw new ArgumentException("Instantiate copies GameObjects and components only");
            var map = new Dictionary<Object, Object>();
            root = CopyTree(source, null, map);
            foreach (var pair in map)
                if (pair.Key is Component from && !(from is Transform))
                    CopyFields(from, (Component)pair.Value, map);
            root.name = source.name + "(Clone)";
            return (T)map[original];
        }

        static GameObject CopyTree(GameObject from, Transform parent, Dictionary<Object, Object> map)
        {
            var to = new GameObject(from.name) { layer = from.layer };
            to.activeFlag = from.activeFlag;
            Transform ft = from.transform, tt = to.transform;
            tt.localPosition = ft.localPosition; tt.localRotation = ft.localRotation; tt.localScale = ft.localScale;
            if (parent != null) tt.Attach(parent);
            map[from] = to; map[ft] = tt;
            foreach (Component c in from.components)
            {
                if (c is Transform) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.gameObject = to;
                to.components.Add(copy);
                map[c] = copy;
            }
            foreach (Transform child in ft.children.ToList()) CopyTree(child.gameObject, tt, map);
            return to;
        }

        static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != null && t != typeof(Object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Non-public fields of types outside this assembly are skipped, so a private
                    // field marked [SerializeField] in a host or plug-in component keeps its
                    // constructor value in the copy, unlike Unity, which copies it.
                    if (f.IsDefined(typeof(NonSerializedAttribute), false) || f.IsInitOnly || (!f.IsPublic && t.Assembly != typeof(Object).Assembly)) continue;
                    f.SetValue(to, Remap(f.GetValue(from), f.FieldType, map));
                }
        }

        /// <summary>
        /// A value that is not an engine object, a List&lt;&gt; or an array is passed through
        /// unchanged, so a plain class instance ends up shared by original and copy, whereas Unity
        /// serializes a [Serializable] class into the clone by value.
        /// </summary>
        static object Remap(object value, Type declared, Dictionary<Object, Object> map)
        {
            if (value is Object o && typeof(Object).IsAssignableFrom(declared))
                return map.TryGetValue(o, out Object mapped) ? mapped : o;
            if (value is IList list && declared.IsGenericType && declared.GetGenericTypeDefinition() == typeof(List<>))
            {
                var copy = (IList)Activator.CreateInstance(declared);
                Type item = declared.GetGenericArguments()[0];
                foreach (object e in list) copy.Add(Remap(e, item, map));
                return copy;
            }
            if (value is Array array)
            {
                var copy = (Array)array.Clone();
                for (int i = 0; i < copy.Length; i++) copy.SetValue(Remap(array.GetValue(i), declared.GetElementType(), map), i);
                return copy;
            }
            return value;
        }

        public static void Destroy(Object obj, float t = 0f)
        {
            if (!IsNull(obj)) StubEngine.ScheduleDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj)) return;
            // A Transform reaches the last branch and is only flagged destroyed while its
            // GameObject stays, whereas Unity refuses to destroy a Transform.
            if (obj is GameObject go)
            {
                if (go.activeInHierarchy) StubEngine.Deactivate(go);
                go.transform.Detach();
                MarkDestroyed(go);
            }
            else if (obj is Component c && !(c is Transform))
            {
                // Only OnDisable is sent; Unity also calls OnDestroy on a destroyed component that
                // had been active.
                if (c is Behaviour b && b.enabled && c.gameObject.activeInHierarchy) StubEngine.Send(c, "OnDisable");
                c.gameObject.components.Remove(c);
                c.destroyed = true;
            }
            else obj.destroyed = true;
        }

        static void MarkDestroyed(GameObject go)
        {
            go.destroyed = true;
            StubEngine.scene.Remove(go);
            foreach (Component c in go.components) c.destroyed = true;
            foreach (Transform child in go.transform.children) MarkDestroyed(child.gameObject);
        }

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
            StubEngine.scene.ToList().Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.Objects())
                .OfType<T>().Where(o => includeInactive || !(o is Behaviour b) || b.enabled).ToArray();

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
    }

    public static class Resources
    {
        // Every loaded object, scene objects and assets from loaded bundles alike, active or not.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
            StubEngine.scene.Concat(AssetBundle.loadedAssets).ToList().SelectMany(g => g.Objects()).OfType<T>().ToArray();
    }

    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> components = new List<Component>();
        [NonSerialized] internal bool activeFlag = true;
        public int layer;
        public Transform transform { get; }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, false) { }

        internal GameObject(string name, bool asset)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            if (!asset) StubEngine.scene.Add(this);
        }

        public GameObject gameObject => this;
        public bool activeSelf => activeFlag;
        public bool activeInHierarchy => activeFlag && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (value == activeFlag) return;
            bool before = activeInHierarchy;
            if (before) StubEngine.Deactivate(this);
            activeFlag = value;
            if (!before && activeInHierarchy) StubEngine.Activate(this);
        }

        // The GameObject and its components, for the searches above.
        internal IEnumerable<Object> Objects() => new Object[] { this }.Concat(components);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            if (activeInHierarchy) StubEngine.Wake(c);
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            transform.Descendants().Where(t => includeInactive || t.gameObject.activeInHierarchy)
                .SelectMany(t => t.gameObject.components.OfType<T>()).ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        /// <summary>
        /// The walk ignores whether each GameObject is active, whereas Unity's parameterless
        /// GetComponentInParent returns components on active GameObjects only.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; !(t is null); t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        /// <summary>
        /// Every shape other than Sphere gets a BoxCollider and no MeshFilter is added, unlike
        /// Unity, which adds a MeshFilter and gives capsules and cylinders a CapsuleCollider and
        /// planes and quads a MeshCollider.
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshRenderer>();
            if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
            else go.AddComponent<BoxCollider>();
            return go;
        }
    }

    public class Component : Object
    {
        [NonSerialized] GameObject owner;
        [NonSerialized] internal bool awoken, started;
        public GameObject gameObject { get => owner; internal set => owner = value; }
        public Transform transform => gameObject.transform;
        /// <summary>
        /// Each component keeps its own tag here, while Unity's Component.tag reads and writes its
        /// GameObject's tag.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        bool isEnabled = true;
        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (value == isEnabled) return;
                isEnabled = value;
                if (gameObject != null && gameObject.activeInHierarchy && awoken) StubEngine.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }
    }

    public class Coroutine
    {
        internal IEnumerator routine;
        internal MonoBehaviour owner;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => StubEngine.StartCoroutine(this, routine);
        public void StopAllCoroutines() => StubEngine.coroutines.RemoveAll(c => c.owner == this);
    }
}
