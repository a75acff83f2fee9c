/*
 * Connects the Unity WebGL player to the web page that hosts it. Outgoing messages go through
 * Application.ExternalCall to named page functions, and incoming messages arrive as string
 * arguments to public methods such as ReceivedPortalUserPROD, ReceivedCheckIfPortal or
 * OpenSketchFileBase64. One persistent PortalHandler holds the release type, user id and flags
 * that those messages set. Server URLs are built from GetPortalWebsiteURL(releaseType) plus
 * PORTAL_USERID, so a ReceivedPortalUser variant has to arrive before those URLs mean anything.
 * Files are sent to the page as base64 text, and downloading and scene loading are handed to
 * CameraController.
 */
using System;
using System.Collections;
using System.IO;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

public class PortalHandler : MonoBehaviour
{
    public static string PORTAL_BACKUP_FOLDER = "all";
    public static string PORTAL_REVISIONS_FOLDER = "Revisions";
    /// <summary>
    /// Set by ReceivedPortalUser from the first '~' field. Until then it is null, and string
    /// concatenation treats null as empty, so URLs built earlier have no user id in them.
    /// </summary>
    public static string PORTAL_USERID;

    /// <summary>
    /// TEST is 0, UAT is 1 and PROD is 2. GetPortalWebsiteURL uses this value to pick the server
    /// base URL.
    /// </summary>
    public enum WebGLReleasedType { TEST = 0, UAT, PROD };

    const string DEFAULT_PRODUCTION_URL = "https://live.example/API/Users/";

    const string DEV_TEST_URL = "https://uat.example/TestSketcherAPI/Users/";
    const string DEV_UAT_URL = "https://uat.example/SketcherAPI/Users/";
    const string DEV_LIVE_URL = "https://live.example/API/Users/";
    /// <summary>
    /// Set from the second '~' field of the portal user message. When it is true,
    /// ReceivedPortalUser skips the settings download and ReceivedPortalAutoSaveURL does nothing.
    /// </summary>
    private bool isFromSharedURL = false;



    private bool enableFileMenu = true;
    private bool enableSceneList = true;

    private string[] _sceneList;
    private string[] _autoSaveSceneList;

    const string PREF_API_PARAM = "/SketchPreference.json";
    const string PROFILES_API_PARAM = "/profiles.txt";

    public bool IsPortal { get; private set; }
    public bool HasReceivedPortalUser { get; private set; }

    public string ShareablePath { get; private set; }
    public bool IsOpenShareablePath { get; private set; }
    public string SettingsData { get; private set; }



    #region SINGLETON
    private static bool isInitialize = false;
    private static PortalHandler _instance = null;

    /// <summary>
    /// Creates a "PortalHandler" GameObject on the first access that finds no instance. The Init
    /// call is a fallback for the case where Awake has not already initialised the component.
    /// </summary>
    public static PortalHandler instance
    {
        get
        {
            if (_instance == null)
            {
                GameObject holder = new GameObject("PortalHandler");
                _instance = holder.AddComponent<PortalHandler>();
                if (!isInitialize)
                {
                    _instance.Init();
                }
            }
            return _instance;
        }
    }
    #endregion

    public bool IsDownloadError
    {
        get;
        private set;
    }

    public bool IsSharedURL => isFromSharedURL;

    public bool EnableFileMenu => enableFileMenu;
    public bool EnableSceneList => enableSceneList;

    public string[] sceneNameList => _sceneList;

    public void SetSceneName(string[] sceneList)
    {
        _sceneList = sceneList;
    }

    public string[] autoSaveSceneNameList => _autoSaveSceneList;

    public void SetAutoSaveSceneName(string[] autoSaveSceneList)
    {
        _autoSaveSceneList = autoSaveSceneList;
    }

    public string GetPortalWebsiteURL(WebGLReleasedType type)
    {
        string websiteURL = DEFAULT_PRODUCTION_URL;
        // Any value outside the enum keeps the default production URL. For example, UAT selects
        // DEV_UAT_URL, and ServiceUrls.Resolve is applied to the result before it is returned.
        switch(type)
        {
            case WebGLReleasedType.TEST: websiteURL = DEV_TEST_URL; break;
            case WebGLReleasedType.UAT: websiteURL = DEV_UAT_URL; break;
            case WebGLReleasedType.PROD: websiteURL = DEV_LIVE_URL; break;
        }

        return ServiceUrls.Resolve(websiteURL);
    }

    public WebGLReleasedType releaseType { get; private set; }

    void Awake()
    {
        if(!isInitialize)
        {
            Init();
        }
    }

    /// <summary>
    /// Resets every flag to its starting value, including PROD as the release type, until a
    /// ReceivedPortalUser variant changes it. DontDestroyOnLoad keeps the handler and this state
    /// alive across scene loads.
    /// </summary>
    void Init()
    {
        if (_instance == null)
        {
            _instance = this;
        }

        IsOpenShareablePath = false;
        releaseType = WebGLReleasedType.PROD;
        IsPortal = false;
        SettingsData = null;
        IsDownloadError = false;
        HasReceivedPortalUser = false;
        enableFileMenu = true;

        DontDestroyOnLoad(gameObject);

        isInitialize = true;
    }

    // Use this for initialization
    void Start()
    {

    }

    /// <summary>
    /// Reads the static _instance, so a PortalHandler must already exist. For example, with user
    /// "42", fileName "x/Scenes/a.apex3d" and isAutoSave false, the result is base +
    /// "42/Sketches/a.apex3d". With isAutoSave true, the result is base + "42/Revisions/" +
    /// originalSceneFileName + "/a.apex3d". Any other name is returned unchanged.
    /// </summary>
    public static string GetFileNameFromPortalUser(string fileName, bool isAutoSave, string originalSceneFileName = "")
    {
        if (fileName.Contains("/Scenes") && !isAutoSave)
        {
            fileName = _instance.GetPortalWebsiteURL(_instance.releaseType) + PORTAL_USERID + "/Sketches/" + Path.GetFileName(fileName);
        }

        if(isAutoSave)
        {
            fileName = _instance.GetPortalWebsiteURL(_instance.releaseType) + PORTAL_USERID + "/Revisions/" + originalSceneFileName + "/" + Path.GetFileName(fileName);
        }

        return fileName;
    }

    /// <summary>
    /// Puts the backup under Revisions, in a folder named after the scene that CameraController
    /// currently has open.
    /// </summary>
    public static string GetBackUpFileNameFromServer(string fileName)
    {
        fileName = _instance.GetPortalWebsiteURL(_instance.releaseType) + PORTAL_USERID + "/Revisions/" + CameraController.self.sceneName + "/" + Path.GetFileName(fileName);
        
        return fileName;
    }

    #region Send Data
    public void SaveCompleted()
    {
        Application.ExternalCall("SaveCompleted", "");
    }

    public void SendCheckIfPortal()
    {
        Application.ExternalCall("CheckIfPortal", "");
    }

    public void SendSketchToServer(string filePath)
    {
        SendFile("SendSketchToServer", filePath, null);
    }

    public void SendAutoSaveToServer(string filePath, string sourceFile)
    {
        SendFile("SendBackUpToServer", filePath, sourceFile);
    }

    public void SendExportImageToServer(string filePath)
    {
        SendFile("SendExportImageToServer", filePath, null);
    }

    /// <summary>
    /// Reads every layer screenshot in list order, encodes each one as base64, and passes the whole
    /// array as the page function's arguments. An empty or null function name falls back to
    /// SendExportAreaCalculationImageToServer, and SendExportComplete reuses this path with
    /// "ExportComplete".
    /// </summary>
    public void SendExportAreaCalculationImageToServer(string functionName)
    {
        int numberOfFiles = ScreenshotHandler.instance.multipleLayerPath.Count;
        List<object> data = new List<object>();
        data.Clear();
        for (int i = 0; i < numberOfFiles; ++i)
        {
            string base64 = Convert.ToBase64String(File.ReadAllBytes(ScreenshotHandler.instance.multipleLayerPath[i]));
            data.Add(base64);
        }

        if (String.IsNullOrEmpty(functionName))
        {
            functionName = "SendExportAreaCalculationImageToServer";
        }

        Application.ExternalCall(functionName, data.ToArray());
    }

    public void SendExportAreaCalculationJSONToServer(string filePath)
    {
        // Read the json from the file into a string
        SendFile("SendExportAreaCalculationJSONToServer", filePath, null);
    }

    /// <summary>
    /// Reads the whole file into memory before encoding it. A non-null sourceFile adds a fourth
    /// argument, which the auto-save path uses for the original scene.
    /// </summary>
    void SendFile(string functionName, string filePath, string sourceFile = null)
    {
        string base64 = Convert.ToBase64String(File.ReadAllBytes(filePath));

        if (sourceFile != null)
        {
            Application.ExternalCall(functionName, filePath, base64, sourceFile);
        }
        else
        {
            Application.ExternalCall(functionName, filePath, base64);
        }
    }

    public void SendSettingsData(string data)
    {
        Application.ExternalCall("SendSettingsData", data);
    }

    public void ReceivedSettingData(string data)
    {
        // The page sends the literal "NULL" when there are no settings. In that case SettingsData
        // keeps whatever value it had before.
        if(!data.Equals("NULL"))
        {
            SettingsData = data;
        }
    }

    public void ResetSettingsData()
    {
        SettingsData = null;
    }


    public void ReceivedCheckIfPortal(string msg)
    {
        // bool.Parse ignores case, so "true" and "False" both parse. Any other text throws a
        // FormatException.
        IsPortal = bool.Parse(msg.ToUpper());
    }

    public void RequestDevicePixelRatio()
    {
        Application.ExternalCall("SendDevicePixelRatio", "");
    }

    public void ReceivedDevicePixelRatio(string val)
    {
        float devicePixelRatio;
        // Text that does not parse, or a ratio below 1, leaves UIHelper.webGLPixelRatio at its
        // previous value.
        if (float.TryParse(val, out devicePixelRatio) && devicePixelRatio >= 1)
        {
            UIHelper.webGLPixelRatio = devicePixelRatio;
        }
    }

    public void SendPortalUser()
    {
        Application.ExternalCall("SendPortalUser", "");
    }

    public void SendCallBackData(string obj)
    {
        Application.ExternalCall("SendCallBackData", obj); ;
    }

    /// <summary>
    /// Each of the three entry points sets releaseType first, so that the URLs built inside
    /// ReceivedPortalUser point at the matching server.
    /// </summary>
    public void ReceivedPortalUserUAT(string data)
    {
        releaseType = WebGLReleasedType.UAT;
        ReceivedPortalUser(data);
    }

    public void ReceivedPortalUserPROD(string data)
    {
        releaseType = WebGLReleasedType.PROD;
        ReceivedPortalUser(data);
    }

    public void ReceivedPortalUserTEST(string data)
    {
        releaseType = WebGLReleasedType.TEST;
        ReceivedPortalUser(data);
    }

    /// <summary>
    /// Expects "flag~name", where the flag is an integer and 0 means false. For example, "0~House"
    /// hides the scene modal, hides every site menu entry except "Invite Friends" and loads
    /// "House.apex3d". "1~House" shows everything and ignores the name.
    /// </summary>
    public void DevTestParameter(string parameter)
    {
        string[] split = parameter.Split('~');
        bool enablesceneListing = Convert.ToBoolean(Convert.ToInt32(split[0].ToUpper()));
        string sceneName = split[1] + ".apex3d";
        
        if(enablesceneListing)
        {
            CameraController.self.loadSceneController.modelView.gameObject.SetActive(true);

            // Walks a fixed path of child indexes (1, 0, 0) under the site menu, so it depends on
            // that hierarchy layout staying the same.
            foreach (Transform child in Toolbar.siteMenu.transform.GetChild(1).GetChild(0).GetChild(0))
            {
                child.gameObject.SetActive(true);
            }
        }
        else
        {
            CameraController.self.loadSceneController.modelView.gameObject.SetActive(false);

            foreach (Transform child in Toolbar.siteMenu.transform.GetChild(1).GetChild(0).GetChild(0))
            {
                if(child.gameObject.name != "Invite Friends")
                {
                    child.gameObject.SetActive(false);
                }
            }

            string[] checkFormats = CameraController.loadableExts.Split(',');
            var sortOrder = SceneSortOrder.Name;

            var options = SceneFileHelper.CreateSceneOptionsData(sceneName, checkFormats, sortOrder, null, false, "", false, true);
            CameraController.self.LoadSceneCB((string)options.reference, options.isAutoSave, options.originalSceneFile, true);
        }
    }

    /// <summary>
    /// For example, (true, "Plan") only shows the scene modal. (false, "Plan") hides the modal and
    /// loads "Plan.apex3d", and (false, "") only hides the modal.
    /// </summary>
    public void FileMenuButtonsAndSceneModalVisibility(bool parameter, string scene)
    {
        string sceneName = "";
        if (!string.IsNullOrEmpty(scene))
        {
            sceneName = scene + ".apex3d";
        }

        if (parameter)
        {
            CameraController.self.loadSceneController.modelView.gameObject.SetActive(true);
        }
        else
        {
            CameraController.self.loadSceneController.modelView.gameObject.SetActive(false);

            if (!string.IsNullOrEmpty(sceneName))
            {
                string[] checkFormats = CameraController.loadableExts.Split(',');
                var sortOrder = SceneSortOrder.Name;

                var options = SceneFileHelper.CreateSceneOptionsData(sceneName, checkFormats, sortOrder, null, false, "", false, true);
                CameraController.self.LoadSceneCB((string)options.reference, options.isAutoSave, options.originalSceneFile, true);
            }
        }
    }

    #endregion // Send Data

    #region Receive Objects

    /// <summary>
    /// Expects "userId~isShared[~enableSceneList[~sceneName]]", and each flag must be text that
    /// bool.Parse accepts. For example, "42~false~true~Plan" sets user 42, not shared, scene list
    /// on, and then loads Plan. If the third field is missing, enableSceneList keeps its current
    /// value.
    /// </summary>
    void ReceivedPortalUser(string data)
    {
        string[] split = data.Split('~');
        string userId = split[0];
        string isFromSharedURLStr = split[1].ToUpper();
        string enableSceneOutputListingStr = "";

        if (split.Length >= 3)
        {
            enableSceneOutputListingStr = split[2].ToUpper();
            enableSceneList = bool.Parse(enableSceneOutputListingStr);
        }

        string sceneName = "";
        if(split.Length >= 4)
        {
            sceneName = split[3];
        }

        PORTAL_USERID = userId;
        isFromSharedURL = bool.Parse(isFromSharedURLStr);
        HasReceivedPortalUser = true;

        // int.Parse requires a numeric user id. A negative id on a shared URL turns the file menu
        // off, and only Init turns it back on.
        if(int.Parse(PORTAL_USERID) < 0 && IsSharedURL)
        {
            enableFileMenu = false;
        }

        string urlPath = GetPortalWebsiteURL(releaseType) + PORTAL_USERID;
        string portalPath = GetPortalWebsiteURL(releaseType) + PORTAL_USERID;

        FileMenuButtonsAndSceneModalVisibility(enableSceneList, sceneName);
        // A non-shared session first starts downloading the user's settings and then browses that
        // user's scenes.
        if (!isFromSharedURL)
        {
            
            ReceiveSettingDataURL(portalPath);
            ReceivedPortalURL(urlPath);
        }

        // A shared session only browses once LoadSceneController.onInit is false, so a non-shared
        // session never browses twice here.
        if(!LoadSceneController.onInit)
        {
            if (IsSharedURL)
            {
                ReceivedPortalURL(urlPath);
            }
        }
    }

    public void ReceivedPortalURL(string path)
    {
        CameraController.self.BrowseToLoadSceneForUser(path);
    }

    public void ReceiveSettingDataURL(string path)
    {
        CameraController.self.ApplyDownloadedUserSettings(path);
    }

    public void ReceivedPortalAutoSaveURL()
    {
        if (!isFromSharedURL)
        {
            string urlPath = GetPortalWebsiteURL(releaseType) + PORTAL_USERID;
            CameraController.self.BrowseToAutoSaveSceneForUser(urlPath);
        }
    }


    /// <summary>
    /// The settings download starts first, and the coroutine holds the file load until the settings
    /// report isApplied. If that never happens, the sketch is not loaded and the blocker stays in
    /// place.
    /// </summary>
    public void OpenSketchFile(string path)
    {
        string portalPath = GetPortalWebsiteURL(releaseType) + PORTAL_USERID;
        ReceiveSettingDataURL(portalPath);

        StartCoroutine(WaitForSettingsToBeApplied(path));
    }

    IEnumerator WaitForSettingsToBeApplied(string path)
    {
        yield return new WaitUntil(() => CameraController.self.settings.isApplied);

        CameraController.self.LoadSharedSceneFile(path);
        LoadSceneController.RemoveBlocker();
        LoadSceneController.onInit = false;
    }

    /// <summary>
    /// The request carries Filename and Base64. A name that resolves outside the scenes folder,
    /// such as "../x.apex3d", is logged and dropped. An empty Base64 writes and opens nothing, and
    /// an existing file with the same name is overwritten.
    /// </summary>
    public void OpenSketchFileBase64(string jsonString)
    {
        ScribeOpenRequest request = ScribeDataHelper.JSONToObject<ScribeOpenRequest>(jsonString);
        var fileName = request.Filename;
        var base64 = request.Base64;

        string scenesFolder = CameraController.GetScenesFolder();
        string path = scenesFolder + "/" + fileName;

        if (!IsPathInsideFolder(scenesFolder, path))
        {
            Utils.LogError("Invalid sketch file name: " + fileName);
            return;
        }

        if (base64.Length > 0)
        {
            System.IO.File.WriteAllBytes(path, System.Convert.FromBase64String(base64));
            OpenSketchFile(path);
        }
    }

    /// <summary>
    /// Both sides are resolved to full paths, and the folder gets exactly one trailing separator.
    /// For example, with folder "/d/Scenes", "/d/Scenes/../x" resolves to "/d/x" and fails, and
    /// "/d/ScenesOld/x" fails because of the separator. The length check also rejects the folder
    /// itself.
    /// </summary>
    private static bool IsPathInsideFolder(string folder, string path)
    {
        string baseFull = Path.GetFullPath(folder + "/").TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string full = Path.GetFullPath(path);
        return full.StartsWith(baseFull, StringComparison.Ordinal) && full.Length > baseFull.Length;
    }

    public void EnableMenuButton(string msg)
    {
        bool isclickable = bool.Parse(msg.ToUpper());
        CameraController.self.toolbar.EnableSiteMenu(isclickable, "");
    }

    public void EnableInput(string msg)
    {
    }

    #endregion

    public void RequestSceneName()
    {
        SendCurrentSceneName();
    }

    public void RequestAreaJSONExport()
    {
        SendExportAreaCalculationJSONToServer(JSONExporter.exportFilePath);
    }

    public void RequestAreaImageExport()
    {
        SendExportAreaCalculationImageToServer(string.Empty);
    }

    /// <summary>
    /// Expects "a,b" as two integers, where zero means false. For example, "0,1" skips the external
    /// sketch but still saves on the server. An empty value or a single value leaves both flags
    /// true.
    /// </summary>
    public void ExternalSaveScene(string parameter)
    {
        bool save_external_sketch = true;
        bool save_file_on_server = true;

        if(string.IsNullOrEmpty(parameter))
        {
            save_external_sketch = save_file_on_server = true;
        }
        else
        {
            var parameters = parameter.Split(',');
            if (parameters.Length > 1)
            {
                save_external_sketch = int.Parse(parameters[0]) == 0 ? false : true;
                save_file_on_server = int.Parse(parameters[1]) == 0 ? false : true;
            }
        }

        MainSystem.shared.saveSceneController.OnClickSaveExternal(save_external_sketch, save_file_on_server);
    }

    /// <summary>
    /// An empty parameter or any nonzero integer forces a reload, and "0" does not.
    /// </summary>
    public void ExternalExportPreview(string parameter)
    {
        bool forceReload = true;
        if (string.IsNullOrEmpty(parameter))
        {
            forceReload = true;
        }
        else
        {
            forceReload = int.Parse(parameter) == 0 ? false : true;
        }

        MainSystem.shared.ExternalCapturePreviewMode(forceReload);
    }

    /// <summary>
    /// The three area export requests differ only in their trailing argument: none here, then
    /// false, then true.
    /// </summary>
    public void RequestExportAreaCalculation()
    {
        CameraController.self.ExportAreaCalculationPreview(true, false, false);
    }

    public void RequestExportAreaCalculationJSON()
    {
        CameraController.self.ExportAreaCalculationPreview(true, false, false, false);
    }

    public void RequestExportAreaCalculationJSONImages()
    {
        CameraController.self.ExportAreaCalculationPreview(true, false, false, true);
    }

    /// <summary>
    /// Both branches report to the same page function, "ExportComplete". One sends the layer images
    /// and the other sends the JSON export file.
    /// </summary>
    public void SendExportComplete(bool exportImageOnly)
    {
        if(exportImageOnly)
        {
            SendExportAreaCalculationImageToServer("ExportComplete");
        }
        else
        {
            string filePath = JSONExporter.exportFilePath;
            SendFile("ExportComplete", filePath, null);
        }
    }

    /// <summary>
    /// Sends only the file name, with URL escapes decoded, so "a%20b.apex3d" becomes "a b.apex3d".
    /// The page function name is spelled as the page expects it.
    /// </summary>
    public void SendCurrentSceneName()
    {
        string sceneName = System.IO.Path.GetFileName(CameraController.self.sceneFileName);
        sceneName = UnityWebRequest.UnEscapeURL(sceneName);
        Application.ExternalCall("RecievedCurrentSceneName", sceneName);
    }

    public void DeleteBackUpInServer(string fileName)
    {
        // For example, user "42", scene "Plan" and file "b1" give base +
        // "42/all/Delete/Plan/b1.apex3d".
        string urlPath = GetPortalWebsiteURL(releaseType) + PORTAL_USERID + "/" + PORTAL_BACKUP_FOLDER + "/Delete/" + CameraController.self.sceneName + "/" + Path.GetFileName(fileName) + ".apex3d";

        StartCoroutine(ExecuteURL(urlPath));
    }

    public void DeleteAllAutoSaveOfSceneInServer(string originalFileName, string fileName = "")
    {

        // Targets the whole Revisions folder of the original scene, not a single file.
        string urlPath = GetPortalWebsiteURL(releaseType) + PORTAL_USERID + "/" + PORTAL_REVISIONS_FOLDER + "/Delete/" + originalFileName;

        StartCoroutine(ExecuteURL(urlPath));
    }

    /// <summary>
    /// Clears IsDownloadError at the start and sets it again on failure. The exception then ends
    /// the coroutine, so callers can only see the failure through IsDownloadError. The using block
    /// disposes the request either way.
    /// </summary>
    IEnumerator ExecuteURL(string url)
    {
        IsDownloadError = false;

        using (WWW www = new WWW(url))
        {
            yield return www;

            if (!string.IsNullOrEmpty(www.error))
            {
                Utils.LogError("WWW download error: " + www.error);
                Utils.LogError("  URL: " + url);
                IsDownloadError = true;
                throw new System.Exception("WWW download error: " + www.error);
            }
        }        
    }
    #region Sketch Preferences API


    public string GetSketchPrefAPIURL(string userID = "-1")
    {
        // "-1" is the default, and it means the current PORTAL_USERID. For example, user "42"
        // gives base + "42/SketchPreference.json".
        userID = userID.Equals("-1") ? PORTAL_USERID : userID;
        return GetPortalWebsiteURL(_instance.releaseType) + userID + PREF_API_PARAM;
    }

    public string GetSketchPrefFromProfilesAPIURL(string profileName, string userID = "-1")
    {
        userID = userID.Equals("-1") ? PORTAL_USERID : userID;
        return GetPortalWebsiteURL(_instance.releaseType) + userID + PREF_API_PARAM + "?Profile=" + profileName;
    }

    public string GetListOfSketchPrefAPIURL(string userID = "-1")
    {
        userID = userID.Equals("-1") ? PORTAL_USERID : userID;
        return GetPortalWebsiteURL(_instance.releaseType) + userID + PROFILES_API_PARAM;
    }

    #endregion
}
