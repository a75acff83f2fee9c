/*
 * Keeps a master list of scene entries loaded from local files, server paths or sketches,
 * optionally merged with auto-save entries, and pushes filtered views of it into a
 * SceneFilesBrowseView. SetupBrowser wires the popup and browser events once; after that, search,
 * sort, group and delete events each end by filtering _allScenes into the browser's viewedScenes
 * and calling ShowOptions. The filter chosen follows SceneFilesBrowseView.groupOrder, or the order
 * passed to the group event. isLocalFile, set by the string-array generate methods, decides how
 * sorting and deletion behave.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

public class SceneBrowseHandler
{
    private SceneFilesBrowseView browser;
    private List<SceneFilesBrowseView.SceneOptionData> _allScenes;
    private List<SceneFilesBrowseView.SceneOptionData> _filteredScenes;

    public PopupView popupView { get; private set; }

    public bool isLocalFile { get; private set; }
    /// <summary>
    /// The ManualSave group filters with the negation of this flag and the AutoSave group uses it
    /// as is.
    /// </summary>
    public bool isAutoSaveScene = true;

    private List<SceneFilesBrowseView.SceneOptionData> tempAllScenes = new List<
        SceneFilesBrowseView.SceneOptionData
    >();

    public SceneBrowseHandler(SceneFilesBrowseView viewer, PopupView popupView)
    {
        _allScenes = new List<SceneFilesBrowseView.SceneOptionData>();
        _filteredScenes = new List<SceneFilesBrowseView.SceneOptionData>();
        browser = viewer;
        this.popupView = popupView;
    }

    public void SetupBrowser()
    {
        // Each call adds handlers again, so calling SetupBrowser twice makes every event run its
        // handler twice.
        browser.onDeleteClicked += onSceneOptionDeleteClicked;
        popupView.onFinishShow += () =>
        {
            browser.ShowOptions();
        };

        browser.searchBar.onTextChanged += OnSearchPatternChanged;
        browser.onSortChanged += OnSortChanged;
        browser.onGroupChanged += OnGroupChanged;
        browser.onDeleteFinished += OnDeleteFinished;
    }

    public void GenerateSceneList(string[] sceneNames = null, bool addToExistingList = false)
    {
        // A null array means the scenes are read from local files.
        isLocalFile = sceneNames == null;
        // When merging, only the auto-save entries of the old list survive, and they are appended
        // after the freshly loaded scenes.
        var previousScenes = addToExistingList ? _allScenes.FindAll(x => x.isAutoSave) : null;

        if (isLocalFile)
        {
            // local path
            _allScenes = SceneFileHelper.GetLocalSavedSceneFiles(browser.SortOrder, null, null);
            Debug.LogError("local path");
        }
        else
        {
            // server path
            _allScenes = SceneFileHelper.GetScenesFromServerPath(sceneNames, browser.SortOrder, false, "");
            Debug.LogError("server path");
        }

        if (previousScenes != null)
        {
            _allScenes.AddRange(previousScenes);
        }
    }

    public void GenerateSceneList(ScribeSketch[] sketches)
    {
        // isLocalFile keeps whatever value the last string-based load set.
        _allScenes = SceneFileHelper.GetScenesFromServerPath(sketches, browser.SortOrder, false, "");
    }

    public void GenerateAutoSaveSceneList(
        string[] autoSaveScenes = null,
        bool addToExistingList = false,
        string url = ""
    )
    {
        // A null array only sets isLocalFile; with a server array the list is rebuilt only when
        // addToExistingList is true.
        isLocalFile = autoSaveScenes == null;

        if (!isLocalFile)
        {
            if (addToExistingList)
            {
                // The current entries are copied before clearing so they end up after the new
                // auto-save entries.
                var previousScenes = new List<SceneFilesBrowseView.SceneOptionData>(_allScenes);
                _allScenes.Clear();
                foreach (string path in autoSaveScenes)
                {
                    string[] fileNameSplit = path.Split('/');
                    string fullPath = Path.GetFileNameWithoutExtension(path);

                    // Each auto-save entry records the scene name it came from, derived from the
                    // file name without its extension.
                    string sourceFileName = GetSourceFileName(fullPath);

                    _allScenes.AddRange(
                        SceneFileHelper.GetScenesFromServerPath(
                            new string[] { path },
                            browser.SortOrder,
                            isAutoSave: true,
                            originalSceneFileName: sourceFileName
                        )
                    );
                }
                _allScenes.AddRange(previousScenes);
            }
        }
    }

    private string GetSourceFileName(string filename)
    {
        // Splits on the auto-save marker and rebuilds the part before the last marker, then drops
        // one more character. For example, "Room-auto-save3" gives "Room",
        // "A-auto-save-B-auto-save1" gives "A-auto-save-B", and "auto-save1" returns "New".
        string[] separator = filename.Split(new string[] { "auto-save" }, StringSplitOptions.None);

        string returnString = string.Empty;
        try
        {
            // With two or more markers, every piece but the last is joined back with the marker
            // between them.
            if(separator.Length > 2)
            {
                for(int i = 0; i < separator.Length; i++)
                {
                    if(i == 0)
                    {
                        returnString = separator[0].Replace("auto-save", "");
                    }
                    else if(i < (separator.Length - 1))
                    {
                        returnString = returnString + "auto-save" + separator[i];
                    }
                }
            }
            else
            {
                returnString = separator[0].Replace("auto-save", "");
            }

            if(returnString.Equals(""))
            {
                return "New";
            }

            returnString = returnString.Remove(returnString.Length - 1);
        }
        catch (Exception e)
        {
            Utils.LogError("Something went wrong in GetAutoSaveFileName(): " + e.Message);
        }

        return returnString;
    }

    /// <summary>
    /// Returns the entries not flagged as auto-save.
    /// </summary>
    public List<SceneFilesBrowseView.SceneOptionData> GetOriginalScenes()
    {
        return _allScenes.FindAll(x => x.isAutoSave == false);
    }

    public void IncludeLocalAutoSavesInSceneList()
    {
    }

    public void FilterSceneList()
    {
        // viewedScenes is refilled in place, so the browser keeps the same list object.
        _filteredScenes = SceneFileHelper.FilterSceneList(_allScenes, browser.searchBar.SearchPattern);

        browser.viewedScenes.Clear();
        browser.viewedScenes.AddRange(_filteredScenes);
        browser.ShowOptions();
    }

	public void FilterSceneAutoSaveList(bool isAutoSaveScene)
	{
        // Filters by the save flag first and then by the search pattern.
        _filteredScenes = SceneFileHelper.FilterSceneSaveList(_allScenes, isAutoSaveScene);
        _filteredScenes = SceneFileHelper.FilterSceneList(_filteredScenes, browser.searchBar.SearchPattern);

        browser.viewedScenes.Clear();
		browser.viewedScenes.AddRange(_filteredScenes);
		browser.ShowOptions();
	}

    public void FilterSceneManualSaveList(bool isAutoSaveScene) {
		// Same steps as FilterSceneAutoSaveList; which group is shown depends only on the flag the
		// caller passes.
		_filteredScenes = SceneFileHelper.FilterSceneSaveList(_allScenes, isAutoSaveScene);
		_filteredScenes = SceneFileHelper.FilterSceneList(_filteredScenes, browser.searchBar.SearchPattern);

		browser.viewedScenes.Clear();
		browser.viewedScenes.AddRange(_filteredScenes);
		browser.ShowOptions();
	}

    public SceneFilesBrowseView.SceneOptionData FindScene(string name)
    {
        // First entry with that mainName, or null if none matches.
        return _allScenes.Find(x => x.mainName == name);
    }

    public void OnDeleteFinished(SceneFilesBrowseView.SceneOptionData data)
    {
        if (data != null)
        {
            // Looks the entry up again by name so that Remove gets the object held in _allScenes;
            // if there is no match, the null passed to Remove changes nothing.
            data = FindScene(data.mainName);
        }
        _allScenes.Remove(data);

        if (SceneFilesBrowseView.groupOrder == SceneGroupOrder.NoGroup)
        {
            FilterSceneList();
        }
        else if (SceneFilesBrowseView.groupOrder == SceneGroupOrder.ManualSave)
        {
            FilterSceneManualSaveList(!isAutoSaveScene);
        }
        else
        {
            FilterSceneAutoSaveList(isAutoSaveScene);
        }
    }

    public void OnSearchPatternChanged(string text)
    {
        // Text changes are ignored while the search bar is hidden.
        if (browser.searchBar.gameObject.activeInHierarchy)
        {
            if (SceneFilesBrowseView.groupOrder == SceneGroupOrder.NoGroup)
            {
                FilterSceneList();
            }
            else if (SceneFilesBrowseView.groupOrder == SceneGroupOrder.ManualSave)
            {
                FilterSceneManualSaveList(!isAutoSaveScene);
            }
            else
            {
                FilterSceneAutoSaveList(isAutoSaveScene);
            }
        }
    }

    public void OnSortChanged(SceneSortOrder order)
    {
        SortSceneList(order);

        if (SceneFilesBrowseView.groupOrder == SceneGroupOrder.NoGroup)
        {
            FilterSceneList();
        }
        else if (SceneFilesBrowseView.groupOrder == SceneGroupOrder.ManualSave)
        {
            FilterSceneManualSaveList(!isAutoSaveScene);
        }
        else
        {
            FilterSceneAutoSaveList(isAutoSaveScene);
        }
    }

    /// <summary>
    /// Branches on the order passed in rather than on SceneFilesBrowseView.groupOrder.
    /// </summary>
    public void OnGroupChanged(SceneGroupOrder order)
    {
        if (order == SceneGroupOrder.NoGroup)
        {
            FilterSceneList();
        }
        else if (order == SceneGroupOrder.ManualSave)
        {
            FilterSceneManualSaveList(!isAutoSaveScene);
        }
        else
        {
            FilterSceneAutoSaveList(isAutoSaveScene);
        }
    }


    private void SortSceneList(SceneSortOrder order)
    {
        // Local lists and name sorting only reorder the list; server lists sorted another way are
        // reloaded first.
        if (!isLocalFile)
        {
            if (order == SceneSortOrder.Name)
            {
                SceneFileHelper.SortSceneList(browser.SortOrder, ref _allScenes);
            }
            else
            {
                // Reloads sketch file names from the current user's local database, if it has one.
                ScribeLocalDBHandler db = new ScribeLocalDBHandler(MainSystem.login.currentUserId);
                if (db.CheckUserDatabase())
                {
                    var sketches = db.GetUserSketchFilenames();
                    // A non-null array marks the list as server-based, and true keeps the existing
                    // auto-save entries.
                    GenerateSceneList(sketches.ToArray(), true);
                }
            }

            SceneFileHelper.SortSceneList(browser.SortOrder, ref _allScenes);
        }
        else
        {
            SceneFileHelper.SortSceneList(browser.SortOrder, ref _allScenes);
        }
    }

    void onSceneOptionDeleteClicked(SceneFilesBrowseView.SceneFileView fileView)
    {
        var cc = CameraController.self;
        var data = fileView.data;
        // The entry's reference is cast to a file path; any other type throws here.
        string fileName = (string)data.reference;

        bool isClassroomFile = false;
        if (isLocalFile)
        {
            var fileInfo = new FileInfo(fileName);
            // Local files marked read-only count as classroom files and are refused.
            isClassroomFile = fileInfo.IsReadOnly;
        }

        if (isClassroomFile)
        {
            PopupUtility.Show(
                "Oops!",
                "You do not have permission to delete this walkthrough",
                "Got It!",
                null,
                475
            );
            return;
        }
        else if ((!fileView.data.isAutoSave) && (!isLocalFile)) {
            PopupUtility.Show(
                "Oops!",
                "Deleting a walkthrough is currently unavailable",
                "Got It!",
                null,
                475
            );
            return;
        }

        // "Cancel" closes with no action, and only "Delete" runs the handler below.
        PopupUtility.Show(
            "Hold On!",
            "Are you sure you want to delete this walkthrough?",
            "Cancel",
            null,
            "Delete",
            () =>
            {
                //If auto save on mobile and want to delete the file
                if(Application.platform == RuntimePlatform.Android && cc.portalHandler != null && cc.portalHandler.IsPortal) {
                    // On this path only auto-save entries are deleted on the server; other entries
                    // go straight to the animation.
                    if (fileView.data.isAutoSave) {
                        cc.portalHandler.DeleteAllAutoSaveOfSceneInServer(fileView.data.originalSceneFile, "");

                        // On error the handler returns before the animation, so the entry stays
                        // listed.
                        if (cc.portalHandler.IsDownloadError) {
                            NotificationController.ShowPersistent("Error in deleting file.");
                            return;
                        }
                    }
                } else {
                    File.Delete(fileName);
                }
                
                // The entry leaves _allScenes only in OnDeleteFinished, not here.
                browser.StartDeleteAnimation(fileView, data);
            },
            475
        );
    }
}
