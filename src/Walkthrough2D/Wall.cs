using System;
using UnityEngine;
using System.Collections.Generic;
using Walkthrough2D.Sketch;

public partial class Wall : BaseObject, Directable {
    public void UnhighlightSides() {
        WallSide ws = null;
        while ((ws = ForEachWallSide(ws)) != null) {
            CameraController.sceneHighlighter.RemoveHighlight(ws.gameObject);
        }
    }

    /// <summary>
    /// The larger of the two sides' preferences is returned, so the result meets both.
    /// </summary>
    public float GetPreferredThickness() {
        return Mathf.Max(wallVecs[0].GetPreferredThickness(),wallVecs[1].GetPreferredThickness());
    }
    
    public float GetPreferredHeight() {
        return Mathf.Max(wallVecs[0].GetPreferredHeight(), wallVecs[1].GetPreferredHeight());
    }
    
    /// <summary>
    /// The fraction is dist over side 0's arc length: dist 1 on a side 4 long gives 0.25 of the way
    /// from start height to end height. A zero arc length gives a non-finite fraction, not an
    /// exception.
    /// </summary>
    public float GetHeightAtDist(float dist) {
        return Utils.Interp(startHeight, endHeight, dist / wallVecs[0].ArcLength());
    }
    
    /// <summary>
    /// Writes newHeight through oldHeight and returns true only when it differs by more than eps;
    /// callers copy the value into the field after a true return.
    /// </summary>
    private bool SetHeight(ref float oldHeight, float newHeight,
        bool isInteractive = false, bool updateUndo = false) {
        // these aren't strictly identical, because we ignore if the height change is minute.
        // It's important that we ignore it for some kinds of calls (like redo when the mouse doesn't move).
        // see also "isInteractive" in other Set* functions, which says whether a height has been locked in by the mouse
        if (Utils.AlmostEqual(newHeight, oldHeight, eps)) {
            return false;
        }

        // we should do this regardless of whether we're going to create an undo action
        if (isInteractive && storey != null) {
            float prevCeilingHeight = storey.GetCeilingHeight();
            // The storey's ceiling is notified only when the wall was at or above the ceiling
            // height, or now goes above it. Object heights are refreshed on every interactive
            // change.
            if (oldHeight >= prevCeilingHeight ||
                newHeight > prevCeilingHeight) {
                storey.OnCeilingHeightChanged();
            }

            storey.RequestUpdateObjectHeights();
        }

        // Taken before the height is assigned, so the undo entry records the old value. An open
        // undo action records even when updateUndo is false.
        if (updateUndo || UndoAction.isOpen) {
            UndoAction.Add(UndoType.WallHeight, this.gameObject);
        }

        if (isInteractive) {
            isHeightLocked = true;
        }

        oldHeight = newHeight;

        // need to let wallsides know to update
        NeedNeighbouringWallSidesUpdate();

        // Each interior room on either side is flagged to fix the heights of its ceiling objects.
        for (int i = 0; i < 2; i++) {
            ArchRoom room = wallVecs[i].room;
            if (room != null && room.isInterior) {
                room.SetBit(RoomFlags.FixCeilingObjectHeights);
            }
        }

        return true;
    }

    public void SetInternalHeight(float newHeight, bool isInteractive = false, bool updateUndo = false) {
        SetStartHeight(newHeight, isInteractive, updateUndo);
        // because we've already saved the undo for both heights, updateUndo is left off here
        SetEndHeight(newHeight,isInteractive);
    }

    public void SetStartHeight(float newStartHeight, bool isInteractive = false, bool updateUndo = false) {
        float prevHeight = startHeight;
        // SetHeight works on a copy, so startHeight is written only after it reports a change, and
        // during SetHeight's notifications the field still holds the old value.
        if (SetHeight(ref prevHeight, newStartHeight, isInteractive, updateUndo)) {
            startHeight = prevHeight;
        }
    }

    public void SetEndHeight(float newEndHeight, bool isInteractive = false, bool updateUndo = false) {
        float prevHeight = endHeight;
        if (SetHeight(ref prevHeight, newEndHeight, isInteractive, updateUndo)) {
            endHeight = prevHeight;
        }

    }

    /// <summary>
    /// Chooses which face stays fixed when the thickness changes. Each side is scored at its start
    /// joint: 10 when exactly one alignment distance is zero, 8 when both are and the neighbour
    /// sits on only one side of it in the joint, 6 or 5 from the interior faces, and 1 with no
    /// aligned neighbour but one interior face. Ties fall back on joint movement and locks, and
    /// otherwise on Middle.
    /// </summary>
    public AnchorSide GetBestAnchorSide(float newThickness, WallJoint favourJoint) {
        if (Utils.AlmostEqual(newThickness, _thickness, eps)) {
            return AnchorSide.Middle; // wasn't actually calculated
        }
        // Joints are brought up to date first because the alignment distances and neighbour links
        // below are read from them.
        WallJoint.UpdateAll();
        AnchorSide anchor = AnchorSide.Middle;
        AnchorSide firstChoice = AnchorSide.Middle;
        AnchorSide secondChoice = AnchorSide.Middle;
        WallJoint joint;
        int priority0 = 0;
        int priority1 = 0;
            
        // iterate over sides 0 and 1
        string details;
        for (int i = 0; i < 2; i++) {
            anchor = AnchorSide.Middle;
            float pri = 0;
                
            // info needed to compute the extension amount
            float dist0, dist1, dist2;
            WallVec wv = wallVecs[i];
            joint = wv.startJoint;
                 
            WallVec other = wv.GetAlignmentDistances(wv.offsetStartPt, joint, out dist0, out dist1, out dist2);
            bool dist0IsZero = false, dist1IsZero = false;
            if (other != null) {
                // Flipped so the neighbour is taken in the direction that starts at this joint.
                if (other.endJoint == joint) {
                    other = other.otherWay;
                }

                dist0IsZero = Utils.AlmostZero(dist0,eps); 
                dist1IsZero = Utils.AlmostZero(dist1,eps); 
                // Exactly one zero distance means one face already lines up with the neighbour, so
                // that face is anchored; the side index decides which AnchorSide that is.
                if (dist0IsZero != dist1IsZero) {
                    if (dist0IsZero == (i == 0)) {
                        anchor = AnchorSide.Side0;
                    }
                    else {
                        anchor = AnchorSide.Side1;
                    }

                    pri = 10;
                }
                else if (dist0IsZero) {
                    if ((wv.prevInJoint == other) != (wv.nextInJoint == other)) {
                        if ((wv.prevInJoint == other) == (i == 0)) {
                            anchor = AnchorSide.Side0;
                        }
                        else {
                            anchor = AnchorSide.Side1;
                        }
                        pri = 8;
                    }
                    else if (other.isInterior != other.otherWay.isInterior) {
                        // When both this wall and the neighbour have one interior face and this
                        // wall becomes thicker than the neighbour, this wall's interior face is
                        // anchored. Otherwise the choice follows the neighbour's interior side.
                        if ((wv.isInterior != wv.otherWay.isInterior) && (newThickness > other.wall.thickness)) {
                            if (wallVecs[0].isInterior) {
                                anchor = AnchorSide.Side0;
                            }
                            else {
                                anchor = AnchorSide.Side1;
                            }
                            pri = 6;
                        }
                        else {
                            if (other.isInterior == (i == 0)) {
                                anchor = AnchorSide.Side1;
                            }
                            else {
                                anchor = AnchorSide.Side0;
                            }
                            pri = 5;
                        }
                    }
                }
            }
            else {
                bool wvIsInt = wv.isInterior;
                bool wvOtherIsInt = wv.otherWay.isInterior;
                // When both faces read the same, the WasInterior flags are compared instead.
                if (wvIsInt == wvOtherIsInt) {
                    wvIsInt = wv.HasBit(WallVecFlags.WasInterior);
                    wvOtherIsInt = wv.otherWay.HasBit(WallVecFlags.WasInterior);
                }

                if (wvIsInt != wvOtherIsInt) {
                    if (wvIsInt == (i == 0)) {
                        anchor = AnchorSide.Side0;
                    }
                    else {
                        anchor = AnchorSide.Side1;
                    }
                    pri = 1;
                }
            }

            if (i == 0) {
                firstChoice = anchor;
                priority0 = (int)pri;
            } 
            else {
                secondChoice = anchor;
                priority1 = (int)pri;
            }
        }
         
        // The favoured joint's side wins by pushing the other priority to -1. This does not happen
        // when the favoured side scored 0 and the other scored above 0: with priorities 0 and 5
        // and the start favoured, side 1's choice still wins.
        if (favourJoint == startJoint && (priority0 > 0 || priority1 == 0)) {
            // if priority0 == 0 and priority1 != 0, then we favour start, but not bogusly 
            priority1 = -1;
        }
        else if (favourJoint == endJoint) {
            if (priority1 > 0 || priority0 == 0) {
                // ditto
                priority0 = -1;
            }
        }
        details = "GetBestAnchorSide " + ShortName() + ": priorities " + priority0 + ", " + priority1 + ", ";
        anchor = AnchorSide.Middle;
        if (priority0 > priority1) {
            anchor = firstChoice;
        }
        else if ((priority1 > priority0) || ((priority0 > 0) && (firstChoice == secondChoice))) {
            anchor = secondChoice;
        }
        else {
            // neither is a good reason for an anchor, so 
            Vector3 normal = GetNormalUncurved3D();
            // Without a clear winner, an anchor is chosen only when both joints can move straight
            // along the wall's normal. Otherwise the result stays Middle.
            if (startJoint.CanMoveSafely(wallVecs[0], out Vector3 jointAdd, true) && 
                Utils.AlmostParallel(jointAdd,normal,eps) && 
                endJoint.CanMoveSafely(wallVecs[1], out jointAdd, true) &&
                Utils.AlmostParallel(jointAdd,normal,eps)) {
                if (wallVecs[0].isInterior != wallVecs[1].isInterior) {
                    details += "anchor interior, ";
                    if (wallVecs[0].isInterior) {
                        anchor = AnchorSide.Side0;
                    }
                    else {
                        anchor = AnchorSide.Side1;
                    }
                }
                else {
                    // A side counts as locked when a locked neighbour in its room ends or starts
                    // its span at this wall. If exactly one side is locked, that side is anchored.
                    bool locked0 = false, locked1 = false;
                    WallVec w = wallVecs[0].prevInRoom;
                    WallVec n = wallVecs[0].nextInRoom;
                    if ((w != null && w.NextInSpan(WhichEnd.End) == null && w.IsLocked()) || (n != null && n.PrevInSpan() == null && n.IsLocked())) {
                        locked0 = true;
                    }
                    w = wallVecs[1].prevInRoom;
                    n = wallVecs[1].nextInRoom;
                    if ((w != null && w.NextInSpan(WhichEnd.End) == null && w.IsLocked()) || (n != null && n.PrevInSpan() == null && n.IsLocked())) {
                        locked1 = true;
                    }
                    if (locked0 != locked1) {
                        details += "locks on one side, ";
                        if (locked0) {
                            anchor = AnchorSide.Side0;
                        }
                        else {
                            anchor = AnchorSide.Side1;
                        }
                    }
                }
            }
        }

        return anchor;
    }
    
    // anchor is according to sides 0 and 1 of the wall vecs.
    public void SetThickness(float newThickness, AnchorSide anchor = AnchorSide.Auto, 
        bool updateUndo = false, bool lockThickness = false, WallJoint favourJoint = null,
        bool fixNeighbouringLocks = true, float extraOffset = 0) {
        // Negative or unchanged thicknesses return before any undo entry is made, so a no-op
        // leaves no undo step.
        if (newThickness < 0 || Utils.AlmostEqual(newThickness, _thickness, eps)) {
            return;
        }

        // The undo entry is taken before any state changes, so it records the old thickness and
        // offsets.
        if (updateUndo || UndoAction.isOpen) {
            UndoAction.Add(UndoType.WallThickness, gameObject);
        }
        
        UnhighlightSides();
        
        // for logging, this records the value beforehand
        float oldThickness = _thickness;
        // changedBy is signed. A thinner wall gives a negative value, so the side shifts and the
        // basic shift below reverse direction with it.
        float changedBy = newThickness - _thickness;
        
        AnchorSide originalAnchor = anchor;
        if (anchor == AnchorSide.Auto) {
            anchor = GetBestAnchorSide(newThickness, favourJoint);
        }
        
        if (CameraController.self.logUpdates && CameraController.self.isInLateUpdate) {
            Utils.LogUpdate("SetThickness " + ShortName() + ", anchor " + anchor + " (was " + originalAnchor +
                ")" + ", " + oldThickness.ToString("f2") + " -> " + newThickness.ToString("f2") +
                ", oldOffsets " + wallVecs[0].alignmentOffset + ", " 
                              + wallVecs[1].alignmentOffset + ", " + wallVecs[0].ToString(""));
        }
        
        // The anchored side keeps its face still and the other side takes the whole change. Middle
        // splits it, so 0.2 to 0.3 moves each face by 0.05.
        float side0ExtraThickness = 0.0f, side1ExtraThickness = 0.0f;
        if (anchor == AnchorSide.Side0) {
            side1ExtraThickness = changedBy;
        }
        else if (anchor == AnchorSide.Side1) {
            side0ExtraThickness = changedBy;
        }
        else {
            side0ExtraThickness = changedBy / 2;
            side1ExtraThickness = side0ExtraThickness;
        }

        bool[] fixSides = new bool[4];
        float[] lockFixOffs = new float[4];
        int[] lockFixWVIndex = new int[4];
        
        fixSides[0] = wallVecs[0].ShouldNeighbourLockBeFixed(wallVecs[0].prevInRoom, 
            side0ExtraThickness, out lockFixOffs[0], out lockFixWVIndex[0]);
        fixSides[1] = wallVecs[0].ShouldNeighbourLockBeFixed(wallVecs[0].nextInRoom, 
            side0ExtraThickness, out lockFixOffs[1], out lockFixWVIndex[1]);
        fixSides[2] = wallVecs[1].ShouldNeighbourLockBeFixed(wallVecs[1].prevInRoom, 
            side1ExtraThickness, out lockFixOffs[2], out lockFixWVIndex[2]);
        fixSides[3] = wallVecs[1].ShouldNeighbourLockBeFixed(wallVecs[1].nextInRoom, 
            side1ExtraThickness, out lockFixOffs[3], out lockFixWVIndex[3]);
        
        // since we'll spread between side0.node and side1.otherWay.node from the centre of side0,
        // if side 1 is shorter, then fixOffs[2] might be going the wrong way
        lockFixOffs[2] = -lockFixOffs[2];		
        // we're also therefore "looking" the wrong way for the neighbour that is connected at side1.node
        lockFixWVIndex[2] = 1-lockFixWVIndex[2];
        // ... and reversed for fixOffs[3] too
        lockFixOffs[3] = -lockFixOffs[3];
        lockFixWVIndex[3] = 1-lockFixWVIndex[3];

        // extraOffset adds the same displacement to every neighbour's fix, matching the extra
        // shift added to the wall itself further down.
        lockFixOffs[0] += extraOffset;
        lockFixOffs[1] += extraOffset;
        lockFixOffs[2] += extraOffset;
        lockFixOffs[3] += extraOffset;

        // don't move anything when we're assigning with the ISABM (x and z were 0; our angle has been set)
        if (!fixNeighbouringLocks || 
            (!Utils.AlmostZero(wallVecs[0].dir.x, Wall.eps) && !Utils.AlmostZero(wallVecs[0].dir.z, Wall.eps))) {
            // Reached when fixing is turned off or the wall lies along neither the x axis nor the
            // z axis.
            fixSides[0] = fixSides[1] = fixSides[2] = fixSides[3] = false;
        }


        float saveLock0 = -1, saveLock1 = -1;
        WallVec wv0Start = null, wv0End = null;
        WallVec wv1Start = null, wv1End = null;
        // Only the first matching side has its span lock released, and only a side that is not the
        // anchor, since that is the face that moves. The length and span ends are kept so the lock
        // can be put back after the spread.
        if (anchor != AnchorSide.Side0 && wallVecs[0].isSpan && wallVecs[0].IsLocked()) {
            saveLock0 = wallVecs[0].GetLockedLength();
            wv0Start = wallVecs[0].StartOfSpan();
            wv0End = wallVecs[0].EndOfSpan(WhichEnd.End);
            wallVecs[0].UnlockLength(false);
        }
        else if (anchor != AnchorSide.Side1 && wallVecs[1].isSpan && wallVecs[1].IsLocked()) {
            saveLock1 = wallVecs[1].GetLockedLength();
            wv1Start = wallVecs[1].StartOfSpan();
            wv1End = wallVecs[1].EndOfSpan(WhichEnd.End);
            wallVecs[1].UnlockLength(false);
        }

        // For curves, Middle keeps the central arc. An anchored side instead becomes the stable
        // side, its arc height is refreshed, and the curve sides stay locked until late update so
        // later curve refreshes keep that side fixed.
        if (IsCurved()) {
            if (anchor == AnchorSide.Middle) {
                // we want to make sure that the arc remains the same through the middle even though 
                // the outside will get bigger
                SetBit(WallFlags.KeepCentralArc);
            }
            else {
                if (anchor == AnchorSide.Side0) {
                    SetCurveStableSide(0);
                }
                else {
                    SetCurveStableSide(1);
                }
                UpdateSideArcHeight();
                LockStableCurveSides(LockStableSide.UntilLateUpdate);
            }
        }

        // The new thickness is written only after the anchor, lock data and curve state above were
        // read from the old geometry.
        thickness = newThickness;
        isThicknessLocked = lockThickness;

        SpreadFlags flags = SpreadFlags.BreakSpanAtStart; // it isn't locked, so nothing to break
        Vector3[] sidePosOffs = { Vector3.zero, Vector3.zero };
        float[] sideAligns = new float[2];
        // The alignment offsets from before the shift, restored if the spread fails and the
        // fallback is used.
        float[] prevWallVecOffs = { wallVecs[0].alignmentOffset, wallVecs[1].alignmentOffset };
        UpdateAllFromWallVecs();
        Vector3 basicShift = Vector3.zero;
        // Moving the centre line by half the change along the normal keeps the anchored face where
        // it was. Going from 0.2 to 0.4 shifts the centre by +0.1 when anchored on Side1 and by
        // -0.1 when anchored on Side0. Curved walls skip this and rely on the stable side set
        // above.
        if ((anchor != AnchorSide.Middle) && !IsCurved()) {
            // it's not middle
            basicShift = ((changedBy / 2) * GetNormalUncurved3D());
            if (anchor == AnchorSide.Side0) {
                basicShift = -basicShift;
            }
        }
        if (!Utils.AlmostZero(extraOffset, eps)) {
            basicShift += extraOffset * GetNormalUncurved3D();
        }
        
        // Where a parallel wall meets this side at its start joint, the shift is given as an
        // alignment offset, measured on the clockwise perpendicular of the side's direction, and
        // the spread is told to use it at that node. Otherwise it is passed as a plain position
        // offset.
        for (int i = 0; i < 2; i++) {
            WallVec wv = wallVecs[i];
            WallVec other = wv.startJoint.FindParallelWallVec(wv.dir, wv);
            if (other != null) {
                float newAlign = Vector3.Dot(basicShift, Utils.Clock90(wv.dir));
                wv.alignmentOffset += newAlign;
                sideAligns[i] = newAlign;
                if (i == 0) {
                    flags |= SpreadFlags.UseAlignmentAtFirstNode;
                }
                else {
                    flags |= SpreadFlags.UseAlignmentAtSecondNode;
                }
            }
            else {
                sidePosOffs[i] = basicShift;
            }
        }

        // if we have a span with differing lengths, we must adjust the offset by
        // the mean difference of its sides
        float spreadToFixLocks = 0;
        // Only the first side that is locked but not a span is used. The difference is split
        // evenly between the two ends along side 0's direction: a locked length of 3.0 against a
        // span of 2.8 moves the start back 0.1 and the end on 0.1.
        for (int i = 0; i < 2; i++) {
            WallVec wv = wallVecs[i];
            if (wv.IsLocked() && !wv.isSpan) {
                spreadToFixLocks = (wv.GetLockedLength() - wv.spanLength);
                break;
            }
        }

        if (spreadToFixLocks != 0) {
            WallVec wv = wallVecs[0];
            Vector3 pv = 0.5f * spreadToFixLocks * wv.dir;
            sidePosOffs[0] -= pv;
            sidePosOffs[1] += pv;
        }

        bool spreadSucceeded = JointNode.SpreadToFixLocks("SetThickness " + newThickness + " " + anchor + ": " + ShortName(),
            startJoint, endJoint, sidePosOffs[0], sidePosOffs[1], flags,
            wallVecs[0], sideAligns[0], sideAligns[1]);
        // KeepCentralArc is meant to last only for this spread, so it is cleared whether or not
        // the spread succeeded.
        ClearBit(WallFlags.KeepCentralArc);
        
        if (IsCurved()) {
            // Only an anchored curved wall puts its neighbours' lengths back here; Middle keeps
            // the central arc instead.
            if (spreadSucceeded && (anchor != AnchorSide.Middle)) {
                FixNeighbouringSideLengths(true);
            }
            UpdateCurveStableSide();
        }

        if (spreadSucceeded) {
            // why don't we set these to -1 first and just call RestoreLockWithOldLength?
            // well, start or end might have changed for the span
            if (saveLock0 >= 0 &&
                wv0Start == wallVecs[0].StartOfSpan() && wv0End == wallVecs[0].EndOfSpan(WhichEnd.End)) {
                wv0Start.SetLockLength(saveLock0);
                // the wv0End doesn't currently need enforcing, in fact it SHOULDN'T because it's what we just moved.
                // if we do enforce it it will UNDO our move.
            }
            if (saveLock1 >= 0 &&
                wv1Start == wallVecs[1].StartOfSpan() && wv1End == wallVecs[1].EndOfSpan(WhichEnd.End)) {
                wv1Start.SetLockLength(saveLock1);          
            }
            
            // otherwise, this side didn't anchor.
            // Since the lock lengths are relative, we need to recalculate the lock
            // lengths from the spans.
            // NB we don't do this if we were able to fix the locks, BECAUSE because it would mean
            // that we'd have to alter the locks whenever fixing small shifts like alignment offsets,
            // which would cause a lot of problems.
            // However if the lock isn't fixed, it won't be twiddled by the fixing mechanism anyway
            // and will need to be updated to the new side length.

            if (!wallVecs[0].MatchesLockedLength()) {
                if (CameraController.self.jointNodeLoggingEnabled) {
                    Utils.Log("SetThickness: fix side 0: " + wallVecs[0].description);
                }

                JointNode.SpreadToFixLocks("SetThickness, fix side0", wallVecs[0], WhichEnd.Middle);
            }

            if (!wallVecs[1].MatchesLockedLength()) {
                if (CameraController.self.jointNodeLoggingEnabled) {
                    Utils.Log("SetThickness: fix side 1: " + wallVecs[1].description);
                }
                JointNode.SpreadToFixLocks("SetThickness, fix side1", wallVecs[1], WhichEnd.Middle);
            }

            if (CameraController.self.logUpdates && CameraController.self.isInLateUpdate) {
                Utils.LogUpdate(" SetThickness " + ShortName() + ": final offsets " + wallVecs[0].alignmentOffset
                                                 + ", " + wallVecs[1].alignmentOffset + ", " +
                                                 wallVecs[0].ToString(""));
            }
        } else if (CameraController.self.fallbackOldLocking) {
            // restore the alignments
            for (int i = 0; i < 2; i++) {
                wallVecs[i].alignmentOffset = prevWallVecOffs[i];
            }
            // The spread failed, so the wall is moved bodily by the shift the spread would have
            // applied.
            if (anchor != AnchorSide.Middle) {
                MoveWall(midpoint + basicShift, midpoint, eps, false);
            }
            
            // choose the best from any walls we connect with - not necessarily from the same side as anchor
            int bestSide0 = -1;
            int bestSide1 = -1;
            // Per side, the neighbour needing the smallest absolute offset wins. lockFixWVIndex
            // says which side it belongs to, after the flips above for indices 2 and 3.
            for (int i = 0; i < 4; i++) {
                if (fixSides[i]) {
                    if (lockFixWVIndex[i] == 0) {
                        if (bestSide0 < 0 || Mathf.Abs(lockFixOffs[i]) < Mathf.Abs(lockFixOffs[bestSide0])) {
                            bestSide0 = i;
                        }
                    }
                    else if (bestSide1 < 0 || Mathf.Abs(lockFixOffs[i]) < Mathf.Abs(lockFixOffs[bestSide1])) {
                        bestSide1 = i;
                    }
                }
            }
			
            if (bestSide0 >= 0 || bestSide1 >= 0) {
                // displace walls that aren't connected to us 
                Vector3 normal = GetNormalUncurved3D();
                Utils.LogUpdate("  SetThickness: push other walls apart, bestSide0 " + bestSide0 + ", bestSide1 " + bestSide1);
                Utils.LogUpdate("   sideOffsets: " + (bestSide0 >= 0 ? lockFixOffs[bestSide0].ToString() : "?") +
                                ", " + (bestSide1 >= 0 ? lockFixOffs[bestSide1].ToString() : "?") + ", norm " + 
                                normal);
                // Only joints lying beyond the wall's faces are pushed, meaning more than half the
                // new thickness plus eps from the start point along the normal. Joints within that
                // band stay put. With thickness 0.3, a joint 0.2 out on the positive side moves
                // and one at 0.1 does not.
                for (int j = 0; j < storey.joints.Count; j++) {
                    WallJoint joint = storey.joints[j];
                    float distAlong = Vector3.Dot(joint.pt - offsetStartPt, normal);
                    if (distAlong > (newThickness / 2 + eps)) {
                        // side0
                        if (bestSide0 >= 0 && !Utils.AlmostZero(lockFixOffs[bestSide0], Wall.eps)) {
                            joint.SetPt(joint.pt + (lockFixOffs[bestSide0] * normal));
                        }
                    }
                    else if (distAlong < -newThickness / 2 - eps) {
                        // side1
                        if (bestSide1 >=0 && !Utils.AlmostZero(lockFixOffs[bestSide1], Wall.eps)) {
                            joint.SetPt(joint.pt + lockFixOffs[bestSide1] * normal);
                        }
                    }
                }
            }
        }
    }

    /** After this wall changed shape, puts back the locked lengths that no longer match: those of the walls at its
        two joints (each moves its far end) and, if includeThisWall, this wall's own sides. */
    public void FixNeighbouringSideLengths(bool includeThisWall = true) {
        if (!AreJointsSetUp()) {
            return;
        }
        // Data is refreshed from the WallVecs before lengths are compared with their locks.
        UpdateAllFromWallVecs(false);
        if (includeThisWall) {
            for (int i = 0; i < 2; i++) {
                if (!wallVecs[i].MatchesLockedLength()) {
                    wallVecs[i].SetSideLength(wallVecs[i].GetLockedLength(), WhichEnd.Middle, WallVec.AutoLock);
                }
            }
        }
        // Gather first: fixing a length may change the joints.
        List<WallVec> neighbours = new List<WallVec>();
        WallJoint[] joints = { startJoint, endJoint };
        foreach (WallJoint joint in joints) {
            WallVec wv = null;
            while ((wv = joint.ForEachWallVec(wv)) != null) {
                // A wall meeting this one at both joints is listed once, so it is fixed once.
                if (wv.wall != this && !neighbours.Contains(wv)) {
                    neighbours.Add(wv);
                }
            }
        }
        foreach (WallVec wv in neighbours) {
            // Skips a neighbour that is no longer valid or has no start joint by the time the
            // earlier fixes have run.
            if (BaseObject.IsValid(wv.wall) && wv.startJoint != null) {
                if (!wv.MatchesLockedLength()) {
                    wv.SetSideLength(wv.GetLockedLength(), WhichEnd.End, WallVec.AutoLock);
                }
                if (!wv.otherWay.MatchesLockedLength()) {
                    wv.otherWay.SetSideLength(wv.otherWay.GetLockedLength(), WhichEnd.Start, WallVec.AutoLock);
                }
            }
        }
    }

    /** NeedCurveUpdate is running (guards re-entry); a curve must be refreshed from its WallVecs. */
    static bool needCurveUpdateBusy, needUpdateCurvesFromWallVecs;

    /// <summary>
    /// Only ever raises the level, by the enum's order; UpdateAllCurves sets it back to Off.
    /// </summary>
    public static void LockStableCurveSides(LockStableSide until) {
        if (until > lockStableCurveSides) {
            lockStableCurveSides = until; // but never get smaller, just feedback on old value
        }
    }

    public WallSide GetStableWallSide() {
        return wallVecs[stableSideIndex].wallSide;
    }
    
    public void UpdateStableSidePoints() {
        WallSide ws = GetStableWallSide();
        if (ws != null) {
            ws.UpdateStableSidePoints();
        }
    }

        
    /// <summary>
    /// Returns false and leaves _sideArcHeight alone when the stable side has no WallSide. For side
    /// 1 the sign is flipped, and AdjustJointsToKeepStableSide flips it back before use.
    /// </summary>
    public bool UpdateSideArcHeight() {
        WallVec wv = wallVecs[stableSideIndex];
        WallSide ws = wv.wallSide;
        if (ws == null) {
            return false;
        }

        if (!wv.IsCurved()) {
            _sideArcHeight = 0;
        }
        else {
            bool clockwise = wv.arcClockwise;
            _sideArcHeight = Utils.ChordToArcHeight(ws.start, ws.end, arcCentre, clockwise);
            if (stableSideIndex == 1) {
                _sideArcHeight = -_sideArcHeight;
            }
        }
        return true;
    }

    /// <summary>
    /// Before wall sides exist the current index is kept. Afterwards a clockwise arc height picks
    /// side 0 and any other picks side 1.
    /// </summary>
    public int PredictStableSideIndex(float newArcHeight) {
        if (!WallVec.wallSidesHaveBeenSet) {
            return stableSideIndex;
        }

        int bestSide = 0;
        if (!Utils.IsArcHeightClockwise(newArcHeight)) {
            bestSide = 1;
        }
        return bestSide;
    }

    public void UpdateCurveStableSide(float newArcHeight = float.MaxValue) {
        // only relevant if thickness > 0
        // when side1 varies but side0 doesn't, arcHeight has come from a text field or from a wallvec
        // change of curvature => we should always change to using side0
        if (!WallVec.wallSidesHaveBeenSet) {
            return;
        }

        // float.MaxValue marks that no value was given. A pending NeedUpdateCurveFromWallVec bit
        // makes side 0's WallVec arc height win over the stored side arc height.
        if (newArcHeight == float.MaxValue) {
            newArcHeight = sideArcHeight;
            if (HasBit(WallFlags.NeedUpdateCurveFromWallVec)) {
                newArcHeight = wallVecs[0].arcHeight;
            }
        }

        int bestSide = PredictStableSideIndex(newArcHeight);

        SetCurveStableSide(bestSide);
    }

    /// <summary>
    /// Returns the previous index; stable side points are recomputed only when the side actually
    /// changes.
    /// </summary>
    public int SetCurveStableSide(int sideIndex) {
        int prevIndex = stableSideIndex;
        SetBitTo(WallFlags.CurveStableOtherSide, sideIndex == 1);
        if (sideIndex != prevIndex) {
            // we now keep the arcHeight the same and change the base points
            UpdateStableSidePoints();
        }

        return prevIndex;
    }

    public void NeedCurveUpdate() {
        // shortcut 
        if (startJoint == null || endJoint == null) {
            return;
        }
        if (!WallVec.wallSidesHaveBeenSet) {
            return;
        }
        // Static guard: a nested call from any wall during an update returns at once.
        if (needCurveUpdateBusy) {
            return;
        }

        needCurveUpdateBusy = true;
        try {
            if (lockStableCurveSides != LockStableSide.Off) {
                AdjustJointsToKeepStableSide();
            }
            else {
                // assume that the user is setting the arc height
                UpdateCurveStableSide();
            }

            for (int i = 0; i < 2; i++) {
                WallSide ws = wallVecs[i].wallSide;
                if (ws != null) {
                    ws.arcClockwise = wallVecs[i].arcClockwise;
                    ws.radius = wallVecs[i].radius;
                    // Each WallSide's radius is offset by half the thickness from its WallVec's. A
                    // radius of 1.0 with thickness 0.2 gives 1.1 on the convex side and 0.9 on the
                    // concave side, and the concave radius is kept at 0.002 or more so it stays
                    // positive.
                    if (IsCurved()) {
                        if (wallVecs[i].IsCurvedConvex()) {
                            ws.radius += thickness / 2;
                        }
                        else {
                            ws.radius -= thickness / 2;
                            if (ws.radius < 0.002f) {
                                ws.radius = 0.002f;
                            }
                        }
                    }
                }

                // make sure nothing is missed because we changed a bit
                if (wallVecs[i].startJoint != null) {
                    wallVecs[i].startJoint.NeedUpdate();
                }
            }

            RequestObjectUpdate();
        }
        catch (Exception e) {
            Utils.LogError("NeedCurveUpdate exception: " + e);
        }

        // The guard is cleared after the catch, so a thrown exception is logged and does not leave
        // updates blocked.
        needCurveUpdateBusy = false;
    }

    /// <summary>
    /// Sets the per-wall bit and the static flag; while the flag is set, UpdateAllCurves does
    /// nothing.
    /// </summary>
    public void NeedUpdateCurveFromWallVec() {
        SetBit(WallFlags.NeedUpdateCurveFromWallVec);
        needUpdateCurvesFromWallVecs = true;
    }

    // move the joints to keep the specified side unchanged
    // normally,we'd want side0, but in grab-and-go, we want to choose the stable side
    // 
    // Note: the maths isn't correct IFF the other joint is also being adjusted at the
    // same time.  The other joint will adjust to fit this one's leftover movement,
    // so we work out the radius without taking this into account.  Whilst the centre
    // is correct, the radius is slightly small (compensated by the subsequent radius
    // change being equal and opposite).
    public void AdjustJointsToKeepStableSide() {
        if (lockStableCurveSides == LockStableSide.Off) {
            return;
        }

        int sideIndex = stableSideIndex;
        WallVec wv = wallVecs[sideIndex];
        Vector3 centre;
        bool clockwise;
        float radius;

        float arcHeight = sideArcHeight;
        if (sideIndex == 1) {
            arcHeight = -arcHeight;
        }
        
        // Centre and radius come from the stable side's own end points, so that face keeps its
        // shape while the joints move.
        Utils.ArcHeightToCentreAndRadius(arcHeight, wv.stableSidePt, wv.stableSideEndPt, out centre, out radius,
            out clockwise);
        // Half the thickness separates the centre line from the stable face. With radius 2 and
        // thickness 0.2, a clockwise arc gives an effective radius of 2.1 and an anticlockwise one
        // gives 1.9.
        float effectiveThickness = thickness / 2;
        float effectiveRadius = radius;
        
        // radius is for the outside of the curve where the base of the wall is, but the
        // 'dimension' is based on the side of the wall we're using, and for wall 1 this is
        // on the inside, so we need to add thickness.
        if (radius > 0) {
            if (clockwise) {
                effectiveRadius += effectiveThickness;
            }
            else {
                effectiveRadius -= effectiveThickness;
            }
        }

        // store the final geometry
        arcCentre = centre;
        wv.radius = effectiveRadius;
        wv.arcClockwise = clockwise;

        WallVec wvPrev = wv.prevInRoom;
        WhichEnd prevEnd = WhichEnd.End;
        // for each side, just move the previous joint to maintain the sideN point
        for (int i = 0; i < 2; i++) {
            // A joint that cannot move safely is left where it is, and the loop still steps on to
            // the other side.
            if (!wv.startJoint.CanMoveSafely(wv, out Vector3 _, false)) {
                wvPrev = wv.nextInRoom;
                prevEnd = WhichEnd.Start;
                wv = wv.otherWay;
                continue;
            }

            Vector3 pt;
            // When the previous WallVec in the room belongs to this wall, the joint is placed by
            // scaling the stable point out to the effective radius, or by stepping along the
            // normal for a straight wall. Otherwise it goes where the previous wall's offset line
            // meets the arc, and stays put if they do not meet.
            if (wvPrev.wall == this) {
                if (radius > 0) {
                    Vector3 stableDir = wv.stableSidePt - centre;
                    pt = centre + (stableDir * (effectiveRadius / radius));
                }
                else {
                    Vector3 normal = Utils.CounterClock90(stableSideDir);
                    pt = wv.stableSidePt + effectiveThickness * normal;
                }

                wv.startJoint.SetPt(pt);
            }
            else {
                float prevAlignOffset = wvPrev.alignmentOffset;
                if (prevEnd == WhichEnd.End) {
                    // At its End the previous WallVec is read from the other direction, so that
                    // side's offset is negated.
                    prevAlignOffset = -wvPrev.otherWay.alignmentOffset;
                }

                if (wvPrev.GetIntersectionPt(out pt, prevEnd, wv.stableSidePt, wv.stableSideEndPt,
                    stableSideDir, centre, radius, clockwise,
                    offset: -prevAlignOffset, offset2: -effectiveThickness, nearIsect: wv.stableSidePt)) {
                    wv.startJoint.SetPt(pt);
                }
            }
            wvPrev = wv.nextInRoom;
            prevEnd = WhichEnd.Start;
            wv = wv.otherWay;
        }

        // we've effectively baked the changes into our new wall geometry.
        // Let's restore the wallVec to an arcHeight state.
        wallVecs[0].curveMethod = DefineCurveUsing.ArcHeight;
    }

    public static void UpdateAllCurves() {
        // Nothing runs while a wall still waits to rebuild its curve from its WallVecs.
        if (needUpdateCurvesFromWallVecs) {
            return;
        }

        if (lockStableCurveSides == LockStableSide.Off) {
            return;
        }

        // An end-of-operation lock holds while a touch is still in progress.
        if (lockStableCurveSides == LockStableSide.UntilEndOfOperation && ApexTouch.IsTouching()) {
            return;
        }

        // Reset before the loop so each NeedCurveUpdate below takes the UpdateCurveStableSide path
        // instead of moving joints again.
        lockStableCurveSides = LockStableSide.Off;

        CameraController cc = CameraController.self;
        Wall wall = null;
        while ((wall = cc.ForEachWall(wall)) != null) {
            if (wall.IsCurved()) {
                wall.NeedCurveUpdate();
            }

            wall.ClearBit(WallFlags.KeepCentralArc);
        }
    }

    /// <summary>
    /// Reuses a child tagged CutShort, otherwise makes a new copy of the prefab under obj. Reuse
    /// depends on that prefab carrying the tag; without it, each call adds another child.
    /// </summary>
    public static GameObject GetCutObj(GameObject obj) {
        GameObject cutObj = Utils.FindChildWithTag(obj, "CutShort");
        if (cutObj == null) {
            cutObj = Instantiate(CameraController.self.prefabCutGeom, obj.transform);
            cutObj.name = obj.name + "-cut";
        }

        return cutObj;
    }

    /// <summary>
    /// Takes the origin and direction from both given points, else from the joints, else from the
    /// first side; with none of these the transform is left unchanged. A single given point is
    /// ignored.
    /// </summary>
    public void UpdateTransform(Vector3? start = null, Vector3? end = null) {
        Vector3 localPos;
        Vector3 wallDir;
        bool oldMethod = isTransformBasedOnWallVecs;

        if (start.HasValue && end.HasValue) {
            localPos = start.Value;
            wallDir = (end.Value - start.Value).normalized;
            isTransformBasedOnWallVecs = true;
        }
        else if (AreJointsSetUp()) {
            localPos = startPt;
            wallDir = wallVecs[0].dir;
            isTransformBasedOnWallVecs = true;
        }
        else if (firstSide != null) {
            localPos = firstSide.start;
            wallDir = firstSide.dir;
            isTransformBasedOnWallVecs = false;
        }
        else {
            return;
        }

        // We need to update opening dists because they may have been saved
        // against an old transform that's been updated.
        if (isTransformBasedOnWallVecs != oldMethod) {
            // Opening distances are measured from the transform origin, so when the basis changes
            // they are shifted by how far the origin moves along the wall. A move of 0.5 turns an
            // opening at 2.0 to 3.0 into 1.5 to 2.5.
            float dist = Vector3.Dot(localPos - transform.localPosition, wallDir);
            if (openings.Count > 0 && !Utils.AlmostZero(dist, eps)) {
                for (int i = 0; i < openings.Count; i++) {
                    Opening o = openings[i];
                    o.startDist = o.startDist - dist;
                    o.endDist = o.endDist - dist;
                }
                NeedUpdate();
            }
        }

        // y is dropped so the transform stays at y = 0 within the storey.
        localPos.y = 0;
        transform.localPosition = localPos;

        Vector3 ee = Vector3.zero;
        // Unity turns about Y clockwise when seen from above, hence the negated z. This lines the
        // local x axis up with wallDir, so a direction of (0,0,1) gives -90 degrees.
        ee.y = Utils.RadToDeg(Mathf.Atan2(-(wallDir.z), wallDir.x));

        transform.localEulerAngles = ee;
    }

    public static void UpdateWallTransforms() {
        Wall wall = null;
        while ((wall = CameraController.self.ForEachWall(wall)) != null) {
            wall.UpdateTransform();
            wall.NeedUpdate();
        }
    }

    /// <summary>
    /// Fills the gap above walls at this side's end that are lower than this wall, up to the first
    /// wall at that joint that is at least as tall. It adds a side quad from the lowest such top to
    /// this wall's top, an optional cross quad, and a top polygon. Returns false when nothing is
    /// added.
    /// </summary>
    public bool FillGapAboveShortWalls(PolyMesh sideMesh, PolyMesh topMesh, WallSide side, WhichEnd whichEnd)
    {
        // this shouldn't be happening to caps: they are always the same height as their neighbour.
        if (side.isCap)
        {
            return false;
        }
		
        WallVec wv = side.GetWallVec();
        WallVec lowWV = wv;
        if (wv == null)
        {
            return false;
        }
        if (whichEnd == WhichEnd.End)
        {
            lowWV = wv.otherWay;
        }

        // in storey space
        float lowTop = lowWV.GetHeight(WhichEnd.Start);
        float highTop = lowTop;
        float nextLowest = float.MaxValue;
		
        // check for a shorter wall along this line
        // this is a bit legacy - if we're setting everything at once, this never happens
        bool didSee = false;
        // Walks through the joint while walls stay lower than lowTop (within eps), recording the
        // lowest top seen.
        WallVec searchWV = lowWV.NextInJoint(whichEnd == WhichEnd.End);
        while (searchWV != null)
        {
            highTop = searchWV.GetHeight(WhichEnd.Start);
            if (highTop >= lowTop - eps)
            {
                break;
            }
            else
            {
                didSee = true;
                if (highTop < nextLowest)
                {
                    nextLowest = highTop;				
                }
                searchWV = searchWV.NextInJoint(whichEnd == WhichEnd.End);
            }
        }

        // Geometry is added only when a lower wall was passed and a taller one with a WallSide
        // ended the walk.
        if (!didSee || searchWV == null || (searchWV.wallSide == null))
        {
            // don't need to add anything
            return false;
        }

        WallVec highWV = searchWV;

        Vector3 pos;
        Vector3 otherPos; // a different wall
        if (whichEnd == WhichEnd.Start)
        {
            pos = side.start;
            searchWV = searchWV.otherWay;
            otherPos = searchWV.wallSide.end;
        }
        else
        {
            pos = side.end;
            otherPos = searchWV.wallSide.start;
        }

        WallJoint joint = lowWV.startJoint;
        Vector3 dir = wv.GetDirection(pos);
        if (whichEnd == WhichEnd.Start)
        {
            // reverse the stable direction (reversing local vertex orderings is common in this function)
            dir = -dir;
        }
		
        Vector3 otherDir = searchWV.GetDirection(otherPos);

        Vector3 p0;
        Vector3 p1;

        // With a different wall ahead, the gap closes where the two sides' rays meet in plan, and
        // p1 equals p0.
        if ((wv.wall != searchWV.wall) && Utils.IsectRaysXZ(out p0, pos, dir, otherPos, otherDir, eps))
        {
            p1 = p0;
        
        }
        else
        {
            // Otherwise p0 sits level with the joint along dir. When the walk came back to this
            // wall, it goes far enough to clear both sides' high stubs, plus eps.
            float dist = Vector3.Dot(joint.pt, dir);
            if (searchWV.wall == this)
            {
                bool towardsNext = whichEnd == WhichEnd.End;
                float dist0 = wv.GetDistanceToExtendHighStub(whichEnd, towardsNext, dist);
                float dist1 = wv.otherWay.GetDistanceToExtendHighStub(WallSide.OtherEnd(whichEnd), 
                    !towardsNext, dist);
                dist = Mathf.Max(dist0, dist1);
                dist += eps;
            }
            dist -= Vector3.Dot(pos, dir);

            p0 = pos + dist * dir;

            if (!Utils.IsectRaysXZ(out p1, p0, Utils.Clock90(dir), otherPos, otherDir, eps))
            {
                p1 = p0;
            }
        }

        // Both points are kept inside their joints.
        p0 = lowWV.ClampPointToJoint(p0);
        p1 = highWV.ClampPointToJoint(p1);
        p0.y = lowTop;
        p1.y = lowTop;
		
        //points
        Vector3[] vs = new Vector3[4];
        vs[0] = Utils.SetY(pos, nextLowest);
        vs[1] = Utils.SetY(p0, nextLowest);
        vs[2] = p0;
        vs[3] = Utils.SetY(pos, lowTop);
        // Swapped at the End so the winding matches the side's facing; the cross quad and the top
        // polygon get the same reversal.
        if (whichEnd == WhichEnd.End)
        {
            Utils.Swap(ref vs[0], ref vs[1]);
            Utils.Swap(ref vs[2], ref vs[3]);
        }

        Vector2[] uvs = new Vector2[4];

        // UVs run along the wall by parametric distance and up by height.
        float distSt = StoreySpaceToParametric(vs[0]).x;
        float distE = StoreySpaceToParametric(vs[1]).x;
        
        uvs[0] = new Vector2(distSt, nextLowest);
        uvs[1] = new Vector2(distE, nextLowest);
        uvs[2] = new Vector2(distE, lowTop);
        uvs[3] = new Vector2(distSt, lowTop);

        sideMesh.AddPolygon(vs, uvs);
        List<Vector3> topVs = null;
		
        // we aren't quite the right height - extra geometry will be needed.
        if (!Utils.AlmostEqual(lowTop, highTop, eps) || whichEnd == WhichEnd.End) {
            // A top piece is needed when the tall wall's top differs from this wall's, and always
            // at the End.
            topVs = new List<Vector3>();
            topVs.Add(Utils.SetY(otherPos, lowTop));
            // The joint point is a corner of the top only when more than two WallVecs meet there.
            if (joint.GetNumWallVecs() > 2) {
                topVs.Add(Utils.SetY(joint.pt, lowTop));
            }
            topVs.Add(Utils.SetY(pos, lowTop));
            topVs.Add(p0);
        }

        bool needed;
        needed = false;
		
        //right gap filling piece
        if (!Utils.AlmostEqual(p1, p0, 0.001f)) {
            // Reached only when p1 and p0 are more than 0.001 apart. The cross quad is then added
            // if the heights differ, for an interior side facing an exterior one, or at the End.
            if (topVs != null) {
                topVs.Add(p1);
            }
            if (!Utils.AlmostEqual(lowTop, highTop, eps)) {
                needed = true;
            }
            else if (wv.isInterior != searchWV.isInterior) {
                needed = wv.isInterior;
            }
            else if (whichEnd == WhichEnd.End) {
                // p0 is an extra in this case, so we need to be able to see "around the corner".
                // 
                // (the solution to this would be for all the rendering options to treat either
                // T-junctions or corners differently - at the moment they are buggy in both, but
                // may be fixed for one but not the other).
                needed = true;
            }
        }
		
        if (needed) {
            // the tri that allows us to see outwards
            vs[0] = Utils.SetY(p0, nextLowest);
            vs[1] = Utils.SetY(p1, nextLowest);
            vs[2] = p1;
            vs[3] = p0;
            if (whichEnd == WhichEnd.End)
            {
                Utils.Swap(ref vs[0], ref vs[1]);
                Utils.Swap(ref vs[2], ref vs[3]);
            }

            Vector3 perp = Utils.Clock90(dir);
            // This quad runs across the wall, so its UVs use distance along the perpendicular of
            // dir.
            distSt = Vector3.Dot(vs[0], perp);
            distE = Vector3.Dot(vs[1], perp);
        
            uvs[0] = new Vector2(distSt, nextLowest);
            uvs[1] = new Vector2(distE, nextLowest);
            uvs[2] = new Vector2(distE, lowTop);
            uvs[3] = new Vector2(distSt, lowTop);

            sideMesh.AddPolygon(vs, uvs);
        }
		
        if (topVs != null) {
            // top wedge can just be a polygon - no need for faces
            Vector3[] topVertexVs = new Vector3[topVs.Count];
            for (int j = 0; j < topVs.Count; j++) {

                // Reversed at the End to keep the top polygon's winding.
                int orderedIndex = j;
                if (whichEnd == WhichEnd.End) {
                    orderedIndex = topVs.Count-1 - j;
                }
                topVertexVs[orderedIndex] = StoreyToWallSpace(topVs[j]);
            }
            topMesh.AddPolygon(topVertexVs, null);
        }

        return true;
    }
}
