/*
 * Builds and runs the top toolbar of a Unity UI out of MenuHelper dropdowns. Init destroys
 * whatever sits under the left and right anchors and recreates its menus in a fixed order. It also
 * themes the shared item and dropdown prefabs and precomputes the screen-width thresholds used to
 * collapse menus to icon-only. Menus live in static fields reached through the static self, so the
 * static helpers only work after Awake has run and Init has built the menus. Each frame, Update
 * resizes open dropdowns, keeps the centred scene-name panel clear of the anchored buttons and
 * calls the room menu's VoidButtonsUpdate. Mode buttons switch CameraController modes, often one
 * frame later, and nested listener classes open or close the panels behind several menus.
 */
using System.Linq;
using System.Collections.Generic;
using System;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;

/// <summary>
/// Awake and Start both write the static self, and all menu fields are static, so a second Toolbar
/// would take over the shared menus of the first.
/// </summary>
public class Toolbar : MonoBehaviour
{

    /// <summary>
    /// Parent of the left-hand dropdowns; Init destroys all of its children before rebuilding, so
    /// anything placed here in the scene is lost.
    /// </summary>
    public Transform leftAnchor;
    /// <summary>
    /// Parent of the right-hand dropdowns (notes, Bluetooth, settings); it is also cleared by Init.
    /// </summary>
    public Transform rightAnchor;
    /// <summary>
    /// Height in pixels of one dropdown item; AddFloorButtons uses it to size and stack the Add
    /// Floor and Manage Floor buttons.
    /// </summary>
    [HideInInspector]
    public int menuItemHeight = 70;
    public CanvasGroup canvasGroup;
    /// <summary>
    /// Field widths in pixels; Init copies several of them into menuSize, which sets both the full
    /// label width and the collapse thresholds.
    /// </summary>
    public const int siteFieldWidth = 360;
    public const int levelFieldWidth = 250;
    public const int roomFieldWidth = 260;
    public const int modeFieldWidth = 250;
    public const int userFieldWidth = 80;
    public const int placeObjectsFieldWidth = 250;
    public const int roomNoteFieldWidth = 250;
    public const int undoRedoFieldWidth = 70;
    public const int settingsFieldWidth = 300;
    /// <summary>
    /// Width of a menu shown as icon only; CollapseMenu and several ShowLabel calls use it.
    /// </summary>
    public const int collapsedWidth = 60;
    public const int logoFieldWidth = 300;
    public const int subMenuWidth = 180;
    /// <summary>
    /// Reference width of the whole toolbar; GetSize divides by it, and CollapseToolbar compares
    /// the screen width against it scaled by the canvas factor.
    /// </summary>
    public const float totalWidth = 2070f;

    [HideInInspector]
    public MenuHelper activeMenu;
    /// <summary>
    /// Taken from the toolbar RectTransform height in Init.
    /// </summary>
    [HideInInspector]
    public int toolBarHeight;
    /// <summary>
    /// Dirty flag for the room list; NeedRoomUpdate sets it and UpdateRoomMenu clears it only after
    /// a successful repopulate.
    /// </summary>
    [HideInInspector]
    public bool needUpdateRoom;
    /// <summary>
    /// Vertical gap in pixels used when stacking the floor buttons below the level dropdown; it
    /// stays 0 unless set elsewhere.
    /// </summary>
    [HideInInspector]
    public int menuSpacing;
    /// <summary>
    /// Collapse band chosen by the latest width check; -1 means no menu collapsed.
    /// </summary>
    int currentIndex = -1;

    public static Toolbar self = null;

    public static MenuHelper siteMenu;
    public static MenuHelper levelMenu;
    public static MenuHelper roomMenu;
    public static MenuHelper modeMenu;
    public static MenuHelper placeObjectsMenu;
    public static MenuHelper userMenu;
    public static MenuHelper settingMenu;
    public static MenuHelper bluetoothMenu;
    public static MenuHelper buildMenu;
    public static MenuHelper photosMenu;
    public static MenuHelper moasureMenu;
    public static MenuHelper roomNoteMenu;
    /// <summary>
    /// Base item font size for all menus; the site dropdown header uses fontSize + 4 in bold.
    /// </summary>
    [HideInInspector]
    public static int fontSize = 24;
    public bool showPhotosMenu;
    public bool showBuildMenu;
    public static GameObject userToolbar;

    public MenuHelper.ItemView sketchModeButton;
    public MenuHelper.ItemView aerialModeButton;
    public MenuHelper.ItemView walkModeButton;
    public MenuHelper.ItemView calculateModeButton;
    public MenuHelper.ItemView vrModeButton;
    public MenuHelper.ItemView previewModeButton;

    private SettingsObjectListener settingsObjectListener;
    private BluetoothObjectListener bluetoothObjectListener;
    private POMenuListener poListener;
    private MoasureObjectListener moasureObjectListener;
    private RoomNoteObjectListener roomNoteObjectListener;
    const string BRAND_TOOLBAR_NAME = "UI_v2/CompanyBrand";
    GameObject companyBrandPrefab;
    /// <summary>
    /// Menus in collapse order: CollapseMenu(k) collapses the first k entries, so Place Objects
    /// shrinks first and Photos last.
    /// </summary>
    MenuHelper[] menus;
    /// <summary>
    /// Full label widths matching menus by index; its length also sizes collapsedSize.
    /// </summary>
    int[] menuSize;
    /// <summary>
    /// Width fractions of totalWidth, one more than menuSize; entry i is the ratio below which band
    /// i applies.
    /// </summary>
    float[] collapsedSize;
    /// <summary>
    /// Band last applied by CollapseMenu; Init leaves it at menuSize.Length + 1 so the next
    /// comparison always differs.
    /// </summary>
    int menuIndex;
    CameraController controller;
    private bool _isInitialized;
    /// <summary>
    /// Guards AddFloorButtons against adding the two floor buttons twice.
    /// </summary>
    bool _isFloorButtonCreated;
    List<GameObject> floorButtons = new List<GameObject>();
    private RectTransform addFloorRect;
    private RectTransform manageFloorRect;
    /// <summary>
    /// Set once any mode button is hidden; from then on UpdateMenuDropdownSize re-applies item
    /// properties every frame while a menu is selected.
    /// </summary>
    bool _anyModenotVisible;
    /// <summary>
    /// The site menu's Minimise/Maximise item, whose icon and label UpdateButtonIcon rewrites.
    /// </summary>
    private GameObject _WButton;

    private TextExtension _txtSceneName;
    public TextExtension txtSceneName
    {
        get
        {
            return _txtSceneName;
        }
    }
    private TextExtension _textFloorName;

    private BottomUIController _bottomUI;
    /// <summary>
    /// Looks up the BottomUIController lazily and caches it; if none exists it stays null and the
    /// search repeats on the next access.
    /// </summary>
    private BottomUIController BottomUI
    {
        get
        {
            if(_bottomUI == null)
            {
                _bottomUI = FindObjectOfType<BottomUIController>();
            }
            return _bottomUI;
        }
    }

    /// <summary>
    /// Needs AddFloorButtons to have run, since both rects are only assigned there.
    /// </summary>
    public void SetAddAndManageFloorState(bool state)
    {
        addFloorRect.GetComponentInChildren<APEXButton>(true).interactable = state;
        manageFloorRect.GetComponentInChildren<APEXButton>(true).interactable = state;
    }
    void Awake()
    {
        self = this;
    }
    void Start()
    {
        self = this;
        // Pins the parent RectTransform to its anchor point.
        transform.parent.gameObject.GetComponent<RectTransform>().anchoredPosition = Vector2.zero;
    }

    /// <summary>
    /// Measures the preferred width of the new name with the text generator so UpdateSceneNameRect
    /// can tell whether name and side buttons overflow half the screen. It does nothing before Init
    /// has found the text, and it always refreshes the floor label afterwards.
    /// </summary>
    public void SetSceneName(string name)
    {
        if (_txtSceneName != null)
        {
            _txtSceneName.SetText(name, this._txtSceneName.GetComponent<RectTransform>());
            var g = _txtSceneName.cachedTextGenerator;
            // sceneNameRect is set by InitializeSceneNamePanel, which Init calls after assigning
            // _txtSceneName, so this is reached only after Init.
            TextGenerationSettings settings = _txtSceneName.GetGenerationSettings(sceneNameRect.sizeDelta);
            sceneNameTextWidth = g.GetPreferredWidth(name, settings);
        }
        SetFloorName(null);
    }

    /// <summary>
    /// With null it shows the name of CameraController's current storey; with no current storey the
    /// label is left unchanged.
    /// </summary>
    public void SetFloorName(string name = null)
    {
        if (_textFloorName != null && CameraController.self.currentStorey != null)
        {
            string floorName = name != null ? name : CameraController.self.currentStorey.name;
            _textFloorName.text = "- " + floorName;
        }
    }

    /// <summary>
    /// Forces band -1, which expands every menu to full width. After Init, menuIndex is 10, so the
    /// first call always applies it.
    /// </summary>
    public void InitializeCollapsedToolbar()
    {
        currentIndex = -1;
        if (currentIndex != menuIndex)
        {
            CollapseMenu(currentIndex);
            menuIndex = currentIndex;
        }
    }


    /// <summary>
    /// Runs every frame and uses roomMenu directly, so it expects Init to have created the menus.
    /// </summary>
    void Update()
    {
        UpdateMenuDropdownSize();
        UpdateSceneNameRect();
        roomMenu.VoidButtonsUpdate();
        // Re-syncs the Minimise/Maximise item with Screen.fullScreen after Escape is pressed.
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            UpdateButtonIcon();
        }
    }

    public void CollapseToolbarPersistent()
    {
    }

    /// <summary>
    /// Picks how many menus to collapse from the screen-to-toolbar width ratio. For example, a 1800
    /// px screen at scale 1 gives 0.870, which lies between collapsedSize[2] (0.850) and
    /// collapsedSize[1] (0.942), so band 1 collapses Place Objects only. Ratios above
    /// collapsedSize[0] (1.0) or not above 0 give -1.
    /// </summary>
    void CollapseToolbar(bool persistent = false)
    {

        float aspectRatio = (float)Screen.width / (totalWidth * UIHelper.canvasScaleFactor);

        // A zero canvas scale factor makes the ratio infinite; the method then leaves the layout
        // as it is.
        if (float.IsInfinity(aspectRatio))
        {
            return;
        }

        // Only thresholds 0 to 5 are checked, so at most five menus collapse here however narrow
        // the screen is.
        if (aspectRatio <= collapsedSize[0] && aspectRatio > collapsedSize[1])
        {
            currentIndex = 0;

        }
        else if (aspectRatio <= collapsedSize[1] && aspectRatio > collapsedSize[2])
        {
            currentIndex = 1;
        }
        else if (aspectRatio <= collapsedSize[2] && aspectRatio > collapsedSize[3])
        {
            currentIndex = 2;
        }
        else if (aspectRatio <= collapsedSize[3] && aspectRatio > collapsedSize[4])
        {
            currentIndex = 3;
        }
        else if (aspectRatio <= collapsedSize[4] && aspectRatio > collapsedSize[5])
        {
            currentIndex = 4;
        }
        else if (aspectRatio <= collapsedSize[5] && aspectRatio > 0.0f)
        {
            currentIndex = 5;
        }
        else
        {
            currentIndex = -1;
        }

        // CollapseMenu runs only when the band changes, unless persistent forces a re-apply.
        if ((currentIndex != menuIndex) || persistent == true)
        {
            CollapseMenu(currentIndex);
            menuIndex = currentIndex;
        }

    }

    /// <summary>
    /// Builds the toolbar once; later calls return early unless persistent is true, which tears
    /// down and rebuilds every menu in the anchors.
    /// </summary>
    public void Init(bool persistent = false)
    {
        // Cleared before the guard, so even a call that returns early lets the next
        // AddFloorButtons add the floor buttons again.
        _isFloorButtonCreated = false;

        if (_isInitialized && !persistent)
        {
            return;
        }

        _isInitialized = true;

        // The minimap is shown only when walk mode is accessible.
        if (MainSystem.userPrefs.isWalkModeAccessible)
        {
            BottomUI.SetMinimapVisibility(true);
        }
        else
        {
            BottomUI.SetMinimapVisibility(false);
        }
        if (controller == null)
        {
            controller = CameraController.self;
        }
        // Destroy is deferred to the end of the frame, so these children still exist, and still
        // count, while the rest of Init runs.
        foreach (Transform child in (leftAnchor))
        {
            Destroy(child.gameObject);
        }
        foreach (Transform child in (rightAnchor))
        {
            Destroy(child.gameObject);
        }

        // userMenu and placeObjectsMenu are not cleared here; placeObjectsMenu is reassigned
        // below.
        roomNoteMenu = null;
        moasureMenu = null;
        bluetoothMenu = null;
        roomMenu = null;
        levelMenu = null;
        modeMenu = null;
        siteMenu = null;
        settingMenu = null;
        photosMenu = null;
        buildMenu = null;


        toolBarHeight = (int)transform.GetComponent<RectTransform>().sizeDelta.y;
        if (_txtSceneName == null)
        {
            _txtSceneName = transform.Find("SceneNamePanel/SceneName").GetComponent<TextExtension>();
        }
        if (_textFloorName == null)
        {
            _textFloorName = transform.Find("SceneNamePanel/FloorName").GetComponent<TextExtension>();
        }

        // Runs before any Create*Menu call, so its offsets come from the children present before
        // this Init adds menus.
        InitializeSceneNamePanel();
        BindToolbarColors();
        // The creation order sets the sibling order inside each anchor and therefore the
        // left-to-right order on screen.
        CreateSiteMenu();
        CreateLevelMenu();
        CreateRoomMenu();
        CreateBuildMenu();
        CreatePlaceObjectsMenu();
        CreatePhotosMenu();
        CreateModeMenu();
        CreateRoomNoteMenu();
        CreateBluetoothMenu();
        CreateSettingMenu();
        // Creates the UndoManager singleton only if none exists.
        CreateUndoRedo();
        menus = null;
        menus = new MenuHelper[] { placeObjectsMenu, modeMenu, siteMenu, levelMenu, roomMenu, roomNoteMenu, settingMenu, buildMenu, photosMenu };
        menuSize = null;
        // Widths line up with menus by index. Index 6 uses the undo/redo width although it pairs
        // with settingMenu, and build and photos use collapsedWidth.
        menuSize = new int[] { placeObjectsFieldWidth, modeFieldWidth, siteFieldWidth, levelFieldWidth, roomFieldWidth, roomNoteFieldWidth, undoRedoFieldWidth, collapsedWidth, collapsedWidth };

        collapsedSize = null;
        collapsedSize = new float[menuSize.Length + 1];

        // Threshold i divides by totalWidth the sum of 80 + 60·i and the widths from menuSize[i-1]
        // onwards; index 0 uses totalWidth alone. For example, i = 1 gives (140 + 1810) / 2070 ≈
        // 0.942, and i = 2 gives (200 + 1560) / 2070 ≈ 0.850.
        for (int i = 0; i < menuSize.Length + 1; i++)
        {
            float c = (collapsedWidth * i);
            float a = i == 0 ? totalWidth : (80f + c);
            float t = 0.0f;
            t += a;
            if (i > 0)
            {
                for (int j = i - 1; j < menuSize.Length; j++)
                {
                    t += menuSize[j];
                }
            }
            collapsedSize[i] = GetSize(t);
            // Each pass also applies band i, so the loop ends with CollapseMenu(9): brand flag set
            // and every menu shown icon-only.
            CollapseMenu(i);
        }

        menuIndex = menuSize.Length + 1;
        currentIndex = -1;

    }

    /// <summary>
    /// Estimates the pixel width taken by the buttons on each side. For example, 3 left children
    /// with 10 px spacing give 3 × (60 + 10) = 210. The right side uses the right padding instead
    /// of the spacing.
    /// </summary>
    private void InitializeSceneNamePanel()
    {
        var leftAnchorLayout = leftAnchor.GetComponent<HorizontalLayoutGroup>();
        var rightAnchorLayout = rightAnchor.GetComponent<HorizontalLayoutGroup>();

        leftAnchorOffset = (leftAnchor.childCount * (Toolbar.collapsedWidth + (int)leftAnchorLayout.spacing));
        rightAnchorOffset = (rightAnchor.childCount * (Toolbar.collapsedWidth + (int)rightAnchorLayout.padding.right));
        this.sceneNameRect = _txtSceneName.transform.parent.GetComponent<RectTransform>();
    }

    private int leftAnchorOffset;
    private int rightAnchorOffset;
    private float sceneNameTextWidth;
    private RectTransform sceneNameRect;
    /// <summary>
    /// Runs each frame and passes true when both side offsets plus the measured name width, scaled
    /// to screen pixels, exceed half the screen width; Screen.width / 2 is integer division.
    /// </summary>
    void UpdateSceneNameRect()
    {
        if (sceneNameRect == null) { return; }
        this.ChangeSceneNameRect(((this.leftAnchorOffset + this.rightAnchorOffset + this.sceneNameTextWidth) * UIHelper.canvasScaleFactor) > Screen.width / 2);
    }

    bool changeSceneNameRect;
    /// <summary>
    /// Acts only on a change of state, tracked in changeSceneNameRect. Squeezing insets the panel
    /// by the two side offsets; releasing sets both offsets back to zero.
    /// </summary>
    private void ChangeSceneNameRect(bool change)
    {
        if(change == true && changeSceneNameRect == false)
        {
            sceneNameRect.offsetMin = new Vector2(this.leftAnchorOffset, sceneNameRect.offsetMin.y);
            sceneNameRect.offsetMax = new Vector2(-this.rightAnchorOffset, sceneNameRect.offsetMax.y);
            changeSceneNameRect = true;
        }else if(change == false && changeSceneNameRect == true)
        {
            this.sceneNameRect.offsetMin = Vector2.zero;
            this.sceneNameRect.offsetMax = Vector2.zero;
            changeSceneNameRect = false;
        }
    }

    /// <summary>
    /// Needs controller to be set, since both bind helpers read its prefabs; Init sets it
    /// beforehand.
    /// </summary>
    private void BindToolbarColors()
    {
        GetComponent<Image>().color = UITheme.toolbar_bg_color.color;
        ApplyTextTheme.ApplyB1(txtSceneName);
        ApplyTextTheme.ApplyB1(_textFloorName);
        BindDropdownButtonColor();
        BindMenuItemColor(null);
    }

    /// <summary>
    /// With no argument this themes the shared menu item prefab, so items created afterwards
    /// inherit these colours. Highlighted, pressed and selected always share the focus colour.
    /// </summary>
    private void BindMenuItemColor(APEXButton apexButton = null)
    {
        GameObject menuItemPrefab = controller.prefabMenuItem;
        APEXButton button = apexButton ?? menuItemPrefab.GetComponent<APEXButton>();
        ApplyTextTheme.ApplyH3(button.GetComponentInChildren<TextExtension>());

        ColorBlock backgroundColors = ColorBlock.defaultColorBlock;
        backgroundColors.normalColor = UITheme.btn_bg_normal_color.color;
        backgroundColors.highlightedColor = backgroundColors.pressedColor = backgroundColors.selectedColor = UITheme.btn_bg_focus_color.color;
        backgroundColors.disabledColor = UITheme.btn_bg_disabled_color.color;

        ColorBlock textColors = ColorBlock.defaultColorBlock;
        textColors.normalColor = UITheme.sub_nav_text.color;
        textColors.highlightedColor = textColors.pressedColor = textColors.selectedColor = UITheme.sub_nav_text_focus.color;
        textColors.disabledColor = UITheme.sub_nav_text_disabled.color;

        ColorBlock iconColors = ColorBlock.defaultColorBlock;
        iconColors.normalColor = UITheme.sub_nav_icon.color;
        iconColors.highlightedColor = iconColors.pressedColor = iconColors.selectedColor = UITheme.sub_nav_icon_focus.color;
        iconColors.disabledColor = UITheme.sub_nav_icon_disabled.color;

        ColorBlock subColors = ColorBlock.defaultColorBlock;
        subColors.normalColor = UITheme.sub_nav_bg.color;
        subColors.highlightedColor = subColors.pressedColor = subColors.selectedColor = UITheme.sub_nav_bg_focus.color;
        subColors.disabledColor = UITheme.sub_nav_bg_disabled.color;

        APEXButton.AttachIconContent(button, iconColors, null);
        APEXButton.AttachTextContent(button, textColors, null);
        APEXButton.AttachSubContent(button, subColors, null);
        button.colors = backgroundColors;
        button.ForceStateUpdate(APEXSelectState.Normal);
    }

    /// <summary>
    /// Themes the shared dropdown button prefab. Its text block sets no disabled colour and so
    /// keeps the one from ColorBlock.defaultColorBlock.
    /// </summary>
    private void BindDropdownButtonColor()
    {
        APEXButton button = controller.prefabDropdownButton.GetComponent<APEXButton>();

        ColorBlock backgroundColors = ColorBlock.defaultColorBlock;
        backgroundColors.normalColor = UITheme.btn_bg_normal_color.color;
        backgroundColors.highlightedColor = backgroundColors.pressedColor = backgroundColors.selectedColor = UITheme.btn_bg_focus_color.color;
        backgroundColors.disabledColor = UITheme.btn_bg_disabled_color.color;

        ColorBlock textColors = ColorBlock.defaultColorBlock;
        textColors.normalColor = UIThemeBindExtension.Get_TOOLBAR_DropdownTextNormal();
        textColors.highlightedColor = textColors.pressedColor = textColors.selectedColor = UIThemeBindExtension.Get_TOOLBAR_DropdownTextFocus();

        ColorBlock iconColors = ColorBlock.defaultColorBlock;
        iconColors.normalColor = UITheme.icon_normal_color.color;
        iconColors.highlightedColor = iconColors.pressedColor = iconColors.selectedColor = UITheme.icon_hover_color.color;
        iconColors.disabledColor = UITheme.icon_disable_color.color;

        APEXButton.AttachIconContent(button, iconColors, null);
        APEXButton.AttachTextContent(button, textColors, null);
        button.colors = backgroundColors;
        button.ForceStateUpdate(APEXSelectState.Normal);
    }

    #region Menus--

    #region Site Menu

    /// <summary>
    /// Enabling activates and unlocks every item, including hidden ones such as Edit Address.
    /// Disabling deactivates all items except one whose GameObject name equals exludeThisOnDisable,
    /// which keeps its current state.
    /// </summary>
    public void EnableSiteMenu(bool enable, string exludeThisOnDisable = "")
    {
        // The true argument includes inactive items, so hidden entries are reached as well.
        var items = siteMenu.menuScroll.content.GetComponentsInChildren<APEXButton>(true);
        var itemState = enable ? APEXSelectState.Normal : APEXSelectState.Disabled;
        for (int i = 0; i < items.Length; i++)
        {
            if (enable == true || string.IsNullOrEmpty(exludeThisOnDisable) == true || items[i].gameObject.name.Equals(exludeThisOnDisable) == false)
            {
                items[i].gameObject.SetActive(enable);
                items[i].ForceStateUpdate(itemState);
                items[i].interactable = enable;
            }
        }
    }
    private void CreateSiteMenu()
    {
        // When this is true, Open Local and Export are left out (unless overridden below), and a
        // login entry is added before Exit.
        bool _editorScene = MainSystem.isStartupLogin;
        siteMenu = MenuHelper.CreateDropdown("Site", null, Toolbar.subMenuWidth, leftAnchor, MenuHelper.MenuType.SITE);
        siteMenu.SetDropDownItemProperty(true, false, fontSize + 4, FontStyle.Bold);

        siteMenu.AddItem("New", UITheme.newIcon.sprite, controller.newSceneController.OnNewSceneClicked);
        siteMenu.AddItem("Open", UITheme.open.sprite, controller.BrowseToLoadScene);
        // Open Local is offered outside WebGL when not in the startup-login scene, and always in
        // the editor or when MainSystem.hasOpenLocal is set.
        if ((Application.platform != RuntimePlatform.WebGLPlayer && !_editorScene) || Application.isEditor || MainSystem.hasOpenLocal)
        {
            siteMenu.AddItem("Open Local", UITheme.open.sprite, controller.loadSceneController.OpenLocalCommand);
        }
        AddressPropertyController addProperty = MainSystem.addressProperty;
        // Added hidden; the address controller gets the GameObject so it can show the item itself.
        MenuHelper.ItemView aEditAddress = siteMenu.AddItem("Edit Address", UITheme.icon_edit.sprite, addProperty.ShowEditAddress);
        aEditAddress.gameobject.SetActive(false);
        addProperty.SetMenuEditReference(aEditAddress.gameobject);

        if (Application.platform != RuntimePlatform.WebGLPlayer)
        {
            siteMenu.AddItem("Save", UITheme.save.sprite, controller.saveSceneController.OnClickSave);
            siteMenu.AddItem("Save As", UITheme.save.sprite, controller.saveSceneController.OnClickSaveAs);
            if (!_editorScene)
            {
                siteMenu.AddItem("Export", UITheme.export.sprite, () => { controller.CapturePreviewMode(true, true, false); });
            }
        }

        Canvas canvas = transform.root.GetComponent<Canvas>();
        if (MainSystem.userPrefs.showInviteFriends == true)
            MultiplayerConnectViewModel.SetupMultiplayerMenuItem(siteMenu, canvas);

        // The label is chosen from the window state at build time; UpdateButtonIcon keeps it
        // current afterwards.
        if (Screen.fullScreen == true)
        {
            _WButton = siteMenu.AddItem("Minimise", UITheme.minimise.sprite, () => { ChangeWindowSize(); }).gameobject;
        }
        else
        {
            _WButton = siteMenu.AddItem("Maximise", UITheme.maximise.sprite, () => { ChangeWindowSize(); }).gameobject;
        }
        // Removing before adding keeps exactly one subscription from this toolbar, however many
        // times Init rebuilds the site menu.
        WindowsHelper.onWindowSizeChange -= UpdateButtonIcon;
        WindowsHelper.onWindowSizeChange += UpdateButtonIcon;

        if (_editorScene)
        {
            MainSystem.login.CreateButtonEntry(siteMenu);
        }
        siteMenu.AddItem("Exit", UITheme.close_icon_small.sprite, () => { WindowsHelper.self.QuitWindow(); });
        siteMenu.SetMenuItemProperty(fontSize);
        siteMenu.updateTruncation = true;
    }

    /// <summary>
    /// Refreshes the label from Screen.fullScreen before calling MinimizeWindow; the
    /// onWindowSizeChange subscription calls UpdateButtonIcon again.
    /// </summary>
    private void ChangeWindowSize()
    {
        UpdateButtonIcon();
        WindowsHelper.self.MinimizeWindow();
    }
    private void UpdateButtonIcon()
    {
        // Relies on the menu item prefab having these child paths; a renamed child makes Find
        // return null.
        Image _icon = _WButton.transform.Find("HLGMenuItem/LEIcon/ImgIcon").GetComponent<Image>();
        TextExtension _content = _WButton.transform.Find("HLGMenuItem/LEName/TxtName").GetComponent<TextExtension>();

        if (Screen.fullScreen == true)
        {
            _icon.sprite = UITheme.Icons.minimise.sprite;
            _content.text = "Minimise";
        }
        else
        {
            _icon.sprite = UITheme.Icons.maximise.sprite;
            _content.text = "Maximise";
        }
    }
    #endregion

    #region Level Menu

    void CreateLevelMenu()
    {
        // Level
        levelMenu = MenuHelper.CreateDropdown("Level", null, Toolbar.subMenuWidth, leftAnchor, MenuHelper.MenuType.LEVEL);
        levelMenu.SetDropDownItemProperty(true, true, fontSize, FontStyle.Normal);
        // The storey entries are added first, so the floor buttons created next come after them.
        levelMenu.PopulateLevelsMenu();
        AddFloorButtons();
    }

    /// <summary>
    /// DestroyImmediate removes the objects at once rather than at the end of the frame; the list
    /// is emptied afterwards.
    /// </summary>
    public static void RemoveFloorButton()
    {
        if (self.floorButtons.Count > 0)
        {
            for (int i = 0; i < self.floorButtons.Count; i++)
            {
                GameObject.DestroyImmediate(self.floorButtons[i]);
            }
        }
        self.floorButtons.Clear();
    }

    /// <summary>
    /// Adds Add Floor and Manage Floor to the level dropdown, then moves them out of the item list
    /// onto the dropdown object itself, pinned to its bottom edge.
    /// </summary>
    public static void AddFloorButtons()
    {

        if (self._isFloorButtonCreated == true)
            return;

        GameObject addFloorButton = levelMenu.AddItem("Add Floor", UITheme.Icons.addfloor.sprite, () =>
        {
            self.controller.addFloorController.OpenAddFloorScreen();
        }).gameobject;
        APEXButton addApexButton = addFloorButton.GetComponent<APEXButton>();

        GameObject manageFloorButton = levelMenu.AddItem("Manage Floor", UITheme.Icons.manage_floors.sprite, () =>
        {
            self.controller.manageFloorController.OpenMangeFloorScreen();
        }).gameobject;
        APEXButton manageApexButton = manageFloorButton.GetComponent<APEXButton>();

        Vector2 buttonSize = new Vector2(Toolbar.subMenuWidth, self.menuItemHeight);

        levelMenu.SetMenuItemBorder(addFloorButton, true);
        levelMenu.SetMenuItemBorder(manageFloorButton, true);
        levelMenu.SetMenuItemProperty(fontSize);

        levelMenu.updateTruncation = true;
        addFloorButton.transform.SetParent(levelMenu.dropDownMenuGO.transform);
        manageFloorButton.transform.SetParent(levelMenu.dropDownMenuGO.transform);
        self.addFloorRect = addFloorButton.GetComponent<RectTransform>();
        self.manageFloorRect = manageFloorButton.GetComponent<RectTransform>();

        UIHelper.ChangeAnchor(self.addFloorRect, UIAnchor.BOTTOMCENTER, new Vector2(0.5f, 1f));
        UIHelper.ChangeAnchor(self.manageFloorRect, UIAnchor.BOTTOMCENTER, new Vector2(0.5f, 1f));

        // For example, with menuItemHeight 70 and menuSpacing 5: totalHeight is 145 and the
        // dropdown rises by 150. Add Floor sits at y −5 and Manage Floor at y −80, one item height
        // plus the spacing below it.
        var totalHeight = (self.menuItemHeight * 2) + self.menuSpacing;
        var lastPos = levelMenu.dropDownMenuGO.GetComponent<RectTransform>().anchoredPosition;

        levelMenu.SetAnchorPosition(new Vector2(lastPos.x, lastPos.y + totalHeight + self.menuSpacing));
        self.addFloorRect.anchoredPosition = Vector2.up * (-self.menuSpacing);
        self.manageFloorRect.anchoredPosition = Vector2.up * (self.menuItemHeight - (totalHeight + self.menuSpacing));

        self.addFloorRect.sizeDelta = buttonSize;
        self.manageFloorRect.sizeDelta = buttonSize;

        self._isFloorButtonCreated = true;
    }

    /// <summary>
    /// Uses the level menu's current subMenuWidth rather than the constant, so the buttons follow a
    /// resized dropdown; both rects are set together, so checking one is enough.
    /// </summary>
    public static void UpdateLevelMenuButtonSize()
    {
        if(self.addFloorRect != null)
        {
            Vector2 buttonSize = new Vector2(levelMenu.subMenuWidth, self.menuItemHeight);
            self.addFloorRect.sizeDelta = buttonSize;
            self.manageFloorRect.sizeDelta = buttonSize;
        }
    }

    #endregion

    #region Room Menu

    void CreateRoomMenu()
    {
        roomMenu = MenuHelper.CreateDropdown("Room", null, Toolbar.subMenuWidth, leftAnchor, MenuHelper.MenuType.ROOM);
        bool roommenuVisibility = MainSystem.userPrefs.showRoomMenuIcon;
        roomMenu.gameObject.SetActive(roommenuVisibility);
        NeedRoomUpdate();
    }

    /// <summary>
    /// Only marks the list dirty; the repopulate happens in UpdateRoomMenu.
    /// </summary>
    public static void NeedRoomUpdate()
    {
        self.needUpdateRoom = true;
    }

    /// <summary>
    /// Returns early while the menu is not interactable and leaves the flag set, so a later call
    /// repopulates once the menu becomes usable.
    /// </summary>
    public static void UpdateRoomMenu()
    {
        if (self.needUpdateRoom == false)
            return;
        if (roomMenu.isInteractable == false)
            return;

        roomMenu.SetDropDownItemProperty(true, true, fontSize, FontStyle.Normal);
        roomMenu.PopulateRoomsMenu();
        roomMenu.SetSelectedRoom(CameraController.self.currentRoom);
        roomMenu.updateTruncation = true;


        self.needUpdateRoom = false;
    }


    #endregion
    private void CreateModeMenu()
    {
        // The dropdown starts with the walk mode label.
        modeMenu = MenuHelper.CreateDropdown(MenuHelper.walkModeName, null, Toolbar.subMenuWidth, leftAnchor, MenuHelper.MenuType.MODE);
        modeMenu.SetDropDownItemProperty(true, false, fontSize, FontStyle.Normal);
        // Each mode handler switches off the other camera states before enabling its own; every
        // mode except sketch first refuses to act on an empty storey.
        previewModeButton = modeMenu.AddItem(MenuHelper.previewModeName, UITheme.Icons.preview.sprite, () => 
        {
            if (HasNotifyEmptyStorey()) { return; }
            controller.SetAreaActive(false);
            controller.SetSketchActive(false);
            // Coming from sketch mode, the walkthrough is entered first, and preview is activated
            // one frame later.
            if (controller.sketchMode)
            {
                controller.OnWalkthroughMode();
            }
            
            Utils.CallMethodNextFrame(() => 
            {
                controller.SetPreviewActive(true, false);
            });
            
            
        });

        calculateModeButton = modeMenu.AddItem(MenuHelper.areaModeName, UITheme.Icons.area_mode.sprite, () => 
        {
            // The notes menu is disabled on the next frame even if the empty-storey check below
            // cancels the switch.
            Utils.CallMethodNextFrame(() => 
            {
                roomNoteMenu.Enable(false);
            });
            if (HasNotifyEmptyStorey()) { return; }
            controller.SetPreviewActive(false);
            controller.SetSketchActive(false);
            controller.SetAreaActive(true, false);
        });
       

        // Sketch is the only mode here without the empty-storey check, so it stays reachable when
        // the storey has no walls; it also re-enables the notes menu immediately.
        sketchModeButton = modeMenu.AddItem(MenuHelper.sketchModeName, UITheme.Icons.sketch.sprite, () =>
        {
            roomNoteMenu.Enable(true);
            controller.SetAreaActive(false);
            controller.SetPreviewActive(false);
            controller.SetSketchActive(true, false);
        });

        aerialModeButton = modeMenu.AddItem(MenuHelper.aerialModeName, UITheme.Icons.aerialview.sprite, () =>
        {
            Utils.CallMethodNextFrame(() => 
            {
                roomNoteMenu.Enable(false);
            });
            if (HasNotifyEmptyStorey()) { return; }
            controller.SetAreaActive(false);
            controller.SetPreviewActive(false);
            controller.SetSketchActive(false);
            // The bottom UI's aerial state is closed before the camera enters aerial mode.
            BottomUI.CloseFromAerialState();
            controller.AerialMode();
        });
       

        walkModeButton = modeMenu.AddItem(MenuHelper.walkModeName, UITheme.Icons.walkmode.sprite, () =>
        {
            if (HasNotifyEmptyStorey()) { return; }
            controller.SetAreaActive(false);
            controller.SetPreviewActive(false);
            controller.SetSketchActive(false);
            // Disabling notes and entering the walkthrough are both deferred one frame, after the
            // other states are off.
            Utils.CallMethodNextFrame(() => 
            {
                roomNoteMenu.Enable(false);
                controller.WalkthroughMode();
            });
        });

        vrModeButton = modeMenu.AddItem(MenuHelper.vrModeName, UITheme.Icons.vr.sprite, () =>
        {
            Utils.CallMethodNextFrame(() => 
            {
                roomNoteMenu.Enable(false);
            });
            if (HasNotifyEmptyStorey()) { return; }
            controller.SetVR(true);
            
        });


        modeMenu.SetMode();
        modeMenu.SetMenuItemProperty(fontSize);
        modeMenu.updateTruncation = true;
        ModeVisibility(MainSystem.userPrefs.isSketchModeAccessible, sketchModeButton);
        ModeVisibility(MainSystem.userPrefs.isAerialModeAccessible, aerialModeButton);
        ModeVisibility(MainSystem.userPrefs.isWalkModeAccessible, walkModeButton);
        ModeVisibility(MainSystem.userPrefs.isCalculateModeAccessible, calculateModeButton);
        ModeVisibility(MainSystem.userPrefs.isVRModeAccessible, vrModeButton);
        ModeVisibility(MainSystem.userPrefs.isPreviewModeAccessible, previewModeButton);
    }
    /// <summary>
    /// Only hides buttons, one frame later; an accessible mode is left as it is. A hidden mode sets
    /// _anyModenotVisible for the rest of this toolbar's life.
    /// </summary>
    public void ModeVisibility(bool isAccessible, MenuHelper.ItemView button)
    {
        if (!isAccessible)
        {
            if (!_anyModenotVisible)
            {
                _anyModenotVisible = true;
            }

            Utils.CallMethodNextFrame(() => {
                button.gameobject.SetActive(false);
            });
        }
    }
    void CreateRoomNoteMenu()
    {
        int roomnotesguivis = collapsedWidth;
        roomNoteMenu = MenuHelper.CreateDropdown("Notes", null, Toolbar.subMenuWidth, rightAnchor, MenuHelper.MenuType.ROOM_NOTE);
        roomNoteObjectListener = new RoomNoteObjectListener();
        roomNoteMenu.SetListener(roomNoteObjectListener);
        roomNoteMenu.ShowLabel(true, roomnotesguivis);
        roomNoteMenu.Enable(true);
    }

    /// <summary>
    /// Shows a notice and returns true when the current storey is empty, so mode handlers can bail
    /// out; reads controller.currentStorey without a null check.
    /// </summary>
    bool HasNotifyEmptyStorey()
    {
        if(controller.currentStorey.IsEmpty() == true)
        {
            NotificationController.ShowWithInfoIcon("Storey is empty. Draw a wall first.", -1);
            return true;
        }
        return false;
    }

    void CreatePlaceObjectsMenu()
    {
        //Place objects
        placeObjectsMenu = MenuHelper.CreateDropdown("Place Objects", null, Toolbar.subMenuWidth, leftAnchor, MenuHelper.MenuType.PLACE_OBJECT);
        placeObjectsMenu.SetDropDownItemProperty(true, true, fontSize, FontStyle.Normal);

        poListener = new POMenuListener();
        placeObjectsMenu.SetListener(poListener);
        // Selects the furniture tab up front, and the dropdown list height is set to 0.
        controller.poController.SetCurrentTab((int)PlaceObjectViewModel.Tab.Furniture);
        placeObjectsMenu.SetDropdownHeight(0);

    }

    /// <summary>
    /// Loads and instantiates the brand prefab only on the first call; later calls only rebind the
    /// logo image on the brand's first child.
    /// </summary>
    void CreateBrand()
    {
        if (companyBrandPrefab == null)
        {
            companyBrandPrefab = Resources.Load<GameObject>(BRAND_TOOLBAR_NAME);
            userToolbar = Instantiate(companyBrandPrefab);
            userToolbar.name = "Brand";
            userToolbar.transform.SetParent(rightAnchor, false);
        }
        UIThemeBindExtension.BindToolbarLogo(userToolbar.transform.GetChild(0).gameObject.GetComponent<Image>());
    }

    /// <summary>
    /// Leaves an existing UndoManager in place, so repeated Init calls keep one undo history.
    /// </summary>
    void CreateUndoRedo()
    {
        if (UndoManager.instance != null)
        {
            return;
        }

        UndoManager.CreateSingletonInstance();
    }

    /// <summary>
    /// Builds the user dropdown once per process, since the static field survives Init and is never
    /// cleared there.
    /// </summary>
    void CreateUserMenu()
    {

        if (userMenu != null)
        {
            return;
        }

        userMenu = MenuHelper.CreateDropdown("", null, Toolbar.subMenuWidth, rightAnchor, MenuHelper.MenuType.USER);

        Vector2 dividerIconSize = Vector2.one * 30;

        userMenu.SetIconSize(dividerIconSize);
        userMenu.SetAnchor(true);
        userMenu.ShowDropDownDivider(true);
        userMenu.SetMenuItemWidth(300);

        GameObject settings = userMenu.AddItem("Settings", null, () => { controller.LoadSettingScene(); }).gameobject;

        userMenu.SetMenuItemProperty(fontSize);

        userMenu.BindMenuItemIcon(settings);

        userMenu.SetMenuItemIconSize(settings, dividerIconSize);
    }


    /// <summary>
    /// Shown icon-only at collapsedWidth, and visible only when the user preference allows it.
    /// </summary>
    void CreateMoasureMenu()
    {
        int roomnotesguivis = collapsedWidth;
        //Moasure
        moasureMenu = MenuHelper.CreateDropdown("Moasure", null, Toolbar.subMenuWidth, rightAnchor, MenuHelper.MenuType.MOASURE);
        moasureObjectListener = new MoasureObjectListener();
        moasureMenu.SetListener(moasureObjectListener);
        moasureMenu.ShowArrow(false);
        moasureMenu.ShowLabel(true, roomnotesguivis);
        bool moasurevisibility = MainSystem.userPrefs.showMoasureIcon;
        moasureMenu.gameObject.SetActive(moasurevisibility);
    }

    /// <summary>
    /// Visibility comes from the inspector flag, and the menu starts disabled.
    /// </summary>
    void CreateBuildMenu()
    {
        buildMenu = MenuHelper.CreateDropdown("Build", null, Toolbar.subMenuWidth, leftAnchor, MenuHelper.MenuType.BUILD);
        buildMenu.gameObject.SetActive(showBuildMenu);
        //Default is false
        buildMenu.Enable(false);
    }

    void CreatePhotosMenu()
    {
        photosMenu = MenuHelper.CreateDropdown("Photos", null, Toolbar.subMenuWidth, leftAnchor, MenuHelper.MenuType.PHOTO);
        photosMenu.gameObject.SetActive(showPhotosMenu);
        //Default is false
        photosMenu.Enable(false);
    }

    void CreateSettingMenu()
    {
        settingMenu = MenuHelper.CreateDropdown("Settings", null, Toolbar.subMenuWidth, rightAnchor, MenuHelper.MenuType.SETTINGS);
        settingsObjectListener = new SettingsObjectListener();
        settingMenu.SetListener(settingsObjectListener);
        settingMenu.ShowArrow(false);
    }
    /// <summary>
    /// The listener connects on open and disconnects on close, colouring the icon by the result.
    /// </summary>
    void CreateBluetoothMenu()
    {
        int roomnotesguivis = collapsedWidth;
        bluetoothMenu = MenuHelper.CreateDropdown("Bluetooth", null, Toolbar.subMenuWidth, rightAnchor, MenuHelper.MenuType.BLUETOOTH);
        bluetoothObjectListener = new BluetoothObjectListener();
        bluetoothMenu.SetListener(bluetoothObjectListener);
        bluetoothMenu.ShowArrow(false);
        bluetoothMenu.ShowLabel(true, roomnotesguivis);
    }

    /// <summary>
    /// Unsubscribes from the static window event so a destroyed toolbar no longer receives it.
    /// </summary>
    private void OnDestroy()
    {
        WindowsHelper.onWindowSizeChange -= UpdateButtonIcon;
        Destroy(settingsObjectListener);
    }

    #endregion

    void CollapsedBrand(bool collapse)
    {
    }

    /// <summary>
    /// Converts a pixel width to a fraction of totalWidth; for example, 1950 becomes about 0.942.
    /// </summary>
    float GetSize(float size)
    {
        return size / totalWidth;
    }

    /// <summary>
    /// Calls Init first, which normally returns early but builds the toolbar if it has never been
    /// built. Only the menus in the collapse list are closed, so Bluetooth and user menus stay
    /// open.
    /// </summary>
    public void CloseAllMenus(MenuHelper exceptThisMenu = null)
    {
        Init();
        List<MenuHelper> mHelpers = new List<MenuHelper>();
        if(menus != null)
        {
            mHelpers.AddRange(menus);
        }
        foreach (MenuHelper m in mHelpers)
        {
            if (m != exceptThisMenu)
            {
                m.Close();
            }
        }
    }

    /// <summary>
    /// Band index collapses entries 0..index: entry 0 is the brand, and entries 1..index are
    /// menus[0..index-1], shown at collapsedWidth while the rest use their menuSize width. An index
    /// of -1 expands everything. menus and menuSize must have the same length.
    /// </summary>
    public void CollapseMenu(int index)
    {
        for (int i = 0; i < menus.Length + 1; i++)
        {

            bool state = i < (index + 1) ? true : false;

            if (i == 0)
            {
                CollapsedBrand(state);
            }
            else
            {
                int size = state ? collapsedWidth : menuSize[i - 1];
                menus[i - 1].ShowLabel(state, size);
            }

        }
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so a selected menu is refreshed when the UI height changed
    /// or when any mode button has been hidden.
    /// </summary>
    void UpdateMenuDropdownSize()
    {
        if (menus == null)
            return;

        for (int i = 0; i < menus.Length; i++)
        {
            if (menus[i].IsSelected && UIHelper.IsHeightChange || menus[i].IsSelected && _anyModenotVisible)
            {
                menus[i].SetMenuItemProperty(fontSize);
            }
        }
    }

    public void CloseAllMenusExcept(MenuHelper exceptThisMenu)
    {
        CloseAllMenus(exceptThisMenu);
    }

    /// <summary>
    /// Closes every menu in the collapse list except Place Objects and Notes.
    /// </summary>
    public void CloseAllMenusExcept()
    {
        MenuHelper[] notToClose = { placeObjectsMenu, roomNoteMenu };
        Init();
        foreach (MenuHelper m in menus)
        {
            if (notToClose.Contains(m) == false)
            {
                m.Close();
            }
        }
    }

    /// <summary>
    /// Only these six menus are checked; an open Notes, Build, Photos or Bluetooth menu does not
    /// count.
    /// </summary>
    public bool IsSelected
    {
        get
        {
            if (siteMenu.IsSelected ||
                levelMenu.IsSelected ||
                roomMenu.IsSelected ||
                modeMenu.IsSelected ||
                placeObjectsMenu.IsSelected ||
                settingMenu.IsSelected)

                return true;

            return false;
        }

    }

    #region Menu Listener Class

    class SettingsObjectListener : UnityEngine.Object, MenuHelper.IDropdownMenuListener
    {
        /// <summary>
        /// Captured when the listener is created during Init, so it keeps the controller that
        /// existed then.
        /// </summary>
        CameraController controller = CameraController.self;

        public void OnOpen()
        {
            controller.settings.Open();
        }

        public void OnClose()
        {
            controller.settings.Close();
        }
    }


    class BluetoothObjectListener : UnityEngine.Object, MenuHelper.IDropdownMenuListener
    {
        CameraController controller = CameraController.self;

        /// <summary>
        /// On a successful connection the icon turns blue and the button is forced into its pressed
        /// state; on failure the icon turns red.
        /// </summary>
        public void OnOpen()
        {
            if (controller.leica.Connect())
            {
                bluetoothMenu.apexButton.SetIconColor(Color.blue);
                bluetoothMenu.ForceButtonPressed(bluetoothMenu.apexButton.gameObject,false);
            }
            else
            {
                bluetoothMenu.apexButton.SetIconColor(Color.red);
            }
            Debug.LogError("Bluetooth Object Listener OnOpen was called.");
        }

        /// <summary>
        /// Closing always disconnects and resets the icon to red.
        /// </summary>
        public void OnClose()
        {
            controller.leica.Disconnect();
            bluetoothMenu.apexButton.SetIconColor(Color.red);
            Debug.LogError("Bluetooth Object Listener OnCLose was called.");
        }
    }

    class MoasureObjectListener : UnityEngine.Object, MenuHelper.IDropdownMenuListener
    {
        CameraController controller = CameraController.self;

        public void OnOpen()
        {
        }

        public void OnClose()
        {
        }
    }

    public class RoomNoteObjectListener : MenuHelper.IDropdownMenuListener
    {
        Walkthrough2D.RoomNoteSettings roomNoteSettings;

        /// <summary>
        /// The first open fetches the singleton and calls Initialize instead of Show; later opens
        /// call Show.
        /// </summary>
        public void OnOpen()
        {
            if (roomNoteSettings == null)
            {
                roomNoteSettings = Walkthrough2D.RoomNoteSettings.instance;
                roomNoteSettings.Initialize();
            }
            else
            {
                roomNoteSettings.Show();
            }
        }

        /// <summary>
        /// Hide runs only after at least one open has fetched the settings instance.
        /// </summary>
        public void OnClose()
        {
            if (roomNoteSettings != null)
            {
                roomNoteSettings.Hide();
            }
        }
    }


    class POMenuListener : MenuHelper.IDropdownMenuListener
    {

        CameraController controller = CameraController.self;

        /// <summary>
        /// Shows the place-objects panel owned by the controller.
        /// </summary>
        public void OnOpen()
        {
            controller.poController.Show();
        }

        public void OnClose()
        {
            controller.poController.Hide();
        }
    }


    #endregion

}
