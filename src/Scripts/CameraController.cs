/*
 * Decides by tag and name what a scene object permits (standing, moving, rotating, deleting,
 * material changes), and turns pointer hits into camera moves, door toggles, floor markers or
 * selections. Camera moves run through the camPosAnim and camRotAnim animators plus DOTween
 * rotations, and leave _isStandingAt and a callback set for OnStandAtFinished to clear. Clicks on
 * floors and doors are handled by coroutines that wait doubleClickDuration and share isDoubleClick
 * and doubleClicked, so a double click is acted on once. Raycasts briefly deactivate widgets or
 * the selected object and restore them before the hit is resolved. CollisionCheck marks a dragged
 * or resized object out of bounds and saves its last good position.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine.EventSystems;

public partial class CameraController : MonoBehaviour, IMoveArrowPressed {

	/**********************************************************************/
	/***                                                                ***/
	/***                                                                ***/
	/***                                                                ***/
	/***                     PUBLIC METHODS                             ***/
	/***                                                                ***/
	/***                                                                ***/
	/***                                                                ***/
	/**********************************************************************/

	public static bool CanStandOn(GameObject obj) {
		// A null object can never be stood on; otherwise floor-type tags, names accepted by
		// Utils.StrNSame against "Deck", and anything with a Stairs component all count as
		// standable.
		if (obj == null) return false;
		string tag = obj.tag;
		return tag == "Floor" || tag == "FloorMesh" || tag == "Stairs" ||
			Utils.StrNSame(obj.name, "Deck") ||
			GetStairs(obj) != null;
	}

	public bool CanStandOn(RaycastHit hit) {
		GameObject obj = GetHitObject(hit);
		if (obj == null) return false;
		return CanStandOn(obj);
	}

	/// <summary>
	/// Stairs must be checked before the CanStandOn exclusion, because CanStandOn also accepts
	/// stairs; every other standable object, such as a floor, is never movable.
	/// </summary>
	public static bool CanMove(GameObject obj) {
		if (obj == null) return false;
		if (GetStairs(obj) != null) return true;
		if (CanStandOn(obj)) return false;
		string tag = obj.tag;
		return tag == "Object" || tag == "Swapped" || tag == "Door" || tag == "Window" ||
		    tag == "EmptyOpening" || tag == "Hole";
	}

	/// <summary>
	/// Rotation needs movability first. Objects whose parent is a WallSide are refused, and so are
	/// objects allowed on an object side whose parent is tagged Swapped.
	/// </summary>
	public static bool CanRotate(GameObject obj) {
		if (!CanMove(obj)) return false;
		// Openings cannot be rotated
		if (obj.CompareTag("Door") || obj.CompareTag("Window") || obj.CompareTag("EmptyOpening")) return false;
		if (obj.transform.parent.gameObject.CompareTag("WallSide")) return false;
		if (IsAllowedOnObjectSide(obj) && obj.transform.parent.gameObject.CompareTag("Swapped")) return false;
		return true;
	}

	public bool CanDelete(GameObject obj) {
		if (obj == null) return false;
		// Walls, wall sides and skirting pieces can be deleted even though CanMove rejects them;
		// everything else follows CanMove.
		if (obj.CompareTag("Wall") || obj.CompareTag("WallSide") || obj.GetComponent<SkirtingObj>() != null) return true;
		return CanMove(obj);
	}

	public bool HasProfile(string objTag) {
		return objTag == "Skirting" || objTag == "Cornice" || objTag == "Architrave";
	}

	public bool HasProfile(GameObject obj) {
		if (obj == null) return false;
		return HasProfile(obj.tag);
	}

	public bool CanChangeMaterial(GameObject obj) {
		if (obj == null) return false;
		string tag = obj.tag;
		// Returns true for any of the listed categories: wall surfaces, ceilings, doors, object
		// tags, profile tags (skirting, cornice, architrave) and standable surfaces.
		return tag == "Wall" || tag == "WallSide" || tag == "Ceiling" || tag == "Door" ||
			IsObject(tag) || HasProfile(tag) ||
			CanStandOn(obj) || HasProfile(obj);
	}

	public delegate void StandingAtCallback();

	/// <summary>
	/// A lighter camera jump than StandAt: it does no mode switch, no head-height offset, no room
	/// update and no deselect. The animators are synced to the current transform first, so the
	/// animation starts from where the camera is now.
	/// </summary>
	public void StandAtLite(Vector3 pos, float pitch, float heading,
		float jumpTime, StandingAtCallback finishedCallback = null)
	{
		camPosAnim.UpdateCurrentVec(transform.localPosition);
		camRotAnim.UpdateCurrentVec(transform.localEulerAngles);

        // Pitch is mapped into a signed range, so 350 becomes -10; the heading is then brought
        // near the animator's current heading by Utils.BringAngleWithinRange.
        if (pitch > 180.0f)
			pitch -= 360.0f;
		heading = Utils.BringAngleWithinRange(heading, camRotAnim.mValues[1].mCurrentValue);

		Vector3 rot = new Vector3(pitch, heading);

        camPosAnim.SetTarget(pos, jumpTime);
        camRotAnim.SetTarget(rot, jumpTime);

        // OnStandAtFinished invokes this callback and then clears both it and _isStandingAt.
        _onStandingAtFinished = finishedCallback;
		_isStandingAt = true;
	}
	public void StandAt(Vector3 pos, float pitch = 0.0f, bool angleOnly = false, float jumpTime = -1.0f,
		bool isAerial = false, bool autoDeselect = true, StandingAtCallback finishedCallback = null)
	{
		// A negative jumpTime, the default, means cameraJumpTime is used.
		if (jumpTime < 0.0f)
			jumpTime = cameraJumpTime;

		// The mode switch must come before the HeadHeight check below, which reads aerialMode.
		if (isAerial)
			OnAerialMode();
		else
			OnWalkthroughMode();

		if (pos == markerWidget.transform.position)
			markerWidget.SetActive(false);
		// Stops any physics motion of the camera body before the animated move begins.
		GetComponent<Rigidbody>().velocity = Vector3.zero;

		// The current rotation comes from world euler angles while the position is local; pitch is
		// signed the same way as in StandAtLite before it seeds the animator.
		Vector3 rot = transform.eulerAngles;

		camPosAnim.UpdateCurrentVec(transform.localPosition);
		if (rot.x > 180.0f)
			rot.x -= 360.0f;
		camRotAnim.UpdateCurrentVec(rot);

		// In walk mode pos is a floor point, so the camera target is raised to eye level.
		if (!aerialMode) {
			pos.y += HeadHeight;
		}

		if (pitch > 180.0f)
			pitch -= 360.0f;
		rot.x = pitch;

		// With angleOnly the camera stays put and only the rotation target changes.
		if (!angleOnly)
			camPosAnim.SetTarget(pos, jumpTime);

        // When the hot spot handler plans to open doors or face a wall, the rotation animator gets
        // no target; the DORotate tweens below turn the camera instead.
        if (isAerial || (!hotSpotHandler.willOpenDoors && !hotSpotHandler.willFaceWall))
		    camRotAnim.SetTarget(rot, jumpTime);


		if (!angleOnly && !isAerial)
		{
			// Heading is taken from the hot spot handler. Facing a wall uses a 1.5 s tween delayed
			// by half the jump, then resets the handler's wall values; opening doors tweens over
			// the whole jump and opens the doors.
			rot.y = hotSpotHandler.finalRotation.y;
			if (hotSpotHandler.willFaceWall)
			{
				transform.DORotate(rot, 1.5f).SetDelay(jumpTime * 0.5f).SetEase(Ease.InOutFlash);
				hotSpotHandler.ResetWillFaceWallValues();
			}
			else if (hotSpotHandler.willOpenDoors)
			{
				transform.DORotate(rot, jumpTime).SetEase(Ease.InOutFlash);
				hotSpotHandler.OpenDoors();
			}
		}

		// The current room is looked up and set for the new position, and non-widget selections
		// are dropped unless autoDeselect is false.
		ArchRoom room = FindRoom();
		SetCurrentRoom(room);
		if (autoDeselect)
			DeselectNonWidgetSelectable();
		_onStandingAtFinished = finishedCallback;
		_isStandingAt = true;
	}

	/// <summary>
	/// Pitch is levelled to 0 and the heading taken from dir. The animator target uses
	/// cameraJumpTime, while the tween runs for duration (0 by default) after a delay of half the
	/// jump time.
	/// </summary>
	public void LookInDirection(Vector3 dir, float duration = 0.0f) {
		Quaternion quat = Quaternion.LookRotation(dir);

		Vector3 rot = transform.eulerAngles;
		rot.x = 0.0f;
		rot.y = quat.eulerAngles.y;

		camRotAnim.SetTarget(rot, cameraJumpTime);

		transform.DORotate(rot, duration).SetDelay(cameraJumpTime * 0.5f).SetEase(Ease.InOutFlash);
	}

	private void OnStandAtFinished() {
		if (_onStandingAtFinished != null)
			_onStandingAtFinished();
		_isStandingAt = false;
		_onStandingAtFinished = null;
	}

	public void PlaceMarkerAt(Vector3 pos) {
		markerWidget.SetActive(true);

		// The marker is lifted 0.01 above the point. It faces the hot spot handler's final heading
		// when a door-open or wall-facing move is pending, and the camera's heading otherwise.
		pos.y += 0.01f;
		Transform tr = markerWidget.transform;
		tr.localPosition = pos;

		Vector3 euler = tr.localEulerAngles;
		euler.y = hotSpotHandler.willFaceWall || hotSpotHandler.willOpenDoors ? hotSpotHandler.finalRotation.y : transform.localEulerAngles.y;
		tr.localEulerAngles = euler;
	}

	/// <summary>
	/// Skirting and cornice hits keep the collider's own object; any other hit resolves to
	/// hit.transform, which in Unity is the attached rigidbody's transform if there is one.
	/// </summary>
	public static GameObject GetHitObject(RaycastHit hit) {
		GameObject obj = hit.collider.gameObject;
		if (!obj.CompareTag("Skirting") && !obj.CompareTag("Cornice"))
			obj = hit.transform.gameObject;
		return obj;
	}

	public static GameObject GetMainHitObject(RaycastHit hit) {
		return GetMainObject(GetHitObject(hit));
	}

	private void SelectHit(RaycastHit hit, bool dontClose = false, bool isDoorAutoOpen = false, GameObject doorObj = null) {
		touchPosition = hit.point;

		Debug.Log("SelectObject");
		GameObject obj;
		// A supplied doorObj skips hit resolution and the debug read-out entirely.
		if (doorObj == null) {
			obj = GetMainHitObject(hit);

			debugText.text = obj.name;
			WallSide whatWallSide = obj.GetComponent<WallSide>();
			Wall wall = obj.GetComponent<Wall>();
			WallVec wallVec = null;
			if (whatWallSide != null) {
				wallVec = whatWallSide.GetWallVec();
			} else if (wall != null) {
				// For a whole wall the first wall vector is reported.
				wallVec = wall.wallVecs[0];
			}
			if (wallVec != null) {
				debugText.text += " " + wallVec.ShortName() + ", side " + wallVec.sideIndex;
			}

			int id = -1;
			int ownerId = -1;
			PhotonView pv = obj.GetComponent<PhotonView>();
			if (pv != null) {
				id = pv.viewID;
				ownerId = pv.ownerId;
			}
			debugText.text += ", ID " + Multiplayer.NetIdToString(id);
			if (whatWallSide != null && whatWallSide.wall != null) {
				PhotonView wpv = whatWallSide.wall.GetComponent<PhotonView>();
				if (wpv != null)
					debugText.text += ", wallID " + Multiplayer.NetIdToString(wpv.viewID);
			}
			if (pv != null && Multiplayer.isInRoom) {
				debugText.text += ", owner " + pv.ownerId;
			}
			Debug.Log(debugText.text);
			Utils.Log(" Select " + obj.name + " at " + hit.point + ", tri " + hit.triangleIndex +
				", id " + Multiplayer.NetIdToString(id) + ", owner " + ownerId);
			if (whatWallSide != null) {
				Utils.Log(" Cornice " + whatWallSide.cornice);
				Utils.Log(" WallSide " + (whatWallSide.cornice != null ? whatWallSide.cornice.wallSide.Name() : "null"));
			}
			var so = obj.GetComponent<SkirtingObj>();
			if (so != null) {
				Utils.Log(" Skirting " + so.skirting);
				Utils.Log(" WallSide " + so.skirting.wallSide);
			}
		} else {
			obj = doorObj;
		}

		// In VR the auto-open path is forced, so the opening-dimension handling is skipped and the
		// method returns right after door handling.
		if(vrRef.IsVR()) isDoorAutoOpen = true;

		if (!isDoorAutoOpen) {
			// Dimensions of the previously selected opening are hidden when a different opening or
			// any non-opening is clicked; the clicked opening becomes the new previous one.
			if (obj.CompareTag("Door") || obj.CompareTag("Window") || obj.CompareTag("EmptyOpening")) {
				if (prevOpeningSelected != null && selectedObj != obj)
					ShowSelectedOpeningDimension(false);
				prevOpeningSelected = GetOpening(obj);
			} else {
				ShowSelectedOpeningDimension(false);
			}
		}

		// Doors are deferred to ClickOnDoor so a double click can be told apart. The early return
		// also skips the previousDoorSelected reset and the dampness-field hiding below.
		if (obj.CompareTag("Door")) {
			StartCoroutine(ClickOnDoor(obj, isDoorAutoOpen, dontClose));
			return;
		}
		previousDoorSelected = null;

		if(vrRef.IsVR()) return;
		
		// Rotation and bay-window depth widgets are deliberately left alone here.
		if(IsRotationWidget(obj) || bayWindowWidget.IsDepthWidget(obj)) {
			/* no-op */
		} else {
			if(IsDampnessWidget(obj)) {
				Deselect();
				// The dampness reading field toggles: it is shown if it is missing or inactive,
				// and hidden otherwise.
				var show = dampnessHandler.dampnessEditView == null || ! dampnessHandler.dampnessEditView.gameObject.activeSelf;
				dampnessHandler.ShowEditDampnessReadingInputField(show, obj.GetComponentInParent<DampnessObject>());
			}
			else if (obj == markerWidget && MainSystem.userPrefs.isWalkModeAccessible) {
				StandAt(obj.transform.position);
			} else if (CanStandOn(obj) && GetStairs(obj) == null && MainSystem.userPrefs.isWalkModeAccessible) {
				StartCoroutine(ClickOnFloor(obj, hit.point));
			} else if (obj.CompareTag("Wall")) {
				Select(obj);
			} else {
				SelectTarget(obj);
			}
		}

		// Any hit other than a dampness widget closes the dampness input field.
		if(!IsDampnessWidget(obj)) {
			dampnessHandler.ShowEditDampnessReadingInputField(false, null);
		}
	}

	/// <summary>
	/// Each click starts its own copy of this coroutine. With doubleClickDuration 0.3, clicks at
	/// t=0 and t=0.2 mean copy A wakes at 0.3, sees isDoubleClick, clears it, sets doubleClicked
	/// and stands; copy B wakes at 0.5, sees doubleClicked, clears it and exits.
	/// </summary>
	private IEnumerator ClickOnFloor(GameObject obj, Vector3 pos) {
		// The position is evaluated straight away so touchPosition updates at once; finalPosition
		// is read again after the wait because a later click may have re-evaluated it.
		hotSpotHandler.EvaluatePosition(pos, transform.eulerAngles, obj);
		touchPosition = hotSpotHandler.finalPosition;
		
		yield return new WaitForSeconds(doubleClickDuration);
		pos = hotSpotHandler.finalPosition;

		if (doubleClicked) {
			doubleClicked = false;
			yield break;
		}

		if (isDoubleClick) {
			isDoubleClick = false;
			doubleClicked = true;
			StandAt(pos);
			markerWidget.SetActive(false);
			// While onDeselect is set, a later single click on the floor hides the marker instead
			// of placing it.
			onDeselect = true;
		} else {
			SelectTarget(obj);
			if (onDeselect)
				markerWidget.SetActive(false);
			else
				PlaceMarkerAt(pos);
		}
	}

	/// <summary>
	/// Uses the same double-click scheme as ClickOnFloor. A double click turns off auto-open,
	/// toggles the door, closes menus and deselects.
	/// </summary>
	private IEnumerator ClickOnDoor(GameObject obj, bool isDoorAutoOpen, bool dontClose) {
		yield return new WaitForSeconds(doubleClickDuration);

		if (doubleClicked) {
			doubleClicked = false;
			yield break;
		}

		// The hit is resolved to its main object only after the wait, so the Door component can be
		// found on it.
		obj = GetMainObject(obj);
		Door door = obj.GetComponent<Door>();

		if (isDoubleClick) {
			isDoubleClick = false;
			doubleClicked = true;
			if (door != null) {
				door.AutoOpenEnabled = false;
				door.OpenOrClose();
			}
			CloseAllMenus();

			Deselect();
			onDeselect = true;
		} else if (door != null) {
			if (!isDoorAutoOpen) {
				SelectTarget(obj);
				door.AutoOpenEnabled = false;
				// When currentDoorSelected differs from previousDoorSelected, the click only
				// records it and returns, so the door toggles on a later single click on the same
				// door.
				if (currentDoorSelected != null && currentDoorSelected != previousDoorSelected) {
					previousDoorSelected = currentDoorSelected;
					yield break;
				}
				if (dontClose) {
					door.Open();
				} else {
					door.OpenOrClose();
				}
				previousDoorSelected = null;
				CloseAllMenus();
			} else if (door.AutoOpenEnabled) {
				if (dontClose) {
					door.Open();
				} else {
					door.Close();
				}
			}
		}
	}

	/// <summary>
	/// Disabling makes the body kinematic and clears the shared collision flag. A stairs edge
	/// MeshCollider is made convex only while physics is enabled, because Unity requires convex
	/// mesh colliders on non-kinematic rigidbodies.
	/// </summary>
	public static void EnableCollisionDetection(GameObject obj, bool enable = true) {
		if (obj != null) {
			Rigidbody r = obj.GetComponent<Rigidbody>();
			if (r != null) {
				if (!enable) self.isObjectColliding = false;
				r.isKinematic = !enable;
				Stairs s = GetStairs(obj);
				if (s != null) {
					MeshCollider edgeCollider = s.GetCollider();
					if (edgeCollider != null) {
						edgeCollider.convex = enable;
					}
				}
			}
		}
	}
	/**
	 * Returns the object being dragged / placed by the user
	 */
	public GameObject GetObjectBeingDragged() {
		// touchingObj is reported only while a placement drag or a move of an existing object is
		// under way.
		if (isDragAndDroppingPlaceObject || isMovingExistingObject) {
			return touchingObj;
		}
		return null;
	}

	public void DropCurrentObjectIfNotSelected() {
		// An object still being drag-placed when dropped is removed rather than kept.
		if (isDragAndDroppingPlaceObject) {
			RemoveObject(touchingObj, false);
			Deselect();  // Try to Deselect when dropping the placement obj
		}

		DropObjectState();
	}
	public void DropObjectState() {
		ClearObjectOutOfBounds();
		highlighter.UpdateHighlight(null);
		isPlacingObject = false;
		isObjectColliding = false;
		isMovingExistingObject = false;
		isDragAndDroppingObject = false;
		// Re-enables camera physics, which InformDragObject turned off at the start of a drag.
		GetComponent<Rigidbody>().isKinematic = false;
	}

	public void InformDragObjectFinished() {
		DropObjectState();
		// isPlacingObject stays true when the drag ends over UI.
		isPlacingObject = IsOverUI();  // Don't show the jumpy scale
	}

	/// <summary>
	/// The path decides the handler: opening paths create an orphan opening, dampness paths start a
	/// dampness drag, and anything else is imported and picked up.
	/// </summary>
	public void InformDragObject(string path) {
		GetComponent<Rigidbody>().isKinematic = true;
		if (OpeningHandler.IsRelatedPath(path)) {
			DeselectAndCreateOpening(path);
		} else if (DampnessData.IsRelatedPath(path)) {
			Debug.Log("Is dampness data path");
		    dampnessHandler.OnDrag();
		} else {
			Debug.Log("ImportAndPickupPlaceobject");
			ImportAndPickupPlaceobject(path);
		}
		isDragAndDroppingObject = true;
        if (touchingObj != null) {
			//obj prefab is being instantiated
			touchingObj.SetActive(true);
        }
	}

	private void DeselectAndCreateOpening(string path) {
		Deselect();   // Try Deselect when dragging an opening
		openingHandler.CreateOrphanOpening(path);
		openingHandler.FindGoodPlacement();
	}

	public GameObject ImportAndPickupPlaceobject(string path, SharedObjectInfo sharedInfo = null) {
		// Should only call this through InformDragObject, except for MainSystem.CreateThumbnails
		// Import object and hold it in the air
		GameObject obj = StartImportingObject(path, null, sharedInfo, currentStorey.transform);

		ObjectInfo oi = obj.GetComponent<ObjectInfo>(); // Oi's PickUp uses touchingObj
		if (oi != null) {
			oi.PickUp();
		}
		return obj;
	}

	/// <summary>
	/// Only polygon corner widgets are used. A widget not found among its polygon's corners (index
	/// below 0) clears currentPolygon but leaves the negative index in currentPolygonIndex.
	/// </summary>
	private void UpdateCurrentPolygon(GameObject widget) {
		if (!IsPolygonWidget(widget))
			return;

		currentPolygon = widget.transform.parent.GetComponent<PolygonObject>();
		if (currentPolygon == null)
			return;
		currentPolygonIndex = currentPolygon.GetCornerWidgetIndex(widget);
		if (currentPolygonIndex < 0)
			currentPolygon = null;
	}

	/// <summary>
	/// Each option is a separate bit, so options can be combined with | and tested with &amp;.
	/// </summary>
	public enum RaycastOptions {
		Unspecified                = 1 << 0,
		IgnoreWidgets              = 1 << 1,
		IgnoreSelectedObj          = 1 << 2,
		HitFloorPlane              = 1 << 3,
		SnapToWallEnds             = 1 << 4,
		IgnoreMoveWidget           = 1 << 5,
		IgnoreEditorOnly           = 1 << 6,
		IgnoreRotationWidget       = 1 << 7,
		DropTouchingObj            = 1 << 8,
	}
	/// <summary>
	/// Objects named by the options are deactivated, the ray is cast, and every object is restored
	/// before the hit is resolved to its main object, so hit resolution sees the scene as it was.
	/// </summary>
	public bool Raycast(Ray ray, out Vector3 hitPt, out GameObject hitObj, int layerMask, RaycastOptions options, float maxDist = Mathf.Infinity) {
		hitPt = Vector3.zero;
		hitObj = null;

		// The widget root is restored to its earlier active state, not forced on.
		bool isActive = widgetRoot.activeSelf;
		if ((options & RaycastOptions.IgnoreWidgets) != 0) {
			widgetRoot.SetActive(false);
		}
		// single widgets and the touched object hidden from this ray only (not a floor: a new wall is drawn on it)
		List<GameObject> hidden = new List<GameObject>();
		if ((options & RaycastOptions.IgnoreMoveWidget) != 0 && moveWallWidget != null && moveWallWidget.activeSelf) {
			hidden.Add(moveWallWidget);
		}
		if ((options & RaycastOptions.IgnoreRotationWidget) != 0 && rotationWidget != null && rotationWidget.activeSelf) {
			hidden.Add(rotationWidget);
		}
		// A touched object that can be stood on stays hittable, so a new wall can be drawn on a
		// floor being touched.
		if ((options & RaycastOptions.DropTouchingObj) != 0 && touchingObj != null && touchingObj.activeSelf && !CanStandOn(touchingObj)) {
			hidden.Add(touchingObj);
		}
		bool isSelectedObjActive = selectedObj != null && selectedObj.activeSelf;
		foreach (GameObject obj in hidden) {
			obj.SetActive(false);
		}
		Wall selectedWall = null;
		if (selectedObj != null) {
			if ((options & RaycastOptions.IgnoreSelectedObj) != 0) {
				// If the selection belongs to a wall, the whole wall is hidden rather than just
				// the selected object, and it gets the selected object's earlier active state back
				// afterwards.
				selectedWall = GetSelectedWall();
				if (selectedWall != null) {
					selectedWall.SetActive(false);
				} else {
					selectedObj.SetActive(false);
				}
			}
		}

		RaycastHit hit;
		bool didHit;
		// RaycastAll returns hits in no guaranteed order, so the nearest hit not tagged EditorOnly
		// is picked by distance.
		if ((options & RaycastOptions.IgnoreEditorOnly) != 0) {
			// nearest hit that is not an editor-only object
			didHit = false;
			hit = default(RaycastHit);
			foreach (RaycastHit h in Physics.RaycastAll(ray, maxDist, layerMask)) {
				if (h.collider != null && h.collider.CompareTag("EditorOnly"))
					continue;
				if (!didHit || h.distance < hit.distance) {
					hit = h;
					didHit = true;
				}
			}
		} else {
			didHit = Physics.Raycast(ray, out hit, maxDist, layerMask);
		}

		foreach (GameObject obj in hidden) {
			obj.SetActive(true);
		}
		if ((options & RaycastOptions.IgnoreWidgets) != 0) {
			widgetRoot.SetActive(isActive);
		}
		if (selectedObj != null && (options & RaycastOptions.IgnoreSelectedObj) != 0) {
			if (selectedWall != null) {
				selectedWall.SetActive(isSelectedObjActive);
			} else {
				selectedObj.SetActive(isSelectedObjActive);
			}
		}

		if (didHit) {
			hitObj = GetMainHitObject(hit);
			hitPt = hit.point;
		}
		// With HitFloorPlane, a miss or a hit below the storey floor is replaced by the point
		// where the ray crosses the horizontal plane at floorY. For example, with floorY 3 a hit
		// at y 2.5 becomes a plane point at y 3, and hitObj is null to mark a plane hit.
		if ((options & RaycastOptions.HitFloorPlane) != 0) {
			float floorY = GetStoreyElevation(null);
			if (!didHit || hitPt.y < floorY) {
				if (Utils.PlaneIsectLine(out hitPt, Vector3.up, -floorY, ray.origin, ray.direction)) {
					didHit = true;
					hitObj = null;
				}
			}
		}
		return didHit;
	}

	// raycasts from mouse or first touch location
	public bool Raycast(Vector3 pixel, out Vector3 hitPt, out GameObject hitObj, int layerMask, RaycastOptions options, float maxDist = Mathf.Infinity) {
		// The screen pixel is turned into a ray from the camera and passed on to the ray overload.
		Ray ray = cam.ScreenPointToRay(pixel);
		return Raycast(ray, out hitPt, out hitObj, layerMask, options, maxDist);
	}

	// ***** UI / MOBILE INTERACTIONS *****

	// Checks every touch against the given graphic raycaster
	private bool IsOverGraphicRaycaster(GraphicRaycaster graphicRaycaster) {
		// Returns true as soon as any touch lands on a graphic of this raycaster; with no touches
		// it returns false.
		for (int i = 0; i < Input.touchCount; i++) {
			Touch touch = Input.GetTouch(i);
			PointerEventData eventData = new PointerEventData(null);
			eventData.position = touch.position;

			List<RaycastResult> results = new List<RaycastResult> ();
			graphicRaycaster.Raycast(eventData, results);

			if(results.Count != 0) {
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// results holds the graphic hits of the first touch that hit anything, and is empty when none
	/// did.
	/// </summary>
	private bool IsOverGraphicRaycaster(GraphicRaycaster graphicRaycaster, out List<RaycastResult> results){
		results = new List<RaycastResult> ();
		for (int i = 0; i < Input.touchCount; i++) {
			Touch touch = Input.GetTouch(i);
			PointerEventData eventData = new PointerEventData(null);
			eventData.position = touch.position;

			results = new List<RaycastResult>();
			graphicRaycaster.Raycast(eventData, results);

			if(results.Count > 0) {
				return true;
			}
		}

		return false;
	}

	// UI Stuff
	public bool IsOverUI() {
		// With no touches the mouse pointer is tested through the EventSystem; otherwise the two
		// canvas raycasters are tried first, then each finger id.
		int touchCount = Input.touchCount;
		EventSystem evtSystem = EventSystem.current;
		if (touchCount == 0) {
			return evtSystem.IsPointerOverGameObject();
		} else {
			if( IsOverGraphicRaycaster(newCanvasGr) || IsOverGraphicRaycaster(draggableCanvasGr)) { return true; }
			for (int i = 0; i < touchCount; i++) {
				Touch touch = Input.GetTouch(i);
				if (evtSystem.IsPointerOverGameObject(touch.fingerId)) {
					return true;
				}
			}
		}
		return false;
	}

	/// <summary>
	/// The click time is always recorded, so each click is compared with the one before it. With
	/// duration 0.3, clicks at 1.0, 1.25 and 1.4 make both the second and the third a double click.
	/// </summary>
	private bool IsDoubleClick() {
		float timeSinceLastClick = Time.time - clickTime;
		isDoubleClick = false;
		if (timeSinceLastClick <= doubleClickDuration) {
			isDoubleClick = true;
		}
		clickTime = Time.time;
		return isDoubleClick;
	}

	public void CollisionCheck(GameObject selectedGameObject = null, bool setLastGoosPos = true) {
		// Defaults to the selected object. The out-of-bounds value before this update is kept so a
		// change of state can be detected at the end.
		GameObject go = selectedGameObject ?? selectedObj;
		bool wasObjectOutOfBounds = isObjectOutOfBounds;
		UpdateObjectOutOfBoundsValue();
		ObjectInfo objInfo = null;
		if (go != null) {
			objInfo = go.GetComponent<ObjectInfo>();
		}

		if (objInfo != null)
			DebugCollisions(objInfo.name, objInfo);

		// A mismatch between the walls found by collision and the walls the object is snapped to
		// marks it out of bounds.
		if (objInfo != null &&
		(wallSideCollision1 != objInfo.snappedWall ||
		wallSideCollision2 != objInfo.snappedWall2 ||
		wallSideCollision3 != objInfo.snappedWall3))
			SetObjectOutOfBounds();

		if (objInfo != null) {
			if (IsScaleWidget(touchingObj) || ObjectInfo.isResizingByResizeHandler) {
                if (objInfo.snapShape != null) {
                    objInfo.snapShape.SnapToOtherObjects(objectCollisions);
                }
				// While scaling, a bench hit that was already out of bounds forces the
				// out-of-bounds state for up to 3 frames (count 0, 1, 2); the count is reset to 0
				// once the object is clear and the count has passed 2.
				if (objInfo.HasHitBench() & wasObjectOutOfBounds && !isObjectColliding) {
					if (collisionPauseFrameCount <= 2) {
						collisionPauseFrameCount++;
						SetObjectOutOfBounds();
						isObjectColliding = true;
					}
				}
				if (!wasObjectOutOfBounds && !isObjectColliding && collisionPauseFrameCount > 2) {
					collisionPauseFrameCount = 0;
				}
				if (objInfo.IsSurfaceObjectSetToOutOfBounds()) {
					isObjectColliding = true;
				}
			}

			CheckCollisionWithOtherObjects(objInfo);
			// Columns and stairs skip the interior ceiling and floor check.
			if (!isObjectOutOfBounds && objInfo.GetColumn() == null && objInfo.GetStairs() == null) {
				ArchRoom room = objInfo.GetRoom();
				if (room != null && room.isInterior) {
					Mesh inMesh = Utils.GetObjectMesh(room.ceilingObj);
					Vector3 localMin, localMax;
					if (inMesh != null && objInfo.GetLocalBBox(out localMin, out localMax)) {
						// Check Resized dimension attendance to ceiling
						Vector3 bottomCentreLocal = (localMin + localMax) / 2f;
						bottomCentreLocal.y = localMin.y;
						Vector3 bottomCentreWorld = objInfo.transform.TransformPoint(bottomCentreLocal);
						bottomCentreWorld.y -= GetStoreyElevation(objInfo.storey);
						Vector3 topCentreWorld = bottomCentreWorld;
						topCentreWorld.y += localMax.y - localMin.y;
						Vector3 hitNormal;
						float inMeshRayHitY;

						bool allowedOnCeiling = IsAllowedOnCeiling(objInfo.gameObject);
						if (!allowedOnCeiling && Utils.PtInMeshXZ(topCentreWorld, inMesh, out inMeshRayHitY, out hitNormal, 0.001f) && topCentreWorld.y > inMeshRayHitY + 0.001f) {  // ceil mesh
							SetObjectOutOfBounds();
							isObjectColliding = true;
							objInfo.Log("Resized up past ceiling");
						} else if (allowedOnCeiling || IsAllowedOnWall(objInfo.gameObject)) {
							if (bottomCentreWorld.y < room.floorHeightOffset - 0.001f) {  // floor
								SetObjectOutOfBounds();
								isObjectColliding = true;
								RuntimeValues.Watch("BottomCentre", bottomCentreWorld.y);
								RuntimeValues.Watch("FloorHeightOffset", room.floorHeightOffset);
								objInfo.Log("Resized down past floor");
							}
						}
					}
				}
			}
		}

		// The highlight is refreshed only when the out-of-bounds state changed in this call.
		if (isObjectOutOfBounds != wasObjectOutOfBounds) {
			highlighter.UpdateHighlight(go);
		}

		// The last good position is saved only while the object is in bounds and setLastGoosPos is
		// true.
		if (!isObjectOutOfBounds & setLastGoosPos) {
			SetLastGoodPos(go);
		}
	}
}
