/*
 * Builds and runs the draggable place-objects panel: a row of type tabs above a grid of item
 * buttons, filled from data held by the shared POUIHandler. Initialize creates the panel and
 * routes the handler's content and thumbnail callbacks here. CreateUI builds the tabs once, picks
 * the starting tab and requests its items when the grid is empty. ToggleTabMenu requests another
 * tab's items, and CreateContent fills the grid when they arrive. In sketch mode only the types in
 * sketchModeTypes can be selected, so tab choices fall back to the first allowed tab.
 * isDownloadContentFinished blocks tab switching while a content download is pending.
 */
using System.Linq;
using PlaceObjects.Panel;
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using static DraggableUI;

public class POFurniture : POView
{
    public POUIHandler pouiHandler;
    public CameraController controller;

    /// <summary>
    /// -1 means no starting tab has been chosen yet; CreateUI then defaults it to 0.
    /// </summary>
    private bool needsDefaultInitialIndex { get { return initialTabIndex == -1; } }
    /// <summary>
    /// currentTabIndex is the tab whose items are shown or being downloaded. initialTabIndex is the
    /// tab CreateUI selects when it runs.
    /// </summary>
    private int currentTabIndex = -1;
    private int initialTabIndex = -1;
    /// <summary>
    /// Cleared when a tab switch starts a download. Set again by CreateContent and by CreateUI.
    /// </summary>
    private bool isDownloadContentFinished = true;
    List<POMenuHelper> menus = new List<POMenuHelper>();

    int paddingOffset = 12;
    Vector2 startPosition = new Vector2(20, -20);
    Vector2 startSize = new Vector2(665, 600);
    float cellSize = 200;
    float panelSize, contentSize;
    int columnCount;

    private static readonly Color placeholderColor = new Color(0.6f, 0.6f, 0.6f);

    DraggableUIView draggableUIView;

    #region Sketch

    private bool isSketchMode;
    POType[] sketchModeTypes = new POType[]
    {
        POType.BATHROOM, POType.KITCHEN, POType.STAIRS, POType.DOOR, POType.WINDOW, POType.PILLARS
    };
    #endregion// Sketch

    #region Initialize

    /// <summary>
    /// Re-initializing destroys the previous panel and forgets its tab menus, so CreateUI builds
    /// the tabs again. The column count is computed once here by integer division of the panel
    /// width by the 200 cell size; for example, a 665-wide panel gives 3 columns. CreateUI later
    /// widens the panel, and that does not update the count. The panel ends hidden.
    /// </summary>
    public override void Initialize()
    {
		controller = CameraController.self;

        if (draggableUIView != null)
        {
            menus.Clear();
            Object.Destroy(mainPanel.gameObject);
        }

        draggableUIView = DraggableUIView.Create("POPanel", LayoutGroupType.GRID);
        draggableUIView.boundChecker.Initialized(startPosition);

        // Cache Controls
        mainPanel = draggableUIView.draggableRect;
        tabPanel = draggableUIView.tabPanelRect;
        contentPanel = draggableUIView.contentPanelRect;
        contentPanelMain = draggableUIView.contentPanel;
        filler = draggableUIView.fillerRect;
        GridLayoutGroup contentGridLayoutGroup = contentPanel.GetComponent<GridLayoutGroup>();

        // Set GridLayoutGroup
        SetUpGridLayoutGroup(draggableUIView,
            new RectOffset(paddingOffset, paddingOffset, paddingOffset, paddingOffset),
            Vector2.one * cellSize, Vector2.zero, TextAnchor.MiddleCenter, GridLayoutGroup.Corner.UpperLeft,
            GridLayoutGroup.Axis.Horizontal, GridLayoutGroup.Constraint.Flexible);

        // Set Rect Size and Position (post initialization)
        SetSizeAndPosition(draggableUIView, startPosition, startSize);

        // Calculate panel & content sizes
        panelSize = mainPanel.rect.width;
        contentSize = cellSize;
        columnCount = (int)panelSize / (int)contentSize;

        #region Set DownCall Library
        pouiHandler.OnFinishedDownloadContentItem = CreateContent;
        pouiHandler.OnFinishedDownloadThumbnail = SetContentIcon;
        #endregion

        // Initial Status
        mainPanel.anchoredPosition = startPosition;
        Hide();
    }
    #endregion // Initialize

    #region Tab

    /// <summary>
    /// Out-of-range indices, -1 included, map to NONE.
    /// </summary>
    public POType IndexToType(int index)
    {
        if (index < 0 || index >= pouiHandler.tabItems.Count)
        {
            return POType.NONE;
        }
        return pouiHandler.tabItems[index].type;
    }

    /// <summary>
    /// Returns the first tab holding the type, or -1 when none does.
    /// </summary>
    public int TypeToIndex(POType type)
    {
        for (int i = 0; i < pouiHandler.tabItems.Count; i++)
        {
            if (pouiHandler.tabItems[i].type == type) { return i; }
        }
        return -1;
    }

    #endregion // Tab

    #region UI Creation

    bool IsAllowedInSketch(POType type)
    {
        return sketchModeTypes.Contains(type);
    }

    bool IsAllowedInSketch(int index)
    {
        POType type = IndexToType(index);
        return IsAllowedInSketch(type);
    }

    /// <summary>
    /// Returns the first tab allowed in sketch mode, or 0 when no tab is allowed.
    /// </summary>
    int GetSketchModeLowestIndex()
    {
        for (int i = 0; i < pouiHandler.tabItems.Count; i++)
        {
            if (IsAllowedInSketch(pouiHandler.tabItems[i].type))
            {
                return i;
            }
        }
        return 0;
    }

    /// <summary>
    /// Runs from POController each time the panel is shown and whenever tab data finishes
    /// downloading while it is showing. Tab toggles are created only while menus is empty. Later
    /// calls just reselect a tab, refresh which tabs are enabled, and request content when the grid
    /// is empty.
    /// </summary>
    public override void CreateUI()
    {
        isDownloadContentFinished = true;
        // Creation Request while downloading means cancelling the Drop request.
        pouiHandler.ResetSelectedObject();

        // HOV-3714 - Get the lowest index that we want to show initially in sketch mode
        int lowestSketchModeTypeIndex = GetSketchModeLowestIndex();

        if (menus.Count == 0)
        {
            if (needsDefaultInitialIndex)
            {
                initialTabIndex = 0;
            }

            for (int i = 0; i < pouiHandler.tabItems.Count; i++)
            {
                POType type = pouiHandler.tabItems[i].type;
                bool isAllowedInSketch = IsAllowedInSketch(type);

                POMenuHelper item = POMenuHelper.Create(contentPanel, tabPanel, type, ToggleTabMenu);
                item.apexToggle.SkipTransition(true);
                item.ShowText(false);

                // Not allowed type
                if (isSketchMode && !isAllowedInSketch)
                {
                    item.apexToggle.interactable = false;    // Disable selection on item
                    // A disallowed starting tab moves to the first tab allowed in sketch mode.
                    if (i == initialTabIndex)
                    {
                        initialTabIndex = lowestSketchModeTypeIndex;
                    }
                }

                // set the very first toggle as selected
                if (i == initialTabIndex)
                {
                    POMenuHelper.SetToggle(item.apexToggle, true);
                }
                menus.Add(item);
            }

            // filler
            HorizontalLayoutGroup tabPanelHorizontalGroup = tabPanel.GetComponent<HorizontalLayoutGroup>();

            //Make sure at least 10 tabs are existing to make panel size same
            int tabCount = Mathf.Max(10, pouiHandler.tabItems.Count);
            float spacing = tabPanelHorizontalGroup.spacing;
            // Because of the 10-tab minimum, a handler with 4 tabs gives the same panel width as
            // one with 10.
            float newMainPanelWidth = tabCount * (POMenuHelper.tabWidth + spacing) + spacing;
            mainPanel.sizeDelta = new Vector2(newMainPanelWidth, mainPanel.sizeDelta.y);
            // Keeps the filler after every tab toggle in the row.
            filler.SetAsLastSibling();
        }

        currentTabIndex = initialTabIndex;

        if (isSketchMode)
        {
            // In Sketch mode: if either current or initial tab is index 0 or 1 (WALL or SKETCH). Make it the Default selection.
            if (!IsAllowedInSketch(currentTabIndex) || !IsAllowedInSketch(initialTabIndex))
            {
                initialTabIndex = currentTabIndex = lowestSketchModeTypeIndex;
            }
        }

        // Create Content
        if (contentPanel.transform.childCount == 0)
        {
            // An empty grid means no items are loaded, so the current tab's items are downloaded.
            // Otherwise the existing buttons are kept and only the toggle is restored.
            POMenuHelper.SetToggle(menus[currentTabIndex].apexToggle, true);
            pouiHandler.DownloadObjects(currentTabIndex);
        }
        else
        {
            POMenuHelper.SetToggle(menus[initialTabIndex].apexToggle, true);
        }

        //Start
        for (int i = 0; i < menus.Count; i++)
        {
            bool isAllowed = IsAllowedInSketch(i);
            if (isSketchMode && !isAllowed)
            {
                menus[i].apexToggle.interactable = false; // Disable selection on item
                // A disallowed tab is hidden outright when neither aerial nor walk mode is
                // accessible in the user preferences. Otherwise it stays visible but disabled.
                if (!MainSystem.userPrefs.isAerialModeAccessible && !MainSystem.userPrefs.isWalkModeAccessible)
                {
                    menus[i].apexToggle.gameObject.SetActive(false);
                }
                else
                {
                    menus[i].apexToggle.gameObject.SetActive(true);
                }
            }
            else
            {
                menus[i].apexToggle.interactable = true;
            }
        }

        // end
        tabPanel.FindFirstChildWithName("Filler").gameObject.SetActive(false);
        tabPanel.GetComponent<HorizontalLayoutGroup>().childForceExpandWidth = true;

    }

    public POType GetCurrentTabType()
    {
        return IndexToType(currentTabIndex);
    }

    /// <summary>
    /// A type that is not among the tabs gives index -1. Before the tabs exist, or while the panel
    /// is hidden, the index is stored for the next CreateUI. With the panel visible, the tab's
    /// toggle is switched at once.
    /// </summary>
    public void SetCurrentTab(POType type)
    {
        int index = TypeToIndex(type);
        int lowestIndex = GetSketchModeLowestIndex();

        // If Any of the Type is not allowed in Sketch. reset to index 0.
        if (isSketchMode && !IsAllowedInSketch(type))
        {
            initialTabIndex = lowestIndex;
        }

        if (menus.Count == 0)
        {
            initialTabIndex = index;
        }
        else if (mainPanel.gameObject.activeSelf)
        {
            POMenuHelper.SetToggle(menus[index].apexToggle, true);
        }
        else
        {
            initialTabIndex = index;
        }
    }

    #endregion // UI Creation

    #region Show & Hide

    /// <summary>
    /// The sketch-mode flag is read once per show. CreateUI and SetCurrentTab use it until the next
    /// Show.
    /// </summary>
    public override void Show()
    {
        // In Sketch mode 
        isSketchMode = CameraController.self.sketchMode;

        mainPanel.gameObject.SetActive(true);
    }

    /// <summary>
    /// Resets the current tab menu and the handler's content before hiding the panel. The count
    /// check avoids indexing menus before CreateUI has built them.
    /// </summary>
    public override void Hide()
    {
        if (menus.Count > 0 &&
            menus[currentTabIndex] != null)
        {
            menus[currentTabIndex].ResetContent();
        }
        pouiHandler.ResetContent();

        mainPanel.gameObject.SetActive(false);

    }

    #endregion // Show & Hide

    #region Content

    /// <summary>
    /// Insets each button's Border by 2 on the right and bottom to leave a gap between cells.
    /// Buttons in the last column get no right inset, and rows past the full-row count get no
    /// bottom inset. Trace with 7 buttons and 3 columns: row = 2. Buttons 2 and 5 have column 0, so
    /// they get no right inset. checkRow reaches 3 after button 5, so only button 6 loses its
    /// bottom inset.
    /// </summary>
    void CreateGrid()
    {
        APEXButton[] childrens = contentPanel.GetComponentsInChildren<APEXButton>();
        int row = childrens.Length / columnCount;
        int checkRow = 1;

        for (int i = 0; i < childrens.Length; i++)
        {
            int column = (i + 1) % columnCount;
            RectTransform border = childrens[i].transform.Find("Border").GetComponent<RectTransform>();
            float rightPadding = column == 0 ? 0 : 2f;
            float bottomPadding = checkRow > row ? 0 : 2f;
            border.offsetMin = new Vector2(border.offsetMin.x, bottomPadding);
            border.offsetMax = new Vector2(-rightPadding, border.offsetMax.y);
            if (column == 0) { checkRow++; }
        }
    }

    /// <summary>
    /// Reselecting the current tab does nothing. While a download is pending, a different tab is
    /// refused and the current toggle is turned back on. Otherwise the new tab becomes both current
    /// and initial, and its items are requested.
    /// </summary>
    public void ToggleTabMenu(POType _type)
    {
        // HOV-971 - When downloading, deny opening of new detail page
        int index = TypeToIndex(_type);

        // download检查tab是不是现在selectecd的，如果不是就暂时取消它的状态不然会download2次。
        bool isNewTypeIndex = index != currentTabIndex;

        if (!isDownloadContentFinished)
        {
            if (isNewTypeIndex)
            {
                POMenuHelper.SetToggle(menus[currentTabIndex].apexToggle, true);
            }
        }
        else if (pouiHandler != null)
        {
            if (isNewTypeIndex)
            {
                isDownloadContentFinished = false;
                initialTabIndex = currentTabIndex = index;
                pouiHandler.DownloadObjects(currentTabIndex);
            }
        }
    }

    /// <summary>
    /// Creates one button per downloaded item from the POContent prefab. Each button starts with a
    /// grey placeholder icon until SetContentIcon applies its thumbnail. Listeners are registered
    /// with the current tab index and the item's position in contentItems. Finishing the batch
    /// re-enables tab switching.
    /// </summary>
    void CreateContent()
    {
        for (int j = 0; j < pouiHandler.contentItems.Count; j++)
        {
            ObjectMenuItem menuItem = pouiHandler.contentItems[j];
            GameObject item = GameObject.Instantiate(Resources.Load<GameObject>("UI_v2/PlaceObjects/POUI/POContent"));
            item.name = menuItem.name;
            item.transform.SetParent(this.contentPanel);
            // SetParent keeps the world transform by default, which can leave a non-unit local
            // scale, so the scale is reset.
            item.transform.localScale = Vector3.one;

            APEXButton item_pb = item.GetComponent<APEXButton>();
            Text item_pb_text = item.transform.Find("Text").GetComponent<Text>();
            Image item_pb_icon = item.transform.Find("Icon").GetComponent<Image>();

            // HOV-1520
            item_pb_icon.sprite = UITheme.image.sprite;
            item_pb_icon.color = placeholderColor;

            item_pb_text.text = menuItem.name;
            ApplyTextTheme.ApplyB2(item_pb_text);
            ColorBlock bgCb = ColorBlock.defaultColorBlock;
            bgCb.normalColor = UITheme.thumbnail_bg.color;
            bgCb.pressedColor = bgCb.selectedColor = UITheme.thumbnail_bg_focus.color;
            bgCb.highlightedColor = UITheme.thumbnail_bg_hover.color;
            bgCb.disabledColor = UITheme.thumbnail_bg_disabled.color;

            ColorBlock textCb = ColorBlock.defaultColorBlock;
            {
                var color = UITheme.panel_text.color;
                textCb.disabledColor = textCb.selectedColor = color;
                textCb.highlightedColor = textCb.normalColor = textCb.pressedColor = color;
            }

            ColorBlock iconCb = ColorBlock.defaultColorBlock;
            {
                var color = UITheme.thumbnail_bg_hover.color;
                iconCb.disabledColor = iconCb.selectedColor = color;
                iconCb.highlightedColor = iconCb.normalColor = iconCb.pressedColor = color;
            }

            // The three color sets apply only when the prefab carries an APEXButton.
            if (item_pb != null)
            {
                APEXButton.AttachIconContent(item_pb, iconCb);
                APEXButton.AttachTextContent(item_pb, textCb);
                item_pb.colors = bgCb;
            }

            pouiHandler.AddButtonListener(item, currentTabIndex, j);
        }
        Utils.CallMethodNextFrame(() =>
        {
            CreateGrid();
        });

        if (!isDownloadContentFinished)
        {
            isDownloadContentFinished = true;
        }
    }

    /// <summary>
    /// Passes the handler's thumbnail-finished event back to the handler, which sets the icons on
    /// the content buttons.
    /// </summary>
    void SetContentIcon()
    {
        pouiHandler.SetContentButtonIcon();
    }

    #endregion // Content
}
