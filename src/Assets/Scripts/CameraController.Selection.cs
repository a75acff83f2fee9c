using System;
using System.Collections.Generic;
using System.Linq;

using UnityEngine;
using UnityEngine.EventSystems;
using Object = UnityEngine.Object;
using UnityEngine.SceneManagement;
using SimpleJSON;

#region C#

public partial class CameraController : MonoBehaviour, IMoveArrowPressed {

	//------------ control via arrow keys. May need to reset CamForward(0, true) etc when new room loaded -----
	private void EvaluateAndMoveCamFromKeys () {

		if (!InputExtension.AreKeycodesAllowed ())
			return; // ignore keypress if not allowed

		// Movement is skipped while Ctrl or Shift is held, so key combinations used as shortcuts
		// do not also move the camera.
		if (Input.GetKey (KeyCode.LeftControl) || Input.GetKey (KeyCode.RightControl) ||
				Input.GetKey (KeyCode.LeftShift) || Input.GetKey (KeyCode.RightShift))
			return;

		// BEGIN move forward 
		if (Input.GetKey (KeyCode.UpArrow) || Input.GetKey (KeyCode.W)) {
			CamForward (Time.deltaTime * ForwardSpd);
		}
		// END move forward

		// BEGIN move backward
		if (Input.GetKey (KeyCode.DownArrow) || Input.GetKey (KeyCode.S)) {
			CamForward (-Time.deltaTime * settings.walkSpdBackward.FloatValue);
		}
		// END move backward

		// BEGIN turning
		if (Input.GetKey (KeyCode.LeftArrow) || Input.GetKey (KeyCode.RightArrow)) {
			CamTurn (Time.deltaTime * settings.angleTurnSpeed.FloatValue, Input.GetKey (KeyCode.LeftArrow));
		}
		// END turning

		// BEGIN sideways movement via "A" and "D"
		if (Input.GetKey (KeyCode.A)) {
			// A and D are applied independently, so holding both cancels out; Up and Down together
			// move at the forward speed minus the backward speed.
			CamForward (-Time.deltaTime * settings.sidewardSpeed.FloatValue, true);
		}
		if (Input.GetKey (KeyCode.D)) {
			CamForward (Time.deltaTime * settings.sidewardSpeed.FloatValue, true);
		}
		// END sideways movement
	}

	public void InformNewWall(Wall wall) {
		minimap.AddNewWall(wall);
		sketch.AddNewWall(wall);
	}

	public void InformRemovedWall(Wall wall) {
		minimap.RemoveWall(wall);
		sketch.RemoveWall(wall);
	}

	public void InformNewObject2D(ObjectInfo info) {
		if (minimap != null) {
			minimap.AddNewObject2D (info);
		}
		if (sketch != null) {
			sketch.AddNewObject2D (info);
		}
	}

	public void InformNewStairs(Stairs stairs) {
		minimap.AddNewStairs(stairs);
		sketch.AddNewStairs(stairs);
	}

	public void InformNewRoom(ArchRoom room) {
		minimap.AddNewRoom(room);
		sketch.AddNewRoom(room);
	}

	public void InformNewOpening(Opening opening) {
		minimap.AddNewOpening(opening);
		sketch.AddNewOpening(opening);
	}

	public void InformOpeningRefresh(Opening opening, bool isInitialize = false) {
		// The door is preferred over the window, and the window over the generic opening object,
		// as the element to refresh.
		GameObject element = opening.door ? opening.door.gameObject : opening.window ? opening.window.gameObject : opening.GetGameObject();

		if (element == null) {
			Debug.LogError("Unable to inform any refreshing on 2D due to a possible corrupted Gameobject");
			return;
		}

		if (!isInitialize)
			sketch.UpdateOpening (true);
		SceneTrackers.HasUpdated (opening);
		InformFor2DRefresh(element);
		sketch.AddUpdatedWalls (opening.wall);

		// On initialisation the wall is queued again one frame later, so the 2D view is rebuilt
		// once the opening's setup has settled.
		if (isInitialize) {
			/* Opening update regeneration fix */
			Utils.CallMethodNextFrame(() => {
				sketch.AddUpdatedWalls (opening.wall);
			});
		}
	}

	/// <summary>
	/// Refreshes the object and then recurses into direct children that carry an ObjectInfo.
	/// Children without one are not descended into, so their subtrees are skipped.
	/// </summary>
	public void InformFor2DRefresh(GameObject go) {
		if(minimap == null && sketch == null)
			return;

		minimap.AddModifiedObjects(go);
		sketch.AddModifiedObjects(go);

		ObjectInfo info = GetObjectInfo(go);

		if (info != null) {
			for (int i = 0; i < info.transform.childCount; i++) {
				ObjectInfo objInfo = info.transform.GetChild (i).GetComponent<ObjectInfo> ();

				if (objInfo != null) {
					InformFor2DRefresh (objInfo.gameObject);
				}
			}
		}
	}
	/* This function is called every frame...*/
	public void LateUpdate() // got to call this as last by using script order
	{
		Profile.Start("LateUpdate");

		MainSystem.sceneHandle.OnPreLate();
		if (Utils.HasLoggedUpdateThisFrame())
			Utils.LogUpdateOverview ("==== Start of LateUpdate() ====");

		isInLateUpdate = true;
		Storey.UpdateStoreyHeights ();		// Update heights of storeys if affected by opening user moves
		Wall.UpdateAllCurves();
		WallJoint.OptimiseRequiredPositions();	// Move wall joints based on clean nodes that require to move
		// Walls must be repositioned from the joint vectors before lock tests, attached objects
		// and ceiling heights read those positions, so these calls stay in this order.
		Wall.UpdateAllFromWallVecs(true);		// Move walls based on modified wallvec of wall joints (wall joint nodes it)
		if (WallVec.clearPendingLockTests)
			WallVec.PerformLockTests ();		// Evaluate which angle changes to allow for locked walls
		Wall.UpdateAllAttachedObjects();		// Move objects based on any move of wall joints and room point by room point manipulations
		Wall.UpdateCeilingHeights();			// Update top margin of walls based on ceiling height and wall thickness - UpdateAllGeometry() depends on this

		Wall.UpdateAllOpeningOrderUpdates();	// Openings like IiaWindow and IIaDoor need to wait for 1-frame camera position update before checking if they are parallel with snaps, see wall's NeedUpdateOpeningOrder ()
		if (has3D) Wall.UpdateAllMeshes ();					// Wall mesh based on changes of wall position and parallel opening updates, also changes openings in wall due to opening's moves and ceiling height
		ArchRoom.UpdateAllGeometry ();			// Room surface rebuild if there are joined wall changes, does not depend on UpdateAllMeshes()
		ArchRoom.UpdateAllLighting ();			// Room lighting for downlights
		ArchRoom.UpdateAccessibleRooms ();		// Room accessibility status for slot door openings
		PolygonObject.UpdateAll();				// Must come after wall changes. Update HighlightEdge, which set all _childWalls  "walls" based on polygon point positions in wall switch opening mode
		ObjectInfo.UpdateAllSnaps ();			// Also depend on all wall changes, snaps wall mounted windows and doors on walls, also align attachment parts on parent object
		ObjectInfo.UpdateAllGeometry ();		// Update geometry changes after snapping (particularly floating objects)
		if (has3D) {
			WallVec.UpdateAllSkirting();            // Updatees positions of skirtings around rooms based on RoomSkirtingManipulators and changes to parent wallvec positions
			Wall.UpdateCutWallDisplay(Wall.RenderMethod.UseCurrent);    //Must come after UpdateOpeningMesh -- set cut wall display to transparent if aerial view
			UpdateMovedCamera();
		}
		postRenderController.InvokeMeshPostRender();        // CRITICAL: ordering, storeys updated only in postprocessing after objects are updated
		sketch.PostDrawUpdate ();
		MainSystem.OnLateUpdate();

		// Per-frame state is reset only after every update and post-render step has run, so
		// anything read during this frame still sees this frame's values.
		SceneTrackers.ClearState ();
		UndoAction.Close ();
		WallVec.blockAutoWallThicknessForOneFrame = false;
		JointNode.spreadCount = 0;
		RecordedJointNodes.Show ();
		isInLateUpdate = false;
		if (Utils.HasLoggedUpdateThisFrame ())
			Utils.LogUpdateOverview ("==== End of LateUpdate() ====");

		// While the sketch or preview is showing or transitioning, scene updates still run above,
		// but camera movement, key input, room tracking and VR widgets are skipped.
		if (sketch.isTransitioning || sketch.isActive || preview.isTransitioning || preview.isActive) {
			Profile.End ();
			return;
		}

	
		// ========= long pressed keys stop working after new clicks, this is a fix
		CamForward (0.0f);
		CamForward (0.0f, true);
		CamTurn (0.0f, true);

		if (isAutoForward)
			CamForward (Time.deltaTime * ForwardSpd);

		//------- workaround for [Issue 118]
		if (listBrowser == null) {
			EvaluateAndMoveCamFromKeys ();
		}

		ArchRoom room = FindRoom ();
		SetCurrentRoom (room);		// room is non-null if current camera position enters room

		// Each widget block below temporarily rotates the camera transform only to read a forward
		// direction, then restores the saved local rotation, so the view itself is unchanged at
		// the end of the frame.
		if (vrRef.IsVR ()) {

			// workaround for instant translation
			Transform transform = GetCameraTransform ();
		    Quaternion wtfVRRot = transform.localRotation;

			// VR Moving Widgets
			{
				// Moving widgets should not be rotated downward nor upward.
				Vector3 rot = transform.eulerAngles;
				rot.x = vrRef.vrMovingArrowAngle;
				rot.z = 0f;
				transform.eulerAngles = rot;

				Vector3 pos = transform.position;

				// Moving widgets should be below at most but not exactly right beneath the eye level.
				// 1.3 is a number that looks acceptable to User (tested by making each world object as Stair because
				// they are quite tall objects and Widgets will be at different levels)
				pos.y -= 1.3f; 

				// Moving/Stop widgets should NOT be directly in front of user but a little distance from it.
				// For Walk mode
				Vector3 forward = transform.forward;
				// Widgets are placed 2 units ahead along the pitched forward vector and 1.3 below
				// the eye, so they sit ahead of and below the user rather than directly under
				// them.
				pos += forward * 2;
				movingArrowWidgets.transform.localPosition = pos;

				transform.localRotation = wtfVRRot;
				// For Stop Mode
				rot = transform.eulerAngles;
				rot.x = 270f;
				rot.y = transform.eulerAngles.y + 95f;
				rot.z = 0;
				stopButton.transform.localPosition = walkButton.transform.localPosition = pos;
				stopButton.transform.eulerAngles = walkButton.transform.eulerAngles = rot;
				rot.x = rot.z = 0f;
				movingArrowWidgets.transform.eulerAngles = rot;
			}

			// VR Turning Widgets
			{
				// Turning widgets should not be rotated downward nor upward.
				Vector3 rot = transform.eulerAngles;
				rot.x = rot.z = 0f;
				rot.y = cameraStartAngle - vrRef.vrTurningArrowAngle;
				transform.eulerAngles = rot;

				// Turning widgets should be at the eye level.
				Vector3 pos = transform.position;

				// Left Widgets shouldn be directly so we add some distance from it.
				Vector3 forward = transform.forward;
				// Only x and z are offset, so the turning widgets stay at eye height whatever the
				// camera pitch.
				pos.x += forward.x * 2;
				pos.z += forward.z * 2;
				leftWidget.transform.localPosition = pos;
				rot.y -= 90f;
				rot.z = -90;
				leftWidget.transform.eulerAngles = rot;
				transform.localRotation = wtfVRRot;

				rot = transform.eulerAngles;
				rot.x = rot.z = 0f;
				rot.y = cameraStartAngle + vrRef.vrTurningArrowAngle; 
				transform.eulerAngles = rot;
				pos = transform.position;

				// Right Widgets shouldnt be directly so we add some distance from it.
				forward = transform.forward;
				pos.x += forward.x * 2;
				pos.z += forward.z * 2;
				rightWidget.transform.localPosition = pos;
				rot.y += 90f;
				rot.z = 90f;
				rightWidget.transform.eulerAngles = rot;

				transform.localRotation = wtfVRRot;
			}
		}

		Profile.End();
	}

	private void SetTargetVelocity (Vector3 targetVelocity) {
		Rigidbody rigidBody = GetComponent<Rigidbody> ();

		// more efficient approach to set 0, including awake / asleep states
		if (targetVelocity == Vector3.zero) {
			rigidBody.velocity = Vector3.zero;
			return;
		}
		Vector3 velocity = rigidBody.velocity;
		Vector3 velocityChange = targetVelocity - velocity;
		// Each axis is clamped separately, so a large change is spread over several calls; with
		// target (5,0,0), current zero and maxVelocityChange 2, this call adds only 2 along x.
		velocityChange.x = Mathf.Clamp (velocityChange.x, -maxVelocityChange, maxVelocityChange);
		velocityChange.y = Mathf.Clamp (velocityChange.y, -maxVelocityChange, maxVelocityChange);
		velocityChange.z = Mathf.Clamp (velocityChange.z, -maxVelocityChange, maxVelocityChange);

		rigidBody.AddForce(velocityChange, ForceMode.VelocityChange);
		OnMoved();
	}

	//--- object id related ---

	/* Get root of object. Given main object child, get main object, given main object merged with colliders, get main object */
	public static GameObject GetMainObject (GameObject obj) {
		if (obj == null)
			return null;
		if (obj.transform.parent == null)
			return obj;
		if (obj.CompareTag ("CutShort") || obj.CompareTag ("Highlight"))
			obj = obj.transform.parent.gameObject;
		if (obj.transform.parent != null && obj.transform.parent.gameObject.CompareTag ("ScaleNode"))
			obj = obj.transform.parent.parent.gameObject;
		while (obj.transform.parent != null &&
		       (obj.transform.parent.gameObject.CompareTag ("Door") || obj.transform.parent.gameObject.CompareTag ("Window") ||
		        obj.transform.parent.gameObject.CompareTag ("EmptyOpening") || obj.transform.parent.gameObject.CompareTag ("WallRim")))
			obj = obj.transform.parent.gameObject;		// Clicking on an opening should cause the Opening object itself to be selected and not its parent wall
		while (obj.transform.gameObject.CompareTag ("StairPart") || obj.transform.gameObject.CompareTag ("BenchPart"))
			obj = obj.transform.parent.gameObject;		// Stair parts are controlled by the Stairs component
		if (obj.CompareTag("FloorMesh"))
			obj = obj.transform.parent.gameObject;
		return obj;
	}

	public Storey GetStorey (int index) {
		foreach (Transform child in building.transform) {
			Storey st = child.GetComponent<Storey> ();
			if (st != null && st.index == index)
				return st;
		}
		return null;
	}

	public Storey GetStorey (GameObject obj) {
		if (obj == null)
			return null;
		Transform tmp = obj.transform;
		while (tmp != null && tmp.GetComponent<Storey> () == null)	// derivative of GetComp (after Unity 4.3.2) but faster
			tmp= tmp.parent;
		if (tmp != null)
			return tmp.GetComponent<Storey> ();
		// Objects with no Storey among their ancestors are treated as belonging to the current
		// storey, so this returns null only when currentStorey is null.
		return currentStorey;
	}

	/// <summary>
	/// For a Swapped object the geometry is the first child of its ScaleNode, or of the object
	/// itself if it has no ScaleNode; null is returned when there is no child.
	/// </summary>
	public static GameObject GetGeometryObject (GameObject obj) {
		if (obj == null)
			return null;
		if (obj.CompareTag ("Floor")) {
			ArchRoom room = obj.GetComponent<ArchRoom> ();
			if (room != null)
				obj = room.floorObj;
		} else if (obj.CompareTag ("Swapped")) {
			GameObject scaleNode = Utils.FindChildWithTag (obj, "ScaleNode");
			if (scaleNode != null)
				obj = scaleNode;
			if (obj.transform.childCount <= 0)
				return null;
			obj = obj.transform.GetChild (0).gameObject;
		}

		return obj;
	}

	public static Opening GetOpening (GameObject obj = null,
		bool includeSkirting = true
	) {
		// A null argument means the currently selected object; the result is null only when
		// nothing is selected either.
		if (obj == null)
			obj = self.selectedObj;
		if (obj == null)
			return null;

		EmptyOpening emptyOpening = obj.GetComponent<EmptyOpening> ();
		if (emptyOpening != null)
			return emptyOpening.opening;

		if (includeSkirting) {
			SkirtingObj skirtingObj = obj.GetComponent<SkirtingObj> ();
			if (skirtingObj != null)
				return skirtingObj.skirting.opening;
		}

		return null;
	}

	public static ObjectInfo GetObjectInfo (GameObject obj = null) {
		if (obj == null)
			obj = self.selectedObj;
		if (obj == null)
			return null;
		return GetMainObject (obj).GetComponent<ObjectInfo> ();
	}
	public static KitchenBench GetKitchenBench (GameObject obj = null) {
		ObjectInfo info = GetObjectInfo (obj);
		if (info == null)
			return null;
		return info.GetKitchenBench ();
	}
	public static Stairs GetStairs (GameObject obj = null) {
		ObjectInfo info = GetObjectInfo (obj);
		if (info == null)
			return null;
		return info.GetStairs ();
	}

	public static Column GetColumn (GameObject obj = null) {
		ObjectInfo info = GetObjectInfo (obj);
		if (info == null)
			return null;
		return info.GetColumn ();
	}

	public static Beam GetBeam (GameObject obj = null) {
		ObjectInfo info = GetObjectInfo (obj);
		if (info == null)
			return null;
		return info.GetBeam ();
	}
	public static ISnappableDynamicObject GetSnappableDynamicObject (GameObject obj) {
		ObjectInfo info = GetObjectInfo (obj);
		if (info == null)
			return null;
		return info.GetSnappableDynamicObject ();
	}

	public static VariantInfo[] GetVariants (GameObject obj = null) {
		if (obj == null)
			obj = self.selectedObj;
		SharedObjectInfo sharedObjInfo = ObjectIdMap.Find (obj);
		// Returns null rather than an empty array when there are no variants, so callers must
		// check for null.
		if (sharedObjInfo != null && sharedObjInfo.variants != null && sharedObjInfo.variants.Length > 0)
			return sharedObjInfo.variants;
		return null;
	}

	public int GetNumSelected () {
		// In multi-select the list count is returned even if the primary selection is null.
		if (multiSelectMode)
			return selectedObjs.Count;
		else if (selectedObj != null)
			return 1;
		else
			return 0;
	}

	public void AddSelectedObjects (GameObject obj) {
        // Keeps the list free of nulls and duplicates.
        if(selectedObjs != null)
		    if (obj != null && !selectedObjs.Contains(obj))
			    selectedObjs.Add (obj);
	}
	public void LogSelectedObjects (string title = "") {
		if (title != "")
			title += ": ";
		Utils.Log( "\n" + title + "Primary selected object: " + Utils.GetObjectPath(selectedObj));
		ObjectInfo info = GetObjectInfo ();
		if (info != null)
			info.LogInfo ();
		highlighter.LogHighlightObjects ();
	}

	public bool IsFocused (GameObject obj) {
		if (obj == null || (selectedObj == null && !SelectionMenuDelegate3D.Instance.IsCurrentGroupHasSkirting()) )
			return false;
		if (obj == selectedObj)
			return true;
		if (selectedObj != null) {
			// Skirtings of multiple walls might need to focus each others.
			var skirting = obj.GetComponent<SkirtingObj>();
			var activeSkirting = selectedObj.GetComponent<SkirtingObj>();
			if(skirting != null  &&  activeSkirting != null &&  skirting.skirting == activeSkirting.skirting)
				return true; 
		}
		MaterialReference matRef = GetMaterialReference (GetGeometryObject (obj));
		if (matRef != null) {	// ensures material is set up, and sets up emission
			// An object counts as focused when its emission exactly equals the highlight colour
			// times the emission scale.
			if ( (Color)matRef.emission == highlightColor * highlightEmissionScale)
				return true;
		} else {
			Renderer rend = obj.GetComponent<Renderer> ();
			if (rend != null && rend.material.GetEmission () == highlightColor * highlightEmissionScale)
				return true;
		}
		if (highlighter.IsObjectHighlighted (obj))
			return true;

		return false;
	}

	/// <summary>
	/// Swaps the selected object without highlighting, menus or OnSelect callbacks; the caller gets
	/// the previous object back so it can restore it.
	/// </summary>
	public GameObject SelectObjectTemporary (GameObject obj) {
		var previousGO = selectedObj;
		selectedObj = obj;
		return previousGO;
	}

	// to select, always use SelectTarget
	private void SetSelectedObj (GameObject obj, bool callSelectionMenuManagerDelegate = true, SelectElementViewHandler forcedViewHandler = null) {

		// The old highlight is removed only when the selection will be replaced; in multi-select,
		// adding a new object keeps the existing highlights.
		if (obj == null || !multiSelectMode || selectedObjs.Contains (obj)) {
			if (selectedObj != null)
				sceneHighlighter.RemoveHighlight (GetMainObject (selectedObj));
		}

		if (obj != selectedObj) {
			// Deselect Previously Selected
			if (selectedObj != null) {
				BaseObject bo = selectedObj.GetComponent<BaseObject> ();
				if (bo != null)
					bo.OnSelect (false);
			}
			SetApplyTo (ApplyTo.SINGLE);
			prevApplyTo = ApplyTo.UNDEFINED;
			prevUnlocked = null;
		}

		selectedObj = obj;

		// Outside multi-select the list is reset first, so after this method it holds at most the
		// one object just selected.
		if (!multiSelectMode || obj == null)
			selectedObjs.Clear ();              // Prevent multiple objects being selected when not in multi-select mode

		if (obj != null) {
			// Toggle multiselected object
			if (selectedObjs.Contains (obj)) {
				selectedObjs.Remove (obj);

				// Keep selecting another object when you deselecting object in multiselectmode
				if(obj != null && multiSelectMode){
					if(selectedObjs.Count > 0)
						selectedObj = selectedObjs[selectedObjs.Count - 1];

					else
						selectedObj = null;
				}
			} else
				selectedObjs.Add (obj);
		}

		if (callSelectionMenuManagerDelegate && SelectionMenuDelegate3D.Instance) {
			// SelectionMenuManager3D applies specific functions for the object being selected
			if (selectedObj != null)
				SelectionMenuDelegate3D.Instance.OnSelectObject ();
			else
				SelectionMenuDelegate3D.Instance.OnDeselectObject ();
		}

		// Camera aware method for highlighting object and decide which objs to highlight together (doors with openings) or not highlight at all (ridges of objects)
		highlighter.HighlightSimilarObjects (callSelectionMenuManagerDelegate, forcedViewHandler);

		if (selectedObj != null) {
			BaseObject bo = selectedObj.GetComponent<BaseObject> ();
			if (bo != null)
				bo.OnSelect (true);
		}
	}
	public void Deselect () {
		Select (null);
	}

	public void DeselectWithoutEvent () {
		Select (null, null, true, false);
	}

	public void DeselectNonWidgetSelectable () {
		Select (null, null, true, SelectionMenuDelegate3D.Instance.hasGroup);
	}

	public void SelectTarget (GameObject obj) {
		Select (obj);                           // No material provided when object selected by double clicking
	}

	public void SelectWithoutEvent (GameObject obj) {
		Select (obj, null, true, false);
	}

	public void Select (GameObject obj,
	                    Material material = null,
	                    bool closePlaceObjectsInfo = true,
	                    bool callSelectionMenuManagerDelegate = true,
						SelectElementViewHandler forceViewHandler = null
	) {
		// obj is either selected obj or obj's parent
		obj = GetMainObject (obj);

		// obj is the object clicked, and its parent can be merged mesh of all objects
		if (obj == null) {
			previousDoorSelected = null;
		}

		// The wall widgets currently don't need to know about the selected hole, so selecting hole
		// shouldn't be blocked by wall widget
		if (selectedObj != null && selectedObj.CompareTag ("Hole") && IsPolygonWidget (obj))
			return; // Selection fails while HoleWidget is selected by a user. Only way to escape is to deselect it by pressing "back" button.
			
		// With one object in multi-select, clicking that same object turns multi-select off and
		// deselects it, instead of leaving an empty multi-selection.
		if (multiSelectMode && selectedObjs.Count == 1 && (obj == selectedObjs [0])) {
			obj = null;
			multiSelectMode = false;
		}	// if the selected object is the same as the previously selected object, as well as multi-select is on,
		// and it is a non-wall object, then needs to ignore the

		if (obj != selectedObj && selectedObj != null) {
			if(hotSpotHandler != null)
				hotSpotHandler.ResetWillFaceWallValues();
			ShowSelectedOpeningDimension(false);
		}

		if (obj != null && currentDoorSelected != null && !currentDoorSelected.GetComponent<Door> ().isOpen) {
			currentDoorSelected.GetComponent<Door> ().AutoOpenEnabled = true;
			currentDoorSelected = null;
		}

		onDeselect = false;

		// Clicking an object that is already focused toggles it off: selection becomes null and
		// menus close. This applies only when menu events are raised and multi-select is off.
		if (IsFocused (obj) && callSelectionMenuManagerDelegate && !multiSelectMode) {
			obj = null;
			CloseAllMenus ();
			onDeselect = true;
			ShowSelectedOpeningDimension (false);
		}
		copyPasteController.CheckIfPossibleToPaste (obj, startHitPt);
		SetSelectedObj (obj, callSelectionMenuManagerDelegate, forceViewHandler);
		selectedMaterial = material;
		_selectedRoom = selectedObj != null ? GetRoomOfArch (selectedObj) : null;
		// If you're currently in aerial view when you select something then ensure
		// fixtures are switched off (or on)
		if (aerialMode && selectedObj != null) {
			ShowCeilingFixtures(ShouldShowCeilingFixtures(/** room */ null));
			ShowCornices(ShouldShowCornices());
		}
		if (GetSelectedWall (obj) == null) { 		// disable wall widgets if not clicking on a wall
			moveWallWidget.SetActive (false);
			startWallWidget.SetActive (false);
			endWallWidget.SetActive (false);
		} else {
			moveWallWidget.SetActive (true);
			startWallWidget.SetActive (true);
			endWallWidget.SetActive (true);
			UpdateWallWidgets ();
		}
		markerWidget.SetActive (false);

		scaleWidget.UpdateWidget (); 		// get scale widgets to scale to the selected object's bounding box
		rotationWidget.SetActive (CanRotate (obj));
		if (CanMove (obj)) {
			Vector3 bboxMin, bboxMax;
			Utils.GetBBox (obj, out bboxMin, out bboxMax);
			float dampElevation;
			// Objects allowed on the ceiling anchor the rotation widget to the top of their
			// bounding box, and all others to the bottom; yOffset is measured from the object's
			// pivot.
			if (IsAllowedOnCeiling (obj)) {
				dampElevation = bboxMax.y;
			} else {
				dampElevation = bboxMin.y;
			}

			RotationWidget rotWidget = rotationWidget.GetComponent<RotationWidget>();
			rotWidget.UpdateObjectRadius();
			rotWidget.yOffset = dampElevation - obj.transform.position.y;
		}
		if (CanChangeMaterial (obj) && obj.CompareTag ("Door"))
			currentDoorSelected = obj;
	}

	public void ClearRoomReferences (ArchRoom room) {
		if (currentRoom == room)
			currentRoom = null;
		if (previousRoom == room)
			previousRoom = null;
		if (_selectedRoom == room)
			_selectedRoom = null;
	}

	public float GetWallWidgetElevation () {
		Wall wall = GetSelectedWall ();
		if (wall == null || !wall.AreJointsSetUp ())
			return 0.0f;
		// Widget height is the storey elevation plus the room's floor offset; for example 3.0 plus
		// 0.2 gives 3.2.
		float yPos = wall.storey.GetElevation ();
		WallSide wallSide = selectedObj.GetComponent<WallSide> ();
		if (wallSide != null) {
			ArchRoom room = wallSide.room;
			if (room != null)
				yPos += room.floorHeightOffset;
		}
		return yPos;
	}

	// place widgets based on slider widget values - only value of floor height - which does not affect wall height
	public void UpdateWallWidgets () {
		Wall wall = GetSelectedWall ();
		if (wall == null || !wall.AreJointsSetUp ())
			return;

		float yPos = GetWallWidgetElevation ();
		// Only the first wall vector is used, because widget placement needs just the 2D
		// representation of the wall.
		WallVec wallVec = wall.wallVecs [0];       // only use the 2D representation of wall for placing widgets
		moveWallWidget.transform.position = Utils.SetY (wallVec.arcMidPt, yPos);
		startWallWidget.transform.position = Utils.SetY (wallVec.offsetStartPt, yPos);
		endWallWidget.transform.position = Utils.SetY (wallVec.offsetEndPt, yPos);
	}
	
	public void LaunchAttachment (string path) {    // File (attachment)
		// WebGL builds open the path through the page's window.open; other platforms use OpenURL.
		if (Application.platform == RuntimePlatform.WebGLPlayer) {
			Application.ExternalCall ("window.open", path);
		} else {
			Application.OpenURL (path);
		}
	}

	/// <summary>
	/// Converts the vertical field of view to a horizontal one using the screen aspect ratio. For
	/// 60° on 1920x1080: tan(30°)=0.577, times 1920/1080 gives 1.026, atan gives 45.7°, doubled
	/// gives about 91.5°.
	/// </summary>
	public static float GetFovX () {
		float _fovXOverY = (float)Screen.width
			* Mathf.Tan (Utils.DegToRad (Camera.main.fieldOfView) / 2f)
			/ (float)Screen.height;
		return 2f * Utils.RadToDeg (Mathf.Atan (_fovXOverY));
	}

	public void OnMoved () {
		needUpdateMovedCamera = true;
	}
	/* also update clutter: should be called by overridden OnMoved in subclasses
	 * Once you have per-room or per-storey AABB renderer bounds you could add Cullfiltering without any temporal latency */
	public void UpdateMovedCamera () {
		// The flag is consumed once per frame, so any number of OnMoved calls in one frame causes
		// a single display update.
		if (needUpdateMovedCamera) {
			Downlight.FadeAll ();
			Storey.UpdateSkirtingDisplay ();    // Check if skirting should come in
			Opening.UpdateOpeningDisplay (); 	// starts a coroutine

			needUpdateMovedCamera = false;
		}
	}

	public void SetCamPos (Vector3 pos) {
		float prevY = transform.localPosition.y;
		transform.localPosition = pos;
		OnMoved ();

		// HACK: While in aerial view, if the camera is moved over or under a cutaway ceiling then
		// new ceiling fixtures have to be shown
		if(aerialMode && currentStorey != null) {
			float ceilHeight = currentStorey.GetCeilingElevation ();
			// Visibility is refreshed only when the camera crosses the ceiling elevation, not on
			// every move within the same side.
			if ((transform.localPosition.y < ceilHeight) != (prevY < ceilHeight)) {
				UpdateCeilingVisibility();
			}
		}
	}

	// called each frame to animate the camera, by TranslateAnimation
	private void SetCamPosAnimCB (Vector3 vec, bool finished) {
		// Immediately stop player sliding
		GetComponent<Rigidbody> ().velocity = Vector3.zero;
		SetCamPos (vec);
		if (finished) {
			OnStandAtFinished ();
			scaleWidget.UpdateWidget ();        // so calculation of object radius can be correctly taken into account
		}                                       // called animation finished
	}
	// called each frame to animate the camera, by RotateAnimation
	private void SetCamRotAnimCB (Vector3 vec, bool finished) {
		transform.eulerAngles = vec;
	}
	public static bool IsObjectWidget (GameObject obj) {
		return IsScaleWidget (obj) || IsRotationWidget (obj) || IsDampnessWidget (obj);
	}
	private static bool IsDampnessWidget (GameObject obj) {
		if (obj == null)
			return false;
		return obj.CompareTag ("DampnessWidget");
	}
	public static bool IsRotationWidget (GameObject obj) {
		if (obj == null)
			return false;
		return obj.CompareTag ("RotationWidget");
	}
	public static bool IsScaleWidget (GameObject obj) {
		if (obj == null)
			return false;
		return obj.CompareTag ("ScaleWidget");
	}
	public bool IsWallWidget (GameObject obj) {
		if (obj == null)
			return false;
		return (obj == moveWallWidget || obj == startWallWidget || obj == endWallWidget);
	}
	public bool IsPolygonCornerWidget (GameObject obj) {
		if (obj == null)
			return false;
		return obj.CompareTag ("PolygonCornerWidget");
	}
	public bool IsPolygonEdgeWidget (GameObject obj) {
		if (obj == null)
			return false;
		return obj.CompareTag ("PolygonEdgeWidget");
	}
	public bool IsPolygonWidget (GameObject obj) {
		return IsPolygonCornerWidget (obj) || IsPolygonEdgeWidget (obj);
	}
	public static bool IsObject (string objTag) {
		// Swapped, Object, ObjectFixed, StairPart and BenchPart tags all count as objects.
		return objTag == "Swapped" || objTag == "Object" || objTag == "ObjectFixed" || objTag == "StairPart" || objTag == "BenchPart";
	}
	public static bool IsObject (GameObject obj) {
		if (obj == null)
			return false;
		return IsObject (obj.tag);
	}

	// Check whether parenting other objects to it is enabled
	public static bool CanParentObjects (GameObject obj) {
		if (IsObject (obj)) {
			ObjectInfo info = GetObjectInfo (obj);
			return info != null && info.CanParentOtherObjects ();
		} else
			return obj.GetComponent<Storey> () != null
			       || obj.CompareTag ("WallSideGroup")
			       || obj.GetComponent<WallSide> () != null;
	}
	// For custom objects the object descriptor can specify whether it requires geometry to be saved
	public bool MustSaveGeometry (string objTag) {
		// Swapped objects are handled through this
		return objTag == "Object" || objTag == "ObjectFixed";
	}
}


#endregion
