/*
 * Builds meshes from planar polygons stored as index arrays into one vertex list, with optional UV
 * and normal lists that, once created, are kept parallel to mVerts by every method that adds
 * vertices. Polygons come in through AddPolygon, AddPolygons or MergeMeshes and can be moved
 * between a transform's local and parent space. Subdivide and Trim cut them by a plane, building
 * new PolyMesh instances rather than editing this one. Triangulate then ear-clips each polygon in
 * its own plane into a Unity Mesh, which ApplyToObject puts on a MeshFilter and MeshCollider.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Polygon mesh builder: collects planar polygons (as indices into mVerts, with optional UVs and normals), can cut
/// them by planes, and triangulates them into a Unity Mesh.
/// </summary>
public class PolyMesh {
    public string name;
    public int type = -1;               ///<ReadIFC.GeometryType of skirting meshes, else -1
    public Skirting skirting;

    /// <summary>
    /// AddPolygon and AddVerts give every polygon its own new vertices, so through them no vertex
    /// is shared between polygons.
    /// </summary>
    public List<Vector3> mVerts = new List<Vector3>();
    public List<Vector2> mUVs;          ///<null when the mesh has no UVs
    public List<Vector3> mNorms;        ///<null until GenerateNormals() or polygons with normals are added
    /// <summary>
    /// Each entry is one polygon as indices into mVerts in winding order; that order decides the
    /// polygon's normal and so which way its triangles face.
    /// </summary>
    public List<int[]> mPolys = new List<int[]>();

    public PolyMesh() { }

    public PolyMesh(string _name, int _type = -1) {
        name = _name;
        type = _type;
    }

    public void AddPolygon(Vector3[] pts, Vector2[] uvs = null) {
        // Fewer than three points cannot form a polygon, so such input is ignored and nothing is
        // added.
        if (pts == null || pts.Length < 3) return;
        // The first polygon with UVs creates the UV list and pads it with zeros for every vertex
        // already present, so mUVs[i] still belongs to mVerts[i].
        if (uvs != null && mUVs == null) {
            mUVs = new List<Vector2>();
            for (int i = 0; i < mVerts.Count; i++) mUVs.Add(Vector2.zero);
        }
        int start = mVerts.Count;
        int[] poly = new int[pts.Length];
        for (int i = 0; i < pts.Length; i++) {
            mVerts.Add(pts[i]);
            // A missing or short uvs array gives zero UVs for the remaining points.
            if (mUVs != null) mUVs.Add(uvs != null && i < uvs.Length ? uvs[i] : Vector2.zero);
            // A zero placeholder keeps the normal list aligned; SetPolygonNormal writes the real
            // value once the polygon is stored.
            if (mNorms != null) mNorms.Add(Vector3.zero);
            poly[i] = start + i;
        }
        mPolys.Add(poly);
        if (mNorms != null) SetPolygonNormal(poly);
    }

    /// <summary>
    /// Only each PolygonPt's position is copied; polygons with fewer than three points are dropped
    /// by AddPolygon.
    /// </summary>
    public void AddPolygons(List<LinkedList<PolygonPt>> polygons) {
        if (polygons == null) return;
        foreach (var polygon in polygons) {
            var pts = new Vector3[polygon.Count];
            int i = 0;
            foreach (var p in polygon) pts[i++] = p.pt;
            AddPolygon(pts);
        }
    }

    // Newell's normal of a polygon (unit length; zero for a degenerate polygon)
    Vector3 PolygonNormal(int[] poly) {
        // Newell's method sums cross terms of each edge, which works for non-convex polygons and
        // follows the winding: for the square (0,0,0),(0,0,1),(1,0,1),(1,0,0) only the third edge
        // adds to n.y, (1-0)*(1+1) = 2, so the normal is (0,1,0).
        Vector3 n = Vector3.zero;
        for (int i = 0; i < poly.Length; i++) {
            Vector3 a = mVerts[poly[i]], b = mVerts[poly[(i + 1) % poly.Length]];
            n.x += (a.y - b.y) * (a.z + b.z);
            n.y += (a.z - b.z) * (a.x + b.x);
            n.z += (a.x - b.x) * (a.y + b.y);
        }
        // Triangulate relies on the zero result to skip degenerate polygons.
        return n.normalized;
    }

    /// <summary>
    /// Gives every vertex of the polygon the same flat normal; mNorms must already hold an entry
    /// for each of its indices.
    /// </summary>
    void SetPolygonNormal(int[] poly) {
        Vector3 n = PolygonNormal(poly);
        foreach (int i in poly) mNorms[i] = n;
    }

    // Per-vertex normals: the average of the normals of the polygons that use the vertex
    public void GenerateNormals() {
        // Replaces any existing normals; each vertex sums the unit normals of the polygons that
        // use it and is then normalised, so a vertex used by one polygon only, as with those from
        // AddPolygon, just gets that polygon's normal.
        mNorms = new List<Vector3>(mVerts.Count);
        for (int i = 0; i < mVerts.Count; i++) mNorms.Add(Vector3.zero);
        foreach (var poly in mPolys) {
            Vector3 n = PolygonNormal(poly);
            foreach (int i in poly) mNorms[i] += n;
        }
        for (int i = 0; i < mNorms.Count; i++) mNorms[i] = mNorms[i].normalized;
    }

    // Planar UVs in metres: each polygon is projected along its main axis, scaled by the object's scale
    public void AddUVCoords(GameObject obj) {
        // Vertices are scaled by the object's world scale so one UV unit matches one world unit on
        // a scaled object; without an object the scale is one.
        Vector3 scale = obj != null ? obj.transform.lossyScale : Vector3.one;
        mUVs = new List<Vector2>(mVerts.Count);
        for (int i = 0; i < mVerts.Count; i++) mUVs.Add(Vector2.zero);
        foreach (var poly in mPolys) {
            Vector3 n = PolygonNormal(poly);
            // The largest normal component picks the projection: mostly vertical normals map x,z,
            // mostly x-facing ones map z,y, the rest x,y. Ties go to y, then x; a normal
            // (0.6,0,0.8) has az largest and maps x,y.
            float ax = Mathf.Abs(n.x), ay = Mathf.Abs(n.y), az = Mathf.Abs(n.z);
            // A vertex shared by several polygons keeps the projection of the last one processed.
            foreach (int i in poly) {
                Vector3 v = Vector3.Scale(mVerts[i], scale);
                if (ay >= ax && ay >= az) mUVs[i] = new Vector2(v.x, v.z);
                else if (ax >= az) mUVs[i] = new Vector2(v.z, v.y);
                else mUVs[i] = new Vector2(v.x, v.y);
            }
        }
    }

    // From the transform's local space into its parent's space
    public void LocalTransform(Transform t) {
        if (t == null) return;
        for (int i = 0; i < mVerts.Count; i++) {
            // Scale, then rotate, then translate, the order Unity applies a local transform;
            // normals are only rotated, so a non-uniform scale does not tilt them.
            mVerts[i] = t.localRotation * Vector3.Scale(mVerts[i], t.localScale) + t.localPosition;
            if (mNorms != null) mNorms[i] = (t.localRotation * mNorms[i]).normalized;
        }
    }

    // From the transform's parent space into its local space
    public void InverseLocalTransform(Transform t) {
        if (t == null) return;
        Quaternion inv = Quaternion.Inverse(t.localRotation);
        Vector3 s = t.localScale;
        // A zero scale axis cannot be inverted, so that coordinate collapses to zero instead of
        // dividing by zero.
        Vector3 invScale = new Vector3(s.x != 0 ? 1f / s.x : 0, s.y != 0 ? 1f / s.y : 0, s.z != 0 ? 1f / s.z : 0);
        for (int i = 0; i < mVerts.Count; i++) {
            mVerts[i] = Vector3.Scale(inv * (mVerts[i] - t.localPosition), invScale);
            if (mNorms != null) mNorms[i] = (inv * mNorms[i]).normalized;
        }
    }

    /// <summary>
    /// Returns null for a null list and also when every mesh is null or has no polygons; name, type
    /// and skirting come from the first non-empty mesh.
    /// </summary>
    public static PolyMesh MergeMeshes(List<PolyMesh> meshes) {
        if (meshes == null) return null;
        PolyMesh merged = null;
        foreach (var m in meshes) {
            if (m == null || m.mPolys.Count == 0) continue;
            if (merged == null) merged = new PolyMesh(m.name, m.type) { skirting = m.skirting };
            merged.Append(m);
        }
        return merged;
    }

    void Append(PolyMesh m) {
        // The appended polygons' indices are shifted by this count to point at the copied
        // vertices: a triangle 0,1,2 appended after 10 vertices becomes 10,11,12.
        int offset = mVerts.Count;
        // If only the incoming mesh has UVs or normals, the list is created and padded with zeros
        // for the existing vertices; in the other direction zeros are filled in for the incoming
        // vertices, so all lists stay parallel.
        if (m.mUVs != null && mUVs == null) { mUVs = new List<Vector2>(); for (int i = 0; i < offset; i++) mUVs.Add(Vector2.zero); }
        if (m.mNorms != null && mNorms == null) { mNorms = new List<Vector3>(); for (int i = 0; i < offset; i++) mNorms.Add(Vector3.zero); }
        for (int i = 0; i < m.mVerts.Count; i++) {
            mVerts.Add(m.mVerts[i]);
            if (mUVs != null) mUVs.Add(m.mUVs != null ? m.mUVs[i] : Vector2.zero);
            if (mNorms != null) mNorms.Add(m.mNorms != null ? m.mNorms[i] : Vector3.zero);
        }
        foreach (var poly in m.mPolys) {
            var p = new int[poly.Length];
            for (int i = 0; i < poly.Length; i++) p[i] = poly[i] + offset;
            mPolys.Add(p);
        }
    }

    #region Cutting
    /// <summary>
    /// A vertex with all its attributes, so a cut interpolates position, UV and normal together.
    /// </summary>
    struct Vert { public Vector3 v; public Vector2 uv; public Vector3 n; }

    Vert GetVert(int i) {
        // Missing attribute lists read as zero; CreateEmptyCopy and AddVerts only keep the lists
        // this mesh has, so those zeros are not stored.
        return new Vert { v = mVerts[i], uv = mUVs != null ? mUVs[i] : Vector2.zero, n = mNorms != null ? mNorms[i] : Vector3.zero };
    }

    static Vert Lerp(Vert a, Vert b, float t) {
        return new Vert { v = Vector3.Lerp(a.v, b.v, t), uv = Vector2.Lerp(a.uv, b.uv, t), n = Vector3.Lerp(a.n, b.n, t).normalized };
    }

    /// <summary>
    /// The copy starts with the same optional lists as this mesh, so AddVerts stores exactly the
    /// attributes the source had.
    /// </summary>
    PolyMesh CreateEmptyCopy() {
        var m = new PolyMesh(name, type) { skirting = skirting };
        if (mUVs != null) m.mUVs = new List<Vector2>();
        if (mNorms != null) m.mNorms = new List<Vector3>();
        return m;
    }

    void AddVerts(List<Vert> verts) {
        // Cut pieces with fewer than three vertices, such as a polygon that only touches the
        // plane, are dropped.
        if (verts.Count < 3) return;
        var poly = new int[verts.Count];
        for (int i = 0; i < verts.Count; i++) {
            poly[i] = mVerts.Count;
            mVerts.Add(verts[i].v);
            if (mUVs != null) mUVs.Add(verts[i].uv);
            if (mNorms != null) mNorms.Add(verts[i].n);
        }
        mPolys.Add(poly);
    }

    // Splits a polygon by the plane into the parts behind (dist <= 0) and in front (dist >= 0)
    void SplitPolygon(int[] poly, Vector4 plane, float eps, List<Vert> behind, List<Vert> front) {
        // A vertex goes to behind when within eps of or below the plane and to front when within
        // eps of or above it, so one lying on the plane lands in both parts; both lists keep the
        // polygon's winding, and either may be null to collect one side only.
        for (int i = 0; i < poly.Length; i++) {
            Vert a = GetVert(poly[i]), b = GetVert(poly[(i + 1) % poly.Length]);
            float da = Utils.ApplyPlaneEqn(a.v, plane), db = Utils.ApplyPlaneEqn(b.v, plane);
            if (da <= eps) behind?.Add(a);
            if (da >= -eps) front?.Add(a);
            // A new vertex is only made when an edge goes from beyond eps on one side to beyond
            // eps on the other; t = da/(da-db) is where the distance reaches zero, so da = 0.3 and
            // db = -0.1 give t = 0.75.
            if ((da < -eps && db > eps) || (da > eps && db < -eps)) {
                Vert cut = Lerp(a, b, da / (da - db));
                behind?.Add(cut);
                front?.Add(cut);
            }
        }
    }

    /// <summary>Cuts every polygon by the plane through pt with normal axis, keeping both parts.</summary>
    public PolyMesh Subdivide(Vector3 pt, Vector3 axis, float eps = 0.001f) {
        Vector4 plane = Utils.CalcPlaneEqn(pt, axis.normalized);
        var result = CreateEmptyCopy();
        foreach (var poly in mPolys) {
            var behind = new List<Vert>();
            var front = new List<Vert>();
            SplitPolygon(poly, plane, eps, behind, front);
            // A polygon wholly on one side gives the other list fewer than three vertices and is
            // kept whole; a polygon lying in the plane fills both lists and is kept once, as
            // behind.
            if (front.Count < 3) { result.AddVerts(behind); }
            else if (behind.Count < 3) { result.AddVerts(front); }
            else { result.AddVerts(behind); result.AddVerts(front); }
        }
        return result;
    }

    /// <summary>Removes the parts of polygons in front of the plane through pt (normal norm), for polygons within maxDist of pt.
    /// Returns null when nothing is left.</summary>
    public PolyMesh Trim(Vector3 pt, Vector3 norm, float eps, float maxDist) {
        // Squaring float.MaxValue would overflow, so it is passed as is; the private Trim reads a
        // radSqr of float.MaxValue as every polygon being near.
        float maxDistSqr = maxDist >= float.MaxValue ? float.MaxValue : maxDist * maxDist;
        // This overload measures distance to pt in 3D; the other public one measures it across the
        // floor plan only.
        return Trim(Utils.CalcPlaneEqn(pt, norm.normalized), eps, pt, maxDistSqr, false);
    }

    /// <summary>Removes the parts of polygons in front of the plane equation, for polygons with a point within sqrt(radSqr)
    /// of centre (measured across the floor plan). Returns null when nothing is left.</summary>
    public PolyMesh Trim(Vector4 plane, float eps, Vector3 centre, float radSqr) {
        return Trim(plane, eps, centre, radSqr, true);
    }

    PolyMesh Trim(Vector4 plane, float eps, Vector3 centre, float radSqr, bool flat) {
        var result = CreateEmptyCopy();
        foreach (var poly in mPolys) {
            // A polygon is near as soon as one vertex lies within the radius; with flat set,
            // height is ignored by zeroing y.
            bool near = radSqr >= float.MaxValue;
            for (int i = 0; i < poly.Length && !near; i++) {
                Vector3 d = mVerts[poly[i]] - centre;
                if (flat) d.y = 0;
                near = d.sqrMagnitude < radSqr;
            }
            var behind = new List<Vert>();
            // Near polygons keep only their part behind the plane, since front is not collected;
            // the others are copied unchanged.
            if (near) SplitPolygon(poly, plane, eps, behind, null);
            else foreach (int i in poly) behind.Add(GetVert(i));
            result.AddVerts(behind);
        }
        return result.mPolys.Count > 0 ? result : null;
    }
    #endregion

    #region Triangulation
    // Ear clipping of one polygon, projected onto the plane of its normal; appends triangle indices.
    static void TriangulatePolygon(List<Vector3> verts, int[] poly, Vector3 normal, float eps, List<int> tris) {
        int n = poly.Length;
        if (n < 3) return;
        if (n == 3) { tris.Add(poly[0]); tris.Add(poly[1]); tris.Add(poly[2]); return; }
        // In-plane basis u, w: the helper axis is up unless the normal is nearly vertical, where
        // the cross product with up would be close to zero.
        Vector3 u = Vector3.Cross(normal, Mathf.Abs(normal.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
        Vector3 w = Vector3.Cross(normal, u);
        var pts = new Vector2[n];
        for (int i = 0; i < n; i++) pts[i] = new Vector2(Vector3.Dot(verts[poly[i]], u), Vector3.Dot(verts[poly[i]], w));
        float area = 0;
        // Shoelace sum of twice the signed area of the projection; its sign records the winding
        // there, and multiplying cross products by it lets the ear and containment tests work for
        // either winding.
        for (int i = 0; i < n; i++) { Vector2 a = pts[i], b = pts[(i + 1) % n]; area += a.x * b.y - b.x * a.y; }
        float sign = area >= 0 ? 1f : -1f;
        var idx = new List<int>(n);
        for (int i = 0; i < n; i++) idx.Add(i);
        // Each pass clips at most one ear, and n*n passes bound the loop.
        int guard = 0;
        while (idx.Count > 3 && guard++ < n * n) {
            bool clipped = false;
            for (int k = 0; k < idx.Count; k++) {
                int ip = idx[(k + idx.Count - 1) % idx.Count], ic = idx[k], inx = idx[(k + 1) % idx.Count];
                Vector2 a = pts[ip], b = pts[ic], c = pts[inx];
                float cross = ((b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x)) * sign;
                // Reflex corners and nearly collinear ones, with doubled area up to eps squared,
                // are not ears.
                if (cross <= eps * eps) continue;
                bool inside = false;
                foreach (int j in idx) {
                    if (j == ip || j == ic || j == inx) continue;
                    // Points equal to a corner of the candidate ear are skipped, so duplicated
                    // vertices where a polygon touches itself do not block every ear.
                    if (pts[j] == a || pts[j] == b || pts[j] == c) continue;
                    if (InTriangle(pts[j], a, b, c, sign)) { inside = true; break; }
                }
                if (inside) continue;
                // The ear is written in order ip, ic, inx so it keeps the polygon's winding;
                // removing ic shrinks the remaining polygon by one vertex.
                tris.Add(poly[ip]); tris.Add(poly[ic]); tris.Add(poly[inx]);
                idx.RemoveAt(k);
                clipped = true;
                break;
            }
            if (!clipped) {
                // degenerate or self-touching remainder: fan it
                for (int k = 1; k < idx.Count - 1; k++) { tris.Add(poly[idx[0]]); tris.Add(poly[idx[k]]); tris.Add(poly[idx[k + 1]]); }
                return;
            }
        }
        if (idx.Count == 3) { tris.Add(poly[idx[0]]); tris.Add(poly[idx[1]]); tris.Add(poly[idx[2]]); }
    }

    /// <summary>
    /// Points on an edge count as inside, so a vertex touching a candidate ear's edge also rejects
    /// that ear.
    /// </summary>
    static bool InTriangle(Vector2 p, Vector2 a, Vector2 b, Vector2 c, float sign) {
        float d1 = ((b.x - a.x) * (p.y - a.y) - (b.y - a.y) * (p.x - a.x)) * sign;
        float d2 = ((c.x - b.x) * (p.y - b.y) - (c.y - b.y) * (p.x - b.x)) * sign;
        float d3 = ((a.x - c.x) * (p.y - c.y) - (a.y - c.y) * (p.x - c.x)) * sign;
        return d1 >= 0 && d2 >= 0 && d3 >= 0;
    }

    public Mesh Triangulate() {
        return Triangulate(null, 0.001f);
    }

    public Mesh Triangulate(Mesh mesh, float eps = 0.001f) {
        // An existing mesh is cleared and refilled, so references to it, such as a MeshFilter's,
        // see the new geometry.
        if (mesh == null) mesh = new Mesh();
        else mesh.Clear();
        if (!string.IsNullOrEmpty(name)) mesh.name = name;

        // triangles keep the winding of their polygon, so each faces the way its polygon does
        var tris = new List<int>();
        foreach (var poly in mPolys) {
            Vector3 normal = PolygonNormal(poly);
            // Degenerate polygons get no triangles, but their vertices still go into the mesh.
            if (normal == Vector3.zero) continue;
            TriangulatePolygon(mVerts, poly, normal, eps, tris);
        }
        // Vertices are set before triangles because Unity rejects triangle indices beyond the
        // current vertex count.
        mesh.vertices = mVerts.ToArray();
        // UVs and normals are used only when they match the vertex count; without normals Unity
        // computes them from the triangles.
        if (mUVs != null && mUVs.Count == mVerts.Count) mesh.uv = mUVs.ToArray();
        mesh.triangles = tris.ToArray();
        if (mNorms != null && mNorms.Count == mVerts.Count) mesh.normals = mNorms.ToArray();
        else mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    // Puts the triangulated mesh on the object's MeshFilter (reusing its mesh) and MeshCollider
    public void ApplyToObject(GameObject obj) {
        if (obj == null) return;
        var filter = obj.GetComponent<MeshFilter>();
        if (filter == null) filter = obj.AddComponent<MeshFilter>();
        // The filter's current mesh is the target, so it is refilled rather than a new mesh made
        // each call.
        Mesh mesh = Triangulate(filter.sharedMesh, 0.001f);
        filter.sharedMesh = mesh;
        // A missing MeshCollider is not added; only an existing one is updated.
        var collider = obj.GetComponent<MeshCollider>();
        if (collider != null) {
            // Clearing sharedMesh before assigning the same mesh again makes the collider take the
            // refilled geometry.
            collider.sharedMesh = null;
            collider.sharedMesh = mesh;
        }
    }
    #endregion
}
