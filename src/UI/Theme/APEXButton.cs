/*
 * Colours a button's text, icon and sub graphic from their own ColorBlocks as its selection state
 * changes, and tells listeners. Selectable's DoStateTransition and the pointer and select
 * overrides all call UpdateState. UpdateState casts currentSelectionState to APEXSelectState by
 * number, so both enums must share their values, and it calls ForceStateUpdate only on a change.
 * ForceStateUpdate stores lastState, recolours and runs the listeners. The Attach helpers set a
 * block and a graphic, then reapply lastState.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;

// Themed button: besides its background (colors/targetGraphic) it tints a text, an icon and a sub graphic
// with their own colour blocks, and tells listeners each state change.
public class APEXButton : Button
{
	public Text textContent;
	public Graphic iconContent;
	public Graphic subContent;
	public ColorBlock textColorBlk = ColorBlock.defaultColorBlock;
	public ColorBlock iconColorBlk = ColorBlock.defaultColorBlock;
	public ColorBlock subColorBlk = ColorBlock.defaultColorBlock;

	readonly List<Action<APEXSelectState>> stateListeners = new List<Action<APEXSelectState>>();
	APEXSelectState lastState = APEXSelectState.Normal;

	public void AddListener(Action<APEXSelectState> listener)
	{
		stateListeners.Add(listener);
	}

	public void ForceStateUpdate(APEXSelectState state)
	{
		lastState = state;
		// Any other transition lets Selectable tint or swap the background itself, so it is left
		// alone.
		if (targetGraphic != null && transition == Transition.None)
			targetGraphic.color = StateColor(colors, state);
		if (textContent != null)
			textContent.color = StateColor(textColorBlk, state);
		if (iconContent != null)
			iconContent.color = StateColor(iconColorBlk, state);
		if (subContent != null)
			subContent.color = StateColor(subColorBlk, state);
		// The copy keeps the loop valid if a listener adds listeners while it runs.
		foreach (var listener in stateListeners.ToArray())
			listener(state);
	}

	// One icon colour for every state.
	public void SetIconColor(Color color)
	{
		// A multiplier of 1 leaves each colour unscaled; fields not set keep their default of
		// zero.
		iconColorBlk = new ColorBlock { normalColor = color, highlightedColor = color, pressedColor = color, selectedColor = color, disabledColor = color, colorMultiplier = 1f };
		ForceStateUpdate(lastState);
	}

	/// <summary>
	/// UpdateState is called repeatedly for the same event, so the change test keeps the
	/// recolouring and listener calls to real changes.
	/// </summary>
	void UpdateState()
	{
		APEXSelectState state = (APEXSelectState)(int)currentSelectionState;
		if (state != lastState)
			ForceStateUpdate(state);
	}

	protected override void DoStateTransition(SelectionState state, bool instant)
	{
		base.DoStateTransition(state, instant);
		UpdateState();
	}

	protected override void OnEnable()
	{
		base.OnEnable();
		// This runs even when the state matches lastState, so colours are correct after
		// re-enabling.
		ForceStateUpdate((APEXSelectState)(int)currentSelectionState);
	}

	public override void OnPointerDown(PointerEventData eventData) { base.OnPointerDown(eventData); UpdateState(); }
	public override void OnPointerUp(PointerEventData eventData) { base.OnPointerUp(eventData); UpdateState(); }
	public override void OnPointerEnter(PointerEventData eventData) { base.OnPointerEnter(eventData); UpdateState(); }
	public override void OnPointerExit(PointerEventData eventData) { base.OnPointerExit(eventData); UpdateState(); }
	public override void OnSelect(BaseEventData eventData) { base.OnSelect(eventData); UpdateState(); }
	public override void OnDeselect(BaseEventData eventData) { base.OnDeselect(eventData); UpdateState(); }

	internal static Color StateColor(ColorBlock block, APEXSelectState state)
	{
		switch (state)
		{
			case APEXSelectState.Highlighted: return block.highlightedColor;
			case APEXSelectState.Pressed: return block.pressedColor;
			case APEXSelectState.Selected: return block.selectedColor;
			case APEXSelectState.Disabled: return block.disabledColor;
			// Normal and any unlisted value use normalColor.
			default: return block.normalColor;
		}
	}

	// The icon is the given graphic, else the first graphic under the button other than its background and text.
	public static void AttachIconContent(APEXButton button, ColorBlock colorBlock, Graphic icon = null)
	{
		button.iconColorBlk = colorBlock;
		button.iconContent = icon ?? FindContent<Graphic>(button, g => !(g is Text));
		button.ForceStateUpdate(button.lastState);
	}

	public static void AttachTextContent(APEXButton button, ColorBlock colorBlock, Text text = null)
	{
		button.textColorBlk = colorBlock;
		button.textContent = text ?? FindContent<Text>(button, g => true);
		button.ForceStateUpdate(button.lastState);
	}

	// The sub graphic is the given one, else the second non-text graphic under the button (after the icon).
	public static void AttachSubContent(APEXButton button, ColorBlock colorBlock, Graphic sub = null)
	{
		button.subColorBlk = colorBlock;
		// An icon that is not yet attached cannot be excluded, so the sub graphic can then be the
		// icon; AttachIconContent should come first.
		button.subContent = sub ?? FindContent<Graphic>(button, g => !(g is Text) && g != button.iconContent);
		button.ForceStateUpdate(button.lastState);
	}

	public static void ListenButtonStateForOutline(APEXButton button, ColorBlock colorBlock, NicerOutline outline)
	{
		if (outline == null)
			return;
		// Listeners are only added here, so each call stacks another one on the button.
		button.AddListener(state => outline.effectColor = StateColor(colorBlock, state));
		outline.effectColor = StateColor(colorBlock, button.lastState);
	}

	public static void ListenButtonStateForGraphics(APEXButton button, ColorBlock colorBlock, Graphic graphic)
	{
		if (graphic == null)
			return;
		button.AddListener(state => graphic.color = StateColor(colorBlock, state));
		graphic.color = StateColor(colorBlock, button.lastState);
	}

	internal static T FindContent<T>(Selectable owner, Func<T, bool> accept) where T : Graphic
	{
		// Inactive children are searched too, in hierarchy order, and the first match wins; null
		// means none qualified.
		foreach (T graphic in owner.GetComponentsInChildren<T>(true))
		{
			if (graphic.gameObject != owner.gameObject && graphic != owner.targetGraphic && accept(graphic))
				return graphic;
		}
		return null;
	}
}
