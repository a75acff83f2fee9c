/*
 * Drives the scene-loading popup: it finds or builds the popup view, fills its file browser
 * through a SceneBrowseHandler, shows it via QueuedPopupViews and turns a clicked entry into a
 * CameraController scene load. At startup LoadStartupSceneList places a full-screen blocker and
 * subscribes a callback. The coroutine started in Awake raises onLoadSceneReady once the popup
 * queue is initialized and the blocker exists, and OpenSceneList later removes that blocker. The
 * static onInit flag decides whether the list opens as a first screen without a close button or as
 * a dismissible popup. Clicks pass multiplayer, download and unsaved-changes checks before a scene
 * loads.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public class LoadSceneController : MonoBehaviour
{
    /// <summary>
    /// Static, so it is shared by all instances; DestroyInitialBG clears it and every OpenSceneList
    /// call overwrites it with its isInitLoad argument.
    /// </summary>
    public static bool onInit = true;

    LoadSceneModelView m_modelView;

    /// <summary>
    /// First access prefers an existing LoadSceneModelView in the scene; only when none is found is
    /// the prefab instantiated and sceneBrowseHandler created, set up and wired to clicks, so
    /// members that use sceneBrowseHandler depend on that path having run.
    /// </summary>
    public LoadSceneModelView modelView
    {
        get
        {
            if (m_modelView == null)
            {
                if ((m_modelView = FindObjectOfType<LoadSceneModelView>()) == null)
                {
                    var prefab = Resources.Load<GameObject>("UI/LoadScenePopup");
                    var obj = Instantiate(prefab);
                    m_modelView = obj.GetComponent<LoadSceneModelView>();
                    sceneBrowseHandler = new SceneBrowseHandler(m_modelView.FileBrowser, m_modelView.GetComponent<PopupView>());
                    // Entry clicks go to OnSceneOptionClicked, which starts the confirmation and
                    // load chain.
                    m_modelView.FileBrowser.onPrimaryClicked += OnSceneOptionClicked;
                    sceneBrowseHandler.SetupBrowser();
                    Utils.UnloadUnusedAssets();
                }
            }

            return m_modelView;
        }
    }

    public SceneBrowseHandler sceneBrowseHandler { get; private set; }

    GameObject initialBG;

    /// <summary>
    /// Static, so only one blocker is tracked; a second CreateBlocker call replaces this reference
    /// without destroying the earlier object.
    /// </summary>
    static GameObject blocker;

    /// <summary>
    /// Raised by FindPopupCanvas once the blocker exists; LoadStartupSceneList subscribes
    /// MainSystem.shared.BrowseToLoadScene to it.
    /// </summary>
    public event System.Action onLoadSceneReady;

    public bool hasOnLoadSceneReadyEvent
    {
        get { return onLoadSceneReady != null; }
    }

    void Awake()
    {
        // In Awake a false value is never turned back to true; it stays true only while the
        // initial scene popup is enabled.
        onInit = onInit && MainSystem.isOpenInitialScenePopup;

        // A coroutine is used because the popup queue and the blocker may not exist yet when Awake
        // runs.
        StartCoroutine(this.FindPopupCanvas());
    }

    /// <summary>
    /// Builds a full-canvas Image with the start-screen sprite and a child Image tinted black at
    /// 50% alpha over it. With showBG, the initial background is parented one sibling index below
    /// the blocker so it renders underneath.
    /// </summary>
    public static void CreateBlocker(Canvas canvas, bool showBG = false)
    {
        blocker = new GameObject("Blocker");
        var img = blocker.AddComponent<Image>();
        img.transform.SetParent(canvas.transform);
        img.transform.localScale = Vector3.one;
        img.rectTransform.anchorMax = Vector3.one;
        img.rectTransform.anchorMin = Vector2.zero;
        img.rectTransform.offsetMax = img.rectTransform.offsetMin = Vector3.zero;
        img.sprite = Resources.Load<Sprite>("Images/StartScreen_BG");

        var obj = new GameObject("background");
        obj.transform.SetParent(blocker.transform);
        var obj_img = obj.AddComponent<Image>();
        obj_img.color = new Color(0, 0, 0, 0.5f);
        obj_img.transform.localScale = Vector3.one;
        obj_img.rectTransform.anchorMax = Vector3.one;
        obj_img.rectTransform.anchorMin = Vector2.zero;
        obj_img.rectTransform.offsetMax = obj_img.rectTransform.offsetMin = Vector3.zero;

        if (showBG)
        {
            var order = blocker.transform.GetSiblingIndex() - 1;
            PopupUtility.SetInitialBGParent(canvas.transform, order);
        }
    }

    /// <summary>
    /// Does nothing when no blocker exists or it was already destroyed, since Unity's bool
    /// conversion treats destroyed objects as false.
    /// </summary>
    public static void RemoveBlocker()
    {
        if (blocker)
        {
            DestroyImmediate(blocker);
        }
    }

    /// <summary>
    /// Polls once per frame; if LoadStartupSceneList is never called the blocker stays null, the
    /// loop keeps waiting and onLoadSceneReady never fires.
    /// </summary>
    IEnumerator FindPopupCanvas()
    {
        while (!QueuedPopupViews.isInitialized || blocker == null)
        {
            yield return null;
        }

        if (!MainSystem.isStartupLogin)
        {
            ActivateInitialBG();
        }

        if (onLoadSceneReady != null)
        {
            onLoadSceneReady();
        }
    }

    public void LoadStartupSceneList()
    {
        var cameraController = MainSystem.shared;
        // The initial background is placed under the blocker only when auto-login is not possible.
        CreateBlocker(cameraController.newCanvas.GetComponent<Canvas>(), !MainSystem.login.API.canAutoLogin);
        // Subscribing after CreateBlocker still works, because the coroutine only reads the event
        // on a later frame, after it sees the blocker.
        onLoadSceneReady += cameraController.BrowseToLoadScene;
    }

    public void ActivateInitialBG()
    {
        PopupUtility.ShowBackground();
    }

    /// <summary>
    /// Clears old entries, rebuilds the handler's list from the raw strings, then opens in the
    /// current onInit mode.
    /// </summary>
    public void OpenCommand(string[] rawSceneStrings, bool includeAutoSaves = false)
    {
        this.modelView.FileBrowser.ClearOptions();
        sceneBrowseHandler.GenerateSceneList(rawSceneStrings, false);
        OpenSceneList(onInit);
    }
    
    public void OpenCommand(ScribeSketch[] scribeSketches, bool includeAutoSaves = false)
    {
        this.modelView.FileBrowser.ClearOptions();
        sceneBrowseHandler.GenerateSceneList(scribeSketches);
        OpenSceneList(onInit);
    }

    /// <summary>
    /// The cast picks the string[] overload to pass null, and the list always opens as a closable,
    /// non-initial popup.
    /// </summary>
    public void OpenLocalCommand()
    {
        this.modelView.FileBrowser.ClearOptions();
        sceneBrowseHandler.GenerateSceneList((string[])null, false);
        OpenSceneList(false);
    }

    /// <summary>
    /// Adds autosave entries without clearing the browser first.
    /// </summary>
    public void IncludeInSceneList(string[] rawSceneStrings, string url)
    {
        sceneBrowseHandler.GenerateAutoSaveSceneList(rawSceneStrings, true,  url);
        OpenSceneList(onInit);
    }
    
    /// <summary>
    /// Order matters: the blocker is removed, the view opened, and the close button and onInit set
    /// before QueuedPopupViews reads onInit to pick background and display mode. The browser is
    /// then cleared and refilled by FilterSceneList, and selection is dropped without raising
    /// events.
    /// </summary>
    void OpenSceneList(bool isInitLoad)
    {
        RemoveBlocker();

        this.modelView.FileBrowser.OnOpen();
        this.modelView.IsCloseActive = !isInitLoad;
        LoadSceneController.onInit = isInitLoad;
        QueuedPopupViews.SetBackgroundActive(!LoadSceneController.onInit);
        QueuedPopupViews.ShowTarget(this.modelView.GetComponent<PopupView>(), !LoadSceneController.onInit);
        (this.modelView.transform as RectTransform).anchoredPosition = Vector2.zero;
        this.modelView.FileBrowser.ClearOptions();
        sceneBrowseHandler.FilterSceneList();
        modelView.IsCloseActive = !isInitLoad;
        
        CameraController.self.DeselectWithoutEvent();
    }

    public void GenerateSceneList(string[] rawSceneStrings)
    {
        sceneBrowseHandler.GenerateSceneList(rawSceneStrings, false);
        this.modelView.FileBrowser.ClearOptions();
        sceneBrowseHandler.FilterSceneList();
    }
    
    public void GenerateSceneList(ScribeSketch[] sketches)
    {
        sceneBrowseHandler.GenerateSceneList(sketches);
        this.modelView.FileBrowser.ClearOptions();
        sceneBrowseHandler.FilterSceneList();
    }

    /// <summary>
    /// A warning is shown when connected and either loading a local file or not the Photon master
    /// client; accepting disconnects, closes every queued popup and loads the scene.
    /// </summary>
    void OnSceneOptionClicked(SceneFilesBrowseView.SceneFileView fileView)
    {
        if ((sceneBrowseHandler.isLocalFile && Multiplayer.isConnected)
            || (Multiplayer.isConnected && !PhotonNetwork.isMasterClient))
        {
            var p = PopupUtility.CreateParameters();
            p.headerTitle = "Hold On!";
            p.description = "Leaving this property will remove you from this multiplayer session";
            p.btn1Str = "Cancel";
            p.btn2Str = MultiplayerConnectViewModel.leaveMultiplayerText;
            p.btn2Width = 210f;
            p.btn2Method = () =>
            {
                PhotonNetwork.Disconnect();
                QueuedPopupViews.CloseAll();
                LoadSelectedScene(fileView);
            };
            PopupUtility.Show(p, false);
            return;
        }

        this.LoadSelectedScene(fileView);
    }

    /// <summary>
    /// Three gates in order: an entry that is not downloaded only gets an info popup, unsaved
    /// changes open the save or discard dialog that re-enters this method, and otherwise the popup
    /// closes and LoadSceneCB loads data.reference.
    /// </summary>
    void LoadSelectedScene(SceneFilesBrowseView.SceneFileView fileView)
    {
        var cameraController = CameraController.self;

        if (!fileView.data.isDownloaded)
        {
            var p = PopupUtility.CreateParameters();
            p.headerTitle = "Hold On!";
            p.description = "Your scene is currently updating.";
            p.btn2Str = "Ok";
            p.btn2Method = () =>
            {
                QueuedPopupViews.CloseCurrent();
            };
            PopupUtility.Show(p, false);
            return;
        }

        if (SceneModified.isModified)
        {
            PopupUtilityExtensions.ShowSceneHaveChanges(() =>
            {
                OnLeaveWithoutSavingButtonClicked(fileView);
            }, () => {
                OnSaveAndLeaveButtonClicked(fileView);
            });
            return;
        }

        SceneFilesBrowseView.SceneOptionData data = fileView.data;
        Close();    // before the load: a local file loads at once, and a stub's profile choice must stay on top
        cameraController.LoadSceneCB((string)data.reference, data.isAutoSave, data.originalSceneFile, true);
    }

    /// <summary>
    /// Closes the top queued popup, hides the initial background, clears the browser entries and
    /// turns autosave back on.
    /// </summary>
    public void Close()
    {
        var cameraController = CameraController.self;
        QueuedPopupViews.CloseCurrent();
        DestroyInitialBG();

        this.modelView.FileBrowser.ClearOptions();
        cameraController.autoSaveController.EnableAutoSave(true);
    }

    /// <summary>
    /// Ends initial-load mode, so later OpenCommand calls open a closable popup.
    /// </summary>
    public void DestroyInitialBG()
    {
        if (onInit)
        {
            onInit = false;
        }
        
        PopupUtility.HideBackground();
    }

	/// <summary>
	/// The modified flag is cleared first so the re-entered LoadSelectedScene passes the
	/// unsaved-changes gate instead of showing the dialog again.
	/// </summary>
	void OnLeaveWithoutSavingButtonClicked(SceneFilesBrowseView.SceneFileView fileView)
    {
        SceneModified.Clear();
        QueuedPopupViews.CloseAll();
        LoadSelectedScene(fileView);
    }

    /// <summary>
    /// After CheckAlerts, a scene whose path needs the save screen goes through TrySave, which only
    /// closes popups if the clicked entry is the current scene. Otherwise popups close first and
    /// TrySaveAs runs, and its callback discards changes and loads.
    /// </summary>
    void OnSaveAndLeaveButtonClicked(SceneFilesBrowseView.SceneFileView fileView)
    {
        var cameraController = CameraController.self;
        cameraController.saveSceneController.CheckAlerts(()=>{
            var sceneFile = cameraController.GetSceneFile();
            var saveController = cameraController.saveSceneController;
            if(cameraController.newSceneController.IsPathNeedsSaveScreen(sceneFile))
            {
                // Compares the current scene name with the clicked entry's label text, captured
                // before saving starts.
                bool isSameScene = cameraController.sceneName == fileView.mainText.text;
                saveController.TrySave(()=>
                {
                    if(!isSameScene)
                        OnLeaveWithoutSavingButtonClicked(fileView);
                    else
                        QueuedPopupViews.CloseAll();
                });
            }
            else
            {
                QueuedPopupViews.CloseAll();
                saveController.TrySaveAs(()=>
                {
                    OnLeaveWithoutSavingButtonClicked(fileView);
                });
            }
        });
	}
}
