using System;
using System.Security.Policy;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Walkthrough2D;

public partial class CameraController : MonoBehaviour, IMoveArrowPressed {
    public static string webAssets = "Assets/WebAssets/";
    public static string webThumbnails = "Assets/WebThumbnails/";
    public static string localWebSite = "Web/";

#if UNITY_WEBGL && !UNITY_EDITOR
	private static string assetsFolder = "Assets/";
#else
    private static string assetsFolder = "AssetsV" + cAssetVersion + "/";
#endif

    public static CameraController self = null;

    public static string sceneExt = ".apex3d";
    public static string oldSceneExt = ".mdl";
    public static string loadableExts = sceneExt + "," + oldSceneExt + ",.ifc";

    public delegate bool ActOnFileFunc(string path);

    public void GetBuildingBBox(out Vector3 min, out Vector3 max) {
        GetBBox(building, out min, out max);
    }

    public void SetPreviewActive(bool isPreview, bool force = false) {
        SetPreviewActive(isPreview, force, true);
    }

    public void SetPreviewActive(bool isPreview, bool force, bool animated) {
        if (isPreview == preview.isActive && !force)
            return;

        preview.Show(building != null ? building.transform : null, isPreview, animated, false);

        dampnessHandler.Show(!isPreview);
    }

    public void CapturePreviewMode(bool isPreview, bool force, bool animated) {

        saveSceneController.CheckAlerts(() => {
            preview.Capture(building != null ? building.transform : null, isPreview, animated);
        });

    }

    public void ExternalCapturePreviewMode(bool hasRoomNameCheck) {
        if (hasRoomNameCheck) {
            saveSceneController.CheckAlerts(() => {
                preview.Capture(building != null ? building.transform : null, true, false);
            });

        } else {
            preview.Capture(building != null ? building.transform : null, true, false);
        }
    }

    public void ExportAreaCalculationPreview(bool isPreview, bool force, bool animated) {
        preview.Export(building != null ? building.transform : null, isPreview, animated);
    }

    public void ExportAreaCalculationPreview(bool isPreview, bool force, bool animated, bool exportImageOnly = false) {
        if (exportFile) {
            preview.Export(building != null ? building.transform : null, isPreview, animated, exportImageOnly);
        } else {
            PopupUtility.Show("Area Calculation Notification..", "Please setup and confirm Area Calculation Details on Calculate Mode.", "OK", null);
        }
    }

    public void SetAreaActive(bool isAreaMode, bool force = false) {
        SetAreaActive(isAreaMode, force, true);
        if (isAreaMode) {
            multiSelectMode = false;
        }
    }

    public void SetAreaActive(bool isAreaMode, bool force, bool animated) {
        Walkthrough2D.AreaModule.AreaModuleController area = MainSystem.area2D;
        if (isAreaMode == area.isActive && !force)
            return;

        area.Show(currentStorey != null ? currentStorey.transform : null, isAreaMode, animated);

        dampnessHandler.Show(!isAreaMode);

    }

    public void SetSketchActive(bool isSketch, bool force = false) {
        SetSketchActive(isSketch, force, true);
        if (isSketch) {
            multiSelectMode = false;
        }
    }

    public void SetSketchActive(bool isSketch, bool force, bool animated) {
        if (isSketch == sketch.isActive && !force)
            return;

        sketch.Show(currentStorey != null ? currentStorey.transform : null, isSketch, animated);
        dampnessHandler.Show(!isSketch);
    }

    public void OnSketchMode() {
        rigidbody.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
        PlayerTarget.LocalAvatarAerialMode(false);
        modeStatus = 1;

        draggableUICanvas.transform.SetAsLastSibling();
    }

    public void OnCalculateMode() {
        rigidbody.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
        PlayerTarget.LocalAvatarAerialMode(false);
        modeStatus = 5;
    }

    public void Apply2DAA(bool flag) {
        try {
            if (flag) {
                QualitySettings.antiAliasing = 8;
            }
            else {
                QualitySettings.antiAliasing = settings.recordedAASetting;
            }
        }
        catch (Exception ex) {
            Utils.LogError("Unable to assign AA on current state: " + ex.Message);
        }
    }

    public Vector3 GetSafeAerialViewPosition(float pitch) {
        Vector3 min, max;
        float heightScale = settings.aerialCameraHeightScale.FloatValue;
        if (!Utils.GetBBox(currentStorey.gameObject, out min, out max)) {
            // if no objects, default to the default bounds
            Bounds defaultBounds = DefaultStoreyBounds();
            min = defaultBounds.min;
            max = defaultBounds.max;
            heightScale = 1.0f;
        }

        return CalculateAerialViewPos(min, max, pitch, heightScale);
    }

    public Bounds DefaultStoreyBounds() {
        Bounds bounds = new Bounds();
        Vector3 min = new Vector3(-10, 0, -10);
        Vector3 max = new Vector3(10, 6, 10);
        bounds.SetMinMax(min, max);
        return bounds;
    }

    public Vector3 CalculateAerialViewPos(Vector3 min, Vector3 max, float pitch, float heightScale) {
        Vector3 center = (min + max) / 2;
        float objectSize = (max - center).magnitude;

        // calculate for the object height to fit in camera (vertical FOV)
        float distV = objectSize / Mathf.Sin(Utils.DegToRad(mCamera.fieldOfView / 2));

        // calculate for the object width to fit in camera (horizontal FOV)
        float distH = objectSize / Mathf.Sin(Utils.DegToRad(GetFovX() / 2));

        // use the larger distance
        float distance = distV;
        if (distH > distV)
            distance = distH;

        // calculate the position and IK angle
        Transform camTransform = mCamera.transform;
        Quaternion oldRotation = camTransform.localRotation;
        Vector3 euler = camTransform.eulerAngles;
        euler.x = pitch;
        camTransform.eulerAngles = euler;

        center -= camTransform.forward * distance * heightScale;
        camTransform.localRotation = oldRotation;

        return center;
    }

    public void AerialMode() {
        previousRoom = currentRoom;

        aerialPitch = defaultAerialPitch;
        Vector3 standAt = GetSafeAerialViewPosition(aerialPitch);

        // animate camera movement
        StandAt(standAt, aerialPitch, false, -1f, true, true, null);
    }

    public void WalkthroughMode() {
        if (previousRoom == null) {
            previousRoom = ForEachRoom(null, false);
        }

        if (previousRoom != null) {

            var storeyAtPreviousRoom = currentStorey;
            if (previousRoom.storey != storeyAtPreviousRoom) {
                var standAt = previousRoom.GetPtInRoom();
                previousRoom = NearestRoom(storeyAtPreviousRoom, standAt);
                RoomButtonCB(previousRoom);
            } else {
                RoomButtonCB(previousRoom);
            }

        } else {
            WalkthroughMode(new Vector3(0, settings.defaultHeadHeight.FloatValue, 0));
        }
    }

    public void WalkthroughMode(Vector3 standAtPos) {
        StandAtLite(standAtPos, 0, transform.eulerAngles.y, cameraJumpTime, null);
        OnWalkthroughMode();
    }

    public void OnAerialMode() {
        PlayerTarget.LocalAvatarAerialMode(true);
        modeStatus = 0;
        UpdateAerialOrWalkthroughMode();
    }

    public void OnWalkthroughMode() {
        PlayerTarget.LocalAvatarAerialMode(false);
        modeStatus = 2;
        UpdateAerialOrWalkthroughMode();
    }

    public void OnPreviewMode() {

        modeStatus = 4;
    }

    public void UpdateCeilingVisibility() {
        ArchRoom room = null;
        while ((room = ForEachRoom(room, false)) != null) {
            room.UpdateCeilingVisibility();
        }

        ShowCeilingFixtures(ShouldShowCeilingFixtures());
        ShowCornices(ShouldShowCornices());
    }

    public void UpdateAerialOrWalkthroughMode() {
        if (currentStorey == null)
            return;

        UpdateStoreyVisibility();
        rigidbody.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;

        UpdateCeilingVisibility();
        ArchRoom room = null;
        while ((room = ForEachRoom(room, false)) != null) {
            room.UpdateAerialOrWalkthroughMode();
        }

        dampnessHandler.Show(true);
    }

    public void CloseAllMenus() {
        toolbar.CloseAllMenus(null);
        highlighter.ClearHighlightedObjects();
    }

    public void DetectDoor(Vector3 forwardMovement) {
        forwardMovement = new Vector3(forwardMovement.x, 0, forwardMovement.z);
        if (aerialMode) {
            // in aerial mode the camera is tilted by an angle, 
            // thus messing our raycast length calculation, we just return
            return;
        }

        float elevation = GetStoreyElevation();
        RaycastHit hit;
        Transform cam = GetCameraTransform();

        Vector3 newForwardMovement = -forwardMovement;
        Vector3 rayPos = new Vector3(cam.position.x, elevation + 0.1f, cam.position.z);
        Debug.DrawRay(rayPos, forwardMovement, Color.green);
        Debug.DrawRay(rayPos, newForwardMovement, Color.blue);

        if (Physics.Raycast(rayPos, forwardMovement, out hit)) {
            if (hit.collider.gameObject.CompareTag("Door")) {
                float dist = hit.distance;
                Door doorComponent = GetMainObject(hit.collider.gameObject).GetComponent<Door>();
                if (dist < openDistance && (doorComponent.isClosed)) {
                    if (currentOpenDoor != null && currentOpenDoor != GetHitObject(hit)) {
                        Door doorPrevious = GetMainObject(currentOpenDoor).GetComponent<Door>();
                        if (doorPrevious != null) {
                            doorPrevious.Close();
                        }
                    }

                    SelectHit(hit, true, true);
                    currentOpenDoor = hit.collider.gameObject;
                    Debug.Log("Door Opened!");
                }
            }
        }

        if (Physics.Raycast(rayPos, newForwardMovement, out hit)) {
            if (hit.collider.gameObject.CompareTag("Door")) {
                float dist = hit.distance;
                Door doorComponent = GetMainObject(hit.collider.gameObject).GetComponent<Door>();
                if (dist > closeDistance && (doorComponent.isOpen)) {
                    SelectHit(hit, false, true);
                    Debug.Log("Door Closed!");
                }
            }
        }

        //In case the door isn't still detected when the player walks away
        if (currentOpenDoor != null) {
            Door doorCurrent = GetMainObject(currentOpenDoor).GetComponent<Door>();
            if (Vector2.Distance(new Vector2(cam.position.x, cam.position.z), new Vector2(currentOpenDoor.transform.position.x, currentOpenDoor.transform.position.z)) > openDistance * 2 && (doorCurrent.isOpen)) {
                SelectHit(hit, false, true, currentOpenDoor);
                currentOpenDoor = null;
            }
        }
    }

    public void WidgetLookedAt(float timerDuration) {
        if (isLookedAt) {
            isStillLookedAtTimer += Time.deltaTime;
            if (isStillLookedAtTimer < 1)
                return;
        }

        Transform trans = GetCameraTransform();
        Ray ray = new Ray();
        ray.origin = trans.position;
        ray.direction = trans.forward;
        RaycastHit hit;
        GameObject hitWidget = null;

        bool isHit = Physics.Raycast(trans.position, trans.TransformDirection(Vector3.forward), out hit, Mathf.Infinity, UnityLayer.WidgetMask);
        Debug.DrawRay(trans.position, ray.direction * 5.0f, Color.green);
        if (isHit) {
            if (hit.collider.gameObject.CompareTag("Widget") && isLookedAt) {
                return;
            }

            if (!hit.collider.gameObject.CompareTag("Widget") && isLookedAt) {
                isLookedAt = false;
            }

            if (hit.collider.gameObject.CompareTag("Widget") && !isLookedAt) {
                hitWidget = hit.collider.gameObject;
                debugText.text = hit.collider.gameObject.name;
                Utils.Log("Viewing " + hit.collider.gameObject.name);

                //Start fill timer
                widgetRenderer = hitWidget.GetComponent<Renderer>();
                lookTimer += Time.deltaTime;

                float timerPercentage = 1.0f - (lookTimer / timerDuration);
                widgetRenderer.materials[2].SetFloat("_Cutoff", timerPercentage); //The UI Coloring shader requires an cutout threshold to be assigned for the fill to work.

                if (lookTimer > timerDuration) {
                    lookTimer = 0;

                    //Turn on the other widget and turn off the current
                    if (hit.collider.gameObject == walkButton) {
                        stopButton.SetActive(true);
                        isAutoForward = true;
                    }
                    else {
                        walkButton.SetActive(true);
                        isAutoForward = false;
                    }

                    hitWidget.SetActive(false);

                    isLookedAt = true;
                    return;
                }

                return;
            }
        }

        if (widgetRenderer != null) {
            lookTimer = 0;
            widgetRenderer.materials[2].SetFloat("_Cutoff", 1);
            isStillLookedAtTimer = 0;
            isLookedAt = false;
        }
    }


    public void DeleteSelectedObj() {
        DropDraggable.DoDropAndResetMenu();
        CheckSelectedObjectsBeforeDeteletion();
        List<GameObject> list = new List<GameObject>(selectedObjs);
        for (int i = list.Count - 1; i >= 0; --i) {
            RemoveObject(list[i]);
        }
    }

    private void CheckSelectedObjectsBeforeDeteletion() {
        List<GameObject> list = new List<GameObject>(selectedObjs);
        List<GameObject> wallSides = selectedObjs.FindAll(x => x.GetComponent<WallSide>() != null);
        List<GameObject> skirtings = selectedObjs.FindAll(x => x.GetComponent<SkirtingObj>() != null);
        for (int i = 0; i < list.Count; ++i) {
            Opening opening = GetOpening(list[i], false);
            if (opening != null) {
                for (int j = 0; j < wallSides.Count; ++j) {
                    if (opening.wall == wallSides[j].GetComponent<WallSide>().wall) {
                        selectedObjs.Remove(list[i]);

                    }
                }

                for (int j = 0; j < skirtings.Count; ++j) {
                    if (skirtings[j].GetComponent<SkirtingObj>().skirting.opening == opening) {
                        selectedObjs.Remove(skirtings[j]);

                    }
                }
            }
        }
    }

    private bool ObjInBuilding(Vector3 objPos) {
        return currentStorey.ContainsPoint(objPos);
    }

    public bool ShouldShowCeiling() {
        if (isWalking) {
            //If we are in walkthrough, we can see the ceiling.
            return true;
        }

        if (currentStorey == null) {
            return false;
        }

        return transform.localPosition.y < currentStorey.GetCeilingElevation();
    }

    public bool ShouldShowCeilingFixtures(GameObject obj = null) {
        if (isWalking) {
            return true;
        }

        if (!aerialMode) {
            // walkthrough, the ceiling is visible but all ceiling fixtures are not
            return false;
        }

        if (ShouldShowCeiling()) {
            return true;
        }

        if (obj == null) {
            obj = selectedObj;
        }

        return IsOnCeiling(obj);
    }

    public bool ShouldShowCornices() {
        if (isWalking) {
            return true;
        }

        if (!aerialMode) {
            // walkthrough, the ceiling is visible but all ceiling fixtures are not
            return false;
        }

        if (ShouldShowCeiling()) {
            return true;
        }

        return selectedObj != null && selectedObj.CompareTag("Cornice");
    }

    public void ShowDownlights(bool show) {
        ArchRoom room = null;
        while ((room = ForEachRoom(room, false)) != null) {
            room.ShowDownlights(show);
        }
    }

    public void ShowCeilingFixtures(bool show) {
        if (show == isShowingCeilingFixtures)
            return;

        ObjectInfo info = null;
        while ((info = ForEachObject(info)) != null) {
            if (IsOnCeiling(info.gameObject))
                info.gameObject.SetActive(show);
        }

        ShowDownlights(show);

        isShowingCeilingFixtures = show;
    }

    public void ShowCornices(bool show) {
        ArchRoom room = null;
        while ((room = ForEachRoom(room, false)) != null) {
            room.ShowCornices(show);
        }
    }

    public ApplyType ConvertToApplyType(ProfileType type) {
        if (type == ProfileType.SKIRTING) {
            return ApplyType.SKIRTING;
        }

        if (type == ProfileType.CORNICE) {
            return ApplyType.CORNICE;
        }

        if (type == ProfileType.DOOR_ARCH) {
            return ApplyType.DOOR_ARCH;
        }

        if (type == ProfileType.WINDOW_ARCH) {
            return ApplyType.WINDOW_ARCH;
        }

        if (type == ProfileType.SILL) {
            return ApplyType.SILL;
        }

        if (type == ProfileType.APRON) {
            return ApplyType.APRON;
        }

        return ApplyType.VARIANT;
    }

    public bool IsSceneLocal() {
        bool isURI = Uri.IsWellFormedUriString(Utils.EscapeForWWW(sceneFileName), UriKind.RelativeOrAbsolute);
        if (MainSystem.isStartupLogin)
            isURI = true;
        Debug.LogError("is URI " + isURI.ToString() + " sceneFileName " + sceneFileName);
        return !isURI;
    }

    public WallSide GetSelectedWallSide(Vector3 ptOnWall, GameObject obj = null) {
        if (obj == null) {
            obj = selectedObj;
        }

        if (obj == null) {
            return null;
        }

        WallSide wallSide = obj.GetComponent<WallSide>();
        if (wallSide != null) {
            return wallSide;
        }
        Wall wall = obj.GetComponent<Wall>();
        if (wall != null) {
            CameraController cam = self;
            if (cam.is2DMode) {
                if (wall.wallVecs[0].wallSide == null) {
                    return wall.wallVecs[1].wallSide;
                } else if (wall.wallVecs[1].wallSide == null) {
                    return wall.wallVecs[0].wallSide;
                } else if (wall.wallVecs[0].isInterior != wall.wallVecs[1].isInterior) {
                    if (wall.wallVecs[0].isInterior) {
                        return wall.wallVecs[0].wallSide;
                    } else {
                        return wall.wallVecs[1].wallSide;
                    }
                } else {
                    return wall.wallVecs[0].wallSide;
                }
            } else {
                Transform cameraPos = cam.GetCameraTransform();
                return wall.GetSide(cameraPos.position, ptOnWall);
            }
        }

        return null;
    }

    public Wall GetSelectedWall(GameObject obj = null) {
        if (obj == null) {
            obj = selectedObj;
        }

        if (obj == null) {
            return null;
        }

        WallSide wallSide = obj.GetComponent<WallSide>();
        if (wallSide != null) {
            return wallSide.wall;
        }

        return obj.GetComponent<Wall>();
    }

    public Wall GetSelectedWallAllModes(GameObject obj = null) {
        return GetSelectedWall(obj);
    }

    public Skirting GetSelectedSkirting() {
        if (selectedObj == null) {
            return null;
        }

        return selectedObj.GetComponent<Skirting>();
    }

    public ArchRoom GetSelectedRoom(GameObject obj = null, bool allowCeiling = true) {
        if (obj == null) {
            obj = selectedObj;
        }

        if (obj == null) {
            return null;
        }

        ArchRoom room = obj.GetComponent<ArchRoom>();
        if (room == null && allowCeiling && obj.CompareTag("Ceiling")) {
            room = obj.transform.parent.GetComponent<ArchRoom>();
        }

        return room;
    }


    public void OnLeftPressed() {
        CamTurn(Time.deltaTime * settings.angleTurnSpeed.FloatValue, true);
    }

    public void OnRightPressed() {
        CamTurn(Time.deltaTime * settings.angleTurnSpeed.FloatValue, false);
    }

    public void OnForwardPressed() {
        CamForward(Time.deltaTime * ForwardSpd);
    }

    public void OnDownwardPressed() {
        CamForward(Time.deltaTime * -ForwardSpd);
    }

    public void SetVR(bool on) {
        if (on) {
            switch (modeStatus) {
                case 0:
                case 1:
                    SetSketchActive(false, false);
                    SetVRCameraAnimation();
                    break;
                case 2:
                    vrRef.SetVR(true);
                    break;
                case 4:
                    SetPreviewActive(false, false);
                    SetVRCameraAnimation();
                    break;
                case 5:
                    SetAreaActive(false, false);
                    SetVRCameraAnimation();
                    break;
                case 3:
                    break;
            }
        }
        else {
            vrRef.SetVR(false);
            switch (_previousModeStatus) {
                case 0:
                    AerialMode();
                    break;
                case 1:
                    SetSketchActive(true, false);
                    break;
                case 2:
                    OnWalkthroughMode();
                    break;
                case 4:
                    SetPreviewActive(true, false);
                    break;
                case 5:
                    SetAreaActive(true, false);
                    break;
            }
        }
    }

    private void SetVRCameraAnimation() {
        if (previousRoom == null) previousRoom = ForEachRoom(null, false);
        Vector3 standAt = previousRoom != null ? previousRoom.GetPtInRoom() : Vector3.zero;
        standAt.y += settings.vrHeadHeight.GetBaseUnitValue();
        Vector3 euler = transform.eulerAngles;
        StandAtLite(standAt, 0, euler.y, cameraJumpTime, delegate () {
            Utils.CallMethodNextFrame(() => {
                vrRef.SetVR(true);
            });
        });
    }

    public delegate void TapImageFunc(GameObject obj);

    public void OnSetVR(bool on) {
        if (on != VR.IsVR()) {
            cameraStartAngle = transform.eulerAngles.y;
        }
        if (on) {
            modeStatus = 3;
        }
        Screen.orientation = on ? ScreenOrientation.LandscapeLeft : ScreenOrientation.AutoRotation;
        movingArrowWidgets.SetActive(false);
        turningArrowWidgets.SetActive(false);
        newCanvas.SetActive(!on);
        _bottomUIController.gameObject.SetActive(!on);
        walkButton.SetActive(on);
        stopButton.SetActive(false);
        isAutoForward = false;
    }

    public void TagAsAutoSave(bool _isAutoSave) {
        isAutoSave = _isAutoSave;
        if (_isAutoSave) {
            originalSceneFileName = sceneName;
        }
    }
    private void FixedUpdate() {
        if (forwardForce.HasValue) {
            Profile.Start("CameraController.FixedUpdate");
            SetTargetVelocity(forwardForce.Value);
            forwardForce = null;
            Profile.End();
        }
    }
}
