using System.Collections.Generic;
using UnityEngine;

// Solver that spreads joint moves across the wall graph so that walls keep their angles and locked walls keep their lengths.
// The moves are worked out first, from the seed joints outwards (one ring of neighbours at a time), and applied only if
// no locked length has to break.
public class JointNode
{
    public static int spreadCount = 0;     // Spreads this frame (reset in CameraController.LateUpdate).

    const float eps = 0.0001f;

    WallJoint joint;
    Vector3 offset;
    bool isFixed;

    struct Row              // dot(a, offset) == b, in the XZ plane.
    {
        public Vector2 a;
        public float b;
        public bool isLength;
    }

    JointNode(WallJoint _joint) {joint = _joint;}

    // Fixes the locked length of the span of wallVec by moving its start, end or both (Middle).
    public static bool SpreadToFixLocks(string title, WallVec wallVec, WhichEnd whichEnd)
    {
        if (wallVec == null || wallVec.wallSide == null || !wallVec.IsLocked()) return false;
        Wall.UpdateAllFromWallVecs(false);
        WallVec first = wallVec.StartOfSpan(), last = wallVec.EndOfSpan();
        float change = wallVec.GetLockedLength() - wallVec.spanLength;
        Vector3 dir = wallVec.dir;
        Vector3 startOffset = Vector3.zero, endOffset = Vector3.zero;
        if (whichEnd == WhichEnd.Start)       startOffset = -change * dir;
        else if (whichEnd == WhichEnd.End)    endOffset = change * dir;
        else                                  {startOffset = -change / 2f * dir; endOffset = change / 2f * dir;}

        HashSet<Wall> changing = new HashSet<Wall>();
        for (WallVec vec = first; vec != null; vec = vec.NextInSpan())
        {
            changing.Add(vec.wall);
            if (vec == last) break;
        }
        return Spread(title, first.startJoint, last.endJoint, startOffset, endOffset, SpreadFlags.Default, null, 0f, 0f, changing);
    }

    // Moves firstJoint by firstOffset and secondJoint by secondOffset, and spreads the moves to the connected joints.
    // alignVec and its alignments tell which side of the wall between the joints took the move through its alignment offset.
    public static bool SpreadToFixLocks(string title, WallJoint firstJoint, WallJoint secondJoint, Vector3 firstOffset, Vector3 secondOffset,
                                        SpreadFlags flags = SpreadFlags.Default, WallVec alignVec = null, float firstAlign = 0f, float secondAlign = 0f)
    {
        return Spread(title, firstJoint, secondJoint, firstOffset, secondOffset, flags, alignVec, firstAlign, secondAlign, new HashSet<Wall>());
    }

    static bool Has(SpreadFlags flags, SpreadFlags bit) {return (flags & bit) != 0;}

    static bool Spread(string title, WallJoint firstJoint, WallJoint secondJoint, Vector3 firstOffset, Vector3 secondOffset,
                       SpreadFlags flags, WallVec alignVec, float firstAlign, float secondAlign, HashSet<Wall> changing)
    {
        if (firstJoint == null || secondJoint == null) return false;
        spreadCount++;
        CameraController cc = CameraController.self;
        bool logging = cc != null && cc.jointNodeLoggingEnabled;
        bool recordSteps = cc != null && cc.recordJointNodesEveryStep;
        if (cc != null && cc.breakWhenSpreadFrom >= 0 && spreadCount >= cc.breakWhenSpreadFrom && spreadCount <= Mathf.Max(cc.breakWhenSpreadFrom, cc.breakWhenSpreadTo))
            Debug.Break();
        if (logging)
        {
            string s = "JointNode spread " + spreadCount + ": " + title + ", " + firstOffset.ToString("f4") + ", " + secondOffset.ToString("f4") + ", " + flags;
            if (alignVec != null) s += ", align " + alignVec.ShortName() + " " + firstAlign + ", " + secondAlign;
            Utils.Log(s);
        }

        // The walls straight between the two seeds are what changes: the caller has set both ends.
        WallVec linkVec = firstJoint.FindWallVec(secondJoint);
        if (firstJoint != secondJoint)
        {
            WallVec vec = null;
            while ((vec = firstJoint.ForEachWallVec(vec)) != null)
                if (vec.endJoint == secondJoint) changing.Add(vec.wall);
        }
        bool ignoreLocks = Has(flags, SpreadFlags.IgnoreLocksCompletely);

        Dictionary<WallJoint, JointNode> nodes = new Dictionary<WallJoint, JointNode>();
        List<JointNode> order = new List<JointNode>();
        JointNode firstNode = new JointNode(firstJoint) {offset = Flat(firstOffset), isFixed = true};
        nodes[firstJoint] = firstNode;
        order.Add(firstNode);
        if (secondJoint != firstJoint)
        {
            JointNode secondNode = new JointNode(secondJoint) {offset = Flat(secondOffset), isFixed = true};
            nodes[secondJoint] = secondNode;
            order.Add(secondNode);
        }

        List<JointNode> sources = new List<JointNode>();
        if (!Has(flags, SpreadFlags.DontSpreadFromFirstNode)) sources.Add(firstNode);
        if (secondJoint != firstJoint) sources.Add(nodes[secondJoint]);

        int ring = 0;
        while (sources.Count > 0)
        {
            // The next ring: unfixed joints next to the joints fixed last time.
            List<JointNode> ringNodes = new List<JointNode>();
            foreach (JointNode source in sources)
            {
                WallVec vec = null;
                while ((vec = source.joint.ForEachWallVec(vec)) != null)
                {
                    if (!Follows(vec, flags, ignoreLocks, changing)) continue;
                    WallJoint other = vec.endJoint;
                    if (other == null || nodes.ContainsKey(other)) continue;
                    JointNode node = new JointNode(other);
                    nodes[other] = node;
                    ringNodes.Add(node);
                }
            }
            // Each takes its offset from the joints already fixed, so the order within a ring doesn't matter.
            foreach (JointNode node in ringNodes)
            {
                if (!node.Solve(nodes, firstNode, flags, ignoreLocks, changing, false))
                {
                    if (logging) Utils.Log(" JointNode: locked length would break at joint " + node.joint.description);
                    return false;
                }
            }
            foreach (JointNode node in ringNodes) {node.isFixed = true; order.Add(node);}
            if (recordSteps) Record(title + " ring " + ring, order, true);
            sources = ringNodes;
            ring++;
        }

        // Walls between two joints fixed in the same ring were not checked yet.
        foreach (JointNode node in order)
        {
            if (node.joint == firstJoint || node.joint == secondJoint) continue;
            if (!node.Solve(nodes, firstNode, flags, ignoreLocks, changing, true))
            {
                if (logging) Utils.Log(" JointNode: locked length would break next to joint " + node.joint.description);
                return false;
            }
        }

        if (Has(flags, SpreadFlags.BreakSpanAtStart) && linkVec != null)
        {   // The wall between the seeds no longer lines up with the span it continued at the first joint.
            if (linkVec.PrevInSpan() != null && linkVec.IsLocked()) linkVec.UnlockLength(true);
            if (linkVec.otherWay.NextInSpan() != null && linkVec.otherWay.IsLocked()) linkVec.otherWay.UnlockLength(true);
        }

        int moved = 0;
        foreach (JointNode node in order)
        {
            if (node.offset.sqrMagnitude < eps * eps) continue;
            if (cc != null && cc.breakWhenChangeJoint >= 0 && node.joint.index == cc.breakWhenChangeJoint) Debug.Break();
            node.joint.SetPt(node.joint.pt + node.offset);
            for (WallVec v = null; cc != null && (v = node.joint.ForEachWallVec(v)) != null; )
                cc.sketch.AddUpdatedWalls(v.wall);      // the walls at a moved joint change: their plan views and dimensions follow
            moved++;
        }
        if (moved > 0) Wall.UpdateAllFromWallVecs(false);
        if (logging) Utils.Log(" JointNode: moved " + moved + " of " + order.Count + " joints");
        Record(title, order, false);     // each spread's result; its steps too with recordJointNodesEveryStep
        return true;
    }

    static Vector3 Flat(Vector3 v) {v.y = 0f; return v;}

    // Whether a move spreads along this wall.
    static bool Follows(WallVec vec, SpreadFlags flags, bool ignoreLocks, HashSet<Wall> changing)
    {
        if (vec.wall == null || vec.wall.isBeingDeleted) return false;
        bool locked = IsLengthKept(vec, ignoreLocks, changing);
        if (Has(flags, SpreadFlags.LockedOnly) && !locked) return false;
        if (Has(flags, SpreadFlags.UnlockedOnly) && locked) return false;
        return true;
    }

    static bool IsLengthKept(WallVec vec, bool ignoreLocks, HashSet<Wall> changing)
    {
        if (ignoreLocks || changing.Contains(vec.wall)) return false;
        return vec.IsLocked() || vec.otherWay.IsLocked();
    }

    static Vector2 WallDir(WallVec vec)
    {
        Vector3 d = vec.dir;
        if (d.sqrMagnitude < eps * eps) d = vec.endJoint.pt - vec.startJoint.pt;
        Vector2 d2 = new Vector2(d.x, d.z);
        return d2.sqrMagnitude < eps * eps ? Vector2.zero : d2.normalized;
    }

    // Works out this joint's offset from its fixed neighbours: each wall keeps its angle (the move across it is shared),
    // a locked wall keeps its length too (the whole move is shared). checkOnly: just test the offset already set.
    bool Solve(Dictionary<WallJoint, JointNode> nodes, JointNode firstNode, SpreadFlags flags, bool ignoreLocks, HashSet<Wall> changing, bool checkOnly)
    {
        List<Row> rows = new List<Row>();
        WallVec vec = null;
        while ((vec = joint.ForEachWallVec(vec)) != null)
        {
            JointNode other;
            if (vec.endJoint == null || !nodes.TryGetValue(vec.endJoint, out other) || !other.isFixed || other == this) continue;
            if (other == firstNode && Has(flags, SpreadFlags.IgnoreConflictWithFirstNode)) continue;
            Vector2 d = WallDir(vec);
            if (d == Vector2.zero) continue;
            Vector2 o = new Vector2(other.offset.x, other.offset.z);
            Vector2 n = new Vector2(d.y, -d.x);
            rows.Add(new Row {a = n, b = Vector2.Dot(n, o), isLength = false});
            if (IsLengthKept(vec, ignoreLocks, changing)) rows.Add(new Row {a = d, b = Vector2.Dot(d, o), isLength = true});
        }
        Vector2 x;
        if (checkOnly) x = new Vector2(offset.x, offset.z);
        else
        {
            x = Vector2.zero;
            if (rows.Count > 0)
            {
                int second = -1;
                for (int i = 1; i < rows.Count && second < 0; i++)
                    if (Mathf.Abs(Cross(rows[0].a, rows[i].a)) > 0.01f) second = i;
                if (second < 0) x = rows[0].b * rows[0].a;       // Least move that keeps the first row.
                else x = Intersect(rows[0], rows[second]);
            }
        }

        bool lengthBroken = false, angleBroken = false;
        foreach (Row row in rows)
        {
            if (Mathf.Abs(Vector2.Dot(row.a, x) - row.b) <= 0.0005f) continue;
            if (row.isLength) lengthBroken = true;
            else angleBroken = true;
        }
        if (!lengthBroken && !angleBroken)
        {
            if (!checkOnly) offset = new Vector3(x.x, 0f, x.y);
            return true;
        }
        if (checkOnly) return !lengthBroken;
        if (lengthBroken)
        {
            // Try the length rows alone: if they agree, the angles give way instead of the locks.
            List<Row> lengthRows = new List<Row>();
            foreach (Row row in rows) if (row.isLength) lengthRows.Add(row);
            Vector2 y;
            if (!LeastSquares(lengthRows, out y)) return false;
            foreach (Row row in lengthRows)
                if (Mathf.Abs(Vector2.Dot(row.a, y) - row.b) > 0.0005f) return false;
            offset = new Vector3(y.x, 0f, y.y);
            return true;
        }
        // Only angles conflict: the walls turn as little as they can.
        if (LeastSquares(rows, out x)) offset = new Vector3(x.x, 0f, x.y);
        else offset = new Vector3(rows[0].b * rows[0].a.x, 0f, rows[0].b * rows[0].a.y);
        return true;
    }

    static float Cross(Vector2 a, Vector2 b) {return a.x * b.y - a.y * b.x;}

    static Vector2 Intersect(Row r0, Row r1)
    {
        float det = Cross(r0.a, r1.a);
        return new Vector2((r0.b * r1.a.y - r1.b * r0.a.y) / det, (r0.a.x * r1.b - r1.a.x * r0.b) / det);
    }

    static bool LeastSquares(List<Row> rows, out Vector2 x)
    {
        x = Vector2.zero;
        if (rows.Count == 0) return true;
        float m00 = 0f, m01 = 0f, m11 = 0f, v0 = 0f, v1 = 0f;
        foreach (Row row in rows)
        {
            m00 += row.a.x * row.a.x;   m01 += row.a.x * row.a.y;   m11 += row.a.y * row.a.y;
            v0 += row.a.x * row.b;      v1 += row.a.y * row.b;
        }
        float det = m00 * m11 - m01 * m01;
        if (Mathf.Abs(det) < 1e-6f)
        {   // All rows parallel: the mean of their values along the shared normal.
            float b = 0f;
            foreach (Row row in rows) b += Vector2.Dot(row.a, rows[0].a) * row.b;
            x = b / rows.Count * rows[0].a;
            return true;
        }
        x = new Vector2((m11 * v0 - m01 * v1) / det, (m00 * v1 - m01 * v0) / det);
        return true;
    }

    static void Record(string title, List<JointNode> nodes, bool withOffsets)
    {
        List<WallJoint> joints = new List<WallJoint>();
        foreach (JointNode node in nodes)
            if (!withOffsets || node.offset.sqrMagnitude >= eps * eps) joints.Add(node.joint);
        RecordedJointNodes.Record(title, joints);
    }
}
