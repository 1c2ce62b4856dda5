// Stand-in for the Unity engine (UnityEngine): colliders that answer ray casts by their shape (box, sphere, capsule) or by their mesh's front faces.
using System;

namespace UnityEngine
{
    public class PhysicsMaterial : Object
    {
        public float dynamicFriction { get; set; } = 0.6f;
        public float staticFriction { get; set; } = 0.6f;
        public float bounciness { get; set; }
        public PhysicsMaterial() { }
        public PhysicsMaterial(string name) { this.name = name; }
    }

    public class Collider : Component
    {
        private bool m_Enabled = true;
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool isTrigger { get; set; }
        public PhysicsMaterial sharedMaterial { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        /// <summary>World-space box around the collider; empty while it's disabled, as in the engine.</summary>
        public Bounds bounds => enabled && gameObject.activeInHierarchy ? WorldBounds() : default;

        /// <summary>Casts against this collider only, whatever its layer; a ray starting inside a solid shape hits nothing.</summary>
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!enabled || !gameObject.activeInHierarchy || ray.direction.sqrMagnitude < 0.5f || maxDistance < 0f) return false;
            if (!CastShape(ray, maxDistance, out float t, out Vector3 normal, out int triangle)) return false;
            hitInfo = new RaycastHit { m_Collider = this, m_FaceID = triangle, distance = t, point = ray.GetPoint(t), normal = normal };
            return true;
        }

        internal virtual bool CastShape(Ray ray, float max, out float t, out Vector3 normal, out int triangle) { t = 0f; normal = default; triangle = -1; return false; }
        internal virtual Bounds WorldBounds() => new Bounds(transform.position, Vector3.zero);

        // Helpers in the collider's (scaled) local space: a world ray maps to lo + t*ld with the same t.
        internal void LocalRay(Ray ray, out Vector3 lo, out Vector3 ld)
        {
            lo = transform.InverseTransformPoint(ray.origin);
            ld = transform.InverseTransformPoint(ray.origin + ray.direction) - lo;
        }

        internal Vector3 WorldVector(Vector3 v) => transform.TransformPoint(v) - transform.TransformPoint(Vector3.zero);

        /// <summary>The world normal of a local surface normal (handles scale and mirroring), turned to face the ray.</summary>
        internal Vector3 WorldNormal(Vector3 local, Vector3 rayDirection)
        {
            Vector3 a = Vector3.Cross(local, Mathf.Abs(local.x) < 0.9f * local.magnitude ? Vector3.right : Vector3.up);
            Vector3 n = Vector3.Cross(WorldVector(a), WorldVector(Vector3.Cross(local, a))).normalized;
            return Vector3.Dot(n, rayDirection) > 0f ? -n : n;
        }

        internal static Bounds ToWorld(Transform t, Bounds local)
        {
            Vector3 min = local.min, max = local.max;
            var result = new Bounds(t.TransformPoint(min), Vector3.zero);
            for (int i = 1; i < 8; i++)
                result.Encapsulate(t.TransformPoint(new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z)));
            return result;
        }

        internal static float Axis(Vector3 v, int i) => i == 0 ? v.x : i == 1 ? v.y : v.z;

        /// <summary>Slab test of lo + t*ld against an axis-aligned box; the entry axis is the one that gave tEnter.</summary>
        internal static bool Slab(Vector3 lo, Vector3 ld, Vector3 min, Vector3 max, out float tEnter, out float tExit, out int axis)
        {
            tEnter = float.NegativeInfinity; tExit = float.PositiveInfinity; axis = 0;
            for (int i = 0; i < 3; i++)
            {
                float o = Axis(lo, i), d = Axis(ld, i), lo_ = Axis(min, i), hi = Axis(max, i);
                if (Mathf.Abs(d) < 1e-12f)
                {
                    if (o < lo_ || o > hi) return false;
                    continue;
                }
                float t0 = (lo_ - o) / d, t1 = (hi - o) / d;
                if (t0 > t1) (t0, t1) = (t1, t0);
                if (t0 > tEnter) { tEnter = t0; axis = i; }
                if (t1 < tExit) tExit = t1;
                if (tEnter > tExit) return false;
            }
            return true;
        }

        /// <summary>Entry distance of a ray into a sphere; false when it misses or starts inside.</summary>
        internal static bool SphereEntry(Vector3 o, Vector3 d, Vector3 c, float r, out float t)
        {
            t = 0f;
            Vector3 oc = o - c;
            float b = Vector3.Dot(oc, d), cc = Vector3.Dot(oc, oc) - r * r, disc = b * b - cc;
            if (cc <= 0f || disc < 0f) return false;
            t = -b - Mathf.Sqrt(disc);
            return t >= 0f;
        }

        internal Vector3 AbsScale { get { var s = transform.lossyScale; return new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z)); } }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        private Bounds LocalBox => new Bounds(center, new Vector3(Mathf.Abs(size.x), Mathf.Abs(size.y), Mathf.Abs(size.z)));
        internal override Bounds WorldBounds() => ToWorld(transform, LocalBox);

        internal override bool CastShape(Ray ray, float max, out float t, out Vector3 normal, out int triangle)
        {
            normal = default; triangle = -1;
            LocalRay(ray, out var lo, out var ld);
            var box = LocalBox;
            if (!Slab(lo, ld, box.min, box.max, out t, out _, out int axis) || t <= 0f || t > max) return false;
            normal = WorldNormal(axis == 0 ? Vector3.right : axis == 1 ? Vector3.up : Vector3.forward, ray.direction);
            return true;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        private float WorldRadius { get { var s = AbsScale; return radius * Mathf.Max(s.x, Mathf.Max(s.y, s.z)); } }
        internal override Bounds WorldBounds() => new Bounds(transform.TransformPoint(center), Vector3.one * (2f * WorldRadius));

        internal override bool CastShape(Ray ray, float max, out float t, out Vector3 normal, out int triangle)
        {
            normal = default; triangle = -1;
            Vector3 c = transform.TransformPoint(center);
            if (!SphereEntry(ray.origin, ray.direction, c, WorldRadius, out t) || t > max) return false;
            normal = (ray.GetPoint(t) - c).normalized;
            return true;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>0 = X, 1 = Y, 2 = Z.</summary>
        public int direction { get; set; } = 1;

        // The world segment between the two cap centres and the world radius.
        private void Segment(out Vector3 p0, out Vector3 p1, out float r)
        {
            var s = AbsScale;
            float along = Axis(s, direction), across = direction == 0 ? Mathf.Max(s.y, s.z) : direction == 1 ? Mathf.Max(s.x, s.z) : Mathf.Max(s.x, s.y);
            r = radius * across;
            float half = Mathf.Max(0f, height * 0.5f * along - r);
            Vector3 c = transform.TransformPoint(center);
            Vector3 a = WorldVector(direction == 0 ? Vector3.right : direction == 1 ? Vector3.up : Vector3.forward).normalized;
            p0 = c - a * half; p1 = c + a * half;
        }

        internal override Bounds WorldBounds()
        {
            Segment(out var p0, out var p1, out float r);
            var b = new Bounds(p0, Vector3.one * (2f * r));
            b.Encapsulate(new Bounds(p1, Vector3.one * (2f * r)));
            return b;
        }

        internal override bool CastShape(Ray ray, float max, out float t, out Vector3 normal, out int triangle)
        {
            normal = default; triangle = -1; t = float.PositiveInfinity;
            Segment(out var p0, out var p1, out float r);
            Vector3 o = ray.origin, d = ray.direction, ab = p1 - p0;
            float len = ab.magnitude;
            Vector3 a = len > 1e-6f ? ab / len : Vector3.up;
            Vector3 oc = o - p0;
            float y0 = Mathf.Clamp(Vector3.Dot(oc, a), 0f, len);
            if ((o - (p0 + a * y0)).sqrMagnitude <= r * r) return false;
            // The capsule is two spheres and a cylinder: the first entry into any of them is the hit.
            foreach (var c in new[] { p0, p1 })
                if (SphereEntry(o, d, c, r, out float ts) && ts < t) { t = ts; normal = (ray.GetPoint(ts) - c).normalized; }
            Vector3 dp = d - a * Vector3.Dot(d, a), op = oc - a * Vector3.Dot(oc, a);
            float qa = Vector3.Dot(dp, dp), qb = 2f * Vector3.Dot(op, dp), qc = Vector3.Dot(op, op) - r * r, disc = qb * qb - 4f * qa * qc;
            if (qa > 1e-12f && disc >= 0f)
            {
                float tc = (-qb - Mathf.Sqrt(disc)) / (2f * qa), y = Vector3.Dot(oc + d * tc, a);
                if (tc >= 0f && tc < t && y >= 0f && y <= len) { t = tc; normal = (ray.GetPoint(tc) - (p0 + a * y)).normalized; }
            }
            return t <= max;
        }
    }

    public class MeshCollider : Collider
    {
        private Mesh m_Mesh;
        private bool m_MeshSet;
        /// <summary>Until set, the mesh of the object's MeshFilter (the engine takes it when the collider is added).</summary>
        public Mesh sharedMesh
        {
            get { if (m_MeshSet) return m_Mesh; var f = GetComponent<MeshFilter>(); return f != null ? f.sharedMesh : null; }
            set { m_Mesh = value; m_MeshSet = true; }
        }
        /// <summary>
        /// The flag is stored but CastShape below ignores it and always tests the mesh's own
        /// front-facing triangles, whereas Unity casts against the convex hull of the mesh when a
        /// MeshCollider is convex.
        /// </summary>
        public bool convex { get; set; }

        internal override Bounds WorldBounds() { var m = sharedMesh; return m != null ? ToWorld(transform, m.bounds) : base.WorldBounds(); }

        internal override bool CastShape(Ray ray, float max, out float t, out Vector3 normal, out int triangle)
        {
            normal = default; triangle = -1; t = max;
            var mesh = sharedMesh;
            if (mesh == null || mesh.m_Vertices.Length == 0) return false;
            LocalRay(ray, out var lo, out var ld);
            if (!MeshBvh.For(mesh).Raycast(lo, ld, max, out t, out triangle, out var local)) return false;
            normal = WorldNormal(local, ray.direction);
            return true;
        }
    }
}
