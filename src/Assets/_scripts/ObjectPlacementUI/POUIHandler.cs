/*
 * Builds the data behind the place-objects menu. It creates one tab per folder under the object
 * browser root, plus fixed Doors, Windows and Tools tabs. Each tab gets content items and icon
 * sprites, which are cached in dictionaries keyed by POType. DownloadObjects selects a tab and
 * fills contentItems and contentIcons, then raises the finish callbacks. Openings and tools come
 * from in-memory prototypes, and other tabs come from the cache or from the browser tree plus a
 * downloaded thumbnail bundle. AddButtonListener wires each content button's pointer-up to drop,
 * pick up or select items. CachedAssetBundles preloads every thumbnail bundle and then every
 * object bundle.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;


public class POUIHandler : MonoBehaviour
{
    public System.Action OnFinishedDownloadTabItem;
    /// <summary>
    /// Raised once contentItems holds the selected tab's items; menu code is expected to build
    /// buttons at that point.
    /// </summary>
    public System.Action OnFinishedDownloadContentItem;
    /// <summary>
    /// Raised once contentIcons holds the selected tab's sprites, after which SetContentButtonIcon
    /// can pair them with buttons.
    /// </summary>
    public System.Action OnFinishedDownloadThumbnail;
    /// <summary>
    /// Raised when DonwloadObjectsCache finishes; CachedAssetBundles replaces it only when given a
    /// non-null callback.
    /// </summary>
    public System.Action OnFinishedDownloadCache;
    
    public List<FolderMenuItem> tabItems = new List<FolderMenuItem>();
    /// <summary>
    /// contentItems, contentIcons and contentButtons are matched by index, so they must be filled
    /// in the same order for icons and selection to land on the right buttons.
    /// </summary>
    public List<ObjectMenuItem> contentItems = new List<ObjectMenuItem>();
    public List<Sprite> contentIcons = new List<Sprite>();
    private List<DragAndDropUI> contentButtons = new List<DragAndDropUI>();

    /// <summary>
    /// The first list stored under a POType stays there, because both Add...ToDictionary methods
    /// only add when the key is absent; later fills do not update it until DownloadAllObjectData
    /// clears the dictionaries.
    /// </summary>
    private Dictionary<POType, List<ObjectMenuItem>> contentItemDictionary = new Dictionary<POType, List<ObjectMenuItem>>();
    private Dictionary<POType, List<Sprite>> contentIconDictionary = new Dictionary<POType, List<Sprite>>();

    /// <summary>
    /// Holds the enumerator most recently started by this handler; every start reassigns it, so
    /// StopCoroutine only reaches the latest one.
    /// </summary>
    private IEnumerator downloadCoroutine;
    /// <summary>
    /// Must be set before FillTabContent or AddContentIconsToDictionary run, since those methods
    /// read these keys to decide where the copies are stored.
    /// </summary>
    private POType currentContentType;
    private POType currentContentIconType;
    /// <summary>
    /// Set by CatchThumbnailError when a bulk thumbnail download throws, and reset at the start of
    /// CachedAssetBundles.
    /// </summary>
    public bool hasErrorDownloadingObjects = false;
    /// <summary>
    /// Object created by the last tap on an unselected object button; the next tap removes it from
    /// the scene through CameraController before acting.
    /// </summary>
    private GameObject _lastInstantiatedItem;

    private string previousItemName = string.Empty;

    /// <summary>
    /// Empty body, so every message passed here is discarded.
    /// </summary>
    private void Log(string str)
    {
    }

    /// <summary>
    /// DownloadAllObjectData has no yield before its end, so Unity runs all of it inside this
    /// StartCoroutine call and the tabs exist when the call returns.
    /// </summary>
    public void InitializeDownloadData()
    {
        // While creating panel, we download all the menu items's data 
        downloadCoroutine = DownloadAllObjectData();
        if (downloadCoroutine != null)
        {
            StopCoroutine(downloadCoroutine);
        }
        StartCoroutine(downloadCoroutine);
    }

    /// <summary>
    /// Because DownloadAllObjectData always adds the three fixed tabs, this becomes true as soon as
    /// that method has run once.
    /// </summary>
    public bool IsPlaceObjectTypeLoaded()
    {
        return tabItems.Count > 0;
    }
    
    /// <summary>
    /// Static, so it is shared by every handler instance. It records the folder of the selected
    /// tab; browser tabs store it with a trailing "/" so DownloadThumbnailBundle can tell whether
    /// its result is still wanted.
    /// </summary>
    static string currentFolder = "";

    /// <summary>
    /// Rebuilds everything from scratch by clearing the current lists, both caches and the tabs. It
    /// then adds a tab per folder child of the found node, followed by the fixed tabs, and fills
    /// content for every tab. Browser tabs get an empty path, which is why DownloadObjects falls
    /// back to their label.
    /// </summary>
    IEnumerator DownloadAllObjectData(string folderName = null, bool hasSubItem = false)
    {
        Clear();
        contentItemDictionary.Clear();
        contentIconDictionary.Clear();
        tabItems.Clear();

        // Add the folder menu items to the list.
        ObjectBrowserNode foundNode = ObjectBrowserNode.FindPath(folderName);
        if (foundNode != null && foundNode.children != null)
        {
            for (int i = 0; i < foundNode.children.Count; i++)
            {
                ObjectBrowserNode child = foundNode.children[i];
                // Only folders become tabs here; files under the root are handled per tab by
                // FillTabContent.
                if (child.IsFolder())
                {
                    POType objectType = POMenuHelper.FolderNameToType(child.name);
                    AddTabItem(child.name, string.Empty, objectType);
                    Log(child.name + " added");
                }
            }
        }

        // Add door menu item on the tab list
        AddTabItem("Doors", OpeningHandler.DOOR_FOLDER_PATH, POType.DOOR);

        // Add window menu item on the tab list
        AddTabItem("Windows", OpeningHandler.WINDOW_FOLDER_PATH, POType.WINDOW);

        // Add tool menu item on the tab list
        AddTabItem("Tools", DampnessData.TOOLS_FOLDER_PATH, POType.TOOLS);
        
        // After adding, download all the content items

        DownloadAllContentData();
        yield break;
    }

    /// <summary>
    /// Replaces the current items with one Object item per non-folder child of the named node and
    /// stores a copy under currentContentType. For example, a node with one subfolder and two files
    /// yields two items. If the node is not found, an empty list is cached for that type.
    /// </summary>
    void FillTabContent(string folderName)
    {
        Clear();

        ObjectBrowserNode foundNode = ObjectBrowserNode.FindPath(folderName);
        if (foundNode != null && foundNode.children != null)
        {
            for (int i = 0; i < foundNode.children.Count; i++)
            {
                ObjectBrowserNode child = foundNode.children[i];
                if (!child.IsFolder())
                {
                    AddContentItem(ObjectMenuItem.Type.Object, child.name);
                }
            }
        }
        AddContentItemsToDictionary();
    }

    /// <summary>
    /// Fills each tab in turn, so when the loop ends contentItems holds only the last tab's items,
    /// while every tab's items are kept in contentItemDictionary.
    /// </summary>
    void DownloadAllContentData()
    {
        for (int i = 0; i < tabItems.Count; i++)
        {
            // FillTabContent stores under currentContentType, so the key has to be set before the
            // fill.
            currentContentType = tabItems[i].type;
            string folderName = tabItems[i].name;
            FillTabContent(folderName);
        }
    }

    public void DownloadObjects(int index)
    {   
        // No bounds check; an index outside tabItems throws ArgumentOutOfRangeException.
        FolderMenuItem currentTabItem = tabItems[index];
        string folderName = currentTabItem.path;
        string label = currentTabItem.name;

        currentContentIconType = currentContentType = currentTabItem.type;

        // Door and window tabs are filled from prototype arrays rather than the browser tree. The
        // empty opening is added first so it sits at index 0. Each prototype adds its item and its
        // icon together, which keeps the two lists aligned.
        if (OpeningHandler.IsRelatedPath(folderName))
        {
            Clear();
            currentFolder = folderName;
            if (OpeningHandler.IsDoorPath(folderName))
            {
                ArchDoorPrototype[] archTypes = ArchDoorTypes.basicDoors.all;
                AddOpeningOnMenu(ArchEmptyOpeningTypes.emptyOpenings.doorOpening);
                AddOpeningOnMenu(archTypes);
            }
            else if (OpeningHandler.IsWindowPath(folderName))
            {
                ArchWindowPrototype[] archTypes = ArchWindowTypes.basicWindows.allTypes;
                AddOpeningOnMenu(ArchEmptyOpeningTypes.emptyOpenings.windowOpening);
                AddOpeningOnMenu(archTypes);
            }

            // Both lists are already complete here, but the listeners are invoked on the following
            // frame via Utils.CallMethodNextFrame.
            Utils.CallMethodNextFrame(() =>
            {
                if (OnFinishedDownloadContentItem != null)
                {
                    OnFinishedDownloadContentItem();
                }

                if (OnFinishedDownloadThumbnail != null)
                {
                    OnFinishedDownloadThumbnail();
                }
            });
        }
        else if (currentTabItem.type == POType.TOOLS)
        {
            Clear();
            currentFolder = folderName;
            AddToolOnMenu();

            Utils.CallMethodNextFrame(() =>
            {
                if (OnFinishedDownloadContentItem != null)
                {
                    OnFinishedDownloadContentItem();
                }

                if (OnFinishedDownloadThumbnail != null)
                {
                    OnFinishedDownloadThumbnail();
                }
            });
        }
        else
        {
            // Browser tabs carry an empty path, so the folder comes from the label. For example,
            // the label "Chairs" gives folderName "chairs" and currentFolder "chairs/".
            folderName = label.ToLower();
            currentFolder = folderName + "/";

            if (contentItemDictionary.ContainsKey(currentContentType) && contentItemDictionary[currentContentType].Count > 0)
            {
                Clear();
                // A copy is taken so that later Clear calls on contentItems do not empty the
                // cached list.
                contentItems = new List<ObjectMenuItem>(contentItemDictionary[currentContentType]);

                if (OnFinishedDownloadContentItem != null)
                {
                    OnFinishedDownloadContentItem();
                }

                // Stops the last-started download so a bundle still loading for an earlier
                // selection cannot append icons after the cached ones are shown.
                if (downloadCoroutine != null)
                {
                    StopCoroutine(downloadCoroutine);
                }
                if (contentIconDictionary.ContainsKey(currentContentIconType) && contentIconDictionary[currentContentIconType].Count > 0)
                {
                    contentIcons = new List<Sprite>(contentIconDictionary[currentContentIconType]);

                    if (OnFinishedDownloadThumbnail != null)
                    {
                        OnFinishedDownloadThumbnail();
                    }

                    if (downloadCoroutine != null)
                    {
                        StopCoroutine(downloadCoroutine);
                    }
                }
                else
                {
                    // Items came from the cache but icons did not, so only the thumbnail bundle is
                    // fetched; it raises OnFinishedDownloadThumbnail itself.
                    DownloadThumbnails(folderName);
                }
            }
            else
            {

                // Nothing cached for this type, so the items are filled from the browser tree, the
                // content callback is raised, and the thumbnail download is started.
                downloadCoroutine = DownloadObjectsCoroutine(folderName);
                if (downloadCoroutine != null)
                {
                    StopCoroutine(downloadCoroutine);
                }
                StartCoroutine(downloadCoroutine);
            }
        }
        // Runs for every branch, after the new tab's content has been set up or requested.
        CameraController.self.DropCurrentObjectIfNotSelected();
    }

    void AddToolOnMenu()
    {
        AddDampnessDataTool();
    }

    /// <summary>
    /// Adds the single tool entry as a Tool item with its ID and display name, plus its icon from
    /// DampnessData's texture, keeping items and icons aligned.
    /// </summary>
    void AddDampnessDataTool()
    {
        var iconName = DampnessData.ID_NAME;
        var texture = DampnessData.TEXTURE_2D;

        AddContentItem(ObjectMenuItem.Type.Tool, iconName, DampnessData.ICON_NAME);
        var icon = CreateIcon(iconName, texture);
        contentIcons.Add(icon);
    }

    /// <summary>
    /// Contains no yield before its end, so it completes within the StartCoroutine call that starts
    /// it.
    /// </summary>
    IEnumerator DownloadObjectsCoroutine(string folderName)
    {
        FillTabContent(folderName);

        if (OnFinishedDownloadContentItem != null)
        {
            OnFinishedDownloadContentItem();
        }
        DownloadThumbnails(folderName);
        yield break;
    }

    public void DownloadThumbnails(string name)
    {
        // A version of 0 makes DownloadThumbnailBundle take the LoadFromCacheOrDownload path,
        // since that path is used for any version of 0 or more.
        int version = 0;
        
        downloadCoroutine = DownloadThumbnailBundle(name, version);
        if (downloadCoroutine != null)
        {
            StopCoroutine(downloadCoroutine);
        }
        StartCoroutine(downloadCoroutine);
    }

    public IEnumerator DownloadThumbnailBundle(string bundleName, int version = -1, bool isDownloadAll = false)
    {
        CameraController cc = CameraController.self;

        /*
         * Important: the caller may use state invalidated during in-between code,
         * So always use case/underscore name to identify which object you are working with
         */
        string origFolder = bundleName;
        bundleName = bundleName.ToLower();

        // An optional artificial delay configured on CameraController.
        if (cc.thumbnailDownloadLatency > 0)
        {
            yield return new WaitForSeconds(cc.thumbnailDownloadLatency);
        }

        string webPrefix = CameraController.GetBundleFolderName(false) + "/";
        // Waits a frame at a time until Unity's cache is usable before any cached download.
        while (!Caching.ready)
        {
            yield return null;
        }

        bundleName = CameraController.ToThumbnailAssetName(bundleName);
        string url = Utils.EscapeForWWW(webPrefix + bundleName);

        WWW www;
        if (version >= 0)
        {
            www = WWW.LoadFromCacheOrDownload(url, version);
        }
        else
        {
            www = new WWW(url);
        }

        using (www)
        {
            yield return www;
            // The thrown exception ends this coroutine; in bulk mode CatchThumbnailError turns it
            // into a notification and sets the error flag.
            if (!string.IsNullOrEmpty(www.error))
            {
                Utils.LogError("WWW download error: " + www.error);
                Utils.LogError("  URL: " + url);
                throw new Exception("WWW download error: " + www.error);
            }

            if (Caching.IsVersionCached(url, version))
            {
                yield return null;
            }

            // Appends "/" to match the form stored in currentFolder, so "chairs" compares equal to
            // "chairs/"; an empty name is left unchanged.
            if (origFolder != "")
            {
                origFolder += "/";
            }
            // Discards the result if the user switched tabs during the download. For example, a
            // download started for "chairs/" stops here once currentFolder has become "tables/".
            // Bulk mode skips this check.
            if (!isDownloadAll && origFolder != currentFolder)
            {
                yield break;
            }

            AssetBundle bundle = www.assetBundle;
            if (bundle == null)
            {
                throw new Exception("Failed to download bundle, but WWW gave no error");
            }

            // Each texture in the bundle becomes one sprite appended to contentIcons, in the order
            // LoadAllAssets returns them; SetContentButtonIcon later pairs them with buttons by
            // index.
            var assets = bundle.LoadAllAssets<Texture2D>();
            foreach (var asset in assets)
            {
                var textureObj = asset;
                if (textureObj != null)
                {
                    var icon = CreateIcon(textureObj.name, textureObj);
                    contentIcons.Add(icon);
                }
            }

            // Unloading with false releases the bundle but keeps the loaded textures, which the
            // new sprites still reference.
            bundle.Unload(false);
            bundle = null;
            Utils.UnloadUnusedAssets();

            //add bundle icons to dictionary as a list
            AddContentIconsToDictionary();

            // Bulk mode raises no per-tab callback, because no tab is being shown for these icons.
            if (!isDownloadAll && OnFinishedDownloadThumbnail != null)
            {
                OnFinishedDownloadThumbnail();
            }
        }

        if (!isDownloadAll)
        {
            yield return new WaitForEndOfFrame();
        }
    }

    /// <summary>
    /// Wraps the whole texture in a sprite pivoted at its centre. A null texture yields null, and
    /// callers still add that null to contentIcons, so indexes stay aligned with items.
    /// </summary>
    public Sprite CreateIcon(string menuName, Texture2D texture)
    {
        if (texture == null)
        {
            Log("SetItemImage: texture is null");
            return null;
        }
        Rect rect = new Rect(0, 0, texture.width, texture.height);

        return Sprite.Create(texture, rect, new Vector2(0.5f, 0.5f));
    }

    void AddTabItem(string name, string path, POType type)
    {
        FolderMenuItem item = new FolderMenuItem(name, path, type);
        // Duplicates are skipped according to FolderMenuItem's equality.
        if (!tabItems.Contains(item))
        {
            tabItems.Add(item);
        }
    }

    /// <summary>
    /// Duplicates are skipped according to ObjectMenuItem's equality; name defaults to "" when not
    /// given.
    /// </summary>
    void AddContentItem(ObjectMenuItem.Type type, string id, string name = "")
    {
        ObjectMenuItem item = new ObjectMenuItem(type, id, name);
        if (!contentItems.Contains(item))
        {
            contentItems.Add(item);
        }
    }

    void AddContentItemsToDictionary()
    {
        if (!contentItemDictionary.ContainsKey(currentContentType))
        {
            contentItemDictionary.Add(currentContentType, new List<ObjectMenuItem>(contentItems));
        }
    }

    void AddContentIconsToDictionary()
    {
        if (!contentIconDictionary.ContainsKey(currentContentIconType))
        {
            contentIconDictionary.Add(currentContentIconType, new List<Sprite>(contentIcons));
        }
    }

    void AddOpeningOnMenu<T>(T[] types) where T : ArchOpeningPrototype
    {
        foreach (T type in types)
        {
            AddOpeningOnMenu(type);
        }
    }

    /// <summary>
    /// The prototype's id serves both as the item id and as the sprite name; labelName is the
    /// displayed name.
    /// </summary>
    void AddOpeningOnMenu<T>(T type) where T : ArchOpeningPrototype
    {
        var iconName = type.id;
        var texture = type.texture2D;

        AddContentItem(ObjectMenuItem.Type.Opening, iconName, type.labelName);
        var icon = CreateIcon(iconName, texture);
        contentIcons.Add(icon);
    }

    /// <summary>
    /// Only forgets the reference when the component is re-enabled; any object still in the scene
    /// is left there.
    /// </summary>
    void OnEnable()
    {
        RemoveLastInstantiatedItemRef();
    }

    public void RemoveLastInstantiatedItemRef()
    {
        _lastInstantiatedItem = null;
    }

    /// <summary>
    /// Clears the highlight on every content button and forgets the last pick-up, so the next tap
    /// starts fresh.
    /// </summary>
    public void ResetSelectedObject()
    {
        SetButtonSelected(string.Empty);
        RemoveLastInstantiatedItemRef();
        previousItemName = string.Empty;
    }

    /// <summary>
    /// Empties the per-tab lists but not the dictionaries; the last instantiated object is
    /// forgotten, not removed.
    /// </summary>
    public void Clear()
    {
        contentItems.Clear();
        contentIcons.Clear();
        contentButtons.Clear();
        RemoveLastInstantiatedItemRef();
    }

    /// <summary>
    /// Out-of-range indices return silently. The button is added to contentButtons in call order,
    /// so calls must follow content order for icons to match. SetButtonSelected matches by
    /// GameObject name, so each button should be named with its item id.
    /// </summary>
    public void AddButtonListener(GameObject button, int tabIndex, int contentIndex)
    {
        if (tabIndex < 0 || tabIndex >= tabItems.Count)
        {
            return;
        }

        if (contentIndex < 0 || contentIndex >= contentItems.Count)
        {
            return;
        }

        var controller = CameraController.self;
        var contentItem = contentItems[contentIndex];
        var contentItemType = contentItem.type;
        var itemName = contentItem.id;

        string path = string.Empty;
        if (contentItemType == ObjectMenuItem.Type.Opening)
        {
            path = tabItems[tabIndex].path + contentItem.id.ToLower();
        }
        else
        {
            // For example, tab "Chairs" and id "Chair_A" give "chairs/chair_a"; openings instead
            // append the id directly to the tab's path.
            path = tabItems[tabIndex].name.ToLower() + "/" + contentItem.id.ToLower();
        }

        var dragAndDropUI = button.AddComponent<DragAndDropUI>();
        dragAndDropUI.path = path;
        contentButtons.Add(dragAndDropUI);

        // The lookup happens once, when the listener is attached, not on each tap.
        var sharedInfo = ObjectIdMap.FindByURL(dragAndDropUI.path);
        dragAndDropUI.onPointerUp = () =>
        {
            // An opening is dropped only on a tap that did not scroll the menu.
            if (contentItemType == ObjectMenuItem.Type.Opening && dragAndDropUI.didUIScroll == false)
            {
                #region OPENING_ITEM

                // Outside sketch mode the opening handler drops the opening; in sketch mode the
                // request goes to the place-objects controller.
                if (controller.sketch.isActive == false)
                {
                    controller.openingHandler.DropOpening();
                }
                else
                {
                    controller.poController.HandleInsertDropRequest();
                }

                var activeDropDownListener = Toolbar.placeObjectsMenu.dropdownListener;
                Toolbar.placeObjectsMenu.SetListener(null);
                Toolbar.placeObjectsMenu.SetListener(activeDropDownListener);

                #endregion
            }

            if (contentItemType == ObjectMenuItem.Type.Object)
            {
                bool isButtonDoesntSlected = false;

                // In aerial mode, ceiling fixtures are shown exactly when the tapped item is a
                // ceiling object.
                if (controller.aerialMode)
                {
                    controller.ShowCeilingFixtures(sharedInfo.IsCeilingObject());
                }

                // While an object is being dragged in the scene, ending a drag selects the item; a
                // tap drops the current object and then either deselects an already selected item
                // or picks up a new one.
                if (controller.isDragAndDroppingObject)
                {
                    if (dragAndDropUI.isDragging)
                    {
                        SetButtonSelected(itemName);
                        previousItemName = itemName;
                    }
                    else
                    {
                        controller.DropCurrentObjectIfNotSelected();
                        if (dragAndDropUI.isSeleceted)
                        {
                            ResetSelectedObject();
                        }
                        else
                        {
                            isButtonDoesntSlected = true;
                        }
                    }
                }
                else
                {
                    // With nothing being dragged in, a tap removes the previous tap's object and
                    // then toggles the selection. In sketch mode it only highlights the item
                    // instead of instantiating one. A drag in this state does nothing.
                    if (!dragAndDropUI.isDragging)
                    {
                        controller.DropCurrentObjectIfNotSelected();

                        if (_lastInstantiatedItem != null)
                        {
                            CameraController.self.RemoveObject(_lastInstantiatedItem, true);
                        }

                        if (dragAndDropUI.isSeleceted)
                        {
                            // If button already have Checkmark, we don't want to reinstantiate it
                            ResetSelectedObject();
                        }
                        else
                        {
                            if (!controller.sketchMode)
                            {
                                isButtonDoesntSlected = true;
                            }
                            else
                            {
                                SetButtonSelected(itemName);
                            }
                        }
                    }
                }

                // Picks up a fresh instance and remembers it so the next tap can remove it.
                if (isButtonDoesntSlected)
                {
                    SetButtonSelected(itemName);

                    GameObject placeObject = controller.ImportAndPickupPlaceobject(path, sharedInfo);
                    _lastInstantiatedItem = placeObject;
                    previousItemName = contentItem.id;
                }
            }
        };

        dragAndDropUI.onDrag = () =>
        {
        };
    }

    public void SetContentButtonIcon()
    {
        // Stops at the shorter list. Each button must have a child named "Icon" holding an Image;
        // the colour is set to white so the sprite shows unchanged.
        for (int i = 0; i < contentButtons.Count && i < contentIcons.Count; i++)
        {
            var buttonIconImage = contentButtons[i].transform.Find("Icon").GetComponent<Image>();
            buttonIconImage.sprite = contentIcons[i];
            buttonIconImage.color = Color.white;
        }
    }

    private void SetButtonSelected(string name)
    {
        for (int i = 0; i < contentButtons.Count; i++)
        {
            // Component.name is the button GameObject's name, which is compared with the item id.
            var isSelected = contentButtons[i].name.Equals(name);
            contentButtons[i].isSeleceted = isSelected;
            
            var button = contentButtons[i].gameObject.GetComponent<APEXButton>();
            button.ForceStateUpdate(isSelected ? APEXSelectState.Selected : APEXSelectState.Normal);
        }
    }

    public void ResetContent()
    {
        contentButtons.Clear();
    }

    /// <summary>
    /// The try only sees exceptions thrown before the coroutine's first yield; later failures are
    /// handled inside by CatchThumbnailError.
    /// </summary>
    public void CachedAssetBundles(System.Action OnCacheComplete = null)
    {
        hasErrorDownloadingObjects = false;

        if (OnCacheComplete != null)
        {
            OnFinishedDownloadCache = OnCacheComplete;
        }
        
        try
        {
            StartCoroutine(DownloadAllThumbnails());
        }
        catch (Exception exception)
        {
            NotificationController.ShowWithInfoIcon("Error Download!", 4f);
        }
    }

    /// <summary>
    /// Downloads every object bundle one after another, waiting for each before starting the next.
    /// The version starts at 8 and is replaced by the entry's own version when one is found. An
    /// entry without shared info keeps the previous entry's version; for example, after an entry
    /// with version 3, the next unknown entry also uses 3.
    /// </summary>
    IEnumerator DonwloadObjectsCache()
    {
        CameraController cc = CameraController.self;
        var ids = ObjectIdMap.objectIDMap;
        int version = 8;
        foreach (var kvp in ids)
        {
            var data = new AssetDownloadData(kvp.Value.url);
            SharedObjectInfo sharedInfo = ObjectIdMap.FindByURL(data.url);

            // An already queued URL only costs one extra frame; its download is still started
            // below.
            if (cc.downloadQueue.Any(x => x.url == data.url))
            {
                yield return null;
            }
            if (sharedInfo != null)
            {
                version = sharedInfo.version;
            }

            if (version < 0)
            {
                version = 8;
            }

            yield return StartCoroutine(cc.DownloadAssetBundle<UnityEngine.Object>(data, version));
        }

        if (OnFinishedDownloadCache != null)
        {
            OnFinishedDownloadCache();
        }

        // Resets the progress counters after the callback for the next run.
        downloadObjectCount = 0;
        progress = 0;
        maxDownloadCount = 0;
    }

    /// <summary>
    /// Waits until object IDs are loaded, then downloads each browser tab's thumbnail bundle in
    /// bulk mode. Opening and tool tabs are skipped because their icons come from textures in
    /// memory. Icons are cleared per tab so each cache entry holds only that tab's sprites. The
    /// object bundle preload starts afterwards.
    /// </summary>
    IEnumerator DownloadAllThumbnails()
    {
        CameraController cc = CameraController.self;
        while (!cc.isFinishLoadinObjectIDs)
        {
            yield return null;
        }

        int version = 0;

        int tabItemCount = tabItems.Count;
        // The total counts one step per object ID plus one per tab, as used by ShowProgress.
        maxDownloadCount = ObjectIdMap.objectIDMap.Count + tabItemCount;
        
        for (int i = 0; i < tabItemCount; i++)
        {
            var item = tabItems[i];
            if (OpeningHandler.IsRelatedPath(item.path) || item.type == POType.TOOLS)
                continue;

            var type = item.type;
            currentContentIconType = type;

            contentIcons.Clear();
            var folderName = item.name.ToLower();
            yield return CatchThumbnailError(DownloadThumbnailBundle(folderName, version, true));
        }

        try
        {
            StartCoroutine(DonwloadObjectsCache());
        }
        catch (Exception exception)
        {
            NotificationController.ShowWithInfoIcon("Error Download!", 4f);
        }
    }
    /// <summary>
    /// Steps the wrapped routine by hand, because C# forbids yield return inside a try that has a
    /// catch. A throw ends the routine, sets hasErrorDownloadingObjects and shows a notification.
    /// Yielded values such as WWW or waits are passed on to Unity.
    /// </summary>
    private IEnumerator CatchThumbnailError(IEnumerator routine)
    {
        while (true)
        {
            bool hasNext;
            bool failed = false;
            try
            {
                hasNext = routine.MoveNext();
            }
            catch (Exception)
            {
                hasNext = false;
                failed = true;
            }
            if (failed)
            {
                hasErrorDownloadingObjects = true;
                NotificationController.ShowWithInfoIcon("Error Download!", 4f);
            }
            if (!hasNext)
            {
                yield break;
            }
            yield return routine.Current;
        }
    }

    /// <summary>
    /// Floats so that the division in ShowProgress is fractional; for example, the 10th call with a
    /// total of 40 reports 25.
    /// </summary>
    float downloadObjectCount = 0;
    float progress = 0;
    float maxDownloadCount = 0;
    void ShowProgress()
    {
        downloadObjectCount++;
        progress = (downloadObjectCount / maxDownloadCount) * 100;
        PopupUtility.ShowProgressLoader(progress);
    }
}
