// Stand-in for the Unity engine (UnityEngine): shaders, materials holding named properties, and renderers holding materials (nothing is drawn).
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>();
        private static readonly Dictionary<string, Shader> s_Shaders = new Dictionary<string, Shader>();

        private Shader() { }

        public static int PropertyToID(string name)
        {
            lock (s_Ids)
            {
                if (!s_Ids.TryGetValue(name, out int id)) s_Ids[name] = id = s_Ids.Count + 1;
                return id;
            }
        }

        /// <summary>Every shader name is taken to be installed; one shared Shader per name.</summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!s_Shaders.TryGetValue(name, out var shader) || shader == null) s_Shaders[name] = shader = new Shader { name = name };
            return shader;
        }
    }

    public class Material : Object
    {
        private Dictionary<int, object> m_Props = new Dictionary<int, object>();
        private int m_PropsOf; // id of the material that owns m_Props; a field-copied clone copies it on first write
        internal Renderer m_Owner; // the renderer whose own copy this is

        public Material(Shader shader) { this.shader = shader; m_PropsOf = GetInstanceID(); }
        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            renderQueue = source.renderQueue;
            m_Props = new Dictionary<int, object>(source.m_Props);
            m_PropsOf = GetInstanceID();
        }

        private void Set(int id, object value)
        {
            if (m_PropsOf != GetInstanceID()) { m_Props = new Dictionary<int, object>(m_Props); m_PropsOf = GetInstanceID(); }
            m_Props[id] = value;
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        /// <summary>True once the property has a value (the stand-in's shaders declare no property list).</summary>
        public bool HasProperty(int nameID) => m_Props.ContainsKey(nameID);
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));

        private T Get<T>(int id) => m_Props.TryGetValue(id, out var v) && v is T t ? t : default;

        public void SetFloat(int nameID, float value) => Set(nameID, value);
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public float GetFloat(int nameID) => Get<float>(nameID);
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public void SetInt(int nameID, int value) => SetFloat(nameID, value);
        public void SetInt(string name, int value) => SetFloat(name, value);
        public int GetInt(int nameID) => (int)GetFloat(nameID);
        public int GetInt(string name) => (int)GetFloat(name);
        public void SetColor(int nameID, Color value) => Set(nameID, value);
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public Color GetColor(int nameID) => Get<Color>(nameID);
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public void SetVector(int nameID, Vector4 value) => Set(nameID, value);
        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public Vector4 GetVector(int nameID) => Get<Vector4>(nameID);
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));
        public void SetTexture(int nameID, Texture value) => Set(nameID, value);
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public Texture GetTexture(int nameID) => Get<Texture>(nameID);
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
    }

    public class Renderer : Component
    {
        private bool m_Enabled = true;
        private Material[] m_Materials = new Material[0];

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set { var m = m_Materials.Length > 0 ? (Material[])m_Materials.Clone() : new Material[1]; m[0] = value; m_Materials = m; }
        }

        /// <summary>A copy of the slots; assign an array back to change them.</summary>
        public Material[] sharedMaterials
        {
            get => (Material[])m_Materials.Clone();
            set => m_Materials = value != null ? (Material[])value.Clone() : new Material[0];
        }

        /// <summary>This renderer's own copy of its first material, made on first read as in the engine.</summary>
        public Material material { get => Instance(0); set => sharedMaterial = value; }

        public Material[] materials
        {
            get { var all = new Material[m_Materials.Length]; for (int i = 0; i < all.Length; i++) all[i] = Instance(i); return all; }
            set => sharedMaterials = value;
        }

        private Material Instance(int slot)
        {
            if (slot >= m_Materials.Length || m_Materials[slot] == null) return null;
            var m = m_Materials[slot];
            if (ReferenceEquals(m.m_Owner, this)) return m;
            var copy = new Material(m) { name = m.name + " (Instance)", m_Owner = this };
            var slots = (Material[])m_Materials.Clone();
            slots[slot] = copy;
            m_Materials = slots;
            return copy;
        }

        internal virtual Mesh BoundsMesh { get { var f = GetComponent<MeshFilter>(); return f != null ? f.sharedMesh : null; } }

        /// <summary>World-space box around the drawn mesh.</summary>
        public Bounds bounds { get { var mesh = BoundsMesh; return mesh != null ? Collider.ToWorld(transform, mesh.bounds) : new Bounds(transform.position, Vector3.zero); } }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        /// <summary>
        /// Bounds are the mesh's own box placed by this object's transform, ignoring bones and
        /// pose. Unity instead places a skinned renderer's bounds by its root bone.
        /// </summary>
        internal override Mesh BoundsMesh => sharedMesh;
    }
}
