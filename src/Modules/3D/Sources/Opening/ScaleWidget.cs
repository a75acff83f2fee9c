using UnityEngine;
using System.Collections.Generic;

// The resize gizmo of the selected object or opening: a handle on each face of its box (faces) and, for round
// columns, handles on its outline (edges: on the side at left, right, back, front, and on the bottom and top rim),
// both indexed by ScaleFace. Dragging a handle resizes the target with the opposite side held in place
// (CameraController in 3D, MoveResizeWidget in the sketch); ResizeHandler drives the same scaling from the
// size sliders through PreScale / StoreChildPositions / UpdateScale / PostScale.
public class ScaleWidget : MonoBehaviour
{
	public GameObject[] faces;
	public GameObject[] edges;
	public Material normalMaterial;
	public Material highlightMaterial;

	[HideInInspector]
	public bool isScaling = false;
	[HideInInspector]
	public Vector3 startMin;			// bbox of the target, in its local space, when the scaling started
	[HideInInspector]
	public Vector3 startMax;

	const int Left = (int)ScaleFace.Left, Right = (int)ScaleFace.Right, Down = (int)ScaleFace.Down,
			  Up = (int)ScaleFace.Up, Back = (int)ScaleFace.Back, Front = (int)ScaleFace.Front;
	static readonly Vector3[] faceDirs = { Vector3.left, Vector3.right, Vector3.down, Vector3.up, Vector3.back, Vector3.forward };
	const float rim = 0.70710678f;		// the rim handles sit on the circle, half way between right and front
	static readonly Vector3[] edgeDirs = { Vector3.left, Vector3.right, new Vector3(rim, -1, rim), new Vector3(rim, 1, rim), Vector3.back, Vector3.forward };

	const float minSize = 0.05f;			// smallest size an object can be scaled down to, in m
	const float handleSizePerMetre = 0.04f;	// handle size for each metre between camera and widget
	const float minHandleSize = 0.03f;
	const float maxHandleSize = 0.25f;

	class ChildPosition
	{
		public Transform child;
		public Vector3 ratio;			// position within the parent's bbox, 0..1 on each axis
	}

	SimpleTransform origTransform = new SimpleTransform();	// pose and dimensions of the target at rest
	GameObject origTarget;
	GameObject sketchSelection;
	bool _isUsingScaleWidget = false;

	GameObject scaleTarget;				// object being scaled (by handle or by ResizeHandler)
	Opening scaleOpening;				// opening being resized by handle
	int grabbedHandle = -1;
	bool grabbedIsEdge = false;
	Vector3 dragStart;
	Vector3 dragNormal;
	float openingStart, openingEnd, openingBottom, openingTop;

	Vector3 pivotRatios = new Vector3(0.5f, 0.0f, 0.5f);	// point of the bbox that stays in place
	Vector3 originRatios = new Vector3(0.5f, 0.0f, 0.5f);	// where the target's origin lies in its bbox
	Transform childOwner;
	readonly List<ChildPosition> childPositions = new List<ChildPosition>();

	CameraController cc { get { return CameraController.self; } }

	// true while a handle is held; the touch end clears it (CameraController.DoSingleTouchEnd), which finishes the drag
	public bool isUsingScaleWidget
	{
		get { return _isUsingScaleWidget; }
		set
		{
			_isUsingScaleWidget = value;
			if (!value && grabbedHandle >= 0 && cc != null && !cc.is2DMode)
			{
				EndDrag();
			}
		}
	}

	void Awake()
	{
		CreateHandles();
		InitialiseMaterials();
	}

	void CreateHandles()
	{
		if (faces == null || faces.Length == 0)
		{
			faces = new GameObject[faceDirs.Length];
			for (int i = 0; i < faces.Length; i++)
			{
				faces[i] = CreateHandle("ScaleFace" + i);
			}
		}
		if (edges == null || edges.Length == 0)
		{
			edges = new GameObject[edgeDirs.Length];
			for (int i = 0; i < edges.Length; i++)
			{
				edges[i] = CreateHandle("ScaleEdge" + i);
			}
		}
	}

	GameObject CreateHandle(string handleName)
	{
		GameObject handle = GameObject.CreatePrimitive(PrimitiveType.Cube);
		handle.name = handleName;
		handle.tag = "ScaleWidget";
		handle.layer = gameObject.layer;
		handle.transform.SetParent(transform, false);
		return handle;
	}

	public void InitialiseMaterials()
	{
		Shader shader = Shader.Find("Unlit/Color");
		if (shader == null)
		{
			shader = Shader.Find("Standard");
		}
		if (normalMaterial == null)
		{
			normalMaterial = new Material(shader);
			normalMaterial.name = "ScaleWidgetNormal";
			normalMaterial.color = new Color(0.16f, 0.59f, 0.94f);
		}
		if (highlightMaterial == null)
		{
			highlightMaterial = new Material(shader);
			highlightMaterial.name = "ScaleWidgetHighlight";
			highlightMaterial.color = new Color(1.0f, 0.6f, 0.1f);
		}
		CreateHandles();
		foreach (GameObject handle in faces)
		{
			Utils.SetObjectMaterial(handle, normalMaterial);
		}
		foreach (GameObject handle in edges)
		{
			Utils.SetObjectMaterial(handle, normalMaterial);
		}
	}

	// In the sketch the widget follows the object selected there rather than the 3D selection
	public void SetSketchSelection(GameObject obj)
	{
		sketchSelection = obj;
	}

	GameObject GetTarget()
	{
		if (sketchSelection != null)
		{
			return sketchSelection;
		}
		if (cc == null || cc.is2DMode)
		{
			return null;
		}
		return cc.selectedObj;
	}

	// Records the pose and size of the object (default: the current target) that scaling starts from.
	// A handle grabbed by StartScaling that hasn't scaled anything yet is let go of.
	public void UpdateOrigTransform(GameObject obj = null)
	{
		if (obj == null)
		{
			obj = GetTarget();
		}
		if (!isScaling && scaleOpening == null && grabbedHandle >= 0)
		{
			ReleaseHandle();
			_isUsingScaleWidget = false;
			scaleTarget = null;
		}
		if (obj == null || (isScaling && obj == scaleTarget))
		{
			return;
		}
		TakeOrigTransform(obj);
	}

	void TakeOrigTransform(GameObject obj)
	{
		origTarget = obj;
		origTransform.position = obj.transform.position;
		origTransform.rotation = obj.transform.rotation;
		ObjectInfo objInfo = obj.GetComponent<ObjectInfo>();
		origTransform.scale = objInfo != null ? objInfo.dimensions : obj.transform.lossyScale;
	}

	public void UpdateWidget()
	{
		UpdateWidgetTarget(GetTarget());
	}

	// Fits the handles to obj (an object or an opening); hides the widget if obj can't be resized
	public void UpdateWidgetTarget(GameObject obj)
	{
		if (obj == null)
		{
			gameObject.SetActive(false);
			return;
		}
		ObjectInfo objInfo = obj.GetComponent<ObjectInfo>();
		Opening opening = objInfo == null ? CameraController.GetOpening(obj, false) : null;
		if (objInfo != null && FitToObject(objInfo))
		{
			gameObject.SetActive(true);
		}
		else if (opening != null && opening.wall != null)
		{
			FitToOpening(opening);
			gameObject.SetActive(true);
		}
		else
		{
			gameObject.SetActive(false);
		}
	}

	bool FitToObject(ObjectInfo objInfo)
	{
		SharedObjectInfo shared = ObjectIdMap.Find(objInfo.gameObject);
		if ((shared != null ? shared.scaleType : objInfo.scaleType) == ScaleType.Fixed)
		{
			return false;
		}
		Transform t = objInfo.transform;
		GetObjectBBox(objInfo, out Vector3 min, out Vector3 max);
		Vector3 half = Vector3.Scale((max - min) / 2, t.lossyScale);
		transform.position = t.TransformPoint((min + max) / 2);
		transform.rotation = t.rotation;
		PlaceHandles(half);

		for (int i = 0; i < faces.Length && i < faceDirs.Length; i++)
		{
			faces[i].SetActive(IsDirectionAllowed(objInfo, shared, t.rotation * faceDirs[i]));
		}
		Column column = objInfo.GetColumn();
		bool isRound = column != null && column.GetShape() == ColumnFlags.Round;
		for (int i = 0; i < edges.Length && i < edgeDirs.Length; i++)
		{
			edges[i].SetActive(isRound && IsDirectionAllowed(objInfo, shared, t.rotation * EdgeDragDir(i)));
		}
		return true;
	}

	void FitToOpening(Opening opening)
	{
		Wall wall = opening.wall;
		opening.GetEndPoints(out Vector3 start, out Vector3 end);
		Vector3 along = end - start;
		along.y = 0;
		if (along.sqrMagnitude < 1e-8f)
		{
			along = Vector3.right * 1e-4f;
		}
		Vector3 centre = (start + end) / 2;
		centre.y = opening.bottom + opening.GetHeightOffset() + opening.Height() / 2;

		Vector3 right = wall.transform.TransformDirection(along.normalized);
		transform.position = wall.transform.TransformPoint(centre);
		transform.rotation = Quaternion.LookRotation(Vector3.Cross(right, Vector3.up), Vector3.up);
		PlaceHandles(new Vector3(along.magnitude / 2, opening.Height() / 2, wall.thickness / 2));

		faces[Right].SetActive(true);
		faces[Left].SetActive(true);
		faces[Front].SetActive(false);
		faces[Back].SetActive(false);
		faces[Up].SetActive(!opening.mustStayOnCeiling);
		faces[Down].SetActive(!opening.mustStayOnFloor);
		foreach (GameObject edge in edges)
		{
			edge.SetActive(false);
		}
	}

	void PlaceHandles(Vector3 half)
	{
		transform.localScale = Vector3.one;
		float size = GetHandleSize();
		for (int i = 0; i < faces.Length && i < faceDirs.Length; i++)
		{
			Vector3 dir = faceDirs[i];
			Transform face = faces[i].transform;
			face.localPosition = Vector3.Scale(dir, half) + dir * (size * 0.25f);
			face.localRotation = Quaternion.FromToRotation(Vector3.up, dir);
			face.localScale = new Vector3(size, size * 0.25f, size);
		}
		for (int i = 0; i < edges.Length && i < edgeDirs.Length; i++)
		{
			Vector3 dir = EdgeDragDir(i);
			Transform edge = edges[i].transform;
			edge.localPosition = Vector3.Scale(edgeDirs[i], half) + dir * (size * 0.25f);
			edge.localRotation = Quaternion.FromToRotation(Vector3.up, dir);
			edge.localScale = new Vector3(size * 0.5f, size * 0.5f, size * 0.5f);
		}
	}

	// edges always pull outwards, across the column
	static Vector3 EdgeDragDir(int i)
	{
		Vector3 dir = edgeDirs[i];
		dir.y = 0;
		return dir.normalized;
	}

	float GetHandleSize()
	{
		Camera camera = cc != null && cc.cam != null ? cc.cam : Camera.main;
		if (camera == null)
		{
			return maxHandleSize / 2;
		}
		float size;
		if (camera.orthographic)
		{
			size = camera.orthographicSize * handleSizePerMetre;
		}
		else
		{
			size = (camera.transform.position - transform.position).magnitude * handleSizePerMetre;
		}
		return Mathf.Clamp(size, minHandleSize, maxHandleSize);
	}

	static void GetObjectBBox(ObjectInfo objInfo, out Vector3 min, out Vector3 max)
	{
		if (!objInfo.GetLocalBBox(out min, out max) || (max - min).sqrMagnitude < 1e-8f)
		{
			Vector3 dims = objInfo.dimensions;
			min = new Vector3(-dims.x / 2, 0.0f, -dims.z / 2);
			max = new Vector3( dims.x / 2, dims.y,  dims.z / 2);
		}
	}

	// id: index into faces. pos: the face's direction in the object's own axes (Vector3.right, ...);
	// normal: that direction in the world; faceIndex: the face of the box that the handle sits on
	public void GetFaceWidgetInfo(int id, out Vector3 pos, out Vector3 normal, out int faceIndex, GameObject obj)
	{
		pos = faceDirs[Mathf.Clamp(id, 0, faceDirs.Length - 1)];
		normal = obj != null ? obj.transform.rotation * pos : pos;
		faceIndex = id;
	}

	// May the object grow or shrink on its side facing 'normal' (world space)?
	public bool IsDirectionAllowed(ObjectInfo objInfo, SharedObjectInfo shared, Vector3 normal)
	{
		if (objInfo == null)
		{
			return false;
		}
		if ((shared != null ? shared.scaleType : objInfo.scaleType) == ScaleType.Fixed)
		{
			return false;
		}
		// the side it stands on (or hangs from) stays where it is
		if (CameraController.IsOnCeiling(objInfo.gameObject))
		{
			if (normal.y > 0.7f)
			{
				return false;
			}
		}
		else if (normal.y < -0.7f)
		{
			return false;
		}
		// nor can it grow into a wall it is snapped to
		if (!objInfo.CanSinkIntoWalls())
		{
			Vector3 pos = objInfo.transform.position;
			WallSide[] walls = { objInfo.snappedWall, objInfo.snappedWall2, objInfo.snappedWall3 };
			foreach (WallSide wallSide in walls)
			{
				if (wallSide != null && Vector3.Dot(normal, wallSide.GetNormal(pos)) < -0.7f)
				{
					return false;
				}
			}
		}
		return true;
	}

	int FindHandle(GameObject obj, out bool isEdge)
	{
		isEdge = false;
		if (obj == null)
		{
			return -1;
		}
		int index = System.Array.IndexOf(faces, obj);
		if (index >= 0)
		{
			return index;
		}
		index = System.Array.IndexOf(edges, obj);
		isEdge = index >= 0;
		return index;
	}

	GameObject GetGrabbedHandle()
	{
		if (grabbedHandle < 0)
		{
			return null;
		}
		return grabbedIsEdge ? edges[grabbedHandle] : faces[grabbedHandle];
	}

	bool GrabHandle()
	{
		ReleaseHandle();
		grabbedHandle = FindHandle(cc != null ? cc.touchingObj : null, out grabbedIsEdge);
		if (grabbedHandle < 0)
		{
			return false;
		}
		GameObject handle = GetGrabbedHandle();
		dragStart = cc.startHitPt;
		dragNormal = handle.transform.up;
		Utils.SetObjectMaterial(handle, highlightMaterial);
		return true;
	}

	void ReleaseHandle()
	{
		Utils.SetObjectMaterial(GetGrabbedHandle(), normalMaterial);
		grabbedHandle = -1;
		grabbedIsEdge = false;
	}

	// How far the pointer has dragged the grabbed handle along its normal
	bool GetDragDistance(Ray ray, out float dist)
	{
		dist = 0;
		Vector3 planeNormal = Vector3.Cross(dragNormal, Vector3.Cross(ray.direction, dragNormal));
		if (planeNormal.sqrMagnitude < 1e-8f)
		{
			return false;
		}
		planeNormal.Normalize();
		float denom = Vector3.Dot(planeNormal, ray.direction);
		if (Mathf.Abs(denom) < 1e-5f)
		{
			return false;
		}
		float t = Vector3.Dot(planeNormal, dragStart - ray.origin) / denom;
		if (t < 0)
		{
			return false;
		}
		dist = Vector3.Dot(ray.origin + ray.direction * t - dragStart, dragNormal);
		return true;
	}

	//
	// Objects
	//

	// Starts scaling the target by the handle being touched (CameraController.touchingObj); DoScaling does the scaling
	public void StartScaling()
	{
		GameObject target = GetTarget();
		ObjectInfo objInfo = target != null ? target.GetComponent<ObjectInfo>() : null;
		if (objInfo == null)
		{
			return;
		}
		isScaling = false;
		Prepare(target);
		if (!GrabHandle())
		{
			return;
		}

		// the opposite side stays put; on the other axes, keep the sides that can't move
		SharedObjectInfo shared = ObjectIdMap.Find(target);
		Quaternion rot = target.transform.rotation;
		Vector3 pivot = new Vector3(0.5f, 0.5f, 0.5f);
		for (int axis = 0; axis < 3; axis++)
		{
			Vector3 axisDir = Vector3.zero;
			axisDir[axis] = 1;
			bool plusAllowed = IsDirectionAllowed(objInfo, shared, rot * axisDir);
			bool minusAllowed = IsDirectionAllowed(objInfo, shared, rot * -axisDir);
			if (plusAllowed && !minusAllowed)
			{
				pivot[axis] = 0;
			}
			else if (minusAllowed && !plusAllowed)
			{
				pivot[axis] = 1;
			}
		}
		Vector3 dir = grabbedIsEdge ? EdgeDragDir(grabbedHandle) : faceDirs[grabbedHandle];
		for (int axis = 0; axis < 3; axis++)
		{
			if (dir[axis] > 0)
			{
				pivot[axis] = 0;
			}
			else if (dir[axis] < 0)
			{
				pivot[axis] = 1;
			}
		}
		StoreChildPositions(target.transform, pivot);
		isUsingScaleWidget = true;
	}

	public void DoScaling(Ray ray)
	{
		if (scaleTarget == null || scaleOpening != null || grabbedHandle < 0)
		{
			return;
		}
		ObjectInfo objInfo = scaleTarget.GetComponent<ObjectInfo>();
		if (objInfo == null || !GetDragDistance(ray, out float dist))
		{
			return;
		}
		isScaling = true;
		Vector3 size = startMax - startMin;
		Vector3 dims = origTransform.scale;
		float factor;
		int axis = 0;
		Vector3 dir = grabbedIsEdge ? EdgeDragDir(grabbedHandle) : faceDirs[grabbedHandle];
		if (grabbedIsEdge && Mathf.Abs(dir.x) > 0.01f && Mathf.Abs(dir.z) > 0.01f)
		{
			// rim handle: pulls the diameter out along the diagonal
			float diagonal = new Vector2(size.x, size.z).magnitude;
			factor = Mathf.Max(minSize, diagonal + dist) / Mathf.Max(diagonal, 1e-4f);
			dims.x *= factor;
			dims.z *= factor;
		}
		else
		{
			axis = Mathf.Abs(dir.y) > 0.5f ? 1 : (Mathf.Abs(dir.z) > 0.5f ? 2 : 0);
			factor = Mathf.Max(minSize, size[axis] + dist) / Mathf.Max(size[axis], 1e-4f);
			dims[axis] *= factor;
		}

		SharedObjectInfo shared = ObjectIdMap.Find(scaleTarget);
		ScaleType scaleType = shared != null ? shared.scaleType : objInfo.scaleType;
		Column column = objInfo.GetColumn();
		bool isRound = column != null && column.GetShape() == ColumnFlags.Round;
		if (scaleType == ScaleType.AspectOverall)
		{
			dims = origTransform.scale * factor;
		}
		else if ((scaleType == ScaleType.AspectFlat || isRound) && axis != 1)
		{
			dims.x = origTransform.scale.x * factor;
			dims.z = origTransform.scale.z * factor;
		}

		UpdateScale(dims, scaleTarget);
		cc.UpdateObjectOutOfBoundsValue();
	}

	// Gets obj ready to be scaled (by ResizeHandler's sliders): its pose, size and bbox now are what the scaling works from
	public void PreScale(GameObject obj)
	{
		if (obj == null || obj.GetComponent<ObjectInfo>() == null)
		{
			return;
		}
		Prepare(obj);
		isScaling = true;
	}

	void Prepare(GameObject obj)
	{
		ObjectInfo objInfo = obj.GetComponent<ObjectInfo>();
		TakeOrigTransform(obj);
		scaleTarget = obj;
		GetObjectBBox(objInfo, out startMin, out startMax);
		Vector3 size = startMax - startMin;
		for (int axis = 0; axis < 3; axis++)
		{
			originRatios[axis] = size[axis] > 1e-6f ? -startMin[axis] / size[axis] : 0.5f;
		}
		StoreChildPositions(obj.transform, new Vector3(0.5f, 0.0f, 0.5f));
	}

	// Remembers which point of t's bbox stays in place (offset: 0..1 on each axis) and where t's children are
	public void StoreChildPositions(Transform t, Vector3 offset)
	{
		pivotRatios = offset;
		childOwner = t;
		childPositions.Clear();
		ObjectInfo objInfo = t != null ? t.GetComponent<ObjectInfo>() : null;
		if (objInfo == null)
		{
			return;
		}
		GetObjectBBox(objInfo, out Vector3 min, out Vector3 max);
		Vector3 size = max - min;
		for (int i = 0; i < t.childCount; i++)
		{
			Transform child = t.GetChild(i);
			if (!CameraController.IsObject(child.gameObject))
			{
				continue;
			}
			Vector3 pos = child.localPosition;
			ChildPosition childPos = new ChildPosition();
			childPos.child = child;
			childPos.ratio = new Vector3(size.x > 1e-6f ? (pos.x - min.x) / size.x : 0.5f, 0,
										 size.z > 1e-6f ? (pos.z - min.z) / size.z : 0.5f);
			childPositions.Add(childPos);
		}
	}

	// Puts the children stored by StoreChildPositions back at the same place relative to t's (new) size
	public void UpdateChildPositions(Transform t)
	{
		if (t == null || t != childOwner)
		{
			return;
		}
		ObjectInfo objInfo = t.GetComponent<ObjectInfo>();
		if (objInfo == null)
		{
			return;
		}
		GetObjectBBox(objInfo, out Vector3 min, out Vector3 max);
		Vector3 size = max - min;
		foreach (ChildPosition childPos in childPositions)
		{
			if (childPos.child == null || childPos.child.parent != t)
			{
				continue;
			}
			Vector3 pos = childPos.child.localPosition;
			pos.x = min.x + childPos.ratio.x * size.x;
			pos.z = min.z + childPos.ratio.z * size.z;
			childPos.child.localPosition = pos;
		}
		objInfo.UpdateChildHeights();
	}

	// Sets obj's size to dims (local space), keeping the pivot point of its bbox where it was
	public void UpdateScale(Vector3 dims, GameObject obj, bool updateWidget = true)
	{
		ObjectInfo objInfo = obj != null ? obj.GetComponent<ObjectInfo>() : null;
		if (objInfo == null)
		{
			return;
		}
		if (obj != scaleTarget || obj != origTarget)
		{
			Prepare(obj);
		}
		Stairs stairs = objInfo.GetStairs();
		Curve curve = objInfo.GetCurve();
		if (stairs != null && curve != null && curve.IsCurved())
		{
			// curved stairs also bend about their curve: let the object work out its move
			objInfo.SetSize(dims, pivotRatios, originRatios);
		}
		else
		{
			if (!objInfo.SetSize(dims))
			{
				return;
			}
			Vector3 origDims = origTransform.scale;
			Vector3 ratio = new Vector3(origDims.x > 1e-6f ? dims.x / origDims.x : 1,
										origDims.y > 1e-6f ? dims.y / origDims.y : 1,
										origDims.z > 1e-6f ? dims.z / origDims.z : 1);
			Vector3 pivot = startMin + Vector3.Scale(pivotRatios, startMax - startMin);
			Vector3 pivotWorld = origTransform.position + origTransform.rotation * pivot;
			Vector3 pos = pivotWorld - obj.transform.rotation * Vector3.Scale(pivot, ratio);
			if (stairs != null || objInfo.GetColumn() != null)
			{
				pos.y = origTransform.position.y;
			}
			obj.transform.position = pos;
			objInfo.RequestGeometryUpdate(false);
			if (cc != null && CameraController.sceneHighlighter != null)
			{
				CameraController.sceneHighlighter.UpdateHighlight(obj, true);
			}
		}
		UpdateChildPositions(obj.transform);
		if (updateWidget)
		{
			UpdateWidget();
		}
	}

	// Ends a scaling of obj
	public void PostScale(GameObject obj)
	{
		ReleaseHandle();
		isScaling = false;
		_isUsingScaleWidget = false;
		scaleTarget = null;
		childOwner = null;
		childPositions.Clear();
		ObjectInfo objInfo = obj != null ? obj.GetComponent<ObjectInfo>() : null;
		if (objInfo != null)
		{
			objInfo.UpdateHoles();
			UpdateOrigTransform(obj);
		}
	}

	//
	// Openings
	//

	// Starts resizing the target opening by the handle being touched
	public void StartOpeningScaling()
	{
		GameObject target = GetTarget();
		Opening opening = target != null ? CameraController.GetOpening(target, false) : null;
		if (opening == null || opening.wall == null || !GrabHandle())
		{
			return;
		}
		if (grabbedIsEdge)
		{
			ReleaseHandle();
			return;
		}
		opening.StartChanging(UndoType.ResizeOpening);
		scaleOpening = opening;
		openingStart = opening.startDist;
		openingEnd = opening.endDist;
		openingBottom = opening.bottom;
		openingTop = opening.top;
		isScaling = true;
		isUsingScaleWidget = true;
	}

	public void DoOpeningScaling(Ray ray)
	{
		if (scaleOpening == null || grabbedHandle < 0 || !GetDragDistance(ray, out float dist))
		{
			return;
		}
		Opening opening = scaleOpening;
		float start = openingStart;
		float end = openingEnd;
		float bottom = openingBottom;
		float top = openingTop;
		switch (grabbedHandle)
		{
			case Right:
				end = Mathf.Max(openingEnd + dist, start + Opening.minWidth);
				break;
			case Left:
				start = Mathf.Min(openingStart - dist, end - Opening.minWidth);
				break;
			case Up:
				top = Mathf.Clamp(openingTop + dist, bottom + Opening.minHeight, Mathf.Max(opening.wall.internalHeight, bottom + Opening.minHeight));
				break;
			case Down:
				bottom = Mathf.Clamp(openingBottom - dist, 0, top - Opening.minHeight);
				break;
			default:
				return;
		}
		cc.MoveOpening(opening, opening.wall, start, end, bottom, top, true, false);
		UpdateWidget();
		cc.InformOpeningRefresh(opening, false);
	}

	// The handle was let go of in 3D: drop the object (or back where it was, if it doesn't fit) or end the opening's change
	void EndDrag()
	{
		if (scaleOpening != null)
		{
			Opening opening = scaleOpening;
			scaleOpening = null;
			ReleaseHandle();
			isScaling = false;
			opening.EndChanging();
			cc.InformOpeningRefresh(opening, false);
			UpdateWidget();
			return;
		}

		GameObject obj = scaleTarget;
		if (obj == null)
		{
			PostScale(null);
			return;
		}
		ObjectInfo objInfo = obj.GetComponent<ObjectInfo>();
		if (objInfo != null && objInfo.HasBit(ObjectFlags.IsPickedUp))
		{
			if (cc.isObjectOutOfBounds)
			{
				cc.ReturnToLastGoodPos(obj);
			}
			else
			{
				GameObject parent = cc.touchingParent;
				if (parent == null && objInfo.storey != null)
				{
					parent = objInfo.storey.gameObject;
				}
				objInfo.PutDown(parent);
			}
		}
		cc.ClearObjectOutOfBounds();
		CameraController.EnableCollisionDetection(obj, false);
		PostScale(obj);
		cc.InformFor2DRefresh(obj);
		UpdateWidget();
	}
}
