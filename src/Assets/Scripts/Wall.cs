/*
 * Fits a wall into its storey's wall graph and rebuilds the side surfaces the wall shows.
 * MergeIntoScene snapshots the storey's other walls and passes each one to MergeWalls, along with
 * any pieces that splits add. MergeWalls sorts a pair into one of three cases: shared end,
 * parallel overlap or crossing. For a shared end it unifies the joints; for an overlap it splits
 * both walls to a common span and deletes one copy; for a crossing it splits at the crossing
 * point. The side rebuild runs in two passes: Part1 reuses or creates the two WallSides and sets
 * their radii, and Part2 places them, links them to neighbours with caps and pushes moved corners
 * onto neighbouring walls. The remaining members handle flag bits, material slots and
 * per-sub-object lock bits.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using Walkthrough2D.Sketch;

public partial class Wall : BaseObject, Directable {

    /// Look for other walls that end/overlap here
    /// Joints created for all intersections
    /// Overlapping walls are merged
    public void MergeIntoScene()
    {
        // An earlier merge may have deleted this wall, which leaves it invalid, so there is
        // nothing to merge.
        if (!IsValid(this)) return;

        // Starts with this wall and grows as MergeWalls appends pieces split off this wall, so
        // each later wall is tested against every piece, not just the original.
        List<Wall> mergedWalls = new List<Wall>();
        mergedWalls.Add(this);

        MergeLog("MergeIntoScene: " + wallVecs[0].Name() + ", dir " + wallVecs[0].dir.ToString("f4"));

        // Copy references to all other walls in scene
        List<Wall> otherWalls = new List<Wall>();
        // Copies the storey's firstWall/nextWall chain into a list first, because merging can
        // delete or split walls and would change the chain while it is being walked.
        Wall wall = storey.firstWall;
        while(wall != null)
        {
            if(wall != this) otherWalls.Add(wall);
            wall = wall.nextWall;
        }

        // Call MergeWalls() for each other wall
        for (int i = 0; i < otherWalls.Count; i++)
        {
            Wall wall2 = otherWalls[i];
            if (!IsValid(wall2)) continue;
            // The count is fixed before the loop, so pieces added while testing wall2 are not
            // tested against wall2 itself, only against the walls that come after it.
            for (int j = 0, count = mergedWalls.Count; j < count; j++)
            {
                wall = mergedWalls[j];
                if (!IsValid(wall)) continue;
                wall.MergeWalls(wall2, mergedWalls);
                // A merge can delete wall2 as a duplicate; testing the deleted wall against
                // further pieces would be pointless.
                if (!IsValid(wall2)) break;
            }
        }
    }

    /// Given two walls, join, merge or split them where they meet
    /// Add any new walls created if wall2 overlaps us to newWalls list
    private void MergeWalls(Wall wall2, List<Wall> newWalls)
    {
        // Both walls need both WallVecs and both joints, because every branch below reads joints
        // and the reversed WallVec.
        if (wall2 == this || !IsValid(this) || !IsValid(wall2)
                || !AreJointsSetUp() || !wall2.AreJointsSetUp()) return;

        // wallVecs[0] runs from start to end; otherWay gives the same wall in the reverse
        // direction, with its start joint at the wall's end.
        WallVec wallVec = wallVecs[0];
        WallVec wallVec2 = wall2.wallVecs[0];

        WallJoint startJoint;
        WallJoint endJoint;

        Curve curve = wallVec.curve;
        Curve curve2 = wallVec2.curve;

        Vector3 isectPt;
        float dist, dist2;

        float eps = Wall.eps;
        bool hasIntersection;
        bool isParallel;
        bool logMerge = CameraController.self.wallMergeLoggingEnabled;
        // MayExtend.Both lets the intersection fall beyond either wall's ends, so isectPt is only
        // a candidate until it is checked against the arc distances in the non-parallel branch.
        hasIntersection = curve.GetIntersectionPt(out isectPt, WhichEnd.Start, curve2, null, MayExtend.Both);
        // Also returns the perpendicular separation in dist, which the parallel branch uses to
        // tell overlapping walls from separate walls lying side by side.
        isParallel = curve.IfParallelGetSeparation(curve2, out dist, eps);

        if (logMerge)
        {
            MergeLog("\nMergeWalls:");
            MergeLog(" wallVec " + wallVec.description);
            MergeLog(" wallVec2 " + wallVec2.description);
            MergeLog(" hasIntersection " + hasIntersection + ", isParallel " + isParallel + ", isectPt " + isectPt + ", sep " + dist);
        }

        // Go over wallVec2's start-to-start or end-to-end (no 'twist')
        WallVec otherWallVec = wallVec;
        WallVec otherWallVec2 = wallVec2;

        bool wallsAreEndToEnd = true;
        // The tolerance is half the summed thicknesses plus eps. For example, thicknesses 0.1 and
        // 0.2 give 0.15 + eps, so ends within that distance count as touching.
        dist2 = (this.thickness + wall2.thickness) / 2 + Wall.eps;
        // Each case flips whichever WallVec would otherwise point into the shared end, so that
        // both chosen WallVecs start at the shared end and their startJoints are the joints there.
        // The start-to-start case needs no flip.
        if (Utils.AlmostEqual(curve.endPt, curve2.endPt, dist2))
        {
            // End to end is fine
            otherWallVec = otherWallVec.otherWay;
            otherWallVec2 = otherWallVec2.otherWay;
        }
        else if (Utils.AlmostEqual(curve.startPt, curve2.endPt, dist2))
        {
            otherWallVec2 = otherWallVec2.otherWay;
        }
        else if (Utils.AlmostEqual(curve.endPt, curve2.startPt, dist2))
        {
            otherWallVec = otherWallVec.otherWay;
        }
        else if (!Utils.AlmostEqual(curve.startPt, curve2.startPt, dist2))
        {
            wallsAreEndToEnd = false;
        }

        startJoint = null;
        endJoint = null;
        if (wallsAreEndToEnd)
        {
            startJoint = otherWallVec.startJoint;
            endJoint = otherWallVec2.startJoint;
            // Joints that are already neighbours form a step between offset walls rather than one
            // shared corner, so they are not unified.
            if (startJoint.IsNeighbour(endJoint)) wallsAreEndToEnd = false; // Step, not a join
        }

        // Walls are exactly end to end
        if (wallsAreEndToEnd)
        {
            if (logMerge)
            {
                WallJoint.LogJoints("Pre-merge");
                MergeLog("End-to-end: " + otherWallVec.Name() + " & " + otherWallVec2.Name());
                MergeLog("  Dirs before: " + otherWallVec.dir.ToString("f4") + ", " + otherWallVec2.dir.ToString("f4"));
            }

            // If they have different joints at 'their end', merge them
            if (startJoint != endJoint)
            {
                MergeLog(" Not sharing joint yet, but should be");
                // The merged joint normally stays at endJoint's point. If only one WallVec uses
                // endJoint, that joint is a free end and is moved to the curves' intersection, so
                // the two walls meet at a true corner.
                Vector3 mergedJointPt = endJoint.pt;
                if(hasIntersection && endJoint.GetNumWallVecs() == 1)
                {
                    mergedJointPt = isectPt;
                }

                // Set both wallVecs to the same start vertex
                // Delete endJoint
                List<WallVec> wallVecs = new List<WallVec>();
                List<bool> wallVecLocks = new List<bool>();
                int numEndJointVecs = 0;
                WallVec wallVec_ = null;
                // ForEachWallVec returns the WallVec after the one passed in and null at the end.
                // The first numEndJointVecs entries already belong to endJoint; every later entry
                // comes from startJoint and is moved across below.
                while((wallVec_ = endJoint.ForEachWallVec(wallVec_)) != null)
                {
                    wallVecs.Add(wallVec_);
                    numEndJointVecs++;
                }
                wallVec_ = null;
                while((wallVec_ = startJoint.ForEachWallVec(wallVec_)) != null)
                {
                    wallVecs.Add(wallVec_);
                }

                for (int i = 0; i < wallVecs.Count; i++)
                {
                    wallVec_ = wallVecs[i];

                    // Directions are locked while the joint moves, so each wall shifts its offset
                    // instead of rotating. The previous lock states are recorded and restored once
                    // the point is set.
                    bool wasLocked = wallVec_.LockDirection(true);
                    wallVecLocks.Add(wasLocked);

                    float currOffset = wallVec_.alignmentOffset;
                    Vector3 oldSidePt;
                    if(i < numEndJointVecs)
                    {
                        oldSidePt = endJoint.pt;
                    }
                    else
                    {
                        // Detaching first and then adding to endJoint leaves startJoint without
                        // WallVecs, which is what lets endJoint stand alone at the merged point.
                        wallVec_.RemoveFromJoint();
                        endJoint.AddWall(wallVec_);
                        oldSidePt = startJoint.pt;
                    }
                    // The normal component of the gap between the WallVec's old joint point and
                    // the merged point is added to its offset, so its side surface stays in place.
                    // For example, if the old point is 0.1 behind the merged point along the
                    // normal, the offset changes by -0.1.
                    float normalOffset = Vector3.Dot(oldSidePt - mergedJointPt, wallVec_.GetNormal(mergedJointPt));
                    wallVec_.alignmentOffset = currOffset + normalOffset;
                    // Snaps near-zero offsets to exactly 0 so that rounding does not leave the
                    // wall slightly misaligned.
                    if (Utils.AlmostZero(wallVec_.alignmentOffset, eps)) wallVec_.alignmentOffset = 0;
                }

                endJoint.SetPt(mergedJointPt);

                for (int i = 0; i < wallVecs.Count; i++)
                {
                    wallVecs[i].LockDirection(wallVecLocks[i]);
                }

                // Marks the joint so it is tidied up later, after all the WallVecs have moved.
                endJoint.NeedOptimise();
            }

            // If they are also parallel, merge to make one wall from two
            if (!isParallel)
            {
                if (logMerge)
                {
                    WallJoint.LogJoints("Post-merge");
                }
                return;
            }
        }

        // By now we know that the walls are pointing in the same or exactly opposite direction
        if (isParallel)
        {
            MergeLog(" Walls parallel");
            // If the lines are farther apart than half the summed thicknesses plus the minimum
            // separation, these are distinct walls and are left alone.
            if (Mathf.Abs(dist) > (thickness + wall2.thickness) / 2 + minWallSeparation) return;
            // Flips wallVec2 if it runs opposite to this wall, so that distances measured along
            // this wall's curve increase over both walls' start-to-end.
            if(Vector3.Dot(wallVec2.dir, wallVec.dir) < 0)
            {
                wallVec2 = wallVec2.otherWay;
                curve2 = wallVec2.curve;
            }
            float a, b, c, d;
            // All four values are positions along this wall's curve. For example, a=0, b=4, c=1,
            // d=6 means the walls overlap from 1 to 4.
            a = curve.ArcDist(curve.startPt);
            b = curve.ArcDist(curve.endPt);
            c = curve.ArcDist(curve2.startPt);
            d = curve.ArcDist(curve2.endPt);
            // The other wall ends at or before this wall's start, within eps, so there is no
            // overlap. Each wall only gets the chance to merge with its collinear neighbours.
            if (a > d - eps)
            {
                wallVec2.ConsiderMerging(null);
                return;
            }
            if (c > b - eps)
            {
                wallVec.ConsiderMerging(null);
                return;
            }

            // Both walls are saved for undo before any splitting starts, so one undo step can
            // restore the pair.
            SaveForUndo(UndoType.MergeWalls, "MergeWalls A");
            wall2.SaveForUndo(UndoType.MergeWalls, "MergeWalls A");

            if (logMerge)
            {
                WallJoint.LogJoints("Pre-merge");
                MergeLog("Parallel: " + wallVec.Name() + " & " + wallVec2.Name());
                MergeLog(" Init dir " + curve.dir.ToString("f3") + ", dir2 " + curve2.dir.ToString("f3"));
                MergeLog(" Init alignmentOffsets " + wallVec.alignmentOffset + ", " + wallVec.otherWay.alignmentOffset);
                MergeLog(" startPt " + curve.startPt.ToString("f3") + ", endPt " + curve.endPt.ToString("f3"));
                MergeLog(" startPt2 " + curve2.startPt.ToString("f3") + ", endPt2 " + curve2.endPt.ToString("f3"));
                MergeLog(" startDist " + a + ", endDist " + b);
                MergeLog(" startDist2 " + c + ", endDist2 " + d);
            }

            // Insert new joints at start and end to match other wall
            startJoint = null;
            endJoint = null;
            WallVec mergedWallVec = wallVec;
            WallVec currWallVec2 = wallVec2;
            WallVec currWallVec = wallVec;
            WallVec currMergedWallVec2 = wallVec2;
            // This branch aligns the starts of the two overlapping pieces. If the other wall
            // starts first (c < a), it is split at this wall's start joint. With a=0 and c=1, this
            // wall is split at the other wall's start joint instead; wallVec keeps the lead-in
            // from 0 to 1, and the piece from 1 onwards becomes mergedWallVec.
            if (a > c + eps)
            {
                startJoint = wallVec.startJoint;
                MergeLog("A. Split " + wallVec2.ShortName() + " at joint " + startJoint.index);
                // In Split's outputs, the second value is the piece from the joint onwards. If the
                // split fails, the whole WallVec takes the place of that piece.
                if (!wallVec2.Split(startJoint, out wallVec2, out currMergedWallVec2))
                {
                    currMergedWallVec2 = wallVec2;
                }
                currWallVec2 = currMergedWallVec2;
            }
            else if ( c > a + eps)
            {
                startJoint = wallVec2.startJoint;
                MergeLog("B. Split "+wallVec.ShortName()+" at joint "+startJoint.index);
                if (!wallVec.Split(startJoint, out wallVec, out currWallVec))
                {
                    currWallVec = wallVec;
                }
                mergedWallVec = currWallVec;
            }

            // This branch aligns the ends. If the other wall stops first (d < b), the overlap
            // piece of this wall is split at the other wall's end joint, and currWallVec becomes
            // this wall's tail. Otherwise, the other wall's overlap piece is split at this wall's
            // end joint.
            if (d < b - eps)
            {
                endJoint = currMergedWallVec2.endJoint;
                MergeLog("C. Split " + mergedWallVec.ShortName() + " at joint " + endJoint.index);
                if (!mergedWallVec.Split(endJoint, out mergedWallVec, out currWallVec))
                {
                    currWallVec = wallVec;
                }
            }
            else if (b < d - eps)
            {
                endJoint = currWallVec.endJoint;
                MergeLog("D. Split " + currWallVec2.ShortName() + " at joint " + endJoint.index);
                if (!currWallVec2.Split(endJoint, out currWallVec2, out currMergedWallVec2))
                {
                    currMergedWallVec2 = wallVec2;
                }
            }

            // At this point, mergedWallVec and currWallVec2 span the same overlap and are the
            // duplicate pair.
            PrepareDuplicateWallMerge(mergedWallVec, currWallVec2);
            // This wall's tail beyond the overlap is a new wall, so it is handed back to
            // MergeIntoScene to be tested against the remaining walls.
            if(currWallVec != mergedWallVec) newWalls.Add(currWallVec.wall);

            if (logMerge)
            {
                MergeLog("  Dir: " + wallVec.dir.ToString("f4") + ", " + wallVec2.dir.ToString("f4"));
                MergeLog("  mid: " + mergedWallVec.dir.ToString("f4") + ", " + currWallVec2.dir.ToString("f4"));
                MergeLog("  end: " + currWallVec.dir.ToString("f4") + ", " + currMergedWallVec2.dir.ToString("f4"));
                MergeLog(" Thickness " + currWallVec2.wall.thickness + ", offset " + currWallVec2.alignmentOffset);
                MergeLog(" startWall " + wallVec.Name());
                MergeLog(" midWallVec " + mergedWallVec.Name());
                MergeLog(" endWallVec " + currWallVec.Name());
                MergeLog(" startWall2 " + wallVec2.Name());
                MergeLog(" midWallVec2 " + currWallVec2.Name());
                MergeLog(" endWallVec2 " + currMergedWallVec2.Name());
                WallJoint.LogJoints("Pre-delete");
            }

            // Remove redundant walls at start
            startJoint = mergedWallVec.startJoint;
            endJoint = mergedWallVec.endJoint;
            WallVec sideWallVec = null;
            // The lead-in piece is reversed so that its start joint is the overlap's start joint.
            // It is then compared with the other WallVecs at that joint.
            if (wallVec != mergedWallVec)
            {
                sideWallVec = wallVec.otherWay;
            }
            else if (wallVec2 != currWallVec2)
            {
                sideWallVec = wallVec2.otherWay;
            }
            if (sideWallVec != null)
            {
                WallVec nextWallVec = sideWallVec.nextInJoint;
                WallVec jointWallVec;
                // The loop walks the ring of WallVecs around the joint until it returns to
                // sideWallVec. A broken prev/next link would make it loop forever, so the link is
                // checked first.
                while ((jointWallVec = nextWallVec) != sideWallVec)
                {
                    nextWallVec = jointWallVec.nextInJoint;
                    if (nextWallVec.prevInJoint != jointWallVec)
                    {
                        Utils.LogError("MergeWalls: breaking from infinite loop around " + sideWallVec.description);
                        break;
                    }

                    // Avoid duplicate walls
                    if (jointWallVec.endJoint == sideWallVec.endJoint && Utils.AlmostEqual(jointWallVec.arcHeight, sideWallVec.arcHeight, sideWallVec.wall.thickness))
                    {
                        MergeLog("A. Delete " + sideWallVec.description);
                        MergeLog("     Keep " + jointWallVec.description);
                        PrepareDuplicateWallMerge(sideWallVec, jointWallVec);
                        DeleteDuplicateWall(sideWallVec, jointWallVec);
                        break;
                    }
                }
            }

            // Remove redundant walls at end
            sideWallVec = null;
            // The tail piece already starts at the overlap's end joint, so unlike the lead-in, it
            // is not reversed.
            if (currWallVec != mergedWallVec)
            {
                sideWallVec = currWallVec;
            }
            else if (currWallVec2 != currMergedWallVec2)
            {
                sideWallVec = currWallVec2;
            }
            if (sideWallVec != null)
            {
                WallVec nextWallVec = sideWallVec.nextInJoint;
                WallVec jointWallVec;
                while ((jointWallVec = nextWallVec) != sideWallVec)
                {
                    nextWallVec = jointWallVec.nextInJoint;
                    if (nextWallVec.prevInJoint != jointWallVec)
                    {
                        Utils.LogError("MergeWalls: breaking from infinite loop around " + sideWallVec.description);
                        break;
                    }

                    // Avoid duplicate walls
                    if (jointWallVec.endJoint == sideWallVec.endJoint && Utils.AlmostEqual(jointWallVec.arcHeight, sideWallVec.arcHeight, sideWallVec.wall.thickness))
                    {
                        MergeLog("B. Delete " + sideWallVec.description);
                        MergeLog("     Keep " + jointWallVec.description);
                        PrepareDuplicateWallMerge(sideWallVec, jointWallVec);
                        DeleteDuplicateWall(sideWallVec, jointWallVec);
                        break;
                    }
                }
            }

            // Deletes this wall's overlap piece and keeps the other wall's piece, which leaves a
            // single wall over the shared span.
            DeleteDuplicateWall(mergedWallVec, currWallVec2);

            // Remove duplicate walls, optimise
            startJoint.NeedOptimise();
            endJoint.NeedOptimise();
            // Both directions of the surviving piece are offered for merging with collinear
            // neighbours at either end.
            currWallVec2.ConsiderMerging(null);
            currWallVec2.otherWay.ConsiderMerging(null);
        }

        // Check if a wall's base curve goes through the middle of the other
        else if (hasIntersection)
        {
            // Unlike the parallel branch, each wall's ends and the intersection are measured along
            // that wall's own curve.
            float a, b, c, d;
            a = curve.ArcDist(curve.startPt);
            b = curve.ArcDist(curve.endPt);
            c = curve2.ArcDist(curve2.startPt);
            d = curve2.ArcDist(curve2.endPt);
            dist = curve.ArcDist(isectPt);
            float isectDist2 = curve2.ArcDist(isectPt);
            // An intersection farther than the tolerance dist2 outside either wall's span means
            // the walls do not touch.
            if (dist < a - dist2 || dist > b + dist2 || isectDist2 < c - dist2 || isectDist2 > d + dist2) return;
            if (logMerge)
            {
                WallJoint.LogJoints("Pre-merge");
                MergeLog("Non-parallel:");
                MergeLog(" startDist " + a + ", endDist " + b);
                MergeLog(" startDist2 " + c + ", endDist2 " + d);
                MergeLog(" dist " + dist + ", dist2 " + isectDist2);
            }

            // These checks tell a tee from a cross. For example, with a=0, b=4 and dist2=0.15, an
            // intersection at dist=0.1 is near this wall's start, so the other wall is split at
            // this wall's start joint. An intersection inside both spans becomes a cross.
            if (dist <= a + dist2)
            {
                MergeLog("Tee: " + wallVec2.Name() + " over " + wallVec.Name()+" at start");
                startJoint = wallVec.startJoint;
                wall2.Split(startJoint);
            }
            else if (dist >= b - dist2)
            {
                MergeLog("Tee: " + wallVec2.Name() + " over " + wallVec.Name() + " at end");
                startJoint = wallVec.endJoint;
                wall2.Split(startJoint);
            }
            else if (isectDist2 <= c + dist2)
            {
                MergeLog("Tee2: " + wallVec.Name() + " over " + wallVec2.Name() + " at start");
                startJoint = wallVec2.startJoint;
                // Pieces split off this wall go into newWalls, so MergeIntoScene tests them
                // against the later walls.
                Wall newWall = Split(startJoint);
                newWalls.Add(newWall);
            }
            else if (isectDist2 >= d - dist2)
            {
                MergeLog("Tee2: " + wallVec.Name() + " over " + wallVec2.Name() + " at end");
                startJoint = wallVec2.endJoint;
                Wall newWall = Split(startJoint);
                newWalls.Add(newWall);
            }
            else
            {
                MergeLog("Cross: " + wallVec.Name() + " & " + wallVec2.Name());
                // For a cross, a fresh joint at the intersection point is shared by both walls,
                // and each wall is split there.
                startJoint = new WallJoint(isectPt, this.storey);
                Wall newWall = Split(startJoint);
                wall2.Split(startJoint);
                newWalls.Add(newWall);
            }
            // The new or reused joint may now hold coincident WallVecs, so it is cleared of
            // duplicates before being optimised.
            startJoint.RemoveDuplicateWalls();
            startJoint.NeedOptimise();
        }

        if (logMerge)
        {
            WallJoint.LogJoints("Post-merge");
        }
    }

    /// <summary>
    /// Returns true when another opening in this wall contains op's start or end distance and also
    /// op's bottom or top height. op itself is skipped; sideIndex is passed on unchanged.
    /// </summary>
    private bool OverlapsAnyOpening(Opening op, int sideIndex = -1)
    {
        for (int i = 0; i < openings.Count; i++)
        {
            if (openings[i] == op)
                continue;
            if (openings[i].IsDistanceInOpening(op.startDist, sideIndex)
                    || openings[i].IsDistanceInOpening(op.endDist, sideIndex))
            {
                if (openings[i].isHeightInOpening(op.bottom, sideIndex)
                    || openings[i].isHeightInOpening(op.top, sideIndex))
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// Use same materials etc as wall on either side
    public void InheritMaterialsAtStart()
    {
        // The forward side copies from the previous wall in its room, and the reverse side copies
        // from the next wall in its room. A neighbour that is this same wall is ignored.
        WallVec wallVec = wallVecs[0];
        WallVec prevInRoom = wallVec.prevInRoom;
        if (prevInRoom != null && prevInRoom.wall != this)
        {
            wallVec.CopyMaterialFrom(WallVec.MaterialIndex.WallSide, prevInRoom, WallVec.MaterialIndex.Default);
            wallVec.CopyMaterialFrom(WallVec.MaterialIndex.Skirting, prevInRoom, WallVec.MaterialIndex.Default);
            wallVec.CopyMaterialFrom(WallVec.MaterialIndex.Cornice, prevInRoom, WallVec.MaterialIndex.Default);
            // The caps take the neighbour's wall-side material, because the neighbour's own caps
            // may not exist.
            wallVec.CopyMaterialFrom(WallVec.MaterialIndex.StartCap, prevInRoom, WallVec.MaterialIndex.WallSide);
            wallVec.CopyMaterialFrom(WallVec.MaterialIndex.EndCap, prevInRoom, WallVec.MaterialIndex.WallSide);
        }

        wallVec = wallVecs[1];
        WallVec nextInRoom = wallVec.nextInRoom;
        if (nextInRoom != null && nextInRoom.wall != this)
        {
            wallVec.CopyMaterialFrom(WallVec.MaterialIndex.WallSide, nextInRoom, WallVec.MaterialIndex.Default);
            wallVec.CopyMaterialFrom(WallVec.MaterialIndex.Skirting, nextInRoom, WallVec.MaterialIndex.Default);
            wallVec.CopyMaterialFrom(WallVec.MaterialIndex.Cornice, nextInRoom, WallVec.MaterialIndex.Default);
        }
    }

    public bool HasBit(WallFlags bit)
    {
        // Flags are stored as a WallFlags value, so each helper casts to int for Utils and back.
        return Utils.HasBit((int)flags, (int)bit);
    }
    public void ClearBit(WallFlags bit)
    {
        flags = Utils.ClearBits((int)flags, (int)bit);
    }
    public void SetBit(WallFlags bit)
    {
        flags = Utils.SetBits((int)flags, (int)bit);
    }
    public void SetBitTo(WallFlags bit, bool on)
    {
        flags = Utils.SetBitsTo((int)flags, (int)bit, on);
    }

    /** Slots of the wall's own materialRefs (the sides' materials are on the WallVecs). */
    public enum MaterialIndex {WallTop, Count, Default = -1}

    public MaterialReference GetMaterialRef(MaterialIndex materialIndex)
    {
        int index = (int)materialIndex;
        // Default (-1) and Count fall outside the array, so they return null rather than a slot.
        if (index < 0 || index >= materialRefs.Length)
            return null;
        return materialRefs[index];
    }

    public void CopyMaterialFrom(MaterialIndex toIndex, Wall fromWall, MaterialIndex fromIndex = MaterialIndex.Default)
    {
        // With Default as the source, the same slot is copied. For example, WallTop is copied to
        // WallTop.
        if (fromIndex == MaterialIndex.Default) fromIndex = toIndex;
        GetMaterialRef(toIndex).Set(fromWall.GetMaterialRef(fromIndex), null);
    }

    public void CopyAllMaterialsFrom(Wall fromWall)
    {
        for (int i = 0; i < materialRefs.Length; i++)
        {
            // Loops over the array length rather than the enum, so it covers exactly the slots
            // this wall holds.
            CopyMaterialFrom((MaterialIndex)i, fromWall);
        }
    }

    /// <summary>
    /// Finds the WallVec behind a clicked sub-object, either a WallSide or a skirting/cornice
    /// object, and maps the apply type to the lock bit it governs. Combined flags such as
    /// SKIRTING|SHOW are matched exactly before the plain SKIRTING case.
    /// </summary>
    WallVec.LockMask GetLockBit(BaseObject subObj, ApplyType applyType, out WallVec wallVec)
    {
        wallVec = null;
        WallSide wallSide = subObj as WallSide;
        SkirtingObj skirtingObj = subObj as SkirtingObj;

        if (wallSide != null){
            wallVec = wallSide.GetWallVec();
        }
        else if(skirtingObj != null)
        {
            wallVec = skirtingObj.skirting.wallVec;
        }
        if (wallVec == null) return WallVec.LockMask.None;
        
        // A plain material apply on a wall side locks the wall material. Material applies on
        // skirting objects are handled further down.
        if (applyType == ApplyType.MATERIAL && skirtingObj == null)
        {
            return WallVec.LockMask.WallMaterial;
        }

        if (applyType == (ApplyType.SKIRTING | ApplyType.SHOW))
        {
            return WallVec.LockMask.SkirtingShow;
        }
        else if (applyType == (ApplyType.CORNICE | ApplyType.SHOW))
        {
            return WallVec.LockMask.CorniceShow;
        }
        else if (applyType == ApplyType.SKIRTING)
        {
            return WallVec.LockMask.SkirtingShape;
        }
        else if (applyType == ApplyType.CORNICE)
        {
            return WallVec.LockMask.CorniceShape;
        }
        else if (Utils.HasBit((int)applyType, (int)ApplyType.MATERIAL) && skirtingObj != null)
        {
            if (skirtingObj.skirting.type == ProfileType.SKIRTING)
            {
                return WallVec.LockMask.SkirtingMaterial;
            }
            else if (skirtingObj.skirting.type == ProfileType.CORNICE)
            {
                return WallVec.LockMask.CorniceMaterial;
            }
        }
        return WallVec.LockMask.None;
    }
 	
    public override bool HasLockBit(BaseObject subObj, ApplyType applyType)
    {
        WallVec wallVec;
        WallVec.LockMask lockBit = GetLockBit(subObj, applyType, out wallVec);
        if (lockBit == WallVec.LockMask.None || wallVec == null)
        {
            return false;
        }
        return wallVec.HasLockBit(lockBit);
    }

    public override void SetLockBit(BaseObject subObj, ApplyType applyType)
    {
        WallVec wallVec;
        WallVec.LockMask lockBit = GetLockBit(subObj, applyType, out wallVec);
        if (lockBit == WallVec.LockMask.None || wallVec == null)
        {
            return;
        }
        // ORs the bit into the WallVec's mask; nothing here ever clears a lock.
        wallVec.lockMask = (WallVec.LockMask)Utils.SetBits((int)wallVec.lockMask, (int)lockBit);
    }

    public bool AreJointsSetUp()
    {
        return wallVecs[0] != null && wallVecs[1] != null && startJoint != null && endJoint != null;
    }

    public bool IsEndJointConnected()
    {
        // A cap joint is a free end with nothing attached.
        return !endJoint.isCap;
    }

    public float GetSideOffset(WhichEnd whichEnd, int sideIdx)
    {
        return wallVecs[0].GetSideOffset(whichEnd, sideIdx);
    }

    /// <summary>
    /// Links one end of the wall into its rooms' side order. A free end gets an end cap that turns
    /// from the forward side to the back side. A connected end either goes straight to the
    /// neighbouring side or inserts a step cap where the sides do not line up.
    /// </summary>
    void CapAndConnect(WhichEnd whichEnd, WallSide[] sides, out WallSide endCap, out WallSide stepCap0, out WallSide stepCap1, int endCapMultId = -1)
    {
        // Set up end cap or, if there is no separation at the end,
        // set up the neighbour to be the next along
        int forwardSide = whichEnd == WhichEnd.End ? 0 : 1;
        int backSide = 1 - forwardSide;

        WallSide wallSide0 = sides[forwardSide];
        WallSide wallSide1 = sides[backSide];
        endCap = null;
        stepCap0 = null;
        stepCap1 = null;
        WallSide nIR;
        WallVec wallVec = wallVecs[forwardSide];

        // Create caps or steps or neighbours
        if (wallVec.endJoint == null) return;
        if (wallVec.endJoint.isCap)
        {
            endCap = WallSide.Create("Cap" + forwardSide + "to" + backSide, true, this, wallSide0, false, -1f, false, endCapMultId);
            wallSide0.AppendSideToWall(endCap);
            wallSide0.room = wallVec.room;
            wallSide0.nextInRoom = endCap;
            endCap.nextInRoom = wallSide1;
        }
        else
        {
            WallVec nIRvec = wallVec.NextInRoom(WhichEnd.End, 0, true);
            // A step cap is added only where the sides are misaligned and this side sits farther
            // out than the next wall's side. Otherwise, the side links directly to the neighbour.
            if (wallVec.Misaligned(WhichEnd.End, 0) && wallVec.GetSideOffset(WhichEnd.End, 0) > nIRvec.GetSideOffset(WhichEnd.Start, 0))
            {
                stepCap0 = WallSide.Create("StepCap" + whichEnd + forwardSide, true, this, wallSide0);
                wallSide0.AppendSideToWall(stepCap0);
                wallSide0.room = wallVec.room;
                wallSide0.nextInRoom = stepCap0;
                stepCap0.nextInRoom = nIRvec.wallSide;
            }
            else
            {
                // If the next in room is preceded by a cap of its own wall, connect to the cap
                nIR = nIRvec.wallSide;
                // If the neighbour's side is preceded by a cap of its own wall, this side links to
                // that cap, so the room's chain does not skip it.
                if (nIR != null && nIR.prevInRoom != null && nIR.prevInRoom.wall == nIR.wall && nIR.prevInRoom.isCap)
                {
                    nIR = nIR.prevInRoom;
                }
                wallSide0.nextInRoom = nIR;
            }

            nIRvec = wallVec.NextInRoom(WhichEnd.End, 1, true);
            // The back side runs the other way, so the comparison is reversed, and the step cap is
            // inserted before that side rather than appended after it.
            if (wallVec.Misaligned(WhichEnd.End, 1) && wallVec.GetSideOffset(WhichEnd.End, 1) < nIRvec.GetSideOffset(WhichEnd.Start, 1))
            {
                nIRvec = nIRvec.otherWay;
                stepCap1 = WallSide.Create("StepCap" + whichEnd + backSide, true, this, wallSide1);
                wallSide1.InsertSideToWall(stepCap1);
                wallSide1.room = wallVec.otherWay.room;
                wallSide1.prevInRoom = stepCap1;
                stepCap1.prevInRoom = nIRvec.wallSide;
            }
            else
            {
                nIRvec = nIRvec.otherWay;
                nIR = nIRvec.wallSide;
                if (nIR != null && nIR.nextInRoom != null && nIR.nextInRoom.wall == nIR.wall && nIR.nextInRoom.isCap)
                {
                    nIR = nIR.nextInRoom;
                }
                wallSide1.prevInRoom = nIR;
            }
        }
    }

    public void MoveObjectsBackToSides()
    {
        int childCount = transform.childCount;
        // The loop runs backwards because re-parenting or removing a child shifts the indices of
        // the children after it.
        for (int i = childCount - 1; i >= 0; i--)
        {
            ObjectInfo info = transform.GetChild(i).GetComponent<ObjectInfo>();
            if (info != null)
            {
                WallSide wallSide = info.parentWallRef.Get();
                if (wallSide == null)
                {
                    // An object whose parent side no longer exists is removed rather than left
                    // orphaned on the wall.
                    CameraController.self.RemoveObject(info.gameObject, false);
                }
                else
                {
                    info.PutDown(wallSide.gameObject, false, true, true);
                }
            }
        }
    }

    public Vector3 GetCornerBeforeCurving(int whichEndIndex, int whichSide)
    {
        // Finds the corner where this wall's side meets the neighbouring wall's side. Each side
        // line is the offset start point pushed half a thickness along the clockwise normal, and
        // the corner is where the two lines cross in XZ.
        Vector3 pt1 = wallVecs[whichEndIndex].offsetStartPt;
        Vector3 dir1 = wallVecs[whichEndIndex].dir;
        Vector3 normal1 = Utils.Clock90(dir1);
        WallVec nextVec;
        WhichEnd currEndOfWallVec = (WhichEnd)(whichEndIndex == 0 ? 0 : 2);
        // For the start end on side 0, or the end on side 1, the neighbour is the previous wall in
        // the room. For the other two combinations, it is the next wall on the reversed WallVec,
        // and the normal flips to the far side.
        if ((whichEndIndex == 0) == (whichSide == 0))
        {
            nextVec = wallVecs[whichEndIndex].prevInRoom;
        }
        else
        {
            nextVec = wallVecs[whichEndIndex].otherWay.nextInRoom;
            normal1 = -normal1;
        }
        pt1 += thickness / 2 * normal1;

        Vector3 pt2 = nextVec.offsetStartPt;
        Vector3 dir2 = nextVec.dir;
        Vector3 normal2 = Utils.Clock90(dir2);
        pt2 += nextVec.wall.thickness / 2 * normal2;

        Vector3 isectPt;
        if (Utils.IsectRaysXZ(out isectPt, pt1, dir1, pt2, dir2, eps))
        {
            return isectPt;
        }
        else
        {
            // Parallel side lines never cross, so the point falls back to this side's start. It is
            // moved half the neighbour's thickness along the wall only when that neighbour is not
            // parallel.
            isectPt = pt1;
            nextVec = wallVecs[0].NextInRoom(currEndOfWallVec, 1 - whichSide, false);
            if (!Utils.AlmostParallel(nextVec.dir, dir1, eps))
            {
                isectPt += nextVec.wall.thickness / 2 * dir1;
            }
            return isectPt;
        }
    }

    void UpdateWallSidesFromWallVecs_Part1(ref WallSide[] sides)
    {
        // Only walls flagged NeedWallSides with both joints are rebuilt. An early return leaves
        // sides as the caller passed it.
        if (!HasBit(WallFlags.NeedWallSides) || startJoint == null || endJoint == null) return;
        
        wallVecs[0].NeedLockTest();
        wallVecs[1].NeedLockTest();

		sides = new WallSide[2];
        ref WallSide wallSide0 = ref sides[0];
        ref WallSide wallSide1 = ref sides[1];
		// The existing sides are reused if possible. A missing side, or one side returned twice,
		// causes both to be rebuilt.
		GetSides(out wallSide0, out wallSide1, null, null);
		if(sides[0] == null || sides[1] == null || sides[0] == sides[1])
		{
            if(CameraController.self.logUpdates)
            {
                if(sides[0] == null || sides[1] == null)
                    LogWall("UpdateWallSidesFromWallVecs_Part1(): GetSides() returned null");
                else
                    LogWall("UpdateWallSidesFromWallVecs_Part1(): GetSides() returned same two sides");
            }
			sides[0] = null;
			sides[1] = null;
		}
        WallSide next;
        // The loop fetches the next side before deleting the current one, so it can keep
        // iterating. Every side other than the two kept ones, including caps, is removed; Part2
        // recreates the caps.
        WallSide curr = ForEachWallSide((WallSide)null);
        while(curr != null)
        {
            next = curr;
            curr = ForEachWallSide(next);
            if(next != sides[0] && next != sides[1])
                WallSide.DeleteWallSide(next);
        }

        // Create new wallSides
        if (sides[0] == null)
        {
            sides[0] = WallSide.Create("WallSide0", false, this);
            AppendWallSide(sides[0]);
            sides[0].dir = wallVecs[0].dir;
            sides[0].room = wallVecs[0].room;
            firstSide = sides[0];
        }
        if (sides[1] == null)
        {
            sides[1] = WallSide.Create("WallSide1", false, this);
            sides[1].dir = wallVecs[1].dir;
            AppendWallSide(sides[1]);
            sides[1].room = wallVecs[1].room;
        }

        sides[0].arcClockwise = wallVecs[0].arcClockwise;
        sides[1].arcClockwise = wallVecs[1].arcClockwise;
        sides[0].radius = wallVecs[0].radius;
        sides[1].radius = wallVecs[1].radius;
        // On a curved wall, the side on the inner bank of the arc gets the centreline radius minus
        // half the thickness. For example, radius 1 and thickness 0.2 give 0.9 inside and 1.1
        // outside.
        if(IsCurved())
        {
            if (sides[0].arcClockwise)
            {
                sides[0].radius -= thickness / 2;
                sides[1].radius += thickness / 2;
            }
            else
            {
                sides[0].radius += thickness / 2;
                sides[1].radius -= thickness / 2;
            }

            // The radius is clamped so that a wall thicker than twice its radius still gets a
            // small positive radius.
            if(sides[0].radius < 0.002f) sides[0].radius = 0.002f;
            if(sides[1].radius < 0.002f) sides[1].radius = 0.002f;
        }
    }

    /** Second pass of the side update (after every wall has done Part1): places the two sides along the WallVecs,
        meeting the neighbouring sides at the room corners, hands them to the WallVecs and adds the caps. */
    void UpdateWallSidesFromWallVecs_Part2(WallSide[] sides)
    {
        if (sides == null || sides[0] == null || sides[1] == null) return;
        // The flag is cleared only after Part1 has supplied both sides. A null array leaves the
        // wall flagged for a later rebuild.
        ClearBit(WallFlags.NeedWallSides);

        for (int i = 0; i < 2; i++)
        {
            WallVec wv = wallVecs[i];
            Vector3 normal = Utils.Clock90(wv.dir).normalized;
            Vector3 sideStart, sideEnd;
            // Each side uses the shared corner with its room neighbour where one exists.
            // Otherwise, it uses the offset end point pushed half a thickness along the clockwise
            // normal.
            if (!wv.IsStartConnected() || !wv.GetPrevSideCornerPoint(out sideStart)) sideStart = wv.offsetStartPt + normal * thickness / 2f;
            if (!wv.IsEndConnected() || !wv.GetNextSideCornerPoint(out sideEnd)) sideEnd = wv.offsetEndPt + normal * thickness / 2f;
            // Sides are flattened to the floor plane, so corners computed at different heights
            // still match exactly.
            sideStart.y = 0f;
            sideEnd.y = 0f;
            sides[i].SetEndPoints(sideStart, sideEnd);
            sides[i].dir = wv.dir;
            sides[i].room = wv.room;
        }
        firstSide = sides[0];
        SetWallVecSides();
        if (!IsCurved()) UpdateStableSidePoints();      // a straight wall's stable side is its side: a curve starts from it

        for (int e = 0; e < 2; e++)
        {
            // The End is handled first and then the Start. For each, forwardSide is the side that
            // runs into that end, matching CapAndConnect.
            WhichEnd whichEnd = e == 0 ? WhichEnd.End : WhichEnd.Start;
            int forwardSide = whichEnd == WhichEnd.End ? 0 : 1;
            CapAndConnect(whichEnd, sides, out WallSide endCap, out WallSide stepCap0, out WallSide stepCap1);
            if (endCap != null)
            {
                // The end cap spans from the forward side's end to the back side's start, closing
                // the wall's outline.
                endCap.SetEndPoints(sides[forwardSide].end, sides[1 - forwardSide].start);
                endCap.room = sides[forwardSide].room;
            }
            if (stepCap0 != null && stepCap0.nextInRoom != null)
            {
                stepCap0.SetEndPoints(sides[forwardSide].end, stepCap0.nextInRoom.start);
                stepCap0.room = sides[forwardSide].room;
            }
            if (stepCap1 != null && stepCap1.prevInRoom != null)
            {
                stepCap1.SetEndPoints(stepCap1.prevInRoom.end, sides[1 - forwardSide].start);
                stepCap1.room = sides[1 - forwardSide].room;
            }
        }
        for (int i = 0; i < 2; i++)     // The neighbours' sides share the corners: a moved corner moves theirs too.
        {
            WallSide next = sides[i].nextInRoom, prev = sides[i].prevInRoom;
            if (next != null && next.wall != this && !next.isCap && next.start != sides[i].end) {
                next.SetEndPoints(sides[i].end, next.end);
                next.wall.NeedUpdate();
                CameraController.self.sketch.AddUpdatedWalls(next.wall);     // its plan view and dimensions follow
            }
            if (prev != null && prev.wall != this && !prev.isCap && prev.end != sides[i].start) {
                prev.SetEndPoints(prev.start, sides[i].start);
                prev.wall.NeedUpdate();
                CameraController.self.sketch.AddUpdatedWalls(prev.wall);     // its plan view and dimensions follow
            }
        }
        UpdateTransform();
        NeedUpdate();
    }
}
