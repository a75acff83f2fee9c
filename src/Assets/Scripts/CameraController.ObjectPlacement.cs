using UnityEngine;
#if !UNITY_WEBGL
#endif
#if UNITY_IOS && !UNITY_EDITOR
using AOT;
#endif
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using TMPro;
using UnityEngine.UI;
using System.Linq;
using Rnd = UnityEngine.Random;
using Thread = System.Threading.Thread;

public partial class CameraController : UnityEngine.MonoBehaviour, IMoveArrowPressed {
	void OrientNewObject(GameObject obj) {
		if (obj == null) return;
		var objInfo = obj.GetComponent<ObjectInfo>();
		if (objInfo == null) return;

		var camTrans = GetCameraTransform();
		var angles = obj.transform.eulerAngles;
		angles.y = camTrans.eulerAngles.y;
		if (objInfo != null) {
			var stairs = objInfo.GetStairs();
			if (stairs != null) {
				if (stairs.curve.IsCurved()) {
					float sign = stairs.curve.arcClockwise ? 1 : -1;
					float chordAngle = Utils.RadToDeg(stairs.curve.ArcAngle()) / 2;
					angles.y += sign * chordAngle;
				}
				angles.y -= 90;
			}
			angles.y = objInfo.SnapAngle(angles.y, 90, 45, true);
		}
		obj.transform.eulerAngles = angles;
	}

	void PrepareInteractivePlacement(GameObject obj) {
		// orient new object (angled with camera through snapping, but in a horizontal plane)
		OrientNewObject(obj);

		// treat the object like any object being dragged
		touchingObj = obj;
		isPlacingObject = true;
		isDragAndDroppingObject = true;

		// appear only after first mouse position is set
		touchingObj.SetActive(false);
		touchingObjPixelOffset = Vector3.zero;
		touching3DOffset = Vector3.zero;
		Deselect();// so that the highlighter does not touch the drag and drop
	}

	public bool CanSitOn(GameObject obj, RaycastHit hit) {
		if (obj.CompareTag("Swapped")) {
			var swappedObj = ObjectIdMap.Find(obj);
			if (swappedObj != null && swappedObj.CanSitOn(hit))
				return true;
		} else {
			if (CanStandOn(hit)) {
				return true;
			}
		}
		return false;
	}
	
	void DebugCollisions(string name, ObjectInfo objInfo) {
	}

	public void SetLastGoodPos(GameObject obj = null) {
		if (obj == null)
			obj = touchingObj;
		touchingObjLastGoodPos = obj.transform.position;
		touchingObjLastGoodRot = obj.transform.rotation;
		touchingLastGoodParent = touchingParent;
		ObjectInfo objInfo = obj.GetComponent<ObjectInfo>();
		if (objInfo != null) {
			touchingObjLastGoodSize = objInfo.dimensions;
			touchingLastGoodSnap = objInfo.snappedWall;
			touchingLastGoodSnap2 = objInfo.snappedWall2;
			touchingLastGoodSnap3 = objInfo.snappedWall3;
		}
	}
	
	public void ReturnToLastGoodPos(GameObject obj = null) {
		if (obj == null)
			obj = touchingObj;
		if (IsObjectWidget(obj))
			obj = selectedObj;
		obj.transform.position = touchingObjLastGoodPos;
		obj.transform.rotation = touchingObjLastGoodRot;

		var opening = GetOpening(obj);	// prior coroutine-set may require resync
		if (opening != null)
			opening.wall.NeedUpdate();

		ObjectInfo objInfo = obj.GetComponent<ObjectInfo>();
		if (objInfo != null) {
			objInfo.SetSize(touchingObjLastGoodSize, false);
			objInfo.SnapToWall(touchingLastGoodSnap, touchingLastGoodSnap2, touchingLastGoodSnap3, true);
			objInfo.PutDown(touchingLastGoodParent);
			objInfo.UpdateHoles();
			var props = objInfo.GetSnappableDynamicObject();
			if (props != null) {
				props.SendPropertiesToConnectedObjects();
			}
			
			scaleWidget.UpdateChildPositions(obj.transform);
			scaleWidget.UpdateWidget();
		}
		DropObjectState();
		highlighter.UpdateHighlight(obj, false);
	}

	public bool UpdateObjectOutOfBoundsValue() {
		var sideCollisionDetected = !touchingCanSitOnParent && !touchingCanSnapToParent;
		return isObjectOutOfBounds = isObjectColliding || tooManyWallSideCollisions || sideCollisionDetected;
	}

	public void MovePastedObject(GameObject pastedObject, GameObject parent, Vector3 hitPos, bool moveObject = true) {
		// Checking null is necessary when pasting between Restart
		if (pastedObject == null) {
			copyPasteController.canPasteObject = false;
			return;
		}

		#region Opening
		var opening = GetOpening(pastedObject);
		if (opening != null) {
			if (GetSelectedWall(parent) == null) {
				copyPasteController.canPasteObject = false;
				return;
			}

			var pos = hitPos;
			if (sketchMode) {
				float elevation = opening.wall.storey.GetElevation();
				pos.y = copyPasteController.copiedOpeningHeight + elevation;
			}
			var wall = opening.wall;
			copyPasteController.canPasteObject = MoveOpening(opening, wall, pos, false);
			if (moveObject) {
				UndoAction.Add(UndoType.Paste, pastedObject, (short)UndoFlag.ElementCreation);
			}
		}
		#endregion

		#region ObjectInfo
		var info = GetObjectInfo(pastedObject);
		if (info != null) {
			copyPasteController.canPasteObject = info.CanMoveTo(parent, hitPos);
			if (moveObject) {
				if (parent.CompareTag("Swapped")) {
					// set the Y position of the object to the height of the swap object so that when they land, they are not in the swapped object.
					float swapAdjustment = parent.GetComponent<ObjectInfo>().dimensions.y + parent.transform.position.y;
					info.transform.position = new Vector3(hitPos.x, swapAdjustment, hitPos.z);
				}
				else {
					info.transform.position = hitPos;
				}
				
				info.UpdateWallMount();
				
				// anything sitting right on the floor. Make sure it has hit a floor and it does not snap to a wall backside
				if (IsAllowedOnWallBottom(info.gameObject)) {
					var newHeight = parent.transform.position.y;
					info.transform.position = new Vector3(hitPos.x, newHeight, hitPos.z);
					
					// only snap to forward wallSide, don't snap to backward wallSide
					info.SnapToWall(
						parent.GetComponent<BaseObject>().GetComponent<WallSide>(),
						null,
						null,
						true);
				}

				touchingNormal = Vector3.up;
				var hitPosComponent = parent.GetComponent<WallSide>();
				if (hitPosComponent != null) {
					touchingNormal = hitPosComponent.GetNormal(hitPos);
				}
				else if (parent.GetComponent<Ceiling>() != null)
					touchingNormal = -Vector3.up;
				
				touchingParent = parent;
				#region pseudo object hit test
				// pseudo object hit test
				if (sketchMode && GetKitchenBench(parent) != null) {
					touchingCanSitOnParent = CanSitOnKitchenSurface(info);
				}
				#endregion

				parent = copyPasteController.FindProperParent(parent);

				// To update the hole from the moved object.				
				var objInfo = parent.GetComponent<ObjectInfo>();
				if (objInfo != null)
					objInfo.UpdateHoles();

				this.pastedObject = pastedObject;
				EnableCollisionDetection(this.pastedObject, true);
				Utils.CallMethodNextFrame(() => this.pastedObject = null);

				UndoAction.Add(UndoType.Paste, pastedObject, (short)UndoFlag.ElementCreation);
				StartCoroutine(DisableCollisionDetection(info));
				if (info.GetKitchenBench() == null && info.GetStairs() == null)
					SceneTrackers.CreateObject(info);
			}
		}
		#endregion
	}

	IEnumerator DisableCollisionDetection(ObjectInfo objInfo) {
		yield return new WaitForSeconds(0.1f);
		if (objInfo != null)
			EnableCollisionDetection(objInfo.gameObject, false);
	}

	WallSide FindWallHit(ref RaycastHit hit, Wall wall, Ray ray) {
		if (wall == null)
			return null;
		var farPt = ray.origin + ray.direction * 1000f;
		wall.GetSides(out var wallSide, out var otherSide);
		wallSide.GetIntersectionPt(out var wallHit, ray.origin, farPt);
		if (wall.WhichSideIsPointOn(ray.origin, wallHit) != 0) {
			wallSide = otherSide;
			wallSide.GetIntersectionPt(out wallHit, ray.origin, farPt);
			if (wall.WhichSideIsPointOn(ray.origin, wallHit) != 1)
				return null;
		}
		hit.point = wallHit;
		hit.normal = wallSide.GetNormal(wallHit);
		hit.distance = Vector3.Dot(wallHit - ray.origin, ray.direction);
		return wallSide;
	}

	public void AttachObjectToMouse() {
		if (touchingObj == null)
			return;

		var screenPtWithOffset = Input.mousePosition + touchingObjPixelOffset;
		var ray = cam.ScreenPointToRay(screenPtWithOffset);
		
		if (isTapDroppingPlaceObject && hasMoved && !IsOverUI())
			touchingObj.SetActive(true);//only show once moved

		var prevActive = touchingObj.activeSelf;
		var opening = GetOpening(touchingObj);
		if (opening == null)
			touchingObj.SetActive(false);

		var widgetPrevActive = widgetRoot.activeSelf;
		widgetRoot.SetActive(false);
		
		RaycastHit hit;
		
		GameObject mainHitObject = null;
		#region raycast
		bool touchingCanSitOnParent = false;
		bool didHit = Physics.Raycast(ray, out hit, Mathf.Infinity, UnityLayer.SceneMask);
		attachObjectToMouseHit = hit;
		
		touchingObj.SetActive(prevActive);
		widgetRoot.SetActive(widgetPrevActive);

		if (!didHit) {
			if (opening != null) {
				var wallHitSide = FindWallHit(ref hit, opening.wall, ray);
				if (wallHitSide == null) {
					SetObjectOutOfBounds();
					return;
				}
				mainHitObject = wallHitSide.gameObject;
				touchingCanSitOnParent = false;
			}
			else {
				isObjectOutOfBounds = true;
				return;
			}
		}
		else {
			mainHitObject = GetMainHitObject(hit);
			touchingCanSitOnParent = CanSitOn(touchingObj, hit);
		}
		#endregion
		
		var pos = hit.point - touching3DOffset;
		
		var prevOutOfBoundsValue = isObjectOutOfBounds;
		UpdateObjectOutOfBoundsValue();
		
		var objInfo = touchingObj.GetComponent<ObjectInfo>();
		DebugCollisions(mainHitObject.name, objInfo);

		Stairs stairs = null;
		if (objInfo != null) {
			stairs = objInfo.GetStairs();
			if (this.touchingCanSitOnParent || touchingCanSnapToParent)
				EvaluateSnapToWall(objInfo);

			// same Y for multi-objects, so stacking-based snapping goes all to the floorheight that gets determined by ray hit, not by this initial objInfo.transform.position.
			objInfo.SnapToOtherObjects(ref pos);
			CheckCollisionWithOtherObjects(objInfo);
		}
		#region aerial mode
		if (aerialMode && IsAllowedOnCeiling(touchingObj)) {
			// Remark: In aerial mode, anything with the mountedOnCeiling flag should be allowed and be mountable to the ceiling.
			// A bit like "wallMounted" objects, they can be mounted to anything.
			if (currentStorey == null || !currentStorey.ContainsPoint(touchingObj.transform.position))
				SetObjectOutOfBounds();

		}
		#endregion
		if (isObjectOutOfBounds != prevOutOfBoundsValue && opening == null)
			highlighter.UpdateHighlight(null, false);
		if (!isObjectOutOfBounds)
			SetLastGoodPos();
		
		touchingNormal = hit.normal;
		touchingParent = mainHitObject;
		this.touchingCanSitOnParent = touchingCanSitOnParent;
		touchingCanSnapToParent = false;
		#region aerial mode
		if (aerialMode && IsAllowedOnCeiling(touchingObj) && touchingParent.GetComponent<Ceiling>() == null && wallSideCollision1 == null) {
			// Place anything onto the ceiling as long as it's not on top of a wall or a ceiling

			var horPlane = new Plane(Vector3.up, new Vector3(0, GetCeilingWorldHeight(), 0));
			horPlane.Raycast(ray, out var enter);
			pos = ray.GetPoint(enter);
			touchingNormal = -Vector3.up;
			this.touchingCanSitOnParent = true;

			// if contained in a bay, mount to ceiling of the bay
			ArchRoom bayForCeiling = null;
			if (currentStorey != null)
				bayForCeiling = currentStorey.FindRoom(pos, false, false);
			if (bayForCeiling != null) {
				touchingParent = bayForCeiling.ceilingObj;
				var mesh = Utils.GetObjectMesh(bayForCeiling.ceilingObj, false);
				if (mesh != null && Utils.PtInMeshXZ(pos, mesh, out float cellY, out touchingNormal)) {
					pos.y = currentStorey.GetElevation() + cellY;
				}
			}

			if (wallSideCollision1 != null) {
				touchingParent = wallSideCollision1.gameObject;
			}
			else if (bayForCeiling == null) {
				SetObjectOutOfBounds();
				return;
			}
		}
		if (aerialMode) {
			ShowCeilingFixtures(ShouldShowCeilingFixtures(touchingObj));
		}
		#endregion
		
		if (objInfo != null) {
			var newStorey = GetStorey(touchingParent);
			if (newStorey != objInfo.storey) {
				// moves between storeys
				objInfo.UnsnapFromAllObjects(true);
				if (newStorey != null && objInfo.storey != null) {
					pos.y += newStorey.GetElevation() - objInfo.storey.GetElevation();
					objInfo.transform.SetParent(newStorey.transform, true);
				}
				objInfo.AddToStoreyList(newStorey);
				if (stairs != null)
					stairs.RequestUpdateHeights();
			}

			var moveHandleSnapDist = ScreenCMToWorld(moveHandleSnapDistCM, pos);
			
			objInfo.OnMoved(ref pos, moveHandleSnapDist);
		}

		EnableCollisionDetection(touchingObj);

		var skirting = touchingParent.GetComponent<SkirtingObj>();
		var wall = touchingParent.GetComponent<Wall>();
		var touchingParentOpening = GetOpening(touchingParent);
		var wallSide = touchingParent.GetComponent<WallSide>();
		var sideWallSide = wallSide;
		var parentInfo = touchingParent.GetComponent<ObjectInfo>();

		// wall lower than the room's raised floor: use the other side
		if (sideWallSide != null && !sideWallSide.isCap) {
			var room = sideWallSide.room;
			if (room != null && sideWallSide.wall.internalHeight < room.floorHeightOffset) {
				var otherSide = sideWallSide.otherSide;
				if (otherSide != null)
					sideWallSide = otherSide;
			}
		}

		if (skirting != null) {
			if (!Utils.HasAnyBit((int)GetObjectPlacement(touchingObj), (int)(MountMode.WallSurface | MountMode.CarryAnyObject))) {
				sideWallSide = skirting.skirting.GetWallSide();
			}
		}
		else if (touchingParentOpening != null && touchingParentOpening.wall != null && !IsAllowedOnWall(touchingObj) && !IsAllowedOnWallBottom(touchingObj)) {
			var trans = GetCameraTransform();
			var side = touchingParentOpening.wall.WhichSideIsPointOn(trans.position, pos);
			sideWallSide = touchingParentOpening.GetWallSide(side);
		}
		else if (wall != null && !IsAllowedOnWall(touchingObj) && !IsAllowedOnWallBottom(touchingObj)) {
			var trans = GetCameraTransform();
			sideWallSide = wall.GetSide(trans.position, pos);
			if (objInfo != null) {
				if (sideWallSide == null || !sideWallSide.IsInterior()) {
					this.touchingCanSitOnParent = false;
				}
			}
			if (GetStorey(touchingParent) != GetStorey(selectedObj)) {// selected may be null
				sideWallSide = null;
			}
		}
		else if (parentInfo != null && this.touchingCanSitOnParent && IsAllowedOnObjectSide(touchingObj) && Utils.GetMajorAxis(touchingNormal) != 1) {
			// different rules to align items on object's side. necessary for things like kitchen benches
			Utils.FaceHorizontalNormal(touchingObj.transform, touchingNormal);
			var snapAnchor = Utils.FindChildWithTag(GetGeometryObject(touchingObj), "SinkAnchor");
			if (snapAnchor) {
				var anchorOffset = snapAnchor.transform.position - objInfo.transform.position;
				// convert into the object's own space
				anchorOffset = objInfo.transform.InverseTransformVector(anchorOffset);
				pos += anchorOffset.z * touchingNormal;
			}
		}
		else if (objInfo != null && IsAllowedOnObjectSide(objInfo.gameObject) && Utils.GetMajorAxis(touchingNormal) == 1 && touchingParent.CompareTag("Swapped")) {
			// item on top of a swap item, no snapping
			this.touchingCanSitOnParent = false;
		}

		if (opening != null) {

			#region move object out of wall
			if (wallSide == null || sideWallSide.wall != opening.wall) {
				// cast from pos to wall normal direction
				Wall plane = opening.wall;
				var hit2 = new RaycastHit();
				var planeSide = FindWallHit(ref hit2, plane, ray);
				if (planeSide != null) {
					if (sideWallSide == null || hit2.distance < hit.distance) {
						// actually raycast the plane but just snap to the side
						if (sideWallSide != null && planeSide.IsPtOnSide(hit2.point))
							sideWallSide = null;
						if (sideWallSide == null) {
							sideWallSide = planeSide;
							wall = sideWallSide.wall;
							hit = hit2;
							pos = hit2.point;
						}
					}
				}
			}
			#endregion

			var isRectangled = opening.HasBayCeiling || opening.HasBayFloor;

			if (sideWallSide != null && MoveOpening(opening, sideWallSide.wall, pos, true, isRectangled)) {
				touchPosition = pos;
				
				// display the dist between wall and opening
				var cameraTransform = GetCameraTransform();
				var side2 = opening.wall.WhichSideIsPointOn(cameraTransform.position, pos);
				opening.ShowDistanceLinesFromWall(true, side2);
				
				prevDraggedOpening = opening;
			}
			
			SelectionMenuDelegate3D.Instance.UpdateResizeData();
			scaleWidget.UpdateWidget();
			return;
		}
		
		if (sideWallSide != null) {
			touchingNormal = sideWallSide.GetNormal(pos);
			if (IsAllowedOnWall(touchingObj)) {
				// on a concave curved wall, push the object out by the arc height of its width
				if (sideWallSide != null && sideWallSide.IsCurved() && !sideWallSide.IsCurvedConvex()) {
					Utils.GetRelativeColliderBBox(GetGeometryObject(touchingObj), touchingObj.transform, out var min, out var max, null);
					float chordHeight = Utils.ChordToArcHeight(max.x - min.x, sideWallSide.radius, false);
					pos += chordHeight * touchingNormal;
				}
				Utils.FaceHorizontalNormal(touchingObj.transform, touchingNormal);
			}
			else if (objInfo != null && sideWallSide.IsInterior()) {
				var wallSideStorey = sideWallSide.GetStorey();
				if (wallSideStorey != null) {
					pos.y = wallSideStorey.GetElevation();
					if (IsAllowedOnCeiling(touchingObj)) {
						pos.y += sideWallSide.GetCeilingHeight(pos);
						touchingCanSnapToParent = true;
					}
					else if (sideWallSide.room != null && sideWallSide.room.isInterior) {
						pos.y += sideWallSide.room.floorHeightOffset;
					}
				}

				if (objInfo.CanSinkIntoWalls()) {
					var horizontalPlane = new Plane(Vector3.up, new Vector3(0, pos.y, 0));
					var origY = pos.y;
					horizontalPlane.Raycast(ray, out var intersectionDistance);
					pos = ray.GetPoint(intersectionDistance);

					var wallSideDist = sideWallSide.DistFromWall(pos);
					var wallSideRatio = sideWallSide.ArcRatio(pos);
					var wallSideRatio2 = Mathf.Clamp(wallSideRatio, 0, 1);
					pos = sideWallSide.GetPtAtRatio(wallSideRatio2);
					if (wallSideRatio != wallSideRatio2)
						touchingNormal = sideWallSide.GetNormal(pos);
					if (wallSideDist < -sideWallSide.wall.thickness / 2)
						wallSideDist = -sideWallSide.wall.thickness / 2;
					pos += wallSideDist * touchingNormal;

					// restore the height before the raycast
					pos.y = origY;
				}
				
				if (IsAllowedOnFloor(touchingObj)) {
					touchingCanSnapToParent = true;
				}

				objInfo.TryWallsideSnap(sideWallSide);
				objInfo.SetBit(ObjectFlags.AutoSink);
			}
			else if (IsAllowedOnWallBottom(touchingObj)) {
				if (!sideWallSide.IsInterior()) {
					SetObjectOutOfBounds();
					this.touchingCanSitOnParent = false;
					Utils.FaceHorizontalNormal(touchingObj.transform, touchingNormal);
				}
			}
		}

		#region object to object snapping
		if (objInfo != null && objInfo.snapShape != null && parentInfo != null && parentInfo.snapShape != null) {
			touchingParent = touchingParent.transform.parent.gameObject;
			touchingCanSnapToParent = IsAllowedOnFloor(touchingObj);
			// the first time a snappabledynamic object is found to fit into the box;
			if (!objInfo.IsConnected(parentInfo) && objInfo.SnapToObject(parentInfo)) {
				// it has fit the first time. after this, it always sticks to the connectorSocket
				touchingObjPixelOffset = objInfo.GetPixelOffsetToBase(Input.mousePosition, out touching3DOffset);
				pos = touchingObj.transform.position;
			}
		}
		#endregion
		touchingObj.transform.position = pos;
		if (objInfo != null)
			objInfo.UpdateSnap(true);

		scaleWidget.UpdateOrigTransform();
		scaleWidget.UpdateWidget();
	}
	
	public void CheckCollisionWithOtherObjects(ObjectInfo objInfo) {
		for (var i = 0; i < objectCollisions.Count; i++) {
			// does not allow mid-air overlap unless they are connected
			if (!objInfo.IsConnectedViaJoiner(objectCollisions[i])) {
				SetObjectOutOfBounds();
				break;
			}
		}
	}

	public void EvaluateSnapToWall(ObjectInfo objInfo) {
		if (objInfo == null)
			return;
		
		if (wallSideCollision1 == null) {
			wallSideCollision1 = objInfo.snappedWall;
			wallSideCollision2 = objInfo.snappedWall2;
			wallSideCollision3 = objInfo.snappedWall3;
		}
		else if (wallSideCollision2 == null) {
			if (wallSideCollision1 == objInfo.snappedWall) {
				wallSideCollision2 = objInfo.snappedWall2;
				wallSideCollision3 = objInfo.snappedWall3;
			}
			else if (wallSideCollision1 == objInfo.snappedWall2) {
				wallSideCollision2 = objInfo.snappedWall;
				wallSideCollision3 = objInfo.snappedWall3;
			}
			else if (wallSideCollision1 == objInfo.snappedWall3) {
				wallSideCollision2 = objInfo.snappedWall;
				wallSideCollision3 = objInfo.snappedWall2;
			}
		}
		else if (wallSideCollision3 == null) {
			if (wallSideCollision1 == objInfo.snappedWall && wallSideCollision2 == objInfo.snappedWall2 ||
			    wallSideCollision1 == objInfo.snappedWall2 &&
			    wallSideCollision2 == objInfo.snappedWall) {
				wallSideCollision3 = objInfo.snappedWall3;
			}
			else if (wallSideCollision1 == objInfo.snappedWall &&
			         wallSideCollision2 == objInfo.snappedWall3 || wallSideCollision1 == objInfo.snappedWall3 &&
			         wallSideCollision2 == objInfo.snappedWall) {
				wallSideCollision3 = objInfo.snappedWall2;
			}
			else if (wallSideCollision1 == objInfo.snappedWall2 &&
			         wallSideCollision2 == objInfo.snappedWall3 || wallSideCollision1 == objInfo.snappedWall3 &&
			         wallSideCollision2 == objInfo.snappedWall2) {
				wallSideCollision3 = objInfo.snappedWall;
			}
		}

		// for sorting purposes
		if (wallSideCollision2 != null && wallSideCollision2 == objInfo.snappedWall)
			Utils.Swap(ref wallSideCollision1, ref wallSideCollision2);
		if (wallSideCollision3 != null && wallSideCollision3 == objInfo.snappedWall)
			Utils.Swap(ref wallSideCollision1, ref wallSideCollision3);
		if (wallSideCollision3 != null && wallSideCollision3 == objInfo.snappedWall2)
			Utils.Swap(ref wallSideCollision2, ref wallSideCollision3);
		
		if (wallSideCollision1 != null) {
			if (!tooManyWallSideCollisions || wallSideCollision1 == objInfo.snappedWall) {
				objInfo.SnapToWall(wallSideCollision1, wallSideCollision2, wallSideCollision3, true);
				objInfo.SetBit(ObjectFlags.AutoSink);
			}
		}
	}

	public bool CanMoveOpening(Opening opening, Wall wall, float startDist, float endDist, float bottom, float top, bool allowSnap = true, bool doMove = false, bool keepY = false) {
		if (opening == null || wall == null || opening.emptyOpening == null)
			return false;
		
		opening.UpdateInitialDimensions(false);
		var origWall = opening.wall;
		var origStartDist = opening.startDist;
		var origEndDist = opening.endDist;
		var origBottom = opening.bottom;
		var origTop = opening.top;
		var width = endDist - startDist;
		var height = top - bottom;
		const float epsilon = 0.0001f;

		if (wall != opening.wall) {
			opening.wall.RemoveOpening(opening);
			wall.AddOpening(opening);
		}
		bool sizeHasChanged = !Utils.AlmostEqual(width, opening.initialWidth, epsilon) || !Utils.AlmostEqual(height, opening.initialHeight, epsilon);
		if (opening.mustStayOnFloor) {
			bottom = 0;
			if (sizeHasChanged)
				top = bottom + height;
			else
				top = bottom + opening.initialHeight;
		}
		else if (opening.mustStayOnCeiling && !sizeHasChanged) // filters resize
		{
			bottom = opening.initialCentreY - opening.initialHeight / 2f;
			top = bottom + opening.initialHeight;
		}
		
		var mask = RectMask.All;
		if (sizeHasChanged) {
			if (Utils.AlmostEqual(startDist, origStartDist, epsilon)) mask &= ~RectMask.Left;
			if (Utils.AlmostEqual(endDist, origEndDist, epsilon)) mask &= ~RectMask.Right;
			if (Utils.AlmostEqual(bottom, origBottom, epsilon)) mask &= ~RectMask.Bottom;
			if (Utils.AlmostEqual(top, origTop, epsilon)) mask &= ~RectMask.Top;
		} 
		else if (!MainSystem.shared.has3D && Utils.AlmostEqual(bottom, origBottom, epsilon) && Utils.AlmostEqual(top, origTop, epsilon)) {
			mask &= ~RectMask.Bottom;
			mask &= ~RectMask.Top;
		} 
		else if (opening.mustStayOnFloor) {
			mask &= ~RectMask.Bottom;
		}
		else if (opening.mustStayOnCeiling) {
			mask &= ~RectMask.Top;
		}

		opening.SetStart(startDist);
		opening.SetEnd(endDist);
		opening.SetBottom(bottom);
		opening.SetTop(top);
		if (allowSnap) {
			if (sizeHasChanged) {
				// for resize
				var snapOpenMask = Vector2.zero;
				if ((mask & RectMask.LeftOrRight) == RectMask.Left)
					snapOpenMask.x = -1;
				else if ((mask & RectMask.LeftOrRight) == RectMask.Right)
					snapOpenMask.x = 1f;
				if ((mask & RectMask.TopOrBottom) == RectMask.Bottom)
					snapOpenMask.y = -1f;
				else if ((mask & RectMask.TopOrBottom) == RectMask.Top)
					snapOpenMask.y = 1f;
				
				snapOpening.InitializeSnap(opening, snapOpenMask);
				snapOpening.TryScaleSnap(mask);
				
			}
			else {
				// for moving opening
				snapOpening.InitializeSnap(opening, Vector2.zero);
				snapOpening.TryVerticalMoveSnap();
				if (MainSystem.shared.has3D && !opening.HasBayCeiling && !opening.HasBayFloor) {
					snapOpening.TryHorizontalMoveSnap();
				}
			}
			snapOpening.DrawLines();
		}

		startDist = opening.startDist;
		endDist = opening.endDist;
		bottom = opening.bottom;
		top = opening.top;
		bool isFit = AdjustPositionToFit(opening, wall, ref startDist, ref endDist, ref bottom, ref top, mask, sizeHasChanged);
		if (doMove & isFit) {
			opening.SetStart(startDist);
			opening.SetEnd(endDist);
			height = top - bottom;
			if (opening.isWindow) {
				var wallHeight = wall.internalHeight;
				float elevation = 0;
				if (opening.HasBayCeiling && opening.HasBayFloor) {
					opening.SetBottom(elevation);
					opening.SetTop(wallHeight);
				}
				else if (opening.HasBayFloor) {
					opening.SetBottom(elevation);
					opening.SetTop(elevation + height);
				}
				else if (opening.HasBayCeiling) {
					opening.SetBottom(wallHeight - height);
					opening.SetTop(wallHeight);
				}
				else {
					opening.SetBottom(bottom);
					opening.SetTop(top);
				}
			}
			else {
				opening.SetTop(height);
				opening.SetBottom(0);
			}
			wall.NeedUpdate();
		}
		else {
			opening.SetStart(origStartDist);
			opening.SetEnd(origEndDist);
			opening.SetBottom(origBottom);
			opening.SetTop(origTop);
			if (wall != origWall) {
				wall.RemoveOpening(opening);
				origWall.AddOpening(opening);
			}
		}
		return isFit;
	}
}
