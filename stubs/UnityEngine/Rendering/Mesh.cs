// Stand-in for UnityEngine.Mesh and CombineInstance (Unity is not here): a real mesh container.
// Arrays are copied on get and set as Unity does, and never changed in place, so a shallow copy of a Mesh is a safe copy.
// RecalculateNormals, RecalculateBounds and CombineMeshes do their real work.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        Vector3[] m_Vertices = new Vector3[0];
        Vector3[] m_Normals = new Vector3[0];
        Vector4[] m_Tangents = new Vector4[0];
        Vector2[] m_UV = new Vector2[0];
        Vector2[] m_UV2 = new Vector2[0];
        Vector2[] m_UV3 = new Vector2[0];
        Vector2[] m_UV4 = new Vector2[0];
        Color[] m_Colors = new Color[0];
        int[][] m_SubMeshes = { new int[0] };
        Bounds m_Bounds;

        public Mesh() { }

        static T[] Copy<T>(T[] a) { return a == null ? new T[0] : (T[])a.Clone(); }

        public Vector3[] vertices { get { return Copy(m_Vertices); } set { m_Vertices = Copy(value); } }
        public Vector3[] normals { get { return Copy(m_Normals); } set { m_Normals = Copy(value); } }
        public Vector4[] tangents { get { return Copy(m_Tangents); } set { m_Tangents = Copy(value); } }
        public Vector2[] uv { get { return Copy(m_UV); } set { m_UV = Copy(value); } }
        public Vector2[] uv2 { get { return Copy(m_UV2); } set { m_UV2 = Copy(value); } }
        public Vector2[] uv3 { get { return Copy(m_UV3); } set { m_UV3 = Copy(value); } }
        public Vector2[] uv4 { get { return Copy(m_UV4); } set { m_UV4 = Copy(value); } }
        public Color[] colors { get { return Copy(m_Colors); } set { m_Colors = Copy(value); } }
        public int vertexCount { get { return m_Vertices.Length; } }
        /// <summary>
        /// Fixed at true in this stub, so every mesh's data can be read. In Unity it is false for a
        /// mesh imported with Read/Write disabled, and reading such a mesh's vertices or triangles
        /// from script fails there.
        /// </summary>
        public bool isReadable { get { return true; } }

        public Bounds bounds { get { return m_Bounds; } set { m_Bounds = value; } }

        // All sub-meshes' triangles, one after another. Setting makes a single sub-mesh and recalculates the bounds.
        public int[] triangles {
            get {
                int n = 0;
                foreach (int[] s in m_SubMeshes) n += s.Length;
                int[] all = new int[n];
                int k = 0;
                foreach (int[] s in m_SubMeshes) { Array.Copy(s, 0, all, k, s.Length); k += s.Length; }
                return all;
            }
            set {
                int[] t = Copy(value);
                if (!IndicesValid(t)) return;
                m_SubMeshes = new int[][] { t };
                RecalculateBounds();
            }
        }

        public int subMeshCount {
            get { return m_SubMeshes.Length; }
            set {
                if (value < 0) throw new ArgumentException("subMeshCount must be >= 0");
                int[][] s = new int[value][];
                for (int i = 0; i < value; i++) s[i] = i < m_SubMeshes.Length ? m_SubMeshes[i] : new int[0];
                m_SubMeshes = s;
            }
        }

        public int[] GetTriangles(int submesh)
        {
            CheckSubMesh(submesh);
            return Copy(m_SubMeshes[submesh]);
        }

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            CheckSubMesh(submesh);
            int[] t = Copy(triangles);
            if (baseVertex != 0) for (int i = 0; i < t.Length; i++) t[i] += baseVertex;
            if (!IndicesValid(t)) return;
            int[][] s = (int[][])m_SubMeshes.Clone();
            s[submesh] = t;
            m_SubMeshes = s;
            if (calculateBounds) RecalculateBounds();
        }

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            SetTriangles(triangles == null ? null : triangles.ToArray(), submesh, calculateBounds, baseVertex);
        }

        // As Unity: indices past the vertex count are refused with an error and nothing is set.
        bool IndicesValid(int[] t)
        {
            foreach (int i in t) {
                if (i < 0 || i >= m_Vertices.Length) {
                    Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices. IndexCount: " + t.Length + ", VertexCount: " + m_Vertices.Length);
                    return false;
                }
            }
            return true;
        }

        void CheckSubMesh(int submesh)
        {
            // An out-of-range sub-mesh index throws IndexOutOfRangeException here, both from
            // GetTriangles and from SetTriangles. Unity does not throw: it logs a "Submesh index
            // is out of bounds" error, GetTriangles returns an empty array and SetTriangles
            // changes nothing.
            if (submesh < 0 || submesh >= m_SubMeshes.Length)
                throw new IndexOutOfRangeException("Mesh: sub-mesh index " + submesh + " out of range (subMeshCount " + m_SubMeshes.Length + ")");
        }

        /// <summary>
        /// The keepVertexLayout argument is ignored, and every array is emptied either way. In
        /// Unity it decides whether the mesh keeps its vertex attribute layout after the clear.
        /// </summary>
        public void Clear(bool keepVertexLayout = true)
        {
            m_Vertices = new Vector3[0]; m_Normals = new Vector3[0]; m_Tangents = new Vector4[0];
            m_UV = new Vector2[0]; m_UV2 = new Vector2[0]; m_UV3 = new Vector2[0]; m_UV4 = new Vector2[0]; m_Colors = new Color[0];
            m_SubMeshes = new int[][] { new int[0] };
            m_Bounds = new Bounds();
        }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { m_Bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            Vector3 min = m_Vertices[0], max = m_Vertices[0];
            foreach (Vector3 v in m_Vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            m_Bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        // Per-vertex normals: the (area-weighted) normals of the triangles that use the vertex, averaged.
        public void RecalculateNormals()
        {
            Vector3[] n = new Vector3[m_Vertices.Length];
            foreach (int[] s in m_SubMeshes) {
                for (int i = 0; i + 2 < s.Length; i += 3) {
                    int a = s[i], b = s[i + 1], c = s[i + 2];
                    Vector3 f = Vector3.Cross(m_Vertices[b] - m_Vertices[a], m_Vertices[c] - m_Vertices[a]);
                    n[a] += f; n[b] += f; n[c] += f;
                }
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_Normals = n;
        }

        // Concatenates the meshes, applying each instance's matrix when useMatrices; one sub-mesh in all when
        // mergeSubMeshes, else one sub-mesh per instance. Lightmap data is not kept.
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes = true, bool useMatrices = true, bool hasLightmapData = false)
        {
            if (combine == null) throw new ArgumentNullException("combine");
            var verts = new List<Vector3>(); var norms = new List<Vector3>(); var tans = new List<Vector4>();
            var uvs = new List<Vector2>(); var uv2s = new List<Vector2>(); var uv3s = new List<Vector2>(); var uv4s = new List<Vector2>();
            var cols = new List<Color>();
            bool anyN = false, anyT = false, anyUV = false, anyUV2 = false, anyUV3 = false, anyUV4 = false, anyC = false;
            foreach (CombineInstance ci in combine) {
                if (ci.mesh == null) continue;
                anyN |= ci.mesh.m_Normals.Length > 0; anyT |= ci.mesh.m_Tangents.Length > 0;
                anyUV |= ci.mesh.m_UV.Length > 0; anyUV2 |= ci.mesh.m_UV2.Length > 0;
                anyUV3 |= ci.mesh.m_UV3.Length > 0; anyUV4 |= ci.mesh.m_UV4.Length > 0; anyC |= ci.mesh.m_Colors.Length > 0;
            }
            var subs = new List<List<int>>();
            foreach (CombineInstance ci in combine) {
                Mesh m = ci.mesh;
                if (m == null) continue;
                int baseV = verts.Count;
                int nv = m.m_Vertices.Length;
                Matrix4x4 t = ci.transform;
                for (int i = 0; i < nv; i++) {
                    Vector3 v = m.m_Vertices[i];
                    verts.Add(useMatrices ? MulPoint(t, v) : v);
                    if (anyN) {
                        Vector3 nn = i < m.m_Normals.Length ? m.m_Normals[i] : Vector3.zero;
                        norms.Add(useMatrices ? MulNormal(t, nn) : nn);
                    }
                    if (anyT) {
                        Vector4 tg = i < m.m_Tangents.Length ? m.m_Tangents[i] : Vector4.zero;
                        if (useMatrices) {
                            Vector3 d = MulVector(t, new Vector3(tg.x, tg.y, tg.z)).normalized;
                            tg = new Vector4(d.x, d.y, d.z, tg.w);
                        }
                        tans.Add(tg);
                    }
                    if (anyUV) uvs.Add(i < m.m_UV.Length ? m.m_UV[i] : Vector2.zero);
                    if (anyUV2) uv2s.Add(i < m.m_UV2.Length ? m.m_UV2[i] : Vector2.zero);
                    if (anyUV3) uv3s.Add(i < m.m_UV3.Length ? m.m_UV3[i] : Vector2.zero);
                    if (anyUV4) uv4s.Add(i < m.m_UV4.Length ? m.m_UV4[i] : Vector2.zero);
                    if (anyC) cols.Add(i < m.m_Colors.Length ? m.m_Colors[i] : Color.white);
                }
                int sm = ci.subMeshIndex;
                if (sm < 0 || sm >= m.m_SubMeshes.Length) {
                    Debug.LogError("Combine mesh: sub-mesh index " + sm + " out of range in mesh '" + m.name + "'");
                    continue;
                }
                if (!mergeSubMeshes || subs.Count == 0) subs.Add(new List<int>());
                List<int> dst = subs[subs.Count - 1];
                foreach (int idx in m.m_SubMeshes[sm]) dst.Add(idx + baseV);
            }
            m_Vertices = verts.ToArray(); m_Normals = norms.ToArray(); m_Tangents = tans.ToArray();
            m_UV = uvs.ToArray(); m_UV2 = uv2s.ToArray(); m_UV3 = uv3s.ToArray(); m_UV4 = uv4s.ToArray(); m_Colors = cols.ToArray();
            if (subs.Count == 0) subs.Add(new List<int>());
            m_SubMeshes = new int[subs.Count][];
            for (int i = 0; i < subs.Count; i++) m_SubMeshes[i] = subs[i].ToArray();
            RecalculateBounds();
        }

        // A copy with its own (copied) data, e.g. for MeshFilter.mesh.
        internal Mesh CopyMesh(string newName)
        {
            Mesh m = new Mesh();
            m.m_Vertices = m_Vertices; m.m_Normals = m_Normals; m.m_Tangents = m_Tangents;
            m.m_UV = m_UV; m.m_UV2 = m_UV2; m.m_UV3 = m_UV3; m.m_UV4 = m_UV4; m.m_Colors = m_Colors;
            m.m_SubMeshes = m_SubMeshes; m.m_Bounds = m_Bounds;
            m.name = newName;
            return m;
        }

        // Read-only views for the physics stand-in (no copy).
        internal Vector3[] rawVertices { get { return m_Vertices; } }
        internal int[][] rawSubMeshes { get { return m_SubMeshes; } }

        internal static Vector3 MulPoint(Matrix4x4 m, Vector3 p)
        {
            return new Vector3(m.m00 * p.x + m.m01 * p.y + m.m02 * p.z + m.m03,
                               m.m10 * p.x + m.m11 * p.y + m.m12 * p.z + m.m13,
                               m.m20 * p.x + m.m21 * p.y + m.m22 * p.z + m.m23);
        }

        internal static Vector3 MulVector(Matrix4x4 m, Vector3 v)
        {
            return new Vector3(m.m00 * v.x + m.m01 * v.y + m.m02 * v.z,
                               m.m10 * v.x + m.m11 * v.y + m.m12 * v.z,
                               m.m20 * v.x + m.m21 * v.y + m.m22 * v.z);
        }

        // Normals go through the inverse transpose of the upper 3x3 (the cofactor matrix, up to scale), then are normalized.
        static Vector3 MulNormal(Matrix4x4 m, Vector3 n)
        {
            float c00 = m.m11 * m.m22 - m.m12 * m.m21, c01 = m.m12 * m.m20 - m.m10 * m.m22, c02 = m.m10 * m.m21 - m.m11 * m.m20;
            float c10 = m.m02 * m.m21 - m.m01 * m.m22, c11 = m.m00 * m.m22 - m.m02 * m.m20, c12 = m.m01 * m.m20 - m.m00 * m.m21;
            float c20 = m.m01 * m.m12 - m.m02 * m.m11, c21 = m.m02 * m.m10 - m.m00 * m.m12, c22 = m.m00 * m.m11 - m.m01 * m.m10;
            float det = m.m00 * c00 + m.m01 * c01 + m.m02 * c02;
            Vector3 r = new Vector3(c00 * n.x + c01 * n.y + c02 * n.z,
                                    c10 * n.x + c11 * n.y + c12 * n.z,
                                    c20 * n.x + c21 * n.y + c22 * n.z);
            if (det < 0) r = -r;
            return r.normalized;
        }
    }

    public struct CombineInstance
    {
        public Mesh mesh { get; set; }
        public int subMeshIndex { get; set; }
        public Matrix4x4 transform { get; set; }
    }
}
