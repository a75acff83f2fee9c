using System.Collections;
using UnityEngine;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System;
using System.IO;
using System.Linq;
using UnityEngine.UI;
using static Wall;

public partial class CameraController : MonoBehaviour, IMoveArrowPressed
{
    // This is the single point where we finish an initial load, or when we load a scene
    // after startup, or when we start a new scene. 
    // Send stats: empty
    // Receive stats: empty
    public void PostSceneLoad(ApexFormat io = null, bool computeArcHeights = true)
    {
        // This function is called when new rooms/ windows are added, or changes to walls may cause
        // changes in geometry.
        CreateEmptyOpenings();
        
        // Joints are only built here when a loader has not already set the wall sides.
        if (!WallVec.wallSidesHaveBeenSet)
        {
            WallJoint.CreateJointStructure();
        }
        if (computeArcHeights)
        {
            Wall wall = null;
            while ((wall = Wall.ForEachWall(wall)) != null) 
            {
                // Every wall's first WallVec switches to arc-height curves. Only curved walls then
                // recompute their curve.
                wall.wallVecs[0].curveMethod = DefineCurveUsing.ArcHeight;
                if (wall.wallVecs[0].IsCurved())
                    wall.NeedUpdateCurveFromWallVec();
            }
        }
        Deselect();
        UpdateAerialOrWalkthroughMode();
        if (currentStorey != null)
            minimap.DoOnSceneLoad(currentStorey.transform);
        settings.ApplyAutoLeveling();
        settings.ApplyAutoLevelUIStates();
        settings.ApplyEnvironmentSetting();
        settings.ApplySkybox();
        DisplaySceneName(sceneName, 20);
        WindowsHelper windowsHelper = WindowsHelper.self;
        if (windowsHelper != null)
            windowsHelper.SetWindowTitle("3D Walkthrough - " + sceneName);

        // The camera zoom and storey offset are reset, so a new scene does not inherit the
        // previous one's view.
        mouseWheelCameraDistance = 0.0f;
        mouseWheelCameraDistanceOffset = 0.0f;
        cameraStoreyPosition = new Vector3(0, 0, 0);

        UpdateAllHoles();
        WallJoint.OptimiseAllPositions();

        // Without an io (the IFC and MDL loaders pass none) or for files before version 7, old
        // locks are converted.
        if (io == null || io.version < 7)
        {
            WallVec.FixOldLocks();
        }

        WallVec.ClearLockTests();
        toolbar.Init(true);
        CloseAllMenus();

        // Instead of updating the geometry of openings/wallplugs manually, we'll just use
        // the datafile dependency manager to do the work for us.
        Wall.AllNeedCutGeometry();

        bottomUIController.SetInteractable(true);

        // Cleared after all the updates above, so loading itself does not mark the scene as
        // modified.
        SceneModified.Clear();

        Toolbar.levelMenu.OnLevelUpdate();
        Toolbar.roomMenu.OnRoomUpdate(currentRoom);
        Toolbar.modeMenu.OnModeUpdate(modeStatus);
        // Mode panels are restored one frame later. In each branch the active mode is switched
        // last, so its state is the one left applied.
        Utils.CallMethodNextFrame(() =>
        {
            if (sketchMode)
            {
                SetPreviewActive(previewMode, true, false);
                SetAreaActive(areaMode, true, false);
                SetSketchActive(sketchMode, true, false);
            }
            else if (areaMode)
            {
                SetPreviewActive(previewMode, true, false);
                SetSketchActive(sketchMode, true, false);
                SetAreaActive(areaMode, true, false);
            }
            else if (previewMode)
            {
                SetSketchActive(sketchMode, true, false);
                SetAreaActive(areaMode, true, false);
                SetPreviewActive(previewMode, true, false);
            }            
            Apply2DAA(is2DMode);
            Toolbar.levelMenu.updateTruncation = true;
            Toolbar.levelMenu.UpdateTruncation();
            Toolbar.UpdateLevelMenuButtonSize();

            bool prev2DMode = is2DMode; // Check if one of the modes is open
            dampnessHandler.HideAllDampnessPerStorey();
            dampnessHandler.EnableDampnessIconsInStorey(currentStorey, true);
            dampnessHandler.Show(!prev2DMode);
            dampnessHandler.EstablishDampnessHandlers();

            // In a command-line run, the export or JSON status is written after half a second. The
            // application then quits.
            if(commandLineHandler.hasCommanLineParameter)
            {
                GC.Collect();
                Utils.CallMethodAfterDelay(this, () =>
                {
                    if (exportFile)
                    {
                        ExportAreaCalculationPreview(true, true, false);
                    }
                    else
                    {
                        JSONExporter.ExportJSONStatus(false);
                        // Quit waits one more frame after the JSON export.
                        Utils.CallMethodNextFrame(() =>
                        {
                            Application.Quit();
                        });
                    }                        
                }, 0.5f);
            }
        });

        if (is2DMode)
        {
            bottomUIController.Show(false);
            Toolbar.roomMenu.Enable(false);
        }

        // Network ids restart for the new scene.
        Multiplayer.ResetNextNetId();

        // Undo/redo no longer works once we have started a new sketch
        if (!UndoAction.IsStackEmpty())
        {
            // Any actions left on the undo stack are logged, then dropped, since they belong to
            // the previous scene.
            UndoAction.LogAll("PostSceneLoad: undo stack should be empty");
            UndoAction.DeleteAll();
        }
        Walkthrough2D.RoomLabelSetting.ReloadLogosAndWaterMarksJSON();
    }

    public void OnAddFloorRefresh()
    {
        toolbar.Init(true);
        CloseAllMenus();
        Wall.AllNeedCutGeometry();
        bottomUIController.SetInteractable(true);
        Toolbar.levelMenu.OnLevelUpdate();
        Toolbar.modeMenu.OnModeUpdate(modeStatus);
        minimap.DoOnSceneLoad(currentStorey.transform);
    }

    public IEnumerator FinishLoadingIFC(ApexFormat io)
    {
        if (io == null)
            yield break;

        ReadIFC ifc = building.GetComponent<ReadIFC>();

        // Load the appropriate XML file here 
        string xmlUrl = Utils.ChangeExtension(io.url, ".xml");
        // The IFC reader also takes the .xml file of the same name, loaded first.
        ApexFormat ioXML = new ApexFormat(Vector3.zero);
        yield return ioXML.Load(xmlUrl);
        WallVec.blockAutoWallThicknessForOneFrame = true;
        bool success;
        try
        {
            success = ifc.Read(io.stream, io.url, false, ioXML.stream);
            ioXML.Close();
        }
        catch (Exception e)
        {
            Utils.LogError("Failed to load: " + e);
            success = false;
        }

        // We should use the sceneFileName and sceneName variables used by 
        // the rest of the program
        // WE MUST DO THIS BEFORE CALLING PostSceneLoad since otherwise the toolbar will display this patientMRN.xml
        // instead of patientMRN.ifc

        // If we loaded the file, update the string table.
        if (success)
        {
            sceneFileName = io.url;
            sceneName = Path.GetFileNameWithoutExtension(sceneFileName);
            ArchRoom firstRoom = ForEachRoom(null, false);
            if (firstRoom != null)
                RoomButtonCB(firstRoom);
        }
        else
        {
            Utils.Log("Error loading IFC: " + io.url);
            // When the read fails, this returns without running PostSceneLoad.
            yield break;
        }
        PostSceneLoad();
    }

    // Send stats:
    // Receive stats: empty - except markers.
    public bool FinishLoadingScene(ApexFormat io, bool loadFileNameFromFile = false)
    {
        if (io == null) 
            return false;

        List<string> errors = new List<string>();
        bool success = true;
        try
        {
            io.loadFileNameFromFile = loadFileNameFromFile;
            // A failed version read skips the full read and goes to the stub check below.
            success = io.ReadVersion(); // This also quickly estimates the progress bar
            if (success)
            {
                MainSystem.shared.loadSceneController.Close();
                MainSystem.StartLoadStreaming();
                success = io.Read(ReadType.Full, errors);
                MainSystem.EndLoadStreaming();
            }
        }
        catch (Exception e)
        {
            Utils.LogError("Failed to load: " + e);
            success = false;
        }

        if (!success)
        {
            io.Close();
            // A file that fails to load as a scene may be a stub. A new sketch starts only if it
            // is not one. In both cases this method returns false.
            if (!CreateStubFile(io)) // Create stub file if it doesn't exist and there are no errors
            {
                StartNewScene(true);  // Begin a new sketch if failed to load file
            }
        }
        else if (errors.Count != 0)
        {
            // Report any errors we got - this was supposed to catch errors in loading that were non-fatal and
            // allow them to be reported to the user, maybe we should just remove it now??
            Utils.LogError("There were non-fatal errors loading " + io.url);
            for (int i = 0; i < errors.Count; i++) 
                Utils.LogError("  " + errors[i]);
        }
        return success;
    }

    void DownloadStubFile(string url)
    {
        StartCoroutine(DownloadStubFileRoutine(url));
    }

    IEnumerator DownloadStubFileRoutine(string url)
    {
        ApexFormat io = new ApexFormat(Vector3.zero);
        yield return io.Load(url);

        if ((io.stream != null) && !CreateStubFile(io))
        {
            StartNewScene(true); // Begin a new sketch if failed to load file
        }

        io.Close();
    }

    bool CreateStubFile(ApexFormat io)
    {
        bool isStub = false;
        string fullPath = io.url; //The decrypted and downloaded local path of the downloaded stub file

        StreamReader fileStream = null;
        try
        {
            fileStream = new StreamReader(fullPath);
            string streamContent = fileStream.ReadToEnd();
            // A stub is a text file starting with "STUB". Its fields are separated by '~': marker,
            // settings JSON, updated prefs and address XML. Missing fields are null. Returning
            // true tells callers the file was handled, so they don't start a new sketch.
            isStub = streamContent.StartsWith("STUB");
            if (isStub)
            {
                fileStream.Close();

                string[] updatedUserPref = streamContent.Split('~');

                string stubMarkMRN = (updatedUserPref.Length >= 1) ? updatedUserPref[0] : null;
                string userSettingsArrayToStorage = (updatedUserPref.Length >= 2) ? updatedUserPref[1] : null;
                string userUpdatedPrefs = (updatedUserPref.Length >= 3) ? updatedUserPref[2] : null;
                string stubAddressXML = (updatedUserPref.Length >= 4) ? updatedUserPref[3] : null;

                // When there is no '~' after the marker text, the whole content is one field. In
                // that case the settings are the content with "STUB" removed, so "STUB{...}" gives
                // "{...}".
                if (!string.IsNullOrEmpty(stubMarkMRN) &&
                    string.IsNullOrEmpty(userUpdatedPrefs) &&
                    string.IsNullOrEmpty(stubAddressXML) &&
                    !stubMarkMRN.Equals("STUB"))
                {
                    userSettingsArrayToStorage = streamContent.Replace("STUB", "");
                }

                // This builds a string of two double-quote characters. A settings field holding
                // just an empty quoted string counts as having no settings.
                string toCompareSettings = string.Format("{0}{1}", '"', '"');

                // Without settings, the user picks a profile first. The blank scene is only
                // created from that callback.
                if (string.IsNullOrEmpty(userSettingsArrayToStorage) ||
                    userSettingsArrayToStorage.Equals(toCompareSettings))
                {
                    if (modeStatus < 0)
                        PopupUtility.ShowBackground();
                    MainSystem.profileSelection.ShowProfileSelection(() =>
                    {
                        QueuedPopupViews.CloseAll();
                        if (!string.IsNullOrEmpty(stubAddressXML))
                        {
                            MainSystem.addressProperty.SetPropertyResponse(LoqateUtility.RetrieveResponse.ParseXML(stubAddressXML));
                        }
                        CreateBlankScene(fullPath);
                    });
                }
                else
                {
                    if (!string.IsNullOrEmpty(stubAddressXML))
                    {
                        MainSystem.addressProperty.SetPropertyResponse(LoqateUtility.RetrieveResponse.ParseXML(stubAddressXML));
                    }
                    MainSystem.userPrefs.GetDataFromJSONString(userSettingsArrayToStorage, -1);
                    CreateBlankScene(fullPath);
                }
            }
        }
        catch (Exception e)
        {
            Utils.LogError("Failed to load: " + e);
            isStub = false;
        }
        // The reader is closed here on every path, including after an exception. It may already
        // have been closed inside the try.
        if (fileStream != null)
            fileStream.Close();
        return isStub;
    }

    public void CreateBlankScene(string path)
    {
        string sketchName = Path.GetFileNameWithoutExtension(path);

        //start loading new sketch
        LoadingUtility.Hide();

        SceneModified.Clear();
        SceneModified.ClearAutoSave();

        newSceneController.SetIsNewScene(false);
        DeleteBuilding(true);
        Toolbar.self.Init(true);
        Toolbar.self.CollapseToolbarPersistent();
        currentStorey = Storey.newStorey;
        TagAsAutoSave(false);
        InitImageReferences();
        DisplaySceneName(sketchName, 20);
        SetAreaActive(false, true);
        SetPreviewActive(false, true);
        SetSketchActive(true, true);
        OnSketchMode();
        minimap.DoOnSceneLoad(currentStorey.transform);
        loadSceneController.DestroyInitialBG();
        Toolbar.levelMenu.PopulateLevelsMenu();
        UndoAction.DeleteAll();
        float delay = 1.0f;
        Utils.CallMethodAfterDelay(this, () =>
        {
            NotificationController.ShowWithInfoIcon("Tap and hold then drag to draw a wall.");
        }, delay);
        dampnessHandler.Show(false);
        dampnessHandler.DeleteAll();
        sceneName = sketchName;
        MainSystem.shared.saveSceneController.SaveBlankScene(sceneName);
    }

    // Send stats:
    // Receive stats: empty - except markers
    // We need to return success here since otherwise if the title doesn't load correctly it will break the loader
    public bool FinishLoadingMDL(ApexFormat oldIO, bool loadFileNameFromFile = false)
    {
        if (oldIO == null) 
            return false;

        FileStreamer io = new FileStreamer();
        io.StartLoad(oldIO.stream, oldIO.url);
        io.debug = ioLoggingEnabled;

        if (!io.LoadVersion()) 
            return false;

        // Due to the auto wall thickness and our new curved walls not being able to process
        // two events at the same time, we need to wait until the start of the next fixed
        // update before updating the walls, to avoid possible collisions in the calculations
        // of the CurveVecData.
        WallVec.blockAutoWallThicknessForOneFrame = true;

        List<string> errors = new List<string>();

        Storey storey;
        int levelTopDownIndex = -1;
        bool success = true;
        try
        {
            // The old building is removed before reading, because every storey and object below is
            // added on top of the current scene.
            DeleteBuilding(true, true);

            sceneFileName = io.url;
            transform.localPosition = io.LoadVector3();
            transform.localRotation = io.LoadQuaternion();
            WallVec.wallSidesHaveBeenSet = false;
            bool loadedInAerial = false;
            bool loadedInSketch = false;
            is2DPreview = true;

            // Each header field exists only from the file version shown. Reads must stay in
            // exactly this order and under these checks, or every later value is read from the
            // wrong place.
            if (io.version >= 2)
            {
                loadedInAerial = (bool)io.Deserialize();
            }

            if (io.version >= 26)
            {
                loadedInSketch = (bool)io.Deserialize();
            }

            if (io.version >= 3)
            {
                string fileName = io.LoadString();
                if (loadFileNameFromFile && fileName != null)
                    sceneFileName = fileName;
            }
            // The stored scene name must still be read to move past it. It is then replaced by the
            // file name.
            sceneName = io.LoadString();
            sceneName = Path.GetFileNameWithoutExtension(sceneFileName);
            sceneName = sceneName.UnescapeFilename();

            if (io.version >= 32)
            {
                levelTopDownIndex = (int)io.Deserialize();
            }

            if (io.version >= 45)
            {
                is2DPreview = (bool)io.Deserialize();
            }

            ioLog("Load file " + Path.GetFileNameWithoutExtension(sceneFileName) + ", Scene " + sceneName + ", version " + io.version);
            ioLog(" Stage 1: load data");

            List<GameObject> allChildren = new List<GameObject>();
            string floorName;
            // A null string ends the list of storeys. Within each storey, a null label ends its
            // objects.
            while ((floorName = io.LoadString()) != null)
            {
                ioLog(" Storey " + floorName);
                storey = Storey.AddStorey(floorName);
                // This value is still in the stream, so it must be read even though it is
                // discarded.
                io.Deserialize(); // read and discard currentStorey.UnityPosY, redundant and deprecated
                Vector3 pos = storey.transform.localPosition;
                pos.y = (float)io.Deserialize();
                storey.transform.localPosition = pos;
                if (io.version >= 39)   //Load floor 2D position
                    storey.Assign2DPosition(io.LoadVector3(), false);
                currentStorey = storey;
                currentRoom = null;

                string undoLabel;
                while ((undoLabel = io.LoadString()) != null)
                {
                    LoadMdlObject(io, undoLabel, storey, allChildren);
                }
            }

            ioLog(" Stage 2: load connections");
            GameObject connect;
            // LoadGameObject returns false at the end of the connections section. The materials
            // section follows.
            while (io.LoadGameObject(out connect, "Create connections", errors, FixOldObjectPath))
            {
                LoadObjectConnections(io, connect);
            }

            // If we didn't load the wall joints, create them on the fly to guarantee all walls are linked correctly
            if (!WallVec.wallSidesHaveBeenSet)
            {
                WallJoint.CreateJointStructure();
            }

            // Storeys are walked upward from Storey.lowest through nextAbove.
            storey = Storey.lowest; // Create the deepest nested storeys first
            while (storey != null)
            {
                currentStorey = storey;

                ArchRoom room = storey.firstRoom;
                while (room != null)
                {
                    // The next room is taken before CreateGeometry runs, so the walk does not read
                    // room.nextRoom after the call.
                    ArchRoom nextRoom = room.nextRoom;
                    room.CreateGeometry(true);
                    room = nextRoom;
                }

                for (Wall wall = storey.firstWall; wall != null; wall = wall.nextWall)
                {
                    WallSide currentWallSide = null;
                    while ((currentWallSide = wall.ForEachWallSide(currentWallSide)) != null)
                    {
                        // A wall side with no room borrows the room of its previous neighbour in
                        // the room, then of its next neighbour, before the wall mesh is built.
                        if (currentWallSide.room == null)
                        {
                            if (currentWallSide.prevInRoom != null)
                                currentWallSide.room = currentWallSide.prevInRoom.room;
                            if ((currentWallSide.room == null) && (currentWallSide.nextInRoom != null))
                                currentWallSide.room = currentWallSide.nextInRoom.room;
                        }
                    }
                    wall.CreateMesh(ReadIFC.self, float.MaxValue); // Build wall geometry
                }

                storey = storey.nextAbove;
            }
            WallVec.UpdateAllSkirting();

            // Needed here for loading shared scene
            CreateAllWindowsAndDoors();

            ioLog(" Stage 3: load materials");
            GameObject mat;
            while (io.LoadGameObject(out mat, "Load materials", errors, FixOldObjectPath))
            {
                LoadObjectMaterials(io, mat, errors);
            }

            if (loadedInAerial)
            {
                OnAerialMode();
            } else if(loadedInSketch)
            {
                OnSketchMode();
            } else //Load in walkthrough otherwise
            {
                OnWalkthroughMode();
            }

            // Files older than version 31 get their objects auto-snapped once on load.
            if (io.version < 31)
            {
                SnapShape.AutoSnapAllObjects();
            }
        }
        catch (SerializationException e)
        {
            Utils.LogError("Failed to load: " + e);
            StartNewScene(true); // Begin a new sketch if failed to load file
            success = false;
        }
        catch (Exception e)
        {
            Utils.LogError("Failed to load: " + e);
            StartNewScene(true); // Begin a new sketch if failed to load file
            success = false;
        }

        // Report any errors we got - this was supposed to catch errors in loading that were non-fatal and
        // allow them to be reported to the user, maybe we should just remove it now??
        if (errors.Count != 0)
        {
            Utils.LogError("There were non-fatal errors loading " + io.url);
            for (int i = 0 ; i < errors.Count ; i++) 
                Utils.LogError("  " + errors[i]);
        }
        // The index stays -1 for files older than version 32. The storey is only changed when a
        // storey is found.
        storey = Storey.FindStoreyByTopDownIndex(levelTopDownIndex);
        if (storey != null)
            OnChangeStorey(storey.transform);

        Wall.SetAllWallVecSides(null);

        // This also runs after a failed load, when StartNewScene has already been called.
        PostSceneLoad();
        return success;
    }

    // Send stats:
    // Receive stats: Markers
    public bool LoadSceneCB(string fileName, bool isAutoSave = false, string originalSceneFileName = "", bool sendEvent = true)
    {
        sketch.IsFirstSketchView = true;
        if (sketchMode) SetSketchActive(false);
        if (previewMode) SetPreviewActive(false);
        if (areaMode) SetAreaActive(false);

        if (sendEvent)
        {
            Multiplayer.SendLoadSceneEvent(fileName);
        }

        // Names outside the scenes folder are mapped to the portal user's file or to the signed-in
        // user's local sketches folder. Only the file name is kept.
        if (!fileName.StartsWith(GetScenesFolder()))
        {
            if (Application.platform == RuntimePlatform.WebGLPlayer &&
                portalHandler != null &&
                portalHandler.IsPortal)
            {
                fileName = PortalHandler.GetFileNameFromPortalUser(fileName, isAutoSave, originalSceneFileName);
            }
            int currentUserID = MainSystem.login.currentUserId;
            if (currentUserID >= 0)
            {
                ScribeLocalDBHandler _UserDBController = new ScribeLocalDBHandler(currentUserID);
                if (_UserDBController.CheckUserDatabase())
                {
                    fileName = _UserDBController.UserSketchesPath + "/" + Path.GetFileName(fileName);
                }
            }
        }

        DeleteBuilding(true, true);

        // The download and load run as a coroutine. True is returned before the scene has loaded.
        DownloadFile(fileName);
        SceneModified.Clear();
        return true;
    }

    // Send stats: empty
    // Receive stats: empty
    // Writes the whole scene (ApexFormat.Write) to fileName, with the file version first, as FinishLoadingScene reads it.
    public bool SaveScene(string fileName)
    {
        ApexFormat io = new ApexFormat(Vector3.zero, ioDebugLevel);
        bool success = false;
        try
        {
            success = io.StartSave(fileName, true) && io.Write();
        }
        catch (Exception e)
        {
            Utils.LogError("Failed to save " + fileName + ": " + e);
            success = false;
        }
        finally
        {
            // The file is closed whether the save succeeded, failed or threw.
            io.Close();
        }
        return success;
    }

    // Gives every opening of the building that has no scene object (door, window or hole) an EmptyOpening
    public void CreateEmptyOpenings()
    {
        Wall wall = null;
        while ((wall = ForEachWall(wall)) != null)
        {
            // The loop runs over a copy of the list, so changes to wall.openings during
            // AttachOpening don't break the enumeration.
            foreach (Opening opening in wall.openings.ToArray())
            {
                // Openings that already have an EmptyOpening are skipped, so calling this again
                // only fills the new ones.
                if (opening.emptyOpening != null)
                    continue;
                GameObject obj = Multiplayer.Instantiate(ReadIFC.self.emptyOpeningPrefab, "EmptyOpening", wall.transform, -1);
                EmptyOpening emptyOpening = obj.GetComponent<EmptyOpening>();
                // The component is added when the prefab does not carry it.
                if (emptyOpening == null)
                    emptyOpening = obj.AddComponent<EmptyOpening>();
                opening.AttachOpening(emptyOpening, false);
                emptyOpening.CreateColliders();
            }
        }
    }

    // Cuts the holes that objects make in the objects they stand on (e.g. a sink in a bench)
    public void UpdateAllHoles()
    {
        ObjectInfo objInfo = null;
        while ((objInfo = ForEachObject(objInfo)) != null)
            objInfo.UpdateHoles();
    }

    // Gives every object its meshes without holes back
    public void RemoveAllHoles()
    {
        ObjectInfo objInfo = null;
        while ((objInfo = ForEachObject(objInfo)) != null)
            objInfo.RemoveHoles();
    }

    // The rest of a downloaded file (from where its reader stands) as text
    static string ReadAllText(ApexStreamer io)
    {
        Stream stream = io.stream;
        // Without a stream the text is empty. Otherwise, reading starts from the stream's current
        // position.
        if (stream == null)
            return "";
        using (MemoryStream bytes = new MemoryStream())
        {
            stream.CopyTo(bytes);
            return System.Text.Encoding.UTF8.GetString(bytes.ToArray());
        }
    }

    // The lines of a list file (.txt): one scene file a line, blank lines left out
    static string[] ReadListLines(ApexStreamer io)
    {
        // Splitting on both '\r' and '\n' handles CRLF files. For example, "a.apx\r\n\r\n b.apx "
        // gives ["a.apx", "b.apx"].
        return ReadAllText(io).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.Trim()).Where(line => line.Length > 0).ToArray();
    }

    [Serializable]
    class ObjectIdList
    {
        public SharedObjectInfo[] objects;
    }

    // The object catalogue (.ids): JSON {"objects":[SharedObjectInfo, ...]}, each keyed by its unique id
    public void FinishLoadingObjectIds(ApexFormat io)
    {
        string json = ReadAllText(io);
        // The flag is set even when the JSON can't be parsed.
        isFinishLoadinObjectIDs = true;
        ObjectIdList list = null;
        try
        {
            list = JsonUtility.FromJson<ObjectIdList>(json);
        }
        catch (Exception e)
        {
            Utils.LogError("FinishLoadingObjectIds: can't read " + io.url + ": " + e.Message);
        }
        if (list == null || list.objects == null)
            return;
        foreach (SharedObjectInfo info in list.objects)
        {
            // Entries with a negative id are ignored. A repeated id replaces the earlier entry.
            if (info == null || info.uniqueId < 0)
                continue;
            if (info.instances == null)
                info.instances = new List<GameObject>();
            ObjectIdMap.objectIDMap[info.uniqueId] = info;
        }
        ioLog("Object ids: " + ObjectIdMap.objectIDMap.Count + " objects from " + io.url);
        poController.Intialize(newCanvas.transform);     // the place-objects tabs again, with the catalogue's folders
    }

    // The portal's backups (revisions) of the scene: added to the scene browser as auto-saves
    public void FinishLoadingRevisionsList(ApexFormat io)
    {
        loadSceneController.IncludeInSceneList(ReadListLines(io), io.url);
    }

    // The scenes of a server folder (Files.txt): shown in the scene browser
    public void FinishLoadingSceneList(ApexFormat io)
    {
        loadSceneController.OpenCommand(ReadListLines(io));
    }

    // Every empty opening (doorway, archway) of the scene
    public List<EmptyOpening> GetAllOpenings()
    {
        return new List<EmptyOpening>(FindObjectsOfType<EmptyOpening>());
    }

    public bool SaveSceneCB(string fileName)
    {
        return SaveScene(fileName);
    }

    public async void BrowseToLoadScene()
    {
        if (Application.platform == RuntimePlatform.WebGLPlayer && portalHandler != null && portalHandler.IsPortal)
        {
            portalHandler.SendPortalUser();
        }
        else
        {
            ApplyUserSettings();
            int currentUserID = MainSystem.login.currentUserId;
            if (currentUserID >= 0)
            {
                ScribeLocalDBHandler _LocalDbController = new ScribeLocalDBHandler(currentUserID);
                if (_LocalDbController.CheckUserDatabase())
                {
                    ScribeSketch[] userSketches = _LocalDbController.GetUserSketches().ToArray();
                    loadSceneController.OpenCommand(userSketches );
                    
                    // The current popup is hidden while the profile syncs and shown again when the
                    // changed sketches have arrived.
                    QueuedPopupViews.GetCurrentPopupView().SetActive(false);
                    if (MainSystem.login.connection.isConnectedOnline)
                    {
                        ScribeUserDBHandler _UserDBController = new ScribeUserDBHandler();
                        ScribeServerSyncHandler onlineServerController = new ScribeServerSyncHandler();
                        _UserDBController.CheckSettingsDatabase();

                        if (modeStatus < 0)
                            PopupUtility.ShowLoaderAfterLogin();

                        ScribePortalUser curUserObj = _UserDBController.GetPortalUserByID(currentUserID);
                        onlineServerController.UserSynchronizeProfile(curUserObj);


                        await onlineServerController.GetUserOnlineModifiedSketches(curUserObj.ID , curUserObj.LastSyncDate);

                        QueuedPopupViews.GetCurrentPopupView().SetActive(true);
                        userSketches = _LocalDbController.GetUserSketches().ToArray();
                        // The local list is shown only once the settings are applied. It is
                        // regenerated after the full sync.
                        StartCoroutine(WaitToEndOfImportantIntialisation(() => loadSceneController.GenerateSceneList(userSketches)));

                        await onlineServerController.UserSynchronize(curUserObj);
                        userSketches = _LocalDbController.GetUserSketches().ToArray();
                        loadSceneController.GenerateSceneList(userSketches);
                    }
                    else
                    {
                        userSketches = _LocalDbController.GetUserSketches().ToArray();
                        StartCoroutine(WaitToEndOfImportantIntialisation(() => loadSceneController.OpenCommand(userSketches)));
                    }
                }
                else
                    DownloadFile(webSite + "Files.txt");
            }
            else
            {
                DownloadFile(webSite + "Files.txt");
            }
        }
    }

    public IEnumerator WaitToEndOfImportantIntialisation( UnityEngine.Events.UnityAction onFinished)
    {
        yield return new WaitUntil(() => MainSystem.shared.settings.isApplied);
        onFinished.Invoke();
    }

    public void BrowseToLoadSceneForUser(string path)
    {
        DownloadFile(path + "/files.txt");
    }

    public void ApplyDownloadedUserSettings(string path)
    {
        // The timestamp query changes every second, so a cached copy of Settings.txt is not
        // reused.
        StartCoroutine(DownloadUserSettings(path + "/Settings.txt?c=" + DateTime.Now.ToString("MMddyyyyhhmmss")));
    }

    IEnumerator DownloadUserSettings(string url)
    {
        using (WWW www = new WWW(url))
        {
            yield return www;
            if (!string.IsNullOrEmpty(www.error))
            {
                Utils.LogError("WWW download error: " + www.error);
                Utils.LogError("  URL: " + url);
                // Settings are applied even when the download fails. The exception then ends the
                // coroutine.
                ApplyUserSettings();
                throw new Exception("WWW download error: " + www.error);
            }
            portalHandler.ReceivedSettingData(www.text);
            ApplyUserSettings();            
        }
    }

    public void BrowseToAutoSaveSceneForUser(string path)
    {
        DownloadFile(path + "/Revisions/all.txt");
    }

    public void LoadSharedSceneFile(string path)
    {
        DownloadFile(path, -1, true);
        loadSceneController.Close();
    }

    public static string AssetsFolder(bool forceLocal = false)
    {
        if (forceLocal)
            return localWebSite + assetsFolder;
        else
            return webSite + assetsFolder;
    }

    public static string SharedAssetsFolder(bool forceLocal = false)
    {
        return AssetsFolder(forceLocal) + sharedAssetsFolder;
    }

    public static string GetBundleFolderName(Platform platform, bool forceLocal = false)
    {
        switch (platform)
        {
            case Platform.Windows: return AssetsFolder(forceLocal) + "AssetsWindows";
            case Platform.WebGL: return AssetsFolder(forceLocal) + "AssetsWebGL";
            case Platform.Android: return AssetsFolder(forceLocal) + "AssetsAndroid";
            case Platform.iOS: return AssetsFolder(forceLocal) + "AssetsIOS";
            // Platforms not listed have no bundle folder.
            default: return null;
        }
    }

    public static string GetBundleFolderName(bool forceLocal = false)
    {
        // This overload always gives the Windows bundle folder.
        return GetBundleFolderName(Platform.Windows, forceLocal);
    }

    public static string ToThumbnailAssetName(string name)
    {
        // An empty name maps to "-root-.thumb". For example, "chair" gives "chair.thumb".
        if (name == "")
        {
            name = "-root-";
        }
        name += ".thumb";
        return name;
    }

    public IEnumerator DownloadAssetBundle<T>(AssetDownloadData data, int version = -1) where T : UnityEngine.Object
    {
        string asset = data.url;
        // Nothing starts if a download is already running for this entry or its object is already
        // waiting to be imported.
        if (data.isDownloading || data.downloadedObject != null) 
            yield break;
        data.isDownloading = true;
        UnityEngine.Object obj = null;
        asset = asset.ToLower();
        // Add a delay - this is *only* for testing so we can simulate download latency and make sure
        // objects don't pop into the scene instantly.
        if (objectDownloadLatency > 0.0f)
            yield return new WaitForSeconds(objectDownloadLatency);

        string webPrefix = GetBundleFolderName() + "/";

        // Wait for cache system to be ready (ie its database has been loaded).
        while (!Caching.ready)
            yield return null;

        // The bundles were originally created using BuildPipeline.BuildAssetBundles with just regular
        // compression. This compression isn't suitable because of how unity copes with bundles on webgl
        // which results in abysmal load times, and also how we are caching bundles. So we should always
        // build bundles with BuildAssetBundleOptions.ChunkBasedCompression (or with LZ4 compression
        // and take the 500MB file size hit).
        // We then need to subtly change the Unity source to change LZ4 to always use "g" version counters.
        // Then change building the webLiteCompressedStream in AssetBundle.cpp (findWebHeader) to use
        // LZ4CompressionLevel::Fast. Use a fast machine to build them too. Or, meh, just go back to using
        // regular compression.
        // See:
        //   http://forum.unity3d.com/threads/new-assetbundle-compression-api.326131/
        // for more info from Unity.

        string url = Utils.EscapeForWWW(webPrefix + asset);
        WWW www;
        // A version of 0 or more goes through Unity's versioned bundle cache. A negative version
        // always downloads fresh.
        if (version >= 0)
            www = WWW.LoadFromCacheOrDownload(url, version);
        else
            www = new WWW(url);
        if (string.IsNullOrEmpty(www.error) && Caching.IsVersionCached(url, version))
            yield return null;

        yield return www;
        try
        {
            if (!string.IsNullOrEmpty(www.error))
            {
                throw new Exception("WWW download error: " + www.error + " | " + asset);
            }
            AssetBundle bundle = www.assetBundle;
            // CancelObjectDownload clears isDownloading while the request runs. In that case no
            // asset is taken from the bundle, but the bundle is still unloaded.
            if (data.isDownloading)
            {
                if (string.IsNullOrEmpty(asset))
                {
                    obj = bundle.mainAsset;
                }
                else
                {
                    // The bundle path is webAssets plus the lower-cased name plus ".prefab". For
                    // example, "Chair" becomes webAssets + "chair.prefab".
                    asset = webAssets + asset + ".prefab";
                    obj = bundle.LoadAsset<T>(asset);
                }
            }
            // Unload(false) frees the bundle but keeps the object already loaded from it alive.
            bundle.Unload(false);
            bundle = null;
            Utils.UnloadUnusedAssets();
        }
        catch (Exception e)
        {
            Utils.LogError("DownloadAssetBundle Failed: " + e);
            poController.pouiHandler.hasErrorDownloadingObjects = true;
        }
        // This runs after both success and failure. A failed download leaves downloadedObject null
        // and isDownloading false, so UpdateDownloadQueue sees the entry as not yet started.
        www.Dispose(); //Dispose any resource allocation for WWW
        data.downloadedObject = obj;
        data.isDownloading = false;
        data.downloadAssetBundleFunc = null;
    }

    public static bool IsSceneFile(string url)
    {
        string ext = Path.GetExtension(url);
        return Utils.StrSame(ext, ".ifc") ||
               Utils.StrSame(ext, oldSceneExt) ||
               Utils.StrSame(ext, sceneExt);
    }

    // Parameters added to allow web loading
    public IEnumerator DownloadFileRoutine(ApexFormat io, string url, int version = -1, bool loadFileNameFromFile = false)
    {
        if (IsSceneFile(url))
        {
            // The flag is set for scene files only and is cleared once the load finishes.
            isDownloadingScene = true;
        }
        yield return io.Load(url, version);
        if (io.stream != null)
        {
            string ext = Path.GetExtension(url);
            string fileName = Path.GetFileNameWithoutExtension(url);
            Debug.Log("DownloadFileRoutine(): " + fileName);

            if (Utils.StrSame(ext, ".list")) 
                yield break; // Ignore these files
            // Every file except the catalogue (.ids) waits until the catalogue has downloaded, so
            // object lookups by url can succeed.
            while (!Utils.StrSame(ext, ".ids") && !ObjectIdMap.HasDownloaded())
                yield return null;

            if (Utils.StrSame(ext, ".ids")) 
                FinishLoadingObjectIds(io);
            else if (Utils.StrSame(ext, ".txt"))
            {
                if (Utils.StrSame(fileName, PortalHandler.PORTAL_BACKUP_FOLDER))
                    FinishLoadingRevisionsList(io);
                else
                    FinishLoadingSceneList(io);
            }
            else if (Utils.StrSame(ext, ".ifc"))
                yield return FinishLoadingIFC(io);
            else if (Utils.StrSame(ext, oldSceneExt))
                FinishLoadingMDL(io, loadFileNameFromFile);
            else
                FinishLoadingScene(io, loadFileNameFromFile);
        }
        isDownloadingScene = false;
        // Multiplayer events held back during the load are sent now.
        Multiplayer.self.FlushEventQueue();
    }

    public IEnumerator DownloadFileRoutine(string url, int version = -1, bool loadFileNameFromFile = false, float delay = 0.0f)
    {
        ApexFormat io = new ApexFormat(Vector3.zero);
        // The progress bar reads from this io until the load completes.
        LoadingUtility.ShowDeterminate(io.GetProgress);
        if (delay > 0.0f)
            yield return new WaitForSeconds(delay);
        yield return DownloadFileRoutine(io, url, version, loadFileNameFromFile);
        LoadingUtility.UpdateDeterminate(1.0f, true);

        io.Close();
    }

    public void DownloadFile(string url, int version = -1, bool loadFileNameFromFile = false, float delay = 0.0f)
    {
        StartCoroutine(DownloadFileRoutine(url, version, loadFileNameFromFile, delay));
    }

    public void QueueAssetDownload(string url, GameObject obj = null)
    {
        // A null or empty url is logged and never queued.
        if (url == null || url == "")
        {
            Utils.LogError("QueueAssetDownload: url empty, obj " + (obj ? obj.name : "null"));
            return;
        }
        AssetDownloadData.Add(downloadQueue, url, obj);
    }

    public int FindQueuedAsset(string url)
    {
        for (int i = 0; i < downloadQueue.Count; i++)
        {
            if (Utils.StrSame(downloadQueue[i].url, url))
                return i;
        }
        return -1;
    }

    public void LogAssetQueue()
    {
        Utils.Log("Asset queue: " + downloadQueue.Count + " items");
        for (int i = 0; i < downloadQueue.Count; i++)
        {
            AssetDownloadData data = downloadQueue[i];
            string str = " " + i + ": " + data.url + ", refObjs: ";
            foreach (GameObject obj in data.refObjs)
            {
                str += obj.name + ", ";
            }
            Utils.Log(str);
        }
    }

    public void UpdateDownloadQueue()
    {
        int numActiveDownloads = 0;
        int i;
        // The first pass only walks the front of the queue. It imports finished downloads, counts
        // the ones still running, and stops at the first entry that has not started. i is left on
        // that entry for the second pass.
        for (i = 0; i < downloadQueue.Count; i++)
        {
            AssetDownloadData data = downloadQueue[i];
            if (data.downloadedObject != null)
            {
                Utils.Log("Downloading " + i + ": " + data.downloadedObject.name);
                GameObject gobj = data.downloadedObject as GameObject;
                if (gobj != null)
                {
                    Utils.Log(" Import downloaded object " + gobj.name);

                    if (data != null && data.refObjs != null)
                    {
                        foreach (GameObject obj in data.refObjs)
                        {
                            if (obj != null)
                                ImportObject(gobj, obj, false);
                        }
                    }
                }
                data.downloadedObject = null;
                // Decrementing i makes the next entry, which has shifted into slot i, get checked
                // instead of skipped.
                downloadQueue.RemoveAt(i--);
            }
            else if (data.isDownloading)
                numActiveDownloads++;
            else
                break;
        }

        // This continues from where the first pass stopped. Every entry before i is running, so
        // entries from here on may start a download.
        for (; i < downloadQueue.Count; i++)
        {
            AssetDownloadData data = downloadQueue[i];
            GameObject foundObject = null;
            int version = cAssetVersion;

            // If we are loading a file from a sketch as opposed to a portal, the res file names aren't the same
            // so we have to do some extra steps for this to apply the correct version.
            SharedObjectInfo objectQuery = ObjectIdMap.FindByURL(data.url);
            if (objectQuery != null)
            {
                version = objectQuery.version;
                foundObject = objectQuery.GetInstance();
                // A negative version in the catalogue means none was recorded, so the default
                // asset version is used.
                if (version < 0)
                    version = cAssetVersion;
            }
            //This var is assigned from getting all ids in a load file, i.e. a details.ids (8 newest version any object in that pack)

            for (int j = 0; j < data.refObjs.Count; j++)
            {
                GameObject obj = data.refObjs[j];
                // References to destroyed objects are dropped. If the catalogue already has an
                // instance of this url, it is imported straight away and no download is needed.
                if (obj == null)
                    data.refObjs.RemoveAt(j--);
                else if (foundObject != null)
                {
                    Utils.Log("Duplicate download " + data.url + ", queue " + i + "/" + downloadQueue.Count + ", " + numActiveDownloads + " active");
                    ImportObject(foundObject, obj, false);
                    data.refObjs.RemoveAt(j--);
                }
            }

            // An entry whose references were all dropped or served from an existing instance is
            // removed without downloading.
            if (data.refObjs.Count == 0)
            {
                downloadQueue.RemoveAt(i--);
            }
            else if (numActiveDownloads < maxActiveDownloads)
            {
                Utils.Log("Start download " + data.url + ", queue " + i + "/" + downloadQueue.Count + ", " + numActiveDownloads + " active");
                data.downloadAssetBundleFunc = DownloadAssetBundle<UnityEngine.Object>(data, version);
                StartCoroutine(data.downloadAssetBundleFunc);
                numActiveDownloads++;
            }
        }
    }

    public void CancelObjectDownload(int queueIndex)
    {
        AssetDownloadData data = downloadQueue[queueIndex];
        // Clearing the flag makes the running DownloadAssetBundle skip taking the asset. The
        // coroutine itself is not stopped.
        if (data.isDownloading && data.downloadAssetBundleFunc != null)
        {
            Utils.Log("Stop download " + data.url);
            data.isDownloading = false;
        }
        downloadQueue.RemoveAt(queueIndex);
    }

    public void CancelObjectDownloads()
    {
        if (downloadQueue.Count > 0)
            Utils.Log("CancelObjectDownloads, queue size " + downloadQueue.Count);
        // Entries are cancelled from the back, so each index stays valid as the list shrinks.
        for (; downloadQueue.Count > 0; )
            CancelObjectDownload(downloadQueue.Count - 1);
    }
}
