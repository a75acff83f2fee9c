/*
 * The manage-floors popup is looked up in the scene on first use of browseView, or instantiated
 * from a resource and parked inactive under QueuedPopupViews, and this controller's handlers are
 * then attached to it. Opening the screen shows the popup, fills its floor list and closes the
 * minimap together with its toggle. Rename, delete and drop handlers change the Storey chain
 * through Storey and CameraController, then refresh the camera's floor state and the toolbar's
 * level menu.
 */
using UnityEngine;
using UnityEngine.UI.Extensions;

/// <summary>
/// The manage-floors screen (FloorBrowseView): lists the floors from the highest down, renames a floor, deletes one
/// (not the last) after a confirmation, and reorders them by drag and drop.
/// </summary>
public class ManageFloorController : MonoBehaviour
{
    FloorBrowseView m_browseView;

    FloorBrowseView browseView
    {
        get
        {
            // The lookup and the listener wiring run only while no view is cached, so each view
            // instance gets its handlers once.
            if (m_browseView == null)
            {
                if ((m_browseView = GameObject.FindObjectOfType<FloorBrowseView>()) == null)
                {
                    var popupPrefab = Resources.Load<GameObject>("UI/ManageFloorPopup");
                    var popupObj = Instantiate(popupPrefab);

                    m_browseView = popupObj.GetComponentInChildren<FloorBrowseView>(true);
                    // The popup stays inactive until OpenMangeFloorScreen shows it through
                    // QueuedPopupViews.
                    popupObj.SetActive(false);

                    QueuedPopupViews.SetChild(popupObj.transform);
                    popupObj.GetComponent<RectTransform>().anchoredPosition = Vector2.zero;
                }
                AddListeners();
            }
            return m_browseView;
        }
    }

    public void OpenMangeFloorScreen()
    {
        QueuedPopupViews.ShowTarget(browseView.GetComponentInParent<PopupView>(true));
        browseView.ShowFloorView();

        //close minimap
        CameraController.self.minimap.DoMinimapToggle(false);
        // The toggle is set without notifying its listener, since the minimap was already hidden
        // on the line above.
        CameraController.self.bottomUIController.SetMinimapToggleValueNoListener(false);
    }

    void AddListeners()
    {
        m_browseView.onEditClicked += OnEditClicked;
        m_browseView.onEditDoneClicked += OnEditDoneClicked;
        m_browseView.onDeleteClicked += OnDeleteClicked;
        m_browseView.reorderableList.OnElementDropped.AddListener(OnElementDropped);
    }

    void OnEditClicked(FloorView view)
    {
        view.ShowEditField(true);
    }

    void OnEditDoneClicked(FloorView view)
    {
        string newName = view.inputText.text.Trim();
        Storey storey = view.storey;

        // An empty or unchanged name does nothing; a name another floor already has, ignoring case
        // ("level 2" against "Level 2"), only shows a notice.
        if (newName.Length > 0 && newName != storey.name && !IsNameTaken(newName, storey))
        {
            storey.ChangeName(newName);
            CameraController.self.OnAddFloorRefresh();
            Toolbar.levelMenu.PopulateLevelsMenu();
        }
        else if (newName.Length > 0 && newName != storey.name)
        {
            NotificationController.ShowWithInfoIcon("A floor named " + newName + " already exists");
        }

        // The field is reset to the stored name in every case, so a rejected entry reverts and an
        // accepted one shows trimmed.
        view.SetText(storey.name);
        view.ShowEditField(false);
    }

    void OnDeleteClicked(FloorView view)
    {
        Storey storey = view.storey;
        // The last remaining floor cannot be deleted; the click is ignored.
        if (Storey.GetNumStoreys() <= 1)
        {
            return;
        }

        PopupUtility.PopupParameters param = PopupUtility.CreateParameters();
        param.headerTitle = "Delete Floor";
        param.description = "Delete " + storey.name + " and everything on it?";
        param.btn1Str = "Cancel";
        param.btn2Str = "Delete";
        // Nothing is deleted unless the user confirms with the second button.
        param.btn2Method = () => DeleteStorey(storey);
        PopupUtility.Show(param, false);
    }

    void DeleteStorey(Storey storey)
    {
        var cc = CameraController.self;
        // This is read before deleting, because the deletion may change currentStorey.
        bool wasCurrent = cc.currentStorey == storey;

        cc.DeleteStorey(storey);
        if (wasCurrent || cc.currentStorey == null)
        {
            cc.ChangeStorey(Storey.highest);
        }

        cc.OnAddFloorRefresh();
        Toolbar.levelMenu.PopulateLevelsMenu();
        browseView.ShowFloorView();
    }

    void OnElementDropped(ReorderableList.ReorderableListEventStruct droppedElement)
    {
        // the list holds the floors from the highest down; read it once the element is in its new place
        Utils.CallMethodNextFrame(() =>
        {
            Storey.RearrangeStoreys(browseView.GetStoreyOrder(), true);
            CameraController.self.OnAddFloorRefresh();
        });
    }

    static bool IsNameTaken(string name, Storey except)
    {
        // Walks every floor from the lowest up, skipping the floor being renamed so that its own
        // name does not count as taken.
        for (Storey each = Storey.lowest; each != null; each = each.nextAbove)
        {
            if (each != except && string.Equals(each.name, name, System.StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }
}
