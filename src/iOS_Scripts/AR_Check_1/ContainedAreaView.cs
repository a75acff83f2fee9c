/*
 * Row for one room group under an area entry, showing its label and area and holding a toggle;
 * DisabledEntry greys out both texts and blocks clicks for rows that cannot be selected.
 */
using Walkthrough2D.AreaModule;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ContainedAreaView : MonoBehaviour
{
    [SerializeField] TextMeshProUGUI label;
    [SerializeField] TextMeshProUGUI area;

    public Toggle toggle;
    /// <summary>
    /// Declared as AreaGroupStrategy; AreaEntryView.ShowRooms passes a RoomGroup here.
    /// </summary>
    public AreaGroupStrategy areaGroup { get; private set; }

    public void SetShownName(string name)
    {
        label.text = name;
        gameObject.name = name;
    }

    public void SetContainedAreas(AreaGroupStrategy group)
    {
        areaGroup = group;
    }

    public void SetArea(ConvertibleValue value)
    {
        area.text = value.valueAsLabel;
    }

    public void SetToggleGroup(ToggleGroup group)
    {
        toggle.group = group;
    }

    public void DisabledEntry()
    {
        toggle.interactable = false;
        // Both labels get the same disabled colour through one chained assignment.
        label.color = area.color = UITheme.field_text_disabled.color;
    }
}
