// Stand-in for UnityEngine.PrimitiveType and the meshes of Unity's built-in shapes (Unity is not here).
// GameObject.CreatePrimitive (Core) adds the filter, renderer and collider; PrimitiveFactory.Fill gives them Unity's
// shapes and sizes: cube 1×1×1, sphere of diameter 1, capsule and cylinder 1 wide and 2 high, quad 1×1 facing -Z,
// plane 10×10 facing +Y, with one default material.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// GetMesh builds each shape's mesh once and caches it by type, so primitives of one type share
    /// a mesh while it lives. Fill hands that mesh to the filter and to any mesh collider, gives
    /// the renderer the shared default material, and resets any box, sphere or capsule collider to
    /// the shape's size. Cube and Grid lay out flat faces directly, while the sphere, capsule and
    /// cylinder are profiles from Arc turned around Y by Lathe.
    /// </summary>
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }

    internal static class PrimitiveFactory
    {
        static readonly Dictionary<PrimitiveType, Mesh> s_Meshes = new Dictionary<PrimitiveType, Mesh>();
        static Material s_Default;

        // Sets the primitive's mesh, material and collider size on a GameObject that CreatePrimitive has built.
        internal static void Fill(GameObject go, PrimitiveType type)
        {
            Mesh mesh = GetMesh(type);
            MeshFilter f = go.GetComponent<MeshFilter>();
            if (f != null) f.sharedMesh = mesh;
            MeshRenderer r = go.GetComponent<MeshRenderer>();
            if (r != null) {
                if (s_Default == null) s_Default = new Material(Shader.Find("Standard")) { name = "Default-Material" };
                r.sharedMaterial = s_Default;
            }
            BoxCollider box = go.GetComponent<BoxCollider>();
            if (box != null) { box.center = Vector3.zero; box.size = Vector3.one; }
            SphereCollider sphere = go.GetComponent<SphereCollider>();
            if (sphere != null) { sphere.center = Vector3.zero; sphere.radius = 0.5f; }
            CapsuleCollider cap = go.GetComponent<CapsuleCollider>();
            if (cap != null) { cap.center = Vector3.zero; cap.radius = 0.5f; cap.height = 2f; cap.direction = 1; }
            MeshCollider mc = go.GetComponent<MeshCollider>();
            if (mc != null) mc.sharedMesh = mesh;
        }

        static Mesh GetMesh(PrimitiveType type)
        {
            Mesh m;
            if (s_Meshes.TryGetValue(type, out m) && m != null) return m;
            switch (type) {
                case PrimitiveType.Cube: m = Cube(); break;
                case PrimitiveType.Quad: m = Grid(1, 1f, false); break;
                case PrimitiveType.Plane: m = Grid(10, 10f, true); break;
                case PrimitiveType.Sphere: m = Lathe(Arc(0f, 0.5f, 24)); break;
                case PrimitiveType.Capsule: {
                    var p = Arc(-0.5f, 0.5f, 12, -90f, 0f);
                    p.AddRange(Arc(0.5f, 0.5f, 12, 0f, 90f));
                    m = Lathe(p);
                    break;
                }
                default: m = Lathe(new List<Vector2> { new Vector2(0f, -1f), new Vector2(0.5f, -1f), new Vector2(0.5f, 1f), new Vector2(0f, 1f) }); break;
            }
            m.name = type.ToString();
            m.RecalculateBounds();
            s_Meshes[type] = m;
            return m;
        }

        static Mesh Cube()
        {
            var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
            Vector3[] normals = { Vector3.forward, Vector3.back, Vector3.up, Vector3.down, Vector3.right, Vector3.left };
            foreach (Vector3 nn in normals) {
                Vector3 u = Mathf.Abs(nn.y) > 0.5f ? Vector3.right : Vector3.up;
                Vector3 w = Vector3.Cross(u, nn);
                int b = v.Count;
                for (int i = 0; i < 4; i++) {
                    float su = (i & 1) != 0 ? 0.5f : -0.5f, sv = (i & 2) != 0 ? 0.5f : -0.5f;
                    v.Add(nn * 0.5f + u * su + w * sv);
                    n.Add(nn);
                    uv.Add(new Vector2(su + 0.5f, sv + 0.5f));
                }
                t.AddRange(new[] { b, b + 2, b + 3, b, b + 3, b + 1 });
            }
            var m = new Mesh { vertices = v.ToArray(), normals = n.ToArray(), uv = uv.ToArray() };
            m.triangles = t.ToArray();
            return m;
        }

        // A square of cells×cells quads, side `size`: in XZ facing +Y (plane) or in XY facing -Z (quad).
        static Mesh Grid(int cells, float size, bool horizontal)
        {
            var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
            for (int j = 0; j <= cells; j++)
                for (int i = 0; i <= cells; i++) {
                    float a = (i / (float)cells - 0.5f) * size, b = (j / (float)cells - 0.5f) * size;
                    v.Add(horizontal ? new Vector3(a, 0f, b) : new Vector3(a, b, 0f));
                    n.Add(horizontal ? Vector3.up : Vector3.back);
                    uv.Add(new Vector2(i / (float)cells, j / (float)cells));
                }
            int row = cells + 1;
            for (int j = 0; j < cells; j++)
                for (int i = 0; i < cells; i++) {
                    int p00 = j * row + i, p10 = p00 + 1, p01 = p00 + row, p11 = p01 + 1;
                    if (horizontal) t.AddRange(new[] { p00, p01, p11, p00, p11, p10 });
                    else t.AddRange(new[] { p00, p11, p10, p11, p00, p01 });
                }
            var m = new Mesh { vertices = v.ToArray(), normals = n.ToArray(), uv = uv.ToArray() };
            m.triangles = t.ToArray();
            return m;
        }

        // Points (radius, height) of a circular arc around (0, cy) of radius r, from angle a0 to a1 (degrees, -90 = bottom).
        static List<Vector2> Arc(float cy, float r, int steps, float a0 = -90f, float a1 = 90f)
        {
            var p = new List<Vector2>();
            for (int i = 0; i <= steps; i++) {
                float a = Mathf.Lerp(a0, a1, i / (float)steps) * Mathf.Deg2Rad;
                p.Add(new Vector2(r * Mathf.Cos(a), cy + r * Mathf.Sin(a)));
            }
            return p;
        }

        // Turns a profile (radius, height), bottom to top, around the Y axis.
        static Mesh Lathe(List<Vector2> profile)
        {
            // With 24 segments and a 25-point profile, the sphere gets 625 vertices, so its vertex
            // and triangle counts and its triangle indices differ from Unity's built-in meshes.
            const int seg = 24;
            var v = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
            for (int i = 0; i < profile.Count; i++)
                for (int j = 0; j <= seg; j++) {
                    float a = j / (float)seg * 2f * Mathf.PI;
                    v.Add(new Vector3(profile[i].x * Mathf.Cos(a), profile[i].y, profile[i].x * Mathf.Sin(a)));
                    uv.Add(new Vector2(j / (float)seg, i / (float)(profile.Count - 1)));
                }
            int row = seg + 1;
            for (int i = 0; i + 1 < profile.Count; i++)
                for (int j = 0; j < seg; j++) {
                    int a = i * row + j, b = (i + 1) * row + j;
                    t.AddRange(new[] { a, b, b + 1, a, b + 1, a + 1 });
                }
            var m = new Mesh { vertices = v.ToArray(), uv = uv.ToArray() };
            m.triangles = t.ToArray();
            m.RecalculateNormals();
            return m;
        }
    }
}
