using UnityEngine;
using System.Collections.Generic;

// A Wall always has two WallVecs, one for each side, and two WallJoints, one at each end.

public partial class Wall : BaseObject, Walkthrough2D.Sketch.Directable
{
	/** Walls moved in the current move operation (StartMoveWall to EndMoveWall), the positions along their
		direction where they started, and the objects snapped to them; null between moves. */
	public static List<Wall> movedWalls;
	/// <summary>
	/// Kept parallel to movedWalls: entry i is the start dot of movedWalls[i], looked up by IndexOf
	/// in PostProcessWallMove.
	/// </summary>
	public static List<float> movedWallStartDots;
	public static List<ObjectInfo> snappedObjs;

	/// <summary>
	/// Fresh lists mark a move as under way. With updateUndo, a long MoveWall undo action is opened
	/// for the whole move.
	/// </summary>
	public static void StartMoveWall(bool updateUndo = false)
	{
		movedWalls = new List<Wall>();
		movedWallStartDots = new List<float>();

		snappedObjs = new List<ObjectInfo>();

		if (updateUndo)
		{
			UndoAction.Log("StartMoveWall: ");
			for (int i=0; i<movedWalls.Count; i++)
			{
				UndoAction.Log(" Start moving wall: " + movedWalls[i].description);
			}
			UndoAction.StartLongAction();
			UndoAction.Open(UndoType.MoveWall);
		}
	}

	/** Adds this wall to the walls of the current move, noting where it started and the objects snapped to it. */
	public void AddMovingWall()
	{
		// A null list means no move is under way, so nothing is recorded. The Contains check keeps
		// one entry per wall, which keeps the two lists' indices in step.
		if (movedWalls == null || movedWalls.Contains(this))
			return;
		movedWalls.Add(this);
		// The start point's position along the wall's direction, used later to shift openings by
		// how far the start slid.
		movedWallStartDots.Add(Vector3.Dot(offsetStartPt, wallVecs[0].dir));
		if (snappedObjs != null)
			AddSnappedObjects(snappedObjs);
	}

	/** Adds the storey's objects that are snapped to any side of this wall (once each). */
	public void AddSnappedObjects(List<ObjectInfo> objs)
	{
		if (storey == null)
			return;
		foreach (ObjectInfo info in storey.GetComponentsInChildren<ObjectInfo>(true))
		{
			// An object snapped to several sides of this wall is added once.
			if (objs.Contains(info))
				continue;
			if (IsSideOfThis(info.snappedWall) || IsSideOfThis(info.snappedWall2) || IsSideOfThis(info.snappedWall3))
				objs.Add(info);
		}
	}

	bool IsSideOfThis(WallSide side)
	{
		return side != null && side.wall == this;
	}

	/** Whether this wall can be slid sideways, dragging only the joint other than the given one: it must be whole,
		unlocked, and that other joint must join no more than one other wall. */
	public bool SafeToMoveWall(WallJoint joint)
	{
		if (isBeingDeleted || !AreJointsSetUp())
			return false;
		if (wallVecs[0].IsLocked() || wallVecs[1].IsLocked())
			return false;
		// other is the joint at the far end. If the given joint isn't one of this wall's ends,
		// other is null and the result is false.
		WallJoint other = joint == startJoint ? endJoint : (joint == endJoint ? startJoint : null);
		// Each wall puts one WallVec at a joint, so at most 2 means this wall and one other.
		return other != null && other.GetNumWallVecs() <= 2;
	}

	/// <summary>
	/// Merges the sides of every still-valid moved wall, then clears the lists so the next MoveWall
	/// starts a new move.
	/// </summary>
	public static void EndMoveWall()
	{
		// as soon as we've moved the wall we need to do any merging so preconditions are met for next call to WallVec.MoveWall

		if (movedWalls != null)
		{
			foreach (Wall w in movedWalls)
			{
				if (!IsValid(w))
					continue;

				w.wallVecs[0].ConsiderMerging();
				w.wallVecs[1].ConsiderMerging();
			}
		}
		CameraController.self.UpdateWallWidgets();
		movedWalls = null;
		movedWallStartDots = null;
		snappedObjs = null;
	}

	public Vector3? MoveWall(Vector3 newPt, Vector3 oldPt, float snapDist = -1, bool updateUndo = false)
	{
		// A move too small to matter returns at once, without starting a move or touching undo.
		if (Utils.AlmostEqual(newPt, oldPt, eps))
			return oldPt;

		CameraController.self.sketch.AddUpdatedWalls(this);

		// Outside a move, MoveWall wraps itself: it starts a move, recurses (movedWalls is now
		// non-null, so the inner call does the work) and ends the move so merging happens. Only
		// this outer call sees updateUndo; the recursion passes the default false.
		if (movedWalls == null)
		{
			StartMoveWall(updateUndo);
			Vector3? returned = MoveWall(newPt, oldPt, snapDist);
			EndMoveWall();
			return returned;
		}

		WallVec v1 = wallVecs[0];
		WallVec v2 = wallVecs[1];	

		ArchRoom r1 = v1.room;
		ArchRoom r2 = v2.room;
		// Only when the two sides face different rooms: each room's first side then becomes this
		// wall's side in it.
		if (r1 != r2)
		{
			if (r1 != null)
				r1.firstWallVec = v1;
			if (r2 != null)
				r2.firstWallVec = v2;
		}

		// Moves happen in plan, so heights are dropped before any dot with the normal.
		newPt.y = 0;
		oldPt.y = 0;

		// A negative snapDist means the camera's default 3D snap distance.
		if (snapDist < 0)
			snapDist = CameraController.self.moveWallSnapDist3D;

		if (!AreJointsSetUp())
		{
			Utils.LogError("Wall.MoveWall: joints not set up: " + wallVecs[0].Name());
			return oldPt;
		}

		// LockDirection returns the previous lock state, so the wall's direction holds while it
		// slides sideways. The state is put back before a successful return.
		bool dirWasLocked = wallVecs[0].LockDirection(true);
		UnhighlightSides(); // no longer highlight wall and sides which are being dragged

		// Taken once before anything moves, so every dot in both passes is measured along the
		// original normal.
		Vector3 normal = GetNormalUncurved3D();
		AddMovingWall();

		Vector3 tempNewPt;

		Vector3 prevPt = oldPt;
		float prevDot;
		Vector3? returnedPt;

		Vector3 prevDir = wallVecs[0].dir;

		for (int pass=0; pass<2; pass++)
		{
			float dot = Vector3.Dot(newPt - oldPt, normal);
			Vector3 tempOldPt = newPt;

			SketchLog("Wall.MoveWall: " + ShortName() + ", dot " + dot + ", pt " + oldPt.ToString("f3") + " -> " + newPt.ToString("f3"));
			SketchLog(" Pass " + pass + ", start dir " + wallVecs[0].dir.ToString("f3"));

			returnedPt = wallVecs[0].MoveWall(newPt, oldPt, ref snapDist);
			if (!returnedPt.HasValue)
				return null;

			tempNewPt = returnedPt.Value;
			prevDot = dot;
			dot = Vector3.Dot(tempNewPt, normal);
			newPt += (dot - prevDot) * normal; // in case the wall went parallel and then moved back

			SketchLog("Wall.MoveWall: joint " + wallVecs[0].startJoint.index + ", dot " + prevDot + " -> " + dot);
			SketchLog(" Pass " + pass + ", intermediate dir " + wallVecs[0].dir.ToString("f3"));

			returnedPt = wallVecs[1].MoveWall(newPt, oldPt, ref snapDist);
			if (!returnedPt.HasValue)
				return null;

			tempNewPt = returnedPt.Value;
			prevDot = dot;
			dot = Vector3.Dot(tempNewPt, normal);
			// Only in the first pass: if side 1 finished at a different dot from side 0, the
			// joints are refreshed and side 0 is moved again from the point it was asked to reach.
			if (pass == 0 && !Utils.AlmostEqual(dot, prevDot))
			{
				WallJoint.UpdateAll();
				tempNewPt = (dot - prevDot) * normal;
				newPt = tempOldPt + tempNewPt; // in case the wall went parallel and then moved back

				SketchLog(" Wall.MoveWall again: joint " + wallVecs[0].startJoint.index + ", dot " + prevDot + " -> " + dot);
				snapDist = eps; // prevent the same wall being moved twice

				returnedPt = wallVecs[0].MoveWall(newPt, tempOldPt, ref snapDist);
				if (!returnedPt.HasValue)
					return null;
			}
			if (CameraController.self.wallSketchLoggingEnabled)
			{
				SketchLog(" Pass " + pass + ", final dir " + wallVecs[0].dir.ToString("f3"));

				Vector3 newDir = wallVecs[0].dir;
				if (!Utils.AlmostEqual(prevDir, newDir))
				{
					SketchLog(" DIRECTION CHANGED: " + prevDir.ToString("f3") + " -> " + newDir.ToString("f3"));
					WallJoint.LogJoints(null, storey);
				}
			}

			// A second pass runs only after a truncation, with snapping off and the stopped point
			// as the new start. TruncateToOtherWalls never truncates in the second pass, so the
			// loop runs at most twice.
			if (TruncateToOtherWalls(ref newPt, oldPt, pass > 0, snapDist))
			{
				snapDist = eps;
				oldPt = newPt;
				WallJoint.UpdateAll();
			}
			else
				break;
		}
		CameraController.self.UpdateWallWidgets();
		foreach (WallJoint joint in GetJoints())	// the walls at its ends changed too: their plan views and dimensions follow
			for (WallVec v = null; joint != null && (v = joint.ForEachWallVec(v)) != null; )
				CameraController.self.sketch.AddUpdatedWalls(v.wall);

		PostProcessWallMove(newPt, prevPt);
		wallVecs[0].LockDirection(dirWasLocked);
		return newPt;
	}

	/** Stops a wall that was dragged across another wall (one that doesn't share a joint with it) where its side meets
		that wall's end, moving it back there. newPt is set to the stopped position; true if the move was cut short.
		Only the first pass truncates, so a second pass can't bounce the wall back and forth. */
	private bool TruncateToOtherWalls(ref Vector3 newPt, Vector3 oldPt, bool secondPass, float snapDist)
	{
		// Curved walls, walls whose joints aren't set up, and the second pass never truncate.
		if (secondPass || storey == null || IsCurved() || !AreJointsSetUp())
			return false;
		Vector3 normal = GetNormalUncurved3D();
		float moved = Vector3.Dot(newPt - oldPt, normal);
		if (Utils.AlmostZero(moved, eps))
			return false;
		// travel is the unit normal pointing the way the wall moved, so dots along it grow with
		// the move.
		Vector3 travel = moved > 0 ? normal : -normal;
		// Refreshes the offset points so a and b reflect the moved position.
		UpdateAllFromWallVecs(false);

		Vector3 a = offsetStartPt, b = offsetEndPt;
		// newDot is the start point after the move and oldDot the same point before it. For a move
		// of 0.3 against the normal, travel is -normal and oldDot is newDot - 0.3.
		float newDot = Vector3.Dot(a, travel), oldDot = newDot - Mathf.Abs(moved);
		float stopDot = float.MaxValue;
		Wall stopWall = null;
		for (Wall wall = storey.firstWall; wall != null; wall = wall.nextWall)
		{
			if (wall == this || wall.isBeingDeleted || !wall.AreJointsSetUp() || wall.IsCurved())
				continue;
			// Walls sharing a joint with this one meet it by design rather than by being crossed.
			if (wall.startJoint == startJoint || wall.startJoint == endJoint || wall.endJoint == startJoint || wall.endJoint == endJoint)
				continue;
			Vector3 c = wall.offsetStartPt, d = wall.offsetEndPt;
			Vector3 isect;
			if (!Utils.IsectRaysXZ(out isect, a, b - a, c, d - c))
				continue;
			// t and u are fractions along each centre line. The strict 0..1 test below rejects
			// crossings exactly at an end.
			float t = Vector3.Dot(isect - a, b - a) / Mathf.Max((b - a).sqrMagnitude, eps * eps);
			float u = Vector3.Dot(isect - c, d - c) / Mathf.Max((d - c).sqrMagnitude, eps * eps);
			if (t <= 0f || t >= 1f || u <= 0f || u >= 1f)
				continue;
			// The end of the other wall that this wall passed over, and where this wall's leading side would touch it.
			float nearEnd = Mathf.Min(Vector3.Dot(c, travel), Vector3.Dot(d, travel));
			if (nearEnd < oldDot - eps)
				continue;		// It was already across this wall before the move.
			// Stops the wall's leading face, not its centre line, at that end. With nearEnd 5.0
			// and thickness 0.2, touchDot is 4.9.
			float touchDot = nearEnd - thickness / 2f;
			if (touchDot < stopDot)
			{
				stopDot = touchDot;
				stopWall = wall;
			}
		}
		if (stopWall == null)
			return false;

		// The wall is never pulled back past where the move began. With newDot 5.4, stopDot 4.9
		// and oldDot 4.5, pullBack is 0.5; with stopDot 4.2 it is 0.9, back to the start.
		float pullBack = newDot - Mathf.Max(stopDot, oldDot);
		if (pullBack <= eps)
			return false;
		SketchLog(" TruncateToOtherWalls: " + ShortName() + " stops at " + stopWall.ShortName() + ", back " + pullBack);
		Vector3 stoppedPt = newPt - pullBack * travel;
		// Snapping is held to at most eps so the pull-back lands where computed.
		float snap = Mathf.Min(snapDist, eps);
		if (!wallVecs[0].MoveWall(stoppedPt, newPt, ref snap).HasValue)
			return false;
		if (!wallVecs[1].MoveWall(stoppedPt, newPt, ref snap).HasValue)
			return false;
		newPt = stoppedPt;
		return true;
	}

	/** Splits this wall at a point on it: a new joint is made there if createJoint, else the two new ends are left
		for the caller to add to a joint. teeOnSide0 / teeOnSide1 tell which side a wall will tee in from: that side's
		rooms are checked again. Returns the new wall, from the point to the old end; this wall keeps the start. */
	public Wall Split(Vector3 pt, bool createJoint, bool teeOnSide0, bool teeOnSide1)
	{
		if (!AreJointsSetUp())
			return null;
		// Split points lie on the floor plane.
		pt.y = 0f;
		WallJoint joint = new WallJoint(pt, storey);
		Wall newWall = Split(joint);
		// The joint is made first and deleted if the split fails, so no stray joint remains.
		if (newWall == null)
		{
			joint.DeleteJoint();
			return null;
		}
		// Here the joint existed only to perform the split. Both new ends are taken off it and it
		// is deleted, leaving them for the caller.
		if (!createJoint)
		{
			wallVecs[1].RemoveFromJoint(false);
			newWall.wallVecs[0].RemoveFromJoint(false);
			joint.DeleteJoint();
		}
		if (teeOnSide0)
		{
			wallVecs[0].ConnectionChanged();
			newWall.wallVecs[0].ConnectionChanged();
		}
		if (teeOnSide1)
		{
			wallVecs[1].ConnectionChanged();
			newWall.wallVecs[1].ConnectionChanged();
		}
		return newWall;
	}

	/** Splits this wall at a joint lying on it (not yet one of its ends): this wall goes from its start to the joint and
		the new wall, which it returns, from the joint to the old end, with the same thickness, heights along the slope,
		curve, materials, rooms, locks and the openings past the joint. Null if the joint isn't between the ends. */
	public Wall Split(WallJoint joint)
	{
		if (joint == null || !AreJointsSetUp() || joint == startJoint || joint == endJoint)
			return null;
		WallVec vec0 = wallVecs[0], vec1 = wallVecs[1];
		Vector3 pt = joint.pt;
		float length = vec0.ArcLength();
		float splitDist = vec0.ArcDist(pt);
		// A split within eps of either end is refused, so neither part has zero length. Splitting
		// a 4.0 wall at 1.5 leaves this wall 1.5 long and the new wall 2.5.
		if (length <= eps || splitDist <= eps || splitDist >= length - eps)
		{
			if (CameraController.self.wallSplitLoggingEnabled)
				Utils.Log("Wall.Split: joint " + joint.index + " not within " + description);
			return null;
		}
		if (CameraController.self.wallSplitLoggingEnabled)
			Utils.Log("Wall.Split: " + description + " at joint " + joint.index + ", dist " + splitDist + " of " + length);
		SaveForUndo(UndoType.ChangeWall, "Split");

		// Read before the joints change; the curved branch writes them back once the directions
		// have been updated.
		bool curved = IsCurved();
		float radius = vec0.radius;
		Vector3 centre = vec0.arcCentre;
		bool clockwise = vec0.arcClockwise;

		Wall newWall = CreateWallObject(name, transform.parent, -1, vec0.curveMethod);
		newWall._thickness = _thickness;
		newWall.SetBitTo(WallFlags.ThicknessLocked, isThicknessLocked);
		newWall.SetBitTo(WallFlags.HeightLocked, isHeightLocked);
		newWall.SetBitTo(WallFlags.AutoReachCeiling, autoReachCeiling);
		newWall.SetBitTo(WallFlags.ReachesCeiling, reachesCeiling);
		newWall.SetBitTo(WallFlags.CurveStableOtherSide, HasBit(WallFlags.CurveStableOtherSide));
		newWall.stableSideDir = stableSideDir;
		// Heights are interpolated linearly by arc distance. With start 2.4, end 3.0 and a split
		// at 1 of 4, both parts meet at 2.55.
		float splitHeight = Mathf.Lerp(startHeight, endHeight, splitDist / length);
		newWall.startHeight = splitHeight;
		newWall.endHeight = endHeight;
		endHeight = splitHeight;
		newWall.CopyAllMaterialsFrom(this);
		for (int i = 0; i < 2; i++)
		{
			newWall.wallVecs[i].CopyAllMaterialsFrom(wallVecs[i]);
			newWall.wallVecs[i].lockMask = wallVecs[i].lockMask;
			// Of the side flags, only WasInterior carries over.
			newWall.wallVecs[i].flags = wallVecs[i].flags & (int)WallVecFlags.WasInterior;
		}

		// Joints: the new wall takes the old end, this wall's far end moves to the joint.
		WallJoint oldEndJoint = endJoint;
		// Read before vec1 leaves the old end joint. The new wall's far end inherits the
		// alignment; both ends at the new joint start at zero.
		float endAlignment = vec1.alignmentOffset;
		float endLock = vec1.GetPrivateLockedLength();
		vec1.RemoveFromJoint(false);
		oldEndJoint.AddWall(newWall.wallVecs[1], UpdateOptions.Now);
		newWall.wallVecs[1].alignmentOffset = endAlignment;
		joint.AddWall(vec1, UpdateOptions.Now);
		joint.AddWall(newWall.wallVecs[0], UpdateOptions.Now);
		vec1.alignmentOffset = 0f;
		newWall.wallVecs[0].alignmentOffset = 0f;

		// Rooms run on along both sides.
		for (int i = 0; i < 2; i++)
		{
			newWall.wallVecs[i].room = wallVecs[i].room;
			newWall.wallVecs[i].UpdateDirection();
			wallVecs[i].UpdateDirection();
		}

		if (curved)
		{	// Both parts keep the arc; the caller may convert them back to arc heights.
			for (int w = 0; w < 2; w++)
			{
				WallVec vec = w == 0 ? vec0 : newWall.wallVecs[0];
				vec.radius = radius;
				vec.arcClockwise = clockwise;
				vec.arcCentre = centre;
			}
			// A locked length of a curved wall can't carry over to its parts.
			if (vec0.IsLocked())
				vec0.UnlockLength(true);
			// A non-negative value means the reverse side had a locked length.
			if (endLock >= 0f)
				vec1.UnlockLength(true);
		}
		else if (endLock >= 0f)
		{	// The reverse side's span now starts at the new wall.
			vec1.SetLockLength(-1f);
			newWall.wallVecs[1].SetLockLength(endLock);
		}

		// Openings past the joint move to the new wall.
		for (int i = openings.Count - 1; i >= 0; i--)
		{
			Opening opening = openings[i];
			// The opening's centre decides which part gets it. An opening from 2.0 to 2.8, split
			// at 1.5, moves to the new wall as 0.5 to 1.3.
			if ((opening.startDist + opening.endDist) / 2f < splitDist)
				continue;
			BaseObject parent = opening.GetBaseObject();
			// Each opening's parent goes into the open undo action at most once.
			if (UndoAction.isOpen && parent != null && !parent.HasBit(BaseFlags.AddedToUndo))
				UndoAction.Add(UndoType.ChangeOpening, parent.gameObject);
			RemoveOpening(i);
			opening.startDist -= splitDist;
			opening.endDist -= splitDist;
			newWall.AddOpening(opening);
			GameObject openingObj = opening.GetGameObject();
			if (openingObj != null)
				openingObj.transform.SetParent(newWall.transform, true);
		}

		joint.NeedUpdate();
		oldEndJoint.NeedUpdate();
		NeedCurveUpdate();
		newWall.NeedCurveUpdate();
		NeedNeighbouringWallSidesUpdate();
		newWall.NeedNeighbouringWallSidesUpdate();
		NeedUpdate();
		newWall.NeedUpdate();
		RequestObjectUpdate();
		CameraController.self.sketch.AddUpdatedWalls(this);		// the plan views of both parts follow
		CameraController.self.sketch.AddUpdatedWalls(newWall);
		return newWall;
	}

	public void PostProcessWallMove(Vector3 newPt, Vector3 oldPt)
	{
		// Must run inside a move: movedWalls is dereferenced here, so it can't be null. Openings
		// are shifted only for walls in the current move and only when the wall runs along an
		// axis; diagonal walls rely on RequestObjectUpdate instead.
		bool isDiagonal = false;
		float posChange;
		int startMovedWallIndex = movedWalls.IndexOf(this);
		if (!Utils.AlmostZero(wallVecs[0].dir.x) && !Utils.AlmostZero(wallVecs[0].dir.z))
			isDiagonal = true;

		if (startMovedWallIndex >= 0 && openings.Count > 0 && !isDiagonal)
		{
			float thisStartDot = Vector3.Dot(offsetStartPt, wallVecs[0].dir);
			// The openings shift by how far the wall's start slid along its own direction. If the
			// start dot was 3.0 and is now 2.6, every opening distance grows by 0.4. Storing the
			// new dot means a later call in the same move adds only the further change.
			posChange = movedWallStartDots[startMovedWallIndex] - thisStartDot;
			for (int i=0; i<openings.Count; i++)
			{
				Opening o = openings[i];
				o.startDist += posChange;
				o.endDist += posChange;
			}
			movedWallStartDots[startMovedWallIndex] = thisStartDot;
		}

		RequestObjectUpdate(); // this is important for diagonal wall endpoints to have their wallsides updated

		MainSystem.shared.dampnessHandler.RequestUpdateAllDampness();
	}

	//

	public bool IsIntersectingWithOpening(Bounds bounds)
	{
		// check for collision with all openings
		for (int i = openings.Count - 1; i >= 0; i--)
		{
			Opening opening = openings[i];
			if (opening.GetOpeningBounds().Intersects(bounds))
			{
				return true;
			}
		}
		return false;
	}

	public new Vector3 GetDirection()
	{
		Vector3 temp = TransformVector(Vector3.right); // is in parametric space, so x is width
		temp.y = 0;
		return temp;
	}

	public Vector3 GetNormalUncurved3D()
	{
		return wallVecs[0].GetNormalUncurved3D();
	}

	public bool IsCurved()
	{
		// While this flag is set the wall's own arc height is stale, so side 0 answers instead.
		if (HasBit(WallFlags.NeedUpdateCurveFromWallVec))
			return wallVecs[0].IsCurved();
		return !Utils.AlmostZero(sideArcHeight);
	}
	
	public bool IsCurvedClockwise()
	{
		if (!IsCurved())
			return false;

		if (HasBit(WallFlags.NeedUpdateCurveFromWallVec))
			return wallVecs[0].arcClockwise;

		return Utils.IsArcHeightClockwise(sideArcHeight);
	}

	public bool IsCurvedConvex()
	{
		// Straight walls count as convex too, since they are never clockwise.
		return !IsCurvedClockwise();
	}

	public bool IsPtOnWall(Vector3 pt)
	{
		return wallVecs[0].curve.IsPtOnCurve(pt, thickness);
	}

	public int WhichSideIsPointOn(Vector3 pt, Vector3 ptOnWall)
	{
		Vector3 normal;

		if (!IsCurved())
		{
			normal = Utils.Clock90(GetDirection());
		}
		else
		{
			normal = ptOnWall - arcCentre;
			normal.Normalize();
			if (IsCurvedClockwise())
				normal = -normal;
		}

		float dot = Vector3.Dot(ptOnWall - pt, normal);

		if (dot < 0)
			return 0;
		return 1; // else other side
	}

	public WallSide GetSide(Vector3 pt, Vector3 ptOnWall)
	{
		int whichSide = WhichSideIsPointOn(pt, ptOnWall);
		return GetSide(whichSide, ptOnWall);
	}

	public WallSide GetSide(int whichSide, Vector3? ptOnWall = null, Opening opening = null)
	{
		GetSides(out WallSide side1, out WallSide side2, ptOnWall, opening, SideType.ForwardAndBackward);
	
		return whichSide == 0 ? side1 : side2;

	}

	public void GetSides(out WallSide side1, out WallSide side2, Vector3? ptOnWall = null, Opening opening = null, SideType requestType = SideType.ForwardAndBackward)
	{
		WallSide side = null;
		float minimum = float.MaxValue;
		float maximum = float.MinValue;


		side1 = null;
		side2 = null;
		// Curved sides are chosen by radius, and ptOnWall and opening are ignored. With
		// InnerAndOuter, side1 is the smallest radius and side2 the largest; otherwise that holds
		// only for clockwise walls and swaps for anticlockwise ones.
		if (IsCurved())
		{
			while ((side = ForEachWallSide(side)) != null)
			{
				if (!side.IsCurved() || side.discard)
					continue;
				
				if (side.radius < minimum) 
				{
					minimum = side.radius;
					// we want the minimum radius wall vec
					if (requestType == SideType.InnerAndOuter || IsCurvedClockwise())
					{
						side1 = side;	
					}
					else
					{
						side2 = side;
					}
				}
				if (side.radius > maximum) 
				{
					maximum = side.radius;
					if (requestType == SideType.InnerAndOuter || IsCurvedClockwise())
					{
						side2 = side;
					}
					else
					{
						side1 = side;
					}
				}
			}

			return;
		}

		Vector3 direction = GetDirection();
		float ptOnWallDP = 0;


		if (ptOnWall.HasValue)
			ptOnWallDP = Vector3.Dot(ptOnWall.Value, direction);
		else if (opening != null)
		{
			// The opening's centre along the wall, plus the wall origin's dot, gives the same
			// storey-space measure as side.start and side.end.
			ptOnWallDP = (opening.startDist + opening.endDist) / 2;
            ptOnWallDP += Vector3.Dot(transform.localPosition, direction);
        }

		while ((side = ForEachWallSide(side)) != null)
		{
			if (side.isCap || side.discard)
				continue;

			// Only sides whose span along the wall contains the point count. The first match for
			// each side index wins.
			if (ptOnWall.HasValue || opening != null)
			{
				float minPosDP = Vector3.Dot(side.start, direction);
				float maxPosDP = Vector3.Dot(side.end, direction);
				if (minPosDP > maxPosDP) 
					Utils.Swap(ref minPosDP, ref maxPosDP);
				if (ptOnWallDP < minPosDP || ptOnWallDP > maxPosDP)
					continue;
			}

			{
				if (side1 == null && side.GetSideIndex() == 0)
					side1 = side;
				else if (side2 == null && side.GetSideIndex() == 1)
					side2 = side;
			}
		}
	}

	// unlike GetSides which will return side1 and side2, this will return all WallSide's

	public List<WallSide> GetWallSides()
	{
		List<WallSide> temp = new List<WallSide>();

		foreach (Transform child in storey.wallSides)
		{
			WallSide wallSide = child.GetComponent<WallSide>();

			if (wallSide.wall == this)
				temp.Add(wallSide);
		}
		return temp;
	}

	public float GetFloorOffset(int whichSide)
	{
		WallSide side = GetSide(whichSide);
		if (side != null)
			return side.GetFloorOffset();
		return 0;
	}
	
	public void GetRadii(out float forwardRadius, out float backwardRadius, bool flattened = false)
	{
		GetSides(out WallSide sideOne, out WallSide sideTwo);

		forwardRadius = -1;

		if (sideOne != null)
		{
			forwardRadius = sideOne.RadiusOrNormDist(flattened);
		}

		backwardRadius = -1;

		if (sideTwo != null)
		{
			backwardRadius = sideTwo.RadiusOrNormDist(flattened);
		}
	}

	public float thickness
	{
		get
		{
			// A negative _thickness means not yet known. It is derived once from the side radii
			// and cached: radii 3.0 and 3.2 give 0.2. If neither side is found, both radii are -1
			// and the result is 0.
			if (_thickness < 0)
			{
				GetRadii(out float forwardRadius, out float backwardRadius);
				_thickness = Mathf.Abs(backwardRadius - forwardRadius);
			}
			return _thickness;
		}

		private set
		{
			if (_thickness != value)
			{
				_thickness = value;
				NeedNeighbouringWallSidesUpdate();
			}
		}
	}

	public float GetMainRadius()
	{
		return (transform.localPosition - arcCentre).magnitude;
	}

	public float MidRadius(bool flattened = false)
	{
		GetRadii(out float forwardRadius, out float backwardRadius, flattened);
		return (forwardRadius + backwardRadius) / 2;
	}

	public Vector3 WallSpaceToParametric(Vector3 pt)
	{
		if (!IsCurved())
			return pt;

		// x becomes arc length around the centre from the wall origin, z the radial offset
		// (negated for anticlockwise walls), and y is kept. At radius 5, a 30 degree turn gives x
		// of about 2.62.
		Vector3 arcCentreParametric = InverseTransformPoint(arcCentre);
		Vector3 ptDir = -arcCentreParametric;
		Vector3 endDir = pt - arcCentreParametric;
		endDir.y = 0;
		float angle = Utils.Angle(new Vector2(ptDir.x, ptDir.z), new Vector2(endDir.x, endDir.z), IsCurvedClockwise());
		float maxPosDP = float.MinValue;
		Vector3 maxPosDPItem = Vector3.zero;
		WallSide side = null;

		while ((side = ForEachWallSide(side)) != null)
		{
			if (!side.IsCurved() || side.discard || side.GetSideIndex() != 0)
				continue;

			Vector3 startPt = InverseTransformPoint(side.end);
			if (startPt.x > maxPosDP)
			{
				maxPosDP = startPt.x;
				maxPosDPItem = startPt;
			}
		}
		Vector3 maxPosDir = maxPosDPItem - arcCentreParametric;
		float maxAngle = Utils.Angle(new Vector2(ptDir.x, ptDir.z), new Vector2(maxPosDir.x, maxPosDir.z), IsCurvedClockwise());

		// Angles past the middle of the gap after the wall's span wrap to negative, so points just
		// before the start get a small negative x. With maxAngle 90 the cut is 225, and 300
		// becomes -60.
		if (angle > maxAngle + (360 - maxAngle) / 2)
			angle -= 360;

		angle = Utils.DegToRad(angle);        

		ptDir.y = 0;
		float arcRadius = ptDir.magnitude;
		float thickness = endDir.magnitude - arcRadius;

		if (!IsCurvedClockwise())
			thickness = -thickness;

		return new Vector3(angle * arcRadius, pt.y, thickness);
	}

	public Vector3 WallSpaceToParametricUnitVec(Vector3 start, Vector3 vec)
	{
		if (!IsCurved())
			return vec;

		// Maps direction by a finite difference of 0.01 either side of start, then renormalises.
		Vector3 start2 = start - vec * 0.01f;
		Vector3 end = start + vec * 0.01f;
		vec = WallSpaceToParametric(end) - WallSpaceToParametric(start2);
		vec.Normalize();
		return vec;
	}

	public Vector3 StoreySpaceToParametric(Vector3 pt)
	{
		return WallSpaceToParametric( StoreyToWallSpace(pt) );
	}

	public Vector3 StoreySpaceToParametricUnitVec(Vector3 start, Vector3 vec)
	{
		return WallSpaceToParametricUnitVec(StoreyToWallSpace(start), StoreyToWallSpaceVec(vec));
	}

	public Vector3 ParametricToWallSpace(Vector3 paramPt)
	{
		if (!IsCurved())
			return paramPt;

		Vector3 arcCenterParam = InverseTransformPoint(arcCentre);
		arcCenterParam.y = 0;
		float radius = arcCenterParam.magnitude;
		// The inverse of WallSpaceToParametric: arc length divided by radius gives the angle.
		float angle = paramPt.x / radius;
		float mappedRadius;

		if (IsCurvedClockwise())
		{
			mappedRadius = radius + paramPt.z;
		}
		else
		{
			mappedRadius = radius - paramPt.z;
			angle = -angle;
		}
		Quaternion rotation = Quaternion.identity;
		rotation.eulerAngles = new Vector3(0, Utils.RadToDeg(angle), 0);
		Vector3 moddedParam = arcCenterParam + rotation * (-arcCenterParam * (mappedRadius / radius));
		moddedParam.y = paramPt.y;
		return moddedParam;
	}
	
	public Vector3 ParametricToWallSpaceUnitVec(Vector3 start, Vector3 vec)
	{
		if (!IsCurved())
			return vec;

		Vector3 start2 = start - vec * 0.01f;
		Vector3 end = start + vec * 0.01f;
		vec = ParametricToWallSpace(end) - ParametricToWallSpace(start2);
		vec.Normalize();
		return vec;
	}

	public Vector3 ParametricToStoreySpace(Vector3 pt)
	{
		return WallToStoreySpace(ParametricToWallSpace(pt));
	}

	public void ParametricToStoreySpace(Mesh m)
	{
		if (m == null)
			return;

		Vector3[] vertices = m.vertices;
		Vector3[] normals = m.normals;
		if (normals.Length < vertices.Length)
			normals = null;
		int vertexCount = m.vertexCount;

		for (int i=0; i<vertexCount; i++)
		{
			// Normals are mapped before their vertex, since the mapping needs the untransformed
			// position.
			if (normals != null)
				normals[i] = ParametricToStoreySpaceUnitVec(vertices[i], normals[i]);
			vertices[i] = ParametricToStoreySpace(vertices[i]);
		}
		m.vertices = vertices;
		m.normals = normals;
	}

	public void ParametricToStoreySpace(PolyMesh m)
	{
		if (m == null)
			return;

		for (int i=0; i<m.mVerts.Count; i++)
		{
			// Normals are mapped before their vertex, since the mapping needs the untransformed
			// position.
			if (m.mNorms != null)
				m.mNorms[i] = ParametricToStoreySpaceUnitVec(m.mVerts[i], m.mNorms[i]);
			m.mVerts[i] = ParametricToStoreySpace(m.mVerts[i]);
		}
	}

	public Vector3 ParametricToStoreySpaceUnitVec(Vector3 start, Vector3 vec)
	{
		return WallToStoreySpaceVec(ParametricToWallSpaceUnitVec(start, vec));
	}

	public void GetParametricBBox(out Vector3 min, out Vector3 max)
	{
		WallSide side = null;
		Utils.InitMinMax(out min, out max);

		while ((side = ForEachWallSide(side)) != null)
		{
			if (side.isCap || side.discard)
				continue;

			Vector3 newSideStart = StoreySpaceToParametric(side.start);
			Utils.StretchBBox(ref min, ref max, newSideStart);

			Vector3 newSideEnd = StoreySpaceToParametric(side.end);
			Utils.StretchBBox(ref min, ref max, newSideEnd);
		}
	}

	public void GetSafeEndDistances(out float safeStart, out float safeEnd)
	{
		WallSide side = null;
		// the wall was probably moved to the left or the right, so we need to find out if the end of the wall goes out of bounds
		float leftMostL = float.MaxValue;
		float rightMostL = float.MinValue;
		float leftMostR = float.MaxValue;
		float rightMostR = float.MinValue;

		while ((side = ForEachWallSide(side)) != null)
		{
			if (side.isCap || side.discard)
				continue;

			Vector3 newSideStart = StoreySpaceToParametric(side.start);
			Vector3 newSideEnd = StoreySpaceToParametric(side.end);

			// Sides are grouped by which way they run in parametric x. The safe range is where
			// both spans overlap: 0.1..4.0 and 0.0..4.1 give 0.1..4.0.
			if (newSideStart.x < newSideEnd.x)
			{
				Utils.StretchMinMax(ref leftMostL, ref rightMostL, newSideStart.x);
				Utils.StretchMinMax(ref leftMostL, ref rightMostL, newSideEnd.x);
			}
			else
			{
				Utils.StretchMinMax(ref leftMostR, ref rightMostR, newSideStart.x);
				Utils.StretchMinMax(ref leftMostR, ref rightMostR, newSideEnd.x);
			}
		}
		safeStart = Mathf.Max(leftMostL, leftMostR);
		safeEnd = Mathf.Min(rightMostL, rightMostR);
	}

	public void SpreadOpeningsEvenly()
	{
		GetSafeEndDistances(out float minStart, out float maxEnd);

		// each opening will start at wallStart and end at wall end - openingWidth
		// then we add the passing time between them, this passing time is - numberOfOpenings

		float totalGap = (maxEnd - minStart);
		for (int i = 0; i < openings.Count; i++)
		{
			totalGap -= openings[i].ArcWidth();
		}
		float gap = totalGap / (openings.Count + 1);
		if (gap < 0)
			gap = 0;
		float nextLeft = minStart + gap;
		for (int i = 0; i < openings.Count; i++)
		{
			float width = openings[i].ArcWidth();
			openings[i].SetStart(nextLeft);
			nextLeft += width;
			openings[i].SetEnd(nextLeft);
			nextLeft += gap;
		}
	}

	//

	public Vector3 TransformPoint(Vector3 pt)
	{
		return Utils.LocalTransformPt(transform, pt);
	}

	public Vector3 TransformVector(Vector3 pt)
	{
		return transform.TransformVector(pt);
	}

	public Vector3 InverseTransformPoint(Vector3 pt)
	{
		return Utils.InverseLocalTransformPt(transform, pt);
	}

	public Vector3 InverseTransformVector(Vector3 pt)
	{
		return transform.InverseTransformVector(pt);
	}

	public Vector3 WallToStoreySpace(Vector3 pt)
	{
		return Utils.LocalTransformPt(transform, pt);
	}

	public Vector3 StoreyToWallSpace(Vector3 pt)
	{
		return Utils.InverseLocalTransformPt(transform, pt);
	}

	public Vector3 WallToStoreySpaceVec(Vector3 vec)
	{
		return Utils.LocalTransformVec(transform, vec);
	}

	public Vector3 StoreyToWallSpaceVec(Vector3 vec)
	{
		return Utils.InverseLocalTransformVec(transform, vec);
	}

	public new float GetDistanceFromLocalPt(Vector3 pt, bool isWidth = true)
	{
		if (!isWidth)
			return pt.y;
		return WallSpaceToParametric(pt).x;
	}

	public new float GetDistanceFromWorldPt(Vector3 pt, bool isWidth = true)
	{
		pt = StoreyToWallSpace(pt);
		return GetDistanceFromLocalPt(pt, isWidth);
	}

	public float GetDistanceFromWall(Vector3 pt, bool checkEnds = true)
	{
		pt = StoreySpaceToParametric(pt);
		float distFromThickness;
		// Points within the thickness count as distance 0.
		if (pt.z < 0)
			distFromThickness = -pt.z;
		else if (pt.z > thickness)
			distFromThickness = pt.z - thickness;
		else
			distFromThickness = 0;

		if (checkEnds)
		{
			GetSafeEndDistances(out float safeStart, out float safeEnd);

			float distFromEnds;
			if (pt.x < safeStart)
				distFromEnds = safeStart - pt.x;
			else if (pt.x > safeEnd)
				distFromEnds = pt.x - safeEnd;
			else
				distFromEnds = 0;

			// we use the longest distance to allow snapping to the middle of the wall to work, previously it snapped at opening locations etc.
			if (distFromEnds > distFromThickness)
				distFromThickness = distFromEnds;
		}

		return distFromThickness;
	}

	public Opening ForEachOpening(Opening opening, int whichSide, ref int index)
		// pass null initially and then the last opening each time
	{
		if (openings.Count == 0)
			return null;

		// Side 0 walks openings forward from index 0, side 1 backwards from the last. index must
		// be passed back unchanged between calls.
		if (whichSide == 0)
		{
			if (opening == null)
			{
				index = 0;
				return openings[0];
			}
			if (++index < openings.Count)
				return openings[index];
		}
		else
		{
			if (opening == null)
			{
				index = openings.Count - 1;
				return openings[index];
			}
			if (--index >= 0)
				return openings[index];
		}

		return null;
	}
	
	public Opening ForEachFloorOpening(Opening opening, int whichSide, ref int index, bool skipBays = false)
	{
		while ((opening = ForEachOpening(opening, whichSide, ref index)) != null)
		{
			// A floor opening is one whose bottom is within eps of 0.
			if (opening.bottom <= eps)
				if (!skipBays || !opening.isBay)
					return opening;
		}
		return null;
	}

	/** Iterates over every wall of the building: pass null to start, then the last wall; null at the end. */
	public static Wall ForEachWall(Wall prev)
	{
		return CameraController.self.ForEachWall(prev);
	}

	public WallSide ForEachWallSide(WallSide side)
	{
		// pass null initially and then the last WallSide each time
		if (side == null)
			return firstSide;
		
		side = side.nextInWall;
		
		if (side == firstSide)
			return null;
		
		return side;
	}

	public void ForEachWallSide(System.Action<WallSide> onWallSide)
	{
		WallSide side = null;

		while ((side = ForEachWallSide(side)) != null)
		{
			onWallSide(side);
		}
	}

	public void AppendWallSide(WallSide side)
	{
		if (firstSide == null)
		{
			side.PreAdd();
			firstSide = side;
			side.wall = this;
			// A lone side links to itself, keeping the ring closed.
			side.nextInWall = side;
			side.PostAdd();
		}
		else
			firstSide.InsertSideToWall(side);
	}

	public bool SetWallVecSides(string confirmTitle = null, bool inheritToWallVec = false)
	{
		bool ok = true;

        GetSides(out WallSide side1, out WallSide side2);

		// A side found with the wrong index is dropped rather than assigned to the wrong WallVec.
		if (side1 != null && side1.GetSideIndex() != 0)
			side1 = null;
		if (side2 != null && side2.GetSideIndex() != 1)
			side2 = null;

		if (confirmTitle != null)
		{
			for (int i=0; i<2; i++) // do not remove this loop because this is where confirmTitle gets used
			{
				WallSide side = i == 0 ? side1 : side2;

				if (wallVecs[i].wallSide != side)
				{
					ok = false;
					Utils.LogError(confirmTitle + ": WallVec[" + i + "] side wrong: wall " + name + ", expected " + (side ? side.name : "null") + ", got " + (wallVecs[i].wallSide ? wallVecs[i].wallSide.name : "null"));
				}
			}

		}
		else
		{
			wallVecs[0].SetWallSide(side1, inheritToWallVec);
			wallVecs[1].SetWallSide(side2, inheritToWallVec);
		}

		return ok;
	}

	public static bool SetAllWallVecSides(string confirmTitle = null)
	{
		bool ok = true;
		Wall wall = null;

		// Continues after a failure so every mismatch gets logged.
		while ((wall = CameraController.self.ForEachWall(wall)) != null)
		{
			if (!wall.SetWallVecSides(confirmTitle, true))
				ok = false;
		}
		return ok;
	}

	public static bool CheckAllWallVecSides(string confirmTitle)
	{
		return SetAllWallVecSides(confirmTitle);
	}

	public static void CheckForNullWallVecSides(string title = "")
	{
		if (title != "")
			title += ": ";

		Wall wall = null;
		while ((wall = CameraController.self.ForEachWall(wall)) != null)
		{
			for (int i=0; i<2; i++)
			{
				if (wall.wallVecs[i].wallSide == null)
				{
					Utils.LogError(title + "WallVec[" + i + "] null: wall " + wall.firstSide.Name());
				}
			}
		}
	}

	public static void CheckForBadJoints(string title = "")
	{
	}

	public bool IsIsland()
	{
		return wallVecs[0].IsIsland();
	}

	public bool HasExteriorSide()
	{
		return wallVecs[0].HasExteriorSide();
	}

	public bool HasTrueExteriorSide()
	{
		return wallVecs[0].HasTrueExteriorSide();
	}

	public bool HasOutdoorSide()
	{
		return wallVecs[0].HasOutdoorSide();
	}

	public bool CanTraverse()
	{
		if (minInternalHeight <= 0.201f)
			return true;

		for (int i=0; i<openings.Count; i++)
		{
			Opening op = openings[i];

			// Reads as isDoor || (isEmpty && isOnFloor).
			if (op.isDoor || op.isEmpty && op.isOnFloor)
				return true;
		}
		return false;
	}

	public float GetArea()
	{
		// The y of the directed area is signed by the outline's winding.
		return Utils.GetDirectedArea(GetOutline(false, false).ToArray()).y;
	}

	public List<Vector3> GetOutline(bool withWallHeight = false, bool withCeilingHeight = false, int whichSide = -1)
	{
		List<Vector3> temp = new List<Vector3>();
		List<Vector3> items;
		bool hasSide = whichSide >= 0;

		WallSide side = null;

		while ((side = ForEachWallSide(side)) != null)
		{
			if (side.discard)
				continue;

			// For a single side, the other side's non-cap pieces contribute their WallVec curve
			// outline; caps are skipped.
			if (whichSide >= 0 && (side.isCap || side.GetSideIndex() != whichSide))
			{
				if (side.isCap)
					continue;

				WallVec wv = side.GetWallVec();
				float startH = side.GetStartHeight(withWallHeight, withCeilingHeight);
				float endH = side.GetEndHeight(withWallHeight, withCeilingHeight);
				wv.curve.GetOutline(temp, IncludeEnds.Both, 0, 0, 0, 1, startH, endH, 64, 5);
			}
			else
			{
				items = side.GetOutline(hasSide, withWallHeight, withCeilingHeight, false);

				temp.AddRange(items);
			}

			WallSide next = side.nextInWall;

			if (whichSide >= 0 && next.isCap)
				next = next.nextInWall;

			// Gaps between consecutive sides are filled with the side's end (whole-wall outline
			// only) and, where more than two WallVecs meet, the joint point.
			if (!Utils.AlmostEqual(side.end, next.start))
			{
				if (whichSide < 0) // we are including the end points
				{
					Vector3 sideEnd = side.GetPtWithHeight(side.end, WhichEnd.End, withWallHeight, withCeilingHeight);
					temp.Add(sideEnd);
				}
				WallJoint joint = side.GetJoint(WhichEnd.End);
				if (joint != null && joint.GetNumWallVecs() > 2)
				{
					Vector3 otherEnd = side.GetPtWithHeight(joint.pt, WhichEnd.End, withWallHeight, withCeilingHeight);

					if (whichSide >= 0)
					{
						// this means we are doing a slice or something else with one orientation

						WallVec otherWv = side.GetWallVec().otherWay;
						if (!Utils.AlmostZero(otherWv.alignmentOffset))
						{
							Vector3 isectPt, v;

							if (otherWv.alignmentOffset > 0)
								v = (joint.pt - next.start).normalized;
							else
								v = (joint.pt - side.end).normalized;
							v.y = 0;

							if (Utils.IsectRaysXZ(out isectPt, otherWv.offsetStartPt, otherWv.dir, joint.pt, v))
							{
								if (withWallHeight)
									isectPt.y = side.GetHeight(WhichEnd.End);
								else if (withCeilingHeight)
									isectPt.y = side.GetHeight(WhichEnd.End, true);
								else
									isectPt.y = 0;

								if (whichSide == side.GetSideIndex())
									Utils.Swap(ref isectPt, ref otherEnd);
								temp.Add(isectPt);
							}
						}
					}

					temp.Add(otherEnd);
				}

			
				// Reached when the side wraps round to itself.
				if (side == next)
				{
					WallVec wvOnMostOutside = side.GetWallVec();

					if (wvOnMostOutside != null && wvOnMostOutside.nextInJoint != null)
					{
						wvOnMostOutside = wvOnMostOutside.nextInJoint;
						WallSide wsFirstSide = wvOnMostOutside.wallSide;

						if (wsFirstSide != null)
						{
							temp.Add(wsFirstSide.start);
						}
					}

					joint = next.GetJoint(WhichEnd.Start);

					if (joint != null && joint.GetNumWallVecs() > 2)
					{
						temp.Add(next.GetPtWithHeight(joint.pt, WhichEnd.Start, withWallHeight, withCeilingHeight));
					}
				}
			}
		}

		Utils.FixDegeneraciesXZ(ref temp, eps);
		// The points come out in the reverse of the side loop's order.
		temp.Reverse();
		return temp;
	}
}
