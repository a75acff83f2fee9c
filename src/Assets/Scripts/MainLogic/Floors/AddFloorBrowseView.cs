/*
 * Builds the add-floor panel: one draggable row per existing storey, a new-floor row on top named
 * from the input field, a storey dropdown and a room toggle for each room on the chosen storey.
 * ShowAddFloor drives the build: it clears old rows, walks storeys from the highest down to make
 * rows and dropdown options, then adds the new-floor row and the room toggles. Rows are kept in
 * the list owned by CameraController.self, so clearing here empties that shared list. LateUpdate
 * focuses the input once after a build and polls the dropdown caption, rebuilding the room toggles
 * whenever the selected storey changes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class AddFloorBrowseView : MonoBehaviour
{
    public static float NEW_FLOOR_ELEMENT_WIDTH = 245f;
    public static float NEW_FLOOR_ELEMENT_HEIGTH = 43f;
    [SerializeField]
    private GameObject floorView;
    /// <summary>
    /// Looks the component up on the scroll view on every access instead of caching it.
    /// </summary>
    public UnityEngine.UI.Extensions.ReorderableList reorderableList
    {
        get { return floorContent.GetComponent<UnityEngine.UI.Extensions.ReorderableList>(); }
    }
    [SerializeField]
    private ScrollRect floorContent;
    [SerializeField]
    private GameObject roomsContentPanel;
    [SerializeField]
    private Dropdown floorDropDown;
    private InputField addFloorText;

    private List<Dropdown.OptionData> dropDownItems = new List<Dropdown.OptionData>();
    /// <summary>
    /// Caption text seen at the last room rebuild; LateUpdate compares it with the current caption
    /// to spot a new selection.
    /// </summary>
    private string selectedStorey;

    /// <summary>
    /// Set at the end of ShowAddFloor and cleared by LateUpdate after it focuses the input, so
    /// focus is forced only once per build.
    /// </summary>
    public bool intitialize = false;
    public FloorView newFloorView = null;

    private List<FloorView> Views { get { return CameraController.self.Views; } }

    public string targetFilename { get { return addFloorText.text; } }

    //Copy Existing Attributes
    public Toggle toggleCopyExisting = null;
    public Toggle toggleIndoorWalls = null;
    public Toggle toggleDoors = null;
    public Toggle toggleWindows = null;

    private APEXInputField apexInputField;
    public FloorNameController floorNameController;

    private GameObject roomToggleGO;
    public Dictionary<ArchRoom, Toggle> roomAndToggle = new Dictionary<ArchRoom, Toggle>();
    private GameObject go = null;

    public void ShowAddFloor()
    {
        // Destroys the old rows and empties the shared Views list before any new rows are made, so
        // a repeated call does not stack duplicates.
        ClearFloorView();
        dropDownItems.Clear();
        newFloorView = null;

        floorNameController = MainSystem.shared.floorNameController;
        roomToggleGO = CameraController.self.addFloorController.roomTogglePrefab;
              
        if (addFloorText == null)
        {
            addFloorText = UIHelper.FindObject<InputField>(transform, "InputFieldAddFloor");
            apexInputField = addFloorText.GetComponent<APEXInputField>();
        }

        // Walks top-down, so rows and dropdown options share the same order and option 0 is the
        // highest storey.
        for (Storey i = Storey.highest; i != null; i = i.nextBelow)
        {
            FloorView views = CreatenewFloorView();
            FloorViewObj fobj = views.gameobject.GetComponent<FloorViewObj>();
            
            views.SetText(i.transform.name);
            views.ShowIcon(false);
            views.storey = i;
            Dropdown.OptionData newOption = CreateSortOption(i.transform.name);
            dropDownItems.Add(newOption);

            Views.Add(views);
            fobj.floorView = views;
        }

        // Must follow the loop because the dropdown is filled from dropDownItems.
        CreateDropDown();

        // Get the next Floor Name
        FloorName floorName = floorNameController.GetNextFloorName(Storey.highest);
        string fname = floorName != null ? floorName.name : "New Floor";
        newFloorView = CreateNewFloor(fname);

        // Runs after CreateDropDown so the caption already names the storey whose rooms get
        // toggles.
        GetStoreyRooms();
        selectedStorey = GetSelectedStorey();
        intitialize = true;
    }

    public FloorView CreatenewFloorView(bool isNew = false)
    {
        FloorView views = new FloorView();
        GameObject view = Instantiate(floorView);
        view.transform.SetParent(floorContent.content);
        view.transform.localScale = Vector3.one;

        views.gameobject = view;
        views.dragIcon = UIHelper.FindObject<Transform>(view.transform, "Icon").gameObject;
        views.mainText = UIHelper.FindObject<Text>(view.transform, "MainName");
        views.border = UIHelper.FindObject<Transform>(view.transform, "Border").gameObject;
        views.outline = UIHelper.FindObject<Transform>(view.transform, "OutlineImage").gameObject;
        Image frame = UIHelper.FindObject<Image>(view.transform, "MainFrameButton");
       
        ApplyTextTheme.ApplyH2(views.mainText);       
        // New-floor rows use the selection colours and existing storeys use the toolbar colour,
        // which sets the new row apart.
        views.mainText.color = isNew ? UIThemeBindExtension.Get_SELECTION_TextNormal() : UIThemeBindExtension.Get_TOOLBAR_BGNormal();
        frame.color = isNew ? UIThemeBindExtension.Get_SELECTION_BackgroundNormal() : UIThemeBindExtension.Get_SELECTION_TextNormal();
        //Get FloorViewObj add to Gameobject change fpr copy paste
        view.AddComponent<FloorViewObj>().floorView = views;

        // Rescans every child toggle of this panel each time a row is made, so the four toggle
        // fields point at whatever toggles are present at that point.
        GetToggles();

        return views;
    }

    public FloorView CreateNewFloor(string name)
    {

        FloorView activeView = CreatenewFloorView(true);

        //add new Floor on toppest
        activeView.gameobject.transform.SetAsFirstSibling();

        //set new Floor name
        activeView.SetText(name);

        //Show the Icon
        activeView.ShowIcon(true);

        addFloorText.text = name;
        // Typing in the input field renames the new-floor row through OnValidateInput.
        addFloorText.onValueChanged.AddListener(OnValidateInput);

        Views.Add(activeView);

        return activeView;
    }

    public void DeactivateInputField()
    {
        apexInputField.DeactivateInputField();
    }

    private void LateUpdate()
    {
        if (addFloorText != null)
        {
            // Waits for the input to be unfocused and the panel initialised before activating it,
            // then clears the flag so later frames do not pull focus back.
            if (!addFloorText.isFocused && intitialize)
            {
                apexInputField.ActivateInputField();
                intitialize = false;
            }
        }
        
        // Polls rather than listening for dropdown changes; with the caption at "Level 1" and a
        // user choice of "Level 2", the next frame rebuilds the toggles and stores "Level 2".
        if(selectedStorey != GetSelectedStorey())
        {
            GetStoreyRooms();
            selectedStorey = GetSelectedStorey();
        }
        
    }

    private void OnValidateInput(string name)
    {
        if(newFloorView != null)
        {
            newFloorView.SetText(name);
        }
    }

    public void CreateDropDown()
    {
        if (floorDropDown == null)
        {
            floorDropDown = UIHelper.FindObject<Dropdown>(transform, "DropdownFloor");
        }

        floorDropDown.ClearOptions();
        // Reset before adding options so the caption shows the first option, the highest storey.
        floorDropDown.value = 0;
        floorDropDown.AddOptions(dropDownItems);
        floorDropDown.captionText.fontSize = 18;
        floorDropDown.itemText.fontSize = 18;
    }

    private Dropdown.OptionData CreateSortOption(string name)
    {
        return new Dropdown.OptionData()
        {
            text = name
        };
    }

    private void ClearFloorView()
    {
        foreach (FloorView view in Views)
        {
            if(view.gameobject != null)
            {
                Destroy(view.gameobject);
            }
        }
        Views.Clear();
    }

    public List<Storey> GetStoreyOrder()
    {
        List<Storey> newOrder = new List<Storey>();

        // Iterates children in their current sibling order, which reflects any dragging in the
        // reorderable list, and skips children without a FloorViewObj or without a FloorView.
        foreach (Transform t in floorContent.content)
        {
            FloorViewObj floorViewObj = t.GetComponent<FloorViewObj>();

            if (floorViewObj != null)
            {
                if(floorViewObj.floorView != null)
                {
                    newOrder.Add(floorViewObj.floorView.storey);
                }
            }
        }

        return newOrder;
    }

    public string GetSelectedStorey()
    {
        // Uses the displayed text, so rooms are matched by storey name; two storeys with the same
        // name cannot be told apart.
        return floorDropDown.captionText.text;
    }

    private void GetToggles()
    {
        Toggle[] toggles = transform.GetComponentsInChildren<Toggle>();
        foreach(Toggle t in toggles)
        {
            if (t.name.Equals("ToggleCopyExisting"))
            {
                toggleCopyExisting = t;
            }
            else if (t.name.Equals("ToggleIndoorWalls"))
            {
                toggleIndoorWalls = t;
            }
            else if (t.name.Equals("ToggleDoors"))
            {
                toggleDoors = t;
            }
            else if (t.name.Equals("ToggleWindows"))
            {
                toggleWindows = t;
            }
        }
    }

    private void ClearRoomToggles()
    {
        // Any child with a Toggle is treated as a room toggle and destroyed; the dictionary is
        // cleared only when at least one such child exists.
        if (roomsContentPanel.transform == null) {
            return;
        }

        foreach (Transform t in roomsContentPanel.transform)
        {
            if (t.gameObject.GetComponent<Toggle>())
            {
                roomAndToggle.Clear();
                // Unity destroys the object at the end of the frame, so the child stays in the
                // hierarchy until then.
                Destroy(t.gameObject);
            }
        }
    }

    public void GetStoreyRooms()
    {
        ArchRoom room = null;
        ClearRoomToggles();
        // ForEachRoom is called with the previous room, starting from null, and the loop ends when
        // it returns null.
        while ((room = CameraController.self.ForEachRoom(room)) != null)
        {
            //Get selectedStorey rooms
            if (room.storey.name == GetSelectedStorey() && roomToggleGO != null && roomsContentPanel.transform != null)
            {
                go = Instantiate(roomToggleGO, roomsContentPanel.transform);
                go.GetComponentInChildren<Text>().text = room.name;

                // Dictionary.Add throws on a repeated room, so this relies on ClearRoomToggles
                // having emptied the map first.
                roomAndToggle.Add(room, go.GetComponent<Toggle>());
            }
        }
    }
}
