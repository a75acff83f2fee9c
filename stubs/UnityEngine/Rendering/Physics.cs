// Stand-in for Unity's physics queries (Unity is not here): LayerMask, Physics (raycasts), RaycastHit, Collider,
// BoxCollider, SphereCollider, CapsuleCollider, MeshCollider, Rigidbody, Collision, ContactPoint and their enums.
// No collisions are simulated: a rigidbody only moves by its velocity at the fixed step.
// Raycasts are real geometry: a ray is tested against the exact shape
// of every enabled collider on an active object whose layer is in the mask (boxes, spheres and capsules as such, mesh
// colliders triangle by triangle, front faces only), and, as Unity, a ray that starts inside a shape does not hit it.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Physics queries pass a layer mask and trigger setting to Candidates, which filters the live
    /// colliders, and then call each remaining collider's RaycastShape. Raycast feeds the nearest
    /// distance found so far back in as the new limit, so a later shape wins only if it is closer;
    /// RaycastAll keeps one hit per collider, and RaycastNonAlloc copies as many of those as fit.
    /// Each collider type finds its own entry distance and normal: the box in its local space, the
    /// sphere and capsule in world space through RaySphere, and the mesh after a check against its
    /// world bounds.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }
    public enum CollisionDetectionMode { Discrete = 0, Continuous = 1, ContinuousDynamic = 2, ContinuousSpeculative = 3 }
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }

    // The layer names of Unity's built-in layers and of the project's own (as UnityLayer.Init looks them up).
    public struct LayerMask
    {
        /// <summary>
        /// Layer names come only from this fixed table, unlike Unity, which reads them from the
        /// project's settings; a layer not filled in here gives "" from LayerToName and -1 from
        /// NameToLayer.
        /// </summary>
        static readonly string[] s_Names = new string[32];

        static LayerMask()
        {
            s_Names[0] = "Default"; s_Names[1] = "TransparentFX"; s_Names[2] = "Ignore Raycast";
            s_Names[4] = "Water"; s_Names[5] = "UI";
            string[] project = { "OSK", "Widgets", "Sketch", "Area", "Preview", "Preview2DOnly", "Minimap", "Doorway",
                                 "Architectural", "360Sphere", "Dimension", "SketchDeselectExempted" };
            for (int i = 0; i < project.Length; i++) s_Names[8 + i] = project[i];
        }

        int m_Mask;

        public int value { get { return m_Mask; } set { m_Mask = value; } }

        public static implicit operator int(LayerMask mask) { return mask.m_Mask; }
        public static implicit operator LayerMask(int intVal) { LayerMask m; m.m_Mask = intVal; return m; }

        public static string LayerToName(int layer)
        {
            return layer >= 0 && layer < 32 ? s_Names[layer] ?? "" : "";
        }

        public static int NameToLayer(string layerName)
        {
            for (int i = 0; i < 32; i++) if (s_Names[i] != null && s_Names[i] == layerName) return i;
            return -1;
        }

        public static int GetMask(params string[] layerNames)
        {
            if (layerNames == null) throw new ArgumentNullException("layerNames");
            int mask = 0;
            foreach (string n in layerNames) {
                int l = NameToLayer(n);
                if (l != -1) mask |= 1 << l;
            }
            return mask;
        }
    }

    public struct RaycastHit
    {
        internal Collider m_Collider;
        internal int m_Triangle;

        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get { return m_Collider; } }
        public int triangleIndex { get { return m_Triangle; } }

        // The hit rigidbody's transform if the collider belongs to one, else the collider's.
        public Transform transform {
            get {
                if (m_Collider == null) return null;
                Rigidbody rb = m_Collider.attachedRigidbody;
                return rb != null ? rb.transform : m_Collider.transform;
            }
        }
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;

        public static bool queriesHitTriggers { get; set; } = true;

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            RaycastHit h;
            return Raycast(new Ray(origin, direction), out h, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Raycast(new Ray(origin, direction), out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static bool Raycast(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            RaycastHit h;
            return Raycast(ray, out h, maxDistance, layerMask, queryTriggerInteraction);
        }

        // The nearest hit.
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = new RaycastHit();
            bool found = false;
            float best = maxDistance;
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction)) {
                RaycastHit h;
                if (c.RaycastShape(ray, out h, best)) { hitInfo = h; best = h.distance; found = true; }
            }
            return found;
        }

        // Every hit, one per collider, in no particular order (as Unity).
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = new List<RaycastHit>();
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction)) {
                RaycastHit h;
                if (c.RaycastShape(ray, out h, maxDistance)) hits.Add(h);
            }
            return hits.ToArray();
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layermask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return RaycastAll(new Ray(origin, direction), maxDistance, layermask, queryTriggerInteraction);
        }

        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            if (results == null) throw new ArgumentNullException("results");
            RaycastHit[] all = RaycastAll(ray, maxDistance, layerMask, queryTriggerInteraction);
            int n = Math.Min(all.Length, results.Length);
            Array.Copy(all, results, n);
            return n;
        }

        // Nothing is simulated, so there are no collisions to ignore.
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true) { }

        static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            foreach (Collider c in Object.FindObjectsOfType<Collider>()) {
                if (c == null || !c.enabled || !c.gameObject.activeInHierarchy) continue;
                if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.isTrigger && !triggers) continue;
                yield return c;
            }
        }
    }

    public class Collider : Component
    {
        bool m_Enabled = true;

        public bool enabled { get { return m_Enabled; } set { m_Enabled = value; } }
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody { get { return gameObject != null ? gameObject.GetComponentInParent<Rigidbody>() : null; } }

        // World-space box; empty while the collider is disabled or its object inactive.
        public Bounds bounds {
            get {
                if (!m_Enabled || gameObject == null || !gameObject.activeInHierarchy) return new Bounds();
                return WorldBounds();
            }
        }

        internal virtual Bounds WorldBounds() { return new Bounds(transform.position, Vector3.zero); }

        // This collider alone, whatever its layer.
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = new RaycastHit();
            if (!m_Enabled || gameObject == null || !gameObject.activeInHierarchy) return false;
            return RaycastShape(ray, out hitInfo, maxDistance);
        }

        internal virtual bool RaycastShape(Ray ray, out RaycastHit hit, float maxDistance) { hit = new RaycastHit(); return false; }

        internal RaycastHit MakeHit(Ray ray, float t, Vector3 normal, int triangle = -1)
        {
            var h = new RaycastHit();
            h.m_Collider = this; h.m_Triangle = triangle;
            h.point = ray.origin + ray.direction * t;
            h.normal = normal;
            h.distance = t;
            return h;
        }

        internal float MaxScale()
        {
            Vector3 s = transform.lossyScale;
            return Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
        }

        // The bounds of this object's mesh or sprite, used to fit a new collider to what it collides for.
        internal bool RendererBounds(out Bounds b)
        {
            MeshFilter f = GameObjectOrNull()?.GetComponent<MeshFilter>();
            if (f != null && f.sharedMesh != null) { b = f.sharedMesh.bounds; return true; }
            b = new Bounds();
            return false;
        }

        internal GameObject GameObjectOrNull() { return (object)gameObject == null ? null : gameObject; }

        // Entering distance of a ray into a sphere; no hit for a ray starting inside.
        internal static bool RaySphere(Ray ray, Vector3 c, float r, float maxDistance, out float t)
        {
            t = 0f;
            Vector3 m = ray.origin - c;
            float b = Vector3.Dot(m, ray.direction);
            float cc = Vector3.Dot(m, m) - r * r;
            if (cc <= 0f) return false;
            if (b > 0f) return false;
            float disc = b * b - cc;
            if (disc < 0f) return false;
            t = -b - Mathf.Sqrt(disc);
            return t >= 0f && t <= maxDistance;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        // As Unity, a box added to an object with a mesh fits the mesh's bounds.
        public BoxCollider()
        {
            Bounds b;
            if (RendererBounds(out b)) { center = b.center; size = b.size; }
        }

        internal override Bounds WorldBounds() { return Renderer.ToWorld(transform, new Bounds(center, size)); }

        internal override bool RaycastShape(Ray ray, out RaycastHit hit, float maxDistance)
        {
            hit = new RaycastHit();
            Transform tr = transform;
            Vector3 o = tr.InverseTransformPoint(ray.origin);
            Vector3 d = tr.InverseTransformPoint(ray.origin + ray.direction) - o;
            Vector3 half = new Vector3(Mathf.Abs(size.x), Mathf.Abs(size.y), Mathf.Abs(size.z)) * 0.5f;
            Vector3 min = center - half, max = center + half;
            float tNear = float.NegativeInfinity, tFar = float.PositiveInfinity;
            int axis = -1; float sign = 0f;
            for (int i = 0; i < 3; i++) {
                float oi = o[i], di = d[i];
                if (Mathf.Abs(di) < 1e-12f) {
                    if (oi < min[i] || oi > max[i]) return false;
                    continue;
                }
                float t1 = (min[i] - oi) / di, t2 = (max[i] - oi) / di;
                float s = -1f;
                if (t1 > t2) { float tmp = t1; t1 = t2; t2 = tmp; s = 1f; }
                if (t1 > tNear) { tNear = t1; axis = i; sign = s; }
                if (t2 < tFar) tFar = t2;
                if (tNear > tFar) return false;
            }
            if (axis < 0 || tNear < 0f || tNear > maxDistance) return false;
            Vector3 n = Vector3.zero;
            n[axis] = sign;
            Vector3 ls = tr.lossyScale;
            Vector3 wn = tr.rotation * new Vector3(n.x / NonZero(ls.x), n.y / NonZero(ls.y), n.z / NonZero(ls.z));
            hit = MakeHit(ray, tNear, wn.normalized);
            return true;
        }

        static float NonZero(float v) { return Mathf.Abs(v) < 1e-12f ? 1e-12f : v; }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        public SphereCollider()
        {
            Bounds b;
            if (RendererBounds(out b)) {
                center = b.center;
                radius = Mathf.Max(b.extents.x, Mathf.Max(b.extents.y, b.extents.z));
            }
        }

        internal override Bounds WorldBounds()
        {
            float r = Mathf.Abs(radius) * MaxScale();
            return new Bounds(transform.TransformPoint(center), Vector3.one * (2f * r));
        }

        internal override bool RaycastShape(Ray ray, out RaycastHit hit, float maxDistance)
        {
            hit = new RaycastHit();
            Vector3 c = transform.TransformPoint(center);
            float r = Mathf.Abs(radius) * MaxScale(), t;
            if (!RaySphere(ray, c, r, maxDistance, out t)) return false;
            Vector3 p = ray.origin + ray.direction * t;
            hit = MakeHit(ray, t, (p - c).normalized);
            return true;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        // 0 = X, 1 = Y, 2 = Z.
        public int direction { get; set; } = 1;

        // The world segment between the two cap centres, and the world radius.
        void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 ls = transform.lossyScale;
            int ax = Mathf.Clamp(direction, 0, 2);
            float axisScale = Mathf.Abs(ls[ax]);
            float other = 0f;
            for (int i = 0; i < 3; i++) if (i != ax) other = Mathf.Max(other, Mathf.Abs(ls[i]));
            r = Mathf.Abs(radius) * other;
            float half = Mathf.Max(0f, Mathf.Abs(height) * axisScale * 0.5f - r);
            Vector3 axis = Vector3.zero;
            axis[ax] = 1f;
            Vector3 c = transform.TransformPoint(center);
            Vector3 w = (transform.rotation * axis).normalized;
            a = c - w * half; b = c + w * half;
        }

        internal override Bounds WorldBounds()
        {
            Vector3 a, b; float r;
            Segment(out a, out b, out r);
            Vector3 min = Vector3.Min(a, b) - Vector3.one * r, max = Vector3.Max(a, b) + Vector3.one * r;
            return new Bounds((min + max) * 0.5f, max - min);
        }

        internal override bool RaycastShape(Ray ray, out RaycastHit hit, float maxDistance)
        {
            hit = new RaycastHit();
            Vector3 a, b; float r;
            Segment(out a, out b, out r);
            Vector3 ab = b - a;
            float len = ab.magnitude;
            Vector3 u = len > 1e-9f ? ab / len : Vector3.up;
            Vector3 m = ray.origin - a;
            // Inside the capsule: no hit.
            float s0 = Mathf.Clamp(Vector3.Dot(m, u), 0f, len);
            if ((ray.origin - (a + u * s0)).sqrMagnitude <= r * r) return false;
            float best = float.PositiveInfinity; Vector3 bestN = Vector3.zero;
            float t;
            if (RaySphere(ray, a, r, maxDistance, out t) && t < best) { best = t; bestN = (ray.origin + ray.direction * t - a).normalized; }
            if (RaySphere(ray, b, r, maxDistance, out t) && t < best) { best = t; bestN = (ray.origin + ray.direction * t - b).normalized; }
            Vector3 d = ray.direction;
            Vector3 dp = d - u * Vector3.Dot(d, u), mp = m - u * Vector3.Dot(m, u);
            float qa = Vector3.Dot(dp, dp), qb = 2f * Vector3.Dot(mp, dp), qc = Vector3.Dot(mp, mp) - r * r;
            if (qa > 1e-12f) {
                float disc = qb * qb - 4f * qa * qc;
                if (disc >= 0f) {
                    t = (-qb - Mathf.Sqrt(disc)) / (2f * qa);
                    if (t >= 0f && t <= maxDistance && t < best) {
                        Vector3 p = m + d * t;
                        float s = Vector3.Dot(p, u);
                        if (s >= 0f && s <= len) { best = t; bestN = (p - u * s).normalized; }
                    }
                }
            }
            if (float.IsPositiveInfinity(best)) return false;
            hit = MakeHit(ray, best, bestN);
            return true;
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// Convex is stored but never read here, so a convex mesh collider is still raycast
        /// triangle by triangle, unlike Unity, which tests the convex hull of a convex mesh
        /// collider.
        /// </summary>
        public bool convex { get; set; }

        // As Unity, a mesh collider added to an object with a mesh takes that mesh.
        public MeshCollider()
        {
            MeshFilter f = GameObjectOrNull()?.GetComponent<MeshFilter>();
            if (f != null) sharedMesh = f.sharedMesh;
        }

        internal override Bounds WorldBounds()
        {
            if (sharedMesh == null) return new Bounds(transform.position, Vector3.zero);
            return Renderer.ToWorld(transform, sharedMesh.bounds);
        }

        // Triangle by triangle in world space (Möller–Trumbore); only faces turned towards the ray count.
        internal override bool RaycastShape(Ray ray, out RaycastHit hit, float maxDistance)
        {
            hit = new RaycastHit();
            Mesh mesh = sharedMesh;
            if (mesh == null) return false;
            Vector3[] lv = mesh.rawVertices;
            if (lv.Length == 0) return false;
            Transform tr = transform;
            Bounds wb = Renderer.ToWorld(tr, mesh.bounds);
            wb.Expand(1e-4f);
            float bt;
            if (!wb.IntersectRay(ray, out bt) || bt > maxDistance) return false;
            var wv = new Vector3[lv.Length];
            for (int i = 0; i < lv.Length; i++) wv[i] = tr.TransformPoint(lv[i]);
            float best = maxDistance; int bestTri = -1; Vector3 bestN = Vector3.zero;
            int triBase = 0;
            Vector3 o = ray.origin, d = ray.direction;
            foreach (int[] sub in mesh.rawSubMeshes) {
                for (int i = 0; i + 2 < sub.Length; i += 3) {
                    Vector3 a = wv[sub[i]], b = wv[sub[i + 1]], c = wv[sub[i + 2]];
                    Vector3 e1 = b - a, e2 = c - a;
                    Vector3 n = Vector3.Cross(e1, e2);
                    if (Vector3.Dot(n, d) >= 0f) continue;
                    Vector3 pv = Vector3.Cross(d, e2);
                    float det = Vector3.Dot(e1, pv);
                    if (Mathf.Abs(det) < 1e-12f) continue;
                    float inv = 1f / det;
                    Vector3 tv = o - a;
                    float uu = Vector3.Dot(tv, pv) * inv;
                    if (uu < 0f || uu > 1f) continue;
                    Vector3 qv = Vector3.Cross(tv, e1);
                    float vv = Vector3.Dot(d, qv) * inv;
                    if (vv < 0f || uu + vv > 1f) continue;
                    float t = Vector3.Dot(e2, qv) * inv;
                    if (t < 0f || t > best) continue;
                    best = t; bestTri = triBase + i / 3; bestN = n.normalized;
                }
                triBase += sub.Length / 3;
            }
            if (bestTri < 0) return false;
            hit = MakeHit(ray, best, bestN, bestTri);
            return true;
        }
    }

    // Holds what is set on it; forces change the velocity at once as one physics step would. At each fixed step a
    // body that is not kinematic moves by its velocity (no gravity or collisions are simulated).
    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public float mass { get; set; } = 1f;
        public CollisionDetectionMode collisionDetectionMode { get; set; }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            float m = mass > 0f ? mass : 1f;
            switch (mode) {
                case ForceMode.Force: velocity += force / m * Time.fixedDeltaTime; break;
                case ForceMode.Acceleration: velocity += force * Time.fixedDeltaTime; break;
                case ForceMode.Impulse: velocity += force / m; break;
                case ForceMode.VelocityChange: velocity += force; break;
            }
        }

        // The engine's physics step, after the scripts' FixedUpdate.
        internal static void Simulate(float dt)
        {
            foreach (Rigidbody rb in Object.FindObjectsOfType<Rigidbody>())
                if (!rb.isKinematic && rb.velocity != Vector3.zero) rb.transform.position += rb.velocity * dt;
        }
    }

    public struct ContactPoint
    {
        internal Vector3 m_Point, m_Normal;
        public Vector3 point { get { return m_Point; } }
        public Vector3 normal { get { return m_Normal; } }
    }

    // What a collision message carries (never sent here: nothing is simulated).
    public class Collision
    {
        internal Collider m_Collider;
        internal ContactPoint[] m_Contacts = new ContactPoint[0];

        public Collider collider { get { return m_Collider; } }
        public GameObject gameObject { get { return m_Collider != null ? m_Collider.gameObject : null; } }
        public ContactPoint[] contacts { get { return m_Contacts; } }
    }
}
