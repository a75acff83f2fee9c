/*
 * Runs the deferred work for walls and the views built on them. Instance methods such as
 * RequestObjectUpdate, NotifyHeightChange and NeedCutGeometry set a flag bit on a wall and add it
 * to a static list, and the matching static Update methods later go through that list, apply the
 * work to each wall and then empty the list. UpdateCeilingHeights walks islands of joined walls to
 * decide which walls reach the ceiling, then hands the affected joints to WallJoint. The cutting
 * code slices copies of wall meshes at cutHeight, and UpdateCutWallDisplay rebuilds those copies
 * before it switches renderers between the full and cut versions. Write and Read store a wall's
 * fields in one fixed order, followed by its WallVecs, openings and mounted objects.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Walkthrough2D.Sketch;

public partial class Wall : BaseObject, Directable
{
    #region Update all walls

    /// <summary>
    /// Empties toUpdateOpeningOrder in one pass. It calls ApplyOpeningOrderUpdate on each queued
    /// wall that BaseObject.IsValid accepts. If any call throws, the error is logged, and the rest
    /// of the list is not processed before the list is cleared.
    /// </summary>
    public static void UpdateAllOpeningOrderUpdates()
    {
        if (toUpdateOpeningOrder.Count > 0)
        {
            try
            {
                Utils.LogUpdateOverview("Wall.UpdateAllOpeningOrderUpdates for " + toUpdateOpeningOrder.Count + " walls");
                // Count is read again on every iteration, so a wall appended to the queue during
                // this loop is handled in the same pass.
                for (int i = 0; i < toUpdateOpeningOrder.Count; i++)
                {
                    Wall wall = toUpdateOpeningOrder[i];
                    if (BaseObject.IsValid(wall))
                    {
                        Utils.LogUpdate(" Wall.UpdateAllOpeningOrderUpdates: update " + wall.description);
                        wall.ApplyOpeningOrderUpdate();
                    }
                }
                Utils.LogUpdate(" Wall.UpdateAllOpeningOrderUpdates done");
            }
            catch (Exception e)
            {
                Utils.LogError("Wall.UpdateAllOpeningOrderUpdates: " + e);
            }
            // The clear sits outside the try, so the queue is emptied even after an exception and
            // the same entries are not run again on the next call.
            toUpdateOpeningOrder.Clear();
        }
    }

    /// <summary>
    /// Same batching as UpdateAllOpeningOrderUpdates, but for geometry. Each queued wall that is
    /// still valid runs ApplyGeometryUpdate. Failures are logged and the queue is cleared either
    /// way.
    /// </summary>
    public static void UpdateAllMeshes()
    {
        if (toUpdateMeshes.Count > 0)
        {
            try
            {
                Utils.LogUpdateOverview("Wall.UpdateAllMeshes for " + toUpdateMeshes.Count + " walls");
                for (int i = 0; i < toUpdateMeshes.Count; i++)
                {
                    Wall wall = toUpdateMeshes[i];
                    if (BaseObject.IsValid(wall))
                    {
                        Utils.LogUpdate(" Wall.UpdateAllMeshes: update " + wall.description);
                        wall.ApplyGeometryUpdate();
                    }
                }
                Utils.LogUpdate(" Wall.UpdateAllMeshes done");
            }
            catch (Exception e)
            {
                Utils.LogError("Wall.UpdateAllMeshes: " + e);
            }
            toUpdateMeshes.Clear();
        }
    }

    #endregion

    /// <summary>
    /// The NeedObjectUpdate bit records membership in toUpdateObjects. Because of it, a wall enters
    /// the list at most once until UpdateObjects clears the bit, however many times this is called.
    /// </summary>
    public void RequestObjectUpdate()
    {
        if (!HasBit(WallFlags.NeedObjectUpdate))
        {
            SetBit(WallFlags.NeedObjectUpdate);
            toUpdateObjects.Add(this);
        }
    }

    /// <summary>
    /// Re-places the objects mounted on each side of the wall and marks the objects snapped to it
    /// for a snap update. When the flag is not set it returns at once, so direct calls and extra
    /// calls do nothing.
    /// </summary>
    public void UpdateObjects()
    {
        if (!HasBit(WallFlags.NeedObjectUpdate))
        {
            return;
        }
        // The flag is cleared before the work runs, so a RequestObjectUpdate raised while these
        // objects move queues the wall again instead of being lost.
        ClearBit(WallFlags.NeedObjectUpdate);

        // Mounted objects are children of a WallSide transform that carry an ObjectInfo. Other
        // children are skipped. Each mounted object updates its mount and is also passed to the
        // camera controller for a 2D refresh.
        void UpdateObjectPositionsOnWallSide(WallSide wallSide)
        {
            // update position of all objects mounted on walls
            int childCount = wallSide.transform.childCount;
            for (int i = 0; i < childCount; i++)
            {
                GameObject obj = wallSide.transform.GetChild(i).gameObject;
                ObjectInfo info = obj.GetComponent<ObjectInfo>();
                if (info != null)
                {
                    info.UpdateWallMount();
                    CameraController.self.InformFor2DRefresh(obj);
                }
            }
        }

        // ForEachWallSide works as an iterator: pass null to get the first side, pass the previous
        // side to get the next one, and null means there are no more sides.
        WallSide prevSide = null;
        WallSide side;
        while ((side = ForEachWallSide(prevSide)) != null)
        {
            UpdateObjectPositionsOnWallSide(side);
            prevSide = side;
        }

        // update the snap positions for objects snapped to this wall's corners
        List<ObjectInfo> tmpSnappedObjs = snappedObjs;
        // When snappedObjs is null, the list is built on the spot into a temporary list, and
        // nothing is stored back in snappedObjs.
        if (tmpSnappedObjs == null)
        {
            tmpSnappedObjs = new List<ObjectInfo>();
            AddSnappedObjects(tmpSnappedObjs);
        }
        int N = tmpSnappedObjs.Count;
        for(int i = 0; i < N; ++i)
        {
            tmpSnappedObjs[i].NeedSnapUpdate();
        }
    }

    /// <summary>
    /// Drains toUpdateObjects by calling UpdateObjects on each valid wall. Walls added while the
    /// loop runs are picked up because Count is read again on every iteration.
    /// </summary>
    public static void UpdateAllAttachedObjects()
    {
        if (toUpdateObjects.Count > 0)
        {
            try
            {
                Utils.LogUpdateOverview("Wall.UpdateAllAttachedObjects for " + toUpdateObjects.Count + " walls");
                for (int i = 0; i < toUpdateObjects.Count; i++)
                {
                    Wall wall = toUpdateObjects[i];
                    if (BaseObject.IsValid(wall))
                    {
                        Utils.LogUpdate(" Wall.UpdateAllAttachedObjects: update " + wall.description);
                        wall.UpdateObjects();
                    }
                }
                Utils.LogUpdate(" Wall.UpdateAllAttachedObjects done");
            }
            catch (Exception e)
            {
                // After a failure, the walls still in the list keep NeedObjectUpdate set. Clearing
                // their bits here keeps each flag in step with the list being emptied below.
                Utils.LogError("Wall.UpdateAllAttachedObjects: " + e);

                // avoid infinite propagation
                for (int i = 0; i < toUpdateObjects.Count; i++)
                {
                    Wall wall = toUpdateObjects[i];
                    if (BaseObject.IsValid(wall))
                    {
                        wall.ClearBit(WallFlags.NeedObjectUpdate);
                    }
                }
            }
            toUpdateObjects.Clear();
        }
    }

    /// <summary>
    /// Finds the greatest internalHeight among all walls joined to this one, directly or through
    /// other walls. It walks outward breadth-first: the list starts with both directions of this
    /// wall, and for each entry it moves to the far joint and appends every WallVec there that is
    /// not yet listed. For example, a chain of walls 2.4, 2.7 and 3.0 high returns 3.0. The result
    /// starts at -1.
    /// </summary>
    public float FindTallestConnectedWall()
    {
        List<WallVec> wallVecs = new List<WallVec>();  // an island of connected walls
        wallVecs.Add(this.wallVecs[0]);
        wallVecs.Add(this.wallVecs[1]);
        float tallestHeight = -1;
        for (int pos = 0; pos < wallVecs.Count; pos++)
        {
            WallVec wallVec = wallVecs[pos];
            if (wallVec.wall.internalHeight > tallestHeight)
            {
                tallestHeight = wallVec.wall.internalHeight;
            }
            // Switching to otherWay makes startJoint the joint at the far end from where this
            // entry began, so the walk moves away from the wall it came from.
            wallVec = wallVec.otherWay;
            WallJoint joint = wallVec.startJoint;
            if (joint != null)
            {
                WallVec adjacentWallVec = null;
                while ((adjacentWallVec = joint.ForEachWallVec(adjacentWallVec)) != null)
                {
                    // The WallVec that was just followed is excluded. ContainedBy keeps each
                    // direction from being listed twice, which ends the walk once the island is
                    // used up.
                    if (adjacentWallVec != wallVec && !adjacentWallVec.ContainedBy(wallVecs))
                    {
                        wallVecs.Add(adjacentWallVec);
                    }
                }
            }
        }

        return tallestHeight;
    }

    /// <summary>
    /// Queues this wall once for the next UpdateCeilingHeights. Duplicates are ignored.
    /// </summary>
    public void NotifyHeightChange()
    {
        if (!changedHeightList.Contains(this))
        {
            changedHeightList.Add(this);
        }
    }

    /// <summary>
    /// Recomputes reachesCeiling for the walls affected by height changes, one connected island at
    /// a time. A seed wall is taken from transitiveCheckList and its island is collected, stopping
    /// at ends that a manually ceiling-reaching wall closes off. Walls bracketed on both sides by
    /// such walls are decided directly. The remaining walls are compared against the lowest
    /// bracketing height found, and the island then spreads across neighbouring walls that are at
    /// least as tall. Island members get true and the others get false. Finally, joint heights are
    /// refreshed for every joint touched by a changed wall.
    /// </summary>
    public static void UpdateCeilingHeights()
    {
        if (changedHeightList.Count == 0)
        {
            return;
        }

        Utils.LogUpdateOverview("UpdateCeilingHeights " + changedHeightList.Count + " Walls pending");

        List<Wall> transitiveCheckList = new List<Wall>();
        List<WallVec> changedCeilingHeightList = new List<WallVec>();
        List<WallVec> currIslandWallVecs = new List<WallVec>();
        for (int i = 0; i < changedHeightList.Count; i++)
        {
            Wall wall = changedHeightList[i];
            // A null wall, or one whose joints are not set up, is skipped, and it still leaves the
            // queue when the list is cleared at the end.
            if (wall == null || !wall.AreJointsSetUp())
            {
                continue;
            }
            if (wall.autoReachCeiling)
            {
                if (!transitiveCheckList.Contains(wall))
                {
                    transitiveCheckList.Add(wall);
                }
            }
            else
            {
                // an artificially shortened wall may have influenced neighbouring connected auto ceiling walls?
                for (int j = 0; j < 2; j++)
                {
                    WallVec wallVec = wall.wallVecs[j];
                    WallJoint joint = wallVec.startJoint;
                    WallVec adjacentWallVec = null;
                    while ((adjacentWallVec = joint.ForEachWallVec(adjacentWallVec)) != null)
                    {
                        if (adjacentWallVec.wall.autoReachCeiling && !transitiveCheckList.Contains(adjacentWallVec.wall))
                        {
                            transitiveCheckList.Add(adjacentWallVec.wall);
                        }
                    }
                }
            }
        }
        // Scratch flags reused for each wall, indexed by which WallVec of that wall is being
        // looked at. next[j] means that end has manual ceiling reachers on both sides; prev[j]
        // means that, in addition, this wall is tall enough to meet them.
        bool[] prev = new bool[2];
        bool[] next = new bool[2];
        // Each pass handles one island. The seed wall is always the first entry visited at pos 0
        // below, where it is removed from transitiveCheckList, so the loop is sure to make
        // progress and end.
        while (transitiveCheckList.Count > 0)
        {
            currIslandWallVecs.Clear();
            changedCeilingHeightList.Clear();
            Wall wall = transitiveCheckList[transitiveCheckList.Count - 1];
            changedCeilingHeightList.Add(wall.wallVecs[0]);
            changedCeilingHeightList.Add(wall.wallVecs[1]);
            // A flood fill over changedCeilingHeightList while it grows. Growth stops at any end
            // where FindNextManualCeilingReacher finds a wall, so a manual ceiling wall bounds the
            // island.
            for (int pos = 0; pos < changedCeilingHeightList.Count; pos++)
            {
                WallVec wallVec = changedCeilingHeightList[pos].otherWay; // go to the other end of the wall
                WallVec ceilingReacherVec = wallVec.FindNextManualCeilingReacher();
                if (ceilingReacherVec == null) // propagate only if the wall does not itself reach the ceiling
                {
                    WallJoint joint = wallVec.startJoint;
                    if (joint != null)
                    {
                        WallVec adjacentWallVec = null;
                        while ((adjacentWallVec = joint.ForEachWallVec(adjacentWallVec)) != null)
                        {
                            if (adjacentWallVec != wallVec && !adjacentWallVec.ContainedBy(changedCeilingHeightList))
                            {
                                changedCeilingHeightList.Add(adjacentWallVec);
                            }
                        }
                    }
                }
            }

            // find the new largest ceiling for this island
            float largestCeilingHeight = float.MaxValue;
            // Classifies each island wall. Along the way it lowers largestCeilingHeight to the
            // smallest height found among the walls that bracket each end. The name says largest,
            // but the value kept is a minimum.
            for (int pos = 0; pos < changedCeilingHeightList.Count; pos++)
            {
                // process starts
                WallVec wallVec = changedCeilingHeightList[pos];
                wall = wallVec.wall;
                // A wall's two WallVecs can sit next to each other in the list, as with the seed's
                // [0] and [1]. Removing the second one means the wall is classified only once.
                if (pos + 1 < changedCeilingHeightList.Count)
                {
                    // skip the second entry in the two entries for a given wall
                    if (changedCeilingHeightList[pos + 1] == wallVec.otherWay)
                    {
                        changedCeilingHeightList.RemoveAt(pos + 1);
                    }
                }

                int index = transitiveCheckList.IndexOf(wall);
                if (index >= 0)
                {
                    transitiveCheckList.RemoveAt(index);
                }

                // For each end, a manual ceiling reacher is looked for on both sides. For example,
                // with reachers of start heights 2.7 and 2.4, the minimum is 2.4, and prev[j] is
                // set when the next reacher reachesCeiling and this wall's start height is at
                // least 2.4 minus eps.
                for (int j = 0; j < 2; j++)
                {
                    WallVec wallVec2 = wall.wallVecs[j];
                    prev[j] = false;
                    next[j] = false;
                    WallVec ceilingReacherVec = wallVec2.FindNextManualCeilingReacher();
                    WallVec prevCeilingReacherVec = wallVec2.FindPrevManualCeilingReacher();
                    if (ceilingReacherVec != null && prevCeilingReacherVec != null)
                    {
                        next[j] = true;
                        float thisHeight = wallVec2.GetHeight(WhichEnd.Start);
                        float minOfPrevAndNext = Mathf.Min(ceilingReacherVec.GetHeight(WhichEnd.Start),
                                                           prevCeilingReacherVec.GetHeight(WhichEnd.Start));
                        if (minOfPrevAndNext < largestCeilingHeight)
                        {
                            largestCeilingHeight = minOfPrevAndNext;
                        }
                        if (ceilingReacherVec.wall.reachesCeiling && thisHeight >= minOfPrevAndNext - Wall.eps)
                        {
                            prev[j] = true;
                        }
                    }
                }
                // When both ends are bracketed, the wall's status is settled here and it leaves
                // the list. The pos-- makes the loop look next at the entry that moved into this
                // index.
                if (next[0] && next[1])
                {
                    wall.reachesCeiling = prev[0] || prev[1];
                    changedCeilingHeightList.RemoveAt(pos--);
                }
                else if (prev[0])
                {
                    wallVec = wall.wallVecs[0];
                    if (!wallVec.ContainedBy(currIslandWallVecs))
                    {
                        changedCeilingHeightList.RemoveAt(pos--);
                        currIslandWallVecs.Add(wallVec);
                    }
                }
                else if (prev[1])
                {
                    wallVec = wall.wallVecs[1];
                    if (!wallVec.ContainedBy(currIslandWallVecs))
                    {
                        changedCeilingHeightList.RemoveAt(pos--);
                        currIslandWallVecs.Add(wallVec);
                    }
                }
            }

            // follow walls upwards where their heights are now shorter than changedCeilingHeightList
            if (largestCeilingHeight == float.MaxValue
             && changedCeilingHeightList.Count > 0
             && !changedCeilingHeightList[0].wall.IsIsland())
            {
                // if no walls reach the ceiling and we're not an island
                // then there should still be a ceiling of this height containing us
                largestCeilingHeight = changedCeilingHeightList[0].wall.FindTallestConnectedWall();
            }
            // Walls at least as high as the ceiling found, within eps, join the island in both
            // directions. With a ceiling of 2.4, a 2.4 wall joins and a 2.2 wall stays. If the
            // ceiling is still float.MaxValue, no wall can pass this test, so every remaining wall
            // ends up false.
            for (int pos = 0; pos < changedCeilingHeightList.Count; pos++)
            {
                WallVec wallVec = changedCeilingHeightList[pos];
                wall = wallVec.wall;
                if (wall.internalHeight + eps >= largestCeilingHeight)
                {
                    // includes a ceiling of equal height
                    changedCeilingHeightList.RemoveAt(pos--);
                    currIslandWallVecs.Add(wallVec);
                    currIslandWallVecs.Add(wallVec.otherWay);
                }
            }

            // having found some walls to iterate across, reach back up from the middle until we encounter a wall that cannot be affected
            for (int pos = 0; pos < currIslandWallVecs.Count; pos++)
            {
                // This works from the far end of each island member. An end that reaches a manual
                // ceiling reacher stops the spread there.
                WallVec wallVec = currIslandWallVecs[pos].otherWay;
                WallVec nextWallReachingVec = wallVec.FindNextManualCeilingReacher();
                WallVec prevWallReachingVec;
                if (nextWallReachingVec == null) // if this wall does not reach the ceiling find the walls adjacent to us
                {
                    float thisHeight = wallVec.GetHeight(WhichEnd.Start); // what counts as our height here is the start height of this wall section

                    // find the nearest wall above us that causes our height to be limited
                    nextWallReachingVec = wallVec.FindNextStepUp();
                    if (nextWallReachingVec != null)
                    {
                        prevWallReachingVec = wallVec.FindPrevStepUp();
                    }
                    else
                    {
                        // if we did not get a result then find the nearest wall, regardless of its height
                        nextWallReachingVec = wallVec.nextInJoint;
                        prevWallReachingVec = wallVec.prevInJoint;
                    }

                    // now extend across the span of the connected walls which are lower than us
                    if (prevWallReachingVec != null)
                    {
                        // Moving prev one step along nextInJoint makes the range run from
                        // nextWallReachingVec up to and including the original
                        // prevWallReachingVec. The null test ends the walk if the ring of joints
                        // breaks off first.
                        prevWallReachingVec = prevWallReachingVec.nextInJoint;
                        for (WallVec o = nextWallReachingVec; o != prevWallReachingVec && o != null; o = o.nextInJoint)
                        {
                            // last end of wall is only processed for final and breaking wall
                            wall = o.wall;
                            if (!o.ContainedBy(currIslandWallVecs) // avoid do sections twice
                                && o.GetHeight(WhichEnd.Start) >= thisHeight - eps)
                            {
                                // The section moves from the undecided list into the island, so
                                // the final pass sets it to true.
                                o.RemoveFrom(changedCeilingHeightList);
                                currIslandWallVecs.Add(o);
                            }
                        }
                    }
                }
            }

            // inform all the walls in this island of their reaching status
            for (int pos = 0; pos < currIslandWallVecs.Count; pos++)
            {
                // The false assignments run after the true ones, so a wall that still has an entry
                // left in changedCeilingHeightList ends up false.
                currIslandWallVecs[pos].wall.reachesCeiling = true;
            }
            for (int pos = 0; pos < changedCeilingHeightList.Count; pos++)
            {
                changedCeilingHeightList[pos].wall.reachesCeiling = false;
            }
        }
        // Builds the distinct set of start and end joints of the changed walls. This has to happen
        // before changedHeightList is cleared, because the list is its only source.
        List<WallJoint> changedJoints = new List<WallJoint>();
        for (int i = 0; i < changedHeightList.Count; i++)
        {
            if (changedHeightList[i].AreJointsSetUp())
            {
                if (!changedJoints.Contains(changedHeightList[i].startJoint))
                {
                    changedJoints.Add(changedHeightList[i].startJoint);
                }
                if (!changedJoints.Contains(changedHeightList[i].endJoint))
                {
                    changedJoints.Add(changedHeightList[i].endJoint);
                }
            }
        }
        WallJoint.FindUnknownJointHeights(changedJoints); // safe as we don't change things afterwards
        changedHeightList.Clear();
    }

    #region cutting based on camera height

    /** How walls are drawn: all full height, all cut down, or only the walls facing the camera cut down;
        UseCurrent keeps the method in force. */
    public enum RenderMethod {AllUp, AllDown, FrontDown, UseCurrent}

    /// <summary>
    /// Starts as AllUp, which means nothing is cut, and UpdateAllCutWallGeometry does no work in
    /// that mode.
    /// </summary>
    public static RenderMethod renderMethod = RenderMethod.AllUp;
    public static float cutHeight = 1f;
    /// <summary>
    /// allNeedCutGeometry makes the next geometry pass rebuild every wall instead of only the
    /// queued ones. allNeedCutDisplayUpdate makes UpdateCutWallDisplay walk the scene tree even
    /// when the render method has not changed.
    /// </summary>
    public static bool allNeedCutGeometry, allNeedCutDisplayUpdate;
    /** Walls whose height changed since the last UpdateCeilingHeights. */
    public static List<Wall> changedHeightList = new List<Wall>();

    public static RenderMethod GetRenderMethod()
    {
        return renderMethod;
    }

    /// <summary>
    /// Changing the method only marks the display as dirty. The cut meshes do not depend on the
    /// method, so they are not rebuilt.
    /// </summary>
    public static void SetRenderMethod(RenderMethod method)
    {
        renderMethod = method;
        AllNeedCutDisplayUpdate();
    }

    public static float GetCutHeight()
    {
        return cutHeight;
    }

    /// <summary>
    /// Every cut mesh is sliced at cutHeight, so a new height marks all walls for rebuilding. While
    /// the mode is AllUp, the flag stays set until the mode changes.
    /// </summary>
    public static void SetCutHeight(float height)
    {
        cutHeight = height;
        AllNeedCutGeometry();
    }

    /// <summary>
    /// AllUp never cuts and AllDown always does. Any other method, including UseCurrent, cuts only
    /// walls without an exterior side.
    /// </summary>
    public bool ShouldCut()
    {
        if (renderMethod == RenderMethod.AllUp)
        {
            return false;
        }
        if (renderMethod == RenderMethod.AllDown)
        {
            return true;
        }
        if (!HasExteriorSide()) // FrontDown, Show only cutaway views for interior views
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Tags whose meshes get a cut companion and whose renderers the display pass switches.
    /// </summary>
    static bool AllowCut(GameObject obj)
    {
        return obj.CompareTag("Wall")
            || obj.CompareTag("WallSide")
            || obj.CompareTag("Architrave");
    }

    /// <summary>
    /// Decides whether the tree walk goes into this node's children. Objects with ObjectInfo,
    /// ceilings, doors and windows are not entered, although doors and windows themselves are still
    /// visited and shown or hidden.
    /// </summary>
    static bool AllowCutRecurse(Transform xform)
    {
        if(xform.GetComponent<ObjectInfo>() != null)
        {
            return false;
        }
        if (xform.gameObject.CompareTag("Ceiling")
         || xform.gameObject.CompareTag("Door")
         || xform.gameObject.CompareTag("Window"))
        {
            return false;
        }
        return true;
    }

    public static void AllNeedCutGeometry()
    {
        allNeedCutGeometry = true;
    }

    /// <summary>
    /// Same single-entry queueing as RequestObjectUpdate, using the NeedCutMesh bit and
    /// toUpdateCutMeshes.
    /// </summary>
    public void NeedCutGeometry()
    {
        if (!HasBit(WallFlags.NeedCutMesh))
        {
            SetBit(WallFlags.NeedCutMesh);
            toUpdateCutMeshes.Add(this);
        }
    }    

    /// <summary>
    /// Display updates always cover the whole tree, so a single wall's request just sets the global
    /// flag.
    /// </summary>
    public void NeedCutDisplayUpdate()
    {
        AllNeedCutDisplayUpdate();
    }

    public static void AllNeedCutDisplayUpdate()
    {
        allNeedCutDisplayUpdate = true;
    }

    /// <summary>
    /// Rebuilds the cut companion of one object. The companion is deactivated while it is rebuilt,
    /// and UpdateCutWallDisplay later decides whether to show it. A Wall rebuilds its own mesh at
    /// cutHeight. A WallSide whose external height is greater than its internal height is first
    /// sliced at internalHeight with a downward normal, which removes the part above the interior
    /// top.
    /// </summary>
    static void UpdateCutGeometry(GameObject obj)
    {
        if (!AllowCut(obj))
        {
            return;
        }
        GameObject cutObj = GetCutObj(obj);
        cutObj.SetActive(false);

        Vector4 cutPlaneEqn;
        bool alreadyCut = false;
        if (obj.CompareTag("Wall"))  // rebuild cut wall section
        {
            Wall wall = obj.GetComponent<Wall>();
            if (wall != null)
            {              
                wall.CreateMesh(ReadIFC.self, cutHeight);
                alreadyCut = true;
            }
        }
        else if (obj.CompareTag("WallSide"))  // cut away external section
        {
            WallSide wallSide = obj.GetComponent<WallSide>();
            if (wallSide.wall.externalHeight > wallSide.wall.internalHeight) // is there an external height for the wall?
            {
                Vector3 pt = new Vector3(0, wallSide.wall.internalHeight, 0);
                cutPlaneEqn = Utils.CalcPlaneEqn(pt, Vector3.down);
                Utils.SliceMesh(Utils.GetObjectMesh(obj, false), cutPlaneEqn, obj, cutObj, false, eps);
                alreadyCut = true;
            }
        }

        // remove section above cutHeight
        {
            // The final slice removes everything above cutHeight. Its plane is horizontal, so only
            // the y of the point matters. alreadyCut tells SliceMesh whether an earlier step in
            // this call has already produced a result for cutObj.
            Vector3 pt = new Vector3(0, cutHeight, 0);
            cutPlaneEqn = Utils.CalcPlaneEqn(pt, Vector3.up);
            Utils.SliceMesh(Utils.GetObjectMesh(obj, false), cutPlaneEqn, obj, cutObj, alreadyCut, eps);
        }
    }

    /// <summary>
    /// Cuts the wall body, every side not marked discard, and every architrave piece of every
    /// opening. It then clears NeedCutMesh and marks the display dirty so the new meshes get shown.
    /// </summary>
    void UpdateCutWallGeometry()
    {
        UpdateCutGeometry(gameObject);

        WallSide wallSide = null;
        while ((wallSide = ForEachWallSide(wallSide)) != null)
        {
            if (wallSide.discard)
            {
                continue;
            }

            UpdateCutGeometry(wallSide.gameObject);
        }
        
        for (int i = 0; i < openings.Count; i++)
        {
            List<Skirting> skirtList = openings[i].GetAllArchitraves();
            for (int j = 0; j < skirtList.Count; j++)
            {
                List<GameObject> objList = skirtList[j].GetSkirtingObjects;
                for(int k = 0; k < objList.Count; k++)
                {
                    UpdateCutGeometry(objList[k]);
                }
            }
        }
        ClearBit(WallFlags.NeedCutMesh);
        NeedCutDisplayUpdate();
    }

    /// <summary>
    /// Rebuilds either only the queued walls or, when allNeedCutGeometry is set, every wall the
    /// camera controller lists. The early return for AllUp also skips the clearing at the end, so
    /// the queue and the flag wait for a cutting mode.
    /// </summary>
    public static void UpdateAllCutWallGeometry()
    {
        if (renderMethod == RenderMethod.AllUp)
        {
            return;
        }
        try
        {
            if (!allNeedCutGeometry)
            {
                if (toUpdateCutMeshes.Count > 0)
                {
                    for (int i = 0; i < toUpdateCutMeshes.Count; i++)
                    {
                        Wall wall = toUpdateCutMeshes[i];
                        // The bit check skips walls whose cut mesh has already been rebuilt since
                        // they were queued.
                        if (wall.HasBit(WallFlags.NeedCutMesh))
                        {
                            wall.UpdateCutWallGeometry();
                        }
                    }
                }
            }
            else
            {
                CameraController cameraController = CameraController.self;
                Wall wall = null;
                while ((wall = cameraController.ForEachWall(wall)) != null)
                {
                    wall.UpdateCutWallGeometry();
                }
            }
        }
        catch (Exception e)
        {
            Utils.LogError("Wall.UpdateAllCutWallGeometry: " + e);
        }
        toUpdateCutMeshes.Clear();
        allNeedCutGeometry = false;
    }

    /// <summary>
    /// Geometry is brought up to date first, so the companions switched on below already exist.
    /// Passing a method other than the current one forces a full walk using that method without
    /// changing renderMethod. With UseCurrent and nothing dirty, the call returns right away.
    /// </summary>
    public static void UpdateCutWallDisplay(RenderMethod method = RenderMethod.UseCurrent)
    {
        UpdateAllCutWallGeometry();

        if (method == RenderMethod.UseCurrent)
        {
            method = renderMethod;
        }

        if (!allNeedCutDisplayUpdate && method == renderMethod)
        {
            return;
        }
        allNeedCutDisplayUpdate = false;

        // The walk is limited to the current storey when there is one, and covers the whole
        // building otherwise.
        Transform rootNode = CameraController.self.building.transform;
        if (CameraController.self.currentStorey != null)
        {
            rootNode = CameraController.self.currentStorey.transform;
        }

        Transform trans = rootNode;
        bool bDescend = true;
        bool cutAway = false;
        // In FrontDown mode, cutAway is reset only when a node resolves to a wall. A node that
        // does not resolve to one keeps the value left by the previous node.
        if (method == RenderMethod.AllDown)
        {
            cutAway = true;
        }
        // NextInTree is given the previous node's bDescend, so the children of a node that
        // AllowCutRecurse refused are skipped.
        while ((trans = Utils.NextInTree(trans, rootNode, bDescend)) != null)
        {
            if (AllowCut(trans.gameObject))
            {
                if (method == RenderMethod.FrontDown)
                {
                    // The owning wall is found from a Wall component, then a WallSide's wall, then
                    // a skirting object's opening wall. The first one found is used.
                    Wall wall = trans.GetComponent<Wall>();
                    if (wall == null)
                    {
                        WallSide wallSide = trans.GetComponent<WallSide>();
                        if (wallSide != null)
                        {
                            wall = wallSide.wall;
                        }
                    }
                    if (wall == null)
                    {
                        SkirtingObj skirtingObj = trans.GetComponent<SkirtingObj>();
                        Skirting skirting = null;
                        if (skirtingObj != null)
                        {
                            skirting = skirtingObj.skirting;
                        }
                        if (skirting != null && skirting.opening != null)
                        {
                            wall = skirting.opening.wall;
                        }
                    }
                    if (wall != null)
                    {
                        cutAway = !wall.HasExteriorSide();
                    }
                }
                MeshRenderer meshRenderer = trans.GetComponent<MeshRenderer>();
                MeshCollider meshCollider = trans.GetComponent<MeshCollider>();
                // A cut-away object hides its full mesh and turns off its collider, and its cut
                // companion is switched on in its place.
                meshCollider.enabled = !cutAway;
                meshRenderer.enabled = !cutAway;

                // Use cut away version of mesh
                GameObject cutObj = GetCutObj(trans.gameObject);
                if (cutObj != null)
                {
                    cutObj.SetActive(cutAway);
                }
            }
            // Cornices have no cut version. They are deactivated as a whole object, and their wall
            // is found through skirting.wallSide.
            if (trans.gameObject.CompareTag("Cornice"))  // hide and show the cornices
            {
                if (method == RenderMethod.FrontDown)
                {
                    SkirtingObj skirtingObj = trans.GetComponent<SkirtingObj>();
                    Skirting skirting = null;
                    Wall wall = null;
                    if (skirtingObj != null)
                    {
                        skirting = skirtingObj.skirting;
                    }
                    if (skirting != null)
                    {
                        wall = skirting.wallSide.wall;
                    }
                    if (wall != null)
                    {
                        cutAway = !wall.HasExteriorSide();
                    }
                }
                trans.gameObject.SetActive(!cutAway);
            }
            if (trans.gameObject.CompareTag("Door") || trans.gameObject.CompareTag("Window"))
            {
                if (method == RenderMethod.FrontDown)  // hide and show the doors and windows
                {
                    // A door's or window's wall is taken from its direct parent.
                    Wall wall = trans.parent.GetComponent<Wall>();
                    if (wall != null)
                    {
                        cutAway = !wall.HasExteriorSide();
                    }
                }
                trans.gameObject.SetActive(!cutAway);
            }

            bDescend = AllowCutRecurse(trans);
        }
    }

    #endregion

    /// <summary>
    /// True when the first side reports a connection at its start, middle or end. A wall with no
    /// sides counts as unconnected.
    /// </summary>
    public bool IsConnected()
    {
        if (firstSide == null)
        {
            return false;
        }
        return firstSide.IsConnected(WhichEnd.Start) || firstSide.IsConnected(WhichEnd.Middle) || firstSide.IsConnected(WhichEnd.End);
    }

    /// <summary>
    /// Builds a new two-element list each call, in the order start joint, end joint.
    /// </summary>
    public List<WallJoint> GetJoints()
    {
        return new List<WallJoint> { startJoint, endJoint };
    }

    /// <summary>
    /// The straight-line distance between the end points, with no arc taken into account. For
    /// example, (0,0,0) to (3,0,4) gives 5.
    /// </summary>
    public float Length()
    {
        return (endPt - startPt).magnitude;
    }

    /// <summary>
    /// Walls without an exterior side use the inner thickness setting, and all others use the outer
    /// one.
    /// </summary>
    public float GetDefaultThickness()
    {
        SettingsController settings = CameraController.self.settings;
        if (!HasExteriorSide())
        {
            return settings.innerWallThickness.FloatValue;
        }
        else
        {
            return settings.outerWallThickness.FloatValue;
        }
    }

    // Wall Height Test

    public void ShowWallHeightRepresentations()
    {
        // Old indicators are destroyed first, so calling this again does not leave duplicates.
        // Labels A and B mark the tops of the start and end, raised by heightIndicatorYOffset.
        DestroyWallHeightRepresentations();
        Vector3 startHeightPt = GetStartHeight_EndPt();
        startHeightPt.y += heightIndicatorYOffset;
        startHeightIndicatorGO = CreateHeightIndicator(startHeightPt, "A");

        Vector3 endHeightPt = GetEndHeight_EndPt();
        endHeightPt.y += heightIndicatorYOffset;
        endHeightIndicatorGO = CreateHeightIndicator(endHeightPt, "B");

        heightDimensions = CreateHeightDimensions();

        Debug.Log("Show wall height represetnation in 3D");
    }

    /// <summary>
    /// The indicator is a child of a screen-space canvas and is placed at the screen projection of
    /// a world point. Because of that, it has to be moved again through UpdateHeightIndicator
    /// whenever the camera or the wall changes.
    /// </summary>
    private GameObject CreateHeightIndicator(Vector3 pt, string ptName)
    {
        GameObject heightIndicator = GameObject.Instantiate(Resources.Load<GameObject>("Minimap/WallHeightIndicator3DPrefab"));
        CameraController cameraController = CameraController.self;

        heightIndicator.transform.SetParent(CameraController.self.newCanvas.transform);
        heightIndicator.transform.position = cameraController.cam.WorldToScreenPoint(pt);
        heightIndicator.transform.rotation = Quaternion.identity;

        heightIndicator.GetComponentInChildren<TextMeshProUGUI>().text = ptName;

        heightIndicator.layer = UnityLayer.Dimension;
        Image img = heightIndicator.GetComponentInChildren<Image>();
        if (img != null)
        {
            img.color = UITheme.wall_height_indicator.color;
        }
        return heightIndicator;
    }

    private void UpdateHeightIndicator(GameObject wallheightIndicatorGO, Vector3 pt)
    {
        CameraController cameraController = CameraController.self;
        wallheightIndicatorGO.transform.position = cameraController.cam.WorldToScreenPoint(pt);
        wallheightIndicatorGO.transform.rotation = Quaternion.identity;
    }

    /// <summary>
    /// Draws two vertical dimension lines, one at each end of the wall, from the floor point to the
    /// top point. Each line's point list runs offset-far, bottom, top, offset-near. The offsets
    /// step minWallSeparation along the wall's direction, toward the other end, and not across the
    /// wall.
    /// </summary>
    private Dimension3D CreateHeightDimensions()
    {
        // Load material reference for inner and external dimension lines
        Texture tex = Resources.Load("Dimensions/DimensionMiddleLine_Glow") as Texture;


        // Offset the start and end heights (with perpendicular offset)
        float perpendicularOffset = minWallSeparation;

        // The direction runs from the start floor point to the end floor point, including any
        // difference in y. A zero-length wall normalizes to a zero vector, which gives zero
        // offsets.
        Vector3 wallDir = (GetEndHeight_StartPt() - GetStartHeight_StartPt());
        wallDir.Normalize();

        Vector3 startHeight_StartPt = GetStartHeight_StartPt();
        Vector3 startHeight_EndPt = GetStartHeight_EndPt();

        Vector3 startOffsetFar = (wallDir * perpendicularOffset) + startHeight_StartPt;
        Vector3 startOffsetNear = (wallDir * perpendicularOffset) + startHeight_EndPt;

        List<Vector3> startPts = new List<Vector3>
        { startOffsetFar, startHeight_StartPt, startHeight_EndPt, startOffsetNear
        };

        Dimension3D heightDimensionGrouping = new Dimension3D(CameraController.self.camDimension);
        heightDimensionGrouping.DrawDimensionLine(Dimension3D.LinePosition.Vertical,
        startHeight_StartPt, startHeight_EndPt, startPts, tex, null, true);

        Vector3 endHeight_StartPt = GetEndHeight_StartPt();
        Vector3 endHeight_EndPt = GetEndHeight_EndPt();
        Vector3 endOffsetFar = (-wallDir * perpendicularOffset) + endHeight_StartPt;
        Vector3 endOffsetNear = (-wallDir * perpendicularOffset) + endHeight_EndPt;

        List<Vector3> endPts = new List<Vector3>
        { endOffsetFar, endHeight_StartPt, endHeight_EndPt, endOffsetNear
        };
        heightDimensionGrouping.DrawDimensionLine(Dimension3D.LinePosition.Vertical,
        endHeight_StartPt, endHeight_EndPt, endPts, tex, null, true);
        // updateOnly is set after both lines are drawn. UpdateHeightRepresentations later relies
        // on lineMeasurements[0] and [1] being the start and end lines, in that order.
        heightDimensionGrouping.updateOnly = true;

        heightDimensionGrouping.SetLinesParent(heightDimensionGrouping.go.transform);
        heightDimensionGrouping.ShowDimensionLabels();

        return heightDimensionGrouping;
    }

    /// <summary>
    /// The references are set to null after destruction, so UpdateHeightRepresentations and the
    /// next show call treat the indicators as absent.
    /// </summary>
    public void DestroyWallHeightRepresentations()
    {
        if (startHeightIndicatorGO != null)
        {
            Destroy(startHeightIndicatorGO);
        }
        if (endHeightIndicatorGO != null)
        {
            Destroy(endHeightIndicatorGO);
        }
        if (heightDimensions != null)
        {
            heightDimensions.DestroyDimensionLines();
            Destroy(heightDimensions.go);
        }

        startHeightIndicatorGO = null;
        endHeightIndicatorGO = null;
        heightDimensions = null;
    }

    /// <summary>
    /// Recomputes the same points as CreateHeightDimensions and moves the existing objects instead
    /// of rebuilding them. The start and end point lists must stay built the same way as in
    /// CreateHeightDimensions.
    /// </summary>
    public void UpdateHeightRepresentations()
    {
        if (startHeightIndicatorGO != null)
        {
            Vector3 startHeightPt = GetStartHeight_EndPt();
            startHeightPt.y += heightIndicatorYOffset;
            UpdateHeightIndicator(startHeightIndicatorGO, startHeightPt);
        }

        if (endHeightIndicatorGO != null)
        {
            Vector3 endHeightPt = GetEndHeight_EndPt();
            endHeightPt.y += heightIndicatorYOffset;
            UpdateHeightIndicator(endHeightIndicatorGO, endHeightPt);
        }

        if(heightDimensions != null)
        {
            // Offset the start and end heights (with perpendicular offset)
            float perpendicularOffset = minWallSeparation;
            Vector3 wallDir = (GetEndHeight_StartPt() - GetStartHeight_StartPt());
            wallDir.Normalize();

            Vector3 startHeight_StartPt = GetStartHeight_StartPt();
            Vector3 startHeight_EndPt = GetStartHeight_EndPt();

            Vector3 startOffsetFar = (wallDir * perpendicularOffset) + startHeight_StartPt;
            Vector3 startOffsetNear = (wallDir * perpendicularOffset) + startHeight_EndPt;

            List<Vector3> updatedStartPts = new List<Vector3>
            { startOffsetFar, startHeight_StartPt, startHeight_EndPt, startOffsetNear
            };

            Vector3 endHeight_StartPt = GetEndHeight_StartPt();
            Vector3 endHeight_EndPt = GetEndHeight_EndPt();
            Vector3 endOffsetFar = (-wallDir * perpendicularOffset) + endHeight_StartPt;
            Vector3 endOffsetNear = (-wallDir * perpendicularOffset) + endHeight_EndPt;

            List<Vector3> updatedEndPts = new List<Vector3>
            { endOffsetFar, endHeight_StartPt, endHeight_EndPt, endOffsetNear
            };

            heightDimensions.lineMeasurements[0].SetLinePoints(GetStartHeight_StartPt(), GetStartHeight_EndPt(), updatedStartPts);
            heightDimensions.lineMeasurements[1].SetLinePoints(GetEndHeight_StartPt(), GetEndHeight_EndPt(), updatedEndPts);
            heightDimensions.UpdateLineMeasurements();
        }
    }

    /// <summary>
    /// All four helpers add the storey's elevation. The floor points keep their own y. The top
    /// points use the wall height as y, so an elevation of 3 and a startHeight of 2.4 give a top
    /// point at y 5.4.
    /// </summary>
    private Vector3 GetStartHeight_StartPt()
    {
        float storeyElevation = storey.GetElevation();
        return new Vector3(startPt.x, startPt.y + storeyElevation, startPt.z);
    }

    private Vector3 GetStartHeight_EndPt()
    {
        float storeyElevation = storey.GetElevation();
        return new Vector3(startPt.x, startHeight + storeyElevation, startPt.z);
    }

    private Vector3 GetEndHeight_StartPt()
    {
        float storeyElevation = storey.GetElevation();
        return new Vector3(endPt.x, endPt.y + storeyElevation, endPt.z);
    }

    private Vector3 GetEndHeight_EndPt()
    {
        float storeyElevation = storey.GetElevation();
        return new Vector3(endPt.x, endHeight + storeyElevation, endPt.z);
    }

    /// <summary>
    /// Records undo entries for whatever a change to this wall also moves. That covers its
    /// openings, objects mounted on its sides, objects in the storey snapped to it, and the
    /// interior rooms on either side. Openings and mounted objects already flagged AddedToUndo are
    /// skipped. Snapped objects and rooms are added without ioFlags.
    /// </summary>
    public void AddUndoDependents(short ioFlags)
    {
        for (int i = 0; i < openings.Count; i++)
        {
            Opening opening = openings[i];
            BaseObject oBase = opening.GetBaseObject();
            if (oBase != null && !oBase.HasBit(BaseFlags.AddedToUndo))
            {
                UndoAction.Add(UndoType.ChangeOpening, opening.GetGameObject(), ioFlags);
            }
        }

        WallSide wallSide = null;
        while ((wallSide = ForEachWallSide(wallSide)) != null)
        {
            for (int j = 0; j < wallSide.transform.childCount; j++)
            {
                ObjectInfo objectInfo = wallSide.transform.GetChild(j).GetComponent<ObjectInfo>();
                if(objectInfo != null && !objectInfo.HasBit(BaseFlags.AddedToUndo))
                {
                    UndoAction.Add(UndoType.ChangeObject, objectInfo.gameObject, ioFlags);
                }
            }
        }
        if (storey != null)
        {
            ObjectInfo objInfo = storey.firstObject;
            while (objInfo != null)
            {
                if (objInfo.IsSnappedToWall(this))
                {
                    UndoAction.Add(UndoType.ChangeObject, objInfo.gameObject);
                }

                objInfo = objInfo.nextInStorey;
            }
        }

        ArchRoom room;
        room = wallVecs[0].room;
        if (room != null && room.isInterior)
        {
            UndoAction.Add(UndoType.ChangeRoom, room.gameObject);
        }
        room = wallVecs[1].room;
        if (room != null && room.isInterior)
        {
            UndoAction.Add(UndoType.ChangeRoom, room.gameObject);
        }
    }

    // Undo

    public void Write(ApexFormat io, short ioFlags = ApexFormat.isCreating, bool deep = true, bool includeObjects = true, bool forceDeep = false)
    {
        if (startJoint == endJoint)
        {
            return;  // after a join with autoremove it may persist the next frame - ignore it
        }
        // The field order here must match Read exactly: the two heights, thickness, the two locks,
        // the two ceiling flags, arcHeight, materials, then regions. A new field needs a matching
        // version-gated read.
        io.WriteObjectHeader(Token.Wall, ioFlags, gameObject);
        io.WriteFloat(startHeight);
        io.WriteFloat(endHeight);
        io.WriteFloat(thickness);
        io.WriteBool(isThicknessLocked);
        io.WriteBool(isHeightLocked);
        io.WriteBool(autoReachCeiling);
        io.WriteBool(reachesCeiling);
        // Only the first WallVec's arcHeight is written. Read puts it back on wallVecs[0] with
        // curveMethod set to ArcHeight.
        io.WriteFloat(wallVecs[0].arcHeight);   // always save arc Height for both ends
        io.Write(ref materialRefs);
        BuildingRegion.WriteRegions(io, this);

        io.WriteGroupStart(Token.CurrentWall, gameObject);
        wallVecs[0].Write(io);
        wallVecs[1].Write(io);

        // Openings and objects are written only for deep writes, and only when no undo action is
        // open unless forceDeep is set.
        if (deep && ((!UndoAction.isOpen) || forceDeep))
        {
            for (int i = 0; i < openings.Count; i++)
            {
                Opening opening = openings[i];
                // Each opening is written through whichever of door, window or emptyOpening it
                // holds. An opening with none of these writes nothing.
                if (opening.door != null)
                {
                    opening.door.Write(io, ioFlags);
                }
                else if (opening.window != null)
                {
                    opening.window.Write(io, ioFlags);
                }
                else if (opening.emptyOpening != null)
                {
                    opening.emptyOpening.Write(io, ioFlags);
                }
            }
            if (includeObjects)
            {
                WallSide wallSide = null;
                while ((wallSide = ForEachWallSide(wallSide)) != null)
                {
                    ObjectInfo firstInfo = null;

                    int N = wallSide.transform.childCount;
                    for (int i = 0; i < N; i++)
                    {
                        ObjectInfo objectInfo = wallSide.transform.GetChild(i).GetComponent<ObjectInfo>();
                        if (objectInfo != null)
                        {
                            if (firstInfo == null)
                            {
                                firstInfo = objectInfo;
                            }
                            // Each mounted object's parentWallRef is pointed at its current side
                            // before writing. The group index below is then taken from the first
                            // of these references.
                            objectInfo.parentWallRef.Set(wallSide);
                        }
                    }
                    // A side gets a Token.CurrentWallSideIndex group only when it holds at least
                    // one object. Sides with no objects are left out.
                    if (firstInfo != null)
                    {
                        // write wall side which has objects on it

                        int whichSide = firstInfo.parentWallRef.GetIndexWithinWall();
                        io.WriteGroupStart(Token.CurrentWallSideIndex, null, whichSide);

                        // write interval objects
                        ObjectInfo.WriteChildObjects(io, wallSide.transform, ioFlags);

                        io.WriteGroupEnd(Token.CurrentWallSideIndex);
                    }
                }
            }
        }
        io.WriteGroupEnd(Token.CurrentWall);
    }

    /** Reads a wall written by Write: creates it in the storey being read (or finds it when changing or deleting),
        then its properties. Its WallVecs, openings and objects follow in its Token.CurrentWall group. */
    public static GameObject Read(ApexFormat io, short ioFlags = ApexFormat.isCreating)
    {
        // When deleting, nothing is read beyond the header: the wall's group is marked to be
        // skipped and null is returned.
        GameObject go = io.ReadObjectHeader(ioFlags, out string readName, out int netId);
        if (Utils.HasBit(ioFlags, ApexFormat.isDeleting))
        {
            io.skipNextGroup = true;
            return null;
        }
        Wall wall = null;
        if (Utils.HasBit(ioFlags, ApexFormat.isCreating))
        {
            // A new wall goes into the storey being read. If there is none, it goes into the
            // current storey, and if neither exists, the group is skipped.
            Storey readStorey = io.storey != null ? io.storey : CameraController.self.currentStorey;
            if (readStorey != null)
            {
                wall = CreateWallObject(readName, readStorey.transform, netId);
            }
        }
        else if (go != null)
        {
            // For PasteProperties, the read values go onto the selected wall instead of the object
            // named in the header, and that wall's gameObject is what gets returned.
            wall = io.readType == ReadType.PasteProperties ? CameraController.self.GetSelectedWall() : go.GetComponent<Wall>();
        }
        if (wall == null)
        {
            io.skipNextGroup = true;
            return null;
        }

        wall.isTransformBasedOnWallVecs = true;     // its openings were written against its WallVecs' start, not its old transform
        wall.startHeight = io.ReadFloat("startHeight");
        wall.endHeight = io.ReadFloat("endHeight");
        wall.thickness = io.ReadFloat("thickness");
        wall.isThicknessLocked = io.ReadBool("isThicknessLocked");
        wall.isHeightLocked = io.ReadBool("isHeightLocked");
        wall.autoReachCeiling = io.ReadBool("autoReachCeiling");
        wall.reachesCeiling = io.ReadBool("reachesCeiling");
        // Version gates: arcHeight is read only from version 12 on, and regions only from version
        // 45 on. Older files do not have these fields in the stream.
        if (io.version >= 12)      // Older files give radius and direction in each WallVec instead.
        {
            wall.wallVecs[0].curveMethod = DefineCurveUsing.ArcHeight;
            wall.wallVecs[0].arcHeight = io.ReadFloat("arcHeight");
        }
        io.Read(ref wall.materialRefs, false);
        if (io.version >= 45)
        {
            BuildingRegion.ReadRegions(io, wall);
        }
        if (io.debug > ApexDebugLevel.None)
        {
            io.Log("  Wall " + readName + ": " + wall.thickness + " thick, heights " + wall.startHeight + ", " + wall.endHeight);
        }
        // The new values are only stored by this point, and NeedUpdate flags the wall so its
        // geometry is rebuilt from them later.
        wall.NeedUpdate();
        return wall.gameObject;
    }
}
