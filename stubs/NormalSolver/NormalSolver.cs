// Stand-in for NormalSolver (the well-known public Unity script "RecalculateNormals with a smoothing angle"), written
// afresh: vertices at the same position share the average of the normals of those faces around them whose normals
// lie within `angle` degrees of the vertex's own face normal; sharper edges stay hard.
using System.Collections.Generic;
using UnityEngine;

public static class NormalSolver
{
    struct VertexKey
    {
        readonly long x, y, z;
        const float Tolerance = 100000f;

        public VertexKey(Vector3 p)
        {
            x = (long)Mathf.Round(p.x * Tolerance);
            y = (long)Mathf.Round(p.y * Tolerance);
            z = (long)Mathf.Round(p.z * Tolerance);
        }

        public override bool Equals(object obj) => obj is VertexKey k && k.x == x && k.y == y && k.z == z;
        public override int GetHashCode() => (int)(x * 7919 ^ y * 6563 ^ z * 4273);
    }

    struct Corner
    {
        public int vertex;
        public int triangle;
    }

    public static void RecalculateNormals(this Mesh mesh, float angle)
    {
        float cosineThreshold = Mathf.Cos(angle * Mathf.Deg2Rad);
        Vector3[] vertices = mesh.vertices;
        int[] triangles = mesh.triangles;
        var normals = new Vector3[vertices.Length];
        var faceNormals = new Vector3[triangles.Length / 3];
        var byPosition = new Dictionary<VertexKey, List<Corner>>(vertices.Length);

        for (int i = 0; i + 2 < triangles.Length; i += 3)
        {
            int i1 = triangles[i], i2 = triangles[i + 1], i3 = triangles[i + 2];
            Vector3 normal = Vector3.Cross(vertices[i2] - vertices[i1], vertices[i3] - vertices[i1]).normalized;
            int tri = i / 3;
            faceNormals[tri] = normal;
            foreach (int v in new[] { i1, i2, i3 })
            {
                var key = new VertexKey(vertices[v]);
                if (!byPosition.TryGetValue(key, out var corners)) byPosition[key] = corners = new List<Corner>();
                corners.Add(new Corner { vertex = v, triangle = tri });
            }
        }

        foreach (var corners in byPosition.Values)
        {
            for (int i = 0; i < corners.Count; i++)
            {
                Corner lhs = corners[i];
                Vector3 own = faceNormals[lhs.triangle];
                Vector3 sum = Vector3.zero;
                for (int j = 0; j < corners.Count; j++)
                {
                    Corner rhs = corners[j];
                    Vector3 other = faceNormals[rhs.triangle];
                    if (lhs.vertex == rhs.vertex || Vector3.Dot(own, other) >= cosineThreshold) sum += other;
                }
                normals[lhs.vertex] = sum.normalized;
            }
        }

        mesh.normals = normals;
    }
}
