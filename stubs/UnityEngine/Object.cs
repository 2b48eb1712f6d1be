// Stand-in for Unity's object model: Object (Unity's null), GameObject, Component, Transform, Behaviour.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None }

    public class Object
    {
        static int _nextId;
        internal bool destroyed;
        readonly int _id = --_nextId;
        string _name = "";

        public virtual string name { get => _name; set => _name = value; }
        public int GetInstanceID() => _id;
        public override string ToString() => name + " (" + GetType().Name + ")";
        public override int GetHashCode() => _id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;

        static bool Alive(Object o) => (object)o != null && !o.destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b)
        {
            bool la = Alive(a), lb = Alive(b);
            if (!la || !lb) return !la && !lb;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>
        /// The delay t is ignored, and the object is torn down at once, with OnDisable and
        /// OnDestroy called inside this call. Unity honours the delay and defers the destruction to
        /// the end of the frame.
        /// </summary>
        public static void Destroy(Object o, float t = 0f) => DestroyImmediate(o);
        public static void DestroyImmediate(Object o, bool allowDestroyingAssets = false)
        {
            if (!Alive(o)) return;
            switch (o)
            {
                case GameObject go: go.DestroyTree(); break;
                case Transform: break; // A transform goes only with its object.
                case Component c: c.DestroyComponent(); break;
                default: o.destroyed = true; break;
            }
        }
        /// <summary>
        /// This does nothing here. Unity moves the object out of its scene so that it survives
        /// scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Instantiate(original, position, rotation, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            T copy = (T)Clone(original, parent, false, position, rotation);
            return copy;
        }

        static Object Clone(Object original, Transform parent, bool worldStays, Vector3? pos = null, Quaternion? rot = null)
        {
            if (!Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                var copy = (Object)Cloner.Shallow(original);
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject root = source.CopyTree(map);
            foreach (var pair in map.ToList()) if (pair.Value is Object) Cloner.FixFields(pair.Value, map);
            root.name = source.name + "(Clone)";
            Transform t = root.transform;
            if (parent != null) t.SetParent(parent, worldStays);
            if (pos.HasValue) { t.position = pos.Value; t.rotation = rot.Value; }
            GameObject.Register(root);
            if (root.activeInHierarchy) root.WakeTree();
            return original is GameObject ? root : (Object)map[original];
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T FindFirstObjectByType<T>() where T : Object => FindObjectOfType<T>();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sort) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sort);
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sort) where T : Object
        {
            var result = new List<T>();
            foreach (GameObject go in GameObject.All.ToList())
            {
                if (!go || (inactive == FindObjectsInactive.Exclude && !go.activeInHierarchy)) continue;
                if (go is T g) result.Add(g);
                foreach (Component c in go.Components)
                    if (c is T tc && (inactive == FindObjectsInactive.Include || !(c is Behaviour b) || b.enabled)) result.Add(tc);
            }
            return result.ToArray();
        }
    }

    /// <summary>The copy that Instantiate makes: objects of the copied tree point at their copies.</summary>
    internal static class Cloner
    {
        static readonly MethodInfo MemberwiseCloneMethod = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        internal static object Shallow(object o) => MemberwiseCloneMethod.Invoke(o, null);

        internal static IEnumerable<FieldInfo> Fields(Type t)
        {
            for (; t != null && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    yield return f;
        }

        /// <summary>
        /// Every instance field not declared on the engine base types is carried over and remapped,
        /// private and unserialized fields included, so a clone keeps their values. Unity's
        /// Instantiate copies only serialized fields.
        /// </summary>
        internal static void FixFields(object target, Dictionary<object, object> map)
        {
            foreach (var f in Fields(target.GetType()))
            {
                if (f.DeclaringType == typeof(Object) || f.DeclaringType == typeof(Component) || f.DeclaringType == typeof(GameObject) || f.DeclaringType == typeof(Transform) || f.DeclaringType == typeof(Behaviour) || f.DeclaringType == typeof(MonoBehaviour)) continue;
                if (f.FieldType.IsPrimitive || f.FieldType == typeof(string) || f.FieldType.IsEnum) continue;
                object v = f.GetValue(target);
                object nv = Copy(v, map);
                if (!ReferenceEquals(v, nv)) f.SetValue(target, nv);
            }
        }

        static object Copy(object v, Dictionary<object, object> map)
        {
            if (v == null || v is string || v is Delegate || v is Type || v is MemberInfo) return v;
            Type t = v.GetType();
            if (t.IsPrimitive || t.IsEnum) return v;
            if (map.TryGetValue(v, out var done)) return done;
            if (v is Object) return v; // Outside the tree: shared, as Unity does.
            if (t.IsValueType)
            {
                if (t.Namespace == "UnityEngine" || t.Namespace == "System") return v;
                object boxed = v;
                FixFields(boxed, map);
                return boxed;
            }
            if (v is Array a)
            {
                var na = (Array)a.Clone();
                map[v] = na;
                for (int i = 0; i < na.Length; i++) na.SetValue(Copy(a.GetValue(i), map), i);
                return na;
            }
            if (t.Namespace != null && t.Namespace.StartsWith("System") && !(v is IList) && !(v is IDictionary)) return v;
            if (v is IList list && t.IsGenericType)
            {
                var nl = (IList)Activator.CreateInstance(t);
                map[v] = nl;
                foreach (var item in list) nl.Add(Copy(item, map));
                return nl;
            }
            if (v is IDictionary dict && t.IsGenericType)
            {
                var nd = (IDictionary)Activator.CreateInstance(t);
                map[v] = nd;
                foreach (DictionaryEntry e in dict) nd[Copy(e.Key, map)] = Copy(e.Value, map);
                return nd;
            }
            if (t.Namespace != null && t.Namespace.StartsWith("System")) return v;
            object copy = Shallow(v);
            map[v] = copy;
            FixFields(copy, map);
            return copy;
        }
    }

    public class Component : Object
    {
        internal GameObject _gameObject;
        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject?.transform;
        public override string name { get => _gameObject != null ? _gameObject.name : base.name; set { if (_gameObject != null) _gameObject.name = value; } }
        public bool CompareTag(string t) => _gameObject.CompareTag(t);
        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => _gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => _gameObject.GetComponentInParent<T>(includeInactive);

        internal virtual void DestroyComponent()
        {
            if (destroyed) return;
            _gameObject?.Components.Remove(this);
            destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (this is MonoBehaviour mb && gameObject != null && gameObject.activeInHierarchy && mb.awoken)
                    Lifecycle.Call(mb, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => _enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        bool _activeSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            AddInternal(new Transform());
            Register(this);
        }
        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (var t in components) AddComponent(t);
        }
        GameObject(bool bare) { }

        internal static void Register(GameObject root)
        {
            foreach (var go in root.Tree()) if (!All.Contains(go)) All.Add(go);
        }

        /// <summary>
        /// Any string is accepted as a tag here. Unity throws when the tag is not defined in its
        /// tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        /// <summary>
        /// This always returns a default Scene. Unity returns the scene the object belongs to.
        /// </summary>
        public SceneManagement.Scene scene => default;
        public bool CompareTag(string t) => tag == t;
        public Transform transform => (Transform)Components[0];
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            bool was = activeInHierarchy;
            _activeSelf = value;
            bool now = activeInHierarchy;
            // WakeTree only reaches behaviours that have not been woken yet. Reactivating an
            // object therefore gives already-awoken behaviours no OnEnable call, unlike Unity,
            // which calls OnEnable again.
            if (!was && now) WakeTree();
            else if (was && !now)
                foreach (var mb in Tree().SelectMany(g => g.Components.OfType<MonoBehaviour>().ToList()))
                    if (mb.awoken && mb.enabled) Lifecycle.Call(mb, "OnDisable");
        }

        internal IEnumerable<GameObject> Tree()
        {
            yield return this;
            foreach (Transform c in transform.Children.ToList())
                foreach (var g in c.gameObject.Tree()) yield return g;
        }

        internal void WakeTree()
        {
            foreach (var g in Tree().ToList())
            {
                if (!g.activeInHierarchy) continue;
                foreach (var mb in g.Components.OfType<MonoBehaviour>().ToList()) Lifecycle.Wake(mb);
            }
        }

        Component AddInternal(Component c)
        {
            c._gameObject = this;
            Components.Add(c);
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (type == typeof(Transform)) return transform;
            // A new, unparented object takes a RectTransform in place of its Transform, as UI objects do.
            if (type == typeof(RectTransform) && !(transform is RectTransform) && transform.parent == null && transform.childCount == 0)
                return Components[0] = new RectTransform { _gameObject = this };
            var c = (Component)Activator.CreateInstance(type, true);
            AddInternal(c);
            if (c is MonoBehaviour mb && activeInHierarchy) Lifecycle.Wake(mb);
            return c;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => Components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            Tree().Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.Components.OfType<T>()).ToArray();
        public T GetComponentInParent<T>(bool includeInactive = false) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var result = new List<T>();
            for (Transform t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) result.AddRange(t.gameObject.Components.OfType<T>());
            return result.ToArray();
        }

        public static GameObject Find(string name) => All.FirstOrDefault(g => g && g.activeInHierarchy && g.name == name);

        internal GameObject CopyTree(Dictionary<object, object> map)
        {
            var copy = new GameObject(true) { name = name, tag = tag, layer = layer, _activeSelf = _activeSelf };
            map[this] = copy;
            foreach (var c in Components)
            {
                var cc = (Component)Cloner.Shallow(c);
                if (cc is MonoBehaviour mb) mb.ResetLifecycle();
                if (cc is Transform ct) ct.ResetTree();
                cc._gameObject = copy;
                typeof(Object).GetField("_id", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(cc, NewId());
                copy.Components.Add(cc);
                map[c] = cc;
            }
            foreach (Transform child in transform.Children)
            {
                var cg = child.gameObject.CopyTree(map);
                cg.transform.SetParentRaw(copy.transform);
            }
            return copy;
        }

        static int NewId() => new Object().GetInstanceID();

        internal void DestroyTree()
        {
            if (destroyed) return;
            foreach (Transform c in transform.Children.ToList()) c.gameObject.DestroyTree();
            bool active = activeInHierarchy;
            foreach (var c in Components.ToList())
            {
                if (c is MonoBehaviour mb && mb.awoken)
                {
                    if (active && mb.enabled) Lifecycle.Call(mb, "OnDisable");
                    Lifecycle.Call(mb, "OnDestroy");
                }
                c.destroyed = true;
            }
            transform.SetParentRaw(null);
            destroyed = true;
            All.Remove(this);
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> Children = new List<Transform>();
        Transform _parent;
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        internal void ResetTree() { typeof(Transform).GetField(nameof(Children), BindingFlags.Instance | BindingFlags.NonPublic).SetValue(this, new List<Transform>()); _parent = null; }

        public Transform parent => _parent;
        public int childCount => Children.Count;
        public Transform GetChild(int i) => Children[i];
        public IEnumerator GetEnumerator() => Children.ToList().GetEnumerator();

        internal void SetParentRaw(Transform p)
        {
            _parent?.Children.Remove(this);
            _parent = p;
            p?.Children.Add(this);
        }

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position; Quaternion rot = rotation; Vector3 scale = lossyScale;
            bool wasActive = gameObject.activeInHierarchy;
            SetParentRaw(p);
            if (worldPositionStays)
            {
                position = pos; rotation = rot;
                Vector3 ps = p == null ? Vector3.one : p.lossyScale;
                localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            // Only a change from inactive to active is handled here, and only unwoken behaviours
            // are woken. Unity also calls OnDisable when the new parent makes the object inactive,
            // and OnEnable on behaviours that wake again.
            if (!wasActive && gameObject.activeInHierarchy) gameObject.WakeTree();
        }
        static float Div(float a, float b) => b == 0f ? 0f : a / b;

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }
        public Matrix4x4 localToWorldMatrix => new Matrix4x4 { c0 = TransformVector(Vector3.right), c1 = TransformVector(Vector3.up), c2 = TransformVector(Vector3.forward), c3 = position };
        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 local = localPosition + localRotation * Vector3.Scale(localScale, p);
            return _parent == null ? local : _parent.TransformPoint(local);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 inParent = _parent == null ? p : _parent.InverseTransformPoint(p);
            Vector3 v = Quaternion.Inverse(localRotation) * (inParent - localPosition);
            return new Vector3(Div(v.x, localScale.x), Div(v.y, localScale.y), Div(v.z, localScale.z));
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 TransformVector(Vector3 v) => TransformPoint(v) - TransformPoint(Vector3.zero);

        public Transform Find(string path)
        {
            Transform t = this;
            foreach (var part in path.Split('/'))
            {
                t = t.Children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }
    }
}
