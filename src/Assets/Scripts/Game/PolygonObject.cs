/*
 * Keeps an editable polygon as a cyclic list of edges, each holding a start corner in this
 * object's local space plus a curve, so edge i ends at the start of edge i+1. Points move between
 * three spaces: local, storey (relative to the parent's position) and world (storey plus the
 * parent's position). Edits change the edge data, record undo through PrepareUndo and call
 * RequestUpdate, which queues the polygon in a shared static list. UpdateAll later drains that
 * list, recentring the origin when asked and rebuilding the corner and edge widgets, so the edits
 * and the rebuild happen in separate steps.
 */
using System.Collections.Generic;
using UnityEngine;

public class PolygonObject : BaseObject
{
	/// <summary>
	/// Side length of the square made by Init with createDefaultShape, so its corners sit at plus
	/// or minus 0.5 on local X and Z.
	/// </summary>
	private static float defaultHoleSize = 1.0f;
	/// <summary>
	/// Uniform scale of each corner widget; it is also subtracted from an edge's length when sizing
	/// edge widgets and is passed to SnapArcHeight as the snap threshold.
	/// </summary>
	private const float cornerWidgetSize = 0.2f;
	private const float edgeWidgetSize = 0.1f;
	/// <summary>
	/// Cap on the edge widget length; the widget's Y scale is half of the capped value.
	/// </summary>
	private const float maxEdgeWidgetLength = 0.3f;

	// The edges of the polygon (for our rooms this is the exterior wall)
	public List<EdgeInfo> edges;
	/// <summary>
	/// Holds the NeedUpdate and NeedRecentre bits, which track work queued for UpdateAll, plus
	/// Default and any caller-supplied bits.
	/// </summary>
	private PolygonFlags flags;

	/// <summary>
	/// The normal is the transform's up axis, so corners lie in the local XZ plane and a corner's
	/// local y is its offset along the normal.
	/// </summary>
	public Vector3 norm {
		get { return transform.up; }
	}

	/// <summary>
	/// Reading this draws a debug cube and normal line for 5 seconds as a side effect, then lists
	/// every corner's local start point.
	/// </summary>
	public string description {
		get {
			Utils.DebugDrawCube(transform.position, Color.white, 5.0f, null, 0.05f);
			Utils.DebugDrawLine(transform.position, transform.position + norm, Color.white, 5.0f);
			string text = "Polygon origin " + transform.localPosition + ", norm " + norm + ", angle " + transform.localEulerAngles.y + ", " + flags + ", " + Utils.GetUniquePath(gameObject) + "\n";
			for (int i = 0; i < edges.Count; i++)
			{
				text += " " + edges[i].startPt + ",";
			}
			return text;
		}
	}

	public void Init(PolygonFlags _flags)
	{
		// Default is always ORed in on top of the caller's bits.
		flags = PolygonFlags.Default | _flags;
		// Calling Init again discards any existing edges.
		edges = new List<EdgeInfo>();
	}

	public void Init(PolygonFlags _flags, Transform parent, Vector3 worldPos = default(Vector3), Vector3 _norm = default(Vector3), bool createDefaultShape = false, bool reversed = false)
	{
		Init(_flags);

		// With worldPositionStays false, the local position assigned below is used as given.
		transform.SetParent(parent, false);

		// Under an ArchRoom the passed y is replaced, which puts the polygon at the room's floor
		// height.
		ArchRoom owner = parent.GetComponent<ArchRoom>();
		if (owner != null){
			worldPos.y = parent.position.y + owner.floorHeightOffset;
		}
		
		// Only the parent's position is subtracted, with no rotation or scale, which matches the
		// storey space used by ToWorldPt and SetWorldPt.
		transform.localPosition = worldPos - parent.position;

		// A zero normal (the default) leaves the orientation as it is.
		SetNormal(_norm);

		// Create a initial shape of a square
		if (createDefaultShape)
		{
			float s = defaultHoleSize / 2.0f;
			// Corners go (-s,-s), (-s,s), (s,s), (s,-s); reversing the list flips the winding, and
			// with it the side GetEdgeNormal points to.
			AddCornerLocal(new Vector3(-s, 0, -s));
			AddCornerLocal(new Vector3(-s, 0, s));
			AddCornerLocal(new Vector3(s, 0, s));
			AddCornerLocal(new Vector3(s, 0, -s));
			if (reversed) edges.Reverse();
			RequestUpdate();
		}
	}

	public bool HasBit(PolygonFlags bit)
	{
		return Utils.HasBit((int) flags, (int) bit);
	}

	public void ClearBit(PolygonFlags bit)
	{
		flags = (PolygonFlags) Utils.ClearBits((int) flags, (int) bit);
	}

	public void SetBit(PolygonFlags bit)
	{
		flags = (PolygonFlags) Utils.SetBits((int) flags, (int) bit);
	}

	// Add a corner based on a location local to our parent
	public void AddCornerLocal(Vector3 pt)
	{
		// The point is in this polygon's local space: UpdateWidgets uses it directly as a child
		// widget's localPosition.
		edges.Add(new EdgeInfo(pt, this));
		RequestUpdate();
	}

	// Subdivide our boundary into 2 edges
	public int SplitEdge(int index, bool updateUndo = false)
	{
		PrepareUndo(updateUndo);

		// The new corner goes in after index, wrapping around. With 4 edges and index 3 it is
		// inserted at 0, which in the cycle still sits between the old corners 3 and 0.
		int index2 = Utils.IncMod(index, edges.Count);
		// Taking the curve's midpoint puts the new corner on the arc when the edge is curved.
		Vector3 newPt = edges[index].curve.GetPtAtRatio(0.5f);
		edges.Insert(index2, new EdgeInfo(newPt, this));
		RequestUpdate();

		return index2;
	}

	// Remove a corner from the boundary.
	public void RemoveCorner(int index)
	{
		// Removing a corner merges its edge into the previous one, and undo is always recorded
		// here.
		PrepareUndo(true);
		edges.RemoveAt(index);
		RequestUpdate();
	}

	public GameObject GetCornerWidget(int index)
	{
		Transform t = edges[index].cornerWidget;
		if (t == null)
			return null;
		return t.gameObject;
	}

	// Recreate our corner and edge widgets to reflect our boundary
	public void UpdateWidgets()
	{
		// Cursors into this object's children, so widgets that already exist are reused in order
		// and only missing ones are created.
		Transform cornerWidget = null;
		int cornerWidgetIndex = -1;
		int edgeWidgetIndex = -1;
		GameObject template = null;
		GameObject edgeTemplate = null;
		for (int i = 0; i < edges.Count; i++)
		{
			EdgeInfo edge = edges[i];
			Vector3 pt = edge.startPt;
			// Wraps around, so the last edge runs back to the first corner.
			Vector3 nextPos = edges[Utils.IncMod(i, edges.Count)].startPt;

			// Recreate our corner widget.
			cornerWidget = Utils.NextChild(transform, ref cornerWidgetIndex, "PolygonCornerWidget");
			if (cornerWidget == null) {
				// Instantiate takes a world position, so new widgets are converted with ToWorldPt;
				// reused ones are given their local position directly.
				Vector3 pos = ToWorldPt(pt);
				if (template == null){
					template = Resources.Load<GameObject>(@"PolygonCornerWidget");
				}
				cornerWidget = Object.Instantiate(template, pos, Quaternion.identity, transform).transform;
			} else {
				cornerWidget.localPosition = pt;
			}
			edge.cornerWidget = cornerWidget;
			Vector3 scale = new Vector3(cornerWidgetSize, cornerWidgetSize, cornerWidgetSize);
			cornerWidget.localScale = scale;

			// Recreate our edge widget
			Vector3 ptDiff = nextPos - pt;
			// Horizontal part of the chord, used below to get its tilt from vertical.
			Vector3 normDiff = Utils.To2D(ptDiff);
			// Edge widget length is the chord minus a corner widget, capped. A chord of 1.0 gives
			// 0.8, capped to 0.3, so Y scale is 0.15. A chord of 0.25 gives 0.05, so Y scale is
			// 0.025. Chords up to about 0.201 hide the widget.
			float diffMag = ptDiff.magnitude - cornerWidgetSize;
			edge.edgeWidget = null;
			if (diffMag > maxEdgeWidgetLength){
				diffMag = maxEdgeWidgetLength;
			}

			Vector3 midPt = edge.curve.GetPtAtRatio(0.5f);
			cornerWidget = Utils.NextChild(transform, ref edgeWidgetIndex, "PolygonEdgeWidget");
			if (cornerWidget == null) {
				Vector3 pos = ToWorldPt(midPt);
				if (edgeTemplate == null){
					edgeTemplate = Resources.Load<GameObject>(@"PolygonEdgeWidget");
				}
				cornerWidget = Object.Instantiate(edgeTemplate, pos, Quaternion.identity, transform).transform;
			} else {
				cornerWidget.localPosition = midPt;
			}
			edge.edgeWidget = cornerWidget;

			// Inclination tilts the widget away from vertical by the chord's angle, and turn yaws
			// it to the chord's direction in XZ, so it lies along the chord.
			float inclinationDeg = -Utils.RadToDeg(Mathf.Atan2(normDiff.magnitude, ptDiff.y));
			float turnDeg = -Utils.RadToDeg(Mathf.Atan2(ptDiff.z, ptDiff.x));
			cornerWidget.localEulerAngles = new Vector3(0, turnDeg, inclinationDeg);
			MeshRenderer renderer = cornerWidget.GetComponent<MeshRenderer>();
			if (diffMag <= 0.001f) {
				renderer.enabled = false;
			} else {
				renderer.enabled = true;
				scale = new Vector3(edgeWidgetSize, diffMag/2, edgeWidgetSize);
				cornerWidget.localScale = scale;
			}
		}

		// Children past the cursors are surplus left over from corners that no longer exist.
		Utils.DestroyRemainingChildren(transform, cornerWidgetIndex, "PolygonCornerWidget");
		Utils.DestroyRemainingChildren(transform, edgeWidgetIndex, "PolygonEdgeWidget");

		// Newly made widgets start active, so they are shown only while this polygon is the
		// camera's selected object.
		OnSelect(gameObject == CameraController.self.selectedObj);
	}

	// See if our boundary widget owns the given object and return the corner index if it does
	public int GetCornerWidgetIndex(GameObject obj)
	{
		// Only direct children can be this polygon's widgets.
		if (obj == null || obj.transform.parent != transform) {
			return -1;
		} else {
			Transform t = obj.transform;
			for (int i = 0; i < edges.Count; i++) {
				// A corner widget and an edge widget both give the same edge index, so the caller
				// cannot tell which was hit.
				if (edges[i].cornerWidget == t || edges[i].edgeWidget == t) {
					return i;
				}
			}
		}
		return -1;
	}

	public bool RaycastWidgets(Ray ray, out RaycastHit hit, float maxDist = Mathf.Infinity)
	{
		hit = new RaycastHit();
		bool found = false;
		for (int i = 0; i < edges.Count; i++) {
			EdgeInfo edge = edges[i];
			RaycastHit hit2;
			if (Utils.RaycastOneObject(ray, edge.cornerWidget, out hit2, maxDist)) {
				hit = hit2;
				// Shrinking maxDist after each hit means later widgets replace the hit only when
				// closer, so the nearest widget wins.
				maxDist = hit.distance;
				found = true;
			}
			if (Utils.RaycastOneObject(ray, edge.edgeWidget, out hit2, maxDist)) {
				hit = hit2;
				maxDist = hit.distance;
				found = true;
			}
		}
		return found;
	}

	public override void OnSelect(bool selected)
	{
		for (int i = 0; i < edges.Count; i++) {
			EdgeInfo edge = edges[i];
			if (edge.cornerWidget != null)
				edge.cornerWidget.gameObject.SetActive(selected);
			if (edge.edgeWidget != null)
				edge.edgeWidget.gameObject.SetActive(selected);
		}
	}

	public BaseObject GetOwner()
	{
		// Go up our parents until we find the owner of this polygon
		Transform t = transform.parent;
		// The search starts at the parent and looks for the ancestor found by "Floor"; if there is
		// none, the result is null.
		t = Utils.FindAncestor(t, "Floor");
		if (t != null) {
			return t.GetComponent<BaseObject>();
		}
		return null;
	}

	public float GetRadius(){
		float maxDist2 = 0.0f;
		float dist2;
		// Uses corners only, so an arc bulging past them is not counted. With the default square,
		// it returns sqrt(0.5), about 0.707. With no edges, it returns 0.
		for (int i = 0; i < edges.Count; i++) {
			dist2 = edges[i].startPt.sqrMagnitude;
			if (dist2 > maxDist2) maxDist2 = dist2;
		}
		return Mathf.Sqrt(maxDist2);
	}

	public Vector3 GetWorldCentre(){
		return transform.position;
	}
	
	public void Recentre() {
		ClearBit(PolygonFlags.NeedRecentre);
		// Needs widgets on every edge, so UpdateWidgets must have run since corners were last
		// added.
		Vector3 averagePt = Vector3.zero;
		for (int i = 0; i < edges.Count; i++) {
			EdgeInfo edge = edges[i];
			averagePt += edge.startPt;
		}
		averagePt /= edges.Count;
		// Moving the origin by the rotated average and subtracting that average from every point
		// keeps world positions unchanged. For example, corners (0,0,0), (2,0,0), (2,0,2), (0,0,2)
		// average to (1,0,1), and the corners become ±1.
		transform.localPosition += transform.localRotation * averagePt;
		for (int i = 0; i < edges.Count; i++) {
			EdgeInfo edge = edges[i];
			edge.startPt -= averagePt;
			edge.cornerWidget.localPosition -= averagePt;
			edge.edgeWidget.localPosition -= averagePt;
		}

		// Manually transform the mesh
		Mesh origMesh =  Utils.GetObjectMesh(gameObject, false);
		if (origMesh != null) {
			Vector3[] vertices = origMesh.vertices;
			for (int i=0; i<vertices.Length; i++) {
				vertices[i] -= averagePt;
			}
			origMesh.vertices = vertices;
		}
		Utils.SetObjectMesh(gameObject, origMesh);
	}

	public void SetNormal(Vector3 _norm)
	{
		// Skipping a near-equal normal avoids rotating the polygon about its normal when nothing
		// changes.
		if (_norm == Vector3.zero) return;
		if (Utils.AlmostEqual(norm, _norm, 0.001f)) return;
		Vector3 newRight = Utils.GetPerpVec3D(_norm);
		// Looking along a vector perpendicular to the normal, with the normal as up, makes
		// transform.up equal the normal.
		transform.LookAt(transform.position + newRight, _norm);
	}

	public Vector3 ToLocalPt(Vector3 storeyPt)
	{
		return Utils.InverseLocalTransformPt(transform, storeyPt);
	}

	public Vector3 ToStoreyVec(Vector3 localVec)
	{
		return Utils.LocalTransformVec(transform, localVec);
	}

	public Vector3 ToStoreyPt(Vector3 localPt)
	{
		return Utils.LocalTransformPt(transform, localPt);
	}

	/// <summary>
	/// Storey space differs from world only by the parent's position.
	/// </summary>
	public Vector3 ToWorldPt(Vector3 localPt)
	{
		return ToStoreyPt(localPt) + transform.parent.position;
	}

	public Vector3 GetStoreyPt(int index)
	{
		return ToStoreyPt(edges[index].startPt);
	}

	/// <summary>
	/// Returns the same as GetStoreyPt.
	/// </summary>
	public Vector3 GetMaxStoreyPt(int index)
	{
		Vector3 startPt = edges[index].startPt;
		return ToStoreyPt(startPt);
	}

	public void SetFrontStoreyOffset(int index, Vector3 pt)
	{
		// Stores the signed distance of pt from the origin along the normal as the corner's local
		// y, which works because the normal is local up.
		edges[index].startPt.y = Vector3.Dot(pt - transform.localPosition, norm);
	}

	public Vector3 GetStoreyEndPt(int index)
	{
		// Get the start of the next edge
		int nextIndex = Utils.IncMod(index, edges.Count);
		Vector3 worldPt = edges[nextIndex].startPt;
		return ToStoreyPt(worldPt);
	}

	public Vector3 GetStoreyMidPt(int index)
	{
		return ToStoreyPt(edges[index].curve.GetPtAtRatio(0.5f));
	}

	public Vector3 GetEdgeNormal(int index)
	{
		Vector3 worldPt = GetStoreyPt(index);
		Vector3 endPt = GetStoreyEndPt(index);
		Vector3 edgeVec = endPt - worldPt;
		// Uses the chord and ignores any arc. It points to one side of the edge depending on the
		// winding, and is zero for a zero-length edge.
		return Vector3.Cross(norm, edgeVec).normalized;
	}

	// ------------------------------------ SETTERS

	private void PrepareUndo(bool updateUndo)
	{
		// Undo is recorded when asked or when an undo action is already open, and is skipped if
		// AddedToUndo is set; holes record ChangeHole instead of ChangePolygon.
		if (updateUndo || UndoAction.isOpen) {
			if (!HasBit(BaseFlags.AddedToUndo)) {
				UndoType type = UndoType.ChangePolygon;
				if (HasBit(PolygonFlags.IsHole)) {
					type = UndoType.ChangeHole;
				}
				UndoAction.Add(type, gameObject);
			}
		}
	}

	public void SetStoreyPt(int index, Vector3 storeyPt, bool requestUpdate = true, bool updateUndo = false)
	{
		// Clip to parent polygon region if one exists
		BaseObject parent = GetOwner();
		// Inside a room, a point outside the room's outline is pulled to the closest point on that
		// outline, in 2D.
		if (parent is ArchRoom) {
			Vector2[] parentPts = (parent as ArchRoom).outlineIgnoreOpenings;
			Vector2 pt2 = Utils.To2D(storeyPt);
			if (Utils.PtInPolygon(pt2, parentPts) != InOutEnum.IN){
				pt2 = Utils.ClosestPtOnPolygon(pt2, ref parentPts);
				storeyPt = Utils.To3D(pt2);
			}
		}

		// Convert to local pt
		Vector3 localPt = ToLocalPt(storeyPt);

		// An unchanged point records no undo and queues no update.
		if (!Utils.AlmostEqual(localPt, edges[index].startPt))
		{
			PrepareUndo(updateUndo);

			edges[index].SetPos(localPt);
			
			// Requests a recentre as well, which UpdateAll applies later, so local coordinates
			// stay stable while several corners are edited in a row.
			if (requestUpdate)
				RequestUpdate(true);
		}
	}

	/// <summary>
	/// updateUndo is not passed on, so undo is recorded here only when an action is already open.
	/// </summary>
	public void SetStoreyEndPt(int index, Vector3 storeyPt, bool requestUpdate = true)
	{
		// The end of an edge bvelongs to the next one in the cycle
		SetStoreyPt(Utils.IncMod(index, edges.Count), storeyPt, requestUpdate);
	}

	public Vector3 GetWorldPt(int index)
	{
		return ToWorldPt(edges[index].startPt);
	}

	public Vector3 GetWorldMidPt(int index)
	{
		return GetStoreyMidPt(index) + transform.parent.position;
	}

	public void SetWorldPt(int index, Vector3 worldPt, bool requestUpdate = true, bool updateUndo = false)
	{
		SetStoreyPt(index, worldPt - transform.parent.position, requestUpdate, updateUndo);
	}

	public float GetArcHeight(int index)
	{
		return edges[index].curve.arcHeight;
	}

	public void SetArcHeight(int index, float arcH)
	{
		edges[index].curve.arcHeight = arcH;
		RequestUpdate();
	}

	// Offset a boundary edge inward or outward
	public void MoveEdge(int index, Vector3 offset, bool updateUndo = false)
	{
		// Only the part of the offset perpendicular to the edge is used. With normal (1,0,0) and
		// offset (0.3,0,0.5), the corners move by (0.3,0,0).
		Vector3 normal = GetEdgeNormal(index);
		float dist = Vector3.Dot(offset, normal);
		offset = normal * dist;
		if (Utils.AlmostZero(offset,0.001f)) {
			return;
		}

		PrepareUndo(updateUndo);

		// Change the boudary position
		Vector3 newPt = GetStoreyPt(index);
		// Both corners get the same offset, but each may be clipped to the room outline separately
		// in SetStoreyPt.
		newPt += offset;
		SetStoreyPt(index, newPt, true);
		newPt = GetStoreyEndPt(index);
		newPt += offset;
		SetStoreyEndPt(index, newPt, true);
	}

	// Offset the midpoint of an edge to create an arc or concave curve
	public void CurveEdge(int index, Vector3 offset, bool updateUndo = false)
	{
		Vector3 normal = GetEdgeNormal(index);
		// The sign is flipped, so moving against the edge normal raises the arc height. For
		// example, height 0.5 moved 0.2 along the normal becomes 0.3 before snapping.
		float dist = -Vector3.Dot(offset, normal);
		if (Utils.AlmostZero(dist,0.001f))
		{
			return;
		}

		PrepareUndo(updateUndo);

		// Apply the movement on top of the curve height
		Curve curve = edges[index].curve;
		float newArcHeight = curve.arcHeight + dist;

		// Snap the height if we are close to 0
		curve.arcHeight = curve.SnapArcHeight(newArcHeight, cornerWidgetSize);

		RequestUpdate();
	}

	public void OffsetHeight(float offset)
	{
		Vector3 localPos = transform.localPosition;
		// This moves along the parent's up axis, not along the polygon normal.
		localPos.y += offset;
		transform.localPosition = localPos;
		RequestUpdate();
	}

	public void SetAndSnapAngle(float angle, bool forceSnap = false)
	{
		// forceSnap widens the step to a full turn.
		float step = 10.0f; // 360/36, so a clean multipe of the button increment
		if (forceSnap) step = 360;

		ArchRoom owner = GetOwner() as ArchRoom;
		if (owner == null) {
			Utils.SnapToMultiple(ref angle, 90, step);
		} else {
			// Disregard angle of attached walls
			WallVec wallVec = null;
			// For each straight wall, the angle is moved into that wall's frame, snapped and moved
			// back; walls are applied in turn, so each sees the result of the one before.
			while ((wallVec = owner.ForEachWallVec(wallVec)) != null) {
				if (!wallVec.IsCurved()) {
					float wallAngle = Utils.RadToDeg(wallVec.GetAngle());
					angle -= wallAngle;
					Utils.SnapToMultiple(ref angle, 90, step);
					angle += wallAngle;
				}
			}
		}
		Vector3 angles = transform.localEulerAngles;
		angles.y = angle;
		transform.localEulerAngles = angles;
		RequestUpdate();
	}

	// ------------------------------------ OUTLINE

	// Renders an array of points of our boundary, tesselating the curved lines.
	// The last point is a repeat of the first point
	public Vector3[] GetOutline(List<int> mapToOrigIndex = null)
	{
		List<Vector3> pts = new List<Vector3>();
		
		for (int i = 0; i < edges.Count; i++) {
			// Each edge adds its start and any tessellated points; the map gets the edge index for
			// the first of those and -1 for the rest. For example, one point from edge 0 and four
			// from edge 1 give 0, 1, -1, -1, -1.
			int oldCount = pts.Count;
			edges[i].curve.GetOutline(pts, IncludeEnds.Start);
			if (mapToOrigIndex != null) {
				mapToOrigIndex.Add(i);
				for (int j = oldCount + 1; j < pts.Count; j++) {
					mapToOrigIndex.Add(-1);
				}
			}
		}
		for (int i = 0; i < pts.Count; i++) {
			pts[i] = ToStoreyPt(pts[i]);
		}
		return pts.ToArray();
	}

	// ------------------------------------ UPDATE

	public virtual void RequestUpdate(bool requestRecentre = false)
	{
		// The NeedUpdate bit keeps a polygon in the shared pending list only once, however many
		// edits request updates.
		if (!HasBit(PolygonFlags.NeedUpdate)) {
			SetBit(PolygonFlags.NeedUpdate);
			pendingUpdates.Add(this);
		}
		// The recentre bit is set even when an update is already queued.
		if (requestRecentre) {
			SetBit(PolygonFlags.NeedRecentre);
		}
	}

	public virtual void DoUpdate()
	{
		ClearBit(PolygonFlags.NeedUpdate);
		UpdateWidgets();
	}

	public static void UpdateAll()
	{
		if (pendingUpdates.Count == 0) return;

		try {
			Utils.LogUpdateOverview("PolygonObject.UpdateAll: " + pendingUpdates.Count + " polygons");
			// Going backwards lets RemoveAt drop entries without shifting ones not yet visited;
			// entries added during DoUpdate land past the cursor and wait for the next call.
			for (int count = pendingUpdates.Count - 1; count >= 0; count--) {
				PolygonObject obj = pendingUpdates[count];
				bool doClear = true;
				if (obj != null){
					if (obj.HasBit(PolygonFlags.NeedRecentre)) {
						// During a touch, recentring is put off and the entry stays queued; it is
						// still rebuilt if it also needs an update.
						if (ApexTouch.IsTouching()) {
							doClear = false;
							if (!obj.HasBit(PolygonFlags.NeedUpdate)) {
								continue;
							}
						} else {
							obj.Recentre();
							Utils.LogUpdate(" Recentre polygon: " + Utils.GetUniquePath(obj.gameObject));
						}
					}
					Utils.LogUpdate(" Updating polygon: " + Utils.GetUniquePath(obj.gameObject));
					obj.DoUpdate();
				}
				
				// Destroyed objects compare equal to null in Unity and are dropped here.
				if (doClear)
					pendingUpdates.RemoveAt(count);
			}
		} catch (System.Exception e) {
			Utils.LogError("PolygonObject.UpdateAll: " + e);
			// After a failure, every queued polygon loses NeedUpdate and the list is emptied; any
			// NeedRecentre bit stays set until the next RequestUpdate queues the polygon again.
			for (int i = 0; i < pendingUpdates.Count; i++) {
				if (pendingUpdates[i] != null) {
					pendingUpdates[i].ClearBit(PolygonFlags.NeedUpdate);
				}
			}
			pendingUpdates.Clear();
		}
	}

	// -------------------------------------------------------- SERIALIZATION

	private static List<PolygonObject> pendingUpdates = new List<PolygonObject>();

	public void WritePolygon(ApexFormat io, short ioFlags = 2048)
	{
		// All paths/e are relative to the start of Building i.e. of the first IO call
		io.WriteTransform(transform);
		// ReadPolygon depends on this order: transform, then count, then for each edge its start
		// point and arc height.
		io.WriteInt(edges.Count);
		for (int i = 0; i < edges.Count; i++) {
			io.WriteVector3(edges[i].startPt);
			io.WriteFloat(edges[i].curve.arcHeight);
		}
	}

	public bool ReadPolygon(ApexFormat io, short ioFlags = 2048)
	{
		// All paths/e are relative to the start of Building i.e. of the first IO call
		io.ReadTransform(transform, false);
		int numEdge = io.ReadInt("numEdges");
		// Old widgets remain as children and are reused or destroyed by the next UpdateWidgets.
		edges.Clear();
		for (int i = 0; i < numEdge; i++) {
			AddCornerLocal(io.ReadVector3("Corner " + i));
			// Index i is valid because corner i was just added.
			SetArcHeight(i, io.ReadFloat("arcHeight " + i));
		}
		RequestUpdate();
		return true;
	}

	// -------------------------------------------------------- REPORTING

	public static void LogAll()
	{
		// Each description read also draws its debug gizmos.
		HoleObject[] holes = CameraController.self.building.GetComponentsInChildren<HoleObject>();
		if (holes == null || holes.Length == 0) {
			Utils.Log("There are no holes");
			return;
		}
		for (int i = 0; i < holes.Length; i++) {
			Utils.Log(holes[i].description);
		}
	}

}
