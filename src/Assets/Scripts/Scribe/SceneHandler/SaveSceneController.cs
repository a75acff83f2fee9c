/*
 * Saves the current scene. The public entry points run the optional scene alerts and the address
 * prompt, then either save straight under the current scene name or open a save-as popup whose
 * save button calls back into the same save routine. The popup view is built lazily from a
 * Resources prefab, together with a browse handler that fills its file list. A successful save
 * clears the modified state, uploads to the portal server on WebGL, copies the file into the
 * logged-in user's local sketch store and may sync it online. An optional success callback is held
 * in a field and run once, either after the confirmation popup closes or from OnExportFinished.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Walkthrough2D;

public class SaveSceneController : MonoBehaviour
{
    SaveSceneModelView m_modelView;

    /// <summary>
    /// Uses the cached view if there is one, then looks for one already in the scene. Only when
    /// both fail does it instantiate the prefab and set up the browse handler for that instance.
    /// </summary>
    public SaveSceneModelView modelView
    {
        get
        {
            if (m_modelView == null)
            {
                if ((m_modelView = FindObjectOfType<SaveSceneModelView>()) == null)
                {
                    GameObject saveSceneModelViewPrefab = Resources.Load<GameObject>("UI/SaveScenePopup");
                    m_modelView = Instantiate(saveSceneModelViewPrefab).GetComponent<SaveSceneModelView>();
                    sceneBrowseHandler = new SceneBrowseHandler(m_modelView.FileBrowser, m_modelView.GetComponent<PopupView>());
                    // The new popup starts hidden; OpenSaveAsScreen shows it through
                    // QueuedPopupViews.ShowTarget.
                    m_modelView.gameObject.SetActive(false);

                    sceneBrowseHandler.SetupBrowser();

                    // The popup is parented under the popup queue, and its anchored position is
                    // zeroed so it sits on its parent's anchor point.
                    QueuedPopupViews.SetChild(m_modelView.transform);
                    m_modelView.GetComponent<RectTransform>().anchoredPosition = Vector2.zero;
                }
            }
            return m_modelView;
        }
    }

    SceneBrowseHandler sceneBrowseHandler;

    const float FIND_COMPONENTS_DELAY = 0.15f;

    [SerializeField] Sprite _tickSprite;
    Sprite tickSprite
    {
        get
        {
            // Uses the inspector-assigned sprite if there is one, otherwise loads it from
            // Resources once and caches it in the serialized field.
            return _tickSprite ?? (_tickSprite = Resources.Load<Sprite>("Images/DefaultUI/tick"));
        }
    }

    [SerializeField] Sprite _xSprite;
    Sprite xSprite
    {
        get
        {
            return _xSprite ?? (_xSprite = Resources.Load<Sprite>("Images/DefaultUI/x_mark"));
        }
    }

	/// <summary>
	/// Handles both the direct save path and the save-as popup's save button. The autosave tag is
	/// turned off before writing and restored only when the write fails, so a failed attempt leaves
	/// the tag as it was.
	/// </summary>
	void OnSaveReceived(string filename)
    {
        CameraController cc = CameraController.self;

        bool isAutoSave = cc.isAutoSave;
        if (isAutoSave)
            cc.TagAsAutoSave(false);

        string scenePath = cc.GetSceneFile(filename);
        bool saveSuccess = cc.SaveScene(scenePath);

        if (saveSuccess)
        {
            // Once the scene is no longer flagged as new, DoSaveScreen takes the direct-save path
            // instead of opening save-as.
            cc.newSceneController.SetIsNewScene(false);
            cc.DisplaySceneName(filename);

            PopupUtility.Show(new PopupUtility.PopupParameters
            {
                iconSprite = tickSprite,
                description = "File Saved",
                windowWidth = 250f,
                autoHideDur = 1f
            });

            if (saveSuccessFinishDelegate != null)
            {
                // The callback waits for three things in turn: the confirmation popup finishing
                // its show, that popup closing, and then one more frame. Each handler removes
                // itself, so the chain fires only once.
                var popupUtility = QueuedPopupViews.Peak() ?? PopupUtility.instance;

                Action onFinishShow = null;

                onFinishShow = () =>
                {
                    popupUtility.onFinishShow -= onFinishShow;

                    Action onFinishClose = null;
                    onFinishClose = () =>
                    {
                        Utils.CallMethodNextFrame(() =>
                        {
                            // While an export is running, the delegate stays in the field so that
                            // OnExportFinished can run it later.
                            if (cc.preview.IsExporting == false)
                            {
                                QueuedPopupViews.CloseCurrent();

                                saveSuccessFinishDelegate();
                                saveSuccessFinishDelegate = null;
                            }
                        });

                        popupUtility.onFinishClose -= onFinishClose;
                    };

                    popupUtility.onFinishClose += onFinishClose;
                };

                popupUtility.onFinishShow += onFinishShow;
            }
            else
            {
                // With no callback pending, every queued popup is closed at once, including the
                // save-as popup.
                QueuedPopupViews.CloseAll();
            }

            SceneModified.Clear();
            SaveFileSuccess(filename);
            RoomLabelSetting.SaveAttributeSettingsData();
        }
        else
        {
            if (isAutoSave)
                cc.TagAsAutoSave(isAutoSave);

            // Retry calls this method again with the same filename, so each failure can start
            // another attempt.
            PopupUtility.Show(xSprite, "Save Failed", "Retry", () =>
            {
                OnSaveReceived(filename);
            }, 250f);
        }
    }

    /// <summary>
    /// The delegate is cleared after it is called, so it runs only once whether this path or the
    /// popup-close path reaches it first.
    /// </summary>
    void OnExportFinished()
    {
        if (saveSuccessFinishDelegate != null)
        {
            saveSuccessFinishDelegate();
            saveSuccessFinishDelegate = null;
        }
    }

    /// <summary>
    /// Set by OpenSaveScreen and OpenSaveAsScreen, and null when the caller gave no success action.
    /// </summary>
    Action saveSuccessFinishDelegate;

    /// <summary>
    /// Runs after a successful write and works out the same scene path from the filename as
    /// OnSaveReceived does.
    /// </summary>
    public void SaveFileSuccess(string filename)
    {
        CameraController cc = CameraController.self;
        string scenePath = cc.GetSceneFile(filename);

        // In a WebGL portal build, the sketch is uploaded and then server autosaves are deleted,
        // keyed by the saved filename for a normal save or by originalSceneFileName when the
        // autosave flag is set.
        if (Application.platform == RuntimePlatform.WebGLPlayer
            && cc.portalHandler != null && cc.portalHandler.IsPortal)
        {
            cc.portalHandler.SendSketchToServer(scenePath);

            if(!cc.isAutoSave)
            {
                cc.portalHandler.DeleteAllAutoSaveOfSceneInServer(filename);
            }
            else
            {
                cc.portalHandler.DeleteAllAutoSaveOfSceneInServer(cc.originalSceneFileName);
            }
        }

        // Without a login session, localUserDBReady stays false and both the local copy and the
        // sync are skipped.
        int userID = 0;
        ScribeLocalDBHandler localDBHandler = null;
        bool localUserDBReady = false;

        if (MainSystem.login.currentSession != null)
        {
            userID = MainSystem.login.currentSession.userid;
            localDBHandler = new ScribeLocalDBHandler(userID);

            localUserDBReady = localDBHandler.CheckUserDatabase();
        }

        if (localUserDBReady)
        {
            // Copy File to prepare for saving local copy
            string destinationFilePath = localDBHandler.UserSketchesPath + "/" + Path.GetFileName(scenePath);
            // Writes the scene a second time into the user's sketches folder under the same file
            // name; for example, a path ending in "House" becomes UserSketchesPath + "/House".
            bool copySuccess = cc.SaveScene(destinationFilePath);

            if (copySuccess)
            {
                // Save Sketch into user's local DB and register the sketch filepath in the user's local DB
                var savedSketch = localDBHandler.SaveUserSketch(Path.GetFileName(scenePath));

                // Sync Sketch to online Scribe server
                if (savedSketch != null && MainSystem.login.connection.isConnectedOnline)
                {
                    // Sync happens only when the local record was created and the connection is
                    // online. The settings database is checked before the portal user is looked up
                    // by ID.
                    ScribeUserDBHandler userDBHandler = new ScribeUserDBHandler();
                    ScribeServerSyncHandler syncHandler = new ScribeServerSyncHandler();
                    userDBHandler.CheckSettingsDatabase();
                    ScribePortalUser currentUser = userDBHandler.GetPortalUserByID(userID);
                    syncHandler.UserSynchronize(currentUser);
                }

            }
        }

        SceneModified.Clear();
    }

    /// <summary>
    /// Saves under the given name directly, with no alerts, no address prompt and no popup.
    /// </summary>
    public void SaveBlankScene(string fileName)
    {
        OnSaveReceived(fileName);
    }

    /// <summary>
    /// Each check runs only if user prefs have data and that alert is enabled, and each one appends
    /// its messages to logs. With two logs A and B, the description becomes "Your scene has the
    /// following alerts:\n\n * A\n * B".
    /// </summary>
    public void CheckAlerts(Action action)
    {
        List<string> logs = new List<string>();

        if (MainSystem.userPrefs.hasData)
        {
            if (MainSystem.userPrefs.duplicateRoomNameAlert)
            {
                ArchRoom.CheckDuplicateRoomNames(logs);
            }

            if (MainSystem.userPrefs.inaccessibleRoomAlert)
            {
                ArchRoom.CheckInaccessibleRooms(logs);
            }

            if (MainSystem.userPrefs.missingExteriorWindowAlert)
            {
                ArchRoom.CheckMissingExteriorWindows(logs);
            }
        }

        if (logs.Count > 0)
        {
            PopupUtility.PopupParameters parameters = PopupUtility.CreateParameters();
            parameters.headerTitle = "Hold On!";
            parameters.description = "Your scene has the following alerts:\n";
            for (int i = 0; i < logs.Count; i++)
            {
                parameters.description += "\n * " + logs[i];
            }
            parameters.btn1Str = "Cancel";
            parameters.btn2Str = "Proceed";

            parameters.btn1Method = () =>
            {
                QueuedPopupViews.CloseAll();
            };

            parameters.btn2Method = () =>
            {
                QueuedPopupViews.CloseAll();
                action();
            };
            PopupUtility.Show(parameters);
        }
        else
        {
            // With no alerts, the popups are closed and the action runs at once; Cancel on the
            // alert popup closes everything without running it.
            QueuedPopupViews.CloseAll();
            action();
        }
    }

    /// <summary>
    /// This should be on the Scribe Bar (not the overflow menu). It will check for address, and if not found, open the its UI
    /// </summary>
    public void OnClickSaveExternal(bool hasAddressLookUp, bool hasRoomNameCheck)
    {
        // When offline, the address prompt is skipped and alerts are always checked. When online,
        // the two flags choose alerts, the address prompt, both, or neither.
        if (MainSystem.login.connection.isConnectedOnline == false)
        {
            CheckAlerts(DoSaveScreen);
        }
        else
        {
            if (hasAddressLookUp && hasRoomNameCheck)
            {
                CheckAlerts(() =>
                {
                    // A true result means the address form is open and will run DoSaveScreen when
                    // it closes; false means an address already exists, so the save proceeds now.
                    if (!TryShowAddressUI(DoSaveScreen)) // will do the "next action" delegate if it doesn't have an address
                    {
                        DoSaveScreen();
                    }
                });
            }
            else
            {
                if (hasAddressLookUp)
                {
                    if (!TryShowAddressUI(DoSaveScreen)) // will do the "next action" delegate if it doesn't have an address
                    {
                        DoSaveScreen(); // if it has an address already, then just go to the "normal save tab" 
                    }
                }
                else
                {
                    if (hasRoomNameCheck)
                    {
                        CheckAlerts(() =>
                        {
                            DoSaveScreen();
                        });
                    }
                    else
                    {
                        DoSaveScreen();
                    }
                }
            }
        }
    }
    /// <summary>
    /// Does the same as OnClickSaveExternal with both flags set.
    /// </summary>
    public void OnClickSave()
    {
        if (MainSystem.login.connection.isConnectedOnline == false)
        {
            CheckAlerts(DoSaveScreen);
        }
        else
        {
            CheckAlerts(() =>
            {
                if (TryShowAddressUI(DoSaveScreen) == false) // will do the "next action" delegate if it doesn't have an address
                {
                    DoSaveScreen();
                }
            });

        }
    }

    /// <summary>
    /// Requires a callback. It skips the alerts and saves directly under the current scene name,
    /// even for a new scene.
    /// </summary>
    public void TrySave(Action onSaveSuccess)
    {
        if (onSaveSuccess == null)
        {
            Debug.LogError("OnSave can't be called without delegates");
            return;
        }

        Action action = () =>
        {
            OpenSaveScreen(onSaveSuccess);
        };

        if (TryShowAddressUI(action) == false)
        {
            action();
        }
    }

    /// <summary>
    /// A new scene is sent to save-as so the user picks a name; otherwise it saves under the
    /// existing name.
    /// </summary>
    void DoSaveScreen()
    {
        if (CameraController.self.newSceneController.isNewScene)
        {
            NullOpenSaveAsScreen();
        }
        else
        {
            OpenSaveScreen(null);
        }
    }

    /// <summary>
    /// Returns true only when it opened the address form, which then owns the continuation.
    /// </summary>
    bool TryShowAddressUI(Action onAddressClosed)
    {
        var property = MainSystem.addressProperty;
        if (property.hasAssignedAddress == false)
        {
            property.ShowAddAddress(onAddressClosed);
            return true;
        }
        return false;
    }

    void OpenSaveScreen(Action onSaveSuccess)
    {
        var cc = CameraController.self;

        // This file list is a snapshot taken now, so IsFilenameExisting checks against it rather
        // than the current folder contents.
        List<SceneFilesBrowseView.SceneOptionData> scenes = SceneFileHelper.GetLocalSavedSceneFiles(modelView.FileBrowser.SortOrder);

        modelView.IsFilenameExisting = () => scenes.Find(x => x.mainName == modelView.targetFilename) != null;
        // Clearing the popup's save button means it cannot trigger a second save; the save below
        // happens without showing the popup.
        modelView.OnSaveClicked = null;
        saveSuccessFinishDelegate = onSaveSuccess;

        OnSaveReceived(cc.sceneName);
    }

    public void OnClickSaveAs()
    {
        if (MainSystem.login.connection.isConnectedOnline == false)
        {
            CheckAlerts(NullOpenSaveAsScreen);
        }
        else
        {
            CheckAlerts(() =>
            {
                if (TryShowAddressUI(NullOpenSaveAsScreen) == false) // will do the "next action" delegate if it doesn't have an address
                {
                    NullOpenSaveAsScreen();
                }
            });
        }
    }

    /// <summary>
    /// Requires a callback. It skips the alerts, prompts for an address if needed, then opens
    /// save-as.
    /// </summary>
    public void TrySaveAs(Action onSaveSuccess)
    {
        if (onSaveSuccess == null)
        {
            Debug.LogError("OnSaveAs can't be called without delegates");
            return;
        }

        Action action = () =>
        {
            OpenSaveAsScreen(onSaveSuccess);
        };

        if (TryShowAddressUI(action) == false)
        {
            action();
        }
    }

    void NullOpenSaveAsScreen()
    {
        OpenSaveAsScreen(null);
    }

    /// <summary>
    /// When online with no assigned address, it returns without showing anything. This includes the
    /// case where the address form's close callback arrives and no address has been set.
    /// </summary>
    void OpenSaveAsScreen(Action onSaveSuccess)
    {
        var online = MainSystem.login.connection.isConnectedOnline;
        if (MainSystem.addressProperty.hasAssignedAddress == false && online)
        {
            return;
        }

        QueuedPopupViews.ShowTarget(modelView.GetComponent<PopupView>(), true);

        CameraController cc = CameraController.self;

        modelView.FileBrowser.ClearOptions();

        // After a startup login, the list holds only the user's registered sketches. If userID is
        // negative or the database check fails, the list stays cleared.
        if (MainSystem.isStartupLogin == true)
        {
            int userID = MainSystem.login.currentUserId;
            if (userID >= 0)
            {
                ScribeLocalDBHandler localDBHandler = new ScribeLocalDBHandler(userID);
                if (localDBHandler.CheckUserDatabase())
                {
                    List<string> localSketchFiles = localDBHandler.GetUserSketchFilenames();
                    sceneBrowseHandler.GenerateSceneList(localSketchFiles.ToArray());
                }
            }
        }
        else
        {
            sceneBrowseHandler.GenerateSceneList();
        }

        sceneBrowseHandler.FilterSceneList();
        modelView.SetCurrentSceneName(cc.sceneName, null);

        // The existence check goes through the browse handler's current list instead of a
        // snapshot.
        modelView.IsFilenameExisting = () => sceneBrowseHandler.FindScene(modelView.targetFilename) != null;
        saveSuccessFinishDelegate = onSaveSuccess;
        modelView.FileBrowser.OnOpen();
        // The save button is assigned last, so pressing it calls OnSaveReceived with the filename
        // the user chose.
        modelView.OnSaveClicked = OnSaveReceived;
    }
}
