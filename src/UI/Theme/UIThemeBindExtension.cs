/*
 * Maps role names to UITheme colour tokens through the getters and applies them with Bind methods,
 * each reading the token's colour at call time, so a bound target keeps that colour until bound
 * again. Graphic, material and colour-block binders only assign; the selectable binders rewrite
 * the selectable's ColorBlock and, for APEXButton and APEXToggle, replace the text and icon blocks
 * and force the Normal state so the change shows. The navigation helpers copy, edit and reassign
 * the Navigation struct.
 */
using UnityEngine;
using UnityEngine.UI;

// Theme colours by role, and binders that apply them to graphics, colour blocks, materials and selectables.
public static class UIThemeBindExtension
{
	// Getters
	public static Color Get_MAIN_Background() { return UITheme.btn_bg_normal_color.color; }
	/// <summary>
	/// Several roles resolve to one token (active_color backs three getters), so changing that
	/// token's colour changes each of those roles.
	/// </summary>
	public static Color Get_MAIN_Miscellaneous() { return UITheme.inactive_color.color; }
	public static Color Get_SELECTION_BackgroundNormal() { return UITheme.active_color.color; }
	public static Color Get_SELECTION_BackgroundFocus() { return UITheme.sub_nav_bg_focus.color; }
	public static Color Get_SELECTION_TextNormal() { return UITheme.toolbar_text_color.color; }
	public static Color Get_SELECTION_IconNormal() { return UITheme.icon_normal_color.color; }
	public static Color Get_TOOLBAR_BGNormal() { return UITheme.toolbar_bg_color.color; }
	public static Color Get_TOOLBAR_DropdownTextNormal() { return UITheme.text_color.color; }
	public static Color Get_TOOLBAR_DropdownTextFocus() { return UITheme.active_color.color; }
	public static Color Get_ROOM_PHOTO_PageControls() { return UITheme.inactive_color.color; }
	public static Color Get_ROOM_PHOTO_PageControlsOutline() { return UITheme.btn_bg_normal_color.color; }
	public static Color Get_ROOM_PHOTO_PageControlsSelected() { return UITheme.active_color.color; }
	public static Color Get_ROOM_PHOTO_PageControlsSelectedOutline() { return UITheme.toolbar_text_color.color; }

	// Graphics
	public static void Bind_Get_MAIN_Background(this Image image) { if (image != null) image.color = Get_MAIN_Background(); }
	public static void Bind_Get_MAIN_Miscellaneous(this Image image) { if (image != null) image.color = Get_MAIN_Miscellaneous(); }
	public static void Bind_Get_SELECTION_BackgroundNormal(this Image image) { if (image != null) image.color = Get_SELECTION_BackgroundNormal(); }
	public static void Bind_Get_SELECT_OBJECT_HeaderFont(this Text text) { if (text != null) text.color = UITheme.modal_top_text.color; }

	public static void BindToolbarLogo(Image logo)
	{
		if (logo == null)
			return;
		logo.color = UITheme.toolbar_text_color.color;
	}

	// Materials
	public static void BindMaterialColorSelectionIconNormal(this Material material) { if (material != null) material.color = Get_SELECTION_IconNormal(); }
	public static void BindMaterialSelectionBackgroundNormal(this Material material) { if (material != null) material.color = Get_SELECTION_BackgroundNormal(); }

	// Colour blocks
	public static void BindOutlineColorBlock(ref this ColorBlock block)
	{
		// ref this lets block.BindOutlineColorBlock() change the caller's struct in place, where a
		// by-value extension would edit a copy; fade and colour multiplier stay as they were.
		block.normalColor = UITheme.inactive_color.color;
		block.highlightedColor = block.pressedColor = block.selectedColor = UITheme.active_color.color;
		block.disabledColor = UITheme.btn_bg_disabled_color.color;
	}

	public static void BindIconColorBlock(ref ColorBlock block)
	{
		// Not an extension, so it is called as BindIconColorBlock(ref block); it follows the same
		// three-colour pattern with the icon tokens.
		block.normalColor = UITheme.icon_normal_color.color;
		block.highlightedColor = block.pressedColor = block.selectedColor = UITheme.icon_hover_color.color;
		block.disabledColor = UITheme.icon_disable_color.color;
	}

	// Selectables
	public static void BindSelectableColor(this Selectable selectable)
	{
		// ColorBlock is a struct, so it is copied out, edited and assigned back; assigning to a
		// field of selectable.colors directly doesn't compile.
		ColorBlock block = selectable.colors;
		block.normalColor = UITheme.btn_bg_normal_color.color;
		block.highlightedColor = block.pressedColor = block.selectedColor = UITheme.btn_bg_focus_color.color;
		block.disabledColor = UITheme.btn_bg_disabled_color.color;
		selectable.colors = block;
		BindContentColors(selectable, UITheme.text_color.color, UITheme.active_color.color);
	}

	public static void BindSelectableWarning(this Selectable selectable)
	{
		ColorBlock block = selectable.colors;
		// The warning look uses one error colour for normal, hover, press and selection, so the
		// control doesn't change on focus, and its content gets the toolbar text colour in both
		// states.
		block.normalColor = block.highlightedColor = block.pressedColor = block.selectedColor = UITheme.error_color.color;
		block.disabledColor = UITheme.btn_bg_disabled_color.color;
		selectable.colors = block;
		BindContentColors(selectable, UITheme.toolbar_text_color.color, UITheme.toolbar_text_color.color);
	}

	public static void RemoveNavigationMode(this Selectable selectable)
	{
		SetNavigationMode(selectable, Navigation.Mode.None);
	}

	public static void SetNavigationMode(this Selectable selectable, Navigation.Mode mode)
	{
		// Same copy, edit and assign pattern, as Navigation is a struct too.
		Navigation navigation = selectable.navigation;
		navigation.mode = mode;
		selectable.navigation = navigation;
	}

	static void BindContentColors(Selectable selectable, Color normal, Color focus)
	{
		// Starts from the default block, not the control's current one, so fade and multiplier of
		// the content colours reset to defaults.
		ColorBlock content = ColorBlock.defaultColorBlock;
		content.normalColor = normal;
		content.highlightedColor = content.pressedColor = content.selectedColor = focus;
		content.disabledColor = UITheme.field_text_disabled.color;
		// Other selectables get only the background block; their text and icons keep their
		// colours.
		APEXButton button = selectable as APEXButton;
		if (button != null)
		{
			button.textColorBlk = content;
			button.iconColorBlk = content;
			// Forcing Normal shows the new colours at once even on a hovered control or an on
			// toggle; the next state change puts back the right state, as UpdateState then sees it
			// differ from Normal.
			button.ForceStateUpdate(APEXSelectState.Normal);
		}
		APEXToggle toggle = selectable as APEXToggle;
		if (toggle != null)
		{
			toggle.textColorBlk = content;
			toggle.iconColorBlk = content;
			toggle.ForceStateUpdate(APEXSelectState.Normal);
		}
	}
}
