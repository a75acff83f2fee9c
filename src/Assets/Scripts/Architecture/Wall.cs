using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using TMPro;
using Walkthrough2D;

using Walkthrough2D.Sketch;

/**
 * A Wall is a flat surface on which openings can be placed.
 */
public partial class Wall: BaseObject, Directable
{
										/** Within this distance, new walls should snap to an existing wall joint. */
	private const float minWallSeparation = 0.3f;
	
	/// <summary>
	/// These are bit flags and may be added together. Option_SnapBoth is 1 + 2, and Option_Default
	/// is 5, that is SnapStart plus FixNeighbouringLocks.
	/// </summary>
	public const int
		Option_SnapStart = 1,			/**< Option to snap start points together. */
		Option_SnapEnd = 2,				/**< Option to snap end points together. */
		Option_SnapBoth = 3,			/**< Option to snap both start and end points together. */
		Option_FixNeighbouringLocks = 4,/**< Join new wall to any neighbours with locked lengths. */
		Option_InheritFromNeighbour = 8,/**< Use materials from another wall, if joint has one. */
		Option_UpdateUndo = 16,			/**< Open a new undo operation and log if true. */
		Option_Default = 5;				/**< Default value for options. */
		
	private float externalHeight;
	private float _sideArcHeight;
	
			/** The next wall in the storey's chain of walls. */
	public Wall nextWall {get; private set;}
			/** The previous wall in the storey's chain of walls. */
	public Wall prevWall {get; private set;}
			/** The storey the wall belongs to, if any. */
	public Storey storey {get; private set;}
			/** The wall's start joint. */
	public WallJoint startJoint {get{return wallVecs[0].startJoint;}}
			/** The wall's end joint. */
	public WallJoint endJoint {get{return wallVecs[1].startJoint;}}
			/** The wall's start point. */
	public Vector3 startPt {get{return wallVecs[0].startPt;}}
			/** The wall's end point. */
	public Vector3 endPt {get{return wallVecs[1].startPt;}}
			/** The wall's midpoint. */
	public Vector3 midpoint {get{return (startPt + endPt)/2;}}
			/** The wall's offset start point. */
	public Vector3 offsetStartPt {get{return wallVecs[0].offsetStartPt;}}
			/** The wall's offset end point. */
	public Vector3 offsetEndPt {get{return wallVecs[1].offsetStartPt;}}
			/** The wall's offset midpoint. */
	public Vector3 offsetMidPt {get{return wallVecs[0].offsetMidPt;}}
			/** Known horizontal direction at right angle to side dir. Only used for
				interior walls, whose side walls are normally straight at common joints. */
	public Vector3 stableSideDir;
			/** The wall's initial WallSide, exposed just so it can be traversed. */
	public WallSide firstSide;
			/** List of this wall's openings. */
	public List<Opening> openings;
			/** Materials for each of this wall's sides. Different wall sides will almost always 
				have different materials, but in theory you can have multiple side walls with 
				the same material. The MaterialRef includes the type of surface (PlainSurfaceType). */
	public MaterialReference[] materialRefs;
			/** The wall's 2D representation, if this building is showing a floor map. */
	public WallReference wall2D;
			/** The wall's two directional WallVecs */
	public WallVec[] wallVecs;
	
	private float beforeHideInternalHeight, beforeHideThickness;
	
								/** Having two heights allows you to make a wall lean */
	private float _startHeight, _endHeight;
	private const float	eps = 0.001f;
	private GameObject startHeightIndicatorGO, endHeightIndicatorGO;
	private Dimension3D heightDimensions;
	
	// Initial state for a Wall.  Zero is valid for most member variables, but a few need initialization.
	Wall()
	{
		isWallShown = true;
		nextWall = prevWall = null;
		firstSide = null;
		openings = new List<Opening>();
		flags = 96;
		stableSideDir = Vector3.zero;
	}
	
			/** Whether this wall has zero internal height or thickness. This is important to know because
				when a wall is (well) thin, it can take on geometry of other walls.
				Windows align to top (if above) or bottom (if below) of walls, but when height is zero
				they try both, and disaster follows because they get their own cap geometry. */
	public bool isVoid {get{return internalHeight <= eps || thickness <= eps;}}
	
	/**
	 * The second half of constructor for a Wall. This requires UnityEngine methods, so
	 * can't be done in Wall itself.
	 */
	public void InitNewWall(DefineCurveUsing curveMethod=DefineCurveUsing.ArcHeight)
	{
						// Create wall's initial vector pair
		WallVec.CreatePair(this, curveMethod);
		materialRefs = MaterialReference.CreateArray(1);
		wallVecs[0].UpdateMaterialsFromRoomType(true);
		wallVecs[1].UpdateMaterialsFromRoomType(true);
		
		// The new wall is appended to the tail of the storey's doubly linked chain, becoming the
		// first wall too when the chain is empty. A wall with no storey stays out of any chain.
		storey = CameraController.self.GetStorey(gameObject);
		if (storey != null)
		{
			nextWall = null;
			prevWall = storey.lastWall;
			if (storey.lastWall != null)
				storey.lastWall.nextWall = this;
			else storey.firstWall = this;
			storey.lastWall = this;
		}
		CameraController.self.InformNewWall(this);
		SceneTrackers.CreateWall(this);
	}
	
				/** Remove wall from storey's linked list. */
	private void RemoveFromList()
	{
		// Relies on a consistent chain: a wall that is not first has a prevWall, and one that is
		// not last has a nextWall. Does nothing for a wall without a storey.
		if (storey != null)
		{
			if (storey.firstWall == this)
				storey.firstWall = nextWall;
			else prevWall.nextWall = nextWall;
			if (storey.lastWall == this)
				storey.lastWall = prevWall;
			else nextWall.prevWall = prevWall;
			nextWall = prevWall = null;
			storey = null;
		}
	}
	
	/** Create a new wall GameObjectl; may be networked */
	public static Wall CreateWallObject(string _name, 
			Transform parent=null, int viewId=-1, DefineCurveUsing curveMethod=DefineCurveUsing.ArcHeight)
	{
		GameObject newWallGO = Multiplayer.Instantiate(ReadIFC.self.wallPrefab, _name, parent);
		Wall wall = newWallGO.GetComponent<Wall>();
		if (wall != null)
		{
			wall.InitNewWall(curveMethod);
			// A negative viewId leaves the network id as Instantiate gave it.
			if (viewId >= 0)
				Multiplayer.SetNetId(wall.gameObject, viewId);
		}
		if (UndoAction.isOpen)
		{
			UndoAction.AddNewWall(wall);
			UndoAction.Log("New wall: " + wall.description);
		}
		return wall;
	}
	
	/**
	 * Create a wall between two points, optionally snapping its ends to existing wall joints.
	 */
	public static Wall CreateWall(
				Vector3 start, 					//!< World coordinates of one end of the wall
				Vector3 end, 					//!< World coordinates of one end of the wall
				float _thickness,				//!< Physical thickness of the wall
				float height, 					//!< Height of wall
				Storey _storey=null,			//!< Storey to add the wall to, or null to get one from CameraController
				int options=Option_Default, 					//! Flags to control snapping, etc. See the Option_ constants.
				float snapDist=-1.0f, 			//!< Distance to look for WallJoints to snap to, or <0 to accept all
				int viewId=-1)			//!< Network view id of the new wall object
	{
		CameraController camCtrl = CameraController.self;
		if (_storey == null)
			_storey = camCtrl.currentStorey;
		
		// An undo operation is opened when the option asks for it, or when one is already open.
		if (Utils.HasBit(options, Option_UpdateUndo) || UndoAction.isOpen)
			UndoAction.Open(UndoType.CreateWall);
		
				// Get world distances corresponding to screen joint snapping distance
		float startSnapDist = snapDist;
		float endSnapDist = snapDist;
		// A negative snapDist converts the screen snap distance into world units separately at
		// each end, so the near and far ends can reach different distances.
		if (snapDist < 0)
		{
			float wallSnapDistCM = camCtrl.wallSnapDistCM;
			startSnapDist = CameraController.self.ScreenCMToWorld(wallSnapDistCM, start);
			endSnapDist = CameraController.self.ScreenCMToWorld(wallSnapDistCM, end);
		}
		
		WallJoint startJoint = null, endJoint = null;
		float	startSide0Offset = 0;	// initial side0 offset
										// Get default initial thickness if not specified (as it is when snapping a wall network)
		SettingsController settings = camCtrl.settings;
		// A negative thickness selects the inner wall thickness, which may become the outer
		// thickness below when snapping to an exterior joint.
		bool defaultThickness = _thickness < 0;
		if (defaultThickness)
			_thickness = settings.innerWallThickness.FloatValue;
				
		Vector3 wallDir;
		// Joints are only found or made once wall sides have been set. Otherwise both joints stay
		// null, and both end caps are created below.
		if (WallVec.wallSidesHaveBeenSet)
		{
				// Find whether new wall vec should snap to an existing wall joint
			if (Utils.HasBit(options, Option_SnapStart))
				startJoint = WallJoint.Find(_storey, start, startSnapDist);
			if (startJoint != null)
			{	Vector3 neighbourWallDir = end - start;
				neighbourWallDir.y = 0;
				neighbourWallDir.Normalize();
				wallDir = Utils.Clock90(neighbourWallDir);
												// Align the joint's original point with the start point,
												// so start point has the same offset after snapping
				Vector3 startOriginal = start;
				// The start moves onto the joint. The original start is kept so the end can be
				// shifted sideways by the same amount.
				start = startJoint.pt;
												// If default wall thickness, set it to a better value for the
												// existing walls' thickness and indoor setting.
										
				if (defaultThickness)
				{	WallVec nextWall = startJoint.GetNextWall(neighbourWallDir);
					if (nextWall != null)
					{	Vector3 midpoint = (start + end)/2;
						if (!nextWall.isInterior &&					// start joint node is exterior
								!_storey.IsPtInAnyRoom(midpoint))	// and new wall is exterior (may be needed)
						{
							_thickness = settings.outerWallThickness.FloatValue;
						}
					}
				}
						
						// If snapping start to start, and end point is not specified to snap to end joint,
						// adjust new wall direction to continue from the joint end point. Also
						// adjust to the wall's thickness if it isn't interior/exterior mixed matched,
						// in which case only drawing the wall's centre line matches existing diminsions
				if (!Utils.HasBit(options, Option_SnapEnd))
				{
					int useStartSide = -1;
					WallVec	parallelWall = startJoint.FindParallelWallVec(neighbourWallDir, null);
					// Face alignment is only worked out when the parallel wall's thickness differs
					// from the new one by more than eps.
					if (parallelWall != null && !Utils.AlmostEqual(parallelWall.wall.thickness, _thickness, eps))
					{
						bool isNextWall = false, isPrevWall = false;
						// The face of the parallel wall to line up with is chosen from the
						// directions of its neighbours in the joint. When that is ambiguous and
						// its two rooms differ in being interior, the interior side decides.
						if (parallelWall.nextInJoint == parallelWall || Vector3.Dot(parallelWall.nextInJoint.dir, wallDir) < 0)
							isNextWall = true;
						if (parallelWall.prevInJoint == parallelWall || Vector3.Dot(parallelWall.prevInJoint.dir, wallDir) > 0)
							isPrevWall = true;
						if (isNextWall != isPrevWall) 	// only one is true
							useStartSide = isNextWall ? 0 : 1;
						else if (parallelWall.room != null && parallelWall.otherWay.room != null && parallelWall.room.isInterior != parallelWall.otherWay.room.isInterior)
							useStartSide = parallelWall.room.isInterior ? 1 : 0;
					}
								// Move to new joint location on the wall side end of the wall we are snapping to
					if (useStartSide >= 0)
					{	startSide0Offset = (parallelWall.wall.thickness - _thickness)/2;
						if (useStartSide == 1)
							startSide0Offset = -startSide0Offset;
						startSide0Offset -= parallelWall.alignmentOffset;
						start += startSide0Offset * wallDir;
					}
					// Moving the end by only the normal part of the start's shift keeps the new
					// wall parallel to the drawn line.
					end += Vector3.Dot(start - startOriginal, wallDir) * wallDir;
				}
			}
			else
			{
				startJoint = new WallJoint(start, _storey);
			}
			
					// Find whether new wall vec should snap to an existing wall joint
			if (Utils.HasBit(options, Option_SnapEnd))
				endJoint = WallJoint.Find(_storey, end, endSnapDist);
			if (endJoint != null)
				end = endJoint.pt;
			else
			{	endJoint = new WallJoint(end, _storey);
			}
		}
				
				// Get unit vector for the wall
		start.y = end.y = 0;
		Vector3 wallVec = end-start;
		wallVec.y = 0;
		// Rotates (x, z) to (-z, x) to get the horizontal normal. If start and end coincide,
		// Normalize yields zero and the layout below collapses.
		wallDir = new Vector3(-wallVec.z, 0, wallVec.x);
		wallDir.Normalize();
		Debug.DrawRay(start, wallDir, Color.red, 10.0f);
		
						// Layout a wall of the right dimensions
		Vector3	wallSide0Start = start - wallDir*_thickness/2,
				wallSide1Start = wallSide0Start + wallDir*_thickness,
				wallCap1Start = wallSide1Start + wallVec,
				wallSide0End = wallSide0Start + wallVec;
						// Create new wall game object and register it.
		Transform storeyTr = _storey.transform;
		Wall newWall = CreateWallObject("Wall", storeyTr, viewId);
		newWall.transform.localPosition = wallSide0Start;
		newWall.transform.LookAt(newWall.transform.position + wallDir);
		// Sets the backing field directly.
		newWall._thickness = _thickness;
		newWall.startHeight = height;			// really ArchHeight, but open whole surface for graphics, and
		newWall.endHeight = height;				// windows will fill covered holes.
											// If setting connections, get the room wall sides at two ends
		ArchRoom startRoom = null, endRoom = null;
		WallSide startAnchorWallSide = null, endAnchorWallSide = null;
		if (WallVec.wallSidesHaveBeenSet)
		{		
						// Add new wall vec to the joints, updating angles, neighbours, etc.
			startJoint.AddWall(newWall.wallVecs[0], UpdateOptions.Later);
			endJoint.AddWall(newWall.wallVecs[1], UpdateOptions.Later);
					// Record the offset to maintain from snapping (alignment offset), so neighbouring
					// walls to the new wall can also be aligned.
			newWall.wallVecs[0].alignmentOffset = startSide0Offset;
					// Maintain the exact direction of the snapping wall, so collinear walls won't go funny
			newWall.wallVecs[0].SetDirection(wallVec.normalized);
					// Update anchors/anchor rooms
			if (!startJoint.isCap)
			{	startJoint.FixWallOrder();
				startAnchorWallSide = newWall.wallVecs[0].prevInJoint.otherWay.wallSide;
				if (startAnchorWallSide != null)
					startRoom = startAnchorWallSide.room;
								// In a "square brackets" situation, where adjacent walls share a wall
								// vec by virtue of alignment, we want to break that relationship
				WallVec	prevSideWallVec = newWall.wallVecs[0].prevInRoom;
				WallVec	nextSideWallVec = newWall.wallVecs[1].nextInRoom;
				if (prevSideWallVec.IsAligned(nextSideWallVec))
				{	prevSideWallVec.UnlockLength();
					nextSideWallVec.UnlockLength();
				}
				if (prevSideWallVec.IsAligned(newWall.wallVecs[0]))
					prevSideWallVec.UnlockLength();
				if (newWall.wallVecs[1].IsAligned(nextSideWallVec))
					nextSideWallVec.UnlockLength();
			}
			if (!endJoint.isCap)
			{	endJoint.FixWallOrder();
				endAnchorWallSide = newWall.wallVecs[1].prevInJoint.otherWay.wallSide;
				if (endAnchorWallSide != null)
					endRoom = endAnchorWallSide.room;
								// Square brackets check again
				WallVec	prevWallVec = newWall.wallVecs[1].prevInRoom;
				WallVec	nextWallVec = newWall.wallVecs[0].nextInRoom;
				if (prevWallVec.IsAligned(nextWallVec))
				{	prevWallVec.UnlockLength();
					nextWallVec.UnlockLength();
				}
			}
		}
		// If only one end found a room, both ends use it.
		if (startRoom == null)
			startRoom = endRoom;
		if (endRoom == null)
			endRoom = startRoom;
				// If no rooms yet, create an exterior one
		if (startRoom == null)
		{	string defaultRoomName = MainSystem.userPrefs.defaultRoomName != null ? MainSystem.userPrefs.defaultRoomName : "Room";
			startRoom = _storey.CreateRoomObject("Ext." + defaultRoomName);
			startRoom.firstWallVec = newWall.wallVecs[0];
			newWall.wallVecs[0]._room = startRoom;
			startRoom.isInterior = false;
			endRoom = startRoom;
		}
						// Compute joint angles, specify geometry, look for openings, etc.
						// We get neighbours from the other way in cases where a leg of the wall is short
		WallSide	prevSide;
 		// Sides go round the wall: side 0 forward, the end cap, side 2 back, then the start cap.
 		// Caps exist only at free ends. Each side is linked after the previous one, or after the
 		// end anchor's side when there is one, so the room loop runs on through neighbouring
 		// walls.
 		prevSide =	newWall.CreateWallSide("WallSide0", wallSide0Start, wallSide0End, false, startRoom, startAnchorWallSide);
		if (endJoint == null || endJoint.isCap)
			prevSide = newWall.CreateWallSide("WallSide1", wallSide0End, wallCap1Start, true, startRoom, prevSide);
		if (endAnchorWallSide != null)
			prevSide = endAnchorWallSide;
		prevSide =	newWall.CreateWallSide("WallSide2", wallCap1Start, wallSide1Start, false, endRoom, prevSide);
		if (startJoint == null || startJoint.isCap)
			newWall.CreateWallSide("WallSide3", wallSide1Start, wallSide0Start, true, endRoom, prevSide);
						// Update geometry. May potentially have to do more of UpdateLinks(),
						// but that is highly tested code.
		newWall.NeedUpdate();
		// The sum requires both bits, whereas the test below needs only one snap bit plus
		// FixNeighbouringLocks.
		if (Utils.HasAllBits(options, Option_InheritFromNeighbour+Option_SnapStart))
			newWall.InheritMaterialsAtStart();
		if (Utils.HasAnyBit(options, Option_SnapStart+Option_SnapEnd)
				&& Utils.HasBit(options, Option_FixNeighbouringLocks))
			newWall.FixNeighbouringSideLengths();
		return newWall;
	}
	
	/** Like other CreateWall(), but takes a joint for start and/or end, and two side points for 
		each. If a joint is given, and the start point is on "square brackets" side of the joint,
		use the side point instead of the start, so that the new wall gets the same angle. If a
		joint is given but no side point, move the start point to continue the wall so joints
		remain aligned centrelines (this is done by WallVec's WallJoint constructor(s) anyway).
		The side point is the point at the right of a wall vec if you walk along it in its direction,
		for example:
		a---------->b
		|
		x
		Side points x need height too.
		Typically used to duplicate individual walls with openings that were somehow 
		detached or ungrouped from the originals. Does no checks of openings or site.
		As we reuse startPt and endPt, we can't assume startPt.x = endPt.x. The x,z
		positions are enough to define the wall in the XZ plane.
	 */
	public static Wall CreateWall(
				Vector3 startPt, 				//!< World coordinates of start line at floor
				WallJoint startJoint, 			//!< Start point's "real" joint that the wall may be aligned to
				Wall startWall, 				//!< Wall to align to other-way direction from starPt
				Vector3 endPt, 					//!< World coordinates of end point at floor
				WallJoint endJoint, 			//!< End point's "real" wall joint
				Wall endWall, 					//!< Wall to align to other-way direction from end point
				float _thickness,				//!< Physical thickness of the wall, or <0 to get from CameraController settings
				float height, 					//!< Height of wall at both ends
				Storey _storey=null,			//!< Storey to add the wall to, or null to get one from CameraController
				int options=Option_Default,		//!< Flags to control snapping, etc. See the Option_ constants.
				float snapDist=-1.0f, 			//!< Distance to look for WallJoints to snap to, or <0 to accept all
				int viewId=-1)					//!< Network view id of the new wall object if it needs to be set
	{
		WallVec	startWallVec = null, endWallVec = null;
		AnchorSide startAnchorSide = AnchorSide.Middle, endAnchorSide = AnchorSide.Middle;
		// Heights are dropped so that dot products and ray intersections work in the XZ plane.
		startPt.y = 0;
		endPt.y = 0;					// for accurate offset calculations later, et.
		if (startJoint != null)
			startAnchorSide = startJoint.GetBestAnchorSide(endPt, out startWallVec);
		if (endJoint != null)
			endAnchorSide = endJoint.GetBestAnchorSide(startPt, out endWallVec);
		Vector3	startAnchorPt = startPt;
		// A side anchor uses the matching face's end point. If that face does not exist, the end
		// falls back to the centre line.
		if (startAnchorSide == AnchorSide.Side0)
		{	if (startWallVec.wallSide == null)				// shouldn't happen when called from SpacePlanner
				startAnchorSide = AnchorSide.Middle;
			else startAnchorPt = startWallVec.wallSide.start;
		}
		else if (startAnchorSide == AnchorSide.Side1)
		{	if (startWallVec.otherWay.wallSide == null)
				startAnchorSide = AnchorSide.Middle;
			else startAnchorPt = startWallVec.otherWay.wallSide.end;
		}
		Vector3	endAnchorPt = endPt;
		if (endAnchorSide == AnchorSide.Side0)
		{	if (endWallVec.wallSide == null)
				endAnchorSide = AnchorSide.Middle;
			else endAnchorPt = endWallVec.wallSide.start;
		}
		else if (endAnchorSide == AnchorSide.Side1)
		{	if (endWallVec.otherWay.wallSide == null)
				endAnchorSide = AnchorSide.Middle;
			else endAnchorPt = endWallVec.otherWay.wallSide.end;
		}
		startAnchorPt.y = 0;
		endAnchorPt.y = 0;
		
					// Change directions and positions to maintain required offsets
		Vector3	wallDir,
				centrePt,				// centre or midpoint to use - passable parameter
				offsetPt;				// intersection point found by ray intersections
		bool useThickness = _thickness >= 0;
		if (!useThickness)
		{	SettingsController settings = CameraController.self.settings;
			WallVec setThicknessFor = startWallVec != null ? startWallVec : endWallVec;
			if (setThicknessFor != null)
			{	if (setThicknessFor.isIndoor)
					_thickness = settings.innerWallThickness.FloatValue;
				else _thickness = settings.outerWallThickness.FloatValue;
			}
			// With no wall vec to take a thickness from, the thickness stays negative and side
			// anchoring is dropped; the final CreateWall then uses its default thickness.
			if (_thickness < 0)
			{	startAnchorSide = AnchorSide.Middle;
				endAnchorSide = AnchorSide.Middle;
			}
		}
		wallDir = Vector3.zero;
		centrePt = Vector3.zero;
		// With only the start anchored to a side, the end is moved sideways by half the thickness
		// plus the start anchor's offset, so the new wall's face runs from the anchor.
		if (startAnchorSide != AnchorSide.Middle && endAnchorSide == AnchorSide.Middle)
		{
					// Adjust end point along to centre point or end point of existing wall
			if (endJoint == null || endWall != null)
			{	wallDir = (endPt - startPt).normalized;
				Vector3 norm = Utils.Clock90(wallDir);
				float offset = _thickness / 2;
				if (startAnchorSide == AnchorSide.Side1)
					offset = -offset;
				// Example: thickness 0.2 with a side 0 anchor 0.05 from the start along the normal
				// shifts the end by 0.15.
				offset += Vector3.Dot(startAnchorPt - startPt, norm);
				endPt += offset * norm;
				if (endWall != null && endJoint != null)		// end joint needs moving too
				{
					// When an end wall is given, the end is pulled onto that wall's line, and its
					// joint moves with it.
					if (Utils.IsectRaysXZ(out offsetPt, endPt, wallDir, endJoint.pt, endWall.wallVecs[0].dir, eps))
						endPt = offsetPt;
					endJoint.SetPt(endPt);
				}
				endAnchorPt = endPt;
			}
		}
				// else no adjustments were made
		if (startAnchorSide != AnchorSide.Middle || endAnchorSide != AnchorSide.Middle)
		{		// Check for possibility that side point alignment over-rides angle snapping, by
				// preserving existing wall vec directions e.g. when moving a door 
			if (startWallVec != null && !startWallVec.IsLocked() && !startWallVec.otherWay.IsLocked())
			{	Vector3	newWallDir = endPt - startPt;
				// Nearly axis-aligned directions snap exactly to an axis; otherwise the existing
				// wall vec's normal at the joint is used.
				if (Utils.AlmostParallel(newWallDir, Vector3.left, eps))
					wallDir = Vector3.left;
				else if (Utils.AlmostParallel(newWallDir, Vector3.forward, eps))
					wallDir = Vector3.forward;
				else wallDir = startWallVec.GetNormal(startJoint.pt);
				if (Vector3.Dot(newWallDir, wallDir) < 0)
					wallDir = -wallDir;
				Vector3	neighbourEndPos;
				// The start is slid to meet the centre line only when the new wall already runs
				// along that direction and the joint may move. The anchor is then resolved and
				// treated as the middle.
				if (Utils.AlmostParallel(newWallDir, wallDir, eps) && startJoint.CanMoveSafely(null, out neighbourEndPos, false)
					&& !Utils.AlmostParallel(neighbourEndPos, wallDir, eps))
				{	Vector3	wallNorm = Utils.Clock90(wallDir);
					centrePt = endAnchorPt;
					if (endAnchorSide == AnchorSide.Side0)
						centrePt -= _thickness/2 * wallNorm;
					else if (endAnchorSide == AnchorSide.Side1)
						centrePt += _thickness/2 * wallNorm;
					if (Utils.IsectRaysXZ(out offsetPt, startPt, neighbourEndPos, centrePt, wallDir, eps))
					{	startPt = offsetPt;
						startAnchorPt = startPt;
						startJoint.SetPt(startPt);
						startAnchorSide = AnchorSide.Middle;
					}
				}
			}
			if (endWallVec != null && !endWallVec.IsLocked() && !endWallVec.otherWay.IsLocked())
			{	Vector3	newWallDir = startPt - endPt;
				if (Utils.AlmostParallel(newWallDir, Vector3.left, eps))
					wallDir = Vector3.left;
				else if (Utils.AlmostParallel(newWallDir, Vector3.forward, eps))
					wallDir = Vector3.forward;
				else wallDir = endWallVec.GetNormal(endJoint.pt);
				if (Vector3.Dot(newWallDir, wallDir) < 0)
					wallDir = -wallDir;
				Vector3	neighbourEndPos;
				if (Utils.AlmostParallel(startPt - endPt, wallDir, eps) && endJoint.CanMoveSafely(null, out neighbourEndPos, false)
					&& !Utils.AlmostParallel(neighbourEndPos, wallDir, eps))
				{	Vector3	wallNorm = Utils.Clock90(wallDir);
					centrePt = startAnchorPt;
					if (startAnchorSide == AnchorSide.Side0)
						centrePt -= _thickness/2 * wallNorm;
					else if (startAnchorSide == AnchorSide.Side1)
						centrePt += _thickness/2 * wallNorm;
					if (Utils.IsectRaysXZ(out offsetPt, endPt, neighbourEndPos, centrePt, wallDir, eps))
					{	endPt = offsetPt;
						endAnchorPt = endPt;
						endJoint.SetPt(endPt);
						endAnchorSide = AnchorSide.Middle;
					}
				}
			}
		}
		if (startAnchorSide != AnchorSide.Middle || endAnchorSide != AnchorSide.Middle)
		{
					// Work out adjustment of middle of wall direction to shift a side point by the offset
					// or half the thickness
			if (startAnchorSide == AnchorSide.Side0 && endAnchorSide == AnchorSide.Side1 
				|| startAnchorSide == AnchorSide.Side1 && endAnchorSide == AnchorSide.Side0)
			{	wallDir = (endAnchorPt - startAnchorPt).normalized;
				Vector3 norm = Utils.Clock90(wallDir);
				if (startAnchorSide == AnchorSide.Side1)
					norm = -norm;
				centrePt = startAnchorPt + _thickness/2*norm;
			}
			else
			{	Vector3	vec = endAnchorPt - startAnchorPt;
				// When both anchors are side points on the same side, the centre line must pass a
				// full thickness from the chord, or half a thickness when one end is the middle.
				// The chord is then turned by asin(offset/chord) so both anchors lie on the wall's
				// faces. For example, a chord of 4 with thickness 0.2 and one middle anchor gives
				// an offset of 0.1 and a turn of about 1.43 degrees.
				float	chord = vec.magnitude, offset = _thickness;
				if (startAnchorSide == AnchorSide.Middle || endAnchorSide == AnchorSide.Middle)
					offset /= 2;
				// Asin needs offset/chord below 1, and a zero offset needs no turn, so both cases
				// fall back to centre-line anchoring.
				if (offset <= eps || offset >= chord)
				{	startAnchorSide = AnchorSide.Middle;
					endAnchorSide = AnchorSide.Middle;
				}
				else
				{	float	angle = Utils.RadToDeg(Mathf.Asin(offset / chord));
					// A side 0 anchor at either end reverses the direction of the turn.
					if (startAnchorSide == AnchorSide.Side0 || endAnchorSide == AnchorSide.Side0)
						angle = -angle;
					// The turn is about the vertical axis and keeps the chord's length, so
					// dividing by chord leaves a unit direction.
					wallDir = Quaternion.Euler(0, angle, 0) * vec;
					wallDir /= chord;
					if (startAnchorSide == AnchorSide.Middle)
						centrePt = startAnchorPt;
					else if (endAnchorSide == AnchorSide.Middle)
						centrePt = endAnchorPt;
					else centrePt = (startAnchorPt + endAnchorPt) / 2;
				}
			}
		}
					// Set joints to the revised positions with necessary angle and thickness
		if (startAnchorSide != AnchorSide.Middle && Utils.IsectRaysXZ(out offsetPt, startPt, startWallVec.dir, centrePt, wallDir, eps))
		{
			startPt = offsetPt;
			startJoint.SetPt(startPt);
		}
		if (endAnchorSide != AnchorSide.Middle && Utils.IsectRaysXZ(out offsetPt, endPt, endWallVec.dir, centrePt, wallDir, eps))
		{
			endPt = offsetPt;
			endJoint.SetPt(endPt);
		}
		
		// Depending on options, the call below may snap the moved ends to the nearby joints again.
		return CreateWall(startPt, endPt, _thickness, height, _storey, options, snapDist, viewId);
	}
	
	/** Debug name: the wall's object name, its joints and ends, thickness and heights. */
	public string description
	{
		get
		{
			string s = name;
			if (wallVecs != null && wallVecs[0] != null && wallVecs[1] != null && startJoint != null && endJoint != null)
				s += " " + startJoint.index + "-" + endJoint.index + ", " + Utils.To2D(startPt).ToString("f3") + " - " + Utils.To2D(endPt).ToString("f3");
			s += ", " + thickness + " thick, h " + startHeight + "/" + endHeight;
			if (isBeingDeleted) s += ", DELETED";
			return s;
		}
	}
	
	public string ShortName()
	{
		// The joint indices are skipped while the wall is only partly built.
		if (wallVecs == null || wallVecs[0] == null || wallVecs[1] == null || startJoint == null || endJoint == null)
			return name;
		return name + " " + startJoint.index + "-" + endJoint.index;
	}
	
	public static void MergeLog(string message)
	{
		if (CameraController.self != null && CameraController.self.wallMergeLoggingEnabled)
			Utils.Log("Merge: " + message);
	}
	
	public static void SketchLog(string message)
	{
		if (CameraController.self != null && CameraController.self.wallSketchLoggingEnabled)
			Utils.Log("Sketch: " + message);
	}
	
	public static void LogWall(string message)
	{
		if (CameraController.self != null && CameraController.self.logUpdates)
			Utils.Log("Wall: " + message);
	}
	
	/** Logs every wall (and with sides, each of its sides) under the title. */
	public static void LogAllWalls(string title, bool withSides)
	{
		Utils.Log("All walls" + (string.IsNullOrEmpty(title) ? "" : ": " + title));
		Wall wall = null;
		while ((wall = CameraController.self.ForEachWall(wall)) != null)
		{
			Utils.Log(" " + wall.description);
			for (int i = 0; wall.wallVecs != null && i < 2; i++)
				Utils.Log("  " + WallVec.SafeDescription(wall.wallVecs[i]));
			if (!withSides)
				continue;
			WallSide side = null;
			while ((side = wall.ForEachWallSide(side)) != null)
				Utils.Log("   " + side.description);
		}
	}
	
	/** Unhides every wall (debug key). */
	public static void ShowAllWalls()
	{
		Wall wall = null;
		while ((wall = CameraController.self.ForEachWall(wall)) != null)
		{
			wall.isWallShown = true;
			wall.SetActive(true);
		}
	}
	
	/** Debug drawing of the walls' ids, lengths, locks and spans as the CameraController's show flags ask. */
	public static void DrawWallIds()
	{
		CameraController cc = CameraController.self;
		Wall wall = null;
		while ((wall = cc.ForEachWall(wall)) != null)
		{
			if (!wall.AreJointsSetUp())
				continue;
			for (int i = 0; i < 2; i++)
			{
				WallVec wv = wall.wallVecs[i];
				// The label sits one thickness to the right of the offset midpoint.
				Vector3 pt = wv.offsetMidPt + Utils.Clock90(wv.dir) * wall.thickness;
				string text = "";
				if (cc.showWallIds) text += wall.ShortName() + " ";
				if (cc.showWallLengths && wv.wallSide != null) text += wv.wallSide.Length().ToString("f3") + " ";
				if (cc.showThicknessLocks && wall.isThicknessLocked) text += "T ";
				if (cc.showHeightLocks && wall.isHeightLocked) text += "H ";
				if (cc.showAlreadyBrokenFlags && wv.HasBit(WallVecFlags.LockAlreadyBroken)) text += "B ";
				if (cc.showEndOfLockedSpans && wv.endOfLockedSpan == wv) text += "E ";
				if (wv.IsLocked()) text += "L" + wv.GetLockedLength().ToString("f3");
				if (text != "")
					Utils.DebugDrawText(wall.storey.transform.TransformPoint(pt), text);
			}
		}
	}
	
	/** Debug: draws the outline of one side of the wall (whichSide 0 or 1; -1 for the whole wall) and logs its points. */
	public void DrawHalfWall(int whichSide)
	{
		List<Vector3> outline = GetOutline(false, false, whichSide);
		string s = name + " side " + whichSide + ":";
		for (int i = 0; i < outline.Count; i++)
		{
			// The modulo closes the outline back to its first point.
			Vector3 a = outline[i], b = outline[(i + 1) % outline.Count];
			if (storey != null)
			{
				a = storey.transform.TransformPoint(a);
				b = storey.transform.TransformPoint(b);
			}
			Utils.DebugDrawLine(a, b, whichSide == 1 ? Color.red : Color.green);
			s += " " + Utils.To2D(outline[i]).ToString("f3");
		}
		Utils.Log(s);
	}
	
	/** Create a new WallSide on this wall, and link it into its room after the previous side if one is given,
		otherwise append it to the room. */
	public WallSide CreateWallSide(string name, Vector3 _start, Vector3 _end, bool _isCap, ArchRoom _room,
			WallSide _prevSide=null, float _radius=-1.0f, bool _arcClockwise=false)
	{
		// The side is always added to the wall. It is linked after _prevSide if one is given, else
		// appended to the room, else left out of any room.
		WallSide wallSide = WallSide.Create(name, _start, _end, _isCap, this, _room, null, false, _radius, _arcClockwise, -1);
		AppendWallSide(wallSide);
		if (_prevSide != null)
			_prevSide.AppendSideToRoom(wallSide);
		else if (_room != null)
			_room.AppendWallSide(wallSide);
		return wallSide;
	}
	
															// ======== Extra public functions ========
	public bool reachesCeiling
	{
		get { return HasBit(WallFlags.ReachesCeiling); }
		set
		{
			// Only an actual change of the flag triggers updates. Every wall meeting at either
			// joint is then marked for update too.
			if (HasBit(WallFlags.ReachesCeiling) != value)
			{
				SetBitTo(WallFlags.ReachesCeiling, value);
				WallVec wv;
				if (startJoint != null)
				{	wv = null;
					while ((wv = startJoint.ForEachWallVec(wv)) != null)
						wv.wall.NeedUpdate();
				}
				if (endJoint != null)
				{	wv = null;
					while ((wv = endJoint.ForEachWallVec(wv)) != null)
						wv.wall.NeedUpdate();
				}
				NotifyHeightChange();
				ArchRoom.RequestAccessibleRooms();
			}
		}
	}
	
	public bool autoReachCeiling
	{
		get { return HasBit(WallFlags.AutoReachCeiling); }
		set { SetBitTo(WallFlags.AutoReachCeiling, value); NotifyHeightChange(); }
	}
	
	public bool isThicknessLocked
	{
		get { return HasBit(WallFlags.ThicknessLocked); }
		set { SetBitTo(WallFlags.ThicknessLocked, value); }
	}
	
	public bool isHeightLocked
	{
		get { return HasBit(WallFlags.HeightLocked); }
		set { SetBitTo(WallFlags.HeightLocked, value); }
	}
	
	/** Bit field indicating whether the wall is alone, part of a block, etc. */
	public int flags {get; private set;}
	
	/** Whether the transform is based on the two wallvecs, instead of, e.g. pulling a surface */
	public bool isTransformBasedOnWallVecs
	{
		get { return HasBit(WallFlags.IsTransformBasedOnWallVecs); }
		set { SetBitTo(WallFlags.IsTransformBasedOnWallVecs, value); }
	}
	
	/** The internal height difference between  start and end points. */
	public float internalHeight {get {return Mathf.Max(startHeight, endHeight);}}
	
	/** The minimum internal height of the wall. */
	public float minInternalHeight {get {return Mathf.Min(startHeight, endHeight);}}
	
	/** Whether the wall has had a transform change since UpdateLinks(). */
	public bool needMeshUpdate {get { return HasBit(WallFlags.NeedMesh); }}
	
	/** Index of the wall side kept stable when the curve height changes. */
	public int stableSideIndex {get { return HasBit(WallFlags.CurveStableOtherSide) ? 1 : 0; }}

										/** True if wall side is shown */
	public bool isWallShown {get; set;}
	
						/** This wall's height using global measurements. In Morphology, at least, walls are not
							rotated, but "laid out" around the central rectangle (External centreline) by using
							normalised updating and then moving them into place. So it is safe to assume that 
							transform positions are global positions, and hence stable across rotation, which is
							important when the userControlled one is changed, e.g. LOD, bumping wall up, etc. */
	public float startHeight
		{get {return _startHeight;}
		// Every assignment notifies, even when the value is unchanged.
		set { _startHeight = value; NotifyHeightChange(); }}
	public float endHeight
		{get {return _endHeight;}
		set { _endHeight = value; NotifyHeightChange(); }}
		
	/** Get/set state of outside height slider. May differ from sideArcHeight, and
	 *  can agree only when wall's stableSideDir has been determined */
	public float sideArcHeight
		{get { return _sideArcHeight; }
		set
		{
			// Assigning the current value does nothing.
			if (value != _sideArcHeight)
			{
				// A zero height has no curve, so it never changes the stable side.
				if (PredictStableSideIndex(value) != stableSideIndex
						&& value != 0)
				{
						// Stable side dir changed, so first remove/adjust effect of existing Curve objects.
						// Extra lockStableCurveSides needed when specifying a new curve heights in the
						// right direction without going through a zero curve, which otherwise tries to
						// preserve geometry that's no longer straight at the ends.
					if (_sideArcHeight != 0)
					{
						LockStableCurveSides(LockStableSide.UntilEndOfOperation);
						_sideArcHeight = 0;
						NeedCurveUpdate();
					}
						// Now that lock is off, determine new curve side
					lockStableCurveSides = LockStableSide.Off;
					UpdateAllFromWallVecs(false);
					UpdateCurveStableSide(value);
				}
				// The new height is applied under a lock that lasts until the end of the
				// operation.
				LockStableCurveSides(LockStableSide.UntilEndOfOperation);
				_sideArcHeight = value;
				NeedCurveUpdate();
			}
		}
	}
	
	/// <summary>
	/// This is static, so the lock state is shared by all walls.
	/// </summary>
	private static LockStableSide _lockStableCurveSides = LockStableSide.Off;
	
	/** Do we want to lock stable curve side when moving a joint etc? Required when creating
		curves, but interferes with straight walls if always on. States are LockStableSides. */
	public static LockStableSide lockStableCurveSides {	
		get { return _lockStableCurveSides;}
		set
		{
			if (_lockStableCurveSides == value)
				return;
			_lockStableCurveSides = value;
		}}

			/** Arc centre position, so undo can repeat any formerly calculated value,
				otherwise an error is introduced by always recalculating it. */
	public Vector3 arcCentre
	{
		get { return wallVecs[0].arcCentre; }
		set { wallVecs[0].arcCentre = value; }
	}
	
//------------------------------------------------------------------ Heights ----------

	public Vector3 direction { get { return GetDirection(); } }
	
	private float _thickness = -1;	// Physical thickness of the wall
	private float heightIndicatorYOffset = 0.5f;
	public List<BuildingRegion> regions = new List<BuildingRegion>();
	
	/**
	 * Save this wall's state for undo, including most of its geometry and opening locations.
	 */
	public void SaveForUndo(UndoType undoType, string label=null)
	{
		// The wall is added only while an undo operation is open, and only once per operation.
		if (UndoAction.isOpen && !HasBit(BaseFlags.AddedToUndo))
		{
			if (label != null)
				UndoAction.Log(label + ": " + description);
			UndoAction.Add(undoType, gameObject);
		}
	}
	
	/** Prepare to merge a lost wall in to a kept one, by calculating a new alignmentOffset. The
		lost wall termed 'moved' here is combined with the kept one. */
	public static void PrepareDuplicateWallMerge(WallVec lostWallVec, WallVec keptWallVec)
	{
		// The normal is taken from the kept wall's curve at the lost wall's start, so all offsets
		// share one axis.
		Curve curve = keptWallVec.curve;
		bool logging = CameraController.self.wallMergeLoggingEnabled;

										// Work out positions for the moved wall taking into account alignments
		Vector3	norm = curve.GetNormal(lostWallVec.startPt);
		float	startToEndOffset = Vector3.Dot(keptWallVec.endPt - keptWallVec.startPt, norm);
		float	movedSide0Offset = lostWallVec.GetSideOffset(WhichEnd.Start, 0);
		float	movedSide1Offset = lostWallVec.GetSideOffset(WhichEnd.Start, 1);
		float	existingSide0Offset = keptWallVec.GetSideOffset(WhichEnd.Start, 0);
		float	existingSide1Offset = keptWallVec.GetSideOffset(WhichEnd.Start, 1);
		float	snapKeptOffset = lostWallVec.PredictSnappedSideOffset();
		movedSide0Offset += snapKeptOffset;
		float	otherSnapKeptOffset = lostWallVec.otherWay.PredictSnappedSideOffset();
		movedSide1Offset -= otherSnapKeptOffset;
		float	snapExistingOffset = keptWallVec.PredictSnappedSideOffset();
		existingSide0Offset += snapExistingOffset;
		float	otherSnapExistingOffset = keptWallVec.otherWay.PredictSnappedSideOffset();
		existingSide1Offset -= otherSnapExistingOffset;
		
		// The lost wall's offsets are measured from its own start, so they are shifted by that
		// start's distance from the kept start along the normal before being compared.
		float	alignmentShift = Vector3.Dot(lostWallVec.startPt - keptWallVec.startPt, norm);
		movedSide0Offset += alignmentShift;
		movedSide1Offset += alignmentShift;
		
		// Side 0 lies at the larger offset and side 1 at the smaller, so taking the larger side 0
		// and the smaller side 1 keeps the outer faces of both walls. For example, moved offsets
		// 0.1 and -0.1 with existing 0.15 and -0.05 give 0.15 and -0.1, a thickness of 0.25 and a
		// central offset of 0.025.
		float	snappedSide0Offset = Mathf.Max(movedSide0Offset, existingSide0Offset);
		float	snappedSide1Offset = Mathf.Min(movedSide1Offset, existingSide1Offset);
		
					// Implement the physical change
		float	newWallThickness = snappedSide0Offset - snappedSide1Offset;
		if (!Utils.AlmostEqual(newWallThickness, keptWallVec.wall._thickness, eps))
			keptWallVec.wall._thickness = newWallThickness;
							// Calculate the new alignment offset
		float centralOffset = (snappedSide0Offset + snappedSide1Offset) / 2;
		if (logging)
		{	MergeLog(" Norm: " + norm.ToString("f4") + ", startToEndOffset " + startToEndOffset);
			MergeLog(" Moved side offsets " + movedSide0Offset + ", " + movedSide1Offset);
			MergeLog(" Existing side offsets " + (existingSide0Offset) + ", " + (existingSide1Offset));
			MergeLog(" pre-alignmentOffsets " 
				+ keptWallVec.alignmentOffset + ", " + keptWallVec.otherWay.alignmentOffset);
		}
		keptWallVec.alignmentOffset = centralOffset;
		// The other direction is measured from the wall's far end along the same normal, so its
		// offset is the negated central offset plus the end's offset from the start.
		keptWallVec.otherWay.alignmentOffset = -centralOffset + startToEndOffset;
		if (logging)
		{	MergeLog(" post-alignmentOffsets " 
				+ keptWallVec.alignmentOffset + ", " + keptWallVec.otherWay.alignmentOffset + ", centralOffset " + centralOffset);
			MergeLog(" side offsets " + snappedSide0Offset + ", " + snappedSide1Offset);
		}
					// Copy materials from moved wall if it's interior, and exterior needs them
		if (lostWallVec.isInterior && !keptWallVec.isInterior)
			keptWallVec.CopyMaterialFrom(WallVec.MaterialIndex.WallSide, 
											lostWallVec, WallVec.MaterialIndex.Default);
		if (lostWallVec.otherWay.isInterior && !keptWallVec.otherWay.isInterior)
			keptWallVec.otherWay.CopyMaterialFrom(WallVec.MaterialIndex.WallSide, 
											lostWallVec.otherWay, WallVec.MaterialIndex.Default);
		
					// Move any remaining objects, e.g. windows. Don't need to free renderers.
		for (int i = lostWallVec.wall.openings.Count-1; i >= 0; i--)
		{	Opening opening = lostWallVec.wall.openings[i];
			if (!keptWallVec.wall.OverlapsAnyOpening(opening, -1))
			{	lostWallVec.wall.RemoveOpening(opening);
				keptWallVec.wall.AddOpening(opening);
				if (UndoAction.isOpen)
				{	opening.GetBaseObject().ClearBit(BaseFlags.AddedToUndo);	// opening undo now belongs here after delete
					Multiplayer.SetNetId(opening.GetGameObject(), Multiplayer.AllocateLocalId());
					UndoAction.Log("Move opening to merged wall: "+opening.description);
					UndoAction.Add(UndoType.CreateOpening, opening.GetGameObject(), 2048);	// merged-from flag
				}
			}
		}
	}
	
	/** Delete a given wall. It should be switched off the geometry and linking first, and have
		lost all openings and register connections. Used when merging identical walls.
		lostWallVec is the one to delete; keptWallVec is the one that survives. */
	public static void DeleteDuplicateWall(WallVec lostWallVec, WallVec keptWallVec)
	{
		// The lock list must point at the kept wall vecs before the lost wall is deleted. If
		// PreMergeWalls has not run, this logs an error and changes nothing.
		ReplaceMergedWall(lostWallVec, keptWallVec);
		Wall wall1 = lostWallVec.wall, wall2 = keptWallVec.wall;
		for (int i=0; i<2; i++)
		{
			lostWallVec = wall1.wallVecs[i];
			keptWallVec = wall2.wallVecs[i];

			ArchRoom	lostRoom = lostWallVec.room,
						keptRoom = keptWallVec.room;

			// The kept room wins unless it is null. When exactly one room is interior, the
			// interior one wins. Otherwise the lost room wins only if it has positive area and the
			// kept room has none or a larger area.
			if (lostRoom != null)
			{	
				ArchRoom	newRoom = keptRoom;
				if (keptRoom == null)
					newRoom = lostRoom;
				else if (lostRoom.isInterior != keptRoom.isInterior)
				{	if (lostRoom.isInterior)
						newRoom = lostRoom;
				}
				else if (lostRoom.area > 0)
				{	if (keptRoom.area <= 0 || lostRoom.area < keptRoom.area)
						newRoom = lostRoom;
				}

				// Without this, a room whose loop started at the deleted wall vec would begin at a
				// dead one.
				if (newRoom.firstWallVec == lostWallVec)
				{
					newRoom.firstWallVec = keptWallVec;
				}
				lostWallVec.room = null;
				keptWallVec.room = newRoom;
			}
		}
		DeleteWall(wall1, false, false);
	}
	
				/** Scenario: two duplicate independant side walls (A and B) are being merged to one
					wall, but A already has its length locked in. With normal joins, this A will be
					kept, but in a reverse case lock is lost as wall B takes over, so we must note
					which wallVecs have locks, and restore unless/until there is slippage. */
	/** WallVecs whose locked lengths are kept across a merge (PreMergeWalls to PostMergeWalls), and those lengths. */
	public static List<WallVec> lockedWallVecs;
	public static List<float> lockedWallVecLengths;
	
	/// <summary>
	/// Must be paired with PostMergeWalls. Calling it twice first logs an error and discards the
	/// earlier lists. Every locked wall vec in the storey is unlocked here, and its length is
	/// stored at the same index in lockedWallVecLengths.
	/// </summary>
	public static void PreMergeWalls(Storey _storey)
	{
		MergeLog("PreMergeWalls");
		if (lockedWallVecs != null)
			Utils.LogError("PreMergeWalls() called, but lockedWallVecs != null");
		lockedWallVecs = new List<WallVec>();
		lockedWallVecLengths = new List<float>();
		for (Wall wall=_storey.firstWall; wall != null; wall = wall.nextWall)
		{
			for (int i = 0; i<2; i++)			// check both directions should be enough, I hope
			{
				WallVec wallVec = wall.wallVecs[i];
				if (wallVec.IsLocked())
				{
					MergeLog(" PreMergeWalls: Locked " + wallVec.description);
					lockedWallVecs.Add(wallVec);
					lockedWallVecLengths.Add(wallVec.GetLockedLength());
					wallVec.UnlockLength();
				}
			}
		}
	}
	
	/** Scenario: two duplicate independant side walls (A and B) are being merged to one
		wall, but A already has its length locked in. With normal joins, this A will be
		kept, but in a reverse case lock is lost as wall B takes over, so we must note
		which wallVecs have locks, and restore unless/until there is slippage. */
	public static void PostMergeWalls()
	{
		// Geometry is brought up to date first so that spanLength reflects the merged walls.
		UpdateAllFromWallVecs(true);
		MergeLog("PostMergeWalls");
		if (lockedWallVecs == null)
		{	Utils.LogError("PostMergeWalls() called, but lockedWallVecs == null");
			return;
		}
		for (int i=0; i<lockedWallVecs.Count; i++)
		{
			WallVec wallVec = lockedWallVecs[i];
			// The lock is restored only when the span still has its old length within eps;
			// otherwise it stays unlocked.
			if (Utils.AlmostEqual(wallVec.spanLength, lockedWallVecLengths[i], eps))
			{
				wallVec.LockLength(-1);
				MergeLog(" PostMergeWalls: restore lock " + lockedWallVecLengths[i] + " " + wallVec.description);
			}
			else MergeLog(" PostMergeWalls: LENGTH CHANGED from " + lockedWallVecLengths[i] + " to " 
					+ wallVec.spanLength + ", leave unlocked " + wallVec.description);
		}
		// Clearing both lists marks the merge as finished, which PreMergeWalls and
		// ReplaceMergedWall both check.
		lockedWallVecs = null;
		lockedWallVecLengths = null;
	}
	
		/** Called when merging two walls: if a wall vec has its length locked, it will appear in the list
			of global wallvecs with newLength >= 0 so that it will be restored to its old length, unless something
			in the use case happens to mess it up, in which case it will now have the new length. This method substitutes
			one wallvec for another so that this replacement also happens. */
	public static void ReplaceMergedWall (WallVec lostWallVec, WallVec keptWallVec)
	{
		if (lockedWallVecs == null)
		{	Utils.LogError("ReplaceMergedWall() called, but lockedWallVecs == null");
			return;
		}
		
		// Both directions are checked because either of the lost wall's vecs may have been
		// recorded.
		for (int i=0; i<lockedWallVecs.Count; i++)
		{
			if (lockedWallVecs[i] == lostWallVec)
				lockedWallVecs[i] = keptWallVec;
			if (lockedWallVecs[i] == lostWallVec.otherWay)
				lockedWallVecs[i] = keptWallVec.otherWay;
		}
	}
}
