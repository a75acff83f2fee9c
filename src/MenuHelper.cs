/*
 * Builds a toolbar dropdown entirely in code: CreateDropdown makes the button with icon, label and
 * arrow plus a hidden scrolling list, and AddItem fills that list with rows stacked by
 * LayoutItems. Clicking the button toggles between Open and Close. Opening first asks Toolbar to
 * close the other menus, and a listener, if set, is told to open its panel instead of the list
 * being shown. Clicking an item optionally marks it selected, closes the menu, then runs the
 * item's action. The level, room and mode helpers rebuild items or the label from CameraController
 * through SetLabel, which defers ellipsis truncation to the next Update.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

// A toolbar menu: a button with icon, label and arrow that opens a dropdown list of items (or, with a listener
// set, tells the listener to open its own panel). Level, room and mode menus fill and label themselves from
// the scene.
public class MenuHelper : MonoBehaviour
{
	public enum MenuType { SITE, LEVEL, ROOM, MODE, ROOM_NOTE, PLACE_OBJECT, USER, MOASURE, BUILD, PHOTO, SETTINGS, BLUETOOTH }

	/// <summary>
	/// Set through SetListener; when present, Open calls OnOpen instead of showing the built-in
	/// list, and Close calls OnClose after hiding it.
	/// </summary>
	public interface IDropdownMenuListener
	{
		void OnOpen();
		void OnClose();
	}

	public class ItemView
	{
		public GameObject gameobject;
		public APEXButton button;
		public Text text;
		public Image icon;
		/// <summary>
		/// Scene object the item stands for, a storey or a room; VoidButtonsUpdate drops the item
		/// once this object is destroyed, and plain items leave it null.
		/// </summary>
		internal Object target;

		public void ChangeText(string value) { text.text = value; }

		public void ChangeIcon(Sprite sprite)
		{
			// A null sprite hides the icon object, leaving only the label in the row.
			icon.sprite = sprite;
			icon.gameObject.SetActive(sprite != null);
		}
	}

	/// <summary>
	/// OnModeUpdate highlights items whose text equals one of these names exactly, so mode items
	/// must be added with these strings.
	/// </summary>
	public const string aerialModeName = "Aerial";
	public const string sketchModeName = "Sketch";
	public const string walkModeName = "Walk";
	public const string vrModeName = "VR";
	public const string previewModeName = "Preview";
	public const string areaModeName = "Calculate";

	const float ItemHeight = 40f;

	public MenuType type;
	public APEXButton apexButton;
	public Text mainTextDisplay;
	public Image mainIcon;
	public Image arrow;
	public GameObject dropDownMenuGO;
	public ScrollRect menuScroll;
	public GameObject divider;
	public int subMenuWidth;
	public bool updateTruncation;
	public IDropdownMenuListener dropdownListener { get; private set; }
	public bool IsSelected { get; private set; }
	public bool isInteractable { get; private set; } = true;
	public int itemCount { get { return items.Count; } }

	readonly List<ItemView> items = new List<ItemView>();
	/// <summary>
	/// Untruncated label; the displayed text may be a shortened copy of it made by
	/// UpdateTruncation.
	/// </summary>
	string fullLabel = "";
	bool showSelection;
	int itemFontSize = 14;
	FontStyle itemFontStyle = FontStyle.Normal;
	/// <summary>
	/// Row width used by LayoutItems; it starts as subMenuWidth and changes only through
	/// SetMenuItemWidth.
	/// </summary>
	int menuItemWidth;
	ItemView selectedItem;

	public static MenuHelper CreateDropdown(string label, Sprite icon, int subMenuWidth, Transform parent, MenuType type)
	{
		// An empty label falls back to the type's name, e.g. MenuType.LEVEL gives a GameObject
		// named LEVEL.
		GameObject go = new GameObject(label.Length > 0 ? label : type.ToString(), typeof(RectTransform));
		go.transform.SetParent(parent, false);
		go.AddComponent<LayoutElement>();
		MenuHelper menu = go.AddComponent<MenuHelper>();
		menu.type = type;
		menu.subMenuWidth = subMenuWidth;
		menu.menuItemWidth = subMenuWidth;
		menu.fullLabel = label;

		Image background = go.AddComponent<Image>();
		menu.apexButton = go.AddComponent<APEXButton>();
		menu.apexButton.targetGraphic = background;
		menu.mainIcon = NewChild<Image>(go.transform, "Icon");
		menu.mainIcon.sprite = icon;
		menu.mainIcon.gameObject.SetActive(icon != null);
		menu.mainTextDisplay = NewChild<Text>(go.transform, "Text");
		menu.mainTextDisplay.text = label;
		menu.arrow = NewChild<Image>(go.transform, "Arrow");
		menu.arrow.sprite = UITheme.scrollmenudown.sprite;
		menu.apexButton.BindSelectableColor();
		APEXButton.AttachTextContent(menu.apexButton, menu.apexButton.textColorBlk, menu.mainTextDisplay);
		APEXButton.AttachIconContent(menu.apexButton, menu.apexButton.iconColorBlk, menu.mainIcon);
		menu.apexButton.onClick.AddListener(menu.OnButtonClicked);

		menu.dropDownMenuGO = new GameObject("Dropdown", typeof(RectTransform));
		menu.dropDownMenuGO.transform.SetParent(go.transform, false);
		RectTransform dropRect = (RectTransform)menu.dropDownMenuGO.transform;
		// Anchored at the button's bottom left with a top-left pivot, so the list hangs down below
		// the button; SetAnchor can move it to the right edge.
		dropRect.anchorMin = dropRect.anchorMax = new Vector2(0f, 0f);
		dropRect.pivot = new Vector2(0f, 1f);
		dropRect.sizeDelta = new Vector2(subMenuWidth, 0f);
		menu.dropDownMenuGO.AddComponent<Image>().color = UITheme.sub_nav_bg.color;
		menu.menuScroll = menu.dropDownMenuGO.AddComponent<ScrollRect>();
		GameObject content = new GameObject("Content", typeof(RectTransform));
		content.transform.SetParent(menu.dropDownMenuGO.transform, false);
		menu.menuScroll.content = (RectTransform)content.transform;
		menu.menuScroll.vertical = true;
		menu.menuScroll.horizontal = false;
		menu.divider = NewChild<Image>(menu.dropDownMenuGO.transform, "Divider").gameObject;
		menu.divider.SetActive(false);
		// Starts hidden; Open shows it only when no listener is set.
		menu.dropDownMenuGO.SetActive(false);
		return menu;
	}

	static T NewChild<T>(Transform parent, string name) where T : Component
	{
		GameObject go = new GameObject(name, typeof(RectTransform));
		go.transform.SetParent(parent, false);
		return go.AddComponent<T>();
	}

	void Update()
	{
		// Truncation needs the button's laid-out width, so ShowLabel and SetLabel only raise this
		// flag, and the work runs here on the next frame.
		if (updateTruncation)
		{
			UpdateTruncation();
			updateTruncation = false;
		}
	}

	// Items

	public ItemView AddItem(string label, Sprite icon, UnityAction action)
	{
		GameObject go = new GameObject(label, typeof(RectTransform));
		go.transform.SetParent(menuScroll.content, false);
		Image background = go.AddComponent<Image>();
		ItemView item = new ItemView { gameobject = go };
		Transform row = NewChild<HorizontalLayoutGroup>(go.transform, "HLGMenuItem").transform;	// the names Toolbar.UpdateButtonIcon looks up
		// SetMenuItemIconSize and BindMenuItemIcon find this image by the name ImgIcon.
		item.icon = NewChild<Image>(NewChild<LayoutElement>(row, "LEIcon").transform, "ImgIcon");
		item.text = NewChild<TextExtension>(NewChild<LayoutElement>(row, "LEName").transform, "TxtName");
		item.button = go.AddComponent<APEXButton>();
		item.button.targetGraphic = background;
		item.ChangeIcon(icon);
		item.ChangeText(label);
		item.text.fontSize = itemFontSize;
		item.button.BindSelectableColor();
		APEXButton.AttachTextContent(item.button, item.button.textColorBlk, item.text);
		APEXButton.AttachIconContent(item.button, item.button.iconColorBlk, item.icon);
		// The selection is marked and the menu closed before the action runs, so an action that
		// repopulates or reopens the menu starts from a closed one.
		item.button.onClick.AddListener(() =>
		{
			if (showSelection)
				Select(item);
			Close();
			if (action != null)
				action();
		});
		items.Add(item);
		// Laying out after every add keeps the content height at rows times ItemHeight, e.g. three
		// rows give 120.
		LayoutItems();
		return item;
	}

	void ClearItems()
	{
		foreach (ItemView item in items)
			if (item.gameobject.transform.parent == menuScroll.content)	// items moved out of the list (the level menu's Add/Manage Floor) stay
				Destroy(item.gameobject);
		// Items left in the scene are also dropped from the list, so they are no longer laid out
		// or selected here.
		items.Clear();
		selectedItem = null;
	}

	void Select(ItemView item)
	{
		selectedItem = item;
		foreach (ItemView each in items)
			each.button.ForceStateUpdate(each == item ? APEXSelectState.Selected : APEXSelectState.Normal);
	}

	void LayoutItems()
	{
		int index = 0;
		foreach (ItemView item in items)
		{
			// Inactive rows take no slot, so hiding an item closes the gap; index counts visible
			// rows only.
			if (!item.gameobject.activeSelf)
				continue;
			RectTransform rect = (RectTransform)item.gameobject.transform;
			rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
			rect.pivot = new Vector2(0f, 1f);
			rect.sizeDelta = new Vector2(menuItemWidth, ItemHeight);
			// E.g. the third visible row (index 2) is placed at y = -80.
			rect.anchoredPosition = new Vector2(0f, -index * ItemHeight);
			index++;
		}
		menuScroll.content.sizeDelta = new Vector2(menuItemWidth, index * ItemHeight);
	}

	// Items whose scene object is gone are dropped.
	public void VoidButtonsUpdate()
	{
		// Walking backwards lets RemoveAt run without skipping the next item.
		for (int i = items.Count - 1; i >= 0; i--)
		{
			// The first test skips items that never had a target; Unity's overloaded == then
			// reports a destroyed target as null.
			if (!ReferenceEquals(items[i].target, null) && items[i].target == null)
			{
				Destroy(items[i].gameobject);
				items.RemoveAt(i);
			}
		}
	}

	// Opening and closing

	void OnButtonClicked()
	{
		if (!isInteractable)
			return;
		if (IsSelected)
			Close();
		else
			Open();
	}

	void Open()
	{
		// Toolbar is asked to close the other menus before this one opens.
		if (Toolbar.self != null)
			Toolbar.self.CloseAllMenusExcept(this);
		IsSelected = true;
		apexButton.ForceStateUpdate(APEXSelectState.Selected);
		if (dropdownListener != null)
			dropdownListener.OnOpen();
		else
		{
			// Relaid out on each open so rows hidden or shown since the last change are restacked.
			LayoutItems();
			dropDownMenuGO.SetActive(true);
		}
	}

	public void Close()
	{
		// An already closed menu returns early, so the listener's OnClose isn't called twice.
		if (!IsSelected)
			return;
		IsSelected = false;
		dropDownMenuGO.SetActive(false);
		// A menu closed while non-interactable goes back to the Disabled look rather than Normal.
		apexButton.ForceStateUpdate(isInteractable ? APEXSelectState.Normal : APEXSelectState.Disabled);
		if (dropdownListener != null)
			dropdownListener.OnClose();
	}

	public void SetListener(IDropdownMenuListener listener)
	{
		// Closing first shuts the open list or the old listener's panel before the listener is
		// replaced.
		Close();
		dropdownListener = listener;
	}

	public void ForceButtonPressed(GameObject button, bool notify)
	{
		APEXButton target = button.GetComponent<APEXButton>();
		if (target == null)
			return;
		target.ForceStateUpdate(APEXSelectState.Pressed);
		if (notify)
			target.onClick.Invoke();
	}

	public void Enable(bool enable)
	{
		// A hidden button can't keep an open dropdown, so it is closed first.
		if (!enable)
			Close();
		apexButton.gameObject.SetActive(enable);
	}

	public void SetInteractable(bool interactable)
	{
		if (!interactable)
			Close();
		isInteractable = interactable;
		apexButton.interactable = interactable;
		apexButton.ForceStateUpdate(interactable ? APEXSelectState.Normal : APEXSelectState.Disabled);
	}

	// Look

	public void SetDropDownItemProperty(bool showIcon, bool showSelection, int fontSize, FontStyle fontStyle)
	{
		this.showSelection = showSelection;
		// The icon shows only when requested and a sprite is set.
		mainIcon.gameObject.SetActive(showIcon && mainIcon.sprite != null);
		mainTextDisplay.fontSize = fontSize;
		mainTextDisplay.fontStyle = fontStyle;
	}

	public void SetMenuItemProperty(int fontSize)
	{
		// Zero or a negative size keeps the current item font size, so existing rows can be
		// restyled without resizing them.
		if (fontSize > 0)
			itemFontSize = fontSize;
		foreach (ItemView item in items)
		{
			item.text.fontSize = itemFontSize;
			item.text.fontStyle = itemFontStyle;
		}
		LayoutItems();
	}

	public void SetMenuItemWidth(int width)
	{
		menuItemWidth = width;
		RectTransform dropRect = (RectTransform)dropDownMenuGO.transform;
		dropRect.sizeDelta = new Vector2(width, dropRect.sizeDelta.y);
		LayoutItems();
	}

	public void SetDropdownHeight(int count)
	{
		RectTransform dropRect = (RectTransform)dropDownMenuGO.transform;
		// Height in rows: a count of 5 gives 200 units.
		dropRect.sizeDelta = new Vector2(dropRect.sizeDelta.x, count * ItemHeight);
	}

	public void SetAnchorPosition(Vector2 position)
	{
		((RectTransform)dropDownMenuGO.transform).anchoredPosition = position;
	}

	// Anchors the dropdown to the right edge of the button (else the left).
	public void SetAnchor(bool right)
	{
		RectTransform dropRect = (RectTransform)dropDownMenuGO.transform;
		dropRect.anchorMin = dropRect.anchorMax = new Vector2(right ? 1f : 0f, 0f);
		dropRect.pivot = new Vector2(right ? 1f : 0f, 1f);
	}

	public void SetIconSize(Vector2 size)
	{
		((RectTransform)mainIcon.transform).sizeDelta = size;
	}

	public void SetMenuItemIconSize(GameObject item, Vector2 size)
	{
		Image icon = item.transform.FindObject<Image>("ImgIcon");
		if (icon != null)
			((RectTransform)icon.transform).sizeDelta = size;
	}

	public void BindMenuItemIcon(GameObject item)
	{
		APEXButton button = item.GetComponent<APEXButton>();
		if (button == null)
			return;
		ColorBlock icon = ColorBlock.defaultColorBlock;
		UIThemeBindExtension.BindIconColorBlock(ref icon);
		APEXButton.AttachIconContent(button, icon, item.transform.FindObject<Image>("ImgIcon"));
	}

	public void SetMenuItemBorder(GameObject item, bool show)
	{
		Outline outline = item.GetComponent<Outline>();
		if (outline == null)
			outline = item.AddComponent<Outline>();
		outline.effectColor = UITheme.inactive_color.color;
		outline.enabled = show;
	}

	public void ShowDropDownDivider(bool show) { divider.SetActive(show); }

	public void ShowArrow(bool show) { arrow.gameObject.SetActive(show); }

	public void ShowLabel(bool show, int width)
	{
		mainTextDisplay.gameObject.SetActive(show);
		LayoutElement layout = GetComponent<LayoutElement>();
		if (layout != null)
			layout.preferredWidth = width;
		updateTruncation = true;
	}

	// Shortens the label with an ellipsis to the width of the button.
	public void UpdateTruncation()
	{
		// Each pass starts from the full label, so an earlier cut doesn't shorten it further.
		mainTextDisplay.text = fullLabel;
		RectTransform rect = (RectTransform)transform;
		// Converted to the text's pixel space so it can be compared with the text generator's
		// preferred widths.
		float width = rect.rect.width * mainTextDisplay.pixelsPerUnit;
		if (width <= 0f || string.IsNullOrEmpty(fullLabel))
			return;
		TextGenerationSettings settings = mainTextDisplay.GetGenerationSettings(rect.rect.size);
		if (mainTextDisplay.cachedTextGenerator.GetPreferredWidth(fullLabel, settings) <= width)
			return;
		int length = fullLabel.Length;
		// Drops one character at a time until the prefix plus the ellipsis fits; if it never fits,
		// only the ellipsis remains at length 0.
		while (length > 0 && mainTextDisplay.cachedTextGenerator.GetPreferredWidth(fullLabel.Substring(0, length) + "...", settings) > width)
			length--;
		mainTextDisplay.text = fullLabel.Substring(0, length) + "...";
	}

	void SetLabel(string label)
	{
		// A null label becomes empty, which UpdateTruncation then leaves as it is.
		fullLabel = label ?? "";
		mainTextDisplay.text = fullLabel;
		updateTruncation = true;
	}

	// Level menu: one item per storey of the building.

	public void PopulateLevelsMenu()
	{
		CameraController controller = CameraController.self;
		ClearItems();
		// Items are cleared before these checks, so with no controller or building the menu ends
		// up empty and the label unchanged.
		if (controller == null || controller.building == null)
			return;
		foreach (Transform child in controller.building.transform)
		{
			Storey storey = child.GetComponent<Storey>();
			if (storey == null)
				continue;
			ItemView item = AddItem(storey.name, null, () => controller.ChangeStorey(storey));
			item.target = storey;
			if (storey == controller.currentStorey)
				Select(item);
		}
		// Falls back to the label Level when there is no current storey.
		SetLabel(controller.currentStorey != null ? controller.currentStorey.name : "Level");
	}

	public void OnLevelUpdate()
	{
		PopulateLevelsMenu();
	}

	// Room menu: one item per interior room of the current storey.

	public void PopulateRoomsMenu()
	{
		CameraController controller = CameraController.self;
		ClearItems();
		if (controller == null || controller.currentStorey == null)
			return;
		// ForEachInteriorRoom is given the previous room to get the next, starting from null and
		// stopping at null.
		for (ArchRoom room = controller.currentStorey.ForEachInteriorRoom(null); room != null; room = controller.currentStorey.ForEachInteriorRoom(room))
		{
			// room is the for-loop variable, shared by all iterations, so the closure needs this
			// copy or every item would act on the last value.
			ArchRoom target = room;
			ItemView item = AddItem(controller.GetRoomName(room), null, () => controller.RoomButtonCB(target));
			item.target = room;
		}
	}

	public void SetSelectedRoom(ArchRoom room)
	{
		// A null room matches no item, so every row is shown Normal and selectedItem stays null.
		selectedItem = null;
		foreach (ItemView item in items)
		{
			bool selected = room != null && item.target == room;
			item.button.ForceStateUpdate(selected ? APEXSelectState.Selected : APEXSelectState.Normal);
			if (selected)
				selectedItem = item;
		}
		SetLabel(CameraController.self != null ? CameraController.self.GetRoomName(room) : (room != null ? room.roomName : ""));
	}

	public void OnRoomUpdate(ArchRoom room)
	{
		// The room list is rebuilt only while the menu is interactable; highlight and label are
		// updated either way.
		if (isInteractable)
			PopulateRoomsMenu();
		SetSelectedRoom(room);
	}

	// Mode menu: the label and selected item follow CameraController.modeStatus.

	public void SetMode()
	{
		if (CameraController.self != null)
			OnModeUpdate(CameraController.self.modeStatus);
	}

	public void OnModeUpdate(int modeStatus)
	{
		string name;
		switch (modeStatus)
		{
			case 0: name = aerialModeName; break;
			case 1: name = sketchModeName; break;
			case 2: name = walkModeName; break;
			case 3: name = vrModeName; break;
			case 4: name = previewModeName; break;
			case 5: name = areaModeName; break;
			// An unknown mode number leaves the label and highlight as they were.
			default: return;
		}
		SetLabel(name);
		foreach (ItemView item in items)
			item.button.ForceStateUpdate(item.text.text == name ? APEXSelectState.Selected : APEXSelectState.Normal);
	}
}
