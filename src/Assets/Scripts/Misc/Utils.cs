using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static partial class Utils
{
    public static bool BBoxContains(Vector2 min, Vector2 max, Vector2 min2, Vector2 max2)
    {
        // Strict, so a shared edge means not contained.
        return ((min.x < min2.x) && (min.y < min2.y) && (max.x > max2.x) && (max.y > max2.y));
    }

    /// <summary>
    /// Non-zero winding test along a ray toward +x. Null input or fewer than 3 points gives OUT. A
    /// crossing within eps of pos gives TOUCHING. A non-zero sum gives IN, so overlapping loops of
    /// a self-crossing outline also count as inside.
    /// </summary>
    public static InOutEnum PtInPolygon(Vector2 pos, Vector2[] poly, float eps = mmEps)
    {
        // Poly points are defined in co-ordinates relative to the plane's centre.
        if (poly == null || poly.Length < 3) return InOutEnum.OUT;
        float ix;
        int i;
        int prevIdx = poly.Length - 1;
        int crossings = 0;
        int num;
        Vector2 prev;
        // Starting from the last vertex makes the first pass test the closing edge from the last
        // point to the first.
        Vector2 next = poly[prevIdx];
        int prevSign;
        int curSign = Sign(next.y - pos.y, eps);

        for (i = 0; i < poly.Length; i++)
        {
            prev = next;
            prevSign = curSign;
            next = poly[i];
            curSign = Sign(next.y - pos.y, eps);
            // Only an edge whose ends fall on different sides of y = pos.y can cross the ray. Ends
            // within eps of that line have sign 0.
            if (curSign != prevSign)
            {
                // Both ends lie clearly left of pos, so the crossing is left of pos and the
                // interpolation is skipped.
                if (prev.x < pos.x - eps && next.x < pos.x - eps) continue;
                ix = Interp(prev.x, next.x, pos.y, prev.y, next.y);
                if (ix >= pos.x - eps) // ignore edges to the left
                {
                    if (ix < pos.x + eps) return InOutEnum.TOUCHING;  // on the edge
                    // Increase number of crossings depending on the orientation of the edge, a horizontal
                    // line to the right of the test point being analogous to a single test ray casting direction
                    num = 2;
                    // A half count at a vertex on the ray line keeps the total consistent. Rising
                    // through such a vertex gives 1 + 1 = 2. Touching it and turning back gives +1
                    // - 1 = 0.
                    if (curSign == 0 || prevSign == 0) num = 1;
                    // Rising edges add and falling ones subtract, so crossings is twice the
                    // winding number.
                    if (next.y > prev.y) crossings += num;
                    else crossings -= num;
                }
            }
        }
        if (crossings == 0) return InOutEnum.OUT;
        return InOutEnum.IN;
    }

    public static InOutEnum PtInPolygon(Vector2 pos, LinkedList<Vector2> poly, float eps = mmEps)
    {
        return PtInPolygon(pos, poly.ToArray(), eps);
    }

    public static InOutEnum PtInPolygonXZ(Vector3 pos, Vector3[] poly, float eps = mmEps)
    {
        return PtInPolygon(To2D(pos), To2D(poly), eps);
    }

    public static InOutEnum PtInPolygonXZ(Vector3 pos, LinkedList<Vector3> poly, float eps = mmEps)
    {
        return PtInPolygonXZ(pos, poly.ToArray(), eps);
    }

    public static InOutEnum PtInPolygonXZ(Vector3 pos, LinkedList<PolygonPt> poly, float eps = mmEps)
    {
        return PtInPolygon(To2D(pos), To2D(poly), eps);
    }

    public static InOutEnum PtInPolygonXZ(Vector3 pos, PolygonPt[] poly, float eps = mmEps)
    {
        return PtInPolygonXZ(pos, ToVecArray(poly), eps);
    }

    /// <summary>
    /// The first polygon in list order that contains or touches pos wins. y is the height of that
    /// polygon's plane, through its first vertex, at pos.x, pos.z. With no hit it returns false,
    /// with y 0 and norm zero.
    /// </summary>
    public static bool PtInPolygonListXZ(Vector3 pos, List<LinkedList<PolygonPt>> polygons, out float y, out Vector3 norm, float eps = mmEps)
    {
        y = 0;
        norm = Vector3.zero;

        for (int i = 0; i < polygons.Count; i++)
        {
            LinkedList<PolygonPt> poly = polygons[i];
            if (PtInPolygonXZ(pos, poly, eps) != InOutEnum.OUT)
            {
                norm = CalcNormal(poly);
                Vector4 planeEqn = CalcPlaneEqn(poly.First.Value.pt, norm);
                y = FindHeightOfPlaneXZ(pos.x, pos.z, planeEqn);
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// A point touching any triangle counts as inside.
    /// </summary>
    public static bool PtInFlatMesh(Vector2 pos, Mesh mesh, float eps = mmEps)
    {
        // check to see if a point is within the mesh, rather than within the mesh's bounds
        if (mesh == null) return false;

        int[] indices = mesh.triangles;
        int numIndices = indices.Length;

        if (numIndices < 3) return false;

        Vector2[] pts = new Vector2[3];
        Vector3[] vertices = mesh.vertices;

        // i indexes the last entry of each triple, so an incomplete trailing triple is skipped.
        // pts is reused to avoid allocating per triangle.
        for (int i = 2; i < numIndices; i += 3)
        {
            pts[0] = To2D(vertices[indices[i - 2]]);
            pts[1] = To2D(vertices[indices[i - 1]]);
            pts[2] = To2D(vertices[indices[i]]);

            if (PtInPolygon(pos, pts, eps) != InOutEnum.OUT)
            {
                return true;
            }
        }
        return false;
    }

    // XZ means that the Y coordinate is ignored and calc is done in ground/XZ plane.
    // This is really all that's needed since we're looking for the plane that lies
    // underneath the pos.
    public static bool PtInMeshXZ(Vector3 pos, Mesh mesh, out float y, out Vector3 norm, float eps = mmEps)
    {
        y = 0;
        norm = Vector3.up;

        // check to see if a point is within the mesh, rather than within the mesh's bounds
        if (mesh == null) return false;

        int[] indices = mesh.triangles;
        int numIndices = indices.Length;

        if (numIndices < 3) return false;
        Vector3[] tri = new Vector3[3];
        Vector3[] vertices = mesh.vertices;

        for (int i = 2; i < numIndices; i += 3)
        {
            tri[0] = vertices[indices[i - 2]];
            tri[1] = vertices[indices[i - 1]];
            tri[2] = vertices[indices[i]];
            if (IsPtInTriXZ(pos, tri[0], tri[1], tri[2], out y))
            {
                // Which side norm faces depends on the triangle's vertex order.
                norm = CalcNormal(tri[0], tri[1], tri[2]);
                return true;
            }
        }
        return false;
    }

    // Return if this point is within the camera's viewing rectangle. Note that the pixel must be
    // in Screen coordinates, the bottom-left of the screen being the origin.
    public static bool PtInCameraView(Vector3 pixel, Camera cam)
    {
        // cam.rect is the viewport in 0..1 screen fractions. Example: (0.5,0,0.5,1) on a 1920-wide
        // screen covers x 960..1920. Rect.Contains ignores pixel.z.
        Rect rc = new Rect(cam.rect.x * Screen.width, cam.rect.y * Screen.height, cam.rect.width * Screen.width, cam.rect.height * Screen.height);
        return rc.Contains(pixel);
    }

    // Find the normal and a point that's on the largest triangle of the mesh.
    // This function is useful for finding something on or near the mesh to then draw a highlight around.
    public static Vector3 GetPtInFlatMesh(Mesh mesh, out Vector3 norm)
    {
        norm = Vector3.zero;

        if (mesh == null || mesh.triangles.Length < 3) return Vector3.zero;

        Vector3[] vertices = mesh.vertices;
        int[] indices = mesh.triangles;
        Vector3 edge1, edge2;
        float area;
        float max = 0;
        // Starting at 2 makes the first triangle the fallback when every triangle has zero area.
        int maxIndex = 2;

        // Find largest triangle in the cross section (won't actually be an accurate area).
        // Triangles is a list of indices to vertices, so groups of three are each triangle's set of vertices.
        for (int i = 2; i < indices.Length; i += 3)
        {
            edge1 = vertices[indices[i - 1]] - vertices[indices[i - 2]];
            edge2 = vertices[indices[i]] - vertices[indices[i - 2]];
            edge1 = Vector3.Cross(edge1, edge2);  // in plane area
            // The cross product's squared length is (2·area)², which keeps the ordering without a
            // square root. Example: legs 3 and 4 give a cross of length 12, sqrMagnitude 144, and
            // an area of 6.
            area = edge1.sqrMagnitude;
            if (area > max)
            {
                max = area;
                maxIndex = i;
            }
        }

        Vector3 pt1 = vertices[indices[maxIndex - 2]];
        Vector3 pt2 = vertices[indices[maxIndex - 1]];
        Vector3 pt3 = vertices[indices[maxIndex]];

        norm = CalcNormal(pt1, pt2, pt3);

        return (pt1 + pt2 + pt3) / 3;
    }

    // Find the centre of the widest triangle in the X-Z plane, the width along x being weighted by widthBias.
    public static Vector3 GetWidestPtInMeshXZ(this Mesh mesh, float widthBias = 0.5f)
    {
        if (mesh == null || mesh.triangles.Length < 3) return Vector3.zero;

        Vector3[] vertices = mesh.vertices;
        int[] indices = mesh.triangles;

        int maxIndex = -1;
        // float.MinValue lets the first triangle always win, so maxIndex becomes valid.
        float max = float.MinValue;
        // The default 0.5 weights the x extent by 1.5; for example, a triangle spanning 2 in x and
        // 1 in z scores 4.
        widthBias = 1 + widthBias;
        Vector3 pt1, pt2, pt3;

        // Triangles is a list of indices to vertices, so groups of three are each triangle's set of vertices.
        for (int i = 0; i < indices.Length; i += 3)
        {
            pt1 = vertices[indices[i]];
            pt2 = vertices[indices[i + 1]];
            pt3 = vertices[indices[i + 2]];
            Bounds bds = new Bounds(pt1, Vector3.zero);
            bds.Encapsulate(pt2);
            bds.Encapsulate(pt3);
            float width = bds.size.x * widthBias + bds.size.z;
            if (width > max)
            {
                maxIndex = i;
                max = width;
            }
        }

        pt1 = vertices[indices[maxIndex]];
        pt2 = vertices[indices[maxIndex + 1]];
        pt3 = vertices[indices[maxIndex + 2]];

        return (pt1 + pt2 + pt3) / 3;
    }

    public static Vector3 GetPtInFlatMesh(Mesh mesh)
    {
        Vector3 norm;
        return GetPtInFlatMesh(mesh, out norm);
    }

    // Calc the area within a mesh in the X-Z plane.
    public static float GetFlatMeshArea(this Mesh mesh)
    {
        if (mesh == null || mesh.triangles.Length < 3) return 0;

        Vector3[] vertices = mesh.vertices;
        int[] indices = mesh.triangles;
        Vector3 edge1, edge2;
        float area = 0;

        // Find sum of area of all triangles in the cross section (will actually be twice the area).
        for (int i = 2; i < indices.Length; i += 3)
        {
            edge1 = vertices[indices[i - 1]] - vertices[indices[i - 2]];
            edge2 = vertices[indices[i]] - vertices[indices[i - 2]];
            edge1 = Vector3.Cross(edge1, edge2);  // in plane area
            // The y of the cross product is twice the signed XZ area, so oppositely wound
            // triangles subtract. Example: (0,0,0), (0,0,1), (1,0,0) gives y 1 and an area of 0.5.
            area += edge1.y;
        }

        return area / 2;
    }

    // Return the increase or decrease in winding number within one quadrant
    private static int GetWinding(ref float startX, ref float endX, float posX, float posY, float edgeStartX, float edgeEndX,
        float edgeStartY, float edgeEndY, float eps = mmEps)
    {
        // ignore horizontal edges
        int startSign = Sign(edgeStartY - posY, eps);
        int endSign = Sign(edgeEndY - posY, eps);
        if (endSign == startSign) return 0;

        float ix = Interp(edgeStartX, edgeEndX, posY, edgeStartY, edgeEndY);
        int ixSign = Sign(ix - posX, eps);

        // pos lies on this edge, so both extents collapse onto the crossing and the edge adds no
        // winding.
        if (ixSign == 0)
        {
            startX = ix;
            endX = ix;
            return 0;
        }
        else if (ixSign < 0)
        {
            // Keeps the largest crossing below posX, which is the one nearest behind pos.
            if (ix > startX) startX = ix; // expand restricted range
        }
        else if (ix < endX) endX = ix; // expand restricted range

        // Increase quadrant winding number depending on the orientation of the edge.
        int qnum = 2;
        // An edge with one end on the line counts half, so the two edges sharing that vertex add
        // up to one full crossing of 2, or cancel if the outline only touches the line there.
        if (endSign == 0 || startSign == 0) qnum = 1;
        if (ixSign > 0)
        {
            if (edgeEndY > edgeStartY) return qnum;
            return -qnum;
        }
        return 0;
    }

    // Find the sub segment of the line through pos along dir that is within the polygon, including
    // considering the cutouts caused by the polygon's holes. Returns whether pos is inside the polygon.
    public static bool GetExtentsInPolygon(out Vector2 startPt, out Vector2 endPt, Vector2 pos, Vector2 dir,
        Vector2[] poly, List<Vector2[]> holes = null, float eps = mmEps)
    {
        startPt = Vector2.zero;
        endPt = Vector2.zero;
        if (poly == null || poly.Length < 3) return false;

        // use the normal to the dir
        Vector2 norm = CounterClock90(dir);

        // store cross (side) and forward (for/aft) projections
        float posF = Vector2.Dot(pos, dir);
        float posC = Vector2.Dot(pos, norm);
        int i, prevIdx;

        int crossings = 0;
        prevIdx = poly.Length - 1;

        // Poly points are defined in co-ordinates relative to the plane's centre.
        Vector2 next = poly[prevIdx];
        float nextF = Vector2.Dot(next, dir);
        float nextC = Vector2.Dot(next, norm);
        float prevF, prevC;
        float minSideProj = float.MinValue;
        float maxSideProj = float.MaxValue;

        for (i = 0; i < poly.Length; i++)
        {
            prevF = nextF;
            prevC = nextC;
            Vector2 cur = poly[i];
            nextF = Vector2.Dot(cur, dir);
            nextC = Vector2.Dot(cur, norm);
            // posF is passed as GetWinding's X and posC as its Y, so GetWinding's horizontal test
            // line is the line along dir.
            crossings += GetWinding(ref minSideProj, ref maxSideProj, posF, posC, prevF, nextF, prevC, nextC, eps);
            prevIdx = i;
        }

        // Include the holes' windings.
        if (holes != null)
        {
            // Hole edges feed the same winding sum and extents, so a hole between pos and the
            // outline shortens the segment. Inside a hole the crossings cancel only when the hole
            // winds opposite to the outline.
            for (int j = 0; j < holes.Count; j++)
            {
                Vector2[] hole = holes[j];
                if (hole.Length >= 3)
                {
                    prevIdx = hole.Length - 1;

                    // Poly points are defined in co-ordinates relative to the plane's centre.
                    Vector2 holeNext = hole[prevIdx];
                    nextF = Vector2.Dot(holeNext, dir);
                    nextC = Vector2.Dot(holeNext, norm);

                    for (i = 0; i < hole.Length; i++)
                    {
                        prevF = nextF;
                        prevC = nextC;
                        Vector2 cur = hole[i];
                        nextF = Vector2.Dot(cur, dir);
                        nextC = Vector2.Dot(cur, norm);
                        crossings += GetWinding(ref minSideProj, ref maxSideProj, posF, posC, prevF, nextF, prevC, nextC, eps);
                        prevIdx = i;
                    }
                }
            }
        }

        // Outside the polygon, a side with no crossing copies the side that has one. With no
        // crossing at all, both sides fall back to posF, so neither extent is left at
        // float.MinValue or float.MaxValue.
        if (crossings == 0)
        {
            // Pos is outside polygon, so set extents to pos.
            if (minSideProj == float.MinValue)
            {
                if (maxSideProj == float.MaxValue) minSideProj = maxSideProj = posF;
                else minSideProj = maxSideProj;
            }
            else if (maxSideProj == float.MaxValue) maxSideProj = minSideProj;
        }

        // translate back into the caller's co-ordinate system.
        startPt = minSideProj * dir + posC * norm;
        endPt = maxSideProj * dir + posC * norm;

        // Pos inside of polygon?
        return (crossings != 0);
    }

    // Find the point along the line that is nearest to the given point.
    public static Vector2 ClosestPointOnLine(Vector2 start, Vector2 end, Vector2 pt)
    {
        // Clamped to the segment. Example: from (0,0) to (4,0), point (1,3) gives (1,0) and point
        // (6,1) gives the end.
        Vector2 vec = end - start;
        float len = vec.magnitude;
        vec /= len; // normalize

        float fwdProj = Vector2.Dot(pt - start, vec);
        if (fwdProj <= 0) return start;
        if (fwdProj >= len) return end;

        return start + fwdProj * vec; // on line, starting from line start, projected along line
    }

    // Find the point on the polygon that is nearest to the given point.
    public static Vector2 ClosestPtOnPolygon(Vector2 pt, ref Vector2[] poly)
    {
        // for each edge, find closest point on the line and keep the one with the least sqr distance
        Vector2 cur;
        Vector2 closest = Vector2.zero;
        float curSqr;
        float closestSqr = float.MaxValue;
        // Starting at the last index includes the closing edge. An empty polygon returns zero.
        int prevIdx = poly.Length - 1;

        for (int i = 0; i < poly.Length; i++)
        {
            cur = ClosestPointOnLine(poly[prevIdx], poly[i], pt);
            curSqr = (cur - pt).sqrMagnitude;
            if (curSqr < closestSqr)
            {
                closestSqr = curSqr;
                closest = cur;
            }
            prevIdx = i;
        }

        return closest;
    }

    public static bool IsEntirelyBehind(ref Vector2[] poly, Vector2 pt, Vector2 norm)
    {
        if (poly == null || poly.Length == 0) return false;

        // A vertex less than mmEps in front of the wall along norm still counts as behind. Null or
        // empty input gives false.
        float pointOnWall = Vector2.Dot(pt, norm) + mmEps;

        // Every point must be behind the wall by more than 1mm.
        for (int i = 0; i < poly.Length; i++)
        {
            if (Vector2.Dot(poly[i], norm) >= pointOnWall) return false;
        }

        return true;
    }

    /// <summary>
    /// Ties keep the lower index. Null or empty input gives -1.
    /// </summary>
    public static int GetMaxPolygonPtIndex(ref Vector2[] poly, Vector2 dir)
    {
        if (poly == null || poly.Length == 0) return -1;

        // find the vertex furthest along dir
        float curDot;
        float maxDot = Vector2.Dot(poly[0], dir);
        int idxOfPolyMax = 0;

        for (int i = 1; i < poly.Length; i++)
        {
            curDot = Vector2.Dot(poly[i], dir);
            if (curDot > maxDot)
            {
                maxDot = curDot;
                idxOfPolyMax = i;
            }
        }

        return idxOfPolyMax;
    }

    public static Vector2 GetMaxPolygonPt(ref Vector2[] poly, Vector2 dir)
    {
        int idxOfPolyMax = GetMaxPolygonPtIndex(ref poly, dir);
        if (idxOfPolyMax < 0) return Vector2.zero;
        return poly[idxOfPolyMax];
    }

    // Find the pair of points that are the closest between the two given polygons.
    public static void FindClosestPoints(ref Vector2[] poly1, ref Vector2[] poly2, 
        out Vector2 pt1, out Vector2 pt2)
    {
        Vector2 pt, pt2d1, pt2d2;
        pt1 = Vector2.zero;
        pt2 = Vector2.zero;
        bool followp1 = false;  // is the closest point pair's edge point on polygon 1?
        float curSqr;
        float closestSqr = float.MaxValue;
        int p1closeidx = -1;
        int p2closeidx = -1;

        // Compares every vertex of each polygon with every edge of the other, O(n·m). Because the
        // test is strict, the first pair found wins a tie. followp1 records which polygon supplied
        // the edge point.
        for (int p1idx = 0; p1idx < poly1.Length; p1idx++)
        {
            pt2d1 = poly1[p1idx];
            for (int p2idx = 0; p2idx < poly2.Length; p2idx++)
            {
                // Find point on polygon p2 closest to a vertex in p1?
                pt2d2 = poly2[p2idx];
                pt = ClosestPointOnLine(pt2d2, poly2[IncMod(p2idx, poly2.Length)], pt2d1);
                curSqr = (pt - pt2d1).sqrMagnitude;
                if (curSqr < closestSqr)
                {
                    closestSqr = curSqr;
                    followp1 = false;
                    p1closeidx = p1idx;
                    p2closeidx = p2idx;
                    pt1 = pt2d1;
                    pt2 = pt;
                }

                // Find point on polygon p1 closest to a vertex in p2?
                pt = ClosestPointOnLine(pt2d1, poly1[IncMod(p1idx, poly1.Length)], pt2d2);
                curSqr = (pt - pt2d2).sqrMagnitude;
                if (curSqr < closestSqr)
                {
                    closestSqr = curSqr;
                    followp1 = true;
                    p1closeidx = p1idx;
                    p2closeidx = p2idx;
                    pt1 = pt;
                    pt2 = pt2d2;
                }
            }
        }

        // An empty polygon leaves both points at zero.
        if (p1closeidx < 0 || p2closeidx < 0) return;

        // Centre the contact points when the closest edges are parallel, so that the contact points
        // sit at the middle of the overlap of the two edges.
        Vector2 orig1 = pt1;
        Vector2 orig2 = pt2;

        bool centre = false;
        Vector2 next1, next2, edge;

        // The closest point lies on an edge of poly1. Centring is tried when either poly2 edge
        // meeting the vertex is parallel to that edge.
        if (followp1)
        {
            // point on polygon p1 to a vertex in p2
            pt1 = poly1[p1closeidx];
            next1 = poly1[IncMod(p1closeidx, poly1.Length)];
            edge = next1 - pt1;
            next2 = poly2[DecMod(p2closeidx, poly2.Length)];
            if (AlmostParallel(next2 - pt2, edge, mmEps)) centre = true;
            else
            {
                next2 = poly2[IncMod(p2closeidx, poly2.Length)];
                if (AlmostParallel(next2 - pt2, edge, mmEps)) centre = true;
            }
        }
        else
        {
            // point on polygon p2 to a vertex in p1
            pt2 = poly2[p2closeidx];
            next2 = poly2[IncMod(p2closeidx, poly2.Length)];
            edge = next2 - pt2;
            next1 = poly1[DecMod(p1closeidx, poly1.Length)];
            if (AlmostParallel(next1 - pt1, edge, mmEps)) centre = true;
            else
            {
                next1 = poly1[IncMod(p1closeidx, poly1.Length)];
                if (AlmostParallel(next1 - pt1, edge, mmEps)) centre = true;
            }
        }
        Vector2 centrePt1, centrePt2;
        // If the parallel edges do not overlap, FindCentreOfOverlap returns false and the original
        // pair stands.
        if (centre && FindCentreOfOverlap(pt1, next1, pt2, next2, out centrePt1, out centrePt2))
        {
            orig1 = centrePt1;
            orig2 = centrePt2;
        }
        pt1 = orig1;
        pt2 = orig2;
    }

    /// <summary>
    /// Example: edge1 runs from (0,0) to (4,0) and edge2 from (2,1) to (6,1). The overlap spans x
    /// 2..4 with centre 3, giving (3,0) and (3,1). With no overlap it returns false but still sets
    /// the facing end points.
    /// </summary>
    public static bool FindCentreOfOverlap(Vector2 startPt1, Vector2 endPt1, Vector2 startPt2, Vector2 endPt2,
        out Vector2 centralPt1, out Vector2 centralPt2)
    {
        centralPt1 = startPt1;
        centralPt2 = startPt2;
        Vector2 dir = endPt1 - startPt1;  // must be parallel edges
        if (!AlmostParallel(endPt2 - startPt2, dir, mmEps)) return false;
        dir.Normalize();
        float start1Proj = Vector2.Dot(startPt1, dir);
        float end1Proj = Vector2.Dot(endPt1, dir);
        float start2Proj = Vector2.Dot(startPt2, dir);
        float end2Proj = Vector2.Dot(endPt2, dir);

        // Order each edge's points along the dir axis
        if (end1Proj < start1Proj)
        {
            Swap<float>(ref start1Proj, ref end1Proj);
            Swap<Vector2>(ref startPt1, ref endPt1);
        }
        if (end2Proj < start2Proj)
        {
            Swap<float>(ref start2Proj, ref end2Proj);
            Swap<Vector2>(ref startPt2, ref endPt2);
        }

        // edges don't overlap
        if (start1Proj > end2Proj || start2Proj > end1Proj)
        {
            if (start1Proj > end2Proj)
            {
                // edge2 is before edge1
                centralPt1 = startPt1;
                centralPt2 = endPt2;
            }
            else
            {
                // edge1 is before edge2
                centralPt1 = endPt1;
                centralPt2 = startPt2;
            }
            return false;
        }

        if (start2Proj > start1Proj) start1Proj = start2Proj;
        if (end2Proj < end1Proj) end1Proj = end2Proj;

        // Determine center of overlap as a 1d scalar
        float centreProj = (start1Proj + end1Proj) / 2;

        // convert 1d into a 2d point using the point on the line as the offset
        centralPt1 = startPt1 + (centreProj - Vector2.Dot(startPt1, dir)) * dir;
        centralPt2 = startPt2 + (centreProj - Vector2.Dot(startPt2, dir)) * dir;
        return true;
    }

    // Average of the polygon's points.
    public static Vector2 GetCentre(ref Vector2[] polygon)
    {
        // Plain vertex average, not the area centroid. An empty array gives NaN from 0/0.
        Vector2 centroid = Vector2.zero;

        for (int i = 0; i < polygon.Length; i++)
        {
            centroid += polygon[i];
        }

        return centroid / polygon.Length;
    }
    
    public static Vector3 GetCentre(ref Vector3[] polygon)
    {
        Vector3 centroid = Vector3.zero;

        for (int i = 0; i < polygon.Length; i++)
        {
            centroid += polygon[i];
        }

        return centroid / polygon.Length;
    }
    
    /// <summary>
    /// Fan-triangulates from pts[0] and weights each triangle's centre by its signed area. This
    /// handles either winding and non-convex simple outlines. The doubled cross cancels in the
    /// ratio. Example: for the unit square, two triangles of weight 1 centred at (2/3,1/3) and
    /// (1/3,2/3) give (0.5,0.5).
    /// </summary>
    public static Vector2 GetCentreOfMass(Vector2[] pts)
    {
        Vector2 centre = Vector2.zero;
        Vector2 triCentre;
        Vector2 edge1, edge2;
        float triArea;
        float totalArea = 0;

        for (int i = 2; i < pts.Length; i++)
        {
            triCentre = (pts[0] + pts[i - 1] + pts[i]) / 3;
            edge1 = pts[i - 1] - pts[0];
            edge2 = pts[i] - pts[0];
            triArea = Cross(edge1, edge2);
            centre += (triCentre * triArea);
            totalArea += triArea;
        }
        return centre / totalArea;
    }

    public static Vector3 GetCentreOfMass(List<Vector3> pts, Vector3 norm = default(Vector3))
    {
        // default(Vector3) is zero, so an omitted normal means areas are measured about
        // Vector3.up.
        if (norm == default(Vector3)) norm = Vector3.up;
        Vector3 centre = Vector3.zero;
        Vector3 triCentre;
        Vector3 edge1, edge2;
        float triArea;
        float totalArea = 0;

        for (int i = 2; i < pts.Count; i++)
        {
            triCentre = (pts[0] + pts[i - 1] + pts[i]) / 3;
            edge1 = pts[i - 1] - pts[0];
            edge2 = pts[i] - pts[0];
            triArea = Vector3.Dot(Vector3.Cross(edge1, edge2), norm);
            centre += (triCentre * triArea);
            totalArea += triArea;
        }
        return centre / totalArea;
    }

    /// <summary>
    /// Every turn must have the same strict sign. Fewer than 4 points always count as convex.
    /// Collinear consecutive edges or a repeated point give a zero cross and return false.
    /// </summary>
    public static bool IsConvex(Vector2[] pts)
    {
        if (pts.Length < 4) return true;

        Vector2 edge, edge2;
        float cross;
        float crossPrev = 0;

        int prev = pts.Length - 1;
        // The initial edge arrives at the last vertex, so the first iteration measures the turn at
        // that vertex.
        edge = pts[prev] - pts[prev - 1];
        for (int i = 0; i < pts.Length; i++)
        {
            edge2 = edge;
            edge = pts[i] - pts[prev];
            cross = Cross(edge2, edge);
            // The first turn has nothing to compare with.
            if (i > 0 && cross * crossPrev <= 0) return false;
            crossPrev = cross;
            prev = i;
        }
        return true;
    }

    public static bool IsConvex(List<Vector3> pts)
    {
        if (pts.Count < 4) return true;

        Vector3 edge, edge2;
        Vector3 cross;
        Vector3 crossPrev = Vector3.zero;

        int prev = pts.Count - 1;
        edge = pts[prev] - pts[prev - 1];
        for (int i = 0; i < pts.Count; i++)
        {
            edge2 = edge;
            edge = pts[i] - pts[prev];
            cross = Vector3.Cross(edge2, edge);
            if (i > 0 && Vector3.Dot(cross, crossPrev) <= 0) return false;
            crossPrev = cross;
            prev = i;
        }
        return true;
    }

    /// <summary>
    /// Points on an axis go to a fixed quadrant: the +x axis gives 3, the +y axis gives 1, and the
    /// zero vector gives 2.
    /// </summary>
    public static int GetQuadrant(Vector2 vec)
    {
        if (vec.x > 0)
        {
            if (vec.y > 0) return 0;
            return 3;
        }
        if (vec.y > 0) return 1;
        return 2; // vec.x <= 0 and vec.y <= 0
    }

    // This method allows for checking winding across quadrants. It does not check for winding
    // across more than 2 quadrants, but the method is called for each vector in the polygon,
    // so two quadrants is sufficient to show a step of winding and winding can be detected
    // by checking for a total of 4.
    public static int GetQuadrantOffset(Vector2 vec, ref Vector2 prevVec, ref int quadrant, float eps)
    {
        bool xMore, prevXMore;
        int quad, dif;
        int winding = 0;
        int oldQuadrant = quadrant;
        quadrant = GetQuadrant(vec);
        if (quadrant != oldQuadrant)
        {
            // Adding a multiple of 4 keeps the left side non-negative, so dif is always in 0..3.
            // For example, going from quadrant 3 to quadrant 0 gives dif 1, a quarter turn
            // anticlockwise.
            dif = (quadrant - oldQuadrant + 0xAFADC) % 4;
            // A step of two quadrants has no direction of its own. The branches below settle it
            // from the axis crossed and the slopes.
            if (dif == 1)
            {
                // cross forward/aft plane
                winding = 1;
            }
            else if (dif == 3)
            {
                winding = -1;
            }
            else if (AlmostEqual(vec, -prevVec, eps))
            {
                // U-turn
                winding = -2;
            }
            else
            {
                // diagonal line crosses two axes, so one of such axis but not the other
                xMore = Mathf.Abs(vec.x) > Mathf.Abs(vec.y);
                prevXMore = Mathf.Abs(prevVec.x) > Mathf.Abs(prevVec.y);
                if (xMore != prevXMore)
                {
                    if (xMore == IsEven(quadrant))
                    {
                        // crossing the forward/aft axis but didn't cross cross axis
                        winding = 2;
                    }
                    else
                    {
                        // crossing the cross/side axis but didn't cross forward/aft
                        winding = -2;
                    }
                }
                else if ((xMore && vec.y / vec.x < prevVec.y / prevVec.x) || 
                    (!xMore && vec.x / vec.y > prevVec.x / prevVec.y))
                {
                    winding = 2;
                }
                else
                {
                    winding = -2;
                }
            }
        }
        prevVec = vec;

        return winding;
    }

    // Checks winding around normal.
    public static int GetPolygonWindingNumber(Vector3[] poly, Vector3 norm, float eps = mmEps)
    {
        if (poly.Length < 3) return 0;
        Vector3 curVec;
        Vector2 vec;
        vec = new Vector2();
        int i;
        int unIdx, idxx, idxy;
        // Projects onto the two axes that follow the normal's major axis, which avoids the
        // flattest projection.
        unIdx = GetMajorAxis(norm);
        idxx = IncMod3(unIdx);
        idxy = IncMod3(idxx);
        // prevVec starts as the closing edge, so the first step measures the turn at poly[0].
        curVec = poly[0] - poly[poly.Length - 1];
        Vector2 prevVec = new Vector2(curVec[idxx], curVec[idxy]);
        int quadrant = GetQuadrant(prevVec);
        int winding = 0;
        for (i = 0; i < poly.Length; i++)
        {
            curVec = poly[IncMod(i, poly.Length)] - poly[i];
            vec[0] = curVec[idxx];
            vec[1] = curVec[idxy];
            winding += GetQuadrantOffset(vec, ref prevVec, ref quadrant, eps);
        }
        // Integer division truncates toward zero; for example, a total of 7 gives 1.
        return winding / 4; // four quadrants in a revolution, and four windings per revolution
    }

    // Turn the transform about the Y axis so that it faces against the horizontal normal.
    public static void FaceHorizontalNormal(Transform transform, Vector3 norm)
    {
        // Only Y rotation is needed.
        Vector3 ea = transform.eulerAngles;
        // Sets the yaw so local +z points along -norm; for example, norm (0,0,1) gives ±180°. The
        // x and z angles are kept.
        ea.y = RadToDeg(Mathf.Atan2(-norm.x, -norm.z));
        transform.eulerAngles = ea;
    }

    // Return true if snapped.
    public static bool SnapToMultiple(ref float val, float snap, float eps = mmEps)
    {
        // Capping eps at half a step keeps the two tests from overlapping. Example: snap 0.5 and
        // eps 0.01 turn -1.004 into -1.0 and return true, while 1.2 is left unchanged and returns
        // false.
        if (eps > snap / 2) eps = snap / 2;
        bool snapped = false;
        float tval = val;
        // Works on the magnitude because C# % keeps the dividend's sign, so negatives snap
        // symmetrically.
        if (tval < 0) tval = -tval;
        float rem = tval % snap;

        if (rem <= eps)
        {
            tval -= rem;
            snapped = true;
        }
        else if (rem >= snap - eps)
        {
            tval += snap - rem;
            snapped = true;
        }
        if (val < 0) tval = -tval;
        val = tval;
        return snapped;
    }

    // Snap a value to zero if within eps.
    public static float SnapToZero(float val, float eps = mmEps)
    {
        if (AlmostZero(val, eps)) return 0;
        return val;
    }

    public static bool AlmostZero(float a, float eps = mmEps)
    {
        return a >= -eps && a <= eps;
    }

    public static bool AlmostZero(Vector3 a, float eps = mmEps)
    {
        return AlmostZero(a.x, eps) && AlmostZero(a.y, eps) && AlmostZero(a.z, eps);
    }

    public static bool AlmostUnit(Vector3 a, float eps = mmEps)
    {
        return AlmostEqual(a.magnitude, 1, eps);
    }

    public static bool AlmostEqual(this float a, float b, float eps = mmEps)
    {
        return a >= b - eps && a <= b + eps;
    }

    public static bool AlmostEqual(this Vector2 a, Vector2 b, float eps = mmEps)
    {
        return AlmostEqual(a.x, b.x, eps) && AlmostEqual(a.y, b.y, eps);
    }

    public static bool AlmostEqual(this Vector3 a, Vector3 b, float eps = mmEps)
    {
        return AlmostEqual(a.x, b.x, eps) && AlmostEqual(a.y, b.y, eps) && AlmostEqual(a.z, b.z, eps);
    }

    public static bool AlmostEqualXZ(Vector3 a, Vector3 b, float eps = mmEps)
    {
        return AlmostEqual(a.x, b.x, eps) && AlmostEqual(a.z, b.z, eps);
    }

    public static bool AlmostPerp(Vector2 a, Vector2 b, float eps = mmEps)
    {
        return AlmostParallel(a, Clock90(b), eps);
    }

    public static bool AlmostPerpXZ(Vector3 a, Vector3 b, float eps = mmEps)
    {
        return AlmostPerp(To2D(a), To2D(b), eps);
    }

    /// <summary>
    /// ratio scales b onto a through b's largest component. Example: a (2,4) and b (1,2) give ratio
    /// 2 and a match. Opposite directions also match. A b that is almost zero matches anything. eps
    /// is an absolute per-component tolerance, so longer vectors allow smaller angles.
    /// </summary>
    public static bool AlmostParallel(Vector2 a, Vector2 b, float eps = mmEps)
    {
        int i = GetMajorAxis(b);
        if (AlmostZero(b[i], eps)) return true;
        float ratio = a[i] / b[i];
        return AlmostEqual(a.x, b.x * ratio, eps) && AlmostEqual(a.y, b.y * ratio, eps);
    }

    public static bool AlmostParallel(Vector3 a, Vector3 b, float eps = mmEps)
    {
        int i = GetMajorAxis(b);
        if (AlmostZero(b[i], eps)) return true;
        float ratio = a[i] / b[i];
        return AlmostEqual(a.x, b.x * ratio, eps) && AlmostEqual(a.y, b.y * ratio, eps) && AlmostEqual(a.z, b.z * ratio, eps);
    }

    public static bool AlmostColinear(Vector3 a, Vector3 b, Vector3 c, float eps = mmEps)
    {
        return AlmostParallel(b - a, c - a, eps);
    }

    /// <summary>
    /// Takes the first triangle of the fan from points[0] that is not collinear as the reference.
    /// Every later triangle that is not collinear must have a normal parallel to it, in either
    /// direction. Fewer than 3 points, or all collinear, gives true.
    /// </summary>
    public static bool AlmostCoplanar(ref Vector3[] points)
    {
        Vector3 prevCross = Vector3.zero;
        int i = 2;
        for (; i < points.Length; i++)
        {
            if (!AlmostColinear(points[0], points[i - 1], points[i], mmEps))
            {
                prevCross = Vector3.Cross(points[i - 1] - points[0], points[i] - points[0]);
                break;
            }
        }
        // Steps past the reference triangle's index so it is not compared with itself.
        i++;
        for (; i < points.Length; i++)
        {
            if (!AlmostColinear(points[0], points[i - 1], points[i], mmEps) &&
                !AlmostParallel(Vector3.Cross(points[i - 1] - points[0], points[i] - points[0]), prevCross, mmEps)
                ) return false;
        }
        return true;
    }

    // Find a perpendicular to the vector, preferring the y-axis so that the returned value
    // is as horizontal as possible.
    public static Vector3 GetPerpVec3D(Vector3 vec)
    {
        // Crossing with the axis of the smallest component gives the largest perpendicular.
        // Example: vec (1,0,0) crossed with Y gives (0,0,1).
        int ax = GetMinorAxis(vec);
        if (AlmostZero(vec.y, mmEps))
        {
            ax = 1; // force Y axis to avoid NAN's through division by zero.
            vec.y = 0; // be consistent in case y is near zero, but not zero.
        }
        Vector3 perp = Vector3.zero;
        perp[ax] = 1;
        perp = Vector3.Cross(vec, perp);
        perp.Normalize();
        return perp;
    }

    // Rotate the vector 90 degrees clockwise.
    public static Vector2 Clock90(Vector2 vec)
    {
        return new Vector2(vec.y, -vec.x);
    }

    public static Vector3 Clock90(Vector3 vec)
    {
        // Drops y. Example: forward (0,0,1) becomes right (1,0,0).
        return new Vector3(vec.z, 0, -vec.x);
    }

    public static Vector2 CounterClock90(this Vector2 vec)
    {
        return new Vector2(-vec.y, vec.x);
    }

    public static Vector3 CounterClock90(this Vector3 vec)
    {
        return new Vector3(-vec.z, 0, vec.x);
    }

    public static Vector3 RotateX90(Vector3 vec)
    {
        // Example: (0,0,1) becomes (0,-1,0), and InverseRotateX90 maps it back.
        return new Vector3(vec.x, -vec.z, vec.y);
    }

    public static Vector3 InverseRotateX90(Vector3 vec)
    {
        return new Vector3(vec.x, vec.z, -vec.y);
    }

    // This is useful for calculating the lateral distance from a line along dir, e.g. for collision detection.
    public static float DotNorm(Vector3 vec, Vector3 dir)
    {
        // Positive on the CounterClock90 side and ignores y. The result is a distance only when
        // dir is horizontal and unit length.
        Vector3 norm = CounterClock90(dir);
        return Vector3.Dot(vec, norm);
    }

    // pt argument should be start of a ray. Dir should be normalized, if it isn't, then norm won't be either.
    public static Vector3 LineEqnFromRayXZ(Vector3 pt, Vector3 dir)
    {
        Vector3 line;
        line.x = -dir.z;
        line.y = dir.x;
        // Gives a·x + b·z + c = 0 through pt. Example: pt (1,0,2) with dir (1,0,0) gives (0,1,-2),
        // which is z = 2.
        line.z = -(pt.x * line.x + pt.z * line.y);
        return line;
    }

    public static Vector3 LineEqnFromRay(Vector2 pt, Vector2 dir)
    {
        Vector3 line;
        line.x = -dir.y;
        line.y = dir.x;
        line.z = -(pt.x * line.x + pt.y * line.y);
        return line;
    }

    public static Vector4 CalcPlaneEqn(Vector3 pt, Vector3 norm)
    {
        // w makes ApplyPlaneEqn(pt) zero. Its results are true distances only when norm has unit
        // length.
        return new Vector4(norm.x, norm.y, norm.z, -Vector3.Dot(pt, norm));
    }

    // signed distance of pt from the plane (a, b, c, d): ax + by + cz + d
    public static float ApplyPlaneEqn(Vector3 pt, Vector4 plane)
    {
        return plane.x * pt.x + plane.y * pt.y + plane.z * pt.z + plane.w;
    }

    // the y of the plane above/below (x, z); 0 for a vertical plane
    public static float FindHeightOfPlaneXZ(float x, float z, Vector4 plane)
    {
        if (AlmostZero(plane.y, 1e-6f)) return 0;
        return -(plane.x * x + plane.z * z + plane.w) / plane.y;
    }

    // index of the largest (absolute) coordinate
    public static int GetMajorAxis(Vector3 vec)
    {
        float x = Mathf.Abs(vec.x), y = Mathf.Abs(vec.y), z = Mathf.Abs(vec.z);
        // Ties go to the lower axis. The result indexes vector components, as in AlmostParallel.
        if (x >= y && x >= z) return X_AXIS;
        return y >= z ? Y_AXIS : Z_AXIS;
    }

    public static int GetMajorAxis(Vector2 vec)
    {
        return Mathf.Abs(vec.x) >= Mathf.Abs(vec.y) ? X_AXIS : Y_AXIS;
    }

    // index of the smallest (absolute) coordinate
    public static int GetMinorAxis(Vector3 vec)
    {
        float x = Mathf.Abs(vec.x), y = Mathf.Abs(vec.y), z = Mathf.Abs(vec.z);
        if (x <= y && x <= z) return X_AXIS;
        return y <= z ? Y_AXIS : Z_AXIS;
    }

    // z of the 3D cross product: positive when b turns anticlockwise from a
    public static float Cross(this Vector2 a, Vector2 b)
    {
        return a.x * b.y - a.y * b.x;
    }

    // true if turning from fromVec to toVec is clockwise (seen from above, as Clock90)
    public static bool IsClockwise(Vector2 fromVec, Vector2 toVec)
    {
        return Cross(fromVec, toVec) < 0;
    }

    public static bool IsClockwiseXZ(Vector3 fromVec, Vector3 toVec)
    {
        return IsClockwise(To2D(fromVec), To2D(toVec));
    }

    // true if dir lies within the angle swept clockwise from 'from' to 'to' (XZ)
    public static bool IsDirectionBetween(Vector3 dir, Vector3 from, Vector3 to)
    {
        float whole = Angle(from, to, true);
        float part = Angle(from, dir, true);
        return part <= whole + mmEps;
    }

    // squared gradient (rise over horizontal run) of a vector
    public static float SqrGradient(Vector3 vec)
    {
        float run = vec.x * vec.x + vec.z * vec.z;
        // A vertical or zero vector gives float.MaxValue. Example: (3,4,0) gives 16/9.
        if (run <= 0) return float.MaxValue;
        return vec.y * vec.y / run;
    }

    // unit normal of a triangle, facing the side from which it is seen clockwise
    public static Vector3 CalcNormal(Vector3 pt1, Vector3 pt2, Vector3 pt3)
    {
        return Vector3.Cross(pt2 - pt1, pt3 - pt1).normalized;
    }

    // unit normal of a polygon (Newell's method)
    public static Vector3 CalcNormal(LinkedList<PolygonPt> poly)
    {
        Vector3 norm = Vector3.zero;
        // Sums crosses of consecutive positions, wrapping to First. For a closed polygon this does
        // not depend on the origin. An empty list gives zero.
        for (LinkedListNode<PolygonPt> node = poly.First; node != null; node = node.Next)
        {
            Vector3 next = (node.Next ?? poly.First).Value.pt;
            norm += Vector3.Cross(node.Value.pt, next);
        }
        return norm.normalized;
    }

    // area vector of a polygon: its length is the area, its direction the normal (y > 0 when clockwise from above)
    public static Vector3 GetDirectedArea(this Vector3[] pts)
    {
        Vector3 area = Vector3.zero;
        int n = pts.Length;
        for (int i = 0; i < n; i++)
        {
            area += Vector3.Cross(pts[i], pts[(i + 1) % n]);
        }
        return area / 2;
    }

    // area of a 2D (XZ) polygon, positive when clockwise, as GetDirectedArea().y
    public static float GetSignedArea(Vector2[] pts)
    {
        float area = 0;
        int n = pts.Length;
        for (int i = 0; i < n; i++)
        {
            // Negating the anticlockwise-positive Cross makes clockwise positive. Example: (0,0),
            // (0,1), (1,1), (1,0) gives 1.
            area -= Cross(pts[i], pts[(i + 1) % n]);
        }
        return area / 2;
    }

    // barycentric coordinates of pt relative to the triangle tri
    public static Vector3 GetTriCoords(Vector3 pt, Vector3[] tri)
    {
        Vector3 v0 = tri[1] - tri[0], v1 = tri[2] - tri[0], v2 = pt - tri[0];
        float d00 = Vector3.Dot(v0, v0), d01 = Vector3.Dot(v0, v1), d11 = Vector3.Dot(v1, v1);
        float d20 = Vector3.Dot(v2, v0), d21 = Vector3.Dot(v2, v1);
        float denom = d00 * d11 - d01 * d01;
        // A degenerate triangle puts all the weight on tri[0]. The coordinates always sum to 1,
        // and a point outside gets a negative coordinate.
        if (denom == 0) return new Vector3(1, 0, 0);
        float v = (d11 * d20 - d01 * d21) / denom;
        float w = (d00 * d21 - d01 * d20) / denom;
        return new Vector3(1 - v - w, v, w);
    }

    public static Vector3 FromTriCoords(Vector3 coords, Vector3[] vals)
    {
        return coords.x * vals[0] + coords.y * vals[1] + coords.z * vals[2];
    }

    public static Vector2 FromTriCoords(Vector3 coords, Vector2[] vals)
    {
        return coords.x * vals[0] + coords.y * vals[1] + coords.z * vals[2];
    }

    public static Color FromTriCoords(Vector3 coords, Color[] vals)
    {
        return coords.x * vals[0] + coords.y * vals[1] + coords.z * vals[2];
    }

    // true if pos lies within (or on the edge of) the triangle seen from above; y is the triangle's height there
    public static bool IsPtInTriXZ(Vector3 pos, Vector3 a, Vector3 b, Vector3 c, out float y)
    {
        y = 0;
        float det = (b.z - c.z) * (a.x - c.x) + (c.x - b.x) * (a.z - c.z);
        if (AlmostZero(det, 1e-9f)) return false;
        float l1 = ((b.z - c.z) * (pos.x - c.x) + (c.x - b.x) * (pos.z - c.z)) / det;
        float l2 = ((c.z - a.z) * (pos.x - c.x) + (a.x - c.x) * (pos.z - c.z)) / det;
        float l3 = 1 - l1 - l2;
        const float eps = 1e-5f;
        // The tolerance is in barycentric units, so the allowed distance past an edge grows with
        // the triangle. A triangle that is degenerate in XZ never matches.
        if (l1 < -eps || l2 < -eps || l3 < -eps) return false;
        y = l1 * a.y + l2 * b.y + l3 * c.y;
        return true;
    }

    // intersection of two infinite lines in the XZ plane; isect lies on the first (its y too). False if parallel.
    public static bool IsectRaysXZ(out Vector3 isect, Vector3 p1, Vector3 d1, Vector3 p2, Vector3 d2, float eps = mmEps)
    {
        float denom = d1.x * d2.z - d1.z * d2.x;
        float lens = Mathf.Sqrt((d1.x * d1.x + d1.z * d1.z) * (d2.x * d2.x + d2.z * d2.z));
        // Parallel when the sine of the XZ angle is within eps, or when either direction is zero.
        // Example: p1 at the origin, d1 (1,0,0), p2 (3,0,5), d2 (0,0,1) give (3,0,0). t may be
        // negative because these are lines, not rays.
        if (Mathf.Abs(denom) <= eps * lens || lens == 0)
        {
            isect = p1;
            return false;
        }
        float t = ((p2.x - p1.x) * d2.z - (p2.z - p1.z) * d2.x) / denom;
        isect = p1 + d1 * t;
        return true;
    }

    // intersection of two infinite 2D lines; false if parallel
    public static bool IsectRays(out Vector2 isect, Vector2 p1, Vector2 d1, Vector2 p2, Vector2 d2, float eps = mmEps)
    {
        bool ok = IsectRaysXZ(out Vector3 isect3, To3D(p1), To3D(d1), To3D(p2), To3D(d2), eps);
        isect = To2D(isect3);
        return ok;
    }

    // intersection of the segments a1-a2 and b1-b2 in the XZ plane (ends included); isect lies on the first
    public static IsectType IsectLineSegmentsXZ(out Vector3 isect, Vector3 a1, Vector3 a2, Vector3 b1, Vector3 b2, float eps = mmEps)
    {
        Vector3 da = a2 - a1, db = b2 - b1;
        float denom = da.x * db.z - da.z * db.x;
        isect = a1;
        // Parallel segments, even collinear and overlapping ones, give NO.
        if (Mathf.Abs(denom) < 1e-12f) return IsectType.NO;
        float ta = ((b1.x - a1.x) * db.z - (b1.z - a1.z) * db.x) / denom;
        float tb = ((b1.x - a1.x) * da.z - (b1.z - a1.z) * da.x) / denom;
        // Turns the distance eps into a fraction of the segment; for example, length 10 and eps
        // 0.01 give 0.001.
        float epsA = eps / Mathf.Max(Mathf.Sqrt(da.x * da.x + da.z * da.z), 1e-12f);
        float epsB = eps / Mathf.Max(Mathf.Sqrt(db.x * db.x + db.z * db.z), 1e-12f);
        if (ta < -epsA || ta > 1 + epsA || tb < -epsB || tb > 1 + epsB) return IsectType.NO;
        isect = a1 + da * ta;
        return IsectType.YES;
    }

    // true if the segments p1-p2 and q1-q2 cross in the XZ plane
    public static bool DoLineSegmentsIntersect(Vector3 p1, Vector3 p2, Vector3 q1, Vector3 q2)
    {
        return IsectLineSegmentsXZ(out _, p1, p2, q1, q2) != IsectType.NO;
    }

    // intersection of the infinite lines through a1-a2 and b1-b2, or null if they are parallel
    public static Vector2? GetLineIntersectionPoint(Vector2 a1, Vector2 a2, Vector2 b1, Vector2 b2)
    {
        Vector2 isect;
        if (!IsectRays(out isect, a1, a2 - a1, b1, b2 - b1, mmEps)) return null;
        return isect;
    }

    // start of a bounding box: min at +infinity, max at -infinity
    public static void InitMinMax(out Vector3 min, out Vector3 max)
    {
        min = Vector3.one * float.MaxValue;
        // The first StretchBBox then sets both to that point. An empty GetBBox leaves min above
        // max.
        max = Vector3.one * -float.MaxValue;
    }

    public static void InitMinMax(out Vector2 min, out Vector2 max)
    {
        min = Vector2.one * float.MaxValue;
        max = Vector2.one * -float.MaxValue;
    }

    public static void StretchBBox(ref Vector3 min, ref Vector3 max, Vector3 pt)
    {
        min = Vector3.Min(min, pt);
        max = Vector3.Max(max, pt);
    }

    public static void StretchBBox(ref Vector2 min, ref Vector2 max, Vector2 pt)
    {
        min = Vector2.Min(min, pt);
        max = Vector2.Max(max, pt);
    }

    public static void StretchMinMax(ref float min, ref float max, float val)
    {
        if (val < min) min = val;
        if (val > max) max = val;
    }

    public static void GetBBox(out Vector3 min, out Vector3 max, Vector3[] pts)
    {
        InitMinMax(out min, out max);
        for (int i = 0; i < pts.Length; i++) StretchBBox(ref min, ref max, pts[i]);
    }

    public static void GetBBox(out Vector2 min, out Vector2 max, Vector2[] pts)
    {
        InitMinMax(out min, out max);
        for (int i = 0; i < pts.Length; i++) StretchBBox(ref min, ref max, pts[i]);
    }

    public static bool BBoxesOverlap(Vector2 min1, Vector2 max1, Vector2 min2, Vector2 max2)
    {
        // Inclusive, so touching boxes overlap.
        return min1.x <= max2.x && min2.x <= max1.x && min1.y <= max2.y && min2.y <= max1.y;
    }

    public static bool PtInBBox(Vector2 pt, Vector2 min, Vector2 max, float eps = mmEps)
    {
        return pt.x >= min.x - eps && pt.x <= max.x + eps && pt.y >= min.y - eps && pt.y <= max.y + eps;
    }

    // the outline point furthest along dir
    public static Vector2 FindExtremePt(ref Vector2[] outline, Vector2 dir)
    {
        return GetMaxPolygonPt(ref outline, dir);
    }

    // the two outline points furthest along dir: the first one returned, the next furthest in other
    public static Vector2 FindExtremePts(ref Vector2[] outline, Vector2 dir, out Vector2 other)
    {
        // Ties keep the earlier point. A one-point outline returns that point twice.
        int best = GetMaxPolygonPtIndex(ref outline, dir);
        int second = -1;
        for (int i = 0; i < outline.Length; i++)
        {
            if (i == best) continue;
            if (second < 0 || Vector2.Dot(outline[i], dir) > Vector2.Dot(outline[second], dir)) second = i;
        }
        other = second < 0 ? outline[best] : outline[second];
        return outline[best];
    }

    // true if the two polygons overlap by more than eps (edges cross, or one lies inside the other)
    public static bool PolygonsIntersect(Vector2[] poly1, Vector2[] poly2, float eps)
    {
        if (poly1.Length < 3 || poly2.Length < 3) return false;
        for (int i = 0; i < poly1.Length; i++)
        {
            Vector2 a1 = poly1[i], a2 = poly1[(i + 1) % poly1.Length];
            for (int j = 0; j < poly2.Length; j++)
            {
                Vector2 b1 = poly2[j], b2 = poly2[(j + 1) % poly2.Length];
                Vector2 da = a2 - a1, db = b2 - b1;
                float denom = Cross(da, db);
                if (Mathf.Abs(denom) < 1e-12f) continue;
                float ta = Cross(b1 - a1, db) / denom;
                float tb = Cross(b1 - a1, da) / denom;
                float epsA = eps / Mathf.Max(da.magnitude, 1e-12f);
                float epsB = eps / Mathf.Max(db.magnitude, 1e-12f);
                // Only proper crossings count. Meeting within eps of an end and parallel edges are
                // skipped.
                if (ta > epsA && ta < 1 - epsA && tb > epsB && tb < 1 - epsB) return true;
            }
        }
        for (int i = 0; i < poly1.Length; i++)
        {
            // Catches one polygon lying inside the other. A vertex on an edge is TOUCHING, not IN,
            // so polygons that only touch do not intersect.
            if (PtInPolygon(poly1[i], poly2, eps) == InOutEnum.IN) return true;
        }
        for (int i = 0; i < poly2.Length; i++)
        {
            if (PtInPolygon(poly2[i], poly1, eps) == InOutEnum.IN) return true;
        }
        return false;
    }
}
