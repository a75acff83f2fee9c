/*
 * Builds and maintains one procedural flight of stairs, or a landing, as three child meshes
 * (steps, risers, support) plus a simplified mesh collider. The shape comes from the stair type,
 * the curve and the snap shape that records which other stairs and walls this one is joined to.
 * Most changes do not rebuild anything at once. Height changes are queued in a static list via
 * RequestUpdateHeights, and ApplyAllHeightUpdates later walks each connected group, sharing the
 * storey height among its members in proportion to their expected lengths. Geometry changes set a
 * flag on the parent ObjectInfo, and ApplyGeometryUpdate later rebuilds every mesh from the local
 * bounding box and asks the rooms the stairs pass through to refresh.
 */
using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// The component sits two transform levels below its ObjectInfo; GetObjectInfo relies on that
/// layout and almost every method goes through it.
/// </summary>
public class Stairs : BaseObject, ISpecialSelectionObject, ISnappableDynamicObject, ICurveUser {

	// -------- Public members and properties ---------

	public class StairLength {
		/// <summary>
		/// Entry used by UpdateConnectedStairHeights: the stair plus the path length at which it
		/// starts, measured from the stair that began the walk. Stairs below the starting one get
		/// negative lengths.
		/// </summary>
		public Stairs stairs;
		public float length;
		public StairLength( Stairs _stairs, float _length ) { stairs = _stairs; length = _length; }
	}

	/// <summary>
	/// Step, Riser and Support are slots in materialRefs and match the three child objects. Count
	/// sizes the array and bounds the material loops. Default (-1) tells CopyMaterialFrom to reuse
	/// the target slot, and GetMaterialRef returns null for it.
	/// </summary>
	public enum MaterialIndex {
		Step = 0, Riser = 1, Support = 2, Count = 3, Default = -1
	};

	// ---------------------------------


	public StairType type = StairType.Normal;
	public MaterialReference[] materialRefs;  // indexed by MaterialIndex
	/// <summary>
	/// Holds the downstairs hole object; nothing in this class assigns it beyond the null default.
	/// </summary>
	public DownStairHoles ceilingHole = null;
	public Walkthrough2D.AreaModule.AreaMesh holeMesh {
		// Every read calls GetOrAddHole again and overwrites the backing field, so _holeMesh only
		// records the value from the most recent read.
		get { return _holeMesh = MainSystem.areaGroups.GetOrAddHole(this); }
	}
	private Walkthrough2D.AreaModule.AreaMesh _holeMesh = null;
	public Walkthrough2D.AreaModule.AreaMesh areaMesh {
		// Created on first read and cached through ??; the StairAreaMesh dependency points the
		// area mesh back at this stair.
		get { return _areaMesh = _areaMesh ?? Walkthrough2D.AreaModule.AreaMesh.AddOrGet(gameObject).SetDependency(new Walkthrough2D.AreaModule.StairAreaMesh { stairs = this });  }
	}
	private Walkthrough2D.AreaModule.AreaMesh _areaMesh = null;
	public int stepCount { get { return numSteps; } }
	public float stepXSize { get { return stepLength; } }
	/// <summary>
	/// holeStartRatio, holeEndRatio and visibleStepCountOnHole are written only by GetCeilingHole
	/// and describe the part of the run that passes through the floor above, as fractions of
	/// numSteps.
	/// </summary>
	public float holeStartRatio { get; private set; }
	public float holeEndRatio { get; private set; }
	public int visibleStepCountOnHole { get; private set; }
	/// <summary>
	/// Backing field for hasStepAtTop; go through the property so that heights and geometry are
	/// re-queued.
	/// </summary>
	private bool _hasStepAtTop = false;
	private UnderStairs _underType;
	/// <summary>
	/// Default radii applied by SetType to curved, spiral and winder stairs; a radius of -1 means
	/// straight.
	/// </summary>
	private const float defaultCurvedRadius = 2f;
	private const float defaultSpiralRadius = .6f;
	private const float defaultWinderRadius = .5f;

	StairSupport _supportType = StairSupport.Boxed;
	bool _hasRisers = true;

	/// <summary>
	/// Height of the bottom of this flight above the storey floor, assigned by
	/// UpdateConnectedStairHeights. NonSerialized means Unity does not store it, so it is
	/// recomputed after loading.
	/// </summary>
	[System.NonSerialized]
	public float baseHeight;  // From storey floor to start of stairs
	/// <summary>
	/// Copied to every stair in the connected group only after both height passes of
	/// UpdateConnectedStairHeights have finished.
	/// </summary>
	[System.NonSerialized]
	public float overallHeight;  // From storey floor to the highest point of this or any connected stairs

	public SceneElement element {
		// Looks this stair up in the scene trackers on every read rather than caching it.
		get { return SceneTrackers.GetStairs(this); }
	}

	// -----

	private static Stairs lastSelectedStairs = null;
	/// <summary>
	/// lastSelectedStairs and prevSelectedStairs are shared by all stairs. OnSelect shifts them,
	/// and InheritProperties uses them as the source of style settings for newly created stairs.
	/// </summary>
	private static Stairs prevSelectedStairs = null;
	/// <summary>
	/// Queue of stairs whose heights are stale, shared by all instances. RequestUpdateHeights adds
	/// to it, UpdateConnectedStairHeights removes each stair it reaches, and ApplyAllHeightUpdates
	/// drains it.
	/// </summary>
	private static List<Stairs> needHeightsList = new List<Stairs>();

	// Configurable parameters
	float minTread = .254f;
	/// <summary>
	/// These values are in scene units. minTread sets the step count (numSteps = floor(arc length /
	/// minTread)). maxRise caps the height of each riser. InheritPropertiesFrom copies the
	/// thickness, overhang, underDrop and boxedHeight values to new stairs, but not minTread or
	/// maxRise.
	/// </summary>
	float maxRise = .44f;
	float riserThickness = .03f;
	float stepThickness = .03f;
	float supportThickness = .04f;
	float stepFrontOverhang = .03f;
	float stepSideOverhang = .03f;
	float underDrop = .1f;
	float boxedHeight = .07f;

	// Extra geometry info
	public int numSteps = 1;
	/// <summary>
	/// numRisers is numSteps, or numSteps + 1 when HasRiserAtTop is true. stepHeight and stepLength
	/// are written by GetConstrainedHeight, and the mesh builders read them.
	/// </summary>
	int numRisers = 1;
	float stepHeight = 1;
	float stepLength = 1;
	/// <summary>
	/// Set while this stair sits in needHeightsList, so repeated requests do not queue it twice.
	/// </summary>
	private bool needHeights = false;
	/// <summary>
	/// Rooms asked to rebuild by the last OnMoved. The next move asks them again before searching
	/// afresh, so rooms the stairs have left are redrawn too.
	/// </summary>
	List<ArchRoom> affectedRooms = new List<ArchRoom>();

	// Generated objects
	GameObject stepObj;
	GameObject riserObj;
	GameObject supportObj;


	/// <summary>
	/// Registers with the camera controller and scene trackers before Init builds any geometry.
	/// </summary>
	private void Awake() {
		CameraController.self.InformNewStairs(this);
		SceneTrackers.CreateStairs(this);
		Init();
	}

	void OnDestroy() {
		SceneTrackers.DestroyStair(this);
		// Removes the floor hole entry so the area groups no longer cut a hole for a destroyed
		// stair.
		MainSystem.areaGroups.RemoveHole(this);
	}

	public Curve curve { get; private set; }

	/// <summary>
	/// The curve is built in the constructor so it already exists when Awake calls Init, and Init
	/// calls SetType, which sets the curvature.
	/// </summary>
	public Stairs() {
		curve = new Curve(this, DefineCurveUsing.Radius);
	}

	public void Init() {
		// Once stepObj exists the geometry has been built, so later calls do nothing.
		if( stepObj !=	 null ) return;

		// SetType runs before the material setup because it sets the curve and the step-at-top
		// flag that the queued height and geometry requests depend on.
		SetType(type);
		
		materialRefs = MaterialReference.CreateArray( (int)MaterialIndex.Count );
		// The child objects do not exist yet, so these calls only record the materials;
		// InitGeometry's ApplyAllMaterials puts them on the new children. Passing false keeps Init
		// from pushing settings onto connected stairs.
		SetMaterial( MaterialIndex.Step, ReadIFC.self.stepMaterial, false );
		SetMaterial( MaterialIndex.Riser, ReadIFC.self.riserMaterial, false );
		SetMaterial( MaterialIndex.Support, ReadIFC.self.stairSupportMaterial, false );
		InitGeometry();
	}

	/// <summary>
	/// Writes position, endpoints, curve centre and socket directions to the log, in world and
	/// local coordinates, for debugging.
	/// </summary>
	public void LogStairs( string title = "" ) {
		string s;
		ObjectInfo objInfo = GetObjectInfo();

		if( title != "") title += ": ";
		Utils.Log( title+"Stairs '"+objInfo.name+"', type "+type+", pos "+objInfo.transform.position.ToString("f4")+", rot "+objInfo.transform.eulerAngles.y.ToString("f4")+", base "+baseHeight+", "+numSteps+" steps" );
		Utils.Log( " World: startPt "+transform.TransformPoint(startPt).ToString("f4")+", endPt "+
			transform.TransformPoint(endPt).ToString("f4")+", length "+objInfo.dimensions.x+", width "+objInfo.dimensions.z+", arcC "+transform.TransformPoint(curve.arcCentre).ToString("f4")+", radius "+radius+", isClock "+arcClockwise.ToString() );
		Utils.Log( " Local: startPt "+startPt.ToString("f4")+", endPt "+endPt.ToString("f4")+", arcC "+curve.arcCentre.ToString("f4") );
		if( WasAutoCreated() ) Utils.Log( " Auto-created" );

		// Corner data is only logged for cornered curves, such as those of a square winder.
		if( curve.modifier == CurveModifier.Cornered ) {
			Vector3[] corners = curve.corners;
			Vector3[] dirs = curve.directions;
			float[] cornerRatios = curve.cornerRatios;
			int i;

			s = " World: corners";
			for( i = 0; corners != null && i < corners.Length; i++ ) {
				s += " "+transform.TransformPoint(corners[i])+",";
			}
			s += " dirs";
			for( i = 0; dirs != null && i < dirs.Length; i++ ) {
				s += " "+transform.TransformVector(dirs[i])+",";
			}
			s += " cornerRatios";
			for( i = 0; corners != null && i < corners.Length; i++ ) {
				s += " "+cornerRatios[i]+",";
			}
			Utils.Log( s );

			s = " Locals: corners";
			for( i = 0; corners != null && i < corners.Length; i++ ) {
				s += " "+corners[i]+",";
			}
			s += " dirs";
			for( i = 0; dirs != null && i < dirs.Length; i++ ) {
				s += " "+dirs[i]+",";
			}
			Utils.Log( s );

			Utils.Log( " startNorm "+curve.GetNormal(startPt,true)+", endNorm "+curve.GetNormal(endPt,true) );
		}

		// Logs the normals of the bottom (left) and top (right) sockets.
		SnapShape snapShape = GetSnapShape();

		SnapSocket socket = snapShape.GetLeftSocket(false);
		SnapSocket socket2 = snapShape.GetRightSocket(false);
		s = " ";
		if( socket != null ) s += "socket dir "+socket.normal+", ";
		if( socket2 != null ) s += "socket2 dir "+socket2.normal+", ";
		Utils.Log( s );
	}

	public void SetType( StairType stairType ) {
		type = stairType;

		// Cleared first so types that do not set it lose any value left from the previous type.
		// Each assignment goes through the property, which queues a height and geometry update.
		hasStepAtTop = false;

		// The winder types and landings get a step at the top. SquareWinder is made curved before
		// SetCornered because SetCornered returns early on straight stairs.
		if( type == StairType.Curved ) SetCurvature( defaultCurvedRadius, true );
		else if( type == StairType.Spiral ) SetCurvature( defaultSpiralRadius, true );
		else if( type == StairType.Winder ) { SetCurvature( defaultWinderRadius, true ); hasStepAtTop = true; }
		else if( type == StairType.SquareWinder ) { SetCurvature( defaultWinderRadius, true ); hasStepAtTop = true; SetCornered(); }
		else if( type == StairType.Landing ) { SetCurvature( -1, true ); hasStepAtTop = true; }
		else SetCurvature( -1, true );
	}

	/// <summary>
	/// A square winder depends on the cornered modifier, so removing the modifier turns it back
	/// into a plain winder.
	/// </summary>
	public void SetCurveUnmodified() {
		curve.SetUnmodified();
		if( type == StairType.SquareWinder ) type = StairType.Winder;
		RequestGeometryUpdate();
	}

	public void SetCornered() {
		// Straight stairs cannot be cornered, so the call is ignored for them.
		if( !IsCurved() ) return;
		curve.SetCornered( -1 );
		if( type == StairType.Winder ) type = StairType.SquareWinder;
		RequestGeometryUpdate(); 
	}

	/// <summary>
	/// A landing's step count is fixed at one; other stairs are locked only through the ObjectInfo
	/// lock bit.
	/// </summary>
	public bool IsNumStepsLocked() {
		return type == StairType.Landing || GetObjectInfo().HasLockBit( ObjectInfo.LockMask.NumSteps );
	}

	public bool IsWinder() {
		return type == StairType.Winder || type == StairType.SquareWinder;
	}

	/// <summary>
	/// Landings and winders act as the link between two flights.
	/// </summary>
	public bool IsJoiner() {
		return type == StairType.Landing || IsWinder();
	}

	public GameObject GetRootObject() {
		return CameraController.GetMainObject( gameObject );
	}

	/// <summary>
	/// Any object that is not one of the three children falls back to the Step slot.
	/// </summary>
	public Stairs.MaterialIndex GetMaterialIndex( GameObject obj ) {
		if( obj == stepObj ) return MaterialIndex.Step;
		if( obj == riserObj ) return MaterialIndex.Riser;
		if( obj == supportObj ) return MaterialIndex.Support;
		return MaterialIndex.Step;
	}

	public GameObject GetObject( Stairs.MaterialIndex materialIndex ) {
		switch( materialIndex ) {
		case MaterialIndex.Step: return stepObj;
		case MaterialIndex.Riser: return riserObj;
		case MaterialIndex.Support: return supportObj;
		}
		return null;
	}

	public MaterialReference GetMaterialRef( Stairs.MaterialIndex materialIndex ) {
		int index = (int)materialIndex;
		// Rejects Default and any index past Count, returning null.
		if( index < 0 || index >= materialRefs.Length ) return null;
		return materialRefs[index];
	}

	public void ApplyMaterial( Stairs.MaterialIndex materialIndex ) {
		GetMaterialRef(materialIndex).ApplyMaterial( GetObject(materialIndex), 0 );
	}

	public void ApplyAllMaterials() {
		// Walks the slots 0 to Count-1, which match the three child objects.
		for( int i = 0; i < (int)MaterialIndex.Count; i++ ) ApplyMaterial( (MaterialIndex)i );
	}

	public void CopyMaterialFrom( Stairs.MaterialIndex toIndex, Stairs fromStairs, Stairs.MaterialIndex fromIndex = MaterialIndex.Default ) {
		// With Default, the same slot is copied; for example CopyMaterialFrom(Riser, other) copies
		// other's riser material.
		if( fromIndex == MaterialIndex.Default ) fromIndex = toIndex;
		GetMaterialRef( toIndex ).Set( fromStairs.GetMaterialRef(fromIndex), GetObject(toIndex) );
	}

	/// <summary>
	/// Loops over the length of materialRefs, so Init must already have created the array.
	/// </summary>
	public void CopyAllMaterialsFrom( Stairs fromStairs ) {
		for( int i = 0; i < materialRefs.Length; i++ ) CopyMaterialFrom( (MaterialIndex)i, fromStairs );
	}

	public void SetMaterial( Stairs.MaterialIndex materialIndex, MaterialVariant matVariant, bool applyToAllSnappedStairs = true ) {
		GetMaterialRef(materialIndex).Set( matVariant, GetObject(materialIndex) );
		// Propagation copies all of this stair's materials to the whole connected group, not only
		// the slot just changed.
		if( applyToAllSnappedStairs ) SendPropertiesToConnectedObjects();
	}

	public void SetMaterial( Stairs.MaterialIndex materialIndex, Material material, bool applyToAllSnappedStairs = true ) {
		// Converts a plain Material into the variant form through BasicMaterial.Find and then
		// follows the variant path.
		SetMaterial( materialIndex, BasicMaterial.Find(material), applyToAllSnappedStairs );
	}

	public void SetStepMaterial( MaterialVariant matVariant, bool applyToAllSnappedStairs = true ) {
		SetMaterial( MaterialIndex.Step, matVariant, applyToAllSnappedStairs );
	}

	public void SetRiserMaterial( MaterialVariant matVariant, bool applyToAllSnappedStairs = true ) {
		SetMaterial( MaterialIndex.Riser, matVariant, applyToAllSnappedStairs );
	}

	public void SetSupportMaterial( MaterialVariant matVariant, bool applyToAllSnappedStairs = true ) {
		SetMaterial( MaterialIndex.Support, matVariant, applyToAllSnappedStairs );
	}

	/// <summary>
	/// Null when the ObjectInfo has no snap shape; callers such as GetBottomSocket check for that.
	/// </summary>
	public SnapShape GetSnapShape() {
		ObjectInfo objInfo = GetObjectInfo();
		return objInfo.snapShape;
	}

	// -------- Geometry-related methods --------

	public bool IsCurved() {
		// Delegates to the curve, so cornered winders count as curved here.
		return curve.IsCurved();
	}

	public void SetCurvature( float _radius, bool _arcClockwise ) {
		// Any radius at or below zero makes the stair straight: the radius is stored as -1 and the
		// centre moves to the origin.
		if( _radius <= 0 ) {
			curve.radius = -1;
			curve.arcCentre = Vector3.zero;
		} else {
			curve.radius = _radius;
			curve.arcClockwise = _arcClockwise;
			float r = _radius;
			// The arc centre lies on the local z axis, on the negative side for clockwise arcs.
			// For example, radius 2 clockwise puts the centre at (0,0,-2), and anticlockwise at
			// (0,0,2).
			if( _arcClockwise ) r = -r;
			curve.arcCentre = new Vector3( 0, 0, r );
		}
		// The arc length changes with the radius, and with it the step count and height, so both
		// updates are queued.
		RequestUpdateHeights();
		RequestGeometryUpdate();

		// Redraws the scale widget to match the new curve.
		CameraController.self.scaleWidget.UpdateWidget();
	}

	public void MakeStraight() {
		SetCurvature( -1, true );
	}

	/// <summary>
	/// Affects HasRiserAtTop and therefore numRisers and the destination height, which is why both
	/// updates are queued.
	/// </summary>
	public bool hasStepAtTop {
		get { return _hasStepAtTop; }
		set { 
			_hasStepAtTop = value;
			RequestUpdateHeights();
			RequestGeometryUpdate();
		}
	}

	/// <summary>
	/// Reverses every selected object that has stairs and skips the rest.
	/// </summary>
	public static void ReverseSelected() {
		CameraController cc = CameraController.self;
		for( int i = 0; i < cc.selectedObjs.Count; i++ ) {
			Stairs stairs = CameraController.GetStairs( cc.selectedObjs[i] );
			if( stairs != null ) stairs.Reverse();
		}
	}
		
	public void Reverse() {
		// Landings have no up or down direction, so they are left alone.
		if( type == StairType.Landing ) return;

		ObjectInfo objInfo = GetObjectInfo();

		// The undo entry is recorded before the transform changes.
		UndoAction.Add( UndoType.ChangeStairs, objInfo.gameObject, 0 );

		Transform tt = objInfo.transform;
		Quaternion oldRot = tt.localRotation;
		// Turning 180 degrees about y swaps the bottom and top ends in world space.
		Vector3 rot = tt.eulerAngles;
		rot.y += 180;
        tt.eulerAngles = rot;
		Quaternion newRot = tt.localRotation;

		if( IsCurved() ) {
			// After the turn the arc would bend the other way, so the bend is flipped (arc height
			// sign or clockwise flag) to keep the same plan shape.
			if( curve.method == DefineCurveUsing.ArcHeight ) curve.arcHeight = -curve.arcHeight;
			 else SetCurvature( radius, !arcClockwise );
		}

		// Region i is paired with region i+2 on the opposite side, so the code expects at least
		// four regions.
		List<SnapRegion> regions = GetSnapShape().regions;

		for( int i = 0; i < 2; i++ ) {
			// Swap the junctions on the two sockets
			SnapSocket socket = regions[i] as SnapSocket;
			// Each pair is either two end sockets or two sides; the two cases are handled
			// separately.
			SnapSocket socket2 = regions[i+2] as SnapSocket;
			SnapSide side = regions[i] as SnapSide;
			SnapSide side2 = regions[i+2] as SnapSide;

			if( socket != null && socket2 != null ) {
				SnapJunction junction = socket.junction;
				SnapJunction junction2 = socket2.junction;

				// Junctions are detached from both sockets before reattaching them crosswise, so
				// each joined stair stays attached to the same world-side end that has now moved
				// to the other socket.
				socket.RemoveJunction(true);
				socket2.RemoveJunction(true);

				if( junction != null ) junction.AddSocket( socket2 );
				if( junction2 != null ) junction2.AddSocket( socket );

			// Swap the side socket start and end points
			} else if( side != null && side2 != null ) {
				// Side sockets keep their own points: each is read while the transform still has
				// the old rotation and written back under the new one, so values that depend on
				// the transform carry across the turn.
				List<SnapSocket> sockets = side.sockets;
				List<SnapSocket> sockets2 = side2.sockets;
				int j;
				for( j = 0; j < sockets.Count; j++ ) {
					tt.localRotation = oldRot;
					Vector3 newStartPt = sockets[j].newStartPt;
					Vector3 newEndPt = sockets[j].newEndPt;
					tt.localRotation = newRot;
					sockets[j].newStartPt = newStartPt;
					sockets[j].newEndPt = newEndPt;
				}
				for( j = 0; j < sockets2.Count; j++ ) {
					tt.localRotation = oldRot;
					Vector3 newStartPt = sockets2[j].newStartPt;
					Vector3 newEndPt = sockets2[j].newEndPt;
					tt.localRotation = newRot;
					sockets2[j].newStartPt = newStartPt;
					sockets2[j].newEndPt = newEndPt;
				}
				// After the points are carried over, the socket lists change sides to follow the
				// ends.
				side.sockets = sockets2;
				side2.sockets = sockets;
			}
		}
		RequestGeometryUpdate();
	}

	/// <summary>
	/// Adds a MeshCollider the first time one is needed, so the result is not null.
	/// </summary>
	public MeshCollider GetCollider() {
		MeshCollider collider = GetComponent<MeshCollider>();
		if( collider == null ) collider = gameObject.AddComponent<MeshCollider>();
		return collider;
	}

	private void InitGeometry() {
		// Removes any existing children so a second build does not leave stale parts.
		Utils.DestroyChildren( transform );  // Clear out existing data

		// Generate a stair-specific mesh for the step and a generic mesh for the other compoennts

		stepObj = Utils.CreateEmptyMeshObject( "Steps", null, transform );
		// The three children are empty mesh objects; the Create builders fill their shared meshes
		// later. The StairPart tag marks them as parts of a stair.
		riserObj = Utils.CreateEmptyMeshObject( "Risers", null, transform );
		supportObj = Utils.CreateEmptyMeshObject( "Support", null, transform );
		stepObj.tag = "StairPart";
		riserObj.tag = "StairPart";
		supportObj.tag = "StairPart";

		MeshCollider collider = GetCollider();
		if( collider != null ) {
			// Gives the collider its own new mesh so CreateColliderMesh can overwrite it in place.
			collider.sharedMesh = new Mesh();
			collider.sharedMesh.name = "StairCollider";
		}
		// Puts the materials recorded in Init onto the newly created children.
		ApplyAllMaterials();

		RequestUpdateHeights();
		RequestGeometryUpdate();
	}

	public ObjectInfo GetObjectInfo() {
		// Precondition: the ObjectInfo is on the grandparent transform; a different hierarchy
		// gives null or a missing-reference error.
		return transform.parent.parent.GetComponent<ObjectInfo>();
	}
		
	public Storey GetStorey() {
		return GetObjectInfo().storey;
	}

	public bool WasAutoCreated() {
		return GetObjectInfo().HasBit( ObjectFlags.AutoCreated );
	}

	public Vector3 GetDimensions() {
		return GetObjectInfo().dimensions;
	}

	float GetArcLength() {
		return curve.ArcLength(null);
	}

	float GetExpectedLength() {
		// Locked stairs use their fixed step count instead of the drawn length, so a landing
		// counts as 1 × 0.254 = 0.254 when heights are shared out.
		if( IsNumStepsLocked() ) return numSteps * minTread;
		return GetArcLength();
	}

	/// <summary>
	/// The bottom of the flight is the snap shape's left socket and the top is its right socket.
	/// </summary>
	public SnapSocket GetBottomSocket() {
		SnapShape snapShape = GetSnapShape();
		if( snapShape == null ) return null;
		return snapShape.GetLeftSocket( false );
	}

	public SnapSocket GetTopSocket() {
		SnapShape snapShape = GetSnapShape();
		if( snapShape == null ) return null;
		return snapShape.GetRightSocket( false );
	}
		
	public Vector3 GetBottomPos() {
		ObjectInfo objInfo = GetObjectInfo();
		// Landings have no direction, so both the bottom and the top position are the centre.
		if( type == StairType.Landing ) return objInfo.GetCentre();
		Vector3 pt = transform.TransformPoint( startPt );
		// The curve point is local, so its height is replaced with the floor offset plus
		// baseHeight.
		pt.y = trueBaseHeight;

		// Draws a marker when room-access logging is on; GetTopPos draws a green one.
		if( CameraController.self.logRoomAccessibility ) {
			Utils.DebugDrawCube( pt, Color.red, 5, null, 0.05f );
		}
		return pt;
	}

	public Vector3 GetTopPos() {
		ObjectInfo objInfo = GetObjectInfo();
		if( type == StairType.Landing ) return objInfo.GetCentre();
		Vector3 pt = transform.TransformPoint( endPt );
		// The top is baseHeight above the floor plus the stair's height (dimensions.y).
		pt.y = trueBaseHeight + objInfo.dimensions.y;

		if( CameraController.self.logRoomAccessibility ) {
			Utils.DebugDrawCube( pt, Color.green, 5, null, 0.05f );
		}
		return pt;
	}

	public ArchRoom GetBottomRoom() {
		// Only stairs starting within half a maximum rise of the floor (0.22) count as leaving a
		// room; for example, a baseHeight of 0.3 returns null.
		if( baseHeight > maxRise/2 ) return null;

		Vector3 pt = GetBottomPos();

		return GetStorey().FindRoom( pt, true );
	}

	public ArchRoom GetTopRoom() {
		Vector3 pt = GetTopPos();
		// The top must reach within half a rise of the next floor; the room is then looked up on
		// the storey above.
		if( pt.y < GetStoreyHeight()-maxRise/2 ) return null;
		return GetStorey().nextAbove.FindRoom( pt, true );
	}

	public bool HasRiserAtTop() {
		// A step at the top, or a landing, replaces the top riser.
		if( hasStepAtTop || type == StairType.Landing ) return false;

		SnapSocket socket = GetTopSocket();
		// An open top, with no socket or an unconnected one, needs its own riser to reach the
		// floor.
		if( socket == null ) return true;
		if( !socket.IsConnected() ) return true;

		return false;
	}

	public bool IsTopSnappedToWall( List<WallSide> wallSides = null, List<int> snapSides = null ) {
		ObjectInfo objInfo = GetObjectInfo();

		// Without a snapped wall there is nothing to check.
		if( objInfo.snappedWall == null ) return false;

		SnapShape snapShape = GetSnapShape();
		if( snapShape == null ) return false;

		WallSide[] wallSideRefs = new WallSide[3] { objInfo.snappedWall, objInfo.snappedWall2, objInfo.snappedWall3 };
		// GetSnappedSides returns one side index per wall, or a negative value when that wall does
		// not touch the shape.
		int[] sides = snapShape.GetSnappedSides( wallSideRefs[0], wallSideRefs[1], wallSideRefs[2], true ); // sides also returned independently
		bool retVal = false;

		for( int i = 0; i < 3; i++ ) {
			WallSide wallSide = wallSideRefs[i];
			if( wallSide == null || sides[i] < 0 ) continue;
			// For ordinary stairs only side index 1 counts as the top edge; for a landing any
			// snapped side counts. Both optional lists are filled in matching order.
			if( type == StairType.Landing || sides[i] == 1 ) {
				if( wallSides != null ) wallSides.Add( wallSide );
				if( snapSides != null ) snapSides.Add( sides[i] );
				retVal = true;
			}
		}
		return retVal;
	}

	float GetConstrainedHeight( float len, float preferredHeight, int numRisers ) {
		// If the preferred height needs a rise above maxRise, each rise is capped. For example, a
		// preferred 3.0 over 6 risers: 0.44 × 6 = 2.64 < 3.0, so stepHeight = 0.44 and 2.64 is
		// returned. A preferred 2.4 gives 2.4 / 6 = 0.4.
		if( maxRise*numRisers < preferredHeight ) {
			stepHeight = maxRise;
		} else {
			stepHeight = preferredHeight / numRisers;
		}
		// Uses the numSteps field, not numRisers, so the tread length ignores any extra top riser.
		stepLength = len / numSteps;
		return stepHeight * numRisers;
	}

	/// <summary>
	/// Chooses the step count from the arc length, fits the preferred height to the rise limit,
	/// then lowers it so the top does not pass through a snapped wall's neighbouring floor or an
	/// opening. It writes numSteps, numRisers, stepHeight and stepLength.
	/// </summary>
	float GetDestinationHeight( float preferredHeight ) {
		Vector3 dims = GetObjectInfo().dimensions;
		float len = GetArcLength();

		if( type == StairType.Landing ) numSteps = 1;
		else if( !IsNumStepsLocked() ) {
			// For example, an arc length of 3.0 gives floor(3.0 / 0.254) = 11 steps; anything
			// shorter than one tread still gets 1.
			numSteps = Mathf.FloorToInt( len/minTread );
			if( numSteps < 1 ) numSteps = 1;
		}

		numRisers = numSteps;
		// An open top adds one riser that climbs onto the floor above.
		if( HasRiserAtTop() ) {
			numRisers++;
		}
			
		// Kept so the height can be re-fitted later if the wall checks lower it.
		float oldPrefHeight = preferredHeight;
		preferredHeight = GetConstrainedHeight( len, preferredHeight, numRisers );

		// Handle Snapping to walls
		List<WallSide> wallSides = new List<WallSide>();
		// Collects only the walls at the top edge.
		IsTopSnappedToWall( wallSides );
		for( int i = 0; i < wallSides.Count; i++ ) {
			WallSide wallSide = wallSides[i];
			Wall wall = wallSide.wall;
			ArchRoom nextRoom = wallSide.neighRoom;
			float globalFloorHeight = floorHeight;

			if( nextRoom != null ) {
				// If the room beyond the wall has a floor above this one, the wall is no taller
				// than that floor, and the stair would reach past it, the stair is lowered to end
				// at that floor and the opening checks for this wall are skipped.
				float height = nextRoom.floorHeightOffset - globalFloorHeight;
				if( height > globalFloorHeight+0.001f && wall.internalHeight <= height+0.001f && height < baseHeight + preferredHeight ) {
					preferredHeight = height - baseHeight;
					continue;
				}
			}

			// Don't go through any openings
			float start, end, stairBase, stairTop, diff;
			int sideIndex;

			// The stair's span along the wall is its centre's distance along the wall plus or
			// minus half its width.
			start = wall.wallVecs[0].ArcDist(transform.position)-dims.z/2;
			end = start+dims.z;
			stairBase = baseHeight+globalFloorHeight;
			// The tread below the top step is what must stay under an opening's top.
			stairTop = stairBase + preferredHeight - stepHeight;
			sideIndex = wallSide.GetSideIndex();

			for( int j = 0; j < wall.openings.Count; j++ ) {
				Opening opening = wall.openings[j];
				float openingOffset = opening.GetHeightOffset();
				float openingTopArchHeight = opening.GetTotalTopArchHeight( sideIndex );

				// Opening and stair spans overlap, and the stair is below the opening top
				// including its arch.
				if( start < opening.endDist && end > opening.startDist && stairTop < openingOffset+opening.top+openingTopArchHeight ) {
					diff = openingOffset+opening.bottom;
					// The stair is lowered so it ends at the opening's bottom, provided that
					// bottom is above the floor and below the stair's current top.
					if( diff > globalFloorHeight+0.001f && diff < stairBase+preferredHeight ) {
						preferredHeight = diff - stairBase;
					}
				}
			}
		}

		// Don't produce height smaller than can fit on step sizes
		if( preferredHeight < oldPrefHeight ) {
			// After lowering, stepHeight and the returned total are recomputed so they match the
			// new height.
			preferredHeight = GetConstrainedHeight( len, preferredHeight, numRisers );
		}

		return preferredHeight;
	}

	float UpdateHeight( float preferredHeight ) {
		ObjectInfo objInfo = GetObjectInfo();
		Vector3 dims = objInfo.dimensions;
		// A negative result is clamped to zero before it becomes the ObjectInfo's height.
		float newHeight = Mathf.Max( GetDestinationHeight(preferredHeight), 0 );

		dims.y = newHeight;
		objInfo.dimensions = dims;

		return newHeight;
	}

	public float GetStoreyHeight() {
		Storey storey = GetStorey();
		// Without a storey, a default of 2.4 is used.
		if( storey == null ) return 2.4f;
		return storey.GetNextStoreyElevation() - storey.GetElevation();
	}

	/// <summary>
	/// The ObjectInfo's local y position, which is the stair's floor offset within its storey.
	/// </summary>
	public float floorHeight {
		get { return GetObjectInfo().transform.localPosition.y; }
	}

	float trueBaseHeight {
		get { return baseHeight + floorHeight; }
	}

	/// <summary>
	/// The snap shape's endpoints take priority; otherwise they come from the ObjectInfo's curve.
	/// </summary>
	Vector3 startPt {
		get { 
			ObjectInfo objInfo = GetObjectInfo();
			if( objInfo.snapShape != null ) return objInfo.snapShape.startPt;
			Vector3 a,b;
			objInfo.GetLocalEndpoints( objInfo.GetCurve(), out a, out b );
			return a;
		}
	}
	Vector3 endPt {
		get { 
			ObjectInfo objInfo = GetObjectInfo();
			if( objInfo.snapShape != null ) return objInfo.snapShape.endPt;
			Vector3 a,b;
			objInfo.GetLocalEndpoints( objInfo.GetCurve(), out a, out b );
			return b;
		}
	}

	public float radius {
		get { return curve.radius; }
	}

	public bool arcClockwise {
		get { return curve.arcClockwise; }
	}

	/// <summary>
	/// Boxed and UnderSides support have side stringers; CreateRisers leaves out the riser end caps
	/// when they are present.
	/// </summary>
	public bool hasSideSupport {
		get { return supportType == StairSupport.Boxed || supportType == StairSupport.UnderSides; }
	}

	/// <summary>
	/// A smooth underside with side support covers the riser backs and adds a ceiling under
	/// landings.
	/// </summary>
	public bool isSmoothAndCovered { 
		get { return underType == UnderStairs.Smooth && hasSideSupport; }
	}

	/// <summary>
	/// Style changes alter only geometry, not heights, so only a geometry update is queued.
	/// </summary>
	public StairSupport supportType {
		get { return _supportType; }
		set { 
			_supportType = value;
			RequestGeometryUpdate(); 
		}
	}

	public UnderStairs underType {
		get { return _underType; }
		set { 
			_underType = value;
			RequestGeometryUpdate(); 
		}
	}

	public bool hasRisers {
		get { return _hasRisers; }
		set { 
			_hasRisers = value;
			RequestGeometryUpdate(); 
		}
	}

	/// <summary>
	/// Top-face UVs come straight from the point position through Utils.To2D, so the texture tiles
	/// in plan across adjoining faces.
	/// </summary>
	Vector2 TopPointToUV( Vector3 pt ) {
		return Utils.To2D( pt );
	}

	private void GenerateTopUVs( Vector3[] verts, Vector2[] uvs ) {
		for( int i = 0; i < verts.Length; i++ ) uvs[i] = TopPointToUV( verts[i] );
	}
	private void GenerateTopUVs( List<Vector3> verts, List<Vector2> uvs ) {
		uvs.Clear();
		for( int i = 0; i < verts.Count; i++ ) uvs.Add( TopPointToUV( verts[i] ) );
	}

	private void GenerateSideUVs( Vector3[] verts, Vector2[] uvs, Vector3 norm ) {
		// u is the distance along the horizontal direction Cross(norm, up), and v is the height.
		// For example, with norm = forward that direction is (-1,0,0), so u = -x.
		Vector3 right = Vector3.Cross( norm, Vector3.up );
		for( int i = 0; i < verts.Length; i++ ) uvs[i] = new Vector2( Vector3.Dot( verts[i], right ), verts[i].y );
	}
	private void GenerateSideUVs( List<Vector3> verts, List<Vector2> uvs, Vector3 norm ) {
		Vector3 right = Vector3.Cross( norm, Vector3.up );
		uvs.Clear();
		for( int i = 0; i < verts.Count; i++ ) uvs.Add( new Vector2( Vector3.Dot( verts[i], right ), verts[i].y ) );
	}

	/// <summary>
	/// Builds every tread as a slab: top, underside, front and back edges, and open side edges when
	/// the stair is not boxed. Each tread is bounded by the two long edges of the curve outline
	/// between ratios i/n and (i+1)/n.
	/// </summary>
	void CreateSteps( Vector3 min, Vector3 max, ref bool[] flushToWall ) {
		List<Vector3> verts = new List<Vector3>();
		List<Vector3> norms = new List<Vector3>();
		List<Vector2> uvs = new List<Vector2>();
		List<int> tris = new List<int>();
		int i;
		List<Vector3> polyVerts = new List<Vector3>();
		List<Vector2> polyUVs = new List<Vector2>();
		List<Vector3> outline3d = new List<Vector3>();
		List<Vector3> outline3dOpp = new List<Vector3>();

		// Adjust top/bottom lines based on support type
		if( supportType == StairSupport.Boxed ) {
			// Boxed treads are narrowed by half the stringer thickness on each side so they sit
			// inside the stringers.
			min.z += supportThickness / 2;
			max.z -= supportThickness / 2;
		} else {
			// Open sides overhang, except where that side is flush against a wall (indices 0 and
			// 2).
			if( !flushToWall[0] ) min.z -= stepSideOverhang;
			if( !flushToWall[2] ) max.z += stepSideOverhang;
		}
			
		BatchGetPtData _bData = curve.PrepareBatchGetPt();

		for( i = 0; i < numSteps; i++ ) {
			// a and b are the tread's fractions along the curve; for example, with 4 steps tread 1
			// covers 0.25 to 0.5.
			float a = (float)i / (float)numSteps;
			float b = (float)(i+1) / (float)numSteps;
			// Tread i tops out at (i+1) × stepHeight above the bottom; for example, with
			// stepHeight 0.2 and stepThickness 0.03, tread 0 spans 0.17 to 0.2.
			float stairBase = min.y + (i+1) * stepHeight;
			float stairTop = stairBase - stepThickness;

			// Stepper overhangs in direction perpendicular to stair tangent
			Vector3 dir = -curve.GetDirection( curve.GetPtAtRatio(_bData,a), false, SubdivisionType.Smooth );
			// dir is the reversed curve direction at the tread start, so the overhang sticks out
			// toward the lower end.
			Vector3 overhang = stepFrontOverhang * dir;

			// Top surface
			outline3dOpp.Clear();
			// The far-edge outline followed by the near-edge outline forms a closed loop around
			// the tread.
			curve.GetOutline( outline3dOpp, IncludeEnds.Both, max.z, 0, a, b, stairBase );
			outline3d.Clear();
			curve.GetOutline( outline3d, IncludeEnds.Both, min.z, 1, a, b, stairBase );
			polyVerts.Clear();
			polyVerts.AddRange( outline3dOpp );
			polyVerts.AddRange( outline3d );

			if( stepFrontOverhang > 0 ) {
				// Two extra points, pushed out by the overhang from the loop's first and last
				// points, close the front lip.
				Vector3 newPt = polyVerts[polyVerts.Count-1] + overhang;
				polyVerts.Add( newPt );
				newPt = polyVerts[0] + overhang;
				polyVerts.Add( newPt );
			}
			GenerateTopUVs( polyVerts, polyUVs );
			Utils.AddPolygon( verts, norms, uvs, tris, polyVerts.ToArray(), Vector3.up, polyUVs.ToArray(), false, false );

			// Bottom surface
			for( int j = 0; j < polyVerts.Count; j++ ) {
				// The underside reuses the same outline and UVs, lowered by stepThickness and
				// facing down.
				polyVerts[j] = new Vector3( polyVerts[j].x, stairTop, polyVerts[j].z );
			}
			Utils.AddPolygon( verts, norms, uvs, tris, polyVerts.ToArray(), Vector3.down, polyUVs.ToArray(), true, false );

			// Front edge and back edge
			polyVerts.Clear();
			// The front edge quad is moved out by the overhang so it meets the lip; the back edge
			// is not.
			Vector3 newPt2 = outline3dOpp[0];
            polyVerts.Add( new Vector3( newPt2.x, stairTop, newPt2.z ) );
			polyVerts.Add( newPt2 );
			newPt2 = outline3d[outline3d.Count-1];
			polyVerts.Add( newPt2 );
			polyVerts.Add( new Vector3( newPt2.x, stairTop, newPt2.z ) );
			if( stepFrontOverhang > 0 ) for( int j = 0; j < polyVerts.Count; j++ ) polyVerts[j] += overhang;

			GenerateTopUVs( polyVerts, polyUVs );
			Utils.AddConvexPolygon( verts, norms, uvs, tris, polyVerts.ToArray(), dir, polyUVs.ToArray(), false, false );

			polyVerts.Clear();
			newPt2 = outline3dOpp[outline3dOpp.Count-1];
            polyVerts.Add( new Vector3( newPt2.x, stairTop, newPt2.z ) );
			polyVerts.Add( newPt2 );
			newPt2 = outline3d[0];
			polyVerts.Add( newPt2 );
			polyVerts.Add( new Vector3( newPt2.x, stairTop, newPt2.z ) );

			GenerateTopUVs( polyVerts, polyUVs );
			Utils.AddConvexPolygon( verts, norms, uvs, tris, polyVerts.ToArray(), -dir, polyUVs.ToArray(), true, false );

			// Side edge
			if( supportType != StairSupport.Boxed ) {
				// Side faces run segment by segment along the near edge; the last pass closes the
				// overhang lip and is skipped when there is no overhang.
				for( int j = 1; j <= outline3d.Count; j++ ) {
					polyVerts.Clear();
					newPt2 = outline3d[j-1];
					polyVerts.Add( newPt2 );
					polyVerts.Add( new Vector3( newPt2.x, stairTop, newPt2.z ) );
					if( j == outline3d.Count ) {
						if( stepFrontOverhang == 0 ) break;
						newPt2 += overhang;
					} else {
						newPt2 = outline3d[j];
					}
					polyVerts.Add( new Vector3( newPt2.x, stairTop, newPt2.z ) );
					polyVerts.Add( newPt2 );

					GenerateTopUVs( polyVerts, polyUVs );
					Utils.AddConvexPolygon( verts, norms, uvs, tris, polyVerts.ToArray(), Vector3.back, polyUVs.ToArray(), false, false );
				}
				
				// The far edge is walked backwards so its faces wind the same way as the near-edge
				// ones.
				for( int j = outline3dOpp.Count-1; j >= 0; j-- ) {
					polyVerts.Clear();
					newPt2 = outline3dOpp[j];
					polyVerts.Add( new Vector3( newPt2.x, stairTop, newPt2.z ) );
					polyVerts.Add( newPt2 );
					if( j == 0 ) {
						if( stepFrontOverhang == 0 ) break;
						newPt2 += overhang;
					} else {
						newPt2 = outline3dOpp[j-1];
					}
					polyVerts.Add( newPt2 );
					polyVerts.Add( new Vector3( newPt2.x, stairTop, newPt2.z ) );

					GenerateTopUVs( polyVerts, polyUVs );
					Utils.AddConvexPolygon( verts, norms, uvs, tris, polyVerts.ToArray(), Vector3.forward, polyUVs.ToArray(), false, false );
				}
			}
		}
		MeshFilter meshFilter = stepObj.GetComponent<MeshFilter>();
		Mesh mesh = meshFilter.sharedMesh;
		// The shared mesh is cleared before new arrays are assigned, so old triangle indices never
		// point past a shorter vertex array.
		mesh.Clear();
		mesh.vertices = verts.ToArray();
		mesh.normals = norms.ToArray();
		mesh.uv = uvs.ToArray();
		mesh.triangles = tris.ToArray();
		mesh.RecalculateBounds();
	}

	/// <summary>
	/// Builds a landing slab by walking each side of the snap shape. Stretches between sockets get
	/// edge faces, and each socket span gets a face across it. All points go into one outline, used
	/// for the top and bottom faces.
	/// </summary>
	void CreateLandingTop( Vector3 min, Vector3 max, ref bool[] flushToWall ) {
		List<Vector3> verts = new List<Vector3>();
		List<Vector3> norms = new List<Vector3>();
		List<Vector2> uvs = new List<Vector2>();
		List<int> tris = new List<int>();
		Vector3 pos, pos2, norm;
		int i, j, k;
		Vector3[] newVerts = new Vector3[4];
		Vector3[] newNorms = new Vector3[4];
		Vector2[] newUvs = new Vector2[4];
		List<Vector3> outline = new List<Vector3>();
		List<Vector2> outlineUVs = new List<Vector2>();
		List<Vector3> insetOutline = new List<Vector3>();
		List<Vector3> norms3d = new List<Vector3>();
		float a = 0, b = 1;
		// A landing has one step, so its top is one stepHeight above the bottom and its underside
		// stepThickness lower.
		float stairBase = min.y + stepHeight;
		float stairTop2 = stairBase - stepThickness;
		// Boxed landings get no edge overhang.
		float overhang = supportType == StairSupport.Boxed ? 0 : stepFrontOverhang;
		SnapShape snapShape = GetSnapShape();

		for( i = 0; i < snapShape.regions.Count; i++ ) {
			SnapRegion curRegion = snapShape.regions[i];
			SnapSide curSide = curRegion as SnapSide;
			if( curSide == null ) continue;

			// This local curve is the side region's curve and hides the stair's own curve field
			// for the rest of the loop.
			Curve curve = curRegion.GetLocalCurve().curve;
			BatchGetPtData _bData = curve.PrepareBatchGetPt();
			SnapSocket curSocket = null;
			// basePt is the start of the current stretch; basePt2 becomes its end, either the next
			// socket's start or the side's end.
			Vector3 basePt = curSide.localStartPt, basePt2 = basePt;

			// The extra pass (j == count) closes the last stretch up to the end of the side.
			for( j = 0; j <= curSide.sockets.Count; j++ ) {
				SnapSocket otherSocket = null;
				bool reducedToPost = false;

				if( j < curSide.sockets.Count ) {
					// basePt, basePt2 = start of this section; other pt = end of last socket
					curSocket = curSide.sockets[j];
					if( curSocket == null ) continue;
					basePt2 = curSocket.newLocalStartPt;
					Stairs otherStairs = null;
					if( curSocket != null ) {
						otherStairs = curSocket.GetConnectedStairs( out otherSocket );
						// When the joined stair is not boxed and is attached by its top, the gap
						// is widened by stepSideOverhang at both ends so the tread overhang fits;
						// the edge around it shrinks to a post.
						if( otherStairs != null && otherStairs.supportType != StairSupport.Boxed && otherSocket.IsAtTop() ) reducedToPost = true;
					}
					if( reducedToPost ) {
						float startDist = curve.ArcDist( _bData, basePt2 ) - stepSideOverhang;
						basePt2 = curve.GetPtAtDist( _bData, startDist );
					}
				} else {
					basePt2 = curSide.localEndPt;
				}

				// Skipped when the stretch has no length, for example when two sockets touch.
				if( !Utils.AlmostEqualXZ( basePt, basePt2 ) ) {  // this socket's start can be equal to last socket's end
					a = curve.ArcRatio( _bData, basePt );
					b = curve.ArcRatio( _bData, basePt2 );

					insetOutline.Clear();
					// The edge outline is inset by the overhang and then raised to the top height.
					curve.GetOutline( insetOutline, IncludeEnds.Both, overhang, 0, a, b, 0, float.MaxValue, 64f, 5, _bData );
					norms3d.Clear();
					// Normals point outward, opposite to the curve normal.
					for( k = 0; k < insetOutline.Count; k++ ) norms3d.Add( -curve.GetNormal(insetOutline[k],true) );

					outline.Add( Utils.SetY( insetOutline[0], stairBase ) );
					for( k = 1; k < insetOutline.Count; k++ ) {
						outline.Add( Utils.SetY( insetOutline[k], stairBase) );
						// Only non-boxed landings get visible edge faces; boxed ones are hidden by
						// the support.
						if( supportType != StairSupport.Boxed ) {
						newVerts[0] = Utils.SetY( insetOutline[k-1], stairBase );
						newVerts[1] = Utils.SetY( insetOutline[k-1], stairTop2 );
						newVerts[2] = Utils.SetY( insetOutline[k], stairTop2 );
						newVerts[3] = Utils.SetY( insetOutline[k], stairBase );
						newNorms[0] = norms3d[k-1];
						newNorms[1] = norms3d[k-1];
						newNorms[2] = norms3d[k];
						newNorms[3] = norms3d[k];
						GenerateTopUVs( newVerts, newUvs );
						Utils.AddConvexPolygon( verts, norms, uvs, tris, newVerts, Vector3.zero, newNorms, newUvs, false, false );
						}
					}
				}

				// After the last stretch there is no socket span left to close.
				if( j >= curSide.sockets.Count ) break;

				basePt = curSocket.newLocalEndPt;
				if( reducedToPost ) {
					// Mirrors the start widening at the socket's end.
					float endDist = curve.ArcDist( _bData, basePt ) + stepSideOverhang;
					basePt = curve.GetPtAtDist( _bData, endDist );
				}

				if( !Utils.AlmostEqualXZ( basePt, basePt2 ) ) {  // this socket's end can be equal to next socket's start
					// The socket span starts where the previous stretch's ratio ended.
					a = b;
					b = curve.ArcRatio( _bData, basePt );

					norm = -curve.GetNormal( curve.GetPtAtRatio(_bData,(a+b)/2), true ); 
					pos = Utils.SetY( basePt2, stairBase );
					pos2 = Utils.SetY(basePt, stairBase );
					// A stair joined by its top meets the landing under the lip, so the face
					// across the socket moves out by the front overhang.
					if( otherSocket != null && otherSocket.IsAtTop() ) {
						pos += stepFrontOverhang * norm;
						pos2 += stepFrontOverhang * norm;
					}
					outline.Add( pos );
					outline.Add( pos2 );
					newVerts[0] = pos;
					newVerts[1] = Utils.SetY( pos, stairTop2 );
					newVerts[2] = Utils.SetY( pos2, stairTop2 );
					newVerts[3] = pos2;
					GenerateTopUVs( newVerts, newUvs );
					Utils.AddConvexPolygon( verts, norms, uvs, tris, newVerts, norm, newUvs, false, false );
					// With a post, two short faces join the widened gap back to the original
					// socket points.
					if( reducedToPost ) {
						newVerts[0] = Utils.SetY( basePt2, stairBase );
						newVerts[1] = Utils.SetY( basePt2, stairTop2 );
						newVerts[2] = Utils.SetY( pos, stairTop2 );
						newVerts[3] = pos;
						GenerateTopUVs( newVerts, newUvs );
						Utils.AddConvexPolygon( verts, norms, uvs, tris, newVerts, Utils.CounterClock90(norm), newUvs, false, false );
						newVerts[0] = Utils.SetY( pos2, stairTop2 );
						newVerts[1] = pos2;
						newVerts[2] = Utils.SetY( basePt, stairBase );
						newVerts[3] = Utils.SetY( basePt, stairTop2 );
						GenerateTopUVs( newVerts, newUvs );
						Utils.AddConvexPolygon( verts, norms, uvs, tris, newVerts, Utils.Clock90(norm), newUvs, true, false );
					}
				}
			}
		}

		GenerateTopUVs( outline, outlineUVs );
		// Top and bottom are the same outline. The bottom copy is lowered to the underside height
		// and passed with the opposite flag.
		Utils.AddPolygon( verts, norms, uvs, tris, outline.ToArray(), Vector3.up, outlineUVs.ToArray(), false, false );
		for( j = 0; j < outline.Count; j++ ) outline[j] = Utils.SetY( outline[j], stairTop2 );
		Utils.AddPolygon( verts, norms, uvs, tris, outline.ToArray(), Vector3.up, outlineUVs.ToArray(), true, false );

		MeshFilter meshFilter = stepObj.GetComponent<MeshFilter>();
		Mesh mesh = meshFilter.sharedMesh;
		mesh.Clear();
		mesh.vertices = verts.ToArray();
		mesh.normals = norms.ToArray();
		mesh.uv = uvs.ToArray();
		mesh.triangles = tris.ToArray();
		mesh.RecalculateBounds();
	}

	void CreateRisers( Vector3 min, Vector3 max ) {		
		MeshFilter meshFilter = riserObj.GetComponent<MeshFilter>();
		Mesh mesh = meshFilter.sharedMesh;
		// Cleared first, so a landing or a stair without risers is left with an empty riser mesh.
		mesh.Clear();

		if( type == StairType.Landing ) return;
		if( !hasRisers ) return; // Hide whole object

		List<Vector3> verts = new List<Vector3>();
		List<Vector3> norms = new List<Vector3>();
		List<Vector2> uvs = new List<Vector2>();
		List<int> tris = new List<int>();

		// The count of risers drawn starts at numRisers and may gain a top riser when the top
		// socket's junction lists a side socket first.
		bool addRiserAtTop = HasRiserAtTop();
		int i, j;
		int numEndRisers = numRisers;

		if( !addRiserAtTop && type != StairType.Landing ) {
			SnapSocket topSocket = GetTopSocket();
			if( topSocket != null && topSocket.IsConnected() && topSocket.junction.sockets[0].snapSide != null ) {
				addRiserAtTop = true;
				numEndRisers++;
			}
		}

		List<Vector3> outline3dOpp = new List<Vector3>();
		List<Vector3> outline3d = new List<Vector3>();
		List<Vector3> outline = new List<Vector3>();
		List<Vector2> outline2d = new List<Vector2>();

		BatchGetPtData _bData = curve.PrepareBatchGetPt();

		for( i = 0; i < numEndRisers; i++ ) {
			// Riser i stands at the front of tread i, at ratio i/numSteps.
			float a = (float)i / (float)numSteps;
			float stairBase = min.y + i * stepHeight;
			float stairTop = stairBase+stepHeight-stepThickness;					

			// Each riser except one that starts at the floor begins stepThickness lower, tucked
			// under the tread below. For example, with stepHeight 0.2 and thickness 0.03, riser 1
			// spans 0.17 to 0.37.
			if( i > 0 || stairBase > stepThickness ) stairBase -= stepThickness;
			// The extra top riser from HasRiserAtTop is raised by stepThickness so it reaches the
			// level above.
			if( i >= numSteps && numEndRisers == numRisers ) stairTop += stepThickness;

			// pt and pt2 are the two ends of the riser across the width.
			Vector3 pt = curve.GetPtAtRatio( _bData, a, min.z );
			Vector3 pt2 = curve.GetPtAtRatio( _bData, a, max.z );
			pt.y = stairTop;
			pt2.y = stairTop;
			Vector3 dir = curve.GetDirection( curve.GetPtAtRatio(_bData,a), false, SubdivisionType.Smooth );

			outline3dOpp.Clear();
			outline3dOpp.Add( new Vector3( pt2.x, stairBase, pt2.z ) );
			outline3dOpp.Add( pt2 );
			outline3dOpp.Add( pt );
			outline3dOpp.Add( new Vector3( pt.x, stairBase, pt.z ) );

			outline3d.Clear();
			outline3d.AddRange( outline3dOpp );

			// The last riser is set back 0.001 so its face does not overlap the geometry it meets
			// at the top.
			if( i == numEndRisers-1 && addRiserAtTop ) for( j = 0; j < outline3d.Count; j++ ) outline3dOpp[j] -= 0.001f * dir;
			GenerateSideUVs( outline3dOpp, outline2d, dir );
			Utils.AddConvexPolygon( verts, norms, uvs, tris, outline3dOpp.ToArray(), -dir, outline2d.ToArray(), false, false );

			// The back face is left out when a smooth covered underside hides it.
			if( !isSmoothAndCovered ) {
				for( j = 0; j < outline3d.Count; j++ ) outline3d[j] += riserThickness * dir;
				GenerateSideUVs( outline3d, outline2d, dir );
				Utils.AddConvexPolygon( verts, norms, uvs, tris, outline3d.ToArray(), dir, outline2d.ToArray(), true, false );
			}

			// End caps are drawn only when no side stringer covers the riser ends.
			if( !hasSideSupport ) {
				outline.Clear();
				outline.Add( outline3dOpp[2] );
				outline.Add( outline3d[2] );
				outline.Add( outline3d[3] );
				outline.Add( outline3dOpp[3] );
				GenerateSideUVs( outline, outline2d, dir );
				Utils.AddConvexPolygon( verts, norms, uvs, tris, outline.ToArray(), Utils.Clock90(dir), outline2d.ToArray(), false, false );

				outline.Clear();
				outline.Add( outline3dOpp[0] );
				outline.Add( outline3d[0] );
				outline.Add( outline3d[1] );
				outline.Add( outline3dOpp[1] );
				GenerateSideUVs( outline, outline2d, dir );
				Utils.AddConvexPolygon( verts, norms, uvs, tris, outline.ToArray(), Utils.CounterClock90(dir), outline2d.ToArray(), false, false );
			}

			// Closes the bottom of the riser.
			outline.Clear();
			outline.Add( outline3dOpp[3] );
			outline.Add( outline3d[3] );
			outline.Add( outline3d[0] );
			outline.Add( outline3dOpp[0] );

			GenerateSideUVs( outline, outline2d, dir );
			Utils.AddConvexPolygon( verts, norms, uvs, tris, outline.ToArray(), Vector3.down, outline2d.ToArray(), false, false );
		}
		// Every riser is written to the mesh at once after the loop.
		mesh.vertices = verts.ToArray();
		mesh.normals = norms.ToArray();
		mesh.uv = uvs.ToArray();
		mesh.triangles = tris.ToArray();
		mesh.RecalculateBounds();
	}

	void CreateSupport( Vector3 min, Vector3 max ) {
		MeshFilter meshFilter = supportObj.GetComponent<MeshFilter>();
		Mesh mesh = meshFilter.sharedMesh;
		mesh.Clear();

		// Open stairs have no support, so the cleared mesh stays empty.
		if( supportType == StairSupport.Open ) return;

		List<Vector3> verts = new List<Vector3>();
		List<Vector3> norms = new List<Vector3>();
		List<Vector2> uvs = new List<Vector2>();
		List<int> tris = new List<int>();

		float y;
		int i, p, k;
		// j is the fixed index passed to every GetOutline call in this method.
		int j = 2;
		List<Vector3> outline = new List<Vector3>();
		List<Vector3> innerOutline = new List<Vector3>();
		List<Vector3> sideOutline = new List<Vector3>();
		// outlineRight shares its list with sideOutline unless the underside is smooth. Then it
		// gets its own list along the far edge, so the underside panel spans the full width
		// instead of one stringer's thickness.
		List<Vector3> outlineRight = sideOutline;
		List<Vector2> outline2d = new List<Vector2>();
		List<Vector3> edgePts = new List<Vector3>();
		List<Vector3> sideEdgePts = new List<Vector3>();
		List<Vector3> outlineRightSmooth = null;
		List<Vector3> edgeNorms = new List<Vector3>();
		Vector3 dims = GetDimensions();
		float topHeightOffset = 0;
		float bottomHeightOffset = 0;
		float length = curve.ArcLength(null);
		// Support heights are capped just under the next storey.
		float upperBound = GetStoreyHeight() - floorHeight - 0.001f;

		// A central support becomes one beam of supportThickness centred on z = 0; the edge loop
		// then stops after its first side.
		if( supportType == StairSupport.UnderCentral ) {
			max.z = supportThickness/2;
			min.z = -max.z;
		}

		if( underType == UnderStairs.Smooth ) {
			outlineRightSmooth = new List<Vector3>();
			outlineRight = new List<Vector3>();
		}

		for( i = 0; i < numSteps; i++ ) {
			float a = (float)i / (float)numSteps;
			float b = (float)(i+1) / (float)numSteps;
			// yBottom is the underside of tread i; for example, stepHeight 0.2 and thickness 0.03
			// give 0.57 for i = 2.
			float yBottom = min.y + (i+1) * stepHeight - stepThickness;
			float yTopInner = yBottom;

			if( underType != UnderStairs.ToFloor ) {
				// Unless the support runs to the floor, its underside sits underDrop below the
				// tread and slopes down one step. The example gives 0.47 rising from 0.27. With
				// ToFloor both stay 0.
				bottomHeightOffset = yTopInner - underDrop;
				topHeightOffset = bottomHeightOffset - stepHeight;
			}

			if( supportType == StairSupport.Boxed ) {
				// A boxed stringer rises boxedHeight above the tread and slopes up by one step.
				// The example gives 0.67 to 0.87.
				yBottom += stepThickness + boxedHeight;
				yTopInner = yBottom + stepHeight;
				// The last boxed section slopes to the step height of the stair joined at the top,
				// so the stringers meet.
				if( i == numSteps-1 ) {
					SnapSocket topSocket = GetTopSocket();
					SnapSocket topOtherSocket = null;
					Stairs topOtherStairs = null;
					if( topSocket != null && topSocket.junction != null ) {
						topOtherSocket = topSocket.junction.GetNextSocket( topSocket );
						if( topOtherSocket == topSocket ) topOtherSocket = null;
					}
					if( topOtherSocket != null ) topOtherStairs = topOtherSocket.snapShape.GetStairs();
					if( topOtherStairs != null ) {
						yTopInner = yBottom + topOtherStairs.stepHeight;
					}
				}
			}

			for( k = 0; k < 2; k++ ) {
				float edge = k == 0 ? max.z : min.z;
				float thickness = k == 0 ? -supportThickness : supportThickness;
				// The side edge is the edge moved supportThickness toward the other edge (−z from
				// max.z, +z from min.z), giving the stringer's inner face.
				float sideEdge = edge + thickness; // want inner edge inwards, outer edge outwards

				edgePts.Clear();
				sideEdgePts.Clear();
				curve.GetOutline( edgePts, IncludeEnds.Both, edge, j, a, b, 0 );
				curve.GetOutline( sideEdgePts, IncludeEnds.Both, sideEdge, j, a, b, 0 );
				if( underType == UnderStairs.Smooth && k == 0 ) {
					outlineRightSmooth.Clear();
					curve.GetOutline( outlineRightSmooth, IncludeEnds.Both, min.z, j, a, b, 0 );
				}

				// Save the normals along the edge
				edgeNorms.Clear();
				// Outward normals along the edge, taken opposite to the curve normal.
				for( p = 0; p < edgePts.Count; p++ ) edgeNorms.Add( -curve.GetNormal(edgePts[p],true) );

				float pRatio, pos, tRatio;
				// The side edge's start and end ratios let each point's height be interpolated
				// along the slope.
				float topStart = curve.OutlineRatio( sideEdgePts[0], a );
				float topEnd = curve.OutlineRatio( sideEdgePts[edgePts.Count-1], b );
				int iMax = edgePts.Count;
				int iMax2 = iMax;

				innerOutline.Clear();
				sideOutline.Clear();
				outlineRight.Clear();
				// The top line runs forward and the bottom line backward into the same list,
				// closing the loop. Index Count/2-1 is the top end point and Count/2 the bottom
				// end point.
				for( p = 0; p < edgePts.Count; p++ ) {
					pRatio = (float)p / (float)(edgePts.Count-1);
					pos = Mathf.Lerp( a, b, pRatio );
					tRatio = curve.OutlineRatio( sideEdgePts[p], pos );
					tRatio = Mathf.InverseLerp( topStart, topEnd, tRatio );
					y = Mathf.Lerp( yBottom, yTopInner, tRatio );
					// Heights are capped under the next storey and, below, clamped at zero.
					if( y > upperBound ) y = upperBound;
					innerOutline.Add( Utils.SetY(edgePts[p],y) );
					sideOutline.Add( Utils.SetY(sideEdgePts[p],y) );
					if( underType == UnderStairs.Smooth && k == 0 ) outlineRight.Add( Utils.SetY(outlineRightSmooth[p],y) );
				}

				for( p = edgePts.Count-1; p >= 0; p-- ) {
					pRatio = (float)p / (float)(edgePts.Count-1);
					pos = Mathf.Lerp( a, b, pRatio );
					tRatio = curve.OutlineRatio( sideEdgePts[p], pos );
					tRatio = Mathf.InverseLerp( topStart, topEnd, tRatio );
					y = Mathf.Lerp( topHeightOffset, bottomHeightOffset, tRatio );
					if( y < 0 ) y = 0;
					innerOutline.Add( Utils.SetY(edgePts[p],y) );
					sideOutline.Add( Utils.SetY(sideEdgePts[p],y) );
					if( underType == UnderStairs.Smooth && k == 0 ) outlineRight.Add( Utils.SetY(outlineRightSmooth[p],y) );
				}

				int curVertCount = verts.Count;
				Vector3 curPt;
				Vector3 normal;
				float vBase;
				// On curves, u is scaled by how the edge's arc length compares with the centre
				// line. For example, radius 2 with sideEdge 0.5 anticlockwise gives (2 − 0.5) / 2
				// = 0.75, so a 4-unit run maps to 3.
				float ratioPerMetre = radius - sideEdge;
				if( arcClockwise ) {
					ratioPerMetre = radius + sideEdge;
				}
				ratioPerMetre = IsCurved() ? ratioPerMetre / radius : 1.0f;
				for( p = 0; p < edgePts.Count; p++ ) {
					pRatio = (float)p / (float)(edgePts.Count-1);
					pos = Mathf.Lerp( a, b, pRatio );
					tRatio = curve.OutlineRatio( sideEdgePts[p], pos );
					tRatio = Mathf.InverseLerp( topStart, topEnd, tRatio );
					y = Mathf.Lerp( topHeightOffset, bottomHeightOffset, tRatio );
					if( y < 0 ) y = 0;
					curPt = Utils.SetY( edgePts[p], y );
					normal = k == 0 ? edgeNorms[p] : -edgeNorms[p];
					// Each edge point gives a bottom vertex then a top vertex, building a strip
					// along the stringer face.
					vBase = length * pos * ratioPerMetre;
					verts.Add( curPt );
					norms.Add( normal );
					uvs.Add ( new Vector2( vBase, y ) );

					y = Mathf.Lerp( yBottom, yTopInner, tRatio );
					if( y > upperBound ) y = upperBound;
					curPt.y = y;
					verts.Add( curPt );
					norms.Add( normal );
					uvs.Add ( new Vector2( vBase, y ) );
				}

				int nextVertCount = verts.Count;
				int newVertCount = ( nextVertCount - curVertCount );

				// The strip's winding is flipped for the second edge so both faces point outward.
				Utils.AddTriangleStrip( tris, curVertCount, newVertCount, k == 0 );

				// The inner face duplicates the strip at the side edge with reversed normals; p /
				// 2 maps each vertex pair back to its edge point.
				for( p = 0; p < newVertCount; p++ ) {
					int curVert = curVertCount + p;
					verts.Add( Utils.SetY(sideEdgePts[p/2], verts[curVert].y) );
					norms.Add( -norms[curVert] );
					uvs.Add( uvs[curVert] );
				}
				Utils.AddTriangleStrip( tris, nextVertCount, verts.Count-nextVertCount, k != 0 );

				// Boxed stringers get a top cap between the outer and inner faces.
				if( supportType == StairSupport.Boxed ) {
					for( p = 0; p < iMax-1; p++ ) {
						outline.Clear();
						outline.Add( sideOutline[p] );
						outline.Add( sideOutline[p+1] );
						outline.Add( innerOutline[p+1] );
						outline.Add( innerOutline[p] );
						GenerateTopUVs( outline, outline2d );
						Utils.AddConvexPolygon( verts, norms, uvs, tris, outline.ToArray(), Vector3.up, outline2d.ToArray(), k == 0, false );
					}
				}

				if( underType != UnderStairs.ToFloor ) {
					if( underType != UnderStairs.Smooth || k == 0 ) {
						// v is stretched by hypotenuse/height so the texture keeps its scale along
						// the slope; for example, dims.x 3 and dims.y 2.4 give 3.842 / 2.4 ≈ 1.6.
						float ratioYtoHypo = Mathf.Sqrt( dims.x*dims.x + dims.y*dims.y ) / dims.y;
						for( p = 1; p < iMax2; p++ ) {
							// Walks back through the bottom half of the loop, pairing neighbouring
							// underside points with the matching points on the other line.
							int lower = innerOutline.Count-1-p;
							int upper = lower+1;
							outline.Clear();
							outline.Add( outlineRight[lower] );
							outline.Add( outlineRight[upper] );
							outline.Add( innerOutline[upper] );
							outline.Add( innerOutline[lower] );

							outline2d.Clear();
							float left, left2, leftHypo, left2Hypo;
							left = left2 = -dims.z;
							leftHypo = left2Hypo = 0;
							// Cornered or modified curves vary in width, so u is the measured
							// width at each end of the panel.
							if( curve.modifier != CurveModifier.None ) {
								left = -(innerOutline[lower] - outlineRight[lower]).magnitude;
								left2 = -(innerOutline[upper] - outlineRight[upper]).magnitude;
							}

							// Clockwise curves rotate the quad's point order and UVs by one so the
							// panel faces down.
							if( arcClockwise ) {
								leftHypo = -left2;
								left2Hypo = -left;

								 left = left2 = 0;
							}
							outline2d.Add( new Vector2(left, outline[0].y*ratioYtoHypo) );
							outline2d.Add( new Vector2(left2, outline[1].y*ratioYtoHypo) );
							outline2d.Add( new Vector2(leftHypo, outline[2].y*ratioYtoHypo) );
							outline2d.Add( new Vector2(left2Hypo, outline[3].y*ratioYtoHypo) );

							if( arcClockwise ) {
								outline.RemoveAt(0);
								outline.Add( outlineRight[lower] );

								Vector2 temp = outline2d[0];
								outline2d.RemoveAt(0);
								outline2d.Add( temp );
							}

							bool needOpenPoly = false;
							if( underType == UnderStairs.Smooth && !hasRisers ) needOpenPoly = true;

							Utils.AddConvexPolygon( verts, norms, uvs, tris, outline.ToArray(), Vector3.down, outline2d.ToArray(), k == 0, needOpenPoly );
						}
					}
				}

				// The start of a boxed stringer gets a closing block unless another non-landing
				// stair continues below.
				if( supportType == StairSupport.Boxed && i == 0 ) {
					SnapSocket bottomSocket = GetBottomSocket();
					Stairs bottomOtherStairs = null;
					if( bottomSocket != null && bottomSocket.junction != null ) {
						SnapSocket bottomOtherSocket = bottomSocket.junction.GetNextSocket( bottomSocket );
						if( bottomOtherSocket != null && bottomOtherSocket != bottomSocket ) bottomOtherStairs = bottomOtherSocket.snapShape.GetStairs();
					}
					// The block is four faces pushed supportThickness along the edge direction:
					// front, inner, outer and top.
					if( bottomOtherStairs == null || bottomOtherStairs.type == StairType.Landing ) {
						Vector3 perp = Utils.CounterClock90( edgeNorms[0] );
						Vector3 norm = supportThickness * perp;
						Vector3 outerNorm = k == 0 ? edgeNorms[0] : -edgeNorms[0];

						outline.Clear();
						outline.Add( sideOutline[sideOutline.Count-1]+norm );
						outline.Add( sideOutline[0]+norm );
						outline.Add( innerOutline[0]+norm );
						outline.Add( innerOutline[innerOutline.Count-1]+norm );
						GenerateSideUVs( outline, outline2d, perp );
						Utils.AddConvexPolygon( verts, norms, uvs, tris, outline.ToArray(), perp, outline2d.ToArray(), k == 0, false );

						outline.Clear();
						outline.Add( innerOutline[0] );
						outline.Add( innerOutline[innerOutline.Count-1] );
						outline.Add( innerOutline[innerOutline.Count-1]+norm );
						outline.Add( innerOutline[0]+norm );
						GenerateSideUVs( outline, outline2d, outerNorm );
						Utils.AddConvexPolygon( verts, norms, uvs, tris, outline.ToArray(), outerNorm, outline2d.ToArray(), k == 0, false );

						outline.Clear();
						outline.Add( sideOutline[sideOutline.Count-1] );
						outline.Add( sideOutline[0] );
						outline.Add( sideOutline[0]+norm );
						outline.Add( sideOutline[sideOutline.Count-1]+norm );
						GenerateSideUVs( outline, outline2d, outerNorm );
						Utils.AddConvexPolygon( verts, norms, uvs, tris, outline.ToArray(), -outerNorm, outline2d.ToArray(), k == 0, false );

						outline.Clear();
						outline.Add( sideOutline[0] );
						outline.Add( innerOutline[0] );
						outline.Add( innerOutline[0]+norm );
						outline.Add( sideOutline[0]+norm );
						GenerateSideUVs( outline, outline2d, outerNorm );
						Utils.AddConvexPolygon( verts, norms, uvs, tris, outline.ToArray(), Vector3.up, outline2d.ToArray(), k == 0, false );
					}
				} else if( supportType != StairSupport.Boxed && !hasRisers ) {
					// Without risers, the open start of a non-boxed support is closed with one
					// face.
					outline.Clear();
					outline.Add( sideOutline[sideOutline.Count-1] );
					outline.Add( sideOutline[0] );
					outline.Add( innerOutline[0] );
					outline.Add( innerOutline[innerOutline.Count-1] );
					Vector3 perp = Utils.CounterClock90( edgeNorms[0] );
					GenerateTopUVs( outline, outline2d );
					Utils.AddConvexPolygon( verts, norms, uvs, tris, outline.ToArray(), perp, outline2d.ToArray(), k == 0, false );
				}

				// The last step closes the stringer's upper end using the middle pair of loop
				// points.
				if( i == numSteps-1 ) {
					outline.Clear();
					outline.Add( sideOutline[sideOutline.Count/2-1] );
					outline.Add( sideOutline[sideOutline.Count/2] );
					outline.Add( innerOutline[innerOutline.Count/2] );
					outline.Add( innerOutline[innerOutline.Count/2-1] );
					Vector3 perp = Utils.Clock90( edgeNorms[edgePts.Count-1] );
					GenerateTopUVs( outline, outline2d );
					Utils.AddConvexPolygon( verts, norms, uvs, tris, outline.ToArray(), perp, outline2d.ToArray(), k == 0, false );
				}

				if( supportType == StairSupport.UnderCentral ) break;  // K loop using incremental sides - no need for other side too
			}
		}

	    mesh.vertices = verts.ToArray();
		mesh.normals = norms.ToArray();
		mesh.uv = uvs.ToArray();
		mesh.triangles = tris.ToArray();
		mesh.RecalculateBounds();
	}

	/// <summary>
	/// Builds the skirt around a landing along each side stretch between sockets, with end faces
	/// and beams under sockets where a flight joins. A smooth covered landing also gets a flat
	/// ceiling.
	/// </summary>
	void CreateLandingSupport( Vector3 min, Vector3 max ) {
		MeshFilter meshFilter = supportObj.GetComponent<MeshFilter>();
		Mesh mesh = meshFilter.sharedMesh;
		mesh.Clear();

		// Only boxed and under-side supports get a landing skirt.
		if( supportType == StairSupport.Open || supportType == StairSupport.UnderCentral ) return;

		List<Vector3> verts = new List<Vector3>();
		List<Vector3> norms = new List<Vector3>();
		List<Vector2> uvs = new List<Vector2>();
		List<int> tris = new List<int>();
		Vector3 norm;
		int i, j, k;
		Vector3[] newVerts = new Vector3[4];
		Vector3[] newNorms = new Vector3[4];
		Vector2[] newUvs = new Vector2[4];
		List<Vector3> outline = new List<Vector3>();
		List<Vector3> norms3d = new List<Vector3>();
		List<Vector3> outline2 = new List<Vector3>();

		float upperBound = GetStoreyHeight() - floorHeight - 0.001f;
		if( supportType == StairSupport.UnderCentral ) {
			max.z = supportThickness/2;
			min.z = -max.z;
		}
		float a = 0, b = 1;
		float stairTop = 0;
		// stairBase starts at the landing's underside. Despite its name, stairTop is the skirt's
		// lower edge: the floor (0) for ToFloor, otherwise underDrop plus one stepHeight below the
		// underside.
		float stairBase = min.y + stepHeight - stepThickness;
		float stairTop2 = stairBase;

		if( underType != UnderStairs.ToFloor ) stairTop = stairTop2 - underDrop - stepHeight;
		// Boxed skirts rise boxedHeight above the landing surface.
		if( supportType == StairSupport.Boxed ) stairBase += stepThickness + boxedHeight;

		if( stairTop < 0 ) stairTop = 0;
		if( stairBase > upperBound ) stairBase = upperBound;
		if( stairTop2 > upperBound ) stairTop2 = upperBound;

		List<int> snapSides = new List<int>();
		// Sides snapped to walls use the unraised height so the skirt does not stand above the
		// landing there.
		IsTopSnappedToWall( null, snapSides );

		SnapShape snapShape = GetSnapShape();

		for( i = 0; i < snapShape.regions.Count; i++ ) {
			SnapRegion curRegion = snapShape.regions[i];
			Curve curve = curRegion.GetLocalCurve().curve;
			BatchGetPtData _bData = curve.PrepareBatchGetPt();
			SnapSocket curSocket = null;
			float length = curve.ArcLength( _bData );
			// The other calls clear their list first; this one does not, so each region's outline
			// is added to one perimeter for the smooth ceiling.
			curve.GetOutline( outline2, IncludeEnds.Start, 0, 0, 0, 1, 0, float.MaxValue, 64f, 5, _bData );

			SnapSide curSide = curRegion as SnapSide;
			if( curSide != null ) {
				Vector3 basePt = curSide.localStartPt, basePt2 = basePt;

				for( j = 0; j <= curSide.sockets.Count; j++ ) {
					if( j < curSide.sockets.Count ) {
						// basePt, basePt2 = start of this section; other pt = end of last socket
						curSocket = curSide.sockets[j];
						if( curSocket == null ) continue;
						basePt2 = curSocket.newLocalStartPt;
						// Each stretch runs supportThickness into the socket span, so the skirt
						// wraps around the corner of the gap.
						float startDist = curve.ArcDist( _bData, basePt2 ) + supportThickness;
						basePt2 = curve.GetPtAtDist( _bData, startDist );
					} else {
						basePt2 = curSide.localEndPt;
					}

					if( !Utils.AlmostEqualXZ( basePt, basePt2 ) ) {  // this socket's start can be equal to last socket's end
						float upperHeight = stairBase;
						// whichSide is compared with the wall-snapped side indices from
						// IsTopSnappedToWall.
						if( snapSides.Contains((int)curRegion.whichSide) ) upperHeight = stairTop2;

						a = curve.ArcRatio( _bData, basePt );
						b = curve.ArcRatio( _bData, basePt2 );

						outline.Clear();
						curve.GetOutline( outline, IncludeEnds.Both, 0, 0, a, b, 0, float.MaxValue, 64f, 5, _bData );

						norms3d.Clear();
						for( k = 0; k < outline.Count; k++ ) norms3d.Add( -curve.GetNormal(outline[k],true) );

						for( k = 1; k < outline.Count; k++ ) {   // Top section
							newVerts[0] = Utils.SetY( outline[k-1], upperHeight );
							newVerts[1] = Utils.SetY( outline[k-1], stairTop );
							newVerts[2] = Utils.SetY( outline[k], stairTop );
							newVerts[3] = Utils.SetY( outline[k], upperHeight );
							newNorms[0] = norms3d[k-1];
							newNorms[1] = norms3d[k-1];
							newNorms[2] = norms3d[k];
							newNorms[3] = norms3d[k];
							
							// Straight landings use side UVs; curved ones use distance along the
							// arc for u so the texture follows the curve.
							if( !IsCurved() ) {
								GenerateSideUVs( newVerts, newUvs, newNorms[0] );
							} else {
								float t = Mathf.LerpUnclamped( a, b, (float)(k-1)/(float)(outline.Count-1) );
								float dist = length * t;
								newUvs[0] = new Vector2(dist, upperHeight );
								newUvs[1] = new Vector2(dist, stairTop );

								t = Mathf.LerpUnclamped( a, b, (float)k/(float)(outline.Count-1) );
								dist = length * t;
								newUvs[2] = new Vector2(dist, stairTop );
								newUvs[3] = new Vector2(dist, upperHeight );
							}
							Utils.AddConvexPolygon( verts, norms, uvs, tris, newVerts, Vector3.zero, newNorms, newUvs, false, false );
							// The inner face is the outer quad pushed inward by supportThickness
							// with normals reversed.
							newVerts[0] -= supportThickness * newNorms[0];
							newVerts[1] -= supportThickness * newNorms[1];
							newVerts[2] -= supportThickness * newNorms[2];
							newVerts[3] -= supportThickness * newNorms[3];
							newNorms[0] = -newNorms[0];
							newNorms[1] = -newNorms[1];
							newNorms[2] = -newNorms[2];
							newNorms[3] = -newNorms[3];
							Utils.AddConvexPolygon( verts, norms, uvs, tris, newVerts, Vector3.zero, newNorms, newUvs, true, false );

							// k starts at 1, so every segment gets a top cap (boxed only) and an
							// underside (when not ToFloor).
							if( k > 0 ) {   // top and bottom planes
								newVerts[1] = Utils.SetY( outline[k-1], upperHeight );
								newVerts[2] = Utils.SetY( outline[k], upperHeight );
								GenerateTopUVs(newVerts, newUvs );
								if( supportType == StairSupport.Boxed ) {
									Utils.AddConvexPolygon( verts, norms, uvs, tris, newVerts, Vector3.up, newUvs, false, false );
								}
								if( underType != UnderStairs.ToFloor ) {
									newVerts[0].y = stairTop;
									newVerts[1].y = stairTop;
									newVerts[2].y = stairTop;
									newVerts[3].y = stairTop;
									Utils.AddConvexPolygon( verts, norms, uvs, tris, newVerts, Vector3.down, newUvs, true, false );
								}
							}
						}
						// Ends of stretches next to a socket get a closing face; the first
						// stretch's start is left open.
						if( j > 0 ) {   // Close it off
							newVerts[0] = Utils.SetY( outline[0], stairTop );
							newVerts[1] = Utils.SetY( outline[0], upperHeight );
							newVerts[2] = newVerts[1] - supportThickness * norms3d[0];
							newVerts[3] = newVerts[0] - supportThickness * norms3d[0];
							norm = Utils.CounterClock90( norms3d[0] );
							GenerateTopUVs( newVerts, newUvs );
							Utils.AddConvexPolygon( verts, norms, uvs, tris, newVerts, norm, newUvs, false, false );
						}

						if( j < curSide.sockets.Count ) {
							k = outline.Count - 1;
							newVerts[0] = Utils.SetY( outline[k], upperHeight );
							newVerts[1] = Utils.SetY( outline[k], stairTop );
							newVerts[2] = newVerts[1] - supportThickness * norms3d[k];
							newVerts[3] = newVerts[0] - supportThickness * norms3d[k];
							norm = Utils.Clock90( norms3d[k] );
							GenerateTopUVs( newVerts, newUvs );
							Utils.AddConvexPolygon( verts, norms, uvs, tris, newVerts, norm, newUvs, false, false );
						}
					}

					// Support under next section
					if( j < curSide.sockets.Count ) {
						basePt = curSocket.newLocalEndPt;
						// The next stretch starts supportThickness before the socket's end,
						// matching the start offset.
						float endDist = curve.ArcDist(_bData, basePt) - supportThickness;
						basePt = curve.GetPtAtDist( _bData, endDist );
						SnapSocket s2;
						Stairs otherStairs = curSocket.GetConnectedStairs( out s2 );
						// A beam is drawn under the socket only when the landing has side support,
						// the joined flight is not a landing, at least one of them stops above the
						// floor, and the flight does not cover the join with its own smooth
						// underside at its top.
						if( hasSideSupport && otherStairs != null && otherStairs.type != StairType.Landing && 
							( underType != UnderStairs.ToFloor || otherStairs.underType != UnderStairs.ToFloor ) 
							&& (!s2.IsAtTop() || !otherStairs.isSmoothAndCovered) ) {
							newVerts[0] = Utils.SetY( basePt2, stairTop );
							newVerts[1] = Utils.SetY(basePt, stairTop);
							newVerts[2] = Utils.SetY( basePt, stairTop2 );
							newVerts[3] = Utils.SetY( basePt2, stairTop2 );
							// The beam faces along the joined socket's normal, brought into local
							// space and reversed.
							norm = -GetObjectInfo().transform.InverseTransformVector( s2.normal );

							GenerateSideUVs( newVerts, newUvs, norm );
							Utils.AddConvexPolygon( verts, norms, uvs, tris, newVerts, norm, newUvs, false, false );

							newVerts[0] -= supportThickness * norm;
							newVerts[1] -= supportThickness * norm;
							newVerts[2] -= supportThickness * norm;
							newVerts[3] -= supportThickness * norm;
							Utils.AddConvexPolygon( verts, norms, uvs, tris, newVerts, -norm, newUvs, true, false );

							if( underType != UnderStairs.ToFloor ) {
								newVerts[2] = Utils.SetY(basePt, stairTop );
								newVerts[3] = Utils.SetY(basePt2, stairTop);
								GenerateTopUVs( newVerts, newUvs );
								Utils.AddConvexPolygon( verts, norms, uvs, tris, newVerts, norm, newUvs, false, false );
							}
						}
					}
				}
			}
		}

		// The ceiling is the whole perimeter at the skirt's lower edge, facing down.
		if( isSmoothAndCovered ) {
			List<Vector2> newOutlineUVs = new List<Vector2>();
			for( j = 0; j < outline2.Count; j++ ) outline2[j] = Utils.SetY( outline2[j], stairTop );
			GenerateTopUVs( outline2, newOutlineUVs );
			Utils.AddPolygon( verts, norms, uvs, tris, outline2.ToArray(), Vector3.down, newOutlineUVs.ToArray(), true, false );
		}

	    mesh.vertices = verts.ToArray();
		mesh.normals = norms.ToArray();
		mesh.uv = uvs.ToArray();
		mesh.triangles = tris.ToArray();
		mesh.RecalculateBounds();
	}

	/// <summary>
	/// Builds a coarse collider: for each layer a riser face, a tread face and sloped side strips,
	/// then one face closing the top end. toFloor runs the sides down to the floor.
	/// </summary>
	void CreateColliderMesh( Vector3 min, Vector3 max, bool toFloor = false ) {
		MeshCollider collider = GetCollider();
		if( collider == null ) return;

		List<Vector3> verts = new List<Vector3>();
		List<int> tris = new List<int>();
		List<Vector3> fourPts = new List<Vector3>();
		Vector3[] newVerts = new Vector3[4];
		Vector3 pos;
		Vector3 dims = GetDimensions();
		float y, stairBase, stairTop;
		float stairBottom2 = 0;
		float stairTop2 = 0;
		float t;
		int i, j;

		List<Vector3> par = new List<Vector3>();
		List<Vector3> par2 = new List<Vector3>();
		Vector3[] quad = new Vector3[4];

		// Capped just under the next storey's height.
		float upperBound = GetStoreyHeight() - 0.001f;

		// The loop runs for whichever of the step and riser counts is larger, so an extra top
		// riser gets its own pass.
		int maxStairLayer = numSteps;
		if( numRisers > maxStairLayer ) maxStairLayer = numRisers;

		for( i = 0; i < maxStairLayer; i++ ) { // just midpoints
			float a = (float)i / (float)(numSteps);
			float b = (float)(i+1) / (float)(numSteps);
			stairBase = min.y + (i+1) * stepHeight;
			stairTop = stairBase;
			par2.Clear();
			// Outlines use a coarse sampling because the collider only needs the overall shape.
			curve.GetOutline( par2, IncludeEnds.Both, max.z, 0, a, b, stairBase, stairTop, 16f, 1 );
			par.Clear();
			curve.GetOutline( par, IncludeEnds.Both, min.z, 1, a, b, stairBase, stairTop, 16f, 1 );
			// quad holds the tread's corners: its last near-edge point, the far-edge ends, and its
			// first near-edge point.
			quad[0] = par[par.Count-1];
			quad[1] = par2[0];
			quad[2] = par2[par2.Count-1];
			quad[3] = par[0];

			if( underType != UnderStairs.ToFloor && !toFloor ) {
				// When the underside does not run to the floor, it runs from underDrop below the
				// tread down one more step, clamped at 0. Landings use a flat underside.
				stairTop2 = stairTop - stepThickness - underDrop;
				stairBottom2 = stairTop2 - stepHeight;
				if( stairBottom2 < 0 ) stairBottom2 = 0;
				// With ToFloor or toFloor, both underside values stay 0.
				if( type == StairType.Landing ) stairTop2 = stairBottom2;
			}
			// Boxed stairs raise the collider's side edges by boxedHeight, like the visible
			// stringers.
			if( supportType == StairSupport.Boxed ) {
				stairBase += boxedHeight;
				if( type == StairType.Landing ) stairTop = stairBase;
				else stairTop = stairBase + stepHeight;
			}
			if( stairBase > upperBound ) stairBase = upperBound;
			if( stairTop > upperBound ) stairTop = upperBound;

			if( i < numRisers ) {   // Make use of the pre-created quad from first step
				newVerts[0] = quad[1];
				newVerts[1] = quad[0];
				// Each riser face drops one stepHeight from the tread's front corners.
				newVerts[2] = new Vector3( quad[0].x, quad[0].y - stepHeight, quad[0].z );
				newVerts[3] = new Vector3( quad[1].x, quad[1].y - stepHeight, quad[1].z );
				Utils.AddConvexPolygon( verts, null, null, tris, newVerts, Vector3.zero, (Vector2[])null, false, true );
			}

			if( i < numSteps ) {
				// Big side panel
				fourPts.Clear();
				fourPts.AddRange( par2 );
				fourPts.AddRange( par );
				Utils.AddPolygon( verts, null, null, tris, fourPts.ToArray(), Vector3.zero, null, false, true );

				// Bottom
				for( j = 1; j < par.Count; j++ ) {
					// The side strips interpolate the lower line from stairTop2 to stairBottom2
					// and the upper line from stairTop to stairBase along the edge.
					t = (float)(j-1) / (par.Count-1);
					pos = par[j-1];
					y = Mathf.Lerp( stairTop2, stairBottom2, t );
					newVerts[0] = new Vector3( pos.x, y, pos.z );

					y = Mathf.Lerp( stairTop, stairBase, t );
					newVerts[1] = new Vector3( pos.x, y, pos.z );

					t = (float)j / (par.Count-1);
					pos = par[j];
					y = Mathf.Lerp( stairTop, stairBase, t );
					newVerts[2] = new Vector3( pos.x, y, pos.z );

					y = Mathf.Lerp( stairTop2, stairBottom2, t );
					newVerts[3] = new Vector3( pos.x, y, pos.z );
					Utils.AddConvexPolygon( verts, null, null, tris, newVerts, Vector3.zero, (Vector2[])null, false, true );
				}

				// Top
				for( j = 1; j < par2.Count; j++ ) {
					// The far edge runs the other way, so the interpolation is reversed to match.
					t = (float)(j-1) / (par2.Count-1);
					pos = par2[j-1];
					y = Mathf.Lerp( stairBottom2, stairTop2, t );
					newVerts[0] = new Vector3( pos.x, y, pos.z );

					y = Mathf.Lerp( stairBase, stairTop, t );
					newVerts[1] = new Vector3( pos.x, y, pos.z );

					t = (float)j / (par2.Count-1);
					pos = par2[j];
					y = Mathf.Lerp( stairBase, stairTop, t );
					newVerts[2] = new Vector3( pos.x, y, pos.z );

					y = Mathf.Lerp( stairBottom2, stairTop2, t );
					newVerts[3] = new Vector3( pos.x, y, pos.z );
					Utils.AddConvexPolygon( verts, null, null, tris, newVerts, Vector3.zero, (Vector2[])null, false, true );
				}
			}
		}

		// The closing face at the top end spans the full width, from the top down to underDrop
		// below it, or to the floor.
		stairBase = min.y + numRisers * stepHeight;

		stairBottom2 = toFloor ? 0 : stairBase - underDrop;
		pos = curve.GetPtAtRatio( 1, -dims.z/2 );
		pos.y = stairBottom2;
		newVerts[0] = pos;
		newVerts[1] = pos;
		newVerts[1].y = stairBase;
		pos = curve.GetPtAtRatio( 1, dims.z/2 );
		pos.y = stairBase;
		newVerts[2] = pos;
		newVerts[3] = newVerts[2];
		newVerts[3].y = stairBottom2;
		Utils.AddConvexPolygon( verts, null, null, tris, newVerts, Vector3.zero, (Vector2[])null, false, false );

		ObjectInfo objInfo = GetObjectInfo();
		// The object is switched on for the update and returned to its earlier state afterwards.
		bool showGObj = objInfo.gameObject.activeSelf;
		objInfo.gameObject.SetActive(true);

		// ReadIFC uses NaNs for undefined values, but these will turn into 'MeshColliders only support convex meshes' warnings later on if convex=true
		// Let's set NaNs to zero to avoid these warnings
		for (int nanCheck = 0; nanCheck < verts.Count; nanCheck++) {
			verts[nanCheck] = Utils.Vector3NaNValueSetToZero(verts[nanCheck]);
		}

		// The mesh is rewritten only while the stair is active in the scene.
		if( collider.sharedMesh != null && gameObject.activeInHierarchy ) {
			Mesh mesh = collider.sharedMesh;
			mesh.Clear();
			mesh.vertices = verts.ToArray();
			mesh.triangles = tris.ToArray();
			mesh.RecalculateBounds();
			// Setting sharedMesh to null and back, then toggling enabled, makes Unity rebuild the
			// collider from the changed mesh.
			collider.sharedMesh = null;
			collider.sharedMesh = mesh;

			collider.enabled = false;
			collider.enabled = true;
		}
		objInfo.gameObject.SetActive(showGObj);
	}

	// Outline of the hole in the next storey's floor above the part of the stairs that rises through it
	public Vector3[] GetCeilingHole(float y = 0) {
		// Returns the part of the stair's outline that needs a hole in the floor above, or null
		// when no hole is needed. It also records the hole's start and end ratios.
		List<Vector3> par = new List<Vector3>();
		List<Vector3> par2 = new List<Vector3>();
		Storey storey = GetStorey();

		float sFloorHeight = floorHeight;
		float sClearance = GetStoreyHeight() - sFloorHeight;

		// No hole is cut when the gap between the group's highest point and the next floor is
		// larger than noStairHoleHeight.
		if( storey == null || sClearance - overallHeight > ReadIFC.self.noStairHoleHeight + 0.001f ) {
			return null;
		}

		// The height at which a hole starts, measured from the bottom of this flight.
		float floorMaxLocalHeight = storey.GetMinStairHeightToCutHole() - sFloorHeight - baseHeight;
		sClearance -= baseHeight;
		// The small addition means a clearance equal to the top step's height still counts as
		// reaching it.
		sClearance += 0.001f;  // If clearance matches step at top, I do want there to be a hole

		// hStep counts whole steps below the hole and cStep the steps that fit under the next
		// floor. For example, stepHeight 0.2, a hole height of 1.0 and a clearance of 2.401 give
		// hStep 4 and cStep 12.
		int hStep = Mathf.FloorToInt(floorMaxLocalHeight / stepHeight - 0.001f);
		int cStep = Mathf.FloorToInt(sClearance / stepHeight);
		hStep = Mathf.Clamp( hStep, 0, numSteps );
		cStep = Mathf.Clamp( cStep, 0, numSteps );

		// If the hole would start at or after its end, there is nothing to cut.
		if( hStep >= cStep ) return null;

		// Winders always cut a hole over their whole length.
		if( IsWinder() ) {
			hStep = 0;
			cStep = numSteps;
		}

		visibleStepCountOnHole = cStep - hStep;

		float hDist = holeStartRatio = (float)hStep / (float)numSteps;
		float cDist = holeEndRatio = (float)cStep / (float)numSteps;

		Vector3 dims = GetDimensions();
		// The outline is the near edge followed by the far edge between the two ratios, at height
		// y.
		curve.GetOutline( par, IncludeEnds.Both, -dims.z/2, 0, hDist, cDist, y, float.MaxValue, 32f );
		curve.GetOutline( par2, IncludeEnds.Both, dims.z/2, 1, hDist, cDist, y, float.MaxValue, 32f );

		List<Vector3> outlineCurve = new List<Vector3>();
		outlineCurve.AddRange(par2);
		outlineCurve.AddRange(par);
		return outlineCurve.ToArray();
	}

	// Return a floor hold at the bottom of the staircase
	public Vector3[] GetFloorHole( float y = 0 ) {
		// Returns the stair's footprint as one loop, from the two edge outlines filled by
		// UpStairsBuilder.
		Vector3 dims = GetObjectInfo().dimensions;
		Vector3 min = new Vector3( -dims.x/2, 0, -dims.z/2 );
		Vector3 max = new Vector3( dims.x/2, dims.y, dims.z/2 );
		
		List<Vector3> outlineLeft = new List<Vector3>();
		List<Vector3> outlineRight = new List<Vector3>();

		Walkthrough2D.UpStairsBuilder.FillOutline( outlineLeft, min.z, this, 0 );
		Walkthrough2D.UpStairsBuilder.FillOutline( outlineRight, max.z, this, 0 );

		List<Vector3> outlineCurve = new List<Vector3>();
		// Reversing, appending and reversing again gives the right edge backwards followed by the
		// left edge forwards.
		outlineCurve.AddRange(outlineLeft);
		outlineCurve.Reverse();
		outlineCurve.AddRange(outlineRight);
		outlineCurve.Reverse();
		return outlineCurve.ToArray();
	}

	public Vector3[] GetTopViewPolygon( float y = 0 ) {
		Vector3 dims = GetObjectInfo().dimensions;
		Vector3 min = new Vector3( -dims.x/2, 0, -dims.z/2 );
		Vector3 max = new Vector3( dims.x/2, dims.y, dims.z/2 );
		
		List<Vector3> outlineLeft = new List<Vector3>();
		List<Vector3> outlineRight = new List<Vector3>();

		// Same footprint as GetFloorHole but in the opposite order: the left edge backwards, then
		// the right edge forwards.
		Walkthrough2D.UpStairsBuilder.FillOutline( outlineLeft, min.z, this, 0 );
		Walkthrough2D.UpStairsBuilder.FillOutline( outlineRight, max.z, this, 0 );

		List<Vector3> outlineCurve = new List<Vector3>();
		outlineCurve.AddRange(outlineLeft);
		outlineCurve.Reverse();
		outlineCurve.AddRange(outlineRight);
		return outlineCurve.ToArray();
	}

	public void RequestUpdateHeights() {
		// The flag check and Contains together keep each stair in the queue at most once.
		if( !needHeights ) {
			needHeights = true;
			if( !needHeightsList.Contains(this) ) needHeightsList.Add( this );
		}
	}

	public static void ApplyAllHeightUpdates() {
		// The first pass, run backwards so removal is safe, refreshes each queued snap shape and
		// drops stairs with no snap shape.
		for( int i = needHeightsList.Count-1; i >= 0; i-- ) {
			if( needHeightsList[i] != null ) {
				if( needHeightsList[i].GetSnapShape() != null ) {
					needHeightsList[i].GetSnapShape().UpdateSnapShape();
				} else {
					needHeightsList.RemoveAt(i);
				}
			}
		}
		// Each call removes every queued stair it reaches, starting with the one at the head, so
		// connected groups are handled once. Destroyed entries compare equal to null and are
		// removed.
		while( needHeightsList.Count > 0 ) {
			if( needHeightsList[0] != null ) {
				needHeightsList[0].UpdateConnectedStairHeights();
			} else {
				needHeightsList.RemoveAt(0);
			}
		}
	}

	public void OnMoved( bool updateHeights = true ) {
		if( updateHeights ) RequestUpdateHeights();

		// Without a storey there are no rooms to refresh.
		Storey storey = GetStorey();
		if( storey == null ) return;
		CameraController.self.InformFor2DRefresh( GetRootObject() );

		// see if any rooms in this level or next level have a lower minimum height
		float height = storey.GetMinStairHeightToCutHole();
		// The hole threshold is made relative to the stair's floor offset.
		ObjectInfo objInfo = GetObjectInfo();
		if( objInfo != null ) height -= objInfo.transform.localPosition.y;

		Vector3 dims = GetDimensions();
		// A stair too short to need a hole leaves the rooms alone, and affectedRooms is kept.
		if( dims.y <= height ) return;

		int i;
		// Rooms touched last time are refreshed before the list is rebuilt, so rooms the stair has
		// left are redrawn.
		for( i = 0; i < affectedRooms.Count; i++ ) {
			if( affectedRooms[i] == null ) continue;
			// update geometry next frame
			affectedRooms[i].RequestGeometryUpdate( true );
		}
		affectedRooms.Clear();

		// Don't rely on on/off collider
		BatchGetPtData _bData = curve.PrepareBatchGetPt();
		// The four corners of the footprint at both ends of the curve, converted to world space,
		// give the bounding box.
		Vector3[] sPts = new Vector3[4];
		sPts[0] = curve.GetPtAtRatio( _bData, 0, -dims.z/2 );
		sPts[1] = curve.GetPtAtRatio( _bData, 0, dims.z/2 );
		sPts[2] = curve.GetPtAtRatio( _bData, 1, dims.z/2 );
		sPts[3] = curve.GetPtAtRatio( _bData, 1, -dims.z/2 );
		Vector2 sMin, sMax;
		Utils.InitMinMax( out sMin, out sMax );
		for( i = 0; i < 4; i++ ) {
			sPts[i] = transform.TransformPoint(sPts[i]);
			Utils.StretchBBox( ref sMin, ref sMax, Utils.To2D(sPts[i]) );
		}

		// Find the rooms that contain points along the curve and see if we pass through geometry
		ArchRoom room = null, room2 = null;
		// A room is affected when its bounding box overlaps the footprint's and it contains any of
		// the four corners.
		while( (room = storey.ForEachInteriorRoom(room)) != null ) {
			if( room.firstSide == null ) continue;
			if( !Utils.BBoxesOverlap(sMin,sMax,room.outlineMin,room.outlineMax)) continue;
			if( room.IsPointInRoom(sPts[0]) || room.IsPointInRoom(sPts[1]) || room.IsPointInRoom(sPts[2]) || room.IsPointInRoom(sPts[3]) ) {
				room.RequestGeometryUpdate( true ); // update geometry next frame
				affectedRooms.Add( room );
			}
		}

		// The storey above is checked the same way, and those rooms also get a 2D refresh.
		Storey storey2 = storey.nextAbove;
		if( storey2 != null ) {
			room2 = null;
			while( (room2 = storey2.ForEachInteriorRoom(room2)) != null ) {
				if( room2.firstSide == null ) continue;
				if( !Utils.BBoxesOverlap(sMin,sMax,room2.outlineMin,room2.outlineMax)) continue;
				if( room2.IsPointInRoom(sPts[0]) || room2.IsPointInRoom(sPts[1]) || room2.IsPointInRoom(sPts[2]) || room2.IsPointInRoom(sPts[3])) {					
					room2.RequestGeometryUpdate( true ); // update geometry next frame
					affectedRooms.Add( room2 );
					CameraController.self.InformFor2DRefresh( room2.gameObject );
				}
			}
		}
	}

	public void RequestGeometryUpdate() {
		GetObjectInfo().RequestGeometryUpdate();
	}

	public void ApplyGeometryUpdate() {
		ObjectInfo objInfo = GetObjectInfo();
		if( objInfo == null ) return;
		// The NeedGeometry flag is cleared before building, so a request made during the build
		// stays set for the next update.
		if( !objInfo.HasBit(ObjectFlags.NeedGeometry) ) return;
		objInfo.ClearBit( ObjectFlags.NeedGeometry );

		// Some initial checks before we go digging in
		bool[] flushWithWall;
		SnapShape snapShape = objInfo.snapShape;
		// The snap shape is refreshed first so its socket points and wall-flush sides match the
		// current state.
		if( snapShape != null ) {
			snapShape.UpdateSnapShape();
			flushWithWall = snapShape.GetSidesSnappedToWalls( true );
		} else {
			flushWithWall = new bool[] { false, false, false, false };
		}

		Vector3 min, max;
		// Every builder works in the ObjectInfo's local box, from min to max.
		objInfo.GetLocalBBox( out min, out max );

		// Landings build a slab and skirt; other stairs build treads, risers and stringers. Both
		// build the collider.
		if( type == StairType.Landing ) {
			CreateLandingTop( min, max, ref flushWithWall );
			CreateLandingSupport( min, max );
		} else {
			CreateSteps( min, max, ref flushWithWall );
			CreateRisers( min, max );
			CreateSupport( min, max );
		}
		CreateColliderMesh( min, max );

		// Redraws an existing highlight so it matches the new geometry.
		if( !CameraController.self.is2DMode ) {
			GameObject root = objInfo.gameObject;
			if(	CameraController.sceneHighlighter != null && CameraController.sceneHighlighter.IsObjectHighlighted(root) ) {
				CameraController.sceneHighlighter.UpdateHighlight(root, true);
			}
		}
		// Passing false refreshes rooms without queueing heights again, which would cause another
		// rebuild.
		OnMoved( false );
	}

	/// <summary>
	/// The previous value moves to prevSelectedStairs only when there was one.
	/// </summary>
	public void OnSelect() {
		if( lastSelectedStairs != null ) prevSelectedStairs = lastSelectedStairs;
		lastSelectedStairs = this;
	}

	public bool HasPreviouslySelected() {
		return lastSelectedStairs != null || prevSelectedStairs != null;
	}

	/// <summary>
	/// NewObject copies sizes and style; Snapping copies only the width; AlreadySnapped copies
	/// nothing.
	/// </summary>
	public enum InheritanceType { NewObject, Snapping, AlreadySnapped };

	public void InheritPropertiesFrom( Stairs from, InheritanceType inheritanceType, SnapJunction junction = null, SnapSocket toSocket = null ) {
		// Returns at once, so SendPropertiesToConnectedObjects only passes on materials.
		if( inheritanceType == InheritanceType.AlreadySnapped ) return;

		bool sizeUpdate = true;

		ObjectInfo myObjInfo = GetObjectInfo();
		ObjectInfo theirObjInfo = from.GetObjectInfo();
		// Widths are compared along z, or along x when the socket joins the front or back.
		float length = myObjInfo.dimensions.z;
		float length2 = theirObjInfo.dimensions.z;

		bool swapXZ = false;
		if( junction != null ) {
			if( toSocket == null ) toSocket = junction.FindSocket( GetSnapShape() );
			SnapSocket fromSocket = junction.FindSocket( from.GetSnapShape() );
			if( toSocket != null && toSocket.IsFrontOrBack() ) {
				swapXZ = true;
				length = myObjInfo.dimensions.x;
			}
			if( fromSocket != null && fromSocket.IsFrontOrBack() ) {
				length2 = theirObjInfo.dimensions.x;
			}
		}

		// prevent landings overly huge
		if( type == StairType.Landing || from.type == StairType.Landing ) {
			// Swap around so that we are comparing sameish width dims
			float myDim = length;
			// myDim ends up as the landing's measure, or the larger of the two when both are
			// landings.
			float thatDim = length2;
			if( type != StairType.Landing ) Utils.Swap( ref myDim, ref thatDim );
			else if( from.type == StairType.Landing ) {
				if( thatDim > myDim ) Utils.Swap( ref myDim, ref thatDim );
			} 
			// A landing at least 0.55 wider than the other stair keeps its size; for example,
			// widths 2.0 and 1.0 give 2.0 ≥ 1.55, so there is no resize.
			if( myDim >= thatDim + 0.55f ) {
				sizeUpdate = false;
			}
		}

		if( sizeUpdate ) {
			Vector3 dims = myObjInfo.dimensions;
			float halfWidth;
			if( swapXZ ) {
				halfWidth = dims.x / 2;
				dims.x = length2;
			} else {
				halfWidth = dims.z/2;
				dims.z = length2;
			}

			if( IsCurved() ) {
				float temp = length2/2;
				// If the new or old half-width reaches the radius, the radius becomes half the new
				// width and the length is scaled with it. For example, radius 0.6 and a new width
				// 1.4 give radius 0.7 and a length multiplied by 0.7 / 0.6.
				if( temp >= radius-0.001f || halfWidth >= radius-0.001f ) {
					float newRadius = temp;
					if( swapXZ ) {
						dims.z *= newRadius/radius;
					} else {
						dims.x *= newRadius/radius;
					}
					SetCurvature( newRadius, arcClockwise );
				}
			}
			myObjInfo.SetSize( dims );
		}

		// Only new stairs take the full style. Snapped ones keep their own and then pass child
		// heights on.
		if( inheritanceType == InheritanceType.NewObject ) {
			CopyAllMaterialsFrom( from );
			supportType = from.supportType;
			underType = from.underType;
			hasRisers = from.hasRisers;
			riserThickness = from.riserThickness;
			stepThickness = from.stepThickness;
			supportThickness = from.supportThickness;
			stepFrontOverhang = from.stepFrontOverhang;
			stepSideOverhang = from.stepSideOverhang;
			underDrop = from.underDrop;
			boxedHeight = from.boxedHeight;
		}
		RequestUpdateHeights();
		RequestGeometryUpdate();

		if( inheritanceType != InheritanceType.NewObject ) myObjInfo.UpdateChildHeights();
	}

	public void InheritProperties( SnapJunction junction, SnapSocket toSocket ) {
		// Takes the first other stair found on the junction and stops there.
		Stairs fromSet = null;

		// Walk the list of junctions so we can obtailn the material properties from whoever is connected to us.
		for( int i = 0; i < junction.sockets.Count; i++ ) {
			SnapShape snapShape = junction.sockets[i].snapShape;
			if( snapShape != null ) {
				fromSet = snapShape.GetStairs();
				if( fromSet != null && fromSet != this ) {
					InheritPropertiesFrom( fromSet, InheritanceType.Snapping, junction, toSocket );
					break;
				}
			}
		}
	}

	public void InheritProperties() {
		// Copy properties from recently selected object if possible
		if( lastSelectedStairs != null && lastSelectedStairs != this ) {
			// The most recently selected other stair is preferred, then the one before it.
			InheritPropertiesFrom(lastSelectedStairs, InheritanceType.NewObject);
		} else if( prevSelectedStairs != null && prevSelectedStairs != this ) {
			InheritPropertiesFrom(prevSelectedStairs, InheritanceType.NewObject);
		} else {
			// Find closest object in plan that has stairs
			ObjectInfo thisObjInfo = GetObjectInfo();
			int storeyIndex = GetStorey().index;
			int minStoreyDist = int.MaxValue;
			float minDist = float.MaxValue;
			Stairs closestStairs = null;

			ObjectInfo objInfo = null;
			// Otherwise it picks the nearest stair: the smallest storey difference first, then the
			// smallest plan distance.
			while( (objInfo = CameraController.self.ForEachObject( objInfo )) != null ) {
				Stairs myStairs = objInfo.GetStairs();
				if( myStairs == null || myStairs == this ) continue;

				int storeyDist = myStairs.GetStorey().index - storeyIndex;
				if( storeyDist < 0 ) storeyDist = -storeyDist;
				Vector3 vec = objInfo.transform.position - thisObjInfo.transform.position;
				vec.y = 0;
				float dist = vec.magnitude;
				if( closestStairs == null || storeyDist < minStoreyDist || ( storeyDist == minStoreyDist && dist < minDist ) ) {
					minStoreyDist = storeyDist;
					minDist = dist;
					closestStairs = myStairs;
				}
			}

			if( closestStairs != null ) {
				InheritPropertiesFrom( closestStairs, InheritanceType.NewObject );
			}
		}
	}

	// Upstairs if type is landing, and other stairs is not
	// or if other stairs' socket is at top and this is not the landing
	private bool IsEnteringUpward( Stairs stairs, SnapSocket socket, Stairs stairs2, SnapSocket socket2 ) {
		// Used on graph edges to decide whether the neighbour starts at this stair's top.
		if( stairs.type == StairType.Landing ) {
			if( stairs2.type == StairType.Landing ) return false;
			return !socket2.IsAtTop();  // other stairs has the socket
		} 
		return socket.IsAtTop();
	}

	// Downstairs if other type is landing, and this stairs is not
	// or this stairs socket is at top and the other stairs is not the landing
	private bool IsExitingDownward( Stairs stairs, SnapSocket socket, Stairs stairs2, SnapSocket socket2 ) {
		// Used on graph edges to decide whether the neighbour ends at this stair's bottom.
		if( stairs2.type == StairType.Landing ) {
			if( stairs.type == StairType.Landing ) return false;
			return !socket.IsAtTop();
		} 
		return socket2.IsAtTop();
	}

	/// <summary>
	/// Walks the connected group once to place each stair along one path length. It then gives the
	/// stairs heights in proportion to length and sets base heights from the lowest stair up. A
	/// second pass runs if a wall at the top changes the reachable height.
	/// </summary>
	public void UpdateConnectedStairHeights() {
		// First walk all the way "down" to the end just based on length, then add heights
		// with consideration for layout and snapping there

		// trying to walk backwards to the lowest point as this will be the start point
		// for both walking "upwards", and also for the top and bottom rooms
		Stairs lowestStairs = this, highestStairs = this;
		SnapShape snapShape;
		SnapSocket socket, s2;
		float lowestDist = 0;
		// Starting at 0.001 keeps lengthRange above zero even if every length is zero.
		float highestDist = 0.001f;
		float lengthSoFar, lengthToAdd, totalLength;
		int i, j, k;

		List<StairLength> stairList = new List<StairLength>();
		stairList.Add( new StairLength( this, 0 ) );

		// The list grows during the loop, giving a breadth-first walk of the snap graph.
		for( i = 0; i < stairList.Count; i++ ) {
			Stairs cur = stairList[i].stairs;
			// Each stair reached is dequeued, so ApplyAllHeightUpdates does not process it again.
			if( cur.needHeights ) {
				cur.needHeights = false;
				needHeightsList.Remove( cur );
			}
			lengthSoFar = stairList[i].length;
			lengthToAdd = cur.GetExpectedLength();
			totalLength = lengthSoFar + lengthToAdd;
			// This tracks the lowest start and the highest end. For example: A (length 3) at 0,
			// then landing B (0.254) joined at A's top, then C (3) at B's top, gives highestDist
			// 6.254.
			if( lengthSoFar < lowestDist ) {
				lowestDist = lengthSoFar;
				lowestStairs = cur;
			}
			if( totalLength > highestDist ) {
				highestDist = totalLength;
				highestStairs = cur;
			}

			snapShape = cur.GetSnapShape();

			int _whichSide = -1, _pass = -1;  // initially tell it to start at the 'W' and 'FIRST' pass.
			while( (socket = snapShape.ForEachSocket( ref _whichSide, ref _pass )) != null ) {
				if( socket.junction != null && socket.junction.sockets != null ) {
					for( j = 0; j < socket.junction.sockets.Count; j++ ) {
						s2 = socket.junction.sockets[j];
						if( s2 == socket ) continue;
						if( s2 == null || !s2.IsValid() ) continue;
						Stairs otherStairs = s2.snapShape.GetStairs();
						if( otherStairs == null ) continue;

						// Stairs already in the list are skipped, which ends the walk on loops.
						for( k = 0; k < stairList.Count; k++ ) if( stairList[k].stairs == otherStairs ) break;
						if( k >= stairList.Count ) {
							s2.snapShape.UpdateSnapShape();
							// A neighbour joined at this stair's top starts after it; one that
							// ends at this stair's bottom starts its own length earlier.
							lengthToAdd = lengthSoFar;
							if( IsEnteringUpward( cur, socket, otherStairs, s2 ) ) lengthToAdd = totalLength;
							if( IsExitingDownward( cur, socket, otherStairs, s2 ) ) lengthToAdd -= otherStairs.GetExpectedLength();
							stairList.Add( new StairLength( otherStairs, lengthToAdd ) );
						}
					}
				}
			}
		}

		// We need to preserve a fixed storey height that isn't changing by the step, but
		// is connected to the overall height.
		float storeyHeight = GetStoreyHeight() - lowestStairs.floorHeight;
		float fullHeight;

		// It's ok to go for two passes as other requests to update heights will be caught earlier during
		// the first pass.
		List<Stairs> thisStairList = new List<Stairs>();
		// Each stair's share of the height is its length divided by lengthRange.
		float lengthRange = highestDist - lowestDist;
		for( i = 1; i <= 2; i++ ) {
			thisStairList.Add(lowestStairs);
			// The lowest stair sits on the floor, and is rebuilt only if its base actually moved.
			if( !Utils.AlmostZero( lowestStairs.baseHeight, 0.001f ) ) lowestStairs.RequestGeometryUpdate();
			lowestStairs.baseHeight = 0;
			overallHeight = 0;

			for( k = 0; k < thisStairList.Count; k++ ) {
				Stairs cur = thisStairList[k];
				float length = cur.GetExpectedLength();
				float oldHeight = cur.GetObjectInfo().dimensions.y;
				// Continuing the example with storeyHeight 2.8: A gets 3 / 6.254 × 2.8 ≈ 1.34
				// before UpdateHeight fits it to whole rises.
				float newHeight = length / lengthRange * storeyHeight;
				newHeight = cur.UpdateHeight( newHeight );
				// Tracks the group's highest point for the ceiling checks.
				if( cur.baseHeight + newHeight > overallHeight ) overallHeight = (cur.baseHeight + newHeight);
				if( !Utils.AlmostEqual( newHeight, oldHeight, 0.001f ) ) cur.RequestGeometryUpdate();
				snapShape = cur.GetSnapShape();

				int _whichSide2 = -1, _pass2 = -1;  // initially tell it to start at the 'W' and 'FIRST' pass.
				while( (socket = snapShape.ForEachSocket( ref _whichSide2, ref _pass2 )) != null ) {
					if( socket.junction != null && socket.junction.sockets != null ) {
						for( j = 0; j < socket.junction.sockets.Count; j++ ) {
							s2 = socket.junction.sockets[j];
							if( s2 == socket ) continue;
							if( s2 == null || !s2.IsValid() ) continue;
							Stairs otherStairs = s2.snapShape.GetStairs();
							if( otherStairs == null ) continue;
							if( thisStairList.Contains( otherStairs ) ) continue;
							// A neighbour starts from this stair's base, moves up by its height if
							// joined at the top, or down by its own new height if it ends here.
							if( !Utils.AlmostEqual( otherStairs.baseHeight, cur.baseHeight, 0.001f ) ) otherStairs.RequestGeometryUpdate();
							otherStairs.baseHeight = cur.baseHeight;
							if( IsEnteringUpward(cur,socket,otherStairs,s2) ) otherStairs.baseHeight += newHeight;
							if( IsExitingDownward(cur,socket,otherStairs,s2) ) {
								length = otherStairs.GetExpectedLength();
								float newHeight2 = length / lengthRange * storeyHeight;
								newHeight2 = otherStairs.UpdateHeight( newHeight2 );
								otherStairs.baseHeight -= newHeight2;
							}
							thisStairList.Add( otherStairs );
						}
					}
				}
			}
			// Without a top wall the first pass is final.
			if( !highestStairs.IsTopSnappedToWall() ) break;

			float topHeight;
			fullHeight = storeyHeight - highestStairs.baseHeight;
			// The top stair's height is re-fitted against its wall limits; if its top misses the
			// storey height, that top becomes the new target for a second pass.
			fullHeight = highestStairs.GetDestinationHeight(fullHeight);
			topHeight = highestStairs.baseHeight + fullHeight;
			if( Utils.AlmostEqual( storeyHeight, topHeight, 0.001f ) ) {
				break;  // Must have snapped to an odd length
			}
			// Ok, we've resized the storey - update the heights of the stairs again with new data
			storeyHeight = topHeight;
			// A new list is needed because the second pass rebuilds the walk from the lowest
			// stair.
			thisStairList = new List<Stairs>();
		}
		// Only now that we're confident of all the heights can we update our ceilings
		for( k = 0; k < thisStairList.Count; k++ ) {
			// The shared highest point is written out only after the final pass.
			thisStairList[k].overallHeight = overallHeight;
		}
	}

	public void SendPropertiesToConnectedObjects() {
		SnapShape snapShape = GetObjectInfo().snapShape;
		if( snapShape == null ) return;

		// Every other stair in the connected snap group gets this stair's materials.
		List<SnapShape> snaps = snapShape.GetAllConnected();
		for( int i = 0; i < snaps.Count; i++ ) {
			if( snaps[i] == snapShape ) continue;
			Stairs s = snaps[i].GetStairs();
			if( s == null ) continue;
			s.CopyAllMaterialsFrom( this );
			s.InheritPropertiesFrom( this, InheritanceType.AlreadySnapped );
		}
	}

	#region Implementation of ISpecialSelectionObject

	private GameObject _selectionPropertyGO;
	public GameObject selectionObjectGO {
		get {
			// Cache the gameObject to circumvent possible crashes when later queried on
			if( _selectionPropertyGO == null ) {
				// Caches the ObjectInfo's game object so later reads do not depend on the
				// hierarchy lookup.
				_selectionPropertyGO = transform.parent.GetComponentInParent<ObjectInfo>().gameObject;
			}
			return _selectionPropertyGO;
		}
	}

	/// <summary>
	/// Uses the default selection behaviour and then highlights the same way as Highlight.
	/// </summary>
	public void Select(SelectElementViewHandler viewHandler, bool flag) {
		ISelectionObjectExtensions.DefaultSelect(this, flag);
		Highlight (viewHandler,flag);
	}

	public void Highlight (SelectElementViewHandler viewHandler, bool flag)
	{
		// Wall-snapped stairs use the snap highlight colour.
		Color c = (GetObjectInfo () != null && GetObjectInfo().snappedWall) ? CameraController.self.highlightSnapColor : CameraController.self.highlightColor;
		new ShaderHighlight(gameObject, flag, c, true).Execute();
	}
	#endregion

	#region Implementation of ICurveUser
	
	public Vector3 GetCurveStart() {
		return startPt;
	}

	public Vector3 GetCurveEnd() {
		return endPt;
	}

	/// <summary>
	/// The chord runs along local +x, matching the length axis the curve is built on.
	/// </summary>
	public Vector3 GetChordDirection() {
		return Vector3.right;
	}

	public string GetCurveName() {
		return GetObjectInfo().name;
	}

	#endregion

}
