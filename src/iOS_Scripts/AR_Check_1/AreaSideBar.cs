/*
 * Side bar that lists area layers and, under each, its area groups, rebuilt from
 * MainSystem.areaGroups whenever groups change. All layer and group toggles share one ToggleGroup.
 * Their listeners record the selection in the group controller and in activatedGroup, which
 * LateUpdate clears every frame after refreshing button visibility and layer totals. Adding and
 * renaming share one CreateNewView popup, and popupState tells the save callback which action to
 * carry out. An export confirmation panel holds a toggle whose listeners are attached when the bar
 * is shown and removed when it is hidden, and its state is written to the camera controller.
 */
using System.Collections.Generic;
using APEX;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Walkthrough2D.AreaModule;

public class AreaSideBar : MonoBehaviour, CreateNewView.Event
{

    [SerializeField] RectTransform groupContainer;
    [SerializeField] ToggleGroup toggleGroup;
    [SerializeField] APEXButton addAreaButton;
    [SerializeField] APEXButton deleteAreaButton;
    [SerializeField] GameObject areaEntry;
    [SerializeField] GameObject layerEntry;

    [SerializeField] GameObject createNewPopup;

    [SerializeField] TMP_Dropdown regions;

    [SerializeField] TextMeshProUGUI layerArea;

    PopupView areaPopupView;
    CreateNewView createNewView;

    bool isActive;
    POPUP_STATE popupState;
    List<LayerEntryView> layerEntries = new List<LayerEntryView>();
    List<AreaEntryView> groupEntries = new List<AreaEntryView>();
    List<ContainedAreaView> roomEntries = new List<ContainedAreaView>();

    /// <summary>
    /// True when any row exists; ValidateLastSelection uses it so that an empty tree does not wipe
    /// the remembered selection.
    /// </summary>
    private bool hasEntries => layerEntries.Count > 0 || groupEntries.Count > 0;
    public AreaEntryView selectedEntry { get; private set; }
    LayerEntryView selectedLayer;
    AreaEntryView renamedEntry;
    /// <summary>
    /// Set by toggle listeners during a frame and reset to null in LateUpdate; internal so
    /// AreaEntryView rows can set it too.
    /// </summary>
    internal ActivatedGroup activatedGroup = null;

    [SerializeField] RectTransform exportConfirmationContainer;
    [SerializeField] APEXToggle toggleExport;
    [SerializeField] APEXButton buttonShowExport;
    [SerializeField] TextMeshProUGUI txtTitle;
    [SerializeField] TextMeshProUGUI txtDate;
    LayoutElement exportUILayouElement;
    RectTransform arrowIcon;
    CameraController cc;

    bool showExportUI = true;
    /// <summary>
    /// Preferred heights of the export panel when expanded and collapsed.
    /// </summary>
    float maxHeight = 150f;
    float minHeight = 20f;

    /// <summary>
    /// A single popup instance is created for the bar's lifetime, starts closed, and reports back
    /// through the CreateNewView.Event methods below.
    /// </summary>
    private void Awake()
    {
        GameObject popup = Instantiate(createNewPopup);
        areaPopupView = popup.GetComponent<PopupView>();
        areaPopupView.Close(false);

        createNewView = popup.GetComponent<CreateNewView>();
        createNewView.SetListener(this);
    }

    public bool IsEmptyGroupSelection { get => !toggleGroup.AnyTogglesOn(); }

    /// <summary>
    /// Showing builds the tree, restores the last selection and sets up the export panel. Hiding
    /// checks the selection before ClearEntries, because the check reads toggles that ClearEntries
    /// destroys. Export listeners are added or removed to match, so repeated show and hide cycles
    /// do not stack them.
    /// </summary>
    public void ShowUI(bool state)
    {
        if (state)
        {
            ShowAreaTree();
            FindLastSelection();
            InitializeExportUI();
        }
        else
        {
            ValidateLastSelection();
            ClearEntries();
        }

        AddButtonExportListener(state);

        gameObject.SetActive(state);
    }

    /// <summary>
    /// "All" is placed at index 0 so that a dropdown index maps straight into regionOptions; for
    /// example, ["A","B"] becomes ["All","A","B"], and picking index 2 focuses "B". Null options
    /// leave the dropdown empty with no listener. The value is reset before the listener is
    /// attached, so the reset does not change focus.
    /// </summary>
    public void SetRegionDropdown(string[] options)
    {
        regions.onValueChanged.RemoveAllListeners();

        regions.ClearOptions();
        regions.options.Clear();

        if (options == null)
            return;

        List<string> regionOptions = new List<string>(options);
        regionOptions.Insert(0, "All");
        regions.AddOptions(regionOptions);
        regions.value = 0;

        regions.onValueChanged.AddListener((index) =>
        {
            MainSystem.buildingRegion.ChangeFocus(regionOptions[index]);
        });

        bool multipleRegions = RegionController.CanUseBuildingRegion(true);
        regions.gameObject.SetActive(multipleRegions);
    }

    /// <summary>
    /// Scratch map from each layer or group object to its toggle, emptied at the end of every
    /// FindLastSelection; keys must be distinct, because Dictionary.Add throws on a repeated key.
    /// </summary>
    static Dictionary<object, Toggle> lastSelectedToggle = new Dictionary<object, Toggle>();

    /// <summary>
    /// Turning the matching toggle on fires its listener, which records the selection again, so the
    /// restore uses the same path as a user click.
    /// </summary>
    private void FindLastSelection()
    {
        if (MainSystem.areaGroups.sideBarLastSelection == null)
            return;

        object lastSelection = MainSystem.areaGroups.sideBarLastSelection;

        foreach (var layer in layerEntries)
        {
            lastSelectedToggle.Add(layer.layer, layer.toggle);
        }

        foreach (var group in groupEntries)
        {
            lastSelectedToggle.Add(group.group, group.toggle);
        }

        Toggle toggle = null;

        if (lastSelectedToggle.TryGetValue(lastSelection, out toggle))
        {
            toggle.isOn = true;
        }

        lastSelectedToggle.Clear();
    }

    private void ValidateLastSelection()
    {
        // Don't check if there is no entries
        if (!hasEntries)
            return;

        // Don't check if group doesn't allow all switch off
        if (!toggleGroup.allowSwitchOff)
            return;

        // Don't check if there is a toggle on
        if (toggleGroup.AnyTogglesOn())
            return;

        // Clear selection
        MainSystem.areaGroups.sideBarLastSelection = null;
    }

    /// <summary>
    /// Add opens the popup in NEW mode. Delete removes the selected group from the controller and
    /// from the row list, then rebuilds the tree.
    /// </summary>
    private void Start()
    {
        addAreaButton.onClick.AddListener(() =>
        {
            createNewView.SetAsNew();
            ShowAreaPopup(POPUP_STATE.NEW);
        });

        deleteAreaButton.onClick.AddListener(() =>
        {
            if (selectedEntry == null)
                return;

            MainSystem.areaGroups.DeleteGroup(selectedEntry.group);
            groupEntries.Remove(selectedEntry);
            ShowAreaTree();

            // With no active layers left there is nothing to confirm, so the export tick is
            // cleared.
            if(!MainSystem.areaGroups.hasActiveLayers)
            {
                RemoveTick();
            }
        });

        InitializeExportUI();
    }

    enum POPUP_STATE { 
        NONE,
        NEW,
        EDIT,
    };

    /// <summary>
    /// The mode is stored before the popup is queued, so the save callback knows whether to create
    /// or rename.
    /// </summary>
    private void ShowAreaPopup(POPUP_STATE state)
    {
        popupState = state;
        QueuedPopupViews.ShowTarget(areaPopupView);
    }

    /// <summary>
    /// Each layer gets a row under groupContainer, and each of the layer's area names gets a group
    /// row nested in that layer's content holder.
    /// </summary>
    public void ShowAreaTree()
    {
        var groupController = MainSystem.areaGroups;

        string[] names = groupController.GetAllGroupNames();
        var layers = groupController.GetLayerGroups();

        ClearEntries();

        foreach (var layer in layers)
        {
            var layerEntry = CreateNewLayer(layer);
            layerEntry.SetShownName(layer.shownName);
            layerEntry.SetToggleGroup(toggleGroup);
            layerEntry.SetLayer(layer);

            foreach (var areaName in layer.areaNames)
            {
                var entryView = CreateNewGroup(areaName);
                entryView.SetToggleGroup(toggleGroup);
                layerEntry.AddChildArea(entryView);
            }
        }
    }

    public void UpdateGroupMaterials()
    {
        foreach (var groupEntry in groupEntries)
        {
            groupEntry.SetMaterial(groupEntry.group.GetMaterial());
        }
    }

    /// <summary>
    /// Selection state is cleared for every row that is on; the toggles themselves are left on.
    /// </summary>
    public void DeselectAllGroups()
    {
        foreach (var groupEntry in groupEntries)
        {
            if(groupEntry.toggle.isOn)
            {
                SelectToggle(groupEntry);
                SetSelected(null);
            }
        }
    }

    public AreaEntryView FindGroupView(AreaGroup group)
    {
        foreach (var groupEntry in groupEntries)
        {
            if (groupEntry.group == group)
            {
                return groupEntry;
            }
        }

        return null;
    }

    /// <summary>
    /// Group rows are destroyed before layer rows because they are parented inside layer rows;
    /// destroying a layer first would take its groups with it and leave dangling references in
    /// groupEntries. DestroyImmediate removes the rows within this frame, so a rebuild in the same
    /// frame starts from an empty container.
    /// </summary>
    public void ClearEntries()
    {
        for (int i = groupEntries.Count - 1; i >= 0; i--)
        {
            DestroyImmediate(groupEntries[i].gameObject);
        }

        groupEntries.Clear();

        for (int i = layerEntries.Count - 1; i >= 0; i--)
        {
            DestroyImmediate(layerEntries[i].gameObject);
        }

        layerEntries.Clear();
    }

    /// <summary>
    /// The row starts unparented and the caller attaches it. Its toggle records the group as
    /// activated and selected when turned on, and clears the selection when turned off.
    /// </summary>
    private AreaEntryView CreateNewGroup(string name)
    {
        GameObject entry = Instantiate(areaEntry);
        entry.transform.SetParent(null, false);
        var view = entry.GetComponentInChildren<AreaEntryView>();
        var group = MainSystem.areaGroups.CreateGroup(name);

        view.SetShownName(name);
        view.SetArea(group.totalArea, "m²");
        view.SetAreaGroup(group);
        view.SetMaterial(group.GetMaterial());

        var toggle = view.toggle;
        toggle.onValueChanged.AddListener((state) =>
        {            
            if (state)
            {
                activatedGroup = new ActivatedGroup() { areaView = view, area = group };
                SetSelected(view);
            }
            else
            {
                SetSelected(null);
            }
        });

        toggle.group = toggleGroup;
        // Edit buttons are visible only while isActive is true.
        view.editButton.gameObject.SetActive(isActive);
        view.editButton.onClick.AddListener(() =>
        {
            OnEditAreaName(view);
        });

        groupEntries.Add(view);

        return view;
    }

    /// <summary>
    /// Only turning a layer on is recorded; turning it off leaves the remembered selection pointing
    /// at that layer.
    /// </summary>
    private LayerEntryView CreateNewLayer(LayerGroup layer)
    {
        GameObject entry = Instantiate(layerEntry);
        entry.transform.SetParent(groupContainer, false);
        var view = entry.GetComponentInChildren<LayerEntryView>(true);

        LayerGroup tmpLayer = layer;

        view.onToggled.AddListener((state) =>
        {
            if (!state)
                return;

            activatedGroup = new ActivatedGroup() { layer = tmpLayer };
            MainSystem.areaGroups.sideBarLastSelection = layer;
        });

        layerEntries.Add(view);

        return view;
    }

    /// <summary>
    /// Releases the material copies each group row made in SetMaterial.
    /// </summary>
    public void OnDestroy()
    {
        foreach (var entry in groupEntries)
        {
            entry.SetMaterial(null);
        }
    }

    private void OnEditAreaName(AreaEntryView entryView)
    {
        renamedEntry = entryView;
        createNewView.SetAsEdit();
        
        if (entryView != null)
        {
            createNewView.SetText(entryView.GetShownName());
        }

        ShowAreaPopup(POPUP_STATE.EDIT);
    }

    /// <summary>
    /// NEW relies on selectedLayer being set; the add button is shown only when LateUpdate found a
    /// layer that is on. The group is linked to the layer in both directions. ShowAreaTree then
    /// rebuilds every row, so the row created here is replaced by one built from the layer's area
    /// names. Either branch resets popupState and closes the popup.
    /// </summary>
    void CreateNewView.Event.OnSaveAreaClicked(string name)
    {
        if (popupState == POPUP_STATE.NEW)
        {
            var areaEntry = CreateNewGroup(name);
            selectedLayer.layer.AddGroup(areaEntry.group);
            areaEntry.group.AssignToLayer(selectedLayer.layer);
            
            // Show area tree after adding new group
            ShowAreaTree();
            FindLastSelection();
        }
        else if(popupState == POPUP_STATE.EDIT)
        {
            MainSystem.areaGroups.RenameGroup(renamedEntry.group, name);
            renamedEntry.SetShownName(name);
        }

        popupState = POPUP_STATE.NONE;
        QueuedPopupViews.CloseCurrent();
    }

    private void SelectToggle(AreaEntryView entryView)
    {
        entryView.toggle.isOn = true;
    }

    /// <summary>
    /// A null group is still passed on to clear the controller's selection, but
    /// sideBarLastSelection is overwritten only with a real group.
    /// </summary>
    private void SetSelected(AreaEntryView entryView)
    {
        selectedEntry = entryView;
        AreaGroup group = entryView != null ? entryView.group : null;

        if (group != null)
        {
            MainSystem.areaGroups.sideBarLastSelection = group;
        }

        MainSystem.areaGroups.SetSelectedGroup(group);


    }

    void CreateNewView.Event.OnCancelClicked()
    {
        QueuedPopupViews.CloseCurrent();
    }

    void CreateNewView.Event.OnExitClicked()
    {
        QueuedPopupViews.CloseCurrent();
    }

    /// <summary>
    /// Selection is recomputed each frame, and the last layer whose toggle is on wins. The add
    /// button needs a selected layer and the delete button needs a selected group. Layer totals are
    /// refreshed every frame, and activatedGroup is cleared last.
    /// </summary>
    private void LateUpdate()
    {
        selectedLayer = null;

        foreach (var layer in layerEntries)
        {
            if (layer.toggle.isOn)
            {
                selectedLayer = layer;
            }
        }

        addAreaButton.gameObject.SetActive(selectedLayer != null);
        deleteAreaButton.gameObject.SetActive(selectedEntry != null);

        foreach (var entry in layerEntries)
        {
            float total = entry.layer.totalArea;
            entry.SetArea(total, "m²");
        }

        activatedGroup = null;
    }

    /// <summary>
    /// The null check on cc makes the lookup and layout setup run once, whether Start or ShowUI
    /// gets there first; the panel's visibility is re-read from user preferences on every call.
    /// </summary>
    private void InitializeExportUI()
    {
        if (cc == null)
        {
            cc = CameraController.self;
            EnableExportConfirmation(MainSystem.userPrefs.showExportFile);
            exportUILayouElement = exportConfirmationContainer.GetComponent<LayoutElement>();
            arrowIcon = buttonShowExport.transform.GetChild(0).GetComponent<RectTransform>();
            SetTextValue();
            ShowExportConfirmation(true);
        }
        EnableExportConfirmation(MainSystem.userPrefs.showExportFile);
    }

    /// <summary>
    /// Nothing is attached when the panel is inactive. Ticking with no active layers does not
    /// export; it shows a warning whose callbacks clear the tick again. ShowExportStatus then syncs
    /// the toggle with the shared export flag.
    /// </summary>
    private void AddButtonExportListener(bool show)
    {
        if (!exportConfirmationContainer.gameObject.activeSelf)
            return;
        if (show)
        {
            buttonShowExport.onClick.AddListener(() =>
            {
                showExportUI = !showExportUI;
                ShowExportConfirmation(showExportUI);
            });

            toggleExport.onValueChanged.AddListener((flag) =>
            {
                if (flag)
                {
                    if (MainSystem.areaGroups.hasActiveLayers)
                    {
                        ToggleExport(flag);
                        return;
                    }
                    PopupUtility.Show("Warning", "You don't have any Area Calculation details.", "OK", RemoveTick, SetToggleOff);
                    return;
                }
                ToggleExport(flag);
            });
            ShowExportStatus();
        }
        else
        {
            buttonShowExport.onClick.RemoveAllListeners();
            toggleExport.onValueChanged.RemoveAllListeners();
        }
    }

    private void SetTextValue()
    {
        txtDate.text = string.Format("Date Time: {0}", System.DateTime.Now);
        txtTitle.text = "I confirmed the area calculations presented is final.";
    }

    /// <summary>
    /// Unregisters itself from the popup's finished callbacks, so it runs only once per warning.
    /// </summary>
    private void SetToggleOff()
    {
        RemoveTick();
        PopupUtility.RemoveFinshedCallback(SetToggleOff);
    }

    private void ShowExportStatus()
    {
        toggleExport.isOn = MainSystem.shared.exportFile;
        ToggleExport(toggleExport.isOn);
    }
    /// <summary>
    /// Expanded gives a height of 150 and the arrow turned to 180 degrees; collapsed gives 20 and 0
    /// degrees. The stored flag is kept in step so the arrow button flips from the current state.
    /// </summary>
    public void ShowExportConfirmation(bool show)
    {
        exportUILayouElement.preferredHeight = show? maxHeight : minHeight;
        txtTitle.transform.parent.gameObject.SetActive(show);
        toggleExport.transform.parent.gameObject.SetActive(show);
        var rotation = arrowIcon.localRotation.eulerAngles;
        rotation.z = show ? 180:  0;
        arrowIcon.localRotation = Quaternion.Euler(rotation);
        showExportUI = show;
    }

    /// <summary>
    /// Ticking restamps the date line; the toggle is tinted and its first child shown only while
    /// on. Needs cc from InitializeExportUI.
    /// </summary>
    public void ToggleExport(bool isOn)
    {
        if(isOn)
        {
            txtDate.text = string.Format("Date Time: {0}", System.DateTime.Now);
        }

        toggleExport.image.color = isOn ? UITheme.active_color.color : Color.white;
        toggleExport.transform.GetChild(0).gameObject.SetActive(isOn);
        cc.exportFile = isOn;
    }

    public void RemoveTick()
    {
        toggleExport.isOn = false;
    }
    public void EnableExportConfirmation(bool enable)
    {
        exportConfirmationContainer.gameObject.SetActive(enable);
    }

}
