// Stand-in for the Unity engine (UnityEngine): Object with Unity's null rules, Instantiate (deep copy), Destroy, Find.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    [Flags] public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }

    public class Object
    {
        static int _nextId;
        // Live objects by exact type, in creation order.
        static readonly Dictionary<Type, SortedDictionary<int, Object>> ByType = new Dictionary<Type, SortedDictionary<int, Object>>();
        internal int _id;
        internal bool _destroyed;
        string _name = "";

        public Object() { Register(); }
        static readonly Dictionary<Type, List<SortedDictionary<int, Object>>> Matching = new Dictionary<Type, List<SortedDictionary<int, Object>>>();
        internal void Register()
        {
            _id = ++_nextId; _destroyed = false;
            if (!ByType.TryGetValue(GetType(), out var b)) { ByType[GetType()] = b = new SortedDictionary<int, Object>(); Matching.Clear(); }
            b[_id] = this;
        }
        // Live objects of a type (and subtypes), in creation order, as a snapshot.
        internal static List<Object> LiveOf(Type type)
        {
            if (!Matching.TryGetValue(type, out var buckets)) Matching[type] = buckets = ByType.Where(kv => type.IsAssignableFrom(kv.Key)).Select(kv => kv.Value).ToList();
            var full = buckets.Where(b => b.Count > 0).ToList();
            return full.Count == 1 ? full[0].Values.ToList() : full.SelectMany(b => b).OrderBy(kv => kv.Key).Select(kv => kv.Value).ToList();
        }

        public string name
        {
            get => this is Component c && !ReferenceEquals(c._go, null) ? ((Object)c._go)._name : _name;
            set { if (this is Component c && !ReferenceEquals(c._go, null)) ((Object)c._go)._name = value ?? ""; else _name = value ?? ""; }
        }
        public HideFlags hideFlags { get; set; }
        /// <summary>
        /// Ids here start at 1 and rise with each registration, so every object's id is positive.
        /// Unity gives objects created at runtime negative instance IDs.
        /// </summary>
        public int GetInstanceID() => _id;
        public override string ToString() => $"{name} ({GetType().FullName})";
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;
        public override int GetHashCode() => _id;

        static bool Dead(Object o) => ReferenceEquals(o, null) || o._destroyed;
        public static bool operator ==(Object a, Object b) { bool da = Dead(a), db = Dead(b); return da || db ? da && db : ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);

        // ---- destruction
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t) { if (!Dead(obj)) Engine.ScheduleDestroy(obj, t); }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        /// <summary>
        /// allowDestroyingAssets is ignored, so any live object is destroyed. Unity refuses to
        /// destroy a persistent asset unless the flag is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (Dead(obj)) return;
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Component c) c.DestroyComponent();
            else obj.MarkDestroyed();
        }
        internal void MarkDestroyed() { _destroyed = true; if (ByType.TryGetValue(GetType(), out var b)) b.Remove(_id); }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            go.transform.root.gameObject._scene = SceneManager.DontDestroyScene;
        }

        // ---- finding
        public static T FindAnyObjectByType<T>() where T : Object => FindAnyObjectByType<T>(FindObjectsInactive.Exclude);
        public static T FindAnyObjectByType<T>(FindObjectsInactive inactive) where T : Object => Find(typeof(T), inactive).OfType<T>().FirstOrDefault();
        /// <summary>
        /// sortMode is ignored and results always come in creation order from LiveOf, so None and
        /// InstanceID give the same order here.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Find(typeof(T), FindObjectsInactive.Exclude).OfType<T>().ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sortMode) where T : Object => Find(typeof(T), inactive).OfType<T>().ToArray();

        static IEnumerable<Object> Find(Type type, FindObjectsInactive inactive)
        {
            foreach (var o in LiveOf(type))
            {
                GameObject go = o as GameObject ?? (o as Component)?._go;
                if (inactive == FindObjectsInactive.Exclude && !ReferenceEquals(go, null) && !go.activeInHierarchy) continue;
                yield return o;
            }
        }

        // ---- instantiation
        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, null, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, null, null, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent, null, null, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, position, rotation, false);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Clone(original, parent, position, rotation, false);

        static Object Clone(Object original, Transform parent, Vector3? pos, Quaternion? rot, bool worldStays)
        {
            if (Dead(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {   // an asset (Mesh, Material, ...): field-by-field copy
                var copy = new Cloner().CopyAsset(original);
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var cl = new Cloner();
            GameObject root = cl.CopyTree(srcGo);
            root.name = srcGo.name + "(Clone)";
            Transform t = root.transform, st = srcGo.transform;
            if (parent != null)
            {
                t.Reparent(parent, false, false);
                if (pos.HasValue || worldStays) { t.position = pos ?? st.position; t.rotation = rot ?? st.rotation; }
            }
            else if (pos.HasValue) { t.localPosition = pos.Value; t.localRotation = rot.Value; }
            cl.Wake(root);
            return original is Component ? (Object)cl.Map[original] : root;
        }

        sealed class RefEq : IEqualityComparer<object>
        {
            public new bool Equals(object a, object b) => ReferenceEquals(a, b);
            public int GetHashCode(object o) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o);
        }

        sealed class Cloner
        {
            public readonly Dictionary<object, object> Map = new Dictionary<object, object>(new RefEq());
            readonly List<(object src, object dst)> _pending = new List<(object, object)>();
            static readonly Dictionary<Type, bool> DeepType = new Dictionary<Type, bool>();
            static readonly Dictionary<Type, FieldInfo[]> FieldCache = new Dictionary<Type, FieldInfo[]>();
            static readonly HashSet<Type> CoreBases = new HashSet<Type> { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform), typeof(GameObject) };

            public Object CopyAsset(Object src)
            {
                Object dst;
                try { dst = (Object)Activator.CreateInstance(src.GetType(), true); }
                catch (MissingMethodException) { dst = (Object)FormatterServices.GetUninitializedObject(src.GetType()); dst.Register(); }
                dst.hideFlags = src.hideFlags;
                Map[src] = dst;
                CopyFields(src, dst);
                return dst;
            }

            public GameObject CopyTree(GameObject src)
            {
                GameObject root = Shell(src, null);
                foreach (var (s, d) in _pending) CopyFields(s, d);
                return root;
            }

            GameObject Shell(GameObject src, Transform parent)
            {
                var go = new GameObject(src.name, false) { _activeSelf = src._activeSelf, layer = src.layer, tag = src.tag, hideFlags = src.hideFlags };
                Map[src] = go;
                Transform st = src.transform, t = go.transform;
                Map[st] = t;
                t._localPosition = st._localPosition; t._localRotation = st._localRotation; t._localScale = st._localScale;
                if (parent != null) { t._parent = parent; parent._children.Add(t); }
                foreach (var c in src._components)
                {
                    if (c is Transform || c._destroyed) continue;
                    var nc = (Component)Activator.CreateInstance(c.GetType(), true);
                    nc._go = go;
                    if (c is Behaviour b) ((Behaviour)nc)._enabled = b._enabled;
                    go._components.Add(nc);
                    Map[c] = nc;
                    _pending.Add((c, nc));
                }
                foreach (var ch in st._children.ToArray()) Shell(ch.gameObject, t);
                return go;
            }

            public void Wake(GameObject root) => root.SyncTree();

            static FieldInfo[] Fields(Type type)
            {
                if (FieldCache.TryGetValue(type, out var f)) return f;
                var list = new List<FieldInfo>();
                for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
                    if (!CoreBases.Contains(t))
                        list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
                return FieldCache[type] = list.ToArray();
            }

            /// <summary>
            /// Every instance field is copied, private and non-serialized ones included; only the
            /// core engine bases in CoreBases are skipped. Lists, dictionaries and hash sets are
            /// rebuilt, and references to objects cloned in this call are remapped. Unity's
            /// Instantiate copies only serialized fields and leaves the rest as the constructor and
            /// field initializers set them.
            /// </summary>
            void CopyFields(object src, object dst) { foreach (var f in Fields(src.GetType())) f.SetValue(dst, Copy(f.GetValue(src))); }

            static bool Deep(Type t)
            {
                if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t.IsPointer) return false;
                if (!t.IsValueType) return true;
                if (DeepType.TryGetValue(t, out bool d)) return d;
                DeepType[t] = false;
                return DeepType[t] = Fields(t).Any(f => Deep(f.FieldType));
            }

            object Copy(object v)
            {
                if (v == null) return null;
                if (v is Object o) return Map.TryGetValue(o, out var m) ? m : o;
                Type t = v.GetType();
                if (!Deep(t)) return v;
                if (t.IsValueType) { object box = RuntimeHelpers_Copy(v); CopyFields(v, box); return box; }
                if (Map.TryGetValue(v, out var done)) return done;
                if (v is Array a)
                {
                    var na = (Array)a.Clone();
                    Map[v] = na;
                    if (a.Rank == 1 && Deep(t.GetElementType())) for (int i = 0; i < a.Length; i++) na.SetValue(Copy(a.GetValue(i)), i);
                    return na;
                }
                if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
                {
                    var nl = (IList)Activator.CreateInstance(t);
                    Map[v] = nl;
                    foreach (var e in (IList)v) nl.Add(Copy(e));
                    return nl;
                }
                if (t.IsGenericType && (v is IDictionary || t.GetGenericTypeDefinition() == typeof(HashSet<>)))
                {   // a fresh collection with the same comparer and remapped entries
                    var cmp = t.GetProperty("Comparer")?.GetValue(v);
                    object n = cmp != null ? Activator.CreateInstance(t, cmp) : Activator.CreateInstance(t);
                    Map[v] = n;
                    if (n is IDictionary nd) foreach (DictionaryEntry e in (IDictionary)v) nd[Copy(e.Key)] = Copy(e.Value);
                    else { var add = t.GetMethod("Add"); foreach (var e in (IEnumerable)v) add.Invoke(n, new[] { Copy(e) }); }
                    return n;
                }
                if (t.IsDefined(typeof(SerializableAttribute), false) && !t.Assembly.GetName().Name.StartsWith("System") && t.Assembly != typeof(object).Assembly && !(v is Delegate))
                {
                    object n = FormatterServices.GetUninitializedObject(t);
                    Map[v] = n;
                    CopyFields(v, n);
                    return n;
                }
                return v;
            }

            static object RuntimeHelpers_Copy(object boxed) => typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(boxed, null);
        }
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
}
