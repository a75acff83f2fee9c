/*
 * Extends Toggle so that, besides the background tint, a text and an icon are coloured from their
 * own ColorBlocks by an APEXSelectState, and registered listeners hear every state that gets
 * applied. CurrentState reads the base selection state and turns an on toggle in Normal into
 * Selected, or into Highlighted for a dropdown item. Pointer and selection overrides and value
 * changes go through UpdateState, which applies only changed states, while the setters and
 * OnEnable call ForceStateUpdate to apply unconditionally.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

// Themed toggle: tints its background, text and icon by state (an "on" toggle shows as selected) and tells
// listeners each state change.
public class APEXToggle : Toggle
{
	public Text textContent;
	public Graphic iconContent;
	public ColorBlock textColorBlk = ColorBlock.defaultColorBlock;
	public ColorBlock iconColorBlk = ColorBlock.defaultColorBlock;

	readonly List<Action<APEXSelectState>> stateListeners = new List<Action<APEXSelectState>>();
	APEXSelectState lastState = APEXSelectState.Normal;
	bool skipTransition;
	bool isDropDownItem;

	protected override void Awake()
	{
		base.Awake();
		// Changes made through isOn recolour straight away; SetValue bypasses this listener with
		// SetIsOnWithoutNotify and forces the update itself.
		onValueChanged.AddListener(on => UpdateState());
	}

	protected override void OnEnable()
	{
		base.OnEnable();
		ForceStateUpdate(CurrentState());
	}

	public void AddListener(Action<APEXSelectState> listener)
	{
		stateListeners.Add(listener);
	}

	// With the transition skipped, colours change at once.
	public void SkipTransition(bool skip)
	{
		skipTransition = skip;
		ColorBlock block = colors;
		// Zero fade makes the base tint jump; turning the skip off restores the default fade time,
		// not an earlier custom one.
		block.fadeDuration = skip ? 0f : ColorBlock.defaultColorBlock.fadeDuration;
		colors = block;
	}

	// A dropdown item keeps the highlighted look while it is on.
	public void SetAsDropDownItem(bool value)
	{
		isDropDownItem = value;
		ForceStateUpdate(CurrentState());
	}

	public void SetValue(bool value)
	{
		SetIsOnWithoutNotify(value);
		ForceStateUpdate(CurrentState());
	}

	public void AttachIconContent(ColorBlock colorBlock)
	{
		iconColorBlk = colorBlock;
		if (iconContent == null)
			iconContent = APEXButton.FindContent<Graphic>(this, g => !(g is Text) && g != graphic);
		ForceStateUpdate(CurrentState());
	}

	public static void AttachTextContent(APEXToggle toggle, ColorBlock colorBlock, Text text = null)
	{
		toggle.textColorBlk = colorBlock;
		// An explicit text wins; with null, FindContent is asked for any Text.
		toggle.textContent = text ?? APEXButton.FindContent<Text>(toggle, g => true);
		toggle.ForceStateUpdate(toggle.CurrentState());
	}

	public void ForceStateUpdate(APEXSelectState state)
	{
		lastState = state;
		if (targetGraphic != null && transition == Transition.ColorTint)
			targetGraphic.color = APEXButton.StateColor(colors, state);
		if (textContent != null)
			textContent.color = APEXButton.StateColor(textColorBlk, state);
		if (iconContent != null)
			iconContent.color = APEXButton.StateColor(iconColorBlk, state);
		// Loops over a copy so a listener can add listeners without breaking the iteration.
		foreach (var listener in stateListeners.ToArray())
			listener(state);
	}

	APEXSelectState CurrentState()
	{
		// The int cast depends on APEXSelectState listing the Selectable states in the same order,
		// so Pressed maps to Pressed.
		APEXSelectState state = (APEXSelectState)(int)currentSelectionState;
		if (state == APEXSelectState.Normal && isOn)
			state = isDropDownItem ? APEXSelectState.Highlighted : APEXSelectState.Selected;
		return state;
	}

	void UpdateState()
	{
		APEXSelectState state = CurrentState();
		// With skipTransition on, the current state is reapplied even when unchanged.
		if (state != lastState || skipTransition)
			ForceStateUpdate(state);
	}

	public override void OnPointerDown(PointerEventData eventData) { base.OnPointerDown(eventData); UpdateState(); }
	public override void OnPointerUp(PointerEventData eventData) { base.OnPointerUp(eventData); UpdateState(); }
	public override void OnPointerEnter(PointerEventData eventData) { base.OnPointerEnter(eventData); UpdateState(); }
	public override void OnPointerExit(PointerEventData eventData) { base.OnPointerExit(eventData); UpdateState(); }
	public override void OnSelect(BaseEventData eventData) { base.OnSelect(eventData); UpdateState(); }
	public override void OnDeselect(BaseEventData eventData) { base.OnDeselect(eventData); UpdateState(); }

	// A toggle built in code: background image, check mark and label, under the given parent.
	public static APEXToggle CreateInstance(RectTransform parent, string label)
	{
		GameObject go = new GameObject(label, typeof(RectTransform));
		go.transform.SetParent(parent, false);
		Image background = go.AddComponent<Image>();

		GameObject check = new GameObject("Checkmark", typeof(RectTransform));
		check.transform.SetParent(go.transform, false);
		Image checkmark = check.AddComponent<Image>();

		GameObject textGO = new GameObject("Text", typeof(RectTransform));
		textGO.transform.SetParent(go.transform, false);
		Text text = textGO.AddComponent<Text>();
		text.text = label;

		APEXToggle toggle = go.AddComponent<APEXToggle>();
		toggle.targetGraphic = background;
		toggle.graphic = checkmark;
		toggle.textContent = text;
		// Colours the new parts straight away, before any theme binder runs.
		toggle.ForceStateUpdate(toggle.CurrentState());
		return toggle;
	}
}
