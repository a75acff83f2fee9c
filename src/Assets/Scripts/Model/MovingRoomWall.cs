using System.Collections.Generic;
using UnityEngine;

// One merged wall (a run of wallVecs that would merge) around a room being dragged by MovingRoom.
// The points are where the wall was when the move started; the move offset is applied when testing.
public class MovingRoomWall : ICurveUser
{
    /// <summary>
    /// Tolerance for short chords, parallel directions and points counted as on an edge.
    /// </summary>
    const float eps = 0.001f;

    public MovingRoomWall next;
    public MovingRoomWall prev;

    public Curve   curve;
    public Vector3 origArcCentre;
    public Vector3 dir;
    public Vector3 startPt, endPt;              // Centreline (with alignment offsets).
    public Vector3 outerStart, outerEnd;        // Side away from the room.
    public Vector3 innerStart, innerEnd;        // Side in the room.
    public float   thickness;
    public bool    isUnlockedExterior;          // Exterior wall whose thickness follows the settings.

    string name;
    List<ArchRoom> rooms;

    public MovingRoomWall(WallVec first, WallVec last, List<ArchRoom> _rooms)
    {
        rooms = _rooms;
        name = first.ShortName() + (last != first ? ".." + last.ShortName() : "");
        startPt = first.offsetStartPt;
        endPt = last.offsetEndPt;
        Vector3 chord = endPt - startPt;
        chord.y = 0f;
        // The chord is flattened to XZ. When start and end nearly coincide it has no direction, so
        // the first wallVec's direction is used.
        dir = chord.sqrMagnitude > eps * eps ? chord.normalized : first.dir;
        thickness = first.wall.thickness;
        isUnlockedExterior = !first.wall.isThicknessLocked && !first.otherWay.isInterior;

        innerStart = first.wallSide != null ? first.wallSide.start : startPt - thickness / 2f * Outward(first);
        innerEnd = last.wallSide != null ? last.wallSide.end : endPt - thickness / 2f * Outward(last);
        // The other side's wallSide runs the opposite way, so its end lies at this wall's start.
        // Without wallSides the faces sit half the thickness either side of the centreline.
        outerStart = first.otherWay.wallSide != null ? first.otherWay.wallSide.end : startPt + thickness / 2f * Outward(first);
        outerEnd = last.otherWay.wallSide != null ? last.otherWay.wallSide.start : endPt + thickness / 2f * Outward(last);

        curve = new Curve(this);
        if (first.IsCurved())
        {   // Merged curved walls are concentric: the first one gives the arc, held by centre and radius so that it can move.
            curve.radius = first.radius;
            curve.arcClockwise = first.arcClockwise;
            curve.arcCentre = first.arcCentre;
        }
        // Kept so that shift is how far the arc centre has been moved. For a straight wall shift
        // stays zero.
        origArcCentre = curve.arcCentre;
    }

    // Unit vector from the room side of the wall to its outer side.
    Vector3 Outward(WallVec wallVec)
    {
        Vector3 n = Utils.Clock90(wallVec.dir);
        // Clock90 is taken as outward unless both sides exist and the other side lies against it.
        if (wallVec.wallSide != null && wallVec.otherWay.wallSide != null &&
            Vector3.Dot(n, wallVec.otherWay.wallSide.start - wallVec.wallSide.start) < 0f) n = -n;
        return n;
    }

    Vector3 outward
    {
        get
        {
            Vector3 n = Utils.Clock90(dir);
            // Outer points minus inner points is twice the vector between the side midpoints. Only
            // its sign against n is used.
            Vector3 across = (outerStart + outerEnd) - (innerStart + innerEnd);
            if (Vector3.Dot(n, across) < 0f) n = -n;
            return n;
        }
    }

    public void SetNext(MovingRoomWall wall)
    {
        next = wall;
        if (wall != null) wall.prev = this;
    }

    // The curve follows the room: MovingRoom moves the arc centre by the offset.
    Vector3 shift {get{return curve != null && curve.IsCurved() ? curve.arcCentre - origArcCentre : Vector3.zero;}}
    public Vector3 GetCurveStart() {return startPt + shift;}
    public Vector3 GetCurveEnd() {return endPt + shift;}
    public Vector3 GetChordDirection() {return dir;}
    public string GetCurveName() {return "MovingRoomWall " + name;}

    // The outline of the wall moved by offset, in the XZ plane.
    List<Vector2> GetOutline(Vector3 offset)
    {
        List<Vector2> outline = new List<Vector2>();
        if (curve.IsCurved())
        {
            List<Vector3> pts = new List<Vector3>();
            // Curve points already include shift, so only the rest is added. For example, offset
            // (2,0,0) with the centre moved (1.5,0,0) adds (0.5,0,0).
            Vector3 curveShift = offset - shift;        // The curve may lag behind offset while snapping.
            curve.GetOutline(pts, IncludeEnds.Both, outerStart + shift, outerEnd + shift, 0, 0f);
            curve.GetOutline(pts, IncludeEnds.Both, innerStart + shift, innerEnd + shift, (int)OutlineOption.Mirror, 0f);
            foreach (Vector3 pt in pts) outline.Add(Utils.To2D(pt + curveShift));
        }
        else
        {
            outline.Add(Utils.To2D(outerStart + offset));
            outline.Add(Utils.To2D(outerEnd + offset));
            outline.Add(Utils.To2D(innerEnd + offset));
            outline.Add(Utils.To2D(innerStart + offset));
        }
        return outline;
    }

    static List<Vector2> GetOutline(Wall wall)
    {
        List<Vector2> outline = new List<Vector2>();
        WallVec wv0 = wall.wallVecs[0], wv1 = wall.wallVecs[1];
        // A wall lacking a side is taken as a rectangle of its thickness around wallVecs[0]'s
        // centreline.
        if (wv0.wallSide == null || wv1.wallSide == null)
        {
            Vector3 n = wall.thickness / 2f * Utils.Clock90(wv0.dir);
            outline.Add(Utils.To2D(wv0.startPt + n));    outline.Add(Utils.To2D(wv0.endPt + n));
            outline.Add(Utils.To2D(wv0.endPt - n));      outline.Add(Utils.To2D(wv0.startPt - n));
            return outline;
        }
        List<Vector3> pts = new List<Vector3>();
        if (wv0.IsCurved())
        {
            wv0.curve.GetOutline(pts, IncludeEnds.Both, wv0.wallSide.start, wv0.wallSide.end, 0, 0f);
            wv1.curve.GetOutline(pts, IncludeEnds.Both, wv1.wallSide.start, wv1.wallSide.end, 0, 0f);
        }
        else
        {
            pts.Add(wv0.wallSide.start);    pts.Add(wv0.wallSide.end);
            pts.Add(wv1.wallSide.start);    pts.Add(wv1.wallSide.end);
        }
        foreach (Vector3 pt in pts) outline.Add(Utils.To2D(pt));
        return outline;
    }

    bool IsMovingWall(Wall wall)
    {
        // Walls of the moving rooms still in the scene (shared with rooms staying put) are left where they were.
        for (int i = 0; i < 2; i++)
        {
            ArchRoom room = wall.wallVecs[i].room;
            // True only when a room on the wall is moving and the other side has no room or a
            // moving one. With rooms null it is never true.
            if (room != null && rooms != null && rooms.Contains(room) && (wall.wallVecs[1 - i].room == null || rooms.Contains(wall.wallVecs[1 - i].room)))
                return true;
        }
        return false;
    }

    // True if the wall, moved by offset, overlaps a wall that stays. With doSnap, also finds the nearest parallel wall
    // facing the outer side within snapDist: isIntersect, and the move (snapAmount along snapDir) that butts the wall up to it.
    public bool IsIntersecting(Vector3 offset, bool doSnap, float snapDist, out bool isIntersect, out Vector3 snapDir, out float snapAmount, out WallVec outsideWV)
    {
        isIntersect = false;
        snapDir = Vector3.zero;
        snapAmount = 0f;
        outsideWV = null;
        Storey storey = MovingRoom.storey;
        // With no storey nothing collides and nothing snaps.
        if (storey == null) return false;

        List<Vector2> outline = GetOutline(offset);
        Vector3 outDir = outward;
        Vector3 outerPt = outerStart + offset;
        // Positions along dir, for the overlap test against each other wall's span.
        float myStart = Vector3.Dot(startPt + offset, dir), myEnd = Vector3.Dot(endPt + offset, dir);
        bool colliding = false;
        float bestSnap = float.MaxValue;

        for (Wall wall = storey.firstWall; wall != null; wall = wall.nextWall)
        {
            if (wall.isBeingDeleted || wall.wallVecs == null || wall.wallVecs[0] == null || IsMovingWall(wall)) continue;
            // Once a collision is found, outlines aren't compared again, but the loop goes on
            // looking for a snap.
            if (!colliding && Overlaps(outline, GetOutline(wall))) colliding = true;

            if (!doSnap || curve.IsCurved()) continue;
            WallVec facing = wall.wallVecs[0];
            if (facing.IsCurved() || !Utils.AlmostParallel(facing.dir, dir, eps)) continue;
            if (Vector3.Dot(facing.dir, dir) < 0f) facing = facing.otherWay;       // Runs the way this wall does, its room on the same hand.
            float a = Vector3.Dot(facing.startPt, dir), b = Vector3.Dot(facing.endPt, dir);
            // For example, this wall spans 0..4 along dir and the other 3..6: min(4,6) - max(0,3)
            // = 1 > eps, so it is a candidate.
            if (Mathf.Min(myEnd, Mathf.Max(a, b)) - Mathf.Max(myStart, Mathf.Min(a, b)) <= eps) continue;     // No overlap along the wall.
            float centreDist = Vector3.Dot(facing.offsetStartPt - outerPt, outDir);
            // This is the gap from this wall's outer face to the other wall's near face, measured
            // outward, and negative when they overlap. With the outer face at 0 and the other
            // centreline at 0.6 with thickness 0.2, faceDist is 0.5, so moving 0.5 outward butts
            // them.
            float faceDist = centreDist - wall.thickness / 2f;
            // Beyond minus both thicknesses, the other wall lies wholly on the room side. With
            // thicknesses 0.2 and 0.3, anything below -0.5 is skipped.
            if (faceDist < -thickness - wall.thickness) continue;        // Behind this wall: not facing it.
            // The smallest gap by size wins. On a tie, the first wall found is kept.
            if (Mathf.Abs(faceDist) < snapDist && Mathf.Abs(faceDist) < Mathf.Abs(bestSnap))
            {
                bestSnap = faceDist;
                isIntersect = true;
                snapDir = outDir;
                snapAmount = faceDist;
                outsideWV = facing.otherWay;
            }
        }
        return colliding;
    }

    // Overlap of two outlines with some area: touching edges or identical outlines don't count.
    static bool Overlaps(List<Vector2> a, List<Vector2> b)
    {
        // Fewer than three points have no area and never overlap.
        if (a.Count < 3 || b.Count < 3) return false;
        for (int i = 0; i < a.Count; i++)
        {
            Vector2 a0 = a[i], a1 = a[(i + 1) % a.Count];
            for (int j = 0; j < b.Count; j++)
                if (ProperlyCross(a0, a1, b[j], b[(j + 1) % b.Count])) return true;
        }
        // With no crossing edges, one outline may still lie inside the other. Edge midpoints are
        // tested too, since every corner can lie on the other outline's edge.
        return HasPointInside(a, b) || HasPointInside(b, a);
    }

    static bool HasPointInside(List<Vector2> pts, List<Vector2> poly)
    {
        for (int i = 0; i < pts.Count; i++)
        {
            if (StrictlyInside(pts[i], poly)) return true;
            if (StrictlyInside((pts[i] + pts[(i + 1) % pts.Count]) / 2f, poly)) return true;
        }
        return false;
    }

    static float Cross(Vector2 o, Vector2 a, Vector2 b) {return (a.x - o.x) * (b.y - o.y) - (a.y - o.y) * (b.x - o.x);}

    static bool ProperlyCross(Vector2 p0, Vector2 p1, Vector2 q0, Vector2 q1)
    {
        float d0 = Cross(q0, q1, p0), d1 = Cross(q0, q1, p1), d2 = Cross(p0, p1, q0), d3 = Cross(p0, p1, q1);
        // Cross is a length times a distance, so the tolerance scales with the longer segment. At
        // length 10, e = 0.01, so points within about 0.001 of that line count as on it.
        float e = eps * Mathf.Max((p1 - p0).magnitude, (q1 - q0).magnitude);
        return ((d0 > e && d1 < -e) || (d0 < -e && d1 > e)) && ((d2 > e && d3 < -e) || (d2 < -e && d3 > e));
    }

    static bool StrictlyInside(Vector2 pt, List<Vector2> poly)
    {
        bool inside = false;
        for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
        {
            Vector2 a = poly[j], b = poly[i];
            Vector2 ab = b - a;
            float len = ab.magnitude;
            // A point within eps of an edge and within its span is not inside.
            if (len > 0f && Mathf.Abs(Cross(a, b, pt)) / len <= eps)
            {
                float t = Vector2.Dot(pt - a, ab) / (len * len);
                if (t >= -eps && t <= 1f + eps) return false;     // On the edge.
            }
            // This is an even-odd ray cast toward +x. The straddle test keeps b.y - a.y from being
            // zero.
            if ((a.y > pt.y) != (b.y > pt.y) && pt.x < a.x + (pt.y - a.y) / (b.y - a.y) * (b.x - a.x)) inside = !inside;
        }
        return inside;
    }

    public void DebugDraw(float duration)
    {
        Vector3 offset = MovingRoom.movingOffset;
        List<Vector2> outline = GetOutline(offset);
        float y = MovingRoom.storey != null ? MovingRoom.storey.GetElevation() : 0f;
        for (int i = 0; i < outline.Count; i++)
        {
            Vector2 a = outline[i], b = outline[(i + 1) % outline.Count];
            Utils.DebugDrawLine(new Vector3(a.x, y, a.y), new Vector3(b.x, y, b.y), Color.cyan, duration);
        }
        Utils.DebugDrawLine(startPt + offset, endPt + offset, Color.yellow, duration);
    }
}
