using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;


public partial class CameraController : MonoBehaviour, IMoveArrowPressed
{
	/// <summary>
	/// Opening.CanMove function but in Unity terms.
	/// 
	/// The params point, allowSnap, doMove, keepY are the same as in Opening.CanMove.
	/// </summary>
	/// <param name="wall"></param>
	/// <param name="point"></param>
	/// <param name="allowSnap"></param>
	/// <param name="doMove"></param>
	/// <param name="keepY"></param>
	/// <returns></returns>
	public bool CanMoveOpening(Opening opening, Wall wall, Vector3 point, bool allowSnap = true, bool doMove = false, bool keepY = false)
	{
		if (opening == null || wall == null || opening.emptyOpening == null)
			return false;

		opening.UpdateInitialDimensions(false);

		float pos = wall.GetDistanceFromWorldPt(point, true);
		float h = point.y - opening.GetHeightOffset();
		if (wall.storey != null)//very first object is a wall and curreentStorey is null, so crash
			h -= wall.storey.GetElevation();

		float lenHalf = opening.initialWidth / 2f;
		float heiHalf = opening.initialHeight / 2f;

		return CanMoveOpening(opening, wall, pos - lenHalf, pos + lenHalf, h - heiHalf, h + heiHalf, allowSnap, doMove, keepY);
	}

	public bool MoveOpening(Opening opening, Wall wall, float startDist, float endDist, float bottom, float top, bool allowSnap = true, bool keepY = false)
	{
		return CanMoveOpening(opening, wall, startDist, endDist, bottom, top, allowSnap, true, keepY);
	}

	public bool MoveOpening(Opening opening, Wall wall, Vector3 point, bool allowSnap = true, bool keepY = false)
	{
		return CanMoveOpening(opening, wall, point, allowSnap, true, keepY);
	}

	private bool AdjustPositionToFit(Opening opening, Wall wall, ref float startDist, ref float endDist, ref float bottom, ref float top, RectMask movableSides, bool isResizing)
	{
		float centreX = opening.initialCentreX;
		float centreY = opening.initialCentreY;

		if (isResizing == false)
		{
			centreX = (startDist + endDist) / 2f;
			centreY = (bottom + top) / 2f;
		}

		bool frontSide = false;

		List<Rect> obsRects = GetObstacleRects(wall, opening, frontSide);

		Rect opRect = new Rect();
		opRect.xMin = startDist;
		opRect.xMax = endDist;
		opRect.yMin = bottom;
		opRect.yMax = top;
		if (opening.HasBayFloor)
			opRect.yMin = 0f;
		if (opening.HasBayCeiling)
			opRect.yMax = wall.internalHeight;

		float movementDist;
		if (wall.startHeight <= wall.endHeight)
			movementDist = opRect.xMin;
		else
			movementDist = opRect.xMax;

		Rect boundaryRect = new Rect();
		boundaryRect.xMin = float.MinValue;
		boundaryRect.xMax = float.MaxValue;
		boundaryRect.yMin = 0f;
		boundaryRect.yMax = float.MaxValue;

		for (int side = 0; side < 2; side++)
		{
			WallSide wallSide = wall.GetSide(side);

			float openingStart = wall.GetDistanceFromWorldPt(wallSide.start, true);
			float openingEnd = wall.GetDistanceFromWorldPt(wallSide.end, true);

			WallStartEndSwap(ref openingStart, ref openingEnd);

			float borderLeft, borderRight, borderBottom, borderTop;
			opening.GetOpeningBorders(out borderLeft, out borderRight, out borderBottom, out borderTop, side, frontSide);

			openingStart += borderLeft;
			openingEnd -= borderRight;

			float sideMovementDist = wallSide.ConvertWallDistToSideDist(movementDist);
			float heightToWallTop = wallSide.GetPtAtDist(sideMovementDist, true).y - borderTop - opening.GetHeightOffset();

			if (openingStart > boundaryRect.xMin) boundaryRect.xMin = openingStart;
			if (openingEnd < boundaryRect.xMax) boundaryRect.xMax = openingEnd;
			if (heightToWallTop < boundaryRect.yMax) boundaryRect.yMax = heightToWallTop;
			if (borderBottom > boundaryRect.yMin) boundaryRect.yMin = borderBottom;
		}

		opRect = FitOpeningWithin(opRect, boundaryRect.xMin, boundaryRect.xMax, boundaryRect.yMin, boundaryRect.yMax, movableSides, isResizing, 0.01f);

		if (!isResizing)
		{
			if (centreX < boundaryRect.xMin + 0.05f)
				centreX = boundaryRect.xMin + 0.05f;
			else if (centreX > boundaryRect.xMax - 0.05f)
				centreX = boundaryRect.xMax - 0.05f;

			if (centreY < boundaryRect.yMin + 0.05f)
				centreY = boundaryRect.yMin + 0.05f;
			else if (centreY > boundaryRect.yMax - 0.05f)
				centreY = boundaryRect.yMax - 0.05f;
		}

		for (int i = 0; i < obsRects.Count; i++)
		{
			opRect = Utils.MoveToAvoidCollision(opRect, obsRects[i], ref boundaryRect, movableSides, isResizing, 0.1f, 0.1f);
		}

		opRect = Utils.CheckMinimumSize(opRect, movableSides, 0.1f, 0.1f);

		startDist = opRect.xMin;
		endDist = opRect.xMax;
		bottom = opRect.yMin;
		top = opRect.yMax;

		SetObjectOutOfBounds();

		if (opRect.xMin < boundaryRect.xMin - 0.01f ||
			opRect.xMax > boundaryRect.xMax + 0.01f ||
			(!opening.HasBayFloor && opRect.yMin < boundaryRect.yMin - 0.01f) ||  //floor height is stored in yMin, so check if object is out of floor on bottom.
			(!opening.HasBayCeiling && opRect.yMax > boundaryRect.yMax + 0.01f))
			return false;

		for (int i = 0; i < obsRects.Count; i++)
		{
			if (opRect.Overlaps(obsRects[i]))
				return false;
		}
		if (opRect.width < 0.099f || opRect.height < 0.099f)
			return false;

		isObjectOutOfBounds = false;
		return true;
	}

	public Rect FitOpeningWithin(Rect opRect, float xMin, float xMax, float yMin, float yMax, RectMask movableSides, bool isResizing, float snapDist)
	{
		float width = opRect.width;
		float height = opRect.height;

		if (width > xMax - xMin - snapDist && (!isResizing || movableSides.HasFlag(RectMask.LeftOrRight)))
		{
			opRect.xMin = xMin;
			opRect.xMax = xMax;
		}
		else
		{
			if (opRect.xMin < xMin + snapDist)
			{
				opRect.xMin = xMin;
				if (!isResizing || movableSides.HasFlag(RectMask.LeftOrRight))
					opRect.xMax = xMin + width;
			}
			if (opRect.xMax > xMax - snapDist)
			{
				opRect.xMax = xMax;
				if (!isResizing || movableSides.HasFlag(RectMask.LeftOrRight))
					opRect.xMin = xMax - width;
			}
		}

		if (height > yMax - yMin - snapDist && (!isResizing || movableSides.HasFlag(RectMask.TopOrBottom)))
		{
			opRect.yMin = yMin;
			opRect.yMax = yMax;
		}
		else
		{
			if (opRect.yMin < yMin + snapDist)
			{
				opRect.yMin = yMin;
				if (!isResizing || movableSides.HasFlag(RectMask.TopOrBottom))
					opRect.yMax = yMin + height;
			}
			if (opRect.yMax > yMax - snapDist)
			{
				opRect.yMax = yMax;
				if (!isResizing || movableSides.HasFlag(RectMask.TopOrBottom))
					opRect.yMin = yMax - height;
			}
		}

		return opRect;
	}

	public bool WallStartEndSwap(ref float start, ref float end)
	{
		bool swapped = false;

		if (Utils.AlmostZero(end, 0.001f)) end = 0f;
		if (Utils.AlmostZero(start, 0.001f)) start = 0f;

		if (start > end)
		{
			Utils.Swap(ref start, ref end);
			swapped = true;
		}

		return swapped;
	}

	public List<Rect> GetObstacleRects(Wall wall, Opening current, bool includeArchs)
	{
		List<Opening> openings = wall.openings;
		List<Rect> obsRects = new List<Rect>(openings.Count);

		float current_borderLeft, current_borderRight, current_borderBottom, current_borderTop;
		current.GetOpeningBorders(out current_borderLeft, out current_borderRight, out current_borderBottom, out current_borderTop, 0, includeArchs);

		float opp_borderLeft, opp_borderRight, opp_borderBottom, opp_borderTop;
		current.GetOpeningBorders(out opp_borderLeft, out opp_borderRight, out opp_borderBottom, out opp_borderTop, 1, includeArchs);

		for (int oi = 0; oi < openings.Count; oi++)
		{
			Opening opening = openings[oi];
			if (opening == current)
				continue;

			Rect ca = opening.GetParametricRect(0, includeArchs);
			ca.xMin -= current_borderRight;
			ca.xMax += current_borderLeft;
			ca.yMax += current_borderBottom;
			ca.yMin -= current_borderTop;

			Rect cb = opening.GetParametricRect(1, includeArchs);
			cb.xMin -= opp_borderRight;
			cb.xMax += opp_borderLeft;
			cb.yMax += opp_borderBottom;
			cb.yMin -= opp_borderTop;

			ca = Utils.RectUnion(ca, cb);

			if (opening.HasBayFloor)
				ca.yMin = 0f;
			if (opening.HasBayCeiling)
				ca.yMax = wall.internalHeight;

			ca.xMin = Utils.SnapToZero(ca.xMin, 0.001f);
			ca.yMin = Utils.SnapToZero(ca.yMin, 0.001f);
			ca.xMax = Utils.SnapToZero(ca.xMax, 0.001f);
			ca.yMax = Utils.SnapToZero(ca.yMax, 0.001f);

			obsRects.Add(ca);
		}

		return obsRects;
	}

	public float GetCeilingWorldHeight(Storey storey = null)
	{
		if (storey == null) storey = currentStorey;
		if (storey == null) return 0f;
		return GetStoreyElevation(storey) + GetCeilingHeight(storey);
	}

	public void AdjustObjectBasedOnPlacement(GameObject root, GameObject obj)
	{
		if (IsAllowedOnCeiling(root))
		{
			Transform scaleNode = obj.transform.parent;
			if (scaleNode == null || !scaleNode.CompareTag("ScaleNode")) scaleNode = root.transform;

			Utils.GetRelativeColliderBBox(obj, scaleNode, out var min, out var max);
			Vector3 pos = obj.transform.localPosition;
			pos.y -= max.y;
			obj.transform.localPosition = pos;
		}

		if (IsAllowedOnWall(root))
		{
			Transform scaleNode = obj.transform.parent;
			if (scaleNode == null || !scaleNode.CompareTag("ScaleNode")) scaleNode = root.transform;

			Utils.GetRelativeColliderBBox(obj, scaleNode, out var min, out var max);
			Vector3 pos = obj.transform.localPosition;
			pos.z -= max.z; // NOTE: should be min.z but we use max for backwards compatibility
			obj.transform.localPosition = pos;
		}
	}

	/// <summary>
	/// Instantiate an internal/prefab architectural object(or object with configurable dimensions).
	/// </summary>
	/// <returns>Can return null</returns>
	public GameObject InstantiateObject(string name, GameObject prefab, GameObject placeHolder = null, bool isDuplicating = false)
	{
		if (prefab == null) return null;

		// root mostly exists just to have a consistent node to dump shared components
		// as the scalenode and its childrens all not synced
		GameObject root;
		GameObject scaleNode = null;

		if (placeHolder != null)
		{
			root = placeHolder;
			scaleNode = Utils.FindChildWithTag(root, "ScaleNode");
			if (scaleNode != null)
			{
				Utils.DestroyChildren(scaleNode);
			}
		}
		else
		{
			// NOTE: cant use shared instantiate as it wont work for not-found-yet decor items
			root = Multiplayer.Instantiate(ReadIFC.self.swappedPrefab, null, null, -1);
		}

		root.name = name;

		if (scaleNode == null)
			scaleNode = (GameObject)Instantiate(ReadIFC.self.scaleNodePrefab, root.transform, false);

		bool hadHoles = false;
		ObjectInfo selectedInfo = null;
		if (isDuplicating)
		{
			GameObject main = GetMainObject(prefab);
			if (main != null)
			{
				selectedInfo = main.GetComponent<ObjectInfo>();
				if (selectedInfo != null)
				{
					hadHoles = selectedInfo.HasHoles();
					if (hadHoles)
					{
						// we must remove holes from old object so some of them(due to snapping logic) dont go to new one
						// this must be done before new object is instantiated so new object will not contain any holes
						// otherwise Awake() is called and its hard to work around that
						selectedInfo.RemoveHoles();
					}
				}
			}
		}

		// creates the mesh we will be dragging and cloning to make walls/floors etc.
		GameObject obj = (GameObject) Instantiate(prefab, scaleNode.transform, false);
		obj.name = prefab.name; // remove "clone"

		if (hadHoles && selectedInfo != null)
		{
			selectedInfo.UpdateHoles();
		}

		if (!Application.isEditor) highlighter.RemoveHighlight(obj);

		ObjectInfo objInfo = obj.GetComponent<ObjectInfo>();
		ObjectInfo rootInfo = root.GetComponent<ObjectInfo>();
		if (rootInfo != null) rootInfo.RequestGeometryUpdate();

		if (objInfo != null && rootInfo != null)
		{
			rootInfo.InheritFrom(objInfo);
			
			var sInfo = ObjectIdMap.Find(root);
			if (sInfo != null)
			{
				Vector3 dimensions = sInfo.extents * 2;
				if (scaleNode != null)
				{
					dimensions.x *= scaleNode.transform.localScale.x;
					dimensions.y *= scaleNode.transform.localScale.y;
					dimensions.z *= scaleNode.transform.localScale.z;
				}
				
				rootInfo.SetSize(dimensions, false);
			}
		}

		if (!isDuplicating)
		{
			Utils.GetRelativeColliderBBox(obj, scaleNode.transform, out var min, out var max);
			var centerOffset = (min + max) / 2f;
			centerOffset.y = 0;

			obj.transform.localPosition -= centerOffset;
			AdjustObjectBasedOnPlacement(root, obj);
		}

		ObjectIdMap.AddInstance(obj);

		if (placeHolder == null)
		{
			rootInfo.Init();
		}

		if (rootInfo.currentVariant >= 0)
		{
			rootInfo.ApplyVariant(rootInfo.currentVariant);
		}

		return root;
	}

	// The built-in prefab of a catalogue object whose geometry the app makes itself (index: its ObjectGeomType),
	// or null for an object that is downloaded
	public GameObject GetInternalItemByIndex(int index)
	{
		ReadIFC prefabs = ReadIFC.self;
		if (prefabs == null)
			return null;
		switch ((ObjectGeomType)index)
		{
			case ObjectGeomType.ColumnAuto:
				return prefabs.columnPrefab;
			case ObjectGeomType.Beam:
				return prefabs.beamPrefab;
			case ObjectGeomType.Stairs:
				return prefabs.stairsPrefab;
			default:
				return null;
		}
	}

	public GameObject StartImportingObject(string url, string name = null, SharedObjectInfo sharedInfo = null, Transform parent = null, bool interactive = true)
	{
		if (url != null)
		{
			if (name == null)
			{
				name = Path.GetFileNameWithoutExtension(url);
			}
			if (sharedInfo == null || sharedInfo.uniqueId < 0)
			{
				sharedInfo = ObjectIdMap.FindByURL(url);
			}
		}
		
		if (name == null || sharedInfo == null)
			return null;

		if (interactive) createdNewItem = true;

		// special shared objects
		var internalItem = GetInternalItemByIndex((int)sharedInfo.geomType);
		if (internalItem != null)
		{
			GameObject obj = ImportObject(internalItem, null, interactive);
			if (obj != null)
			{
				ObjectInfo info = null;
				if (obj != null)
				{
					info = obj.GetComponent<ObjectInfo>();
				}

				if (info != null)
				{
					info.uniqueId = sharedInfo.uniqueId;

					string newName = name;
					if (name != "")
					{
						char firstChar = name.First();
						newName = firstChar.ToString().ToUpper() + name.Substring(1);
					}

					info.name = newName;
					info.dimensions = sharedInfo.extents * 2;
					info.snapSides = sharedInfo.snapSides;
					info.Init();

					var internalColumn = info.GetColumn();
					if (internalColumn != null)
					{
						internalColumn.flags = sharedInfo.columnFlags;
					}

					var stairs = info.GetStairs();
					if (stairs != null)
					{
						stairs.SetType(sharedInfo.stairType);
						if (info.snapShape != null) info.snapShape.UpdateSnapShape();
						OrientNewObject(obj);
					}
				}

				return obj;
			}
		}

		// instances first
		GameObject existingInstance = ObjectIdMap.FindInstanceByURL(url);
		if (existingInstance != null)
			return ImportObject(existingInstance, null, interactive, true);

		GameObject root;
		GameObject placeHolder = null;
		if (sharedInfo.geomType == ObjectGeomType.ColumnAsset)
		{
			// we make bounding box resize the column itself -> but we may get specific values sent over network via shared dict
			root = ImportObject(ReadIFC.self.columnPrefab, null, interactive);
		}
		else
		{
			// create placeholder
			root = Multiplayer.Instantiate(ReadIFC.self.swappedPrefab, name, parent);
			GameObject scaleNode = (GameObject) Instantiate(ReadIFC.self.scaleNodePrefab, root.transform, false);

			// create a simple placeholder object
			placeHolder = GameObject.CreatePrimitive(PrimitiveType.Cube);
			placeHolder.AddComponent<GameObjectMaterialsCleaner>();
			placeHolder.transform.SetParent(scaleNode.transform, false);
			placeHolder.transform.localPosition = new Vector3(0, sharedInfo.centre.y, 0);
			placeHolder.transform.localScale = sharedInfo.extents * 2f;
		}
		
		
		var rootInfo = root.GetComponent<ObjectInfo>();
		rootInfo.uniqueId = sharedInfo.uniqueId;
		rootInfo.dimensions = sharedInfo.extents * 2;
		rootInfo.snapSides = sharedInfo.snapSides;
		rootInfo.isPlaceHolder = true;
		if (placeHolder != null)
		{
			AdjustObjectBasedOnPlacement(root, placeHolder);
		}
		rootInfo.Init();
		
		var column = rootInfo.GetColumn();
		if (column != null)
		{
			column.flags = sharedInfo.columnFlags;
		}

		if (url != null)
		{
			QueueAssetDownload(url, root);
		}

		if (interactive)
		{
			PrepareInteractivePlacement(root);
			highlighter.UpdateHighlight(null);
		}

		return root;
	}

	/// <summary>
	/// Instantiate an internal/prefab architectural object(or object with configurable dimensions) and mark it for interactive placement
	/// </summary>
	/// <returns>Can return null</returns>
	public GameObject ImportObject(GameObject prefab, GameObject placeHolder = null, bool startInteractive = true, bool isDuplicating = false)
	{
		if (prefab == null || currentStorey == null)
			return null;

		GameObject obj = InstantiateObject(prefab.name, prefab, placeHolder, isDuplicating);

		if (placeHolder == null)
		{
			// make sure no other object is picked up
			if (startInteractive)
			{
				if (touchingObj != null)
					this.RemoveObject(touchingObj, true);

				// just in case, if touching object is a false positive
				Deselect();
			}
			
			obj.transform.SetParent(currentStorey.transform, false);
		}

		ObjectInfo info = obj.GetComponent<ObjectInfo>();

		if (startInteractive)
		{
			PrepareInteractivePlacement(obj);

			if (info != null)
			{
				var flippable = info.GetSnappableDynamicObject();
				if (flippable != null && flippable.HasPreviouslySelected())
				{
					flippable.InheritProperties();
				}
			}
		}

		highlighter.UpdateHighlight(null);

		if (info != null)
		{
			info.isPlaceHolder = false;

			info.UpdateHoles();

			if (info.CutsHoles())
			{
				info = obj.transform.parent.GetComponent<ObjectInfo>();
				if (info != null) info.UpdateHoles();
			}
		}

		return obj;
	}

	/// <summary>
	/// Instantiate object from path and mark for interactive placement
	/// </summary>
	/// <returns>Can return null</returns>
	public GameObject ImportObject(string path)
	{
		var obj = (GameObject) Resources.Load(path);
		if (obj == null) return null;
		return ImportObject(obj, startInteractive: true);
	}

	public void RemoveObject(GameObject obj, bool isInteractive = true)
	{
		if (isInteractive && !CanDelete(obj))
			return;

		if (selectedObj == obj)
		{
			Deselect();
			poController.pouiHandler.ResetSelectedObject();
		}

		if (touchingObj == obj)
			touchingObj = null;

		if (touchingParent == obj)
			touchingParent = null;

		if (touchingLastGoodParent == obj)
			touchingLastGoodParent = null;

		if (obj == null)
			return;

		var baseObject = obj.GetComponent<BaseObject>();
		var baseWall = GetSelectedWall(obj);

		if (baseObject != null)
		{
			if (baseWall == null)
			{
				// this could have been a dynamic object or an opening
				// dont touch dynamic wall deletion as it wont aff them walls sends them to special storage anyway... therefore this is a temp fix
				baseObject.isBeingDeleted = true;
			}
		}

		if (!isInteractive)
		{
			// runtime rebuilding usually deletes objects via Destroy()
			// some objects will  call OnDelete() within their individual OnDestroy()
			// since some objects have certain deleting and undeleting methods, we will not call OnDestroy here, but let objects deal with deleting from storey lists in their own OnDestroy

			if (baseObject is Storey storey)
			{
				DeleteStorey(storey, isInteractive);
				return;
			}
			
			if (baseObject is DampnessObject damp)
			{
				dampnessHandler.DeleteDampness(damp);
				return;
			}

			if (!CanDelete(obj))
			{
				// ReadIFC.cs Step2 does a check to avoid deleting required architectural objects in the scene on rebuilding
				// we dont want to destroy project specific architectural objects aswell
				return;
			}
		}
		
		Multiplayer.RemoveNetId(obj);

		// safe check, dont want to delete furniture etc with Destroy
		Opening opening = GetOpening(obj);
		if (opening == null)
		{
			// architecture objects might not necessarily create materials at the start
			// therefor we must not destroy it if they have been instantiated

			bool hasMatRef = GetMaterialReference(obj) != null;
			Utils.DestroyMeshes(obj, false, !hasMatRef); // destroys children with tag ScaleNode
		}

		ObjectInfo objInfo = baseObject as ObjectInfo;
		if (objInfo != null)
		{
			SceneTrackers.DestroyObject(objInfo);

			if ((isInteractive || UndoAction.isOpen) && !objInfo.HasBit(BaseFlags.AddedToUndo))
			{
				UndoAction.Add(UndoType.DeleteObject, obj, 1024);
			}
			else
			{
				if (UndoAction.isOpen)
				{
					// just in case some of this objects children ballance forward on their own, add them right away
					UndoNode this_node = UndoAction.FindCurrentNode(obj, 1024);
					for (int ci = 0; ci < obj.transform.childCount; ci++)
					{
						Transform child = obj.transform.GetChild(ci);
						if (child == null || child.GetComponent<ObjectInfo>() == null) continue;
						UndoAction.Add(UndoType.DeleteObject, child.gameObject, 1024, true, this_node);
					}
				}
			}

			// delete object from the storey
			if (objInfo.snapShape != null) objInfo.snapShape.Unsnap();
			objInfo.OnMoved(); // remove snaps
			objInfo.DestroyDimensionLines();

			// if not picked up, pick up now. This is needed because picked up objects are stored in
			// a different storey lists while it is in transit, so placed components won't be the children of Storey anymore
			// doing this stops those objects from being orphaned and forgottten in scene.
			if (!objInfo.HasBit(ObjectFlags.IsPickedUp))
				objInfo.PickUp(false, true, false);
			objInfo.UnsnapFromAllObjects(true);

			// The code deletes the components of this object which have been snapped to other objects.
			ObjectInfo next = null;
			while ((next = objInfo.ForEachDescendantObject(next, true)) != null)
			{
				next.RemoveFromStoreyList();
			}
		}

		if (obj.CompareTag("Swapped"))
		{
			GameObject geo;
			if ((geo = GetGeometryObject(obj)) != null)
			{
				ObjectIdMap.RemoveInstance(geo);
				SharedObjectInfo sInfo = ObjectIdMap.Find(obj);
				int downloadIndex = -1;
				if (sInfo != null && sInfo.instances.Count == 0)
				{
					downloadIndex = this.FindQueuedAsset(sInfo.url);
				}

				if (downloadIndex >= 0)
				{
					// last instance of project specific stuff has been deleted - cancel its download
					CancelObjectDownload(downloadIndex);
				}
			}
		}

		SkirtingObj skirting = baseObject as SkirtingObj;
		HoleObject hole = baseObject as HoleObject;
		if (skirting != null)
		{
			skirting.skirting.EnableSkirting(false, isInteractive);
		}
		else if (opening != null)
		{
			MainSystem.inBayObjects.OnOpeningDelete(opening);
			opening.Delete(isInteractive);
		}
		else if (baseWall != null)
		{
			Wall.DeleteWall(baseWall, true, isInteractive);
		}
		else if (hole != null)
		{
			HoleObject.DeleteHole(hole, isInteractive);
		}
		else
		{
			Destroy(obj);
		}
	}

	void CamForward(float dist, bool isStrafe = false, Vector3? focalPoint = null)
	{
		var camTransform = GetCameraTransform();

		Vector3 forward = camTransform.forward;

		if (cam.orthographic)
		{
			cam.orthographicSize -= dist * orthoZoomScale;
			cam.orthographicSize = Mathf.Max(cam.orthographicSize, 0.1f);
		}
		else
		{
			if (isStrafe)
			{
				forward = camTransform.right;
			}
			else
			{
				forward = camTransform.forward;
			}

			if (focalPoint != null)
			{
				forward = Camera.main.ScreenPointToRay(focalPoint.Value).direction;
				if (!aerialMode)
				{
					forward.y = 0;
				}
			}
			
			// can always hust zoom and ignore wall checking
			if (aerialMode)
			{
				// good
			}
			else
			{
				forward.y = 0;
				forward.Normalize();
			}


			#region Forward Collisions detection

			if (dist == 0) return;

			if (Time.deltaTime > 0f)
			{
				float forwardDist = dist / Time.deltaTime;
				float sign = Mathf.Sign(forwardDist);

				// dont care about objects we wont cross or nudge into
				var hits = Physics.RaycastAll(camTransform.position, forward * sign, Mathf.Abs(dist));
					
				forwardDist = Mathf.Abs(forwardDist); // better this way

				foreach (var hit in hits)
				{
					if (hit.distance < forwardDist && hit.transform.CompareTag("WallSide"))
						forwardDist = hit.distance;
				}

				forwardForce = forward * forwardDist * sign; // store
			}

			#endregion (Forward Collisions detection)

			if (isStrafe)
			{
				DetectDoor(dist > 0 ? camTransform.right : -camTransform.right);
			}
			else
			{
				DetectDoor(dist > 0 ? camTransform.forward : -camTransform.forward);
			}

		}
		
		UpdateSelectedDimensions();
	}
	void CamTurn(float angle, bool toTheLeft)
	{
		if (angle == 0)
		{
			return;
		}

		Vector3 eulerAngles = transform.eulerAngles;

		if (toTheLeft)
			angle = -angle;

		eulerAngles.y += angle;

		cameraStartAngle += angle;

		transform.eulerAngles = eulerAngles;
		UpdateSelectedDimensions();
	}
	public Camera GetCamera()
	{
		if (sketchMode && sketch.isActive) return sketch.structure.mainCamera;
		if (previewMode && preview.isActive) return preview.structure.mainCamera;
		return cam;
	}
	public Transform GetCameraTransform()
	{
		if (!VR.IsVR())
		{
			return GetCamera().transform;
		}
		else if (VR.useCardboardSDK)
		{
			return VR.CardboardHeadTransform;
		}
		else
		{
			return transform;
		}
	}

	public float GetObjectOnCeilingHeight(GameObject obj)
	{
		if (IsAllowedOnCeiling(obj))
			return GetCeilingHeight();
		return 0;
	}

	#region Other functions
	void OnPressEscapeFunction()
	{
		if (Input.GetKeyDown(KeyCode.Escape))
		{
			if (vrRef.IsVR())
			{
				SetVR(false);
			}
			else
			{
				if (Screen.fullScreen)
				{
					WindowsHelper.self.DoFullScreen(false);
				}
				else
				{
					if (Application.platform == RuntimePlatform.WebGLPlayer)
					{
						Application.Quit(); // try, nothing happens ?
					}
				}
			}
		}
	}

	void OnApplicationFocus(bool focus)
	{
		ApexTouch.OnFocus(focus);
	}
	#endregion

	#region Unity Events

	void OnDrawGizmos()
	{
		snapOpening.OnDrawGizmos(currentStorey);
	}

	public void OnScreenSizeChanged()
	{
		MainSystem.area2D.sideBar.UpdateGroupMaterials();
	}

	#endregion

	public void ToggleFPS()
	{
		isFpsActive = !isFpsActive;
		fpsText.SetActive(isFpsActive);
	}
}
