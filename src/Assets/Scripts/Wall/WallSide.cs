using System.Collections.Generic;
using UnityEngine;
using Walkthrough2D.AreaModule;

/// <summary>
/// One face of a wall as seen from a room: a main side (running along WallVec 0 or 1, offset by half the
/// thickness) or a cap across an end or a step. It lives on its own GameObject (tag "WallSide") under the
/// storey's WallSides holder; objects mounted on the face are its children. Points are in storey space.
/// Sides are linked in a cycle per wall (nextInWall) and in a doubly linked cycle per room (next/prevInRoom).
/// The per-direction geometry (locks, spans, joints, curve) belongs to the side's WallVec; this hands on to it.
/// </summary>
public class WallSide : BaseObject, IDampnessHandler
{
    /// <summary>
    /// Tolerance for zero lengths, parallel tests and hit tests.
    /// </summary>
    const float eps = 0.001f;

    public Wall         wall;
    public ArchRoom     room;
    public Vector3      start, end;
    public Vector3      dir;                    // Chord direction (for a main side, its WallVec's dir).
    public float        radius = -1f;           // < 0 when straight.
    public bool         arcClockwise;
    public bool         isCap;
    public bool         discard, discardLater;  // Marked for deletion (now, or at the end of the update).
    public WallSide     nextInWall;             // Cycle of the wall's sides.

    WallSide            capOf;                  // For a cap: the side it was created from.
    WallSide            _nextInRoom, _prevInRoom;
    AreaMesh            _areaMesh;

    public WallSide nextInRoom
    {
        get {return _nextInRoom;}
        set
        {
            // The old next's back link is cleared only if it still points here, so a link another
            // side has since taken is left alone.
            if (_nextInRoom != null && _nextInRoom._prevInRoom == this) _nextInRoom._prevInRoom = null;
            if (value != null)
            {
                // This detaches value from its former previous side, so no two sides ever share a
                // next. The gap left in value's old ring is not closed here.
                if (value._prevInRoom != null && value._prevInRoom._nextInRoom == value) value._prevInRoom._nextInRoom = null;
                value._prevInRoom = this;
            }
            _nextInRoom = value;
        }
    }

    public WallSide prevInRoom
    {
        get {return _prevInRoom;}
        set
        {
            // This mirrors nextInRoom. After the set, value.nextInRoom is this and the old
            // neighbour no longer points here.
            if (_prevInRoom != null && _prevInRoom._nextInRoom == this) _prevInRoom._nextInRoom = null;
            if (value != null)
            {
                if (value._nextInRoom != null && value._nextInRoom._prevInRoom == value) value._nextInRoom._prevInRoom = null;
                value._nextInRoom = this;
            }
            _prevInRoom = value;
        }
    }

    public AreaMesh areaMesh
    {
        get
        {
            // The mesh is created on first use and tied to this side through a WallSideAreaMesh.
            if (_areaMesh == null) _areaMesh = AreaMesh.AddOrGet(gameObject).SetDependency(new WallSideAreaMesh() {wallSide = this});
            return _areaMesh;
        }
    }

    public Skirting     skirting {get {WallVec wv = GetWallVec(); return wv == null ? null : wv.skirting;}}
    public Skirting     cornice  {get {WallVec wv = GetWallVec(); return wv == null ? null : wv.cornice;}}
    public ArchRoom     neighRoom {get {WallVec wv = GetWallVec(); return wv == null ? null : wv.otherWay.room;}}
    /// <summary>
    /// Caps have no opposite face. A main side's opposite is the side at index 1 minus its own.
    /// </summary>
    public WallSide     otherSide {get {return wall == null || isCap ? null : wall.GetSide(1 - GetSideIndex());}}
    /// <summary>
    /// Caps have no WallVec, so they report their own length.
    /// </summary>
    public float        spanLength {get {WallVec wv = GetWallVec(); return wv == null ? Length() : wv.spanLength;}}

    public float        startHeight {get {return GetWallHeightAt(start);}}
    public float        endHeight {get {return GetWallHeightAt(end);}}
    public float        startCeilingHeight {get {return GetCeilingHeightAtEnd(WhichEnd.Start);}}
    public float        endCeilingHeight {get {return GetCeilingHeightAtEnd(WhichEnd.End);}}

    public string       description
    {
        get
        {
            string s = Name("f3");
            if (isCap) s += ", cap";
            s += ", room " + (room == null ? "null" : room.name);
            if (wall != null) s += ", wall " + wall.name;
            if (discard || discardLater) s += ", discard";
            return s;
        }
    }

    // ======== Creation and lists ========

    public static WallSide Create(string name, bool isCap, Wall wall, WallSide copyFrom = null, bool appendToWall = false,
            float radius = -1f, bool arcClockwise = false, int viewId = -1)
    {
        // Both ends start at copyFrom's end, so the new side has zero length until its points are
        // set.
        Vector3 s = copyFrom == null ? Vector3.zero : copyFrom.end, e = s;
        ArchRoom room = copyFrom == null ? null : copyFrom.room;
        return Create(name, s, e, isCap, wall, room, copyFrom, appendToWall, radius, arcClockwise, viewId);
    }

    public static WallSide Create(string name, Vector3 start, Vector3 end, bool isCap, Wall wall, ArchRoom room,
            WallSide copyFrom, bool appendToWall, float radius, bool arcClockwise, int viewId)
    {
        GameObject go = new GameObject(name);
        go.tag = "WallSide";
        // Parenting without keeping world placement leaves the object at the holder's origin with
        // no local offset.
        if (wall != null && wall.storey != null && wall.storey.wallSides != null)
            go.transform.SetParent(wall.storey.wallSides, false);
        go.AddComponent<MeshFilter>();
        go.AddComponent<MeshRenderer>();
        go.AddComponent<MeshCollider>();
        // A viewId of 0 or more is reused as the network id; otherwise a fresh local id is
        // allocated.
        Multiplayer.SetNetId(go, viewId >= 0 ? viewId : Multiplayer.AllocateLocalId());

        WallSide side = go.AddComponent<WallSide>();
        side.wall = wall;
        side.room = room;
        // wall, isCap and radius must be set before SetEndPoints, which reads IsCurved and asks
        // the wall for its stable side.
        side.isCap = isCap;
        side.capOf = isCap ? copyFrom : null;
        side.radius = radius;
        side.arcClockwise = arcClockwise;
        side.SetEndPoints(start, end);
        // A zero-length chord leaves dir unset. A cap then takes its source's direction turned 90
        // degrees counter-clockwise; a main side takes it unchanged.
        if (copyFrom != null && side.dir == Vector3.zero) side.dir = isCap ? Utils.CounterClock90(copyFrom.dir) : copyFrom.dir;
        if (copyFrom != null) side.InheritRegionsFrom(copyFrom);
        if (appendToWall && wall != null) wall.AppendWallSide(side);
        return side;
    }

    /** Unlinks the side from its wall and room, moves its mounted objects to the wall and destroys it. */
    public static void DeleteWallSide(WallSide side)
    {
        if (side == null) return;
        side.SetBit(BaseFlags.IsBeingDeleted);
        Wall wall = side.wall;
        if (wall != null)
        {
            // This must be found before any link changes, because PrevInWall walks the nextInWall
            // cycle. prev equal to side means it was the wall's only side.
            WallSide prev = side.PrevInWall(false);
            if (prev == side)                   wall.firstSide = null;
            else
            {
                if (prev != null) prev.nextInWall = side.nextInWall;
                if (wall.firstSide == side) wall.firstSide = side.nextInWall;
            }
            // A WallVec still pointing at this side is cut loose so it no longer refers to it.
            for (int i = 0; i < 2; i++)
                if (wall.wallVecs != null && wall.wallVecs[i] != null && wall.wallVecs[i].wallSide == side)
                    wall.wallVecs[i].SetWallSide(null);
            // The loop runs backwards because each reparented child leaves this transform and
            // shifts later indices. Mounted objects keep their world placement under the wall.
            for (int i = side.transform.childCount - 1; i >= 0; i--)
            {
                Transform child = side.transform.GetChild(i);
                if (child.GetComponent<ObjectInfo>() != null) child.SetParent(wall.transform, true);
            }
        }
        // These are read before the setters below clear them.
        WallSide next = side._nextInRoom, prevRoom = side._prevInRoom;
        // A side alone in its room, linked to itself or to nothing, leaves the room with no first
        // side.
        if (side.room != null && side.room.firstSide == side)
            side.room.firstSide = next != null && next != side ? next : null;
        side.nextInRoom = null;
        side.prevInRoom = null;
        // This closes the gap. In a two-side ring, prevRoom and next are the same side, which ends
        // up linked to itself.
        if (prevRoom != null && next != null && prevRoom != side && next != side) prevRoom.nextInRoom = next;
        side.nextInWall = null;
        // The net id is released now, because Destroy only takes effect at the end of the frame.
        Multiplayer.RemoveNetId(side.gameObject);
        Destroy(side.gameObject);
    }

    /** Prepares the side for joining a wall's list: it must not be in another wall's list. */
    public void PreAdd()
    {
        // A side still in a cycle with others is spliced out before it joins another list.
        if (wall != null && nextInWall != null && nextInWall != this)
        {
            WallSide prev = PrevInWall(false);
            if (prev != null) prev.nextInWall = nextInWall;
            if (wall.firstSide == this) wall.firstSide = nextInWall;
        }
        else if (wall != null && nextInWall == this && wall.firstSide == this) wall.firstSide = null;
        // A side that is its wall's only member instead leaves the wall with no first side. Either
        // way the side ends unlinked.
        nextInWall = null;
    }

    /** Completes joining a wall's list: parent under the storey's side holder. */
    public void PostAdd()
    {
        if (wall != null && wall.storey != null && wall.storey.wallSides != null && transform.parent != wall.storey.wallSides)
            transform.SetParent(wall.storey.wallSides, false);
    }

    /** Adds side to this side's wall, just after this side. */
    public void AppendSideToWall(WallSide side)
    {
        // PreAdd runs while side.wall is still the old wall, so the side leaves that wall's list.
        // Assigning wall first would unlink it from the wrong list.
        side.PreAdd();
        side.wall = wall;
        // When this side is not yet linked, the pair forms a two-side cycle.
        side.nextInWall = nextInWall != null ? nextInWall : this;
        nextInWall = side;
        side.PostAdd();
    }

    /** Adds side to this side's wall, just before this side (the end of the list when this is the first side). */
    public void InsertSideToWall(WallSide side)
    {
        WallSide prev = PrevInWall(false);
        // With no predecessor (this side is unlinked or the chain is open), side goes straight
        // after this.
        if (prev == null) prev = this;
        prev.AppendSideToWall(side);
    }

    /** Adds side to this side's room, just after this side. */
    public void AppendSideToRoom(WallSide side)
    {
        // oldNext is read before the setter below clears its back link. An unlinked side gives
        // oldNext = this, which closes a two-side ring.
        WallSide oldNext = nextInRoom != null ? nextInRoom : this;
        side.room = room;
        nextInRoom = side;
        side.nextInRoom = oldNext;
    }

    /** Adds side to this side's room, just before this side. */
    public void InsertSideToRoom(WallSide side)
    {
        // With no previous side, side goes straight after this, closing a two-side ring.
        WallSide prev = prevInRoom != null ? prevInRoom : this;
        prev.AppendSideToRoom(side);
    }

    public WallSide PrevInWall(bool skipCaps)
    {
        WallSide prev = null, side = this;
        // The loop walks forward round the cycle to the side that points back here. An open chain,
        // or one longer than 1000 sides, gives null.
        for (int n = 0; n < 1000 && side != null; n++)
        {
            WallSide next = side.nextInWall;
            if (next == null) return null;
            if (next == this) {prev = side; break;}
            side = next;
        }
        // A cap is stepped over by asking the cap for its own predecessor.
        if (prev != null && skipCaps && prev.isCap && prev != this) return prev.PrevInWall(true);
        return prev;
    }

    public WallSide NextInRoom() {return nextInRoom;}

    public WallSide NextInRoom(bool skipCaps, bool skipHidden)
    {
        WallSide side = nextInRoom;
        // The walk stops on reaching this side again, so this is returned when every other side is
        // skipped. A broken ring returns null.
        while (side != null && side != this && (skipCaps && side.isCap || skipHidden && side.IsHidden()))
            side = side.nextInRoom;
        return side;
    }

    public WallSide PrevInRoom(bool skipCaps, bool skipHidden)
    {
        WallSide side = prevInRoom;
        while (side != null && side != this && (skipCaps && side.isCap || skipHidden && side.IsHidden()))
            side = side.prevInRoom;
        return side;
    }

    /** The next side in the room if it runs on in the same direction (a straight run of walls), else null. */
    public WallSide ParallelNextInRoom(bool skipCaps)
    {
        WallSide next = NextInRoom(skipCaps, false);
        if (next == null || next == this || IsCurved() || next.IsCurved()) return null;
        // A positive dot product is required, so a side running back the opposite way never
        // counts.
        if (Vector3.Dot(dir, next.dir) <= 0f || !Utils.AlmostParallel(dir, next.dir, eps)) return null;
        return next;
    }

    /** Walks round the joint at this side's end: the next side that ends there (cyclic). */
    public WallSide PrevEnteringJunction()
    {
        WallVec wv = GetWallVec();
        if (wv == null || wv.otherWay.prevInJoint == null) return null;
        return wv.otherWay.prevInJoint.otherWay.wallSide;
    }

    /** Walks round the joint at this side's start: the next side that starts there (cyclic). */
    public WallSide NextLeavingJunction()
    {
        WallVec wv = GetWallVec();
        if (wv == null || wv.nextInJoint == null) return null;
        return wv.nextInJoint.wallSide;
    }

    /** Follows the room to the next side. If the side beyond it does not start where this ends, another wall
        tees into the room there: pt gets the point, isFound is set and that side is returned. */
    public WallSide FindSideEndingAt(ref Vector3 pt, ref bool isFound)
    {
        WallSide next = NextInRoom(true, false);
        isFound = false;
        pt = end;
        if (next == null || next == this) return null;
        // Ends closer than 0.01 in plan count as meeting. A gap to a side on another wall means
        // something lies between them.
        if (!Utils.AlmostEqual(Utils.To2D(next.start), Utils.To2D(end), 0.01f) && next.wall != wall)
        {
            WallJoint joint = GetJoint(WhichEnd.End);
            // More than two WallVecs at the joint means a third wall meets there.
            if (joint != null && joint.GetNumWallVecs() > 2)
            {
                isFound = true;
                pt = joint.pt;
                return next;
            }
        }
        // With no tee, this side itself is returned, with pt at its end.
        return this;
    }

    public int GetIndexWithinWall()
    {
        if (wall == null) return -1;
        int index = 0;
        WallSide side = null;
        while ((side = wall.ForEachWallSide(side)) != null)
        {
            if (side == this) return index;
            index++;
        }
        return -1;
    }

    public bool TryGetWall(out Wall result)
    {
        result = wall;
        return result != null;
    }

    // ======== Identity ========

    public WallVec GetWallVec()
    {
        // Caps never have a WallVec. A side not linked from either vec falls back to the vec at
        // its side index, which for a straight side comes from its direction.
        if (wall == null || wall.wallVecs == null || isCap) return null;
        for (int i = 0; i < 2; i++)
            if (wall.wallVecs[i] != null && wall.wallVecs[i].wallSide == this) return wall.wallVecs[i];
        return wall.wallVecs[GetSideIndex()];
    }

    /** 0 for the side along WallVec 0, 1 for the side along WallVec 1. A cap takes the index of the side it ends. */
    public int GetSideIndex()
    {
        if (wall == null || wall.wallVecs == null) return 0;
        for (int i = 0; i < 2; i++)
            if (wall.wallVecs[i] != null && wall.wallVecs[i].wallSide == this) return i;
        // A cap follows its source. The capOf != this check stops a cap from recursing into
        // itself.
        if (isCap) return capOf != null && capOf != this ? capOf.GetSideIndex() : 0;
        WallVec wv0 = wall.wallVecs[0];
        if (wv0 == null || dir == Vector3.zero || wv0.dir == Vector3.zero) return 0;
        // A side running the same general way as WallVec 0 gets 0, and an exactly perpendicular
        // side also gets 0.
        return Vector3.Dot(dir, wv0.dir) >= 0f ? 0 : 1;
    }

    public Storey GetStorey() {return wall == null ? null : wall.storey;}

    public bool IsInterior() {return room != null && room.isInterior;}

    bool IsHidden() {return wall != null && !wall.isWallShown;}

    public string Name(string format = "")
    {
        string s = name + " " + Utils.To2D(start).ToString(format) + "-" + Utils.To2D(end).ToString(format);
        if (IsCurved()) s += " r " + radius.ToString(format);
        return s;
    }

    public string ShortName() {return name + (wall == null ? "" : "/" + wall.name);}

    public static WhichEnd OtherEnd(WhichEnd whichEnd)
    {
        if (whichEnd == WhichEnd.Start) return WhichEnd.End;
        if (whichEnd == WhichEnd.End) return WhichEnd.Start;
        return WhichEnd.Middle;
    }

    // ======== Updates from the WallVecs ========

    public void SetEndPoints(Vector3 newStart, Vector3 newEnd)
    {
        start = newStart;
        end = newEnd;
        Vector3 d = newEnd - newStart;
        d.y = 0f;
        // dir is taken from the chord only when the side is straight and the chord is longer than
        // eps. A curved side gets dir from its WallVec.
        if (d.sqrMagnitude > eps * eps && !IsCurved()) dir = d.normalized;
        if (!IsCurved() && wall != null && wall.GetStableWallSide() == this) UpdateStableSidePoints();     // where a curve starts from
    }

    /** The WallVec has changed (room, curve): take its values. */
    public void OnUpdateWallVec()
    {
        WallVec wv = GetWallVec();
        if (wv == null) return;
        room = wv.room;
        // A zero dir from the vec is ignored, so the side keeps a usable direction.
        if (wv.dir != Vector3.zero) dir = wv.dir;
        arcClockwise = wv.arcClockwise;
        if (wall != null) wall.NeedUpdate();
    }

    /** Keeps the curved wall's stable side where this side now is. */
    public void UpdateStableSidePoints()
    {
        WallVec wv = GetWallVec();
        if (wv == null) return;
        wv.SetStableSidePt(WhichEnd.Start, start, false);
        wv.SetStableSidePt(WhichEnd.End, end, true);
    }

    // ======== Shape ========

    public bool IsCurved() {return !isCap && radius > 0f;}

    public bool IsCurvedConvex()
    {
        if (!IsCurved()) return false;
        WallVec wv = GetWallVec();
        // Without a WallVec, a face further from the centre than the wall's centre line counts as
        // convex.
        return wv != null ? wv.IsCurvedConvex() : radius >= CentreRadius();
    }

    public bool IsDiagonal()
    {
        if (IsCurved()) return false;
        // A side is diagonal when it runs along neither the x nor the z axis.
        return !Utils.AlmostParallel(dir, Vector3.right, eps) && !Utils.AlmostParallel(dir, Vector3.forward, eps);
    }

    Vector3 ArcCentre()
    {
        // Both faces of a curved wall share WallVec 0's centre.
        Vector3 c = wall.wallVecs[0].arcCentre;
        c.y = 0f;
        return c;
    }

    /// <summary>
    /// This is the radius of the wall's centre line, used to tell the inner face from the outer
    /// one.
    /// </summary>
    float CentreRadius() {return wall == null || wall.wallVecs == null ? radius : wall.wallVecs[0].radius;}

    // Signed angle in degrees from a to b round the arc centre, positive in the side's arc direction.
    float ArcAngleTo(Vector3 a, Vector3 b)
    {
        Vector3 c = ArcCentre();
        // For example, a at (1,0) and b at (0,1) in To2D coordinates give 90, or -90 for a
        // clockwise arc.
        Vector2 da = Utils.To2D(a - c), db = Utils.To2D(b - c);
        float angle = Mathf.Atan2(da.x * db.y - da.y * db.x, Vector2.Dot(da, db)) * Mathf.Rad2Deg;     // Counter-clockwise positive in To2D's plane.
        if (arcClockwise) angle = -angle;
        return angle;
    }

    float SweepAngle()
    {
        float angle = ArcAngleTo(start, end);
        // The result ranges from 0 up to 360. A side whose ends coincide has a sweep of 0, not a
        // full circle.
        if (angle < 0f) angle += 360f;
        return angle;
    }

    public float Length()
    {
        if (IsCurved()) return ArcLength();
        return Utils.To2D(end - start).magnitude;
    }

    public float ArcLength()
    {
        if (!IsCurved()) return Utils.To2D(end - start).magnitude;
        // For example, radius 2 and a 90 degree sweep give about 3.14.
        return radius * SweepAngle() * Mathf.Deg2Rad;
    }

    /** Distance along the side from its start to the foot of pt. */
    public float ArcDist(Vector3 pt)
    {
        // The result is unclamped: points before the start give negatives, and points past the end
        // give more than the length.
        if (!IsCurved()) return Vector3.Dot(Flat(pt - start), dir);
        float angle = ArcAngleTo(start, pt);
        // Angles are cut opposite the arc's middle, so points just before the start stay negative.
        // For example, a sweep of 90 cuts at -135: -30 stays -30, while -150 becomes 210.
        if (angle < -180f + SweepAngle() / 2f) angle += 360f;
        return radius * angle * Mathf.Deg2Rad;
    }

    public float ArcRatio(Vector3 pt)
    {
        float len = ArcLength();
        return len < eps ? 0f : ArcDist(pt) / len;
    }

    public Vector3 GetPtAtDist(float dist) {return GetPtAtDist(dist, false);}

    /** The point at dist along the side; with height, y is the wall's height there, else the floor (0). */
    public Vector3 GetPtAtDist(float dist, bool withHeight)
    {
        Vector3 pt;
        if (!IsCurved()) pt = Flat(start) + dir * dist;
        else
        {
            Vector3 c = ArcCentre();
            // For example, radius 2 and dist 3.14 give about 90 degrees.
            float angle = dist / radius * Mathf.Rad2Deg;
            Quaternion rot = Quaternion.Euler(0f, arcClockwise ? angle : -angle, 0f);
            pt = c + rot * Flat(start - c);
        }
        pt.y = withHeight ? GetWallHeightAt(pt) : 0f;
        return pt;
    }

    public Vector3 GetPtAtRatio(float ratio) {return GetPtAtDist(ratio * ArcLength());}

    public float DistAlongWallFromCentre(Vector3 pt) {return ArcDist(pt) - ArcLength() / 2f;}

    public Vector3 GetPtAtDistFromCentre(float dist, float y)
    {
        Vector3 pt = GetPtAtDist(dist + ArcLength() / 2f);
        pt.y = y;
        return pt;
    }

    /** Converts a distance along the wall (its parametric x, from the wall start) to one along this side from its start. */
    public float ConvertWallDistToSideDist(float wallDist)
    {
        if (wall == null) return wallDist;
        float sideStartX = wall.StoreySpaceToParametric(start).x;
        // Side 1 runs against the wall's parametric x, so its distance is counted backwards from
        // its start.
        float dist = GetSideIndex() == 0 ? wallDist - sideStartX : sideStartX - wallDist;
        // Curved faces scale with radius relative to the centre line. For example, centre radius
        // 4, side radius 5 and a wall distance of 2 give 2.5.
        if (IsCurved() && CentreRadius() > eps) dist *= radius / CentreRadius();
        return dist;
    }

    public Vector3 GetNearestPt(Vector3 pt)
    {
        Vector3 result;
        // This is the foot on the unbounded line or circle; GetNearestPtClamped keeps the point on
        // the side.
        if (!IsCurved()) result = Flat(start) + dir * Vector3.Dot(Flat(pt - start), dir);
        else
        {
            Vector3 c = ArcCentre(), radial = Flat(pt - c);
            // A point at the centre has no direction, so the start's direction is used instead of
            // normalising zero.
            if (radial.sqrMagnitude < eps * eps) radial = Flat(start - c);
            result = c + radial.normalized * radius;
        }
        result.y = pt.y;
        return result;
    }

    public Vector3 GetNearestPtClamped(Vector3 pt)
    {
        // The distance is clamped along the arc, so points beyond either end snap to that end.
        float dist = Mathf.Clamp(ArcDist(pt), 0f, ArcLength());
        Vector3 result = GetPtAtDist(dist);
        result.y = pt.y;
        return result;
    }

    /** Signed distance of pt from the face, positive on the room's side. */
    public float DistFromWall(Vector3 pt)
    {
        return Vector3.Dot(Flat(pt - GetNearestPt(pt)), GetNormal(pt));
    }

    public bool IsPtOnSide(Vector3 pt)
    {
        // The point must lie within 0.01 of the face, and within 0.01 beyond either end.
        if (Mathf.Abs(DistFromWall(pt)) > 0.01f) return false;
        float dist = ArcDist(pt);
        return dist >= -0.01f && dist <= ArcLength() + 0.01f;
    }

    /** Horizontal normal of the face at pt, pointing away from the wall into the side's room. */
    public Vector3 GetNormal(Vector3 pt)
    {
        if (!IsCurved()) return GetNormalUncurved3D();
        Vector3 radial = Flat(pt - ArcCentre());
        // At the centre the radial direction is undefined, so the chord normal is used instead.
        if (radial.sqrMagnitude < eps * eps) return GetNormalUncurved3D();
        radial.Normalize();
        // The outer face (radius at least the centre line's) faces away from the centre; the inner
        // face faces towards it.
        return radius >= CentreRadius() ? radial : -radial;
    }

    public Vector3 GetNormalUncurved3D() {return Utils.Clock90(dir).normalized;}

    /** Tangent at pt, in the side's direction. */
    public Vector3 GetDirection(Vector3 pt, SubdivisionType subDiv)
    {
        if (!IsCurved()) return dir;
        if (subDiv == SubdivisionType.Subdivided)
        {
            int n = NumSubdivs();
            float len = ArcLength(), segLen = len / n;
            // This gives the direction of the chord segment holding pt, matching the NumSubdivs
            // polyline. Points past either end use the first or last segment.
            int seg = Mathf.Clamp(Mathf.FloorToInt(ArcDist(pt) / segLen), 0, n - 1);
            return Flat(GetPtAtDist((seg + 1) * segLen) - GetPtAtDist(seg * segLen)).normalized;
        }
        Vector3 radial = Flat(pt - ArcCentre()).normalized;
        return arcClockwise ? Utils.Clock90(radial) : Utils.CounterClock90(radial);
    }

    /** Tangent at an end. With modified, a cornered curve gives its corner segment's direction. */
    public Vector3 GetDirection(WhichEnd whichEnd, bool modified, SubdivisionType subDiv)
    {
        Vector3 pt = GetEndpoint(whichEnd);
        WallVec wv = GetWallVec();
        if (modified && wv != null && IsCurved() && wv.curve.modifier == CurveModifier.Cornered)
            return wv.curve.GetDirection(pt, true, subDiv);
        return GetDirection(pt, subDiv);
    }

    /** Angle in degrees of the face at pt, as wall transforms are turned (0 along +x). */
    public float GetAngle(Vector3 pt)
    {
        Vector3 d = GetDirection(pt, SubdivisionType.Smooth);
        // z is negated, so +x gives 0 and +z gives -90.
        return Utils.RadToDeg(Mathf.Atan2(-d.z, d.x));
    }

    public int NumSubdivs()
    {
        if (!IsCurved()) return 1;
        // There is one segment per 5 degrees, at least 1 and at most 64. For example, 90 degrees
        // gives 18 and 7 degrees gives 2.
        return Mathf.Clamp(Mathf.CeilToInt(SweepAngle() / 5f), 1, 64);
    }

    /** Height of the arc over the side's chord; positive when the arc runs clockwise. */
    public float GetArcHeight()
    {
        if (!IsCurved()) return 0f;
        float halfChord = Utils.To2D(end - start).magnitude / 2f;
        // This is the sagitta of the shorter arc. For example, radius 5 and chord 8 give 5 - 3 =
        // 2.
        float h = radius - Mathf.Sqrt(Mathf.Max(0f, radius * radius - halfChord * halfChord));
        // Past 180 degrees the arc bulges the long way: 10 - 2 = 8 in that example.
        if (SweepAngle() > 180f) h = 2f * radius - h;
        return arcClockwise ? h : -h;
    }

    /** Radius of a curved side, else its distance from the wall's centre line. */
    public float RadiusOrNormDist(bool flattened)
    {
        if (IsCurved() && !flattened) return radius;
        if (wall == null || wall.wallVecs == null) return 0f;
        WallVec wv0 = wall.wallVecs[0];
        // Measured at the side's midpoint, from the line through WallVec 0's offsetStartPt.
        Vector3 normal = Utils.Clock90(wv0.dir).normalized;
        return -Vector3.Dot(Flat(GetPtAtRatio(0.5f) - wv0.offsetStartPt), normal);      // as the wall's local z
    }

    public Vector3 GetEndpoint(WhichEnd whichEnd)
    {
        if (whichEnd == WhichEnd.Start) return start;
        if (whichEnd == WhichEnd.End) return end;
        // Middle is the midpoint along the arc, not along the chord.
        return GetPtAtRatio(0.5f);
    }

    /** Outline of the face at floor level (or at the wall or ceiling height): the start, the arc points, and the
        end when wanted. Into floor openings, it dips to the wall's centre line across each doorway. */
    public List<Vector3> GetOutline(bool includeEnd, bool withWallHeight, bool withCeilingHeight, bool intoFloorOpenings)
    {
        List<Vector3> pts = new List<Vector3>();
        float len = ArcLength();
        int n = NumSubdivs();
        List<float> dists = new List<float>();
        // Samples are evenly spaced by distance, and the end sample is added only with includeEnd.
        for (int i = 0; i < n; i++) dists.Add(len * i / n);
        if (includeEnd) dists.Add(len);

        List<Vector2> dips = new List<Vector2>();       // Side dist ranges of floor openings.
        WallVec wv = GetWallVec();
        if (intoFloorOpenings && wall != null && wv != null)
        {
            int index = 0;
            Opening opening = null;
            while ((opening = wall.ForEachFloorOpening(opening, wv.sideIndex, ref index)) != null)
            {
                // Opening distances are along the wall, and converting them reverses their order
                // on side 1, hence the swap.
                float a = ConvertWallDistToSideDist(opening.startDist), b = ConvertWallDistToSideDist(opening.endDist);
                if (a > b) Utils.Swap(ref a, ref b);
                // Openings that miss the side are dropped, and the rest are clipped to 0..len.
                if (b > eps && a < len - eps) dips.Add(new Vector2(Mathf.Max(a, 0f), Mathf.Min(b, len)));
            }
            // Dips are sorted by start because the loop below emits them in order.
            dips.Sort((x, y) => x.x.CompareTo(y.x));
        }

        int dip = 0;
        // The depth is half the thickness, so a dip reaches the wall's centre line.
        float depth = wall == null ? 0f : wall.thickness / 2f;
        foreach (float dist in dists)
        {
            // Each dip starting at or before this sample goes in first, as four points: face,
            // centre line, centre line, face.
            while (dip < dips.Count && dips[dip].x <= dist)
            {
                Vector3 a = GetPtAtDist(dips[dip].x), b = GetPtAtDist(dips[dip].y);
                pts.Add(WithHeight(a, withWallHeight, withCeilingHeight));
                pts.Add(WithHeight(a - GetNormal(a) * depth, withWallHeight, withCeilingHeight));
                pts.Add(WithHeight(b - GetNormal(b) * depth, withWallHeight, withCeilingHeight));
                pts.Add(WithHeight(b, withWallHeight, withCeilingHeight));
                dip++;
            }
            bool inDip = false;
            // Samples strictly inside a dip are replaced by that dip.
            foreach (Vector2 range in dips) if (dist >= range.x && dist < range.y) inDip = true;
            if (!inDip) pts.Add(WithHeight(dist <= 0f ? start : (dist >= len ? end : GetPtAtDist(dist)), withWallHeight, withCeilingHeight));
        }
        return pts;
    }

    public List<Vector3> GetOutline(OutlineType type, bool includeEnd, bool withWallHeight, bool withCeilingHeight)
    {
        return GetOutline(includeEnd, withWallHeight, withCeilingHeight, type == OutlineType.IntoFloorOpenings);
    }

    Vector3 WithHeight(Vector3 pt, bool withWallHeight, bool withCeilingHeight)
    {
        // Wall height wins over ceiling height when both are asked for.
        if (withWallHeight)          pt.y = GetWallHeightAt(pt);
        else if (withCeilingHeight)  pt.y = GetCeilingHeight(pt);
        else                         pt.y = 0f;
        return pt;
    }

    // ======== Heights ========

    float GetWallHeightAt(Vector3 pt)
    {
        if (wall == null) return 0f;
        // Unless WallVec 0 and both joints are present, the wall's start height is used
        // everywhere.
        if (wall.wallVecs == null || wall.wallVecs[0] == null || wall.startJoint == null || wall.endJoint == null)
            return wall.startHeight;
        return wall.GetHeightAtDist(wall.StoreySpaceToParametric(pt).x);
    }

    float GetCeilingHeightAtEnd(WhichEnd whichEnd)
    {
        if (wall == null) return 0f;
        // The order is: a wall reaching the ceiling uses its own height, then a positive joint
        // ceiling height, then the storey's ceiling, else the wall's height.
        if (wall.reachesCeiling) return GetHeight(whichEnd);
        WallJoint joint = GetJoint(whichEnd);
        if (joint != null && joint.ceilingHeight > 0f) return joint.ceilingHeight;
        return wall.storey != null ? wall.storey.GetCeilingHeight() : GetHeight(whichEnd);
    }

    public float GetHeight(WhichEnd whichEnd) {return GetHeight(whichEnd, false);}

    public float GetHeight(WhichEnd whichEnd, bool ceiling)
    {
        if (ceiling) return whichEnd == WhichEnd.End ? endCeilingHeight : startCeilingHeight;
        return GetWallHeightAt(GetEndpoint(whichEnd));
    }

    public float GetStartHeight(bool withWallHeight, bool withCeilingHeight)
    {
        return withWallHeight ? startHeight : (withCeilingHeight ? startCeilingHeight : 0f);
    }

    public float GetEndHeight(bool withWallHeight, bool withCeilingHeight)
    {
        return withWallHeight ? endHeight : (withCeilingHeight ? endCeilingHeight : 0f);
    }

    public Vector3 GetPtWithHeight(Vector3 pt, WhichEnd whichEnd, bool withWallHeight, bool withCeilingHeight)
    {
        pt.y = whichEnd == WhichEnd.Start ? GetStartHeight(withWallHeight, withCeilingHeight) : GetEndHeight(withWallHeight, withCeilingHeight);
        return pt;
    }

    public float GetHeightAtWallDist(float dist) {return wall == null ? 0f : wall.GetHeightAtDist(dist);}

    /// <summary>
    /// The height is linear between the two end ceiling heights; points past an end get that end's
    /// value.
    /// </summary>
    public float GetCeilingHeight(Vector3 pt) {return Utils.Interp(startCeilingHeight, endCeilingHeight, Mathf.Clamp01(ArcRatio(pt)));}

    public float GetFloorOffset() {return room == null ? 0f : room.floorHeightOffset;}

    // ======== Mouldings and openings ========

    public bool HasSkirtingBoard(bool isCornice)
    {
        if (isCap || wall == null || GetWallVec() == null) return false;
        return wall.HasSkirtingBoard(GetSideIndex(), isCornice);
    }

    public float GetSkirtingHeight() {return HasSkirtingBoard(false) ? Utils.GetProfileHeight(Skirting.GetProfile(skirting)) : 0f;}

    public float GetCorniceHeight() {return HasSkirtingBoard(true) ? Utils.GetProfileHeight(Skirting.GetProfile(cornice)) : 0f;}

    public bool HasArchs()
    {
        if (isCap || wall == null) return false;
        int sideIdx = GetSideIndex();
        foreach (Opening opening in wall.openings) if (opening.WantArchitrave(sideIdx)) return true;
        return false;
    }

    public bool HasSill()
    {
        if (isCap || wall == null) return false;
        int sideIdx = GetSideIndex();
        foreach (Opening opening in wall.openings) if (opening.WantSill(sideIdx)) return true;
        return false;
    }

    /** How far the skirting and cornice stand out from the face where an object spans the side distances
        leftDist-rightDist and the heights bottomY-topY (0 when mouldings are ignored, or the object is off the side). */
    public float MaxMouldingDepth(float leftDist, float rightDist, float bottomY, float topY, bool ignoreMouldings, ObjectInfo obj)
    {
        if (ignoreMouldings) return 0f;
        // Distances may come in either order. An object wholly off the side gets 0.
        if (Mathf.Max(leftDist, rightDist) < 0f || Mathf.Min(leftDist, rightDist) > ArcLength()) return 0f;
        float depth = 0f;
        // The skirting counts when the object's bottom is below the skirting's top, measured up
        // from the room's floor offset.
        if (HasSkirtingBoard(false) && bottomY < GetFloorOffset() + GetSkirtingHeight())
            depth = Mathf.Max(depth, Utils.GetProfileDepth(Skirting.GetProfile(skirting)));
        // The cornice is tested against the lower end's ceiling height, so a sloping ceiling is
        // judged at its lowest point.
        if (HasSkirtingBoard(true) && topY > Mathf.Min(startCeilingHeight, endCeilingHeight) - GetCorniceHeight())
            depth = Mathf.Max(depth, Utils.GetProfileDepth(Skirting.GetProfile(cornice)));
        // The deeper moulding wins; the depths are not added.
        return depth;
    }

    // ======== Neighbours and joints ========

    public WallJoint GetJoint(WhichEnd whichEnd)
    {
        // A cap always reports its source side's end joint, whichever end is asked for.
        if (isCap) return capOf != null && capOf != this ? capOf.GetJoint(WhichEnd.End) : null;
        WallVec wv = GetWallVec();
        return wv == null ? null : wv.GetJoint(whichEnd);
    }

    /** Whether the side meets other walls at that end. Walls are split where another wall meets them, so nothing
        joins a side in its middle. */
    public bool IsConnected(WhichEnd whichEnd)
    {
        WallVec wv = GetWallVec();
        if (wv == null || whichEnd == WhichEnd.Middle) return false;
        return whichEnd == WhichEnd.Start ? wv.IsStartConnected() : wv.IsEndConnected();
    }

    public bool IsNeighbour(WallSide side) {return side != null && side != this && (nextInRoom == side || prevInRoom == side);}

    /// <summary>
    /// Two sides are in the same span when both walk back to the same starting side.
    /// </summary>
    public bool IsSameSpan(WallSide side) {return side != null && (side == this || StartOfSpan(false) == side.StartOfSpan(false));}

    public WallSide NextInSpan(bool skipHidden)
    {
        WallVec wv = GetWallVec();
        if (wv == null) return null;
        // The loop stops on returning to wv, so a closed span cannot loop forever.
        for (WallVec next = wv.NextInSpan(WhichEnd.End); next != null && next != wv; next = next.NextInSpan(WhichEnd.End))
            if (next.wallSide != null && (!skipHidden || !next.wallSide.IsHidden())) return next.wallSide;
        return null;
    }

    public WallSide StartOfSpan(bool skipHidden) {return EndOfSpan(skipHidden, WhichEnd.Start);}

    public WallSide EndOfSpan(bool skipHidden, WhichEnd whichEnd)
    {
        WallVec wv = GetWallVec();
        if (wv == null) return this;
        // The last qualifying side reached wins; this side is returned when no other side
        // qualifies.
        WallSide best = this;
        for (WallVec vec = wv.NextInSpan(whichEnd); vec != null && vec != wv; vec = vec.NextInSpan(whichEnd))
            if (vec.wallSide != null && (!skipHidden || !vec.wallSide.IsHidden())) best = vec.wallSide;
        return best;
    }

    /** True if the corner from this side to next juts into the room. */
    public bool IsJoinConvex(WallSide next)
    {
        if (next == null) return false;
        Vector3 nextDir = next.GetDirection(WhichEnd.Start, false, SubdivisionType.Smooth);
        // The corner is convex when next sets off against this side's normal, away from the room.
        // Carrying straight on (dot 0) is not convex.
        return Vector3.Dot(nextDir, GetNormal(end)) < -eps;
    }

    public bool IsNextJoinConvex() {return IsJoinConvex(NextInRoom(true, false));}

    public bool IsPrevJoinConvex()
    {
        WallSide prev = PrevInRoom(true, false);
        return prev != null && prev.IsJoinConvex(this);
    }

    public bool GetNextCornerPoint(out Vector3 isectPt, float offset, float offset2)
    {
        WallVec wv = GetWallVec();
        isectPt = end;
        if (wv == null) return false;
        WallVec nextVec = wv.NextInRoom(WhichEnd.End, 0, true);
        if (nextVec == null) return false;
        // Offsets are added to the half thicknesses, so the lines lie on the faces moved out by
        // the offsets.
        return wv.GetNextCornerPoint(out isectPt, nextVec, wall.thickness / 2f + offset, nextVec.wall.thickness / 2f + offset2);
    }

    /** Where this side's end (or start) meets side2, extending them as allowed. Offsets move the lines off the faces. */
    public bool GetIntersectionPt(out Vector3 isectPt, WhichEnd whichEnd, WallSide side2, Vector3? keepPt, MayExtend mayExtend, float offset, float offset2)
    {
        isectPt = GetEndpoint(whichEnd);
        WallVec wv = GetWallVec(), wv2 = side2 == null ? null : side2.GetWallVec();
        if (wv == null || wv2 == null) return false;
        return wv.GetIntersectionPt(out isectPt, whichEnd, wv2, keepPt, mayExtend,
            wall.thickness / 2f + offset, side2.wall.thickness / 2f + offset2);
    }

    /** Tests the line from lineStart to lineEnd against the face. Clear if it misses; Blocked if it crosses the face
        within the line; Stretched if only the line's extension past lineEnd reaches the face (when not limited to the
        line). isectPt gets the hit, its height taken along the line. */
    public LineOfSight GetIntersectionPt(out Vector3 isectPt, Vector3 lineStart, Vector3 lineEnd, bool limitToLine = true, bool mayExtendSide = false, float tolerance = eps)
    {
        isectPt = lineEnd;
        Vector3 d = Flat(lineEnd - lineStart);
        float lineLen = d.magnitude;
        // A line shorter than the tolerance hits nothing.
        if (lineLen < tolerance) return LineOfSight.Clear;
        d /= lineLen;
        float best = float.MaxValue;
        bool found = false;
        // Hits behind the line's start are dropped, and with limitToLine so are those past its
        // end.
        foreach (float t in LineHits(Flat(lineStart), d))
        {
            if (t < -tolerance || (limitToLine && t > lineLen + tolerance)) continue;
            Vector3 pt = Flat(lineStart) + d * t;
            // Unless the side may extend, hits beyond its ends, or off a curved side's arc, are
            // dropped.
            if (!mayExtendSide)
            {
                float along = ArcDist(pt);
                if (along < -tolerance || along > ArcLength() + tolerance) continue;
            }
            // The nearest hit along the line wins.
            if (t < best) {best = t; found = true;}
        }
        if (!found) return LineOfSight.Clear;
        isectPt = Flat(lineStart) + d * best;
        // Mathf.Lerp clamps, so a Stretched hit takes lineEnd's height.
        isectPt.y = Mathf.Lerp(lineStart.y, lineEnd.y, best / lineLen);
        // Stretched can only occur when limitToLine is false.
        return best > lineLen + tolerance ? LineOfSight.Stretched : LineOfSight.Blocked;
    }

    // Distances along the ray (p, unit d) at which it meets the side's line or circle.
    List<float> LineHits(Vector3 p, Vector3 d)
    {
        List<float> hits = new List<float>();
        if (!IsCurved())
        {
            Vector3 n = GetNormalUncurved3D();
            float denom = Vector3.Dot(d, n);
            // A line parallel to the face gives no hit.
            if (Mathf.Abs(denom) > 1e-6f) hits.Add(Vector3.Dot(Flat(start) - p, n) / denom);
            return hits;
        }
        Vector3 f = p - ArcCentre();
        // d has unit length, so t = -b ± sqrt(b² - c). For example, from the centre with radius 2:
        // b = 0, c = -4, so t = ±2.
        float b = Vector3.Dot(f, d), c = f.sqrMagnitude - radius * radius, disc = b * b - c;
        // Hits cover the whole circle, not just the arc; the caller filters them.
        if (disc < 0f) return hits;
        float root = Mathf.Sqrt(disc);
        hits.Add(-b - root);
        hits.Add(-b + root);
        return hits;
    }

    /** For an object outline: the outline point nearest the face of side (or of next, where the point lies past side's end),
        that face's nearest point and the point's index. True if that point is in front of the face. */
    public static bool GetNearestPtConstrainedByNeighbours(ref Vector2[] outline, WallSide side, WallSide next, out Vector3 nearestPt, out int ptIndex)
    {
        nearestPt = Vector3.zero;
        ptIndex = -1;
        if (side == null || outline == null || outline.Length == 0) return false;
        float bestDist = float.MaxValue, sideLen = side.ArcLength();
        for (int i = 0; i < outline.Length; i++)
        {
            Vector3 pt = Utils.To3D(outline[i], 0f);
            WallSide face = side;
            // Points past this side's end are measured against next.
            if (next != null && side.ArcDist(pt) > sideLen) face = next;
            float dist = face.DistFromWall(pt);
            // The smallest signed distance wins: the point furthest behind the face, or the
            // nearest one when all are in front.
            if (dist < bestDist)
            {
                bestDist = dist;
                ptIndex = i;
                nearestPt = face.GetNearestPtClamped(pt);
            }
        }
        // The result is true only when even that point is in front of the face.
        return bestDist >= 0f;
    }

    public bool OutlineStraddlesWall(ref Vector2[] outline)
    {
        WallVec wv = GetWallVec();
        return wv != null && outline != null && outline.Length > 1 && wv.OutlineStraddlesWall(ref outline);
    }

    // ======== Lengths (handed on to the WallVec) ========

    public bool IsLocked() {WallVec wv = GetWallVec(); return wv != null && wv.IsLocked();}

    public bool MatchesLockedLength() {WallVec wv = GetWallVec(); return wv == null || wv.MatchesLockedLength();}

    public void UnlockLength() {WallVec wv = GetWallVec(); if (wv != null) wv.UnlockLength();}

    public void SetLength(float length, WhichEnd whichEnd, int options)
    {
        WallVec wv = GetWallVec();
        if (wv != null) wv.SetSideLength(length, whichEnd, options);
    }

    public void SetRiseOrRun(float length, RiseOrRun riseOrRun, WhichEnd whichEnd)
    {
        WallVec wv = GetWallVec();
        if (wv != null) wv.SetRiseOrRun(length, riseOrRun, whichEnd);
    }

    /** The rise (change in z) of a slanted side: from its start to the corner below its end. */
    public void GetRisePoints(out Vector3 riseStart, out Vector3 riseEnd)
    {
        riseStart = start;
        // The corner keeps start's x and y and takes end's z.
        riseEnd = new Vector3(start.x, start.y, end.z);
    }

    /** The run (change in x) of a slanted side: from the corner below its end to its end. */
    public void GetRunPoints(out Vector3 runStart, out Vector3 runEnd)
    {
        runStart = new Vector3(start.x, end.y, end.z);
        runEnd = end;
    }

    static Vector3 Flat(Vector3 v) {v.y = 0f; return v;}

    // Dampness readings on a wall side belong to the room it borders (as Ceiling hands them to its room).
    public void AttachDampness(DampnessObject dampObj) {
        room.AttachDampness(dampObj);
    }

    public void RemoveDampness(int id) {
        room.RemoveDampness(id);
    }
}
