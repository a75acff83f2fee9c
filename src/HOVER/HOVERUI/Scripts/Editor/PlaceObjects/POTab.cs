/*
 * Builds and drives one category tab of a place-objects menu. Create loads a tab prefab, parents
 * and themes it, and wraps its toggle in a POMenuHelper tied to a content panel and a POType.
 * Turning the toggle on passes the tab's type to the stored callback. Turning it off destroys
 * every child of the content panel. Either way, the tab's minimum height changes to mark focus,
 * and static helpers map folder names to types.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using System;

public class POMenuHelper
{

    /// <summary>
    /// Resources path of the tab prefab; Resources.Load returns null when nothing is stored there,
    /// and Instantiate then throws.
    /// </summary>
    const string PO_TAB_PREFAB = "UI_v2/PlaceObjects/POUI/POTab";

    #region Public Constructor

    public POType type { get; private set; }
    public RectTransform content { get; private set; }
    public APEXToggle apexToggle { get; private set; }
    public Text text { get; private set; }
	/// <summary>
	/// Shared by every tab and overwritten by each Create with the prefab's LayoutElement minWidth,
	/// so it holds 60 only until the first tab is built.
	/// </summary>
	public static float tabWidth = 60;

    public static POMenuHelper Create(RectTransform _content, Transform _parent, POType _type, Action<POType> _callback = null, string _label = "")
    {
        GameObject obj = UnityEngine.Object.Instantiate(Resources.Load<GameObject>(PO_TAB_PREFAB));
        // SetParent keeps the world transform by default, which can leave an odd local scale under
        // a scaled canvas; the next line resets it.
        obj.transform.SetParent(_parent);
        obj.transform.localScale = Vector3.one;
		tabWidth = obj.GetComponent<LayoutElement>().minWidth;
        APEXToggle toggle = obj.GetComponent<APEXToggle>();

        ApplyButtonTheme.ApplyTabToggleColor(toggle);
        toggle.RemoveNavigationMode();

        // Sharing the parent's ToggleGroup lets only one tab stay on; a parent without a
        // ToggleGroup gives null here, and the tabs then toggle independently.
        toggle.group = _parent.GetComponent<ToggleGroup>();

        Text text = UIHelper.FindObject<Text>(obj.transform, "Text");
        text.text = _label;
        ApplyTextTheme.ApplyB2(text);

        POMenuHelper helper = new POMenuHelper()
        {
            apexToggle = toggle,
            content = _content,
            type = _type,
            text = text
        };
        // Initialize must run before the listener is added, because OnToggle reads the
        // LayoutElement it caches.
        helper.Initialize();
        helper.SetIcon(_type);
        helper.SetCallBack(_callback);

        // Registered last, so the callback and cached fields are set before any value change
        // reaches OnToggle.
        toggle.onValueChanged.AddListener(helper.OnToggle);
        return helper;
    }

    public static void SetToggle(APEXToggle toggle, bool isOn)
    {
        toggle.isOn = isOn;
    }

    #endregion // Public Constructor

    #region Private API

    private Action<POType> callback;
    private LayoutElement toggleLE;

    private void Initialize()
    {
        // Cache data
        toggleLE = apexToggle.GetComponent<LayoutElement>();
    }

    /// <summary>
    /// The height is set from apexToggle.isOn rather than the argument, so it follows the toggle's
    /// current state.
    /// </summary>
    public void OnToggle(bool isOn)
    {
        if (isOn)
        {
            callback?.Invoke(type);
        }
        else
        {
            ResetContent();
        }
        // Visual fun
        SetLayOutElement(apexToggle.isOn);
    }

    #endregion // Private API

    #region Protected API

    public void ResetContent()
    {

        // Destroy takes effect at the end of the frame, so children are still counted and visible
        // during the current frame.
        foreach (Transform child in content.transform)
        {
            GameObject.Destroy(child.gameObject);
        }
    }

    public void ResetConetentToggle()
    {
        // only do it to dynamic tab content.
        foreach (Transform child in content.transform)
        {
            // Every child must carry an APEXButton; a child without one makes GetComponent return
            // null and this call throw.
            child.GetComponent<APEXButton>().ForceStateUpdate(APEXSelectState.Normal);
        }
    }

    public void ShowText(bool show)
    {
        text.gameObject.SetActive(show);
    }

    public void SetIconPosition(Vector2 position, Vector2 pivot, UIAnchor anchorType = UIAnchor.MIDCENTER)
    {
        // Expects a child named Icon on the tab; without one, Find returns null and GetComponent
        // throws.
        RectTransform icon = apexToggle.transform.Find("Icon").GetComponent<RectTransform>();
        icon.anchoredPosition = position;
        icon.ChangeAnchor(anchorType, pivot);
    }

    void SetCallBack(Action<POType> _callback)
    {
        callback = _callback;
    }

    void SetLayOutElement(bool isFocus)
    {
        // Example: selecting a tab raises it to 70, and the tab its group switches off drops back
        // to 60.
        toggleLE.minHeight = isFocus ? 70 : 60;
    }

    // It should not exsit.
    protected void SetIcon(POType _type)
    {
        Sprite icon = null;
        // A type with no case leaves icon null, so the Image shows no sprite; FURNITURE and TOOLS
        // share one sprite.
        switch (_type)
        {
            case POType.BATHROOM:
                icon = UITheme.bathroom.sprite;
                break;
            case POType.BED:
                icon = UITheme.bed2.sprite;
                break;
            case POType.ELECTRICAL:
                icon = UITheme.electricals.sprite;
                break;
            case POType.FURNITURE:
                icon = UITheme.other.sprite;
                break;
            case POType.KITCHEN:
                icon = UITheme.fridge.sprite;
                break;
            case POType.LIVINGROOM:
                icon = UITheme.sofa.sprite;
                break;
            case POType.MADE:
                icon = UITheme.made.sprite;
                break;
            case POType.PILLARS:
                icon = UITheme.columns.sprite;
                break;
            case POType.STAIRS:
                icon = UITheme.stairs.sprite;
                break;
            case POType.DOOR:
                icon = UITheme.door.sprite;
                break;
            case POType.WINDOW:
                icon = UITheme.window.sprite;
                break;
            case POType.ROOMLABEL:
                icon = UITheme.advancedsettings.sprite;
                break;
            case POType.PREVIEWSETUP:
                icon = UITheme.preview.sprite;
                break;
            case POType.TOOLS:
                icon = UITheme.other.sprite;
                break;
            case POType.NONE:
                icon = UITheme.image.sprite;
                break;
        }

        Image toggleImg = apexToggle.transform.Find("Icon").GetComponent<Image>();
        toggleImg.sprite = icon;
        // White leaves the sprite untinted by the Image color.
        toggleImg.color = Color.white;
    }

    /// <summary>
    /// Checks fixed folder names in order with Utils.StrSame; for example "Bedroom" gives BED, and
    /// any unmatched name gives NONE. ROOMLABEL and PREVIEWSETUP are never returned.
    /// </summary>
    public static POType FolderNameToType(string folderName)
    {
        if (Utils.StrSame(folderName, "Bathroom"))
            return POType.BATHROOM;
        else if (Utils.StrSame(folderName, "Bedroom"))
            return POType.BED ;
        else if (Utils.StrSame(folderName, "Electrical"))
            return POType.ELECTRICAL;
        else if (Utils.StrSame(folderName, "Furniture"))
            return POType.FURNITURE;
        else if (Utils.StrSame(folderName, "Kitchen"))
            return POType.KITCHEN;
        else if (Utils.StrSame(folderName, "Living Room"))
            return POType.LIVINGROOM;
        else if (Utils.StrSame(folderName, "Made.com"))
            return POType.MADE;
        else if (Utils.StrSame(folderName, "Pillars and Beams"))
            return POType.PILLARS;
        else if (Utils.StrSame(folderName, "Stairs"))
            return POType.STAIRS;
        else if (Utils.StrSame(folderName, "Doors"))
            return POType.DOOR;
        else if (Utils.StrSame(folderName, "Window"))
            return POType.WINDOW;
        else if (Utils.StrSame(folderName, "Tools"))
            return POType.TOOLS;
        else
            return POType.NONE;
    }
    #endregion
}
