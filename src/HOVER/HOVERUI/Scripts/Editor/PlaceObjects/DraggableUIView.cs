using UnityEngine;
using UnityEngine.UI;
using static DraggableUI;

/// <summary>
/// A floating panel on the main canvas: a tab bar on top (dragging it moves the panel), a scrolling content
/// panel laid out as a vertical list or a grid, and a resize handle at its bottom right corner.
/// Its layouts are set with the DraggableUI helpers.
/// </summary>
public class DraggableUIView : MonoBehaviour
{
    private const float TAB_HEIGHT = 60f;
    private const float RESIZE_SIZE = 30f;

    /// <summary>
    /// The panel itself (anchored at the top left of the canvas)
    /// </summary>
    public RectTransform draggableRect;

    /// <summary>
    /// Tab bar: holds the tab toggles (ToggleGroup, HorizontalLayoutGroup) and the filler
    /// </summary>
    public RectTransform tabPanelRect;

    /// <summary>
    /// Scrolling area under the tab bar
    /// </summary>
    public RectTransform contentPanel;

    /// <summary>
    /// The laid out content (VerticalLayoutGroup or GridLayoutGroup)
    /// </summary>
    public RectTransform contentPanelRect;

    /// <summary>
    /// Last item of the tab bar, taking the remaining width
    /// </summary>
    public RectTransform fillerRect;

    public RectTransform resizeRect;

    /// <summary>
    /// Drag handle of the tab bar: moves the panel and keeps it inside the canvas
    /// </summary>
    public FlexibleDraggableObject boundChecker;

    public static DraggableUIView Create(string name, LayoutGroupType type)
    {
        Transform canvas = CameraController.self.newCanvas.transform;
        GameObject root = NewNode(name, canvas);
        DraggableUIView view = root.AddComponent<DraggableUIView>();
        view.draggableRect = root.GetComponent<RectTransform>();
        view.draggableRect.anchorMin = view.draggableRect.anchorMax = new Vector2(0f, 1f);
        view.draggableRect.pivot = new Vector2(0f, 1f);
        root.AddComponent<Image>().color = UITheme.btn_bg_normal_color.color;

        // Tab bar
        GameObject tab = NewNode("TabPanel", root.transform);
        view.tabPanelRect = tab.GetComponent<RectTransform>();
        view.tabPanelRect.anchorMin = new Vector2(0f, 1f);
        view.tabPanelRect.anchorMax = Vector2.one;
        view.tabPanelRect.pivot = new Vector2(0.5f, 1f);
        view.tabPanelRect.sizeDelta = new Vector2(0f, TAB_HEIGHT);
        view.tabPanelRect.anchoredPosition = Vector2.zero;
        tab.AddComponent<Image>().color = UITheme.sub_nav_bg.color;
        tab.AddComponent<HorizontalLayoutGroup>();
        tab.AddComponent<ToggleGroup>();
        view.boundChecker = tab.AddComponent<FlexibleDraggableObject>();
        view.boundChecker.target = view.draggableRect;

        GameObject filler = NewNode("Filler", tab.transform);
        view.fillerRect = filler.GetComponent<RectTransform>();
        filler.AddComponent<LayoutElement>().flexibleWidth = 1f;
        filler.AddComponent<Image>().color = UITheme.sub_nav_bg.color;

        // Scrolling content
        GameObject content = NewNode("Content", root.transform);
        view.contentPanel = content.GetComponent<RectTransform>();
        view.contentPanel.anchorMin = Vector2.zero;
        view.contentPanel.anchorMax = Vector2.one;
        view.contentPanel.offsetMin = Vector2.zero;
        view.contentPanel.offsetMax = new Vector2(0f, -TAB_HEIGHT);
        content.AddComponent<Image>().color = UITheme.btn_bg_normal_color.color;
        content.AddComponent<RectMask2D>();

        GameObject items = NewNode("ContentPanel", content.transform);
        view.contentPanelRect = items.GetComponent<RectTransform>();
        view.contentPanelRect.anchorMin = new Vector2(0f, 1f);
        view.contentPanelRect.anchorMax = Vector2.one;
        view.contentPanelRect.pivot = new Vector2(0.5f, 1f);
        view.contentPanelRect.sizeDelta = Vector2.zero;
        view.contentPanelRect.anchoredPosition = Vector2.zero;
        if (type == LayoutGroupType.GRID)
        {
            items.AddComponent<GridLayoutGroup>();
        }
        else
        {
            items.AddComponent<VerticalLayoutGroup>();
        }
        items.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        ScrollRect scroll = content.AddComponent<ScrollRect>();
        scroll.content = view.contentPanelRect;
        scroll.viewport = view.contentPanel;
        scroll.horizontal = false;
        scroll.vertical = true;

        // Resize handle
        GameObject resize = NewNode("ResizeButton", root.transform);
        view.resizeRect = resize.GetComponent<RectTransform>();
        view.resizeRect.anchorMin = view.resizeRect.anchorMax = new Vector2(1f, 0f);
        view.resizeRect.pivot = new Vector2(1f, 0f);
        view.resizeRect.sizeDelta = new Vector2(RESIZE_SIZE, RESIZE_SIZE);
        view.resizeRect.anchoredPosition = Vector2.zero;
        resize.AddComponent<Image>().color = UITheme.icon_normal_color.color;
        FlexibleDraggableObject resizer = resize.AddComponent<FlexibleDraggableObject>();
        resizer.target = view.draggableRect;
        resizer.resizeTarget = true;

        root.transform.localScale = Vector3.one;
        return view;
    }

    private static GameObject NewNode(string name, Transform parent)
    {
        GameObject go = new GameObject(name);
        go.AddComponent<RectTransform>();
        go.transform.SetParent(parent, false);
        return go;
    }
}
