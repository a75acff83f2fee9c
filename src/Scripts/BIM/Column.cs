/*
 * Builds and maintains a building column: a prism mesh traced from an outline, skirting and
 * cornice profile meshes along its base and top, and three material slots. Awake runs Init, which
 * sets up the skirting, cornice and materials and registers the column. Start runs InitGeometry,
 * which only queues work. The static height queue, processed by ApplyAllHeightUpdates, runs
 * UpdateHeight; that sets ceilingEqn and the ObjectInfo size. ApplyGeometryUpdate then builds the
 * body through GetOutline, UpdateGeometry and UpdateSide, and CreateSkirtingBoards reuses the same
 * outline. The flags bitmask and ceilingEqn are shared by all these steps, and static selection
 * history lets new columns copy properties from earlier ones.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The ObjectInfo that owns dimensions, snapping and storey data sits on this transform's
/// grandparent, and the body geometry is built in this transform's local space.
/// </summary>
public class Column : BaseObject, ISpecialSelectionObject, ISelectionObject, ISnappableDynamicObject, ICurveUser {
	public Curve       curve = null;
	public MaterialReference[] materialRefs = null;
	/// <summary>
	/// Bitmask combining the shape bits (isolated by ShapeMask) with the AutoGeometry,
	/// AllowMaterial and NeedHeight state bits.
	/// </summary>
	public ColumnFlags flags = ColumnFlags.Undefined;
	public Skirting    skirting = null;
	public Skirting    cornice = null;

	/// <summary>
	/// Child object whose MeshFilter sharedMesh UpdateGeometry rewrites; once set, Init and
	/// InitGeometry return immediately.
	/// </summary>
	GameObject         geomObj = null;
	public GameObject  skirtingObj = null;
	public GameObject  corniceObj = null;

	/// <summary>
	/// Ceiling plane in ObjectInfo local space, set only by UpdateHeight; GetOutline lifts top
	/// points onto it and the cornice uses its normal as up.
	/// </summary>
	Vector4		ceilingEqn = Vector4.zero;			// Ax+By+Cz+D=0

	Walkthrough2D.AreaModule.AreaMesh _areaMesh = null;
	/// <summary>
	/// Created on first access and cached; the getter dereferences the ObjectInfo, so it needs one
	/// to exist.
	/// </summary>
	public Walkthrough2D.AreaModule.AreaMesh areaMesh {
		get {
			var objInfo = GetObjectInfo ();
			_areaMesh = _areaMesh ?? Walkthrough2D.AreaModule.AreaMesh.AddOrGet (objInfo.gameObject).SetDependency (new Walkthrough2D.AreaModule.ColumnAreaMesh () { objectInfo = objInfo } );
			return _areaMesh;
		}
	}

	/// <summary>
	/// The curve is created in the constructor, so it exists before Awake and is defined by radius.
	/// </summary>
	public Column() {
		curve = new Curve( this, DefineCurveUsing.Radius );
	}

	/// <summary>
	/// Init runs before registration, so the skirting, cornice and material slots already exist
	/// when SceneTrackers receives the column.
	/// </summary>
	void Awake() {
		// :SceneTrackers Create it in Awake
		Init ();
		SceneTrackers.CreateColumn (this);
	}

	void Start() {
		// :SceneTrackers Init it in startup
		InitGeometry ();
	}

	/// <summary>
	/// The skirting and cornice child objects are removed before the column is unregistered.
	/// </summary>
	void OnDestroy() {
		skirting.DeleteSkirtingObjects ();
		cornice.DeleteSkirtingObjects ();
		SceneTrackers.DestroyColumn (this);
	}


	//############################################################################################
	// Initialization and Update
	//

	public void Init() {
		// Repeated calls after geometry exists change nothing.
		if (geomObj != null) {
			return;
		}

		var		self = GetObjectInfo();

		// Profile paths are formed from the asset names held by ReadIFC.self, and both profiles
		// share one profileScale.
		skirting = new Skirting (self, ProfileType.SKIRTING, false, true);
		skirting.SetProfile( "Profiles/Skirting/" + ReadIFC.self.skirtingAsset.name, ReadIFC.self.profileScale );

		cornice = new Skirting (self, ProfileType.CORNICE, true, false);
		cornice.SetProfile( "Profiles/Cornice/" + ReadIFC.self.corniceAsset.name, ReadIFC.self.profileScale );

		// One reference per slot (Main, Skirting, Cornice). All start with the column material,
		// and false keeps the initial assignment from being pushed to connected columns.
		materialRefs = MaterialReference.CreateArray( (int)MaterialIndex.Count );
		SetMaterial( MaterialIndex.Main, ReadIFC.self.columnMaterial, false );
		SetMaterial( MaterialIndex.Skirting, ReadIFC.self.columnMaterial, false );
		SetMaterial( MaterialIndex.Cornice, ReadIFC.self.columnMaterial, false );
	}

	//
	// Utilities
	//

	// check for a flag
	public bool HasBit( ColumnFlags bit ) {
		return Utils.HasBit( (int)flags, (int)bit );
	}

	public void ClearBits( ColumnFlags bits ) {
		this.flags = (ColumnFlags)Utils.ClearBits( (int)flags, (int)bits );
	}

	public void SetBits( ColumnFlags bits ) {
		this.flags = (ColumnFlags)Utils.SetBits( (int)flags, (int)bits );
	}

	public void SetBitsTo( ColumnFlags bits, bool on ) {
		this.flags = (ColumnFlags)Utils.SetBitsTo( (int)flags, (int)bits, on );
	}

	/// <summary>
	/// Strips every non-shape bit so the result can be compared directly with a shape such as
	/// Round.
	/// </summary>
	public ColumnFlags GetShape() {
		return this.flags & ColumnFlags.ShapeMask;
	}

	//
	// Materials
	//

	// return the material index for obj
	public MaterialIndex GetMaterialIndex( GameObject obj ) {
		// Any object that is not one of the three children falls back to Main.
		if (obj == geomObj) {
			return MaterialIndex.Main;
		} else if (obj == skirtingObj) {
			return MaterialIndex.Skirting;
		} else if (obj == corniceObj) {
			return MaterialIndex.Cornice;
		}
		return MaterialIndex.Main;
	}

	/// <summary>
	/// Inverse of GetMaterialIndex; Count and Default have no object and give null.
	/// </summary>
	public GameObject GetObject( MaterialIndex materialIndex ) {
		switch (materialIndex) {
			case MaterialIndex.Main:	return geomObj;
			case MaterialIndex.Skirting:return skirtingObj;
			case MaterialIndex.Cornice:	return corniceObj;
			default:					return null;
		}
	}

	public MaterialReference GetMaterialRef( MaterialIndex materialIndex ) {
		// Default (-1) and Count (3) fall outside the array and return null instead of throwing.
		int i = (int)materialIndex;
		if (i < 0 || i >= materialRefs.Length)
			return null;
		return materialRefs [i];
	}

	public void ApplyMaterial( MaterialIndex materialIndex ) {
		var matRef = GetMaterialRef( materialIndex );
		// Main is applied only when AllowMaterial is set and the body exists; skirting and cornice
		// delegate to their Skirting objects whatever the flags.
		if (materialIndex == MaterialIndex.Main) {
			if (HasBit(ColumnFlags.AllowMaterial) && geomObj != null) {
				matRef.ApplyMaterial (geomObj);
			}
		} else if (materialIndex == MaterialIndex.Skirting) {
			skirting.ApplyMaterial (matRef);
		} else if (materialIndex == MaterialIndex.Cornice) {
			cornice.ApplyMaterial (matRef);
		}
	}

	public void ApplyAllMaterials() {
		// Visits slots 0 to Count-1, that is Main, Skirting and Cornice.
		for (var i = 0; i < (int)MaterialIndex.Count; i++) {
			ApplyMaterial ((MaterialIndex)i);
		}
	}

	public void CopyMaterialFrom( MaterialIndex toIndex, Column fromVec, MaterialIndex fromIndex = MaterialIndex.Default ) {
		// Default means the same slot as the target, e.g. CopyMaterialFrom(Skirting, other) copies
		// other's Skirting slot.
		if (fromIndex == MaterialIndex.Default) {
			fromIndex = toIndex;
		}
		GetMaterialRef (toIndex).Set (fromVec.GetMaterialRef (fromIndex));
		ApplyMaterial (toIndex);
	}

	public void CopyAllMaterialsFrom( Column fromVec ) {
		// Copies slot for slot, using this column's array length.
		for( var i = 0; i < materialRefs.Length; i++ ) {
			CopyMaterialFrom( (MaterialIndex)i, fromVec );
		}
	}

	/// <summary>
	/// Stores the variant and re-applies it. By default it also pushes this column's properties to
	/// every snapped column.
	/// </summary>
	public void SetMaterial( MaterialIndex materialIndex, MaterialVariant matVariant, bool applyToAllSnappedColumns = true ) {
		GetMaterialRef( materialIndex ).Set( matVariant );
		ApplyMaterial( materialIndex );
		if (applyToAllSnappedColumns) {
			SendPropertiesToConnectedObjects ();
		}
	}

	/// <summary>
	/// Converts the Material to its variant through BasicMaterial.Find, then follows the variant
	/// overload.
	/// </summary>
	public void SetMaterial( MaterialIndex materialIndex, Material material, bool applyToAllSnappedColumns = true ) {
		SetMaterial( materialIndex, BasicMaterial.Find( material ), applyToAllSnappedColumns );
	}

	public void SetMainMaterial( MaterialVariant matVariant, bool applyToAllSnappedColumns = true ) {
		SetMaterial( MaterialIndex.Main, matVariant, applyToAllSnappedColumns );
	}
		
	//
	// Geometry
	//

	// get the child geom obj
	public void InitGeometry() {
		// With AutoGeometry, existing children are destroyed and an empty mesh child is created.
		// In every case geomObj is then read from child 0, so a column without AutoGeometry needs
		// an existing first child.
		if (geomObj != null) {
			return;		// already created
		}
		if (HasBit( ColumnFlags.AutoGeometry )) {
			Utils.DestroyChildren (transform);
			geomObj = Utils.CreateEmptyMeshObject( "ColumnGeom", null, transform );
		}

		geomObj = transform.GetChild( 0 ).gameObject;
		// The box collider is only added for auto geometry; ApplyGeometryUpdate later sizes it.
		if (HasBit( ColumnFlags.AutoGeometry ) && GetComponent<BoxCollider>() == null) {
			gameObject.AddComponent<BoxCollider>();
		}

		ApplyAllMaterials();

		// Both calls only mark work; the height is computed in ApplyAllHeightUpdates and the mesh
		// in ApplyGeometryUpdate.
		RequestUpdateHeight();
		RequestGeometryUpdate ();
	}

	public ObjectInfo GetObjectInfo() {
		// Unity's overloaded equality makes a destroyed component compare equal to null, so this
		// returns null instead of touching its transform.
		if (this == null)
			return null;

		// Without two ancestors there is no ObjectInfo, and callers get null.
		if (transform.parent == null || transform.parent.parent == null) {
			return null;		// we're a prefab
		}
		return transform.parent.parent.GetComponent<ObjectInfo>();
	}

	Vector3 GetDimensions() {
		return GetObjectInfo().dimensions;
	}

	// get the column outline in local (top) or world space
	public Vector3[] GetOutline(bool atTop=false, bool worldSpace = false) {
		var info = GetObjectInfo();		// our parent...
		if (info == null) {
			return null;
		}

		Vector3[]	outline = null;
		float		x, y, z, dx, dz;
		int			i;

		if (info.snapShape != null) {
			// the snap shape is defined, get the local version
			bool[] isConnected;
			Vector3[] endNorm;
			Vector3[] endTan;
			//its possible to have this junction generate over and over again before we are done geometry, Here we must catch null references
			outline = info.snapShape.GetLocalOutline(out isConnected, out endNorm, out endTan);

			// so we scale it below
			Utils.GetBBox( out var minPt, out var maxPt, outline );

			// These half extents only matter for the round shape; other shapes keep the snap
			// outline points as they are.
			dx = (maxPt.x - minPt.x) / 2;
			dz = (maxPt.z - minPt.z) / 2;
		} else {
			dx = info.dimensions.x / 2;
			dz = info.dimensions.z / 2;
		}

		if (atTop) {
			y = info.dimensions.y;
		} else {
			y = 0;
		}

		var shape = GetShape();
		if (shape == ColumnFlags.Round) {
			// Point i sits at angle i/64*360 degrees and z is negated. For example, i=16 gives
			// angle 90 and the point (0, y, -dz).
			int n = Mathf.RoundToInt( 64 );
			outline = new Vector3[n];
			for (i = 0; i < n; i++) {								// ccw order - umm, no.... so we need to flip it (facing into the room)
				float angle = Utils.DegToRad( (float)i / n * 360 );	// our rotations are already negated, so no need to negate here
				x = Mathf.Cos( angle ) * dx;
				z = -Mathf.Sin( angle ) * dz;
				outline [i] = new Vector3( x, y, z );
			}
		} else {
			// A snap outline keeps its XZ points and only takes the new height.
			if (outline != null) {
				for (i = 0; i < outline.Length; i++) {
					outline[i] = outline[i].SetY( y );
				}
			} else {
				outline = new Vector3[4];
				outline [0] = new Vector3( -dx, y, -dz );
				outline [1] = new Vector3( -dx, y, dz );
				outline [2] = new Vector3( dx, y, dz );
				outline [3] = new Vector3( dx, y, -dz );
			}
		}

		// this will hide the inwall recession
		if (atTop) {
			// Each top point gets the ceiling plane's height at its own XZ, so a sloped ceiling
			// gives a top whose heights vary.
			for (i = 0; i < outline.Length; i++) {
				outline [i].y = Utils.FindHeightOfPlaneXZ( outline [i].x, outline [i].z, ceilingEqn );
			}
		}

		if (worldSpace) {
			//"Even if a Transform belongs to a prefab asset, you can use the methods in this class to query and modify its position, rotation and scale. For example, tr.TransformPoint can transform a position from the prefab's local space to its world space. However, the property values all relate to that same temporary instance in the currently open scenes, and won't remain if the temporary instance is destroyed, or another instance is created."

			// transform the outline
			var t = info.transform;
			// The ObjectInfo transform is used because the outline is expressed in ObjectInfo
			// local space.
			for (i = 0; i < outline.Length; i++) {
				outline [i] = t.TransformPoint( outline [i] );
			}
		}

		return outline;
	}

	/// <summary>
	/// Bottom outline flattened onto the given height.
	/// </summary>
	public Vector3[] Get2DOutline( bool toWorldSpace=false, float y=0 ) {
		var outline = GetOutline( false, toWorldSpace );
		Utils.BatchSetY( ref outline, y );
		return outline;
	}
		
	Vector2 TopPointToUV( Vector3 pt, bool isConnected ) {
		// When connected to walls, this transform's TransformPoint maps the point to world space
		// before it is projected to 2D; otherwise the local point is projected.
		if (isConnected) {
			return (transform.TransformPoint( pt )).To2D();
		}
		return pt.To2D ();
	}

	Vector2 SidePointToUV( float x, float y ) {
		return new Vector2( x, y );
	}

	// add the profile along (startPt,endPt), returning the length used
	float UpdateSide( Vector3 startPt, Vector3 endPt, float uStart, List<Vector3> allVerts, List<Vector3> allNorms, List<Vector2> allUVs, List<int> allTris ) {
		// Builds one wall quad in the order end-bottom, end-top, start-top, start-bottom, spanning
		// plus and minus half the height. For example, from (0,0,0) to (2,0,0) at height 3 the
		// quad runs y -1.5 to 1.5, the normal is (0,0,1), U runs from uStart to uStart+2, V from 0
		// to 3, and 2 is returned.
		var pts		= new Vector3[4];
		var uv		= new Vector2[4];

		var y		= GetDimensions().y / 2;
		var yBot	= -y;	// because we are going to rotate this object by 180 degrees

		// the profile along startPt, endPt
		pts [0] = endPt;
		pts [1] = endPt;
		pts [0].y = yBot;
		pts [1].y = y;

		pts [2] = startPt;
		pts [3] = startPt;
		pts [2].y = y;
		pts [3].y = yBot;

		var dir = endPt - startPt;
		float len = dir.magnitude;
		dir /= len;
		// Rotates the edge direction by 90 degrees in XZ, mapping (x,z) to (-z,x).
		var normal = new Vector3( -dir.z, 0, dir.x );

		uv [0] = SidePointToUV( (uStart + len), 0 );
		uv [1] = SidePointToUV( (uStart + len), y - yBot );

		uv [2] = SidePointToUV( (uStart),	y - yBot );
		uv [3] = SidePointToUV( (uStart),	0 );

		Utils.AddConvexPolygon( allVerts, allNorms, allUVs, allTris, pts, normal, uv );
		return len;
	}

	// update the geometry
	void UpdateGeometry( ref Vector3[] outline ) {
		if (outline == null || geomObj == null) {
			return;
		}
		if (!HasBit(ColumnFlags.AutoGeometry)) {
			return;
		}

		var allVerts	= new List<Vector3>();
		var allNorms	= new List<Vector3>();
		var allUVs		= new List<Vector2>();
		var allTris		= new List<int>();

		// make the sides
		float uStart = 0;
		// The closed loop wraps the last point back to the first. Accumulating uStart keeps U
		// continuous around the perimeter.
		for( int i = 0; i < outline.Length; i++ ) {
			int j = Utils.IncMod( i, outline.Length );
			uStart += UpdateSide( outline[i], outline[j], uStart, allVerts, allNorms, allUVs, allTris );
		}

		// make the top
		var dimensions = GetDimensions();
		var size = dimensions / 2;

		var topUVs = new Vector2[outline.Length];
		// Writes through the ref array, so the caller's outline ends up at the top height too.
		for (int i = 0; i < outline.Length; i++) {
			outline [i].y = size.y;
		}
		var info = GetObjectInfo();
		bool isConnected = info.IsConnected();		// i.e., connected to walls, not snapped
		for (int i = 0; i < outline.Length; i++) {
			topUVs [i] = TopPointToUV( outline [i], isConnected );
		}
		// The top cap faces up and is added as a convex polygon.
		Utils.AddConvexPolygon( allVerts, allNorms, allUVs, allTris, outline, Vector3.up, topUVs );

		// The shared mesh is cleared and refilled in place, so its vertices exist before the
		// triangle indices refer to them.
		var mesh = (geomObj.GetComponent<MeshFilter>()).sharedMesh;
		mesh.Clear();
		mesh.vertices = allVerts.ToArray();
		mesh.normals = allNorms.ToArray();
		mesh.uv = allUVs.ToArray();
		mesh.triangles = allTris.ToArray();
		mesh.RecalculateBounds();

		// Each body rebuild asks the ObjectInfo to regenerate the skirting as well.
		info.RequestSkirtingUpdate();
	}

	/// <summary>
	/// Deferred to the ObjectInfo; nothing happens when there is none.
	/// </summary>
	public void RequestGeometryUpdate() {
		var info = GetObjectInfo();
		if (info != null) {
			info.RequestGeometryUpdate( false );
		}
	}

	// create the skirting boards
	public void CreateSkirtingBoards( bool isCornice = false ) {
		// Without a profile, the existing skirting mesh is cleared and nothing is built.
		if (!HasBit( ColumnFlags.AutoGeometry )) {
			return;
		}

		var skirtingType = isCornice ? cornice : skirting;

		var profile = Skirting.GetProfile( skirtingType );
		if (profile == null) {
			skirtingType.ClearMesh();
			return;
		}

		// Skirting follows the bottom outline, and the cornice follows the top outline projected
		// onto the ceiling.
		var outline = GetOutline( isCornice );
		var polyMesh = new List<PolyMesh>();

		ReadIFC.GeometryType meshType = isCornice ? ReadIFC.GeometryType.ColumnCornice : ReadIFC.GeometryType.ColumnSkirting;

		Vector3 v0, v1, v2, up;
		v0 = v1 = v2 = Vector3.zero;
		up = isCornice ? Vector3.down : Vector3.up;

		float vStart = 0;
		// v0, v1 and v2 are the previous, current and next edge directions. They are computed once
		// at i=0 and then shifted, so each direction is normalized only once. For a 4-point
		// outline at i=0, im=3, ip=1 and ip2=2.
		for (int i = 0; i < outline.Length; i++) {
			int im = Utils.DecMod( i, outline.Length ), ip = Utils.IncMod( i, outline.Length );
			int ip2 = Utils.IncMod( ip, outline.Length );

			if (i == 0) {
				v0 = (outline [i] - outline [im]).normalized;
				v1 = (outline [ip] - outline [i]).normalized;
			}
			v2 = (outline [ip2] - outline [ip]).normalized;

			if (isCornice) {
				// The Vector4 converts to a Vector3 holding the plane's (A,B,C), so the cornice
				// profile stands along the ceiling normal.
				up = ceilingEqn;
			}
			Utils.CreateSkirtingBoard( polyMesh, "", meshType, profile,
				outline[i], outline[ip], v0, v2, up, v1.CounterClock90(), !isCornice, false, skirtingType, uStart: vStart );
			// vStart grows by each edge length, so the profile texture continues from edge to
			// edge.
			vStart += (outline[ip] - outline[i]).magnitude;

			v0 = v1;
			v1 = v2;
		}

		// The existing mesh on the skirting object is reused. When nothing was produced, it is
		// cleared, and created first if absent.
		var skirMesh = PolyMesh.MergeMeshes( polyMesh );

		var obj	= skirtingType.GetGameObject( true );

		var mesh = obj.GetObjectMesh( false );
		if (skirMesh != null) {
			mesh = skirMesh.Triangulate( mesh );
		} else {	// supress -- maybe should fix polymesh instead?
			if (mesh == null) {
				mesh = new Mesh();
			}
			mesh.Clear();
		}

		obj.SetObjectMesh( mesh, null );

		obj.name = "Column " + (isCornice ? "Cornice" : "Skirt");
		mesh.name = obj.name;

		skirtingType.AddSkirtingObject( obj );

		if (skirting.GetGameObject (false).GetComponent<MeshCollider> ()) {
			skirting.GetGameObject (false).GetComponent<MeshCollider> ().convex = true;
		}

		// apply material
		var skirtingRef = skirtingType.GetMaterialRef();
		if (skirtingRef != null) {
			skirtingType.SetMaterial( skirtingRef );
		}
	}

	// called from RepairObject if the chilren have been blown away
	public void ApplyGeometryUpdate() {
		// Runs only while the ObjectInfo has NeedGeometry set. The flag is cleared before the
		// AutoGeometry check, so non-auto columns also consume the request.
		var info = GetObjectInfo();
		if (info == null || geomObj==null) {
			return;
		}
		if (!info.HasBit( ObjectFlags.NeedGeometry )) {
			return;
		}
		info.ClearBit( ObjectFlags.NeedGeometry );

		if (!HasBit( ColumnFlags.AutoGeometry ))
			return;

		// move the main obj origin to it's base
		var pos = transform.localPosition;
		pos.y = info.dimensions.y / 2;
		transform.localPosition = pos;

		// Update the geom object along our outline
		var outline = GetOutline(false, false);
		UpdateGeometry( ref outline );

		// build the collider
		BoxCollider collider = GetComponent<BoxCollider>();
		// Collider is centred on the origin and matches the full dimensions.
		if (collider != null) {
			collider.center = Vector3.zero;
			collider.size = info.dimensions;
		}

		var parentGameObject = info.gameObject;

		// Refreshes the highlight so it matches the rebuilt mesh.
		if (CameraController.sceneHighlighter != null && CameraController.sceneHighlighter.IsObjectHighlighted( parentGameObject )) {
			CameraController.sceneHighlighter.UpdateHighlight( parentGameObject, true );
		}
	}

	/// <summary>
	/// Takes the ceiling at the column position from the room ceiling mesh when the point lies on
	/// it. Otherwise it uses the snapped wall's height, sampling its room's ceiling 0.01 off the
	/// wall for the normal only. Failing both, it uses the storey ceiling.
	/// </summary>
	void UpdateHeight() {
		var info = GetObjectInfo();
		// Cleared first so the column can be queued again.
		ClearBits( ColumnFlags.NeedHeight );
		if (info.storey == null) {
			return;		// if we are a column created by the user, we don't know our floor or ceiling yet
		}

		float floorHeight = 0;
		var floorPt = info.transform.position;
		var floorNormal = -Vector3.up;
		var floorRoom = info.GetRoom();
		Mesh comp = null;
		if (floorRoom != null) {
			comp = floorRoom.ceilingObj.GetObjectMesh();
			if (comp != null && !Utils.PtInMeshXZ(floorPt, comp, out floorHeight, out floorNormal, 0.001f))
				comp = null;
		}
		if (comp == null) {
			if (info.snappedWall != null) {
				floorRoom = info.snappedWall.room;			// we could loop over the rooms here, but neighbour was probably there
				if (floorRoom != null)
					comp = floorRoom.ceilingObj.GetObjectMesh();
				if (comp != null && !Utils.PtInMeshXZ( info.snappedWall.GetNearestPt(floorPt) + 0.01f * info.snappedWall.GetNormal(floorPt), comp,
					out floorHeight, out floorNormal, 0.001f ))
					floorNormal = -Vector3.up;
				floorHeight = info.snappedWall.GetCeilingHeight( floorPt );
			} else {
				floorHeight = info.storey.GetCeilingHeight();
			}
		}
		// The room offset applies whichever branch found the room.
		if (floorRoom != null)
			floorHeight -= floorRoom.floorHeightOffset;

		floorPt.y += floorHeight;
		floorPt = info.transform.InverseTransformPoint( floorPt );
		floorNormal = info.transform.InverseTransformVector(floorNormal);
		// Plane is stored in ObjectInfo local space, matching GetOutline's points.
		ceilingEqn = Utils.CalcPlaneEqn( floorPt, floorNormal );

		var outline = GetOutline(true, false);
		// Auto geometry keeps the highest top point and other columns the lowest. With top points
		// at 2.4 and 2.6 and a start of 2.5, auto gives 2.6 and non-auto gives 2.4.
		for (int i = 0; i < outline.Length; i++) {
			if (HasBit(ColumnFlags.AutoGeometry)) {
				if (outline [i].y > floorHeight)
					floorHeight = outline [i].y;
			} else {
				if (outline [i].y < floorHeight)
					floorHeight = outline [i].y;
			}
		}

		var size = info.dimensions;

		size.y = floorHeight;
		info.SetSize( size );
	}

	// mark as dirty
	public void RequestUpdateHeight() {
		// The NeedHeight bit keeps a column from entering the queue twice.
		if (!HasBit(ColumnFlags.NeedHeight)) {
			SetBits( ColumnFlags.NeedHeight );
			needHeightsList.Add( this );
		}
	}

	// static Queued Operations...
	static List<Column> needHeightsList = new List<Column>();

	public static void ApplyAllHeightUpdates() {
		// Count is re-read on each pass, so columns queued during the loop are also processed.
		// Destroyed columns compare equal to null and are skipped.
		for (int i = 0; i < needHeightsList.Count; i++) {
			if (needHeightsList [i] != null) {
				needHeightsList [i].UpdateHeight();
			}
		}
		needHeightsList.Clear();
	}

	//
	// Auto size and positioning
	//

	public enum InheritanceType {
		NewObject = 0,
		Snapping,
		AlreadySnapped
	}

	/// <summary>
	/// Selection history shared by all columns.
	/// </summary>
	static Column lastSelectedColumn = null;
	static Column prevSelectedColumn = null;

	/// <summary>
	/// The previous entry changes only when a column was already selected; reselecting the same
	/// column makes both entries equal.
	/// </summary>
	public void OnSelect() {
		if (lastSelectedColumn != null) {
			prevSelectedColumn = lastSelectedColumn;
		}
		lastSelectedColumn = this;
	}

	/// <summary>
	/// Reads only the static history and never this instance.
	/// </summary>
	public bool HasPreviouslySelected() {
		return lastSelectedColumn != null || prevSelectedColumn != null;
	}

	public void InheritPropertiesFrom( Column from, InheritanceType inheritanceType ) {
        if (inheritanceType == InheritanceType.NewObject) {
            var ourInfo = GetObjectInfo();
            var itsInfo = from.GetObjectInfo();
            skirting.InheritFrom(from.skirting, true);
            cornice.InheritFrom(from.cornice, true);

            CopyAllMaterialsFrom(from);
            RequestGeometryUpdate();
		}

		RequestUpdateHeight();
	}

	public void InheritProperties( SnapJunction junction, SnapSocket toSocket ) {
		// The first socket whose snap shape has a column wins.
		for (int i = 0; i < junction.sockets.Count; i++) {
			SnapShape sketchProp = junction.sockets [i].snapShape;
			if (sketchProp != null) {
				Column from = sketchProp.GetColumn();
				if (from != null) {
					InheritPropertiesFrom( from, InheritanceType.Snapping );
					return;
				} 
			}
		}
	}

    public void InheritProperties()
    {
        // The last selected column takes priority, then the previous one, then the nearest column
        // found by scanning all objects.
        if (lastSelectedColumn != null && lastSelectedColumn != this)
        {
            InheritPropertiesFrom(lastSelectedColumn, InheritanceType.NewObject);
            return;
        }
        if (prevSelectedColumn != null && prevSelectedColumn != this)
        {
            InheritPropertiesFrom(prevSelectedColumn, InheritanceType.NewObject);
            return;
        }

        // use the closest column in the adjacent storey
        var ourInfo = GetObjectInfo();
        int ourStorey = CameraController.self.GetStorey(ourInfo.gameObject).index;
        int minStorey = int.MaxValue;
        float minDist = float.MaxValue;
        Column minColumn = null;

        ObjectInfo cObjInfo = null;
        while ((cObjInfo = CameraController.self.ForEachObject(cObjInfo)) != null)
        {
            var column = cObjInfo.GetColumn();

            if (column != null && column != this)
            {
                var storey = CameraController.self.GetStorey(cObjInfo.gameObject).index - ourStorey;
                // Storey distance is absolute and compared before the horizontal distance. For
                // example, a column on the same storey 5 away beats one a storey away at 1.
                if (storey < 0) storey = -storey;
                var d = cObjInfo.transform.position - ourInfo.transform.position;
                d.y = 0;
                float dist = d.magnitude;

                if (minColumn == null || storey < minStorey || (storey == minStorey && dist < minDist)) {
                    minStorey = storey;
                    minDist = dist;
                    minColumn = column;
                }

            }
        }
        if (minColumn != null)
        {
            InheritPropertiesFrom(minColumn, InheritanceType.NewObject);
        }
    }

	// tell others of our new parameters
	public void SendPropertiesToConnectedObjects() {
		// Each other column connected through snap shapes inherits with AlreadySnapped, which only
		// requests its height update.
		var ourInfo = GetObjectInfo();
		var ourShape = ourInfo.snapShape;
		if (ourShape == null)
			return;
		var connected = ourShape.GetAllConnected(null);
		for (int i = 0; i < connected.Count; i++) {
			var snapShape = connected [i];
			if (snapShape != ourShape) {
				Column column = snapShape.GetColumn();
				if (column != null) {
					column.InheritPropertiesFrom( this, Column.InheritanceType.AlreadySnapped );
				}
			}
		}
	}



	//
	// Selection and highlighting
	//

	GameObject		_selectionPropertyGO;
	public GameObject selectionObjectGO
	{
        get
        {
            // Found once by searching from the parent upward, then cached.
            if (_selectionPropertyGO == null)
                _selectionPropertyGO = transform.parent.GetComponentInParent<ObjectInfo>().gameObject;
            return _selectionPropertyGO;
        }
	}

	public void Select(SelectElementViewHandler viewHandler, bool flag) {
		this.DefaultSelect(flag);
		Highlight(viewHandler,flag);
	}

	public void Highlight(SelectElementViewHandler viewHandler, bool flag)
	{
        
        // Wall-snapped columns use the snap highlight colour; only the body object is highlighted.
        Color c1 = GetObjectInfo() != null && GetObjectInfo().snappedWall ?
            CameraController.self.highlightSnapColor :
            CameraController.self.highlightColor;
        ShaderHighlight hglight = new ShaderHighlight(geomObj, flag, c1, true);
        hglight.Execute();
	}

	//
	//	Interface for Sketching Curves
	//

	public Vector3 GetCurveStart() {
		// The curve chord runs along local x from minus half the width to plus half the width,
		// with direction +x.
		return new Vector3(-GetDimensions().x / 2, 0, 0);
	}

	public Vector3 GetCurveEnd() {
		return new Vector3(GetDimensions().x / 2, 0, 0);
	}

	public Vector3 GetChordDirection() {
		return Vector3.right;
	}

	public string GetCurveName() {
		return name;
	}
		
	//
	// data
	//
	public enum MaterialIndex {
		Main = 0,
		Skirting,
		Cornice,
		Count,

		Default = -1
	}
}
