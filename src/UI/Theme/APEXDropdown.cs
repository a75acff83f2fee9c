/*
 * Keeps a list of option texts with optional callbacks and an index into it, and every change to
 * either goes through RefreshShownValue so the caption shows options[current]. A left click builds
 * a child list object with one Button per option, or destroys the list if it is already open. A
 * button's listener hides the list and then assigns value, which clamps the index, updates the
 * caption and fires that option's onClick followed by onValueChanged.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

// Themed dropdown: a caption showing the chosen option; a click opens the list of options as buttons, and
// choosing one sets value (which calls the option's onClick and onValueChanged).
public class APEXDropdown : Selectable, IPointerClickHandler
{
	public class OptionData
	{
		public string text;
		public Action onClick;
	}

	public Text captionText;
	public Text itemText;
	public ColorBlock captionTextColors = ColorBlock.defaultColorBlock;
	public event Action<int> onValueChanged;

	readonly List<OptionData> options = new List<OptionData>();
	GameObject list;
	int current;

	public int value
	{
		get { return current; }
		set
		{
			// Out-of-range input is clamped, not rejected: with 3 options, value = 7 selects 2 and
			// value = -1 selects 0; with no options the index is forced to 0.
			int index = options.Count == 0 ? 0 : Mathf.Clamp(value, 0, options.Count - 1);
			// Re-selecting the option already shown returns without firing callbacks; when
			// captionText is null this never returns early, so every assignment fires them.
			if (index == current && options.Count > 0 && captionText != null && captionText.text == options[index].text)
				return;
			current = index;
			RefreshShownValue();
			// An empty list still blanks the caption in RefreshShownValue but fires no callbacks.
			if (options.Count == 0)
				return;
			if (options[index].onClick != null)
				options[index].onClick();
			if (onValueChanged != null)
				onValueChanged(index);
		}
	}

	public void ClearOptions()
	{
		options.Clear();
		current = 0;
		RefreshShownValue();
	}

	public void AddOptions(List<string> texts)
	{
		foreach (string text in texts)
			options.Add(new OptionData { text = text });
		RefreshShownValue();
	}

	public void AddOptions(List<OptionData> data)
	{
		options.AddRange(data);
		RefreshShownValue();
	}

	// Shows the given text as the chosen option's label.
	public void SetOptionData(string text)
	{
		// With no options the text becomes the first option, which current (0) already points at.
		if (options.Count == 0)
			options.Add(new OptionData { text = text });
		else
			options[current].text = text;
		RefreshShownValue();
	}

	void RefreshShownValue()
	{
		if (captionText == null)
			return;
		captionText.text = options.Count > 0 ? options[current].text : string.Empty;
		captionText.color = APEXButton.StateColor(captionTextColors, interactable ? APEXSelectState.Normal : APEXSelectState.Disabled);
	}

	public void OnPointerClick(PointerEventData eventData)
	{
		if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || !IsInteractable())
			return;
		if (list != null)
			Hide();
		else
			Show();
	}

	void Show()
	{
		list = new GameObject("Dropdown List", typeof(RectTransform));
		list.transform.SetParent(transform, false);
		for (int i = 0; i < options.Count; i++)
		{
			// Copied on each pass so each button's lambda captures its own index instead of the
			// loop variable's final value.
			int index = i;
			GameObject item = new GameObject("Item " + i + ": " + options[i].text, typeof(RectTransform));
			item.transform.SetParent(list.transform, false);
			Image background = item.AddComponent<Image>();
			GameObject label = new GameObject("Item Label", typeof(RectTransform));
			label.transform.SetParent(item.transform, false);
			Text text = label.AddComponent<Text>();
			text.text = options[i].text;
			if (itemText != null)
			{
				text.fontSize = itemText.fontSize;
				text.color = itemText.color;
			}
			Button button = item.AddComponent<Button>();
			button.targetGraphic = background;
			// Hide runs before value is set, so the list is already gone when onClick and
			// onValueChanged listeners run.
			button.onClick.AddListener(() => { Hide(); value = index; });
		}
	}

	void Hide()
	{
		if (list != null)
			Destroy(list);
		list = null;
	}
}
