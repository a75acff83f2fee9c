/*
 * Turns a simple 2D polygon into triangles given as index triples into its cleaned point list, and
 * also merges groups of 3D polygons back into outlines. A constructor cleans the input points
 * first and writes the cleaned array back to the caller; only after that should Triangulate be
 * called, since it works on that cleaned list. Triangulate fans convex input from vertex 0 and
 * otherwise clips ears, with Snip testing each candidate ear and InsideTriangle testing each
 * remaining vertex against it. Untriangulate is static and independent: it links each polygon's
 * edges into rings, pairs edges that run opposite ways, and walks the unpaired edges to form the
 * outlines.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Triangulator takes a polygon, finds the concave points, and cuts the triangles around until it is convex.
/// </summary>
public class Triangulator
{
    /// <summary>
    /// Working copy of the polygon after cleaning; every index that Triangulate returns points into
    /// this list, which is the same array handed back through the constructor's ref parameter.
    /// </summary>
    private List<Vector2> mPoints = new List<Vector2>();
    public int[] mMapNewToOld;
    /// <summary>
    /// Tolerance used for the colinearity, edge-side and matching tests below.
    /// </summary>
    const float defaultEps = 0.001f;
    float eps = defaultEps;


    /// <summary>
    /// Replaces the caller's array with the cleaned points, so the caller's indices line up with
    /// the triangles produced later.
    /// </summary>
    public Triangulator(ref Vector2[] pts, float customEps = defaultEps)
    {
        eps = customEps;
        mPoints = new List<Vector2>(pts);
        List<Vector3> pts3D = null;
        mMapNewToOld = Utils.FixDegeneracies(ref mPoints, ref pts3D, eps);
        pts = mPoints.ToArray();
    }
    /// <summary>
    /// Same as the other constructor, but a non-null 3D array is cleaned alongside the 2D points
    /// and written back, keeping the two arrays matched.
    /// </summary>
    public Triangulator(ref Vector2[] pts, ref Vector3[] pts3D, float customEps = defaultEps)
    {
        eps = customEps;
        mPoints = new List<Vector2>(pts);
        List<Vector3> pts3D_2 = null;
        if (pts3D != null)
            pts3D_2 = new List<Vector3>(pts3D);
        mMapNewToOld = Utils.FixDegeneracies(ref mPoints, ref pts3D_2, eps);
        pts = mPoints.ToArray();
        if (pts3D_2 != null)
            pts3D = pts3D_2.ToArray();
    }

    bool isLogging;
    bool isFullLogging;

    /// <summary>
    /// Returns a flat index list, three indices per triangle, normally n - 2 triangles for n
    /// points.
    /// </summary>
    public int[] Triangulate()
    {
        int n = mPoints.Count;

        isLogging = isFullLogging = false;
        if ((CameraController.self.logTriangulation != ApexDebugLevel.None) && (n >= CameraController.self.minPolygonSizeToLogTriangulation))
        {
            isLogging = true;
            if (CameraController.self.logTriangulation == ApexDebugLevel.Full)
                isFullLogging = true;
        }
        if (isLogging)
            Utils.LogPolygon(mPoints.ToArray(), "Triangulate", "f4");

        List<int> result = new List<int>(n * 3);
        // With fewer than 3 points the result is empty.
        if (n < 3)
            return result.ToArray();


        if (Utils.IsConvex(mPoints.ToArray()))
        {
            // Fan from vertex 0; for n = 5 this gives (0,1,2), (0,2,3), (0,3,4).
            for (int i = 2; i < n; i++)
            {
                result.Add(0);
                result.Add(i - 1);
                result.Add(i);
            }
            return result.ToArray();
        }

        // V holds the indices of vertices not yet clipped, ordered so the outline runs with
        // positive signed area, which is the order the cross-product test in Snip expects.
        int[] V = new int[n];

        if (Area() > 0)
        {
            for (int v = 0; v < n; v++)
                V[v] = v;
        }
        else
        {
            for (int v = 0; v < n; v++)
                V[v] = (n - 1) - v;
        }

        int nv = n;

        // Allows 2 * nv attempts without a successful clip; if all of them fail the loop stops and
        // returns the triangles found so far.
        int count = 2 * nv;   /* error detection */

        int lastV = 0;
        for (int m = nv - 1; nv > 2; )
        {
            if ((count--) <= 0)
            {
                break;  //if we loop, it is probably a non-simple polygon
            }

            // u, m and w are three consecutive positions in V, wrapping at nv; the first pass
            // tests positions nv - 1, 0, 1.
            int u = m;
            if (u >= nv) u = 0; /* previous */
            m = u + 1;
            if (m >= nv) m = 0; /* new */
            int w = m + 1;
            if (w >= nv) w = 0; /* next */

            if (Snip(u, m, w, nv, ref V))
            {
                int a = V[u];
                int b = V[m];
                int c = V[w];

                result.Add(a);
                result.Add(b);
                result.Add(c);

                lastV++;
                // Removes the clipped middle vertex from V by shifting the later entries down one
                // place.
                for (int s = m, t = m + 1; t < nv; s++, t++)
                    V[s] = V[t];

                nv--;
                // A successful clip restores the attempt budget for the smaller polygon.
                count = 2 * nv;
            }
        }

        if (isLogging)
        {
            Utils.Log(" " + (result.Count / 3) + " Triangles:");
            for (int r = 0; r < result.Count; r += 3)
                Utils.Log(" " + r + ": " + result[r] + ", " + result[r + 1] + ", " + result[r + 2]);
        }

        return result.ToArray();
    }

    /// <summary>
    /// Signed shoelace area; for the square (0,0), (1,0), (1,1), (0,1) the terms are 0, 0, 1, 1, so
    /// the result is 1, while the reverse order gives -1.
    /// </summary>
    float Area()
    {
        int n = mPoints.Count;
        float A = 0;

        for (int p = n - 1, q = 0; q < n; p = q++)
        {
            Vector2 pval = mPoints[p];
            Vector2 qval = mPoints[q];

            A += (pval.x * qval.y) - (qval.x * pval.y);
        }
        return (A * 0.5f);
    }

    /// <summary>
    /// u, v and w are positions in V, and n is the count of vertices still in V. An ear is rejected
    /// if it is nearly flat, if the corner at B turns the wrong way, or if any other remaining
    /// vertex lies in it.
    /// </summary>
    bool Snip(int u, int v, int w, int n, ref int[] V)
    {
        int p;
        Vector2 A = mPoints[V[u]];
        Vector2 B = mPoints[V[v]];
        Vector2 C = mPoints[V[w]];

        if (Utils.AlmostColinear(A, B, C, eps))
        {
            if (isFullLogging)
                Utils.Log(" Snip " + V[u] + ", " + V[v] + ", " + V[w] + ": failed AlmostColinear");
            return false;
        }
        // Cross product of B - A and C - A; with V ordered by positive area, a reflex or straight
        // corner makes this zero or negative.
        if ((((B.x - A.x) * (C.y - A.y)) - ((B.y - A.y) * (C.x - A.x))) < Mathf.Epsilon)
        {
            if (isFullLogging)
                Utils.Log(" Snip " + V[u] + ", " + V[v] + ", " + V[w] + ": failed < eps");
            return false;
        }

        for (p = 0; p < n; p++)
        {
            if ((p == u) || (p == v) || (p == w))
                continue;

            Vector2 P = mPoints[V[p]];
            // Each other vertex is passed with its neighbours in V, so the test can decide what to
            // do when the vertex lies on an edge.
            if (InsideTriangle(A, B, C, P, mPoints[V[Utils.IncMod(p, n)]], mPoints[V[Utils.DecMod(p, n)]]))
            {
                if (isFullLogging)
                    Utils.Log(" Snip " + V[u] + ", " + V[v] + ", " + V[w] + ": failed InsideTriangle p " + V[p] + ", p+ " + V[Utils.IncMod(p, n)] + ", p- " + V[Utils.DecMod(p, n)]);
                return false;
            }
        }
        if (isFullLogging)
            Utils.Log(" Snip " + V[u] + ", " + V[v] + ", " + V[w] + ": success");
        return true;
    }

    /// <summary>
    /// Each dot product is the distance of P from one edge line of the triangle, using a unit
    /// normal, so eps acts as a distance. P counts as outside once it is more than eps on the
    /// negative side of any edge. normalA belongs to edge C to A, the diagonal the clip would
    /// create; normalB belongs to A to B and normalC to B to C.
    /// </summary>
    bool InsideTriangle(Vector2 A, Vector2 B, Vector2 C, Vector2 P, Vector2 nextP, Vector2 prevP)
    {
        Vector2 normalA = Utils.CounterClock90(A - C).normalized;
        float dotProductA = Vector2.Dot(P - C, normalA);
        if (dotProductA < -eps)
            return false;

        Vector2 normalB = Utils.CounterClock90(B - A).normalized;
        float dotProductB = Vector2.Dot(P - A, normalB);
        if (dotProductB < -eps)
            return false;

        Vector2 normalC = Utils.CounterClock90(C - B).normalized;
        float dotProductC = Vector2.Dot(P - B, normalC);
        if (dotProductC < -eps)
            return false;

        if (dotProductB > eps && dotProductC > eps) //both a definite yes
            return true;

        //now we'll examine possibilities when one is coincident
        //in each case, we'll try to find discrimination in next/prevP
        if (dotProductB <= eps && dotProductC > eps)
        {
            if (dotProductA > eps) //prevents ear clipping overlapping diagonals
            {
                if (Vector2.Dot(nextP - A, normalB) <= eps && Vector2.Dot(prevP - A, normalB) <= eps)
                    return false;
            }
            else
            {
                if ((Vector2.Dot(nextP - A, normalB) <= eps || Vector2.Dot(nextP - A, normalA) <= eps) &&
                    (Vector2.Dot(prevP - A, normalB) <= eps || Vector2.Dot(prevP - A, normalA) <= eps))
                    return false;
            }
        }
        else if (dotProductB > eps && dotProductC <= eps)
        {
            if (dotProductA > eps) //prevents ear clipping overlapping diagonals
            {
                if (Vector2.Dot(nextP - C, normalC) <= eps && Vector2.Dot(prevP - C, normalC) <= eps)
                    return false;
            }
            else
            {
                if ((Vector2.Dot(nextP - C, normalC) <= eps || Vector2.Dot(nextP - C, normalA) <= eps) &&
                    (Vector2.Dot(prevP - C, normalC) <= eps || Vector2.Dot(prevP - C, normalA) <= eps))
                    return false;
            }
        }
        else
        {
            if ((Vector2.Dot(nextP - A, normalB) <= eps || Vector2.Dot(nextP - A, normalC) <= eps) &&
                (Vector2.Dot(prevP - A, normalB) <= eps || Vector2.Dot(prevP - A, normalC) <= eps))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Edge in a closed doubly linked ring; end is read from next, so it is valid only once next is
    /// set. otherWay links to an edge running the opposite direction, and done marks edges already
    /// traced.
    /// </summary>
    public class Edge
    {
        public Vector3 start;
        public Vector3 end { get { return next.start; } }
        public Edge otherWay;
        public Edge next;
        public Edge prev;
        public bool done;

        /// <summary>
        /// Debug text giving the edge's index in the list followed by its endpoints.
        /// </summary>
        public string desc(List<Edge> edges)
        {
            return "" + edges.IndexOf(this) + " " + start.ToString("f3") + "-" + end.ToString("f3");
        }
    }

    /// <summary>
    /// Merges polygons that share edges into their outer loops. For example, the triangles
    /// (0,0),(1,0),(1,1) and (0,0),(1,1),(0,1) share the diagonal in opposite directions. The trace
    /// skips that diagonal and yields the square (0,0),(1,0),(1,1),(0,1).
    /// </summary>
    public static List<List<Vector3>> Untriangulate(List<List<Vector3>> polygons)
    {
        const float eps = defaultEps;
        List<Edge> edges = new List<Edge>();  //just used as a container to track "owners"
        for (int polyIndex = 0; polyIndex < polygons.Count; polyIndex++)
        {
            List<Vector3> verts = polygons[polyIndex];
            int start = edges.Count;
            Edge firstInChain = null;
            Edge prev = null;
            for (int curPts = 0; curPts < verts.Count; curPts++)
            {
                int nextPts = Utils.IncMod(curPts, verts.Count);
                // Consecutive nearly equal vertices produce no edge, and a ring left with fewer
                // than 3 edges is discarded.
                if (Utils.AlmostEqual(verts[curPts], verts[nextPts], eps))  //eliminate zero-distance edges
                    continue;
                Edge edge = new Edge() { start = verts[curPts] };
                edge.done = false;
                edge.otherWay = null;
                edge.prev = prev;
                edge.next = null;
                if (firstInChain == null)
                    firstInChain = edge;
                else
                    prev.next = edge;
                edges.Add(edge);
                prev = edge;
            }
            if (firstInChain != null)
            {
                if (edges.Count - start < 3) //only add 3 or more
                {
                    for (int del = edges.Count - 1; del >= start; del--)
                        edges.RemoveAt(del);
                }
                else
                {
                    prev.next = firstInChain;
                    firstInChain.prev = prev;
                    Edge walk = firstInChain;
                    do
                    {
                        // Looks through all edges built so far, from this polygon and earlier
                        // ones, for an unpaired edge with swapped endpoints.
                        for (int otherIndex = 0; otherIndex < edges.Count; otherIndex++)
                        {
                            Edge other = edges[otherIndex];
                            if (Utils.AlmostEqual(other.start, walk.end, eps)
                                && Utils.AlmostEqual(other.end, walk.start, eps)
                                && other.otherWay == null)
                            {
                                walk.otherWay = other;
                                other.otherWay = walk;
                                break;  // can only duplicate one
                            }
                        }
                        walk = walk.next;
                    } while (walk != firstInChain);
                }
            }
        }

        List<List<Vector3>> newPolys = new List<List<Vector3>>();

        // Each closed loop of unpaired edges becomes one output polygon, started from its first
        // unvisited unpaired edge.
        for (int curPts = 0; curPts < edges.Count; curPts++)
        {
            Edge edge = edges[curPts];
            if (edge.done || edge.otherWay != null)
                continue;
            List<Vector3> newPoly = new List<Vector3>();
            Edge firstInChain = edge;
            do
            {
                if (edge.done)
                {
                    Utils.LogError("Untriangulate: edge already done");
                    newPoly.Clear();
                    break;
                }
                newPoly.Add(edge.start);
                edge.done = true;
                Edge otherWay = edge;
                // From the current edge, step to the next edge; if that edge is paired, jump to
                // its twin and keep turning around the shared vertex until an unpaired edge is
                // found, or stop when the turn returns to the starting edge.
                do
                {
                    edge = edge.next;
                    if (edge.otherWay == null)
                        break;
                    edge = edge.otherWay;
                } while (edge != otherWay);
            } while (edge != firstInChain);
            // Loops that were cleared after an error, or that have fewer than 3 points, are
            // dropped.
            if (newPoly.Count >= 3)
                newPolys.Add(newPoly);
        }
        return newPolys;
    }
}
