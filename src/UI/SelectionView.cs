/*
 * Drives a selection menu made of a column of opener toggles and a pop-up accordion window, both
 * found by child name in Initialize, which must run before anything else. SetViewHandlerMap
 * registers SelectElementViewHandler objects by viewHandlerName, indexes them into one
 * SelectionGroup per SelectionGroupType, and builds one opener toggle per handler.
 * SetGroupOpenerTogglesActive then shows a group's toggles, hides those that the selection or
 * copy-paste state rules out, and sizes the column to the visible count. EnableAccordion fills the
 * window with the sections a handler generates and grows it in, and DisableAccordion closes the
 * sections and shrinks it out; _rectWindowAnimationStatus tracks these tweens for isAnimating.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using CalvoNex;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

public class SelectionView : MonoBehaviour
{
    /// <summary>
    /// Signature of the callback that EnableAccordion attaches to each section's onOpenStart; it
    /// receives the handler that built the window and the index of the section that is starting to
    /// open.
    /// </summary>
    public delegate void OnAccordionSectionOpen(SelectElementViewHandler viewHandler, int index);

    #region SelectionObjectGroup Class

    /// <summary>
    /// Ordered, duplicate-free list of handler keys (viewHandlerName values) that belong to one
    /// SelectionGroupType; it is filled by UpdateSelectionGroupMap in the order the handlers were
    /// registered.
    /// </summary>
    public class SelectionGroup
    {
        private SelectionGroupType _group;
        /// <summary>
        /// Stays null until the first AddKey call, so viewHandlerCount needs AddKey to have run
        /// first; UpdateSelectionGroupMap always adds a key right after it creates a group.
        /// </summary>
        private List<string> _viewHandlerKeys;

        public SelectionGroupType group
        {
            get { return _group; }
        }

        /// <summary>
        /// Returns the list itself and not a copy, so a caller that changes it changes the group.
        /// </summary>
        public List<string> viewHandlerKeys
        {
            get { return _viewHandlerKeys; }
        }

        public int viewHandlerCount
        {
            get { return _viewHandlerKeys.Count; }
        }

        /// <summary>
        /// Appends each key that is not already present, so repeated keys, within one call or
        /// across calls, are kept once at their first position. Passing null as the array makes
        /// keys.Length throw.
        /// </summary>
        public void AddKey(params string[] keys)
        {
            if (_viewHandlerKeys == null)
            {
                _viewHandlerKeys = new List<string>();
            }

            var length = keys.Length;
            for (var i = 0; i < length; i++)
            {
                var key = keys[i];
                if (!_viewHandlerKeys.Contains(key))
                {
                    _viewHandlerKeys.Add(key);
                }
            }
        }

        /// <summary>
        /// Returns null instead of throwing when the list is missing or the index is out of range;
        /// callers then pass that null on to GetSelectElementViewHandler.
        /// </summary>
        public string GetKey(int index)
        {
            if (_viewHandlerKeys == null || index < 0 || index >= _viewHandlerKeys.Count)
            {
                return null;
            }
            return _viewHandlerKeys[index];
        }

        /// <summary>
        /// The private constructor leaves CreateInstance as the only way to build a group, and
        /// CreateInstance sets the group type, which has no setter.
        /// </summary>
        private SelectionGroup() { }

        public static SelectionGroup CreateInstance(SelectionGroupType g)
        {
            return new SelectionGroup() { _group = g };
        }
    }

    #endregion

    #region Constants

    /// <summary>
    /// Names of child objects that Initialize searches for under this transform; renaming one of
    /// them in the prefab breaks the lookup.
    /// </summary>
    private const string PANEL_SELECTION_OBJECT = "SelectionObjectPanel";
    private const string NEW_MENU_SELECTION_OBJECT = "NewSelectionObjectWindow";
	private const string SELECTION_ACCORDION_VIEW = "SelectionAccordionView";
    private const string BUTTON_GROUP = "ButtonGroup";
    private const string DROPDOWN_SELECTION = "SelectionDropdown";
    private const string PANEL_DROPDOWN_SELECTION = "SelectionDropDownPanel";
    private const string TITLE_PANEL = "TitlePanel";
    private const string SUBTITLE_PANEL = "SubTitlePanel";
    private const string SHOW_TOGGLE = "SlideToggle";
    private const string TEXT_TITLE = "TxtTitle";
    private const string TEXT_SUBTITLE = "TxtSubTitle";

    /// <summary>
    /// Size the accordion window reaches when it is fully open, whether it is tweened there or
    /// snapped there.
    /// </summary>
    private static Vector2 MENU_WINDOW_SIZE = new Vector2(420f, 420f);
    /// <summary>
    /// Width of the toggle column and height of each toggle. ChangeAnchorPosition also uses it as
    /// the horizontal offset that puts the window beside the column.
    /// </summary>
    private const float OPENER_TOGGLE_SIZE = 50f;
    private const float OPENER_TOGGLE_SPACING = 6.0f;

    #endregion

    #region GUI Fields

    //Left Side Buttons
    private RectTransform _selectionPanel;
    private APEXDropdown _applyToDropdownSelection;
    private APEXSlideToggle _showToggle;
    private Transform _selectionDropdownPanel;
    private ToggleGroup _openerToggleGroup;
    private RectTransform _openerToggleRect;
    
    //Title
    private Transform subTitlePanel;
    private Transform titlePanel;
    private Text txtTitle;
    private Text txtSubTitle;

    #endregion

    /// <summary>
    /// Half of the toggle column size set by SetGroupOpenerTogglesActive, and zero after
    /// ResetViewSize.
    /// </summary>
    private Vector2 _openerTogglesViewSize = Vector2.zero;
    /// <summary>
    /// -1 when idle, 1 while the open tween runs and 0 while the close tween runs; the OnComplete
    /// of the scale tween sets it back to -1.
    /// </summary>
    private int _rectWindowAnimationStatus = -1;
    private GameObject _selectionPanelGO;
    private Dictionary<string, SelectElementViewHandler> _selectElementViewHandlerMap =
        new Dictionary<string, SelectElementViewHandler>();
    private Dictionary<SelectionGroupType, SelectionGroup> _selectionGroupMap = new Dictionary<SelectionGroupType,SelectionGroup>();

    //Menu Window
    private RectTransform rectNewSelectionWindow;
    private Transform accordionTransform;
    private SelectElementAccordion selectElementAccordion;
    /// <summary>
    /// Sections built by the latest EnableAccordion call, indexed the same way as the handler's
    /// contents; DisableAccordion sets this back to null.
    /// </summary>
    private AccordionUI.AccordionViewSection[] accordionSections;

    #region Computed Fields

    public APEXDropdown applyToDropdownSelection
    {
        get { return _applyToDropdownSelection; }
    }

    public Vector2 menuWindowSize
    {
        // Reads the live rect, so during a tween it gives the size at that moment and not
        // MENU_WINDOW_SIZE.
        get { return rectNewSelectionWindow.rect.size;}
    }

    public bool isMenuShown
    {
        get { return accordionTransform.gameObject.activeInHierarchy; }
    }

    public bool isOpenerToggleGroupActive
    {
        get { return _openerToggleRect.gameObject.activeInHierarchy; }
    }

    public Vector2 openerTogglesViewSize
    {
        get { return _openerTogglesViewSize; }
    }

    public GameObject selectionPanelGO
    {
        // Looks up the panel's GameObject on first access and then reuses the cached reference.
        get { return _selectionPanelGO ?? (_selectionPanelGO = _selectionPanel.gameObject); }
    }

    public RectTransform selectionPanel
    {
        get { return _selectionPanel; }
    }

    public bool isSelectionPanelActive
    {
        get{ return selectionPanelGO.activeInHierarchy; }
    }

    public Vector3 selectionPanelPosition
    {
        get{ return _selectionPanel.position;}
    }

    public bool isAnimating
    {
        get { return !(_rectWindowAnimationStatus == -1); }
    }

    public Dictionary<string, SelectElementViewHandler> selectElementViewHandlerMap
    {
        get { return _selectElementViewHandlerMap; }
    }

    public SelectElementViewHandler GetSelectElementViewHandler(string key)
    {
        // A null key makes ContainsKey throw; an unknown key gives null.
        if (_selectElementViewHandlerMap == null || !_selectElementViewHandlerMap.ContainsKey(key))
        {
            return null;
        }

        return _selectElementViewHandlerMap[key];
    }

    /// <summary>
    /// Returns the first handler that has the tag and, when vhName is given, also has that
    /// viewHandlerName. Among several matches it returns whichever one the dictionary enumerates
    /// first; null or empty vhName matches any name.
    /// </summary>
    public SelectElementViewHandler GetSelectElementViewHandlerByTag(string tag, string vhName = null)
    {
        var values = _selectElementViewHandlerMap.Values;
        foreach (var value in values)
        {
            if (value.HasTag(tag))
            {
                if (string.IsNullOrEmpty(vhName) || value.viewHandlerName == vhName)
                {
                    return value;
                }
            }
        }

        return null;
    }
    public SelectionGroup GetSelectionGroup(SelectionGroupType groupType)
    {
        if (_selectionGroupMap == null || !_selectionGroupMap.ContainsKey(groupType))
        {
            return null;
        }

        return _selectionGroupMap[groupType];
    }

    /// <summary>
    /// Builds an array in the group's key order. An entry is null when its key has no handler in
    /// the map, and the whole result is null when the group is unknown.
    /// </summary>
    public SelectElementViewHandler[] GetViewHandlersFromGroup(SelectionGroupType groupType)
    {
        var selectionGroup = GetSelectionGroup(groupType);
        if (selectionGroup != null)
        {
            var count = selectionGroup.viewHandlerCount;
            var viewHandlers = new SelectElementViewHandler[count];
            for (var i = 0; i < count; i++)
            {
                var key = selectionGroup.GetKey(i);
                var viewHandler = GetSelectElementViewHandler(key);
                viewHandlers[i] = viewHandler;
            }
            return viewHandlers;
        }
        return null;
    }



    #endregion

    #region Object State

    /// <summary>
    /// Caches every child reference the view uses, so no other method works before this one runs.
    /// UIHelper.GetObject looks children up by the constant names. The accordion component is added
    /// if it is missing. The panel and the window both start hidden.
    /// </summary>
    public void Initialize()
    {
        var childrenTransforms = UIHelper.GetChild<Transform>(transform);
        _selectionPanel = UIHelper.GetObject<Transform>(childrenTransforms, PANEL_SELECTION_OBJECT).GetComponent<RectTransform>();
        _openerToggleGroup = UIHelper.GetObject<Transform>(childrenTransforms, BUTTON_GROUP).GetComponent<ToggleGroup>();
        _openerToggleRect = _openerToggleGroup.GetComponent<RectTransform>();
        _selectionDropdownPanel = UIHelper.GetObject<Transform>(childrenTransforms, PANEL_DROPDOWN_SELECTION);
        _applyToDropdownSelection = UIHelper.GetObject<APEXDropdown>(childrenTransforms, DROPDOWN_SELECTION);

        txtTitle = UIHelper.GetObject<Text>(childrenTransforms, TEXT_TITLE);
        txtSubTitle = UIHelper.GetObject<Text>(childrenTransforms, TEXT_SUBTITLE);
        titlePanel = UIHelper.GetObject<Transform>(childrenTransforms, TITLE_PANEL);
        subTitlePanel = UIHelper.GetObject<Transform>(childrenTransforms, SUBTITLE_PANEL);
        _showToggle = UIHelper.GetObject<APEXSlideToggle>(childrenTransforms, SHOW_TOGGLE);
        
        rectNewSelectionWindow = UIHelper.GetObject<RectTransform>(childrenTransforms, NEW_MENU_SELECTION_OBJECT);
        accordionTransform = UIHelper.GetObject<Transform>(childrenTransforms, SELECTION_ACCORDION_VIEW);
        selectElementAccordion = UIHelper.AddOrGet<SelectElementAccordion>(accordionTransform.gameObject);
        UIThemeBindExtension.Bind_Get_MAIN_Background(rectNewSelectionWindow.GetComponent<Image>());

        _selectionPanel.gameObject.SetActive(false);
        rectNewSelectionWindow.gameObject.SetActive(false);
    }

    /// <summary>
    /// Replaces every registration: both maps are cleared, then each handler gets the shared show
    /// toggle, is added to its groups, and is stored by viewHandlerName. Apply-to handlers are also
    /// deserialized. A repeated viewHandlerName makes Dictionary.Add throw after that handler's
    /// groups were already updated. The opener toggles are rebuilt at the end, so they match the
    /// new set.
    /// </summary>
    public void SetViewHandlerMap(SelectElementViewHandler[] viewHandlers)
    {
        _selectElementViewHandlerMap.Clear();
        _selectionGroupMap.Clear();
        var length = viewHandlers.Length;
        for (var i = 0; i < length; i++)
        {
            var viewHandler = viewHandlers[i];
            viewHandler.SetShowToggle(_showToggle);
            UpdateSelectionGroupMap(viewHandler);
            // The as-cast gives null for other handler types, and the is-check keeps Deserialize
            // from being called on that null.
            var handler = viewHandler as SelectElementApplyToViewHandler;
            if (viewHandler is SelectElementApplyToViewHandler)
            {
                handler.Deserialize();
            }
            _selectElementViewHandlerMap.Add(viewHandlers[i].viewHandlerName, viewHandler);
        }
        CreateOpenerToggles();
    }

    /// <summary>
    /// Registers every SelectElementViewHandler asset found under the Resources folder
    /// SelectElementData/ViewHandlers.
    /// </summary>
    private void InitializeViewHandlerMap()
    {
        var viewHandlers = Resources.LoadAll<SelectElementViewHandler>("SelectElementData/ViewHandlers");
        SetViewHandlerMap(viewHandlers);
    }

    /// <summary>
    /// Rebuilds the toggle column. Old children are destroyed, one toggle is instantiated per
    /// registered handler and joined to the shared ToggleGroup, which makes them mutually
    /// exclusive, and each toggle starts hidden. Dictionary order is arbitrary, so the handlers are
    /// then sorted by openerToggleSiblingIndex and each in turn moves its toggle to the last
    /// sibling slot. The toggles therefore end up in ascending index order; for indexes 2, 0, 1 the
    /// final order is 0, 1, 2.
    /// </summary>
    private void CreateOpenerToggles()
    {
        Utils.DestroyChildren(_openerToggleGroup.gameObject);
        var toggleButton = Resources.Load("UI_v2/SelectionObject/ToggleButton") as GameObject;
        var tintColorBlock = ColorBlock.defaultColorBlock;
        UIThemeBindExtension.BindIconColorBlock(ref tintColorBlock);

        foreach (var viewHandler in _selectElementViewHandlerMap.Values)
        {
            var toggle = Instantiate(toggleButton).GetComponent<APEXToggle>();
            toggle.transform.SetParent(_openerToggleGroup.transform);
            toggle.group = _openerToggleGroup;
            viewHandler.SetOpenerToggle(toggle, tintColorBlock);
            viewHandler.SetOpenerToggleActive(false);
        }

        var viewHandlerList = new List<SelectElementViewHandler>(_selectElementViewHandlerMap.Values);
        var viewHandlerComparer = new ViewHandlerOpenerToggleComparer();
        viewHandlerList.Sort(viewHandlerComparer);
        var viewHandlerCount = viewHandlerList.Count;
        for (var i = 0; i < viewHandlerCount; i++)
        {
            viewHandlerList[i].SetOpenerToggleToLastSiblingIndex();
        }
    }

    private void OnDestroy()
    {
        Destroy();
    }

    /// <summary>
    /// Cleans all handler contents first and then strips their listeners. OnDestroy calls it, and
    /// callers may also call it earlier.
    /// </summary>
    public void Destroy()
    {
        CleanAllViewHandlerContents();
        RemoveAllViewHandlerListeners();
    }

    #endregion

    #region Utility Methods

    /// <summary>
    /// Only handlers that are SelectElementApplyToViewHandler and have a combinedApplyType other
    /// than NONE receive the three delegates; all other handlers are left as they are.
    /// </summary>
    public void SetAllSelectElementApplyToViewHandlerListeners(SelectElementApplyToViewHandler.GridCellClickedDelegate cellClickedDelegate
        , SelectElementApplyToViewHandler.GetTintsMethod getTintsMethod, SelectElementApplyToViewHandler.UpdateSelectedGridCellDelegate updateSelectedGridCellDelegate)
    {
        var values = _selectElementViewHandlerMap.Values;
        foreach (var value in values)
        {
            var handler = value as SelectElementApplyToViewHandler;
            if (handler != null && handler.combinedApplyType != ApplyType.NONE)
            {
                handler.SetListeners(cellClickedDelegate, getTintsMethod, updateSelectedGridCellDelegate);
            }
        }
    }

    /// <summary>
    /// Skipped when the map is null; otherwise calls CleanContents on every registered handler.
    /// </summary>
    private void CleanAllViewHandlerContents()
    {
        if (_selectElementViewHandlerMap == null) return;
        
        foreach (var kvp in _selectElementViewHandlerMap)
        {
            kvp.Value.CleanContents();
        }
    }

    private void RemoveAllViewHandlerListeners()
    {
        if (_selectElementViewHandlerMap == null) return;
        
        var values = _selectElementViewHandlerMap.Values;
        foreach (var value in values)
        {
            value.RemoveAllListeners();
        }
    }

    /// <summary>
    /// Reports whether a handler is registered under the key; a null map counts as not registered.
    /// </summary>
    private bool HasViewHandler(string key)
    {
        if (_selectElementViewHandlerMap == null || !_selectElementViewHandlerMap.ContainsKey(key))
        {
            return false;
        }

        return true;
    }

    private void UpdateSelectionGroupMap(SelectElementViewHandler viewHandler)
    {
        UpdateSelectionGroupMap(viewHandler.viewHandlerName, viewHandler.groups);
    }

    /// <summary>
    /// Creates a group the first time any handler names it, then adds the handler's name to it. A
    /// handler whose groups array is empty belongs to no group, and a null array throws.
    /// </summary>
    private void UpdateSelectionGroupMap(string viewHandlerName, SelectionGroupType[] groups)
    {
        var length = groups.Length;
        for (var i = 0; i < length; i++)
        {
            var group = groups[i];
            if (!_selectionGroupMap.ContainsKey(group))
            {
                _selectionGroupMap.Add(group, SelectionGroup.CreateInstance(group));
            }
            _selectionGroupMap[group].AddKey(viewHandlerName);
        }
    }

    /// <summary>
    /// Always true except in sketch mode for the handler named BayWindow, which is available only
    /// when the last selection is a window that has a bay window.
    /// </summary>
    public static bool HasToggleAvailable(SelectElementViewHandler viewHandler)
    {
        var result = true;
        if (MainSystem.shared.sketchMode && Utils.StrSame(viewHandler.viewHandlerName, "BayWindow"))
        {
            var selection = SceneTrackers.lastSelection;
            result = selection != null && selection.IsWindow && selection.window.bayWindow != null;
        }

        return result;
    }

    /// <summary>
    /// Shows or hides the toggles of one group and counts how many stay visible. With multi-select
    /// on, every handler except those whose object name is DeleteViewHandler or Door is marked
    /// unavailable; those two keep their previous availability. Without multi-select,
    /// HasToggleAvailable decides. Each unavailable handler is hidden and not counted. Unknown
    /// groups return without any change.
    /// </summary>
    public void SetGroupOpenerTogglesActive(SelectionGroupType group, bool active)
    {
        var cameraController = CameraController.self;
        var selectionGroup = GetSelectionGroup(group);
        if (selectionGroup == null) return;
        var viewHandlerCount = selectionGroup.viewHandlerCount;
        var activeCount = viewHandlerCount;
        var hasMultiSelect = cameraController.sketch.hasMultiSelect;
        for (var i = 0; i < viewHandlerCount; i++)
        {
            var key = selectionGroup.GetKey(i);
            var viewHandler = GetSelectElementViewHandler(key);
            viewHandler.SetOpenerToggleActive(active);
            viewHandler.SetOpenerIsOnValue(false);
            if (hasMultiSelect)
            {
                if (!Utils.StrSame(viewHandler.name, "DeleteViewHandler") &&
                    !Utils.StrSame(viewHandler.name, "Door"))
                {
                    viewHandler.isOpenerAvailable = false;
                }
            }
            else
            {
                viewHandler.isOpenerAvailable = HasToggleAvailable(viewHandler);
            }
           
            if (!viewHandler.isOpenerAvailable)
            {
                viewHandler.SetOpenerToggleActive(false);
                activeCount--;
                continue;
            }

            // Paste rules: when nothing can be pasted, in sketch mode with a room, wall or bench
            // targeted, the toggle stays visible and counted but is disabled. In sketch mode with
            // any other target, or with no target, it is hidden. Outside sketch mode it is only
            // disabled. When pasting is possible, it is hidden in sketch mode if the target is not
            // a room, wall or bench.
            var target = SelectionMenuManager.Instance.targetSelectable;
            if (cameraController.copyPasteController != null)
            {
                if (Utils.StrSame(viewHandler.viewHandlerName, "Paste"))//Hide the paste button if needed
                {
                    if (!cameraController.copyPasteController.hasCopiedObject || !cameraController.copyPasteController.canPasteObject)
                    {
                        if (cameraController.sketchMode)
                        {
                            if (target != null)
                            {
                                if (target.sceneElement.IsRoom || target.sceneElement.IsWall || target.sceneElement.IsBench)
                                {
                                    viewHandler.SetOpenerToggleEnable(false);
                                    continue;
                                }
                            }

                            activeCount--;
                            viewHandler.SetOpenerToggleActive(false);
                        } else
                            viewHandler.SetOpenerToggleEnable(false);
                    }
                    else if(cameraController.sketchMode && target != null && !target.sceneElement.IsBench && !target.sceneElement.IsRoom && !target.sceneElement.IsWall)
                    {
                        activeCount--;
                        viewHandler.SetOpenerToggleActive(false);
                    }
                }
                else if (Utils.StrSame(viewHandler.viewHandlerName, "Copy") & hasMultiSelect)
                {
                    activeCount--;
                    viewHandler.SetOpenerToggleActive(false);
                }
                
            }
        }

        _openerToggleRect.gameObject.SetActive(active);
        // Sizes are zeroed first, so a deactivated group leaves the column with zero size.
        ResetViewSize();
        if (active)
        {
            // Height is the count times 50 plus 6 between neighbours: with 3 visible toggles that
            // is 150 + 12 = 162, giving (50, 162), and the stored view size is half of that, (25,
            // 81).
            var size = new Vector2(OPENER_TOGGLE_SIZE, (OPENER_TOGGLE_SIZE * activeCount) + OPENER_TOGGLE_SPACING * (activeCount - 1));
            _selectionPanel.sizeDelta = size;
            _openerToggleRect.sizeDelta = size;
            _openerTogglesViewSize = size / 2;
        }
    }

    /// <summary>
    /// Zeroes the toggle rect size, the panel size and the cached half size together.
    /// </summary>
    public void ResetViewSize()
    {
        _openerTogglesViewSize = _openerToggleRect.sizeDelta = _selectionPanel.sizeDelta = Vector2.zero;
    }

    /// <summary>
    /// Only enables or disables the listed handlers' toggles within the group. It does not show,
    /// hide or recount them, so the column size stays as it was. Unknown groups are ignored.
    /// </summary>
    public void SetGroupOpenerTogglesActive(SelectionGroupType group, bool active, string[] viewHandlerNames)
    {
        var selectionGroup = GetSelectionGroup(group);
        if (selectionGroup == null) return;
        var viewHandlerCount = selectionGroup.viewHandlerCount;
        for (var i = 0; i < viewHandlerCount; i++)
        {
            var key = selectionGroup.GetKey(i);
            var viewHandler = GetSelectElementViewHandler(key);
            foreach (var viewHandlerName in viewHandlerNames)
            {
                if (Utils.StrSame(viewHandler.viewHandlerName, viewHandlerName))
                {
                    viewHandler.SetOpenerToggleEnable(active);
                }
            }
        }
    }

    /// <summary>
    /// Requires a registered group: for an unknown group, selectionGroup is null and reading its
    /// count throws. For each handler it runs Clean, then detaches the selection object, then
    /// clears the contents, in that order.
    /// </summary>
    public void CleanGroupViewHandlers(SelectionGroupType group)
    {
        var selectionGroup = GetSelectionGroup(group);
        var viewHandlerCount = selectionGroup.viewHandlerCount;
        for (var i = 0; i < viewHandlerCount; i++)
        {
            var key = selectionGroup.GetKey(i);
            var viewHandler = GetSelectElementViewHandler(key);
            viewHandler.Clean();
            viewHandler.SetISelectionObject(null);
            viewHandler.CleanContents();
        }
    }

    /// <summary>
    /// Only detaches the selection object from each handler in the group and keeps their contents;
    /// like the method above, it needs the group to exist.
    /// </summary>
    public void CleanGroupViewHandlersSelectionObjects(SelectionGroupType group)
    {
        var selectionGroup = GetSelectionGroup(group);
        var viewHandlerCount = selectionGroup.viewHandlerCount;
        for (var i = 0; i < viewHandlerCount; i++)
        {
            var key = selectionGroup.GetKey(i);
            var viewHandler = GetSelectElementViewHandler(key);
            viewHandler.SetISelectionObject(null);
        }
    }

    /// <summary>
    /// Passes the flag to HighlightSelectionProperty on every handler of the group; the group must
    /// exist.
    /// </summary>
    public void HighlightGroupViewHandlers(SelectionGroupType group, bool flag)
    {
        var selectionGroup = GetSelectionGroup(group);
        var viewHandlerCount = selectionGroup.viewHandlerCount;
        for (var i = 0; i < viewHandlerCount; i++)
        {
            var key = selectionGroup.GetKey(i);
            var viewHandler = GetSelectElementViewHandler(key);
            viewHandler.HighlightSelectionProperty(flag);
        }
    }

    /// <summary>
    /// Set all SelectElementViewHandler's show toggle listener to the same listener.
    /// </summary>
    public void SetAllShowTogglesListener(SelectElementViewHandler.OnToggleValueChanged listener)
    {
        var viewHandlers = _selectElementViewHandlerMap.Values;
        foreach (var viewHandler in viewHandlers)
        {
            viewHandler.SetShowToggleListener(listener);
        }
    }

    /// <summary>
    /// Hides and switches off every handler's toggle, whatever group it belongs to. The column rect
    /// and its sizes are left unchanged.
    /// </summary>
    public void HideOpenerToggles()
    {
        var viewHandlers = _selectElementViewHandlerMap.Values;
        foreach (var viewHandler in viewHandlers)
        {
            viewHandler.SetOpenerToggleActive(false);
            viewHandler.SetOpenerIsOnValue(false);
        }
    }

    /// <summary>
    /// Set all SelectElementViewHandler's opener toggle listener to the same listener.
    /// </summary>
    public void SetAllOpenerTogglesListener(SelectElementViewHandler.OnToggleValueChanged listener)
    {
        var viewHandlers = _selectElementViewHandlerMap.Values;
        foreach (var viewHandler in viewHandlers)
        {
            viewHandler.SetOpenerToggleListener(listener);
        }
    }

    /// <summary>
    /// Does nothing for a null handler. Otherwise shows the window and the panel, sets the titles,
    /// and shows the subtitle panel only for handlers with a show toggle. It then builds the
    /// sections from the handler's view data and places content i into section i; this requires
    /// GenerateSections to return at least as many sections as the handler has contents.
    /// </summary>
    public void EnableAccordion(SelectElementViewHandler viewHandler, bool animated = true, OnAccordionSectionOpen accordionSectionOpenCallback = null)
    {
        if (viewHandler == null) return;
        
        rectNewSelectionWindow.gameObject.SetActive(true);
        _selectionPanel.gameObject.SetActive(true);
        
        SetWindowTitle(viewHandler.title);
        subTitlePanel.gameObject.SetActive(viewHandler.mcHasShowToggle);
        SetWindowSubTitle(viewHandler.subTitle);
        
        if (viewHandler is SelectElementApplyToViewHandler)
        {
            (viewHandler as SelectElementApplyToViewHandler).UpdateAllSelected();
        }
        
        var viewData = viewHandler.GenerateContentViewData();
        var contents = viewHandler.GenerateContents();

        selectElementAccordion.accordion.SetExpandProtocol(AccordionUI.ExpandProtocol.bottom);
        selectElementAccordion.accordion.SetSectionData(viewData);
        
        accordionSections = selectElementAccordion.accordion.GenerateSections();
        
        // Headers are clickable, and the first section is opened radio-style, only when the
        // handler has no show toggle or the slide toggle points RIGHT; the Riser handler always
        // uses this mode.
        var isOpenerToggleMode = !viewHandler.mcHasShowToggle || _showToggle.CurrentDirection == APEXSlideToggle.Direction.RIGHT;
       
        if(Utils.StrSame(viewHandler.viewHandlerName, "Riser"))
        {
            isOpenerToggleMode = true;
        }
        var length = contents.Length;
        for (var i = 0; i < length; i++)
        {
            selectElementAccordion.AddContent(contents[i], viewData[i], accordionSections[i], !viewHandler.overrideMaxSectionHeight);
            accordionSections[i].Header.gameObject.SetActive(true);
            
            if (accordionSectionOpenCallback != null)
            {
                // A copy of the loop index is captured, so each callback reports its own section
                // and not the final value of i.
                var index = i;
                accordionSections[i].onOpenStart = () => { accordionSectionOpenCallback(viewHandler, index); };
            }

            AccordionUI.AccordionViewSection.IsHeaderClickable(accordionSections[i], isOpenerToggleMode);
        }
        
        // Runs after every section has received its content, so the refresh reaches all sections.
        viewHandler.UpdateAllViewData();

        // A single section needs no header, so it is hidden.
        if (length == 1)
        {
            accordionSections[0].Header.gameObject.SetActive(false);
        }
        
        TweenCallback toggleOnAction = null;
        if (isOpenerToggleMode)
        {
            // Opens section 0 with !animated passed as the second argument and switches the
            // handler's toggle on. When animated, this runs only after the grow tween finishes.
            toggleOnAction = () =>
            {
                selectElementAccordion.accordion.SetViewModeSafeRadio(0, !animated);
                viewHandler.SetOpenerIsOnValue(true);
            };
        }
        
        if (animated)
        {
            AnimateAccordionRectWindow(open: true, onCompleteAction: toggleOnAction);
        }
        else
        {
            // Without animation the window is set straight to full scale and MENU_WINDOW_SIZE.
            rectNewSelectionWindow.localScale = Vector3.one;
            rectNewSelectionWindow.sizeDelta = MENU_WINDOW_SIZE;
            if (toggleOnAction != null)
            {
                toggleOnAction();
            }
        }
    }

    public void EnableAccordion(string key, bool animated = true)
    {
        EnableAccordion(GetSelectElementViewHandler(key), animated);
    }

    /// <summary>
    /// Kills running window tweens without completing them, so an open tween's OnComplete,
    /// including its status reset, does not run. When animated, it closes all sections and, 0.25 s
    /// later, clears titles and sections and then starts the shrink tween. Otherwise it cleans up
    /// at once, hides the window and resets the status itself. In both paths the panel is left
    /// active.
    /// </summary>
    public void DisableAccordion(bool animated = true, Action onDisableAccordionFinished = null)
    {
        rectNewSelectionWindow.DOKill(false);
        // Shared cleanup: titles are blanked and the caller's callback runs before the section
        // callbacks are removed, the sections are cleared and accordionSections is reset to null.
        Action cleanMethod = () =>
        {
            SetWindowSubTitle(string.Empty);
            SetWindowTitle(string.Empty);
            if (onDisableAccordionFinished != null)
            {
                onDisableAccordionFinished();
            }

            if (accordionSections != null)
            {
                for (var i = 0; i < accordionSections.Length; i++)
                {
                    accordionSections[i].onOpenStart = null;
                }
            }
            selectElementAccordion.accordion.ClearSections();
            accordionSections = null;
        };
        if (animated)
        {
            var closeAnimationTime = 0.25f;
            Action close = () =>
            {
                cleanMethod();
                AnimateAccordionRectWindow(open:false);
                _selectionPanel.gameObject.SetActive(true);
            };
            selectElementAccordion.accordion.CloseAllSections();
            Utils.CallMethodAfterDelay(this, close, closeAnimationTime);
        }
        else
        {
            cleanMethod();
            rectNewSelectionWindow.gameObject.SetActive(false);
            _selectionPanel.gameObject.SetActive(true);
            _rectWindowAnimationStatus = -1;
        }
    }

    /// <summary>
    /// Requires an open accordion, because accordionSections is null once it is disabled. A true
    /// flag opens the section at the index radio-style, and a false flag closes all sections;
    /// headers become clickable exactly when the flag is true.
    /// </summary>
    public void OpenCurrentAccordionContentSection(bool flag = true, int index = 0)
    {
        if (flag)
        {
            selectElementAccordion.accordion.SetViewModeSafeRadio(index);
        }
        else
        {
            selectElementAccordion.accordion.CloseAllSections();
        }

        var length = accordionSections.Length;
        for (var i = 0; i < length; i++)
        {
            AccordionUI.AccordionViewSection.IsHeaderClickable(accordionSections[i], flag);
        }
    }

    /// <summary>
    /// Moves the window's anchor to the matching corner and offsets it by the column width: right
    /// for left corners, left for right corners. Any other anchor value leaves the window where it
    /// is.
    /// </summary>
    public void ChangeAnchorPosition(UIAnchor anchorType)
    {
        if (anchorType == UIAnchor.TOPLEFT)
        {
            UIHelper.ChangeAnchor(rectNewSelectionWindow,anchorType, new Vector2(0, 1));
            rectNewSelectionWindow.anchoredPosition = new Vector2(OPENER_TOGGLE_SIZE, 0);
        }
        else if(anchorType == UIAnchor.TOPRIGHT)
        {
            UIHelper.ChangeAnchor(rectNewSelectionWindow,anchorType, new Vector2(1, 1));
            rectNewSelectionWindow.anchoredPosition = new Vector2(-OPENER_TOGGLE_SIZE, 0);
        }

        if (anchorType == UIAnchor.BOTTOMLEFT)
        {
            UIHelper.ChangeAnchor(rectNewSelectionWindow,anchorType, new Vector2(0, 0));
            rectNewSelectionWindow.anchoredPosition = new Vector2(OPENER_TOGGLE_SIZE, 0);
        }
        else if(anchorType == UIAnchor.BOTTOMRIGHT)
        {
            UIHelper.ChangeAnchor(rectNewSelectionWindow,anchorType, new Vector2(1, 0));
            rectNewSelectionWindow.anchoredPosition = new Vector2(-OPENER_TOGGLE_SIZE, 0);
        }
    }
	
	/// <summary>
	/// Sets the status to 1 or 0, stops the previous tweens, and activates the window so the tween
	/// can be seen. Size and scale then tween together over 0.2 s with InOutQuad. Only the scale
	/// tween carries OnComplete, which runs the caller's action, hides the window after a close,
	/// and sets the status back to idle.
	/// </summary>
	private void AnimateAccordionRectWindow(bool open, TweenCallback onCompleteAction = null)
	{
		_rectWindowAnimationStatus = open ? 1 : 0;
		rectNewSelectionWindow.DOKill(complete:false);
	    var size = open ? MENU_WINDOW_SIZE : Vector2.zero;
	    var scale = open ? Vector3.one : Vector3.zero;
	    var duration = 0.2f;
	    var ease = Ease.InOutQuad;
		rectNewSelectionWindow.gameObject.SetActive(true);
		rectNewSelectionWindow.DOSizeDelta(size, duration).SetEase(ease);
		rectNewSelectionWindow.DOScale(scale, duration).SetEase(ease).OnComplete(() =>
		{
		    if (onCompleteAction != null)
		    {
		        onCompleteAction();
		    }
		    
		    if (!open)
			{
				rectNewSelectionWindow.gameObject.SetActive(false);
			}
			_rectWindowAnimationStatus = -1;
		});
	}

    public void SetWindowTitle(string title)
    {
        // The H2 text theme is applied again every time the title changes.
        txtTitle.text = title;
        ApplyTextTheme.ApplyH2(txtTitle);
    }

    public void SetWindowSubTitle(string title)
    {
        txtSubTitle.text = title;
    }

    public void SetApplyToDropdownPanelActive(bool flag)
    {
        _selectionDropdownPanel.gameObject.SetActive(flag);
    }

    public void SetApplyToDropDownOptionData(string optionDataText)
    {
        _applyToDropdownSelection.SetOptionData(optionDataText);
    }

    public void SetSelectionPanelPosition(Vector3 position)
    {
        _selectionPanel.position = position;
    }

    public void SetSelectionPanelActive(bool flag)
    {
        selectionPanelGO.SetActive(flag);
    }

    #endregion

    #region Inner Class

    /// <summary>
    /// Sorts handlers by ascending openerToggleSiblingIndex by subtracting one index from the
    /// other; CreateOpenerToggles uses it to order the toggles.
    /// </summary>
    private class ViewHandlerOpenerToggleComparer : IComparer<SelectElementViewHandler>
    {
        public int Compare(SelectElementViewHandler x, SelectElementViewHandler y)
        {
            return x.openerToggleSiblingIndex - y.openerToggleSiblingIndex;
        }
    }
	
	#endregion
}
