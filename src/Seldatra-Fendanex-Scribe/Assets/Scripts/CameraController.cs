/*
 * Prepares the editor when the scene starts and manages the lifetime of the building being edited.
 * Start re-links each opening's parts to their Opening, initializes subsystems, widgets, the
 * post-processing profile and user settings, then loads either a command-line file or the default
 * scene. DeleteBuilding tears down storeys, joints, ids, selection and undo state, and
 * StartNewScene calls it before creating a fresh storey and resetting the UI. The remaining
 * methods build scene folder and file paths under persistentDataPath and read materials, skirtings
 * and old .mdl objects from a FileStreamer. These readers must consume every stored value in
 * writer order, with some fields present only from certain io.version values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using Vectrosity;
using Walkthrough2D;
using Walkthrough2D.Preview;
using Walkthrough2D.Sketch;
using UnityEngine.SceneManagement;
using UnityEngine.PostProcessing;


public partial class CameraController : MonoBehaviour, IMoveArrowPressed
{
    // Start is called before the first frame update
    void Start()
	{
		// Selection starts empty and in single-select mode before any input is handled.
		selectedObjs = new List<GameObject>();
		multiSelectMode = false;
		SnapItems.GlobalInit();

		// Doors and windows are instantiated from prefabs, so their openings
		// must be re-established when a building has been loaded.
		foreach (Transform storeyTransform in building.transform) {
			// The building's children are storeys; any storey child without a Wall component is
			// skipped.
			foreach (Transform child in storeyTransform) {
				Wall wall = child.GetComponent<Wall>();
				if (wall != null) {
					for (int i = 0; i < wall.openings.Count; i++) {
						Opening ox = wall.openings[i];
						if (ox.window != null) {
							ox.window.opening = ox;
						}
						if (ox.door != null) {
							ox.door.opening = ox;
						}
						// Each opening has two slots (index 0 and 1) for arch, sill and apron, and
						// every non-null part gets its back-reference to the opening.
						for (int j = 0; j < 2; j++) {
							if (ox.arch[j] != null) {
								ox.arch[j].opening = ox;
							}
							if (ox.sill[j] != null) {
								ox.sill[j].opening = ox;
							}
							if (ox.apron[j] != null) {
								ox.apron[j].opening = ox;
							}
						}
					}
				}
			}
		}
		BasicMaterial.BuildListFromAsset("MaterialList");
		cam = Camera.main;
		// Both animators start from the current transform, so the first animation begins at the
		// camera's present pose.
		camPosAnim = new AnimateVector(transform.localPosition, SetCamPosAnimCB);
		camRotAnim = new AnimateVector(transform.eulerAngles, SetCamRotAnimCB);
		ApexTouch.Init();
		ObjectIdMap.Init();
		DownloadFile(webSite + "Objects.ids", -1, false, objectIdsDownloadLatency);
		// The debug text is visible in the editor, or in a build when logMultiplayer is nonzero.
		debugText.gameObject.SetActive(Application.isEditor || (int)logMultiplayer != 0);
		debugText.text = "";

		UIHelper.Init();
		// The threshold is converted from centimeters to pixels and then squared, so it can be
		// compared with squared screen distances without a square root; for example, if 0.5 cm
		// converts to 20 pixels, the stored value is 400.
		minMoveDistanceSq = ScalarConversion.CentimeterToPixels(minMoveDistance);
		minMoveDistanceSq *= minMoveDistanceSq;

		// Mobile is tested first and WebGL second; every other platform gets the desktop profile.
		PostProcessingBehaviour profile = cam.GetComponent<PostProcessingBehaviour>();
		if (Application.isMobilePlatform) {
			profile.profile = Resources.Load<PostProcessingProfile>("PostProcess/MobileProfile");
		} else if (Application.platform == RuntimePlatform.WebGLPlayer) {
			profile.profile = Resources.Load<PostProcessingProfile>("PostProcess/WebGLProfile");
		} else {
			profile.profile = Resources.Load<PostProcessingProfile>("PostProcess/DesktopProfile");
		}

		// Subscribing before InitializeVR means an OnSetVR raised during initialization still
		// reaches this controller.
		VR.OnSetVR += OnSetVR;
		VR.InitializeVR();

		// Every edit widget starts hidden; the scale widget's materials are initialized before it
		// is deactivated.
		scaleWidget.InitialiseMaterials();
		moveWallWidget.SetActive(false);
		startWallWidget.SetActive(false);
		endWallWidget.SetActive(false);
		rotationWidget.SetActive(false);
		scaleWidget.gameObject.SetActive(false);
		markerWidget.SetActive(false);
		movingRoomsWidget.SetActive(false);

		// Create meshes for navigation cone widgets
		Mesh navigationConeMesh = Utils.CreateCone(0.4f, 0.15f, 24, true);
		// The arrow outline lies in the XZ plane with its tip at the origin pointing along +Z. The
		// head is 0.144 wide at z = -0.108, and the shaft is 0.072 wide back to z = -0.18. The
		// outline is extruded along Vector3.up.
		Mesh navigationArrowMesh = Utils.CreateExtrusion(new[] {
			new Vector3(-0.036f, 0, -0.18f), new Vector3(-0.036f, 0, -0.108f), new Vector3(-0.072f, 0, -0.108f),
			new Vector3(0, 0, 0), new Vector3(0.072f, 0, -0.108f), new Vector3(0.036f, 0, -0.108f), new Vector3(0.036f, 0, -0.18f)
		}, Vector3.up, 0f, 0.036f, false);

		Utils.SetObjectMesh(forwardWidget, navigationArrowMesh);
		Utils.SetObjectMesh(backwardWidget, navigationArrowMesh);
		Utils.SetObjectMesh(leftWidget, navigationArrowMesh);
		Utils.SetObjectMesh(rightWidget, navigationArrowMesh);

		// The collider sits halfway along the arrow (0 to -0.18 gives -0.09) and at half its 0.036
		// thickness (0.018); its 0.09 radius covers the whole length.
		SphereCollider forwardCollider = forwardWidget.GetComponent<SphereCollider>();
		forwardCollider.center = new Vector3(0, 0.018f, -0.09f);
		forwardCollider.radius = 0.09f;
		SphereCollider backwardCollider = backwardWidget.GetComponent<SphereCollider>();
		backwardCollider.center = new Vector3(0, 0.018f, -0.09f);
		backwardCollider.radius = 0.09f;
		SphereCollider leftCollider = leftWidget.GetComponent<SphereCollider>();
		leftCollider.center = new Vector3(0, 0.018f, -0.09f);
		leftCollider.radius = 0.09f;
		SphereCollider rightCollider = rightWidget.GetComponent<SphereCollider>();
		rightCollider.center = new Vector3(0, 0.018f, -0.09f);
		rightCollider.radius = 0.09f;

		// The four arrows are placed 0.216 from the widget center, one on each horizontal axis.
		forwardWidget.transform.localPosition = new Vector3(0, 0, 0.216f);
		backwardWidget.transform.localPosition = new Vector3(0, 0, -0.216f);
		leftWidget.transform.localPosition = new Vector3(-0.216f, 0, 0);
		rightWidget.transform.localPosition = new Vector3(0.216f, 0, 0);

        // The forward arrow keeps its default rotation; the others are turned by 180, -90 and 90
        // degrees so that each tip points away from the center.
        backwardWidget.transform.eulerAngles = new Vector3(0, 180, 0);
		leftWidget.transform.eulerAngles = new Vector3(0, -90, 0);
		rightWidget.transform.eulerAngles = new Vector3(0, 90, 0);

		SkyboxHandler.AssignDefault();

		// If no bottom UI controller is assigned, this call throws, and none of the remaining
		// steps of Start run.
		SetupMoveArrowListener();
		toolbar.Init();

		LoadingUtility.Initialize(newCanvas.transform);
		LoadingUtility.Hide();

		PopupUtility.Initialize();

		bool hasCommandLinePath = commandLineHandler.hasCommanLineParameter;

		// Settings and a scene are loaded here only when the initial-scene popup is disabled or a
		// path was passed on the command line; otherwise this block loads nothing.
		if (!MainSystem.isOpenInitialScenePopup || hasCommandLinePath)
		{
			// load user settings
			settings.Initialize();
			//reference user settings to camera controller
			GetUserSettingReference();
			// These are the same steps as ApplyUserSettings, except that settings.isApplied is not
			// set here.
			cam.fieldOfView = settings.cameraViewAngle.FloatValue;
			cameraStartAngle = transform.eulerAngles.y;
			outerWallThickness = settings.outerWallThickness.GetBaseUnitValue();
			innerWallThickness = settings.innerWallThickness.GetBaseUnitValue();
			settings.ApplyAspectRatio();
			settings.ApplySettingsChanges();

			if (hasCommandLinePath)
			{
				GC.Collect();
				DownloadFile(commandLineHandler.sourcePath);
			}
			else
			{
				// This is the same Default file that OnApplicationQuit writes to, so the previous
				// session's scene is reopened.
				string defaultFile = GetDefaultSceneFile();
				DownloadFile(defaultFile);
				Debug.Log("Loading previous scene: " + defaultFile);
			}


		}

		// Records screen, device, application and path details in the log for diagnosis.
		Utils.Log("Screen " + Screen.width + " x " + Screen.height + ", " + Screen.dpi + " DPI, " + UIHelper.dpi + " true DPI");
		Utils.Log("Device: " + SystemInfo.deviceModel);
		Utils.Log("Mouse present: " + Input.mousePresent.ToString() + ", touch supported: " + Input.touchSupported.ToString());
		Utils.Log("Company: " + Application.companyName);
		Utils.Log("Product: " + Application.productName + " " + AppVersion.asString); 
		Utils.Log("Bundle: " + Application.identifier);
		Utils.Log("Public: " + Utils.GetPublicPath());
		Utils.Log("persistentDataPath: " + Application.persistentDataPath);
		Utils.Log("dataPath: " + Application.dataPath);
    }

	/// <summary>
	/// Runs as a coroutine. When the stored DATABASE_VERSION is below 2 (a missing key reads as 0),
	/// it deletes the old settings database and user directory, then waits frame by frame until
	/// both are gone. It then records version 2 and invokes the callback. If version 2 is already
	/// stored, the callback runs at once. A null callback is allowed on both paths.
	/// </summary>
	IEnumerator CheckDBVersion(System.Action callback)
    {
		int dbVersion = PlayerPrefs.GetInt("DATABASE_VERSION", 0);

		if (dbVersion < 2)
        {
			ScribeLocalDBHandler localDBHandler = new ScribeLocalDBHandler();
			ScribeUserDBHandler userDBHandler = new ScribeUserDBHandler();

            //Delete all the old user and settings db
            userDBHandler.DeleteSettingsDB();
            localDBHandler.DeleteUserDirectory();

            float elapsedTime = 0;
            bool hasTimedOut = false;

            // Deletion is polled once per frame, so the loop ends as soon as both the user data
            // path and the settings data are gone.
            while (localDBHandler.HasUserDataPath() || userDBHandler.HasSettingsDataExist())
            {
                // Elapsed time is summed from frame deltas; at 60 frames per second, the 10-second
                // limit is reached after about 600 frames.
                elapsedTime += Time.deltaTime;

                //10s timeout
                if (elapsedTime >= 10)
                {
                    hasTimedOut = true;
                    break;
                }

                yield return null;
            }

            if (hasTimedOut)
            {
                // On timeout the version is not updated and the callback is not invoked, so the
                // migration is attempted again on the next launch.
                Application.Quit();
            }
            else
            {
                // The new version is stored only after both deletions are confirmed.
                PlayerPrefs.SetInt("DATABASE_VERSION", 2);
                if (callback != null)
                {
                    callback();
                }
            }

        }
        else
        {
            if (callback != null)
            {
                callback();
            }
        }
    }

	/// <summary>
	/// Reads optional developer switches from DevSettings.txt in persistentDataPath; this is
	/// skipped on WebGL and when the file is missing. The first token of each line is compared with
	/// three keys, each of which sets one MainSystem flag. Unknown keys are ignored.
	/// </summary>
	void LoadDevSettings()
    {
		if (Application.platform == RuntimePlatform.WebGLPlayer)
        {
			return;
        }
		string devSettingsFilePath = Application.persistentDataPath + "/DevSettings.txt";
		if (!File.Exists(devSettingsFilePath))
        {
			return;
        }
		using (StreamReader sr = new StreamReader(devSettingsFilePath))
		{
			string line;
			while ((line = sr.ReadLine()) != null)
			{
				// The read position is reset for each line, so the key is always taken from the
				// start of that line.
				int i = 0;
				string key = Utils.ReadString(line, ref i);
				if (key == "ReloadPreviousScene")
				{
					MainSystem.isOpenInitialScenePopup = false;
				}
				else if(key == "NoStartupLogin")
                {
					MainSystem.isStartupLogin = false;
                }
				else if(key == "HasOpenLocal")
                {
					MainSystem.hasOpenLocal = true;
                }

			}
		}
	}

	void InitializeFootstepsMarker()
	{
		// The marker is created from the MarkerWidget2 resource only when none is assigned; it is
		// parented under Widgets with an identity local transform and left hidden.
		if (markerWidget == null)
		{
			// Instantiate footsteps prefab and add to Widgets
			markerWidget = Instantiate(Resources.Load<GameObject>("MarkerWidget2"));
			Transform trans = markerWidget.transform;
			trans.SetParent(Utils.FindObjectOfType<Transform>("Widgets"));
			trans.localScale = Vector3.one;
			trans.localPosition = Vector3.zero;
			trans.localEulerAngles = Vector3.zero;
			markerWidget.SetActive(false);
		}

		//Get the selection color and background
		Transform markerTransform = markerWidget.transform;
		markerTransform.Find("Footsteps").GetComponent<Renderer>().material.BindMaterialColorSelectionIconNormal();
		markerTransform.Find("Disc").GetComponent<Renderer>().material.BindMaterialSelectionBackgroundNormal();
	}

	void InitDimensionPanel()
	{
		// Destroy is deferred to the end of the frame, so the old children still exist until then.
		foreach (Transform child in dimensionsPanel.transform)
		{
			if (child != null)
			{
				Destroy(child.gameObject);
			}
		}
		//Restrict dimension panel draw area
		RectTransform dimensionsRect = dimensionsPanel.GetComponent<RectTransform>();
		// With zero offsets, the panel's rect exactly fills the area defined by its anchors.
		dimensionsRect.offsetMin = Vector2.zero;
		dimensionsRect.offsetMax = Vector2.zero;
	}

	void InitializeLineTexture()
	{
		Texture2D middleTexture = Resources.Load("Dimensions/DimensionMiddleLine_Glow") as Texture2D;
		Texture2D startTexture = Resources.Load("Dimensions/DimensionStartLine_Glow") as Texture2D;
		Texture2D endTexture = Resources.Load("Dimensions/DimensionEndLine") as Texture2D;
		// The Bars end cap is registered only if all three textures load; otherwise no cap is
		// defined under that name.
		if (middleTexture != null && startTexture != null && endTexture != null)
		{
			VectorLine.SetEndCap("Bars", EndCap.Mirror, -1f, middleTexture, startTexture, endTexture); 
		}
	}
	void InitializeArrowLineTexture()
	{
		Texture2D middleTexture = Resources.Load("Dimensions/arrowMiddleLine2") as Texture2D;
		Texture2D startTexture = Resources.Load("Dimensions/arrowStart") as Texture2D;
		// The same arrow texture is used for both ends; SimpleArrow gets a cap only at its front.
		Texture2D endTexture = Resources.Load("Dimensions/arrowStart") as Texture2D;
		if (middleTexture != null && startTexture != null && endTexture != null)
		{
			VectorLine.SetEndCap("Arrows", EndCap.Mirror, -1f, middleTexture, startTexture, endTexture);
			VectorLine.SetEndCap("SimpleArrow", EndCap.Front, -1f, middleTexture, startTexture);
		}
	}

	/// <summary>
	/// Reloads the settings and pushes the camera angle, wall thicknesses, aspect ratio and other
	/// changes into the scene, then marks the settings as applied.
	/// </summary>
	public void ApplyUserSettings()
    {
		settings.Initialize();
		//reference user settings to camera controller
		GetUserSettingReference();
		cam.fieldOfView = settings.cameraViewAngle.FloatValue;
		cameraStartAngle = transform.eulerAngles.y;
		outerWallThickness = settings.outerWallThickness.GetBaseUnitValue();
		innerWallThickness = settings.innerWallThickness.GetBaseUnitValue();
		settings.ApplyAspectRatio();
		settings.ApplySettingsChanges();
		settings.isApplied = true;
	}

	void WallToggleView_OnChangeView(int viewId)
	{
		// View ids 0, 1 and 2 select the AllUp, AllDown and FrontDown render methods; any other id
		// leaves the render method unchanged.
		switch (viewId)
		{
			case 2:
				Wall.SetRenderMethod(Wall.RenderMethod.FrontDown);
				break;
			case 1:
				Wall.SetRenderMethod(Wall.RenderMethod.AllDown);
				break;
			case 0:
				Wall.SetRenderMethod(Wall.RenderMethod.AllUp);
				break;
		}
	}

	void SetupMoveArrowListener()
    {
        // Registers this controller as the receiver of move-arrow presses; the exception thrown
        // when no controller exists stops the caller.
        if (_bottomUIController)
        {
			_bottomUIController.ListenToMovePress(this);
        }
        else
        {
			throw new Exception("BottomUIController is not existing, unable to use the arrow button");
        }
    }

    public void LoadSettingScene()
	{
		// Toggles the settings panel between open and closed.
		if (settings.isOpen)
		{
			settings.Close();
		}
		else
		{
			settings.Open();
		}
	}

	void GetUserSettingReference()
    {
		settings.ApplyDataOnVariables();
		settings.ApplyEnvironmentSetting();
		settings.ApplyAdvanceSettings();
	}

	// For debugging openings

	public static void TestOpenings(string title)
	{
		// Only window and door back-references are checked; arch, sill and apron parts are not
		// inspected, and nothing is changed apart from the log line.
		bool ok = true;

		foreach (Transform storeyTransform in self.building.transform)
		{
			foreach (Transform child in storeyTransform)
			{
				Wall wall = child.GetComponent<Wall>();

				if (wall != null) {
					for (int i = 0; i < wall.openings.Count; i++) {
						Opening ox = wall.openings[i];
						if (ox.window != null) {
							if (ox.window.opening != ox) {
								ok = false;							
							}
						}
						if (ox.door != null) {
							if (ox.door.opening != ox) {
								ok = false;
							}
						}
					}
				}

			}
		}

		if (!ok) {
			Utils.Log(title + ": Opening references BAD");
		} else {
			Utils.Log(title + ": Opening references ok");
		}
	}

	void OnReceiveUserInfo(string data)
	{
		Utils.Log("OnReceiveUserInfo: " + data);
	}

	void OnApplicationQuit()
    {
		//Write userData before quitting the application

		if (!FullScreenModeButtons.quitConfirmation)
        {
			// When the user has not confirmed, quitting is cancelled, and the scene is neither
			// saved nor disconnected.
			Application.CancelQuit();
        }
		else
        {
            if (PhotonNetwork.connected)
            {
                PhotonNetwork.Disconnect();
            }

			// The scene is saved to the default file that Start reloads on the next launch.
			SaveScene(GetDefaultSceneFile());
        }

		// One of the two checks always passes, so user data is written on every call, even when
		// the quit was cancelled.
		if (MainSystem.isStartupLogin)
        {
			MainSystem.userDataPrefs.SaveUserDataJSON();
		}
		if (!MainSystem.isStartupLogin)
		{
			MainSystem.userDataPrefs.SaveUserDataJSON();
		}
	}

    public void DeleteBuilding(bool aboutToReadScene, bool resetAddress = true)
	{
        // The new-scene flag is the inverse of aboutToReadScene, so clearing the building before a
        // load does not mark the scene as new.
        newSceneController.SetIsNewScene(!aboutToReadScene);
        SceneTrackers.OnSceneDeleted();
        CancelObjectDownloads();
		DeselectWithoutEvent();
        // Selection is cleared in the current state, the sketch structure and the preview
        // structure before their objects are destroyed.
        sketch.structure.ClearSelectedObjects();
		preview.structure.ClearSelectedObjects(); //make sure the preview is also sure for selected items
		RecordedJointNodes.Clear();
		//Remove all the holes first
		RemoveAllHoles();
		// Clear instance id map
		ObjectIdMap.RemoveAllInstances();
		// Scene name, file and export flag are reset, and the address is reset only when
		// resetAddress is true.
		sceneFileName = "";
        sceneName = "";
        exportFile = false;
		if (resetAddress)
			MainSystem.addressProperty.ResetProperty();
		BuildingRegion.DeleteAll();

		// For safety in case someone in a multiplayer session don't 
		// receive the NewScene event
		WallVec.wallSidesHaveBeenSet = true;

        // Destroy all storeys in the list && the building manager
        // Note that Destroy() doesn't happen instantly so we can't
        // Destroy Storeys directly individually.
        
		Transform bld = building.transform;
		// DestroyImmediate removes a child at once, so children are taken from the last index
		// downward to keep each index valid.
		for (int i = bld.childCount - 1; i >= 0; i--) {
			DestroyImmediate(bld.GetChild(i).gameObject);
		}


		WallJoint.DeleteAllJoints();

		// These references would otherwise point at objects that were just destroyed.
		currentStorey = null;
		currentWall = null;
		prevDraggedOpening = null;
		createdNewItem = false;
        previousRoom = null;
        currentRoom = null;

        // Empty storey list (when not already empty)
        Storey.ClearList();

		// Network ids and the id map are reset together with the scene, using the aboutToReadScene
		// flag.
		Multiplayer.ResetNextNetId(aboutToReadScene);
		Multiplayer.ClearIdMap();

		// When a new scene has been created, undo record must be deleted
		UndoAction.DeleteAll();

		// Preserve CameraInspector wall thickness defaults.

		settings.SetOuterWallThickness(outerWallThickness);
		// Both wall thicknesses are written back into the settings so that clearing the building
		// keeps the values last taken from the settings.
		settings.SetInnerWallThickness(innerWallThickness);

		MainSystem.OnChangeScene();
		if (minimap != null) {
			minimap.InformChangeScene();
		}

		// Unused assets are released only after all storeys and joints have been destroyed.
		Utils.UnloadUnusedAssets();
		dampnessHandler.DeleteAll();
	}

    public void StartNewScene(bool sendEvent = true)
	{
        LoadingUtility.Hide();
        SceneModified.Clear();
		SceneModified.ClearAutoSave();

		// DeleteBuilding(false) sets the same flag to true again, because it passes the inverse of
		// its argument.
		newSceneController.SetIsNewScene(true);
		DeleteBuilding(false);
		Toolbar.self.Init();
		Toolbar.self.CollapseToolbarPersistent();

		// Create a new storey
		currentStorey = Storey.newStorey;

        // The new scene is not tagged as an autosave, and its logo, watermark and north-point
        // references start with default transforms.
        TagAsAutoSave(false);
        InitImageReferences();

        DisplaySceneName(NewSceneController.NEW_SCENE_NAME);
		SetAreaActive(false);
		SetPreviewActive(false);
		// The scene opens in sketch mode, with the area and preview views switched off.
		SetSketchActive(true, true);
		OnSketchMode();
		minimap.DoOnSceneLoad(currentStorey.transform);
		loadSceneController.DestroyInitialBG();
        Toolbar.levelMenu.PopulateLevelsMenu();

        // Clear undo - this must be done after buttons have been reset due to toggling
        // when buttons are reset, the minimap trigger a DrawXXXlegend() method
        //which will delete the dummy material in undo list, then cause the game
        //crashed when trying to undo the dummy material.
        UndoAction.DeleteAll();

		// The hint is shown one second later, so that it is not hidden while the loading panel is
		// still visible.
		const float waitTimeAfterLoadingWindow = 1.0f;
		if (sendEvent)
		{
			// The event carries the undo state id reached after the undo list was cleared.
			Multiplayer.SendEvent(Multiplayer.Event.NewScene, UndoAction.stateId);
		}

		//at this step, loading loading is shown,
		//so we need to wait some time until closing the loading panel in order to view the notification
		Utils.CallMethodAfterDelay(this, delegate { NotificationController.ShowWithInfoIcon("Tap and hold then drag to draw a wall."); }, waitTimeAfterLoadingWindow);


		// Dampness markers are hidden and removed, and logo and watermark data are reloaded for
		// the empty scene.
		dampnessHandler.Show(false);
		dampnessHandler.DeleteAll();
		RoomLabelSetting.ReloadLogosAndWaterMarksJSON();
    }

    void InitImageReferences()
    {
		// Creates five entries with default transforms; the three logos and the watermark also
		// start hidden, and the north point has no visibility flag here.
		imageReference = new Dictionary<string, TransformMeta>();
		imageReference.Add(ImageReference.FIRST_LOGO_STRING, new TransformMeta());
		imageReference.Add(ImageReference.SECOND_LOGO_STRING, new TransformMeta());
		imageReference.Add(ImageReference.THIRD_LOGO_STRING, new TransformMeta());
        imageReference.Add(ImageReference.WATERMARK_STRING, new TransformMeta());
        imageReference.Add(ImageReference.NORTH_POINT_STRING, new TransformMeta());
        showFirstLogo = false;
        showSecondLogo = false;
        showThirdLogo = false;
		showWatermark = false;
	}

	public void SetImageReferenceValue(string key, Vector2 ratioPosition, float angle, float scale, bool copyFromData = false)
    {
		// A key that is not in the dictionary makes the indexer throw KeyNotFoundException.
		TransformMeta tdata = imageReference[key];
        tdata.ratioPosition = ratioPosition;
        tdata.angle = angle;
        tdata.scale = scale;
	}

	public void CopyPasteImageReferenceValue(string key, Dictionary<string, TransformMeta> copy, Dictionary<string, TransformMeta> paste)
	{
		// Both dictionaries must contain the key; position, angle and scale are copied from the
		// source entry to the target entry.
		TransformMeta tdataCopy = copy[key];
		TransformMeta tdataPaste = paste[key];
		tdataPaste.ratioPosition = tdataCopy.ratioPosition;
		tdataPaste.angle = tdataCopy.angle;
		tdataPaste.scale = tdataCopy.scale;
	}

	public void UpdateImageReferences()
    {
		// This does nothing unless the active structure is a PreviewStructure; references that are
		// currently moving are skipped.
		var previewStructure = w2dStructure as PreviewStructure;
		if (previewStructure == null)
        {
			return;
        }
		foreach (ImageReference ir in previewStructure.imgReference.Values)
		{
			if (!ir.isMoving)
			{
				ir.UpdateTransform();
			}
		}
	}

	public void CreateAllWindowsAndDoors()
	{
		// Storeys are walked from the highest downward, and walls through their nextWall links.
		// currentStorey is switched to each storey in turn and restored at the end.
		Storey saveStorey = currentStorey;
		for (Storey storey = Storey.highest; storey != null; storey = storey.nextBelow) {
			currentStorey = storey;
			for (Wall wall = storey.firstWall; wall != null; wall = wall.nextWall) {
				wall.CreateWindowsAndEmptyOpenings();
				wall.CreateDoors();
			}
		}
		currentStorey = saveStorey;
	}

	public void FixCeilingObjectHeights()
	{
		Storey saveStorey = currentStorey;
		for (Storey storey = Storey.highest; storey != null; storey = storey.nextBelow) {
			currentStorey = storey;
			foreach (Transform child in storey.transform) {
				// Only children tagged Swapped are moved; their height comes from
				// GetObjectOnCeilingHeight, and x and z are left unchanged.
				if (child.gameObject.CompareTag("Swapped")) {
					Vector3 position = child.localPosition;
					position.y = GetObjectOnCeilingHeight(child.gameObject);
					child.localPosition = position;
				}
			}
		}
		currentStorey = saveStorey;
	}

	public static string GetScenesFolder()
	{
		string folder = Application.persistentDataPath + "/Scenes";
		// The folder is created on first use, so callers can write into it straight away.
		if (!Directory.Exists(folder)) {
			Directory.CreateDirectory(folder);
		}
		return folder;
	}

	public string GetBackUpFolder()
	{
		string folder = GetScenesFolder() + "/Backup";
		if (!Directory.Exists(folder)) {
			Directory.CreateDirectory(folder);
		}
		return folder;
	}


    public string GetPlansFolder()
    {

        // Unlike the Scenes and Backup folders, the Photos folder is not created here.
        return GetScenesFolder() + "/Photos";
    }
	/// <summary>
	/// With an empty sceneName, the result is the Photos folder path with a trailing slash.
	/// </summary>
	public string GetPhotoFolder() { return GetScenesFolder() + "/Photos/" + sceneName; }

	public static string GetDefaultSceneFile()
	{
		return Application.persistentDataPath + "/Default" + sceneExt;
	}

	public string GetSceneFile(string name = null) {
		// A null name falls back to the current sceneName.
		if (name == null)
			name = sceneName;
		string fileName = name.EscapeFileName();
		string res = GetScenesFolder() + "/" + fileName;
		// The extension is taken from the unescaped name. For example, "House" becomes
		// Scenes/House plus sceneExt, while a name that already ends in sceneExt or oldSceneExt is
		// kept as it is.
		string ext = Path.GetExtension(name);
		if (!Utils.StrSame(ext, sceneExt) && !Utils.StrSame(ext, oldSceneExt))
			res += sceneExt;
		return res;
	}

	public void ioLog(string str)
	{
		// Normal I/O messages are logged only when ioLoggingEnabled is true, whereas ioLogError
		// logs every time.
		if (ioLoggingEnabled)
			Utils.Log(str);
	}

	public void ioLogError(string str)
    {
		Utils.Log(str);
    }
    public void LoadMaterial(FileStreamer io, Material material, GameObject obj = null, int index = 0)
	{
		// Values are read in writer order: color, main texture, then (from version 14) bump
		// texture and bump scale, then (from version 5) offset and scale, then metallic and
		// smoothness. For a version 10 file, the bump values keep their defaults (null and 1.0),
		// while offset and scale are read from the file.
		MaterialReference matRef = GetMaterialReference(obj);
		Color color = io.LoadColor();
		string mainTexture = io.LoadString();
		string bumpTexture = null;
		float bumpScale = 1.0f;
		if (io.version >= 14) {
			bumpTexture = io.LoadString();
			bumpScale = (float)io.Deserialize();
		}
		Vector2 offset = Vector2.zero;
		Vector2 scale = Vector2.one;
		if (io.version >= 5) {
			offset = io.LoadVector2();
			scale = io.LoadVector2();
		}
		float metallic = (float)io.Deserialize();
		float smoothness = (float)io.Deserialize();

		// If matCtrl not null it has precedence and the material instance is not changed
		if (matRef != null) {
			MaterialVariant variant = BasicMaterial.FindBestMatch(color, mainTexture, bumpTexture, metallic, smoothness);
			matRef.Set(variant, null);
			// Slot 0 is applied through ApplyMaterialReference, and any other slot is applied
			// through the reference at that index.
			if (index == 0) {
				ApplyMaterialReference(obj, matRef);
			} else {
				matRef.ApplyMaterial(obj, index);
			}
		} else if (material != null) {
			material.color = color;
			// Textures are loaded by name from Resources/Textures; an empty name clears the slot.
			if (string.IsNullOrEmpty(mainTexture)) {
				material.mainTexture = null;
			} else {
				Texture tex = (Texture)Resources.Load("Textures/" + mainTexture);
				material.mainTexture = tex;
			}
			if (string.IsNullOrEmpty(bumpTexture)) {
				material.SetTexture("_BumpMap", null);
			} else {
				Texture tex = (Texture)Resources.Load("Textures/" + bumpTexture);
				material.SetTexture("_BumpMap", tex);
				// The normal-map keyword is enabled only when a bump texture is set.
				material.EnableKeyword("_NORMALMAP");
			}
			material.SetFloat("_BumpScale", bumpScale);
			material.mainTextureOffset = offset;
			material.mainTextureScale = scale;
			material.SetFloat("_Metallic", metallic);
			material.SetFloat("_Glossiness", smoothness);
		}
	}

	public MaterialVariant LoadMaterialVariant(FileStreamer io)
	{
		// The material name is always read, and from version 44 a color follows it. That color is
		// read even when the name matches no material, so the stream stays aligned. Older files
		// take the material's first variant.
		string materialName = io.LoadString();
		BasicMaterial material = BasicMaterial.Find(materialName);
		MaterialVariant variant = null;
		if (io.version >= 44) {
			Color color = io.LoadColor();
			if (material != null) {
				variant = material.Find(color);
			}
		} else {
			if (material != null) {
				variant = material.GetFirstVariant();
			}
		}
		return variant;
	}


	public Material LoadMaterialRef(FileStreamer io)
    {
		// Returns null when no variant was found.
		MaterialVariant variant = LoadMaterialVariant(io);
		if (variant == null) {
			return null;
		} else {
			return variant.material;
		}
	}

	public void LoadSkirting(FileStreamer io, Skirting skirting)
	{
		string skirtingProfile = io.LoadString();
		// The height is stored only after a non-empty profile, so an empty profile keeps the
		// default height of 1.0. A null skirting still consumes the values.
		float skirtingHeight = 1.0f;
		if (!string.IsNullOrEmpty(skirtingProfile)) {
			skirtingHeight = (float)io.Deserialize();
		}
		if (skirting != null) {
			skirting.SetProfile(skirtingProfile, skirtingHeight);
		}
	}

	// ***** Old scene format (.mdl), read by FinishLoadingMDL *****
	// Stage 1, one object of a storey: its kind (the undo label), its name, then its data:
	//   "Wall": start, end, thickness, height
	//   "Door", "Window", "Opening": the name of its wall in the storey, startDist, endDist, bottom, top;
	//     a door then its type, panels on each side, swingLeft, hingeAtStart
	//   "Object": catalogue url, local position, rotation, size
	// Each list (storeys, a storey's objects, the objects of stages 2 and 3) ends with an empty string.
// Stage 2, per object: the paths of the objects it is connected to, up to an empty one (an object stands on the first)
	// Stage 3, per object: the number of materials, then each material (LoadMaterial)

	public void LoadMdlObject(FileStreamer io, string undoLabel, Storey storey, List<GameObject> allChildren)
	{
		// Every kind begins with the object's name, followed by its kind-specific data.
		string name = io.LoadString();
		GameObject obj = null;
		switch (undoLabel) {
		case "Wall": {
				Vector3 start = io.LoadVector3();
				Vector3 end = io.LoadVector3();
				float thickness = io.LoadFloat();
				float height = io.LoadFloat();
				// joined as they are made: CreateJointStructure can't set the sides of walls that have no joints yet
				WallVec.wallSidesHaveBeenSet = true;
				// If wall creation returns null, no object is named or added to the list.
				Wall wall = Wall.CreateWall(start, end, thickness, height, storey, Wall.Option_SnapBoth, 0.01f, -1);
				if (wall != null)
					obj = wall.gameObject;
				break;
			}
		case "Door":
		case "Window":
		case "Opening": {
				string wallName = io.LoadString();
				float startDist = io.LoadFloat();
				float endDist = io.LoadFloat();
				float bottom = io.LoadFloat();
				float top = io.LoadFloat();
				// These defaults (a single door with one panel on one side) apply to windows and
				// plain openings, which store no door data.
				Door.Type doorType = Door.Type.Single;
				int numPanels1 = 1, numPanels2 = 0;
				bool swingLeft = false, hingeAtStart = true;
				if (undoLabel == "Door") {
					doorType = (Door.Type)(int)io.Deserialize();
					numPanels1 = (int)io.Deserialize();
					numPanels2 = (int)io.Deserialize();
					swingLeft = (bool)io.Deserialize();
					hingeAtStart = (bool)io.Deserialize();
				}
				Wall wall = null;
				// The host wall is found by the first wall in the storey whose name matches.
				for (Wall w = storey.firstWall; w != null && wall == null; w = w.nextWall) {
					if (w.name == wallName)
						wall = w;
				}
				// The values of this object have already been read, so returning here keeps the
				// stream aligned; the opening is simply not created or listed.
				if (wall == null) {
					ioLogError("LoadMdlObject: no wall " + wallName + " for " + undoLabel + " " + name);
					return;
				}
				// The prefab is chosen from ReadIFC by kind: the door root for doors, the window
				// for windows, and the empty opening for anything else.
				GameObject prefab = undoLabel == "Door" ? ReadIFC.self.doorRootPrefab :
					undoLabel == "Window" ? ReadIFC.self.windowPrefab : ReadIFC.self.emptyOpeningPrefab;
				obj = Multiplayer.Instantiate(prefab, name, wall.transform);
				// A prefab without an EmptyOpening component gets one, so every kind can be
				// attached to the opening.
				EmptyOpening anyOpening = obj.GetComponent<EmptyOpening>();
				if (anyOpening == null)
					anyOpening = obj.AddComponent<EmptyOpening>();
				// The opening spans startDist to endDist along the wall and bottom to top in
				// height.
				Opening opening = new Opening(wall);
				opening.startDist = startDist;
				opening.endDist = endDist;
				opening.bottom = bottom;
				opening.top = top;
				opening.AttachOpening(anyOpening, false);
				Door door = anyOpening as Door;
				// Door settings are applied only when the attached component is a Door.
				if (door != null) {
					door.swingLeft = swingLeft;
					door.hingeAtStart = hingeAtStart;
					door.SetType(doorType, numPanels1, numPanels2);
				}
				break;
			}
		case "Object": {
				string url = io.LoadString();
				Vector3 localPos = io.LoadVector3();
				Quaternion localRot = io.LoadQuaternion();
				Vector3 size = io.LoadVector3();
				// A failed import returns after the position, rotation and size have already been
				// read, so the stream stays aligned.
				obj = StartImportingObject(url, name, null, storey.transform, false);
				if (obj == null) {
					ioLogError("LoadMdlObject: no catalogue object " + url);
					return;
				}
				obj.transform.localPosition = localPos;
				obj.transform.localRotation = localRot;
				ObjectInfo info = obj.GetComponent<ObjectInfo>();
				// The size is applied only to objects that carry an ObjectInfo component.
				if (info != null)
					info.SetSize(size, false);
				break;
			}
		default:
			// the values of an unknown kind can't be skipped
			throw new System.Runtime.Serialization.SerializationException("LoadMdlObject: unknown object kind " + undoLabel);
		}
		// The name read from the file is set again, and the object is added to allChildren for the
		// later connection and material stages.
		if (obj != null) {
			obj.name = name;
			allChildren.Add(obj);
		}
	}

	// Old object paths: "Building/..." from the scene root, and backslash separators
	public static string FixOldObjectPath(string path)
	{
		// A null path passes through unchanged. For example, "Building\Storey1\Wall2" becomes
		// "Storey1/Wall2".
		if (path == null)
			return null;
		path = path.Replace('\\', '/');
		if (path.StartsWith("Building/"))
			path = path.Substring("Building/".Length);
		return path;
	}

	public void LoadObjectConnections(FileStreamer io, GameObject obj)
	{
		GameObject first = null;
		bool isFirst = true;
		GameObject other;
		// Paths are read until LoadGameObject returns false, and each one is rewritten to the
		// current path form before lookup. Only the first resolved object is kept.
		while (io.LoadGameObject(out other, "Connections of " + (obj != null ? obj.name : "a missing object"), null, FixOldObjectPath)) {
			if (isFirst)
				first = other;
			isFirst = false;
		}
		// walls are joined again from their end points (WallJoint.CreateJointStructure); an object stands on the first
		ObjectInfo info = obj != null ? obj.GetComponent<ObjectInfo>() : null;
		// Nothing is put down when the object is missing, has no ObjectInfo, or no first
		// connection was read.
		if (info != null && first != null)
			info.PutDown(first, true, true, true);
	}

	public void LoadObjectMaterials(FileStreamer io, GameObject obj, List<string> errors)
	{
		// Each stored material is read even if the object or its renderer is missing, because
		// LoadMaterial consumes the values in every case.
		int numMaterials = (int)io.Deserialize();
		Renderer rend = obj != null ? obj.GetComponent<Renderer>() : null;
		Material[] materials = rend != null ? rend.materials : null;
		for (int i = 0; i < numMaterials; i++) {
			// Slots beyond the renderer's material count get a null material. For example, with 2
			// renderer materials and 3 stored, the third is read with material null at index 2.
			Material material = materials != null && i < materials.Length ? materials[i] : null;
			LoadMaterial(io, material, obj, i);
		}
		// In the example above, the error reads "has 2 materials, file 3"; fewer stored materials
		// than slots is not reported.
		if (obj != null && materials != null && numMaterials > materials.Length)
			errors.Add("Load materials: " + obj.name + " has " + materials.Length + " materials, file " + numMaterials);
	}


}
