/*
 * Builds and refreshes a UI table showing a layer's total area and one entry per shown area.
 * Create instantiates the prefab from Resources under a container and sets the legend colors. Each
 * UpdateViewedData call then rebuilds all entries. ShowLegends toggles the legend rows, and
 * UpdateScale resizes the table uniformly.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using Walkthrough2D.AreaModule;

namespace Walkthrough2D.Preview
{
public class PreviewAreaTable : MonoBehaviour
{
    [SerializeField] private TextMeshProUGUI layerNameTMP;
    [SerializeField] private TextMeshProUGUI areaValueTMP;
    [SerializeField] private RectTransform areaContainer;
    [SerializeField] private GameObject layerContainer;
    [SerializeField] private GameObject areaEntryPrefab;
    [SerializeField] private AreaLegendsView legendsView;
    [SerializeField] private GameObject lowCeiling;
    [SerializeField] private GameObject unusableSpace;
    [SerializeField] private GameObject legendsHeader;

    public static PreviewAreaTable Create(RectTransform container)
    {
        // Loads the prefab by its Resources path on every call, so each call yields a separate
        // table.
        GameObject prefabLoaded = Instantiate(Resources.Load<GameObject>("AreaModule/PreviewAreaTable"));
        (prefabLoaded.transform as RectTransform).SetParent(container, false);

        PreviewAreaTable areaTable = prefabLoaded.GetComponent<PreviewAreaTable>();
        // Legend colors come from HighlightFinalize's static colors, so they match the highlight
        // colors.
        areaTable.legendsView.SetLowCeilingColor(HighlightFinalize.lowCeilingColor);
        areaTable.legendsView.SetUnusableColor(HighlightFinalize.unusableColor);
        areaTable.legendsHeader.gameObject.SetActive(true);

        return areaTable;
    }

    public void ShowLegends(bool showLowCeiling, bool showUnusableSpace)
    {
        lowCeiling.gameObject.SetActive(showLowCeiling);
        unusableSpace.gameObject.SetActive(showUnusableSpace);
    }

    public void UpdateViewedData(string layerName, IEnumerable<FilteredArea> shownAreas)
    {
        // GetTotal reads shownAreas and the loop below reads it again, so the sequence must yield
        // the same items both times.
        ConvertibleValue totalArea = FilteredArea.GetTotal(shownAreas);
        Debug.Log($"Change Area to {layerName}: {totalArea.metricValue}");

        layerNameTMP.text = layerName;
        areaValueTMP.text = totalArea.valueAsLabel;

        // Clearing first stops entries from piling up across calls. An empty shownAreas leaves the
        // container empty.
        areaContainer.DestroyChilds();
        foreach (FilteredArea eachArea in shownAreas)
        {
            GameObject entryGameObject = Instantiate(areaEntryPrefab);
            AreaEntryView entry = entryGameObject.GetComponent<AreaEntryView>();
            entry.SetArea(eachArea.convertibleTotal);
            entry.SetAreaGroup(eachArea.sourceArea);
            entry.SetShownName(eachArea.sourceArea.areaName);
            // Passing false keeps the entry's local layout relative to the container rather than
            // its world position.
            entryGameObject.transform.SetParent(areaContainer, false);
            entry.SetMaterial(eachArea.sourceArea.GetMaterial());
        }
    }

    public void UpdateScale(float scale)
    {
        // For example, a scale of 0.5 halves the width, height and depth.
        transform.localScale = Vector3.one * scale;
    }
}
}
