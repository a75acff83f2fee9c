/*
 * Builds a graph of wall centerlines on the XZ plane, joins edges whose endpoints meet into
 * junction nodes, and works out where the offset side lines of neighbouring walls cross. Start
 * seeds a sample outline of eight edges and two sphere markers. GenerateGraphData then runs three
 * passes in order: junction detection, merging of collinear two-edge junctions (which rebuilds the
 * junctions), and side-joint intersection. Update keeps a cutter line between the two markers, and
 * SliceThrough uses it to split every edge it crosses, bridge the cut points with new edges and
 * regenerate the graph. The nodes and edges lists are the state every pass reads and rewrites.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using static Utils;

public class WallGraph : MonoBehaviour {
    /// <summary>
    /// Distance within which a touching endpoint pair is folded into an existing node; also the
    /// diameter of the marker spheres.
    /// </summary>
    private const float JUNCTION_THRESHOLD = .2f;
    /// <summary>
    /// Rebuilt from scratch by GenerateJunctionData; each node holds the edges that meet there.
    /// </summary>
    private List<NodeLineJunction> nodes = new List<NodeLineJunction>();
    /// <summary>
    /// Holds every edge; splitting and merging replace entries here, and junctions are derived from
    /// this list.
    /// </summary>
    private List<EdgeXZLine> edges = new List<EdgeXZLine>();

    // CutLine
    LineBase edgeCutter; //XZLine

    /// <summary>
    /// Marker transforms whose positions Update copies into edgeCutter each frame.
    /// </summary>
    Transform start;
    Transform end;


    /// <summary>
    /// Sample data: points a to g (pt1 to pt7) form an outline where b and f sit mid-side on x = -1
    /// and x = 1, and e is an inner point wired to c and d.
    /// </summary>
    void Start() {
        edgeCutter = new LineXZ();

        var pt1 = new Vector3(-1, 0, 1);
        var pt2 = new Vector3(-1, 0, 0);
        var pt3 = new Vector3(-1, 0, -1);
        var pt4 = new Vector3(1, 0, -1);
        var pt5 = new Vector3(.25f, 0, .25f);
        var pt6 = new Vector3(1, 0, 0);
        var pt7 = new Vector3(1, 0, 1);

        CreateEdge(pt2, pt1, "ba");
        CreateEdge(pt2, pt3, "bc");
        CreateEdge(pt5, pt3, "ec");
        CreateEdge(pt5, pt4, "ed");
        CreateEdge(pt4, pt3, "dc");
        CreateEdge(pt6, pt4, "fd");
        CreateEdge(pt6, pt7, "fg");
        CreateEdge(pt1, pt7, "ag");
        
        // Unity's primitive sphere has diameter 1, so scaling by JUNCTION_THRESHOLD gives a marker
        // of radius 0.1.
        start = GameObject.CreatePrimitive(PrimitiveType.Sphere).transform;
        start.position = pt2;
        start.localScale = Vector3.one * JUNCTION_THRESHOLD;

        end = GameObject.CreatePrimitive(PrimitiveType.Sphere).transform;
        end.position = pt6;
        end.localScale = Vector3.one * JUNCTION_THRESHOLD;

        // All edges are created before this call, since junctions are derived only from the edges
        // list.
        GenerateGraphData();

        Debug.Log("Total Nodes: " + nodes.Count);
    }

    /// <summary>
    /// The side-joint pass runs after two-edge junctions that IsCollinear accepts are merged away;
    /// LineIntersectionPoint throws on exactly parallel lines.
    /// </summary>
    void GenerateGraphData() {
        GenerateJunctionData();
        ResolveDegenerateJunction();
        FindWallSideJoints();
    }

    /// <summary>
    /// Flat list of crossing points, added two at a time per matched wall pair.
    /// </summary>
    List<Vector3> wallSideJoints = new List<Vector3>();

    /// <summary>
    /// Compares every unordered pair of edges once (j starts at i + 1); for three edges that is
    /// pairs 0-1, 0-2 and 1-2.
    /// </summary>
    void GenerateJunctionData() {
        nodes.Clear();

        int edgeCount = edges.Count;
        for (int i = 0; i < edgeCount; i++) {
            var edge1 = edges[i];
            var line1 = edge1.line;
            var p1StartPt = line1.startPt;
            var p1EndPt = line1.endPt;

            for (int j = i + 1; j < edgeCount; j++) {
                var edge2 = edges[j];
                var line2 = edge2.line;

                var p2StartPt = line2.startPt;
                var p2EndPt = line2.endPt;

                bool isTouch = false;

                // The ?? chain stops at the first endpoint pair within mmEps, so isTouch comes
                // from that call and is true exactly when midPt has a value; if all four fail, the
                // last call leaves it false.
                var midPt = GetJunctionPoint(p1StartPt, p2StartPt, out isTouch)
                    ?? GetJunctionPoint(p1StartPt, p2EndPt, out isTouch)
                    ?? GetJunctionPoint(p1EndPt, p2StartPt, out isTouch)
                    ?? GetJunctionPoint(p1EndPt, p2EndPt, out isTouch);

                if (isTouch) {
                    NodeLineJunction node = null;
                    // Linear search folds a touch point into any node within 0.2, so the pairs
                    // bc/ec, bc/dc and ec/dc, which each touch at c, all land in the node the
                    // first pair created.
                    for (int k = 0; k < nodes.Count; k++) {
                        if (Vector3.Distance(nodes[k].position, midPt.Value) < JUNCTION_THRESHOLD) {
                            node = nodes[k];
                            break;
                        }
                    }

                    if (node == null) {
                        node = new NodeLineJunction();
                        node.position = midPt.Value;
                        nodes.Add(node);
                    }

                    // AddLines is called once per touching pair, so an edge meeting several others
                    // at one node is passed in several times.
                    node.AddLines(edges[i], edges[j]);
                }
            }
        }

    }
    /// <summary>
    /// One cut result: the edge hit and where along it, 0 at its start and 1 at its end.
    /// </summary>
    struct EdgeSplitData {
        public EdgeXZLine edge;
        public float ratio;
    }
    /// <summary>
    /// Intersects the cutter ray with each edge's ray in 2D and keeps hits whose Ratio along both
    /// the cutter and the edge lies in [0, 1], i.e. inside both segments. Uses all edges when none
    /// are passed. Results follow list order, not distance along the cutter.
    /// </summary>
    List<EdgeSplitData> GetCollidingLine(List<EdgeXZLine> edgesToCheck = null) {
        var grabbedInfo = new List<EdgeSplitData>();

        Vector3 lookDir = (edgeCutter.endPt - edgeCutter.startPt).normalized;

        if (edgesToCheck == null) {
            edgesToCheck = this.edges;
        }

        foreach (var shape in edgesToCheck) {
            Vector2 pt;
            if (IsectRays(out pt, Utils.To2D(edgeCutter.startPt), Utils.To2D(lookDir), Utils.To2D(shape.line.startPt), Utils.To2D(shape.GetDirection()), mmEps)) {
                var target3DPos = Utils.To3D(pt);

                float lookRatio = Ratio(target3DPos, edgeCutter.startPt, edgeCutter.endPt);
                float shapeRatio = Ratio(target3DPos, shape.line.startPt, shape.line.endPt);

                if (shapeRatio >= -0 && shapeRatio <= 1 && lookRatio >= 0 && lookRatio <= 1) {
                    EdgeSplitData data;
                    data.edge = shape;
                    data.ratio = shapeRatio;
                    grabbedInfo.Add(data);
                }
            }
        }

        return grabbedInfo;
    }

    /// <summary>
    /// Projects both lines to 2D, intersects them as infinite lines, and lifts the point back to
    /// 3D.
    /// </summary>
    static Vector3 LineIntersectionPoint(LineBase line1, LineBase line2) {
        return Utils.To3D(
            LineIntersectionPoint(
                Utils.To2D(line1.startPt), Utils.To2D(line1.endPt),
                Utils.To2D(line2.startPt), Utils.To2D(line2.endPt)
            )
        );
    }

    /// <summary>
    /// Writes each line as A x + B y = C and solves with Cramer's rule. Example: (0,0)-(1,1) gives
    /// A1=1, B1=-1, C1=0; (0,1)-(1,0) gives A2=-1, B2=-1, C2=-1; delta=-2, so x=(0-1)/-2=0.5 and
    /// y=(-1-0)/-2=0.5.
    /// </summary>
    static Vector2 LineIntersectionPoint(Vector2 ps1, Vector2 pe1, Vector2 ps2, Vector2 pe2) {
        // Get A,B,C of first line - points : ps1 to pe1
        float A1 = pe1.y - ps1.y;
        float B1 = ps1.x - pe1.x;
        float C1 = A1 * ps1.x + B1 * ps1.y;

        // Get A,B,C of second line - points : ps2 to pe2
        float A2 = pe2.y - ps2.y;
        float B2 = ps2.x - pe2.x;
        float C2 = A2 * ps2.x + B2 * ps2.y;

        // Get delta and check if the lines are parallel
        float delta = A1 * B2 - A2 * B1;

        // Only exactly zero is caught; near-parallel lines yield a very distant point.
        if (delta == 0) {
            throw new System.Exception("Lines are parallel");
        }

        // now return the Vector2 intersection point
        return new Vector2(
            (B2 * C1 - B1 * C2) / delta,
            (A1 * C2 - A2 * C1) / delta
        );
    }

    /// <summary>
    /// Wraps one edge and derives the outline of a wall offset TMP_THICKNESS to each side of it;
    /// instances come only from Create.
    /// </summary>
    public class WallLine {
        public EdgeXZLine edge { get; private set; }

        /// <summary>
        /// Reused by every lineSide read, so an array kept from an earlier read is overwritten by
        /// the next.
        /// </summary>
        LineBase[] m_CachedLine = new LineBase[4];

        WallLine() { }

        public static WallLine Create(EdgeXZLine edge) {
            WallLine meta = new WallLine();
            meta.edge = edge;
            return meta;
        }

        #region 
        public const int FIRST = 0; // Line on the same side as Edge
        public const int OPPOSITE = 2; // Line on the opposite side of the Edge
        #endregion

        public const float TMP_THICKNESS = .05f;

        /// <summary>
        /// Offsets both endpoints along the edge's normal by 0.05 each way: a and b on the plus
        /// side, c and d on the minus side. Index 0 runs a to b in the edge's direction; index 2
        /// runs d to c, the reverse way.
        /// </summary>
        public LineBase[] lineSide {
            get {
                var cachedEdgeLine = edge.line;
                Vector3 sPt = cachedEdgeLine.startPt;
                Vector3 ePt = cachedEdgeLine.endPt;
                Vector3 thicknessOffset = cachedEdgeLine.GetNormal(0f) * TMP_THICKNESS;

                Vector3 a = sPt + thicknessOffset;
                Vector3 b = ePt + thicknessOffset;

                Vector3 c = sPt - thicknessOffset;
                Vector3 d = ePt - thicknessOffset;

                m_CachedLine[0] = LineXZ.Create(a, b);
                m_CachedLine[1] = LineXZ.Create(b, d);
                m_CachedLine[2] = LineXZ.Create(d, c);
                m_CachedLine[3] = LineXZ.Create(c, b);

                return m_CachedLine;
            }
        }
    }

    

    /// <summary>
    /// Takes the two long sides of each wall and asks which end of each lies nearest the junction.
    /// If wall2's two sides report the same end it returns false. Otherwise it pairs wall1's first
    /// side with the first side of wall2 that reports a different end, pairs the remaining two
    /// sides, and returns their two crossing points.
    /// </summary>
    bool FindMatchingWallLineSide(out Vector3 pt1, out Vector3 pt2, WallLine wall1, WallLine wall2, NodeLineJunction junction) {
        var wall1Side = wall1.lineSide[WallLine.FIRST];
        var wall1Opposite = wall1.lineSide[WallLine.OPPOSITE];

        var wall2Side = wall2.lineSide[WallLine.FIRST];
        var wall2Opposite = wall2.lineSide[WallLine.OPPOSITE];


        pt1 = Vector3.zero;
        pt2 = Vector3.zero;

        var edge1lineENDEdge1 = NodeLineJunction.GetClosestEndWithJunction(junction, wall1Side);
        var edge1lineENDEdge2 = NodeLineJunction.GetClosestEndWithJunction(junction, wall1Opposite);

        var edge2lineENDEdge1 = NodeLineJunction.GetClosestEndWithJunction(junction, wall2Side);
        var edge2lineENDEdge2 = NodeLineJunction.GetClosestEndWithJunction(junction, wall2Opposite);

        if (edge2lineENDEdge1 == edge2lineENDEdge2) {
            //Doesn't Matter
            return false;
        }

        var A = LineBase.GetPoint(wall1Side, edge1lineENDEdge1);
        var AD = LineBase.GetDirection(wall1Side, edge1lineENDEdge1);

        var B = LineBase.GetPoint(wall1Opposite, edge1lineENDEdge2);
        var BD = LineBase.GetDirection(wall1Opposite, edge1lineENDEdge2);

        if (edge1lineENDEdge1 != edge2lineENDEdge1) {
            // Success
            Debug.Log($"{wall1.edge.name}/{wall2.edge.name}: {edge1lineENDEdge1}/{edge2lineENDEdge1}");
            pt1 = LineIntersectionPoint(wall1Side, wall2Side);
            pt2 = LineIntersectionPoint(wall1Opposite, wall2Opposite);
            return true;
        }

        if (edge1lineENDEdge1 != edge2lineENDEdge2) {
            // Success
            Debug.Log($"{wall1.edge.name}/{wall2.edge.name}: {edge1lineENDEdge1}/{edge2lineENDEdge2}");
            pt1 = LineIntersectionPoint(wall1Side, wall2Opposite);
            pt2 = LineIntersectionPoint(wall1Opposite, wall2Side);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Pairs up walls around each junction and stores two crossing points per matched pair.
    /// </summary>
    void FindWallSideJoints() {
        wallSideJoints.Clear();

        for (int i = 0; i < nodes.Count; i++) {
            var junction = nodes[i];

            Vector3 pt1;
            Vector3 pt2;
            // A two-edge junction is matched directly, and a failed match is logged as an error.
            if (junction.edges.Count == 2) {
                // Only Two Line
                if (FindMatchingWallLineSide(out pt1, out pt2, WallLine.Create(junction.edges[0]), WallLine.Create(junction.edges[1]), junction)) {
                    wallSideJoints.Add(pt1);
                    wallSideJoints.Add(pt2);
                } else {
                    Debug.LogError("WallSide can't be joined together");
                }
            } else {
                var edgeList = junction.edges;

                // Sorts junction.edges itself, in place, by angle around the junction so
                // neighbouring walls end up adjacent; later readers of that node see the sorted
                // order.
                edgeList.Sort((EdgeXZLine e1, EdgeXZLine e2) =>
                    NodeLineJunction.GetAngle(junction, e1).CompareTo(
                        NodeLineJunction.GetAngle(junction, e2)
                    )
                );

                var m = "";
                foreach (var e in edgeList) {
                    m += "-" + NodeLineJunction.GetAngle(junction, e);
                }
                Debug.Log("Check Junction Comparison: " + m);

                int l = edgeList.Count;
                // Pairs each edge with the next, wrapping with % so the last pairs with the first:
                // with three edges, 0-1, 1-2 and 2-0. Failed pairs are skipped without a log here.
                for (int j = 0; j < l; j++) {
                    int next = j + 1;
                    next %= l;

                    if (FindMatchingWallLineSide(out pt1, out pt2, WallLine.Create(edgeList[j]), WallLine.Create(edgeList[next]), junction)) {
                        wallSideJoints.Add(pt1);
                        wallSideJoints.Add(pt2);
                        Debug.Log("Matching Lines at: " + edgeList[j].name + " - " + edgeList[next].name);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Splits each edge the cutter crosses at its hit ratio and stops unless there are at least two
    /// hits. Consecutive hits in list order are joined by a new edge named after both, then each
    /// old edge is detached from its junctions and swapped for its two halves before the graph is
    /// rebuilt.
    /// </summary>
    void SliceThrough() {
        var splitInfos = GetCollidingLine();
        if (splitInfos.Count < 2) {
            Debug.LogError("Invalid Split Count: " + splitInfos.Count + "Split Must Always be 2");
            return;
        }

        int l = splitInfos.Count;
        for (int i = 0; i < l; i++) {
            var s = splitInfos[i];

            Debug.Log("SPLITTING: " + s.edge.name);

            EdgeXZLine newL1;
            EdgeXZLine newL2;

            EdgeXZLine.SplitLine(s.edge, out newL1, out newL2, s.ratio);

            // Points are read from s.edge and s2.edge before either leaves the list; with hits h0,
            // h1, h2 this makes bridges h0-h1 and h1-h2.
            if (i + 1 < l) {
                var pt1 = s.edge.line.GetPoint(s.ratio);
                var s2 = splitInfos[i + 1];
                var pt2 = s2.edge.line.GetPoint(s2.ratio);

                CreateEdge(pt1, pt2, s.edge.name + "_" + s2.edge.name); //MiddlePart
            }

            s.edge.RemoveFromJunctions();

            edges.Remove(s.edge);
            edges.Add(newL1);
            edges.Add(newL2);
        }

        GenerateGraphData();
    }

    /// <summary>
    /// Logs each node whose 0.1-radius circle, the same radius as a marker sphere, is crossed by
    /// the line from start toward end.
    /// </summary>
    List<NodeLineJunction> GetHitJunction(Vector3 start, Vector3 end) {
        var junctionCrossed = new List<NodeLineJunction>();

        Debug.Log("Snap Through");

        Vector3 sPt = start;
        Vector3 direction = (end - start).normalized;

        Debug.DrawRay(sPt, direction, Color.black, 3);

        for (int i = 0; i < nodes.Count; i++) {
            var node = nodes[i];

            Vector3 ptA;
            Vector3 ptB;

            if (Utils.CircleIsectLine(out ptA, out ptB, node.position, .1f, sPt, direction) > 0) {
                Debug.Log("Hit Junction: " + node.position);
            }
        }

        return junctionCrossed;
    }

    /// <summary>
    /// Walks nodes backwards so RemoveAt(i) shifts only entries already visited. A node with
    /// exactly two edges that IsCollinear accepts is replaced by one merged edge; in the sample the
    /// two edges at b share x = -1 and the two at f share x = 1.
    /// </summary>
    void ResolveDegenerateJunction() {
        for (int i = nodes.Count - 1; i >= 0; i--) {
            var junc = nodes[i];
            if (junc.edges.Count == 2 && junc.IsCollinear()) {
                var edgeString = "";
                foreach (var edge in junc.edges) {
                    edgeString += "-" + edge.name;
                }

                Debug.Log($"Degenerate Junction: {edgeString}");

                var combinedEdge = EdgeXZLine.MergeLine(junc.edges[0], junc.edges[1]);

                edges.Remove(junc.edges[0]);
                edges.Remove(junc.edges[1]);

                edges.Add(combinedEdge);

                nodes.RemoveAt(i);

                // Other nodes that referenced either old edge are pointed at the merged one.
                foreach (var other in nodes) {
                    for (int k = 0; k < other.edges.Count; k++) {
                        if (other.edges[k] == junc.edges[0] || other.edges[k] == junc.edges[1]) {
                            other.edges[k] = combinedEdge;
                        }
                    }
                }
            }
        }

        // Clears and rebuilds all nodes from the updated edges list, so the merged edge's ends get
        // fresh junctions.
        GenerateJunctionData();
    }

    /// <summary>
    /// Returns the midpoint of two endpoints within mmEps of each other, else null; isClose is true
    /// exactly when a value comes back.
    /// </summary>
    static Vector3? GetJunctionPoint(Vector3 a, Vector3 b, out bool isClose) {
        isClose = Utils.AlmostEqual(a, b, mmEps);

        if (!isClose) {
            return null;
        }

        return Vector3.Lerp(a, b, 0.5f);
    }

    /// <summary>
    /// The name is kept on the edge and appears in logs and in bridge names made by SliceThrough.
    /// </summary>
    void CreateEdge(Vector3 start, Vector3 end, string name) {
        edges.Add(EdgeXZLine.Create(start, end, name));
    }

    /// <summary>
    /// Unity calls Start before the first Update, so the markers exist here; moving them in the
    /// scene moves the cutter read by GetCollidingLine.
    /// </summary>
    void Update() {
        var startP = start.position;
        var endP = end.position;

        edgeCutter.startPt = startP;
        edgeCutter.endPt = endP;
    }
}
