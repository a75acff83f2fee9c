/*
 * Header row for a layer. It holds a label, an area total that AreaSideBar rewrites every frame,
 * and a content holder that group rows are parented into. onToggled exposes the toggle's event, so
 * the side bar can listen to it without going through the toggle field.
 */
using Walkthrough2D.AreaModule;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class LayerEntryView : MonoBehaviour
{
    [SerializeField] TextMeshProUGUI label;
    [SerializeField] TextMeshProUGUI area;
    [SerializeField] Transform contentHolder;

    public Toggle toggle;

    public LayerGroup layer { get; private set; }

    public void AddChildArea(AreaEntryView areaView)
    {        
        // worldPositionStays is false, so the row adopts the holder's local layout rather than
        // keeping its world position.
        areaView.transform.SetParent(contentHolder, false);
    }

    public void RemoveChildArea(AreaEntryView view)
    {
        // Destroy is deferred, so the row remains until the end of the frame.
        Destroy(view.gameObject);
    }

    public Toggle.ToggleEvent onToggled { get => toggle.onValueChanged; }

    public void SetToggleGroup(ToggleGroup group)
    {
        toggle.group = group;
    }

    public void SetLayer(LayerGroup group)
    {
        layer = group;
    }

    public void SetShownName(string name)
    {
        label.text = name;
    }

    /// <summary>
    /// Formats like AreaEntryView.SetArea, e.g. 3 shows "3.00m²".
    /// </summary>
    public void SetArea(float area, string unit = "m²")
    {
        this.area.text = area.ToString("0.00") + unit;
    }
}
