/*
 * Builds ColorBlocks from UITheme colour tokens and assigns them to a control's own tint and, for
 * APEXButton and APEXToggle, to their icon and text blocks, after which the controls reapply their
 * colours. Buttons and default toggles share the background tokens, tab toggles use the sub_nav
 * set, and input fields get the background block plus a text colour chosen from interactable.
 */
using UnityEngine;
using UnityEngine.UI;

// Theme colours of buttons, toggles and input fields.
public static class ApplyButtonTheme
{
	static ColorBlock Block(Color normal, Color focus, Color disabled)
	{
		ColorBlock block = ColorBlock.defaultColorBlock;
		block.normalColor = normal;
		// Hover, press and selection share one focus colour, so the theme shows three looks:
		// normal, focus and disabled; fade and colour multiplier keep the default block's values.
		block.highlightedColor = block.pressedColor = block.selectedColor = focus;
		block.disabledColor = disabled;
		return block;
	}

	public static void ApplyButtonColor(this APEXButton button)
	{
		if (button == null)
			return;
		button.colors = Block(UITheme.btn_bg_normal_color.color, UITheme.btn_bg_focus_color.color, UITheme.btn_bg_disabled_color.color);
		ColorBlock icon = Block(UITheme.icon_normal_color.color, UITheme.icon_hover_color.color, UITheme.icon_disable_color.color);
		ColorBlock text = Block(UITheme.text_color.color, UITheme.active_color.color, UITheme.field_text_disabled.color);
		APEXButton.AttachIconContent(button, icon, button.iconContent);
		APEXButton.AttachTextContent(button, text, button.textContent);
		// Resetting to Normal shows the new colours at once instead of at the next state change.
		button.ForceStateUpdate(APEXSelectState.Normal);
	}

	public static void ApplyDefaultToggleColor(this APEXToggle toggle)
	{
		if (toggle == null)
			return;
		toggle.colors = Block(UITheme.btn_bg_normal_color.color, UITheme.btn_bg_focus_color.color, UITheme.btn_bg_disabled_color.color);
		toggle.AttachIconContent(Block(UITheme.icon_normal_color.color, UITheme.active_color.color, UITheme.icon_disable_color.color));
		APEXToggle.AttachTextContent(toggle, Block(UITheme.text_color.color, UITheme.active_color.color, UITheme.field_text_disabled.color), toggle.textContent);
	}

	public static void ApplyTabToggleColor(APEXToggle toggle)
	{
		if (toggle == null)
			return;
		toggle.colors = Block(UITheme.sub_nav_bg.color, UITheme.sub_nav_bg_focus.color, UITheme.sub_nav_bg_disabled.color);
		toggle.AttachIconContent(Block(UITheme.sub_nav_icon.color, UITheme.sub_nav_icon_focus.color, UITheme.sub_nav_icon_disabled.color));
		APEXToggle.AttachTextContent(toggle, Block(UITheme.sub_nav_text.color, UITheme.sub_nav_text_focus.color, UITheme.sub_nav_text_disabled.color), toggle.textContent);
	}

	public static void ApplyInputFieldColor(EInputField field)
	{
		if (field == null)
			return;
		field.colors = Block(UITheme.btn_bg_normal_color.color, UITheme.btn_bg_focus_color.color, UITheme.btn_bg_disabled_color.color);
		if (field.textComponent != null)
			field.textComponent.color = field.interactable ? UITheme.text_color.color : UITheme.field_text_disabled.color;
	}
}
