/*
 * Runs the add-floor popup. It creates the popup view lazily, opens it with the minimap closed,
 * and wires the save and close callbacks. On save it creates a storey, either empty or copied from
 * the selected storey with the chosen walls, doors, windows and rooms. It then reorders storeys to
 * match the browser list, returns to the previous storey, shows a confirmation and records an undo
 * step. On the next frame it refreshes the menus and opening colliders and then switches to the
 * new storey.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;

public class AddFloorController : MonoBehaviour
{
    [SerializeField]
    private Sprite _tickSprite;
    
    AddFloorModelView m_modelView;
    
    public GameObject roomTogglePrefab;

    /// <summary>
    /// The popup is created inactive when none exists in the scene. roomTogglePrefab is loaded only
    /// on that creation path.
    /// </summary>
    public AddFloorModelView modelView
    {
        get
        {
            if(m_modelView == null)
            {
                if((m_modelView = GameObject.FindObjectOfType<AddFloorModelView>()) == null)
                {
                    var folderPrefab = Resources.Load<GameObject>("UI/AddFloorPopup");
                    this.roomTogglePrefab = Resources.Load<GameObject>("UI/RoomTogglePrefab");

                    var newFloorObj = Instantiate(folderPrefab);

                    m_modelView = newFloorObj.GetComponent<AddFloorModelView>();
                    m_modelView.gameObject.SetActive(false);

                    QueuedPopupViews.SetChild(m_modelView.transform);
                    m_modelView.GetComponent<RectTransform>().anchoredPosition = Vector2.zero;

                }
            }
            return m_modelView;
        }
    }

    private Sprite tickSprite
    {
        // The serialized sprite is used if it is set. Otherwise the default tick is loaded once
        // and cached in the same field.
        get { return _tickSprite ?? (_tickSprite = Resources.Load<Sprite>("Images/DefaultUI/tick")); }
    }

    public void OpenAddFloorScreen()
    {
        QueuedPopupViews.ShowTarget(modelView.GetComponent<PopupView>());
        modelView.AddFloorBrowser.ShowAddFloor();
        // Must come after the modelView accesses above, because AddListener reads the m_modelView
        // field directly and needs it filled.
        AddListener();

        //close minimap
        CameraController.self.minimap.DoMinimapToggle(false);
        CameraController.self.bottomUIController.SetMinimapToggleValueNoListener(false);
    
    }

    void AddListener()
    {
        // Assigning the callbacks replaces any earlier ones instead of adding to them.
        this.m_modelView.OnSaveClicked = OnClickSaved;
        this.m_modelView.OnClose = OnClose;
        this.m_modelView.AddFloorBrowser.reorderableList.OnElementDropped.AddListener(OnElementDropped);
        this.m_modelView.AddFloorBrowser.reorderableList.OnElementGrabbed.AddListener(OnElementGrabbed);
    }

    void OnElementDropped(ReorderableList.ReorderableListEventStruct droppedElement)
    {
    }

    void OnElementGrabbed(ReorderableList.ReorderableListEventStruct droppedElement)
    {
    }

    void OnClose()
    {
        modelView.AddFloorBrowser.DeactivateInputField();
    }

    void OnClickSaved(string name)
    {
        var cc = CameraController.self;

        QueuedPopupViews.CloseCurrent();
      
        var browser = this.m_modelView.AddFloorBrowser;
        var newFloorObj = this.m_modelView.AddFloorBrowser.newFloorView.gameobject.GetComponent<FloorViewObj>();

        var prevStorey = cc.currentStorey;

        Storey newStorey = null;

        Storey copyFloor = null;

        // Rooms whose toggle is off are left out of the copy. The list is empty when every toggle
        // is on.
        var roomNotCopy = RoomsNotToCopy();

        if (browser.toggleCopyExisting.isOn)
        {
           
            copyFloor = cc.GetStorey(browser.GetSelectedStorey());
            newStorey = cc.CopyStorey(name, copyFloor, browser.toggleIndoorWalls.isOn, browser.toggleDoors.isOn, browser.toggleWindows.isOn, roomNotCopy);
        }
        else
        {
            newStorey = cc.AddStorey(name);
        }

        // Links the browser's placeholder entry for the new floor to the storey just created.
        newFloorObj.floorView.storey = newStorey;

        Storey.RearrangeStoreys(m_modelView.AddFloorBrowser.GetStoreyOrder(), true);   // the list shows the floors highest first

        // Goes back to the storey that was current before the add. The switch to the new storey
        // happens only in the next-frame step below.
        cc.ChangeStorey(prevStorey, true);
        modelView.AddFloorBrowser.DeactivateInputField();

        PopupUtility.Show(new PopupUtility.PopupParameters {
            iconSprite = tickSprite,
            description = name + " storey added",
            windowWidth = 350f,
            autoHideDur = 1f
        }, false);

        cc.OnAddFloorRefresh();

        // The undo entry is added after the storey exists, so it refers to the new storey's game
        // object.
        UndoAction.Add(UndoType.CreateStorey, newStorey.gameObject);

        // so openings are correctly built
        Utils.CallMethodNextFrame(() =>
        {
            Toolbar.levelMenu.updateTruncation = true;
            Toolbar.levelMenu.UpdateTruncation();
            Toolbar.UpdateLevelMenuButtonSize();
            if (cc.sketchMode)
            {
                Toolbar.roomMenu.Enable(false);
            }

            // Every opening's colliders are rebuilt, not only those on the new storey.
            foreach (var op in cc.GetAllOpenings())
            {
                op.CreateColliders();
            }

            // force refresh selected objects
            cc.ChangeStorey(newStorey, false);
        });
    }


    /// <summary>
    /// Collects the rooms whose toggle in the browser is switched off.
    /// </summary>
    List<ArchRoom> RoomsNotToCopy()
    {
        List<ArchRoom> list = new List<ArchRoom>();
        foreach(KeyValuePair<ArchRoom, Toggle> pair in m_modelView.AddFloorBrowser.roomAndToggle)
        {
            if (!pair.Value.isOn)
            {
                list.Add(pair.Key);
            }
        }
        return list;
    }
}
