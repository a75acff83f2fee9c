using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

#pragma warning disable 0219


/// <summary>
/// These bits live in the int flags of each joint.
/// </summary>
[System.Flags]
public enum JointFlags
{
    NeedOptimise    = (1 << 0), // added to list of joints to be optimised
    NeedUpdate      = (1 << 1), // added to list of joints to be updated
    HaveVisited     = (1 << 2), // used to mark joints as processed
}

public class WallJoint
{
    private static List<WallJoint> toBeOptimised = new List<WallJoint>();
    private static List<WallJoint> toBeUpdated = new List<WallJoint>();

    private            Vector3                  prevPt;
    private            Vector3                  __pt;
    public             WallVec                  firstWall;
    public             float                    ceilingHeight;
    private            int                      flags;
    /// <summary>
    /// This static state belongs to the single move session running between StartMove and EndMove.
    /// Only one joint can move at a time, and isMoving is true exactly while movingWallInfos is
    /// non-null.
    /// </summary>
    private static     List<MovingWallInfo>     movingWallInfos = null;
    private static     HashSet<Wall>            movingWalls     = null;
    private static     WallJoint                snappedToJoint  = null;
    private static     WallVec                  snappedToWallVec  = null;
    private static     WallVec                  snappedToWallVec2  = null;
    private static     Vector3                  origSnapWallStart = Vector3.zero;
    private static     Vector3                  origSnapWallEnd = Vector3.zero;
    private static     Vector3                  origSnapWallDir = Vector3.right;
    private static     bool                     movingJointPosOK = true;
    private static     bool                     isMoveBusy = false;
    public static      bool                     isMoving
    {
        get { return movingWallInfos != null; }
    }
    public static      bool                     allowOptimise = true; // no point is optimising when debugging transformations, and the system can go bananas thanks to undo
    public Vector3 pt
    {
        private set
        {
            // Each wall at the joint is logged to undo at most once. The logging happens only for
            // a real position change while an undo action is open, and walls already flagged
            // AddedToUndo are skipped.
            if (UndoAction.isOpen && __pt != value)
            {
                WallVec wallVec = null;
                while ((wallVec = ForEachWallVec(wallVec)) != null) // first wall at joint
                {
                    Wall wall = wallVec.wall;
                    if (!wall.HasBit(BaseFlags.AddedToUndo))
                    {
                        UndoAction.Log("Moved joint at start of wall: " + wallVec.description);
                        UndoAction.Add(UndoType.MoveCorner, wall.gameObject);
                    }
                }
            }
            __pt = value;
        }
        get
        {
            return __pt;
        }
    }
    /// <summary>
    /// A cap has exactly one wall vec, linked to itself. firstWall must be non-null here.
    /// </summary>
    public bool isCap { get { return firstWall.nextInJoint == firstWall; } }
    /// <summary>
    /// This is a linear search of the storey's list; it returns -1 once the joint is deleted.
    /// </summary>
    public int index { get { return storey != null ? storey.joints.IndexOf(this) : -1; } }
    public Storey storey { get; private set; }
    
    public string   description
    {
        get
        {
            string _description = index + " " + Utils.To2D(pt).ToString("f3") + ", neighs";

            WallVec wallVec = firstWall;
            do
            {
                if (wallVec == null)
                {
                    _description += " NULL";
                    break;
                }

                WallJoint joint = wallVec.GetOtherJoint(this);
                _description += " ";
                if (joint == null)
                    _description += "-1";
                else
                    _description += joint.index;
                _description += ",";

                if (wallVec.nextInJoint != null && wallVec.nextInJoint.prevInJoint != wallVec)
                {
                    _description += " BAD LIST";
                    break;
                }

                wallVec = wallVec.nextInJoint;
            }
            while (wallVec != firstWall);

            return _description;
        }
    }
    
    public static void Log(string message)
    {
        if (CameraController.self.jointLoggingEnabled)
            Utils.Log(message);
    }
    public static void SketchLog(string message)
    {
        Wall.SketchLog(message);
    }

    /// <summary>
    /// A null storey falls back to the current storey. y is flattened to 0, the ceiling plane.
    /// </summary>
    public WallJoint(Vector3 _pt, Storey _storey)
    {
        if (!_storey)
            _storey = CameraController.self.currentStorey;
        _pt.y = 0f;
        // pt is set while firstWall is still null, so the undo logging in the setter finds no
        // walls to log.
        pt = _pt;
        // The x value of float.MaxValue marks a joint that UpdateAll has never processed.
        // UpdateAll then always refreshes its neighbours.
        prevPt = new Vector3(float.MaxValue, 0f, 0f);
        firstWall = null;
        
        storey = _storey;
        storey.joints.Add(this);
        SceneTrackers.CreateWallJoint(this);
    }

    ~WallJoint()
    {
        DeleteJoint();
    }

    public static void DeleteAllJoints()
    {
        for (Storey _storey = Storey.lowest; _storey != null; _storey = _storey.nextAbove)
            _storey.joints.Clear();
        SceneTrackers.DestroyAllWallJoint();
    }

    public void DeleteJoint()
    {
        if (storey != null)
        {
            storey.joints.Remove(this);
            SceneTrackers.DestroyWallJoint(this);
        }
        storey = null;
    }

    /// <summary>
    /// The joint re-enters the storey with no walls, so walls must be added again.
    /// </summary>
    public void Undelete(Storey _storey)
    {
        storey = _storey;
        storey.joints.Add(this);
        SceneTrackers.CreateWallJoint(this);
        firstWall = null;
    }
    
    /// <summary>
    /// Lock tests are requested before the move, on the spans from both directions. The parent of
    /// the last exterior room found is asked for a geometry update.
    /// </summary>
    public void SetPt(Vector3 _pt)
    {
        WallVec wallVec = null;
        while ((wallVec = ForEachWallVec(wallVec)) != null)
        {
            wallVec.StartOfSpan().NeedLockTest();
            wallVec.otherWay.StartOfSpan().NeedLockTest();
        }

        _pt.y = 0f;
        pt = _pt;
        ArchRoom testForGeometryUpdate = null;
        wallVec = null;
        while ((wallVec = ForEachWallVec(wallVec)) != null)
        {
            wallVec.UpdateDirection();
            if (wallVec.isInterior) continue;
            if (wallVec.room != null)
                testForGeometryUpdate = wallVec.room;
        }
        NeedUpdate();

        // refresh room area, so that the toolbar can do a prediction of labour cost to extend/contract it
        if (testForGeometryUpdate != null)
            if (testForGeometryUpdate.parentRoom != null) // if it looks weird it's because ArchRooms are usually nested
                testForGeometryUpdate.parentRoom.RequestGeometryUpdate();
    }

    public static bool IsValid(WallJoint joint)
    {
        return joint != null && joint.storey != null;
    }
    
    public bool HasBit(JointFlags bit)              { return Utils.HasBit(flags, (int)bit); }
    public void ClearBit(JointFlags bit)            { Utils.ClearBits(ref flags, (int)bit); }
    public void SetBit(JointFlags bit)              { Utils.SetBits(ref flags, (int)bit); }

    /// <summary>
    /// This is the iteration protocol over the circular per-joint list. Pass null to get firstWall,
    /// then pass each result back. It returns null on wrapping to firstWall or hitting a null link.
    /// A broken back link also ends the walk, which prevents endless loops on a corrupt list.
    /// </summary>
    public WallVec ForEachWallVec(WallVec wallVec)
    {
        if (wallVec == null)
            return firstWall;
        WallVec prevWallVec = wallVec;
        wallVec = wallVec.nextInJoint;
        if (wallVec == firstWall || wallVec == null)
            return null;
        if (wallVec.prevInJoint != prevWallVec) // problem
        {
            Utils.LogError("ForEachWallVec: found possible infinite loop");
            return null;
        }
        return wallVec;
    }

    public void OnEachWallVec(UnityAction<WallVec> OnEach)
    {
        WallVec wallVec = null;
        while ((wallVec = ForEachWallVec(wallVec)) != null)
            OnEach(wallVec);
    }
    
    private static HashSet<Wall> _walls = new HashSet<Wall>();
    /// <summary>
    /// This uses the shared static _walls set, so it must not be called re-entrantly. It returns 0
    /// when the joint has no other wall.
    /// </summary>
    public float GetThickestAdjacent(Wall wall)
    {
        // we can't just use neighbour thicknesses, because most walls have neighbours on only one side
        float thickness = 0f;

        _walls.Clear();

        WallVec wallVec = null;
        while ((wallVec = ForEachWallVec(wallVec)) != null)
            if (wallVec.wall != wall)
                _walls.Add(wallVec.wall);

        if (_walls.Count > 0)
            foreach (Wall wall2 in _walls)
                if (wall2.thickness > thickness)
                    thickness = wall2.thickness;
        
        return thickness;
    }

    public int GetNumWallVecs()
    {
        int count = 0;
        OnEachWallVec(delegate(WallVec each)
                      {
                          ++count;
                      });
        return count;
    }
    
    public bool HasWall(Wall wall)
    {
        WallVec wallVec = null;
        while ((wallVec = ForEachWallVec(wallVec)) != null)
            if (wallVec.wall == wall)
                return true;
        return false;
    }

    /// <summary>
    /// Preconditions: wallVec has no start joint and no joint links. Vecs are kept in ascending
    /// GetAngle order only when updateOption is Now and every wall involved has its joints set up.
    /// Any other option, or an unset wall, appends at the end of the cycle.
    /// </summary>
    public void AddWall(WallVec wallVec, UpdateOptions updateOption = UpdateOptions.Now)
    {
        if (wallVec.startJoint != null)
            Utils.LogError("AddWall: startJoint " + wallVec.startJoint.index + " should be null. " + wallVec.Name());
        Utils.LogAssert(wallVec.nextInJoint == null, "AddWall: nextInJoint != null");
        Utils.LogAssert(wallVec.prevInJoint == null, "AddWall: prevInJoint != null");
        Wall wall = wallVec.wall;

        // adding to a list of joints is now a part of undo
        if (UndoAction.isOpen && !wall.HasBit(BaseFlags.AddedToUndo))
        {
            UndoAction.Log("WallJoint.AddWall: " + wallVec.description);
            UndoAction.Add(UndoType.AddToJoint, wall.gameObject);
        }
        
        wallVec.SetStartJoint(this);
        wallVec.UpdateDirection();

        if (firstWall == null)
        {
            firstWall = wallVec;
            wallVec.nextInJoint = wallVec;
        }
        else if (updateOption == UpdateOptions.Now && wall.AreJointsSetUp()) // without AreJointsSetUp, GetAngle will sort by euler angles. That's also why we don't bother to sort bad walls.
        {
            float thisAngle = wallVec.GetAngle();

            WallVec sortVec = null;
            while ((sortVec = ForEachWallVec(sortVec)) != null)
            {
                // stop when we find a wall that has a larger angle. If there is none, we will insert before it cyclically.
                if (sortVec.wall.AreJointsSetUp())
                {
                    // The new vec is inserted before the first vec with a larger angle. For
                    // example, angles 0.5, 1.2, 2.0 plus a new 1.0 give 0.5, 1.0, 1.2, 2.0. A new
                    // 3.0 finds nothing larger and goes before firstWall, which is the end of the
                    // cycle.
                    if (sortVec.GetAngle() > thisAngle)
                        break;
                }
                else
                {
                    sortVec = null;
                    break;
                }
            }
        
            // When the new angle is the smallest, it is inserted before firstWall and also becomes
            // firstWall.
            if (sortVec == firstWall)
                firstWall = wallVec;
            else if (sortVec == null)
                sortVec = firstWall;
            Utils.LogAssert(sortVec.prevInJoint.nextInJoint == sortVec, null);
            sortVec.prevInJoint.nextInJoint = wallVec;
            wallVec.nextInJoint = sortVec;
        }
        else // just add to end
        {
            Utils.LogAssert(firstWall.prevInJoint.nextInJoint == firstWall, null);
            firstWall.prevInJoint.nextInJoint = wallVec;
            wallVec.nextInJoint = firstWall;
        }

        // DontUpdate skips both the joint update and the connection change. CreateJointStructure
        // uses it while wiring many walls.
        if (updateOption != UpdateOptions.DontUpdate)
        {
            NeedUpdate();
            wallVec.ConnectionChanged();
        }
    }

    // for dangling joints, techcially if there is no next wall
    public WallVec GetNextWall(Vector3 dir)
    {
        WallVec wallVec = null, bestWall = null;
        float angDir = Mathf.Atan2(dir.z, dir.x);
        float angDiff, bestAngle = float.MaxValue;
        while ((wallVec = ForEachWallVec(wallVec)) != null)
        {
            if (wallVec.wall.AreJointsSetUp())
            {
                // The wrap-around keeps the difference in [0, 2π). For example, a direction at 0.2
                // rad with walls at 0.1 and 1.0 gives 6.18 and 0.8, so the wall at 1.0 is chosen.
                // The result is null when no wall is set up.
                angDiff = wallVec.GetAngle() - angDir;
                if (angDiff < 0f) angDiff += Mathf.PI * 2;
                if (angDiff < bestAngle)
                {
                    bestWall = wallVec;
                    bestAngle = angDiff;
                }
            }
        }
        return bestWall;
    }

    // only assumes the list is correct if all the angles are correct, in other words being incorrect after changes is normal
    public bool IsWallOrderCorrect()
    {
        float prevAngle = float.MinValue, angle;

        WallVec wallVec = null;

        while ((wallVec = ForEachWallVec(wallVec)) != null)
        {
            // angle receives the previous wall's angle before prevAngle is overwritten. The test
            // therefore compares each wall with the one before it and requires non-decreasing
            // order.
            angle = prevAngle;
            if (!wallVec.wall.AreJointsSetUp())
                return false;
            prevAngle = wallVec.GetAngle();
            if (prevAngle < angle)
                return false;
        }
        return true;
    }

    // in ceiling-plan 2D space
    // assuming there is only one disruption of linearity
    // could possibly be done by some bubble sort or something
    
    public void FixWallOrder()
    {
        // Empty joints and caps are already ordered.
        if (firstWall == null || firstWall.nextInJoint == firstWall)
            return;

        // This is a single insertion pass. Each vec whose angle is below the largest seen so far
        // moves before the first earlier vec with a larger angle. prevAngle keeps that largest
        // value, and maxIter caps the pass at about 50 steps.
        float angle, prevAngle = float.MinValue;
        int maxIter = 50; // 50 is arbitrary
        WallVec wallVec = firstWall, nextVec, sortVec;
        do
        {
            nextVec = wallVec.nextInJoint;
            if (nextVec.prevInJoint != wallVec)
            {
                Utils.LogError("FixWallOrder: break from infinite loop (A)");
                break;
            }

            // ConnectionChanged is raised for every vec visited, whether or not it moves.
            wallVec.ConnectionChanged();
            // A vec that is not set up is left where it is and does not update prevAngle.
            if (!wallVec.wall.AreJointsSetUp())
            {
                Utils.LogError("FixWallOrder: WallVec not set up: " + wallVec.Name());
            }
            else
            {
                angle = wallVec.GetAngle();
                if (angle < prevAngle)
                {
                    sortVec = firstWall;            
                    while (sortVec != wallVec)
                    {
                        if (sortVec.GetAngle() > angle) // usually nearest to last
                            break;
                        if (sortVec.nextInJoint.prevInJoint != sortVec)
                        {
                            Utils.LogError("FixWallOrder: break from infinite loop (B)");
                            break;
                        }
                        sortVec = sortVec.nextInJoint;
                    }
                    Utils.LogAssert(sortVec != wallVec, null);
                    // remove
                    wallVec.prevInJoint.nextInJoint = wallVec.nextInJoint;
                    // insert before sortVec
                    Utils.LogAssert(sortVec.prevInJoint.nextInJoint == sortVec, null);
                    sortVec.prevInJoint.nextInJoint = wallVec;
                    wallVec.nextInJoint = sortVec;
                    if (sortVec == firstWall)
                    {
                        firstWall = wallVec;
                        // The moved vec was the last one in the cycle and now heads it. Continuing
                        // would walk the whole list again.
                        if (nextVec == sortVec)
                            break;
                    }
                }
                else
                    prevAngle = angle;
            }

            wallVec = nextVec;
            if (wallVec == null || wallVec == firstWall)
                break;
        }
        while (maxIter-- > 0);
    }

    public static void UpdateAllWallVecDirections()
    {
        for (Storey storey = Storey.lowest; storey != null; storey = storey.nextAbove)
        {
            for (int jointIdx = 0; jointIdx < storey.joints.Count; ++jointIdx)
            {
                WallVec wallVec = null;
                while ((wallVec = storey.joints[jointIdx].ForEachWallVec(wallVec)) != null)
                    wallVec.UpdateDirection();
            }
        }
    }

    public static void FixAllWallOrders()
    {
        for (Storey storey = Storey.lowest; storey != null; storey = storey.nextAbove)
            for (int jointIdx = 0; jointIdx < storey.joints.Count; ++jointIdx)
                storey.joints[jointIdx].FixWallOrder();
    }

    // the boss function that makes sure that each joint has the correct walls, each wall has the correct joints and the lists are correct
    public static void CreateJointStructure()
    {
        Wall.SetAllWallVecSides();
        WallVec.wallSidesHaveBeenSet = true;
        CameraController cameraCtrl = CameraController.self;
        Log("\nCreateJointStructure() - " + cameraCtrl.sceneName);

        Wall wall = null;
        while ((wall = cameraCtrl.ForEachWall(wall)) != null)
        {
            Storey storey = wall.storey;
            Log("\n DoingWall " + wall.name + ", storey " + storey.GetElevation());
            // The next side is fetched before the body, because the body can split walls.
            WallSide wallSide = null, nextSide = wall.ForEachWallSide(wallSide);
            while (nextSide != null)
            {
                wallSide = nextSide;
                nextSide = wall.ForEachWallSide(wallSide);

                // Sides whose vec already has a start joint were handled when an earlier side of
                // the same corner was processed, so each corner gets one joint.
                if (wallSide.isCap || wallSide.discard || wallSide.discardLater || wallSide.GetWallVec().startJoint != null)
                    continue;

                Log("\n Doing " + wallSide.Name("f3"));
                
                Vector3 addition = Vector3.zero;
                Vector3 isectPt, intersection = Vector3.zero;
                bool isFound = false;
                int nextIter = 0, maxIter = 50; // just to be sure
                List<WallSide> allSides = new List<WallSide>();
                WallSide other = wallSide, prevWall = null, tWall = null, xWall = null;
                Vector3 pt = Vector3.zero;

                // it checks for sides and prev sides whether the d of the start of one to the direction one is positive or negative

                do
                {
                    // make sure we're covering the entire loop
                    other = other.FindSideEndingAt(ref pt, ref isFound);
                    if (other == null || other == wallSide)
                        break;
                    prevWall = other;
                    
                    if (isFound)
                    {
                        Utils.LogAssert(tWall == null, "More than one T-top, how?");
                        tWall = other;
                        Log(" Bypassing " + other.Name("f3"));
                        Log("  That's " + other.GetWallVec().Name());
                    }
                    else
                    {
                        // The other side reached here is not a T top. It is the side that follows
                        // in its room.
                        other = other.NextInRoom(true, false);
                        if (other == null)
                            break;

                        // the entire reason that the reverse part of this check exists is for a wall with four sides and rounded corners actually
                        if (Vector3.Dot(other.PrevInWall(true).dir, other.dir) > 0.0)
                            xWall = other;

                        // at wall *vec* level this IS the intersection in wallSideToNext.dir * 0.5f, probably always accurate compared to I think 2D segment intersection
                        // also, we're treating points as being on ceiling-plan level (Y = 0), which seems to be what we're already doing
                        prevWall.GetIntersectionPt(out isectPt, WhichEnd.End, other, null, MayExtend.Both, -prevWall.wall.thickness / 2, -other.wall.thickness / 2);

                        if (nextIter > 0 && !Utils.AlmostEqual(isectPt, intersection, 0.05f))
                            Utils.LogError("Intersections don't match: " + prevWall.name + " and " + other.name + ": " + intersection.ToString("f3") + " != " + isectPt.ToString("f3") + ", Scene " + cameraCtrl.sceneName);

                        intersection = isectPt;
                        addition += isectPt;
                        ++nextIter;

                        Log(" Adding " + other.Name("f3"));
                        Log("  That's " + other.GetWallVec().Name());
                        
                        allSides.Add(other);
                    }
                }
                while (other != wallSide && maxIter-- > 0);
                
                
                Utils.LogAssert(nextIter > 0, "numPts == 0");
                if (nextIter > 0)
                {
                    // The joint sits at the average of the intersections. For example, (1, 0, 2),
                    // (1, 0, 2) and (1.02, 0, 2) give about (1.0067, 0, 2).
                    addition /= nextIter;
                    Log("  " + wallSide.Name("f3") + ": " + nextIter + " pts, joint " + addition.ToString("f2"));
                    Log("   tee " + (tWall != null ? tWall.Name("f3") : "null"));

                    // we're doing a T structure; the joint should be located at the end of tWall, so we must split *in the other direction, from tWall.start
                    if (tWall != null)
                    {
                        // Splitting the T top at the joint adds the side after it to this joint's
                        // walls.
                        if (tWall.wall.Split(addition, true, true, true) != null)
                        {
                            WallSide tWallNext = tWall.nextInRoom;
                            Log("  Adding tee " + tWallNext.Name("f3"));
                            allSides.Add(tWallNext);
                        }
                        else
                        {
                            Utils.LogError("  Split failed " + tWall.Name("f3"));
                        }

                        // the else-if below uses addition as well.
                        // if we didn't find a T but an X (4 wall sides overlapping), we split as well!
                    }
                    else if (xWall != null)
                    {
                        Log("  X-intersection: " + xWall.Name("f3"));
                        if (xWall.wall.Split(addition, true, true, true) == null)
                            Utils.LogError("  X-intersection Split failed " + xWall.Name("f3"));
                    }

                    // the new joint
                    addition.y = 0f;
                    WallJoint tempJoint = new WallJoint(addition, storey);

                    if (cameraCtrl.jointLoggingEnabled)
                    {
                        Log("WallVecs at joint, pre:");
                        for (int vecIdx = 0; vecIdx < allSides.Count; ++vecIdx)
                            Log(" " + vecIdx + ": " + allSides[vecIdx].GetWallVec().LongName());
                    }
                    
                    // and the WallVecs that use it, in the correct order 
                    for (int sideIdx = 0; sideIdx < allSides.Count; ++sideIdx)
                        tempJoint.AddWall(allSides[sideIdx].GetWallVec(), UpdateOptions.DontUpdate);

                    tempJoint.SetAlignmentOffsets();

                    if (cameraCtrl.jointLoggingEnabled)
                    {
                        Log("WallVecs at joint, post:");
                        for (int vecIdx = 0; vecIdx < allSides.Count; ++vecIdx)
                            Log(" " + vecIdx + ": " + allSides[vecIdx].GetWallVec().LongName());
                    }
                }
            }
        }

        // set up room wallVec pointers
        ArchRoom room = null;
        while ((room = cameraCtrl.ForEachRoom(room, true)) != null)
            if (room.firstSide != null) // should usually go first, but just in case
                room.firstWallVec = room.firstSide.GetWallVec();
        
        // Directions must be current before wall orders are sorted by angle. FixWallOrder raises
        // ConnectionChanged on every vec, and CancelPendingConnectionChanges discards those.
        UpdateAllWallVecDirections();
        FixAllWallOrders();
        Wall.UpdateWallTransforms();
        WallVec.CancelPendingConnectionChanges();
    }

    /// <summary>
    /// maxDist of 0.001 or less picks the nearest joint within that radius. A larger maxDist
    /// accepts a joint when _pt lies within maxDist of the faces of two non-parallel walls, or of
    /// one wall's face and its end across the wall. Among accepted joints, the nearest by squared
    /// distance wins, without a radius limit.
    /// </summary>
    public static WallJoint Find(Storey storey, Vector3 _pt, float maxDist = 0.001f, WallJoint ignoreJoint = null)
    {
        _pt.y = 0f;
        
        if (!storey)
            storey = CameraController.self.currentStorey;
        if (!storey || storey.joints == null)
            return null;
        float maxDistSqr = maxDist * maxDist;
        float dist, d;
        float bestD = float.MaxValue;
        Vector3 normal;
        WallJoint thisJoint;
        WallJoint bestJoint = null;

        for (int jointIdx = 0; jointIdx < storey.joints.Count; ++jointIdx)
        {
            thisJoint = storey.joints[jointIdx];
            if (ignoreJoint == thisJoint)
                continue;

            WallVec wallVec = null, snapVec = null;
            d = float.MaxValue;

            if (maxDist > 0.001f)
            {
                Vector3 prevNormal = Vector3.zero;
                while ((wallVec = thisJoint.ForEachWallVec(wallVec)) != null)
                {
                    if (wallVec.startJoint == null || wallVec.endJoint == null)
                        continue;

                    normal = wallVec.GetNormal(_pt);
                    if (Utils.AlmostZero(normal, 0.001f))
                        continue;
                    // Normals with |dot| above 0.9, within about 26°, count as the same wall, so
                    // one straight run cannot provide both faces.
                    if (snapVec != null && Mathf.Abs(Vector3.Dot(normal, prevNormal)) > 0.9f)
                        continue; // the same wall twice
                    dist = Mathf.Abs(Vector3.Dot(_pt - wallVec.offsetStartPt, normal));
                    // The distance is measured to the wall face rather than its centre line, and
                    // clamped at 0 inside the wall. For example, a point 0.15 from the centre of a
                    // 0.2-thick wall is 0.05 away.
                    dist -= wallVec.wall.thickness / 2; // snapping to centers isn't really desireable
                    if (dist < 0f)
                        dist = 0f;

                    if (dist <= maxDist)
                    {
                        if (snapVec != null)
                            break;
                        snapVec = wallVec;
                        prevNormal = normal;
                    }
                }
                if (snapVec == null)
                    continue;

                // A null wallVec here means no second wall qualified. The single wall is then also
                // checked lengthwise from the joint.
                if (wallVec == null) // only one wall
                {
                    normal = snapVec.GetDirection(_pt, SubdivisionType.Smooth);
                    dist = Mathf.Abs(Vector3.Dot(_pt - thisJoint.pt, normal));
                    if (dist <= maxDist)
                        wallVec = snapVec; // don't give up
                }

                if (wallVec != null)
                    d = (_pt - thisJoint.pt).sqrMagnitude;
            }
            else
            {
                d = (_pt - thisJoint.pt).sqrMagnitude;
                if (d > maxDistSqr)
                    continue;
            }

            if (d < bestD)
            {
                bestD = d;
                bestJoint = thisJoint;
            }
        }
        return bestJoint;
    }

    public WallVec FindWallVec(WallJoint endJoint)
    {
        WallVec wallVec = null;
        while ((wallVec = ForEachWallVec(wallVec)) != null)
            if (wallVec.endJoint == endJoint)
                return wallVec;
        return null;
    }

    #region Find
    // find any wallVecs on this joint that run (almost) parallel with a given vector
    public WallVec FindParallelWallVec(Vector3 dir, WallVec sourceVec = null, bool treatCurvesAsStraight = false)
    {
        if (!treatCurvesAsStraight && sourceVec != null && sourceVec.IsCurved())
            return null;

        WallVec wallVec = null;
        while ((wallVec = ForEachWallVec(wallVec)) != null)
            if (wallVec != sourceVec && Utils.AlmostParallel(wallVec.dir, dir, 0.001f))
                if (treatCurvesAsStraight || !wallVec.IsCurved())
                    return wallVec;
        return null;
    }

    public bool IsNeighbour(WallJoint joint) // is a joint a neighbour of this one?
    {
        WallVec wallVec = null;
        while ((wallVec = ForEachWallVec(wallVec)) != null)
            if (joint == wallVec.endJoint)
                return true;
        return false;
    }

    public bool IsNeighbour(List<MovingWallInfo> wallInfos) // is a joint a neighbour of this one?
    {
        if (wallInfos == null)
            return false;
        for (int wallInfoIdx = 0; wallInfoIdx < wallInfos.Count; ++wallInfoIdx)
            if (this == wallInfos[wallInfoIdx].wallVec.endJoint)
                return true;
        return false;
    }
    #endregion

    // store alignment offsets (see the variable for details) from Join-Create-Junction stuff
    public void SetAlignmentOffsets()
    {
        WallVec wallVec = null; // not really *vec i.e. direction
        while ((wallVec = ForEachWallVec(wallVec)) != null)
        {
            WallSide wallSide = wallVec.wallSide;
            if (wallSide == null)
                continue;
            
            WallVec sideFlipVec = null;
            while ((sideFlipVec = ForEachWallVec(sideFlipVec)) != null)
            {
                if (sideFlipVec == wallVec)
                    continue;
                WallSide otherSide = sideFlipVec.wallSide;
                if (otherSide == null)
                    continue;
                if (!Utils.AlmostParallel(otherSide.dir, wallSide.dir, 0.001f))
                    continue;
                if (wallVec.otherWay.wallSide == null)
                    continue;
                
                Vector3 normal = wallSide.GetNormal(pt);
                Vector3 sideCenter = (wallSide.start + wallVec.otherWay.wallSide.end) / 2;
                wallVec.alignmentOffset = Vector3.Dot(sideCenter - pt, normal);
                break;
            }
        }
    }
    
    public void OptimisePosition()
    {
        if (!CameraController.self.enableOptimiseJoints)
            return;

        // get parallel joints (ignore non-straight)
        List<List<WallVec>> parallelWalls = new List<List<WallVec>>();                                   // parallelWalls[i][wIdx]
        int i, wIdx, cIdx;
        WallVec wallVec = null;
        while ((wallVec = ForEachWallVec(wallVec)) != null)
        {
            for (i = 0; i < parallelWalls.Count; ++i)
                if (wallVec.curve.AlmostParallel(parallelWalls[i][0].curve, 0.001f))
                    break;
            if (i >= parallelWalls.Count)
                parallelWalls.Add(new List<WallVec>());
            parallelWalls[i].Add(wallVec);
        }
        
        WallVec firstVec = null, secondVec = null;
        Vector3 firstPt = Vector3.zero, secondPt = Vector3.zero;

        // try to find two straight orthogonals that have unique X or Z coordinates
        for (i = 0; i < parallelWalls.Count; ++i)
        {
            if (parallelWalls[i].Count > 1)
                continue;
            wallVec = parallelWalls[i][0];
            if (wallVec.IsCurved())
                continue;
            if (!Utils.AlmostParallel(wallVec.dir, Vector3.right, 0.001f) &&
                !Utils.AlmostParallel(wallVec.dir, Vector3.forward, 0.001f))
                continue;
            if (firstVec == null)
            {
                firstVec = wallVec;
                firstPt = wallVec.offsetStartPt;
            }
            else if (Utils.AlmostZero(Vector3.Dot(wallVec.dir, firstVec.dir), 0.5f))
            {
                secondVec = wallVec;
                secondPt = wallVec.offsetStartPt;
                break;
            }
        }
        
        if (secondVec == null)
        {
            // try to find ANY two straight orthogonals
            float bestAngle = 0.99f; // a little imperfect but whatever
            float an;
            for (i = 0; i < parallelWalls.Count; ++i)
            {
                wallVec = parallelWalls[i][0];
                if (wallVec == firstVec)
                    continue;
                if (parallelWalls[i].Count > 1 && !wallVec.IsCurved())
                    continue;
                if (firstVec == null)
                {
                    // don't pick point as a joint as optimise immediately fails, and... again, just don't
                    firstVec = wallVec;
                    firstPt = wallVec.offsetStartPt;
                }
                else
                {
                    an = Mathf.Abs(Vector3.Dot(wallVec.dir, firstVec.dir));
                    if (an < bestAngle)
                    {
                        bestAngle = an;
                        secondVec = wallVec;
                        secondPt = wallVec.offsetStartPt;
                    }
                }
            }
        }

        if (secondVec == null)
        {
            // try to find two walls that have the same X or Z coordinate, using one of the parallelWalls entries for reference but no other walls, because we actually want one of the others because the entry's offsetPt, which is always the first wallVec's, has to sit nicely between BOTH its neighbours
            for (i = 0; i < parallelWalls.Count; ++i)
            {
                wallVec = parallelWalls[i][0];
                if (parallelWalls[i].Count == 1 || wallVec.IsCurved())
                    continue;

                // get perpendicular of this ref wallVec and use total thickness to test for overlaps with other walls
                Vector3 perp = wallVec.GetNormal(pt);
                float dMin, dMax;
                float dBestMax = float.MinValue;
                float dBestMin = float.MaxValue;
                // The band that all walls in the group share across the wall is computed. For
                // example, centres at 0 and 0.05 with thickness 0.2 give the intervals [-0.1, 0.1]
                // and [-0.05, 0.15]. The largest lower bound is -0.05 and the smallest upper bound
                // is 0.1, so the shared centre is 0.025.
                for (cIdx = 0; cIdx < parallelWalls[i].Count; ++cIdx)
                {
                    wallVec = parallelWalls[i][cIdx];
                    float proj = Vector3.Dot(wallVec.offsetStartPt, perp);
                    dMin = proj - wallVec.wall.thickness / 2;
                    dMax = proj + wallVec.wall.thickness / 2;
                    if (dMin > dBestMax)
                        dBestMax = dMin;
                    if (dMax < dBestMin)
                        dBestMin = dMax;
                }

                Vector3 sharedPt = (dBestMax + dBestMin) / 2 * perp;
                wallVec = parallelWalls[i][0];
                // The across-wall component comes from the band, and the along-wall component is
                // kept from the current pt.
                sharedPt += Vector3.Dot(pt, wallVec.dir) * wallVec.dir; // centered on the previous pt along the normal dir

                if (firstVec == null)
                {
                    firstVec = wallVec;
                    firstPt = sharedPt;
                }
                else
                {
                    secondVec = wallVec;
                    secondPt = sharedPt;
                    break;
                }
            }
        }

        if (firstVec == null)
            return;

        Vector3 newPt = Vector3.zero;

        if (secondVec == null)
        {
            // just use the common pt, as it can't be anything else
            newPt = firstPt;
        }
        else
        {
            // The curves are offset by minus their radial offset at the chosen points, so the
            // intersection lies on lines through firstPt and secondPt. If no intersection is
            // found, nothing changes.
            float firstOffset = -firstVec.curve.RadialOffset(firstPt);
            float secondOffset = -secondVec.curve.RadialOffset(secondPt);
            if (!firstVec.curve.GetIntersectionPt(out newPt, WhichEnd.Start, secondVec.curve, null, MayExtend.Both, firstOffset, secondOffset))
                return;
        }

        if (CameraController.self.logJointOptimise)
        {
            Utils.Log("OptimisePosition " + index + ": " + pt.ToString("f3") + " -> " + newPt.ToString("f3") + ", " + description);
            Utils.Log(" firstVec " + firstVec.Name() + ", dir " + firstVec.dir.ToString("f3"));
            Utils.Log(" firstPt " + firstPt.ToString("f3"));
            if (secondVec != null)
            {
                Utils.Log(" secondVec " + secondVec.Name() + ", dir " + secondVec.dir.ToString("f3"));
                Utils.Log(" secondPt " + secondPt.ToString("f3"));
            }
            for (wIdx = 0; wIdx < parallelWalls.Count; ++wIdx)
            {
                Utils.Log("  parallelWalls[" + wIdx + "], " + parallelWalls[wIdx].Count + " walls");
                for (cIdx = 0; cIdx < parallelWalls[wIdx].Count; ++cIdx)
                {
                    wallVec = parallelWalls[wIdx][cIdx];
                    Utils.Log("   " + cIdx + ": " + parallelWalls[wIdx][cIdx].Name());
                }
            }
        }

        // for processed walls, update the aligned offset to smooth out the creation of gaps when moving walls without a corner pt
        wallVec = null;
        while ((wallVec = ForEachWallVec(wallVec)) != null)
        {
            if (FindParallelWallVec(wallVec.dir, wallVec) == null)
            {
                wallVec.alignmentOffset = 0; // in case of obsolete orth joining with multiple short ends like a T
                continue;
            }
                
            float oldOffset = wallVec.alignmentOffset;
            float newOffset = oldOffset + -Vector3.Dot(newPt - pt, wallVec.GetNormal(pt));
            if (Utils.AlmostZero(newOffset, 0.001f))
                newOffset = 0f;
            if (CameraController.self.logJointOptimise)
                Utils.Log("  " + wallVec.Name() + ": alignment " + wallVec.alignmentOffset + " -> " + newOffset);
            wallVec.alignmentOffset = newOffset;
        }
        
        pt = newPt;
    }
    
    /// <summary>
    /// This only queues the joints; OptimiseRequiredPositions does the work.
    /// </summary>
    public static void OptimiseAllPositions()
    {
        for (Storey storey = Storey.lowest; storey != null; storey = storey.nextAbove)
        {
            for (int jointIdx = 0; jointIdx < storey.joints.Count; ++jointIdx)
            {
                WallJoint wallJoint = storey.joints[jointIdx];
                wallJoint.NeedOptimise();
            }
        }
    }

    /// <summary>
    /// This is true when every wall except ignoreVec runs in one shared direction, which is
    /// returned in safeDir, or zero when there is none. A wall parallel to ignoreVec fails unless
    /// allowParallelWalls is set.
    /// </summary>
    public bool CanMoveSafely(WallVec ignoreVec, out Vector3 safeDir, bool allowParallelWalls = false)
    {
        safeDir = Vector3.zero;

        bool foundVec = false;
        // check if there are no walls at another angle
        WallVec wallVec = null;
        while ((wallVec = ForEachWallVec(wallVec)) != null)
        {
            if (wallVec == ignoreVec)
                continue;
            if (ignoreVec != null && Utils.AlmostParallel(wallVec.dir, ignoreVec.dir, 0.001f))
            {
                if (allowParallelWalls)
                    continue;
                return false;
            }
            if (!foundVec)
            {
                foundVec = true;
                safeDir = wallVec.dir;
            }
            else if (!Utils.AlmostParallel(wallVec.dir, safeDir, 0.001f))
                return false;
        }

        return true;
    }

    #region Move
    // these functions can be called once each to move a tracking joint around the space, snapping points when needed
    // or you can call the simpler and atomic Move, which after execution removes the tracking joint
    // don't forget to call OptimisePosition at some point to keep the structure running smoothly

    public void StartMove(bool updateUndo = false)
    {
        if (updateUndo)
        {
            UndoAction.Log("WallJoint.StartMove: " + pt);
            UndoAction.StartLongAction();
            UndoAction.Open(UndoType.MoveCorner);
        }

        Predictor.RemoveAllPredictors();

        // Optimising is suspended for the whole move. Queued joints stay queued until EndMove
        // turns it back on.
        allowOptimise = false;
        movingWallInfos = new List<MovingWallInfo>();
        movingWalls = new HashSet<Wall>();
        WallVec wallVec = null;
        while ((wallVec = ForEachWallVec(wallVec)) != null)
        {
            // store delta info for wall
            MovingWallInfo wallInfo = new MovingWallInfo();
            wallInfo.wallVec = wallVec;
            wallInfo.origLength = wallVec.Length();
            wallInfo.prevLength = wallInfo.origLength;
            wallInfo.origDir = wallVec.dir;
            wallInfo.dir = wallVec.dir;

            // get wall object snapping info
            wallInfo.mountedObjs = new List<MovingWallObject>();
            wallInfo.snappedObjs = new List<MovingWallObject>();
            Wall wall = wallVec.wall;
            ObjectInfo objInfo;
            WallSide wallSide = null;
            while ((wallSide = wall.ForEachWallSide(wallSide)) != null)
            {
                for (int childIdx = 0; childIdx < wallSide.transform.childCount; ++childIdx)
                {
                    Transform child = wallSide.transform.GetChild(childIdx);
                    objInfo = child.GetComponent<ObjectInfo>();
                    if (objInfo == null)
                        continue;
                    MovingWallObject wallObject = new MovingWallObject();
                    wallObject.objInfo = objInfo;
                    wallObject.snapAngle = objInfo.transform.eulerAngles.y - wall.transform.eulerAngles.y;
                    wallObject.dist = wall.GetDistanceFromWorldPt(child.position);
                    wallInfo.mountedObjs.Add(wallObject);
                }
            }

            objInfo = wall.storey.firstObject;
            for (; objInfo != null; objInfo = objInfo.nextInStorey)
            {
                if (!objInfo.IsSnappedToWall(wall))
                    continue;
                MovingWallObject wallObject = new MovingWallObject();
                wallObject.objInfo = objInfo;
                wallObject.snapAngle = objInfo.transform.eulerAngles.y - wall.transform.eulerAngles.y;
                wallObject.dist = wall.GetDistanceFromWorldPt(objInfo.transform.position);
                wallInfo.snappedObjs.Add(wallObject);
            }

            movingWallInfos.Add(wallInfo);
            movingWalls.Add(wallInfo.wallVec.wall);
        }

        snappedToJoint = null;
        snappedToWallVec = null;
        snappedToWallVec2 = null;
        movingJointPosOK = true;
        SketchLog("\nStartMove() joint " + index + " " + pt);
    }

    // finishes the movement: after this, there should be no non-applied temp changes (in theory, in practice a non-fatal problem may still exist)
    public static void EndMove(bool considerMerging = true)
    {
        int i;
        if (snappedToJoint != null)
        {
            snappedToJoint.DeleteJoint();
            
            // clean up
            for (i = 0; i < movingWallInfos.Count; ++i)
            {
                WallVec wallVec = movingWallInfos[i].wallVec;
                if (wallVec != null && (wallVec.startJoint == null || wallVec.endJoint == null || wallVec.startPt == wallVec.endPt))
                    Wall.DeleteWall(wallVec.wall, false, false);
            }
        }
        // Merging runs only on walls still valid after the clean-up above.
        if (considerMerging && movingWallInfos != null) // seems to cause BigTops if applied when structure was already invalid BEFORE movement, but that should never be allowed to happen
        {
            for (i = 0; i < movingWallInfos.Count; ++i)
            {
                WallVec wallVec = movingWallInfos[i].wallVec;
                if (wallVec == null)
                    continue;
                if (!BaseObject.IsValid(wallVec.wall))
                    continue;
                wallVec.wall.FixNeighbouringSideLengths(false);
                wallVec.otherWay.ConsiderMerging(null, true, false, true, false);
                wallVec.ConsiderMerging(null, true, false, true, false);
            }
        }
        allowOptimise = true;
        movingWallInfos = null;
        movingWalls = null;
        snappedToJoint = null;
        snappedToWallVec = null;
        snappedToWallVec2 = null;
        SnapItems.Clear();
    }

    bool MovePrivate(Vector3 newPt, bool doSnap = true, Wall keepAngleWall = null, bool considerMerging = true, float snapDist = 0.50f, bool interactive = true)
    {
        // With no move session open, this call wraps itself in StartMove/EndMove as a one-shot,
        // non-interactive move. The finally block resets the static move state even on exceptions.
        if (movingWallInfos == null)
        {
            StartMove();
            try
            {
                movingJointPosOK = MovePrivate(newPt, doSnap, keepAngleWall, considerMerging, snapDist, false);
            }
            finally
            {
                EndMove(considerMerging);
            }
            return movingJointPosOK;
        }
        
        if (movingWallInfos == null)
        {
            return false;
        }
        
        SketchLog("\n Move() " + index + " " + pt + " to " + newPt + ", doSnap " + doSnap + ", keepAngleWall " + (keepAngleWall ? keepAngleWall.wallVecs[0].ShortName(): "null"));

        // This local copy shadows the prevPt field and holds the position at entry. The wall-vec
        // unsnap below restores it before the split halves are merged.
        Vector3 prevPt = pt;
        newPt.y = pt.y;
        float snapDistP3 = snapDist * 3f;
        float dist, myWallProj, theirWallProj;
        SnapItems.Clear();
        int wallInfoIdx;

        // in interactive mode, try to snap to something
        WallVec bestWallVec = null;
        WallJoint bestJoint = null;
        if (doSnap)
        {
            float bestSnapDist = float.MaxValue;
            Vector3 diffSqr;

            // keep old snapped to pos
            if (snappedToJoint != null)
            {
                // so we don't have to worry about being too sure on if we've actually moved or not,
                // just test for our proximity to the snapping point
                diffSqr = newPt - snappedToJoint.pt;
                float magnitude = diffSqr.magnitude;
                if (magnitude < snapDist)
                {
                    newPt = snappedToJoint.pt;
                    bestSnapDist = magnitude;
                    bestJoint = snappedToJoint;
                    SketchLog("  Still close to snap point "+ bestJoint.index);
                }
            }

            // The candidate position is applied before the search so that UpdateDirection and the
            // offset points below are computed against it.
            pt = newPt;
            for (wallInfoIdx = 0; wallInfoIdx < movingWallInfos.Count; ++wallInfoIdx)
            {
                MovingWallInfo wallInfo = movingWallInfos[wallInfoIdx];
                WallVec wallVec = wallInfo.wallVec;

                if (wallVec.startJoint == null || wallVec.endJoint == null || wallVec.startPt == wallVec.endPt)
                    continue;
                
                wallVec.UpdateDirection();
                // wallVec starts at this joint, so dir points from the far end toward the moving
                // joint. start is the far end, and currLength is the wall length along that ray.
                Vector3 dir = -wallVec.dir;
                Vector3 start = wallVec.offsetEndPt;
                Vector3 movingWallStart = wallVec.offsetStartPt;
                Vector3 movingWallPerp = Utils.CounterClock90(dir);
                
                Vector3 intersection;
                
                float currLength = Vector3.Dot(movingWallStart - start, dir);
                {
                    // add snap lines
                    SnapItems.AddLine(SnapLineType.AlongWall, movingWallStart, start, wallInfo.origDir, snapDistP3, snapDist, false);
                    SnapItems.AddLine(SnapLineType.AxisAligned, movingWallStart, start, Vector3.right, snapDistP3, snapDist, false);
                    SnapItems.AddLine(SnapLineType.AxisAligned, movingWallStart, start, Vector3.forward, snapDistP3, snapDist, false);

                    // find a point to snap to based on whether a line hits another wall
                    dist = Mathf.Abs(Vector3.Dot(movingWallStart - start, dir));
                    // A moving wall shorter than snapDist snaps the joint onto its own far end,
                    // collapsing the wall.
                    if (dist < snapDist && dist < bestSnapDist)
                    {
                        bestSnapDist = dist;
                        bestJoint = wallVec.endJoint;
                        bestWallVec = null;
                    }
                    
                    for (Wall otherWall = storey.firstWall; otherWall != null; otherWall = otherWall.nextWall)
                    {
                        if (!movingWalls.Contains(otherWall)) // don't EVER snap to ourselves
                        {
                            WallVec otherWallVec = otherWall.wallVecs[0];
                            WallJoint startJoint = otherWallVec.startJoint, endJoint = otherWallVec.endJoint;
                            // When still snapped to a joint, walls touching this joint are
                            // skipped, unless bestJoint has already moved away from
                            // snappedToJoint.
                            if (snappedToJoint == null || bestJoint != snappedToJoint || (startJoint != this && endJoint != this))
                            {
                                if (startJoint != null && endJoint != null && 
                                    !otherWallVec.startJoint.IsNeighbour(movingWallInfos) && !otherWallVec.endJoint.IsNeighbour(movingWallInfos))
                                {
                                    Vector3 otherWallStart = otherWallVec.offsetStartPt;
                                    Vector3 otherWallEnd = otherWallVec.offsetEndPt;
                                    // This wall already touches the moving joint through an
                                    // earlier snap. Its ends are replaced by the snapped joint, or
                                    // by the pre-split segment, so the test uses the geometry the
                                    // snap started from rather than the moved point.
                                    if (startJoint == this || endJoint == this) // so the moving one is still either end, but moving another way or another wallVec
                                    {
                                        if (snappedToJoint != null)
                                        {
                                            if (startJoint == this)
                                            {
                                                startJoint = snappedToJoint;
                                                otherWallStart = snappedToJoint.pt;
                                            }
                                            else
                                            {
                                                endJoint = snappedToJoint;
                                                otherWallEnd = snappedToJoint.pt;
                                            }
                                        }
                                        // ... or another wall vec entirely, in which case we already have the origin
                                        else
                                        {
                                            if (snappedToWallVec == null) // no ifs when moving corners tho...
                                                continue;
                                            startJoint = snappedToWallVec.startJoint;
                                            endJoint = snappedToWallVec2.endJoint;
                                            otherWallStart = origSnapWallStart;
                                            otherWallEnd = origSnapWallEnd;
                                        }
                                    }
                                    
                                    diffSqr = otherWallEnd - otherWallStart;
                                    Vector3 otherWallDir = diffSqr.normalized;

                                    bool isCurve = wallVec.IsCurved() || otherWallVec.IsCurved();

                                    // the if checks for acceptable intersections, not already being too far away etc
                                    if (isCurve == false &&
                                        Utils.IsectRaysXZ(out intersection, start, dir, otherWallStart, otherWallDir) ||
                                        isCurve == true && wallVec.GetIntersectionPt(out intersection, WhichEnd.Start, otherWallVec, null, MayExtend.Self, 0f, 0f))
                                    {
                                        dist = Vector3.Dot(intersection - start, dir);
                                        if (dist >= 0.001f)
                                        {
                                            float offset;
                                            string addMessage;
                                            
                                            if (!isCurve)
                                            {
                                                // This is the half-thickness difference between the
                                                // two walls. For example, thicknesses 0.3 and 0.1
                                                // give 0.1. Snap lines are added at both face
                                                // positions, intersection ± dDiff along dir, and the
                                                // second is skipped when the thicknesses match.
                                                float dDiff = (otherWallVec.wall.thickness - wallVec.wall.thickness) / 2;

                                                // here check for some Ts that hit off the direction of crossing. This is intended to make snapping a lot more natural.
                                                float lineDist = Mathf.Abs(dist - currLength - dDiff);
                                                if (lineDist < snapDistP3)
                                                {
                                                    float snapDoubleQ = Utils.Ratio(lineDist, snapDistP3, snapDist);
                                                    SnapItems.AddLine(0, intersection - dDiff * dir, otherWallDir, snapDoubleQ);
                                                }

                                                if (!Utils.AlmostZero(dDiff, 0.001f))
                                                {
                                                    lineDist = Mathf.Abs(dist - currLength + dDiff);
                                                    if (lineDist < snapDistP3)
                                                    {
                                                        float snapDoubleQ = Utils.Ratio(lineDist, snapDistP3, snapDist);
                                                        SnapItems.AddLine(0, intersection + dDiff * dir, otherWallDir, snapDoubleQ);
                                                    }
                                                }
                                            }
                                            
                                            // dist now becomes the gap between the hit point and
                                            // the moving end along the wall. A hit farther than
                                            // half the other wall's thickness plus snapDist is
                                            // ignored.
                                            dist = Mathf.Abs(dist - currLength);
                                            if (dist > otherWallVec.wall.thickness / 2 + snapDist) // only respond if within a current length or so, because otherwise we're way off snapping TO a line when we can't even TOUCH the line
                                                continue;

                                            float testLength = Vector3.Dot(otherWallEnd - otherWallStart, otherWallDir);
                                            
                                            if (isCurve)
                                            {
                                                // that's a slightly bad mmorization but I don't know how to express what it actually is, but it means the same, that along the OTHER wallVec, which way is it fitting: left or right?
                                                offset = testLength / 2;
                                                if (Utils.AlmostEqual(intersection, otherWallStart, snapDist))
                                                {
                                                    diffSqr = intersection - otherWallStart;
                                                    offset = diffSqr.magnitude;
                                                }
                                                else if (Utils.AlmostEqual(intersection, otherWallEnd, snapDist))
                                                {
                                                    diffSqr = intersection - otherWallEnd;
                                                    offset = testLength + diffSqr.magnitude;
                                                }
                                            }
                                            else
                                            {
                                                // offset is the hit position along the other wall,
                                                // with 0 at otherWallStart and testLength at
                                                // otherWallEnd. Hits more than snapDist beyond
                                                // either end are dropped.
                                                offset = Vector3.Dot(intersection - otherWallStart, otherWallDir);
                                                if (offset < -snapDist || offset > testLength + snapDist)
                                                    continue;
                                            }
                                            
                                            // Beyond either end, the snap distance becomes the
                                            // distance from the moving end to that wall end.
                                            if (offset < 0f)
                                            {
                                                diffSqr = movingWallStart - otherWallVec.startPt;
                                                dist = diffSqr.magnitude;
                                            }

                                            if (offset > testLength)
                                            {
                                                diffSqr = movingWallStart - otherWallVec.endPt;
                                                dist = diffSqr.magnitude;
                                            }

                                            if (dist < bestSnapDist && dist < snapDist)
                                            {
                                                newPt = intersection;
                                                bestSnapDist = dist;
                                                bestWallVec = otherWallVec;
                                                bestJoint = null;

                                                addMessage = "  Hit " + bestWallVec.Name() + ", newPt " + newPt;
                                                // A hit within snapDist of either end snaps to that
                                                // end's joint instead of splitting the wall, unless
                                                // that joint is this one.
                                                if (offset < snapDist)
                                                {
                                                    addMessage += ", near start";
                                                    if (startJoint != this)
                                                    {
                                                        bestJoint = startJoint;
                                                        newPt = bestJoint.pt;
                                                        addMessage += ", joint " + bestJoint.index;
                                                    }
                                                }
                                                else if (offset > testLength - snapDist)
                                                {
                                                    addMessage += ", near end";
                                                    if (endJoint != this)
                                                    {
                                                        bestJoint = endJoint;
                                                        newPt = bestJoint.pt;
                                                        addMessage += ", joint " + bestJoint.index;
                                                    }
                                                }
                                                addMessage += ", d " + dist.ToString("f2") +
                                                              ", len " + currLength.ToString("f2") +
                                                              ", d2 " + offset.ToString("f2") +
                                                              ", len2 " + testLength.ToString("f2");
                                                SketchLog(addMessage);
                                            }
                                        }
                                    }

                                    // not an intersection... how about a 90-degree snap?
                                    // at this point partial walls aren't taken into consideration, only full walls - though other sections of split walls are, and we've turned off sideways snapping to split walls
                                    else if (isCurve == false)
                                    {
                                        Vector3 midOtherWallVec = otherWallVec.offsetMidPt;
                                        Vector3 midThisWallVec = wallVec.offsetMidPt;
                                        
                                        // End-to-end snapping needs the other wall's midpoint
                                        // ahead of the far end along dir.
                                        if (Vector3.Dot(midOtherWallVec - start, dir) < 0f) // don't connect when too close, which is bad visually and can cause duplicate walls to be deleted. It was honestly probably a placeholder.
                                            continue;
                                        
                                        // The other wall is flipped so that its start is the end
                                        // facing the moving joint and its direction matches dir.
                                        if (Vector3.Dot(otherWallDir, dir) < 0f)
                                        {
                                            otherWallVec = otherWallVec.otherWay;
                                            startJoint = otherWallVec.startJoint;
                                            endJoint = otherWallVec.endJoint;
                                            Utils.Swap(ref otherWallStart, ref otherWallEnd);
                                            otherWallDir = -otherWallDir;
                                        }

                                        // check alignment: are the two lines close enough at their thickest edges, at their middles perpendicular to the walls
                                        myWallProj = Vector3.Dot(midThisWallVec, movingWallPerp);
                                        theirWallProj = Vector3.Dot(midOtherWallVec, movingWallPerp);
                                        float myThickness = wallVec.wall.thickness / 2;
                                        float theirThickness = otherWallVec.wall.thickness / 2;
                                        
                                        // These checks require the two thickness bands, measured
                                        // across the wall with snapDist slack on each side, to
                                        // overlap. For example, with half-thicknesses 0.05 and 0.1
                                        // and snapDist 0.5, centre lines up to 0.65 apart still
                                        // qualify.
                                        if (theirWallProj - theirThickness > myWallProj + myThickness + snapDist)
                                            continue;
                                        if (theirWallProj + theirThickness < myWallProj - myThickness - snapDist)
                                            continue;
                                        
                                        // The distance from the moving end to the other wall's
                                        // start is negative when they overlap, and bestSnapDist is
                                        // clamped to 0 in that case.
                                        dist = Vector3.Dot(otherWallStart - movingWallStart, dir);
                                        if (dist <= snapDist)
                                        {
                                            newPt = otherWallStart;
                                            bestSnapDist = Mathf.Max(dist, 0f);
                                            bestWallVec = otherWallVec;
                                            bestJoint = startJoint;
                                            SketchLog("Snapped end-to-end");
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // add up-down snap lines
                    if (Utils.AlmostParallel(wallInfo.dir, wallInfo.origDir, 0.001f))
                    {
                        dir = -wallInfo.dir;
                        Vector3 sideways = Utils.Clock90(dir);
                        
                        for (int jointIdx = 0; jointIdx < storey.joints.Count; ++jointIdx)
                        {
                            WallJoint snapJoint = storey.joints[jointIdx];
                            if (snapJoint == this)
                                continue;
                            dist = Vector3.Dot(snapJoint.pt - start, dir);
                            if (dist < 0.001f)
                                continue;
                            
                            // don't bother with x/z lines if there are two perpendicular walls in the way
                            if (snapJoint.FindParallelWallVec(sideways) != null)
                            {
                                // corner drag - don't test with self because we don't mind those dragging around
                                int prevWallInfoIdx = 0;
                                for (; prevWallInfoIdx < movingWallInfos.Count; ++prevWallInfoIdx)
                                    if (snapJoint == movingWallInfos[prevWallInfoIdx].wallVec.endJoint)
                                        break;
                                if (prevWallInfoIdx >= movingWallInfos.Count)
                                    continue;
                            }

                            SnapItems.AddLine(SnapLineType.PerpToWall, movingWallStart, snapJoint.pt, sideways, snapDistP3, snapDist, false);
                        }
                    }
                }
            }

            SketchLog("  New joint " + (bestJoint != null ? bestJoint.index : -1) + ", old joint " + (snappedToJoint != null ? snappedToJoint.index : -1));
            SketchLog("  New vec " + (bestWallVec != null ? bestWallVec.ShortName() : "null") + ", old vec " + (snappedToWallVec != null ? snappedToWallVec.ShortName() : "null"));

            // The second half of the wall split on an earlier step counts as the same target as
            // the first half. Without this, sliding across the split point would look like a new
            // target and re-split.
            if (bestWallVec != null && bestWallVec == snappedToWallVec2)
            {
                bestWallVec = snappedToWallVec;
            }

            // swap orig data if we're going in a different direction
            if (bestWallVec != null && bestWallVec != snappedToWallVec)
            {
                origSnapWallStart = bestWallVec.offsetStartPt;
                origSnapWallEnd = bestWallVec.offsetEndPt;
                origSnapWallDir = bestWallVec.dir;
            }
            
            // freeze when we're snapped to joints, to avoid obsolete lockdown removal
            if (bestJoint != null && bestJoint == snappedToJoint)
            {
                SketchLog("   Already snapped to joint, stay snapped");
                pt = snappedToJoint.pt;
                PostProcessMove();
                return movingJointPosOK;
            }
            // freeze when we're snapped to some other wallvec, but actually we can align along that wallsec, so slide around it
            if (bestWallVec != null && bestWallVec == snappedToWallVec && bestJoint == null && snappedToJoint == null)
            {
                movingJointPosOK = true;
                Vector3 tempPt = newPt;
                if (!SnapItems.FindSnapAlongLine(out newPt, newPt, origSnapWallStart, origSnapWallDir, snapDist))
                {
                    Vector3 sideways = Utils.Clock90(origSnapWallDir);
                    newPt += Vector3.Dot(origSnapWallStart - newPt, sideways) * sideways;
                }
                if (CameraController.self.wallSketchLoggingEnabled)
                {
                    SketchLog("   Already snapped to WallVec, stay snapped and slide along: newPt " + tempPt.ToString("f3") + " => " + newPt.ToString("f3") + ", dir " + bestWallVec.ShortName() + " " + bestWallVec.dir.ToString("f3"));
                    SketchLog("   origSnapWallStart: " + origSnapWallStart.ToString("f3") + ", origSnapWallDir " + origSnapWallDir.ToString("f3"));
                    SketchLog("   Sliding along: " + bestWallVec.description);
                }
                SetPt(newPt);
                PostProcessMove();
                return movingJointPosOK;
            }
        }

        // the vector of the wall we're keeping the angle for
        WallVec angleWallVec = null;
        Vector3 prevAngleWallDir = Vector3.zero;
        if (keepAngleWall != null)
        {
            angleWallVec = keepAngleWall.wallVecs[0];
            if (angleWallVec.endJoint != this)
                angleWallVec = angleWallVec.otherWay;
            prevAngleWallDir = angleWallVec.dir;
        }
        
        // unsnap from old position on *any* move
        int i;
        // Any move first undoes the previous joint snap. Walls that were taken over from
        // snappedToJoint go back to it, keeping their alignmentOffset across the re-linking.
        // Degenerate moving walls are then re-attached here.
        if (snappedToJoint != null)
        {
            SketchLog("  Unsnap from " + snappedToJoint.description);
            // The walls are copied into a list first, because re-linking edits the very joint list
            // being walked.
            List<WallVec> tempList = new List<WallVec>();
            WallVec wallVec = null;

            while ((wallVec = ForEachWallVec(wallVec)) != null)
                tempList.Add(wallVec);
            for (i = 0; i < tempList.Count; ++i)
            {
                wallVec = tempList[i];
                if (!movingWalls.Contains(wallVec.wall))
                {
                    float offset = wallVec.alignmentOffset;
                    
                    wallVec.RemoveFromJoint(true);
                    snappedToJoint.AddWall(wallVec);
                    wallVec.alignmentOffset = offset;
                }
                // removal of direction lock or will never be allowed
                if (angleWallVec != null)
                {
                    angleWallVec.otherWay.alignmentOffset = 0f;
                    angleWallVec.UpdateDirection();
                }
            }
            snappedToJoint.SetPt(snappedToJoint.pt);
            
            for (i = 0; i < movingWallInfos.Count; ++i)
            {
                wallVec = movingWallInfos[i].wallVec;
                if (wallVec == null)
                    continue;

                if (wallVec.startJoint == null || wallVec.endJoint == null || wallVec.startPt == wallVec.endPt)
                {
                    float offset = wallVec.alignmentOffset;
                    wallVec.RemoveFromJoint(true);
                    AddWall(wallVec);
                    wallVec.alignmentOffset = offset;
                }
            }
        }
        else if (snappedToWallVec != null)
        {
            SketchLog("  Unsnap from " + snappedToWallVec.description + " and " + snappedToWallVec2.description);
            // Undoing a wall-vec snap first restores the entry position, then merges the two
            // halves created by the split.
            pt = prevPt;
            snappedToWallVec.ConsiderMerging(snappedToWallVec2, false, true, true, false);
        }

        // you may think that if you've just created a wall instance then you can just change it to be a snap to wall, but that has been attempted and no, you can't, at least not like this, because the logic involved tends to set up more obscure problems
        WallVec mainWallVec = movingWallInfos[0].wallVec;
        WallVec paraVec = null;
        snappedToWallVec2 = null;
        
        if (bestJoint != null)
        {
            SketchLog("  Snap to " + bestJoint.description);

            // The target joint is optimised first so that newPt is its settled position before the
            // walls are transferred.
            bestJoint.OptimisePosition();
            newPt = bestJoint.pt;
            bool mainDirectionLock = mainWallVec.LockDirection(true);
            // get things we need to know before the merge
            Vector3 snapVecNormal = mainWallVec.GetNormalUncurved3D();
            Vector3 snapVecEndPt = mainWallVec.offsetEndPt;
            paraVec = bestJoint.FindParallelWallVec(mainWallVec.dir, mainWallVec);

            // hope this call runs quickly...
            Vector3 extendDir = Vector3.zero;
            bool canExtend = false;
            // Extending by intersection is allowed only when no wall at bestJoint continues
            // mainWallVec's line and all of bestJoint's walls share one direction.
            if (paraVec == null)
                canExtend = bestJoint.CanMoveSafely(null, out extendDir);

            bestJoint.FixWallOrder();

            // make sure all of the new WallVecs are correctly locked, and remove locks wherever the locked wallVec is going in the wrong direction
            WallVec wallVec = null;
            // A length-locked vec of bestJoint that has a previous span is unlocked when any wall
            // of this joint ends on the positive side of its normal.
            while ((wallVec = bestJoint.ForEachWallVec(wallVec)) != null)
            {
                if (wallVec.PrevInSpan() != null && wallVec.IsLocked())
                {
                    {
                        Vector3 wallVecNormal = wallVec.GetNormal(newPt);
                        WallVec wallVec2 = null;
                        while ((wallVec2 = ForEachWallVec(wallVec2)) != null)
                        {
                            if (Vector3.Dot(wallVec2.endPt - newPt, wallVecNormal) > 0f)
                            {
                                wallVec.UnlockLength();
                                break;
                            }
                        }
                    }
                }
            }
            
            List<WallVec> tempList = new List<WallVec>();
            wallVec = null;
            while ((wallVec = bestJoint.ForEachWallVec(wallVec)) != null)
                tempList.Add(wallVec);
            for (i = 0; i < tempList.Count; ++i)
            {
                wallVec = tempList[i];
                float offset = wallVec.alignmentOffset;
                // The wall joining bestJoint to this joint has its start here moved onto
                // bestJoint. That leaves both of its ends on bestJoint, so it becomes a
                // zero-length moving wall that EndMove deletes. Every other wall of bestJoint is
                // re-attached to this joint, which leaves bestJoint empty so EndMove can delete
                // it.
                if (wallVec.endJoint == this) // flip direction in case it's just about to be flipped
                {
                    wallVec.otherWay.RemoveFromJoint(false);
                    bestJoint.AddWall(wallVec.otherWay);
                }
                else
                {
                    wallVec.RemoveFromJoint(false);
                    AddWall(wallVec);
                }
                wallVec.alignmentOffset = offset;
            }

            SetPt(newPt);

            // try to fix off-sync angle locked joints
            if (angleWallVec != null)
            {
                if (paraVec != null)
                {
                    // projecting to straighten out a corner near a parallel wall, because we're pulling it in the way and then as the corner is moved...
                    newPt += Vector3.Dot(snapVecEndPt - newPt, snapVecNormal) * snapVecNormal;
                    // ...you can clearly see that the order of topmost walls change. we need to align ourself to the parallel vec rather than fix the order, since the joint's position doesn't matter anymore but the alignment of the corner flip does.
                    FixWallOrder(); // read the order of the walls around the new joint (only actually works if we removed lockdown from broken angles in connected joints, and there are indeed 2 walls left)
                    
                    int weWinFight = -1; // (1) sets alignmentOffset, making the connected joint illogical, (0) gets changed by, or not, by the connected joint, (-1) neutral or not handled e.g. direction locking

                    // The comparison groups as ((nextInJoint == paraVec) != (prevInJoint ==
                    // paraVec)). It is true only when paraVec sits next to mainWallVec on exactly
                    // one side in the joint's cyclic order. When it is on both sides (only two
                    // walls) or on neither, the fight stays undecided.
                    if (mainWallVec.nextInJoint == paraVec != (mainWallVec.prevInJoint == paraVec))
                    {
                        if (mainWallVec.nextInJoint == paraVec)
                            weWinFight = 1; // outside the T, align ourselves
                        else
                            weWinFight = 0; // the <target has to align itself to us
                    }

                    {
                        if (weWinFight == -1 && paraVec.room != null && paraVec.otherWay.room != null && paraVec.isInterior != paraVec.otherWay.isInterior)
                        {
                            if (paraVec.isInterior)
                                weWinFight = 1; // inside the L, do not align ourselves
                            else
                                weWinFight = 0; // outside the L, align the target to us
                        }

                        if (weWinFight >= 0)
                        {
                            // The offset is half the thickness difference. For example, paraVec
                            // 0.3 and main 0.1 give 0.1, or -0.1 when weWinFight is 1. The corner
                            // is then shifted by that amount along the wall normal.
                            mainWallVec.alignmentOffset = (paraVec.wall.thickness - mainWallVec.wall.thickness) / 2;

                            // it's as simple as flipping align out, right?
                            if (weWinFight == 1)
                                mainWallVec.alignmentOffset = -mainWallVec.alignmentOffset;

                            newPt -= mainWallVec.alignmentOffset * snapVecNormal;
                        }
                        else
                        {
                            mainWallVec.alignmentOffset = 0f;
                        }
                    }
                }
                else
                {
                    // intersect the walls, but keep the line we used for projection in sync with the snap vector
                    Vector3 intercept;
                    // This intersects mainWallVec's line through its far end with the shared
                    // direction of bestJoint's walls through newPt.
                    if (canExtend && Utils.IsectRaysXZ(out intercept, snapVecEndPt, mainWallVec.dir, newPt, extendDir))
                        newPt = intercept;
                }
            }
            
            FixWallOrder();
            
            // start with the vector we've got the main order lock from, then adjacent and so on.
            {
                // optimise lock direction for all (like after a join, where a second lock would be required in some cases, eg. into an existing direction-only lock)
                // and optimise length locks wherever
                WallVec prevVec = mainWallVec.prevInRoom;
                WallVec nextVec = mainWallVec.otherWay.nextInRoom;

                if (prevVec != null && prevVec.IsAligned(mainWallVec))
                    prevVec.UnlockLength(false);
                if (mainWallVec.otherWay.IsAligned(nextVec))
                    nextVec.UnlockLength(false); // or if we make several passes optimising lock lengths - which I'm not sure is worth the time
                
                mainWallVec.LockDirection(mainDirectionLock);
            }
        }
        else if (bestWallVec != null)
        {
            SketchLog(" Split wall: " + bestWallVec.description + " at " + newPt);
            // The split point is snapped along the target wall. For a straight wall it is then
            // projected onto the wall's offset line, so the new joint lies exactly on it.
            SnapItems.FindSnapAlongLine(out newPt, newPt, bestWallVec.offsetStartPt, bestWallVec.dir, snapDist);
            if (!bestWallVec.IsCurved())
            {
                Vector3 sideways = Utils.Clock90(bestWallVec.dir);
                newPt += Vector3.Dot(bestWallVec.offsetStartPt - newPt, sideways) * sideways;
            }

            SetPt(newPt);
            // Split inserts this joint into the target wall. The new wall's first vec is kept as
            // snappedToWallVec2 so the next unsnap can merge the halves back.
            Wall newWall = bestWallVec.wall.Split(this);
            SketchLog("  Result: " + (newWall != null ? newWall.name : "null"));
            
            if (newWall == null)
                bestWallVec = null;
            else
                snappedToWallVec2 = newWall.wallVecs[0];
        }
        else if (interactive)
        {
            Vector3 snapPt;
            bool drawLines = true;
            if (SnapItems.FindSnapPoint(out snapPt, mainWallVec.startJoint.pt, snapDist, drawLines))
                newPt = snapPt;
        }

        // move
        movingJointPosOK = true;
        // Next to a known exterior, the move goes through lock spreading. SetPt is called directly
        // only when that spreading returns false.
        if (paraVec != null && (paraVec.isKnownExterior || paraVec.otherWay.isKnownExterior)) // avoid crash from some bug, but still move for all bugs as long as it's g2g-less
        {
            if (!JointNode.SpreadToFixLocks("WallJoint.MovePrivate-paraVec", mainWallVec.startJoint, mainWallVec.endJoint, Vector3.zero, mainWallVec.startJoint.pt - newPt, SpreadFlags.ChangingAngleMask))
                SetPt(newPt);
        }
        else
        {
            SetPt(newPt);
        }
        
        // correct for existing angle on *any* move
        if (angleWallVec != null && bestJoint != null && !angleWallVec.AdjustEndToKeepAngle(prevAngleWallDir))
        {
            angleWallVec.otherWay.AdjustEndToKeepAngle(prevAngleWallDir);

            if (!Utils.AlmostParallel(mainWallVec.dir, prevAngleWallDir, 0.001f))
            {
                // and also make sure we correct the align offset even if the predecessor must fix it (what if the outer walls never move?)
                mainWallVec.otherWay.alignmentOffset = 0f;
                mainWallVec.endJoint.NeedUpdate();
                mainWallVec.UpdateDirection();
                if (!Utils.AlmostParallel(mainWallVec.dir, prevAngleWallDir, 0.001f))
                {
                    mainWallVec.alignmentOffset = 0f;
                    mainWallVec.startJoint.NeedUpdate();
                    mainWallVec.UpdateDirection();
                }
            }
        }

        // update wallVec in the process to flag for ConnectionChange
        if (bestJoint != snappedToJoint || bestWallVec != snappedToWallVec)
        {
            WallVec wallVec = null;
            while ((wallVec = ForEachWallVec(wallVec)) != null)
                wallVec.ConnectionChanged();
        }

        snappedToJoint = bestJoint;
        snappedToWallVec = bestWallVec;
        
        PostProcessMove();
        return movingJointPosOK;
    }

    public bool Move(Vector3 newPt, bool doSnap = true, Wall keepAngleWall = null, bool considerMerging = true, float snapDist = 0.50f)
    {
        // A re-entrant call only sets the position and reports success.
        if (isMoveBusy)
        {
            Utils.LogError("Move joint " + index + ", called recursively");
            SetPt(newPt);
            return true;
        }

        isMoveBusy = true;
        Vector3 oldPt = pt;
        bool result = false;
        try
        {
            // Without an open StartMove, MovePrivate turns this into a one-shot, non-interactive
            // move. Exceptions are logged and make the result false.
            result = MovePrivate(newPt, doSnap, keepAngleWall, considerMerging, snapDist, true);
            SnapItems.self.Draw(storey);
        }
        catch (System.Exception e)
        {
            Utils.LogError("WallJoint.Move: " + e);
        }
        isMoveBusy = false;

        // After a real move, joint updates are applied at once. Length locks that no longer match
        // are released on both directions of each wall.
        if (pt != oldPt)
        {
            UpdateAll();
            WallVec wallVec = null;
            while ((wallVec = ForEachWallVec(wallVec)) != null)
            {
                if (!wallVec.MatchesLockedLength())
                    wallVec.UnlockLength(false);
                if (!wallVec.otherWay.MatchesLockedLength())
                    wallVec.otherWay.UnlockLength(false);
            }
        }
        return result;
    }

    /*
     * When a wall is altered by a joint and has mounted objects (including doors, windows, etc): These objects will disconnect from the wall, and then reconnect when we're done moving the wall around.
     * This code assumes that the wall still overlaps itself, now having a new length and dirction, making it a little easier to reconnect the objects.
     */
    void PostProcessMove()
    {
        for (int wallInfoIdx = 0; wallInfoIdx < movingWallInfos.Count; ++wallInfoIdx)
        {
            int i;
            MovingWallInfo smiWall = movingWallInfos[wallInfoIdx];
            WallVec smiWallVec = smiWall.wallVec;
            if (smiWallVec == null)
                continue;
            Wall smiWall2 = smiWallVec.wall;
            if (!BaseObject.IsValid(smiWall2) || smiWall2.AreJointsSetUp() == false) // is a BigTOP
                continue;

            CameraController.self.sketch.AddUpdatedWalls(smiWall2);

            // Openings are measured from the wall start, which only moves when this vec is side 0.
            // For example, growth from 4 to 4.5 shifts each opening by 0.5. For the other side the
            // delta stays 0.
            float newLength = smiWallVec.Length();
            float newDelta = 0f;
            if (smiWallVec.sideIndex == 0)
                newDelta = newLength - smiWall.prevLength;
            smiWall.prevLength = newLength;

            // shift mounted objects based on end offset change
            if (smiWall2.openings.Count > 0 && newDelta != 0f)
                for (i = 0; i < smiWall2.openings.Count; ++i)
                {
                    Opening opening = smiWall2.openings[i];
                    opening.startDist += newDelta;
                    opening.endDist += newDelta;
                }

            // update
            smiWall2.UpdateTransform();
            
            // Mounted objects use the total change since StartMove, because their snapshot
            // distances were taken then.
            if (smiWallVec.sideIndex == 0)
                newDelta = newLength - smiWall.origLength;
            
            for (i = 0; i < smiWall.mountedObjs.Count; ++i)
            {
                MovingWallObject wallObject = smiWall.mountedObjs[i];
                ObjectInfo objInfo = wallObject.objInfo;
                WallSide wallSide = objInfo.transform.parent.GetComponent<WallSide>();
                if (wallSide == null)
                    continue; // for now, don't update snapped decorations: only the first and last level

                int sideIdx = wallSide.GetSideIndex();
                float newY = objInfo.transform.localPosition.y;
                Vector3 localPos = new Vector3(wallObject.dist + newDelta, newY, -smiWall2.GetSideOffset(WhichEnd.Start, sideIdx)); // bottom middle of side, only y changes - but post-processed later to account for curve
                localPos = smiWall2.ParametricToStoreySpace(localPos); // adjust for self
                objInfo.transform.localPosition = localPos;
                objInfo.transform.localRotation = smiWall2.transform.localRotation;
                // Objects on the other side face the opposite way.
                if (sideIdx != 0)
                {
                    Vector3 euler = objInfo.transform.localEulerAngles;
                    euler.y += 180;
                    objInfo.transform.localEulerAngles = euler;
                }
            }
            MainSystem.shared.dampnessHandler.RequestUpdateAllDampness();

            for (i = 0; i < smiWall.snappedObjs.Count; ++i)
            {
                MovingWallObject wallObject = smiWall.snappedObjs[i];
                ObjectInfo objInfo = wallObject.objInfo;
                WallSide wallSide = objInfo.snappedWall;
                if (wallSide == null)
                    continue;

                Vector3 euler = objInfo.transform.eulerAngles;
                euler.y = smiWallVec.wall.transform.eulerAngles.y + wallObject.snapAngle;
                objInfo.transform.eulerAngles = euler;

                // snap properly because many walls will end up with different thicknesses
                objInfo.SnapToWall(wallSide, objInfo.snappedWall2, objInfo.snappedWall3);
            }

            // This records the direction for the up-down snap-line check in MovePrivate.
            smiWall.dir = smiWallVec.dir;
        }
    }
    #endregion

    public bool HasLockedWalls(Wall ignoreWall = null)
    {
        WallVec wallVec = null;
        while ((wallVec = ForEachWallVec(wallVec)) != null)
            if (wallVec.wall != ignoreWall)
                if (wallVec.IsLocked() || wallVec.otherWay.IsLocked())
                    return true;
        return false;
    }

    // check that walls around a joint are locked to their original positions
    public bool CheckSurroundingLocks(Wall ignoreWall = null)
    {
        if (UndoAction.isUndoing)
            return true;
        WallVec wallVec = null;
        while ((wallVec = ForEachWallVec(wallVec)) != null)
            if (wallVec.wall != ignoreWall)
                if (!wallVec.MatchesLockedLength() || !wallVec.otherWay.MatchesLockedLength())
                    return false;
        return true;
    }

    public void RemoveDuplicateWalls()
    {
        // HaveVisited marks far joints already reached. A second vec to the same far joint is a
        // duplicate. The marks are cleared before and after, and the last loop restarts from
        // firstWall because wallVec is null here.
        WallVec wallVec = null;
        while ((wallVec = ForEachWallVec(wallVec)) != null)
            wallVec.endJoint.ClearBit(JointFlags.HaveVisited);

        WallVec nextVec = ForEachWallVec(null);
        while ((wallVec = nextVec) != null)
        {
            // The next vec is fetched first, because deleting or merging unlinks the current one.
            nextVec = ForEachWallVec(wallVec);
            if (wallVec.endJoint.HasBit(JointFlags.HaveVisited))
            {
                Wall.MergeLog("RemoveDuplicateWalls: " + wallVec.description);
                WallVec otherVec = null;
                // The duplicate is merged into the earlier vec only while Wall.lockedWallVecs is
                // set; otherwise its wall is deleted.
                if (Wall.lockedWallVecs != null)
                    while ((otherVec = ForEachWallVec(otherVec)) != null)
                        if (otherVec.endJoint == wallVec.endJoint)
                            break;
                if (otherVec != null && otherVec != wallVec)
                {
                    // if they both point fowards or both point backwards, it's only worth anything if one of them is locked.
                    Wall.PrepareDuplicateWallMerge(wallVec, otherVec);
                    Wall.DeleteDuplicateWall(wallVec, otherVec);
                }
                else
                {
                    Wall.DeleteWall(wallVec.wall, false, false);
                }
            }
            else
            {
                wallVec.endJoint.SetBit(JointFlags.HaveVisited);
            }
        }

        while ((wallVec = ForEachWallVec(wallVec)) != null)
            wallVec.endJoint.ClearBit(JointFlags.HaveVisited);
    }
    
    /// <summary>
    /// The flag keeps each joint in the queue at most once.
    /// </summary>
    public void NeedOptimise()
    {
        if (!HasBit(JointFlags.NeedOptimise))
        {
            SetBit(JointFlags.NeedOptimise);
            toBeOptimised.Add(this);
        }
    }
    
    public void NeedUpdate()
    {
        if (!HasBit(JointFlags.NeedUpdate))
        {
            // hm, there are a lot of reasons why these messages keep appearing... soft ball for now
            if (CameraController.self.isInLateUpdate)
                Utils.LogUpdateOverview(" WallJoint.NeedUpdate() called during LateUpdate(). May propagate updates across multiple frames");

            // An update always implies an optimise.
            NeedOptimise();
            SetBit(JointFlags.NeedUpdate);
            toBeUpdated.Add(this);
        }
    }

    public static bool DoesNeedUpdate()
    {
        return toBeOptimised.Count > 0 || toBeUpdated.Count > 0;
    }

    public static void OptimiseRequiredPositions()
    {
        // While a move is running, the queue is kept for later.
        if (toBeOptimised.Count == 0 || !allowOptimise)
            return;

        try
        {
            for (int i = 0; i < toBeOptimised.Count; ++i)
            {
                WallJoint wallJoint = toBeOptimised[i];
                wallJoint.ClearBit(JointFlags.NeedOptimise);
                wallJoint.OptimisePosition();
            }
        }
        catch (System.Exception e)
        {
            Utils.LogError("WallJoint.OptimiseRequiredPositions: " + e);
        }
        toBeOptimised.Clear();
    }

    public static void UpdateAll()
    {
        if (toBeUpdated.Count == 0)
            return;

        Utils.LogUpdateOverview("Fix order around " + toBeUpdated.Count + " joints");
        
        try
        {
            List<WallJoint> neighbours = new List<WallJoint>();
            for (int tuIdx = 0; tuIdx < toBeUpdated.Count; ++tuIdx)
            {
                WallJoint wallJoint = toBeUpdated[tuIdx];
                wallJoint.FixWallOrder();
                Utils.LogUpdate(" Update joint " + wallJoint.description);

                // unflag neighbours
                WallVec wallVec = null;
                while ((wallVec = wallJoint.ForEachWallVec(wallVec)) != null)
                {
                    WallJoint otherJoint = wallVec.endJoint;
                    if (otherJoint == null || otherJoint.HasBit(JointFlags.NeedUpdate) || neighbours.Contains(otherJoint))
                        continue;
                    // A neighbour is re-ordered when either joint is new, or when this joint moved
                    // other than along that wall. Sliding along a wall's own line leaves its
                    // direction at the far joint unchanged.
                    if (wallJoint.prevPt.x == float.MaxValue || otherJoint.prevPt.x == float.MaxValue || (!Utils.AlmostEqual(wallJoint.pt, wallJoint.prevPt, 0.0001f) && !Utils.AlmostParallel(wallJoint.pt - wallJoint.prevPt, wallVec.dir, 0.001f)))
                        neighbours.Add(otherJoint);
                }
            }
            for (int i = 0; i < neighbours.Count; ++i)
            {
                neighbours[i].FixWallOrder();
                Utils.LogUpdate(" Update neighbour joint " + neighbours[i].index);
            }

            // final corrections after movement
            for (int tuIdx = 0; tuIdx < toBeUpdated.Count; ++tuIdx)
            {
                WallJoint wallJoint = toBeUpdated[tuIdx];
                WallVec wallVec = null;
                while ((wallVec = wallJoint.ForEachWallVec(wallVec)) != null)
                    wallVec.wall.NeedUpdateFromWallVecs();
            }
        }
        catch (System.Exception e)
        {
            Utils.LogError("WallJoint.UpdateAll: " + e);
        }
        
        // Flags are cleared and prevPt recorded even after an exception, so the queue always
        // empties.
        for (int tuIdx = 0; tuIdx < toBeUpdated.Count; ++tuIdx)
        {
            WallJoint wallJoint = toBeUpdated[tuIdx];
            if (wallJoint != null)
            {
                wallJoint.ClearBit(JointFlags.NeedUpdate);
                wallJoint.prevPt = wallJoint.pt;
            }
        }
        toBeUpdated.Clear();
    }

    public bool IsHeightKnown()
    {
        WallVec wallVec = null;
        while ((wallVec = ForEachWallVec(wallVec)) != null)
            if (wallVec.wall.reachesCeiling)
                return true;
        return false;
    }

    /// <summary>
    /// This is the greatest height, at this end, among walls reaching the ceiling, or the storey
    /// ceiling when there is none. The value is also stored.
    /// </summary>
    public float CalculateCeilingHeight()
    {
        float best = -1f;
        WallVec wallVec = null;
        while ((wallVec = ForEachWallVec(wallVec)) != null)
        {
            if (wallVec.wall.reachesCeiling)
            {
                float test = wallVec.GetHeight(wallVec.GetWhichEnd(this));
                if (test > best)
                    best = test;
            }
        }
        if (best < 0f)
            best = storey.GetCeilingHeight();
        ceilingHeight = best;
        return best;
    }
    
    /// <summary>
    /// The caller's list is modified and ends empty. Known-height joints compute their height and
    /// append unknown neighbours past listCount, so those are not handled in the first loop.
    /// </summary>
    public static void FindUnknownJointHeights(List<WallJoint> joints)
    {
        if (joints == null)
            return;
        
        int jIdx;
        WallVec wallVec;
        int listCount = joints.Count;

        // clear out joints where the height is already known, propagating to neighbours
        for (jIdx = 0; jIdx < listCount; ++jIdx)
        {
            if (!joints[jIdx].IsHeightKnown())
                continue;

            // trigger updates of joints that are ready to fill in ceiling stuff
            joints[jIdx].CalculateCeilingHeight();
            wallVec = null;
            while ((wallVec = joints[jIdx].ForEachWallVec(wallVec)) != null)
            {
                WallJoint neighbour = wallVec.GetOtherJoint(joints[jIdx]);
                if (neighbour != null)
                {
                    if (!neighbour.IsHeightKnown() && !joints.Contains(neighbour))
                        joints.Add(neighbour);

                    ArchRoom archRoom = wallVec.room;
                    if (archRoom != null)
                        archRoom.RequestGeometryUpdate();
                }
            }
            
            // The slot is revisited after removal, and the first-loop bound shrinks with it.
            joints.Remove(joints[jIdx]);
            --jIdx;
            --listCount;
        }

        // start by checking the first node
        List<WallJoint> group = new List<WallJoint>();
        // The remaining unknown joints are flood-filled into connected groups. Each group takes
        // the largest ceiling among known neighbours; for example, neighbours at 2.4 and 2.6 give
        // 2.6. Without known neighbours, it takes its first joint's storey ceiling.
        while (joints.Count > 0)
        {
            jIdx = joints.Count - 1;
            WallJoint thisJoint = joints[jIdx];
            joints.RemoveAt(jIdx);
            group.Clear();
            group.Add(thisJoint);

            float groupCeiling = -1f;
            // generate a group based on existing
            // also check connecting vecs to other known-height joints, to get a neighbour height
            for (int groupIdx = 0; groupIdx < group.Count; ++groupIdx)
            {
                thisJoint = group[groupIdx];

                wallVec = null;
                while ((wallVec = thisJoint.ForEachWallVec(wallVec)) != null)
                {
                    WallJoint otherJoint = wallVec.GetOtherJoint(thisJoint);
                    if (otherJoint == null)
                    {
                        // dangling wall end, no neighbour to visit
                    }
                    else if (otherJoint.IsHeightKnown())
                    {
                        if (otherJoint.ceilingHeight > groupCeiling)
                            groupCeiling = otherJoint.ceilingHeight;
                    }
                    else
                    {
                        jIdx = joints.IndexOf(otherJoint);
                        if (jIdx >= 0)
                            joints.RemoveAt(jIdx);
                        if (!group.Contains(otherJoint))
                            group.Add(otherJoint);
                    }

                    ArchRoom archRoom = wallVec.room;
                    if (archRoom != null)
                    {
                        archRoom.SetBit(RoomFlags.FixCeilingObjectHeights);
                        archRoom.RequestGeometryUpdate();
                    }
                }
            }

            if (groupCeiling < 0f)
                groupCeiling = group[0].storey.GetCeilingHeight();
            for (jIdx = 0; jIdx < group.Count; ++jIdx)
                group[jIdx].ceilingHeight = groupCeiling;
        }
    }

    // as a drag handle to handle angling userwarnings, where it's possible to keep one side of a picture frame still, or drag it around based on which end (wallvec) of the wall we're dragging from
    // works in combination with the wallEndPts WallVecs
    public AnchorSide GetBestAnchorSide(Vector3 endPt, out WallVec wallVec)
    {
        // Only a cap joint gets a side. A locked end wins; otherwise the side follows which way
        // the drag turns from the wall direction.
        wallVec = null;
        if (firstWall == null)
            return AnchorSide.Middle;
        if (firstWall.nextInJoint != firstWall)
            return AnchorSide.Middle;
        wallVec = firstWall;
        
        bool clockwise = Utils.IsClockwiseXZ(wallVec.dir, endPt - pt); // which side are we moving?

        bool startLocked = wallVec.IsLocked();
        bool endLocked = wallVec.otherWay.IsLocked();

        if (startLocked != endLocked)
            return startLocked ? AnchorSide.Side0 : AnchorSide.Side1;
        return clockwise ? AnchorSide.Side0 : AnchorSide.Side1;
    }

    public void LogJoint(string title = null)
    {
    }

    public static void LogJoints(string title = null, Storey storey = null)
    {
    }

    void DrawJoint(float duration = 0f)
    {
    }

    public static void DrawJoints(float duration = 0f)
    {
    }
}
