/*
 * Configures a floating panel already built by DraggableUIView.Create: it sets the panel's size
 * and starting position, fills in the layout group settings of its content panel or tab bar, and
 * shows or hides its filler and resize handle. Each layout helper fetches its group with
 * GetComponent, so the grid helper needs a view created as GRID and the vertical one a view
 * created as VERTICAL.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Layout helpers of the floating panels made by DraggableUIView (place objects, room label settings)
/// </summary>
public static class DraggableUI
{
    /// <summary>
    /// Layout of the content panel of a DraggableUIView
    /// </summary>
    public enum LayoutGroupType { VERTICAL, GRID }

    /// <summary>
    /// Create anchors both corners of the panel at the canvas's top left, so sizeDelta here is the
    /// panel's whole width and height; the position goes to the tab bar's drag handle rather than
    /// being set here.
    /// </summary>
    public static void SetSizeAndPosition(DraggableUIView view, Vector2 position, Vector2 size)
    {
        view.draggableRect.sizeDelta = size;
        view.boundChecker.Initialized(position);
    }

    public static void SetUpGridLayoutGroup(DraggableUIView view, RectOffset padding, Vector2 cellSize, Vector2 spacing,
        TextAnchor childAlignment, GridLayoutGroup.Corner startCorner, GridLayoutGroup.Axis startAxis, GridLayoutGroup.Constraint constraint)
    {
        GridLayoutGroup grid = view.contentPanelRect.GetComponent<GridLayoutGroup>();
        grid.padding = padding;
        grid.cellSize = cellSize;
        grid.spacing = spacing;
        grid.childAlignment = childAlignment;
        grid.startCorner = startCorner;
        grid.startAxis = startAxis;
        grid.constraint = constraint;
    }

    public static void SetUpVerticalLayoutGroup(DraggableUIView view, RectOffset padding, float spacing, TextAnchor childAlignment,
        bool childControlWidth, bool childControlHeight, bool childForceExpandWidth, bool childForceExpandHeight)
    {
        VerticalLayoutGroup layout = view.contentPanelRect.GetComponent<VerticalLayoutGroup>();
        // Vertical and horizontal groups share one base class, so both helpers hand their settings
        // to SetUpLayout.
        SetUpLayout(layout, padding, spacing, childAlignment, childControlWidth, childControlHeight, childForceExpandWidth, childForceExpandHeight);
    }

    public static void SetUpTabHorizontalLayout(DraggableUIView view, RectOffset padding, float spacing, TextAnchor childAlignment,
        bool childControlWidth, bool childControlHeight, bool childForceExpandWidth, bool childForceExpandHeight)
    {
        HorizontalLayoutGroup layout = view.tabPanelRect.GetComponent<HorizontalLayoutGroup>();
        SetUpLayout(layout, padding, spacing, childAlignment, childControlWidth, childControlHeight, childForceExpandWidth, childForceExpandHeight);
    }

    public static void ShowFiller(DraggableUIView view, bool show)
    {
        // The filler has a flexible width of 1 and takes the tab bar's leftover width; hiding it
        // leaves that width to the tabs' own layout settings.
        view.fillerRect.gameObject.SetActive(show);
    }

    public static void ShowResizeButton(DraggableUIView view, bool show)
    {
        view.resizeRect.gameObject.SetActive(show);
    }

    static void SetUpLayout(HorizontalOrVerticalLayoutGroup layout, RectOffset padding, float spacing, TextAnchor childAlignment,
        bool childControlWidth, bool childControlHeight, bool childForceExpandWidth, bool childForceExpandHeight)
    {
        layout.padding = padding;
        layout.spacing = spacing;
        layout.childAlignment = childAlignment;
        layout.childControlWidth = childControlWidth;
        layout.childControlHeight = childControlHeight;
        layout.childForceExpandWidth = childForceExpandWidth;
        layout.childForceExpandHeight = childForceExpandHeight;
    }
}
