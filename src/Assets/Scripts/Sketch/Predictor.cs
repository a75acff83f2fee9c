using OutputFlags = System.UInt32;
using Walkthrough2D.Sketch;

using Walkthrough2D;

/// <summary>
/// Snap targets shown while sketching a wall from a start point. All predictors share the static
/// start state, and only one set exists at a time.
/// </summary>
public sealed class Predictor
{
	private readonly static UnityEngine.Color originColor = new UnityEngine.Color(0.7f, 0.7f, 0.7f);
	private readonly static UnityEngine.Color jointColor = new UnityEngine.Color(0f, 0.7f, 0f);
	private readonly static UnityEngine.Color dropPerpColor = jointColor;
	private readonly static UnityEngine.Color rightAngleHitColor = jointColor;
	private readonly static UnityEngine.Color rightAngleAlignedColor = jointColor;
	private readonly static UnityEngine.Color rightAngleFreeColor = jointColor;

	private PredictorType type;
	private HandleWidget handle;
	private ITouchable touchable;
	private WallJoint endJoint;
	private Wall endWall;			// only applies to joint and DropPerp predictions

	private static UnityEngine.Vector3 startPt = new UnityEngine.Vector3();
	private static WallJoint startJoint = null;
	private static Wall startWall = null;
	private static System.Collections.Generic.List<Predictor> activePredictors = new System.Collections.Generic.List<Predictor>();
	private static bool hasPendingPrediction = false;
	private static UnityEngine.Vector3 pendingPredictionPt;
	private static WallJoint pendingPredictionJoint = null;
	private static Wall pendingPredictionWall = null;

	/// <summary>
	/// Deferred: the request is built on the next Update. A later request before then overwrites
	/// this one.
	/// </summary>
	public static void RequestPredictions(UnityEngine.Vector3 _startPt, WallJoint _startJoint = null, Wall wall = null)
	{
		pendingPredictionPt = _startPt;
		pendingPredictionJoint = _startJoint;
		pendingPredictionWall = wall;
		hasPendingPrediction = true;
	}

	private static void CreatePredictions(UnityEngine.Vector3 _startPt, WallJoint _startJoint = null, Wall wall = null)
	{
		// Clears the previous set first; on every early return below, no predictors remain.
		RemoveAllPredictors();

		startPt = _startPt;

		// A joint without walls is treated as no joint.
		if (_startJoint != null && _startJoint.firstWall == null) {
			_startJoint = null;
		}

		if (_startJoint == null) {
			_startJoint = WallJoint.Find(null, startPt);
		}
		startJoint = _startJoint;

		// If a wall was passed in, prefer that one.
		startWall = wall;
		if (startWall == null && _startJoint != null) {
			// Safe to dereference: joints without a first wall were discarded above.
			startWall = _startJoint.firstWall.wall;
		}

		Storey storey = GetStorey();
		if (storey == null) {
			return;
		}

		if (startWall == null) {
			startWall = storey.FindWall(startPt);
		}

		// Snap the start point onto the joint, or else onto the start wall.
		if (_startJoint != null) {
			startPt = _startJoint.pt;
		} else if (startWall != null) {
			startPt = startWall.wallVecs[0].curve.GetNearestPtClamped(startPt);
		}

		// Add the "source"
		Create(PredictorType.Origin, startPt);

		// Add predictions for all joints
		for (int i = 0; i < storey.joints.Count; i++) {
			WallJoint endJoint = storey.joints[i];
			if (Utils.AlmostEqualXZ(endJoint.pt, startPt, 0.001f) == false) {		// only create prediction iff ptStart is not at the same location
				// Neighbours are already connected to the start joint by a wall.
				if (startJoint == null || endJoint.IsNeighbour(startJoint) == false) {	// also exclude neighbours
					Create(PredictorType.Joint, endJoint.pt, endJoint);
				}
			}
		}

		// Add drops to all wall segments
		UnityEngine.Vector3 ptPerp;
		for (Wall otherWall = storey.firstWall; otherWall != null; otherWall = otherWall.nextWall) {
			// Foot of the perpendicular from the start point onto each straight wall, skipped when
			// it coincides with a wall end.
			if (!otherWall.IsCurved() && otherWall.wallVecs[0].curve.DropPerpOrFail(out ptPerp, startPt)) {		// only straight walls
				if (Utils.AlmostEqualXZ(ptPerp, otherWall.startPt, 0.001f) == false && Utils.AlmostEqualXZ(ptPerp, otherWall.endPt, 0.001f) == false) {	// only create point when it's different from the wall ends
					Create(PredictorType.DropPerp, ptPerp, null, otherWall);
				}
			}
		}

		// Add right angles
		if (startJoint != null) {
			WallVec wallVec = null;
			while ((wallVec = startJoint.ForEachWallVec(wallVec)) != null) {
				CreateRightAnglePredictions(wallVec);
			}
		} else if (startWall != null) {
			CreateRightAnglePredictions(startWall.wallVecs[0]);
		}

		// Only the origin left: no predictions are needed.
		if (activePredictors.Count <= 1) {
			RemoveAllPredictors();
		}
	}

	private static void CreateRightAnglePredictions(WallVec wallVec)
	{
		// Predictions run along the wall normal on both sides. For example, spanLength 3 and
		// thickness 0.2 give hyp0 = 3.1.
		UnityEngine.Vector3 dir = wallVec.GetNormal(startPt);
		// distances from the start point to both sides
		float hyp0 = wallVec.spanLength + wallVec.wall.thickness / 2;	// positive side
		UnityEngine.Vector3 posT0 = startPt + hyp0 * dir;
		float hyp1 = wallVec.otherWay.spanLength + wallVec.wall.thickness / 2;	// negative side
		UnityEngine.Vector3 posT1 = startPt - hyp1 * dir;

		// Check whether position is in line of sight for both directions
		UnityEngine.Vector3 endPt0 = posT0, endPt1 = posT1;
		Wall endWall0 = null, endWall1 = null;
		// stretchToWall makes the ray find the nearest wall along the normal and moves endPt onto
		// it; Clear means no wall was hit.
		LineOfSight hit0 = IsInLineOfSight(startPt, startJoint, startWall, ref endPt0, null, ref endWall0, true);
		LineOfSight hit1 = IsInLineOfSight(startPt, startJoint, startWall, ref endPt1, null, ref endWall1, true);

		// Store the min/max displacement that was reached by a prediction from the start point along the normal
		float displacementMax = float.MaxValue;
		float displacementMin = float.MinValue;

		// Add the wall hit predictions
		if (hit0 != LineOfSight.Clear) {
			Create(PredictorType.RightAngleHit, endPt0, null, endWall0);
			displacementMax = UnityEngine.Vector3.Dot(endPt0 - startPt, dir);
		}
		if (hit1 != LineOfSight.Clear) {
			Create(PredictorType.RightAngleHit, endPt1, null, endWall1);
			displacementMin = UnityEngine.Vector3.Dot(endPt1 - startPt, dir);
		}

		Storey storey = GetStorey();

		// Test joints as right angle predictors
		UnityEngine.Vector3 pt;
		float displacement;
		bool addMax = true;	// should we add a free predictor on the positive side?
		bool addMin = true;	// should we add a free predictor on the negative side?
		for (int i = 0; i < storey.joints.Count; i++) {
			WallJoint endJoint = storey.joints[i];

			// Calculate the displacement of the projected joint
			displacement = UnityEngine.Vector3.Dot(endJoint.pt - startPt, dir);
			if (Utils.AlmostZero(displacement, 0.001f) == false) {
				// Only joints between the walls hit on either side are projected onto the normal.
				if (displacement <= displacementMax && displacement >= displacementMin) {					// only consider displacement in bounds of predictors
					pt = startPt + displacement * dir;

					// Check LOS
					UnityEngine.Vector3 jointPt = endJoint.pt;
					Wall endWall = null;
					if (IsInLineOfSight(pt, null, null, ref jointPt, endJoint, ref endWall, false) == LineOfSight.Clear) {
						// Try adding a prediction. This might fail if a prediction is almost coincident with that location already
						if (Create(PredictorType.RightAngleAligned, pt) != null) {
							// A placed aligned prediction replaces the free one on that side.
							if (displacement > 0.0f) {
								addMax = false;
							} else {
								addMin = false;
							}
						}
					}
				}
			}
		}

		// Add free right angle predictions
		if (addMax) {
			// Check for an alignment with an existing predictor
			for (int i = 0; i < activePredictors.Count; i++) {
				pt = activePredictors[i].GetPos();
				displacement = UnityEngine.Vector3.Dot(pt - startPt, dir);
				// Shrinks the bound to the nearest existing predictor that lies on the normal
				// line.
				if (displacement > 0.001f && displacement < displacementMax) {
					if (Utils.AlmostEqual(startPt + displacement * dir, pt, 0.001f)) {
						displacementMax = displacement;
					}
				}
			}

			// Halve if it lies beyond the middle
			if (hyp0 > displacementMax / 2) {
				posT0 = startPt + displacementMax / 2 * dir;
			}
			// Add the prediction
			Create(PredictorType.RightAngleFree, posT0);
		}
		if (addMin) {
			// Check for an alignment with an existing predictor
			for (int i = 0; i < activePredictors.Count; i++) {
				pt = activePredictors[i].GetPos();
				displacement = UnityEngine.Vector3.Dot(pt - startPt, dir);
				if (displacement < -0.001f && displacement > displacementMin) {
					if (Utils.AlmostEqual(startPt + displacement * dir, pt, 0.001f)) {
						displacementMin = displacement;
					}
				}
			}

			// Halve if it lies beyond the middle
			if (hyp1 > -displacementMin / 2) {
				posT1 = startPt + displacementMin / 2 * dir;
			}
			// Add the prediction
			Create(PredictorType.RightAngleFree, posT1);
		}
	}

	/// <summary>
	/// Returns null when rejected. Origins skip the wall and sight checks but not the duplicate
	/// check.
	/// </summary>
	private static Predictor Create(PredictorType _type, UnityEngine.Vector3 pos, WallJoint _endJoint = null, Wall _endWall = null, bool stretchToWall = false)
	{
		pos.y = 0.0f;

		// Check for already existing predictors on the same location
		for (int i = 0; i < activePredictors.Count; i++) {
			// The 0.1 merge radius is coarser than the 0.001 tolerances elsewhere. The first
			// predictor created at a spot wins, so creation order sets which type survives.
			if (Utils.AlmostEqualXZ(activePredictors[i].GetPos(), pos, 0.1f) == true) {
				// A prediction already exists at this location
				return null;
			}
		}

		// Origin is always created
		if (_type == PredictorType.Origin)
			return new Predictor(_type, pos);

		// Check if it is not behind any walls
		if (startJoint != null) {
			UnityEngine.Vector3 dir, perp;
			WallVec wallVec = null;
			float halfWidth;
			// Rejects points inside the thickness band of a wall at the start joint that lie along
			// that wall's direction from the start.
			while ((wallVec = startJoint.ForEachWallVec(wallVec)) != null) {
				dir = wallVec.GetDirection(pos, SubdivisionType.Smooth);
				perp = Utils.Clock90(dir);
				halfWidth = wallVec.wall.thickness / 2 + 0.001f;

				// Check whether pt lies within the width of this wall
				if (UnityEngine.Vector3.Dot(pos - wallVec.offsetStartPt, perp) >= -halfWidth && UnityEngine.Vector3.Dot(pos - wallVec.offsetStartPt, perp) <= halfWidth) {
					if (UnityEngine.Vector3.Dot(pos - startPt, dir) >= 0) {
						// It's behind
						return null;
					}
				}
			}
		} else if (startWall != null) {
			// With only a start wall, any point inside its thickness band is rejected, whichever
			// side it is on.
			WallVec wallVec = startWall.wallVecs[0];
			UnityEngine.Vector3 dir = wallVec.GetDirection(pos, SubdivisionType.Smooth);
			UnityEngine.Vector3 perp = Utils.Clock90(dir);
			float halfWidth = startWall.thickness / 2 + 0.001f;

			// Check whether pt lies within the width of the wall
			if (UnityEngine.Vector3.Dot(pos - wallVec.offsetStartPt, perp) >= -halfWidth && UnityEngine.Vector3.Dot(pos - wallVec.offsetStartPt, perp) <= halfWidth) {
				return null;
			}
		}

		// Check in line of sight
		if (IsInLineOfSight(startPt, startJoint, startWall, ref pos, _endJoint, ref _endWall, stretchToWall) == LineOfSight.Blocked)
			return null;

		return new Predictor(_type, pos, _endJoint, _endWall);
	}

	/// <summary>
	/// Returns Blocked only without stretching. With stretching, the result is Stretched or
	/// Shortened when a wall is hit, and endPt and endWall are replaced by that hit.
	/// </summary>
	private static LineOfSight IsInLineOfSight(UnityEngine.Vector3 _startPt, WallJoint _startJoint, Wall _startWall, ref UnityEngine.Vector3 endPt, WallJoint endJoint, ref Wall endWall, bool stretchToWall = false)
	{
		LineOfSight ret = LineOfSight.Clear;
		Storey storey = GetStorey();

		UnityEngine.Vector3 ptOut = UnityEngine.Vector3.zero;

		// Check LOS for the segment
		UnityEngine.Vector3 dir = endPt - _startPt;
		UnityEngine.Vector3 normDir = dir.normalized;

		UnityEngine.Vector3 hitPt = endPt;
		UnityEngine.Vector3 predPt = endPt;
		if (stretchToWall) {
			// push the end far out so that walls beyond the end point are found too
			hitPt = hitPt + 100 * normDir;
		}

		// Walk through all walls
		for (Wall wall = storey.firstWall; wall != null; wall = wall.nextWall) {
			// Skip walls attached to the start joint and the start wall itself
			if (wall.startJoint != _startJoint && wall.endJoint != _startJoint && wall != _startWall) {
				bool alreadyHitEnds = false;

				// Loop through all wall sides
				WallSide side = null;
				while ((side = wall.ForEachWallSide(side)) != null) {

					// For the end wall, only its caps can block.
					if (wall == endWall && !side.isCap) continue;

					// Sides ending at the endJoint: only curved sides are tested, once per wall
					bool checkThisEndOrAllEnds = false;
					// Straight sides touching the end joint meet the ray only at its end. Curved
					// ones are tested once per wall through wallVecs[0].
					if (side.GetJoint(WhichEnd.Start) == endJoint || side.GetJoint(WhichEnd.End) == endJoint) {
						if (!side.IsCurved() || alreadyHitEnds)
							continue;
						checkThisEndOrAllEnds = true;
					}

					bool hit = false;
					if (checkThisEndOrAllEnds) {
						WallVec wv0 = wall.wallVecs[0];
						hit = wv0.GetIntersectionPt(out ptOut, WhichEnd.Start, _startPt, hitPt, normDir, default(UnityEngine.Vector3), -1, true, null, MayExtend.Neither, 0f, 0f, _startPt, false) && !Utils.AlmostEqualXZ(ptOut, endPt, 0.001f);

						alreadyHitEnds = true;
					} else {
						if (side.IsCurved() || !Utils.AlmostParallel(normDir, side.dir, 0.001f)) {
							hit = (side.GetIntersectionPt(out ptOut, _startPt, hitPt, true, false, 0.001f) != LineOfSight.Clear);
						}
					}
					// Touches exactly at the start or end point do not block.
					if (hit && !Utils.AlmostEqualXZ(ptOut, _startPt, 0.001f) && !Utils.AlmostEqualXZ(ptOut, endPt, 0.001f)) {
						if (stretchToWall) {
							WallVec wv0 = wall.wallVecs[0];
							if (wv0.GetIntersectionPt(out ptOut, WhichEnd.Start, _startPt, hitPt, normDir, default(UnityEngine.Vector3), -1, true, null, MayExtend.Neither, 0f, 0f, _startPt, false)) {
								// A hit farther along the ray than the requested end stretches it;
								// a nearer one shortens it.
								if (UnityEngine.Vector3.Dot(ptOut, normDir) > UnityEngine.Vector3.Dot(endPt, normDir)) {
									ret = LineOfSight.Stretched;
								} else {
									ret = LineOfSight.Shortened;
								}

								predPt = ptOut;
								// Shortening the search segment means later walls count only if
								// they are closer, so the nearest hit remains.
								hitPt = ptOut;
								endWall = wall;
							}
						} else {
							return LineOfSight.Blocked;
						}
					}
				}
			}
		}

		// Return predicted point (potentially modified, note ref)
		endPt = predPt;

		return ret;
	}

	/// <summary>
	/// Each new predictor registers itself in activePredictors; Remove and RemoveAllPredictors undo
	/// this.
	/// </summary>
	private Predictor(PredictorType _type, UnityEngine.Vector3 pos, WallJoint _endJoint = null, Wall _endWall = null)
	{
		type = _type;

		endJoint = _endJoint;
		endWall = _endWall;

		handle = HandleWidget.Create(WidgetType.JointHandle);

		UnityEngine.Color color = jointColor;
		if (type == PredictorType.Origin) {
			color = originColor;
		} else if (type == PredictorType.DropPerp) {
			color = dropPerpColor;
		} else if (type == PredictorType.RightAngleHit) {
			color = rightAngleHitColor;
		} else if (type == PredictorType.RightAngleAligned) {
			color = rightAngleAlignedColor;
		} else if (type == PredictorType.RightAngleFree) {
			color = rightAngleFreeColor;
		}
		handle.SetWidgetColor(color);

		UnityEngine.Transform wh = MainSystem.shared.sketch.structure.widgetHolder.transform;
		W2DUtils.GetTransform(handle).SetParent(wh, false);

		handle.SetPos(pos);

		touchable = new TouchBounds(new UnityEngine.GameObject[] {handle.go});

		activePredictors.Add(this);
	}

	public static Storey GetStorey()
	{
		if (startJoint != null) {
			return startJoint.storey;
		} else if (startWall != null) {
			return startWall.storey;
		} else {
			return CameraController.self.currentStorey;
		}
	}

	public UnityEngine.Vector3 GetPos()
	{
		UnityEngine.Vector3 pos = handle.GetPos();
		pos.y = 0.0f;
		return pos;
	}

	public static void Update(InputState input, bool removePredictors = false)
	{
		// A pending request is built and the frame's input ignored, so a click cannot hit handles
		// created in the same frame.
		if (ApplyPendingPredictions())
			return;

		bool clicked = input.clickEndNoDrag && !input.clickCycleOverUI;
		bool cleanPredictors = (removePredictors || input.clickCycleOverUI);

		// Of all touched handles, the one nearest the click in XZ wins; any click then clears the
		// set.
		if (clicked) {
			// Select the touched predictor with the lowest squared distance to the click
			Predictor closestPredictor = null;
			UnityEngine.Vector3 clickPt = input.clickCurrentWorldPosition;
			float sqDist;
			float sqDistLowest = float.MaxValue;

			for (int i = 0; i < activePredictors.Count; ++i) {
				Predictor predictor = activePredictors[i];
				if (predictor.touchable.IsTouched(clickPt)) {
					UnityEngine.Vector3 vec = predictor.GetPos() - clickPt;
					vec.y = 0.0f;
					sqDist = vec.sqrMagnitude;
					if (sqDist < sqDistLowest) {
						sqDistLowest = sqDist;
						closestPredictor = predictor;
					}
				}
			}
			if (closestPredictor != null)
				closestPredictor.OnClick();
			cleanPredictors = true;
		}

		if (cleanPredictors == true)
			RemoveAllPredictors();
	}

	public void Remove()
	{
		UnityEngine.Object.Destroy(handle.go);
		activePredictors.Remove(this);
	}

	public static void RemoveAllPredictors()
	{
		if (activePredictors.Count > 0) {
			for (int i = 0; i < activePredictors.Count; ++i) {
				UnityEngine.Object.Destroy(activePredictors[i].handle.go);
			}
			activePredictors.Clear();
		}
	}

	private static bool ApplyPendingPredictions()
	{
		if (hasPendingPrediction) {
			CreatePredictions(pendingPredictionPt, pendingPredictionJoint, pendingPredictionWall);
			// The pending point is not reset; it is unused until the next request sets it.
			hasPendingPrediction = false;
			pendingPredictionJoint = null;
			pendingPredictionWall = null;
			return true;
		}
		return false;
	}

	private void OnClick()
	{
		// Clicking the origin creates nothing; Update still clears the predictors afterwards.
		if (type == PredictorType.Origin)
			return;

		// Default height of 2.4 when there is no start wall or joint.
		float wallHeight = 2400 / 1000.0f;
		if (startWall != null)
			wallHeight = startWall.internalHeight;
		else if (startJoint != null)
			wallHeight = startJoint.firstWall.wall.internalHeight;

		UndoAction.Open(UndoType.CreateWall);

		Storey storey = GetStorey();
		UnityEngine.Vector3 endPt = GetPos();

		// A start point inside the start wall, not at its ends, splits that wall at a new joint,
		// which becomes the start joint.
		if (startWall != null && !Utils.AlmostEqualXZ(startPt, startWall.startPt, 0.001f) && !Utils.AlmostEqualXZ(startPt, startWall.endPt, 0.001f)) {
			startJoint = new WallJoint(startPt, storey);
			startWall.Split(startJoint);
		}
		if (endWall != null && !Utils.AlmostEqualXZ(endPt, endWall.startPt, 0.001f) && !Utils.AlmostEqualXZ(endPt, endWall.endPt, 0.001f)) {
			endJoint = new WallJoint(endPt, storey);
			endWall.Split(endJoint);
		}

		Wall wall = Wall.CreateWall(startPt, startJoint, startWall, endPt, endJoint, endWall, -1, wallHeight, storey, 31);

		MainSystem.recentUpdatedArea.AddWall(wall, false);

		GetSelectedObjects.CancelMultiSelection(CameraController.self.w2dStructure);

		// Continue predicting from the end of the new wall
		RequestPredictions(wall.endPt, wall.endJoint, wall);
	}
}
