// Stand-in for the Unity engine (UnityEngine): GameObject, Component, Behaviour, MonoBehaviour and their life cycle.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();
        internal readonly Transform _transform;
        internal bool _activeSelf = true;
        internal Scene _scene;

        public GameObject() : this("New Game Object", true) { }
        public GameObject(string name) : this(name, true) { }
        public GameObject(string name, params Type[] components) : this(name, true) { foreach (var t in components) AddComponent(t); }
        internal GameObject(string name, bool _)
        {
            this.name = name;
            _scene = SceneManager.CreationScene;
            _transform = new Transform { _go = this };
            _components.Add(_transform);
        }

        public Transform transform => _transform;
        public GameObject gameObject => this;
        /// <summary>
        /// Any int is accepted here, while Unity only takes layers 0 to 31 and logs an error for
        /// others.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted here, while Unity throws when a tag that is not defined in its
        /// tag list is assigned.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        /// <summary>
        /// A tag that is not defined just gives false here, while Unity also logs an error for it.
        /// </summary>
        public bool CompareTag(string tag) => this.tag == tag;
        public Scene scene => _transform.root.gameObject._scene;
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && !_destroyed && (_transform._parent == null || _transform._parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) { if (_activeSelf == value) return; _activeSelf = value; SyncTree(); }

        // Runs Awake/OnEnable/OnDisable for every behaviour under this object whose state no longer matches.
        internal void SyncTree()
        {
            if (_destroyed) return;
            foreach (var c in _components.ToArray()) (c as MonoBehaviour)?.Sync();
            foreach (var ch in _transform._children.ToArray()) ch.gameObject.SyncTree();
        }

        internal void DestroyTree()
        {
            var gos = new List<GameObject>();
            void Walk(GameObject g) { gos.Add(g); foreach (var ch in g._transform._children) Walk(ch.gameObject); }
            Walk(this);
            foreach (var g in gos) foreach (var mb in g._components.OfType<MonoBehaviour>().ToArray())
                if (mb._onEnabled) { mb._onEnabled = false; Engine.StopCoroutines(mb); Engine.Message(mb, "OnDisable"); }
            foreach (var g in gos) foreach (var mb in g._components.OfType<MonoBehaviour>().ToArray())
                if (mb._awoken && !mb._destroyed) Engine.Message(mb, "OnDestroy");
            _transform._parent?._children.Remove(_transform);
            foreach (var g in gos) { foreach (var c in g._components) c.MarkDestroyed(); g.MarkDestroyed(); }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform)) return _transform;
            // Attributes such as RequireComponent and DisallowMultipleComponent are not applied
            // here, unlike Unity, which adds required components first and refuses a second
            // component of a disallowed type.
            var c = (Component)Activator.CreateInstance(componentType, true);
            c._go = this;
            _components.Add(c);
            (c as MonoBehaviour)?.Sync();
            return c;
        }

        static bool Alive(Component c) => !c._destroyed;
        public T GetComponent<T>() { foreach (var c in _components) if (c is T t && Alive(c)) return t; return default; }
        public Component GetComponent(Type type) { foreach (var c in _components) if (type.IsInstanceOfType(c) && Alive(c)) return c; return null; }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => _components.Where(Alive).OfType<T>().ToArray();

        internal IEnumerable<GameObject> Below(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (var ch in _transform._children.ToArray()) foreach (var g in ch.gameObject.Below(includeInactive)) yield return g;
        }
        internal IEnumerable<GameObject> Above(bool includeInactive)
        {
            for (var t = _transform; t != null; t = t._parent) if (includeInactive || t.gameObject.activeInHierarchy) yield return t.gameObject;
        }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Below(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => Above(includeInactive).SelectMany(g => g.GetComponents<T>()).FirstOrDefault();

    }

    public class Component : Object
    {
        internal GameObject _go;
        public GameObject gameObject => _go;
        public Transform transform => _go?._transform;
        public string tag { get => _go.tag; set => _go.tag = value; }
        public bool CompareTag(string tag) => _go.CompareTag(tag);
        public T GetComponent<T>() => _go.GetComponent<T>();
        public Component GetComponent(Type type) => _go.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => _go.TryGetComponent(out component);
        public T[] GetComponents<T>() => _go.GetComponents<T>();
        public T GetComponentInChildren<T>() => _go.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => _go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => _go.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => _go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => _go.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => _go.GetComponentInParent<T>(includeInactive);

        internal void DestroyComponent()
        {
            if (this is Transform) { Debug.LogError("Can't destroy Transform component of '" + name + "'."); return; }
            if (this is MonoBehaviour mb)
            {
                if (mb._onEnabled) { mb._onEnabled = false; Engine.StopCoroutines(mb); Engine.Message(mb, "OnDisable"); }
                if (mb._awoken) Engine.Message(mb, "OnDestroy");
            }
            _go?._components.Remove(this);
            MarkDestroyed();
        }
    }

    public class Behaviour : Component
    {
        internal bool _enabled = true;
        public bool enabled { get => _enabled; set { if (_enabled == value) return; _enabled = value; (this as MonoBehaviour)?.Sync(); } }
        public bool isActiveAndEnabled => _enabled && _go != null && _go.activeInHierarchy && (!(this is MonoBehaviour m) || m._onEnabled);
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool _awoken, _onEnabled, _started;

        // Brings the behaviour's Awake/OnEnable/OnDisable state in line with its object's activity and enabled flag.
        internal void Sync()
        {
            if (_destroyed || _go == null) return;
            bool active = _go.activeInHierarchy;
            if (active && !_awoken)
            {
                _awoken = true;
                Engine.Track(this);
                Engine.Message(this, "Awake");
                if (_destroyed || _go == null) return;
                active = _go.activeInHierarchy;
            }
            bool want = _awoken && active && _enabled;
            if (want == _onEnabled) return;
            _onEnabled = want;
            if (!active) Engine.StopCoroutines(this);
            Engine.Message(this, want ? "OnEnable" : "OnDisable");
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (_go == null || !_go.activeInHierarchy)
            { Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!"); return null; }
            var co = new Coroutine(this, routine);
            Engine.Coroutines.Add(co);
            co.Step();
            return co;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.done = true; }
        public void StopCoroutine(IEnumerator routine) { foreach (var c in Engine.Coroutines) if (c.owner == this && c.Root == routine) c.done = true; }
        public void StopAllCoroutines() => Engine.StopCoroutines(this);
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Engine.Message(so, "Awake");
            Engine.Message(so, "OnEnable");
            return so;
        }
    }
}
