/*
 * Moves or resizes a placed 3D object from a 2D sketch drag, driving the shared touch state on
 * CameraController. OnInitialMove flushes wall updates, opens an undo step chosen by mode, picks
 * the object up and records its start position. Move derives the new position from the drag
 * offset, applies wall and object snapping and collision checks, and periodically stores a last
 * good position. OnStop decides whether the object is put down, returned to its last good
 * position, or, for a drag-and-drop that cannot land, removed. touchingObj and touchingParent on
 * the camera controller are read and overwritten throughout, so call order matters.
 */
using UnityEngine;
using V3 = UnityEngine.Vector3;

namespace Walkthrough2D.Sketch
{
    public class MovePlaceobject : IMovable
    {
		public V3 center { get; set; }
		public V3 initialWorldClickPosition { get; set; }
		public bool multi { get; set; }

		/// <summary>
		/// Resolved through CameraController.GetMainObject in SetupReferences, so a child object
		/// passed in is replaced by its main object.
		/// </summary>
		public ObjectInfo objectInfo { get; private set; }

		private SnapShape snapShape;
		private GameObject target3DSelection;
		/// <summary>
		/// Moving and resizing exclude each other: in resize mode Move skips snapping and never
		/// writes the position.
		/// </summary>
		private bool isMoving { get { return !isResizing; } }
		private bool isResizing;
		private bool isInsideOfStorey;

		private Camera mainCamera;

		private GameObject origSelectedObject;
		/// <summary>
		/// Set by wrapping movers such as MoveStairs and MoveResizeWidget; OnStop restores it as
		/// touchingObj after a plain move.
		/// </summary>
		public GameObject orig3DTouchObject;
		public V3 initialObjectPosition;


		private CameraController cc { get { return CameraController.self; } }
		/// <summary>
		/// The last good position is recorded only on every third frame in Move.
		/// </summary>
		private int frameInterval = 3;

		public MovePlaceobject(ObjectInfo objectInfo, bool _isResizing)
		{
			SetupReferences(objectInfo, _isResizing);
		}

		private void SetupReferences(ObjectInfo info, bool _isResizing) {
			objectInfo = CameraController.GetMainObject(info.gameObject).GetComponent<ObjectInfo>();
			target3DSelection = objectInfo.gameObject;
			snapShape = objectInfo.snapShape;
			isResizing = _isResizing;
		}

		public void OnInitialMove(V3 offsetFromCenter, W2DStructure sketcher = null)
		{
			Wall.UpdateAllOpeningOrderUpdates();
			Wall.UpdateAllMeshes();
			UndoAction.StartLongAction();

			// Resize records the parent state, drag-and-drop opens a create-object step that
			// OnStop completes or cancels, and anything else records a move.
			if (isResizing) {
				UndoAction.Add(UndoType.ResizeObject, objectInfo.gameObject, UndoActionState.SetParent);
			}
			else if (cc.isDragAndDroppingObject) {
				UndoAction.Open(UndoType.CreateObject);
			}
			else {
				UndoAction.Add(UndoType.MoveObject, objectInfo.gameObject);
			}

			cc.touchingObj = objectInfo.gameObject;
			cc.touchingParent = cc.touchingObj.transform.parent.gameObject;
			cc.touchingCanSitOnParent = true;
			cc.touchingCanSnapToParent = true;
			cc.touchingNormal = V3.up;
			// The previous selection is kept so OnStop can restore it after a plain move.
			origSelectedObject = cc.SelectObjectTemporary(target3DSelection);
			if (isMoving)
				cc.touchingObj = target3DSelection;

			objectInfo.PickUp(true);

			// Start position is center minus the grab offset, at the object's current height.
			// Example: center (2,0,3), offset (0.5,0,0) gives (1.5, y, 3).
			initialObjectPosition = center - offsetFromCenter;
			initialObjectPosition.y = objectInfo.transform.position.y;

			CameraController.EnableCollisionDetection(target3DSelection, true);
		}

		public void Move(V3 position, W2DStructure sketcher = null)
		{
            // Without a target storey nothing is moved or refreshed this frame.
            Storey targetStorey = sketcher.targetStorey;
            if (targetStorey == null)
                return;

            InputState input = sketcher.input;
			// Example: click began at (1,0,1) and is now at (1.4,0,0.8), so the object moves by
			// (0.4,0,-0.2) from initialObjectPosition, height unchanged.
			V3 prevClicksDist = position - initialWorldClickPosition;
			V3 newPosition = initialObjectPosition + prevClicksDist;
			newPosition.y = initialObjectPosition.y;

			if (isMoving) {
				cc.UpdateObjectOutOfBoundsValue();
				cc.EvaluateSnapToWall(objectInfo);
				HandleWallSnap(ref newPosition);
				objectInfo.SnapToOtherObjects(ref newPosition);
				cc.CheckCollisionWithOtherObjects(objectInfo);
			}

			objectInfo.IsSurfaceObjectSetToOutOfBounds();
			// Out-of-bounds frames never become the last good position.
			if (Time.frameCount % frameInterval == 0 && !cc.isObjectOutOfBounds) {
				cc.SetLastGoodPos(objectInfo.gameObject);
			}

			// The position is written only while the pointer is over a room of the target storey;
			// outside it the object stays put but snapping updates and refreshes still run.
			isInsideOfStorey = targetStorey.FindRoom(input.clickCurrentWorldPosition, true, false) != null;
			if (isMoving && isInsideOfStorey) {
				objectInfo.transform.position = newPosition;
			}

			objectInfo.UpdateSnap();
			cc.InformFor2DRefresh(objectInfo.gameObject);
			objectInfo.RequestGeometryUpdate(false);
		}

		/// <summary>
		/// Applies only to objects allowed on a wall or its bottom and currently parented to a wall
		/// side; it retargets the nearest wall's side and projects the position onto it, keeping
		/// the height.
		/// </summary>
		private void HandleWallSnap(ref V3 newPosition) {
			if (!CameraController.IsAllowedOnWallBottom(target3DSelection) && !CameraController.IsAllowedOnWall(target3DSelection)) {
				return;
			}

			WallSide wallSide = cc.touchingParent.GetComponent<WallSide>();
			if (wallSide == null)
				return;

			Wall nearestWall = cc.sketch.GetNearestWall(newPosition, float.MaxValue);
			if (nearestWall != null) {
				wallSide = nearestWall.GetSide(newPosition, nearestWall.arcCentre);
				cc.touchingParent = wallSide.gameObject;
			}

			float yAxis = newPosition.y;
			newPosition = wallSide.GetNearestPt(newPosition);
			newPosition.y = yAxis;

			objectInfo.TryWallsideSnap(wallSide);
			
		}

		public void OnStop(V3 position, W2DStructure sketcher = null)
		{
			// Runs first because it rewrites touchingParent and may change the height and last
			// good position that the put-down below relies on.
			bool isPossibleToSnap = CheckPossibleObjectSnap();

			bool isAbleToPutDownOnFloor = CameraController.IsAllowedOnFloor(objectInfo.gameObject);
			if (objectInfo != null) {
				objectInfo.EndMoving();
			}

			if (cc.isDragAndDroppingObject) {
				if (isMoving) {
					objectInfo.PutDown(cc.touchingParent, true, true);
				}

				// Drag-and-drop outcome: out of bounds the object is kept only if it cannot go on
				// the floor but can snap; in bounds it is kept if it can go on the floor or snap.
				// Example: a floor object dropped out of bounds is removed.
				bool isPosSnapOrPutWithValidFloor = true;

				if (cc.isObjectOutOfBounds) {
					if (isAbleToPutDownOnFloor || (!isAbleToPutDownOnFloor && !isPossibleToSnap)) {
						isPosSnapOrPutWithValidFloor = false;
					}
				}
				else {
					if (!isAbleToPutDownOnFloor && !isPossibleToSnap) {
						isPosSnapOrPutWithValidFloor = false;
					}
				}

				if (false == isPosSnapOrPutWithValidFloor) {
					RemoveObject();
				}
				else {
					UndoAction.Add(UndoType.CreateObject, objectInfo.gameObject, UndoActionState.SetPosition);
				}
			}
			else {
				// A plain move reverts when out of bounds or when there is nowhere to land;
				// otherwise, in move mode, it is put down on the current parent.
				if (cc.isObjectOutOfBounds || (!isAbleToPutDownOnFloor && !isPossibleToSnap)) {
					cc.ReturnToLastGoodPos(objectInfo.gameObject);
				}
				else if (isMoving) {
					objectInfo.PutDown(cc.touchingParent, true, true);
				}

				cc.SelectObjectTemporary(origSelectedObject);
				CameraController.EnableCollisionDetection(target3DSelection, false);
				cc.touchingObj = orig3DTouchObject;
			}

			cc.DropObjectState();
		}

		private void RemoveObject() {
			// Cancels the create-object step opened in OnInitialMove before removing the object.
			UndoAction.Cancel();
			cc.RemoveObject(objectInfo.gameObject);
			cc.InformFor2DRefresh(objectInfo.gameObject);
		}

		/// <summary>
		/// Casts from 2 units above the object straight down for 50 units through scene layers,
		/// looking for a kitchen bench. Returns true only when a bench is hit and the object is not
		/// allowed on the floor; then the height goes to the bench hit point. touchingParent is
		/// left as the bench hit's main object in that case, otherwise reset to the object's
		/// parent, and lifted one level when both object and parent have snap shapes.
		/// </summary>
		private bool CheckPossibleObjectSnap() {
			var objTransform = objectInfo.transform;
			V3 pos = objTransform.position;
			RaycastHit[] hits = Physics.RaycastAll(objTransform.position + V3.up * 2, V3.down, 50f, UnityLayer.SceneMask);

			KitchenBench hitBench = null;
			float snapY = 0;
			bool normalSnapping = false;
			for (int i = 0; i < hits.Length; i++) {
				var hit = hits[i];
				cc.touchingParent = CameraController.GetMainObject(hit.transform.gameObject);
				cc.touchingCanSitOnParent = cc.CanSitOn(cc.touchingObj, hit);
				hitBench = CameraController.GetKitchenBench(hit.transform.gameObject);
				if (hitBench != null) {
					snapY = hit.point.y;
					break;
				}
			}

			if (hitBench != null && !CameraController.IsAllowedOnFloor(objTransform.gameObject)) {
				pos.y = snapY;
				normalSnapping = true;
			}
			else {
				cc.touchingParent = cc.touchingObj.transform.parent.gameObject;
			}

			cc.touchingCanSnapToParent = CameraController.IsAllowedOnFloor(cc.touchingObj);

			var snappedObjectInfo = cc.touchingParent.GetComponent<ObjectInfo>();
			if (objectInfo != null && objectInfo.snapShape != null && snappedObjectInfo != null && snappedObjectInfo.snapShape != null) {
				cc.touchingParent = cc.touchingParent.transform.parent.gameObject;
			}

			objTransform.position = pos;

			if (normalSnapping && !cc.isObjectOutOfBounds) {
				cc.SetLastGoodPos(objectInfo.gameObject);
			}

			return normalSnapping;
		}
    }
}
