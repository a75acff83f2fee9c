/*
 * One row of the area side bar: it shows an area group's name, its area and a colour swatch, and
 * lists room groups under it as ContainedAreaView children. ShowRooms rebuilds those children on
 * each call. It filters them by region, greys out rows that cannot be selected, and wires each
 * row's toggle to report its room to the side bar. SetMaterial keeps a private copy of the swatch
 * material and destroys the copy it replaces.
 */
using APEX;
using Walkthrough2D.AreaModule;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class AreaEntryView : MonoBehaviour{

    [SerializeField] TextMeshProUGUI nameLabel;
    [SerializeField] TextMeshProUGUI areaLabel;
    /// <summary>
    /// Prefab instantiated once per room row in ShowRooms.
    /// </summary>
    [SerializeField] GameObject roomEntry;
    
    public RectTransform roomContainer;
    public APEXButton editButton;
    public Toggle toggle;
    public Image swatch;
    public AreaGroup group { get; private set; }

    public string GetShownName()
    {
        return nameLabel.text;
    }

    public void SetToggleGroup(ToggleGroup group)
    {
        toggle.group = group;
    }

    public void DestroyRooms()
    {
        roomContainer.DestroyChilds();
    }

    /// <summary>
    /// Existing rows are destroyed first, so repeated calls never stack duplicates; a null region
    /// disables region filtering.
    /// </summary>
    public void ShowRooms(AreaRoomGroups roomGroups, AreaSideBar sideBar, Storey shownStorey, BuildingRegion region)
    {
        DestroyRooms();

        foreach (var roomGroup in roomGroups.SortedRooms(shownStorey))
        {
            if(region != null)
            {
                if (!roomGroup.IsInRegion(region))
                    continue;
            }

            var contAreaView = Instantiate(roomEntry, roomContainer, false).GetComponent<ContainedAreaView>();
            // Rows whose instance has no ContainedAreaView are skipped without being configured.
            if (contAreaView == null) continue;

            RoomGroup localRoom = roomGroup;

            contAreaView.SetContainedAreas(roomGroup);
            contAreaView.SetShownName(roomGroup.labelName);
            contAreaView.SetArea(roomGroup.convertibleTotal);
            // Room rows join this entry's toggle group, so selecting a room turns other rows in
            // the group off.
            contAreaView.SetToggleGroup(toggle.group);

            // Placeholder groups and rooms from another storey are still listed, but as inert
            // rows.
            if (roomGroup.isNoRoom || roomGroup.storey != shownStorey)
            {
                contAreaView.DisabledEntry();                
            }
            
            // Only the turn-on edge reports; AreaSideBar clears activatedGroup in LateUpdate, so
            // the value lasts only for the rest of that frame.
            contAreaView.toggle.onValueChanged.AddListener((state) =>
            {
                if(state)
                    sideBar.activatedGroup = new ActivatedGroup() { room = localRoom };
            });
        }
    }

    public void SetAreaGroup(AreaGroup group)
    {
        this.group = group;
    }

    public void SetShownName(string name)
    {
        gameObject.name = name;
        nameLabel.text = name;
    }

    public void SetArea(ConvertibleValue value)
    {
        areaLabel.text = value.valueAsLabel;
    }

    /// <summary>
    /// Two decimals plus the unit, e.g. 12.5 with the default unit shows "12.50m²".
    /// </summary>
    public void SetArea(float area, string unit = "m²")
    {
        areaLabel.text = area.ToString("0.00") + unit;
    } 

    /// <summary>
    /// Unity's default UI material is shared, so it is never destroyed; any other current material
    /// is a copy made here and is released. Passing null releases the copy and leaves no material,
    /// which is how AreaSideBar.OnDestroy cleans up.
    /// </summary>
    public void SetMaterial(Material material)
    {
        if(swatch.material != null && swatch.material != Graphic.defaultGraphicMaterial)
        {
            Destroy(swatch.material);
        }

        if(material != null)
        {
            material = Instantiate(material);            
        }

        swatch.material = material;
    }
}
