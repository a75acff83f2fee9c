/*
 * Holds the sketch preferences as typed properties built from one JSON document, and loads that
 * document from a local file, the user's folder, a web request or a raw string. Every source ends
 * in GetDataFromJSONString, which resets all values to their defaults with Clear, parses the text,
 * fills the properties through PopulateData and then notifies MainSystem. A frame stamp in
 * prefsLoadedFrame makes a load from a request issued before the current data was loaded get
 * dropped. Web loads run as coroutines on MainSystem.shared, and in portal mode they first wait
 * until the portal user has arrived. The file also declares small wrappers that turn JSON entries
 * into area, layer and measurement models.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using SimpleJSON;
using UnityEngine.Networking;
using UnityObject = UnityEngine.Object;
using Walkthrough2D.AreaModule;
using System.IO;


public class UserPreference
{
    public const string JSON_FILE_NAME = "SketchPreference.json";
    private const string WARNING_FORMAT = "Trying to Read Field {0}, but field is missing";
    public string fileName { get; private set; }
    public AreaTypePrefs[] areaTypes { get; private set; }
    public LayerPref[] layerTypes { get; private set; } = new LayerPref[0];
    public float lowHeadHeightDistance { get; private set; }
    public float unusableAreaThreshold { get; private set; }
    public string defaultFloorMaterial { get; private set; }
    public Color defaultFloorMaterialColor { get; private set; }

    public string defaultCeilingMaterial { get; private set; }
    public Color defaultCeilingMaterialColor { get; private set; }
    public string defaultInteriorWallMaterial { get; private set; }
    public Color defaultInteriorWallColor { get; private set; }
    public string defaultExteriorWallMaterial { get; private set; }
    public Color defaultExteriorWallColor { get; private set; }
    public Color _defaultWallLineColour { get; private set; }

    public MeasurementType[] measurementTypes { get; private set; }
    public RoomType[] roomTypes { get; private set; }
    public FloorName[] floorNames { get; private set; }
    public bool hasData { get { return jNode != null; } }
    public LogosAndWatermark[] logos { get; private set; }
    public bool enableSyncing { get; private set; }

    public bool showNorthpointCompass { get; private set; }
    public bool showFloorNames { get; private set; }
    /// <summary>
    /// Counts how many of the three standard preview areas are switched on, so the result is 0 to
    /// 3; with all three flags true, as Clear sets them, it returns 3.
    /// </summary>
    public int shownStandardPreviewAreaCount
    {
        get
        {
            int c = 0;
            if (showNetInternalArea) c++;
            if (showGrossExternalArea) c++;
            if (showGrossInternalArea) c++;
            return c;
        }
    }
    public bool showNetInternalArea { get; private set; }
    public bool showGrossExternalArea { get; private set; }
    public bool showGrossInternalArea { get; private set; }
    public bool isLiveData { get; private set; }
    public bool isMetric { get; private set; }

    public string roomDMType { get; private set; }
    public bool showRDSketchMode { get; private set; }
    public bool showRDCalculateMode { get; private set; }
    public bool showExportFile { get; private set; }
    public bool inaccessibleRoomAlert { get; private set; }
    public bool missingExteriorWindowAlert { get; private set; }
    public bool duplicateRoomNameAlert { get; private set; }
    public bool showWallDimensionPreview { get; private set; }
    public bool isSketchModeAccessible { get; private set; }
    public bool isAerialModeAccessible { get; private set; }
    public bool isWalkModeAccessible { get; private set; }
    public bool isCalculateModeAccessible { get; private set; }
    public bool isVRModeAccessible { get; private set; }
    public bool isPreviewModeAccessible { get; private set; }

    public bool showMoasureIcon { get; private set; }
    public bool showInviteFriends { get; private set; }
    public bool showRoomMenuIcon { get; private set; }

    public string defaultRoomName { get; private set; }

    public bool showBuildingRegion { get; private set; }

    public bool showLogos { get; private set; }
    public bool showWatermarks { get; private set; }
    public bool showDisclaimer { get; private set; }

    public PortalNoteGroup[] portalNoteGroups {get; private set;}
    
    /// <summary>
    /// jNode is the parsed root and is also what hasData tests; global is the single GlobalSetting
    /// entry that the Read helpers look up.
    /// </summary>
    private TextAsset jsonFile;
    public string jsonText;
    SimpleJSON.JSONNode jNode;
    /// <summary>
    /// Frame of the last accepted load. GetDataFromJSONString turns away any request whose adjusted
    /// frame is lower than this.
    /// </summary>
    public int prefsLoadedFrame = 0;
    SimpleJSON.JSONNode global;

    /// <summary>
    /// Clear runs first so every property starts at its default before isLiveData is stored.
    /// </summary>
    public UserPreference(bool liveData = true)
    {
        Clear();
        isLiveData = liveData;
    }

    /// <summary>
    /// Restores the defaults that the Read helpers fall back on when a key is missing or empty. It
    /// does not touch fileName, isLiveData, layerTypes or prefsLoadedFrame, so the staleness check
    /// survives a reload.
    /// </summary>
    public void Clear()
    {
        jsonFile = null;
        jsonText = null;
        jNode = null;

        areaTypes = null;

        lowHeadHeightDistance = 0;
        unusableAreaThreshold = 0;

        defaultFloorMaterial = null;
        defaultFloorMaterialColor = Color.white;

        defaultCeilingMaterial = null;
        defaultCeilingMaterialColor = Color.white;

        defaultInteriorWallMaterial = null;
        defaultInteriorWallColor = Color.white;

        defaultExteriorWallMaterial = null;
        defaultExteriorWallColor = Color.white;

        // Goes through the property setter, so the stored colour is black.
        defaultWallLineColour = Color.black;

        measurementTypes = null;
        roomTypes = null;
        floorNames = null;

        portalNoteGroups = null;

        logos = null;
        
        enableSyncing = true;

        showNorthpointCompass = true;
        showFloorNames = true;
        showNetInternalArea = true;
        showGrossExternalArea = true;
        showGrossInternalArea = true;

        isMetric = true;
        showRDSketchMode = false;
        showRDCalculateMode = false;
        showExportFile = false;
        roomDMType = "Both";
        showWallDimensionPreview = true;

        isSketchModeAccessible = true;
        isAerialModeAccessible = true;
        isWalkModeAccessible= true;
        isCalculateModeAccessible = true;
        isVRModeAccessible = true;
        isPreviewModeAccessible = true;

        showMoasureIcon = true;
        showInviteFriends = true;
        showRoomMenuIcon = true;

        inaccessibleRoomAlert = false;
        missingExteriorWindowAlert = false;
        duplicateRoomNameAlert = false;

        showBuildingRegion = false;

        defaultRoomName = null;

        showLogos = false;
        showWatermarks = false;
        showDisclaimer = false;
    }

    /// <summary>
    /// Outside preview mode the getter always gives black, whatever is stored. Inside preview mode
    /// it gives the stored value. The getter reads CameraController.self, so that object must exist
    /// whenever the property is read, including during GetGlobalSetting.
    /// </summary>
    public Color defaultWallLineColour { 
        get
        {
            if (!CameraController.self.previewMode)
            {
                return Color.black;
            }
            else
            {
                return _defaultWallLineColour;
            }
        }
        set {
            _defaultWallLineColour = value;
        }
    }

    public void SetFileName(string name)
    {
        fileName = name;
    }

    /// <summary>
    /// Overwrites the preferences file in the logged-in user's folder with jsonText, because append
    /// is false. It returns false when there is no user path or when the write throws.
    /// </summary>
    bool WriteJSON()
    {
        string path = MainSystem.login.userPath;
        Debug.LogError(path);
        if (path ==  null)
        {
            return false;
        }

        try
        {
            using (TextWriter tw = new StreamWriter(path + "/" + JSON_FILE_NAME, false))
            {
                tw.Write(jsonText);
            }
        }
        catch (Exception)
        {
            Debug.LogError("Something went wrong on writing the SketchPreference.json");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Picks the source by context. At startup login it tries the user's local file and goes to the
    /// API (forced, so no persistent-data file is read) only when that fails and a session is
    /// active. On WebGL it loads only in portal mode. Everywhere else it reads the file in
    /// persistentDataPath.
    /// </summary>
    public void LoadJSON()
    {
        if (MainSystem.isStartupLogin)
        {
            if(!GetDataFromLocalUser() && MainSystem.login.API.isActiveSession)
            {
                MainSystem.shared.StartCoroutine(GetDataFromAPI(PortalHandler.instance.GetSketchPrefAPIURL(MainSystem.login.currentUserId.ToString()), Time.frameCount, true));
                return;
            }
        }
        else if (Application.platform == RuntimePlatform.WebGLPlayer)
        {
            if (PortalHandler.instance != null && PortalHandler.instance.IsPortal)
            {
                MainSystem.shared.StartCoroutine(GetDataFromAPI(PortalHandler.instance.GetSketchPrefAPIURL("-1"), Time.frameCount));
            }
        }
        else
        {
            GetDataOffline();
        }
    }

    /// <summary>
    /// The only place parsed preferences are applied; every loader ends up here. Empty or null text
    /// is turned away before any state changes.
    /// </summary>
    public bool GetDataFromJSONString(string _jsonText, int requestFrame = -1)
    {
        if (_jsonText == string.Empty || _jsonText == null) return false;

        // A request stamped at frame N is treated as N-1, so it loses to any load already recorded
        // at frame N or later. For example, with prefsLoadedFrame at 100, a response for a request
        // from frame 90 becomes 89 and is dropped. A call without a frame uses the current frame
        // and wins against any load from an earlier frame.
        if (requestFrame < 0) requestFrame = Time.frameCount;
        else --requestFrame;
        if (requestFrame < prefsLoadedFrame) return false;
        
        try
        {
            // Clear runs before parsing. If a later step throws, the defaults and whatever was
            // filled before the throw stay in place, and prefsLoadedFrame keeps its old value.
            Clear();
            jsonText = _jsonText;
            jNode = JSON.Parse(jsonText);
            PopulateData();
            MainSystem.OnLoadedUserPreference();

            // Area portal data is rebuilt only for live-data instances; instances built with
            // liveData false skip it.
            if (isLiveData) Walkthrough2D.AreaModule.AreaPortalData.InitializeFromUserPreference();
        }
        catch (Exception e)
        {
            Utils.LogError("GetDataFromJSONString() failed: " + e);
            return false;
        }
        prefsLoadedFrame = requestFrame;
        return true;
    }

    public bool GetDataFromJSONFile(string path)
    {
        return SetUserPreferenceFromLocal(path + "/"+ JSON_FILE_NAME);
    }

    /// <summary>
    /// The order matters: GetGlobalSetting must set global before its Read helpers run, and
    /// measurementTypes must be filled before GetAreaTypes, because FindMeasurementType iterates
    /// that array.
    /// </summary>
    void PopulateData()
    {
        GetGlobalSetting();
        measurementTypes = GetMeasurementTypes();
        roomTypes = GetRoomTypes();
        areaTypes = GetAreaTypes();
        floorNames = GetFloorNames();
        layerTypes = GetLayerTypes();
        logos = GetLogosAndWatermark();
        portalNoteGroups = GetSketchNotes();
    }

    /// <summary>
    /// Builds a layer entry for each element of LayerNames and skips elements whose LayerName node
    /// reports IsNull.
    /// </summary>
    LayerPref[] GetLayerTypes()
    {
        List<LayerPref> types = new List<LayerPref>();
        if (jNode != null)
        {
            JSONNode typesRoot = jNode["LayerNames"];

            for (int i = 0, c = typesRoot.Count; i < c; i++)
            {
                JSONNode jn = typesRoot[i];
                if (!jn["LayerName"].IsNull)
                {
                    types.Add(new LayerPref(jn));
                }
            }
        }

        return types.ToArray();
    }

    /// <summary>
    /// Accepts the section under either GlobalSetting or GlobalSettings, but only when it holds
    /// exactly one element. Otherwise every global value keeps its Clear default. Each Read call
    /// passes the current value as the fallback, so a missing key keeps the default.
    /// </summary>
    void GetGlobalSetting()
    {
        if (jNode == null) return;
        global = jNode["GlobalSetting"];
        if (global == null) global = jNode["GlobalSettings"];
        if (global == null || global.Count != 1) return;
        global = global[0];
       
        lowHeadHeightDistance = global["LowHeadHeightDistance"].AsFloat;
        unusableAreaThreshold = global["UnusableAreaThreshold"].AsFloat;
        // A non-positive threshold, such as zero from an absent key, is replaced by the
        // DistanceAdopted value.
        if (unusableAreaThreshold <= 0) unusableAreaThreshold = global["DistanceAdopted"].AsFloat;


        defaultFloorMaterial = MapMaterial(global["FloorMaterial"]);
        defaultExteriorWallMaterial = MapMaterial(global["ExteriorWallMaterial"]);
        defaultInteriorWallMaterial = MapMaterial(global["InteriorWallMaterial"]);
        defaultCeilingMaterial = MapMaterial(global["CeilingMaterial"]);
        
        defaultFloorMaterialColor = ReadColor(defaultFloorMaterialColor, "FloorMaterialColour");
        defaultCeilingMaterialColor = ReadColor(defaultCeilingMaterialColor, "CeilingMaterialColour");
        defaultInteriorWallColor = ReadColor(defaultInteriorWallColor, "InteriorWallMaterialColour");
        defaultExteriorWallColor = ReadColor(defaultExteriorWallColor, "ExteriorWallMaterialColour");
        // The fallback comes from the getter, so outside preview mode a missing key stores black
        // even if another colour was stored before.
        defaultWallLineColour = ReadColor(defaultWallLineColour, "WallLineColour");

        showNorthpointCompass = ReadBool(showNorthpointCompass, "NorthpointCompass");
        showFloorNames = ReadBool(showFloorNames, "FloorNames");

        showNetInternalArea = ReadBool(showNetInternalArea, "NetInternalArea");
        showGrossExternalArea = ReadBool(showGrossExternalArea, "GrossExternalArea");
        showGrossInternalArea = ReadBool(showGrossInternalArea, "GrossInternalArea");
        enableSyncing = ReadBool(enableSyncing, "SyncSettings");

        showExportFile = ReadBool(showExportFile, "AreaCalculationCheckbox");
        showRDSketchMode = ReadBool(showRDSketchMode, "DisplayRDSketchMode");
        showRDCalculateMode = ReadBool(showRDCalculateMode, "DisplayRDCalculateMode");
        
        isMetric = ReadBool(isMetric, "metres");

        showWallDimensionPreview = ReadBool(showWallDimensionPreview, "WallDimension");

        isSketchModeAccessible = ReadBool(isSketchModeAccessible, "MVASketch");
        isAerialModeAccessible = ReadBool(isAerialModeAccessible, "MVAAerial");
        isWalkModeAccessible = ReadBool(isWalkModeAccessible, "MVAWalk");
        isCalculateModeAccessible = ReadBool(isCalculateModeAccessible, "MVACalculate");
        isVRModeAccessible = ReadBool(isVRModeAccessible, "MVAVR");
        isPreviewModeAccessible = ReadBool(isPreviewModeAccessible, "MVAPreview");

        showMoasureIcon = ReadBool(showMoasureIcon, "MoasureIcon");
        showInviteFriends = ReadBool(showInviteFriends, "InviteFriendsButton");
        showRoomMenuIcon = ReadBool(showRoomMenuIcon, "MVAWalk");

        showBuildingRegion = ReadBool(showBuildingRegion, "EnableBuildingRegion");

        bool success;
        // The success flag drives the fallback: when InaccessibleRoomAlert is absent or empty,
        // ExternalDoorMissingAlert is read in its place, still starting from the same default.
        inaccessibleRoomAlert = ReadBool(inaccessibleRoomAlert, "InaccessibleRoomAlert", out success);
        if (!success)
        {
            inaccessibleRoomAlert = ReadBool(inaccessibleRoomAlert, "ExternalDoorMissingAlert");
        }
        missingExteriorWindowAlert = ReadBool(missingExteriorWindowAlert, "MissingExteriorWindowAlert");
        duplicateRoomNameAlert = ReadBool(duplicateRoomNameAlert, "DuplicateRoomNameAlert");

        defaultRoomName = ReadString(defaultRoomName, "DefaultRoomName");

        roomDMType = ReadString(roomDMType, "RoomDimensionMeasurementType");

        showLogos = ReadBool(showLogos, "Logos");
        showWatermarks = ReadBool(showWatermarks, "Watermarks");
        showDisclaimer = ReadBool(showDisclaimer, "Disclaimer");
    }

    /// <summary>
    /// Only the exact text "Yes" gives true; any other non-empty value, such as "yes" or "No",
    /// gives false. An absent or empty value leaves flag as passed, logs a warning and sets success
    /// to false.
    /// </summary>
    bool ReadBool(bool flag, string key, out bool success)
    {
        string value = global[key];
        success = !string.IsNullOrEmpty(value);
        if (success)
        {
            flag = value.Equals("Yes");
        }
        else
        {
            Debug.LogWarningFormat(WARNING_FORMAT, key);
        }

        return flag;
    }

    bool ReadBool(bool flag, string key)
    {
        bool success;
        return ReadBool(flag, key, out success);
    }

    /// <summary>
    /// Converts a present hex string with ColorConverterUtils. When the value is absent or empty it
    /// returns the passed colour unchanged and logs a warning.
    /// </summary>
    Color ReadColor(Color color, string key, out bool success)
    {
        string value = global[key];
        success = !string.IsNullOrEmpty(value);
        if (success)
        {
            color = ColorConverterUtils.HexToColor(value);
        }
        else
        {
            Debug.LogWarningFormat(WARNING_FORMAT, key);
        }

        return color;
    }

    Color ReadColor(Color color, string key)
    {
        bool success;
        return ReadColor(color, key, out success);
    }

    /// <summary>
    /// Returns the stored text when it is non-empty; otherwise it keeps str and logs a warning.
    /// </summary>
    string ReadString(string str, string key, out bool success)
    {
        string value = global[key];
        success = !string.IsNullOrEmpty(value);
        if (success)
        {
            str = value;
        }
        else
        {
            Debug.LogWarningFormat(WARNING_FORMAT, key);
        }

        return str;
    }

    string ReadString(string str, string key)
    {
        bool success;
        return ReadString(str, key, out success);
    }


    /// <summary>
    /// Wraps each RoomTypes element. An absent key gives no elements, so the result is an empty
    /// array and never null.
    /// </summary>
    RoomType[] GetRoomTypes()
    {
        List<RoomType> types = new List<RoomType>();
        if (jNode != null)
        {
            JSONNode typesRoot = jNode["RoomTypes"];

            for (int i = 0, c = typesRoot.Count; i < c; i++)
            {
                JSONNode jn = typesRoot[i];
                types.Add(new RoomType(jn));
            }
        }

        return types.ToArray();
    }

    /// <summary>
    /// Reads AreaTypes, or AreaNames when the first key compares equal to null. Each entry is
    /// linked to its measurement type by name and given an optional order id and fill. It always
    /// gets a line colour, which is black when none is given.
    /// </summary>
    AreaTypePrefs[] GetAreaTypes()
    {
        List<AreaTypePrefs> types = new List<AreaTypePrefs>();
        if (jNode != null)
        {
            JSONNode typesRoot = jNode["AreaTypes"];
            if (typesRoot == null) typesRoot = jNode["AreaNames"];

            for (int i = 0, c = typesRoot.Count; i < c; i++)
            {
                JSONNode jn = typesRoot[i];
                AreaTypePrefs areaType = new AreaTypePrefs(jn);

                // The entry keeps a null measurement when no name matches; the model's measurement
                // type is then left as the model created it.
                MeasurementType measurement = FindMeasurementType(areaType.GetValue("MeasurementType"));
                areaType.measurement = measurement;
                if (measurement != null)
                {
                    areaType.model.measurementType = measurement.data;
                }

                string ord = areaType.GetValue("OrderId");
                int order;
                // A non-numeric OrderId, such as "first", fails TryParse and leaves the model's
                // orderId unchanged.
                if (ord != null && int.TryParse(ord, out order))
                {
                    areaType.model.orderId = order;
                }

                string fill = areaType.GetValue("FillColour");
                if (!string.IsNullOrEmpty(fill))
                {
                    // The fill is applied only when FillColour is present. FillShading is passed
                    // raw and may be null.
                    areaType.model.SetFill(ColorConverterUtils.HexToColor(fill), areaType.GetValue("FillShading"));
                }
                fill = areaType.GetValue("LineColour");
                if (string.IsNullOrEmpty(fill))
                {
                    fill = "#000000";
                }
                areaType.model.SetLineColor(ColorConverterUtils.HexToColor(fill));

                types.Add(areaType);
            }
        }

        return types.ToArray();
    }

    /// <summary>
    /// Returns the first measurement type whose name matches through Utils.StrSame, or null when
    /// none matches. measurementTypes must already be set, because iterating a null array throws.
    /// </summary>
    public MeasurementType FindMeasurementType(string name)
    {
        foreach (MeasurementType mt in measurementTypes)
        {
            if (Utils.StrSame(mt.data.name, name))
            {
                return mt;
            }
        }
        return null;
    }

    MeasurementType[] GetMeasurementTypes()
    {
        List<MeasurementType> types = new List<MeasurementType>();
        if (jNode != null)
        {
            JSONNode typesRoot = jNode["MeasurementTypes"];

            for (int i = 0, c = typesRoot.Count; i < c; i++)
            {
                JSONNode jn = typesRoot[i];
                types.Add(new MeasurementType(jn));
            }
        }

        return types.ToArray();
    }

    FloorName[] GetFloorNames()
    {
        List<FloorName> types = new List<FloorName>();
        if (jNode != null)
        {
            JSONNode typesRoot = jNode["FloorNames"];

            for (int i = 0, c = typesRoot.Count; i < c; i++)
            {
                JSONNode jn = typesRoot[i];
                types.Add(new FloorName(jn));
            }
        }

        // Floor names are sorted by index; entries with equal indexes keep their JSON order, since
        // OrderBy is stable.
        return types.OrderBy(x => x.index).ToArray();
    }

    LogosAndWatermark[] GetLogosAndWatermark()
    {
        List<LogosAndWatermark> types = new List<LogosAndWatermark>();
        if (jNode != null)
        {
            JSONNode typesRoot = jNode["ImagesAndWatermarks"];

            for (int i = 0, c = typesRoot.Count; i < c; i++)
            {
                JSONNode jn = typesRoot[i];
                types.Add(new LogosAndWatermark(jn));
            }
        }

        return types.ToArray();
    }

    PortalNoteGroup[] GetSketchNotes()
    {
        List<PortalNoteGroup> types = new List<PortalNoteGroup>();
        if (jNode != null)
        {
            JSONNode typesRoot = jNode["Notes"];

            for (int i = 0, c = typesRoot.Count; i < c; i++)
            {
                JSONNode jn = typesRoot[i];
                types.Add(new PortalNoteGroup(jn));
            }
        }

        return types.ToArray();
    }

    public void GetDataOffline()
    {
        GetDataFromJSONFile(Application.persistentDataPath);
    }

    #region API

    /// <summary>
    /// Unless the call is forced or running on WebGL, it first loads the persistentDataPath file
    /// synchronously at the request frame. That stamps prefsLoadedFrame, so a successful local load
    /// makes the later response fall into the staleness check. In portal mode the passed URL is
    /// replaced after the portal user arrives. Network and HTTP errors are only logged.
    /// </summary>
    public IEnumerator GetDataFromAPI(string userAPIURL, int requestFrame, bool force = false)
    {
        if(Application.platform != RuntimePlatform.WebGLPlayer && !force) GetDataFromJSONFile(Application.persistentDataPath);

        var ph = PortalHandler.instance;
        if (ph != null && ph.IsPortal)
            {
                while (!ph.HasReceivedPortalUser){
                    yield return null;
                }
                userAPIURL = ph.GetSketchPrefAPIURL("-1");
            }
        UnityWebRequest request = UnityWebRequest.Get(userAPIURL);
        yield return request.SendWebRequest();
        if (request.isNetworkError || request.isHttpError)
        {
            Debug.Log(request.error);
        }
        else
        {
            // get sketch pref json file
            GetDataFromJSONString(request.downloadHandler.text, requestFrame);
            Debug.Log("Success Download JSON ");
        }
    }

    /// <summary>
    /// Succeeds only when a user path exists and the preferences file is present in it and loads.
    /// </summary>
    public bool GetDataFromLocalUser()
    {
        string path = MainSystem.login.userPath;
        if (path == null || !File.Exists(path + "/" + JSON_FILE_NAME)) return false;
        return GetDataFromJSONFile(path);
    }

    /// <summary>
    /// A local path is applied synchronously, then the callback runs and the loading indicator is
    /// hidden. A URL is handed to a coroutine that does the same once the download ends.
    /// </summary>
    public void SetUserPreference(string path, Action onFinished = null)
    {
        if (Utils.IsLocalPath(path))
        {
            Debug.Log("Setting user preference from a local path");
            SetUserPreferenceFromLocal(path);
            if (onFinished != null) onFinished();
            LoadingUtility.Hide();
        }
        else
        {
            Debug.Log("Setting user preference from a url");
            MainSystem.shared.StartCoroutine(SetUserPreferenceFromAPI(path, onFinished));
        }
    }

    /// <summary>
    /// fileName is set from the path before reading, so it changes even when the read or the parse
    /// fails. The load carries no request frame, so it is stamped with the current frame.
    /// </summary>
    public bool SetUserPreferenceFromLocal(string path)
    {
        if (string.IsNullOrEmpty(path)) return false;
        try
        {
            fileName = System.IO.Path.GetFileName(path);
            string json = System.IO.File.ReadAllText(path);
            return GetDataFromJSONString(json);
        }
        catch (Exception e) { Utils.LogError("Setting of user preference failed: " + e); return false; }


    }

    //when passing a string url...
    //we set the user preference from API
    //path is a string url
    public IEnumerator SetUserPreferenceFromAPI(string path, Action OnFinished)
    {
        // Outside portal mode the URL is used as given and fileName is left unchanged.
        Debug.Log("SetUserPreferenceFromAPI: " + path);
        string url = path;
        var ph = PortalHandler.instance;
        if (ph != null && ph.IsPortal)
        {
            while (!ph.HasReceivedPortalUser){
                yield return null;
            }
            // Derives the profile name from the last URL segment: a segment reading
            // "SketchPreference.json?Profile=Office" becomes "Office".
            fileName = path.Split('/').Last();
            string re = "SketchPreference.json?Profile=";
            if (fileName.Contains(re))
            {
                fileName = fileName.Replace(re, "");
            }
            url = path;
        }

        UnityWebRequest request = UnityWebRequest.Get(url);
        yield return request.SendWebRequest();
        // A network error hides the loader and never calls OnFinished. An HTTP error skips parsing
        // but still hides the loader and calls OnFinished. A successful body is stamped with the
        // completion frame, so it is newer than any earlier load.
        if (request.isNetworkError)
        {
            Debug.Log(request.error);
            LoadingUtility.Hide();
        }
        else
        {
            // get sketch pref json file
            if (!request.isHttpError) GetDataFromJSONString(request.downloadHandler.text, Time.frameCount);
            Debug.Log("Success Download JSON ");
            LoadingUtility.Hide();
            if (OnFinished != null) OnFinished();
        }
    }

    #endregion

    #region dev
    /// <summary>
    /// Downloads a fixed document and applies it with the caller's request frame; only network
    /// errors are checked before parsing.
    /// </summary>
    public IEnumerator GetDataOnline(int requestFrame)
    {
        UnityWebRequest request = UnityWebRequest.Get("https://docs.google.com/document/u/1/export?format=txt&id=YOUR_DOCUMENT_ID&token=YOUR_TOKEN");
        yield return request.SendWebRequest();
        if (request.isNetworkError)
        {
            Debug.Log(request.error);
        }
        else
        {
            // get sketch pref json file
            GetDataFromJSONString(request.downloadHandler.text, requestFrame);
            Debug.Log("Success Download");
        }
    }
    #endregion

    #region constant_json_string
    //json constants
    public static readonly Dictionary<string, string> materialMap = new Dictionary<string, string>()
    {
        {"Plain", "0 - Wall - Interior"},
        {"Brick", "Wall - Bricks"},
        {"Brick 1", "Wall - Bricks"},
        {"Tiles 1", "Floor tiles1"}, 
        {"Tiles 2", "Floor tiles2" },
        {"Tiles 3", "Floor tiles3" },
        {"Tiles 4", "Wall - Tiles1" },
        {"Tiles 5", "Wall - Tiles2" },
        {"Wallpaper 1", "Wallpaper1" },
        {"Wallpaper 2", "Wallpaper2" },
        {"Carpet 1", "Carpet 1" },
        {"Carpet 2", "Carpet 2" },
        {"Carpet 3", "Carpet" },
        {"Floor boards 1", "Floor boards" },
        {"Floor boards 2", "Parquet" },
        {"Floor boards 3", "Floor boards 3" },
        {"Wood - Oak", "Floor boards 1" },
        {"Wood - Pine", "Floor boards 2" },
        {"Wood - Brown", "wood 5" },
        {"Wood - Dark", "wood 6" },
        {"Wood - Unstained", "wood 7" },
        {"Wood - White", "1 - White" },
        {"Wood - Redwood", "4 - RedWood" },
        {"Marble", "Marble" },
        {"Marble 1", "Marble" }
    };

    /// <summary>
    /// Turns a JSON material label into a material name. Known labels are looked up in materialMap,
    /// so "Brick 1" gives "Wall - Bricks". Unknown labels pass through unchanged, so "Stone" stays
    /// "Stone". Null or empty input gives null.
    /// </summary>
    public static string MapMaterial(string jsonMaterial)
    {
        if (string.IsNullOrEmpty(jsonMaterial)) return null;

        string material;

        return materialMap.TryGetValue(jsonMaterial, out material) ? material : jsonMaterial;
    }
    #endregion

    #region Profiles

    /// <summary>
    /// Lists profiles from the user's local folder at startup login and from the API otherwise.
    /// Both paths deliver the result through MainSystem.profileSelection.OnFinishReadingList.
    /// </summary>
    public void GetListOfProfiles(Action onFinished = null)
    {
        if(MainSystem.isStartupLogin)
        {
            GetListOfProfilesLocal();
        }
        else
        {
            MainSystem.shared.StartCoroutine(GetListOfProfilesFromAPI());
        }
    }

    /// <summary>
    /// Maps each .json file name, without its extension, to its full path under the user's Profiles
    /// folder. OnFinishReadingList is called exactly once on each path: when the folder is missing
    /// it gets an empty map, and when an exception occurs it gets whatever was added before the
    /// exception.
    /// </summary>
    public Dictionary<string, string> GetListOfProfilesLocal(Action OnFinished = null)
    {
        Dictionary<string, string> profiles = new Dictionary<string, string>();
        try
        {
            string[] paths = new string[0];
            ScribeLocalDBHandler db = new ScribeLocalDBHandler(MainSystem.login.currentUserId);
            if (!Directory.Exists(db.UserFilesPath + "/Profiles")){
                MainSystem.profileSelection.OnFinishReadingList(profiles); 
                return profiles; 
            }
            paths = Directory.GetFiles(db.UserFilesPath + "/Profiles/", "*.json");
            if (paths != null)
            {
                foreach (var path in paths)
                {
                    profiles.Add(Path.GetFileNameWithoutExtension(path), path);
                }
            }
        }
        catch (Exception e)
        {
            Debug.LogError("Something went wrong in geting the list of profiles: " + e.Message);
            MainSystem.profileSelection.OnFinishReadingList(profiles); 
            return profiles;
        }

        MainSystem.profileSelection.OnFinishReadingList(profiles); 
        return profiles;
    }

    /// <summary>
    /// Expects a newline-separated list of profile names and maps each name to its profile URL. A
    /// repeated name overwrites the earlier one, and empty lines are dropped. On failure an empty
    /// map is delivered. Outside portal mode the URL stays empty.
    /// </summary>
    IEnumerator GetListOfProfilesFromAPI(Action OnFinished = null)
    {
        Debug.Log("Getting list of profiles from API");

        string url = "";
        var ph = PortalHandler.instance;
        if (ph != null && ph.IsPortal)
        {
            while (!ph.HasReceivedPortalUser){
                yield return null;
            }
            url = ph.GetListOfSketchPrefAPIURL("-1");
        }
        UnityWebRequest request = UnityWebRequest.Get(url);
        yield return request.SendWebRequest();

        if (request.isNetworkError || request.isHttpError)
        {
            Debug.Log(request.error);
            MainSystem.profileSelection.OnFinishReadingList(new Dictionary<string, string>()); 
        }
        else
        {
            string[] paths = new string[0];
            Dictionary<string, string> references = new Dictionary<string, string>();
            paths = request.downloadHandler.text.Split(new[] { "\n" }, StringSplitOptions.RemoveEmptyEntries);
            if (paths != null)
            {
                foreach (var path in paths)
                {
                    references[path] = ph.GetSketchPrefFromProfilesAPIURL(path, "-1");
                }
            }

            Debug.Log("Success Download list ");
            MainSystem.profileSelection.OnFinishReadingList(references);
        }
    }
    #endregion
}


/// <summary>
/// Pairs one area-type JSON entry with the AreaType model built from it. UserPreference later fills
/// in the measurement, order and colours through GetValue.
/// </summary>
public class AreaTypePrefs
{
    SimpleJSON.JSONNode _jNode;
    public AreaType model;

    /// <summary>
    /// Reports 0 when no model exists, and otherwise the model's order id.
    /// </summary>
    public int orderId {
        get 
        {
            if (model == null) return 0;
            return model.orderId;
        }
    }
    public MeasurementType measurement;

    public AreaTypePrefs(SimpleJSON.JSONNode jNode)
    {
        _jNode = jNode;
        model = new AreaType();
        // The name comes from AreaName, falling back to Name when AreaName yields null.
        model.areaName = GetValue("AreaName");
        if (model.areaName == null) model.areaName = GetValue("Name");
        model.conflictIndex = jNode["ConflictIndexforWalls"].AsInt;

    }

    /// <summary>
    /// Returns the raw string for a key of the wrapped entry; callers treat null or empty as
    /// absent.
    /// </summary>
    public string GetValue(string key)
    {
        return _jNode[key];
    }
}


/// <summary>
/// Names a layer and the set of area names it groups; the HashSet drops repeated area names.
/// </summary>
public class LayerPref
{
    SimpleJSON.JSONNode layerJSONode;

    public string layerName { get; private set; }
    public HashSet<string> areaNames { get; private set; }

    public LayerPref(JSONNode jNode)
    {
        layerJSONode = jNode;
        areaNames = new HashSet<string>();
        // The "Unnamed Layer" default survives only when the node is null; otherwise it is
        // overwritten by the LayerName value.
        layerName = "Unnamed Layer";
        if (layerJSONode == null)
        {
            Utils.LogError("Unable to recognize layer names");
            return;
        }

        layerName = (string)layerJSONode["LayerName"];
        SimpleJSON.JSONNode names = layerJSONode["AreaTypes"];

        // Area names are read from AreaTypes, or from AreaName when the first key compares equal
        // to null.
        if (names == null) names = layerJSONode["AreaName"];

        if (names != null)
        {
            for (int i = 0; i < names.Count; ++i)
            {
                areaNames.Add((string)names[i]);
            }
        }
    }
}

/// <summary>
/// Wraps a measurement-type JSON entry and converts each wall, door, window, low-head-height,
/// column and stair field from its string through GetSideType or GetIncludeType.
/// </summary>
public class MeasurementType
{
    SimpleJSON.JSONNode _jNode;
    public Walkthrough2D.AreaModule.MeasurementType data;

    public MeasurementType(JSONNode jNode)
    {
        this._jNode = jNode;
        this.data = new Walkthrough2D.AreaModule.MeasurementType();
        this.data.name = GetValue("TypeName");
        // The name comes from TypeName, falling back to Name. FindMeasurementType matches area
        // types against this name.
        if (this.data.name == null) this.data.name = GetValue("Name");
        this.data.perimeterWalls = GetValue("PerimeterWalls").GetSideType();
        this.data.includedWalls = GetValue("IncludedWalls").GetIncludeType();
        this.data.perimeterDoors = GetValue("PerimeterDoors").GetSideType();
        this.data.includedDoors = GetValue("IncludedDoors").GetIncludeType();
        this.data.perimeterWindows = GetValue("PerimeterWindows").GetSideType();
        this.data.includedWindow = GetValue("IncludedWindows").GetIncludeType();
        this.data.lowHeadHeight = GetValue("LowHeadHeight").GetIncludeType();
        this.data.columns = GetValue("Columns").GetIncludeType();
        this.data.stairs = GetValue("Stairs").GetIncludeType();
    }

    public string GetValue(string key)
    {
        return _jNode[key];
    }
}
