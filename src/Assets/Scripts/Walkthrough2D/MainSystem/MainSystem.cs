using UnityEngine;
using Walkthrough2D.AreaModule;
using Walkthrough2D.Sketch;
using Scribe.Notes;

/// <summary>
/// Static service locator of the app: holds the module singletons of the Walkthrough scene.
/// The MonoBehaviour modules live on the CameraController's GameObject and are created by Initialize()
/// (called from CameraController.Awake); the plain modules are created on first use and outlive a scene change.
/// </summary>
public static class MainSystem
{
    // Startup options (DevSettings.txt may change them before Initialize)
    public static bool isStartupLogin = true;
    public static bool isOpenInitialScenePopup = true;
    public static bool hasOpenLocal = false;

    // Area measurement settings, taken from the user preference when it loads
    public static float lowHeadHeight = 1.5f;
    public static float unusableAreaThreshold = 0f;

    public static CameraController shared { get { return CameraController.self; } }

    static UserPreference _userPrefs;
    public static UserPreference userPrefs { get { return _userPrefs ?? (_userPrefs = new UserPreference()); } }

    static UserDataPreference _userDataPrefs;
    public static UserDataPreference userDataPrefs { get { return _userDataPrefs ?? (_userDataPrefs = new UserDataPreference()); } }

    static SceneNotes _sceneNotes;
    public static SceneNotes sceneNotes { get { return _sceneNotes ?? (_sceneNotes = new SceneNotes()); } }

    static RecentUpdatedArea _recentUpdatedArea;
    public static RecentUpdatedArea recentUpdatedArea { get { return _recentUpdatedArea ?? (_recentUpdatedArea = new RecentUpdatedArea()); } }

    static AreaGroupController _areaGroups;
    public static AreaGroupController areaGroups { get { return _areaGroups ?? (_areaGroups = new AreaGroupController(recentUpdatedArea)); } }

    static SceneTrackerController _sceneHandle;
    public static SceneTrackerController sceneHandle { get { return _sceneHandle ?? (_sceneHandle = new SceneTrackerController()); } }

    static InBayObjects _inBayObjects;
    public static InBayObjects inBayObjects { get { return _inBayObjects ?? (_inBayObjects = new InBayObjects()); } }

    static BayOutlineInject _bayOutlineInject;
    public static BayOutlineInject bayOutlineInject { get { return _bayOutlineInject ?? (_bayOutlineInject = new BayOutlineInject()); } }

    // Components of the Walkthrough scene
    public static LoginController login { get; private set; }
    public static ProfileSelectionController profileSelection { get; private set; }
    public static AddressPropertyController addressProperty { get; private set; }
    public static APEX.RegionController buildingRegion { get; private set; }
    public static AreaModuleController area2D { get; private set; }
    public static SketchController sketch { get { return shared.sketch; } }
    public static SVGObjectController svgsObjects { get { return shared.svgObject; } }
    public static ScaleWidget scaleWidget { get { return shared.scaleWidget; } }

    public static void Initialize()
    {
        GameObject host = shared.gameObject;

        login = host.AddComponent<LoginController>();
        profileSelection = host.AddComponent<ProfileSelectionController>();
        addressProperty = host.AddComponent<AddressPropertyController>();
        buildingRegion = host.AddComponent<APEX.RegionController>();

        area2D = host.AddComponent<AreaModuleController>();
        area2D.enabled = false;     // like the other W2D controllers, enabled by its mode

        // plain modules: make sure they exist before the first frame
        _ = userPrefs;
        _ = userDataPrefs;
        _ = sceneNotes;
        _ = areaGroups;
        _ = sceneHandle;
        _ = inBayObjects;
        _ = bayOutlineInject;
    }

    public static void OnLoadedUserPreference()
    {
        UserPreference prefs = userPrefs;
        if (prefs.lowHeadHeightDistance > 0f)
            lowHeadHeight = prefs.lowHeadHeightDistance;
        if (prefs.unusableAreaThreshold > 0f)
            unusableAreaThreshold = prefs.unusableAreaThreshold;
        sceneNotes.SetupPortalOptions(prefs.portalNoteGroups);
    }

    public static void OnLateUpdate()
    {
        inBayObjects.OnLateUpdate();
        areaGroups.OnLateUpdate();
        recentUpdatedArea.OnLateUpdate();
        buildingRegion.OnLateUpdate();      // last: the area requests above read its events of this frame
    }

    public static void OnChangeScene()
    {
        inBayObjects.Clear();
        sceneNotes.OnChangeScene();
        buildingRegion.OnChangeScene();
        areaGroups.Reset();             // groups anew from the loaded preference (none before one loads)
    }

    public static void StartLoadStreaming()
    {
        recentUpdatedArea.OnResetScene();
    }

    public static void EndLoadStreaming()
    {
        areaGroups.ApplyPendingRecordRequest();
        sceneNotes.UpdateVisibleNotes();
    }
}
