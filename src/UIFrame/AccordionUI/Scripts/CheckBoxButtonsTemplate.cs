/*
 * Shows an int setting as a row of check boxes whose states together form the stored value as a
 * bit mask. ToggleViewTemplate.CreateView instantiates the template and passes its first toggle to
 * Bind. Bind reads the options, clones that toggle for each further option and gives each box a
 * listener that sets or clears its own bit. UpdateView paints the boxes from the stored value
 * without raising events.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace AccordionUI
{
	// Draws an int setting as check boxes, one per option of its view data (laid out as for DropdownViewTemplate);
	// an option's ID is the number of its bit in the stored value. The template's first toggle is the pattern.
	public class CheckBoxButtonsTemplate : ItemViewTemplate
	{
		class CheckBoxButtonsViewInstance : ViewInstance
		{
			readonly List<Toggle> toggles = new List<Toggle>();
			List<KeyValuePair<string, int>> options;

			internal void Bind(Toggle pattern)
			{
				options = DropdownViewTemplate.GetOptions(drawableVariable.viewNode);
				for (int i = 0; i < options.Count; i++)
				{
					// The first option reuses the pattern itself. Each later option gets a clone
					// placed under the same parent, so all boxes sit in one layout.
					Toggle toggle = i == 0 ? pattern : Object.Instantiate(pattern.gameObject, pattern.transform.parent).GetComponent<Toggle>();
					toggle.onValueChanged.RemoveAllListeners();
					// With no ToggleGroup, any number of boxes can be on at the same time.
					toggle.group = null;
					Text text = toggle.GetComponentInChildren<Text>(true);
					if (text != null)
						text.text = options[i].Key;
					// For example, an option with ID 3 owns bit 8 (binary 1000).
					int bit = 1 << options[i].Value;
					toggle.onValueChanged.AddListener(isOn =>
					{
						// The value is read again on every click so that the other boxes' bits are
						// kept. For example, 5 (binary 101) with ID 1 turned on becomes 7, and
						// with ID 0 turned off becomes 4.
						int value = DropdownViewTemplate.GetValue(drawableVariable);
						DropdownViewTemplate.SetValue(drawableVariable, isOn ? value | bit : value & ~bit);
						SafeValueChangedInvoke(toggle);
					});
					toggles.Add(toggle);
				}
				// With no options the pattern is hidden and the toggles list stays empty.
				if (options.Count == 0)
					pattern.gameObject.SetActive(false);
				UpdateView();
			}

			public override void UpdateView()
			{
				int value = DropdownViewTemplate.GetValue(drawableVariable);
				for (int i = 0; i < toggles.Count; i++)
				{
					// The states are set without notification, so repainting does not run the
					// listeners or write the value back.
					toggles[i].SetIsOnWithoutNotify((value & (1 << options[i].Value)) != 0);
					toggles[i].interactable = drawableVariable.interactable;
				}
			}

			public override void ResetValue()
			{
				int value = DropdownViewTemplate.GetValue(drawableVariable);
				for (int i = 0; i < toggles.Count; i++)
					toggles[i].isOn = (value & (1 << options[i].Value)) != 0;
			}

			public override void SetInteractableState(bool state)
			{
				drawableVariable.interactable = state;
				foreach (Toggle toggle in toggles)
					toggle.interactable = state;
			}

			public override bool IsFocused() { return false; }
		}

		public override bool IsValidTemplate()
		{
			return ToggleViewTemplate.HasToggle(template);
		}

		public override ViewInstance Create(VariableViewData data)
		{
			return ToggleViewTemplate.CreateView<CheckBoxButtonsViewInstance>(template, data, (instance, toggle) => instance.Bind(toggle));
		}
	}
}
